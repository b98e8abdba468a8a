using System;
using UnityEngine;

namespace WeldaVex;

// Generated settlers: each gets a random sex, age, colouring, hair, beard and
// clothes, and a name not yet in use; all of it is stored in the settler's ZDO.
internal static class NpcSettlers
{
    // ZDO keys for the generated name and the packed look.
    internal static readonly int KName = "RavenWatch_npcName".GetStableHashCode();
    internal static readonly int KLook = "RavenWatch_npcLook".GetStableHashCode();

    private static readonly string[] Men = Lang.Keys("Ейнар", "Гуннар", "Б'єрн", "Ульф", "Сігурд", "Торстейн",
        "Гаральд", "Рагнар", "Лейф", "Свен", "Кнуд", "Арне", "Торкель", "Інгвар", "Гальвдан", "Асгейр",
        "Бруні", "Даг", "Ейвінд", "Гейр", "Грім", "Гудмунд", "Гаук", "Івар", "Кетіль", "Колль", "Одд", "Орм",
        "Рольф", "Снорре", "Стейн", "Торбйорн", "Трюгве", "Вальгард", "Агні", "Фроді", "Гаскульд", "Отар",
        "Скегі", "Вермунд");

    private static readonly string[] Women = Lang.Keys("Астрід", "Сігрун", "Інгрід", "Тове", "Гельга", "Рагнгільд",
        "Фрейдіс", "Сольвейг", "Тюра", "Ауд", "Бера", "Брюнгільд", "Дагні", "Ейдіс", "Ерна", "Грета", "Інга",
        "Йорунн", "Лів", "Оса", "Рунвейг", "Сігне", "Свангільд", "Торгільд", "Торунн", "Ульфгільд", "Вальдіс",
        "Відіс", "Аслауг", "Боргільд", "Герд", "Гердіс", "Альфгільд", "Гудню", "Сіґні", "Тордіс", "Унн",
        "Ейр", "Фріда", "Гальдора");

    private static readonly Vector3[] Skins =
    {
        new Vector3(0.98f, 0.85f, 0.74f), new Vector3(0.92f, 0.78f, 0.66f), new Vector3(0.85f, 0.72f, 0.60f),
        new Vector3(0.76f, 0.61f, 0.49f), new Vector3(0.62f, 0.47f, 0.36f), new Vector3(0.47f, 0.34f, 0.26f)
    };
    private static readonly Vector3[] Hairs =
    {
        new Vector3(0.85f, 0.72f, 0.45f), new Vector3(0.72f, 0.58f, 0.36f), new Vector3(0.60f, 0.45f, 0.28f),
        new Vector3(0.45f, 0.34f, 0.22f), new Vector3(0.20f, 0.15f, 0.10f), new Vector3(0.08f, 0.07f, 0.06f),
        new Vector3(0.62f, 0.28f, 0.12f), new Vector3(0.50f, 0.22f, 0.12f)
    };
    private static readonly Vector3[] Greys = { new Vector3(0.75f, 0.75f, 0.72f), new Vector3(0.90f, 0.90f, 0.88f), new Vector3(0.60f, 0.58f, 0.55f) };

    // A settler's rolled appearance; Gear holds item prefab names.
    internal sealed class Look
    {
        public int Model;
        public int Age;
        public Vector3 Skin, HairColor;
        public string Hair = "", Beard = "";
        public readonly System.Collections.Generic.List<string> Gear = new System.Collections.Generic.List<string>();
    }

    // Rolls a look and a name for an owned settler that has none yet.
    internal static void Make(NpcActor a)
    {
        ZDO z = a != null ? a.Zdo : null;
        // Only the owner rolls, and only once: a stored look is never replaced, so every peer
        // reads the same settler.
        if (z == null || !a.Owned || z.GetString(KLook, "").Length > 0) return;
        // Seeded from the settler's seed and the clock, so a fresh settler differs each time.
        System.Random rnd = new System.Random((int)NpcKit.Seed(z) ^ Environment.TickCount);
        Look l = new Look();
        l.Model = rnd.NextDouble() < 0.5 ? 0 : 1;
        // Mostly grown: 30% young, 52% adult, 18% old.
        double rAge = rnd.NextDouble();
        // Age classes: 0 young, 1 adult, 2 old.
        l.Age = rAge < 0.30 ? 0 : rAge < 0.82 ? 1 : 2;
        string[] names = l.Model == 0 ? Men : Women;
        string name = Name(names, rnd);
        l.Skin = Skins[rnd.Next(Skins.Length)];
        // Old settlers turn grey four times in five.
        l.HairColor = l.Age == 2 && rnd.NextDouble() < 0.8
            ? Greys[rnd.Next(Greys.Length)] : Hairs[rnd.Next(Hairs.Length)];
        // Hair and beard styles the game has; men get beards, young ones less often.
        var hair = Existing("Hair", 1, 40);
        var beard = Existing("Beard", 1, 40);
        // Only old men can be bald, 30% of them.
        bool bald = l.Model == 0 && l.Age == 2 && rnd.NextDouble() < 0.3;
        if (!bald && hair.Count > 0) l.Hair = hair[rnd.Next(hair.Count)];
        if (l.Model == 0 && beard.Count > 0)
        {
            double chance = l.Age == 0 ? 0.45 : 0.9;
            if (rnd.NextDouble() < chance) l.Beard = beard[rnd.Next(beard.Count)];
        }
        // The clothes: a tunic or, mostly for women, a dress; sometimes rags,
        // a cape or a hat.
        var tunic = Existing("ArmorTunic", 1, 10);
        var dress = Existing("ArmorDress", 1, 10);
        var helmet = Existing("HelmetHat", 1, 10);
        var capes = Some("CapeDeerHide", "CapeLinen");
        double dice = rnd.NextDouble();
        // Rags are the fallback when neither tunics nor dresses exist in this game data.
        if (dice < 0.12 || (tunic.Count == 0 && dress.Count == 0))
        {
            // rags, by the roll or for want of tunics and dresses
            l.Gear.AddRange(Some("ArmorRagsChest", "ArmorRagsLegs"));
        }
        else
        {
            // Women take a dress 80% of the time when any exist; otherwise a tunic, or a dress
            // when no tunic exists.
            var top = l.Model == 1 && dress.Count > 0 && rnd.NextDouble() < 0.8 ? dress : (tunic.Count > 0 ? tunic : dress);
            l.Gear.Add(top[rnd.Next(top.Count)]);
            // Reference comparison tells which list was picked, so only tunic wearers may get rag
            // leggings.
            if (ReferenceEquals(top, tunic) && rnd.NextDouble() < 0.4) l.Gear.AddRange(Some("ArmorRagsLegs"));
        }
        if (capes.Count > 0 && rnd.NextDouble() < 0.35) l.Gear.Add(capes[rnd.Next(capes.Count)]);
        if (helmet.Count > 0 && rnd.NextDouble() < 0.20) l.Gear.Add(helmet[rnd.Next(helmet.Count)]);

        z.Set(KName, name);
        z.Set(KLook, Write(l));
        // Clears the parsed cache so the new look is read on next use.
        a.LookKept = null;
        Npcs.Log("a settler made: " + name + " (" + (l.Model == 0 ? "man" : "woman") + ", " + AgeWord(l.Age) + "): " + string.Join(" ", l.Gear.ToArray()));
    }

    // A name not used by another settler or by any word of a template's name;
    // any name from the list when all are taken.
    private static string Name(string[] names, System.Random rnd)
    {
        var used = new System.Collections.Generic.HashSet<string>();
        // Names taken by other settlers are skipped, as is each word of a fixed template's name,
        // so a settler never shares a name part with a named NPC.
        foreach (ZDO zdo in NpcCensus.Of("RavenWatch_npc_human")) { string n = zdo.GetString(KName, ""); if (n.Length > 0) used.Add(n); }
        foreach (NpcDef def in NpcDefs.All()) if (!def.Generated) foreach (string w in def.Name.Split(' ')) used.Add(w);
        var free = new System.Collections.Generic.List<string>();
        foreach (string n in names) if (!used.Contains(n)) free.Add(n);
        // When every name is taken, a duplicate is allowed rather than no name.
        return free.Count > 0 ? free[rnd.Next(free.Count)] : names[rnd.Next(names.Length)];
    }

    // Pieces named in order, the ones that exist kept, the rest dropped.
    private static System.Collections.Generic.List<string> Existing(string start, int from, int to)
    {
        var r = new System.Collections.Generic.List<string>();
        // Before item data is loaded every list is empty, which Make treats as no hair, beard or
        // clothes, with rags the fallback.
        if (ObjectDB.instance == null) return r;
        // Probes Start1 to StartN and keeps only the items that exist, so gaps in the numbering
        // are allowed. For example, HelmetHat1..HelmetHat10 may yield two hits.
        for (int i = from; i <= to; i++) if (ObjectDB.instance.GetItemPrefab(start + i) != null) r.Add(start + i);
        return r;
    }

    private static System.Collections.Generic.List<string> Some(params string[] names)
    {
        var r = new System.Collections.Generic.List<string>();
        if (ObjectDB.instance != null)
            foreach (string n in names) if (ObjectDB.instance.GetItemPrefab(n) != null) r.Add(n);
        return r;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private static string V(Vector3 v) =>
        v.x.ToString("0.###", Inv) + "," + v.y.ToString("0.###", Inv) + "," + v.z.ToString("0.###", Inv);

    // Packs the look into one string for the ZDO.
    private static string Write(Look l)
    {
        var s = new System.Text.StringBuilder();
        s.Append("m=").Append(l.Model).Append(";a=").Append(l.Age)
            .Append(";s=").Append(V(l.Skin)).Append(";c=").Append(V(l.HairColor));
        // Hair, beard and gear names must contain neither ';' nor '='-led breaks; gear is
        // comma-joined, so names must not contain commas.
        s.Append(";h=").Append(l.Hair).Append(";b=").Append(l.Beard).Append(";g=").Append(string.Join(",", l.Gear.ToArray()));
        return s.ToString();
    }

    internal static Look Of(NpcActor a)
    {
        if (a == null || a.Def == null || !a.Def.Generated) return null;
        ZDO z = a.Zdo;
        string s = z != null ? z.GetString(KLook, "") : "";
        if (s.Length == 0) return null;
        // Parsed once and cached against the raw string, and re-parsed only when the stored text
        // changes.
        if (a.LookKept != null && a.LookRaw == s) return a.LookKept;
        Look l = new Look();
        foreach (string p in s.Split(';'))
        {
            int i = p.IndexOf('=');
            // A segment with no key before '=' is skipped; unknown keys are ignored.
            if (i <= 0) continue;
            string k = p.Substring(0, i), v = p.Substring(i + 1);
            switch (k)
            {
                case "m": l.Model = Errands.I(v, 0); break;
                case "a": l.Age = Errands.I(v, 1); break;
                case "s": l.Skin = Vec(v); break;
                case "c": l.HairColor = Vec(v); break;
                case "h": l.Hair = v; break;
                case "b": l.Beard = v; break;
                case "g": foreach (string g in v.Split(',')) if (g.Length > 0) l.Gear.Add(g); break;
            }
        }
        a.LookKept = l; a.LookRaw = s;
        return l;
    }

    private static Vector3 Vec(string v)
    {
        string[] p = v.Split(',');
        float x, y, z;
        return p.Length >= 3 && float.TryParse(p[0], System.Globalization.NumberStyles.Float, Inv, out x)
            && float.TryParse(p[1], System.Globalization.NumberStyles.Float, Inv, out y)
            && float.TryParse(p[2], System.Globalization.NumberStyles.Float, Inv, out z)
            ? new Vector3(x, y, z) : new Vector3(0.85f, 0.72f, 0.60f);
    }

    internal static string NameOf(NpcActor a)
    {
        ZDO z = a != null ? a.Zdo : null;
        return z != null ? z.GetString(KName, "") : "";
    }

    // Walk speed and stoop for young and old settlers, varied by the seed;
    // adults get none.
    internal static string Ways(NpcActor a)
    {
        Look l = Of(a);
        // Adults and non-generated NPCs get no gait changes.
        if (l == null || l.Age == 1) return "";
        ZDO z = a.Zdo;
        // The multiply wraps in uint, spreading the seed; p ends in [0, 0.999]. At p = 0.5 an old
        // settler walks at 0.82 and stoops at 0.6.
        float p = z != null ? (float)(NpcKit.Seed(z) * 2654435761u % 1000u) / 1000f : 0.5f;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (l.Age == 0)
            return "walk=" + (1.05f + p * 0.10f).ToString("0.###", inv) + " stoop=" + (p * 0.08f).ToString("0.###", inv);
        return "walk=" + (0.76f + p * 0.12f).ToString("0.###", inv) + " stoop=" + (0.45f + (1f - p) * 0.30f).ToString("0.###", inv);
    }

    // A number of winters within the range for the age class, fixed by the seed.
    internal static int Winters(NpcActor a, int age)
    {
        // Ranges: young 18–30, adult 30–50, old 55–75, all inclusive.
        int lo = age == 2 ? 55 : age == 0 ? 18 : 30, hi = age == 2 ? 75 : age == 0 ? 30 : 50;
        uint s = (NpcKit.Seed(a.Zdo) ^ 0x5bd1e995u) * 2654435761u;
        // The top bits of the mixed seed pick the offset; the same seed always gives the same age.
        // Old has 21 possible values.
        return lo + (int)((s >> 16) % (uint)(hi - lo + 1));
    }

    internal static string AgeWord(int age) => age == 2 ? Lang.T("старий|стара") : age == 0 ? Lang.T("молодий|молода") : Lang.T("дорослий|доросла");

}
