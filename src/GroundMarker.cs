/*
 * Places pooled floor markers, each a GameObject whose mesh comes from a shared pool of GroundLay
 * meshes sorted by spoke and ring counts. Place and PlaceStrip go through Lay, which rents an
 * object, takes a free mesh of the right size, lays it with Relay and draws once. Move lays the
 * mesh again only after enough distance and time have passed, and otherwise just slides the
 * object. TickAll redraws the live markers through one shared MaterialPropertyBlock and drops any
 * whose object was destroyed, while Remove and ClearAll return markers and their meshes to the
 * pools.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeVisual;

public sealed class GroundMarker
{
    // The floor is read again once the marker has moved this far, and no
    // more often than this.
    private const float RelayMetres = 0.15f;
    private const float RelaySeconds = 0.05f;

    /// <summary>
    /// Shader property ids are looked up once for all markers.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int HotId = Shader.PropertyToID("_Hot");
    private static readonly int StateId = Shader.PropertyToID("_State");
    private static readonly int ShapeId = Shader.PropertyToID("_Shape");
    private static readonly int StyleId = Shader.PropertyToID("_Style");
    private static readonly int RevealId = Shader.PropertyToID("_Reveal");

    /// <summary>
    /// Live holds the active markers, Layers every mesh ever built, and Free the inactive markers
    /// whose objects can be reused. Block is shared, and each Draw sets every property it uses
    /// before applying it.
    /// </summary>
    private static readonly List<GroundMarker> Live = [];
    private static readonly List<GroundLay> Layers = [];
    private static readonly Stack<GroundMarker> Free = new();
    private static readonly MaterialPropertyBlock Block = new();

    private readonly GameObject _object;
    private readonly MeshFilter _filter;
    private readonly MeshRenderer _renderer;
    private GroundLay _lay;
    private Vector3 _laidAt;
    /// <summary>
    /// _born is when the current placement began, _laidTime the last relay, _last the previous
    /// draw, _ping the running ping phase, and _reach how far past Radius the mesh extends, as a
    /// factor.
    /// </summary>
    private float _born, _laidTime, _last, _ping, _reach;
    private bool _live;
    private Vector3 _forward;
    private float _halfLength;
    private bool _chevrons;
    private float _blinkAt = float.NegativeInfinity;

    public GroundMarkerStyle Style { get; private set; }
    public float Radius { get; private set; }
    public Color Colour { get; set; }
    public Color Hot { get; set; }
    public float Opacity { get; set; } = 1f;
    public float Remaining { get; set; } = 1f;
    public float Urgency { get; set; }
    public float PingRate { get; set; }
    public float SweepSeconds { get; set; }

    /// <summary>
    /// A marker is alive only while it is placed and its object has not been destroyed or
    /// collected.
    /// </summary>
    public bool Alive => _live && _object != null && !_object.WasCollected;
    /// <summary>
    /// This is the point of the last relay, not of later Move calls that only slid the object.
    /// </summary>
    public Vector3 Centre => _laidAt;

    private GroundMarker(GameObject o, MeshFilter f, MeshRenderer r)
    {
        _object = o;
        _filter = f;
        _renderer = r;
    }

    /// <summary>
    /// A marker laid flat on the floor around a point.
    /// </summary>
    public static GroundMarker Place(Vector3 centre, float radius, Color colour,
                                     GroundMarkerStyle style, float reach = float.NaN)
        => Lay(centre, radius, 0f, UnityEngine.Vector3.forward, false, colour, style, reach);

    /// <summary>
    /// A band along an axis, laid on the floor from the point it stands on.
    /// </summary>
    public static GroundMarker PlaceStrip(Vector3 centre, UnityEngine.Vector3 forward, float halfWidth,
                                          float halfLength, Color colour, GroundMarkerStyle style,
                                          bool chevrons = false)
        => Lay(centre, halfWidth, Math.Max(0.05f, halfLength), forward, chevrons, colour, style, float.NaN);

    private static GroundMarker Lay(Vector3 centre, float radius, float halfLength, UnityEngine.Vector3 forward,
                                    bool chevrons, Color colour, GroundMarkerStyle style, float reach)
    {
        var material = Shaders.Marker();
        if (material == null)
        {
            return null;
        }

        var marker = Rent(material);
        radius = Math.Max(0.05f, radius);

        marker._halfLength = halfLength;
        marker._forward = forward;
        marker._chevrons = chevrons;

        var countdown = style == GroundMarkerStyle.Countdown;
        // Reach defaults to 1.32 for a countdown and 1.26 otherwise; a given reach is held to at
        // least 1, so the mesh never ends inside the radius.
        marker._reach = float.IsNaN(reach) ? countdown ? 1.32f : 1.26f : Math.Max(1f, reach);

        marker.Style = style;
        marker.Radius = radius;
        marker.Colour = colour;
        marker.Hot = Color.Lerp(colour, Color.white, countdown ? 0.65f : 0.5f);
        marker.Opacity = 1f;
        marker.Remaining = 1f;
        marker.Urgency = 0f;
        marker.PingRate = 0f;
        marker.SweepSeconds = countdown || style == GroundMarkerStyle.Reticle ? 0f : 0.6f;
        marker._born = marker._last = Scene.Now;
        marker._ping = 0f;
        marker._blinkAt = float.NegativeInfinity;

        // The mesh is sized for the larger of radius and half length, times reach. Radius 2 with
        // reach 1.26 asks for 2.52 m, which for the default style picks 48 spokes and ceil(2.52 /
        // 0.4) = 7 rings.
        marker._lay = Layer(style, Math.Max(radius, halfLength) * marker._reach, halfLength > 0f);
        // InUse has to be set before another marker asks Layer for a mesh, or both could take the
        // same one.
        marker._lay.InUse = true;
        marker._filter.sharedMesh = marker._lay.Mesh;
        // The mesh is laid before the object is shown and drawn, so the first frame already fits
        // the floor.
        marker.Relay(centre, Scene.Now);

        marker._live = true;
        marker._object.SetActive(true);
        Live.Add(marker);
        marker.Draw(Scene.Now);
        return marker;
    }

    /// <summary>
    /// Flashes the marker.
    /// </summary>
    public void Blink() => _blinkAt = Scene.Now;

    public void Move(Vector3 centre)
    {
        if (!Alive)
        {
            return;
        }

        // The floor is read again once the marker has come far enough and
        // enough time has passed since the last read.
        var now = Scene.Now;
        // Both limits are measured from the last relay. Example: a marker sliding 0.1 m per call
        // lays again on every second call, as long as those calls are at least 0.05 s apart.
        if ((centre - _laidAt).sqrMagnitude > RelayMetres * RelayMetres
            && now - _laidTime >= RelaySeconds)
        {
            Relay(centre, now);
            return;
        }

        // Otherwise the laid mesh is only moved across, at its laid height.
        _object.transform.position = new UnityEngine.Vector3(centre.x, _laidAt.y, centre.z);
    }

    public void Remove()
    {
        if (!_live)
        {
            return;
        }

        // Clearing _live first makes any later call do nothing.
        _live = false;
        _lay.InUse = false;
        Live.Remove(this);

        // The object may already have been destroyed.
        if (_object != null && !_object.WasCollected)
        {
            _object.SetActive(false);
            Free.Push(this);
        }
    }

    // Lays the disc or the strip where the marker stands.
    private void Relay(Vector3 centre, float now)
    {
        if (_halfLength > 0f)
        {
            // A strip's margin is the part of reach beyond the half width: half width 1 with reach
            // 1.26 adds 0.26 m around the band.
            _lay.LayStrip(centre, _forward, Radius, _halfLength, Radius * (_reach - 1f));
        }
        else
        {
            _lay.Lay(centre, Radius, Radius * _reach);
        }

        _laidAt = centre;
        _laidTime = now;
        // The mesh heights are relative to this centre, so the object sits exactly on it.
        _object.transform.position = centre;
    }

    private void Draw(float now)
    {
        var elapsed = now - _born;
        // The step fed to the ping is capped at 0.1 s, so a long pause does not jump it forward.
        _ping = MarkerMath.Advance(_ping, PingRate, Math.Min(now - _last, 0.1f));
        _last = now;

        var span = Math.Max(Radius, _halfLength) * _reach;
        float reveal = 0f;

        if (Scene.HasEye)
        {
            Vector3 spot = _object.transform.position;
            Vector3 eye = Scene.Eye;
            var flat = new Vector2(eye.x - spot.x, eye.z - spot.z).magnitude;
            reveal = MarkerMath.Reveal(flat, eye.y - spot.y, span);
        }

        Block.SetFloat(RevealId, reveal);
        Block.SetColor(ColorId, Colour);
        Block.SetColor(HotId, Hot);
        // The shader reads packed vectors. State is elapsed time, ping, urgency and opacity. Shape
        // is radius, a fixed 1, the clamped remaining fraction and the blink value. Style is the
        // style number, the sweep, the length-to-width ratio (0 for a disc) and the chevron flag.
        Block.SetVector(StateId, new Vector4(elapsed, _ping, Urgency, Opacity));
        Block.SetVector(ShapeId, new Vector4(Radius, 1f, MarkerMath.Clamp01(Remaining), MarkerMath.Blink(now - _blinkAt)));
        Block.SetVector(StyleId, new Vector4((float)Style,
                                             MarkerMath.Sweep(elapsed, SweepSeconds),
                                             _halfLength / Radius,
                                             _chevrons ? 1f : 0f));
        _renderer.SetPropertyBlock(Block);
    }

    private static GroundMarker Rent(Material material)
    {
        // Pooled markers whose object was destroyed are dropped.
        while (Free.Count > 0)
        {
            var found = Free.Pop();

            if (found._object != null && !found._object.WasCollected)
            {
                return found;
            }
        }

        // New objects survive scene loads and neither cast nor receive shadows.
        var o = new GameObject("ForgeVisual.GroundMarker");
        UnityEngine.Object.DontDestroyOnLoad(o);

        var f = o.AddComponent<MeshFilter>();
        var r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        return new GroundMarker(o, f, r);
    }

    // Meshes are shared by size: a free one with the same spoke and ring
    // counts is reused instead of building another.
    private static GroundLay Layer(GroundMarkerStyle style, float extent, bool strip)
    {
        var spokes = strip ? 96 : style switch
        {
            GroundMarkerStyle.Countdown => 64,
            GroundMarkerStyle.Reticle => 32,
            _ => 48,
        };

        // Rings keep their spacing near 0.6m for strips, 0.2m for the
        // countdown and 0.4m otherwise, within fixed bounds.
        var rings = strip
            ? Math.Clamp((int)Math.Ceiling(extent / 0.6f), 5, 20)
            : style switch
            {
                GroundMarkerStyle.Countdown => Math.Clamp((int)Math.Ceiling(extent / 0.2f), 6, 24),
                GroundMarkerStyle.Reticle => 3,
                _ => Math.Clamp((int)Math.Ceiling(extent / 0.4f), 5, 16),
            };

        // Meshes are never taken out of Layers; a new one is built only when none of the right
        // size is free.
        foreach (var laid in Layers)
        {
            if (!laid.InUse && laid.Spokes == spokes && laid.Rings == rings)
            {
                return laid;
            }
        }

        var fresh = new GroundLay($"ForgeVisual ground mark {spokes}x{rings}", spokes, rings);
        Layers.Add(fresh);
        return fresh;
    }

    internal static void TickAll(float now)
    {
        // Walking backwards lets RemoveAt drop entries without skipping any. Markers dropped here
        // are not pooled, since their object is gone.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var m = Live[i];

            if (m._object == null || m._object.WasCollected)
            {
                m._live = false;
                m._lay.InUse = false;
                Live.RemoveAt(i);
                continue;
            }

            m.Draw(now);
        }
    }

    internal static void ClearAll()
    {
        // Remove takes each marker out of Live, so the loop runs from the end.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            Live[i].Remove();
        }
    }
}
