using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A pooled set of copies of one particle-effect prefab, each placed, tinted and culled per play.
/// </summary>
internal sealed class FxPrefab
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int LineEndId = Shader.PropertyToID("_LineEnd");
    private static readonly int LineFadeId = Shader.PropertyToID("_LineFade");

    internal FxPrefab(string name, ModelHandle model, FxOptions options)
    {
        Name = name;
        Model = model;
        _prefab = model.Prefab;
        Options = options;
        // At least one copy, so a Copies of zero or less still gives a pool of one.
        var copies = Math.Max(1, options.Copies);
        _hidden = new bool[copies];
        _always = new bool[copies];
        _hold = new bool[copies];
        _centre = new Vector3[copies];
        _radius = new float[copies];
        // A NaN, zero or negative DefaultSize falls back to 4, which makes the reach per unit 2
        // when there are no bounds.
        var size = float.IsNaN(options.DefaultSize) || options.DefaultSize <= 0f ? 4f : options.DefaultSize;
        // From the prefab's measured bounds when there are any, else half the default size.
        _reachUnit = options.Body is { } b ? b.center.magnitude + b.extents.magnitude : size * 0.5f;
        _book = new HoldBook(copies);
        _objects = new GameObject[copies];
        _transforms = new Transform[copies];
        _systems = new ParticleSystem[copies];
        _renderers = new Renderer[copies][];
        _trails = new TrailRenderer[copies][];
        _lines = new LineRenderer[copies][];
        _trailWidths = new float[copies][];
        _lineWidths = new float[copies][];
        _stopped = new float[copies];
        _lasers = new LaserParts[copies];
        _lightPlaces = new int[copies];
        _lightHandles = new int[copies];
    }

    internal string Name { get; }
    internal ModelHandle Model { get; }
    internal FxOptions Options { get; }

    /// <summary>
    /// Plays the effect on a free copy, or, for a held effect whose key already has a copy,
    /// places that copy again and extends its hold.
    /// </summary>
    internal bool Play(Vector3 position, Quaternion rotation, Vector3 scale, Color colour, bool hold, int key, float stretch = 1f, bool head = true)
    {
        // Read once, so the hold, the window and the light of one play all share the same time.
        var now = Scene.Now;
        // Re-asking for a held effect already on a copy places that copy instead of
        // taking a second.
        if (hold)
        {
            var prior = _book.Find(key);
            // A copy that is found but no longer ready falls through and is taken afresh below.
            if (prior >= 0 && Ready(prior))
            {
                _book.Extend(prior, now, Options.HoldSeconds);
                Place(prior, position, rotation, scale, colour, stretch, head);
                if (!_hidden[prior]) Light(prior, position, scale, colour, true, now);
                return true;
            }
        }
        var copy = _book.Take(_hold, hold);
        if (copy < 0)
        {
            Plugin.Logger.ErrorOnce("visual-effect-copies-all-held", "ForgeVisual effect " +
                Name + " has all " + _book.Copies + " copies held by other keys; a further hold was not played (raise the effect's Copies).");
            return false;
        }
        // A copy not yet made, or whose object is gone, is made now; if that fails the play is
        // dropped before anything is started.
        if (!Ready(copy) && !Make(copy)) return false;
        // Read before Start, so taking over a copy that is still playing does not count it twice
        // in _playing.
        var replacing = _book.Playing(copy);
        // For a fresh copy _window has just been set by Make, which runs above.
        _book.Start(copy, key, now, hold ? Options.HoldSeconds : _window);
        // Zero marks the copy as not stopped for the linger check in Tick.
        _stopped[copy] = 0f;
        _hold[copy] = hold;
        // Not resumed here, because the system is cleared and played below.
        if (_hidden[copy]) Show(copy, false);
        Place(copy, position, rotation, scale, colour, stretch, head);
        // Set after Place, which sets _radius. With a reach unit of 2, a scale.x of 5 gives a
        // radius of 10, so the copy is always drawn unless AlwaysDraw says otherwise.
        _always[copy] = Options.Line || (Options.AlwaysDraw ?? _radius[copy] >= FxCulling.LargeReach);
        var gameObject = _objects[copy];
        var system = _systems[copy];
        gameObject.SetActive(true);
        // Cleared before playing, so particles from the copy's last play do not carry over; trails
        // are cleared so they do not streak from the old position.
        system.Clear(true);
        system.Play(true);
        foreach (var trail in _trails[copy]) trail.Clear();
        // A new play starts with no held light, so Hold does not take over the light of the copy's
        // last play.
        _lightPlaces[copy] = -1;
        _lightHandles[copy] = 0;
        Light(copy, position, scale, colour, hold, now);
        if (!replacing) _playing++;
        return true;
    }

    private void Light(int copy, Vector3 position, Vector3 scale, Color colour, bool hold, float now)
    {
        if (!(Options.Light is { } spec)) return;
        // Light reach follows the scale relative to BaseScale: scale.x 2 over BaseScale 4 gives
        // 0.5. Line effects always use 1.
        var reach = Options.Line ? 1f : scale.x / Options.BaseScale;
        if (hold)
        {
            // The place and handle are kept per copy, so a later call for the same hold moves that
            // light.
            FxLights.Hold(in spec, ref _lightPlaces[copy], ref _lightHandles[copy], position, colour, reach, now);
            return;
        }
        FxLights.Flash(in spec, Options.LightDelay, position, colour, reach, now);
    }

    private void Place(int copy, Vector3 position, Quaternion rotation, Vector3 scale, Color colour, float stretch, bool head)
    {
        var transform = _transforms[copy];
        // The prefab's centre offset, scaled with the effect, is moved onto the given position.
        transform.SetPositionAndRotation(position - rotation * (Options.Centre * scale.x), rotation);
        transform.localScale = scale;
        _centre[copy] = position;
        // Absolute, so a mirrored scale still gives a positive radius: a reach unit of 2 at
        // scale.x −3 gives 6.
        _radius[copy] = _reachUnit * Mathf.Abs(scale.x);
        _lasers[copy]?.Stretch(stretch, Fx.LineLength(this), head);
        _block.SetColor(ColorId, colour);
        // The far end of the line in world space, where the shader's fade ends.
        if (Options.EndFade > 0f)
        {
            // A laser's length is stretch × line length × scale.x, so 2 × 5 × 1.5 gives 15; any
            // other line uses scale.z.
            var length = _lasers[copy] != null ? stretch * Fx.LineLength(this) * scale.x : scale.z * Fx.LineLength(this);
            _block.SetVector(LineEndId, position + rotation * new Vector3(0f, 0f, length));
            // With the head shown the fade is 0.
            _block.SetFloat(LineFadeId, head ? 0f : Options.EndFade);
        }
        // One block serves every renderer; it is filled afresh on each place before it is set.
        foreach (var renderer in _renderers[copy]) renderer.SetPropertyBlock(_block);
        // Tiling runs after the colour block is set, because Tile reads each body's block and adds
        // to it.
        if (Options.LaserTile > 0f)
            _lasers[copy]?.Tile(stretch * Fx.LineLength(this) * scale.x / Options.LaserTile);
        // Widths are scaled from the values recorded in Make, so placing again does not compound:
        // 0.2 at scale 3 stays 0.6.
        Widen(_trails[copy], _trailWidths[copy], scale.x);
        Widen(_lines[copy], _lineWidths[copy], scale.x);
    }

    private static void Widen(TrailRenderer[] trails, float[] authored, float scale)
    {
        // A trail keeps its own authored width, scaled with the effect.
        for (var i = 0; i < trails.Length; i++) trails[i].widthMultiplier = authored[i] * scale;
    }

    private static void Widen(LineRenderer[] lines, float[] authored, float scale)
    {
        for (var i = 0; i < lines.Length; i++) lines[i].widthMultiplier = authored[i] * scale;
    }

    private bool Ready(int copy)
        => _objects[copy] != null && !_objects[copy].WasCollected && _systems[copy] != null;

    internal void Forget()
    {
        // A copy that has lost any of its renderers is destroyed whole, so its next play makes it
        // again; if it was playing it is counted off.
        for (var i = 0; i < _objects.Length; i++)
        {
            var renderers = _renderers[i];
            if (renderers is null || !Ready(i)) continue;
            foreach (var renderer in renderers)
            {
                if (renderer != null) continue;
                UnityEngine.Object.Destroy(_objects[i]);
                _objects[i] = null;
                if (!_book.Playing(i)) break;
                _book.Finished(i);
                _playing--;
                break;
            }
        }
    }

    private bool Make(int copy)
    {
        GameObject made = null;
        try
        {
            // Placed under the shared root with its local placement kept.
            made = UnityEngine.Object.Instantiate(_prefab, Fx.Root().transform, false);
            made.name = Name;
            // Worked out once from the first copy made and shared by every copy after it.
            if (_window <= 0f)
                // Seconds, when set, overrides the prefab's own longest layer.
                _window = Options.Seconds > 0f ? Options.Seconds
                    : Math.Min(FxLayers.Longest(made.GetComponentsInChildren<ParticleSystem>(true)), MaxPlay);
            // Left inactive until it is played.
            made.SetActive(false);
            _objects[copy] = made;
            _transforms[copy] = made.transform;
            _systems[copy] = made.GetComponent<ParticleSystem>();
            _renderers[copy] = made.GetComponentsInChildren<Renderer>(true);
            var trails = _trails[copy] = made.GetComponentsInChildren<TrailRenderer>(true);
            var lines = _lines[copy] = made.GetComponentsInChildren<LineRenderer>(true);
            var trailWidths = _trailWidths[copy] = new float[trails.Length];
            var lineWidths = _lineWidths[copy] = new float[lines.Length];
            // The authored widths are recorded before any Widen changes them.
            for (var i = 0; i < trails.Length; i++) trailWidths[i] = trails[i].widthMultiplier;
            for (var i = 0; i < lines.Length; i++) lineWidths[i] = lines[i].widthMultiplier;
            if (Options.LaserBodies != null)
                _lasers[copy] = new LaserParts(made.transform, Options, Name);
            // A copy remade while still counted as playing is counted off.
            if (_book.Playing(copy))
            {
                _book.Finished(copy);
                _playing--;
            }
            // A new copy's renderers are as authored, so it starts shown.
            _hidden[copy] = false;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("visual-effect-make-failed", "ForgeVisual effect " + Name + " could not be made: " + e);
            if (made != null) UnityEngine.Object.Destroy(made);
            // Emptied, so the copy is not ready and a later play tries to make it again.
            _objects[copy] = null;
            return false;
        }
    }

    internal void Tick(float now)
    {
        // Nothing playing means nothing to walk.
        if (_playing == 0) return;
        for (var copy = 0; copy < _objects.Length; copy++)
        {
            if (!_book.Playing(copy)) continue;
            var system = _systems[copy];
            if (!Ready(copy))
            {
                // A copy whose object went away is counted off without being touched.
                _book.Finished(copy);
                _playing--;
                continue;
            }
            if (_hidden[copy])
            {
                // Hidden means paused, so a hidden copy is ended by its window alone.
                if (_book.Expired(copy, now))
                {
                    system.Clear(true);
                    _objects[copy].SetActive(false);
                    _book.Finished(copy);
                    _playing--;
                }
                continue;
            }
            if (_book.Expired(copy, now))
            {
                // StopEmitting lets the particles already out run their course.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _stopped[copy] = now;
            }
            if (!system.IsAlive(true) || (_stopped[copy] > 0f && now - _stopped[copy] >= Options.Linger))
            {
                // Cleared before deactivating, so a copy that is taken again starts empty.
                system.Clear(true);
                _objects[copy].SetActive(false);
                _book.Finished(copy);
                _playing--;
            }
        }
    }

    /// <summary>
    /// Hides playing copies that are out of view and shows those that came back, checking at
    /// most <paramref name="budget"/> copies per call and carrying on from there next time;
    /// answers whether the walk finished.
    /// </summary>
    internal bool Cull(ref int budget)
    {
        // With nothing playing, the cursor goes back so the next walk starts at copy 0.
        if (_playing == 0) { _cullCursor = 0; return true; }
        var eye = Scene.Eye;
        var forward = Scene.EyeForward;
        var tan = Scene.TanCone;
        var distance = Options.CullDistance > 0f ? Options.CullDistance : FxCulling.Distance;
        while (_cullCursor < _objects.Length)
        {
            // The budget is shared by the caller across effects; the cursor is kept, so the next
            // call carries on from here.
            if (budget <= 0) return false;
            var copy = _cullCursor++;
            // Skipped copies use no budget.
            if (!_book.Playing(copy) || !_book.Emitting(copy) || !Ready(copy)) continue;
            budget--;
            var c = _centre[copy];
            // Always-drawn copies answer false, so one that is still hidden is shown here.
            var hide = !_always[copy] && CullMath.Hidden(_hidden[copy],
                c.x - eye.x, c.y - eye.y, c.z - eye.z, _radius[copy], distance, forward.x, forward.y, forward.z, tan);
            if (hide == _hidden[copy]) continue;
            if (hide) Hide(copy);
            else Show(copy, true);
        }
        // The walk is done; the next one starts from copy 0.
        _cullCursor = 0;
        return true;
    }

    /// <summary>
    /// Shows every hidden copy that is still playing and emitting.
    /// </summary>
    internal void ShowAll()
    {
        for (var copy = 0; copy < _objects.Length; copy++)
            if (_hidden[copy] && _book.Playing(copy) && _book.Emitting(copy) && Ready(copy)) Show(copy, true);
    }

    private void Hide(int copy)
    {
        _hidden[copy] = true;
        // Paused rather than stopped, so the particles are still in place when it is shown again.
        _systems[copy].Pause(true);
        SetDrawn(copy, false);
    }

    private void Show(int copy, bool resume)
    {
        _hidden[copy] = false;
        SetDrawn(copy, true);
        if (resume) _systems[copy].Play(true);
    }

    private void SetDrawn(int copy, bool on)
    {
        var renderers = _renderers[copy];
        for (var i = 0; i < renderers.Length; i++)
        {
            // Renderers that have been destroyed are skipped.
            if (renderers[i] != null) renderers[i].enabled = on;
        }
    }

    internal void Release(int key)
    {
        var copy = _book.Find(key);
        // A key with no copy is ignored.
        if (copy < 0) return;
        _book.Finished(copy);
        // Counted off before the ready check, so a copy whose object is gone still leaves the
        // count.
        _playing--;
        if (!Ready(copy)) return;
        _systems[copy].Clear(true);
        _objects[copy].SetActive(false);
    }

    internal void Clear()
    {
        for (var copy = 0; copy < _objects.Length; copy++)
        {
            if (!_book.Playing(copy)) continue;
            _book.Finished(copy);
            if (!Ready(copy)) continue;
            _systems[copy].Clear(true);
            _objects[copy].SetActive(false);
        }
        // Every playing copy has just been finished, so the count is zero.
        _playing = 0;
    }

    /// <summary>The longest window a prefab's own layers can grant, in seconds.</summary>
    private const float MaxPlay = 8f;

    private readonly GameObject _prefab;
    private readonly MaterialPropertyBlock _block = new();
    private readonly float[] _stopped;

    /// <summary>
    /// The lifetime an unheld play is granted: the effect's Seconds, or its longest layer
    /// up to eight seconds.
    /// </summary>
    private float _window;

    private readonly HoldBook _book;
    private readonly GameObject[] _objects;
    private readonly Transform[] _transforms;
    private readonly ParticleSystem[] _systems;
    private readonly Renderer[][] _renderers;
    private readonly TrailRenderer[][] _trails;
    private readonly LineRenderer[][] _lines;
    private readonly float[][] _trailWidths;
    private readonly float[][] _lineWidths;
    private readonly LaserParts[] _lasers;
    private readonly int[] _lightPlaces;
    private readonly int[] _lightHandles;
    private int _playing;
    private readonly bool[] _hidden;
    private readonly bool[] _always;
    private readonly bool[] _hold;
    private readonly Vector3[] _centre;
    private readonly float[] _radius;

    /// <summary>
    /// The prefab's reach per unit of scale, from its measured bounds when the options hold them.
    /// </summary>
    private readonly float _reachUnit;
    private int _cullCursor;
}

/// <summary>
/// The head and body layers of a laser prefab, stretched along its line.
/// </summary>
internal sealed class LaserParts
{
    internal LaserParts(Transform copy, FxOptions options, string effect)
    {
        // A missing head or body throws, which fails the whole copy.
        _head = copy.Find(options.LaserHead)
            ?? throw new InvalidOperationException(effect + " has no laser head " + options.LaserHead);
        _headRenderers = _head.GetComponentsInChildren<ParticleSystemRenderer>(true);
        var names = options.LaserBodies;
        _bodies = new ParticleSystemRenderer[names.Length];
        _lengthScale = new float[names.Length];
        _billboard = new bool[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            _bodies[i] = (copy.Find(names[i])
                ?? throw new InvalidOperationException(effect + " has no laser body " + names[i]))
                .GetComponent<ParticleSystemRenderer>()
                ?? throw new InvalidOperationException(effect + " laser body " + names[i] + " has no particle renderer");
            // Kept exactly as authored, so a stretch of one puts back what it took away.
            _lengthScale[i] = _bodies[i].lengthScale;
            // Only the Stretch render mode is lengthened through its length scale.
            _billboard[i] = _bodies[i].renderMode == ParticleSystemRenderMode.Stretch;
        }
    }

    private static readonly int TilingId = Shader.PropertyToID("_MainTex_ST");
    private readonly Transform _head;
    private readonly ParticleSystemRenderer[] _bodies;
    private readonly float[] _lengthScale;
    private readonly bool[] _billboard;
    private readonly ParticleSystemRenderer[] _headRenderers;

    /// <summary>Starts shown, as the prefab was authored.</summary>
    private bool _headShown = true;

    private readonly MaterialPropertyBlock _tiling = new();

    /// <summary>
    /// Moves the head to <paramref name="stretch"/> times <paramref name="authored"/> along the
    /// axis, shows or hides it by <paramref name="head"/>, and stretches each body to match.
    /// </summary>
    internal void Stretch(float stretch, float authored, bool head)
    {
        if (head != _headShown)
        {
            _headShown = head;
            for (var i = 0; i < _headRenderers.Length; i++) _headRenderers[i].enabled = head;
        }
        // Along local z: a stretch of 1.5 on an authored length of 4 puts the head at 6.
        _head.localPosition = new Vector3(0f, 0f, stretch * authored);
        for (var i = 0; i < _bodies.Length; i++)
        {
            // A stretched billboard is lengthened by its length scale; any other body by its transform.
            if (_billboard[i]) _bodies[i].lengthScale = _lengthScale[i] * stretch;
            else
            {
                var body = _bodies[i].transform;
                var scale = body.localScale;
                // X is set outright rather than multiplied, so repeated stretches do not compound.
                body.localScale = new Vector3(stretch, scale.y, scale.z);
            }
        }
    }

    /// <summary>
    /// Repeats each body's texture along its length, a whole number of times and at least once.
    /// </summary>
    internal void Tile(float repeats)
    {
        for (var i = 0; i < _bodies.Length; i++)
        {
            // Each body gets its own offset, so the patterns of two bodies do not line up.
            _bodies[i].GetPropertyBlock(_tiling);
            // The count is rounded and at least 1: repeats 3.4 gives 3 tiles, and body 0 gets the
            // offset 3.4 × 0.61 = 2.074.
            _tiling.SetVector(TilingId, new Vector4(Mathf.Max(1f, Mathf.Round(repeats)), 1f, repeats * 0.61f + i * 0.37f, 0f));
            _bodies[i].SetPropertyBlock(_tiling);
        }
    }
}
