using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>One animation rule: optional gates, then a clip. A rule holds when all its
    /// gates hold; a gate that does not parse never holds.</summary>
    internal sealed class PAnimRule
    {
        public string Name = "rule";
        public bool   On = true;
        public string Clip = "";
        public int    Slot;
        public float  FadeIn = 0.25f, FadeOut = 0.35f, Speed = 1f;
        public string When = "";       // cond, '&' for and — parsed again only when it changes
        private string _parsedFrom;
        private List<PAnimCond> _conds;

        internal bool Holds(PlayerAnimator a)
        {
            // Parse returns null for bad text, so a bad condition is parsed again on each call
            // until When changes; null means never holds.
            if (_conds == null || _parsedFrom != When) { _conds = PAnimCond.Parse(When); _parsedFrom = When; }
            if (_conds == null) return false;
            foreach (var c in _conds) if (!c.Holds(a)) return false;
            return true;
        }

        /// <summary>True when the gate string parses.</summary>
        internal bool Readable()
        {
            if (_conds == null || _parsedFrom != When) { _conds = PAnimCond.Parse(When); _parsedFrom = When; }
            return _conds != null;
        }

        /// <summary>True when the gate text mentions this value (e.g. "speed").</summary>
        internal bool Uses(string value) { return When != null && When.IndexOf(value, StringComparison.Ordinal) >= 0; }

        /// <summary>True when the gate reads a tag, or cannot be parsed.</summary>
        internal bool NeedsTag()
        {
            if (!Readable()) return true;
            foreach (var c in _conds) if (c.IsTag) return true;
            return false;
        }
    }

    /// <summary>One gate term: a numeric value compared to a number, or a tag ("tag:name"),
    /// optionally negated with !.</summary>
    internal sealed class PAnimCond
    {
        private int    _index = -1;          // PlayerAnims index, or -1 for a tag
        private string _tag;
        private string _op;
        private float  _num;
        private bool   _not;

        internal static List<PAnimCond> Parse(string text)
        {
            var list = new List<PAnimCond>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var part in text.Split('&'))
            {
                var p = part.Trim().Replace(" ", "");
                // Empty terms, as from "a>1&&b<2" or a trailing '&', are dropped, so an empty or
                // blank condition yields an empty list and the rule always holds.
                if (p.Length == 0) continue;
                var c = new PAnimCond();
                if (p.StartsWith("!")) { c._not = true; p = p.Substring(1); }
                if (p.StartsWith("tag:"))
                {
                    c._tag = p.Substring(4);
                    // A bare "tag:" makes the whole list null rather than skipping the term.
                    if (c._tag.Length == 0) return null;
                    list.Add(c);
                }
                else
                {
                    var ops = new[] { ">=", "<=", "!=", ">", "<", "=" };
                    bool found = false;
                    foreach (var op in ops)
                    {
                        int i = p.IndexOf(op, StringComparison.Ordinal);
                        // Index 0 is skipped so a term needs a value name before the operator.
                        // Two-character operators are tried first, so "a>=1" matches ">=" and is
                        // never split at ">".
                        if (i <= 0) continue;
                        c._index = Array.IndexOf(PlayerAnims.Values, p.Substring(0, i));
                        c._op = op;
                        if (!float.TryParse(p.Substring(i + op.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out c._num)) return null;
                        // The number is checked before the name, but either failure makes the
                        // whole condition text unparseable, so the rule never applies.
                        if (c._index < 0) return null;
                        found = true;
                        break;
                    }
                    if (!found) return null;
                    list.Add(c);
                }
            }
            return list;
        }

        /// <summary>True for a tag gate that is not negated.</summary>
        internal bool IsTag { get { return _tag != null && !_not; } }

        internal bool Holds(PlayerAnimator a)
        {
            bool r;
            if (_tag != null) r = a.HasTag(_tag);
            else
            {
                float v = a.ValueAt(_index);
                switch (_op)
                {
                    case ">=": r = v >= _num; break;
                    case "<=": r = v <= _num; break;
                    // Equality and inequality use a 0.0001 tolerance, so "speed=1" holds for
                    // 1.00005 and "speed!=1" does not.
                    case "!=": r = Mathf.Abs(v - _num) > 0.0001f; break;
                    case ">":  r = v >  _num; break;
                    case "<":  r = v <  _num; break;
                    default:   r = Mathf.Abs(v - _num) <= 0.0001f; break;
                }
            }
            return _not ? !r : r;
        }
    }
}
