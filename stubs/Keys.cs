// Stands in for the keyboard and mouse: the host holds or presses keys and move axes for a while,
// and the game reads them frame by frame.
using System;
using System.Collections.Generic;

namespace Stubs;

public static class Keys
{
    // Seconds each held key stays down; a pressed key stays down for the next frame only.
    private static readonly Dictionary<string, float> HeldFor = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> WentDown = new(StringComparer.OrdinalIgnoreCase);
    private static float _walkX, _walkZ, _walkFor;

    // Move actions that input leases keep from the game, and a steer that replaces the move axes.
    public static readonly HashSet<InputAction> Blocked = new();
    public static (float X, float Z)? Steer;

    public static void Hold(string key, float seconds)
    {
        if (!HeldFor.TryGetValue(key, out float left)) WentDown.Add(key);
        HeldFor[key] = Math.Max(left, seconds);
    }

    public static void Press(string key) => Hold(key, 0f);
    public static bool Held(string key) => HeldFor.ContainsKey(key);
    public static bool Down(string key) => WentDown.Contains(key);

    public static void Walk(float x, float z, float seconds) => (_walkX, _walkZ, _walkFor) = (x, z, seconds);

    // The move axis as held on the keyboard.
    public static float Axis(InputAction action) => _walkFor <= 0f ? 0f
        : action == InputAction.MoveHorizontal ? _walkX : action == InputAction.MoveVertical ? _walkZ : 0f;

    // The move axis the game acts on: the steer while one is set, nothing while blocked.
    public static float Move(InputAction action) => Steer is { } s
        ? action == InputAction.MoveHorizontal ? s.X : action == InputAction.MoveVertical ? s.Z : 0f
        : Blocked.Contains(action) ? 0f : Axis(action);

    public static void EndFrame(float dt)
    {
        WentDown.Clear();
        foreach (string key in new List<string>(HeldFor.Keys))
            if ((HeldFor[key] -= dt) <= 1e-4f) HeldFor.Remove(key);
        if ((_walkFor -= dt) <= 1e-4f) _walkFor = 0f;
    }
}
