using System;
using System.Numerics;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>How far a part is allowed to enlarge the silhouette the body already has.</summary>
    internal static class Overdraw
    {
        /// <summary>Enlargement a character may keep before parts are shed; budgeting is about ordinary distances, so extreme zoom-out is deliberately outside it.</summary>
        internal const float ScreenBudget = 5f;
        /// <summary>Most of the sheddable enlargement that may be removed; above this the body stops reading.</summary>
        internal const float MaxShed = 0.85f;
        private const float MinDistance = 0.3f;
        private const float Aspect = 16f / 9f;
        private const float FadeBand = 0.15f;

        /// <summary>The share of the screen a part of this size covers at this distance, at most all of it.</summary>
        internal static float Coverage(float size, float distance, float tanHalfFov)
        {
            float height = 2f * Math.Max(distance, MinDistance) * Math.Max(tanHalfFov, 0.01f);
            // Part area over screen area at that distance: the view height is twice distance times
            // tan(half fov), width that times 16:9.
            float coverage = size * size / (height * height * Aspect);
            return coverage > 1f ? 1f : coverage;
        }

        internal static float Shed(float total, float sheddable, float budget)
        {
            if (total <= budget || sheddable <= 0f)
                return 0f;
            // Example: total 7, budget 5, sheddable 4 sheds half; never more than MaxShed.
            return Math.Min(MaxShed, (total - budget) / sheddable);
        }

        internal static float Fade(float cut, float shed)
        {
            if (shed <= 0f)
                return 1f;
            // A part goes from hidden to full over FadeBand above the shed share, e.g. shed 0.5,
            // cut 0.575 gives 0.5.
            float fade = (cut - shed) / FadeBand;
            return fade <= 0f ? 0f : fade >= 1f ? 1f : fade;
        }
    }

    /// <summary>The random source FX jitter draws from.</summary>
    internal sealed class FxRandom
    {
        private uint _state;

        /// <summary>
        /// Xorshift state must never be zero or it stays zero forever.
        /// </summary>
        internal FxRandom(uint seed) => _state = seed == 0u ? 2654435769u : seed;

        internal float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // Top 24 bits scaled by 2^-24 give a float in [0, 1) without rounding to 1.
            return (_state >> 8) * (1f / (1 << 24));
        }

        internal float Range(float low, float high) => low + (high - low) * Next();
    }

    /// <summary>A per-second rate carried across frames as a fraction, so slow rates emit their true count.</summary>
    internal struct RateDebt
    {
        private float _debt;

        internal int Take(float perSecond, float seconds)
        {
            if (perSecond <= 0f || seconds <= 0f)
                return 0;
            _debt += perSecond * seconds;
            int count = (int)_debt;
            // The fraction carries over: 0.5 per second at 0.6 s frames emits 0,1,0,1…
            _debt -= count;
            return count;
        }

        internal void Reset() => _debt = 0f;
    }

    /// <summary>Whether a decoration's sphere lies wholly outside a view cone whose far plane is the draw distance.</summary>
    internal static class CullMath
    {
        /// <summary>Shrink below the configured distance while hidden, so a sphere resting on the limit cannot oscillate.</summary>
        internal const float ReturnShare = 0.9f;
        /// <summary>Outer margin on the cone so hysteresis is not fought at the frustum's own edge.</summary>
        internal const float ViewPadding = 1.2f;

        /// <summary>Tangent of the cone's half-angle over the view's diagonal, padded, given the vertical half-fov tangent.</summary>
        internal static float TanCone(float tanHalfFov, float aspect)
        {
            float horizontal = tanHalfFov * Math.Max(aspect, 0.1f);
            return (float)Math.Sqrt(tanHalfFov * tanHalfFov + horizontal * horizontal) * ViewPadding;
        }

        internal static bool Hidden(bool wasHidden, float dx, float dy, float dz, float radius, float limit,
                                    float fx, float fy, float fz, float tanCone)
        {
            float depth2 = dx * dx + dy * dy + dz * dz;
            // A camera inside the sphere always shows it.
            if (depth2 <= radius * radius)
                return false;
            if (limit > 0f)
            {
                // Once hidden, the sphere must come within 90% of the limit to show again, giving
                // hysteresis.
                float far = (wasHidden ? limit * ReturnShare : limit) + radius;
                if (depth2 > far * far)
                    return true;
            }
            float depth = dx * fx + dy * fy + dz * fz;
            if (depth < -radius)
                return true;
            float lateral2 = depth2 - depth * depth;
            float lateral = lateral2 > 0f ? (float)Math.Sqrt(lateral2) : 0f;
            // Widens the cone test by the sphere's radius measured across the cone's slanted edge.
            float slack = radius * (float)Math.Sqrt(1 + tanCone * tanCone);
            return lateral - slack > Math.Max(depth, 0f) * tanCone;
        }

    }
}
