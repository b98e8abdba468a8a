/*
 * Plays an occasional petting gesture on a shoulder raven while the local player stands still and
 * calm. Tick measures the player's speed from position changes. Any movement or busy state resets
 * the stillness clock. Once the player has been still long enough, a randomized timer calls
 * Stroke. Stroke picks a seated bird, weighted by a mood value, and triggers the gesture, a
 * reaction, a habit update and sometimes a spoken line.
 */
using UnityEngine;

namespace WeldaVex;
internal static class Pet
{
    internal static float StillAfter = 25f, EveryMin = 70f, EveryMax = 160f, SayChance = .4f, StillSpeed = .25f;

    private static float _next, _stillSince = -1f, _look, _lookedAt;
    private static Vector3 _lastPos;

    internal static void Tick()
    {
        if (Time.time < _look) return;  // дуже повільне піляння: гладять, а не автомат
        _look = Time.time + .25f;
        var p = Player.m_localPlayer;
        if (p == null || !RavenSkills.Animations) { _stillSince = -1f; return; }
        var pos = p.transform.position;
        float dt = Time.time - _lookedAt;
        // Speed is trusted only when the previous sample is under 2 s old, so after a gap it
        // counts as 0. Example: moving 0.1 units in 0.25 s gives 0.4, which is above 0.25 and
        // resets stillness.
        float speed = dt > 0f && dt < 2f ? (pos - _lastPos).magnitude / dt : 0f;
        _lastPos = pos; _lookedAt = Time.time;
        if (!Calm(p) || speed > StillSpeed) { _stillSince = -1f; return; }
        // The first calm, still sample starts the clock, and the first stroke comes 25 to 35 s
        // later.
        if (_stillSince < 0f) { _stillSince = Time.time; _next = Time.time + StillAfter + UnityEngine.Random.Range(0f, 10f); return; }
        if (Time.time < _next) return;
        // The timer is rescheduled before Stroke runs, so a refused gesture still waits the full
        // 70 to 160 s.
        _next = Time.time + UnityEngine.Random.Range(EveryMin, EveryMax);
        Stroke(p);
    }

    private static bool Calm(Player p)
    {
        if (p.IsDead() || !p.IsOnGround() || p.InWater() || p.IsAttached() || p.IsRiding() || p.InAttack() || p.IsBlocking()
            || p.InDodge() || p.IsCrouching() || p.InEmote() || p.IsSitting()) return false;
        return !OdinWings.Flying() && !Beast.On() && !FateRite.Busy && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }

    private static void Stroke(Player p)
    {
        bool a = Sits(p, false), b = Sits(p, true);
        if (!a && !b) return;
        float wa = a ? Norov.PetW(RavenSeat.On(p, false)) : 0f, wb = b ? Norov.PetW(RavenSeat.On(p, true)) : 0f;
        // When both birds sit, Munin is chosen with probability wb/(wa+wb), so wa=1 and wb=3 give
        // 75%.
        bool munin = a && b ? UnityEngine.Random.value * (wa + wb) < wb : b;
        if (!BodyClips.Gesture(p, munin, "pet_", Gestures.Pri.Ambient)) return;
        var life = Shoulder.LifeOf(p, munin);
        if (life != null && life.SitNew) life.SitDirectorNow.React(life, "Підставляє шию", .5f);
        Habits.Stroked(p, munin);
        if (UnityEngine.Random.value < SayChance) PerkFx.Say(munin, "petted", 1f);
    }

    /// <summary>
    /// A bird counts only when it has a life with SitNew set and its model's director reports Sit.
    /// </summary>
    private static bool Sits(Player p, bool munin)
    {
        var life = Shoulder.LifeOf(p, munin);
        return life != null && life.SitNew && AnimDirector.Of(Shoulder.ModelOf(p, munin)) == RavenAct.Sit;
    }
}
