/*
 * BepInEx entry point. Load creates the logger and registers keys, the Exosuit category and its
 * payload, stopping early if Forge Ordnance refuses either. It then registers networking, applies
 * Harmony patches and wires update, audio, HUD, asset, level and game-event hooks. A failure in
 * that last block removes only the Harmony patches and rethrows.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using ForgeCore.Once;
using ForgeOrdnance;
using GTFO.API;
using HarmonyLib;

namespace ForgeOrdnanceFrames;

[BepInPlugin(Id, "Forge Ordnance Frames", Version)]
[BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.0")]
[BepInDependency("EvtaNix.ForgeOrdnance", ">=1.0.1")]
[BepInDependency("EvtaNix.ForgeAudio", ">=1.0.0")]
[BepInDependency("EvtaNix.ForgeUI", ">=1.0.0")]
[BepInDependency("EvtaNix.ForgeVisual", ">=1.0.0")]
internal sealed class Plugin : BasePlugin
{
    internal const string Id = "EvtaNix.ForgeOrdnanceFrames";
    internal const string Version = "1.0.1";
    /// <summary>
    /// Assigned in Load and null until then.
    /// </summary>
    internal static ModLog Logger;

    public override void Load()
    {
        // The logger is created first because the early-return paths log through it.
        Logger = ForgeCore.Log.For(Id);
        FrameKeys.Register();
        // The category label lambda captures this tab, so the text is fetched by key whenever the
        // lambda runs.
        global::ForgeUI.UIKitMod exosuitTab = global::ForgeUI.UIKit.Mod(Id);
        if (!OrdnanceApi.RegisterCategory("Exosuit", () => exosuitTab.Text("category.Exosuit"), 3, 0xFFC23Du))
        {
            Logger.ErrorOnce("Forge Ordnance refused the Exosuit category (see its log line above); exosuits are unavailable.");
            return;
        }
        if (!OrdnanceApi.RegisterPayload("frames.Exosuit", new FramesPayload()))
        {
            Logger.ErrorOnce("Forge Ordnance refused the exosuit call-in type (see its log line above); exosuits are unavailable.");
            return;
        }
        // Registered before the try block, so a later failure does not undo it.
        FrameNetwork.Register();
        Harmony harmony = new(Id);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            PilotBullet.Subscribe();
            FramesMigrationCompleted.Subscribe();
            PlayerHits.Redirect(Id, PilotDamage.Redirect);
            PlayerHits.GateInfection(Id, PilotInfection.Allow);
            Frame.OnUpdate(Id, FrameWorld.Tick);
            Frame.OnLateUpdate(Id, FrameWorld.LateTick);
            Frame.OnQuit(Id, FrameAudio.Dispose);
            FrameAudio.Load();
            LocalPilot.RegisterHud();
            FrameAssets.Register();
            FramesFxSlots.Load();
            // Both build-done handlers are added in this order.
            GTFO.API.LevelAPI.OnBuildDone += FrameAssets.LevelBuilt;
            GTFO.API.LevelAPI.OnBuildDone += PilotBody.Load;
            GTFO.API.LevelAPI.OnEnterLevel += FrameWorld.LevelEntered;
            // Each game-event handler runs through Guard, so its exception is logged instead of
            // escaping the event.
            GameEvents.MasterChanged += () => Guard("host change", FrameWorld.AuthorityChanged);
            GameEvents.LevelEnded += () => Guard("level cleanup", FrameWorld.LevelCleanup);
            GameEvents.CheckpointReached += () => Guard("checkpoint", FrameWorld.CheckpointReached);
            GameEvents.CheckpointReloaded += () => Guard("checkpoint reload", FrameWorld.CheckpointReloaded);
        }
        catch (System.Exception error)
        {
            Logger.ErrorOnce("Forge Ordnance Frames initialization failed: " + error);
            harmony.UnpatchSelf();
            // Rethrowing lets the plugin loader see that initialization failed.
            throw;
        }
    }

    private static void Guard(string what, System.Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception error)
        {
            Logger.ErrorOnce("Exosuit " + what + " failed: " + error);
        }
    }

    /// <summary>
    /// Returning false declines unloading.
    /// </summary>
    public override bool Unload() => false;
}
