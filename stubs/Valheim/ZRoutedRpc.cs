// Stand-in for Valheim's ZRoutedRpc (no engine here): named RPCs, their arguments sent through a real ZPackage, to this machine or over ZNet's wire.
using System;
using System.Collections.Generic;
using System.Linq;
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    internal sealed class Handler
    {
        readonly Delegate m_fn; readonly Type[] m_args;
        public Handler(Delegate fn) { m_fn = fn; m_args = fn.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray(); }
        public void Call(long sender, ZPackage pkg)
        {
            var args = new object[m_args.Length + 1]; args[0] = sender;
            for (int i = 0; i < m_args.Length; i++) args[i + 1] = pkg.ReadObject(m_args[i]);
            try { m_fn.DynamicInvoke(args); } catch (System.Reflection.TargetInvocationException e) { UnityEngine.Debug.LogError("RPC " + m_fn.Method.Name + ": " + e.InnerException); }
        }
    }
    readonly Dictionary<int, Handler> m_functions = new Dictionary<int, Handler>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZRoutedRpc() { instance = this; }
    public void AddPeer(ZNetPeer peer) { m_peers.Add(peer); }
    public long GetServerPeerID() { ZNetPeer s = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null; return s != null ? s.m_uid : ZNet.GetUID(); }
    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = new Handler(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = new Handler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = new Handler(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = new Handler(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = new Handler(f); }
    /// <summary>
    /// On a client, a call with no target goes to Everybody in this stub, so it runs on every
    /// machine and on the caller too; the game sends such a call to the server only. On the server,
    /// the call runs on the server itself.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.GetUID() : Everybody, methodName, parameters); }
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) { InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters); }
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = Pack(parameters);
        long me = ZNet.GetUID();
        // To another machine (or everyone): over the wire, handled there on its next frame; to this one: now.
        if (targetPeerID != me) ZNet.Send(targetPeerID, p => { p.Write((byte)1); p.Write(targetZDO); p.Write(methodName); p.Write(pkg.GetArray()); });
        if (targetPeerID == Everybody || targetPeerID == me) Deliver(me, targetZDO, methodName, pkg.GetArray());
    }
    internal void Deliver(long sender, ZDOID targetZDO, string methodName, byte[] data)
    {
        var pkg = new ZPackage(data);
        if (targetZDO.IsNone()) { if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var h)) h.Call(sender, pkg); }
        else ZNetScene.instance?.FindInstance(targetZDO)?.GetComponent<ZNetView>()?.HandleRoutedRPC(sender, methodName, pkg);
    }
    internal static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var o in parameters ?? new object[0]) pkg.WriteObject(o);
        return new ZPackage(pkg.GetArray());
    }
}
