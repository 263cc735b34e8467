// Replacement of ForgeCore's game hooks and events (not the published one): real Harmony patches on
// the game's methods call the handlers mods give to Before/After; level end and checkpoint reload are
// raised from the game's own ChangeState and ReloadCheckpoint.
using System;
using System.Collections.Generic;
using System.Reflection;
using Enemies;
using Gear;
using HarmonyLib;

namespace ForgeCore;

public static class GameHooks
{
    public static readonly GameHook<FirstPersonItemHolder, ValueTuple> FirstPersonHolderLateUpdate =
        new(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.LateUpdate), (self, _) => (FirstPersonItemHolder)self);

    // The item and the visibility asked for.
    public static readonly GameHook<(ItemEquippable, bool), ValueTuple> MagazineVisibility =
        new(typeof(ItemEquippable), nameof(ItemEquippable.SetMagazineVisible), (self, args) => ((ItemEquippable)self, (bool)args[0]));

    public static readonly GameHook<GearPartHolder, ValueTuple> GearPartsSpawned =
        new(typeof(GearPartHolder), nameof(GearPartHolder.OnAllPartsSpawned), (self, _) => (GearPartHolder)self);

    public static readonly GameHook<BulletWeapon, ValueTuple> BulletWeaponWielded =
        new(typeof(BulletWeapon), nameof(BulletWeapon.OnWield), (self, _) => (BulletWeapon)self);

    // After: whether the limb's enemy is dead once the limb is gone.
    public static readonly GameHook<Dam_EnemyDamageLimb, bool> EnemyLimbDestroyed =
        new(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.DestroyLimb), (self, _) => (Dam_EnemyDamageLimb)self, Killed);

    public static readonly GameHook<Dam_EnemyDamageLimb_Custom, bool> EnemyCustomLimbDestroyed =
        new(typeof(Dam_EnemyDamageLimb_Custom), nameof(Dam_EnemyDamageLimb_Custom.DestroyLimb), (self, _) => (Dam_EnemyDamageLimb_Custom)self, Killed);

    static bool Killed(Dam_EnemyDamageLimb limb)
    {
        EnemyAgent? owner = limb.m_base != null ? limb.m_base.Owner : null;
        return owner != null && !owner.Alive;
    }

    static readonly Harmony Harmony = new(ForgeCorePlugin.Id);
    static readonly Dictionary<MethodBase, IHook> Hooked = new();

    internal interface IHook
    {
        void Before(object self, object[] args);
        void After(object self, object[] args);
    }

    internal static void Patch(MethodInfo method, IHook hook)
    {
        Hooked[method] = hook;
        Harmony.Patch(method, new HarmonyMethod(typeof(GameHooks), nameof(Prefix)), new HarmonyMethod(typeof(GameHooks), nameof(Postfix)));
    }

    static void Prefix(MethodBase __originalMethod, object __instance, object[] __args) => Hooked[__originalMethod].Before(__instance, __args);

    static void Postfix(MethodBase __originalMethod, object __instance, object[] __args) => Hooked[__originalMethod].After(__instance, __args);
}

// One game method: Before handlers run ahead of it, After handlers once it returned. The method is
// patched when the first handler is given; a handler that throws is logged and the game goes on.
public sealed class GameHook<TCall, TAfter> : GameHooks.IHook
{
    readonly MethodInfo _method;
    readonly Func<object, object[], TCall> _call;
    readonly Func<TCall, TAfter> _after;
    readonly List<Action<TCall>> _before = new();
    readonly List<Action<TCall, TAfter>> _afterHandlers = new();
    bool _patched;

    internal GameHook(Type type, string method, Func<object, object[], TCall> call, Func<TCall, TAfter>? after = null)
    {
        _method = AccessTools.Method(type, method);
        _call = call;
        _after = after ?? (_ => default!);
    }

    public void Before(Action<TCall> handler)
    {
        _before.Add(handler);
        Patch();
    }

    public void After(Action<TCall, TAfter> handler)
    {
        _afterHandlers.Add(handler);
        Patch();
    }

    void Patch()
    {
        if (_patched) return;
        _patched = true;
        GameHooks.Patch(_method, this);
    }

    void GameHooks.IHook.Before(object self, object[] args)
    {
        if (_before.Count == 0) return;
        TCall call = _call(self, args);
        foreach (var handler in _before.ToArray()) Guard(() => handler(call));
    }

    void GameHooks.IHook.After(object self, object[] args)
    {
        if (_afterHandlers.Count == 0) return;
        TCall call = _call(self, args);
        TAfter after = _after(call);
        foreach (var handler in _afterHandlers.ToArray()) Guard(() => handler(call, after));
    }

    void Guard(Action run)
    {
        try
        {
            run();
        }
        catch (Exception e)
        {
            string name = _method.DeclaringType!.Name + "." + _method.Name;
            Log.For(ForgeCorePlugin.Id).ErrorOnce("hook-failed-" + name, $"a handler on {name} failed: {e}");
        }
    }
}

public static class Patches
{
    public static LazyPatch Lazy(string harmonyId, Action<Harmony> apply) => new(harmonyId, apply);
}

// Patches that are applied the first time Ensure is called, and never again.
public sealed class LazyPatch
{
    readonly string _harmonyId;
    readonly Action<Harmony> _apply;
    bool _applied;

    internal LazyPatch(string harmonyId, Action<Harmony> apply)
    {
        _harmonyId = harmonyId;
        _apply = apply;
    }

    public void Ensure()
    {
        if (_applied) return;
        _applied = true;
        _apply(new Harmony(_harmonyId));
    }
}

public static class GameEvents
{
    static Action? _levelEnded, _checkpointReloaded;
    static eGameStateName _was;
    static bool _hooked;

    static readonly GameHook<eGameStateName, ValueTuple> StateChange =
        new(typeof(GameStateManager), nameof(GameStateManager.ChangeState), (_, args) => (eGameStateName)args[0]);

    static readonly GameHook<ValueTuple, ValueTuple> Reload =
        new(typeof(CheckpointManager), nameof(CheckpointManager.ReloadCheckpoint), (_, _) => default);

    // The game leaves the level it was in (InLevel changes to any other state).
    public static event Action LevelEnded
    {
        add
        {
            Hook();
            _levelEnded += value;
        }
        remove => _levelEnded -= value;
    }

    public static event Action CheckpointReloaded
    {
        add
        {
            Hook();
            _checkpointReloaded += value;
        }
        remove => _checkpointReloaded -= value;
    }

    internal static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        StateChange.Before(_ => _was = GameStateManager.CurrentStateName);
        StateChange.After((state, _) =>
        {
            if (_was == eGameStateName.InLevel && state != eGameStateName.InLevel) Raise(_levelEnded, "level-ended");
        });
        Reload.After((_, _) => Raise(_checkpointReloaded, "checkpoint-reloaded"));
    }

    // Every handler runs, even after one that throws.
    static void Raise(Action? handlers, string what)
    {
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Log.For(ForgeCorePlugin.Id).ErrorOnce(what + "-handler-failed", $"a {what} handler failed: {e}");
            }
        }
    }
}
