/*
 * Drives trails and beams through frames of the started game, checking pooled objects, sprite and
 * particle counts, and per-renderer shader values. A trail is rented with a style, moved with a
 * head position and a progress value, and ended; its ribbon then fades for some frames before
 * returning to the pool. A beam is created, shown between two points, hidden and released for
 * reuse. Frames and Near come from SpritesTests. Trails are capped and both trails and beams are
 * cleared by a checkpoint reload together with sprites and decals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using UnityEngine;
using Xunit;
using static ForgeVisual.Tests.SpritesTests;

namespace ForgeVisual.Tests;

// Trails; beams.
public class TrailsBeamsTests
{
    /// <summary>
    /// Every test constructs this class first, so the game is started before any pool is used.
    /// </summary>
    public TrailsBeamsTests() => _ = Started.Game;

    /// <summary>
    /// Single throws on zero or several matches, so this also checks the texture is drawn by
    /// exactly one enabled renderer.
    /// </summary>
    private static Transform Shown(Texture texture) => UnityEngine.Object.FindObjectsOfType<MeshRenderer>()
        .Single(r => r.enabled && r.sharedMaterial != null && r.sharedMaterial.mainTexture == texture).transform;

    /// <summary>
    /// The prefab's Puffs child carries the particle system, and the returned channel's Live counts
    /// particles sent into it.
    /// </summary>
    private static ParticleChannel Counter(string name)
    {
        var prefab = new GameObject(name);
        new GameObject("Puffs").transform.SetParent(prefab.transform, false);
        prefab.transform.Find("Puffs").gameObject.AddComponent<ParticleSystem>();
        return ParticlePool.Register("va.trails", "vatrails:" + name, prefab).Channel("Puffs");
    }

    [Fact]
    public void TrailRidesItsHeadLaysRibbonAndPuffsAndIsRecycledAfterItsFade()
    {
        var flame = new Texture2D(2, 2);
        var style = new TrailStyle
        {
            RibbonPoints = 4, RibbonStep = 0.05f,
            Flame = SpriteSheet.Register("va.trail", "vatrail:flame", flame, 1, 1, FxBlend.Additive),
            FlameSize = 0.4f, FlameAspect = 2f, FlameGrowth = 0f, Flicker = 0f,
            Glow = SpriteSheet.SoftDot,
            Puffs = new[] { new TrailPuff { Sheet = SpriteSheet.SoftDot, PerSecond = 30f, Life = 2f } },
        };
        Frames(1);
        int before = SpritePool.Live;
        var trail = Trails.Rent(new Vector3(0, 1, 5), style);
        // Renting adds two live sprites before any movement.
        Assert.Equal(before + 2, SpritePool.Live);
        var line = trail.Line;
        Assert.Equal(4, line.positionCount);
        Assert.Same(SpriteSheet.SoftLine.Texture, line.sharedMaterial.mainTexture);
        Assert.Equal(0.09f, line.startWidth);
        // Thirty frames move the head 0.1 each to x = 3 with progress rising to 1; puff sprites
        // are checked against a 13 to 16 range rather than an exact count.
        for (int i = 1; i <= 30; i++)
        {
            Frames(1);
            trail.Move(new Vector3(i * 0.1f, 1, 5), i / 30f);
        }
        Frames(1);
        Near(new Vector3(3, 1, 5), line.GetPosition(0));
        Assert.InRange(line.GetPosition(3).x, 2f, 2.5f);
        Assert.InRange(SpritePool.Live - before - 2, 13, 16);

        var head = Shown(flame);
        // The flame sits back from the head along the motion by 0.25 plus its 0.4 size. It is
        // scaled 0.4 wide and 0.8 tall from aspect 2, and its up axis is −x with the eye-direction
        // part removed, so it faces the camera.
        Near(new Vector3(3 - 0.25f - 0.4f, 1, 5), head.position);
        Near(new Vector3(0.4f, 0.8f, 1), head.localScale);
        var toward = (new Vector3(3 - 0.25f, 1, 5) - Scene.Eye).normalized;
        Near((Vector3.left - toward * Vector3.Dot(Vector3.left, toward)).normalized, head.up);

        // End removes the flame at once, leaving about 12 puff sprites (within 2), while the
        // ribbon stays active to fade.
        trail.End();
        Assert.False(trail.Alive);
        Assert.Equal(before + 14, SpritePool.Live, 2f);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.enabled && r.sharedMaterial?.mainTexture == flame);
        Assert.True(line.gameObject.activeSelf);
        // After 16 frames the ribbon is deactivated, and the next rent reuses the same
        // LineRenderer with every point reset to the new head.
        Frames(16);
        Assert.False(line.gameObject.activeSelf);
        var again = Trails.Rent(Vector3.zero, style);
        Assert.Same(line, again.Line);
        Assert.True(line.gameObject.activeSelf);
        Near(Vector3.zero, line.GetPosition(3));
        again.End();
    }

    [Fact]
    public void TrailPuffsGoToTheirChannelUntilTheStopPointWithStallsCapped()
    {
        var channel = Counter("stall");
        var style = new TrailStyle { Puffs = new[] { new TrailPuff { Channel = channel, Sheet = SpriteSheet.SoftDot, PerSecond = 20f, StopAt = 0.5f, Life = 10f } } };
        int sprites = SpritePool.Live;
        var trail = Trails.Rent(Vector3.zero, style);
        Assert.Null(trail.Line);
        // Progress 0 seeds the emitter; after a 30-frame stall, the move to 0.2 adds only 5 puffs
        // to the channel and no sprites.
        trail.Move(Vector3.zero, 0f);
        Frames(30);
        trail.Move(Vector3.one, 0.2f);
        Assert.Equal(5, channel.Live);
        Assert.Equal(sprites, SpritePool.Live);
        Frames(30);
        // Progress 0.6 is past StopAt 0.5, so no puffs are added; after End, moves add none
        // either.
        trail.Move(Vector3.one * 2, 0.6f);
        Assert.Equal(5, channel.Live);
        trail.End();
        trail.Move(Vector3.one * 3, 0.1f);
        Assert.Equal(5, channel.Live);
    }

    [Fact]
    public void TrailsAreCappedWithFadingRibbonsCountedAndLongRibbonsRefused()
    {
        Assert.Throws<ArgumentNullException>(() => Trails.Rent(Vector3.zero, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => Trails.Rent(Vector3.zero, new TrailStyle { RibbonPoints = Trails.MaxRibbonPoints + 1 }));
        var plain = new TrailStyle();
        var ribbon = new TrailStyle { RibbonPoints = 2, RibbonStep = 0.1f };
        var rented = new List<Trail> { Trails.Rent(Vector3.zero, ribbon) };
        try
        {
            // Rent until it returns null; the ribbon trail counts toward Trails.Max like the plain
            // ones.
            for (int i = 0; i < Trails.Max && rented[^1] != null; i++) rented.Add(Trails.Rent(Vector3.zero, plain));
            Assert.Null(rented[^1]);
            rented.RemoveAt(rented.Count - 1);
            // Ending a plain trail frees its slot at once, while the ended ribbon trail keeps its
            // slot until its ribbon has faded after 20 frames.
            rented[1].End();
            Assert.NotNull(rented[1] = Trails.Rent(Vector3.zero, plain));
            rented[0].End();
            Assert.Null(Trails.Rent(Vector3.zero, plain));
            Frames(20);
            Assert.NotNull(rented[0] = Trails.Rent(Vector3.zero, plain));
        }
        finally
        {
            foreach (var trail in rented) trail?.End();
        }
    }

    private static LineRenderer Part(Beam beam, string name) => beam.Object.transform.Find(name).GetComponent<LineRenderer>();

    /// <summary>
    /// Reads a vector from the renderer's property block, which is where per-beam shader values are
    /// kept.
    /// </summary>
    private static Vector4 Block(Renderer renderer, string property)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetVector(Shader.PropertyToID(property));
    }

    [Fact]
    public void BeamShowsBetweenItsEndsWithItsStyleHidesAndIsReusedAfterRelease()
    {
        Frames(1);
        var red = new Color(1, 0, 0, 1);
        var style = new BeamStyle { FlareSize = 0.5f, FlareAtEnd = true, FlareLift = 0.1f };
        var beam = Beams.Create(red, style);
        Assert.True(beam.Alive);
        Assert.False(beam.Object.activeSelf);
        Recording.Watched = true;
        Recording.Effects.Clear();
        // Both ends lie in front of the eye, 2 and 6 units ahead.
        var from = Scene.Eye + new Vector3(0, 0, 2);
        var to = from + new Vector3(0, 0, 4);
        beam.Show(from, to);
        Assert.True(beam.Visible && beam.Object.activeSelf);
        var core = Part(beam, "core");
        Near(from, core.GetPosition(0));
        Near(to, core.GetPosition(1));
        // The core is 0.03 wide and the glow 0.34, and the expected _Hot, _Shape and _State values
        // pin the block contents exactly.
        Assert.Equal(0.03f, core.widthMultiplier, 5);
        Assert.Equal(0.34f, Part(beam, "glow").widthMultiplier, 5);
        Assert.Equal((Vector4)red, Block(core, "_Color"));
        Assert.Equal(new Vector4(1, 0.65f, 0.65f, 1), Block(core, "_Hot"));
        Assert.Equal(new Vector4(4, 0, 1.1f, 0), Block(core, "_Shape"));
        Assert.Equal(0.45f, Block(Part(beam, "glow"), "_State").w, 5);
        var flare = beam.Object.transform.Find("flare");
        Assert.True(flare.GetComponent<MeshRenderer>().enabled);
        // With FlareAtEnd the flare sits at the far end raised by FlareLift 0.1 and scaled by
        // FlareSize 0.5.
        Near(to + new Vector3(0, 0.1f, 0), flare.position);
        Near(Vector3.one * 0.5f, flare.localScale);

        beam.Opacity = 0.5f;
        beam.Width = 2f;
        Frames(1);
        Assert.Equal(0.45f, Block(core, "_State").w, 5);
        // Width 2 doubles the glow from 0.34 to 0.68.
        Assert.Equal(0.68f, Part(beam, "glow").widthMultiplier, 5);

        beam.Hide();
        // The second Hide records nothing more: only one BeamShown and one BeamHidden appear.
        beam.Hide();
        Recording.Watched = false;
        Assert.Equal(new[] { ShownKind.BeamShown, ShownKind.BeamHidden }, Recording.Effects.Select(e => e.Kind));
        Assert.False(beam.Visible || beam.Object.activeSelf);
        beam.Release();
        Assert.False(beam.Alive);
        // After Release, Show no longer activates the object.
        beam.Show(from, to);
        Assert.False(beam.Object.activeSelf);

        // The released object is reused with width back to 1, and with a null style its flare
        // stays off.
        var reused = Beams.Create(red, null);
        Assert.Same(beam.Object, reused.Object);
        Assert.Equal(1f, reused.Width);
        reused.Show(from, to);
        Assert.False(flare.GetComponent<MeshRenderer>().enabled);
        reused.Release();
    }

    [Fact]
    public void BeamCoreWidensWithDistanceAndADestroyedBeamIsDropped()
    {
        var beam = Beams.Create(Color.white, new BeamStyle { Column = false });
        var far = Scene.Eye + new Vector3(0, 0, 50);
        beam.CoreScale = 2f;
        beam.Show(far, far + Vector3.right);
        var core = Part(beam, "core");
        // Core width is distance × 0.0014 × CoreScale, so 50 × 0.0014 × 2 = 0.14; with Column
        // false, _Shape.w is 1.
        Assert.Equal(50 * 0.0014f * 2f, core.widthMultiplier, 4);
        Assert.Equal(1f, Block(core, "_Shape").w);

        // A beam whose object is destroyed reads as not alive after a frame and is not handed out
        // again.
        UnityEngine.Object.Destroy(beam.Object);
        Frames(1);
        Assert.False(beam.Alive);
        var next = Beams.Create(Color.white, null);
        Assert.NotSame(beam, next);
        next.Release();
    }

    [Fact]
    public void ACheckpointReloadClearsSpritesDecalsTrailsAndBeams()
    {
        var sprite = SpritePool.Emit(SpriteSpawn.Of(SpriteSheet.SoftDot, SpriteFace.Camera, Vector3.one, 5f, 0.2f, 0.2f, Color.white, Color.white));
        var mark = Decals.Shared.Place(SpriteSheet.SoftDot, Vector3.zero, Vector3.up, 0.3f, Color.white, 5f, 1f);
        var trail = Trails.Rent(Vector3.zero, new TrailStyle { RibbonPoints = 3 });
        var (line, holder) = (trail.Line, trail.Line.transform.parent);
        var beam = Beams.Create(Color.white, null);
        beam.Show(Vector3.zero, Vector3.one);
        Started.Game.ReloadCheckpoint();
        // All four are dead after the reload, the trail's ribbon and its holder are destroyed
        // rather than pooled, and the beam object is deactivated.
        Assert.False(sprite.Alive || mark.Alive || trail.Alive || beam.Alive);
        Assert.True(line.WasCollected && holder.WasCollected);
        Assert.False(beam.Object.activeSelf);
        Frames(1);
    }
}
