/*
 * Runs an in-game editor window for raven looks, with three tabs: colours and zones, attached
 * things, and a library of particle and light effects. Body() lays out three columns every GUI
 * pass and edits the working copy _cur. Update() turns those edits into stage output: it repaints
 * when the look is dirty, puts the resulting materials on the stage model and on an optional copy
 * standing in the world, rehangs things and effects when their signatures change, then renders.
 * Unsaved changes are detected by comparing each look's serialized Code() with the text last
 * loaded or saved. Leaving an edited look is routed through a shared _pendingAsk confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal class LooksPanel : MonoBehaviour
    {
        /// <summary>
        /// Called when the panel is shown. It turns Update back on and reloads the file list. On
        /// the first opening, when nothing is picked yet, it starts from the guide's look or,
        /// failing that, a blank one. Pick is passed true for either, so the Save button starts
        /// enabled.
        /// </summary>
        internal void Opened()
        {
            // Update is a MonoBehaviour message, so setting enabled stops or starts the per-frame
            // painting and rendering along with the panel.
            enabled = true;
            Reload();
            // _cur survives close and reopen, so a look being edited is kept between openings.
            if (_cur == null)
            {
                var l = RavenLooks.ForGuide();
                if (l == null) l = new Look { Name = "Новий вигляд" };
                Pick(l, true);
            }
            _dirty = true;
        }

        /// <summary>
        /// Called when the panel is hidden. Effects are taken off the stage model before the stage
        /// closes, and the world copy is destroyed. The signatures are emptied so the next opening
        /// hangs things and effects again instead of thinking they are already in place.
        /// </summary>
        internal void Closed()
        {
            enabled = false;
            if (LookStage.Model != null) FxLib.Unhang(LookStage.Model);
            LookStage.Close();
            RemoveWorld();
            _stageKind = "";
            _lookFxKind = "";
            _fxOn = null;
        }

        private void Reload()
        {
            _files = RavenLooks.FileLooks();
        }

        /// <summary>
        /// Makes the given look the working copy. Edits go to a copy, and the source's Id is set on
        /// it explicitly so a later save writes back under the same id. Its code becomes the
        /// baseline for Changed. The first thing is selected, or none (-1) when the look has no
        /// things.
        /// </summary>
        private void Pick(Look l, bool builtin)
        {
            _cur = l.Copy();
            _cur.Id = l.Id;
            _savedCode = _cur.Code();
            _builtinPicked = builtin;
            _dirty = true;
            _thing = _cur.Things.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Unsaved edits are detected by text comparison: any field that reaches Code() counts. It
        /// is false when no look is loaded.
        /// </summary>
        private bool Changed { get { return _cur != null && _cur.Code() != _savedCode; } }

        // --- per-frame work ------------------------------------------------------------

        private void Update()
        {
            // Nothing to draw until a look exists and the stage reports it is ready for the
            // currently chosen raven.
            if (_cur == null) return;
            if (!LookStage.Ready(LookStage.Munin)) return;

            // Repainting is throttled to one pass per 0.12 s of unscaled time, so dragging a
            // slider that sets _dirty every frame repaints about eight times a second. The flag
            // stays set until a paint actually runs, so the last edit is never skipped.
            if (_dirty && Time.unscaledTime - _paintAt > 0.12f)
            {
                _dirty = false;
                _paintAt = Time.unscaledTime;
                // The paint result is kept in _live and reused by Dress below. On failure the
                // reason is shown and the stage falls back to the game's own materials.
                _paintedOk = RavenLooks.Paint(_live, _cur, LookStage.Munin);
                if (!_paintedOk) _note = "Не вдалося пофарбувати: " + RavenLooks.Problem;
                // Counted even when painting fails, so the display key below always changes after
                // a paint attempt.
                _paints++;
            }

            // Packs everything that decides the displayed materials into one int: _show (0 to 2)
            // times 2 plus the raven bit never exceeds 5, so multiplying the paint count by 8
            // keeps the fields apart. Example: 3 paints, zones mode, Munin gives 3*8 + 1*2 + 1 =
            // 27.
            var key = _paints * 8 + _show * 2 + (LookStage.Munin ? 1 : 0);
            // The Originals reference is compared too, so a stage model that was rebuilt gets its
            // materials set again even with an unchanged key.
            if (key != _shown || LookStage.Originals != _shownFor)
            {
                _shown = key;
                _shownFor = LookStage.Originals;
                Material[] show = null;
                // Mode 2, or a failed paint in mode 0, leaves show null and hands that to the
                // stage. Zones mode builds its own cached set.
                if (_show == 0 && _paintedOk) show = RavenLooks.Dress(_live, LookStage.Originals);
                else if (_show == 1) show = ZoneMats();
                LookStage.Show(show);
                // The world copy shows the paint only when it succeeded and was made for the same
                // raven kind as the copy. Otherwise it gets back the materials it was instantiated
                // with.
                if (_world != null && _worldSkin != null)
                    _worldSkin.sharedMaterials = _paintedOk && _live.Munin == WorldMunin ? RavenLooks.Dress(_live, _worldOrig) : _worldOrig;
            }

            // Runs every frame but is cheap when nothing changed. Each target keeps its own
            // signature string passed by ref.
            SyncThings(LookStage.Model, LookStage.Munin, LookStage.Layer, ref _stageKind);
            if (_world != null) SyncThings(_world, WorldMunin, _world.layer, ref _worldKind);
            // Effects follow only the stage model, never the world copy.
            SyncFx(LookStage.Model, LookStage.Munin, LookStage.Layer);
            LookStage.Render();
        }

        // --- the Fx tab's own fixtures: one base and its lights, while this is the tab --

        private void SyncFx(GameObject raven, bool munin, int layer)
        {
            // Keeps the raven's effects in step with the tab. Outside the Fx tab it hangs the
            // look's own library effects. Inside it, those are taken off and only the def being
            // edited is shown as a live fixture, rebuilt when its shape changes and retuned in
            // place for any other change.
            if (raven == null) return;
            if (_mode != 2)
            {
                // left the tab: the special put lights away — the look's own aura stays with the raven
                if (_fxOn != null) { _fxOn.Off(); _fxOn = null; }
                // The signature covers the raven instance, the library version and the look's
                // effect ids in order, e.g. "12345|3|ember,halo". Ticking an effect in LookFxList
                // changes it without setting _dirty, and that is enough to rehang.
                var sig = raven.GetInstanceID() + "|" + FxLib.Version + "|" + string.Join(",", _cur.Fx.ToArray());
                if (sig == _lookFxKind) return;
                _lookFxKind = sig;
                // The signature is stored before trying, so a hang that throws is reported once
                // and not retried every frame until something in the signature changes.
                try { FxLib.Hang(raven, _cur.Fx, munin, layer); }
                catch (Exception e) { _note = "Ефекти не вдалося показати: " + e.Message; Perches.Log("look fx: " + e); }
                return;
            }
            // tab Fx: the look's own effects are parked, the special stands alone on the raven
            if (_lookFxKind.Length > 0) { FxLib.Unhang(raven); _lookFxKind = ""; _fxOn = null; }
            // With no def, or no base chosen yet, there is nothing to show, so any running fixture
            // is switched off.
            if (_fx == null || string.IsNullOrEmpty(_fx.Base))
            {
                if (_fxOn != null) { _fxOn.Off(); _fxOn = null; }
                return;
            }
            // Includes the raven instance so a new stage model counts as a different shape.
            var shape = raven.GetInstanceID() + "|" + _fx.Shape();
            // A new fixture is built only when there is none, the raven changed, or the def's
            // shape changed. Every other edit takes the cheaper Tune path below.
            if (_fxOn == null || _fxOn.Raven != raven || _fxOn.Shape != _fx.Shape())
            {
                // A shape that already failed to build is not retried every frame. Any shape
                // change, or a successful build, clears this.
                if (shape == _fxFailed) return;
                if (_fxOn != null) _fxOn.Off();
                _fxOn = FxLib.Put(raven, _fx, munin, layer);
                // The fixture was just built from the current def, so recording its code here
                // keeps the next frame from tuning it again.
                _fxTuned = _fx.Code();
                if (_fxOn == null)
                {
                    _fxFailed = shape;
                    _note = "Цей ефект не вдалося зібрати: у нього нема частинок чи світла, або це шматок логіки гри.";
                }
                else _fxFailed = "";
                return;
            }
            var now = _fx.Code();
            // Reached only when the shape is unchanged: sliders, tint and offset are applied to
            // the living fixture.
            if (now != _fxTuned) { _fxTuned = now; _fxOn.Tune(_fx, false); }
        }

        /// <summary>
        /// Signatures of the things last hung on the stage model and on the world copy. Setting
        /// either to "" forces a full rehang.
        /// </summary>
        private string _stageKind = "";
        private string _worldKind = "";

        // The thing layers, rebuilt only when the look (or the raven or its layer) changed.
        private void SyncThings(GameObject raven, bool munin, int layer, ref string was)
        {
            // The signature holds the raven instance, the kind of raven, and each thing's Kind()
            // in list order, e.g. "4711m#hat#chain". Adding, removing, reordering or re-sourcing
            // things, or changing model or raven, forces a full Hang. Moving or scaling one does
            // not.
            if (raven == null) return;
            var sb = new System.Text.StringBuilder();
            sb.Append(raven.GetInstanceID()).Append(munin ? "m" : "h");
            foreach (var t in _cur.Things) sb.Append('#').Append(t.Kind());
            var sig = sb.ToString();
            if (sig != was)
            {
                was = sig;
                try { LookThings.Hang(raven, _cur, munin, layer); }
                catch (Exception e) { _note = "Не вдалося повісити: " + e.Message; Perches.Log("look things: " + e); }
                // A fresh hang already uses the current placements, so the per-tag update is left
                // for the next frame.
                return;
            }
            // same things: keep each one's place and size current for the editor's sliders
            foreach (var t in raven.GetComponentsInChildren<LookThings.Tag>(true))
                if (t.Index < _cur.Things.Count) LookThings.Place(((Component)t).transform, _cur.Things[t.Index]);
        }

        /// <summary>
        /// Builds the zones preview: each body material is copied with the zone picture as its
        /// texture, white tint, no emission and no metallic, so the picture's zone colours show as
        /// drawn. Other materials are passed through unchanged. The result is cached for one raven
        /// kind. It returns null when no zone picture exists.
        /// </summary>
        private Material[] ZoneMats()
        {
            if (_zoneMats != null && _zoneMatsMunin == LookStage.Munin) return _zoneMats;
            // Drops the cache made for the other raven before building a new one.
            FreeZoneMats();
            var pic = RavenLooks.ZonePic(LookStage.Munin);
            if (pic == null) return null;
            var src = LookStage.Originals;
            _zoneMats = new Material[src.Length];
            for (var i = 0; i < src.Length; i++)
            {
                if (!RavenLooks.IsBody(src[i])) { _zoneMats[i] = src[i]; continue; }
                var m = new Material(src[i]);
                // The copies are owned by this panel and destroyed in FreeZoneMats. The originals
                // are shared by the game and stay untouched.
                m.hideFlags = HideFlags.HideAndDontSave; // never on the shared original
                m.mainTexture = pic;
                if (m.HasProperty("_Color")) m.color = Color.white;
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                _zoneMats[i] = m;
            }
            _zoneMatsMunin = LookStage.Munin;
            return _zoneMats;
        }

        /// <summary>
        /// Destroys only the copies this panel made. Entries that are the stage's own originals
        /// (the non-body slots) are recognised by searching Originals and kept. Without Originals
        /// nothing is destroyed, but the cache is still dropped.
        /// </summary>
        private void FreeZoneMats()
        {
            if (_zoneMats != null && LookStage.Originals != null)
                for (var i = 0; i < _zoneMats.Length; i++)
                    if (_zoneMats[i] != null && Array.IndexOf(LookStage.Originals, _zoneMats[i]) < 0)
                        Destroy(_zoneMats[i]);
            _zoneMats = null;
        }

        // One raven standing among the plants, in the world's own light. It poses once
        // and stays — it is made to look at, not to fly with. Texture shown is the painted
        // one when the paint fits, the raven's own when it doesn't, same as on the stage.
        private void ToggleWorld()
        {
            // The same button removes the copy when one already stands.
            if (_world != null) { RemoveWorld(); _note = "Ворона зі світу прибрано."; return; }
            var p = Player.m_localPlayer;
            var proto = Shoulder.Template(LookStage.Munin);
            // Needs a local player to stand in front of, and a template with a visual to copy.
            if (p == null || proto == null || proto.m_visual == null) return;
            // Records which raven the copy is, so Update paints it only when the stage shows the
            // same kind.
            WorldMunin = LookStage.Munin;
            _world = Instantiate(proto.m_visual);
            _world.name = "RavenWatch_LookInWorld";
            AppearMute.Quiet(_world);
            Shared.RemoveExclamation(proto, _world);
            _world.SetActive(true);
            // Colliders are removed so the copy does not block the player or other objects.
            foreach (var c in _world.GetComponentsInChildren<Collider>(true)) Destroy(c);
            // Children scaled to almost nothing (sqrMagnitude below 1e-6, each axis under about
            // 0.001) are set to unit scale so they show on this copy.
            foreach (var t in _world.GetComponentsInChildren<Transform>(true))
                if (t != _world.transform && t.localScale.sqrMagnitude < 1e-6f) t.localScale = Vector3.one;
            LookStage.Settle(_world);          // centres the model on this copy too, so it isn't clipped
            // Forward is flattened and normalized, so looking up or down does not tilt where the
            // copy stands.
            var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            // at chest height, not at the player's feet: it should stand like a bird, not a marker
            _world.transform.position = p.transform.position + fwd * 1.8f + Vector3.up * 0.9f;
            // Faces back toward the player, so its front is what is seen.
            _world.transform.rotation = Quaternion.LookRotation(-fwd);
            // The template's world scale is reproduced on the unparented copy.
            _world.transform.localScale = proto.m_visual.transform.lossyScale;
            _worldSkin = null;
            // The skinned renderer with the most vertices is taken as the body. Only its materials
            // are swapped for the painted ones.
            foreach (var s in _world.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (s.sharedMesh != null && (_worldSkin == null || s.sharedMesh.vertexCount > _worldSkin.sharedMesh.vertexCount)) _worldSkin = s;
            foreach (var r in _world.GetComponentsInChildren<Renderer>(true))
                if (r is ParticleSystemRenderer) r.enabled = false; // not the stage's concern here
            _worldOrig = _worldSkin != null ? _worldSkin.sharedMaterials : null;
            // Forces Update to set materials on the new copy on its next frame.
            _shown = -1;
            _note = "Ворон стоїть перед тобою (на висоті грудей), у світлі світу. Ще раз — прибрати.";
        }

        /// <summary>
        /// Clearing _worldKind makes the next copy get its things hung from scratch.
        /// </summary>
        private void RemoveWorld()
        {
            if (_world != null) Destroy(_world);
            _world = null; _worldSkin = null; _worldOrig = null;
            _worldKind = "";
        }

        // --- screen --------------------------------------------------------------------

        internal void Body(float height)
        {
            // Styles are built lazily on the first call, because GUI.skin can only be read during
            // a GUI pass.
            if (_on == null)
            {
                _btn = new GUIStyle(GUI.skin.button); _btn.richText = true;
                _on = new GUIStyle(_btn); _on.fontStyle = FontStyle.Bold;
                _on.normal.textColor = new Color(1f, 0.83f, 0.3f);
                _small = new GUIStyle(GUI.skin.label); _small.fontSize = 12; _small.richText = true; _small.wordWrap = true;
                _head = new GUIStyle(GUI.skin.label); _head.fontStyle = FontStyle.Bold; _head.richText = true;
                _head.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _rowL = new GUIStyle(GUI.skin.button);
                _rowL.alignment = TextAnchor.MiddleLeft; _rowL.richText = true;
                _rowL.fontSize = 12; _rowL.wordWrap = false; _rowL.clipping = TextClipping.Clip;
            }
            // No look has been set up yet (Opened picks one), so only a hint is shown.
            if (_cur == null)
            {
                GUILayout.Label("Зайди у світ.");
                return;
            }
            GUILayout.BeginHorizontal(GUILayout.Height(height));
            Left(height);
            Middle();
            Right(height);
            GUILayout.EndHorizontal();
        }

        private void Left(float height)
        {
            // The colours tab gets a narrower left column than things and effects.
            GUILayout.BeginVertical(GUILayout.Width(_mode == 0 ? 220f : 290f));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Кольори", _mode == 0 ? _on : _btn)) Mode(0);
            if (GUILayout.Button("Речі" + (_cur.Things.Count > 0 ? " " + _cur.Things.Count : ""), _mode == 1 ? _on : _btn)) Mode(1);
            if (GUILayout.Button("Ефекти", _mode == 2 ? _on : _btn))
            {
                Mode(2);
                // Entering the Fx tab for the first time starts a blank def, so the editor always
                // has something to edit.
                if (_fx == null) NewFx();
            }
            GUILayout.EndHorizontal();
            // The Fx tab draws its own left column. EndVertical must still close the vertical
            // opened above before returning, or the layout groups go out of balance.
            if (_mode == 2) { FxLeft(height); GUILayout.EndVertical(); return; }
            if (_mode == 1) Catalog(height * 0.55f);
            else
            {
                _leftScroll = GUILayout.BeginScrollView(_leftScroll, GUILayout.Height(height * 0.55f));
                // File looks are listed only when files are read. A file entry is highlighted when
                // it is not a built-in pick with the same id, and a built-in entry only when it
                // is, so only one of two same-id entries lights up.
                if (RavenLooks.FromFiles)
                    foreach (var l in _files)
                        if (GUILayout.Button(l.Name + "  <color=#9A9A9A>· " + ForName(l.For) + "</color>", !_builtinPicked && _cur.Id == l.Id ? _on : _btn))
                            Ask(() => Pick(l, false));
                GUILayout.Label("<color=#9A9A9A>вбудовані в мод:</color>", _small);
                foreach (var l in RavenLooks.BuiltinLooks())
                    if (GUILayout.Button(l.Name + "  <color=#9A9A9A>· " + ForName(l.For) + "</color>", _builtinPicked && _cur.Id == l.Id ? _on : _btn)) Ask(() => Pick(l, true));
                GUILayout.EndScrollView();
            }
            if (!RavenLooks.FromFiles)
                GUILayout.Label("<color=#FF9A7A>Файли виглядів читаються лише з «Outfits all for tuning» = true.</color>", _small);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Новий"))
                Ask(() => { var l = new Look { Name = "Новий вигляд", For = _cur.For }; Pick(l, false); _savedCode = ""; });
            // No confirmation is needed: the edits carry over into the copy. The cleared Id makes
            // the next save a separate file instead of overwriting the source.
            if (GUILayout.Button("Копія"))
            {
                var l = _cur.Copy();
                l.Id = "";
                l.Name = _cur.Name + " (копія)";
                _cur = l;
                _builtinPicked = false;
                _savedCode = "";
                _note = "Копія: збережеться окремим файлом.";
            }
            GUILayout.EndHorizontal();
            // Deleting is offered only for a file look whose id is still in the loaded file list.
            var deletable = !_builtinPicked && !string.IsNullOrEmpty(_cur.Id) && _files.Exists(x => x.Id == _cur.Id);
            GUI.enabled = deletable;
            // Two clicks are needed: the first arms _confirmDelete, the second deletes. Ask and
            // Mode disarm it.
            if (GUILayout.Button(_confirmDelete ? "Точно видалити файл?" : "Видалити файл", _confirmDelete ? _on : _btn))
            {
                if (_confirmDelete)
                {
                    RavenLooks.Delete(_cur);
                    Reload();
                    _note = "Файл видалено.";
                    _confirmDelete = false;
                    var last = RavenLooks.ForGuide();
                    // The panel moves to the guide's look after the deletion and marks it built-in
                    // when it appears in BuiltinLooks(). When there is none, the deleted look
                    // stays in the editor.
                    if (last != null) Pick(last, RavenLooks.BuiltinLooks().Contains(last));
                }
                else _confirmDelete = true;
            }
            GUI.enabled = true;

            GUILayout.Space(8f);
            GUILayout.Label("Назва", _small);
            var name = GUILayout.TextField(_cur.Name);
            if (name != _cur.Name) { _cur.Name = name; }
            GUILayout.Label("Для кого", _small);
            GUILayout.BeginHorizontal();
            // ForIds and ForNames are parallel. The row breaks after the first two, giving 2 + 3
            // buttons.
            for (var i = 0; i < ForIds.Length; i++)
            {
                if (i == 2) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Button(ForNames[i], _cur.For == ForIds[i] ? _on : _btn)) _cur.For = ForIds[i];
            }
            GUILayout.EndHorizontal();
            // Only rune looks carry a book description and a wear command. The command shows a
            // placeholder until a save assigns an id.
            if (_cur.For == "rune")
            {
                GUILayout.Label("Опис для книги (коротко, що дає руна)", _small);
                var desc = GUILayout.TextField(_cur.Desc);
                if (desc != _cur.Desc) _cur.Desc = desc;
                GUILayout.Label("<color=#9A9A9A>Колір, очі й полиск — це руна Фреї. Річ і ефекти з бібліотеки руна не дає. Одягнути: raven wear f " + (string.IsNullOrEmpty(_cur.Id) ? "<id після збереження>" : _cur.Id) + "</color>", _small);
            }
            else if (_cur.For != "guide")
                GUILayout.Label("<color=#9A9A9A>Ворони гравців вдягають вигляди лише через руни («Руна Фреї»).</color>", _small);

            GUILayout.Space(8f);
            // Save is enabled for real changes, for looks never saved, and for a built-in pick
            // even when it is unchanged.
            GUI.enabled = Changed || string.IsNullOrEmpty(_savedCode) || _builtinPicked;
            if (GUILayout.Button(Changed ? "<b>Зберегти</b> •" : "Зберегти", GUILayout.Height(30f)))
            {
                // A name that is empty or only spaces is refused and nothing is written.
                if (string.IsNullOrEmpty(_cur.Name.Trim())) _note = "Дай вигляду назву.";
                else
                {
                    RavenLooks.Save(_cur);
                    // The baseline moves to what was just written, and the look is treated as a
                    // file look from now on, so the file list highlights it.
                    _savedCode = _cur.Code();
                    _builtinPicked = false;
                    Reload();
                    _note = "Збережено: looks/" + _cur.Id + ".txt" + (_cur.For == "guide" ? ". Провідник уже в ньому (raven guide — покликати)." : ".");
                }
            }
            GUI.enabled = Changed;
            if (GUILayout.Button("Скасувати зміни"))
            {
                // The saved text is parsed again to get the last saved state. A look never saved
                // resets to a blank one for the same audience. The Id is kept either way.
                var l = string.IsNullOrEmpty(_savedCode) ? new Look { Name = "Новий вигляд", For = _cur.For } : Look.Parse(_savedCode, _cur.Id);
                l.Id = _cur.Id;
                _cur = l;
                // The restored colours need a repaint.
                _dirty = true;
            }
            GUI.enabled = true;

            // Leaving with changes not saved would lose them: ask first.
            if (_pendingAsk != null)
            {
                GUILayout.Label("<color=#FFB060>Є незбережені зміни.</color>", _small);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Кинути їх"))
                {
                    // The pending action is cleared before it runs, so the prompt goes away even
                    // though the action itself calls Pick.
                    var a = _pendingAsk;
                    _pendingAsk = null;
                    a();
                }
                if (GUILayout.Button("Лишитись")) _pendingAsk = null;
                GUILayout.EndHorizontal();
            }
            if (_note.Length > 0) GUILayout.Label(_note, _small);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// One waiting action shared by looks (Ask) and effects (AskFx). A tab switch drops it
        /// without running it.
        /// </summary>
        private System.Action _pendingAsk;
        private bool _confirmDelete;

        /// <summary>
        /// Runs the action at once when nothing would be lost. Otherwise it parks the action for
        /// the confirmation row. Either way a half-done delete confirmation is cancelled.
        /// </summary>
        private void Ask(Action a)
        {
            _confirmDelete = false;
            if (Changed) { _pendingAsk = a; return; }
            _pendingAsk = null;
            a();
        }

        private static string ForName(string id)
        {
            // An id missing from ForIds is shown as the raw id.
            var i = Array.IndexOf(ForIds, id);
            return i < 0 ? id : ForNames[i];
        }

        private void Middle()
        {
            GUILayout.BeginVertical(GUILayout.Width(500f));
            // A fixed 500×500 area. The stage texture is scaled to fit and not stretched.
            var r = GUILayoutUtility.GetRect(500f, 500f, GUILayout.Width(500f), GUILayout.Height(500f));
            if (LookStage.Texture != null) GUI.DrawTexture(r, LookStage.Texture, ScaleMode.ScaleToFit, false);
            else GUI.Label(r, "Сцена не готова: " + LookStage.Problem);

            var e = Event.current;
            // Dragging inside the picture turns the stage: 0.6° of yaw and 0.4° of pitch per
            // pixel, so a 100-pixel sideways drag turns it 60°. Pitch is clamped to ±85°, and
            // auto-spin stops. Use() consumes the event so other controls do not react to it.
            if (e.type == EventType.MouseDrag && r.Contains(e.mousePosition))
            {
                LookStage.Yaw += e.delta.x * 0.6f;
                LookStage.Pitch = Mathf.Clamp(LookStage.Pitch + e.delta.y * 0.4f, -85f, 85f);
                LookStage.Spin = false;
                e.Use();
            }
            if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                // Each wheel unit changes zoom by 0.05: a delta of 3 moves it by 0.15. Zoom stays
                // within 0.5 to 6.
                LookStage.Zoom = Mathf.Clamp(LookStage.Zoom - e.delta.y * 0.05f, 0.5f, 6f);
                e.Use();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Спереду")) { LookStage.Yaw = 0; LookStage.Pitch = 5; LookStage.Spin = false; }
            if (GUILayout.Button("Збоку")) { LookStage.Yaw = 90; LookStage.Pitch = 5; LookStage.Spin = false; }
            if (GUILayout.Button("Ззаду")) { LookStage.Yaw = 180; LookStage.Pitch = 5; LookStage.Spin = false; }
            if (GUILayout.Button("Згори")) { LookStage.Pitch = 80; LookStage.Spin = false; }
            if (GUILayout.Button("Знизу")) { LookStage.Pitch = -80; LookStage.Spin = false; }
            if (GUILayout.Button(LookStage.Spin ? "Обертати: так" : "Обертати", LookStage.Spin ? _on : _btn)) LookStage.Spin = !LookStage.Spin;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Модель", GUILayout.Width(55f));
            // Acts only on an actual switch. The zone-picture cache belongs to the other raven,
            // and the look has to be repainted for this one.
            if (GUILayout.Button("Хугін", !LookStage.Munin ? _on : _btn) && LookStage.Munin) { LookStage.Munin = false; FreeZoneMats(); _dirty = true; }
            if (GUILayout.Button("Мунін", LookStage.Munin ? _on : _btn) && !LookStage.Munin) { LookStage.Munin = true; FreeZoneMats(); _dirty = true; }
            GUILayout.Space(10f);
            if (GUILayout.Button("Сидить", LookStage.Pose == 0 ? _on : _btn)) LookStage.Pose = 0;
            if (GUILayout.Button("Летить", LookStage.Pose == 1 ? _on : _btn)) LookStage.Pose = 1;
            if (GUILayout.Button("Кружляє", LookStage.Pose == 2 ? _on : _btn)) LookStage.Pose = 2;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Показ", GUILayout.Width(55f));
            // _show feeds the key in Update, so the display changes on the next frame without
            // repainting.
            if (GUILayout.Button("Вигляд", _show == 0 ? _on : _btn)) _show = 0;
            if (GUILayout.Button("Зони", _show == 1 ? _on : _btn)) _show = 1;
            if (GUILayout.Button("Як у грі", _show == 2 ? _on : _btn)) _show = 2;
            GUILayout.Space(10f);
            if (GUILayout.Button(_world != null ? "Прибрати зі світу" : "Показати у світі", _world != null ? _on : _btn))
                ToggleWorld();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Світло", GUILayout.Width(55f));
            if (GUILayout.Button("Студія", LookStage.Studio ? _on : _btn)) LookStage.Studio = true;
            if (GUILayout.Button("Як зараз у світі", !LookStage.Studio ? _on : _btn)) LookStage.Studio = false;
            if (GUILayout.Button("Чому біле? (знімки)")) LightDiag();
            GUILayout.EndHorizontal();

            // The legend starts at zone 1, like every zone list in this panel.
            if (_show == 1)
            {
                GUILayout.BeginHorizontal();
                for (var i = 1; i < LookDiag.ZoneNames.Length; i++)
                {
                    var c = LookDiag.ZoneColor(i);
                    GUILayout.Label("<color=#" + Look.Hex(c) + ">■</color> " + LookDiag.ZoneNames[i], _small);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("<color=#9A9A9A>Тягни мишкою — крутити, коліщатко — ближче. Ліве й праве крило мають одну спільну картинку: фарбуються однаково.</color>", _small);
            GUILayout.EndVertical();
        }

        private void Right(float height)
        {
            GUILayout.BeginVertical();
            // Tabs 1 and 2 replace the whole column. Each early return closes the scroll view and
            // the vertical group it opened.
            _rightScroll = GUILayout.BeginScrollView(_rightScroll, GUILayout.Height(height - 10f));
            if (_mode == 1) { Things(); GUILayout.EndScrollView(); GUILayout.EndVertical(); return; }
            if (_mode == 2) { FxEditor(); GUILayout.EndScrollView(); GUILayout.EndVertical(); return; }
            LookFxList();
            GUILayout.Space(8f);
            GUILayout.Label("Зони", _head);
            for (var i = 1; i < LookDiag.ZoneNames.Length; i++)
            {
                // Zone 0 is never edited here. The loop starts at 1.
                var p = _cur.Zones[i];
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(p.On ? "✓" : "–", p.On ? _on : _btn, GUILayout.Width(26f)))
                {
                    p.On = !p.On;
                    _dirty = true;
                    // A zone switched on while still at the black/white defaults gets a
                    // dark-grey-to-grey palette, so the change is visible straight away. The same
                    // palette is used by ZoneEditor's button.
                    if (p.On && p.Dark == Color.black && p.Light == Color.white)
                    { p.Dark = new Color(0.05f, 0.05f, 0.06f); p.Light = new Color(0.5f, 0.5f, 0.55f); }
                }
                if (GUILayout.Button(LookDiag.ZoneNames[i], _zone == i ? _on : _btn, GUILayout.Width(120f))) _zone = i;
                if (p.On)
                {
                    Box(p.Dark, 22f); Box(p.Light, 22f);
                    // Shows the zone's mix as a percent, e.g. 0.35 shows as 35%.
                    GUILayout.Label("<color=#9A9A9A>" + Mathf.RoundToInt(p.Mix * 100f) + "%</color>", _small, GUILayout.Width(40f));
                }
                else GUILayout.Label("<color=#9A9A9A>як у грі</color>", _small);
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6f);
            ZoneEditor();

            GUILayout.Space(10f);
            GUILayout.Label("Очі (світіння)", _head);
            // Toggle marks the look dirty, so the repaint follows.
            Toggle(ref _cur.EyesOn, "Свої очі", "Очі як у грі");
            if (_cur.EyesOn)
            {
                ColorEdit("eyes", ref _cur.Eyes);
                _cur.EyePower = Slider("Сила", _cur.EyePower, 0f, 12f);
            }

            GUILayout.Space(8f);
            GUILayout.Label("Світіння тіла", _head);
            Toggle(ref _cur.GlowOn, "Світиться", "Не світиться");
            if (_cur.GlowOn)
            {
                ColorEdit("glow", ref _cur.Glow);
                _cur.GlowPower = Slider("Сила", _cur.GlowPower, 0f, 4f);
                GUILayout.Label("<color=#9A9A9A>Світліше пір'я світиться більше.</color>", _small);
            }

            GUILayout.Space(8f);
            if (GUILayout.Button(_more ? "Менше ▴" : "Більше: блиск пір'я, іскри, код ▾", _btn)) _more = !_more;
            // The advanced block is folded away. The scroll view and the vertical group are still
            // closed before returning.
            if (!_more) { GUILayout.EndScrollView(); GUILayout.EndVertical(); return; }

            GUILayout.Label("Блиск пір'я", _head);
            Toggle(ref _cur.SheenOn, "Свій блиск", "Блиск як у грі");
            if (_cur.SheenOn)
            {
                ColorEdit("sheen", ref _cur.Sheen);
                _cur.Metal = Slider("Метал", _cur.Metal, 0f, 1f);
                _cur.MetalGloss = Slider("Блиск металу", _cur.MetalGloss, 0f, 1f);
                _cur.Gloss = Slider("Гладкість", _cur.Gloss, 0f, 1f);
            }

            GUILayout.Space(8f);
            GUILayout.Label("Чарівні іскри (по пір'ю)", _head);
            // The warning only informs. The sparks toggle stays usable.
            if (RavenLooks.SparkTemplate() == null)
                GUILayout.Label("<color=#FF9A7A>У грі не знайшлося картинки іскор — не працюватиме.</color>", _small);
            Toggle(ref _cur.SparksOn, "Є іскри", "Нема іскор");
            if (_cur.SparksOn)
            {
                ColorEdit("sparks", ref _cur.Sparks);
                _cur.SparkPower = Slider("Сила", _cur.SparkPower, 0f, 8f);
                _cur.SparkSize = Slider("Розмір", _cur.SparkSize, 0.3f, 12f);
                _cur.SparkEdge = Slider("Край", _cur.SparkEdge, 0f, 1f);
            }

            GUILayout.Space(10f);
            GUILayout.Label("<color=#9A9A9A>Код вигляду (так він лежить у файлі):</color>", _small);
            // Only shows the serialized look: the text returned by TextArea is not used, so typing
            // here does not change the look.
            GUILayout.TextArea(_cur.Code(), _small);
            GUILayout.EndScrollView(); GUILayout.EndVertical();
        }

        private void ZoneEditor()
        {
            // _zone starts at 1 and only the zone buttons in Right change it.
            var p = _cur.Zones[_zone];
            GUILayout.Label("«" + LookDiag.ZoneNames[_zone] + "»", _head);
            if (!p.On)
            {
                GUILayout.Label("<color=#9A9A9A>Ця зона як у грі. Увімкни ✓, щоб фарбувати.</color>", _small);
                // Same starting palette as the tick box in Right.
                if (GUILayout.Button("Фарбувати цю зону")) { p.On = true; p.Dark = new Color(0.05f, 0.05f, 0.06f); p.Light = new Color(0.5f, 0.5f, 0.55f); _dirty = true; }
                return;
            }
            GUILayout.Label("Тінь (найтемніше пір'я)", _small);
            ColorEdit("z" + _zone + "d", ref p.Dark);
            GUILayout.Label("Світло (найсвітліше пір'я)", _small);
            ColorEdit("z" + _zone + "l", ref p.Light);
            p.Mix = Slider("Сила", p.Mix, 0f, 1f);
            p.Relief = Slider("Рельєф", p.Relief, 0f, 1f);
            GUILayout.Label("<color=#9A9A9A>Сила — скільки нового кольору (0 — як у грі). Рельєф — скільки малюнка пір'я лишити (0 — рівний колір).</color>", _small);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Поміняти місцями"))
            {
                var t = p.Dark; p.Dark = p.Light; p.Light = t; _dirty = true;
            }
            // The clipboard is a separate Part, so later edits to this zone do not alter it.
            if (GUILayout.Button("Копіювати")) { _clip = new Look.Part { On = true, Dark = p.Dark, Light = p.Light, Mix = p.Mix, Relief = p.Relief }; _note = "Зону скопійовано."; }
            GUI.enabled = _clip != null;
            // Paste stays disabled until something was copied. It copies the colours and sliders;
            // On is already true here.
            if (GUILayout.Button("Вставити")) { p.Dark = _clip.Dark; p.Light = _clip.Light; p.Mix = _clip.Mix; p.Relief = _clip.Relief; _dirty = true; }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Turns on every zone from 1 up and gives each this zone's settings.
            if (GUILayout.Button("Так само на всі зони"))
            {
                for (var i = 1; i < _cur.Zones.Length; i++)
                {
                    var q = _cur.Zones[i];
                    q.On = true; q.Dark = p.Dark; q.Light = p.Light; q.Mix = p.Mix; q.Relief = p.Relief;
                }
                _dirty = true; _note = "Усі зони — як «" + LookDiag.ZoneNames[_zone] + "».";
            }
            // Switches the zone back to the game's colours. Its colours and sliders stay stored in
            // the part.
            if (GUILayout.Button("Як у грі")) { p.On = false; _dirty = true; }
            GUILayout.EndHorizontal();
        }

        // The whole catalog of pick-ups: every workshop model and every catalogued prefab,
        // the catalogued ones with their icons.
        private void Catalog(float h)
        {
            // The filtered list is rebuilt only when the search text or the tab changed since the
            // last Filter, not every frame.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Пошук", GUILayout.Width(48f));
            _search = GUILayout.TextField(_search ?? "");
            if (GUILayout.Button("×", GUILayout.Width(24f))) _search = "";
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            for (var i = 0; i < CatNames.Length; i++)
            {
                // CatNames has six entries, and the row breaks after the first four.
                if (i == 4) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Button(CatNames[i], i == _cat ? _on : _btn)) _cat = i;
            }
            GUILayout.EndHorizontal();
            // Catalogue tabs need WsCatalog built. The models tab (id -1) reads workshop files and
            // does not. The empty space keeps the column's height steady while it waits.
            if (CatIds[_cat] >= 0 && !WsCatalog.Ready)
            {
                GUILayout.Label("Список ще не зібрано.", _small);
                if (GUILayout.Button("Зібрати")) WsCatalog.Build();
                GUILayout.Space(Mathf.Max(0f, h - 30f));
                return;
            }
            if (_search != _searchWas || _cat != _catWas) Filter();
            GUILayout.Label("<color=#9A9A9A>" + _shownSrc.Count + ". Клік — повісити; ↔ — замінити вибрану річ.</color>", _small);
            _catScroll = GUILayout.BeginScrollView(_catScroll, GUILayout.Height(Mathf.Max(160f, h - 70f)));
            // One row per item; only the rows in view are drawn.
            var row = GUILayoutUtility.GetRect(240f, 34f * _shownSrc.Count);
            var first = Mathf.Max(0, Mathf.FloorToInt(_catScroll.y / 34f) - 1);
            var last = Mathf.Min(_shownSrc.Count - 1, first + Mathf.CeilToInt(h / 34f) + 2);
            for (var i = first; i <= last; i++)
            {
                var slot = new Rect(row.x, row.y + i * 34f, row.width, 32f);
                var sq = new Rect(slot.x + 2f, slot.y + 1f, 30f, 30f);
                // The label button fills the width left after the 30-px icon and the 30-px swap
                // button.
                var usR = new Rect(sq.xMax + 4f, slot.y, slot.width - sq.width - 40f, slot.height);
                var okR = new Rect(usR.xMax + 2f, slot.y, 30f, slot.height);
                DrawIcon(sq, _shownIcon[i]);
                // Clicking the name adds a new thing. The ↔ button replaces the source of the
                // selected thing instead.
                if (GUI.Button(usR, _shownLabel[i], _rowL)) AddThing(_shownSrc[i]);
                if (GUI.Button(okR, "↔"))
                {
                    // Without a valid selection the swap is refused. continue skips only the rest
                    // of this row.
                    if (_thing < 0 || _thing >= _cur.Things.Count) { _note = "Спершу вибери праворуч річ, яку замінити."; continue; }
                    _cur.Things[_thing].Src = _shownSrc[i];
                    _note = "Замінено.";
                }
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Rebuilds the three parallel lists (source, label, icon) for the current tab and search.
        /// Search words are lower-cased and split on spaces, and an entry must contain every word.
        /// The scroll goes back to the top.
        /// </summary>
        private void Filter()
        {
            _searchWas = _search;
            _catWas = _cat;
            _shownSrc.Clear(); _shownLabel.Clear(); _shownIcon.Clear();
            var words = (_search ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A negative category id means the workshop models tab.
            if (CatIds[_cat] < 0)
            {
                var all = WsFiles.List();
                // Gear models come first. The comparer treats every other pair as equal.
                all.Sort((a, b) => {
                    var ga = WsFiles.UseOf(a) == "gear"; var gb = WsFiles.UseOf(b) == "gear";
                    return ga == gb ? 0 : (ga ? -1 : 1);
                });
                foreach (var path in all)
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(path);
                    if (!Has(name.ToLowerInvariant(), words)) continue;
                    var use = WsFiles.UseOf(path);
                    // Workshop models are referenced as "model:" plus the file name without
                    // extension. AddThing and ThingName read this prefix.
                    _shownSrc.Add("model:" + name);
                    _shownLabel.Add(name + "\n<size=10><color=#9A9A9A>модель майстерні" + (use.Length > 0 ? " · " + use : "") + "</color></size>");
                    _shownIcon.Add(null);
                }
            }
            else
            {
                foreach (var e in WsCatalog.All)
                {
                    // Catalogue entries are matched against their Search text as stored.
                    if (e.Cat != CatIds[_cat]) continue;
                    if (!Has(e.Search, words)) continue;
                    _shownSrc.Add(e.Name);
                    // The label falls back to the prefab name. A second line names the prefab, and
                    // its mod unless it is "Гра".
                    _shownLabel.Add((e.Label.Length > 0 ? e.Label : e.Name) + "\n<size=10><color=#9A9A9A>" + e.Name + (e.Mod != "Гра" ? " · " + e.Mod : "") + "</color></size>");
                    _shownIcon.Add(e.Icon);
                }
            }
            _catScroll = Vector2.zero;
        }

        /// <summary>
        /// Ordinal substring test for every word. An empty word list matches everything.
        /// </summary>
        private static bool Has(string text, string[] words)
        {
            foreach (var w in words)
                if (text.IndexOf(w, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        private static void DrawIcon(Rect r, Sprite s)
        {
            // A missing sprite or texture shows an empty box in the icon's place.
            if (s == null || s.texture == null) { GUI.Box(r, ""); return; }
            var tr = s.textureRect;
            var t = s.texture;
            // Converts the sprite's pixel rect into texture coordinates, e.g. a 64×64 sprite at
            // (64,0) on a 256×256 sheet becomes (0.25, 0, 0.25, 0.25).
            GUI.DrawTextureWithTexCoords(r, t, new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
        }

        private void AddThing(string src)
        {
            // Default placement: on the head bone, 0.04 above it.
            var t = new Look.Thing { Src = src, Bone = "head", Pos = new Vector3(0f, 0.04f, 0f) };
            if (src.StartsWith("model:", StringComparison.Ordinal))
            {
                var m = LookThings.Model(src.Substring("model:".Length));
                t.Pos = Vector3.zero; // the model's own place on a crow — shelved parts sit where they were modelled
                if (m != null && m.Use == "gear")
                {
                    // put it where a body part belongs instead of floating on top of the crown
                    var slot = RavenGear.SlotOf(m);
                    // Gear models go to the bone their slot names. Legs go on the left leg with
                    // Pair set, so the other leg gets a mirrored copy. Neck goes on the neck, head
                    // on the beak, and any other slot on the back.
                    t.Bone = slot == "legs" ? "legl" : slot == "neck" ? "neck" : slot == "head" ? "beak" : "back";
                    t.Pair = slot == "legs";
                }
            }
            t.Scale = Vector3.one * LookThings.FirstScale(src); // back to how the game shows it, if you scaled it away
            t.Fx = WsCatalog.FxOnly(src); // the game's own light/spark emitters: on, and heard in the editor
            // The new thing is selected, so the Things column opens on it.
            _cur.Things.Add(t);
            _thing = _cur.Things.Count - 1;
            _note = "Повішено: " + ThingName(t) + ". Праворуч — куди і як.";
        }

        private static string ThingName(Look.Thing t)
        {
            // Model things are named by their file name. Catalogue things use the catalogue label
            // when the catalogue is built and has one, otherwise the raw source.
            if (t.Src.StartsWith("model:", StringComparison.Ordinal)) return t.Src.Substring("model:".Length);
            var l = WsCatalog.Ready ? WsCatalog.Label(t.Src) : "";
            return l.Length > 0 ? l : t.Src;
        }

        private void Things()
        {
            GUILayout.Label("Речі на вороні", _head);
            if (_cur.Things.Count == 0)
            {
                GUILayout.Label("<color=#9A9A9A>Ще нічого. Клацни річ ліворуч — вона з'явиться на голові ворона.</color>", _small);
                return;
            }
            // Each row shows the bone, and "+ пара" only when Pair is set and the bone really has
            // a mirror.
            for (var i = 0; i < _cur.Things.Count; i++)
            {
                var t = _cur.Things[i];
                var line = (i + 1) + ". " + ThingName(t) + "  <color=#9A9A9A>· " + LookThings.NameOf(t.Bone) + (t.Pair && LookThings.PairOf(t.Bone) != null ? " + пара" : "") + "</color>";
                if (GUILayout.Button(line, i == _thing ? _on : _rowL)) _thing = i;
            }
            // Nothing selected, or a stale index after removals, stops here with just the list.
            if (_thing < 0 || _thing >= _cur.Things.Count) return;
            var th = _cur.Things[_thing];
            GUILayout.Space(8f);
            GUILayout.Label("«" + ThingName(th) + "»", _head);
            GUILayout.Label("Де висить", _small);
            GUILayout.BeginHorizontal();
            for (var i = 0; i < LookThings.BoneIds.Length; i++)
            {
                // Four bone buttons per row.
                if (i > 0 && i % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Button(LookThings.BoneNames[i], th.Bone == LookThings.BoneIds[i] ? _on : _btn, GUILayout.Width(118f)))
                    th.Bone = LookThings.BoneIds[i];
            }
            GUILayout.EndHorizontal();
            // The pair toggle is offered only for bones that have a mirror bone.
            if (LookThings.PairOf(th.Bone) != null)
                if (GUILayout.Button(th.Pair ? "Пара: так — дзеркально і на другому боці" : "Пара: ні — лише на цьому боці", th.Pair ? _on : _btn))
                    th.Pair = !th.Pair;

            GUILayout.Space(6f);
            GUILayout.Label("Місце <color=#9A9A9A>(у розмірах ворона на плечі)</color>", _small);
            // world size of a crow, so steps mean something
            th.Pos.z = Axis("Вперед", th.Pos.z, 0.002f, 0.01f, "0.000");
            th.Pos.y = Axis("Вгору", th.Pos.y, 0.002f, 0.01f, "0.000");
            th.Pos.x = Axis("Вбік", th.Pos.x, 0.002f, 0.01f, "0.000");
            GUILayout.Label("Поворот, градуси", _small);
            th.Rot.x = Axis("Нахил", th.Rot.x, 5f, 15f, "0");
            th.Rot.y = Axis("Поворот", th.Rot.y, 5f, 15f, "0");
            th.Rot.z = Axis("Крен", th.Rot.z, 5f, 15f, "0");
            GUILayout.Label("Розмір", _small);
            GUILayout.BeginHorizontal();
            foreach (var m in new[] { 0.5f, 0.9f, 0.98f, 1.02f, 1.1f, 2f })
            {
                var scale = (float)m;
                // The buttons multiply the whole scale vector. Labels derive from the factor: 0.9
                // shows "−10%", 1.02 "+2%", 0.5 "×½", 2 "×2". Factors compound, so +10% then −10%
                // gives 0.99, not 1.
                if (GUILayout.Button(scale < 1f ? (scale == 0.5f ? "×½" : "−" + Mathf.RoundToInt((1f - scale) * 100f) + "%") : (scale == 2f ? "×2" : "+" + Mathf.RoundToInt((scale - 1f) * 100f) + "%")))
                    th.Scale *= scale;
            }
            GUILayout.EndHorizontal();
            // Scale steps are 2% and 10% of the current value, so they stay useful at any size.
            // The reset goes back to the source's first scale rather than 0.
            th.Scale.x = Axis("Ширина", th.Scale.x, th.Scale.x * 0.02f, th.Scale.x * 0.1f, "0.000", LookThings.FirstScale(th.Src));
            th.Scale.y = Axis("Висота", th.Scale.y, th.Scale.y * 0.02f, th.Scale.y * 0.1f, "0.000", LookThings.FirstScale(th.Src));
            th.Scale.z = Axis("Довжина", th.Scale.z, th.Scale.z * 0.02f, th.Scale.z * 0.1f, "0.000", LookThings.FirstScale(th.Src));

            GUILayout.Space(6f);
            if (GUILayout.Button(th.Tinted ? "Свій колір" : "Колір як у грі", th.Tinted ? _on : _btn, GUILayout.Width(160f)))
                th.Tinted = !th.Tinted;
            // ColorEditRaw puts _dirty back as it was: a thing's tint is no reason to repaint the
            // body.
            if (th.Tinted) ColorEditRaw("thing" + _thing, ref th.Tint);
            var picked = th.Src.StartsWith("model:", StringComparison.Ordinal);
            // The live-effect toggle appears only for catalogue items that have effects but are
            // not effect-only. Effect-only items always have Fx on from AddThing.
            if (!picked && !WsCatalog.FxOnly(th.Src) && WsCatalog.HasFx(th.Src))
                if (GUILayout.Button(th.Fx ? "Живий ефект: є (вогник, іскри, світло)" : "Живий ефект: нема", th.Fx ? _on : _btn))
                    th.Fx = !th.Fx;

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Копія"))
            {
                // The clone goes right after the original and becomes the selection.
                _cur.Things.Insert(_thing + 1, th.Clone());
                _thing++;
            }
            if (GUILayout.Button("Скинути місце"))
            {
                // Resets to the same defaults AddThing uses. The bone is left as it is.
                th.Pos = picked ? Vector3.zero : new Vector3(0f, 0.04f, 0f);
                th.Rot = Vector3.zero;
                th.Scale = Vector3.one * LookThings.FirstScale(th.Src);
            }
            if (GUILayout.Button("Зняти"))
            {
                _cur.Things.RemoveAt(_thing);
                // The selection stays on the same index, or moves to the new last one. An emptied
                // list gives -1.
                _thing = Mathf.Min(_thing, _cur.Things.Count - 1);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9A9A9A>Вперед — куди дивиться ворон. Річ рухається разом зі своєю кісткою: голова крутиться, крила махають. «Зберегти» ліворуч — і Провідник у ній (речі з майстерні та ассети — лише поки файли читаються).</color>", _small);
        }

        // One axis with -/+ (step and big), the value, and a reset button.
        private float Axis(string label, float v, float step, float big, string fmt, float reset = 0f)
        {
            // Buttons change the value in two step sizes. The value is printed with the invariant
            // culture, so the decimal separator does not follow the system locale. The last button
            // sets the reset value and shows "0" when that is zero and "1" otherwise.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(80f));
            if (GUILayout.Button("−−", GUILayout.Width(32f))) v -= big;
            if (GUILayout.Button("−", GUILayout.Width(28f))) v -= step;
            GUILayout.Label(v.ToString(fmt, CultureInfo.InvariantCulture), GUILayout.Width(60f));
            if (GUILayout.Button("+", GUILayout.Width(28f))) v += step;
            if (GUILayout.Button("++", GUILayout.Width(32f))) v += big;
            if (GUILayout.Button(reset == 0f ? "0" : "1", GUILayout.Width(26f))) v = reset;
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>
        /// A real tab change cancels an armed delete and drops any waiting action unrun.
        /// </summary>
        private void Mode(int m)
        {
            if (m == _mode) return;
            _mode = m;
            _confirmDelete = false;
            _pendingAsk = null;
        }

        /// <summary>
        /// Same text-compare rule as Changed, against the code last loaded or saved for the def.
        /// </summary>
        private bool FxChanged { get { return _fx != null && _fx.Code() != _fxSaved; } }

        /// <summary>
        /// Effects counterpart of Ask. It shares _pendingAsk, and the confirmation row is drawn in
        /// FxLeft.
        /// </summary>
        private void AskFx(Action a)
        {
            if (FxChanged) { _pendingAsk = a; return; }
            _pendingAsk = null;
            a();
        }

        /// <summary>
        /// A blank baseline keeps a new def counting as unsaved.
        /// </summary>
        private void NewFx()
        {
            _fx = new RavenFxDef();
            _fxSaved = "";
        }

        /// <summary>
        /// Edits go to a copy. The Id is set from the source so saving replaces the library entry.
        /// </summary>
        private void PickFx(RavenFxDef d)
        {
            _fx = d.Copy();
            _fx.Id = d.Id;
            _fxSaved = _fx.Code();
            // Trails are shown with the raven circling.
            if (_fx.Trail) LookStage.Pose = 2; // a trail shows only while the raven flies
        }

        private void FxLeft(float height)
        {
            GUILayout.Label("Наші ефекти", _head);
            var lib = FxLib.All();
            _fxLibScroll = GUILayout.BeginScrollView(_fxLibScroll, GUILayout.Height(height * 0.24f));
            if (lib.Count == 0)
                GUILayout.Label("<color=#9A9A9A>Ще жодного. Вибери нижче основу з гри — і збережи.</color>", _small);
            // A def is highlighted only when its id is non-empty and matches, so an unsaved copy
            // (empty id) highlights nothing.
            foreach (var d in lib)
                if (GUILayout.Button(d.Name + "  <color=#9A9A9A>· " + (d.Trail ? "слід" : "аура") + "</color>", _fx != null && _fx.Id == d.Id && d.Id.Length > 0 ? _on : _rowL))
                    AskFx(() => PickFx(d));
            GUILayout.EndScrollView();
            if (!RavenLooks.FromFiles)
                GUILayout.Label("<color=#FF9A7A>Файли ефектів читаються лише з «Outfits all for tuning» = true.</color>", _small);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Новий")) AskFx(NewFx);
            // Clears the id so saving makes a new library entry. The current edits carry into the
            // copy.
            if (GUILayout.Button("Копія") && _fx != null)
            {
                var d = _fx.Copy();
                d.Id = "";
                d.Name = _fx.Name + " (копія)";
                _fx = d;
                _fxSaved = "";
            }
            // Only a def with an id can be deleted.
            GUI.enabled = _fx != null && _fx.Id.Length > 0;
            if (GUILayout.Button(_confirmDelete ? "Точно?" : "Видалити", _confirmDelete ? _on : _btn))
            {
                if (_confirmDelete)
                {
                    FxLib.Delete(_fx);
                    // Also removes the effect from the current look's list. That change reaches
                    // disk only when the look is saved.
                    _cur.Fx.Remove(_fx.Id);
                    NewFx();
                    _confirmDelete = false;
                    _note = "Ефект видалено.";
                }
                else _confirmDelete = true;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (_fx != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Назва", GUILayout.Width(48f));
                _fx.Name = GUILayout.TextField(_fx.Name);
                GUILayout.EndHorizontal();
                // Saving needs both a change and a chosen base.
                GUI.enabled = FxChanged && !string.IsNullOrEmpty(_fx.Base);
                if (GUILayout.Button(FxChanged ? "<b>Зберегти ефект</b> •" : "Зберегти ефект", _btn, GUILayout.Height(28f)))
                {
                    FxLib.Save(_fx);
                    _fxSaved = _fx.Code();
                    _lookFxKind = ""; // the raven may already wear it: hang it again
                    _note = "Збережено: fx/" + _fx.Id + ".txt. Щоб ворон його носив — «Кольори» → «Ефекти з бібліотеки».";
                }
                GUI.enabled = true;
            }
            if (_pendingAsk != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("<color=#FFB060>Не збережено.</color>", _small);
                if (GUILayout.Button("Кинути")) { var a = _pendingAsk; _pendingAsk = null; a(); }
                if (GUILayout.Button("Лишитись")) _pendingAsk = null;
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6f);
            GUILayout.Label("Основа з гри", _head);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Пошук", GUILayout.Width(48f));
            _fxSearch = GUILayout.TextField(_fxSearch ?? "");
            if (GUILayout.Button("×", GUILayout.Width(24f))) _fxSearch = "";
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            for (var i = 0; i < FxCatNames.Length; i++)
                if (GUILayout.Button(FxCatNames[i], i == _fxCat ? _on : _btn)) _fxCat = i;
            GUILayout.EndHorizontal();
            if (_fxSearch != _fxSearchWas || _fxCat != _fxCatWas) FxFilter();
            GUILayout.Label("<color=#9A9A9A>" + _fxShown.Count + ". Клік — взяти за основу цього ефекту.</color>", _small);
            // The base list is drawn virtually like the catalogue, with 24-px rows and a viewport
            // of at least 120 px.
            var fxh = Mathf.Max(120f, height * 0.42f);
            _fxScroll = GUILayout.BeginScrollView(_fxScroll, GUILayout.Height(fxh));
            var fxrow = GUILayoutUtility.GetRect(240f, 24f * _fxShown.Count);
            var fxFirst = Mathf.Max(0, Mathf.FloorToInt(_fxScroll.y / 24f) - 1);
            var fxLast = Mathf.Min(_fxShown.Count - 1, fxFirst + Mathf.CeilToInt(fxh / 24f) + 2);
            for (var i = fxFirst; i <= fxLast; i++)
            {
                var l = _fxShown[i];
                var r = new Rect(fxrow.x, fxrow.y + i * 24f, fxrow.width, 22f);
                // Own bases are marked as ours. Game bases show whether they loop or flash, plus a
                // light marker when they have lights.
                var kind = l.Src.StartsWith("ours:", StringComparison.Ordinal) ? "наше" : (l.Loop ? "живий" : "спалах") + (l.Lights > 0 ? " · світло" : "");
                var was = _fx != null && _fx.Base == l.Src;
                // Clicks do nothing without a def to receive the base.
                if (GUI.Button(r, l.Label + "  <color=#9A9A9A>" + kind + "</color>", was ? _on : _rowL) && _fx != null)
                {
                    // a name of their own stays; otherwise name it after what it came from
                    var named = _fx.Name != "Новий ефект" && _fx.Name.Length > 0;
                    // Replacing the base changes the def's shape, so SyncFx builds a new fixture.
                    _fx.Base = l.Src;
                    if (!named) _fx.Name = l.Label;
                }
            }
            GUILayout.EndScrollView();
            if (_note.Length > 0) GUILayout.Label(_note, _small);
        }

        private string _fxSearch = "";
        private int _fxCatWas = -1;
        private readonly List<FxLib.Base> _fxShown = new List<FxLib.Base>();

        /// <summary>
        /// Tabs: 0 shows only own ("ours:") bases, 1 game bases that loop, 2 game bases that flash,
        /// 3 everything. Every search word must appear in the lower-cased label.
        /// </summary>
        private void FxFilter()
        {
            _fxSearchWas = _fxSearch;
            _fxCatWas = _fxCat;
            _fxShown.Clear();
            var words = (_fxSearch ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var b in FxLib.Bases())
            {
                var ours = b.Src.StartsWith("ours:", StringComparison.Ordinal);
                if (_fxCat == 0 && !ours) continue;
                if (_fxCat == 1 && (ours || !b.Loop)) continue;
                if (_fxCat == 2 && (ours || !b.Flash)) continue;
                if (!Has(b.Label.ToLowerInvariant(), words)) continue;
                _fxShown.Add(b);
            }
            _fxScroll = Vector2.zero;
        }

        private void FxEditor()
        {
            if (_fx == null) return;
            GUILayout.Label("«" + _fx.Name + "»", _head);
            GUILayout.Label(string.IsNullOrEmpty(_fx.Base) ? "<color=#FFB060>Основа ще не вибрана: клацни щось ліворуч у «Основа з гри».</color>" : "Основа: <b>" + FxLib.LabelOf(_fx.Base) + "</b>", _small);

            GUILayout.Space(6f);
            GUILayout.Label("Для чого", _small);
            GUILayout.BeginHorizontal();
            // Switching to aura leaves the circling pose for sitting. Switching to trail starts
            // circling so the trail can be seen.
            if (GUILayout.Button("Аура — завжди на вороні", !_fx.Trail ? _on : _btn)) { _fx.Kind = "aura"; if (LookStage.Pose == 2) LookStage.Pose = 0; }
            if (GUILayout.Button("Слід — коли летить", _fx.Trail ? _on : _btn)) { _fx.Kind = "trail"; LookStage.Pose = 2; }
            GUILayout.EndHorizontal();
            if (_fx.Trail)
                GUILayout.Label("<color=#9A9A9A>На сцені ворон кружляє, щоб було видно слід.</color>", _small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_fx.Rune ? (_fx.Trail ? "Руна Геймдаля ✓" : "Руна Бальдра ✓") : "Не руна", _fx.Rune ? _on : _btn))
                _fx.Rune = !_fx.Rune;
            GUILayout.EndHorizontal();
            if (_fx.Rune)
            {
                GUILayout.Label("Опис для книги (коротко, що дає руна)", _small);
                var desc = GUILayout.TextField(_fx.Desc);
                if (desc != _fx.Desc) _fx.Desc = desc;
                // The wear command uses h for a trail rune and b for an aura rune. It shows a
                // placeholder until the def has an id.
                GUILayout.Label("<color=#9A9A9A>Одягнути: raven wear " + (_fx.Trail ? "h " : "b ") + (string.IsNullOrEmpty(_fx.Id) ? "<id після збереження>" : _fx.Id) + "</color>", _small);
            }

            GUILayout.Label("Де на вороні", _small);
            GUILayout.BeginHorizontal();
            for (var i = 0; i < LookThings.BoneIds.Length; i++)
            {
                if (i > 0 && i % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Button(LookThings.BoneNames[i], _fx.Bone == LookThings.BoneIds[i] ? _on : _btn, GUILayout.Width(118f)))
                    _fx.Bone = LookThings.BoneIds[i];
            }
            GUILayout.EndHorizontal();
            // Effect offsets use coarser steps than things: 0.005 and 0.02.
            _fx.At.z = Axis("Вперед", _fx.At.z, 0.005f, 0.02f, "0.000");
            _fx.At.y = Axis("Вгору", _fx.At.y, 0.005f, 0.02f, "0.000");
            _fx.At.x = Axis("Вбік", _fx.At.x, 0.005f, 0.02f, "0.000");

            GUILayout.Space(6f);
            if (GUILayout.Button(_fx.Tinted ? "Свій колір" : "Колір як у грі", _fx.Tinted ? _on : _btn, GUILayout.Width(160f)))
                _fx.Tinted = !_fx.Tinted;
            if (_fx.Tinted) ColorEditRaw("fx", ref _fx.Tint);

            GUILayout.Space(6f);
            // These sliders do not touch _dirty. SyncFx sees the changed Code() and retunes the
            // fixture.
            _fx.Size = FxSlider("Розмір", _fx.Size, 0.1f, 5f);
            _fx.Amount = FxSlider("Кількість", _fx.Amount, 0f, 5f);
            _fx.Speed = FxSlider("Швидкість", _fx.Speed, 0.1f, 3f);
            _fx.Life = FxSlider("Довше живе", _fx.Life, 0.2f, 3f);

            GUILayout.BeginHorizontal();
            // Replays the living fixture. It does nothing when none is up.
            if (GUILayout.Button("▶ Ще раз") && _fxOn != null) _fxOn.Again();
            // Puts the multipliers back to 1, drops the tint and centres the offset. Bone, kind
            // and base stay.
            if (GUILayout.Button("Усе як у грі")) { _fx.Size = _fx.Amount = _fx.Speed = _fx.Life = 1f; _fx.Tinted = false; _fx.At = Vector3.zero; }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.Label("<color=#9A9A9A>Так: 1) основа ліворуч, 2) для чого і де, 3) колір і повзунки, 4) «Зберегти ефект». Потім у «Кольори» постав йому галочку — і вигляд (Провідник) його носить.</color>", _small);
        }

        private float FxSlider(string label, float v, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            var f = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(200f));
            GUILayout.Label("×" + f.ToString("0.00", CultureInfo.InvariantCulture), GUILayout.Width(50f));
            // The "1" button returns the multiplier to the game's value.
            if (GUILayout.Button("1", GUILayout.Width(24f))) f = 1f;
            GUILayout.EndHorizontal();
            return f;
        }

        private void LookFxList()
        {
            GUILayout.Label("Ефекти з бібліотеки", _head);
            var lib = FxLib.All();
            if (lib.Count == 0) { GUILayout.Label("<color=#9A9A9A>Бібліотека порожня — зроби ефект у вкладці «Ефекти».</color>", _small); return; }
            foreach (var d in lib)
            {
                // Ticking adds or removes the id in the look's Fx list. SyncFx notices through its
                // signature.
                var has = _cur.Fx.Contains(d.Id);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(has ? "✓" : "–", has ? _on : _btn, GUILayout.Width(26f)))
                {
                    if (has) _cur.Fx.Remove(d.Id); else _cur.Fx.Add(d.Id);
                }
                GUILayout.Label(d.Name + "  <color=#9A9A9A>· " + (d.Trail ? "слід" : "аура") + " · " + LookThings.NameOf(d.Bone) + "</color>", _small);
                GUILayout.EndHorizontal();
            }
            // Ids the look refers to but the library no longer has are listed as missing.
            foreach (var id in _cur.Fx)
                if (FxLib.Find(id) == null)
                    GUILayout.Label("<color=#FF9A7A>«" + id + "» — нема в бібліотеці.</color>", _small);
        }

        // The "why is it white?" report: the same raven with one piece changed at a time,
        // and every number the shader is given — so the answer is a fact, not a guess.
        private void LightDiag()
        {
            // Writes twelve renders and a text report into a _diag folder under the looks
            // directory. The renders cover game and look materials in studio and world light, the
            // look with one property class reverted or removed at a time, and both without lamps.
            if (LookStage.Model == null || LookStage.Originals == null) { _note = "Сцена не готова."; return; }
            var dir = System.IO.Path.Combine(RavenLooks.Dir, "_diag");
            System.IO.Directory.CreateDirectory(dir);
            var game = LookStage.Originals;
            // Without a successful paint, the look shots show the game materials.
            var look = _paintedOk ? RavenLooks.Dress(_live, game) : game;
            var studio = LookStage.Studio;
            var made = new List<Material>();
            var sb = new System.Text.StringBuilder();
            try
            {
                Shot(dir, "01_game_studio", game, true, true);
                Shot(dir, "02_look_studio", look, true, true);
                Shot(dir, "03_game_world", game, false, true);
                Shot(dir, "04_look_world", look, false, true);
                // Each variant copies the body materials of the look, applies one change, and
                // registers the copy in made for cleanup.
                Shot(dir, "05_look_no_sheen", Variant(look, game, made, (m, o) =>
                {
                    foreach (var n in new[] { "_Metallic", "_MetalGloss", "_Glossiness" })
                        if (m.HasProperty(n)) m.SetFloat(n, o.GetFloat(n));
                    if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", o.GetColor("_MetalColor"));
                }), true, true);
                Shot(dir, "06_look_no_metal", Variant(look, game, made, (m, o) =>
                {
                    foreach (var n in new[] { "_Metallic", "_MetalGloss", "_Glossiness" })
                        if (m.HasProperty(n)) m.SetFloat(n, 0f);
                }), true, true);
                Shot(dir, "07_look_no_rain", Variant(look, game, made, (m, o) =>
                {
                    m.DisableKeyword("_ADDRAIN_ON");
                    if (m.HasProperty("_AddRain")) m.SetFloat("_AddRain", 0f);
                }), true, true);
                Shot(dir, "08_look_no_glow", Variant(look, game, made, (m, o) =>
                {
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                }), true, true);
                Shot(dir, "09_look_no_normal", Variant(look, game, made, (m, o) =>
                {
                    m.DisableKeyword("_NORMALMAP");
                    if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                }), true, true);
                // Isolates the texture's part: look materials with the game's own main texture.
                Shot(dir, "10_look_game_texture", Variant(look, game, made, (m, o) => { m.mainTexture = o.mainTexture; }), true, true);
                Shot(dir, "11_look_no_lamps", look, true, false);
                Shot(dir, "12_game_no_lamps", game, true, false);

                // Global shader values and render settings are logged with the per-material
                // properties, so shots can be compared against the numbers.
                sb.Append("Light diag ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                  .Append("\nglobals: _Wet ").Append(Shader.GetGlobalFloat("_Wet"))
                  .Append(" _AmbientColor ").Append(Shader.GetGlobalColor("_AmbientColor"))
                  .Append(" _SunColor ").Append(Shader.GetGlobalColor("_SunColor"))
                  .Append(" _SunDir ").Append(Shader.GetGlobalVector("_SunDir"))
                  .Append("\nRenderSettings: ambient ").Append(RenderSettings.ambientMode).Append(' ').Append(RenderSettings.ambientLight)
                  .Append(" fog ").Append(RenderSettings.fog).Append(' ').Append(RenderSettings.fogColor).Append(' ').Append(RenderSettings.fogDensity)
                  .Append(" reflection ").Append(RenderSettings.defaultReflectionMode).Append(' ').Append(RenderSettings.reflectionIntensity).Append('\n');
                for (var i = 0; i < game.Length; i++)
                {
                    if (!RavenLooks.IsBody(game[i])) continue;
                    Props(sb, "GAME", game[i]);
                    // A look material is dumped only when it differs from the game's in the same
                    // slot.
                    if (look[i] != game[i]) Props(sb, "LOOK", look[i]);
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "light_report.txt"), sb.ToString());
                _note = "Знімки готові: looks/_diag/light_*.png і light_report.txt. Скажи мені — я подивлюся сам.";
            }
            catch (Exception e)
            {
                _note = "Знімки не вдалися: " + e.Message;
                Perches.Log("light diag: " + e);
            }
            finally
            {
                LookStage.Studio = studio;
                LookStage.NoLamps = false;
                foreach (var mat in made)
                    if (mat != null) Destroy(mat);
                // Shot replaced the stage's materials, so Update has to show the current look
                // again.
                _shown = -1;
            }
        }

        /// <summary>
        /// Returns a per-slot array. Body slots get a fresh copy of the look material with change
        /// applied, reading the game material as reference. Other slots reuse the look's material.
        /// The caller owns the copies through made.
        /// </summary>
        private static Material[] Variant(Material[] look, Material[] orig, List<Material> made, Action<Material, Material> change)
        {
            var r = new Material[look.Length];
            for (var k = 0; k < look.Length; k++)
            {
                if (!RavenLooks.IsBody(orig[k])) { r[k] = look[k]; continue; }
                var m = new Material(look[k]);
                m.hideFlags = HideFlags.HideAndDontSave;
                change(m, orig[k]);
                made.Add(m);
                r[k] = m;
            }
            return r;
        }

        /// <summary>
        /// Order matters: the materials and lighting are set before the render, and the render
        /// before the PNG is saved.
        /// </summary>
        private static void Shot(string dir, string name, Material[] mats, bool studio, bool lamps)
        {
            LookStage.Show(mats);
            LookStage.Studio = studio;
            LookStage.NoLamps = !lamps;
            LookStage.Render();
            LookStage.Save(System.IO.Path.Combine(dir, "light_" + name + ".png"));
        }

        /// <summary>
        /// Dumps every property the shader declares by type: colour, vector, texture (name, size,
        /// format, or none) and, for the rest, a float printed invariantly.
        /// </summary>
        private static void Props(System.Text.StringBuilder sb, string what, Material m)
        {
            sb.Append("\n").Append(what).Append(" ").Append(m.name).Append(" / ").Append(m.shader.name).Append("\n  keywords: ")
              .Append(string.Join(" ", m.shaderKeywords)).Append("\n");
            var s = m.shader;
            for (var i = 0; i < s.GetPropertyCount(); i++)
            {
                var n = s.GetPropertyName(i);
                var t = s.GetPropertyType(i);
                sb.Append("  ").Append(n).Append(" = ");
                if (t == UnityEngine.Rendering.ShaderPropertyType.Color) sb.Append(m.GetColor(n));
                else if (t == UnityEngine.Rendering.ShaderPropertyType.Vector) sb.Append(m.GetVector(n));
                else if (t == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    var tx = m.GetTexture(n);
                    sb.Append(tx == null ? "none" : (tx.name + " " + tx.width + "x" + tx.height + " " + tx.graphicsFormat));
                }
                else sb.Append(m.GetFloat(n).ToString(CultureInfo.InvariantCulture));
                sb.Append("\n");
            }
        }

        /// <summary>
        /// Flips a look flag and marks the look for repainting.
        /// </summary>
        private void Toggle(ref bool v, string yes, string no)
        {
            if (GUILayout.Button(v ? yes : no, v ? _on : _btn, GUILayout.Width(160f))) { v = !v; _dirty = true; }
        }

        /// <summary>
        /// Marks the look dirty only for movement above 1e-5, so an idle slider does not cause
        /// repaints. It uses one decimal when max exceeds 2 and two otherwise.
        /// </summary>
        private float Slider(string label, float v, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            var f = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(170f));
            GUILayout.Label(f.ToString(max > 2f ? "0.0" : "0.00", CultureInfo.InvariantCulture), GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            if (Mathf.Abs(f - v) > 1e-5f) _dirty = true;
            return f;
        }

        /// <summary>
        /// Draws a plain colour patch by tinting the white texture through GUI.color, then restores
        /// the tint so later controls are unaffected.
        /// </summary>
        private void Box(Color c, float w)
        {
            var r = GUILayoutUtility.GetRect(w, 18f, GUILayout.Width(w), GUILayout.Height(18f));
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 2f, r.width - 2f, r.height - 4f), Texture2D.whiteTexture);
            GUI.color = was;
        }

        // A clickable coloured square, pre-filled-square style.
        private bool Swatch(Color c, bool picked)
        {
            var r = GUILayoutUtility.GetRect(22f, 20f, GUILayout.Width(22f), GUILayout.Height(20f));
            var click = GUI.Button(r, "");
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), Texture2D.whiteTexture);
            GUI.color = was;
            if (picked) GUI.Label(new Rect(r.x + 7f, r.y + 1f, r.width, r.height), "<b>•</b>", _small);
            return click;
        }

        /// <summary>
        /// For colours that do not belong to the painted body: edits are made without leaving the
        /// look dirty.
        /// </summary>
        private void ColorEditRaw(string key, ref Color c)
        {
            var was = _dirty;
            ColorEdit(key, ref c);
            _dirty = was;
        }

        // A row of filled colours, one single-line text box with the hex code you can
        // type or paste, and Hue / Saturation / Brightness — the whole recolouring, in one
        // place.
        private void ColorEdit(string key, ref Color c)
        {
            GUILayout.BeginHorizontal();
            for (var i = 0; i < Swatches.Length; i++)
                if (Swatch(Swatches[i], c == Swatches[i])) { c = Swatches[i]; _hsv.Remove(key); _dirty = true; }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Код #", GUILayout.Width(44f));
            var code = ColorUtility.ToHtmlStringRGB(c);
            var id = "look_hex_" + key;
            string shown;
            // While this hex field has focus, it shows the text as typed rather than the current
            // colour, so a half-typed code such as "FF8" is not overwritten every frame.
            if (!(GUI.GetNameOfFocusedControl() == id && _fields.TryGetValue(id, out shown))) shown = code;
            GUI.SetNextControlName(id);
            var typed = GUILayout.TextField(shown, GUILayout.Width(80f));
            _fields[id] = typed;
            Color parsed;
            // A typed code applies only at six characters, when it parses, and when it differs
            // from the current colour. Example: "FF8" waits, "FF8800" applies.
            if (typed != shown && typed.Length == 6 && ColorUtility.TryParseHtmlString("#" + typed, out parsed) && ColorUtility.ToHtmlStringRGB(parsed) != code)
            { c = parsed; _hsv.Remove(key); _dirty = true; }
            Box(c, 60f);
            GUILayout.EndHorizontal();

            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            Vector3 saved;
            // RGB-to-HSV loses hue at zero saturation or brightness. The last slider HSV is reused
            // while it still maps back within 0.004 per channel of the colour, so dragging
            // saturation to 0 does not make the hue slider jump.
            if (_hsv.TryGetValue(key, out saved) && Near(Color.HSVToRGB(saved.x, saved.y, saved.z), c)) { h = saved.x; s = saved.y; v = saved.z; }
            var h2 = SliderRaw("Відтінок", h);
            var s2 = SliderRaw("Насиченість", s);
            var v2 = SliderRaw("Яскравість", v);
            // Only a moved slider writes the colour, and that HSV is remembered for the next
            // frame.
            if (h2 != h || s2 != s || v2 != v)
            {
                c = Color.HSVToRGB(h2, s2, v2);
                _hsv[key] = new Vector3(h2, s2, v2);
                _dirty = true;
            }
        }

        private static bool Near(Color a, Color b)
        { return Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f && Mathf.Abs(a.b - b.b) < 0.004f; }

        /// <summary>
        /// A 0–1 slider that shows a percent, e.g. 0.375 shows as 38%.
        /// </summary>
        private float SliderRaw(string label, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            var r = GUILayout.HorizontalSlider(v, 0f, 1f, GUILayout.Width(170f));
            GUILayout.Label(Mathf.RoundToInt(r * 100f) + "%", GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return r;
        }

        /// <summary>
        /// Frees the painted materials, the zone-preview copies and the world copy when the
        /// component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            _live.Free();
            FreeZoneMats();
            RemoveWorld();
        }

        private GUIStyle _on;
        private GUIStyle _btn;
        private GUIStyle _small;
        private GUIStyle _head;
        /// <summary>
        /// The working copy being edited. It is never the object held in the file or built-in
        /// lists.
        /// </summary>
        private Look _cur;
        private List<Look> _files = new List<Look>();
        /// <summary>
        /// Code() of the look when it was last picked or saved. Empty means never saved.
        /// </summary>
        private string _savedCode = "";
        /// <summary>
        /// True when the working copy came from a built-in look, which keeps Save enabled and
        /// governs which list highlights it.
        /// </summary>
        private bool _builtinPicked;
        private int _show; // 0 = look, 1 = zones, 2 = as in the game
        private int _zone = 1;
        private readonly RavenLooks.Painted _live = new RavenLooks.Painted();
        private bool _dirty = true;
        private bool _paintedOk;
        private float _paintAt;
        private int _paints;
        /// <summary>
        /// Last display key applied in Update. -1 forces the next frame to apply materials again.
        /// </summary>
        private int _shown = -1;
        /// <summary>
        /// The Originals array the key was applied for, compared by reference.
        /// </summary>
        private Material[] _shownFor;
        private Material[] _zoneMats;
        private bool _zoneMatsMunin;
        private GameObject _world;
        /// <summary>
        /// Which raven the world copy was made from, read in the same way as LookStage.Munin.
        /// </summary>
        private bool WorldMunin;
        private SkinnedMeshRenderer _worldSkin;
        private Material[] _worldOrig;
        private string _note = "";
        private Vector2 _leftScroll;
        private Vector2 _rightScroll;
        private Look.Part _clip;
        /// <summary>
        /// The last slider HSV per colour key, used to keep the hue steady through grey and black.
        /// </summary>
        private readonly Dictionary<string, Vector3> _hsv = new Dictionary<string, Vector3>();
        /// <summary>
        /// Text typed into each hex field, keyed by control name.
        /// </summary>
        private readonly Dictionary<string, string> _fields = new Dictionary<string, string>();
        private static readonly Color[] Swatches =
        {
            new Color(0.03f, 0.03f, 0.035f), new Color(0.12f, 0.12f, 0.13f), new Color(0.35f, 0.35f, 0.37f),
            new Color(0.72f, 0.74f, 0.78f), new Color(0.96f, 0.96f, 0.94f),
            new Color(0.85f, 0.78f, 0.62f), new Color(0.75f, 0.62f, 0.4f), new Color(0.95f, 0.75f, 0.25f),
            new Color(0.72f, 0.42f, 0.2f), new Color(0.5f, 0.22f, 0.1f), new Color(0.7f, 0.08f, 0.12f),
            new Color(0.35f, 0.02f, 0.04f), new Color(0.3f, 0.05f, 0.18f), new Color(0.35f, 0.15f, 0.55f),
            new Color(0.08f, 0.1f, 0.3f), new Color(0.35f, 0.6f, 0.95f), new Color(0.15f, 0.5f, 0.5f), new Color(0.25f, 0.4f, 0.15f)
        };
        /// <summary>
        /// Parallel to ForNames. "guide" and "rune" also change what the left column shows.
        /// </summary>
        private static readonly string[] ForIds = { "guide", "hugin", "munin", "any", "rune" };
        private static readonly string[] ForNames = { "Провідник", "Хугін", "Мунін", "будь-який", "Руна Фреї" };
        private int _mode; // 0 colours, 1 things, 2 effects
        private bool _more;
        /// <summary>
        /// Index into _cur.Things of the selected thing. -1 when none.
        /// </summary>
        private int _thing = -1;
        // the built-in "Fx" tab: its own special (kept away from the look's) and its edit state
        private RavenFxDef _fx;
        private FxOn _fxOn;
        /// <summary>
        /// An empty value means the current def was never saved.
        /// </summary>
        private string _fxSaved = "";   // what was last saved to the library
        private string _fxTuned = "";   // what the living fixture was last tuned to
        /// <summary>
        /// Signature of the look's own effects hung on the stage raven. Empty when none are hung or
        /// a rehang is wanted.
        /// </summary>
        private string _lookFxKind = "";
        /// <summary>
        /// Signature of the last fixture shape that failed to build.
        /// </summary>
        private string _fxFailed = "";
        private string _fxSearchWas;
        private int _fxCat;
        private Vector2 _fxScroll;
        private Vector2 _fxLibScroll;

        // Catalogue of pick-ups: a name search and the tabs. Lists are built on demand,
        // not per frame.
        private string _search = "";
        private int _cat; // 0 things, 1 buildings, 2 the world, 3 creatures, 4 assets, 5 models
        private string _searchWas;
        private int _catWas = -1;
        private Vector2 _catScroll;
        private readonly List<string> _shownSrc = new List<string>();
        private readonly List<string> _shownLabel = new List<string>();
        private readonly List<Sprite> _shownIcon = new List<Sprite>();
        private static readonly string[] CatNames = { "Речі", "Будівлі", "Світ", "Істоти", "Ассети", "Моделі" };
        /// <summary>
        /// Parallel to CatNames. Compared with the catalogue entries' Cat value, and -1 marks the
        /// workshop models tab.
        /// </summary>
        private static readonly int[] CatIds = { 2, 1, 3, 4, 5, -1 };
        /// <summary>
        /// Index 0 is own bases, 1 looping, 2 flashes, 3 all, as FxFilter applies them.
        /// </summary>
        private static readonly string[] FxCatNames = { "Наші листи", "Живі", "Спалахи vfx", "Усі" };
        private GUIStyle _rowL;
    }
}
