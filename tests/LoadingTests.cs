/*
 * Checks what loading the plugin leaves behind: the bound settings, with MaxSpeedThreshold taken
 * from the file World writes and the rest from defaults, the rewritten config file, and the four
 * RPC names registered once a server game runs its first frame.
 */
using System.IO;
using System.Linq;
using GyattAntiCheat;
using Xunit;

public class LoadingTests : World
{
    [Fact]
    public void LoaderBindsSettingsAndFirstFrameRegistersRpcs()
    {
        Assert.True(GyattAntiCheatPlugin.EnforceExactServerMods.Value);
        Assert.True(GyattAntiCheatPlugin.CheckMissingServerMods.Value);
        Assert.Equal("org.bepinex.plugins.configurationmanager,com.bepinex.configurationmanager", GyattAntiCheatPlugin.AllowedClientOnlyMods.Value);
        Assert.Equal("discordconnector,server_devcommands", GyattAntiCheatPlugin.ServerOnlyMods.Value);
        Assert.Equal("wemod,cheatengine,cheat,trainer,sktoolbox,qol,hack,infinite,godmode", GyattAntiCheatPlugin.BlacklistedWords.Value);
        Assert.True(GyattAntiCheatPlugin.AutoKick.Value);
        Assert.True(GyattAntiCheatPlugin.RequireModToJoin.Value);
        Assert.Equal(25.5f, GyattAntiCheatPlugin.MaxAllowedSpeed.Value);
        string written = File.ReadAllText(Path.Combine("BepInEx", "config", GyattAntiCheatPlugin.ModGUID + ".cfg"));
        Assert.Contains("[ModSync]", written);
        Assert.Contains("MaxSpeedThreshold = 25.5", written);

        // StartGame's first frame comes before this check, and m_functions belongs to the
        // ZRoutedRpc that StartGame just created.
        Server();
        Assert.Equal(new[] { "GyattAC_Handshake", "GyattAC_NotifyAdmin", "GyattAC_ReportViolation", "GyattAC_SetAdminStatus" },
            Rpc.m_functions.Keys.OrderBy(k => k));
    }
}
