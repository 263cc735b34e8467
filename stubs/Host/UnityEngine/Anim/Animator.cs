// Stand-in for the Unity engine's Animator, Avatar and RuntimeAnimatorController (not the engine):
// an avatar names the transform of each human bone; the animator finds those bones under itself by
// name.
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
        public Avatar avatar { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorCullingMode cullingMode { get; set; }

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
    }
}
