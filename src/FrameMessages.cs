/*
 * Fixed-layout message structs for frame networking. Pack = 1 removes padding, so each struct's
 * size is just the sum of its fields. All but the checkpoint message begin with a Thrower and
 * ThrowId pair.
 */
using System.Runtime.InteropServices;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Size: 8 + 4 + six floats (24) + 1 = 37 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameFireMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float OriginX, OriginY, OriginZ;
    public float TargetX, TargetY, TargetZ;
    public byte Shots;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameHitMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float SourceX, SourceZ;
    public float Damage;
    public byte Shielded;
}

/// <summary>
/// Size: 8 + 4 + 1 + 4 + 4 + 8 + 4 + 1 = 34 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameRequestMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public byte Kind;
    public int Magazine;
    public int Reserve;
    public ulong Epoch;
    public uint Drive;
    public byte Value;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameCheckpointMessage
{
    /// <summary>
    /// Kind carries one of these four constants, 0 to 3.
    /// </summary>
    public const byte Request = 0;
    public const byte Begin = 1;
    public const byte Entry = 2;
    public const byte Commit = 3;

    public byte Kind;
    public int Count;
    public uint Revision;
    public ulong Thrower;
    public uint ThrowId;
    /// <summary>
    /// The nested state struct is stored inline, so this message's size grows with it.
    /// </summary>
    public FrameStateMessage State;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameRejectMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public byte Kind;
    public byte Reason;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameRocketMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float TargetX, TargetY, TargetZ;
    public ushort Seed;
    public ulong Epoch;
    public uint Drive;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameBumpMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float X;
    public float Y;
    public float Z;
    public float DirX;
    public float DirZ;
}
