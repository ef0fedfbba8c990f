using System;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The game's movement, stamina and reload calls that a pilot changes. They are patched on the
/// first boarding rather than at load, so a session that never boards runs the game untouched.
/// </summary>
internal static class PilotLazyHooks
{
    internal static class Hooks
    {
        private static bool _done;

        /// <summary>Patches once; a failure is logged once and not retried.</summary>
        internal static void Ensure()
        {
            if (_done) return;
            _done = true;
            try
            {
                var harmony = new Harmony(Plugin.Id);
                Postfix(harmony, typeof(PlayerLocomotion), nameof(PlayerLocomotion.MoveVelocity), nameof(MoveVelocity));
                Postfix(harmony, typeof(PlayerLocomotion), nameof(PlayerLocomotion.JumpSpeed), nameof(JumpSpeed));
                harmony.Patch(AccessTools.Method(typeof(PlayerStamina), nameof(PlayerStamina.UseStamina)),
                    prefix: new HarmonyMethod(typeof(Hooks), nameof(UseStamina)));
                Postfix(harmony, typeof(BulletWeapon), nameof(BulletWeapon.ReloadDuration), nameof(ReloadDuration));
            }
            catch (Exception error)
            {
                Plugin.Logger.ErrorOnce("Exosuit movement and reload hooks could not be patched; suits move and reload as players: " + error);
            }
        }

        private static void Postfix(Harmony harmony, Type type, string method, string patch)
            => harmony.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(Hooks), patch));

        private static void MoveVelocity(PlayerLocomotion __instance, ref Vector3 __result)
            => __result = LocalPilot.Velocity(__instance.m_owner, __result);

        private static void JumpSpeed(PlayerLocomotion __instance, ref float __result)
            => __result *= LocalPilot.JumpSpeed(__instance.m_owner);

        /// <summary>A pilot spends no stamina: the call is skipped and reports the stamina as there.</summary>
        private static bool UseStamina(PlayerStamina __instance, ref bool __result)
        {
            if (!LocalPilot.NoStamina(__instance.m_owner)) return true;
            __result = true;
            return false;
        }

        private static void ReloadDuration(BulletWeapon __instance, ref float __result)
            => __result *= PilotReload.Factor(__instance, __result);
    }
}
