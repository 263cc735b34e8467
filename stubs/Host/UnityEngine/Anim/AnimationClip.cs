// Stand-in for the Unity engine's AnimationClip and legacy Animation (not the engine): a clip holds
// per-bone key tracks (local rotation, optionally local position) by path under the animated object,
// and SampleAnimation really poses those transforms at a time, interpolating between keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public sealed class Track
        {
            public string path;
            public float[] times;
            public Quaternion[] rotations;
            public Vector3[] positions;
        }

        public readonly List<Track> tracks = new();

        public float frameRate { get; set; } = 30f;

        public bool humanMotion { get; set; }

        public float length
        {
            get
            {
                var end = 0f;
                foreach (var track in tracks)
                    if (track.times.Length > 0) end = Mathf.Max(end, track.times[track.times.Length - 1]);
                return end;
            }
        }

        // The stand-in's way to give a clip its keys: times ascending, one rotation (and position, if any) per time.
        public void AddKeys(string path, float[] times, Quaternion[] rotations, Vector3[] positions = null) =>
            tracks.Add(new Track { path = path, times = times, rotations = rotations, positions = positions });

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var track in tracks)
            {
                var bone = track.path.Length == 0 ? go.transform : go.transform.Find(track.path);
                if (bone == null || track.times.Length == 0) continue;
                var times = track.times;
                var i = 0;
                while (i < times.Length - 1 && times[i + 1] <= time) i++;
                var j = Mathf.Min(i + 1, times.Length - 1);
                var t = j == i || times[j] <= times[i] ? 0f : Mathf.Clamp01((time - times[i]) / (times[j] - times[i]));
                if (track.rotations != null) bone.localRotation = Quaternion.Slerp(track.rotations[i], track.rotations[j], t);
                if (track.positions != null) bone.localPosition = Vector3.Lerp(track.positions[i], track.positions[j], t);
            }
        }
    }

    public class Animation : Behaviour
    {
    }
}
