using Player;
using UnityEngine;

namespace ForgeOrdnanceFrames;

// The weapon aboard one suit: its parent, local place and renderers are noted when it is taken,
// and it is placed in the suit's hands or on its back, hung against the chest once measured.
internal sealed partial class FrameCarry
{
    private ItemEquippable? _item;
    private bool _displaced;
    private Renderer[] _renderers = System.Array.Empty<Renderer>();
    private bool _woken;
    /// <summary>
    /// Held as a native pointer, not a managed reference. It is zero when the item had no parent.
    /// </summary>
    private nint _parent;
    private Vector3 _localPosition;
    private Quaternion _localRotation;
    private bool _hung;
    private Vector3 _hungAt;
    private Quaternion _hungTurn;

    // The pilot's wielded pocket item, else, when it stows, the one loaded in the pocket slot of
    // the backpack; null with neither.
    private ItemEquippable? Carried(PlayerAgent pilot, bool stows)
    {
        var inventory = pilot.Inventory;
        if (inventory == null) return null;
        // A wielded pocket item is used even when stows is false.
        if (inventory.WieldedSlot == InventorySlot.InPocket)
            return inventory.WieldedItem;
        if (!stows
            || pilot.Owner == null
            || !PlayerBackpackManager.TryGetBackpack(pilot.Owner, out var backpack) || backpack is null
            || !backpack.TryGetBackpackItem(InventorySlot.InPocket, out var packed) || packed is null || !packed.IsLoaded)
            return null;
        var item = packed.Instance;
        if (item == null) return null;
        // When the same native item is already held, that instance is reused rather than cast
        // again.
        return _item == null || item.Pointer != _item.Pointer
            ? item.TryCast<ItemEquippable>()
            : _item;
    }

    internal bool Shows(Renderer renderer)
    {
        if (_item == null) return false;
        for (var i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null && _renderers[i].Pointer == renderer.Pointer)
                return true;
        return false;
    }

    private void Take(ItemEquippable item)
    {
        _item = item;
        _parent = item.transform.parent?.Pointer ?? System.IntPtr.Zero;
        _localPosition = item.transform.localPosition;
        _localRotation = item.transform.localRotation;
        // An inactive item is switched on so its renderers can draw, and _woken records that this
        // class turned it on.
        if (!item.gameObject.activeSelf)
        {
            item.gameObject.SetActive(true);
            _woken = true;
        }
        // Passing true also collects renderers on inactive children.
        _renderers = item.GetComponentsInChildren<Renderer>(true);
    }

    // Hands given: the item sits at the hands, turned with the suit. Otherwise, once hung, it
    // follows the chest by the offset noted when it was first placed.
    private void Place(Transform suit, float backZ, Transform? chest, Vector3? hands)
    {
        var transform = _item!.transform;
        foreach (var renderer in _renderers)
        {
            if (renderer == null || renderer.WasCollected) continue;
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }
        // Hands override the hung place, and the chest offset is used only after a back placement
        // with a chest.
        var attached = !hands.HasValue && chest != null && _hung;
        transform.rotation = attached ? chest!.rotation * _hungTurn : suit.rotation;
        var centre = Vector3.zero;
        var depth = 0f;
        if (Extent(out var bounds))
        {
            centre = bounds.center - transform.position;
            var axis = suit.forward;
            // This is the bounds' size along the suit's forward axis. For example, forward (0,0,1)
            // with size (0.2,0.3,0.8) gives 0.8. Forward (0.707,0,0.707) with size x 0.2 and z 0.8
            // gives about 0.71.
            depth = Mathf.Abs(axis.x) * bounds.size.x + Mathf.Abs(axis.y) * bounds.size.y
                    + Mathf.Abs(axis.z) * bounds.size.z;
        }
        Vector3 target;
        if (hands.HasValue)
            target = hands!.Value;
        else if (attached)
            target = chest!.TransformPoint(_hungAt);
        else
        {
            // Not yet hung: the back socket's centre, remembered against the chest when there is one.
            var chestHeight = chest != null
                ? suit.InverseTransformPoint(chest.position).y
                : 1.6f;
            var (x, y, z) = CarrySocket.Centre(backZ, chestHeight, depth);
            target = suit.TransformPoint(new Vector3(x, y, z));
            if (chest != null)
            {
                // Recorded only once. Later calls without hands take the attached branch and reuse
                // this offset.
                _hungAt = chest.InverseTransformPoint(target);
                _hungTurn = Quaternion.Inverse(chest.rotation) * suit.rotation;
                _hung = true;
            }
        }
        // Subtracting the centre puts the bounds' centre, not the item's pivot, on the target.
        // When nothing could be measured, centre is zero and the pivot is used.
        transform.position = target - centre;
        _displaced = true;
    }

    // The carried item's world bounds; false with nothing to measure.
    private bool Extent(out Bounds bounds)
    {
        // Bounds with a squared size of 1e-6 or less count as nothing to measure.
        return ForgeVisual.Models.WorldBounds(_renderers, out bounds) && bounds.size.sqrMagnitude > 1e-6f;
    }
}
