/*
 * Holds the catalog of the eight elements (id, display name, color) and resolves which element a
 * wearable look belongs to. Of caches one result per WearKind and id and drops every cache
 * whenever WearCatalog.Stamp changes. On a cache miss, Find reads the element string from the look
 * (Freya kind) or the raven effect definition. If that string names no known element, Find falls
 * back to the Default table. Parse and IdOf turn array indexes into Element values and back, so
 * Element's values must follow the Ids order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Elements
    {
        // The catalog: id, Ukrainian name, and a color for rich text.
        internal const int Count = 8;
        /// <summary>
        /// The order here must match the Element enum, because Parse casts the index and IdOf,
        /// NameOf and Colored index by the enum value.
        /// </summary>
        internal static readonly string[] Ids = { "fire", "ice", "lightning", "life", "shadow", "blood", "runes", "wind" };
        internal static readonly string[] Names = Lang.Keys("Вогонь", "Лід", "Блискавка", "Життя", "Тінь", "Кров", "Руни", "Вітер");
        /// <summary>
        /// Hex codes are stored without '#'; Colored adds it.
        /// </summary>
        internal static readonly string[] Hex = { "FF7A30", "8FD4FF", "B49CFF", "8FD860", "9A96A8", "D23A3A", "E8C060", "D8E4E4" };

        // Fallback elements for the stock ids. Anything absent reads as no element.
        private static readonly Dictionary<string, Element> Default = new Dictionary<string, Element>
        {
            { "b_zharyny", Element.Fire }, { "b_inii", Element.Ice },
            { "b_iskry", Element.Lightning }, { "b_svitliachky", Element.Life },
            { "b_spory", Element.Life }, { "b_dym", Element.Shadow },
            { "b_tuman", Element.Blood }, { "b_runy", Element.Runes },
            { "h_vohon", Element.Fire }, { "h_snih", Element.Ice },
            { "h_blyskavka", Element.Lightning }, { "h_svitliachky", Element.Life },
            { "h_dym", Element.Shadow }, { "h_bile_pirya", Element.Blood },
            { "h_runy", Element.Runes }, { "h_pirya", Element.Wind },
            { "f_sontse", Element.Fire }, { "f_inii", Element.Ice },
            { "f_burya", Element.Lightning }, { "f_moh", Element.Life },
            { "f_popil", Element.Shadow }, { "f_nich", Element.Shadow },
            { "f_krov", Element.Blood }, { "f_zoloto", Element.Runes },
        };

        // Resolved elements cached per kind by id; cleared whenever the catalog stamp changes.
        private static readonly Dictionary<string, Element>[] Known =
        {
            new Dictionary<string, Element>(), new Dictionary<string, Element>(), new Dictionary<string, Element>()
        };
        /// <summary>
        /// Starts at -1 so the first Of call normally finds a mismatch and records the current
        /// stamp.
        /// </summary>
        private static int _knownAt = -1;

        internal static Element Parse(string s)
        {
            // Null becomes "" and so None; " Fire " trims and lowercases to "fire", index 0.
            int i = Array.IndexOf(Ids, (s ?? "").Trim().ToLowerInvariant());
            return i < 0 ? Element.None : (Element)i;
        }

        internal static string IdOf(Element e)
        {
            return e == Element.None ? "" : Ids[(int)e];
        }

        internal static string NameOf(Element e)
        {
            return e == Element.None ? Lang.T("без стихії") : Lang.T(Names[(int)e]);
        }

        internal static string Colored(Element e)
        {
            // Ice gives "<color=#8FD4FF>" around its translated name; None comes back uncolored.
            return e == Element.None ? NameOf(e) : "<color=#" + Hex[(int)e] + ">" + NameOf(e) + "</color>";
        }

        internal static Element Of(WearKind k, string id)
        {
            // Empty ids are answered without touching the cache.
            if (string.IsNullOrEmpty(id)) { return Element.None; }
            int stamp = WearCatalog.Stamp;
            if (stamp != _knownAt)
            {
                foreach (Dictionary<string, Element> d in Known) { d.Clear(); }
                _knownAt = stamp;
            }
            // Known is indexed by the kind's value, so WearKind must stay within 0 to 2.
            Dictionary<string, Element> dict = Known[(int)k];
            Element e;
            // None results are cached as well, so an unknown id is not searched again until the
            // stamp changes.
            if (!dict.TryGetValue(id, out e)) { e = Find(k, id); dict[id] = e; }
            return e;
        }

        private static Element Find(WearKind k, string id)
        {
            string s = "";
            if (k == WearKind.Freya)
            {
                Look l = FxMix.FindLook(id);
                if (l != null) { s = l.Element; }
            }
            else
            {
                RavenFxDef d = FxLib.Find(id);
                if (d != null) { s = d.Element; }
            }
            Element parsed = Parse(s);
            // An element named by the catalog wins over Default; an id whose definition is missing
            // or names no known element, such as "h_pirya", falls back to the table and gets Wind.
            if (parsed != Element.None) { return parsed; }
            Element def;
            return Default.TryGetValue(id, out def) ? def : Element.None;
        }
    }
}
