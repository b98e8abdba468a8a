using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
  // The call the mod has always fired from one body at one body, said from
  // both ends at once: every remark in the talk speaks from its own raven
  // and lands on the head of whoever it is for. The card is wider than a solo
  // one and carries one quiet column per voice; the raven being heard
  // right now is lifted to the front of the pile, and the others draw back.
  //
  // Built in code so the whole thing stays one DLL, the way every other
  // surface on top of the game speaks for itself.
  internal sealed class CrossBubble : MonoBehaviour
  {
    const float Width = 450f;
    const float Pic = 30f;
    const float PicSmall = 22f;
    const float Gap = 7f;
    const float PadX = 11f;
    const float PadY = 6f;
    const float Side = 10f;
    const float RowGap = 6f;
    const float Top  = 9f;
    const float TextMax = 300f;
    static readonly Color BubbleBase = new Color(0.10f, 0.12f, 0.16f, 0.92f);
    static readonly Color Now  = new Color(0.93f, 0.94f, 0.96f, 1f);
    static readonly Color Said = new Color(0.58f, 0.61f, 0.66f, 1f);
    const float OldScale = 0.8f;
    const float OlderScale = 0.7f;
    internal const float Slower = 1.2f;
    const string NickNow = "#FFFFFF";
    const string NickSaid = "#9AA0A9";
    const int Shown = 3;
    const float Lift = 0.75f;

    // Every card on screen. A new call retires any card that shares one of
    // its players.
    static readonly List<CrossBubble> Live = new List<CrossBubble>();

    List<CrossTalk.Who> _whos;
    List<CrossTalk.Line> _lines;
    int[] _ownerOf;
    readonly List<Owner> _owners = new List<Owner>();
    readonly List<Row> _rows = new List<Row>();
    bool _mine;
    bool _ending;
    int _said = -1;

    bool _thinking;
    bool _placed;
    Row _typing;

    RectTransform _rt;
    RectTransform _rowsRt;
    RectTransform _threads;
    CanvasGroup _cg;
    int _next;           // the next line not yet in
    float _at;           // the clock for the next step
    int[] _voice;        // the clip being cut for each line, -1 when none
    AudioClip _clip;     // the line being heard now

    float _height = 40f;
    Vector2 _pos;
    const string Cyr = "абвгґдеєжзиіїйклмнопрстуфхцчшщьюя'ʼ’";

    sealed class Row
    {
      public RectTransform Rt, Content, Bubble;
      public CanvasGroup Cg;
      public Image Bg;
      public Color Hot;
      public TextMeshProUGUI Body;
      public string SaidText;
      public bool Old;
      public float H;
      public float Scale = 1f;
      public float Alpha;
      public Image Dot0, Dot1, Dot2;
    }

    sealed class Owner
    {
      public Player P;
      public Color C;
      public float Foot;     // where the thread leaves the card, 0 left to 1 right
      public bool Right;
      public RectTransform Thread;
      public Image ThreadImg;
      public float Lit;
    }

    // A player who is already part of a live card that is not ending is busy.
    internal static bool Busy(Player p)
    {
      foreach (var b in Live)
        if (b != null && !b._ending && b.Has(p)) return true;
      return false;
    }

    internal static Transform LookFor(Player p, bool munin)
    {
      if (Live.Count == 0 || p == null) return null;
      foreach (var b in Live)
      {
        // Cards that have said nothing yet, or are ending, give no target, so the first card that
        // matches wins.
        if (b == null || b._ending || b._said < 0) continue;
        var line = b._lines[b._said];
        int owner = -1;
        for (int i = 0; i < b._whos.Count; i++)
          if (b._whos[i].P == p && b._whos[i].Munin == munin) { owner = i; break; }
        if (owner < 0) continue;
        // The other end of the line being said: when this raven is the speaker it looks at the
        // listener, and otherwise it looks at the speaker.
        int other = owner == line.Who ? line.To : line.Who;
        // A line that a raven says to itself, or to everyone, gives no look target.
        if (other < 0 || other == owner) return null;
        var raven = Shoulder.ModelOf(b._whos[other].P, b._whos[other].Munin);
        return raven != null ? raven.transform : null;
      }
      return null;
    }

    internal static void Play(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines, bool mine)
    {
      if (whos == null || lines == null || lines.Count == 0) return;
      // Play returns with nothing built when there is no host, so Live only ever holds cards that
      // have a parent.
      if (RavenSpeech.Host == null) return; // no ring, no foot for the card to stand on

      // This walks backwards because RemoveAt moves the later entries down; walking forwards would
      // skip the card that slides into the freed slot.
      for (int i = Live.Count - 1; i >= 0; i--)
      {
        var b = Live[i];
        if (b == null) { Live.RemoveAt(i); continue; }
        foreach (var w in whos)
          if (b.Has(w.P))
          {
            Live.RemoveAt(i);
            // Destroy runs OnDestroy, which calls Live.Remove again. That does nothing here
            // because the card is already out of the list, and it releases the card's pending
            // voice requests.
            Destroy(b.gameObject);
            break;
          }
      }

      var go = new GameObject("RavenWatch_CrossTalk", typeof(RectTransform));
      go.transform.SetParent(RavenSpeech.Host.transform, false);
      var card = go.AddComponent<CrossBubble>();
      card.Build(whos, lines, mine);
      Live.Add(card);
    }

    bool Has(Player p)
    {
      foreach (var w in _whos)
        if (w.P == p) return true;
      return false;
    }

    // One color per writer, derived from the name, so everyone picks the
    // same one for the same writer.
    internal static Color OwnerColor(string name)
    {
      // This is 32-bit FNV-1a over the UTF-16 characters, and uint arithmetic wraps without an
      // exception, so every client gets the same hue for the same name. A null name keeps the
      // offset basis, 2166136261, which gives hue 2166136261 % 360 = 181.
      uint h = 2166136261u;
      if (name != null) foreach (char c in name) { h ^= c; h *= 16777619u; }
      // The hue is whole degrees only, so two names can share a colour: 0 to 359, divided by 360,
      // gives 0 to 0.997.
      float hue = (h % 360u) / 360f;
      return Color.HSVToRGB(hue, 0.42f, 0.95f);
    }

    static string Hex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }

    // A thread at rest is the same hue as its writer, quieted a step, and
    // nearly clear: a colour on the table, not a shadow.
    static Color ThreadRest(Color c)
    {
      var r = Color.Lerp(c, new Color(0.42f, 0.44f, 0.48f), 0.65f) * OlderScale;
      r.a = 0.35f;
      return r;
    }

    void Build(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines, bool mine)
    {
      _whos = whos;
      _lines = lines;
      _mine = mine;
      _voice = new int[lines.Count];

      // A clip is requested ahead for every line, in the voice of the raven
      // that says it.
      for (int i = 0; i < lines.Count; i++)
      {
        var w = whos[lines[i].Who];
        _voice[i] = RavenVoice.Ahead(w.Munin, RavenVoice.VoiceOf(w.P, w.Munin), lines[i].Text);
      }
      _ownerOf = new int[whos.Count];
      for (int i = 0; i < whos.Count; i++)
      {
        // Owners are made per player, not per raven, so a player's Hugin and Munin share one
        // colour, one side and one thread.
        int k = _owners.FindIndex(o => o.P == whos[i].P);
        if (k < 0)
        {
          _owners.Add(new Owner { P = whos[i].P, C = OwnerColor(whos[i].P.GetPlayerName()) });
          k = _owners.Count - 1;
        }
        _ownerOf[i] = k;
      }

      // The local player's voices stand on the right of the card; everyone
      // else stands on the left, spread along the left half when there is
      // more than one of them.
      foreach (var o in _owners) o.Right = o.P == Player.m_localPlayer;
      int outside = 0;
      // The count excludes the local player, so the Lerp divisor outside - 1 is at least 1
      // whenever that branch runs.
      foreach (var o in _owners) if (!o.Right) outside++;
      int n = 0;
      foreach (var o in _owners)
        o.Foot = o.Right ? 0.85f : (outside <= 1 ? 0.15f : Mathf.Lerp(0.1f, 0.55f, n++ / (float)(outside - 1)));

      _rt = (RectTransform)transform;
      _rt.anchorMin = _rt.anchorMax = Vector2.zero;
      _rt.pivot = new Vector2(0.5f, 0f);
      _rt.sizeDelta = new Vector2(Width, _height);

      _cg = gameObject.AddComponent<CanvasGroup>();
      _cg.blocksRaycasts = false;
      _cg.interactable = false;
      // The card starts invisible and fades in through Place, and it never takes clicks.
      _cg.alpha = 0;

      // Strings behind the card, one for each voice: they run out from the
      // voice at the card and down to the shoulder of the writer who said
      // it, so the card visibly quotes two different people in one round.
      _threads = Child(transform, "threads");
      Stretch(_threads, 0, 0, 0, 0);
      foreach (var o in _owners)
      {
        o.Thread = Child(_threads, "thread");
        o.Thread.anchorMin = o.Thread.anchorMax = new Vector2(0.5f, 0f);
        o.Thread.pivot = new Vector2(0f, 0.5f);
        o.ThreadImg = o.Thread.gameObject.AddComponent<Image>();
        o.ThreadImg.color = ThreadRest(o.C);
        o.ThreadImg.raycastTarget = false;
      }

      var shadow = Child(transform, "shadow");
      Stretch(shadow, -14, -16, 14, 8);
      var halo = shadow.gameObject.AddComponent<Image>();
      halo.sprite = RavenSpeech.Glow();
      halo.color = new Color(0, 0, 0, 0.55f);
      halo.raycastTarget = false;

      var body = Child(transform, "body");
      Stretch(body, 0, 0, 0, 0);
      var img = body.gameObject.AddComponent<Image>();
      img.sprite = RavenSpeech.Fill();
      img.type = Image.Type.Sliced;
      img.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
      img.raycastTarget = false;

      _rowsRt = Child(body, "rows");
      Stretch(_rowsRt, 0, 0, 0, 0);

      var frame = Child(transform, "frame");
      Stretch(frame, 0, 0, 0, 0);
      var ring = frame.gameObject.AddComponent<Image>();
      ring.sprite = RavenSpeech.Ring();
      ring.type = Image.Type.Sliced;
      ring.color = RavenSpeech.Edge;
      ring.raycastTarget = false;

      Nicked();

      _next = 0;
      StartThinking();
    }

    // Every name either writer is known by is a word the card can mark:
    // the raven's own name and the call the caller puts on it. Each is
    // tinted wherever it appears, in either voice's text, so the card reads
    // as the talk it is rather than as two separate remarks.
    Regex _nicks;

    /// <summary>
    /// Angle brackets are removed rather than escaped, so a player name cannot open or close
    /// TextMeshPro rich-text tags; "&lt;b&gt;Ann" becomes "bAnn".
    /// </summary>
    static string Esc(string s) { return s.Replace("<", "").Replace(">", ""); }

    void Nicked()
    {
      var names = new List<string>();
      foreach (var w in _whos)
      {
        string n = Esc(Nicks.Name(w.P, w.Munin));
        string c = Esc(Nicks.Call(w.P, w.Munin));
        // Names shorter than two characters are skipped, so a one-letter call cannot tint every
        // stray letter in the text.
        if (n.Length >= 2 && !names.Contains(n)) names.Add(n);
        if (c.Length >= 2 && !names.Contains(c)) names.Add(c);
      }
      if (names.Count == 0) return;
      // Longest names go first because alternation takes the first branch that matches; if "Hug"
      // came before "Hugin", only the first three letters of "Hugin" would be tinted.
      names.Sort((x, y) => y.Length.CompareTo(x.Length));
      // Each name is escaped after the sort, so names that hold regex characters match as plain
      // text and do not change the sort order.
      for (int i = 0; i < names.Count; i++) names[i] = Regex.Escape(names[i]);
      try
      {
        // The lookbehind refuses a match right after a letter, digit, '>', '=' or '#', and the
        // lookahead refuses one right before a letter, digit or '<', so a name is never tinted
        // inside a longer word or inside a tag that MarkNames or a colour code has already
        // written.
        _nicks = new Regex(@"(?<![\p{L}\p{N}>=#])(?:" + string.Join("|", names.ToArray()) + @")(?![\p{L}\p{N}<])");
      }
      catch { _nicks = null; }
    }

    string Nick(string words, string hex)
    {
      if (_nicks == null) return words;
      return _nicks.Replace(words, "<color=" + hex + ">$0</color>");
    }

    static string Label(CrossTalk.Who w, CrossTalk.Who to)
    {
      string writer = w.P.GetPlayerName();
      return "<size=14><b><color=" + Hex(OwnerColor(writer)) + ">" + Esc(writer) + "</color></b>"
             + "<color=#5C6470>  ·  </color>"
             + "<b>" + Nicks.Plain(w.P, w.Munin, w.Munin ? "#FF6A55" : "#6EC1FF") + "</b>"
             + "<color=#7C8592>  <nobr>→  " + To(w, to) + "</nobr></color></size>";
    }

    static string To(CrossTalk.Who w, CrossTalk.Who to)
    {
      if (to == null || to.P == null) return Lang.T("всім");
      string raven = Esc(Nicks.Name(to.P, to.Munin));
      if (to.P == w.P) return raven;
      string writer = to.P.GetPlayerName();
      if (!Lang.IsSource) return Lang.F("{0} гравця {1}", raven, Esc(writer));
      string owner = Possessive(writer);
      return owner == null ? raven + " (" + Esc(writer) + ")" : owner + " " + raven;
    }

    // A Ukrainian possessive for a Cyrillic nickname, built from its last
    // letter. Anything without a clean Ukrainian form (Latin or mixed-script
    // names, names in capitals) returns null so the caller falls back to the
    // raven's name with the nickname in brackets rather than misinflecting.
    static string Possessive(string name)
    {
      if (string.IsNullOrEmpty(name)) return null;
      name = name.Trim();
      // Names in all capitals return null, and so does a name with no letter case, because it
      // equals its own upper-case form.
      if (name.Length < 2 || name.Length > 20 || name == name.ToUpperInvariant()) return null;
      foreach (var c in name)
        if (Cyr.IndexOf(char.ToLowerInvariant(c)) < 0) return null;
      char last = char.ToLowerInvariant(name[name.Length - 1]);
      var stem = name.Substring(0, name.Length - 1);
      // The ending is built on the original stem, so the capitals the name already has are kept.
      if (last == 'а') return stem + "ин";
      // After a vowel stem the ending is "їн", otherwise "ин".
      if (last == 'я') return ("аеєиіїоуюя".IndexOf(char.ToLowerInvariant(stem[stem.Length - 1])) < 0 ? stem + "ин" : stem + "їн");
      if (last == 'о' || last == 'ь') return stem + "ів";
      if (last == 'й') return stem + "їв";
      // Names ending in these vowels or in an apostrophe have no form here, so null sends the
      // caller to the bracket fallback.
      if ("еєиіїую'ʼ’".IndexOf(last) >= 0) return null;
      // Any other final consonant keeps the whole name and adds "ів".
      return name + "ів";
    }

    static RectTransform Child(Transform parent, string name)
    {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      return (RectTransform)go.transform;
    }

    static void Stretch(RectTransform r, float l, float b, float rr, float t)
    {
      r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
      r.offsetMin = new Vector2(l, b); r.offsetMax = new Vector2(rr, t);
    }

    // One voice's picture, inside its owner's colour: the disc first, and
    // the raven's icon inside it, mirrored for Munin.
    static RectTransform Avatar(Transform parent, bool munin, Color owner, float size)
    {
      var pic = Child(parent, "pic");
      pic.sizeDelta = new Vector2(size, size);

      var disc = pic.gameObject.AddComponent<Image>();
      disc.sprite = TalmeVikShoulders.Disc();
      disc.color = owner;
      disc.raycastTarget = false;

      var cut = Child(pic, "cut");
      Stretch(cut, 2, 2, -2, -2);
      var hole = cut.gameObject.AddComponent<Image>();
      hole.sprite = TalmeVikShoulders.Disc();
      hole.color = new Color(0.03f, 0.035f, 0.045f, 1f);
      hole.raycastTarget = false;
      cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

      var face = Child(cut, "face");
      Stretch(face, 1.5f, 1.5f, -1.5f, -1.5f);
      face.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
      var ico = face.gameObject.AddComponent<Image>();
      ico.sprite = AbilityIcons.For(munin ? "munin" : "hugin", munin);
      ico.preserveAspect = true;
      ico.raycastTarget = false;
      return pic;
    }

    // One quiet column for one voice: its picture, sitting next to its own
    // bubble, on its owner's side of the card.
    Row Band(int who, string name, float pic)
    {
      var o = _owners[_ownerOf[who]];
      float anchor = o.Right ? 1 : 0;
      var r = new Row();
      r.Rt = Child(_rowsRt, name);
      r.Rt.anchorMin = r.Rt.anchorMax = new Vector2(0, 1);
      r.Rt.pivot = new Vector2(0, 1);
      r.Content = Child(r.Rt, "content");
      r.Content.anchorMin = r.Content.anchorMax = new Vector2(anchor, 1);
      r.Content.pivot = new Vector2(anchor, 1);
      r.Content.anchoredPosition = new Vector2(o.Right ? -Side : Side, 0);
      r.Cg = r.Content.gameObject.AddComponent<CanvasGroup>();
      r.Cg.alpha = 0;

      var picRt = Avatar(r.Content, _whos[who].Munin, o.C, pic);
      picRt.anchorMin = picRt.anchorMax = picRt.pivot = new Vector2(anchor, 0);
      picRt.anchoredPosition = Vector2.zero;

      r.Bubble = Child(r.Content, "bubble");
      r.Bubble.anchorMin = r.Bubble.anchorMax = r.Bubble.pivot = new Vector2(anchor, 0);
      r.Bubble.anchoredPosition = new Vector2(o.Right ? -(pic + Gap) : (pic + Gap), 0);
      r.Bg = r.Bubble.gameObject.AddComponent<Image>();
      r.Bg.sprite = RavenSpeech.Fill();
      r.Bg.type = Image.Type.Sliced;
      r.Bg.raycastTarget = false;
      r.Bg.color = BubbleBase;
      var hot = Color.Lerp(BubbleBase, o.C, 0.24f);
      hot.a = 0.95f;
      r.Hot = hot;
      // The bubble is moved behind the picture, so the avatar is drawn over the bubble's edge.
      r.Bubble.SetAsFirstSibling();
      return r;
    }

    static void Fit(Row r, float bubbleW, float h, float pic)
    {
      r.H = h;
      r.Rt.sizeDelta = new Vector2(Width, h + RowGap);
      r.Content.sizeDelta = new Vector2(pic + Gap + bubbleW, h);
      r.Bubble.sizeDelta = new Vector2(bubbleW, h);
    }

    Row AddRow(CrossTalk.Line l)
    {
      var w = _whos[l.Who];
      var to = l.To >= 0 && l.To < _whos.Count && l.To != l.Who ? _whos[l.To] : null;
      var r = Band(l.Who, "row", Pic);

      var textRt = Child(r.Bubble, "text");
      Stretch(textRt, PadX, PadY, -PadX, -PadY);
      r.Body = SpeechCard.NewText(textRt.gameObject, RavenSpeech.Font(false));
      r.Body.fontSize = 17f;
      r.Body.richText = true;
      r.Body.textWrappingMode = TextWrappingModes.Normal;
      r.Body.raycastTarget = false;
      r.Body.color = Now;
      r.Body.alignment = _owners[_ownerOf[l.Who]].Right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;

      var words = RavenSpeech.MarkNames(l.Text);
      string heard = Label(w, to) + "\n" + Nick(words, NickNow);
      // Both versions are built now, so a row can switch to its quieter name tint later without
      // measuring again.
      r.SaidText   = Label(w, to) + "\n" + Nick(words, NickSaid);
      r.Body.text = heard;

      var size = r.Body.GetPreferredValues(heard, TextMax, 0);
      // The +2 and the ceiling keep TextMeshPro from wrapping the last word because of a sub-pixel
      // rounding of the measured width.
      float bubbleW = Mathf.Min(TextMax, Mathf.Ceil(size.x) + 2f);
      float h = Mathf.Ceil(size.y);
      // PicSmall is added to the width as extra room inside the bubble. The row is never shorter
      // than the picture: a single 20-unit line still gives a 30-unit row.
      Fit(r, bubbleW + PicSmall, Mathf.Max(Pic, h + 12f), Pic);

      _rows.Add(r);
      return r;
    }

    // The next speaker's name with pulsing dots, a moment before the line
    // it belongs to arrives, the same thing any chat shows while a message
    // is being written.
    Row AddTyping(int who)
    {
      var r = Band(who, "typing", PicSmall);

      var name = Child(r.Bubble, "name");
      name.anchorMin = name.anchorMax = name.pivot = new Vector2(0, 0.5f);
      var tmp = SpeechCard.NewText(name.gameObject, RavenSpeech.Font(false));
      tmp.fontSize = 14f;
      tmp.richText = false;
      tmp.textWrappingMode = TextWrappingModes.NoWrap;
      tmp.raycastTarget = false;
      tmp.color = new Color(0.62f, 0.66f, 0.72f, 1);
      tmp.alignment = TextAlignmentOptions.MidlineLeft;
      tmp.text = Esc(Nicks.Name(_whos[who].P, _whos[who].Munin));
      float nameW = Mathf.Ceil(tmp.GetPreferredValues(tmp.text).x) + 1f;
      name.sizeDelta = new Vector2(nameW, 20f);
      name.anchoredPosition = new Vector2(PadX, 0);

      var dots = Child(r.Bubble, "dots");
      dots.anchorMin = dots.anchorMax = dots.pivot = new Vector2(0, 0.5f);
      dots.sizeDelta = new Vector2(28f, 8f);
      dots.anchoredPosition = new Vector2(PadX + nameW + Gap, 0);
      var ds = new Image[3];
      for (int i = 0; i < 3; i++)
      {
        var dot = Child(dots, "dot" + i);
        dot.anchorMin = dot.anchorMax = new Vector2(0, 0.5f);
        dot.pivot = new Vector2(0.5f, 0.5f);
        dot.anchoredPosition = new Vector2(3f + i * Side, 0);
        dot.sizeDelta = new Vector2(5f, 5f);
        ds[i] = dot.gameObject.AddComponent<Image>();
        ds[i].sprite = TalmeVikShoulders.Disc();
        ds[i].color = new Color(0.70f, 0.74f, 0.80f, 1f);
        ds[i].raycastTarget = false;
      }
      r.Dot0 = ds[0]; r.Dot1 = ds[1]; r.Dot2 = ds[2];
      // The 26 units make room for the dots: the third dot is centred at 3 + 2 * 10 = 23, and it
      // is 5 units wide.
      Fit(r, PadX + nameW + Gap + 26f + PadX, 24f, PicSmall);
      return r;
    }

    static void Drop(Row r)
    {
      if (r != null && r.Rt != null) Destroy(r.Rt.gameObject);
    }

    void StartThinking()
    {
      if (_next >= _lines.Count) return;
      Drop(_typing);
      _typing = AddTyping(_lines[_next].Who);
      _thinking = true;
      // The typing hint lasts 0.6 s plus 1 s for every 90 characters, held between 0.8 and 1.8 s;
      // for example, a 45-character line waits 1.1 s.
      _at = Time.time + Mathf.Clamp(0.6f + _lines[_next].Text.Length / 90f, OldScale, 1.8f);
    }

    void Say()
    {
      var l = _lines[_next];
      Drop(_typing);
      _typing = null;
      var row = AddRow(l);
      // At most Shown rows stay on the card; the oldest leave from the top.
      while (_rows.Count > Shown)
      {
        Drop(_rows[0]);
        _rows.RemoveAt(0);
      }

      ToChat(l);

      // _said is set before _next moves on, so LookFor and Threads point at the line now being
      // heard, not at the next one.
      _said = _next;
      _thinking = false;
      _next++;
      _at = Time.time + TalkBubble.After(l.Text, _next >= _lines.Count, Slower);

      var w = _whos[l.Who];
      var raven = Shoulder.ModelOf(w.P, w.Munin);
      GameObject voice;
      if (_clip != null)
      {
        voice = raven != null ? raven : (w.P != null ? w.P.gameObject : null);
        if (voice != null)
        {
          WordReveal.Begin(row.Body, _clip.length);
          RavenVoice.Play(voice, _clip, w.Munin);
          // A voiced line is held for at least its clip plus 0.4 s, even when its reading time is
          // shorter.
          _at = Mathf.Max(_at, Time.time + _clip.length + 0.4f);
        }
        else Destroy(_clip);
        _clip = null;
      }

      var anim = raven != null ? raven.GetComponentInChildren<Animator>() : null;
      ShoulderLife.TalkOn(anim);
      foreach (var who in _whos)
      {
        var life = Shoulder.LifeOf(who.P, who.Munin);
        // Every raven in the talk is woken, not only the speaker, for at least 4 s.
        if (life != null) life.Wake(Mathf.Max(4f, TalkBubble.Pace(l.Text) * Slower + 1f));
      }
    }

    void ToChat(CrossTalk.Line l)
    {
      var chat = Chat.instance;
      var me = Player.m_localPlayer;
      if (chat == null || me == null) return;
      // When the card is not the local player's own, its lines reach chat only for a player within
      // Pic units of the middle of the speakers.
      if (!_mine && Vector3.Distance(me.transform.position, Middle()) > Pic) return;
      ChatLine(_whos[l.Who], l.To >= 0 ? _whos[l.To] : null, l.Text);
    }

    internal static void ChatLine(CrossTalk.Who w, CrossTalk.Who to, string text)
    {
      var chat = Chat.instance;
      // A line whose listener has left, or whose player is null, is not written to chat.
      if (chat == null || w.P == null || (to != null && to.P == null)) return;
      string who = "<b><color=" + Hex(OwnerColor(w.P.GetPlayerName())) + ">" + Esc(w.P.GetPlayerName()) + "</color></b>"
                   + "<color=#5C6470> · </color>"
                   + Nicks.Plain(w.P, w.Munin, w.Munin ? "#FF6A55" : "#6EC1FF")
                   + "<color=#8A93A0> → " + To(w, to) + "</color>";
      // Written straight into the chat under the writer's name and the
      // raven's own call, and the chat is kept open to show it.
      try
      {
        chat.AddString(who, text, Talker.Type.Normal, false);
        // The hide timer is a private chat field, reached through Harmony's Traverse. Any error
        // there is swallowed, so a chat that fails cannot stop the talk.
        Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
      }
      catch { }
    }

    Vector3 Middle()
    {
      var m = Vector3.zero;
      int n = 0;
      foreach (var o in _owners)
        if (o.P != null) { m += o.P.transform.position; n++; }
      return n > 0 ? m / n : Vector3.zero;
    }

    static Vector3 HeadOf(Player p) { return p.transform.position + Vector3.up * 2.1f; }

    void Update()
    {
      foreach (var o in _owners)
        if (o.P == null || o.P.IsDead()) { _ending = true; _next = _lines.Count; break; }

      if (!_ending && Time.time >= _at)
      {
        if (_thinking)
        {
          // Hold the line while its clip is still on its way.
          if (!VoiceLate()) Say();
        }
        else if (_next < _lines.Count) StartThinking();
        else _ending = true;
      }

      // These are smoothing factors that do not depend on frame rate, using unscaled time, so the
      // card still animates while the game's time scale is 0.
      float k = 1 - Mathf.Exp(-9f * Time.unscaledDeltaTime);
      float kFast = 1 - Mathf.Exp(-25f * Time.unscaledDeltaTime);

      // Oldest row first, from the top down, so each row starts where the
      // one above it ends.
      int n = _rows.Count;
      float y = -Top;
      for (int i = 0; i < n; i++)
      {
        var r = _rows[i];
        int from = n - 1 - i;
        // The newest row is full size. The one before it is at 0.8 scale and 0.8 alpha, and the
        // older ones are at 0.7 scale and 0.6 alpha.
        float s = from == 0 ? 1f : (from == 1 ? OldScale : OlderScale);
        float a = from == 0 ? 1f : (from == 1 ? OldScale : 0.6f);
        r.Scale = Mathf.Lerp(r.Scale, s, k);
        // The newest row fades in at the fast rate, so a new remark shows at once while older ones
        // settle slowly.
        r.Alpha = Mathf.Lerp(r.Alpha, a, from == 0 ? kFast : k);

        if (from > 0 && !r.Old && r.Body != null)
        {
          // The first remark drops back at the same time as the one after
          // it arrives: its words are already toned down once it has a
          // neighbour, rather than at the next tick.
          r.Old = true;
          r.Body.text = r.SaidText;
        }
        if (r.Body != null) r.Body.color = Color.Lerp(r.Body.color, from == 0 ? Now : Said, k);
        if (r.Bg != null) r.Bg.color = Color.Lerp(r.Bg.color, from == 0 ? r.Hot : BubbleBase, k);

        // The height is scaled too, so shrunken rows pull the rows below them up instead of
        // leaving gaps.
        float rowH = (r.H + RowGap) * r.Scale;
        r.Rt.sizeDelta = new Vector2(Width, rowH);
        r.Rt.anchoredPosition = new Vector2(0, y);
        r.Content.localScale = new Vector3(r.Scale, r.Scale, 1f);
        r.Cg.alpha = r.Alpha;
        y -= rowH;
      }
      if (_typing != null)
      {
        _typing.Alpha = Mathf.Lerp(_typing.Alpha, 1f, k);
        _typing.Cg.alpha = _typing.Alpha;
        _typing.Rt.anchoredPosition = new Vector2(0, y);
        float t = Time.unscaledTime * 6f;
        Pulse(_typing.Dot0, t);
        // The dot phases are 0.9 rad apart, about 0.15 s at 6 rad/s, so the pulse travels across
        // the three dots.
        Pulse(_typing.Dot1, t - 0.9f);
        Pulse(_typing.Dot2, t - 1.8f);
        y -= (_typing.H + RowGap);
      }
      // The card never gets shorter than 39 units. It grows quickly and shrinks slowly.
      float want = Mathf.Max(39f, -y + Top - RowGap);
      _height = Mathf.Lerp(_height, want, want > _height ? kFast : k);
      _rt.sizeDelta = new Vector2(Width, _height);

      Place(k);
    }

    static void Pulse(Image dot, float t)
    {
      if (dot == null) return;
      var c = dot.color;
      c.a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t) * 0.5f + 0.5f);
      dot.color = c;
    }

    void Place(float k)
    {
      var cam = Utils.GetMainCamera();
      float s = RavenSpeech.Host.Scale;
      float want = _ending ? 0 : 1f;

      bool inUi = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                  || StoreGui.IsVisible() || Game.IsPaused();

      // A card that is not the local player's own sits a little smaller.
      float pop = _mine ? 1f : 0.85f;

      if (cam == null || inUi) want = 0;
      else
      {
        Vector3 mid = Vector3.zero;
        int n = 0;
        foreach (var o in _owners)
          if (o.P != null) { mid += HeadOf(o.P); n++; }
        if (n == 0) want = 0;
        else
        {
          // The card is anchored above the middle of all the players' heads, Lift metres higher.
          mid = mid / n + Vector3.up * Lift;
          var sp = cam.WorldToScreenPoint(mid);

          bool onScreen = sp.z > 0 && sp.x >= 0 && sp.x <= Screen.width && sp.y >= 0 && sp.y <= Screen.height;
          // A point behind the camera always hides the card. A card that is not the local player's
          // own also hides when its anchor goes off screen.
          if (sp.z <= 0 || (!_mine && !onScreen)) want = 0;
          else
          {
            _rt.localScale = new Vector3(pop, pop, 1f);
            // Keep the whole card inside the screen.
            float half = Width * 0.5f * s * pop;
            var anchored = new Vector2(
              Mathf.Clamp(sp.x, half + 4 * s, Screen.width - half - 4 * s),
              Mathf.Clamp(sp.y, 4 * s, Screen.height - _height * s * pop - 4 * s));
            // The first placement snaps into position, so a new card does not slide in from the
            // screen origin.
            _pos = _placed ? Vector2.Lerp(_pos, anchored, 1 - Mathf.Exp(-6f * Time.unscaledDeltaTime)) : anchored;
            _placed = true;
            // The position is rounded to whole pixels to keep the text sharp while the card moves.
            _rt.position = new Vector3(Mathf.Round(_pos.x), Mathf.Round(_pos.y), 0);

            if (!_mine)
            {
              var me = Player.m_localPlayer;
              float d = Vector3.Distance(me != null ? me.transform.position : cam.transform.position, Middle());
              // The alpha goes from 0.95 at 6 m to 0.3 at 18 m, and the card vanishes beyond Pic
              // units.
              want *= d > Pic ? 0 : Mathf.Lerp(0.95f, 0.3f, Mathf.InverseLerp(6f, 18f, d));
            }

            Threads(cam, s * pop, k);
          }
        }
      }

      _cg.alpha = Mathf.Lerp(_cg.alpha, want, _ending ? 1 - Mathf.Exp(-5f * Time.unscaledDeltaTime) : k);
      // Live.Remove runs before Destroy, so Busy and LookFor stop seeing the card this frame.
      if (_ending && _cg.alpha < 0.02f)
      {
        Live.Remove(this);
        Destroy(gameObject);
      }
    }

    void Threads(Camera cam, float scale, float k)
    {
      // Only the current speaker's owner is lit. An ending card lets every thread fade back to
      // rest.
      int who = (!_ending && _said >= 0) ? _ownerOf[_lines[_said].Who] : -1;
      for (int i = 0; i < _owners.Count; i++)
      {
        var o = _owners[i];
        if (o.Thread == null) continue;
        o.Lit = Mathf.Lerp(o.Lit, i == who ? 1f : 0f, k);

        var rest = ThreadRest(o.C);
        var hot = new Color(o.C.r, o.C.g, o.C.b, 1f);
        o.ThreadImg.color = Color.Lerp(rest, hot, o.Lit);

        var head = o.P != null ? cam.WorldToScreenPoint(HeadOf(o.P)) : Vector3.zero;
        if (o.P == null || head.z <= 0) { o.ThreadImg.enabled = false; continue; }

        // The thread starts at the card's bottom edge, at the owner's foot. The card's x is its
        // centre, because the pivot is at 0.5.
        var from = new Vector2(_rt.position.x + (o.Foot - 0.5f) * Width * scale,
                               _rt.position.y + 2f * scale);
        var d = new Vector2(head.x, head.y) - from;
        float len = d.magnitude;
        // A thread is hidden when it would run upward or is shorter than 6 scaled units.
        if (len < 6f * scale || head.y > from.y) { o.ThreadImg.enabled = false; continue; }

        o.ThreadImg.enabled = true;
        o.Thread.position = new Vector3(from.x, from.y, 0);
        // The length is divided by scale because the thread lives inside the scaled card, while
        // the length was measured in screen pixels.
        o.Thread.sizeDelta = new Vector2(len / scale, Mathf.Lerp(1.4f, 2.6f, o.Lit));
        o.Thread.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
      }
    }

    // True while the next line's clip is still on its way, or another voice
    // is busy near the speaker, and the wait has not run out.
    bool VoiceLate()
    {
      if (_clip == null && _voice != null && _next < _voice.Length && _voice[_next] >= 0)
      {
        AudioClip clip;
        int state = RavenVoice.Take(_voice[_next], out clip);
        // Take reports state 1 as ready, so the request id is cleared once the clip has been
        // taken.
        if (state == 1) { _clip = clip; _voice[_next] = -1; }
        else if (state == 0 && Time.time < _at + RavenVoice.MaxWait) return true;
        else { RavenVoice.Drop(_voice[_next]); _voice[_next] = -1; }
      }
      if (_clip != null && RavenVoice.BusyNear(SpeakerAt(_lines[_next])))
      {
        // A voice near the speaker can hold the line for 6 s past MaxWait. After that the clip is
        // discarded, and the line is said without it.
        if (Time.time < _at + RavenVoice.MaxWait + 6f) return true;
        Destroy(_clip); _clip = null;
      }
      return false;
    }

    Vector3 SpeakerAt(CrossTalk.Line l)
    {
      var w = _whos[l.Who];
      var m = Shoulder.ModelOf(w.P, w.Munin);
      return m != null ? m.transform.position : (w.P != null ? w.P.transform.position : Middle());
    }

    void OnDestroy()
    {
      Live.Remove(this);
      if (_voice != null)
        foreach (var v in _voice) { if (v >= 0) RavenVoice.Drop(v); }
      if (_clip != null) Destroy(_clip);
    }
  }
}
