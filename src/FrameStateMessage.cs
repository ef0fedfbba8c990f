using System;
using System.Runtime.InteropServices;

namespace ForgeOrdnanceFrames;

/// <summary>
/// A suit's whole state as the host sends it. Timers travel as seconds remaining, so peers whose
/// clocks differ still agree on how long each has left.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameStateMessage
{
    /// <summary>Flags bits.</summary>
    internal const byte SiegedFlag = 1, ShieldUpFlag = 2;

    public ulong Authority;
    public uint Sequence;
    /// <summary>The FrameSpecKey of the suit's model.</summary>
    public ulong Spec;
    public uint Definition;
    public byte State;
    public ulong Pilot;
    public byte Flags;
    public byte Ejection;
    public uint Drive;
    public float StateRemaining;
    public float BoostRemaining;
    public float BoostReadyRemaining;
    public float SiegeDeployRemaining;
    public float RocketsRemaining;
    public float X, Y, Z, Yaw;
    public float Armor;
    public float Shield;
    public int Magazine;
    public int Reserve;

    internal static FrameStateMessage From(FrameRecord r, float now, FrameEjection ejection) => new()
    {
        Authority = r.Authority,
        Sequence = r.Sequence,
        Spec = FrameSpecKey.Of(r.Spec),
        Definition = r.DefinitionKey,
        State = (byte)r.State,
        Pilot = r.Pilot,
        Flags = (byte)((r.Sieged ? SiegedFlag : 0) | (r.ShieldUp ? ShieldUpFlag : 0)),
        Ejection = (byte)ejection,
        Drive = r.Drive,
        StateRemaining = Remaining(r.StateEndsAt, now),
        BoostRemaining = Remaining(r.BoostEndsAt, now),
        BoostReadyRemaining = Remaining(r.BoostReadyAt, now),
        SiegeDeployRemaining = Remaining(r.SiegeDeployEndsAt, now),
        RocketsRemaining = Remaining(r.RocketsReadyAt, now),
        X = r.X, Y = r.Y, Z = r.Z, Yaw = r.Yaw,
        Armor = r.Armor,
        Shield = r.Shield,
        Magazine = r.Magazine,
        Reserve = r.Reserve,
    };

    /// <summary>
    /// Writes this state into the record. Refused, changing nothing, for a state older than the
    /// record's, another model, or values no host sends.
    /// </summary>
    internal readonly bool ApplyTo(FrameRecord r, float now)
    {
        if (Sequence < r.Sequence || Spec != FrameSpecKey.Of(r.Spec)) return false;
        if (!Enum.IsDefined((FrameState)State) || !Enum.IsDefined((FrameEjection)Ejection)) return false;
        if (!Valid(StateRemaining) || !Valid(BoostRemaining) || !Valid(BoostReadyRemaining)
            || !Valid(SiegeDeployRemaining) || !Valid(RocketsRemaining) || !Valid(Armor) || !Valid(Shield)
            || !float.IsFinite(X) || !float.IsFinite(Y) || !float.IsFinite(Z) || !float.IsFinite(Yaw)
            || Magazine < 0 || Reserve < 0) return false;
        r.Authority = Authority;
        r.Sequence = Sequence;
        // A record seeded by its arrival already knows its definition; an unknown one stays 0.
        if (Definition != 0) r.DefinitionKey = Definition;
        r.State = (FrameState)State;
        r.Pilot = Pilot;
        r.Sieged = (Flags & SiegedFlag) != 0;
        r.ShieldUp = (Flags & ShieldUpFlag) != 0;
        r.Drive = Drive;
        r.StateEndsAt = now + StateRemaining;
        r.BoostEndsAt = At(BoostRemaining, now);
        r.BoostReadyAt = At(BoostReadyRemaining, now);
        r.SiegeDeployEndsAt = At(SiegeDeployRemaining, now);
        r.RocketsReadyAt = At(RocketsRemaining, now);
        r.X = X; r.Y = Y; r.Z = Z; r.Yaw = Yaw;
        r.Armor = Armor;
        r.Shield = Shield;
        r.Magazine = Magazine;
        r.Reserve = Reserve;
        return true;
    }

    private static float Remaining(float at, float now) => Math.Max(0f, at - now);
    /// <summary>A timer with nothing left is stopped (0), not set to now.</summary>
    private static float At(float remaining, float now) => remaining > 0f ? now + remaining : 0f;
    private static bool Valid(float value) => float.IsFinite(value) && value >= 0f;
}
