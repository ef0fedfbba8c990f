// Stands in for ForgeCore's input and camera leases: an input lease keeps actions from the game or
// steers the move axes (through Stubs.Keys.Blocked / Steer, which the stand-in game reads); a camera
// lease moves the local FPS camera.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeCore;

public sealed partial class InputLease : IDisposable
{
    private static readonly List<InputLease> Held = new();
    private readonly HashSet<InputAction> _blocked = new();
    private (float X, float Z)? _steer;

    public bool IsHeld => Held.Contains(this);

    public static InputLease Take(string id)
    {
        var lease = new InputLease();
        Held.Add(lease);
        return lease;
    }

    // The player's own move input, whatever the leases do with it.
    public static float Axis(InputAction action) => Stubs.Keys.Axis(action);

    public void Block(params InputAction[] actions)
    {
        _blocked.Clear();
        _blocked.UnionWith(actions);
        Apply();
    }

    public void Steer(float x, float z)
    {
        _steer = (x, z);
        Apply();
    }

    public void Dispose()
    {
        if (Held.Remove(this)) Apply();
    }

    // Every held lease blocks; the latest lease that steers, steers.
    private static void Apply()
    {
        Stubs.Keys.Blocked.Clear();
        Stubs.Keys.Steer = null;
        foreach (var lease in Held)
        {
            Stubs.Keys.Blocked.UnionWith(lease._blocked);
            if (lease._steer != null) Stubs.Keys.Steer = lease._steer;
        }
    }
}

// While held, it moves the local FPS camera after the game
// has placed it for the frame (raised by a lift, or put at a pose), and sets its near clip.
public sealed partial class CameraLease : IDisposable
{
    private readonly string _id;
    private Vector3 _placed = new(float.NaN, 0f, 0f);
    private Vector3 _lifted;
    private float _shownLift;
    private float? _nearClip;
    private bool _held = true;

    private CameraLease(string id) => _id = id;

    public static CameraLease Take(string id) => new(id);

    private static Transform Camera => Players.Local?.FPSCamera is { } camera && !camera.WasCollected ? camera.transform : null;

    public void Lift(float height)
    {
        if (!_held || Camera is not { } view) return;
        // A second call in the same frame takes off the first lift before adding its own.
        var from = view.position == _placed ? view.position - _lifted : view.position;
        _lifted = Vector3.up * height;
        view.position = _placed = from + _lifted;
        if (Mathf.Abs(height - _shownLift) < 0.005f) return;
        _shownLift = height;
        Stubs.Screen.Say($"camera lifted {height:0.00} m ({_id})");
    }

    public void Look(Vector3 position, Quaternion rotation)
    {
        if (!_held || Camera is not { } view) return;
        view.SetPositionAndRotation(position, rotation);
        _placed = position;
        _lifted = Vector3.zero;
    }

    public void NearClip(float? distance)
    {
        if (!_held || distance == _nearClip) return;
        _nearClip = distance;
        Stubs.Screen.Say(distance is { } d ? $"camera near clip {d:0.00} m" : "camera near clip default");
    }

    public void Dispose()
    {
        if (!_held) return;
        NearClip(null);
        if (Camera is { } view && view.position == _placed) view.position -= _lifted;
        _held = false;
        Stubs.Screen.Say($"camera handed back ({_id})");
    }
}
