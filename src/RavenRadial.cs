/*
 * Adds a «Ravens» group to the radial menu by using Harmony patches on the game's radial UI.
 * RavenRadialPatch appends a group element to the emote group, with the RavenRadial singleton as
 * its config. RavenRadial builds the book entry and, if at least one bird is worn, the Gifts and
 * Orders circles and the ability circles. Each entry is a cloned emote element. Its object name
 * encodes its role, and the other patches read that name. They move the book to the first slot
 * clockwise from the top, drop or refresh the remembered last-used entry, and refresh ability
 * status when the info panel shows it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace WeldaVex
{
    /// <summary>
    /// The «Ravens» circle of the radial menu: the book first, then Gifts, Orders, and one circle
    /// per shown ability of each bird that is worn.
    /// </summary>
    internal class RavenRadial : ScriptableObject, IRadialConfig
    {
        /// Our ability entries are named AbilityPrefix + "<bird>_<id>".
        private const string AbilityPrefix = "RavenWatch_Ability_";

        /// <summary>
        /// These are reflection handles to the compiler-generated backing fields of the
        /// auto-properties. Any of them can be null if the field is not found, so every write below
        /// checks for null first.
        /// </summary>
        private static readonly FieldInfo NameField = AccessTools.Field(typeof(RadialMenuElement), "<Name>k__BackingField");
        private static readonly FieldInfo SubField = AccessTools.Field(typeof(RadialMenuElement), "<SubTitle>k__BackingField");
        private static readonly FieldInfo DescField = AccessTools.Field(typeof(RadialMenuElement), "<Description>k__BackingField");
        /// <summary>
        /// This is the lazily created singleton that backs Instance.
        /// </summary>
        private static RavenRadial _instance;

        /// <summary>
        /// RavenRadialPatch checks this switch together with RavenItem.Enabled before it adds the
        /// group.
        /// </summary>
        internal static bool Enabled = true;

        public string LocalizedName => "Ворони";

        public Sprite Sprite => AbilityIcons.For("main");

        internal static RavenRadial Instance
        {
            get
            {
                // A destroyed Unity object compares equal to null, so a destroyed instance is
                // created again here.
                if (_instance == null)
                {
                    _instance = CreateInstance<RavenRadial>();
                    _instance.name = "RavenWatch_Radial";
                    // HideAndDontSave keeps the object out of the hierarchy, stops it being saved
                    // and stops it being unloaded on scene change.
                    _instance.hideFlags = HideFlags.HideAndDontSave;
                }
                return _instance;
            }
        }

        /// <summary>
        /// This builds the circle's entries in order: the book first, then Gifts and Orders, then
        /// the ability circles in the order of RavenAbilities.All. The layout patch can later move
        /// the book.
        /// </summary>
        public void InitRadialConfig(RadialBase radial)
        {
            List<RadialMenuElement> elements = new List<RadialMenuElement>();

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData hugin = null;
            ItemDrop.ItemData munin = null;
            // With no local player both birds stay null, so the circle holds only the book.
            if (player != null)
                RavenItem.Worn(player, out hugin, out munin);
            // The Gifts and Orders circles appear only when at least one bird is worn.
            bool some = hugin != null || munin != null;

            elements.Add(Book());

            if (some)
            {
                elements.Add(Circle(true, "Дари", "удари · розвідка · світло · крик…",
                    "Коло дарів воронів. Своя клавіша — " + RavenKeys.Label(RavenKeys.Get("gifts")) + ".",
                    AbilityIcons.For("hstrike")));
                elements.Add(Circle(false, "Накази", "поруч · кружляй · облетіти · жердина · трюки",
                    "Коло наказів воронам. Своя клавіша — " + RavenKeys.Label(RavenKeys.Get("orders")) + ".",
                    AbilityIcons.For("orders")));
            }

            foreach (RavenAbility ability in RavenAbilities.All)
            {
                if (ability.Passive)
                    continue;
                // The Munin flag chooses which bird the ability belongs to, and the ability is
                // skipped if that bird is not worn.
                if ((ability.Munin ? munin : hugin) == null)
                    continue;
                if (!RavenAbilities.Shown(ability))
                    continue;
                elements.Add(Ability(ability));
            }

            // ConstructRadial receives the finished list, so anything added after this line is not
            // shown.
            radial.ConstructRadial(elements);
        }

        // The bird prefixes the ability circle name.
        private static string AbilityName(bool munin)
        {
            // For example, AbilityName(true) gives "RavenWatch_Ability_munin", and Ability appends
            // "_" and the id to it.
            return AbilityPrefix + (munin ? "munin" : "hugin");
        }

        /// <summary>
        /// True when an entry is one of our ability circles whose bird is no longer worn.
        /// </summary>
        internal static bool Stale(RadialMenuElement e)
        {
            // A null entry or any entry that is not ours is never stale, so the caller leaves it
            // alone.
            if (e == null || !e.gameObject.name.StartsWith(AbilityPrefix))
                return false;
            RavenItem.Worn(Player.m_localPlayer, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
            // A name with the munin prefix is checked against Munin, and every other ability name
            // is checked against Hugin.
            return e.gameObject.name.StartsWith(AbilityName(true))
                ? munin == null : hugin == null;
        }

        /// <summary>Refresh the status line and icon tint of one of our ability circles.</summary>
        internal static void Fresh(RadialMenuElement e)
        {
            if (e == null || !e.gameObject.name.StartsWith(AbilityPrefix))
                return;
            // The id is the text after the last underscore, so "RavenWatch_Ability_hugin_x" gives
            // "x".
            string id = e.gameObject.name.Substring(e.gameObject.name.LastIndexOf('_') + 1);
            RavenAbility ability = RavenAbilities.Find(id);
            // An id that is no longer known leaves the entry unchanged.
            if (ability == null)
                return;
            if (SubField != null)
                SubField.SetValue(e, RavenSkills.Status(ability));
            if (e.Icon != null)
                e.Icon.color = RavenSkills.UsableNow(ability) ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
        }

        private static RadialMenuElement Book()
        {
            // Book clones the emote element template and sets a default emote with no localisation
            // string, because only its look and its Interact handler are used.
            EmoteElement e = Instantiate(RadialData.SO.EmoteElement);
            e.gameObject.name = "RavenWatch_Book";
            e.Init(new EmoteDataMapping { Emote = default(Emotes), Sprite = AbilityIcons.For("book"), LocaString = "" });
            // The name, subtitle and description are written through the backing fields, each only
            // when its field was found.
            if (NameField != null) NameField.SetValue(e, "Книга воронів");
            if (SubField != null) SubField.SetValue(e, "дари · ворони · довіра · клавіші");
            if (DescField != null) DescField.SetValue(e, "Що вміють ворони, що вони тобі дають, довіра (годування й ритуал) і клавіші для дарів.");
            ((RadialMenuElement)e).Interact = () => { RavenBook.Open(); return true; };
            ((RadialMenuElement)e).CloseOnInteract = () => true;
            return e;
        }

        private static RadialMenuElement Circle(bool gifts, string name, string sub, string desc, Sprite icon)
        {
            EmoteElement e = Instantiate(RadialData.SO.EmoteElement);
            // The layout patch finds the book by its object name, so these names must stay
            // distinct from "RavenWatch_Book".
            e.gameObject.name = gifts ? "RavenWatch_Gifts" : "RavenWatch_Orders";
            e.Init(new EmoteDataMapping { Emote = default(Emotes), Sprite = icon, LocaString = "" });
            if (NameField != null) NameField.SetValue(e, name);
            if (SubField != null) SubField.SetValue(e, sub);
            if (DescField != null) DescField.SetValue(e, desc);
            ((RadialMenuElement)e).Interact = () => { OrdersMenu.OpenFromRadial(gifts); return true; };
            ((RadialMenuElement)e).CloseOnInteract = () => true;
            return e;
        }

        private static RadialMenuElement Ability(RavenAbility a)
        {
            EmoteElement e = Instantiate(RadialData.SO.EmoteElement);
            // The name has the form prefix, bird, "_", id, and Stale and Fresh decode it, so an id
            // must contain no underscore.
            e.gameObject.name = AbilityName(a.Munin) + "_" + a.Id;
            e.Init(new EmoteDataMapping { Emote = default(Emotes), Sprite = AbilityIcons.For(a.Id, a.Munin), LocaString = "" });
            if (NameField != null) NameField.SetValue(e, a.Name);
            if (SubField != null) SubField.SetValue(e, RavenSkills.Status(a));
            if (DescField != null) DescField.SetValue(e, a.Short);
            // The starting tint and status are computed here, and Fresh updates them later.
            if (((RadialMenuElement)e).Icon != null)
                ((RadialMenuElement)e).Icon.color = RavenSkills.UsableNow(a)
                    ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
            ((RadialMenuElement)e).Interact = () => { RavenSkills.Use(a); return true; };
            ((RadialMenuElement)e).CloseOnInteract = () => true;
            return e;
        }
    }

    /// <summary>
    /// Moves the book into the first slot clockwise from straight up on its layer and lays the
    /// radial out once more; the re-entrant call is let through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(RadialBase), "SetRadialLayout")]
    internal static class RavenRadialBookFirstPatch
    {
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(RadialBase), "m_elements");
        /// <summary>
        /// The patch calls the same method it patches, through this handle, to lay the circle out
        /// again after the swap.
        /// </summary>
        private static readonly MethodInfo Layout = AccessTools.Method(typeof(RadialBase), "SetRadialLayout");
        /// <summary>
        /// This flag is set during that second call so that its Postfix returns at once instead of
        /// recursing.
        /// </summary>
        private static bool _again;

        // bearing from straight up on the circle, clockwise, in 0..360
        private static float Clock(Vector3 p)
        {
            // Atan2(x, y) measures the angle from +y toward +x, and the factor converts radians to
            // degrees. For example, (1,0) gives 90 and (-1,0) gives -90, which becomes 270.
            float a = Mathf.Atan2(p.x, p.y) * 57.29578f;
            return a < 0f ? a + 360f : a;
        }

        private static void Postfix(RadialBase __instance)
        {
            // The patch acts only on the Ravens circle, and only when both reflection handles were
            // found.
            if (_again || !(__instance.CurrentConfig is RavenRadial) || Elements == null || Layout == null)
                return;
            try
            {
                RadialArray<RadialMenuElement> ra = Elements.GetValue(__instance) as RadialArray<RadialMenuElement>;
                RadialMenuElement[] a = ra != null ? ra.GetArray : null;
                if (a == null)
                    return;
                // Only slots that are both counted and inside the array are scanned.
                int n = Mathf.Min(ra.Count, a.Length);

                int book = -1;
                for (int i = 0; i < n; i++)
                    if (a[i] != null && a[i].gameObject.name == "RavenWatch_Book") { book = i; break; }
                if (book < 0)
                    return;

                // The layer of an index is index / cap, and cap is at least 1 to avoid dividing by
                // zero. With cap 8, indices 0 to 7 form layer 0.
                int cap = Mathf.Max(1, __instance.MaxElementsPerLayer);
                int host = -1;
                float best = 999f;
                for (int i = 0; i < n; i++)
                {
                    if (a[i] == null || i / cap != book / cap)
                        continue;
                    float t = Clock(a[i].LocalPosition);
                    // Slots within 5 degrees of straight up are skipped, so the host is the slot
                    // with the smallest bearing past the top. best starts above any bearing, at
                    // 999.
                    if (t < 5f || t > 355f)
                        continue;
                    if (t < best)
                    {
                        best = t;
                        host = i;
                    }
                }
                // If no slot qualifies, or the book already holds that slot, nothing changes.
                if (host < 0 || host == book)
                    return;

                // The book and the host swap array places, and then the layout runs again so that
                // the positions follow the new order.
                RadialMenuElement t2 = a[book];
                a[book] = a[host];
                a[host] = t2;
                _again = true;
                // The finally block clears the flag even if the invoked layout throws.
                try { Layout.Invoke(__instance, null); }
                finally { _again = false; }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the radial still opens in its original order.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Ravens radial: book first failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// This prefix runs before the game's own config rebuilds its radial.
    /// </summary>
    [HarmonyPatch(typeof(ValheimRadialConfig), "InitRadialConfig")]
    internal static class RavenRadialLastUsedPatch
    {
        private static readonly FieldInfo LastUsed = AccessTools.Field(typeof(RadialBase), "m_lastUsed");

        /// <summary>
        /// The radial remembers the last circle used. Drop it when it is one of our ability circles
        /// for a bird that is no longer worn, otherwise freshen it before the engine reads it.
        /// </summary>
        private static void Prefix(RadialBase radial)
        {
            // Without the field handle or a radial there is nothing to check.
            if (LastUsed == null || radial == null)
                return;
            try
            {
                RadialMenuElement last = LastUsed.GetValue(radial) as RadialMenuElement;
                // A null or foreign entry is not stale, and Fresh also returns at once for it.
                if (RavenRadial.Stale(last))
                    LastUsed.SetValue(radial, null);
                else
                    RavenRadial.Fresh(last);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Ravens radial cleanup failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Freshens our ability circles whenever ElementInfo.Set receives one, when that method exists.
    /// </summary>
    [HarmonyPatch]
    internal static class RavenRadialFreshPatch
    {
        /// <summary>
        /// TargetMethod finds the declared Set whose first parameter is a RadialMenuElement, and it
        /// returns null if the type or the method is missing.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("Valheim.UI.ElementInfo");
            if (t == null)
                return null;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
            {
                if (m.Name != "Set")
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length > 0 && ps[0].ParameterType == typeof(RadialMenuElement))
                    return m;
            }
            return null;
        }

        private static bool Prepare()
        {
            // When Prepare returns false, Harmony skips this patch instead of failing.
            return TargetMethod() != null;
        }

        private static void Prefix(RadialMenuElement element)
        {
            // Any exception is swallowed, so a refresh failure never stops the info panel from
            // updating.
            try { RavenRadial.Fresh(element); } catch { }
        }
    }

    [HarmonyPatch(typeof(ValheimRadialConfig), "AddEmoteGroup")]
    internal static class RavenRadialPatch
    {
        /// <summary>
        /// Postfix appends the Ravens group after the emote group's entries, and it is bound to the
        /// singleton config.
        /// </summary>
        private static void Postfix(ValheimRadialConfig __instance, RadialBase radial, List<RadialMenuElement> elements)
        {
            // The group is added only when both switches are on, a local player exists and the
            // caller passed a list.
            if (!RavenItem.Enabled || !RavenRadial.Enabled || Player.m_localPlayer == null || elements == null)
                return;
            try
            {
                // The group is a copy of the game's group element template.
                GroupElement group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
                group.Init(RavenRadial.Instance, __instance, radial);
                elements.Add(group);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Ravens radial group failed: " + ex.Message);
            }
        }
    }
}
