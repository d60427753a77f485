/*
 * Tests the server side: a server game starts, peers connect, and their handshakes and violation
 * reports are fed in as routed calls from their uids. Results are read from the captured console,
 * from the calls sent in m_sent, and from which peers remain connected. A kick shows as a peer
 * missing from ZNet's peer list.
 */
using System.Linq;
using GyattAntiCheat;
using Xunit;

public class ServerTests : World
{
    /// <summary>
    /// The plugin's own guid|name entry, which most handshakes here start with.
    /// </summary>
    private const string Plugin = GyattAntiCheatPlugin.ModGUID + "|" + GyattAntiCheatPlugin.ModName;

    /// <summary>
    /// Matching mods pass, and an extra client mod or a missing server mod gets the player kicked;
    /// the server-only discordconnector and the allowed configuration manager are exempt. With both
    /// checks off, a mod name holding a blacklisted word still gets the player kicked.
    /// </summary>
    [Theory]
    [InlineData("a.b|Extra", "a.b|Extra", true, "[MOD SYNC OK] Player 'Jarl'", false)]
    [InlineData("a.b|Extra", "a.b|Extra;x.y|Radar", true, "Unauthorized Extra Mods (Not on Server): Radar (x.y)\n", true)]
    [InlineData("", "com.bepinex.configurationmanager|ConfigurationManager", true, "[MOD SYNC OK]", false)]
    [InlineData("a.b|Extra;discordconnector|DiscordConnector", "", true, "Missing Required Server Mods: Extra (a.b)\n", true)]
    [InlineData("a.b|Extra", "x.y|SpeedHack", false, "Blacklisted Mod Installed: SpeedHack", true)]
    public void HandshakeChecksModsAgainstServer(string serverMods, string clientMods, bool checks, string expected, bool kicked)
    {
        Server(serverMods);
        GyattAntiCheatPlugin.EnforceExactServerMods.Value = GyattAntiCheatPlugin.CheckMissingServerMods.Value = checks;
        ZNetPeer peer = Host.Connect(2, "Jarl");
        Rpc.HandleRoutedRPC(2, "GyattAC_Handshake", "Jarl", Plugin + ";" + clientMods);
        // The name counts as verified even when the handshake leads to a kick.
        Assert.Contains("Jarl", GyattAntiCheatPlugin.VerifiedPlayers);
        Assert.Contains(expected, Out);
        Assert.Equal(kicked, !ZNet.instance.GetPeers().Contains(peer));
    }

    [Fact]
    public void AdminHandshakeGetsAdminStatusAndNoChecks()
    {
        Server();
        ZNetPeer admin = Host.Connect(2, "Odin", admin: true);
        // An admin's handshake listing a blacklisted mod still passes, and only a SetAdminStatus
        // call goes back to peer 2.
        Rpc.HandleRoutedRPC(2, "GyattAC_Handshake", "Odin", "x.y|SpeedHack");
        Assert.Equal((2L, "GyattAC_SetAdminStatus", true), Rpc.m_sent.Select(c => (c.Target, c.Method, (bool)c.Args[0])).Single());
        Assert.Contains("[ADMIN JOIN] Admin 'Odin'", Out);
        Assert.DoesNotContain("[PLAYER JOIN]", Out);
        Assert.Contains(admin, ZNet.instance.GetPeers());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SilentPlayerIsKickedTwentySecondsAfterConnecting(bool required)
    {
        Server();
        GyattAntiCheatPlugin.RequireModToJoin.Value = required;
        // Mute never sends a handshake, Talker does, and Thor is an admin who never does.
        ZNetPeer[] peers = { Host.Connect(2, "Mute"), Host.Connect(3, "Talker"), Host.Connect(4, "Thor", admin: true) };
        Rpc.HandleRoutedRPC(3, "GyattAC_Handshake", "Talker", Plugin);
        Host.Run(19.5f);
        Assert.Equal(peers, ZNet.instance.GetPeers());
        // Between 19.5 and 20.5 s, only Mute is kicked, and only when the mod is required.
        Host.Run(1f);
        Assert.Equal(required ? peers.Skip(1) : peers, ZNet.instance.GetPeers());

        // Talker leaves and comes back without the mod
        ZNet.instance.m_peers.Remove(peers[1]);
        // A fresh connection under the name Talker is not covered by the earlier handshake.
        ZNetPeer again = Host.Connect(5, "Talker");
        Host.Run(20.5f);
        Assert.Equal(required, !ZNet.instance.GetPeers().Contains(again));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ViolationIsLoggedOnceSentToAdminsAndKicked(bool autoKick)
    {
        Server();
        GyattAntiCheatPlugin.AutoKick.Value = autoKick;
        ZNetPeer cheater = Host.Connect(2, "Loki");
        Host.Connect(3, "Frigg", admin: true);
        // The same report sent twice gives one admin notice to Frigg (peer 3) and one log line.
        Rpc.HandleRoutedRPC(2, "GyattAC_ReportViolation", "Loki", "God Mode Active");
        Rpc.HandleRoutedRPC(2, "GyattAC_ReportViolation", "Loki", "God Mode Active");
        string message = $"[VIOLATION] Player: 'Loki' (ID: {cheater.m_socket.GetHostName()}) | Reason: God Mode Active";
        Assert.Equal((3L, "GyattAC_NotifyAdmin", message), Rpc.m_sent.Select(c => (c.Target, c.Method, (string)c.Args[0])).Single());
        Assert.Single(Out.Split('\n'), line => line.EndsWith(message));
        Assert.Equal(autoKick, !ZNet.instance.GetPeers().Contains(cheater));
    }

    [Fact]
    public void ReportAboutAdminIsIgnored()
    {
        Server();
        ZNetPeer admin = Host.Connect(2, "Tyr", admin: true);
        Rpc.HandleRoutedRPC(2, "GyattAC_ReportViolation", "Tyr", "God Mode Active");
        Assert.DoesNotContain("VIOLATION", Out);
        Assert.Contains(admin, ZNet.instance.GetPeers());
    }
}
