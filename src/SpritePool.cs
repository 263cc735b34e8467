using ForgeCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>Everything one sprite spawns from.</summary>
public struct SpriteSpawn
{
    public SpriteSheet Sheet;
    public SpriteFace Face;
    public FxBlend Blend;

    public Vector3 Position;

    public Vector3 Velocity;

    /// <summary>Which way <see cref="SpriteFace.Floor"/> lays it.</summary>
    public Vector3 Normal;

    public float Life;
    public float Size0, Size1;
    public Color Colour0, Colour1;

    /// <summary>Seconds before it appears at all.</summary>
    public float Delay;
    public float Drag, Gravity;
    public float Spin;

    /// <summary>NaN is random.</summary>
    public float Rotation;

    /// <summary>-1 is random.</summary>
    public int Cell;

    /// <summary>Through the sheet's cells over time instead of holding one cell.</summary>
    public bool Flip;
    public float FlipFps;

    /// <summary>How many of the cells the flip uses from the start: 0 is every one.</summary>
    public int FlipFrames;

    /// <summary>Subtracted off the flip's clock, so the flip begins part-way through. Zero is the start.</summary>
    public float FlipPhase;

    /// <summary>A streak's length against its size.</summary>
    public float Aspect;

    /// <summary>A streak's extra length per unit of speed.</summary>
    public float Stretch;

    /// <summary>The fraction of its life it holds at full strength before it fades to nothing.</summary>
    public float Hold;

    /// <summary>Fades in over this many seconds instead of appearing at once.</summary>
    public float FadeIn;

    /// <summary>Its claim on a slot when the pool is full.</summary>
    public int Priority;

    /// <summary>Called once it ends on its own, with its position and <see cref="EndScale"/>;
    /// not on <see cref="SpritePool.Kill"/>.</summary>
    public SpriteEnd OnEnd;

    /// <summary>Handed to <see cref="OnEnd"/>.</summary>
    public float EndScale;

    /// <summary>
    /// Starts with a random roll and cell, square aspect, a short 0.06 s fade-in and the sheet's
    /// own blend.
    /// </summary>
    public static SpriteSpawn Of(SpriteSheet sheet, SpriteFace face, Vector3 position, float life, float size0, float size1, Color colour0, Color colour1) =>
        new()
        {
            Sheet = sheet,
            Face = face,
            Blend = sheet.Blend,
            Position = position,
            Normal = Vector3.up,
            Life = life,
            Size0 = size0,
            Size1 = size1,
            Colour0 = colour0,
            Colour1 = colour1,
            Rotation = float.NaN,
            Cell = -1,
            Aspect = 1f,
            FadeIn = 0.06f,
            EndScale = 1f,
        };
}

/// <summary>Which spawn a sprite is.</summary>
public readonly struct Sprite
{
    public static readonly Sprite None = new(-1, 0, null);

    internal readonly int Slot;
    internal readonly int Generation;
    internal readonly DecalRing Ring;

    internal Sprite(int slot, int generation, DecalRing ring)
    {
        Slot = slot;
        Generation = generation;
        Ring = ring;
    }

    /// <summary>
    /// A handle from before the slot was reused fails the generation check and reads as dead.
    /// </summary>
    public bool Alive => Slot >= 0 && SpritePool.IsCurrent(this);
}

/// <summary>One live sprite.</summary>
internal sealed class SpriteParticle
{
    internal Transform T;
    internal MeshRenderer R;
    internal MeshFilter F;
    internal bool Live, Shown, Attached, Drawn;
    internal SpriteSheet Sheet;
    internal SpriteFace Face;
    internal Vector3 Pos, Vel, Normal;
    internal float Drag, Gravity, Spin, Rot;
    internal float Born;

    /// <summary>Last time stepped.</summary>
    internal float Last;
    internal float Life;

    /// <summary>The clock the flip's cells are read off: the flip phase shifts it back, so a late start begins part-way through.</summary>
    internal float T0;
    internal float FlipFps;
    internal float Size0, Size1;
    internal float Aspect, Stretch, Hold, FadeIn, Cut;
    internal float EndScale;

    /// <summary>How many cells the flip runs through: 0 holds one cell.</summary>
    internal int FlipCount;
    internal int Cell;
    internal Color C0, C1;

    internal SpriteEnd OnEnd;
}

/// <summary>The spawn, the lifecycle, the overdraw guard, and the ground decals.</summary>
public static class SpritePool
{
    public const int Capacity = 256;
    private const float InvisibleAlpha = 0.004f;
    private static readonly SpriteParticle[] All = new SpriteParticle[Capacity];
    private static readonly SlotBook Book = new(Capacity);
    private static DecalRing[] _rings = new DecalRing[4];

    /// <summary>
    /// A fixed seed gives the same random sequence on every run.
    /// </summary>
    private static readonly FxRandom Random = new(0x9E3779B9);
    private static MaterialPropertyBlock _block;
    private static int _colorId;
    private static bool _ready, _failed;
    private static GameObject _root;
    private static float _shed;
    private static float _covTotal, _covShed;
    private static int _ringCount;

    public static int Live => Book.LiveCount;

    public static float Rnd() => Random.Next();
    public static float Range(float low, float high) => Random.Range(low, high);

    public static Sprite Emit(in SpriteSpawn s)
    {
        if (!Ready() || s.Sheet == null) return Sprite.None;
        // Priority decides whether a full pool gives up a lower claim's slot; a negative slot
        // means nothing was taken.
        var slot = Book.Take(s.Priority, false, out var evicted);
        if (slot < 0) return Sprite.None;
        var p = All[slot];
        // A taken-over slot may still be showing its old sprite, so it is hidden before the
        // restart.
        if (evicted) Hide(p);
        Start(p, in s, Scene.Now);
        return new Sprite(slot, Book.Generation(slot), null);
    }

    /// <summary>Held by the caller rather than played out: <see cref="Move"/>, <see cref="Resize"/> and
    /// <see cref="Recolour"/> drive it afterwards and nothing ends it on its own.</summary>
    public static Sprite Attach(in SpriteSpawn s)
    {
        if (!Ready() || s.Sheet == null) return Sprite.None;
        // Attached sprites claim at the highest priority so that crowding never drops one the
        // caller still drives.
        var slot = Book.Take(int.MaxValue, true, out var evicted);
        if (slot < 0) return Sprite.None;
        var p = All[slot];
        if (evicted) Hide(p);
        Start(p, in s, Scene.Now);
        // Set after Start, because Start clears the flag.
        p.Attached = true;
        return new Sprite(slot, Book.Generation(slot), null);
    }

    /// <summary>Sets its position and velocity. A no-op once the sprite has died.</summary>
    public static void Move(Sprite sprite, Vector3 position, Vector3 velocity)
    {
        if (!TryGet(sprite, out var p)) return;
        p.Pos = position;
        p.Vel = velocity;
    }

    /// <summary>Its size stops easing and holds <paramref name="size"/>, with <paramref name="aspect"/>. A no-op
    /// once the sprite has died.</summary>
    public static void Resize(Sprite sprite, float size, float aspect)
    {
        if (!TryGet(sprite, out var p)) return;
        p.Size0 = p.Size1 = size;
        p.Aspect = aspect;
    }

    /// <summary>Holds <paramref name="colour"/> instead of easing between its two colours. A no-op once the sprite has died.</summary>
    public static void Recolour(Sprite sprite, Color colour)
    {
        if (!TryGet(sprite, out var p)) return;
        p.C0 = p.C1 = colour;
    }

    /// <summary>Sets the plane's own roll in radians. A no-op once the sprite has died.</summary>
    public static void Turn(Sprite sprite, float radians)
    {
        if (!TryGet(sprite, out var p)) return;
        p.Rot = radians;
    }

    /// <summary>Hides it and frees the slot. Stale handles — the pool moved on — are no-ops.</summary>
    public static void Kill(Sprite sprite)
    {
        if (!TryGet(sprite, out var p)) return;
        // A decal's slot belongs to its ring, not to the pool's book, so the ring frees it.
        if (sprite.Ring != null) { sprite.Ring.Kill(sprite.Slot); return; }
        Hide(p);
        Book.Free(sprite.Slot);
    }

    /// <summary>A ring of decals with its own cap, stepped with the pool's sprites.</summary>
    public static DecalRing CreateDecals(int capacity)
    {
        if (!Ready()) return null;
        var ring = new DecalRing(capacity, _root.transform);
        // The ring list doubles when it is full: 4 rings, then 8, then 16.
        if (_ringCount == _rings.Length)
            System.Array.Resize(ref _rings, _ringCount * 2);
        _rings[_ringCount++] = ring;
        return ring;
    }

    /// <summary>Emits each sheet once, faint and short-lived, so its first real use doesn't pay for building it.</summary>
    public static void Warm(Vector3 at, params SpriteSheet[] sheets)
    {
        if (!Ready()) return;
        Color c = new(1, 1, 1, 0.03f);
        foreach (var s in sheets) if (s != null)
        {
            var w = SpriteSpawn.Of(s, SpriteFace.Camera, at, 0.3f, 0.05f, 0.05f, c, c);
            // The lowest priority, so a warm-up sprite never takes a slot from a real one.
            w.Cell = 0; w.Priority = int.MinValue;
            Emit(in w);
        }
    }

    internal static bool IsCurrent(Sprite sprite)
    {
        if (sprite.Ring != null) return sprite.Ring.IsCurrent(sprite);
        // Any handle to a pool that is not ready, or to a slot freed or reused since, is stale.
        return _ready && sprite.Slot < Capacity && Book.Live(sprite.Slot) && Book.Generation(sprite.Slot) == sprite.Generation;
    }

    private static bool TryGet(Sprite sprite, out SpriteParticle p)
    {
        p = null;
        if (sprite.Slot < 0 || !IsCurrent(sprite)) return false;
        p = sprite.Ring != null ? sprite.Ring.At(sprite.Slot) : All[sprite.Slot];
        return true;
    }

    /// <summary>One sprite's own transform and mesh, hidden until it is drawn.</summary>
    internal static SpriteParticle MakeParticle(Transform parent)
    {
        var go = new GameObject("sprite");
        go.transform.SetParent(parent, false);
        var f = go.AddComponent<MeshFilter>();
        var r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.enabled = false;
        return new SpriteParticle { T = go.transform, R = r, F = f };
    }

    private static bool Ready()
    {
        // The root can be collected by the engine, for example across a load; it is then rebuilt
        // from scratch.
        if (_ready && _root != null && !_root.WasCollected) return true;
        // When the particle shader is missing, the pool stays off for good instead of trying again
        // on every call.
        if (_failed) return false;
        // Old handles and rings are dropped before new particles replace the lost ones.
        if (_ready) Rebuild();
        if (Shaders.Particle == null)
        {
            _failed = true;
            return false;
        }

        _root = new GameObject("ForgeVisual sprites");
        // Kept across scene loads so that pooled sprites outlive a scene change.
        Object.DontDestroyOnLoad(_root);
        Assets.Keep(_root);
        for (var i = 0; i < Capacity; i++) All[i] = MakeParticle(_root.transform);
        _colorId = Shader.PropertyToID("_Color");
        _block = new MaterialPropertyBlock();
        _ready = true;
        return true;
    }

    private static void Rebuild()
    {
        _ready = false;
        Book.Clear();
        _ringCount = 0;
    }

    internal static void Start(SpriteParticle p, in SpriteSpawn s, float now)
    {
        var cells = s.Sheet.Cells;
        var delayed = now + s.Delay;
        p.Live = true;
        p.Shown = p.Drawn = p.Attached = false;
        p.Sheet = s.Sheet;
        p.Face = s.Face;
        p.Pos = s.Position;
        p.Vel = s.Velocity;
        // A normal near zero cannot orient a floor sprite, so it falls back to up.
        p.Normal = s.Normal.sqrMagnitude > 1e-6f ? s.Normal : Vector3.up;
        p.Drag = s.Drag;
        p.Gravity = s.Gravity;
        p.Spin = s.Spin;
        p.Rot = float.IsNaN(s.Rotation) ? Random.Next() * Mathf.PI * 2 : s.Rotation;
        // A delay pushes birth into the future; Step leaves the sprite hidden and ageless until
        // then.
        p.Born = p.Last = delayed;
        // A flip phase of 0.5 s starts the flip clock 0.5 s early, so at 10 fps the sprite opens
        // on cell 5.
        p.T0 = delayed - s.FlipPhase;
        // At least 0.01 s, so the age / life division in Step is never by zero.
        p.Life = System.Math.Max(0.01f, s.Life);
        p.Size0 = s.Size0;
        p.Size1 = s.Size1;
        p.Aspect = s.Aspect;
        p.Stretch = s.Stretch;
        p.Hold = s.Hold;
        p.FadeIn = s.FadeIn;
        p.C0 = s.Colour0;
        p.C1 = s.Colour1;
        // A per-sprite draw against the shed level, so crowding fades sprites out one by one
        // rather than all together.
        p.Cut = Random.Next();
        p.OnEnd = s.OnEnd;
        p.EndScale = s.EndScale;
        p.R.sharedMaterial = s.Sheet.Material(s.Blend);
        if (s.Flip)
        {
            // FlipFrames of 0, or more than the sheet holds, uses every cell.
            p.FlipCount = s.FlipFrames > 0 ? System.Math.Min(s.FlipFrames, cells.Length) : cells.Length;
            p.FlipFps = s.FlipFps;
            p.Cell = 0;
        }
        else
        {
            p.FlipCount = 0;
            p.FlipFps = 0;
            // A fixed cell wraps: cell 10 on an 8-cell sheet shows cell 2.
            p.Cell = s.Cell >= 0 ? s.Cell % cells.Length : (int)(Random.Next() * cells.Length) % cells.Length;
        }
        p.F.sharedMesh = cells[p.Cell];
        p.R.enabled = false;
    }

    private static void Hide(SpriteParticle p)
    {
        p.Live = p.Shown = p.Drawn = false;
        if (p.R != null && !p.R.WasCollected) p.R.enabled = false;
    }

    internal static void Tick(float now)
    {
        if (!_ready) return;
        if (_root == null || _root.WasCollected)
        {
            Rebuild();
            return;
        }

        // An idle pool resets the overdraw shedding so that the next burst starts unfaded.
        if (Book.LiveCount == 0 && _ringCount == 0) { _shed = _covShed = _covTotal = 0; return; }
        // Coverage is summed anew each tick across the pool and all rings before the shed level is
        // worked out.
        _covTotal = _covShed = 0;
        if (Book.LiveCount > 0) for (var i = 0; i < Capacity; i++)
        {
            var p = All[i];
            // Freed before OnEnd runs, so a callback that emits a sprite can reuse this slot.
            if (p.Live && !Step(p, now)) { Book.Free(i); Ended(p); }
        }
        // Rings step after the pool, so their coverage goes into the same shed level.
        for (var g = 0; g < _ringCount; g++) _rings[g].Tick(now);
        _shed = Overdraw.Shed(_covTotal, _covShed, Overdraw.ScreenBudget);
    }

    internal static void Ended(SpriteParticle p)
    {
        var end = p.OnEnd;
        if (end == null) return;
        // A throwing callback is logged once and does not stop the tick.
        try { end(p.Pos, p.EndScale); } catch (System.Exception e) { Plugin.Logger.ErrorOnce("visual-sprite-end-failed", "A ForgeVisual sprite's OnEnd callback failed: " + e); }
    }

    internal static bool Step(SpriteParticle p, float now)
    {
        float age = now - p.Born;
        if (age < 0) return true;                   // a delay is still queued: not drawn, not aging
        // Resetting birth to now holds age at zero, so it never reaches its life.
        if (p.Attached) { p.Born = now; age = 0; }  // held by its caller: it never ages out
        else if (age >= p.Life) { Hide(p); return false; }
        // First shown frame: dt starts from now, not from the spawn time, so a delay adds no jump.
        if (!p.Shown) { p.Shown = true; p.Last = now; }
        // Capped so a long frame doesn't fling it in one step.
        float dt = Mathf.Clamp(now - p.Last, 0, 0.1f);
        p.Last = now;
        if (!p.Attached)
        {
            // Drag is a linear damp clamped at zero, so a large drag stops the sprite rather than
            // reversing it.
            if (p.Drag > 0) p.Vel *= System.Math.Max(0, 1 - p.Drag * dt);
            p.Vel.y -= p.Gravity * dt;
            p.Pos += p.Vel * dt;
        }
        var u = p.Attached ? 0f : age / p.Life;
        // Ease-out: at u = 0.5 the size has covered 75% of the way.
        var eased = 1 - (1 - u) * (1 - u);
        var size = p.Size0 + (p.Size1 - p.Size0) * eased;

        // Full strength until the hold, then a straight fade to nothing over what's left.
        var fade = u < p.Hold ? 0 : (u - p.Hold) / System.Math.Max(1e-4f, 1 - p.Hold);
        // An attached sprite skips the fade-in.
        var fadeIn = p.FadeIn > 0 && !p.Attached ? System.Math.Min(1f, age / p.FadeIn) : 1f;
        Color col = new(
            p.C0.r + (p.C1.r - p.C0.r) * u,
            p.C0.g + (p.C1.g - p.C0.g) * u,
            p.C0.b + (p.C1.b - p.C0.b) * u,
            (p.C0.a + (p.C1.a - p.C0.a) * fade) * fadeIn);

        // Overdraw is measured, not assumed: the coverage of camera-facing sprites, counted only while they are visible.
        var eye = Scene.Eye;
        // Coverage is counted before shedding fades the sprite, so the fade cannot hide the
        // crowding that drives it.
        if (col.a > InvisibleAlpha && p.Face == SpriteFace.Camera)
        {
            var cov = Overdraw.Coverage(size, (p.Pos - eye).magnitude, Scene.TanHalfFov);
            _covTotal += cov;
            if (p.Sheet.Sheddable) _covShed += cov;
        }
        if (p.Sheet.Sheddable) col.a *= Overdraw.Fade(p.Cut, _shed);

        // A nearly clear sprite keeps living but turns its renderer off until it shows again.
        if (col.a <= InvisibleAlpha)
        {
            if (p.Drawn) { p.Drawn = false; p.R.enabled = false; }
            return true;
        }

        if (p.FlipCount > 0)
        {
            // At a positive fps the cells loop on the clock; at 0 they run once across the life
            // and hold on the last.
            var cell = p.FlipFps > 0 ? (int)((now - p.T0) * p.FlipFps) % p.FlipCount : System.Math.Min(p.FlipCount - 1, (int)(u * p.FlipCount));
            if (cell != p.Cell) { p.Cell = cell; p.F.sharedMesh = p.Sheet.Cells[cell]; }
        }

        switch (p.Face)
        {
            case SpriteFace.Floor:
            {
                // LookRotation needs an up hint that is not parallel to the normal, so flat ground
                // uses forward.
                var axis = System.Math.Abs(p.Normal.y) > 0.98f ? Vector3.forward : Vector3.up;
                p.T.SetPositionAndRotation(p.Pos,
                    Quaternion.LookRotation(p.Normal, axis) * Quaternion.Euler(0, 0, (p.Rot + age * p.Spin) * Mathf.Rad2Deg));
                p.T.localScale = new Vector3(size, size, 1);
                break;
            }
            case SpriteFace.Streak:
            {
                // Streak: stretched along its motion, turned toward the eye about that axis.
                var speed = p.Vel.magnitude;
                // The direction is reversed, so the quad trails behind the motion; a sprite nearly
                // at rest streaks upward.
                var travel = speed > 1e-3f ? p.Vel * (-1 / speed) : Vector3.up;
                var length = System.Math.Max(size * p.Aspect + speed * p.Stretch, 0.01f);
                var toward = p.Pos - eye;
                var look = toward.sqrMagnitude > 1e-4f ? toward : Vector3.forward;
                // Shifted half a length back along the trail so that the head sits at the
                // position.
                p.T.SetPositionAndRotation(p.Pos + travel * (length * 0.5f), Quaternion.LookRotation(look, travel));
                p.T.localScale = new Vector3(size, length, 1);
                break;
            }
            default:
            {
                var facing = p.Pos - eye;
                var rot = facing.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(facing) : Quaternion.identity;
                var spin = (p.Rot + age * p.Spin) * Mathf.Rad2Deg;
                p.T.SetPositionAndRotation(p.Pos, rot * Quaternion.Euler(0, 0, spin));
                p.T.localScale = new Vector3(size, size, 1);
                break;
            }
        }

        // One shared property block sets the colour per renderer without making a material for
        // each sprite.
        _block.SetColor(_colorId, col);
        p.R.SetPropertyBlock(_block);
        if (!p.Drawn) { p.Drawn = true; p.R.enabled = true; }
        return true;
    }

    internal static void Clear()
    {
        if (!_ready) return;
        for (var i = 0; i < Capacity; i++) Hide(All[i]);
        Book.Clear();
        for (var g = 0; g < _ringCount; g++) _rings[g].Clear();
        _shed = 0;
    }

    /// <summary>Drops a point onto the world surface just below it, lifted just clear of it. Where nothing is hit,
    /// the point is only lifted.</summary>
    public static Vector3 Settle(Vector3 at, out Vector3 normal)
    {
        // Cast from 0.4 above down to 1.2 below the point; the lift keeps the mark clear of
        // z-fighting.
        if (Physics.Raycast(at + Vector3.up * 0.4f, Vector3.down, out var hit, 1.6f, Scene.WorldMask, QueryTriggerInteraction.Ignore))
        {
            normal = hit.normal;
            return hit.point + hit.normal * 0.035f;
        }
        normal = Vector3.up;
        return at + Vector3.up * 0.035f;
    }
}

/// <summary>A bounded set of ground decals, each a sprite of its own, stepped along with the pool's sprites.</summary>
public sealed class DecalRing
{
    public const float Lift = 0.02f;

    private readonly SpriteParticle[] _marks;
    private readonly DecalSlots _slots;

    internal DecalRing(int capacity, Transform parent)
    {
        // At least one slot, so a ring is never empty.
        _slots = new DecalSlots(System.Math.Max(1, capacity));
        _marks = new SpriteParticle[_slots.Capacity];
        for (var i = 0; i < _marks.Length; i++) _marks[i] = SpritePool.MakeParticle(parent);
    }

    public int Capacity => _marks.Length;
    public int Live => _slots.LiveCount;

    /// <summary>Lays a decal flat on the surface its normal names.</summary>
    public Sprite Place(in SpriteSpawn s)
    {
        if (s.Sheet == null || !Alive) return Sprite.None;
        // The recorded clear time is scaled by the faded share of the life, 1 - hold.
        if (Recording.Watched)
        {
            var e = new ShownEffect(ShownKind.Sprite, s.Sheet.Seen, 0, s.Position, s.Normal,
                s.Size0, s.Colour0, true, s.Life, DecalMath.Clears(s.Life) * (1 - s.Hold), null);
            Recording.Effect(ref e);
        }
        // No failure check: this slot source always returns a slot.
        var slot = _slots.Take();
        var p = _marks[slot];
        SpritePool.Start(p, in s, Scene.Now);
        // Forced after Start, so a spawn asking for another face still lies flat.
        p.Face = SpriteFace.Floor;
        return new Sprite(slot, _slots.Generation(slot), this);
    }

    /// <summary>One colour fading to clear after its <paramref name="fade"/> hold, no spin.</summary>
    public Sprite Place(SpriteSheet sheet, Vector3 point, Vector3 normal, float size, Color colour,
        float life, float fade, int cell = -1)
    {
        if (sheet == null) return Sprite.None;
        var up = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
        Color faded = colour; faded.a = 0;
        // Alpha runs from the colour's own alpha down to zero, and the point is lifted along the
        // normal.
        var s = SpriteSpawn.Of(sheet, SpriteFace.Floor, point + up * Lift, life, size, size, colour, faded);
        s.Normal = up;
        s.Cell = cell;
        s.Hold = DecalMath.Hold(life, fade);
        return Place(in s);
    }

    /// <summary>Still alive, for <see cref="Decals.Shared"/>'s own check that a ring kept across a
    /// load hasn't been left behind by it.</summary>
    public bool Alive => _marks.Length == 0 || _marks[0].R != null && !_marks[0].R.WasCollected;

    internal bool IsCurrent(Sprite sprite) => _slots.Current(sprite.Slot, sprite.Generation);
    internal SpriteParticle At(int slot) => _marks[slot];

    /// <summary>Hides the mark and frees its slot.</summary>
    internal void Kill(int slot)
    {
        var p = _marks[slot];
        p.Live = p.Shown = p.Drawn = false;
        if (p.R != null && !p.R.WasCollected) p.R.enabled = false;
        _slots.End(slot);
    }

    internal void Tick(float now)
    {
        for (var i = 0; i < _marks.Length; i++)
            if (_marks[i].Live && !SpritePool.Step(_marks[i], now)) { _slots.End(i); SpritePool.Ended(_marks[i]); }
    }

    internal void Clear()
    {
        foreach (var p in _marks)
        {
            p.Live = p.Shown = p.Drawn = false;
            if (p.R != null && !p.R.WasCollected) p.R.enabled = false;
        }
        _slots.Clear();
    }
}

/// <summary>
/// The shared decal ring and its stick ray.
/// </summary>
public static class Decals
{
    public const int SharedCapacity = 128;

    private static DecalRing _shared;

    /// <summary>
    /// A ring lost with a collected root is replaced on the next read; this is null while the pool
    /// cannot start.
    /// </summary>
    public static DecalRing Shared => _shared != null && _shared.Alive ? _shared : _shared = SpritePool.CreateDecals(SharedCapacity);

    /// <summary>Casts for the world surface a decal can stick to; false where the ray hits nothing within its reach.</summary>
    public static bool Stick(Vector3 from, Vector3 direction, float reach, out Vector3 point, out Vector3 normal)
    {
        if (direction.sqrMagnitude > 1e-8f && reach > 0 &&
            Physics.Raycast(from, direction, out var hit, reach, Scene.WorldMask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        point = normal = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Builds the shared ring ahead of use.
    /// </summary>
    internal static void Prepare() => _ = Shared;
}

/// <summary>A split mesh: the source it came from, the resulting mesh, and an optional shadow split.</summary>
public sealed class SurfaceSplit
{
    internal SurfaceSplit(Mesh source, Mesh result, int[] originSubMesh, int[] group)
    {
        Source = source;
        Result = result;
        OriginSubMesh = originSubMesh;
        Group = group;
    }

    public Mesh Source { get; }
    public Mesh Result { get; }
    public int[] OriginSubMesh { get; }
    public int[] Group { get; }
    public SurfaceSplit Shadow { get; internal set; }
    public GameObject ShadowObject { get; internal set; }

    /// <summary>Destroys the shadow object, the shadow split and the result mesh.</summary>
    public void Destroy()
    {
        // The shadow split is torn down before this split's own result mesh.
        if (ShadowObject != null) Object.Destroy(ShadowObject);
        Shadow?.Destroy();
        if (Result != null) Object.Destroy(Result);
    }
}
