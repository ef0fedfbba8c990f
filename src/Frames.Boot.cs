/*
 * Static unit-square geometry and timing for the locking-block boot screen. Ten panels are stored
 * as flattened x,y polygons, sixteen seams as segment endpoints, and each panel maps to one of
 * five groups. The accessors index these tables directly, so a panel index must be 0 to 9 and a
 * seam index 0 to 15. Timeline hands the group map and the shared timing constants to ForgeUI's
 * power-on timeline, and the caller supplies each group's start.
 */
namespace ForgeOrdnanceFrames;

using System;

// The ten panels of the locking blocks and the sixteen seams between them. The panels
// light in five groups, opposite sides of the frame together.
internal static class FrameBootScreen
{
    public const Int32 PanelCount = 10;
    public const Int32 SeamCount = 16;

    public const Int32 Groups = 5;

    public const Single ShiftSeconds = 0.4f;

    // The seam flash after each block lands: lit whole, then decaying.
    public const Single SeamHold = 0.12f;

    public const Single SeamFade = 0.16f;

    public const Single DownStep = 0.12f;

    public const Single DownShiftSeconds = 0.3f;

    public const Single DownClear = 0.15f;

    public const Single DownDark = 0.78f;

    // The link lock ends at t=2.35 and the slam must begin before that.
    public const Single DownClearStart = 1.8966666f;

    /// <summary>
    /// Ends when the clear ends: DownClearStart 1.8966666 plus DownClear 0.15 gives 2.0466666.
    /// </summary>
    public const Single DownSeconds = 2.0466666f;

    /// <summary>
    /// Polygons hold x,y pairs, so the vertex count is half the float count. Panel 0 has twelve
    /// floats and six vertices; panels 8 and 9 have five vertices each.
    /// </summary>
    public static Int32 VertexCount(Int32 p)
        => Poly[p].Length / 2;

    public static Single X(Int32 p, Int32 k)
        => Poly[p][k * 2];

    public static Single Y(Int32 p, Int32 k)
        => Poly[p][k * 2 + 1];

    public static Int32 GroupOf(Int32 p)
        => Group[p];

    public static void Seam(Int32 i, out Single x0, out Single y0, out Single x1, out Single y1)
    {
        Single[] s = Seams[i];
        x0 = s[0];
        y0 = s[1];
        x1 = s[2];
        y1 = s[3];
    }

    // The frame's own timing shape over its groups.
    public static ForgeUI.PowerOnTimeline Timeline(Single[] starts) => new(Group, new ForgeUI.PowerOnRhythm
    {
        Starts = starts,
        ShiftSeconds = ShiftSeconds,
        SeamHold = SeamHold,
        SeamFade = SeamFade,
        DownStep = DownStep,
        DownShiftSeconds = DownShiftSeconds,
        DownClearStart = DownClearStart,
        DownClear = DownClear,
    });

    /// <summary>
    /// Coordinates run from 0 to 1, and neighbouring panels share their corner points exactly,
    /// which lets the seam table reuse the same values.
    /// </summary>
    private static readonly Single[][] Poly =
    [
        [0.25f, 0.76f, 0.75f, 0.76f, 0.757f, 0.62f, 0.645f, 0.38f, 0.355f, 0.38f, 0.243f, 0.62f],
        [0.355f, 0.38f, 0.645f, 0.38f, 0.645f, 0.14f, 0.355f, 0.14f],
        [0f, 1f, 1f, 1f, 0.75f, 0.76f, 0.25f, 0.76f],
        [0.355f, 0.14f, 0.645f, 0.14f, 0.66f, 0f, 0.34f, 0f],
        [0f, 0.5f, 0.243f, 0.62f, 0.355f, 0.38f, 0f, 0.12f],
        [1f, 0.12f, 0.645f, 0.38f, 0.757f, 0.62f, 1f, 0.5f],
        [0f, 1f, 0.25f, 0.76f, 0.243f, 0.62f, 0f, 0.5f],
        [1f, 0.5f, 0.757f, 0.62f, 0.75f, 0.76f, 1f, 1f],
        [0f, 0.12f, 0.355f, 0.38f, 0.355f, 0.14f, 0.34f, 0f, 0f, 0f],
        [1f, 0f, 0.66f, 0f, 0.645f, 0.14f, 0.645f, 0.38f, 1f, 0.12f],
    ];

    /// <summary>
    /// Seams 0 to 7 form a closed loop around the centre panels, each one ending where the next
    /// starts; seams 8 to 15 run from the corners of that loop out to the frame edge.
    /// </summary>
    private static readonly Single[][] Seams =
    [
        [0.25f, 0.76f, 0.75f, 0.76f], [0.75f, 0.76f, 0.757f, 0.62f],
        [0.757f, 0.62f, 0.645f, 0.38f], [0.645f, 0.38f, 0.645f, 0.14f],
        [0.645f, 0.14f, 0.355f, 0.14f], [0.355f, 0.14f, 0.355f, 0.38f],
        [0.355f, 0.38f, 0.243f, 0.62f], [0.243f, 0.62f, 0.25f, 0.76f],
        [0.25f, 0.76f, 0f, 1f], [0.75f, 0.76f, 1f, 1f],
        [0.243f, 0.62f, 0f, 0.5f], [0.757f, 0.62f, 1f, 0.5f],
        [0.355f, 0.38f, 0f, 0.12f], [0.645f, 0.38f, 1f, 0.12f],
        [0.355f, 0.14f, 0.34f, 0f], [0.645f, 0.14f, 0.66f, 0f],
    ];

    private static readonly Int32[] Group = [0, 0, 1, 1, 2, 2, 3, 3, 4, 4];
}
