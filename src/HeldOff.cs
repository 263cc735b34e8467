using UnityEngine;
using System.Collections.Generic;

namespace ForgeVisual;

// One "hold this renderer off" primitive for the whole package. Counted per
// renderer so an overlapping hold can neither switch the one already in force
// off nor put the renderer's own state back under it, and so a renderer the
// game destroys mid-hold costs nothing.
internal static class HeldOff
{
	/// <summary>
	/// Keyed by native pointer, so a second managed wrapper of the same renderer shares one count.
	/// </summary>
	private static readonly Dictionary<long, (Renderer Renderer, int Holders, bool Was)> Held = new();

	internal static void Hold(Renderer renderer)
	{
		long key = renderer.Pointer;
		// Only the first hold records the renderer's own state, so a nested hold never captures
		// the forced-off value as the one to restore.
		Held[key] = Held.TryGetValue(key, out var prior)
			? (renderer, prior.Holders + 1, prior.Was)
			: (renderer, 1, renderer.forceRenderingOff);
		renderer.forceRenderingOff = true;
	}

	// The renderers held go into the caller's list so it can release exactly those.
	internal static void HoldAll(Component root, List<Renderer> into, bool meshesOnly = false)
	{
		if (root == null || root.WasCollected) return;
		foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
			if (!meshesOnly || Models.IsMesh(renderer)) { Hold(renderer); into.Add(renderer); }
	}

	internal static void Release(Renderer renderer)
	{
		// A renderer the game destroyed mid-hold is skipped, and its entry stays until Forget
		// clears it.
		if (renderer.WasCollected) return;
		long key = renderer.Pointer;
		if (!Held.TryGetValue(key, out var entry)) return;
		if (entry.Holders > 1) Held[key] = (renderer, entry.Holders - 1, entry.Was);
		else
		{
			Held.Remove(key);
			// The state put back is the one recorded at the first hold, or whatever SetUnder last
			// set while held.
			if (renderer != null) renderer.forceRenderingOff = entry.Was;
		}
	}

	internal static void ReleaseAll(List<Renderer> held)
	{
		foreach (var renderer in held) Release(renderer);
		held.Clear();
	}

	internal static bool IsOff(Renderer renderer)
		=> Held.TryGetValue(renderer.Pointer, out var entry) ? entry.Was : renderer.forceRenderingOff;

	// While a renderer is held, the state it is switched to is the one put back
	// when the last hold is released; otherwise it applies at once.
	internal static void SetUnder(Renderer renderer, bool off)
	{
		long key = renderer.Pointer;
		if (Held.TryGetValue(key, out var entry))
			Held[key] = (entry.Renderer, entry.Holders, off);
		else
			renderer.forceRenderingOff = off;
	}

	// Puts every held renderer that still exists back to its own state and
	// drops all holds.
	internal static void Forget()
	{
		foreach (var entry in Held.Values)
			if (entry.Renderer != null && !entry.Renderer.WasCollected) entry.Renderer.forceRenderingOff = entry.Was;
		Held.Clear();
	}
}
