/*
 * Has the shoulder ravens react to weather around the player. Tick runs once per second and
 * compares this second's wet and cold states with the last ones. It acts only on changes: drying
 * off may make the ravens shake, and getting cold may bring a remark. Each reaction has its own
 * PauseMinutes cooldown. Fluffed is a separate check of whether the birds should look fluffed now:
 * near heat, or out in the cold without shelter.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class WorldReact
{
    internal static float ShakeChance = 0.6f;
    internal static float ShakeSay = 0.3f;
    internal static float ColdSay = 0.3f;
    internal static float PauseMinutes = 10f;

    private static bool _wasWet;
    private static bool _wasCold;
    private static float _shakeFree;       // коли йому можна знов струшуватись
    private static float _coldFree;
    private static float _next;

    internal static bool Fluffed(Player pl)
    {
        if (pl == null)
        {
            return false;
        }

        // A heat area within radius 1 makes the birds fluffed even in warm weather, because this
        // check comes before the weather test.
        if (EffectArea.IsPointInsideArea(pl.transform.position, EffectArea.Type.Heat, 1f) != null)
        {
            return true;
        }

        // With no EnvMan the birds are never fluffed unless near heat.
        if (!(EnvMan.instance != null) || (!EnvMan.IsCold() && !EnvMan.IsFreezing()))
        {
            return false;
        }

        return !pl.InShelter();
    }

    internal static void Tick(Player p)
    {
        if (p == null || EnvMan.instance == null || Time.time < _next)
        {
            return;
        }

        _next = Time.time + 1f;
        // Rain counts only when the player is neither indoors nor underground, so walking inside
        // also counts as drying off.
        bool flag = EnvMan.IsWet() && !Senses.Indoors && !Senses.Underground;
        bool flag2 = (EnvMan.IsCold() || EnvMan.IsFreezing()) && !p.InShelter();
        // Fires on the wet-to-dry change only. If the cooldown blocks it, _wasWet still updates
        // below, so that drying off is lost and not retried.
        if (_wasWet && !flag && Time.time >= _shakeFree)
        {
            Shake(p);
        }
        if (flag2 && !_wasCold && Time.time >= _coldFree)
        {
            // The cooldown starts even when the 30% roll gives no line. With PauseMinutes 10 that
            // is 600 seconds.
            _coldFree = Time.time + PauseMinutes * 60f;
            if (Random.value < ColdSay)
            {
                Say(p, "world_cold");
            }
        }

        _wasWet = flag;
        _wasCold = flag2;
    }

    private static void Shake(Player p)
    {
        // The cooldown starts before the rolls, so it applies even if no raven ends up shaking.
        _shakeFree = Time.time + PauseMinutes * 60f;
        bool flag = false;
        // i=0 asks for Hugin's model and i=1 for Munin's. Each bird with ShoulderLife rolls
        // ShakeChance on its own.
        for (int i = 0; i < 2; i++)
        {
            GameObject gameObject = Shoulder.ModelOf(p, i == 1);
            ShoulderLife component = gameObject != null ? gameObject.GetComponent<ShoulderLife>() : null;
            if (!(component == null) && !(Random.value >= ShakeChance))
            {
                component.ShakeNow();
                flag = true;
            }
        }

        // A line is possible only if at least one bird actually shook.
        if (flag && Random.value < ShakeSay)
        {
            Say(p, "world_shake");
        }
    }

    private static void Say(Player p, string tag)
    {
        bool flag = Shoulder.ModelOf(p) != null; // Hugin
        bool flag2 = Shoulder.ModelOf(p, munin: true) != null; // Munin
        // Uses the Shoulder voice, unlike WorldNotice, which asks Director for the Event voice.
        if (!flag && !flag2 || !Director.May(Director.Voice.Shoulder))
        {
            return;
        }

        // With both birds present a coin flip picks the speaker; otherwise the one present speaks.
        bool munin = flag && flag2 ? Random.value < 0.5f : flag2;
        string text = Satiety.Say(p, munin, tag);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        RavenSkills.SayFromShoulder(p, munin, text);
        Director.Spoke(Director.Voice.Shoulder, RavenSpeech.ReadSeconds(text));
    }
}
