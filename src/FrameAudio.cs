using ForgeAudio;
using UnityEngine;

namespace ForgeOrdnanceFrames;

// One sound library for every frame, looked up by cue name.
internal static class FrameAudio
{
    private static AudioLibrary? _sounds;

    private static readonly PlayOptions Self = new() { IsSelf = true };

    // Five self-played options, each pitched a step above the last.
    private static readonly PlayOptions[] Sections = BuildSections();

    private static PlayOptions[] BuildSections()
    {
        var sections = new PlayOptions[5];
        for (var i = 0; i < sections.Length; i++)
            sections[i] = new PlayOptions { IsSelf = true, Pitch = 0.88f + 0.08f * i };
        return sections;
    }

    internal static void Load()
    {
        // A repeated Load keeps the library already loaded, and only Dispose clears it so the next
        // Load builds a new one.
        _sounds ??= AudioKit.Load(Plugin.Id);
    }

    internal static void Clear() => _sounds?.StopAll();

    internal static void Dispose()
    {
        _sounds?.Dispose();
        _sounds = null;
    }

    // The wearer's own cue, or null when it was not accepted; a caller-supplied option block
    // replaces the default one.
    internal static AudioHandle? Local(FrameSound sound, PlayOptions? options = null) =>
        Handle(_sounds?.Play(Cue(sound), options ?? Self));

    internal static AudioHandle? PlayAt(FrameSound sound, string identity, Vector3 position, int dimension,
        bool self = false)
    {
        return Handle(_sounds?.Play(Cue(sound), position, World(identity, dimension, self)));
    }

    internal static AudioHandle? PlayAlone(FrameSound sound, Vector3 position)
    {
        return Handle(_sounds?.Play(Cue(sound), position, Alone));
    }

    internal static AudioHandle? PlayAttached(FrameSound sound, string identity, Transform target,
        int dimension, bool self = false)
    {
        return Handle(_sounds?.Play(Cue(sound), target, World(identity, dimension, self)));
    }

    /// <summary>
    /// The index must be 0 to 4, or the array access throws.
    /// </summary>
    internal static PlayOptions Section(int index) => Sections[index];

    /// <summary>
    /// A refused play and a library that is not loaded both give null.
    /// </summary>
    private static AudioHandle? Handle(PlayResult? result) =>
        result is { Accepted: true } r ? r.Handle : null;

    /// <summary>
    /// The enum value indexes the table directly, so the table's order must follow FrameSound's.
    /// </summary>
    private static string Cue(FrameSound sound) => FrameSounds.Table[(int)sound].Cue;

    private static PlayOptions World(string identity, int dimension, bool self) => new()
        { Emitter = identity, IsSelf = self, Dimension = dimension };

    /// <summary>
    /// Default options, with no emitter, not self and no dimension.
    /// </summary>
    private static readonly PlayOptions Alone = new();

    // One throw's identity, keyed on its record.
    internal static string Identity(FrameUnit unit) =>
        $"exo-{unit.Record.Thrower}-{unit.Record.ThrowId}";
}
