// Stand-in for the game's routed calls: handlers kept by name; the arguments are packed into a package
// and read back by the handler's parameter types, as they would arrive over the network.
using System;
using System.Collections.Generic;
using System.Reflection;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0;

    private readonly Dictionary<string, KeyValuePair<Delegate, Type[]>> m_functions = new Dictionary<string, KeyValuePair<Delegate, Type[]>>();

    public void Register(string name, Action<long> f) { Add(name, f); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, typeof(T)); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, typeof(T), typeof(U)); }

    private void Add(string name, Delegate f, params Type[] types)
    {
        m_functions[name] = new KeyValuePair<Delegate, Type[]>(f, types);
    }

    /// <summary>The host is the server.</summary>
    public long GetServerPeerID() { return ZNet.GetUID(); }

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        InvokeRoutedRPCFrom(ZNet.GetUID(), target, method, args);
    }

    /// <summary>Host-facing: a call as if sent by <paramref name="sender"/> (e.g. a remote peer's uid).</summary>
    public void InvokeRoutedRPCFrom(long sender, long target, string method, params object[] args)
    {
        ZPackage pkg = new ZPackage();
        foreach (object a in args) pkg.WriteObject(a);
        if (ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if ((target == Everybody || target == peer.m_uid) && peer.m_uid != sender)
                {
                    object[] copy = (object[])args.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy[i] is ZPackage p) copy[i] = new ZPackage(p.GetArray());
                    }
                    peer.Receive(method, copy);
                }
            }
        }
        if (target == Everybody || target == ZNet.GetUID()) Handle(sender, method, pkg);
    }

    private void Handle(long sender, string method, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(method, out KeyValuePair<Delegate, Type[]> f)) return;
        pkg.SetPos(0);
        object[] values = new object[f.Value.Length + 1];
        values[0] = sender;
        for (int i = 0; i < f.Value.Length; i++) values[i + 1] = pkg.ReadObject(f.Value[i]);
        try
        {
            f.Key.DynamicInvoke(values);
        }
        catch (TargetInvocationException e)
        {
            // A failing handler is logged, as a call that came over the network would be; the sender goes on.
            System.Console.Error.WriteLine("RPC " + method + ": " + e.InnerException);
        }
    }
}
