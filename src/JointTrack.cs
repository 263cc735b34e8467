using UnityEngine;

namespace ForgeVisual
{
    // A handle to one run of a joint clip on a player's slot.
    public readonly struct JointTrack
    {
        private readonly JointPlayer _player;
        private readonly int _slot;
        private readonly int _generation;

        /// <summary>
        /// The generation taken at play time lets the player tell this run apart from later runs on
        /// the same slot.
        /// </summary>
        internal JointTrack(JointPlayer player, int slot, int generation) => (_player, _slot, _generation) = (player, slot, generation);

        // False once the run has ended, been stopped or been overtaken by a newer run on the same slot.
        public bool Playing => _player != null && _player.Live(_slot, _generation);
        /// <summary>
        /// Measured from the slot's start time in game time, so it is 0 once the run is no longer
        /// playing.
        /// </summary>
        public float Elapsed => Playing ? Time.time - _player.StartOf(_slot) : 0;

        public void Stop()
        {
            // Checking Playing first keeps an old handle from stopping a newer run that took over
            // the same slot.
            if (Playing) _player.StopSlot(_slot);
        }

        // Fades the run out over `seconds`.
        public void Stop(float seconds)
        {
            if (Playing) _player.FadeSlot(_slot, seconds);
        }

        // Moves the run to `elapsed` seconds in. False when there is nothing running to seek.
        public bool Seek(float elapsed)
        {
            if (!Playing) return false;
            _player.SeekSlot(_slot, elapsed);
            return true;
        }
    }
}
