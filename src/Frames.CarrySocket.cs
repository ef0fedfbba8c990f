/*
 * Centres an object of the given depth at chest height, with its near face Gap short of backZ
 * along z.
 */
namespace ForgeOrdnanceFrames;

using System;

internal static class CarrySocket
{
    public const Single Gap = 0.05f;

    public static (Single X, Single Y, Single Z) Centre(Single backZ, Single chestY, Single depth)
        => (0f, chestY, backZ - Gap - (depth / 2f));
}
