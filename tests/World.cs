using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GyattAntiCheat;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A fresh game and console for each test. The plugin keeps its state in statics and patches once per Awake,
// so the loader loads it once per run, after its config file is written; each test ends with a logout.
public abstract class World : IDisposable
{
    private readonly StringWriter _out = new StringWriter();

    static World()
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", GyattAntiCheatPlugin.ModGUID + ".cfg"), "[Security]\nMaxSpeedThreshold = 25.5\n");
        Host.Load();
    }

    protected World() => Console.SetOut(_out);

    protected string Out => _out.ToString();

    protected static ZRoutedRpc Rpc => ZRoutedRpc.instance;

    protected void Server(string mods = "")
    {
        Host.AddMods(mods);
        Host.StartGame(true, Host.ServerID);
    }

    public void Dispose()
    {
        Host.Game.Logout();
        foreach (string guid in Chainloader.PluginInfos.Keys.Where(g => g != GyattAntiCheatPlugin.ModGUID).ToList())
            Chainloader.PluginInfos.Remove(guid);
        GyattAntiCheatPlugin.EnforceExactServerMods.Value = GyattAntiCheatPlugin.CheckMissingServerMods.Value = true;
        GyattAntiCheatPlugin.AutoKick.Value = GyattAntiCheatPlugin.RequireModToJoin.Value = true;
    }
}
