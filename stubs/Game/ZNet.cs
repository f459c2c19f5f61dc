// Stand-in for the game's network manager: this machine hosts the world and plays in it (a listen server),
// keeps the world clock, and lets the host join further, remote peers in-process.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The world this session plays (also WorldGenerator.m_world).</summary>
    public WorldInfo m_world = new WorldInfo();
    public List<string> m_adminList = new List<string>();
    /// <summary>World time in seconds: day 1, in the morning, when the world starts.</summary>
    public double m_netTime = 2340;

    private static long s_uid = 101;
    private static long s_nextPeer = 201;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public static long GetUID() { return s_uid; }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }
    public bool IsServer() { return true; }
    public bool IsDedicated() { return false; }
    public string GetWorldName() { return m_world.m_name; }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    /// <summary>The host is the server, so it has no server peer.</summary>
    public ZNetPeer GetServerPeer() { return null; }
    public List<ZNetPeer> GetConnectedPeers() { return new List<ZNetPeer>(m_peers); }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers)
        {
            if (p.m_uid == uid) return p;
        }
        return null;
    }

    /// <summary>Host-facing: a remote player joins with this host name (Steam id or address) and a new uid.</summary>
    public ZNetPeer ConnectPeer(string hostName)
    {
        ZNetPeer peer = new ZNetPeer { m_uid = s_nextPeer++, m_socket = new Socket(hostName) };
        m_peers.Add(peer);
        return peer;
    }

    private class Socket : ISocket
    {
        private readonly string m_host;
        public Socket(string host) { m_host = host; }
        public string GetHostName() { return m_host; }
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A remote player. It runs no plugin here: the routed calls it gets are kept and printed.</summary>
public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public List<KeyValuePair<string, object[]>> m_received = new List<KeyValuePair<string, object[]>>();

    internal void Receive(string method, object[] args)
    {
        m_received.Add(new KeyValuePair<string, object[]>(method, args));
        List<string> parts = new List<string> { "[peer " + m_uid + "]", method };
        foreach (object a in args) parts.Add(a is ZPackage p ? "<package " + p.Size() + " bytes>" : a?.ToString());
        System.Console.WriteLine(string.Join(" ", parts));
    }
}

/// <summary>The world's save data: its name and seed.</summary>
public class WorldInfo
{
    public string m_name = "Dev";
    public int m_seed = 12345;
}
