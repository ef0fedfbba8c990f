/*
 * Checks suit definitions and the call-in through the host's throw. Host.Throw returns null when a
 * suit is made and the refusal text otherwise, and FrameWorld.All is then read for the records.
 * The tests cover a dropped suit's arrival time, a planted suit's overrides, overrides above the
 * model's own values, each kind of definition fault named by its field path, and optional parts
 * with the FrameSpecKey they produce.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

namespace ForgeOrdnanceFrames.Tests;

// Job 2 (suit definitions) and job 3 (call-in), through Forge Ordnance's throw as the host makes it.
public class DefinitionTests
{
    /// <summary>
    /// The record of the suit at the given index in FrameWorld.All; the tests below read these in
    /// throw order.
    /// </summary>
    private static FrameRecord Suit(int index = 0) => FrameWorld.All[index].Record;

    [Fact]
    public void ADroppedSuitArrivesIdleAfterThreeAndAHalfSecondsWithTheDefinitionsValues()
    {
        Host.Fresh();
        // A throw without plant drops the suit. It is still Arriving at 3.4 s, after the landing
        // sound and fx, and Idle by 3.6 s.
        Assert.Null(Host.Throw(new Vector3(2f, 0f, 3f)));
        Assert.Equal(FrameState.Arriving, Suit().State);
        var landing = Host.Wait(3.4f);
        Assert.Contains("sound frames.landing at 2.0,0.0,3.0", landing);
        Assert.Contains("fx frame.landing", landing);
        Assert.Equal(FrameState.Arriving, Suit().State);
        Host.Wait(0.2f);
        Assert.Matches(@"^suit \d+ Idle armor=400 magazine=60 reserve=240 at 2.0,0.0,3.0 distance=", FramesControl.State());
    }

    [Fact]
    public void APlantedSuitIsIdleAtOnceWithItsOverrides()
    {
        Host.Fresh();
        // Overrides may lower values: armor becomes 100 and reserve 0, while the magazine keeps
        // the definition's 60.
        Assert.Null(Host.Throw(new Vector3(5f, 0f, 5f), plant: true, new() { ["Armor"] = 100, ["Reserve"] = 0 }));
        var r = Suit();
        Assert.Equal((FrameState.Idle, 100f, 60, 0), (r.State, r.Armor, r.Magazine, r.Reserve));
    }

    [Fact]
    public void OverridesAboveTheModelsOwnAreRefusedAndNoSuitAppears()
    {
        Host.Fresh();
        // Each override above the model's own value is refused, naming the field and the model's
        // limit. Neither refused throw leaves a suit. Overrides equal to the limits pass.
        Assert.Contains("Armor: at most the model's own Armor (400)", Host.Throw(Vector3.zero, true, new() { ["Armor"] = 999999 }));
        Assert.Contains("Magazine: at most the model's own Magazine (60)", Host.Throw(Vector3.zero, true, new() { ["Magazine"] = 61 }));
        Assert.Empty(FrameWorld.All);
        Assert.Null(Host.Throw(Vector3.zero, true, new() { ["Armor"] = 400, ["Magazine"] = 60 }));
    }

    /// <summary>
    /// Each case gives a label, an edit to the default definition and the field path the refusal
    /// must name. Nested fields are joined with dots and list items are indexed.
    /// </summary>
    public static IEnumerable<object[]> Faults() => new[]
    {
        new object[] { "unknown field", (System.Action<JsonObject>)(p => p["Weapon"]["Magnitude"] = 1), "Weapon.Magnitude" },
        new object[] { "missing field", (System.Action<JsonObject>)(p => p.Remove("Model")), "Model" },
        new object[] { "wrong type", (System.Action<JsonObject>)(p => p["Weapon"]["Magazine"] = "sixty"), "Weapon.Magazine" },
        new object[] { "missing part node", (System.Action<JsonObject>)(p => p["Opening"]["Parts"][1]["Node"] = "plate.nowhere"), "Opening.Parts[1].Node" },
        new object[] { "prop without a skinned renderer", (System.Action<JsonObject>)(p => p["Model"] = "Frames:Crate"), "Model" },
        new object[] { "pack not registered", (System.Action<JsonObject>)(p => p["Model"] = "Elsewhere:Exo"), "Model" },
        new object[] { "launcher without muzzles", (System.Action<JsonObject>)(p => p["Rockets"]["Launcher"]["Pod"] = "Frames:Round"), "Rockets.Launcher.Pod" },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void AFaultyDefinitionIsRefusedNamingItsField(string fault, System.Action<JsonObject> edit, string field)
    {
        Host.Fresh();
        var refusal = Host.Throw(Vector3.zero, file: Host.Definition(edit));
        // Matching ": field: " rather than the bare name keeps a short path such as Model from
        // matching inside other text.
        Assert.True(refusal != null && refusal.Contains(": " + field + ": "), fault + ": " + refusal);
        Assert.Empty(FrameWorld.All);
    }

    [Fact]
    public void OptionalPartsMayBeLeftOutAndTheKeyFollowsTheSpec()
    {
        Host.Fresh();
        // Removing Opening, Rockets, Boost and Scan still gives a valid definition. Its Rockets is
        // null and its key differs from the full definition's.
        var file = Host.Definition(p => { foreach (var part in new[] { "Opening", "Rockets", "Boost", "Scan" }) p.Remove(part); });
        Assert.Null(Host.Throw(Vector3.zero, plant: true, file: file));
        Assert.Null(Host.Throw(Vector3.one, plant: true));
        var (bare, full) = (Suit(0).Spec, Suit(1).Spec);
        Assert.Null(bare.Rockets);
        Assert.NotEqual(FrameSpecKey.Of(bare), FrameSpecKey.Of(full));
        // Parsing the default file's Parameters directly gives the same key as the thrown suit's
        // spec, so the throw adds nothing to the key.
        var again = FrameSpecParser.Parse(System.Text.Json.JsonDocument.Parse(
            JsonNode.Parse(System.IO.File.ReadAllText(Host.Definition()))["Parameters"].ToJsonString()).RootElement);
        Assert.Equal(FrameSpecKey.Of(full), FrameSpecKey.Of(again));
    }
}
