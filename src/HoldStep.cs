using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

// A vigil: started at night by the rune stake, then held inside the circle until
// the full time has been counted. Stepping out pauses the count; losing the run
// resets the vigil so it has to be started again.
internal sealed class HoldStep : ErrandStep
{
    private const int Unit = 10; // seconds credited per counted tick
    private const float Seen = 80f; // within this distance of the rim the ring and the stake are shown

    private string _slot = "";
    private int _n = 180; // total seconds by the stake
    private float _radius = 10f;
    private float _sat;
    // time of the previous tick; the step between two ticks is capped at 2 s
    private float _last;
    private bool _outTold; // we already told this vigil you stepped out, so it isn't said again

    protected override void Read()
    {
        _slot = Arg(1, "");
        // Rounds down to whole ten-second units, at least one: 185 becomes 180, 7 becomes 10, so
        // the count always lands exactly on the total.
        _n = Mathf.Max(Unit, ArgI(2, 180) / Unit * Unit);
        // Radii under 6 are raised to 6 so the circle stays wide enough to stand in.
        _radius = Mathf.Max(6f, Errands.F(Arg(3, "10"), 10f));
    }

    internal override int Need => _n;
    /// <summary>
    /// The vigil gets its own hold time plus half a game day to wait for night; with 180 s and a
    /// 1800 s day that is 1080 s.
    /// </summary>
    internal override float Wait => _n + Power.GameDaySeconds() * 0.5f;
    private static string Key(int i) => "hold" + i;
    /// <summary>
    /// The started flag lives in the run's marks rather than a field, so it is kept with the run
    /// and cleared with it.
    /// </summary>
    private static bool Begun(ErrandRun r, int i) => r.Mark(Key(i)).Length > 0;

    internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
    {
        radius = _radius;
        at = Vector3.zero;
        return r.Slot.TryGetValue(_slot, out var coords) && ErrandSteps.Point(coords, out at);
    }

    // how far outside the circle the player stands; zero or less is inside
    private float Off(ErrandRun r, int i, Player p)
    {
        // With no player or no place, the player counts as infinitely far out: never inside, and
        // the ring is never shown.
        if (p == null || !Where(r, i, out var at, out var radius)) return float.MaxValue;
        var d = p.transform.position - at;
        d.y = 0f;
        return d.magnitude - radius;
    }

    internal override string ActLabel(ErrandRun r, int i, Player p, out string why)
    {
        why = null;
        // No button once the vigil is done, already started, or there is no player; otherwise the
        // label is offered with a reason why it is not yet allowed.
        if (r.Count[i] >= _n || Begun(r, i) || p == null) return "";
        if (Off(r, i, p) > 0f) why = Lang.T("у колі варти");
        else if (!EnvMan.IsNight()) why = Lang.T("уночі");
        return Lang.T("Почати варту");
    }

    internal override string Act(ErrandRun r, int i, Player p)
    {
        r.SetMark(Key(i), "1");
        // A fresh start drops any leftover fraction of a unit and lets the step-out warning be
        // said again.
        _sat = 0f;
        _outTold = false;
        RavenMsg.Center(p, Lang.T("Варта почалася. Звірі йдуть хвилями — тримай коло до кінця і не помри."), 1);
        return null;
    }

    internal override bool Tick(ErrandRun r, int i, Player p)
    {
        var now = Time.time;
        // The first tick credits nothing, and a long gap (a pause or a load) gives at most 2 s, so
        // a stall can't count as time held.
        var dt = _last > 0f ? Mathf.Min(2f, now - _last) : 0f;
        _last = now;
        // _last is updated before these returns, so the step measured after a skipped tick is
        // still capped at 2 s.
        if (p == null || r.Count[i] >= _n || !Where(r, i, out var at, out var radius)) return false;
        var off = Off(r, i, p);
        // near the circle, show its rim and the stake
        if (off < Seen) { RuneRing.Want(at, radius); RuneRing.WantStake(at); }
        // The ring shows before the start so the stake can be found; waves and counting happen
        // only once begun.
        if (!Begun(r, i)) return false;
        var inside = off <= 0f;
        // Waves run even outside the circle, which keeps them wanted this frame; Run itself spawns
        // nothing while the player is out.
        HoldWaves.Run(p, at, radius, inside);
        if (!inside)
        {
            if (!_outTold) { _outTold = true; RavenMsg.Center(p, Lang.T("Варта на паузі: повернись у коло."), 1); }
            return false;
        }
        _outTold = false;
        _sat += dt;
        // Time inside builds up in _sat and is credited only as whole units, with the remainder
        // carried over: 10.7 s gives one unit and keeps 0.7.
        if (_sat < Unit) return false;
        _sat -= Unit;
        // Capped at the total, so the count never goes past it.
        r.Count[i] = Mathf.Min(_n, r.Count[i] + Unit);
        if (r.Count[i] >= _n) HoldWaves.End();
        return true;
    }

    internal override bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
    {
        // Only a death during a begun, unfinished vigil resets it; a finished vigil stays done.
        if (type != Ev.Death || !Begun(r, i) || r.Count[i] >= _n) return false;
        r.SetMark(Key(i), "");
        r.Count[i] = 0;
        HoldWaves.End();
        // The reset is saved at once, so a reload can't bring back the lost progress.
        Errands.Keep(Player.m_localPlayer, r);
        if (Player.m_localPlayer != null)
            RavenMsg.Center(Player.m_localPlayer, Lang.T("Варту зірвано. Почни її знову, уночі, біля рунного кілка."), 1);
        return false;
    }

    internal override string Describe(ErrandRun r, int i, Player p)
    {
        if (r.Count[i] >= _n) return Lang.T("Варту відстояно");
        // Minutes, rounded and at least 1: 180 s shows as 3, 30 s as 1.
        var min = Mathf.Max(1, Mathf.RoundToInt(_n / 60f));
        if (!Begun(r, i))
            return Lang.F("Вартуй уночі в рунному колі — {0} хв; почни біля кілка посередині. Звірі цього краю нападатимуть хвилями, щораз більше", min);
        // The count shows whole minutes rounded down, so 170 of 180 s reads 2 / 3.
        var at = Lang.F("Варта: {0} / {1} хв", r.Count[i] / 60, min);
        return Off(r, i, p) > 0f ? at + Lang.T(" (на паузі — повернись у коло)") : at;
    }
}

// The waves of a vigil. While the player holds the circle, creatures of the
// stretch's tier (capped by the player's progress) spawn around it in growing
// waves, never more than MaxAlive at once. They hunt the player and carry the
// player's id.
internal static class HoldWaves
{
    internal static float Gap = 30f;
    internal static int MaxAlive = 8;

    private static readonly List<Character> Alive = new();
    private static bool _on;
    private static bool _wanted;
    private static float _next;
    private static int _wave;

    internal static void Run(Player p, Vector3 at, float radius, bool inside)
    {
        _wanted = true;
        // A new run of waves waits 5 s before the first, then Gap seconds between later ones.
        if (!_on) { _on = true; _wave = 0; _next = Time.time + 5f; }
        // Dead or destroyed creatures stop counting toward MaxAlive.
        Alive.RemoveAll(c => c == null || c.IsDead());
        if (!inside || Time.time < _next || Alive.Count >= MaxAlive) return;
        if (ZNetScene.instance == null || WorldGenerator.instance == null) return;
        // The timer is reset before the pool check, so a tier with no creatures waits a full gap
        // before it is tried again.
        _next = Time.time + Gap;
        _wave++;
        // Tier is the lower of the place's biome tier and the player's progress, with progress
        // capped at 7.
        var tier = Mathf.Min(Champions.TierOf(WorldGenerator.instance.GetBiome(at)), Mathf.Min(Stage.Of(p), 7));
        var pool = Champions.Plain(tier);
        if (pool.Count == 0) return;
        // Waves grow by one every second wave (1, 2, 2, 3, 3…) and never fill past MaxAlive.
        var count = Mathf.Min(MaxAlive - Alive.Count, 1 + _wave / 2);
        for (var n = 0; n < count; n++)
        {
            var prefab = ZNetScene.instance.GetPrefab(pool[Random.Range(0, pool.Count)]);
            if (prefab == null) continue;
            // About one creature in seven comes at level 2.
            SpawnOne(p, prefab, at, radius, Random.value < 0.15f ? 2 : 1);
        }
    }

    private static void SpawnOne(Player p, GameObject prefab, Vector3 at, float radius, int level)
    {
        var waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // Up to 12 spots in a ring 12–22 m beyond the rim are tried; if all are water or lava,
        // nothing spawns.
        for (var tries = 0; tries < 12; tries++)
        {
            var angle = Random.Range(0f, Mathf.PI * 2f);
            var dist = radius + Random.Range(12f, 22f);
            var pos = at + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * dist;
            if (ZoneSystem.instance == null) return;
            ZoneSystem.instance.GetGroundData(ref pos, out _, out _, out _, out var hm);
            // Spots below or just above the water line are skipped, so nothing spawns in the sea.
            if (pos.y < waterLevel + 0.5f) continue;
            if (hm != null && WorldGenerator.IsAshlands(pos.x, pos.z) && hm.GetLava(pos) > 0.05f) continue;
            pos.y += 0.5f;
            var go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();
            var zv = go.GetComponent<ZNetView>();
            // A prefab without a Character or network view is destroyed and not retried.
            if (c == null || zv == null || !zv.IsValid()) { Object.Destroy(go); return; }
            zv.GetZDO().Set("RavenWatch_arena", p.GetPlayerID());
            // Not persistent, so creatures left over are not saved into the world.
            zv.GetZDO().Persistent = false;
            if (level > 1) c.SetLevel(level);
            var ai = c.GetBaseAI();
            if (ai != null) ai.SetHuntPlayer(true);
            Alive.Add(c);
            return;
        }
    }

    // called after each frame's ticks: if no vigil asked for waves this frame, they end
    internal static void Late()
    {
        // Ticks call Run, which sets _wanted; a frame with no call ends the waves, so leaving or
        // dropping the errand clears them.
        if (!_wanted && _on) End();
        _wanted = false;
    }

    internal static void End()
    {
        _on = false;
        foreach (var c in Alive)
        {
            var zv = c != null ? c.GetComponent<ZNetView>() : null;
            if (zv == null || !zv.IsValid() || c.IsDead()) continue;
            // Ownership is claimed first so the networked destroy is allowed for creatures owned
            // by another peer.
            if (!zv.IsOwner()) zv.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
        Alive.Clear();
    }
}
