/*
 * Drives the suit code through the Host and Game stubs to check boarding, the cockpit boot,
 * exiting and the console commands, then checks the rules beneath them: FrameRules for entering
 * and exiting, BootPlan for boot timing and CockpitScope for the HUD phase. The scene tests start
 * from Host.Fresh, plant a suit, place the local player, and read the sound and HUD lines that
 * Host.Wait, Host.Hold and Host.Capture return. The rule tests build a FrameRecord directly and
 * move it forward only through the times they pass to Tick, so they need no scene.
 */
using UnityEngine;
using Xunit;
using Game = Stubs.Game;

namespace ForgeOrdnanceFrames.Tests;

// Jobs 4, 9 and 10: boarding, the cockpit boot, exiting and the console's commands.
public class BoardingTests
{
    /// <summary>
    /// Resets the host and plants one suit at (2, 0, 3), so it is idle at once. It is the first
    /// entry of FrameWorld.All, and its record is returned.
    /// </summary>
    private static FrameRecord Planted()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true);
        return FrameWorld.All[0].Record;
    }

    [Fact]
    public void BoardingFromBehindBootsThePilotInAndExitingStandsThemBesideTheSuit()
    {
        var r = Planted();
        // Stands the player 0.85 m from the suit on its -z side, facing yaw 0, which this test
        // treats as behind the suit. The prompt must then offer boarding and show the suit's armor
        // and ammo.
        Game.Place(new Vector3(2f, 0f, 2.15f), 0f);
        Assert.Contains("hud board prompt: EXOSUIT | Hold E to board   Armor 100%   Ammo 100%", Host.Wait(0.2f));
        // Host.Hold is given E with 1.2 and 4.2 here. The returned text must hold every boot line
        // below, from the hold completing through the group lock, the checks and the link, to the
        // voice cue.
        var boot = Host.Hold("E", 1.2f, 4.2f);
        foreach (var line in new[] { "sound frames.hold-complete", "hud boot lock group 4", "hud check SENSORS ... OK",
                     "hud link LINK ESTABLISHED", "sound frames.hud-section pitch 1.20", "sound frames.voice-ready" })
            Assert.True(boot.Contains(line), line + "\n" + boot);
        // The console state line must show the suit as Piloted by the local player.
        Assert.Matches(@"^suit \d+ Piloted pilot=local", FramesControl.State());

        // After the G hold the suit must be Idle with no pilot. The pilot must stand between 0.5
        // and 2.5 m from the suit's recorded position, beside it and not inside it.
        var leave = Host.Hold("G", 1f, 3f);
        Assert.Contains("sound frames.power-down", leave);
        Assert.Contains("camera handed back", leave);
        Assert.Equal((FrameState.Idle, false), (r.State, r.HasPilot));
        var at = Player.PlayerManager.GetLocalPlayerAgent().Position;
        Assert.InRange(Vector3.Distance(at, new Vector3(r.X, r.Y, r.Z)), 0.5f, 2.5f);
    }

    [Fact]
    public void InFrontThePromptSendsThePilotRoundTheBack()
    {
        Planted();
        // At z 3.8 facing yaw 180, the player is 0.8 m on the suit's +z side. The HUD must show
        // BoardBehind and an around point at 2.0, 0.0, 2.2 on the -z side.
        Game.Place(new Vector3(2f, 0f, 3.8f), 180f);
        var words = LocalPilot.Words;
        var shown = Host.Wait(0.2f);
        Assert.Contains(words.BoardBehind, shown);
        Assert.Contains("hud around 2.0,0.0,2.2", shown);
        // Holding E from the front leaves the suit Idle, so the go-round prompt does not start a
        // boarding.
        Host.Hold("E", 1.2f, 0.2f);
        Assert.Equal(FrameState.Idle, FrameWorld.All[0].Record.State);
    }

    [Fact]
    public void TheConsoleRefusesWhatCannotBeDone()
    {
        Host.Fresh();
        // With no suit in the world, Board and Exit answer with plain refusals.
        Assert.Equal("no idle suit", FramesControl.Board());
        Assert.Equal("not in a suit", FramesControl.Exit());
        Planted();
        // 10 m from the suit, so the HUD refuses entry as TooFar. The console reply still names
        // the suit it asked for, which shows the reply and the refusal are reported separately.
        Game.Place(new Vector3(2f, 0f, 13f), 0f);
        string reply = null;
        Assert.Contains("hud refused enter: " + LocalPilot.Words.TooFar, Host.Capture(() => reply = FramesControl.Board()));
        Assert.Matches(@"^board asked suit \d+$", reply);
        Assert.Equal(FrameState.Idle, FrameWorld.All[0].Record.State);
    }

    [Fact]
    public void CanEnterRefusesTheSuitFirstThenTheDistanceThenTheBoarder()
    {
        // CanEnter takes a record, a distance and two flags. The cases pin the order of checks: a
        // suit that is not Idle is refused first, even at 9 m. Distance over BoardingReach is
        // refused next, even with both flags true. A true first flag gives AlreadyPiloting. A true
        // second flag gives PilotDown. Only both false gives None.
        var r = new FrameRecord(1, 1, Host.Spec()) { State = FrameState.Arriving };
        Assert.Equal(FrameRejection.NotIdle, FrameRules.CanEnter(r, 9f, true, true));
        r.State = FrameState.Idle;
        Assert.Equal(FrameRejection.TooFar, FrameRules.CanEnter(r, FrameRules.BoardingReach + 0.01f, true, true));
        Assert.Equal(FrameRejection.AlreadyPiloting, FrameRules.CanEnter(r, 1f, true, true));
        Assert.Equal(FrameRejection.PilotDown, FrameRules.CanEnter(r, 1f, false, true));
        Assert.Equal(FrameRejection.None, FrameRules.CanEnter(r, 1f, false, false));

        // Enter with pilot 7 at time 10 takes the suit out of Idle, so a second entry and an exit
        // are both refused as NotIdle.
        FrameRules.Enter(r, 7, 10f);
        Assert.Equal(FrameRejection.NotIdle, FrameRules.CanEnter(r, 1f, false, false));
        Assert.Equal(FrameRejection.NotIdle, FrameRules.CanExit(r, 7));
        // Tick reports the entry finished at exactly 10 + EnterSeconds, not 0.01 s before.
        Assert.False(FrameRules.Tick(r, 10f + FrameSequence.EnterSeconds - 0.01f, out _));
        Assert.True(FrameRules.Tick(r, 10f + FrameSequence.EnterSeconds, out _));
        Assert.Equal(FrameState.Piloted, r.State);
        // Only the pilot id passed to Enter may exit: 8 is NotPilot and 7 passes.
        Assert.Equal(FrameRejection.NotPilot, FrameRules.CanExit(r, 8));
        Assert.Equal(FrameRejection.None, FrameRules.CanExit(r, 7));

        // Exit at 20 keeps the pilot aboard for the power-down. At 20 + DownSeconds - 0.01 the
        // suit is still Exiting with a pilot. Only at 20 + DownSeconds is it Idle and empty.
        FrameRules.Exit(r, 20f, r.X, r.Y, r.Z, r.Yaw);
        FrameRules.Tick(r, 20f + FrameBootScreen.DownSeconds - 0.01f, out _);
        Assert.Equal((FrameState.Exiting, true), (r.State, r.HasPilot));
        FrameRules.Tick(r, 20f + FrameBootScreen.DownSeconds, out _);
        Assert.Equal((FrameState.Idle, false), (r.State, r.HasPilot));
    }

    [Fact]
    public void TheBootPlanLocksItsGroupsThenReportsEachPart()
    {
        // The default plan's five tone times are fixed, and the last equals ControlsAt at 0.95.
        // Assembled falls strictly between ControlsAt and LinkSteady. Arcs appears after 2.0 but
        // by 2.01. Bars shows by 0.48 while Skills is still hidden at 1.16.
        var plan = BootPlan.Default;
        Assert.Equal(new[] { 0.2f, 0.36f, 0.56f, 0.74f, 0.95f }, new[] { plan.ToneAt(0), plan.ToneAt(1), plan.ToneAt(2), plan.ToneAt(3), plan.ToneAt(4) });
        Assert.Equal(0.95f, plan.ControlsAt);
        Assert.True(plan.Assembled > plan.ControlsAt && plan.Assembled < plan.LinkSteady);
        Assert.False(plan.Shown(CockpitPart.Arcs, 2.0f));
        Assert.True(plan.Shown(CockpitPart.Arcs, 2.01f));
        Assert.True(plan.Shown(CockpitPart.Bars, 0.48f) && !plan.Shown(CockpitPart.Skills, 1.16f));
        Assert.Equal(-0.35f, BootPlan.MessageAt(0.5f), 4);
    }

    [Fact]
    public void TheCockpitScopeFollowsTheSuitsStateAndReportsOnlyRealChanges()
    {
        // For maps five inputs to a phase. With the first input false the result is Off, whatever
        // the rest. Entering gives Boarding when the third input is false and Worn when it is
        // true. Piloted with the last input false gives Suspended. Exiting gives Leaving, and the
        // fourth input turns it to Out.
        Assert.Equal(CockpitPhase.Off, CockpitScope.For(false, FrameState.Piloted, true, false, true));
        Assert.Equal(CockpitPhase.Boarding, CockpitScope.For(true, FrameState.Entering, false, false, true));
        Assert.Equal(CockpitPhase.Worn, CockpitScope.For(true, FrameState.Entering, true, false, true));
        Assert.Equal(CockpitPhase.Suspended, CockpitScope.For(true, FrameState.Piloted, true, false, false));
        Assert.Equal(CockpitPhase.Leaving, CockpitScope.For(true, FrameState.Exiting, true, false, true));
        Assert.Equal(CockpitPhase.Out, CockpitScope.For(true, FrameState.Exiting, true, true, true));

        // Set reports a change for Worn on a fresh scope and for Leaving after that. It reports
        // none for Suspended after Worn, nor for Suspended repeated. Worn turns on HideGameHud,
        // Cockpit and Visor; Leaving clears HideGameHud and Visor.
        var scope = new CockpitScope();
        Assert.True(scope.Set(CockpitPhase.Worn));
        Assert.True(scope.HideGameHud && scope.Cockpit && scope.Visor);
        Assert.False(scope.Set(CockpitPhase.Suspended));
        Assert.False(scope.Set(CockpitPhase.Suspended));
        Assert.True(scope.Set(CockpitPhase.Leaving));
        Assert.False(scope.HideGameHud || scope.Visor);
    }
}
