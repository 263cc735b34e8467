using System.Collections.Generic;
using Player;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Shows a copy of the weapon an agent holds: a renderer-only copy of the wielded item
/// (<see cref="HeldCopy" />), placed each frame from the item align -- the local player's
/// PlayerSyncModel.ItemAlign, or a remote agent's item itself. Copies are kept for a few weapons
/// so switching back is immediate.
/// </summary>
public sealed class HeldMirror
{
    // Copies kept after their weapon leaves, so switching back is immediate. Trimmed FIFO.
    private const int Keep = 4;

    private readonly PlayerAgent _agent;
    private readonly bool _local;
    private readonly int _layer;
    private readonly string _label;

    private readonly List<HeldCopy> _copies = new();
    private HeldCopy? _current;

    // The transform the copy is placed from: the local player's PlayerSyncModel.ItemAlign, or a
    // remote agent's wielded item.
    private Transform? _source;
    private float _scale = 1f;
    private bool _shadowOnly;

    internal HeldMirror(PlayerAgent agent, int layer, string label)
    {
        _agent = agent;
        // Decides both the placement source and whether the copy carries the item's scale.
        _local = BodyConvert.IsLocal(agent);
        _layer = layer;
        _label = label;
    }

    /// <summary>A copy of the weapon is displayed.</summary>
    public bool Shown => _current != null && _current.Shown;

    /// <summary>Ready for the next frame's transform.</summary>
    public void Refresh()
    {
        PlayerInventoryBase? inventory = _agent != null && !_agent.WasCollected ? _agent.Inventory : null;
        InventorySlot slot = inventory != null
            ? inventory!.WieldedSlot
            : InventorySlot.None;
        // The holster slot counts as not wielding, so nothing is shown while the weapon is put
        // away.
        bool wielding = slot != InventorySlot.None && slot != InventorySlot.HolsterSlot;
        ItemEquippable? item = wielding && inventory != null ? inventory!.WieldedItem : null;
        if (item != null && item!.WasCollected) item = null;

        // A different weapon shows its own copy; the previous one goes back to waiting.
        Select(item);
        // With no wielded item there is nothing to place from, so Place will hide any shown copy.
        if (item == null) { _source = null; return; }

        PlayerSyncModelData? sync = _local && _agent != null ? _agent.PlayerSyncModel : null;
        // The local player is placed from the third-person body's item align; a remote agent from
        // the item itself.
        Transform? source = _local ? (sync != null ? sync.ItemAlign : null) : item!.transform;
        if (source == null) Plugin.Logger.ErrorOnce(
            "visual-held-copy-players-third-person-body",
            "ForgeVisual held copy " + _label + ": the player's third-person body has no item align; the hand holds nothing.");
        _source = source;
    }

    private void Select(ItemEquippable? item)
    {
        // Hide the copy shown for a different weapon.
        if (_current != null && (item == null || _current.SourceId != item!.GetInstanceID()))
        {
            _current.Show(on: false);
            _current = null;
        }
        if (item == null) return;

        // A copy built for a different mount than the item's current one is dropped, not reused.
        GunMount? present = GunMount.Of(item!.GearPartHolder);
        for (int i = _copies.Count - 1; i >= 0; i--)
        {
            // A copy for this item built with another mount is stale geometry, since the mount
            // hides different parts.
            if (_copies[i].SourceId != item!.GetInstanceID() || _copies[i].Mount == present) continue;
            if (ReferenceEquals(_current, _copies[i])) _current = null;
            _copies[i].Destroy();
            _copies.RemoveAt(i);
        }

        if (_current != null) return;

        for (int i = 0; i < _copies.Count; i++)
        {
            if (_copies[i].SourceId != item!.GetInstanceID()) continue;
            Use(_copies[i]);
            return;
        }

        // Build returns null while the gear is still spawning; nothing is cached and the next
        // Refresh tries again.
        HeldCopy? copy = HeldCopy.Build(item, present, _layer, thirdPerson: !_local, _label);
        if (copy == null) return;
        // The first entry is the oldest added, so the cache trims first in, first out.
        if (_copies.Count >= Keep) { _copies[0].Destroy(); _copies.RemoveAt(0); }
        _copies.Add(copy);
        Use(copy);
    }

    private void Use(HeldCopy copy)
    {
        // A failed copy stays cached so the build is not retried every frame, but it is never
        // shown.
        if (copy.Failed) return;
        _current = copy;
        copy.ShadowOnly(_shadowOnly);
        copy.Resize(_scale);
    }


    /// <summary>
    /// Places the displayed copy from the source turned by <paramref name="turn" />, shifted by
    /// <c>bodyHand</c> and <c>modelHand</c> at <paramref name="scale" /> (see
    /// <see cref="HeldPlacement" />). Hides it when the source is gone.
    /// </summary>
    public void Place(Quaternion turn, Transform bodyHand, Transform modelHand, float scale)
    {
        if (_current == null) return;
        if (_source == null || _source!.WasCollected) { _current.Show(on: false); return; }
        // Rescaling only on change avoids setting the root scale every frame.
        if (scale != _scale) { _scale = scale; _current.Resize(scale); }

        _current.Place(turn, _source!, bodyHand.position, modelHand.position, scale);
        _current.Show(on: true);
    }

    /// <summary>Keep it, in case the same weapon comes back out.</summary>
    public void Hide() { _current?.Show(on: false); }

    /// <summary>Force the shadow-only look on or off for the displayed copy.</summary>
    public void ShadowOnly(bool on)
    {
        _shadowOnly = on;
        _current?.ShadowOnly(on);
    }

    /// <summary>The displayed copy's muzzle point in world space, or false when nothing is
    /// displayed this frame.</summary>
    public bool TryMuzzle(out Vector3 muzzle)
    {
        muzzle = default;
        if (_current == null || !_current.Shown) return false;   // stowed copy = no muzzle
        muzzle = _current.Muzzle;
        return true;
    }

    public void Destroy()
    {
        for (int i = 0; i < _copies.Count; i++) _copies[i].Destroy();
        _copies.Clear();
        _current = null;
        _source = null;
    }
}
