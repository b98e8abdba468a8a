using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

// The challenges an errand may carry. The ones a run holds are rolled when it
// is taken; broken ones are kept on the run as marks, and are checked when the
// player gets hurt or the clock is read.
internal static class ErrandMods {
    internal static float RandomOne = 35f;
    internal static float RandomTwo = 10f;
    internal static float OfferingChance = 3f;
    internal static float HurryDays = 1f;
    internal static float ScratchAt = 0.3f;
    internal static int OfferingMax = 300;
    internal static int OfferingMul = 3;

    internal sealed class Mod {
        public string Id = "";
        public string Name = "";
        public string Text = "";
        public int Bonus;
        public bool Soft;
        public bool Death;
        public bool GoldenOnly;
        public bool Coins;
    }

    internal static readonly Dictionary<string, Mod> All = new() {
        ["nodeath"] = new Mod { Id = "nodeath", Name = Lang.K("Без смерті"), Text = Lang.K("помреш — Одін не зарахує, і доручення пропаде"), Bonus = 1, Death = true },
        ["noscratch"] = new Mod { Id = "noscratch", Name = Lang.K("Без подряпин"), Text = Lang.K("здоров'я хоч раз нижче 30% чи смерть — нагорода за це пропаде"), Bonus = 1, Soft = true, Death = true },
        ["hurry"] = new Mod { Id = "hurry", Name = Lang.K("Поспіх"), Text = Lang.K("не встигнеш за ігровий день — нагорода за це пропаде"), Bonus = 1, Soft = true },
        ["offering"] = new Mod { Id = "offering", Name = Lang.K("Пожертва"), Text = Lang.K("на самому початку, поки нічого не зроблено, поклади в гнізді до 300 монет: виконаєш — Одін поверне втричі, ні — вони пропадуть"), Soft = true, GoldenOnly = true, Coins = true },
    };

    internal static bool Known(string id) { return All.ContainsKey(id); }

    // The challenges one errand will carry this time. A trial
    // (ErrandDef.Trial) carries only what its definition names.
    internal static List<string> Roll(ErrandDef d) {
        List<string> mods = new List<string>();
        // Fixed challenges come first; duplicates and unknown ids are dropped.
        foreach (string m in d.Mods) if (Known(m) && !mods.Contains(m)) mods.Add(m);
        foreach (var may in d.MayMods)
            if (Known(may.Key) && !mods.Contains(may.Key) && UnityEngine.Random.value * 100f < may.Value)
                mods.Add(may.Key);
        // A trial stops here, so it never gets the random extras or an offering.
        if (d.Trial) return mods;

        float roll = UnityEngine.Random.value * 100f;
        // One roll picks the count: below 10 gives two, below 45 one, else none (with defaults 10
        // and 35).
        int how = roll < RandomTwo ? 2 : roll < RandomTwo + RandomOne ? 1 : 0;
        // The extra challenges are picked at random from those not yet carried.
        List<string> pool = new List<string>();
        foreach (Mod md in All.Values) if (!md.GoldenOnly && !mods.Contains(md.Id)) pool.Add(md.Id);
        // Stops once two ordinary challenges are carried, counting fixed ones too, so a run with
        // two already gets no extras.
        for (int i = 0; i < how && pool.Count > 0 && Plain(mods) < 2; i++) {
            int j = UnityEngine.Random.Range(0, pool.Count);
            mods.Add(pool[j]);
            pool.RemoveAt(j);
        }
        // An offering is only ever rolled on a golden errand.
        if (d.Golden && !mods.Contains("offering") && UnityEngine.Random.value * 100f < OfferingChance) mods.Add("offering");
        return mods;
    }

    // Golden-only challenges do not count towards the two a roll may add.
    private static int Plain(List<string> l) {
        int n = 0;
        foreach (string s in l) if (All.TryGetValue(s, out Mod md) && !md.GoldenOnly) n++;
        return n;
    }

    /// <summary>
    /// Lost ids are joined by '+'; wrapping both sides in '+' keeps one id from matching inside a
    /// longer one.
    /// </summary>
    internal static bool Lost(ErrandRun r, string id) { return ("+" + r.Mark(LostKey) + "+").Contains("+" + id + "+"); }

    private static void Lose(Player p, ErrandRun r, string id, string why) {
        // Losing twice is a no-op, so the message is shown only once.
        if (Lost(r, id)) return;
        string m = r.Mark(LostKey);
        r.SetMark(LostKey, m.Length > 0 ? m + "+" + id : id);
        if (p != null && All.TryGetValue(id, out Mod md)) {
            RavenMsg.Center(p, Lang.F("«{0}» зламано: {1}. Доручення триває, але нагороди за це не буде.", Lang.T(md.Name), why), 1);
        }
    }

    internal const string LostKey = "mlost";
    internal const string StakeKey = "stake";

    internal static int Stake(ErrandRun r) {
        return int.TryParse(r.Mark(StakeKey), out int n) ? Math.Max(0, n) : 0;
    }

    internal static float HurryLeft(ErrandRun r) {
        // Negative once the game day given by HurryDays has passed since the run was handed out.
        return (float)(r.Given + HurryDays * Power.GameDaySeconds() - WorldTime.Now);
    }

    // What a death does to the run's challenges. A hard death challenge fails
    // the errand (its reason is handed back in `fails`); soft ones only lose
    // their reward, and true is returned when any was lost.
    internal static bool Breaks(Player p, ErrandRun r, Ev type, out string fails) {
        fails = null;
        if (r.Mods.Count == 0 || type != Ev.Death) return false;
        string what = Lang.T("ти загину{в|ла}");
        foreach (string m in r.Mods)
            if (All.TryGetValue(m, out Mod md) && md.Death && !md.Soft) { fails = what; return false; }
        bool lost = false;
        foreach (string m in r.Mods)
            if (All.TryGetValue(m, out Mod md) && md.Death && !Lost(r, m)) { Lose(p, r, m, what); lost = true; }
        return lost;
    }

    // The ticking ones: health is compared with the last reading for the same
    // player and run, and the clock is read against the errand's start.
    private static float _lastHp;
    private static Player _hpOf;
    private static string _hpRun;

    internal static bool Tick(Player p, ErrandRun r) {
        if (p == null || r.Mods.Count == 0) return false;
        bool lost = false;
        float hp = p.GetHealth();
        float was = hp;
        // The first reading for a player or run compares with itself, so switching runs never
        // counts as a drop.
        if (ReferenceEquals(p, _hpOf) && _hpRun == r.Id) was = _lastHp;
        _lastHp = hp;
        _hpOf = p;
        _hpRun = r.Id;
        if (r.Mods.Contains("noscratch") && !Lost(r, "noscratch") && !p.IsDead()
            && p.GetMaxHealth() > 0 && hp < was - 0.5f && hp / p.GetMaxHealth() < ScratchAt) {
            Lose(p, r, "noscratch", Lang.T("здоров'я впало нижче 30%")); lost = true;
        }
        if (r.Mods.Contains("hurry") && !Lost(r, "hurry") && HurryLeft(r) <= 0f) {
            Lose(p, r, "hurry", Lang.T("ігровий день минув")); lost = true;
        }
        return lost;
    }

    internal static int Bonus(ErrandRun r) {
        int n = 0;
        foreach (string m in r.Mods)
            if (All.TryGetValue(m, out Mod md) && !md.Coins && !Lost(r, m)) n += md.Bonus;
        return n;
    }

    // The challenge bonus at the payout, and the offering's return. A challenge
    // that sparks a rune star pays with that instead of its bonus.
    internal static int Pay(Player p, ErrandRun r, bool golden) {
        int n = 0;
        float sparkle = golden ? RuneStars.SparkGolden : RuneStars.SparkChance;
        foreach (string m in r.Mods) {
            if (!All.TryGetValue(m, out Mod md) || Lost(r, m)) continue;
            if (md.Coins) {
                int staked = Stake(r);
                // With defaults a stake of 100 comes back as 300 coins; an offering with no stake
                // pays nothing.
                if (staked > 0) GiveCoins(p, staked * OfferingMul, Lang.F("Одін прийняв пожертву й повернув утричі: {0} монет.", staked * OfferingMul));
            } else if (UnityEngine.Random.value * 100f < sparkle && RuneStars.Spark(p) != null) {
            } else n += md.Bonus * (golden ? 2 : 1);
        }
        return n;
    }

    private static void GiveCoins(Player p, int n, string said) {
        GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (p == null || coins == null || n <= 0) return;
        // Coins that do not fit the bag are dropped as one stack in front of the player.
        if (!p.GetInventory().AddItem(coins, n)) {
            GameObject g = UnityEngine.Object.Instantiate(coins, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            ItemDrop drop = g.GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(n);
        }
        RavenMsg.Center(p, said, 1);
        p.Message(MessageHud.MessageType.TopLeft, said, 0, null);
    }

    // The offering can only be laid out before anything has been done: the
    // run is still on its first step and nothing has been counted yet.
    internal static bool OfferOpen(ErrandRun r) {
        if (r == null || r.Def == null || r.Step != 0) return false;
        // Any progress on the first step also closes the offering.
        foreach (int c in r.Count) if (c > 0) return false;
        return true;
    }

    // `coins` are taken from the player's own bag and are gone whether or not
    // the errand is finished — that is the stake. Null on success.
    internal static string Offer(Player p, ErrandRun r, int coins) {
        if (p == null || r == null || !r.Mods.Contains("offering")) return Lang.T("Це доручення пожертви не просить.");
        // Only one stake per run.
        if (Stake(r) > 0) return Lang.T("Пожертву вже покладено.");
        if (!OfferOpen(r)) return Lang.T("Пожертву кладуть на початку доручення, поки нічого не зроблено.");
        // The amount is forced to between 1 and 300 (OfferingMax), so 0 or negative asks for 1.
        coins = Mathf.Clamp(coins, 1, OfferingMax);
        var inv = p.GetInventory();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        // Counting is by the item's shared name; without the prefab a fallback name is used.
        string name = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_coins";
        // Nothing is taken unless the whole amount is in the bag.
        if (inv.CountItems(name) < coins) return Lang.F("Треба {0} монет у сумці.", coins);
        inv.RemoveItem(name, coins);
        r.SetMark(StakeKey, coins.ToString());
        return null;
    }

    // For the menu: what the run carries. Broken challenges are struck out;
    // the clock shows the time left and the offering shows its stake.
    internal static List<string> Lines(ErrandRun r) {
        List<string> lines = new List<string>();
        foreach (string m in r.Mods) {
            if (!All.TryGetValue(m, out Mod md)) continue;
            string line = "☠ " + Lang.T(md.Name) + " — " + Lang.T(md.Text);
            if (Lost(r, m)) line = "<s>" + line + "</s> " + Lang.T("(зламано)");
            else if (m == "hurry") line += " " + Lang.F("(лишилось {0})", RavenAbilities.Clock(Mathf.Max(0f, HurryLeft(r))));
            else if (m == "offering") line += " " + (Stake(r) > 0 ? Lang.F("(покладено {0})", Stake(r)) : OfferOpen(r) ? Lang.T("(ще нічого)") : Lang.T("(не покладено)"));
            lines.Add(line);
        }
        return lines;
    }
}
