using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>After Eikthyr: Odin's trial, called at a raven nest, that earns Hugin or Munin.</summary>
    internal static class Trial
    {
        internal const string Key = "RavenWatch_trial";
        internal const string BossKey = "defeated_eikthyr";

        internal static float DaysToDo = 3f;
        internal static float ComeMin = 8f, ComeMax = 15f;
        private const float StayRange = 25f;

        internal const string HadKey = "RavenWatch_hadRaven";

        /// <summary>
        /// Day length is floored at 60 s so a tiny configured day cannot make the trial deadline
        /// vanish; 1800 s is used before the environment exists.
        /// </summary>
        private static float DayLen => EnvMan.instance != null
            ? Mathf.Max(60f, EnvMan.instance.m_dayLengthSec) : 1800f;

        private static NestView _calling, _over;
        private static float _comeAt;

        internal static string State(Player p)
        {
            return p != null && p.m_customData.TryGetValue(Key, out string s) ? s : "";
        }

        /// <summary>
        /// Any stored state, "done" or "failed", closes the offer for good until the reset command
        /// removes it.
        /// </summary>
        internal static bool Over(Player p) => State(p).Length > 0;

        internal static bool HasRaven(Player p)
        {
            if (p == null) return false;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out bool _)) return true;
            foreach (ItemDrop.ItemData s in RavenSeat.Shelved(p))
                if (RavenItem.IsRaven(s, out bool _)) return true;
            return false;
        }

        internal static bool Open(Player p)
        {
            // The offer is open only once per player: not after pass or fail, not after a raven
            // was ever owned, and not while any other errand runs.
            return p != null && !Over(p) && !HadRaven(p)
                && Stage.Has(p, BossKey) && !HasRaven(p)
                && Errands.Of(p) == null;
        }

        internal static bool HadRaven(Player p)
        {
            return p != null && p.m_customData.ContainsKey(HadKey);
        }

        internal const string HadHuginKey = "RavenWatch_hadHugin";
        internal const string HadMuninKey = "RavenWatch_hadMunin";

        /// <summary>Has the player ever had a raven of this kind, or does a backup copy of it exist?</summary>
        internal static bool HadKind(Player p, bool munin)
        {
            // A backup copy counts as having had the raven even when the flag was never set.
            return p != null && (p.m_customData.ContainsKey(munin ? HadMuninKey : HadHuginKey) || Backup.HasCopy(p, munin));
        }

        internal static bool Running(Player p)
        {
            ErrandRun r = Errands.Of(p);
            return r != null && r.Def != null && r.Def.Trial;
        }

        internal static float TimeLeft(ErrandRun r)
        {
            // Seconds left, negative once the deadline has passed. With the defaults of 3 days and
            // a 1800 s day, a trial given at 1000 ends at 6400.
            return (float)(r.Given + DaysToDo * DayLen - WorldTime.Now);
        }

        internal static string From(ErrandRun r)
        {
            string who = r.Munin ? Lang.T("Муніна") : Lang.T("Хугіна");
            return r.Def != null && r.Def.Trial
                ? Lang.F("нагорода — {0} · ще {1}", Plugin.RavenName(r.Munin), RavenAbilities.Span(Mathf.Max(0f, TimeLeft(r))))
                : Lang.F("від {0}", who);
        }

        /// <summary>Interact prompt for any player at the nest. Null = the nest holds nothing special.</summary>
        internal static string Hover(Player p, NestView v)
        {
            if (Running(p))
                return "[<color=yellow><b>$KEY_Use</b></color>] "
                    + (Errands.Of(p).Current is BringStep
                        ? Lang.T("Покласти в чашу для випробування") : Lang.T("Подивитися випробування"));
            if (!Open(p)) return null;
            if (_over == v) return "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Прийняти випробування Одіна");
            if (_calling == v) return "<color=#9A9A9A>" + Lang.T("Ти кличеш Одіна…") + "</color>";
            return "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Покликати Одіна");
        }

        /// <summary>Nest hover for a player without a raven.</summary>
        internal static string NoRavenHover(Player p, NestView v)
        {
            string o = Hover(p, v);
            if (o != null) return o;
            if (!Stage.Has(p, BossKey))
                return "<color=#9A9A9A>" + Lang.T("Одін прийде лише до того, хто здолав Ейктюра.") + "</color>";
            if (State(p) == "failed")
                return "<color=#9A9A9A>" + Lang.T("Одін більше не дасть випробування. Ворона продає Хальдор.") + "</color>";
            return "<color=#9A9A9A>" + Lang.T("Посади сюди своїх воронів, коли вони будуть.") + "</color>";
        }

        internal static void NoRavenUse(Player p, NestView v)
        {
            if (Use(p, v)) return;
            string o = NoRavenHover(p, v);
            // The hover text is wrapped in a colour tag; this keeps only the text between the
            // first '>' and the last '<' for the centre message.
            int i = o.IndexOf('>'), j = o.LastIndexOf('<');
            RavenMsg.Center(p, i >= 0 && j > i ? o.Substring(i + 1, j - i - 1) : o);
        }

        internal static bool Use(Player p, NestView v)
        {
            if (Running(p))
            {
                // During a trial, use at the nest hands in a bring step first; the trial path is
                // opened whether the hand-in worked or not.
                if (Errands.Of(p).Current is BringStep)
                {
                    string why = Errands.HandIn(p);
                    if (why == null) { RavenMsg.Center(p, Lang.T("Одін прийняв.")); return true; }
                    RavenMsg.Center(p, why);
                }
                RavenBook.OpenPath();
                return true;
            }
            if (!Open(p)) return false;

            if (_over == v) { Accept(p, v); return true; }
            // A second use while Odin is on his way does nothing, so the arrival timer is not
            // restarted.
            if (_calling == v) return true;

            _calling = v;
            _comeAt = Time.time + Random.Range(ComeMin, ComeMax);
            RavenFx.Play("sfx_raven_kaw", v.Seat, Quaternion.identity);
            RavenMsg.Center(p, Lang.T("Ти кличеш Одіна. Зачекай біля гнізда."));
            return true;
        }

        private static void Accept(Player p, NestView v)
        {
            // Hugin or Munin is picked with even odds at acceptance, not at calling.
            bool munin = Random.value < 0.5f;
            ErrandDef d = Errands.Find(munin ? "trial_munin" : "trial_hugin");
            // The glow is cleared before the errand lookup, so even a missing definition ends this
            // arrival.
            Glow(p, null);
            if (d == null) { RavenMsg.Center(p, Lang.T("Одін мовчить.")); return; }
            v.Cloud();
            RavenBook.GiveFromOdin(p);
            string bad = Errands.GiveNow(p, d, munin, null);
            if (bad != null) RavenMsg.Center(p, bad);
            else RavenBook.OpenPath();
        }

        /// <summary>Odin's arrival + distance checks.</summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // _over wins over _calling so the arrival glow is still range-checked after the call
            // has turned into an arrival.
            NestView v = _over ?? _calling;
            if (v == null) return;
            // Leaving range, an invalid nest, or the trial no longer being open cancels both the
            // pending call and the glow, so the player must call again.
            if (p == null || !v.Valid || !Open(p)
                || Vector3.Distance(p.transform.position, v.transform.position) > StayRange)
            {
                if (_over != null && p != null)
                    RavenMsg.Center(p, Lang.T("Сяйво згасло: Одін пішов від гнізда. Поклич знову, коли будеш готов{ий|а}."));
                _calling = null;
                Glow(p, null);
                return;
            }
            // Arrival moves the nest from _calling to _over, which makes the next use of the same
            // nest accept the trial.
            if (_calling != null && Time.time >= _comeAt)
            {
                NestView n = _calling;
                _calling = null;
                Glow(p, n);
                RavenFx.Play("sfx_raven_kaw", n.Seat, Quaternion.identity);
                RavenMsg.Center(p, Lang.T("Над гніздом золоте сяйво: Одін прийшов. E на чашу — прийняти випробування."));
            }
        }

        private static void Glow(Player p, NestView v)
        {
            // Same nest again is a no-op, so the glow is not re-sent every tick; turning a glow on
            // always turns the previous one off first.
            if (_over == v) return;
            if (_over != null && _over.Valid && p != null) _over.SendTrialGlow(p.GetPlayerID(), false);
            _over = v;
            if (v != null && p != null) v.SendTrialGlow(p.GetPlayerID(), true);
        }

        /// <summary>This client's whole trial really passed: give the raven, done forever.</summary>
        internal static void Passed(Player p, bool munin)
        {
            if (p == null) return;
            // The state is written before the item is made, so the trial stays done even if the
            // raven prefab cannot be found.
            p.m_customData[Key] = "done";
            GameObject prefab = munin ? RavenItem.Munin : RavenItem.Hugin;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.ItemData it = drop.m_itemData.Clone();
                it.m_dropPrefab = prefab;
                it.m_stack = 1;
                // The custom data dictionary is replaced with a copy so changes to this raven do
                // not reach the prefab's item data.
                it.m_customData = new Dictionary<string, string>(it.m_customData);
                Trust.Promise(it, p);
                // With a full inventory the raven is dropped in front of the player rather than
                // lost.
                if (!p.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            RavenFx.Play("sfx_raven_kaw", p.transform.position + Vector3.up * 2f, Quaternion.identity);
            RavenMsg.Center(p, Lang.F("Одін дотримав слова: {0} тепер твій. Він ще спить.", Plugin.RavenName(munin)));
            Errands.Log("trial passed by " + p.GetPlayerName() + ": " + (munin ? "Munin" : "Hugin") + " given");
        }

        internal static void Failed(Player p, string why)
        {
            // Repeat failures are ignored, so the message and guide entry appear once.
            if (p == null || State(p) == "failed") return;
            p.m_customData[Key] = "failed";
            RavenMsg.Center(p, why != null
                ? Lang.F("Випробування провалено: {0}. Одін пішов.", why)
                : Lang.T("Ти відмови{вся|лася} від випробування. Одін пішов."));
            Guide.Queue(p, 5, 20f);
        }

        /// <summary>Player switch: forget the world-local calling/glow state.</summary>
        internal static void Reset()
        {
            _calling = null;
            _over = null;
        }

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            ErrandRun r = Errands.Of(p);
            switch (sub)
            {
                case "reset":
                    if (Running(p)) Errands.Drop(p);
                    p.m_customData.Remove(Key);
                    p.m_customData.Remove(HadKey);
                    Reset();
                    return "Випробування знову можливе.";
                case "come":
                    if (_calling == null) return "Спершу поклич Одіна з чаші.";
                    // Zero is always behind Time.time, so the next tick treats Odin as arrived.
                    _comeAt = 0f;
                    return "Одін прийде зараз.";
                case "done":
                    if (!Running(p)) return "Випробування нема.";
                    // Moving the step past the last one makes the errand finish on its next check.
                    r.Step = r.Steps.Length;
                    Errands.Keep(p, r);
                    return "Буде виконано за мить.";
                case "fail":
                    if (!Running(p)) return "Випробування нема.";
                    // Setting the give time one second beyond the full span makes the time left
                    // negative, so the trial fails on its next check.
                    r.Given = WorldTime.Now - DaysToDo * DayLen - 1;
                    Errands.Keep(p, r);
                    return "Час вийде за мить.";
                default:
                    return "стан «" + State(p) + "», відкрите: " + Open(p)
                        + ", триває: " + Running(p) + (Running(p) ? ", ще " + RavenAbilities.Span(Mathf.Max(0f, TimeLeft(r))) : "")
                        + "\nraven trial reset | come | done | fail";
            }
        }
    }

    /// <summary>Raven nests cannot be built before Eikthyr is defeated.</summary>
    // Older copy; 003_WeldaVex/src/Trial.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyLib.HarmonyPatch(typeof(Player), "HaveRequirements",
        new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class NestNeedsEikthyr
    {
        private static void Postfix(Player __instance, Piece piece, ref bool __result)
        {
            // Only nest pieces are touched, and only when the requirements already pass; this can
            // refuse a build but never allows one.
            if (!__result || piece == null || !piece.name.StartsWith("RavenWatch_nest_", System.StringComparison.Ordinal)) return;
            if (!Stage.Has(__instance, Trial.BossKey))
                __result = false;
        }
    }
#endif
}
