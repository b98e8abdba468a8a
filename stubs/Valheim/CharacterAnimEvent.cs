// Stand-in for Valheim's CharacterAnimEvent (no engine here): the look-at values of a character's head, held only.
using UnityEngine;

/// <summary>
/// Look values are worked out each fixed step but never given to the Animator, unlike the game,
/// which turns the head by IK.
/// </summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public float m_lookWeight = 0.5f, m_headLookWeight = 1f, m_lookClamp = 0.5f, m_maleOffset, m_femaleOffset;
    public bool m_femaleHack;
    public Transform m_lookAt, m_leftShoulder, m_rightShoulder;
    private Character m_character;
    private Animator m_animator;
    private Vector3 m_headLookDir = Vector3.forward;
    private float m_lookAtWeight;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null) return;
        UpdateLookat();
    }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    private void UpdateLookat()
    {
        m_headLookDir = m_lookAt != null ? (m_lookAt.position - m_character.GetHeadPoint()).normalized : m_character.GetLookDir();
        m_lookAtWeight = Mathf.MoveTowards(m_lookAtWeight, m_lookWeight, Time.fixedDeltaTime);
    }
}
