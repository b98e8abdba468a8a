using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The test window's «Landing» tab: how a raven comes down on the shoulder and rides there,
    /// tuned live with sliders. «Save» writes the numbers to the setting "Landing tuning v2"
    /// ("name=value;…"), which Unpack reads back at the start.
    /// </summary>
    internal sealed class LandPanel : MonoBehaviour
    {
        internal static ConfigEntry<string> Saved;

        // Shoulder's field, its label, and the slider's range.
        static readonly (string Field, string Label, float Min, float Max)[] Knobs =
        {
            ("ArriveDelay", "Прилітає через, с", 0f, 30f),
            ("SeatedWithin", "Сідає за, с", 1f, 15f),
            ("PerchDrop", "Опускається на плечі, м", 0f, 0.2f),
            ("TurnFollowHugin", "Хугін повертається за тобою", 0.5f, 15f),
            ("TurnFollowMunin", "Мунін повертається за тобою", 0.5f, 15f),
            ("RideTilt", "Нахил у русі", 0f, 1f),
            ("RideLift", "Підйом у русі", 0f, 3f),
            ("RideMax", "Найбільша швидкість їзди", 1f, 30f),
            ("RideSettle", "Заспокоюється за", 0.5f, 20f),
            ("RideFollow", "Тримається за плече", 1f, 30f),
        };

        static FieldInfo F(string name) => typeof(Shoulder).GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

        internal static string Pack()
        {
            var parts = new List<string>();
            foreach (var k in Knobs) if (F(k.Field) != null) parts.Add(k.Field + "=" + ((float)F(k.Field).GetValue(null)).ToString("0.###", CultureInfo.InvariantCulture));
            return string.Join(";", parts.ToArray());
        }

        internal static void Unpack(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return;
            foreach (string part in packed.Split(';'))
            {
                string[] kv = part.Split('=');
                FieldInfo f = kv.Length == 2 && System.Array.Exists(Knobs, k => k.Field == kv[0]) ? F(kv[0]) : null;
                if (f != null && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) f.SetValue(null, v);
            }
        }

        string _note = "";

        internal void Body()
        {
            foreach (var k in Knobs)
            {
                FieldInfo f = F(k.Field);
                if (f == null) continue;
                float v = (float)f.GetValue(null);
                GUILayout.BeginHorizontal();
                GUILayout.Label(k.Label, GUILayout.Width(230f));
                float nv = GUILayout.HorizontalSlider(v, k.Min, k.Max, GUILayout.Width(220f));
                GUILayout.Label(nv.ToString("0.###"), GUILayout.Width(60f));
                GUILayout.EndHorizontal();
                if (!Mathf.Approximately(nv, v)) f.SetValue(null, nv);
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти", GUILayout.Width(120f)) && Saved != null) { Saved.Value = Pack(); _note = "Збережено."; }
            if (GUILayout.Button("Як було", GUILayout.Width(120f)) && Saved != null) { Unpack(Saved.Value); _note = "Повернуто збережене."; }
            GUILayout.Label(_note);
            GUILayout.EndHorizontal();
        }

        internal void Closed() { _note = ""; }
    }
}
