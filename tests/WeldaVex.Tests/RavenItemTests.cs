/*
 * Drives the raven items and the raven's own state through the running game. xUnit builds a new
 * instance for every test, and its constructor clears the shoulders and cooldowns first. Tests
 * then either type console and input commands through the shared Game fixture, whose Type returns
 * the output text the asserts search, or run code directly with Game.Run. The "game" collection
 * makes these tests share that one fixture and run one at a time. Tests that change the clock,
 * habits, health or custom data put them back before their assertions, so a failing check does not
 * leave the change set.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The raven items (shop, seat, fate stone, post, Odin's call) and the raven's own life
    // (gifts, passives, trust, strength, hunger, character), run through the host.
    [Collection("game")]
    public sealed class RavenItemTests
    {
        readonly Game _g;
        /// <summary>
        /// Clear runs here, so every test starts with no ravens worn and none in the bag.
        /// </summary>
        public RavenItemTests(Game g) { _g = g; Clear(); }

        static Player P => Player.m_localPlayer;

        // Both shoulders empty, no raven goods in the bag, no offence or cooldown left over.
        void Clear()
        {
            Game.Run(Game.NoRavens);
            // Typed after NoRavens so the console also clears offence and cooldowns, not just the
            // items.
            _g.Type("raven ready");
        }

        // Gives a raven and seats it by using it in the bag, as a right click does.
        string Seat(string who, int trust = 0)
        {
            // The item prefab comes from the raven name with its first letter raised, so "hugin"
            // gives "RavenWatch_Hugin". An empty name would throw on who[0].
            var o = _g.Type("raven give " + who, "/use RavenWatch_" + char.ToUpper(who[0]) + who.Substring(1), "/wait 2");
            // The default trust of 0 skips the trust command. A positive level is typed as, for
            // example, "raven trust hugin 3", and its output is appended.
            return trust > 0 ? o + _g.Type("raven trust " + who + " " + trust, "/wait 1") : o;
        }

        static void Add(string prefab, int n) => Game.Run(() => P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), n));
        /// <summary>
        /// Sums whole stacks and skips items with no drop prefab, so stacks of 30 and 20 count as
        /// 50.
        /// </summary>
        static int Count(string prefab) => P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void Haldor_SellsTheRavensAndTheirGoods()
        {
            // Haldor is found by object name, and First throws if he is not in the scene.
            var haldor = Object.FindObjectsOfType<Trader>().First(t => t.name == "Haldor");
            var list = haldor.GetAvailableItems();
            // Single also fails if an item is missing or listed twice.
            int Price(string n) => list.Single(i => i.m_prefab.name == n).m_price;
            Assert.Equal(1500, Price("RavenWatch_Hugin"));
            Assert.Equal(1500, Price("RavenWatch_Munin"));
            Assert.Equal(1000, Price("RavenWatch_FateStone"));
            Assert.Equal(50, Price("RavenWatch_Letter"));

            // 60 coins covers the letter's price of 50.
            Add("Coins", 60);
            // Buys through the store GUI, as a player would, by selecting the letter's index in
            // the shown item list.
            var o = Game.Run(() => { StoreGui.instance.Show(haldor); StoreGui.instance.SelectItem(StoreGui.instance.m_itemList.FindIndex(i => i.m_prefab.name == "RavenWatch_Letter")); StoreGui.instance.BuySelectedItem(); StoreGui.instance.Hide(); });
            Assert.Contains("Пергамент", o);
            Assert.Equal(1, Count("RavenWatch_Letter"));
        }

        [Fact]
        public void UsingARaven_SeatsItOnItsShoulder_AndTakingItOffOffendsIt()
        {
            Seat("hugin");
            Assert.Equal(0, Count("RavenWatch_Hugin"));
            Assert.Contains("[console] Хугін: благо", _g.Type("raven info"));

            // The false argument is Hugin's shoulder, the one Seat("hugin") filled.
            var hugin = RavenSeat.On(P, false);
            float before = Trust.Points(hugin) + 1000f * Trust.Level(hugin);
            // Toggle removes it directly on the game thread, and the wait lets the item land back
            // in the bag.
            Game.Run(() => RavenSeat.Toggle(P, hugin));
            _g.Type("/wait 3");
            Assert.Equal(1, Count("RavenWatch_Hugin"));
            Assert.Contains("На тобі немає воронів.", _g.Type("raven info"));
            // Offended: it will not sit again at once.
            var o = _g.Type("/use RavenWatch_Hugin", "/wait 2");
            // Only checks that some centre message appears and that the raven stays off.
            Assert.Contains("[centre]", o);
            Assert.Null(RavenSeat.On(P, false));
        }

        [Fact]
        public void FateStone_RerollsTheWornRavensFate()
        {
            Seat("hugin");
            var hugin = RavenSeat.On(P, false);
            // The fate is snapshotted as bonus and minus joined, so a change in either shows as a
            // reroll.
            string bonus = hugin.m_customData["RavenWatch_bonus"] + hugin.m_customData["RavenWatch_minus"];
            _g.Type("raven give stone");
            var o = _g.Type("/use RavenWatch_FateStone", "/click Хугін", "/wait 10");
            Assert.Contains("КАМІНЬ ДОЛІ", o);
            Assert.Contains("[centre] Ворон Хугін: благо", o);
            // A successful reroll uses up the stone.
            Assert.Equal(0, Count("RavenWatch_FateStone"));
            Assert.NotEqual(bonus, hugin.m_customData["RavenWatch_bonus"] + hugin.m_customData["RavenWatch_minus"]);
        }

        [Fact] // Refusal
        public void FateStone_WithNoRavenOnTheShoulder_AsksForOne()
        {
            _g.Type("raven give stone");
            var o = _g.Type("/use RavenWatch_FateStone");
            Assert.Contains("[centre] Посади на плече ворона", o);
            // A refused use leaves the stone in the bag.
            Assert.Equal(1, Count("RavenWatch_FateStone"));
        }

        [Fact] // Refusal
        public void Post_ARavenBelowTrustTwo_WillNotCarryALetter()
        {
            Seat("hugin", 1);
            // RavenWhyNot returns the refusal text rather than raising an error, so the exact
            // wording is compared.
            Assert.Equal("Лист — з 2-го рівня довіри.", Post.RavenWhyNot(P, false, Post.Letter));
        }

        [Fact]
        public void OdinsCallStone_SendsTheWornRavenToOdin()
        {
            Seat("hugin", 3);
            _g.Type("/wait 7"); // out of any fight: a raven won't fly to Odin from one
            Add(OdinCall.StonePrefab, 1);
            var o = _g.Type("/use " + OdinCall.StonePrefab, "/click Хугін", "/wait 2");
            Assert.Contains("ПОКЛИК ОДІНА", o);
            Assert.Equal(0, Count(OdinCall.StonePrefab));
            // The stone must be gone and Hugin's raven recorded as flown.
            Assert.True(OdinCall.FlownAt(RavenSeat.On(P, false), 3));
        }

        [Fact]
        public void Gifts_TheQRingOpens_AndAThoughtIsSaid()
        {
            Seat("hugin", 3);
            var q = _g.Type("/key Q", "/wait 1");
            Assert.Contains("Дари", q);
            // Escape closes the ring so the gift below is used directly rather than through the
            // ring.
            _g.Type("/key Escape");
            _g.Type("/wait 10"); // it flies in to the shoulder first
            var o = Game.Run(() => RavenSkills.Use(RavenAbilities.Find("thought")));
            o += _g.Type("/wait 5");
            Assert.Contains("[screen] text: <b><color=#6EC1FF>Хугін</color></b>", o); // his speech card
        }

        [Fact]
        public void Passives_AWornRavenShowsItsBuff_AndMuninsAngerFollowsAHit()
        {
            Seat("munin", 2);
            _g.Type("/wait 10"); // it flies in to the shoulder first
            Assert.Contains(P.GetSEMan().GetStatusEffects(), se => se is RavenPassive);
            // A 5-damage enemy hit is what sets off Munin's anger passive.
            Game.Run(() => P.Damage(new HitData(5f) { m_hitType = HitData.HitType.EnemyHit }));
            Assert.True(P.GetSEMan().HaveStatusEffect(WeakPassive.AngerName.GetStableHashCode()));
        }

        [Fact] // Strength for the cost shown but short of the price (a night bird by day pays ×1.1): Munin's anger is not given free
        public void Anger_WhenMuninCannotPayThePrice_IsNotGiven()
        {
            // The fixture seats Munin at trust 2, since true is Munin's shoulder.
            _g.Seat(true, 2);
            // The clock is held at 0.5 by day while the habits mark Munin a night bird, so the
            // ×1.1 price applies. Clock(null) releases it.
            Game.Clock(0.5f);
            _g.Type("raven ready", "raven habits m lean night 100", "raven habits m day", "raven power munin 10");   // no cooldown of an earlier anger
            // Anger is removed first, so only this hit could give it.
            Game.Run(() => { P.GetSEMan().RemoveStatusEffect(WeakPassive.AngerName.GetStableHashCode(), true); P.Damage(new HitData(5f) { m_hitType = HitData.HitType.EnemyHit }); });
            Game.Clock(null);
            // Clearing the habits keeps the night-bird setting out of later tests.
            _g.Type("raven habits m clear");
            Assert.False(P.GetSEMan().HaveStatusEffect(WeakPassive.AngerName.GetStableHashCode()));
        }

        [Fact] // Hugin's light step at gift level 3 (its facet): running also drains 15% less stamina
        public void LightStep_WithItsFacet_RunningDrainsLess()
        {
            var hugin = _g.Seat(false, 2);
            // Writing "lightstep:3" forces the facet, and removing the step effect makes the run
            // rebuild it with the new modifier.
            Game.Run(() => { hugin.m_customData[GiftUp.Key] = "lightstep:3"; P.GetSEMan().RemoveStatusEffect(WeakPassive.StepName.GetStableHashCode(), true); });
            _g.Type("raven ready", "/hold LeftShift", "/wait 3", "/release LeftShift");
            // Read before the gift key is removed, so it holds the value the facet gave.
            var step = (SE_Stats)P.GetSEMan().GetStatusEffect(WeakPassive.StepName.GetStableHashCode());
            Game.Run(() => hugin.m_customData.Remove(GiftUp.Key));   // his gifts back as the later tests know them
            // -0.15 is the 15% smaller drain.
            Assert.Equal(-0.15f, step.m_runStaminaDrainModifier);
        }

        [Fact] // Munin's heal started again while it runs heals at once, not only when its time catches up with the earlier round
        public void Heal_StartedAgainWhileItRuns_HealsAtOnce()
        {
            // The first round starts from half health. After 7 s it is restarted from 30%, and
            // within 2 s health must already be more than 1 above that.
            Game.Run(() => { P.SetHealth(P.GetMaxHealth() * 0.5f); RavenHeal.Start(P, 10f); });
            _g.Type("/wait 7");
            float low = P.GetMaxHealth() * 0.3f;
            Game.Run(() => { P.SetHealth(low); RavenHeal.Start(P, 10f); });
            _g.Type("/wait 2");
            float now = P.GetHealth();
            // Health and the heal effect are reset before asserting, so a failure does not carry
            // them into later tests.
            Game.Run(() => { P.GetSEMan().RemoveStatusEffect(RavenHeal.Hash, true); P.SetHealth(P.GetMaxHealth()); });
            Assert.True(now > low + 1f, "health " + now + " after 2 s of a restarted heal, from " + low);
        }

        [Fact]
        public void TrustAndPower_CommandsSetTheWornRaven()
        {
            Seat("hugin");
            Assert.Contains("Хугін: довіра рівня 3", _g.Type("raven trust hugin 3"));
            Assert.Contains("Сила — Хугін: 50", _g.Type("raven power hugin 50"));
            var hugin = RavenSeat.On(P, false);
            Assert.Equal(3, Trust.Level(hugin));
            // The cast drops any fraction, so a stored 50.x still matches.
            Assert.Equal(50, (int)Power.Get(hugin));
        }

        [Fact]
        public void Feeding_FillsAHungryRaven()
        {
            Seat("hugin", 2);
            Assert.Contains("Хугін: ситість 20", _g.Type("raven sat 20 h"));
            var hugin = RavenSeat.On(P, false);
            // Takes the first edible food whose prefab exists in ObjectDB, and First throws if
            // there is none.
            var food = Trust.EdibleFoods(false, hugin).First(f => ObjectDB.instance.GetItemPrefab(f.Prefab) != null);
            Add(food.Prefab, 1);
            string said = null;
            // The feed reply is kept only as the assertion's message.
            Game.Run(() => said = Trust.Feed(P, false, food));
            Assert.True(Satiety.Value(hugin) > 20f, said);
        }

        [Fact]
        public void Character_NickNorovAndVoice_AreRolledForTheRaven()
        {
            Seat("munin", 1);
            var o = _g.Type("/wait 2", "raven nick m", "raven voice m", "raven norov m");
            // Only the output format is checked, since nick, voice and character are rolled.
            Assert.Contains("[console] ● ", o);
            Assert.Contains("Мунін:", o);
            Assert.Contains("манера:", o);
        }
    }
}
