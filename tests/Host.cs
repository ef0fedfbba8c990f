using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ForgeCore;
using ForgeOrdnance;
using UnityEngine;
using Game = Stubs.Game;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeOrdnanceFrames.Tests;

// The host's part for the tests, as the example plays it: the plug-in is loaded once per run (first with
// the Exosuit category refused, then for real), and each test starts in a fresh level.
internal static class Host
{
    internal static string RefusedLoad = "";
    internal static string Load = "";
    internal static int RefusedPatches = -1;
    private static bool _loaded;
    private static int _files;

    internal static void Fresh()
    {
        if (!_loaded)
        {
            _loaded = true;
            Game.Join(1, "Host", local: true, master: true);
            OrdnanceApi.Refuse("Exosuit");
            RefusedLoad = Capture(() => { new Plugin().Load(); Game.Build(); Frame.Step(0.1f); });
            RefusedPatches = System.Linq.Enumerable.Count(HarmonyLib.Harmony.GetAllPatchedMethods());
            Load = Capture(() => new Plugin().Load());
            Game.SpawnPlayer(SNetwork.SNet.LocalPlayer, Vector3.zero, local: true);
        }
        Capture(() =>
        {
            GameEvents.RaiseLevelEnded();
            Game.Clear();
            Game.Build();
            Game.Enter();
            Game.Place(Vector3.zero, 0f);
            Game.Look(0f, 0f);
        });
    }

    // What the stand-ins print while the action runs.
    internal static string Capture(Action action)
    {
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); }
        finally { Console.SetOut(before); }
        return text.ToString();
    }

    internal static string Wait(float seconds) => Capture(() =>
    {
        for (var i = 0; i < (int)MathF.Round(seconds * 60f); i++) Frame.Step(1f / 60f);
    });

    // The sample definition, changed by the edit, written under a new key; null for the sample itself.
    internal static string Definition(Action<JsonObject> edit = null)
    {
        var sample = Path.Combine(AppContext.BaseDirectory, "exosuit.json");
        if (edit == null) return sample;
        var root = JsonNode.Parse(File.ReadAllText(sample)).AsObject();
        root["Key"] = 9000 + ++_files;
        edit(root["Parameters"].AsObject());
        var file = Path.Combine(Path.GetTempPath(), $"frames-test-{Environment.ProcessId}-{_files}.json");
        File.WriteAllText(file, root.ToJsonString());
        return file;
    }

    // The sample definition's suit, changed by the edit.
    internal static FrameSpec Spec(Action<JsonObject> edit = null) => FrameSpecParser.Parse(JsonDocument.Parse(
        JsonNode.Parse(File.ReadAllText(Definition(edit)))["Parameters"].ToJsonString()).RootElement);

    // A key held for its seconds, then the wait after; what printed meanwhile.
    internal static string Hold(string key, float seconds, float after = 0f)
    {
        Stubs.Keys.Hold(key, seconds);
        return Wait(seconds) + Wait(after);
    }

    // The first suit, planted at 2,0,3, boarded from behind and booted.
    internal static FrameRecord Board()
    {
        Game.Place(new Vector3(2f, 0f, 2.15f), 0f);
        Hold("E", 1.2f, 4.2f);
        var r = FrameWorld.All[0].Record;
        Xunit.Assert.Equal(FrameState.Piloted, r.State);
        return r;
    }

    // A packet on the channel as a peer would send it.
    internal static void Receive(ulong from, string channel, string name, Action<BinaryWriter> body)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(channel);
        writer.Write(name);
        body(writer);
        Net.Receive(from, stream.ToArray());
    }

    internal static string Throw(Vector3 at, bool plant = false, Dictionary<string, double> overrides = null, string file = null)
    {
        string refusal = null;
        Capture(() => refusal = OrdnanceApi.Throw(file ?? Definition(), at, 0f, plant, overrides));
        return refusal;
    }
}
