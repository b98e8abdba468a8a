/*
 * Gives some ravens a breed with its own look and trait. A table of id, name, trait text and look
 * lines is parsed on first use into Look objects keyed by id. Tick checks both worn ravens. A
 * raven with no stored breed rolls once against Chance, and the result goes into the item's custom
 * data and wear record, so later ticks skip it. Compose paints the breed under a rune's look, and
 * Cmd shows, sets, clears or rerolls a breed by hand.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The home breeds: now and then a raven turns out to be of a breed, with its own feathers
    /// (a look under the wear key r) and small traits (BreedTraits). The breed is rolled once,
    /// the first time the raven is worn, and kept on the item ("-" for a plain raven).
    /// </summary>
    internal static class Breeds
    {
        const string Key = "RavenWatch_breed";
        /// <summary>
        /// One roll in five gives a breed, picked evenly from the table. The rest are stored as
        /// "-".
        /// </summary>
        internal static float Chance = 0.2f;

        // id, name, trait, look lines (Look's text form)
        static readonly string[][] Src =
        {
            new[] { BreedTraits.Albino, Lang.K("Альбінос"), Lang.K("друзі й вороги запам'ятовують його швидше"), "zone body C8C8C8 FFFFFF 100 80\nzone head C8C8C8 FFFFFF\nzone wings BDBDBD FFFFFF\nzone tail BDBDBD FFFFFF\neyes FF3030 3" },
            new[] { BreedTraits.Rusty, Lang.K("Іржавий"), Lang.K("чує руду поруч і позначає її на мапі"), "zone body 3A1A0A 8A4A20 70 80\nzone wings 2E1608 7A3A18 70" },
            new[] { BreedTraits.Grey, Lang.K("Сивий"), Lang.K("довіряє на 15% швидше"), "zone body 404448 9AA0A8 80 80\nzone head 505458 B0B6BC 80" },
            new[] { BreedTraits.Pied, Lang.K("Строкатий"), Lang.K("приносить здобич у півтора раза частіше, рідкісну — удвічі"), "zone wings 101010 F0F0F0 60 70\nzone tips E8E8E8 FFFFFF" },
            new[] { BreedTraits.OddEye, Lang.K("Різноокий"), Lang.K("бачить тих, хто підкрадається ззаду"), "oddeye 3AA0FF 1.1" },
            new[] { BreedTraits.Star, Lang.K("Зоряний"), Lang.K("уночі б'є сильніше й літає швидше"), "zone body 05070F 1A2440 100 80\nsparks CFE0FF 1.5 2 0.3" },
            new[] { BreedTraits.Ghost, Lang.K("Примарний"), Lang.K("вірніший і менше втрачає довіри, коли ти гинеш"), "zone body 6A7078 C8D0D8 60 60\nglow 9FC8FF 0.35" },
            new[] { BreedTraits.Ember, Lang.K("Жаровий"), Lang.K("частина удару — вогонь, і холод йому не страшний"), "zone tips 401000 FF6A10 80\nglow FF5A10 0.4\nsparks FF7A20 2 2 0.2" },
        };

        /// <summary>
        /// Null until Register runs, which also makes Register run only once.
        /// </summary>
        static Dictionary<string, Look> _looks;

        internal static void Register()
        {
            if (_looks != null) return;
            _looks = new Dictionary<string, Look>();
            foreach (string[] b in Src)
                _looks[b[0]] = Look.Parse("name: " + b[1] + "\nfor: breed\ndesc: " + b[2] + "\n" + b[3], b[0]);
        }

        internal static Look Find(string id)
        {
            Register();
            // Returns null for an empty id and for "-", which is never a key.
            return !string.IsNullOrEmpty(id) && _looks.TryGetValue(id, out Look l) ? l : null;
        }

        /// <summary>The breed id, "-" for a plain raven, "" before its first time on a shoulder.</summary>
        internal static string Rolled(ItemDrop.ItemData item)
        {
            // Returns "" when there is no item, no custom data or no stored key.
            string id = null;
            if (item != null && item.m_customData != null) item.m_customData.TryGetValue(Key, out id);
            return id ?? "";
        }

        internal static Look Of(ItemDrop.ItemData item) => Find(Rolled(item));

        /// <summary>
        /// Null for a plain or not yet rolled raven.
        /// </summary>
        internal static string Tip(ItemDrop.ItemData item)
        {
            Look l = Of(item);
            return l == null ? null : Lang.F("<b>Порода: {0}</b> — {1}.", Lang.T(l.Name), Lang.T(l.Desc));
        }

        static void Set(ItemDrop.ItemData item, string id)
        {
            // Expects the item's custom data dictionary to exist. The wear record stores "" where
            // the item stores "-".
            item.m_customData[Key] = id;
            Wear w = RavenWear.Of(item);
            w.Breed = id == "-" ? "" : id;
            RavenWear.Rewrite(item, w);
        }

        /// <summary>A worn raven with no breed yet rolls it now, and shows it.</summary>
        internal static void Tick(Player me)
        {
            if (me == null) return;
            // Hugin is handled first, then Munin.
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                // Skips inactive ravens and those already rolled, so the roll happens once per
                // item.
                if (item == null || !Trust.Active(item) || Rolled(item).Length > 0) continue;
                string id = Random.value < Chance ? Src[Random.Range(0, Src.Length)][0] : "-";
                Set(item, id);
                // Only a real breed is revealed.
                if (id != "-") BreedTraits.Revealed(item, munin, id);
            }
        }

        /// <summary>The rune's look over the breed's: what the rune leaves unpainted, the breed paints.</summary>
        internal static Look Compose(Look rune, Look breed)
        {
            // When either look is null, the other one is returned.
            if (rune == null || breed == null) return rune ?? breed;
            // Parses a copy of the rune from its code so the rune itself is not changed.
            Look l = Look.Parse(rune.Code(), rune.Id);
            // Zone 0 always stays the rune's. The breed fills only unpainted zones from index 1
            // upward, using the same indexes.
            for (int z = 1; z < l.Zones.Length; z++) if (!l.Zones[z].On) l.Zones[z] = breed.Zones[z];
            if (!l.EyesOn && breed.EyesOn) { l.EyesOn = true; l.Eyes = breed.Eyes; l.EyePower = breed.EyePower; }
            if (!l.GlowOn && breed.GlowOn) { l.GlowOn = true; l.Glow = breed.Glow; l.GlowPower = breed.GlowPower; }
            if (!l.SparksOn && breed.SparksOn)
            {
                l.SparksOn = true; l.Sparks = breed.Sparks; l.SparkPower = breed.SparkPower; l.SparkSize = breed.SparkSize; l.SparkEdge = breed.SparkEdge;
            }
            return l;
        }

        /// <summary>raven breed [h|m] [id|none|reroll]</summary>
        internal static string Cmd(Player p, string[] w)
        {
            // A second word starting with "m" picks Munin, and anything else picks Hugin.
            bool munin = w.Length > 1 && w[1].ToLowerInvariant().StartsWith("m");
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            string ids = "";
            foreach (string[] b in Src) ids += " " + b[0];
            if (w.Length > 2)
            {
                string a = w[2].ToLowerInvariant();
                // "none" stores "-", "reroll" rolls again with the same chance (and can land on
                // "-"), and a known id is used as given. Anything else gives null and the usage
                // line.
                string id = a == "none" ? "-" : a == "reroll" ? (Random.value < Chance ? Src[Random.Range(0, Src.Length)][0] : "-") : Find(a) != null ? a : null;
                if (id == null) return "raven breed hugin|munin [" + ids.Trim().Replace(' ', '|') + "|none|reroll]";
                Set(item, id);
                if (id != "-") BreedTraits.Revealed(item, munin, id);
            }
            Look l = Of(item);
            // Shows the result even without a change, followed by all breed ids.
            return Plugin.RavenName(munin) + ": порода " + (l != null ? Lang.T(l.Name) + " (" + Rolled(item) + ")" : "звичайна") + ".\nПороди:" + ids;
        }
    }
}
