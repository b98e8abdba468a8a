using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class NpcPersona
    {
        internal static readonly NpcPersona
            Average = new NpcPersona { Walk = 1, Stoop = 0, Height = 1, Build = 0,
                Diligence = 0.55f, Laziness = 0.4f, Curiosity = 0.5f, Chrono = 0,
                Chatty = 0.5f, Bravery = 0.5f };

        // Share of the born that run heavy.
        internal static float HeavyShare = 0.1f;
        // Born lean and tall.
        internal static float LeanShare = 0.1f;
        // Rarer still: born solid, short, broad through the beam.
        internal static float StockyShare = 0.05f;

        // The governed dials, per-villager: Walk/Stoop/Height/Build scale the mesh,
        // Diligence/Laziness/Curiosity/Chrono/Chatty/Bravery shape the behaviour.
        public float Walk, Stoop, Height, Build, Diligence, Laziness, Curiosity, Chrono,
            Chatty, Bravery;

        internal Dictionary<string, string> Refusals;
        internal int RefusalsAt;
        public NpcNature Nature;

        // Off the template and the instance seed; written fields overwrite (clamped).
        internal static NpcPersona Of(NpcActor a)
        {
            ZDO zdo = a != null ? a.Zdo : null;
            if (zdo == null || a.Def == null) return Average;
            uint own = NpcKit.Seed(zdo);
            // Raw Look, not NpcSettlers.Of: the draw shapes the character, and resolving it
            // here would write every villager's look mid-read.
            string lookRaw = a.Def.Generated ? zdo.GetString(NpcSettlers.KLook, "") : "";
            string story = NpcLevers.Traits(a);
            // Cache hit needs the same template, seed, persona string (by reference), raw look and
            // traits; any change rebuilds the persona.
            if (a.PersonaKept != null && a.PersonaFor == a.Def && a.PersonaSeed == own
                && ReferenceEquals(a.PersonaWritten, a.Def.Persona)
                && (a.PersonaLookRaw == lookRaw) && a.PersonaTraitsRaw == story)
                return a.PersonaKept;
            string story2 = (NpcSettlers.Ways(a) + " " + story).Trim();
            // The raw look is stored before NpcSettlers.Of runs, so the key holds the value read
            // before any look is written.
            a.PersonaLookRaw = lookRaw;
            a.PersonaTraitsRaw = story;
            NpcSettlers.Look look = NpcSettlers.Of(a);
            a.PersonaKept = Make(own,
                story2.Length > 0 ? a.Def.Persona + " " + story2 : a.Def.Persona,
                a.Def.Generated, look != null ? look.Age : -1);
            a.PersonaFor = a.Def;
            a.PersonaStory = story2;
            a.PersonaSeed = own;
            a.PersonaWritten = a.Def.Persona;
            return a.PersonaKept;
        }

        // The persona a template's own draw seeds its instances from — authored traits alone,
        // no instance overlay.
        internal static NpcPersona OfTemplate(NpcDef d)
        {
            if (d == null) return Average;
            // A zero hash would be a zero seed; it is bumped to 1 so the template still gets a
            // varied draw.
            uint id = unchecked((uint)d.Id.GetStableHashCode());
            return Make(id == 0 ? 1u : id, d.Persona, d.Generated);
        }

        private static NpcPersona Make(uint own, string written, bool kinds, int age = -1)
        {
            // Multiplicative spread plus xor so nearby seeds start far apart; the zero guard keeps
            // the xorshift from sticking at zero.
            uint s = own * 2654435761u ^ 0x9E3779B9u;
            if (s == 0) s = 1;
            NpcPersona p = new NpcPersona
            {
                Walk = Roll(ref s, 0.8f, 1.2f), Stoop = Roll(ref s, 0f, 0.35f),
                Height = Roll(ref s, 0.9f, 1.1f),
                // Motion is dialled wide so the eye reads the differences.
                // Spread here, keep sensible bounds in Put.
                Diligence = Roll(ref s, 0.2f, 0.9f), Laziness = Roll(ref s, 0.1f, 0.8f),
                Curiosity = Roll(ref s, 0.2f, 0.9f), Chrono = Roll(ref s, -1.5f, 1.5f),
                Chatty = Roll(ref s, 0.2f, 0.9f), Bravery = Roll(ref s, 0.2f, 0.9f),
                Build = Roll(ref s, -0.25f, 0.25f)
            };
            // Kind rolls after every base dial, so the base values for a given seed stay the same
            // whether or not kinds apply.
            if (kinds) Kind(ref s, p, age);
            p.Nature = kinds ? NpcNature.Born(own) : null;
            if (!string.IsNullOrEmpty(written))
                foreach (string part in written.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // First pass only picks the nature; if several are written, the last one that
                    // Find resolves is kept.
                    if (!part.StartsWith("nature=", StringComparison.Ordinal)) continue;
                    var n = NpcNature.Find(part.Substring(7));
                    if (n != null) p.Nature = n;
                }
            // The nature shapes the rolled values before the written numbers are read, so an
            // explicit "name=value" in the text always wins over the nature.
            if (p.Nature != null) p.Nature.Shape(own, p);
            // Second pass: any "name=value" goes through Put, including "nature=", whose value
            // fails to parse and is dropped.
            if (!string.IsNullOrEmpty(written))
                foreach (string part in written.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    float v;
                    if (float.TryParse(part.Substring(eq + 1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v))
                        p.Put(part.Substring(0, eq).ToLowerInvariant(), v);
                }
            return p;
        }

        // One place for value→range: a setting bends the build the same way the same
        // number would in Persona text.
        internal void Put(string name, float v)
        {
            switch (name)
            {
                case "walk": Walk = Mathf.Clamp(v, 0.4f, 2f); break;
                case "stoop": Stoop = Mathf.Clamp01(v); break;
                case "height": Height = Mathf.Clamp(v, 0.8f, 1.25f); break;
                case "build": Build = Mathf.Clamp(v, -1f, 1f); break;
                case "diligence": Diligence = Mathf.Clamp01(v); break;
                case "laziness": Laziness = Mathf.Clamp01(v); break;
                case "curiosity": Curiosity = Mathf.Clamp01(v); break;
                case "chrono": Chrono = Mathf.Clamp(v, -4f, 4f); break;
                case "chatty": Chatty = Mathf.Clamp01(v); break;
                case "bravery": Bravery = Mathf.Clamp01(v); break;
            }
        }

        private static void Kind(ref uint seed, NpcPersona p, int age)
        {
            // A child keeps half the heavy share.
            float heavy = age == 0 ? HeavyShare * 0.5f : HeavyShare;
            float k = Roll(ref seed, 0f, 1f);
            // Three reaches from the one uniform: the low end is heavy, the next span is born
            // lean (tall, thin), and the one after is born stocky (short, broad).
            if (k < heavy)
            {
                p.Build = Roll(ref seed, 0.5f, 0.9f);
                p.Height = Roll(ref seed, 0.93f, 1.07f);
            }
            else if (k < heavy + LeanShare)
            {
                p.Height = Roll(ref seed, 1.1f, 1.18f);
                p.Build = Roll(ref seed, -0.65f, -0.35f);
            }
            else if (k < heavy + LeanShare + StockyShare)
            {
                p.Height = Roll(ref seed, 0.88f, 0.94f);
                p.Build = Roll(ref seed, 0.3f, 0.55f);
            }
            // A child is lighter whichever way its bent is meant.
            if (age == 0) p.Build = Mathf.Max(p.Build - 0.1f, -1);
            // Age 2 shrinks height by 3%, e.g. 1.1 becomes 1.067.
            if (age == 2) p.Height *= 0.97f;
        }

        // The build in words: weight wins first, then the tall-and-lean and short-and-stocky
        // kinds, then height and build on their own.
        internal static string BodyWord(NpcPersona p)
        {
            // Checks run in order, so a build of 0.5 with height 1.15 reads as heavy and tall,
            // never as tall and lean.
            if (p.Build >= 0.45f) return Lang.T("огрядний|огрядна") + (p.Height >= 1.06f ? Lang.T(", високий|висока") : "");
            if (p.Height >= 1.09f && p.Build <= -0.25f) return Lang.T("високий|висока і худорлявий|худорлява");
            if (p.Height <= 0.95f && p.Build >= 0.25f) return Lang.T("низький|низька і кремезний|кремезна");
            string h = p.Height <= 0.94f ? Lang.T("невисокий|невисока") : p.Height >= 1.06f ? Lang.T("високий|висока") : Lang.T("середнього зросту");
            string b = p.Build <= -0.35f ? Lang.T("худорлявий|худорлява") : p.Build >= 0.3f ? Lang.T("щільний|щільна") : "";
            return b.Length > 0 ? h + ", " + b : h;
        }

        private static float Roll(ref uint seed, float lo, float hi)
        {
            // Xorshift32 step: a zero seed would stay zero, which is why Make lifts a zero state
            // to 1 before the first roll.
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            // Takes the state modulo 10000, so results sit in [lo, hi) in 1/10000 steps and never
            // reach hi.
            return lo + (hi - lo) * ((seed % 10000) / 10000f);
        }

        /// <summary>
        /// Unknown names return 0, so a misspelt dial reads as zero.
        /// </summary>
        internal float Get(string name)
        {
            switch (name)
            {
                case "walk": return Walk;
                case "stoop": return Stoop;
                case "height": return Height;
                case "build": return Build;
                case "diligence": return Diligence;
                case "laziness": return Laziness;
                case "curiosity": return Curiosity;
                case "chrono": return Chrono;
                case "chatty": return Chatty;
                case "bravery": return Bravery;
                default: return 0;
            }
        }

        // The scalars the rules read — shared tuning, persona-bent.
        internal float WorkStep => Mathf.Lerp(1.3f, 0.6f, Diligence);
        internal float WorkBreath => Mathf.Lerp(1.8f, 0.5f, Diligence);
        /// <summary>
        /// Laziness raises whim chance from 0.15 to 0.6 and shortens the gap between whims from 1.6
        /// to 0.6.
        /// </summary>
        internal float WhimChance => Mathf.Lerp(0.15f, 0.6f, Laziness);
        internal float WhimEvery => Mathf.Lerp(1.6f, 0.6f, Laziness);
        internal float Notice => Mathf.Lerp(3f, 10f, Curiosity);
        internal float Greets => Mathf.Lerp(0.25f, 1f, Chatty);
        /// <summary>
        /// Braver villagers flee at a shorter reach: 14 at Bravery 0, 6 at Bravery 1.
        /// </summary>
        internal float FleeAt => Mathf.Lerp(14f, 6f, Bravery);
        internal float CornerAt => Mathf.Lerp(1.8f, 3.5f, Bravery);
        internal float RetreatAt => Mathf.Lerp(0.4f, 0.12f, Bravery);
    }
}
