/*
 * Shows a two-raven conversation as a screen-space chat panel that follows a player or a perch in
 * the world. Play and PlayAt replace any panel already registered for that owner or perch, create
 * an object under RavenSpeech.Host, and call Build, which lays out the shadow, body, glow and
 * frame layers and starts the first typing indicator. Update then runs a timed cycle: a typing row
 * shows while _thinking, Say swaps it for a text row and sets the reading delay, and StartThinking
 * queues the next line. This repeats until the lines run out or a raven is gone. Each frame the
 * rows are restacked and eased toward size and fade targets by age, and Place positions and fades
 * the panel; once it has faded out it unregisters and destroys itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

// Each exchange between the ravens is shown as a bubble above their keeper
// or their perch. New lines appear at the bottom, older ones scale down and
// fade, like messages in a chat log.
internal sealed class TalkBubble : MonoBehaviour
{
    /// <summary>
    /// Layout sizes in canvas units; AddRow derives the text width from them as 450 − 11 − 11 − 34
    /// − 18 = 376.
    /// </summary>
    const float Width    = 450f;
    const float Pic      = 34f;
    const float PicSmall = 22f;
    const float PadL     = 11f;
    const float Gap      = 11f;
    const float PadR     = 18f;
    const float PadV     = 9f;
    /// <summary>
    /// Scales for the second-newest row and for every older row; Update picks one by the row's
    /// rank.
    /// </summary>
    const float OldScale = 0.86f;
    const float OlderScale = 0.8f;
    const float GlowWidth = 270f;

    /// <summary>
    /// Seconds a line stays current before the next starts: 0.55 of RavenSpeech.ReadSeconds, held
    /// between 2.5 and 8. A reading time of 10 s gives 5.5 s.
    /// </summary>
    internal static float Pace(string text) =>
        Mathf.Clamp(RavenSpeech.ReadSeconds(text) * 0.55f, 2.5f, 8f);

    /// <summary>
    /// Typing delay before a line appears: 0.6 s plus one second per 90 characters, clamped to
    /// 0.8–1.8 s. A 45-character line waits 1.1 s, and a null line waits 0.8 s.
    /// </summary>
    static float Think(string text) =>
        Mathf.Clamp(0.6f + (text != null ? text.Length : 0) / 90f, 0.8f, 1.8f);

    /// <summary>
    /// At most one live panel per player and one per perch; Play, PlayAt, Place and OnDestroy keep
    /// these maps in step.
    /// </summary>
    static readonly Dictionary<Player, TalkBubble> Shown =
        new Dictionary<Player, TalkBubble>();
    static readonly Dictionary<PerchView, TalkBubble> ShownPerch =
        new Dictionary<PerchView, TalkBubble>();

    /// <summary>
    /// True while a registered panel exists and has not begun fading out, so a fading panel counts
    /// as finished.
    /// </summary>
    internal static bool Playing(Player p) =>
        p != null && Shown.TryGetValue(p, out var old) && old != null &&
        !old._ending;
    internal static bool PlayingAt(PerchView v) =>
        v != null && ShownPerch.TryGetValue(v, out var old) && old != null &&
        !old._ending;

    internal static void PlayAt(PerchView v, List<Line> lines, bool mine)
    {
        // Empty or missing input leaves any current panel untouched.
        if (v == null || lines == null || lines.Count == 0) return;
        // The previous panel is destroyed before the new one registers, so a perch never shows two
        // conversations at once.
        if (ShownPerch.TryGetValue(v, out var old) && old != null)
            Object.Destroy(old.gameObject);
        var go = new GameObject("RavenWatch_PerchTalk",
            typeof(RectTransform));
        go.transform.SetParent(RavenSpeech.Host.transform, false);
        var bubble = go.AddComponent<TalkBubble>();
        // _perch must be set before Build, because Build leaves _owner null and every later branch
        // tells perch panels from player panels by _perch.
        bubble._perch = v;
        bubble.Build(null, lines, mine);
        ShownPerch[v] = bubble;
    }

    /// <summary>
    /// Play sets only _owner and PlayAt sets only _perch. Update destroys the panel when both read
    /// null, which includes a destroyed Unity object.
    /// </summary>
    PerchView _perch;
    Player _owner;
    /// <summary>
    /// Marks the local player's panel. It uses plain raven names and full scale, stays placed when
    /// off-screen, and is never dimmed by distance.
    /// </summary>
    bool _local;
    /// <summary>
    /// Set once the conversation is over or a raven has left. It stops the line timer and makes
    /// Place fade the panel out, then destroy it.
    /// </summary>
    bool _ending;

    readonly List<Row> _rows = new List<Row>();
    List<Line> _lines;
    /// <summary>
    /// The typing-indicator row is kept outside _rows, so it always stacks below the spoken lines.
    /// </summary>
    Row _typing;

    RectTransform _rt, _body, _glows, _rowsRt, _frameRt;
    CanvasGroup _cg;
    /// <summary>
    /// _next indexes the line being typed or due next; _at is the Time.time at which the current
    /// phase ends.
    /// </summary>
    int _next;
    float _at;
    /// <summary>
    /// Eased panel height; it starts at 40 and follows the stacked row heights in Update.
    /// </summary>
    float _height = 40f;
    bool _thinking;
    /// <summary>
    /// Next time the presence check runs, which throttles it to four times a second.
    /// </summary>
    float _lookAt;

    /// <summary>
    /// World point the panel is pinned to: the perch's talk point, or 2.55 units above the player.
    /// </summary>
    UnityEngine.Vector3 Anchor =>
        _perch != null ? _perch.TalkPoint()
                       : _owner.transform.position + Vector3.up * 2.55f;

    /// <summary>
    /// World position used for the distance checks in ToChat and Place.
    /// </summary>
    Vector3 Where => _perch != null ? _perch.transform.position
                                    : _owner.transform.position;

    internal static void Play(Player owner, List<Line> lines, bool local)
    {
        if (owner == null || lines == null || lines.Count == 0) return;
        if (Shown.TryGetValue(owner, out var old) && old != null)
            Object.Destroy(old.gameObject);

        var go = new GameObject("RavenWatch_Talk",
            typeof(RectTransform));
        go.transform.SetParent(RavenSpeech.Host.transform, false);
        var b = go.AddComponent<TalkBubble>();
        b.Build(owner, lines, local);
        Shown[owner] = b;
    }

    void Build(Player owner, List<Line> lines, bool local)
    {
        _owner = owner; _local = local; _lines = lines;
        _rt = (RectTransform)transform;
        // The panel is anchored at the canvas's lower-left with a bottom-centre pivot. Place can
        // then set its position in screen pixels, and the panel grows upward from that point.
        _rt.anchorMin = _rt.anchorMax = Vector2.zero;
        _rt.pivot = new Vector2(0.5f, 0f);
        _rt.sizeDelta = new Vector2(Width, _height);
        _cg = gameObject.AddComponent<CanvasGroup>();
        _cg.blocksRaycasts = false; _cg.interactable = false;
        // Starts invisible; Place eases the alpha up once the panel has a screen position.
        _cg.alpha = 0f;

        var shadow = Child(transform, "shadow");
        // The shadow reaches past the body by 14 on each side, 16 below and 8 above.
        Stretch(shadow, -14f, -16f, 14f, 8f);
        var sh = shadow.gameObject.AddComponent<Image>();
        sh.sprite = RavenSpeech.Glow();
        sh.color = new Color(0f, 0f, 0f, 0.55f);
        sh.raycastTarget = false;

        _body = Child(transform, "body");
        Stretch(_body, 0f, 0f, 0f, 0f);
        var bg = _body.gameObject.AddComponent<Image>();
        bg.sprite = RavenSpeech.Fill();
        bg.type = Image.Type.Sliced;
        bg.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
        bg.raycastTarget = false;

        _glows = Child(_body, "glows");
        Stretch(_glows, 0f, 0f, 0f, 0f);
        // Glows sit beneath the rows inside the body, so each row's tint band draws behind its
        // text.
        _rowsRt = Child(_body, "rows");
        Stretch(_rowsRt, 0f, 0f, 0f, 0f);

        // The frame is added after the body, so it draws over the rows.
        _frameRt = Child(transform, "frame");
        Stretch(_frameRt, 0f, 0f, 0f, 0f);
        var fr = _frameRt.gameObject.AddComponent<Image>();
        fr.sprite = RavenSpeech.Ring();
        fr.type = Image.Type.Sliced;
        fr.color = RavenSpeech.Edge;
        fr.raycastTarget = false;

        _next = 0;
        StartThinking();
    }

    static RectTransform Child(Transform parent, string name)
    {
        var g = new GameObject(name, typeof(RectTransform));
        g.transform.SetParent(parent, false);
        return (RectTransform)g.transform;
    }

    /// <summary>
    /// Stretches r across its parent with left, bottom, right and top insets; a negative right or
    /// top value pulls that edge inward.
    /// </summary>
    static void Stretch(RectTransform r, float l, float b, float rr, float t)
    {
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(l, b); r.offsetMax = new Vector2(rr, t);
    }

    // Round portrait of the speaking raven in its colour frame.
    static void Avatar(Transform parent, bool munin, float size, float x)
    {
        var frame = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
        var circle = Child(parent, "pic");
        circle.anchorMin = circle.anchorMax = new Vector2(0f, 0.5f);
        circle.pivot = new Vector2(0f, 0.5f);
        circle.anchoredPosition = new Vector2(x, 0f);
        circle.sizeDelta = new Vector2(size, size);
        var disc = circle.gameObject.AddComponent<Image>();
        disc.sprite = TalmeVikShoulders.Disc();
        disc.color = frame;
        disc.raycastTarget = false;

        var cut = Child(circle, "cut");
        // The inner disc is inset by 1.5, leaving a frame-coloured ring, and its Mask clips the
        // face to a circle.
        Stretch(cut, 1.5f, 1.5f, -1.5f, -1.5f);
        var cd = cut.gameObject.AddComponent<Image>();
        cd.sprite = TalmeVikShoulders.Disc();
        cd.color = new Color(0.03f, 0.035f, 0.045f, 1f);
        cd.raycastTarget = false;
        cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

        var face = Child(cut, "face");
        Stretch(face, 2f, 2f, -2f, -2f);
        // Munin's face is mirrored horizontally.
        face.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
        var img = face.gameObject.AddComponent<Image>();
        img.sprite = AbilityIcons.For(munin ? "munin" : "hugin", munin);
        img.preserveAspect = true;
        img.raycastTarget = false;
    }

    /// <summary>
    /// Adds a raven-tinted glow under the rows, plus a BandFill on the row so Update can set the
    /// band's vertical span.
    /// </summary>
    Image Glow(Row r, bool munin, float alpha)
    {
        var tint = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
        var gl = Child(_glows, "glow");
        Stretch(gl, 0f, 0f, 0f, 0f);
        var gi = gl.gameObject.AddComponent<Image>();
        gi.sprite = RavenSpeech.Fill();
        gi.type = Image.Type.Sliced;
        gi.color = new Color(tint.r, tint.g, tint.b, alpha);
        gi.raycastTarget = false;
        r.Band = gl.gameObject.AddComponent<BandFill>();
        return gi;
    }

    /// <summary>
    /// Tolerates null. Glows live under _glows rather than under the row, so both objects are
    /// destroyed separately.
    /// </summary>
    static void Drop(Row r)
    {
        if (r == null) return;
        if (r.Glow != null) Object.Destroy(r.Glow.gameObject);
        if (r.Rt != null) Object.Destroy(r.Rt.gameObject);
    }

    /// <summary>
    /// Creates an empty row pinned to the top-left of the rows area. Its content starts fully
    /// transparent, and Update fades it in.
    /// </summary>
    Row Band(bool munin, string name, float glow)
    {
        var r = new Row { Munin = munin, GlowA = glow };
        r.Rt = Child(_rowsRt, name);
        r.Rt.anchorMin = r.Rt.anchorMax = new Vector2(0f, 1f);
        r.Rt.pivot = new Vector2(0f, 1f);
        r.Glow = Glow(r, munin, glow);
        r.Content = Child(r.Rt, "content");
        r.Content.anchorMin = r.Content.anchorMax = new Vector2(0f, 0.5f);
        r.Content.pivot = new Vector2(0f, 0.5f);
        r.Content.anchoredPosition = Vector2.zero;
        r.Cg = r.Content.gameObject.AddComponent<CanvasGroup>();
        r.Cg.alpha = 0f;
        return r;
    }

    Row AddRow(bool munin, string text)
    {
        var r = Band(munin, "row", 0.34f);
        float textW = Width - PadL - Gap - Pic - PadR;

        var tr = Child(r.Content, "text");
        var tx = SpeechCard.NewText(tr.gameObject, RavenSpeech.Font(false));
        tx.fontSize = PadR;
        tx.richText = true;
        tx.textWrappingMode = TextWrappingModes.Normal;
        tx.raycastTarget = false;
        tx.alignment = TextAlignmentOptions.MidlineLeft;
        tx.color = new Color(0.9f, 0.91f, 0.93f, 1f);
        // Rich-text prefix showing the speaker's name in its raven colour; remote panels use the
        // owner's nicknames instead of the local names.
        string s = "<b><color=" + (munin ? "#FF6A55" : "#6EC1FF") + ">"
                 + ((_local || _owner == null) ? Plugin.RavenName(munin)
                                               : Nicks.Name(_owner, munin))
                 + ":</color></b> " + RavenSpeech.MarkNames(text);
        tx.text = s;
        // Measures the wrapped height at the fixed width. The row is at least 9 + 34 + 9 = 52
        // tall, or else the text height plus 18.
        float textH = tx.GetPreferredValues(s, textW, 0f).y;
        r.H = Mathf.Max(PadV + Pic + PadV, textH + PadR);
        r.Rt.sizeDelta = new Vector2(Width, r.H);
        r.Content.sizeDelta = new Vector2(Width, r.H);
        tr.anchorMin = tr.anchorMax = new Vector2(0f, 0.5f);
        tr.pivot = new Vector2(0f, 0.5f);
        tr.anchoredPosition = new Vector2(PadL + Pic + Gap, 0f);
        tr.sizeDelta = new Vector2(textW, textH);

        Avatar(r.Content, munin, Pic, PadL);
        _rows.Add(r);
        return r;
    }

    void StartThinking()
    {
        // Does nothing once every line has been spoken.
        if (_next >= _lines.Count) return;
        // Any previous indicator is removed first, so only one exists at a time.
        Drop(_typing);
        _typing = AddTyping(_lines[_next].Munin);
        _thinking = true;
        _at = Time.time + Think(_lines[_next].Text);
    }

    Row AddTyping(bool munin)
    {
        var r = Band(munin, "typing", 0.22f);
        r.Typing = true;
        // The first indicator is 22 + 18 = 40 tall; later ones are 22 + 12 = 34.
        r.H = PicSmall + (_rows.Count == 0 ? PadR : 12f);
        r.Rt.sizeDelta = new Vector2(Width, r.H);
        r.Content.sizeDelta = new Vector2(Width, r.H);
        // Centres the small avatar in the same column as the full-size one, at offset 11 + (34 −
        // 22) / 2 = 17.
        Avatar(r.Content, munin, PicSmall, PadL + (Pic - PicSmall) * 0.5f);

        var tint = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
        var dots = new Image[3];
        for (int i = 0; i < 3; i++)
        {
            var dr = Child(r.Content, "dot" + i);
            dr.anchorMin = dr.anchorMax = new Vector2(0f, 0.5f);
            dr.pivot = new Vector2(0.5f, 0.5f);
            // Three 6-unit dots sit at x = 60, 71 and 82.
            dr.anchoredPosition = new Vector2(60f + i * 11f, 0f);
            dr.sizeDelta = new Vector2(6f, 6f);
            dots[i] = dr.gameObject.AddComponent<Image>();
            dots[i].sprite = TalmeVikShoulders.Disc();
            dots[i].color = tint;
            dots[i].raycastTarget = false;
        }
        r.Dot0 = dots[0]; r.Dot1 = dots[1]; r.Dot2 = dots[2];
        return r;
    }

    void Say()
    {
        var l = _lines[_next];
        Drop(_typing); _typing = null;
        AddRow(l.Munin, l.Text);
        ToChat(l);
        _thinking = false;
        _next++;
        // The last line gets an extra 2-second hold before Update sets _ending.
        _at = Time.time + Pace(l.Text) + (_next >= _lines.Count ? 2f : 0f);
        // A perch animates its own birds. For a player, the shoulder model's animator is triggered
        // and the bird is kept awake for 4 seconds.
        if (_perch != null) { _perch.Speaking(l.Munin, Pace(l.Text)); return; }
        var model = Shoulder.ModelOf(_owner, l.Munin);
        var anim = model != null ? model.GetComponentInChildren<Animator>() : null;
        ShoulderLife.TalkOn(anim);
        var life = Shoulder.LifeOf(_owner, l.Munin);
        if (life != null) life.Wake(4f);
    }

    // Echoes the spoken line into the chat log for nearby players.
    void ToChat(Line l)
    {
        var chat = Chat.instance; var me = Player.m_localPlayer;
        if (chat == null || me == null || (_owner == null && _perch == null)) return;
        // Local player lines are always echoed; other players' lines and perch lines are echoed
        // only within 30 units.
        if (!_local || _perch != null)
            if (Vector3.Distance(me.transform.position, Where) > 30f) return;
        // Remote player conversations show that owner's nicknames and the owner's player name.
        bool dim = !_local && _perch == null && _owner != null;
        string tag = "<color=" + (l.Munin ? "#FF6A55" : "#6EC1FF") + ">"
                   + (dim ? Nicks.Name(_owner, l.Munin)
                          : Plugin.RavenName(l.Munin))
                   + "</color><color=#8A93A0> → "
                   + (dim ? Nicks.Name(_owner, !l.Munin)
                          : Plugin.RavenName(!l.Munin))
                   + (_perch != null ? " · на жердині"
                       : _local ? "" : " · " + _owner.GetPlayerName())
                   + "</color>";
        try
        {
            chat.AddString(tag, l.Text, Talker.Type.Normal, false);
            // Resets the chat's hide timer through Harmony's Traverse, so the chat window shows
            // the new line.
            Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
        }
        catch { /* чат — лише додаток */ }
    }

    void Update()
    {
        // When the owner or perch is gone, the panel is removed at once without fading.
        if (_owner == null && _perch == null) { Object.Destroy(gameObject); return; }

        // Only local and perch panels check whether both ravens are still present. If either is
        // missing, jumping _next to the end makes the panel fade out.
        if (!_ending && Time.time >= _lookAt &&
            (_local || _perch != null))
        {
            _lookAt = Time.time + 0.25f;
            bool gone = _perch != null
                ? (_perch.Bird(false) == null || _perch.Bird(true) == null)
                : (!Shoulder.Present(_owner, false) ||
                   !Shoulder.Present(_owner, true));
            if (gone) { _ending = true; _next = _lines.Count; }
        }

        // Phase order: thinking ends with Say, and a spoken line's pace ends with the next
        // StartThinking. After the final line and its hold, the panel starts ending.
        if (!_ending && Time.time >= _at)
        {
            if (_thinking) Say();
            else if (_next < _lines.Count) StartThinking();
            else _ending = true;
        }

        // Frame-rate independent easing factor; at 60 fps it is 1 − e^(−0.15), about 14% of the
        // remaining gap per frame.
        float k = 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime);
        int n = _rows.Count;
        float y = 0f; // Flow downward from the top of the box
        for (int i = 0; i < n; i++)
        {
            var r = _rows[i];
            int rank = n - 1 - i; // 0 = newest
            // The newest row has full size and alpha, the one before it 0.86 and 0.62, and all
            // older rows 0.8 and 0.45.
            float targetScale = rank == 0 ? 1f : rank == 1 ? OldScale : OlderScale;
            float targetAlpha = rank == 0 ? 1f : rank == 1 ? 0.62f : 0.45f;
            float targetGlow = rank == 0 ? 0.34f : 0.24f;
            r.Scale = Mathf.Lerp(r.Scale, targetScale, k);
            r.Alpha = Mathf.Lerp(r.Alpha, targetAlpha, k);
            r.GlowA = Mathf.Lerp(r.GlowA, targetGlow, k);

            // Rows stack downward from the top at their scaled heights, so shrinking old rows
            // pulls everything below them upward.
            float h = r.H * r.Scale;
            r.Rt.sizeDelta = new Vector2(Width, h);
            r.Rt.anchoredPosition = new Vector2(0f, y);
            r.Content.localScale = new Vector3(r.Scale, r.Scale, 1f);
            r.Cg.alpha = r.Alpha;
            var gc = r.Glow.color; gc.a = r.GlowA; r.Glow.color = gc;
            // The band gets the row's span measured downward from the panel top, with a fixed glow
            // width.
            r.Band.Set(-y, -y + h, GlowWidth);
            y -= h;
        }
        if (_typing != null)
        {
            _typing.Alpha = Mathf.Lerp(_typing.Alpha, 1f, k);
            _typing.Cg.alpha = _typing.Alpha;
            _typing.Rt.anchoredPosition = new Vector2(0f, y);
            _typing.Band.Set(-y, -y + _typing.H, GlowWidth);
            // Phase offsets of 0.9 at 6 rad/s make each dot lag the previous one by 0.15 s.
            float ph = Time.unscaledTime * 6f;
            Pulse(_typing.Dot0, ph);
            Pulse(_typing.Dot1, ph - 0.9f);
            Pulse(_typing.Dot2, ph - 1.8f);
            y -= _typing.H;
        }
        // y now equals minus the total stacked height, and the panel eases toward it with a floor
        // of 20.
        _height = Mathf.Lerp(_height, Mathf.Max(20f, -y), k);
        _rt.sizeDelta = new Vector2(Width, _height);

        Place(k);
    }

    static void Pulse(Image dot, float t)
    {
        if (dot == null) return;
        var c = dot.color;
        // Maps the sine from −1..1 onto an alpha of 0.35..1.
        c.a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t) * 0.5f + 0.5f);
        dot.color = c;
    }

    void Place(float k)
    {
        var cam = Utils.GetMainCamera();
        float diff = RavenSpeech.Host.Scale;
        // The panel is hidden while ending, when there is no camera, when a menu or the map is
        // open, or when the game is paused.
        float wantAlpha = _ending ? 0f : 1f;
        bool menu = InventoryGui.IsVisible() || Minimap.IsOpen() ||
                    Menu.IsVisible() || StoreGui.IsVisible() || Game.IsPaused();
        if (cam == null || menu) wantAlpha = 0f;
        else
        {
            var wp = Anchor;
            var sp = cam.WorldToScreenPoint(wp);
            bool onScreen = sp.z > 0f &&
                sp.x >= 0f && sp.x <= Screen.width &&
                sp.y >= 0f && sp.y <= Screen.height;
            // A point behind the camera always hides the panel. Remote panels also hide when
            // off-screen, while the local one is clamped to the screen edge.
            if (sp.z <= 0f || (!_local && !onScreen)) wantAlpha = 0f;
            else
            {
                float s = _local ? 1f : 0.85f;
                transform.localScale = new Vector3(s, s, 1f);
                // Half the on-screen width, including host scale and the 0.85 remote scale; it
                // keeps the panel 4 scaled pixels inside the screen.
                float half = Width * 0.5f * diff * s;
                float x = Mathf.Clamp(sp.x, half + 4f * diff,
                                      Screen.width - half - 4f * diff);
                // Because the pivot is at the bottom, the upper limit subtracts the scaled panel
                // height.
                float yy = Mathf.Clamp(sp.y, 4f * diff,
                                       Screen.height - _height * diff * s - 4f * diff);
                _rt.position = new Vector3(Mathf.Round(x), Mathf.Round(yy), 0f);
                if (!_local)
                {
                    var me = Player.m_localPlayer;
                    float d = Vector3.Distance(me != null
                                ? me.transform.position : cam.transform.position,
                                               Where);
                    // Remote panels fade with distance: full up to 19.5 units, half at 24.75, and
                    // gone at 30.
                    wantAlpha *= 1f - Mathf.InverseLerp(19.5f, 30f, d);
                }
            }
        }

        // Fading out uses a slower rate than fading in.
        _cg.alpha = Mathf.Lerp(_cg.alpha, wantAlpha,
                               _ending ? 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime) : k);
        // Once nearly invisible, the panel unregisters only if the map still points at it, since a
        // newer panel may have replaced it.
        if (_ending && _cg.alpha < 0.02f)
        {
            if (_perch != null)
            {
                if (ShownPerch.TryGetValue(_perch, out var cur) && cur == this)
                    ShownPerch.Remove(_perch);
            }
            else if (Shown.TryGetValue(_owner, out var cur) && cur == this)
                Shown.Remove(_owner);
            Object.Destroy(gameObject);
        }
    }

    void OnDestroy()
    {
        // Removes entries that point at this panel and entries whose perch was destroyed.
        if (_perch != null || ShownPerch.Count > 0)
        {
            List<PerchView> stale = null;
            foreach (var kv in ShownPerch)
                if (kv.Value == this || kv.Key == null)
                    (stale ?? (stale = new List<PerchView>())).Add(kv.Key);
            if (stale != null) foreach (var k in stale) ShownPerch.Remove(k);
        }
        // Player entries are swept here only when the owner is gone; Place handles normal removal.
        if (_owner == null && _perch == null)
        {
            var dead = new List<Player>();
            foreach (var kv in Shown)
                if (kv.Value == this || kv.Key == null) dead.Add(kv.Key);
            foreach (var p in dead) Shown.Remove(p);
        }
    }

    /// <summary>
    /// Per-row state; Scale, Alpha and GlowA hold the eased values that Update writes to the
    /// components.
    /// </summary>
    sealed class Row
    {
        public RectTransform Rt;
        public RectTransform Content;
        public CanvasGroup Cg;
        public Image Glow;
        public BandFill Band;
        public float H;
        public float Alpha;
        public float GlowA;
        public bool Munin;
        /// <summary>
        /// Typing rows carry the three dot images that Update pulses.
        /// </summary>
        public bool Typing;
        public Image Dot0;
        public Image Dot1;
        public Image Dot2;
        public float Scale = 1f;
    }

    /// <summary>
    /// One spoken line: which raven speaks, and its text.
    /// </summary>
    internal struct Line
    {
        public bool Munin;
        public string Text;
    }
}
