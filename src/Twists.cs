/*
 * Holds the second-level ability effects as static state and methods. Frame drives the per-tick
 * effects on the local player, and other code calls the remaining methods as hit, skill and status
 * hooks. Effects reach other clients in two ways: routed RPC packages (shadow, anger, guard
 * break), or flags written to the player's ZDO (wind trail and sail, cloud grow and moon) that
 * every client reads back each tick. Register needs ZRoutedRpc.instance to exist, and Reset clears
 * the timers, the per-enemy sets and the moon light. Checks that must wait, such as trophy, echo
 * and fury kill, run as coroutines on Plugin.Instance and re-test state after a short delay.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Другі рівні фасетів: підвідки навиків.</summary>
    internal static class Twists
    {
        /// <summary>
        /// Routed RPC names. Register binds each one to its handler, so the sending and receiving
        /// clients must use the same string.
        /// </summary>
        private const string RpcShadow = "RavenWatch_ShadowShare";
        private const string RpcAnger = "RavenWatch_AngerShare";
        private const string RpcGuard = "RavenWatch_NoGuard";
        /// <summary>
        /// Keys for flags on player ZDOs. WindFlags and ClearFlags write them, and Trail, Growing
        /// and MoonTick read them on every client.
        /// </summary>
        internal const string TrailKey = "RavenWatch_WindTrail";
        internal const string SailKey = "RavenWatch_WindSail";
        internal const string TrailSpeedKey = "RavenWatch_WindTrailSpeed";
        /// <summary>
        /// Written on the creature's own ZDO by MarkTamed, so the mark travels with that creature.
        /// </summary>
        internal const string TameKey = "RavenWatch_MuninTamed";
        internal const string GrowKey = "RavenWatch_ClearGrow";
        internal const string MoonKey = "RavenWatch_ClearMoon";
        /// <summary>
        /// Same string as TrailKey. This one names the status-effect template that Trail builds.
        /// </summary>
        internal const string TrailName = "RavenWatch_WindTrail";

        // розвідка
        internal static float ScoutAhead = 0.5f;
        internal static float ScoutRunes = 10f;
        // спалах сліпить ворогів навколо
        internal static float FlashReach = 8f;
        /// <summary>
        /// Flash uses FlashBlindBoss seconds for bosses and FlashBlind seconds for everyone else.
        /// </summary>
        internal static float FlashBlind = 3f;
        internal static float FlashBlindBoss = 1f;
        // світло: сильніші удари по ворогах поряд
        internal static float LitReach = 12f;
        /// <summary>
        /// YourBlow multiplies the hit by this when the light is on and the target is within
        /// LitReach.
        /// </summary>
        internal static float LitMul = 1.1f;
        // друге крило
        internal static float SecondFlap = 0.6f;
        internal static float GlideBreath = 6f;
        // тінь: найближчий свій гравець теж отримує (без повторної передачі)
        internal static float ShareReach = 6f;
        // злість-друга форма
        internal static float AngerReach = 15f;
        /// <summary>
        /// Caps the shared anger duration on both ends: ShareAnger limits what it sends and OnAnger
        /// clamps what it receives.
        /// </summary>
        internal static float AngerShareSeconds = 60f;
        // кров: шанс поцупити предмет, шанс поцупити трофей
        internal static float StealChance = 0.2f;
        /// <summary>
        /// Chances are compared with Random.value, so 0.2 lets about one roll in five succeed.
        /// TrophyChance is rolled only after the enemy has died.
        /// </summary>
        internal static float TrophyChance = 0.25f;
        // урок: удар ворога по тобі слабший
        internal static float LessonSeconds = 10f;
        /// <summary>
        /// TakenMul returns LessonMul for the marked foe, so 0.5 halves its hits. BreathShare is
        /// the share of max stamina restored: with 100 max stamina, 50 comes back.
        /// </summary>
        internal static float LessonMul = 0.5f;
        internal static float BreathShare = 0.5f;
        // відлуння: другий розкат після першого
        internal static float EchoAfter = 2f;
        // розкат ламає захист: без ковтка цілям
        internal static float GuardBreak = 10f;
        // лють: ритм кожного N-го удару, вбивства додають час
        internal static int RhythmEvery = 3;
        /// <summary>
        /// With RhythmEvery at 3, every third counted swing is multiplied by 1.5. A gap longer than
        /// RhythmGap seconds starts the count again.
        /// </summary>
        internal static float RhythmMul = 1.5f;
        internal static float RhythmGap = 4f;
        /// <summary>
        /// Each qualifying kill adds 3 s of fury, up to 15 s per fury, so at most five kills count.
        /// </summary>
        internal static float FuryKillAdd = 3f;
        internal static float FuryKillMax = 15f;
        /// <summary>
        /// ZDOIDs of enemies that already got their one roll. Each set is emptied whole once it
        /// grows past 256, after which earlier enemies can roll again.
        /// </summary>
        private static readonly HashSet<ZDOID> Robbed = new HashSet<ZDOID>();
        private static readonly HashSet<ZDOID> Trophied = new HashSet<ZDOID>();
        // вітер
        internal static float TrailReach = 8f;
        /// <summary>
        /// Share of the ally's stored wing speed that Trail passes on to you.
        /// </summary>
        internal static float TrailShare = 0.5f;
        internal static float SailMul = 1.2f;
        // целитель
        internal static float HealBreath = 0.03f;
        /// <summary>
        /// Bosses take half of this, so they get 0.25 of the hit back.
        /// </summary>
        internal static float Thorns = 0.5f;           // віддача по ближньому ворогу
        internal static float ThornsReach = 4f;
        /// <summary>
        /// Shards use half of ShardReach as the splash radius and also as the distance ahead of the
        /// player.
        /// </summary>
        internal static float ShardReach = 6f;
        /// <summary>
        /// Multiplies the weapon blow (or the 10 used without a weapon) for the shard splash.
        /// </summary>
        internal static float ShardShare = 2f;
        // берсерк
        internal static float TrampleReach = 1.8f;
        /// <summary>
        /// TrampleSpeed is the minimum horizontal speed. TrampleGap is how long before the same
        /// enemy can be trampled again.
        /// </summary>
        internal static float TrampleSpeed = 5f;
        internal static float TrampleShare = 0.5f;
        internal static float TrampleGap = 2f;
        internal static float RoarReach = 10f;
        // приручення
        internal static float TameTough = 1.2f;
        // вовняний вихор: притягує живність ближче
        internal static float WhirlPull = 25f;
        // ріст хмари
        internal static float GrowMul = 1.5f;
        internal static float PickupReach = 12f;
        // купол розчищає далі за сам купол
        internal static float DomeOut = 3f;

        /// <summary>Фасет відкрився обома своїми підвідками.</summary>
        internal static bool Two(string id)
        {
            // True once GiftUp.Level reports 2 or higher for the id. Facets.On is used elsewhere
            // for effects that need less.
            return GiftUp.Level(id) >= 2;
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to be non-null. Each RPC name gets one handler taking a
        /// ZPackage.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcShadow, OnShadow);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAnger, OnAnger);
            ZRoutedRpc.instance.Register<ZPackage>(RpcGuard, OnGuard);
        }

        /// <summary>
        /// Returns the static state to a fresh start. Moon(false) destroys the moon light object if
        /// one exists.
        /// </summary>
        internal static void Reset()
        {
            _lessonFoe = null;
            _rhythm = 0;
            _furyAdded = 0f;
            _breathUsed = false;
            NoGuard.Clear();
            Robbed.Clear();
            Trophied.Clear();
            Trampled.Clear();
            Moon(false);
        }

        /// <summary>Кожен кадр на локальному гравці.</summary>
        internal static void Frame()
        {
            // Nothing runs for a missing or dead local player. The ticks after this each keep
            // their own timers.
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;
            Leap.Second(me);
            Breath(me);
            Trample(me);
            Trail(me);
            MoonTick(me);
        }

        /// <summary>
        /// Counts as a friend when the other player exists, is not you and is alive, and the two of
        /// you are not both in PVP. Example: you PVP on and they PVP off makes a friend; both on
        /// does not.
        /// </summary>
        private static bool Friend(Player me, Player pl)
        {
            return pl != null && pl != me && !pl.IsDead()
                && (!me.IsPVPEnabled() || !pl.IsPVPEnabled());
        }

        /// <summary>Спалах: осліпити ворогів навколо.</summary>
        internal static void Flash(Player p)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only characters that Strike.Prey accepts and that are within FlashReach of the
                // player are blinded.
                if (!Strike.Prey(p, c)) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > FlashReach) continue;
                Marks.BlindFor(c, c.IsBoss() ? FlashBlindBoss : FlashBlind);
                n++;
            }
            // The nova plays even when nobody was blinded; the message shows only when n is above
            // zero.
            BindFx.Nova(p, "light", p.transform.position + Vector3.up * 1.6f, FlashReach, 0.35f);
            if (n > 0) p.Message(MessageHud.MessageType.TopLeft, Lang.F("Сліпучий блиск: осліплено {0}", n));
        }
        /// <summary>
        /// Stable hash of the light-step status effect name, used by Breath to see whether that
        /// effect is active.
        /// </summary>
        private static readonly int LightStepHash = StringExtensionMethods.GetStableHashCode("RavenWatch_LightStep");
        /// <summary>
        /// Set once Breath has fired during the current light-step effect.
        /// </summary>
        private static bool _breathUsed;
        internal static void ShareShadow(Player p, float seconds)
        {
            // Picks the one nearest friend that is strictly closer than ShareReach.
            if (ZRoutedRpc.instance == null) return;
            Player pick = null;
            float best = ShareReach;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (!Friend(p, pl)) continue;
                float d = Vector3.Distance(pl.transform.position, p.transform.position);
                // Strict comparison: on a tie at equal distance, the first player found keeps the
                // pick.
                if (d >= best) continue;
                best = d;
                pick = pl;
            }
            if (pick == null) return;
            // Write order is player id, seconds, sender name. OnShadow reads them back in exactly
            // this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(pick.GetPlayerID());
            pkg.Write(seconds);
            pkg.Write(p.GetPlayerName());
            // Routed to the peer that owns the chosen player, so only that client acts on it.
            ZRoutedRpc.instance.InvokeRoutedRPC(pick.GetOwner(), RpcShadow, pkg);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Тінь накрила й {0}", pick.GetPlayerName()));
        }

        private static void OnShadow(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            // The package is read in full before any check. Its field order must match
            // ShareShadow.
            long toID = pkg.ReadLong();
            // Incoming seconds are clamped to 1–60: 90 becomes 60 and 0 becomes 1.
            float s = Mathf.Clamp(pkg.ReadSingle(), 1f, 60f);
            string who = pkg.ReadString();
            // Every client other than the named target discards the message.
            if (me == null || me.IsDead() || me.GetPlayerID() != toID) return;
            // The sender's player must be within ShareReach + 6 = 12 m, leaving slack for movement
            // between send and receive.
            if (!FromNear(me, sender, ShareReach + 6f)) return;
            // An existing shadow is not restarted. The receiver never forwards, so sharing goes
            // only one step.
            if (Shadow.On(me)) return;
            Shadow.Start(me, s);
            me.Message(MessageHud.MessageType.Center, Lang.F("Хугін гравця {0} сховав у тінь і тебе", who));
        }

        /// <summary>Чи відправник справді поряд.</summary>
        private static bool FromNear(Player me, long sender, float reach)
        {
            // Finds the sending client's player by matching each player's owner peer id to the RPC
            // sender id.
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == me) continue;
                if (pl.GetOwner() != sender) continue;
                if (Vector3.Distance(pl.transform.position, me.transform.position) <= reach) return true;
            }
            return false;
        }

        /// <summary>Купол: клич розчищає ворогів навколо.</summary>
        internal static void DomeClear(Player p, Vector3 at, float radius)
        {
            // Distance is measured flat, with y zeroed, from the dome centre. Bosses are left out.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Strike.Prey(p, c) || c.IsBoss()) continue;
                Vector3 f = c.transform.position - at;
                f.y = 0f;
                if (f.magnitude > radius) continue;
                // An enemy within 0.1 m of the centre (sqrMagnitude 0.01) is pushed along its own
                // forward direction.
                RavenSkills.Push(p, c, f.sqrMagnitude > 0.01f ? f : c.transform.forward, 80f);
                c.Stagger(f.normalized);
            }
        }

        /// <summary>Кінець купола: ширше хитає й відштовхує ворогів.</summary>
        internal static void DomeFinale(Player p, Vector3 at, float radius)
        {
            // The finale reaches DomeOut further than the dome itself: a radius of 5 becomes 8.
            float r = radius + DomeOut;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Strike.Prey(p, c)) continue;
                Vector3 f = c.transform.position - at;
                f.y = 0f;
                if (f.magnitude > r) continue;
                Vector3 dir = f.sqrMagnitude > 0.01f ? f.normalized : c.transform.forward;
                c.Stagger(dir);
                // Bosses are staggered but not pushed. The finale pushes with force 60, against 80
                // in DomeClear.
                if (!c.IsBoss()) RavenSkills.Push(p, c, f.sqrMagnitude > 0.01f ? f : c.transform.forward, 60f);
            }
            BindFx.Nova(p, "runeshield", at + Vector3.up * 0.5f, r, 0.6f);
        }

        /// <summary>Удар: шанс стягнути одну річ ворога. Трофей — в TrophyWatch.</summary>
        internal static void Snatch(Player p, Character c)
        {
            // Needs a living, non-boss enemy and level 2 of the "hstrike" facet.
            if (c == null || c.IsBoss() || c.IsDead() || !Two("hstrike")) return;
            if (Robbed.Contains(c.GetZDOID())) return;
            // The enemy is marked before the chance roll, so a failed roll still uses up its one
            // attempt.
            Robbed.Add(c.GetZDOID());
            if (Robbed.Count > 256) Robbed.Clear();
            // Continues only when Random.value is below StealChance.
            if (Random.value >= StealChance) return;
            GameObject prefab = Drop(c, false);
            if (prefab == null) return;
            Spawn(prefab, c);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Хугін поцупив: {0}", Name(prefab)));
        }

        /// <summary>Удар: слідкувати — якщо ворог впаде, мить потому
        /// з нього може випасти трофей з його таблиці дропу.</summary>
        internal static void TrophyWatch(Player p, Character c)
        {
            // The trophy prefab is chosen at hit time, but the chance roll waits until the enemy
            // has died.
            if (c == null || c.IsBoss() || !Two("mstrike")) return;
            if (Trophied.Contains(c.GetZDOID())) return;
            if (Plugin.Instance == null) return;
            // Marked before the drop lookup, so an enemy with no trophy is not checked again.
            Trophied.Add(c.GetZDOID());
            if (Trophied.Count > 256) Trophied.Clear();
            GameObject tro = Drop(c, true);
            if (tro == null) return;
            // The position is taken now because the enemy object may be gone when the coroutine
            // resumes.
            Vector3 at = c.transform.position;
            Plugin.Instance.StartCoroutine(TrophyLater(p, c, tro, at));
        }

        private static System.Collections.IEnumerator TrophyLater(Player p, Character c, GameObject prefab, Vector3 at)
        {
            // After 0.6 s the enemy counts as dead if it was destroyed or its health is at or
            // below zero.
            yield return new WaitForSeconds(0.6f);
            bool dead = c == null || c.GetHealth() <= 0f;
            if (!dead) yield break;
            if (p == null) yield break;
            if (Random.value >= TrophyChance) yield break;
            // Spawns 0.8 m above the spot recorded at hit time.
            Object.Instantiate(prefab, at + Vector3.up * 0.8f, Quaternion.identity);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Мунін вирвав трофей: {0}", Name(prefab)));
        }

        /// <summary>Один з префабів дропу потрібного виду (трофей чи річ).</summary>
        private static GameObject Drop(Character c, bool trophy)
        {
            // Keeps drop entries with a prefab and a positive chance, and sorts them by whether
            // the name begins with "Trophy" (ordinal, case-sensitive). It then picks one
            // uniformly: with three matching entries, each has a one-in-three chance. It returns
            // null when none match.
            CharacterDrop cd = c.GetComponent<CharacterDrop>();
            if (cd == null || cd.m_drops == null) return null;
            List<GameObject> pick = new List<GameObject>();
            foreach (CharacterDrop.Drop d in cd.m_drops)
            {
                if (d == null || d.m_prefab == null || d.m_chance <= 0f) continue;
                bool tr = d.m_prefab.name.StartsWith("Trophy", System.StringComparison.Ordinal);
                if (tr != trophy) continue;
                pick.Add(d.m_prefab);
            }
            if (pick.Count <= 0) return null;
            return pick[UnityEngine.Random.Range(0, pick.Count)];
        }

        private static void Spawn(GameObject prefab, Character c)
        {
            // Spawns one metre above the enemy, offset by up to 0.3 m in a random direction.
            Vector3 at = c.transform.position + Vector3.up * 1.0f
                + UnityEngine.Random.insideUnitSphere * 0.3f;
            Object.Instantiate(prefab, at, Quaternion.identity);
        }

        private static string Name(GameObject prefab)
        {
            // Uses the item's localized shared name when the prefab has an ItemDrop, otherwise the
            // prefab name, otherwise an empty string.
            ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (id != null) return Lang.Game(id.m_itemData.m_shared.m_name);
            if (prefab != null) return prefab.name;
            return "";
        }

        /// <summary>Друге дихання: на нулі витривалості повертає її частку раз за дію легкого кроку.</summary>
        private static void Breath(Player p)
        {
            // While the light-step effect is absent, the flag is re-armed. This gives one refill
            // for each time the effect is applied.
            if (!p.GetSEMan().HaveStatusEffect(LightStepHash)) { _breathUsed = false; return; }
            if (_breathUsed) return;
            // Stamina at or below 1 counts as empty. The refill also needs level 2 of "lightstep".
            if (p.GetStamina() > 1f || !Two("lightstep")) return;
            _breathUsed = true;
            p.AddStamina(p.GetMaxStamina() * BreathShare);
            p.Message(MessageHud.MessageType.TopLeft, Lang.T("Друге дихання: Хугін підказав ритм"));
        }

        /// <summary>
        /// Only one lesson foe is held at a time, so a new Lesson call replaces the previous foe.
        /// </summary>
        private static Character _lessonFoe;
        private static float _lessonUntil;

        /// <summary>Урок: після удару цього ворога по тобі він бʼє вдвічі слабше.</summary>
        internal static void Lesson(Player p, Character foe)
        {
            if (foe == null || !Two("lastchance")) return;
            _lessonFoe = foe;
            // The window runs LessonSeconds from the moment of the call.
            _lessonUntil = Time.time + LessonSeconds;
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Наука Хугіна: {0} б'є тебе вдвічі слабше, {1} с", Lang.Game(foe.m_name), Mathf.RoundToInt(LessonSeconds)));
        }

        /// <summary>Множник удару, прийнятого від ворога (урок).</summary>
        internal static float TakenMul(Character attacker)
        {
            // Returns 1 unless the attacker is the lesson foe and the window is still open.
            // Example: a lesson set at t=100 gives 0.5 for a hit at t=105 and 1 for a hit at
            // t=110.
            if (attacker == null) return 1f;
            if (attacker != _lessonFoe) return 1f;
            if (Time.time >= _lessonUntil) return 1f;
            return LessonMul;
        }

        /// <summary>Лють: той, хто вдарив, стікає кров'ю.</summary>
        internal static void BloodForBlood(Player p)
        {
            // Needs the facet on, a living last foe, and that foe's hit within the last 2 s as
            // WeakPassive.LastHit reports.
            if (!Facets.On("bloodfury")) return;
            Character foe = WeakPassive.LastFoe;
            if (foe == null || foe.IsDead()) return;
            if (Time.time - WeakPassive.LastHit > 2f) return;
            if (!Strike.Prey(p, foe)) return;
            // The bleed strength comes from the worn weapon's blow. With no weapon, nothing
            // happens.
            ItemDrop.ItemData wep = Trust.Worn(true);
            if (wep == null) return;
            Marks.Put(foe, true, null, false);
            // A new empty dictionary is passed on each call.
            Marks.StartBleed(p, foe, Strike.Blow(true, wep), new Dictionary<Character, float>(), null, null);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Кров за кров: {0} стікає кров'ю", Lang.Game(foe.m_name)));
        }

        /// <summary>Злість — друга форма: передає її своїм гравцям поряд.</summary>
        internal static void ShareAnger(Player p, float pct, float seconds)
        {
            // Sends one RPC to each friend within AngerReach. Duration is capped at
            // AngerShareSeconds before sending.
            if (!Two("anger") || ZRoutedRpc.instance == null) return;
            int n = 0;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (!Friend(p, pl)) continue;
                if (Vector3.Distance(pl.transform.position, p.transform.position) > AngerReach) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(pl.GetPlayerID());
                pkg.Write(pct);
                pkg.Write(Mathf.Min(seconds, AngerShareSeconds));
                pkg.Write(p.GetPlayerName());
                ZRoutedRpc.instance.InvokeRoutedRPC(pl.GetOwner(), RpcAnger, pkg);
                n++;
            }
            if (n > 0) p.Message(MessageHud.MessageType.TopLeft, Lang.F("Злість Муніна передалась ще {0}", n));
        }

        private static void OnAnger(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            long toID = pkg.ReadLong();
            // The receiver clamps the bonus to 0–50 and the seconds to 1–60, whatever the sender
            // wrote.
            float pct = Mathf.Clamp(pkg.ReadSingle(), 0f, 50f);
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 1f, AngerShareSeconds);
            string who = pkg.ReadString();
            if (me == null || me.IsDead() || me.GetPlayerID() != toID) return;
            // The sender must be within AngerReach + 6 = 21 m of the receiver.
            if (!FromNear(me, sender, AngerReach + 6f)) return;
            // A receiver already under anger ignores further shares.
            if (WeakPassive.AngerOn(me)) return;
            WeakPassive.AngerFrom(me, pct, seconds, who);
        }

        /// <summary>Відлуння: спершу розкат, за кілька секунд той же розкат знову.</summary>
        internal static void Echo(Player p, Vector3 at, float reach)
        {
            if (!Two("scream") || Plugin.Instance == null) return;
            // The second wave repeats at the original point `at`, even if the player has moved
            // since.
            Plugin.Instance.StartCoroutine(EchoLater(p, at, reach));
        }

        private static System.Collections.IEnumerator EchoLater(Player p, Vector3 at, float reach)
        {
            yield return new WaitForSeconds(EchoAfter);
            // The echo is dropped if the player was destroyed or died during the wait.
            if (p == null || p.IsDead()) yield break;
            RavenSkills.ScreamWave(p, at, reach, true);
        }

        /// <summary>Розкат ламає захист: без ковтка щитом цілям.</summary>
        internal static void BreakGuard(List<Character> who)
        {
            // Sends at most 32 target ids, and the count is written before them so the reader
            // knows how many follow.
            if (!Facets.On("scream") || who.Count == 0 || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(GuardBreak);
            pkg.Write(Mathf.Min(who.Count, 32));
            for (int i = 0; i < who.Count && i < 32; i++) pkg.Write(who[i].GetZDOID());
            // Routed to peer 0L, the game's broadcast target, so every client records the broken
            // guard.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGuard, pkg);
        }

        private static readonly Dictionary<ZDOID, float> NoGuard = new Dictionary<ZDOID, float>();
        private static void OnGuard(long sender, ZPackage pkg)
        {
            // Duration is clamped to 0–30 s, and the count again to 32, whatever arrives.
            float s = Mathf.Clamp(pkg.ReadSingle(), 0f, 30f);
            int n = Mathf.Min(pkg.ReadInt(), 32);
            // When the map holds more than 64 entries it is emptied whole before new ones are
            // added. Expired entries otherwise stay until then.
            if (NoGuard.Count > 64) NoGuard.Clear();
            for (int i = 0; i < n; i++)
                NoGuard[pkg.ReadZDOID()] = Time.time + s;
        }

        internal static bool GuardBroken(Character c)
        {
            if (c == null) return false;
            float until;
            // True only while the current time is before the stored expiry for that character.
            return NoGuard.TryGetValue(c.GetZDOID(), out until) && Time.time < until;
        }

        // ---------------- лють: ритм, світло, вбивства складають час -------------

        /// <summary>Удари по ворогу: світло й ритм.</summary>
        internal static void YourBlow(Player me, Character target, HitData hit)
        {
            // Bonuses multiply together: light plus a rhythm beat gives 1.1 × 1.5 = 1.65.
            float mul = 1f;
            if (RavenLight.On(me) && Facets.On("light")
                && Vector3.Distance(target.transform.position, me.transform.position) <= LitReach)
                mul *= LitMul;
            if (Fury.On(me) && Two("fury"))
            {
                // The chain starts again after more than RhythmGap seconds without a counted
                // swing, or if the player was hit after the last counted swing.
                if (Time.time - _rhythmAt > RhythmGap || WeakPassive.LastHit > _rhythmAt) _rhythm = 0;
                // засічки: один розмах задіває кількох — вважаємо один±0.3с
                if (Time.time - _rhythmAt > 0.3f)
                {
                    // Example: swings at t=0, 1 and 2 count 1, 2 and 3. The third sets the beat
                    // and resets the count to 0.
                    _rhythm++;
                    _rhythmAt = Time.time;
                    _rhythmBeat = _rhythm >= RhythmEvery;
                    if (_rhythmBeat)
                    {
                        _rhythm = 0;
                        if (DamageText.instance != null)
                            DamageText.instance.ShowText(DamageText.TextType.Weak,
                                hit.m_point + Vector3.up * 0.6f, Lang.T("РИТМ"), false);
                    }
                }
                // Hits within 0.3 s of a counted swing reuse the stored beat, so every target of
                // the beat swing gets the bonus.
                if (_rhythmBeat) mul *= RhythmMul;
            }
            // ApplyModifier is called only when the multiplier differs from 1.
            if (mul != 1f) hit.ApplyModifier(mul);
            // The kill check needs only the fury facet on, not level 2.
            if (Fury.On(me) && Facets.On("fury")) FuryWatch(me, target, hit);
        }

        private static bool _rhythmBeat;
        private static float _rhythmAt;
        private static float _furyAdded;

        /// <summary>Після сильного удару в люті: мить потому перевірити смерть
        /// (Die не патчимо) і додати час люті.</summary>
        private static void FuryWatch(Player me, Character target, HitData hit)
        {
            // Only blows dealing at least half of the target's current health qualify: against 100
            // health, 50 counts and 49 does not.
            if (Plugin.Instance == null || _furyAdded >= FuryKillMax || target.IsDead()) return;
            if (hit.GetTotalDamage() < target.GetHealth() * 0.5f) return;
            Plugin.Instance.StartCoroutine(FuryLater(me, target));
        }

        private static System.Collections.IEnumerator FuryLater(Player me, Character target)
        {
            // After 0.4 s the target counts as killed if it was destroyed or its health is at or
            // below zero.
            yield return new WaitForSeconds(0.4f);
            if (me == null) yield break;
            if (target != null && target.GetHealth() > 0f) yield break;
            StatusEffect se = me.GetSEMan().GetStatusEffect(Fury.Hash);
            if (se == null || _furyAdded >= FuryKillMax) yield break;
            // The added time is limited by what is left of the cap: with 13 s already added, only
            // 2 s more.
            float add = Mathf.Min(FuryKillAdd, FuryKillMax - _furyAdded);
            _furyAdded += add;
            // Extends the running fury status effect by raising its ttl directly.
            se.m_ttl += add;
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("Лють жере кров: +{0} с", Mathf.RoundToInt(add)));
        }

        /// <summary>Лють почалась: ліміт і ритм з нуля.</summary>
        internal static void FuryStarted()
        {
            // Must be called when a fury starts; otherwise the kill cap and rhythm count carry
            // over from the last one.
            _furyAdded = 0f;
            _rhythm = 0;
        }
        private static int _rhythm;
        private static float _nextTrample;
        private static readonly Dictionary<Character, float> Trampled = new Dictionary<Character, float>();

        // ---------------- берсерк: топтання та рев -------------

        /// <summary>У звірячій формі: біжучи через ворогів — ті отримують удар.</summary>
        private static void Trample(Player p)
        {
            // Runs at most every 0.15 s, and only in beast form with level 2 of "mberserk".
            if (Time.time < _nextTrample || !Beast.On() || !Two("mberserk")) return;
            _nextTrample = Time.time + 0.15f;
            Vector3 vel = p.GetVelocity();
            vel.y = 0f;
            // Horizontal speed must reach TrampleSpeed, 5 by default.
            if (vel.magnitude < TrampleSpeed) return;
            float reach = TrampleReach * Beast.Size;
            ItemDrop.ItemData wep = Trust.Worn(true);
            // Half the weapon blow, or 10 × 0.5 = 5 with no weapon worn.
            float dmg = (wep != null ? Strike.Blow(true, wep) : 10f) * TrampleShare;
            if (Trampled.Count > 32) Trampled.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Strike.Prey(p, c) || c.IsBoss()) continue;
                Vector3 f = c.transform.position - p.transform.position;
                f.y = 0f;
                // Only enemies ahead count: the dot product of the two directions must be at least
                // 0.3, about 72.5° either side of the direction of travel.
                if (f.magnitude > reach || Vector3.Dot(f.normalized, vel.normalized) < 0.3f) continue;
                float at;
                // The same enemy is skipped within TrampleGap seconds of its last trample. The map
                // is keyed by the Character object.
                if (Trampled.TryGetValue(c, out at) && Time.time - at < TrampleGap) continue;
                Trampled[c] = Time.time;
                Mastery.Splash(p, Body.Center(c), 0.1f, dmg, false, null, null, true, true);
                c.Stagger(vel.normalized);
            }
        }

        /// <summary>Рев: вороги поряд тікають зі страху.</summary>
        internal static void Roar(Player p)
        {
            // Collects non-boss enemies within RoarReach and frightens them from the player's
            // position.
            if (!Facets.On("mberserk")) return;
            List<Character> hit = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Strike.Prey(p, c) || c.IsBoss()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > RoarReach) continue;
                hit.Add(c);
            }
            if (hit.Count > 0) Fear.Frighten(p.transform.position, hit);
        }

        // ---------------- вітер: слід і парус ------------

        private static SE_Stats _trail;
        private static float _nextTrail;

        /// <summary>У політі біля тебе крильчастий: Хугін дмухає вітер в хвіст.</summary>
        private static void Trail(Player me)
        {
            // Checks once a second. The first qualifying ally wins, and a ttl of 2 s keeps the
            // effect going until the next check.
            if (Time.time < _nextTrail) return;
            _nextTrail = Time.time + 1f;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (!Friend(me, pl)) continue;
                if (!WingsFx.On(pl)) continue;
                if (Vector3.Distance(pl.transform.position, me.transform.position) > TrailReach) continue;
                ZDO zdo = NetFlag.Zdo(pl, false);
                // The ally's client must have set its trail flag, which WindFlags does only at
                // level 2 of "wings".
                if (zdo == null || !zdo.GetBool(TrailKey, false)) continue;
                // The template is built once into _trail and reused, with its fields rewritten on
                // each application.
                SE_Stats mod = RavenFx.Template(ref _trail, TrailName);
                mod.m_name = Lang.W("Слід вітру");
                mod.m_tooltip = Lang.F("Вітер Муніна гравця {0} несе й тебе", pl.GetPlayerName());
                mod.m_icon = AbilityIcons.ForEffect("wings", true);
                mod.m_ttl = 2f;
                // This is a fraction of the ally's wing speed, as his client stored it. For example,
                // a SpeedNow of 40 gives 0.4 × 0.5 = 0.2.
                mod.m_speedModifier = zdo.GetFloat(TrailSpeedKey, 0f) / 100f * TrailShare;
                me.GetSEMan().AddStatusEffect(mod);
                return;
            }
        }

        /// <summary>Прапорці вітру на гравці: слід і парус.</summary>
        internal static void WindFlags(Player p, bool on)
        {
            // The trail flag needs level 2 and the sail flag needs only the facet on. The current
            // wing speed is written whenever the flags are set.
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            zdo.Set(TrailKey, on && Two("wings"));
            zdo.Set(SailKey, on && Facets.On("wings"));
            zdo.Set(TrailSpeedKey, Wings.SpeedNow());
        }

        /// <summary>Чи точка в межах хмари з ростом.</summary>
        internal static bool Growing(Vector3 at)
        {
            // True if any player has the grow flag set, a stored clear end later than now, and
            // lies within the stored radius of the point (ClearSky.Radius when none is stored).
            double now = WorldTime.Now;
            foreach (Player pl in Player.GetAllPlayers())
            {
                ZDO zdo = NetFlag.Zdo(pl, false);
                if (zdo == null || !zdo.GetBool(GrowKey, false)) continue;
                if (zdo.GetFloat("RavenWatch_ClearEnd", 0f) <= now) continue;
                if (Vector3.Distance(pl.transform.position, at) > zdo.GetFloat("RavenWatch_ClearR", ClearSky.Radius)) continue;
                return true;
            }
            return false;
        }

        /// <summary>Місячне світло в хмарі: лише локальне.</summary>
        private static void MoonTick(Player me)
        {
            // The wanted brightness is recomputed every 0.5 s, and only at night while outdoors.
            if (Time.time >= _moonAt)
            {
                _moonAt = Time.time + 0.5f;
                _moonWant = 0f;
                // лише вночі й надворі
                if (EnvMan.IsNight() && !me.InInterior())
                {
                    double now = WorldTime.Now;
                    foreach (Player pl in Player.GetAllPlayers())
                    {
                        ZDO zdo = NetFlag.Zdo(pl, false);
                        if (zdo == null || !zdo.GetBool(MoonKey, false)) continue;
                        if (zdo.GetFloat("RavenWatch_ClearEnd", 0f) <= now) continue;
                        if (Vector3.Distance(pl.transform.position, me.transform.position)
                            > zdo.GetFloat("RavenWatch_ClearR", ClearSky.Radius)) continue;
                        _moonWant = 1f;
                        break;
                    }
                }
            }
            // світло вмикається й гасне плавно
            if (_moonWant <= 0f && _moon == null) return;
            // The light is created on demand the first time it is wanted.
            if (_moon == null) Moon(true);
            // Intensity moves 0.2 per second toward 0.35, so a full fade in or out takes about
            // 1.75 s.
            _moon.intensity = Mathf.MoveTowards(_moon.intensity, _moonWant * 0.35f, Time.deltaTime * 0.2f);
            // Once unwanted and faded below 0.001, the light object is destroyed.
            if (_moonWant <= 0f && _moon.intensity <= 0.001f) Moon(false);
        }

        private static UnityEngine.Light _moon;
        private static float _moonAt;
        private static float _moonWant;

        /// <summary>
        /// Moon(true) always makes a new object, so it is called only when _moon is null.
        /// Moon(false) destroys any existing one.
        /// </summary>
        private static void Moon(bool on)
        {
            if (!on)
            {
                if (_moon != null) Object.Destroy(_moon.gameObject);
                _moon = null;
                return;
            }
            GameObject go = new GameObject(MoonKey);
            // A fixed-angle directional light with a cool blue tint and no shadows, starting dark
            // at intensity 0.
            go.transform.rotation = Quaternion.Euler(55f, 30f, 0f);
            _moon = go.AddComponent<UnityEngine.Light>();
            _moon.type = UnityEngine.LightType.Directional;
            _moon.color = new Color(0.62f, 0.72f, 0.95f);
            _moon.intensity = 0f;
            _moon.shadows = UnityEngine.LightShadows.None;
        }

        internal static void ClearFlags(Player p, bool on)
        {
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            // The grow flag needs level 2 of "pclear", and the moon flag needs only the facet on.
            zdo.Set(GrowKey, on && Two("pclear"));
            zdo.Set(MoonKey, on && Facets.On("pclear"));
        }

        // ---------------- целитель: вичищення, тернина, уламки, мітка --

        /// <summary>Вичищення: зняти отруту, горіння, холод, мороз і мокрість.</summary>
        internal static void Cleanse(Player p)
        {
            // Removes each of the five effects that is present and shows one message if any were
            // removed. Dirty checks the same five, so the two lists must stay matched.
            if (!Two("heal")) return;
            SEMan se = p.GetSEMan();
            int n = 0;
            int[] dirt = { SEMan.s_statusEffectPoison, SEMan.s_statusEffectBurning,
                SEMan.s_statusEffectFreezing, SEMan.s_statusEffectFrost, SEMan.s_statusEffectWet };
            foreach (int id in dirt)
            {
                if (!se.HaveStatusEffect(id)) continue;
                se.RemoveStatusEffect(id, true);
                n++;
            }
            if (n > 0) p.Message(MessageHud.MessageType.TopLeft, Lang.T("Мунін вичистив з тебе всю гидоту"));
        }

        /// <summary>Чи є на гравці щось, що вичищення знімає.</summary>
        internal static bool Dirty(Player p)
        {
            SEMan se = p.GetSEMan();
            return se.HaveStatusEffect(SEMan.s_statusEffectPoison)
                || se.HaveStatusEffect(SEMan.s_statusEffectBurning)
                || se.HaveStatusEffect(SEMan.s_statusEffectFreezing)
                || se.HaveStatusEffect(SEMan.s_statusEffectFrost)
                || se.HaveStatusEffect(SEMan.s_statusEffectWet);
        }

        /// <summary>Тернина: частина ближнього удару повертається нападнику.</summary>
        internal static void Thorn(Player p, HitData hit, Character attacker)
        {
            // Only melee hits from a non-player attacker standing within ThornsReach are
            // reflected.
            if (!Two("ward") || hit.m_ranged || attacker == null || attacker.IsPlayer()) return;
            if (Vector3.Distance(attacker.transform.position, p.transform.position) > ThornsReach) return;
            HitData back = new HitData();
            // The damage is cloned so the original hit is left unchanged. Example: 40 damage sends
            // 20 back, or 10 to a boss.
            back.m_damage = hit.m_damage.Clone();
            back.m_damage.Modify(Thorns * (attacker.IsBoss() ? 0.5f : 1f));
            back.m_point = attacker.GetCenterPoint();
            back.m_dir = (attacker.GetCenterPoint() - p.GetCenterPoint()).normalized;
            back.m_skill = Skills.SkillType.None;
            // Example: a reflected total of 20 gives -21, and a total below 1 gives -2.
            back.m_skillRaiseAmount = -1f - Mathf.Max(1f, back.GetTotalDamage());
            back.SetAttacker(p);
            attacker.Damage(back);
        }

        /// <summary>Уламки: сплеск шкоди перед гравцем.</summary>
        internal static void Shards(Player p, float share = 1f)
        {
            if (!Facets.On("ward")) return;
            ItemDrop.ItemData wep = Trust.Worn(true);
            // share scales the whole splash: 0.5 halves it.
            float dmg = (wep != null ? Strike.Blow(true, wep) : 10f) * ShardShare * share;
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Centred 3 m ahead at the default ShardReach, flattened to horizontal and raised one
            // metre, with a 3 m radius.
            Vector3 at = p.transform.position + fwd * (ShardReach * 0.5f) + Vector3.up;
            Mastery.Splash(p, at, ShardReach * 0.5f, dmg, false, null, new Dictionary<Character, float>(), true, true);
            BindFx.Nova(p, "runeshield", at, ShardReach * 0.5f, 0.5f);
        }

        /// <summary>Приручення: мітка Муніна на звірові.</summary>
        internal static void MarkTamed(Character c)
        {
            if (c == null || !Two("mtame")) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Written on the creature's network object, so every client sees the mark.
            nv.GetZDO().Set(TameKey, true);
            Player me = Player.m_localPlayer;
            if (me != null) me.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Мітка Муніна на звірові «{0}»: удари по ньому слабші", Lang.Game(c.m_name)));
        }

        /// <summary>Вовняний вихор: притягнути звірину ближче.</summary>
        internal static void Pull(Player p, Character c)
        {
            if (c == null || c.IsBoss() || !Two("pwhirl")) return;
            Vector3 f = p.transform.position - c.transform.position;
            f.y = 0f;
            // Creatures already within 2.5 m, measured flat, are not pulled.
            if (f.magnitude < 2.5f) return;
            RavenSkills.Push(p, c, f, WhirlPull);
        }
    }
}
