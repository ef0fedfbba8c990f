namespace ForgeOrdnanceFrames;

using System;

internal static class CockpitParts
{
    /// <summary>
    /// This must equal the length of BootPlan.DefaultReports.
    /// </summary>
    public const Int32 Count = 7;

    // Position in the down sequence.
    public static Int32 Order(CockpitPart part)
        => (Int32)part;

    /// <summary>
    /// Parts not listed fall into group 0.
    /// </summary>
    public static Int32 DownGroup(CockpitPart part) => part switch
    {
        CockpitPart.Bars => 1,
        CockpitPart.Objectives => 3,
        CockpitPart.Skills
            or CockpitPart.Teammates
            or CockpitPart.Weapon => 4,
        _ => 0,
    };

    // From the shared down shape: held, dipped out, and back briefly before going dark.
    public static Boolean ShownLeaving(CockpitPart part, Single d)
    {
        Single s = BootPlan.Default.Timeline.DownGroup(DownGroup(part), d);
        // Visible before DownClear (0.15), hidden until DownShiftSeconds (0.3), visible again
        // until 0.55, then dark. && binds tighter than ||.
        return s < FrameBootScreen.DownClear
            || s >= FrameBootScreen.DownShiftSeconds
            && s < 0.55f;
    }
}
