/*
 * Passes the hold-complete or hold-cancel FrameSound to FrameAudio.Local, with null as its second
 * argument.
 */
namespace ForgeOrdnanceFrames;

internal static class HoldSound
{
    internal static void Complete() => FrameAudio.Local(FrameSound.HoldComplete, null);

    internal static void Cancel() => FrameAudio.Local(FrameSound.HoldCancel, null);
}
