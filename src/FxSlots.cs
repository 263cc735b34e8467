/*
 * Loads a mod's effect-slot table from a JSON file next to an asset bundle, and answers lookups by
 * slot name. Load resolves both paths, registers the bundle through Bundles, then passes the
 * parsed root to Read. Read validates each slot, registers its prefab or point light with Fx, and
 * returns the name-to-handle map plus the set of deliberate gaps. After that a table changes only
 * in the record of missing names that Find has already reported. A missing file or refused content
 * gives the shared Empty table instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>
    /// A mod's effect slots: each slot name leads to a registered effect, a point light, or a deliberate gap.
    /// </summary>
    public sealed class FxSlots
    {
        /// <summary>
        /// Static fallback with an empty mod id, so Find logs under Plugin.Id; its report record is
        /// shared by every caller that gets Empty.
        /// </summary>
        public static readonly FxSlots Empty = new(new(), new(), "");

        private readonly Dictionary<string, FxHandle> _slots;

        /// <summary>Slots that deliberately draw nothing.</summary>
        private readonly HashSet<string> _none;
        private readonly string _modId;
        /// <summary>
        /// Names Find has already logged, so each missing name is reported at most once per table
        /// instance.
        /// </summary>
        private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

        private FxSlots(Dictionary<string, FxHandle> slots, HashSet<string> none, string modId)
        {
            _slots = slots;
            _none = none;
            _modId = modId;
        }

        /// <summary>
        /// Looks up the effect of a named slot; reports once when the slot is not in the table.
        /// </summary>
        /// <param name="slot">Slot name.</param>
        /// <returns>The handle, `FxHandle.Nothing` for a deliberate gap, or `null`.</returns>
        public FxHandle? Find(string? slot)
        {
            if (slot == null) return null;
            if (_slots.TryGetValue(slot, out var handle)) return handle;
            // A gap returns the Nothing handle instead of null, which lets callers tell a
            // deliberate blank from a missing entry.
            if (_none.Contains(slot)) return FxHandle.Nothing;
            // Add returns false for a name already recorded, which keeps repeats silent.
            if (_reported.Add(slot)) Log.For(_modId.Length == 0 ? Plugin.Id : _modId).Error("visual-slot-missing",
                $"effect slot {slot} is not in the loaded slot table: the moment draws nothing.");
            return null;
        }

        /// <summary>
        /// True when the loaded table marks the slot as deliberately drawing nothing.
        /// </summary>
        public bool IsNone(string? slot) => slot != null && _none.Contains(slot);

        /// <summary>The model of one slot's effect, or null where it has none.</summary>
        public ModelHandle? Model(string? slot)
            => slot != null && _slots.TryGetValue(slot, out var handle) ? handle.Prefab?.Model : null;

        /// <summary>
        /// Slot names of the loaded effect slots.
        /// </summary>
        public IReadOnlyCollection<string> Names => _slots.Keys;

        /// <summary>One library's slots — its own bundle registration, and every slot's own effect options beneath it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FxSlots Load(string modId, string pack, string bundlePath, string slotsPath)
        {
            var log = Log.For(modId);
            // GetCallingAssembly identifies the assembly that called Load, which is why the method
            // is NoInlining; if it were inlined into a caller, a different assembly could be
            // reported. Relative paths resolve against that assembly's folder, and a null folder
            // leaves them relative.
            var baseDir = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? "";
            string bundle = Path.IsPathRooted(bundlePath) ? bundlePath : Path.Combine(baseDir, bundlePath);
            string file = Path.IsPathRooted(slotsPath) ? slotsPath : Path.Combine(baseDir, slotsPath);
            // Both files must exist before anything is registered.
            if (!File.Exists(bundle) || !File.Exists(file))
            {
                log.ErrorOnce("visual-slots-not-installed",
                    $"effect slots of {modId} are not installed ({bundle}, {file}): its library effects draw nothing (effect media stays out of Git and has to be put there).");
                return Empty;
            }
            try
            {
                // The JSON is parsed before the bundle is registered, so malformed text is refused
                // without registering the bundle.
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var reference = Bundles.Register(modId, pack, bundle);
                if (reference == null) return Empty;
                // A throw from Read leaves the bundle registration, and any effects registered for
                // earlier slots, as they are.
                var (slots, none) = Read(reference, document.RootElement, log);
                return new FxSlots(slots, none, modId);
            }
            catch (Exception exc) when (exc is JsonException or StrictJsonException or IOException or InvalidOperationException)
            {
                // Only these four exception types become Empty; InvalidOperationException covers
                // JsonElement accessors meeting the wrong value kind, for example a LaserHead that
                // is not a string. Any other exception reaches the caller.
                log.ErrorOnce("visual-slots-refused", $"ForgeVisual effect slots {file} were refused: {exc.Message}");
                return Empty;
            }
        }

        /// <summary>
        /// Reads one slots file: for every slot, its prefab (<c>Item</c>) registered from the bundle together with its
        /// effect options, a stand-alone point light, or a deliberate gap (<c>None</c>).
        /// </summary>
        internal static (Dictionary<string, FxHandle>, HashSet<string>) Read(BundleHandle bundle, JsonElement root, ModLog log)
        {
            // Slots is the only key allowed at the root and must be an object; failures carry a
            // dotted path such as Slots.Spark.Size.
            StrictJson.OnlyKnown(root, "", "Slots");
            var slots = StrictJson.Object(root, "", "Slots");
            // Maps a slot's raw JSON text to the handle made from it, so identical slot bodies
            // share one registration.
            var registered = new Dictionary<string, FxHandle>(StringComparer.Ordinal);
            var result = new Dictionary<string, FxHandle>(StringComparer.Ordinal);
            var none = new HashSet<string>(StringComparer.Ordinal);
            // Prefab names already used as a registration name.
            var built = new HashSet<string>(StringComparer.Ordinal);
            foreach (var slot in slots.EnumerateObject())
            {
                string path = $"Slots.{slot.Name}.";
                StrictJson.OnlyKnown(slot.Value, path, "Item", "Size", "Line", "Hold", "Scale", "Seconds",
                    "AxisUp", "Spacing", "Copies", "LaserHead", "LaserBodies", "LaserTile", "EndFade",
                    "Linger", "Light", "Centre", "Body", "AlwaysDraw", "CullDistance", "None");
                // None wins over every other key: the gap is recorded and the slot's other values
                // go unvalidated.
                if (StrictJson.Bool(slot.Value, path, "None", false))
                {
                    none.Add(slot.Name);
                    continue;
                }
                // A slot may be a particle system, a point light, or both.
                if (!slot.Value.TryGetProperty("Item", out _) && slot.Value.TryGetProperty("Light", out var standLight))
                {
                    // A light without an Item counts as played once, so its Life must be above
                    // zero. Light-only slots are registered for each slot and skip the raw-text
                    // sharing below.
                    var (spec, delay) = Light(standLight, path + "Light.", held: false);
                    var lightOnly = new FxHandle(VisualNames.Join(bundle.Pack, slot.Name), spec, delay);
                    result[slot.Name] = lightOnly;
                    Fx.RegisterLight(lightOnly, bundle.ModId);
                    continue;
                }
                // Reached when there is no Item and no Light, or when Item is not a string.
                if (!slot.Value.TryGetProperty("Item", out var item) || item.ValueKind != JsonValueKind.String)
                {
                    throw new StrictJsonException(path + "Item", "is required and must be a prefab name.");
                }
                string prefab = item.GetString()!;
                // An absent Size stays NaN and an absent AlwaysDraw stays null to mark them unset.
                // Other omitted numbers take the value passed after the name, such as 16 for
                // Copies, 1 for Scale and 8 for Linger.
                var options = new FxOptions
                {
                    DefaultSize = slot.Value.TryGetProperty("Size", out _) ? (float)StrictJson.Number(slot.Value, path, "Size", min: 0.01, max: 1000) : float.NaN,
                    Line = StrictJson.Bool(slot.Value, path, "Line", false),
                    HoldSeconds = (float)StrictJson.Number(slot.Value, path, "Hold", 0, max: 3600),
                    BaseScale = (float)StrictJson.Number(slot.Value, path, "Scale", 1, min: 0.0001, max: 100),
                    Seconds = (float)StrictJson.Number(slot.Value, path, "Seconds", 0, max: 3600),
                    AxisUp = StrictJson.Bool(slot.Value, path, "AxisUp", false),
                    Spacing = (float)StrictJson.Number(slot.Value, path, "Spacing", 0, max: 100),
                    Copies = (int)StrictJson.Number(slot.Value, path, "Copies", 16, min: 1, max: 256),
                    LaserHead = slot.Value.TryGetProperty("LaserHead", out var head) ? head.GetString() : null,
                    LaserBodies = slot.Value.TryGetProperty("LaserBodies", out var bodies) ? Strings(bodies) : null,
                    LaserTile = (float)StrictJson.Number(slot.Value, path, "LaserTile", 0, max: 100),
                    EndFade = (float)StrictJson.Number(slot.Value, path, "EndFade", 0, max: 100),
                    Linger = (float)StrictJson.Number(slot.Value, path, "Linger", 8, max: 100),
                    AlwaysDraw = slot.Value.TryGetProperty("AlwaysDraw", out _) ? StrictJson.Bool(slot.Value, path, "AlwaysDraw", false) : null,
                    CullDistance = (float)StrictJson.Number(slot.Value, path, "CullDistance", 0, max: 5000),
                };
                if (slot.Value.TryGetProperty("Light", out var light))
                {
                    // A held effect (Hold above 0) may leave the light's Life at 0.
                    var (spec, delay) = Light(light, path + "Light.", options.HoldSeconds > 0);
                    options.Light = spec;
                    options.LightDelay = delay;
                }
                if (slot.Value.TryGetProperty("Centre", out var centre)) options.Centre = Centre(centre, path + "Centre");
                if (slot.Value.TryGetProperty("Body", out var box)) options.Body = Body(box, path + "Body");
                // One registration per distinct slot text.
                string key = slot.Value.GetRawText();
                if (!registered.TryGetValue(key, out var handle))
                {
                    // The first use of a prefab registers under its own name, and later distinct
                    // option sets add the current registration count. Example: A {"Item":"Spark"}
                    // then B {"Item":"Spark","Scale":2} register as Spark and Spark.1.
                    handle = Fx.Register(bundle, prefab, built.Add(prefab) ? prefab : prefab + "." + registered.Count, options);
                    // A null handle is cached as well, so identical later text is not retried.
                    registered[key] = handle;
                }
                // A failed slot stays out of result, so Find reports it as missing when it is
                // looked up.
                if (handle == null) log.ErrorOnce("visual-slot-effect-unregistered",
                    $"ForgeVisual slot {slot.Name} has no effect: prefab {prefab} could not be registered.");
                else result[slot.Name] = handle;
            }
            return (result, none);
        }

        private static string[] Strings(JsonElement array)
        {
            // GetArrayLength throws InvalidOperationException on a non-array and GetString does
            // the same on a non-string entry; Load catches both.
            var result = new string[array.GetArrayLength()];
            int i = 0;
            foreach (var entry in array.EnumerateArray()) result[i++] = entry.GetString()!;
            return result;
        }

        private static (PointLightSpec, float) Light(JsonElement light, string prefix, bool held)
        {
            StrictJson.OnlyKnown(light, prefix, "Colour", "Range", "Peak", "Life", "Delay", "Flicker");
            // Exactly three numbers in red, green, blue order, each from 0 to 8.
            if (!light.TryGetProperty("Colour", out var colour) || colour.ValueKind != JsonValueKind.Array || colour.GetArrayLength() != 3)
                throw new StrictJsonException(prefix + "Colour", "is required and must be [r, g, b].");
            var c = new float[3];
            int i = 0;
            foreach (var channel in colour.EnumerateArray())
            {
                if (channel.ValueKind != JsonValueKind.Number || channel.GetDouble() < 0 || channel.GetDouble() > 8)
                    throw new StrictJsonException(prefix + "Colour", "channels are numbers from 0 to 8.");
                c[i++] = (float)channel.GetDouble();
            }
            float life = (float)StrictJson.Number(light, prefix, "Life", 0, max: 10);
            if (!held && life <= 0) throw new StrictJsonException(prefix + "Life", "is required above 0 for the light of a slot played once.");
            // Range and Peak are passed no default. Flicker defaults to 0.1 within 0 to 1. Delay,
            // 0 by default and at most 10, is returned beside the spec rather than inside it.
            return (new PointLightSpec(new Color(c[0], c[1], c[2]),
                (float)StrictJson.Number(light, prefix, "Range", min: 0.1, max: 50),
                (float)StrictJson.Number(light, prefix, "Peak", min: 0.01, max: 100),
                life,
                (float)StrictJson.Number(light, prefix, "Flicker", 0.1, 0, 1)),
                (float)StrictJson.Number(light, prefix, "Delay", 0, max: 10));
        }

        /// <summary>A box given as its minimum and maximum corners.</summary>
        private static Bounds Body(JsonElement box, string path)
        {
            if (box.ValueKind != JsonValueKind.Array || box.GetArrayLength() != 6) throw new StrictJsonException(path, "must be [min x, y, z, max x, y, z].");
            var v = new float[6];
            int i = 0;
            foreach (var p in box.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Number || Math.Abs(p.GetDouble()) > 1000) throw new StrictJsonException(path, "holds numbers from -1000 to 1000.");
                v[i++] = (float)p.GetDouble();
            }
            // Equal minimum and maximum are allowed and give zero size on that axis.
            if (v[0] > v[3] || v[1] > v[4] || v[2] > v[5]) throw new StrictJsonException(path, "has a minimum above its maximum.");
            var min = new Vector3(v[0], v[1], v[2]);
            var max = new Vector3(v[3], v[4], v[5]);
            // Bounds takes centre and size: [-1, 0, -1, 1, 2, 1] becomes centre (0, 1, 0) and size
            // (2, 2, 2).
            return new Bounds((min + max) * 0.5f, max - min);
        }

        private static Vector3 Centre(JsonElement point, string path)
        {
            // Three numbers, each within ±1000, with no further check.
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3) throw new StrictJsonException(path, "must be [x, y, z].");
            var v = new float[3];
            int i = 0;
            foreach (var p in point.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Number || Math.Abs(p.GetDouble()) > 1000)
                    throw new StrictJsonException(path, "holds numbers from -1000 to 1000.");
                v[i++] = (float)p.GetDouble();
            }
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}
