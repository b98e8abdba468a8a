/*
 * Reports the comfort level the game's SE_Rested.CalculateComfortLevel produced. The value is
 * caught by a first-priority postfix during the call, so changes later postfixes make to the
 * result are not seen.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// The comfort level as SE_Rested.CalculateComfortLevel(bool roof, Vector3 point) answers
// it, read from its postfix while an ask is running.
internal static class RawComfort {
  const int None = int.MinValue;
  static bool _asking;
  static int _seen = None;

  /// <summary>
  /// The flag is cleared in finally even if the call throws. If the postfix never fired, the call's
  /// own return value is used.
  /// </summary>
  internal static int At(bool roof, Vector3 pos) {
    _asking = true;
    _seen = None;
    int fallback;
    try {
      fallback = SE_Rested.CalculateComfortLevel(roof, pos);
    } finally {
      _asking = false;
    }
    return _seen == None ? fallback : _seen;
  }

  internal static int Of(Player p) {
    return p == null ? 0 : At(p.InShelter(), p.transform.position);
  }

  internal static void Seen(int value) {
    if (_asking) _seen = value;
  }
}

[HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel),
  new System.Type[] { typeof(bool), typeof(Vector3) })]
internal static class RawComfortPatch {
  // Running first among postfixes means __result is still the unmodified value.
  [HarmonyPriority(Priority.First)]
  [HarmonyBefore("treextr.pathofvalheiman")]
  static void Postfix(int __result) { RawComfort.Seen(__result); }
}
