/*
 * Handles small favours a player asks of an NPC: each entry in a table keyed by id says when it
 * may be asked, how willing a temperament is and what the NPC says and does. A talk deed calls
 * Ask, which turns patience, fit and closeness into a chance, then either refuses or calls Grant.
 * Grant sets the reply, spends patience and records the favour. For favours with an in-world part,
 * it sends the NPC an act string that Act parses to run that part. Said carries the latest reply
 * to the "{favour}" talk word.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Маленькі прохання, про які можна попросити NPC, коли його терпіння до гравця досить велике: станцювати,
/// роздивитися річ у руках, показати улюблене місце, посидіти поруч, дати їжі з комори, подарувати щось
/// зі свого краю, розповісти секрет, дозволити себе перевдягти, провести вночі чи перев'язати рани.
/// Кожна згода й кожна відмова коштує трохи терпіння.
/// </summary>
internal static class NpcFavours
{
    /// <summary>
    /// Shared key for the act handler, the talk deed and the story condition, and the owner tag
    /// passed with sit whims and night walks.
    /// </summary>
    private const string Whose = "favour";

    /// <summary>Терпіння, з якого NPC починає погоджуватися.</summary>
    internal static float From = 60f;

    /// <summary>На скільки терпіння понад поріг шанс зростає від нуля до повного.</summary>
    internal static float Over = 30f;

    /// <summary>У скільки разів охочіше погоджується близький.</summary>
    internal static float DearMore = 1.2f;

    /// <summary>Скільки терпіння з'їдає кожна згода.</summary>
    internal static float Cost = 8f;

    /// <summary>Скільки терпіння з'їдає кожна відмова.</summary>
    internal static float NoCost = 6f;

    /// <summary>Скільки триває сидіння поруч.</summary>
    internal static float SitFor = 150f;

    /// <summary>Скільки триває нічна прогулянка.</summary>
    internal static float WalkFor = 300f;

    /// <summary>Скільки триває танець.</summary>
    internal static float DanceFor = 7f;

    /// <summary>Скільки комора стоїть відчинена, поки з неї беруть їжу.</summary>
    internal static float FoodLid = 1f;

    /// <summary>
    /// Reset by Ask on every request, so a request for an unknown id reads back as the ellipsis.
    /// </summary>
    internal static string Said = "";

    /// <summary>Терпіння, з якого можна просити перевдягтися.</summary>
    internal static float DressFrom = 80f;

    /// <summary>Хто щойно дозволив себе перевдягти.</summary>
    internal static NpcActor DressFor;

    /// <summary>
    /// Each key must equal the entry's Id, since the act string and phrase keys are built from the
    /// id. Gift, secret, dress and bandage have no There, so they finish entirely inside Grant and
    /// never reach Act.
    /// </summary>
    internal static readonly Dictionary<string, Favour> All = new()
    {
        ["dance"] = new Favour
        {
            // весела — танцює охочіше, бурчлива й боязка — неохоче.
            Id = "dance", Fit = (_, primary) => primary.Contains("весел") ? 1.3f : primary.Contains("бурч") ? 0.4f : primary.Contains("боязк") ? 0.5f : 1f,
            There = (npc, _, _) =>
            {
                // Without a body the dance fails, and Act apologises and refunds patience.
                if (npc.Body == null) return false;
                npc.Body.Gesture("dance", true);
                // Holding the mind still for DanceFor matches the StopDance coroutine below, which
                // clears the gesture after the same wait.
                if (npc.Mind != null) npc.Mind.Still(DanceFor);
                npc.StartCoroutine(StopDance(npc));
                return true;
            }
        },
        ["examine"] = new Favour
        {
            Id = "examine",
            Can = (_, p) => Held(p) != null,
            // цікавий — роздивиться охочіше.
            Fit = (npc, _) => NpcPersona.Of(npc).Curiosity > 0.6f ? 1.2f : 1f,
            Yes = Examined,
            There = (npc, _, _) =>
            {
                if (npc.Body == null) return false;
                npc.Body.Clip("look_examine", 0f);
                return true;
            }
        },
        ["show"] = new Favour
        {
            Id = "show", Can = (npc, _) => NpcPlaces.Favourite(npc, out Vector3 _), Fit = (npc, _) => NpcPersona.Of(npc).Curiosity > 0.6f ? 1.2f : 1f,
            Yes = Shown,
            There = (npc, _, _) =>
            {
                // The place is looked up again here because Act runs after Can, and it can fail if
                // no favourite place is found now.
                if (!NpcPlaces.Favourite(npc, out Vector3 spot)) return false;
                if (npc.Mind != null) npc.Mind.Face(spot);
                if (npc.Body != null) npc.Body.Clip("point_at", 0f);
                return true;
            }
        },
        ["sit"] = new Favour
        {
            Id = "sit", Can = (npc, _) => NpcResident.Is(npc), Fit = (npc, _) => NpcPersona.Of(npc).Chatty > 0.6f ? 1.2f : 1f,
            There = (npc, p, _) => npc.Mind != null && p != null && npc.Mind.TakeWhim(new NpcMind.Plan { Kind = NpcMind.Task.Sit, To = p.transform.position + p.transform.right * 1.2f }, SitFor, Whose, false)
        },
        ["food"] = new Favour
        {
            // голодний ділиться неохоче.
            Id = "food", Can = (npc, _) => NpcResident.Is(npc), Fit = (npc, _) => NpcHunger.IsHungry(npc) ? 0.4f : 1f,
            There = Food, Cant = "favour_food_none"
        },
        ["gift"] = new Favour
        {
            Id = "gift", Dear = true, Once = true,
            Can = (npc, _) => NpcResident.Is(npc) && GiftOf(npc) != null,
            Yes = Gift
        },
        ["secret"] = new Favour
        {
            Id = "secret", Dear = true, Once = true,
            Can = (npc, _) => !NpcPatience.Angry(npc) && NpcBackstory.Secret(npc).Length > 0,
            Yes = Secret
        },
        ["dress"] = new Favour
        {
            Id = "dress",
            Can = (npc, p) => npc.Gear != null && (NpcResident.Is(npc) || NpcTalk.Hired(npc)) && NpcPatience.Of(npc, p) >= DressFrom,
            Fit = (_, primary) => primary.Contains("весел") ? 1.2f : primary.Contains("бурч") ? 0.7f : 1f
        },
        ["night"] = new Favour
        {
            // смілива — піде охоче, боязка — ледве.
            Id = "night", Can = (npc, _) => EnvMan.IsNight() && NpcResident.Is(npc),
            Fit = (_, primary) => primary.Contains("смілив") ? 1.2f : primary.Contains("боязк") ? 0.4f : 1f,
            There = (npc, p, _) => npc.Mind != null && npc.Mind.WalkWith(p, WalkFor, Whose)
        },
        ["bandage"] = new Favour
        {
            Id = "bandage", Can = (_, p) => p.GetHealthPercentage() < BandageBelow,
            Fit = (_, primary) => primary.Contains("стар") ? 1.2f : primary.Contains("боязк") ? 0.8f : 1f,
            Yes = Bandaged
        },
    };

    /// <summary>Яку частку здоров'я повертає перев'язка.</summary>
    internal static float BandageHeals = 0.2f;
    /// <summary>Нижче якої частки здоров'я можна просити перев'язати.</summary>
    internal static float BandageBelow = 0.6f;

    /// <summary>
    /// Keeps the story conditions from being registered twice when Wire or Register is called more
    /// than once.
    /// </summary>
    private static bool _registered;

    /// <summary>Під'єднує дії, слова й умови прохань.</summary>
    internal static void Wire()
    {
        // Act receives the "favour ..." strings that Grant sends through a.Act.
        NpcActor.Acts[Whose] = Act;
        // The second word is the favour id; a deed with no id is ignored.
        NpcTalk.Deeds[Whose] = (npc, p, w) => { if (w.Length > 1) Ask(npc, p, w[1]); };
        NpcTalk.Words["{favour}"] = (_, _) => Said;
        Register();
    }

    /// <summary>Реєструє умови розмов для прохань.</summary>
    internal static void Register()
    {
        if (_registered) return;
        _registered = true;
        // Passes when patience toward the current talk partner reaches that NPC's own asking
        // threshold.
        StoryCond.Register("mayask", new()
        {
            Usage = "mayask   (терпіння досить, щоб про щось попросити: NpcPatience.AskFrom, з ниткою «рука» раніше)",
            Test = (p, _) => NpcTalk.Him != null && p != null && NpcPatience.Of(NpcTalk.Him, p) >= NpcPatience.AskFrom(NpcTalk.Him, p)
        });
        // Min = 1 ensures the id word is present before May reads w[1].
        StoryCond.Register(Whose, new()
        {
            Usage = "favour <id>   (про це можна попросити зараз: dance, examine, show, sit, food, gift, secret, night, bandage)", Min = 1,
            Test = (p, w) => May(NpcTalk.Him, p, w[1])
        });
        // True only while the NPC being talked to is the one whose dress favour was most recently
        // granted.
        StoryCond.Register("dressok", new()
        {
            Usage = "dressok   (він щойно дозволив себе перевдягнути)",
            Test = (p, _) => DressFor != null && DressFor == NpcTalk.Him
        });
    }

    /// <summary>
    /// Чи можна про це попросити зараз.
    /// </summary>
    internal static bool May(NpcActor a, Player p, string id)
    {
        // An unknown id, or a missing NPC or player, means the favour cannot be asked.
        if (a == null || p == null || !All.TryGetValue(id, out Favour f)) return false;
        // Favours marked Dear are offered only at the "close" attitude level.
        if (f.Dear && NpcAttitude.Level(a, p) != "close") return false;
        // Can runs last, after the shut check, which is also given the Once flag.
        return !NpcTalk.FavourShut(a, p, id, f.Once) && f.Can.Invoke(a, p);
    }

    /// <summary>Гравець просить: NPC погоджується чи відмовляє.</summary>
    internal static void Ask(NpcActor a, Player p, string id)
    {
        Said = "…";
        if (a == null || p == null || !All.TryGetValue(id, out Favour f)) return;
        // Closeness is read once and used both as a multiplier and to veto Dear favours.
        bool dear = NpcAttitude.Level(a, p) == "close";
        // Що більше терпіння понад поріг, то більший шанс; вдача й близькість його множать.
        float ch = Mathf.Clamp01((NpcPatience.Of(a, p) - (From - (NpcPatience.Easy - NpcPatience.AskFrom(a, p)))) / Over) * f.Fit.Invoke(a, NpcPhrases.Tones(a)) * (dear ? DearMore : 1f);
        // Ask can be reached without May, so Dear favours are forced to a zero chance here for
        // anyone not close.
        if (f.Dear && !dear) ch = 0f;
        // A zero chance never passes, because the strict comparison fails even when Random.value
        // is 0.
        if (UnityEngine.Random.value < ch)
        { Grant(a, p, id); Npcs.Log(a.Id + ": does a favour «" + id + "» (" + Mathf.RoundToInt(ch * 100) + "%)"); return; }
        // Tries the favour-specific refusal first, then the general one, then a fixed localised
        // line.
        Said = NpcPhrases.Compose(a, "favour_no_" + id, p)
             ?? NpcPhrases.Compose(a, "favour_no", p)
             ?? a.Form(Lang.T("Ні. Не зараз."));
        // A refusal is recorded with once set to false, so it never shuts the favour for good.
        NpcPatience.Spend(a, p, NoCost); NpcTalk.FavourAsked(a, p, id, false);
        // The sway hook fires on every refusal except a Dear favour refused by a non-close NPC.
        if (!f.Dear || dear) NpcTalk.SwayOn("favour " + id);
        Npcs.Log(a.Id + ": refuses a favour «" + id + "» (" + Mathf.RoundToInt(ch * 100) + "%)");
    }

    /// <summary>
    /// NPC погодився: відповідає й береться до справи.
    /// </summary>
    internal static void Grant(NpcActor a, Player p, string id)
    {
        // Grant skips the chance roll, so calling it directly always grants.
        if (a == null || p == null || !All.TryGetValue(id, out Favour f)) return;
        // A Yes handler that returns null falls through to the phrase for "favour_" plus the id.
        Said = f.Yes?.Invoke(a, p) ?? NpcPhrases.Compose(a, "favour_" + id, p) ?? a.Form(Lang.T("Ну гаразд."));
        // Passing Once here shuts one-time favours after their first success.
        NpcPatience.Spend(a, p, Cost); NpcTalk.FavourAsked(a, p, id, f.Once);
        if (id == "dress") DressFor = a;
        // The act carries the id, a reference to the player object and the player id. Act reads
        // the last of these as its fourth word.
        if (f.There != null) a.Act("favour " + id + " " + NpcKit.Ref(p.GetZDOID()) + " " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Виконує прохання на боці NPC.</summary>
    private static void Act(NpcActor a, string[] w)
    {
        // Needs at least the id, and the favour must have a There part.
        if (w.Length < 2 || !All.TryGetValue(w[1], out Favour f) || f.There == null) return;
        long deadline = 0L;
        // When a fourth word is present, it must parse as a long and pass NpcActor.SentBy;
        // otherwise the act is dropped silently.
        if (w.Length > 3 && (!long.TryParse(w[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out deadline) || !NpcActor.SentBy(deadline))) return;
        // The player may resolve to null. Each There handles that itself: dance ignores the
        // player, while sit and food fail.
        UnityEngine.GameObject obj = w.Length > 2 ? NpcKit.Find(NpcKit.Parse(w[2])) : null;
        Player p = obj != null ? obj.GetComponent<Player>() : null;
        // Success ends here; a false result falls through to the apology.
        if (f.There(a, p, w)) return;
        // не вийшло — вибачається й повертає терпіння.
        a.Say(NpcPhrases.Compose(a, f.Cant, p) ?? a.Form(Lang.T("Зараз не вийде. Вибач.")));
        // The refund is sent as a patience act with −Cost, reusing the fourth word. It is sent
        // only when that word was present.
        if (deadline != 0L) a.Act("patience " + w[3] + " " + (-Cost).ToString("0.#", CultureInfo.InvariantCulture));
        Npcs.Log(a.Id + ": could not do the favour «" + w[1] + "»");
    }

    private static IEnumerator StopDance(NpcActor a)
    {
        // Waits the same DanceFor used in the dance's There.
        yield return new WaitForSeconds(DanceFor);
        // The NPC may have been destroyed meanwhile, so both it and its body are checked again.
        if (a != null && a.Body != null) a.Body.Gesture("", false);
    }

    /// <summary>Що гравець тримає: спершу зброя, інакше перше вдягнене.</summary>
    private static ItemDrop.ItemData Held(Player p)
    {
        if (p == null) return null;
        ItemDrop.ItemData any = null;
        // The first equipped weapon wins at once; otherwise the first equipped item of any kind is
        // kept. The result is null when nothing is equipped.
        foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            if (item.IsWeapon()) return item; else any ??= item;
        return any;
    }

    /// <summary>«подивись» — слово про річ у руках гравця.</summary>
    private static string Examined(NpcActor a, Player p)
    {
        ItemDrop.ItemData item = Held(p);
        if (item == null) return null;
        // Falls back to the raw shared name when localisation is not available.
        string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
        float dur = item.GetMaxDurability();
        // Wear is checked before quality. Durability 20 of 100 gives 0.2, which is below 0.3, so
        // the worn phrase is used even for a quality 3 item.
        string key = item.m_shared.m_useDurability && dur > 0f && item.m_durability / dur < 0.3f ? "favour_examine_worn"
                   : item.m_quality >= 3 ? "favour_examine_good" : "favour_examine";
        // If the chosen key has no phrase, the plain examine key is tried.
        return NpcPhrases.Compose(a, key, p, new() { ["item"] = name })
            ?? NpcPhrases.Compose(a, "favour_examine", p, new() { ["item"] = name });
    }

    /// <summary>«покажи» — позначає улюблене місце на мапі.</summary>
    private static string Shown(NpcActor a, Player p)
    {
        if (!NpcPlaces.Favourite(a, out Vector3 spot)) return null;
        // The key snaps the spot to a 4-unit grid: (13, 0, −7) gives 3.25 and −1.75, which round
        // to "pin3_-2".
        string pin = "pin" + Mathf.RoundToInt(spot.x / 4f) + "_" + Mathf.RoundToInt(spot.z / 4f);
        // Only the local player gets a map pin. The pin key is recorded as a one-time favour, so
        // repeat requests do not add the same pin again.
        if (Minimap.instance != null && p == Player.m_localPlayer && !NpcTalk.FavourShut(a, p, pin, true))
        { Minimap.instance.AddPin(spot, Minimap.PinType.Icon3, a.Name, true, false); NpcTalk.FavourAsked(a, p, pin, true); }
        return NpcPhrases.Compose(a, "favour_show", p);
    }

    /// <summary>«розкажи секрет» — секрет з його минулого.</summary>
    private static string Secret(NpcActor a, Player p)
    {
        // An empty secret returns null, so Grant falls back to its generic phrases.
        string line = NpcBackstory.Secret(a);
        if (line.Length == 0) return null;
        // Remembers the secret was told to this player's id.
        NpcMemory.Tell(a, "secret_told", p.GetPlayerID());
        string head = NpcPhrases.Compose(a, "favour_secret", p);
        // When no lead-in phrase exists, the secret line is returned on its own.
        return string.IsNullOrEmpty(head) ? line : head + " " + line;
    }

    /// <summary>«їсти» — бере найпростішу їжу з комори й дає гравцеві.</summary>
    private static bool Food(NpcActor a, Player p, string[] w)
    {
        NpcResident r = a.GetComponent<NpcResident>();
        // Only residents have a pantry, looked up from their base and current position.
        Container pantry = r != null ? NpcMeals.Pantry(r.Base, a.transform.position) : null;
        // Opening the lid must succeed before anything is taken.
        if (pantry == null || p == null || a.Mind == null || !a.Mind.Open(pantry, FoodLid)) return false;
        ItemDrop.ItemData plainest = NpcMeals.Plainest(pantry.GetInventory());
        // The lid is closed on the empty path as well as the success path.
        if (plainest == null) { NpcLid.Close(pantry); return false; }
        // A single-count clone is dropped while one unit is removed from the pantry, so exactly
        // one item changes hands.
        ItemDrop.ItemData given = plainest.Clone(); given.m_stack = 1;
        pantry.GetInventory().RemoveItem(plainest, 1);
        NpcLid.Close(pantry);
        // Dropped just in front of and above the player, not placed in their inventory.
        ItemDrop.DropItem(given, 1, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f, Quaternion.identity);
        a.Say(NpcPhrases.Compose(a, "favour_food_given", p) ?? a.Form(Lang.T("Тримай. Тільки нікому.")));
        return true;
    }

    /// <summary>«перев'яжи» — повертає частину здоров'я.</summary>
    private static string Bandaged(NpcActor a, Player p)
    {
        // Heals a fraction of maximum health: 200 max × 0.2 = 40 points.
        p.Heal(p.GetMaxHealth() * BandageHeals);
        return NpcPhrases.Compose(a, "concern_hurt_help", p);
    }

    /// <summary>Пам'ятка з рідного краю NPC.</summary>
    private static UnityEngine.GameObject GiftOf(NpcActor a)
        => WorldGenerator.instance != null ? NpcKeepsake.Any(WorldGenerator.instance.GetBiome(NpcRules.Home(a))) : null;

    /// <summary>
    /// «подаруй» — кидає гравцеві пам'ятку зі свого краю.
    /// </summary>
    private static string Gift(NpcActor a, Player p)
    {
        // GiftOf is called again here, after Can already checked it.
        GameObject what = GiftOf(a);
        ItemDrop drop = what != null ? what.GetComponent<ItemDrop>() : null;
        // A keepsake without an ItemDrop drops nothing, but the gift phrase is still returned.
        if (drop != null)
        {
            ItemDrop.ItemData given = drop.m_itemData.Clone();
            // The clone keeps a link to its prefab for the drop, and is signed with the NPC's name
            // as crafter.
            given.m_dropPrefab = what; given.m_crafterName = a.Name;
            ItemDrop.DropItem(given, 1, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f, Quaternion.identity);
        }
        return NpcPhrases.Compose(a, "favour_gift", p);
    }

    /// <summary>Одне прохання.</summary>
    internal sealed class Favour
    {
        /// <summary>
        /// Must match the key in All.
        /// </summary>
        public string Id = "";
        /// <summary>
        /// By default the favour is always available.
        /// </summary>
        public Func<NpcActor, Player, bool> Can = (_, _) => true;
        /// <summary>
        /// Receives the NPC's tone words from NpcPhrases.Tones and returns a multiplier on the
        /// chance; 1 leaves it unchanged.
        /// </summary>
        public Func<NpcActor, HashSet<string>, float> Fit = (_, _) => 1f;
        public bool Dear;
        public bool Once;
        /// <summary>
        /// Builds the reply on grant; null falls back to phrases.
        /// </summary>
        public Func<NpcActor, Player, string> Yes;
        /// <summary>
        /// Phrase key spoken when There fails.
        /// </summary>
        public string Cant = "favour_cant";
        /// <summary>
        /// The in-world part run by Act; when null, Grant sends no act.
        /// </summary>
        public Func<NpcActor, Player, string[], bool> There;
    }
}
