// The game's part: a humanoid body as the game imports one, for the local player's two bodies and
// any other body. Bones named after the clip rig's joints at rest (game axes) under an Animator
// whose Avatar maps the human bones; skinned meshes ("Torso" over every bone, "Arms", "Head"), one
// vertex a bone, bind poses at rest. Built from ForgeVisual's public members only.
using System;
using System.Linq;
using ForgeVisual;
using RootMotion.FinalIK;
using UnityEngine;

namespace Example;

public sealed class Humanoid
{
    public readonly GameObject Root;
    public readonly Animator Animator;
    public readonly Transform[] Bones = new Transform[ClipRig.Count];
    public readonly SkinnedMeshRenderer Torso, Arms, Head;

    static readonly string[] Human = ("Hips LeftUpperLeg LeftLowerLeg LeftFoot RightUpperLeg RightLowerLeg RightFoot Spine Chest UpperChest "
        + "LeftShoulder LeftUpperArm LeftLowerArm LeftHand RightShoulder RightUpperArm RightLowerArm RightHand Neck Head").Split(' ');

    // The body's proportions: each bone's length from its parent (the hips' is their height), laid
    // along the clip rig's rest directions.
    static readonly float[] Length = { ClipRig.HipHeight, 0.1f, 0.49f, 0.44f, 0.1f, 0.49f, 0.44f, 0.11f, 0.11f, 0.11f,
        0.19235f, 0.18f, 0.33f, 0.29f, 0.19235f, 0.18f, 0.33f, 0.29f, 0.27613f, 0.1f };

    // A bone's rest place from its parent (the hips' from the root).
    public static Vector3 Offset(int joint)
    {
        int up = ClipRig.Parent[joint];
        if (up < 0) return new Vector3(0f, Length[0], 0f);
        var direction = ClipRig.RestDirection(up, joint);
        return new Vector3(direction.X, direction.Y, direction.Z) * Length[joint];
    }

    public static Vector3 Rest(int joint) => ClipRig.Parent[joint] < 0 ? Offset(joint) : Rest(ClipRig.Parent[joint]) + Offset(joint);

    // tweak moves bones before the bind poses are taken.
    public Humanoid(string name, Transform parent, Action<Transform[]> tweak = null)
    {
        Root = new GameObject(name);
        Root.transform.SetParent(parent, false);
        Animator = Root.AddComponent<Animator>();
        Animator.avatar = new Avatar { name = name + ".avatar" };
        for (int j = 0; j < ClipRig.BodyCount; j++)
        {
            int up = ClipRig.Parent[j];
            var bone = Bones[j] = new GameObject(ClipRig.Names[j]).transform;
            bone.SetParent(up < 0 ? Root.transform : Bones[up], false);
            bone.localPosition = Offset(j);
            Animator.avatar.human[Enum.Parse<HumanBodyBones>(Human[j])] = ClipRig.Names[j];
        }
        tweak?.Invoke(Bones);
        Torso = Skin(Root.transform, "Torso", Bones.Take(20).ToArray());
        Arms = Skin(Root.transform, "Arms", Bones.Skip(10).Take(8).ToArray());
        Head = Skin(Root.transform, "Head", new[] { Bones[18], Bones[19] });
    }

    public Transform this[int joint] => Bones[joint];

    public static SkinnedMeshRenderer Skin(Transform under, string name, Transform[] bones)
    {
        var go = new GameObject(name);
        go.transform.SetParent(under, false);
        var skin = go.AddComponent<SkinnedMeshRenderer>();
        var mesh = new Mesh { name = name + ".mesh" };
        mesh.vertices = bones.Select(b => go.transform.InverseTransformPoint(b.position)).ToArray();
        mesh.boneWeights = bones.Select((_, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
        mesh.triangles = Enumerable.Range(0, bones.Length / 3 * 3).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray();
        skin.sharedMesh = mesh;
        skin.bones = bones;
        return skin;
    }

    // An arm's LimbIK from its upper arm to its hand.
    public LimbIK Limb(int upper)
    {
        var ik = Root.AddComponent<LimbIK>();
        ik.solver = new IKSolverLimb();
        (ik.solver.bone1.transform, ik.solver.bone2.transform, ik.solver.bone3.transform) = (Bones[upper], Bones[upper + 1], Bones[upper + 2]);
        return ik;
    }
}
