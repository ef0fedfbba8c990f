using ForgeCore;
using Gear;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Returns a reload-time multiplier for a weapon, defaulting to 1 when there is no pilot, no weapon
/// or an error.
/// </summary>
internal static class PilotReload
{
    internal static float Factor(BulletWeapon weapon, float duration)
    {
        if (LocalPilot.Unit == null || weapon == null)
        {
            return 1f;
        }
        try
        {
            float mods = MechGun.Reload(weapon);
            // The reload is reported only when the factor actually changes it.
            if (mods != 1f)
            {
                MechGun.ReloadAsked(weapon, duration, mods);
            }
            return mods;
        }
        catch (System.Exception error)
        {
            // Any exception is logged and yields 1, so the reload proceeds unscaled.
            Plugin.Logger.ErrorOnce("Exosuit reload hook failed: " + error);
            return 1f;
        }
    }
}
