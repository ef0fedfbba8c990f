/*
 * Declares a byte-sized enum with the two values Own and Suit.
 */
using ForgeCore;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceFrames;

internal enum LoanGun : byte
{
    Own,
    Suit,
}
