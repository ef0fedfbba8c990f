// The host's part for the plug-in: loads it the way the mod loader does, builds and enters a level with
// the local player, then reads commands, one a line, from standard input and prints what comes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using ForgeOrdnance;
using ForgeOrdnanceFrames;
using UnityEngine;
using Game = Stubs.Game;
using Keys = Stubs.Keys;

internal static class Program
{
    /// <summary>
    /// One simulated step; Wait turns seconds into whole steps of this length, and press steps
    /// exactly one after the key goes down.
    /// </summary>
    private const float FrameSeconds = 1f / 60f;

    // The example's key names and the keyboard keys they stand for.
    private static readonly Dictionary<string, string> KeyNames = new()
    {
        ["use"] = "E", ["special"] = "V", ["rockets"] = "B", ["exit"] = "G", ["sprint"] = "Shift",
        ["fire"] = "Mouse0", ["reload"] = "R", ["jump"] = "Space", ["flashlight"] = "F",
    };

    /// <summary>
    /// Returns 1 on bad arguments, on a SocketException while starting the session, or when no
    /// plug-in loads; 0 once input ends.
    /// </summary>
    private static int Main(string[] args)
    {
        // --host PORT opens the session to a second process; --join PORT joins it as the client.
        var (host, join) = (args.Length == 2 && args[0] == "--host", args.Length == 2 && args[0] == "--join");
        // A lone flag, an unknown flag or a third word gives neither mode, so the usage line is
        // printed.
        if (args.Length != 0 && !host && !join)
        {
            Console.WriteLine("usage: example [--host PORT | --join PORT]");
            return 1;
        }
        // Only the session start is guarded here, and only a SocketException from it is caught.
        try
        {
            // Without --join this process is player 1, local and master; with --host it opens its
            // port only after the level is entered.
            if (join) Game.Connect(int.Parse(args[1], CultureInfo.InvariantCulture), "Client");
            else Game.Join(1, "Host", local: true, master: true);
        }
        catch (System.Net.Sockets.SocketException error)
        {
            Console.WriteLine($"error: no host on port {args[1]}: {error.Message}");
            return 1;
        }
        // With no plug-in found the run stops before any player or level exists.
        if (LoadPlugins() == 0) return 1;
        // The player is spawned once at the origin; the enter command later builds and enters
        // again without spawning.
        Game.SpawnPlayer(SNetwork.SNet.LocalPlayer, Vector3.zero, local: true);
        Game.Build();
        Game.Enter();
        if (host) Game.Open(int.Parse(args[1], CultureInfo.InvariantCulture));
        // The client sends its hello only after its own level is built and entered.
        if (join) Game.Hello();
        // Reads until end of input, so a piped script runs to its end and the program quits.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped.
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            // Missing words, bad numbers, unknown commands or keys and IO errors are printed with
            // the line and the loop goes on; any other exception leaves Main.
            try
            {
                Run(words);
            }
            catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException or IOException)
            {
                Console.WriteLine($"error: {line}: {error.Message}");
            }
        }
        Frame.Quit();
        return 0;
    }

    // As the loader does: every BasePlugin with a BepInPlugin attribute in the plug-in's assembly is created and loaded.
    private static int LoadPlugins()
    {
        // Main treats a count of zero as failure.
        var loaded = 0;
        foreach (var type in typeof(FramesControl).Assembly.GetTypes())
        {
            var info = type.GetCustomAttribute<BepInPluginAttribute>();
            if (info == null || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
            // nonPublic lets a plug-in with a non-public parameterless constructor be created.
            var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true);
            Console.WriteLine($"loading {info.Name} {info.Version}");
            plugin.Load();
            loaded++;
        }
        return loaded;
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "state": Console.WriteLine(FramesControl.State()); break;
            case "board": Console.WriteLine(FramesControl.Board()); break;
            case "exit": Console.WriteLine(FramesControl.Exit()); break;
            case "wait": Wait(Number(w[1])); break;
            // A fifth word is passed as an extra number; without it null is passed.
            case "at": Game.Place(Point(w, 1), w.Length > 4 ? Number(w[4]) : null); break;
            case "look": Game.Look(Number(w[1]), Number(w[2])); break;
            case "walk": Keys.Walk(Number(w[1]), Number(w[2]), Number(w[3])); break;
            // The simulation is stepped for the same seconds the key is held, so the command
            // returns after the hold has run.
            case "hold":
                Keys.Hold(Key(w[1]), Number(w[2]));
                Wait(Number(w[2]));
                break;
            case "press":
                Keys.Press(Key(w[1]));
                Wait(FrameSeconds);
                break;
            case "throw": Throw(w); break;
            case "enemy": Game.SpawnEnemy(Point(w, 1)); break;
            case "door": Game.SpawnDoor(Point(w, 1)); break;
            // The point is read only when all three coordinates follow the amount: "hurt 10 1 2 3"
            // has five words and passes (1, 2, 3); "hurt 10" passes null.
            case "hurt": Game.Hurt(Number(w[1]), w.Length > 4 ? Point(w, 2) : null); break;
            case "spit": Game.Spit(Point(w, 1)); break;
            case "checkpoint": GameEvents.RaiseCheckpointReached(); break;
            case "reload": GameEvents.RaiseCheckpointReloaded(); break;
            case "end":
                GameEvents.RaiseLevelEnded();
                Game.Clear();
                break;
            case "enter":
                Game.Build();
                Game.Enter();
                break;
            default: throw new ArgumentException("unknown command");
        }
    }

    // throw FILE X Y Z [plant] [Name=value…]
    private static void Throw(string[] w)
    {
        // Words 1 to 4 are the file and the point, so options start at index 5.
        var plant = false;
        var overrides = new Dictionary<string, double>();
        for (var i = 5; i < w.Length; i++)
        {
            if (w[i] == "plant") { plant = true; continue; }
            // Split at the first '=' only; a repeated name keeps its last value, so "A=1 A=2"
            // gives A = 2.
            var pair = w[i].Split('=', 2);
            if (pair.Length != 2) throw new ArgumentException($"'{w[i]}' is not Name=value");
            overrides[pair[0]] = Number(pair[1]);
        }
        OrdnanceApi.Throw(w[1], Point(w, 2), 0f, plant, overrides);
    }

    // With a second process linked, frames are paced to the wall clock so that both peers' run together.
    private static void Wait(float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The step count is rounded: 0.5 s gives 30 steps, 0.005 s gives 0.
        for (var i = 0; i < (int)MathF.Round(seconds / FrameSeconds); i++)
        {
            Frame.Step(FrameSeconds);
            // How far frame i+1 is ahead of the wall clock; without a link frames run as fast as
            // they can.
            var ahead = (i + 1) * FrameSeconds - clock.Elapsed.TotalSeconds;
            if (Net.Link != null && ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }

    private static string Key(string name) =>
        KeyNames.TryGetValue(name, out var key) ? key : throw new ArgumentException($"no key '{name}'");

    private static Vector3 Point(string[] w, int at) => new(Number(w[at]), Number(w[at + 1]), Number(w[at + 2]));

    /// <summary>
    /// Invariant culture, so "1.5" parses the same under any locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
