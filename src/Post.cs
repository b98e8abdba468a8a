/*
 * Mail between two players on one server, built on routed RPCs: the sender's Ask pings everyone,
 * the Pong answers fill a peer list, and Send saves a trip record with the character, publishes an
 * outbound line on the player's networked object, and sends the letter or packed item. The
 * recipient queues it in Incoming and works only the head each frame, handing it over once the
 * drawn bird hovers in front of the player, then answers. A parcel needs one more round trip: the
 * recipient asks, the sender confirms through Apply, and only then is the item dropped. Refusals
 * and timeouts give the letter or item back from the saved trip. Tick drives all of this each
 * frame, and every record is tab-separated text in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Raven mail: Hugin or Munin carries a letter or a small item to another player on the same server.
    /// The recipient's game checks the trip with the sender before handing it over, and the answer goes back to the
    /// sender. One raven, one trip, one letter or parcel at a time.</summary>
    static class Post
    {
        /// <summary>
        /// Tag passed to Trust.SendAway and compared with Trust.AwayWhy to tell a mail flight from
        /// other reasons a raven is away; also the name given to the one-slot inventories in Pack
        /// and Unpack.
        /// </summary>
        public const string Why = "post";
        /// <summary>
        /// Clean stops appending once its output reaches MaxChars, so a cleaned letter holds at
        /// most 300 UTF-16 characters, counting any newlines it kept.
        /// </summary>
        public const int MaxChars = 300;
        public const int MaxLines = 8;
        // ---- mail ---------------------------------------------------------------------------------------------
        const string RpcPing = "RavenWatch_PostPing", RpcPong = "RavenWatch_PostPong", RpcSend = "RavenWatch_PostSend",
            RpcDone = "RavenWatch_PostDone", RpcAsk = "RavenWatch_PostAsk", RpcGo = "RavenWatch_PostGo";
        /// <summary>
        /// Keys on the player's networked object: KeyH and KeyM hold each raven's tab-separated
        /// "out" or "home" line, KeyIn holds the recipient's InCode line, and an empty string
        /// clears any of them.
        /// </summary>
        public const string KeyH = "RavenWatch_PostH", KeyM = "RavenWatch_PostM", KeyIn = "RavenWatch_PostIn";
        /// <summary>
        /// Keys in Player.m_customData under which each raven's Trip record is saved with the
        /// character, so a trip survives a save and reload.
        /// </summary>
        const string TripH = "RavenWatch_postTripH", TripM = "RavenWatch_postTripM";
        /// <summary>
        /// The parcel waiting to be sent is stored under this key as base64 produced by Pack.
        /// </summary>
        public const string ParcelKey = "RavenWatch_parcel";
        /// <summary>
        /// Kind values. Cost and LevelFor treat anything other than Parcel as a letter.
        /// </summary>
        public const int Letter = 0, Parcel = 1;
        /// <summary>
        /// Field separator for every record here. Names and outfit text have tabs replaced with
        /// spaces before joining, and Clean turns tabs into spaces, so a field cannot split a
        /// record.
        /// </summary>
        public const char Sep = '\t';

        public static int Version;                     // bumps every time the recipient list may have changed

        /// <summary>
        /// Power spent from the raven in Send before the bird leaves; Refund gives back only the
        /// letter or the item, not this cost.
        /// </summary>
        public static float LetterCost = 20f;
        public static float ParcelCost = 30f;
        /// <summary>
        /// Per-unit weight limit used by ParcelWhyNot, and the total that MaxOf divides by for
        /// coins.
        /// </summary>
        public static float MaxWeight = 2f;
        /// <summary>
        /// OnPing compares the asker's position with the player's against this. OnSend keeps a near
        /// claim up to NearRange + 30, 130 m by default, before making it a far trip.
        /// </summary>
        public static float NearRange = 100f;
        /// <summary>
        /// Metres per second for far trips: travel is distance / Speed clamped to
        /// MinTravel..MaxTravel, so 500 m gives 20 s, 2000 m gives 80 s and 100 m is raised to 15
        /// s.
        /// </summary>
        public static float Speed = 25f;
        public static float MinTravel = 15f;
        /// <summary>
        /// Also sets the far deadline in Send, MaxTravel * 2 + 150, which is 330 s with the
        /// defaults.
        /// </summary>
        public static float MaxTravel = 90f;
        /// <summary>
        /// Seconds the bird may hover in front of a busy recipient before the mail is handed over
        /// anyway.
        /// </summary>
        public static float WaitMax = 20f;
        public static int LetterLevel = 2;
        public static int ParcelLevel = 3;
        /// <summary>
        /// When on, NobodyWhy never blocks, Ask lists the local player first, and mail to oneself
        /// calls each handler directly instead of routing it.
        /// </summary>
        public static bool SelfTest = false;
        public static float HomeFlySeconds = 12f;
        /// <summary>
        /// TooLate treats mail as over this many seconds before its deadline, so the recipient
        /// gives up before the sender's own timeout refunds it.
        /// </summary>
        public static float HandMargin = 25f;
        /// <summary>
        /// How long a recipient keeps an unpacked parcel waiting for the sender's Go, in Time.time
        /// seconds.
        /// </summary>
        public static float ConfirmSeconds = 10f;

        /// <summary>
        /// Session id of this peer, compared with RPC senders and peer Uids to spot mail addressed
        /// to oneself.
        /// </summary>
        static long Me => ZDOMan.GetSessionID();

        static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Post: " + s);
        }
        // Decimals cross the wire and the per-player save as text in the invariant culture.
        static string Inv(double d) => d.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Text that does not parse reads as 0, so a damaged Trip field loads as zero instead of
        /// throwing.
        /// </summary>
        static double Dbl(string s)
        {
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
        static float Flt(string s)
        {
            float f;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0;
        }

        /// <summary>
        /// Must run once the routed RPC instance exists and before any mail moves; each name pairs
        /// one side's InvokeRoutedRPC with the handler registered here.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcPing, OnPing);
            ZRoutedRpc.instance.Register<ZPackage>(RpcPong, OnPong);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSend, OnSend);
            ZRoutedRpc.instance.Register<ZPackage>(RpcDone, OnDone);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcGo, OnGo);
        }

        /// <summary>Why there is no point opening the window for the others, or null when there is anyone to write to.
        /// Only the roster matters.</summary>
        public static string NobodyWhy()
        {
            // Without a network session there is no roster, so mail is refused outright.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return Lang.T("Пошта — лише між гравцями на одному сервері.");
            if (SelfTest) return null;
            // Counts roster entries whose user id is neither 0 nor this session, the same filter
            // Ask uses to build Peers.
            int others = 0; long me = ZDOMan.GetSessionID();
            foreach (var info in ZNet.instance.GetPlayerList())
                if (info.m_characterID.UserID != 0 && info.m_characterID.UserID != me) others++;
            if (others > 0) return null;
            return Lang.T("На сервері, крім тебе, нікого — нема кому писати.");
        }

        // ---- who the bird can name with this raven ------------------------------------------------------------
        public sealed class Peer
        {
            /// <summary>
            /// Uid is the session id RPCs are routed to; Pid is the character id from the Pong,
            /// carried in the trip and the published lines. Mod stays false until that peer answers
            /// a Ping, and Send refuses any peer without it.
            /// </summary>
            public long Uid; public long Pid; public string Name = ""; public bool Near; public bool Mod;
            public bool Open = true; public string Why = ""; // whether they take mail, and why not when they don't
        }
        /// <summary>
        /// Cleared and rebuilt by Ask and filled in by OnPong; Send takes one of these entries as
        /// the recipient.
        /// </summary>
        public static readonly List<Peer> Peers = new List<Peer>();
        public static float AskedAt = -100;
        /// <summary>
        /// True for two seconds after Ask, the window while Pongs are still arriving.
        /// </summary>
        public static bool Asking => Time.unscaledTime - AskedAt < 2f;
        /// <summary>
        /// Answers that reached the sender with no character loaded, or a refusal while dead;
        /// OnDone caps the list at 8 and TickTrips applies them later.
        /// </summary>
        static readonly List<Answered> Unread = new List<Answered>();
        /// <summary>
        /// The recipient's queue. TickIncoming works only the head, and three or more entries make
        /// Closed refuse further mail.
        /// </summary>
        public static readonly List<Coming> Incoming = new List<Coming>();
        /// <summary>
        /// Parcels unpacked on the recipient side and waiting for the sender's Go, each until its
        /// Until time.
        /// </summary>
        static readonly List<Waits> Confirming = new List<Waits>();
        /// <summary>
        /// Keeps TellWaiting to one message per mail id.
        /// </summary>
        static string _hoverToldId = "";
        /// <summary>
        /// Together with _waitWhy, holds Waiting's log to once per reason every 30 s.
        /// </summary>
        static float _waitToldAt = -100f;
        static string _waitWhy = "";

        /// <summary>
        /// Rebuilds the peer list from the roster, then broadcasts this player's position. Replies
        /// arrive later in OnPong and only update entries listed here, so a Pong from anyone
        /// missing from the roster at Ask time is ignored.
        /// </summary>
        public static void Ask()
        {
            Peers.Clear(); Version++;
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            long me = ZDOMan.GetSessionID();
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                long u = info.m_characterID.UserID;
                if (u == 0 || u == me) continue;
                Peers.Add(new Peer { Uid = u, Name = info.m_name ?? "?" });
            }
            Player me2 = Player.m_localPlayer;
            if (SelfTest && me2 != null) Peers.Insert(0, new Peer { Uid = me, Pid = me2.GetPlayerID(), Name = me2.GetPlayerName() + " (тест)", Mod = true });
            AskedAt = Time.unscaledTime;
            // With no local player the zero vector is sent, which OnPing reads as not near.
            var pkg = new ZPackage(); pkg.Write(me2 != null ? me2.transform.position : Vector3.zero);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPing, pkg);
        }

        // "I am here, near you or not; I take mail or not, and why": a peer that does not take mail is named
        // but never sent anything.
        static void OnPing(long sender, ZPackage pkg)
        {
            // Ignores its own broadcast and sends no reply while no character is loaded, so such a
            // peer stays Mod = false on the asker's side.
            Player me = Player.m_localPlayer; if (me == null || sender == ZDOMan.GetSessionID() || ZRoutedRpc.instance == null) return;
            string closed = Closed(me);
            // A missing or short position leaves the zero vector, which counts as far.
            Vector3 from = Vector3.zero; try { from = pkg.ReadVector3(); } catch { }
            var p = new ZPackage();
            p.Write(me.GetPlayerID()); p.Write(me.GetPlayerName());
            // Full 3D distance here, height included, unlike OnSend's flat distance.
            p.Write(from != Vector3.zero && Vector3.Distance(from, me.transform.position) < NearRange);
            // The write order, id, name, near, open, reason, must match OnPong's reads.
            p.Write(closed == null); p.Write(closed ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPong, p);
        }

        /// <summary>
        /// Shared by OnPing, to advertise, and OnSend, to refuse. The count includes mail already
        /// handed over, since it stays in Incoming until its 15 s cleanup.
        /// </summary>
        static string Closed(Player me)
        {
            if (Mute.SelfMuted) return Lang.T("ворони до нього не літають");
            if (Incoming.Count >= 3) return Lang.T("до нього вже летять три ворони");
            return null;
        }

        static void OnPong(long sender, ZPackage pkg)
        {
            try
            {
                // A short or malformed package throws partway and is only logged, leaving the peer
                // as it was.
                long pid = pkg.ReadLong(); string name = pkg.ReadString(); bool near = pkg.ReadBool(); bool open = pkg.ReadBool();
                // The reason is cleaned because Send shows it to the player.
                string why = Clean(pkg.ReadString());
                Peer p = Peers.Find(x => x.Uid == sender); if (p == null) return;
                p.Pid = pid; p.Near = near; p.Mod = true; p.Open = open; p.Why = why;
                // The roster name wins; the name from the Pong is used only when the roster gave
                // none.
                if (string.IsNullOrEmpty(p.Name) || p.Name == "?") p.Name = Clean(name);
                Version++;
            }
            catch (Exception e) { Log("pong: " + e.Message); }
        }

        // ---- parcels ------------------------------------------------------------------------------------------
        // Hugin and Munin carry only small items that a portal lets through, no raven gear, up to MaxWeight kg.
        // The parcel waits in the player's save until it is sent.
        public static string ParcelWhyNot(ItemDrop.ItemData item)
        {
            // Checks run in order and the first failure is returned: a raven, other RavenWatch_
            // prefabs except two exempt ones, items a portal would not pass, types that are not
            // small, then weight. Weight is per unit; MaxOf limits the stack.
            if (item == null || item.m_shared == null) return Lang.T("Нема чого слати.");
            string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            bool munin;
            if (RavenItem.IsRaven(item, out munin)) return Lang.T("Ворона ворон не носить.");
            if (drop.StartsWith("RavenWatch_", StringComparison.Ordinal) && drop != "RavenWatch_Letter" && drop != "RavenWatch_FateStone") return Lang.T("Речі воронів поштою не шлють.");
            if (!item.m_shared.m_teleportable) return Lang.T("Це навіть портал не пропускає — ворон теж не понесе.");
            var t = item.m_shared.m_itemType;
            bool small = t == ItemDrop.ItemData.ItemType.Material || t == ItemDrop.ItemData.ItemType.Consumable || t == ItemDrop.ItemData.ItemType.Trophy
                || t == ItemDrop.ItemData.ItemType.Misc || t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable || t == ItemDrop.ItemData.ItemType.Fish;
            if (!small) return Lang.T("Зброю, обладунки й знаряддя ворон не понесе — лише дрібні речі.");
            // The shown weight is rounded to one decimal, so 2.34 kg reads as 2.3.
            if (item.m_shared.m_weight > MaxWeight) return Lang.F("Заважке для ворона: {0} кг (до {1}).", Satiety.Num(Mathf.Round(item.m_shared.m_weight * 10) / 10), Satiety.Num(MaxWeight));
            return null;
        }

        // Coins are the one item sent as a stack: as many as the raven can lift. Everything else goes one at a time.
        public static bool IsCoins(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins"; }
        /// <summary>
        /// A weight near zero allows 200 coins; otherwise floor(MaxWeight / weight), at least 1.
        /// With a 0.1 kg coin and 2 kg that is 20, and the +0.001 keeps a float quotient such as
        /// 19.9999 from flooring to 19.
        /// </summary>
        public static int MaxOf(ItemDrop.ItemData item)
        {
            if (!IsCoins(item)) return 1;
            float w = item.m_shared.m_weight;
            return w <= 0.0001f ? 200 : Mathf.Max(1, Mathf.FloorToInt(MaxWeight / w + 0.001f));
        }
        // The whole item — level, quality, durability, variant — through a one-slot inventory's own save/load, so a
        // returned parcel is the thing that went out.
        public static string Pack(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            var bag = new Inventory(Why, null, 1, 1);
            var clone = item.Clone(); clone.m_equipped = false;
            if (!bag.AddItem(clone, new Vector2i(0, 0))) return "";
            var pkg = new ZPackage(); bag.Save(pkg);
            return Convert.ToBase64String(pkg.GetArray());
        }
        public static ItemDrop.ItemData Unpack(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Returns whatever sits in the bag's single slot; an empty string or a failed decode
            // or load gives null.
            try { var bag = new Inventory(Why, null, 1, 1); bag.Load(new ZPackage(Convert.FromBase64String(text))); return bag.GetItemAt(0, 0); }
            catch (Exception e) { Log("unpack: " + e.Message); return null; }
        }
        // Into the player's bag, or dropped at their feet when there is no room or they are dead.
        public static void Give(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null) return;
            // CanAddItem is checked first so a full bag falls through to the drop, which puts the
            // whole stack 0.7 m ahead of the player and 0.5 m up.
            if (!p.IsDead() && p.GetInventory().CanAddItem(item) && p.GetInventory().AddItem(item)) return;
            ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward * 0.7f + Vector3.up * 0.5f, Quaternion.identity);
        }
        /// <summary>
        /// A stack above one gets a count suffix, so 15 coins show as the name followed by ×15.
        /// </summary>
        public static string NameOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return Lang.T("річ");
            string name = Localization.instance != null ? Lang.Game(item.m_shared.m_name) : item.m_shared.m_name;
            return item.m_stack > 1 ? name + " ×" + item.m_stack : name;
        }
        /// <summary>
        /// Decodes the stored text on every call, so each call returns a newly loaded item.
        /// </summary>
        public static ItemDrop.ItemData ParcelOf(Player p) { string text; return p != null && p.m_customData.TryGetValue(ParcelKey, out text) ? Unpack(text) : null; }
        /// <summary>
        /// Null, or an item that fails to pack, removes the key instead of storing an empty value.
        /// </summary>
        public static void SetParcel(Player p, ItemDrop.ItemData item) { if (p != null) { string text = item != null ? Pack(item) : ""; if (string.IsNullOrEmpty(text)) p.m_customData.Remove(ParcelKey); else p.m_customData[ParcelKey] = text; } }

        // ---- text ---------------------------------------------------------------------------------------------
        // Whitelist, not blacklist: at most MaxLines lines and MaxChars characters, no control characters, and, when
        // a font is given, only characters that font (or its fallbacks) can draw.
        public static string Clean(string text, TMP_FontAsset font = null)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length); int lines = 1;
            // The length cap is tested before each character, so output stops at MaxChars even
            // mid-word. For example "a\r\nb\tc" comes out as "a\nb c".
            for (int i = 0; i < text.Length && sb.Length < MaxChars; i++)
            {
                char c = text[i];
                if (char.IsSurrogate(c) || c == '\r') continue;     // one letter per character; no stray half‑pair
                // Newlines past the eighth line are dropped, so the text of a ninth line runs on
                // at the end of line eight.
                if (c == '\n') { if (lines < MaxLines) { lines++; sb.Append(c); } continue; }
                // Tabs become spaces before the control check, so they survive and can no longer
                // split Sep-joined records.
                if (c == '\t') c = ' ';
                if (char.IsControl(c)) continue;
                // Spaces are always kept even when the font lacks them; other characters need a
                // glyph in the font or its fallbacks.
                if (font != null && c != ' ' && !font.HasCharacter(c, true)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- the trip record ----------------------------------------------------------------------------------
        static Trip TripOf(Player p, bool munin)
        {
            string text;
            return p != null && p.m_customData.TryGetValue(munin ? TripM : TripH, out text) ? Trip.Read(text) : null;
        }

        /// <summary>
        /// Passing null removes the key; otherwise the record is overwritten with its current text.
        /// </summary>
        static void Save(Player p, bool munin, Trip t)
        {
            if (p == null) return;
            if (t == null) p.m_customData.Remove(munin ? TripM : TripH); else p.m_customData[munin ? TripM : TripH] = t.Write();
        }

        // A raven is carrying while a trip of it is on record, until it is home.
        public static bool Carrying(Player p, bool munin) { return TripOf(p, munin) != null; }
        /// <summary>
        /// Sums the stacks of every letter item in the bag.
        /// </summary>
        public static int Letters(Player p) { int n = 0; if (p == null) return 0;
            foreach (var i in p.GetInventory().GetAllItems()) if (i.m_dropPrefab != null && i.m_dropPrefab.name == "RavenWatch_Letter") n += i.m_stack;
            return n; }
        /// <summary>
        /// Removes one letter from the first stack found; Send calls it only after Letters has
        /// found at least one.
        /// </summary>
        static bool TakeLetter(Player p) {
            foreach (var i in p.GetInventory().GetAllItems()) if (i.m_dropPrefab != null && i.m_dropPrefab.name == "RavenWatch_Letter") { p.GetInventory().RemoveOneItem(i); return true; }
            return false; }
        /// <summary>
        /// Builds a new single letter from the prefab's item data and does nothing if the prefab or
        /// player is missing.
        /// </summary>
        static void GiveLetterBack(Player p)
        {
            var prefab = RavenItem.Letter;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || p == null) return;
            var back = drop.m_itemData.Clone(); back.m_dropPrefab = prefab; back.m_stack = 1;
            Give(p, back);
        }

        public static float Cost(int kind) { return kind == Parcel ? ParcelCost : LetterCost; }
        public static int LevelFor(int kind) { return kind == Parcel ? ParcelLevel : LetterLevel; }
        /// <summary>
        /// All of these must hold for the worn raven: it belongs to p, it is active, and its trust
        /// level reaches the level for this kind.
        /// </summary>
        public static bool LevelOk(Player p, bool munin, int kind)
        {
            var worn = Trust.Worn(munin);
            return p != null && worn != null && !Trust.Stranger(worn, p) && Trust.Active(worn) && Trust.Level(worn) >= LevelFor(kind);
        }

        /// <summary>Why mail is still locked when a raven is worn but neither has reached the letter level, or null.</summary>
        public static string LockedWhy(Player p)
        {
            // No raven worn at all gives null, so the lock message shows only when a worn raven is
            // still below the letter level.
            if (p == null || (Trust.Worn(false) == null && Trust.Worn(true) == null)) return null;
            if (LevelOk(p, false, Letter) || LevelOk(p, true, Letter)) return null;
            return Lang.F("Відкриється, коли ворон дійде {0}-го рівня довіри.", LetterLevel);
        }

        /// <summary>Why this raven cannot take the mail right now, or null when it can. One reason, the first that
        /// applies.</summary>
        public static string RavenWhyNot(Player p, bool munin, int kind)
        {
            var worn = Trust.Worn(munin);
            string name = Plugin.RavenName(munin);
            if (p == null || worn == null) return Lang.F("{0} не сидить у тебе на плечі.", name);
            if (Trust.Stranger(worn, p)) return Lang.F("{0} не твій — і пошту не понесе.", name);
            if (!Trust.Active(worn)) return Lang.F("{0} ще спить.", name);
            if (Trust.Level(worn) < LevelFor(kind))
                return kind == Parcel ? Lang.F("Посилку — з {0}-го рівня довіри.", ParcelLevel) : Lang.F("Лист — з {0}-го рівня довіри.", LetterLevel);
            // Carrying is checked before Away, so a raven out on a mail trip reports the mail
            // rather than Trust's away text.
            if (Carrying(p, munin)) return Lang.F("{0} ще не повернувся з минулою поштою.", name);
            if (Trust.Away(worn)) return Trust.AwayText(munin, worn);
            if (Satiety.Zone(worn) == 0) return Lang.F("{0} голодує — не долетить. Нагодуй його.", name);
            if (!Shoulder.Free(p, munin)) return Lang.F("{0} зараз не на плечі.", name);
            return null;
        }
        // A few words for the button, not a sentence.
        public static string RavenWhyShort(Player p, bool munin, int kind)
        {
            var worn = Trust.Worn(munin);
            if (p == null || worn == null) return Lang.T("не на плечі");
            if (Trust.Stranger(worn, p)) return Lang.T("чужий");
            if (!Trust.Active(worn)) return Lang.T("спить");
            if (Trust.Level(worn) < LevelFor(kind)) return Lang.F("з {0}-го рівня довіри", LevelFor(kind));
            if (Carrying(p, munin)) return Lang.T("ще з поштою");
            // An away raven that sits on a perch with no time left shows the perch's word;
            // otherwise it reads as flown off.
            if (Trust.Away(worn)) return Perches.On(worn) && Trust.AwayLeft(worn) <= 0 ? Perches.OnWord(worn) : Lang.T("відлетів");
            if (Satiety.Zone(worn) == 0) return Lang.T("голодує");
            if (!Shoulder.Free(p, munin)) return Lang.T("не на плечі");
            return null;
        }
        public static string PlaceWhyShort(Player p)
        {
            if (p == null || p.IsDead()) return Lang.T("після смерті");
            if (p.IsTeleporting()) return Lang.T("портал");
            // A height above 3000 is treated the same as the underground flag.
            if (Senses.Underground || p.transform.position.y > 3000f) return Lang.T("під землею");
            if (Senses.Indoors) return Lang.T("під дахом");
            return null;
        }
        /// <summary>
        /// Sentence form of PlaceWhyShort, with the same checks in the same order.
        /// </summary>
        public static string PlaceWhyNot(Player p)
        {
            if (p == null || p.IsDead()) return Lang.T("Мертвим пошта не ходить.");
            if (p.IsTeleporting()) return Lang.T("Почекай, доки портал тебе відпустить.");
            if (Senses.Underground || p.transform.position.y > 3000f)
                return Lang.T("Під землею ворон дороги не знайде. Вийди під небо.");
            if (Senses.Indoors) return Lang.T("Під дахом ворон не злетить. Вийди надвір.");
            return null;
        }

        /// <summary>The sender's end: note the trip, send the bird. Returns null when the raven has set out.</summary>
        public static string Send(Player p, bool munin, int kind, Peer to, string text)
        {
            // Place checks come before the raven's; the first reason found is returned and nothing
            // has been spent yet.
            string why = PlaceWhyNot(p) ?? RavenWhyNot(p, munin, kind);
            if (why != null) return why;
            if (to == null) return Lang.T("Обери, кому.");
            if (!to.Mod) return Lang.F("У {0} нема RavenWatch — ворон не знайде дороги.", to.Name);
            if (!to.Open) return Lang.F("{0}: {1}.", to.Name, to.Why);
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return Lang.T("Пошта — лише між гравцями на одному сервері.");
            bool here = false;
            // The roster is checked again because Peers may be stale since Ask; a self-test peer
            // counts as present.
            foreach (var info in ZNet.instance.GetPlayerList()) if (info.m_characterID.UserID == to.Uid) here = true;
            if (to.Uid == Me) here = true;
            if (!here) return Lang.F("{0} уже нема на сервері.", to.Name);
            ItemDrop.ItemData parcel = null;
            // The letter is cleaned against the book's font, so glyphs it cannot draw are dropped
            // before sending, and a letter left with only whitespace is refused.
            if (kind == Letter) { text = Clean(text, BookArt.Italic ?? BookArt.Body); if (text.Trim().Length == 0) return Lang.T("Лист порожній — напиши щось."); if (Letters(p) <= 0) return Lang.T("Нема пергаменту. Його продає Хальдор."); }
            else
            {
                parcel = ParcelOf(p); if (parcel == null) return Lang.T("Посилка порожня — поклади туди річ.");
                // The stored parcel is checked again at send time against the current rules.
                string naw = ParcelWhyNot(parcel); if (naw != null) return naw;
                text = "";
            }
            string item = kind == Parcel ? Pack(parcel) : "";
            if (kind == Parcel && item.Length == 0) return Lang.T("Цю річ ворон не підхопить.");
            var raven = Trust.Worn(munin);
            // Failure returns an empty string, not null, so the caller treats it as not sent even
            // though no message is given.
            if (!Power.Spend(p, munin, Cost(kind))) return "";   // the raven carries it now, wherever it goes, so it is spent now
            if (kind == Letter) TakeLetter(p);
            else { PostParcel.Drop(); SetParcel(p, null); }
            Vector3 at = p.transform.position;
            // Mail to oneself is always a far trip.
            bool near = to.Near && to.Uid != Me;
            Vector3 aim = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            // Heading in degrees from Atan2(x, z): a view along +x gives 90, along +z gives 0, and
            // a near-vertical view falls back to the body's yaw.
            float dir = new Vector2(aim.x, aim.z).sqrMagnitude > 0.01f ? Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg : p.transform.eulerAngles.y;
            double now = WorldTime.Now;
            // The id is the first 12 hex digits of a new GUID. Near trips get 120 s to be answered
            // and far ones 330 s with the defaults.
            var t = new Trip { Id = Guid.NewGuid().ToString("N").Substring(0, 12), TargetUid = to.Uid, TargetPid = to.Pid,
                TargetName = to.Name, Kind = kind, Deadline = now + (near ? 120f : MaxTravel * 2f + 150f), Near = near, Dir = dir, Item = item,
                World = WorldUid() };
            // Saved before the raven leaves and before the RPC, so if anything later fails the
            // trip is still on record and TickTrips refunds it at the deadline.
            Save(p, munin, t);
            // Away time is the deadline span plus 60 s, 390 s for a default far trip; Apply sets
            // it again when the answer comes.
            Trust.SendAway(raven, (float)(t.Deadline - now) + 60, Why);
            string itemName = kind == Letter ? "RavenWatch_Letter" : parcel.m_dropPrefab != null ? parcel.m_dropPrefab.name : ""; // prefab name
            ZDO z = NetFlag.Zdo(p, true);
            // The "out" line carries state, id, recipient character id, heading, carried prefab,
            // start time, kind and near flag on the player's networked object.
            if (z != null) z.Set(munin ? KeyM : KeyH, string.Join(Sep.ToString(), new[] { "out", t.Id, t.TargetPid.ToString(CultureInfo.InvariantCulture), Inv(dir),
                itemName, Inv(now), kind.ToString(), near ? "1" : "0" }));
            // The write order must match OnSend's reads field for field.
            var pkg = new ZPackage(); pkg.Write(t.Id); pkg.Write(p.GetPlayerName()); pkg.Write(p.GetPlayerID()); pkg.Write(munin); pkg.Write(kind);
            pkg.Write(text); pkg.Write(t.Item); pkg.Write(itemName);
            // The raven's outfit, wear and trust level, so the recipient draws the bird as it set out.
            pkg.Write(Outfits.Code(raven)); pkg.Write(RavenWear.Code(raven)); pkg.Write(Math.Max(1, Trust.Level(raven)));
            pkg.Write(at); pkg.Write(near); pkg.Write(t.Deadline);
            // Mail to oneself runs the handler directly on a fresh package over the same bytes, so
            // reading starts at the beginning.
            if (to.Uid == Me) OnSend(Me, new ZPackage(pkg.GetArray()));
            else ZRoutedRpc.instance.InvokeRoutedRPC(to.Uid, RpcSend, pkg);
            Log((munin ? "Munin" : "Hugin") + " off with " + (kind == Letter ? "a letter" : "a parcel (" + itemName + ")")
                + " to " + to.Name + (near ? " (near)" : " (far)") + ", id " + t.Id);
            RavenMsg.Center(p, kind == Letter ? Lang.F("{0} полетів із листом до {1}.", Plugin.RavenName(munin), to.Name) : Lang.F("{0} полетів із посилкою до {1}.", Plugin.RavenName(munin), to.Name), 1);
            // Saving now writes the spent letter or parcel and the new trip record together.
            SaveProfile();
            return null;
        }

        /// <summary>
        /// 0 when there is no network session, which TickTrips treats as an unknown world.
        /// </summary>
        static long WorldUid() { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; }
        static void SaveProfile()
        { try { if (Game.instance != null) Game.instance.SavePlayerProfile(false, false); } catch (Exception e) { Log("save: " + e.Message); } }

        /// <summary>
        /// The sender's side of the recipient's Answer: id, ok flag and the recipient's travel
        /// time.
        /// </summary>
        static void OnDone(long sender, ZPackage pkg)
        {
            string id; bool ok; float travel = 0;
            try { id = pkg.ReadString(); ok = pkg.ReadBool(); travel = pkg.ReadSingle(); } catch { return; }
            Player me = Player.m_localPlayer;
            // With no character loaded, or a refusal while dead, the answer is queued (up to 8;
            // extra ones are dropped) for TickTrips. An acceptance while dead is applied at once,
            // since only a refusal gives items back.
            if (me == null || me.IsDead() && !ok) { if (Unread.Count < 8) Unread.Add(new Answered { Sender = sender, Id = id, Ok = ok, Travel = travel }); return; }
            Apply(me, sender, id, ok, travel);
        }

        /// <summary>
        /// Matches a raven whose trip is still pending, has this id and was sent to this sender;
        /// any other answer, including a repeat, changes nothing.
        /// </summary>
        static void Apply(Player p, long sender, string id, bool ok, float travel)
        {
            foreach (bool munin in new[] { false, true })
            {
                Trip t = TripOf(p, munin);
                if (t == null || t.Id != id || t.State != 0 || sender != t.TargetUid) continue;
                double now = WorldTime.Now;
                // Far trips take the recipient's travel time clamped to 15..90 s with the
                // defaults, so the way home matches the way out; near trips return at once.
                t.Travel = t.Near ? 0 : Mathf.Clamp(travel, MinTravel, MaxTravel);
                if (ok) t.State = 1;
                else { t.State = 2; Refund(p, t); }
                t.HomeAt = now + (t.Near ? 0 : t.Travel);
                Save(p, munin, t);
                // The raven flies the answer home too, as long as it is still out on this trip.
                var raven = Trust.Worn(munin);
                // The raven is re-timed only while it is still away for mail: time to home plus 45
                // s.
                if (raven != null && Trust.AwayWhy(raven) == Why) Trust.SendAway(raven, (float)(t.HomeAt - now) + 45, Why);
                Log("answer for " + id + ": " + (ok ? "handed over" : "not taken") + ", home in " + Mathf.RoundToInt((float)(t.HomeAt - now)) + " s");
                if (ok) SaveProfile();
            }
        }

        // The sender's end, asked by the recipient before a parcel is dropped: is the trip still on, then confirm.
        static void OnAsk(long sender, ZPackage pkg)
        {
            string id; float travel = 0;
            try { id = pkg.ReadString(); travel = pkg.ReadSingle(); } catch { return; }
            Player me = Player.m_localPlayer; bool taken = false;
            if (me != null) foreach (bool munin in new[] { false, true })
                {
                    Trip t = TripOf(me, munin);
                    // A trip within 5 s of its deadline is refused, so the sender's own timeout
                    // cannot also refund an item the recipient is about to drop.
                    if (t == null || t.Id != id || t.State != 0 || sender != t.TargetUid || WorldTime.Now > t.Deadline - 5) continue;
                    // Acceptance runs the same Apply as a letter's answer, so the parcel counts as
                    // delivered before the recipient drops it.
                    Apply(me, sender, id, true, travel); taken = true;
                }
            Log("asked to drop parcel " + id + ": " + (taken ? "yes" : "no"));
            var pkg2 = new ZPackage(); pkg2.Write(id); pkg2.Write(taken);
            // Mail to oneself answers through OnGo directly instead of routing.
            if (sender == Me) OnGo(Me, new ZPackage(pkg2.GetArray()));
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGo, pkg2);
        }

        // ---- sender's end: check on the trip ------------------------------------------------------------------
        // Whatever was not taken comes back to its sender.
        static void Refund(Player p, Trip t)
        {
            if (t.Kind == Letter) GiveLetterBack(p); else Give(p, Unpack(t.Item));
            // Clearing Item keeps a second Refund from returning the parcel again.
            t.Item = "";
        }

        /// <summary>
        /// Runs when a raven is home: it clears the published line and the saved trip, refunds a
        /// trip still pending, then tells the player how it went.
        /// </summary>
        public static void Back(Player p, bool munin, ItemDrop.ItemData item)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z != null) z.Set(munin ? KeyM : KeyH, "");
            Trip t = TripOf(p, munin);
            // The record is read before it is removed so the message can still use it.
            Save(p, munin, null);
            if (p == null) return;
            if (t == null) { RavenMsg.Center(p, Lang.F("{0} повернувся на плече.", Plugin.RavenName(munin)), 1); return; }
            if (t.State == 0) { t.State = 2; Refund(p, t); }
            string what = t.Kind == Letter ? Lang.T("лист") : Lang.T("посилка");
            if (t.State == 1) { RavenMsg.Center(p, Lang.F("{0} повернувся: {1} — у {2}.", Plugin.RavenName(munin), what, t.TargetName), 1); return; }
            RavenMsg.Center(p, t.Kind == Letter
                ? Lang.F("{0} повернувся з листом: {1} його не взяв. Пергамент знову в тебе.", Plugin.RavenName(munin), t.TargetName)
                : Lang.F("{0} повернувся з посилкою: {1} її не взяв. Річ знову в тебе.", Plugin.RavenName(munin), t.TargetName), 1);
        }

        /// <summary>
        /// A pending trip says what is being carried and to whom; an answered one says the raven is
        /// flying back.
        /// </summary>
        public static string AwayText(Player p, bool munin, ItemDrop.ItemData item)
        {
            Trip t = TripOf(p, munin);
            if (t == null) return Lang.F("{0} повертається з пошти.", Plugin.RavenName(munin));
            if (t.State == 0)
                return t.Kind != Letter ? Lang.F("{0} несе посилку до {1}.", Plugin.RavenName(munin), t.TargetName) : Lang.F("{0} несе лист до {1}.", Plugin.RavenName(munin), t.TargetName);
            return Lang.F("{0} летить назад від {1}.", Plugin.RavenName(munin), t.TargetName);
        }

        /// <summary>
        /// Any state other than pending, or no record at all, reads as returning.
        /// </summary>
        public static string AwayWord(Player p, bool munin)
        {
            Trip t = TripOf(p, munin);
            if (t == null || t.State != 0) return Lang.T("повертається");
            return t.Kind != Letter ? Lang.T("несе посилку") : Lang.T("несе лист");
        }

        /// <summary>
        /// Applies queued answers first, then for each raven times out pending trips and walks
        /// answered ones home: land once HomeAt passes, publish "home", then end the flight when
        /// the bird reaches the player.
        /// </summary>
        static void TickTrips(Player p)
        {
            if (Unread.Count > 0)
            {
                var queued = new List<Answered>(Unread); Unread.Clear();
                foreach (var a in queued) Apply(p, a.Sender, a.Id, a.Ok, a.Travel);
            }
            double now = WorldTime.Now; long world = WorldUid();
            foreach (bool munin in new[] { false, true })
            {
                Trip t = TripOf(p, munin); if (t == null) continue;
                var raven = Trust.Worn(munin);

                if (t.State == 0)   // no answer by the deadline, a deadline out of reach, or another world: it comes back
                    if (now > t.Deadline || t.Deadline - now > 14400 || t.World != 0 && world != 0 && t.World != world)
                    { t.State = 2; Refund(p, t); t.HomeAt = now; Save(p, munin, t); Log("no answer for " + t.Id + " by the deadline: it comes back with it"); }

                if (t.State != 0)
                {
                    // With no raven worn the record is kept until 600 s past the deadline, so a
                    // raven equipped again before then can still finish the trip.
                    if (raven == null) { if (now > t.Deadline + 600) Save(p, munin, null); continue; }
                    if (Trust.AwayWhy(raven) != Why) { Back(p, munin, raven); continue; }   // it came home on its own
                    if (!t.Home && now >= t.HomeAt)
                    {
                        t.Home = true; Save(p, munin, t);   // updated first: a refused landing retried, not re-done
                        // Near trips skip the place check.
                        if (!t.Near && PlaceWhyNot(p) != null) Trust.SendAway(raven, 1, Why); // wait until it can come
                        else
                        {
                            ZDO z = NetFlag.Zdo(p, true);
                            // The "home" line has the same eight fields as "out" with an empty
                            // prefab name and the outbound heading.
                            if (z != null) z.Set(munin ? KeyM : KeyH, string.Join(Sep.ToString(), new[] { "home", t.Id, t.TargetPid.ToString(CultureInfo.InvariantCulture),
                                Inv(t.Dir), "", Inv(now), t.Kind.ToString(), t.Near ? "1" : "0" }));
                            // Near birds get 30 s to land and far ones HomeFlySeconds + 8, 20 s
                            // with the default.
                            Trust.SendAway(raven, t.Near ? 30 : HomeFlySeconds + 8, Why);
                        }
                        continue;
                    }
                    // Once the bird is within 10 m of the player with more than 1.5 s left, the
                    // away time is cut to 1 s.
                    if (t.Home && Trust.AwayLeft(raven) > 1.5f && PostBird.HomeNear(p.GetPlayerID(), munin, p, 10f)) Trust.SendAway(raven, 1, Why); // reached the player
                }
            }
        }

        // ---- recipient's end ----------------------------------------------------------------------------------
        static bool TooLate(Coming c) { return c.Deadline > 0 && WorldTime.Now > c.Deadline - HandMargin; }

        // The sender's word on a parcel waiting to be dropped.
        static void OnGo(long sender, ZPackage pkg)
        {
            string id; bool ok;
            try { id = pkg.ReadString(); ok = pkg.ReadBool(); } catch { return; }
            // Matched on both id and sender, so a Go from another peer with the same id is
            // ignored.
            Waits w = Confirming.Find(x => x.C.Id == id && x.C.FromUid == sender);
            if (w == null) return;
            Confirming.Remove(w);
            Player me = Player.m_localPlayer;
            // A no, or no character loaded, drops nothing; the waiting item is discarded on this
            // side.
            if (!ok || me == null)
            {
                if (me != null) GoneBack(me, w.C);
                Log("parcel " + id + ": its sender said no");
                return;
            }
            // The whole stack falls at the point fixed in Hand.
            ItemDrop.DropItem(w.Item, w.Item.m_stack, w.At, Quaternion.identity);
            RavenMsg.Center(me, Lang.F("Посилка від {0}: {1}.", w.C.From, NameOf(w.Item)) + "\n" + Plugin.RavenName(w.C.Munin) + ": «" + w.Line + "»", 2);
            Log("parcel from " + w.C.From + " dropped: " + NameOf(w.Item));
        }

        /// <summary>
        /// Shown when the mail cannot be handed over because its sender is gone or the answer was
        /// no.
        /// </summary>
        static void GoneBack(Player me, Coming c)
        {
            RavenMsg.Center(me, Lang.F("{0} покружляв і полетів назад: {1} уже нема у світі.", Plugin.RavenName(c.Munin), c.From), 1);
        }

        /// <summary>
        /// Walks backwards so RemoveAt skips nothing; Until was set with Time.time, the same clock
        /// checked here.
        /// </summary>
        static void TickConfirming(Player me)
        {
            for (int i = Confirming.Count - 1; i >= 0; i--)
            {
                if (Time.time < Confirming[i].Until) continue;
                Waits w = Confirming[i]; Confirming.RemoveAt(i);
                Log("parcel " + w.C.Id + ": no word from its sender in time, not dropped");
                if (me != null) GoneBack(me, w.C);
            }
        }

        /// <summary>
        /// The recipient's side: reads the package written by Send, refuses when closed, repeated
        /// or too late, otherwise works out the arrival and queues it.
        /// </summary>
        static void OnSend(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            var c = new Coming { FromUid = sender };
            try
            {
                c.Id = pkg.ReadString(); c.From = pkg.ReadString(); c.FromPid = pkg.ReadLong(); c.Munin = pkg.ReadBool(); c.Kind = pkg.ReadInt();
                c.Text = pkg.ReadString(); c.Item = pkg.ReadString(); c.Carry = pkg.ReadString();
                // The level is clamped to 1..7 whatever the sender wrote.
                c.Outfit = pkg.ReadString(); c.Wear = pkg.ReadString(); c.Level = Mathf.Clamp(pkg.ReadInt(), 1, 7);
                c.FromPos = pkg.ReadVector3(); c.Near = pkg.ReadBool(); c.Deadline = pkg.ReadDouble();
                c.Text = Clean(c.Text);
                if (ZNet.instance != null)
                    foreach (var info in ZNet.instance.GetPlayerList())
                        if (info.m_characterID.UserID == sender && !string.IsNullOrEmpty(info.m_name)) c.From = info.m_name;
                c.From = Clean(c.From);
                // Refusals are answered at once, so the sender refunds without waiting for its
                // deadline.
                if (me == null || Closed(me) != null || Incoming.Exists(x => x.Id == c.Id) || TooLate(c)) { Answer(c, false); return; }
                // Flat distance on x and z only; height is ignored.
                Vector3 d = new Vector3(c.FromPos.x - me.transform.position.x, 0, c.FromPos.z - me.transform.position.z);
                float dist = d.magnitude;
                // A near claim is dropped beyond NearRange + 30 m, 130 m by default.
                if (c.Near && dist > NearRange + 30) c.Near = false;
                // With the defaults, 500 m gives 20 s; the result is sent back in Answer and sets
                // the sender's return time.
                c.Travel = c.Near ? 0 : Mathf.Clamp(dist / Mathf.Max(1, Speed), MinTravel, MaxTravel);
                // Heading from the recipient toward the sender; under 1 m apart a random heading
                // is used.
                c.Dir = d.sqrMagnitude > 1 ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : UnityEngine.Random.Range(0f, 360f);
                // A far bird counts as arrived 6 s before its travel time ends, at least 3 s: 20 s
                // of travel gives 14 s, the 15 s minimum gives 9 s.
                c.ArriveAt = Time.time + (c.Near ? 0 : Mathf.Max(3, c.Travel - 6));
                // The cutoff is 80 s for near mail and travel + 100 s for far mail; past it
                // TickIncoming refuses the mail.
                c.Cutoff = Time.time + (c.Near ? 80 : c.Travel + 100);
                Incoming.Add(c);
                me.Message(MessageHud.MessageType.TopLeft, c.Kind == Letter
                    ? Lang.F("{0} від {1} летить до тебе з листом.", Plugin.RavenName(c.Munin), c.From)
                    : Lang.F("{0} від {1} летить до тебе з посилкою.", Plugin.RavenName(c.Munin), c.From), 0, RavenItem.Icon(c.Munin), false);
                Log("coming: " + (c.Kind == Letter ? "a letter" : "a parcel") + " from " + c.From + " by " + (c.Munin ? "Munin" : "Hugin")
                    + (c.Near ? " (near)" : ", in " + Mathf.RoundToInt(c.ArriveAt - Time.time) + " s") + ", id " + c.Id);
            }
            catch (Exception e) { Log("a letter that could not be read: " + e.Message); }
        }

        /// <summary>
        /// Sends the outcome and this side's travel time to the sender's OnDone; a sender uid of 0
        /// gets nothing.
        /// </summary>
        static void Answer(Coming c, bool ok)
        {
            if (ZRoutedRpc.instance == null || c.FromUid == 0) return;
            var pkg = new ZPackage(); pkg.Write(c.Id); pkg.Write(ok); pkg.Write(c.Travel);
            if (c.FromUid == Me) OnDone(Me, new ZPackage(pkg.GetArray()));
            else ZRoutedRpc.instance.InvokeRoutedRPC(c.FromUid, RpcDone, pkg);
        }

        /// <summary>
        /// 13 fields. The state argument is the published stage, 0 while coming in and 1 once
        /// handed over or given up, and is separate from c.State.
        /// </summary>
        static string InCode(Coming c, int state)
        {
            return string.Join(Sep.ToString(), new[] { c.Id, c.Munin ? "1" : "0", c.Level.ToString(), c.Outfit.Replace('\t', ' '), c.Wear.Replace('\t', ' '),
                c.Carry, Inv(c.Dir), c.Close ? "1" : "0", state.ToString(), Inv(WorldTime.Now), c.Near ? "1" : "0",
                c.FromPid.ToString(CultureInfo.InvariantCulture), c.Kind.ToString() });
        }

        /// <summary>
        /// Null or an empty code clears the line.
        /// </summary>
        static void Publish(Player me, string code)
        {
            ZDO z = NetFlag.Zdo(me, true);
            if (z != null) z.Set(KeyIn, code ?? "");
        }

        /// <summary>
        /// Any open window, typing, chat focus, a fight, attacking or blocking counts as busy; the
        /// reason is only logged.
        /// </summary>
        static string BusyWhy(Player me)
        {
            if (Senses.Fight) return "a fight";
            if (me.InAttack() || me.IsBlocking()) return "attacking or blocking";
            if (InventoryGui.IsVisible()) return "the bag open";
            if (Minimap.IsOpen()) return "the map open";
            if (Menu.IsVisible()) return "the menu open";
            if (TextInput.IsVisible() || Console.IsVisible()) return "typing";
            if (Chat.instance != null && Chat.instance.HasFocus()) return "the chat";
            if (RavenBook.LetterOpen) return "a letter being read";
            if (StoreGui.IsVisible()) return "a window (trader, the book, a nest)";
            return null;
        }

        /// <summary>
        /// One message per mail id, however many frames the bird waits.
        /// </summary>
        static void TellWaiting(Player me, Coming c)
        {
            if (_hoverToldId == c.Id) return;
            _hoverToldId = c.Id;
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} від {1} чекає перед тобою, поки ти звільнишся.", Plugin.RavenName(c.Munin), c.From), 0, RavenItem.Icon(c.Munin), false);
        }

        /// <summary>
        /// While any of these holds, handing over waits and only the cutoff or TooLate ends the
        /// wait.
        /// </summary>
        static string Away(Player me)
        {
            if (me.IsDead()) return "dead";
            if (me.IsTeleporting()) return "in a portal";
            if (me.InBed()) return "in bed";
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(me.transform.position)) return "the ground not loaded";
            return null;
        }

        /// <summary>
        /// The same reason is logged at most once every 30 s; a new reason logs at once.
        /// </summary>
        static void Waiting(Coming c, string why)
        {
            if (why == _waitWhy && Time.time - _waitToldAt < 30) return;
            _waitToldAt = Time.time; _waitWhy = why;
            Log("letter " + c.Id + " waits: " + why);
        }

        /// <summary>
        /// Works only the head of the queue, so mail is handed over one at a time in arrival order.
        /// State 0 is in flight, 1 is the bird at the player, 2 is done and kept 15 s before the
        /// published line is cleared.
        /// </summary>
        static void TickIncoming(Player me)
        {
            if (Incoming.Count == 0) return;
            Coming c = Incoming[0];
            float now = Time.time;
            if (c.State == 0)
            {
                // Mail past its cutoff or too late is refused before its bird ever comes in.
                if (now > c.Cutoff || TooLate(c))
                {
                    Log("could not be handed over in time (its bird never set out): " + c.Id);
                    Answer(c, false); Incoming.RemoveAt(0); return;
                }
                if (now < c.ArriveAt) return;
                string away = Away(me); if (away != null) { Waiting(c, away); return; }
                // Close marks a roof or ground overhead, so the bird comes in close by.
                c.Close = PlaceWhyNot(me) != null;
                c.State = 1; c.StateAt = now;
                // Publishes the stage 0 line for this mail so its bird can be shown coming in.
                Publish(me, InCode(c, 0));
                Log("letter " + c.Id + ": its bird comes in" + (c.Near ? " (the sender's own, near)" : c.Close ? " (close by: a roof or the ground over you)" : " from a hundred metres"));
                return;
            }
            if (c.State == 1)
            {
                if (now > c.Cutoff || TooLate(c))
                {
                    Log("could not be handed over in time: " + c.Id);
                    Answer(c, false); c.State = 2; c.StateAt = now;
                    Publish(me, InCode(c, 1)); return;
                }
                string away = Away(me); if (away != null) { Waiting(c, away); return; }
                PostBird bird = PostBird.ForMail(c.Id);
                float hover = bird != null ? bird.HoverTime : -1;
                // After 35 s (near) or 45 s (far) in state 1 the mail is handed over whether or
                // not the bird is shown and however busy the player is.
                bool late = now - c.StateAt > (c.Near ? 35 : 45);
                // Until then the bird must have hovered at least 0.6 s.
                if (!late && hover < 0.6f) { Waiting(c, bird == null ? "its bird is not drawn here" : "its bird is not before you yet"); return; }
                string busy = late ? null : BusyWhy(me);
                // A busy player holds the bird until it has hovered WaitMax seconds, 20 by
                // default, after which it is handed over anyway.
                if (busy != null && hover < WaitMax) { Waiting(c, busy); TellWaiting(me, c); return; }
                if (late) Log("letter " + c.Id + ": handed over late (" + Mathf.RoundToInt(now - c.StateAt) + " s), "
                    + (bird == null ? "its bird never drawn here" : "its bird hung " + hover.ToString("0.#", CultureInfo.InvariantCulture) + " s"));
                Hand(me, c, bird);
                return;
            }
            // State 2 is kept 15 s, then the line is cleared and the next mail moves to the head.
            if (now - c.StateAt > 15) { Publish(me, ""); Incoming.RemoveAt(0); }
        }

        /// <summary>
        /// Marks the mail done and publishes the final line before any check, so the bird leaves
        /// whatever the outcome.
        /// </summary>
        static void Hand(Player me, Coming c, PostBird bird)
        {
            c.State = 2; c.StateAt = Time.time;
            Publish(me, InCode(c, 1));
            if (TooLate(c)) { Log("post " + c.Id + " too late: it goes back"); Answer(c, false); return; }
            // A random remark for this raven and kind, with the sender's name filled in, is passed
            // through Grammar.Fix with the recipient.
            string line = Grammar.Fix(Remark(c).Replace("{sender}", c.From), me);
            bool here = c.FromUid == Me;
            if (ZNet.instance != null)
                foreach (var info in ZNet.instance.GetPlayerList()) if (info.m_characterID.UserID == c.FromUid) here = true;
            if (c.Kind == Letter)
            {
                // A letter whose sender has left the roster gets no answer.
                if (!here) { Log("letter " + c.Id + " not handed over: its sender left"); return; }
                // Answered before the letter is shown, so the sender counts it as delivered.
                Answer(c, true);
                RavenBook.ShowLetter(c.From, c.Munin, c.Text, line);
                Log("letter from " + c.From + " handed over");
                return;
            }
            var item = Unpack(c.Item);
            // The parcel is checked again against this client's rules, stack size included, and a
            // mismatch is refused so the sender refunds it.
            if (item != null && (ParcelWhyNot(item) != null || item.m_stack < 1 || item.m_stack > MaxOf(item)))
            {
                Log("parcel " + c.Id + " refused: " + NameOf(item) + " is not what a raven carries");
                Answer(c, false); return;
            }
            if (!here || item == null)
            {
                GoneBack(me, c);
                Log("parcel " + c.Id + " not handed over: " + (item == null ? "unreadable" : "its sender left"));
                Answer(c, false); return;
            }
            // The drop point sits 0.6 m ahead of the feet at the bird's height held between 0.6
            // and 1.6 m above them: a bird 3 m up drops from 1.6 m.
            Vector3 at = bird != null ? bird.transform.position : me.transform.position + me.transform.forward * 0.8f + Vector3.up * 1.4f;
            Vector3 foot = me.transform.position + me.transform.forward * 0.6f;
            at = new Vector3(foot.x, Mathf.Max(foot.y + 0.6f, Mathf.Min(at.y, foot.y + 1.6f)), foot.z);
            // Held in Confirming until the sender's Go arrives or ConfirmSeconds pass.
            Confirming.Add(new Waits { C = c, Item = item, At = at, Line = line, Until = Time.time + ConfirmSeconds });
            var pkg = new ZPackage(); pkg.Write(c.Id); pkg.Write(c.Travel);
            // Mail to oneself asks through OnAsk directly.
            if (c.FromUid == Me) OnAsk(Me, new ZPackage(pkg.GetArray()));
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(c.FromUid, RpcAsk, pkg);
            Log("parcel " + c.Id + ": asking its sender before dropping it");
        }

        static string Remark(Coming c)
        {
            // Picks the pool for the raven and kind; every pool must hold at least one line.
            string[] pool = c.Kind == Letter ? (c.Munin ? MuninLetter : HuginLetter) : (c.Munin ? MuninParcel : HuginParcel);
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }
        /// <summary>
        /// Each pool is built through Lang.Pool on every access.
        /// </summary>
        static string[] HuginLetter => Lang.Pool(HuginLetterSrc);
        static string[] MuninLetter => Lang.Pool(MuninLetterSrc);
        static string[] HuginParcel => Lang.Pool(HuginParcelSrc);
        static string[] MuninParcel => Lang.Pool(MuninParcelSrc);

        /// <summary>
        /// Called every frame; each stage has its own catch so one failure does not stop the
        /// others. Trips do not advance while the sender is dead, so returns and refunds wait;
        /// incoming mail and confirmations keep running.
        /// </summary>
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                if (!p.IsDead()) { try { TickTrips(p); } catch (Exception e) { Log("trips: " + e); } }
                try { TickIncoming(p); } catch (Exception e) { Log("incoming: " + e); }
                try { TickConfirming(p); } catch (Exception e) { Log("confirming: " + e); }
            }
            // Runs even with no local player.
            PostBird.Scan();
        }

        /// <summary>
        /// Clears only the in-memory queues and peer list; trip and parcel records in the player's
        /// custom data are left as they are.
        /// </summary>
        public static void Reset()
        {
            Unread.Clear(); Incoming.Clear(); Confirming.Clear(); Peers.Clear();
            PostParcel.Reset();
            PostBird.Forget();
        }

        /// <summary>
        /// Remark lines passed through Lang.Keys. Hand replaces {sender}; other braced parts are
        /// left for Grammar.Fix.
        /// </summary>
        static readonly string[] HuginLetterSrc = Lang.Keys(new[] {
            "Лист від {sender}. Читай повільно — я ж ніс його швидко.",
            "Від {sender}. Почерк жахливий, але слова, здається, щирі.",
            "Пошта Одіна, особиста доставка. Розпишись пір'їною.",
            "Я пролетів пів світу заради цього аркуша. Тож хоча б удай, що ра{дий|да}.",
            "Від {sender}. Я не читав. Ну, хіба трішечки.",
            "Тримай. Пергамент теплий — я ніс його під крилом. Тільки {sender} не кажи, що я розчулився.",
            "Лист від {sender}. Відповісти можна й самому — у тебе ж є ворон. Чи ти дума{в|ла}, я тут на побігеньках?",
            "Доставлено. Чайових не беру, але шматочок м'яса не образить.",
            "Від {sender}. Наступного разу хай пише коротше — у мене крила, а не віз.",
            "Лист. Від {sender}. Ти диви, хтось про тебе таки згадав." });
        static readonly string[] MuninLetterSrc = Lang.Keys(new[] {
            "На, лист від {sender}. Летів через пів світу — аж пір'я з сраки сиплеться.",
            "Від {sender}. Я тобі не голуб, щоб оцю писанину тягати. Читай і не скигли.",
            "Хапай. І передай {sender}: ще раз пошле мене в таку діру — дзьобну в тім'я.",
            "Лист від {sender}. Шо там понаписували — мені до одного місця. Я своє відлітав.",
            "Пошта, курва. Розписуватись не треба — забери й не стій, як пень.",
            "Від {sender}. Якшо там про любов — я тебе з висоти обісру.",
            "Тримай свою макулатуру від {sender}. І ніяких «дякую» — тіко м'ясо.",
            "На. Від {sender}. Я чесно не читав... брешу, читав. Нудота, хай йому грець.",
            "Лист від {sender}. Ще раз мене ганятимете через увесь світ — обох у болото вкину.",
            "Тримай. Від {sender}. Наступного разу сам{|а} лети, а я посиджу." });
        static readonly string[] HuginParcelSrc = Lang.Keys(new[] {
            "Посилка від {sender}. Ловити не треба — вона вже під ногами.",
            "{sender} передає гостинця. Я ніс обережно. Майже весь час.",
            "Від {sender}. Не питай, чи я зазирав усередину. Я ворон, а не злодій. Здебільшого.",
            "Доставлено цілим. Майже. Подряпина — то від вітру, не від мене.",
            "Подарунок від {sender}. Добре, що не ковадло.",
            "Тримай, від {sender}. Лапи затерпли, тож поклав просто тобі під ноги." });
        static readonly string[] MuninParcelSrc = Lang.Keys(new[] {
            "Лови, від {sender}! Ой, не впійма{в|ла}? Ну то підбирай із землі.",
            "Від {sender}. Важке, як гріхи твої. Більше такого не носитиму.",
            "На, тримай свою дрібноту від {sender}. Я тобі не віз, хай йому біс.",
            "Посилка від {sender}. Якшо щось пропало — то так і було.",
            "Кидаю під ноги, бо в руки тобі давати — шо в болото. Від {sender}.",
            "Від {sender}. Ще раз мене навантажать — ляжу й здохну просто тут." });

        // ---- records ------------------------------------------------------------------------------------------
        sealed class Trip
        {
            /// <summary>
            /// State is 0 pending, 1 delivered, 2 returned; Home marks that landing has begun.
            /// Deadline and HomeAt are WorldTime seconds, and Travel is the one-way flight time.
            /// </summary>
            public string Id = ""; public string TargetName = ""; public string Item = "";
            public long TargetUid; public long TargetPid; public int Kind; public int State;
            public double Deadline; public double HomeAt; public bool Home; public bool Near;
            public float Dir; public float Travel; public long World;

            /// <summary>
            /// 14 fields in a fixed order that Read depends on; Item is base64 text, which never
            /// holds a tab.
            /// </summary>
            public string Write()
            {
                return string.Join(Sep.ToString(), new[] { Id, TargetUid.ToString(CultureInfo.InvariantCulture), TargetPid.ToString(CultureInfo.InvariantCulture),
                    TargetName.Replace('\t', ' '), Kind.ToString(), State.ToString(), Inv(Deadline), Inv(HomeAt), Home ? "1" : "0", Near ? "1" : "0",
                    Inv(Dir), Inv(Travel), Item, World.ToString(CultureInfo.InvariantCulture) });
            }

            /// <summary>
            /// Needs at least 13 fields. The 14th, World, is optional and stays 0 when absent,
            /// which TickTrips treats as matching any world; numbers that fail to parse become 0.
            /// </summary>
            public static Trip Read(string s)
            {
                if (string.IsNullOrEmpty(s)) return null;
                string[] f = s.Split(Sep);
                if (f.Length < 13) return null;
                var t = new Trip { Id = f[0], TargetName = f[3], Item = f[12] };
                long.TryParse(f[1], out t.TargetUid);
                long.TryParse(f[2], out t.TargetPid);
                int.TryParse(f[4], out t.Kind);
                int.TryParse(f[5], out t.State);
                t.Deadline = Dbl(f[6]); t.HomeAt = Dbl(f[7]);
                t.Home = f[8] == "1"; t.Near = f[9] == "1";
                t.Dir = Flt(f[10]); t.Travel = Flt(f[11]);
                if (f.Length > 13) long.TryParse(f[13], out t.World);
                return t;
            }
        }

        /// <summary>
        /// OnDone's arguments kept until TickTrips can apply them.
        /// </summary>
        sealed class Answered
        {
            public long Sender; public string Id; public bool Ok; public float Travel;
        }

        /// <summary>
        /// One mail on the recipient's side. ArriveAt, StateAt and Cutoff are local Time.time
        /// values, while Deadline is the sender's WorldTime deadline.
        /// </summary>
        public sealed class Coming
        {
            public long FromUid; public long FromPid; public bool Munin; public bool Near; public bool Close;
            public int Kind; public int Level; public int State;
            public Vector3 FromPos; public float Dir; public float ArriveAt; public float StateAt; public float Cutoff; public float Travel;
            public double Deadline;
            public string Id = ""; public string From = ""; public string Text = ""; public string Item = "";
            public string Carry = ""; public string Outfit = ""; public string Wear = "";
        }

        /// <summary>
        /// A parcel waiting for the sender's Go: the item already unpacked, the drop point and
        /// remark fixed in Hand, and Until in Time.time.
        /// </summary>
        sealed class Waits
        {
            public Coming C; public ItemDrop.ItemData Item; public Vector3 At; public string Line; public float Until;
        }
    }

}
