using System;

namespace ForgeVisual
{
    // What a joint clip's run asks of it: where in the clip it starts, whether it loops, an optional joint mask, the weight it layers at, and how long it fades in and out.
    public readonly struct JointPlayback
    {
        /// <summary>
        /// Only weight is checked; start and fade times are stored as given.
        /// </summary>
        public JointPlayback(float start, bool loop = false, JointMask mask = null, float weight = 1f, float fadeIn = 0f, float fadeOut = 0f)
        {
            // The negated range check also rejects NaN, which fails both comparisons.
            if (!(weight >= 0 && weight <= 1)) throw new ArgumentOutOfRangeException(nameof(weight), "A track weight is from 0 to 1.");
            Start = start;
            Loop = loop;
            Mask = mask;
            Weight = weight;
            FadeIn = fadeIn;
            FadeOut = fadeOut;
        }

        public float Start { get; }
        public bool Loop { get; }
        public JointMask Mask { get; }
        public float Weight { get; }
        public float FadeIn { get; }
        public float FadeOut { get; }
    }
}
