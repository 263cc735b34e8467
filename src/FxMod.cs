using System;
using HarmonyLib;
using UnityEngine;
using ForgeCore;
using Il2CppInterop.Runtime;

namespace ForgeVisual
{
    /// <summary>
    /// One playable effect: the game's own, one of this mod's prefabs, or only a light.
    /// </summary>
    public sealed class FxHandle
    {
        /// <summary>
        /// A shared empty handle; IsNothing tests for it by reference.
        /// </summary>
        internal static readonly FxHandle Nothing = new FxHandle("(nothing)", null, null);

        /// <summary>The effect's name.</summary>
        public string Name { get; }
        internal readonly int Seen;

        /// <summary>The game's own effect, if this is one.</summary>
        internal GameEffect Game { get; }
        /// <summary>This mod's prefab, if this is one.</summary>
        internal FxPrefab Prefab { get; }

        /// <summary>
        /// Pool, Flashes and FlashCursor are plain fields that callers fill and move on.
        /// </summary>
        internal FX_EffectSystem.FX_Pool Pool;

        /// <summary>Muzzle flashes of this effect, used in turn from the cursor.</summary>
        internal EX_SpriteMuzzleFlash[] Flashes;
        internal int FlashCursor;

        /// <summary>A light played on its own, without an effect.</summary>
        internal PointLightSpec? Glow { get; }
        internal float GlowDelay { get; }

        /// <summary>Whether the prefab is held for a time.</summary>
        public bool Sustained => Prefab != null && Prefab.Options.HoldSeconds > 0f;

        /// <summary>Whether the effect is drawn along a line.</summary>
        public bool Line => Game?.Line ?? Prefab?.Options.Line ?? false;

        /// <summary>Whether this is the empty handle, which plays nothing.</summary>
        public bool IsNothing => (object)this == (object)Nothing;

        internal FxHandle(string name, GameEffect game, FxPrefab prefab)
        {
            Name = name;
            Game = game;
            Prefab = prefab;
            // The name is recorded even for the empty handle and for light-only handles, because
            // both pass through this constructor.
            Seen = RecordingNames.Of(name);
        }

        /// <summary>
        /// A light-only handle has neither a game effect nor a prefab, so Sustained and Line are
        /// false for it.
        /// </summary>
        internal FxHandle(string name, PointLightSpec glow, float glowDelay) : this(name, null, null)
        {
            Glow = glow;
            GlowDelay = glowDelay;
        }
    }

    /// <summary>The settings an effect prefab plays with.</summary>
    public sealed class FxOptions
    {
        /// <summary>An axis, rather than a point.</summary>
        public bool Line { get; set; }

        /// <summary>How long a sustained effect stays.</summary>
        public float HoldSeconds { get; set; }

        public float Seconds { get; set; }

        public bool AxisUp { get; set; }

        /// <summary>The size a prefab plays at; NaN, the default, keeps the prefab's own.</summary>
        public float DefaultSize { get; set; } = float.NaN;

        /// <summary>The scale every effect starts at.</summary>
        public float BaseScale { get; set; } = 1f;

        public float Linger { get; set; } = 8f;

        /// <summary>How many copies of the effect are kept.</summary>
        public int Copies { get; set; } = 16;

        public Vector3 Centre { get; set; }

        public float Spacing { get; set; }

        /// <summary>The name of a laser's head part.</summary>
        public string LaserHead { get; set; }

        /// <summary>The names of a laser's body parts.</summary>
        public string[] LaserBodies { get; set; }

        public float LaserTile { get; set; }

        public float EndFade { get; set; }

        /// <summary>A light played with the effect.</summary>
        public PointLightSpec? Light { get; set; }

        public float LightDelay { get; set; }

        public Bounds? Body { get; set; }

        public bool? AlwaysDraw { get; set; }

        public float CullDistance { get; set; }
    }

    /// <summary>Settings for culling effects by distance.</summary>
    public static class FxCulling
    {
        public const float LargeReach = 10f;

        internal const int PerFrame = 24;

        internal const int PrefabVisits = 32;

        public static bool Enabled { get; set; } = true;

        public static float Distance { get; set; } = 70f;
    }

    /// <summary>
    /// A small pool of slots for this mod's own effect lights, so no more than a fixed number are
    /// up at once.
    /// </summary>
    public static class FxLights
    {
        /// <summary>How many of this mod's own lights can be up at once.</summary>
        public const int Max = 8;

        /// <summary>How long a held light keeps its slot after the last frame it was held.</summary>
        private const float HoldGrace = 0.25f;

        /// <summary>
        /// Each slot holds the time it is free from; a slot whose time is at or before now can be
        /// taken.
        /// </summary>
        private static readonly float[] Until = new float[Max];
        /// <summary>
        /// A slot's generation goes up each time the slot is taken, so an old token for a reused
        /// slot no longer matches.
        /// </summary>
        private static readonly int[] Generation = new int[Max];

        private static int Take(float now, float until)
        {
            for (int i = 0; i < Max; i++)
            {
                if (Until[i] > now) continue;
                Until[i] = until;
                return Token(i, ++Generation[i]);
            }
            return -1;
        }

        /// <summary>
        /// The low three bits hold the index (Max is 8) and the rest hold the generation, masked so
        /// the shift cannot reach the sign bit and every token stays at or above zero.
        /// </summary>
        private static int Token(int index, int generation) => ((generation & 0x07FFFFFF) << 3) | index;

        /// <summary>
        /// The light tinted by a colour normalised to its brightness, with its range scaled by the reach.
        /// </summary>
        internal static PointLightSpec Coloured(in PointLightSpec spec, Color colour, float reach)
        {
            // The luma is floored at 0.05, so a black or near-black colour does not divide by
            // zero; pure red, for example, has a luma of 0.299 and becomes about 3.34 in red.
            float luma = Mathf.Max(colour.r * 0.299f + colour.g * 0.587f + colour.b * 0.114f, 0.05f);
            var normalised = new Color(colour.r / luma, colour.g / luma, colour.b / luma, 1f);
            return new PointLightSpec(spec.Color * normalised, spec.Range * reach, spec.Intensity, spec.Life, spec.Flicker, spec.Blink);
        }

        /// <summary>
        /// A single flash after the delay, if a slot is free for its whole life.
        /// </summary>
        internal static void Flash(in PointLightSpec spec, float delay, Vector3 position, Color colour, float reach, float now)
        {
            // The slot is kept for the delay plus the light's life, so a delayed flash holds its
            // slot until it ends.
            if (Take(now, now + delay + spec.Life) < 0) return;
            var coloured = Coloured(spec, colour, reach);
            PointLights.Flash(position, in coloured, now, 1f, delay);
        }

        /// <summary>
        /// Keeps a light up for another frame, renewing its slot or taking a new one; nothing is
        /// shown when no slot is free.
        /// </summary>
        internal static void Hold(in PointLightSpec spec, ref int place, ref int handle, Vector3 position, Color colour, float reach, float now)
        {
            // The mask works only because Max is a power of two; a place of -1 also gives a valid
            // index, and the place >= 0 check rejects it.
            int index = place & (Max - 1);
            // The slot is renewed only when its token still matches; otherwise the slot has lapsed
            // or been taken again, and a new one is taken.
            if (place >= 0 && Until[index] > now && Token(index, Generation[index]) == place)
                Until[index] = now + HoldGrace;
            else if ((place = Take(now, now + HoldGrace)) < 0)
                return;
            var coloured = Coloured(spec, colour, reach);
            PointLights.Hold(ref handle, position, in coloured, now, 1f);
        }

        /// <summary>Frees every slot.</summary>
        internal static void Clear() => Array.Clear(Until, 0, Max);
    }
}
