using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceFrames;

// Thin wrappers over the game FX this pack borrows; each plays where Fx found it, or not at all.
internal static class FrameFx
{
    // The rocket's ribbon: a warm head fading to an orange tail.
    private static readonly TrailStyle RocketStyle = new()
    {
        RibbonPoints = 28, RibbonStep = 0.02f, RibbonWidth = 0.18f, RibbonTaper = 0.06f,
        RibbonHead = new Color(1f, 0.82f, 0.5f, 0.95f), RibbonTail = new Color(1f, 0.4f, 0.12f, 0f),
        RibbonBlend = FxBlend.Additive
    };

    /// <summary>
    /// Found on first use. A null result is not cached, so each later call looks again.
    /// </summary>
    private static FxHandle? _explosion;

    internal static void Kick(Vector3 ground, Color glow)
        { if (FramesFxSlots.Kick is { } fx) Fx.Play(fx, ground + Vector3.up * 0.1f, Vector3.up, glow: glow); }

    internal static void Landing(Vector3 ground, Color glow)
        { if (FramesFxSlots.Landing is { } fx) Fx.Play(fx, ground + Vector3.up * 0.1f, Vector3.up, glow: glow); }

    internal static void Siege(Vector3 ground, Color glow)
        { if (FramesFxSlots.Siege is { } fx) Fx.Play(fx, ground + Vector3.up * 0.1f, Vector3.up, glow: glow); }

    // The charge trail's style for one frame's glow.
    internal static TrailStyle ChargeStyle(Color glow) => new()
    {
        RibbonPoints = 20, RibbonStep = 0.02f, RibbonWidth = 0.45f, RibbonTaper = 0.04f,
        RibbonHead = new Color(glow.r, glow.g, glow.b, 0.9f),
        RibbonTail = new Color(glow.r, glow.g, glow.b, 0f),
        RibbonBlend = FxBlend.Additive
    };

    // The charge trail at the suit's back, rented on first use and moved each call; none in first
    // person. The caller holds the trail and ends it.
    internal static void ChargeTrail(ref Trail? trail, TrailStyle style, Vector3 back, bool firstPerson)
    {
        // In first person an existing trail is left as it is, neither moved nor ended, so the
        // caller must still end it.
        if (firstPerson) return;
        // When Rent gives null, Move is skipped and the next call tries renting again.
        trail ??= Trails.Rent(back, style);
        trail?.Move(back, 0f);
    }

    internal static void TrailEnd(ref Trail? trail)
    {
        trail?.End();
        // Cleared so the next call rents a new trail instead of moving an ended one.
        trail = null;
    }

    // The rocket's trail, rented on first use and moved to where the rocket is.
    internal static void RocketTrail(ref Trail? trail, Vector3 at)
    {
        trail ??= Trails.Rent(at, RocketStyle);
        trail?.Move(at, 0f);
    }

    internal static void ChargeDust(Vector3 feet)
        { if (FramesFxSlots.ChargeDust is { } fx) Fx.Play(fx, feet + Vector3.up * 0.1f, Vector3.up); }

    internal static void Bash(Vector3 at, Vector3 forward, Color glow)
        { if (FramesFxSlots.Ram is { } fx) Fx.Play(fx, at, -forward, glow: glow); }

    internal static void Pulse(Vector3 feet, float radius, Color glow)
        { if (FramesFxSlots.Pulse is { } fx) Fx.Play(fx, feet + Vector3.up * 0.1f, Vector3.up, diameter: radius * 2f, glow: glow); }

    // The barrier's cue at the chest: a hit on it, or its break.
    internal static void Barrier(bool hit, Vector3 chest, Color glow)
        { if ((hit ? FramesFxSlots.ShieldHit : FramesFxSlots.ShieldBreak) is { } fx) Fx.Play(fx, chest, Vector3.up, glow: glow); }

    internal static void Backblast(Vector3 at, Vector3 backward)
    {
        // A near-zero direction is skipped. A squared length of 1e-6 is a length of 0.001.
        if (backward.sqrMagnitude < 1e-6f) return;
        if (FramesFxSlots.Backblast is { } fx) Fx.Play(fx, at, backward);
    }

    internal static void Explosion(Vector3 feet)
        { if (FramesFxSlots.Explosion is { } fx) Fx.Play(fx, feet + Vector3.up * 1.1f, Vector3.up, diameter: 8f, glow: Color.white); }

    // The wreck's flame, held per key, and a puff of smoke above it.
    internal static void Wreck(int key, Vector3 feet, bool flame, bool smoke)
    {
        var chest = feet + Vector3.up * 1.0f;
        if (flame && FramesFxSlots.Wreck is { } wreck) Fx.Hold(wreck, key, chest, Vector3.up, glow: Color.white);
        // Unlike the held flame, the smoke is a new one-shot on every call with smoke set. It
        // plays 1.4 above the feet.
        if (smoke && FramesFxSlots.WreckSmoke is { } forming) Fx.Play(forming, chest + Vector3.up * 0.4f, Vector3.up);
    }

    internal static void Eject(Vector3 plate, Vector3 outward)
    {
        if (outward.sqrMagnitude < 1e-6f) return;
        if (FramesFxSlots.Eject is { } fx) Fx.Play(fx, plate, outward);
    }

    // A vent burst along the given direction.
    internal static void Vent(Vector3 at, Vector3 direction)
        { if (FramesFxSlots.Vent is { } fx) Fx.Play(fx, at, direction.normalized); }

    // The heat wisp at the shoulder, pointing up.
    internal static void Heat(Vector3 shoulder)
        { if (FramesFxSlots.Heat is { } fx) Fx.Play(fx, shoulder, Vector3.up); }

    // A tracer from one point to another.
    internal static void Tracer(Vector3 from, Vector3 to)
        { Fx.Tracer(from, to); }

    internal static void RocketExplosion(Vector3 point)
    {
        // This borrows a game effect found by name rather than a slot from FramesFxSlots.
        _explosion ??= Fx.Find("Game:FX_Tripmine");
        if (_explosion is null) return;
        Fx.Play(_explosion, point, Vector3.up);
    }
}
