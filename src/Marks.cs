/*
 * Applies the ravens' combat marks: Hugin's blind, Munin's wound, and bleed damage over time after
 * Munin's strikes. Put and BlindFor broadcast a mark through one routed RPC. OnMark runs on every
 * peer and records blinds and weakness in local timed tables, but only the creature's owner drops
 * its AI target or adds the slow. Bleeds live only on the peer that started them. Tick, called
 * repeatedly, sweeps the tables and deals one beat per second, and Died bursts or spreads a bleed
 * whose target falls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Marks
    {
        private const string Rpc = "RavenWatch_Mark";
        /// <summary>
        /// Mark kinds on the wire; BlindFirm is a blind that Unblind cannot end early.
        /// </summary>
        private const byte Blind = 1, Wound = 2, BlindFirm = 3;
        /// <summary>
        /// Bits of a wound's flags byte: Deep makes OnMark use Mastery.CrippleSlow instead of Slow,
        /// and Weak records the target in Weak for the wound's length.
        /// </summary>
        private const byte FlagDeep = 1, FlagWeak = 2;
        private const string LimpName = "RavenWatch_Wound";

        internal static float BlindSeconds = 5f, BlindBossSeconds = 1.5f;
        internal static float WoundSeconds = 5f, WoundBossSeconds = 2.5f;
        /// <summary>
        /// Fraction of the triggering blow dealt again as bleed over a normal wound's length.
        /// </summary>
        internal static float BleedShare = 0.4f;
        /// <summary>
        /// Fraction of movement speed removed by a wound; Limp clamps it to 0..1.
        /// </summary>
        internal static float Slow = 0.25f;

        /// <summary>
        /// Transforms whose current blind arrived as BlindFirm; an entry is dropped when the blind
        /// expires or a plain blind replaces it.
        /// </summary>
        private static readonly HashSet<Transform> Firm = new HashSet<Transform>();
        /// <summary>
        /// Expiry times in Time.time, kept per peer. OnMark fills them; IsBlind and Tick's
        /// one-second sweep remove them.
        /// </summary>
        private static readonly Dictionary<Transform, float> Blinded = new Dictionary<Transform, float>();
        private static readonly Dictionary<Transform, float> Weak = new Dictionary<Transform, float>();

        /// <summary>
        /// One running bleed of one player on one target. Per is the damage per beat, Left the
        /// beats remaining and Next the time of the next beat. CapLeft is the caller's shared boss
        /// budget, Count a callback fed each beat, and Last the target's latest center, kept for
        /// bursts after death.
        /// </summary>
        private sealed class Bleed
        {
            public Player From;
            public Character Target;
            public float Per;
            public int Left;
            public float Next;
            public Dictionary<Character, float> CapLeft;
            public Action<Character, float> Count;
            public Strike.Mods Mods;
            public float Blow;
            public Vector3 Last;
        }

        private static readonly List<Bleed> Bleeds = new List<Bleed>();

        internal static bool AnyBlind
        {
            get
            {
                return Blinded.Count > 0;
            }
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnMark);
        }

        internal static void Reset()
        {
            Blinded.Clear();
            Bleeds.Clear();
            Firm.Clear();
            Weak.Clear();
        }

        // The older two-argument call (002's Strike): a mark without strike modifiers.
        internal static void Put(Character c, bool munin) { Put(c, munin, null, false); }

        /// <summary>
        /// Only Hugin marks count as help for HuginChores, and a zero duration setting stops the
        /// mark before any scaling. A boss blind of 1.5 s becomes 3 s with the "hstrike" facet and
        /// is then multiplied by BlindMul; on a first strike, a BlindBoss of 4 lifts it to 4.
        /// </summary>
        internal static void Put(Character c, bool munin, Strike.Mods mods, bool first)
        {
            if (c == null || c.IsDead() || ZRoutedRpc.instance == null)
                return;
            if (!munin)
                HuginChores.NoteHelp(c.GetZDOID());

            float secs = munin ? (c.IsBoss() ? WoundBossSeconds : WoundSeconds)
                : (c.IsBoss() ? BlindBossSeconds : BlindSeconds);
            if (secs <= 0f)
                return;

            bool deep = !munin && Facets.On("hstrike");
            if (deep)
                secs *= 2f;

            if (!munin && mods != null)
            {
                secs *= mods.BlindMul;
                if (first && c.IsBoss() && mods.BlindBoss > secs)
                    secs = mods.BlindBoss;
            }

            byte flags = 0;
            if (munin && mods != null)
            {
                if (mods.Slow > 0f) flags |= FlagDeep;
                if (mods.Weak) flags |= FlagWeak;
            }

            var pkg = new ZPackage();
            pkg.Write(c.GetZDOID());
            pkg.Write(munin ? Wound : (deep ? BlindFirm : Blind));
            pkg.Write(secs);
            pkg.Write(flags);
            // Peer id 0 sends the package to all peers, whose OnMark handlers apply it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>
        /// Sends a plain blind of the given length, skipping Put's settings, facets, modifiers and
        /// boss rules; it still counts as Hugin help.
        /// </summary>
        internal static void BlindFor(Character c, float secs)
        {
            if (c == null || c.IsDead() || secs <= 0f || ZRoutedRpc.instance == null)
                return;
            HuginChores.NoteHelp(c.GetZDOID());

            var pkg = new ZPackage();
            pkg.Write(c.GetZDOID());
            pkg.Write(Blind);
            pkg.Write(secs);
            pkg.Write((byte) 0);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>
        /// The flags byte is read only if the package has bytes left, so a mark sent without it
        /// acts as flags 0.
        /// </summary>
        private static void OnMark(long sender, ZPackage pkg)
        {
            try
            {
                var id = pkg.ReadZDOID();
                byte kind = pkg.ReadByte();
                float secs = pkg.ReadSingle();
                byte flags = pkg.GetPos() < pkg.Size() ? pkg.ReadByte() : (byte) 0;

                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                var c = go != null ? go.GetComponent<Character>() : null;
                if (c == null || c.IsDead())
                    return;

                var nview = c.GetComponent<ZNetView>();
                // Only the creature's owner drops its AI target and adds the status effect, so
                // each happens once; the blind tables and visuals update on every peer.
                bool owner = nview != null && nview.IsValid() && nview.IsOwner();
                if (kind == Blind || kind == BlindFirm)
                {
                    // A plain blind that replaces a firm one makes it breakable again. The expiry
                    // is overwritten rather than extended, so a shorter new blind cuts the old one
                    // short.
                    if (kind == BlindFirm) Firm.Add(c.transform); else Firm.Remove(c.transform);
                    Blinded[c.transform] = Time.time + secs;
                    if (owner)
                        LoseTarget(c);

                    if (owner && Plugin.Instance != null)
                        Plugin.Instance.Log("Blind: " + Utils.GetPrefabName(c.gameObject) + " for "
                            + secs.ToString("0.#") + " s (run here)");
                    MarkLook.Show(c, false, secs);
                }
                else if (kind == Wound)
                {
                    if (owner)
                        Limp(c, secs, (flags & FlagDeep) != 0 ? Mastery.CrippleSlow : Slow);
                    if ((flags & FlagWeak) != 0)
                        Weak[c.transform] = Time.time + secs;
                    MarkLook.Show(c, true, secs);
                }
            }
            catch (Exception e)
            {
                // A malformed package is logged with its message and the first stack line, then
                // ignored.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven mark unreadable: " + e.Message + " @ "
                        + (e.StackTrace ?? "").Split('\n')[0].Trim());
            }
        }

        /// <summary>
        /// Ends a blind early unless it is firm; a transform not in Blinded is left alone, so the
        /// visual hides and the log prints at most once per blind.
        /// </summary>
        internal static void Unblind(Transform t, HitData hit)
        {
            if (t == null || Firm.Contains(t) || !Blinded.Remove(t))
                return;
            MarkLook.Hide(t, false);

            if (Plugin.Instance != null)
            {
                var by = hit != null ? hit.GetAttacker() : null;
                Plugin.Instance.Log("Blind over early: " + Utils.GetPrefabName(t.gameObject) + " hit by "
                    + (by != null ? by.GetHoverName() : "?") + " (" + (hit != null ? hit.m_hitType.ToString() : "?")
                    + ", " + (hit != null ? hit.GetTotalDamage().ToString("0") : "?") + ")");
            }
        }

        /// <summary>
        /// Environmental and over-time hit types return false; any other hit type, including one
        /// not named here, counts as a real blow.
        /// </summary>
        internal static bool RealBlow(HitData hit)
        {
            switch (hit.m_hitType)
            {
                case HitData.HitType.Fall:
                case HitData.HitType.Drowning:
                case HitData.HitType.Burning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Water:
                case HitData.HitType.Smoke:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True if p has a live bleed on any character in on; Contains scans the list once per
        /// bleed.
        /// </summary>
        internal static bool Bleeding(Player p, List<Character> on)
        {
            foreach (Bleed b in Bleeds)
                if (b.From == p && b.Left > 0 && b.Target != null && !b.Target.IsDead() && on.Contains(b.Target))
                    return true;
            return false;
        }

        /// <summary>
        /// Expired entries are removed when read, so Weak shrinks even between Tick's five-second
        /// sweeps.
        /// </summary>
        internal static bool Weakened(Transform t)
        {
            float until;
            if (t == null || Weak.Count == 0 || !Weak.TryGetValue(t, out until))
                return false;
            if (Time.time < until)
                return true;

            Weak.Remove(t);
            return false;
        }

        /// <summary>
        /// Unlike Bleeding and AnyBleedFrom, this does not check whether the target is dead or
        /// destroyed.
        /// </summary>
        internal static bool BleedingFrom(Player p, Character c)
        {
            foreach (Bleed b in Bleeds)
                if (b.From == p && b.Target == c && b.Left > 0)
                    return true;
            return false;
        }

        internal static bool AnyBleedFrom(Player p)
        {
            foreach (Bleed b in Bleeds)
                if (b.From == p && b.Left > 0 && b.Target != null && !b.Target.IsDead())
                    return true;
            return false;
        }

        /// <summary>
        /// Expiry on read also drops the firm flag, which keeps Firm a subset of Blinded.
        /// </summary>
        internal static bool IsBlind(Transform t)
        {
            float until;
            if (t == null || !Blinded.TryGetValue(t, out until))
                return false;
            if (Time.time < until)
                return true;

            Blinded.Remove(t);
            Firm.Remove(t);
            return false;
        }

        internal static void LoseTarget(Character c)
        {
            var ai = c != null ? c.GetComponent<MonsterAI>() : null;
            if (ai == null)
                return;
            AiTarget.Drop(ai);
        }

        /// <summary>
        /// Reuses one cached template in _limp and overwrites its duration, slow and icon on each
        /// call before adding it with the reset flag set. A slow of 0.25 gives a speed modifier of
        /// -0.25.
        /// </summary>
        private static void Limp(Character c, float secs, float slow)
        {
            var limp = RavenFx.Template(ref _limp, LimpName);
            limp.m_name = Lang.W("Рвана рана");
            limp.m_ttl = secs;
            limp.m_speedModifier = -Mathf.Clamp01(slow);
            limp.m_icon = AbilityIcons.ForEffect("mstrike", true);
            c.GetSEMan().AddStatusEffect(limp, true);
        }

        private static SE_Stats _limp;
        private static float _nextSweep, _nextWeakSweep;

        // The older call without strike modifiers (002's Strike).
        internal static void StartBleed(Player p, Character c, float blow, Dictionary<Character, float> capLeft, Action<Character, float> count)
        {
            StartBleed(p, c, blow, capLeft, count, null);
        }

        /// <summary>
        /// The total bleed is blow × BleedShare, scaled by this target's wound time over the normal
        /// one and doubled with "mstrike", then split over round(secs) one-second beats. A blow of
        /// 50 at share 0.4 gives 20 over 5 beats, 4 each. A boss at 2.5 s gets 10 over
        /// RoundToInt(2.5) = 2 beats, 5 each. A total of 0.5 or less starts nothing.
        /// </summary>
        internal static void StartBleed(Player p, Character c, float blow, Dictionary<Character, float> capLeft,
            Action<Character, float> count, Strike.Mods mods)
        {
            float secs = c.IsBoss() ? WoundBossSeconds : WoundSeconds;
            int beats = Mathf.Max(1, Mathf.RoundToInt(secs));
            float per = blow * Mathf.Max(0f, BleedShare) * (secs / Mathf.Max(0.1f, WoundSeconds))
                * (Facets.On("mstrike") ? 2f : 1f);
            if (per <= 0.5f)
                return;

            // A repeat by the same player on the same target refreshes beats, damage and callbacks
            // in place, but keeps Next and Last, so the beat rhythm carries on.
            foreach (Bleed b in Bleeds)
            {
                if (b.Target == c && b.From == p)
                {
                    b.Left = beats;
                    b.Per = per / beats;
                    b.CapLeft = capLeft;
                    b.Count = count;
                    b.Mods = mods;
                    b.Blow = blow;
                    return;
                }
            }

            Bleeds.Add(new Bleed() { From = p, Target = c, Per = per / beats, Left = beats, Next = Time.time + 1f,
                CapLeft = capLeft, Count = count, Mods = mods, Blow = blow, Last = Body.Center(c) });
        }

        internal static void Tick()
        {
            // In Unity, destroyed transforms compare equal to null, so they are swept with the
            // expired entries. Removal waits until after the loop because a Dictionary cannot
            // change while it is enumerated.
            if (Blinded.Count > 0 && Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + 1f;
                List<Transform> gone = null;
                foreach (var kv in Blinded)
                    if (kv.Key == null || Time.time >= kv.Value)
                        (gone ?? (gone = new List<Transform>())).Add(kv.Key);
                if (gone != null)
                    foreach (var t in gone)
                    {
                        Blinded.Remove(t);
                        Firm.Remove(t);
                    }
            }

            if (Weak.Count > 0 && Time.time >= _nextWeakSweep)
            {
                _nextWeakSweep = Time.time + 5f;
                List<Transform> gone = null;
                foreach (var kv in Weak)
                    if (kv.Key == null || Time.time >= kv.Value)
                        (gone ?? (gone = new List<Transform>())).Add(kv.Key);
                if (gone != null)
                    foreach (var t in gone)
                        Weak.Remove(t);
            }

            // Walks backwards so RemoveAt skips nothing; bleeds that Died appends land past the
            // current index and first run on the next call.
            for (int i = Bleeds.Count - 1; i >= 0; i--)
            {
                var b = Bleeds[i];
                if (b.From == null)
                {
                    Bleeds.RemoveAt(i);
                    continue;
                }

                if (b.Target == null || b.Target.IsDead())
                {
                    Bleeds.RemoveAt(i);
                    // Died fires if the target fell with beats left, or within 1.5 s of its last
                    // beat (Next was moved one second on, plus 0.5). A finished bleed waits that
                    // long before removal, so such a kill still counts.
                    if (b.Left > 0 || Time.time < b.Next + 0.5f)
                        Died(b);
                    continue;
                }

                if (b.Left <= 0)
                {
                    if (Time.time >= b.Next + 0.5f)
                        Bleeds.RemoveAt(i);
                    continue;
                }

                // Updated on every call while the target lives, so Died and Whirl splash from
                // where the target was last seen.
                b.Last = Body.Center(b.Target);
                if (Time.time < b.Next)
                    continue;

                b.Next = Time.time + 1f;
                b.Left--;
                float bit = b.Per;
                // Each boss draws from a shared budget keyed by target, seeded at max health ×
                // Strike.BossCapMunin. Each beat subtracts what it deals. Once the budget is
                // spent, beats deal nothing but still use up Left.
                if (b.Target.IsBoss() && b.CapLeft != null)
                {
                    float roomHalt;
                    if (!b.CapLeft.TryGetValue(b.Target, out roomHalt))
                        roomHalt = b.Target.GetMaxHealth() * Strike.BossCapMunin;
                    bit = Mathf.Min(bit, roomHalt);
                    b.CapLeft[b.Target] = roomHalt - bit;
                }

                if (bit <= 0.5f)
                    continue;

                var mods = b.Mods;
                var hit = new HitData();
                if (mods != null && mods.Hot)
                    hit.m_damage.m_fire = bit;
                else
                    hit.m_damage.m_slash = bit;
                hit.m_point = Body.Center(b.Target);
                hit.m_dir = Vector3.down;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_backstabBonus = 1f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_ranged = true;
                hit.m_skill = Skills.SkillType.None;
                hit.m_skillRaiseAmount = -(1f + bit);
                hit.SetAttacker(b.From);

                // Judged from health before Damage changes it; only Carrion reads it.
                bool kills = bit >= b.Target.GetHealth() - 0.5f;
                b.Target.Damage(hit);
                if (b.Count != null)
                    b.Count(b.Target, bit);

                if (mods != null)
                {
                    if (mods.Thirst && !b.From.IsDead())
                        b.From.Heal(bit * Mastery.ThirstShare, true);
                    if (mods.BloodEitr && !b.From.IsDead())
                        b.From.AddEitr(bit * Mastery.BloodEitr);
                    if (mods.Whirl)
                        Mastery.Splash(b.From, b.Last, Mastery.WhirlRadius, bit * Mastery.WhirlShare, true,
                            b.Target, b.CapLeft, true);
                    // CarrionDone lives on the shared Mods, so the refund happens at most once per
                    // Mods object, across its bleeds and their trail spreads.
                    if (mods.Carrion && !mods.CarrionDone && kills && mods.Item != null)
                    {
                        mods.CarrionDone = true;
                        float back = Power.Refund(mods.Item, Strike.CostOf(true, mods.Item) * Mastery.CarrionBack);
                        if (back >= 0.5f)
                            b.From.Message(MessageHud.MessageType.TopLeft,
                                Lang.F("Падальник: повернулось {0} сили", Mathf.RoundToInt(back)));
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a bleeding target is gone. Rune bursts around the last position for a share
        /// of the original blow. Trail starts a fresh bleed, with the same per-beat damage and at
        /// least two beats, on the character Mastery.Nearest returns.
        /// </summary>
        private static void Died(Bleed b)
        {
            var mods = b.Mods;
            if (mods == null || b.From == null || b.From.IsDead())
                return;

            if (mods.Rune)
            {
                Mastery.Splash(b.From, b.Last, Mastery.RuneRadius, b.Blow * Mastery.RuneShare, true,
                    b.Target, b.CapLeft, true);
                BindFx.Nova(b.From, "sun", b.Last, Mastery.RuneRadius, 0.6f);
            }

            if (mods.Trail)
            {
                // The player's current bleed targets plus the fallen one go to Mastery.Nearest
                // together with the trail radius.
                var pool = new List<Character>();
                foreach (Bleed o in Bleeds)
                    if (o.From == b.From && o.Target != null)
                        pool.Add(o.Target);
                if (b.Target != null)
                    pool.Add(b.Target);
                var Next = Mastery.Nearest(b.From, b.Last, Mastery.TrailRadius, pool);
                if (Next == null)
                    return;

                Bleeds.Add(new Bleed() { From = b.From, Target = Next, Per = b.Per,
                    Left = Mathf.Max(2, b.Left), Next = Time.time + 1f, CapLeft = b.CapLeft, Count = b.Count,
                    Mods = mods, Blow = b.Blow, Last = Body.Center(Next) });
                // Sends a wound mark carrying the Mods' slow and weak bits, so the new target
                // limps on its owner's peer as well.
                Put(Next, true, mods, false);
            }
        }
    }
}
