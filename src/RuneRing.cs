using System;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// The errand ring: a band of light on the ground with rune effects along its rim. It also places the
/// marker at an errand's goal, either a rune stake or a still copy of a prefab from the game.
/// </summary>
static class RuneRing
{
    // one sprite material shared by every band.
    static Material _lineMat;

    // the ring last laid down. At most one: the new one replaces the old one.
    static GameObject _step;
    /// <summary>
    /// The ring's centre and radius when it was built; Want compares against these to skip
    /// rebuilding a ring that has not moved.
    /// </summary>
    static Vector3 _at;
    static float _radius;
    /// <summary>
    /// Set by Want and cleared by Tick, so a ring survives only while Want is called between Ticks.
    /// </summary>
    static bool _wanted;

    // the rune stake at an errand's goal.
    static GameObject _stake;
    static Vector3 _stakeAt;
    static bool _stakeWanted;

    // the prop at an errand's goal: a mesh from the game with runes above it.
    // It is kept as long as the same key is wanted.
    static GameObject _prop;
    /// <summary>
    /// The key the current prop was built for; a new key replaces the prop even at the same place.
    /// </summary>
    static string _propKey;
    static bool _propWanted;

    /// <summary>
    /// A ring of `radius` around `at`. Soft rings are thinner, fainter and carry fewer runes. Without
    /// the rune effect only the band of light is drawn.
    /// </summary>
    internal static GameObject Build(string name, Vector3 at, float radius, bool soft = false)
    {
        GameObject parent = new GameObject(name);

        // the band of light on the ground, a LineRenderer that follows the ground height.
        LineRenderer width = parent.AddComponent<LineRenderer>();
        width.useWorldSpace = true;
        width.loop = true;
        // 96 points around the circle, one every 3.75 degrees; the loop flag closes the last point
        // back to the first.
        width.positionCount = 96;
        width.widthMultiplier = soft ? 0.08f : 0.14f;
        width.sharedMaterial = LineMat();
        width.startColor = width.endColor = new Color(1f, 0.80f, 0.35f, soft ? 0.4f : 0.9f);
        width.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        width.receiveShadows = false;
        for (int i = 0; i < 96; i++)
        {
            float a = i * Mathf.PI * 2f / 96f;
            Vector3 line = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            if (ZoneSystem.instance != null)
            {
                // Each point sits 0.6 m above the ground under it, so the band follows slopes
                // instead of cutting into them.
                line.y = ZoneSystem.instance.GetGroundHeight(line) + 0.6f;
            }

            width.SetPosition(i, line);
        }

        // Without the rune effect the ring is still returned, with the band only.
        GameObject fx = FxLib.Template("ours:runes");
        if (fx == null)
        {
            RavenTree.Log("rune ring: no rune effect, the band of light only");
            return parent;
        }

        // runes spread evenly along the rim: at least 8 (5 for a soft ring), otherwise one per
        // 1/1.44 m of radius (1/0.6 m for a soft ring).
        int stones = Mathf.Max(soft ? 5 : 8, Mathf.RoundToInt(radius * (soft ? 0.6f : 1.44f)));
        // For example a radius of 10 m gives 14 runes (10 × 1.44 rounded), and a soft ring of 10 m
        // gives 6 (10 × 0.6).
        for (int i = 0; i < stones; i++)
        {
            float a = i * Mathf.PI * 2f / stones;
            Vector3 at2 = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            if (ZoneSystem.instance != null)
            {
                at2.y = ZoneSystem.instance.GetGroundHeight(at2) + 0.6f;
            }

            GameObject stone = UnityEngine.Object.Instantiate(fx, at2, Quaternion.identity, parent.transform);
            // Clears the flags the copy takes from the template, so the rune stays visible and
            // goes away with the ring.
            stone.hideFlags = HideFlags.None;
            // The template is scaled up four times for the rim; the stake and prop use twice.
            stone.transform.localScale = Vector3.one * 4f;
            foreach (ParticleSystem system in stone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.35f), new Color(1f, 0.95f, 0.7f));
                main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.16f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
                // A slight negative gravity lets the particles drift upward.
                main.gravityModifier = -0.04f;
                var emission = system.emission;
                emission.rateOverTime = soft ? 2f : 4f;
            }

            stone.SetActive(true);
        }

        return parent;
    }

    // The band's material, created once and kept (HideAndDontSave).
    static Material LineMat()
    {
        if (_lineMat != null)
        {
            return _lineMat;
        }

        _lineMat = new Material(Shader.Find("Sprites/Default"));
        // HideAndDontSave keeps the material across scene loads, so the cached reference stays
        // valid.
        _lineMat.hideFlags = HideFlags.HideAndDontSave;
        return _lineMat;
    }

    // The ring wanted now: rebuilt when its place or radius has changed and the zone there is
    // loaded. Tick removes it once it is no longer wanted.
    internal static void Want(Vector3 at, float radius)
    {
        _wanted = true;
        // A move under 0.1 m (squared distance under 0.01) with the same radius keeps the existing
        // ring.
        if (_step != null && (at - _at).sqrMagnitude < 0.01f && Mathf.Approximately(radius, _radius))
        {
            return;
        }

        // Outside a loaded zone the ground height is not known yet; nothing is built and the next
        // call tries again, while the old ring stays because _wanted is set.
        if (!Loaded(at))
        {
            return;
        }

        if (_step != null)
        {
            UnityEngine.Object.Destroy(_step);
        }

        _at = at;
        _radius = radius;
        // Errand rings are always soft.
        _step = Build("RavenWatch_ErrandRing", at, radius, true);
    }

    static bool Loaded(Vector3 at)
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(at);
    }

    /// <summary>
    /// Removes the ring, stake and prop that were not wanted since the last Tick, then resets the wishes.
    /// </summary>
    internal static void Tick()
    {
        if (!_wanted && _step != null)
        {
            UnityEngine.Object.Destroy(_step);
            _step = null;
        }

        if (!_stakeWanted && _stake != null)
        {
            UnityEngine.Object.Destroy(_stake);
            _stake = null;
        }

        if (!_propWanted && _prop != null)
        {
            UnityEngine.Object.Destroy(_prop);
            _prop = null;
        }

        // Every wish lasts one Tick; callers must renew it each frame or the marker is removed on
        // the next Tick.
        _wanted = _stakeWanted = _propWanted = false;
    }

    internal static void WantStake(Vector3 at)
    {
        _stakeWanted = true;
        // The same 0.1 m tolerance as the ring.
        if (_stake != null && (at - _stakeAt).sqrMagnitude < 0.01f)
        {
            return;
        }

        if (!Loaded(at))
        {
            return;
        }

        if (_stake != null)
        {
            UnityEngine.Object.Destroy(_stake);
        }

        _stakeAt = at;
        _stake = Stake(at);
    }
    /// <summary>
    /// The prop at an errand's goal: the first of `prefabs` found in this game, with runes above it
    /// (ErrandStake). If none is found, the rune stake stands there instead.
    /// </summary>
    internal static void WantProp(Vector3 at, string key, string[] prefabs, string name, float scale)
    {
        _propWanted = true;
        // Only the key is compared: a prop with the same key stays where it was even if `at`
        // changes.
        if (_prop != null && _propKey == key)
        {
            return;
        }

        if (!Loaded(at))
        {
            return;
        }

        if (_prop != null)
        {
            UnityEngine.Object.Destroy(_prop);
        }

        _propKey = key;
        _prop = Prop(at, prefabs, name, scale);
    }

    // A copy of the prefab under a shell, scaled by `scale`, with scripts, particle effects, lights,
    // sound sources, colliders and rigidbodies taken off so that only its mesh remains.
    static GameObject Prop(Vector3 at, string[] prefabs, string name, float scale)
    {
        if (ZoneSystem.instance != null)
        {
            // Solid height instead of ground height, so the prop can stand on top of whatever is
            // solid there.
            at.y = ZoneSystem.instance.GetSolidHeight(at);
        }

        GameObject template = null;
        foreach (string prefab in prefabs)
        {
            // Scene prefabs are tried first, then item prefabs; the first name found in either
            // wins.
            template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (template == null && ObjectDB.instance != null)
            {
                template = ObjectDB.instance.GetItemPrefab(prefab);
            }

            if (template != null)
            {
                break;
            }
        }

        if (template == null)
        {
            Errands.Log("errand prop: none of " + string.Join(",", prefabs) + " in this game — the rune stake instead");
            GameObject stand = Stake(at);
            // The stake stands in with the prop's name, so hovering it still reads as the errand's
            // goal.
            stand.GetComponent<ErrandStake>().Name = name;
            return stand;
        }

        GameObject shell = new GameObject("RavenWatch_ErrandProp");
        // The shell is inactive while the copy is built, so the copy's components do not wake up
        // before they are stripped.
        shell.SetActive(false);
        shell.transform.position = at;
        // A random turn about the vertical axis only.
        shell.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject mesh = UnityEngine.Object.Instantiate(template, shell.transform, false);
        mesh.transform.localPosition = Vector3.zero;
        mesh.transform.localRotation = Quaternion.identity;
        // Multiplies the prefab's own scale, so `scale` 1 keeps the prefab's size.
        mesh.transform.localScale = template.transform.localScale * scale;

        // the prefab's scripts would run on the copy; they are removed, as are its own effects,
        // lights and sounds.
        foreach (MonoBehaviour lamp in mesh.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (lamp != null)
            {
                // DestroyImmediate, because Destroy would wait until the frame ends and the shell
                // is activated before that.
                UnityEngine.Object.DestroyImmediate(lamp);
            }
        }
        foreach (ParticleSystem fire in mesh.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (fire != null)
            {
                // The whole object carrying the particle system goes, not just the component.
                UnityEngine.Object.DestroyImmediate(fire.gameObject);
            }
        }

        foreach (Light lamp in mesh.GetComponentsInChildren<Light>(true))
        {
            if (lamp != null)
            {
                UnityEngine.Object.DestroyImmediate(lamp);
            }
        }

        foreach (AudioSource sound in mesh.GetComponentsInChildren<AudioSource>(true))
        {
            if (sound != null)
            {
                UnityEngine.Object.DestroyImmediate(sound);
            }
        }

        // the copy neither falls nor blocks; the shell gets its own collider below.
        foreach (Collider live in mesh.GetComponentsInChildren<Collider>(true))
        {
            if (live != null)
            {
                UnityEngine.Object.DestroyImmediate(live);
            }
        }

        foreach (Rigidbody body in mesh.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body != null)
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        // The copy is stripped by now; renderers report their bounds only once active.
        shell.SetActive(true);
        // The height of the remaining renderers above the ground, clamped to 0.3..3 m.
        float height = 1f;
        Renderer[] renderers = mesh.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length > 0)
        {
            Bounds box = renderers[0].bounds;
            foreach (Renderer piece in renderers)
            {
                box.Encapsulate(piece.bounds);
            }

            // Measured from the base point, so a mesh below `at` still gets at least 0.3 m of
            // collider; the top is capped at 3 m.
            height = Mathf.Clamp(box.max.y - at.y, 0.3f, 3f);
        }

        // On the piece layer with a box collider, so the prop can be hovered and used.
        shell.layer = LayerMask.NameToLayer("piece");
        BoxCollider bed = shell.AddComponent<BoxCollider>();
        bed.center = new Vector3(0f, height * 0.5f, 0f);
        // A fixed 1.4 m square footprint, whatever the mesh's width.
        bed.size = new Vector3(1.4f, height, 1.4f);
        shell.AddComponent<ErrandStake>().Name = name;
        GameObject fx = FxLib.Template("ours:runes");
        if (fx != null)
        {
            // Runes float 0.3 m above the top of the collider.
            GameObject lit = UnityEngine.Object.Instantiate(fx, at + Vector3.up * (height + 0.3f), Quaternion.identity, shell.transform);
            lit.hideFlags = HideFlags.None;
            lit.transform.localScale = Vector3.one * 2f;
            foreach (ParticleSystem system in lit.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.35f), new Color(1f, 0.95f, 0.7f));
            }

            lit.SetActive(true);
        }

        shell.SetActive(true);
        return shell;
    }

    // The rune stake: a wooden pole standing on the ground with runes above its top.
    static GameObject Stake(Vector3 at)
    {
        if (ZoneSystem.instance != null)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
        }

        GameObject ladder = new GameObject("RavenWatch_ErrandStake");
        ladder.transform.position = at;

        // the player hovers the stake to read what to do there (see ErrandStake).
        ladder.layer = LayerMask.NameToLayer("piece");
        // The darkwood pole is tried first, then wood_pole2.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("darkwood_pole") ?? ZNetScene.instance.GetPrefab("wood_pole2") : null;
        MeshRenderer pole = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
        MeshFilter mesh = pole != null ? pole.GetComponent<MeshFilter>() : null;

        // only the pole's mesh and materials are copied, with its scale and rotation, and lifted so
        // that its bottom stands on the ground. Without the pole the stake is 2 m high.
        float height = 2f;
        if (mesh != null && mesh.sharedMesh != null)
        {
            GameObject shaft = new GameObject("pole");
            shaft.transform.SetParent(ladder.transform, false);
            Vector3 scale = pole.transform.lossyScale;
            Bounds box = mesh.sharedMesh.bounds;
            // The pole's rotation relative to the prefab root, so the copy stands as it does
            // inside the prefab.
            shaft.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * pole.transform.rotation;
            shaft.transform.localScale = scale;
            // Lifts the mesh by its lowest point times its height scale, so its bottom stands at
            // the stake's origin on the ground.
            shaft.transform.localPosition = new Vector3(0f, -box.min.y * scale.y, 0f);
            shaft.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            shaft.AddComponent<MeshRenderer>().sharedMaterials = pole.sharedMaterials;
            height = box.size.y * scale.y;
        }

        CapsuleCollider hit = ladder.AddComponent<CapsuleCollider>();
        hit.center = new Vector3(0f, height * 0.5f, 0f);
        // 0.2 m taller than the pole, so the top can be hovered easily.
        hit.height = height + 0.2f;
        hit.radius = 0.3f;
        ladder.AddComponent<ErrandStake>();

        GameObject fx = FxLib.Template("ours:runes");
        if (fx != null)
        {
            GameObject lit = UnityEngine.Object.Instantiate(fx, at + Vector3.up * (height + 0.2f), Quaternion.identity, ladder.transform);
            lit.hideFlags = HideFlags.None;
            lit.transform.localScale = Vector3.one * 2f;
            foreach (ParticleSystem system in lit.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.35f), new Color(1f, 0.95f, 0.7f));
            }

            lit.SetActive(true);
        }

        return ladder;
    }
}

/// <summary>
/// The marker at an errand's goal: hovering it shows its name and what can be done there; using it
/// hands the action to Errands.
/// </summary>
sealed class ErrandStake : MonoBehaviour, Hoverable, Interactable
{
    internal string Name;

    public string GetHoverName()
    {
        // The name it was given, otherwise the localized name of the rune stake.
        return Name ?? Lang.T("Рунний кілок");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    // The name, then the action the errand allows here, or why it is not allowed yet.
    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        string why = null;
        // The label is empty when the errand allows nothing here; `why` is set when there is an
        // action but it is not allowed yet.
        string act = player != null ? Errands.ActLabel(player, out why) : "";
        string body = GetHoverName() + (act.Length == 0 ? ""
            : why == null ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + act
            : "\n<color=#9A9A9A>" + Lang.F("{0} — лише {1}", act, why) + "</color>");
        // Localize turns $KEY_Use into the bound key's name.
        return Localization.instance == null ? body : Localization.instance.Localize(body);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // Holding the key does nothing, and only the local player can act.
        if (hold || player == null || player != Player.m_localPlayer)
        {
            return false;
        }

        Errands.Act(player);
        return true;
    }

    /// <summary>
    /// Items cannot be used on the marker.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
