using System.Linq;
using Xunit;

namespace WeldaVex.Tests
{
    // Raven gear made at the raven table, used from the bag: it dresses the worn raven and adds its effect; the pouch feeds him.
    [Collection("game")]
    public sealed class GearTests
    {
        const string Necklace = "RavenWatch_gear_kihtiaste_namysto", Pouch = "RavenWatch_gear_sumka_dlia_hoduvannia";
        readonly Game _g;
        public GearTests(Game g)
        {
            _g = g;
            Game.Run(Game.NoRavens);
        }

        static Player P => Player.m_localPlayer;

        // Makes the piece at a raven table built for it (its wood and the recipe's).
        string Craft(string prefab)
        {
            var o = _g.Type("/spawn Wood 20", "/build RavenWatch_table_voroniachyi_stil", "/look RavenWatch_table", "/key E", "/craft " + prefab, "/key Escape");
            Game.Run(() => ZNetScene.instance.Destroy(UnityEngine.Object.FindObjectsOfType<Piece>().Last(v => v.name.StartsWith("RavenWatch_table_")).gameObject));
            return o;
        }

        // The gear used from the bag, again while the raven is off on a move of his own ("зараз не на плечі", "зараз далеко").
        string Use(string prefab)
        {
            var o = _g.Type("/use " + prefab, "/wait 3");
            for (int k = 0; k < 10 && o.Contains("зараз"); k++) o = _g.Type("/wait 3", "/use " + prefab, "/wait 3");
            return o;
        }

        [Fact]
        public void UsingGear_DressesTheRaven_AndAddsItsEffect()
        {
            var raven = _g.Seat(false, 3);
            Game.Run(() => P.SetHealth(P.GetMaxHealth()));   // below 30% health the necklace adds more
            Assert.Contains("Кігтясте намисто", Craft(Necklace));
            var o = Use(Necklace);
            Assert.True(Outfits.Worn(raven, Outfits.Neck) == "gear_kihtiaste_namysto", o);
            Assert.NotNull(Shoulder.LocalModel(false).transform.Find("Spine/Spine1/RavenWatch_Outfit_gear_kihtiaste_namysto"));
            Assert.Equal(10f, GearFx.DamagePct(raven));
            Assert.Contains("«Кігтясте намисто»: +10%", Strike.Why(false, raven));
        }

        [Fact] // The feeding pouch
        public void ThePouch_FeedsAHungryRaven()
        {
            var raven = _g.Seat(false, 3);
            Craft(Pouch);
            Use(Pouch);
            var food = Trust.EdibleFoods(false, raven)[0].Prefab;
            Game.Run(() =>
            {
                RavenPouch.Open(P, false);
                RavenPouch.Box.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(food), 3);
                InventoryGui.instance.Hide();
            });
            var o = _g.Type("raven starve h", "/wait 10");
            // A raven off on a move of his own (a flight, a hop off the shoulder) eats once he is back on it.
            for (int i = 0; i < 3 && !o.Contains("Хугін сам поїв із торби"); i++) o += _g.Type("raven sit", "/wait 10");
            Assert.True(o.Contains("Хугін сам поїв із торби"), o);
            Assert.Equal(food + ":2", RavenPouch.InRaven(raven));
            Assert.True(Satiety.Value(raven) > 0f);
        }

        [Fact]
        public void Gear_IsRefused_WithNoRavenWorn_OrBelowTrust3()
        {
            Craft(Necklace);
            Assert.Contains("Хугін не сидить у тебе на плечі.", _g.Type("/use " + Necklace, "/wait 3"));
            var raven = _g.Seat(false, 2);
            Assert.Contains("спорядження — з 3-го рівня довіри", _g.Type("/use " + Necklace, "/wait 3"));
            Assert.Equal("", Outfits.Worn(raven, Outfits.Neck));
            Assert.Equal(1, P.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Necklace));
        }
    }
}
