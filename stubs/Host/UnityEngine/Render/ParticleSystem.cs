// Stand-in for the Unity engine's ParticleSystem and ParticleSystemRenderer (not the engine): nothing is
// simulated or drawn. A system keeps its play state (playing, paused, emitting since a start time) and its
// live particles as death times on Time.time: Emit adds them, Clear empties them, Stop stops emitting (and
// clears with StopEmittingAndClear). The main module writes through to the system like the engine's module
// structs; the system's own duration/loop/startDelay/startLifetime are what a stand-in bundle sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct MinMaxCurve
    {
        public float constantMax { get; set; }

        public static implicit operator MinMaxCurve(float constant) => new() { constantMax = constant };
    }

    public sealed class ParticleSystem : Component
    {
        List<float> _deaths = new();
        bool _playing, _paused;
        float _started;

        public float duration { get; set; } = 5f;
        public bool loop { get; set; } = true;
        public MinMaxCurve startDelay { get; set; }
        public MinMaxCurve startLifetime { get; set; } = 5f;

        public struct MainModule
        {
            readonly ParticleSystem _s;

            internal MainModule(ParticleSystem s) => _s = s;

            public float duration { get => _s.duration; set => _s.duration = value; }
            public bool loop { get => _s.loop; set => _s.loop = value; }
            public MinMaxCurve startDelay { get => _s.startDelay; set => _s.startDelay = value; }
            public MinMaxCurve startLifetime { get => _s.startLifetime; set => _s.startLifetime = value; }
        }

        public MainModule main => new(this);

        public int particleCount
        {
            get
            {
                float now = Time.time;
                _deaths.RemoveAll(d => d <= now);
                return _deaths.Count;
            }
        }

        public bool isPlaying => _playing && !_paused && (loop || Time.time - _started < duration + startDelay.constantMax);

        void Each(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) act(this);
            else foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) act(s);
        }

        public void Play(bool withChildren = true) => Each(withChildren, s =>
        {
            if (!s._playing) s._started = Time.time;
            s._playing = true;
            s._paused = false;
        });

        public void Pause(bool withChildren = true) => Each(withChildren, s => s._paused = s._playing);

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => Each(withChildren, s =>
        {
            s._playing = s._paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._deaths.Clear();
        });

        public void Clear(bool withChildren = true) => Each(withChildren, s => s._deaths.Clear());

        public bool IsAlive(bool withChildren = true)
        {
            bool alive = false;
            Each(withChildren, s => alive |= s.isPlaying || s._paused || s.particleCount > 0);
            return alive;
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) _deaths.Add(Time.time + startLifetime.constantMax);
        }

        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) => _deaths.Add(Time.time + lifetime);

        protected internal override void Remap(Func<Object, Object> map) => _deaths = new(_deaths);
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
