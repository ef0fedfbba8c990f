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
