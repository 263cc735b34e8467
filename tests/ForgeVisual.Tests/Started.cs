using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeVisual.Tests;

// The plug-in started once for the whole test run, the way the example starts it; the config file
// is written before the start, as a player's edit would be.
public static class Started
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "forgevisual-tests-" + Environment.ProcessId);

    private static readonly Lazy<Game> _game = new(() =>
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "EvtaNix.ForgeVisual.cfg"), "[Culling]\nDistance = 5\n");
        return Game.Start(Folder);
    });

    public static Game Game => _game.Value;

    public static string[] Errors()
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Where(line => line.StartsWith("[Error")).ToArray();
    }
}
