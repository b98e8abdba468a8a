// Stand-in for Valheim's ZSyncAnimation (no engine here): animator parameters set by hash and kept for syncing.
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Passes parameters to a child Animator and stores their values locally only, while Valheim's
/// class also syncs them over the network.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_syncBools = new List<string>();
    public List<string> m_syncFloats = new List<string>();
    public List<string> m_syncInts = new List<string>();
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    Animator m_animator;
    void Awake() { m_animator = GetComponentInChildren<Animator>(); }
    public static int GetHash(string name) => Animator.StringToHash(name);
    public void SetTrigger(string name) { m_animator?.SetTrigger(name); }
    public void SetBool(string name, bool value) { SetBool(GetHash(name), value); }
    public void SetBool(int hash, bool value) { m_values[hash] = value; m_animator?.SetBool(hash, value); }
    public void SetFloat(string name, float value) { SetFloat(GetHash(name), value); }
    public void SetFloat(int hash, float value) { m_values[hash] = value; m_animator?.SetFloat(hash, value); }
    public void SetInt(string name, int value) { SetInt(GetHash(name), value); }
    public void SetInt(int hash, int value) { m_values[hash] = value; m_animator?.SetInteger(hash, value); }
}
