/*
 * Tests instanced mesh batching and ambient light leases against the shared game harness reached
 * through Started.Game. The batch tests register draws under an anchor transform, then read back
 * what one InstancedMeshBatches.Draw pass records in Graphics.Draws. The ambient tests lease the
 * local player's ambient light and step the game loop to watch values ease, stack and return.
 * Batches and the player's light persist between tests, so each test clears its batches or
 * restores the player and light before it ends.
 */
using System.Collections.Generic;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgeVisual.Tests;

// Instanced mesh batches a caller draws each frame, ambient light leases.
public class GlowZonesBatchTests
{
    private static readonly Color Red = new(1f, 0f, 0f, 1f);

    /// <summary>
    /// Touching Started.Game makes sure the harness is running before any test body; the value
    /// itself is discarded.
    /// </summary>
    public GlowZonesBatchTests() => _ = Started.Game;

    /// <summary>
    /// Steps the game loop one frame at a time; the ambient timings below treat 30 frames as half a
    /// second.
    /// </summary>
    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Started.Game.Frame();
    }

    private static Mesh Cube(int subMeshes = 1)
    {
        // Setting subMeshCount lets a test give the mesh one material per submesh.
        var mesh = new Mesh { subMeshCount = subMeshes };
        // Two opposite corners are enough for RecalculateBounds to give a unit cube centred on the
        // origin; no triangles are needed for draw recording.
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Matrix4x4 At(float x, float y = 0f, float z = 0f) => Matrix4x4.TRS(new Vector3(x, y, z), Quaternion.identity, Vector3.one);

    /// <summary>
    /// Clearing first means only this single Draw pass is counted, and the mesh filter leaves out
    /// other registrations still drawing.
    /// </summary>
    private static List<Graphics.Draw> DrawnOf(Mesh mesh)
    {
        Graphics.Draws.Clear();
        InstancedMeshBatches.Draw();
        return Graphics.Draws.Where(draw => draw.Mesh == mesh).ToList();
    }

    [Fact]
    public void InstancedBatchesDrawRegisteredMeshesInChunksUnderTheirAnchor()
    {
        var anchor = new GameObject("batch-anchor");
        anchor.transform.position = new Vector3(0f, 1f, 6f);
        var mesh = Cube();
        var materials = new[] { new Material(new Shader("Test/Lit", "_Color")) };
        // Instance i sits at x = (2499 - i) * 0.001, so the list runs from x 2.499 down to 0 and
        // the batch has to reorder it.
        var draws = Enumerable.Range(0, 2500).Select(i => new InstancedDraw(mesh, materials, At((2499 - i) * 0.001f))).ToList();

        InstancedMeshBatches.Register(anchor.transform, draws);
        var drawn = DrawnOf(mesh);
        // 2500 instances split into chunks of at most 1023: 1023 + 1023 + 454.
        Assert.Equal(new[] { 1023, 1023, 454 }, drawn.Select(draw => draw.Count));
        Assert.All(drawn, draw => Assert.Equal(("DrawMeshInstanced", ShadowCastingMode.On), (draw.Kind, draw.Shadows)));
        // Registering an instanced batch turns instancing on for its materials.
        Assert.True(materials[0].enableInstancing);
        // After sorting by x, the first matrix is the instance at local x 0, moved to the anchor's
        // position (0, 1, 6).
        Assert.Equal(new Vector3(0f, 1f, 6f), (Vector3)drawn[0].Matrix.GetColumn(3)); // sorted by x, under the anchor

        InstancedMeshBatches.Clear();
        Assert.Empty(DrawnOf(mesh));
        Object.Destroy(anchor);
    }

    [Fact]
    public void InstancedBatchesGroupByKeyFollowTheAnchorCullAndDieWithIt()
    {
        var anchor = new GameObject("batch-group");
        anchor.transform.position = new Vector3(0f, 1f, 6f);
        var mesh = Cube(subMeshes: 2);
        var one = new[] { new Material(new Shader("Test/Lit", "_Color")), null };
        var two = new[] { new Material(new Shader("Test/Lit", "_Color")) };
        // The draw with a null mesh is dropped, and the rest group by mesh and material array: two
        // draws share mesh and `one`, one uses `two`.
        InstancedMeshBatches.Register(anchor.transform, new List<InstancedDraw>
        {
            new(mesh, one, At(0f)), new(null, one, At(1f)), new(mesh, two, At(2f)), new(mesh, one, At(3f)),
        }, layer: 5);

        var drawn = DrawnOf(mesh);
        // Group order is not fixed, so counts are sorted before comparing; both groups take layer
        // 5.
        Assert.Equal(new[] { (2, 5), (1, 5) }, drawn.Select(draw => (draw.Count, draw.Layer)).OrderByDescending(d => d.Count));

        anchor.transform.position = new Vector3(4f, 1f, 6f);
        // Matrices follow the anchor on every pass: moving it to x 4 puts the local-x-0 instance
        // at world x 4.
        Assert.Equal(4f, DrawnOf(mesh).Min(draw => draw.Matrix.m03));

        // An anchor behind the camera draws nothing, and neither does an inactive one.
        anchor.transform.position = new Vector3(0f, 1f, -20f); // behind the eye
        Assert.Empty(DrawnOf(mesh));
        anchor.transform.position = new Vector3(0f, 1f, 6f);
        anchor.SetActive(false);
        Assert.Empty(DrawnOf(mesh));
        anchor.SetActive(true);
        Assert.Equal(2, DrawnOf(mesh).Count);

        // Destroying the anchor stops its batches from drawing, even before Clear.
        Object.Destroy(anchor);
        Assert.Empty(DrawnOf(mesh));
        InstancedMeshBatches.Clear();
    }

    [Fact]
    public void InstancedBatchesOnAFirstPersonItemOrNotInstancedDrawEachInstance()
    {
        var item = new GameObject("batch-item").AddComponent<ItemEquippable>();
        item.transform.position = new Vector3(0f, 1f, 6f);
        var anchor = new GameObject("batch-part");
        anchor.transform.SetParent(item.transform, false);
        var mesh = Cube();
        var world = new Material(new Shader("Test/Lit", "_Color")) { name = "gun" };
        var materials = new[] { world };
        var reports = new List<string>();
        InstancedMeshBatches.ViewReport = reports.Add;
        // One flag per material; true makes that material cast shadows only.
        var shadowOnly = new[] { true };
        // With instanced false each instance gets its own DrawMesh call, and the material's
        // instancing flag is left off.
        InstancedMeshBatches.Register(anchor.transform,
            new List<InstancedDraw> { new(mesh, materials, At(0f), shadowOnly), new(mesh, materials, At(1f), shadowOnly) },
            instanced: false);

        var drawn = DrawnOf(mesh);
        Assert.Equal(2, drawn.Count);
        Assert.All(drawn, draw => Assert.Equal(("DrawMesh", ShadowCastingMode.ShadowsOnly, 0), (draw.Kind, draw.Shadows, draw.Layer)));
        Assert.False(world.enableInstancing);

        // On a first-person item the draws move to layer 12 with a material copy whose name gains
        // "(first person)".
        item.IsFirstPerson = true;
        drawn = DrawnOf(mesh);
        Assert.All(drawn, draw => Assert.Equal(12, draw.Layer));
        Assert.Equal("gun (first person)", drawn[0].Material.name);
        Assert.EndsWith("layer=12 firstPerson=True", reports.Last());
        // A layer change looks the item up again; the report still names the layer drawn on.
        anchor.layer = 3;
        Assert.All(DrawnOf(mesh), draw => Assert.Equal(12, draw.Layer));
        // One report per look-up, each cut to start at "layer=": the world draw, the first-person
        // switch, then the look-up after the layer change, which still names layer 12.
        Assert.Equal(new[] { "layer=0 firstPerson=False", "layer=12 firstPerson=True", "layer=12 firstPerson=True" },
            reports.Select(report => report[(report.IndexOf(" layer=") + 1)..]));

        InstancedMeshBatches.Clear();
        InstancedMeshBatches.ViewReport = null;
        Object.Destroy(item.gameObject);
    }

    private static LocalPlayerAgent Local => (LocalPlayerAgent)Started.Game.Player;

    [Fact]
    public void AmbientLeaseHoldsTheLightEasesAndHandsItBack()
    {
        // The light's values from before the lease; Ambient.Native is expected to equal them while
        // a lease holds the light.
        var light = Local.m_ambientLight;
        var native = new AmbientValues(light.Intensity, light.Range, light.Color);
        var lease = Ambient.Lease("ambient-job", brightness: 3f, range: 25f, color: Red);
        // A lease writes brightness, range and colour at once, and the player's ambient colour
        // field follows the colour.
        Assert.Equal((3f, 25f, Red, Red), (light.Intensity, light.Range, light.Color, Local.m_ambientLightColor));
        Assert.Equal(15, lease.OwnedFields);
        Assert.Equal(native, Ambient.Native);

        // The brightness eases to its new value over a second; range and colour left out ease back
        // to the game's.
        lease.Set(5f, null, null, seconds: 1f);
        // 30 frames is half of the one-second ease: brightness goes from 3 to 5 and reaches 4,
        // while range is halfway back from 25 to the game's value.
        Frames(30);
        Assert.Equal(4f, light.Intensity, 2);
        Assert.Equal((native.Range + 25f) / 2f, light.Range, 2);
        Assert.True(Ambient.Fading);
        // Past the second the fade ends, and the lease keeps hold of brightness alone.
        Frames(31);
        Assert.Equal((5f, native.Range, native.Color, false, 1), (light.Intensity, light.Range, light.Color, Ambient.Fading, lease.OwnedFields));

        // Release ends the lease at once but eases back over 0.5 s; Set on a released lease
        // changes nothing.
        lease.Release(0.5f);
        Assert.False(lease.Active);
        Frames(31);
        Assert.Equal(native.Intensity, light.Intensity);
        lease.Set(9f, null, null);
        Assert.Equal(native.Intensity, light.Intensity);
    }

    [Fact]
    public void AmbientLeasesStackAndYieldToTheGame()
    {
        var light = Local.m_ambientLight;
        float native = light.Intensity;
        // The newest lease's value wins; releasing it shows the one beneath, and releasing all
        // brings back the game's value.
        var low = Ambient.Lease("low", brightness: 2f);
        var high = Ambient.Lease("high", brightness: 4f);
        Assert.Equal(4f, light.Intensity);
        high.Release();
        Assert.Equal(2f, light.Intensity);
        high = Ambient.Lease("high", brightness: 4f);
        low.Release();
        Assert.Equal(4f, light.Intensity);
        high.Release();
        Assert.Equal(native, light.Intensity);

        // The game writes the light mid-fade: the lease lets go and the game's value stands.
        var fading = Ambient.Lease("fading", brightness: 6f, seconds: 1f);
        Frames(10);
        // A write by the game mid-fade makes the lease give up every field at once; a frame later
        // it is inactive, and its Release does not overwrite 0.25.
        light.Intensity = 0.25f;
        Assert.Equal(0, fading.OwnedFields);
        Frames(1);
        Assert.False(fading.Active);
        fading.Release();
        Assert.Equal(0.25f, light.Intensity);
        light.Intensity = native;

        // A new level's light drops every hold made on the old one, which is not written back.
        var held = Ambient.Lease("held", brightness: 8f, range: 1f);
        // Swapping in a new light component leaves the old one holding the lease's 8 and 1, and
        // the new one keeps its own 1.
        var fresh = Local.m_ambientLight = light.gameObject.AddComponent<EffectLight>();
        try
        {
            Assert.NotNull(Ambient.Native);
            Assert.False(held.Active);
            held.Release();
            Assert.Equal((8f, 1f, 1f), (light.Intensity, light.Range, fresh.Intensity));

            // Without a local player nothing is held.
            PlayerManager.LocalPlayer = null;
            var none = Ambient.Lease("none", brightness: 2f);
            Assert.Null(Ambient.Native);
            Assert.False(none.Active);
        }
        finally
        {
            // Puts the player and its light back so later tests find the game's light as before.
            PlayerManager.LocalPlayer = Local;
            Local.m_ambientLight = light;
            Object.Destroy(fresh);
            (light.Intensity, light.Range) = (native, 10f);
        }
    }
}
