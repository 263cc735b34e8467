// Replacement of ForgeCore's logging and settings (not the published one): one BepInEx log source
// and one BepInEx config file per mod id; ErrorOnce says a key once per mod; StartupTiming times a
// plug-in's start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ForgeCore;

public static class Log
{
    static readonly Dictionary<string, ModLog> Mods = new();

    public static ModLog For(string modId)
    {
        lock (Mods) return Mods.TryGetValue(modId, out var log) ? log : Mods[modId] = new ModLog(modId);
    }

    // A number for a message: at most two decimals, a point as separator, never "-0".
    public static string Num(double value) => (Math.Round(value, 2) + 0.0).ToString("0.##", CultureInfo.InvariantCulture);

    public static string Pos(double x, double y, double z) => $"({Num(x)}, {Num(y)}, {Num(z)})";
}

public sealed class ModLog
{
    readonly ManualLogSource _source;
    readonly HashSet<string> _said = new();

    internal ModLog(string modId) => _source = new ManualLogSource(modId);

    public void Error(string key, string message) => _source.LogError($"[{key}] {message}");

    // Only the first message under a key is logged; later ones under it are dropped.
    public void ErrorOnce(string key, string message)
    {
        lock (_said)
            if (!_said.Add(key)) return;
        Error(key, message);
    }
}

public static class Settings
{
    static readonly Dictionary<string, ConfigFile> Files = new();
    static string _folder = Path.Combine(AppContext.BaseDirectory, "config");

    // Where the config files are kept; setting it makes later binds open files there.
    public static string Folder
    {
        get => _folder;
        set
        {
            _folder = value;
            Files.Clear();
        }
    }

    public static ConfigEntry<T> Bind<T>(string modId, string section, string key, T defaultValue, string description) =>
        File(modId).Bind(section, key, defaultValue, description);

    // The mod's file, <Folder>/<modId>.cfg.
    public static ConfigFile File(string modId) =>
        Files.TryGetValue(modId, out var file) ? file : Files[modId] = new ConfigFile(Path.Combine(_folder, modId + ".cfg"), false);
}

public sealed class StartupTiming : IDisposable
{
    readonly string _modId, _step;
    readonly Action<string> _write;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    bool _done;

    public StartupTiming(string modId, Action<string> write, string step)
    {
        _modId = modId;
        _write = write;
        _step = step;
    }

    public void Complete(string message)
    {
        _done = true;
        _write($"{_modId} {message} in {_clock.ElapsedMilliseconds} ms");
    }

    // Disposed without Complete (the start threw), it says the step did not finish.
    public void Dispose()
    {
        if (_done) return;
        _done = true;
        _write($"{_modId} {_step} did not complete ({_clock.ElapsedMilliseconds} ms)");
    }
}
