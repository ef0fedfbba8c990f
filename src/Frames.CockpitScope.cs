/*
 * Reduces the wearer's piloting state to a cockpit phase and derives the HUD, cockpit and visor
 * flags from that phase.
 */
namespace ForgeOrdnanceFrames;

using System;

// The cockpit exists only while the wearer is actually inside it.
internal sealed class CockpitScope
{
    public CockpitPhase Phase { get; private set; } = CockpitPhase.Off;

    // The native HUD is hidden while the wearer sits sealed inside.
    public Boolean HideGameHud
        => this.Phase == CockpitPhase.Worn
            || this.Phase == CockpitPhase.Suspended;

    public Boolean MoveChat => this.HideGameHud;

    public Boolean Cockpit => this.Phase == CockpitPhase.Worn || this.Phase == CockpitPhase.Suspended;

    /// <summary>
    /// Boarding shows only the visor, while Leaving and Out show none of the three.
    /// </summary>
    public Boolean Visor
        => this.Phase == CockpitPhase.Boarding
            || this.Phase == CockpitPhase.Worn
            || this.Phase == CockpitPhase.Suspended;

    // Set reports only real changes.
    public Boolean Set(CockpitPhase phase)
    {
        if (phase == this.Phase) return false;
        (Boolean hud, Boolean cockpit, Boolean visor) before = (this.HideGameHud, this.Cockpit, this.Visor);
        this.Phase = phase;
        // A change that leaves all three flags the same reports false, as from Worn to Suspended
        // or from Off to Out.
        return before != (this.HideGameHud, this.Cockpit, this.Visor);
    }

    public static CockpitPhase For(
        Boolean piloting, FrameState state, Boolean inside, Boolean dark, Boolean holds)
    {
        if (!piloting) return CockpitPhase.Off;
        CockpitPhase phase = state switch
        {
            FrameState.Entering => inside ? CockpitPhase.Worn : CockpitPhase.Boarding,
            FrameState.Piloted => CockpitPhase.Worn,
            FrameState.Exiting => (!inside || dark) ? CockpitPhase.Out : CockpitPhase.Leaving,
            _ => CockpitPhase.Off,
        };
        // Without holds, a Worn phase becomes Suspended, which keeps the same flags as Worn.
        if (!holds && (phase == CockpitPhase.Worn || phase == CockpitPhase.Suspended))
        {
            return CockpitPhase.Suspended;
        }
        return phase;
    }
}
