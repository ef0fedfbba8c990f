namespace ForgeOrdnanceFrames;

using System;

// Alerts are short one-shots over the wearer HUD, raised on edges of the suit's readings.
internal sealed class FrameAlerts
{
    // Armor fraction below which the suit reports failing.
    public const Single FailingArmor = 0.1f;

    private Boolean _seen;
    private Boolean _failing;

    /// <summary>
    /// Only _seen is cleared. The next reading re-baselines _failing without announcing.
    /// </summary>
    public void Reset() => this._seen = false;

    public static FrameAlertTone Tone(FrameAlert alert)
        => FrameAlertTone.Alert;

    public static String Text(FrameAlert alert, FrameWords words) => alert switch
    {
        FrameAlert.Failing => words.Failing,
        _ => String.Empty,
    };

    public static Single Seconds(FrameAlert alert) => 2f;

    // Warnings announce on rising edges; the first reading never announces.
    public FrameAlert Next(FrameRecord r)
    {
        FrameSpec spec = r.Spec;
        // A spec with zero armor never reports failing, and no division by zero occurs. Example:
        // armor 40 of 500 is 0.08, so failing.
        var failing = spec.Armor > 0f && (r.Armor / spec.Armor) < FailingArmor;
        Boolean was = this._failing;
        this._failing = failing;
        // The first reading records the state silently, so a suit already below the threshold does
        // not alert.
        if (!this._seen)
        {
            this._seen = true;
            return FrameAlert.None;
        }
        return failing && !was ? FrameAlert.Failing : FrameAlert.None;
    }
}
