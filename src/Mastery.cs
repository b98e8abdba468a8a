/*
 * Lets each of the two worn ravens learn fighting ways and applies their effects in combat. Chosen
 * way ids are kept as a comma-separated list under one custom-data key on the raven's item. Tick,
 * throttled by _next, walks the Ways table and adds one way of a pair once the raven's level
 * reaches that step. On checks that list for the raven whose side matches the id's prefix.
 * Outgoing, Incoming and Parried turn those checks into damage changes or blinding, and Nearest,
 * Splash and StaggerAround find and hit foes around a point, each filtering through Strike.Prey.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Mastery: past training level 20 a raven takes up fighting ways of its own, one of a pair at
    /// each mastery step, kept on the raven item until forgotten. Hugin sharpens your own blows
    /// and guard; Munin's ways ride on his bleeding wounds (Marks reads the shares below).
    /// </summary>
    internal static class Mastery
    {
        /// <summary>
        /// Forget removes this key, so all ways on that item are lost at once and can be picked
        /// again by Tick.
        /// </summary>
        const string Key = "RavenWatch_mastery";

        /// <summary>
        /// Being static and not readonly, these tunables can be changed at runtime.
        /// </summary>
        internal static float CrippleSlow = 0.5f, ThirstShare = 0.25f, BloodEitr = 0.15f, WhirlRadius = 4f, WhirlShare = 0.3f,
            CarrionBack = 0.5f, RuneRadius = 5f, RuneShare = 0.5f, TrailRadius = 10f;
        /// <summary>Extra blow on a blind, weakened or bleeding foe, and the guard against hits.</summary>
        internal static float KeenPct = 0.15f, HuntPct = 0.15f, RendPct = 0.15f, FeatherPct = 0.1f;

        sealed class Way
        {
            public int Level;
            public string A, B;
            public Way(int level, string a, string b) { Level = level; A = a; B = b; }
        }

        /// <summary>
        /// Both ids of a pair share one prefix, so each entry belongs to one raven; the same level
        /// can appear once per raven, as 22 and 26 do.
        /// </summary>
        static readonly Way[] Ways =
        {
            new Way(22, "h_riposte", "h_keen"), new Way(26, "h_feather", "h_hunt"),
            new Way(22, "m_thirst", "m_bloodeitr"), new Way(24, "m_whirl", "m_carrion"),
            new Way(26, "m_rune", "m_trail"), new Way(28, "m_deep", "m_rend"),
        };

        static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "h_riposte", Lang.K("Відповідь: вчасний блок сліпить нападника") },
            { "h_keen", Lang.K("Зірке око: по сліпому б'єш сильніше") },
            { "h_feather", Lang.K("Пір'я: удари по тобі слабші") },
            { "h_hunt", Lang.K("Мисливець: по знесиленому б'єш сильніше") },
            { "m_thirst", Lang.K("Спрага: кров ворога лікує тебе") },
            { "m_bloodeitr", Lang.K("Кров і ейтр: кров ворога дає ейтр") },
            { "m_whirl", Lang.K("Вихор: рана бризкає на сусідів") },
            { "m_carrion", Lang.K("Падальник: смерть від рани повертає силу") },
            { "m_rune", Lang.K("Руна: смерть від рани вибухає") },
            { "m_trail", Lang.K("Слід: рана перескакує на наступного") },
            { "m_deep", Lang.K("Глибока рана: кульгає вдвічі повільніше") },
            { "m_rend", Lang.K("Шматувач: по пораненому б'єш сильніше") },
        };

        static float _next;

        /// <summary>
        /// Returns a new list on every call, so adding to it changes nothing on the item until it
        /// is written back.
        /// </summary>
        static List<string> Chosen(ItemDrop.ItemData item)
        {
            string raw = null;
            if (item != null && item.m_customData != null) item.m_customData.TryGetValue(Key, out raw);
            // The empty check matters because splitting "" yields one empty entry, not none.
            return new List<string>(string.IsNullOrEmpty(raw) ? new string[0] : raw.Split(','));
        }

        /// <summary>The way is taken up by the raven now on its own shoulder.</summary>
        internal static bool On(string id)
        {
            // Ids starting with "m_" are looked up on the Munin raven, all others on the second
            // raven.
            ItemDrop.ItemData item = Trust.Worn(id.StartsWith("m_"));
            return item != null && Trust.Active(item) && !Trust.Away(item) && Chosen(item).Contains(id);
        }

        internal static void Forget(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(Key);
        }

        internal static void Reset() { _next = 0f; }

        /// <summary>Every two seconds: a raven that reached a mastery step picks its way there.</summary>
        internal static void Tick(Player p)
        {
            // Reset sets _next to 0, so the first Tick after it runs at once.
            if (p == null || Time.time < _next) return;
            _next = Time.time + 2f;
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null || !Trust.Active(item)) continue;
                List<string> has = Chosen(item);
                int level = Strike.Level(item);
                foreach (Way w in Ways)
                {
                    // A step is skipped once either of its pair is held, so each step yields
                    // exactly one way. Example: Munin at level 25 with nothing chosen qualifies
                    // for the 22 and 24 steps and gains two ways in one tick.
                    if (w.A.StartsWith("m_") != munin || level < w.Level || has.Contains(w.A) || has.Contains(w.B)) continue;
                    // Each of the pair has an even chance.
                    string id = Random.value < 0.5f ? w.A : w.B;
                    has.Add(id);
                    // Writing after each pick keeps the stored string complete even when several
                    // steps are taken in one tick.
                    item.m_customData[Key] = string.Join(",", has.ToArray());
                    p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} опанував прийом: {1}", Plugin.RavenName(munin), Lang.T(Names[id])));
                }
            }
        }

        /// <summary>Your own blow on a foe, before it lands.</summary>
        internal static void Outgoing(Player p, Character target, HitData hit)
        {
            // Bonuses add rather than multiply: keen and hunt together give 1.3, not 1.3225.
            float mul = 1f;
            if (On("h_keen") && Marks.IsBlind(target.transform)) mul += KeenPct;
            if (On("h_hunt") && Marks.Weakened(target.transform)) mul += HuntPct;
            if (On("m_rend") && Marks.BleedingFrom(p, target)) mul += RendPct;
            // With no way in effect the hit is left untouched.
            if (mul != 1f) hit.m_damage.Modify(mul);
        }

        internal static void Incoming(Player p, HitData hit)
        {
            // With FeatherPct at 0.1, every incoming hit is scaled to 0.9.
            if (On("h_feather")) hit.m_damage.Modify(1f - FeatherPct);
        }

        internal static void Parried(Player p, Character attacker)
        {
            // Blinding needs the attacker to pass Strike.Prey as well as a held riposte.
            if (attacker != null && On("h_riposte") && Strike.Prey(p, attacker)) Marks.BlindFor(attacker, Marks.BlindSeconds);
        }

        /// <summary>The nearest foe of the player within radius, other than those in skip.</summary>
        internal static Character Nearest(Player p, Vector3 at, float radius, List<Character> skip)
        {
            Character best = null;
            // Starting at radius excludes anything farther; with <= a later foe at an equal
            // distance replaces the earlier one.
            float bestD = radius;
            foreach (Character c in Character.GetAllCharacters())
            {
                // && binds tighter than ||, so skip is consulted only when it is not null.
                if (!Strike.Prey(p, c) || skip != null && skip.Contains(c)) continue;
                float d = Vector3.Distance(Body.Center(c), at);
                if (d <= bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>A blow on every foe within radius (bosses out of the shared budget of caps).
        /// It trains no skill and starts no mastery of its own.</summary>
        internal static void Splash(Player p, Vector3 at, float radius, float blow, bool slash, Character skip,
            Dictionary<Character, float> caps, bool stagger, bool push = false)
        {
            // Blows of 0.5 or less are dropped before any target is checked.
            if (p == null || blow <= 0.5f) return;
            // A copy is iterated, so the loop is unaffected if the character list changes while
            // damage is dealt.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == skip || !Strike.Prey(p, c) || Vector3.Distance(Body.Center(c), at) > radius) continue;
                float bit = blow;
                if (c.IsBoss() && caps != null)
                {
                    // A boss met for the first time in caps gets a budget of its max health times
                    // Strike.BossCapMunin. Each blow is clipped to what remains: with 30 left, a
                    // blow of 50 deals 30 and leaves 0, so later calls sharing the same caps skip
                    // that boss.
                    if (!caps.TryGetValue(c, out float room)) room = c.GetMaxHealth() * Strike.BossCapMunin;
                    bit = Mathf.Min(bit, room);
                    caps[c] = room - bit;
                    if (bit <= 0.5f) continue;
                }
                var hit = new HitData();
                // The whole amount goes into one damage type, slash or blunt.
                if (slash) hit.m_damage.m_slash = bit; else hit.m_damage.m_blunt = bit;
                hit.m_point = Body.Center(c);
                // The direction runs from the blast point to the target, and both push and stagger
                // use it.
                hit.m_dir = (c.transform.position - at).normalized;
                hit.m_pushForce = push ? 10f : 0f;
                hit.m_skill = Skills.SkillType.None;
                hit.m_skillRaiseAmount = -(1f + bit);
                hit.SetAttacker(p);
                c.Damage(hit);
                // Bosses are never staggered, even when stagger is asked for.
                if (stagger && !c.IsBoss()) c.Stagger(hit.m_dir);
            }
        }

        /// <summary>
        /// Unlike Splash, distance is measured from the transform position rather than Body.Center,
        /// and no damage is dealt.
        /// </summary>
        internal static void StaggerAround(Player p, Vector3 at, float radius)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (Strike.Prey(p, c) && !c.IsBoss() && Vector3.Distance(c.transform.position, at) <= radius)
                    c.Stagger((c.transform.position - at).normalized);
        }
    }
}
