using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Lets a trusted raven come from the local player's shoulder onto the arm. There she can be stroked, fed,
    /// looked in the eyes or tossed off on a short flight, and now and then she comes up on her own for a little while.
    /// Which raven is on which arm is shared with other players as bits under one key.
    /// </summary>
    internal static class ArmPerch
    {
        /// <summary>What the hold asks for and what another player sees, per raven in her own bit under one key.</summary>
        internal const string Key = "RavenWatch_Arm";

        /// <summary>
        /// Bit(munin, kind) doubles each kind for Munin, so the four kinds take separate bits: 1 to
        /// 128.
        /// </summary>
        internal const int OnBit = 1;    // 1 Hugin's, 2 Munin's
        internal const int StageBit = 4;    // 4 Hugin's, 8 Munin's — she came up staged
        internal const int EyesBit = 16;   // 16 Hugin's, 32 Munin's
        internal const int OtherBit = 64;   // 64 Hugin's, 128 Munin's — she sits on the other arm

        /// <summary>
        /// Wheel action codes: ActTrick + slot for tricks, so slot 2 is code 12.
        /// </summary>
        internal const int ActMore = 20;
        internal const int HoldSlot = 1;

        internal const int ActToggle = 0, ActPet = 1, ActFeed = 2, ActEyes = 3, ActToss = 4;
        internal const int ActTrick = 10;

        /// <summary>The raven's custom data remembers once she has said that the arm is open.</summary>
        const string ToldKey = "RavenWatch_armTold";

        /// <summary>Trust needed before she comes onto the arm; one level lower she only hints at it.</summary>
        internal static int MinTrust = 3;
        internal static int HintTrust = 2;
        /// <summary>
        /// Indexed by trust, clamped to the last entry; levels below 3 never do a trick on their
        /// own.
        /// </summary>
        internal static float[] SelfChance = new float[] { 0f, 0f, 0f, .03f, .05f, .07f, .09f, .12f };
        internal static float SelfEvery = 10f, SelfAfter = 6f;
        internal static float[] AutoChance = new float[] { 0f, 0f, 0f, .05f, .1f, .15f, .22f, .3f };   // trust 3 and up

        /// <summary>How long she sits on the arm before she goes back, when she was not called up.</summary>
        internal static float AutoSitMin = 1.5f, AutoSitMax = 3.5f;

        /// <summary>Munin's bit is the kind doubled, Hugin's the kind itself.</summary>
        internal static int Bit(bool munin, int kind) { return munin ? kind * 2 : kind; }

        /// <summary>The hold flags of both ravens on this player.</summary>
        internal static int Bits(Player p)
        {
            var z = NetFlag.Zdo(p, false);
            return z == null ? 0 : z.GetInt(Key, 0);
        }
        static void SetBit(Player p, bool munin, int kind, bool on)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // Only writes when the value changes, so an unchanged flag does not send a network
            // update; other bits under the key are kept as they were.
            int had = z.GetInt(Key, 0), b = Bit(munin, kind), has = on ? had | b : had & ~b;
            if (has != had) z.Set(Key, has);
        }

        /// <summary>Whether she sits on the left arm: the side of the bone she is pinned to, else Munin left and Hugin right.</summary>
        internal static bool LeftArm(Player p, bool munin)
        {
            var pin = PinOf(p, munin);
            // A bone name starting with "Left" picks the left arm; without a pin or bone, Munin
            // sits on the left.
            return pin != null && pin.Bone != null ? pin.Bone.name.StartsWith("Left") : munin;
        }

        static void Clear(Player p)
        {
            var z = NetFlag.Zdo(p, true);
            if (z != null && z.GetInt(Key, 0) != 0) z.Set(Key, 0);
        }

        static ShoulderPin PinOf(Player p, bool munin)
        {
            var m = Shoulder.ModelOf(p, munin);
            return m != null ? m.GetComponent<ShoulderPin>() : null;
        }

        /// <summary>The items in the player's hands, read by reflection.</summary>
        static readonly FieldInfo RightF = AccessTools.Field(typeof(Humanoid), "m_rightItem"),
            LeftF = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        /// <summary>The item in one hand, or null.</summary>
        static ItemDrop.ItemData Held(Player p, FieldInfo f)
        {
            return f == null ? null : f.GetValue(p) as ItemDrop.ItemData;
        }

        static bool HandsFull(Player p)
        {
            return Held(p, RightF) != null || Held(p, LeftF) != null;
        }

        /// <summary>What in the player's own doings keeps her off the arm — null when nothing does.</summary>
        static string BodyBusy(Player p)
        {
            if (p.IsDead()) return Lang.T("ти не тут");
            if (p.InWater() || p.IsSwimming()) return Lang.T("ти у воді");
            bool sits = Sits(p);
            if (p.IsRiding() || (!sits && (p.IsAttached() || p.IsSitting() || p.InEmote()))) return Lang.T("руки зайняті");
            if (p.InAttack() || p.IsBlocking() || p.InDodge()) return Lang.T("ти б'єшся");
            if (!sits && (p.IsRunning() || p.GetVelocity().magnitude > WalkMax)) return Lang.T("ти біжиш");
            if (OdinWings.Flying() || Beast.On() || FateRite.Busy) return Lang.T("не зараз");
            return null;
        }

        internal static float WalkMax = 4.5f;

        /// <summary>Seated counts as a calm arm, except for the local player at a ship's helm.</summary>
        internal static bool Sits(Player p)
        {
            // At the helm, the local player counts as standing, so movement checks still apply.
            return Gestures.Seated(p) && (!object.ReferenceEquals(p, Player.m_localPlayer) || !Senses.AtHelm);
        }

        /// <summary>Plays a player gesture for this raven, seated or standing.</summary>
        internal static bool Gesture(Player p, bool munin, string clip, Gestures.Pri pri)
        {
            return Gestures.Play(p, munin, clip, pri, true, Sits(p));
        }

        /// <summary>She is up in the air on an outing, an order or a landing.</summary>
        internal static bool Away(Player p, bool munin)
        {
            var m = Shoulder.ModelOf(p, munin);
            var pin = m != null ? m.GetComponent<ShoulderPin>() : null;
            // Only a raven already out in the air, not one arriving, counts as away, and only
            // during an outing, an order or a landing.
            if (pin == null || !pin.enabled || !pin.InAir || pin.Arriving) return false;
            switch (AnimDirector.Of(m))
            {
                case RavenAct.Outing: case RavenAct.Command: case RavenAct.Land: return true;
            }
            return false;
        }

        /// <summary>What keeps her off the arm — null when she can come onto it.</summary>
        internal static string WhyNot(Player p, bool munin, bool callBack = false)
        {
            if (p == null) return Lang.T("ти не тут");
            var item = RavenSeat.On(p, munin);
            if (item == null) return Lang.T("не на плечі");
            if (!Trust.Active(item)) return Lang.T("ще спить");
            if (Trust.Stranger(item, p)) return Lang.T("не твій");
            if (Trust.Level(item) < MinTrust) return Lang.F("довіра {0}+", MinTrust);
            if (!RavenSkills.Animations) return Lang.T("не зараз");
            var sulk = Quirks.Sulk(p, munin);
            if (sulk != null) return sulk;
            var why = BodyBusy(p);
            if (why != null) return why;
            if (Senses.Fight) return Lang.T("поруч бій");
            var pin = PinOf(p, munin);
            var m = Shoulder.ModelOf(p, munin);
            if (pin == null || !pin.enabled || m == null) return Lang.T("не видно");
            if (Away(p, munin)) return callBack
                ? null :   // let her turn — Act brings her back
                Lang.T("у польоті");
            if (pin.InAir || pin.Arriving || AnimDirector.Of(m) != RavenAct.Sit) return Lang.T("зайнятий");
            return null;
        }

        /// <summary>What keeps one raven's arm option off the wheel — null when she can try it.</summary>
        internal static string Locked(Player p, bool munin, int what)
        {
            // A raven with no seat item gives slot 0, which is not negative, so nothing is locked.
            var item = p != null && what >= ActTrick ? RavenSeat.On(p, munin) : null;
            int sl = item != null ? ArmTricks.At(item, munin, what - ActTrick) : 0;
            return sl < 0 ? Lang.F("довіра {0}+", ArmTricks.TrustOfSlot(what - ActTrick)) : null;
        }

        static int _on = -1;   // 0 Hugin, 1 Munin, -1 none
        static bool _auto;
        static float _look;
        static float _selfAt;
        static float _autoUntil = -1f;
        static float _foeSince = -1f;
        static float _airSince = -1f;
        static bool _other;
        static float _lowerAt = -1f;
        static float _pendingUntil, _eyesUntil = -1f;
        static int _pending = -1;
        static string _holdClip;   // the arm_hold/catch she wears, just so the fade is not asked for every Tick

        /// <summary>Fades into the hold clip: while she is catching, and once she sits.</summary>
        internal static float CatchFade = 0.35f, LowerFade = 0.7f;

        internal static float SetOff = 0.35f;   // how long after she is fully on the arm she still counts as arriving
        internal static float FoeRange = 10f, FoeWait = 3f;

        /// <summary>Whether the local player holds this raven on the arm.</summary>
        internal static bool Holding(Player p, bool munin)
        {
            return Holding(p) && _on == (munin ? 1 : 0);
        }
        internal static bool Holding(Player p)
        {
            return p != null && object.ReferenceEquals(p, Player.m_localPlayer) && _on >= 0;
        }

        internal static bool OnOther { get { return _on >= 0 && _other; } }


        static bool Up(Player p, bool munin, bool auto)
        {
            // Calling her up by hand while she already sits after coming up on her own turns that
            // into a held stay, so the timed return in Tick no longer applies.
            if (_on == (munin ? 1 : 0)) { if (!auto) _auto = false; return true; }
            // Only one raven can be held at a time: the other one is let down before this one
            // comes up.
            if (_on >= 0) Down(p, null);
            bool left = LeftArm(p, munin);
            if (HandsFull(p))
            {
                // An automatic visit gives up on busy hands, while a request by hand puts the
                // items away and goes on.
                if (auto) return false;   // on her own she does not come onto full hands
                p.HideHandItems(false, true);   // put away what is in the hands
            }
            _on = munin ? 1 : 0;
            _auto = auto;
            _other = false;
            _selfAt = Time.time + SelfEvery;
            // A fresh hold starts every timer over; a lowering left pending from an earlier Down
            // must not drop this new hold clip.
            _autoUntil = _foeSince = _airSince = _lowerAt = -1f;
            var pin = PinOf(p, munin);
            // The hold clip is chosen before the flag is set. If she is still in the air or
            // landing, the catching clip plays first, and Tick switches to the hold clip once she
            // sits.
            _holdClip = ArmClip(left, pin != null && (pin.InAir || pin.Landing));
            BodyClips.Play(p, 1, _holdClip, .45f, 1f);
            SetBit(p, munin, OnBit, true);
            return true;
        }

        /// <summary>The hold clip for the arm she sits on, the catching one while she is still coming in.</summary>
        static string ArmClip(bool left, bool catching)
        {
            return catching ? (left ? "arm_catch_l" : "arm_catch_r") : (left ? "arm_hold_l" : "arm_hold_r");
        }

        internal static void Down(Player p, string why = null)
        {
            if (p == null || _on < 0) return;
            bool munin = _on == 1;
            // The state is cleared before StopArmGesture and the line she says, so a call that
            // lands back here sees her already off the arm.
            _on = -1;
            _auto = false;
            _other = false;
            _pending = -1;
            _eyesUntil = -1f;
            Clear(p);
            // The arm is lowered later, in Tick, after about 0.27 s (0.6 of HopSeconds 0.45), so
            // the arm bone lets go only when she is back on the shoulder.
            _lowerAt = Time.time + HopSeconds * .6f;   // the arm bone lets go when she is back on the shoulder
            // an arm gesture still playing stops with her
            StopArmGesture(p);
            if (why != null) PerkFx.Say(munin, why, .6f, 3f);
        }

        /// <summary>Moves her to the other arm while she is held.</summary>
        internal static bool SwapArm(Player p, bool munin)
        {
            if (!Holding(p, munin)) return false;
            _other = !_other;
            SetBit(p, munin, OtherBit, _other);   // so others see which arm she is on
            var pin = PinOf(p, munin);
            if (pin != null && pin.Life != null) pin.Life.Flap(HopSeconds * 1.2f);
            return true;
        }

        /// <summary>Stops an arm gesture she is playing; an arm toss is left to run out.</summary>
        static void StopArmGesture(Player p)
        {
            var b = BodyAnimator.Of(p);
            string c = b != null ? b.ClipIn(2) : null;
            if (c != null && c.StartsWith("arm_", StringComparison.Ordinal) && !c.StartsWith("arm_toss", StringComparison.Ordinal))
                BodyClips.Stop(p, 2, .25f);
        }


        /// <summary>Shot from the arm — there is nothing to land on, so she goes now.</summary>
        internal static void Launched(GameObject m)
        {
            var pin = m != null ? m.GetComponent<ShoulderPin>() : null;
            if (pin == null || !object.ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
            var p = pin.Player;
            // A raven launched from the shoulder only loses her staged mark; the hold state
            // belongs only to the raven on the arm.
            if (_on != (pin.Munin ? 1 : 0))
            {   // not on the arm — only the staged mark goes
                if ((Bits(p) & Bit(pin.Munin, StageBit)) != 0) SetBit(p, pin.Munin, StageBit, false);
                return;
            }
            // ArmW above 0.4 means she still sits mostly on the arm, so the toss gesture can play;
            // otherwise the arm is lowered at once.
            bool caught = pin.ArmW > .4f;
            _on = -1;
            _auto = false;
            _other = false;
            _pending = -1;
            _eyesUntil = -1f;
            Clear(p);
            // A toss that starts delays the lowering by 0.3 s so the throw can play out; if the
            // gesture is refused, the arm drops on the next Tick.
            if (caught && Gesture(p, pin.Munin, "arm_toss_", Gestures.Pri.Moment))
                _lowerAt = Time.time + .3f;   // let the throw run before the arm bone lets go
            else
                _lowerAt = Time.time;
        }

        /// <summary>A gift was used while she was on the arm: a moment later she is let down.</summary>
        static float _giftCheck = -1f;
        internal static void GiftUsed(Player p, bool munin)
        {
            if (!Holding(p, munin)) return;
            // The gift check runs 0.3 s later in Tick, and only if she is settled then.
            _giftCheck = Time.time + .3f;
        }

        /// <summary>May this raven settle on the arm on her own? Only trusted ones, by chance, when the player is calm and the hands are free.</summary>
        static bool AutoMay(Player p, bool munin)
        {
            if (!object.ReferenceEquals(p, Player.m_localPlayer) || _on >= 0 || !RavenSkills.Animations) return false;
            var item = RavenSeat.On(p, munin);
            if (item == null || !Trust.Active(item) || Trust.Stranger(item, p)) return false;
            int trust = Trust.Level(item);
            // A trust level outside the table uses its last entry; levels 0 to 2 have chance 0, so
            // she never comes up on her own below trust 3.
            float ch = trust >= 0 && trust < AutoChance.Length ? AutoChance[trust] : AutoChance[AutoChance.Length - 1];
            // The roll comes before the busy checks, so a failed roll skips them.
            if (UnityEngine.Random.value >= ch) return false;
            if (BodyBusy(p) != null || Senses.Fight || (!p.IsOnGround() && !Sits(p)) || p.IsCrouching() || HandsFull(p)) return false;
            return Quirks.Sulk(p, munin) == null;
        }

        /// <summary>Marks her as staged on the arm, bringing her up on her own first if she may.</summary>
        internal static bool Stage(Player p, bool munin)
        {
            if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return false;
            // If she already sits on the arm, only the staged mark is added; no new Up runs, so
            // the auto flag and timers stay as they were.
            if (_on == (munin ? 1 : 0)) { SetBit(p, munin, StageBit, true); return true; }   // already on the arm — only the mark
            var pin = PinOf(p, munin);
            var m = Shoulder.ModelOf(p, munin);
            if (pin == null || m == null || pin.InAir || AnimDirector.Of(m) != RavenAct.Sit || !AutoMay(p, munin)) return false;
            if (!Up(p, munin, true)) return false;   // no free hand is as good as no trust
            SetBit(p, munin, StageBit, true);
            return true;
        }

        /// <summary>She is on her way to the arm after being staged, and has not yet finished arriving.</summary>
        internal static bool Waiting(ShoulderPin pin)
        {
            // A staged sighting counts for 2.5 s. Within that time she is waiting until ArmW
            // reaches 1 and a further SetOff (0.35 s) has passed.
            if (pin.StagedSeen < 0f || Time.time - pin.StagedSeen > 2.5f) return false;
            // With ArmFullAt at 10.0 and the time at 10.2, this still returns true; at 10.4 it
            // returns false.
            return pin.ArmW < 1f || Time.time - pin.ArmFullAt < SetOff;
        }

        /// <summary>She is coming home: if she may, she settles on the arm.</summary>
        internal static void Homing(ShoulderPin pin)
        {
            if (pin == null || pin.Player == null || !AutoMay(pin.Player, pin.Munin)) return;
            Up(pin.Player, pin.Munin, true);
        }


        internal static void Act(Player p, bool munin, int what)
        {
            if (p == null) return;
            // Locked only blocks trick slots (what >= ActTrick); the basic actions always get
            // through here.
            string locked = Locked(p, munin, what);
            if (locked != null) { RavenMsg.Center(p, Lang.F("{0}: {1}", Plugin.RavenName(munin), locked), 1); return; }
            if (what == ActToggle)
            {
                if (Holding(p, munin)) { Down(p, null); return; }
                // callBack true lets a raven that is out flying be called; Up then holds her place
                // on the arm and CallBack ends her order or outing.
                string why = WhyNot(p, munin, true);
                if (why != null) { RavenMsg.Center(p, Lang.F("{0}: {1}", Plugin.RavenName(munin), why), 1); return; }
                bool away = Away(p, munin);
                // away is read before Up, because Up changes the state that Away depends on.
                if (!Up(p, munin, false)) return;
                if (away) CallBack(p, munin);
                else PerkFx.Say(munin, "arm_up", .35f, 2f);   // said only once his hand is under her
                return;
            }
            if (!Holding(p, munin))
            {
                // up first — the action waits until she is on the arm
                string why = WhyNot(p, munin);
                if (why != null) { RavenMsg.Center(p, Lang.F("{0}: {1}", Plugin.RavenName(munin), why), 1); return; }
                if (!Up(p, munin, false)) return;
                // The action is kept for 3 s. Tick runs it 0.2 s after she is fully on the arm, or
                // drops it if she takes longer.
                _pending = what;
                _pendingUntil = Time.time + 3f;
                return;
            }
            // An action done by the player turns an automatic visit into a held one, so she is not
            // sent back on the auto timer.
            _auto = false;
            Do(p, munin, what);
        }

        /// <summary>She is called to the arm while she is away: her order or her outing stops.</summary>
        static void CallBack(Player p, bool munin)
        {
            if (Orders.Of(p, munin) != 0) { Orders.Return(p, munin); return; }
            if (Outing.Of(p, munin) != 0) Outing.Interrupted(Shoulder.ModelOf(p, munin));
        }

        static void Do(Player p, bool munin, int what)
        {
            if (what >= ActTrick)
            {
                int s = ArmTricks.At(RavenSeat.On(p, munin), munin, what - ActTrick);
                ArmTricks.Do(p, munin, s, true);
            }
            else Core(p, munin, what);
        }

        internal static float StrokeCounts = 60f;
        static readonly float[] _strokedAt = new float[2];

        /// <summary>What an option does on the arm, without the checks. Returns whether it did it.</summary>
        internal static bool Core(Player p, bool munin, int what, bool yours = true)
        {
            var life = Shoulder.LifeOf(p, munin);
            switch (what)
            {
                case ActPet:
                    if (!Gesture(p, munin, "arm_pet_", Gestures.Pri.Answer)) return false;
                    if (life != null && life.SitNew) life.SitDirectorNow.React(life, "Підставляє шию", .6f);
                    // Stroking counts toward habits at most once per StrokeCounts (60 s) per
                    // raven; _strokedAt is indexed 0 for Hugin and 1 for Munin.
                    if (yours && Time.time >= _strokedAt[munin ? 1 : 0]) { _strokedAt[munin ? 1 : 0] = Time.time + StrokeCounts; Habits.Stroked(p, munin); }
                    PerkFx.Say(munin, "arm_pet", .5f, 2f);
                    break;
                case ActFeed:
                    // her favourite if it is in the bag, else whatever there is most of
                    Trust.Food food = FoodInBag(p, munin);
                    if (food == null) { RavenMsg.Center(p, Lang.F("Нема в сумці нічого, що {0} їсть.", Plugin.RavenName(munin)), 1); return false; }
                    // The feed gesture result is not checked, so feeding goes ahead even if the
                    // gesture does not play.
                    Gesture(p, munin, "arm_feed_", Gestures.Pri.Answer);
                    string taught = Trust.Feed(p, munin, food);
                    if (!string.IsNullOrEmpty(taught)) RavenMsg.Center(p, taught, 1);
                    break;
                case ActEyes:
                    if (!Gesture(p, munin, "arm_eyes_", Gestures.Pri.Answer)) return false;
                    // The eyes bit lets other players see the look; Tick clears it after
                    // EyesSeconds (4.2 s), and so does Down.
                    _eyesUntil = Time.time + EyesSeconds;
                    SetBit(p, munin, EyesBit, true);
                    if (life != null && life.SitNew) life.SitDirectorNow.React(life, "Досліджує тебе", 1f);
                    PerkFx.Say(munin, UnityEngine.Random.value < .5f ? "arm_eyes_warm" : "arm_eyes", 1f, .5f);
                    break;
                case ActToss:
                    string why = TossWhy(p, munin);
                    if (why != null) { RavenMsg.Center(p, Lang.F("{0}: {1}", Plugin.RavenName(munin), why), 1); return false; }
                    // Checked after TossWhy so that a raven already busy with an outing or order
                    // is not sent off a second time.
                    if (Outing.Of(p, munin) != 0 || Orders.Of(p, munin) != 0) return false;
                    // far when nothing is in view close by, else one of the two near kinds
                    int where = LooksFar(p) ? 6 : (UnityEngine.Random.value < .5f ? 2 : 3);
                    if (!Outing.Start(p, munin, where, true)) return false;
                    // Power is only spent after Outing.Start succeeds, so a failed start costs
                    // nothing.
                    Power.Spend(p, munin, Orders.CostOf(munin, 2));   // one step from the arm, priced like that order
                    Satiety.Flew(munin, Orders.HungerOf(2));           // and hungry after, same as any flight
                    PerkFx.Say(munin, "arm_toss", .4f, 1f);
                    break;
            }
            return true;
        }

        /// <summary>Why she will not go off on her own from the arm — null when she may.</summary>
        internal static string TossWhy(Player p, bool munin)
        {
            var item = RavenSeat.On(p, munin);
            if (item != null && Satiety.Zone(item) <= 1) return Trust.Starving(item) ? Lang.T("голодує — не полетить") : Lang.T("голодний — не полетить");
            if (item != null && Power.Get(item) < Power.Price(munin, Orders.CostOf(munin, 2))) return Lang.T("мало сили");
            if (Outing.Indoors()) return Lang.T("під дахом не полетить");
            if (Senses.Fight) return Lang.T("поруч бій");
            if (Senses.Health01 < .5f) return Lang.T("мало здоров'я");
            return null;
        }

        static Trust.Food FoodInBag(Player p, bool munin)
        {
            var item = RavenSeat.On(p, munin);
            if (item == null) return null;
            // the one she is known to like is offered first, else whatever there is most of
            Trust.Food best = null; int n = 0;
            foreach (var f in Trust.EdibleFoods(munin, item))
            {
                int have = Trust.Have(p, f.Prefab);
                if (have <= 0) continue;
                // A known favourite returns at once, even if there are more of another food;
                // otherwise the food with the largest count wins, and on a tie the first one
                // found.
                if (Satiety.KnownFav(item, f.Prefab)) return f;
                if (have > n) { n = have; best = f; }
            }
            return best;
        }

        /// <summary>Nothing in view within 25 m: she goes far.</summary>
        static bool LooksFar(Player p)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // With no camera she never counts as far, so the toss uses a near kind.
            if (cam == null) return false;
            return !Physics.Raycast(cam.position, cam.forward, out _, 25f, RavenMotor.Mask, QueryTriggerInteraction.Ignore);
        }


        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            // Without a local player the hold is dropped without clearing the network key, since
            // there is no player to write to.
            if (p == null) { _on = -1; return; }
            if (_lowerAt > 0f && Time.time >= _lowerAt)
            {   // she has left the arm — lower it
                _lowerAt = -1f;
                var t = BodyAnimator.Of(p);
                // The arm clip is only stopped if nothing was held again in the meantime and layer
                // 1 still plays an arm hold or catch clip, so an unrelated clip is left alone.
                if (_on < 0 && t != null && t.ClipIn(1) != null)
                    if (t.ClipIn(1).StartsWith("arm_hold", StringComparison.Ordinal) ||
                        t.ClipIn(1).StartsWith("arm_catch", StringComparison.Ordinal))
                        BodyClips.Stop(p, 1, .45f);
            }
            if (_on < 0)
            {
                Hints(p);
                return;
            }

            bool munin = _on == 1;
            var m = Shoulder.ModelOf(p, munin);
            var pin = m != null ? m.GetComponent<ShoulderPin>() : null;
            // If her model or her seat is gone, she is let down without a line.
            if (pin == null || RavenSeat.On(p, munin) == null) { Down(p, null); return; }
            if (HandsFull(p)) { Down(p, "arm_off_weapon"); return; }   // something in hand — she does not sit on it
            // hit by a foe — she flaps off to her shoulder
            if (Time.time - Senses.HurtByFoeAt < .4f)
            {
                if (pin.Life != null) pin.Life.Flap(.6f);
                Down(p, "arm_off_hurt");
                return;
            }
            if (BodyBusy(p) != null || p.IsCrouching()) { Down(p, null); return; }
            // off the ground for more than a moment — she goes back to the shoulder
            if (!p.IsOnGround() && !Sits(p))
            {
                // She stays on through short hops: she is let down only after more than 0.25 s in
                // the air while not seated.
                if (_airSince < 0f) _airSince = Time.time;
                else if (Time.time - _airSince > .25f) { Down(p, null); return; }
            }
            else _airSince = -1f;
            // something has come close — she takes her hand back and watches from the shoulder until it walks on
            bool are = Senses.Foe != null && Vector3.Distance(Senses.Foe.transform.position, p.transform.position) < FoeRange;
            if (!are) _foeSince = -1f;
            else if (_foeSince < 0f) _foeSince = Time.time;
            else if (Time.time - _foeSince > FoeWait) { Down(p, "arm_off_foe"); return; }   // after FoeWait, so a passer does not hop her up and off again
            if (_eyesUntil > 0f && Time.time >= _eyesUntil)
            {
                _eyesUntil = -1f;
                SetBit(p, munin, EyesBit, false);
            }
            // she is settled on the arm
            bool yours = !pin.InAir && !pin.Landing && pin.ArmW >= 1f && AnimDirector.Of(m) == RavenAct.Sit;
            // the hold clip for whichever arm she is on now
            string clip = ArmClip(LeftArm(p, munin) ^ _other, pin.InAir || pin.Landing);
            // The clip is played only when it changes, so the fade is not asked for on every Tick.
            if (clip != _holdClip)
            {
                _holdClip = clip;
                BodyClips.Play(p, 1, clip, clip.StartsWith("arm_catch", StringComparison.Ordinal) ? CatchFade : LowerFade, 1f);
            }
            // a gift was used while she sat on the arm — she goes back to the shoulder
            if (_giftCheck > 0f && Time.time >= _giftCheck)
            {
                _giftCheck = -1f;
                if (yours) { Down(p, null); return; }
            }
            if (_pending >= 0)
            {
                if (Time.time > _pendingUntil) _pending = -1;
                // a moment after she is fully on the arm, the asked-for action runs
                else if (yours && Time.time - pin.ArmFullAt > .2f) { int what = _pending; _pending = -1; Do(p, munin, what); }
            }

            // now and then she does a trick on her own
            if (!_auto && yours && Time.time >= _selfAt)
            {
                _selfAt = Time.time + SelfEvery;
                var s = RavenSeat.On(p, munin);
                int trust = s != null ? Trust.Level(s) : 0;
                var t = BodyAnimator.Of(p);
                // A trick on her own needs her to have sat more than SelfAfter (6 s), layer 2 to
                // be free, and a roll against her trust's chance; the next try comes SelfEvery (10
                // s) later either way.
                if (Time.time - pin.ArmFullAt > SelfAfter && (t == null || !t.Playing(2)) &&
                    UnityEngine.Random.value < SelfChance[Mathf.Clamp(trust, 0, SelfChance.Length - 1)])
                    ArmTricks.Do(p, munin, UnityEngine.Random.Range(0, ActTrick), false);
            }

            // she came up on her own — give her a little while on the arm, then let her back
            // not while she is staged
            if (_auto && yours && (Bits(p) & Bit(munin, StageBit)) == 0)
            {
                if (_autoUntil < 0f)
                {
                    // The stay of 1.5 to 3.5 s is only counted from the moment she has settled,
                    // not from the start of the hop.
                    _autoUntil = Time.time + UnityEngine.Random.Range(AutoSitMin, AutoSitMax);
                    PerkFx.Say(munin, "arm_land", .3f, 3f);   // only once she has settled
                    if (pin.Life != null && pin.Life.SitNew) pin.Life.SitDirectorNow.React(pin.Life, "Обтрушується", .3f);
                }
                else if (Time.time >= _autoUntil) Down(p, null);
            }
        }

        /// <summary>Every few seconds, while no raven is on the arm: a hint one trust level below, the arm's opening said once,
        /// and then her tricks announced.</summary>
        static void Hints(Player p)
        {
            if (Time.time < _look) return;
            // Hints are checked at most once every 5 s, and at most one raven speaks per check.
            _look = Time.time + 5f;
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                var item = RavenSeat.On(p, munin);
                var m = Shoulder.ModelOf(p, munin);
                if (item == null || m == null || !RavenSkills.Animations || !Trust.Active(item) || Trust.Stranger(item, p)
                    || AnimDirector.Of(m) != RavenAct.Sit || Senses.Fight) continue;
                int trust = Trust.Level(item);
                if (trust < MinTrust)
                {   // one level short of the arm she hints at it
                    // Only exactly HintTrust (2) gives the hint; lower trust gives nothing.
                    if (trust == HintTrust && PerkFx.Say(munin, "arm_hint", .35f, 20f)) return;
                    continue;
                }
                string told;
                bool got = item.m_customData != null && item.m_customData.TryGetValue(ToldKey, out told);
                // The opening line is said once; the told mark is written only if Say reports that
                // it spoke, otherwise it is tried again next time.
                if (got ? ArmTricks.Announce(p, munin, item) : PerkFx.Say(munin, "arm_open", 1f, 0f))
                {
                    // Custom data is created if missing; the value is a marker, and only the
                    // presence of the key is checked.
                    if (!got) { if (item.m_customData == null) item.m_customData = new Dictionary<string, string>(); item.m_customData[ToldKey] = "1"; }
                    return;
                }
            }
        }

        /// <summary>A text command for trying the arm by hand; returns a short report.</summary>
        internal static string Studio(string what, bool munin)
        {
            var p = Player.m_localPlayer;
            if (p == null) return "no player";
            switch (what)
            {
                case "up": if (!Up(p, munin, false)) return "could not"; return "on the arm";
                case "down": Down(p, null); return "back to the shoulder";
                case "toggle": Act(p, munin, ActToggle); return "toggle: " + (Holding(p, munin) ? "on the arm" : "off");
                case "pet": Act(p, munin, ActPet); return "pet";
                case "feed": Act(p, munin, ActFeed); return "feed";
                case "eyes": Act(p, munin, ActEyes); return "eyes";
                case "toss": Act(p, munin, ActToss); return "toss";
                // an arm trick by its slot, run as a wheel pick runs it
                case "t0": case "t1": case "t2": case "t3": case "t4":
                    // The digit after 't' gives the slot 0 to 4, added to ActTrick like a pick
                    // from the wheel.
                    Act(p, munin, ActTrick + (what[1] - '0'));
                    return "trick slot " + (what[1] - '0') + ": " + ArmTricks.At(RavenSeat.On(p, munin), munin, what[1] - '0');
                case "why": return WhyNot(p, munin) ?? "may";
                case "bits": return "bits " + Bits(p) + ", on " + _on + (_auto ? " (auto)" : "");
            }
            return "arm up|down|toggle|pet|feed|eyes|toss|t0..t4|why|bits [h|m]";
        }

        /// <summary>How long her hop between shoulder and arm takes.</summary>
        internal static float HopSeconds = .45f;

        /// <summary>Where she sits on the forearm.</summary>
        internal static float HopUp = .12f, Along = .85f, SeatUp = .05f;
        internal static float Yaw = -45f;

        /// <summary>How far out to the side she sits.</summary>
        internal static float Across = 1f;

        /// <summary>How long she keeps looking in the player's eyes.</summary>
        internal static float EyesSeconds = 4.2f;
    }
}
