// Stand-in for Valheim's Utils (no engine here): the game's small static helpers (prefab names, flat distance, child search, main camera).
using System.Collections.Generic;
using UnityEngine;
public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject != null ? gameObject.name : "");
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)"); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static Camera GetMainCamera() => Camera.main;
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            var queue = new Queue<Transform>(); queue.Enqueue(aParent);
            while (queue.Count > 0) { var t = queue.Dequeue(); foreach (Transform c in t) { if (c.name == aName) return c; queue.Enqueue(c); } }
            return null;
        }
        foreach (Transform c in aParent) { if (c.name == aName) return c; var r = FindChild(c, aName, searchType); if (r != null) return r; }
        return null;
    }
}
