using GameData;
using ForgeCore;
using ForgeUI;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Warms the HUD in stages once a level has run for a moment: registers the
/// screens, builds one layer per step until none is left, then draws the
/// cockpit HUD once from a sample record.
/// </summary>
internal static class FramePrewarm
{
    private const float Delay = 1.5f;
    private const float Spacing = 0.1f;
    private const int LayersStage = 1;
    private const int Stages = 3;

    private static float _nextAt;
    private static int _stage;
    private static float _readyAt = -1f;

    internal static bool Done => _stage >= Stages;

    /// <summary>Runs at most one warming step per call, spaced apart.</summary>
    internal static void Tick(FrameHud hud, FrameRecord sample, float now)
    {
        if (_stage >= Stages) return;
        // The first tick only arms the timer, so the first step runs Delay (1.5 s) later.
        if (_readyAt < 0f) { _readyAt = now + Delay; return; }
        if (now < _readyAt || now < _nextAt) return;
        // Whether this step moves on to the next stage.
        bool quit = true;
        switch (_stage)
        {
            case 0:
                hud.RegisterScreens();
                break;
            case LayersStage:
                bool built = hud.WarmNextLayer() != null;
                // When the layers run out, the stage advances without setting spacing, so the
                // cockpit step can run on the very next tick.
                if (!built) { _stage++; return; }  // nothing left to build
                // Stays in the layers stage: one layer per call, 0.1 s apart.
                quit = false;
                break;
            default:
                // A false result leaves the stage unchanged, and it is retried on the next tick
                // with no spacing.
                if (!hud.WarmHud(sample)) return;  // the cockpit: once
                break;
        }
        _nextAt = now + Spacing;
        if (quit) _stage++;
    }

    /// <summary>Resets prewarming for the next level.</summary>
    internal static void LevelEnded()
    {
        // A negative value means not armed, and the next Tick restarts the delay.
        _readyAt = -1f;
        _nextAt = 0;
        _stage = 0;
    }
}
