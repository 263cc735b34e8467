// Stand-in for the Unity engine's Animator, Avatar and RuntimeAnimatorController (not the engine):
// an avatar names the transform of each human bone; the animator finds those bones under itself by
// name and plays a controller's clip by sampling it on its own GameObject.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Avatar : Object
    {
        // Human bone -> the name of its transform under the animator (what the game's import set up).
        public readonly Dictionary<HumanBodyBones, string> human = new();

        public bool isHuman => human.Count > 0;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        AnimationClip _playing;
        float _time;

        public Avatar avatar { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorCullingMode cullingMode { get; set; }

        public float speed { get; set; } = 1f;

        public bool isHuman => avatar != null && avatar.isHuman;

        public Transform GetBoneTransform(HumanBodyBones bone) =>
            avatar != null && avatar.human.TryGetValue(bone, out var name) ? Named(transform, name) : null;

        static Transform Named(Transform t, string name)
        {
            if (t.name == name) return t;
            for (var i = 0; i < t.childCount; i++)
                if (Named(t.GetChild(i), name) is { } found) return found;
            return null;
        }

        public void Play(string stateName)
        {
            _playing = null;
            _time = 0f;
            if (runtimeAnimatorController != null)
                foreach (var clip in runtimeAnimatorController.animationClips)
                    if (clip.name == stateName) _playing = clip;
        }

        // The engine's animation step for this animator (the example calls it each frame).
        public void Update(float deltaTime)
        {
            if (!enabled || _playing == null) return;
            _time += deltaTime * speed;
            var length = _playing.length;
            _playing.SampleAnimation(gameObject, length > 0f ? _time % length : 0f);
        }
    }
}
