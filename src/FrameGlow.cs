using System;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The suit's light strips: a look picked from its state, and the colour of that look, blended
/// from the previous one and pulsing while damaged, overheated or opening.
/// </summary>
internal static class FrameGlow
{
    private const float BlendSeconds = .4f;
    // Standby glows at this share of the suit's colour.
    private const float StandbyLevel = .3f;
    // At or below this share of its armour a suit glows as damaged, as its alarm sounds.
    private const float DamagedShare = .25f;
    private static readonly (float R, float G, float B) Warning = (1f, .12f, .08f);
    private static readonly (float R, float G, float B) Heat = (1f, .45f, .1f);

    internal static GlowLook Look(FrameRecord record, bool overheated)
    {
        var damaged = record.Armor <= record.Spec.Armor * DamagedShare;
        return record.State switch
        {
            FrameState.Idle => damaged ? GlowLook.StandbyDamaged : GlowLook.Standby,
            FrameState.Entering or FrameState.Exiting => GlowLook.Opening,
            FrameState.Piloted => overheated ? GlowLook.Overheat : damaged ? GlowLook.Damaged : GlowLook.Normal,
            _ => GlowLook.Off,
        };
    }

    /// <summary>Whether the colour still changes: a blend under way, or a pulsing look.</summary>
    internal static bool Moving(GlowLook look, GlowLook from, float since)
        => Pulses(look) || (look != from && since < BlendSeconds);

    /// <summary>The colour <paramref name="since"/> seconds into the blend from one look to another.</summary>
    internal static (float R, float G, float B) Colour(LightSpec light, GlowLook look, GlowLook from, float since, float now)
    {
        var to = Of(light, look, now);
        if (look == from || since >= BlendSeconds) return to;
        return Mix(Of(light, from, now), to, FrameSequence.Smooth(since / BlendSeconds));
    }

    private static bool Pulses(GlowLook look) => look is GlowLook.Damaged or GlowLook.Overheat or GlowLook.Opening;

    private static (float R, float G, float B) Of(LightSpec light, GlowLook look, float now)
    {
        var own = (light.GlowR, light.GlowG, light.GlowB);
        return look switch
        {
            GlowLook.Standby => Scale(own, StandbyLevel),
            GlowLook.StandbyDamaged => Scale(Mix(own, Warning, .5f), StandbyLevel),
            GlowLook.Normal => own,
            GlowLook.Damaged => Scale(Mix(own, Warning, .6f), Pulse(now, 2f, .45f)),
            GlowLook.Overheat => Scale(Heat, Pulse(now, 4f, .7f)),
            GlowLook.Opening => Scale(own, Pulse(now, 1.5f, .5f)),
            _ => (0f, 0f, 0f),
        };
    }

    /// <summary>A level swinging between <paramref name="low"/> and 1, <paramref name="hertz"/> times a second.</summary>
    private static float Pulse(float now, float hertz, float low)
        => low + (1f - low) * (.5f + .5f * MathF.Cos(now * hertz * 2f * MathF.PI));

    private static (float R, float G, float B) Mix((float R, float G, float B) a, (float R, float G, float B) b, float t)
        => (a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    private static (float R, float G, float B) Scale((float R, float G, float B) c, float k) => (c.R * k, c.G * k, c.B * k);
}
