using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// One pooled copy of a model, taken from an <see cref="FxInstancePool"/>: tinted once when it is
/// made with a tint, then placed and started as often as it is taken, and freed back to the pool
/// when its particle layers are done.
/// </summary>
public sealed class FxInstance
{
    /// <summary>What a take that cannot make a copy hands back; placing and starting it does nothing.</summary>
    internal static readonly FxInstance Blank = new(null, null, null);

    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>At most this long after its layers stop emitting, a copy is freed even if still alive.</summary>
    private const float Linger = 8f;

    private readonly ModelHandle _model;
    private readonly Color? _tint;
    private readonly GameObject _object;
    private readonly ParticleSystem[] _systems;
    private readonly Vector3 _scale;
    /// <summary>How long one start emits: the longest layer, up to eight seconds.</summary>
    private readonly float _window;
    private bool _reserved, _playing;
    private float _started, _stopped;

    internal FxInstance(ModelHandle model, Color? tint, GameObject gameObject)
    {
        _model = model;
        _tint = tint;
        _object = gameObject;
        _systems = gameObject == null ? Array.Empty<ParticleSystem>() : gameObject.GetComponentsInChildren<ParticleSystem>(true);
        if (gameObject == null) return;
        _scale = gameObject.transform.localScale;
        _window = Math.Min(FxLayers.Longest(_systems), Linger);
        if (tint is { } colour)
        {
            // One block for every renderer of the copy, as FxPrefab tints its copies.
            var block = new MaterialPropertyBlock();
            block.SetColor(ColorId, colour);
            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true)) renderer.SetPropertyBlock(block);
        }
        // Left inactive until it is started.
        gameObject.SetActive(false);
    }

    /// <summary>Whether the copy still exists in the engine.</summary>
    public bool Valid => _object != null && !_object.WasCollected;

    /// <summary>Neither handed out and waiting to start, nor playing.</summary>
    internal bool Free => !_reserved && !_playing;

    internal bool Is(ModelHandle model, Color? tint) => _model == model && Nullable.Equals(_tint, tint);

    /// <summary>Marks the copy as handed out, so no other take gets it before it is started.</summary>
    internal FxInstance Reserve()
    {
        _reserved = true;
        return this;
    }

    /// <summary>Puts the copy at a point and turn, at its model's own scale times <paramref name="scale"/>.</summary>
    public void Place(Vector3 position, Quaternion rotation, float scale = 1f)
    {
        if (!Valid) return;
        _object.transform.SetPositionAndRotation(position, rotation);
        _object.transform.localScale = _scale * scale;
    }

    /// <summary>Shows the copy and plays its layers from the start.</summary>
    public void Start()
    {
        if (!Valid) return;
        _reserved = false;
        _playing = true;
        _started = Scene.Now;
        _stopped = 0f;
        _object.SetActive(true);
        // Cleared first, so nothing of its last play carries over.
        foreach (var system in _systems) system.Clear(true);
        foreach (var system in _systems) system.Play(true);
    }

    /// <summary>Stops emitting once its window is over, and frees it once no layer is alive.</summary>
    internal void Tick(float now)
    {
        if (!_playing) return;
        if (!Valid) { _playing = false; return; }
        if (_stopped <= 0f && now - _started >= _window)
        {
            // StopEmitting lets the particles already out run their course.
            foreach (var system in _systems) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            _stopped = now;
        }
        bool alive = false;
        foreach (var system in _systems) alive |= system.IsAlive(true);
        if (!alive || (_stopped > 0f && now - _stopped >= Linger)) Kill();
    }

    /// <summary>Hides the copy at once and frees it.</summary>
    public void Kill()
    {
        _reserved = _playing = false;
        if (!Valid) return;
        foreach (var system in _systems) system.Clear(true);
        _object.SetActive(false);
    }
}
