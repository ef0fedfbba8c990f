using System;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Each FrameSound's cue in the sound library: "frames." and the name in lower case, words joined
/// by '-' (VoiceReady is "frames.voice-ready"). data/sounds.list lists the same cues.
/// </summary>
internal static class FrameSounds
{
    /// <summary>One entry per FrameSound, in the enum's order, so the value indexes it.</summary>
    internal static readonly (FrameSound Sound, string Cue)[] Table = Array.ConvertAll(
        Enum.GetValues<FrameSound>(), sound => (sound, "frames." + Words(sound.ToString())));

    /// <summary>The edge of a siege: deployed or packed up.</summary>
    internal static FrameSound Siege(bool sieged) => sieged ? FrameSound.SiegeOn : FrameSound.SiegeOff;

    private static string Words(string name)
    {
        var text = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            if (char.IsUpper(c) && text.Length > 0) text.Append('-');
            text.Append(char.ToLowerInvariant(c));
        }
        return text.ToString();
    }
}
