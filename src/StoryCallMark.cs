using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
// A mark over the head of whoever the current quest stage asks the player to talk to.
[DefaultExecutionOrder(31000)]
internal sealed class StoryCallMark : MonoBehaviour
{
    internal static float OverHead = 0.30f;
    internal static float GoesIn = 2.5f;             // the mark lingers this long after it is let go

    private static StoryCallMark _on;
    internal static void Look(Player p)
    {
        NpcActor who = null;
        // The first quest whose current stage names a call wins.
        if (StoryScenes.Playing.Length == 0)               // a playing scene carries its own call
            foreach (StoryQuests.QuestDef q in StoryQuests.Quests)
            { StoryQuests.StageDef s = StoryQuests.StageNow(p, q);
              if (s != null && s.Call.Length > 0) { who = StoryScenes.Actor(s.Call, p.transform.position); break; } }
        Want(who);
    }
    private static void Want(NpcActor who)
    {
        // one mark for one who
        if (_on != null && _on._who == who) return;
        if (_on != null) { _on.Leave(); _on = null; }
        if (who == null) return;
        GameObject go = WsItems.CallLine();
        _on = go.AddComponent<StoryCallMark>();
        _on._who = who;
        _on._ps = go.GetComponent<ParticleSystem>();
    }

    private NpcActor _who;
    private Transform _head, _visual;
    private ParticleSystem _ps;

    private void Leave()
    {
        _who = null;
        if (_ps != null) _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // Emission stops now; the object is destroyed GoesIn seconds later so the particles
        // already out can finish.
        UnityEngine.Object.Destroy(gameObject, GoesIn);     // what has risen fades out before it goes
    }

    private void LateUpdate()
    {
        if (_who == null)
        { if (_on == this) { Leave(); _on = null; } return; }
        // The bone lookup is retried every frame until an Animator is found.
        if (_head == null)
        {
            Animator an = _who.GetComponentInChildren<Animator>();
            if (an != null) { _visual = an.transform; _head = BodyClips.SkeletonBone(_who, _visual, "Head"); }
        }
        // Without a head bone, the mark is placed 1.7 m above the root as a rough head height.
        transform.position = (_head != null ? _head.position : _who.transform.position + Vector3.up * 1.7f) + Vector3.up * OverHead;
    }
}
}
