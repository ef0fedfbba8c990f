// Stands in for what ForgeVisual's renderer would show: how its stand-ins print vectors and
// colours, and the lines that wait for the end of a frame (settled colours, shadow-only changes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ForgeVisual;

internal static class Line
{
    private static readonly List<Action> Late = new();
    private static readonly Dictionary<string, (int Count, string State)> Looks = new();
    private static bool _hooked;

    internal static string C(Color c) => string.Create(CultureInfo.InvariantCulture, $"{c.r:0.0},{c.g:0.0},{c.b:0.0}");

    // The model a part belongs to: its topmost node.
    internal static string Top(Transform t)
    {
        while (t.parent != null) t = t.parent;
        return t.name;
    }

    // Renderers switched in one frame print as one line per model and state.
    internal static void Look(string model, string state)
    {
        Looks[model + "|" + state] = (Looks.GetValueOrDefault(model + "|" + state).Count + 1, state);
        Hook();
    }

    internal static void Watch(Action check)
    {
        if (!Late.Contains(check)) Late.Add(check);
        Hook();
    }

    internal static void Unwatch(Action check) => Late.Remove(check);

    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        ForgeCore.Frame.OnLateUpdate("ForgeVisual", Flush);
    }

    private static void Flush()
    {
        foreach (var (key, (count, state)) in Looks)
            Stubs.Screen.Say($"{key[..key.LastIndexOf('|')]}: {count} renderer{(count == 1 ? "" : "s")} {state}");
        Looks.Clear();
        foreach (var check in Late.ToArray()) check();
    }
}

// A colour printed once it has held for a quarter second, so that blends and pulses print where
// they settle rather than every frame; one still moving after a second prints once as changing.
internal sealed class ColourLine
{
    private readonly Action<string> _say;
    private string _last, _printed;
    private float _changedAt, _runStart;
    private bool _saidMoving;

    internal ColourLine(Action<string> say) => _say = say;

    internal void Set(Color colour)
    {
        var text = Line.C(colour);
        if (text == _last) return;
        if (text == _printed && _last == null) return;
        if (_last == null) (_runStart, _saidMoving) = (Time.time, false);
        _last = text;
        _changedAt = Time.time;
        Line.Watch(Check);
    }

    private void Check()
    {
        if (Time.time - _changedAt >= .25f)
        {
            if (_last != _printed) _say(_last);
            _printed = _last;
            _last = null;
            Line.Unwatch(Check);
        }
        else if (!_saidMoving && Time.time - _runStart >= 1f)
        {
            _saidMoving = true;
            _say("changing");
        }
    }
}
