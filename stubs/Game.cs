// Stand-in for the game's own types that GyattAntiCheat patches and calls. No sockets, world or rendering:
// peers are plain objects that a host connects, and a routed call to a peer is written to the console and kept in m_sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine("[Game] Started");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() => Console.WriteLine("[Game] Logged out");
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name;
    public bool m_godMode, m_ghostMode, m_debugFly, m_teleporting;

    public string GetPlayerName() => m_name;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[Screen {type}] {msg}");

    // The local player's spawn.
    public void SpawnLocal()
    {
        m_localPlayer = this;
        OnSpawned();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpawned() => Console.WriteLine($"[Game] {m_name} spawned");
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<string> GetAdminList() => m_adminList;

    public void Kick(string user)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_playerName == user || p.m_socket.GetHostName() == user);
        if (peer == null)
            return;
        m_peers.Remove(peer);
        peer.m_ready = false;
        Console.WriteLine($"[Game] Kicked {peer.m_playerName} ({peer.m_socket.GetHostName()})");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZSocket m_socket;
    public bool m_ready = true;

    public ZNetPeer(long uid, string playerName, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_socket = new ZSocket(hostName);
    }

    public bool IsReady() => m_ready;
}

public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) => m_hostName = hostName;

    public string GetHostName() => m_hostName;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id;
    public readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    public readonly List<(long Target, string Method, object[] Args)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

    // Target 0 (everybody) or this machine runs the local handler; any other target is a call sent to that peer.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == 0L || targetPeerID == m_id)
        {
            HandleRoutedRPC(m_id, methodName, parameters);
            return;
        }
        Console.WriteLine($"[RPC to {targetPeerID}] {methodName}({string.Join(", ", parameters)})");
        m_sent.Add((targetPeerID, methodName, parameters));
    }

    // The receiving side: a call that arrives from a peer runs its registered handler.
    public void HandleRoutedRPC(long senderPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate f))
            f.DynamicInvoke(new object[] { senderPeerID }.Concat(parameters).ToArray());
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft }
}

public class Chat
{
    public static Chat instance = new Chat();

    public void AddString(string user, string text, Talker.Type type) => Console.WriteLine($"[Chat {type}] {user}: {text}");
}

public class Talker
{
    public enum Type { Normal }
}
