using System;
using HarmonyLib;
using Player;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The pilot's IK moves the hands onto the held gun apart from the body's animation, so a worn
/// suit copies the pose again once the hands are solved. Patched when the first pilot is bound.
/// </summary>
internal static class PoseAfterIK
{
    private static bool _done;

    internal static void Ensure()
    {
        if (_done) return;
        _done = true;
        try
        {
            new Harmony(Plugin.Id).Patch(AccessTools.Method(typeof(PlayerSyncIK), nameof(PlayerSyncIK.SolveHands)),
                postfix: new HarmonyMethod(typeof(PoseAfterIK), nameof(Solved)));
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("Exosuit hand pose hook could not be patched; suit hands follow the pilot's unsolved pose: " + error);
        }
    }

    private static void Solved(PlayerSyncIK __instance) => FrameWorld.HandsSolved(__instance.Pointer);
}
