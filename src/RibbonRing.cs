using System;
using System.Collections.Generic;

namespace ForgeVisual;

// A fixed-length history of samples taken at a fixed step, newest first by index.
internal sealed class RibbonRing<T> where T : struct
{
    private readonly T[] _ring;
    private int _head;
    private float _next;

    internal RibbonRing(int points, float step)
    {
        // Two samples is the least a strip renders.
        if (points < 2) throw new ArgumentOutOfRangeException(nameof(points), "A ribbon has at least two points.");
        if (!(step > 0f)) throw new ArgumentOutOfRangeException(nameof(step), "The sample step must be positive.");
        _ring = new T[points];
        Step = step;
    }

    internal int Count => _ring.Length;
    internal float Step { get; }

    // Every sample set to the start.
    internal void Reset(T start, float now)
    {
        for (int i = 0; i < _ring.Length; i++) _ring[i] = start;
        _head = 0;
        _next = now + Step;
    }

    // More than one sample on a slow frame; the newest always holds `position`.
    internal void Sample(T position, float now)
    {
        while (now >= _next)
        {
            // Moving the head forward overwrites the oldest sample, so the ring always holds Count
            // samples.
            _head = (_head + 1) % _ring.Length;
            _ring[_head] = position;
            _next += Step;
            // A pause must not build up samples.
            if (now - _next > 0.1f) _next = now + Step;
        }
        // The head sample is rewritten every call, so index 0 follows the live position between
        // steps.
        _ring[_head] = position;
    }

    /// <summary>
    /// Index 0 is the newest sample. Adding twice the length keeps the modulo non-negative for any
    /// i up to twice Count.
    /// </summary>
    internal T this[int i] => _ring[(_head - i + _ring.Length * 2) % _ring.Length];
}

// Points on a hexagonal grid inside a disc, nearest the centre first, as x,y pairs.
internal static class FieldPoints
{
    internal static float[] Disc(float radius, float spacing, int cap)
    {
        if (!(radius > 0f) || !(spacing > 0f) || cap < 1)
            return new float[2]; // a single point at the centre
        // A radius too wide for the budget spreads the points rather than counting past it.
        float pitch = Math.Max(spacing, (float)Math.Sqrt(Math.PI * radius * radius / (0.866 * cap)));
        int rows = (int)(radius / (pitch * 0.866f)) + 1;
        int columns = (int)(radius / pitch) + 1;
        var pool = new List<(float d2, float x, float y)>();
        for (int row = -rows; row <= rows; row++)
            for (int column = -columns - 1; column <= columns + 1; column++)
            {
                float x = (column + (row & 1) * 0.5f) * pitch, y = row * pitch * 0.866f;
                float d2 = x * x + y * y;
                if (d2 <= radius * radius) pool.Add((d2, x, y));
            }
        // Ties in distance keep no fixed order, because List.Sort is unstable.
        pool.Sort((a, b) => a.d2.CompareTo(b.d2));
        int take = Math.Min(cap, pool.Count);
        float[] points = new float[take * 2];
        for (int i = 0; i < take; i++) { points[i * 2] = pool[i].x; points[i * 2 + 1] = pool[i].y; }
        return points;
    }
}
