using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The arithmetic of a composite effect, kept apart from anything that needs a game running.
/// </summary>
internal static class FxLayers
{
    /// <summary>The duration plus start delay of the longest layer: what one play of the prefab stretches to.</summary>
    internal static float Longest(ParticleSystem[] layers)
    {
        var longest = 0f;
        foreach (var layer in layers)
        {
            var main = layer.main;
            // constantMax counts the top of a random delay: a 2 s duration with a 0.5–1.5 s delay
            // gives 3.5. With no layers the answer is 0.
            longest = Math.Max(longest, main.duration + main.startDelay.constantMax);
        }
        return longest;
    }
}
