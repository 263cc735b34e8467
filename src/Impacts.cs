using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

// What plays where a shot lands: an effect, a pooled copy of a model turned to
// face out of the surface, a light flash, a decal and a camera shake, each
// optional.
public sealed class ImpactLook
{
	public FxHandle Fx { get; set; }
	public float FxSize { get; set; } = float.NaN;
	public ModelHandle Model { get; set; }
	public float ModelScale { get; set; } = 1f;
	public PointLightSpec? Light { get; set; }
	public float LightLift { get; set; }
	public SpriteSheet Decal { get; set; }
	public float DecalSize { get; set; } = 0.3f;
	public Color DecalColour { get; set; } = Color.white;
	public float DecalLife { get; set; } = 20f;
	public float DecalFade { get; set; } = 4f;
	public ShakeSpec? Shake { get; set; }
}

public static class Impacts
{
	private static FxInstancePool _pool;
	private static FxInstancePool Pool => _pool ??= new FxInstancePool("ForgeVisual impacts");

	public static void Play(ImpactLook look, Vector3 point, Vector3 normal, float scale = 1, float strength = 1)
	{
		if (look == null) return;
		// A zero or near-zero normal falls back to up for the light and decal, and to no direction
		// for the effect and model.
		bool hasNormal = normal.sqrMagnitude > 1e-8f;
		Vector3 outward = hasNormal ? normal.normalized : Vector3.up;
		// FxSize defaults to NaN, so an unset size stays NaN at any scale; scale multiplies
		// effect, model and decal sizes but not the light.
		if (look.Fx != null) Fx.Play(look.Fx, point, hasNormal ? outward : Vector3.zero, look.FxSize * scale, Color.white);
		if (look.Model != null)
		{
			var copy = Pool.Take(look.Model);
			copy.Place(point, hasNormal ? Quaternion.LookRotation(outward) : Quaternion.identity, look.ModelScale * scale);
			copy.Start();
		}
		// strength only reaches the light flash.
		if (look.Light is PointLightSpec light) PointLights.Flash(point + outward * look.LightLift, light, Time.time, strength);
		if (look.Decal != null)
			Decals.Shared?.Place(look.Decal, point, outward, look.DecalSize * scale, look.DecalColour, look.DecalLife, look.DecalFade);
		if (look.Shake is ShakeSpec shake) CameraShake.Shake(point, shake);
	}

	// Readies copies of the model ahead of use, as steps for the caller to run.
	public static IEnumerable<object> Prepare(ImpactLook look, int copies)
		=> look?.Model == null ? System.Array.Empty<object>() : Pool.Prepare(look.Model, copies);
}
