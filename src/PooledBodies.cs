using System;
using System.Collections.Generic;

namespace ForgeVisual;

/// <summary>
/// The live bodies of a pool, side by side with its stopped ones.
/// </summary>
internal sealed class PooledBodies<T> where T : class
{
    private readonly List<T> _live = new();
    private readonly Stack<T> _free = new();

    internal int LiveCount => _live.Count;
    internal int FreeCount => _free.Count;

    internal T this[int index] => _live[index];

    internal T? Reuse(Func<T, bool> usable)
    {
        // Bodies that fail usable are popped and dropped, not kept. A reused body is not in the
        // live list until the caller Adds it.
        while (_free.Count > 0)
        {
            var t = _free.Pop();
            if (usable(t)) return t;
        }
        return null;
    }

    internal void Add(T item) => _live.Add(item);

    internal void RemoveAt(int index) => _live.RemoveAt(index);

    /// <returns>Whether it was one of them; <paramref name="usable"/> false when it is gone, so it is not kept for reuse.</returns>
    internal bool Release(T item, Action<T> hide, bool usable)
    {
        if (!_live.Contains(item)) return false;
        // Hidden before it leaves the live list. RemoveAt never pushes to the free stack.
        hide(item);
        _live.Remove(item);
        if (usable) _free.Push(item);
        return true;
    }
}
