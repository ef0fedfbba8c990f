// Stands in for the game's global state and input: focus, game state, the elevator ride and the
// input mapper with the game's default key bindings.
using System;
using System.Collections.Generic;

public enum eFocusState { None, FPS }

public enum eGameStateName { Lobby, Generating, InLevel }

public enum InputAction { MoveHorizontal, MoveVertical, Use, Run, Jump, Fire, Reload, Flashlight }

public static partial class FocusStateManager
{
    public static eFocusState CurrentState { get; set; } = eFocusState.FPS;
}

public static partial class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; } = eGameStateName.Lobby;
}

public static partial class ElevatorRide
{
    public static bool ElevatorRideInProgress { get; set; }
}

public static partial class InputMapper
{
    private static readonly Dictionary<InputAction, string> Bindings = new()
    {
        [InputAction.Use] = "E", [InputAction.Run] = "Shift", [InputAction.Jump] = "Space",
        [InputAction.Fire] = "Mouse0", [InputAction.Reload] = "R", [InputAction.Flashlight] = "F",
    };

    // The key bound to an action, or null for the move axes.
    public static string BindingName(InputAction action) => Bindings.GetValueOrDefault(action);

    public static Func<InputAction, eFocusState, bool> GetButton = (action, focus) => Reads(action, focus, Stubs.Keys.Held);
    public static Func<InputAction, eFocusState, bool> GetButtonDown = (action, focus) => Reads(action, focus, Stubs.Keys.Down);

    private static bool Reads(InputAction action, eFocusState focus, Func<string, bool> key) =>
        focus == FocusStateManager.CurrentState && !Stubs.Keys.Blocked.Contains(action)
        && BindingName(action) is { } name && key(name);
}
