/*
 * Helpers for the studio that films the hero: they spot body acts, aim cameras around the hero's
 * joints, lay frames onto grid sheets and write them as PNG and text files into Out, pruning older
 * files. PlaceHero reads joint positions through HeroBone, which caches bone lookups per animator,
 * and aims each camera of a Rig by its view name. HeroSheets makes the sheets that HeroSave writes
 * and HeroFree destroys along with the rig. The remaining commands dress the hero, push it upward,
 * trigger raven gifts, poses and fates, and find actors, each answering with a short reply string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex;

// The actor studio: makes the mod's screens and bodies into ordinary files.
internal static partial class Studio
{
    /// <summary>
    /// Reports whether the named act ("jump", "dodge", "swim" or "any") has happened, first from
    /// SitEvents entries newer than seen and then from a live check of the body. seen advances to
    /// the newest id read, so each event counts once across calls, and every new event is consumed
    /// even when none matches.
    /// </summary>
    private static bool Happened(Player p, string what, ref int seen)
    {
        // A new event of this kind fires once even if the body did the act between two frames.
        bool any = false;
        foreach (var e in SitEvents.Recent)
            if (e.Id > seen)
            {
                seen = e.Id;
                // Kinds outside EventWords' range never match a named act, though they still count
                // for "any".
                int i = (int)e.Kind;
                if ((what == "any" || (i >= 0 && i < EventWords.Length && EventWords[i] == what)))
                    any = true;
            }
        if (any) return true;
        // Rising faster than 2.5 upward while off the ground counts as a jump even when no event
        // was logged.
        if (what == "jump" || what == "any")
            if (!p.IsOnGround() && p.GetVelocity().y > 2.5f) return true;
        if (what == "dodge" || what == "any")
            if (p.InDodge()) return true;
        // Swimming is checked only when asked for by name; "any" does not include it.
        if (what == "swim") return p.IsSwimming();
        return false;
    }

    /// <summary>
    /// Downscales to maxW wide, keeping the aspect ratio, by a GPU blit into a temporary render
    /// target that is read back as RGB24. Example: 1024×768 with maxW 512 gives 512×384. A texture
    /// already narrow enough comes back as the same object, not a copy.
    /// </summary>
    private static Texture2D Shrink(Texture2D t, int maxW)
    {
        if (t.width <= maxW) return t;
        int w = maxW, h = Mathf.RoundToInt(t.height * (maxW / (float)t.width));
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        // The active render target is saved and restored around ReadPixels, which reads from
        // whatever target is active.
        RenderTexture old = RenderTexture.active;
        Graphics.Blit(t, rt); RenderTexture.active = rt;
        Texture2D outTex = new Texture2D(w, h, TextureFormat.RGB24, false);
        outTex.ReadPixels(new Rect(0, 0, w, h), 0, 0); outTex.Apply(false);
        RenderTexture.active = old; RenderTexture.ReleaseTemporary(rt);
        return outTex;
    }
    /// <summary>
    /// Copies from's lower-left corner into to at x,y, clipped to to's edges; a 256-wide tile at x
    /// 100 on a 300-wide sheet copies only 200 columns. Nothing is applied here; Save applies
    /// before encoding.
    /// </summary>
    private static void Blit(Texture2D from, Texture2D to, int x, int y)
    {
        int w = Mathf.Min(from.width, to.width - x), h = Mathf.Min(from.height, to.height - y);
        if (w <= 0 || h <= 0) return;
        to.SetPixels(x, y, w, h, from.GetPixels(0, 0, w, h));
    }
    private static void Fill(Texture2D t, Color32 c)
    {
        Color32[] p = new Color32[t.width * t.height];
        for (int i = 0; i < p.Length; i++) p[i] = c;
        t.SetPixels32(p);
    }
    /// <summary>
    /// Apply uploads pending SetPixels changes before encoding, and Clean keeps view names from
    /// making an invalid file name.
    /// </summary>
    private static void Save(string name, Texture2D t)
    {
        t.Apply(false);
        File.WriteAllBytes(Path.Combine(Out, Clean(name) + ".png"), t.EncodeToPNG());
    }

    // Only the newest KeepFiles files are kept and the older go; log.txt is never pruned.
    private static void Prune()
    {
        try
        {
            var files = new List<FileInfo>();
            foreach (var f in new DirectoryInfo(Out).GetFiles())
                if (f.Name != "log.txt") files.Add(f);
            // With three more files than KeepFiles, the oldest-first sort by write time lets the
            // loop delete exactly those three oldest.
            if (files.Count <= KeepFiles) return;
            files.Sort((x, y) => x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc));
            for (int i = 0; i < files.Count - KeepFiles; i++) files[i].Delete();
        }
        catch { /* pruning is a neatness, not a requirement */ }
    }

    /// <summary>
    /// Overwrites any earlier note of that name; failures are dropped silently, unlike NoteMore,
    /// which logs a warning.
    /// </summary>
    private static void Note(string name, string text)
    {
        // The text kept with the pictures.
        try { File.WriteAllText(Path.Combine(Out, Clean(name) + ".txt"), text + "\n", new UTF8Encoding(false)); }
        catch { }
    }
    private static void NoteMore(string name, string text)
    {
        // More lines added to a note already written.
        try { File.AppendAllText(Path.Combine(Out, Clean(name) + ".txt"), text + "\n", new UTF8Encoding(false)); }
        catch (Exception ex) { Debug.LogWarning("[RavenWatch] studio: " + name + " not written: " + ex.Message); }
    }

    /// <summary>
    /// Each character invalid in a file name becomes '_', so "a/b" becomes "a_b".
    /// </summary>
    private static string Clean(string name)
    {
        var s = new StringBuilder();
        foreach (char c in name) s.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
        return s.ToString();
    }

    // ------------------------------------------------------ the hero study -----------------------------------

    private static Animator HeroAnim(Player p)
    {
        if (p == null) return null;
        return p.GetComponentInChildren<Animator>();
    }

    /// <summary>
    /// Looks a skeleton bone up by name with a cache that belongs to one animator and is cleared
    /// when the hero's animator changes.
    /// </summary>
    private static Transform HeroBone(Player p, string name)
    {
        Animator anim = HeroAnim(p);
        if (anim == null)
        {
            return null;
        }

        if (anim != _heroBonesOf)
        {
            HeroBones.Clear();
            _heroBonesOf = anim;
        }

        Transform b;
        // A cached bone is reused only while it still lies under the animator and is active;
        // otherwise it is looked up again.
        if (HeroBones.TryGetValue(name, out b) && b != null && b.IsChildOf(anim.transform) && b.gameObject.activeInHierarchy)
        {
            return b;
        }

        b = BodyClips.SkeletonBone(p, anim.transform, name);
        // Misses are not cached, so an absent bone is searched for on every call.
        if (b != null)
        {
            HeroBones[name] = b;
        }

        return b;
    }

    /// <summary>
    /// Points every camera of the rig at the hero: full views frame the bounds of the HeroFrame
    /// joints, close views a point among the hands, upper spine and any held raven, and each
    /// camera's distance scales with that span.
    /// </summary>
    private static void PlaceHero(Rig r, Player p)
    {
        // Center the frame on the spread of the body's joints.
        Animator anim = HeroAnim(p);
        Transform root = anim != null ? anim.transform : p.transform;
        // Fallback bounds around a point one unit above the root, used only if none of the
        // HeroFrame joints are found.
        Bounds b = new Bounds(root.position + Vector3.up, Vector3.one * 0.4f);
        bool first = true;
        foreach (string name in HeroFrame)
        {
            Transform t = HeroBone(p, name);
            if (t == null) { continue; }
            if (first) { b = new Bounds(t.position, Vector3.zero); first = false; } else { b.Encapsulate(t.position); }
        }

        // Room above the head, so the top of it is not cut off.
        {
            Transform head = HeroBone(p, "Head");
            if (head != null) { b.Encapsulate(head.position + root.up * 0.3f * root.lossyScale.y); }
        }

        // Expand grows each axis of the size by 0.35, so a 1.8 tall body gives a 2.15 span and
        // full views stand 4.515 away; the span is clamped to 1–5.
        b.Expand(0.35f);
        Vector3 eye = b.center;
        float span = Mathf.Clamp(Mathf.Max(b.size.y, Mathf.Max(b.size.x, b.size.z)), 1f, 5f);
        // Far enough out that the widest pose does not cut off.
        float face = span * 2.1f;
        Vector3 flat = Vector3.ProjectOnPlane(root.forward, Vector3.up);
        // If the root faces straight up or down its flattened forward is near zero, so the
        // player's own forward is used instead.
        if (flat.sqrMagnitude < 0.0001f) { flat = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up); }
        flat.Normalize();
        // In Unity's axes up × forward is the hero's right, used by "side"; "left" takes its
        // negative.
        Vector3 sideRight = Vector3.Cross(Vector3.up, flat);

        // Close views (a 'c' before the view name) center on the hands, the upper spine and any
        // raven held on an arm.
        Vector3 middle = eye;
        {
            Vector3 handAvg = Vector3.zero;
            int handsN = 0;
            foreach (string name in new[] { "LeftHand", "RightHand", "Spine2" })
            {
                Transform t = HeroBone(p, name);
                if (t != null) { handAvg += t.position; handsN++; }
            }
            foreach (bool left in new[] { false, true })
            {
                GameObject ship = ArmPerch.Holding(p, left) ? Shoulder.ModelOf(p, left) : null;
                if (ship != null) { handAvg += ship.transform.position + Vector3.up * 0.1f; handsN++; }
            }
            // With no hand, spine or held raven found, close views fall back to the full-body
            // center.
            if (handsN > 0) { middle = handAvg / handsN; }
        }

        for (int i = 0; i < r.Cams.Count; i++)
        {
            string viewName = r.Views[i];
            // A view named just "c" is not close; "cback" frames the close point from behind with
            // span 0.85, standing 1.785 away.
            bool side = viewName.Length > 1 && viewName[0] == 'c';
            if (side) { viewName = viewName.Substring(1); }
            Vector3 z = side ? middle : eye;
            float zSpan = side ? 0.85f : span;
            float zFace = side ? zSpan * 2.1f : face;
            Vector3 pos;
            switch (viewName)
            {
                case "back":
                    pos = z - flat * zFace + Vector3.up * zSpan * 0.15f;
                    break;
                case "left":
                    pos = z - sideRight * zFace + Vector3.up * zSpan * 0.1f;
                    break;
                case "top":
                    pos = z + Vector3.up * zFace * 1.05f + flat * zSpan * 0.05f;
                    break;
                case "three":
                    pos = z + (flat + sideRight).normalized * zFace + Vector3.up * zSpan * 0.35f;
                    break;
                case "feet":
                    pos = z + flat * zFace * 0.8f - Vector3.up * zSpan * 0.3f;
                    break;
                case "side":
                    pos = z + sideRight * zFace + Vector3.up * zSpan * 0.1f;
                    break;
                // Unlisted view names look at the hero from the front.
                default:
                    pos = z + flat * zFace + Vector3.up * zSpan * 0.15f;
                    break;
            }

            r.Cams[i].farClipPlane = 80f;
            // The near plane sits about one span short of the subject: a full front view with span
            // 2.15 is about 4.53 away, giving roughly 2.4, so anything nearer the camera is
            // clipped. It never drops below 0.1, or 0.05 for close views.
            r.Cams[i].nearClipPlane = Mathf.Max(side ? 0.05f : 0.1f, Vector3.Distance(pos, z) - zSpan);
            r.Cams[i].transform.position = pos;
            // Looking straight down makes world up parallel to the view, so the top view uses the
            // hero's forward as its up.
            r.Cams[i].transform.rotation = Quaternion.LookRotation(z - pos, viewName == "top" ? flat : Vector3.up);

        }

        r.Mid = eye;
        r.Lamp.range = span * 3.5f;
    }

    /// <summary>
    /// Makes one blank dark grid per camera, up to four frames across: 6 frames give 4 columns and
    /// (6+3)/4 = 2 rows, so each sheet is Size*4 by Size*2 pixels.
    /// </summary>
    private static Texture2D[] HeroSheets(Rig r, int frames, out int cols, out int gridRows)
    {
        cols = Mathf.Min(4, frames);
        gridRows = (frames + cols - 1) / cols;
        Texture2D[] sheets = new Texture2D[r.Cams.Count];
        for (int i = 0; i < sheets.Length; i++)
        {
            sheets[i] = new Texture2D(r.Size * cols, r.Size * gridRows, TextureFormat.RGB24, false);
            Fill(sheets[i], new Color32(20, 20, 20, 255));
        }
        return sheets;
    }

    private static void HeroSave(string name, Rig r, Texture2D[] sheets)
    {
        // Each sheet is written as name_view.png, matched to its camera by index.
        for (int i = 0; i < sheets.Length; i++) Save(name + "_" + r.Views[i], sheets[i]);
    }

    private static void HeroFree(Texture2D[] sheets, Rig r)
    {
        if (sheets != null) foreach (Texture2D t in sheets) if (t != null) Object.Destroy(t);
        Drop(r);
    }

    private static void Toss(Player p)
    {
        // An upward push through Character.ForceJump (in its one- or two-argument form), or straight
        // onto the rigidbody where that method is missing.
        MethodInfo force = AccessTools.Method(typeof(Character), "ForceJump");
        if (force != null)
        {
            object[] args = force.GetParameters().Length == 2 ? new object[] { Vector3.up * 16f, false } : new object[] { Vector3.up * 16f };
            force.Invoke(p, args);
            return;
        }
        Rigidbody rb = p.GetComponent<Rigidbody>();
        // The fallback adds 16 to the upward velocity rather than setting it.
        if (rb != null) { rb.linearVelocity += Vector3.up * 16f; }
    }

    // A raven offers a fate beside the hero, on the side its model stands.
    private static string FateShowNow(string which)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { return "no player"; }
        bool munin = which.StartsWith("m");
        GameObject model = Shoulder.ModelOf(p, munin);
        // The side comes from where the raven's model stands against the hero's right; with no
        // model Hugin takes the right and Munin the left. The "m" match here is case-sensitive.
        bool right = model != null ? Vector3.Dot(model.transform.position - p.transform.position, p.transform.right) >= 0f : !munin;
        BodyClips.Play(p, 2, right ? "fate_offer_r" : "fate_offer_l", 0.25f, 1f);
        FateShow.Make(p, munin, right, false, false);
        return "fate shown on the " + (right ? "right" : "left");
    }

    // Odin's wings put on, then filmed as the hero takes off.
    private static IEnumerator HeroTakeoff(string name, float seconds, float fps, string views)
    {
        // The wings start first and Gift's reply is handed to HeroFilm; the film's steps are then
        // yielded one by one, so this coroutine lasts exactly as long as the film.
        string said = Gift("owings", 0f);
        IEnumerator film = HeroFilm(name, seconds, fps, views, said);
        while (film.MoveNext()) { yield return film.Current; }
    }

    // Dress the hero in an item by its prefab name; "none" takes off and away all that was put on here.
    private static string Armour(string name)
    {
        Player p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) { return "no player"; }
        // "none" only undoes items recorded in Dressed; removed counts those still found in the
        // bag, and the list is emptied either way.
        if (name == "none")
        {
            int removed = 0;
            foreach (ItemDrop.ItemData item in Dressed)
            {
                if (p.IsItemEquiped(item)) { p.UnequipItem(item, false); }
                if (p.GetInventory().ContainsItem(item))
                {
                    p.GetInventory().RemoveItem(item);
                    removed++;
                }
            }
            Dressed.Clear();
            return "taken off and away: " + removed;
        }

        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { return "no item " + name + " (armors lists them)"; }
        // A clone, one of a stack at full durability with its drop prefab set, is what gets added
        // and equipped.
        ItemDrop.ItemData worn = drop.m_itemData.Clone();
        worn.m_dropPrefab = prefab;
        worn.m_stack = 1;
        worn.m_durability = worn.GetMaxDurability();
        // If the bag is full nothing is equipped or recorded.
        if (!p.GetInventory().AddItem(worn)) { return "no room in your bag"; }
        Dressed.Add(worn);
        p.EquipItem(worn, false);
        return "wearing " + name + " (" + worn.m_shared.m_itemType + ")";
    }

    // The chest pieces and capes the game knows, by prefab name.
    private static string Armours()
    {
        if (ObjectDB.instance == null) { return "no ObjectDB"; }
        var chests = new List<string>();
        var capes = new List<string>();
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) { continue; }
            // Items of other types are skipped, and names come back space-separated in ObjectDB
            // order.
            if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) { chests.Add(go.name); }
            else if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) { capes.Add(go.name); }
        }
        return "chest: " + string.Join(" ", chests.ToArray()) + " | capes: " + string.Join(" ", capes.ToArray());
    }

    // A raven holds one of its poses for a while.
    private static string MomentNow(string which, string pose, float seconds)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { return "no player"; }
        bool munin = which.ToLowerInvariant().StartsWith("m");
        // An unknown pose answers with the usage and the list of known poses instead of acting.
        if (!ShoulderLife.Poses.ContainsKey(pose))
        {
            return "moment h|m " + string.Join("|", new List<string>(ShoulderLife.Poses.Keys).ToArray()) + " [s]";
        }
        // The hold is clamped to 0.5–30 seconds.
        ShoulderLife.Moment(p, munin, pose, Mathf.Clamp(seconds, 0.5f, 30f));
        return (munin ? "Munin" : "Hugin") + ": pose «" + pose + "» for " + seconds + " s";
    }

    private static IEnumerator GiftLater(RavenAbility ability, float delay)
    {
        // WaitForSeconds counts scaled game time, so the delay stretches if Time.timeScale is
        // lowered.
        yield return new WaitForSeconds(delay);
        RavenSkills.Use(ability);
    }

    // Start or end Odin's wings or Munin's beast, or use a raven gift by its id, now or after a delay.
    private static string Gift(string which, float delay)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { return "no player"; }
        // The three named cases match case-insensitively and return before any raven gift lookup.
        switch (which.ToLowerInvariant())
        {
            case "owings":
                if (OdinWings.Flying()) { return "already flying"; }
                OdinWings.Start(p);
                return "Odin's wings on";
            case "obeast":
                if (Beast.On()) { return "already the beast"; }
                Beast.Start(p);
                return "Munin's beast on";
            case "end":
                if (OdinWings.Flying()) { OdinWings.Sink(p); }
                if (Beast.On()) { Beast.End(p, false); }
                return "ended (wings sink down)";
        }

        RavenAbility ability = RavenAbilities.Find(which.ToLowerInvariant());
        if (ability == null) { return "gift owings|obeast|end|<raven gift id>"; }
        // Cooldowns are reset and each worn raven item's power is set to 9999 before any gift,
        // whether it is used now or later.
        RavenSkills.ResetCooldowns();
        foreach (bool munin in new[] { false, true })
        {
            ItemDrop.ItemData worn = Trust.Worn(munin);
            if (worn != null) { Power.SetValue(worn, 9999f); }
        }
        // Without a plugin instance to run the coroutine, a delayed gift is used at once.
        if (delay > 0f && Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(GiftLater(ability, delay));
            return "raven gift «" + ability.Id + "» in " + delay + " s";
        }
        RavenSkills.Use(ability);
        return "raven gift «" + ability.Id + "» used (see the screen for a refusal)";
    }

    // An actor by name, or "near" for the nearest one within 60 m of the hero.
    private static NpcActor NpcFor(string who)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { return null; }
        // Any name other than "near" is looked up directly and may come back null.
        if (who != "near") { return Npcs.Find(who); }
        return Npcs.Nearest(p.transform.position, 60f);
    }
}
