// Stand-in for Valheim's ZNetView (no engine here): ties a GameObject to its ZDO and carries the object's RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    /// <summary>
    /// Nothing here reads this; the game's view keeps the object's scale in its ZDO when it is set.
    /// </summary>
    public bool m_syncInitialScale;
    ZDO m_zdo;
    readonly Dictionary<int, ZRoutedRpc.Handler> m_functions = new Dictionary<int, ZRoutedRpc.Handler>();
    void Awake()
    {
        // Here the component stays, with no ZDO, when init is disabled; the game's ZNetView
        // destroys itself in that case instead.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        m_zdo.Persistent = m_persistent; m_zdo.Distant = m_distant; m_zdo.Type = m_type;
        m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { ZNetScene.instance.Destroy(gameObject); }
    public void ResetZDO() { m_zdo = null; }
    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Handler(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Handler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Handler(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Handler(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Handler(f); }
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
    internal void HandleRoutedRPC(long sender, string method, ZPackage pkg) { if (m_functions.TryGetValue(method.GetStableHashCode(), out var h)) h.Call(sender, pkg); }
}
