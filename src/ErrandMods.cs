using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex {
  // Conditions put on top of an errand. A kept condition adds to the reward; a broken soft one loses its share,
  // a broken hard one fails the errand. «Пожертва» is a coin stake paid back threefold on success.
  internal static class ErrandMods {
    // The marks kept on the run: «lost» lists the broken modifiers, «stake» the coins put up, «far» the leg's length,
    // «limit» the trial's time budget.
    internal const string LostKey = "mlost";
    internal const string StakeKey = "stake";
    internal const string FarKey = "far";
    internal const string LimitKey = "limit";

    /// <summary>
    /// With RandomTwo 10 and RandomOne 35, a roll below 10 gives two plain modifiers, 10 to 45
    /// gives one, and the rest none.
    /// </summary>
    internal static float RandomOne = 35f, RandomTwo = 10f;   // % chance of one / of two plain modifiers
    internal static float OfferingChance = 3f;        // % on a golden errand
    internal static float HurryDays = 1f;             // game days
    internal static float ScratchAt = 0.3f;           // share of max health
    internal static float SureChance = 5f, SureGolden = 10f;  // %, golden 10
    internal static int SureFallback = 3;  // notches when the sure spark cannot be given
    internal static float Far = 400f;                 // below it no «on foot» clause is offered
    /// <summary>
    /// For example, a leg of 3400 gives floor((3400-400)/1500) = 2 extra notches and +10% spark;
    /// the extra is capped at two.
    /// </summary>
    internal static float FarStep = 1500f;            // every step past it: +1 notch and +5% spark, up to two

    // The trial's time budget, from the road measured when the errand is taken.
    internal static float TrialBase = 300f;     // seconds
    internal static float TrialPace = 4f;       // world units per second
    internal static float TrialRoute = 1.35f;   // the walked road is longer than the straight line
    internal static float TrialSlack = 1.25f;   // ~25 % slack
    internal static float TrialMin = 600f;      // at least 10 min
    internal static float TrialMax = 2700f;
    internal static float FleeGrace = 45f;      // seconds after the errand is given in which a flight does not count

    internal static int OfferingMax = 300;
    internal static int OfferingMul = 3;

    /// <summary>
    /// Health from the previous tick, so noscratch fires only on a drop rather than on merely being
    /// low; reset when the player or run changes.
    /// </summary>
    private static float _lastHp;
    private static Player _hpOf;
    private static string _hpRun;

    internal sealed class Mod {
      public string Id = "";
      public string Name = "";   // the name on the scroll
      public string Text = "";   // what the clause says
      public int Bonus;          // notches this modifier adds
      public float Spark = -1f;  // per-modifier spark chance override, %
      public bool Soft;  // loss takes the reward, never the run
      public int On = -1;         // broken by this world event
      public string Why = "";     // what breaks: the reason named
      public bool Death;          // broken by death
      public bool GoldenOnly;     // only on golden errands
      public bool Coins;          // Пожертва (Stake): coins are put up and paid back, or not
      public bool Sure;           // a sure spark of Odin
    }

    /// <summary>
    /// On takes the numeric value of an Ev event; Breaks compares it with the event type cast to
    /// int.
    /// </summary>
    internal static readonly Dictionary<string, Mod> All = new Dictionary<string, Mod>() {
      { "nodeath", new Mod() { Id = "nodeath", Name = Lang.K("Без смерті"),
          Text = Lang.K("помреш — Одін не зарахує, і доручення пропаде"),
          Bonus = 1,
          Death = true } },
      { "noscratch", new Mod() { Id = "noscratch", Name = Lang.K("Без подряпин"),
          Text = Lang.K("здоров'я хоч раз нижче 30% чи смерть — нагорода за це пропаде"),
          Bonus = 1, Soft = true, Death = true } },
      { "hurry", new Mod() { Id = "hurry", Name = Lang.K("Поспіх"),
          Text = Lang.K("не встигнеш за ігровий день — нагорода за це пропаде"),
          Bonus = 1, Soft = true } },
      { "noportal", new Mod() { Id = "noportal", Name = Lang.K("Пішки"),
          Text = Lang.K("пройдеш крізь портал — нагорода за це пропаде; що далі шлях, то щедріша"),
          Bonus = 1, Soft = true, On = 21, Why = Lang.K("ти пройш{ов|ла} крізь портал") } },
      { "noflee", new Mod() { Id = "noflee", Name = Lang.K("Без відступу"),
          Text = Lang.K("утечеш від ворога, що тебе бив, — нагорода за це пропаде"),
          Bonus = 1, Spark = 35f, Soft = true,
          On = 19, Why = Lang.K("ти втік{|ла} з бою") } },
      { "quiet", new Mod() { Id = "quiet", Name = Lang.K("Тихо"),
          Text = Lang.K("вдариш чи дістанеш удару вночі або в бурю — нагорода за це пропаде"),
          Bonus = 1, Spark = 25f, Soft = true } },
      // «Обітниця Одіна»: no death, no portal to the end; kept, the spark is sure.
      { "vow", new Mod() { Id = "vow", Name = Lang.K("Обітниця Одіна"),
          Text = Lang.K("ні смерті, ні порталів до кінця: виконаєш — іскра Одіна напевно; порушиш — доручення пропаде"),
          Death = true, Sure = true,
          On = 21, Why = Lang.K("ти пройш{ов|ла} крізь портал") } },
      // «Випробування іскри»: done in time and alive, the spark is sure; broken, the errand goes on without it.
      { "sparktest", new Mod() { Id = "sparktest", Name = Lang.K("Випробування іскри"),
          Text = Lang.K("встигни до кінця часу й не помри: іскра Одіна напевно; ні — іскри не буде, доручення триває"),
          Soft = true, Death = true, Sure = true } },
      // «Пожертва»: golden only; coins put down at the start are paid back threefold on success.
      { "offering", new Mod() { Id = "offering", Name = Lang.K("Пожертва"),
          Text = Lang.K("на самому початку, поки нічого не зроблено, поклади в гнізді до 300 монет: виконаєш — Одін поверне втричі, ні — вони пропадуть"),
          Soft = true, GoldenOnly = true, Coins = true } },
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

    // The errand's own modifiers, its possible ones by their chances, then up to two plain ones rolled on top,
    // the stake on a golden errand, and at most one sure spark.
    internal static List<string> Roll(ErrandDef d, Player p, float far) {
      List<string> l = new List<string>();
      foreach (string s in d.Mods)
        if (Known(s) && !l.Contains(s)) l.Add(s);
      foreach (KeyValuePair<string, float> m in d.MayMods)
        if (Known(m.Key) && !l.Contains(m.Key) && UnityEngine.Random.value * 100f < m.Value)
          l.Add(m.Key);
      // Trial errands and those that accept any stock item keep only their own modifiers; nothing
      // is rolled on top.
      if (d.Trial || FromStock(d)) return l;
      float g = UnityEngine.Random.value * 100f;
      int plain = g < RandomTwo ? 2
                : g < RandomTwo + RandomOne ? 1 : 0;
      var rest = new List<string>();
      foreach (Mod q in All.Values)
        if (!q.GoldenOnly && !q.Sure && !l.Contains(q.Id) &&
            !(q.Id == "noportal" && far < Far) &&
            !(q.Id == "quiet" && WantsNight(d)) &&  // a night task cannot also owe a quiet night
            !(q.Id == "noportal" && Carries(d)) &&
            !(q.Id == "hurry" && Slow(d)))
          rest.Add(q.Id);
      // Plain caps the total at two, counting modifiers the errand already carried.
      for (int i = 0; i < plain && rest.Count > 0 && Plain(l) < 2; i++) {
        int j = UnityEngine.Random.Range(0, rest.Count);
        l.Add(rest[j]); rest.RemoveAt(j);
      }
      if (d.Golden && !l.Contains("offering") && UnityEngine.Random.value * 100f < OfferingChance)
        l.Add("offering");
      // Only one modifier may promise the sure spark.
      if (!l.Contains("vow") && !l.Contains("sparktest") &&
          UnityEngine.Random.value * 100f < (d.Golden ? SureGolden : SureChance) &&
          RuneStars.CanSpark(p)) l.Add(far >= Far && UnityEngine.Random.value < 0.5f
              ? "vow" : "sparktest");
      // Tidy must run last: vow or sparktest may be added after the plain modifiers, and the
      // clauses they already cover are dropped.
      Tidy(l);
      return l;
    }

    // Drops the modifiers an overlay already covers.
    internal static void Tidy(List<string> l) {
      // Vow already forbids death and portals, so the separate clauses would pay twice for the
      // same thing.
      if (l.Contains("vow")) {
        l.Remove("sparktest");
        l.Remove("nodeath"); l.Remove("noportal");
      }
      if (l.Contains("sparktest")) {
        l.Remove("hurry"); l.Remove("nodeath");
      }
    }

    private static bool FromStock(ErrandDef d) {
      foreach (string[] s in d.Steps)
        if (s.Length > 1 && s[0] == "any" && Array.IndexOf(s, "bring") > 0) return true;
      return false;
    }

    private static bool Carries(ErrandDef d) {
      foreach (string[] s in d.Steps)
        if (s.Length > 0 && (s[0] == "carry" || s[0] == "follow")) return true;
      return false;
    }

    // Steps that cannot be hurried: sparing, or taming.
    private static bool Slow(ErrandDef d) {
      foreach (string[] s in d.Steps) {
        if (s.Length > 0 && s[0] == "spare") return true;
        for (int i = 0; i + 1 < s.Length; i++)
          if (s[i] == "do" && string.Equals(s[i + 1], "Tame", StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    private static bool WantsNight(ErrandDef d) {
      foreach (string[] s in d.Steps) {
        if (s.Length > 0 && s[0] == "hold") return true;
        foreach (string w in s) if (w == "night") return true;
      }
      return false;
    }

    // A normal modifier only: the golden-only ones and the sure sparks do not count.
    private static int Plain(List<string> l) {
      int n = 0;
      Mod m;
      foreach (string id in l)
        if (All.TryGetValue(id, out m) && !m.GoldenOnly && !m.Sure) n++;
      return n;
    }

    // A sure spark still standing on the run.
    internal static bool SureSpark(ErrandRun r) {
      Mod m;
      foreach (string id in r.Mods)
        if (All.TryGetValue(id, out m) && m.Sure && !Lost(r, id)) return true;
      return false;
    }

    // The real leg's length; 0 when the run has none recorded.
    internal static float FarOf(ErrandRun r) {
      float f;
      return float.TryParse(r.Mark(FarKey),
          NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
    }

    private static int FarExtra(ErrandRun r) {
      // A leg shorter than Far gives a negative quotient, which the clamp turns into 0.
      return Mathf.Clamp(Mathf.FloorToInt((FarOf(r) - Far) / FarStep), 0, 2);
    }
    private static int NotchesOf(ErrandRun r, Mod m) {
      return m.Bonus + (m.Id == "noportal" ? FarExtra(r) : 0);
    }
    private static float SparkOf(ErrandRun r, Mod m, bool golden) {
      float spark = m.Spark >= 0f ? m.Spark : RuneStars.SparkChance;
      if (m.Id == "noportal") spark += 5f * FarExtra(r);
      // On a golden errand the spark rises by the golden base rate minus the plain one, on top of
      // any override.
      return spark + (golden ? RuneStars.SparkGolden - RuneStars.SparkChance : 0f);
    }

    // The trial's time budget: the road through every placed step and back, plus the work of each step.
    internal static double TrialSeconds(ErrandRun r, Vector3 from) {
      float road = 0f, due = 0f;
      Vector3 walk = from;
      for (int i = 0; i < r.Steps.Length; i++) {
        ErrandStep s = r.Steps[i];
        Vector3 a; float radius;
        bool placed = s.Where(r, i, out a, out radius);
        if (placed) { road += Vector3.Distance(Flat(walk), Flat(a)); walk = a; }  // height is not travel
        due += WorkOf(s, placed, radius);
      }
      road += Vector3.Distance(Flat(walk), Flat(from));  // and back to the sign at the end
      // For example, a road of 2000 with no work: (300 + 2000*1.35/4 + 0) * 1.25 = 1218.75 s;
      // anything under 600 is raised to 600. TrialMax is not applied here.
      return Mathf.Max(TrialMin, (TrialBase + road * TrialRoute / TrialPace + due) * TrialSlack);
    }

    private static float WorkOf(ErrandStep s, bool placed, float radius) {
      // A rest with a need above 1 is counted as that many seconds plus one minute; otherwise it
      // takes half a game day.
      if (s is RestStep) return s.Need > 1 ? s.Need + 60f : Power.GameDaySeconds() * 0.5f;
      if (s.Wait > 0f) return 150f + s.Wait;
      float due = placed ? 120f + radius * 1.5f / TrialPace : 150f;
      // Each extra item costs 30 s, up to ten extras; champion steps add no per-item time.
      if (!(s is ChampionStep)) due += 30f * Mathf.Min(10, Mathf.Max(0, s.Need - 1));
      return due;
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    // Seconds left of the trial; no budget, no deadline.
    internal static float TrialLeft(ErrandRun r) {
      double h;
      // With no limit mark, MaxValue is returned, so the trial never runs out.
      return double.TryParse(r.Mark(LimitKey), NumberStyles.Float,
          CultureInfo.InvariantCulture, out h) ? (float)(r.Given + h - WorldTime.Now) : float.MaxValue;
    }

    internal static bool Lost(ErrandRun r, string id) {
      // Padding with "+" on both sides stops one id from matching inside a longer one.
      return ("+" + r.Mark(LostKey) + "+").Contains("+" + id + "+");
    }

    private static void Lose(Player p, ErrandRun r, string id, string why) {
      if (Lost(r, id)) return;
      string keep = r.Mark(LostKey);
      // Each id is added only once, thanks to the Lost check above.
      r.SetMark(LostKey, keep.Length > 0 ? keep + "+" + id : id);
      Mod m;
      if (p != null && All.TryGetValue(id, out m))
        RavenMsg.Center(p, Lang.F("«{0}» зламано: {1}. Доручення триває, але нагороди за це не буде.",
            Lang.T(m.Name), why), 1);
    }

    internal static int Stake(ErrandRun r) {
      int n;
      return int.TryParse(r.Mark(StakeKey), out n) ? Mathf.Max(0, n) : 0;
    }

    // One game day to hand everything in.
    internal static float HurryLeft(ErrandRun r) {
      return (float)(r.Given + HurryDays * Power.GameDaySeconds() - WorldTime.Now);
    }

    // A hard break sets its reason in fails; soft ones are lost by Lose() and the result tells whether any was.
    internal static bool Breaks(Player p, ErrandRun r, Ev type, out string fails) {
      fails = null;
      if (r.Mods.Count == 0) return false;
      Mod m;
      if (type == Ev.Death) {  // any death
        string lost = Lang.T("ти загину{в|ла}");
        foreach (string id in r.Mods)
          if (All.TryGetValue(id, out m) && m.Death && !m.Soft) { fails = lost; return false; }
        bool any = false;
        foreach (string id in r.Mods)
          if (All.TryGetValue(id, out m) && m.Death && !Lost(r, id)) { Lose(p, r, id, lost); any = true; }
        return any;
      }
      bool soft = false;
      foreach (string id in r.Mods) {
        if (!All.TryGetValue(id, out m) || m.On != (int)type || Lost(r, id)) continue;
        // A flight within the grace after the errand was given does not count.
        if (type == Ev.Flee && WorldTime.Now - r.Given < FleeGrace) continue;
        // A hard break stops at once and returns false; the caller reads fails to learn it.
        if (!m.Soft) { fails = Lang.T(m.Why); return false; }
        Lose(p, r, id, Lang.T(m.Why));
        soft = true;
      }
      return soft;
    }

    // The test, once a second: low health after a hit, the clocks, and a fight at night or in a storm.
    internal static bool Tick(Player p, ErrandRun r) {
      if (p == null || r.Mods.Count == 0) return false;
      bool soft = false;
      float health = p.GetHealth(), before = health;
      // Only a reading from the same player and run is trusted as the earlier health; otherwise
      // this tick is its own baseline and cannot trigger.
      if (ReferenceEquals(p, _hpOf) && _hpRun == r.Id) before = _lastHp;
      _lastHp = health; _hpOf = p; _hpRun = r.Id;
      if (r.Mods.Contains("noscratch") && !Lost(r, "noscratch") && !p.IsDead()
          && p.GetMaxHealth() > 0f && health < before - 0.5f
          && health / p.GetMaxHealth() < ScratchAt) {
        Lose(p, r, "noscratch", Lang.T("здоров'я впало нижче 30%")); soft = true;
      }
      if (r.Mods.Contains("hurry") && !Lost(r, "hurry") && HurryLeft(r) <= 0f) {
        Lose(p, r, "hurry", Lang.T("ігровий день минув")); soft = true;
      }
      if (r.Mods.Contains("sparktest") && !Lost(r, "sparktest") && TrialLeft(r) <= 0f) {
        Lose(p, r, "sparktest", Lang.T("час вийшов")); soft = true;
      }
      // Striking or being struck within the last second, at night or in a storm.
      if (r.Mods.Contains("quiet") && !Lost(r, "quiet") &&
          (Time.time - Senses.HitMonsterAt < 1f || Time.time - Senses.HurtByFoeAt < 1f) &&
          Dark())
        { Lose(p, r, "quiet", EnvMan.IsNight() ? Lang.T("ти би{вся|лася} вночі") : Lang.T("ти би{вся|лася} у бурю")); soft = true; }
      return soft;
    }

    // Night, or a storm or thunder in the current weather.
    private static bool Dark() {
      if (EnvMan.IsNight()) return true;
      EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
      string name = env == null ? "" : env.m_name ?? "";
      return name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 ||
          name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // The notches of the modifiers still standing.
    internal static int Bonus(ErrandRun r) {
      int n = 0;
      Mod m;
      foreach (string id in r.Mods)
        if (All.TryGetValue(id, out m) && !m.Coins && !m.Sure && !Lost(r, id)) n += NotchesOf(r, m);
      return n;
    }

    // The reward: the stake paid back, the sure spark, and for each other modifier a rolled spark or its notches.
    internal static int Pay(Player p, ErrandRun r, bool golden) {
      int n = 0;
      Mod m;
      foreach (string id in r.Mods) {
        if (!All.TryGetValue(id, out m) || Lost(r, id)) continue;
        if (m.Coins) { int s = Stake(r); if (s > 0) GiveCoins(p, s * OfferingMul,
            Lang.F("Одін прийняв пожертву й повернув утричі: {0} монет.", s * OfferingMul)); }
        else if (m.Sure) { if (RuneStars.Spark(p) == null) n += SureFallback * (golden ? 2 : 1); }
        else if (!(UnityEngine.Random.value * 100f < SparkOf(r, m, golden)
            && RuneStars.Spark(p) != null)) n += NotchesOf(r, m) * (golden ? 2 : 1);
      }
      return n;
    }

    private static void GiveCoins(Player p, int n, string said) {
      GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
      if (p == null || prefab == null || n <= 0) return;
      Errands.Give(p, prefab, n);
      RavenMsg.Center(p, said, 1);
      p.Message(MessageHud.MessageType.TopLeft, said);
    }

    // Coins may be put down only before anything of the errand is done.
    internal static bool OfferOpen(ErrandRun r) {
      if (r == null || r.Def == null || r.Step != 0) return false;
      // Any progress on the first step closes the offering, even when Step is still 0.
      foreach (int c in r.Count) if (c > 0) return false;
      return true;
    }

    // Takes the stake from the player's bag; null when it was put down, else the reason it was not.
    internal static string Offer(Player p, ErrandRun r, int coins) {
      if (p == null || r == null || !r.Mods.Contains("offering")) return Lang.T("Це доручення пожертви не просить.");
      if (Stake(r) > 0) return Lang.T("Пожертву вже покладено.");
      if (!OfferOpen(r)) return Lang.T("Пожертву кладуть на початку доручення, поки нічого не зроблено.");
      // The amount is clamped to 1..300, so zero or a negative request still stakes one coin.
      coins = Mathf.Clamp(coins, 1, OfferingMax);
      Inventory inv = p.GetInventory();
      GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
      // Inventory counts items by their shared name token, not by the prefab name.
      string cid = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_coins";
      if (inv.CountItems(cid) < coins)
        return Lang.F("Треба {0} монет у сумці.", coins);
      inv.RemoveItem(cid, coins, -1);
      r.SetMark(StakeKey, coins.ToString());
      return null;
    }

    // The sign's list: one line per modifier; lost ones struck through, the clocks and the stake shown.
    internal static List<string> Lines(ErrandRun r) {
      var l = new List<string>();
      Mod m;
      foreach (string id in r.Mods) {
        if (!All.TryGetValue(id, out m)) continue;
        string s = m.Sure
            ? "<color=#8a5f12><b>" + Lang.T(m.Name) + "</b> — " + Lang.T(m.Text) + "</color>"
            : "☠ " + Lang.T(m.Name) + " — " + Lang.T(m.Text);
        // A lost clause shows no clock or stake, only the struck text.
        if (Lost(r, id)) s = "<s>" + s + "</s> " + Lang.T("(зламано)");
        else if (id == "hurry")
          s += " " + Lang.F("(лишилось {0})", RavenAbilities.Clock(Mathf.Max(0f, HurryLeft(r))));
        else if (id == "sparktest")
          s += " " + Lang.F("(лишилось {0})", RavenAbilities.Clock(Mathf.Max(0f, TrialLeft(r))));
        else if (id == "offering")
          s += " " + (Stake(r) > 0 ? Lang.F("(покладено {0})", Stake(r))
              : OfferOpen(r) ? Lang.T("(ще нічого)") : Lang.T("(не покладено)"));
        l.Add(s);
      }
      return l;
    }
  }
}
