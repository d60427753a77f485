// Does the host's part through the stand-ins in stubs/: loads the plugin, plays the game's peers and runs frames.
using System;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GyattAntiCheat;
using HarmonyLib;
using UnityEngine;

public static class Host
{
    public const float Frame = 0.1f;
    /// <summary>
    /// The server is peer 1; a client is peer 2, and Main numbers a server's other peers upward
    /// from 2.
    /// </summary>
    public const long ServerID = 1L;

    // Other installed mods, in the plugin's handshake form guid|Name;guid|Name.
    public static void AddMods(string mods)
    {
        // Each entry splits at '|' into guid and name, so "a.b|Extra" registers a.b as Extra; null
        // adds nothing, and a repeated guid overwrites the earlier entry.
        foreach (string[] mod in (mods ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(m => m.Split('|')))
            Chainloader.PluginInfos[mod[0]] = new PluginInfo { Metadata = new BepInPlugin(mod[0], mod.Last(), "1.0.0") };
    }

    public static void Load() => Chainloader.LoadPlugin(typeof(GyattAntiCheatPlugin));

    public static Game Game { get; private set; }

    // A new ZNet, ZRoutedRpc and Game; the first frame runs Game.Start.
    public static void StartGame(bool isServer, long id)
    {
        // ZNet goes first so its Awake sets ZNet.instance, and the ZRoutedRpc constructor sets
        // ZRoutedRpc.instance, before Game exists.
        new GameObject("ZNet").AddComponent<ZNet>().m_isServer = isServer;
        new ZRoutedRpc(id);
        Game = new GameObject("Game").AddComponent<Game>();
        // This frame runs Start on Game and on any other component added since the last frame.
        Engine.RunFrame(Frame);
    }

    // A client connected to the server peer, with its local player spawned.
    public static Player Client(string name)
    {
        // The server becomes this client's first peer, which is what GetServerPeer returns on a
        // client.
        StartGame(false, ServerID + 1);
        Connect(ServerID, "Server");
        return Spawn(name);
    }

    public static ZNetPeer Connect(long uid, string name, bool admin = false)
    {
        // The host name is derived from the uid, so uid 2 gives "76561198000000002"; the admin
        // list matches on this host name.
        var peer = new ZNetPeer(uid, name, (76561198000000000L + uid).ToString());
        if (admin)
            ZNet.instance.m_adminList.Add(peer.m_socket.GetHostName());
        ZNet.instance.OnNewConnection(peer);
        return peer;
    }

    public static Player Spawn(string name)
    {
        Player player = new GameObject(name).AddComponent<Player>();
        player.m_name = name;
        player.SpawnLocal();
        return player;
    }

    // Frames of simulated time; a process scan that a frame starts finishes before the next frame.
    public static void Run(float seconds, Action eachFrame = null)
    {
        // Seconds round to whole frames, so 19.5 s gives 195 frames.
        for (int frame = 0; frame < Math.Round(seconds / Frame); frame++)
        {
            eachFrame?.Invoke();
            Engine.RunFrame(Frame);
            // Polls the plugin's private scan flag every 10 ms, so a background scan finishes at a
            // fixed point in simulated time.
            while (Traverse.Create(typeof(GyattAntiCheatPlugin)).Field("_isScanningProcesses").GetValue<bool>())
                Thread.Sleep(10);
        }
    }
}

public static class Program
{
    private static readonly string[] ClientStates = { "god", "ghost", "fly", "speed", "admin" };

    public static int Main(string[] args)
    {
        string mode = args.FirstOrDefault();
        string[] rest = args.Skip(1).ToArray();
        string mods = rest.FirstOrDefault(a => a.StartsWith("mods="))?.Substring(5);
        string host = rest.FirstOrDefault(a => a.StartsWith("host="))?.Substring(5);
        string[] others = rest.Where(a => !a.StartsWith("mods=") && !a.StartsWith("host=")).ToArray();
        // Server mode rejects an empty host= and any argument whose name before '=' is empty, such
        // as "=x"; client mode takes no host= and only the five state words; any other mode, or
        // none, fails.
        bool valid = mode == "server" ? host != "" && others.All(a => a.TrimStart('@').Split('=')[0] != "")
            : mode == "client" && host == null && others.All(ClientStates.Contains);
        if (!valid)
        {
            Console.Error.WriteLine("usage: server [mods=MODS] [host=NAME] [@]NAME[=MODS] ... | client [mods=MODS] [god] [ghost] [fly] [speed] [admin]");
            // Exit code 2 marks a usage error.
            return 2;
        }

        Host.AddMods(mods);
        Host.Load();
        if (mode == "server")
        {
            Host.StartGame(true, Host.ServerID);
            if (host != null)
                Host.Spawn(host);
            long uid = Host.ServerID;
            foreach (string arg in others)
            {
                // Only the first '=' splits, so "Odin=a.b|Extra" gives the name and the mod list;
                // a bare name sends no handshake.
                string[] player = arg.TrimStart('@').Split('=', 2);
                // Peers take uids 2, 3, ... in argument order, and a leading '@' makes that peer
                // an admin.
                ZNetPeer peer = Host.Connect(++uid, player[0], arg.StartsWith("@"));
                if (player.Length == 2)
                    ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "GyattAC_Handshake", player[0], player[1]);
            }
            Host.Run(25f);
            return 0;
        }

        Player local = Host.Client("Viking");
        local.m_godMode = others.Contains("god");
        local.m_ghostMode = others.Contains("ghost");
        local.m_debugFly = others.Contains("fly");
        if (others.Contains("admin"))
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerID, "GyattAC_SetAdminStatus", true);
        // Sets the speed to the limit plus 10 units per second: with a limit of 25.5, that is 3.55
        // per 0.1 s frame.
        float step = others.Contains("speed") ? (GyattAntiCheatPlugin.MaxAllowedSpeed.Value + 10f) * Host.Frame : 0f;
        Host.Run(35f, () => local.transform.position.x += step);
        Host.Game.Logout();
        return 0;
    }
}
