using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnanceFrames;

/// <summary>Which plate clip is shown, and how far into it (seconds); default is the shut pose.</summary>
internal readonly record struct PlatePose(bool Closing, float Time);

/// <summary>A moment of a plate clip: a sound to play, and whether the seams vent steam.</summary>
internal readonly record struct PlateEvent(float At, FrameSound? Sound, bool Steam);

/// <summary>
/// The plate events of a model's clips, read from each part's sampled offsets (metres) and
/// turns (degrees) from rest, one row per asset frame <c>step</c> seconds apart.
/// </summary>
internal static class PlateTimeline
{
    // Changes below these between two frames count as standing still.
    private const float StillMetres = 1e-4f;
    private const float StillDegrees = .05f;

    /// <summary>
    /// Opening: the seams unseal with steam when the first seam part moves, and a slide plays
    /// whenever other plates start moving.
    /// </summary>
    internal static PlateEvent[] Opening(float[][] offsets, float[][] degrees, bool[] seams, float step)
    {
        var events = new List<PlateEvent>();
        var unsealed = false;
        foreach (var (at, parts) in Starts(offsets, degrees, step))
        {
            if (!unsealed && parts.Any(i => seams[i]))
            {
                unsealed = true;
                events.Add(new PlateEvent(at, FrameSound.Unseal, true));
            }
            if (parts.Any(i => !seams[i])) events.Add(new PlateEvent(at, FrameSound.PlateSlide, false));
        }
        return [.. events];
    }

    /// <summary>Closing: a slide whenever plates start moving, the hatch when the last one stops.</summary>
    internal static PlateEvent[] Closing(float[][] offsets, float[][] degrees, float step)
    {
        var events = Starts(offsets, degrees, step)
            .Select(s => new PlateEvent(s.At, FrameSound.PlateSlide, false)).ToList();
        for (var k = offsets.Length - 1; k > 0; k--)
        {
            if (!Moved(offsets, degrees, k).Any()) continue;
            events.Add(new PlateEvent(k * step, FrameSound.HatchClose, false));
            break;
        }
        return [.. events];
    }

    /// <summary>How many of the time-ordered events fall at or before <paramref name="time"/>.</summary>
    internal static int Passed(PlateEvent[] events, float time)
    {
        var count = 0;
        while (count < events.Length && events[count].At <= time) count++;
        return count;
    }

    /// <summary>The parts that moved between frames k-1 and k.</summary>
    private static IEnumerable<int> Moved(float[][] offsets, float[][] degrees, int k)
        => Enumerable.Range(0, offsets[k].Length).Where(i =>
            Math.Abs(offsets[k][i] - offsets[k - 1][i]) > StillMetres
            || Math.Abs(degrees[k][i] - degrees[k - 1][i]) > StillDegrees);

    /// <summary>Each frame at which parts start moving, with those parts, in time order.</summary>
    private static IEnumerable<(float At, int[] Parts)> Starts(float[][] offsets, float[][] degrees, float step)
    {
        var was = new HashSet<int>();
        for (var k = 1; k < offsets.Length; k++)
        {
            var moving = Moved(offsets, degrees, k).ToHashSet();
            var started = moving.Where(i => !was.Contains(i)).ToArray();
            if (started.Length > 0) yield return ((k - 1) * step, started);
            was = moving;
        }
    }
}
