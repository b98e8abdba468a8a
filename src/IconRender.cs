/*
 * Renders a Hugin or Munin raven model to a 128×128 transparent sprite for use as an icon. Render
 * builds a temporary stage far above the origin, copies the model from the player's shoulder (or
 * from the raven template), and frames it with its own camera and two lights on a free layer. It
 * photographs the stage twice, once on black and once on white, recovers per-pixel alpha from the
 * difference, then crops and downsamples with Fit and Scale. Global fog and ambient settings are
 * swapped for the shot and restored in finally, and Why records the reason for the last result.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeldaVex;

internal static class IconRender
{
    /// <summary>
    /// Render resolution of the capture; Fit and Scale index the pixel array as Size×Size.
    /// </summary>
    private const int Size = 256;
    private const int Out = 128;

    /// <summary>
    /// Text describing the outcome of the most recent Render call: success with pixel count, or why
    /// it returned null.
    /// </summary>
    internal static string Why = "";

    internal static Sprite Render(bool munin)
    {
        Raven template = Shoulder.Template(munin);
        // A template whose m_isMunin disagrees with the request is treated as not loaded, so the
        // wrong raven is never pictured.
        if (template == null || template.m_visual == null || template.m_isMunin != munin)
        {
            Why = "the raven model is not loaded yet";
            return null;
        }
        int layer = RavenFx.FreeLayer();
        if (layer < 0) { Why = "no free layer"; return null; }

        GameObject stage = new GameObject("RavenWatch_IconStage");
        RenderTexture rt = null;
        bool fog = RenderSettings.fog;
        UnityEngine.Rendering.AmbientMode ambient = RenderSettings.ambientMode;
        Color ambientLight = RenderSettings.ambientLight;
        try
        {
            // подалі від землі
            stage.transform.position = new Vector3(0f, 9000f, 0f);

            // поточна модель з плеча гравця; якщо її немає — шаблон
            GameObject remote = Shoulder.LocalModel(munin);
            // The copy is parented without keeping world position, so it sits at the stage origin.
            GameObject copy = Object.Instantiate(remote != null ? remote : template.m_visual, stage.transform, false);
            AppearMute.Quiet(copy);
            ShoulderPin[] inherited = copy.GetComponentsInChildren<ShoulderPin>(true);
            // Pins are removed immediately rather than at end of frame, so they are gone before
            // the copy is posed and shown.
            foreach (ShoulderPin pin in inherited) Object.DestroyImmediate(pin);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = template.m_visual.transform.localScale;
            copy.SetActive(true);
            Shared.RemoveExclamation(template, copy);
            // With animators off, the copy keeps the pose it was cloned in.
            foreach (Animator a in copy.GetComponentsInChildren<Animator>(true)) a.enabled = false;
            // Only for the template copy: bones scaled to almost zero would collapse their part in
            // the shot, so they are reset to unit scale.
            if (remote == null)
                foreach (Transform t in RavenBones.Of(copy.transform, false))
                    if (t != copy.transform && t.localScale.sqrMagnitude < 1e-6f) t.localScale = Vector3.one;
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);

            Bounds bounds = new Bounds(copy.transform.position, Vector3.zero);
            bool any = false;
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }
                r.enabled = true;
                // Skinned meshes keep updating their bounds even though the camera does not draw
                // them in the frame loop.
                if (r is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
                if (any) bounds.Encapsulate(r.bounds);
                else { bounds = r.bounds; any = true; }
            }
            if (!any) { Why = "the model has no visible parts"; return null; }
            // Bounds under 0.05 or over 10 units across are replaced with a 0.6-unit cube centred
            // 0.3 above the model's origin.
            if (bounds.size.magnitude < 0.05f || bounds.size.magnitude > 10f)
                bounds = new Bounds(copy.transform.position + Vector3.up * 0.3f, Vector3.one * 0.6f);
            // The camera and both lights cull to this one layer, so only objects on the stage
            // appear in the shot.
            foreach (Transform t in stage.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // Три чверті профілю
            Vector3 view = -copy.transform.forward;
            // Rotates the vector facing the model's front by 35° around up and tilts it upward by
            // 0.25 before normalising.
            Vector3 dir = (Quaternion.AngleAxis(-35f, Vector3.up) * view + Vector3.up * 0.25f).normalized;
            GameObject camObject = new GameObject("Cam");
            Camera cam = camObject.AddComponent<Camera>();
            cam.transform.SetParent(stage.transform, false);
            cam.enabled = false;
            cam.cullingMask = 1 << layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = 25f;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            float minHalf = 0.05f;
            float halfSize = Mathf.Max(minHalf, bounds.extents.magnitude);
            // Places the camera so the bounding sphere just fits the 25° view with 2% margin. For
            // example, halfSize 0.5 gives 0.5 / sin 12.5° × 1.02 ≈ 2.36, near ≈ 1.36 and far ≈
            // 3.36.
            float distance = halfSize / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            cam.nearClipPlane = Mathf.Max(0.01f, distance - halfSize * 2f);
            cam.farClipPlane = distance + halfSize * 2f;
            cam.transform.position = bounds.center + dir * distance;
            cam.transform.LookAt(bounds.center);

            Light key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(stage.transform, false);
            key.type = LightType.Directional;
            key.intensity = 1.2f;
            key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer;
            key.transform.rotation = Quaternion.LookRotation(-(dir + Vector3.up * 0.6f + cam.transform.right * 0.5f).normalized);
            Light fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(stage.transform, false);
            fill.type = LightType.Directional;
            fill.intensity = 0.5f;
            fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer;
            fill.transform.rotation = Quaternion.LookRotation(-(dir - cam.transform.right * 0.8f).normalized);

            // Fog and ambient are global scene settings; the finally block puts back the values
            // saved before the try.
            RenderSettings.fog = false;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.45f, 0.45f, 0.48f);

            rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            // Rendering the same frame on black and on white lets opacity be measured from how
            // much the background shows through.
            Color32[] onBlack = Shot(cam, rt, Color.black);
            Color32[] onWhite = Shot(cam, rt, Color.white);
            cam.targetTexture = null;

            Color32[] pix = new Color32[onBlack.Length];
            int solid = 0;
            for (int i = 0; i < pix.Length; i++)
            {
                // For colour c at opacity α, black gives αc and white gives αc + (1−α)·255, so the
                // summed difference over 765 equals 1−α. For example, c=(200,100,0) at α=0.5 gives
                // about (100,50,0) and (228,178,128), so α ≈ 0.498 and r ≈ 100/0.498 ≈ 201.
                float alpha = 1f - (onWhite[i].r - onBlack[i].r + onWhite[i].g - onBlack[i].g + onWhite[i].b - onBlack[i].b) / 765f;
                alpha = Mathf.Clamp01(alpha);
                if (alpha < 0.01f) pix[i] = new Color32(0, 0, 0, 0);
                else
                {
                    solid++;
                    pix[i] = new Color32((byte)Mathf.Min(255f, onBlack[i].r / alpha), (byte)Mathf.Min(255f, onBlack[i].g / alpha),
                        (byte)Mathf.Min(255f, onBlack[i].b / alpha), (byte)(alpha * 255f));
                }
            }
            // Too few covered pixels means the model was not in view; the icon is rejected.
            if (solid < 163)
            {
                Why = "the picture came out empty (" + solid + " pixels, model from " + (remote != null ? "the shoulder" : "the template") + ")";
                return null;
            }

            pix = Fit(pix);
            Texture2D tex = new Texture2D(Out, Out, TextureFormat.RGBA32, false);
            // The texture and sprite are hidden and not saved with the scene, so the caller owns
            // them.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(pix);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, Out, Out), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = munin ? "RavenWatch_MuninModelIcon" : "RavenWatch_HuginModelIcon";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Why = "ok (" + solid + " pixels, model from " + (remote != null ? "the shoulder" : "the template") + ")";
            return sprite;
        }
        catch (Exception ex) { Why = "error: " + ex.Message; return null; }
        finally
        {
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = ambient;
            RenderSettings.ambientLight = ambientLight;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            // The stage owns the copy, the camera and the lights, so destroying it removes them
            // all. This runs on every early return as well.
            Object.Destroy(stage);
        }
    }

    // Силует у центр і на весь кадр
    private static Color32[] Fit(Color32[] px)
    {
        int minX = Size, minY = Size, maxX = -1, maxY = -1;
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                if (px[y * Size + x].a > 8)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        if (maxX < 0) return Scale(px, 0, 0, Out * 2f);
        float side = Mathf.Max(maxX - minX + 1, maxY - minY + 1) * 1.08f;
        float cx = (minX + maxX + 1) * 0.5f;
        float cy = (minY + maxY + 1) * 0.5f;
        return Scale(px, cx - side * 0.5f, cy - side * 0.5f, side);
    }

    /// <summary>
    /// Resamples a square of the given side, starting at (x0, y0), down to Out×Out. Each output
    /// pixel averages taps×taps samples, with taps = ceil(side/Out) clamped to 1–4; for example,
    /// side 276 gives step ≈ 2.16 and 3×3 taps.
    /// </summary>
    private static Color32[] Scale(Color32[] px, float x0, float y0, float side)
    {
        Color32[] outPix = new Color32[Out * Out];
        float step = side / Out;
        int taps = Mathf.Clamp(Mathf.CeilToInt(step), 1, 4);
        for (int y = 0; y < Out; y++)
            for (int x = 0; x < Out; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                int total = 0;
                for (int dy = 0; dy < taps; dy++)
                    for (int dx = 0; dx < taps; dx++)
                    {
                        int sx = Mathf.FloorToInt(x0 + (x + (dx + 0.5f) / taps) * step);
                        int sy = Mathf.FloorToInt(y0 + (y + (dy + 0.5f) / taps) * step);
                        total++;
                        // Samples outside the source still count in total, so crop area beyond the
                        // image becomes transparent and thins edge alpha.
                        if (sx < 0 || sy < 0 || sx >= Size || sy >= Size) continue;
                        Color32 s = px[sy * Size + sx];
                        float cover = s.a / 255f;
                        // Colour is weighted by each sample's alpha and divided back by the summed
                        // alpha, so transparent samples do not darken edges.
                        r += s.r * cover; g += s.g * cover; b += s.b * cover; a += cover;
                    }
                if (a <= 0f) outPix[y * Out + x] = new Color32(0, 0, 0, 0);
                else outPix[y * Out + x] = new Color32(
                    (byte)Mathf.Min(255f, r / a), (byte)Mathf.Min(255f, g / a), (byte)Mathf.Min(255f, b / a),
                    (byte)Mathf.Min(255f, a / total * 255f));
            }
        return outPix;
    }

    /// <summary>
    /// Renders the camera over the given background and reads the result back. ReadPixels copies
    /// from RenderTexture.active, so the target is made active first and the previous one restored
    /// afterwards.
    /// </summary>
    private static Color32[] Shot(Camera cam, RenderTexture rt, Color background)
    {
        cam.backgroundColor = background;
        cam.Render();
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D snapshot = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        snapshot.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        snapshot.Apply();
        RenderTexture.active = previous;
        Color32[] pix = snapshot.GetPixels32();
        Object.Destroy(snapshot);
        return pix;
    }
}
