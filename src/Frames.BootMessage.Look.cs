/*
 * Fixed tuning for the boot message: the word mapping, the timing beats, colours and sizes, and a
 * keep-out box around the gauge arcs. Static fields initialise in declaration order, so Keepout
 * and StatusGreen must stay above Look, which copies both.
 */
namespace ForgeOrdnanceFrames;

using System;
using ForgeUI;

// The boot message's style: colours, pixel heights, and the dark mat behind it.
internal static class FrameBootMessage
{
    private static HudBox ArcKeepout()
    {
        // Two mirrored arcs around the gauge origin.
        (Single x0, Single y0) = (96f, 72f);
        HudBox l = GaugeMath.ArcExtent(ArcSide.Left, x0, y0, 3.2f, 44f, 0f);
        HudBox r = GaugeMath.ArcExtent(ArcSide.Right, x0, y0, 3.2f, 44f, 90f);
        // The keep-out is the smallest box that holds both extents: the minimum of the left and
        // bottom edges and the maximum of the right and top edges.
        return new HudBox(
            Math.Min(l.Left, r.Left),
            Math.Min(l.Bottom, r.Bottom),
            Math.Max(l.Right, r.Right),
            Math.Max(l.Top, r.Top));
    }

    /// <summary>
    /// The armour percentage is formatted into the second check line, and the five checks line up
    /// with the five CheckStarts.
    /// </summary>
    public static BootMessageWords Words(FrameWords words, Int32 armorPercent) => new()
    {
        Header = words.LinkHeader,
        Stall = words.BootSync,
        Ok = words.BootOk,
        Message = words.Link,
        Down = words.Shutdown,
        Checks = [words.BootSeal, FrameWords.Format(words.BootArmor, armorPercent),
            words.BootServos, words.BootWeapon, words.BootSensors],
    };

    /// <summary>
    /// IgniteEnd equals the boot screen's SeamHold, 0.12. FillTimes and FillValues are paired
    /// keyframes; the slow climb from 0.35 to 0.48 between 0.5 and 0.75 falls inside the 0.5 to
    /// 0.78 stall window, and CheckStarts are spaced 0.16 apart.
    /// </summary>
    public static readonly BootMessageBeats Beats = new()
    {
        IgniteEnd = FrameBootScreen.SeamHold,
        BracketsStart = 0.04f,
        BracketsEnd = 0.2f,
        HeaderStart = 0.08f,
        HeaderEnd = 0.32f,

        // Stalls then long shifts to the full scale.
        FillTimes = [0.15f, 0.5f, 0.75f, 1.15f, 1.3f],
        FillValues = [0f, 0.35f, 0.48f, 0.92f, 1f],
        StallStart = 0.5f,
        StallEnd = 0.78f,
        BarFlash = 0.08f,

        CheckStarts = [0.42f, 0.58f, 0.74f, 0.9f, 1.06f],
        CheckType = 0.1f,
        CheckOk = 0.12f,
        CheckStamp = 0.08f,
        ChecksFade = 1.6f,
        ChecksGone = 1.8f,

        MessageStart = 1.32f,
        MessageLock = 1.4999999f,
        LockFlash = 0.07f,
        LockBurst = 0.25f,
        LockShake = 0.12f,
        FoldStart = 1.9f,
        Duration = 2.2000003f,
        DownStart = 0.06f,
        DownDecoded = 0.28f,
        DownEnd = 0.78f,
    };

    /// <summary>
    /// Computed once at type load from ArcKeepout.
    /// </summary>
    public static readonly HudBox Keepout = ArcKeepout();

    public static readonly HudColour StatusGreen = new HudColour(0.3f, 0.95f, 0.48f, 1f);

    public static readonly BootMessageLook Look = new()
    {
        Accent = new HudColour(0.8f, 0.94f, 1f, 1f),
        Bright = new HudColour(0.957f, 0.965f, 0.957f, 1f),
        White = new HudColour(1f, 1f, 1f, 1f),
        SplitLeft = new HudColour(1f, 0.29f, 0.23f, 1f),
        SplitRight = new HudColour(0.25f, 0.85f, 1f, 1f),
        Stall = new HudColour(1f, 0.56f, 0.17f, 1f),
        Backing = new HudColour(0.016f, 0.03f, 0.047f, 0.62f),
        Down = new HudColour(1f, 0.25f, 0.2f, 1f),
        MessagePx = 50f,
        HeaderPx = 16f,
        CheckPx = 16f,
        CheckRow = 20f,
        BarWidth = 420f,
        Cells = 24,
        CellHeight = 6f,
        CellGap = 3f,
        HeaderY = 18f,
        CheckBase = 44f,
        LineY = 80f,
        MessageLift = 86f,
        Status = StatusGreen,
        Keepout = Keepout,
        DownPx = 64f,
        Width = 500f,
        Height = 320f,
    };
}
