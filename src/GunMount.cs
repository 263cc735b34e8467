using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using ForgeCore;
using Gear;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3 = UnityEngine.Vector3;

namespace ForgeVisual;

/// <summary>
/// A custom gun model shown in place of the game's own gun.
///
/// Every frame the mount moves the model with the game gun's hand nodes (and the magazine node). Proxy transforms
/// stand in for the hand IK targets.
/// </summary>
public sealed partial class GunMount
{
    /// <summary>The layer the first person view model is drawn on.</summary>
    public const int FirstPersonLayer = 12;

    /// <summary>
    /// Live mounts in creation order. TickAll and Prune walk this list.
    /// </summary>
    private static readonly List<GunMount> All = new();

    /// <summary>
    /// Mounts keyed by the native pointer of their holder, so lookups do not depend on the wrapper
    /// object.
    /// </summary>
    private static readonly Dictionary<IntPtr, GunMount> ByHolder = new();

    private static bool _hooked;

    private static IntPtr _heldItem;

    private static GunMount? _held;

    /// <summary>
    /// gun-hold.json, read on first use.
    /// </summary>
    private static GunHoldRules? _rules;

    private readonly Gear.GearPartHolder _holder;
    private readonly IntPtr _holderPointer;
    private readonly Transform _holderTransform;
    private readonly GunMountOptions _options;

    /// <summary>
    /// The whole model, at <see cref="Model"/>.
    /// </summary>
    private readonly GameObject _modelObject;
    private readonly Transform _model;
    private readonly Transform _rightProxy;
    private readonly Transform _leftProxy;
    private readonly Transform _muzzle;
    private readonly Transform _sight;
    private Transform? _shell;
    private Transform? _flashlight;

    /// <summary>
    /// The layer the gun is drawn on in the world.
    /// </summary>
    private readonly int _worldLayer;
    /// <summary>
    /// Every model renderer with the materials it has and the first person copies it wears in hand,
    /// null until read.
    /// </summary>
    private (Renderer Renderer, Il2CppReferenceArray<Material> World, Il2CppReferenceArray<Material> FirstPerson)[]? _surfaces;
    private ItemEquippable? _owner;
    /// <summary>The holder's fields as the game had them before this mount wrote any.</summary>
    private Bindings _native;
    private Transform? _donorGrip;
    private Transform? _donorLeft;
    private Transform? _donorMagazine;
    // the part that carries the model's magazine, at Magazine
    private Transform? _magazine;
    private Transform? _sightPart;
    /// <summary>the FOV a sighted view goes down to, from the attached sight's magnification; 0 without one</summary>
    private int _sightLookFov;
    private GameObject? _magazineObject;
    private GunFrame _gripRest;
    private GunFrame _leftRest;
    private GunFrame _rightTargetRest;
    private GunFrame _leftTargetRest;
    private GunFrame _modelRest;
    private GunFrame _magazineNodeRest;
    private GunFrame _magazineRest;
    private GunHoldResult _hold;
    /// <summary>The weapon's settings block before <see cref="ApplyHold"/> replaced it.</summary>
    private GameData.ItemFPSSettingsDataBlock? _holdOriginal;
    /// <summary>A lost hand node is treated as a pending bind only for this long.</summary>
    private const float NodeLossGraceSeconds = 3f;
    /// <summary>How long the holder has to stay at the hip before the hand reach is read.</summary>
    private const float HipSettleSeconds = 1.5f;
    private const float HandShapeFade = 0.15f;
    /// <summary>
    /// The distance within which a hand target counts as in the same view as the holder. Measurable
    /// uses it.
    /// </summary>
    private const float SameViewMetres = 3f;
    private readonly List<(Transform Part, Transform Node, GunFrame NodeRest, GunFrame PartRest)> _followers = new();
    private readonly List<Renderer> _hidden = new();
    private readonly List<(Animator Animator, AnimatorCullingMode Mode)> _animators = new();
    private int _viewLayer = -1;
    private bool _boundFirstPerson;
    private bool _magazineVisible;
    /// <summary>The first first-person bind measured the hip fit.</summary>
    private bool _reachRead;
    private float _hipSince = -1;
    private float _nodesLostSince = -1;
    private bool _inHand;
    private IntPtr _missItem;
    /// <summary>
    /// The hold rules from gun-hold.json.
    /// </summary>
    public static GunHoldRules Rules => _rules ??= ReadRules();

    private static GunHoldRules ReadRules()
    {
        using Stream stream = typeof(GunMount).Assembly.GetManifestResourceStream("ForgeVisual.Data.gun-hold.json")
                              ?? throw new InvalidDataException("ForgeVisual is built without Data/gun-hold.json.");
        using StreamReader reader = new(stream);
        // The rules are parsed on first use, so a missing or bad resource fails the first mount,
        // not plugin load.
        return GunHoldRules.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// A held item counts as first person even when the owner's flag says otherwise.
    /// </summary>
    private bool FirstPerson => _inHand || (_owner != null && _owner!.IsFirstPerson);

    private GunMount(Gear.GearPartHolder holder, GunMountOptions options, GameObject model,
        Transform rightProxy, Transform leftProxy, Transform muzzle, Transform? sight, int worldLayer,
        Transform? donorGrip, Transform? donorLeft)
    {
        _holder = holder;
        _holderPointer = holder.Pointer;
        _holderTransform = holder.transform;
        _options = options;
        _modelObject = model;
        _model = model.transform;
        _rightProxy = rightProxy;
        _leftProxy = leftProxy;
        _muzzle = muzzle;
        _sight = sight;
        _worldLayer = worldLayer;
        _donorGrip = donorGrip;
        _donorLeft = donorLeft;
        _magazineVisible = options.MagazineVisible;
    }

    /// <summary>
    /// The model's root, a child of the game gun.
    /// </summary>
    public Transform Model => _model;

    /// <summary>
    /// The fit the model was scaled to; 1 is the size the game's own gun is.
    /// </summary>
    public float Scale => _hold.Scale;

    /// <summary>
    /// The solved hold: the shown size and the hand target frames.
    /// </summary>
    public GunHoldResult Hold => _hold;

    /// <summary>
    /// True while every part the mount points at still exists.
    /// </summary>
    public bool Alive =>
        _holder != null && !_holder.WasCollected &&
        _model != null && !_model.WasCollected &&
        _rightProxy != null && !_rightProxy.WasCollected &&
        _leftProxy != null && !_leftProxy.WasCollected;

    /// <summary>
    /// True for a part of the holder that is neither the model's nor its magazine's.
    /// </summary>
    internal bool IsHiddenPart(Transform part) =>
        part.IsChildOf(_holderTransform) &&
        !part.IsChildOf(_model) &&
        (_magazine == null || !part.IsChildOf(_magazine));



    /// <summary>
    /// Carries a part on the model along with a node of the game gun.
    /// </summary>
    public void FollowNode(Transform part, Transform node)
    {
        if (part == null) throw new ArgumentNullException(nameof(part));
        if (node == null) throw new ArgumentNullException(nameof(node));
        part.SetParent(_model, false);
        _followers.Add((part, node, Frame(_holderTransform, node), Frame(_holderTransform, part)));
        // A new follower's renderers are not yet cached and not yet on the view layer. Clearing
        // the cache and setting the layer to -1 makes the next RefreshView redo both.
        _surfaces = null;
        _viewLayer = -1;
        RefreshView();
    }

    public static GunMount? Of(Gear.GearPartHolder? holder)
    {
        if (holder == null)
        {
            return null;
        }

        return ByHolder.TryGetValue(holder.Pointer, out GunMount? mount) && mount.Alive ? mount : null;
    }

    public static GunMount Create(Gear.GearPartHolder holder, GameObject prefab, GunMountOptions options)
    {
        // A collected wrapper counts as missing, the same as null.
        if (holder == null || holder.WasCollected) throw new ArgumentNullException(nameof(holder));
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (options == null) throw new ArgumentNullException(nameof(options));

        // Dead mounts are released before the snapshot, so the game's fields no longer point at
        // their proxies when they are read.
        Prune();
        Bindings snapshot = Capture(holder);

        GunNodes nodes = GunNodes.Of(holder, snapshot.Weapon);
        Transform? donorGrip = nodes.RightHand;
        Transform? donorLeft = nodes.LeftHand;
        Transform? muzzle = nodes.Muzzle;
        if (donorGrip == null || donorLeft == null || muzzle == null)
        {
            // Fails before anything is created or written, so there is nothing to roll back.
            throw new InvalidDataException($"The game gun has no hand or muzzle node for {options.Name} (it is not assembled yet).");
        }

        GunHoldRules rules = Rules;
        int worldLayer = holder.gameObject.layer;
        // When the receiver has a mesh renderer, that renderer's layer wins over the holder's own.
        if (holder.ReceiverPart != null)
        {
            // The receiver's own meshes decide the layer.
            MeshRenderer? receiverRenderer = holder.ReceiverPart.GetComponentInChildren<MeshRenderer>(true);
            if (receiverRenderer != null)
            {
                worldLayer = receiverRenderer.gameObject.layer;
            }
        }

        Transform? rightProxy = null;
        Transform? leftProxy = null;
        GunMount? mount = null;
        bool holderOwnsModel = false;
        GameObject shownModel;
        if (options.Adopt)
        {
            shownModel = prefab;
            shownModel.transform.SetParent(holder.transform, false);
        }
        else
        {
            shownModel = UnityEngine.Object.Instantiate(prefab, holder.transform);
        }

        try
        {
            shownModel.name = options.Name;
            Transform modelTransform = shownModel.transform;
            // The game's muzzle forward and the holder's up set the node frame. options.Front
            // turns the model's own front onto that frame.
            Quaternion nodeRotation = Quaternion.LookRotation(muzzle.forward, holder.transform.up);
            modelTransform.rotation = nodeRotation * options.Front;

            GunSockets sockets = options.Sockets(modelTransform);
            GunGripEntry? grip = null;
            // An adopted model is looked up by options.Name and an instantiated one by the
            // prefab's name. Sights below always use the prefab's name.
            if (options.Grips != null && options.Grips.TryGet(options.Adopt ? options.Name : prefab.name, out GunGripEntry? predefined))
            {
                // A grip row must name a hold preset the rules have.
                if (!rules.Presets.ContainsKey(predefined.Preset))
                {
                    throw new InvalidDataException($"The grip table row of {options.Name} names hold preset {predefined.Preset}, which ForgeVisual does not have.");
                }

                grip = predefined;
                sockets.Muzzle = PlaceSocket(modelTransform, sockets.Muzzle, GunNodes.MuzzleSocket, predefined.Muzzle, options.Name);
                sockets.Sight = PlaceSocket(modelTransform, sockets.Sight, GunNodes.SightSocket, predefined.Sight, options.Name);
                sockets.ShellEject = PlaceSocket(modelTransform, sockets.ShellEject, GunNodes.ShellEjectSocket, predefined.ShellEject, options.Name);
                sockets.Flashlight = PlaceSocket(modelTransform, sockets.Flashlight, GunNodes.FlashlightSocket, predefined.Flashlight, options.Name);
            }

            GameObject? sightPart = null;
            SightKind? sightKind = null;
            if (options.Sights != null && options.Sights.TryGet(prefab.name, out GunSightFit sight))
            {
                sightPart = Sights.Attach(modelTransform, sockets, sight, options.Front, options.Name, out SightKind kind);
                if (sightPart != null)
                {
                    sightKind = kind;
                }
            }

            // Seat reads only the positions of the muzzle and sight sockets, so their rotations
            // can be set after it.
            GunHoldResult hold = Seat(modelTransform, holder.transform, nodes, sockets, grip, options, rules);
            // the model's sockets face the way the game's nodes do
            if (sockets.Muzzle != null)
            {
                sockets.Muzzle.rotation = nodeRotation;
            }

            if (sockets.Sight != null)
            {
                sockets.Sight.rotation = nodeRotation;
            }

            if (sockets.ShellEject != null && nodes.ShellEject != null)
            {
                sockets.ShellEject.rotation = nodes.ShellEject.rotation;
            }

            if (sockets.Flashlight != null && nodes.Flashlight != null)
            {
                sockets.Flashlight.rotation = nodes.Flashlight.rotation;
            }

            // The proxies are made before the mount. A failure here still reaches the rollback,
            // which destroys whichever one exists.
            rightProxy = CreateProxy(holder.transform, options.Name + ".RightHandIK");
            leftProxy = CreateProxy(holder.transform, options.Name + ".LeftHandIK");
            mount = new GunMount(holder, options, shownModel, rightProxy, leftProxy,
                sockets.Muzzle, sockets.Sight, worldLayer, donorGrip, donorLeft)
            {
                _owner = snapshot.Weapon,
                _native = snapshot,
                _shell = sockets.ShellEject,
                _flashlight = sockets.Flashlight,
                _donorMagazine = nodes.Magazine,
                _hold = hold,
                _gripRest = Frame(holder.transform, donorGrip),
                _modelRest = Frame(holder.transform, modelTransform),
                _leftRest = Frame(holder.transform, donorLeft),
                _rightTargetRest = hold.Right,
                _leftTargetRest = hold.Left,
                _sightPart = sightPart != null ? sightPart.transform : null,
                _sightLookFov = sightKind != null ? GunHold.SightLookFov(sightKind.Magnification, rules) : 0,
            };
            mount._magazine = sockets.Magazine;
            if (sockets.Magazine != null && nodes.Magazine != null)
            {
                mount._magazineNodeRest = Frame(holder.transform, nodes.Magazine);
                mount._magazineRest = Frame(holder.transform, sockets.Magazine);
                // The magazine leaves the model and becomes a child of the holder, keeping its
                // world pose. From then on it is placed by Follow, and its activity is set apart
                // from the model's.
                sockets.Magazine.SetParent(holder.transform, true);
                mount._magazineObject = sockets.Magazine.gameObject;
                // When the game has no magazine node, Refresh shows the magazine whatever this
                // flag says.
                mount._magazineObject.SetActive(options.MagazineVisible);
            }

            // The order matters: pick the layer, place the model and proxies, point the game at
            // them, and only then show the model.
            mount.RefreshView();
            mount.Follow();
            mount.BindChecked(snapshot);
            shownModel.SetActive(true);
            holderOwnsModel = true;
            mount.KeepDonorAnimating();
            mount.HideDonor();
            All.Add(mount);
            // A new mount on a holder takes over the ByHolder entry. Release removes the entry
            // only while it still names the mount being released.
            ByHolder[holder.Pointer] = mount;
            _heldItem = IntPtr.Zero;
            Hook();
            return mount;
        }
        catch (Exception failure)
        {
            List<Exception> failures = new();
            // A failure before the first write leaves the game's fields as they were, so nothing
            // is restored.
            if (snapshot.WritesAttempted)
            {
                RestoreBindings(holder, snapshot, failures);
            }

            if (mount != null)
            {
                // holderOwnsModel turns true just before the donor is hidden and its animators
                // forced. A failure in those steps puts back the renderers and culling modes
                // already changed.
                if (holderOwnsModel)
                {
                    mount.ShowDonor(failures);
                }

                if (mount._magazineObject != null)
                {
                    Attempt(() => UnityEngine.Object.Destroy(mount._magazineObject), failures);
                }
            }

            DestroyProxy(rightProxy, failures);
            DestroyProxy(leftProxy, failures);
            Attempt(() => shownModel.SetActive(false), failures);
            // An adopted model is the caller's own object. It is only switched off, never
            // unparented or destroyed.
            if (!options.Adopt)
            {
                // Unity's Destroy runs at the end of the frame. Detaching first keeps the dying
                // model out of searches below the holder for the rest of this frame.
                Attempt(() => shownModel.transform.SetParent(null, true), failures);
                Attempt(() => UnityEngine.Object.Destroy(shownModel), failures);
            }

            if (failures.Count == 0)
            {
                // With a complete rollback the original exception goes up with its own stack.
                throw;
            }

            // The original failure goes first, with the rollback failures after it.
            failures.Insert(0, failure);
            throw new AggregateException(
                $"The gun model mount failed and its rollback was incomplete.", failures);
        }
    }



    /// <summary>
    /// Hooks, once, the first person holder's late update, the magazine visibility,
    /// gear part spawns and every weapon's wield.
    /// </summary>
    internal static void Hook()
    {
        // The game hooks are installed once for all mounts.
        if (_hooked)
        {
            return;
        }

        _hooked = true;
        GameHooks.FirstPersonHolderLateUpdate.Before(BeforeHolderLateUpdate);
        GameHooks.MagazineVisibility.After((call, _) => Of(call.Item1.GearPartHolder)?.SetMagazineVisible(call.Item2));
        GameHooks.GearPartsSpawned.After((parts, _) => LookAgain(parts));
        GameHooks.BulletWeaponWielded.After((weapon, _) => LookAgain(weapon.GearPartHolder));
    }

    /// <summary>
    /// Before the first person holder moves the arms: the held item's mount goes into hand (the last
    /// one out of it), binds for first person, follows the hand nodes and reads the hand reach, so the
    /// arms reach for the proxies where they are this frame.
    /// </summary>
    private static void BeforeHolderLateUpdate(FirstPersonItemHolder holder)
    {
        ItemEquippable? item = holder.WieldedItem;
        IntPtr pointer = item != null ? item.Pointer : IntPtr.Zero;
        // The held item is looked up only when it changes; Create and Release clear it to look again.
        if (pointer != _heldItem)
        {
            Drop();
            _heldItem = pointer;
            _held = item != null ? Of(item.GearPartHolder) : null;
            if (_held != null)
            {
                _held._inHand = true;
                _held.Say($"inHand right={Local(_held._holderTransform, _held._rightProxy)} left={Local(_held._holderTransform, _held._leftProxy)}");
            }
        }

        // The held item's part mount is stepped here, as GunPartMount.TickAll skips first-person weapons.
        if (item != null) GunPartMount.Of(item.GearPartHolder)?.Step();
        GunMount? held = _held;
        if (held == null || !held.Alive)
        {
            return;
        }

        try
        {
            // Until the first person bind holds, Refresh tries it again each frame.
            if (!held._boundFirstPerson)
            {
                held.Refresh();
            }

            // Without both hand nodes there is nothing to follow, as in TickAll.
            if (held._donorGrip != null && held._donorLeft != null)
            {
                held.Follow();
                held.ReadReach(holder);
            }
        }
        catch (Exception failure)
        {
            // A failing item is told once, not every frame it is held.
            if (held._missItem != pointer)
            {
                held._missItem = pointer;
                held.Say($"inHand failed: {failure.Message}");
                Plugin.Logger.ErrorOnce("visual-gun-in-hand-failed",
                    $"could not hold the gun model {held._options.Name} in first person: {failure}");
            }
        }
    }

    /// <summary>
    /// Re-reads the holder's nodes, follows them when they changed and rebinds when the game
    /// no longer points at the model.
    /// </summary>
    public void Refresh()
    {
        Gear.GearPartHolder holder = _holder;
        // The owner is read again each time. A different owner means the first person binding has
        // to be done again.
        ItemEquippable? owner = holder.GetComponentInParent<ItemEquippable>();
        if (_owner != owner)
        {
            _boundFirstPerson = false;
        }

        _owner = owner;
        Transform? rightHand = holder.m_aRightHand;
        Transform? leftHand = holder.m_aLeftHand;
        Transform? magazine = holder.m_aMag;
        // A game field holding a proxy means the mount's own binding, so it counts as the game's
        // node it replaced.
        if (IsProxy(rightHand, _rightProxy))
        {
            rightHand = _donorGrip;
        }

        if (IsProxy(leftHand, _leftProxy))
        {
            leftHand = _donorLeft;
        }

        // Without a left node on the holder, the weapon's left grip align stands in for it.
        if (leftHand is null)
        {
            leftHand = owner != null ? owner.m_leftHandGripAlign : null;
            if (IsProxy(leftHand, _leftProxy))
            {
                leftHand = _donorLeft;
            }
        }

        // changed is worked out before the null check, but it only acts once both hand nodes are
        // present.
        bool changed = rightHand != _donorGrip || leftHand != _donorLeft || magazine != _donorMagazine;
        if (rightHand == null || leftHand == null)
        {
            float now = ForgeCore.Frame.UnscaledTime;
            // The grace period starts at the first frame a hand node is missing. Lost at 10.0 s,
            // Refresh returns quietly until 13.0 s, then throws.
            _nodesLostSince = _nodesLostSince < 0 ? now : _nodesLostSince;
            if (now - _nodesLostSince < NodeLossGraceSeconds)
            {
                return;
            }

            throw new InvalidDataException(
                $"The game gun lost a hand node of {_options.Name} (right {(rightHand == null ? "missing" : "present")}, left {(leftHand == null ? "missing" : "present")}, owner {(owner == null ? "missing" : "present")}).");
        }

        // Any frame with both nodes present ends the grace period, so the next loss gets the full
        // 3 s again.
        _nodesLostSince = -1;

        // A new right grip rebases every rest frame that follows it. The model, both targets and
        // the magazine keep their offset from the hand at the new node.
        if (rightHand != _donorGrip)
        {
            GunFrame grip = Frame(_holderTransform, rightHand);
            _modelRest = GunPose.Follow(_gripRest, grip, _modelRest);
            _rightTargetRest = GunPose.Follow(_gripRest, grip, _rightTargetRest);
            _leftTargetRest = GunPose.Follow(_gripRest, grip, _leftTargetRest);
            _magazineRest = GunPose.Follow(_gripRest, grip, _magazineRest);
            _gripRest = grip;
        }

        if (leftHand != _donorLeft)
        {
            _leftRest = Frame(_holderTransform, leftHand);
        }

        if (magazine != _donorMagazine && magazine != null)
        {
            _magazineNodeRest = Frame(_holderTransform, magazine);
        }

        _donorGrip = rightHand;
        _donorLeft = leftHand;
        _donorMagazine = magazine;
        // When the game has no magazine node, the model's magazine stays shown, since nothing else
        // shows one.
        if (_magazineObject != null)
        {
            _magazineObject.SetActive(_magazineVisible || magazine == null);
        }

        // The game may have spawned new renderers, so hiding runs on every Refresh.
        HideDonor();
        if (changed)
        {
            KeepDonorAnimating();
            Follow();
        }

        RefreshView();

        ItemEquippable? weapon = _owner;
        Player.PlayerSyncIK? ik = WieldedSyncIK(weapon);
        // Nothing is written while every game field still points at the mount, the weapon wears a
        // hold copy, and the IK's left target is the proxy.
        if (!changed
            && holder.m_aRightHand == _rightProxy
            && holder.m_aLeftHand == _leftProxy
            && Points(holder.m_aMuzzle, _muzzle)
            && Points(holder.m_aSightLook, _sight)
            && Points(holder.m_aShellEject, _shell)
            && Points(holder.m_aFlashlight, _flashlight)
            && (weapon == null
                || (weapon.m_rightHandGripAlign == _rightProxy
                    && weapon.m_leftHandGripAlign == _leftProxy
                    && Held(weapon)
                    && Points(weapon.MuzzleAlign, _muzzle)
                    && Points(weapon.SightLookAlign, _sight)
                    && (!FirstPerson || _boundFirstPerson)))
            && (ik == null || IsProxy(ik.m_leftArmSolver.target, _leftProxy)))
        {
            return;
        }

        Bind();
    }

    public void SetMagazineVisible(bool visible)
    {
        if (_magazineObject == null || _magazineVisible == visible)
        {
            return;
        }

        _magazineVisible = visible;
        // As in Refresh: with no game magazine node the magazine stays shown.
        _magazineObject.SetActive(visible || _donorMagazine == null);
    }

    /// <summary>
    /// True when the socket is unset or the node is the socket.
    /// </summary>
    private static bool Points(Transform? node, Transform? socket) =>
        socket == null || node == socket;

    /// <summary>The weapon's settings block: the gear's, else the item's.</summary>
    private static GameData.ItemFPSSettingsDataBlock? Settings(ItemEquippable weapon) =>
        weapon.m_itemFPSSettingsForGear ?? weapon.m_itemFPSSettingsForItem;

    /// <summary>True when the weapon wears one of the mount's hold copies.</summary>
    private static bool Held(ItemEquippable weapon)
    {
        GameData.ItemFPSSettingsDataBlock? settings = Settings(weapon);

        // Hold copies are known by their pointers, whichever mount made them.
        return settings != null && HoldCopyPointers.Contains(settings.Pointer);
    }

    /// <summary>Hold copies keyed by the game's settings block and the sight's FOV.</summary>
    private static readonly Dictionary<(IntPtr Settings, int LookFov), GameData.ItemFPSSettingsDataBlock> HoldCopies = new();
    /// <summary>The pointers of every hold copy.</summary>
    private static readonly HashSet<IntPtr> HoldCopyPointers = new();
    /// <summary>Gives the weapon a copy of its settings with gun-hold.json's hold offset, its hip FOV
    /// and the sight's FOV, then re-settles the weapon.</summary>
    private void ApplyHold(ItemEquippable weapon)
    {
        GameData.ItemFPSSettingsDataBlock? settings = Settings(weapon);
        // A weapon that already wears a hold copy is never copied again. Otherwise offsets would
        // stack and the original would be lost.
        if (settings == null || HoldCopyPointers.Contains(settings.Pointer))
        {
            return;
        }

        // Copies are cached per game block and sight FOV. Weapons sharing both share one copy, and
        // applying the hold again makes no new one.
        if (!HoldCopies.TryGetValue((settings.Pointer, _sightLookFov), out GameData.ItemFPSSettingsDataBlock? copy))
        {
            GunHoldRules rules = Rules;
            copy = settings.MemberwiseClone().Cast<GameData.ItemFPSSettingsDataBlock>();
            // one offset for the hip and the relaxed state
            Vector3 holdOffset = new(rules.Hold.X, rules.Hold.Y, rules.Hold.Z);
            copy.localPosHip = settings.localPosHip + holdOffset;
            copy.localPosRelaxed = settings.localPosRelaxed + holdOffset;
            // the sight's FOV only where a sight gives one
            copy.ItemCameraFOVDefault = GunHold.HipItemFov(settings.ItemCameraFOVDefault, rules);
            if (_sightLookFov != 0)
            {
                copy.LookCameraFOVZoom = _sightLookFov;
            }

            HoldCopies[(settings.Pointer, _sightLookFov)] = copy;
            HoldCopyPointers.Add(copy.Pointer);
        }

        // Capture needs the replaced block to read the game's settings back.
        _holdOriginal = settings;
        weapon.SetItemFPSSettingsForGear(copy);
        // The weapon is settled again so the new offsets and FOVs take effect.
        Resettle(weapon);
    }

    /// <summary>
    /// Hands the weapon again to its owner's first person holder while that holder has it, so the holder
    /// takes the weapon's settings block as it is now. A weapon out of hand takes it when next wielded.
    /// </summary>
    private static void Resettle(ItemEquippable weapon)
    {
        FirstPersonItemHolder? holder = weapon.Owner != null ? weapon.Owner.FPItemHolder : null;
        if (holder != null && holder.WieldedItem == weapon)
        {
            holder.SetWieldedItem(weapon);
        }
    }

    /// <summary>
    /// Once the holder has stayed at the hip for a while, reads whether both hands reach their grips,
    /// once per mount.
    /// </summary>
    private void ReadReach(FirstPersonItemHolder holder)
    {
        if (_reachRead)
        {
            return;
        }

        PlayerFPSBody? body = holder.FPSArms;
        // Leaving the hip or aiming restarts the wait. Reach is read only after 1.5 s at the hip
        // without aiming.
        if (body == null || holder.m_currentState != FPItemStateName.hip || holder.ItemAimTrigger)
        {
            _hipSince = -1;
            return;
        }

        // This uses scaled game time, so the wait stands still while time is stopped.
        float now = UnityEngine.Time.time;
        _hipSince = _hipSince < 0 ? now : _hipSince;
        if (now - _hipSince < HipSettleSeconds)
        {
            return;
        }

        GunHoldRules rules = Rules;
        Vector3 origin = holder.transform.position;
        if (!Measurable(body.m_leftHandIK, _leftProxy, _donorLeft, rules, origin)
            || !Measurable(body.m_rightHandIK, _rightProxy, _donorGrip, rules, origin))
        {
            _hipSince = -1;
            return;
        }

        // The flag is set before pinning, so the warnings and the pull happen at most once per
        // mount.
        _reachRead = true;
        PinHand(body.m_leftHandIK, _leftProxy, true, rules, origin);
        PinHand(body.m_rightHandIK, _rightProxy, false, rules, origin);
    }

    /// <summary>
    /// Sets every animator of the game gun outside the model to always animate, recording the modes it changed.
    /// </summary>
    private void KeepDonorAnimating()
    {
        foreach (Animator animator in _holder.GetComponentsInChildren<Animator>(true))
        {
            // Only the game gun's animators are forced. The model's and the magazine's keep their
            // own culling.
            if (animator.transform.IsChildOf(_model)
                || (_magazine != null && animator.transform.IsChildOf(_magazine)))
            {
                continue;
            }

            // Only the modes actually changed are recorded, so ShowDonor puts back exactly those.
            if (animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
            {
                _animators.Add((animator, animator.cullingMode));
            }

            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    /// <summary>
    /// A hand counts once its shoulder is within reach of the held node (or of the holder without one)
    /// and its target is near the holder.
    /// </summary>
    private bool Measurable(RootMotion.FinalIK.LimbIK? ik, Transform target, Transform? hand, GunHoldRules rules, Vector3 origin)
    {
        // Without a shoulder bone there is nothing to measure, and the hand does not count.
        Transform? bone = ik == null ? null : ik.solver?.bone1?.transform;
        if (bone == null)
        {
            return false;
        }

        float reference = hand != null
            ? Vector3.Distance(bone.position, hand.position)
            : Vector3.Distance(bone.position, origin);
        // A 2% margin covers measurement noise. With MaxReach 0.70 m a reference up to 0.714 m
        // counts. The target must also be within 3 m of the holder.
        return reference <= rules.MaxReach * 1.02f
               && Vector3.Distance(target.position, origin) <= SameViewMetres;
    }

    private void PinHand(RootMotion.FinalIK.LimbIK? ik, Transform target, bool pull, GunHoldRules rules, Vector3 origin)
    {
        if (ik == null)
        {
            return;
        }

        Transform? bone = ik.solver?.bone1?.transform;
        if (bone == null)
        {
            return;
        }

        float distance = Vector3.Distance(bone.position, target.position);
        // Only a hand Reach rates as out is adjusted or reported.
        if (GunHold.Reach(distance, rules) != GunReach.Out)
        {
            return;
        }

        // Only the left target is pulled. The right target stays where it is, and the log says by
        // how much it overshoots.
        if (pull)
        {
            Vector3 muzzle = _muzzle != null ? _muzzle.forward : _model.forward;
            System.Numerics.Vector3 into = GunHold.IntoReach(Convert(bone.position), Convert(target.position), Convert(muzzle), rules);
            Vector3 pulled = new Vector3(into.X, into.Y, into.Z) - target.position;
            if (pulled.sqrMagnitude > 0)
            {
                // _leftTargetRest is a holder-space frame, so the pull goes into the same frame
                Vector3 pullLocal = _holderTransform.InverseTransformVector(pulled);
                _leftTargetRest = new GunFrame(
                    _leftTargetRest.Position + new System.Numerics.Vector3(pullLocal.x, pullLocal.y, pullLocal.z),
                    _leftTargetRest.Rotation);
                // The left target rest is stored into _hold as well, so Hold reports the pulled
                // target.
                _hold = _hold with { Left = _leftTargetRest };
                Follow();
                Plugin.Logger.ErrorOnce("visual-grip-pulled-into-reach",
                    $"the gun model {_options.Name} puts the left hand {Log.Num(distance * 100)} cm from the shoulder at the hip; " +
                    $"the mount pulls it back {Log.Num(pulled.magnitude * 100)} cm along the gun to the arm's {Log.Num(rules.MaxReach * 100)} cm (move the model's right grip back if the hand no longer meets it).");
                return;
            }
        }

        // With a hand 0.78 m from the shoulder and MaxReach 0.70 m, the log asks for the grip to
        // come back 8 cm or more.
        Plugin.Logger.ErrorOnce("visual-grip-out-of-reach",
            $"the gun model {_options.Name} puts the {(pull ? "left" : "right")} hand {Log.Num(distance * 100)} cm from the shoulder at the hip; " +
            $"the arm reaches {Log.Num(rules.MaxReach * 100)} cm. Its {(pull ? "left" : "right")} grip point has to come back by {Log.Num((distance - rules.MaxReach) * 100)} cm or more (the hand stays where the arm ends).");
    }

    /// <summary>
    /// A Unity vector as a System.Numerics one.
    /// </summary>
    internal static System.Numerics.Vector3 Convert(Vector3 value) => new(value.x, value.y, value.z);

    /// <summary>
    /// Collects every mesh renderer below the root with its materials and their first person copies.
    /// </summary>
    private static void CollectSurfaces(Transform root,
        ref List<(Renderer Renderer, Il2CppReferenceArray<Material> World, Il2CppReferenceArray<Material> FirstPerson)> into)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!Models.IsMesh(renderer))
            {
                continue;
            }

            Il2CppReferenceArray<Material> world = renderer.sharedMaterials;
            // The first person copies run in step with the shared materials, one per slot.
            Il2CppReferenceArray<Material> worn = new(world.Length);
            for (int i = 0; i < world.Length; i++)
            {
                // Each slot gets the copy LitMaterial.FirstPerson gives for its material. The
                // shared array stays as read, so the world view can be restored.
                worn[i] = LitMaterial.FirstPerson(world[i]);
            }

            // A renderer is cached with both material sets. Switching views then only assigns
            // arrays, and no copies are made each time.
            into.Add((renderer, world, worn));
        }
    }

    /// <summary>
    /// Hides the game gun's renderers; the model's and its magazine's are kept.
    /// </summary>
    private void HideDonor()
    {
        Models.HideRenderers(
            _holderTransform,
            renderer => renderer.transform.IsChildOf(_model)
                        || (_magazine != null && renderer.transform.IsChildOf(_magazine)),
            _hidden);
    }

    /// <summary>
    /// Shows the game gun's renderers again and puts back its animators' culling modes.
    /// </summary>
    private void ShowDonor(List<Exception> failures)
    {
        Attempt(() => Models.ShowRenderers(_hidden), failures);
        foreach ((Animator animator, AnimatorCullingMode mode) in _animators)
        {
            if (animator != null && !animator.WasCollected)
            {
                Attempt(() => animator.cullingMode = mode, failures);
            }
        }

        _animators.Clear();
    }

    private void RefreshView()
    {
        // The first person layer is used whenever the gun is seen from the hand camera, and the
        // measured world layer otherwise.
        int layer = FirstPerson ? FirstPersonLayer : _worldLayer;
        // Nothing is done while the layer is unchanged. _viewLayer at -1 forces a full pass.
        if (_viewLayer == layer)
        {
            return;
        }

        Models.SetLayer(_model, layer);
        _options.Viewed?.Invoke($"layer={layer} inHand={_inHand} magazine={_magazine != null}");
        if (_magazine != null)
        {
            Models.SetLayer(_magazine, layer);
        }

        if (_options.ApplyView != null)
        {
            _options.ApplyView(_model, _magazine, layer);
        }

        // A custom view step handles the model's own materials. Surfaces are then swapped only for
        // an attached sight.
        if (_options.ApplyView == null || _sightPart != null)
        {
            ApplySurfaces(layer == FirstPersonLayer);
        }

        _viewLayer = layer;
    }

    /// <summary>
    /// Moves every cached renderer to one view and the shadows along with it.
    /// </summary>
    /// <param name="firstPerson">The worn copies show while the hand camera draws the gun.</param>
    private void ApplySurfaces(bool firstPerson)
    {
        _surfaces ??= ReadSurfaces();
        foreach ((Renderer renderer, Il2CppReferenceArray<Material> world, Il2CppReferenceArray<Material> wearing) in _surfaces)
        {
            if (renderer == null || renderer.WasCollected)
            {
                continue;
            }

            renderer.sharedMaterials = firstPerson ? wearing : world;
            bool inWorld = !firstPerson;
            // In first person the model casts and receives no shadows. In the world it does both.
            renderer.shadowCastingMode = inWorld ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = inWorld;
        }
    }

    private (Renderer Renderer, Il2CppReferenceArray<Material> World, Il2CppReferenceArray<Material> FirstPerson)[] ReadSurfaces()
    {
        List<(Renderer, Il2CppReferenceArray<Material>, Il2CppReferenceArray<Material>)> read = new();
        if (_options.ApplyView == null)
        {
            CollectSurfaces(_model, ref read);
            if (_magazine != null)
            {
                CollectSurfaces(_magazine, ref read);
            }
        }
        else
        {
            // This branch is reached only from ApplySurfaces, which runs with a custom view step
            // only when _sightPart is set.
            CollectSurfaces(_sightPart!, ref read);
        }

        return read.ToArray();
    }

    private void Bind()
    {
        Bindings snapshot = Capture(_holder, this);
        try
        {
            BindChecked(snapshot);
            // The snapshot becomes the restore point only after the bind succeeded. A failed bind
            // keeps the previous one.
            _native = snapshot;
        }
        catch (Exception failure)
        {
            List<Exception> failures = new();
            if (snapshot.WritesAttempted)
            {
                RestoreBindings(_holder, snapshot, failures);
            }

            if (failures.Count == 0)
            {
                throw;
            }

            failures.Insert(0, failure);
            throw new AggregateException(
                $"The gun model binding failed and its rollback was incomplete.", failures);
        }
    }

    /// <summary>
    /// Points the holder's, the weapon's and the left arm IK's fields at the model's stand-ins, gives the
    /// weapon its hold and tells the listener. A socket the model lacks leaves the game's node.
    /// </summary>
    private void BindChecked(Bindings snapshot)
    {
        // Marked before the first write, so a failure from here on restores the snapshot.
        snapshot.WritesAttempted = true;
        Gear.GearPartHolder holder = _holder;
        holder.m_aRightHand = _rightProxy;
        holder.m_aLeftHand = _leftProxy;
        holder.m_aMuzzle = _muzzle != null ? _muzzle : holder.m_aMuzzle;
        holder.m_aSightLook = _sight != null ? _sight : holder.m_aSightLook;
        holder.m_aShellEject = _shell != null ? _shell : holder.m_aShellEject;
        holder.m_aFlashlight = _flashlight != null ? _flashlight : holder.m_aFlashlight;
        if (snapshot.SyncIK != null)
        {
            // The proxy is noted before the target is written, so a restore knows the target as
            // this mount's.
            snapshot.SyncProxy = _leftProxy;
            snapshot.SyncIK.SetLeftArmTarget(_leftProxy);
        }

        ItemEquippable? weapon = snapshot.Weapon;
        if (weapon != null)
        {
            weapon.m_rightHandGripAlign = _rightProxy;
            weapon.m_leftHandGripAlign = _leftProxy;
            weapon.MuzzleAlign = _muzzle != null ? _muzzle : weapon.MuzzleAlign;
            weapon.SightLookAlign = _sight != null ? _sight : weapon.SightLookAlign;
            ApplyHold(weapon);
            _options.Bound?.Invoke(weapon);
        }

        // Refresh binds again once the gun comes into first person.
        _boundFirstPerson = FirstPerson;
    }


    public void Release()
    {
        List<Exception> failures = new();
        // The mount leaves both registries first, so hooks stop finding it while it is taken down.
        All.Remove(this);
        if (ByHolder.TryGetValue(_holderPointer, out GunMount? current) && ReferenceEquals(current, this))
        {
            ByHolder.Remove(_holderPointer);
        }

        // The held state is cleared, so nothing still refers to a released mount.
        _heldItem = IntPtr.Zero;
        _held = null;
        if (_holder != null && !_holder.WasCollected)
        {
            Bindings snapshot = Capture(_holder, this);
            if (snapshot.Weapon != null)
            {
                // The listener hears of the release before the weapon's fields are restored.
                Attempt(() => _options.Released?.Invoke(snapshot.Weapon.Pointer), failures);
            }

            RestoreBindings(_holder, snapshot, failures);
            ShowDonor(failures);
        }
        else
        {
            // With the holder gone, only the player's IK target can still point at this mount's
            // proxy.
            RestoreSyncTarget(_native, failures);
        }

        // The proxies go only after every field that pointed at them has been restored.
        DestroyProxy(_rightProxy, failures);
        DestroyProxy(_leftProxy, failures);
        if (_magazineObject != null && !_magazineObject.WasCollected)
        {
            Attempt(() => UnityEngine.Object.Destroy(_magazineObject), failures);
        }

        if (_modelObject != null && !_modelObject.WasCollected)
        {
            Attempt(() => _modelObject.SetActive(false), failures);
            if (!_options.Adopt)
            {
                Attempt(() => _model.SetParent(null, true), failures);
                Attempt(() => UnityEngine.Object.Destroy(_modelObject), failures);
            }
        }

        if (failures.Count != 0)
        {
            // A partial take-down is logged once, not thrown, so release goes on for the other
            // mounts.
            Plugin.Logger.ErrorOnce("visual-could-not-fully-take-gun-model",
                $"ForgeVisual could not fully take the gun model {_options.Name} off: {failures[0]}");
        }
    }

    private static void Prune()
    {
        // The loop walks backwards because Release removes the entry from All.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            if (!All[i].Alive)
            {
                All[i].Release();
            }
        }
    }

    internal static void TickAll()
    {
        GunPartMount.TickAll();
        if (All.Count == 0)
        {
            return;
        }

        Prune();
        for (int i = 0; i < All.Count; i++)
        {
            GunMount mount = All[i];
            // Inactive mounts and mounts without both hand nodes are not moved.
            if (!mount._modelObject.activeInHierarchy || mount._donorGrip == null || mount._donorLeft == null)
            {
                continue;
            }

            // First person mounts are not moved in this loop.
            if (mount._owner != null && mount._owner.IsFirstPerson)
            {
                continue;
            }

            mount.Follow();
        }
    }

    /// <summary>Re-reads the gun model mount and the gun part mount on the holder.</summary>
    private static void LookAgain(Gear.GearPartHolder parts)
    {
        try
        {
            Of(parts)?.Refresh();
            GunPartMount.Of(parts)?.Refresh();
        }
        catch (Exception failure)
        {
            Plugin.Logger.ErrorOnce("visual-gun-look-failed",
                $"could not look at a gun model again: {failure}");
        }
    }

    /// <summary>
    /// Passes a note on the mount's view to the options' listener.
    /// </summary>
    private void Say(string line)
    {
        try
        {
            _options.Viewed?.Invoke(line);
        }
        catch (Exception failure)
        {
            Plugin.Logger.ErrorOnce("visual-gun-view-note-failed",
                $"ForgeVisual gun view note failed: {failure.Message}");
        }
    }

    /// <summary>
    /// A node's position, for the log.
    /// </summary>
    private static string Local(Transform holder, Transform part)
    {
        Vector3 local = holder.InverseTransformPoint(part.position);
        return Log.Pos(local.x, local.y, local.z);
    }

    private static void Drop()
    {
        GunMount? held = _held;
        _held = null;
        // Only a mount still marked in hand has state to undo.
        if (held == null || !held._inHand)
        {
            return;
        }

        held._inHand = false;
        held._boundFirstPerson = false;
        // The view is set back to the world layer only while every part still exists.
        if (held.Alive)
        {
            held.RefreshView();
        }
    }

    /// <summary>
    /// Moves the model, the hand proxies, the magazine and the followers with the game gun's hand nodes.
    /// </summary>
    private void Follow()
    {
        Transform holderTransform = _holderTransform;
        // Callers reach this only with both hand nodes set: Create checks them, Refresh returns or
        // throws without them, and TickAll skips such mounts.
        GunFrame grip = Frame(holderTransform, _donorGrip!);
        GunFrame left = Frame(holderTransform, _donorLeft!);
        ApplyFrame(holderTransform, _model, GunPose.Follow(_gripRest, grip, _modelRest));
        ApplyFrame(holderTransform, _rightProxy, GunPose.Follow(_gripRest, grip, _rightTargetRest));
        ApplyFrame(holderTransform, _leftProxy,
            GunPose.FollowHand(_gripRest, grip, _leftRest, left, _leftTargetRest));
        if (_magazineObject is not null)
        {
            // _magazineObject is set only from sockets.Magazine, so _magazine is set here too.
            ApplyFrame(holderTransform, _magazine!, Carried(grip, _donorMagazine, _magazineNodeRest, _magazineRest));
        }

        foreach ((Transform part, Transform node, GunFrame nodeRest, GunFrame rest) in _followers)
        {
            if (part != null)
            {
                ApplyFrame(holderTransform, part, Carried(grip, node, nodeRest, rest));
            }
        }
    }

    /// <summary>
    /// A part on the gun's own nodes travels with them, its in-animation pose (recoil, pump) added onto its fit;
    /// one without follows the gun rigidly.
    /// </summary>
    private GunFrame Carried(GunFrame grip, Transform? node, GunFrame nodeRest, GunFrame rest)
    {
        // A part without a node of its own follows only the grip. A part with one also takes its
        // node's movement since the rest, such as recoil or a pump.
        return node == null
            ? GunPose.Follow(_gripRest, grip, rest)
            : GunPose.FollowHand(_gripRest, grip, nodeRest, Frame(_holderTransform, node), rest);
    }

    /// <summary>
    /// Scales and places the model so that its grips, muzzle and sight meet the game gun's nodes.
    /// </summary>
    private static GunHoldResult Seat(Transform model, Transform native, GunNodes nodes, GunSockets sockets,
        GunGripEntry? grip, GunMountOptions options, GunHoldRules rules)
    {
        // The model's local scale first cancels the holder's world scale. With a lossy scale of 2
        // the model starts at 0.5, so it is measured at its own built size.
        Vector3 nativeScale = native.lossyScale;
        Vector3 inverse = new(Models.SafeInverse(nativeScale.x), Models.SafeInverse(nativeScale.y),
            Models.SafeInverse(nativeScale.z));
        model.localScale = inverse;
        model.localPosition = Vector3.zero;
        Quaternion nativeRotation = Quaternion.Inverse(native.rotation);
        bool measured = Models.NativeBounds(model, null, out Bounds bounds);
        // Bounds the caller drew are added to the measured mesh bounds, or stand alone when there
        // is no mesh.
        if (options.DrawnBounds is Bounds drawn)
        {
            if (measured)
            {
                bounds.Encapsulate(drawn);
            }
            else
            {
                bounds = drawn;
            }

            measured = true;
        }

        if (!measured)
        {
            throw new InvalidDataException($"The gun model {options.Name} has no mesh to measure.");
        }

        Vector3 forward = Quaternion.Inverse(options.Front) * Vector3.forward;
        Vector3 size = bounds.size;
        // The length is the bounds' extent along the model's front. A front of (0,0,1) with a size
        // of (0.1, 0.2, 0.8) gives 0.8.
        float length = Mathf.Abs(forward.x) * size.x + Mathf.Abs(forward.y) * size.y
                                                         + Mathf.Abs(forward.z) * size.z;
        System.Numerics.Vector3 rightAt = Point(nodes.RightHand!, native);
        System.Numerics.Quaternion rightRotation = Rotation(nodes.RightHand!, nativeRotation);
        System.Numerics.Vector3 leftAt = Point(nodes.LeftHand!, native);
        System.Numerics.Quaternion leftRotation = Rotation(nodes.LeftHand!, nativeRotation);
        GunGrip rightGrip = Grip(sockets.RightHand, model, native, nativeRotation);
        GunGrip leftGrip = sockets.LeftHand != null
            ? Grip(sockets.LeftHand, model, native, nativeRotation)
            : GunHold.LeftGrip(rightGrip, rightAt, rightRotation, leftAt, leftRotation, rules);
        GunHoldResult result = GunHold.Solve(new GunHoldInput
        {
            NativeRight = rightAt,
            NativeRightRotation = rightRotation,
            NativeLeft = leftAt,
            NativeLeftRotation = leftRotation,
            NativeMuzzle = nodes.Muzzle != null ? Point(nodes.Muzzle, native) : null,
            NativeSight = nodes.Sight != null ? Point(nodes.Sight, native) : null,
            ModelRight = rightGrip,
            ModelLeft = leftGrip,
            ModelMuzzle = sockets.Muzzle != null ? Point(sockets.Muzzle, native) : null,
            ModelSight = sockets.Sight != null ? Point(sockets.Sight, native) : null,
            ModelLength = length,
            RightAdjust = grip?.Right ?? default,
            LeftAdjust = grip?.Left ?? default,
        }, rules);

        // The solved scale multiplies the holder-cancelling scale, so 1 keeps the model's built
        // size.
        model.localScale = inverse * result.Scale;
        model.localPosition = new Vector3(result.Origin.X, result.Origin.Y, result.Origin.Z);
        if (!GunHold.LengthInRange(result.ShownLength, rules))
        {
            Plugin.Logger.ErrorOnce("visual-gun-size-out-of-range",
                $"the gun model {options.Name} is shown {Log.Num(result.ShownLength * 100)} cm long; " +
                $"the game's own guns are {Log.Num(rules.LengthMin * 100)}-{Log.Num(rules.LengthMax * 100)} cm. " +
                $"Build the model at {Log.Num(rules.LengthMin / rules.ShownScale * 100)}-{Log.Num(rules.LengthMax / rules.ShownScale * 100)} cm (it keeps its size).");
        }
        return result;
    }

    /// <summary>
    /// A node's position in the game gun's space.
    /// </summary>
    private static System.Numerics.Vector3 Point(Transform node, Transform native)
    {
        // Positions are in the holder's local space, so the holder's own scale is taken out.
        Vector3 local = native.InverseTransformPoint(node.position);
        return new System.Numerics.Vector3(local.x, local.y, local.z);
    }

    /// <summary>
    /// A node's rotation in the game gun's space.
    /// </summary>
    private static System.Numerics.Quaternion Rotation(Transform node, Quaternion nativeRotation)
    {
        Quaternion local = nativeRotation * node.rotation;
        return new System.Numerics.Quaternion(local.x, local.y, local.z, local.w);
    }

    /// <summary>
    /// A model grip socket in the game gun's space; its rotation only when it is turned from the model's own.
    /// </summary>
    private static GunGrip Grip(Transform? socket, Transform model, Transform native, Quaternion nativeRotation)
    {
        if (socket == null)
        {
            return new GunGrip(System.Numerics.Vector3.Zero, null);
        }

        Quaternion turn = Quaternion.Inverse(model.rotation) * socket.rotation;
        System.Numerics.Vector3 position = Point(socket, native);
        // A socket turned less than 0.5 degrees from the model counts as unturned, and its
        // rotation is passed as null.
        System.Numerics.Quaternion? rotation = Quaternion.Angle(turn, Quaternion.identity) > 0.5f
            ? Rotation(socket, nativeRotation)
            : null;
        return new GunGrip(position, rotation);
    }

    /// <summary>
    /// The owner's sync IK while the weapon is wielded and its left arm solver exists, else null.
    /// </summary>
    internal static Player.PlayerSyncIK? WieldedSyncIK(ItemEquippable? weapon)
    {
        Player.PlayerAgent? owner = weapon != null ? weapon.Owner : null;
        Player.PlayerSyncIK? ik = owner != null ? owner.SyncIK : null;
        // The IK counts only while this weapon is the one wielded. Otherwise the arm target
        // belongs to another item.
        if (owner == null || owner.Inventory == null || owner.Inventory.WieldedItem != weapon
            || ik == null || ik.m_leftArmSolver == null)
        {
            return null;
        }

        return ik;
    }

    /// <summary>
    /// Nodes are compared by native pointer, so two wrapper objects for the same Unity object still
    /// match.
    /// </summary>
    private static bool IsProxy(Transform? node, Transform proxy) =>
        node != null && node.Pointer == proxy.Pointer;

    /// <summary>
    /// Takes the holder's and the weapon's node fields.
    /// With a mount, the mount's own nodes read back as the game's nodes they replaced.
    /// </summary>
    private static Bindings Capture(Gear.GearPartHolder holder, GunMount? mount = null)
    {
        // The weapon may be null. Every weapon field in the snapshot then stays null, and restores
        // skip the weapon.
        ItemEquippable? weapon = holder.GetComponentInParent<ItemEquippable>();
        Bindings snapshot = new()
        {
            Right = holder.m_aRightHand,
            Left = holder.m_aLeftHand,
            Muzzle = holder.m_aMuzzle,
            Sight = holder.m_aSightLook,
            Shell = holder.m_aShellEject,
            Flashlight = holder.m_aFlashlight,
            Weapon = weapon,
            WeaponRight = weapon != null ? weapon.m_rightHandGripAlign : null,
            WeaponLeft = weapon != null ? weapon.m_leftHandGripAlign : null,
            WeaponMuzzle = weapon != null ? weapon.MuzzleAlign : null,
            WeaponSight = weapon != null ? weapon.SightLookAlign : null,
        };
        // The player agent whose arm IK points at the left grip.
        snapshot.SyncIK = WieldedSyncIK(weapon);
        snapshot.Settings = weapon != null ? Settings(weapon) : null;
        // a hold copy is never taken for the game's settings; the original serves for the snapshot
        if (mount != null && snapshot.Settings != null && HoldCopyPointers.Contains(snapshot.Settings.Pointer))
        {
            // Capture never stores a hold copy as the game's settings. A mount that swapped in a
            // copy hands back the block the copy replaced, so a restore goes to the game's own
            // block.
            snapshot.Settings = mount._holdOriginal;
        }

        if (snapshot.SyncIK != null)
        {
            snapshot.SyncLeftTarget = snapshot.SyncIK.m_leftArmSolver.target;
        }

        // With a mount, each field still pointing at one of its nodes is read back as the game's
        // node it replaced. A later restore can then never write a proxy or socket into the game.
        if (mount != null)
        {
            snapshot.SyncProxy = mount._leftProxy;
            GunMount.Bindings donor = mount._native;
            if (IsProxy(snapshot.Right, mount._rightProxy))
            {
                // The right field read back as the proxy means the game's grip, as Refresh last
                // saw it. Refresh can move _donorGrip on after the first bind.
                snapshot.Right = mount._donorGrip;
            }

            if (IsProxy(snapshot.Left, mount._leftProxy))
            {
                // The left field read back as the proxy takes the left node from the first game
                // snapshot, not from _donorLeft.
                snapshot.Left = donor.Left;
            }

            if (mount._muzzle != null && snapshot.Muzzle == mount._muzzle)
            {
                snapshot.Muzzle = donor.Muzzle;
            }

            if (mount._sight != null && snapshot.Sight == mount._sight)
            {
                snapshot.Sight = donor.Sight;
            }

            if (mount._shell != null && snapshot.Shell == mount._shell)
            {
                snapshot.Shell = donor.Shell;
            }

            if (mount._flashlight != null && snapshot.Flashlight == mount._flashlight)
            {
                snapshot.Flashlight = donor.Flashlight;
            }

            if (IsProxy(snapshot.WeaponRight, mount._rightProxy))
            {
                snapshot.WeaponRight = donor.WeaponRight;
            }

            if (IsProxy(snapshot.WeaponLeft, mount._leftProxy))
            {
                snapshot.WeaponLeft = donor.WeaponLeft;
            }

            if (mount._muzzle != null && snapshot.WeaponMuzzle == mount._muzzle)
            {
                snapshot.WeaponMuzzle = donor.WeaponMuzzle;
            }

            if (mount._sight != null && snapshot.WeaponSight == mount._sight)
            {
                snapshot.WeaponSight = donor.WeaponSight;
            }

            if (IsProxy(snapshot.SyncLeftTarget, mount._leftProxy))
            {
                // The IK target read back as the proxy means the game's left node, as Refresh last
                // saw it.
                snapshot.SyncLeftTarget = mount._donorLeft;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Runs a restore step and records its failure instead of stopping: every step restores an independent reference and must run.
    /// </summary>
    private static void Attempt(Action action, List<Exception> failures)
    {
        try
        {
            action();
        }
        catch (Exception failure)
        {
            failures.Add(failure);
        }
    }

    /// <summary>
    /// A snapshot field the game has since destroyed reads as null.
    /// </summary>
    private static Transform? Live(Transform? value) =>
        value != null ? value : null;

    /// <summary>
    /// Restores the hand IK's real left target.
    /// Writes only targets still pointing at the proxy.
    /// </summary>
    private static void RestoreSyncTarget(Bindings snapshot, List<Exception> failures)
    {
        // Without IK or a proxy there is no target of this mount's to restore.
        if (snapshot.SyncIK == null || snapshot.SyncProxy is null)
        {
            return;
        }

        Attempt(() =>
        {
            // The target is written only while it still points at the proxy. A target the game has
            // set since then is left alone.
            if (snapshot.SyncIK.m_leftArmSolver != null
                && IsProxy(snapshot.SyncIK.m_leftArmSolver.target, snapshot.SyncProxy))
            {
                snapshot.SyncIK.SetLeftArmTarget(Live(snapshot.SyncLeftTarget));
            }
        }, failures);
    }

    /// <summary>Each restore step catches its own failure: every step restores an independent holder or weapon field and must run.</summary>
    private static void RestoreBindings(Gear.GearPartHolder holder, Bindings snapshot, List<Exception> failures)
    {
        // A destroyed holder skips the holder fields. The weapon and IK are still restored.
        if (holder != null)
        {
            Attempt(() => holder.m_aRightHand = Live(snapshot.Right), failures);
            Attempt(() => holder.m_aLeftHand = Live(snapshot.Left), failures);
            Attempt(() => holder.m_aMuzzle = Live(snapshot.Muzzle), failures);
            Attempt(() => holder.m_aSightLook = Live(snapshot.Sight), failures);
            Attempt(() => holder.m_aShellEject = Live(snapshot.Shell), failures);
            Attempt(() => holder.m_aFlashlight = Live(snapshot.Flashlight), failures);
        }

        ItemEquippable? weapon = snapshot.Weapon;
        if (weapon != null)
        {
            Attempt(() => weapon.m_rightHandGripAlign = Live(snapshot.WeaponRight), failures);
            Attempt(() => weapon.m_leftHandGripAlign = Live(snapshot.WeaponLeft), failures);
            Attempt(() => weapon.MuzzleAlign = Live(snapshot.WeaponMuzzle), failures);
            Attempt(() => weapon.SightLookAlign = Live(snapshot.WeaponSight), failures);
            Attempt(() =>
            {
                // only a hold copy is swapped back for the game's settings
                GameData.ItemFPSSettingsDataBlock? settings = snapshot.Settings;
                if (settings != null)
                {
                    GameData.ItemFPSSettingsDataBlock? current = Settings(weapon);
                    // Settings go back only while the weapon wears a hold copy. A block the game
                    // has set since then stays.
                    if (current != null && HoldCopyPointers.Contains(current.Pointer))
                    {
                        weapon.SetItemFPSSettingsForGear(settings);
                        Resettle(weapon);
                    }
                }
            }, failures);
        }

        RestoreSyncTarget(snapshot, failures);
    }

    internal static GunFrame Frame(Transform holder, Transform part)
    {
        Vector3 p = holder.InverseTransformPoint(part.position);
        // Rotations are kept relative to the holder, the counterpart of ApplyFrame.
        Quaternion r = Quaternion.Inverse(holder.rotation) * part.rotation;
        return new GunFrame(new System.Numerics.Vector3(p.x, p.y, p.z), new System.Numerics.Quaternion(r.x, r.y, r.z, r.w));
    }

    /// <summary>
    /// Places a part at a frame captured in holder-local space.
    /// </summary>
    internal static void ApplyFrame(Transform holder, Transform part, in GunFrame frame)
    {
        System.Numerics.Vector3 p = frame.Position;
        System.Numerics.Quaternion r = frame.Rotation;
        // Frames are stored relative to the holder, so the holder moving or turning carries every
        // placed part with it.
        part.position = holder.TransformPoint(new Vector3(p.X, p.Y, p.Z));
        part.rotation = holder.rotation * new Quaternion(r.X, r.Y, r.Z, r.W);
    }

    /// <summary>
    /// Places a socket at a grip table point in the model's space, creating it when the model has none;
    /// a drawn part is refused as a socket.
    /// </summary>
    internal static Transform? PlaceSocket(Transform root, Transform? socket, string socketName, System.Numerics.Vector3? point, string name)
    {
        if (point is not System.Numerics.Vector3 offset)
        {
            return socket;
        }

        if (socket == null)
        {
            // A created socket starts at identity rotation under the model. Create later turns it
            // to the game node.
            socket = new GameObject(socketName).transform;
            socket.SetParent(root, false);
            socket.localRotation = Quaternion.identity;
        }
        else if (socket.GetComponent<Renderer>() != null)
        {
            // A renderer is refused as a socket, since moving it to the point would move a visible
            // part of the model.
            throw new InvalidDataException($"The grip point of {name} names {socket.name}, which is a drawn part, not a socket.");
        }

        // The table point is in the model's local space, so it scales and turns with the model.
        socket.position = root.TransformPoint(new Vector3(offset.X, offset.Y, offset.Z));
        return socket;
    }

    private static Transform CreateProxy(Transform holder, string name)
    {
        GameObject proxyObject = new(name);
        try
        {
            proxyObject.transform.SetParent(holder, false);
            return proxyObject.transform;
        }
        catch
        {
            // SetParent may have attached the object before failing; never leave a proxy dangling.
            UnityEngine.Object.Destroy(proxyObject);
            throw;
        }
    }

    private static void DestroyProxy(Transform? proxy, List<Exception> failures)
    {
        if (proxy == null || proxy.WasCollected)
        {
            return;
        }

        GameObject proxyObject = proxy.gameObject;
        // The proxy is switched off and detached before Destroy, so it stops counting as a holder
        // child this frame.
        Attempt(() => proxyObject.SetActive(false), failures);
        Attempt(() => proxy.SetParent(null, true), failures);
        Attempt(() => UnityEngine.Object.Destroy(proxyObject), failures);
    }

    /// <summary>
    /// A snapshot of every field the mount writes, with the values to put back on release or
    /// failure.
    /// </summary>
    private sealed class Bindings
    {
        internal Transform? Right;
        internal Transform? Left;
        internal Transform? Muzzle;
        internal Transform? Sight;
        internal Transform? Shell;
        internal Transform? Flashlight;
        internal ItemEquippable? Weapon;
        internal Transform? WeaponRight;
        internal Transform? WeaponLeft;
        internal Transform? WeaponMuzzle;
        internal Transform? WeaponSight;
        internal Player.PlayerSyncIK? SyncIK;
        internal Transform? SyncLeftTarget;
        internal Transform? SyncProxy;

        internal GameData.ItemFPSSettingsDataBlock? Settings;

        // whether any field was written: a capture before every write has nothing to restore
        internal bool WritesAttempted;
    }
}
