using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex;

// Two glowing red eyes on the player's head bone, with a faint red light, fading in and out.
internal class BeastEyes : MonoBehaviour
{
    internal static float Up = 0.115f;
    internal static float Ahead = 0.12f;
    internal static float Apart = 0.04f;
    internal static float Depth = 0f;
    internal static float Power = 1f;


    private const float FadeIn = 0.8f;
    private const float FadeOut = 0.5f;
    private const float Sunk = -0.002f;

    private static readonly Color Glow = new(3.2f, 0.45f, 0.22f);
    private static readonly Color LightColor = new(1f, 0.14f, 0.07f);
    private static readonly Vector3 EyeSize = new(0.024f, 0.013f, 0.01f);

    private static Mesh _mesh;
    private static Material _mat;
    private static MaterialPropertyBlock _block;
    private static bool _logged;

    private readonly Renderer[] _r = new Renderer[2];
    private Player _p;
    private Transform _head;
    private Light _light;
    private float _born;
    private float _seed;
    private float _closing = -1f;
    private static bool _loggedAxes;


    // The eyes are parented to the "Head" bone so they follow any pose or animation. Without a
    // head bone no eyes are made.
    internal static BeastEyes Make(Player p)
    {
        if (p == null || Mat() == null || EyeMesh() == null) return null;
        var anim = p.GetComponentInChildren<Animator>();
        var head = anim != null ? Utils.FindChild(anim.transform, "Head") : null;
        if (head == null) return null;

        Transform body = p.transform;
        float s = body.localScale.x; // the whole body is built at this scale
        FaceAxes(p, head, out var fw, out var fu, out var fr);
        // Each eye starts at the configured reach ahead of the head; where the body mesh is
        // measured at an eye, that eye is moved onto the face.
        float[] ahead = { Ahead, Ahead };
        FaceFront(p, head, s, ahead, fw, fu, fr);

        var root = new GameObject("RavenWatch_BeastEyes");
        root.transform.SetParent(head, false);

        var be = root.AddComponent<BeastEyes>();
        be._p = p;
        be._head = head;
        be._born = Time.time;
        be._seed = Random.Range(0f, 10f);

        // The same three axes the face was read from; sizes are divided by the head's world scale
        // so the eyes end up at the size given here times the body scale.
        var look = Quaternion.LookRotation(fw, fu);

        for (int i = 0; i < 2; i++)
        {
            float side = i == 0 ? -1f : 1f;

            var eye = new GameObject(i == 0 ? "left" : "right");
            eye.transform.SetParent(root.transform, false);
            eye.transform.position = head.position
                                   + (fu * Up + fw * (ahead[i] - Depth - Sunk) + fr * (side * Apart)) * s;
            // The eye faces along the face's forward axis
            eye.transform.rotation = look;
            var hp = head.lossyScale;
            var size = EyeSize * s;
            // The eye is a child of the head, so its local scale is divided by the head's world
            // scale; the floor of 1e-5 avoids dividing by zero on a collapsed bone.
            eye.transform.localScale = new Vector3(size.x / Mathf.Max(1e-5f, Mathf.Abs(hp.x)),
                                                   size.y / Mathf.Max(1e-5f, Mathf.Abs(hp.y)),
                                                   size.z / Mathf.Max(1e-5f, Mathf.Abs(hp.z)));

            eye.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var rend = eye.AddComponent<MeshRenderer>();
            rend.sharedMaterial = _mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.enabled = false;
            be._r[i] = rend;
        }

        // A red point light just in front of the eyes
        var lg = new GameObject("light");
        lg.transform.SetParent(root.transform, false);
        // The light sits 0.1 beyond the further-forward eye so it lights the face rather than
        // sitting inside the head.
        lg.transform.position = head.position + (fu * Up + fw * (Mathf.Max(ahead[0], ahead[1]) + 0.1f)) * s;
        be._light = lg.AddComponent<Light>();
        be._light.type = LightType.Point;
        be._light.color = LightColor;
        be._light.shadows = LightShadows.None;
        be._light.intensity = 0f;
        return be;
    }

    // The face's forward and up, read through the bind pose of the first skinned mesh that uses
    // the head bone; if none does, or the result is degenerate, the body's own axes stay.
    private static void FaceAxes(Player p, Transform head, out Vector3 fw, out Vector3 fu, out Vector3 fr)
    {
        var body = p.transform;
        fw = body.forward;
        fu = body.up;
        fr = body.right;
        try
        {
            foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (sk == null || sk.sharedMesh == null || sk.bones == null) continue;
                var bones = sk.bones;
                var ps = sk.sharedMesh.bindposes;
                for (int i = 0; i < bones.Length && i < ps.Length; i++)
                {
                    // Directions, not points
                    if (bones[i] != head) continue;
                    var bf = sk.transform.InverseTransformDirection(body.forward);
                    var bu = sk.transform.InverseTransformDirection(body.up);
                    var rf = ps[i].MultiplyVector(bf);
                    var ru = ps[i].MultiplyVector(bu);
                    // A bind pose that maps either body axis to nothing leaves the body's axes in
                    // place rather than normalizing a zero vector.
                    if (rf.sqrMagnitude < 1e-8f || ru.sqrMagnitude < 1e-8f) return;
                    var f = head.TransformDirection(rf).normalized;
                    var u = head.TransformDirection(ru).normalized;
                    u = Vector3.ProjectOnPlane(u, f).normalized; // up made square to forward
                    if (u.sqrMagnitude < 0.5f) return; // up lay along forward
                    fw = f;
                    fu = u;
                    // Right is taken as up cross forward, so it stays square to both and matches
                    // Unity's left-handed right axis.
                    fr = Vector3.Cross(u, f);
                    if (!_loggedAxes && Plugin.Instance != null)
                    {
                        _loggedAxes = true;
                        Plugin.Instance.Log("Beast eyes: face turned " +
                                            Mathf.RoundToInt(Vector3.SignedAngle(body.forward, fw, body.up)) +
                                            "° from the body, bowed " + Mathf.RoundToInt(Vector3.Angle(body.up, fu)) + "°");
                    }
                    return;
                }
            }
        }
        catch (System.Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Beast eyes: face axes not read: " + e.Message);
        }
    }

    // Bakes the body mesh (the one named "body", else the one with most vertices) and, for each
    // eye, takes the most forward vertex near the eye's height and side as that eye's reach. An
    // eye with no vertex near it keeps its given reach. Of the two candidate world transforms,
    // the one whose extent best matches the renderer's bounds is used.
    private static void FaceFront(Player p, Transform head, float s, float[] ahead, Vector3 fw, Vector3 fu, Vector3 fr)
    {
        SkinnedMeshRenderer pick = null;
        foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (sk == null || sk.sharedMesh == null) continue;
            if (sk.name == "body") { pick = sk; break; }
            if (pick == null || sk.sharedMesh.vertexCount > pick.sharedMesh.vertexCount) pick = sk;
        }

        if (pick == null) return;
        var baked = new Mesh();
        try
        {
            pick.BakeMesh(baked);
            var verts = baked.vertices;
            if (verts.Length == 0) return;

            var a = pick.transform;
            var current = a.localToWorldMatrix;
            var alt = Matrix4x4.TRS(a.position, a.rotation, Vector3.one);
            // BakeMesh may return vertices already scaled or not; a bounds mismatch decides
            // whether the renderer's own scale must still be applied. Ties go to the full
            // local-to-world matrix.
            var world = Fit(verts, current, pick.bounds) <= Fit(verts, alt, pick.bounds) ? current : alt;

            var cen = head.position;
            var best = new[] { -1f, -1f }; // most forward point per eye
            var nearest = new int[2];
            float nose = -1f; // the most forward point straight up the middle, over the nose
            var front = new float[23]; // most forward points over the eyes, bucketed 1 centimetre apart by height
            for (int i2 = 0; i2 < front.Length; i2++) front[i2] = -1f;

            for (int i = 0; i < verts.Length; i++)
            {
                var d = world.MultiplyPoint3x4(verts[i]) - cen;
                // Offsets are divided by the body scale so the thresholds below stay in unscaled
                // metres, the same units as Up, Ahead and Apart.
                float right = Vector3.Dot(d, fr) / s, up = Vector3.Dot(d, fu) / s, f = Vector3.Dot(d, fw) / s;
                // Points behind the head or more than 0.35 ahead of it belong to the rest of the
                // body, not the face.
                if (f < -0.05f || f > 0.35f) continue;
                if (Mathf.Abs(right) < 0.01f && up > Up - 0.06f && up < Up + 0.02f && f > nose) nose = f;
                if (Mathf.Abs(Mathf.Abs(right) - Apart) < 0.014f)
                {
                    // A vertex at up = 0.03 lands in bucket 5; buckets cover heights from -0.02 to
                    // 0.20, and anything outside is dropped by the range check.
                    int step = Mathf.RoundToInt((up + 0.02f) / 0.01f);
                    if (step >= 0 && step < front.Length && f > front[step]) front[step] = f;
                }
                // Only points within 0.02 of eye height count toward an eye's reach; the nose and
                // height buckets above are for the log alone.
                if (Mathf.Abs(up - Up) > 0.02f) continue;
                for (int i2 = 0; i2 < 2; i2++)
                {
                    float side = i2 == 0 ? -1f : 1f;
                    // An eye takes points within 0.014 sideways of its own side, so the two eyes
                    // are measured apart and a lopsided face gives two reaches.
                    if (Mathf.Abs(right - side * Apart) > 0.014f) continue;
                    nearest[i2]++;
                    if (f > best[i2]) best[i2] = f;
                }
            }

            for (int i2 = 0; i2 < 2; i2++)
            {
                // Best starts at -1 but only replaces the reach once a point was counted, so an
                // eye with no nearby vertex keeps Ahead.
                if (nearest[i2] > 0) ahead[i2] = best[i2];
            }

            if (!_logged && Plugin.Instance != null)
            {
                _logged = true;
                Plugin.Instance.Log("Beast eyes: face front " + best[0].ToString("0.000") + "/" + best[1].ToString("0.000") +
                                    " m (points " + nearest[0] + "/" + nearest[1] + "), nose " + nose.ToString("0.000") +
                                    " m, from body '" + pick.name + "' " + verts.Length + " points");
                var sb = new System.Text.StringBuilder("Beast eyes: face front over the eyes by height (up: ahead):");
                for (int i2 = 0; i2 < front.Length; i2++)
                {
                    if (front[i2] > -1f) sb.Append(" ").Append((i2 * 0.01f - 0.02f).ToString("0.00")).Append(":").Append(front[i2].ToString("0.000"));
                }
                Plugin.Instance.Log(sb.ToString());
            }
        }
        catch (System.Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Beast eyes: face not measured: " + e.Message);
        }
        finally
        {
            // The baked mesh is a fresh asset on every call and is destroyed even when measuring
            // throws.
            Object.Destroy(baked);
        }
    }

    private static float Fit(Vector3[] v, Matrix4x4 m, Bounds want)
    {
        var min = Vector3.one * float.MaxValue;
        var max = Vector3.one * float.MinValue;
        // Every seventh vertex is enough to estimate extent and keeps the two fits cheap.
        for (int i = 0; i < v.Length; i += 7)
        {
            var p = m.MultiplyPoint3x4(v[i]);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        // Zero means the transformed extent matches the renderer's bounds exactly; larger is a
        // worse match.
        return (max - min - want.size).sqrMagnitude;
    }

    private static Material Mat()
    {
        if (_mat != null) return _mat;
        var sh = Shader.Find("Sprites/Default"); // vertex colour with no lighting behind it
        if (sh == null) return null;
        _mat = new Material(sh);
        _mat.hideFlags = HideFlags.HideAndDontSave;
        // Drawn after opaque and alpha-tested geometry
        _mat.renderQueue = 2460;
        return _mat;
    }

    // A copy of the sphere primitive, stretched into an eye by its scale.
    private static Mesh EyeMesh()
    {
        if (_mesh != null) return _mesh;
        var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var sphere = tmp.GetComponent<MeshFilter>().sharedMesh;

        _mesh = Object.Instantiate(sphere);
        // The temporary primitive is removed at once so no stray sphere stays in the scene; the
        // copied mesh outlives it.
        Object.DestroyImmediate(tmp);

        // White vertex colours, so the tint comes from the material colour alone.
        var cols = new Color[_mesh.vertexCount];
        for (int i = 0; i < cols.Length; i++) cols[i] = Color.white;

        _mesh.colors = cols;
        _mesh.hideFlags = HideFlags.HideAndDontSave;
        return _mesh;
    }

    internal void Close() { if (_closing < 0f) _closing = Time.time; }

    private void LateUpdate()
    {
        if (_p == null || _head == null)
        {
            Destroy(gameObject);
            return;
        }

        // The fade-in always runs from creation; a close during fade-in multiplies both, so the
        // glow never jumps up.
        float a = Mathf.Clamp01((Time.time - _born) / FadeIn);
        if (_closing >= 0f)
        {
            a *= 1f - Mathf.Clamp01((Time.time - _closing) / FadeOut);
            // Destroyed only once the fade-out has fully elapsed, at which point the alpha is
            // already zero.
            if (Time.time - _closing >= FadeOut)
            {
                Destroy(gameObject);
                return;
            }
        }

        // Slow pulse, with a faster flicker.
        float beat = 0.88f + 0.08f * Mathf.Sin(Time.time * 1.9f + _seed) + 0.04f * Mathf.Sin(Time.time * 13f + _seed * 3f);
        float g = a * beat * Power;

        if (_block == null) _block = new MaterialPropertyBlock();
        // At zero glow the colour is a dim dark red rather than black; Glow has channels above 1
        // so it can drive bloom.
        var col = Color.Lerp(new Color(0.25f, 0.02f, 0.02f), Glow, g);
        col.a = 1f;
        for (int i = 0; i < 2; i++)
        {
            var rend = _r[i];
            if (rend == null) continue;
            _block.Clear();
            _block.SetColor("_Color", col);
            rend.SetPropertyBlock(_block);
            // Renderers stay off until the fade passes 1%, so a just-made or nearly closed eye
            // draws nothing.
            rend.enabled = a > 0.01f;
        }

        if (_light != null)
        {
            // The light range follows the current body scale each frame, so it grows or shrinks
            // with the body.
            _light.range = 1.2f * _p.transform.localScale.x;
            _light.intensity = FadeIn * g;
        }
    }
}
