using ForgeCore;

namespace ForgeOrdnanceFrames;

internal static class PilotBullet
{
    /// <summary>Every hit of the local player's shot goes to the pilot's fire relay, which keeps
    /// what a suit fired.</summary>
    internal static void Subscribe() => GameHooks.BulletHit.After((weapon, point) => LocalPilot.Shot(point));
}
