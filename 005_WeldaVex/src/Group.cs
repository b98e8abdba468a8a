using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex {
  // A group fence for raven reactions. Each ask names where the deed is. The server
  // keeps one list of recent grants and admits the asker while fewer than MaxPerGroup
  // other players were granted within Radius during the last WindowSeconds.
  //
  //   RPC in:  RavenWatch_ReactAsk    ZPackage[Vector3]   asker -> server
  //   RPC out: RavenWatch_ReactAnswer ZPackage[Boolean]   server -> asker
  //
  // No answer inside TimeoutSeconds means "allowed" — a lost routed call must never
  // lock the ravens out.
  internal static class Group {
    // Register once ZRoutedRpc exists.
    internal static void Register() {
      ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
      ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, OnAnswer);
    }

    internal static void ResetClient() { Waiting = false; HasAnswer = false; }

    internal static void Ask(Vector3 pos) {
      Waiting = true;
      HasAnswer = false;
      AskedAt = Time.time;
      var pkg = new ZPackage();
      pkg.Write(pos);
      ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, pkg);
    }

    // False while nobody has answered; once decided, allowed holds the verdict.
    internal static bool Decided(out bool allowed) {
      allowed = true;
      if (!Waiting) return false;
      if (HasAnswer) { allowed = Answer; Waiting = false; return true; }
      // Past TimeoutSeconds without a reply the ask counts as allowed, so a lost call never blocks
      // the ravens.
      if (Time.time - AskedAt > TimeoutSeconds) { allowed = true; Waiting = false; return true; }
      return false;
    }

    private static void OnAnswer(long sender, ZPackage p) {
      bool yes = p.ReadBool();
      // Anyone other than the server or this client itself is ignored, so a stray peer cannot
      // grant or deny a reaction.
      if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
      // An answer arriving after the timeout already decided, or with no ask pending, is dropped.
      if (!Waiting) return;
      Answer = yes;
      HasAnswer = true;
    }

    private static void OnAsk(long sender, ZPackage p) {
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
      Vector3 pos = p.ReadVector3();
      float now = Time.time;

      // Grants older than WindowSeconds are purged first, so only the last window is counted.
      Grants.RemoveAll(g => now - g.Time > WindowSeconds);
      int within = 0;
      var seen = new HashSet<long>();
      foreach (var g in Grants)
        if (g.Uid != sender && Vector3.Distance(g.Pos, pos) <= Radius && seen.Add(g.Uid)) within++;
      // Math.Max keeps at least one grant possible even if MaxPerGroup is set to zero or below.
      bool allowed = within < Math.Max(1, MaxPerGroup);
      if (allowed) {
        Grants.Add(new Grant { Uid = sender, Pos = pos, Time = now });
        // Caps the list at 200 by dropping the oldest entry, keeping the scan bounded on a busy
        // server.
        if (Grants.Count > 200) Grants.RemoveAt(0);
      }
      var pkg = new ZPackage();
      pkg.Write(allowed);
      // The verdict goes back only to the asker, whether allowed or not.
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, pkg);
    }

    internal static float Radius = 50f;
    internal static float WindowSeconds = 600f;
    internal static int MaxPerGroup = 2;

    internal const string RpcAsk = "RavenWatch_ReactAsk";
    internal const string RpcAnswer = "RavenWatch_ReactAnswer";
    private const float TimeoutSeconds = 5f;

    internal static bool Waiting;
    internal static float AskedAt;
    internal static bool HasAnswer;
    internal static bool Answer;

    private struct Grant {
      public long Uid;
      public Vector3 Pos;
      public float Time;
    }

    private static readonly List<Grant> Grants = new List<Grant>();
  }
}
