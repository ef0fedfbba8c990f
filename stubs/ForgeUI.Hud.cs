// Stands in for ForgeUI's HUD drawing: a canvas of named lines, gauge geometry, colours, and the
// power-on timing and boot-message styles that mods hand to its drawing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeUI;

// A HUD canvas: each named slot holds one line, printed when it is shown, changed or hidden.
public sealed partial class HudCanvas
{
    private readonly Dictionary<string, string> _slots = new();
    private readonly Dictionary<string, HudLayer> _layers = new();
    private readonly HashSet<string> _screens = new();

    // Null hides the slot.
    public void Set(string slot, string text)
    {
        if (text == null)
        {
            if (_slots.Remove(slot)) Stubs.Screen.Say($"hud {slot} off");
            return;
        }
        if (_slots.TryGetValue(slot, out var shown) && shown == text) return;
        _slots[slot] = text;
        Stubs.Screen.Say($"hud {slot} {text}");
    }

    // A one-shot: a banner, a notice, a hit.
    public void Flash(string text) => Stubs.Screen.Say("hud " + text);

    // Hides a group of slots at once, printed as one line.
    public void Hide(string group, string[] slots)
    {
        int shown = 0;
        foreach (var slot in slots) if (_slots.Remove(slot)) shown++;
        if (shown > 0) Stubs.Screen.Say($"hud {group} off");
    }

    public void Screen(string name)
    {
        if (_screens.Add(name)) Stubs.Screen.Say($"hud screen {name}");
    }

    public bool HasScreen(string name) => _screens.Contains(name);

    public HudLayer Layer(string name)
    {
        if (_layers.TryGetValue(name, out var layer)) return layer;
        Stubs.Screen.Say($"hud layer {name} built");
        return _layers[name] = new HudLayer(name);
    }
}

public sealed partial class HudLayer
{
    internal HudLayer(string name) => Name = name;
    public string Name { get; }
}

public readonly record struct HudBox(float Left, float Bottom, float Right, float Top);

public readonly record struct HudColour(float R, float G, float B, float A);

public enum ArcSide { Left, Right }

public static partial class GaugeMath
{
    // The box around an arc of radius about (x0, y0), sweeping `sweep` radians from `startDegrees`
    // (0 is straight up), turning outward to its side.
    public static HudBox ArcExtent(ArcSide side, float x0, float y0, float sweep, float radius, float startDegrees)
    {
        float s = side == ArcSide.Left ? -1f : 1f, start = startDegrees * MathF.PI / 180f;
        float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
        for (int i = 0; i <= 64; i++)
        {
            float a = start + sweep * i / 64f, x = x0 + s * radius * MathF.Sin(a), y = y0 + radius * MathF.Cos(a);
            (left, bottom, right, top) = (MathF.Min(left, x), MathF.Min(bottom, y), MathF.Max(right, x), MathF.Max(top, y));
        }
        return new HudBox(left, bottom, right, top);
    }
}

public sealed partial class PowerOnRhythm
{
    public float[] Starts { get; init; } = [];
    public float ShiftSeconds { get; init; }
    public float SeamHold { get; init; }
    public float SeamFade { get; init; }
    public float DownStep { get; init; }
    public float DownShiftSeconds { get; init; }
    public float DownClearStart { get; init; }
    public float DownClear { get; init; }
}

// Panels lock in by group: group g starts at Starts[g] and slides for ShiftSeconds. Powering down
// runs the groups in the same order, DownStep apart.
public sealed partial class PowerOnTimeline
{
    private readonly PowerOnRhythm _rhythm;

    public PowerOnTimeline(int[] groups, PowerOnRhythm rhythm)
    {
        _rhythm = rhythm;
        Assembled = groups.Distinct().Select(g => rhythm.Starts[g] + rhythm.ShiftSeconds).DefaultIfEmpty(0f).Max();
    }

    // The last panel has landed.
    public float Assembled { get; }

    public float GroupStart(int group) => _rhythm.Starts[group];

    // Seconds into group's own power-down, `down` seconds after it began (negative before).
    public float DownGroup(int group, float down) => down - group * _rhythm.DownStep;
}

public sealed partial class BootMessageWords
{
    public string Header { get; init; }
    public string Stall { get; init; }
    public string Ok { get; init; }
    public string Message { get; init; }
    public string Down { get; init; }
    public string[] Checks { get; init; } = [];
}

// Seconds on the message's own clock.
public sealed partial class BootMessageBeats
{
    public float IgniteEnd { get; init; }
    public float BracketsStart { get; init; }
    public float BracketsEnd { get; init; }
    public float HeaderStart { get; init; }
    public float HeaderEnd { get; init; }
    public float[] FillTimes { get; init; } = [];
    public float[] FillValues { get; init; } = [];
    public float StallStart { get; init; }
    public float StallEnd { get; init; }
    public float BarFlash { get; init; }
    public float[] CheckStarts { get; init; } = [];
    public float CheckType { get; init; }
    public float CheckOk { get; init; }
    public float CheckStamp { get; init; }
    public float ChecksFade { get; init; }
    public float ChecksGone { get; init; }
    public float MessageStart { get; init; }
    public float MessageLock { get; init; }
    public float LockFlash { get; init; }
    public float LockBurst { get; init; }
    public float LockShake { get; init; }
    public float FoldStart { get; init; }
    public float Duration { get; init; }
    public float DownStart { get; init; }
    public float DownDecoded { get; init; }
    public float DownEnd { get; init; }
}

public sealed partial class BootMessageLook
{
    public HudColour Accent { get; init; }
    public HudColour Bright { get; init; }
    public HudColour White { get; init; }
    public HudColour SplitLeft { get; init; }
    public HudColour SplitRight { get; init; }
    public HudColour Stall { get; init; }
    public HudColour Backing { get; init; }
    public HudColour Down { get; init; }
    public HudColour Status { get; init; }
    public float MessagePx { get; init; }
    public float HeaderPx { get; init; }
    public float CheckPx { get; init; }
    public float CheckRow { get; init; }
    public float BarWidth { get; init; }
    public int Cells { get; init; }
    public float CellHeight { get; init; }
    public float CellGap { get; init; }
    public float HeaderY { get; init; }
    public float CheckBase { get; init; }
    public float LineY { get; init; }
    public float MessageLift { get; init; }
    public HudBox Keepout { get; init; }
    public float DownPx { get; init; }
    public float Width { get; init; }
    public float Height { get; init; }
}
