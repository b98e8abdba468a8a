using UnityEngine;

namespace WeldaVex;

// The feathers while Hugin's spell lasts: a trail beneath the player's feet
// that starts with the spell and is ended when it goes.
internal static class LeapFeathers
{
    private static ParticleSystem _fx;
    private static Material _mat;

    internal static void Update(Player p, bool on)
    {
        // A trail is created only once while the spell holds and ended once when it goes, so
        // trails never pile up.
        if (on && _fx == null) _fx = Feathers.FeetTrail(p);
        else if (!on && _fx != null)
        {
            Feathers.EndTrail(_fx);
            _fx = null;
        }
    }

    // The wisp's particle material, or a plain sprite material if the wisp has none.
    internal static Material Material() => Mat();

    private static Material Mat()
    {
        if (_mat != null) return _mat;
        GameObject wisp = RavenLight.Wisp();
        if (wisp != null)
            foreach (ParticleSystemRenderer r in wisp.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r.sharedMaterial != null) return _mat = r.sharedMaterial;
        Shader s = Shader.Find("Sprites/Default");
        // The created material is cached too, so it is made only once.
        if (s != null) _mat = new Material(s);
        return _mat;
    }
}
