/*
 * Load reads the frames effect bundle and its slot list, then fills each static handle by name for
 * other code to read. Set starts as FxSlots.Empty. If loading or a lookup throws, the error is
 * logged once under a fixed key and any handle not yet found keeps its prior value.
 */
using System;
using ForgeVisual;

namespace ForgeOrdnanceFrames;

// Effect handles looked up from the frames effect bundle.
internal static class FramesFxSlots
{
    internal static ForgeVisual.FxSlots Set = FxSlots.Empty;
    internal static FxHandle Explosion, Pulse, ShieldHit, ShieldBreak, Siege, Ram;
    internal static FxHandle Kick, Landing, ChargeDust, Backblast, Wreck, WreckSmoke, Eject, Vent, Heat;
    internal static FxHandle RocketMuzzle, GunMuzzle;

    internal static void Load()
    {
        try
        {
            // Set is assigned within this same expression, so it holds the loaded set even when a
            // later Find throws.
            var set = Set = FxSlots.Load(
                "EvtaNix.ForgeOrdnanceFrames", "FramesLib", "forge-frames-fx.bundle", "fx-slots.forge");
            Explosion = set.Find("frame.explode");
            Pulse = set.Find("frame.pulse");
            ShieldHit = set.Find("frame.shield.hit");
            ShieldBreak = set.Find("frame.shield.break");
            Siege = set.Find("frame.siege");
            Ram = set.Find("sirius.ram");
            Kick = set.Find("frame.kick");
            Landing = set.Find("frame.landing");
            Backblast = set.Find("frame.backblast");
            Wreck = set.Find("frame.wreck");
            WreckSmoke = set.Find("frame.wreck.smoke");
            ChargeDust = set.Find("frame.charge.dust");
            Eject = set.Find("frame.eject");
            Vent = set.Find("frame.vent");
            Heat = set.Find("frame.heat");
            RocketMuzzle = set.Find("frame.rocket.muzzle");
            GunMuzzle = set.Find("frame.gun.muzzle");
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("frames-effects-prepare-failed", "library effects could not be prepared, they draw nothing: " + e);
        }
    }
}
