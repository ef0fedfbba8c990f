/*
 * Tests rockets, the shield barrier, damage and the wreck. It does this first in a scene where the
 * local player pilots a suit through the host stubs, then against FrameRules and the rocket
 * helpers directly. The scene tests read the captured sound, HUD and fx lines and the record's
 * fields, so the waits they pass set the timings. The barrier test changes the local player's
 * health and infection and restores them in a finally block. The rule tests build a record from
 * the default definition, edited where a part must be missing, and pass explicit times so
 * cooldowns and rests are checked at their exact edges.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ForgeOrdnance;
using UnityEngine;
using Xunit;
using Game = Stubs.Game;
using Keys = Stubs.Keys;

namespace ForgeOrdnanceFrames.Tests;

// Jobs 7 and 8: rockets, and damage with the barrier and the wreck.
public class CombatTests
{
    /// <summary>
    /// Resets the host, plants a suit at (2, 0, 3) and boards it, returning the piloted record.
    /// </summary>
    private static FrameRecord Piloting()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true);
        return Host.Board();
    }

    /// <summary>
    /// A record outside any scene, with thrower 1 and throw id 1, built from the default definition
    /// after edit changes it.
    /// </summary>
    private static FrameRecord Record(Action<JsonObject> edit = null) => new(1, 1, Host.Spec(edit));

    [Fact]
    public void ASalvoAtAnEnemyAheadKillsItAndTheCooldownRefusesASecond()
    {
        var r = Piloting();
        // The enemy stands 22 m straight ahead on the suit's +z line. The rocket mark must read
        // ready once the HUD updates.
        var enemy = Game.SpawnEnemy(new Vector3(2f, 0f, 25f));
        Assert.Contains("hud rocket mark ready", Host.Wait(0.2f));
        // B fires a salvo. Within 3 s four blasts land, the enemy's health reaches 0 and the mark
        // turns off.
        Keys.Press("B");
        var salvo = Host.Wait(3f);
        Assert.Contains("sound frames.rocket at", salvo);
        Assert.Contains("hud rocket mark off", salvo);
        Assert.Equal(4, Regex.Matches(salvo, "sound frames.rocket-blast at").Count);
        Assert.Equal((false, 0f), (enemy.Alive, enemy.Damage.Health));
        Assert.Contains(enemy.name + " killed", salvo);

        // A second press during the cooldown fires nothing. A hand-built request for the same
        // suit, epoch and drive is refused as NotReady, so the request handler enforces the
        // cooldown itself, not only the key path.
        Keys.Press("B");
        Assert.DoesNotContain("sound frames.rocket", Host.Wait(1f));
        var again = new FrameRocketMessage
        {
            Thrower = r.Thrower, ThrowId = r.ThrowId, TargetX = 2f, TargetY = 1.6f, TargetZ = 25f,
            Epoch = OrdnanceApi.WorldEpoch, Drive = r.Drive
        };
        var refused = Host.Capture(() => FrameWorld.OnRocketRequest(SNetwork.SNet.LocalPlayer.Lookup, again));
        Assert.Contains("hud refused rockets: " + LocalPilot.Words.NotReady, refused);
        Assert.DoesNotContain("sound frames.rocket", refused + Host.Wait(0.5f));
    }

    [Fact]
    public void HitsGoToTheBarrierThenTheArmorUntilTheWreckEjectsThePilotAndBurnsOut()
    {
        var r = Piloting();
        var player = Player.PlayerManager.GetLocalPlayerAgent();
        var (health, infection) = (player.Damage.Health, player.Damage.Infection);
        try
        {
            // A 100 hit from ahead goes to the barrier: the shield drops to 50 and the armor stays
            // at 400.
            Assert.Contains("hud hit front 100 shielded", Host.Capture(() => Game.Hurt(100f, new Vector3(2f, 0f, 10f))));
            Assert.Equal((50f, 400f, true), (r.Shield, r.Armor, r.ShieldUp));

            // The spit crosses the dome's edge 0.5 s out and would reach the pilot only after 0.8 s.
            var spit = Game.Spit(new Vector3(2f, 1f, 12f));
            // After 0.6 s the spit has met the dome, not the pilot. It is collected and takes 4
            // off the shield.
            Host.Wait(0.6f);
            Assert.True(spit.WasCollected);
            Assert.Equal((46f, 400f), (r.Shield, r.Armor));

            // Two enemies inside the dome: the one that cannot be pushed stays put, and the other
            // is pushed out past z 5.
            var rooted = Game.SpawnEnemy(new Vector3(1.5f, 0f, 4.5f));
            rooted.EnemyBalancingData.CanBePushed = false;
            var enemy = Game.SpawnEnemy(new Vector3(2f, 0f, 4.5f));
            var pushed = Host.Wait(0.3f);
            Assert.Contains(enemy.name + " pushed", pushed);
            Assert.DoesNotContain(rooted.name + " pushed", pushed);
            Assert.True(enemy.Position.z > 5f);

            // These two hits break the shield and leave the armor at 350. After 6.4 s more the
            // shield is back at its full 150 and up again.
            Game.Hurt(100f, new Vector3(2f, 0f, 10f));
            Game.Hurt(50f, new Vector3(2f, 0f, 10f));
            Assert.Contains("hud shield 0% broken", Host.Wait(2.8f));
            Assert.Equal((0f, false, 350f), (r.Shield, r.ShieldUp, r.Armor));
            Host.Wait(6.4f);
            Assert.Equal((150f, true), (r.Shield, r.ShieldUp));

            // While the pilot is aboard, added infection leaves the player unchanged. A 150 hit
            // empties the full shield exactly and leaves the armor at 350.
            player.Damage.ModifyInfection(0.1f);
            Assert.Equal((health, infection), (player.Damage.Health, player.Damage.Infection));
            Game.Hurt(150f);
            Host.Wait(0.1f);
            Assert.Equal((0f, 350f), (r.Shield, r.Armor));
            // 350 more takes the armor to 0. The suit becomes a Destroyed wreck and the pilot is
            // thrown out with health unchanged. After that, hits and infection reach the player
            // again.
            var wreck = Host.Capture(() => Game.Hurt(350f)) + Host.Wait(0.5f);
            foreach (var line in new[] { "hud banner: " + LocalPilot.Words.Destroyed, "sound frames.destroyed",
                         "fx frame.explode", "camera handed back", "fx frame.wreck held" })
                Assert.True(wreck.Contains(line), line + "\n" + wreck);
            Assert.Equal((FrameState.Destroyed, false, 0f), (r.State, r.HasPilot, r.Armor));
            Assert.Equal(health, player.Damage.Health);

            player.Damage.ModifyInfection(0.1f);
            Game.Hurt(10f);
            Assert.Equal((health - 10f, infection + 0.1f), (player.Damage.Health, player.Damage.Infection));
            Assert.Matches(@"^suit \d+ Destroyed", FramesControl.State());
            // After WreckSeconds the wreck's light goes off and the suit is gone.
            Assert.Contains("light off", Host.Wait(FrameRules.WreckSeconds));
            Assert.Equal("no suits", FramesControl.State());
        }
        finally
        {
            (player.Damage.Health, player.Damage.Infection) = (health, infection);
        }
    }

    [Fact]
    public void RocketsAreGrantedOnlyToThePilotOfAPilotedSuitWithRocketsOncePerCooldown()
    {
        // Rockets takes a record, a pilot id and the time. A wrong pilot gets NotPilot and a suit
        // still Entering gets NotIdle. A grant at 10 sets RocketsReadyAt to 22, so 21.99 is
        // Cooling and 22 is granted again.
        var r = Record();
        r.State = FrameState.Piloted;
        Assert.Equal(FrameRejection.NotPilot, FrameRules.Rockets(r, 7, 10f));
        r.Pilot = 7;
        r.State = FrameState.Entering;
        Assert.Equal(FrameRejection.NotIdle, FrameRules.Rockets(r, 7, 10f));
        r.State = FrameState.Piloted;
        Assert.Equal(FrameRejection.None, FrameRules.Rockets(r, 7, 10f));
        Assert.Equal(22f, r.RocketsReadyAt);
        Assert.Equal(FrameRejection.Cooling, FrameRules.Rockets(r, 7, 21.99f));
        Assert.Equal(FrameRejection.None, FrameRules.Rockets(r, 7, 22f));

        // Without a Rockets part, even the right pilot of a piloted suit gets NoSpecial.
        var bare = Record(p => p.Remove("Rockets"));
        (bare.Pilot, bare.State) = (7, FrameState.Piloted);
        Assert.Equal(FrameRejection.NoSpecial, FrameRules.Rockets(bare, 7, 10f));

        // Radius 4 and spread 2.5: no blast reaches the shooter from 6.5 m on.
        Assert.True(FrameRules.RocketsClear(r.Spec.Rockets, 6.5f));
        Assert.False(FrameRules.RocketsClear(r.Spec.Rockets, 6.49f));
    }

    [Fact]
    public void TheBarrierTakesHitsRestsThenRegeneratesAndIsUpAgainOnlyWhenFull()
    {
        var r = Record();
        (r.Pilot, r.State) = (7, FrameState.Piloted);
        // Zero and NaN hits return false. ShieldHit returns true only when a hit breaks the
        // barrier. 100 at time 10 leaves 50 and rests the shield until 13. 80 at 11 breaks it to
        // 0, drops ShieldUp and moves the rest to 14. A hit on a broken barrier reports nothing.
        Assert.False(FrameRules.ShieldHit(r, 0f, 10f) || FrameRules.ShieldHit(r, float.NaN, 10f));
        Assert.False(FrameRules.ShieldHit(r, 100f, 10f));
        Assert.Equal((50f, 13f), (r.Shield, r.ShieldRestsUntil));
        Assert.True(FrameRules.ShieldHit(r, 80f, 11f));
        Assert.Equal((0f, false, 14f), (r.Shield, r.ShieldUp, r.ShieldRestsUntil));
        Assert.False(FrameRules.ShieldHit(r, 10f, 11f));
        Assert.False(FrameRules.BarrierUp(r));

        // Regeneration waits out the rest, so nothing happens at 13.99. At 14, a 2 s step adds 50,
        // which is 25 per second. At 16, a 5 s step would add 125 but stops at the 150 cap.
        // ShieldUp comes back only when the shield is full, and a full shield reports no change.
        Assert.False(FrameRules.RegenShield(r, 13.99f, 1f));
        Assert.True(FrameRules.RegenShield(r, 14f, 2f));
        Assert.Equal((50f, false), (r.Shield, r.ShieldUp));
        Assert.True(FrameRules.RegenShield(r, 16f, 5f));
        Assert.Equal((150f, true), (r.Shield, r.ShieldUp));
        Assert.False(FrameRules.RegenShield(r, 17f, 1f));

        // Without a Shield part, every barrier rule returns false.
        var bare = Record(p => p.Remove("Shield"));
        Assert.False(FrameRules.ShieldHit(bare, 10f, 10f) || FrameRules.RegenShield(bare, 10f, 1f) || FrameRules.BarrierUp(bare));
    }

    [Fact]
    public void TheDomeRepelsAndSheltersOnlyWhileUpAroundItsLiftedCentre()
    {
        // With the suit at (10, 0, 10), Repels is false until the suit is piloted. The cases fit a
        // radius of 4 around a centre 1.2 above the suit. The point (10, 1.2, 14) is exactly 4
        // away and inside. At 14.01 it is outside. The point (10, -2.81, 10) is 4.01 below the
        // centre and outside.
        var r = Record();
        (r.X, r.Y, r.Z) = (10f, 0f, 10f);
        Assert.False(FrameRules.Repels(r, 10f, 1.2f, 11f));
        (r.Pilot, r.State) = (7, FrameState.Piloted);
        Assert.True(FrameRules.Repels(r, 10f, 1.2f, 14f));
        Assert.False(FrameRules.Repels(r, 10f, 1.2f, 14.01f));
        Assert.False(FrameRules.Repels(r, 10f, -2.81f, 10f));

        // Shelters returns false when its inputs include NaN, and, like Repels, when ShieldUp is
        // off.
        Assert.True(FrameRules.Shelters(r, 0f, 0f, 0f, 1f, 0f, 1f, 0f, 0f, 9f));
        Assert.False(FrameRules.Shelters(r, 0f, 0f, 0f, 1f, 0f, 1f, 0f, 1f, 2f));
        Assert.False(FrameRules.Shelters(r, 0f, 0f, 0f, 0f, 0f, 5f, 0f, 0f, 9f));
        Assert.False(FrameRules.Shelters(r, 0f, 0f, 0f, 1f, 0f, 1f, float.NaN, 0f, float.NaN));
        r.ShieldUp = false;
        Assert.False(FrameRules.Repels(r, 10f, 1.2f, 11f) || FrameRules.Shelters(r, 0f, 0f, 0f, 1f, 0f, 1f, 0f, 0f, 9f));
    }

    [Fact]
    public void ArmorDamageWrecksAtZeroThrowingThePilotOutAndTheWreckIsRemovedAfterItsTime()
    {
        var r = Record();
        (r.Pilot, r.State, r.Sieged) = (7, FrameState.Piloted, true);
        // Negative and NaN damage change nothing. 150 leaves 250 of the 400. 300 more wrecks the
        // suit at 0, clearing the pilot, the siege, the shield and ShieldUp; only that change
        // returns true. Damage to a wreck is ignored.
        Assert.False(FrameRules.Damage(r, -5f, 10f) || FrameRules.Damage(r, float.NaN, 10f));
        Assert.False(FrameRules.Damage(r, 150f, 10f));
        Assert.Equal((250f, FrameState.Piloted), (r.Armor, r.State));
        Assert.True(FrameRules.Damage(r, 300f, 10f));
        Assert.Equal((0f, FrameState.Destroyed, false, false, 0f, false), (r.Armor, r.State, r.HasPilot, r.Sieged, r.Shield, r.ShieldUp));
        Assert.False(FrameRules.Damage(r, 10f, 11f));
        // Tick reports the wreck due for removal exactly WreckSeconds after the wreck, not 0.01 s
        // earlier.
        FrameRules.Tick(r, 10f + FrameRules.WreckSeconds - 0.01f, out var early);
        FrameRules.Tick(r, 10f + FrameRules.WreckSeconds, out var due);
        Assert.Equal((false, true), (early, due));
    }

    [Fact]
    public void OneSeedGivesEveryPeerTheSameSalvoSpreadEvenlyOverTheDisc()
    {
        // RocketShot is deterministic per seed: the same seed gives the same landing offset and
        // another seed a different one. The start delay is the index times RocketGap.
        FrameRules.RocketShot(4242, 3, 2.5f, out var x, out var z, out var start);
        FrameRules.RocketShot(4242, 3, 2.5f, out var x2, out var z2, out _);
        FrameRules.RocketShot(4243, 3, 2.5f, out var x3, out var z3, out _);
        Assert.Equal((x, z, 3 * FrameRules.RocketGap), (x2, z2, start));
        Assert.NotEqual((x, z), (x3, z3));

        // Over many seeds the landings fill the disc: none outside it, every quadrant used, and the
        // mean squared reach is half the radius squared, as for an even spread over its area.
        var (area, quadrants) = (0.0, new int[4]);
        const int shots = 4000;
        // 1000 seeds times 4 indices with radius 2. Each landing must lie within radius 2, with a
        // small float tolerance on the squared radius of 4.
        for (var seed = 0u; seed < shots / 4; seed++)
            for (var i = 0; i < 4; i++)
            {
                FrameRules.RocketShot(seed, i, 2f, out var dx, out var dz, out _);
                Assert.True(dx * dx + dz * dz <= 4.0001f);
                area += (dx * dx + dz * dz) / 4.0;
                // The quadrant index adds 1 for negative x and 2 for negative z. Each quadrant
                // must get 1000 ± 150 of the 4000 shots.
                quadrants[(dx >= 0 ? 0 : 1) + (dz >= 0 ? 0 : 2)]++;
            }
        Assert.InRange(area / shots, 0.47, 0.53);
        Assert.All(quadrants, n => Assert.InRange(n, shots / 4 - 150, shots / 4 + 150));
    }

    [Fact]
    public void TheRackReloadsSpentTubesInTurnAndTheFlightTableDropsWhatItCannotHold()
    {
        // Tube wraps the shot count over the tubes: with 4 tubes, shots 4 and 5 use tubes 0 and 1,
        // and shot 3 uses tube 3.
        Assert.Equal((0, 1, 3), (FrameRocketRack.Tube(4, 4), FrameRocketRack.Tube(5, 4), FrameRocketRack.Tube(3, 4)));
        // A salvo of 4 from 4 tubes at t = 10, cooldown 12: tube i is back at 10 + 3 (i + 1).
        Assert.False(FrameRocketRack.Loaded(0, 4, 4, 12f, 10f, 12.99f));
        Assert.True(FrameRocketRack.Loaded(0, 4, 4, 12f, 10f, 13f));
        Assert.False(FrameRocketRack.Loaded(3, 4, 4, 12f, 10f, 21.99f));
        Assert.True(FrameRocketRack.Loaded(3, 4, 4, 12f, 10f, 22f));
        // A salvo of 2 leaves tubes 2 and 3 loaded; one of 8 empties all 4.
        Assert.True(FrameRocketRack.Loaded(2, 4, 2, 12f, 10f, 10f));
        // Tube 1, fired in the salvo of 2, is still empty just before 22.
        Assert.False(FrameRocketRack.Loaded(1, 4, 2, 12f, 10f, 21.99f));
        Assert.False(FrameRocketRack.Loaded(3, 4, 8, 12f, 10f, 21.99f));

        // The table holds Capacity flights, so the extra add is not kept and slot 5 still holds
        // the sixth value, 105.
        var flights = new FrameRocketFlights<int>();
        for (var i = 0; i < flights.Capacity + 1; i++) flights.Add(100 + i);
        Assert.Equal(flights.Capacity, flights.Count);
        // Settling slot 5 returns true once and marks it not live. Its value stays until the next
        // Add reuses that slot. Settling with false reports nothing.
        Assert.True(flights.Settle(5, true));
        Assert.False(flights.Settle(5, true));
        Assert.Equal((105, false), (flights.At(5), flights.IsLive(5)));
        flights.Add(7);
        Assert.Equal((7, true, flights.Capacity), (flights.At(5), flights.IsLive(5), flights.Count));
        Assert.False(flights.Settle(6, false));
    }
}
