using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A particle effect to play.
///
/// A contract finds one by name and keeps it:
///
/// <code class="language-csharp">
/// public static void OnLoad(BundleHandle bundle, ModLog log)
/// {
///     _blood  = Fx.Find("Game:FX_BloodHitSpore");                 // an effect the game already has
///     _charge = Fx.Register(bundle, "charge", new FxOptions());    // or one of the pack's own
/// }
///
/// Fx.Play(_blood, hit.point, hit.normal);
/// Fx.Line(_beam, muzzle, target);
/// </code>
///
/// <para>
/// A sustained effect is drawn each frame under a key from <c>Fx.NewKey</c> with <c>Fx.Hold</c> or
/// <c>Fx.Line(handle, key, ...)</c>, and let go with <c>Fx.Release</c>. A field holds copies of an
/// effect over an area. <c>Fx.Attach</c> parents one of the game's muzzle flashes under a transform,
/// to be played at will.
/// </para>
/// </summary>
public static class Fx
{
    /// <summary>The registered effect with this name in your pack (or a Game: name from the game's catalog);
    /// an unknown name logs once and returns null.</summary>
    public static FxHandle Find(string name)
    {
        if (name is not null && name.StartsWith("Game:", StringComparison.Ordinal))
        {
            if (GameHandles.TryGetValue(name, out FxHandle? handle))
                return handle;
            // Game handles are made on first lookup and cached, so every Find of the same name
            // returns the same handle.
            if (GameCatalog.TryGet(name, out GameEffect? g))
                return GameHandles[name] = new FxHandle(name, g, null);
            Plugin.Logger.ErrorOnce("visual-game-effect-unknown",
                $"ForgeVisual: the game's effect catalog has no {name}.");
            return null!;
        }
        if (Registered.TryGet(name, out FxHandle? registered))
            return registered!;
        // The error is logged only the first time this name is missing.
        if (Missing.First("effect", name))
            Plugin.Logger.ErrorOnce("visual-effect-unknown",
                $"ForgeVisual has no effect {name}: {Missing.Why(name, Bundles.Known, "effect")}.");
        return null!;
    }

    /// <summary>The game's effects — the names Fx.Find takes with a Game: prefix.</summary>
    public static IEnumerable<string> GameNames
    {
        get { foreach (GameEffect g in GameCatalog.All) yield return g.Name; }
    }

    /// <summary>Registers the bundle's prefab <c>item</c> as an effect under its own name, played by Play/Line.</summary>
    public static FxHandle Register(BundleHandle bundle, string item, FxOptions options) => Register(bundle, item, item, options);

    /// <summary>
    /// As Register, under this alias in the pack; null options are the defaults.
    /// </summary>
    public static FxHandle Register(BundleHandle bundle, string item, string alias, FxOptions options)
    {
        if (bundle is null) throw new ArgumentNullException(nameof(bundle));
        if (options is null)
            options = new FxOptions();
        ModLog log = ForgeCore.Log.For(bundle.ModId);
        string name = VisualNames.Join(bundle.Pack, alias);
        if (!bundle.TryModel(item, out ModelHandle? model))
        {
            log.ErrorOnce("visual-effect-prefab-missing",
                $"ForgeVisual effect {name} not registered: the bundle has no prefab {item}.");
            return null!;
        }
        if (model!.Prefab.GetComponent<ParticleSystem>() == null)
        {
            log.ErrorOnce("visual-effect-no-particle-root",
                $"ForgeVisual effect {name} not registered: its prefab has no particle system at its root.");
            return null!;
        }
        var prefab = new FxPrefab(name, model, options);
        var handle = new FxHandle(name, null, prefab);
        // A name clash leaves the prefab off the Prefabs list, so it is never ticked, culled or
        // cleared.
        string clash = Registered.Add(name, handle);
        if (clash is not null)
        {
            log.ErrorOnce("visual-effect-not-registered",
                $"ForgeVisual effect {name} not registered: {clash}.");
            return null!;
        }
        // Prefabs are added only after registration succeeds; Tick, CullStep and Clear go through
        // this list.
        Prefabs.Add(prefab);
        return handle;
    }

    /// <summary>
    /// Registers a light's handle under its own name; a clash is logged to the mod that made it.
    /// </summary>
    internal static void RegisterLight(FxHandle handle, string modId)
    {
        string clash = Registered.Add(handle.Name, handle);
        if (clash is not null)
            ForgeCore.Log.For(modId).ErrorOnce("visual-effect-not-registered",
                $"ForgeVisual effect {handle.Name} not registered: {clash}.");
    }

    /// <summary>
    /// Plays one of your effects at this point, aimed along this direction: the prefab's forward is
    /// turned along it, or its up for a prefab registered with AxisUp.
    /// </summary>
    public static FxResult Play(FxHandle fx, Vector3 position, Vector3 direction)
        => Play(fx, position, direction, float.NaN, Color.white);

    /// <summary>
    /// As Play, with its size this play — Size against DefaultSize (both metres) is the scale it is
    /// played at — and its colour. A prefab with no DefaultSize plays at its own authored size. An
    /// effect that is a glow flashes its light instead.
    /// </summary>
    public static FxResult Play(FxHandle fx, Vector3 position, Vector3 direction, float size, Color colour)
    {
        if (fx is null) throw new ArgumentNullException(nameof(fx));
        // A nothing handle counts as played without drawing or recording anything.
        if (fx.IsNothing) return FxResult.Played;
        if (fx.Line)
            return Refuse(fx, "is drawn from a point to an end; use Fx.Line");
        // The play is recorded before it is drawn, so it is in the recording even when the draw
        // later fails or the effect is not loaded.
        if (Recording.Watched)
        {
            var shown = new ForgeCore.ShownEffect(ForgeCore.ShownKind.Play, fx.Seen, 0,
                position, direction, size, colour, true, 0, 0, null);
            Recording.Effect(ref shown);
        }
        // A glow handle only flashes a light; rotation and scale are never computed for it.
        if (fx.Glow is { } glow)
        {
            FxLights.Flash(in glow, fx.GlowDelay, position, colour, 1f, Scene.Now);
            return FxResult.Played;
        }
        Quaternion rotation = Aim(fx.Prefab, direction);
        // A game effect that is not loaded in this level is logged once and not drawn.
        if (fx.Game is not null) return PlayGame(fx, position, rotation);
        return Instances.Play(fx.Prefab, position, rotation, Vector3.one * Scale(fx.Prefab, size), colour, false, 0);
    }

    /// <summary>A line effect from one point to another.</summary>
    public static FxResult Line(FxHandle fx, Vector3 from, Vector3 to) => Line(fx, from, to, true);

    /// <summary>
    /// As Line, with whether the line's head is drawn.
    /// </summary>
    public static FxResult Line(FxHandle fx, Vector3 from, Vector3 to, bool head)
        => Line(fx, from, to, head, Color.white);

    /// <summary>
    /// As Line, and tinted by this colour; white is what the prefab was authored in.
    /// </summary>
    public static FxResult Line(FxHandle fx, Vector3 from, Vector3 to, bool head, Color colour)
    {
        // A sustained handle is sent away here because this form always passes key 0.
        if (fx is not null && fx.Sustained)
            return Refuse(fx, "is a held line; draw it with Fx.Line(handle, key, ...)");
        return Line(fx, 0, from, to, head, colour);
    }

    /// <summary>
    /// Draws the line held under this key in its latest place (0 is none and keeps nothing; a
    /// key must be one Fx.NewKey handed out); each call replaces it. The key form is needed on a
    /// handle registered with HoldSeconds.
    /// </summary>
    public static FxResult Line(FxHandle fx, int key, Vector3 from, Vector3 to, bool head, Color colour)
    {
        if (fx is null) throw new ArgumentNullException(nameof(fx));
        if (fx.IsNothing) return FxResult.Played;
        if (!fx.Line)
            return Refuse(fx, "is not a line effect; use Fx.Play");
        // A held line with no key would have nothing to replace on the next call, so it is refused
        // rather than drawn.
        if (fx.Sustained && key <= 0)
            return Refuse(fx, "is a held line and needs a hold key from Fx.NewKey()");
        if (Recording.Watched)
        {
            var shown = new ForgeCore.ShownEffect(
                fx.Sustained ? ForgeCore.ShownKind.HeldLine : ForgeCore.ShownKind.Line,
                fx.Seen, fx.Sustained ? key : 0, from, to, float.NaN, colour, head, 0, 0, null);
            Recording.Effect(ref shown);
        }
        Vector3 span = to - from;
        // A zero-length span has no direction for LookRotation, so a near-zero span falls back to
        // the identity rotation.
        Quaternion rotation = span.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(span) : Quaternion.identity;
        if (fx.Game is not null)
        {
            // The game's line effects take their end from the manager's target position, written before the play.
            FX_EffectSystem.FX_Manager.EffectTargetPosition = to;
            return PlayGame(fx, from, rotation);
        }
        float baseScale = fx.Prefab.Options.BaseScale;
        float length = span.magnitude;
        if (fx.Prefab.Options.LaserBodies is null)
            return Instances.Play(fx.Prefab, from, rotation, new Vector3(baseScale, baseScale, length / LineLength(fx.Prefab)), colour, fx.Sustained, key, 1f, head);
        // With laser bodies the prefab keeps an even scale and the stretch goes separately: a 6 m
        // span, BaseScale 0.5 and LineLength 2 give a stretch of 6 / 0.5 / 2 = 6.
        return Instances.Play(fx.Prefab, from, rotation, new Vector3(baseScale, baseScale, baseScale), colour, fx.Sustained, key,
            length / baseScale / LineLength(fx.Prefab), head);
    }

    /// <summary>
    /// A bullet's tracer from one point to another, drawn with the game's own "Game:FX_Tracer";
    /// a span shorter than half a metre is not drawn.
    /// </summary>
    public static FxResult Tracer(Vector3 from, Vector3 to)
    {
        // 0.25 is 0.5 m squared, which lets the check skip a square root.
        if ((to - from).sqrMagnitude < 0.25f) return FxResult.Played;
        // The tracer handle is looked up once and cached; a failed lookup leaves it null, so the
        // lookup is tried again on the next call.
        if (_tracer is null)
            _tracer = Find(VisualNames.Join(VisualNames.Game, "FX_Tracer"));
        return _tracer is null ? FxResult.Unavailable : Line(_tracer, from, to);
    }

    private static FxHandle? _tracer;

    private static int _lastKey;

    /// <summary>A fresh key for <see cref="Hold"/> and <see cref="Line(FxHandle, int, Vector3, Vector3, bool, Color)"/>.</summary>
    public static int NewKey() => ++_lastKey;

    /// <summary>
    /// Draws the effect held under this key in this place, replacing its old copy; the key must be
    /// one Fx.NewKey handed out, else refused. Call it each frame the effect is to stay.
    /// </summary>
    public static FxResult Hold(FxHandle fx, int key, Vector3 position, Vector3 direction, float size, Color colour)
    {
        if (fx is null) throw new ArgumentNullException(nameof(fx));
        if (fx.IsNothing) return FxResult.Played;
        if (!fx.Sustained)
            return Refuse(fx, "is not a sustained effect (register it with HoldSeconds)");
        if (key <= 0)
            return Refuse(fx, "is held and needs a hold key from Fx.NewKey()");
        if (Recording.Watched)
        {
            var shown = new ForgeCore.ShownEffect(ForgeCore.ShownKind.Hold, fx.Seen, key,
                position, direction, size, colour, true, 0, 0, null);
            Recording.Effect(ref shown);
        }
        return Instances.Play(fx.Prefab, position, Aim(fx.Prefab, direction), Vector3.one * Scale(fx.Prefab, size), colour, true, key);
    }

    /// <summary>Lets go of the effect held under this key; a key of 0 or less is ignored.</summary>
    public static void Release(FxHandle fx, int key)
    {
        if (fx is null) throw new ArgumentNullException(nameof(fx));
        if (key <= 0)
            return;
        if (Recording.Watched)
        {
            var shown = new ForgeCore.ShownEffect(ForgeCore.ShownKind.Release, fx.Seen, key,
                default, default, float.NaN, Color.white, true, 0, 0, null);
            Recording.Effect(ref shown);
        }
        // A handle with no prefab of its own, such as a game effect, has nothing held, so there is
        // nothing to release.
        fx.Prefab?.Release(key);
    }

    /// <summary>
    /// Copies of a prefab scattered over a disc of this radius about centre, at the prefab's own
    /// spacing; settle, when given, moves each point, and a point it moves more than 2.5 metres up
    /// or down is dropped. A prefab with no spacing gives a single copy at the centre, sized to the
    /// disc.
    /// </summary>
    public static FxField Field(FxHandle fx, Vector3 centre, Vector3 up, float radius, Func<Vector3, Vector3>? settle = null)
    {
        if (fx is null) throw new ArgumentNullException(nameof(fx));
        float spacing = fx.Prefab?.Options.Spacing ?? 0;
        if (spacing <= 0)
            return new FxField(fx, new[] { centre }, up, radius * 2);
        float[] xz = FieldPoints.Disc(radius, spacing, fx.Prefab!.Options.Copies);
        var points = new List<Vector3>(xz.Length / 2);
        for (int i = 0; i < xz.Length; i += 2)
        {
            Vector3 point = centre + new Vector3(xz[i], 0, xz[i + 1]);
            if (settle is not null)
            {
                Vector3 s = settle(point);
                // The 2.5 m limit is measured against the centre's height, not the unsettled
                // point's, so a settled point too far above or below the centre is dropped.
                if (Mathf.Abs(s.y - centre.y) > 2.5f)
                    continue;
                point = s;
            }
            points.Add(point);
        }
        return new FxField(fx, points.ToArray(), up, float.NaN);
    }

    /// <summary>
    /// Where to place one of this prefab's copies so that it rests on the floor at a point: the
    /// copy's lowest point under this aim and size is raised onto the first surface below. Where
    /// the room above is too low, fit is the scale it must be shrunk to (never below 0.05); else 1.
    /// </summary>
    public static Vector3 Seat(FxHandle fx, Vector3 point, Vector3 direction, float size, out float fit)
    {
        if (fx is null) throw new ArgumentNullException(nameof(fx));
        fit = 1;
        if (fx.Prefab?.Options.Body is not { } body)
            return point;
        Quaternion rotation = Aim(fx.Prefab, direction);
        float scale = Scale(fx.Prefab, size);
        float low = 0, high = 0;
        // The bits of i pick min or max on each axis, so the eight values of i walk the eight
        // corners of the body box after rotation.
        for (int i = 0; i < 8; i++)
        {
            float y = (rotation * new Vector3(
                (i & 1) == 0 ? body.min.x : body.max.x,
                (i & 2) == 0 ? body.min.y : body.max.y,
                (i & 4) == 0 ? body.min.z : body.max.z)).y * scale;
            low = Mathf.Min(low, y);
            high = Mathf.Max(high, y);
        }
        // low is never above 0, since it starts at 0, so bottom is the depth of the copy's lowest
        // corner beneath its pivot and is never negative.
        float bottom = -low;    // the copy's lowest point, below its transform
        float height = bottom + high;
        // A copy with next to no height has nothing to seat, so the point is returned unchanged
        // with fit at 1.
        if (height <= 1e-3f)
            return point;
        RaycastHit hit = default;
        // With no floor found within the copy's height, the floor is taken as one full height
        // below the point.
        float floor = ForgeCore.Level.FloorBelow(point, height, ref hit) ? hit.point.y : point.y - height;
        // The copy is lifted so its lowest corner sits on the floor, but never below the point it
        // was asked for.
        float seated = Mathf.Max(point.y, floor + bottom);
        // The upward ray reaches as far as the copy's top would be once it is seated; no hit there
        // means the room is unbounded.
        float under = Physics.Raycast(point, Vector3.up, out RaycastHit above, seated - point.y + high, Scene.WorldMask, QueryTriggerInteraction.Ignore)
            ? above.point.y : float.PositiveInfinity;
        float room = under - floor;
        if (room >= height)
            return new Vector3(point.x, Mathf.Min(seated, under - high), point.z);
        // With 1.2 m of room for a 2 m copy, fit is 0.6; the 0.05 floor keeps a very low gap from
        // shrinking the copy to nothing.
        fit = Mathf.Max(0.05f, room / height);
        // The pivot rises by the shrunken bottom so the smaller copy still rests on the floor.
        return new Vector3(point.x, floor + bottom * fit, point.z);
    }

    /// <summary>Aims a prefab's forward along the direction; an AxisUp prefab has its up turned along it instead.</summary>
    private static Quaternion Aim(FxPrefab? prefab, Vector3 direction)
    {
        if (direction.sqrMagnitude <= 1e-8f)
            return Quaternion.identity;
        if (prefab is null || !prefab.Options.AxisUp)
            return Quaternion.LookRotation(direction);
        // FromToRotation turns up onto the direction with no set roll about that axis, unlike
        // LookRotation.
        return Quaternion.FromToRotation(Vector3.up, direction);
    }

    /// <summary>
    /// Parents one of the game's muzzle flashes under a transform, to be played at will; any other
    /// effect is refused and logged once.
    /// </summary>
    public static AttachedFx? Attach(FxHandle fx, Transform parent)
    {
        if (fx?.IsNothing == true)
            return null;
        // Only a game effect whose source is MuzzleFlash can be attached; a null handle is also
        // refused here and logged.
        if (fx?.Game is not { Source: GameSource.MuzzleFlash } effect)
        {
            Plugin.Logger.ErrorOnce("visual-effect-not-muzzle-flash",
                $"ForgeVisual: {fx?.Name} is not a muzzle flash; only those can be attached.");
            return null;
        }
        return MakeFlash(effect, parent) is { } flash ? new AttachedFx(flash, fx.Seen) : null;
    }

    /// <summary>Plays a game effect: a muzzle flash of our own, or one from the game's pools. A failure is logged once.</summary>
    private static FxResult PlayGame(FxHandle fx, Vector3 position, Quaternion rotation)
    {
        try
        {
            if (fx.Game!.Source == GameSource.MuzzleFlash)
            {
                EX_SpriteMuzzleFlash? flash = NextFlash(fx);
                if (flash == null)
                    return Unavailable(fx);
                flash.transform.SetPositionAndRotation(position, rotation);
                flash.Play();
                return FxResult.Played;
            }
            FX_EffectSystem.FX_Pool? pool = PoolOf(fx);
            if (pool == null)
                return Unavailable(fx);
            FX_EffectSystem.FX_EffectBase_Poolable effect = pool.AquireEffect();
            if (effect == null)
                return Unavailable(fx);
            effect.Play(null, position, rotation);
            return FxResult.Played;
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("visual-game-effect-play-failed", $"ForgeVisual: playing the game's effect {fx.Name} failed: {ex}");
            return FxResult.Unavailable;
        }
    }

    /// <summary>The game's pool for an effect — its preloaded pool, else one made from its asset, or for other sources from Resources; kept on the handle, and a failure logged once.</summary>
    private static FX_EffectSystem.FX_Pool? PoolOf(FxHandle fx)
    {
        // The cached pool is reused only while its native object lives; one the game has destroyed
        // is dropped and looked up again.
        if (fx.Pool != null && !fx.Pool.WasCollected)
            return fx.Pool;
        fx.Pool = null;
        GameEffect g = fx.Game!;
        try
        {
            if (g.Source == GameSource.PreloadedPool)
            {
                fx.Pool = FX_EffectSystem.FX_Manager.GetPreloadedEffectPool(g.Native);
                // When no preloaded pool exists, a pool is made from the effect's asset if it has
                // one.
                if (fx.Pool == null && g.AssetPath is not null)
                {
                    var prefab = GameAssets.Get<GameObject>(g.AssetPath);
                    if (prefab != null)
                        fx.Pool = FX_EffectSystem.FX_Manager.GetEffectPool(prefab);
                }
            }
            else
            {
                var prefab = UnityEngine.Resources.Load(g.Native)?.TryCast<GameObject>();
                if (prefab != null)
                    fx.Pool = FX_EffectSystem.FX_Manager.GetEffectPool(prefab);
            }
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-game-effect-lookup-failed", $"ForgeVisual: looking up the game's effect {fx.Name} failed: {ex}"); }
        return fx.Pool;
    }

    private const int FlashCopies = 4;

    /// <summary>The handle's next copy of its flash, round-robin over four, made again once the game has destroyed it.</summary>
    private static EX_SpriteMuzzleFlash? NextFlash(FxHandle fx)
    {
        fx.Flashes ??= new EX_SpriteMuzzleFlash?[FlashCopies];
        // Post-increment takes the slot before advancing, so the four slots are used in turn:
        // cursor 0,1,2,3,4 gives slots 0,1,2,3,0.
        int slot = fx.FlashCursor++ % fx.Flashes.Length;
        // The cursor is wrapped long before it could overflow; 1 << 20 is a multiple of four, so
        // resetting to 0 keeps the round-robin order unbroken.
        if (fx.FlashCursor > 1 << 20)
            fx.FlashCursor = 0;
        EX_SpriteMuzzleFlash? flash = fx.Flashes[slot];
        if (flash != null && !flash.WasCollected)
            return flash;
        return fx.Flashes[slot] = MakeFlash(fx.Game!, Root().transform);
    }

    /// <summary>One instance of a muzzle-flash effect's game prefab, parented under a transform.</summary>
    private static EX_SpriteMuzzleFlash? MakeFlash(GameEffect effect, Transform parent)
    {
        var prefab = GameAssets.Get<GameObject>(effect.Native);
        if (prefab == null)
            return null;
        // The clone is placed under the parent with its local transform kept, not its world one.
        GameObject clone = UnityEngine.Object.Instantiate(prefab, parent, false);
        EX_SpriteMuzzleFlash flash = clone.GetComponent<EX_SpriteMuzzleFlash>();
        if (flash != null)
            return flash;
        // A clone with no flash component is destroyed so it does not linger under the parent.
        UnityEngine.Object.Destroy(clone);
        Plugin.Logger.ErrorOnce("visual-game-muzzle-flash-missing", $"ForgeVisual: the game's {effect.Name} prefab has no EX_SpriteMuzzleFlash.");
        return null;
    }

    /// <summary>Logs once that a game effect is not loaded in this level, and the play is not drawn.</summary>
    private static FxResult Unavailable(FxHandle fx)
    {
        Plugin.Logger.ErrorOnce("visual-game-effect-not-loaded",
            $"ForgeVisual: the game's effect {fx.Name} is not loaded in this level; it is not drawn.");
        return FxResult.Unavailable;
    }

    private static readonly NameTable<FxHandle> Registered = new();
    private static readonly Dictionary<string, FxHandle> GameHandles = new(StringComparer.Ordinal);

    private static FxResult Refuse(FxHandle fx, string why)
    {
        Plugin.Logger.ErrorOnce("visual-effect-refused", $"ForgeVisual effect {fx.Name} {why}.");
        return FxResult.Unsupported;
    }

    private static readonly List<FxPrefab> Prefabs = new();

    private static class Instances
    {
        internal static FxResult Play(FxPrefab prefab, Vector3 position, Quaternion rotation, Vector3 scale, Color colour,
            bool hold, int key, float stretch = 1f, bool head = true)
        {
            try { return prefab.Play(position, rotation, scale, colour, hold, key, stretch, head) ? FxResult.Played : FxResult.Unavailable; }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("visual-effect-play-failed", $"ForgeVisual effect {prefab.Name} failed to play: {ex}");
                // A prefab that throws while playing is forgotten, so one fault does not keep
                // raising an exception on every later play.
                prefab.Forget();
                return FxResult.Unavailable;
            }
        }
    }

    /// <summary>The metres one copy of a line prefab spans along its stretched axis: its DefaultSize, else 1.</summary>
    internal static float LineLength(FxPrefab prefab)
        => float.IsNaN(prefab.Options.DefaultSize) || prefab.Options.DefaultSize <= 0 ? 1 : prefab.Options.DefaultSize;

    /// <summary>Size against DefaultSize (both metres) times the prefab's own BaseScale; no DefaultSize — or a play's size that is not one — is the prefab's own.</summary>
    private static float Scale(FxPrefab prefab, float size)
        => float.IsNaN(prefab.Options.DefaultSize) || float.IsNaN(size) || prefab.Options.DefaultSize <= 0 ? prefab.Options.BaseScale
            : size / prefab.Options.DefaultSize * prefab.Options.BaseScale;

    /// <summary>
    /// The object a mod's own effect objects are kept under, kept across scenes; made again when
    /// it is gone.
    /// </summary>
    internal static GameObject Root()
    {
        // WasCollected catches a root whose native object is gone even though the managed
        // reference is still set.
        if (_root == null || _root.WasCollected)
        {
            _root = new GameObject("ForgeVisual effects");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Assets.Keep(_root);
        }
        return _root;
    }

    private static GameObject? _root;

    /// <summary>Advances every registered effect, then a step of culling; a failure is logged once.</summary>
    internal static void Tick(float now)
    {
        for (int i = 0; i < Prefabs.Count; i++)
            try { Prefabs[i].Tick(now); }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("visual-effect-update-failed",
                    $"ForgeVisual effect {Prefabs[i].Name} failed to update: {ex}");
            }
        try { CullStep(); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-effect-cull-failed", $"ForgeVisual effect culling failed: {ex}"); }
    }

    /// <summary>
    /// Culls the instances a share at a time: each prefab in turn from a budget per tick
    /// (<see cref="FxCulling"/>). With culling off or no eye to cull against, every instance is
    /// shown once again.
    /// </summary>
    private static void CullStep()
    {
        if (!FxCulling.Enabled || !Scene.HasEye)
        {
            // ShowAll runs only once on the switch away from culling, not on every tick while
            // culling stays off.
            if (!_culling)
                return;
            _culling = false;
            for (int i = 0; i < Prefabs.Count; i++)
                Prefabs[i].ShowAll();
            return;
        }
        _culling = true;
        int budget = FxCulling.PerFrame;
        // No more than 32 prefabs are visited in a tick, and the pass ends early once the budget
        // of 24 is spent.
        int steps = Math.Min(Prefabs.Count, FxCulling.PrefabVisits);
        for (int n = 0; n < steps && budget > 0; n++)
        {
            // The cursor wraps around, and this also covers the prefab list having shrunk since
            // the last tick.
            if (_cullPrefab >= Prefabs.Count)
                _cullPrefab = 0;
            // The cursor only moves on when Cull reports the prefab finished, so a prefab that
            // runs out of budget is taken up again on the next tick.
            if (Prefabs[_cullPrefab].Cull(ref budget))
                _cullPrefab++;
        }
    }

    private static int _cullPrefab;
    private static bool _culling;

    /// <summary>
    /// Ends every effect outright: the lights, the game handles' cached pools and every
    /// registered effect's copies.
    /// </summary>
    internal static void Clear()
    {
        FxLights.Clear();
        // Cached pools belong to the level just ended; clearing them makes PoolOf look them up
        // again in the next one.
        foreach (FxHandle game in GameHandles.Values)
            game.Pool = null;
        for (int i = 0; i < Prefabs.Count; i++)
            try { Prefabs[i].Clear(); }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("visual-effect-clear-failed",
                    $"ForgeVisual effect {Prefabs[i].Name} failed to clear: {ex}");
            }
    }
}

/// <summary>
/// Copies of one effect held over an area, each under a key of its own.
///
/// With GrowSeconds set, the copies come out over that time, a few more each frame:
///
/// <code class="language-csharp">
/// var zone = Fx.Field(_radiate, point, normal, radius);
/// zone.GrowSeconds = 1.6f;
/// zone.Hold();
/// </code>
/// </summary>
public sealed class FxField
{
    private const int Growth = 4;
    private readonly FxHandle _fx;
    private readonly int[] _keys;
    private readonly Vector3[] _points;
    private readonly Vector3 _up;
    private readonly float _size;
    private int _shown;
    private float _started = -1;

    /// <summary>Seconds for all the copies to be out; unset, the field is whole from its first holds.</summary>
    public float GrowSeconds { get; set; }

    internal FxField(FxHandle fx, Vector3[] points, Vector3 up, float size)
    {
        _fx = fx;
        _points = points;
        // Each point has its own hold key, taken once here, so every Hold replaces the same copy
        // rather than adding another.
        _keys = new int[points.Length];
        for (int i = 0; i < _keys.Length; i++)
            _keys[i] = Fx.NewKey();
        _up = up;
        _size = size;
    }

    /// <summary>Draws the field one more frame — hold it once per frame to keep it.</summary>
    public void Hold()
    {
        // The growth clock starts on the first Hold, not when the field is made.
        if (_started < 0)
            _started = Scene.Now;
        int count = GrowSeconds > 0
            ? (int)Math.Ceiling(_points.Length * (Scene.Now - _started) / GrowSeconds)
            : _points.Length;
        // No more than Growth (4) copies are added per frame even when the timed count is ahead:
        // with 40 points over 2 s, after 1 s count is 20 but _shown still climbs by at most 4 a
        // frame.
        _shown = Math.Min(Math.Min(_points.Length, count), _shown + Growth);
        for (int i = 0; i < _shown; i++)
            Fx.Hold(_fx, _keys[i], _points[i], _up, _size, Color.white);
    }
}

/// <summary>
/// A game muzzle flash parented under a transform, played at will.
///
/// <code class="language-csharp">
/// var bleed = Fx.Attach(_bleed, bone);
/// bleed.Play();
/// </code>
/// </summary>
public sealed class AttachedFx
{
    private readonly EX_SpriteMuzzleFlash _flash;

    /// <summary>The effect's number in recordings.</summary>
    private readonly int _seen;

    internal AttachedFx(EX_SpriteMuzzleFlash flash, int seen)
    {
        _flash = flash;
        _seen = seen;
    }

    /// <summary>True until it is destroyed.</summary>
    public bool Alive => _flash != null && !_flash.WasCollected;

    /// <summary>The flash's transform, or null once it is gone.</summary>
    public Transform? Transform => Alive ? _flash.transform : null;

    /// <summary>
    /// Plays it where it is; nothing once it is gone.
    /// </summary>
    public void Play()
    {
        if (!Alive)
            return;
        if (Recording.Watched)
        {
            Transform t = _flash.transform;
            var shown = new ForgeCore.ShownEffect(ForgeCore.ShownKind.Play, _seen, 0,
                t.position, t.forward, float.NaN, Color.white, true, 0, 0, null);
            Recording.Effect(ref shown);
        }
        _flash.Play();
    }

    /// <summary>Takes it out of the world. Harmless on one that is already gone.</summary>
    public void Destroy()
    {
        if (Alive)
            UnityEngine.Object.Destroy(_flash.gameObject);
    }
}
