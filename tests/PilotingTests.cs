/*
 * Drives the local player through boarding and piloting with held keys and simulated frames,
 * comparing distances, heights, HUD and console text and the gun's ammunition with the sample
 * suit's figures. The later facts call FrameRules, SprintHeat and FireClock directly on hand-built
 * records with explicit times, so each change and refusal is checked without a level. Board throws
 * a planted suit at 2,0,3 and relies on Host.Board taking the first suit in FrameWorld, so each
 * scene starts with Host.Fresh.
 */
using System.Text.Json.Nodes;
using Gear;
using UnityEngine;
using Xunit;
using Game = Stubs.Game;
using Keys = Stubs.Keys;

namespace ForgeOrdnanceFrames.Tests;

// Jobs 5 and 6: piloting (speed, sprint heat, jump, stamina, the suit's gun) and the specials.
public class PilotingTests
{
    private static Player.PlayerAgent Me => Player.PlayerManager.GetLocalPlayerAgent();

    // The suit of the file thrown, planted and boarded from behind, in the current level.
    private static FrameRecord Board(string file = null)
    {
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true, file: file);
        return Host.Board();
    }

    // Metres walked straight ahead in the seconds given.
    private static float Walked(float seconds)
    {
        var from = Me.Position;
        Keys.Walk(0f, 1f, seconds);
        Host.Wait(seconds);
        return Vector3.Distance(from, Me.Position);
    }

    private static string Press(string key, float wait)
    {
        Keys.Press(key);
        return Host.Wait(wait);
    }

    [Fact]
    public void ThePilotWalksAtTheSuitsSpeedSprintsUntilOverheatedAndFiresTheSuitsRounds()
    {
        Host.Fresh();
        Assert.InRange(Walked(2f), 5.9f, 6.1f);
        var gun = (BulletWeapon)Me.Inventory.WieldedItem;
        var own = (gun.Clip, gun.Reserve);
        Board();
        // Inside the suit 2 s covers 5.3 to 5.5 m, about 2.7 m/s.
        Assert.InRange(Walked(2f), 5.3f, 5.5f);
        Press("Space", 0.3f);
        // 0.3 s after the jump press the pilot is expected to be about a metre up.
        Assert.InRange(Me.Position.y, 0.95f, 1.1f);
        Host.Wait(1f);

        // Sprint held for 9 s: the first 5.8 s cover about 40.7 m, roughly 7 m/s, without
        // overheating; the next 0.4 s end the boost as heat fills, after which the pilot is back
        // to walking speed and stamina stays full.
        Keys.Walk(0f, 1f, 9f);
        Keys.Hold("Shift", 9f);
        var from = Me.Position;
        Assert.DoesNotContain("hud heat overheated", Host.Wait(5.8f));
        Assert.InRange(Vector3.Distance(from, Me.Position), 40.2f, 41.2f);
        var hot = Host.Wait(0.4f);
        Assert.Contains("sound frames.boost-end", hot);
        Assert.Contains("hud heat overheated", hot);
        from = Me.Position;
        Host.Wait(2f);
        Assert.InRange(Vector3.Distance(from, Me.Position), 5.3f, 5.5f);
        Assert.Equal(Player.PlayerStamina.MaxStamina, Me.Stamina.m_currentStamina);
        Host.Wait(0.8f);

        // Firing is expected to show 50/240 in the HUD; the reload takes 2.40 s and gives 60/230,
        // and the state report follows.
        Keys.Hold("Mouse0", 1f);
        Assert.Contains("hud ammo 50/240", Host.Wait(1f));
        Host.Wait(0.6f);
        Assert.Contains("magazine=50 reserve=240", FramesControl.State());
        var reload = Press("R", 2.5f);
        Assert.Contains("Rifle reloading 2.40 s", reload);
        Assert.Contains("Rifle reloaded 60/230", reload);
        Host.Wait(0.6f);
        Assert.Contains("magazine=60 reserve=230", FramesControl.State());

        // After exiting with G the player's own rifle is as it was; a short burst and reload
        // refill its clip from its own reserve with its own 2.00 s reload.
        Keys.Hold("G", 1f);
        Host.Wait(4f);
        Assert.Equal((own.Clip, own.Reserve, own.Clip), (gun.Clip, gun.Reserve, gun.ClipSize));
        Keys.Hold("Mouse0", 0.25f);
        Host.Wait(0.3f);
        var fired = own.Clip - gun.Clip;
        Assert.Contains("Rifle reloading 2.00 s", Press("R", 2.1f));
        Assert.Equal((own.Clip, own.Reserve - fired), (gun.Clip, gun.Reserve));
    }

    [Fact]
    public void ScanTagsOnlyNearEnemiesAndTheChargeBreachesADoorAndStrikesAnEnemyOnce()
    {
        Host.Fresh();
        // Enemies 10 m and 40 m ahead; boarding scans and only the near one is tagged.
        var near = Game.SpawnEnemy(new Vector3(2.5f, 0f, 10f));
        var far = Game.SpawnEnemy(new Vector3(2f, 0f, 40f));
        Board();
        Assert.Equal((true, false), (near.IsTagged, far.IsTagged));

        Game.SpawnDoor(new Vector3(2f, 0f, 8f));
        var from = Me.Position;
        // The V charge hits a door 8 m ahead twice, leaving 20 then 10, strikes the near enemy
        // once for 40 and carries the pilot 7 to 10 m forward; pressing again at once is refused
        // as not ready.
        var charge = Press("V", 2f);
        Assert.Matches(@"door \d+ damaged \(20 left\)[\s\S]*door \d+ damaged \(10 left\)", charge);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(charge, "struck for 40"));
        Assert.Equal(10f, near.Damage.Health);
        Assert.InRange(Me.Position.z - from.z, 7f, 10f);
        Assert.Contains("hud refused boost: " + LocalPilot.Words.NotReady, Press("V", 0.2f));
    }

    [Fact]
    public void ASiegeSuitPlantsSlowAndUnableToJumpThenUnplants()
    {
        Host.Fresh();
        // Without Boost and with Siege, V toggles siege; after 1.5 s the suit is planted and the 1
        // s walk drops to about 1.0 to 1.15 m from 2.6 to 2.8 m, close to the 0.4 in Speed.
        var r = Board(Host.Definition(p => { p.Remove("Boost"); p["Siege"] = new JsonObject { ["Deploy"] = 1, ["Speed"] = 0.4 }; }));
        Press("V", 1.5f);
        Assert.True(FrameRules.Planted(r));
        Assert.InRange(Walked(1f), 1.0f, 1.15f);
        Press("Space", 0.3f);
        Assert.Equal(0f, Me.Position.y);
        Press("V", 1.5f);
        Assert.False(FrameRules.Planted(r));
        Assert.InRange(Walked(1f), 2.6f, 2.8f);
    }

    [Fact]
    public void AHeavyCarrySuitTakesThePowerCellIntoHandsPutsItBackAndLeavesItOnTheBackAtExit()
    {
        Host.Fresh();
        // With CarryHeavy and no Boost, V moves the power cell between the pocket slot, in the
        // suit's hands, and the standard gear slot, on the back; exiting leaves it on the back and
        // the rifle wielded.
        Board(Host.Definition(p => { p.Remove("Boost"); p["CarryHeavy"] = true; }));
        var take = Press("V", 1f);
        foreach (var line in new[] { "Host carries Power Cell in hands", "hud carry Power Cell", "held Power Cell mirrored on Frames:Exo" })
            Assert.True(take.Contains(line), line + "\n" + take);
        Assert.Equal(InventorySlot.InPocket, Me.Inventory.WieldedSlot);
        Assert.Contains("Host carries Power Cell on the back", Press("V", 1f));
        Assert.Equal(InventorySlot.GearStandard, Me.Inventory.WieldedSlot);

        Press("V", 1f);
        Keys.Hold("G", 1f);
        Assert.Contains("Host carries Power Cell on the back", Host.Wait(4f));
        Assert.Equal(FrameState.Idle, FrameWorld.All[0].Record.State);
        Assert.Equal(InventorySlot.GearStandard, Me.Inventory.WieldedSlot);
        Assert.IsType<BulletWeapon>(Me.Inventory.WieldedItem);
    }

    [Fact]
    public void SpecialsAndAmmoReportsAreThePilotsAndTheChargeAndSiegeWaitForEachOther()
    {
        // FrameRules alone with explicit times: pilot 7 enters at 0 and is piloting after the tick
        // at 9, and player 8 is never the pilot.
        var r = new FrameRecord(1, 1, Host.Spec(p => p["Siege"] = new JsonObject { ["Deploy"] = 1, ["Speed"] = 0.4 })) { State = FrameState.Idle };
        Assert.Equal(FrameRejection.NotPilot, FrameRules.CanBoost(r, 7, 0f));
        FrameRules.Enter(r, 7, 0f);
        Assert.Equal(FrameRejection.NotIdle, FrameRules.CanSiege(r, 7));
        FrameRules.Tick(r, 9f, out _);
        Assert.Equal(FrameRejection.NotPilot, FrameRules.CanSiege(r, 8));
        // Ammo reports count only from the pilot, with no negative count and only when they differ
        // from the record's.
        Assert.False(FrameRules.ReportAmmo(r, 8, 1, 1) || FrameRules.ReportAmmo(r, 7, -1, 0) || FrameRules.ReportAmmo(r, 7, r.Magazine, r.Reserve));
        Assert.True(FrameRules.ReportAmmo(r, 7, 1, 2));

        // A boost at 10 is still charging at 11 and cooling at 17.4; siege is refused while
        // charging but allowed while cooling, planting refuses boost, and siege itself then waits
        // until 13.
        FrameRules.Boost(r, 10f);
        Assert.Equal((FrameRejection.Charging, FrameRejection.Charging), (FrameRules.CanBoost(r, 7, 11f), FrameRules.CanSiege(r, 7)));
        FrameRules.Tick(r, 11.5f, out _);
        Assert.Equal((FrameRejection.Cooling, FrameRejection.None), (FrameRules.CanBoost(r, 7, 17.4f), FrameRules.CanSiege(r, 7)));
        Assert.True(FrameRules.SetSiege(r, 12f, true) && !FrameRules.SetSiege(r, 12f, true));
        Assert.Equal((FrameRejection.Planted, FrameRejection.Cooling), (FrameRules.CanBoost(r, 7, 20f), FrameRules.CanSiege(r, 7)));
        FrameRules.Tick(r, 13f, out _);
        Assert.Equal(FrameRejection.None, FrameRules.CanSiege(r, 7));
        // A suit without Boost refuses the special as NoSpecial even to its pilot.
        Assert.Equal(FrameRejection.NoSpecial, FrameRules.CanBoost(new FrameRecord(1, 2, Host.Spec(p => p.Remove("Boost"))) { State = FrameState.Piloted, Pilot = 7 }, 7, 0f));
    }

    [Fact]
    public void SprintHeatBuildsOnlyWithTheBonusLocksWhenFullAndUnlocksOnlyWhenCold()
    {
        // HeatSeconds 6 fills heat in 6 s of bonus sprint, so 3 s gives 0.5 and 3 more fill and
        // lock it; while locked the bonus is withheld and heat cools at 1/4 per second whether
        // sprint is held or not, so 2 s bring 1 to 0.5, 2 more bring it to 0, and only then does
        // it unlock.
        var movement = new MovementSpec { HeatSeconds = 6f, CoolSeconds = 4f };
        var heat = new SprintHeat();
        Assert.False(heat.Step(movement, false, 1f));
        Assert.Equal(0f, heat.Value);
        Assert.True(heat.Step(movement, true, 3f));
        Assert.Equal(0.5f, heat.Value, 4);
        Assert.False(heat.Step(movement, true, 3f));
        Assert.True(heat.Overheated);
        Assert.False(heat.Step(movement, true, 2f));
        Assert.Equal((0.5f, true), (heat.Value, heat.Overheated));
        Assert.False(heat.Step(movement, false, 2f));
        Assert.Equal((0f, false), (heat.Value, heat.Overheated));
        Assert.True(heat.Step(movement, true, 0.6f));
    }

    [Fact]
    public void FireClockPaysTheShotsPassedBetweenFramesAtMostFourAFrameAndNoIdleBacklog()
    {
        // AfterShot returns extra shots owed and the next due time: 10.12 is one shot past 10.05,
        // next at 10.15; at 10.38 five are owed but only MaxPerFrame minus one is paid and the
        // next is 10.43; at 11, well past that, nothing is owed. After Stop nothing is owed, and a
        // zero interval makes the next time now.
        var clock = new FireClock();
        Assert.Equal(0, clock.AfterShot(10f, 0.05f, out var next));
        Assert.Equal(10.05f, next, 3);
        Assert.Equal(1, clock.AfterShot(10.12f, 0.05f, out next));
        Assert.Equal(10.15f, next, 3);
        Assert.Equal(FireClock.MaxPerFrame - 1, clock.AfterShot(10.38f, 0.05f, out next));
        Assert.Equal(10.43f, next, 3);
        Assert.Equal(0, clock.AfterShot(11f, 0.05f, out next));
        Assert.Equal(11.05f, next, 3);
        clock.Stop();
        Assert.Equal(0, clock.AfterShot(11.2f, 0.05f, out next));
        Assert.Equal(0, clock.AfterShot(11.3f, 0f, out next));
        Assert.Equal(11.3f, next);
    }
}
