using Player;

namespace ForgeOrdnanceFrames;

internal static class PilotInfection
{
    /// <summary>The suit is sealed: no infection reaches the player a suit lists as its pilot.</summary>
    internal static bool Allow(PlayerAgent player, float amount)
        => player == null || player.Owner == null || FrameWorld.PilotUnit(player.Owner.Lookup) == null;
}
