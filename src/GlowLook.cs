/*
 * Declares byte-sized glow modes, from Off through Opening.
 */
using ForgeCore;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceFrames;

internal enum GlowLook : byte
{
    Off,
    Standby,
    StandbyDamaged,
    Normal,
    Damaged,
    Overheat,
    Opening,
}
