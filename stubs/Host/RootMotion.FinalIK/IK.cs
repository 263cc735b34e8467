// Stand-in for the FinalIK library's components and solvers the game uses (not FinalIK): Behaviours
// with an enabled flag and solvers holding their bones, target and weight; no solving is done.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolver
    {
        public float IKPositionWeight = 1f;

        public class Point
        {
            public Transform transform;
        }

        public class Bone : Point
        {
        }
    }

    public class IKSolverTrigonometric : IKSolver
    {
        public Transform target;
        public TrigonometricBone bone1 = new();
        public TrigonometricBone bone2 = new();
        public TrigonometricBone bone3 = new();

        public class TrigonometricBone : Bone
        {
        }
    }

    public class IKSolverLimb : IKSolverTrigonometric
    {
    }

    public class IKSolverAim : IKSolver
    {
    }

    public class IKSolverLookAt : IKSolver
    {
    }

    public abstract class IK : MonoBehaviour
    {
    }

    public class LimbIK : IK
    {
        public IKSolverLimb solver = new();
    }

    public class AimIK : IK
    {
        public IKSolverAim solver = new();
    }

    public class LookAtIK : IK
    {
        public IKSolverLookAt solver = new();
    }
}
