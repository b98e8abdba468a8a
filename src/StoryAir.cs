/*
 * Turns one-line sky commands into effects on the local screen: forced weather, lightning strikes,
 * one of Thor's flying things, and camera shake. Play either runs a line here or sends it through
 * a routed RPC, so clients that have called RegisterRpcs run the same line through Do. Do reads
 * the first word and hands the rest to the matching effect. Bolts run as a coroutine on a Runner
 * object that Need creates on demand, and that Runner also hands the sky back once forced weather
 * runs out. The lightning crack and the Thor object are each looked up once and then cached.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace WeldaVex;

internal static class StoryAir
{
    /// <summary>
    /// The RPC name, also reused as the name of the Runner's GameObject.
    /// </summary>
    private const string Rpc = "RavenWatch_StoryAir";

    private class Runner: MonoBehaviour
    {
        /// <summary>
        /// Clears forced weather once Time.time passes _weatherUntil; -1 means no deadline is
        /// pending, so nothing is reset each frame.
        /// </summary>
        private void Update()
        {
            if (_weatherUntil > 0f && Time.time >= _weatherUntil && EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("");
                _weatherUntil = -1f;
            }
        }
    }
    private static Runner _run;

    private static GameObject _crack;
    /// <summary>
    /// Set only once a scene was there to search, so a null _crack after it means "not found", not
    /// "not yet looked".
    /// </summary>
    private static bool _crackLooked;
    private static ThorFly _thor;
    private static bool _thorSought;
    private static float _weatherUntil = -1f;

    // Thor's things fly in beside the sight line, far out enough to cross it.
    internal static float ThorHeight = 110f;
    internal static float ThorAside = 160f;
    internal static float ThorAhead = 140f;
    /// <summary>
    /// Starts far in the past so the first "thor" is never held back by the three-second wait.
    /// </summary>
    private static float _thorAt = -100f;

    private const int MaxBolts = 12;
    internal static float BoltHeight = 90f;

    /// <summary>
    /// Camera facing, else the player's, flattened onto the ground; a near-vertical view leaves
    /// almost nothing, so it falls back to world forward.
    /// </summary>
    private static Vector3 Look()
    {
        var v = GameCamera.instance != null ? GameCamera.instance.transform.forward : Player.m_localPlayer != null ? Player.m_localPlayer.transform.forward : Vector3.forward;
        v.y = 0f;
        return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
    }

    internal static void RegisterRpcs()
    {
        // "air <line>": everyone who reads the story sees the same sky.
        ZRoutedRpc.instance.Register<string>(Rpc, (long _, string line) =>
        {
            try { Do(line); }
            catch (Exception e) { Story.Log("air: " + e.Message); }
        });
    }

    internal static void Play(string line, bool all)
    {
        // With no routed RPC system yet, the line still plays here instead of being lost.
        if (all && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, line);
        else
            Do(line);
    }

    internal static void Do(string line)
    {
        var p = Player.m_localPlayer;
        // Empty words are dropped, so doubled spaces change nothing; an unknown first word falls
        // through and does nothing.
        var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        switch (w[0])
        {
            case "weather":
                // A Valheim environment name, or "off" to hand the sky back;
                // it lasts a minute unless the next word says otherwise.
                if (EnvMan.instance == null || w.Length < 2) return;
                if (w[1] == "off")
                {
                    EnvMan.instance.SetForceEnvironment("");
                    _weatherUntil = -1f;
                    return;
                }
                EnvMan.instance.SetForceEnvironment(w[1]);
                // The third word sets the length in seconds, clamped to 1..600: "weather X 5000"
                // lasts 600, "weather X 0" lasts 1, a non-number gives 60.
                _weatherUntil = Time.time + Mathf.Clamp(w.Length > 2 ? F(w[2], 60f) : 60f, 1f, 600f);
                // The Runner must exist for its Update to clear the weather when time is up.
                Need();
                return;
            case "bolt":
                if (p == null || w.Length < 2) return;
                // "near" and "ahead" centre on the player and read the count from the third word;
                // anything else is read as x y z, then count, then spread, e.g. "bolt 10 0 20 3
                // 50" gives three strikes within 50 of (10,0,20).
                bool near = w[1] == "near" || w[1] == "ahead";
                bool ahead = w[1] == "ahead";
                int n = near
                    ? (w.Length > 2 ? (int)F(w[2], 1f) : 1)
                    : (w.Length > 4 ? (int)F(w[4], 1f) : 1);
                // The cast truncates ("2.9" gives 2), then zero, negative or huge counts are held
                // to 1..12.
                n = Mathf.Clamp(n, 1, MaxBolts);
                float spread = !near && w.Length > 5 ? Mathf.Clamp(F(w[5], 0f), 0f, 200f) : 0f;
                var at = near ? p.transform.position : new Vector3(F(w[1], 0f), F(w[2], 0f), F(w[3], 0f));
                Need();
                // Need comes first because _run is null until something asks for it.
                _run.StartCoroutine(Bolts(at, n, near, spread, ahead));
                return;
            case "thor":
                // One of Thor's own things, steered in from beside the sight
                // line.
                if (Time.time - _thorAt < 3f) return;
                _thorAt = Time.time;
                Thor(p);
                return;
            case "shake":
                if (GameCamera.instance != null && p != null)
                    GameCamera.instance.AddShake(p.transform.position, 50f, w.Length > 1 ? F(w[1], 0.5f) : 0.5f);
                return;
        }
    }

    // `n` strikes `near` the player, or in a `spread`-long patch around `at`,
    // each aimed in front of the watcher when `ahead` (a bolt behind them can
    // never be seen).
    private static IEnumerator Bolts(Vector3 at, int n, bool near, float spread, bool ahead)
    {
        // Each strike waits 0.35 to 1.1 seconds before the next one.
        for (int i = 0; i < n; i++)
        {
            var spot = at;
            if (ahead)
            {
                var p = Player.m_localPlayer;
                // Read again for every strike, so bolts follow a moving watcher; the strike lands
                // 30 to 60 out, within 35 degrees of Look.
                if (p != null) spot = p.transform.position;
                spot += Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * Look() * UnityEngine.Random.Range(30f, 60f);
            }
            else if (near)
            {
                // Normalizing puts each strike on a ring 25 to 70 from the player, never right on
                // top of them.
                var r = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(25f, 70f);
                spot += new Vector3(r.x, 0f, r.y);
            }
            else if (spread > 0f)
            {
                var r = UnityEngine.Random.insideUnitCircle * spread;
                spot += new Vector3(r.x, 0f, r.y);
            }
            // Without a zone system the given height stays as it is.
            spot = Ground(spot);
            Bolt(spot);
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.35f, 1.1f));
        }
    }

    internal static void Bolt(Vector3 ground)
    {
        // The column is drawn on its own; the game's bolt is the crack left
        // on the world where it falls.
        BindFx.SkyBolt(ground, BoltHeight);
        var crack = Crack();
        if (crack == null) return;
        var go = new GameObject("RavenWatch_StoryBolt");
        // Kept inactive while the copy's damage area, network view and colliders are removed, so
        // none of them start; only the look is left.
        go.SetActive(false);
        go.transform.position = ground;
        var spot = UnityEngine.Object.Instantiate(crack, ground, Quaternion.identity, go.transform);
        foreach (var a in spot.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(a);
        foreach (var z in spot.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(z);
        foreach (var c in spot.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        go.SetActive(true);
        // The whole strike, holder and copy, is gone six seconds later.
        UnityEngine.Object.Destroy(go, 6f);
    }

    private static GameObject Crack()
    {
        if (_crackLooked) return _crack;
        // Returns without marking the search as done, so a later call can try again once a scene
        // exists.
        if (ZNetScene.instance == null) return null;
        _crackLooked = true;
        var inc = ZNetScene.instance.GetPrefab("incinerator");
        var comp = inc != null ? inc.GetComponent<Incinerator>() : null;
        _crack = comp != null ? comp.m_lightingAOEs : null;
        if (_crack == null) Story.Log("air: the obliterator's lightning not found — bolts without its crack");
        return _crack;
    }

    private static void Thor(Player p)
    {
        if (p == null) return;
        if (_thor == null && !_thorSought)
        {
            // The first ThorFly among the loaded things; there may be none.
            _thorSought = true;
            foreach (var t in Resources.FindObjectsOfTypeAll<ThorFly>()) { _thor = t; break; }
        }
        if (_thor == null) { Story.Log("air: no Thor among the game's things"); return; }
        var look = Look();
        // Level and at right angles to the view, with the side picked at random for each call.
        var side = Vector3.Cross(Vector3.up, look) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
        // It starts on the far side and faces along side, so its path crosses in front of the
        // watcher.
        var pos = p.transform.position + look * ThorAhead - side * ThorAside + Vector3.up * ThorHeight;
        // A copy, so the found one is left as it is; it lives at least long
        // enough to cross the sight line.
        var go = UnityEngine.Object.Instantiate(_thor.gameObject, pos, Quaternion.LookRotation(side, Vector3.up));
        go.SetActive(true);
        var fly = go.GetComponent<ThorFly>();
        // Life is at least the time to travel 2 × ThorAside at m_speed, with speed floored at 1:
        // 320 / 20 gives 16 seconds.
        if (fly != null) fly.m_ttl = Mathf.Max(fly.m_ttl, ThorAside * 2f / Mathf.Max(1f, fly.m_speed));
    }

    private static Vector3 Ground(Vector3 at)
    {
        if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    private static float F(string s, float def)
    {
        float f;
        // Invariant culture makes "0.5" read the same on every machine; anything unreadable gives
        // def.
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : def;
    }

    private static void Need()
    {
        if (_run != null) return;
        var go = new GameObject(Rpc);
        // Survives scene loads, so coroutines and the weather reset are not cut off.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _run = go.AddComponent<Runner>();
    }
}
