/*
 * Lets players ask the server which random raid its next roll will bring, then push that raid back
 * a game day so it returns stronger, or call it at once. A client sends an ask or act RPC tagged
 * with a request id and parks its callback in Waiting until the server's reply arrives or Tick
 * drops it as late; on a server the same answers are computed directly. The server fixes the
 * roll's outcome ahead of time in static fields, and the UpdateRandomEvent prefix carries that
 * outcome out when the event timer passes its threshold. When a grown raid starts, its name is
 * broadcast, and TickGrown raises the creature levels of the matching running event. A separate
 * postfix on Player.GetTotalFoodValue hands the computed values to Omen.AddBoon.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class OmenBoonPatch
    {
        /// <summary>
        /// The first three arguments of the patched method are passed by reference, so Omen.AddBoon
        /// can change the values the game has already computed; any exception goes to
        /// PatchGuard.Fail rather than escaping into the game's call.
        /// </summary>
        private static void Postfix(Player __instance, ref float __0, ref float __1, ref float __2)
        {
            try { Omen.AddBoon(__instance, ref __0, ref __1, ref __2); }
            catch (Exception e) { PatchGuard.Fail("OmenBoonPatch", e); }
        }
    }

    internal static class OmenFate
    {
        internal static float GrownLevelChance = 35f;
        /// <summary>
        /// Private game members are reached through reflection and may resolve to null; every use
        /// of TimerField checks for that, and PossibleNow checks Possible.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TimerField = AccessTools.Field(typeof(RandEventSystem), "m_eventTimer");
        private static readonly System.Reflection.MethodInfo Possible = AccessTools.Method(typeof(RandEventSystem), "GetPossibleRandomEvents");
        /// <summary>
        /// Values of Answer.State: no event system or rate, no raid ahead, a raid fixed for the
        /// next roll, or an event running now.
        /// </summary>
        internal const int Off = 0;
        internal const int Calm = 1;
        internal const int Raid = 2;
        internal const int Now = 3;
        private const string RpcAsk = "RavenWatch_OmenAsk";
        private const string RpcTell = "RavenWatch_OmenTell";
        private const string RpcDo = "RavenWatch_OmenDo";
        private const string RpcDone = "RavenWatch_OmenDone";
        private const string RpcGrown = "RavenWatch_OmenGrown";
        /// <summary>
        /// Server-side fate: _decided with a null _event means the next roll is fixed to bring
        /// nothing; _grown marks a raid already pushed back once.
        /// </summary>
        private static bool _decided;
        private static bool _grown;
        private static string _event;
        /// <summary>
        /// Client-side record of a grown raid announced by the server, with its expiry time and the
        /// running event already boosted.
        /// </summary>
        private static string _grownName;
        private static float _grownUntil;
        private static RandomEvent _bumped;
        internal static float Wait = 5f;
        /// <summary>
        /// Request ids start at 1 and grow with each ask or act; the server echoes the id back so
        /// the reply finds its Pending entry.
        /// </summary>
        private static int _next = 1;
        private static readonly Dictionary<int, Pending> Waiting = new Dictionary<int, Pending>();

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcTell, OnTell);
            ZRoutedRpc.instance.Register<ZPackage>(RpcDo, OnDo);
            ZRoutedRpc.instance.Register<ZPackage>(RpcDone, OnDone);
            ZRoutedRpc.instance.Register<ZPackage>(RpcGrown, OnGrown);
        }

        /// <summary>
        /// Each entry carries only one of the two callbacks, matching whether it came from Ask or
        /// Do.
        /// </summary>
        internal sealed class Pending { public Action<Answer> Done; public Action<bool, string> DoneDo; public float Until; }
        internal sealed class Answer { public int State; public string Event = ""; public bool Grown; public float Left; public string SummonWhy = ""; public int Players; }

        internal static void Ask(Action<Answer> done)
        {
            // The server's own answer comes from its own purse, without a round trip.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { done(Tell(ZNet.GetUID())); return; }
            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (ZRoutedRpc.instance == null || peer == null) { done(null); return; }
            // The callback runs later from OnTell, or with null from Tick after Wait seconds, 5 by
            // default.
            int id = _next++;
            Waiting[id] = new Pending { Done = done, Until = Time.time + Wait };
            var pkg = new ZPackage(); pkg.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcAsk, pkg);
        }

        internal static void Do(int action, Action<bool, string> done)
        {
            // Act returns an empty string on success, otherwise a short reason, which becomes the
            // callback's second argument.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { string r = Act(ZNet.GetUID(), action); done(r == "", r); return; }
            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (ZRoutedRpc.instance == null || peer == null) { done(false, "noserver"); return; }
            int id = _next++;
            Waiting[id] = new Pending { DoneDo = done, Until = Time.time + Wait };
            var pkg = new ZPackage(); pkg.Write(id); pkg.Write(action);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcDo, pkg);
        }

        internal static void Tick()
        {
            if (Waiting.Count == 0) return;
            List<int> late = null;
            // Late ids are gathered first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var kv in Waiting) if (Time.time > kv.Value.Until) (late ?? (late = new List<int>())).Add(kv.Key);
            if (late == null) return;
            foreach (int id in late)
            {
                var p = Waiting[id]; Waiting.Remove(id);
                if (Plugin.Instance != null) Plugin.Instance.Log("Omen: the server did not answer (no RavenWatch on it?)");
                // Each late request is answered as failed, with null for an ask or the "noserver"
                // reason for an act.
                try { if (p.Done != null) p.Done(null); else if (p.DoneDo != null) p.DoneDo(false, "noserver"); }
                catch (Exception e) { PatchGuard.Fail("OmenFate.Tick", e); }
            }
        }

        private static void OnTell(long sender, ZPackage pkg)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // Only packages sent by the server peer are accepted.
            if (peer == null || sender != peer.m_uid) return;
            int id = pkg.ReadInt();
            // The read order must match the write order in OnAsk exactly.
            var a = new Answer { State = pkg.ReadInt(), Event = pkg.ReadString(), Grown = pkg.ReadBool(), Left = pkg.ReadSingle(), SummonWhy = pkg.ReadString(), Players = pkg.ReadInt() };
            Pending p;
            // A reply whose id already timed out, or that belongs to an act request, is dropped.
            if (!Waiting.TryGetValue(id, out p) || p.Done == null) return;
            Waiting.Remove(id);
            p.Done(a);
        }

        private static void OnDone(long sender, ZPackage pkg)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (peer == null || sender != peer.m_uid) return;
            int id = pkg.ReadInt();
            string why = pkg.ReadString();
            Pending p;
            if (!Waiting.TryGetValue(id, out p) || p.DoneDo == null) return;
            Waiting.Remove(id);
            p.DoneDo(why == "", why);
        }

        // --- the server side ----------------------------------------------------------

        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int id = pkg.ReadInt();
            // Reasons in the answer are worked out for the asking peer's own position and data.
            var a = Tell(sender);
            var back = new ZPackage();
            back.Write(id);
            back.Write(a.State); back.Write(a.Event ?? ""); back.Write(a.Grown); back.Write(a.Left); back.Write(a.SummonWhy ?? ""); back.Write(a.Players);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcTell, back);
        }

        private static void OnDo(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int id = pkg.ReadInt();
            string why = Act(sender, pkg.ReadInt());
            var back = new ZPackage();
            back.Write(id); back.Write(why);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDone, back);
        }

        // --- reading the purse ---

        // The interval in seconds until the next roll: the threshold and the timer are
        // what the roll compares.
        private static float Threshold(RandEventSystem rs)
        {
            // With m_eventIntervalMin 40 and an event rate of 1 this is 2400 seconds; at a rate of
            // 2 it is 4800.
            return rs.m_eventIntervalMin * 60f * Game.m_eventRate;
        }

        private static float Timer(RandEventSystem rs)
        {
            if (TimerField == null) return 0f;
            return (float)TimerField.GetValue(rs);
        }

        /// <summary>
        /// 1800 seconds is used when no environment manager exists.
        /// </summary>
        private static float DayLength { get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; } }

        private static Answer Tell(long asker)
        {
            var a = new Answer();
            a.Players = ZNet.instance != null ? Mathf.Max(1, ZNet.instance.GetNrOfPlayers()) : 1;
            var rs = RandEventSystem.instance;
            // Without the event system, the reflected timer or a positive event rate, raids are
            // reported as off.
            if (rs == null || TimerField == null || Game.m_eventRate <= 0f) { a.State = Off; return a; }
            var current = rs.GetCurrentRandomEvent();
            if (current != null) { a.State = Now; a.Event = current.m_name; return a; }
            // Example: threshold 2400 and timer 1000 give 1400 seconds left, under a 1800 second
            // day, so the fate is decided now.
            a.Left = Mathf.Max(0f, Threshold(rs) - Timer(rs));
            // The outcome is only fixed once the roll is at most a day away; until then the answer
            // is Calm.
            if (!_decided && a.Left > DayLength) { a.State = Calm; return a; }
            if (!_decided) Decide(rs);
            if (_event == null) { a.State = Calm; return a; }
            a.State = Raid; a.Event = _event; a.Grown = _grown;
            var ev = EventNamed(rs, _event);
            // SummonWhy tells whether calling the raid now at the asker would pass the game's
            // checks; an empty string means it would.
            a.SummonWhy = ev == null ? "none" : WhyNot(ev, asker);
            return a;
        }

        private static void Decide(RandEventSystem rs)
        {
            _decided = true; _grown = false; _event = null;
            // Example: m_eventChance 20 at rate 1 means a draw above 20 out of 100 brings nothing;
            // at rate 2 the limit drops to 10.
            if (UnityEngine.Random.Range(0f, 100f) > rs.m_eventChance / Game.m_eventRate) { Log("fate: the next roll comes to nothing"); return; }
            var possible = PossibleNow(rs);
            if (possible == null || possible.Count == 0) { Log("fate: nothing possible now"); return; }
            // Only the name is kept; the spawn position is looked up again when the roll comes.
            _event = possible[UnityEngine.Random.Range(0, possible.Count)].Key.m_name;
            Log("fate: " + _event);
        }

        private static List<KeyValuePair<RandomEvent, Vector3>> PossibleNow(RandEventSystem rs)
        {
            try { return Possible != null ? Possible.Invoke(rs, null) as List<KeyValuePair<RandomEvent, Vector3>> : null; }
            catch (Exception e) { Log("possible raids: " + e.Message); return null; }
        }

        private static RandomEvent EventNamed(RandEventSystem rs, string name)
        {
            // Disabled events are never matched, so a fixed raid whose event was disabled counts
            // as "none".
            foreach (var e in rs.m_events) if (e != null && e.m_enabled && e.m_name == name) return e;
            return null;
        }

        // The locks CheckRequirements enforces, as reasons instead of yes/no
        // keys first, then biome, then near-base — the game's own order.
        private static string WhyNot(RandomEvent ev, long asker)
        {
            // The asker's synced data supplies the event list and base value; its reference
            // position supplies height and biome.
            if (!PlayerData(asker, out var data, out var at)) return "noplayer";
            // A reference position above 3000 height is reported as "inside".
            if (at.y > 3000f) return "inside";
            if (!data.TryGetValue("possibleEvents", out var alts) || !data.TryGetValue("baseValue", out var baseStr) || !int.TryParse(baseStr, out int bases)) return "noplayer";
            // With the PlayerEvents global key set, the player's own possibleEvents list replaces
            // the world's global key checks.
            bool overridden = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);
            if (overridden)
            {
                var list = alts.Split(new char[] { ',' });
                if (Array.IndexOf(list, ev.m_name) < 0) return "keys";
            }
            if (!overridden)
            {
                foreach (string key in ev.m_requiredGlobalKeys) if (!ZoneSystem.instance.GetGlobalKey(key)) return "keys";
                foreach (string key in ev.m_notRequiredGlobalKeys) if (ZoneSystem.instance.GetGlobalKey(key)) return "keys";
            }
            // An event with a biome needs the biome at the asker's position to share a flag with
            // it.
            if (ev.m_biome != Heightmap.Biome.None && WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(at) & ev.m_biome) == Heightmap.Biome.None) return "land";
            // A near-base event needs a base value of at least 3.
            if (ev.m_nearBaseOnly && bases < 3) return "nobase";
            return "";
        }

        private static bool PlayerData(long peer, out Dictionary<string, string> data, out Vector3 at)
        {
            data = null; at = Vector3.zero;
            if (ZNet.instance == null) return false;
            // On the server itself there is no peer entry, so its own synced data and reference
            // position are used.
            if (peer == ZNet.GetUID()) { data = ZNet.instance.m_serverSyncedPlayerData; at = ZNet.instance.GetReferencePosition(); return data != null; }
            var p = ZNet.instance.GetPeer(peer);
            if (p == null || !p.IsReady()) return false;
            data = p.m_serverSyncedPlayerData;
            at = p.m_refPos;
            return data != null;
        }

        private static string Act(long asker, int action)
        {
            var rs = RandEventSystem.instance;
            if (rs == null || TimerField == null || Game.m_eventRate <= 0f) return "off";
            if (rs.GetCurrentRandomEvent() != null) return "busy";
            if (!_decided || _event == null) return "none";
            var ev = EventNamed(rs, _event);
            if (ev == null) return "none";
            if (action == 1)
            {
                if (_grown) return "twice";
                // Example: timer 1000 minus a 1800 second day gives -800, so at threshold 2400 the
                // roll comes 3200 seconds away instead of 1400.
                TimerField.SetValue(rs, Timer(rs) - DayLength);
                _grown = true;
                Log("fate: " + _event + " turned aside a day, comes back grown");
                return "";
            }
            if (action == 2)
            {
                string why = WhyNot(ev, asker);
                if (why != "") return why;
                PlayerData(asker, out _, out var atNow);
                // A position LocNoRaid reports refuses the call with a localized message.
                if (LocNoRaid.At(atNow)) return Lang.T("Тут доля не прийде: це місце під захистом.");
                bool grown = _grown;
                string keep = _event;
                // The fate is cleared and the timer zeroed before starting, so Roll does not act
                // on this raid again and a full interval starts over.
                _decided = false; _grown = false; _event = null;
                TimerField.SetValue(rs, 0f);
                // The grown notice is sent before the event starts, so receivers already hold the
                // name when it begins running.
                if (grown) SendGrown(keep);
                rs.SetRandomEventByName(keep, atNow);
                Log("fate: " + keep + " called now" + (grown ? " (grown)" : ""));
                return "";
            }
            return "off";
        }

        /// <summary>
        /// Returns true when it settled the roll itself; false when no fate is fixed, which leaves
        /// the roll to the game.
        /// </summary>
        internal static bool Roll(RandEventSystem rs, float dt)
        {
            if (!_decided || TimerField == null || Game.m_eventRate <= 0f) return false;
            // Nothing happens until this frame's step would carry the timer past the threshold.
            if (Timer(rs) + dt <= Threshold(rs)) return false;
            // Zeroing the timer starts the next interval and keeps the game's own comparison from
            // firing in the same update.
            TimerField.SetValue(rs, 0f);
            var wanted = _event;
            bool grown = _grown;
            _decided = false; _grown = false; _event = null;
            if (wanted == null) { Log("fate kept: no raid"); return true; }
            var possible = PossibleNow(rs) ?? new List<KeyValuePair<RandomEvent, Vector3>>();
            // The fixed raid starts at the position the game offers for it; if it is not offered
            // now, the roll passes with no raid.
            foreach (var pair in possible)
            {
                if (pair.Key.m_name != wanted) continue;
                if (grown) SendGrown(wanted);
                rs.SetRandomEventByName(wanted, pair.Value);
                Log("fate kept: " + wanted + (grown ? " (grown)" : ""));
                return true;
            }
            Log("fate: " + wanted + " cannot happen now (nobody where it could) — no raid");
            return true;
        }

        private static void SendGrown(string name)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage(); pkg.Write(name);
            // Target 0 sends the notice to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGrown, pkg);
        }

        private static void OnGrown(long sender, ZPackage pkg)
        {
            _grownName = pkg.ReadString();
            // The grown mark lasts 1800 seconds of local time; an event starting later is not
            // boosted.
            _grownUntil = Time.time + 1800f;
        }

        internal static void TickGrown()
        {
            if (_grownName == null) return;
            if (Time.time > _grownUntil) { _grownName = null; _bumped = null; return; }
            var ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // _bumped keeps one running event instance from being boosted on every call.
            if (ev == null || ev.m_name != _grownName || object.ReferenceEquals(ev, _bumped)) return;
            _bumped = ev;
            foreach (var spawn in ev.m_spawn) if (spawn != null)
            {
                // Example: min 1 and max 1 become max 2; max 3 stays 3, the cap.
                spawn.m_maxLevel = Mathf.Min(3, Mathf.Max(spawn.m_maxLevel, spawn.m_minLevel) + 1);
                spawn.m_overrideLevelupChance = Mathf.Max(spawn.m_overrideLevelupChance, GrownLevelChance);
                spawn.m_levelUpMinCenterDistance = 0f;
            }
            Log("the grown raid " + ev.m_name + " is here: its creatures come stronger");
        }

        internal static void Reset()
        {
            // Clears both server and client state and drops pending callbacks without calling
            // them.
            _decided = false; _grown = false; _event = null; _grownName = null; _bumped = null;
            Waiting.Clear();
        }

        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Omen: " + s); }
    }

    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    internal static class OmenRollPatch
    {
        private static void Prefix(RandEventSystem __instance, float dt)
        {
            // Only the server settles rolls; the return value of Roll is not used here.
            try { if (ZNet.instance == null || !ZNet.instance.IsServer()) return; OmenFate.Roll(__instance, dt); }
            catch (Exception e) { PatchGuard.Fail("OmenRollPatch", e); }
        }
    }
}
