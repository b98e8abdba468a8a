// Stand-in for Valheim's GameCamera (no rendering here): a camera that follows the local player from behind, with shake and free-fly state.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_raycastWidth = 0.35f;
    public int m_blockCameraMask;
    public Camera m_skyCamera;
    Camera m_camera;
    Transform m_listner;
    bool m_freeFly;
    float m_cameraShakeStrength;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_listner = new GameObject("Listner").transform;
        m_listner.SetParent(transform, false);
        if (m_camera != null) m_camera.fieldOfView = m_fov;
    }

    void OnDestroy() { if (instance == this) instance = null; }
    public static bool InFreeFly() { return instance != null && instance.m_freeFly; }

    void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateListner();
    }

    void UpdateCamera(float dt)
    {
        if (m_freeFly) return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        UpdateCameraShake(dt);
    }

    /// <summary>
    /// The camera here sits a fixed m_distance behind the eye with no check against
    /// m_blockCameraMask, so it can end up inside walls, unlike the game's camera.
    /// </summary>
    void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { pos = transform.position; rot = transform.rotation; return; }
        Vector3 look = p.GetLookDir().sqrMagnitude > 0.01f ? p.GetLookDir() : p.transform.forward;
        rot = Quaternion.LookRotation(look);
        pos = p.GetEyePoint() - look.normalized * m_distance;
    }

    void UpdateCameraShake(float dt)
    {
        if (m_cameraShakeStrength <= 0f) return;
        transform.position += Random.insideUnitSphere * m_cameraShakeStrength * 0.05f;
        m_cameraShakeStrength = Mathf.Max(0f, m_cameraShakeStrength - dt * 2f);
    }

    void UpdateListner()
    {
        if (m_listner != null) m_listner.position = transform.position;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous = false)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d > range) return;
        m_cameraShakeStrength = Mathf.Max(m_cameraShakeStrength, strength * (1f - d / range));
    }
}
