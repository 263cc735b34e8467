// The start: what the mod loader (BepInEx) and the game do for ForgeVisual, and no more. It loads
// the plug-ins in dependency order, makes the local player, enters a level with its effects and
// runs its frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FX_EffectSystem;
using Player;
using UnityEngine;

namespace Example;

public sealed class Game
{
    public readonly List<BasePlugin> Plugins = new();
    public PlayerAgent Player { get; private set; }
    public Camera Camera { get; private set; }
    public Humanoid ThirdPersonBody { get; private set; }
    public Humanoid FirstPersonBody { get; private set; }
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
        LoadEffects();
        return game;
    }

    // The level's effects, as the game loads them, each a blank placeholder prefab: a preloaded pool
    // for each pooled effect (under the prefab's own name), the tracer's and tripmines' assets, the
    // muzzle flashes with their sprite flash, and the effects loaded by resource name.
    static readonly string[] Pooled = { "FX_BulletImpact_Concrete", "FX_BulletImpact_Metal", "FX_BulletImpact_SheetMetal",
        "FX_BulletImpact_Glass", "FX_BulletImpact_Wood", "FX_BulletImpact_Plastic", "FX_BulletImpact_Mud", "FX_BulletImpact_Gravel",
        "FX_3D Blood Impact", "FXC_MeshBloodBomb", "FX_TorchCutting", "FX_ElevatorSparks", "FX_LockMelter", "FX_InfectionSpit" };
    static readonly string[] Assets = { "FX_Tracer", "FX_Tripmine", "FX_TripmineGlue" };
    static readonly string[] Flashes = { "AssaultRifle", "Pistol", "Shotgun", "SubMachine", "Sentrygun" };
    static readonly string[] ByResource = { "fxc_flyerdeath", "fxc_flyerbigdeath", "fx_flyer_teleport", "fx_flyer_big_teleport",
        "fxc_fleshbulb_pop", "fxc_fleshbulb_pop_boss" };

    private static void LoadEffects()
    {
        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }
        foreach (var name in Pooled)
        {
            var pool = new GameObject("FX_Pool." + name).AddComponent<FX_Pool>();
            pool.m_prefab = Prefab(name);
            FX_Manager.PreloadedPools[name] = pool;
        }
        foreach (var name in Assets)
            AssetShardManager.Loaded[$"Assets/AssetPrefabs/FX_Effects/{name}.prefab"] = Prefab(name);
        foreach (var gun in Flashes)
        {
            var flash = Prefab(gun + "_MuzzleFlash_3RD");
            flash.AddComponent<EX_SpriteMuzzleFlash>();
            AssetShardManager.Loaded[$"Assets/AssetPrefabs/Effects/Weapon/MuzzleFlash/{flash.name}.prefab"] = flash;
        }
        foreach (var name in ByResource) Resources.Register(name, Prefab(name));
    }

    // The game's part: the local player with its first-person camera (the world camera, with the
    // HUD's image effect), its inventory and its two bodies: the first-person one under the item
    // holder, head at the eye, with hand IKs from the shoulders; the third-person one with its sync
    // model's arm and head parts, the item align in the right hand and a LimbIK on the left arm.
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
        var fps = agent.FPItemHolder.FPSArms = holder.AddComponent<PlayerFPSBody>();
        var first = FirstPersonBody = new Humanoid("FirstPersonBody", holder.transform);
        first.Root.transform.localPosition = -Humanoid.Rest(19);
        (fps.m_modelRoot, fps.m_anim, fps.m_leftHandIK, fps.m_rightHandIK) = (first.Root, first.Animator, first.Limb(11), first.Limb(15));
        (fps.m_gfxTorso, fps.m_gfxHead, fps.m_gfxArms) = (new[] { first.Torso.gameObject }, new[] { first.Head.gameObject }, new[] { first.Arms.gameObject });
        first.Arms.gameObject.layer = 11;
        var third = ThirdPersonBody = new Humanoid("ThirdPersonBody", agent.transform);
        agent.AnimatorBody = third.Animator;
        var sync = agent.PlayerSyncModel = third.Root.AddComponent<PlayerSyncModelData>();
        (sync.m_gfxArms, sync.m_gfxHead) = (new[] { third.Arms.gameObject }, new[] { third.Head.gameObject });
        sync.ItemAlign = new GameObject("ItemAlign").transform;
        sync.ItemAlign.SetParent(third[17], false);
        third.Limb(11);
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
