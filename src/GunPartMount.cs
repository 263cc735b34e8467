using System;
using System.Collections.Generic;
using System.IO;
using Gear;
using Player;
using RootMotion.FinalIK;
using UnityEngine;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;

namespace ForgeVisual;

/// <summary>
/// Fits a gun part onto a game gun's holder so the game's muzzle, aim direction and left hand
/// follow the part's own mount points.
///
/// The holder's and the weapon's muzzle, sight-look and left hand anchors are re-pointed at
/// transforms that sit at the part's points, and the wielding player's left arm IK is aimed at the
/// left hand proxy. The proxy follows the gun's own grip and left hand nodes through
/// <see cref="GunPose" />.
///
/// On release every anchor that still points at the part is handed back to what it pointed at
/// before, and the part's transforms are destroyed.
/// </summary>
public sealed class GunPartMount
{
    private readonly GearPartHolder _holder;
    /// <summary>
    /// The holder's native pointer is kept so Release can still find its entry in ByHolder after
    /// the holder has been collected.
    /// </summary>
    private readonly IntPtr _holderPointer;
    private readonly Transform _holderTransform;

    // Shown part geometry: the whole model, a muzzle helper placed at the part's Muzzle point, a
    // helper at its Sight point, and the left hand proxy.
    private readonly Transform _model;
    private readonly Transform _muzzle;
    private readonly Transform _sight;
    private readonly Transform _leftProxy;

    // What the anchors pointed at before the part took over.
    private ItemEquippable _weapon;
    private Transform _nativeMuzzle;
    private Transform _nativeSight;
    private Transform _nativeLeft;
    private Transform _weaponMuzzle;
    private Transform _weaponSight;
    private Transform _weaponLeft;
    private Transform _syncLeft;

    // The PlayerSyncIK that owns the hand IK for this gun, and the transform it solved toward before
    // the part took over.
    private PlayerSyncIK _sync;

    // The gun's own grip and left hand nodes and the rests the part's hand proxy follows them on:
    // <see cref="_targetRest" /> is where the proxy stands when the gun's nodes are at their rests.
    private Transform _donorGrip;
    private Transform _donorLeft;
    private GunFrame _gripRest;
    private GunFrame _leftRest;
    private GunFrame _targetRest;

    private GunPartMount(GearPartHolder holder, Transform model, Transform muzzle, Transform sight, Transform leftProxy)
    {
        _holder = holder;
        _holderPointer = holder.Pointer;
        _holderTransform = holder.transform;
        _model = model;
        _muzzle = muzzle;
        _sight = sight;
        _leftProxy = leftProxy;
    }

    /// <summary>
    /// A mount whose holder or model has been collected counts as dead; Of hides it and TickAll
    /// releases it.
    /// </summary>
    private bool Alive => _holder != null && !_holder.WasCollected && _model != null && !_model.WasCollected;

    /// <summary>The mount fitted to <paramref name="holder"/>, or null when that gun carries none.</summary>
    public static GunPartMount? Of(GearPartHolder? holder)
    {
        // Keyed by the native pointer, so a fresh managed wrapper for the same holder finds the
        // same mount.
        if (holder == null || !ByHolder.TryGetValue(holder.Pointer, out GunPartMount mount)) return null;
        return mount.Alive ? mount : null;
    }

    /// <summary>
    /// Fits <paramref name="model"/> onto <paramref name="holder"/>, repointing the game's native
    /// visuals at transforms that sit at <paramref name="points"/> on the part's own model
    /// (an unset point leaves its native anchor alone).
    /// </summary>
    public static GunPartMount Create(GearPartHolder holder, Transform model, GunPartPoint points, string name)
    {
        if (holder == null || holder.WasCollected) throw new ArgumentNullException(nameof(holder));
        if (model == null) throw new ArgumentNullException(nameof(model));

        // One part per gun: fitting again replaces the old part.
        Of(holder)?.Release();

        ItemEquippable? weapon = holder.GetComponentInParent<ItemEquippable>();
        GunNodes nodes = GunNodes.Of(holder, weapon);
        // The gun needs its grip, and the matching anchor for each hand or muzzle point of the part.
        if (nodes.RightHand == null || (nodes.LeftHand == null && points.LeftHand != null) ||
            (nodes.Muzzle == null && points.Muzzle != null))
            throw new InvalidDataException($"The game gun has no node for the points of {name} (it is not assembled yet).");

        Transform? muzzle = GunMount.PlaceSocket(model, null, GunNodes.MuzzleSocket, points.Muzzle, name);
        Transform? sight = GunMount.PlaceSocket(model, null, GunNodes.SightSocket, points.Sight, name);
        // Nodes.Muzzle is non-null here: a muzzle socket exists only when points.Muzzle is set,
        // and the check above throws if the gun then lacks a muzzle node.
        if (muzzle != null) muzzle.rotation = nodes.Muzzle!.rotation;
        if (sight != null && nodes.Sight != null) sight.rotation = nodes.Sight.rotation;

        Transform? leftProxy = null;
        if (points.LeftHand != null)
        {
            leftProxy = new GameObject(name + ".LeftHandIK").transform;
            // Parented to the holder so its local frame matches the holder-space frames the hand
            // pose is computed in.
            leftProxy.SetParent(holder.transform, false);
        }

        GunPartMount mount = new(holder, model, muzzle, sight, leftProxy);
        if (points.LeftHand != null)
        {
            Vector3 hold = points.LeftHand.Value;
            mount._donorGrip = nodes.RightHand!;
            mount._donorLeft = nodes.LeftHand!;
            mount._gripRest = GunMount.Frame(holder.transform, nodes.RightHand!);
            mount._leftRest = GunMount.Frame(holder.transform, nodes.LeftHand!);
            // The part's left hand point goes from model space to world and then into holder
            // space, the space all rests and poses here use.
            UnityEngine.Vector3 hand = holder.transform.InverseTransformPoint(model.TransformPoint(new UnityEngine.Vector3(hold.X, hold.Y, hold.Z)));
            // The wrist sits offset from the touch point by the palm rule turned with the left
            // hand's rest rotation, so the IK target is the wrist, not the fingertip contact.
            Vector3 palm = GunHold.WristFromTouch(GunMount.Rules.LeftPalm, mount._leftRest.Rotation);
            mount._targetRest = new GunFrame(new Vector3(hand.x, hand.y, hand.z) + palm, mount._leftRest.Rotation);
        }
        // Capture must run before Bind, or the remembered anchors would already be the part's
        // transforms.
        mount.Capture(weapon);
        try { mount.Bind(); mount.Step(); }
        catch
        {
            // On a failed bind everything already re-pointed is rolled back and the new transforms
            // destroyed, so a throwing Create leaves the gun as it was and registers nothing.
            mount.Restore();
            mount.DestroySockets();
            throw;
        }
        ByHolder[holder.Pointer] = mount;
        All.Add(mount);
        GunMount.Hook();
        return mount;
    }

    /// <summary>Hand the gun back to vanilla and destroy what the part added.</summary>
    public void Release()
    {
        All.Remove(this);
        // Only removes the registry entry if it is still this mount, so releasing a replaced mount
        // does not unregister its successor.
        if (ByHolder.TryGetValue(_holderPointer, out GunPartMount? current) && ReferenceEquals(current, this)) ByHolder.Remove(_holderPointer);
        // With the holder gone there are no anchors left to hand back; only the part's transforms
        // are destroyed.
        if (_holder != null && !_holder.WasCollected) Restore();
        DestroySockets();
    }

    /// <summary>
    /// Re-reads the gun's attachment anchors and re-points them at this mount, adopting whatever the
    /// game currently has as its own.
    /// </summary>
    internal void Refresh()
    {
        ItemEquippable? weapon = _holder.GetComponentInParent<ItemEquippable>();
        // A new parent weapon means the old one's anchors and arm IK are handed back first, then
        // the anchors are read afresh.
        if (weapon != _weapon) { Restore(); Capture(weapon); }

        // If the game reassigns a hand anchor while the part is on, adopt the new value as the one
        // to follow and restore.
        if (_leftProxy != null)
        {
            Transform? left = _holder.m_aLeftHand;
            // Skipping the proxy and the current donor stops the mount from adopting its own
            // proxy, which would make restore point the hand at the proxy being destroyed.
            if (left != null && left != _leftProxy && left != _donorLeft)
            {
                _donorLeft = left;
                _nativeLeft = left;
                _leftRest = GunMount.Frame(_holderTransform, left);
            }
            if (_holder.m_aRightHand != null && _holder.m_aRightHand != _donorGrip)
            {
                _donorGrip = _holder.m_aRightHand;
                _gripRest = GunMount.Frame(_holderTransform, _donorGrip);
            }
        }
        Bind();
    }

    /// <summary>
    /// Re-poses the left hand proxy from the gun's live grip and left hand nodes relative to their
    /// rests (<see cref="GunPose" />). Does nothing on a part without a left hand point.
    /// </summary>
    internal void Step()
    {
        // The donor nodes are set only when the part has a left hand point, so a part without one
        // never moves a proxy.
        if (_leftProxy == null || _donorGrip == null || _donorLeft == null) return;
        GunFrame grip = GunMount.Frame(_holderTransform, _donorGrip!);
        GunFrame left = GunMount.Frame(_holderTransform, _donorLeft!);
        // The proxy moves by how the live grip and left hand nodes have moved from their rests,
        // starting from the target rest.
        GunFrame pose = GunPose.FollowHand(_gripRest, grip, _leftRest, left, _targetRest);
        GunMount.ApplyFrame(_holderTransform, _leftProxy, pose);
    }

    /// <summary>Steps every mount whose weapon is not first person; releases the dead ones.</summary>
    internal static void TickAll()
    {
        // Walks backwards because Release removes the current entry from All.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            GunPartMount mount = All[i];
            if (!mount.Alive) { mount.Release(); continue; }
            // First-person weapons are skipped here; GunMount steps them before the holder's update.
            if (mount._weapon != null && mount._weapon!.IsFirstPerson) continue;
            mount.Step();
        }
    }

    /// <summary>
    /// Remembers what the anchors pointed at, keeping the earlier value for any anchor that already
    /// points at this mount's transforms.
    /// </summary>
    private void Capture(ItemEquippable? weapon)
    {
        _weapon = weapon;
        // An anchor that already points at this mount's transform keeps the earlier value, so
        // restore never hands back the part's own transform.
        _nativeMuzzle = _holder.m_aMuzzle != _muzzle ? _holder.m_aMuzzle : _nativeMuzzle;
        _nativeSight = _holder.m_aSightLook != _sight ? _holder.m_aSightLook : _nativeSight;
        _nativeLeft = _holder.m_aLeftHand != _leftProxy ? _holder.m_aLeftHand : _nativeLeft;
        if (weapon != null)
        {
            _weaponMuzzle = weapon.MuzzleAlign != _muzzle ? weapon.MuzzleAlign : _weaponMuzzle;
            _weaponSight = weapon.SightLookAlign != _sight ? weapon.SightLookAlign : _weaponSight;
            _weaponLeft = weapon.m_leftHandGripAlign != _leftProxy ? weapon.m_leftHandGripAlign : _weaponLeft;
        }
    }

    /// <summary>Point the gun's alignment anchors at the part.</summary>
    private void Bind()
    {
        if (_muzzle != null) _holder.m_aMuzzle = _muzzle!;
        if (_sight != null) _holder.m_aSightLook = _sight!;
        if (_leftProxy != null) _holder.m_aLeftHand = _leftProxy!;

        if (_weapon == null) return;
        if (_muzzle != null) _weapon.MuzzleAlign = _muzzle!;
        if (_sight != null) _weapon.SightLookAlign = _sight!;
        if (_leftProxy == null) return;
        _weapon.m_leftHandGripAlign = _leftProxy!;

        // The hand IK has to be told directly.
        PlayerSyncIK? sync = GunMount.WieldedSyncIK(_weapon);
        // The solver is re-targeted only when it is not already on the proxy, so a repeated Bind
        // does not overwrite the saved target with the proxy.
        if (sync != null && sync.m_leftArmSolver.target != _leftProxy)
        {
            _sync = sync;
            _syncLeft = sync.m_leftArmSolver.target;
            sync.SetLeftArmTarget(_leftProxy);
        }
    }

    /// <summary>Hand every anchor back to the game.</summary>
    private void Restore()
    {
        // Roll back only what still points at the part, so a deliberate repoint in between survives.
        if (_muzzle != null && _holder.m_aMuzzle == _muzzle) _holder.m_aMuzzle = Live(_nativeMuzzle);
        if (_sight != null && _holder.m_aSightLook == _sight) _holder.m_aSightLook = Live(_nativeSight);
        if (_leftProxy != null && _holder.m_aLeftHand == _leftProxy) _holder.m_aLeftHand = Live(_nativeLeft);

        if (_weapon != null && !_weapon!.WasCollected)
        {
            if (_muzzle != null && _weapon.MuzzleAlign == _muzzle) _weapon.MuzzleAlign = Live(_weaponMuzzle)!;
            if (_sight != null && _weapon.SightLookAlign == _sight) _weapon.SightLookAlign = Live(_weaponSight)!;
            if (_leftProxy != null && _weapon.m_leftHandGripAlign == _leftProxy) _weapon.m_leftHandGripAlign = Live(_weaponLeft)!;
        }

        // The IK is handed back only while it still targets the proxy, so a retarget by the game
        // in between is kept.
        if (_sync != null && !_sync!.WasCollected && _sync.m_leftArmSolver != null && _sync.m_leftArmSolver.target == _leftProxy)
            _sync.SetLeftArmTarget(Live(_syncLeft)!);
    }

    private void DestroySockets()
    {
        foreach (Transform? socket in new[] { _muzzle, _sight, _leftProxy })
            if (socket != null && !socket!.WasCollected) UnityEngine.Object.Destroy(socket!.gameObject);
    }

    /// <summary>
    /// Turns a destroyed Unity object, which compares equal to null, into a true null before it is
    /// assigned back to the game.
    /// </summary>
    private static Transform? Live(Transform? value) => value != null ? value : null;

    /// <summary>
    /// Both collections are static: every mount in the process is registered here until Release.
    /// </summary>
    private static readonly Dictionary<IntPtr, GunPartMount> ByHolder = new();
    private static readonly List<GunPartMount> All = new();
}
