// Stand-in for Valheim's StateController (no engine here): an animator state that makes its enter effects when the state is entered.
using UnityEngine;

public class StateController : StateMachineBehaviour
{
    public EffectList m_enterEffect = new EffectList();
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (m_enterEffect.HasEffects()) m_enterEffect.Create(animator.transform.position, animator.transform.rotation);
    }
}
