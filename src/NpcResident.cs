using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// NPC resident: a fixed home beside a Heart of the Base, a bed to sleep in, and a day
    /// that is planned for it. The planner (NpcMind) is told what the part of the day means:
    /// night means sleep in the own bed, suppertime means eating, daytime means work for a
    /// worker. Meals, requests, chatter and whims are ticked from here as well.
    ///
    /// The home is saved in the NPC's own ZDO, so it survives reloads. It is snapped to the
    /// Heart it stands beside.
    ///
    /// No update of its own: Tick is driven from outside. The routine is planned anew only
    /// when the part of the day, the bed or the home changes, or when no routine plan is set.
    /// </summary>
    internal sealed class NpcResident : MonoBehaviour
    {
        /// <summary>
        /// These keys are stored in the ZDOs, so changing any of these strings orphans the values
        /// already saved under the old key.
        /// </summary>
        internal static readonly int KResident = "RavenWatch_npcResident".GetStableHashCode();
        internal static readonly int KBed = "RavenWatch_npcBed".GetStableHashCode();
        // who this bed was GIVEN to (the person's id, stuck to the bed) — see the SetBed note.
        internal static readonly int KBedOf = "RavenWatch_bedOf".GetStableHashCode();
        // what to call the holder (the name is stuck to the bed too, never read from the person).
        internal static readonly int KBedName = "RavenWatch_bedName".GetStableHashCode();
        internal static readonly int KBedFemale = "RavenWatch_bedFemale".GetStableHashCode();
        internal static readonly int KSettledAt = "RavenWatch_npcSettledAt".GetStableHashCode();
        internal static readonly int KHeart = "RavenWatch_npcHeart".GetStableHashCode();
        // where home was when the NPC was unsettled; cleared again when it settles.
        internal static readonly int KMovedOut = "RavenWatch_npcMovedOut".GetStableHashCode();

        // cached once in Awake.
        private NpcActor _a;
        private NpcMind _mind;
        private NpcResident.Part _part;
        private bool _hadBed;
        /// <summary>
        /// The same count is used by NoRoom and by the move sheet. The text "десятеро" in the move
        /// sheet assumes 10.
        /// </summary>
        internal const int PerBase = 10; // how many one Heart can have living in it, and nearer than 50 m at that
        private float _nextWhim;
        private float _nextMeal;
        private float _nextChat;
        private NpcWorker _worker;
        private float _nextFar;
        private float _nextWhyLog;
        private Vector3 _homeSeen = new Vector3(float.MaxValue, 0f, 0f);

        internal NpcActor Actor
        {
            get { return _a; }
        }
        internal NpcMind Mind
        {
            get { return _mind; }
        }

        void Awake()
        {
            _a = GetComponent<NpcActor>();
            _mind = GetComponent<NpcMind>();
            _nextWhim = Time.time + Random.Range(60f, 120f); // the first whim waits a minute or two
        }

        internal static bool Is(NpcActor a)
        {
            var z = a != null ? a.Zdo : null;
            return z != null && z.GetBool(KResident, false);
        }

        // Where it is at home now (NpcRules.Home — the one rule everyone shares).
        internal Vector3 Home
        {
            get { return NpcRules.Home(_a); }
        }
        internal NpcBase Base
        {
            get { return NpcBase.For(Home); }
        }
        // The bed. None when it has been taken.
        internal ZDOID Bed
        {
            get { return NpcLocker.Ref(_a.Zdo, KBed); }
        }

        // The resident's part of a sheet (NpcSheets.Ring): everything about where it lives.
        internal static System.Collections.Generic.IEnumerable<NpcMenu.Button> MenuButtons()
        {
            yield return new NpcMenu.Button
            {
                Order = 60,
                Title = Lang.K("Оселити тут"),
                Icon = "n-settle",
                Now = a => Is(a),
                Where = a => Is(a) ? NpcRules.Home(a) : (Vector3?)null,
                TitleNow = a => Is(a) ? Lang.T("Оселя") : Lang.T("Оселити тут"),
                Desc = a => Is(a)
                    ? a.Form(Lang.T("Де він|вона живе: дошка оселі, ліжко, своє місце, переселення."))
                    : SettleWhere(a),
                Not = a => Is(a) ? null : SettleNot(a),
                Sub = a => Is(a) ? HomeRing : null,
                Do = (a, p) => NpcMenu.OnOwner(a, "settle", p.transform.position, ""),
            };
        }

        // the deeds the owner runs for this part of the menu (NpcMenu.Deeds).
        internal static void Deeds()
        {
            NpcMenu.Deeds["settle"] = (a, at, arg) => Settle(a, at);
            NpcMenu.Deeds["bed"] = (a, at, arg) => GiveBed(a, at);
            NpcMenu.Deeds["unbed"] = (a, at, arg) => TakeBed(a);
            NpcMenu.Deeds["unsettle"] = (a, at, arg) => Unsettle(a);
            NpcMenu.Deeds["resettle"] = (a, at, arg) =>
            {
                // arg is "<heart ref> <name>". Only the first space separates the two, so the name
                // may contain spaces; with no space, the whole arg is the ref and the name is
                // empty.
                int i = arg.IndexOf(' ');
                return Resettle(a, new NpcHeart.Entry
                {
                    Id = NpcKit.Parse(i > 0 ? arg.Substring(0, i) : arg), Pos = at,
                    Name = i > 0 ? arg.Substring(i + 1) : "",
                });
            };
        }

        // the sheet of Hearts this one can be moved to — every other Heart (NpcHeart.Ask),
        // the nearest first, each with how many live in it; choosing one sends the NPC there.
        static void AskMove(NpcActor a)
        {
            NpcHeart.Ask(list =>
            {
                var me = Player.m_localPlayer;
                if (a == null || me == null) return; // the NPC may be gone by the time the list comes
                var own = NpcKit.GetRef(a.Zdo, KHeart);
                // The NPC's current Heart is dropped from the list, because moving there would not
                // be a move.
                list.RemoveAll(e => e.Id == own); // he is already here: not a move
                list.Sort((x, y) => Utils.DistanceXZ(x.Pos, me.transform.position)
                    .CompareTo(Utils.DistanceXZ(y.Pos, me.transform.position)));
                var sheet = new RavenBook.Sheet
                {
                    Title = a.Name, Who = Lang.T("Куди переселити?"), Stay = () => a != null && a.Zdo != null,
                };
                var rows = new List<RavenBook.SheetRow>();
                foreach (var h in list)
                {
                    // The loop variable is copied so that each row's click captures its own Heart.
                    var to = h;
                    float d = Utils.DistanceXZ(h.Pos, me.transform.position);
                    // A Heart with PerBase (10) residents or more is shown but cannot be clicked.
                    bool full = h.Folk.Count >= PerBase;
                    rows.Add(RavenBook.SheetRow.Pair(
                        d < 1000f ? Lang.F("{0} м", Mathf.RoundToInt(d)) : Lang.F("{0} км", (d / 1000f).ToString("0.#")),
                        h.Name,
                        full ? 3 : 0,
                        full ? Lang.T("Там уже живе десятеро: місця нема.") : Lang.T("Натисни, щоб переселити сюди."),
                        full ? null : (System.Action)(() =>
                        {
                            RavenBook.HideSheet();
                            string note = NpcMenu.OnOwner(a, "resettle", to.Pos, NpcKit.Ref(to.Id) + " " + to.Name);
                            if (note != null && MessageHud.instance != null)
                                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, note);
                        }),
                        Lang.F("{0} із {1}", h.Folk.Count, PerBase)));
                }
                if (rows.Count == 0) rows.Add(RavenBook.SheetRow.Plain(Lang.T("Іншої оселі з назвою нема. Постав ще одне Серце оселі.")));
                sheet.Tabs.Add(new RavenBook.SheetTab { Rows = () => rows });
                RavenBook.ShowSheet(sheet);
            });
        }

        // from inside the ZDO owner (server or single player).
        internal static string Resettle(NpcActor a, NpcHeart.Entry to)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (NpcLevers.IsProtected(a))
                return a.Form(Lang.T("Його|Її тримає сюжет: зараз не переселити."));
            // the old home hears that a neighbour left, then the NPC is unsettled here
            NpcMemory.TellHome(a, "neighbour_left", 0L, a.Key);
            Unsettle(a);
            // he walks there on his own; the trip settles him at the new Heart.
            a.Order("travel " + Npcs.V(to.Pos) + " heart " + NpcKit.Ref(to.Id));
            a.Say(a.Form(Lang.T("Добре. Дійду сам|сама.")));
            return a.Form(Lang.F("{0} іде до оселі «{1}».", a.Name, to.Name));
        }

        // Beside a Heart (within 50 m), snapped to it. From inside the ZDO owner (server or single
        // player). needHeart false lets a resident settle where there is no Heart.
        internal static string Settle(NpcActor a, Vector3 home) { return Settle(a, home, true); }
        internal static string Settle(NpcActor a, Vector3 home, bool needHeart) { return Settle(a, home, needHeart, true, true); }
        // room: check that the Heart has space left; told=false keeps the settling from being
        // news to the neighbours.
        internal static string Settle(NpcActor a, Vector3 home, bool needHeart, bool room,
            bool told = true)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            var zdo = a.Zdo;
            // A home within 50 m of a Heart is snapped to the Heart's position, so every resident
            // of that Heart shares one home point.
            var heart = NpcHeart.Near(home, 50f);
            if (heart != null) home = heart.transform.position;
            else if (needHeart) return NoHeart;
            // When room is false, the ten-per-Heart cap is skipped.
            string full = room ? NoRoom(a, home, heart) : null;
            if (full != null) return full;
            // a pending travel order is not needed once the NPC has a home.
            var under = a.Mind != null ? a.Mind.Of(NpcMind.Layer.Order) : null;
            if (a.Mind != null) a.Mind.ForgetWay();
            if (under != null && under.Kind == NpcMind.Task.Travel) a.Order("free");
            zdo.Set(KResident, true);
            // The moved-out spot is cleared (set to zero) because the NPC now has a home again.
            NpcLocker.Put(zdo, KMovedOut, Vector3.zero);
            zdo.Set(NpcRules.KHome, home);
            NpcKit.SetRef(zdo, KHeart, heart != null ? heart.Id : ZDOID.None);
            NpcLocker.Put(zdo, KSettledAt, (long)NpcRescue.Now);
            // the routine is planned anew.
            var res = a.GetComponent<NpcResident>();
            // Setting _part to None forces the next Tick to plan the routine anew.
            if (res != null) res._part = Part.None;
            NpcBase.For(home); // builds the settlement ledger
            if (told)
                NpcMemory.TellHome(a, "news_newcomer", 0L, a.Key);
            if (heart == null) return a.Form(Lang.T("Оселився|Оселилася тут."));
            return !string.IsNullOrEmpty(heart.Name)
                ? a.Form(Lang.F("Оселився|Оселилася в оселі «{0}».", heart.Name))
                : a.Form(Lang.T("Оселився|Оселилася біля Серця оселі."));
        }

        private static string NoHeart { get { return Lang.T("Поруч нема Серця оселі — оселити можна лише біля нього."); } }

        // null, or why nobody more fits: ten already live on this Heart.
        private static string NoRoom(NpcActor a, Vector3 home, NpcHeart heart)
        {
            int n = 0;
            // With a Heart, the count comes from NpcHeart.HowMany, which is passed this NPC.
            // Without one, live residents within 50 m of the home are counted, excluding this NPC.
            if (heart != null) n = NpcHeart.HowMany(heart.Id, a);
            else foreach (var o in NpcActor.Live) // no Heart: counted by distance from the home
                if (o != null && o != a && Is(o) && Utils.DistanceXZ(NpcRules.Home(o), home) <= 50f) n++;
            return n >= PerBase ? Lang.F("Тут уже живе {0} — більше на одну оселю не можна.", n) : null;
        }

        // The sheet for "Оселити тут": say WHICH home it will live in.
        private static string SettleWhere(NpcActor a)
        {
            var me = Player.m_localPlayer;
            var heart = me != null ? NpcHeart.Near(me.transform.position, 50f) : null;
            if (heart == null)
                return Lang.T("Житиме біля Серця оселі: база довкола, розпорядок дня.");
            return !string.IsNullOrEmpty(heart.Name)
                ? Lang.F("Житиме в оселі «{0}»: база довкола, розпорядок дня.", heart.Name)
                : Lang.T("Житиме біля Серця оселі поруч: база довкола, розпорядок дня.");
        }

        // Why "Оселити тут" is not offered (so it is never a dead click): a story NPC can't be
        // moved, there is no Heart nearby, or the Heart already has ten.
        private static string SettleNot(NpcActor a)
        {
            // For someone who already lives here, only the story lock blocks the action. This same
            // check guards the move and the evict buttons.
            if (Is(a)) return NpcLevers.IsProtected(a)
                ? Lang.T("Його тримає сюжет — зараз не виселити.") : null;
            var me = Player.m_localPlayer;
            if (me == null) return null;
            var heart = NpcHeart.Near(me.transform.position, 50f);
            return heart == null ? NoHeart : NoRoom(a, heart.transform.position, heart);
        }

        // From inside the ZDO owner (server or single player): home, bed, tasks, goals and job go.
        internal static string Unsettle(NpcActor a)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (NpcLevers.IsProtected(a))
                return a.Form(Lang.T("Його|Її тримає сюжет: зараз не виселити."));
            var zdo = a.Zdo;
            // The old home is kept in KMovedOut only if the NPC was actually settled.
            if (Is(a)) NpcLocker.Put(zdo, KMovedOut, NpcRules.Home(a));
            zdo.Set(KResident, false);
            // SetBed is used rather than a plain clear so that the old bed's mark for this NPC is
            // also removed.
            SetBed(zdo, ZDOID.None); // the owner's, so the bed actually lets go
            NpcLocker.Set(a, NpcTasks.KTask, "");
            NpcLocker.Set(a, NpcGoals.KGoal, "");
            zdo.Set(KHeart, "");
            NpcWorker.SetJob(a, "", null); // the work goes with the home
            // The routine layer is emptied. Tick does nothing for a non-resident, so the layer
            // stays empty.
            if (a.Mind != null) a.Mind.Put(NpcMind.Layer.Routine, null, "day");
            return Lang.T("Більше ніде не живе.");
        }

        // The bed the player is pointing at. One NPC, one bed: a bed already somebody's is not taken.
        // From inside the ZDO owner (server or single player).
        internal static string GiveBed(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            var zdo = a.Zdo;
            if (!Is(a)) return a.Form(Lang.T("Спершу оселі його|її: людина має десь жити."));
            var bed = NpcKit.Nearest<Bed>(aim, 3f);
            if (bed == null) return Lang.T("Не бачу ліжка там, куди ти дивишся.");
            var zview = bed.GetComponent<ZNetView>();
            if (zview == null || !zview.IsValid()) return Lang.T("Це ліжко ще не готове.");
            // A player's spawn bed is refused, because its owner field is set.
            if (zview.GetZDO().GetLong(ZDOVars.s_owner, 0L) != 0L)
                return Lang.T("Це чиєсь ліжко (точка появи гравця): дай вільне.");
            var b = zview.GetZDO().m_uid;
            string gn; bool gf;
            // A bed held by another NPC is refused. A bed already marked with this NPC's own id
            // may be given again.
            if (Holder(zview.GetZDO(), out gn, out gf)
                && zview.GetZDO().GetLong(KBedOf, 0L) != zdo.GetLong(NpcKit.KSid, 0L))
                return Lang.F("Це ліжко вже має {0}.", Lang.T(gn));
            // the base may refuse a bed at that spot (NpcBase.Refuse)
            string full = NpcBase.For(NpcRules.Home(a)).Refuse(bed.transform.position);
            if (full != null) return full;
            // SetBed lets go of the old bed first. The new bed is signed by the next Tick in
            // SignBed, not here.
            SetBed(zdo, b);
            var res = a.GetComponent<NpcResident>();
            if (res != null) res._part = Part.None; // the routine is planned anew
            var asker = NpcMenu.By;
            NpcGoals.BedGiven(a, asker);
            NpcPromises.Given(a, asker, bed.GetComponent<Piece>());
            return a.Form(Lang.T("Тепер це його|її ліжко."));
        }

        // Takes the bed off, but keeps the NPC as a resident. From inside the ZDO owner.
        internal static string TakeBed(NpcActor a)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (NpcLevers.IsProtected(a))
                return a.Form(Lang.T("Його|Її тримає сюжет: зараз не зняти."));
            if (!NpcLocker.HasRef(a.Zdo, KBed)) return a.Form(Lang.T("У нього|неї й так нема ліжка."));
            SetBed(a.Zdo, ZDOID.None);
            var res = a.GetComponent<NpcResident>();
            if (res != null) res._part = Part.None;
            return a.Form(Lang.T("Це ліжко більше не його|її."));
        }

        // From inside the ZDO owner. Choosing a different bed or taking the bed away lets the
        // old one go.
        internal static
        void SetBed(ZDO z, ZDOID bed)
        {
            if (z == null) return; // no ZDO: nothing to give a bed to
            // The old bed is unsigned only when it differs from the new one. Setting the same bed
            // again keeps its mark.
            var old = NpcLocker.Ref(z, KBed);
            if (old != bed) Unsign(z, old);
            NpcLocker.PutRef(z, KBed, bed);
        }

        // The bed lets go of this NPC. Only that NPC's own mark is taken off: a bed marked for
        // somebody else since still belongs to its new holder.
        private static void Unsign(ZDO z, ZDOID bed)
        {
            // If the bed is none, the manager is missing, the bed's ZDO is not found, this NPC has
            // no stable id (0), or the bed is marked for another id, nothing is written.
            var bd = !bed.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(bed) : null;
            long sid = z.GetLong(NpcKit.KSid, 0L);
            if (bd == null || sid == 0L || bd.GetLong(KBedOf, 0L) != sid) return;
            // The bed's ZDO is taken over before its marks are cleared, since these writes are
            // made by the ZDO owner.
            if (!bd.IsOwner()) bd.SetOwner(ZDOMan.GetSessionID());
            bd.Set(KBedOf, 0L);
            bd.Set(KBedName, "");
            bd.Set(KBedFemale, false);
        }

        // The holder's id, name and sex are stuck to the bed itself, so the bed still names
        // its holder when the holder is not around. Written only when something changed.
        private void SignBed(ZDO bed)
        {
            var z = _a.Zdo;
            long sid = z != null ? z.GetLong(NpcKit.KSid, 0L) : 0L;
            if (sid == 0L) return;
            long old = bed.GetLong(KBedOf, 0L);
            // The bed is marked for someone else. It stays theirs while that person is live and
            // their own bed reference still points here or cannot be resolved; only then is it not
            // re-signed.
            if (old != sid && old != 0L)
            {
                // a living holder who still has this bed keeps it
                var part = Person(old);
                if (part != null && Names(part, bed)) return;
            }
            string nm = NpcSettlers.NameOf(_a);
            // The name shown on the bed is the settler name, or else the Def name, or else the Id.
            string w = nm.Length > 0 ? nm : (_a.Def != null ? _a.Def.Name : _a.Id);
            bool f = _a.Female;
            // The bed is already signed with the same id, name and sex, so no write is made and no
            // network traffic is caused.
            if (old == sid && bed.GetString(KBedName, "") == w && bed.GetBool(KBedFemale, false) == f) return;
            if (!bed.IsOwner()) bed.SetOwner(ZDOMan.GetSessionID());
            bed.Set(KBedOf, sid);
            bed.Set(KBedName, w);
            bed.Set(KBedFemale, f);
        }

        // the live NPC with this stable id, or null.
        private static NpcActor Person(long sid)
        {
            foreach (var a in NpcActor.Live)
                if (a != null && a.Zdo != null && a.Zdo.GetLong(NpcKit.KSid, 0L) == sid) return a;
            return null;
        }

        // whether this NPC's own bed reference still points at this bed (or cannot be resolved).
        private static bool Names(NpcActor a, ZDO bed)
        {
            // While the NPC's stored data is not ready, it is treated as still holding the bed, so
            // that a half-loaded NPC does not lose its bed.
            if (!NpcLocker.Ready(a)) return true; // don't take a bed away while the ZDO is still empty
            string mine = NpcLocker.Text(a.Zdo, KBed, "");
            if (mine.Length == 0) return false;
            var here = NpcKit.Resolve(mine);
            // A reference that cannot be resolved counts as still naming this bed.
            return here.IsNone() || here == bed.m_uid;
        }

        // whether this bed has a holder, with name and sex from the bed's own marks. A player's
        // spawn bed has none.
        internal static bool Holder(ZDO bed, out string name, out bool female)
        {
            name = "";
            female = false;
            long sid = bed != null ? bed.GetLong(KBedOf, 0L) : 0L;
            // A bed with no mark, or a player's spawn bed (s_owner is not 0), has no holder.
            if (sid == 0L || bed.GetLong(ZDOVars.s_owner, 0L) != 0L) return false;
            var a = Person(sid);
            // A live holder whose own reference points at another bed no longer holds this one,
            // even though the mark on the bed remains.
            if (a != null && !Names(a, bed)) return false;
            name = bed.GetString(KBedName, "");
            female = bed.GetBool(KBedFemale, false);
            // A mark without a name reads as no holder.
            return name.Length > 0;
        }

        // the line shown on a bed that has a holder, or null.
        internal static string GivenLine(Bed bed)
        {
            var hz = bed != null ? bed.GetComponent<ZNetView>() : null;
            string n; bool f;
            if (hz == null || !hz.IsValid() || !Holder(hz.GetZDO(), out n, out f)) return null;
            return f
                ? Lang.F("Ліжко жительки: {0}", Lang.T(n))
                : Lang.F("Ліжко жителя: {0}", Lang.T(n));
        }

        // Farther than 100 m from home. Near a hewing area or near the worker's post doesn't count.
        private bool Away(Vector3 home)
        {
            var pos = transform.position;
            // Within 100 m of home the NPC is never away.
            if (Utils.DistanceXZ(pos, home) <= 100f) return false;
            Vector3 area;
            // The hewing area counts within 55 m of it, and the worker post within 30 m. A post at
            // zero means no post is set.
            if (NpcHew.Area(_a, out area) && Utils.DistanceXZ(pos, area) <= 55f) return false; // a sent-off hew is not lost
            area = _a.Zdo != null ? NpcLocker.Vec(_a.Zdo, NpcWorker.KPost, Vector3.zero) : Vector3.zero;
            return area == Vector3.zero || Utils.DistanceXZ(pos, area) > 30f;
        }

        // ---- the planner's routine slot (NpcMind.Put(Layer.Routine, plan)) --------------

        // Which part of the day it is and what the NPC does about it; the plan is replaced when
        // that changes, when the bed changes, when home moves, or when there is no routine plan.
        // Then work, meals, requests, chatter and whims.
        internal void Tick()
        {
            if (_mind == null || !Is(_a) || EnvMan.instance == null) return;
            // The in-game hour shifted back by this NPC's Shift and wrapped into 0..24. Example: a
            // day fraction of 0.25 is 6.0 h, and with a shift of 1 it gives h = 5, so the NPC is
            // still in its night.
            float h = Mathf.Repeat(EnvMan.instance.GetDayFraction() * 24f - Shift(_a), 24f);
            // his chronotype moves his day around (NpcBackstory)
            float bed = Bedtime(_a);
            // Day runs from 6 to 18, evening from 18 up to bedtime (22, or 23 for "без_вогню"),
            // and night covers the rest, wrapping past midnight down to 6. The hours are already
            // shifted, so a shift moves every boundary.
            var part = h >= 6f && h < 18f ? Part.Day : h >= 18f && h < bed ? Part.Evening : Part.Night;

            var bedZ = Bed;
            // A bed counts only when its ZDO is known and its object is not marked absent.
            // Otherwise the NPC would be planned to sleep in a bed that is not there.
            bool hasBed = !bedZ.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(bedZ) != null && !BedAbsent(bedZ);
            // The bed is re-signed on every tick. SignBed writes only when the holder, name or sex
            // differ, so an unchanged bed costs a few reads.
            if (hasBed) SignBed(ZDOMan.instance.GetZDO(bedZ));

            var home = Home;
            // Home has to move more than 2 m (the squared distance is over 4) to count as moved.
            // _homeSeen starts at float.MaxValue, so the first tick always replans.
            bool moved = (_homeSeen - home).sqrMagnitude > 4f;
            // The routine is replaced only on a change of part of the day, of having a bed, or of
            // home, or when the routine slot is empty. Every other tick leaves the plan running.
            if (part != _part || hasBed != _hadBed || moved || _mind.Of(NpcMind.Layer.Routine) == null)
            {
                _homeSeen = home;
                // a new part of the day puts the next whim off by a minute or two
                if (part != _part) _nextWhim = Time.time + Random.Range(60f, 120f);
                _part = part;
                _hadBed = hasBed;
                long pt0 = NpcPerf.Now();
                _mind.Put(NpcMind.Layer.Routine, PlanFor(part, hasBed ? bedZ : ZDOID.None), "day");
                NpcPerf.Add(PerfPlan, pt0);
            }

            // Too far from home with no order or scene leading: he walks back.
            if (Time.time >= _nextFar)
            {
                // The next check is set before the test so that, whatever the outcome, the away
                // check and any travel order come at most once every 10 s.
                _nextFar = Time.time + 10f; // without it the over-100 m band rechecked every frame
                // Only when no order and no scene is leading. Otherwise the walk home would cut
                // across a trip or a scene already under way.
                if (Away(home) && _mind.Of(NpcMind.Layer.Order) == null && _mind.Of(NpcMind.Layer.Scene) == null)
                {
                    Npcs.Log(_a.Id + ": far from its base (" + Mathf.RoundToInt(Utils.DistanceXZ(transform.position, home))
                        + " m) — goes home");
                    _a.Order("travel " + Npcs.V(home) + " back");
                }
            }

            // who works after sunset is said in ONE place (NpcNature.WorksLate)
            var worker = _worker != null ? _worker : (_worker = GetComponent<NpcWorker>());
            // Work happens in the day, at any hour for AllDay jobs, and in the evening for Evening
            // jobs or NPCs that NpcNature.WorksLate allows. It never happens at night unless the
            // job is AllDay, and a starving worker never works.
            bool working = worker != null && worker.Works
                && (part == Part.Day || worker.Job.AllDay
                    || (worker.Job.Evening || NpcNature.WorksLate(_a)) && part == Part.Evening)
                && !NpcHunger.IsStarving(_a); // a starving worker stops working
            var jp = _mind.Of(NpcMind.Layer.Job);
            // The job layer is put or cleared only when it disagrees with "working", so an
            // existing work plan is not restarted on every tick.
            if (working && jp == null)
                _mind.Put(NpcMind.Layer.Job, new NpcMind.Plan { Kind = NpcMind.Task.Work }, "work");
            else if (!working && jp != null)
                _mind.Put(NpcMind.Layer.Job, null, "work");

            // a hungry NPC goes to eat, unless it is asleep in its bed
            if (part != Part.Night || !hasBed)
            {
                if (Time.time >= _nextMeal && NpcHunger.IsHungry(_a) && _mind.WhimFree("meal"))
                {
                    // A hungry check waits 90 s between tries. While the base is not ready it
                    // retries after 5 s instead.
                    _nextMeal = Time.time + 90f;
                    if (!Base.Ready) _nextMeal = Time.time + 5f;
                    else if (Pantry()) _mind.TakeWhim(NpcMeals.Plan(), 300f, "meal", false);
                    else
                    {
                        NpcChatter.MutterOnce(_a, "nofood");
                        if (Time.time >= _nextWhyLog)
                        {
                            // The "nothing to eat" log is limited to once every 120 s. That limit
                            // is shared with the supper log through _nextWhyLog.
                            _nextWhyLog = Time.time + 120f;
                            Npcs.Log(_a.Id + ": hungry (" + Mathf.RoundToInt(NpcHunger.Full(_a)) + ") — nothing to eat: " + NpcMeals.Why(Base));
                        }
                    }
                }
            }

            long pa = NpcPerf.Now();
            NpcRequests.Tick(_a);
            NpcPerf.Add(PerfAsk, pa);

            if (Time.time >= _nextChat)
            {
                // Chatter runs every 6 to 12 s, chosen at random each time.
                _nextChat = Time.time + Random.Range(6f, 12f);
                long pc = NpcPerf.Now();
                NpcChatter.Tick(this);
                NpcPerf.Add(PerfChat, pc);
            }

            // Whims come only by day and only when the whim layer is empty. The gap between them
            // is 60 to 160 s scaled by the persona's WhimEvery, so a WhimEvery of 2 gives 120 to
            // 320 s.
            if (part == Part.Day && Time.time >= _nextWhim && _mind.Of(NpcMind.Layer.Whim) == null)
            {
                _nextWhim = Time.time + Random.Range(60f, 160f) * NpcPersona.Of(_a).WhimEvery;
                long pw = NpcPerf.Now();
                NpcWhims.Maybe(this);
                NpcPerf.Add(PerfWhim, pw);
            }
        }

        // the bed's object is there but marked absent (LocState.Absent)
        private static bool BedAbsent(ZDOID bed)
        {
            var o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(bed) : null;
            return o != null && LocState.Absent(o.GetComponent<ZNetView>());
        }

        // ---- the day's own time (NpcBackstory) -----------------------------------------

        // how many hours his day is shifted by: his chronotype, one more for a stargazer
        private static float Shift(NpcActor a)
        {
            return NpcPersona.Of(a).Chrono + (NpcBackstory.Fact(a, "зорі") ? 1f : 0f);
        }

        private static float Bedtime(NpcActor a)
        {
            return NpcBackstory.Fact(a, "без_вогню") ? 23f : 22f;
        }

        // at what hour he wakes and when he lies down, with his shift added
        internal static void DayOf(NpcActor a, out float up, out float bed)
        {
            float sh = Shift(a);
            // Example: with a chronotype of 1 and "зорі" (one more), the shift is 2, so the NPC
            // wakes at 8 and goes to bed at 24, or 25 with "без_вогню".
            up = 6f + sh;
            bed = Bedtime(a) + sh;
        }

        // The Heart a resident lives by, if it is loaded. null if there is none.
        internal static NpcHeart HeartOf(NpcActor a)
        {
            var host = a != null && a.Zdo != null ? NpcKit.Find(NpcKit.GetRef(a.Zdo, KHeart)) : null;
            return host != null ? host.GetComponent<NpcHeart>() : null;
        }

        // whether the base has food for him, timed
        private bool Pantry()
        {
            long t0 = NpcPerf.Now();
            bool has = NpcMeals.Pantry(Base, transform.position) != null;
            NpcPerf.Add(PerfPantry, t0);
            return has;
        }

        static readonly List<NpcMenu.Button> HomeRing = new List<NpcMenu.Button>
        {
            new NpcMenu.Button
            {
                Order = 0,
                Title = Lang.K("Дошка оселі"),
                Icon = "n-inbox",
                AnyTime = true,
                Desc = a => Lang.T("Як живе ця оселя: що треба зробити, хто з ким, твої справи."),
                Not = a => HeartOf(a) == null ? Lang.T("Серце оселі далеко: дошку видно лише поруч із ним.") : null,
                Do = (a, p) => { NpcBoard.Show(HeartOf(a), 0); return null; },
            },
            new NpcMenu.Button
            {
                Order = 1,
                Title = Lang.K("Ліжко"),
                Icon = "n-bed",
                Place = Lang.K("на ліжко"),
                Where = a => NpcKit.WhereIs(NpcLocker.Ref(a.Zdo, KBed)),
                Desc = a => a.Form(Lang.T("Його|Її ліжко: тут спить уночі.")),
                Now = a => NpcLocker.HasRef(a.Zdo, KBed),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "bed", at, ""),
            },
            new NpcMenu.Button
            {
                Order = 2,
                Title = Lang.K("Зняти ліжко"),
                Icon = "n-unsettle",
                Desc = a => a.Form(Lang.T("Ліжко більше не його|її: спатиме де доведеться, поки не даси інше.")),
                Not = a => NpcLocker.HasRef(a.Zdo, KBed)
                    ? (NpcLevers.IsProtected(a) ? a.Form(Lang.T("Його|Її тримає сюжет: зараз не зняти.")) : null)
                    : a.Form(Lang.T("У нього|неї й так нема ліжка.")),
                Do = (a, p) => NpcMenu.OnOwner(a, "unbed", p.transform.position, ""),
            },
            new NpcMenu.Button
            {
                Order = 3,
                Title = Lang.K("Своє місце"),
                Icon = "n-post",
                Shown = a => { Vector3 spot; return NpcPlaces.Favourite(a, out spot); },
                Where = a => { Vector3 spot; return NpcPlaces.Favourite(a, out spot) ? spot : (Vector3?)null; },
                Desc = a => Lang.T("Де любить бувати у вільний час. Покаже на екрані й на мапі."),
                Do = (a, p) => { Vector3 spot; if (NpcPlaces.Favourite(a, out spot)) NpcMenu.ShowPlace(spot, null, a.Form(Lang.F("Місце, де любить бувати {0}", a.Name))); return null; },
            },
            new NpcMenu.Button
            {
                Order = 4,
                Title = Lang.K("Переселити"),
                Icon = "n-house",
                Not = a => SettleNot(a),
                Desc = a => Lang.T("До іншої оселі: сам дійде. Там ліжко й робота будуть нові."),
                Do = (a, p) => { AskMove(a); return null; },
            },
            new NpcMenu.Button
            {
                Order = 5,
                Title = Lang.K("Виселити"),
                Icon = "n-unsettle",
                Where = a => NpcRules.Home(a),
                Desc = a => Lang.T("Більше ніде не живе: ні дому, ні ліжка, ні розпорядку, ні роботи."),
                Not = a => SettleNot(a),
                Confirm = Lang.K("Він|Вона втратить дім, ліжко, розпорядок і роботу. Натисни ще раз, щоб виселити."),
                Do = (a, p) => NpcMenu.OnOwner(a, "unsettle", p.transform.position, ""),
            },
        };

        // the part of the day the routine was last planned for
        internal NpcResident.Part PartNow { get { return _part; } }

        // the routine plan for a part of the day: sleep in the own bed at night, supper in
        // the evening when hungry and there is food, otherwise idle where he stands.
        private NpcMind.Plan PlanFor(Part part, ZDOID bed)
        {
            var home = Home; // at home now (NpcRules.Home — the one rule everyone shares)
            // Sleep is planned only at night with a bed. Without a bed, the night falls through to
            // the idle plan.
            if (part == Part.Night && !bed.IsNone()) return new NpcMind.Plan { Kind = NpcMind.Task.Sleep, Who = bed };
            if (part == Part.Evening && Supper()) return NpcMeals.Plan();
            // Idle is planned at the position the NPC has when the plan is made, not at home.
            return new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = transform.position };
        }

        // peckish or worse, and a home with food in it: have it now, in the evening, like a person
        private bool Supper()
        {
            float h = NpcHunger.Full(_a);
            var island = _a.Hunger;
            // full enough, or fed within the last ten minutes and not yet peckish
            if (h >= 80f || (island != null
                && Time.time - island.LastMeal < 600f && h >= 40f))
                return false;
            // With no base ready there is no supper and no complaint; the next replan will try
            // again.
            if (!Base.Ready) return false; // no base ready yet
            if (NpcMeals.Pantry(Base, transform.position) != null) return true;
            NpcChatter.MutterOnce(_a, "nofood");
            if (Time.time >= _nextWhyLog)
            {
                _nextWhyLog = Time.time + 120f;
                Npcs.Log(_a.Id + ": no supper (" + Mathf.RoundToInt(h) + ") — " + NpcMeals.Why(Base));
            }
            return false;
        }

        // A one-liner for the mark's block (NpcMark.Status).
        internal string Describe()
        {
            if (!Is(_a)) return "ніде не живе";
            return "мешканець (" + (_part == Part.Day ? "день" : _part == Part.Evening ? "вечір" : _part == Part.Night ? "ніч" : "—")
                + ", " + (Bed.IsNone() ? "без ліжка" : "має ліжко") + ", " + NpcHunger.Word(_a) + " " + Mathf.RoundToInt(NpcHunger.Full(_a)) + "); " + Base.Describe();
        }

        // ---- performance counters ------------------------------------------------------
        static readonly int PerfPantry = NpcPerf.Id("resident: pantry (де поїсти)");
        static readonly int PerfChat = NpcPerf.Id("resident: chatter (розмови)");
        static readonly int PerfWhim = NpcPerf.Id("resident: whims (примхи)");
        static readonly int PerfAsk = NpcPerf.Id("resident: requests (прохання)");
        static readonly int PerfPlan = NpcPerf.Id("resident: plan (розпорядок)");

        internal enum Part
        {
            None,
            Day,
            Evening,
            Night,
        }
    }
}
