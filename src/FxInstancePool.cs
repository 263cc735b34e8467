using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A store of reusable model copies (<see cref="FxInstance"/>) owned by one user.
/// </summary>
public sealed class FxInstancePool : System.IDisposable
{
    public FxInstancePool(string name)
    {
        _root = new GameObject(name);
        // The root and the copies under it outlive scene loads.
        Object.DontDestroyOnLoad(_root);
        ForgeCore.Assets.Keep(_root);
        // Listed so that the shared tick and clear reach this pool.
        Pools.Add(this);
    }

    public FxInstance Take(ModelHandle model, Color? tint = null)
    {
        // A disposed pool refuses new takes.
        if (_disposed) throw new System.ObjectDisposedException(nameof(FxInstancePool));
        // A null model logs once and hands back the reserved blank.
        if (model is null) return (Failed(null) ?? FxInstance.Blank).Reserve();
        // Walks backward, so RemoveAt does not skip the next entry.
        for (var i = _instances.Count - 1; i >= 0; i--)
        {
            var instance = _instances[i];
            if (!instance.Valid) { _instances.RemoveAt(i); continue; }
            // Only a free copy of the same model with the same tint is reused.
            if (instance.Is(model, tint) && instance.Free) return instance.Reserve();
        }
        return (Create(model, tint) ?? FxInstance.Blank).Reserve();
    }

    /// <summary>
    /// Makes up to <b>count</b> copies ahead of time, one per step, so the caller can spread
    /// the work across frames.
    /// </summary>
    /// <remarks>
    /// The walk stops at the first copy that cannot be made.
    /// </remarks>
    public IEnumerable<object> Prepare(ModelHandle model, int count, Color? tint = null)
    {
        if (model is null) { Failed(null); yield break; }
        // A count of zero or less yields no steps.
        for (var i = 0; i < count; i++)
        {
            if (Create(model, tint) is null) break;
            yield return null;
        }
    }

    /// <summary>
    /// Makes a copy, or answers null and logs the reason once.
    /// </summary>
    private FxInstance Create(ModelHandle model, Color? tint)
    {
        try
        {
            var gameObject = model.Make(Vector3.zero, Quaternion.identity, _root.transform)
                ?? throw new System.InvalidOperationException("ForgeVisual cannot make a copy of " + model.Name + ": its materials are not ready.");
            // A tinted copy's name carries its colour, so copies of one model with different tints
            // can be told apart.
            gameObject.name = tint is { } colour ? model.Name + "#" + colour : model.Name;
            var instance = new FxInstance(model, tint, gameObject);
            _instances.Add(instance);
            return instance;
        }
        catch (System.Exception e)
        {
            return Failed(model.Name + ": " + e);
        }
    }

    private FxInstance Failed(string why)
    {
        Plugin.Logger.ErrorOnce("visual-pool-draws-nothing", "effect pool " + _root.name + " draws nothing for " + (why ?? "an effect that was not found") + ".");
        return null;
    }

    private void Tick(float now)
    {
        for (var i = 0; i < _instances.Count; i++) _instances[i].Tick(now);
    }

    internal static void TickAll(float now)
    {
        for (var i = 0; i < Pools.Count; i++) Pools[i].Tick(now);
    }

    public void Clear()
    {
        foreach (var instance in _instances)
            if (instance.Valid) instance.Kill();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Taken off the shared list, so TickAll and ClearAll no longer reach it.
        Pools.Remove(this);
        _instances.Clear();
        // Destroying the root also destroys every copy under it.
        if (_root != null) Object.Destroy(_root);
    }

    private readonly GameObject _root;
    internal static void ClearAll()
    {
        for (var i = 0; i < Pools.Count; i++) Pools[i].Clear();
    }

    private static readonly List<FxInstancePool> Pools = new();
    private readonly List<FxInstance> _instances = new();
    private bool _disposed;
}
