/*
 * Drives a rune workshop window: the host calls Body on each GUI pass to draw a three-column
 * layout, and Update runs each frame while the window is enabled. The left column lists what the
 * raven can wear, rebuilt by Refresh whenever the catalog stamp, the woven count or the library
 * toggle changes. Clicking an entry writes its wear id into one of three layer slots in _worn.
 * Update turns those slots into a wear code that dresses and renders the stage model. Building a
 * mix and editing an effect or look both mark changes dirty and publish them after a short delay
 * (0.15 s for the mix, 0.25 s for live edits), so dragging a slider does not rebuild the raven on
 * every GUI event. Opened and Closed toggle enabled, which also starts and stops Update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;


namespace WeldaVex
{
    // The rune workshop. Everything the raven can wear is one list — runes
    // (Фрея / Бальдр / Геймдаль) and mixes. Its middle is a live stage that wears
    // what the left panel selects; the right pane edits the selected effect and
    // builds, tunes and saves a mix.
    internal class RunePanel : MonoBehaviour
    {
        // ---- styles (built lazily inside OnGUI) ----------------------------------
        private GUIStyle _btn, _on, _row, _rowOn, _small, _head, _code;

        // ---- index (real mods + our mixes) ---------------------------------------
        private List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Cache key for the entry list: WearCatalog.Stamp * 101 plus the number of woven binds, so
        /// stamp 3 with 2 binds gives 305. The value -1 never matches a real key, so Opened uses it
        /// to force a rebuild on the next Refresh.
        /// </summary>
        private int _entriesAt = -1;              // catalog stamp + woven count
        /// <summary>
        /// The _showOther value at the last rebuild, so toggling the library section rebuilds the
        /// list even when the stamp has not moved.
        /// </summary>
        private bool _entriesOther;

        // ---- wearing -------------------------------------------------------------
        private readonly string[] _worn = { "", "", "" };   // by WearKind
        /// <summary>
        /// The selected entry, compared by reference. Refresh replaces every Entry object, so it
        /// re-finds the selection by category and id after each rebuild.
        /// </summary>
        private Entry _sel;
        /// <summary>
        /// The mix under construction: Of holds up to three source ids, and Weight is meant to run
        /// parallel to it. The stage only wears this mix through a copy made by PushMix.
        /// </summary>
        private MixDef _mix = new MixDef();
        /// <summary>
        /// Set by MixChanged. Update pushes the draft once 0.15 s have passed since _mixAt, and
        /// ToShoulder pushes it at once if it is still pending.
        /// </summary>
        private bool _mixDirty;
        /// <summary>
        /// Unscaled time of the last mix change, used so the delay also works while the game is
        /// paused.
        /// </summary>
        private float _mixAt;
        /// <summary>
        /// One status line, shown under the stage. Most actions overwrite it and nothing clears it,
        /// so it keeps the last message.
        /// </summary>
        private string _note = "";

        // ---- editing (own-file aura/trail or mix) --------------------------------
        private bool _showOther;
        /// <summary>
        /// The edited object's Code() taken at BeginEdit, SaveEdit, DropEdit or ResetToMod.
        /// EdChanged compares the current Code() against it to decide whether there are unsaved
        /// changes.
        /// </summary>
        private string _edSaved = "";
        /// <summary>
        /// The first click on the delete button only arms this flag. The second click deletes.
        /// Toggle resets it so the arming does not carry over to another entry.
        /// </summary>
        private bool _confirmDelete;
        private Vector2 _leftScroll, _rightScroll;
        /// <summary>
        /// Zone index edited in LookEditor. It starts at 1 because the zone lists skip index 0.
        /// </summary>
        private int _zone = 1;
        private string _baseSearch = "";
        /// <summary>
        /// Starts as null so it differs from the empty search, which makes the first BasePicker
        /// pass fill _bases.
        /// </summary>
        private string _baseSearchWas;
        private Vector2 _baseScroll;
        private bool _basePick;
        /// <summary>
        /// Bases from FxLib that match the current search words. It is rebuilt only when the search
        /// text changes.
        /// </summary>
        private readonly List<FxLib.Base> _bases = new List<FxLib.Base>();
        /// <summary>
        /// Per-key HSV cache for ColorEdit. Keeping the slider position lets hue survive at zero
        /// saturation or brightness, where converting back from RGB would lose it.
        /// </summary>
        private readonly Dictionary<string, Vector3> _hsv = new Dictionary<string, Vector3>();
        /// <summary>
        /// Hex text a user is part-way through typing, per ColorEdit key. It is dropped whenever
        /// the color changes another way, so the field then shows the real value again.
        /// </summary>
        private readonly Dictionary<string, string> _hex = new Dictionary<string, string>();

        // ---- live edit (the working copy) ----------------------------------------
        // The entry being edited (the right pane's subject): selecting another
        // entry while the open one is unsaved asks first (Зберегти / Кинути /
        // Лишитись). Live swaps are rate-limited; SaveEdit writes the file.
        private RavenFxDef _edFx;                 // aura or trail being edited
        /// <summary>
        /// Working copy of a look, edited in place by LookEditor. At most one of _edFx and _edLook
        /// is set at a time.
        /// </summary>
        private Look _edLook;                     // color being edited
        /// <summary>
        /// The entry clicked while an edit was unsaved. Details shows the save / drop / stay prompt
        /// until this is cleared.
        /// </summary>
        private Entry _pendingSel;                // select once the unsaved edit is resolved
        /// <summary>
        /// Marks a live preview as pending. Update calls PushLive once 0.25 s have passed since
        /// _liveAt.
        /// </summary>
        private bool _liveDirty;
        private float _liveAt;

        /// <summary>
        /// Category indices 0–5. Indices 0–2 match the WearKind values Freya, Baldr and Heimdall,
        /// because Refresh casts the loop index to WearKind. Index 3 holds woven binds, 4 saved
        /// mixes and 5 library items that are not runes. The CatNames, CatLetters, CatTips and
        /// CatColors arrays all run in parallel by this index.
        /// </summary>
        private static readonly string[] CatNames = { "Фрея", "Бальдр", "Геймдаль", "В'язі", "Мої мікси", "Не руни" };
        /// <summary>
        /// Letters that prefix entry codes, numbered per category: the third Baldr entry becomes
        /// "Б3".
        /// </summary>
        private static readonly string[] CatLetters = { "Ф", "Б", "Г", "В", "М", "Н" };
        private static readonly string[] CatTips = { "колір пір'я, очі, полиск",
            "сяйво навколо ворона — завжди на ньому",
            "слід у повітрі — коли летить",
            "сплетені тобою на Воронячому дереві",
            "збережені тут мікси",
            "ефекти й вигляди бібліотеки, яких руни не дають (лише показати й міксувати)" };
        /// <summary>
        /// Hex colors without the leading #, inserted into rich-text color tags. Middle also uses
        /// indices 0–2 to color the three layer names.
        /// </summary>
        private static readonly string[] CatColors = { "FF9AC8", "FFC860", "8EC9FF", "C8A0FF", "9AE6A0", "A0A0A0" };
        /// <summary>
        /// Indexed by WearKind, not by category, so all three entries stay valid for entries in
        /// categories 3–5.
        /// </summary>
        private static readonly string[] LayerTips = { "Фрея — колір пір'я", "Бальдр — сяйво (аура)", "Геймдаль — слід у польоті" };

        /// <summary>
        /// The fixed palette shown as clickable squares at the top of every ColorEdit.
        /// </summary>
        private static readonly Color[] Swatches = {
            // darks
            new Color(0.03f, 0.03f, 0.035f), new Color(0.12f, 0.12f, 0.13f), new Color(0.35f, 0.35f, 0.37f), new Color(0.72f, 0.74f, 0.78f), new Color(0.96f, 0.96f, 0.94f),
            // browns
            new Color(0.85f, 0.78f, 0.62f), new Color(0.95f, 0.75f, 0.25f), new Color(0.72f, 0.42f, 0.2f), new Color(0.5f, 0.22f, 0.1f),
            // warm
            new Color(0.7f, 0.08f, 0.12f), new Color(0.35f, 0.02f, 0.04f), new Color(0.35f, 0.15f, 0.55f),
            // cool
            new Color(0.08f, 0.1f, 0.3f), new Color(0.35f, 0.6f, 0.95f), new Color(0.15f, 0.5f, 0.5f), new Color(0.25f, 0.4f, 0.15f),
        };

        // ---- window lifecycle ----------------------------------------------------

        internal void Opened() { enabled = true; _entriesAt = -1; }

        /// <summary>
        /// Discards the live preview and the editing state only when the edit is unsaved. An edit
        /// that is unchanged or saved stays open for the next time the window opens.
        /// </summary>
        internal void Closed()
        {
            // Stops Update, so the stage is no longer dressed or rendered while the window is
            // closed.
            enabled = false;
            if (EdChanged) { FxLib.Live = null; RavenLooks.Live = null; _liveDirty = false; _edFx = null; _edLook = null; _sel = null; _pendingSel = null; }
            // The stage is also closed from OnDestroy, so it does not outlive this component.
            LookStage.Close();
        }

        private void OnDestroy()
        {
            LookStage.Close();
        }

        private void Update()
        {
            // Does nothing until the stage reports ready for the currently chosen raven. Pending
            // mix and live changes wait until then.
            if (!LookStage.Ready(LookStage.Munin)) return;
            // Debounce: the draft mix is pushed only once 0.15 s have passed without a new change.
            if (_mixDirty && Time.unscaledTime - _mixAt > 0.15f) PushMix();
            // Same debounce for live effect and look edits, with a 0.25 s delay.
            if (_liveDirty && Time.unscaledTime - _liveAt > 0.25f) PushLive();
            // Dress the stage model with the three worn layers and render it.
            GameObject model = LookStage.Model;
            // The stage model gets a WearState component once, marked with Stage = true. Later
            // frames find the existing one.
            WearState state = model.GetComponent<WearState>();
            if (state == null)
            {
                state = model.AddComponent<WearState>();
                state.Stage = true;
            }
            // The model is redressed every frame from the current slots, so any change to _worn
            // shows on the next frame.
            RavenWear.Dress(model, LookStage.Munin, StageCode());
            LookStage.Render();
        }

        /// <summary>
        /// Packs the three slots into a Wear and returns its code. Slot k is cast to WearKind,
        /// which relies on Freya, Baldr and Heimdall being 0, 1 and 2.
        /// </summary>
        private string StageCode()
        {
            Wear w = new Wear();
            for (int k = 0; k < 3; k++) w[(WearKind)k] = _worn[k];
            return w.Code();
        }

        /// <summary>
        /// Publishes the mix to the stage only once it has two or more sources. It copies _mix into
        /// FxMix.Draft, so later edits do not reach the stage until the next push. It then wears
        /// "mx_draft" in the slot of the mix's kind.
        /// </summary>
        private void PushMix()
        {
            _mixDirty = false;
            int ks = (int)_mix.Kind;
            if (_mix.Of.Count >= 2)
            {
                FxMix.Draft = _mix.Copy();
                // Only the slot for the mix's own kind is set. If the kind changed, ClearDraftWear
                // in AddToMix has already emptied the old slot.
                _worn[ks] = "mx_draft";
                // A Heimdall mix traces the air — the stage shows its trail at once.
                if (_mix.Kind == WearKind.Heimdall && LookStage.Pose == 0) LookStage.Pose = 2;
            }
            else
            {
                // With fewer than two sources nothing is left to show, so the published draft is
                // withdrawn.
                FxMix.Draft = null;
                // Drop the draft from every worn slot.
                for (int k = 0; k < _worn.Length; k++) if (_worn[k] == "mx_draft") _worn[k] = "";
            }
        }

        /// <summary>
        /// Only records the change and its time. The actual push happens in Update.
        /// </summary>
        private void MixChanged() { _mixDirty = true; _mixAt = Time.unscaledTime; }

        // ---- the index -----------------------------------------------------------

        private void Refresh()
        {
            // Builds the list in category order 0 to 5. Left relies on this order to print one
            // header per category.
            Player pl = Player.m_localPlayer;
            // Without a local player there are no woven binds, so category 3 stays empty.
            List<string> woven = pl != null ? RuneBook.Of(pl).Binds : new List<string>();
            // Example: stamp 3 with 2 woven binds gives 305. Adding a bind gives 306, which
            // triggers a rebuild.
            int at = WearCatalog.Stamp * 101 + woven.Count;
            // Nothing changed since the last build, so the existing Entry objects and the
            // selection are kept.
            if (_entriesAt == at && _entriesOther == _showOther) return;
            _entriesAt = at; _entriesOther = _showOther;

            // Remembers the selection as "category|id", because the Entry objects it points to are
            // about to be replaced.
            string prev = _sel != null ? _sel.Cat + "|" + _sel.Id : "";
            _entries = new List<Entry>();

            // The three rune layers from the catalog.
            for (int k = 0; k < 3; k++)
                foreach (WearDef d in WearCatalog.Of((WearKind)k))
                    Add(k, d.Kind, d.Id, d.Name, d.Desc, d.Id, d.Id, d.Fx, d.Look, null);

            // Woven entries get an empty source id, so they cannot be added to a mix. The + button
            // is hidden for them.
            foreach (string id in woven)                           // the raven's own weave
            {
                WearDef d = WearCatalog.Woven(id);
                // Ids that WearCatalog.Woven cannot resolve are skipped without a row.
                if (d != null) Add(3, d.Kind, d.Id, d.Name, d.Desc, d.Id, "", null, d.Look, d.Mix);
            }
            // Saved mixes only. Temporary mixes, such as the solo ones used for library items, are
            // left out.
            foreach (WearDef m in WearCatalog.Mixes())             // our mixes
                if (!FxMix.IsTemp(m.Id)) Add(4, m.Kind, m.Id, m.Name, m.Desc, m.Id, "", null, m.Look, m.Mix);

            // Everything the library offers that is not one of the three runes.
            // These are worn alone through a temporary solo mix, or built into a mix.
            if (_showOther)
            {
                // Library looks not marked "rune" all share the wear id "mx_solo_f". IsOn tells
                // them apart through the contents of that solo mix.
                foreach (Look l in RavenLooks.AllLooks())
                    if (l.For != "rune") Add(5, WearKind.Freya, l.Id, l.Name, l.Desc, "mx_solo_f", l.Id, null, l, null);
                foreach (RavenFxDef d in FxLib.All())
                    if (!d.Rune)
                    {
                        // A library effect goes to the trail layer if it is a trail, and to the
                        // aura layer otherwise.
                        WearKind kind = d.Trail ? WearKind.Heimdall : WearKind.Baldr;
                        // Each kind has its own solo wear id, "mx_solo_" plus the kind's id, so
                        // one aura and one trail from the library can be worn at the same time.
                        Add(5, kind, d.Id, d.Name, d.Desc, "mx_solo_" + WearCatalog.KindIds[(int)kind], d.Id, d, null, null);
                    }
            }

            // Restores the selection by category and id. If two entries share both, the last one
            // wins.
            _sel = null;
            foreach (Entry e in _entries)
                if (e.Cat + "|" + e.Id == prev) _sel = e;
            // Fallback when the category changed: the first entry with the same id that is not a
            // mix is selected.
            if (_sel == null && prev.Length > 0)                   // same id moved lists (e.g. built-in → mine)
            {
                string pid = prev.Substring(prev.IndexOf('|') + 1);
                foreach (Entry e in _entries) if (e.Id == pid && e.Mix == null) { _sel = e; break; }
            }
        }

        /// <summary>
        /// Numbers entries within their category by counting the ones already added. If there are
        /// two Freya entries, the next one gets "Ф3". A null description is stored as "".
        /// </summary>
        private void Add(int cat, WearKind kind, string id, string name, string desc,
            string wearId, string sourceId, RavenFxDef fx, Look look, MixDef mix)
        {
            int n = 1;
            foreach (Entry e in _entries) if (e.Cat == cat) n++;
            _entries.Add(new Entry { Code = CatLetters[cat] + n, Cat = cat, Kind = kind, Id = id, Name = name,
                Desc = desc ?? "", WearId = wearId, SourceId = sourceId, Fx = fx, Look = look, Mix = mix });
        }

        private bool IsOn(Entry e)
        {
            // The entry's layer slot must hold its wear id. For categories 0–4, that alone
            // decides.
            if (_worn[(int)e.Kind] != e.WearId) return false;
            if (e.Cat != 5) return true;
            // A library effect counts as worn only while its solo mix holds it alone.
            MixDef d = FxMix.GetTemp(e.WearId);
            // All library looks share "mx_solo_f", so only the one whose id is the single source
            // of that solo mix counts as worn. Example: if the mix holds ["x"], only entry x shows
            // ●.
            return d != null && d.Of.Count == 1 && d.Of[0] == e.SourceId;
        }

        private void Toggle(Entry e)
        {
            // Clicking a different entry first selects it and opens it for editing. If the open
            // edit is unsaved, the click is parked in _pendingSel and nothing is worn until the
            // prompt is answered.
            if (!ReferenceEquals(_sel, e)) { if (EdChanged) { _pendingSel = e; return; } _sel = e; BeginEdit(e); }
            _confirmDelete = false;
            int k = (int)e.Kind;
            // Clicking an entry that is already worn takes it off. The solo mix it used is left as
            // it was.
            if (IsOn(e)) { _worn[k] = ""; _note = e.Code + " знято."; return; }
            // A library effect is worn through a temporary solo mix that shows that
            // effect ALONE — never mixed with the runes, and never saved.
            if (e.Cat == 5)
            {
                // The solo mix holds this one source with weight 1, replacing whatever library
                // item the same solo id showed before.
                MixDef m = new MixDef { Name = e.Name, Kind = e.Kind };
                m.Of.Add(e.SourceId); m.Weight.Add(1f);
                FxMix.SetTemp(e.WearId, m);
            }
            _worn[k] = e.WearId;
            // A trail is only visible in the air, so the sitting pose (0) switches to circling
            // (2). A pose the user chose for flight is kept.
            if (e.Kind == WearKind.Heimdall && LookStage.Pose == 0) LookStage.Pose = 2;
            _note = e.Code + " «" + e.Name + "» на вороні (" + LayerTips[k] + ").";
        }

        // ---- the mix -------------------------------------------------------------

        private Entry BySource(string id)
        {
            // Prefer a rune reading over a library entry of the same id.
            foreach (Entry e in _entries) if (e.SourceId == id && e.Cat != 5) return e;
            // Fallback when no rune or mix entry has this source id: a library entry. Returns null
            // if none matches.
            foreach (Entry e in _entries) if (e.SourceId == id) return e;
            return null;
        }

        /// <summary>
        /// Finds the entry that explains what slot k holds, for the "now on the raven" rows.
        /// </summary>
        private Entry ByWear(int k)
        {
            string id = _worn[k];
            if (id.Length == 0) return null;
            // The draft has no entry. Middle describes it from _mix instead.
            if (id == "mx_draft") return null;                     // the open draft
            if (id.StartsWith("mx_solo_", StringComparison.Ordinal))
            {
                // A solo slot is resolved through the single source of its temporary mix.
                MixDef d = FxMix.GetTemp(id);                      // a temporary solo mix for a library effect
                return d != null && d.Of.Count > 0 ? BySource(d.Of[0]) : null;
            }
            // The kind must match as well, so an id that exists as both an aura and a trail is
            // resolved for the right layer.
            foreach (Entry e in _entries) if (e.WearId == id && (int)e.Kind == k) return e;
            return null;
        }

        /// <summary>
        /// Adds the entry's source to the mix or explains why it cannot. The mix kind follows the
        /// first source added.
        /// </summary>
        private void AddToMix(Entry e)
        {
            // Woven and mix entries have no source id, so they cannot join.
            if (e.SourceId.Length == 0) return;
            // Colors (Freya) and effects (aura or trail) never share a mix. Auras and trails can
            // share one.
            bool lk = e.Kind == WearKind.Freya;
            bool lm = _mix.Kind == WearKind.Freya;
            // An empty mix, or a change between the color and effect families, starts a new mix of
            // this entry's kind. Mode, Harmony and Name carry over.
            if (_mix.Of.Count == 0 || lk != lm)
            {
                if (_mix.Of.Count > 0) _note = "Мікс почато наново: колір не міксується з ефектами.";
                MixDef n = new MixDef { Kind = e.Kind, Mode = _mix.Mode, Harmony = _mix.Harmony, Name = _mix.Name };
                // The previous draft is taken off the raven before the mix it came from is
                // replaced.
                ClearDraftWear();
                _mix = n;
            }
            else if (_mix.Kind != e.Kind)
                _note = e.Code + " — " + (e.Kind == WearKind.Baldr ? "аура" : "слід") + ", у міксі стане " +
                    (_mix.Kind == WearKind.Baldr ? "аурою" : "слідом") + ".";
            // Duplicates are refused, so each source appears in Of at most once.
            if (_mix.Of.Contains(e.SourceId)) { _note = e.Code + " уже в міксі."; return; }
            // At most three sources are allowed. The editor labels them A, B and C.
            if (_mix.Of.Count >= 3) { _note = "У міксі вже " + 3 + " — прибери один (×)."; return; }
            _mix.Of.Add(e.SourceId);
            _mix.Weight.Add(1f);
            // A single source does not show yet. PushMix needs two.
            if (_mix.Of.Count < 2) _note = e.Code + " у міксі. Додай ще один (+) — і мікс одразу буде на вороні.";
            MixChanged();
        }

        /// <summary>
        /// The +/✓ button action: adds the source if it is missing, otherwise removes it and its
        /// weight.
        /// </summary>
        private void MixTick(Entry e)
        {
            int i = _mix.Of.IndexOf(e.SourceId);
            if (i < 0) { AddToMix(e); return; }
            _mix.Of.RemoveAt(i);
            // Guards against a weight list shorter than Of, which MixEditor tolerates through
            // W(k).
            if (i < _mix.Weight.Count) _mix.Weight.RemoveAt(i);
            _note = e.Code + " прибрано з міксу.";
            MixChanged();
        }

        /// <summary>
        /// Empties every slot that wears the draft. FxMix.Draft itself is left alone.
        /// </summary>
        private void ClearDraftWear()
        {
            for (int k = 0; k < _worn.Length; k++) if (_worn[k] == "mx_draft") _worn[k] = "";
        }

        // ---- panel ---------------------------------------------------------------

        internal void Body(float height)
        {
            // GUI.skin is only usable inside OnGUI, so the styles are built on the first Body
            // call, not at startup.
            if (_btn == null)
            {
                _btn = new GUIStyle(GUI.skin.button) { richText = true };
                _on = new GUIStyle(_btn) { fontStyle = FontStyle.Bold };
                _on.normal.textColor = new Color(1f, 0.83f, 0.3f);
                _row = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, richText = true, fontSize = 12, wordWrap = false, clipping = TextClipping.Clip };
                _rowOn = new GUIStyle(_row) { fontStyle = FontStyle.Bold };
                _rowOn.normal.textColor = new Color(1f, 0.83f, 0.3f);
                _small = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = true, wordWrap = true };
                _head = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, richText = true };
                _head.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _code = new GUIStyle(GUI.skin.textArea) { fontSize = 11, wordWrap = true };
            }

            // The list and the stage both need a player in a world.
            if (Player.m_localPlayer == null) { GUILayout.Label("Зайди у світ."); return; }
            // Runs on every GUI pass, but only rebuilds when the stamp key or the library toggle
            // has changed.
            Refresh();

            // Left, Middle and Right sit side by side at the given height. Right takes whatever
            // width is left after 330 + 470.
            GUILayout.BeginHorizontal(GUILayout.Height(height));
            Left(height);
            Middle();
            Right(height);
            GUILayout.EndHorizontal();
        }

        private void Left(float height)
        {
            GUILayout.BeginVertical(GUILayout.Width(330f));
            GUILayout.Label("<color=#9A9A9A>Клік — вдягти на ворона й правити праворуч (ще клік — зняти). «+» / «✓» — у мікс / з міксу. Називай мені ефект кодом: Г3, Б5…</color>", _small);
            // 70 px of the height is kept for the help line and the buttons under the list.
            _leftScroll = GUILayout.BeginScrollView(_leftScroll, GUILayout.Height(height - 70f));
            int cat = -1;
            foreach (Entry e in _entries)
            {
                // A header is printed whenever the category changes, which gives one header per
                // category because Refresh adds entries grouped by category.
                if (e.Cat != cat)
                {
                    cat = e.Cat;
                    // No extra gap above the first header, which always belongs to category 0 when
                    // that category has entries.
                    GUILayout.Space(cat == 0 ? 0f : 8f);
                    GUILayout.Label("<color=#" + CatColors[cat] + ">" + CatNames[cat] + "</color>  <color=#9A9A9A>— " + CatTips[cat] + "</color>", _head);
                }
                bool on = IsOn(e);
                GUILayout.BeginHorizontal();
                // Categories 0–2 are layers themselves. From category 3 on, the layer is not
                // implied, so it is shown in brackets.
                string kind = e.Cat >= 3 ? " <color=#9A9A9A>[" + WearCatalog.KindNames[(int)e.Kind] + "]</color>" : "";
                string label = "<b><color=#" + CatColors[e.Cat] + ">" + e.Code + "</color></b>  " + e.Name + kind + "  <color=#7A7A7A>" + e.Id + "</color>";
                // The bold gold style marks both worn entries and the selected one. Only worn
                // entries get the ● mark.
                if (GUILayout.Button((on ? "● " : "") + label, on ? _rowOn : ReferenceEquals(_sel, e) ? _rowOn : _row,
                    GUILayout.Width(e.SourceId.Length > 0 ? 270f : 300f))) Toggle(e);
                if (e.SourceId.Length > 0)
                {
                    bool inMix = _mix.Of.Contains(e.SourceId);
                    if (GUILayout.Button(inMix ? "✓" : "+", inMix ? _on : _btn, GUILayout.Width(26f))) MixTick(e);
                }
                GUILayout.EndHorizontal();
            }
            // Shown when the catalog and all other sources are empty.
            if (_entries.Count == 0) GUILayout.Label("Каталог порожній.", _small);
            GUILayout.EndScrollView();
            if (GUILayout.Button(_showOther ? "Сховати «Не руни»" : "Показати й «Не руни» (уся бібліотека)",
                _showOther ? _on : _btn)) _showOther = !_showOther;
            // The panel still lists and edits entries when files are not read. It only warns that
            // file-based mixes and effects will not load.
            if (!RavenLooks.FromFiles)
                GUILayout.Label("<color=#FF9A7A>Файли (мікси, свої ефекти) читаються лише з «Outfits all for tuning» = true.</color>", _small);
            GUILayout.EndVertical();
        }

        // ---- middle: the stage, and the worn work --------------------------------

        private void Middle()
        {
            GUILayout.BeginVertical(GUILayout.Width(470f));
            // The stage takes a fixed 470 × 470 square. Its texture is scaled to fit inside.
            Rect stage = GUILayoutUtility.GetRect(470f, 470f, GUILayout.Width(470f), GUILayout.Height(470f));
            if (LookStage.Texture != null) GUI.DrawTexture(stage, LookStage.Texture, ScaleMode.ScaleToFit, false);
            else GUI.Label(stage, "Сцена не готова: " + LookStage.Problem);
            Event evt = Event.current;
            // Drag turns, wheel zooms.
            if (evt.type == EventType.MouseDrag && stage.Contains(evt.mousePosition))
            {
                LookStage.Yaw += evt.delta.x * 0.6f;
                LookStage.Pitch = Mathf.Clamp(LookStage.Pitch + evt.delta.y * 0.4f, -85f, 85f);
                LookStage.Spin = false;
                evt.Use();
            }
            if (evt.type == EventType.ScrollWheel && stage.Contains(evt.mousePosition))
            {
                // Wheel zoom: a wheel delta of 3 lowers Zoom by 0.15, held between 0.5 and 6.
                LookStage.Zoom = Mathf.Clamp(LookStage.Zoom - evt.delta.y * 0.05f, 0.5f, 6f);
                evt.Use();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Хугін", !LookStage.Munin ? _on : _btn)) LookStage.Munin = false;
            if (GUILayout.Button("Мунін", LookStage.Munin ? _on : _btn)) LookStage.Munin = true;
            GUILayout.Space(8f);
            // Poses 0, 1 and 2 are sitting, flying and circling. Toggle, PushMix and SwitchKind
            // move a sitting stage to 2 when a trail is worn.
            if (GUILayout.Button("Сидить", LookStage.Pose == 0 ? _on : _btn)) LookStage.Pose = 0;
            if (GUILayout.Button("Летить", LookStage.Pose == 1 ? _on : _btn)) LookStage.Pose = 1;
            if (GUILayout.Button("Кружляє", LookStage.Pose == 2 ? _on : _btn)) LookStage.Pose = 2;
            GUILayout.EndHorizontal();
            // Named angles: from the front, from the side, from behind, from above.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Спереду")) { LookStage.Yaw = 0f; LookStage.Pitch = 5f; LookStage.Spin = false; }
            if (GUILayout.Button("Збоку")) { LookStage.Yaw = 90f; LookStage.Pitch = 5f; LookStage.Spin = false; }
            if (GUILayout.Button("Ззаду")) { LookStage.Yaw = 180f; LookStage.Pitch = 5f; LookStage.Spin = false; }
            // The view from above keeps the current yaw and only tilts to 80°.
            if (GUILayout.Button("Згори")) { LookStage.Pitch = 80f; LookStage.Spin = false; }
            if (GUILayout.Button(LookStage.Spin ? "Обертати ✓" : "Обертати", LookStage.Spin ? _on : _btn)) LookStage.Spin = !LookStage.Spin;
            if (GUILayout.Button(LookStage.Studio ? "Світло: студія" : "Світло: як у світі")) LookStage.Studio = !LookStage.Studio;
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.Label("Зараз на вороні", _head);
            // One row per layer, in WearKind order, colored like categories 0–2.
            for (int k = 0; k < 3; k++)
            {
                GUILayout.BeginHorizontal();
                string name = "<color=#" + CatColors[k] + ">" + WearCatalog.KindNames[k] + "</color>";
                GUILayout.Label(name, _small, GUILayout.Width(70f));
                string code = _worn[k];
                string info;
                if (code.Length == 0) info = "<color=#7A7A7A>нічого</color>";
                else if (code == "mx_draft") info = "<b>мікс</b> «" + FxMix.ModeName(_mix) + "»: " + MixSources();
                else                                                 // a catalog entry
                {
                    // A slot id that matches no entry is shown raw and flagged as missing from the
                    // catalog.
                    Entry w = ByWear(k);
                    info = w != null ? "<b>" + w.Code + "</b> " + w.Name + "  <color=#7A7A7A>" + w.Id + "</color>"
                        : code + " <color=#FF9A7A>(нема в каталозі)</color>";
                }
                GUILayout.Label(info, _small);
                // Only empties the slot. A temporary or draft mix behind it stays defined.
                if (code.Length > 0 && GUILayout.Button("×", GUILayout.Width(24f))) _worn[k] = "";
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зняти все")) { for (int k = 0; k < _worn.Length; k++) _worn[k] = ""; }
            // Both buttons copy the stage's three slots onto the raven actually worn. The returned
            // text becomes the status line.
            if (GUILayout.Button("На мого Хугіна")) _note = ToShoulder(false);
            if (GUILayout.Button("На мого Муніна")) _note = ToShoulder(true);
            GUILayout.EndHorizontal();
            if (_note.Length > 0) GUILayout.Label(_note, _small);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Lists the mix sources by entry code, or by raw id where no entry has that source, joined
        /// with " + ".
        /// </summary>
        private string MixSources()
        {
            List<string> parts = new List<string>();
            for (int k = 0; k < _mix.Of.Count; k++)
            {
                Entry e = BySource(_mix.Of[k]);
                parts.Add(e != null ? e.Code : _mix.Of[k]);
            }
            return string.Join(" + ", parts.ToArray());
        }

        // Send what the stage wears to the raven on the shoulder: set each layer on
        // its item, publish, and redress the shoulder model at once.
        private string ToShoulder(bool munin)
        {
            // Writes the stage's three slots onto the worn raven item, then publishes and
            // redresses, in that order.
            Player pl = Player.m_localPlayer;
            ItemDrop.ItemData src = Trust.Worn(munin);
            // Stops with a message when there is no local player or the chosen raven is not on the
            // shoulder.
            if (pl == null || src == null) return Plugin.RavenName(munin) + " не на плечі.";
            // A change still waiting in the debounce is pushed first, so the shoulder gets the
            // current draft and not the last one published.
            if (_mixDirty) PushMix();
            // Every layer is written, empty ones included, so layers cleared on the stage are also
            // cleared on the item.
            for (int k = 0; k < 3; k++) RavenWear.Set(src, (WearKind)k, _worn[k]);
            ItemDrop.ItemData a, b;
            // Both worn raven items are published together.
            RavenItem.Worn(pl, out a, out b);
            RavenWear.Publish(pl, a, b);
            // The shoulder model is redressed from the item's code, not from the stage code, so it
            // shows what was actually stored.
            RavenWear.Dress(Shoulder.LocalModel(munin), munin, RavenWear.Code(src));

            bool temp = false;
            // Warns when any slot holds a temporary mix, such as the draft or a solo library item,
            // since IsTemp reports those as temporary.
            foreach (string w in _worn) temp |= FxMix.IsTemp(w);
            return Plugin.RavenName(munin) + " на плечі вдягнув те саме." +
                (temp ? " (Незбережений мікс / «Не руна» — лише до перезапуску й лише в тебе.)" : "") +
                (Outfits.Tuning ? "" : " Без «Outfits all for tuning» ворон носить лише руни, які в тебе є.");
        }

        // ---- right: details and the mix editor -----------------------------------

        private void Right(float height)
        {
            // Details and the mix editor share one scroll view, 10 px shorter than the columns.
            GUILayout.BeginVertical();
            _rightScroll = GUILayout.BeginScrollView(_rightScroll, GUILayout.Height(height - 10f));
            Details();
            GUILayout.Space(12f);
            MixEditor();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private void Details()
        {
            // The unsaved-edit prompt appears above the details while a click is parked in
            // _pendingSel.
            if (_pendingSel != null)
            {
                GUILayout.Label("<color=#FFB060>Не збережено зміни в «" + EdName() + "».</color>", _small);
                GUILayout.BeginHorizontal();
                // After saving, EdChanged is false, so re-running Toggle on the parked entry goes
                // through instead of parking it again.
                if (GUILayout.Button("Зберегти")) { SaveEdit(); Entry s = _pendingSel; _pendingSel = null; Toggle(s); }
                // Dropping reverts the copy to the library version, which also makes EdChanged
                // false before the parked click is replayed.
                if (GUILayout.Button("Кинути")) { DropEdit(); Entry s = _pendingSel; _pendingSel = null; Toggle(s); }
                // Staying forgets the parked click. The current edit and selection are kept.
                if (GUILayout.Button("Лишитись")) _pendingSel = null;
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
            }
            // A pane with nothing selected and nothing being edited only shows a hint.
            if (_sel == null && _edFx == null && _edLook == null)
            {
                GUILayout.Label("Клікни ефект ліворуч — тут він відкриється для правки.", _small);
                return;
            }
            Entry e = _sel;
            if (e != null)
            {
                GUILayout.Label("<color=#" + CatColors[e.Cat] + ">" + e.Code + "</color>  " + e.Name, _head);
                GUILayout.Label("<color=#9A9A9A>" + CatNames[e.Cat] + (e.Cat >= 3 ? " · шар " + WearCatalog.KindNames[(int)e.Kind] : "") + " · " + LayerTips[(int)e.Kind] + " · id</color> " + e.Id, _small);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(IsOn(e) ? "Зняти з ворона" : "Вдягти на ворона", IsOn(e) ? _on : _btn)) Toggle(e);
                if (e.SourceId.Length > 0)
                {
                    bool inMix = _mix.Of.Contains(e.SourceId);
                    if (GUILayout.Button(inMix ? "Прибрати з міксу" : "+ у мікс", inMix ? _on : _btn)) MixTick(e);
                }
                // Loads a copy of the entry's mix into the editor. The draft worn from the
                // previous mix is taken off first.
                if (e.Mix != null && GUILayout.Button("Відкрити в міксі"))
                {
                    ClearDraftWear();
                    _mix = e.Mix.Copy();
                    // An id starting with "x~" is cleared, so saving this mix creates a new file
                    // instead of reusing that id.
                    if (_mix.Id.StartsWith("x~", StringComparison.Ordinal)) _mix.Id = "";
                    MixChanged();
                    _note = "Мікс " + e.Code + " у редакторі: «Зберегти» перепише його файл.";
                }
                GUILayout.EndHorizontal();
            }

            // Mix entries show their recipe and stop here. BeginEdit never opens a mix for
            // editing, so the editors below do not apply to them.
            if (e != null && e.Mix != null)
            {
                GUILayout.Label("Мікс «" + FxMix.ModeName(e.Mix) + "»" + (e.Mix.Harmony ? ", одна барва" : ""), _small);
                for (int k = 0; k < e.Mix.Of.Count; k++)
                {
                    Entry s = BySource(e.Mix.Of[k]);
                    GUILayout.Label("  " + (s != null ? "<b>" + s.Code + "</b> " + s.Name : e.Mix.Of[k] + " <color=#FF9A7A>(нема)</color>") +
                        "  вага " + e.Mix.W(k).ToString("0.00", CultureInfo.InvariantCulture), _small);
                }
                if (e.Look != null) LookLines(e.Look);
                // A mix with no save time cannot be deleted. GUI.enabled is restored right after
                // the button.
                GUI.enabled = e.Mix.SavedAt != default(DateTime);   // built-ins have no file to delete
                if (GUILayout.Button(_confirmDelete ? "Точно видалити файл міксу?" : "Видалити мікс",
                    _confirmDelete ? _on : _btn))
                {
                    if (_confirmDelete)
                    {
                        // Slots wearing this mix by id are emptied before the mix is deleted.
                        for (int k = 0; k < _worn.Length; k++) if (_worn[k] == e.Id) _worn[k] = "";
                        FxMix.Delete(e.Mix);
                        _sel = null; _confirmDelete = false;
                        _note = "Мікс видалено.";
                    }
                    else _confirmDelete = true;
                }
                GUI.enabled = true;
                GUILayout.Label("<color=#9A9A9A>Як записано:</color>", _small);
                GUILayout.TextArea(e.Mix.Code().TrimEnd(), _code);
                return;
            }
            GUILayout.Space(6f);
            // At most one of the editors is drawn, following whichever working copy BeginEdit set
            // up.
            if (_edFx != null) FxEditor();
            else if (_edLook != null) LookEditor();
        }

        // ---- live edit -----------------------------------------------------------

        private string EdCode() { return _edFx != null ? _edFx.Code() : _edLook != null ? _edLook.Code() : ""; }
        /// <summary>
        /// True only while something is open and its current code differs from the last saved or
        /// loaded code. Reverting by hand to the same values makes it false again.
        /// </summary>
        private bool EdChanged { get { return (_edFx != null || _edLook != null) && EdCode() != _edSaved; } }
        private string EdName() { return _edFx != null ? _edFx.Name : _edLook != null ? _edLook.Name : ""; }
        private string EdId() { return _edFx != null ? _edFx.Id : _edLook != null ? _edLook.Id : ""; }

        /// <summary>
        /// Opens a copy of the entry's effect or look, so nothing in the library changes until
        /// SaveEdit. Entries with a mix open nothing.
        /// </summary>
        private void BeginEdit(Entry e)
        {
            _edFx = null; _edLook = null; _basePick = false;
            // The color caches are keyed by fixed names like "fx" or "eyes", so they are cleared
            // to keep one entry's cached hue off the next.
            _hsv.Clear(); _hex.Clear();
            if (e != null && e.Mix == null && e.Fx != null) _edFx = e.Fx.Copy();
            else if (e != null && e.Mix == null && e.Look != null) _edLook = e.Look.Copy();
            // This baseline makes EdChanged false right after opening.
            _edSaved = EdCode();
        }

        /// <summary>
        /// Only records the change. Update calls PushLive 0.25 s later.
        /// </summary>
        private void EdChangedNow() { _liveDirty = true; _liveAt = Time.unscaledTime; }

        private void PushLive()
        {
            _liveDirty = false;
            // Publishes a copy while the edit differs from the baseline, and clears the override
            // once it matches again, so the raven falls back to the library version.
            if (_edFx != null) FxLib.Live = EdChanged ? _edFx.Copy() : null;
            else if (_edLook != null) RavenLooks.Live = EdChanged ? _edLook.Copy() : null;
        }

        /// <summary>
        /// Clears the live override before saving, then saves a copy, so later edits to the working
        /// copy do not touch what was stored.
        /// </summary>
        private void SaveEdit()
        {
            string id = EdId();
            if (_edFx != null)
            {
                FxLib.Live = null;
                FxLib.Save(_edFx.Copy());
                _note = "Збережено: fx/" + id + ".txt";
            }
            else if (_edLook != null)
            {
                RavenLooks.Live = null;
                RavenLooks.Save(_edLook.Copy());
                _note = "Збережено: looks/" + id + ".txt";
            }
            // The baseline moves to what was saved, so EdChanged becomes false and the pending
            // live push is cancelled.
            _edSaved = EdCode();
            _liveDirty = false;
            // Without «Outfits all for tuning» the game does not read the files.
            if (!RavenLooks.FromFiles) _note += " <color=#FF9A7A>Але без «Outfits all for tuning» = true гра файли не читає!</color>";
        }

        /// <summary>
        /// Reverts the working copy to what the library now holds. Live overrides are cleared
        /// first.
        /// </summary>
        private void DropEdit()
        {
            FxLib.Live = null;
            RavenLooks.Live = null;
            _liveDirty = false;
            string id = EdId();
            if (_edFx != null)
            {
                // If the id is no longer found, the current copy is kept but becomes the new
                // baseline, so it no longer counts as changed.
                RavenFxDef d = FxLib.Find(id);                   // back to the file, or the built-in
                if (d != null) _edFx = d.Copy();
            }
            else if (_edLook != null)
            {
                Look d = FxMix.FindLook(id);
                if (d != null) _edLook = d.Copy();
            }
            _edSaved = EdCode();
            _hsv.Clear(); _hex.Clear();
        }

        /// <summary>
        /// Deletes the user's file for this effect or look, then reloads the version that remains
        /// under the same id.
        /// </summary>
        private void ResetToMod()
        {
            string id = EdId();
            FxLib.Live = null;
            RavenLooks.Live = null;
            _liveDirty = false;
            if (_edFx != null)
            {
                // The effect is reloaded by id after the delete. If nothing remains under that id,
                // the old copy stays open.
                FxLib.Delete(_edFx);                             // the file goes; the built-in comes back
                RavenFxDef d = FxLib.Find(id);
                if (d != null) _edFx = d.Copy();
            }
            else if (_edLook != null)
            {
                RavenLooks.Delete(_edLook);
                Look d = FxMix.FindLook(id);
                if (d != null) _edLook = d.Copy();
            }
            _edSaved = EdCode();
            _hsv.Clear(); _hex.Clear();
            _note = "Файл прибрано: «" + EdName() + "» знову як у моді.";
        }

        /// <summary>
        /// Save is enabled only while the edit differs. Cancel follows the same rule, because
        /// GUI.enabled is not reset between the two buttons.
        /// </summary>
        private void SaveRow(bool file, bool builtin)
        {
            GUILayout.BeginHorizontal();
            GUI.enabled = EdChanged;
            if (GUILayout.Button(EdChanged ? "<b>Зберегти</b> •" : "Збережено", _btn, GUILayout.Height(28f))) SaveEdit();
            if (GUILayout.Button("Скасувати", GUILayout.Height(28f))) DropEdit();
            // "Як у моді" needs both a user file and a built-in version, so something is left to
            // return to.
            GUI.enabled = file && builtin;
            if (GUILayout.Button("Як у моді", GUILayout.Height(28f))) ResetToMod();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9A9A9A>Ворон міняється одразу, поки крутиш. «Зберегти» пише файл" +
                (file ? " (є свій файл)" : "") + "; «Як у моді» прибирає твій файл.</color>", _small);
        }

        // ---- effect editor -------------------------------------------------------

        private void FxEditor()
        {
            // The editor changes the working copy directly. Comparing its code before and after
            // decides whether a live push is due.
            RavenFxDef d = _edFx;
            SaveRow(FxLib.HasFile(d.Id), FxLib.IsBuiltin(d.Id));
            string was = d.Code();

            Field("Назва", ref d.Name);
            Field("Опис", ref d.Desc);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Основа: <b>" + FxLib.LabelOf(d.Base) + "</b>" + (FxLib.HasLight(d.Base) ? " <color=#9A9A9A>(зі світлом)</color>" : ""), _small);
            if (GUILayout.Button(_basePick ? "Сховати ▴" : "Змінити ▾", _basePick ? _on : _btn, GUILayout.Width(90f))) _basePick = !_basePick;
            GUILayout.EndHorizontal();
            if (_basePick) BasePicker(d);
            GUILayout.BeginHorizontal();
            // Each kind button acts only when the effect is not already of that kind. Clicking the
            // active one does nothing.
            if (GUILayout.Button("Аура (Бальдр)", !d.Trail ? _on : _btn) && d.Trail) SwitchKind(d, "aura");
            if (GUILayout.Button("Слід (Геймдаль)", d.Trail ? _on : _btn) && !d.Trail) SwitchKind(d, "trail");
            GUILayout.EndHorizontal();

            GUILayout.Label("Де на вороні", _small);
            GUILayout.BeginHorizontal();
            for (int k = 0; k < LookThings.BoneIds.Length; k++)
            {
                // Bone buttons wrap four to a row.
                if (k > 0 && k % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Button(LookThings.BoneNames[k], d.Bone == LookThings.BoneIds[k] ? _on : _btn)) d.Bone = LookThings.BoneIds[k];
            }
            GUILayout.EndHorizontal();
            // The offset is edited one axis at a time, each rounded by Axis to three decimals.
            d.At.z = Axis("Вперед", d.At.z);
            d.At.y = Axis("Вгору", d.At.y);
            d.At.x = Axis("Вбік", d.At.x);

            GUILayout.Space(4f);
            if (GUILayout.Button(d.Tinted ? "Свій колір ✓" : "Колір як у грі", d.Tinted ? _on : _btn)) d.Tinted = !d.Tinted;
            if (d.Tinted) ColorEdit("fx", ref d.Tint);
            // Each slider's last argument is the neutral value that its reset button restores.
            d.Size = Slider("Розмір", d.Size, 0.1f, 5f, 1f);
            d.Amount = Slider("Кількість", d.Amount, 0f, 5f, 1f);
            d.Speed = Slider("Швидкість", d.Speed, 0.1f, 3f, 1f);
            d.Life = Slider("Довше живе", d.Life, 0.2f, 3f, 1f);

            if (d.Code() != was) EdChangedNow();
            GUILayout.Label("<color=#9A9A9A>Як записано:</color>", _small);
            GUILayout.TextArea(d.Code().TrimEnd(), _code);
        }

        /// <summary>
        /// Changes the effect between aura and trail, reading d.Trail before and after setting the
        /// new kind.
        /// </summary>
        private void SwitchKind(RavenFxDef d, string kind)
        {
            int was = (int)(d.Trail ? WearKind.Heimdall : WearKind.Baldr);
            d.Kind = kind;
            int now = (int)(d.Trail ? WearKind.Heimdall : WearKind.Baldr);
            // If the stage wears this effect directly by id, it moves from the old layer slot to
            // the new one.
            if (_worn[was] == d.Id) { _worn[was] = ""; _worn[now] = d.Id; }
            if (d.Trail && LookStage.Pose == 0) LookStage.Pose = 2;
            _note = "Тепер це " + (d.Trail ? "слід (Геймдаль)" : "аура (Бальдр)") + " — після збереження воно в тому списку.";
        }

        private void BasePicker(RavenFxDef d)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Пошук", _small, GUILayout.Width(44f));
            _baseSearch = GUILayout.TextField(_baseSearch ?? "");
            if (GUILayout.Button("×", GUILayout.Width(24f))) _baseSearch = "";
            GUILayout.EndHorizontal();
            // The list is refiltered only when the search text changes. Every space-separated word
            // must appear in the lower-cased label, so "blue fire" matches "Fire (blue)".
            if (_baseSearch != _baseSearchWas)
            {
                _baseSearchWas = _baseSearch;
                _bases.Clear();
                string[] words = (_baseSearch ?? "").ToLowerInvariant().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (FxLib.Base b in FxLib.Bases())
                {
                    string l = b.Label.ToLowerInvariant();
                    bool ok = true;
                    foreach (string w in words) if (!l.Contains(w)) { ok = false; break; }
                    if (ok) _bases.Add(b);
                }
                // Scrolls back to the top after a new search, since the old offset may lie beyond
                // the new list.
                _baseScroll = Vector2.zero;
            }

            _baseScroll = GUILayout.BeginScrollView(_baseScroll, GUILayout.Height(200f));
            // Reserves the full list height so the scrollbar matches, but draws only the rows near
            // the view.
            Rect list = GUILayoutUtility.GetRect(200f, 22f * _bases.Count);
            const float row = 22f, shown = 200f;
            // Visible rows run from one above the first row in view to about two below the last.
            // With 22 px rows and a 200 px view, scroll y = 440 draws rows 19 to 31.
            int first = Mathf.Max(0, Mathf.FloorToInt(_baseScroll.y / row) - 1);
            for (int k = first; k <= Mathf.Min(_bases.Count - 1, first + Mathf.CeilToInt(shown / row) + 2); k++)
            {
                FxLib.Base b = _bases[k];
                // Bases whose source starts with "ours:" are labelled as ours. The rest show
                // looping or burst, plus light when they have lights.
                string kind = b.Src.StartsWith("ours:", StringComparison.Ordinal) ? "наше"
                    : (b.Loop ? "живий" : "спалах") + (b.Lights > 0 ? " · світло" : "");
                if (GUI.Button(new Rect(list.x, list.y + k * row, list.width, row - 2f), b.Label + "  <color=#9A9A9A>" + kind + "</color>",
                    d.Base == b.Src ? _rowOn : _row)) d.Base = b.Src;
            }
            GUILayout.EndScrollView();
        }

        private void LookEditor()
        {
            Look d = _edLook;
            SaveRow(RavenLooks.HasFile(d.Id), RavenLooks.IsBuiltin(d.Id));
            string was = d.Code();

            Field("Назва", ref d.Name);
            Field("Опис", ref d.Desc);

            GUILayout.Label("Зони <color=#9A9A9A>(клік по назві — правити її)</color>", _head);
            // Zones are listed from index 1. Index 0 is never shown or edited.
            for (int k = 1; k < d.Zones.Length; k++)
            {
                Look.Part p = d.Zones[k];
                GUILayout.BeginHorizontal();
                // Switching on a zone whose colors are still the black/white defaults seeds it
                // with a dark grey pair, so it does not start as a full black-to-white ramp.
                if (GUILayout.Button(p.On ? "✓" : "–", p.On ? _on : _btn, GUILayout.Width(26f))) { p.On = !p.On; if (p.On && p.Dark == Color.black && p.Light == Color.white) { p.Dark = new Color(0.05f, 0.05f, 0.06f); p.Light = new Color(0.5f, 0.5f, 0.55f); } }
                if (GUILayout.Button(LookDiag.ZoneNames[k], _zone == k ? _on : _btn, GUILayout.Width(110f))) _zone = k;
                if (p.On) { Swatch(p.Dark); Swatch(p.Light); GUILayout.Label("<color=#9A9A9A>сила " + Mathf.RoundToInt(p.Mix * 100f) + "%</color>", _small); }
                else GUILayout.Label("<color=#7A7A7A>як у грі</color>", _small);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            // The zone picked with the name buttons gets the full color editor below the list.
            Look.Part z = d.Zones[_zone];
            GUILayout.Label("«" + LookDiag.ZoneNames[_zone] + "»", _head);
            if (z.On)
            {
                GUILayout.Label("Тінь (темні пір'їни)", _small);
                // Color keys include the zone number and dark or light, so each color keeps its
                // own cached hue and hex text.
                ColorEdit("z" + _zone + "d", ref z.Dark);
                GUILayout.Label("Світло (світлі пір'їни)", _small);
                ColorEdit("z" + _zone + "l", ref z.Light);
                z.Mix = Slider("Сила", z.Mix, 0f, 1f, 1f);
                z.Relief = Slider("Рельєф", z.Relief, 0f, 1f, 0.8f);
            }
            else GUILayout.Label("<color=#9A9A9A>Ця зона як у грі. Постав ✓, щоб фарбувати.</color>", _small);

            GUILayout.Space(6f);
            Part("Очі (світіння)", ref d.EyesOn);
            if (d.EyesOn) { ColorEdit("eyes", ref d.Eyes); d.EyePower = Slider("Сила", d.EyePower, 0f, 12f, 4f); }
            Part("Світіння тіла", ref d.GlowOn);
            if (d.GlowOn) { ColorEdit("glow", ref d.Glow); d.GlowPower = Slider("Сила", d.GlowPower, 0f, 4f, 0.5f); }
            Part("Полиск пір'я", ref d.SheenOn);
            if (d.SheenOn)
            {
                ColorEdit("sheen", ref d.Sheen);
                d.Metal = Slider("Метал", d.Metal, 0f, 1f, 0.5f);
                d.MetalGloss = Slider("Блиск металу", d.MetalGloss, 0f, 1f, 0.7f);
                d.Gloss = Slider("Гладкість", d.Gloss, 0f, 1f, 0.2f);
            }
            Part("Чарівні іскри", ref d.SparksOn);
            if (d.SparksOn)
            {
                ColorEdit("sparks", ref d.Sparks);
                d.SparkPower = Slider("Сила", d.SparkPower, 0f, 8f, 2f);
                d.SparkSize = Slider("Розмір", d.SparkSize, 0.3f, 12f, 3f);
                d.SparkEdge = Slider("Край", d.SparkEdge, 0f, 1f, 0.2f);
            }
            // Changes are detected on Code(), while the text shown uses Code(false).
            if (d.Code() != was) EdChangedNow();
            GUILayout.Label("<color=#9A9A9A>Як записано:</color>", _small);
            GUILayout.TextArea(d.Code(false).TrimEnd(), _code);
        }

        private void Part(string name, ref bool on)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(on ? "✓" : "–", on ? _on : _btn, GUILayout.Width(26f))) on = !on;
            GUILayout.Label(name + (on ? "" : "  <color=#7A7A7A>як у грі</color>"), _head);
            GUILayout.EndHorizontal();
        }

        // ---- little widgets ------------------------------------------------------

        private void Field(string label, ref string v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _small, GUILayout.Width(44f));
            string n = GUILayout.TextField(v ?? "");
            // Writes back only when the text changed. A null value becomes "" on the first pass,
            // because "" differs from null.
            if (n != v) v = n;
            GUILayout.EndHorizontal();
        }

        private float Slider(string label, float v, float min, float max, float neutral)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _small, GUILayout.Width(96f));
            float n = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(150f));
            GUILayout.Label(N(n), _small, GUILayout.Width(40f));
            // The button shows the neutral value and resets the slider to it.
            if (GUILayout.Button(N(neutral), GUILayout.Width(34f))) n = neutral;
            GUILayout.EndHorizontal();
            return n;
        }

        private float Axis(string label, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _small, GUILayout.Width(60f));
            // Coarse steps of 0.02 and fine steps of 0.005.
            if (GUILayout.Button("−−", GUILayout.Width(30f))) v -= 0.02f;
            if (GUILayout.Button("−", GUILayout.Width(26f))) v -= 0.005f;
            GUILayout.Label(v.ToString("0.000", CultureInfo.InvariantCulture), _small, GUILayout.Width(50f));
            if (GUILayout.Button("+", GUILayout.Width(26f))) v += 0.005f;
            if (GUILayout.Button("++", GUILayout.Width(30f))) v += 0.02f;
            if (GUILayout.Button("0", GUILayout.Width(26f))) v = 0f;
            GUILayout.EndHorizontal();
            // Rounds to three decimals so repeated steps do not build up float drift: 0.1 plus
            // 0.005 is stored as 0.105.
            return Mathf.Round(v * 1000f) / 1000f;
        }

        // A color: swatches, hex both ways, and hue / saturation / brightness bars.
        private void ColorEdit(string key, ref Color c)
        {
            Vector3 hsv;
            // The cached HSV is reused while it still gives back this color within 0.01 per
            // channel. Otherwise it is rebuilt from the color, for example after a swatch, hex
            // entry or reload changed it elsewhere.
            if (!_hsv.TryGetValue(key, out hsv) || !Near(Color.HSVToRGB(hsv.x, hsv.y, hsv.z), c))
            { float hh, ss, vv; Color.RGBToHSV(c, out hh, out ss, out vv); hsv = new Vector3(hh, ss, vv); }

            GUILayout.BeginHorizontal();
            for (int k = 0; k < Swatches.Length; k++)
            {
                // A swatch click sets the color and HSV and drops any half-typed hex for this key.
                if (GUILayout.Button("", GUILayout.Width(16f), GUILayout.Height(16f)))
                { c = Swatches[k]; float hh, ss, vv; Color.RGBToHSV(c, out hh, out ss, out vv); hsv = new Vector3(hh, ss, vv); _hex.Remove(key); }
                Rect last = GUILayoutUtility.GetLastRect();
                // The swatch color is painted over the empty button only during Repaint.
                if (Event.current.type == EventType.Repaint)
                {
                    Color was = GUI.color; GUI.color = Swatches[k];
                    GUI.DrawTexture(new Rect(last.x + 2f, last.y + 2f, last.width - 4f, last.height - 4f), Texture2D.whiteTexture);
                    GUI.color = was;
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Swatch(c);
            string was2 = Look.Hex(c);
            string h;
            // Half-typed hex text persists until it is complete. The field holds at most 6
            // characters.
            if (!_hex.TryGetValue(key, out h)) h = was2;
            string with = GUILayout.TextField(h, 6, GUILayout.Width(70f));
            if (with != h)
            {
                _hex[key] = with;
                Color back;
                // Only a full six-digit hex is applied. Shorter or unparsable text leaves the
                // color unchanged.
                if (with.Length == 6 && ColorUtility.TryParseHtmlString("#" + with, out back))
                { c = back; float hh, ss, vv; Color.RGBToHSV(c, out hh, out ss, out vv); hsv = new Vector3(hh, ss, vv); }
            }
            GUILayout.Label("<color=#9A9A9A>hex</color>", _small);
            GUILayout.EndHorizontal();

            float hue = HsvRow("Відтінок", hsv.x);
            float sat = HsvRow("Насиченість", hsv.y);
            float val = HsvRow("Яскравість", hsv.z);
            // HSV sliders override the color only when one of them actually moved, so small RGB
            // round-off does not feed back into the color.
            if (hue != hsv.x || sat != hsv.y || val != hsv.z) { hsv = new Vector3(hue, sat, val); c = Color.HSVToRGB(hue, sat, val); _hex.Remove(key); }
            // Alpha is always forced to 1. The editor only sets RGB.
            c.a = 1f;
            // The cache is written every pass, so the next pass sees the hue the user last set.
            _hsv[key] = hsv;
        }

        /// <summary>
        /// Compares RGB only. Alpha is ignored because ColorEdit forces it to 1.
        /// </summary>
        private static bool Near(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;
        }

        private float HsvRow(string label, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _small, GUILayout.Width(96f));
            float n = GUILayout.HorizontalSlider(v, 0f, 1f, GUILayout.Width(190f));
            GUILayout.Label(Mathf.RoundToInt(n * 100f) + "%", _small, GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return n;
        }

        private void LookLines(Look l)
        {
            // Read-only summary of a mix's look, zone by zone from index 1 like the editor, then
            // the four extras.
            for (int k = 1; k < l.Zones.Length; k++)
            {
                Look.Part p = l.Zones[k];
                GUILayout.BeginHorizontal();
                GUILayout.Label(LookDiag.ZoneNames[k], _small, GUILayout.Width(96f));
                if (p.On) { Swatch(p.Dark); Swatch(p.Light);
                    GUILayout.Label("<color=#9A9A9A>" + Look.Hex(p.Dark) + " → " + Look.Hex(p.Light) + " · сила " + Mathf.RoundToInt(p.Mix * 100f) +
                        "% · рельєф " + Mathf.RoundToInt(p.Relief * 100f) + "%</color>", _small); }
                else GUILayout.Label("<color=#7A7A7A>як у грі</color>", _small);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            Extra("Очі", l.EyesOn, l.Eyes, "сила " + N(l.EyePower));
            Extra("Світіння", l.GlowOn, l.Glow, "сила " + N(l.GlowPower));
            Extra("Полиск", l.SheenOn, l.Sheen, "метал " + N(l.Metal) + " · блиск " + N(l.MetalGloss) + " · гладкість " + N(l.Gloss));
            Extra("Іскри", l.SparksOn, l.Sparks, "сила " + N(l.SparkPower) + " · розмір " + N(l.SparkSize));
        }

        /// <summary>
        /// One extra line: a swatch and its values when the part is on, otherwise "as in the game".
        /// </summary>
        private void Extra(string name, bool on, Color c, string more)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, _small, GUILayout.Width(96f));
            if (on) { Swatch(c); GUILayout.Label("<color=#9A9A9A>" + Look.Hex(c) + " · " + more + "</color>", _small); }
            else GUILayout.Label("<color=#7A7A7A>як у грі</color>", _small);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void MixEditor()
        {
            GUILayout.Label("Мікс" + (_mix.Of.Count > 0 ? "  <color=#9A9A9A>· шар " + WearCatalog.KindNames[(int)_mix.Kind] + " (" + LayerTips[(int)_mix.Kind] + ")</color>" : ""), _head);
            // With no sources, only the instructions are shown.
            if (_mix.Of.Count == 0)
            {
                GUILayout.Label("<color=#9A9A9A>Натисни «+» біля 2–3 ефектів одного шару (два сліди, дві аури або два кольори) — система сама гарно накладе їх на ворона.</color>", _small);
                return;
            }
            // Removal is stored and applied after the loop, so Of does not shrink while it is
            // being walked.
            int rm = -1;
            for (int k = 0; k < _mix.Of.Count; k++)
            {
                Entry e = BySource(_mix.Of[k]);
                GUILayout.BeginHorizontal();
                // Sources are labelled A, B and C by position.
                GUILayout.Label("<b>" + (char)('A' + k) + "</b>", _small, GUILayout.Width(16f));
                GUILayout.Label((e != null ? "<b>" + e.Code + "</b> " + e.Name : _mix.Of[k]), _small, GUILayout.Width(170f));
                GUILayout.Label("вага", _small, GUILayout.Width(32f));
                float w = GUILayout.HorizontalSlider(_mix.W(k), 0f, 1f, GUILayout.Width(90f));
                GUILayout.Label(w.ToString("0.00", CultureInfo.InvariantCulture), _small, GUILayout.Width(34f));
                // A moved slider first pads Weight with the current W() values up to index k. With
                // Of of 3 and Weight of 1, moving C appends W(1) and W(2), then sets index 2.
                if (Mathf.Abs(w - _mix.W(k)) > 0.001f) { while (_mix.Weight.Count <= k) _mix.Weight.Add(_mix.W(_mix.Weight.Count)); _mix.Weight[k] = w; MixChanged(); }
                if (GUILayout.Button("×", GUILayout.Width(24f))) rm = k;
                GUILayout.EndHorizontal();
            }
            if (rm >= 0) { _mix.Of.RemoveAt(rm); if (rm < _mix.Weight.Count) _mix.Weight.RemoveAt(rm); MixChanged(); }
            // One source is left after a removal or at the start: the mix will not show until a
            // second is added.
            if (_mix.Of.Count < 2) GUILayout.Label("<color=#FFB060>Додай ще один (+) — тоді мікс з'явиться на вороні.</color>", _small);
            // Freya mixes use the look modes, effect mixes the fx modes.
            bool lk = _mix.Kind == WearKind.Freya;
            // Color mixes and effect mixes each have their own mode names and tips.
            string[] modes = lk ? FxMix.LookModes : FxMix.FxModes, tips = lk ? FxMix.LookModeTips : FxMix.FxModeTips;
            GUILayout.Label("Як накласти", _small);
            GUILayout.BeginHorizontal();
            for (int k = 0; k < modes.Length; k++)
                if (GUILayout.Button(modes[k], _mix.Mode == k ? _on : _btn)) { _mix.Mode = k; MixChanged(); }
            GUILayout.EndHorizontal();
            // Mode is clamped for the tip lookup, since it is an index that carried over from a
            // mix of the other family.
            GUILayout.Label("<color=#9A9A9A>" + tips[Mathf.Clamp(_mix.Mode, 0, tips.Length - 1)] + "</color>", _small);
            if (!lk && GUILayout.Button(_mix.Harmony ? "Одна барва ✓ (кольори зближені)" : "Одна барва: ні (кожен свій колір)", _mix.Harmony ? _on : _btn)) { _mix.Harmony = !_mix.Harmony; MixChanged(); }
            if (!lk) GUILayout.Label("<color=#9A9A9A>Кількість ділиться на всіх (разом ≈1.4 одного), світло лишається одне.</color>", _small);
            // Reads the first three mode names of the chosen family.
            GUILayout.Label("<color=#9A9A9A>Дерево плете так само: зелене — «" + (lk ? FxMix.LookModes[0] : FxMix.FxModes[0]) + "», крижане — «" +
                (lk ? FxMix.LookModes[1] : FxMix.FxModes[1]) + "», горіле — «" + (lk ? FxMix.LookModes[2] : FxMix.FxModes[2]) + "»" +
                (lk ? "" : ", завжди з «Одна барва»") + ", ваги всі 1.</color>", _small);
            GUILayout.BeginHorizontal();
            // Pushes the draft at once, without waiting for the debounce, when there are at least
            // two sources.
            if (GUILayout.Button(_worn[(int)_mix.Kind] == "mx_draft" ? "Мікс на вороні ✓" : "Вдягти мікс",
                _worn[(int)_mix.Kind] == "mx_draft" ? _on : _btn)) { if (_mix.Of.Count >= 2) PushMix(); }
            // Clearing keeps only the mode. Name, id, harmony and sources are reset, and the draft
            // is taken off the raven and withdrawn.
            if (GUILayout.Button("Очистити")) { ClearDraftWear(); FxMix.Draft = null; _mix = new MixDef { Mode = _mix.Mode }; _note = "Мікс очищено."; }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Назва", _small, GUILayout.Width(44f));
            string n = GUILayout.TextField(_mix.Name);
            if (n != _mix.Name) _mix.Name = n;
            GUILayout.EndHorizontal();
            // Saving needs at least two sources and a name that is not blank.
            GUI.enabled = _mix.Of.Count >= 2 && _mix.Name.Trim().Length > 0;
            // The mix counts as the user's own when it has an id that is not temporary, which
            // allows overwriting it or saving it as new.
            bool own = _mix.Id.Length > 0 && !FxMix.IsTemp(_mix.Id);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(own ? "<b>Зберегти</b> (переписати " + _mix.Id + ")" : "<b>Зберегти мікс</b>", _btn, GUILayout.Height(26f))) SaveMix(false);
            if (own && GUILayout.Button("Як новий", GUILayout.Height(26f))) SaveMix(true);
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            GUILayout.Label("<color=#9A9A9A>Код міксу:</color>", _small);
            GUILayout.TextArea(_mix.Code().TrimEnd(), _code);
        }

        /// <summary>
        /// Saves a copy of the draft and then makes the saved mix what the raven wears.
        /// </summary>
        private void SaveMix(bool asNew)
        {
            MixDef m = _mix.Copy();
            // Saving as new, or saving from a temporary id, clears the id so FxMix.Save gives it a
            // new one.
            if (asNew || FxMix.IsTemp(m.Id)) m.Id = "";           // "" asks for a new id
            FxMix.Save(m);                                       // assigns m.Id
            // The editor adopts the saved id, so the next save overwrites that file.
            _mix.Id = m.Id;
            // Slots wearing the draft switch to the saved mix's id, and the draft is withdrawn.
            for (int k = 0; k < _worn.Length; k++) if (_worn[k] == "mx_draft") _worn[k] = m.Id;
            FxMix.Draft = null;
            _note = "Збережено: mixes/" + m.Id + ".txt — у списку «Мої мікси».";
        }

        private void Swatch(Color c)
        {
            // Draws an opaque 18 × 16 color square at the next layout spot.
            Rect r = GUILayoutUtility.GetRect(18f, 16f, GUILayout.Width(18f), GUILayout.Height(16f));
            Color was = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, 1f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }

        private static string N(float v)
        {
            // Up to two decimals with invariant culture: 1.5 gives "1.5" and 0.333 gives "0.33".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One row of the left list. Refresh creates new ones on each rebuild.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Category 0–5, used as the index into the Cat arrays.
            /// </summary>
            public int Cat;
            /// <summary>
            /// The layer this entry occupies, which picks its slot in _worn.
            /// </summary>
            public WearKind Kind;
            public RavenFxDef Fx;
            public Look Look;
            /// <summary>
            /// Set for woven and saved-mix entries, which show a recipe instead of an editor.
            /// </summary>
            public MixDef Mix;
            /// <summary>
            /// Category letter plus position within the category, such as "Г3".
            /// </summary>
            public string Code = "";
            public string Id = "";
            public string Name = "";
            public string Desc = "";
            /// <summary>
            /// The value written into the layer slot when worn. For library items this is the
            /// shared solo mix id, not the item's own id.
            /// </summary>
            public string WearId = "";
            /// <summary>
            /// The id that goes into a mix's sources. Empty means the entry cannot join a mix.
            /// </summary>
            public string SourceId = "";
        }
    }
}
