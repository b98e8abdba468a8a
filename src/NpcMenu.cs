/*
 * Runs the radial order menu for a hired dwarf and the on-screen marks and place-picking that go
 * with it. Key opens the menu on the dwarf under the aim, and Fill turns the sorted Button data
 * into drawn Items. Update reads the key and the right click, OnGUI reads the mouse and draws, and
 * both go through Do, which opens a sub-ring, asks first, runs the button or starts a place pick.
 * Deeds run where the dwarf is owned: OnOwner sends them there and RunDeed answers back by RPC.
 * One hidden object holds the state, and it is switched off whenever no menu, pick or point is
 * left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace WeldaVex
{
// The key a hired dwarf answers to. Held over him, it opens a ring of what
// he can be told to do, each with what it does written beside it. Move the
// mouse toward the thing, let go of the key, and what lies under the mouse
// is what is done; a click does the same, a right click goes back a ring or
// closes the menu.
internal sealed class NpcMenu : MonoBehaviour
{
	/// <summary>
	/// Holding the key at least this long and letting go picks what is under the mouse; a shorter
	/// tap leaves the menu open for the mouse.
	/// </summary>
	private const float HoldSeconds = 0.3f;
	private const float PickSeconds = 30f;
	/// <summary>
	/// Radius of the middle disc, before scale: the mouse within it is the middle (hover -2).
	/// </summary>
	private const float DiscR = 78f;
	/// <summary>
	/// Smallest radius of the ring of buttons; OnGUI widens it when there are many buttons.
	/// </summary>
	private const float RingR = 140f;
	private const float Btn = 68f;
	/// <summary>
	/// How far the backing disc reaches past the ring, also used to set the description plate clear
	/// of it.
	/// </summary>
	private const float PlateOut = 66f;
	private const string RpcSaid = "RavenWatch_NpcMenuSaid";
	private const float ConfirmSeconds = 5f;
	private const float PointSeconds = 30f;
	private const float PointNear = 3f;  // how close counts as there
	/// <summary>
	/// Task lines shown over the name: with more tasks, the first is kept and a count line follows
	/// it.
	/// </summary>
	private const int TaskLines = 2;
	private const float StatCol = 38f;
	private const float StatGap = 10f;
	private const float StatRow = 15f;
	private const float StatRowGap = 2f;
	private const float StatIcon = 13f;
	private const float StatIconGap = 4f;

	/// <summary>
	/// The one menu object, made lazily by MakeInst and kept across scenes.
	/// </summary>
	private static NpcMenu _inst;
	/// <summary>
	/// Set on Close when a mouse button is still down, so that Shields keeps claiming that click
	/// until it is let go.
	/// </summary>
	private static bool _clickHeld;
	/// <summary>
	/// Set only while RunDeed runs a deed for another player; By reads it.
	/// </summary>
	private static Player _by;
	/// <summary>
	/// The RPC instance the answer handler was registered on, so each new instance gets it once.
	/// </summary>
	private static ZRoutedRpc _rpcOn;
	private static List<Button> _all;
	private static List<Button> _orderRing;

	private bool _open;
	private NpcActor _npc;
	private KeyCode _key;
	/// <summary>
	/// Seconds the opening key has been held; it is measured with unscaled time, so pausing does
	/// not stop it.
	/// </summary>
	private float _held;
	/// <summary>
	/// True when at the top ring, the dwarf is not down and he has an order that can be let go; the
	/// middle then frees him.
	/// </summary>
	private bool _release;
	/// <summary>
	/// A button with Confirm that was picked once and waits to be picked again, for _askedOf until
	/// _askedUntil.
	/// </summary>
	private Button _asked;
	private NpcActor _askedOf;
	private float _askedUntil;
	/// <summary>
	/// The dwarf a place pick is for; with _pickAny the pick runs without one.
	/// </summary>
	private static NpcActor _pickFor;
	private static Button _pickButton;
	private static float _pickUntil;
	private static bool _pickAny;
	private static float _pointUntil;
	/// <summary>
	/// A right click that cancelled a pick, held back from being a block until let go.
	/// </summary>
	private static bool _cancelHeld;
	/// <summary>
	/// Time of the next hold sent to the dwarf while the menu is open.
	/// </summary>
	private float _nextHold;

	private static GUIStyle _title;
	private static GUIStyle _small;
	private static GUIStyle _num;
	private static Texture2D _disc;
	private static Texture2D _soft;
	private static Texture2D _ring;

	// Whatever this menu can do, as data rather than one hard-wired method.
	internal sealed class Button
	{
		/// <summary>
		/// Sort key: All and OrderRing lay the ring out clockwise from the top in this order.
		/// </summary>
		public int Order;
		public string Title;                // the letters written on it
		public string Icon;                 // its picture
		/// <summary>
		/// When set, used instead of Title, which is otherwise run through Lang.T.
		/// </summary>
		public Func<NpcActor, string> TitleNow;
		                                    // instead of Title, by the state he is in
		public Func<NpcActor, string> IconNow;
		                                    // instead of Icon, by the state he is in
		public Func<NpcActor, List<Button>> Sub;
		                                    // what ring this one opens, if it opens one
		public Func<NpcActor, string> Desc; // what it does
		/// <summary>
		/// Gives the button the green frame and the halo.
		/// </summary>
		public Func<NpcActor, bool> Now;    // is this the one he is doing now
		/// <summary>
		/// A non-null answer greys the button, and picking it only shows this reason.
		/// </summary>
		public Func<NpcActor, string> Not;  // if not possible, why not
		/// <summary>
		/// Run through Lang.T and the dwarf's Form and shown as the description while the first
		/// pick waits.
		/// </summary>
		public string Confirm;              // asked first, and picked again to do it
		/// <summary>
		/// When false, the top ring keeps an empty grey slot for it; a sub-ring leaves it out.
		/// </summary>
		public Func<NpcActor, bool> Shown;  // shown only when it is true
		/// <summary>
		/// Drawn as a mark only while the button is under the mouse.
		/// </summary>
		public Func<NpcActor, Vector3?> Where;
		                                    // a place it points at
		public Func<NpcActor, Player, string> Do;   // it is done
		/// <summary>
		/// Only for a button with Do: after it runs the ring is filled again and stays up.
		/// </summary>
		public bool Stay;                   // the others close the menu; this
		                                    // one holds it open
		public bool AnyTime;                // can be given while he is down
		/// <summary>
		/// Name of the place asked for; with no Sub the menu closes and the next press of the key
		/// gives AtPlace the aimed point.
		/// </summary>
		public string Place;                // it needs a place: this is picked next
		public Func<NpcActor, Vector3, string> AtPlace;  // the point
	}

	/// <summary>
	/// A deed run where the dwarf is owned, with a world point and the rest of its words; what it
	/// returns is shown to whoever asked.
	/// </summary>
	internal delegate string Deed(NpcActor a, Vector3 at, string arg);

	private struct Stat
	{
		public string Icon;                 // its picture
		public string Val;                  // the number
		public Color Col;                   // red when there is something wrong
	}

	/// <summary>
	/// A place marked on screen and on the minimap; with On set it moves with that transform.
	/// </summary>
	internal sealed class Point
	{
		public Vector3 At;
		public Transform On;
		public Minimap.PinData Pin;
		public string What = "";
	}

	// A laid-out piece of text and the size it came to: the two are remembered
	// while nothing has changed, so that measuring happens only when the words,
	// the scale or the width do.
	private sealed class Fitted
	{
		/// <summary>
		/// The text asked for, before any words were cut; Fit compares it with the next request.
		/// </summary>
		public string Source;               // what the text was when laid out
		public string Text;
		public float Scale;
		public float Wide;
		public float Size;
		/// <summary>
		/// Wrapped lines the fitted text takes, from 1 up to the lines allowed.
		/// </summary>
		public int Lines;
	}

	private sealed class Item
	{
		/// <summary>
		/// The button this item was made from; Do reads Sub, Confirm, Stay, Place and Do from it.
		/// </summary>
		internal Button B;
		internal List<Button> Ring;    // what a Sub opens
		internal string Title;
		internal string Desc;
		internal string Icon;
		internal bool Now;             // the one he is doing
		/// <summary>
		/// With Off set, Desc holds the reason and picking the item only says it.
		/// </summary>
		internal bool Off;             // not possible, the reason is the Desc
		/// <summary>
		/// A slot for a hidden top-ring button: it is drawn faint and hover, click and key pass
		/// over it.
		/// </summary>
		internal bool Empty;           // what is shown but cannot be picked
		internal bool Asks;            // waiting to be picked again
		internal Vector3? Where;       // somewhere it points, while it is the one turned
		/// <summary>
		/// Kept on the item so each button's label is measured only when its title changes.
		/// </summary>
		internal Fitted Label;
	}

	/// <summary>
	/// The slot under the mouse: 0 and up is an item, -1 is nothing, and -2 is the middle disc.
	/// </summary>
	private int _hover = -1;
	private readonly List<Item> _items = new List<Item>();
	/// <summary>
	/// The stack of buttons whose rings were opened; the last one is the ring shown, and with none
	/// the top ring is shown.
	/// </summary>
	private readonly List<Button> _subs = new List<Button>();
	private readonly List<string> _tasks = new List<string>();
	/// <summary>
	/// Two are enough, because Fill never leaves more than TaskLines lines.
	/// </summary>
	private readonly Fitted[] _fitTasks = new Fitted[2];
	private Fitted _fitName;
	private Fitted _fitDoing;
	private Fitted _fitTop;
	private readonly List<Stat> _stats = new List<Stat>(4);
	/// <summary>
	/// Starts far enough back that Shields does not claim the first frames.
	/// </summary>
	private static int _closedFrame = -10;

	/// <summary>
	/// Deeds by name, for OnOwner to run here or send to the owner.
	/// </summary>
	internal static readonly Dictionary<string, Deed> Deeds = new Dictionary<string, Deed>();
	private static readonly List<Point> _points = new List<Point>();
	/// <summary>
	/// Tried in order when the key is pressed on a dwarf: the first non-null answer is returned
	/// from Key in place of opening the menu.
	/// </summary>
	internal static readonly List<Func<NpcActor, Player, bool?>> KeyInstead = new List<Func<NpcActor, Player, bool?>>();
	/// <summary>
	/// A shared buffer for the sphere cast in Under; past 16 hits the rest are not seen.
	/// </summary>
	private static readonly RaycastHit[] Hits = new RaycastHit[16];
	/// <summary>
	/// Each adds lines to the task list when the menu is filled; an exception is logged and the
	/// others still run.
	/// </summary>
	internal static readonly List<Action<NpcActor, Player, List<string>>> Tasks = new List<Action<NpcActor, Player, List<string>>>();

	private static readonly Color Warn = new Color(0.92f, 0.75f, 0.38f);
	private static readonly Color Bad = new Color(0.95f, 0.45f, 0.35f);
	private static readonly GUIContent Probe = new GUIContent();
	private static readonly RavenBook.ScreenPlate PickPlate = new RavenBook.ScreenPlate("RavenWatch_NpcPickHint", 30010);
	private static readonly RavenBook.ScreenPlate Plate = new RavenBook.ScreenPlate("RavenWatch_NpcMenuInfo", 30010);
	private static readonly Color Gold = new Color(0.9f, 0.78f, 0.49f);
	private static readonly Color Bright = new Color(1f, 0.85f, 0.54f);
	private static readonly Color Ink = new Color(0.86f, 0.8f, 0.68f);
	private static readonly Color AskInk = new Color(1f, 0.82f, 0.36f);
	private static readonly Color IconInk = new Color(0.9f, 0.77f, 0.49f);
	private static readonly Color OffIcon = new Color(0.52f, 0.53f, 0.55f);
	private static readonly Color OffWord = new Color(0.56f, 0.55f, 0.525f);

	internal static bool IsOpen { get { return _inst != null && _inst._open; } }

	// While the menu is open, on the frame it shuts, and while the click that
	// shut it is still held, the key and the mouse are the menu's own.
	internal static bool Shields { get {
		// A frameCount check: for a close at frame 100, frames 100 and 101 are still shielded.
		if (IsOpen || Time.frameCount <= _closedFrame + 1) return true;
		if (_clickHeld && !MouseHeld()) _clickHeld = false;
		return _clickHeld;
	} }

	private static bool MouseHeld()
	{
		// RavenKeys is asked first; Input is read in a try, and if that throws the button counts
		// as not held.
		if (RavenKeys.Held(KeyCode.Mouse0) || RavenKeys.Held(KeyCode.Mouse1)) return true;
		try { return Input.GetMouseButton(0) || Input.GetMouseButton(1); }
		catch { return false; }
	}

	// The player to act about: the one a deed from another player is run for,
	// or the local one.
	internal static Player By { get { return _by != null ? _by : Player.m_localPlayer; } }

	// Done where the dwarf is owned: here if that is this machine, otherwise
	// sent to the owner, who answers with what is to be said.
	internal static string OnOwner(NpcActor a, string deed, Vector3 at, string arg = null)
	{
		// Sends the answer back to the local player, who needs a player id; with no local player
		// nothing is done.
		Player me = Player.m_localPlayer;
		Deed d;
		if (a == null || me == null || !NpcMenu.Deeds.TryGetValue(deed, out d)) return null;
		// The owner runs it at once and the answer is returned; otherwise null is returned and the
		// answer comes later through RpcSaid.
		if (a.Owned) return d(a, at, arg ?? "");
		NpcMenu.Rpcs();
		// The point is joined with ';' so it stays a single word, w[3], which RunDeed splits back
		// into three numbers.
		a.Act("menu " + deed + " " + me.GetPlayerID().ToString(CultureInfo.InvariantCulture) + " " + Npcs.V(at).Replace(' ', ';') + (string.IsNullOrEmpty(arg) ? "" : " " + arg));
		return null;
	}

	/// <summary>
	/// Lets NpcActor hand every "menu" act to RunDeed.
	/// </summary>
	internal static void Wire() { NpcActor.Acts["menu"] = RunDeed; }

	// The deed's own reading of its words: "menu deed player x;y;z arg".
	private static void RunDeed(NpcActor a, string[] w)
	{
		Deed deed;
		long playerId;
		// w[0] is "menu", w[1] the deed name, w[2] the player id, w[3] the point, and w[4] on is
		// the argument.
		if (w.Length < 4 || !Deeds.TryGetValue(w[1], out deed) || !long.TryParse(w[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out playerId))
		{
			Npcs.Log(a.Id + ": a menu deed it cannot read: " + string.Join(" ", w));
			return;
		}
		// The deed runs only when NpcActor.SentBy accepts the player id.
		if (!NpcActor.SentBy(playerId)) return;
		Player by = null;
		// If more than one player has the id, the last one listed is used.
		foreach (Player p in Player.GetAllPlayers())
			if (p != null && p.GetPlayerID() == playerId) by = p;
		if (by == null)
		{
			Npcs.Log(a.Id + ": a menu deed «" + w[1] + "» for a player not near — not done");
			return;
		}
		string[] xyz = w[3].Split(';');
		float x, y, z;
		// A point that cannot be read falls back to where the player stands.
		Vector3 at = xyz.Length == 3
			&& float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
			&& float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
			&& float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
			? new Vector3(x, y, z) : by.transform.position;
		_by = by;
		string said;
		// The finally puts _by back to null even when the deed throws, so By is the local player
		// again.
		try { said = deed(a, at, w.Length > 4 ? string.Join(" ", w, 4, w.Length - 4) : ""); }
		finally { _by = null; }
		long from = NpcActor.ActFrom;
		if (string.IsNullOrEmpty(said)) return;
		// With no sender id or no RPC, the answer is shown here.
		if (from == 0L || ZRoutedRpc.instance == null) { Say(said); return; }
		Rpcs();
		ZRoutedRpc.instance.InvokeRoutedRPC(from, RpcSaid, new object[] { said });
	}

	private static void Rpcs()
	{
		// The handler shows the answer on this machine, so each machine that sends deeds registers
		// it too.
		if (ZRoutedRpc.instance == null || _rpcOn == ZRoutedRpc.instance) return;
		_rpcOn = ZRoutedRpc.instance;
		ZRoutedRpc.instance.Register<string>(RpcSaid, (long sender, string said) => Say(said));
	}

	internal static List<Button> All { get {
		// Built once on first use from every source of buttons and sorted by Order; buttons added
		// to those sources later are not seen.
		if (_all != null) return _all;
		_all = new List<Button>();
		_all.AddRange(Core());
		_all.AddRange(NpcResident.MenuButtons());
		_all.AddRange(NpcWorker.MenuButtons());
		_all.AddRange(NpcGear.MenuButtons());
		_all.AddRange(NpcProfile.MenuButtons());
		_all.Sort((x, y) => x.Order.CompareTo(y.Order));
		return _all;
	} }

	private static IEnumerable<Button> Core()
	{
		// The orders button is Now while any order can be let go, and it always opens OrderRing.
		yield return new Button
		{
			Order = 10,
			Title = Lang.K("Накази"),
			Icon = "n-follow",
			Now = Releasable,
			Sub = a => OrderRing(),
			Desc = a => Releasable(a) ? Lang.T("Виконує твій наказ. Центр кола — відпустити.") : Lang.T("За мною, стій, сядь, туди."),
		};
		// Do returns null, so nothing is shown after talking.
		yield return new Button
		{
			Order = 80,
			Title = Lang.K("Говорити"),
			Icon = "n-talk",
			Desc = a => Lang.T("Розмова з ним — те саме, що E."),
			Do = (a, p) => { a.Interact(p, false, false); return null; },
		};
	}

	private static List<Button> OrderRing()
	{
		// Made once and kept, so Do's reference checks and the waiting _asked keep working across
		// Fills.
		if (_orderRing == null)
		{
			_orderRing = new List<Button>(OrderButtons());
			_orderRing.Sort((x, y) => x.Order.CompareTo(y.Order));
		}
		return _orderRing;
	}

	private static IEnumerable<Button> OrderButtons()
	{
		// Each order button, picked while that same order stands, frees him instead of giving it
		// again.
		yield return new Button
		{
			Order = 10,
			Title = Lang.K("За мною"),
			Icon = "n-follow",
			Now = a => Ordered(a, NpcMind.Task.Follow),
			Desc = a => Ordered(a, NpcMind.Task.Follow) ? Lang.T("Іде за тобою.") + " " + AgainFrees() : Lang.T("Іде за тобою, доки не відпустиш."),
			Do = (a, p) =>
			{
				if (Ordered(a, NpcMind.Task.Follow)) return Free(a);
				// The last word is passed with the order; what it means is for the order's reader.
				a.Order("follow " + NpcKit.Ref(p.GetZDOID()) + " 3");
				return a.Name + ": " + Lang.T("іде за тобою");
			},
		};
		yield return new Button
		{
			Order = 20,
			Title = Lang.K("Стій"),
			Icon = "n-stay",
			Now = a => Ordered(a, NpcMind.Task.Idle),
			Desc = a => !Ordered(a, NpcMind.Task.Idle)
				? Lang.F("Стоїть, де стоїть: до {0} год гри або доки не відпустиш.", new object[] { StayHours })
				: Lang.T("Стоїть.") + " " + AgainFrees(),
			Do = (a, p) =>
			{
				if (Ordered(a, NpcMind.Task.Idle)) return Free(a);
				a.Order("stay");
				return null;
			},
		};
		// Order 40 sorts this after the sit button (30), so it is drawn fourth though it is listed
		// third.
		yield return new Button
		{
			Order = 40,
			Title = Lang.K("Туди"),
			Icon = "n-there",
			Place = Lang.K("на місце"),
			Now = a => Ordered(a, NpcMind.Task.Go),
			Desc = a => Lang.F("Іде туди, куди покажеш, і чекає там: до {0} год гри або доки не відпустиш.", new object[] { StayHours }),
			AtPlace = (a, at) =>
			{
				a.Order("go " + Npcs.V(at));
				return a.Name + ": " + Lang.T("іде туди");
			},
		};
		yield return new Button
		{
			Order = 30,
			Title = Lang.K("Сядь"),
			Icon = "n-sit",
			Now = a => Ordered(a, NpcMind.Task.Sit),
			Desc = a => Ordered(a, NpcMind.Task.Sit) ? Lang.T("Сидить.") + " " + AgainFrees() : Lang.T("Сідає на найближчу лаву чи стілець, а як нема — на землю поруч."),
			Do = (a, p) =>
			{
				if (Ordered(a, NpcMind.Task.Sit)) return Free(a);
				// Sends his own position, so he sits near where he is.
				a.Order("sit " + Npcs.V(a.transform.position));
				return null;
			},
		};
	}

	private static bool Ordered(NpcActor a, NpcMind.Task kind)
	{
		// True only when he has an order and it is this kind; no order gives false.
		NpcMind.Task? order = NpcMind.OrderOf(a);
		return order.HasValue && order.Value == kind;
	}

	private static bool Releasable(NpcActor a)
	{
		NpcMind.Task? order = NpcMind.OrderOf(a);
		// The four orders the order ring gives; only these make the middle a release.
		return order.HasValue && (order.Value == NpcMind.Task.Follow || order.Value == NpcMind.Task.Idle || order.Value == NpcMind.Task.Go || order.Value == NpcMind.Task.Sit);
	}

	/// <summary>
	/// The hours from NpcMind, rounded for the descriptions, so 7.6 shows as 8.
	/// </summary>
	private static int StayHours { get { return Mathf.RoundToInt(NpcMind.StayHours); } }

	/// <summary>
	/// Gives the free order and returns the line to show.
	/// </summary>
	private static string Free(NpcActor a)
	{
		a.Order("free");
		return a.Name + ": " + Lang.T("повертається до своїх справ");
	}

	private static string AgainFrees() { return Lang.T("Натисни ще раз — відпустиш."); }

	/// <summary>
	/// The release plate's text, with an extra clause for a resident.
	/// </summary>
	private static string Freed(NpcActor a)
	{
		return Lang.T("Наказ знято: повертається до своїх справ") + (NpcResident.Is(a) ? Lang.T(" і на свою базу.") : ".");
	}

	/// <summary>
	/// The button whose ring is shown, or null at the top ring.
	/// </summary>
	private NpcMenu.Button Top { get { return _subs.Count > 0 ? _subs[_subs.Count - 1] : null; } }

	private static void MakeInst(bool off)
	{
		// Only one instance is ever made; after that the call does nothing.
		if (_inst != null) return;
		GameObject go = new GameObject("RavenWatch_NpcMenu");
		UnityEngine.Object.DontDestroyOnLoad(go);
		_inst = go.AddComponent<NpcMenu>();
		// Made off when it is only for points or picks; callers switch it on when it has something
		// to do.
		if (off) _inst.enabled = false;
	}

	// A place picked with no dwarf behind it: the hint is shown and the next
	// press of the key hands the point to done.
	internal static void PickPlace(string title, string place, Func<Vector3, string> done)
	{
		MakeInst(true);
		_pickFor = null;
		// _pickAny lets Waiting and Pick work with no dwarf; AtPlace then gets a null actor and
		// hands only the point to done.
		_pickAny = true;
		_pickUntil = Time.time + PickSeconds;
		_pickButton = new Button { Title = title, Place = place, AtPlace = (a, at) => done(at) };
		Say(Lang.F("Наведи {0} і натисни {1}", new object[] { Lang.T(place), KeyName() }));
		_inst.enabled = true;
	}

	/// <summary>
	/// False once the time runs out even if points are left; PointTick then clears them.
	/// </summary>
	private static bool PointOn { get { return _points.Count > 0 && Time.time < _pointUntil; } }

	internal static void ShowPlace(Vector3 at, Transform follow, string what)
	{
		// Passes a one-item list, so it too replaces any points already shown.
		List<Point> one = new List<Point>();
		one.Add(new Point() { At = at, On = follow, What = what ?? "" });
		ShowPlaces(one);
	}

	// Only one set of points shows at a time: one handed in replaces the last.
	internal static void ShowPlaces(List<Point> points)
	{
		MakeInst(true);
		// The old points and their minimap pins are removed first, even when the new list is
		// empty.
		PointsOff();
		if (points == null || points.Count == 0) return;
		// The points themselves are kept, not copied, so the caller's objects get their pins and
		// follow moves.
		_points.AddRange(points);
		_pointUntil = Time.time + PointSeconds;
		if (Minimap.instance != null)
			foreach (Point point in _points)
				point.Pin = Minimap.instance.AddPin(point.At, Minimap.PinType.Icon3, point.What, false, false, 0L, default(Splatform.PlatformUserID));
		_inst.enabled = true;
	}

	private static void PointOff(Point p)
	{
		if (p.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(p.Pin);
		p.Pin = null;
	}

	private static void PointsOff()
	{
		foreach (Point p in _points) PointOff(p);
		_points.Clear();
	}

	// Drops what is past holding: reached, or out of time.
	private void PointTick()
	{
		if (_points.Count == 0) return;
		Player me = Player.m_localPlayer;
		bool gone = !PointOn || me == null;
		// Walked backward so RemoveAt does not skip the next point.
		for (int i = _points.Count - 1; i >= 0; i--)
		{
			Point p = _points[i];
			// A followed point moves, and its pin with it.
			if (p.On != null) { p.At = p.On.position; if (p.Pin != null) p.Pin.m_pos = p.At; }
			// Distance is taken on the ground plane: a point within 3 m across, at any height,
			// counts as reached.
			if (gone || Utils.DistanceXZ(me.transform.position, p.At) <= PointNear) { PointOff(p); _points.RemoveAt(i); }
		}
		// The object is switched off only when no menu and no pick need its Update or OnGUI.
		if (_points.Count == 0 && !_open && !Waiting) enabled = false;
	}

	private static void PointDraw()
	{
		// Drawn only on repaint, and not when another window, input or scene holds the screen.
		if (Event.current.type != EventType.Repaint || !InWorld() || NpcTalk.ScenePlaying) return;
		Textures();
		float s = OrdersMenu.ScaleNow;
		foreach (Point p in _points)
			WhereMark(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f + 60f * s), p.At, p.What, s);
	}

	internal static bool Key(KeyCode key)
	{
		// A second press closes an open menu and is taken.
		if (IsOpen) { _inst.Close(); return true; }
		Player me = Player.m_localPlayer;
		if (me == null) return false;
		// A waiting pick takes the press to give the aimed point, whatever is under the aim.
		if (Waiting) { Pick(me); return true; }
		NpcActor npc = Under(me);
		// Returns false while nothing under the aim can be ordered, so the key can do its other
		// work.
		if (npc == null || npc.Mind == null) return false;
		if (!MayOrder(npc)) return false;
		// Taken but nothing opens while he is busy with talk for this player.
		if (NpcTalk.Busy(npc, me)) return true;
		for (int i = 0; i < KeyInstead.Count; i++)
		{
			bool? instead = KeyInstead[i](npc, me);
			if (instead.HasValue) return instead.Value;
		}
		Open(npc, key);
		return true;
	}

	/// <summary>
	/// Finds the dwarf the player means: the hovered object first, else the nearest one hit by a
	/// sphere cast along the camera's view.
	/// </summary>
	internal static NpcActor Under(Player p)
	{
		GameObject hover = p != null ? p.GetHoverObject() : null;
		NpcActor found = hover != null ? hover.GetComponentInParent<NpcActor>() : null;
		if (found != null || p == null || GameCamera.instance == null) return found;
		Transform cam = GameCamera.instance.transform;
		// The cast length adds the distance from camera to eye, so it reaches about 6 m past the
		// player however far the camera is pulled back.
		int count = Physics.SphereCastNonAlloc(cam.position, 0.3f, cam.forward, Hits, 6f + Vector3.Distance(cam.position, p.GetEyePoint()), LayerMask.GetMask("character", "character_net", "character_noenv"), QueryTriggerInteraction.Ignore);
		float best = float.MaxValue;
		for (int i = 0; i < count; i++)
		{
			NpcActor npc = Hits[i].collider != null ? Hits[i].collider.GetComponentInParent<NpcActor>() : null;
			// A hit with distance 0 began inside the collider and has no useful point, so the
			// collider's point nearest the eye is used instead.
			Vector3 point = Hits[i].distance > 0f ? Hits[i].point : Hits[i].collider.ClosestPoint(p.GetEyePoint());
			// The nearest hit along the cast wins, but only when its point is within the player's
			// interact distance of the eye.
			if (npc != null && Hits[i].distance < best && Vector3.Distance(p.GetEyePoint(), point) <= p.m_maxInteractDistance)
			{
				best = Hits[i].distance;
				found = npc;
			}
		}
		return found;
	}

	internal static bool MayOrder(NpcActor a)
	{
		// Needs a definition without NoMenu, and he must be hired unless the local player is an
		// admin.
		return a.Def != null && !a.Def.NoMenu && (NpcTalk.Hired(a) || Plugin.IsLocalAdmin());
	}

	private static void Open(NpcActor a, KeyCode key)
	{
		// Every field of the last menu is reset, so nothing from it carries over.
		MakeInst(false);
		_inst._npc = a;
		_inst._key = key;
		_inst._held = 0f;
		_inst._hover = -1;
		_inst._subs.Clear();
		_inst._asked = null;
		_inst._nextHold = 0f;
		_inst._open = true;
		_inst.enabled = true;
		_inst.Fill();
	}

	private void Close()
	{
		Player me = Player.m_localPlayer;
		// Tells the dwarf he is no longer held by this player, which matches the holds sent from
		// Update.
		if (_npc != null && me != null) _npc.Act("unhold " + NpcKit.Ref(me.GetZDOID()));
		_open = false;
		_npc = null;
		_hover = -1;
		_subs.Clear();
		_asked = null;
		_closedFrame = Time.frameCount;
		// A click that closed the menu and is still held stays claimed through Shields.
		_clickHeld = MouseHeld();
		// Stays on only while points are shown; Do switches it on again when a pick starts.
		enabled = PointOn;
	}

	private void Fill()
	{
		_items.Clear();
		_tasks.Clear();
		Player me = Player.m_localPlayer;
		NpcRequests.Request req = NpcRequests.Of(_npc);
		// The dwarf's own request comes first, written as a promise when this player has made one.
		if (req != null)
			_tasks.Add(me != null && NpcPromises.Has(_npc, me.GetPlayerID(), "request")
				? Grammar.Fix(Lang.T("ти обіця{в|ла}: "), me) + NpcRequests.Words(req.Item, req.Count)
				: Lang.F("просить: {0}", new object[] { NpcRequests.Words(req.Item, req.Count) }));
		if (me != null)
			foreach (Action<NpcActor, Player, List<string>> task in Tasks)
			{
				try { task(_npc, me, _tasks); }
				catch (Exception e) { Npcs.Log("npc menu tasks: " + e.Message); }
			}
		// With 3 tasks more is 2: the first is kept and "and 2 more" is added, two lines in all;
		// with 2 or fewer all are shown.
		int more = _tasks.Count > TaskLines ? _tasks.Count - 1 : 0;
		if (more > 0) _tasks.RemoveRange(1, _tasks.Count - 1);
		for (int i = 0; i < _tasks.Count; i++) _tasks[i] = "<b>!</b> " + _tasks[i];
		if (more > 0) _tasks.Add(Lang.F("і ще {0}", new object[] { more }));

		bool down = NpcVitals.IsDown(_npc);
		// A stacked ring whose Sub now returns null is dropped, down to the top if needed, so the
		// menu never shows a ring that is gone.
		List<Button> ring = All;
		while (Top != null && (ring = Top.Sub(_npc)) == null) _subs.RemoveAt(_subs.Count - 1);
		if (Top == null) ring = All;
		bool atTop = Top == null;
		// Release is offered only on the top ring.
		_release = atTop && !down && Releasable(_npc);
		// A waiting confirmation is dropped when it has timed out or belongs to another dwarf.
		if (_asked != null && (_askedOf != _npc || Time.time > _askedUntil)) _asked = null;

		foreach (Button b in ring)
		{
			if (b.Shown != null && !b.Shown(_npc))
			{
				// A hidden top-ring button keeps its slot as an empty item, so the other buttons
				// do not move round the ring.
				if (atTop) _items.Add(new Item { B = b, Empty = true, Off = true });
				continue;
			}
			// While he is down, only AnyTime buttons can be used; the rest get the down reason
			// instead of their own Not.
			string not = down && !b.AnyTime ? Lang.T("Без тями — спершу постав його на ноги (медовуха зцілення, E).") : b.Not != null ? b.Not(_npc) : null;
			List<Button> sub = not == null && b.Sub != null ? b.Sub(_npc) : null;
			bool asks = not == null && b == _asked;
			// Description order: the reason it is off, else the confirm question, else its own
			// Desc.
			string desc = not ?? (asks ? _npc.Form(Lang.T(b.Confirm)) : b.Desc != null ? b.Desc(_npc) : "");
			// A place button closes the menu when picked, and the text says so with the key to
			// press.
			if (not == null && !asks && b.Place != null && sub == null)
				desc = desc + "\n" + Lang.F("Меню закриється: наведи {0} і натисни {1}.", new object[] { Lang.T(b.Place), KeyName() });
			if (sub != null) desc = desc + "\n" + Lang.T("Відкриває свій вибір.");
			string title = b.TitleNow != null ? b.TitleNow(_npc) : Lang.T(b.Title);
			_items.Add(new Item
			{
				B = b,
				Ring = sub,
				Title = asks ? Lang.T("Точно?") : title,
				Desc = desc,
				Icon = b.IconNow != null ? b.IconNow(_npc) : b.Icon,
				Now = b.Now != null && b.Now(_npc),
				Off = not != null,
				Asks = asks,
				Where = b.Where != null ? b.Where(_npc) : null,
			});
		}
	}

	private static string KeyName() { return RavenKeys.LabelOf("gifts"); }

	private void Do(Item it)
	{
		// Kept first because Close clears _npc before the button is run.
		NpcActor npc = _npc;
		Player me = Player.m_localPlayer;
		if (it.Empty) return;
		// A ring opens by pushing its button; the key is dropped so letting go of it does not pick
		// in the new ring.
		if (npc != null && !it.Off && it.Ring != null)
		{
			_subs.Add(it.B);
			_hover = -1;
			_key = KeyCode.None;
			Fill();
			return;
		}
		// The first pick of a Confirm button, or one after the ask ran out, only asks; a second
		// pick within 5 s falls through and runs it.
		if (npc != null && !it.Off && it.B.Confirm != null && (!it.Asks || Time.time > _askedUntil))
		{
			_asked = it.B;
			_askedOf = npc;
			_askedUntil = Time.time + ConfirmSeconds;
			_key = KeyCode.None;
			Fill();
			return;
		}
		// A Stay button runs and the ring is filled again with the new state, and the menu stays
		// open.
		if (npc != null && me != null && !it.Off && it.B.Stay && it.B.Do != null)
		{
			Say(it.B.Do(npc, me));
			Fill();
			return;
		}
		Close();
		if (npc == null || me == null) return;
		// An off item only shows its reason once the menu is shut.
		if (it.Off) { Say(it.Desc); return; }
		if (it.B.Place != null)
		{
			// The menu closes and the next press of the key, within PickSeconds, gives the aimed
			// point to AtPlace through Pick.
			_pickFor = npc;
			_pickButton = it.B;
			_pickUntil = Time.time + PickSeconds;
			Say(Lang.F("Наведи {0} і натисни {1}", new object[] { Lang.T(it.B.Place), KeyName() }));
			enabled = true;
			return;
		}
		if (it.B.Do != null) Say(it.B.Do(npc, me));
	}

	private static void Pick(Player p)
	{
		// Read before PickOff clears them.
		NpcActor npc = _pickFor;
		Button button = _pickButton;
		bool any = _pickAny;
		PickOff();
		if ((npc == null && !any) || button == null || button.AtPlace == null) return;
		// The point handed over is wherever the player aims at this press.
		Say(button.AtPlace(npc, Npcs.Aim(p)));
	}

	/// <summary>
	/// A pick waits only while it has a dwarf or the any flag and its time has not run out.
	/// </summary>
	private static bool Waiting { get { return (_pickFor != null || _pickAny) && Time.time < _pickUntil; } }

	private static void PickOff()
	{
		_pickFor = null;
		_pickButton = null;
		_pickAny = false;
		// The object stays on only for points or an open menu.
		if (_inst != null && !_inst._open) _inst.enabled = PointOn;
	}

	/// <summary>
	/// False when chat, console, text input, store, inventory, menu, text viewer, map, radial or
	/// piece selection is up.
	/// </summary>
	private static bool InWorld()
	{
		if (Chat.instance != null && Chat.instance.HasFocus()) return false;
		if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()) return false;
		if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
		return !Minimap.IsOpen() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible();
	}

	private static void PickCancel()
	{
		Player me = Player.m_localPlayer;
		// A pick that has timed out, or whose player is dead or in a scene, is cleared here.
		if (!Waiting || me == null || me.IsDead() || NpcTalk.ScenePlaying) { PickOff(); return; }
		// A right click in place mode or over a window does not cancel.
		if (!Input.GetMouseButtonDown(1) || me.InPlaceMode() || !InWorld()) return;
		PickOff();
		_cancelHeld = true;
	}

	// The right click that cancels a pick, or any while one is waiting, is
	// not a block.
	internal static bool HoldsBlock { get {
		// Outside a pick and its cancelling click this is always false; otherwise it is true only
		// while the right button is held, and the flag drops once it is let go.
		if (!_cancelHeld && !Waiting) return false;
		if (RavenKeys.Held(KeyCode.Mouse1)) return true;
		_cancelHeld = false;
		return false;
	} }

	private static void Say(string s)
	{
		// A null or empty answer shows nothing.
		if (MessageHud.instance != null && !string.IsNullOrEmpty(s))
			MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, s, 0, null, false, true);
	}

	private void Update()
	{
		// Points are ticked on every frame, open or not.
		PointTick();
		if (!_open) { PickCancel(); return; }
		// The menu shuts when the dwarf is gone or the local player is missing or dead.
		if (_npc == null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Close(); return; }
		if (Time.time >= _nextHold)
		{
			// The hold is sent again every 2 s while the menu is open.
			_nextHold = Time.time + 2f;
			_npc.Act("hold " + NpcKit.Ref(Player.m_localPlayer.GetZDOID()));
		}
		if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
		// _key is set only from the press that opened the menu; opening a ring or asking to
		// confirm drops it.
		if (_key != KeyCode.None)
		{
			if (Input.GetKey(_key)) _held += Time.unscaledDeltaTime;
			else if (_held > 0f)
			{
				// Example: held 0.5 s then let go picks under the mouse; held 0.1 s only ends key
				// handling and the menu waits for clicks.
				bool long_ = _held >= HoldSeconds;
				_held = 0f;
				_key = KeyCode.None;
				if (long_)
				{
					// On a long hold the hovered item runs, or the middle if it does something;
					// anything else closes the menu.
					if (_hover >= 0 && _hover < _items.Count && !_items[_hover].Empty) { Do(_items[_hover]); return; }
					if (_hover == -2 && MiddleDoes) { Middle(); return; }
					Close();
					return;
				}
			}
		}
		// A right click goes back one ring, or at the top closes the menu.
		if (Input.GetMouseButtonDown(1))
		{
			if (Top != null) { Back(); return; }
			Close();
		}
	}

	private void Back()
	{
		// Pops the shown ring and fills the one under it.
		if (_subs.Count > 0) _subs.RemoveAt(_subs.Count - 1);
		_hover = -1;
		Fill();
	}

	/// <summary>
	/// True in a sub-ring, where the middle goes back, and at the top when it frees him.
	/// </summary>
	private bool MiddleDoes { get { return Top != null || _release; } }

	private void Middle()
	{
		// Freeing closes the menu first, then gives the free order and shows what it said.
		if (Top != null) { Back(); return; }
		if (!_release) return;
		NpcActor npc = _npc;
		Close();
		if (npc != null) Say(Free(npc));
	}

	private void OnGUI()
	{
		// With the menu shut, only points and the pick hint are drawn.
		if (!_open && PointOn) PointDraw();
		if (!_open && Waiting) { PickHint(); return; }
		if (!_open || _npc == null) return;
		Event ev = Event.current;
		// The hover and the layout below use the mouse and screen on non-layout events only.
		if (ev.type == EventType.Layout) return;
		float s = OrdersMenu.ScaleNow;
		Vector2 c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
		int count = _items.Count;
		// The ring grows to keep about 88 units of arc per button: 12 buttons need 12*88/2π ≈ 168,
		// above 140; 8 buttons need about 112, so 140 stays.
		float ringR = Mathf.Max(RingR, count * 88f / (2f * Mathf.PI));
		Vector2 off = ev.mousePosition - c;
		float dist = off.magnitude / s;
		// Distance is in unscaled units to match DiscR and the ring radius.
		int hover = dist <= DiscR ? -2 : -1;
		if (dist > DiscR && dist < ringR + Btn)
		{
			// The angle runs clockwise from straight up; half a slot is added so each slot is
			// centred on its button. With 4 items and the mouse straight right: 90 + 45 = 135, 135
			// / 90 = slot 1, the button drawn at 90°.
			float angle = Mathf.Repeat(Mathf.Atan2(off.x, -off.y) * Mathf.Rad2Deg + 180f / count, 360f);
			hover = Mathf.Clamp((int)(angle / (360f / count)), 0, count - 1);
		}
		// Only mouse moves and repaints change the hover, so a click uses the slot found on the
		// last of them.
		if (ev.type == EventType.MouseMove || ev.type == EventType.Repaint) _hover = hover;
		if (ev.type == EventType.MouseDown && ev.button == 0)
		{
			// A click past the outer edge of the buttons closes; an empty slot, or the ring
			// between middle and buttons, does nothing.
			if (dist > ringR + Btn) Close();
			else if (_hover >= 0) Do(_items[_hover]);
			else if (_hover == -2) Middle();
			// The click is used up so it goes no further.
			ev.Use();
			return;
		}
		if (ev.type != EventType.Repaint) return;

		Textures();
		// A backing disc reaching PlateOut past the ring, drawn first under everything.
		Disc(c, (ringR + PlateOut) * s, new Color(0.07f, 0.05f, 0.035f, 0.55f), new Color(0.66f, 0.52f, 0.23f, 0.35f));
		bool inSub = Top != null;
		// The middle glows only when it does something and the mouse is on it.
		bool hot = (inSub || _release) && _hover == -2;
		float shade = DiscR * 2.35f * s;
		GUI.color = new Color(0f, 0f, 0f, 0.6f);
		GUI.DrawTexture(new Rect(c.x - shade / 2f, c.y - shade / 2f + 4f * s, shade, shade), _soft);
		GUI.color = Color.white;
		if (hot)
		{
			float glow = DiscR * 2.3f * s;
			GUI.color = new Color(0.94f, 0.78f, 0.43f, 0.35f);
			GUI.DrawTexture(new Rect(c.x - glow / 2f, c.y - glow / 2f, glow, glow), _soft);
			GUI.color = Color.white;
		}
		Disc(c, DiscR * s, new Color(0.07f, 0.05f, 0.035f, 0.95f), new Color(0.66f, 0.52f, 0.23f, hot ? 0.95f : 0.6f));
		if (inSub)
		{
			// In a sub-ring the middle shows that ring's title and a back label in place of the
			// dwarf.
			Fitted top = Fit(ref _fitTop, Top.TitleNow != null ? Top.TitleNow(_npc) : Lang.T(Top.Title), _title, 16f, 11f, RingR, 1, true, s);
			Text(new Rect(c.x - DiscR * s, c.y - 26f * s, DiscR * 2f * s, 24f * s), top.Text, _title, Gold, top.Size);
			Text(new Rect(c.x - DiscR * 0.9f * s, c.y + 2f * s, DiscR * 1.8f * s, 24f * s), "← " + Lang.T("Назад"), _small, hot ? Bright : Ink, 13f * s);
		}
		else DrawMiddle(c, s, hot);

		// Label width is the chord between neighbouring buttons less 8, capped at 120: for 8
		// buttons at 140, 2*140*sin(22.5°) - 8 ≈ 99.
		float wide = count > 1 ? Mathf.Min(120f, 2f * ringR * Mathf.Sin(Mathf.PI / count) - 8f) : 120f;
		for (int i = 0; i < count; i++)
		{
			Item it = _items[i];
			float deg = i * 360f / count;
			// Buttons go clockwise from the top; screen y grows down, hence the minus cosine.
			Vector2 at = c + new Vector2(Mathf.Sin(deg * Mathf.Deg2Rad), -Mathf.Cos(deg * Mathf.Deg2Rad)) * ringR * s;
			if (it.Empty)
			{
				float size = Btn * s;
				GUI.color = new Color(1f, 1f, 1f, 0.22f);
				GUI.DrawTexture(new Rect(at.x - size / 2f, at.y - size / 2f, size, size), OrdersMenu.Pic("n-frame-grey"));
				GUI.color = Color.white;
				continue;
			}
			bool over = i == _hover;
			float btn = Btn * s;
			if (it.Now)
			{
				float halo = btn * 1.5f;
				GUI.color = new Color(1f, 0.76f, 0.23f, 0.35f);
				GUI.DrawTexture(new Rect(at.x - halo / 2f, at.y - halo / 2f, halo, halo), _soft);
			}
			float drop = btn * 1.2f;
			GUI.color = new Color(0f, 0f, 0f, 0.6f);
			GUI.DrawTexture(new Rect(at.x - drop / 2f, at.y - drop / 2f + 2f * s, drop, drop), _soft);
			GUI.color = Color.white;
			// Frame order: off is grey, doing-now or asking is green, hovered is hot, and the rest
			// are dark.
			GUI.DrawTexture(new Rect(at.x - btn / 2f, at.y - btn / 2f, btn, btn), OrdersMenu.Pic(it.Off ? "n-frame-grey" : it.Now || it.Asks ? "n-frame-green" : over ? "n-frame-hot" : "n-frame-dark"));
			float icon = btn * 0.5f;
			GUI.color = it.Off ? OffIcon : over ? Bright : IconInk;
			GUI.DrawTexture(new Rect(at.x - icon / 2f, at.y - icon / 2f, icon, icon), OrdersMenu.Pic(it.Icon));
			GUI.color = Color.white;
			Fitted label = Fit(ref it.Label, it.Title, _small, 12f, 9f, wide, 2, false, s);
			Rect r = new Rect(at.x - wide * s / 2f, at.y + Btn * s * 0.5f + 1f * s, wide * s, 18f * s);
			// A dark copy 1 unit lower is drawn first as a shadow under the label.
			Text(new Rect(r.x, r.y + 1f * s, r.width, r.height), label.Text, _small, new Color(0f, 0f, 0f, 0.9f), label.Size);
			Text(r, label.Text, _small, it.Off ? OffWord : over ? Bright : Gold, label.Size);
			if (over && it.Where.HasValue) WhereMark(at, it.Where.Value, it.Title, s);
		}

		// The release plate shows only on the top ring with the mouse on the middle, and takes the
		// place of the item plate.
		if (_hover == -2 && _release)
		{
			float plateW = 380f * s;
			float high = Plate.Set(Lang.T("Відпусти"), Freed(_npc), plateW, s);
			Plate.Place(c.x - plateW / 2f, PlateTop(c, ringR, high, s));
			return;
		}
		if (_hover >= 0 && _hover < count && !_items[_hover].Empty)
		{
			float plateW = 380f * s;
			float high = Plate.Set(_items[_hover].Title, _items[_hover].Desc, plateW, s);
			Plate.Place(c.x - plateW / 2f, PlateTop(c, ringR, high, s));
		}
	}

	// The middle of the ring: what is asked of him, his name, what he is
	// doing, and how he is.
	private void DrawMiddle(Vector2 c, float s, bool hot)
	{
		// Stats show only for a hired dwarf: just the down mark when he is down, else health, and
		// for a resident also food, mood and energy.
		Character body = _npc.GetComponent<Character>();
		bool down = body != null && NpcVitals.IsDown(body);
		_stats.Clear();
		if (body != null && NpcTalk.Hired(_npc))
		{
			if (down) _stats.Add(new Stat { Icon = "n-s-health", Val = Lang.T("без тями"), Col = Bad });
			else
			{
				float health = body.GetHealthPercentage() * 100f;
				// Health below 35 is red.
				_stats.Add(Of("n-s-health", health, health < 35f ? Bad : Ink));
				if (NpcResident.Is(_npc))
				{
					float food = NpcHunger.Full(_npc);
					float mood = NpcToil.Mood(_npc);
					// Energy is 100 less tiredness.
					float energy = 100f - NpcToil.Tired(_npc);
					_stats.Add(Of("n-s-food", food, food < 15f ? Bad : food < 35f ? Warn : Ink));
					_stats.Add(Of("n-s-mood", mood, mood < 30f ? Bad : Ink));
					_stats.Add(Of("n-s-energy", energy, energy < 30f ? Warn : Ink));
				}
			}
		}
		// No status line while he is down or while the middle offers release.
		string doing = _release || down ? null : _npc.StatusText;
		int tasks = _tasks.Count;
		Fitted name = Fit(ref _fitName, _npc.Name, _title, 16f, 12f, 136f, 1, true, s);
		Fitted status = !string.IsNullOrEmpty(doing) ? Fit(ref _fitDoing, doing, _small, 11f, 9f, 112f, 2, true, s) : null;
		int lines = status != null ? status.Lines : 0;
		// The whole stack is measured first so it can be centred: 1 task, the name, 2 status lines
		// and 4 stats give 13 + 3 + 18 + 2 + 26 + 6 + 32 = 100, so drawing starts at -50.
		float high = tasks * 13f + (tasks > 0 ? 3f : 0f) + 18f
			+ (_release ? 17f : lines > 0 ? 2f + lines * 13f : 0f)
			+ (_stats.Count == 0 ? 0f : 6f + (_stats.Count > 1 ? StatRow * 2f + StatRowGap : StatRow));
		float top = -high / 2f;
		for (int i = 0; i < tasks; i++)
		{
			Fitted task = Fit(ref _fitTasks[i], _tasks[i], _small, 10.5f, 9f, 136f, 1, true, s);
			Text(Row(c, top, 136f, 13f, s), task.Text, _small, AskInk, task.Size);
			top += 13f;
		}
		if (tasks > 0) top += 3f;
		Text(Row(c, top, 136f, 18f, s), name.Text, _title, Gold, name.Size);
		top += 18f;
		if (_release)
		{
			top += 1f;
			Text(Row(c, top, 112f, 16f, s), "← " + Lang.T("Відпусти"), _small, hot ? Bright : Gold, 13f * s);
			top += 16f;
		}
		else if (lines > 0)
		{
			top += 2f;
			Text(Row(c, top, 112f, lines * 13f, s), status.Text, _small, Ink, status.Size);
			top += lines * 13f;
		}
		if (_stats.Count == 0) return;
		top += 6f;
		// One stat is centred by the measured width of its number together with its icon.
		if (_stats.Count == 1)
		{
			_num.fontSize = Mathf.Max(8, Mathf.RoundToInt(11.5f * s));
			float numW = _num.CalcSize(new GUIContent(_stats[0].Val)).x / s;
			float w = StatIcon + StatIconGap + numW;
			DrawStat(_stats[0], c.x - w * s / 2f, c.y + top * s, numW + 4f, s);
			return;
		}
		// Two or more stats go in two columns, even indexes left and odd right, two to a row.
		for (int i = 0; i < _stats.Count; i++)
		{
			float x = i % 2 == 0 ? -(StatCol + StatGap / 2f) : StatGap / 2f;
			DrawStat(_stats[i], c.x + x * s, c.y + (top + i / 2 * (StatRow + StatRowGap)) * s, StatCol - StatIcon - StatIconGap, s);
		}
	}

	// Shrinks the text down to min until it fits, and, if cut, drops words
	// from the end until it does.
	private static Fitted Fit(ref Fitted kept, string text, GUIStyle st, float size, float min, float wide, int lines, bool cut, float s)
	{
		// The last fit is reused while text, scale and width match; the style, size and lines
		// asked are not compared.
		if (kept != null && kept.Source == text && kept.Scale == s && kept.Wide == wide) return kept;
		Fitted f = kept ?? (kept = new Fitted());
		f.Source = text;
		f.Scale = s;
		f.Wide = wide;
		f.Text = text ?? "";
		float room = wide * s;
		f.Size = size * s;
		// The size drops one pixel at a time from size*s to min*s; if nothing fits it stays at the
		// minimum.
		while (true)
		{
			if (f.Size < min * s) { f.Size = min * s; break; }
			if (Fits(f.Text, st, f.Size, room, lines)) break;
			f.Size--;
		}
		// Only when cut is set, words are dropped from the end with an ellipsis, down to one word;
		// if even that fails the full text is kept.
		if (cut && !Fits(f.Text, st, f.Size, room, lines))
		{
			string[] words = f.Text.Split(' ');
			for (int n = words.Length - 1; n >= 1; n--)
			{
				string shorter = string.Join(" ", words, 0, n) + "…";
				if (Fits(shorter, st, f.Size, room, lines)) { f.Text = shorter; break; }
			}
		}
		st.fontSize = Mathf.RoundToInt(f.Size);
		// Lines come from wrapped height over one line's height, kept from 1 to the lines allowed.
		f.Lines = !st.wordWrap ? 1 : Mathf.Clamp(Mathf.RoundToInt(Height(st, f.Text, room) / Height(st, "Ag", 10000f)), 1, lines);
		return f;
	}

	private static bool Fits(string text, GUIStyle st, float size, float wide, int lines)
	{
		// Sets the style's font size, so the caller's later draw sets it again.
		st.fontSize = Mathf.RoundToInt(size);
		bool wrap = st.wordWrap;
		st.wordWrap = false;
		float longest = 0f;
		// Every single word must fit the width on its own, since wrapping cannot break a word.
		foreach (string word in text.Split(' '))
		{
			Probe.text = word;
			longest = Mathf.Max(longest, st.CalcSize(Probe).x);
		}
		st.wordWrap = wrap;
		if (longest > wide) return false;
		if (!wrap)
		{
			Probe.text = text;
			return st.CalcSize(Probe).x <= wide;
		}
		// One unit of slack keeps rounding in the height from failing a text that does fit.
		return Height(st, text, wide) <= Height(st, "Ag", 10000f) * lines + 1f;
	}

	private static float Height(GUIStyle st, string text, float wide)
	{
		Probe.text = text;
		return st.CalcHeight(Probe, wide);
	}

	private static Stat Of(string icon, float v, Color col)
	{
		// Shown as a whole number: 34.6 becomes 35.
		return new Stat { Icon = icon, Val = Mathf.RoundToInt(v).ToString(), Col = col };
	}

	private static Rect Row(Vector2 c, float top, float wide, float high, float s)
	{
		// A row centred on c, with its top and size given in unscaled units.
		return new Rect(c.x - wide * s / 2f, c.y + top * s, wide * s, high * s);
	}

	private void DrawStat(Stat st, float x, float top, float numWide, float s)
	{
		float icon = StatIcon * s;
		float mid = top + StatRow * s / 2f;
		// A plain stat's icon uses the icon colour; a warning colour tints both icon and number.
		GUI.color = st.Col == Ink ? IconInk : st.Col;
		GUI.DrawTexture(new Rect(x, mid - icon / 2f, icon, icon), OrdersMenu.Pic(st.Icon));
		GUI.color = Color.white;
		Text(new Rect(x + icon + StatIconGap * s, top, numWide * s, StatRow * s), st.Val, _num, st.Col, 11.5f * s);
	}

	private void PickHint()
	{
		// The hint shows only on repaint, outside windows and place mode, with the seconds left
		// rounded up.
		if (Event.current.type != EventType.Repaint || _pickButton == null || !InWorld()) return;
		if (Player.m_localPlayer == null || Player.m_localPlayer.InPlaceMode()) return;
		float left = _pickUntil - Time.time;
		float s = OrdersMenu.ScaleNow;
		float wide = 300f * s;
		string who = _pickFor != null ? _pickFor.Name : "";
		string title = "[" + KeyName() + "] " + Lang.T(_pickButton.Title) + (who.Length > 0 ? " — " + who : "");
		string body = Lang.F("Наведи {0} і натисни {1}. Ще {2} с.", new object[] { Lang.T(_pickButton.Place), KeyName(), Mathf.CeilToInt(left) }) + "\n" + Lang.T("Правий клік — скасувати.");
		float high = PickPlate.Set(title, body, wide, s);
		// Set 110 units of scale below the screen's middle, lifted so its bottom stays 8 units
		// above the screen's edge.
		PickPlate.Place(Screen.width * 0.5f - wide / 2f, Mathf.Min(Screen.height * 0.5f + 110f * s, Screen.height - high - 8f * s));
	}

	// A line from the screen point to the place, a ring on it, and its name
	// and distance; kept at the screen's edge when the place is off it.
	private static void WhereMark(Vector3 from2d, Vector3 world, string what, float s)
	{
		Camera cam = Camera.main;
		Player me = Player.m_localPlayer;
		if (cam == null || me == null) return;
		Vector3 sp = cam.WorldToScreenPoint(world + Vector3.up * 0.6f);
		bool behind = sp.z < 0f;
		Vector2 at = new Vector2(sp.x, Screen.height - sp.y);
		// A point behind the camera comes out mirrored, so it is flipped to lie on the side it is
		// really on.
		if (behind) at = new Vector2(Screen.width - at.x, Screen.height - at.y);
		float edge = 40f * s;
		// A mark within 40 units of scale of an edge, or behind, is moved to the edge.
		bool clamp = behind || at.x < edge || at.y < edge || at.x > Screen.width - edge || at.y > Screen.height - edge;
		Vector2 mid = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
		if (clamp)
		{
			Vector2 dir = at - mid;
			if (dir.sqrMagnitude < 1f) dir = Vector2.up;
			dir.Normalize();
			// The mark goes from the screen's middle along its direction to the nearer edge: on
			// 1920x1080 with edge 40 and direction (1, 0), reach = min(920, 500/0.001) = 920, so
			// it sits at x = 1880.
			float reach = Mathf.Min((Screen.width * 0.5f - edge) / Mathf.Max(0.001f, Mathf.Abs(dir.x)), (Screen.height * 0.5f - edge) / Mathf.Max(0.001f, Mathf.Abs(dir.y)));
			at = mid + dir * reach;
		}
		Line(new Vector2(from2d.x, from2d.y), at, new Color(0.95f, 0.8f, 0.45f, 0.75f), 2f * s);
		// A mark at the edge is drawn smaller than one on the place.
		float r = (clamp ? 16f : 22f) * s;
		GUI.color = new Color(1f, 0.82f, 0.4f, 0.45f);
		GUI.DrawTexture(new Rect(at.x - r * 1.8f, at.y - r * 1.8f, r * 3.6f, r * 3.6f), _soft);
		GUI.color = new Color(1f, 0.85f, 0.5f, 0.95f);
		GUI.DrawTexture(new Rect(at.x - r, at.y - r, r * 2f, r * 2f), _ring);
		GUI.color = Color.white;
		// The distance is the full 3D distance from the player to the place.
		int metres = Mathf.RoundToInt(Vector3.Distance(me.transform.position, world));
		Text(new Rect(at.x - 90f * s, at.y + r + 2f * s, 180f * s, 20f * s), what + " · " + metres + " м", _small, Bright, 13f * s);
	}

	private static void Line(Vector2 a, Vector2 b, Color c, float width)
	{
		Vector2 d = b - a;
		float length = d.magnitude;
		// A line under one pixel long is not drawn.
		if (length < 1f) return;
		Matrix4x4 keep = GUI.matrix;
		// The white texture is stretched along x and turned about its start, and the saved matrix
		// is put back after.
		GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
		GUI.color = c;
		GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, length, width), Texture2D.whiteTexture);
		GUI.matrix = keep;
		GUI.color = Color.white;
	}

	private static float PlateTop(Vector2 c, float ringR, float h, float s)
	{
		float below = c.y + (ringR + PlateOut) * s + 14f * s;
		// The plate goes below the ring when it fits on screen, else above it, and never above 4
		// px from the top.
		if (below + h <= Screen.height - 4f) return below;
		return Mathf.Max(4f, c.y - (ringR + PlateOut) * s - h - 14f * s);
	}

	private static void Textures()
	{
		// Styles are made only from inside OnGUI, where GUI.skin can be read.
		if (_num == null)
			_num = new GUIStyle(GUI.skin.label) { font = BookArt.Words, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
		if (_title == null)
		{
			_title = new GUIStyle(GUI.skin.label) { font = BookArt.Words, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = true, clipping = TextClipping.Overflow };
			_small = new GUIStyle(GUI.skin.label) { font = BookArt.Words, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true, clipping = TextClipping.Overflow };
		}
		// Textures are made once and hidden from saving and unloading.
		if (_disc == null) _disc = Round(256, false);
		if (_soft == null) _soft = Round(128, true);
		if (_ring == null) _ring = Ring(128, 0.14f);
	}

	private static void Disc(Vector2 c, float r, Color fill, Color rim)
	{
		// The rim is the same disc 1.5 px larger drawn under the fill, so only a thin ring of it
		// shows.
		float outer = r + 1.5f;
		GUI.color = rim;
		GUI.DrawTexture(new Rect(c.x - outer, c.y - outer, outer * 2f, outer * 2f), _disc);
		GUI.color = fill;
		GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2f, r * 2f), _disc);
		GUI.color = Color.white;
	}

	private static void Text(Rect r, string text, GUIStyle st, Color col, float size)
	{
		// The font never goes under 8, whatever the scale.
		st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
		st.normal.textColor = col;
		GUI.Label(r, text, st);
	}

	private static Texture2D Ring(int size, float thick)
	{
		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
		Color32[] px = new Color32[size * size];
		float half = size * 0.5f;
		float inner = half * (1f - thick);
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				float dx = x + 0.5f - half;
				float dy = y + 0.5f - half;
				float d = Mathf.Sqrt(dx * dx + dy * dy);
				// The first factor fades the outer edge and the second the inner one, each over
				// about one pixel; at 128 and 0.14 the band runs from about 55 to 63 pixels out.
				float alpha = Mathf.Clamp01(half - 1f - d + 0.5f) * Mathf.Clamp01(d - inner + 0.5f);
				px[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
			}
		tex.SetPixels32(px);
		tex.Apply(false, true);
		return tex;
	}

	private static Texture2D Round(int size, bool soft)
	{
		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
		Color32[] px = new Color32[size * size];
		float half = size * 0.5f;
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				float dx = x + 0.5f - half;
				float dy = y + 0.5f - half;
				float d = Mathf.Sqrt(dx * dx + dy * dy);
				// Soft gives (1 - d/half) squared, a glow that fades to nothing at the edge; hard
				// gives a full disc with a one-pixel faded rim.
				float alpha = soft ? Mathf.Clamp01(1f - d / half) : Mathf.Clamp01(half - 1f - d + 0.5f);
				if (soft) alpha *= alpha;
				px[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
			}
		tex.SetPixels32(px);
		tex.Apply(false, true);
		return tex;
	}
}
}
