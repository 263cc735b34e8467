/*
 * Drives the sprite pool, sprite sheets, decal rings and particle pools through game frames
 * advanced by hand, then checks each sprite's transform, mesh, renderer switch and property-block
 * colour. The Of helper finds a sprite's object through its ring slot, or else through the shared
 * root's child at its slot. Handles are checked after their slots are reused, killed or lost with
 * the root. Errors are found by substring in Started.Errors(). xUnit builds a new instance for
 * each test, so the constructor starts the game before every one.
 */
using System;
using System.Linq;
using ForgeCore;
using UnityEngine;
using Xunit;

namespace ForgeVisual.Tests;

// Sprites, sprite sheets, decals; particle pools and channels.
public class SpritesTests
{
    public SpritesTests() => _ = Started.Game;

    /// <summary>
    /// Each call advances the game by count frames of delta seconds, so at the default 60 frames
    /// make one second.
    /// </summary>
    internal static void Frames(int count, float delta = 1f / 60f)
    {
        for (int i = 0; i < count; i++) Started.Game.Frame(delta);
    }

    // The sprite's own object: the pool's particles are the first children of its root, by slot.
    internal static Transform Of(Sprite sprite) => sprite.Ring != null
        ? sprite.Ring.At(sprite.Slot).T
        : UnityEngine.Object.FindObjectsOfType<GameObject>().First(g => g.name == "ForgeVisual sprites").transform.GetChild(sprite.Slot);

    /// <summary>
    /// Compares by distance with a tolerance of 1e-4, not component by component.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

    /// <summary>
    /// The colour is read from the renderer's property block, where each sprite keeps its own, not
    /// from the shared material.
    /// </summary>
    internal static Color Colour(Transform t)
    {
        var block = new MaterialPropertyBlock();
        t.GetComponent<MeshRenderer>().GetPropertyBlock(block);
        return block.GetColor(Shader.PropertyToID("_Color"));
    }

    [Fact]
    public void EmittedSpriteFliesFadesAndEndsWithItsCallback()
    {
        Frames(1);
        Vector3 ended = default;
        // Life 0.5 s, size from 0.2 to 0.4, colour from opaque red to clear blue.
        var s = SpriteSpawn.Of(SpriteSheet.SoftDot, SpriteFace.Camera, new Vector3(0, 2, 5), 0.5f, 0.2f, 0.4f, new Color(1, 0, 0, 1), new Color(0, 0, 1, 0));
        s.Velocity = new Vector3(1, 0, 0);
        s.OnEnd = (at, scale) => ended = at;
        var sprite = SpritePool.Emit(in s);
        Assert.True(sprite.Alive);
        Frames(6);
        var t = Of(sprite);
        Assert.True(t.GetComponent<MeshRenderer>().enabled);
        Assert.InRange(t.position.x, 0.05f, 0.12f);
        // Six frames is 0.1 s, a progress of 0.2. The size follows 1 − (1 − 0.2)² = 0.36, giving
        // 0.2 + 0.2 × 0.36, while the colour is the plain blend at 0.2: (0.8, 0, 0.2, 0.8).
        Assert.Equal(0.2f + 0.2f * 0.36f, t.localScale.x, 3);
        Assert.Equal(new Color(0.8f, 0, 0.2f, 0.8f), Colour(t), (x, y) => Math.Abs(x.r - y.r) + Math.Abs(x.g - y.g) + Math.Abs(x.b - y.b) + Math.Abs(x.a - y.a) < 1e-3f);
        // The total is now 36 frames, 0.6 s, past the 0.5 s life, so the sprite ends, its renderer
        // goes off and the callback has fired with its end position.
        Frames(30);
        Assert.False(sprite.Alive);
        Assert.False(t.GetComponent<MeshRenderer>().enabled);
        Assert.InRange(ended.x, 0.3f, 0.6f);
    }

    private static readonly Color White = Color.white;

    private static SpriteSpawn Dot(Vector3 at, float life = 5f, SpriteSheet sheet = null) =>
        SpriteSpawn.Of(sheet ?? SpriteSheet.SoftDot, SpriteFace.Camera, at, life, 0.3f, 0.3f, White, White);

    [Fact]
    public void AttachedSpriteIsDrivenByItsCallerUntilKilled()
    {
        // The life here is only 0.05 s, yet after 20 frames the sprite lives, so an attached
        // sprite does not age out.
        var s = SpriteSpawn.Of(SpriteSheet.SoftDot, SpriteFace.Camera, new Vector3(0, 1.6f, 4), 0.05f, 0.3f, 0.3f, White, White);
        var sprite = SpritePool.Attach(in s);
        Frames(20);
        Assert.True(sprite.Alive);
        var green = new Color(0, 1, 0, 0.5f);
        SpritePool.Move(sprite, new Vector3(1, 1.6f, 4), Vector3.zero);
        SpritePool.Resize(sprite, 0.8f, 2f);
        SpritePool.Recolour(sprite, green);
        SpritePool.Turn(sprite, Mathf.PI / 2);
        Frames(1);
        var t = Of(sprite);
        Near(new Vector3(1, 1.6f, 4), t.position);
        // Resize's first value sets the x and y scale; z stays 1.
        Near(new Vector3(0.8f, 0.8f, 1), t.localScale);
        Assert.Equal(green, Colour(t));
        // Turn by π/2 rotates the sprite 90° away from facing the eye.
        Assert.Equal(90f, Quaternion.Angle(t.rotation, Quaternion.LookRotation(t.position - Scene.Eye)), 1);

        SpritePool.Kill(sprite);
        Assert.False(sprite.Alive);
        Assert.False(t.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void FullPoolGivesUpTheOldestLowerClaimAndRefusesEquals()
    {
        var mine = new System.Collections.Generic.List<Sprite>();
        // The loop runs Capacity + 1 times. The extra emit at the same priority is refused, which
        // breaks the loop and leaves mine holding exactly Capacity sprites.
        for (int i = 0; i <= SpritePool.Capacity; i++)
        {
            var d = Dot(new Vector3(0, 1, 6), 100f);
            d.Priority = 3;
            var taken = SpritePool.Emit(in d);
            if (!taken.Alive) break;
            mine.Add(taken);
        }
        try
        {
            Assert.Equal(SpritePool.Capacity, SpritePool.Live);
            var higher = Dot(new Vector3(0, 1, 6), 100f);
            higher.Priority = 4;
            // A higher priority takes the slot of the oldest sprite of lower priority, here
            // mine[0].
            var won = SpritePool.Emit(in higher);
            Assert.True(won.Alive);
            Assert.Equal(mine[0].Slot, won.Slot);
            Assert.False(mine[0].Alive);
            Assert.True(mine[1].Alive);
            // The old handle's slot now belongs to won, yet killing through it leaves won alive.
            SpritePool.Kill(mine[0]);
            Assert.True(won.Alive);
            mine.Add(won);
        }
        finally
        {
            foreach (var sprite in mine) SpritePool.Kill(sprite);
        }
    }

    [Fact]
    public void DelayedSpriteWaitsHiddenThenStartsWithoutAJump()
    {
        var d = Dot(new Vector3(0, 1.6f, 5), 2f);
        // With a 0.5 s delay, 15 frames (0.25 s) keep the sprite alive but hidden.
        d.Delay = 0.5f;
        d.Velocity = new Vector3(1, 0, 0);
        var sprite = SpritePool.Emit(in d);
        Frames(15);
        var t = Of(sprite);
        Assert.True(sprite.Alive);
        Assert.False(t.GetComponent<MeshRenderer>().enabled);
        Frames(21);
        Assert.True(t.GetComponent<MeshRenderer>().enabled);
        // At 36 frames (0.6 s) it has moved for only the 0.1 s since the delay ended, so x is near
        // 0.1, not the 0.6 a start at emit time would give.
        Assert.InRange(t.position.x, 0f, 0.12f);
        SpritePool.Kill(sprite);
    }

    [Fact]
    public void FlipRunsThroughTheSheetsCellsAndAFixedCellWraps()
    {
        // Four columns by two rows give 8 cells.
        var sheet = SpriteSheet.Register("va.flip", "vaflip:eight", new Texture2D(8, 4), 4, 2, FxBlend.Alpha);
        Assert.Equal(8, sheet.Frames);
        var d = Dot(new Vector3(0, 1.6f, 5), 2f, sheet);
        d.Flip = true; d.FlipFps = 10f; d.FlipPhase = 0.5f;
        var looping = SpritePool.Emit(in d);
        d.FlipFps = 0f; d.FlipPhase = 0f; d.FlipFrames = 3; d.Life = 0.3f;
        var once = SpritePool.Emit(in d);
        d.Flip = false; d.Cell = 10;
        var fixedCell = SpritePool.Emit(in d);
        Frames(1);
        // The cells fit a phase counted in seconds: (0.5 + 1/60) × 10 ≈ 5.2 gives cell 5, and
        // after 16 frames (0.5 + 16/60) × 10 ≈ 7.7 gives cell 7.
        Assert.Same(sheet.Cells[5], Of(looping).GetComponent<MeshFilter>().sharedMesh);
        // Cell 10 wraps over 8 cells to cell 2.
        Assert.Same(sheet.Cells[2], Of(fixedCell).GetComponent<MeshFilter>().sharedMesh);
        Frames(15);
        Assert.Same(sheet.Cells[7], Of(looping).GetComponent<MeshFilter>().sharedMesh);
        // With no fps the 3 frames are spread over the 0.3 s life, so at 16 frames (0.27 s) the
        // sprite is on its third cell, 2.
        Assert.Same(sheet.Cells[2], Of(once).GetComponent<MeshFilter>().sharedMesh);
        var material = Of(looping).GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Same(sheet.Texture, material.mainTexture);
        Assert.Equal(10f, material.GetFloat("_Dst"));
        SpritePool.Kill(looping); SpritePool.Kill(once); SpritePool.Kill(fixedCell);
    }

    [Fact]
    public void CrowdedSheddableSpritesFadeOutButOthersStay()
    {
        var sheddable = SpriteSheet.Register("va.shed", "vashed:smoke", new Texture2D(2, 2), 1, 1, FxBlend.Alpha, sheddable: true);
        // One unit in front of the eye, each sprite of size 3 fills the view, so 30 of them crowd
        // it.
        var near = Scene.Eye + Scene.EyeForward;
        var shed = new System.Collections.Generic.List<Sprite>();
        var kept = new System.Collections.Generic.List<Sprite>();
        for (int i = 0; i < 30; i++)
        {
            var a = SpriteSpawn.Of(sheddable, SpriteFace.Camera, near, 5f, 3f, 3f, White, White);
            a.FadeIn = 0f;
            shed.Add(SpritePool.Emit(in a));
            var b = SpriteSpawn.Of(SpriteSheet.SoftDot, SpriteFace.Camera, near, 5f, 3f, 3f, White, White);
            b.FadeIn = 0f;
            kept.Add(SpritePool.Emit(in b));
        }
        Frames(3);
        int shown = shed.Count(s => Of(s).GetComponent<MeshRenderer>().enabled);
        // At most 10 of the sheddable sprites stay shown, while every one on the non-sheddable
        // sheet does.
        Assert.InRange(shown, 0, 10);
        Assert.All(kept, s => Assert.True(Of(s).GetComponent<MeshRenderer>().enabled));
        foreach (var s in shed.Concat(kept)) SpritePool.Kill(s);
        Frames(2);
        var alone = SpriteSpawn.Of(sheddable, SpriteFace.Camera, near, 5f, 0.1f, 0.1f, White, White);
        alone.FadeIn = 0f;
        // A single small sheddable sprite stays shown, so it is crowding, not the sheet alone,
        // that fades them.
        var one = SpritePool.Emit(in alone);
        Frames(2);
        Assert.True(Of(one).GetComponent<MeshRenderer>().enabled);
        SpritePool.Kill(one);
    }

    [Fact]
    public void SheetsRegisterAndAreFoundByNameWithTheBuiltInsUnderForge()
    {
        var texture = new Texture2D(4, 4);
        // frames caps the 2 × 2 = 4 cells at 3.
        var sheet = SpriteSheet.Register("va.sheets", "vasheets:spark", texture, 2, 2, FxBlend.Additive, frames: 3);
        Assert.Equal(3, sheet.Frames);
        Assert.Same(sheet, SpriteSheet.Get("vasheets:spark"));
        Assert.Same(SpriteSheet.SoftDot, SpriteSheet.Get("Forge:soft-dot"));
        Assert.Same(SpriteSheet.SoftLine, SpriteSheet.Get("Forge:soft-line"));
        Assert.Equal(FxBlend.Additive, SpriteSheet.SoftDot.Blend);
        Assert.Equal("Forge:soft-dot", SpriteSheet.SoftDot.Texture.name);
        Assert.Equal(1f, SpriteSheet.SoftDot.Material(FxBlend.Additive).GetFloat("_Additive"));
        Assert.Null(SpriteSheet.Get("vasheets:nothing"));
        Assert.Contains(Started.Errors(), l => l.Contains("pack vasheets has no sprite sheet 'vasheets:nothing'"));
    }

    [Theory]
    [InlineData("va.refuse1", "varefuse:a", true, 2, 2, 0, "no texture")]
    [InlineData("va.refuse2", "varefuse:b", false, 0, 2, 0, "does not fit")]
    [InlineData("va.refuse3", "varefuse:c", false, 2, 2, 5, "does not fit")]
    [InlineData("va.refuse4", "Forge:d", false, 1, 1, 0, "'Forge' is this library's own namespace")]
    [InlineData("va.refuse5", "vasheets:spark2", false, 1, 1, 0, "is already registered")]
    [InlineData("va.refuse6", "no-colon", false, 1, 1, 0, "is not Pack:item")]
    public void SheetsAreRefusedWithAReason(string mod, string name, bool noTexture, int columns, int rows, int frames, string why)
    {
        // For the duplicate case, another mod registers the name first.
        if (name == "vasheets:spark2") SpriteSheet.Register("va.first", name, new Texture2D(2, 2), 1, 1, FxBlend.Alpha);
        // Zero columns, or 5 frames on a 2 × 2 sheet, do not fit.
        Assert.Null(SpriteSheet.Register(mod, name, noTexture ? null : new Texture2D(2, 2), columns, rows, FxBlend.Alpha, frames: frames));
        Assert.Contains(Started.Errors(), l => l.Contains(name + " not registered") && l.Contains(why));
    }

    [Fact]
    public void DecalsLieFlatOnTheFloorFadeAfterTheirHoldAndAreRecorded()
    {
        Frames(1);
        // A cast down from y = 1 with reach 2 finds the floor at y = 0; with reach 0.5 it misses.
        Assert.True(Decals.Stick(new Vector3(2, 1, 3), Vector3.down, 2f, out var point, out var normal));
        Near(new Vector3(2, 0, 3), point);
        Assert.False(Decals.Stick(new Vector3(2, 1, 3), Vector3.down, 0.5f, out _, out _));
        Recording.Watched = true;
        // Recording is on only around Place and is cleared first, so Single sees this mark alone.
        Recording.Effects.Clear();
        var colour = new Color(0.2f, 0.2f, 0.2f, 0.8f);
        var mark = Decals.Shared.Place(SpriteSheet.SoftDot, point, normal, 0.5f, colour, 1f, 0.5f);
        Recording.Watched = false;
        var shown = Assert.Single(Recording.Effects);
        Assert.Equal(ShownKind.Sprite, shown.Kind);
        Assert.Equal(0.5f, shown.Clears, 4);
        Frames(15);
        var t = Of(mark);
        // The mark sits DecalRing.Lift above the floor and faces up along the normal.
        Near(new Vector3(2, DecalRing.Lift, 3), t.position);
        Near(Vector3.up, t.forward);
        Assert.Equal(0.8f, Colour(t).a, 3);
        // At 45 frames (0.75 s) the alpha has partly faded; at 65 frames (about 1.08 s) the mark
        // is gone.
        Frames(30);
        Assert.InRange(Colour(t).a, 0.2f, 0.6f);
        Frames(20);
        Assert.False(mark.Alive);
        Assert.False(t.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void AFullDecalRingReusesItsOldestMarkAndKillFreesARingSlot()
    {
        var ring = SpritePool.CreateDecals(2);
        var first = ring.Place(SpriteSheet.SoftDot, new Vector3(1, 0, 1), Vector3.up, 0.3f, White, 10f, 1f);
        var second = ring.Place(SpriteSheet.SoftDot, new Vector3(2, 0, 1), Vector3.up, 0.3f, White, 10f, 1f);
        // The ring holds 2, so the third mark reuses the oldest slot, that of first.
        var third = ring.Place(SpriteSheet.SoftDot, new Vector3(3, 0, 1), Vector3.up, 0.3f, White, 10f, 1f);
        Assert.Equal(2, ring.Live);
        Assert.False(first.Alive);
        Assert.True(second.Alive && third.Alive);
        // Kill frees the ring slot, and Live drops to 1.
        SpritePool.Kill(second);
        Assert.Equal(1, ring.Live);
        Assert.False(second.Alive);
        Frames(2);
        Near(new Vector3(3, DecalRing.Lift, 1), Of(third).position);
        SpritePool.Kill(third);
    }

    [Fact]
    public void ALostSpriteRootIsRebuiltWithOldHandlesAndTheSharedRingDropped()
    {
        var sprite = SpritePool.Emit(Dot(new Vector3(0, 1, 5)));
        var ring = Decals.Shared;
        ring.Place(SpriteSheet.SoftDot, Vector3.zero, Vector3.up, 0.3f, White, 5f, 1f);
        // The sprite's parent is the shared root. Destroying it ends every sprite under it and the
        // shared decal ring.
        UnityEngine.Object.Destroy(Of(sprite).parent.gameObject);
        Frames(1);
        Assert.False(sprite.Alive);
        Assert.False(ring.Alive);
        // The next emit rebuilds the root, and Decals.Shared hands out a new ring.
        var fresh = SpritePool.Emit(Dot(new Vector3(0, 1, 5)));
        Assert.True(fresh.Alive);
        Frames(2);
        Assert.True(Of(fresh).GetComponent<MeshRenderer>().enabled);
        Assert.NotSame(ring, Decals.Shared);
        Assert.True(Decals.Shared.Place(SpriteSheet.SoftDot, Vector3.zero, Vector3.up, 0.3f, White, 0.1f, 0f).Alive);
        SpritePool.Kill(fresh);
    }

    [Fact]
    public void SettleDropsAPointOntoTheFloorOrOnlyLiftsIt()
    {
        // From 0.3 above the floor the point drops to the floor plus 0.035, with an upward normal.
        Near(new Vector3(1, 0.035f, 1), SpritePool.Settle(new Vector3(1, 0.3f, 1), out var normal));
        Near(Vector3.up, normal);
        // From y = 5 the point is only lifted by 0.035; it is not dropped to the floor.
        Near(new Vector3(1, 5.035f, 1), SpritePool.Settle(new Vector3(1, 5f, 1), out _));
    }

    // A pack holding one effect prefab: an active particle system, an inactive one and a child with none.
    private static BundleHandle ParticlePack(string pack) => Bundles.RegisterBytes("va.particles", pack, pack, System.Text.Encoding.UTF8.GetBytes(
        """
        {"assets":[{"name":"assets/fx/sparkle.prefab","type":"GameObject","object":{"name":"sparkle","children":[
          {"name":"Sparks","position":[0,5,0],"components":[{"type":"ParticleSystem","fields":{"startLifetime":{"constantMax":2}}},{"type":"ParticleSystemRenderer"}]},
          {"name":"Off","active":false,"components":[{"type":"ParticleSystem"}]},
          {"name":"Plain"}]}}]}
        """));

    [Fact]
    public void ParticlePoolFromAPackFiresItsChannelsOnTheMadeHolder()
    {
        // The pool is named "<pack>:<prefab>".
        var pool = ParticlePool.Register(ParticlePack("vaparticles"), "sparkle");
        Assert.Equal("vaparticles:sparkle", pool.Name);
        Assert.Same(pool, ParticlePool.Get("vaparticles:sparkle"));
        var sparks = pool.Channel("Sparks", 3);
        // The first call fixes a channel's capacity. A second call with another capacity returns
        // the same channel, still holding 3.
        Assert.Same(sparks, pool.Channel("Sparks", 10));
        Assert.Equal(3, sparks.Capacity);
        var texture = new Texture2D(2, 2);
        Assert.True(sparks.Look(texture, FxBlend.Alpha));
        // Warm builds the holder "ForgeVisual <pool name>" at the origin and starts its systems
        // playing.
        Assert.True(pool.Warm());

        var holder = UnityEngine.Object.FindObjectsOfType<GameObject>().Single(g => g.name == "ForgeVisual vaparticles:sparkle");
        Near(Vector3.zero, holder.transform.position);
        var system = holder.transform.Find("Sparks");
        Assert.Same(texture, system.GetComponent<ParticleSystemRenderer>().sharedMaterial.mainTexture);
        Assert.True(system.GetComponent<ParticleSystem>().isPlaying);

        sparks.Burst(new Vector3(4, 1, 2), Quaternion.identity, 2);
        // Burst moves the system to the burst position before emitting.
        Near(new Vector3(4, 1, 2), system.position);
        sparks.Emit(Vector3.zero, Vector3.up, 0.1f, 0.5f, White);
        Assert.Equal(3, sparks.Live);
        sparks.Emit(Vector3.zero, Vector3.up, 0.1f, 0.5f, White, priority: 0);
        sparks.Burst(Vector3.zero, Quaternion.identity, 5, priority: 0);
        // With 3 live, the channel is full, and priority 0 emits and bursts are dropped.
        Assert.Equal(3, sparks.Live);
        sparks.Emit(Vector3.zero, Vector3.up, 0.1f, 0.5f, White, priority: 1);
        // A priority 1 emit is still taken when full, so Live goes past the capacity to 4.
        Assert.Equal(4, sparks.Live);
        Frames(40);
        // After 40 frames (about 0.67 s), 2 remain, matching the two burst particles, whose prefab
        // start lifetime is 2 s.
        Assert.Equal(2, sparks.Live);
        // Reloading a checkpoint clears every live particle.
        Started.Game.ReloadCheckpoint();
        Assert.Equal(0, sparks.Live);
    }

    [Fact]
    public void ParticleChannelsOnAMissingOrInactiveSystemAreRefusedOrSkipped()
    {
        var prefab = new GameObject("va-late");
        var child = new GameObject("Late");
        child.transform.SetParent(prefab.transform, false);
        child.AddComponent<ParticleSystem>();
        // A plain GameObject can serve as the prefab without a bundle; its child has a particle
        // system but no renderer.
        var pool = ParticlePool.Register("va.late", "valate:late", prefab);
        Assert.True(pool.Warm());
        // An unknown system name gives null and an error, not a channel.
        Assert.Null(pool.Channel("Nothing"));
        Assert.Contains(Started.Errors(), l => l.Contains("particle pool valate:late has no particle system Nothing"));
        var late = pool.Channel("Late");
        late.Emit(Vector3.zero, Vector3.up, 0.1f, 1f, White);
        Assert.Equal(1, late.Live);

        var pack = ParticlePool.Register(ParticlePack("vaparticles2"), "sparkle");
        var off = pack.Channel("Off");
        // The Off child's system is inactive, so the channel exists but a burst emits nothing and
        // logs why.
        off.Burst(Vector3.zero, Quaternion.identity, 4);
        Assert.Equal(0, off.Live);
        Assert.Contains(Started.Errors(), l => l.Contains("particle system vaparticles2:sparkle/Off is destroyed, missing or inactive"));
    }

    [Theory]
    [InlineData("va.pp1", "vapp:none", false, "no prefab")]
    [InlineData("va.pp2", "Forge:pp", true, "'Forge' is this library's own namespace")]
    [InlineData("va.pp3", "vapp:twice", true, "'vapp:twice' is already registered")]
    [InlineData("va.pp4", "vapp", true, "is not Pack:item")]
    public void ParticlePoolsAreRefusedWithAReason(string mod, string name, bool prefab, string why)
    {
        // For the duplicate case, another mod registers the name first.
        if (name == "vapp:twice") ParticlePool.Register("va.ppfirst", name, new GameObject("first"));
        Assert.Null(ParticlePool.Register(mod, name, prefab ? new GameObject("pp") : null));
        Assert.Contains(Started.Errors(), l => l.Contains("particle pool " + name + " not registered") && l.Contains(why));
    }

    [Fact]
    public void ParticlePoolMissesAreNullAndSaidOnce()
    {
        Assert.Null(ParticlePool.Get("vanopack:thing"));
        Assert.Contains(Started.Errors(), l => l.Contains("has no particle pool vanopack:thing: no pack vanopack is registered"));
        // The pack registers, but it has no prefab by that name, so the pool is refused.
        Assert.Null(ParticlePool.Register(ParticlePack("vaparticles3"), "missing"));
        Assert.Contains(Started.Errors(), l => l.Contains("vaparticles3:missing not registered: the bundle has no prefab missing"));
        // A null bundle throws instead of being logged and returning null.
        Assert.Throws<ArgumentNullException>(() => ParticlePool.Register(null, "x"));
    }
}
