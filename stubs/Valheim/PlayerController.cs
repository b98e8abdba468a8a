// Stand-in for Valheim's PlayerController (no engine here): reads the keys the host presses at each physics step and passes them on to the player.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private int m_pressFrame = -1;

    private void Awake() { m_character = GetComponent<Player>(); }
    private bool TakeInput() { return m_character != null && m_character == Player.m_localPlayer && !m_character.IsDead(); }
    private void FixedUpdate()
    {
        if (!TakeInput()) { if (m_character != null) m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false); return; }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        move = m_character.transform.rotation * move;   // the keys walk the way he faces
        bool press = m_pressFrame != Time.frameCount;   // a frame's presses reach only its first physics step
        m_pressFrame = Time.frameCount;
        m_character.SetControls(move, press && Input.GetMouseButtonDown(0), Input.GetMouseButton(0), press && Input.GetMouseButtonDown(2), Input.GetMouseButton(2), press && Input.GetMouseButtonDown(1), Input.GetMouseButton(1),
            press && Input.GetKeyDown(KeyCode.Space), press && Input.GetKeyDown(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false);
    }
}
