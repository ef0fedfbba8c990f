/*
 * Hooks the game's master-migration event and, after it, tells FrameWorld that migration
 * completed.
 */
using Agents;
using ForgeCore;
using SNetwork;

namespace ForgeOrdnanceFrames;

internal static class FramesMigrationCompleted
{
    internal static void Subscribe()
    {
        GameHooks.MasterMigrationFound.After((SNet_SyncManager _, bool _) =>
        {
            FrameWorld.MigrationCompleted();
        });
    }
}
