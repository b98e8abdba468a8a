// Stand-in for Valheim's FootStep (no engine here): a step's effects, played when a step is reported.
using UnityEngine;

public class FootStep : MonoBehaviour
{
    public EffectList m_stepEffect = new EffectList();
    public Transform[] m_feet = new Transform[0];
    private void RPC_Step(long sender, int effectIndex, Vector3 point) { m_stepEffect.Create(point, Quaternion.identity); }
    public void OnFoot() { RPC_Step(0L, 0, transform.position); }
}
