/*
 * Follows the suit's visuals and sounds through a live level by matching the printed console text
 * against regular expressions, then checks glow, plate timing and the wreck light through pure
 * functions and a reflected light table. Has fails with the whole printed text when a pattern is
 * missing, so a failure shows everything said. Standby and Lit are the two glow colours expected
 * on the suit, written as R,G,B.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ForgeOrdnance;
using UnityEngine;
using Xunit;
using Game = Stubs.Game;
using Keys = Stubs.Keys;

namespace ForgeOrdnanceFrames.Tests;

// Job 14: what the suit shows and plays, from its landing to its wreck, and the load a mate carries in it.
public class PresentationTests
{
    private const string Standby = "0.1,0.2,0.5", Lit = "0.2,0.8,1.6";

    private static void Has(string shown, params string[] lines)
    {
        foreach (var line in lines) Assert.True(Regex.IsMatch(shown, line), line + "\n" + shown);
    }

    [Fact]
    public void ADroppedSuitLandsThenOpensGlowsAndStepsRoundItsPilotAndClosesBehindThem()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f));
        // Thrown without planting, the suit lands at 2,0,3 within 4.5 s, with effects at y 0.1, a
        // lit landing flash and the glow resting at standby.
        Has(Host.Wait(4.5f), "fx frame.kick at 2.0,0.1,3.0", "sound frames.landing at 2.0,0.0,3.0",
            "fx frame.landing at 2.0,0.1,3.0 glow " + Lit, @"glow ForgeOrdnanceFrames\.Frame\.\d+ " + Standby);

        Game.Place(new Vector3(2f, 0f, 2.15f), 0f);
        var board = Host.Hold("E", 1.2f, 4.2f);
        // Boarding expects two vents before the unseal, then plate slide, hatch close, the pilot's
        // one renderer hidden, a lamp and a lit glow; the landing must not replay and the pilot
        // must stay hidden.
        Has(board, "sound frames.servo at", "(fx frame.vent at .*\n.*){2}sound frames.unseal", "sound frames.plate-slide",
            "sound frames.hatch-close", "Model: 1 renderers hidden", "lamp .* on ForgeOrdnanceFrames", @"glow ForgeOrdnanceFrames\.Frame\.\d+ " + Lit);
        Assert.DoesNotMatch("sound frames.landing|renderers shown again", board);

        Keys.Walk(0f, 1f, 2f);
        // Times are parsed with the invariant culture so the decimal point reads the same on any
        // machine.
        var steps = Regex.Matches(Host.Hold("Shift", 2f, 0f), @"(\d+\.\d+) sound frames\.footstep")
            .Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Offered a stride every 0.11 s while sprinting, kept no closer than the gate's gap (times print to 0.01 s).
        Assert.True(steps.Length >= 6, string.Join(" ", steps));
        // The 0.011 s slack covers the two-decimal rounding of printed times.
        Assert.All(steps.Zip(steps.Skip(1), (a, b) => b - a), gap => Assert.True(gap >= Gait.MinStepGap - .011f, gap.ToString()));

        // Exiting reverses boarding: vents and unseal, the pilot drawn again, lamp off,
        // power-down, servo stopped, hatch closed and standby glow; walking afterwards makes no
        // suit footsteps.
        var leave = Host.Hold("G", 1f, 3f);
        Has(leave, "(fx frame.vent at .*\n.*){2}sound frames.unseal", "Host: 1 renderer shadow only", "1 renderers shown again",
            "Host: 1 renderer drawn", "lamp off", "sound frames.power-down", @"sound frames.servo stopped", "sound frames.hatch-close",
            @"glow ForgeOrdnanceFrames\.Frame\.\d+ " + Standby);
        Assert.Equal(FrameState.Idle, FrameWorld.All[0].Record.State);
        Keys.Walk(0f, 1f, 1f);
        Assert.DoesNotContain("sound frames.footstep", Host.Wait(1f));
    }

    [Fact]
    public void AMatesHeavyLoadRidesInTheSuitsHandsOrOnItsBackUntilTheWreckBurnsOut()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true, file: Host.Definition(p => { p.Remove("Boost"); p["CarryHeavy"] = true; }));
        var r = FrameWorld.All[0].Record;
        var mate = Game.Join(2, "Mate", local: false, master: false);
        try
        {
            var agent = Game.SpawnPlayer(mate, new Vector3(2f, 0f, 2.15f), local: false);
            // Player 2 asks to enter through a Request packet with the current epoch and Drive, as
            // a peer would.
            Host.Receive(2, Plugin.Id, "Request", w => w.Write(FrameMessages.ToBytes(new FrameRequestMessage
            {
                Thrower = r.Thrower, ThrowId = r.ThrowId, Kind = (byte)FrameRequestKind.Enter,
                Epoch = OrdnanceApi.WorldEpoch, Drive = r.Drive
            })));
            // A mate's suit boots and says it is ready once piloted.
            Has(Host.Wait(5f), "Mate: 2 renderers hidden", "sound frames.boot", "sound frames.voice-ready");
            Assert.Equal((FrameState.Piloted, 2ul), (r.State, r.Pilot));

            // The pocket slot holds the cell and the standard slot the gear; wielding either moves
            // the cell relative to the suit.
            Player.PlayerBackpackManager.TryGetBackpack(mate, out var backpack);
            backpack.TryGetBackpackItem(InventorySlot.InPocket, out var pocket);
            backpack.TryGetBackpackItem(InventorySlot.GearStandard, out var gear);
            var cell = (ItemEquippable)pocket.Instance;
            // Where the cell sits in the suit's own frame: x right, y up, z ahead.
            Vector3 OnSuit() => Quaternion.Inverse(Quaternion.Euler(0f, r.Yaw, 0f)) * (cell.transform.position - new Vector3(r.X, r.Y, r.Z));
            agent.Inventory.Wield(InventorySlot.InPocket, cell);
            Host.Wait(.2f);
            var hands = OnSuit();
            // In hands the cell sits 0.3 to 1.2 m ahead, 1 to 2 m up and within 0.3 m of the
            // centre line; on the back, 0.3 to 1 m behind and within 0.1 m.
            Assert.True(hands.z > .3f && hands.z < 1.2f && hands.y > 1f && hands.y < 2f && Mathf.Abs(hands.x) < .3f, "hands " + hands);
            agent.Inventory.Wield(InventorySlot.GearStandard, (ItemEquippable)gear.Instance);
            Host.Wait(.2f);
            var back = OnSuit();
            Assert.True(back.z < -.3f && back.z > -1f && back.y > 1f && back.y < 2f && Mathf.Abs(back.x) < .1f, "back " + back);

            // Two hits of 1000 break the suit with the mate inside; the wreck explodes, holds its
            // effect and a point light of range 5.5, shows the mate's renderers again and darkens
            // the glow.
            agent.Damage.ReceiveDamage(1000f, null);
            agent.Damage.ReceiveDamage(1000f, null);
            var burning = Host.Wait(5f);
            Has(burning, "sound frames.destroyed", "fx frame.explode", "fx frame.wreck held", "light 1.0,0.5,0.2 .* range 5.5",
                "2 renderers shown again", @"glow ForgeOrdnanceFrames\.Frame\.\d+ 0\.0,0\.0,0\.0");
            Assert.Equal(FrameState.Destroyed, r.State);
            // The wreck lets the cell go, back where it was taken from.
            Assert.Equal(Vector3.zero, cell.transform.localPosition);
            // The light starts above 0.8 and is under half that 6 s later; within 1.2 s more it is
            // off and the wreck has left FrameWorld.
            var full = WreckLight();
            Host.Wait(6f);
            Assert.True(full > .8f && WreckLight() < full / 2f, $"{full} then {WreckLight()}");
            Has(Host.Wait(1.2f), "light off");
            Assert.Empty(FrameWorld.All);
        }
        finally { Game.Leave(2); }
    }

    [Fact]
    public void TheGlowTakesItsLookFromStateArmorAndHeatAndBlendsIntoIt()
    {
        // Heat overrides damage while piloted but not in standby, and the damaged threshold lies
        // between a quarter of full armour and one point above it.
        var spec = Host.Spec();
        var r = new FrameRecord(1, 1, spec) { State = FrameState.Piloted };
        Assert.Equal((GlowLook.Normal, GlowLook.Overheat), (FrameGlow.Look(r, false), FrameGlow.Look(r, true)));
        r.Armor = spec.Armor * .25f;
        Assert.Equal((GlowLook.Damaged, GlowLook.Overheat), (FrameGlow.Look(r, false), FrameGlow.Look(r, true)));
        r.State = FrameState.Idle;
        Assert.Equal(GlowLook.StandbyDamaged, FrameGlow.Look(r, true));
        r.Armor += 1f;
        Assert.Equal(GlowLook.Standby, FrameGlow.Look(r, true));
        r.State = FrameState.Exiting;
        Assert.Equal(GlowLook.Opening, FrameGlow.Look(r, false));
        r.State = FrameState.Arriving;
        Assert.Equal(GlowLook.Off, FrameGlow.Look(r, false));

        var light = spec.Light;
        // Halfway through the blend from standby (30 %) to the full colour.
        Assert.Equal(.65f * light.GlowB, FrameGlow.Colour(light, GlowLook.Normal, GlowLook.Standby, .2f, 0f).B, 4);
        // At 0.4 s the blend is complete and Moving turns false, while a damaged look keeps moving
        // at any time because it pulses.
        Assert.Equal(light.GlowB, FrameGlow.Colour(light, GlowLook.Normal, GlowLook.Standby, .4f, 0f).B);
        Assert.True(FrameGlow.Moving(GlowLook.Normal, GlowLook.Standby, .39f) && !FrameGlow.Moving(GlowLook.Normal, GlowLook.Standby, .4f));
        Assert.True(FrameGlow.Moving(GlowLook.Damaged, GlowLook.Damaged, 99f));
        // Damage pulses twice a second down to 45 %; heat is its own colour, whatever the suit's.
        var crest = FrameGlow.Colour(light, GlowLook.Damaged, GlowLook.Damaged, 9f, 0f);
        // The last argument is time into the pulse: at 0.25 s, half the 0.5 s period, red falls to
        // 45 % of the crest.
        Assert.Equal(crest.R * .45f, FrameGlow.Colour(light, GlowLook.Damaged, GlowLook.Damaged, 9f, .25f).R, 4);
        Assert.Equal((1f, .45f, .1f), FrameGlow.Colour(light, GlowLook.Overheat, GlowLook.Normal, 9f, 0f));
    }

    [Fact]
    public void PlateEventsUnsealOnceAndSlideOrShutWhenPartsStartOrAllStop()
    {
        // Frames .25 s apart; parts 0 and 1 are seams starting one frame apart, part 2 only turns, pauses and turns again.
        float[][] offsets = [[0, 0, 0], [.1f, 0, 0], [.2f, .1f, 0], [.2f, .2f, 0], [.2f, .2f, 0], [.2f, .2f, 0]];
        float[][] degrees = [[0, 0, 0], [0, 0, 9], [0, 0, 9], [0, 0, 9], [0, 0, 18], [0, 0, 18]];
        // A slide is expected at 0 when motion starts and at 0.75 when part 2 turns again; part 1
        // starting at 0.25 while part 0 moves adds none, and only the unseal carries true.
        var open = PlateTimeline.Opening(offsets, degrees, [true, true, false], .25f);
        Assert.Equal([new PlateEvent(0f, FrameSound.Unseal, true), new PlateEvent(0f, FrameSound.PlateSlide, false),
            new PlateEvent(.75f, FrameSound.PlateSlide, false)], open);
        var close = PlateTimeline.Closing(offsets, degrees, .25f);
        // Closing gives four events ending with the hatch at 1 s; Passed counts events at or
        // before a time, so 0.74 sees two opening events and 0.75 three.
        Assert.Equal(new float[] { 0f, .25f, .75f, 1f }, close.Select(e => e.At));
        Assert.Equal(FrameSound.HatchClose, close[^1].Sound);
        Assert.Equal((2, 3, 4), (PlateTimeline.Passed(open, .74f), PlateTimeline.Passed(open, .75f), PlateTimeline.Passed(close, 1f)));
    }

    // The strength of the one point light the stand-in engine holds.
    private static float WreckLight()
    {
        // Reads the private static Held table of ForgeVisual.PointLights by reflection; Single
        // requires exactly one held light.
        var held = (Dictionary<int, Light>)typeof(ForgeVisual.PointLights).GetField("Held", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return held.Values.Single().intensity;
    }
}
