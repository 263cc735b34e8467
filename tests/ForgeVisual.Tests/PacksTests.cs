/*
 * Registers asset packs from JSON-built bundles, either as a file written beside the test assembly
 * or as raw bytes, then checks the pack registry, the model catalogue, the materials built from a
 * profile and the error lines each refusal logs. The helpers build the assets: textures, a
 * one-triangle mesh, a prefab with a renderer child and a bare child, and a profile text asset.
 * Most tests touch Started.Game first so the game runs before anything registers. The model tests
 * and Native share the lazily registered ModelPack, which is built on first use. Errors are found
 * by substring in Started.Errors(), so the log text is part of what is asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using UnityEngine;
using Xunit;

namespace ForgeVisual.Tests;

// Asset packs and models: the test is the caller mod; its packs are stand-in bundles
// written here as JSON.
public class PacksTests
{
    /// <summary>
    /// The anonymous object has a single property, so the bytes read as {"assets":[...]} with each
    /// argument as one array element in the order given.
    /// </summary>
    internal static byte[] Bundle(params object[] assets) => JsonSerializer.SerializeToUtf8Bytes(new { assets });

    /// <summary>
    /// The asset is stored under "assets/&lt;name&gt;.png", but the later lookups use the bare name
    /// (TryTexture("decal"), decal.name == "decal"), so the pack drops the folder and extension.
    /// </summary>
    static object Texture(string name) => new { name = "assets/" + name + ".png", type = "Texture2D", width = 4, height = 4 };

    // One triangle spanning 1 x 1 x 2 around the origin.
    static readonly object Cube = new
    {
        name = "assets/cube.asset", type = "Mesh",
        fields = new { vertices = new[] { new[] { -0.5f, -0.5f, -1f }, new[] { 0.5f, 0.5f, 1f }, new[] { 0.5f, -0.5f, 1f } }, triangles = new[] { 0, 1, 2 } },
    };

    /// <summary>
    /// Body is the only part with a renderer, and it reaches the mesh by the bare name "cube".
    /// Muzzle has no components and sits one unit forward, so it is the socket FindSocket can
    /// return, while Body is refused as one.
    /// </summary>
    static object Prefab(string file, string root) => new
    {
        name = "assets/" + file, type = "GameObject",
        @object = new
        {
            name = root,
            children = new object[]
            {
                new { name = "Body", components = new object[] { new { type = "MeshFilter", fields = new { sharedMesh = "cube" } }, new { type = "MeshRenderer" } } },
                new { name = "Muzzle", position = new[] { 0f, 0f, 1f } },
            },
        },
    };

    /// <summary>
    /// The profile JSON is written with single quotes so it reads easily inside C# strings, and
    /// every one of them becomes a double quote, so a value here cannot hold an apostrophe.
    /// </summary>
    static object Profile(string json) => new { name = "ordnance-profile", type = "TextAsset", text = json.Replace('\'', '"') };

    /// <summary>
    /// Other tests make variants by Replace on exact substrings such as 'name':'Body' and
    /// 'normal':'normal', so a change of spacing or quoting here quietly stops those replacements.
    /// </summary>
    const string GunProfile = "{'format':1,'prefabs':[{'name':'Rifle','renderers':[{'name':'Body','surfaces':['metal']}]}]," +
        "'surfaces':[{'key':'metal','albedo':'albedo','metallic':'metal','normal':'normal'}],'textures':['decal']}";

    /// <summary>
    /// The root is named Rifle to match the profile's prefab. The glow texture is named by no
    /// profile here; only the emissive variant uses it.
    /// </summary>
    static byte[] ProfiledPack(string profile = GunProfile) => Bundle(Texture("albedo"), Texture("metal"), Texture("normal"), Texture("decal"),
        Texture("glow"), Cube, Prefab("Rifle.prefab", "Rifle"), Profile(profile));

    // A catalogue pack (no profile) the model tests share.
    static readonly Lazy<BundleHandle> Catalogue = new(() =>
    {
        // The Lazy may run first from a test that has not started the game, so it starts it itself
        // before registering.
        _ = Started.Game;
        // Rifle.prefab appears twice, under two folders, to show that the first of a name wins.
        // Scope has no extension, the file name with a space should yield no model, and the mesh
        // and texture are not prefabs.
        return Bundles.RegisterBytes("Test.Models", "ModelPack", "models", Bundle(Cube, Texture("decal"),
            Prefab("Rifle.prefab", "First"), Prefab("other/Rifle.prefab", "Second"), Prefab("Scope", "Scope"),
            Prefab("bad name.prefab", "Bad")));
    });

    /// <summary>
    /// Matches a substring anywhere in any logged error line. Each case uses its own pack name so
    /// that a line from another case cannot satisfy it.
    /// </summary>
    static bool Logged(string text) => Started.Errors().Any(line => line.Contains(text));

    /// <summary>
    /// Finds only a direct child named Body and its Renderer. It throws if the child is absent.
    /// </summary>
    static Renderer Body(GameObject model) => model.transform.Find("Body").GetComponent<Renderer>();

    [Fact]
    public void FileBundleWithProfileRegistersBesideTheCallerAndBuildsLitMaterials()
    {
        _ = Started.Game;
        // The bundle is written to the test assembly's folder under a random name, so no two runs
        // collide and Register can be given the bare file name.
        var folder = Path.GetDirectoryName(typeof(PacksTests).Assembly.Location)!;
        var file = "packs-test-" + Guid.NewGuid().ToString("N") + ".bundle";
        File.WriteAllBytes(Path.Combine(folder, file), ProfiledPack());
        try
        {
            // Only the file name is passed; the Source assertion below shows it was resolved in
            // the caller's folder.
            var pack = Bundles.Register("Test.Packs", "FilePack", file);

            // Lookup ignores case: "filepack" finds FilePack.
            Assert.True(Bundles.TryGet("filepack", out var found) && found == pack);
            Assert.Equal(Path.Combine(folder, file), pack.Source);
            var model = Models.Get("FilePack:Rifle");
            Assert.True(pack.TryModel("rifle", out var same) && same == model);
            Assert.True(pack.TryTexture("decal", out var decal) && decal.name == "decal");
            var material = Body(model!.Prefab!).sharedMaterial;
            // The material uses the game's lit shader and is named "<pack> <surface key>", here
            // "FilePack metal".
            Assert.Equal((LitMaterial.ShaderName, "FilePack metal"), (material.shader.name, material.name));
            // The surface's albedo map goes to _MainTex and its normal map to _BumpMap.
            Assert.Equal("albedo", material.GetTexture(Shader.PropertyToID("_MainTex")).name);
            Assert.Equal("normal", material.GetTexture(Shader.PropertyToID("_BumpMap")).name);
            // GunProfile gives no emission, so emission stays switched off at 0.
            Assert.Equal(0f, material.GetFloat(Shader.PropertyToID("_EnableEmissive")));
        }
        finally { File.Delete(Path.Combine(folder, file)); }
    }

    /// <summary>
    /// "game" and "FORGE" are refused although their case differs, so the reserved names are
    /// compared without case, and the message quotes them as Game and Forge.
    /// </summary>
    [Theory]
    [InlineData("Test.Name1", "", "the pack name is empty")]
    [InlineData("Test.Name2", "Bad.Pack", "the pack name 'Bad.Pack' may only hold letters, digits, '_' and '-'")]
    [InlineData("Test.Name3", "game", "'Game' is the game's own catalog")]
    [InlineData("Test.Name4", "FORGE", "'Forge' is this library's own namespace")]
    [InlineData("", "Fine", "no mod ID was given")]
    public void BadPackNamesAndModIdsAreRefused(string modId, string pack, string why)
    {
        _ = Started.Game;
        Assert.Null(Bundles.RegisterBytes(modId, pack, "refused", ProfiledPack()));
        // A reserved name may be held by its owner, so the check is only that this mod ID holds
        // nothing under that name.
        Assert.False(Bundles.TryGet(pack, out var held) && held.ModId == modId);   // "Forge" is ForgeVisual's own
        Assert.True(Logged("pack " + pack + " was not registered: " + why));
    }

    [Fact]
    public void APackNameIsKeptByItsFirstModRegardlessOfCase()
    {
        _ = Started.Game;
        // The first registration of DupPack, by Test.DupA.
        var first = Bundles.RegisterBytes("Test.DupA", "DupPack", "dup", Bundle(Cube, Prefab("Rifle.prefab", "Rifle")));

        // "duppack" differs only in case, so it counts as the same name and the second mod is
        // refused.
        Assert.Null(Bundles.RegisterBytes("Test.DupB", "duppack", "dup", Bundle(Cube)));
        Assert.True(Logged("pack duppack was not registered: pack duppack is already registered by Test.DupA"));
        // A third casing still returns the first mod's handle, unchanged by the refused attempt.
        Assert.True(Bundles.TryGet("DUPPACK", out var kept) && kept == first);
    }

    [Fact]
    public void RegisterWithoutPathOrWithAMissingFileIsRefused()
    {
        _ = Started.Game;
        Assert.Null(Bundles.Register("Test.NoPath", "Bad.Name", ""));
        Assert.True(Logged("pack Bad.Name was not registered: no bundle path was given"));   // said before the name
        // A random name under the temp folder cannot exist. The absolute path is used as given and
        // is quoted as given in the message.
        var missing = Path.Combine(Path.GetTempPath(), "no-such-" + Guid.NewGuid().ToString("N") + ".bundle");
        Assert.Null(Bundles.Register("Test.Missing", "Missing", missing));
        Assert.True(Logged("pack Missing was not registered: the bundle " + missing + " could not be loaded"));
        Assert.False(Bundles.TryGet("Missing", out _));
    }

    [Theory]
    [InlineData("Test.Prof1", "{'format':2}", "profile format 2 is not 1; rebuild the bundle")]
    [InlineData("Test.Prof2", "not json", "the profile is not valid JSON")]
    [InlineData("Test.Prof3", "{'format':1,'surfaces':[{'key':'m','albedo':'albedo'}]}", "surface m lacks its albedo or metallic map")]
    [InlineData("Test.Prof4", "{'format':1,'prefabs':[{'name':'Rifle','renderers':[{'name':'Body','surfaces':['x']}]}]}", "prefab Rifle renderer Body names the unknown surface x")]
    [InlineData("Test.Prof5", "{'format':1,'textures':['decal','decal']}", "texture decal is listed twice")]
    [InlineData("Test.Prof6", "{'format':1,'prefabs':[{'name':'Rifle'},{'name':'Pistol'}]}", "the profile lists the prefab Pistol but the bundle has none")]
    public void APackWhoseProfileDoesNotReadIsNotRegistered(string modId, string profile, string why)
    {
        _ = Started.Game;
        // The pack name is "Prof" plus the last character of the mod ID, e.g. Test.Prof3 gives
        // Prof3, so each case logs under its own name.
        var pack = "Prof" + modId[^1];
        // Any profile error refuses the whole pack, so neither the pack nor its Rifle model
        // appears.
        Assert.Null(Bundles.RegisterBytes(modId, pack, "profile", ProfiledPack(profile)));
        Assert.True(Logged("pack " + pack + " was not registered: " + why));
        Assert.False(Bundles.TryGet(pack, out _));
        Assert.DoesNotContain(pack + ":Rifle", Models.Names);
    }

    [Fact]
    public void ACataloguePackTakesItsPrefabsWithItemNamesFirstOfANameWinning()
    {
        // The first access registers ModelPack; later tests reuse the same handle.
        var pack = Catalogue.Value;

        // Model names come from the prefab file name: ModelPack:Rifle holds the root First, from
        // assets/Rifle.prefab, not Second from other/Rifle.prefab.
        Assert.Contains("ModelPack:Rifle", Models.Names);
        Assert.Contains("ModelPack:Scope", Models.Names);
        // Neither the prefab whose file name holds a space nor the mesh asset becomes a model.
        Assert.DoesNotContain(Models.Names, name => name.StartsWith("ModelPack:bad") || name == "ModelPack:cube");
        Assert.Equal("First", Models.Get("ModelPack:Rifle")!.Prefab!.name);
        // A pack with no profile has no materials to build, and Prepare reports success.
        Assert.True(pack.Prepare());
        Assert.True(pack.TryTexture("decal", out _));
        Assert.False(pack.TryTexture("nothing", out _));
        // Plain assets are fetched by their bare name and type; assets/cube.asset answers to
        // "cube".
        Assert.NotNull(pack.Get<Mesh>("cube"));
    }

    [Fact]
    public void AProfiledPackWaitsForTheGearShaderAndIsReadyOnceItLoads()
    {
        _ = Started.Game;
        // Renaming the game's shader makes it look unloaded. The finally block puts the name back
        // so that later tests find it.
        var gear = Shader.Find(LitMaterial.ShaderName);
        gear.name = "unloaded";                     // as before the level is built
        ModelHandle model;
        try
        {
            // Registration still succeeds; only preparation waits for the shader.
            var pack = Bundles.RegisterBytes("Test.Late", "LatePack", "late", ProfiledPack());
            model = Models.Get("LatePack:Rifle")!;
            Assert.False(model.Ready);
            // While the model is not Ready, Spawn returns null instead of building a half-made
            // object.
            Assert.Null(model.Spawn(Vector3.zero, Quaternion.identity));
            // Textures are withheld too until the pack is prepared.
            Assert.False(pack.TryTexture("decal", out _));
            Assert.True(Logged("pack LatePack: the game's gear shader is not loaded yet"));
        }
        finally { gear.name = LitMaterial.ShaderName; }
        // Nothing is registered again, yet this Spawn succeeds with the lit shader, so preparation
        // is retried on demand once the shader is found.
        var spawned = model.Spawn(Vector3.zero, Quaternion.identity);
        Assert.Equal(LitMaterial.ShaderName, Body(spawned!).sharedMaterial.shader.name);
        UnityEngine.Object.Destroy(spawned);
    }

    [Fact]
    public void AFailedPrepareIsRememberedAndSaidOnce()
    {
        _ = Started.Game;
        // The profile now names a renderer Barrel that the prefab lacks. Registration passes, but
        // building materials fails.
        var pack = Bundles.RegisterBytes("Test.Broken", "BrokenPack", "broken",
            ProfiledPack(GunProfile.Replace("'name':'Body'", "'name':'Barrel'")));

        Assert.False(pack.Prepare());
        // The second call fails again, and the Single check below shows the failure was logged
        // only once, not retried and reported each time.
        Assert.False(pack.Prepare());
        Assert.Single(Started.Errors(), line => line.Contains("pack BrokenPack could not prepare its materials") && line.Contains("has no renderer Barrel"));
    }

    [Fact]
    public void AnEmissiveSurfaceGlowsWithItsMapAndColour()
    {
        _ = Started.Game;
        // The normal map is swapped for an emission map, glow, and a colour [1,0.5,0] that arrives
        // as Color(1, 0.5, 0, 1) with alpha 1.
        var pack = Bundles.RegisterBytes("Test.Glow", "GlowPack", "glow",
            ProfiledPack(GunProfile.Replace("'normal':'normal'", "'emission':'glow','emissionColor':[1,0.5,0]")));

        // The shader is loaded here, so the model is Ready as soon as the pack registers.
        Assert.True(pack.TryModel("Rifle", out var model) && model.Ready);
        var material = Body(model.Prefab!).sharedMaterial;
        Assert.Equal(new Color(1f, 0.5f, 0f, 1f), material.GetColor(Glow.EmissiveColor));
        Assert.Equal("glow", material.GetTexture(Glow.EmissiveMap).name);
        Assert.Equal(1f, material.GetFloat(Glow.EnableEmissive));
        Assert.True(material.IsKeywordEnabled("ENABLE_EMISSIVE"));
    }

    [Theory]
    [InlineData("NoSuchPack:Thing", "no pack NoSuchPack is registered (is the mod that owns it installed?)")]
    [InlineData("ModelPack:Nothing", "pack ModelPack has no model 'ModelPack:Nothing'")]
    [InlineData("ModelPack", "'ModelPack' is not Pack:item")]
    public void AMissingModelIsNullAndSaysWhy(string name, string why)
    {
        // Registers ModelPack so that the second and third cases meet a known pack.
        _ = Catalogue.Value;
        Assert.Null(Models.Get(name));
        // The three cases give the three reasons: the pack is unknown, the pack is known but lacks
        // the item, or the name has no colon.
        Assert.Equal(why, Missing.Why(name, Bundles.Known, "model"));
    }

    // A native object: a root at x = 3 on layer 5, its mesh part one unit forward and twice as deep.
    static GameObject Native(string name)
    {
        var native = new GameObject(name) { layer = 5 };
        native.transform.position = new Vector3(3f, 0f, 0f);
        var part = new GameObject("Mesh");
        part.transform.SetParent(native.transform, false);
        part.transform.localPosition = new Vector3(0f, 0f, 1f);
        part.transform.localScale = new Vector3(1f, 1f, 2f);
        // The cube's mesh is 2 long on z, so with the part's scale of 2 the native is 4 long,
        // centred one unit forward of the root.
        part.AddComponent<MeshFilter>().sharedMesh = Catalogue.Value.Get<Mesh>("cube");
        part.AddComponent<MeshRenderer>();
        return native;
    }

    [Fact]
    public void DressPutsTheModelOverANativeFittedToItsLengthAndUndoPutsItBack()
    {
        var native = Native("NativeRifle");
        var mesh = native.GetComponentInChildren<MeshRenderer>();

        // With FitLength the model is scaled to the native's length: the native is 4 long and the
        // Rifle's Body mesh is 2, so the scale is 2.
        var dressed = Models.Dress(native, Models.Get("ModelPack:Rifle")!, new DressOptions { FitLength = true });

        // Hidden counts the native renderers switched off: its one MeshRenderer.
        Assert.Equal((1, 2f), (dressed!.Hidden, dressed.Scale));
        Assert.True(mesh.forceRenderingOff);
        var look = dressed.Look;
        // The look is named "ForgeVisual." plus the model name and parented under the native.
        Assert.Equal(("ForgeVisual.ModelPack:Rifle", native.transform), (look.name, look.transform.parent));
        // The look sits at the centre of the native's bounds in the root frame, (0, 0, 1).
        Assert.Equal(new Vector3(0f, 0f, 1f), look.transform.localPosition);
        // The look takes the native's layer, 5.
        Assert.Equal(5, Body(look).gameObject.layer);
        Assert.False(Body(look).forceRenderingOff);
        var bounds = Models.WorldBounds(look);
        // The world bounds match the native's: the root is at x = 3, the centre is 1 forward, and
        // the length is 2 × 2 = 4.
        Assert.Equal((3f, 1f, 4f), (bounds.center.x, bounds.center.z, bounds.size.z));
        var late = new GameObject("Late").AddComponent<MeshRenderer>();   // built a frame late
        late.transform.SetParent(native.transform, false);
        // A renderer added after dressing is hidden by the first HideLate. The second finds
        // nothing new and returns 0.
        Assert.Equal((1, 0), (dressed.HideLate(), dressed.HideLate()));

        dressed.Undo();
        // Undo switches back on both the original renderer and the late one, then removes the
        // look.
        Assert.False(mesh.forceRenderingOff || late.forceRenderingOff);
        Assert.True(look == null);
        UnityEngine.Object.Destroy(native);
    }

    [Fact]
    public void FitLengthNeverGrowsPastMaxScale()
    {
        var native = Native("LongNative");
        // A part scale of 8 makes the native 16 long, which would need a scale of 8; MaxScale
        // holds it to 3.
        native.transform.GetChild(0).localScale = new Vector3(1f, 1f, 8f);
        // With HideNative off nothing is hidden, and with Layer off the look keeps layer 0.
        var dressed = Models.Dress(native, Models.Get("ModelPack:Rifle")!, new DressOptions { FitLength = true, MaxScale = 3f, HideNative = false, Layer = false });
        Assert.Equal((3f, 0), (dressed!.Scale, dressed.Hidden));
        Assert.Equal(0, Body(dressed.Look).gameObject.layer);
        UnityEngine.Object.Destroy(native);
    }

    [Fact]
    public void HeldHidingAndADressOverTheHeldItemEachPutBackOnlyTheirOwnPart()
    {
        var agent = Started.Game.Player;
        // The previously wielded item is kept so the finally block can restore it for other tests.
        var before = agent.Inventory.WieldedItem;
        var item = Native("HeldItem").AddComponent<ItemEquippable>();
        var line = item.gameObject.AddComponent<LineRenderer>();
        var mesh = item.GetComponentInChildren<MeshRenderer>();
        agent.Inventory.WieldedItem = item;
        try
        {
            // HideHeld hides the item's mesh renderers but leaves its LineRenderer drawing.
            var hiding = Models.HideHeld(agent)!;
            Assert.True(mesh.forceRenderingOff);
            Assert.False(line.forceRenderingOff);

            var dressed = Models.Dress(item.gameObject, Models.Get("ModelPack:Rifle")!, null)!;
            // Disposing the hiding does not show the mesh, because the dress still hides it. It
            // comes back only after Undo, when neither still holds it.
            hiding.Dispose();
            Assert.True(mesh.forceRenderingOff);     // still under the dress
            dressed.Undo();
            Assert.False(mesh.forceRenderingOff);
        }
        finally
        {
            agent.Inventory.WieldedItem = before;
            UnityEngine.Object.Destroy(item.gameObject);
        }
    }

    [Fact]
    public void SpawnIsRecordedAndSocketsAreBareAnchorsNamedOnce()
    {
        var parent = new GameObject("SpawnParent");
        var watched = Recording.Watched;
        // Recording is switched on only for this test and restored afterwards, so that other tests
        // see the old setting.
        Recording.Watched = true;
        try
        {
            var rifle = Models.Get("ModelPack:Rifle")!.Spawn(new Vector3(1f, 2f, 3f), Quaternion.identity, parent.transform)!;
            // A spawn is recorded as Placed, with the instance and the parent it went under.
            Assert.Contains(Recording.Models, m => m.Kind == ShownModelKind.Placed && m.Instance == rifle && m.Parent == parent.transform);
            // Muzzle is one unit forward of a root spawned at (1, 2, 3) with no rotation, so it
            // lands at (1, 2, 4).
            Assert.Equal(new Vector3(1f, 2f, 4f), Models.FindSocket(rifle.transform, "Muzzle")!.position);
            Assert.Null(Models.FindSocket(rifle.transform, "Body"));      // it carries a renderer
            // RequireSocket turns a missing socket into InvalidDataException with this exact
            // message.
            Assert.Equal("Model socket missing: Grip", Assert.Throws<InvalidDataException>(() => Models.RequireSocket(rifle.transform, "Grip")).Message);
            new GameObject("Muzzle").transform.SetParent(rifle.transform, false);
            // A second child named Muzzle makes the name ambiguous, and FindSocket throws instead
            // of choosing one.
            Assert.Throws<InvalidDataException>(() => Models.FindSocket(rifle.transform, "Muzzle"));
            // An empty socket name is an argument error, not a miss.
            Assert.Throws<ArgumentException>(() => Models.FindSocket(rifle.transform, ""));
        }
        finally
        {
            Recording.Watched = watched;
            UnityEngine.Object.Destroy(parent);
        }
    }

    [Fact]
    public void BoundsAreTakenInTheRootFrameOrInTheWorld()
    {
        var root = Native("BoundsRoot");
        // The root is moved, turned 90° about y and doubled in scale; the root-frame bounds below
        // do not see any of this.
        root.transform.position = new Vector3(10f, 0f, 0f);
        root.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        root.transform.localScale = new Vector3(2f, 2f, 2f);
        var mesh = root.GetComponentInChildren<MeshRenderer>();
        root.AddComponent<LineRenderer>();

        // In the root frame the mesh part gives centre (0, 0, 1) and size (1, 1, 4), and the
        // LineRenderer on the root leaves that box unchanged.
        Assert.True(Models.NativeBounds(root.transform, null, out var local));
        Assert.Equal((new Vector3(0f, 0f, 1f), new Vector3(1f, 1f, 4f)), (Round(local.center), Round(local.size)));
        Assert.False(Models.NativeBounds(root.transform, mesh.transform, out _));

        var gone = new GameObject("Gone").AddComponent<MeshRenderer>();
        // A destroyed renderer in the list is skipped, not counted and not thrown on.
        UnityEngine.Object.Destroy(gone.gameObject);
        Assert.True(Models.WorldBounds(new List<Renderer> { gone, mesh }, out var world));
        // The world box is the root-frame box doubled, (2, 2, 8), with x and z swapped by the 90°
        // turn, giving (8, 2, 2). The centre (0, 0, 1) becomes (0, 0, 2), then (2, 0, 0) after the
        // turn, then (12, 0, 0) after the move.
        Assert.Equal((new Vector3(12f, 0f, 0f), new Vector3(8f, 2f, 2f)), (Round(world.center), Round(world.size)));
        // With only destroyed renderers there is nothing to measure, so the result is false.
        Assert.False(Models.WorldBounds(new List<Renderer> { gone }, out _));
        UnityEngine.Object.Destroy(root);
    }

    /// <summary>
    /// Rounding to three places absorbs the float error left by the rotation before exact
    /// comparison.
    /// </summary>
    static Vector3 Round(Vector3 v) => new(MathF.Round(v.x, 3), MathF.Round(v.y, 3), MathF.Round(v.z, 3));

    [Fact]
    public void ASentryBodyHidesItsShellButKeepsItsEffectsAndComesBack()
    {
        var sentry = new GameObject("Sentry").AddComponent<SentryGunInstance>();
        MeshRenderer Part(string name, Transform under)
        {
            var part = new GameObject(name);
            part.transform.SetParent(under, false);
            return part.AddComponent<MeshRenderer>();
        }
        var shell = Part("Shell", sentry.transform);
        var firing = sentry.gameObject.AddComponent<SentryGunInstance_Firing_Bullets>();
        firing.m_muzzleFlash = Part("Flash", sentry.transform).gameObject;
        firing.MuzzleAlign = Part("Muzzle", sentry.transform).transform;
        var barrel = Part("Barrel", firing.MuzzleAlign);
        var visuals = sentry.gameObject.AddComponent<SentryGunInstance_ScannerVisuals_Plane>();
        visuals.m_scannerPlane = Part("Scanner", sentry.transform).gameObject.AddComponent<SentryScannerPlane>();
        sentry.m_firingComp = firing;
        sentry.m_visualsComp = visuals;
        var lamp = Part("Lamp", sentry.transform);
        var beam = new GameObject("Beam").AddComponent<LineRenderer>();
        beam.transform.SetParent(sentry.transform, false);
        var hidden = new List<Renderer>();

        // The muzzle flash, the barrel under the muzzle, the scanner plane, the beam and the lamp,
        // which the predicate keeps, all stay visible. Only the shell is hidden, so the count is
        // 1.
        Assert.Equal(1, Models.HideSentryBody(sentry, hidden, r => r == lamp));

        Assert.Equal(new Renderer[] { shell }, hidden);
        Assert.True(shell.forceRenderingOff);
        Assert.DoesNotContain(sentry.GetComponentsInChildren<Renderer>(true), r => r != shell && r.forceRenderingOff);
        // ShowRenderers switches the list's renderers back on and empties the list.
        Models.ShowRenderers(hidden);
        Assert.False(shell.forceRenderingOff);
        Assert.Empty(hidden);
        UnityEngine.Object.Destroy(sentry.gameObject);
    }
}
