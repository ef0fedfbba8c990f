// Stands in for ForgeVisual's effects: a mod's effect slots loaded from its effect bundle, one-shot
// and held effects, tracers and rented ribbon trails. Nothing is drawn; each effect started is
// printed once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ForgeVisual;

public sealed partial class FxHandle
{
    internal FxHandle(string name) => Name = name;

    internal string Name { get; }
}

public sealed partial class FxSlots
{
    private static readonly Dictionary<string, FxSlots> Loaded = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FxHandle> _slots;

    private FxSlots(IEnumerable<string> names)
        => _slots = names.Distinct().ToDictionary(n => n, n => new FxHandle(n), StringComparer.Ordinal);

    public static FxSlots Empty { get; } = new(Array.Empty<string>());

    // The bundle must be there; the slots file names the effects it holds, one a line.
    public static FxSlots Load(string modId, string library, string bundleFile, string slotsFile)
    {
        var bundle = Stubs.ModFiles.Path(bundleFile);
        if (!File.Exists(bundle)) throw new FileNotFoundException($"{modId}: effect bundle {bundleFile} is missing", bundle);
        var names = File.ReadAllLines(Stubs.ModFiles.Path(slotsFile)).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'));
        var slots = Loaded[library] = new FxSlots(names);
        Stubs.Screen.Say($"effect slots {library}: {slots._slots.Count}");
        return slots;
    }

    public FxHandle Find(string name) => _slots.GetValueOrDefault(name);

    internal static FxHandle Find(string library, string name)
        => Loaded.TryGetValue(library, out var slots) ? slots.Find(name) : null;
}

public static partial class Fx
{
    private static readonly Dictionary<int, FxHandle> Held = new();
    private static readonly Dictionary<string, FxHandle> GameEffects = new(StringComparer.Ordinal);
    private static int _keys;

    public static void Play(FxHandle fx, Vector3 position, Vector3 direction, float diameter = 0f, Color glow = default)
        => Stubs.Screen.Say($"fx {fx.Name} at {Stubs.Screen.At(position)}{(diameter > 0f ? $" size {diameter:0.0}" : "")}{(glow != default ? " glow " + Line.C(glow) : "")}");

    // An effect kept going under a key: printed when the key starts it or changes it.
    public static void Hold(FxHandle fx, int key, Vector3 position, Vector3 direction, float diameter = 0f, Color glow = default)
    {
        if (Held.TryGetValue(key, out var held) && held == fx) return;
        Held[key] = fx;
        Stubs.Screen.Say($"fx {fx.Name} held at {Stubs.Screen.At(position)}");
    }

    public static void Tracer(Vector3 from, Vector3 to) => Stubs.Screen.Say($"tracer {Stubs.Screen.At(from)} -> {Stubs.Screen.At(to)}");

    // "Library:slot" of a loaded library, or "Game:name", the game's own effects (the stand-in
    // game has every effect it is asked for).
    public static FxHandle Find(string name)
    {
        var colon = name.IndexOf(':');
        if (colon <= 0) return null;
        var (library, item) = (name[..colon], name[(colon + 1)..]);
        if (library != "Game") return FxSlots.Find(library, item);
        if (!GameEffects.TryGetValue(item, out var fx)) GameEffects[item] = fx = new FxHandle(item);
        return fx;
    }

    public static int NewKey() => ++_keys;
}

public enum FxBlend { Alpha, Additive }

public sealed partial class TrailStyle
{
    public int RibbonPoints { get; init; }
    public float RibbonStep { get; init; }
    public float RibbonWidth { get; init; }
    public float RibbonTaper { get; init; }
    public Color RibbonHead { get; init; }
    public Color RibbonTail { get; init; }
    public FxBlend RibbonBlend { get; init; }
}

public static partial class Trails
{
    public static Trail Rent(Vector3 at, TrailStyle style)
    {
        Stubs.Screen.Say($"trail at {Stubs.Screen.At(at)}");
        return new Trail(at, style);
    }
}

// A ribbon behind a moving point: the last RibbonPoints places, one each RibbonStep seconds.
public sealed partial class Trail
{
    private readonly TrailStyle _style;
    private readonly Queue<Vector3> _points = new();
    private float _lastPoint = float.NegativeInfinity;
    private bool _ended;

    internal Trail(Vector3 at, TrailStyle style)
    {
        _style = style;
        Move(at, 0f);
    }

    private Vector3 Head { get; set; }

    // A width of 0 keeps the style's.
    public void Move(Vector3 at, float width)
    {
        if (_ended) return;
        Head = at;
        if (Time.time - _lastPoint < _style.RibbonStep) return;
        _lastPoint = Time.time;
        _points.Enqueue(at);
        while (_points.Count > Math.Max(1, _style.RibbonPoints)) _points.Dequeue();
    }

    public void End()
    {
        if (_ended) return;
        _ended = true;
        Stubs.Screen.Say($"trail ended at {Stubs.Screen.At(Head)} (tail {Stubs.Screen.At(_points.Peek())})");
    }
}
