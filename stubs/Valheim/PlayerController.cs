// Stand-in for Valheim's PlayerController (no engine here): reads the keys the host presses once a frame and passes them on to the player.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }
    private bool TakeInput() { return m_character != null && m_character == Player.m_localPlayer && !m_character.IsDead(); }
    private void Update()
    {
        if (!TakeInput()) { if (m_character != null) m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false); return; }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        m_character.SetControls(move, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonDown(2), Input.GetMouseButton(2), Input.GetMouseButtonDown(1), Input.GetMouseButton(1),
            Input.GetKeyDown(KeyCode.Space), Input.GetKeyDown(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false);
    }
}
