// Stand-in for Valheim's Cover (no engine here): roof and shelter tests cast rays, and there is no physics, so nothing is ever covered.
using UnityEngine;

public static class Cover
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float testRadius = 0.5f) { coverPercentage = 0f; underRoof = false; }
}
