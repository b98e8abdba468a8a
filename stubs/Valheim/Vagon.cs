// Stand-in for Valheim's Vagon (no engine here): a cart, listed while it exists, attached to whoever pulls it.
using System.Collections.Generic;
using UnityEngine;
public class Vagon : MonoBehaviour
{
    static readonly List<Vagon> m_instances = new List<Vagon>();
    Character m_attachedTo;
    void Awake() { m_instances.Add(this); }
    void OnDestroy() { m_instances.Remove(this); }
    public bool IsAttached() => m_attachedTo != null;
    public bool IsAttached(Character character) => m_attachedTo == character;
}
