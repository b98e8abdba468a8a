/*
 * Draws and runs a panel tab for the people written as templates, plus the short director layout.
 * It lists the templates, shows a turnable preview, and edits body model, height, build, skin,
 * hair, beard and gear. It can also save a template under an id and name, and write a renderer and
 * shader report for a living body. Edits change the template in memory at once. Each edit calls
 * Changed, which sets _redressAt; Look later sees that time pass and redresses the living actors
 * that use the template. The gear, hair and beard palettes are built once by Lists into static
 * lists, and the Pick rows step through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex {
    internal partial class StoryPanel : MonoBehaviour {
        /// <summary>One of our people: a list on the left, a live picture beside it, their looks to edit, and a shelf underneath to fill later.</summary>
        private void Look() {
            // d is looked up before the list is drawn, so the pending redress below targets the
            // template that was open when the edit was made, even if another person is clicked
            // this frame.
            NpcDef d = NpcDefs.Find(_lookId);
            // Changed keeps pushing _redressAt forward, so this fires once, 0.25 s after the last
            // edit, and resetting it to -1 stops a repeat on the next frame.
            if (_redressAt > 0f && Time.unscaledTime >= _redressAt) {
                _redressAt = -1f;
                // Put the changed template back on everyone alive who wears it.
                if (d != null)
                    foreach (NpcActor a in NpcActor.Live)
                        if (a != null && a.Def != null && a.Def.Id == d.Id) a.Redress();
            }
            // Until the item database exists, Lists leaves _bySlot null and the next frame tries
            // again.
            Lists(); // prefab names are only safe to read once the world has loaded
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(180f));
            GUILayout.Label("Наші люди", _head);
            _peopleScroll = GUILayout.BeginScrollView(_peopleScroll, GUILayout.Height(520f));
            // Generated templates are left out of the list. The open template is drawn with the
            // _sel style.
            foreach (NpcDef x in NpcDefs.All())
                if (!x.Generated && GUILayout.Button(x.Name + "\n(" + x.Id + ")", x.Id == _lookId ? _sel : GUI.skin.button)) {
                    // Picking a person also refills both save boxes with that person's id and
                    // name, so saving right away writes back to the same file.
                    _lookId = x.Id;
                    _saveId = x.Id;
                    _saveNameNpc = x.Name;
                    // Swapping d here lets the picture and editor below show the new pick in this
                    // same frame.
                    d = x;
                }
            GUILayout.EndScrollView();
            GUILayout.Label("Поселенців мод одягає сам — тут лише ті, кого пишемо ми.", _hint);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            LookPicture(d);
            _lookScroll = GUILayout.BeginScrollView(_lookScroll);
            if (d == null)
                GUILayout.Label("Обери людину зліва.", _hint);
            else if (d.Odin)
                GUILayout.Label("Це тіло Одіна — його вигляд не міняється (лише ім'я в шаблоні).", _hint);
            else {
                GUILayout.Label("Зміни видно на картинці одразу, а на живих «" + d.Id + "» поруч — за мить. Щоб лишилось — «Зберегти» внизу.", _hint);

                // Which finished body the person wears.
                GUILayout.Label("Тіло", _head);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Чоловік", d.Model == 0 ? _sel : GUI.skin.button, GUILayout.Width(120f))) { d.Model = 0; Changed(); }
                if (GUILayout.Button("Жінка", d.Model == 1 ? _sel : GUI.skin.button, GUILayout.Width(120f))) { d.Model = 1; Changed(); }
                GUILayout.EndHorizontal();

                GUILayout.Label("Зріст і статура", _head);
                // The numbers a template stores, shown the way you would say them.
                NpcPersona p = NpcPersona.OfTemplate(d);
                // Trait returns the old value untouched unless the slider moved, and otherwise a
                // value snapped to twentieths. For example, a slider at 1.137 gives 1.15.
                float h = Trait("Зріст", p.Height, 0.8f, 1.25f, "×" + p.Height.ToString("0.00"));
                // Build is labelled thin below -0.15, heavy above 0.15 and ordinary between, so
                // 0.10 reads «звичайний 0.10».
                float b = Trait("Статура", p.Build, -1f, 1f, (p.Build < -0.15f ? "худий " : p.Build > 0.15f ? "огрядний " : "звичайний ") + p.Build.ToString("0.00"));
                // The 0.001 tolerance means SetTrait and a redress happen only on a real move, not
                // on every redraw.
                if (Mathf.Abs(h - p.Height) > 0.001f) { d.SetTrait("height", h); Changed(); }
                if (Mathf.Abs(b - p.Build) > 0.001f) { d.SetTrait("build", b); Changed(); }
                GUILayout.Label("Шкіра", _head);
                // ColourRow and Pick call Changed themselves, so these assignments need no call of
                // their own.
                d.Skin = ColourRow(d.Skin, SkinPresets, SkinNames);
                GUILayout.Label("Волосся й борода", _head);
                d.Hair = Pick("Зачіска", d.Hair, _hairs, true);
                d.Beard = Pick("Борода", d.Beard, _beards, true);
                d.HairColor = ColourRow(d.HairColor, HairPresets, HairNames);
                GUILayout.Label("Одяг і речі в руках", _head);
                // Each slot shows only the first gear entry that belongs to it. A change swaps
                // that one entry in d.Gear. Clearing only removes it, and filling an empty slot
                // only adds.
                for (int i = 0; i < SlotNames.Length; i++) {
                    string cur = InSlot(d, i);
                    string now = Pick(SlotNames[i], cur, _bySlot[i], true);
                    if (now != cur) {
                        if (cur.Length > 0) d.Gear.Remove(cur);
                        if (now.Length > 0) d.Gear.Add(now);
                    }
                }

                GUILayout.Space(10f);
                GUILayout.Label("Зберегти як шаблон", _head);
                GUILayout.BeginHorizontal();
                GUILayout.Label("id:", GUILayout.Width(40f));
                _saveId = GUILayout.TextField(_saveId, 40, GUILayout.Width(200f));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("ім'я:", GUILayout.Width(40f));
                _saveNameNpc = GUILayout.TextField(_saveNameNpc, 60, GUILayout.Width(200f));
                // Saving is enabled only when Story.GoodName accepts the id and the trimmed name
                // is non-empty.
                GUI.enabled = Story.GoodName(_saveId) && _saveNameNpc.Trim().Length > 0;
                if (GUILayout.Button("Зберегти", GUILayout.Width(110f))) Note = SaveDef(d);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.Label("Інший id — новий шаблон (цей лишається як був у файлі). Звички й репліки шаблону зберігаються як були.", _hint);
                GUILayout.Space(8f);
                // A report on the first living body with this template: every renderer, its material and its shader.
                NpcActor live = null;
                // The report is taken from the first living actor whose template id matches. With
                // none nearby, the button is greyed out.
                foreach (NpcActor z in NpcActor.Live)
                    if (z != null && z.Def != null && z.Def.Id == d.Id) { live = z; break; }
                GUI.enabled = live != null;
                if (GUILayout.Button(live != null ? "Діагностика тіла (для розписів і очей)" : "Діагностика тіла — потрібен живий «" + d.Id + "» поруч")) Note = Diagnose(live);
                GUI.enabled = true;
            }

            // This list of planned work is drawn whatever is selected, below the editor or the
            // hint.
            GUILayout.Space(14f);
            GUILayout.Label("Далі буде (ще не зроблено)", _head);
            GUILayout.Label("• Розписи на тілі — бойова фарба, татуювання, шрами, бруд, попіл: своя копія текстури тіла з візерунками по зонах (голова, тулуб, руки, ноги), як «Фарби» воронів.\n• Очі — колір і світіння (відлуння, Гейд з подихом Хель, Бальдр).\n• Колір одягу — перефарбувати плащ і тканину, щоб однакова броня не робила близнюків.\n• Розмір і пропорції — 0.9–1.1, ширші плечі, згорблений старий (перевірити, щоб не ламало анімацій).\n• Постава й хода — наші власні анімації на NPC (кульгає, вальяжно, втомлено).\n• Наші речі з Meshy — сумка з травами, амулет, шапка — як спорядження воронів.\n• Ефекти на тілі — туман, іскри, пір'я.\n• Відлуння — бліде, знебарвлене, зі світінням; чи вийде напівпрозорим — перевірити.\nПерший крок до розписів і очей — кнопка «Діагностика тіла» вище: я з її звіту побачу, що дозволяє шейдер тіла.", _hint);
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();
        }
        /// <summary>The person in their clothes, turned by dragging or by the buttons under the picture.</summary>
        private void LookPicture(NpcDef d) {
            // The column is always 368 wide, so the editor beside it does not jump when the
            // preview appears.
            GUILayout.BeginVertical(GUILayout.Width(368f));
            // The placeholder path still closes the vertical group and adds the same spacing
            // before returning, keeping the layout's Begin and End calls paired.
            if (d == null || d.Odin) {
                GUILayout.Label("Тут буде видно того, кого правиш.", _hint, GUILayout.Width(360f));
                GUILayout.EndVertical();
                GUILayout.Space(8f);
                return;
            }
            // Want names the template to render. Picture can still be null, for example before a
            // render exists, and then Problem may hold the reason.
            NpcPreview.Want(d);
            Texture pic = NpcPreview.Picture;
            // A fixed 360×480 rectangle is reserved every pass, so the mouse test below works on
            // layout and input passes as well as repaint.
            Rect r = GUILayoutUtility.GetRect(360f, 480f, GUILayout.Width(360f), GUILayout.Height(480f));
            // Drawing only on Repaint avoids drawing the texture during layout and input passes.
            if (pic != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(r, pic, ScaleMode.ScaleToFit, false);
            if (pic == null && NpcPreview.Problem.Length > 0) GUI.Label(r, NpcPreview.Problem, _warn);
            Event e = Event.current;
            // A drag starts only inside the picture but ends on a mouse-up anywhere. Each pixel of
            // sideways drag turns the model 0.6°, so 100 px to the right gives -60°.
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) { _drag = true; e.Use(); }
            else if (e.type == EventType.MouseUp) _drag = false;
            else if (e.type == EventType.MouseDrag && _drag) { NpcPreview.Yaw -= e.delta.x * 0.6f; e.Use(); }
            GUILayout.BeginHorizontal(GUILayout.Width(360f));
            // RepeatButton fires every frame the button is down, so holding it keeps turning.
            if (GUILayout.RepeatButton("<", GUILayout.Width(40f))) NpcPreview.Yaw += 90f * Time.unscaledDeltaTime;
            if (GUILayout.Button("Обличчям")) NpcPreview.Yaw = 0f;
            if (GUILayout.Button("Боком")) NpcPreview.Yaw = 90f;
            if (GUILayout.Button("Спиною")) NpcPreview.Yaw = 180f;
            if (GUILayout.RepeatButton(">", GUILayout.Width(40f))) NpcPreview.Yaw -= 90f * Time.unscaledDeltaTime;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(GUILayout.Width(360f));
            // Each preset shot gets a button, and the current one is highlighted.
            for (int i = 0; i < NpcPreview.Shots.Length; i++)
                if (GUILayout.Button(NpcPreview.Shots[i], NpcPreview.Shot == i ? _sel : GUI.skin.button)) NpcPreview.Shot = i;
            GUILayout.EndHorizontal();
            GUILayout.Label("Тягни мишкою по картинці, щоб повернути.", _hint);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        /// <summary>Someone's shape or paint just changed: dress the living ones again shortly.</summary>
        private void Changed() {
            // Each call moves the deadline, so a slider dragged for two seconds redresses once, a
            // quarter second after it stops.
            _redressAt = Time.unscaledTime + 0.25f; // let the slider settle first
        }
        /// <summary>A named look — height, build: a slider with its value in words beside it.</summary>
        private float Trait(string label, float v, float lo, float hi, string shown) {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            float now = GUILayout.HorizontalSlider(v, lo, hi, GUILayout.Width(260f));
            GUILayout.Label(shown, _hint);
            GUILayout.EndHorizontal();
            // Returning v exactly when the slider did not move keeps an unrounded stored value
            // from being snapped just by opening the panel.
            if (Mathf.Abs(now - v) <= 0.001f) return v;
            // A whole twentieth, not a run of digits.
            return Mathf.Clamp(Mathf.Round(now * 20f) / 20f, lo, hi);
        }
        /// <summary>A colour by its stops, then by eye — RGB in 0–1, which is what the Hair and SkinColor in the body list are.</summary>
        private Vector3 ColourRow(Vector3 c, Vector3[] presets, string[] names) {
            GUILayout.BeginHorizontal();
            // Presets are laid out three to a row: index 3 closes the first row and starts the
            // next.
            for (int i = 0; i < presets.Length; i++) {
                if (i > 0 && i % 3 == 0) {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                }
                if (GUILayout.Button(names[i])) {
                    c = presets[i];
                    Changed();
                }
            }
            GUILayout.EndHorizontal();
            // before is taken after the preset buttons, so the comparison below only catches
            // slider moves. The preset path has already called Changed.
            Vector3 before = c;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Ч", GUILayout.Width(14f));
            c.x = GUILayout.HorizontalSlider(c.x, 0f, 1f, GUILayout.Width(110f));
            GUILayout.Label("З", GUILayout.Width(14f));
            c.y = GUILayout.HorizontalSlider(c.y, 0f, 1f, GUILayout.Width(110f));
            GUILayout.Label("С", GUILayout.Width(14f));
            c.z = GUILayout.HorizontalSlider(c.z, 0f, 1f, GUILayout.Width(110f));
            GUILayout.Label(c.x.ToString("0.00") + " " + c.y.ToString("0.00") + " " + c.z.ToString("0.00"), _hint);
            GUILayout.EndHorizontal();
            // Unity's Vector3 != uses a small tolerance, so tiny float noise does not trigger a
            // redress.
            if (c != before) Changed();
            return c;
        }
        /// <summary>One choice from an ordered palette — ◀ ▶ walk it.</summary>
        private string Pick(string label, string cur, List<string> all, bool none) {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            // IndexOf gives -1 for an empty or unlisted value. ◀ then jumps to the last item and ▶
            // to the first. ◀ on the first item wraps to the last.
            int i = all.IndexOf(cur);
            string now = cur;
            // An empty palette yields "", so the arrows can only clear the choice.
            if (GUILayout.Button("◀", GUILayout.Width(34f))) now = all.Count == 0 ? "" : all[i <= 0 ? all.Count - 1 : i - 1];
            // The item's own name first, the prefab in brackets — names are what mean anything when you are dressing someone.
            GUILayout.Label(cur.Length > 0 ? ItemName(cur) + "  (" + cur + ")" : "— нема —", GUILayout.Width(220f));
            // With three items, ▶ on index 2 wraps to 0.
            if (GUILayout.Button("▶", GUILayout.Width(34f))) now = all.Count == 0 ? "" : all[i < 0 || i >= all.Count - 1 ? 0 : i + 1];
            if (none && GUILayout.Button("зняти", GUILayout.Width(70f))) now = "";
            GUILayout.EndHorizontal();
            // The label above shows cur, so a click appears in the row on the next frame, while
            // the caller gets the new value now.
            if (now != cur) Changed();
            return now;
        }
        private static string ItemName(string prefab) {
            // This falls back to the prefab name when the item database, the item or localisation
            // is missing.
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop id = p != null ? p.GetComponent<ItemDrop>() : null;
            return id != null && Localization.instance != null ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : prefab;
        }
        /// <summary>Which layer of the character a piece lives on.</summary>
        private static int SlotOf(ItemDrop.ItemData.SharedData s) {
            // The returned number is both the key into _bySlot and the position in SlotNames.
            // Every weapon, tool and torch shares slot 5. Types outside the list return -1 and are
            // never offered.
            switch (s.m_itemType) {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                case ItemDrop.ItemData.ItemType.Utility: return 4;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 5;
                case ItemDrop.ItemData.ItemType.Shield: return 6;
                default:
                    return -1;
            }
        }
        /// <summary>What, if anything, this template already carries in a slot.</summary>
        private static string InSlot(NpcDef d, int slot) {
            // Gear names that do not resolve to an item are skipped, and an empty string means the
            // slot is free.
            foreach (string g in d.Gear) {
                GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(g) : null;
                ItemDrop id = p != null ? p.GetComponent<ItemDrop>() : null;
                if (id != null && SlotOf(id.m_itemData.m_shared) == slot) return g;
            }
            return "";
        }
        /// <summary>What there is to dress them in, split by layer — read from the world once, as soon as the item database is there.</summary>
        private static void Lists() {
            // Once _bySlot exists, later calls return at once; the lists are read from the world a
            // single time.
            if (_bySlot != null || ObjectDB.instance == null) return;
            _hairs = new List<string>();
            _beards = new List<string>();
            _bySlot = new Dictionary<int, List<string>>();
            for (int i = 0; i < SlotNames.Length; i++) _bySlot[i] = new List<string>();
            foreach (GameObject o in ObjectDB.instance.m_items) {
                if (o == null) continue;
                ItemDrop id = o.GetComponent<ItemDrop>();
                if (id == null) continue;
                ItemDrop.ItemData.SharedData s = id.m_itemData.m_shared;
                // Customization items feed only the hair and beard palettes, chosen by a name
                // prefix. Any other customization item is dropped.
                if (s.m_itemType == ItemDrop.ItemData.ItemType.Customization) {
                    if (o.name.StartsWith("Hair")) _hairs.Add(o.name);
                    else if (o.name.StartsWith("Beard")) _beards.Add(o.name);
                    continue;
                }
                int slot = SlotOf(s);
                if (slot >= 0 && NpcGear.Wearable(id)) _bySlot[slot].Add(o.name); // the same test that puts it on the person, so nothing shown is something they will not wear
            }
            // Ordinal sorting gives the ◀ ▶ order the same sequence on every machine, whatever the
            // culture setting.
            _hairs.Sort(StringComparer.Ordinal);
            _beards.Sort(StringComparer.Ordinal);
            foreach (List<string> l in _bySlot.Values) l.Sort(StringComparer.Ordinal);
        }

        /// <summary>Write the panel's template out under the names in the boxes. Changing the id makes a NEW template and leaves the one we read at start untouched.</summary>
        private string SaveDef(NpcDef d) {
            // Id and Name are swapped in only while Write runs and then restored, so saving
            // "smith" as "smith2" writes smith2.txt while the open template keeps its id "smith".
            string oldId = d.Id, oldName = d.Name;
            d.Id = _saveId;
            d.Name = _saveNameNpc.Trim();
            string text = d.Write();
            d.Id = oldId;
            d.Name = oldName;
            // Save returns null on success and an error text otherwise. On failure nothing is
            // reloaded.
            string err = StoryFiles.Save("npc", NpcDefs.Dir, _saveId + ".txt", text);
            if (err != null) return "Не вдалося зберегти: " + err;
            // Reloading after the write lets a new id show up in the person list.
            NpcDefs.Reload();
            // The closing note is added only when neither StoryFiles.IsSource nor
            // RavenLooks.FromFiles is set.
            return "Шаблон «" + _saveId + "» збережено → " + Path.Combine(StoryFiles.Target("npc", NpcDefs.Dir), _saveId + ".txt") + (StoryFiles.IsSource || RavenLooks.FromFiles ? "" : " · файли NPC читаються лише в режимі налаштування (адмін)");
        }

        /// <summary>What the body shader actually has to offer: every renderer on one of our people with its mesh, material, shader and that shader's properties, written to a file beside the templates.</summary>
        private static string Diagnose(NpcActor a) {
            if (a == null) return "Нема кого.";
            StringBuilder sb = new StringBuilder("NPC body report: " + a.Id + "\n");
            // Passing true also includes renderers on inactive children, and disabled ones are
            // marked "(off)".
            foreach (Renderer r in a.GetComponentsInChildren<Renderer>(true)) {
                sb.Append("\n[").Append(r.GetType().Name).Append("] ").Append(r.name).Append(r.enabled ? "" : " (off)");
                SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                // For skinned meshes the report adds vertex count, whether the mesh is readable,
                // and the bone count.
                if (sk != null && sk.sharedMesh != null) sb.Append(" · mesh ").Append(sk.sharedMesh.name).Append(' ').Append(sk.sharedMesh.vertexCount).Append(" v, readable ").Append(sk.sharedMesh.isReadable).Append(", bones ").Append(sk.bones.Length);
                foreach (Material m in r.sharedMaterials) {
                    if (m == null) continue;
                    Shader s = m.shader;
                    sb.Append("\n  material ").Append(m.name).Append(" · shader ").Append(s != null ? s.name : "?");
                    if (s == null) continue;
                    // Textures report name, size and, for Texture2D, format and readability.
                    // Colours and floats or ranges report their value. Other property types list
                    // only name and type.
                    for (int i = 0; i < s.GetPropertyCount(); i++) {
                        string pn = s.GetPropertyName(i);
                        sb.Append("\n    ").Append(pn).Append(" (").Append(s.GetPropertyType(i)).Append(')');
                        if (s.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture) {
                            Texture t = m.GetTexture(pn);
                            if (t != null) {
                                sb.Append(" = ").Append(t.name).Append(' ').Append(t.width).Append('×').Append(t.height);
                                Texture2D t2 = t as Texture2D;
                                if (t2 != null) sb.Append(' ').Append(t2.format).Append(", readable ").Append(t2.isReadable);
                            }
                        } else if (s.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                            sb.Append(" = ").Append(m.GetColor(pn));
                        else if (s.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Float || s.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Range)
                            sb.Append(" = ").Append(m.GetFloat(pn));
                    }
                }
            }
            // The report goes to NpcDefs.Dir/_diag/<id>.txt as UTF-8 without a byte-order mark,
            // replacing an earlier report for the same id. Any exception comes back as the message
            // instead.
            try {
                string dir = Path.Combine(NpcDefs.Dir, "_diag");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, a.Id + ".txt");
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                return "Звіт про тіло записано → " + file;
            } catch (Exception e) {
                return "Не вдалося записати звіт: " + e.Message;
            }
        }
        /// <summary>The director's tab while the camera flies and «Більше…» hasn't been pressed: the short layout.</summary>
        private bool DirCompact {
            // Pressing «Більше…» sets _dirMore, which turns this off on the next frame even while
            // the camera still flies.
            get { return _tab == 7 && !_dirMore && StoryShots.Flying; }
        }
        /// <summary>The short director layout: play, stop and camera buttons, then the scene's strip beside the line being edited.</summary>
        private void DirSimple(Player p, StoryScenes.SceneDef s) {
            GUILayout.BeginHorizontal();
            // The first button toggles: while this scene plays it stops it, otherwise it plays
            // from step 0.
            if (StoryScenes.Playing == s.Id) {
                if (GUILayout.Button("■ Зупинити сцену", _sel, GUILayout.Width(170f), GUILayout.Height(30f))) StoryScenes.Stop("автор");
            }
            else if (GUILayout.Button("▶ Програти всю сцену", GUILayout.Width(170f), GUILayout.Height(30f))) EdPlay(p, s, 0);
            if (StoryScenes.Playing != s.Id) {
                // Watch from the side: the whole scene once, with the flying camera.
                if (GUILayout.Button("Подивитись збоку", GUILayout.Width(150f), GUILayout.Height(30f))) {
                    // Any running scene is stopped and the camera released at once before the
                    // flying camera starts, so the watch begins from a clean screen.
                    StoryScenes.Stop("автор");
                    StoryCamera.Off(0f);
                    StoryScreen.Reset();
                    StoryScenes.Watching = true;
                    _dirAdding = false;
                    StoryShots.Fly(true);
                    EdPlay(p, s, 0);
                    // Watching stays on only if EdPlay really started this scene, so a failed
                    // start does not leave the flag set.
                    StoryScenes.Watching = StoryScenes.Playing == s.Id;
                }
            }
            // Playing from a line is enabled only when _dirStep indexes an existing step.
            GUI.enabled = _dirStep >= 0 && _dirStep < s.Steps.Count;
            if (GUILayout.Button("▶ Програти з цього рядка", GUILayout.Width(190f), GUILayout.Height(30f))) EdPlay(p, s, _dirStep);
            GUI.enabled = true;
            // Handing the camera back over 0.8 s also removes the bars and clears _dirShown.
            if (GUILayout.Button("Повернути камеру собі", GUILayout.Width(170f), GUILayout.Height(30f))) { StoryCamera.Off(0.8f); StoryScreen.Bars(false); _dirShown = ""; }
            // «Далі» can only be pressed while StoryScenes.Held is set, and it calls
            // StoryScenes.Go.
            GUI.enabled = StoryScenes.Held;
            if (GUILayout.Button("Далі >", GUILayout.Width(70f), GUILayout.Height(30f))) StoryScenes.Go();
            GUI.enabled = true;
            StoryScenes.StepMode = GUILayout.Toggle(StoryScenes.StepMode, " покроково", GUILayout.Width(100f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Більше…", GUILayout.Width(80f), GUILayout.Height(30f))) _dirMore = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("Клікни рядок сцени → праворуч зміни його → «Зберегти». Сцена одразу така. Часу в рядках — приблизно.", _hint);
            // Each line the scene loader could not read is listed here, because it is missing from
            // the scene.
            foreach (string er in StoryScenes.Errors) GUILayout.Label("Рядок не прочитано, його в сцені НЕМАЄ: " + er, _warn);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // The step strip on the left and the line editor on the right share one row.
            EdStrip(s);
            GUILayout.Space(12f);
            EdLine(p, s);
            GUILayout.EndHorizontal();
        }
    }
}
