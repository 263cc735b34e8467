/*
 * Builds and updates one zone's appearance in Unity. A root object takes the position, and an
 * "appearance" child takes the rotation and holds either a mesh or line outlines baked as
 * unit-scale points. A sensor zone also gets a ground disc under the root. Resize rescales the
 * meshes and rewrites the line points. SetPose, SetShown and Resize skip work when nothing
 * changed. The shader loads once per process, and the enums and records after the class describe
 * zone shapes, styles and looks, along with other visual options.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>Stable placement root containing an independent Unity-Y appearance root.</summary>
public sealed class ZoneVolume : IDisposable
{
    public const float LineWidth = 0.04f;

    /// <summary>
    /// These property ids are resolved once and shared by every zone, so each SetFloat call avoids
    /// a string lookup.
    /// </summary>
    private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    private static readonly int GlowId = Shader.PropertyToID("_Glow");
    private static readonly int PulseId = Shader.PropertyToID("_Pulse");
    /// <summary>
    /// This is set before the first load attempt, so a failed load is never retried and every later
    /// zone creation throws instead.
    /// </summary>
    private static bool _shaderTried;
    private static Shader _shader;

    private readonly ZoneShape _shape;
    private readonly GameObject _root, _body;
    private readonly Transform _rootTransform, _bodyTransform;
    private readonly GameObject _discObject;
    private readonly Material _material;
    private readonly ZoneMesh _volume, _disc;
    private readonly List<(LineRenderer Renderer, Point[] Points)> _lines = new();
    private readonly bool _sensor;
    private Vector3 _position;
    private Quaternion _rotation;
    /// <summary>
    /// _x starts as NaN, so the first Resize never matches the cached size and always applies, even
    /// for a 0,0,0 size.
    /// </summary>
    private float _x = float.NaN, _y, _z;
    /// <summary>
    /// _poseKnown forces the first SetPose to write both the position and the rotation. _shown
    /// starts false to match the deactivated appearance.
    /// </summary>
    private bool _poseKnown, _shown;

    private ZoneVolume(string name, ZoneShape shape, ZoneLook? look)
    {
        _shape = shape;
        _root = new GameObject(name);
        // If anything throws after the root exists, for example while loading the shader, the
        // catch releases the partial meshes, the material and the root, then rethrows.
        try
        {
            _body = new GameObject("appearance");
            _body.transform.SetParent(_root.transform, false);
            _rootTransform = _root.transform;
            _bodyTransform = _body.transform;
            // With a null look, only the empty root and appearance objects exist. There is no
            // material, so Pulse does nothing.
            if (look is { } authored)
            {
                _material = new Material(LoadShader())
                {
                    name = "ForgeVisual zone appearance",
                    color = new Color(authored.Red, authored.Green, authored.Blue, 1f),
                };
                // Opacity is clamped to 0..1 and glow is kept non-negative. Pulse starts at 1, so
                // non-sensor styles keep a constant glow.
                _material.SetFloat(OpacityId, Math.Clamp(authored.Opacity, 0f, 1f));
                _material.SetFloat(GlowId, Math.Max(authored.Glow, 0f));
                _material.SetFloat(PulseId, 1f);
                _sensor = authored.Style == ZoneStyle.Sensor;
                // An outline zone gets only LineRenderers. _volume stays null, so Resize only
                // rewrites the line points.
                if (authored.Style == ZoneStyle.Outline) BuildLines();
                else
                {
                    _volume = ZoneMesh.Create(shape, false);
                    _body.AddComponent<MeshFilter>().sharedMesh = _volume.Mesh;
                    _body.AddComponent<MeshRenderer>().sharedMaterial = _material;
                    if (_sensor)
                    {
                        _disc = ZoneMesh.Create(shape, true);
                        // The disc is parented to the root, not the appearance child, so the
                        // rotation set by SetPose never tilts it.
                        _discObject = new GameObject("ground disc");
                        // Avoid z-fighting with the ground.
                        _discObject.transform.SetParent(_root.transform, false);
                        _discObject.transform.localPosition = new Vector3(0f, 0.01f, 0f);
                        _discObject.AddComponent<MeshFilter>().sharedMesh = _disc.Mesh;
                        _discObject.AddComponent<MeshRenderer>().sharedMaterial = _material;
                    }
                }
            }
            // The zone starts hidden to match _shown being false, so nothing appears until
            // SetShown(true).
            _body.SetActive(false);
            _discObject?.SetActive(false);
        }
        catch
        {
            _volume?.Dispose();
            _disc?.Dispose();
            if (_material != null) UnityEngine.Object.Destroy(_material);
            UnityEngine.Object.Destroy(_root);
            throw;
        }
    }

    /// <summary>Create a detached appearance; authors own one-frame placement and visibility.</summary>
    public static ZoneVolume Create(string name, ZoneShape shape, ZoneLook? look) => new(name, shape, look);

    /// <summary>The placement root; its local Z remains Forge-forward.</summary>
    public Transform Root => _rootTransform;

    /// <summary>Set a Forge position/rotation pose, skipping unchanged transform writes.</summary>
    public void SetPose(Vector3 position, Quaternion rotation)
    {
        if (Gone()) return;
        // The position is written to the root and the rotation only to the appearance child, so
        // the root stays unrotated. Exact equality lets a repeated pose skip both transform
        // writes.
        if (!_poseKnown || !Same(_position, position)) { _rootTransform.position = position; _position = position; }
        if (!_poseKnown || !Same(_rotation, rotation)) { _bodyTransform.rotation = rotation; _rotation = rotation; }
        _poseKnown = true;
    }

    /// <summary>Show or hide the detached visible subtree, skipping unchanged activity.</summary>
    public void SetShown(bool shown)
    {
        // _shown is compared first. Once Unity has destroyed the objects, Gone makes this a no-op.
        if (_shown == shown || Gone()) return;
        _body.SetActive(shown);
        _discObject?.SetActive(shown);
        _shown = shown;
    }

    /// <summary>Update one retained bounded mesh or outline bake; never allocates or regenerates.</summary>
    public void Resize(float sizeX, float sizeY, float sizeZ)
    {
        // The exact comparison skips repeated sizes. Because _x starts as NaN, the first call
        // always passes.
        if (_x == sizeX && _y == sizeY && _z == sizeZ) return;
        _x = sizeX; _y = sizeY; _z = sizeZ;
        _volume?.Resize(sizeX, sizeY, sizeZ);
        _disc?.Resize(sizeX, sizeY, sizeZ);
        // Spheres and capsules take their vertical scale from sizeX. Capsule sizeY is the total
        // height, and spine is half the straight section. For sizeX 1 and sizeY 3, spine is 1, so
        // a top point with Y 0.5 and Spine 1 lands at 0.5 + 1 = 1.5, the capsule's top.
        float vertical = _shape is ZoneShape.Sphere or ZoneShape.Capsule ? sizeX : sizeY;
        float forward = _shape == ZoneShape.Box ? sizeZ : sizeX;
        // Clamping spine at zero keeps a capsule shorter than its diameter from folding inward.
        float spine = _shape == ZoneShape.Capsule ? Math.Max((sizeY - sizeX) / 2f, 0f) : 0f;
        for (int i = 0; i < _lines.Count; i++)
        {
            var (renderer, points) = _lines[i];
            // Because the lines use local space, these positions follow the appearance child's
            // rotation.
            for (int j = 0; j < points.Length; j++)
            {
                var point = points[j];
                renderer.SetPosition(j, new Vector3(
                    point.X * sizeX,
                    point.Y * vertical + point.Spine * spine,
                    point.Z * forward));
            }
        }
    }

    /// <summary>Pulse only a sensor; solid and outline centre glow remains constant.</summary>
    public void Pulse(double seconds)
    {
        // The pulse is a one-second sine between 0.5 and 1.0. At seconds 0.25 it gives 0.75 + 0.25
        // = 1.0.
        if (_sensor && _material != null)
            _material.SetFloat(PulseId, (float)(0.75 + 0.25 * Math.Sin(seconds * Math.PI * 2)));
    }

    /// <summary>Destroy the independent subtree and its material.</summary>
    public void Dispose()
    {
        // Destroying the root also removes the children and their line renderers. The meshes and
        // the material are not owned by the hierarchy, so they are released separately.
        UnityEngine.Object.Destroy(_root);
        _volume?.Dispose();
        _disc?.Dispose();
        if (_material != null) UnityEngine.Object.Destroy(_material);
    }

    /// <summary>
    /// The zone counts as gone when the root or either transform is null or collected.
    /// </summary>
    private bool Gone() => _root == null || _root.WasCollected || _rootTransform == null
        || _rootTransform.WasCollected || _bodyTransform == null || _bodyTransform.WasCollected;

    private void BuildLines()
    {
        // A box outline is twelve edges: closed squares at the bottom and top (y ±0.5), plus four
        // open vertical corner edges.
        if (_shape == ZoneShape.Box)
        {
            foreach (float y in new[] { -0.5f, 0.5f })
                Line([new Point(-.5f, y, -.5f), new Point(.5f, y, -.5f), new Point(.5f, y, .5f), new Point(-.5f, y, .5f)]);
            foreach (float x in new[] { -0.5f, 0.5f })
                foreach (float z in new[] { -0.5f, 0.5f })
                    Line([new Point(x, -.5f, z), new Point(x, .5f, z)], false);
        }
        else if (_shape == ZoneShape.Cylinder)
        {
            // A cylinder outline is two horizontal rings at y ±0.5, joined by four verticals at
            // 0°, 90°, 180° and 270° on radius 0.5.
            Ring(0, -.5f); Ring(0, .5f);
            for (int i = 0; i < 4; i++)
            {
                float angle = i * (float)(Math.PI / 2), x = MathF.Cos(angle) / 2, z = MathF.Sin(angle) / 2;
                Line([new Point(x, -.5f, z), new Point(x, .5f, z)], false);
            }
        }
        else if (_shape == ZoneShape.Capsule)
        {
            // The horizontal rings with spine +1 and -1 sit at the top and bottom of the straight
            // section. The two vertical rings are split by Spine into upper and lower halves,
            // which traces the capsule profile.
            Ring(0, 0, 1); Ring(0, 0, -1); Ring(1); Ring(2);
        }
        else { Ring(0); Ring(1); Ring(2); }
    }

    private static Shader LoadShader()
    {
        // The cached shader is reused unless it was collected. If it was collected, the next check
        // throws, because _shaderTried stays set.
        if (_shader != null && !_shader.WasCollected) return _shader;
        if (_shaderTried) throw new InvalidOperationException("ForgeVisual's zone shader could not be loaded earlier.");
        _shaderTried = true; // one outcome for every zone in this process
        AssetBundle bundle = Assets.LoadBytes(Plugin.Id, "forgevisual-zone-shader", ZoneShaderBytes.Read())
            ?? throw new InvalidOperationException("ForgeVisual's zone shader bundle cannot be loaded.");
        Shader shader = Assets.Get<Shader>(Plugin.Id, bundle, "Assets/TriggerZone.shader")
            ?? throw new InvalidOperationException("ForgeVisual's zone shader asset is missing.");
        // An unsupported shader fails here, and because of _shaderTried, every later zone fails as
        // well.
        if (!shader.isSupported) throw new InvalidOperationException("ForgeVisual's zone shader is not supported on this device.");
        _shader = shader;
        return shader;
    }

    /// <summary>
    /// Components are compared exactly rather than with Unity's tolerant == operator, so any
    /// change, however small, is written.
    /// </summary>
    private static bool Same(Vector3 left, Vector3 right) => left.x == right.x && left.y == right.y && left.z == right.z;
    private static bool Same(Quaternion left, Quaternion right)
        => left.x == right.x && left.y == right.y && left.z == right.z && left.w == right.w;

    /// <summary>
    /// Each line is a child of the appearance object, so it follows its rotation. Positions stay
    /// unset until Resize writes them, and closed lines loop back to their first point.
    /// </summary>
    private void Line(Point[] points, bool closed = true)
    {
        var go = new GameObject("outline");
        go.transform.SetParent(_body.transform, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.loop = closed;
        line.sharedMaterial = _material;
        line.startColor = line.endColor = new Color(1f, 1f, 1f, 1f);
        line.startWidth = line.endWidth = LineWidth;
        line.positionCount = points.Length;
        _lines.Add((line, points));
    }

    /// <summary>
    /// A ring is 48 points on a circle of radius 0.5. Plane 0 is horizontal at the given height,
    /// plane 1 is vertical in XY, and any other value is vertical in YZ.
    /// </summary>
    private void Ring(int plane, float height = 0f, float spine = 0f)
    {
        const int count = 48;
        var points = new Point[count];
        for (int i = 0; i < count; i++)
        {
            float angle = i * (float)Math.PI * 2 / count;
            float a = MathF.Cos(angle) / 2, b = MathF.Sin(angle) / 2;
            points[i] = plane switch {
                0 => new Point(a, height, b, spine), 1 => new Point(a, b, 0), _ => new Point(0, b, a)};
            // On capsule vertical rings, points where b ≥ 0 (the upper half, including both side
            // points at b = 0) take Spine +1 and move up. The lower half takes -1 and moves down.
            if (_shape == ZoneShape.Capsule && plane != 0) points[i] = points[i] with { Spine = b >= 0 ? 1 : -1 };
        }
        Line(points);
    }

    /// <summary>
    /// The coordinates are unit-scale and multiplied by the zone size in Resize. Spine multiplies
    /// the capsule's straight-section half-length.
    /// </summary>
    private readonly record struct Point(float X, float Y, float Z, float Spine = 0f);
}

public enum ZoneShape { Box, Sphere, Cylinder, Capsule }

public enum ZoneStyle { Outline, Solid, Sensor }

/// <summary>How a zone is drawn: its colour, opacity (0 to 1), centre glow and style.</summary>
public readonly record struct ZoneLook(float Red, float Green, float Blue, float Opacity, float Glow, ZoneStyle Style);

public enum GunReach { Ok, Near, Out }

public enum FxResult { Played, Unavailable, Unsupported }

internal enum GameSource : byte { PreloadedPool, ResourcePrefab, MuzzleFlash }
public enum GlowMode { Lit, Whole }

public enum GroundMarkerStyle { Countdown, Hatched, Flames, Dial, Reticle }

public enum PointLightResult { Placed, Full }

public enum RigShape { Body, Arms }

/// <summary>Selected body parts.</summary>
[Flags] public enum BodyParts { None, Head = 1, Torso = 2, Legs = 4, Arms = 8 }
public enum BodyMeasure { ShoulderSpan, LeftLeg, RightLeg, LeftArm, RightArm }

public enum BodyBone
{
    Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4,
    LeftFoot = 5, RightFoot = 6, Spine = 7, Chest = 8, Neck = 9, Head = 10,
    LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
    LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18,
    LeftToes = 19, RightToes = 20, UpperChest = 54,
}

public enum FxBlend { Alpha, Additive }

/// <summary>Face the camera, world-up floor, or velocity streak.</summary>
public enum SpriteFace : byte { Camera, Floor, Streak }

/// <summary>Terminal callback for a spawned sprite instance.</summary>
public delegate void SpriteEnd(Vector3 position, float scale);
