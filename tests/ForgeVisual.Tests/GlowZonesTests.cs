/*
 * Tests glowing material copies on renderers, the glow spot's pulse and steady display, ground
 * markers laid over the floor, and zone volumes in their solid, sensor and outline looks. Glow,
 * spot and marker state is read back from the MaterialPropertyBlock values each renderer receives,
 * and the marker's object is reached through its private field by reflection. Timed values rely on
 * Started.Game stepping 60 frames per second, as in "18 frames, 0.3 s". Each test removes,
 * disposes or destroys what it made, and some also check that objects die with a checkpoint reload
 * or with their root.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ForgeVisual.Tests;

// Glow on renderers and glow spots, ground markers, zone volumes.
public class GlowZonesTests
{
    /// <summary>
    /// A shader that has the emissive colour, map and enable properties; materials on shaders
    /// without them are never touched.
    /// </summary>
    private static readonly Shader Emissive = new("Test/Emissive", "_EmissiveColor", "_EmissiveMap", "_EnableEmissive");

    private static readonly Color Red = new(1f, 0f, 0f, 1f), Blue = new(0f, 0f, 1f, 1f), Green = new(0f, 1f, 0f, 1f);

    public GlowZonesTests() => _ = Started.Game;

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Started.Game.Frame();
    }

    /// <summary>
    /// Reads a vector property from the renderer's property block rather than from its material,
    /// since markers and spots write per renderer.
    /// </summary>
    private static Vector4 Block(Renderer renderer, string property)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetVector(Shader.PropertyToID(property));
    }

    private static float Reveal(Renderer renderer)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetFloat(Shader.PropertyToID("_Reveal"));
    }

    /// <summary>
    /// Has an emissive map, which is what a plain Glow.For call needs before it will copy a
    /// material.
    /// </summary>
    private static Material Painted()
    {
        var material = new Material(Emissive) { name = "painted" };
        material.SetTexture(Glow.EmissiveMap, new Texture2D(2, 2));
        return material;
    }

    [Fact]
    public void GlowForRendererGlowsACopyAndDisposeRestores()
    {
        Frames(1);
        var painted = Painted();
        var plain = new Material(Emissive) { name = "plain" };
        var renderer = new GameObject("glow-job").AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { painted, plain };

        // Only the material with an emissive map is copied and renamed "(glow)"; the other slot
        // keeps the very same instance.
        var handle = Glow.For(renderer);
        Material[] glowing = renderer.sharedMaterials;
        Assert.Equal(1, handle.Materials);
        Assert.NotSame(painted, glowing[0]);
        Assert.Equal("painted (glow)", glowing[0].name);
        Assert.Same(plain, glowing[1]);

        var hdr = new Color(4f, 2f, 0f, 1f);
        // Colours above 1 go onto the copy unchanged, while the original material keeps its
        // default.
        handle.Set(hdr);
        Assert.Equal(hdr, glowing[0].GetColor(Glow.EmissiveColor));
        Assert.Equal(default, painted.GetColor(Glow.EmissiveColor));

        // Dispose puts the originals back slot by slot and frees the copy.
        handle.Dispose();
        Assert.Same(painted, renderer.sharedMaterials[0]);
        Assert.Same(plain, renderer.sharedMaterials[1]);
        Assert.True(glowing[0].WasCollected);
        UnityEngine.Object.Destroy(renderer.gameObject);
    }

    [Fact]
    public void GlowWholeOnAnObjectPaintsEveryEmissiveMaterialOfItsChildren()
    {
        var root = new GameObject("glow-whole");
        var child = new GameObject("child");
        child.transform.SetParent(root.transform, false);
        var foreign = new Material(new Shader("Test/NoEmission", "_Color"));
        var plain = new Material(Emissive);
        var near = child.AddComponent<MeshRenderer>();
        // the game's surface shader glows by its self-illumination keyword
        var surface = new Material(Shader.Find("Cell/CellSurface/Default"));
        near.sharedMaterials = new[] { foreign, plain, surface };
        var untouched = root.AddComponent<MeshRenderer>();
        untouched.sharedMaterials = new[] { foreign };
        child.SetActive(false);

        // Whole mode also reaches inactive children and paints emissive materials without a map,
        // so the plain material and the surface material are counted: 2.
        var handle = Glow.For(root, GlowMode.Whole);
        Assert.Equal(2, handle.Materials);
        var copy = near.sharedMaterials[1];
        // The surface shader is lit through ENABLE_SELF_ILLUM, and the emissive keyword stays off
        // on it.
        Assert.Equal((true, false), (near.sharedMaterials[2].IsKeywordEnabled("ENABLE_SELF_ILLUM"), near.sharedMaterials[2].IsKeywordEnabled("ENABLE_EMISSIVE")));
        Assert.Same(foreign, near.sharedMaterials[0]);
        Assert.Same(foreign, untouched.sharedMaterials[0]);
        // A material without a map is given a shared white texture, with the enable flag and
        // keyword set on the copy only.
        Assert.Equal("ForgeVisual white", copy.GetTexture(Glow.EmissiveMap).name);
        Assert.Equal(1f, copy.GetFloat(Glow.EnableEmissive));
        Assert.True(copy.IsKeywordEnabled("ENABLE_EMISSIVE"));
        Assert.False(plain.IsKeywordEnabled("ENABLE_EMISSIVE"));

        // Dispose still frees the copy when the root is already destroyed.
        UnityEngine.Object.Destroy(root);
        handle.Dispose();
        Assert.True(copy.WasCollected);
    }

    [Fact]
    public void GlowWithNothingToLightReturnsNullAndRefusesADeadRenderer()
    {
        var renderer = new GameObject("glow-none").AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Emissive) };
        // A renderer with nothing that can glow gives null and logs an error instead of an empty
        // handle.
        Assert.Null(Glow.For(renderer));
        Assert.Contains(Started.Errors(), line => line.Contains("has no material that can glow"));

        UnityEngine.Object.Destroy(renderer.gameObject);
        // A destroyed renderer counts as null, just as a null object does.
        Assert.Throws<ArgumentNullException>(() => Glow.For(renderer));
        Assert.Throws<ArgumentNullException>(() => Glow.For((GameObject)null));
    }

    [Fact]
    public void GlowSpotPulsesGrowingAndFadingThenHides()
    {
        Frames(1);
        var parent = new GameObject("spot-parent");
        parent.transform.position = new Vector3(0f, 1f, 4f);
        // The quad hangs at the parent's position plus the offset, hidden until shown.
        var spot = GlowSpot.Create(parent.transform, new Vector3(0f, 0.5f, 0f));
        var renderer = parent.GetComponentsInChildren<MeshRenderer>(true).Single();
        Assert.False(spot.Shown);
        Assert.Equal(new Vector3(0f, 1.5f, 4f), renderer.transform.position);

        // Pulse over 1 s growing from size 0.2 to 1.2, starting at alpha 0.8.
        spot.Pulse(new Color(1f, 0.5f, 0f, 1f), 1f, 0.2f, 1.2f, alpha: 0.8f);
        Assert.True(spot.Shown);
        Assert.Equal(0.2f, renderer.transform.localScale.x, 4);
        Assert.Equal(0.8f, Block(renderer, "_Color").w, 4);

        // At t 0.5 the ease-out 1 - (1 - t)^2 gives 0.75, so the size is 0.2 + 0.75 * 1.0 = 0.95,
        // while alpha falls linearly from 0.8 to 0.4.
        Frames(30); // half way: the ease-out has done 75% of the growth, alpha halved
        Assert.Equal(0.2f + 0.75f, renderer.transform.localScale.x, 2);
        Assert.Equal(0.4f, Block(renderer, "_Color").w, 2);
        // The quad faces the eye: its forward runs from the eye to the spot.
        var toSpot = (renderer.transform.position - Started.Game.Camera.transform.position).normalized;
        Assert.Equal(1f, Vector3.Dot(renderer.transform.forward, toSpot), 3);

        // 61 frames pass the second, and the pulse hides the spot.
        Frames(31);
        Assert.False(spot.Shown);

        // Show holds size and alpha with no timer, and Place moves the quad in world space.
        spot.Show(new Color(0f, 1f, 0f, 0.3f), 0.5f);
        spot.Place(new Vector3(3f, 2f, 1f));
        Frames(200); // steady: never fades
        Assert.True(spot.Shown);
        Assert.Equal(new Vector3(3f, 2f, 1f), renderer.transform.position);
        Assert.Equal(0.5f, renderer.transform.localScale.x, 4);
        Assert.Equal(0.3f, Block(renderer, "_Color").w, 4);

        spot.Hide();
        Assert.False(spot.Shown);
        spot.Pulse(Red, 0f, 1f, 2f); // floored at 0.01 s: over by the next frame
        Frames(1);
        Assert.False(spot.Shown);
        spot.Show(Color.white, 1f);
        // A checkpoint reload hides a shown spot; Destroy ends it for good.
        Started.Game.ReloadCheckpoint();
        Assert.False(spot.Shown);
        spot.Destroy();
        Assert.False(spot.Alive);
        UnityEngine.Object.Destroy(parent);
    }

    /// <summary>
    /// Reads the private `_object` field, since the marker does not expose its GameObject.
    /// </summary>
    private static GameObject ObjectOf(GroundMarker marker) =>
        (GameObject)typeof(GroundMarker).GetField("_object", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(marker);

    // The farthest a laid vertex reaches across from the marker's centre, and the world heights of all.
    private static (float Reach, float[] Heights) Laid(GroundMarker marker)
    {
        var o = ObjectOf(marker);
        Vector3[] vertices = o.GetComponent<MeshFilter>().sharedMesh.vertices;
        // Reach is measured in the horizontal plane from the local origin, and heights add the
        // object's world y to each vertex.
        return (vertices.Max(v => new Vector2(v.x, v.z).magnitude), vertices.Select(v => v.y + o.transform.position.y).ToArray());
    }

    [Fact]
    public void GroundMarkerIsLaidOverTheFloorAndDrawnEachFrame()
    {
        Frames(1);
        var marker = GroundMarker.Place(new Vector3(2f, 0.5f, 3f), 1.5f, Red, GroundMarkerStyle.Hatched);
        var o = ObjectOf(marker);
        var renderer = o.GetComponent<MeshRenderer>();
        Assert.True(marker.Alive);
        Assert.Equal("ForgeVisual/Marker", renderer.sharedMaterial.shader.name);
        Assert.Equal(new Vector3(2f, 0.5f, 3f), o.transform.position);
        var (reach, heights) = Laid(marker);
        // The laid mesh spreads 26% past the radius: 1.5 * 1.26 = 1.89.
        Assert.Equal(1.5f * 1.26f, reach, 3);
        // Every vertex sits 0.03 up in world space, though the centre was given at height 0.5.
        Assert.All(heights, y => Assert.Equal(0.03f, y, 4));
        Assert.Equal((Vector4)Red, Block(renderer, "_Color"));
        // Colour and radius go into the renderer's block, not into the shared marker material.
        Assert.Equal(1.5f, Block(renderer, "_Shape").x);

        Frames(18); // 0.3 s of the 0.6 s sweep
        Assert.Equal(0.3f, Block(renderer, "_State").x, 3);
        // The sweep's progress ratio: 0.3 s of 0.6 s is 0.5.
        Assert.Equal(0.5f, Block(renderer, "_Style").y, 2);

        // Remove only deactivates the object, which lets a later Place reuse it.
        marker.Remove();
        Assert.False(marker.Alive);
        Assert.False(o.activeSelf);
    }

    [Fact]
    public void GroundMarkerMovesRelaysBlinksAndIsPooled()
    {
        Frames(1);
        var marker = GroundMarker.Place(new Vector3(0f, 0f, 6f), 1f, Blue, GroundMarkerStyle.Countdown, reach: 0.5f);
        var o = ObjectOf(marker);
        var renderer = o.GetComponent<MeshRenderer>();
        Assert.Equal(1f, Laid(marker).Reach, 3); // a reach below 1 is raised to 1
        // The hot colour is the marker colour moved 65% of the way toward white.
        Assert.Equal((Vector4)Color.Lerp(Blue, Color.white, 0.65f), Block(renderer, "_Hot"));
        Assert.Equal(1f, Block(renderer, "_Style").y); // the countdown does not sweep

        // A short move only slides the laid mesh across at its laid height.
        marker.Move(new Vector3(0.1f, 1f, 6f));
        // The object slides to the new x but keeps its laid height of 0, and Centre still names
        // the old point.
        Assert.Equal(new Vector3(0.1f, 0f, 6f), o.transform.position);
        Assert.Equal(new Vector3(0f, 0f, 6f), marker.Centre);

        // A long move lays the floor again under the new point, once enough time has passed.
        Frames(4);
        marker.Move(new Vector3(1f, 1f, 6f));
        Assert.Equal(new Vector3(1f, 1f, 6f), marker.Centre);
        Assert.All(Laid(marker).Heights, y => Assert.Equal(0.03f, y, 4));
        // A second long move right after a relay only slides the mesh; Centre stays at x 1.
        marker.Move(new Vector3(3f, 1f, 6f));
        Assert.Equal(new Vector3(1f, 1f, 6f), marker.Centre);
        Assert.Equal(new Vector3(3f, 1f, 6f), o.transform.position);

        // Far from the eye the marker is not revealed; a blink fades by e every 1/7 s; the ping
        // turns at its rate and wraps.
        marker.PingRate = 10f;
        Frames(1);
        Assert.Equal(0f, Block(renderer, "_Shape").w);
        Assert.Equal(0f, Reveal(renderer));
        marker.Blink();
        Frames(6);
        // Six frames is 0.1 s, so at one e every 1/7 s the blink is exp(-0.7).
        Assert.Equal(MathF.Exp(-0.7f), Block(renderer, "_Shape").w, 3);
        // The ping has run 7 frames since PingRate was set (one plus six): 7/60 * 10 = 1.1667,
        // which wraps to 0.1667.
        Assert.Equal(7f / 60f * 10f % 1f, Block(renderer, "_State").y, 3);

        marker.Remove();
        var again = GroundMarker.Place(new Vector3(0f, 0f, 2f), 1f, Green, GroundMarkerStyle.Countdown);
        var other = GroundMarker.Place(new Vector3(0f, 0f, 2f), 1f, Green, GroundMarkerStyle.Countdown);
        // A removed marker's object is handed to the next Place, while a Place made alongside gets
        // its own object and mesh.
        Assert.Same(o, ObjectOf(again));
        Assert.NotSame(o.GetComponent<MeshFilter>().sharedMesh, ObjectOf(other).GetComponent<MeshFilter>().sharedMesh);
        // Eye 1.6 m above the marker's floor: shown at 2.5 - 1.6.
        Assert.Equal(0.9f, Reveal(renderer), 3);

        // Destroying a marker's object from outside makes it dead after a frame, and a checkpoint
        // reload ends live markers.
        UnityEngine.Object.Destroy(ObjectOf(other));
        Frames(1);
        Assert.False(other.Alive);
        Started.Game.ReloadCheckpoint();
        Assert.False(again.Alive);
    }

    [Fact]
    public void GroundMarkerStripRunsAlongItsAxis()
    {
        Frames(1);
        var strip = GroundMarker.PlaceStrip(new Vector3(0f, 0.2f, 5f), new Vector3(2f, 1f, 0f), 0.5f, 2f,
            Red, GroundMarkerStyle.Flames, chevrons: true);
        Vector3[] vertices = ObjectOf(strip).GetComponent<MeshFilter>().sharedMesh.vertices;
        // The strip's margin is 26% of its half-width 0.5, added to both the half-length along x
        // and the half-width along z.
        float margin = 0.5f * 0.26f;
        Assert.Equal(2f + margin, vertices.Max(v => Math.Abs(v.x)), 3);
        Assert.Equal(0.5f + margin, vertices.Max(v => Math.Abs(v.z)), 3);
        Assert.All(Laid(strip).Heights, y => Assert.Equal(0.03f, y, 4));
        var style = Block(ObjectOf(strip).GetComponent<MeshRenderer>(), "_Style");
        Assert.Equal(new Vector4((float)GroundMarkerStyle.Flames, 0f, 4f, 1f), style);
        strip.Remove();
    }

    /// <summary>
    /// The visible part of a zone lives on a child named "appearance" under its root.
    /// </summary>
    private static Transform Body(ZoneVolume zone) => zone.Root.Find("appearance");

    [Fact]
    public void ZoneVolumeIsPosedShownResizedAndDisposed()
    {
        // Colour 0.2, 0.4, 1 with opacity 0.5 and glow 2 in the solid style; the body stays hidden
        // until SetShown.
        var zone = ZoneVolume.Create("zone-job", ZoneShape.Box, new ZoneLook(0.2f, 0.4f, 1f, 0.5f, 2f, ZoneStyle.Solid));
        var body = Body(zone);
        var renderer = body.GetComponent<MeshRenderer>();
        var material = renderer.sharedMaterial;
        var mesh = body.GetComponent<MeshFilter>().sharedMesh;
        Assert.False(body.gameObject.activeSelf);
        Assert.Equal("ForgeVisual/TriggerZone", material.shader.name);
        Assert.Equal(new Color(0.2f, 0.4f, 1f, 1f), material.color);
        Assert.Equal(0.5f, material.GetFloat("_Opacity"));
        Assert.Equal(2f, material.GetFloat("_Glow"));

        var turn = Quaternion.Euler(0f, 90f, 0f);
        // The rotation goes onto the body, not the root: the root stays unrotated while the body's
        // forward turns to +x.
        zone.SetPose(new Vector3(1f, 2f, 3f), turn);
        zone.SetShown(true);
        // Resize rebuilds the mesh so its bounds match the size given.
        zone.Resize(2f, 3f, 4f);
        zone.Pulse(0.75);
        Assert.Equal(new Vector3(1f, 2f, 3f), zone.Root.position);
        Assert.Equal(Quaternion.identity, zone.Root.rotation);
        Assert.True((body.forward - new Vector3(1f, 0f, 0f)).magnitude < 1e-4f);
        Assert.True(body.gameObject.activeInHierarchy);
        Assert.Equal(new Vector3(2f, 3f, 4f), mesh.bounds.size);
        Assert.Equal(1f, material.GetFloat("_Pulse")); // only a sensor pulses

        // Dispose frees the root, material and mesh, and SetPose afterwards must not throw.
        zone.Dispose();
        Assert.True(zone.Root.WasCollected && material.WasCollected && mesh.WasCollected);
        zone.SetPose(Vector3.zero, Quaternion.identity);
    }

    [Theory]
    [InlineData(ZoneShape.Box, 2f, 3f, 4f, 2f, 3f, 4f)]
    [InlineData(ZoneShape.Sphere, 2f, 5f, 9f, 2f, 2f, 2f)]
    [InlineData(ZoneShape.Cylinder, 2f, 3f, 4f, 2f, 3f, 2f)]
    [InlineData(ZoneShape.Capsule, 1f, 3f, 5f, 1f, 3f, 1f)]
    public void ZoneSensorShapesStretchFacingOutWithAFlatDiscThatPulses(ZoneShape shape, float x, float y, float z,
        float wide, float high, float deep)
    {
        // A sphere takes x for every axis, while a cylinder and a capsule take x across and y up.
        var zone = ZoneVolume.Create("zone-" + shape, shape, new ZoneLook(1f, 0f, 0f, 2f, -1f, ZoneStyle.Sensor));
        zone.Resize(x, y, z);
        var mesh = Body(zone).GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(new Vector3(wide, high, deep), mesh.bounds.size);
        Vector3[] at = mesh.vertices;
        int[] triangles = mesh.triangles;
        Assert.NotEmpty(triangles);
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 a = at[triangles[i]], b = at[triangles[i + 1]], c = at[triangles[i + 2]];
            // Unity's front face: Cross(b - a, c - a) looks away from the centre of a convex shape.
            Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f) > 0f, $"{shape} triangle {i / 3} faces in");
        }

        // The ground disc keeps a level rotation under a tilted pose; it is as wide as x, and as
        // deep as z for a box but x for the round shapes.
        var disc = zone.Root.Find("ground disc");
        zone.SetPose(Vector3.zero, Quaternion.Euler(30f, 0f, 0f));
        zone.SetShown(true);
        Assert.True(disc.gameObject.activeSelf);
        Assert.Equal(Quaternion.identity, disc.rotation);
        var flat = disc.GetComponent<MeshFilter>().sharedMesh.bounds.size;
        Assert.Equal(new Vector3(wide, 0f, shape == ZoneShape.Box ? z : wide), flat);

        var material = disc.GetComponent<MeshRenderer>().sharedMaterial;
        // The disc uses opacity 1 and glow 0 whatever the look gives, here 2 and -1.
        Assert.Equal(1f, material.GetFloat("_Opacity"));
        Assert.Equal(0f, material.GetFloat("_Glow"));
        zone.Pulse(0.75);
        Assert.Equal(0.5f, material.GetFloat("_Pulse"), 4);
        // Hiding the zone also hides the disc.
        zone.SetShown(false);
        Assert.False(disc.gameObject.activeSelf);
        zone.Dispose();
    }

    [Theory]
    [InlineData(ZoneShape.Box, 6, 2f, 3f, 4f, 2f, 3f, 4f)]
    [InlineData(ZoneShape.Sphere, 3, 2f, 5f, 9f, 2f, 2f, 2f)]
    [InlineData(ZoneShape.Cylinder, 6, 2f, 3f, 4f, 2f, 3f, 2f)]
    [InlineData(ZoneShape.Capsule, 4, 1f, 3f, 7f, 1f, 3f, 1f)]
    public void ZoneOutlinesSpanTheSizeOfEachShape(ZoneShape shape, int count, float x, float y, float z,
        float wide, float high, float deep)
    {
        // An outline look builds only LineRenderers: 6 for a box or cylinder, 3 for a sphere, 4
        // for a capsule.
        var zone = ZoneVolume.Create("zone-lines-" + shape, shape, new ZoneLook(1f, 1f, 1f, 1f, 0f, ZoneStyle.Outline));
        zone.Resize(x, y, z);
        var lines = Body(zone).GetComponentsInChildren<LineRenderer>(true);
        Assert.Equal(count, lines.Length);
        Assert.Null(Body(zone).GetComponent<MeshRenderer>());
        var spanned = lines[0].bounds;
        foreach (var line in lines) spanned.Encapsulate(line.bounds);
        // Together the lines' bounds span the same size as the solid shape would.
        Assert.True((spanned.size - new Vector3(wide, high, deep)).magnitude < 1e-4f, $"{shape} outline spans {spanned.size}");
        Assert.All(lines, line => Assert.Equal(ZoneVolume.LineWidth, line.startWidth));
        zone.Dispose();
    }

    [Fact]
    public void ZoneWithoutALookIsABarePlacementRoot()
    {
        // With no look, the root only places things: it has a single child and no renderer, and
        // Resize, SetShown and Pulse must not throw.
        var zone = ZoneVolume.Create("zone-bare", ZoneShape.Sphere, null);
        zone.Resize(1f, 1f, 1f);
        zone.SetShown(true);
        zone.Pulse(0.25);
        Assert.Equal(1, zone.Root.childCount);
        Assert.Empty(zone.Root.GetComponentsInChildren<Renderer>(true));
        zone.Dispose();
        Assert.True(zone.Root.WasCollected);
    }
}
