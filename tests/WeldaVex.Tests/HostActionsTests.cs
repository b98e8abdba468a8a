using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Jobs reached through the host's player actions: the attack, sitting, held keys, the bag's tooltip, cheats and the world's pieces.
    [Collection("game")]
    public sealed class HostActionsTests
    {
        readonly Game _g;
        public HostActionsTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;

        static void Home() => Game.Run(() => { P.transform.position = new Vector3(2f, ZoneSystem.instance.GetGroundHeight(new Vector3(2f, 0f, 2f)), 2f); P.transform.rotation = Quaternion.identity; });

        static void Drop(string prefab) => Game.Run(() => { foreach (var i in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList()) P.GetInventory().RemoveItem(i); });

        [Fact] // J26
        public void HoveringARavenInTheOpenBag_ShowsItsTooltip()
        {
            Game.Run(() => InventoryGui.instance.Hide());
            var o = _g.Type("raven give hugin", "/key Tab", "/hover RavenWatch_Hugin", "/key Tab");
            Drop("RavenWatch_Hugin");
            Assert.Contains("[screen] tooltip: Ворон Хугін", o);
            Assert.Contains("Спить — розбуди ритуалом", o);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact] // J37 through the spawn cheat: a spawned mod item, picked up, is used from the bag
        public void ASpawnedModItem_IsUsedFromTheBag()
        {
            Home();
            Game.Run(() => { foreach (var m in new[] { false, true }) { var on = RavenSeat.On(P, m); if (on != null) RavenSeat.TakeOff(P, on, false); } });
            var o = _g.Type("/spawn RavenWatch_item_poklyk_odina", "/wait 2", "/use RavenWatch_item_poklyk_odina");
            Drop("RavenWatch_item_poklyk_odina");
            Assert.DoesNotContain("no RavenWatch_item_poklyk_odina in the bag", o);
            Assert.Contains("Посади ворона на плече", o);   // the stone's own answer with no raven worn
        }

        [Fact] // J61: a kill step counts the player's own blows
        public void TheAttack_KillsABoar_ForAKillStep()
        {
            Home();
            _g.Type("raven errand drop", "raven errand give starter_hunt", "/spawn Boar", "/wait 1", "/look Boar");
            var o = _g.Type("/attack", "/attack", "/attack", "/wait 2", "raven errand");
            _g.Type("raven errand drop");
            Assert.Contains("Убий: $enemy_boar", o);
            Assert.Contains("— 1/40", o);
        }

        [Fact] // J61: a destroy step counts a nest broken by the player's blows
        public void TheAttack_BreaksANest_ForADestroyStep()
        {
            Home();
            _g.Type("raven errand drop", "raven errand give m_nests", "/build Spawner_GreydwarfNest", "/wait 1", "/look Spawner_GreydwarfNest");
            var o = _g.Type("/attack", "/attack", "/wait 2", "raven errand");
            _g.Type("raven errand drop");
            Assert.Contains("Зруйнуй: гніздо грейдворфів — 1/3", o);
            Assert.Null(Object.FindObjectsOfType<Piece>().FirstOrDefault(v => v.name.StartsWith("Spawner_GreydwarfNest")));
        }
    }
}
