using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ForgeVisual
{
    /// <summary>
    /// A fixed stack of camera shakes. Several live at once (a swing, a whiff, a block), each held
    /// as an amplitude that falls to nothing over its seconds. A new shake is clipped to whatever
    /// room the cap has left above the shakes still running, and takes the slot whose shake has
    /// the least left to spend. Everything here works in the units the shake is given in, so the
    /// file stays about time and amounts.
    /// </summary>
    internal sealed class ShakeStack
    {
        readonly float[] _start;
        readonly float[] _seconds;
        readonly float[] _amplitude;

        internal ShakeStack(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), "A stack holds at least one shake.");
            _start = new float[capacity];
            _seconds = new float[capacity];
            _amplitude = new float[capacity];
        }

        /// <summary>The total the slots have asked for at that instant, each one falling off over its seconds.</summary>
        internal float Live(float now)
        {
            float sum = 0f;
            for (int i = 0; i < _amplitude.Length; i++) sum += Share(i, now);
            return sum;
        }

        /// <summary>
        /// Books the shake and says how strong it is allowed to be. Reports zero when nothing more
        /// is wanted (the sum is already at the cap).
        /// </summary>
        internal float Admit(float now, float amplitude, float seconds, float cap)
        {
            // The negated comparisons also turn NaN away, since NaN compares false with
            // everything.
            if (!(amplitude > 0f) || !(seconds > 0f) || !(cap > 0f)) return 0f;
            // Worked number: cap 1, live 0.7, asked 0.5, so room is 0.3 and the shake is booked
            // and reported at 0.3.
            float room = cap - Live(now);
            if (room <= 0f) return 0f; // the shakes already running are at the cap

            // The new shake may only add what the cap still has room for.
            float born = Math.Min(amplitude, room);

            // A slot is free, or the least of the live ones goes — at its smallest, so losing it
            // costs the sum as little as it can.
            int replaced = 0;
            // Starting at MaxValue means the first slot always wins the comparison, so a slot is
            // always chosen; an empty or spent slot reads zero and wins over any shake still
            // running, the lowest index among equals.
            float least = float.MaxValue;
            for (int i = 0; i < _amplitude.Length; i++)
            {
                float left = Share(i, now);
                if (left < least) { least = left; replaced = i; }
            }

            // The replaced shake's remaining share simply vanishes from the sum; the new one is
            // not topped up to make up for it.
            _start[replaced] = now;
            _seconds[replaced] = seconds;
            _amplitude[replaced] = born;
            return born;
        }

        /// <summary>Drops whatever the stack is still spending.</summary>
        internal void Clear() => Array.Clear(_amplitude);

        float Share(int i, float now)
        {
            // A slot never taken, or emptied by Clear, has amplitude zero, so it counts nothing
            // even though its start and seconds still hold old values.
            if (_amplitude[i] <= 0f) return 0f; // an empty slot has never spoken, whatever now is
            float age = now - _start[i];
            // A start later than now counts as just begun, so a shake never reads above its own
            // amplitude.
            if (age < 0f) age = 0f;
            // Linear fall-off: amplitude 0.8 over 2 s is worth 0.4 one second in, and nothing from
            // two seconds on.
            return age >= _seconds[i] ? 0f : _amplitude[i] * (1f - age / _seconds[i]);
        }
    }

    /// <summary>
    /// A fixed set of slots a handful of long-lived things take turns holding. A free slot is
    /// given first; when the set is full, the lowest-priority unpinned owner below the newcomer's
    /// priority is displaced, the longest-held one among equals. Every hand-over moves the slot's
    /// generation on. Purely about timing and whom-for, never about what the slot drives.
    /// </summary>
    internal sealed class SlotBook
    {
        readonly bool[] _live;
        readonly bool[] _pinned;
        readonly int[] _priority;
        readonly int[] _generation;
        readonly long[] _started;
        long _sequence;
        int _scan;

        internal SlotBook(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), "A pool holds at least one item.");
            _live = new bool[capacity];
            _pinned = new bool[capacity];
            _priority = new int[capacity];
            _generation = new int[capacity];
            _started = new long[capacity];
        }

        internal int Capacity => _live.Length;
        internal int LiveCount { get; private set; }
        internal bool Live(int slot) => _live[slot];
        internal int Generation(int slot) => _generation[slot];

        /// <summary>
        /// A slot for the owner with this priority. <paramref name="pinned"/> keeps the slot from
        /// being taken away until it is unpinned or freed. Returns -1 when no slot is free and none
        /// is both unpinned and of lower priority. The losing owner polls <see cref="Live"/>, or
        /// compares <see cref="Generation"/> against the one it remembered, before touching a slot.
        /// </summary>
        internal int Take(int priority, bool pinned, out bool replaced)
        {
            replaced = false;
            int capacity = _live.Length;

            // A free slot costs nothing to give and needs no asking.
            for (int k = 0; k < capacity; k++)
            {
                // The search starts after the last slot handed out, so free slots are used round
                // in turn instead of always the lowest index.
                int i = (_scan + k) % capacity;
                if (_live[i]) continue;
                _scan = (i + 1) % capacity;
                Start(i, priority, pinned);
                // LiveCount only grows when a free slot is filled; a displacement leaves the count
                // as it was.
                LiveCount++;
                return i;
            }

            // Otherwise the lowest-priority unpinned owner goes, the oldest among equals.
            int pick = -1;
            for (int i = 0; i < capacity; i++)
            {
                // Strictly lower priority only: an owner of equal priority is never displaced, so
                // equals are refused once the set is full.
                if (_pinned[i] || _priority[i] >= priority) continue;
                // The sequence number stands in for age, so among equal priorities the one started
                // earliest goes.
                if (pick < 0 || _priority[i] < _priority[pick]
                             || (_priority[i] == _priority[pick] && _started[i] < _started[pick]))
                    pick = i;
            }
            if (pick < 0) return -1;
            // The slot's generation moves on in Start, which is what the displaced owner checks
            // against.
            replaced = true;
            Start(pick, priority, pinned);
            return pick;
        }

        internal void Free(int slot)
        {
            // Freeing a slot that is not live changes nothing, so freeing twice neither bumps the
            // generation again nor drives LiveCount below zero.
            if (!_live[slot]) return;
            _live[slot] = false;
            _pinned[slot] = false;
            // Freeing moves the generation on too, so an owner holding the old value sees the
            // change even if the slot is taken again later.
            _generation[slot]++;
            LiveCount--;
        }

        /// <summary>Lets the slot be taken away again.</summary>
        internal void Unpin(int slot) => _pinned[slot] = false;

        internal void Clear()
        {
            for (int i = 0; i < _live.Length; i++) Free(i);
        }

        void Start(int slot, int priority, bool pinned)
        {
            _live[slot] = true;
            _pinned[slot] = pinned;
            _priority[slot] = priority;
            _generation[slot]++;
            // A running counter rather than a clock, so two slots taken in the same frame still
            // have a strict order.
            _started[slot] = ++_sequence;
        }
    }

    /// <summary>
    /// A fixed set of scorch marks, each alive for a while. When the set is full the one that has
    /// lived longest is reused. Every reuse moves the slot's generation on, which is how queued
    /// work knows the mark it started for is gone.
    /// </summary>
    internal sealed class DecalSlots
    {
        readonly bool[] _live;
        readonly int[] _generation;
        readonly long[] _started;
        long _sequence;

        internal DecalSlots(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), "A set of marks holds at least one.");
            _live = new bool[capacity];
            _generation = new int[capacity];
            _started = new long[capacity];
        }

        internal int Capacity => _live.Length;
        internal int LiveCount { get; private set; }
        internal bool Live(int slot) => _live[slot];
        internal int Generation(int slot) => _generation[slot];

        /// <summary>
        /// A free mark, or failing that the oldest one. Returns the slot; its
        /// <see cref="Generation"/> then tells a pending callback whether what it was started for
        /// is still what the slot holds.
        /// </summary>
        internal int Take()
        {
            int oldest = -1;
            for (int i = 0; i < _live.Length; i++)
            {
                // A free slot ends the search at once; otherwise the lowest sequence number, the
                // mark started first, is reused.
                if (!_live[i]) { oldest = i; break; }
                if (oldest < 0 || _started[i] < _started[oldest]) oldest = i;
            }
            // Reusing a live mark leaves LiveCount unchanged; only filling a free one adds to it.
            if (!_live[oldest]) LiveCount++;
            _live[oldest] = true;
            // Bumped on every take, so a callback holding the generation from before a reuse fails
            // Current.
            _generation[oldest]++;
            _started[oldest] = ++_sequence;
            return oldest;
        }

        /// <summary>
        /// Whether the slot still holds what the generation was taken for. False once the mark has
        /// ended or been reused, and false for a slot that is not live.
        /// </summary>
        internal bool Current(int slot, int generation)
            => slot >= 0 && slot < _live.Length && _live[slot] && _generation[slot] == generation;

        internal void End(int slot)
        {
            if (!_live[slot]) return;
            _live[slot] = false;
            // Ending also bumps the generation, so Current is false even if a stale caller somehow
            // sees the slot live again.
            _generation[slot]++;
            LiveCount--;
        }

        internal void Clear()
        {
            for (int i = 0; i < _live.Length; i++) End(i);
        }
    }

    /// <summary>How long a scorch mark keeps its colour, before it starts to fade.</summary>
    internal static class DecalMath
    {
        /// <summary>
        /// The fraction of a mark's life for which it shows at full strength, given how long it
        /// lives and how long it takes to fade. A fade as long as the mark itself, or longer,
        /// leaves no time at full strength.
        /// </summary>
        internal static float Hold(float life, float fade)
        {
            if (!(life > 0f)) return 0f;
            // No fade, or a NaN fade, means the whole life is at full strength.
            if (!(fade > 0f)) return 1f;
            // Worked number: life 10, fade 2 gives 0.8 at full strength; fade 12 would give -0.2,
            // held at 0.
            float hold = 1f - fade / life;
            return hold < 0f ? 0f : hold;
        }

        /// <summary>
        /// How long after it is laid a mark is clear: its life, held to at least 0.01 s as
        /// SpritePool.Start holds every sprite's life.
        /// </summary>
        internal static float Clears(float life) => Math.Max(0.01f, life);
    }

    /// <summary>Which slot a newly lit light takes once every light the mod can have lit is lit.</summary>
    internal static class LightSlots
    {
        /// <summary>
        /// A free slot, or failing that the unheld light that ends soonest. -1 when every light is
        /// held and someone has to be refused.
        /// </summary>
        internal static int Pick(bool[] used, bool[] held, float[] ends, float now)
        {
            for (int i = 0; i < used.Length; i++)
                if (!used[i]) return i;

            int chosen = -1;
            float soonest = float.MaxValue;
            for (int i = 0; i < used.Length; i++)
            {
                // Held lights are never chosen; if every light is held the result stays -1.
                if (held[i]) continue;
                // A light already past its end has a negative time left and is chosen before any
                // still running.
                float left = ends[i] - now;
                if (left < soonest) { soonest = left; chosen = i; }
            }
            return chosen;
        }

        /// <summary>
        /// How lit the flash is at the given age while it is blinking: 1 in the first half of each
        /// beat, 0 in the second. Rate <= 0 keeps the flash lit.
        /// </summary>
        internal static float Blink(float age, float rate)
        {
            if (!(rate > 0f)) return 1f;
            // Worked number: rate 2 and age 0.3 give a phase of 0.6, in the second half of the
            // beat, so 0.
            return (age * rate) - MathF.Floor(age * rate) < 0.5f ? 1f : 0f;
        }
    }

    /// <summary>
    /// What one slot of a surface should look like. Tint and GlowColor, when absent, leave that
    /// part to the appearance the slot belongs to. Invisible is tri-state: absent leaves it to the
    /// appearance, present sets it. Colours are RGBA in [0,1].
    /// </summary>
    public sealed record SurfaceSlot(int Index, float[] Tint, float[] GlowColor, float GlowBrightness, bool? Invisible);

    /// <summary>
    /// What one surface should look like. Tint multiplies the colour the surface already has;
    /// GlowColor, when set, replaces the glow; an absent value leaves that part alone. Colours are
    /// RGBA in [0,1]. Slots, where present, are per-slot overrides: in list order, first match
    /// wins, and a slot with no entry falls back to this appearance as a whole.
    /// </summary>
    public sealed record SurfaceAppearance(
        float[]? Tint,
        float[]? GlowColor,
        float GlowBrightness,
        bool? Invisible = null,
        IReadOnlyList<SurfaceSlot>? Slots = null)
    {
        public const int MaximumSlots = 64;

        /// <summary>Whether this one makes the surface invisible.</summary>
        public bool ShadowOnly => Invisible == true;

        /// <summary>Nothing at all to change — leave the renderer exactly as it is.</summary>
        public bool Empty => Tint == null && GlowColor == null && Invisible == null && (Slots == null || Slots.Count == 0);

        /// <summary>
        /// <paramref name="outer"/> painted over <paramref name="inner"/>: where the outer value
        /// is absent, the inner one shows through.
        /// </summary>
        public static SurfaceAppearance? Over(SurfaceAppearance? outer, SurfaceAppearance? inner)
        {
            if (outer == null) return inner;
            if (inner == null) return outer;
            return new SurfaceAppearance(
                Tint: outer.Tint ?? inner.Tint,
                GlowColor: outer.GlowColor ?? inner.GlowColor,
                GlowBrightness: outer.GlowColor != null ? outer.GlowBrightness : inner.GlowBrightness,
                Invisible: outer.Invisible ?? inner.Invisible,
                Slots: outer.Slots ?? inner.Slots);
        }

        /// <summary>
        /// What this appearance says for one slot: the first slot entry with that index, with any
        /// part it leaves absent filled from this appearance. With no entry for the slot, the
        /// appearance as it stands; an appearance with no overrides is returned unchanged. The
        /// result never carries an override list of its own.
        /// </summary>
        public SurfaceAppearance ForSlot(int index)
        {
            // Only the first entry with a matching index is used; later duplicates are ignored.
            if (Slots != null)
                foreach (SurfaceSlot slot in Slots)
                    if (slot.Index == index)
                        return new SurfaceAppearance(
                            Tint: slot.Tint ?? Tint,
                            GlowColor: slot.GlowColor ?? GlowColor,
                            GlowBrightness: slot.GlowColor != null ? slot.GlowBrightness : GlowBrightness,
                            Invisible: slot.Invisible ?? Invisible);
            // The copy drops the override list, so a result for one slot can never be asked again
            // for another slot's override.
            return Slots != null
                ? new SurfaceAppearance(Tint, GlowColor, GlowBrightness, Invisible)
                : this;
        }

        /// <summary>
        /// A text key that comes out the same for appearances with the same values, including
        /// those of every slot override, in order.
        /// </summary>
        public string Key()
        {
            // MaximumSlots is only the starting buffer size here; the builder grows past it.
            var text = new StringBuilder(MaximumSlots);
            Append(text, Tint, GlowColor, GlowBrightness, Invisible);
            if (Slots != null)
                foreach (SurfaceSlot slot in Slots)
                {
                    text.Append('|').Append(slot.Index.ToString(CultureInfo.InvariantCulture)).Append(':');
                    Append(text, slot.Tint, slot.GlowColor, slot.GlowBrightness, slot.Invisible);
                }
            return text.ToString();
        }

        static void Append(StringBuilder text, float[]? tint, float[]? glow, float brightness, bool? invisible)
        {
            void Colour(float[]? value)
            {
                if (value == null) { text.Append('-'); return; }
                // Round-trip formatting with the invariant culture keeps the key the same on every
                // machine and tells apart floats that print alike at lower precision.
                foreach (float part in value) text.Append(part.ToString("R", CultureInfo.InvariantCulture)).Append(',');
            }
            Colour(tint);
            text.Append('/');
            Colour(glow);
            // Brightness is written only with a glow colour, matching Over and ForSlot, which
            // ignore it otherwise.
            if (glow != null) text.Append('x').Append(brightness.ToString("R", CultureInfo.InvariantCulture));
            // Three marks keep absent, invisible and shown apart, so a tri-state change always
            // changes the key.
            text.Append('/').Append(invisible == null ? "-" : invisible.Value ? "i" : "s");
        }
    }
}
