/*
 * Keeps a settlement Heart's name, dining-table link and treasury on the piece's networked ZDO,
 * and works out who lives by which Heart from the census of resident people's ZDOs. Loaded Hearts
 * register themselves in a static list that Near and DiningOf search by ground distance. For the
 * full list, a client's Ask queues its callback and sends an empty routed request. The server
 * builds the list with All and writes it into a package, and the reply handler reads it back in
 * the same order for every queued callback. Prepare must shape the prefab before Awake looks up
 * the chest and lamp.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The Heart of a settlement (a piece built with the hammer): up to ten people live by it. It
    /// has a name, a treasury chest the wages are paid from, a dining table, and a lamp the story
    /// lights. Who lives where far away only the server knows: Ask gets the list of all Hearts.
    /// E opens its board, Shift+E asks its name.
    /// </summary>
    internal sealed class NpcHeart : MonoBehaviour, TextReceiver, Hoverable, Interactable
    {
        /// <summary>
        /// One Heart as sent between server and client: its id, world position, name and the
        /// residents counted for it. The RPC handlers write and read these fields in this order.
        /// </summary>
        internal sealed class Entry { public ZDOID Id = ZDOID.None; public Vector3 Pos; public string Name = ""; public List<NpcHeart.Folk> Folk = new List<NpcHeart.Folk>(); }
        /// <summary>
        /// A resident known only from its ZDO: the id, the settler name or the npc id string when
        /// that name is empty, and its job.
        /// </summary>
        internal sealed class Folk { public string Name = "", Job = ""; public ZDOID Id = ZDOID.None; }

        /// <summary>
        /// Every Heart whose object is loaded here. Awake fills it and OnDestroy empties it, so it
        /// never holds far-off Hearts.
        /// </summary>
        internal static readonly List<NpcHeart> Loaded = new List<NpcHeart>();
        /// <summary>
        /// Set from outside. While it is null the lamp stays lit; otherwise the lamp follows its
        /// answer, except during a flare.
        /// </summary>
        internal static Func<bool> LampLit;
        /// <summary>
        /// Keys into the Heart's ZDO (name, dining table) and into the local player's custom data
        /// (the Hearts seen).
        /// </summary>
        const string KName = "RavenWatch_heartName", KDining = "RavenWatch_heartDining", KKnown = "RavenWatch_heartsKnown";
        const string RpcAsk = "RavenWatch_HeartAsk", RpcList = "RavenWatch_HeartList";
        /// <summary>
        /// Callbacks from Ask waiting for the server's reply. One reply answers all of them, and
        /// then the list is cleared.
        /// </summary>
        static readonly List<Action<List<Entry>>> Waiting = new List<Action<List<Entry>>>();
        /// <summary>
        /// Next Time.time at which ServerTick may run again; shared by all Hearts.
        /// </summary>
        static float _nextTick;

        ZNetView _nv;
        Light _lamp;
        float _flareUntil;

        internal Container Box { get; private set; }
        /// <summary>
        /// Null while the net view is missing or invalid. Every property built on it then falls
        /// back to an empty or none value.
        /// </summary>
        internal ZDO Zdo => _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
        internal ZDOID Id => Zdo != null ? Zdo.m_uid : ZDOID.None;
        internal string Name => Zdo != null ? Zdo.GetString(KName, "") : "";
        internal string Title => Name.Length > 0 ? Name : Lang.T("Серце оселі");
        /// <summary>
        /// Coins in the treasury chest; 0 without a chest.
        /// </summary>
        internal int Coins => Box != null ? Box.GetInventory().CountItems("$item_coins") : 0;
        internal ZDOID DiningId => Zdo != null ? Zdo.GetZDOID(KDining) : ZDOID.None;
        /// <summary>
        /// Resolves the stored table id to a loaded object. It is null when no table is set, or
        /// when the table is not loaded or is gone.
        /// </summary>
        internal Transform Dining { get { GameObject t = NpcKit.Find(DiningId); return t != null ? t.transform : null; } }

        /// <summary>The prefab gets its treasury chest and its lamp.</summary>
        internal static void Prepare(GameObject root, Transform look, ZNetScene scene)
        {
            // The chest is a child object whose root override is set to the Heart's ZNetView; it
            // has a 4 by 2 public inventory.
            var chest = new GameObject("Box");
            chest.transform.SetParent(root.transform, false);
            Container box = chest.AddComponent<Container>();
            box.m_rootObjectOverride = root.GetComponent<ZNetView>();
            box.m_name = "Скарбничка";
            box.m_width = 4;
            box.m_height = 2;
            box.m_privacy = Container.PrivacySetting.Public;
            // Borrows the background and the open and close effects of the wood chest prefab when
            // the scene has it; otherwise the defaults stay.
            Container like = scene.GetPrefab("piece_chest_wood") != null ? scene.GetPrefab("piece_chest_wood").GetComponent<Container>() : null;
            if (like != null) { box.m_bkg = like.m_bkg; box.m_openEffects = like.m_openEffects; box.m_closeEffects = like.m_closeEffects; }
            var lamp = new GameObject("Lamp");
            // The lamp hangs 1.6 m above the look transform when one is given, else above the
            // root. It starts switched off and Update turns it on.
            lamp.transform.SetParent(look != null ? look : root.transform, false);
            lamp.transform.localPosition = Vector3.up * 1.6f;
            Light l = lamp.AddComponent<Light>();
            l.type = LightType.Point; l.range = 6f; l.color = new Color(1f, 0.75f, 0.4f); l.enabled = false;
        }

        void Awake()
        {
            _nv = GetComponent<ZNetView>();
            // Includes inactive children, so the chest and lamp that Prepare created are found
            // even when disabled.
            Box = GetComponentInChildren<Container>(true);
            _lamp = GetComponentInChildren<Light>(true);
            Loaded.Add(this);
        }

        void OnDestroy() { Loaded.Remove(this); }

        void Update()
        {
            // Lit while flaring, when no LampLit is set, or when LampLit returns true.
            if (_lamp != null) _lamp.enabled = Time.time < _flareUntil || LampLit == null || LampLit();
            // During a flare the intensity pulses between 1 and 3 (1 + 2·|sin(7t)|); afterwards it
            // returns to 1.
            if (_lamp != null && Time.time < _flareUntil) _lamp.intensity = 1f + 2f * Mathf.Abs(Mathf.Sin(Time.time * 7f));
            else if (_lamp != null) _lamp.intensity = 1f;
        }

        /// <summary>The lamp flares up for a moment.</summary>
        internal void Flare(float seconds) { _flareUntil = Time.time + seconds; }

        /// <summary>The player has seen this Heart (the board was opened at it).</summary>
        internal void Know()
        {
            // Does nothing without a local player or a valid id.
            Player p = Player.m_localPlayer;
            if (p == null || Id.IsNone()) return;
            p.m_customData.TryGetValue(KKnown, out string all);
            string me = NpcKit.Ref(Id);
            // Seen Hearts are kept as one string with each reference framed by bars, so one
            // reference cannot match inside another. For example, with "|a|" stored and me = b,
            // the string becomes "|a|b|". An already listed Heart is not added twice.
            if (!(all ?? "").Contains("|" + me + "|")) p.m_customData[KKnown] = (string.IsNullOrEmpty(all) ? "|" : all) + me + "|";
        }

        /// <summary>
        /// Removes at most want coins from the treasury and returns how many were taken. Asking for
        /// 50 with 30 in the chest takes and returns 30; a missing chest or want ≤ 0 gives 0.
        /// </summary>
        internal int TakeCoins(int want)
        {
            if (Box == null || want <= 0) return 0;
            int got = Mathf.Min(want, Coins);
            if (got > 0) Box.GetInventory().RemoveItem("$item_coins", got);
            return got;
        }

        /// <summary>0 no dining table chosen, 1 chosen and standing, 2 chosen but gone.</summary>
        internal int DiningState() => DiningId.IsNone() ? 0 : Dining != null ? 1 : 2;

        /// <summary>The table of its base nearest the Heart becomes the dining table.</summary>
        internal void PickDining()
        {
            // Only tables of the base at the Heart's position count. Null entries get infinite
            // distance and so are never picked.
            List<Transform> tables = NpcBase.For(transform.position).Tables;
            Transform best = null;
            float bd = float.MaxValue;
            if (tables != null) foreach (Transform t in tables) { float d = t != null ? Utils.DistanceXZ(t.position, transform.position) : float.MaxValue; if (d < bd) { bd = d; best = t; } }
            // Without a table it only shows a message, and any earlier choice is left as it was.
            if (best == null) { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Lang.T("На базі нема столу.")); return; }
            // Ownership is claimed before writing, as in SetText and ClearDining, so the ZDO is
            // written by its owner.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            Zdo.Set(KDining, NpcKit.IdOf(best));
        }

        /// <summary>
        /// Stores ZDOID.None, which DiningState then reports as 0.
        /// </summary>
        internal void ClearDining() { if (Zdo != null) { if (!_nv.IsOwner()) _nv.ClaimOwnership(); Zdo.Set(KDining, ZDOID.None); } }

        public string GetHoverName() => Title;
        /// <summary>
        /// The hint pairs Use with the board and AltPlace plus Use with the name, matching the alt
        /// branch in Interact.
        /// </summary>
        public string GetHoverText() => Lang.Game(Title + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Дошка оселі")
            + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Lang.T("Назва оселі"));

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local player counts; a held key or any other character is
            // refused with false.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            if (alt) AskName();
            else NpcBoard.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Opens the text input with this Heart as receiver and a limit of 32 characters; the
        /// answer comes back through SetText.
        /// </summary>
        internal void AskName() { TextInput.instance?.RequestText(this, Lang.T("Назва оселі"), 32); }
        public string GetText() => Name;
        public void SetText(string text)
        {
            if (Zdo == null) return;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            // Stored trimmed, and null becomes empty, which makes Title fall back to the default
            // name.
            Zdo.Set(KName, (text ?? "").Trim());
        }

        /// <summary>What people say of the land about: a person in trouble near, if any.</summary>
        internal string RumourLine()
        {
            // Returns null when NpcRescue has nothing near this Heart, so callers must handle a
            // missing line.
            NpcRescue.Short s = NpcRescue.BoardShort(Zdo, transform.position);
            return s != null ? Lang.F("Кажуть, {0}", s.Text) : null;
        }

        // ---- who lives where -----------------------------------------------------------------

        static List<ZDO> People() => NpcCensus.Of("RavenWatch_npc_human");

        /// <summary>
        /// Finds the nearest loaded Heart within r on the ground plane. Because the test is &lt;=,
        /// ties keep the later one in Loaded. Returns null if no Heart is that close.
        /// </summary>
        internal static NpcHeart Near(Vector3 at, float r)
        {
            NpcHeart best = null;
            float bd = r;
            foreach (NpcHeart h in Loaded) { float d = h != null ? Utils.DistanceXZ(h.transform.position, at) : float.MaxValue; if (d <= bd) { bd = d; best = h; } }
            return best;
        }

        /// <summary>
        /// Only counts people loaded here. A none id returns an empty list rather than matching
        /// people whose heart reference is none.
        /// </summary>
        internal static List<NpcActor> Residents(ZDOID heart)
        {
            var r = new List<NpcActor>();
            if (heart.IsNone()) return r;
            foreach (NpcActor a in NpcActor.Live) if (a != null && a.Zdo != null && NpcResident.Is(a) && NpcKit.GetRef(a.Zdo, NpcResident.KHeart) == heart) r.Add(a);
            return r;
        }

        /// <summary>
        /// Counts from the census of all person ZDOs, loaded or not, that are flagged resident and
        /// tied to this heart. The except argument leaves out one person's ZDO.
        /// </summary>
        internal static int HowMany(ZDOID heart, NpcActor except = null)
        {
            int n = 0;
            foreach (ZDO z in People()) if (z != null && z.GetBool(NpcResident.KResident, false) && NpcKit.GetRef(z, NpcResident.KHeart) == heart && (except == null || except.Zdo != z)) n++;
            return n;
        }

        /// <summary>Those of a Heart who are not among the ones here (far off, not loaded).</summary>
        internal static List<Folk> FarOf(ZDOID heart, List<NpcActor> here)
        {
            var far = new List<Folk>();
            foreach (ZDO z in People())
            {
                // Skips non-residents, people of another Heart, and anyone whose ZDO belongs to an
                // actor in here. With here null nobody is skipped, so All gets every resident.
                if (z == null || !z.GetBool(NpcResident.KResident, false) || NpcKit.GetRef(z, NpcResident.KHeart) != heart || here != null && here.Exists(a => a != null && a.Zdo == z)) continue;
                string name = z.GetString(NpcSettlers.KName, "");
                // Falls back to the npc id string when the settler name is empty.
                far.Add(new Folk { Id = z.m_uid, Name = name.Length > 0 ? name : z.GetString(Npcs.KId, ""), Job = z.GetString(NpcWorker.KJob, "") });
            }
            return far;
        }

        internal static Transform DiningOf(NpcBase b)
        {
            // Looks for a Heart within 3 m of the base centre; null if the base is null or no
            // Heart stands there.
            NpcHeart h = b != null ? Near(b.Centre, 3f) : null;
            return h != null ? h.Dining : null;
        }

        /// <summary>
        /// Built from the census of every Heart prefab in Perches.Hearts, so unloaded Hearts are
        /// included, each with all its residents as Folk.
        /// </summary>
        static List<Entry> All()
        {
            var list = new List<Entry>();
            foreach (Perches.Def d in Perches.Hearts)
                foreach (ZDO z in NpcCensus.Of(d.Prefab))
                    if (z != null) list.Add(new Entry { Id = z.m_uid, Pos = z.GetPosition(), Name = z.GetString(KName, ""), Folk = FarOf(z.m_uid, null) });
            return list;
        }

        /// <summary>
        /// Builds the full list only to test for at least one Heart.
        /// </summary>
        internal static bool AnyInWorld() => All().Count > 0;

        /// <summary>
        /// Both handlers are registered on every peer. The ask handler answers whoever sent the
        /// request; the list handler passes the result to the waiting callbacks.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, (sender, pkg) =>
            {
                var back = new ZPackage();
                List<Entry> all = All();
                // Layout: count, then for each Heart its id, position, name and folk count, then
                // for each folk its id, name and job. The RpcList reader must keep exactly this
                // order.
                back.Write(all.Count);
                foreach (Entry e in all)
                {
                    back.Write(e.Id); back.Write(e.Pos); back.Write(e.Name); back.Write(e.Folk.Count);
                    foreach (Folk f in e.Folk) { back.Write(f.Id); back.Write(f.Name); back.Write(f.Job); }
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, back);
            });
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, (sender, pkg) =>
            {
                var list = new List<Entry>();
                // Each count is read first and the loop counts down, so a zero count reads nothing
                // more.
                for (int i = pkg.ReadInt(); i > 0; i--)
                {
                    var e = new Entry { Id = pkg.ReadZDOID(), Pos = pkg.ReadVector3(), Name = pkg.ReadString() };
                    for (int k = pkg.ReadInt(); k > 0; k--) e.Folk.Add(new Folk { Id = pkg.ReadZDOID(), Name = pkg.ReadString(), Job = pkg.ReadString() });
                    list.Add(e);
                }
                // Iterates a copy so that callbacks adding to Waiting do not disturb the loop; one
                // reply answers every pending Ask.
                foreach (Action<List<Entry>> w in Waiting.ToArray()) w(list);
                Waiting.Clear();
            });
        }

        /// <summary>The list of every Heart in the world, from the server (at once when this is it).</summary>
        internal static void Ask(Action<List<Entry>> then)
        {
            // Answers directly when there is no network, when this peer is the server, or when
            // routed RPC is not set up. The callback then runs before Ask returns.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) { then(All()); return; }
            // The callback waits for the next RpcList reply and is called only when one arrives.
            Waiting.Add(then);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcAsk, new ZPackage());
        }

        /// <summary>On the server: the census of Hearts kept warm, so answers come at once.</summary>
        internal static void ServerTick()
        {
            // Runs only on the server, and at most once every 30 seconds.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _nextTick) return;
            _nextTick = Time.time + 30f;
            // The returned lists are not used; only the calls matter here.
            foreach (Perches.Def d in Perches.Hearts) NpcCensus.Of(d.Prefab);
        }
    }
}
