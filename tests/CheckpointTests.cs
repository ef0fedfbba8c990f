/*
 * Checks checkpoint saving and reloading and the level's end and restart through the host stubs,
 * then the parts underneath them: FrameStateMessage turned into bytes and applied to a record, and
 * FrameCheckpoint capturing records into messages and restoring them. The scene tests raise
 * GameEvents in the game's order: reached before reloaded, and ended before a new level is
 * cleared, built and entered. They then read the captured text and the FramesControl.State lines.
 * The unit tests build FrameRecords with chosen timers and sequences, so each expected value can
 * be traced from its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using UnityEngine;
using Xunit;
using Game = Stubs.Game;
using Keys = Stubs.Keys;

namespace ForgeOrdnanceFrames.Tests;

// Jobs 11 and 13: checkpoints and the level's lifecycle, and the state messages and snapshot they rest on.
public class CheckpointTests
{
    [Fact]
    public void ReloadingTheCheckpointBringsBackItsSuitsIdleAndUnpilotedAndDropsALaterOne()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true);
        // Host.Board returns the record of the suit the local player boards, so this suit is
        // piloted when the checkpoint is taken. The second suit, planted with Armor 250 and
        // Magazine 20, stays idle.
        var piloted = Host.Board().ThrowId;
        Host.Throw(new Vector3(6f, 0f, 3f), plant: true, new() { ["Armor"] = 250, ["Magazine"] = 20 });
        var idle = FrameWorld.All[1].Record.ThrowId;
        Host.Capture(GameEvents.RaiseCheckpointReached);

        // Holding Mouse0 fires the piloted suit's weapon, taking its magazine from 60 to 50. A
        // third suit is then planted. The reload must undo both changes.
        Keys.Hold("Mouse0", 1f);
        Host.Wait(1.5f);
        Host.Throw(new Vector3(-4f, 0f, 3f), plant: true);
        Assert.Contains("magazine=50", FramesControl.State());
        Assert.Equal(3, FrameWorld.All.Count);

        // Reloading hands the camera back and leaves exactly two state lines, in throw order. The
        // fired suit comes back Idle with magazine 60, even though it was piloted at capture. The
        // second suit keeps its overrides.
        var shown = Host.Capture(GameEvents.RaiseCheckpointReloaded) + Host.Wait(0.3f);
        Assert.Contains("camera handed back", shown);
        var lines = FramesControl.State().Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.StartsWith($"suit {piloted} Idle armor=400 magazine=60 reserve=240 at 2.0,0.0,3.0", lines[0]);
        Assert.StartsWith($"suit {idle} Idle armor=250 magazine=20 reserve=240 at 6.0,0.0,3.0", lines[1]);
    }

    [Fact]
    public void LevelEndRemovesThePilotedSuitAndANewLevelTakesAThrowAndWarmsTheHudAgain()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true);
        // 2.5 s after the throw the HUD prewarm has finished. After the restart it must be
        // unfinished at 1 s and finished again by 2.5 s.
        Host.Wait(2.5f);
        Assert.True(FramePrewarm.Done);
        Host.Board();

        // Ending the level while piloting must hand the camera back, stop the plugin's sounds,
        // remove every suit and reset the prewarm.
        var ended = Host.Capture(GameEvents.RaiseLevelEnded);
        Assert.Contains("camera handed back", ended);
        // The suit's noise lease on its pilot ends with the level.
        Assert.Contains("Host noise x1", ended);
        Assert.Contains("sounds of " + Plugin.Id + " stopped", ended);
        Assert.Equal("no suits", FramesControl.State());
        Assert.False(FramePrewarm.Done);

        // The new level is cleared, built and entered inside Capture, so its output is not left
        // for later waits. A throw then makes a suit with the definition's values again.
        Host.Capture(() => { Game.Clear(); Game.Build(); Game.Enter(); });
        Game.Place(Vector3.zero, 0f);
        Assert.Null(Host.Throw(new Vector3(2f, 0f, 3f), plant: true));
        Assert.Matches(@"^suit \d+ Idle armor=400 magazine=60 reserve=240 at 2.0,0.0,3.0", FramesControl.State());
        Host.Wait(1f);
        Assert.False(FramePrewarm.Done);
        Host.Wait(1.5f);
        Assert.True(FramePrewarm.Done);
    }

    [Fact]
    public void AStateMessageTravelsAsBytesWithItsTimersAsTimeLeftAndApplyRefusesWhatNoHostSends()
    {
        // The sender's clock reads 10 when the message is made. StateEndsAt 12, BoostEndsAt 11 and
        // RocketsReadyAt 14 still have time left; BoostReadyAt 5 and SiegeDeployEndsAt 0 do not.
        var spec = Host.Spec();
        var r = new FrameRecord(5, 9, spec)
        {
            Authority = 4, Sequence = 6, DefinitionKey = 11, State = FrameState.Piloted, Pilot = 77, Sieged = true,
            ShieldUp = true, Drive = 3, Armor = 123.5f, Shield = 40f, Magazine = 12, Reserve = 34,
            X = 1f, Y = 2f, Z = 3f, Yaw = 90f,
            StateEndsAt = 12f, BoostEndsAt = 11f, BoostReadyAt = 5f, SiegeDeployEndsAt = 0f, RocketsReadyAt = 14f,
        };
        var bytes = FrameMessages.ToBytes(FrameStateMessage.From(r, 10f, FrameEjection.PilotDown));
        // TryRead refuses a buffer one byte short and one with an extra byte, so a read needs the
        // exact byte count.
        Assert.False(FrameMessages.TryRead<FrameStateMessage>(bytes[..^1], out _));
        Assert.False(FrameMessages.TryRead<FrameStateMessage>([.. bytes, 0], out _));
        Assert.True(FrameMessages.TryRead<FrameStateMessage>(bytes, out var m));
        Assert.Equal((byte)FrameEjection.PilotDown, m.Ejection);

        var copy = new FrameRecord(5, 9, spec);
        // Applied at receiver time 100, each timer gets its time left added: 12 - 10 = 2 gives
        // 102, 11 gives 101 and 14 gives 104. The two past timers read 0.
        Assert.True(m.ApplyTo(copy, 100f));
        Assert.Equal((4UL, 6u, 11u, FrameState.Piloted, 77UL, true, true, 3u),
            (copy.Authority, copy.Sequence, copy.DefinitionKey, copy.State, copy.Pilot, copy.Sieged, copy.ShieldUp, copy.Drive));
        Assert.Equal((123.5f, 40f, 12, 34, 1f, 2f, 3f, 90f),
            (copy.Armor, copy.Shield, copy.Magazine, copy.Reserve, copy.X, copy.Y, copy.Z, copy.Yaw));
        // Time left moves to the receiver's clock; a timer with nothing left stays stopped.
        Assert.Equal((102f, 101f, 0f, 0f, 104f),
            (copy.StateEndsAt, copy.BoostEndsAt, copy.BoostReadyAt, copy.SiegeDeployEndsAt, copy.RocketsReadyAt));

        // Each variant changes one field that ApplyTo must refuse: a Sequence of 5, below the 6
        // already applied; another Spec; a State of 99; NaN armor; or a negative reserve. The
        // non-NaN variants also set Armor to 1, so any wrongful apply would show. Armor staying
        // 123.5 proves none was applied.
        var stale = m; stale.Sequence = 5; stale.Armor = 1f;
        var otherModel = m; otherModel.Spec++; otherModel.Armor = 1f;
        var unknownState = m; unknownState.State = 99; unknownState.Armor = 1f;
        var broken = m; broken.Armor = float.NaN;
        var negative = m; negative.Reserve = -1; negative.Armor = 1f;
        foreach (var refused in new[] { stale, otherModel, unknownState, broken, negative })
            Assert.False(refused.ApplyTo(copy, 100f));
        Assert.Equal(123.5f, copy.Armor);
    }

    [Fact]
    public void CaptureLeavesWrecksOutAndRestoreNeedsEveryModel()
    {
        var spec = Host.Spec();
        var other = Host.Spec(p => p["Armor"] = 300);
        // Captured at 10, this suit's timers ending at 30 have 20 s left. Restored at 50, the
        // asserts below show that the state timer reads 50 and the boost and siege timers read 0,
        // so that time is not carried over.
        var piloted = new FrameRecord(1, 1, spec)
        {
            State = FrameState.Piloted, Pilot = 7, Sieged = true, ShieldUp = true, Armor = 200f, X = 4f, Sequence = 12,
            StateEndsAt = 30f, BoostEndsAt = 30f, SiegeDeployEndsAt = 30f,
        };
        var wreck = new FrameRecord(1, 2, spec) { State = FrameState.Destroyed, Sequence = 20 };
        var idle = new FrameRecord(2, 3, other) { State = FrameState.Idle, Magazine = 5, Sequence = 7 };
        var snapshot = new FrameCheckpoint();
        // Capture leaves the Destroyed wreck out. The messages are one Begin with Count 2, two
        // Entry messages and one Commit.
        snapshot.Capture([piloted, wreck, idle], 10f);
        Assert.Equal(new byte[] { FrameCheckpointMessage.Begin, FrameCheckpointMessage.Entry, FrameCheckpointMessage.Entry, FrameCheckpointMessage.Commit },
            snapshot.Messages().Select(message => message.Kind));
        Assert.Equal(2, snapshot.Messages().First().Count);

        var both = new Dictionary<ulong, FrameSpec> { [FrameSpecKey.Of(spec)] = spec, [FrameSpecKey.Of(other)] = other };
        // Restore looks up each spec by its FrameSpecKey. The entries come back in capture order
        // with sequences 13 and 14, higher than those of both captured entries.
        var restored = snapshot.Restore(both, 50f, 10);
        Assert.Equal(new[] { (1UL, 1u, 13u), (2UL, 3u, 14u) }, restored.Select(x => (x.Thrower, x.ThrowId, x.Sequence)));
        var back = restored[0];
        // The piloted suit returns Idle with no pilot and no siege, but keeps ShieldUp, armor 200
        // and its position.
        Assert.Equal((FrameState.Idle, false, false, true, 200f, 4f), (back.State, back.HasPilot, back.Sieged, back.ShieldUp, back.Armor, back.X));
        Assert.Equal((50f, 0f, 0f), (back.StateEndsAt, back.BoostEndsAt, back.SiegeDeployEndsAt));
        Assert.Equal((5, 300f), (restored[1].Magazine, restored[1].Spec.Armor));

        // With one model's spec missing, Restore throws InvalidOperationException instead of
        // returning the entries it could rebuild.
        both.Remove(FrameSpecKey.Of(other));
        Assert.Throws<InvalidOperationException>(() => snapshot.Restore(both, 50f, 10));
    }
}
