using System;
using System.Collections.Generic;
using RootMotion.FinalIK;
using UnityEngine;

namespace ForgeVisual;

// Switches off the FinalIK solvers and soft-IK weights that would move the
// joints a held model is parented to, and puts them back the way they were.
// Solvers are found by their IL2CPP type, so ones added elsewhere are covered
// without being named.
internal sealed class IkPause
{
	internal static readonly IkPause None = new([], [], null);

	private const int Joints = ClipRig.Joints;

	private readonly Behaviour[] _solvers;

	// The joints each solver drives, indexed the same way as covered.
	private readonly bool[][] _moves;
	private readonly bool[] _were;

	// The soft-IK layer, whose arm, aim and look weights are zeroed and restored too.
	private readonly Player.PlayerSyncIK _sync;
	private bool _syncWas;
	private bool _heldLeft, _heldRight, _heldAim;
	private float _left, _right, _aim, _look;
	private bool _held;
	private readonly bool[] _holdJoints = new bool[Joints];

	private IkPause(Behaviour[] solvers, bool[][] moves, Player.PlayerSyncIK sync)
	{
		_solvers = solvers;
		_moves = moves;
		_were = new bool[solvers.Length];
		_sync = sync;
	}

	private static readonly int[] Spine = [7, 8, 9, 18, 19];

	// bones is indexed the same way as covered; null counts every solver as
	// moving every joint.
	internal static IkPause Of(Player.PlayerAgent agent, Transform[] bones)
	{
		var solvers = Solvers(agent);
		var moves = new bool[solvers.Length][];
		for (int j = 0; j < solvers.Length; j++)
		{
			bool[] move = moves[j] = new bool[Joints];
			// With no bone map every solver counts as touching any covered joint, so any hold
			// switches all of them off.
			if (bones == null) { Array.Fill(move, true); continue; }
			var limb = solvers[j].TryCast<LimbIK>();
			if (limb != null && limb.solver != null)
			{
				// A limb solver moves the bones it is set up on, and a lower
				// joint of an arm takes the top of that arm with it.
				foreach (var point in new[] { limb.solver.bone1, limb.solver.bone2, limb.solver.bone3 })
					for (int b = 0; b < Joints; b++)
						if (point?.transform != null && bones[b] != null && point.transform.Pointer == bones[b].Pointer) move[b] = true;
				// Joints 11 to 13 pull joint 10 along, and 15 to 17 pull joint 14, matching the
				// left and right arm ranges used for the soft-IK weights in Hold.
				if (move[11] || move[12] || move[13]) move[10] = true;
				if (move[15] || move[16] || move[17]) move[14] = true;
				continue;
			}
			// An aim or look solver turns the spine.
			string type = solvers[j].GetIl2CppType().Name;
			if (type == "AimIK" || type == "LookAtIK")
				foreach (int s in Spine) move[s] = true;
			// Anything else is taken to move every joint.
			else for (int b = 0; b < Joints; b++) move[b] = true;
		}
		var sync = agent.SyncIK;
		return new IkPause(solvers, moves, sync != null && !sync.WasCollected ? sync : null);
	}

	// Every FinalIK behaviour and the soft-IK layer under the agent, its body
	// animator and its soft-IK component, each taken once.
	internal static Behaviour[] Solvers(Player.PlayerAgent agent)
	{
		var found = new List<Behaviour>();
		var seen = new HashSet<long>();
		AddSolvers(agent, found, seen);
		AddSolvers(agent.AnimatorBody, found, seen);
		AddSolvers(agent.SyncIK, found, seen);
		return found.ToArray();
	}

	private static void AddSolvers(Component root, List<Behaviour> found, HashSet<long> seen)
	{
		if (root == null || root.WasCollected) return;
		foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
		{
			var type = behaviour.GetIl2CppType();
			// A null namespace counts as empty, so types outside any namespace are matched only by
			// the PlayerSyncIK name.
			if ((type.Namespace ?? "").StartsWith("RootMotion.FinalIK", StringComparison.Ordinal) || type.Name == "PlayerSyncIK")
				if (seen.Add(behaviour.Pointer)) found.Add(behaviour);
		}
	}

	// Switches off exactly what moves the covered joints; holding the same
	// joints again changes nothing.
	internal void Hold(float[] covered)
	{
		// Releasing before a changed hold restores every solver and weight first, so the recorded
		// states are never the ones this pause itself set.
		if (_held && SameJoints(covered)) return;
		Release();
		_held = true;
		// covered must have at least 50 entries; a shorter array throws here.
		for (int j = 0; j < _holdJoints.Length; j++) _holdJoints[j] = covered[j] > 0f;
		// Joint 0 covered marks the hold as two-handed.
		bool twoHanded = covered[0] > 0f;
		for (int i = 0; i < _solvers.Length; i++)
		{
			var solver = _solvers[i];
			// Cleared for every solver, so Release only re-enables what this hold switched off,
			// never ones that were already off.
			_were[i] = false;
			if (solver == null || solver.WasCollected || !solver.enabled) continue;
			// The soft-IK layer is only switched off for a two-handed hold.
			bool isSync = _sync != null && solver.Pointer == _sync.Pointer;
			// The soft-IK component is matched by pointer and judged by two-handedness alone, not
			// by the joints it moves.
			if (isSync ? !twoHanded : !Touches(_moves[i], covered)) continue;
			_were[i] = true;
			solver.enabled = false;
		}
		// The solvers stay off with _held set even when the soft-IK layer is gone, and Release
		// still re-enables them.
		if (_sync == null || _sync.WasCollected) return;

		_syncWas = twoHanded && _sync.IsEnabled();
		if (_syncWas) _sync.Disable();

		_heldLeft = Any(covered, 10, 13);
		_heldRight = Any(covered, 14, 17);
		_heldAim = Touches(Spine, covered);
		if (_heldLeft) { _left = _sync.m_leftArmWeightTarget; _sync.SetLeftArmWeight(0f); }
		// The right arm's current solver weight is kept rather than a target, and 0 when it has no
		// solver.
		if (_heldRight) { _right = _sync.m_rightArmSolver != null ? _sync.m_rightArmSolver.IKPositionWeight : 0f; _sync.SetRightArmWeight(0f); }
		// The targets are kept so Release can put them back.
		if (_heldAim) { _aim = _sync.m_aimWeightTarget; _look = _sync.m_lookWeightTarget; _sync.SetAimWeight(0f); _sync.SetLookWeight(0f); }
	}

	private bool SameJoints(float[] covered)
	{
		for (int j = 0; j < _holdJoints.Length; j++)
			if (_holdJoints[j] != (covered[j] > 0f)) return false;
		return true;
	}

	private static bool Touches(int[] joints, float[] covered)
	{
		foreach (int j in joints) if (covered[j] > 0f) return true;
		return false;
	}

	internal void Release()
	{
		if (!_held) return;
		_held = false;
		for (int i = 0; i < _solvers.Length; i++)
		{
			var solver = _solvers[i];
			if (!_were[i] || solver == null || solver.WasCollected) continue;
			solver.enabled = true;
		}
		if (_sync == null || _sync.WasCollected) return;
		if (_heldLeft) _sync.SetLeftArmWeight(_left);
		if (_heldRight) _sync.SetRightArmWeight(_right);
		if (_heldAim) { _sync.SetAimWeight(_aim); _sync.SetLookWeight(_look); }
		// Re-enabled after its weights are restored, so it resumes with the saved values.
		if (_syncWas) _sync.Enable();
		_syncWas = _heldLeft = _heldRight = _heldAim = false;
	}

	private static bool Touches(bool[] moves, float[] covered)
	{
		for (int j = 0; j < moves.Length; j++) if (moves[j] && covered[j] > 0f) return true;
		return false;
	}

	private static bool Any(float[] covered, int from, int to)
	{
		for (int j = from; j <= to; j++) if (covered[j] > 0f) return true;
		return false;
	}
}
