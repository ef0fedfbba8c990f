namespace ForgeOrdnanceFrames;

/// <summary>
/// One suit in the world: what the host holds true and every peer mirrors. Times are
/// Time.time values; 0 means the timer is not running.
/// </summary>
internal sealed class FrameRecord
{
    internal FrameRecord(ulong thrower, uint throwId, FrameSpec spec)
    {
        Thrower = thrower;
        ThrowId = throwId;
        Spec = spec;
        // A new suit is full: the model's own armor, barrier and ammunition.
        Armor = spec.Armor;
        Shield = spec.Shield?.Capacity ?? 0f;
        ShieldUp = true;
        Magazine = spec.Weapon.Magazine;
        Reserve = spec.Weapon.Reserve;
    }

    internal ulong Thrower { get; }
    internal uint ThrowId { get; }
    internal FrameSpec Spec { get; }
    /// <summary>The ordnance definition the suit was called in with (its name in the cockpit).</summary>
    internal uint DefinitionKey;

    internal FrameState State;
    /// <summary>When the current timed state (Arriving, Entering, Exiting, Destroyed) ends.</summary>
    internal float StateEndsAt;
    /// <summary>The pilot's player lookup; 0 when no one is in the suit.</summary>
    internal ulong Pilot;
    internal bool HasPilot => Pilot != 0;

    internal float Armor;
    internal float Shield;
    /// <summary>False once the barrier broke, until it has regenerated full.</summary>
    internal bool ShieldUp;
    /// <summary>No regeneration before this time (host only).</summary>
    internal float ShieldRestsUntil;
    internal int Magazine;
    internal int Reserve;

    internal float X, Y, Z, Yaw;

    /// <summary>Raised by every change the host makes; peers drop older states.</summary>
    internal uint Sequence;
    /// <summary>The player whose host wrote this state.</summary>
    internal ulong Authority;
    /// <summary>Changes on each boarding, so requests made for an earlier ride are dropped.</summary>
    internal uint Drive;

    internal float BoostEndsAt;
    internal float BoostReadyAt;
    internal bool Boosting(float now) => now < BoostEndsAt;
    internal bool Sieged;
    /// <summary>Non-zero while the siege deploy runs.</summary>
    internal float SiegeDeployEndsAt;
    internal float RocketsReadyAt;
}
