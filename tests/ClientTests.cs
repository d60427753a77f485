using System.Diagnostics;
using System.IO;
using System.Linq;
using GyattAntiCheat;
using Xunit;

public class ClientTests : World
{
    /// <summary>
    /// The reason of each violation report sent, which is the second argument of the
    /// ReportViolation call.
    /// </summary>
    private string[] Reports => Rpc.m_sent.Where(c => c.Method == "GyattAC_ReportViolation").Select(c => (string)c.Args[1]).ToArray();

    [Fact]
    public void SpawnSendsHandshakeToServerOnceUntilLogout()
    {
        Host.AddMods("a.b|Extra");
        Player player = Host.Client("Hilda");
        // A second spawn without a logout must not resend the handshake, which Single checks.
        player.SpawnLocal();
        // Sent to server peer 1, listing the plugin's own guid|name and then the extra mod.
        var handshake = (1L, "GyattAC_Handshake", "Hilda", "com.valheim.gyattanticheat|GyattAntiCheat;a.b|Extra");
        Assert.Equal(handshake, Rpc.m_sent.Select(c => (c.Target, c.Method, (string)c.Args[0], (string)c.Args[1])).Single());
        Assert.False(GyattAntiCheatPlugin.IsLocalAdmin);

        Host.Game.Logout();
        player.SpawnLocal();
        Assert.Equal(2, Rpc.m_sent.Count(c => c.Method == "GyattAC_Handshake"));
    }

    [Fact]
    public void ListenServerHostIsAdminAndPassesItsOwnHandshake()
    {
        Server();
        Host.Spawn("Ingrid");
        Assert.True(GyattAntiCheatPlugin.IsLocalAdmin);
        Assert.Contains("[MOD SYNC OK] Player 'Ingrid' (ID: LocalHost)", Out);
    }

    [Theory]
    [InlineData("god", "God Mode Active")]
    [InlineData("ghost", "Ghost Mode Active")]
    [InlineData("fly", "Debug Fly / NoClip Active")]
    [InlineData("speed", "Abnormal Movement Speed")]
    [InlineData("speed teleport", null)]
    [InlineData("god admin", null)]
    public void StateCheckReportsCheatsToServer(string states, string reason)
    {
        Player player = Host.Client("Sigrid");
        Host.Run(Host.Frame);
        // Clearing drops the spawn handshake, so Reports sees only what the checks send.
        Rpc.m_sent.Clear();
        player.m_godMode = states.Contains("god");
        player.m_ghostMode = states.Contains("ghost");
        player.m_debugFly = states.Contains("fly");
        player.m_teleporting = states.Contains("teleport");
        if (states.Contains("admin"))
            Rpc.HandleRoutedRPC(1, "GyattAC_SetAdminStatus", true);
        // 4 units per 0.1 s frame is 40 per second, above the 25.5 that World's config file sets;
        // the teleporting row must still go unreported.
        float step = states.Contains("speed") ? 4f : 0f;
        Host.Run(7f, () => player.transform.position.x += step);
        if (reason == null)
            Assert.Empty(Reports);
        else
            Assert.Contains(Reports, r => r.StartsWith(reason));
    }

    [Fact]
    public void RespawnFarAwayIsNoSpeedViolation()
    {
        Player player = Host.Client("Solveig");
        player.transform.position.x = 10f;
        Host.Run(4f);
        // A new local player at x = 400, 390 units from the old position, must not count as
        // movement speed.
        Host.Spawn("Solveig").transform.position.x = 400f;
        Host.Run(7f);
        Assert.Empty(Reports);
    }

    [Fact]
    public void ScanReportsRestrictedProcessToServer()
    {
        string exe = Path.Combine(Path.GetTempPath(), "gyatt-trainer");
        // A copy of /bin/sleep whose name contains "trainer", kept alive for 60 s, is the process
        // the scan should find.
        File.Copy("/bin/sleep", exe, true);
        using Process process = Process.Start(exe, "60");
        try
        {
            Host.Client("Torvald");
            Host.Run(31f);
            Assert.Contains("Restricted Process Detected: gyatt-trainer", Reports);
        }
        finally
        {
            process.Kill();
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NotificationShowsOnlyOnAdminClient(bool admin)
    {
        Host.Client("Astrid");
        // Admin status arrives from server peer 1, and the alert must show on screen and in chat
        // only when it is true.
        Rpc.HandleRoutedRPC(1, "GyattAC_SetAdminStatus", admin);
        Rpc.HandleRoutedRPC(1, "GyattAC_NotifyAdmin", "alert");
        Assert.Equal(admin, Out.Contains("[Screen TopLeft] <color=red>alert</color>"));
        Assert.Equal(admin, Out.Contains("[Chat Normal] [GYATT-AC]: <color=red>alert</color>"));
    }

    [Fact]
    public void ViolationOnListenServerReachesHostScreenAndChat()
    {
        Server();
        Host.Spawn("Harald");
        Host.Connect(2, "Rogue");
        Rpc.HandleRoutedRPC(2, "GyattAC_ReportViolation", "Rogue", "Ghost Mode Active");
        Assert.Contains("[Screen TopLeft] <color=red>[VIOLATION] Player: 'Rogue'", Out);
        Assert.Contains("[Chat Normal] [GYATT-AC]: <color=red>[VIOLATION] Player: 'Rogue'", Out);
    }

    [Fact]
    public void LogoutClearsVerifiedPlayersViolationsAndAdminStatus()
    {
        Server();
        Host.Spawn("Ulf");
        Host.Connect(2, "Vali");
        // With AutoKick off, Vali stays connected, so the same report can arrive again after
        // logout.
        GyattAntiCheatPlugin.AutoKick.Value = false;
        Rpc.HandleRoutedRPC(2, "GyattAC_ReportViolation", "Vali", "God Mode Active");
        Host.Game.Logout();
        Assert.Empty(GyattAntiCheatPlugin.VerifiedPlayers);
        Assert.False(GyattAntiCheatPlugin.IsLocalAdmin);
        Rpc.HandleRoutedRPC(2, "GyattAC_ReportViolation", "Vali", "God Mode Active");
        // Two warning lines show that logout cleared the record that otherwise logs a repeated
        // violation only once.
        Assert.Equal(2, Out.Split('\n').Count(line => line.StartsWith("[Warning:GyattAntiCheat] [VIOLATION] Player: 'Vali'")));
    }
}
