using System;
using System.Collections.Generic;

namespace ForgeVisual
{
    /// <summary>A field's original value, and whether the field still holds what this mod last wrote.</summary>
    public struct FieldReceipt<T> where T : struct
    {
        public readonly T Original;
        private T _last;
        private readonly Func<T, T, bool>? _equal;
        private bool _written;
        private bool _lost;

        public FieldReceipt(T original, Func<T, T, bool>? equal = null)
        {
            _last = Original = original;
            _equal = equal;
            _written = _lost = false;
        }

        /// <summary>Whether the field still holds what this mod last wrote; dropping trusts this, so dependents gate on it.</summary>
        public bool Accepts(T current)
        {
            // Once lost, a receipt stays lost: later matches never restore it.
            if (!(_equal?.Invoke(current, _last) ?? EqualityComparer<T>.Default.Equals(current, _last)))
                _lost = true;
            return !_lost;
        }

        /// <summary>Record a value this mod has just written.</summary>
        public void Written(T current)
        {
            _last = current;
            _written = true;
        }

        /// <summary>True when this mod has written the field and it still holds that write.</summary>
        public bool Release(T current) => Accepts(current) && _written;
    }

    /// <summary>
    /// One value's eased, stacked hold on a game field. Every held change applies to the live field now but records
    /// the value the game wrote before the first of them; the field goes back to the newest survivor when one leaves
    /// and its time is up, and is left alone once the game has been proven to have replaced it.
    /// </summary>
    public sealed class FieldLeases<T> where T : struct
    {
        private readonly Func<T> _read;
        private readonly Action<T> _write;
        private readonly Func<T, T, float, T> _lerp;
        private readonly Func<T, T, bool>? _equal;
        private FieldReceipt<T> _receipt;
        private T _original;
        private T _from, _to;
        private float _seconds, _elapsed;
        private bool _live;
        private bool _moving;
        private readonly List<Entry> _stack = new List<Entry>();

        public FieldLeases(Func<T> read, Action<T> write, Func<T, T, float, T> lerp, Func<T, T, bool>? equal = null)
        {
            _read = read;
            _write = write;
            _lerp = lerp;
            _equal = equal;
        }

        public bool Live => _live;
        public bool Moving => _moving;
        /// <summary>The value the game itself holds: the live value while nothing is shown, the recorded one otherwise.</summary>
        public T Native => _live ? _original : _read();

        /// <summary>True while the live value is still this mod's own write and the hold may still be released.</summary>
        public bool Owns(Entry entry) => entry.Alive && _live && _receipt.Release(_read());

        /// <summary>Add a held value, replacing the entry's previous one; a null or dead entry is replaced by a new one.</summary>
        public Entry Hold(Entry entry, T value, float seconds)
        {
            if (entry != null && entry.Alive)
                _stack.Remove(entry);
            else
                entry = new Entry();
            // The original is captured only at the first hold, so stacked holds never record each
            // other's values as native.
            if (!_live)
            {
                _original = _read();
                _receipt = new FieldReceipt<T>(_original, _equal);
                _live = true;
            }
            entry.Value = value;
            entry.Alive = true;
            _stack.Add(entry);
            Go(seconds);
            return entry;
        }

        /// <summary>Drop an entry, easing back at the given rate; a dead one or a field the game has replaced changes nothing.</summary>
        public void Drop(Entry entry, float seconds)
        {
            if (!entry.Alive)
                return;
            entry.Alive = false;
            _stack.Remove(entry);
            if (!_live)
                return;
            if (_stack.Count == 0 && seconds <= 0f)
            {
                // The original is written back only if the field still holds this mod's write;
                // otherwise the game's value stands.
                if (_receipt.Release(_read()))
                    _write(_original);
                _live = _moving = false;
                return;
            }
            Go(seconds);
        }

        public void Tick(float deltaSeconds)
        {
            if (!_moving)
                return;
            _elapsed += Math.Max(0f, deltaSeconds);
            bool done = _elapsed >= _seconds;
            Apply(done ? _to : _lerp(_from, _to, _elapsed / _seconds));
            // An Apply that found the field replaced has abandoned everything, so nothing more is
            // done.
            if (!done || !_live)
                return;
            _moving = false;
            if (_stack.Count == 0)
                _live = false;
        }

        public void Abandon()
        {
            foreach (Entry e in _stack)
                e.Alive = false;
            _stack.Clear();
            _live = _moving = false;
        }

        private void Go(float seconds)
        {
            // Eases from whatever is live now, so a new hold mid-ease continues smoothly.
            _from = _read();
            _to = _stack.Count > 0 ? _stack[_stack.Count - 1].Value : _original;
            _seconds = seconds;
            _elapsed = 0f;
            _moving = seconds > 0f;
            if (_moving)
                return;
            Apply(_to);
            if (_live && _stack.Count == 0)
                _live = false;
        }

        private void Apply(T value)
        {
            // If the game has overwritten the field, all holds are dropped and the field is left
            // alone.
            if (!_receipt.Accepts(_read()))
            {
                Abandon();
                return;
            }
            _write(value);
            // The value is read back after writing, so a setter that clamps or rounds is still
            // recognised as this mod's write.
            _receipt.Written(_read());
        }

        /// <summary>A handle the caller keeps while its change is wanted: <see cref="Alive"/> is the only question asked of it.</summary>
        public sealed class Entry
        {
            internal T Value;
            public bool Alive { get; internal set; }
        }
    }
}
