using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Два ворона НА ОДНОГО врага: если друг ударил ту же цель чуть раньше,
    // второй удар добавляет долю урона — боссу не больше малой доли.
    // Второй удар приходит ВТОРОЙ — чем дружнее пара, тем чётче дуо. А «Зграя!»
    // затевает и СОЮЗНИК сам, когда возле них враг.
    internal static class Pack
    {
        // секунд между двумя ударами, чтоб встали рядом
        internal static float PackSeconds = 3f;
        // чем дружнее зграя, тем чётче второй удар
        internal static float PackBonus = 0.4f;
        // боссу не больше своей доли — дуо сильное, но своя добыча
        internal static float BossShare = 0.01f;

        /// <summary>
        /// Allies count only within this many metres in Tick and OnGo, but OnHit accepts a hit
        /// report from up to twice this distance (60 m).
        /// </summary>
        internal static float Near = 30f;       // второй ударил недалеко
        /// <summary>
        /// The foe must be strictly within this range of either player. The foe list is gathered
        /// within Near + ThreatNear (40 m) of the local player.
        /// </summary>
        internal static float ThreatNear = 10f; // настоящий враг — около НЕГО
        // союзник дёргает сам: редко у друзей, чаще там, где они сжились
        internal static float GoChancePals = 0.2f;
        /// <summary>
        /// Chance per one-second check that a Close pair starts a fight. GoChancePals is used for
        /// Pals.
        /// </summary>
        internal static float GoChanceClose = 0.45f;
        /// <summary>
        /// After a successful start, the pair waits a random 180–360 s before its next one.
        /// </summary>
        internal static float GoGapMin = 180f;  // одному — не чаще раза в несколько минут
        internal static float GoGapMax = 360f;
        /// <summary>
        /// After a failed roll, the same pair is asked again after this many seconds.
        /// </summary>
        internal static float GoRetry = 20f;    // нет пары — спросит опять
        internal static float PairBond = 2f;    // сжились — первая между ними
        internal static float TalkGap = 60f;    // не чаще раза в минуту на пару
        internal static float FollowMin = 0.3f; // второй идёт следом не сразу
        internal static float FollowMax = 0.9f;
        /// <summary>
        /// Once a target has been doubled, no further doubling on it counts for this many seconds.
        /// </summary>
        internal static float DoubleGap = 6f;   // второго удара на врага не удваивают
        internal static float AskGap = 10f;     // не чаще, чтоб не трясло
        internal static float FightGap = 60f;   // одна драка — одно «Зграя!», не спам
                                                // ждём, пока ОБА не замолчат разом:
                                                // два UI-голоса встык режут слух
        internal static float TalkWait = 14f;

        /// <summary>
        /// Mine marks a hit from the local player. Used marks a blow that has already been paired,
        /// so one earlier blow feeds at most one doubled hit.
        /// </summary>
        private sealed class Blow
        {
            public ZDOID Target; public Player By; public bool Munin;
            public bool Mine; public bool Used; public float At;
        }
        private static readonly System.Collections.Generic.List<Blow> Recent =
            new System.Collections.Generic.List<Blow>();
        // когда паре можно снова броситься на врага
        private static readonly System.Collections.Generic.Dictionary<string, float>
            GoNext = new System.Collections.Generic.Dictionary<string, float>();
        // от кого недавно пришёл удар — частые подряд не считаем
        private static readonly System.Collections.Generic.Dictionary<
            long, float> HeardAt = new System.Collections.Generic.Dictionary<long, float>();
        // кто недавно звал «Зграя!» — зовём не чаще
        private static readonly System.Collections.Generic.Dictionary<
            long, float> AskedAt = new System.Collections.Generic.Dictionary<long, float>();
        // по кому недавно уже ударили дуо — второго удара не удваивают
        private static readonly System.Collections.Generic.Dictionary<
            ZDOID, float> DoubledAt = new System.Collections.Generic.Dictionary<ZDOID, float>();
        /// <summary>
        /// Keyed by "local raven|other raven". The same pair seen from the other client therefore
        /// has its own entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float>
            FoughtAt = new System.Collections.Generic.Dictionary<string, float>();
        // враги рядом: считаются раз в секунду обходом сущностей, не каждый кадр
        private static readonly System.Collections.Generic.List<Character> Foes =
            new System.Collections.Generic.List<Character>();
        /// <summary>
        /// _talkAt is shared by every pair, so only one pack line is started per TalkGap on this
        /// client.
        /// </summary>
        private static float _talkAt;
        private static float _lookAt;
        private static bool _foesLooked;

        internal static void Register()
        {
            // Both handlers must be registered on every client, because hit reports are broadcast
            // and fight requests are sent to a peer.
            ZRoutedRpc.instance.Register<ZPackage>(RpcHit, OnHit);
            ZRoutedRpc.instance.Register<ZPackage>(RpcGo, OnGo);
        }

        internal static void Reset()
        {
            Recent.Clear(); GoNext.Clear(); HeardAt.Clear(); AskedAt.Clear();
            DoubledAt.Clear(); FoughtAt.Clear(); Foes.Clear();
        }

        // ударов много, а «Зграя!» — одно слово на бой: уже звучала эта пара
        // недавно — второй взмах не считается новым боем
        private static bool NewFight(Player me, bool my, Player o, bool om)
        {
            // The local raven always comes first in the key, so the order of the two arguments
            // matters.
            string key = Bonds.RidOf(me, my) + "|" + Bonds.RidOf(o, om);
            float at;
            if (FoughtAt.TryGetValue(key, out at) && Time.time - at < FightGap)
                return false;
            // Past 64 entries, every cooldown is dropped at once rather than trimmed.
            if (FoughtAt.Count > 64) FoughtAt.Clear();
            FoughtAt[key] = Time.time;
            return true;
        }

        private const string RpcHit = "RavenWatch_PackHit";
        private const string RpcGo = "RavenWatch_PackGo";

        private static void Prune()
        {
            // Blows older than PackSeconds can no longer pair. Blows whose player object is gone
            // are dropped as well.
            Recent.RemoveAll(b => Time.time - b.At > PackSeconds || b.By == null);
        }

        private static bool Friends(Player me, bool my, Player o, bool tm)
        {
            Bonds.State s = Bonds.StateOf(Bonds.PairScore(me, my, o, tm));
            return s == Bonds.State.Pals || s == Bonds.State.Close;
        }

        // мы дали удар: либо друг ударил ту же цель чуть раньше (тогда удвоим),
        // либо этот — первый (его запомнят, если второй придёт позже)
        internal static void OwnHit(Player p, bool munin, Character t, float v,
            Vector3 from)
        {
            // Only hits by the local player are handled here. Each client reports its own hits.
            if (p == null || t == null || p != Player.m_localPlayer || !Bonds.Enabled
                || ZRoutedRpc.instance == null)
                return;
            Prune();
            ZDOID tid = t.GetZDOID();
            Player other = null;
            bool otM = false;
            // по одному и тому же не удваиваем свой удар
            float last;
            // With no entry for this target, or once DoubleGap has passed, the target can be
            // doubled again.
            bool fresh = !DoubledAt.TryGetValue(tid, out last) || Time.time - last >= DoubleGap;
            foreach (Blow b in Recent)
            {
                if (!fresh) break; // цель уже удвоена недавно — второго удара больше не считаем
                // Only an ally's earlier, unused blow on the same target by a Pals or Close pair
                // qualifies.
                if (b.Mine || b.Used || b.Target != tid || !Friends(p, munin, b.By, b.Munin)) continue;
                b.Used = true;
                DoubledAt[tid] = Time.time;
                if (DoubledAt.Count > 32) DoubledAt.Clear();
                other = b.By; otM = b.Munin;
                Double(p, munin, b.By, b.Munin, t, v, from);
                break;
            }
            // Every own hit is stored, even a doubled one. Being Mine, it never pairs with a later
            // local hit.
            Recent.Add(new Blow { Target = tid, By = p, Munin = munin,
                Mine = true, At = Time.time });

            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetZDOID()); pkg.Write(tid); pkg.Write(munin);
            // ZDOID.None when nothing was doubled. Receivers compare this field with their own id.
            pkg.Write(other != null ? other.GetZDOID() : ZDOID.None);
            pkg.Write(otM);
            // Sent to everyone. The sender's own copy is ignored in OnHit.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcHit, pkg);
        }

        private static void OnHit(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null || sender == ZDOMan.GetSessionID()) return;
            ZDOID pid = pkg.ReadZDOID(); ZDOID tid = pkg.ReadZDOID();
            bool om = pkg.ReadBool(); ZDOID myid = pkg.ReadZDOID();
            bool mm = pkg.ReadBool();
            // Find returns a player only if the id belongs to the sending peer.
            Player o = Find(pid, sender);
            if (o == null || Vector3.Distance(o.transform.position, me.transform.position) > Near * 2f)
                return;
            // свежий удар этого игрока уже был — второй не считаем
            float last;
            // A second report from the same peer within 0.1 s is ignored.
            if (HeardAt.TryGetValue(sender, out last) && Time.time - last < 0.1f) return;
            HeardAt[sender] = Time.time;
            if (HeardAt.Count > 64) HeardAt.Clear();
            Prune();
            // по своему ворону — «Зграя бьёт как одна»; по чужому — просто запомнить
            if (myid == me.GetZDOID() && Friends(me, mm, o, om) && NewFight(me, mm, o, om))
            {
                BondLog.Note(RavenSeat.On(me, mm), o, om, 12);
                Nicks.OnPack(me, RavenSeat.On(me, mm));
            }
            // Stored as not Mine, so the next local OwnHit on this target can pair with it.
            Recent.Add(new Blow { Target = tid, By = o, Munin = om, At = Time.time });
        }

        private static Player Find(ZDOID pid, long sender)
        {
            if (pid.UserID != sender) return null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID() == pid) return p;
            return null;
        }

        // ударили следом — добавочная доля урона, вспышка и слово пары
        private static void Double(Player p, bool munin, Player o, bool om,
            Character t, float v, Vector3 from)
        {
            if (t == null || t.IsDead()) return;
            // Example: v = 50 gives 20. Against a boss with 1000 max health the cap is 10, so 10
            // is dealt.
            float dmg = v * PackBonus;
            if (t.IsBoss()) dmg = Mathf.Min(dmg, t.GetMaxHealth() * BossShare);
            // Below 0.5 no damage or text is applied, but the flash and the pair logic below still
            // run.
            if (dmg >= 0.5f)
            {
                HitData hit = new HitData();
                // Munin adds slash damage and Hugin adds pierce damage.
                if (munin) hit.m_damage.m_slash = dmg;
                else hit.m_damage.m_pierce = dmg;
                hit.m_point = Body.Center(t);
                Vector3 dir = Body.Center(t) - from;
                // If the source sits on the target's centre, the target's forward direction is
                // used instead of a zero vector.
                hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : t.transform.forward;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_ranged = true;
                hit.m_skill = Skills.SkillType.None;
                hit.m_skillRaiseAmount = -1f - dmg;
                hit.SetAttacker(p);
                t.Damage(hit);
                if (DamageText.instance != null)
                    DamageText.instance.ShowText(DamageText.TextType.Weak,
                        hit.m_point + Vector3.up * 0.9f, Lang.T("ЗГРАЯ!"), false);
            }
            // вспышка на цели — при любом уроне
            BindFx.Nova(p, "chain", Body.Center(t), 1.4f, 0.5f);
            // Bond gain, log and talk happen once per FightGap for a pair, however often it
            // doubles.
            if (!NewFight(p, munin, o, om)) return; // дуо бьёт много раз в бою — одно слово на раз
            BondLog.Note(RavenSeat.On(p, munin), o, om, 12);
                    Nicks.OnPack(p, RavenSeat.On(p, munin));
            Bonds.Change(p, munin, o, om, PairBond);
            if (Time.time >= _talkAt && Plugin.Instance != null)
            {
                _talkAt = Time.time + TalkGap;
                Plugin.Instance.StartCoroutine(TalkLater(p, munin, o, om));
            }
        }

        // вороны подают голос чуть погодя и только если рты свободны: «Зграя!»
        // не звучит встык с шёпотом
        private static IEnumerator TalkLater(Player p, bool munin, Player o, bool om)
        {
            // Checks every 0.5 s for up to TalkWait seconds, about 28 tries. If both ravens are
            // never free, nothing is said.
            float until = Time.time + TalkWait;
            while (Time.time < until)
            {
                yield return new WaitForSeconds(0.5f);
                if (p == null || o == null || p.IsDead() || o.IsDead()) break;
                // A busy raven only delays the line. Death, hush or a refused event ends the wait.
                if (!CrossTalk.CanTalk(p, munin) || !CrossTalk.CanTalk(o, om)) continue;
                if (RavenSkills.Hushed(p) || !Director.May(Director.Voice.Event)) break;
                Bonds.PackTalk(p, munin, o, om);
                break;
            }
        }

        // раз в секунду: рядом союзник и враг около одного из них — свой ворон
        // БРОСАЕТСЯ БЕЗ ЗОВА, а союзника просят пустить своего следом
        internal static void Tick(Player me)
        {
            // _lookAt throttles the whole scan, including the early exit below.
            if (me == null || me.IsDead() || !Bonds.Enabled || Time.time < _lookAt) return;
            _lookAt = Time.time + 1f; // обходим сущности не чаще раза в секунду
            if (Shadow.On(me)) return;
            Foes.Clear();
            _foesLooked = false;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == me || o.IsDead() || Dummy.Is(o) || Shadow.Flagged(o)) continue;
                if (Vector3.Distance(o.transform.position, me.transform.position) > Near) continue;
                // Only one of the two clients starts the fight, so a pair is never asked twice.
                if (!CrossTalk.Decides(me, o)) continue; // только один из двоих ходит на зов
                Character foe = Threat(me, o);
                if (foe == null) continue;
                // самая близкая пара воронов из двоих
                bool mine = false, theirs = false;
                // Starting just under FriendAt, a pair must score at least about FriendAt to be
                // picked. The strictly higher score wins ties in loop order.
                float best = Bonds.FriendAt - 0.01f; bool found = false;
                foreach (bool m in new[] { false, true })
                    foreach (bool t in new[] { false, true })
                        if (Bonds.RidOf(o, t).Length > 0 && RavenSeat.On(me, m) != null)
                        { float s = Bonds.PairScore(me, m, o, t);
                            if (s > best) { best = s; mine = m; theirs = t; found = true; }
                        }
                if (!found) continue;
                string key = Bonds.RidOf(me, mine) + "|" + Bonds.RidOf(o, theirs);
                float next;
                if (GoNext.TryGetValue(key, out next) && Time.time < next) continue;
                bool close = Bonds.StateOf(best) == Bonds.State.Close;
                // The roll is made once per pair per check. A miss costs GoRetry, not the long
                // gap.
                if (Random.value > (close ? GoChanceClose : GoChancePals))
                {
                    GoNext[key] = Time.time + GoRetry;
                    continue;
                }
                GoNext[key] = Time.time + Random.Range(GoGapMin, GoGapMax);
                // Past 64 entries, all pair cooldowns are dropped together.
                if (GoNext.Count > 64) GoNext.Clear();
                // The local raven strikes first. The ally's raven follows only if that peer
                // accepts the request.
                bool free = RavenSkills.FreeStrike(me, mine, foe, 0f); // рука СВОЕГО
                Ask(me, mine, o, theirs, foe);  // просит союзник
                if (free) Told(me, mine, o, theirs);
                // At most one ally is handled per scan.
                break; // один союзник — один зов
            }
        }

        private static Character Threat(Player me, Player o)
        {
            // враги собираются один раз за обход — без второго прохода
            if (!_foesLooked)
            {
                // Foes are gathered once per Tick, measured from the local player, and reused for
                // each ally.
                _foesLooked = true;
                foreach (Character c in Character.GetAllCharacters())
                    if (Home.Hostile(c) && Home.Angry(c))
                    {
                        Vector3 dz = c.transform.position - me.transform.position;
                        if (dz.sqrMagnitude < (Near + ThreatNear) * (Near + ThreatNear))
                            Foes.Add(c);
                    }
            }
            Character best = null;
            // Only foes strictly closer than ThreatNear to either player count. The nearest one
            // wins.
            float bd = ThreatNear * ThreatNear;
            foreach (Character c in Foes)
            {
                if (c == null || c.IsDead()) continue;
                float dm = Mathf.Min((c.transform.position - me.transform.position)
                    .sqrMagnitude, (c.transform.position - o.transform.position).sqrMagnitude);
                if (dm >= bd) continue;
                bd = dm; best = c;
            }
            return best;
        }

        private static void Ask(Player me, bool my, Player o, bool tm, Character foe)
        {
            // Peer 0 means no peer was found. Sending to 0 would reach everyone, so the request is
            // skipped.
            long peer = JointPlay.PeerOf(o); if (peer == 0) return;
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(me.GetZDOID()); pkg.Write(my); pkg.Write(tm);
            pkg.Write(foe.GetZDOID());
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcGo, pkg);
        }

        private static void OnGo(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || !Bonds.Enabled || Shadow.On(me)) return;
            float last;
            // The throttle is set before the packet is checked, so even a request that is rejected
            // later uses up the AskGap window.
            if (AskedAt.TryGetValue(sender, out last) && Time.time - last < AskGap) return;
            AskedAt[sender] = Time.time;
            if (AskedAt.Count > 64) AskedAt.Clear();
            // The read order matches Ask: the sender's player, the sender's raven, this raven,
            // then the foe.
            ZDOID pid = pkg.ReadZDOID(); bool om = pkg.ReadBool(); bool mm = pkg.ReadBool();
            ZDOID fid = pkg.ReadZDOID();
            Player o = Find(pid, sender);
            // The ally's distance is checked again on this side with the local positions.
            if (o == null || Vector3.Distance(o.transform.position, me.transform.position) > Near) return;
            if (!Friends(me, mm, o, om)) return;
            GameObject fg = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(fid) : null;
            Character foe = fg != null ? fg.GetComponent<Character>() : null;
            if (foe == null || foe.IsDead() || !Home.Hostile(foe) || Plugin.Instance == null) return;
            // A random delay of 0.3–0.9 s before the follow-up strike.
            Plugin.Instance.StartCoroutine(Follow(me, mm, o, om, foe, Random.Range(FollowMin, FollowMax)));
        }

        private static IEnumerator Follow(Player me, bool mine, Player who, bool theirs,
            Character foe, float wait)
        {
            yield return new WaitForSeconds(wait);
            // The foe may have died or despawned during the wait.
            if (me == null || foe == null || foe.IsDead()) yield break;
            if (!RavenSkills.FreeStrike(me, mine, foe, 0f)) yield break;
            if (who != null) Told(me, mine, who, theirs);
        }

        // строку видит только сам игрок — слева вверху, со значком ворона
        private static void Told(Player me, bool my, Player o, bool tm)
        {
            me.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Зграя: {0} і {1} — на ворога!",
                    Plugin.RavenName(my), Nicks.Name(o, tm)),
                icon: RavenItem.Icon(my));
        }
    }
}
