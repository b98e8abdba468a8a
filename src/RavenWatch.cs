/*
 * Three small helpers for the ravens. Reserve tells whether another live NPC worker already
 * targets a thing. OddEye keeps one sphere mark under a raven's neck bone, drawing its materials
 * from a per-colour cache. OdinCall runs the call-stone flow: Use checks the player and opens a
 * raven picker, and the picker's Act calls Send. Send consumes one stone, records the trust level
 * in the raven's custom data and stores a take-off time. Tick, called later, acts on that time,
 * sending the raven away and clearing the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    internal static class Reserve
    {
        /// <summary>
        /// Returns true for an empty id or when no other live actor's worker has it as Target; the
        /// actor whose uid equals me and actors without a Zdo are skipped, so one's own claim never
        /// blocks itself.
        /// </summary>
        internal static bool IsFree(ZDOID thing, ZDOID me)
        {
            if (thing.IsNone())
            {
                return true;
            }
            foreach (NpcActor npcActor in NpcActor.Live)
            {
                if (!(npcActor == null) && npcActor.Zdo != null && !(npcActor.Zdo.m_uid == me))
                {
                    NpcWorker worker = npcActor.Worker;
                    if (!(worker == null) && worker.Target == thing)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// An eye-shaped mark on the raven: a child sphere named RavenWatch_OddEye under the
    /// neck bone.
    /// </summary>
    internal static class OddEye
    {
        internal const string Name = "RavenWatch_OddEye";

        private static readonly Dictionary<Color, Material> Mats = new Dictionary<Color, Material>();

        /// <summary>Turn the mark on or off. Cheap to re-call: it checks first.</summary>
        internal static void Set(GameObject raven, bool munin, bool on, Color color, float size)
        {
            if (raven == null)
            {
                return;
            }
            // Searches inactive children too, so a hidden mark is still found and reused or
            // removed.
            Transform have = Find(raven);
            if (!on)
            {
                if (have != null)
                {
                    Object.Destroy(have.gameObject);
                }
                return;
            }
            // With no eye data or no neck bone, an existing mark is removed instead of being left
            // in a stale spot.
            LookDiag.EyeSpot[] eyes = LookDiag.Eyes(munin);
            Transform neck = RavenGear.Bone(raven, "Neck");
            if (eyes == null || neck == null)
            {
                if (have != null)
                {
                    Object.Destroy(have.gameObject);
                }
                return;
            }
            // Only the first eye spot is used for position and base size.
            LookDiag.EyeSpot eye = eyes[0];
            // Uniform scale is the eye's size times the caller's factor, e.g. 0.02 × 1.5 = 0.03.
            float scale = eye.Size * size;
            if (have != null)
            {
                Renderer have_r = have.GetComponent<Renderer>();
                // An existing mark with the same parent, colour and scale (within 0.00001) is
                // kept, which makes per-frame calls cheap; any mismatch rebuilds it.
                if (have.parent == neck && have_r != null && have_r.sharedMaterial != null &&
                    have_r.sharedMaterial.color == color && Mathf.Abs(have.localScale.x - scale) < 0.00001f)
                {
                    return;
                }
                Object.Destroy(have.gameObject);
            }
            GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            mark.name = Name;
            // The primitive's collider is removed so the mark is visual only.
            Collider collider = mark.GetComponent<Collider>();
            if (collider != null)
            {
                Object.Destroy(collider);
            }
            mark.transform.SetParent(neck, false);
            mark.transform.localPosition = eye.At;
            mark.transform.localRotation = Quaternion.identity;
            mark.transform.localScale = Vector3.one * scale;
            // The mark takes the raven's layer so it is treated like the rest of the raven by
            // layer-based culling.
            mark.layer = raven.layer;
            Renderer r = mark.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = MatOf(color);
        }

        internal static Transform Find(GameObject raven)
        {
            foreach (Transform part in raven.GetComponentsInChildren<Transform>(true))
            {
                if (part.name == Name)
                {
                    return part;
                }
            }
            return null;
        }

        /// <summary>One shared material per colour.</summary>
        private static Material MatOf(Color color)
        {
            Material m;
            // The m != null test uses Unity's destroyed-object check, so a material destroyed
            // elsewhere is recreated rather than reused.
            if (Mats.TryGetValue(color, out m) && m != null)
            {
                return m;
            }
            // Falls back to Unlit/Color when Sprites/Default is not found.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            m = new Material(sh);
            m.color = color;
            // Queue 3100 draws after the default transparent queue (3000).
            m.renderQueue = 3100;
            Mats[color] = m;
            return m;
        }
    }

    /// <summary>
    /// Поклик Одіна: a drop stone from Odin. Using it sends a worn raven to Odin — he
    /// vanishes and comes back in a few minutes wearing a hat from Odin's pool. Once per
    /// trust level, from the 3rd up.
    /// </summary>
    internal static class OdinCall
    {
        /// <summary>
        /// Five minutes, used both for the away time and the spoken duration.
        /// </summary>
        internal static float AwaySeconds = 5f * 60f;
        internal const string Why = "odincall";
        /// <summary>Drop-item prefab name.</summary>
        internal static string StonePrefab { get { return "RavenWatch_item_poklyk_odina"; } }
        internal const string StoneId = "poklyk_odina";
        /// <summary>Levels already called up for, comma-separated, on the worn raven.</summary>
        private const string LevelsKey = "RavenWatch_odinCallLevels";
        /// <summary>Absolute world-seconds at which the take-off fires.</summary>
        private const string TakeOffKey = "RavenWatch_odinCallAt";

        /// <summary>Is this inventory item the call-stone?</summary>
        internal static bool IsStone(ItemDrop.ItemData item)
        {
            // Matches on the drop prefab's name, so any item built from that prefab counts.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == StonePrefab;
        }

        /// <summary>Levels already called up for this worn raven.</summary>
        private static List<int> Flown(ItemDrop.ItemData raven)
        {
            List<int> list = new List<int>();
            string raw;
            if (raven != null && raven.m_customData != null &&
                raven.m_customData.TryGetValue(LevelsKey, out raw))
            {
                // Entries that fail to parse are skipped, e.g. "3, x,4" gives [3, 4]; a missing
                // key gives an empty list.
                foreach (string part in raw.Split(','))
                {
                    int level;
                    if (int.TryParse(part.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out level))
                    {
                        list.Add(level);
                    }
                }
            }
            return list;
        }

        /// <summary>Already flown at the given level.</summary>
        internal static bool FlownAt(ItemDrop.ItemData raven, int level)
        {
            return Flown(raven).Contains(level);
        }

        /// <summary>Why the call can't go ahead; null when it may. Worn only.</summary>
        internal static string WhyNot(Player p, bool munin)
        {
            // Checks run in order and the first failing one supplies the reason shown.
            ItemDrop.ItemData raven = Trust.Worn(munin);
            if (raven == null)
            {
                return Lang.T("не на плечі");
            }
            if (Trust.Stranger(raven, p))
            {
                return Lang.T("не твій");
            }
            if (!Trust.Active(raven))
            {
                return Lang.T("спить");
            }
            if (Trust.SettledLevel(raven) < 3)
            {
                return Lang.F("з {0}-го рівня довіри", 3);
            }
            // A stored take-off time counts as away, so a second call cannot be queued before the
            // first one fires.
            if (Trust.Away(raven) || Trust.Leaving(raven) || raven.m_customData != null && raven.m_customData.ContainsKey(TakeOffKey))
            {
                return Lang.T("зараз не з тобою");
            }
            // One call per settled level: with "3,4" recorded and level 4 settled, the call is
            // refused.
            if (FlownAt(raven, Trust.SettledLevel(raven)))
            {
                return Lang.T("на цьому рівні вже літав");
            }
            if (Outfits.CallPool(raven).Count == 0)
            {
                return Lang.T("Одін уже все віддав");
            }
            return null;
        }

        /// <summary>Someone used the stone.</summary>
        internal static void Use(Player p)
        {
            // Only the local player acts, and not while a FateRite is in progress.
            if (p == null || p != Player.m_localPlayer || FateRite.Busy)
            {
                return;
            }
            if (Trust.Worn(false) == null && Trust.Worn(true) == null)
            {
                RavenMsg.Center(p, Lang.T("Посади ворона на плече —\nдо Одіна він летить звідти."), 1);
                return;
            }
            if (!Trust.FreeToLeave(p, false))
            {
                RavenMsg.Center(p, Lang.T("Під дахом, під землею чи в бою\nворон до Одіна не злетить."), 1);
                return;
            }
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            // The delegates capture p and call WhyNot again for each raven, so the picker shows
            // current reasons for both.
            RavenBook.ShowRavenPick(new RavenPick
            {
                Title = Lang.T("Поклик Одіна"),
                Say = Lang.T("Стисни камінь — і ворон полетить до Одіна. Повернеться за кілька хвилин у новій шапці."),
                Sub = Lang.T("Раз на кожному рівні довіри, з 3-го по 7-й. Обери, хто полетить:"),
                WhyNot = delegate (bool munin) { return WhyNot(p, munin); },
                Note = delegate (bool munin)
                {
                    return Lang.F("можна летіти · рівень {0}",
                        Trust.SettledLevel(Trust.Worn(munin)));
                },
                Act = delegate (bool munin) { return Send(p, munin); }
            });
        }

        /// <summary>Ask Odin; returns null on success, else the reason.</summary>
        internal static string Send(Player p, bool munin)
        {
            if (p == null)
            {
                return null;
            }
            // Checks are repeated because Act runs after the picker opens and state may have
            // changed since Use.
            string reason = WhyNot(p, munin);
            if (reason != null)
            {
                return Plugin.RavenName(munin) + ": " + reason + ".";
            }
            if (!Trust.FreeToLeave(p, false))
            {
                return Lang.T("Під дахом, під землею чи в бою\nворон до Одіна не злетить.");
            }
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData one = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (IsStone(item))
                {
                    one = item;
                    break;
                }
            }
            // Only the first stone found in the inventory is consumed.
            if (one == null)
            {
                return Lang.T("Поклику Одіна в сумці нема.");
            }
            ItemDrop.ItemData raven = Trust.Worn(munin);
            // The gift is checked before the stone is removed, so a call with nothing left to give
            // costs nothing.
            if (Outfits.CallGift(munin, raven) == null)
            {
                return Plugin.RavenName(munin) + ": " + Lang.T("Одін уже все віддав") + ".";
            }
            inv.RemoveOneItem(one);
            // Appends the settled level, e.g. stored "3" at level 4 becomes "3,4".
            List<int> flown = Flown(raven);
            flown.Add(Trust.SettledLevel(raven));
            raven.m_customData[LevelsKey] = string.Join(",", flown.ConvertAll(
                delegate (int n) { return n.ToString(CultureInfo.InvariantCulture); }).ToArray());
            // The "R" round-trip format lets Tick parse back exactly the same double.
            raven.m_customData[TakeOffKey] = (WorldTime.Now + FateRite.CallOffAt)
                .ToString("R", CultureInfo.InvariantCulture);
            // Saved after both keys are written, so the backup holds the recorded level and the
            // pending take-off together.
            Backup.Save(p, raven);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Odin's call: " + Plugin.RavenName(munin) + " flies to Odin (trust level " +
                    Trust.SettledLevel(raven) + ")");
            }
            FateRite.PlayCall(p, munin);
            return null;
        }

        /// <summary>The raven comes home from Odin.</summary>
        internal static void Back(Player p, bool munin, string gift)
        {
            if (p != null)
            {
                RavenMsg.Center(p, Lang.F("{0} повернувся від Одіна.", Plugin.RavenName(munin)) +
                    (gift != null ? Lang.F("\nОдін передав йому: {0}.", gift) : ""), 1);
            }
            // Refreshes the raven book so it shows the raven back home.
            RavenBook.Again();
        }

        /// <summary>The take-off fires here once its time has come.</summary>
        internal static void Tick(Player p, bool munin, ItemDrop.ItemData raven)
        {
            // Without the take-off key there is nothing pending and nothing happens.
            string raw;
            if (raven == null || raven.m_customData == null ||
                !raven.m_customData.TryGetValue(TakeOffKey, out raw))
            {
                return;
            }
            double at;
            // Waits only while the stored time parses, lies in the future and is at most 4 hours
            // (14400 s) ahead. With at=1000 and now=900 it waits; at now=1000 it fires; a value
            // that won't parse or lies more than 4 hours ahead fires at once.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out at) &&
                WorldTime.Now < at && at - WorldTime.Now <= 4 * 3600)
            {
                return;
            }
            // The key is removed before sending the raven away, so the take-off fires only once.
            raven.m_customData.Remove(TakeOffKey);
            Trust.SendAway(raven, AwaySeconds, Why);
            string line = Lang.F("{0} полетів до Одіна.\nПовернеться за {1} — у новій шапці.",
                Plugin.RavenName(munin), RavenAbilities.Span(AwaySeconds));
            // A perched raven is handed to Perches.ToOdin with the message; otherwise the message
            // is only shown to the player.
            if (Perches.On(raven))
            {
                Perches.ToOdin(p, raven, munin, line);
                return;
            }
            if (p != null)
            {
                RavenMsg.Center(p, line, 2);
            }
        }
    }
}
