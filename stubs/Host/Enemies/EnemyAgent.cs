// Stand-in for the game's Enemies.EnemyAgent (not the game): its animator, id, visibility culler
// and AI mode (what its alert state is read from), as plain fields the example sets.
using UnityEngine;

namespace Enemies
{
    public class EnemyAgent : MonoBehaviour
    {
        public ushort GlobalID;
        public bool Alive = true;
        public Animator Anim;
        public C_MovingCuller MovingCuller = new();
        public EnemyAI AI = new();
    }

    public class EnemyAI : Il2CppSystem.Object
    {
        public AgentMode Mode = AgentMode.Hibernate;
    }
}
