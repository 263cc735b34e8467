using ForgeCore;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>One kind of emission a live trail produces as it travels, shared by every trail built from one <see cref="TrailStyle"/>.</summary>
public sealed class TrailPuff
{
    /// <summary>What each puff is drawn as.</summary>
    public SpriteSheet Sheet { get; set; }

    /// <summary>A particle channel that draws the puffs instead of <see cref="Sheet"/>; when both are set, the channel is used.</summary>
    public ParticleChannel Channel { get; set; }

    /// <summary>How often, in puffs a second.</summary>
    public float PerSecond { get; set; } = 14f;

    /// <summary>How far along the throw it runs, as a fraction of the way.</summary>
    public float StopAt { get; set; } = 1f;

    /// <summary>The picture's size at birth, in world units.</summary>
    public float Size { get; set; } = 0.5f;

    /// <summary>The size it reaches at the end of its life, as a multiple of <see cref="Size"/>.</summary>
    public float SizeEnd { get; set; } = 2f;

    /// <summary>How long each puff lives.</summary>
    public float Life { get; set; } = 1f;

    /// <summary>Where it starts, relative to the spot the body is at, in world units.</summary>
    public Vector3 Offset { get; set; }

    /// <summary>The radius of the flat disc the start spot is scattered across.</summary>
    public float Spread { get; set; }

    /// <summary>How far above <see cref="Offset"/> it starts, as a multiple of its size.</summary>
    public float LiftBySize { get; set; }

    /// <summary>The velocity each puff starts with.</summary>
    public Vector3 Velocity { get; set; }

    /// <summary>How much each axis of <see cref="Velocity"/> is varied either way, per puff.</summary>
    public Vector3 VelocityJitter { get; set; }

    /// <summary>How far its size is varied either way from <see cref="Size"/>, as a fraction, per puff.</summary>
    public float SizeJitter { get; set; }

    /// <summary>How much larger puffs born later in the throw start, as a fraction of their size, reached at the end of the throw.</summary>
    public float SizeGrowth { get; set; }

    /// <summary>How far <see cref="Life"/> is varied either way, as a fraction, per puff.</summary>
    public float LifeJitter { get; set; }

    /// <summary>How much its own speed is bled off across its life.</summary>
    public float Drag { get; set; }

    /// <summary>Whether the puff flips through the sheet's cells.</summary>
    public bool Flip { get; set; }

    /// <summary>How fast a puff turns at most, either way. Zero holds it still.</summary>
    public float Spin { get; set; }

    /// <summary>The priority each puff is emitted with.</summary>
    public int Priority { get; set; }

    /// <summary>The colour it starts with.</summary>
    public Color Colour0 { get; set; } = Color.white;

    /// <summary>The colour it fades out to.</summary>
    public Color Colour1 { get; set; } = new Color(1f, 1f, 1f, 0f);
}

/// <summary>What a throw trails as it flies: one or more streams of puffs, a flame and a glow that ride the head, and the ribbon of where it has been.</summary>
public sealed class TrailStyle
{
    /// <summary>The streams of puffs, each at its own rate.</summary>
    public TrailPuff[] Puffs { get; set; } = Array.Empty<TrailPuff>();

    /// <summary>The ribbon that lags the head, in points, and so how long it is; fewer than two has none, so a trail that only needs its puffs does not pay for a line renderer.</summary>
    public int RibbonPoints { get; set; }

    /// <summary>How often the ribbon is sampled, in seconds; the line is as long as this times the points.</summary>
    public float RibbonStep { get; set; } = 1f / 60f;

    /// <summary>How that line is blended.</summary>
    public FxBlend RibbonBlend { get; set; }

    /// <summary>How thick the ribbon is at the head, in world units.</summary>
    public float RibbonWidth { get; set; } = 0.09f;

    /// <summary>The ribbon's width at its tail, as a fraction of <see cref="RibbonWidth"/>. One holds it its width all the way along.</summary>
    public float RibbonTaper { get; set; } = 1f;

    /// <summary>The ribbon's colour at the head.</summary>
    public Color RibbonHead { get; set; } = Color.white;

    /// <summary>The ribbon's colour at the tail.</summary>
    public Color RibbonTail { get; set; } = new Color(1f, 1f, 1f, 0f);

    /// <summary>The flame that follows the head. Null has none.</summary>
    public SpriteSheet Flame { get; set; }

    /// <summary>The rate the flame's cells are played at.</summary>
    public float FlameFps { get; set; } = 30f;

    /// <summary>Its size, in world units.</summary>
    public float FlameSize { get; set; } = 0.55f;

    /// <summary>By how much it is stretched along the flight.</summary>
    public float FlameAspect { get; set; } = 2.2f;

    /// <summary>By how much its stretch grows over the throw. Zero is no growth, one doubles it by the end.</summary>
    public float FlameGrowth { get; set; } = 1.3f;

    /// <summary>Its colour.</summary>
    public Color FlameColour { get; set; } = new Color(1f, 0.85f, 0.6f, 1f);

    /// <summary>A soft glow behind it. Null has none.</summary>
    public SpriteSheet Glow { get; set; }

    /// <summary>The glow's size, in world units.</summary>
    public float GlowSize { get; set; } = 0.9f;

    /// <summary>The glow's colour.</summary>
    public Color GlowColour { get; set; } = new Color(1f, 0.6f, 0.25f, 0.7f);

    /// <summary>How far behind the body the flame sits, along the flight, in world units.</summary>
    public float HeadBack { get; set; } = 0.25f;

    /// <summary>How much the flame's size, and the glow's, varies frame to frame.</summary>
    public float Flicker { get; set; } = 0.15f;
}

/// <summary>One trail laid down by something thrown or travelling: a flame riding the head, puffs streaming behind it, and the ribbon where it has been. It is made with <see cref="Trails.Rent"/>, moved with <see cref="Move"/> and given back with <see cref="End"/>.</summary>
public sealed class Trail
{
    private readonly TrailStyle _style;
    private readonly RateDebt[] _debts;
    private readonly RibbonRing<Vector3>? _ring;

    private Sprite _flame = Sprite.None;
    private Sprite _glow = Sprite.None;
    private LineRenderer? _line;
    private Vector3 _last;
    private Vector3 _direction = Vector3.down;
    private int _key;
    // -1 before the first sample, so the gap to the second is not a huge one.
    private float _lastTime = -1f;
    internal bool Live;

    // Until which game-time the line stays while it fades.
    private float _fadeEnds;

    internal Trail(TrailStyle style)
    {
        _style = style;
        // One rate debt per puff stream, matched by index to style.Puffs, so the style's stream
        // list must not change length after a trail is built from it.
        _debts = new RateDebt[style.Puffs.Length];
        if (style.RibbonPoints >= 2)
        {
            // The ring is sized once from the style, which is why a recycled trail is only reused
            // for the very same style object.
            _ring = new RibbonRing<Vector3>(style.RibbonPoints, style.RibbonStep);
        }
    }

    /// <summary>The style the trail was made with: how <see cref="Trails.Rent"/> knows a recycled one is the same shape again.</summary>
    internal TrailStyle Style => _style;
    /// <summary>Whether the trail is being drawn. A finished one stays around for as long as its line is still being let go.</summary>
    public bool Alive => Live;

    internal void Begin(Vector3 start, LineRenderer? line)
    {
        Live = true;
        // A fresh key each time the trail is rented, so a recorded effect from one throw is not
        // taken as part of the last one made with the same trail.
        _key = Fx.NewKey();
        _last = start;
        _lastTime = -1f;
        _direction = Vector3.down;
        for (int i = 0; i < _debts.Length; i++)
        {
            // Leftover fractions of a puff from the previous throw are dropped, so a reused trail
            // does not burst out puffs on its first frame.
            _debts[i].Reset();
        }
        _line = line;
        if (_ring is not null && line != null)
        {
            _ring.Reset(start, Scene.Now);
            line.gameObject.SetActive(true);
            for (int i = 0; i < _ring.Count; i++)
            {
                // Every point starts on the launch spot, so the line begins as a dot and grows out
                // rather than reaching back to where the last throw ended.
                line.SetPosition(i, start);
            }
        }

        TrailStyle style = _style;
        if (style.Flame is not null)
        {
            // Added with no fade-in, so the flame is there from the first frame.
            var spawn = SpriteSpawn.Of(style.Flame, SpriteFace.Streak, start,
                1f, style.FlameSize, style.FlameSize,
                style.FlameColour, style.FlameColour);
            spawn.Velocity = Vector3.down; // So the picture turns downstream.
            spawn.Aspect = style.FlameAspect; spawn.Flip = true; spawn.FlipFps = style.FlameFps;
            spawn.FadeIn = 0f;

            _flame = SpritePool.Attach(in spawn);
        }
        if (style.Glow is not null)
        {
            var spawn = SpriteSpawn.Of(style.Glow, SpriteFace.Camera, start, 1f,
                style.GlowSize, style.GlowSize,
                style.GlowColour, style.GlowColour);
            spawn.FadeIn = 0f;
            // The glow is held on its first cell, since it is not set to flip.
            spawn.Cell = 0;
            _glow = SpritePool.Attach(in spawn);
        }
    }

    /// <summary>Where the throw's head is now, along with how far along its throw it is as a fraction of the way, which is what the flight always is for a trail.</summary>
    public void Move(Vector3 position, float progress)
    {
        if (!Live)
        {
            return;
        }

        if (Recording.Watched)
        {
            var recorded = new ShownEffect(ShownKind.Trail, 0, _key, position, default, progress, Color.white, true, 0f, 0f, _style);
            Recording.Effect(ref recorded);
        }

        float now = Scene.Now;
        TrailStyle style = _style;

        // The spot it is drawn at, behind the head: the flame trails it downstream instead of heading into the flight, so the ribbon and
        // the streams, which are what say where the beam has been, stay where they were and are sampled along the throw itself.
        Vector3 direction = position - _last;
        // A head that has barely moved keeps its last direction, so the flame does not snap to a
        // random heading from normalising a near-zero step.
        if (direction.sqrMagnitude > 1e-6f)
        {
            _direction = direction.normalized;
        }
        Vector3 head = position - _direction * style.HeadBack;
        // Flicker swings between 1 - 2 * Flicker and 1; with 0.15 the flame's stretch runs from
        // 0.7 to 1 times its size.
        float flicker = 1f - style.Flicker + style.Flicker * Mathf.Sin(now * 53f);
        if (_flame.Alive)
        {
            SpritePool.Move(_flame, head, _direction);
            // A flame reads as building into the throw, so it starts small and is longer by the end rather than by burning out.
            SpritePool.Resize(_flame, style.FlameSize, style.FlameAspect * (1f + style.FlameGrowth * progress) * flicker);
        }
        if (_glow.Alive)
        {
            SpritePool.Move(_glow, head, Vector3.zero);
            SpritePool.Resize(_glow, style.GlowSize * (1f - style.Flicker * 0.5f + style.Flicker * flicker), 1f);
        }

        DrawRibbon(position, now);

        // Puffs are only made from the second Move on, since the first has no previous time to
        // measure a rate against.
        if (_lastTime >= 0f)
        {
            // A long stall, such as a hitch or a pause, is capped at a quarter second, so at 14 a
            // second it makes at most about 3 or 4 puffs rather than a burst.
            float elapsed = Math.Min(now - _lastTime, 0.25f);
            for (int i = 0; i < style.Puffs.Length; i++)
            {
                TrailPuff puff = style.Puffs[i];
                if (progress >= puff.StopAt)
                {
                    // Past its stop point a stream's debt is cleared, so nothing that built up is
                    // let out all at once later.
                    _debts[i].Reset();
                    continue;
                }
                int count = _debts[i].Take(puff.PerSecond, elapsed);
                for (int j = 0; j < count; j++)
                {
                    // Each puff is placed at a random point along the step just travelled, so a
                    // fast head leaves an even stream rather than clumps at each frame's spot.
                    Puff(puff, Vector3.Lerp(_last, position, SpritePool.Rnd()), progress);
                }
            }
        }

        // The last position and time are written after the puffs, which read them as the start of
        // this step.
        _last = position;
        _lastTime = now;
    }

    /// <summary>Sample the ribbon at its rate, from where the body is now.</summary>
    private void DrawRibbon(Vector3 position, float now)
    {
        // The line can be destroyed by the game underneath a trail that still holds it, so a
        // collected renderer is treated like no line.
        if (_ring is null || _line == null || _line.WasCollected)
        {
            return;
        }
        _ring.Sample(position, now);
        for (int i = 0; i < _ring.Count; i++)
        {
            _line.SetPosition(i, _ring[i]);
        }
    }

    /// <summary>Keep the ribbon drawn a little after it stopped, so it retracts rather than being cut off; true once it should be gone.</summary>
    internal bool Fade(float now)
    {
        if (_line == null || _line.WasCollected || now >= _fadeEnds)
        {
            if (_line != null && !_line.WasCollected)
            {
                _line.gameObject.SetActive(false);
            }
            return true;
        }

        // Hold the head still as the tail is taken off, so the ribbon shortens toward it instead of being drawn behind it.
        DrawRibbon(_last, now);
        return false;
    }

    /// <summary>Start one picture.</summary>
    /// <remarks>The size and the life are each varied by their jitter, and the size grows with how far along the throw the puff is born.</remarks>
    private static void Puff(TrailPuff puff, Vector3 at, float progress)
    {
        float size = puff.Size * (1f + progress * puff.SizeGrowth) * (1f + SpritePool.Range(-puff.SizeJitter, puff.SizeJitter));
        float life = puff.Life * (1f + SpritePool.Range(-puff.LifeJitter, puff.LifeJitter));
        // A spot taken evenly across a flat disc of the spread around the start, raised by the size, and the drift varied on each axis.
        float angle = SpritePool.Rnd() * Mathf.PI * 2f, reach = puff.Spread * Mathf.Sqrt(SpritePool.Rnd());
        Vector3 drift = puff.VelocityJitter;
        Vector3 start = at + puff.Offset + new Vector3(Mathf.Cos(angle) * reach, size * puff.LiftBySize, Mathf.Sin(angle) * reach);
        Vector3 velocity = puff.Velocity + new Vector3(SpritePool.Range(-drift.x, drift.x), SpritePool.Range(-drift.y, drift.y), SpritePool.Range(-drift.z, drift.z));
        // A channel, when set, draws the puff instead of the sheet.
        if (puff.Channel is not null)
        {
            puff.Channel.Emit(start, velocity, size, life, puff.Colour0, puff.Priority);
            return;
        }
        if (puff.Sheet is null)
        {
            return;
        }
        var spawn = SpriteSpawn.Of(puff.Sheet, SpriteFace.Camera, start, life,
            size, size * puff.SizeEnd, puff.Colour0, puff.Colour1);
        spawn.Velocity = velocity;
        spawn.Drag = puff.Drag; spawn.Flip = puff.Flip; spawn.Spin = SpritePool.Range(-puff.Spin, puff.Spin);
        spawn.Priority = puff.Priority;

        SpritePool.Emit(in spawn);
    }

    /// <summary>End the trail where it is: the puffs are left to live out their lives, the ribbon to fade, and the flame and glow are put away.</summary>
    public void End() => Trails.Return(this);

    internal void Stop()
    {
        if (Recording.Watched)
        {
            var recorded = new ShownEffect(ShownKind.TrailStopped, 0, _key, default, default, float.NaN, Color.white, true, 0f, 0f, null);
            Recording.Effect(ref recorded);
        }
        Live = false;
        // The flame and the glow are killed outright rather than left to run out.
        SpritePool.Kill(_flame);
        SpritePool.Kill(_glow);
        // Cleared to none so a later Move or Stop does not touch sprites that may since have been
        // reused by the pool.
        _flame = _glow = Sprite.None;
        // The line is drawn until it has let go of itself, a few samples later.
        _fadeEnds = _ring is null ? 0f : Scene.Now + (_ring.Count + 1) * _ring.Step;
    }

    /// <summary>Hide the ribbon at once, for when every trail is cleared.</summary>
    internal void Hide()
    {
        _fadeEnds = 0f;
        if (_line != null && !_line.WasCollected)
        {
            _line.gameObject.SetActive(false);
        }
    }

    /// <summary>Destroy the trail's line and its holder, for when every trail is cleared.</summary>
    internal void Discard()
    {
        if (_line != null && !_line.WasCollected)
        {
            UnityEngine.Object.Destroy(_line.transform.parent.gameObject);
        }
        _line = null;
    }

    /// <summary>Whether this trail draws a ribbon. One thrown without one never had a line made for it and keeps none.</summary>
    internal bool HasRibbon => _ring is not null;

    /// <summary>The trail's line renderer, which may be collected and null.</summary>
    internal LineRenderer? Line => _line;
}

/// <summary>
/// Makes and recycles trails: each is rented for a throw and given back when it ends, and a trail with a ribbon keeps its line renderer,
/// on an object kept across scene loads, for the next throw in the same style.
/// </summary>
public static class Trails
{
    /// <summary>The most ribbon points a trail's style may ask for.</summary>
    public const int MaxRibbonPoints = 64;

    /// <summary>Past this many trails live or fading at once, no more are made.</summary>
    public const int Max = 64;

    private static readonly List<Trail> Live = new(), Fading = new(), Free = new();

    /// <summary>Start a trail at <paramref name="start"/> in this style; null past the cap or when the ribbon's material is missing.</summary>
    /// <remarks>
    /// Throws when a style asks for more than <see cref="MaxRibbonPoints"/> points. End it with <see cref="Trail.End"/> so it is recycled, along with its ribbon line.
    /// </remarks>
    public static Trail? Rent(Vector3 start, TrailStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        if (style.RibbonPoints > MaxRibbonPoints)
        {
            // The limit is checked before anything is built, so a style that is too long never
            // takes a line renderer.
            throw new ArgumentOutOfRangeException(nameof(style), "A ribbon has at most " + MaxRibbonPoints + " points.");
        }
        // Fading trails count toward the cap, since their lines are still drawn.
        if (Live.Count + Fading.Count >= Max)
        {
            return null;
        }

        // Reuse one made in the same style, since a trail is built for the shape of its style.
        Trail? trail = null;
        // Searching from the end means the trail freed most recently is taken first, and removing
        // it leaves the earlier indices unchanged.
        for (int i = Free.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(Free[i].Style, style))
            {
                trail = Free[i];
                Free.RemoveAt(i);
                break;
            }
        }
        trail ??= new Trail(style);
        LineRenderer? line = trail.Line;
        // A renderer that has been collected is replaced with a new one, so a reused trail always
        // gets a working line.
        if (style.RibbonPoints >= 2 && (line == null || line.WasCollected))
        {
            Material? material = SpriteSheet.SoftLine.Material(style.RibbonBlend);
            if (material == null)
            {
                // The trail taken from the free list is not put back, so it is dropped rather than
                // handed out again.
                return null;
            }
            var holder = new GameObject("ForgeVisual.Trail");
            // The holder lasts across scene loads, so a line kept by a free trail is still there
            // for its next throw.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            line = Beams.Line(holder, "ribbon", material);
            line.positionCount = style.RibbonPoints;
            line.startWidth = style.RibbonWidth;
            line.endWidth = style.RibbonWidth * style.RibbonTaper;
            line.startColor = style.RibbonHead;
            line.endColor = style.RibbonTail;
        }

        trail.Begin(start, line);
        Live.Add(trail);
        return trail;
    }

    /// <summary>Hand a trail back: its pictures are left to float out or fade, and its ribbon to fade out before it is free again.</summary>
    internal static void Return(Trail trail)
    {
        // Live is false once stopped, so returning the same trail a second time is ignored and it
        // is never listed twice.
        if (!trail.Live)
        {
            // Released twice is not a reason to count the line twice over.
            return;
        }

        trail.Stop();
        Live.Remove(trail);
        if (trail.HasRibbon)
        {
            // Its line is still being drawn for a moment, and its renderer can only go back once that is over.
            Fading.Add(trail);
            return;
        }
        // A trail without a ribbon has nothing to wait on and is free again at once.
        Free.Add(trail);
    }

    /// <summary>Advance the fading trails, whose ribbons shorten toward the head, and free those that are done.</summary>
    internal static void Tick(float now)
    {
        // Walking from the end lets finished entries be removed without skipping the one that
        // follows.
        for (int i = Fading.Count - 1; i >= 0; i--)
        {
            if (Fading[i].Fade(now))
            {
                Free.Add(Fading[i]);
                Fading.RemoveAt(i);
            }
        }
    }

    /// <summary>Stop every trail and destroy their lines.</summary>
    internal static void ClearAll()
    {
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            // Return removes from Live, so walking backwards keeps the index valid.
            Return(Live[i]);
        }
        for (int i = Fading.Count - 1; i >= 0; i--)
        {
            Fading[i].Hide();
            Free.Add(Fading[i]);
        }
        // After this loop each trail that was fading is in Free, so the Discard pass below reaches
        // every line.
        Fading.Clear();

        foreach (Trail trail in Free)
        {
            trail.Discard();
        }
        Free.Clear();
    }
}
