// The start: what the mod loader (BepInEx) and the game do for ForgeVisual, and no more. It loads
// the plug-ins in dependency order, makes the local player, enters a level and runs its frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Player;
using UnityEngine;

namespace Example;

public sealed class Game
{
    public readonly List<BasePlugin> Plugins = new();
    public PlayerAgent Player { get; private set; }
    public Camera Camera { get; private set; }
    private UI_Apply _hud;
    private readonly RenderTexture _frame = new(1920, 1080, 24);

    // The loader's part: finds the [BepInPlugin] classes in ForgeCore, ForgeVisual and each given
    // plug-in DLL, orders them by [BepInDependency], creates each and calls Load().
    public static Game Start(string configFolder, params Assembly[] mods)
    {
        ForgeCore.Settings.Folder = configFolder;
        var found = new Dictionary<string, (Type Type, BepInPlugin Info)>();
        foreach (var assembly in new[] { typeof(ForgeCore.ForgeCorePlugin).Assembly, Assembly.Load("ForgeVisual") }.Concat(mods))
            foreach (var type in assembly.GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() is { } info && typeof(BasePlugin).IsAssignableFrom(type))
                    found[info.GUID] = (type, info);
        var game = new Game();
        var loaded = new HashSet<string>();
        void Load(string guid, HashSet<string> path)
        {
            if (loaded.Contains(guid) || !path.Add(guid)) return;
            var (type, info) = found[guid];
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (!found.ContainsKey(dependency.DependencyGUID))
                {
                    Console.WriteLine($"[Error  :BepInEx] {info.Name} is not loaded: it needs {dependency.DependencyGUID}");
                    return;
                }
                Load(dependency.DependencyGUID, path);
                if (!loaded.Contains(dependency.DependencyGUID)) return;
            }
            var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true)!;
            Console.WriteLine($"[Info   :BepInEx] Loading [{info.Name} {info.Version}]");
            try
            {
                plugin.Load();
            }
            catch (Exception error)
            {
                // As the loader does: a plug-in whose Load throws is reported and left out.
                Console.WriteLine($"[Error  :BepInEx] Error loading [{info.Name}]: {error}");
                return;
            }
            game.Plugins.Add(plugin);
            loaded.Add(guid);
        }
        foreach (var guid in found.Keys) Load(guid, new HashSet<string>());
        game.MakePlayer();
        GameStateManager.ChangeState(eGameStateName.InLevel);
        return game;
    }

    // The game's part: the local player with its first-person camera (the world camera, with the
    // HUD's image effect), its first-person body and inventory.
    private void MakePlayer()
    {
        var agent = new GameObject("LocalPlayer").AddComponent<LocalPlayerAgent>();
        agent.Owner = new SNet_Player { Lookup = 1 };
        agent.IsLocallyOwned = true;
        agent.Inventory = agent.gameObject.AddComponent<PlayerInventoryBase>();
        agent.SyncIK = agent.gameObject.AddComponent<PlayerSyncIK>();
        var eye = new GameObject("FPSCamera");
        eye.transform.SetParent(agent.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        agent.FPSCamera = eye.AddComponent<FPSCamera>();
        Camera = eye.AddComponent<Camera>();
        _hud = eye.AddComponent<UI_Apply>();
        ClusteredRendering.Current = eye.AddComponent<ClusteredRendering>();
        ClusteredRendering.Current.m_camera = Camera;
        var holder = new GameObject("FPItemHolder");
        holder.transform.SetParent(eye.transform, false);
        agent.FPItemHolder = holder.AddComponent<FirstPersonItemHolder>();
        agent.FPItemHolder.m_ItemLayerCamera = Camera;
        agent.FPItemHolder.FPSArms = holder.AddComponent<PlayerFPSBody>();
        var ambient = new GameObject("AmbientLight");
        ambient.transform.SetParent(agent.transform, false);
        agent.m_ambientLight = ambient.AddComponent<EffectLight>();
        PlayerManager.LocalPlayer = agent;
        Player = agent;
    }

    // One frame: time moves on, ForgeCore's Update and LateUpdate callbacks run, then what the
    // engine does at render (the camera's pre-render callbacks, the HUD's image effect).
    public void Frame(float delta = 1f / 60f)
    {
        Time.Advance(delta);
        ForgeCore.Frame.RunUpdate();
        if (Player.FPItemHolder != null) Player.FPItemHolder.LateUpdate();
        ForgeCore.Frame.RunLateUpdate();
        Camera.Render();
        _hud.OnRenderImage(_frame, null);
    }

    public void ReloadCheckpoint() => CheckpointManager.ReloadCheckpoint();

    public void EndLevel() => GameStateManager.ChangeState(eGameStateName.AfterLevel);

    // Plug-in DLLs named on the command line, loaded from their own folders.
    public static Assembly[] LoadMods(IEnumerable<string> paths) =>
        paths.Select(path => Assembly.LoadFrom(Path.GetFullPath(path))).ToArray();
}
