using System;
using System.Collections.Generic;
using GameData;
using Gear;

namespace ForgeOrdnanceFrames;

// Recoil block copies for the held weapon, keyed by the source block and a multiplier.
internal static class GunSteady
{
    private static readonly Dictionary<(IntPtr Block, float Multiplier), RecoilDataBlock> Copies = new();

    private static BulletWeapon? _weapon;
    private static RecoilDataBlock? _original;
    private static RecoilDataBlock? _applied;
    /// <summary>
    /// -1 means no multiplier is applied.
    /// </summary>
    private static float _multiplier = -1f;

    internal static bool Idle => _weapon == null;

    // Puts a copy of the weapon's recoil, scaled by the multiplier, on it and its archetype. Another
    // weapon or multiplier puts the original back first; a null weapon only puts it back.
    internal static void Apply(BulletWeapon? weapon, float multiplier)
    {
        if (_weapon != null && (!ReferenceEquals(_weapon, weapon) || _multiplier != multiplier)) Restore();
        if (weapon == null || weapon.WasCollected || _weapon != null) return;
        _weapon = weapon;
        _multiplier = multiplier;
        var original = weapon.RecoilData;
        // A weapon without recoil has nothing to copy, and Restore then writes nothing back.
        if (original == null) return;
        if (!Copies.TryGetValue((original.Pointer, multiplier), out var copy))
            Copies[(original.Pointer, multiplier)] = copy = new RecoilDataBlock
            {
                verticalKick = original.verticalKick * multiplier,
                horizontalKick = original.horizontalKick * multiplier,
            };
        _original = original;
        _applied = copy;
        weapon.RecoilData = copy;
        if (weapon.m_archeType != null) weapon.m_archeType.m_recoilData = copy;
    }

    // Puts the original recoil block back on the weapon and its archetype.
    private static void Restore()
    {
        var weapon = _weapon;
        // Writes back only if a copy was applied and the weapon still exists.
        if (weapon != null && !weapon.WasCollected && _original != null && _applied != null)
        {
            weapon.RecoilData = _original;
            if (weapon.m_archeType != null)
                weapon.m_archeType.m_recoilData = _original;
        }

        // Cleared even when nothing was written back, so Idle becomes true.
        _weapon = null;
        _applied = null;
        _original = null;
        _multiplier = -1f;
    }
}
