using System;
using System.Collections.Generic;
using ForgeCore;

namespace ForgeVisual;

/// <summary>
/// One colour in linear 0..1.
/// </summary>
public readonly struct OutlineColor : IEquatable<OutlineColor>
{
    /// <param name="a">0 is invisible, 1 fully covers what is behind it.</param>
    public OutlineColor(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    public bool Equals(OutlineColor other) => R == other.R && G == other.G && B == other.B && A == other.A;

    public override bool Equals(object? obj) => obj is OutlineColor other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A);

    /// <summary>
    /// The alpha range test also rejects NaN and infinities. Colour components have no upper bound,
    /// so values above 1 pass.
    /// </summary>
    internal bool Valid => float.IsFinite(R) && float.IsFinite(G) && float.IsFinite(B) && R >= 0 && G >= 0 && B >= 0 && A is >= 0 and <= 1;
}

/// <summary>
/// How enemy outlines look. A mod that wants a different one makes a new value rather than asking this to change.
/// </summary>
public sealed class EnemyOutlineStyle
{
    /// <summary>Whether the outline shows through walls.</summary>
    public bool XRay { get; init; }

    /// <summary>
    /// Which of several claims on one enemy is drawn. Higher wins.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// In metres, per Problem's message; Select compares squared distances against it.
    /// </summary>
    public float Range { get; init; } = 35f;

    /// <summary>From this distance onwards the colour's alpha falls linearly to nothing, so one fades out rather than ends.</summary>
    public float FadeDistance { get; init; } = 5f;

    /// <summary>At most this many outlines are drawn at once, the ones closest to the camera.</summary>
    public int MaxEnemies { get; init; } = 24;

    /// <summary>In pixels of a <b>1080 pixel</b> screen, scaled with the screen height.</summary>
    public float Width { get; init; } = 1.6f;

    /// <summary>Alert 1: waiting, not yet woken.</summary>
    public OutlineColor Sleeping { get; init; } = new(0.23f, 0.40f, 0.44f, 0.40f);

    /// <summary>Alert 2: awake but not chasing.</summary>
    public OutlineColor Awake { get; init; } = new(0.80f, 0.56f, 0.22f, 0.65f);

    /// <summary>Alert 3: has its target in sight.</summary>
    public OutlineColor Hunting { get; init; } = new(0.80f, 0.18f, 0.18f, 0.80f);

    /// <returns>The colour for <paramref name="state"/>, transparent when it is not tracked at all.</returns>
    public OutlineColor ColorOf(EnemyAlert state) => state switch
    {
        EnemyAlert.Sleeping => Sleeping,
        EnemyAlert.Awake => Awake,
        EnemyAlert.Hunting => Hunting,
        _ => default
    };

    /// <summary>What is wrong with it, or null.</summary>
    public string? Problem()
    {
        // Each test puts !IsFinite first, so NaN fails instead of slipping past a comparison.
        if (!float.IsFinite(Range) || Range <= 0 || Range > RangeLimit)
            return "Range must be above 0 and at most " + RangeLimit + " metres";
        // 0 is allowed, and so is FadeDistance equal to Range.
        if (!float.IsFinite(FadeDistance) || FadeDistance < 0 || FadeDistance > Range)
            return "FadeDistance must be between 0 and Range";
        if (MaxEnemies is < 1 or > MaxEnemiesLimit) return "MaxEnemies must be between 1 and " + MaxEnemiesLimit;
        if (!float.IsFinite(Width) || Width <= 0 || Width > WidthLimit) return "Width must be above 0 and at most " + WidthLimit + " pixels";
        if (!Sleeping.Valid || !Awake.Valid || !Hunting.Valid) return "colours must be finite, not negative, with alpha 0..1";
        return null;
    }

    /// <summary>
    /// Select clamps MaxEnemies to this, which is also the size of the tracker's selection buffers.
    /// </summary>
    public const int MaxEnemiesLimit = 128;
    public const float RangeLimit = 500f;
    public const float WidthLimit = 16f;
}

/// <summary>
/// The decisions in the enemy outline as numbers, with no game objects behind them.
/// </summary>
internal static class OutlineRules
{
    /// <summary>The width an outline gets with no value.</summary>
    public const float DefaultWidth = 1.6f;

    /// <summary>For these many metres the last seen point counts as the present one.</summary>
    public const float NearAlways = 3f;

    /// <summary>Enemies more than about 96 degrees off the camera's forward direction are not drawn.</summary>
    public const float ViewCosine = -0.1f;

    /// <summary>Enemies whose indicator is reapplied each frame.</summary>
    public const int RefreshPerFrame = 24;

    /// <summary>Frames after an arrival before an outline is placed.</summary>
    public const int LimbSettleFrames = 45;

    /// <summary>A noise wakes a sleeping enemy's outline, and the same again keeps it.</summary>
    public const float WakeSeconds = 6f;

    /// <summary>How often sleeping enemies are looked at while one is awake.</summary>
    public const float WakeScanSeconds = 0.25f;

    public const float Unlimited = 1e6f;

    /// <summary>The configured width in pixels of a 1080 pixel screen, scaled to <paramref name="screenHeight"/>.</summary>
    public static float PixelWidth(float width1080, int screenHeight) =>
        width1080 * Math.Max(1, screenHeight) / 1080f;

    /// <summary>Whether a wake scan is due: still inside the wake time and past the next scan time.</summary>
    public static bool WakeScanDue(float now, float wakeUntil, float nextScan) =>
        now < wakeUntil && now >= nextScan;

    /// <summary>When a claim of <paramref name="seconds"/> ends; one of 0 or less never ends.</summary>
    public static float Until(float now, float seconds) =>
        seconds > 0 ? now + seconds : float.PositiveInfinity;

    /// <returns>What is wrong with these, or null.</returns>
    public static string? Problem(OutlineColor color, float seconds)
    {
        if (!color.Valid) return "the colour must be finite, not negative, with alpha 0..1";
        // Zero is allowed and means the claim lasts until removed; Until turns it into positive
        // infinity.
        if (!float.IsFinite(seconds) || seconds < 0) return "seconds must be 0 (until removed) or more";
        return null;
    }
}

/// <summary>
/// Which scene volumes are cut while an outline draws. Up to <see cref="Max"/> volumes are cut together.
/// </summary>
internal static class OutlineCuts
{
    /// <summary>At most this many volumes are cut together.</summary>
    public const int Max = 4;

    /// <summary>Whether any of up to <see cref="Max"/> blend boxes contains the point.</summary>
    public static bool Removes(ReadOnlySpan<float> matrices, ReadOnlySpan<float> inverts, int count, float x, float y, float z)
    {
        // Each volume reads 16 floats of matrices, row-major with the translation in elements 3, 7
        // and 11. Volumes past Max are ignored, and matrices must hold 16 floats for each volume
        // read.
        float best = 0;
        for (int v = 0; v < Math.Min(count, Max); v++)
        {
            var m = matrices.Slice(v * 16, 16);
            var px = m[0] * x + m[1] * y + m[2] * z + m[3];
            var py = m[4] * x + m[5] * y + m[6] * z + m[7];
            var pz = m[8] * x + m[9] * y + m[10] * z + m[11];
            // 0 for a point inside the box and 1 for one outside it. With inverts zero the score
            // is 1 - d, which is 1 inside the box; a nonzero entry flips it.
            var d = Math.Max(Math.Abs(px), Math.Max(Math.Abs(py), Math.Abs(pz))) < 1f ? 0f : 1f;
            // The inverse's rows are the blend box's local axes scaled by the inverse of the half extents, so a
            // point on the edge measures one and the faces are its -1 and 1 planes.
            best = Math.Max(best, inverts[v] != 0 ? d : 1 - d);
        }
        // Example: a point at 0.8 toward a face is inside, so a volume with inverts zero scores 1
        // and removes it, while a nonzero one scores 0 and does not. With no volumes, best stays 0.
        return best > 0.5f;
    }
}

/// <summary>
/// Which of the candidates get outlined this frame.
/// </summary>
internal static class OutlineDrawSet
{
    /// <summary>Fills <paramref name="into"/> with up to <paramref name="max"/> of the candidates that are drawn.</summary>
    /// <returns>How many candidates are not drawn.</returns>
    public static int Collect<T>(IEnumerable<T> candidates, Func<T, bool> drawn, int max, List<T> into)
    {
        // into is emptied first. Every undrawn candidate is counted, even past max, but drawn ones
        // beyond max are neither added nor counted.
        into.Clear();
        int needed = 0;
        foreach (var candidate in candidates)
        {
            if (!drawn(candidate)) needed++;
            else if (into.Count < max) into.Add(candidate);
        }
        return needed;
    }
}

/// <summary>
/// The calls on whose outline is up and at what priority. Several writers and one renderer: a thing's choice has
/// to outlive the call that made it, and a call has to end theirs.
/// </summary>
internal sealed class OutlineClaims
{
    /// <summary>
    /// Parallel arrays indexed by slot. Grow resizes all six together, and any new per-slot array
    /// has to join them.
    /// </summary>
    private long[] _key = new long[16];
    private long[] _stamp = new long[16];
    private int[] _priority = new int[16];
    private int[] _generation = new int[16];
    private float[] _until = new float[16];
    private bool[] _used = new bool[16];

    /// <summary>
    /// Only grows. Freed slots below it are reused, never trimmed.
    /// </summary>
    private int _high;
    private int _live;
    /// <summary>
    /// Rises on every Add, so the later claim wins a tie in priority.
    /// </summary>
    private long _clock;

    /// <summary>One past the highest slot in use: what an enumeration runs to.</summary>
    public int Capacity => _high;

    public int Count => _live;

    public bool Live(int slot) => slot >= 0 && slot < _high && _used[slot];

    /// <summary>
    /// Key and Priority do not check the slot; call them only where Live is true.
    /// </summary>
    public long Key(int slot) => _key[slot];

    public int Priority(int slot) => _priority[slot];

    /// <summary>
    /// A claim's handle is slot plus generation. Free raises the generation, so a handle kept past
    /// its claim's end never matches a reused slot.
    /// </summary>
    public int Generation(int slot) => slot < 0 || slot >= _high ? 0 : _generation[slot];

    public int Add(long key, int priority, float until)
    {
        int slot = -1;
        // The lowest free slot is taken first, so slots stay packed under _high.
        for (int i = 0; i < _high; i++) if (!_used[i]) { slot = i; break; }
        if (slot < 0)
        {
            if (_high == _used.Length) Grow();
            slot = _high++;
        }
        _used[slot] = true;
        _key[slot] = key;
        _priority[slot] = priority;
        _until[slot] = until;
        _stamp[slot] = ++_clock;
        _live++;
        return slot;
    }

    public bool Remove(int slot, int generation)
    {
        // A stale handle, or one already removed or expired, returns false and changes nothing.
        if (!Live(slot) || _generation[slot] != generation) return false;
        Free(slot);
        return true;
    }

    /// <returns>Whether any were dropped.</returns>
    public bool Expire(float now)
    {
        bool any = false;
        for (int slot = 0; slot < _high; slot++)
        {
            // Inclusive, so a claim ends once now reaches until. A claim with an infinite until is
            // never dropped here.
            if (_used[slot] && now >= _until[slot])
            {
                Free(slot);
                any = true;
            }
        }
        return any;
    }

    public int Winner(long key)
    {
        int winner = -1;
        for (int slot = 0; slot < _high; slot++)
        {
            if (!_used[slot] || _key[slot] != key) continue;
            // Highest priority wins, and on equal priority the most recently added. Returns -1
            // when no live claim has the key.
            if (winner < 0 || _priority[slot] > _priority[winner] || (_priority[slot] == _priority[winner] && _stamp[slot] > _stamp[winner]))
                winner = slot;
        }
        return winner;
    }

    /// <returns>Whether a claim on <paramref name="key"/> already holds at least <paramref name="priority"/>.</returns>
    public bool Overrides(long key, int priority)
    {
        int winner = Winner(key);
        // An equal priority counts as already held.
        return winner >= 0 && _priority[winner] >= priority;
    }

    public void Clear()
    {
        // Frees each slot, so every generation advances and all outstanding handles go stale.
        for (int slot = 0; slot < _high; slot++) if (_used[slot]) Free(slot);
    }

    private void Free(int slot)
    {
        _used[slot] = false;
        _generation[slot]++;
        _live--;
    }

    private void Grow()
    {
        // Doubles from 16.
        int size = _used.Length * 2;
        Array.Resize(ref _key, size);
        Array.Resize(ref _stamp, size);
        Array.Resize(ref _priority, size);
        Array.Resize(ref _generation, size);
        Array.Resize(ref _until, size);
        Array.Resize(ref _used, size);
    }
}

/// <summary>
/// Which enemies the outline is drawn around, and what each is drawn in.
/// </summary>
public sealed class EnemyOutlineTracker
{
    /// <summary>
    /// Indexed by the caller's slot number. Set grows these on demand.
    /// </summary>
    private bool[] _used = new bool[64];
    private int[] _generation = new int[64];
    private float[] _x = new float[64];
    private float[] _y = new float[64];
    private float[] _z = new float[64];
    private EnemyAlert[] _state = new EnemyAlert[64];

    /// <summary>
    /// Fixed at 128, EnemyOutlineStyle.MaxEnemiesLimit, which Select's clamp never exceeds.
    /// </summary>
    private int[] _selSlot = new int[EnemyOutlineStyle.MaxEnemiesLimit];
    private int[] _selGen = new int[EnemyOutlineStyle.MaxEnemiesLimit];
    private EnemyAlert[] _selState = new EnemyAlert[EnemyOutlineStyle.MaxEnemiesLimit];
    /// <summary>
    /// Scratch for the distance sort, overwritten by every Select.
    /// </summary>
    private readonly int[] _newSlot = new int[EnemyOutlineStyle.MaxEnemiesLimit];
    private readonly float[] _newDist = new float[EnemyOutlineStyle.MaxEnemiesLimit];
    /// <summary>
    /// Holds the candidate set. Once it differs it is swapped with the selection, and the old
    /// selection becomes the next call's scratch.
    /// </summary>
    private int[] _nextSlot = new int[EnemyOutlineStyle.MaxEnemiesLimit];
    private int[] _nextGen = new int[EnemyOutlineStyle.MaxEnemiesLimit];
    private EnemyAlert[] _nextState = new EnemyAlert[EnemyOutlineStyle.MaxEnemiesLimit];

    private int _high;
    private int _cursor;

    public int Capacity => _high;

    public int SelectedCount { get; private set; }

    public bool Used(int slot) => slot >= 0 && slot < _high && _used[slot];

    /// <summary>The generation the slot is on, zero when it is free.</summary>
    public int Generation(int slot) => Used(slot) ? _generation[slot] : 0;

    public EnemyAlert State(int slot) => Used(slot) ? _state[slot] : EnemyAlert.Idle;

    /// <returns>Which slot the next refresh looks at, walking in order and starting over past the end.</returns>
    public int NextSlot(int slotCount)
    {
        if (slotCount <= 0) return -1;
        // Starts over when the count shrinks below the cursor; no slots gives -1.
        if (_cursor >= slotCount) _cursor = 0;
        return _cursor++;
    }

    public void Set(int slot, int generation, float x, float y, float z, EnemyAlert state)
    {
        // Negative slots are ignored, and the generation is whatever the caller passes.
        if (slot < 0) return;
        if (slot >= _used.Length) Grow(slot + 1);
        if (slot >= _high) _high = slot + 1;
        _used[slot] = true;
        _generation[slot] = generation;
        _x[slot] = x;
        _y[slot] = y;
        _z[slot] = z;
        _state[slot] = state;
    }

    /// <returns>Whether the caller's selection was that enemy's, and therefore has to be settled.</returns>
    public bool Release(int slot)
    {
        // _high is not lowered and the selection is left alone; when this returns true the caller
        // has to settle it.
        if (!Used(slot)) return false;
        _used[slot] = false;
        _state[slot] = EnemyAlert.Idle;
        return IsSelected(slot);
    }

    public bool IsSelected(int slot)
    {
        for (int i = 0; i < SelectedCount; i++) if (_selSlot[i] == slot) return true;
        return false;
    }

    public int SelectedSlot(int index) => _selSlot[index];

    public EnemyAlert SelectedState(int index) => _selState[index];

    public void ClearSelection()
    {
        SelectedCount = 0;
    }

    /// <summary>
    /// Chooses the nearest enemies with any tracked state within range, in front of the camera.
    /// </summary>
    /// <returns>Whether this is a different set from the last call.</returns>
    public bool Select(EnemyOutlineStyle style, float cx, float cy, float cz, float fx, float fy, float fz)
    {
        // The clamp keeps the sort inside the 128-entry buffers even for a style that fails
        // Problem.
        int max = Math.Clamp(style.MaxEnemies, 1, EnemyOutlineStyle.MaxEnemiesLimit);
        float rangeSq = style.Range * style.Range;
        float nearSq = 3f * 3f;
        int selected = 0;

        for (int slot = 0; slot < _high; slot++)
        {
            // Idle enemies are never selected.
            if (!_used[slot] || _state[slot] == EnemyAlert.Idle) continue;
            float dx = _x[slot] - cx, dy = _y[slot] - cy, dz = _z[slot] - cz;
            float distSq = dx * dx + dy * dy + dz * dz;
            // An enemy exactly at Range is kept. The forward vector must be unit length, since the
            // view test compares the dot product with ViewCosine times the distance.
            if (distSq > rangeSq) continue;
            // A direction, not an angle: an enemy closer than 3 metres is drawn wherever the camera is pointing,
            // and one past it only when it is not behind the camera.
            if (distSq > nearSq && dx * fx + dy * fy + dz * fz < OutlineRules.ViewCosine * MathF.Sqrt(distSq))
                continue;

            // Keeps the max nearest, sorted by distance. When full, a candidate no closer than the
            // farthest is skipped, so on a tie the lower slot stays.
            if (selected == max && distSq >= _newDist[selected - 1]) continue;
            // When full, the farthest entry is overwritten and the newcomer shifts down into
            // place. With max 2 holding distances 4 and 9, a new 1 leaves 1 and 4, and 9 is
            // dropped.
            int at = selected < max ? selected++ : selected - 1;
            while (at > 0 && _newDist[at - 1] > distSq)
            {
                _newDist[at] = _newDist[at - 1];
                _newSlot[at] = _newSlot[at - 1];
                at--;
            }
            _newDist[at] = distSq;
            _newSlot[at] = slot;
        }

        // Slot order, so one enemy keeps its place in the list as the others move around it.
        for (int i = 0; i < selected; i++)
        {
            int slot = _newSlot[i];
            int at = i;
            while (at > 0 && _nextSlot[at - 1] > slot) { _nextSlot[at] = _nextSlot[at - 1]; at--; }
            _nextSlot[at] = slot;
        }

        // A change in count, slot, generation or alert state all count, so an alert change alone
        // reports a new set.
        bool changed = selected != SelectedCount;
        for (int i = 0; i < selected; i++)
        {
            int slot = _nextSlot[i];
            _nextGen[i] = _generation[slot];
            _nextState[i] = _state[slot];
            if (!changed && (_selSlot[i] != slot || _selGen[i] != _nextGen[i] || _selState[i] != _nextState[i])) changed = true;
        }
        // When nothing changed, the selection arrays are left as they were.
        if (!changed) return false;

        (_selSlot, _nextSlot) = (_nextSlot, _selSlot);
        (_selGen, _nextGen) = (_nextGen, _selGen);
        (_selState, _nextState) = (_nextState, _selState);

        SelectedCount = selected;
        return true;
    }

    private void Grow(int needed)
    {
        // Doubles until it reaches needed, so a slot far past the end grows in one step.
        int size = _used.Length;
        while (size < needed) size *= 2;
        Array.Resize(ref _used, size);
        Array.Resize(ref _generation, size);
        Array.Resize(ref _x, size);
        Array.Resize(ref _y, size);
        Array.Resize(ref _z, size);
        Array.Resize(ref _state, size);
    }
}

/// <summary>
/// An ON/OFF switch held by identity: <c>Current</c> is the switch that was last switched on and has not been
/// switched off.
/// </summary>
internal sealed class OutlineScopes<T> where T : class
{
    /// <summary>
    /// Current is decided by the _clock order, not the position in the list.
    /// </summary>
    private readonly List<(T Scope, long Order)> _on = new();
    private long _clock;

    public T? Current { get; private set; }

    /// <returns>Whether that changed what is current.</returns>
    public bool Set(T scope, bool on)
    {
        int at = -1;
        for (int i = 0; i < _on.Count; i++)
            if (ReferenceEquals(_on[i].Scope, scope)) { at = i; break; }

        // Switching on a scope that is already on, or off one that is off, changes nothing and
        // returns false. A second on does not make a scope current again.
        if (on && at < 0) _on.Add((scope, ++_clock));
        else if (!on && at >= 0) _on.RemoveAt(at);
        else return false;

        var before = Current;
        Current = null;
        long best = long.MinValue;
        foreach (var (s, order) in _on)
            if (order > best) { best = order; Current = s; }
        // Switching off a scope that is not current leaves Current as it was and returns false.
        return !ReferenceEquals(before, Current);
    }

    public bool IsOn(T scope)
    {
        foreach (var (s, _) in _on) if (ReferenceEquals(s, scope)) return true;
        return false;
    }
}
