/*
 * An in-game settings tab drawn with Unity's immediate-mode GUI. Body runs on every GUI event. Its
 * left column holds the raven switch and the live preview picture. Its right column scrolls
 * through the black-box replay, live status lines, in-game test buttons and slider rows. Most
 * slider rows write straight into static tuning fields of the flight classes. Style-type changes
 * are gathered in the _dirty flag and bump RavenMotor.Version once per pass. Character rows bump
 * RavenFlight.CharVersion per changed row. Status text gathers in _note and shows below the scroll
 * view, next to the reset and save buttons.
 */
using UnityEngine;

namespace WeldaVex {
    /// <summary>
    /// Вкладка "Політ": поточний політ обох воронів простими словами, відтворення
    /// чорної скриньки на картинці (обраний ворон), і повзунки характеру польоту
    /// з негайною пробою в грі (обраний ворон летить з твого плеча).
    ///
    /// Картинка — той самий мотор і крила, що в грі; камера крутиться мишею.
    /// </summary>
    internal sealed class FlightPanel {
        /// <summary>
        /// Scroll offset kept between GUI passes, because BeginScrollView only returns the new
        /// offset and forgets it otherwise.
        /// </summary>
        Vector2 _scroll;
        /// <summary>
        /// Last status message for the user; an empty string hides the message line under the
        /// scroll view.
        /// </summary>
        string _note = "";
        /// <summary>
        /// Set by Changed when any style-type slider moves, and cleared at the end of the scroll
        /// block, so RavenMotor.Version rises at most once per Body pass however many sliders
        /// moved.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Selects which raven the preview, the replay, the tests and the per-raven sliders act on;
        /// true also picks track index 1 of a black-box capture, false picks index 0.
        /// </summary>
        bool _munin;
        /// <summary>
        /// Free-text remark the user types during replay; it is cleared only after it has been
        /// appended to the capture file.
        /// </summary>
        string _bbNote = "";

        /// <summary>
        /// Builds the whole tab in one pass; h fixes only the height of the right-hand scroll view,
        /// while the left column grows with the picture. Begin/End layout calls must stay paired in
        /// this order, or IMGUI throws layout errors.
        /// </summary>
        internal void Body(float h) {
            // May be null outside a world; Live and Takeover check for that themselves.
            Player me = Player.m_localPlayer;
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(380f));
            GUILayout.BeginHorizontal();
            // The two toggles behave as radio buttons: each is drawn checked from _munin, and
            // clicking the already-checked one returns true again, so the selection can never be
            // cleared, only switched.
            if (GUILayout.Toggle(!_munin, " Хугін", "Button")) {
                _munin = false;
            }
            if (GUILayout.Toggle(_munin, " Мунін", "Button")) {
                _munin = true;
            }
            GUILayout.EndHorizontal();
            Picture();
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(h));
            // The black-box block sits first so its replay controls stay beside the picture they
            // drive.
            Box(me);
            GUILayout.Label("<b>Зараз у повітрі</b>");
            // Both ravens are listed, whichever one is selected.
            Live(me, false);
            Live(me, true);
            GUILayout.Space(6f);

            GUILayout.Label("<b>Тест у грі</b> (обраний ворон з твого плеча):");
            GUILayout.BeginHorizontal();
            // Outing.Start reports success as a bool; any failure shows the shared text from
            // Cannot.
            if (GUILayout.Button("Слідом")) _note = Outing.Start(me, _munin, 1) ? "Летить слідом." : Cannot();
            // Each click picks one of two mode numbers with equal chance; the same pattern is used
            // for the wide circle with 4 or 5.
            if (GUILayout.Button("Коло")) _note = Outing.Start(me, _munin, UnityEngine.Random.value < 0.5f ? 2 : 3) ? "Кружляє." : Cannot();
            if (GUILayout.Button("Широке коло")) _note = Outing.Start(me, _munin, UnityEngine.Random.value < 0.5f ? 4 : 5) ? "Кружляє широко." : Cannot();
            if (GUILayout.Button("Розвідка")) _note = Outing.Start(me, _munin, 6) ? "Полетів уперед." : Cannot();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Обидва кружляють")) _note = Outing.StartBoth(me) ? "Обидва кружляють у різні боки." : "Потрібні обидва на плечах, не під дахом.";
            if (GUILayout.Button("Перехопити → додому")) Takeover(me);
            // The note is set without checking whether anything was actually recalled.
            if (GUILayout.Button("Повернути")) { Outing.Recall(me); _note = "Повертаються."; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The perch tests return their own message text, which becomes the note directly.
            if (GUILayout.Button("На жердину")) _note = Perches.TestSit(me, _munin);
            if (GUILayout.Button("З жердини")) _note = Perches.TestBack(me, _munin);
            GUILayout.EndHorizontal();
            GUILayout.Label("«Перехопити» — як удар під час прогулянки: ворона в повітрі забирає " +
                            "інший політ і веде додому. Має летіти далі на своїй швидкості, без ривка й нового зльоту.");
            GUILayout.Space(6f);

            // Each style row passes the slider result and the value as it was before the slider
            // into Changed. The second argument is read before the assignment happens, so the
            // comparison sees the old value.
            FlightStyle s = RavenFlight.For(_munin);
            GUILayout.Label("<b>Як літає " + (_munin ? "Мунін" : "Хугін") + "</b> (основа для всіх " + (_munin ? "Мунінів" : "Хугінів") + "):");
            // Example: Cruise 8, dragged to 8.5, gives Row returning 8.5; Changed(8.5, 8) sets
            // _dirty and 8.5 is stored.
            s.Cruise = Changed(Row("Крейсерська, м/с", s.Cruise, 3f, 20f, 0.5f), s.Cruise);
            s.Top = Changed(Row("Найбільша, м/с", s.Top, 5f, 30f, 0.5f), s.Top);
            s.Accel = Changed(Row("Розгін, м/с²", s.Accel, 4f, 40f, 0.5f), s.Accel);
            s.Turn = Changed(Row("Поворот, °/с", s.Turn, 60f, 400f, 5f), s.Turn);
            s.Bank = Changed(Row("Крен у віражі, °", s.Bank, 10f, 80f, 1f), s.Bank);
            s.Glide = Changed(Row("Планерує (частка)", s.Glide, 0f, 1f, 0.05f), s.Glide);
            s.Beat = Changed(Row("Темп змахів ×", s.Beat, 0.3f, 2f, 0.05f), s.Beat);

            GUILayout.Space(6f);
            // Character rows go through CharRow, which bumps RavenFlight.CharVersion on each
            // changed row instead of using the _dirty flag.
            FlightCharacter ch = RavenFlight.CharOf(_munin);
            // TrustShows is stored as a fraction, so 0.35 reads here as 35%. The label is built
            // before the TrustShows slider further down, so it shows the value as it stood at the
            // start of this pass.
            GUILayout.Label("<b>Характер " + (_munin ? "Муніна" : "Хугіна") + "</b> (на довірі 7; з довірою 1 — лише " +
                            Mathf.RoundToInt(RavenFlight.TrustShows * 100f) + "% характеру, незграбний і смиканий):");
            ch.TurnCap = CharRow("Найрізкіший поворот, °/с", ch.TurnCap, 60f, 400f, 5f);
            ch.SharpCap = CharRow("…у кидку на здобич, °/с", ch.SharpCap, 60f, 500f, 5f);
            ch.TurnAccel = CharRow("Розгін повороту, °/с²", ch.TurnAccel, 50f, 1000f, 10f);
            ch.CurveMin = CharRow("Дуга розвороту: від, м", ch.CurveMin, 1f, 12f, 0.25f);
            // The upper arc bound is held at or above the lower one: with CurveMin 6, dragging
            // this slider to 4 still stores 6. Only this pair, and the two gap pairs under "Пара",
            // are held in order this way.
            ch.CurveMax = Mathf.Max(ch.CurveMin, CharRow("…до, м", ch.CurveMax, 1f, 15f, 0.25f));
            ch.BankEase = CharRow("Крен доганяє, 1/с", ch.BankEase, 0.5f, 15f, 0.25f);
            ch.PitchEase = CharRow("Ніс доганяє, 1/с", ch.PitchEase, 0.5f, 15f, 0.25f);
            ch.Bend = CharRow("Вигин: частка повороту", ch.Bend, 0.3f, 1f, 0.05f);
            ch.SwitchMul = CharRow("Шаблони: пауза ×", ch.SwitchMul, 0.2f, 5f, 0.05f);
            // KeepAdd is stored as a fraction but edited as a percent: 0.15 shows as 15, and the
            // row's result is divided back by 100, so the range is −0.5 to 0.6.
            ch.KeepAdd = CharRow("Шаблони: лишає той самий, ±%", ch.KeepAdd * 100f, -50f, 60f, 5f) / 100f;
            ch.TplSpeed = CharRow("Шаблон не більше: швидкість ×", ch.TplSpeed, 1f, 2f, 0.05f);
            ch.TplTurn = CharRow("…поворот ×", ch.TplTurn, 1f, 2.5f, 0.05f);
            ch.TplBank = CharRow("…крен ×", ch.TplBank, 1f, 2.5f, 0.05f);
            ch.TplBeat = CharRow("…змахи ×", ch.TplBeat, 1f, 2.5f, 0.05f);
            ch.TrickTempo = CharRow("Трюки: тривалість ×", ch.TrickTempo, 0.6f, 1.6f, 0.05f);
            ch.TrickSize = CharRow("Трюки: розмір ×", ch.TrickSize, 0.6f, 1.6f, 0.05f);
            // Same percent scaling: the stored range is 0 to 0.30.
            ch.TrickVary = CharRow("Трюки: розкид щоразу, ±%", ch.TrickVary * 100f, 0f, 30f, 1f) / 100f;
            GUILayout.Label("Удар:");
            ch.StoopUp = CharRow("Заходить згори, м над ціллю", ch.StoopUp, 0f, 8f, 0.25f);
            ch.ArcSide = CharRow("Дуга вбік на підльоті, м", ch.ArcSide, 0f, 6f, 0.25f);
            ch.ReUp = CharRow("Після удару: вгору, м", ch.ReUp, 0f, 6f, 0.1f);
            ch.ReBack = CharRow("…назад, м", ch.ReBack, 0f, 6f, 0.1f);
            ch.BounceBack = CharRow("Відскок назад (частка швидкості)", ch.BounceBack, 0f, 1f, 0.05f);
            ch.BounceUp = CharRow("Відскок угору, м/с", ch.BounceUp, 0f, 10f, 0.25f);
            ch.StrikeSharp = CharRow("Різкість кидка", ch.StrikeSharp, 0.5f, 6f, 0.1f);
            GUILayout.Label("Посадка (пози — шаблони з галочкою «Посадка»):");
            ch.LandBackMin = CharRow("Захід: назад від, м", ch.LandBackMin, -1f, 3f, 0.1f);
            ch.LandBackMax = CharRow("…до, м", ch.LandBackMax, -1f, 3f, 0.1f);
            ch.LandUpMin = CharRow("Захід: вгору від, м", ch.LandUpMin, -1f, 3f, 0.1f);
            ch.LandUpMax = CharRow("…до, м", ch.LandUpMax, -1f, 3f, 0.1f);
            ch.LandSideMin = CharRow("Захід: вбік від ×", ch.LandSideMin, 0.2f, 2f, 0.05f);
            ch.LandSideMax = CharRow("…до ×", ch.LandSideMax, 0.2f, 2f, 0.05f);
            ch.FlareMin = CharRow("Гальмує з, м: від", ch.FlareMin, 0.5f, 6f, 0.1f);
            ch.FlareMax = CharRow("…до", ch.FlareMax, 0.5f, 6f, 0.1f);
            ch.ClipMin = CharRow("Темп посадки: від ×", ch.ClipMin, 0.5f, 1.6f, 0.02f);
            ch.ClipMax = CharRow("…до ×", ch.ClipMax, 0.5f, 1.6f, 0.02f);
            ch.LandTilt = CharRow("Крен крил при посадці, °", ch.LandTilt, 0f, 35f, 1f);
            ch.SettleNone = CharRow("Сівши: нічого (вага)", ch.SettleNone, 0f, 5f, 0.1f);
            ch.SettleHop = CharRow("…підскок", ch.SettleHop, 0f, 5f, 0.1f);
            ch.SettleFlap = CharRow("…змах", ch.SettleFlap, 0f, 5f, 0.1f);
            ch.SettleStep = CharRow("…крок убік", ch.SettleStep, 0f, 5f, 0.1f);
            ch.SettleHopFlap = CharRow("…підскок і змах", ch.SettleHopFlap, 0f, 5f, 0.1f);
            GUILayout.Label("Зліт:");
            ch.CrouchMin = CharRow("Присідає, с: від", ch.CrouchMin, 0.02f, 0.8f, 0.01f);
            ch.CrouchMax = CharRow("…до", ch.CrouchMax, 0.02f, 0.8f, 0.01f);
            // Depth is stored in metres and edited in centimetres: 0.03 shows as 3, and the 0.5 cm
            // step is 0.005 m.
            ch.CrouchDepth = CharRow("Присідає на, см", ch.CrouchDepth * 100f, 0f, 8f, 0.5f) / 100f;
            ch.PushMul = CharRow("Поштовх ×", ch.PushMul, 0.4f, 2f, 0.05f);
            ch.VeerMax = CharRow("Відштовхується вбік до, °", ch.VeerMax, 0f, 60f, 1f);
            ch.Unfold = CharRow("Розкриття крила: лікоть за плечем, с", ch.Unfold, 0f, 0.3f, 0.01f);
            GUILayout.Label("Довіра 1 (зникає до 7):");
            ch.Wobble = CharRow("Хитається з лінії, м", ch.Wobble, 0f, 2f, 0.05f);
            ch.Twitch = CharRow("Смикається, °", ch.Twitch, 0f, 25f, 0.5f);
            // This global also goes through CharRow, so moving it bumps CharVersion like a
            // character field.
            RavenFlight.TrustShows = CharRow("Характеру на довірі 1, %", RavenFlight.TrustShows * 100f, 0f, 100f, 5f) / 100f;

            GUILayout.Label("<b>Пара</b> (обидва ворони одного гравця):");
            // The pair settings use plain Row, so changing them bumps neither version counter.
            Landings.MaxHold = Row("Чекає своєї черги до, с", Landings.MaxHold, 0f, 3f, 0.05f);
            Landings.TogetherChance = Row("Майже разом, %", Landings.TogetherChance * 100f, 0f, 100f, 5f) / 100f;
            Landings.ApartMin = Row("Розрив посадок: від, с", Landings.ApartMin, 0f, 2f, 0.05f);
            Landings.ApartMax = Mathf.Max(Landings.ApartMin, Row("…до, с", Landings.ApartMax, 0f, 3f, 0.05f));
            Landings.LeaveApartMin = Row("Розрив зльотів: від, с", Landings.LeaveApartMin, 0f, 1.5f, 0.02f);
            Landings.LeaveApartMax = Mathf.Max(Landings.LeaveApartMin, Row("…до, с", Landings.LeaveApartMax, 0f, 2f, 0.02f));
            Landings.LandBeatHz = Row("Помахи в шаблонах посадки, Гц", Landings.LandBeatHz, 1f, 10f, 0.25f);
            RavenMotor.CrouchLean = Row("Нахил при присіданні, °", RavenMotor.CrouchLean, 0f, 25f, 1f);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Кожен ворон свій</b>:");
            // Spread is edited as a percent, but Changed compares the fraction it returns with the
            // stored fraction, so the units match.
            RavenMotor.Spread = Changed(Row("Розкид характеру, %", RavenMotor.Spread * 100f, 0f, 30f, 1f) / 100f, RavenMotor.Spread);
            RavenMotor.NervesWeight = Changed(Row("Вплив довіри", RavenMotor.NervesWeight, 0f, 1f, 0.05f), RavenMotor.NervesWeight);
            // The current style is shown only while the selected raven's model sits on the
            // shoulder and has a motor.
            GameObject fm = me != null ? Shoulder.ModelOf(me, _munin) : null;
            RavenMotor fly = fm != null ? RavenMotor.Of(fm, _munin, me) : null;
            if (fly != null) {
                FlightStyle now = fly.StyleNow;
                GUILayout.Label("Твій " + (_munin ? "Мунін" : "Хугін") + " зараз: " +
                                now.Cruise.ToString("0.0") + " / " + now.Top.ToString("0.0") + " м/с, розгін " +
                                now.Accel.ToString("0") + ", поворот " + now.Turn.ToString("0") + "°/с, крен " +
                                now.Bank.ToString("0") + "°, планерує " + now.Glide.ToString("0.00") +
                                ", змахи ×" + now.Beat.ToString("0.00"));
            }

            GUILayout.Space(6f);
            GUILayout.Label("<b>Плавність</b>:");
            // The smoothness and drive rows use plain Row and do not mark _dirty.
            RavenMotor.BlendSeconds = Row("Перехід до нової цілі, с", RavenMotor.BlendSeconds, 0f, 2f, 0.05f);
            FlightBody.LaunchSeconds = Row("М'який зліт, с", FlightBody.LaunchSeconds, 0.2f, 3f, 0.1f);
            FlightBody.Coast = Row("Гальмує в польоті (частка розгону)", FlightBody.Coast, 0.1f, 1f, 0.05f);
            // The label carries a check mark while the option is on, because the toggle is drawn
            // as a button.
            FlightBody.BendLimit = GUILayout.Toggle(FlightBody.BendLimit, FlightBody.BendLimit ? " Гальмує перед вигином ✓" : " Гальмує перед вигином", "Button");
            GUILayout.Label("Трюки й переліт на жердину (ведення «вручну»):");
            RavenMotor.DriveFollow = Row("Тримається лінії, 1/с", RavenMotor.DriveFollow, 2f, 20f, 0.5f);
            RavenMotor.DriveAccel = Row("Найсильніший ривок, м/с²", RavenMotor.DriveAccel, 20f, 200f, 5f);
            RavenMotor.DriveTurnIn = Row("Поворот на вході, с", RavenMotor.DriveTurnIn, 0.05f, 1.5f, 0.05f);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Приліт</b> (після входу у світ): з'являється ззаду, мить ванільного прильоту, далі мотор — пірнання, плавне гальмування, зависання над плечем, ванільна посадка.");
            ShoulderPin.FlyInUp = Row("Звідки: вгору, м", ShoulderPin.FlyInUp, 1f, 12f, 0.5f);
            ShoulderPin.FlyInBack = Row("Звідки: назад, м", ShoulderPin.FlyInBack, -4f, 12f, 0.5f);
            ShoulderPin.FlyInSide = Row("Звідки: вбік, м", ShoulderPin.FlyInSide, 0f, 10f, 0.5f);
            ShoulderPin.FlyInSpeed = Row("Швидкість до плеча, м/с", ShoulderPin.FlyInSpeed, 3f, 15f, 0.5f);
            ShoulderPin.ArriveWake = Row("Ванільний початок, с", ShoulderPin.ArriveWake, 0.1f, 1f, 0.05f);
            ShoulderPin.FlyInSeconds = Row("Темп ванільної дуги, с", ShoulderPin.FlyInSeconds, 0.6f, 3f, 0.1f);
            GUILayout.Label("Як гальмує над плечем і як сідає — у вкладці «Посадка» (захід, зависання, кліп посадки).");
            if (GUILayout.Button("▶ Прилетіти знову (" + (_munin ? "Мунін" : "Хугін") + ")")) {
                // Respawn reports success as a bool; failure means the raven is not on the
                // shoulder.
                _note = Shoulder.Respawn(me, _munin) ? "Прилітає, як при вході у світ." : "Не вийшло (не на плечі).";
            }

            GUILayout.Space(6f);
            // OwnerQuiet is only displayed here, rounded to whole metres, and has no slider.
            GUILayout.Label("<b>Перешкоди</b> (земля, вода, стіни, дерева; не ближче " + RavenMotor.OwnerQuiet.ToString("0") + " м до тебе і не на посадці):");
            RavenMotor.AvoidOn = GUILayout.Toggle(RavenMotor.AvoidOn, RavenMotor.AvoidOn ? " Обходить ✓" : " Обходить", "Button");
            RavenMotor.LookAhead = Row("Дивиться наперед, с", RavenMotor.LookAhead, 0.2f, 2f, 0.05f);
            RavenMotor.PushStrength = Row("Відхиляється до, м", RavenMotor.PushStrength, 0.5f, 10f, 0.25f);
            RavenMotor.GroundClear = Row("Над землею й водою, м", RavenMotor.GroundClear, 0.5f, 5f, 0.1f);

            // Placed after the last Changed call in the pass, so every style change made in this
            // pass is counted by a single increment.
            if (_dirty) { _dirty = false; RavenMotor.Version++; }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Drawn outside the scroll view so the message stays visible wherever the user has
            // scrolled.
            if (_note.Length > 0) GUILayout.Label(_note);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Скинути все")) {
                // Restores the built-in values in memory only; the note says so, because nothing
                // is written until Save is pressed.
                RavenMotor.ToBuilt();
                _note = "Повернуто вбудоване (ще не збережено).";
            }
            if (GUILayout.Button("Зберегти")) {
                // Any exception from Save is caught and its message shown, so a failed write does
                // not escape the GUI callback.
                try {
                    RavenMotor.Save();
                    _note = "Збережено в flight.txt (і в лог).";
                } catch (System.Exception ex) {
                    _note = "Не вдалося зберегти: " + ex.Message;
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>Картинка: перегляд польоту з камерою мишею і вибір маршруту.</summary>
        void Picture() {
            // Route and camera choices are static on FlightStage, so they persist across passes
            // and tabs.
            GUILayout.Label("<b>Перегляд</b> — " + (_munin ? "твій Мунін" : "твій Хугін") + " летить тим самим мотором і крилами, що в грі:");
            GUILayout.BeginHorizontal();
            // Toggle index i is cast straight to the Route enum, so RouteNames must list the
            // routes in enum order.
            for (int i = 0; i < FlightStage.RouteNames.Length; i++) {
                if (GUILayout.Toggle(FlightStage.Path == (FlightStage.Route)i, FlightStage.RouteNames[i], "Button")) {
                    FlightStage.Path = (FlightStage.Route)i;
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            for (int i = 0; i < FlightStage.ViewNames.Length; i++) {
                if (GUILayout.Toggle((int)FlightStage.Camera_ == i, FlightStage.ViewNames[i], "Button")) {
                    // Yaw resets only when the view really changes: view 0 gets yaw 0 and any
                    // other view gets 90; clicking the current view leaves the orbit angle alone.
                    if ((int)FlightStage.Camera_ != i) FlightStage.Yaw = i == 0 ? 0f : 90f;
                    FlightStage.Camera_ = (FlightStage.View)i;
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // A fixed 360×360 area is reserved, centred by flexible space on both sides; the
            // texture is drawn into it with ScaleToFit.
            Rect r = GUILayoutUtility.GetRect(360f, 360f, GUILayout.Width(360f), GUILayout.Height(360f));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Show is called on every pass for the selected raven; when it fails or gives no
            // texture, FlightStage.Problem or an ellipsis fills the area instead.
            if (FlightStage.Show(_munin) && FlightStage.Texture != null) {
                GUI.DrawTexture(r, FlightStage.Texture, ScaleMode.ScaleToFit, false);
            } else {
                GUI.Label(r, FlightStage.Problem.Length > 0 ? FlightStage.Problem : "…");
            }

            Event e = Event.current;
            // A drag inside the picture turns the view at 0.6° per pixel sideways and 0.4° per
            // pixel vertically. For example, a 50-pixel drag right adds 30° of yaw. Pitch is
            // clamped to −80…85.
            if (e.type == EventType.MouseDrag && r.Contains(e.mousePosition)) {
                FlightStage.Yaw += e.delta.x * 0.6f;
                FlightStage.Pitch = Mathf.Clamp(FlightStage.Pitch + e.delta.y * 0.4f, -80f, 85f);
                // Marking the event used stops later controls in this pass from also reacting to
                // the drag.
                e.Use();
            }
            if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition)) {
                // The wheel zooms in as delta.y grows: a delta of 3 lowers Zoom by 0.15, clamped
                // to 0.3…5.
                FlightStage.Zoom = Mathf.Clamp(FlightStage.Zoom - e.delta.y * 0.05f, 0.30f, 5.0f);
                e.Use();
            }
            FlightStage.SpeedRow();
            GUILayout.Label(FlightStage.Status());
            // Uses the same Row helper as the tuning sliders.
            FlightStage.RouteSize = Row("Розмір маршруту, м", FlightStage.RouteSize, 3f, 20f, 0.5f);
            GUILayout.Label("Тягни мишкою — повернути вид, колесо — ближче/далі. Змінюй повзунки нижче й дивись одразу.");
            GUILayout.Space(6f);
        }

        /// <summary>Чорна скринька і відтворення обраного ворона на картинці.</summary>
        void Box(Player me) {
            GUILayout.Label("<b>Чорна скринька</b> — " + BlackBox.Key + " у грі (або кнопка) зберігає останні " +
                            BlackBox.Seconds.ToString("0") + " с польоту обох воронів: файл для аналізу й відтворення тут.");
            // After Save, the capture is read again so the new record shows in this same pass.
            BlackBox.Capture last = BlackBox.Last;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти останні " + BlackBox.Seconds.ToString("0") + " с")) {
                _note = BlackBox.Save(me);
                last = BlackBox.Last;
            }
            // An empty File path drops the file-name part and shows only the time.
            GUILayout.Label(last != null
                ? "Запис " + last.When + (last.File.Length > 0 ? " · " + System.IO.Path.GetFileName(last.File) : "")
                : "Ще нічого не записано.");
            GUILayout.EndHorizontal();

            // Track 1 belongs to the raven selected by _munin being true, and track 0 to the other
            // one.
            BlackBox.Track tr = last != null ? last.Tracks[_munin ? 1 : 0] : null;
            // Without a capture or a track, any running replay is stopped, so the picture returns
            // to live flight.
            if (tr == null) {
                if (FlightStage.Replay != null) FlightStage.Replay = null;
                GUILayout.Space(6f);
                return;
            }

            bool was = FlightStage.Replay != null;
            bool now = GUILayout.Toggle(was, was ? " ⏹ Відтворення на картинці (натисни — назад до польоту)" :
                " ▶ Відтворити на картинці (" + (_munin ? "Мунін" : "Хугін") + ", " + tr.Length.ToString("0.0") + " с)", "Button");
            // Only a real change resets the replay: time goes to 0 and playback starts. Starting a
            // replay from the Wide view switches the camera to Orbit.
            if (now != was) {
                FlightStage.Replay = now ? tr : null;
                FlightStage.ReplayT = 0f;
                FlightStage.ReplayPlay = true;
                if (now && FlightStage.Camera_ == FlightStage.View.Wide) FlightStage.Camera_ = FlightStage.View.Orbit;
            }
            // When the raven selection changes mid-replay, the replay is pointed at the other
            // track without resetting time or play state.
            if (FlightStage.Replay != null && !ReferenceEquals(FlightStage.Replay, tr)) FlightStage.Replay = tr;
            if (FlightStage.Replay == null) {
                GUILayout.Space(6f);
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(FlightStage.ReplayT.ToString("0.00") + " с", GUILayout.Width(52f));
            // A move beyond 1e-4 s counts as the user seeking, so the time is set and playback
            // pauses.
            float v = GUILayout.HorizontalSlider(FlightStage.ReplayT, 0f, tr.Length);
            if (Mathf.Abs(v - FlightStage.ReplayT) > 1e-4f) {
                FlightStage.ReplayT = v;
                FlightStage.ReplayPlay = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Frame times are absolute, so subtracting Frames[0].T turns them into replay time
            // starting at 0.
            int at = tr.IndexAt(FlightStage.ReplayT);
            if (GUILayout.Button("◀ кадр")) {
                FlightStage.ReplayPlay = false;
                // Steps to the exact start time of the previous frame; it does nothing on the
                // first frame.
                if (at > 0) FlightStage.ReplayT = tr.Frames[at - 1].T - tr.Frames[0].T;
            }
            if (GUILayout.Button(FlightStage.ReplayPlay ? "⏸ Пауза" : "▶ Грати")) FlightStage.ReplayPlay = !FlightStage.ReplayPlay;
            if (GUILayout.Button("кадр ▶")) {
                FlightStage.ReplayPlay = false;
                // Steps to the next frame's time plus 1e-4 s; nothing happens at the last frame or
                // when no frame index was found.
                if (at >= 0 && at + 1 < tr.Frames.Count) FlightStage.ReplayT = tr.Frames[at + 1].T - tr.Frames[0].T + 1e-4f;
            }
            // Only two speeds exist, split at 0.5: anything below that lights "×0.25", anything
            // else lights "×1".
            if (GUILayout.Toggle(FlightStage.ReplaySpeed < 0.5f, "×0.25", "Button")) FlightStage.ReplaySpeed = 0.25f;
            if (GUILayout.Toggle(FlightStage.ReplaySpeed >= 0.5f, "×1", "Button")) FlightStage.ReplaySpeed = 1f;
            GUILayout.EndHorizontal();

            BlackBox.Frame f = FlightStage.ReplayFrame;
            if (f != null) {
                // The frame number is shown one-based. The offset from the shoulder is in metres
                // and is shown in whole centimetres, so x 0.123 reads as 12.
                GUILayout.Label("Кадр " + (at + 1) + " з " + tr.Frames.Count + ": " + f.Phase + " · від плеча " +
                                Mathf.RoundToInt(f.Pos.x * 100f) + "/" + Mathf.RoundToInt(f.Pos.y * 100f) + "/" + Mathf.RoundToInt(f.Pos.z * 100f) +
                                " см (вправо/вгору/вперед) · " + f.Speed.ToString("0.0") + " м/с · змахи ×" + f.Flap.ToString("0.00") +
                                " · гальмо " + f.Flare.ToString("0.00"));
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Що не так:", GUILayout.Width(80f));
            // The coalesce keeps TextField from receiving null.
            _bbNote = GUILayout.TextField(_bbNote ?? "");
            if (GUILayout.Button("Дописати", GUILayout.Width(80f))) {
                // The remark is prefixed with the replay time and the raven's name, for example
                // "1.25 с (Мунін): ".
                string mark = FlightStage.ReplayT.ToString("0.00") + " с (" + (_munin ? "Мунін" : "Хугін") + "): ";
                _note = BlackBox.Note(mark + _bbNote) ? "Дописано в файл запису." : "Нема файлу запису.";
                // The text box is cleared only on success, which is recognised by the note's
                // prefix.
                if (_note.StartsWith("Дописано")) _bbNote = "";
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Знайди кривий момент повзунком і кадрами, напиши, що не так, і «Дописати» — я прочитаю файл разом з цією приміткою.");
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Returns the new value unchanged and only flags _dirty when it differs from the old one
        /// by more than 1e-5, so float noise does not count as a change.
        /// </summary>
        float Changed(float now, float was) {
            if (Mathf.Abs(now - was) > 1e-5f) _dirty = true;
            return now;
        }

        /// <summary>
        /// Wraps Row and bumps RavenFlight.CharVersion once for each row that changed, so several
        /// moved rows in one pass give several increments.
        /// </summary>
        static float CharRow(string name, float v, float min, float max, float step) {
            float now = Row(name, v, min, max, step);
            if (Mathf.Abs(now - v) > 1e-5f) RavenFlight.CharVersion++;
            return now;
        }

        /// <summary>
        /// Shared failure text for the single-raven test buttons.
        /// </summary>
        static string Cannot() {
            return "Не вийшло (не на плечі або під дахом).";
        }

        /// <summary>Поточний політ: режим, швидкість і відстань до цілі — щоб видно було, що саме відбувається.</summary>
        void Live(Player me, bool munin) {
            string name = munin ? "Мунін" : "Хугін";
            // Prefers the shoulder model and falls back to the strike flyer, so a raven away on a
            // strike still shows a status line.
            GameObject fm = me != null ? Shoulder.ModelOf(me, munin) : null;
            if (fm == null) fm = me != null ? StrikeFlight.FlyerOf(me, munin) : null;
            if (fm == null) {
                GUILayout.Label(name + ": не на плечі");
                return;
            }
            RavenMotor fly = RavenMotor.Of(fm, munin, me);
            string anim = AnimDirector.Of(fm).ToString();
            // A raven with no motor, or one that is not airborne, shows only its animation state.
            if (fly == null || !fly.Airborne) {
                GUILayout.Label(name + ": " + anim + ", не в повітрі");
                return;
            }
            FlightBody b2 = fly.Body;
            // The distance is measured from the model's position to the motor's aim point. The
            // avoidance note appears only above 0.05 m.
            GUILayout.Label(name + ": " + anim + " · «" + fly.Plan + "» · " + b2.Speed.ToString("0.0") + " м/с · до цілі " +
                            Vector3.Distance(fm.transform.position, fly.Aim).ToString("0.0") + " м" +
                            (b2.Final ? " · фінальний захід" : "") + (fly.Avoiding > 0.05f ? " · обходить " + fly.Avoiding.ToString("0.0") + " м" : ""));
        }

        /// <summary>
        /// Hands an airborne selected raven over to StrikeFlight's homeward flight and reports the
        /// speed before and after, so a jump at takeover can be seen.
        /// </summary>
        void Takeover(Player me) {
            if (me == null) return;
            GameObject fm = Shoulder.ModelOf(me, _munin);
            RavenMotor rm = fm != null ? RavenMotor.Of(fm, _munin, me) : null;
            if (rm == null || !rm.Airborne) {
                _note = "Спершу підніми його в повітря (Слідом / Коло / Розвідка).";
                return;
            }
            // Read before the takeover call, so it can be compared with the speed afterwards.
            float before = rm.Body.Speed;
            _note = StrikeFlight.TestHome(me, _munin, fm.transform.position)
                ? "Перехоплено на " + before.ToString("0.0") + " м/с — далі " + rm.Body.Speed.ToString("0.0") + " м/с, летить додому."
                : "Не вийшло (вже в ударі чи куполі).";
        }

        /// <summary>Рядок повзунка з кнопками "−"/"+" і числом; повзунок кліпить до кроку.</summary>
        static float Row(string name, float v, float min, float max, float step) {
            // Returns the possibly changed value and never writes the field itself; the caller
            // assigns it.
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(170f));
            // The minus button applies before the slider and the plus button after it, each
            // clamped to min…max.
            if (GUILayout.Button("−", GUILayout.Width(26f))) v = Mathf.Clamp(v - step, min, max);
            float now = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(120f));
            // Snaps only when the slider actually moved: with step 0.5, a drag to 7.3 gives
            // Round(14.6)·0.5 = 7.5. An untouched value stays as it is, even when it lies off the
            // step grid.
            if (Mathf.Abs(now - v) > 1e-6f) v = Mathf.Clamp(Mathf.Round(now / step) * step, min, max);
            if (GUILayout.Button("+", GUILayout.Width(26f))) v = Mathf.Clamp(v + step, min, max);
            // Steps below 1 show two decimals; whole steps show integers, so a turn rate of 180
            // reads "180".
            GUILayout.Label(step < 1f ? v.ToString("0.00") : v.ToString("0"), GUILayout.Width(44f));
            GUILayout.EndHorizontal();
            return v;
        }
    }
}
