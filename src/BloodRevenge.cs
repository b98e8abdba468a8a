/*
 * Gives the local player a timed revenge after a death. OnDeath records the killer in a single
 * Feud along with a snapshot of skill levels and the trust each worn raven lost, and saves it all
 * as a delimited string in the player's custom data. Tick keeps the window closed until the player
 * has been alive for four seconds, then opens it: it tags the nearby grave, adds a status effect
 * and follows the target with a map pin, passing the mark to kin if the target vanishes nearby.
 * The mark travels over routed RPCs: the target's owner stamps the marker's id on its ZDO, and
 * when the target dies, Died broadcasts that back so OnDied can call Pay or Lost. End and Reset
 * clear the static state that all of these methods share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex {
    // ------------------------------------------------------------------------
    //  Blood revenge.
    //  Die, and Munin marks the thing that did it - a numbered window for you to find it
    //  and end it. Do that and the raven's skills, sapped by the death, are handed back.
    //
    //  It has to be careful, because it gives something back - the skills - so:
    //   - it never fires against a tamed thing, so it cannot pay out against a pet;
    //   - if it does pay out, it never gives more than is owed.
    // ------------------------------------------------------------------------
    internal static class BloodRevenge {
        /// <summary>
        /// Custom-data key for the saved feud record that Save writes and Load reads.
        /// </summary>
        private const string Key = "RavenWatch_blood";
        /// <summary>
        /// Custom-data key for the skill snapshot, stored as id:level:accumulator rows joined by
        /// semicolons.
        /// </summary>
        private const string SkillsKey = "RavenWatch_bloodSkills";
        /// <summary>
        /// ZDO key on the marked thing that holds the marking player's id; Died reports a death
        /// only when this is nonzero.
        /// </summary>
        internal const string ZdoBy = "RavenWatch_bloodBy";

        internal static bool Enabled = true;
        /// <summary>
        /// Minimum settled trust level Munin needs for a feud to start; it is also the baseline
        /// from which WindowMinutes counts extra levels.
        /// </summary>
        internal static int UnlockLevel = 5;
        /// <summary>
        /// Window at UnlockLevel, in minutes; MinutesStep is added for each level above it and
        /// MinutesTop caps the result.
        /// </summary>
        internal static float Minutes = 10f;
        internal static float MinutesStep = 5f;
        internal static float MinutesTop = 20f;
        /// <summary>
        /// Greatest distance in metres from the living player to the body at the moment of death
        /// for the revenge to pay.
        /// </summary>
        internal static float NearRange = 30f;
        /// <summary>
        /// Bonus damage percent at the shortest window; it rises linearly to DamagePercentTop at
        /// the longest.
        /// </summary>
        internal static float DamagePercent = 20f;
        internal static float DamagePercentTop = 40f;
        internal static float HuntRange = 60f;       // grave to the marked thing's body
        /// <summary>
        /// Radius around the kill site or the last sighting within which a same-prefab creature can
        /// inherit the mark.
        /// </summary>
        internal static float KinRange = 50f;
        /// <summary>
        /// If the player is this close to the last known position and the target's ZDO no longer
        /// exists, the target counts as vanished.
        /// </summary>
        internal static float GoneRange = 60f;
        /// <summary>
        /// Munin caws and looks at the target only while the player is within this distance of it.
        /// </summary>
        internal static float CawRange = 40f;

        /// <summary>
        /// Grave ZDO keys: the marked target and the end of the window in world-time milliseconds,
        /// both read by HuntOf.
        /// </summary>
        internal const string GraveTarget = "RavenWatch_bloodT";
        internal const string GraveUntil = "RavenWatch_bloodUntil";
        private const string RpcMark = "RavenWatch_BloodMark";
        private const string RpcDied = "RavenWatch_BloodDied";
        internal const string EffectName = "RavenWatch_BloodRevenge";

        // damage ramps with the same window, so waiting is a real choice
        internal static float DamageFor(float minutes) {
            // Maps the window length onto 0..1 across Minutes..MinutesTop. With the defaults, 10
            // min gives t=0 and 20%, 15 min gives t=0.5 and 30%, and 20 min gives 40%. If
            // MinutesTop is not above Minutes, t is 1 and the top percent applies.
            float t = MinutesTop > Minutes ? Mathf.Clamp01((minutes - Minutes) / (MinutesTop - Minutes)) : 1f;
            return Mathf.Lerp(DamagePercent, DamagePercentTop, t);
        }

        /// <summary>
        /// An ability is recognised by its id alone.
        /// </summary>
        internal static bool Is(RavenAbility a) { return a != null && a.Id == "mrevenge"; }

        // the window grows with the raven's trust level past the unlock level
        internal static float WindowMinutes(ItemDrop.ItemData munin) {
            // With no item given, the worn Munin's level is used instead.
            int lv = munin != null ? Trust.Level(munin) : Trust.LevelWorn(true);
            // Example with the defaults: level 7 gives 10 + 5×2 = 20, which is also the cap. Level
            // 5 or below gives 10, because the extra levels are clamped at 0.
            return Mathf.Min(MinutesTop, Minutes + MinutesStep * Mathf.Max(0, lv - UnlockLevel));
        }

        /// <summary>
        /// Shows the marked target and the time left while an unpaid feud's window is running;
        /// otherwise shows the window a new feud would get.
        /// </summary>
        internal static string ReadyText() {
            if (!Enabled) return Lang.T("<color=#9a9a9a>вимкнено в налаштуваннях</color>");
            Feud f = Mine();
            // A feud still waiting for the respawn (Started 0) or one already paid falls through
            // to the window-length text.
            if (f != null && !f.Paid && f.Started > 0d)
                return Lang.F("<color=#FF5A5A><b>мітка на {0} · ще {1}</b></color>", Who(f, false), RavenAbilities.Clock(Left(f)));
            return Lang.F("<color=#FFD54F><b>{0} на помсту</b></color>", RavenAbilities.Span(WindowMinutes(Trust.Worn(true)) * 60f));
        }

        // --- one at a time, on the player ------------------------------
        private sealed class Feud {
            /// <summary>
            /// ZDOID of the marked thing; Kin replaces it when the mark passes to another creature.
            /// </summary>
            public ZDOID Target;
            public bool IsPlayer;
            public string Prefab = "";
            /// <summary>
            /// Token is used to look up the creature's display names; Name is filled in only for
            /// players.
            /// </summary>
            public string Token = "";
            public string Name = "";
            public Vector3 DeathAt;     // where the kill happened - kin are tolerated around here
            public Vector3 LastAt;
            public double Started;      // world clock; 0 until the dead player is alive again
            /// <summary>
            /// Fixed from WindowMinutes at the death, so later trust changes leave this window as
            /// it is.
            /// </summary>
            public float Minutes;
            public bool Paid;
            // worn raven id -> [trust lost to the death, amount held back on payout]
            public readonly Dictionary<string, float[]> Ravens = new Dictionary<string, float[]>();
        }
        /// <summary>
        /// Cached record; Mine reloads it from custom data whenever _feudOf no longer matches the
        /// local player id.
        /// </summary>
        private static Feud _feud;
        private static long _feudOf;
        /// <summary>
        /// Time.time of the death, or -1 when none; it delays grave tagging and bounds the wait for
        /// a grave to 15 s.
        /// </summary>
        private static float _diedAt = -1f;
        /// <summary>
        /// Start of the four-second alive wait before the window opens, or -1 while not counting.
        /// </summary>
        private static float _aliveSince = -1f;
        /// <summary>
        /// When the target was first found missing near its last position, or -1.
        /// </summary>
        private static float _missingSince = -1f;
        /// <summary>
        /// False only while a grave still needs tagging; Tick keeps retrying TagGrave until it is
        /// true.
        /// </summary>
        private static bool _graveTagged = true;
        /// <summary>
        /// Throttles: Follow looks every 0.5 s, the pin moves every 2 s, and _cawAt is the earliest
        /// next caw.
        /// </summary>
        private static float _nextLook;
        private static float _nextPin;
        private static float _cawAt;
        /// <summary>
        /// The map pin currently shown, and the status-effect template that Effect reuses.
        /// </summary>
        private static Minimap.PinData _pin;
        private static SE_Stats _effect;

        // ------------------------------------------------------------------
        //  Trigger
        // ------------------------------------------------------------------
        internal static void OnDeath(Player p, Character attacker) {
            // All state is kept per local player, so deaths of other players are ignored here.
            if (p == null || p != Player.m_localPlayer) return;

            // dying again before the first feud is closed ends it: the debt to Munin is not
            // owed twice at once
            Feud old = Mine();
            // End runs before any of the checks below, so even a death that starts no new feud
            // closes the old one.
            if (old != null) End(p);

            // A disabled setting, a death with no attacker or a self-kill starts nothing.
            if (!Enabled || attacker == null || attacker == p) return;
            // tamed things do not start feuds. That closes the pet loophole.
            if (attacker.IsTamed()) return;
            ItemDrop.ItemData munin = Trust.Worn(true);
            // The item returned by Trust.Worn(true) is the one this code treats as Munin; it must
            // be active, present and not a stranger to this player.
            if (munin == null || !Trust.Active(munin) || Trust.Away(munin) || Trust.Stranger(munin, p)) return;
            // The check uses the settled level, not a momentary one.
            if (Trust.SettledLevel(munin) < UnlockLevel) return;

            ZNetView zn = attacker.GetComponent<ZNetView>();
            // Without a valid network view there is no ZDOID to mark, so no feud is started.
            if (zn == null || !zn.IsValid()) return;

            // Started is left at 0, so the window does not run while the player is dead.
            Feud f = new Feud {
                Target = zn.GetZDO().m_uid,
                IsPlayer = attacker is Player,
                Prefab = Utils.GetPrefabName(attacker.gameObject),
                Token = HitInfo.Token(attacker),
                Name = attacker is Player pp ? pp.GetPlayerName() : "",
                DeathAt = p.transform.position,
                LastAt = attacker.transform.position,
                Minutes = WindowMinutes(munin),
            };

            // what each worn raven lost with the death is given back with the window
            foreach (bool munin2 in new[] { false, true }) {
                // Both worn ravens are checked. Each one with an id and a positive death loss gets
                // a [lost, 0] entry, with nothing held back yet.
                ItemDrop.ItemData it = Trust.Worn(munin2);
                string id = it != null ? Backup.Id(it) : null;
                float lost = it != null ? Trust.DeathLost(it, out _) : 0f;
                if (!string.IsNullOrEmpty(id) && lost > 0f)
                    f.Ravens[id] = new[] { lost, 0f };
            }
            // RestoreSkills later compares against this snapshot and raises any skill that is
            // below it.
            SnapSkills(p);

            // Resets the per-death state: grave tagging pending, alive wait not started, nothing
            // missing.
            _feud = f; _feudOf = p.GetPlayerID();
            _diedAt = Time.time; _aliveSince = -1f;
            _graveTagged = false; _missingSince = -1f;
            // Saved at once so the feud survives a relog; Mark then asks the target's owner to
            // stamp this player's id on it.
            Save(p);
            Mark(f.Target, p.GetPlayerID());

            if (Plugin.Instance != null)
                Plugin.Instance.Log("Blood revenge: Munin marks " + f.Prefab + " (" + f.Target + "), " + f.Minutes + " min once back on your feet");
        }

        /// <summary>
        /// Uses round-trip "R" formatting with the invariant culture, so RestoreSkills parses back
        /// the same floats on any locale, e.g. "1:23.5:0.4;2:10:0".
        /// </summary>
        private static void SnapSkills(Player p) {
            StringBuilder sb = new StringBuilder();
            foreach (Skills.Skill sk in p.GetSkills().GetSkillList()) {
                if (sk == null || sk.m_info == null) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append((int)sk.m_info.m_skill).Append(':')
                  .Append(sk.m_level.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                  .Append(sk.m_accumulator.ToString("R", CultureInfo.InvariantCulture));
            }
            p.m_customData[SkillsKey] = sb.ToString();
        }

        // puts back every skill that is below its level at the death; returns the levels regained
        private static float RestoreSkills(Player p) {
            string raw;
            // With no snapshot there is nothing to restore, and 0 is returned.
            if (!p.m_customData.TryGetValue(SkillsKey, out raw) || string.IsNullOrEmpty(raw)) return 0f;
            Dictionary<int, float[]> snap = new Dictionary<int, float[]>();
            foreach (string row in raw.Split(';')) {
                string[] parts = row.Split(':');
                int id;
                float level, acc;
                // Rows that do not parse are skipped instead of aborting the whole restore.
                if (parts.Length == 3 && int.TryParse(parts[0], out id)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out level)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out acc))
                    snap[id] = new[] { level, acc };
            }
            float gained = 0f;
            foreach (Skills.Skill sk in p.GetSkills().GetSkillList()) {
                float[] was;
                if (sk == null || sk.m_info == null || !snap.TryGetValue((int)sk.m_info.m_skill, out was)) continue;
                // The 0.001 tolerance ignores float noise; skills at or above the snapshot keep
                // their current level and accumulator.
                if (sk.m_level >= was[0] - 0.001f) continue;
                // Example: a snapshot of 30 with a current 28.5 adds 1.5 to gained, sets the level
                // back to 30 and restores the saved accumulator.
                gained += was[0] - sk.m_level;
                sk.m_level = was[0];
                sk.m_accumulator = was[1];
            }
            // The snapshot is removed, so a second call restores nothing and returns 0.
            p.m_customData.Remove(SkillsKey);
            return gained;
        }

        // ------------------------------------------------------------------
        //  Grave tagging
        // ------------------------------------------------------------------
        // an owned stone of this player near the death, within 12 m
        private static void TagGrave(Player p, Feud f) {
            // If no grave is found and more than 15 s have passed since the death, tagging is
            // marked done so Tick stops retrying.
            TombStone grave = GraveRavens.OwnGraveNear(p.GetPlayerID(), f.DeathAt, 12f);
            ZNetView zn = grave != null ? grave.GetComponent<ZNetView>() : null;
            if (zn == null || !zn.IsValid()) {
                if (_diedAt >= 0f && Time.time - _diedAt > 15f) _graveTagged = true;
                return;
            }
            _graveTagged = true;
            // Only the ZDO owner writes; a grave owned elsewhere still counts as tagged.
            if (!zn.IsOwner()) return;
            // Before the window starts, the end is estimated as now plus 30 s plus the window, and
            // Begin retags with the real start. Example: Started 1000 with 10 minutes gives 1600,
            // stored as 1,600,000 ms.
            double until = (f.Started > 0d ? f.Started : WorldTime.Now + 30d) + f.Minutes * 60d;
            zn.GetZDO().Set(GraveTarget, f.Target);
            zn.GetZDO().Set(GraveUntil, (long)(until * 1000d));
        }

        /// <summary>
        /// Clears only the end time; HuntOf treats 0 as "no hunt", so the stale target id does no
        /// harm.
        /// </summary>
        private static void UntagGrave(Feud f) {
            Player p = Player.m_localPlayer;
            TombStone grave = p != null ? GraveRavens.OwnGraveNear(p.GetPlayerID(), f.DeathAt, 12f) : null;
            ZNetView zn = grave != null ? grave.GetComponent<ZNetView>() : null;
            if (zn != null && zn.IsValid() && zn.IsOwner()) zn.GetZDO().Set(GraveUntil, 0L);
        }

        // routed like the tells: only the owner of the marked body can answer for it
        private static void Mark(ZDOID target, long by) {
            // Sent to everyone (0L); each OnMark writes only if it owns that ZDO, so exactly the
            // owner stamps it.
            if (ZRoutedRpc.instance == null || target == ZDOID.None) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(by);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcMark, pkg);
        }
        /// <summary>
        /// Reads in the order Mark wrote: target, then marker id.
        /// </summary>
        private static void OnMark(long sender, ZPackage pkg) {
            ZDOID id = pkg.ReadZDOID();
            long by = pkg.ReadLong();
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo != null && zdo.IsOwner()) zdo.Set(ZdoBy, by);
        }

        // called on a dying thing: tells the player who marked it, if any
        internal static void Died(Character c) {
            // Things that were never marked have no stamped id and send nothing; the broadcast
            // carries the marker id, the ZDOID and the death position.
            if (c == null || ZRoutedRpc.instance == null) return;
            ZNetView zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            long by = zn.GetZDO().GetLong(ZdoBy, 0L);
            if (by == 0L) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(by);
            pkg.Write(zn.GetZDO().m_uid);
            pkg.Write(c.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDied, pkg);
        }
        private static void OnDied(long sender, ZPackage pkg) {
            // The marker id is read only to move past it; the match is made on the target ZDOID
            // against the local feud.
            pkg.ReadLong();
            ZDOID id = pkg.ReadZDOID();
            Vector3 at = pkg.ReadVector3();
            Player p = Player.m_localPlayer;
            Feud f = Mine();
            // Deaths that do not belong to this player's open feud are ignored.
            if (p == null || f == null || f.Paid || id != f.Target) return;
            f.LastAt = at;
            // the player must be alive, inside the window and near the body; who landed the blow does not matter
            bool near = !p.IsDead() && f.Started > 0d && Vector3.Distance(p.transform.position, at) <= NearRange;
            if (near && Left(f) > 0f) Pay(p, f);
            else Lost(p, f, f.Started <= 0d || p.IsDead() ? "dead_away" : "far");
        }

        // ------------------------------------------------------------------
        //  Register + tick
        // ------------------------------------------------------------------
        internal static void Register() {
            // ZRoutedRpc.instance is used without a null check, so this must run after it exists.
            ZRoutedRpc.instance.Register<ZPackage>(RpcMark, OnMark);
            ZRoutedRpc.instance.Register<ZPackage>(RpcDied, OnDied);
        }

        internal static void Tick(Player p) {
            Feud f = Mine();
            // Without an open feud the pin is removed and nothing else runs.
            if (f == null || p == null) { ClearPin(); return; }
            if (f.Paid) { ClearPin(); return; }

            // Grave tagging starts more than 1 s after the death and repeats each tick until
            // TagGrave sets the flag.
            if (!_graveTagged && _diedAt >= 0f && Time.time - _diedAt > 1f) TagGrave(p, f);

            // Clearing _aliveSince while dead means the four-second count starts over after every
            // death.
            if (p.IsDead()) { _aliveSince = -1f; return; }

            // the window opens only once the dead player is alive and on their feet
            if (f.Started <= 0d) {
                // The first alive tick only records the time; the window opens after four seconds
                // on the player's feet.
                if (_aliveSince < 0f) { _aliveSince = Time.time; return; }
                if (Time.time - _aliveSince < 4f) return;
                // The start is taken from the world clock and saved, so a relog keeps the same
                // deadline.
                f.Started = WorldTime.Now;
                Save(p);
                Begin(p, f);
                return;
            }

            // Once the window runs out, Lost ends the feud.
            if (Left(f) <= 0f) { Lost(p, f, "time"); return; }
            Follow(p, f);
        }

        private static void Begin(Player p, Feud f) {
            // Order: retag the grave with the real start, then add the effect (its lifetime comes
            // from Left), caw, and announce.
            TagGrave(p, f);
            Effect(p, f);
            ScreamFx.CawAll(p, true, 0.8f, 0.8f);
            Tell(p, "revenge_start", f, Lang.F("Кровна помста: Мунін позначив {0}.\nВбий за {1} — і він поверне навички, втрачені через смерть.", Who(f, true), RavenAbilities.Span(f.Minutes * 60f)));
        }

        // Munin's own voice when he is on the shoulder; otherwise his line is added to the
        // on-screen message as if from the grave
        private static void Tell(Player p, string tag, Feud f, string news) {
            // The composed line may be null, in which case only the news is shown.
            string line = Line(p, tag, f);
            if (MuninOnShoulder(p)) {
                if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, true, line);
                RavenMsg.Center(p, news, 1);
            } else {
                RavenMsg.Center(p, string.IsNullOrEmpty(line) ? news : news + "\n" + Lang.F("{0} з могили: «{1}»", Plugin.RavenName(true), line), 1);
            }
        }

        private static bool MuninOnShoulder(Player p) {
            ItemDrop.ItemData munin = Trust.Worn(true);
            // Munin must be worn, active, present and shown as arrived on the shoulder.
            return munin != null && Trust.Active(munin) && !Trust.Away(munin) && Shoulder.Arrived(p, true);
        }

        // follow it until it is dead (then Died() pays) or the time runs out.
        // If it vanishes while the player is close enough to see, after a few seconds
        // the mark passes to one of its kind.
        private static void Follow(Player p, Feud f) {
            // Runs at most every 0.5 s, whatever the tick rate.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 0.5f;

            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(f.Target) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            // The target is loaded and alive: its position is tracked, it is highlighted, and the
            // missing timer is reset.
            if (c != null && !c.IsDead()) {
                _missingSince = -1f;
                f.LastAt = c.transform.position;
                BloodLook.Show(c);
                float dist = Vector3.Distance(p.transform.position, f.LastAt);
                if (dist < CawRange && MuninOnShoulder(p) && Time.time >= _cawAt) {
                    // The next caw is 14–24 s away, and there is a 40% chance of a spoken line
                    // along with it.
                    _cawAt = Time.time + UnityEngine.Random.Range(14f, 24f);
                    PerkFx.LookAtFor(true, c.transform, 3f);
                    ScreamFx.CawAll(p, true, 0.85f, 0.75f);
                    if (UnityEngine.Random.value < 0.4f) Say(p, "revenge_near", f);
                }
            } else {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(f.Target) : null;
                // The ZDO still exists, so the target is only out of load range; its stored
                // position is tracked instead.
                if (zdo != null) {
                    f.LastAt = zdo.GetPosition();
                    _missingSince = -1f;
                } else if (Vector3.Distance(p.transform.position, f.LastAt) < GoneRange) {
                    // close enough to have looked, and it is not there
                    if (_missingSince < 0f) _missingSince = Time.time;
                    else if (Time.time - _missingSince > 4f) {
                        _missingSince = -1f;
                        Kin(p, f);
                        return;
                    }
                }
            }

            // The pin is refreshed every 2 s, even while the target is out of range.
            if (Time.time >= _nextPin) { _nextPin = Time.time + 2f; Pin(f); }
        }

        // Munin does not let go. Something of the same kind is marked instead; if
        // there is nothing of the kind left near, the revenge is lost.
        private static void Kin(Player p, Feud f) {
            // A player target never gets an heir, so it goes straight to "gone".
            Character heir = null;
            float best = float.MaxValue;
            if (!f.IsPlayer) {
                foreach (Character c in Character.GetAllCharacters()) {
                    // Only living, untamed, non-player characters of the same prefab qualify.
                    if (c == null || c.IsDead() || c is Player || c.IsTamed()) continue;
                    if (Utils.GetPrefabName(c.gameObject) != f.Prefab) continue;
                    // kin of the kill site or of the last place it was seen
                    float d = Mathf.Min(Vector3.Distance(c.transform.position, f.LastAt),
                                        Vector3.Distance(c.transform.position, f.DeathAt));
                    // Example: 30 m from the last sighting and 70 m from the kill site gives d=30,
                    // inside the default 50 m; the closest candidate wins.
                    if (d < KinRange && d < best) { best = d; heir = c; }
                }
            }
            ZNetView hzn = heir != null ? heir.GetComponent<ZNetView>() : null;
            if (hzn == null || !hzn.IsValid()) { Lost(p, f, "gone"); return; }

            // The target changes but Started and Minutes stay, so the window keeps running.
            f.Target = hzn.GetZDO().m_uid;
            f.LastAt = heir.transform.position;
            Save(p);
            Mark(f.Target, p.GetPlayerID());
            // The flag is cleared so Tick retries if the grave is not found now.
            _graveTagged = false; TagGrave(p, f);
            // The fixed message is shown only when no line could be composed.
            if (!Say(p, "revenge_kin", f))
                RavenMsg.Center(p, Lang.T("Мунін: «Тварюка здиміла. Але ось її рідня — сойде.»"), 1);
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Blood revenge: the marked one is gone, one of its kind takes the mark (" + f.Target + ")");
        }

        // ------------------------------------------------------------------
        //  Settle - it never gives back more than is owed
        // ------------------------------------------------------------------
        private static void Pay(Player p, Feud f) {
            // Skills are restored first; the return value only chooses the message text.
            float skills = RestoreSkills(p);
            float trust = 0f;
            foreach (bool munin in new[] { false, true }) {
                ItemDrop.ItemData it = Trust.Worn(munin);
                string id = it != null ? Backup.Id(it) : null;
                float[] owed;
                if (id != null && f.Ravens.TryGetValue(id, out owed)) {
                    // only what the death actually took, less what is held back
                    float back = Mathf.Max(0f, owed[0] - owed[1]);
                    Trust.GiveBackDeath(it, munin, back);
                    trust += back;
                    // A raven not worn at payout keeps its entry, and BackFromGrave settles it
                    // later.
                    f.Ravens.Remove(id);
                }
            }
            // Paid is saved, so after a reload the record still stops Tick and OnDied.
            f.Paid = true;
            Nicks.OnRevenge(p);
            Save(p);

            // The feud closes only when every raven is settled; otherwise the record stays with
            // Paid set.
            if (f.Ravens.Count == 0) End(p);
            else {
                // another raven is still owed: keep the record, but clear the pin, effect and grave tag
                ClearPin(); RemoveEffect(p); UntagGrave(f);
            }

            ScreamFx.CawAll(p, true, 0.75f, 1f);
            SitEvents.Raise(SitEv.Boss, false);
            // The message depends on whether more than 0.05 levels came back.
            Tell(p, "revenge_paid", f,
                skills > 0.05f ? Lang.T("Кровну помсту здійснено!\nМунін повернув навички, втрачені через смерть.")
                               : Lang.T("Кровну помсту здійснено!\nСмерть цього разу не забрала навичок — Мунін задоволений і так."));
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Blood revenge paid: skills +" + skills.ToString("0.##", CultureInfo.InvariantCulture)
                    + ", trust +" + trust.ToString("0.#", CultureInfo.InvariantCulture));
        }

        private static void Lost(Player p, Feud f, string why) {
            if (Plugin.Instance != null) Plugin.Instance.Log("Blood revenge lost: " + why);
            // "dead_away" and "far" both use the revenge_other line.
            string tag = why == "time" ? "revenge_late" : why == "gone" ? "revenge_gone" : "revenge_other";
            if (!Say(p, tag, f))
                RavenMsg.Center(p, why == "time" ? Lang.T("Мунін: «Не встиг{|ла}. Гад живе, а ти — як бу{в|ла}.»")
                    : why == "gone" ? Lang.T("Мунін: «Втекла, падлюка. Нема кого рвати.»")
                    : Lang.T("Мунін: «Ту падлюку завалили без тебе. Не рахується.»"), 1);
            // Every loss ends the feud, which also discards the skill snapshot.
            End(p);
        }

        private static void End(Player p) {
            // Captured before anything is reset, so UntagGrave can still find the grave by its
            // death position.
            Feud f = _feud;
            ClearPin();
            if (p != null) {
                RemoveEffect(p);
                p.m_customData.Remove(Key);
                // Removing the snapshot means a later call to RestoreSkills does nothing.
                p.m_customData.Remove(SkillsKey);
            }
            if (f != null) UntagGrave(f);
            BloodLook.HideAll();
            // _feudOf is kept; with the record removed, Mine's reload yields null.
            _feud = null; _diedAt = -1f; _aliveSince = -1f; _graveTagged = true;
        }

        // ------------------------------------------------------------------
        //  A worn raven retrieved from the grave: its debt goes with it
        // ------------------------------------------------------------------
        // if the feud is already paid, give its trust back now; otherwise record its
        // current death loss, which is held back from the payout
        internal static void BackFromGrave(Player p, ItemDrop.ItemData item, bool munin) {
            Feud f = Mine();
            string id = item != null ? Backup.Id(item) : null;
            float[] owed;
            // Only ravens still recorded in the feud are handled.
            if (f == null || p == null || id == null || !f.Ravens.TryGetValue(id, out owed)) return;
            if (f.Paid) {
                // After payout, the full recorded loss is returned, with nothing held back, if the
                // raven is active and not a stranger; the entry is removed either way.
                if (Trust.Active(item) && !Trust.Stranger(item, p)) Trust.GiveBackDeath(item, munin, owed[0]);
                f.Ravens.Remove(id);
                if (f.Ravens.Count == 0) End(p);
                else Save(p);
                return;
            }
            float died;
            // Before payout, the raven's current death loss becomes the held-back part. Example:
            // lost 5, held 2 → Pay returns 3.
            Trust.DeathLost(item, out died);
            owed[1] = died;
            Save(p);
        }

        // ------------------------------------------------------------------
        //  Damage done to the marked body
        // ------------------------------------------------------------------
        internal static float DamageMul(Character target) {
            // Reads _feud directly without reloading; the bonus applies only to the marked ZDO
            // once the window has opened.
            Feud f = _feud;
            if (f == null || f.Paid || f.Started <= 0d || target == null) return 1f;
            ZNetView zn = target.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid() || zn.GetZDO().m_uid != f.Target) return 1f;
            // Example with the defaults: a 10-minute window gives 1 + 20/100 = 1.2.
            return 1f + DamageFor(f.Minutes) / 100f;
        }

        // --- world side: which marked thing a grave is hunting ---------
        internal static Character HuntOf(TombStone t) {
            ZNetView zn = t != null ? t.GetComponent<ZNetView>() : null;
            if (zn == null || !zn.IsValid() || ZNetScene.instance == null) return null;
            ZDO zdo = zn.GetZDO();
            long until = zdo.GetLong(GraveUntil, 0L);
            // The stored end is in milliseconds, so the world time is scaled by 1000 to compare.
            if (until <= 0L || WorldTime.Now * 1000d > until) return null;
            ZDOID target = zdo.GetZDOID(GraveTarget);
            if (target == ZDOID.None) return null;
            GameObject go = ZNetScene.instance.FindInstance(target);
            Character c = go != null ? go.GetComponent<Character>() : null;
            // The grave hunts only a loaded, living target within HuntRange of itself.
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, t.transform.position) > HuntRange) return null;
            return c;
        }

        // ------------------------------------------------------------------
        //  World pin
        // ------------------------------------------------------------------
        private static void Pin(Feud f) {
            if (Minimap.instance == null) return;
            string label = Lang.F("Помста: {0}", Who(f, false));
            // If the label is unchanged, the pin is only moved; a new label replaces the pin.
            if (_pin != null && _pin.m_name == label) { _pin.m_pos = f.LastAt; return; }
            ClearPin();
            _pin = Minimap.instance.AddPin(f.LastAt, Minimap.PinType.Shout, label, false, false, 0L, default(Splatform.PlatformUserID));
            RavenSkills.Icon(_pin, AbilityIcons.For("mrevenge", sit: true));
        }

        private static void ClearPin() {
            // The reference is dropped even when there is no minimap to remove it from.
            if (_pin != null && Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }

        /// <summary>
        /// Unlike End, this leaves custom data, the effect and the grave alone, and zeroes _feudOf
        /// so the next Mine reloads.
        /// </summary>
        internal static void Reset() { ClearPin(); _feud = null; _feudOf = 0L; _diedAt = -1f; _aliveSince = -1f; _graveTagged = true; BloodLook.HideAll(); }

        // console test: the nearest creature within 40 m is treated as the killer through
        // OnDeath, and the window opens at once
        internal static string Test(Player p) {
            if (p == null || p.IsDead()) return Lang.T("Персонаж мертвий.");
            Character c = null;
            // The nearest living, untamed character within 40 m other than the player is chosen.
            float best = 40f;
            foreach (Character cc in Character.GetAllCharacters()) {
                if (cc == null || cc == p || cc.IsDead() || cc.IsTamed()) continue;
                float d = Vector3.Distance(cc.transform.position, p.transform.position);
                if (d < best) { best = d; c = cc; }
            }
            if (c == null) return Lang.T("Поруч (40 м) нема істоти, яку позначити.");
            OnDeath(p, c);
            // A null feud means one of OnDeath's checks refused.
            if (_feud == null) return Lang.T("Мунін не позначив: його нема на плечі, він відлетів або довіра замала.");
            // With no ravens recorded, a payout here closes the feud at once.
            _feud.Ravens.Clear();
            // The delayed grave tagging is skipped because Begin tags the grave directly.
            _diedAt = -1f; _graveTagged = true;
            _feud.Started = WorldTime.Now;
            Save(p);
            Begin(p, _feud);
            return Lang.F("Позначено: {0}.", Who(_feud, false));
        }

        private static float Left(Feud f) {
            // Seconds left. Example: Started 1000, 10 minutes, now 1450 → 150. Returns 0 before
            // the start.
            return f != null && f.Started > 0d ? Mathf.Max(0f, (float)(f.Started + f.Minutes * 60d - WorldTime.Now)) : 0f;
        }

        // the marked one's name; the genitive case when asked for
        private static string Who(Feud f, bool gen) {
            // Players have no case forms, so the stored name is used as is.
            if (f.IsPlayer) return f.Name;
            Composer.Extra.Clear();
            try {
                Composer.ExtraCreature("k", f.Token);
                string v;
                // Composed names come first; the shared Extra map is cleared before and after so
                // nothing leaks between uses.
                if (Composer.Extra.TryGetValue(gen ? "k_gen" : "k", out v) && !string.IsNullOrEmpty(v)) return v;
            } finally { Composer.Extra.Clear(); }
            string s = Lang.Game("$" + f.Token);
            // A game lookup that comes back bracketed counts as missing, and the prefab name is
            // used instead.
            return !string.IsNullOrEmpty(s) && !s.StartsWith("[") ? Lang.LowerFirst(s) : f.Prefab;
        }

        private static Feud Mine() {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            // Loads from custom data on first use or after the local player changes.
            if (_feud == null || _feudOf != p.GetPlayerID()) {
                _feud = Load(p);
                _feudOf = p.GetPlayerID();
            }
            return _feud;
        }

        // --- the effect, so the HUD shows who is marked and how long is left ---
        private static void Effect(Player p, Feud f) {
            SE_Stats se = RavenFx.Template<SE_Stats>(ref _effect, EffectName);
            se.m_name = Lang.W("Кровна помста");
            se.m_tooltip = Lang.F("Мунін позначив {0}. Вбий, поки не мине час (ти маєш бути поруч, добити може й друг), — і він поверне навички, втрачені через смерть. По ньому ти б'єш на {1}% сильніше.", Who(f, true), RavenAbilities.R(DamageFor(f.Minutes)));
            se.m_icon = AbilityIcons.ForEffect("mrevenge", sit: true);
            // The lifetime is the time left, with a minimum of 1 s.
            se.m_ttl = Mathf.Max(1f, Left(f));
            p.GetSEMan().AddStatusEffect(se, true);
        }

        private static void RemoveEffect(Player p) {
            // The effect is removed by the stable hash of its name, and only if present.
            int hash = EffectName.GetStableHashCode();
            if (p.GetSEMan().HaveStatusEffect(hash)) p.GetSEMan().RemoveStatusEffect(hash, true);
        }

        private static string Line(Player p, string tag, Feud f) {
            if (Plugin.Instance == null) return null;
            Composer.Extra.Clear();
            try {
                if (f.IsPlayer) {
                    Composer.Extra["killer"] = f.Name;
                    // For a player, both killer forms hold the same name.
                    Composer.Extra["killer_gen"] = f.Name;
                } else {
                    Composer.ExtraCreature("killer", f.Token);
                }
                // Before the window starts, "left" is the full window.
                Composer.Extra["left"] = RavenAbilities.SpokenSpan(f.Started > 0d ? Left(f) : f.Minutes * 60f);
                string s = Plugin.Instance.ComposeTagged(p, true, tag);
                return string.IsNullOrEmpty(s) ? null : Grammar.Fix(s, p);
            } finally { Composer.Extra.Clear(); }
        }

        private static bool Say(Player p, string tag, Feud f) {
            string s = Line(p, tag, f);
            // Returns false when nothing was composed, so callers can show their fixed fallback
            // text.
            if (string.IsNullOrEmpty(s)) return false;
            if (MuninOnShoulder(p)) RavenSkills.SayFromShoulder(p, true, s);
            else RavenMsg.Center(p, Lang.F("{0} з могили: «{1}»", Plugin.RavenName(true), s), 1);
            return true;
        }

        // --- persistence -----------------------------------------------
        private static void Save(Player p) {
            Feud f = _feud;
            if (p == null || f == null) return;
            StringBuilder sb = new StringBuilder();
            // Fields: version, target user:id, prefab, token, name, player flag, two positions,
            // start, minutes, paid, ravens — twelve in all, matching Load's check.
            sb.Append("1|");
            sb.Append(f.Target.UserID).Append(':').Append(f.Target.ID).Append('|');
            // Clean strips separators, so text fields cannot break the record apart.
            sb.Append(Clean(f.Prefab)).Append('|').Append(Clean(f.Token)).Append('|').Append(Clean(f.Name)).Append('|');
            sb.Append(f.IsPlayer ? '1' : '0').Append('|');
            sb.Append(V(f.DeathAt)).Append('|').Append(V(f.LastAt)).Append('|');
            sb.Append(f.Started.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(f.Minutes.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(f.Paid ? '1' : '0').Append('|');
            bool first = true;
            foreach (KeyValuePair<string, float[]> kv in f.Ravens) {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(Clean(kv.Key)).Append(':').Append(kv.Value[0].ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(kv.Value[1].ToString("R", CultureInfo.InvariantCulture));
            }
            p.m_customData[Key] = sb.ToString();
        }

        private static Feud Load(Player p) {
            string raw;
            if (p == null || !p.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw)) return null;
            string[] f = raw.Split('|');
            // Short records or another version are ignored but left in place.
            if (f.Length < 12 || f[0] != "1") return null;
            try {
                Feud r = new Feud();
                string[] z = f[1].Split(':');
                // Any parse failure throws and is caught below, which deletes the record.
                r.Target = new ZDOID(long.Parse(z[0], CultureInfo.InvariantCulture), uint.Parse(z[1], CultureInfo.InvariantCulture));
                r.Prefab = f[2];
                r.Token = f[3];
                r.Name = f[4];
                r.IsPlayer = f[5] == "1";
                r.DeathAt = P(f[6]);
                r.LastAt = P(f[7]);
                r.Started = double.Parse(f[8], CultureInfo.InvariantCulture);
                r.Minutes = float.Parse(f[9], CultureInfo.InvariantCulture);
                r.Paid = f[10] == "1";
                // Rows without three parts are skipped, so an empty raven list yields no entries.
                foreach (string row in f[11].Split(';')) {
                    string[] kv = row.Split(':');
                    if (kv.Length != 3) continue;
                    r.Ravens[kv[0]] = new[] { float.Parse(kv[1], CultureInfo.InvariantCulture), float.Parse(kv[2], CultureInfo.InvariantCulture) };
                }
                // a window started against a clock in the future is not honoured
                if (r.Started > WorldTime.Now + 60d) { p.m_customData.Remove(Key); return null; }
                return r;
            } catch (Exception) { p.m_customData.Remove(Key); return null; }
        }

        /// <summary>
        /// Separators are swapped for harmless characters; null becomes an empty string.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('|', '/').Replace(';', ',').Replace(':', '.'); }
        private static string V(Vector3 v) {
            // Positions are kept to two decimals, so they round-trip to within about 0.01.
            return v.x.ToString("0.##", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.##", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.##", CultureInfo.InvariantCulture);
        }
        private static Vector3 P(string s) {
            // Anything other than three parts gives the zero vector; bad numbers throw into Load's
            // catch.
            string[] f = s.Split(',');
            return f.Length == 3 ? new Vector3(float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture)) : Vector3.zero;
        }
    }
}
