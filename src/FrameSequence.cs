using System;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The timings of boarding and leaving a suit, shared by the host's rules, the model and the
/// local pilot. Entering: the plates open, the pilot walks in, is put inside at 1.9 s, the plates
/// close and the boot runs from that mark; the host hands over the controls with the boot's last
/// lock group. Exiting: the power-down, the pilot out at 0.78 s, the plates open to let them go.
/// </summary>
internal static class FrameSequence
{
    /// <summary>The pilot is put inside the suit here; the boot counts from the same mark.</summary>
    private const float InsideAt = 1.9f;

    /// <summary>The pilot leaves the suit here, when the power-down goes dark.</summary>
    private const float OutAt = FrameBootScreen.DownDark;

    /// <summary>
    /// A closing run stays a little past its clip (the model holds the shut pose), so a long frame
    /// or a last event sampled a rounding past the clip's end is still reached.
    /// </summary>
    private const float ShutHold = .25f;

    /// <summary>The entering plates are shut this long before the controls come up.</summary>
    private const float ShutBefore = .1f;

    /// <summary>How long Entering lasts: until the controls come up with the boot's last lock group (2.85 s).</summary>
    internal static readonly float EnterSeconds = InsideAt + BootPlan.Default.ControlsAt;

    /// <summary>The point <paramref name="distance"/> ahead of (x, z) along a yaw in degrees; negative is behind.</summary>
    internal static void Ahead(float x, float z, float yaw, float distance, out float aheadX, out float aheadZ)
    {
        var radians = yaw * (MathF.PI / 180f);
        aheadX = x + MathF.Sin(radians) * distance;
        aheadZ = z + MathF.Cos(radians) * distance;
    }

    /// <summary>The visor's fade while the pilot walks in: 0 at the start, 1 once inside.</summary>
    internal static float EnterFade(float elapsed) => Smooth(elapsed / InsideAt);

    /// <summary>Whether the entering sequence has handed the controls over.</summary>
    internal static bool ControlsOpen(float elapsed) => elapsed >= EnterSeconds;

    /// <summary>
    /// The plates while entering: opening until the pilot is inside, then closing (past the clip's
    /// end, shut). A close clip too long for the time left is played faster, so the suit is shut
    /// before the controls come up.
    /// </summary>
    internal static PlatePose EnterPlates(float elapsed, float openLength, float closeLength)
    {
        if (elapsed < InsideAt) return new PlatePose(false, Math.Min(elapsed, openLength));
        var rate = Math.Max(1f, closeLength / (EnterSeconds - ShutBefore - InsideAt));
        return new PlatePose(true, Math.Min((elapsed - InsideAt) * rate, closeLength + ShutHold));
    }

    /// <summary>The plates while exiting: they open from the start of the power-down.</summary>
    internal static PlatePose ExitPlates(float elapsed, float openLength)
        => new(false, Math.Min(elapsed, openLength));

    /// <summary>
    /// The plates of an ejection, at <paramref name="rest"/> (0..1) of its seconds: open, held
    /// open, then shut by the end. Clips longer than the ejection together are played faster to fit.
    /// </summary>
    internal static PlatePose EjectPlates(float rest, float ejectSeconds, float openLength, float closeLength)
    {
        var total = openLength + closeLength;
        if (total <= 0f) return default;
        var scale = Math.Min(1f, ejectSeconds / total);
        var t = rest * ejectSeconds;
        var closeFrom = ejectSeconds - closeLength * scale;
        if (t >= closeFrom) return new PlatePose(true, Math.Min(closeLength, (t - closeFrom) / scale));
        return new PlatePose(false, Math.Min(openLength, t / scale));
    }

    /// <summary>
    /// The plates after an exit: an opening the power-down left unfinished runs out, then they
    /// close. Null once they are shut.
    /// </summary>
    internal static PlatePose? ClosePlates(float elapsed, float openLength, float closeLength)
    {
        var opened = FrameBootScreen.DownSeconds + elapsed;
        if (opened < openLength) return new PlatePose(false, opened);
        var closing = elapsed - Math.Max(0f, openLength - FrameBootScreen.DownSeconds);
        return closing > closeLength + ShutHold ? null : new PlatePose(true, closing);
    }

    /// <summary>The pilot's own body shows until they are put inside.</summary>
    internal static bool PilotShownEntering(float elapsed) => elapsed < InsideAt;

    /// <summary>The pilot's own body shows again once out of the suit.</summary>
    internal static bool PilotShownExiting(float elapsed) => elapsed >= OutAt;

    /// <summary>Smoothstep of t clamped to 0..1, so 1 exactly at the end.</summary>
    internal static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
