using System;

namespace ForgeVisual;

// What each copy of an effect is doing, and which of them is taken when a new event wants one.
internal sealed class HoldBook
{
    private readonly bool[] _playing;
    private readonly bool[] _emitting;
    private readonly float[] _until;
    private readonly int[] _key;
    private readonly long[] _started;
    private long _sequence;
    internal HoldBook(int copies)
    {
        if (copies <= 0) throw new ArgumentOutOfRangeException(nameof(copies), "An effect keeps at least one copy.");
        _playing = new bool[copies];
        _emitting = new bool[copies];
        _until = new float[copies];
        _key = new int[copies];
        _started = new long[copies];
    }
    internal int Copies => _playing.Length;
    internal bool Playing(int copy) => _playing[copy];
    internal bool Emitting(int copy) => _emitting[copy];
    internal int Find(int key)
    {
        for (int copy = 0; copy < _playing.Length; copy++)
            if (_playing[copy] && _emitting[copy] && _key[copy] == key) return copy;
        return -1;
    }
    // A copy to (re)use for an event: the idle one if there is one, else the longest-held
    // copy not emitting for a hold. When every copy is held, a hold gets -1 and anything
    // else takes the oldest copy.
    internal int Take(bool[] hold, bool forHold)
    {
        int free = -1;
        int oldest = 0;
        for (int copy = 0; copy < _playing.Length; copy++)
        {
            if (!_playing[copy]) return copy;
            // _started is a rising sequence rather than a time, so two starts in one frame still
            // have a strict order.
            if (_started[copy] < _started[oldest]) oldest = copy;
            // A copy counts as reusable if it is not held or has stopped emitting. The oldest such
            // copy is taken.
            if ((!hold[copy] || !_emitting[copy]) && (free < 0 || _started[copy] < _started[free])) free = copy;
        }
        return free >= 0 ? free : (forHold ? -1 : oldest);
    }
    internal void Start(int copy, int key, float now, float window)
    {
        _playing[copy] = true;
        // A window of zero or less starts a one-shot that never emits, so Find cannot extend it
        // and Expired never fires for it.
        _emitting[copy] = window > 0f;
        _until[copy] = window > 0f ? now + window : 0f;
        _started[copy] = ++_sequence;
        _key[copy] = key;
    }
    internal void Extend(int copy, float now, float window) { _until[copy] = now + window; }
    internal bool Expired(int copy, float now)
    {
        if (!_playing[copy] || !_emitting[copy] || now < _until[copy]) return false;
        _emitting[copy] = false;
        return true;
    }
    internal void Stop(int copy) { _emitting[copy] = false; }
    internal void Finished(int copy) { _playing[copy] = false; _emitting[copy] = false; }
}
