using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Rune ward around the player: small glyphs, each on its own soft spring, spreading out
    /// around the body. A hit shoves the glyphs near it; the last one scatters them in a burst.
    /// Also shows the ward raised with an offering.
    /// </summary>
    internal class WardLook : MonoBehaviour
    {
        private const float Span = 150f;
        private const float GrowSeconds = 0.5f;
        private const float FadeSeconds = 1.2f;
        private const float LooseSeconds = 1.3f;
        private const float AuraSpan = 165f;
        private const float AuraLow = 0.2f;
        private const float AuraHigh = 1.95f;
        private const int AuraSegments = 28;
        private const float MarkHeight = 2.2f;
        private const float MarkGap = 0.36f;
        private const float MarkSize = 0.36f;
        private const float PopSeconds = 0.55f;

        internal static WardLook For(Player p, bool cast)
        {
            if (p == null) return null;
            // A look that is already closing is not reused: a new one replaces it in the map, and
            // the closing one still fades out on its own.
            if (Looks.TryGetValue(p, out var found) && found != null && found._closing < 0f) return found;
            try
            {
                var go = new GameObject("RavenWatch_Ward");
                var look = go.AddComponent<WardLook>();
                look._p = p;
                look._born = Time.time;
                look.Build();
                Looks[p] = look;

                RavenFx.Play("sfx_raven_flap", p.transform.position + Vector3.up * 1.5f, Quaternion.identity);
                if (cast)
                    RavenFx.Play("vfx_offering", p.transform.position + Vector3.up * 1.1f + p.transform.forward * 0.6f,
                        Quaternion.identity);
                return look;
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Ward look failed: " + ex.Message);
                return null;
            }
        }

        internal static void CloseAll()
        {
            // Iterates a copy because OnDestroy removes entries from Looks; Destroy is deferred,
            // so Clear still runs over the live map.
            foreach (var l in new List<WardLook>(Looks.Values)) if (l != null) Destroy(l.gameObject);
            Looks.Clear();
        }

        private void Build()
        {
            var mat = DomeLook.RuneMaterialPublic();
            var here = _p.transform.position + Vector3.up * 1.5f - _p.transform.right * 0.2f;

            int n = 0;
            for (int row = 0; row < Rows.Length; row++)
                for (int col = 0; col < PerRow[row]; col++)
                {
                    // Spread evenly across the span, centred on the player's forward.
                    float frac = PerRow[row] == 1 ? 0.5f : (float)col / (PerRow[row] - 1);
                    var rune = new Rune
                    {
                        Angle = (frac - 0.5f) * Span + Random.Range(-6f, 6f),
                        Height = Rows[row] + Random.Range(-0.06f, 0.06f),
                        Size = Random.Range(0.2f, 0.28f),
                        Spin = Random.Range(-25f, 25f),
                        Phase = Random.Range(0f, 10f),
                        Pos = here,
                        Vel = Random.insideUnitSphere * 1.5f,
                        Alpha = 1f,
                        Odd = n++ % 2 == 1
                    };
                    var go = new GameObject("rune");
                    go.transform.SetParent(transform, false);
                    rune.T = go.transform;
                    rune.M = Quad(Random.Range(0, 16));
                    go.AddComponent<MeshFilter>().sharedMesh = rune.M;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    _runes.Add(rune);
                }

            BuildAura();
            BuildMarks();

            var lg = new GameObject("light");
            lg.transform.SetParent(transform, false);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Ward.Red;
            _light.range = 3f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
        }

        // One translucent ribbon curving around the player: a fine noise texture faded to nothing
        // toward both ends of the curve.
        private void BuildAura()
        {
            var g = new GameObject("aura");
            g.transform.SetParent(transform, false);
            _aura = g.transform;
            _auraMesh = new Mesh();

            int rings = AuraSegments + 1;
            var verts = new Vector3[rings * 2];
            var uvs = new Vector2[rings * 2];
            var cols = new Color[rings * 2];
            var tris = new int[AuraSegments * 6];
            // The aura mesh is built once, so changing Radius later does not resize it.
            float radius = Radius + 0.06f;   // hug the surface the runes sit on
            for (int i = 0; i < rings; i++)
            {
                float frac = i / (float)AuraSegments;
                float a = (frac - 0.5f) * AuraSpan * Mathf.Deg2Rad;
                // Alpha rises from 0 at both ends to 1 in the middle; the 0.7 power widens the
                // bright middle.
                float side = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(frac * Mathf.PI)), 0.7f);
                verts[i * 2] = new Vector3(Mathf.Sin(a) * radius, AuraLow, Mathf.Cos(a) * radius);
                // The top edge flares out 8%, so the ribbon leans outward.
                verts[i * 2 + 1] = new Vector3(Mathf.Sin(a) * radius * 1.08f, AuraHigh, Mathf.Cos(a) * radius * 1.08f);
                // Three tiles across the length.
                uvs[i * 2] = new Vector2(frac * 3f, 0f);
                uvs[i * 2 + 1] = new Vector2(frac * 3f, 1f);
                cols[i * 2] = cols[i * 2 + 1] = new Color(1f, 1f, 1f, side);
            }
            for (int i = 0; i < AuraSegments; i++)
            {
                int v = i * 2, t = i * 6;
                // Each segment is two triangles over the quad of vertices v, v+1, v+2, v+3.
                tris[t] = v;     tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v + 2; tris[t + 4] = v + 1; tris[t + 5] = v + 3;
            }
            _auraMesh.vertices = verts;
            _auraMesh.uv = uvs;
            _auraMesh.colors = cols;
            _auraMesh.triangles = tris;
            _auraMesh.RecalculateBounds();
            g.AddComponent<MeshFilter>().sharedMesh = _auraMesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = AuraMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _auraRenderer = mr;

            if (_p != null)
            {
                _aura.position = _p.transform.position;
                _auraYaw = _p.transform.eulerAngles.y;
            }
        }

        private static Material AuraMaterial()
        {
            if (_auraMat != null) return _auraMat;
            const int w = 64, h = 64;
            // Built by hand: a soft falloff over the height, with thin veins whose strength
            // is random per column.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            // Fixed seed, so every run builds the same veins.
            var rnd = new System.Random(11);
            var phase = new float[h];
            // The table is filled per row but read per column; it works only because the texture
            // is square (64 by 64).
            for (int y = 0; y < h; y++) phase[y] = (float)rnd.NextDouble();
            for (int y = 0; y < h; y++)
            {
                float u = y / (h - 1f);
                float life = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.25f)) *
                             (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - PopSeconds) / 0.45f)));
                for (int x = 0; x < w; x++)
                {
                    float vein = Mathf.Clamp01(phase[x] * 2.4f - 1.5f) *
                                 (0.5f + 0.5f * Mathf.Sin(u * 18f + x * 0.4f));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(life * (0.45f + vein * 0.55f))));
                }
            }
            tex.Apply(true, true);
            tex.hideFlags = HideFlags.HideAndDontSave;

            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            _auraMat = new Material(shader);
            _auraMat.name = "RavenWatch ward aura";
            _auraMat.mainTexture = tex;
            _auraMat.hideFlags = HideFlags.HideAndDontSave;
            // Above plain transparents but below the charge flames at +110, so the flames draw
            // over the ribbon.
            _auraMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 90;
            return _auraMat;
        }

        private void TickAura(Vector3 basePos, float grow, float fade, float flash, bool cracked)
        {
            if (_aura == null) return;

            if (_p != null && _closing < 0f)
            {
                // A big gap means a teleport, respawn or world warp: follow there, don't drag.
                if ((_aura.position - basePos).sqrMagnitude > 25f) _aura.position = basePos;
                _aura.position = Vector3.SmoothDamp(_aura.position, basePos, ref _auraPosVel, 0.07f);
                _auraYaw = Mathf.SmoothDampAngle(_auraYaw, _p.transform.eulerAngles.y, ref _auraYawVel, 0.12f);
            }
            _aura.rotation = Quaternion.Euler(0f, _auraYaw, 0f);
            // Scale with the player, the way the runes do.
            float ps = _p != null ? _p.transform.localScale.x : 1f;
            _aura.localScale = new Vector3(1f, Mathf.Lerp(0.3f, 1f, grow), 1f) * (1f + flash * 0.06f) * ps;
            // The offset is shared by every ward, since the material is static.
            if (_auraMat != null) _auraMat.mainTextureOffset = new Vector2(Time.time * 0.03f, -Time.time * 0.12f);

            float a = AuraAlpha * (0.85f + 0.15f * Mathf.Sin(Time.time * 2.2f)) * grow * fade;
            if (cracked) a *= 0.55f + 0.2f * Mathf.Sin(Time.time * 9f);
            a = Mathf.Clamp01(a + flash * 0.22f * fade);
            if (_auraRenderer == null) return;
            // Skips drawing when almost invisible.
            _auraRenderer.enabled = a > 0.005f;
            // One block is shared by all wards; it is cleared and refilled before each use.
            if (_block == null) _block = new MaterialPropertyBlock();
            _block.Clear();
            var col = Color.Lerp(AuraTint, Color.white, flash * 0.3f);
            col.a = a;
            _block.SetColor("_Color", col);
            _auraRenderer.SetPropertyBlock(_block);
        }

        // One flame per ward charge, floated clear of the head, so the ward falling is visible
        // where the player is actually looking.
        private void BuildMarks()
        {
            int n;
            Ward.Shown(_p, out n);
            // Always at least one flame and at most three, whatever the count; more charges than
            // three still show as three.
            n = Mathf.Clamp(n, 1, 3);
            for (int i = 0; i < n; i++)
            {
                var g = new GameObject("charge");
                g.transform.SetParent(transform, false);
                var mk = new Mark { T = g.transform, M = Quad(-1), Phase = i * 1.3f };
                g.AddComponent<MeshFilter>().sharedMesh = mk.M;
                var mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterial = MarkMaterial();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                _marks.Add(mk);
            }
        }

        private static Material _markMat;

        private static Material MarkMaterial()
        {
            if (_markMat != null) return _markMat;
            const int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Three strokes: a vertical stem and two slants rising from its middle.
            var segs = new[,] {
                { new Vector2(0.5f, 0.16f), new Vector2(0.5f, 0.84f) },
                { new Vector2(0.5f, 0.50f), new Vector2(0.26f, 0.80f) },
                { new Vector2(0.5f, 0.50f), new Vector2(0.74f, 0.80f) } };
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    var p = new Vector2((x + 0.5f) / s, (y + 0.5f) / s);
                    float d = 9f;
                    for (int i = 0; i < 3; i++)
                        d = Mathf.Min(d, ToSegment(p, segs[i, 0], segs[i, 1]));
                    // Solid core out to a small halfwidth, feathered past it, over a soft glow.
                    float core = 1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01((d - 0.028f) / 0.022f));
                    float ring = (p - new Vector2(0.5f, 0.5f)).sqrMagnitude;
                    float glow = Mathf.Exp(-ring / 0.03f) * 0.22f + Mathf.Exp(-d * d / 0.003f) * 0.3f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(core, glow))));
                }
            tex.Apply(true, true);
            tex.hideFlags = HideFlags.HideAndDontSave;

            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            _markMat = new Material(shader);
            _markMat.name = "RavenWatch ward charges";
            _markMat.mainTexture = tex;
            _markMat.hideFlags = HideFlags.HideAndDontSave;
            _markMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 110;
            return _markMat;
        }

        private static float ToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>The ward added a charge or re-formed: light the charges once.</summary>
        internal void Glint()
        {
            _glintAt = Time.time;
        }

        // Held flames above the shield, one per charge left. A charge that just went out
        // flares and dies, so each one used is visibly consumed.
        private void TickMarks(int shown, float grow, float fade, Camera cam)
        {
            // Marks are placed from the aura transform, so without it there is nothing to anchor
            // to.
            if (_marks.Count == 0 || _aura == null) return;
            const float lift = 2.2f;    // height of the row of flames
            const float gap = 0.36f;    // between adjacent flames
            const float size = 0.36f;
            const float popDur = 0.55f; // the flame flares and dies when a charge is struck

            float ps = _p != null ? _p.transform.localScale.x : 1f;
            var baseP = _aura.position + (Vector3.up * lift + _aura.forward * (Radius * 0.55f)) * ps;
            var right = _aura.right;
            float glint = Mathf.Clamp01(1f - (Time.time - _glintAt) / 0.6f);

            for (int i = 0; i < _marks.Count; i++)
            {
                var mk = _marks[i];
                bool alive = i < shown;
                // Once a flame pops it never comes back, even if the count rises again; PopAt is
                // never reset.
                if (!alive && mk.PopAt < 0f) mk.PopAt = Time.time;
                float pop = mk.PopAt >= 0f ? Mathf.Clamp01((Time.time - mk.PopAt) / popDur) : 0f;

                // Centred on the ward's row, so two charges flank rather than stack to one side.
                float off = (i - (_marks.Count - 1) * 0.5f) * gap * ps;
                var pos = baseP + right * off
                    + Vector3.up * (0.05f * Mathf.Sin(Time.time * 1.6f + mk.Phase) + pop * 0.35f);

                // While popping, a flash of up to 0.6 alpha is added on top, so a flame just going
                // out briefly outshines the rest.
                float a = 0.95f * grow * fade * (1f - pop) + (pop > 0f && pop < 1f ? (1f - pop) * 0.6f : 0f);
                // Brighter with the glint after the ward forms, and whiter as a charge goes out.
                a = Mathf.Clamp01(a + glint * 0.3f * (1f - pop));
                var col = Color.Lerp(MarkColor, Color.white, 0.2f + 0.5f * Mathf.Max(glint, pop > 0f ? 1f - pop : 0f));
                // A finished pop is forced fully transparent.
                col.a = pop >= 1f ? 0f : a;
                for (int v = 0; v < 4; v++) mk.Colors[v] = col;
                mk.M.colors = mk.Colors;

                mk.T.position = pos;
                mk.T.localScale = Vector3.one * size * ps * Mathf.Lerp(0.4f, 1f, grow) * (1f + pop * 1.4f + glint * 0.15f);
                if (cam != null) mk.T.rotation = Quaternion.LookRotation(pos - cam.transform.position);
            }
        }

        private static Mesh Quad(int frame)
        {
            Mesh m = new Mesh();
            // Frame picks one cell of a 4 by 4 atlas, counted from the top-left; frame 5 gives u =
            // 0.25 and v = 0.5. A negative frame maps the whole texture.
            float u = (frame % 4) / 4f, v = 1f - (frame / 4 + 1) / 4f, s = 0.25f;
            if (frame < 0) { u = 0; v = 0; s = 1; }
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                                 new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            m.uv = new[] { new Vector2(u, v), new Vector2(u + s, v), new Vector2(u + s, v + s), new Vector2(u, v + s) };
            // Winding 0,2,1 / 0,3,2 faces away from -z; the billboards are turned with
            // LookRotation from the camera, so this is the side it sees.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Starts clear so nothing shows before the first Update writes colours.
            m.colors = new[] { Color.clear, Color.clear, Color.clear, Color.clear };
            m.RecalculateBounds();
            // Overrides the computed bounds with a 2 unit box, so a billboard that is spun or
            // scaled by its transform is not culled early.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2);
            return m;
        }

        /// <summary>
        /// The ward took a hit from the given direction, with <paramref name="left"/> charges
        /// remaining. The last one scatters the runes.
        /// </summary>
        internal void Hit(Vector3 from, int left)
        {
            // Hits after closing, or with no player, are ignored.
            if (_closing >= 0f || _p == null) return;
            _flashAt = Time.time;
            _shown = left;
            // From is taken as a direction; the effect sits on the ward surface at chest height,
            // scaled with the player.
            Vector3 where = _p.transform.position + (Vector3.up * 1.1f + from * Radius) * _p.transform.localScale.x;
            try
            {
                if (_p.m_perfectBlockEffect != null) _p.m_perfectBlockEffect.Create(where, Quaternion.identity, null);
            }
            catch { }

            // The last charge goes out with a burst along the hit direction, not a hit shove.
            if (left <= 0) { Close(true, from); return; }

            // Each rune near the hit is shoved away; the spring brings it back.
            foreach (var r in _runes)
            {
                var d = r.Pos - where;
                // Only runes within 0.75 of the impact move; others are left to their springs.
                if (d.magnitude < 0.75f) r.Vel += from * 3.5f + Vector3.up * 1.2f + Random.insideUnitSphere;
            }
        }

        private void Close(bool burst, Vector3 from)
        {
            // Close runs once; later calls keep the first closing time.
            if (_closing >= 0f) return;
            _closing = Time.time;
            foreach (var r in _runes)
            {
                if (burst)
                {
                    var side = Vector3.Cross(Vector3.up, from) * Random.Range(-2.5f, 2.5f);
                    r.Vel = from * Random.Range(3f, 6.5f) + side + Vector3.up * Random.Range(0.5f, 2.5f);
                }
                else
                {
                    // Floating out: keep their place, give them a gentle upward drift.
                    r.Vel = Vector3.up * Random.Range(0.3f, 0.9f) + Random.insideUnitSphere * 0.3f;
                }
                // Cancels any loose drift so every rune follows the closing motion.
                r.Loose = -1f;
            }
            if (!burst && _p != null)
                RavenFx.Play("sfx_raven_flap", _p.transform.position + Vector3.up * 1.5f, Quaternion.identity);
        }

        private void Update()
        {
            // Clamped to 0.05 s so a long frame cannot make the springs overshoot and explode.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Dead or gone: end the effect.
            if (_p == null || _p.IsDead())
            {
                // Vector3.forward is only a fallback; a gentle close ignores the direction.
                if (_closing < 0f) Close(false, Vector3.forward);
            }
            else if (_closing < 0f)
            {
                // The returned value is the live charge count; going below the last seen count
                // means a charge was lost.
                int shownLive; int capLive = Ward.Shown(_p, out shownLive);
                if (capLive <= 0) Close(false, _p.transform.forward);
                else
                {
                    if (_shown > capLive) _flashAt = Time.time; // a charge was lost
                    _shown = capLive;
                }
            }

            float fade = 1f;
            float grow = Mathf.Clamp01((Time.time - _born) / GrowSeconds);
            int shownNow;
            // Cracked means the returned count is below the out value from the same call.
            bool cracked = _closing < 0f && _p != null && Ward.Shown(_p, out shownNow) < shownNow;

            if (_closing >= 0f)
            {
                fade = 1f - Mathf.Clamp01((Time.time - _closing) / FadeSeconds);
            }
            else if (_p != null)
            {
                // A warning pulse in the last seconds before the ward runs out.
                float left = Ward.LeftOf(_p);
                // Below 5 seconds left, the pulse speeds up from 6 toward 16 radians per second as
                // time runs out.
                if (left < 5f)
                    fade = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * (6f + (5f - left) * 2f)));
                if (cracked) fade *= 0.6f + 0.15f * Mathf.Sin(Time.time * 9f);
            }

            float glint = Mathf.Clamp01(1f - (Time.time - _flashAt) / 0.35f);
            var basePos = _p != null ? _p.transform.position : transform.position;
            var fwd = _p != null ? _p.transform.forward : Vector3.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            var cam = Utils.GetMainCamera();
            // Scale with the player.
            float ps = _p != null ? _p.transform.localScale.x : 1f;

            foreach (var r in _runes)
            {
                var ang = r.Angle * Mathf.Deg2Rad;
                var circleP = basePos + (fwd * Mathf.Cos(ang) + right * Mathf.Sin(ang)) * (Radius * ps)
                    + Vector3.up * ((r.Height + 0.04f * Mathf.Sin(Time.time * 1.7f + r.Phase)) * ps);

                if (_closing >= 0f)
                {
                    // After closing, runes coast with friction and no spring.
                    r.Vel *= Mathf.Exp(-1.5f * dt);
                    r.Pos += r.Vel * dt;
                }
                else if (r.Loose >= 0f)
                {
                    r.Loose -= dt;
                    r.Pos += r.Vel * dt;
                    // When the drift ends the rune reappears at its spot from zero alpha and fades
                    // back in.
                    if (r.Loose < 0f) { r.Pos = circleP; r.Vel = Vector3.zero; r.Alpha = 0f; }
                }
                else
                {
                    // A huge gap is a teleport, a respawn, or a world warp: pop the glyph to its
                    // place instead of flying it across.
                    if ((r.Pos - circleP).sqrMagnitude > 25f) r.Pos = circleP;
                    // Semi-implicit Euler: velocity first, then position, which keeps the stiff
                    // spring stable at the clamped step.
                    r.Vel += (circleP - r.Pos) * Spring * dt;
                    r.Vel *= Mathf.Exp(-Damping * dt);
                    r.Pos += r.Vel * dt;
                    r.Alpha = Mathf.MoveTowards(r.Alpha, 1f, dt * 1.5f);

                    // An occasional rune drifts loose and floats away a moment, then comes back
                    // - slow and infrequent, so the shield stays a shield.
                    if (grow >= 1f && Random.value < 0.12f * dt)
                    {
                        r.Loose = LooseSeconds;
                        r.Vel = (fwd * Mathf.Cos(ang) + right * Mathf.Sin(ang)) * Random.Range(0.4f, 0.9f)
                            + Vector3.up * Random.Range(0.3f, 0.7f);
                    }
                }

                float a = r.Alpha * fade * Mathf.Lerp(0.3f, 1f, grow);
                if (r.Loose >= 0f) a *= Mathf.Clamp01(r.Loose / LooseSeconds);
                // Alternate runes dim when the ward cracks.
                if (cracked && r.Odd) a *= 0.35f;
                a = Mathf.Clamp01(a * 0.85f + glint * 0.6f);
                var col = Color.Lerp(Ward.Red, Color.white, 0.1f * r.Alpha + glint * 0.5f);
                col.a = a;
                for (int v = 0; v < 4; v++) r.Colors[v] = col;
                r.M.colors = r.Colors;

                r.T.position = r.Pos;
                r.T.localScale = Vector3.one * r.Size * ps * (1f + glint * 0.3f);
                if (cam != null)
                    r.T.rotation = Quaternion.LookRotation(r.Pos - cam.transform.position)
                        * Quaternion.Euler(0f, 0f, r.Spin + 8f * Mathf.Sin(Time.time + r.Phase));
            }
            TickAura(basePos, grow, fade, glint, cracked);

            int markShown;
            TickMarks(_closing >= 0f || _p == null ? 0 : Ward.Shown(_p, out markShown), grow, fade, cam);

            if (_light != null)
            {
                _light.transform.position = basePos + (Vector3.up * 1.1f + fwd * Radius) * ps;
                // While closing, fade applies twice, so the light dies faster than the runes.
                _light.intensity = (LightPower * grow * fade + glint * 0.6f) * (_closing >= 0f ? fade : 1f);
            }

            // Once closed, the whole effect goes after a second and a half.
            if (_closing >= 0f && Time.time - _closing > 1.5f) Destroy(gameObject);
        }

        // Meshes made in code are not freed with their GameObject, so free them here.
        private void OnDestroy()
        {
            foreach (var r in _runes) if (r.M != null) Destroy(r.M);
            if (_auraMesh != null) { Mesh.Destroy(_auraMesh); _auraMesh = null; }
            foreach (var mk in _marks) if (mk.M != null) Destroy(mk.M);
            _marks.Clear();
            _runes.Clear();
            // Deregister, or a stale entry makes For() hand out a dead reference the next cast.
            if (_p != null)
            {
                // Only removes its own entry; a newer look for the same player stays registered.
                if (Looks.TryGetValue(_p, out var cur) && ReferenceEquals(cur, this)) Looks.Remove(_p);
            }
            else
            {
                var stale = new List<Player>();
                // A destroyed player compares equal to null in Unity, so such keys are swept too.
                foreach (var kv in Looks) if (kv.Key == null || ReferenceEquals(kv.Value, this)) stale.Add(kv.Key);
                foreach (var k in stale) Looks.Remove(k);
            }
        }

        private Player _p;
        private Light _light;
        private readonly List<Rune> _runes = new List<Rune>();
        // The ribbon around the player, and its animated vein texture.
        private Transform _aura;
        private Mesh _auraMesh;
        private Renderer _auraRenderer;
        private float _auraYaw, _auraYawVel;
        private Vector3 _auraPosVel;
        private static Material _auraMat;
        private float _born;
        private static MaterialPropertyBlock _block;
        // The row of round flames above the shield, one per ward charge.
        private readonly List<Mark> _marks = new List<Mark>();
        private float _glintAt = -9f;
        private float _closing = -1f;
        private float _flashAt = -9f;
        private int _shown = -1;

        /// <summary>
        /// One live look per player; entries are removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<Player, WardLook> Looks = new Dictionary<Player, WardLook>();
        internal static float Radius = 0.8f;
        // Settle speed and damping of each rune's spring.
        internal static float Spring = 55f;
        internal static float Damping = 6.5f;
        // Rune rows above the feet.
        private static readonly float[] Rows = { 0.6f, 1.08f, 1.56f };
        // Columns per row.
        private static readonly int[] PerRow = { 7, 7, 7 };
        // The translucent aura behind the glyphs.
        internal static float AuraAlpha = 0.12f;
        internal static float LightPower = 0.3f;
        internal static Color AuraTint = new Color(0.85f, 0.42f, 0.38f);
        internal static Color MarkColor = new Color(1f, 0.72f, 0.42f);

        // One held flame, with its own gentle bob out of phase with the rest.
        private sealed class Mark
        {
            public Transform T;
            public Mesh M;
            public float Phase;
            public Color[] Colors = new Color[4];
            public float PopAt = -1f;
        }

        private sealed class Rune
        {
            public Transform T;
            public Mesh M;
            public float Angle;        // around the player
            public float Height;
            public float Size;
            public float Spin;
            public float Phase;        // breathing offset
            public Vector3 Pos;
            public Vector3 Vel;
            public float Alpha;        // arrives gradually
            public bool Odd;
            public Color[] Colors = new Color[4];
            public float Loose = -1f;  // drifting away, then back
        }
    }
}
