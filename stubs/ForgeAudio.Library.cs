// Stands in for ForgeAudio's sound library: plays a mod's listed cues (printed, nothing is heard),
// refuses unlisted ones, and hands back handles that can be stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ForgeAudio;

public enum PlaybackState { Playing, Stopped }

public sealed partial class PlayOptions
{
    public bool IsSelf { get; init; }
    public float Pitch { get; init; } = 1f;
    public string Emitter { get; init; }
    public int Dimension { get; init; }
}

public readonly record struct PlayResult(bool Accepted, AudioHandle Handle);

public sealed partial class AudioHandle
{
    private readonly AudioLibrary _library;

    internal AudioHandle(AudioLibrary library, string cue) => (_library, Cue) = (library, cue);

    internal string Cue { get; }
    public PlaybackState State { get; private set; }

    public void Stop(float fade)
    {
        if (!Halt()) return;
        _library.Ended(this);
        Stubs.Screen.Say(string.Create(CultureInfo.InvariantCulture, $"sound {Cue} stopped (fade {fade:0.00} s)"));
    }

    internal bool Halt()
    {
        if (State == PlaybackState.Stopped) return false;
        State = PlaybackState.Stopped;
        return true;
    }
}

public sealed partial class AudioLibrary : IDisposable
{
    private readonly HashSet<string> _cues;
    private readonly HashSet<string> _refused = new();
    private readonly List<AudioHandle> _playing = new();
    private bool _disposed;

    internal AudioLibrary(string modId, IEnumerable<string> cues) => (ModId, _cues) = (modId, new HashSet<string>(cues, StringComparer.Ordinal));

    internal string ModId { get; }
    internal int Count => _cues.Count;

    public PlayResult Play(string cue, PlayOptions options) => Start(cue, options, "");

    public PlayResult Play(string cue, Vector3 position, PlayOptions options) => Start(cue, options, " at " + Stubs.Screen.At(position));

    public PlayResult Play(string cue, Transform target, PlayOptions options)
        => target == null || target.WasCollected ? default : Start(cue, options, " at " + Stubs.Screen.At(target.position));

    private PlayResult Start(string cue, PlayOptions options, string where)
    {
        if (_disposed || cue == null || !_cues.Contains(cue))
        {
            // An unlisted cue is reported once; the caller gets no handle.
            if (!_disposed && _refused.Add(cue ?? "")) Stubs.Screen.Say($"sound {cue} refused: not in {ModId}'s list");
            return default;
        }
        var handle = new AudioHandle(this, cue);
        _playing.Add(handle);
        var pitch = options != null && options.Pitch != 1f ? string.Create(CultureInfo.InvariantCulture, $" pitch {options.Pitch:0.00}") : "";
        Stubs.Screen.Say($"sound {cue}{where}{pitch}");
        return new PlayResult(true, handle);
    }

    internal void Ended(AudioHandle handle) => _playing.Remove(handle);

    // Stand-in cues have no length: each plays until it is stopped, here or by its handle.
    public void StopAll()
    {
        foreach (var handle in _playing) handle.Halt();
        if (_playing.Count > 0) Stubs.Screen.Say($"sounds of {ModId} stopped: {_playing.Count}");
        _playing.Clear();
    }

    public void Dispose()
    {
        StopAll();
        _disposed = true;
    }

}
