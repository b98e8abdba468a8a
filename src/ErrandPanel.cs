/*
 * Draws a Unity IMGUI testing panel for the local player and turns its buttons into calls on the
 * errand, nest, favour, rune and champion systems. Body is the entry point on each GUI pass. It
 * draws Now, Give, NestAndRunes and ChampionsNear inside one scroll view, then shows the feedback
 * note and the recent errand log. Many buttons send argument arrays to text-command handlers
 * (Errands.Cmd, Nest.Cmd, RuneBook.Cmd, Favour.Cmd) as if the command were typed, and keep the
 * returned message. All sections share the single _note field, which button handlers and
 * asynchronous server callbacks overwrite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class ErrandPanel
    {
        /// <summary>
        /// Scroll position of the main section list; GUILayout.BeginScrollView returns the updated
        /// position, so it must be stored back each pass.
        /// </summary>
        private Vector2 _scroll;
        private Vector2 _logScroll;
        /// <summary>
        /// Last feedback message, shown in gold below the scroll area whenever it is non-empty; any
        /// later action replaces it.
        /// </summary>
        private string _note = "";
        /// <summary>
        /// When true, Give lists every template, including ones that neither fit the player's stage
        /// nor count as ahead.
        /// </summary>
        private bool _showAll = true;
        /// <summary>
        /// Toggles the display of the raw custom-data strings in Now.
        /// </summary>
        private bool _raw;

        /// <summary>
        /// The main area's height is the given height minus 190, but never below 200. This leaves
        /// room for the note, the log header and the 120-high log, e.g. 500 gives 310 and 300 gives
        /// 200.
        /// </summary>
        internal void Body(float height)
        {
            // Every section needs a player, so without a local one only a label is drawn.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                GUILayout.Label("Нема гравця.");
                return;
            }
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
            // Walks Errands.Recent from the last index down, so the final entry in the list is
            // drawn at the top.
            for (int i = Errands.Recent.Count - 1; i >= 0; i--)
                GUILayout.Label("<size=11>" + Errands.Recent[i] + "</size>");
            GUILayout.EndScrollView();
        }

        // ---- зараз ----
        private void Now(Player p)
        {
            // Header line; the gold chance fraction is shown as a rounded percent, e.g. 0.125
            // becomes 13%.
            var rb = RuneBook.Of(p);
            GUILayout.Label("<b>" + p.GetPlayerName() + "</b> · id " + p.GetPlayerID() + " · етап " + Stage.Of(p)
                + " (босів) · руни " + rb.Opened + "/" + RuneBook.All.Length
                + " · різа " + rb.Notches + "/" + RuneBook.NotchesPerRune
                + " · золоті " + rb.Gold + " (усього " + rb.GoldEver + ")"
                + " · шанс золотого " + Mathf.RoundToInt(RuneBook.GoldChance(rb.Opened) * 100f) + "%");
            // A null run means no active errand, and the rest of the section is skipped.
            ErrandRun r = Errands.Of(p);
            if (r == null)
            {
                GUILayout.Label("<color=#9A9A9A>Доручення нема.</color>");
                return;
            }
            // The step is shown one-based, and the age is WorldTime.Now minus Given, rounded to
            // whole seconds.
            GUILayout.Label("<b><color=#FFD27A>Зараз:</color></b> " + r.Id + (r.Def != null && r.Def.Golden ? " <color=#FFC94A>(золоте)</color>" : "")
                + " · від " + Plugin.RavenName(r.Munin) + " · ціна " + r.Price + " зарубок (прихована) · крок " + (r.Step + 1)
                + "/" + r.Steps.Length + " · видано " + Mathf.RoundToInt((float)(WorldTime.Now - r.Given)) + " с тому");
            GUILayout.Label(Errands.Describe(p, r));
            GUILayout.Label("Зона кроку: " + (Errands.InZone ? "<color=#9FD49F>ти в ній</color>" : "ти поза нею"));
            foreach (KeyValuePair<string, string> kv in r.Slot)
                GUILayout.Label("<size=11>слот " + kv.Key + " = " + kv.Value + "</size>");
            Vector3 where;
            float rad;
            // The && short-circuit keeps Where from being called on a null step. mapped is true
            // only when the step reports a location, and it also gates the map and teleport
            // buttons below.
            bool mapped = r.Current != null && r.Current.Where(r, r.Step, out where, out rad);
            if (!mapped)
                GUILayout.Label("<color=#9A9A9A>У цього кроку нема місця на мапі (вбити, принести, зробити): телепортувати нікуди.</color>");
            if (r.Mods.Count > 0)
                GUILayout.Label("Модифікатори: <color=#FF8A7A>" + string.Join(", ", r.Mods.ToArray()) + "</color>"
                    + " (бонус +" + ErrandMods.Bonus(r) + ")");
            // The answer row appears only when the current step is a RiddleStep and it yields a
            // riddle for this run.
            var rid = r.Current as RiddleStep;
            Riddles.Riddle ri = rid != null ? rid.Of(r) : null;
            if (ri != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Відгадка (тест): <b>" + ri.Prefab + "</b> ×" + ri.Count + " — " + ErrandSteps.Item(ri.Prefab));
                if (GUILayout.Button("Дати відгадку в сумку", GUILayout.Width(170f)))
                    _note = AddToBag(p, ri.Prefab, ri.Count);
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            // Each button passes the same argument array the console command would get, e.g.
            // errand step, and keeps the returned text as the note.
            if (GUILayout.Button("Пройти крок")) _note = Errands.Cmd(p, new[] { "errand", "step" });
            if (GUILayout.Button("Виконати все")) _note = Errands.Cmd(p, new[] { "errand", "done" });
            if (GUILayout.Button("Віддати ворону")) _note = Errands.Cmd(p, new[] { "errand", "hand" });
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Disabling GUI makes the next two buttons inert when there is no location, so their
            // Where calls run only for mapped steps. It is switched back on right after so later
            // controls work.
            GUI.enabled = mapped;
            if (GUILayout.Button("Показати на мапі"))
            {
                // Where is called again inside the click, so where is filled from the step at the
                // moment of the press.
                r.Current.Where(r, r.Step, out where, out rad);
                if (Minimap.instance != null) Minimap.instance.ShowPointOnMap(where);
            }
            if (GUILayout.Button("Телепорт у зону"))
            {
                r.Current.Where(r, r.Step, out where, out rad);
                ErrandMap.Teleport(p, where);
            }
            GUI.enabled = true;
            // Drop sets the errand aside without the daily pause, while Nest.Refuse is the nest's
            // refusal, which per its note delays a new errand to the next day.
            if (GUILayout.Button("Відкласти (без паузи)")) { Errands.Drop(p); _note = "Відкладено без денної паузи."; }
            if (GUILayout.Button("Відмовитись (як у гнізді)")) { Nest.Refuse(p); _note = "Відмовився: нове — наступного дня."; }
            GUILayout.EndHorizontal();
            _raw = GUILayout.Toggle(_raw, " показати сирий запис у персонажі");
            if (_raw)
            {
                string raw;
                // TryGetValue falls back to "(нема)" when the key is absent from the character's
                // custom data.
                GUILayout.Label("<size=11>RavenWatch_errand = " + (p.m_customData.TryGetValue("RavenWatch_errand", out raw) ? raw : "(нема)") + "</size>");
                GUILayout.Label("<size=11>RavenWatch_runes = " + (p.m_customData.TryGetValue("RavenWatch_runes", out raw) ? raw : "(нема)") + "</size>");
                GUILayout.Label("<size=11>RavenWatch_errlog = " + (p.m_customData.TryGetValue("RavenWatch_errlog", out raw) ? raw : "(нема)") + "</size>");
            }
        }

        /// <summary>
        /// Returns a message instead of throwing. A missing ObjectDB or an unknown prefab name
        /// gives the "no item" text, and a false AddItem result is reported as a full bag.
        /// </summary>
        private static string AddToBag(Player p, string prefab, int n)
        {
            GameObject pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (pref == null) return "Нема предмета " + prefab + ".";
            if (!p.GetInventory().AddItem(pref, n)) return "Сумка повна.";
            return "У сумці: " + prefab + " ×" + n + ".";
        }

        /// <summary>Час гри: став на частку доби (лише на хості, час іде тільки вперед).</summary>
        private static string SetTime(float visual)
        {
            // Only the server (host or solo game) may move time; on other clients nothing changes.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null)
                return "Час міняє лише хост або гра наодинці.";
            // Maps a clock fraction to the engine's day fraction piecewise: clock 0–0.25 becomes
            // 0–0.15, clock 0.25–0.75 becomes 0.15–0.85, and the rest becomes 0.85–1. E.g. noon
            // 0.5 gives 0.15 + 0.25/0.5·0.7 = 0.5, and 22:00 (0.9166667) gives 0.85 + 0.6667·0.15
            // = 0.95.
            const float day = 0.15f, dawn0 = 0.25f, dawn1 = 0.75f;
            float frac = visual < dawn0 ? visual / dawn0 * day
                       : visual <= dawn1 ? day + (visual - dawn0) / (dawn1 - dawn0) * (1f - 2f * day)
                       : 1f - day + (visual - dawn1) / (1f - dawn1) * day;
            double len = EnvMan.instance.m_dayLengthSec;
            double now = ZNet.instance.GetTimeSeconds();
            // Target is the start of the current day plus frac of a day. E.g. len 1800, now 4000:
            // the day starts at 3600, and frac 0.5 gives 4500. Frac 0.1 would give 3780, which is
            // in the past, so a day is added to make 5580.
            double target = System.Math.Floor(now / len) * len + frac * len;
            if (target < now) target += len;   // час іде лише вперед
            ZNet.instance.SetNetTime(target);
            // The shown clock comes from the visual fraction, e.g. 0.9166667·1440 = 1320 minutes,
            // which is 22:00.
            int mins = Mathf.RoundToInt(visual * 24f * 60f);
            return "Час: " + (mins / 60).ToString("00") + ":" + (mins % 60).ToString("00") + " (вперед, ніколи назад).";
        }

        private void Times()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Час (тест):", GUILayout.Width(80f));
            // Each value is the labelled clock time divided by 24 hours, e.g. 0.2361111·1440 = 340
            // minutes, which is 5:40.
            if (GUILayout.Button("Ніч 22:00")) _note = SetTime(0.9166667f);
            if (GUILayout.Button("Перед світанком 5:40")) _note = SetTime(0.2361111f);
            if (GUILayout.Button("Ранок 6:30")) _note = SetTime(0.27083334f);
            if (GUILayout.Button("Полудень 12:00")) _note = SetTime(0.5f);
            GUILayout.EndHorizontal();
        }

        // ---- видати доручення ----
        private void Give(Player p)
        {
            Times();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Модифікатор (тест):", GUILayout.Width(130f));
            // The toggles act as radio buttons. The one matching ForceMod draws pressed, and
            // clicking another returns true and sets ForceMod to it. Clicking the pressed one
            // returns false and changes nothing. The empty entry stands for null, shown as "сам".
            foreach (string mod in new[] { "", "nodeath", "noscratch", "hurry", "noportal", "noflee", "quiet", "vow", "sparktest", "offering" })
                if (GUILayout.Toggle((Errands.ForceMod ?? "") == mod, mod.Length == 0 ? "сам" : mod, "Button", GUILayout.ExpandWidth(false)))
                    Errands.ForceMod = mod.Length == 0 ? null : mod;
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
            List<string> recent = Errands.History(p);
            foreach (ErrandDef d in Errands.All())
            {
                // Ahead is checked only for templates that do not fit. A template that is neither
                // is hidden unless _showAll is on.
                bool fits = Stage.HasAll(p, d.Needs);
                bool ahead = !fits && Errands.Ahead(p, d);
                if (!fits && !ahead && !_showAll) continue;
                GUILayout.BeginHorizontal();
                string note = (d.Golden ? " <color=#FFC94A>золоте</color>" : "")
                    + (Errands.NeedsServer(d) ? " <color=#8EC9FF>місце світу</color>" : "")
                    + (ahead ? " <color=#C9A2FF>далеке (" + Mathf.RoundToInt(Errands.AheadChance * 100f) + "%)</color>"
                            : !fits ? " <color=#FF7A7A>не на етапі (" + string.Join(" ", d.Needs.ToArray()) + ")</color>" : "")
                    + (recent.Contains(d.Id) ? " <color=#9A9A9A>недавнє</color>" : "");
                // Also flags templates whose Upto stage the player has already passed.
                if (Stage.Of(p) > d.Upto) note += " <color=#9A9A9A>уже не на етапі (до " + d.Upto + " босів)</color>";
                if (d.Mods.Count > 0) note += " <color=#FF8A7A>" + string.Join("+", d.Mods.ToArray()) + "</color>";
                foreach (KeyValuePair<string, float> mm in d.MayMods) note += " <color=#FF8A7A>" + mm.Key + " " + Mathf.RoundToInt(mm.Value) + "%</color>";
                if (d.Weight != 1f) note += " <color=#9A9A9A>вага " + d.Weight.ToString("0.##") + "</color>";
                GUILayout.Label("<b>" + d.Id + "</b> — " + d.Name + " · " + d.Who + " · ціна " + d.PriceMin
                    + (d.PriceMax != d.PriceMin ? "–" + d.PriceMax : "") + note);
                GUILayout.FlexibleSpace();
                // The two raven buttons differ only in the munin flag passed to GiveIt.
                if (GUILayout.Button("Хугін", GUILayout.Width(64f))) GiveIt(p, d, false);
                if (GUILayout.Button("Мунін", GUILayout.Width(64f))) GiveIt(p, d, true);
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Як з гнізда: випадкове (Хугін)")) PickIt(p, false);
            if (GUILayout.Button("Як з гнізда: випадкове (Мунін)")) PickIt(p, true);
            if (GUILayout.Button("Скинути історію"))
            {
                // Removes the errand history entry from the character's custom data; the note
                // states that recent errands may be offered again.
                p.m_customData.Remove("RavenWatch_errlog");
                _note = "Історію доручень скинуто: недавні знову можуть прийти.";
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Any active errand is dropped first. Give returns an immediate error, or null. When it
        /// returns null and a run now exists, the errand was issued. When no run exists, a server
        /// location lookup is pending, so the note says it is waiting up to ErrandNet.Wait seconds.
        /// The callback replaces the note if that lookup later fails.
        /// </summary>
        private void GiveIt(Player p, ErrandDef d, bool munin)
        {
            if (Errands.Of(p) != null) Errands.Drop(p);
            string err = Errands.Give(p, d, munin, w => _note = "Не вийшло: " + w);
            _note = err != null ? "Не вийшло: " + err
                : Errands.Of(p) != null ? "Видано: " + d.Id + " від " + Plugin.RavenName(munin) + "."
                : "Питаю в сервера, де це місце… (до " + Mathf.RoundToInt(ErrandNet.Wait) + " с)";
        }

        /// <summary>
        /// Rolls for a golden errand first. E.g. with chance 0.2, a Random.value of 0.15 tries a
        /// golden pick. A failed roll, or a golden pick that returns null, falls back to an
        /// ordinary pick.
        /// </summary>
        private void PickIt(Player p, bool munin)
        {
            if (Errands.Of(p) != null) Errands.Drop(p);
            float gold = RuneBook.GoldChance(RuneBook.Of(p).Opened);
            ErrandDef d = gold > 0f && Random.value < gold ? Errands.Pick(p, munin, true) : null;
            if (d == null) d = Errands.Pick(p, munin, false);
            if (d == null) { _note = "Нічого не підходить (етап, хто приносить, недавні)."; return; }
            GiveIt(p, d, munin);
        }

        // ---- гніздо і руни ----
        private void NestAndRunes(Player p)
        {
            // Uses only the second line of the nest command's output and, below, the first line of
            // the favour command's output.
            GUILayout.Label("<b>Гніздо</b>: " + Nest.Status(p) + (Nest.Blocked(p) != null ? " · <color=#9A9A9A>" + Nest.Blocked(p) + "</color>" : "")
                + " · " + Nest.Cmd(p, new[] { "nest" }).Split('\n')[1]);
            GUILayout.Label("<b>Милість</b>: " + Favour.Cmd(p, new[] { "favour" }).Split('\n')[0]);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Одін прийде (після 10 с у гнізді)")) _note = Nest.Cmd(p, new[] { "nest", "come" });
            if (GUILayout.Button("Милість: усе по 50"))
            {
                // Sets each favour group to 50 through the command handler, ignoring the
                // individual replies.
                foreach (string g in Favour.Ids) Favour.Cmd(p, new[] { "favour", g, "50" });
                _note = "Милість — по 50 у кожній групі.";
            }
            if (GUILayout.Button("Повернувся зараз")) _note = Nest.Cmd(p, new[] { "nest", "back" });
            if (GUILayout.Button("Зняти денну паузу")) _note = Nest.Cmd(p, new[] { "nest", "ready" });
            GUILayout.EndHorizontal();
            GUILayout.Label("<b>Вороняче дерево</b> (сервер ставить 3: зелене в Луках і крижане в Горах — від 2 км від центру, горіле в Попелястих землях)"
                + " · в'язь: " + (RuneBook.Of(p).Bind.Length > 0 ? RuneBook.Of(p).Bind : "нема") + " (raven bind)");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Поставити дерево поруч (тест)"))
            {
                // The prefab name depends on the player's position. The tree is placed 6 m ahead
                // at ground height and, per the note, stays in the world.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RavenTree.PrefabHere(p.transform.position)) : null;
                if (prefab == null) _note = "Нема префаба дерева.";
                else
                {
                    Vector3 at = p.transform.position + p.transform.forward * 6f;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    Object.Instantiate(prefab, at, Quaternion.identity);
                    _note = "Дерево стоїть перед тобою (лишиться у світі).";
                }
            }
            if (GUILayout.Button("Телепорт до найближчого (через сервер)"))
            {
                _note = "Питаю в сервера…";
                // A single ask in slot "t" for RavenTree, searched from 0 to 6000 around the
                // player's X and Z.
                var asks = new List<ErrandNet.Ask> { new ErrandNet.Ask { Slot = "t", Names = "RavenTree",
                    X = p.transform.position.x, Z = p.transform.position.z, Min = 0f, Max = 6000f } };
                // The reply arrives later. found maps slot to object name, Point turns the name
                // into a position, and the local player is read again at reply time. The teleport
                // lands 4 m off on X and Z.
                ErrandNet.Find(asks, found =>
                {
                    string name; Vector3 at;
                    if (found == null || !found.TryGetValue("t", out name) || !ErrandSteps.Point(name, out at))
                    { _note = "Сервер не знає дерев (або не відповів)."; return; }
                    ErrandMap.Teleport(Player.m_localPlayer, at + new Vector3(4f, 0f, 4f));
                    _note = "Телепорт до дерева " + name + ".";
                });
            }
            if (GUILayout.Button("Розплести в'язь")) { RuneBook.Unweave(p); _note = "В'язь розплетено."; }
            GUILayout.EndHorizontal();
            GUILayout.Label("<b>Руни</b>");
            GUILayout.BeginHorizontal();
            // These rune buttons all go through RuneBook.Cmd with the matching subcommand and
            // amount.
            if (GUILayout.Button("+1 зарубка")) _note = RuneBook.Cmd(p, new[] { "runes", "notch", "1" });
            if (GUILayout.Button("Відкрити руну")) _note = RuneBook.Cmd(p, new[] { "runes", "open" });
            if (GUILayout.Button("+1 золота")) _note = RuneBook.Cmd(p, new[] { "runes", "gold", "1" });
            if (GUILayout.Button("Скинути руни")) _note = RuneBook.Cmd(p, new[] { "runes", "reset" });
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+1 Іскра Одіна"))
            {
                // Spark returns the rune that got a star, or null when none qualifies, per the
                // message.
                string rune = RuneStars.Spark(p);
                _note = rune != null ? "Іскра: " + rune + " " + RuneStars.SparkWord(RuneBook.Of(p).StarsOf(rune)) + "."
                    : "Нема руни для іскри (жодна не горить або всі ★★★).";
            }
            if (GUILayout.Button("Скинути всі іскри"))
            {
                // Sums the existing stars before clearing them so the note can report the count,
                // then saves the book back to the player.
                RuneBook.Data b = RuneBook.Of(p);
                int was = 0;
                foreach (int n in b.Stars.Values) was += n;
                b.Stars.Clear();
                RuneBook.Save(p, b);
                _note = "Іскри скинуто (зірок було " + was + ").";
            }
            GUILayout.Label(StarsLine(RuneBook.Of(p)));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Follows d.Order and includes only runes with at least one star; with none it returns the
        /// "no stars" text.
        /// </summary>
        private static string StarsLine(RuneBook.Data d)
        {
            var parts = new List<string>();
            foreach (string rune in d.Order)
                if (d.StarsOf(rune) > 0) parts.Add(rune + " " + RuneStars.SparkWord(d.StarsOf(rune)));
            return parts.Count == 0 ? "зірок нема" : string.Join(", ", parts.ToArray());
        }

        // ---- ватажки поруч ----
        private void ChampionsNear(Player p)
        {
            // Scans every character and shows only those that are alive, marked as champions (Fast
            // returns non-null) and within 300 m. A champion counts as the player's own when its
            // Owner equals the player's ID. It gets a warning when the player's errands no longer
            // want its Id.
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
                bool mine = m.Owner == p.GetPlayerID();
                GUILayout.BeginHorizontal();
                GUILayout.Label(Champions.Name(m) + " · " + Champions.Words(m) + " · "
                    + Mathf.RoundToInt(c.GetHealth()) + "/" + Mathf.RoundToInt(c.GetMaxHealth())
                    + " · ×" + m.Hp.ToString("0.#") + " здоров'я, ×" + m.Dmg.ToString("0.#") + " шкода · "
                    + Mathf.RoundToInt(d) + " м · " + (mine ? "<color=#9FD49F>твій</color>" : "чужий (" + m.Owner + ")")
                    + (mine && !Errands.Wants(p, m.Id) ? " <color=#FF7A7A>доручення вже нема</color>" : ""));
                GUILayout.EndHorizontal();
            }
            // n counts the champions actually listed, so the hint appears only when none passed
            // the filters.
            if (n == 0) GUILayout.Label("<color=#9A9A9A>Нема. Ватажок з'являється, коли зайдеш у зону доручення (коло на мапі).</color>");
        }
    }
}
