namespace ForgeOrdnanceFrames;

using System;

// The wreck's own fade and sink, and the pacing of the charge and pulse effects.
internal static class FrameEffectsPlan
{
    public const Single KickFrom = 0.92f;

    // Sparks spit while the packs build.
    public const Single ChargeInterval = 0.06f;
    public const Int32 ChargeDustEvery = 2;

    // The wrecked suit's life: the whole shell fades over the last three seconds,
    // and the hull sinks over the last two.
    public const Single WreckFadeSeconds = 3f;

    /// <summary>
    /// Sinking starts one second after the fade begins, since the fade is three seconds and the
    /// sink two.
    /// </summary>
    public const Single WreckSinkSeconds = 2f;

    public const Single WreckFlameInterval = 0.16f;

    public const Single WreckSmokeInterval = 0.14f;
    public const Single WreckSmokeLead = 1.5f;

    public const Single PulseGap = 0.75f;

    // 1 until the wreck's fade begins, then down to 0 at the end of its life;
    // 0 outside the life.
    public static Single WreckFire(Single age, Single life)
    {
        // Ages outside the life give 0, not 1.
        if (age < 0f || age >= life) return 0f;
        // Example: life 10, age 8.5 gives climb 0.5 and returns 0.5.
        Single climb = (age - (life - WreckFadeSeconds)) / WreckFadeSeconds;
        Single eased = climb <= 0f ? 0f : climb >= 1f ? 1f : climb;
        return 1f - eased;
    }

    // 0 until the last two seconds of the life, then up to 1 by the end.
    public static Single WreckSink(Single age, Single life)
    {
        // There is no upper age bound here, so past the end of the life it stays at 1. Example:
        // life 10, age 9 gives 0.5.
        var sink = (age - (life - WreckSinkSeconds)) / WreckSinkSeconds;
        if (sink <= 0f) return 0f;
        return sink >= 1f ? 1f : sink;
    }

    // Smoke runs from the start of the life until the smoke lead before its end.
    public static Boolean WreckSmoking(Single age, Single life)
        => age >= 0f && age < life - WreckSmokeLead;
}
