/*
 * Check snapshots each live NPC's defining parts and compares them with the snapshot saved for the
 * current world in a tab-separated text file under the config folder. It reports counts of
 * unchanged, changed, new and id-less NPCs, with a line per change. The file is then rewritten
 * with the old records merged with the fresh ones. Template problems from NpcDefs are appended to
 * the report, which is also logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// "Хто є хто": records each NPC's defining parts per world, keyed by its
// stable id, and reports who is the same, who changed (with the old and new
// value) and who is new since the last run. Template problems are appended.
internal static class NpcSelf
{
    /// <summary>
    /// Labels for the fields Parts returns, matched by index so that Names[k] names rec[k]. Both
    /// must keep the same order and count.
    /// </summary>
    private static readonly string[] Names = { "шаблон", "зерно", "ім'я", "вигляд", "вдача", "зміни сюжету", "хода", "передісторія" };

    private static string FileOf(string world) =>
        Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "npc_self_" + world + ".txt");

    internal static string Check()
    {
        string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
        if (world.Length == 0) return "Нема світу.";                                    // no world
        // Characters not allowed in file names become '_', so the world name can form part of the
        // path.
        foreach (char ch in Path.GetInvalidFileNameChars()) world = world.Replace(ch, '_');

        // Keyed by the NPC's stable id.
        string file = FileOf(world);
        var saved = new Dictionary<string, string[]>();
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file))
            {
                string[] part = line.Split('\t');
                // Field 0 is the stable id and the rest are the parts. Lines with fewer than two
                // fields are ignored, and a repeated id keeps its last line.
                if (part.Length >= 2) saved[part[0]] = part;
            }

        var now = new StringBuilder();
        var fresh = new Dictionary<string, string>();
        // Starting from the saved records keeps NPCs that are not live now in the file.
        foreach (KeyValuePair<string, string[]> line in saved) fresh[line.Key] = string.Join("\t", line.Value);

        int same = 0, changed = 0, added = 0, lacking = 0;
        foreach (NpcActor actor in NpcActor.Live)
        {
            ZDO z = actor != null ? actor.Zdo : null;
            if (z == null || actor.Def == null) continue;
            long number = z.GetLong(NpcKit.KSid, 0L);   // the stable id
            // An NPC without a stable id is counted and reported but neither compared nor saved.
            if (number == 0) { lacking++; now.Append("\n  " + actor.Name + ": НЕМА постійного номера" + (actor.Owned ? "" : " (веде інша гра: її господар дасть)")); continue; }
            string[] rec = Parts(actor);
            string key = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            fresh[key] = key + "\t" + string.Join("\t", rec);
            string[] was;
            if (!saved.TryGetValue(key, out was)) { added++; continue; }
            var diff = new List<string>();
            for (int k = 0; k < rec.Length; k++)
            {
                // was is one ahead of rec because was[0] is the id. A field missing from an older,
                // shorter record compares as empty.
                string before = k + 1 < was.Length ? was[k + 1] : "";
                if (before != rec[k]) diff.Add(Names[k] + ": «" + before + "» → «" + rec[k] + "»");
            }
            if (diff.Count == 0) { same++; continue; }
            changed++;
            now.Append("\n  " + actor.Name + " ЗМІНИВСЯ — " + string.Join("; ", diff.ToArray()));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, string.Join("\n", new List<string>(fresh.Values).ToArray()) + "\n");
        // An empty saved set means this is the first record, so nothing could be compared yet.
        string report = "Хто є хто (" + world + "): той самий " + same + ", змінився " + changed + ", новий у записі " + added
            + (lacking > 0 ? ", без номера " + lacking : "")
            + (saved.Count == 0 ? " — перший запис: запусти ще раз після перезапуску світу." : ".") + now;
        NpcDefs.All();
        report += NpcDefs.Problems.Count == 0
            ? "\nШаблони: без помилок (" + NpcDefs.All().Count + ")."
            : "\nШаблони, помилки (" + NpcDefs.Problems.Count + "):\n  " + string.Join("\n  ", NpcDefs.Problems.ToArray());
        Npcs.Log("[npc self]\n" + report);
        return report;
    }

    // Parts: template, seed, name, look, nature, traits, gait, backstory.
    private static string[] Parts(NpcActor a)
    {
        NpcPersona p = NpcPersona.Of(a);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var tail = new StringBuilder();
        if (p.Nature != null) tail.Append("nature=" + p.Nature.Id + " ");
        foreach (string n in NpcLevers.TraitNames) tail.Append(n + "=" + p.Get(n).ToString("0.###", inv) + " ");
        // Only a stable hash of the backstory is recorded, so a change to its text shows up as a
        // changed number.
        string story = NpcBackstory.Has(a) ? NpcBackstory.Text(a, true) : "";
        return new[]
        {
            a.Id,
            NpcKit.Seed(a.Zdo).ToString(inv),
            a.Key,
            a.Zdo.GetString(NpcSettlers.KLook, ""),   // a settler's clothes and age
            tail.ToString().Trim(),
            NpcLevers.Traits(a),
            NpcGait.Of(a).Kind.ToString(),
            story.Length > 0 ? story.GetStableHashCode().ToString(inv) : ""   // the backstory as a hash
        };
    }
}
