using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// Each raven's voice: how wordy it is, how it addresses the player, and the
/// opener and ending it may put around a line, all derived from a voice code.

static class Manner
{
  internal static bool Active;
  internal static double Wordy = 0.5;

  static int _call, _open, _end;
  static uint _seed;
  static bool _munin, _address;

  static readonly double[] Wordiness = { 0.30, 0.50, 0.72 };

  static string[] HuginCalls { get { return Lang.Habits(HuginCallsSrc); } }
  static string[] MuninCalls { get { return Lang.Habits(MuninCallsSrc); } }
  static string[] HuginOpen { get { return Lang.Habits(HuginOpenSrc); } }
  static string[] MuninOpen { get { return Lang.Habits(MuninOpenSrc); } }
  static string[] HuginEnd { get { return Lang.Habits(HuginEndSrc); } }
  static string[] MuninEnd { get { return Lang.Habits(MuninEndSrc); } }

  // Forms of address; slot 0 stays empty and means none.
  static readonly string[] HuginCallsSrc = Lang.Keys(null,
    "{друже|подруго}", "{господарю|господине}",
    "{мандрівнику|мандрівнице}", "{юначе|дівчино}", "{вікінгу|войовнице}",
    "{учню|ученице}", "{голубе|голубко}", "{шукачу|шукачко}", "сонечко",
    "дитя Мідґарду", "недотепо", "{розумнику|розумнице}", "{героє|героїне}",
    "бідолахо");
  static readonly string[] MuninCallsSrc = Lang.Keys(null,
    "{малий|мала}", "лошаро", "{дурню|дурепо}", "чмо", "{гівнюче|гівнючко}",
    "{засранцю|засранко}", "{придурку|придурко}", "мудило", "{пиздюче|пиздючко}",
    "{шмаркачу|шмаркачко}", "терпило", "кабанчику", "ссикло", "{братан|сеструхо}",
    "{мужик|тітко}", "їбанько", "{довбойобе|довбойобко}", "{сучий сину|суча доню}",
    "харчу ходячий", "{телепню|телепко}");

  // Openers and endings a raven may put around a line; slot 0 means none.
  static readonly string[] HuginOpenSrc = Lang.Keys(null,
    "Хм.", "Що ж.", "Ну-ну.", "Отже.", "Слухай.", "Отож.", "Гм-гм.");
  static readonly string[] MuninOpenSrc = Lang.Keys(null,
    "Чуєш.", "Йо.", "Ну.", "Е.", "Бля.", "Тьху.", "Слухай сюди.", "Короче.",
    "Та бля.");

  static readonly string[] HuginEndSrc = Lang.Keys(null,
    "Запиши це.", "Кра.", "Так-то.", "Отак.", "Повір мені.", "Мудро, правда?",
    "Не сперечайся.", "Отакої.");
  static readonly string[] MuninEndSrc = Lang.Keys(null,
    "Ото.", "Тьху.", "Я сказав.", "Кар!", "І все, нахуй.", "Бля.", "Вкурив?",
    "Шо, нє?", "Ото так, курва.");

  static readonly char[] Stops = { '.', '!', '?', '…' };

  internal static void Use(int code, bool munin, bool address)
  {
    // A negative code means the default manner: wordiness 0.5 and no habits.
    Active = code >= 0;
    if (!Active) { Wordy = 0.5; return; }
    // Mixes the code into bits that look random but stay the same for a given code. Digits then
    // come off h in turn: wordiness from h % 3, address from the rest.
    uint h = (uint)code * 2654435761u;
    h = (h ^ (h >> 13)) * 0x5bd1e995u;
    h = h ^ (h >> 15);
    Wordy = Wordiness[h % 3];
    uint b = h / 3;
    int n = (munin ? MuninCalls : HuginCalls).Length;
    // A quarter of the voices use no form of address at all.
    _call = (int)(b % 4u == 0u ? 0u : 1u + (b / 4u) % (uint)(n - 1));
    // Drops the digits already used for the address, so the opener comes from fresh bits.
    b /= (uint)(4 * n);
    _open = (int)(b % (uint)(munin ? MuninOpen : HuginOpen).Length);
    b /= 16u;
    _end = (int)(b % (uint)(munin ? MuninEnd : HuginEnd).Length);
    _seed = h >> 12;
    _munin = munin;
    _address = address;
  }

  internal static void Clear()
  {
    Active = false;
    Wordy = 0.5;
  }

  /// Narrows Munin's lines to a stable half picked by the voice's seed; short
  /// lists, too small a half and Hugin keep all of them.
  internal static List<string> Own(List<string> fit)
  {
    // Hugin, inactive voices and lists under four lines go through unchanged.
    if (!Active || !_munin || fit.Count < 4) return fit;
    var own = new List<string>(fit.Count);
    foreach (string p in fit)
      if (((Hash(p) ^ _seed) & 1u) == 0u) own.Add(p);
    // A half of fewer than two lines would leave too little, so the full list is used instead.
    return own.Count < 2 ? fit : own;
  }

  /// Puts the voice's form of address in place of a leading "{name}," and
  /// sometimes adds the voice's opener or ending to the line.
  internal static string Dress(string s)
  {
    if (!Active || string.IsNullOrEmpty(s)) return s;
    if (_address && _call > 0 && UnityEngine.Random.value < 0.5f)
    {
      int at = Called(s);
      if (at >= 0)
      {
        string call = (_munin ? MuninCalls : HuginCalls)[_call];
        if (call != null)
        {
          // An address placed after a sentence end is capitalized, including every choice inside
          // {a|b} forms.
          if (at >= 2 && ".!?".IndexOf(s[at - 2]) >= 0) call = Cap(call);
          // 6 is the length of "{name}"; the comma after it stays in place.
          s = s.Substring(0, at) + call + s.Substring(at + 6);
        }
      }
    }
    float roll = UnityEngine.Random.value;
    string open = _open > 0 ? (_munin ? MuninOpen : HuginOpen)[_open] : null;
    string end = _end > 0 ? (_munin ? MuninEnd : HuginEnd)[_end] : null;
    // The roll gives about a 10% chance of an opener and 17% of an ending, never both. An opener
    // the line already starts with, ignoring its final dot, is skipped.
    if (open != null && roll < 0.10f && !s.StartsWith(open.TrimEnd('.'), StringComparison.Ordinal)
      && !ShortFirst(s) && Fits(open, s)) return open + " " + Up(s);
    if (end != null && roll >= 0.10f && roll < 0.27f && !s.EndsWith(end, StringComparison.Ordinal)
      && !ShortLast(s) && Fits(end, s)) return s + " " + end;
    return s;
  }

  /// An opener or ending that swears goes only on a line that doesn't.
  static bool Fits(string habit, string line)
  {
    return !Patterns.SwearsIn(habit) || !Patterns.SwearsIn(line);
  }

  // A "{name}," at the start of the line or of a sentence, not followed by an epithet.
  static int Called(string s)
  {
    for (int i = s.IndexOf("{name}," , StringComparison.Ordinal);
         i >= 0;
         i = s.IndexOf("{name},", i + 1, StringComparison.Ordinal))
    {
      // Counts only at the very start, or after a space that follows a comma or a sentence end.
      if (i != 0 && (i < 2 || s[i - 1] != ' ' || ",.!?".IndexOf(s[i - 2]) < 0)) continue;
      // i + 7 is just past "{name},".
      if (!Epithet(s, i + 7)) return i;
    }
    return -1;
  }

  // A short phrase up to the next comma within the same sentence.
  static bool Epithet(string s, int from)
  {
    int comma = s.IndexOf(',', from);
    int stop = s.IndexOfAny(Stops, from);
    // The epithet must end in a comma before the next sentence stop and have at most five words.
    return comma > from && (stop < 0 || comma < stop) && Words(s, from, comma) <= 5;
  }

  // A line whose first sentence is two words or fewer gets no opener.
  static bool ShortFirst(string s)
  {
    int stop = s.IndexOfAny(Stops);
    // A line that is one sentence with no text after its stop never counts as short.
    return stop > 0 && stop < s.Length - 1 && Words(s, 0, stop) <= 2;
  }

  static bool ShortLast(string s)
  {
    int top = s.Length - 1;
    while (top > 0 && Array.IndexOf(Stops, s[top]) >= 0) top--;
    int stop = s.LastIndexOfAny(Stops, top);
    return stop > 0 && Words(s, stop + 1, top + 1) <= 2;
  }

  static int Words(string s, int from, int to)
  {
    int n = 0; bool inside = false, brace = false;
    for (int i = from; i < to; i++)
    {
      char ch = s[i];
      // Inside {a|b} only the first choice is counted, so gendered forms count once.
      if (ch == '|') { brace = true; inside = false; continue; }
      if (ch == '}') { brace = false; inside = false; continue; }
      if (brace) continue;
      bool letter = char.IsLetter(ch) || ch == '\'';
      if (letter && !inside) n++;
      inside = letter;
    }
    return n;
  }

  static string Cap(string call)
  {
    char[] c = call.ToCharArray();
    bool first = true;
    for (int i = 0; i < c.Length; i++)
    {
      if (c[i] == '{' || c[i] == '|') first = true;
      else if (first && char.IsLetter(c[i])) { c[i] = char.ToUpperInvariant(c[i]); first = false; }
    }
    return new string(c);
  }

  static string Up(string s) { return s.Length > 0 && char.IsLower(s[0]) ? Lang.UpperFirst(s) : s; }

  /// A string's own stable 32-bit hash.
  static uint Hash(string s)
  {
    uint h = 2166136261u;
    foreach (char ch in s) { h ^= ch; h *= 16777619u; }
    return h ^ (h >> 16);
  }

  internal static string Describe(int code, bool munin)
  {
    if (code < 0) return Lang.T("звичайна манера");
    // Use overwrites the active voice, so every field is saved here and restored below.
    bool keep = Active; double keepWords = Wordy;
    int keepCall = _call, keepOpen = _open, keepEnd = _end;
    uint keepSeed = _seed; bool keepMunin = _munin; bool keepAddress = _address;
    Use(code, munin, true);
    var words = new[] { Lang.T("небагатослівний"), Lang.T("звичайно говорить"), Lang.T("балакучий") };
    string who = _call > 0 && (munin ? MuninCalls : HuginCalls)[_call] != null
      ? Lang.F("кличе тебе «{0}»",
          new object[] { Grammar.Fix((munin ? MuninCalls : HuginCalls)[_call], Player.m_localPlayer) })
      : Lang.T("кличе на ім'я");
    string onStart = _open > 0 && (munin ? MuninOpen : HuginOpen)[_open] != null
      ? Lang.F("починає з «{0}»", new object[] { (munin ? MuninOpen : HuginOpen)[_open] })
      : Lang.T("без примовки на початку");
    string atEnd = _end > 0 && (munin ? MuninEnd : HuginEnd)[_end] != null
      ? Lang.F("закінчує «{0}»", new object[] { (munin ? MuninEnd : HuginEnd)[_end] })
      : Lang.T("без примовки в кінці");
    // Use always sets Wordy to an exact element of Wordiness, so IndexOf finds it.
    string text = words[Array.IndexOf(Wordiness, Wordy)] + ", " + who + ", " + onStart + ", " + atEnd +
      (munin ? Lang.T(", лається своїм набором") : "");
    Active = keep; Wordy = keepWords; _call = keepCall; _open = keepOpen; _end = keepEnd;
    _seed = keepSeed; _munin = keepMunin; _address = keepAddress;
    return text;
  }
}
