using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The point lights every mod shares: a fixed pool of lights, each a flash that fades out over
/// its life or a held light kept lit by being held again each frame, both flickering and blinking
/// as their spec says. The FlashLights setting turns flashes off and keeps held lights.
/// </summary>
public static class PointLights
{
    /// <summary>How many lights can be lit at once, for every mod together.</summary>
    public const int Max = 16;

    /// <summary>How long a held light stays lit after the last frame it was held.</summary>
    private const float HoldGrace = 0.25f;

    private static readonly bool[] Used = new bool[Max];
    private static readonly bool[] Held = new bool[Max];
    /// <summary>When each light goes out: a flash once faded, a held light once its grace is over.</summary>
    private static readonly float[] Ends = new float[Max];
    /// <summary>When each light comes on; later than now while a flash waits out its delay.</summary>
    private static readonly float[] Born = new float[Max];
    private static readonly float[] Strength = new float[Max];
    private static readonly Vector3[] Places = new Vector3[Max];
    private static readonly PointLightSpec[] Specs = new PointLightSpec[Max];
    /// <summary>Goes up each time a slot is taken, so a held light's old handle no longer matches.</summary>
    private static readonly int[] Generation = new int[Max];
    private static readonly Light[] Lamps = new Light[Max];
    private static readonly FxRandom Random = new(0x85EBCA6B);
    private static GameObject _root;

    /// <summary>
    /// A flash at a point, lit after the delay and fading from its peak to nothing over the spec's
    /// life. Full when every light is held; with FlashLights off, or with no life, nothing is lit.
    /// </summary>
    public static PointLightResult Flash(Vector3 position, in PointLightSpec spec, float now, float strength = 1f, float delay = 0f)
    {
        if (!Plugin.FlashLights.Value || !(spec.Life > 0f)) return PointLightResult.Placed;
        int slot = LightSlots.Pick(Used, Held, Ends, now);
        if (slot < 0) return PointLightResult.Full;
        // A NaN or negative delay lights it at once.
        Take(slot, false, position, in spec, strength, now + (delay > 0f ? delay : 0f));
        Ends[slot] = Born[slot] + spec.Life;
        Show(slot, now);
        return PointLightResult.Placed;
    }

    /// <summary>
    /// Keeps a light lit at a point for this frame, moving and restyling the one the handle names
    /// or taking a new one; handle 0 names none. Full, with the handle set to 0, when every light
    /// is held.
    /// </summary>
    public static PointLightResult Hold(ref int handle, Vector3 position, in PointLightSpec spec, float now, float strength = 1f)
    {
        int slot = handle & (Max - 1);
        if (handle <= 0 || !Used[slot] || !Held[slot] || Token(slot) != handle)
        {
            slot = LightSlots.Pick(Used, Held, Ends, now);
            if (slot < 0)
            {
                handle = 0;
                return PointLightResult.Full;
            }
            Take(slot, true, position, in spec, strength, now);
            handle = Token(slot);
        }
        else
        {
            Places[slot] = position;
            Specs[slot] = spec;
            Strength[slot] = strength;
        }
        Ends[slot] = now + HoldGrace;
        Show(slot, now);
        return PointLightResult.Placed;
    }

    /// <summary>Fades, flickers and blinks every lit light, and puts out those that are over.</summary>
    internal static void Tick(float now)
    {
        bool flashes = Plugin.FlashLights.Value;
        for (int i = 0; i < Max; i++)
        {
            if (!Used[i]) continue;
            // Turning the setting off puts out the flashes already lit.
            if (now >= Ends[i] || (!Held[i] && !flashes)) Off(i);
            else Show(i, now);
        }
    }

    /// <summary>Puts every light out.</summary>
    internal static void Clear()
    {
        for (int i = 0; i < Max; i++) Off(i);
    }

    /// <summary>A handle: the generation above the low four bits that hold the slot (Max is 16).</summary>
    private static int Token(int slot) => ((Generation[slot] & 0x07FFFFFF) << 4) | slot;

    private static void Take(int slot, bool held, Vector3 position, in PointLightSpec spec, float strength, float born)
    {
        // Never 0, so a token is never taken for "no handle".
        if ((++Generation[slot] & 0x07FFFFFF) == 0) Generation[slot]++;
        Used[slot] = true;
        Held[slot] = held;
        Born[slot] = born;
        Places[slot] = position;
        Specs[slot] = spec;
        Strength[slot] = strength;
    }

    private static void Show(int slot, float now)
    {
        var light = Lamp(slot);
        float age = now - Born[slot];
        var spec = Specs[slot];
        // A flash still waiting out its delay stays dark.
        if (age < 0f)
        {
            light.enabled = false;
            return;
        }
        // A flash fades in a straight line from its peak; a held light stays at its peak.
        float level = Held[slot] ? 1f : Math.Max(0f, 1f - age / spec.Life);
        // Flicker takes up to its share off the brightness, drawn afresh each frame.
        level *= 1f - Math.Clamp(spec.Flicker, 0f, 1f) * Random.Next();
        level *= LightSlots.Blink(age, spec.Blink);
        light.transform.position = Places[slot];
        light.color = spec.Color;
        light.range = spec.Range;
        light.intensity = spec.Intensity * Strength[slot] * level;
        light.enabled = light.intensity > 0f;
    }

    private static void Off(int slot)
    {
        Used[slot] = Held[slot] = false;
        var light = Lamps[slot];
        if (light != null && !light.WasCollected) light.enabled = false;
    }

    /// <summary>The slot's light, made on first use and again if the engine has destroyed it.</summary>
    private static Light Lamp(int slot)
    {
        var light = Lamps[slot];
        if (light != null && !light.WasCollected) return light;
        if (_root == null || _root.WasCollected)
        {
            _root = new GameObject("ForgeVisual point lights");
            // The lights outlive scene loads; Clear puts them out at a level's end.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            ForgeCore.Assets.Keep(_root);
        }
        var lamp = new GameObject("point light " + slot);
        lamp.transform.SetParent(_root.transform, false);
        light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.enabled = false;
        return Lamps[slot] = light;
    }
}
