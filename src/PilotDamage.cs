using Agents;
using ForgeCore;
using Player;

namespace ForgeOrdnanceFrames;

internal static class PilotDamage
{
    /// <summary>
    /// A hit on a pilot is the suit's: its raised barrier takes it, else its armor. A hit on a
    /// teammate inside a raised barrier, from an enemy outside it, is the barrier's. True means the
    /// player loses no health. Only the host applies the hit; a client answers the same so that
    /// its own player is spared too.
    /// </summary>
    internal static bool Redirect(PlayerAgent player, float damage, Agent source)
    {
        if (player == null || player.WasCollected || player.Owner == null) return false;
        var host = Session.IsHost;
        var unit = FrameWorld.PilotUnit(player.Owner.Lookup);
        if (unit != null)
        {
            if (!host) return true;
            if (!FrameRules.BarrierUp(unit.Record)) return FrameWorld.HostDamage(unit, player, damage, source);
            FrameWorld.HostShield(unit, damage, FrameWorld.From(source), true);
            return true;
        }
        var shelter = FrameWorld.ShelterFor(player.Position, source);
        if (shelter == null) return false;
        if (host) FrameWorld.HostShield(shelter, damage, FrameWorld.From(source), false);
        return true;
    }
}
