using Player;
using UnityEngine;

namespace ForgeOrdnanceFrames;

internal sealed partial class FrameCarry
{
    /// <summary>
    /// Shows the pilot's item on the suit: a wielded one in the suit's hands, a stowed one on its
    /// back once the back is measured. Anything else lets the item go.
    /// </summary>
    internal void Show(PlayerAgent pilot, Transform suit, float backZ, Transform? chest, Vector3 hands, bool stows)
    {
        var item = Carried(pilot, stows);
        var held = item != null && pilot.Inventory.WieldedSlot == InventorySlot.InPocket;
        if (item == null || item.WasCollected || (!held && float.IsNaN(backZ)))
        {
            Release();
            return;
        }
        if (_item == null || item.Pointer != _item.Pointer)
        {
            Release();
            Take(item);
        }
        Place(suit, backZ, chest, held ? hands : null);
    }

    /// <summary>
    /// Puts the item back where it was taken from, unless it has since been given another parent,
    /// and switches off an item that was switched on here.
    /// </summary>
    internal void Release()
    {
        var item = _item;
        if (item == null) return;
        _item = null;
        if (!item.WasCollected)
        {
            var transform = item.transform;
            if (_displaced && (transform.parent?.Pointer ?? System.IntPtr.Zero) == _parent)
            {
                transform.localPosition = _localPosition;
                transform.localRotation = _localRotation;
            }
            if (_woken) item.gameObject.SetActive(false);
        }
        _renderers = System.Array.Empty<Renderer>();
        _displaced = _woken = _hung = false;
        _parent = System.IntPtr.Zero;
    }
}
