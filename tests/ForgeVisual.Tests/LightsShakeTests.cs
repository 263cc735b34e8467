/*
 * Tests point lights (timed flashes and held lights), lights attached to effects, pooled impact
 * copies and camera shake against a started game. Time passes only through FxPacks.Frames, one
 * 1/60 s frame per step: 22 frames make 0.37 s in a comment below. Results are read back as the
 * live Light components from FxPacks.Lit and from the FPS camera's Shakes count and LastShake. The
 * constructor empties the shared light and shake registries before each test. Any test that
 * changes a Plugin setting puts it back in a finally block, so a failed assert cannot leak the
 * setting into later tests.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ForgeVisual.Tests;

public class LightsShakeTests
{
    /// <summary>
    /// xUnit builds a fresh instance for every test, so this runs before each one. It reads
    /// Started.Game before the registries are cleared. Clearing keeps an earlier test's lights and
    /// running shakes out of the Single, Empty and cap checks below.
    /// </summary>
    public LightsShakeTests()
    {
        _ = Started.Game;
        PointLights.Clear();
        FxLights.Clear();
        CameraShake.Clear();
    }

    static Light[] Lit() => FxPacks.Lit();

    /// <summary>
    /// Judging by the assert that reads it back, the arguments are colour, range 4, intensity 2, a
    /// 0.5 s life and no flicker.
    /// </summary>
    static readonly PointLightSpec Orange = new(new Color(1f, 0.5f, 0.25f), 4f, 2f, life: 0.5f, flicker: 0f);

    [Fact]
    public void AFlashFadesOverItsLifeAndAHeldLightStaysLitWhileHeld()
    {
        var at = new Vector3(1f, 2f, 3f);
        Assert.Equal(PointLightResult.Placed, PointLights.Flash(at, Orange, Time.time));
        var flash = Assert.Single(Lit());
        FxPacks.Near(at, flash.transform.position);
        Assert.Equal((Orange.Color, 4f, 2f), (flash.color, flash.range, flash.intensity));
        // 15 frames are 0.25 s, half of Orange's 0.5 s life, and intensity has gone from 2 to 1.
        FxPacks.Frames(15);
        Assert.Equal(1f, flash.intensity, 2);
        // The handle starts at 0. Hold fills it on the first call and reuses it after that, so the
        // 30 calls move one light instead of adding 30.
        int handle = 0;
        var blue = new PointLightSpec(new Color(0f, 0f, 1f), 2f, 3f, 0f, 0f);
        for (int i = 0; i < 30; i++)
        {
            PointLights.Hold(ref handle, at + Vector3.up * i, blue, Time.time);
            FxPacks.Frames(1);
        }
        var held = Assert.Single(Lit());
        // A held light keeps its full intensity of 3 even though its spec has a life of 0.
        Assert.Equal(3f, held.intensity);
        FxPacks.Near(at + Vector3.up * 29f, held.transform.position);
        // No longer held, it goes out after its grace.
        FxPacks.Frames(20);
        Assert.Empty(Lit());
    }

    [Fact]
    public void WithFlashLightsOffFlashesAreOutAndHeldLightsStay()
    {
        // This flash and this held light are placed before the setting goes off. One frame later
        // only the held one, at Vector3.one, is still lit.
        PointLights.Flash(Vector3.zero, Orange, Time.time);
        int handle = 0;
        PointLights.Hold(ref handle, Vector3.one, Orange, Time.time);
        Plugin.FlashLights.Value = false;
        try
        {
            FxPacks.Frames(1);
            Assert.Equal(Vector3.one, Assert.Single(Lit()).transform.position);
            // Neither a new flash nor renewing the held light adds a second light while the
            // setting is off.
            PointLights.Flash(Vector3.zero, Orange, Time.time);
            Assert.Single(Lit());
            PointLights.Hold(ref handle, Vector3.one, Orange, Time.time);
            Assert.Single(Lit());
        }
        finally { Plugin.FlashLights.Value = true; }
    }

    [Fact]
    public void ADelayedFlashWaitsDarkAndABlinkingOneGoesDarkEachSecondHalfBeat()
    {
        PointLights.Flash(Vector3.zero, Orange, Time.time, 1f, delay: 0.1f);
        Assert.Empty(Lit());
        // 7 frames, about 0.117 s, pass the 0.1 s delay.
        FxPacks.Frames(7);
        Assert.Single(Lit());
        PointLights.Clear();
        // Blinks twice a second, so each beat lasts 0.5 s. The light is lit for the first 0.25 s
        // of a beat and dark for the next 0.25 s. After 18 frames (0.3 s) it is dark. After 33
        // frames (0.55 s) it is in the lit half of the next beat.
        var blinking = new PointLightSpec(Color.white, 3f, 1f, 2f, 0f, blink: 2f);
        PointLights.Flash(Vector3.zero, blinking, Time.time);
        Assert.Single(Lit());
        FxPacks.Frames(18);
        Assert.Empty(Lit());
        FxPacks.Frames(15);
        Assert.Single(Lit());
    }

    [Fact]
    public void WhenEveryLightIsHeldMoreAreRefusedAndAFlashTakesTheOneEndingSoonest()
    {
        var handles = new int[PointLights.Max];
        // Holds fill every slot but one. The flash at x = 5 then takes the last slot.
        for (int i = 0; i < handles.Length - 1; i++) PointLights.Hold(ref handles[i], Vector3.zero, Orange, Time.time);
        PointLights.Flash(new Vector3(5f, 0f, 0f), Orange, Time.time);
        // With no slot free, this flash takes the slot of the earlier flash, the light ending
        // soonest, and never a held one.
        Assert.Equal(PointLightResult.Placed, PointLights.Flash(new Vector3(6f, 0f, 0f), Orange, Time.time));
        Assert.DoesNotContain(Lit(), l => l.transform.position.x == 5f);
        // A new held light also takes the flash's slot. After that every slot is held.
        Assert.Equal(PointLightResult.Placed, PointLights.Hold(ref handles[^1], Vector3.zero, Orange, Time.time));
        int more = 0;
        // When every slot is held, Hold returns Full and leaves the handle at 0.
        Assert.Equal(PointLightResult.Full, PointLights.Hold(ref more, Vector3.zero, Orange, Time.time));
        Assert.Equal(0, more);
        Assert.Equal(PointLightResult.Full, PointLights.Flash(Vector3.zero, Orange, Time.time));
    }

    [Fact]
    public void AnEffectsLightsAreCappedTintedAndScaledWithThePlay()
    {
        var spec = new PointLightSpec(Color.white, 2f, 1f, 0.5f, 0f);
        var fx = FxPacks.Effect("FxLit", new FxOptions { Light = spec, DefaultSize = 1f, Copies = 12 });
        // Ten plays of an effect that has 12 copies still give only FxLights.Max lights.
        for (int i = 0; i < 10; i++) Fx.Play(fx, new Vector3(i, 0f, 4f), Vector3.up, 3f, new Color(0f, 1f, 0f));
        var lit = Lit();
        Assert.Equal(FxLights.Max, lit.Length);
        // Range 2 scaled by the play size 3 gives 6.
        Assert.Equal(6f, lit[0].range, 3);
        // The green tint (0, 1, 0) comes back with a green of 1/0.587, about 1.70.
        Assert.Equal(new Color(0f, 1f / 0.587f, 0f), lit[0].color);
    }

    [Fact]
    public void AHeldEffectsLightFollowsItsCopyAndStaysWithFlashLightsOff()
    {
        var blinking = new PointLightSpec(Color.white, 2f, 1f, 0f, 0f, blink: 2f);
        var fx = FxPacks.Effect("FxHeldLit", new FxOptions { Light = blinking, HoldSeconds = 0.3f });
        int key = Fx.NewKey();
        Plugin.FlashLights.Value = false;
        try
        {
            for (int i = 0; i < 22; i++)
            {
                // Each frame the held copy moves 0.1 further along z.
                Fx.Hold(fx, key, new Vector3(0f, 0f, 4f + i * 0.1f), Vector3.up, float.NaN, Color.white);
                FxPacks.Frames(1);
            }
            // 0.37 s into a 2-a-second blink: dark; 0.62 s: lit.
            Assert.Empty(Lit());
            for (int i = 0; i < 15; i++)
            {
                Fx.Hold(fx, key, new Vector3(0f, 0f, 4f + i * 0.1f), Vector3.up, float.NaN, Color.white);
                FxPacks.Frames(1);
            }
            // The light follows its copy: the last hold of the second loop was at z = 4 + 14 × 0.1
            // = 5.4. It is lit even though FlashLights is off.
            Assert.Equal(5.4f, Assert.Single(Lit()).transform.position.z, 3);
        }
        finally { Plugin.FlashLights.Value = true; }
        Fx.Release(fx, key);
    }

    static ModelHandle Model(string pack, float seconds = 0.5f)
    {
        // Builds a pack with one "chip" prefab lasting the given seconds, and fails the test if
        // the model cannot be looked up.
        Assert.True(FxPacks.Pack(pack, FxPacks.Prefab("chip", seconds)).TryModel("chip", out var model));
        return model;
    }

    /// <summary>
    /// GetComponentsInChildren(true) includes inactive children and the root itself. So an empty
    /// name prefix matches everything under the root, root included.
    /// </summary>
    static GameObject[] Under(string root, string name) => UnityEngine.Object.FindObjectsOfType<Transform>()
        .Where(t => t.name == root).SelectMany(t => t.GetComponentsInChildren<Transform>(true))
        .Select(t => t.gameObject).Where(g => g.name.StartsWith(name)).ToArray();

    [Fact]
    public void AnImpactPlacesAPooledCopyFacingOutOfTheSurfaceAndFreesIt()
    {
        var look = new ImpactLook { Model = Model("FxImpact"), ModelScale = 2f };
        var at = new Vector3(2f, 1f, 3f);
        // The surface normal (3, 0, 0) is not unit length, yet the copy's forward comes out as
        // Vector3.right. Its scale is ModelScale 2 × scale 1.5 = 3 on each axis.
        Impacts.Play(look, at, new Vector3(3f, 0f, 0f), scale: 1.5f);
        var copy = Assert.Single(Under("ForgeVisual impacts", "FxImpact:chip"));
        Assert.True(copy.activeSelf && copy.GetComponent<ParticleSystem>().isPlaying);
        FxPacks.Near(at, copy.transform.position);
        FxPacks.Near(Vector3.right, copy.transform.forward);
        FxPacks.Near(Vector3.one * 3f, copy.transform.localScale);
        // 40 frames, about 0.67 s, outlast the prefab's 0.5 s, so the copy is deactivated and free
        // again.
        FxPacks.Frames(40);
        Assert.False(copy.activeSelf);
        Impacts.Play(look, at, Vector3.up);
        // The second play reuses the same GameObject instead of making another one.
        Assert.Same(copy, Assert.Single(Under("ForgeVisual impacts", "FxImpact:chip")));
        Assert.True(copy.activeSelf);
    }

    [Fact]
    public void AnImpactsEffectLightAndShakeArePlayedWithIt()
    {
        var fx = FxPacks.Effect("FxImpactFx", new FxOptions { DefaultSize = 1f });
        var camera = Started.Game.Player.FPSCamera;
        int shakes = camera.Shakes;
        var look = new ImpactLook { Fx = fx, FxSize = 0.5f, Light = Orange, LightLift = 0.5f, Shake = new ShakeSpec(0.4f, 20f) };
        // FxSize 0.5 × scale 2 gives the effect copy a scale of 1, and a zero normal leaves it
        // facing Vector3.forward. The light is lifted 0.5 up by LightLift. Its intensity is
        // Orange's 2 × strength 0.5 = 1.
        Impacts.Play(look, new Vector3(0f, 0f, 4f), Vector3.zero, scale: 2f, strength: 0.5f);
        var copy = Assert.Single(FxPacks.Shown("FxImpactFx:e")).transform;
        Assert.Equal(1f, copy.localScale.x, 3);
        FxPacks.Near(Vector3.forward, copy.forward);
        var light = Assert.Single(Lit());
        FxPacks.Near(new Vector3(0f, 0.5f, 4f), light.transform.position);
        Assert.Equal(1f, light.intensity, 3);
        Assert.Equal(shakes + 1, camera.Shakes);
        // 0.8 matches a linear falloff of 1 − 4/20 for a shake 4 m away with range 20. That holds
        // if the camera sits at the origin, as the falloff test's distances suggest.
        Assert.Equal(0.4f * 0.8f, camera.LastShake.Amplitude, 3);
    }

    [Fact]
    public void APoolPreparesCopiesAheadAndReusesOnlyAFreeCopyOfTheSameModelAndTint()
    {
        var chip = Model("FxPool", seconds: 5f);
        using var pool = new FxInstancePool("fx test pool");
        Assert.Equal(2, pool.Prepare(chip, 2).Count());
        Assert.Equal(2, Under("fx test pool", "FxPool:chip").Length);
        var red = new Color(1f, 0f, 0f);
        var tinted = pool.Take(chip, red);
        var block = new MaterialPropertyBlock();
        Assert.Single(Under("fx test pool", "FxPool:chip#")).GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block);
        Assert.Equal(red, block.GetColor(Shader.PropertyToID("_Color")));
        // Taken but not started, it is not handed out again.
        Assert.NotSame(tinted, pool.Take(chip, red));
        var plain = pool.Take(chip);
        plain.Start();
        Assert.NotSame(plain, pool.Take(chip));
        plain.Kill();
        Assert.Same(plain, pool.Take(chip));
        Assert.Empty(Impacts.Prepare(new ImpactLook(), 3));
        pool.Dispose();
        Assert.Throws<ObjectDisposedException>(() => pool.Take(chip));
        Assert.Empty(Under("fx test pool", ""));
    }

    [Fact]
    public void AShakeFallsOffWithDistanceAndIsScaledByTheShakeStrengthSetting()
    {
        var camera = Started.Game.Player.FPSCamera;
        // The falloff is linear between inner 2 and range 10. At 6 m it is (10 − 6)/(10 − 2) =
        // 0.5, so 0.6 becomes 0.3.
        var spec = new ShakeSpec(0.6f, 10f, seconds: 0.5f, frequency: 12f, inner: 2f);
        Assert.Equal(0.3f, CameraShake.Shake(new Vector3(6f, 0f, 0f), spec), 3);
        // LastShake holds seconds 0.5, amplitude 0.3, frequency 12 and the given direction, here
        // zero.
        Assert.Equal((0.5f, 0.3f, 12f, Vector3.zero), camera.LastShake);
        Plugin.ShakeStrength.Value = 0.5f;
        try
        {
            // ShakeHere takes no distance falloff: 0.6 × setting 0.5 = 0.3. The direction it
            // records is the offset normalised to Vector3.forward.
            Assert.Equal(0.3f, CameraShake.ShakeHere(spec, new Vector3(0f, 0f, 2f)), 3);
            Assert.Equal(Vector3.forward, camera.LastShake.Direction);
            // At 9 m the shake is in range. At exactly 10 m it is out, and the shake returns 0.
            Assert.True(CameraShake.InRange(new Vector3(9f, 0f, 0f), spec));
            Assert.False(CameraShake.InRange(new Vector3(10f, 0f, 0f), spec));
            Assert.Equal(0f, CameraShake.Shake(new Vector3(10f, 0f, 0f), spec));
        }
        finally { Plugin.ShakeStrength.Value = 1f; }
    }

    [Theory]
    [InlineData(float.NaN, 0.4f)]
    [InlineData(3f, 0.4f)]
    [InlineData(-1f, 0f)]
    public void TheShakeStrengthSettingIsHeldBetweenNoneAndFull(float setting, float shaken)
    {
        // NaN counts as full strength, 3 is held to 1 and −1 is held to 0.
        Plugin.ShakeStrength.Value = setting;
        try { Assert.Equal(shaken, CameraShake.Kick(Vector3.up, 0.4f), 3); }
        finally { Plugin.ShakeStrength.Value = 1f; }
    }

    [Fact]
    public void RunningShakesTogetherStayUnderTheCapAndRoomComesBackAsTheyFade()
    {
        var camera = Started.Game.Player.FPSCamera;
        // The running shakes share a cap of 1. The first kick takes 0.8, so the second gets only
        // the 0.2 left.
        Assert.Equal(0.8f, CameraShake.Kick(Vector3.left, 0.8f, seconds: 0.5f), 3);
        Assert.Equal(0.2f, CameraShake.Kick(Vector3.left, 0.5f, seconds: 0.5f), 3);
        int shakes = camera.Shakes;
        // With no room left, kicks return 0 and add no shake to the camera, and a zero direction
        // adds none either.
        Assert.Equal(0f, CameraShake.Kick(Vector3.left, 0.5f));
        Assert.Equal(0f, CameraShake.Kick(Vector3.zero, 0.5f));
        Assert.Equal(shakes, camera.Shakes);
        FxPacks.Frames(15);
        // 15 frames are 0.25 s, half of both 0.5 s shakes. They have faded to 0.4 + 0.1, which
        // leaves about 0.5 of room.
        Assert.Equal(0.5f, CameraShake.Kick(Vector3.left, 0.5f), 2);
    }

    [Fact]
    public void ACheckpointReloadEndsHeldEffectsImpactsLightsAndShakes()
    {
        var fx = FxPacks.Effect("FxCleared", new FxOptions { HoldSeconds = 5f, Light = Orange });
        Fx.Hold(fx, Fx.NewKey(), new Vector3(0f, 0f, 4f), Vector3.up, float.NaN, Color.white);
        Impacts.Play(new ImpactLook { Model = Model("FxClearedImpact", 5f) }, new Vector3(0f, 0f, 4f), Vector3.up);
        Assert.Equal(1f, CameraShake.Kick(Vector3.up, 1f, seconds: 5f));
        Assert.NotEmpty(Lit());
        Started.Game.ReloadCheckpoint();
        Assert.Empty(FxPacks.Shown("FxCleared:e"));
        Assert.False(Assert.Single(Under("ForgeVisual impacts", "FxClearedImpact:chip")).activeSelf);
        Assert.Empty(Lit());
        // Getting the full 1 back right after the reload shows the 5 s shake was ended, not left
        // to fade.
        Assert.Equal(1f, CameraShake.Kick(Vector3.up, 1f, seconds: 0.1f));
    }
}
