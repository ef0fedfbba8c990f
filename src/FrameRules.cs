using System;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The host's rules for a suit record: its timed states, who may board and leave, the specials,
/// damage and the barrier. Every change raises the record's Sequence, so peers can tell the
/// newer state. Read-only checks (BarrierUp, Planted, SpeedMultiplier...) run on every peer.
/// </summary>
internal static class FrameRules
{
    /// <summary>How near a boarder must be, after the host's 0.6 m allowance.</summary>
    internal const float BoardingReach = 1.5f;
    /// <summary>A pilot further than this from the suit while entering or exiting is taken away.</summary>
    internal const float TakenReach = 3f;
    internal const float WreckSeconds = 12f;
    /// <summary>Seconds between the tubes of a salvo.</summary>
    internal const float RocketGap = 0.15f;
    /// <summary>The barrier dome's centre stands this high over the suit's feet.</summary>
    private const float DomeLift = 1.2f;

    private static void Changed(FrameRecord r) => r.Sequence++;

    internal static void Place(FrameRecord r, float x, float y, float z, float yaw)
    {
        r.X = x; r.Y = y; r.Z = z; r.Yaw = yaw;
        Changed(r);
    }

    /// <summary>
    /// Ends the timed states that are due: Arriving and Exiting become Idle (the pilot leaves),
    /// Entering becomes Piloted, a wreck asks to be removed; a charge or a siege deploy that is
    /// over is cleared. True when the record changed.
    /// </summary>
    internal static bool Tick(FrameRecord r, float now, out bool remove)
    {
        remove = false;
        var changed = false;
        if (now >= r.StateEndsAt)
            switch (r.State)
            {
                case FrameState.Arriving: r.State = FrameState.Idle; changed = true; break;
                case FrameState.Entering: r.State = FrameState.Piloted; changed = true; break;
                case FrameState.Exiting: r.State = FrameState.Idle; r.Pilot = 0; changed = true; break;
                case FrameState.Destroyed: remove = true; return false;
            }
        // A running charge keeps BoostEndsAt; 0 means none, which CanSiege reads without a clock.
        if (r.BoostEndsAt > 0f && now >= r.BoostEndsAt) { r.BoostEndsAt = 0f; changed = true; }
        if (r.SiegeDeployEndsAt > 0f && now >= r.SiegeDeployEndsAt) { r.SiegeDeployEndsAt = 0f; changed = true; }
        if (changed) Changed(r);
        return changed;
    }

    /// <summary>Refusals in the order of FrameRejection: the suit, the distance, then the boarder.</summary>
    internal static FrameRejection CanEnter(FrameRecord r, float distance, bool alreadyPiloting, bool down)
    {
        if (r.State != FrameState.Idle || r.HasPilot) return FrameRejection.NotIdle;
        if (!(distance <= BoardingReach)) return FrameRejection.TooFar;
        if (alreadyPiloting) return FrameRejection.AlreadyPiloting;
        return down ? FrameRejection.PilotDown : FrameRejection.None;
    }

    /// <summary>The boarding starts; a new drive makes requests of any earlier ride stale.</summary>
    internal static void Enter(FrameRecord r, ulong pilot, float now)
    {
        r.Pilot = pilot;
        r.State = FrameState.Entering;
        r.StateEndsAt = now + FrameSequence.EnterSeconds;
        r.Drive++;
        Changed(r);
    }

    /// <summary>Only the pilot, and only once the suit is fully piloted.</summary>
    internal static FrameRejection CanExit(FrameRecord r, ulong sender)
        => !r.HasPilot || r.Pilot != sender ? FrameRejection.NotPilot
            : r.State != FrameState.Piloted ? FrameRejection.NotIdle
            : FrameRejection.None;

    /// <summary>The power-down starts where the suit stands; the pilot leaves when it ends.</summary>
    internal static void Exit(FrameRecord r, float now, float x, float y, float z, float yaw)
    {
        StopSpecials(r);
        r.State = FrameState.Exiting;
        r.StateEndsAt = now + FrameBootScreen.DownSeconds;
        Place(r, x, y, z, yaw);
    }

    /// <summary>The pilot is out at once and the suit stands idle at the given spot.</summary>
    internal static void Eject(FrameRecord r, float x, float y, float z, float yaw)
    {
        StopSpecials(r);
        r.Pilot = 0;
        r.State = FrameState.Idle;
        Place(r, x, y, z, yaw);
    }

    private static void StopSpecials(FrameRecord r)
    {
        r.Sieged = false;
        r.BoostEndsAt = r.SiegeDeployEndsAt = 0f;
    }

    /// <summary>
    /// An entering or exiting pilot who is seized, or who is moved away from the suit, breaks the
    /// sequence. A piloted suit follows its pilot, so it is never interrupted.
    /// </summary>
    internal static bool Interrupted(FrameRecord r, bool seized, float x, float y, float z)
        => r.State is FrameState.Entering or FrameState.Exiting
            && (seized || Square(x - r.X, y - r.Y, z - r.Z) > TakenReach * TakenReach);

    /// <summary>The pilot's gun reading; true when it changed what the record holds.</summary>
    internal static bool ReportAmmo(FrameRecord r, ulong sender, int magazine, int reserve)
    {
        if (!r.HasPilot || r.Pilot != sender || magazine < 0 || reserve < 0) return false;
        if (magazine == r.Magazine && reserve == r.Reserve) return false;
        r.Magazine = magazine;
        r.Reserve = reserve;
        Changed(r);
        return true;
    }

    /// <summary>NotPilot and NotIdle come first for every special, then NoSpecial.</summary>
    private static FrameRejection Special(FrameRecord r, ulong sender, object part)
        => !r.HasPilot || r.Pilot != sender ? FrameRejection.NotPilot
            : r.State != FrameState.Piloted ? FrameRejection.NotIdle
            : part == null ? FrameRejection.NoSpecial
            : FrameRejection.None;

    internal static FrameRejection CanBoost(FrameRecord r, ulong sender, float now)
    {
        var reason = Special(r, sender, r.Spec.Boost);
        return reason != FrameRejection.None ? reason
            : Planted(r) ? FrameRejection.Planted
            : r.Boosting(now) ? FrameRejection.Charging
            : now < r.BoostReadyAt ? FrameRejection.Cooling
            : FrameRejection.None;
    }

    internal static void Boost(FrameRecord r, float now)
    {
        var boost = r.Spec.Boost;
        r.BoostEndsAt = now + boost.Seconds;
        // The cooldown runs from the end of the charge.
        r.BoostReadyAt = r.BoostEndsAt + boost.Cooldown;
        Changed(r);
    }

    /// <summary>A suit charging cannot plant, and a deploy under way cannot be undone.</summary>
    internal static FrameRejection CanSiege(FrameRecord r, ulong sender)
    {
        var reason = Special(r, sender, r.Spec.Siege);
        return reason != FrameRejection.None ? reason
            : r.BoostEndsAt > 0f ? FrameRejection.Charging
            : r.SiegeDeployEndsAt > 0f ? FrameRejection.Cooling
            : FrameRejection.None;
    }

    /// <summary>Plants (the deploy timer starts) or lifts the suit; true when that changed anything.</summary>
    internal static bool SetSiege(FrameRecord r, float now, bool on)
    {
        if (on == r.Sieged) return false;
        r.Sieged = on;
        r.SiegeDeployEndsAt = on && r.Spec.Siege.Deploy > 0f ? now + r.Spec.Siege.Deploy : 0f;
        Changed(r);
        return true;
    }

    /// <summary>A planted suit stays planted through its deploy and until it is lifted.</summary>
    internal static bool Planted(FrameRecord r) => r.Sieged;

    internal static float SpeedMultiplier(FrameRecord r, float now)
    {
        var spec = r.Spec;
        var scale = spec.Movement.Speed;
        if (spec.Boost != null && r.Boosting(now)) scale *= spec.Boost.Speed;
        if (spec.Siege != null && Planted(r)) scale *= spec.Siege.Speed;
        return scale;
    }

    /// <summary>A granted salvo starts the cooldown at once.</summary>
    internal static FrameRejection Rockets(FrameRecord r, ulong sender, float now)
    {
        var reason = Special(r, sender, r.Spec.Rockets);
        if (reason != FrameRejection.None) return reason;
        if (now < r.RocketsReadyAt) return FrameRejection.Cooling;
        r.RocketsReadyAt = now + r.Spec.Rockets.Cooldown;
        Changed(r);
        return FrameRejection.None;
    }

    /// <summary>
    /// A target is clear when no rocket's blast can reach the shooter: the nearest landing is the
    /// distance less the spread, and the blast reaches its radius.
    /// </summary>
    internal static bool RocketsClear(RocketsSpec rockets, float distance) => distance >= rockets.Radius + rockets.Spread;

    /// <summary>
    /// Shot i of a salvo: its landing offset, spread evenly over a disc of the given radius, and
    /// its delay. Worked out from the host's seed alone, so every peer flies the same pattern.
    /// </summary>
    internal static void RocketShot(uint seed, int i, float spread, out float dx, out float dz, out float start)
    {
        var angle = Unit(seed, (uint)i * 2u) * MathF.PI * 2f;
        // The square root spreads the landings evenly over the disc's area.
        var reach = spread * MathF.Sqrt(Unit(seed, (uint)i * 2u + 1u));
        dx = MathF.Cos(angle) * reach;
        dz = MathF.Sin(angle) * reach;
        start = i * RocketGap;
    }

    /// <summary>A number in [0, 1) from the seed and a stream index (a murmur-style mix).</summary>
    private static float Unit(uint seed, uint stream)
    {
        var h = seed * 0x9E3779B1u ^ (stream + 1u) * 0x85EBCA77u;
        h ^= h >> 16; h *= 0x7FEB352Du;
        h ^= h >> 15; h *= 0x846CA68Bu;
        h ^= h >> 16;
        return (h >> 8) / 16777216f;
    }

    /// <summary>
    /// The scan tags enemies by their alertness, 0 asleep to 1 hunting: the ones that have not yet
    /// turned on the team, which a pilot would otherwise walk into unseen.
    /// </summary>
    internal static bool ScanTags(float alert) => alert < 1f;

    /// <summary>Armor damage; true when it wrecks the suit, which throws its pilot out and burns 12 s.</summary>
    internal static bool Damage(FrameRecord r, float damage, float now)
    {
        if (r.State == FrameState.Destroyed || !(damage > 0f)) return false;
        r.Armor = Math.Max(0f, r.Armor - damage);
        Changed(r);
        if (r.Armor > 0f) return false;
        StopSpecials(r);
        r.Pilot = 0;
        r.State = FrameState.Destroyed;
        r.StateEndsAt = now + WreckSeconds;
        r.Shield = 0f;
        r.ShieldUp = false;
        return true;
    }

    /// <summary>
    /// The barrier takes a hit and holds off regeneration for its delay. True when the hit broke
    /// it, a change the host sends at once.
    /// </summary>
    internal static bool ShieldHit(FrameRecord r, float damage, float now)
    {
        var shield = r.Spec.Shield;
        if (shield == null || !(damage > 0f)) return false;
        r.Shield = Math.Max(0f, r.Shield - damage);
        r.ShieldRestsUntil = now + shield.Delay;
        Changed(r);
        if (r.Shield > 0f || !r.ShieldUp) return false;
        r.ShieldUp = false;
        return true;
    }

    /// <summary>Regenerates after the delay; a broken barrier is up again once full. True when it grew.</summary>
    internal static bool RegenShield(FrameRecord r, float now, float dt)
    {
        var shield = r.Spec.Shield;
        if (shield == null || r.Shield >= shield.Capacity || now < r.ShieldRestsUntil || !(shield.Regen * dt > 0f)) return false;
        r.Shield = Math.Min(shield.Capacity, r.Shield + shield.Regen * dt);
        if (r.Shield >= shield.Capacity) r.ShieldUp = true;
        Changed(r);
        return true;
    }

    /// <summary>The dome stands only around a piloted suit whose barrier is up and holds something.</summary>
    internal static bool BarrierUp(FrameRecord r)
        => r.Spec.Shield != null && r.State == FrameState.Piloted && r.ShieldUp && r.Shield > 0f;

    /// <summary>An enemy at that spot is inside the raised dome.</summary>
    internal static bool Repels(FrameRecord r, float x, float y, float z)
        => BarrierUp(r) && Square(x - r.X, y - (r.Y + DomeLift), z - r.Z) <= Dome(r);

    /// <summary>
    /// The dome around the pilot at p shelters a target inside it from a source outside it. A
    /// source with no known position (NaN) is neither, so it is not sheltered against.
    /// </summary>
    internal static bool Shelters(FrameRecord r, float px, float py, float pz, float tx, float ty, float tz, float sx, float sy, float sz)
        => BarrierUp(r)
            && Square(tx - px, ty - (py + DomeLift), tz - pz) <= Dome(r)
            && Square(sx - px, sy - (py + DomeLift), sz - pz) > Dome(r);

    private static float Dome(FrameRecord r) => r.Spec.Shield.Radius * r.Spec.Shield.Radius;

    private static float Square(float x, float y, float z) => x * x + y * y + z * z;
}
