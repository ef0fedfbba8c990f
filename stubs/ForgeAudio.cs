// Stands in for the maker's ForgeAudio library: loading a mod's cue list, sound dimensions and
// claims on a body's own sounds (footsteps, gunfire) that the game would otherwise play.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ForgeAudio;

[Flags]
public enum BodySound { Footstep = 1, Gunfire = 2 }

public interface IBodySoundHandler
{
    bool Play(BodySound kind, Vector3 position);
}

public static partial class AudioKit
{
    private static readonly List<BodySoundClaim> Claims = new();

    // A mod's cues are the names in its sounds.list, one a line.
    public static AudioLibrary Load(string modId)
    {
        var cues = File.ReadAllLines(Stubs.ModFiles.Path("sounds.list"))
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'));
        var library = new AudioLibrary(modId, cues);
        Stubs.Screen.Say($"audio library {modId}: {library.Count} cues");
        return library;
    }

    // The stand-in level has one sound dimension.
    public static int DimensionAt(Vector3 position, bool fallbackToReality) => 0;

    public static BodySoundClaim ClaimBodySounds(string id, GameObject body, BodySound kinds, IBodySoundHandler handler, int priority)
    {
        var claim = new BodySoundClaim(body, kinds, handler, priority);
        Claims.Add(claim);
        return claim;
    }

    internal static void Unclaim(BodySoundClaim claim) => Claims.Remove(claim);

    // Called by the game for a body sound; true when a claim took it and the game plays nothing.
    public static bool BodySoundAt(GameObject body, BodySound kind, Vector3 position)
    {
        foreach (var claim in Claims.Where(c => c.Body == body && (c.Kinds & kind) != 0).OrderByDescending(c => c.Priority).ToList())
            if (claim.Handler.Play(kind, position)) return true;
        return false;
    }
}

public sealed partial class BodySoundClaim : IDisposable
{
    internal BodySoundClaim(GameObject body, BodySound kinds, IBodySoundHandler handler, int priority)
        => (Body, Kinds, Handler, Priority) = (body, kinds, handler, priority);

    internal GameObject Body { get; }
    internal BodySound Kinds { get; }
    internal IBodySoundHandler Handler { get; }
    internal int Priority { get; }

    public void Dispose() => AudioKit.Unclaim(this);
}
