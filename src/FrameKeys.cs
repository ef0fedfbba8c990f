using System;
using ForgeUI;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The remappable exosuit controls, registered with ForgeUI under the exosuit
/// key profile. Exit is allowed only in some movement modes, the others in all.
/// </summary>
internal static class FrameKeys
{
    internal static KeyAction? Exit;
    internal static KeyAction? Special;
    internal static KeyAction? Rockets;

    private const string Piloting = "exosuit";

    internal static void Register()
    {
        UIKitMod ui = UIKit.Mod(Plugin.Id);
        // Exit is restricted to the Ground and Walk movement modes. The other two take the All
        // default.
        Exit = Add(ui, "Exit", "keys.exit", "G", KeyMode.Hold,
            KeyModes.Ground | KeyModes.Walk);
        Special = Add(ui, "Special", "keys.special", "V", KeyMode.Hold);
        Rockets = Add(ui, "Rockets", "keys.rockets", "B", KeyMode.Hold);
    }

    /// <summary>
    /// A refused action throws, so Register stops there and any later key stays null.
    /// </summary>
    private static KeyAction Add(UIKitMod ui, string name, string nameKey, string key,
        KeyMode mode, KeyModes allowed = KeyModes.All) =>
        ui.AddKeyAction(name, nameKey, "keys.group", key, mode, Piloting, allowed)
        ?? throw new InvalidOperationException($"ForgeUI refused the key action {name}; see its error.");
}
