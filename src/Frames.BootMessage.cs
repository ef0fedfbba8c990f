namespace ForgeOrdnanceFrames;

using System;
using ForgeUI;

// The wearer's boot: the locking blocks run first, the link message follows on its
// own clock, and each cockpit part reports in at its own time.
internal sealed class BootPlan
{
    // The message's clock runs this far behind the boot's.
    public const Single MessageStart = 0.85f;

    public const Single LinkLock = 2.35f;

    // The boot is fully settled here.
    public const Single Duration = 3.0500002f;

    private readonly Single[] _reports;

    // Start of each of the five lock groups.
    public static readonly Single[] DefaultStarts = [0.2f, 0.36f, 0.56f, 0.74f, 0.95f];

    // When each cockpit part reports in.
    public static readonly Single[] DefaultReports =
        [0.48f, 0.86f, 1.17f, 1.26f, 1.08f, 0.94f, 2.01f];

    /// <summary>
    /// Static initializers run in textual order, so the starts and reports must be declared above
    /// Default. Otherwise they are still null here.
    /// </summary>
    public static readonly BootPlan Default = new(DefaultStarts, DefaultReports);

    private BootPlan(Single[] starts, Single[] reports)
    {
        this._reports = reports;
        this.Timeline = FrameBootScreen.Timeline(starts);
        // ControlsAt is the latest start, 0.95 for the defaults, or 0 if starts is empty.
        Single controlsAt = 0f;
        foreach (Single s in starts)
        {
            controlsAt = Math.Max(controlsAt, s);
        }
        this.ControlsAt = controlsAt;
    }

    public PowerOnTimeline Timeline { get; }

    // Controls come up with the last lock group.
    public Single ControlsAt { get; }

    public Single Assembled => this.Timeline.Assembled;

    public Single LinkSteady => LinkLock;

    public Single Settled => Duration;

    /// <summary>
    /// This is negative before the message begins. Example: boot 0.5 gives -0.35.
    /// </summary>
    public static Single MessageAt(Single boot) => boot - MessageStart;

    public Single ToneAt(Int32 group) => this.Timeline.GroupStart(group);

    /// <summary>
    /// The part's value indexes _reports directly, so it must be below the seven entries in
    /// DefaultReports.
    /// </summary>
    public Single ReportAt(CockpitPart part)
        => this._reports[(Int32)(Byte)part];

    public Boolean Shown(CockpitPart part, Single s)
        => s >= this.ReportAt(part);
}
