/*
 * Tests of the effects API as a caller mod uses it. FxPacks writes bundle JSON for prefabs with a
 * particle system at their root and registers it under one mod id; Fx.Register turns one prefab
 * into a handle named "pack:item", and Fx.Find returns that handle or a game one under "Game:".
 * Tests then advance frames and inspect the live copies under Fx.Root, the log lines and the
 * recording. Shared static switches (Recording.Watched, FxCulling) are set around a call and put
 * back in finally blocks, so the next test sees the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using ForgeCore;
using FX_EffectSystem;
using UnityEngine;
using Xunit;

namespace ForgeVisual.Tests;

// A caller's own stand-in packs: prefabs with a particle system at their root.
internal static class FxPacks
{
    /// <summary>
    /// Every pack these helpers register belongs to this one mod id, so tests keep their pack names
    /// distinct from each other.
    /// </summary>
    internal const string Mod = "fx.tests";

    /// <summary>
    /// Builds one asset entry: the prefab path, a root component (by default a non-looping
    /// ParticleSystem whose duration is the seconds), a ParticleSystemRenderer, then the children.
    /// The raw string is triple-dollar, so single braces stay literal JSON and only the
    /// triple-braced parts interpolate. Seconds are formatted with the invariant culture so 1.5
    /// reads "1.5" and not "1,5" on a comma-decimal machine.
    /// </summary>
    internal static string Prefab(string name, float seconds = 1f, string root = "{\"type\":\"ParticleSystem\",\"fields\":{\"loop\":false,\"duration\":SECONDS}}", string children = "") =>
        $$$"""{"name":"assets/fx/{{{name}}}.prefab","type":"GameObject","object":{"name":"{{{name}}}","components":[{{{root.Replace("SECONDS", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture))}}},{"type":"ParticleSystemRenderer"}],"children":[{{{children}}}]}}""";

    /// <summary>
    /// Joins the entries with commas inside an assets array; no entries gives an empty array.
    /// </summary>
    internal static string Json(params string[] assets) => "{\"assets\":[" + string.Join(",", assets) + "]}";

    /// <summary>
    /// The pack name is passed for both of the two arguments that follow the mod id.
    /// </summary>
    internal static BundleHandle Pack(string pack, params string[] assets) =>
        Bundles.RegisterBytes(Mod, pack, pack, Encoding.UTF8.GetBytes(Json(assets)));

    /// <summary>
    /// A one-prefab pack whose prefab is "e", so the handle is found as "&lt;pack&gt;:e", for
    /// example "FxJob:e".
    /// </summary>
    internal static FxHandle Effect(string pack, FxOptions options, float seconds = 1f) =>
        Fx.Register(Pack(pack, Prefab("e", seconds)), "e", options);

    // The live copies of a registered effect under the effects root.
    internal static GameObject[] Copies(string name) =>
        Fx.Root().GetComponentsInChildren<ParticleSystem>(true).Select(s => s.gameObject).Where(g => g.name == name).ToArray();

    /// <summary>
    /// Copies that were released or ran out stay in the tree but inactive, so counts of what is
    /// showing must go through this filter rather than Copies.
    /// </summary>
    internal static GameObject[] Shown(string name) => Copies(name).Where(g => g.activeSelf).ToArray();

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Started.Game.Frame();
    }

    /// <summary>
    /// The shared line list is read inside a lock on itself and copied with ToArray, so the caller
    /// holds a snapshot.
    /// </summary>
    internal static string[] Log(string part)
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Where(l => l.Contains(part)).ToArray();
    }

    /// <summary>
    /// Tests clear PointLights and FxLights before playing, so the single enabled match here is the
    /// light that play just made.
    /// </summary>
    internal static Light[] Lit() => UnityEngine.Object.FindObjectsOfType<Light>()
        .Where(l => l.gameObject.name.StartsWith("point light ") && l.enabled).ToArray();

    /// <summary>
    /// Passes when the two points are less than a millimetre apart.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");
}

public class EffectsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test: it makes sure the
    /// game is started and turns culling back on.
    /// </summary>
    public EffectsTests()
    {
        _ = Started.Game;
        FxCulling.Enabled = true;
    }

    [Fact]
    public void ACallerRegistersFindsPlaysAndRecordsItsEffect()
    {
        var spark = FxPacks.Effect("FxJob", new FxOptions());
        Assert.Same(spark, Fx.Find("FxJob:e"));
        var at = new Vector3(1f, 0f, 5f);
        // Recording is switched on only around this one play, so Effects gains this entry and not
        // the plays of other tests.
        Recording.Watched = true;
        try { Assert.Equal(FxResult.Played, Fx.Play(spark, at, Vector3.up)); }
        finally { Recording.Watched = false; }
        Assert.Contains(Recording.Effects, e => e.Kind == ShownKind.Play && RecordingNames.Name(e.Name) == "FxJob:e" && e.From.Equals(at));
        // Single also proves the play made exactly one copy.
        var copy = Assert.Single(FxPacks.Shown("FxJob:e"));
        FxPacks.Near(at, copy.transform.position);
        Assert.True(copy.GetComponent<ParticleSystem>().isPlaying);
        // Its one-second layer over, the tick lets the copy go.
        FxPacks.Frames(75);
        Assert.False(copy.activeSelf);
    }

    [Fact]
    public void RegisterRefusesAMissingPrefabOneWithoutAParticleRootAndANameClash()
    {
        // "bare" has a MeshRenderer root and no particle system, which is what Register refuses.
        var bundle = FxPacks.Pack("FxRefuse", FxPacks.Prefab("ok"), FxPacks.Prefab("bare", root: "{\"type\":\"MeshRenderer\"}"));
        Assert.Null(Fx.Register(bundle, "absent", new FxOptions()));
        Assert.Null(Fx.Register(bundle, "bare", new FxOptions()));
        // Null options are accepted.
        Assert.NotNull(Fx.Register(bundle, "ok", null));
        // The same item registered a second time is refused as a clash, and the first handle
        // stays.
        Assert.Null(Fx.Register(bundle, "ok", new FxOptions()));
        Assert.Null(Fx.Find("FxRefuse:bare"));
        Assert.Null(Fx.Find("NoSuchPack:e"));
    }

    [Fact]
    public void GameEffectsPlayFromTheLevelsPoolsAssetsAndResources()
    {
        var blood = Fx.Find("Game:FX_3D_Blood_Impact");
        // A second Find gives back the same handle object.
        Assert.Same(blood, Fx.Find("Game:FX_3D_Blood_Impact"));
        Assert.Null(Fx.Find("Game:FX_NotInTheGame"));
        var at = new Vector3(2f, 1f, 3f);
        // The level's preloaded pool, under the prefab's own name with its space.
        Assert.Equal(FxResult.Played, Fx.Play(blood, at, Vector3.forward));
        var played = Assert.Single(FX_Manager.PreloadedPools["FX_3D Blood Impact"].GetComponentsInChildren<FX_EffectBase_Poolable>(true));
        // One pooled effect, played once, at the requested point.
        Assert.Equal(1, played.Plays);
        FxPacks.Near(at, played.transform.position);
        // No preloaded pool: one made from the effect's asset, unavailable while the level has none; a
        // resource effect by its resource name.
        const string glue = "Assets/AssetPrefabs/FX_Effects/FX_TripmineGlue.prefab";
        // The asset is taken out of the loaded set to show Unavailable, then put back so the next
        // play and later tests find it.
        var asset = AssetShardManager.Loaded[glue];
        AssetShardManager.Loaded.Remove(glue);
        Assert.Equal(FxResult.Unavailable, Fx.Play(Fx.Find("Game:FX_TripmineGlue"), at, Vector3.up));
        AssetShardManager.Loaded[glue] = asset;
        Assert.Equal(FxResult.Played, Fx.Play(Fx.Find("Game:FX_TripmineGlue"), at, Vector3.up));
        Assert.Equal(FxResult.Played, Fx.Play(Fx.Find("Game:fxc_flyerdeath"), at, Vector3.up));
        Assert.Contains(Fx.GameNames, n => n == "Game:Pistol_MuzzleFlash_3RD");
    }

    [Fact]
    public void TracerDrawsTheGamesTracerToItsEndAndSkipsShortSpans()
    {
        var from = new Vector3(0f, 1f, 0f);
        var to = new Vector3(0f, 1f, 20f);
        Assert.Equal(FxResult.Played, Fx.Tracer(from, to));
        // The game tracer is aimed by this shared target position, which is set to the end point.
        Assert.Equal(to, FX_Manager.EffectTargetPosition);
        // A 0.3 m span still reports Played, but the target is not moved, so it still holds the
        // previous end.
        Assert.Equal(FxResult.Played, Fx.Tracer(from, from + new Vector3(0.3f, 0f, 0f)));
        Assert.Equal(to, FX_Manager.EffectTargetPosition);
        // The tracer is only drawn through Tracer; playing it as a point effect is refused.
        Assert.Equal(FxResult.Unsupported, Fx.Play(Fx.Find("Game:FX_Tracer"), from, Vector3.up));
    }

    [Fact]
    public void LineStretchesItsCopyFromOnePointToTheOther()
    {
        // The span is 6 m; divided by DefaultSize 2 it gives a z scale of 3, while x and y stay 1.
        var beam = FxPacks.Effect("FxLine", new FxOptions { Line = true, DefaultSize = 2f });
        var from = new Vector3(0f, 1f, 2f);
        Assert.Equal(FxResult.Played, Fx.Line(beam, from, new Vector3(0f, 1f, 8f)));
        var copy = Assert.Single(FxPacks.Shown("FxLine:e")).transform;
        FxPacks.Near(from, copy.position);
        FxPacks.Near(Vector3.forward, copy.forward);
        FxPacks.Near(new Vector3(1f, 1f, 3f), copy.localScale);
        // A line effect cannot be played at a point, and a point effect cannot be drawn as a line.
        Assert.Equal(FxResult.Unsupported, Fx.Play(beam, from, Vector3.up));
        var spark = FxPacks.Effect("FxNotLine", new FxOptions());
        Assert.Equal(FxResult.Unsupported, Fx.Line(spark, from, Vector3.zero));
    }

    [Fact]
    public void ALaserLineStretchesItsBodiesAndPutsItsHeadAtTheEnd()
    {
        const string parts = "{\"name\":\"head\",\"components\":[{\"type\":\"ParticleSystemRenderer\"}]}," +
            "{\"name\":\"body\",\"components\":[{\"type\":\"ParticleSystemRenderer\",\"fields\":{\"renderMode\":\"Stretch\",\"lengthScale\":2}}]}," +
            "{\"name\":\"core\",\"components\":[{\"type\":\"ParticleSystemRenderer\"}]}";
        var laser = Fx.Register(FxPacks.Pack("FxLaser", FxPacks.Prefab("e", children: parts)), "e", new FxOptions
        {
            Line = true, BaseScale = 0.5f, DefaultSize = 2f, LaserHead = "head", LaserBodies = new[] { "body", "core" }, EndFade = 0.5f,
        });
        Vector3 from = new(0f, 1f, 2f), to = new(0f, 1f, 8f);
        var tint = new Color(0.5f, 1f, 1f);
        // The span is 6 m; in the prefab the body's lengthScale is 2, and the core is a plain
        // renderer.
        Assert.Equal(FxResult.Played, Fx.Line(laser, from, to, false, tint));
        var copy = Assert.Single(FxPacks.Shown("FxLaser:e")).transform;
        FxPacks.Near(to, copy.Find("head").position);
        Assert.False(copy.Find("head").GetComponent<ParticleSystemRenderer>().enabled);
        // The stretched body's lengthScale reads 12 for this span, while the non-stretch core is
        // scaled to the span length, 6.
        Assert.Equal(12f, copy.Find("body").GetComponent<ParticleSystemRenderer>().lengthScale, 3);
        Assert.Equal(6f, copy.Find("core").localScale.x, 3);
        var block = new MaterialPropertyBlock();
        copy.Find("core").GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block);
        // Line data goes to the core through a property block: the tint, the end point and
        // EndFade, not through its material.
        Assert.Equal(tint, block.GetColor(Shader.PropertyToID("_Color")));
        FxPacks.Near(to, block.GetVector(Shader.PropertyToID("_LineEnd")));
        Assert.Equal(0.5f, block.GetFloat(Shader.PropertyToID("_LineFade")));
    }

    [Fact]
    public void AHeldLineNeedsAKeyAndEachCallMovesItsOneCopy()
    {
        var held = FxPacks.Effect("FxHeldLine", new FxOptions { Line = true, HoldSeconds = 0.5f });
        // A held line needs a key from NewKey; the keyless overload is refused.
        Assert.Equal(FxResult.Unsupported, Fx.Line(held, Vector3.zero, Vector3.forward));
        int key = Fx.NewKey();
        // Both calls use the same key, so the second moves the copy the first made instead of
        // adding one; the span (0,1,0) to (0,1,6) gives it a z scale of 6.
        Fx.Line(held, key, Vector3.zero, new Vector3(0f, 0f, 4f), true, Color.white);
        Fx.Line(held, key, Vector3.up, new Vector3(0f, 1f, 6f), true, Color.white);
        var copy = Assert.Single(FxPacks.Shown("FxHeldLine:e")).transform;
        FxPacks.Near(Vector3.up, copy.position);
        Assert.Equal(6f, copy.localScale.z, 3);
        Fx.Release(held, key);
        Assert.Empty(FxPacks.Shown("FxHeldLine:e"));
    }

    [Fact]
    public void HoldKeepsOneCopyPerKeyUntilReleasedOrNoLongerHeld()
    {
        var glow = FxPacks.Effect("FxHold", new FxOptions { HoldSeconds = 0.3f, DefaultSize = 2f });
        var once = FxPacks.Effect("FxOnce", new FxOptions());
        int a = Fx.NewKey(), b = Fx.NewKey();
        // Key 0 is refused, and so is holding an effect with no HoldSeconds.
        Assert.Equal(FxResult.Unsupported, Fx.Hold(glow, 0, Vector3.zero, Vector3.up, 2f, Color.white));
        Assert.Equal(FxResult.Unsupported, Fx.Hold(once, a, Vector3.zero, Vector3.up, 2f, Color.white));
        // Two holds on key a share one copy, which ends at x 1; b makes a second copy. Size 4 over
        // DefaultSize 2 gives the scale of 2 checked below.
        Fx.Hold(glow, a, new Vector3(0f, 0f, 3f), Vector3.up, 4f, Color.white);
        Fx.Hold(glow, a, new Vector3(1f, 0f, 3f), Vector3.up, 4f, Color.white);
        Fx.Hold(glow, b, new Vector3(-1f, 0f, 3f), Vector3.up, 2f, Color.white);
        var shown = FxPacks.Shown("FxHold:e");
        Assert.Equal(2, shown.Length);
        var first = shown.Single(c => c.transform.position.x > 0.5f).transform;
        Assert.Equal(2f, first.localScale.x, 3);
        Fx.Release(glow, a);
        Assert.Single(FxPacks.Shown("FxHold:e"));
        // Not held again, b lapses after its hold seconds.
        FxPacks.Frames(30);
        Assert.Empty(FxPacks.Shown("FxHold:e"));
    }

    [Fact]
    public void AFieldSpreadsHeldCopiesAFewMorePerFrameAndDropsPointsSettledTooFar()
    {
        // Spacing 1 over a 1.5 m radius with at most 16 copies; the settle function lifts points
        // with x over 0.8 by 3 m, and those are dropped.
        var mist = FxPacks.Effect("FxField", new FxOptions { HoldSeconds = 0.5f, Spacing = 1f, Copies = 16 });
        var field = Fx.Field(mist, new Vector3(0f, 0f, 4f), Vector3.up, 1.5f, p => p.x > 0.8f ? p + Vector3.up * 3f : p);
        field.Hold();
        // The first Hold places only 4 copies; the following holds add the rest.
        Assert.Equal(4, FxPacks.Shown("FxField:e").Length);
        for (int i = 0; i < 3; i++) field.Hold();
        // Disc returns flat coordinate pairs, so there are Length / 2 points and the x of point i
        // is at i * 2.
        var points = FieldPoints.Disc(1.5f, 1f, 16);
        int kept = Enumerable.Range(0, points.Length / 2).Count(i => points[i * 2] <= 0.8f);
        Assert.Equal(kept, FxPacks.Shown("FxField:e").Length);
        Assert.True(kept < points.Length / 2);
        // No spacing: one copy at the centre, sized to the disc.
        var one = FxPacks.Effect("FxField1", new FxOptions { HoldSeconds = 0.5f, DefaultSize = 1f });
        Fx.Field(one, new Vector3(0f, 0f, 4f), Vector3.up, 1.5f).Hold();
        // With no spacing one copy covers the disc: a 3 m diameter over DefaultSize 1 gives a
        // scale of 3.
        Assert.Equal(3f, Assert.Single(FxPacks.Shown("FxField1:e")).transform.localScale.x, 3);
    }

    [Fact]
    public void SeatLiftsACopysLowestCornerOntoTheFloor()
    {
        // The body is 2 m tall about its centre, so at size 1 its lowest corner is 1 m below the
        // centre; seating the copy puts the centre at y 1, with the corner at 0.
        var rock = FxPacks.Effect("FxSeat", new FxOptions { Body = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f)), DefaultSize = 1f });
        Assert.Equal(new Vector3(0f, 1f, 3f), Fx.Seat(rock, new Vector3(0f, 0.5f, 3f), Vector3.forward, 1f, out float fit));
        Assert.Equal(1f, fit);
        // Twice the size, the lowest corner is two metres down.
        Assert.Equal(2f, Fx.Seat(rock, new Vector3(0f, 0.5f, 3f), Vector3.forward, 2f, out _).y, 3);
        var flat = FxPacks.Effect("FxSeatFlat", new FxOptions());
        // An effect with no Body bounds comes back at the point it was given.
        Assert.Equal(new Vector3(0f, 0.5f, 3f), Fx.Seat(flat, new Vector3(0f, 0.5f, 3f), Vector3.forward, 1f, out _));
    }

    [Fact]
    public void AttachParentsTheGamesMuzzleFlashAndRefusesOtherEffects()
    {
        var barrel = new GameObject("barrel").transform;
        barrel.position = new Vector3(0f, 1f, 2f);
        var flash = Fx.Attach(Fx.Find("Game:Pistol_MuzzleFlash_3RD"), barrel);
        // The flash is parented to the barrel and placed at its position.
        Assert.Same(barrel, flash.Transform.parent);
        FxPacks.Near(barrel.position, flash.Transform.position);
        flash.Play();
        // Play on the attached handle counts as one play on the game's muzzle flash component.
        Assert.Equal(1, flash.Transform.GetComponent<EX_SpriteMuzzleFlash>().Plays);
        flash.Destroy();
        Assert.False(flash.Alive);
        // Only the muzzle flash can be attached; other game effects give null.
        Assert.Null(Fx.Attach(Fx.Find("Game:FX_Tripmine"), barrel));
        // Played free, the flash is a copy of its own at the point.
        Assert.Equal(FxResult.Played, Fx.Play(Fx.Find("Game:Pistol_MuzzleFlash_3RD"), new Vector3(0f, 1f, 5f), Vector3.forward));
        UnityEngine.Object.Destroy(barrel.gameObject);
    }

    [Fact]
    public void CullingHidesFarOrBehindCopiesAndShowsThemWhenCullingIsOff()
    {
        var smoke = FxPacks.Effect("FxCull", new FxOptions(), seconds: 5f);
        var far = FxPacks.Effect("FxCullFar", new FxOptions { CullDistance = 60f }, seconds: 5f);
        float distance = FxCulling.Distance;
        // The cull distance is a shared static, so it is saved first and restored in finally.
        FxCulling.Distance = 20f;
        try
        {
            Fx.Play(smoke, new Vector3(0f, 1f, 6f), Vector3.up);
            Fx.Play(smoke, new Vector3(0f, 1f, 40f), Vector3.up);
            Fx.Play(smoke, new Vector3(0f, 1f, -8f), Vector3.up);
            Fx.Play(far, new Vector3(0f, 1f, 40f), Vector3.up);
            FxPacks.Frames(3);
            // Sorted by z, the copies sit at -8 (behind), 6 (near) and 40 (beyond 20 m); only the
            // near one draws, and the far one also stops playing.
            var copies = FxPacks.Shown("FxCull:e").OrderBy(c => c.transform.position.z).ToArray();
            bool[] drawn = copies.Select(c => c.GetComponent<ParticleSystemRenderer>().enabled).ToArray();
            Assert.Equal(new[] { false, true, false }, drawn);
            Assert.False(copies[2].GetComponent<ParticleSystem>().isPlaying);
            // Its own CullDistance of 60 keeps the copy at 40 m drawn.
            Assert.True(Assert.Single(FxPacks.Shown("FxCullFar:e")).GetComponent<ParticleSystemRenderer>().enabled);
            // With culling off, a single frame draws every copy again and resumes the stopped one.
            FxCulling.Enabled = false;
            FxPacks.Frames(1);
            Assert.All(copies, c => Assert.True(c.GetComponent<ParticleSystemRenderer>().enabled));
            Assert.True(copies[2].GetComponent<ParticleSystem>().isPlaying);
        }
        finally
        {
            FxCulling.Enabled = true;
            FxCulling.Distance = distance;
        }
    }

    [Fact]
    public void TheBuiltInForgePackRegistersEveryForgeEffect()
    {
        foreach (var spec in ForgeEffects.All)
        {
            var handle = Fx.Find("Forge:" + spec.Item);
            Assert.NotNull(handle);
            Assert.Equal(spec.Line, handle.Line);
            // An effect counts as sustained exactly when its spec has a positive HoldSeconds.
            Assert.Equal(spec.HoldSeconds > 0f, handle.Sustained);
        }
        Assert.Equal(FxResult.Played, Fx.Play(Fx.Find("Forge:forge_explosion"), new Vector3(0f, 0f, 4f), Vector3.up, 4.4f, Color.white));
        Assert.Equal(2f, FxPacks.Shown("Forge:forge_explosion").Last().transform.localScale.x, 3);
    }

    [Fact]
    public void HeavyBlastPlaysTheShippedSlotWithItsLight()
    {
        PointLights.Clear();
        FxLights.Clear();
        Recording.Watched = true;
        try { HeavyBlast.Play(new Vector3(0f, 0f, 5f)); }
        finally { Recording.Watched = false; }
        Assert.Contains(Recording.Effects, e => RecordingNames.Name(e.Name) == "ForgeShared:heavy_blast" && e.From.Equals(new Vector3(0f, 0f, 5f)));
        Assert.NotEmpty(FxPacks.Shown("ForgeShared:heavy_blast"));
        // The blast's light is the only enabled point light, with a range of 8.
        Assert.Equal(8f, Assert.Single(FxPacks.Lit()).range);
    }

    static FxSlots Slots(string mod, string pack, string slots)
    {
        // Each test passes its own mod name, so its bundle and slot files go to a separate folder
        // and do not overwrite another test's files.
        string dir = Path.Combine(Started.Folder, mod);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "fx.bundle"), FxPacks.Json(FxPacks.Prefab("spark"), FxPacks.Prefab("beam")));
        File.WriteAllText(Path.Combine(dir, "slots.forge"), slots);
        return FxSlots.Load(mod, pack, Path.Combine(dir, "fx.bundle"), Path.Combine(dir, "slots.forge"));
    }

    [Fact]
    public void ASlotTableLeadsToEffectsLightsAndGaps()
    {
        var slots = Slots("fx.tests.slots", "FxSlotPack", """
            {"Slots":{
              "hit":{"Item":"spark","Size":2},
              "hit.big":{"Item":"spark","Size":4},
              "same":{"Item":"spark","Size":2},
              "ray":{"Item":"beam","Line":true,"Hold":1},
              "glint":{"Light":{"Colour":[1,1,1],"Range":3,"Peak":2,"Life":0.2}},
              "quiet":{"None":true,"Item":"spark"}}}
            """);
        Assert.Equal("FxSlotPack:spark", slots.Find("hit").Name);
        // Slots with identical settings share one handle; a different size makes a variant whose
        // name has a suffix after "spark.".
        Assert.Same(slots.Find("hit"), slots.Find("same"));
        Assert.StartsWith("FxSlotPack:spark.", slots.Find("hit.big").Name);
        Assert.True(slots.Find("ray").Line && slots.Find("ray").Sustained);
        // A light-only slot is registered as an effect under its slot name.
        Assert.Same(slots.Find("glint"), Fx.Find("FxSlotPack:glint"));
        // None marks the slot as nothing, even when it names an item.
        Assert.True(slots.Find("quiet").IsNothing);
        Assert.Null(slots.Find("nope"));
        Assert.Null(slots.Find(null));
        Recording.Watched = true;
        int before = Recording.Effects.Count;
        // Playing a nothing slot reports Played but records no effect.
        try { Assert.Equal(FxResult.Played, Fx.Play(slots.Find("quiet"), Vector3.zero, Vector3.up)); }
        finally { Recording.Watched = false; }
        Assert.Equal(before, Recording.Effects.Count);
        // The unknown name is logged once; the null lookup adds no such line.
        Assert.Single(FxPacks.Log("effect slot nope is not in the loaded slot table"));
        PointLights.Clear();
        FxLights.Clear();
        Fx.Play(slots.Find("glint"), new Vector3(0f, 1f, 3f), Vector3.up);
        Assert.Equal(3f, Assert.Single(FxPacks.Lit()).range);
    }

    [Theory]
    [InlineData("fx.tests.bad1", "{\"Slots\":{\"a\":{\"Item\":\"spark\",\"Sise\":2}}}", "Slots.a.Sise")]
    [InlineData("fx.tests.bad2", "{\"Slots\":{\"a\":{\"Size\":2}}}", "Slots.a.Item")]
    [InlineData("fx.tests.bad3", "{\"Slots\":{\"a\":{\"Item\":\"spark\",\"Light\":{\"Colour\":[1,1,1],\"Range\":3,\"Peak\":2}}}}", "Slots.a.Light.Life")]
    [InlineData("fx.tests.bad4", "{\"Slots\":{\"a\":", "slots.forge")]
    public void ABadSlotTableIsRefusedWithItsPath(string mod, string json, string named)
    {
        // The pack name is the mod id with dots turned into dashes.
        var slots = Slots(mod, mod.Replace('.', '-'), json);
        // A refused table gives the shared Empty table, not null.
        Assert.Same(FxSlots.Empty, slots);
        // The refusal is logged under the mod id and carries the path to the bad entry: a
        // misspelled key, a missing Item, a light with no Life, or just the file name when the
        // JSON is cut short.
        var refusal = Assert.Single(FxPacks.Log($"{mod}] [visual-slots-refused]"));
        Assert.Contains(named, refusal);
    }
}
