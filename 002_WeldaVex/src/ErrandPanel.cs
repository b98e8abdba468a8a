/*
 * Draws an IMGUI test panel for the local player's errands, nest, favour, runes, raven trees and
 * nearby champions. Body is the entry point and lays out its sections in a fixed order: Now, Give,
 * NestAndRunes, ChampionsNear, then the status note and the errand log. Nearly every button stores
 * the string it gets back in _note. That field lives on the instance, so the message stays on
 * screen across frames until another action replaces it. Most actions go through text commands
 * such as Errands.Cmd, Nest.Cmd and RuneBook.Cmd, and the panel also edits the player's
 * m_customData directly. All drawing uses GUILayout, so these methods only work while Unity is
 * running its GUI pass.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// The only state here is UI state, so one instance has to be kept between frames for the
    /// scroll positions, toggles and last message to persist.
    /// </summary>
    internal sealed class ErrandPanel
    {
        /// <summary>
        /// Scroll position of the main section area; it is passed back into BeginScrollView each
        /// frame.
        /// </summary>
        private Vector2 _scroll;
        private Vector2 _logScroll;
        /// <summary>
        /// Result of the last action; while it is empty, Body draws no note line.
        /// </summary>
        private string _note = "";
        /// <summary>
        /// Defaults to true, so the template list also shows errands whose stage requirements are
        /// not met.
        /// </summary>
        private bool _showAll = true;
        private bool _raw;

        /// <summary>
        /// The main scroll area gets the given height minus 190 px, which leaves room for the note,
        /// the log header and the 120 px log. It never goes below 200 px, so a height of 500 gives
        /// 310 and a height of 300 gives 200. With no local player, only a label is drawn.
        /// </summary>
        internal void Body(float height)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { GUILayout.Label("Нема гравця."); return; }
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(Mathf.Max(200f, height - 190f)));
            Now(p);
            GUILayout.Space(8f);
            Give(p);
            GUILayout.Space(8f);
            NestAndRunes(p);
            GUILayout.Space(8f);
            ChampionsNear(p);
            GUILayout.EndScrollView();
            if (_note.Length > 0) GUILayout.Label("<color=#FFD27A>" + _note + "</color>");
            GUILayout.Label("<b>Журнал доручень</b> (BepInEx лог: «Errands:»)");
            _logScroll = GUILayout.BeginScrollView(_logScroll, GUILayout.Height(120f));
            // Walks Errands.Recent from the last index down to zero, so later entries appear at
            // the top.
            for (int i = Errands.Recent.Count - 1; i >= 0; i--) GUILayout.Label("<size=11>" + Errands.Recent[i] + "</size>");
            GUILayout.EndScrollView();
        }

        // --- поточний стан ---
        private void Now(Player p)
        {
            RuneBook.Data r = RuneBook.Of(p);
            // The gold chance is computed from the number of opened runes and rounded to a whole
            // percent; for example, 0.125 shows as 13%.
            GUILayout.Label("<b>" + p.GetPlayerName() + "</b> · id " + p.GetPlayerID() + " · етап " + Stage.Of(p) + " (босів) · руни " + r.Opened + "/" + RuneBook.All.Length + " · різа " + r.Notches + "/" + RuneBook.NotchesPerRune + " · золоті " + r.Gold + " (усього " + r.GoldEver + ") · шанс золотого " + Mathf.RoundToInt(RuneBook.GoldChance(r.Opened) * 100f) + "%");
            ErrandRun run = Errands.Of(p);
            if (run == null) { GUILayout.Label("<color=#9A9A9A>Доручення нема.</color>"); return; }
            // The step number is shown 1-based. The age is WorldTime.Now minus Given, rounded to
            // whole seconds.
            GUILayout.Label("<b><color=#FFD27A>Зараз:</color></b> " + run.Id + (run.Def != null && run.Def.Golden ? " <color=#FFC94A>(золоте)</color>" : "") + " · від " + Plugin.RavenName(run.Munin) + " · ціна " + run.Price + " зарубок (прихована) · крок " + (run.Step + 1) + "/" + run.Steps.Length + " · видано " + Mathf.RoundToInt((float)(WorldTime.Now - run.Given)) + " с тому");
            GUILayout.Label(Errands.Describe(p, run));
            GUILayout.Label("Зона кроку: " + (Errands.InZone ? "<color=#9FD49F>ти в ній</color>" : "ти поза нею"));
            foreach (KeyValuePair<string, string> kv in run.Slot) GUILayout.Label("<size=11>слот " + kv.Key + " = " + kv.Value + "</size>");
            // куди крок хотів — щоб бачити навіть коли місця нема
            Vector3 spot; float sr;
            // has is true only when there is a current step and its Where call reports a place;
            // the position and radius here are thrown away. has later sets GUI.enabled for the map
            // and teleport buttons.
            bool has = run.Current != null && run.Current.Where(run, run.Step, out spot, out sr);
            if (!has) GUILayout.Label("<color=#9A9A9A>У цього кроку нема місця на мапі (вбити, принести, зробити): телепортувати нікуди.</color>");
            if (run.Mods.Count > 0) GUILayout.Label("Модифікатори: <color=#FF8A7A>" + String.Join(", ", run.Mods.ToArray()) + "</color> (бонус +" + ErrandMods.Bonus(run) + ")");
            RiddleStep rs = run.Current as RiddleStep;
            // rd is only non-null when the current step is a RiddleStep, so the answer row and its
            // give button appear only for riddle steps.
            Riddles.Riddle rd = rs != null ? rs.Of(run) : null;
            if (rd != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Відгадка (тест): <b>" + rd.Prefab + "</b> ×" + rd.Count + " — " + ErrandSteps.Item(rd.Prefab));
                if (GUILayout.Button("Дати відгадку в сумку", GUILayout.Width(170f))) _note = AddToBag(p, rd.Prefab, rd.Count);
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Пройти крок")) _note = Errands.Cmd(p, "errand", "step");
            if (GUILayout.Button("Виконати все")) _note = Errands.Cmd(p, "errand", "done");
            if (GUILayout.Button("Віддати ворону")) _note = Errands.Cmd(p, "errand", "hand");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // This greys out the two location buttons when the step has no place. GUI.enabled is
            // reset to true right after them; without that reset, every later control would also
            // draw disabled.
            GUI.enabled = has;
            if (GUILayout.Button("Показати на мапі"))
            {
                // The position is looked up again on click rather than reusing spot, and the
                // radius is ignored.
                Vector3 w; float wr; run.Current.Where(run, run.Step, out w, out wr);
                if (Minimap.instance != null) Minimap.instance.ShowPointOnMap(w);
            }
            if (GUILayout.Button("Телепорт у зону"))
            {
                Vector3 t; float tr; run.Current.Where(run, run.Step, out t, out tr);
                ErrandMap.Teleport(p, t);
            }
            GUI.enabled = true;
            // Drop and Nest.Refuse are separate paths; the notes say the first sets aside without
            // a day pause, while the second behaves like refusing at the nest.
            if (GUILayout.Button("Відкласти (без паузи)")) { Errands.Drop(p); _note = "Відкладено без денної паузи."; }
            if (GUILayout.Button("Відмовитись (як у гнізді)")) { Nest.Refuse(p); _note = "Відмовився: нове — наступного дня."; }
            GUILayout.EndHorizontal();
            _raw = GUILayout.Toggle(_raw, " показати сирий запис у персонажі");
            if (_raw)
            {
                string a;
                // Each raw key is read with TryGetValue, and a placeholder is shown when the
                // character has no entry for it.
                GUILayout.Label("<size=11>RavenWatch_errand = " + (p.m_customData.TryGetValue("RavenWatch_errand", out a) ? a : "(нема)") + "</size>");
                GUILayout.Label("<size=11>RavenWatch_runes = " + (p.m_customData.TryGetValue("RavenWatch_runes", out a) ? a : "(нема)") + "</size>");
                GUILayout.Label("<size=11>RavenWatch_errlog = " + (p.m_customData.TryGetValue("RavenWatch_errlog", out a) ? a : "(нема)") + "</size>");
            }
        }

        // --- видати: щоб прокликати не чекаючи на етап гри ---
        private static string AddToBag(Player p, string prefab, int n)
        {
            // Returns a message and never throws on a bad name. It fails if ObjectDB is not
            // loaded, if the prefab is unknown, or if the inventory's AddItem returns false.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null) return "Нема предмета " + prefab + ".";
            if (!p.GetInventory().AddItem(go, n)) return "Сумка повна.";
            return "У сумці: " + prefab + " ×" + n + ".";
        }

        /// <summary>
        /// Only works where ZNet reports a server, meaning a host or a single-player game, and
        /// EnvMan exists. Otherwise it returns a refusal message and leaves the time unchanged.
        /// </summary>
        private static string SetTime(float visual)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null)
                return "Час міняє лише хост або гра наодинці.";
            // візуальна доля доби (0 опівночі, 0.5 полудень) переводиться в долю часу доби
            float v = visual < 0.25f ? visual / 0.25f * 0.15f
                    : visual <= 0.75f ? 0.15f + (visual - 0.25f) / 0.5f * 0.7f
                    : 0.85f + (visual - 0.75f) / 0.25f * 0.15f;
            // The input is first mapped piecewise to a cycle fraction v. Visual [0, 0.25) maps to
            // [0, 0.15), [0.25, 0.75] maps to [0.15, 0.85], and the rest maps to [0.85, 1]. Noon
            // (0.5) stays 0.5, and 22:00 (0.9167) maps to 0.85 + 0.1667 / 0.25 × 0.15 = 0.95.
            double day = EnvMan.instance.m_dayLengthSec;
            double now = ZNet.instance.GetTimeSeconds();
            // Target is the start of the current cycle plus v × day. If that is already past, one
            // day is added, so time only moves forward. With a 1800 s day and now = 4000, v = 0.1
            // gives 3780, which becomes 5580.
            double target = Math.Floor(now / day) * day + v * day;
            if (target < now) target += day;
            ZNet.instance.SetNetTime(target);
            // The label is built from the visual fraction, not from v. For example, 5.6666667 / 24
            // × 1440 rounds to 340 minutes, which shows as 05:40.
            int hh = Mathf.RoundToInt(visual * 24f * 60f);
            return "Час: " + (hh / 60).ToString("00") + ":" + (hh % 60).ToString("00") + " (вперед, ніколи назад).";
        }

        private void Times()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Час (тест):", GUILayout.Width(80f));
            if (GUILayout.Button("Ніч 22:00")) _note = SetTime(22f / 24f);
            if (GUILayout.Button("Перед світанком 5:40")) _note = SetTime(5.6666667f / 24f);
            if (GUILayout.Button("Ранок 6:30")) _note = SetTime(6.5f / 24f);
            if (GUILayout.Button("Полудень 12:00")) _note = SetTime(0.5f);
            GUILayout.EndHorizontal();
        }

        private void Give(Player p)
        {
            Times();
            GUILayout.BeginHorizontal();
            // This writes the static Errands.ForceNoDeath directly, so the setting applies to
            // every errand issued while it is on, whichever path issues it.
            Errands.ForceNoDeath = GUILayout.Toggle(Errands.ForceNoDeath, " видавати з модифікатором «Без смерті» (тест)");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Видати доручення</b> (поточне відкладеться)");
            GUILayout.FlexibleSpace();
            _showAll = GUILayout.Toggle(_showAll, " усі, навіть не на цьому етапі");
            if (GUILayout.Button("Перечитати шаблони", GUILayout.Width(150f)))
            {
                Errands.Reload();
                _note = "Шаблонів: " + Errands.All().Count + ".";
            }
            GUILayout.EndHorizontal();
            // Loaded once per frame and used only to mark recently given templates.
            List<string> hist = Errands.History(p);
            foreach (ErrandDef d in Errands.All())
            {
                // A template counts as on stage when Stage.HasAll accepts its Needs; off-stage
                // templates are skipped unless _showAll is set.
                bool onStage = Stage.HasAll(p, d.Needs);
                if (!onStage && !_showAll) continue;
                GUILayout.BeginHorizontal();
                string flags = (d.Golden ? " <color=#FFC94A>золоте</color>" : "") +
                               (Errands.NeedsServer(d) ? " <color=#8EC9FF>місце світу</color>" : "") +
                               (!onStage ? " <color=#FF7A7A>не на етапі (" + String.Join(" ", d.Needs.ToArray()) + ")</color>" : "") +
                               (hist.Contains(d.Id) ? " <color=#9A9A9A>недавнє</color>" : "");
                // This is a separate upper-bound flag, added when the boss count already exceeds
                // Upto.
                if (Stage.Of(p) > d.Upto)
                    flags += " <color=#9A9A9A>уже не на етапі (до " + d.Upto + " босів)</color>";
                if (d.Mods.Count > 0) flags += " <color=#FF8A7A>" + String.Join("+", d.Mods.ToArray()) + "</color>";
                foreach (KeyValuePair<string, float> mm in d.MayMods) flags += " <color=#FF8A7A>" + mm.Key + " " + Mathf.RoundToInt(mm.Value) + "%</color>";
                // The weight is only shown when it differs from exactly 1.
                if (d.Weight != 1f) flags += " <color=#9A9A9A>вага " + d.Weight.ToString("0.##") + "</color>";
                // The price shows as a range only when min and max differ, for example "3–5";
                // otherwise a single number is shown.
                GUILayout.Label("<b>" + d.Id + "</b> — " + d.Name + " · " + d.Who + " · ціна " + d.PriceMin + (d.PriceMax != d.PriceMin ? "–" + d.PriceMax : "") + flags);
                GUILayout.FlexibleSpace();
                // Huginn passes munin = false and Muninn passes true; the flag decides the sender.
                if (GUILayout.Button("Хугін", GUILayout.Width(64f))) GiveIt(p, d, false);
                if (GUILayout.Button("Мунін", GUILayout.Width(64f))) GiveIt(p, d, true);
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Як з гнізда: випадкове (Хугін)")) PickIt(p, false);
            if (GUILayout.Button("Як з гнізда: випадкове (Мунін)")) PickIt(p, true);
            if (GUILayout.Button("Скинути історію"))
            {
                p.m_customData.Remove("RavenWatch_errlog");
                _note = "Історію доручень скинуто: недавні знову можуть прийти.";
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Any current errand is dropped first. Errands.Give returns a failure string or null, and
        /// its callback can also set _note with a failure later. Right after the call there are
        /// three cases: a failure text means failure, an errand now present means it was issued,
        /// and neither means the panel shows that it is waiting on the server for up to
        /// ErrandNet.Wait seconds.
        /// </summary>
        private void GiveIt(Player p, ErrandDef d, bool munin)
        {
            if (Errands.Of(p) != null) Errands.Drop(p);  // відкладено БЕЗ денної паузи
            string miss = Errands.Give(p, d, munin, delegate(string w) { _note = "Не вийшло: " + w; });
            _note = miss != null ? "Не вийшло: " + miss
                : Errands.Of(p) != null ? "Видано: " + d.Id + " від " + Plugin.RavenName(munin) + "."
                : "Питаю в сервера, де це місце… (до " + Mathf.RoundToInt(ErrandNet.Wait) + " с)";
        }

        /// <summary>
        /// Mirrors the nest's choice. It drops the current errand, tries a golden pick with the
        /// rune-based chance, and falls back to a regular pick if the roll fails or no golden
        /// template fits.
        /// </summary>
        private void PickIt(Player p, bool munin)
        {
            if (Errands.Of(p) != null) Errands.Drop(p);
            // як у гнізді: спершу шанс на золоте, інакше звичайне
            float gold = RuneBook.GoldChance(RuneBook.Of(p).Opened);
            // The roll is skipped when the chance is 0. With a chance of 0.2, Random.value 0.13
            // tries a golden pick and 0.6 goes straight to a regular one.
            ErrandDef def = gold > 0f && UnityEngine.Random.value < gold ? Errands.Pick(p, munin, true) : null;
            if (def == null) def = Errands.Pick(p, munin, false);
            if (def == null) { _note = "Нічого не підходить (етап, хто приносить, недавні)."; return; }
            GiveIt(p, def, munin);
        }

        // --- гніздо й руни: щоб перевірити решту без поїдань ---
        private void NestAndRunes(Player p)
        {
            // Uses the second line of the nest command's reply, so that reply must have at least
            // two lines. Nest.Blocked is called twice: once as the test and once for the text.
            GUILayout.Label("<b>Гніздо</b>: " + Nest.Status(p) + (Nest.Blocked(p) != null ? " · <color=#9A9A9A>" + Nest.Blocked(p) + "</color>" : "") + " · " + Nest.Cmd(p, "nest").Split('\n')[1]);
            GUILayout.Label("<b>Милість</b>: " + Favour.Cmd(p, "favour").Split('\n')[0]);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Одін прийде (після 10 с у гнізді)")) _note = Nest.Cmd(p, "nest", "come");
            // Sends one favour command per id in Favour.Ids and ignores their replies, so _note
            // only reports the summary.
            if (GUILayout.Button("Милість: усе по 50")) { foreach (string g in Favour.Ids) Favour.Cmd(p, "favour", g, "50"); _note = "Милість — по 50 у кожній групі."; }
            if (GUILayout.Button("Повернувся зараз")) _note = Nest.Cmd(p, "nest", "back");
            if (GUILayout.Button("Зняти денну паузу")) _note = Nest.Cmd(p, "nest", "ready");
            GUILayout.EndHorizontal();
            GUILayout.Label("<b>Вороняче дерево</b> (сервер ставить 3: зелене в Луках і крижане в Горах — від 2 км від центру, горіле в Попелястих землях) · в'язей знайдено " + RuneBook.Of(p).Binds.Count + "/" + WearCatalog.Binds().Count);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Поставити дерево поруч (тест)"))
            {
                // The prefab name depends on the player's position through RavenTree.PrefabHere.
                // The tree is placed 6 m ahead at ground height as a plain local Instantiate.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RavenTree.PrefabHere(p.transform.position)) : null;
                if (go == null) _note = "Нема префаба дерева.";
                else
                {
                    Vector3 where = p.transform.position + p.transform.forward * 6f;
                    where.y = ZoneSystem.instance.GetGroundHeight(where);
                    UnityEngine.Object.Instantiate(go, where, Quaternion.identity);
                    _note = "Дерево стоїть перед тобою (лишиться у світі).";
                }
            }
            if (GUILayout.Button("Телепорт до найближчого (через сервер)"))
            {
                _note = "Питаю в сервера…";
                List<ErrandNet.Ask> q = new List<ErrandNet.Ask>();
                // One query with slot "t" for RavenTree, centred on the player's X/Z, between 0
                // and 6000 m. The reply arrives later through the callback, which re-reads
                // Player.m_localPlayer instead of using p.
                q.Add(new ErrandNet.Ask { Slot = "t", Names = "RavenTree", X = p.transform.position.x, Z = p.transform.position.z, Min = 0f, Max = 6000f });
                ErrandNet.Find(q, delegate(Dictionary<string, string> found)
                {
                    string at; Vector3 pt;
                    // A null reply, a missing "t" slot or an unparsable point all end with the
                    // same message. On success the player lands 4 m off the point on both X and Z.
                    if (found == null || !found.TryGetValue("t", out at) || !ErrandSteps.Point(at, out pt)) { _note = "Сервер не знає дерев (або не відповів)."; return; }
                    ErrandMap.Teleport(Player.m_localPlayer, pt + new Vector3(4f, 0f, 4f));
                    _note = "Телепорт до дерева " + at + ".";
                });
            }
            if (GUILayout.Button("Скинути сон дерев"))
            {
                // The keys are copied into a list first, because removing entries from a
                // Dictionary while enumerating its Keys throws.
                foreach (string k in new List<string>(p.m_customData.Keys)) if (k.StartsWith("RavenWatch_treeRest_")) p.m_customData.Remove(k);
                _note = "Дерева знову не сплять.";
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("<b>Руни</b>");
            GUILayout.BeginHorizontal();
            // Each rune button sends a text command and shows its reply; the counts in the header
            // update on the next frame.
            if (GUILayout.Button("+1 зарубка")) _note = RuneBook.Cmd(p, "runes", "notch", "1");
            if (GUILayout.Button("Відкрити руну")) _note = RuneBook.Cmd(p, "runes", "open");
            if (GUILayout.Button("+1 золота")) _note = RuneBook.Cmd(p, "runes", "gold", "1");
            if (GUILayout.Button("Скинути руни")) _note = RuneBook.Cmd(p, "runes", "reset");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Skips characters that are null, dead, have no champion mods from Champions.Fast, or are
        /// more than 300 m away. n counts the ones listed, and when it is 0 a hint label is shown
        /// instead.
        /// </summary>
        private void ChampionsNear(Player p)
        {
            GUILayout.Label("<b>Ватажки поруч</b> (до 300 м)");
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                Champions.Mods m = Champions.Fast(c);
                if (m == null) continue;
                float d = Vector3.Distance(p.transform.position, c.transform.position);
                if (d > 300f) continue;
                n++;
                // Ownership compares Owner with the player ID. The missing-errand flag appears
                // only for your own champion when Errands.Wants rejects its Id.
                bool mine = m.Owner == p.GetPlayerID();
                GUILayout.BeginHorizontal();
                GUILayout.Label(Champions.Name(m) + " · " + Champions.Words(m) + " · " + Mathf.RoundToInt(c.GetHealth()) + "/" + Mathf.RoundToInt(c.GetMaxHealth()) +
                                " · ×" + m.Hp.ToString("0.#") + " здоров'я, ×" + m.Dmg.ToString("0.#") + " шкода · " + Mathf.RoundToInt(d) + " м · " +
                                (mine ? "<color=#9FD49F>твій</color>" : "чужий (" + m.Owner + ")") + (mine && !Errands.Wants(p, m.Id) ? " <color=#FF7A7A>доручення вже нема</color>" : ""));
                GUILayout.EndHorizontal();
            }
            if (n == 0) GUILayout.Label("<color=#9A9A9A>Нема. Ватажок з'являється, коли зайдеш у зону доручення (коло на мапі).</color>");
        }
    }
}
