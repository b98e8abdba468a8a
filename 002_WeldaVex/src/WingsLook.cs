/*
 * Every 0.25 s, adds a feather trail to each player for whom OdinWings.Shown is true, and another
 * to that player's Hugin shoulder model. Trails stay in Looks per player. The Hugin trail is
 * replaced whenever the model object changes. Trails are ended and entries removed when showing
 * stops, when a player's object is destroyed, or on CloseAll.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class WingsLook
    {
        private static readonly Dictionary<Player, Look> Looks = new Dictionary<Player, Look>();
        private sealed class Look { public ParticleSystem Hugin, Self; public GameObject HuginModel; }

        private static float _next;
        internal static void Tick()
        {
            if (Time.time < _next) return;     // свою роботу не треба щокадр
            _next = Time.time + 0.25f;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                bool show = OdinWings.Shown(p);
                Looks.TryGetValue(p, out var l);
                if (!show)
                {
                    if (l != null) { End(l); Looks.Remove(p); }
                    continue;
                }
                if (l == null)
                {
                    Looks[p] = l = new Look { Self = Feathers.Trail(p.transform) };
                }

                var huginModel = Shoulder.ModelOf(p, munin: false);
                // A changed or missing model ends the old Hugin trail before a new one is
                // attached.
                if (huginModel != l.HuginModel)
                {
                    Feathers.EndTrail(l.Hugin);
                    l.Hugin = huginModel != null ? Feathers.Trail(huginModel.transform) : null;
                    l.HuginModel = huginModel;
                }
            }

            // вийшли з зони гравців
            List<Player> gone = null;
            // Destroyed Unity players compare equal to null. They are collected first because
            // removing from Looks while enumerating its keys would throw.
            foreach (var p in Looks.Keys) if (p == null) (gone ?? (gone = new List<Player>())).Add(p);
            if (gone != null) foreach (var p in gone) { End(Looks[p]); Looks.Remove(p); }
        }

        private static void End(Look l) { Feathers.EndTrail(l.Hugin); Feathers.EndTrail(l.Self); }

        internal static void CloseAll()
        {
            foreach (var l in Looks.Values) End(l);
            Looks.Clear();
        }
    }
}
