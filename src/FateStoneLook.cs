using UnityEngine;

namespace WeldaVex
{
    /// <summary>The fate stone's look: a plain stone of the game, tinted violet and softly glowing.</summary>
    internal static class FateStoneLook
    {
        internal static readonly Color Violet = new Color(0.62f, 0.38f, 0.95f);

        internal static void Dress(GameObject go)
        {
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                {
                    if (m.HasProperty("_Color")) m.color = Color.Lerp(m.color, Violet, 0.7f);
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", Violet * 0.35f); }
                }
        }
    }
}
