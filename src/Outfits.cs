/*
 * Builds a catalog of wearable pieces for the two ravens: game helmets that have an "attach"
 * child, plus Workshop pieces from RavenGear. It decides, for each raven item, which pieces are
 * open by trust level, gifts and what the player holds. The prefab chosen for each slot sits in
 * the item's m_customData. Code joins the open ones into a '|' string, Publish writes their stable
 * hashes to the player's ZDO, and CodeOn turns another player's bytes back into a code. Dress
 * compares a code and the shared Version with a State component on the model, and rebuilds
 * Piece-marked copies under bones using a Fit. Fits come from outfits.txt, read lazily into _fits,
 * and then from the Builtin table; the tuning desk edits them, saves the file and bumps Version so
 * dressed models are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Hugin's and Munin's outfits: a hat from the game's own helmets, or
    // a piece made in the Workshop, each worn in its own slot. What the
    // raven is wearing sits in custom fields of the item itself, so it
    // follows the raven between owners.
    // The fits built into the mod: "head" and "neck" are for every piece
    // without a line of its own, and a name of its own adds the pieces
    // that need one. Name@h or name@m for only one of the ravens.
    //
    // A head piece's size is in the raven's head lengths; x sideways,
    // y up, z towards the beak in those lengths; turns in degrees.
    internal static class Outfits
    {
        /// <summary>
        /// Slot indexes. They index DataKey, the inner arrays of Sent, the '|' parts of a code and
        /// the 4-byte groups of the 16-byte network array, so their order must match all of these.
        /// </summary>
        internal const int Head = 0;
        internal const int Neck = 1;
        internal const int Back = 2;
        internal const int Legs = 3;
        /// <summary>
        /// The slot count. Loops over slots, the 16-byte arrays (Slots × 4) and the code's part
        /// count all rest on it being 4.
        /// </summary>
        internal const int Slots = 4;

        /// <summary>
        /// One custom-data key per slot index on the raven item; each value is the prefab name worn
        /// in that slot.
        /// </summary>
        private static readonly string[] DataKey = {
            "RavenWatch_OutfitHead", "RavenWatch_OutfitNeck",
            "RavenWatch_OutfitBack", "RavenWatch_OutfitLegs" };

        /// <summary>
        /// Source texts kept as keys. The properties below pass them through Lang.Arr on every
        /// read, so the titles follow whatever language is current at that moment.
        /// </summary>
        private static readonly string[] SlotTitlesSrc = Lang.Keys("На голову", "На шию", "На спину", "На лапи");
        private static readonly string[] SlotWhereSrc = Lang.Keys("голова", "шия", "спина", "лапи");
        internal static string[] SlotTitles { get { return Lang.Arr(SlotTitlesSrc); } }
        internal static string[] SlotWhere  { get { return Lang.Arr(SlotWhereSrc); } }

        /// <summary>
        /// ZDO keys for the 16-byte slot hashes: PublishOne writes NetH for Hugin and NetM for
        /// Munin, and CodeOn reads the same key for the same raven.
        /// </summary>
        private const string NetH = "RavenWatch_OutfitCodeH";
        private const string NetM = "RavenWatch_OutfitCodeM";
        internal const int WardrobeLevel = 3;
        /// <summary>
        /// The highest level GiftChoices starts its search from; a higher level is capped to this
        /// one.
        /// </summary>
        internal const int TopLevel = 7;
        /// <summary>
        /// SeenKey holds a comma-separated list of prefabs already shown as open. PaidKey plus the
        /// slot digit (for example "RavenWatch_OutfitPaid2") is set to "1" when that slot holds an
        /// item taken from the bag.
        /// </summary>
        private const string SeenKey = "RavenWatch_OutfitSeen";
        private const string PaidKey = "RavenWatch_OutfitPaid";
        // A human head's length, which the game's helmets are made for.
        private const float HumanHead = 0.22f;
        // The head length used when the raven's bones are scaled.
        private const float KnownHead = 6.646f;
        /// <summary>
        /// When true, and only after Snapshot has filled Vanilla, Catalog skips items the game did
        /// not have at snapshot time.
        /// </summary>
        internal static bool VanillaOnly = true;
        /// <summary>
        /// Bumped when the catalog is rebuilt, a head length is measured, or a fit is nudged, reset
        /// or split. Dress compares it with State.Version, so a bump makes each model redress on
        /// its next Dress call.
        /// </summary>
        internal static int Version = 1;

        /// <summary>
        /// One wearable piece. A game helmet has Source and Icon set and Gear null; a Workshop
        /// piece has Gear set. Prefab is the key used in ByPrefab, the fit tables, the unlock and
        /// gift tables and the raven's custom data.
        /// </summary>
        internal sealed class Entry
        {
            public string Prefab;
            public string NameSrc;       // a game key ($…) or already readable
            public int Slot;
            public Sprite Icon;          // for an entry done in the game itself
            public GameObject Source;    // its own mesh
            public RavenGear.Item Gear;  // made in the Workshop
            /// <summary>
            /// A name starting with '$' goes through the game's localization only once
            /// Localization.instance exists, and is returned raw before that. Other non-empty names
            /// go through Lang.T. Null or empty names are returned as they are.
            /// </summary>
            public string Name
            {
                get
                {
                    if (string.IsNullOrEmpty(NameSrc)) return NameSrc;
                    if (NameSrc[0] != '$') return Lang.T(NameSrc);
                    return Localization.instance == null ? NameSrc : Lang.Game(NameSrc);
                }
                set { NameSrc = value; }
            }
        }

        internal sealed class Fit
        {
            /// <summary>
            /// S scales the piece uniformly, X Y Z move it and RX RY RZ are Euler degrees. Place
            /// reads only these seven fields; the per-axis sizes travel with the Fit to
            /// RavenGear.PutOn.
            /// </summary>
            public float S = 1f, X, Y, Z, RX, RY, RZ;
            // The piece's size along each axis; 1 leaves it alone.
            public float SX = 1f, SY = 1f, SZ = 1f;
            /// <summary>
            /// Set from an "ok" token in outfits.txt or by Approve, and cleared by Nudge,
            /// SetSeparate and CopyToOther.
            /// </summary>
            public bool Ok;                  // approved with Готово
            /// <summary>
            /// A shallow copy is enough because every field is a value type. Callers copy before
            /// changing a fit, because FitFor hands back the cached file Fit, the Builtin Fit or
            /// the one GearDefault object itself.
            /// </summary>
            public Fit Copy() { return (Fit)MemberwiseClone(); }

            public Fit() { }

            /// <summary>
            /// The per-axis sizes keep their default of 1 and Ok stays false.
            /// </summary>
            public Fit(float s, float x, float y, float z, float rx, float ry, float rz)
            {
                S = s; X = x; Y = y; Z = z;
                RX = rx; RY = ry; RZ = rz;
            }
        }
        private static readonly Dictionary<string, Fit> Builtin =
            new Dictionary<string, Fit>
        {
            { "head",    new Fit { S = 1f,   X = 0f,    Y = 0.25f, Z = 0f,    RX = 0f,   RY = 0f,   RZ = 0f } },
            { "neck",    new Fit { S = 0.6f, X = 0f,    Y = 0f,    Z = 0f,    RX = 0f,   RY = 0f,   RZ = 0f } },
            { "HelmetBerserkerUndead", new Fit { S = 1.464f, X = 0f,     Y = 0.75f, Z = -0.05f, RX = -20f, RY = 0f, RZ = 0f } },
            { "HelmetBronze",   new Fit { S = 1.21f, X = 0f, Y = 0.4f, Z = 0.1f,  RX = -30f, RY = 0f, RZ = 0f } },
            { "HelmetIron",     new Fit { S = 1.21f, X = 0f, Y = 0.4f, Z = 0.1f,  RX = -30f, RY = 0f, RZ = 0f } },
            { "HelmetCelebration",  new Fit { S = 1.464f, X = 0f, Y = 0.25f, Z = 0f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetCrownofValheim", new Fit { S = 1.331f, X = 0f, Y = 0.4f, Z = 0.1f, RX = -30f, RY = 0f, RZ = 0f } },
            { "HelmetDNMage",   new Fit { S = 1.464f, X = 0f, Y = 0.4f, Z = 0.05f, RX = -50f, RY = 0f, RZ = 0f } },
            { "HelmetDrake",    new Fit { S = 1.464f, X = 0f, Y = 0.3f, Z = 0.1f,  RX = -30f, RY = 0f, RZ = 0f } },
            { "HelmetDverger",  new Fit { S = 1.1f,  X = 0f, Y = 0.45f, Z = 0.15f, RX = 0f, RY = 0f, RZ = 0f } },
            { "HelmetFishingHat", new Fit { S = 1.21f, X = 0f, Y = 0.35f, Z = 0.05f, RX = -30f, RY = 0f, RZ = 0f } },
            { "HelmetHat4",     new Fit { S = 1.772f, X = 0f, Y = 0.3f, Z = 0f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetHat9",     new Fit { S = 1.772f, X = 0f, Y = 0.3f, Z = 0f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetHat7",     new Fit { S = 1.464f, X = 0f, Y = 0.3f, Z = 0.05f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetMidsummerCrown", new Fit { S = 1f, X = 0f, Y = 0.35f, Z = 0.05f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetPointyHat", new Fit { S = 1f,   X = 0f,    Y = 0.35f, Z = 0f,    RX = -40f, RY = 0f,   RZ = 0f } },
            { "HelmetRootCrown", new Fit { S = 1.464f, X = 0f, Y = 0.3f, Z = 0.15f, RX = -30f, RY = 0f, RZ = 0f } },
            { "HelmetStrawHat", new Fit { S = 1.21f, X = 0f, Y = 0.45f, Z = 0.1f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetSweatBand", new Fit { S = 1.331f, X = 0f, Y = 0.3f, Z = 0.1f, RX = -20f, RY = 0f, RZ = 0f } },
            { "HelmetYule",     new Fit { S = 1.331f, X = 0f, Y = 0.4f, Z = 0.05f, RX = -20f, RY = 0f, RZ = 0f } },
            { "HelmetHat3",     new Fit { S = 1.331f, X = 0f, Y = 0.4f, Z = 0.1f, RX = 0f, RY = 0f, RZ = 0f } },
            { "HelmetHat8",     new Fit { S = 1.331f, X = 0f, Y = 0.35f, Z = 0.1f, RX = -10f, RY = 0f, RZ = 0f } },
            { "HelmetHat10",    new Fit { S = 1.331f, X = 0f, Y = 0.35f, Z = 0.1f, RX = 0f, RY = 0f, RZ = 0f } },
            { "HelmetCarapace", new Fit { S = 1.772f, X = 0f, Y = 0.45f, Z = -0.05f, RX = -30f, RY = 0f, RZ = 0f } },
            { "SilverNecklace", new Fit { S = 0.878f, X = 0f, Y = 0f,    Z = 0.3f,  RX = 60f,  RY = 0f,   RZ = 0f } },
            { "gear_moneta_na_udachu", new Fit { S = 1f, X = 0f, Y = 0.005f, Z = 0.004f, RX = 5f, RY = 0f, RZ = 0f, SX = 1.000f, SY = 1.000f, SZ = 0.587f } },
            { "gear_sumka_dlia_hoduvannia", new Fit { S = 1f, X = 0f, Y = -0.105f, Z = -0.042f, RX = 5f, RY = 0f, RZ = 1f, SX = 1.093f, SY = 0.571f, SZ = 1.061f } },
            { "gear_holova_valkirii", new Fit { S = 0.623f, X = 0f, Y = -0.020f, Z = 0.005f, RX = 35f, RY = 0f, RZ = 0f } },
            { "gear_kihti_komara", new Fit { S = 1f, X = -0.010f, Y = 0.002f, Z = -0.020f, RX = 0f, RY = 0f, RZ = 0f, SX = 1.000f, SY = 1.000f, SZ = 0.971f } },
            { "gear_spiral_zakhystu", new Fit { S = 1f, X = 0f, Y = 0.030f, Z = -0.003f, RX = -13f, RY = 0f, RZ = 0f, SX = 1.000f, SY = 1.081f, SZ = 0.701f } },
            { "gear_holova_iahluta", new Fit { S = 0.642f, X = 0.008f, Y = -0.001f, Z = -0.030f, RX = -26f, RY = 0f, RZ = -4f } },
            { "gear_kaptur_avanhardu", new Fit { S = 0.396f, X = 0.020f, Y = 0.010f, Z = 0.010f, RX = 29f, RY = 0f, RZ = 0f, SX = 0.837f, SY = 1.974f, SZ = 0.863f } },
            { "gear_kaptur_odina", new Fit { S = 0.388f, X = -0.057f, Y = 0f, Z = -0.010f, RX = 10f, RY = 1f, RZ = 15f, SX = 1.230f, SY = 1.093f, SZ = 1.305f } },
            { "gear_dzvinkyi_oshyinyk", new Fit { S = 0.699f, X = 0f, Y = 0.035f, Z = 0.028f, RX = 16f, RY = 0f, RZ = -2f } },
            { "gear_zakhysnyi_osheinyk", new Fit { S = 0.811f, X = 0f, Y = 0.026f, Z = 0.004f, RX = 6f, RY = 0f, RZ = 0f } },
            { "gear_kihtiaste_namysto", new Fit { S = 0.388f, X = 0f, Y = -0.005f, Z = 0.045f, RX = -30f, RY = 0f, RZ = 0f, SX = 1.000f, SY = 1.194f, SZ = 1.000f } },
            { "gear_kholodnyi_medalion", new Fit { S = 0.751f, X = 0f, Y = -0.390f, Z = 0.100f, RX = -8f, RY = 0f, RZ = 0f, SX = 1.513f, SY = 1.093f, SZ = 1.126f } },
            { "gear_korona_vidom", new Fit { S = 0.407f, X = 0.003f, Y = 0.007f, Z = 0f, RX = -2f, RY = -1f, RZ = -6f, SX = 0.780f, SY = 1.161f, SZ = 0.836f } },
            { "gear_koloskovyi_oberih", new Fit { S = 1f, X = 0f, Y = -0.040f, Z = -0.070f, RX = 0f, RY = 0f, RZ = 0f, SX = 1.030f, SY = 1.344f, SZ = 1.384f } },
            { "gear_zbruia_hintsia", new Fit { S = 1.653f, X = 0.495f, Y = -0.290f, Z = 0.045f, RX = -60f, RY = 90f, RZ = -10f, SX = 0.943f, SY = 1.344f, SZ = 0.744f } },
            { "gear_pokhidna_torba", new Fit { S = 1.342f, X = 0f, Y = 0.020f, Z = -0.070f, RX = 0f, RY = 90f, RZ = -10f } },
            { "gear_sidlo_vishchuna", new Fit { S = 2f, X = 0f, Y = 0.050f, Z = -0.070f, RX = 0f, RY = 90f, RZ = -15f, SX = 1.061f, SY = 0.766f, SZ = 1.093f } },
            { "gear_vitriana_pidkova", new Fit { S = 1.384f, X = 0f, Y = 0.075f, Z = 0.025f, RX = 10f, RY = 0f, RZ = 0f } },
            { "gear_sribni_kiltsia", new Fit { S = 1.051f, X = 0f, Y = 0.020f, Z = 0.003f, RX = -20f, RY = 0f, RZ = 0f } },
            { "gear_kistiani_braslety", new Fit { S = 1f, X = 0f, Y = 0.015f, Z = 0.015f, RX = 0f, RY = 0f, RZ = 0f, SX = 1.000f, SY = 1.172f, SZ = 0.813f } },
            { "gear_shkiriani_obmotky", new Fit { S = 1.030f, X = 0f, Y = 0.027f, Z = -0.009f, RX = -18f, RY = 0f, RZ = 0f } },
            { "gear_pantsyrnyi_shchytok", new Fit { S = 1.426f, X = 0f, Y = 0.020f, Z = -0.035f, RX = -10f, RY = 0f, RZ = 0f, SX = 0.863f, SY = 0.701f, SZ = 1.230f } },
            { "gear_torba_zbyracha", new Fit { S = 1.806f, X = 0f, Y = 0.035f, Z = 0f, RX = -48f, RY = 0f, RZ = 0f, SX = 1.061f, SY = 0.888f, SZ = 0.971f } },
            { "gear_eitrova_pidviska", new Fit { S = 1f, X = 0f, Y = -0.005f, Z = -0.035f, RX = 0f, RY = 0f, RZ = 0f, SX = 1.653f, SY = 1.384f, SZ = 1.000f } },
            { "gear_soniachna_korona", new Fit { S = 1.257f, X = 0f, Y = 0.004f, Z = 0f, RX = -17f, RY = 5f, RZ = -1f, SX = 0.879f, SY = 1.000f, SZ = 0.905f } },
            { "gear_hnizdo_kapeliukh", new Fit { S = 1.403f, X = 0f, Y = 0f, Z = 0f, RX = 5f, RY = 0f, RZ = -5f } },
            { "gear_kazanok", new Fit { S = 1.245f, X = -0.005f, Y = 0.012f, Z = 0f, RX = -10f, RY = 0f, RZ = -9f } },
            { "gear_sholom_voronoi_valkirii", new Fit { S = 1.687f, X = 0.002f, Y = -0.005f, Z = 0.005f, RX = 2f, RY = 4f, RZ = -4f, SX = 1.105f, SY = 0.789f, SZ = 1.000f } },
            { "gear_temna_napivkorona", new Fit { S = 1.072f, X = 0f, Y = 0.010f, Z = 0.011f, RX = 16f, RY = 7f, RZ = 0f, SX = 0.887f, SY = 1.000f, SZ = 0.749f } },
            { "gear_lodiana_korona", new Fit { S = 1.051f, X = 0f, Y = 0.016f, Z = 0.004f, RX = -9f, RY = 0f, RZ = -1f, SX = 0.803f, SY = 1.000f, SZ = 1.000f } },
            { "gear_mukhomorna_shapka", new Fit { S = 1.161f, X = 0f, Y = -0.002f, Z = 0f, RX = -20f, RY = 0f, RZ = -5f, SX = 0.961f, SY = 1.000f, SZ = 0.990f } },
            { "gear_kistiana_korona", new Fit { S = 1.245f, X = 0f, Y = 0.003f, Z = -0.005f, RX = -4f, RY = 0f, RZ = 1f, SX = 0.844f, SY = 1.000f, SZ = 1.000f } },
            { "gear_viazana_shapka", new Fit { S = 1.267f, X = 0f, Y = 0.018f, Z = 0f, RX = -9f, RY = 0f, RZ = 6f, SX = 1.000f, SY = 0.789f, SZ = 1.000f } },
            { "gear_kapeliukh_vsebatka", new Fit { S = 1.531f, X = 0f, Y = -0.009f, Z = 0f, RX = -3f, RY = 0f, RZ = 0f } },
            { "gear_lavovyi_sholom", new Fit { S = 1.722f, X = 0f, Y = -0.022f, Z = -0.006f, RX = -4f, RY = 0f, RZ = 0f, SX = 1.127f, SY = 0.708f, SZ = 0.951f } },
            { "gear_kovpak_vishchuna", new Fit { S = 1.530f, X = 0f, Y = 0.005f, Z = -0.001f, RX = -13f, RY = 0f, RZ = -8f } },
            { "gear_zmiieva_korona", new Fit { S = 1.000f, X = 0f, Y = -0.002f, Z = 0f, RX = -5f, RY = 0f, RZ = 2f } },
            { "gear_iashchirkova_shapka", new Fit { S = 1.403f, X = 0f, Y = -0.019f, Z = 0f, RX = 15f, RY = 0f, RZ = -2f, SX = 0.905f, SY = 1.000f, SZ = 0.942f } },
            { "gear_obruch_z_rohamy", new Fit { S = 1.245f, X = 0.002f, Y = 0.006f, Z = 0.008f, RX = 4f, RY = 0f, RZ = 2f, SX = 0.780f, SY = 1.072f, SZ = 0.990f } },
            { "gear_rohatyi_sholom", new Fit { S = 1.431f, X = 0f, Y = -0.007f, Z = 0.007f, RX = 8f, RY = 9f, RZ = -1f, SX = 1.000f, SY = 0.887f, SZ = 1.000f } },
        };

        // The trust level a hat opens at; a hat without a line here is
        // open only once it has been given.
        private static readonly Dictionary<string, int> UnlockAt = new Dictionary<string, int>
        {
            { "HelmetHat4", 3 }, { "HelmetHat9", 3 }, { "HelmetHat10", 3 }, { "HelmetHat7", 3 },
            { "HelmetSweatBand", 3 }, { "gear_viazana_shapka", 3 },
            { "HelmetBronze", 4 }, { "HelmetIron", 4 }, { "gear_rohatyi_sholom", 4 },
            { "HelmetDrake", 5 }, { "HelmetCarapace", 5 }, { "gear_obruch_z_rohamy", 5 },
            { "HelmetCrownofValheim", 6 }, { "gear_kistiana_korona", 6 },
            { "gear_sholom_voronoi_valkirii", 7 },
        };

        // The hats Odin gives, by the level from which each may come.
        private static readonly Dictionary<string, int> GiftPool = new Dictionary<string, int>
        {
            { "HelmetStrawHat", 3 }, { "HelmetFishingHat", 3 },
            { "HelmetHat3", 3 }, { "HelmetHat8", 3 },
            { "HelmetCelebration", 3 }, { "HelmetMidsummerCrown", 3 },
            { "HelmetPointyHat", 3 }, { "HelmetYule", 3 },
            { "gear_mukhomorna_shapka", 3 }, { "gear_hnizdo_kapeliukh", 3 },
            { "HelmetDverger", 4 }, { "HelmetBerserkerUndead", 4 },
            { "HelmetRootCrown", 4 }, { "gear_kazanok", 4 },
            { "gear_holova_iahluta", 5 }, { "gear_holova_valkirii", 5 },
            { "gear_iashchirkova_shapka", 5 }, { "gear_lodiana_korona", 5 },
            { "gear_lavovyi_sholom", 5 }, { "gear_zmiieva_korona", 5 },
            { "HelmetDNMage", 6 }, { "gear_korona_vidom", 6 },
            { "gear_kaptur_odina", 6 }, { "gear_kovpak_vishchuna", 6 }, { "gear_temna_napivkorona", 6 },
            { "gear_kapeliukh_vsebatka", 7 }, { "gear_soniachna_korona", 7 },
        };

        // -------- the catalog: the game's own gear, found by searching --------
        private static List<Entry> _catalog;
        /// <summary>
        /// The ObjectDB the catalog was built from. A different instance forces a rebuild; a null
        /// ObjectDB keeps whatever catalog is already built.
        /// </summary>
        private static ObjectDB _catalogDb;
        /// <summary>
        /// Maps a prefab name to its entry and is cleared and refilled together with _catalog.
        /// Workshop keys are added after the helmets, so a Workshop key equal to a helmet name
        /// replaces that helmet here, while both stay in _catalog.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByPrefab
            = new Dictionary<string, Entry>();
        /// <summary>
        /// Filled only by the first Snapshot that sees a non-empty ObjectDB; later calls leave it
        /// as it is.
        /// </summary>
        private static readonly HashSet<string> Vanilla = new HashSet<string>();
        /// <summary>
        /// RavenGear.Version at the last build. Independently of this value, the first Catalog call
        /// always builds because _catalog starts null.
        /// </summary>
        private static int _gearSeen = -1;

        /// <summary>
        /// outfits.txt parsed by Fits(). Null means the file is read again on the next use, which
        /// is how StudioFits forces a reread.
        /// </summary>
        private static Dictionary<string, Fit> _fits;

        // What each raven last sent to the others, slot by slot, and on which ZDO.
        private static readonly int[][] Sent = { new int[Slots], new int[Slots] };
        /// <summary>
        /// The ZDO each raven's hashes were last written to. When it differs, PublishOne writes
        /// even if no hash changed, so a new ZDO always gets the data.
        /// </summary>
        private static readonly ZDO[] SentOn = new ZDO[2];
        /// <summary>
        /// For each raven, keyed by a remote player's ZDO id: the bytes last read and the code
        /// built from them.
        /// </summary>
        private static readonly Dictionary<ZDOID, Heard>[] HeardOn =
            { new Dictionary<ZDOID, Heard>(), new Dictionary<ZDOID, Heard>() };
        /// <summary>
        /// Maps the stable hash of each ByPrefab key back to that key. It is rebuilt when the
        /// catalog list object changes (tracked through _byHashFrom); if two keys share a hash, the
        /// later one in enumeration wins.
        /// </summary>
        private static readonly Dictionary<int, string> ByHash = new Dictionary<int, string>();
        private static List<Entry> _byHashFrom;

        // How much of a human's head a raven's head is, for the game's helmets.
        internal static float HeadShare = 0.4f;
        /// <summary>
        /// Head lengths that were actually measured, keyed by skinned mesh name or model name. The
        /// 0.3 and KnownHead fallbacks are not stored, so they are worked out again on each call.
        /// </summary>
        private static readonly Dictionary<string, float> Units = new Dictionary<string, float>();
        /// <summary>
        /// One shared default for Workshop pieces that have no line. FitFor returns this very
        /// object, so it must be copied before it is changed.
        /// </summary>
        private static readonly Fit GearDefault = new Fit();

        /// <summary>
        /// A Workshop piece gets its icon from RavenGear; a game helmet carries the first icon of
        /// its item, set in Catalog.
        /// </summary>
        internal static Sprite IconOf(Entry e)
        {
            if (e == null) return null;
            return e.Gear != null ? RavenGear.IconOf(e.Gear) : e.Icon;
        }

        // A piece's own slot by the slot named where it is worn.
        internal static int SlotOfGear(string slot)
        {
            // Any slot name other than "legs", "neck" or "head", including null, ends up in Back.
            return slot == "legs" ? Legs : slot == "neck" ? Neck : slot == "head" ? Head : Back;
        }

        // A hat made in the Workshop.
        internal static bool OwnHat(Entry e)
        {
            // A Workshop piece in the head slot is judged in IsOpen like a game hat (by unlock
            // level or gifts), not by ownership in the bag.
            return e != null && e.Gear != null && e.Slot == Head;
        }

        /// <summary>
        /// TuningWanted is the desk toggle. PlayerView lets an admin see the book as a player would
        /// while TuningAllowed stays true.
        /// </summary>
        internal static bool TuningWanted;
        internal static bool PlayerView;

        // The desk: an admin tuning, and not looking as a player would.
        internal static bool Tuning
        {
            // The admin check is evaluated again on every read, so losing admin status turns the
            // desk off at once.
            get { return TuningWanted && !PlayerView && Plugin.IsLocalAdmin(); }
        }

        internal static bool TuningAllowed
        {
            // Unlike Tuning, this ignores PlayerView: it is true for an admin with tuning on even
            // while previewing as a player.
            get { return TuningWanted && Plugin.IsLocalAdmin(); }
        }

        internal static bool Listed(Entry e)
        {
            // Outside the desk, a helmet found in ObjectDB without a Builtin line is not listed. A
            // Workshop piece is listed when it is built in or when Perches.FromFiles is on.
            return e != null && (Tuning || Builtin.ContainsKey(e.Prefab)
                || (e.Gear != null && (e.Gear.BuiltIn || Perches.FromFiles)));
        }

        /// True when the raven may have this.
        internal static bool IsOpen(ItemDrop.ItemData item, Entry e,
                                    bool asPlayer = false)
        {
            // Null entries, including those from Find on an unknown prefab, are always closed.
            if (e == null) return false;
            // asPlayer lets the desk ask what a player would see, bypassing the open-everything
            // rule.
            if (Tuning && !asPlayer) return true;   // the desk: everything
            // A Workshop hat that is not built in is closed. Otherwise it follows UnlockAt when
            // listed there, else the gift list.
            if (OwnHat(e))
            {
                if (!e.Gear.BuiltIn) return false;
                int got = Trust.SettledLevel(item);
                int need;
                return UnlockAt.TryGetValue(e.Prefab, out need)
                    ? got >= need : Gifts(item).Contains(e.Prefab);
            }
            if (e.Gear != null)
            {
                // Other Workshop pieces need the settled trust level to reach GearFx.WearLevel and
                // RavenGear.Owned to agree. When neither built in nor loaded from files they are
                // closed.
                if (e.Gear.BuiltIn || Perches.FromFiles)
                    return Trust.SettledLevel(item) >= GearFx.WearLevel(e.Prefab)
                        && RavenGear.Owned(item, e.Gear);
                return false;
            }
            // A game helmet without a built-in fit is closed outside the desk. For example,
            // HelmetBronze (UnlockAt 4) is closed at settled level 3 and open at 4, while
            // HelmetStrawHat (not in UnlockAt) opens only once it appears in the gift list.
            if (!Builtin.ContainsKey(e.Prefab)) return false;
            int lvl = Trust.SettledLevel(item);
            int at;
            return UnlockAt.TryGetValue(e.Prefab, out at)
                ? lvl >= at : Gifts(item).Contains(e.Prefab);
        }

        // What the raven has been given, as prefab names.
        private const string GiftsKey = "RavenWatch_OutfitGifts";
        /// <summary>
        /// A cache of the last parsed gift string, shared by all raven items. The returned list is
        /// this shared instance, so callers that add to it must copy first, as TakeNewGift does.
        /// </summary>
        private static readonly List<string> _gifts = new List<string>();
        private static string _giftsRaw = "";

        private static List<string> Gifts(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null || item.m_customData == null
                || !item.m_customData.TryGetValue(GiftsKey, out raw) || raw == null)
                raw = "";
            // Compares string contents, so a different raven with the same raw text reuses the
            // list. On the first call an empty raw equals the initial "" and the still-empty list
            // is returned.
            if (raw == _giftsRaw) return _gifts;   // read once per change
            _giftsRaw = raw;
            _gifts.Clear();
            // Blank parts are dropped and names trimmed: " HelmetYule, ,HelmetHat3" gives
            // ["HelmetYule", "HelmetHat3"].
            string[] part = raw.Split(',');
            for (int i = 0; i < part.Length; i++)
                if (part[i].Trim().Length > 0) _gifts.Add(part[i].Trim());
            return _gifts;
        }

        // Where the new gift's name is waiting until the next time the
        // book is opened, so the game can tell the player what he got.
        private const string NewGiftKey = "RavenWatch_OutfitNew";

        // Odin sends a raven a hat at levels 3 to 7: one the raven does
        // not have yet, from the level reached or, when that is all
        // given, from the levels below it.
        internal static void OdinGift(bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            // Reads Trust.Level here, whereas CallPool uses Trust.SettledLevel. Levels outside
            // 3..7 get no gift.
            int level = Trust.Level(item);
            if (level < 3 || level > 7) return;
            List<string> choices = GiftChoices(item, level);
            if (choices.Count == 0) return;
            // The integer Random.Range excludes its upper bound, so any index from 0 to Count − 1
            // can come up.
            string prefab = choices[UnityEngine.Random.Range(0, choices.Count)];
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The gift only waits under NewGiftKey until TakeNewGift adds it to the gifts and puts
            // it on; a second gift before that overwrites the first.
            item.m_customData[NewGiftKey] = prefab;
            if (Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(munin) + " will get " + prefab
                                    + " from Odin (level " + level + ")");
        }

        private static List<string> GiftChoices(ItemDrop.ItemData item, int level)
        {
            List<string> have = Gifts(item);
            List<string> choices = new List<string>();
            // Walks down from min(level, 7) to 3 and stops at the first level that offers
            // anything. For example, at level 5 with every level-5 hat already given, the level-4
            // hats not yet given are offered. Below 3 the loop does not run and the list stays
            // empty.
            for (int l = Mathf.Min(level, TopLevel); l >= 3 && choices.Count == 0; l--)
            {
                foreach (KeyValuePair<string, int> pool in GiftPool)
                    if (pool.Value == l && !have.Contains(pool.Key))
                    {
                        // Find builds the catalog if needed. A pool name missing from this
                        // session's catalog gives null and is skipped.
                        Entry e = Find(pool.Key);
                        // Only what the mod dresses the raven in is Odin's to give:
                        // not a piece missing from this session's catalog.
                        if (e != null && (Builtin.ContainsKey(pool.Key)
                                          || (OwnHat(e) && e.Gear.BuiltIn)))
                            choices.Add(pool.Key);
                    }
            }
            return choices;
        }


        // --- The Raven stone calls: Odin sends the raven a hat, at once ---
        // Same pool as the level gift, by the raven's settled level.
        internal static List<string> CallPool(ItemDrop.ItemData item)
        {
            // A raven whose settled level is below 3 gets an empty pool.
            return GiftChoices(item, Trust.SettledLevel(item));
        }


        /// <summary>
        /// Returns the chosen prefab, or null when there is no item or nothing is left to give.
        /// Like OdinGift, it only queues the gift under NewGiftKey for TakeNewGift.
        /// </summary>
        internal static string CallGift(bool munin, ItemDrop.ItemData item)
        {
            List<string> choices = CallPool(item);
            if (item == null || choices.Count == 0) return null;
            string prefab = choices[UnityEngine.Random.Range(0, choices.Count)];
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[NewGiftKey] = prefab;
            if (Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(munin) + " will get " + prefab
                                    + " from Odin (called by the stone)");
            return prefab;
        }

        // The raven's level a piece waits for, or 0 for a piece without one.
        internal static int UnlockLevel(Entry e)
        {
            int at;
            // Null entries also give 0.
            return e != null && UnlockAt.TryGetValue(e.Prefab, out at) ? at : 0;
        }

        private static List<string> Seen(ItemDrop.ItemData item)
        {
            // Unlike Gifts, this builds a fresh list on each call, so MarkSeen can add to it
            // freely.
            List<string> have = new List<string>();
            string raw;
            if (item != null && item.m_customData != null
                && item.m_customData.TryGetValue(SeenKey, out raw))
                foreach (string n in raw.Split(','))
                    if (n.Trim().Length > 0) have.Add(n.Trim());
            return have;
        }

        internal static bool IsNew(ItemDrop.ItemData item, Entry e)
        {
            // At the desk nothing counts as new.
            return item != null && !Tuning && IsOpen(item, e) && !Seen(item).Contains(e.Prefab);
        }

        // Does a piece belong on this page: a Workshop piece other than a
        // hat when it is worn or in the bag, the rest when open.
        internal static bool OnPage(Player p, ItemDrop.ItemData item, Entry e)
        {
            if (!Listed(e)) return false;
            // A Workshop piece outside the head slot is shown when worn in its slot or present in
            // the bag, without checking IsOpen; everything else is shown only when open.
            if (e.Slot != Head && e.Gear != null && !OwnHat(e))
                return Tuning || Worn(item, e.Slot) == e.Prefab
                    || (p != null && CountInBag(p, e) > 0);
            return IsOpen(item, e);
        }

        internal static List<Entry> NewOnPage(Player p, ItemDrop.ItemData item)
        {
            List<Entry> found = new List<Entry>();
            // Nothing is new at the desk or while the settled level is below 3, matching the first
            // gift level.
            if (item == null || Tuning || Trust.SettledLevel(item) < 3) return found;
            List<string> have = Seen(item);
            foreach (Entry e in Catalog())
                if (!have.Contains(e.Prefab) && IsOpen(item, e) && OnPage(p, item, e))
                    found.Add(e);
            return found;
        }

        internal static bool AnyNew(Player p, ItemDrop.ItemData item)
        {
            return NewOnPage(p, item).Count > 0;
        }

        /// <summary>
        /// Acts only the first time, while the key is missing. If the raven already stands at level
        /// 3 or higher, everything open at that moment is marked seen.
        /// </summary>
        internal static void SeenStart(ItemDrop.ItemData item)
        {
            if (item == null || Tuning) return;
            // An existing SeenKey, even an empty one, means the list was started before and is
            // left alone.
            if (item.m_customData != null && item.m_customData.ContainsKey(SeenKey)) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SeenKey] = "";
            if (Trust.SettledLevel(item) >= 3) MarkSeen(item);
        }

        /// <summary>
        /// Adds every listed, open catalog entry not yet seen and writes the list back only when
        /// something was added, keeping the earlier names first.
        /// </summary>
        internal static void MarkSeen(ItemDrop.ItemData item)
        {
            if (item == null || Tuning) return;
            // The whole catalogue, not just the page.
            List<string> list = Seen(item);
            bool added = false;
            foreach (Entry e in Catalog())
                if (Listed(e) && IsOpen(item, e) && !list.Contains(e.Prefab))
                {
                    list.Add(e.Prefab);
                    added = true;
                }
            if (!added) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SeenKey] = string.Join(",", list.ToArray());
        }

        /// <summary>
        /// Returns the gift's display name so the caller can show it, or null when nothing waits.
        /// </summary>
        internal static string TakeNewGift(ItemDrop.ItemData item)
        {
            string prefab;
            if (item == null || item.m_customData == null
                || !item.m_customData.TryGetValue(NewGiftKey, out prefab)) return null;
            // The key is removed before the lookup, so a waiting prefab that is missing from the
            // catalog is dropped as well.
            item.m_customData.Remove(NewGiftKey);
            Entry e = Find(prefab);
            if (e == null) return null;
            // A copy, so that the cached _gifts still matches _giftsRaw after adding.
            List<string> list = new List<string>(Gifts(item));
            if (!list.Contains(prefab)) list.Add(prefab);
            item.m_customData[GiftsKey] = string.Join(",", list.ToArray());
            // The gift goes straight into its slot's custom-data key, replacing what was there.
            item.m_customData[DataKey[e.Slot]] = prefab;  // put it on
            return e.Name;
        }

        // The game's own item names, before any other mod adds its own.
        internal static void Snapshot(ObjectDB db)
        {
            // Only the first call with a non-empty ObjectDB fills Vanilla; every later call
            // returns at once.
            if (Vanilla.Count > 0 || db == null || db.m_items == null) return;
            foreach (GameObject go in db.m_items)
                if (go != null) Vanilla.Add(go.name);
        }

        // Every helmet worn on an "attach" point, and every piece from the
        // Workshop; built again when the game's items or the Workshop change.
        internal static List<Entry> Catalog()
        {
            ObjectDB db = ObjectDB.instance;
            // RavenGear.Items() is fetched on every call, before the cache check.
            List<RavenGear.Item> gear = RavenGear.Items();
            // The cache is reused when ObjectDB is the same instance (or null) and
            // RavenGear.Version has not moved.
            if (_catalog != null && (db == null || db == _catalogDb)
                && _gearSeen == RavenGear.Version)
                return _catalog;
            _gearSeen = RavenGear.Version;
            _catalog = new List<Entry>();
            ByPrefab.Clear();
            _catalogDb = db;
            // With no ObjectDB the catalog is empty and _catalogDb is null, so the next call that
            // has an ObjectDB rebuilds.
            if (db == null) return _catalog;

            List<string> overSkin = new List<string>();
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                // This filter does nothing until Snapshot has run, because Vanilla is still empty.
                if (VanillaOnly && Vanilla.Count > 0 && !Vanilla.Contains(go.name)) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) continue;
                Transform attach = null, attachSkin = null;
                // Only direct children are searched. A helmet that has "attach_skin" but no
                // "attach" is left out and logged under overSkin.
                for (int i = 0; i < go.transform.childCount; i++)
                {
                    Transform child = go.transform.GetChild(i);
                    if (child.name == "attach") attach = child;
                    else if (child.name == "attach_skin") attachSkin = child;
                }
                if (attach == null)
                {
                    if (attachSkin != null) overSkin.Add(go.name);
                    continue;
                }
                // Source is the "attach" child itself; CopyAttach instantiates it when the piece
                // is put on a model.
                Entry e = new Entry { Slot = Head, Source = attach.gameObject };
                e.Prefab = go.name;
                e.Name = shared.m_name;
                e.Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                _catalog.Add(e);
                ByPrefab[e.Prefab] = e;
            }

            // A prefab named like another one with a prefix is a copy of it.
            List<string> copies = new List<string>();
            // Only the first '_' counts. "Foo_HelmetIron" is dropped when "HelmetIron" exists. A
            // name starting or ending with '_' is kept. Workshop keys are added after this step,
            // so "gear_…" names are not tested here.
            _catalog.RemoveAll(e =>
            {
                int cut = e.Prefab.IndexOf('_');
                if (cut <= 0 || cut >= e.Prefab.Length - 1
                    || !ByPrefab.ContainsKey(e.Prefab.Substring(cut + 1)))
                    return false;
                copies.Add(e.Prefab);
                ByPrefab.Remove(e.Prefab);
                return true;
            });

            // Workshop entries are added after the helmets and overwrite a helmet with the same
            // key in ByPrefab.
            foreach (RavenGear.Item g in gear)
            {
                Entry e = new Entry { Prefab = g.Key, NameSrc = g.Name,
                                      Slot = SlotOfGear(g.Slot), Gear = g };
                _catalog.Add(e);
                ByPrefab[e.Prefab] = e;
            }
            // Any rebuild bumps Version, so every model's State is stale and its next Dress
            // rebuilds.
            Version++;
            // Sorted by slot, then by localized name in the current culture. Name runs its
            // localization on every comparison.
            _catalog.Sort((a, b) => a.Slot != b.Slot
                ? a.Slot.CompareTo(b.Slot)
                : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

            if (Plugin.Instance != null)
            {
                StringBuilder sb = new StringBuilder("Raven outfits ("
                    + (VanillaOnly ? "game's own items only" : "all items") + ", "
                    + Vanilla.Count + " game items known):");
                foreach (Entry e in _catalog)
                    sb.Append(' ').Append(e.Prefab).Append(e.Slot == Neck ? "(neck)" : "");
                if (copies.Count > 0)
                    sb.Append(". Left out, copies of other pieces: ").Append(string.Join(" ", copies.ToArray()));
                if (overSkin.Count > 0)
                    sb.Append(". Left out, worn over the skin: ").Append(string.Join(" ", overSkin.ToArray()));
                Plugin.Instance.Log(sb.ToString());
            }
            return _catalog;
        }

        internal static Entry Find(string prefab)
        {
            // Returns null for an empty or unknown prefab, and builds or refreshes the catalog as
            // a side effect.
            if (string.IsNullOrEmpty(prefab)) return null;
            Catalog();
            Entry e;
            return ByPrefab.TryGetValue(prefab, out e) ? e : null;
        }

        // The prefab worn in a slot, or "".
        internal static string Worn(ItemDrop.ItemData item, int slot)
        {
            // slot must be 0..3 because it indexes DataKey. A missing item, missing data or
            // missing key gives "".
            string prefab;
            if (item == null || item.m_customData == null
                || !item.m_customData.TryGetValue(DataKey[slot], out prefab)) return "";
            return prefab;
        }

        // A click in the book: wear this in the slot, or take it off (null or "").
        internal static void Choose(bool munin, int slot, string prefab)
        {
            // The order matters: raven present, choice open, raven on the shoulder, a paid slot
            // emptied back into the bag, then the pouch spilled and the key written.
            ItemDrop.ItemData raven = Trust.Worn(munin);
            if (raven == null) return;
            // A null or empty prefab means take off and skips the openness check. An unknown
            // prefab makes Find return null and IsOpen false, so the click does nothing.
            if (!string.IsNullOrEmpty(prefab) && !IsOpen(raven, Find(prefab))) return;
            Player p = Player.m_localPlayer;
            string why = Shoulder.NotOnShoulder(p, munin);
            if (why != null)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center, why, 0, null, false);
                return;
            }
            if (Paid(raven, slot))
            {
                // A piece taken from the bag must go back through TakeOff, which can refuse, for
                // example when the bag is full; the choice is then abandoned.
                string refused = TakeOff(p, munin, slot);
                if (refused != null)
                {
                    if (p != null) p.Message(MessageHud.MessageType.Center, refused, 0, null, false);
                    return;
                }
            }
            if (raven.m_customData == null) raven.m_customData = new Dictionary<string, string>();
            // The pouch spills only when the slot's value actually changes, so choosing the piece
            // already worn keeps its contents.
            if (Worn(raven, slot) != (prefab ?? "")) RavenPouch.Spill(p, raven, slot);
            if (string.IsNullOrEmpty(prefab)) raven.m_customData.Remove(DataKey[slot]);
            else raven.m_customData[DataKey[slot]] = prefab;
            Refresh(munin, raven);
        }

        // The studio's own command: wear a key in a named slot, "-" for nothing.
        internal static string StudioWear(bool munin, string slotName, string key)
        {
            // Maps the slot names to the indexes 0..3 in the same order as the slot constants; any
            // other name gives −1.
            int slot = Array.IndexOf(new[] { "head", "neck", "back", "legs" }, slotName);
            ItemDrop.ItemData raven = Trust.Worn(munin);
            if (slot < 0 || raven == null) return "no such slot or raven";
            if (Paid(raven, slot)) return "that slot holds a thing from the bag: take it off first";
            if (raven.m_customData == null) raven.m_customData = new Dictionary<string, string>();
            // "-" means empty. The pouch spills only when the slot's value changes.
            if (Worn(raven, slot) != (key == "-" ? "" : key))
                RavenPouch.Spill(Player.m_localPlayer, raven, slot);
            if (key == "-") raven.m_customData.Remove(DataKey[slot]);
            else raven.m_customData[DataKey[slot]] = key;
            Refresh(munin, raven);
            return "worn: " + key;
        }

        // The studio's own command: read the fits file again and redress.
        internal static string StudioFits()
        {
            // Clearing the cache makes the Fits() calls in Refresh and in the return line read
            // outfits.txt again.
            _fits = null;
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData raven = Trust.Worn(munin);
                if (raven != null) Refresh(munin, raven);
            }
            return "fits read again: " + Fits().Count;
        }

        /// <summary>
        /// Without a local player nothing happens. Otherwise both ravens are published together,
        /// then only the local model of the given raven is dressed from its code.
        /// </summary>
        private static void Refresh(bool munin, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            Publish(p, hugin, muninItem);
            Dress(Shoulder.LocalModel(munin), Code(item));
        }

        // What was put on from the bag goes, with what the pouch held.
        internal static void StripCrafted(ItemDrop.ItemData raven)
        {
            if (raven == null || raven.m_customData == null) return;
            // Starts at Neck: CanPutOn refuses head pieces, so PutOn never marks the head slot as
            // paid.
            for (int slot = Neck; slot < Slots; slot++)
                if (Paid(raven, slot))
                {
                    raven.m_customData.Remove(DataKey[slot]);
                    raven.m_customData.Remove(PaidKey + slot);
                }
            // The pouch record on the raven is cleared along with the paid slots.
            RavenPouch.SetInRaven(raven, null);
        }

        // Whether the slot holds a real thing taken from the bag.
        internal static bool Paid(ItemDrop.ItemData raven, int slot)
        {
            string v;
            // Only the exact value "1" counts as paid.
            return raven != null && raven.m_customData != null
                && raven.m_customData.TryGetValue(PaidKey + slot, out v) && v == "1";
        }

        internal static ItemDrop.ItemData InBag(Player p, Entry e)
        {
            if (p == null || e == null || e.Gear == null) return null;
            // Matches bag items by their drop prefab's name against RavenGear.PrefabOf of the
            // entry key, and returns the first stack found.
            string prefab = RavenGear.PrefabOf(e.Prefab);
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it;
            return null;
        }

        internal static int CountInBag(Player p, Entry e)
        {
            if (p == null || e == null || e.Gear == null) return 0;
            string prefab = RavenGear.PrefabOf(e.Prefab);
            int count = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) count += it.m_stack;
            return count;
        }

        // A thing is yours while it lies in your bag or hangs on one of your worn ravens.
        internal static bool Owned(Player p, Entry e)
        {
            // Either raven counts, whether Hugin or Munin wears it in the entry's slot.
            if (CountInBag(p, e) > 0) return true;
            foreach (bool m in new[] { false, true })
                if (Trust.Worn(m) != null && Worn(Trust.Worn(m), e.Slot) == e.Prefab) return true;
            return false;
        }

        // Why a Workshop piece can not go on the raven now, or null.
        internal static string CanPutOn(Player p, bool munin, Entry e)
        {
            // Checks in order: a non-head Workshop piece, the raven worn, the player not a
            // stranger to it, the raven on the shoulder, then the trust level unless tuning. The
            // first failure's message is returned.
            ItemDrop.ItemData raven = Trust.Worn(munin);
            if (p == null || e == null || e.Gear == null || e.Slot == Head)
                return Lang.T("Це не надягають.");
            if (raven == null)
                return Lang.F("{0} не сидить у тебе на плечі.", Plugin.RavenName(munin));
            if (Trust.Stranger(raven, p))
                return Lang.F("{0} не твій: не дасться вдягти.", Plugin.RavenName(munin));
            string why = Shoulder.NotOnShoulder(p, munin);
            if (why != null) return why;
            int need = GearFx.WearLevel(e.Prefab);
            // The wording differs for levels above 3; the needed level number ends the sentence.
            if (!Tuning && Trust.SettledLevel(raven) < need)
                return Lang.F("{0}-го рівня довіри.", Plugin.RavenName(munin)
                    + (need > 3 ? Lang.T(" ще не дасться вдягти таку річ: вона — з ")
                                : Lang.T(" ще не дається вбирати: спорядження — з "))
                    + need);
            return null;
        }

        // A Workshop piece from the bag onto the raven; null when done, else why not.
        internal static string PutOn(Player p, bool munin, Entry e, ItemDrop.ItemData thing = null)
        {
            string why = CanPutOn(p, munin, e);
            if (why != null) return why;
            ItemDrop.ItemData raven = Trust.Worn(munin);
            // A given item that is no longer in the bag is replaced by the first matching stack
            // found.
            if (thing == null || !p.GetInventory().ContainsItem(thing)) thing = InBag(p, e);
            if (thing == null) return Lang.F("У сумці нема: {0}.", e.Name);
            // One unit is cloned and removed before TakeOff runs. Removing it can free the bag
            // slot that TakeOff needs to return the old paid piece; if TakeOff refuses, the clone
            // goes back.
            ItemDrop.ItemData one = thing.Clone();
            one.m_stack = 1;
            p.GetInventory().RemoveItem(thing, 1);
            if (Worn(raven, e.Slot).Length > 0)
            {
                string refused = TakeOff(p, munin, e.Slot);
                if (refused != null)
                {
                    p.GetInventory().AddItem(one);
                    return refused;
                }
            }
            if (raven.m_customData == null) raven.m_customData = new Dictionary<string, string>();
            raven.m_customData[DataKey[e.Slot]] = e.Prefab;
            // Marks the slot so TakeOff, Choose and StripCrafted treat it as an item that returns
            // to the bag.
            raven.m_customData[PaidKey + e.Slot] = "1";
            if (RavenGear.IsPouch(e.Prefab))
            {
                RavenPouch.SpillItem(p, one);
                if (p.GetInventory().ContainsItem(thing)) RavenPouch.SpillItem(null, thing);
            }
            // Refresh publishes and redresses first, then GearFx.PutOnSay runs with the prefab.
            Refresh(munin, raven);
            GearFx.PutOnSay(p, munin, e.Prefab);
            return null;
        }

        // Takes off what the slot holds; a thing from the bag goes back into it.
        internal static string TakeOff(Player p, bool munin, int slot)
        {
            ItemDrop.ItemData raven = Trust.Worn(munin);
            string prefab = Worn(raven, slot);
            // Nothing worn counts as success. The stranger check runs only when a player is given.
            if (raven == null || prefab.Length == 0) return null;
            if (p != null && Trust.Stranger(raven, p))
                return Lang.F("{0} не твій: не дасться роздягти.", Plugin.RavenName(munin));
            string why = Shoulder.NotOnShoulder(p, munin);
            if (why != null) return why;
            if (Paid(raven, slot))
            {
                ObjectDB db = ObjectDB.instance;
                // A paid piece is rebuilt from its prefab's item data, not kept from when it was
                // put on. If the prefab is missing from ObjectDB, or the bag has no empty slot,
                // taking off is refused and the raven keeps the piece.
                GameObject prefabGo = db != null ? db.GetItemPrefab(RavenGear.PrefabOf(prefab)) : null;
                if (prefabGo == null)
                    return Lang.T("Цю річ зараз не зняти: її нема в цій грі.");
                if (p == null || !p.GetInventory().HaveEmptySlot())
                    return Lang.T("Нема місця в сумці, щоб зняти річ із ворона.");
                ItemDrop.ItemData thing = prefabGo.GetComponent<ItemDrop>().m_itemData.Clone();
                thing.m_dropPrefab = prefabGo;
                thing.m_stack = 1;
                // A fresh single item stamped with the game's current world level.
                thing.m_worldLevel = (byte)Game.m_worldLevel;
                p.GetInventory().AddItem(thing);
            }
            // The pouch spills and both the slot key and the paid mark are cleared for every worn
            // piece, whether paid or not.
            RavenPouch.Spill(p, raven, slot);
            raven.m_customData.Remove(DataKey[slot]);
            raven.m_customData.Remove(PaidKey + slot);
            Refresh(munin, raven);
            return null;
        }

        // What the raven wears and may wear, slot by slot, split by '|'.
        internal static string Code(ItemDrop.ItemData item)
        {
            // Always four parts joined by three bars, such as "HelmetIron|||gear_x", except for a
            // null item, which gives "".
            if (item == null) return "";
            string code = WornOpen(item, Head);
            for (int slot = 1; slot < Slots; slot++)
                code = code + "|" + WornOpen(item, slot);
            return code;
        }

        internal static string WornOpen(ItemDrop.ItemData item, int slot)
        {
            string prefab = Worn(item, slot);
            // A worn prefab that is no longer open (for example after trust falls below its
            // UnlockAt) or is missing from the catalog drops out of the code, while the custom
            // data still keeps it.
            return prefab.Length > 0 && IsOpen(item, Find(prefab)) ? prefab : "";
        }

        // Tells the other players what the ravens on this player wear.
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Without the ZDO from NetFlag.Zdo nothing is sent.
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            PublishOne(zdo, false, hugin);
            PublishOne(zdo, true, munin);
        }

        private static void PublishOne(ZDO zdo, bool munin, ItemDrop.ItemData item)
        {
            // Index 0 is Hugin and 1 is Munin, matching Sent, SentOn and HeardOn.
            int who = munin ? 1 : 0;
            bool same = ReferenceEquals(SentOn[who], zdo);
            for (int slot = 0; slot < Slots; slot++)
            {
                string prefab = item != null ? WornOpen(item, slot) : "";
                // An empty slot hashes to 0, which CodeOn reads back as empty.
                int hash = prefab.Length > 0 ? prefab.GetStableHashCode() : 0;
                // Sent is updated as each change is found, so a skipped write still leaves the new
                // hashes recorded.
                if (Sent[who][slot] != hash)
                {
                    Sent[who][slot] = hash;
                    same = false;
                }
            }
            // Nothing is written when every hash matches and the ZDO is the one written last time.
            if (same) return;
            SentOn[who] = zdo;
            byte[] data = new byte[16];
            for (int slot = 0; slot < Slots; slot++)
            {
                int hash = Sent[who][slot];
                // Little-endian, 4 bytes per slot: hash 0x11223344 in slot 1 fills bytes 4..7 with
                // 44 33 22 11.
                data[slot * 4] = (byte)hash;
                data[slot * 4 + 1] = (byte)(hash >> 8);
                data[slot * 4 + 2] = (byte)(hash >> 16);
                data[slot * 4 + 3] = (byte)(hash >> 24);
            }
            zdo.Set(munin ? NetM : NetH, data);
        }

        // What another player's raven wears, as a code, read from his ZDO.
        internal static string CodeOn(ZDO zdo, bool munin)
        {
            if (zdo == null) return "";
            byte[] data = zdo.GetByteArray(munin ? NetM : NetH, null);
            // Missing or short data gives an empty code.
            if (data == null || data.Length < 16) return "";
            List<Entry> catalog = Catalog();
            Dictionary<ZDOID, Heard> heard = HeardOn[munin ? 1 : 0];
            Heard h;
            if (!heard.TryGetValue(zdo.m_uid, out h))
            {
                h = new Heard();
                heard[zdo.m_uid] = h;
            }
            // The cached code is reused only when it was built against this same catalog list
            // object and every byte matches. The loop still copies any changed bytes into Raw.
            bool same = h.Set && ReferenceEquals(h.From, catalog);
            for (int i = 0; i < 16; i++)
                if (h.Raw[i] != data[i])
                {
                    h.Raw[i] = data[i];
                    same = false;
                }
            if (same) return h.Code;
            // ByHash is rebuilt once for each new catalog list, so hashes resolve against the
            // current keys.
            if (!ReferenceEquals(_byHashFrom, catalog))
            {
                ByHash.Clear();
                foreach (string key in ByPrefab.Keys)
                    ByHash[key.GetStableHashCode()] = key;
                _byHashFrom = catalog;
            }
            StringBuilder sb = new StringBuilder();
            for (int slot = 0; slot < Slots; slot++)
            {
                if (slot > 0) sb.Append('|');
                // Rebuilds the little-endian int written by PublishOne.
                int hash = data[slot * 4] | data[slot * 4 + 1] << 8
                         | data[slot * 4 + 2] << 16 | data[slot * 4 + 3] << 24;
                string prefab;
                // A zero hash, or a hash not in this catalog, leaves the part empty, so a piece
                // unknown here is not shown.
                if (hash != 0 && ByHash.TryGetValue(hash, out prefab)) sb.Append(prefab);
            }
            h.Code = sb.ToString();
            h.Set = true;
            h.From = catalog;
            return h.Code;
        }

        // Puts a code's pieces on a raven's model, once per change.
        internal static void Dress(GameObject raven, string code)
        {
            if (raven == null) return;
            if (code == null) code = "";
            State state = raven.GetComponent<State>();
            if (state == null)
            {
                // A model with no State and an empty code such as "" or "|||" gets no component
                // and no pieces.
                if (code.Replace("|", "").Length == 0) return;
                state = raven.AddComponent<State>();
            }
            // Skips all work while both the code and Version match the last dress.
            if (state.Code == code && state.Version == Version) return;
            state.Code = code;
            state.Version = Version;
            // Old pieces go first. The loop then puts on each part that Find knows; empty or
            // unknown parts are skipped.
            Undress(raven);
            string[] part = code.Split('|');
            for (int slot = 0; slot < Slots; slot++)
            {
                Entry e = part.Length > slot ? Find(part[slot]) : null;
                if (e != null) PutOn(raven, e);
            }
        }

        internal static void Redress(GameObject raven)
        {
            State state = raven != null ? raven.GetComponent<State>() : null;
            // Does nothing for a model that was never dressed or wears nothing.
            if (state == null || string.IsNullOrEmpty(state.Code)
                || state.Code.Replace("|", "").Length == 0) return;
            string code = state.Code;
            // Clearing the stored code makes the following Dress rebuild even when Version has not
            // changed.
            state.Code = null;
            Dress(raven, code);
        }

        internal static void Undress(GameObject raven)
        {
            // Includes inactive children. DestroyImmediate removes the pieces within the same
            // call, so PutOn can add new ones straight after.
            foreach (Piece piece in raven.GetComponentsInChildren<Piece>(true))
                if (piece != null) UnityEngine.Object.DestroyImmediate(piece.gameObject);
        }

        internal static void Forget(GameObject raven)
        {
            if (raven == null) return;
            // Removes the pieces and then the State, so the next Dress starts as on a fresh model.
            Undress(raven);
            State state = raven.GetComponent<State>();
            if (state != null) UnityEngine.Object.DestroyImmediate(state);
        }

        // One piece onto the model: a Workshop piece by RavenGear, a hat on
        // the jaw by the neck, anything else on the spine.
        private static void PutOn(GameObject raven, Entry e)
        {
            try
            {
                if (e.Gear != null)
                {
                    // Workshop pieces use the per-raven fit; game helmets below use the shared
                    // FitFor(e), so @h and @m lines affect only Workshop pieces on the model.
                    RavenGear.PutOn(raven, e.Gear, FitFor(e, RavenGear.IsMunin(raven)));
                    return;
                }
                // A hat hangs from the Jaw bone and is measured from the Neck as anchor; other
                // slots use Spine1 for both. A missing Jaw falls back to the Neck bone.
                Transform anchor = FindBone(raven, e.Slot == Head ? "Neck" : "Spine1");
                Transform bone = e.Slot == Head ? FindBone(raven, "Jaw") : anchor;
                if (bone == null) bone = anchor;
                if (bone == null) return;
                GameObject piece = e.Slot == Head ? CopyAttach(e.Source) : CopyMeshes(e.Source);
                if (piece == null) return;
                // The name carries the prefab; the Piece marker is what Undress finds and removes.
                piece.name = "RavenWatch_Outfit_" + e.Prefab;
                piece.AddComponent<Piece>();
                piece.transform.SetParent(bone, false);
                Place(raven, bone, anchor, piece.transform, FitFor(e));
                // Every child takes the raven's layer, so the copy is drawn together with the
                // raven's own model.
                foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = raven.layer;
            }
            catch (Exception ex)
            {
                // A failure for one piece is logged and skipped, leaving the other slots dressed.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven outfit " + e.Prefab + " failed: " + ex.Message);
            }
        }

        // A copy of the helmet's attach point without physics, network or lights.
        private static GameObject CopyAttach(GameObject source)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source);
            // Instantiated active. Colliders, rigidbodies and ZNetViews are removed; light
            // behaviours named LightLod or LightFlicker are destroyed at once, and any Light is
            // switched off.
            copy.SetActive(true);
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);
            foreach (ZNetView nv in copy.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.Destroy(nv);
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string type = mb.GetType().Name;
                if (type == "LightLod" || type == "LightFlicker")
                    UnityEngine.Object.DestroyImmediate(mb);
            }
            foreach (Light l in copy.GetComponentsInChildren<Light>(true))
                l.enabled = false;
            return copy;
        }

        // The meshes alone, without the lower levels of detail.
        private static GameObject CopyMeshes(GameObject source)
        {
            // Used for non-head game pieces. Each MeshRenderer is rebuilt as a flat child of a new
            // holder, keeping its pose relative to source.
            GameObject holder = new GameObject("Meshes");
            int count = 0;
            HashSet<Renderer> lowerLods = new HashSet<Renderer>();
            foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                // Renderers in LOD 1 and beyond are collected and skipped, so only the most
                // detailed meshes are copied.
                for (int i = 1; i < lods.Length; i++)
                {
                    if (lods[i].renderers == null) continue;
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null) lowerLods.Add(r);
                }
            }
            foreach (MeshRenderer mr in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (lowerLods.Contains(mr)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                // Renderers without a MeshFilter or mesh are skipped. When none remain, the holder
                // is destroyed and null is returned, so PutOn stops.
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject part = new GameObject(mr.name);
                part.transform.SetParent(holder.transform, false);
                part.transform.localPosition = source.transform.InverseTransformPoint(mr.transform.position);
                part.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * mr.transform.rotation;
                // Relative scale, each component divided by the source's, with the divisor kept at
                // 0.0001 or more through Divide.
                part.transform.localScale = Divide(mr.transform.lossyScale, source.transform.lossyScale);
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                count++;
            }
            if (count == 0)
            {
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            return holder;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / Mathf.Max(0.0001f, b.x),
                               a.y / Mathf.Max(0.0001f, b.y),
                               a.z / Mathf.Max(0.0001f, b.z));
        }

        private static Transform FindBone(GameObject raven, string name)
        {
            // Bones are looked up through RavenBones.Find starting at the model's root.
            return RavenBones.Find(raven.transform, name, false);
        }

        // Sets the piece under its bone by the fit, in the raven's rest pose
        // and head lengths, whatever the bone's own turn and scale.
        private static void Place(GameObject raven, Transform bone, Transform anchor,
                                  Transform piece, Fit f)
        {
            Transform root = raven.transform;
            // Head length converts the fit's numbers into the root frame. The bone's rest rotation
            // (not its animated pose) turns that frame into the bone's own.
            float head = HeadLength(raven, root);
            Quaternion rest = RestInRoot(raven, bone);
            // For a hat on the Jaw, the offset starts at the Neck: shift is the Neck's rest
            // position minus the Jaw's, both in the root frame.
            Vector3 shift = anchor != null && anchor != bone
                ? RestPosInRoot(raven, anchor) - RestPosInRoot(raven, bone) : Vector3.zero;
            // The fit's Euler turn is applied after a fixed 180° turn about Y; the fit's offset is
            // also turned 180° about Y before scaling by head length.
            Quaternion turn = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(f.RX, f.RY, f.RZ);
            // The bone's scale relative to the root's, kept at 0.0001 or more. Position and scale
            // are divided by it so that bone scaling does not change the result.
            float boneScale = Mathf.Max(0.0001f, bone.lossyScale.x / Mathf.Max(0.0001f, root.lossyScale.x));
            Vector3 at = shift + Quaternion.Euler(0f, 180f, 0f) * new Vector3(f.X, f.Y, f.Z) * head;
            // Example: Y = 0.25 with head length 0.3 gives 0.075 up in the root frame. That value
            // is added to shift, rotated into the bone's rest frame and divided by boneScale.
            piece.localPosition = Quaternion.Inverse(rest) * at / boneScale;
            piece.localRotation = Quaternion.Inverse(rest) * turn;
            // The fit's size is in head lengths, and game helmets are made for a human head. With
            // head length 6.646 and S = 1.21 the scale is 1.21 × 6.646 × 0.4 / 0.22 ≈ 14.6,
            // divided by boneScale.
            piece.localScale = Vector3.one * (f.S * head * HeadShare / HumanHead) / boneScale;
        }

        // The raven's head length, neck to the end of the beak, per model.
        private static float HeadLength(GameObject raven, Transform root)
        {
            SkinnedMeshRenderer smr = raven.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Cached by skinned mesh name so models sharing a mesh share one measurement; without
            // a mesh, the model's name is the key.
            string key = smr != null && smr.sharedMesh != null ? smr.sharedMesh.name : raven.name;
            float length;
            if (Units.TryGetValue(key, out length)) return length;
            Transform neck = FindBone(raven, "Neck");
            Transform beak = FindBone(raven, "Jaw1_end");
            // Missing bones give 0.3, which is not cached.
            if (neck == null || beak == null) return 0.3f;
            // Any bone from the beak up to (but not including) the root whose local scale differs
            // from 1 by more than 0.02 on an axis makes a direct measurement unusable, so
            // KnownHead is returned uncached.
            for (Transform t = beak; t != null && t != root; t = t.parent)
            {
                Vector3 s = t.localScale;
                if (Mathf.Abs(s.x - 1f) > 0.02f || Mathf.Abs(s.y - 1f) > 0.02f || Mathf.Abs(s.z - 1f) > 0.02f)
                    return KnownHead;
            }
            // The straight distance from Neck to Jaw1_end in the root frame, as they stand now.
            length = Vector3.Distance(root.InverseTransformPoint(neck.position),
                                      root.InverseTransformPoint(beak.position));
            if (length < 0.001f) return KnownHead;
            Units[key] = length;
            // A new measurement bumps Version so already dressed models are redressed with it.
            Version++;
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven head length for outfits (" + key + "): " + F(length));
            return length;
        }

        // The bone's turn in the rest pose, in the raven's own frame.
        private static Quaternion RestInRoot(GameObject raven, Transform bone)
        {
            try
            {
                // The first skinned renderer that lists the bone and has a bindpose for it
                // decides. The inverse bindpose gives the bone's rest rotation in mesh space,
                // which is then turned into the root frame.
                foreach (SkinnedMeshRenderer smr in raven.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.sharedMesh == null || smr.bones == null) continue;
                    int i = Array.IndexOf(smr.bones, bone);
                    if (i < 0) continue;
                    Matrix4x4[] poses = smr.sharedMesh.bindposes;
                    if (poses == null || i >= poses.Length) continue;
                    Quaternion inMesh = poses[i].inverse.rotation;
                    Quaternion meshInRoot = Quaternion.Inverse(raven.transform.rotation) * smr.transform.rotation;
                    return meshInRoot * inMesh;
                }
            }
            catch (Exception) { }
            // When no renderer skins the bone, or an exception occurs, the bone's current pose is
            // used instead of its rest pose.
            return Quaternion.Inverse(raven.transform.rotation) * bone.rotation;
        }

        // The bone's place in the rest pose, in the raven's own frame.
        private static Vector3 RestPosInRoot(GameObject raven, Transform bone)
        {
            try
            {
                foreach (SkinnedMeshRenderer smr in raven.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.sharedMesh == null || smr.bones == null) continue;
                    int i = Array.IndexOf(smr.bones, bone);
                    if (i < 0) continue;
                    Matrix4x4[] poses = smr.sharedMesh.bindposes;
                    if (poses == null || i >= poses.Length) continue;
                    // The inverse bindpose maps the bone's origin into mesh space; the two
                    // matrices then carry it into the root frame.
                    Vector3 inMesh = poses[i].inverse.MultiplyPoint3x4(Vector3.zero);
                    return (raven.transform.worldToLocalMatrix * smr.transform.localToWorldMatrix)
                        .MultiplyPoint3x4(inMesh);
                }
            }
            catch (Exception) { }
            // The fallback is the bone's current, possibly animated, position.
            return raven.transform.InverseTransformPoint(bone.position);
        }

        private static string FitFile
        {
            get
            {
                // The file is "outfits.txt" in a RavenWatch folder under BepInEx's config path.
                return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "outfits.txt");
            }
        }

        internal static string RavenKey(Entry e, bool munin)
        {
            // For example, "HelmetIron" for Munin becomes "HelmetIron@m".
            return e.Prefab + (munin ? "@m" : "@h");
        }

        private static Dictionary<string, Fit> Fits()
        {
            // Read once. A read error is logged and leaves whatever lines were parsed before it,
            // and the file is not read again until StudioFits clears the cache.
            if (_fits != null) return _fits;
            _fits = new Dictionary<string, Fit>();
            try
            {
                if (File.Exists(FitFile))
                    foreach (string line in File.ReadAllLines(FitFile))
                    {
                        string r = line.Trim();
                        if (r.Length == 0 || r.StartsWith("#")) continue;
                        int cut = r.IndexOf('=');
                        // Lines without '=', or starting with it, are skipped.
                        if (cut <= 0) continue;
                        string[] n = r.Substring(cut + 1).Split(new[] { ' ', '\t' },
                                                                StringSplitOptions.RemoveEmptyEntries);
                        float[] v = new float[10];
                        int got = 0;
                        // Parsing stops at the first token that is not a number, using invariant
                        // culture so '.' is the decimal mark.
                        for (; got < n.Length && got < 10; got++)
                            if (!float.TryParse(n[got], System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture,
                                                out v[got])) break;
                        // Fewer than seven numbers skips the line. With eight or nine numbers the
                        // extras are ignored and the per-axis sizes stay 1.
                        if (got < 7) continue;
                        Fit f = new Fit { S = v[0], X = v[1], Y = v[2], Z = v[3],
                                          RX = v[4], RY = v[5], RZ = v[6] };
                        if (got >= 10) { f.SX = v[7]; f.SY = v[8]; f.SZ = v[9]; }
                        // "ok" (in any case) counts only right after the last parsed number:
                        // "HelmetIron = 1.21 0 0.4 0.1 -30 0 0 ok" parses seven numbers, then sees
                        // "ok" and approves.
                        f.Ok = n.Length > got && n[got].ToLowerInvariant() == "ok";
                        // A later line with the same name replaces an earlier one.
                        _fits[r.Substring(0, cut).Trim()] = f;
                    }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Could not read outfits.txt: " + ex.Message);
            }
            return _fits;
        }

        // The file's own line first; then the built-in table.
        internal static Fit FitFor(Entry e)
        {
            Fit f;
            // Each returned Fit is shared, not copied. Workshop pieces without a line get
            // GearDefault and never reach the "head"/"neck" lines. Any non-head game piece uses
            // "neck".
            if (Fits().TryGetValue(e.Prefab, out f)) return f;
            if (Builtin.TryGetValue(e.Prefab, out f)) return f;
            if (e.Gear != null) return GearDefault;
            string general = e.Slot == Head ? "head" : "neck";
            return Fits().TryGetValue(general, out f) ? f : Builtin[general];
        }

        // One placement for one of the ravens: its own line when it has one,
        // then the shared one.
        internal static Fit FitFor(Entry e, bool munin)
        {
            Fit f;
            string mine = RavenKey(e, munin);
            // Looks up name@h or name@m in the file, then in Builtin, then falls back to the
            // shared lookup.
            if (Fits().TryGetValue(mine, out f)) return f;
            if (Builtin.TryGetValue(mine, out f)) return f;
            return FitFor(e);
        }

        // Whether this raven has a line of his own (name@h / name@m).
        internal static bool Separate(Entry e, bool munin)
        {
            string mine = RavenKey(e, munin);
            return Fits().ContainsKey(mine) || Builtin.ContainsKey(mine);
        }

        private static string EditKey(Entry e, bool munin)
        {
            // Edits go to the raven's own line only when it already exists; otherwise they go to
            // the shared prefab line.
            return Separate(e, munin) ? RavenKey(e, munin) : e.Prefab;
        }

        // Built into the mod.
        internal static bool Released(Entry e)
        {
            return Builtin.ContainsKey(e.Prefab);
        }

        // Whether the shown fit is an approved one.
        internal static bool Ready(Entry e)
        {
            Fit f;
            // A file line decides by its "ok". Without one, a built-in prefab counts as ready,
            // even when its line in Builtin is not what is shown.
            return Fits().TryGetValue(e.Prefab, out f) ? f.Ok : Released(e);
        }

        // For one of the ravens, which may have his own fit over the shared one.
        internal static bool Ready(Entry e, bool munin)
        {
            // With its own line only in Builtin, a raven counts as ready; with its own line in the
            // file, the "ok" decides.
            if (!Separate(e, munin)) return Ready(e);
            Fit f;
            return !Fits().TryGetValue(RavenKey(e, munin), out f) || f.Ok;
        }

        internal static void Approve(Entry e)
        {
            // Without a raven given, this acts as Hugin: it approves Hugin's own line when he has
            // one, otherwise the shared one.
            Approve(e, false);
        }

        internal static void Approve(Entry e, bool munin)
        {
            if (e == null) return;
            // Copies whatever is shown now, which may come from Builtin or the general
            // "head"/"neck" line, so approving a piece that used the fallback writes a line of its
            // own.
            Fit f = FitFor(e, munin).Copy();
            f.Ok = true;
            Fits()[EditKey(e, munin)] = f;
            Save();
        }

        internal static string Status(Entry e)
        {
            return Status(e, false);
        }

        internal static string Status(Entry e, bool munin)
        {
            Fit f;
            string who = Separate(e, munin)
                ? Lang.F(", лише для {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна")) : "";
            // Checked in order: a file line (approved or still being tuned), a built-in line, a
            // Workshop piece with no line, then the shared head or neck line.
            if (Fits().TryGetValue(EditKey(e, munin), out f))
                return (f.Ok ? Lang.T("готова, чекає в мод") : Lang.T("підганяється, ще не «Готово»")) + who;
            if (Builtin.ContainsKey(EditKey(e, munin)))
                return Lang.F("готова, вже в моді{0}", who);
            if (e.Gear != null)
                return Lang.T("як зроблено в Майстерні");
            return Lang.F("спільна для всіх {0}", e.Slot == Head ? Lang.T("шапок") : Lang.T("намист"));
        }

        // A nudge: the changed fit is written and stops counting as approved.
        internal static void Nudge(Entry e, Action<Fit> change)
        {
            Nudge(e, change, false);
        }

        internal static void Nudge(Entry e, Action<Fit> change, bool munin)
        {
            if (e == null) return;
            // The change is made on a copy, so cached and built-in Fits stay untouched. The result
            // is unapproved and written to the edit key.
            Fit f = FitFor(e, munin).Copy();
            change(f);
            f.Ok = false;
            Fits()[EditKey(e, munin)] = f;
            Save();
            // Without this bump, Dress would see an unchanged code and Version and keep the old
            // placement.
            Version++;   // redress with the new numbers
        }

        // "Back": the file's line goes, and the built-in fit is used again.
        internal static void ResetFit(Entry e)
        {
            ResetFit(e, false);
        }

        internal static void ResetFit(Entry e, bool munin)
        {
            // Only a file line is removed; with none, nothing is saved. FitFor then falls back to
            // the built-in or general line.
            if (e == null || !Fits().Remove(EditKey(e, munin))) return;
            Save();
            Version++;
        }

        // One raven's own copy of what is being tuned, to change apart from
        // the other; turned off, the numbers go back to the one shared line.
        internal static void SetSeparate(Entry e, bool munin, bool own)
        {
            // Nothing happens when the raven already is in the requested state.
            if (e == null || own == Separate(e, munin)) return;
            string mine = RavenKey(e, munin);
            if (own)
            {
                // The own copy starts from the shared fit, not from any per-raven line, and is
                // unapproved.
                Fit f = FitFor(e).Copy();
                f.Ok = false;
                Fits()[mine] = f;
            }
            else Fits().Remove(mine);
            Save();
            Version++;
        }

        // This raven's numbers onto the other raven's own line.
        internal static void CopyToOther(Entry e, bool munin)
        {
            if (e == null) return;
            Fit f = FitFor(e, munin).Copy();
            f.Ok = false;
            // This gives the other raven a line of its own, so Separate becomes true for him.
            Fits()[RavenKey(e, !munin)] = f;
            Save();
            Version++;
        }

        private static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# How the ravens' outfits sit: name = size x y z rx ry rz [sx sy sz]");
                sb.AppendLine("# A head piece: size 1 = a raven's head; x right, y up, z towards the beak, in the raven's head lengths; turns in degrees.");
                sb.AppendLine("# A thing from the Workshop (gear_…): size × its own, x y z in metres, turns in degrees, in the Workshop's frame; sx sy sz its size along each axis.");
                sb.AppendLine("# name@h / name@m: for Hugin / Munin only. 'head' and 'neck' are for every piece without its own line. Tuned in the book (tab Вбрання); 'ok' at the end = approved with Готово.");
                // The whole file is rewritten from _fits in dictionary order under the fixed
                // header, so other comments in the file are not kept.
                foreach (KeyValuePair<string, Fit> line in Fits())
                {
                    Fit f = line.Value;
                    // The per-axis sizes are written only when one of them differs from 1 by more
                    // than 0.0001, matching the seven- or ten-number forms that Fits() reads.
                    bool sides = Mathf.Abs(f.SX - 1f) > 0.0001f || Mathf.Abs(f.SY - 1f) > 0.0001f
                              || Mathf.Abs(f.SZ - 1f) > 0.0001f;
                    sb.AppendLine(line.Key + " = " + F(f.S) + " " + F(f.X) + " " + F(f.Y) + " " + F(f.Z)
                        + " " + F(f.RX) + " " + F(f.RY) + " " + F(f.RZ)
                        + (sides ? " " + F(f.SX) + " " + F(f.SY) + " " + F(f.SZ) : "")
                        + (f.Ok ? " ok" : ""));
                }
                // The folder is created if missing. A write error is logged, and _fits keeps the
                // change in memory.
                Directory.CreateDirectory(Path.GetDirectoryName(FitFile));
                File.WriteAllText(FitFile, sb.ToString());
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Could not write outfits.txt: " + ex.Message);
            }
        }

        internal static string F(float v)
        {
            // Up to three decimals, trailing zeros dropped, invariant culture: 1.2100 gives
            // "1.21", -30 gives "-30", 0.0004 gives "0".
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Describe(Fit f)
        {
            // Shows the seven main numbers only; the per-axis sizes are left out.
            return Lang.F("розмір {0} · вбік {1} · вгору {2} · вперед {3} · нахил {4}° · поворот {5}° · крен {6}°",
                F(f.S), F(f.X), F(f.Y), F(f.Z), F(f.RX), F(f.RY), F(f.RZ));
        }

        // What was last read from one player's ZDO for one raven.
        private sealed class Heard
        {
            /// <summary>
            /// Set stays false until the first decode. From is the catalog list the code was built
            /// against, so a rebuilt catalog forces a new decode.
            /// </summary>
            internal bool Set;
            internal List<Entry> From;
            internal readonly byte[] Raw = new byte[16];
            internal string Code = "";
        }

        // Marks a piece put on a raven's model.
        internal class Piece : MonoBehaviour
        {
        }

        // What a raven's model was last dressed in.
        private class State : MonoBehaviour
        {
            /// <summary>
            /// Matches Outfits.Version at the last dress; a later bump makes the next Dress rebuild
            /// even when the code is the same.
            /// </summary>
            public int Version;
            public string Code = "";
        }
    }
}
