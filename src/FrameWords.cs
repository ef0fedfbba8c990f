/*
 * Reads every display string once, by key, from the UI kit when constructed, and keeps each as a
 * read-only property. Callers then reuse the same text for the board, refusal messages, banners,
 * the failing alert and boot lines, passing templates through Format to fill in a value.
 */
using System.Globalization;
using ForgeUI;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The words the suit shows, read once through ForgeUI from the plug-in's strings; templates hold
/// {0} for the value that Format puts in.
/// </summary>
internal sealed class FrameWords
{
    /// <summary>
    /// Each property is set only here, so a change made later to a key's text does not reach an
    /// instance that already exists.
    /// </summary>
    internal FrameWords(UIKitMod ui)
    {
        BoardHeader = ui.Text("board.header");
        BoardBehind = ui.Text("board.behind");
        BoardHold = ui.Text("board.hold");
        BoardArmor = ui.Text("board.armor");
        BoardAmmo = ui.Text("board.ammo");
        // The refused.* keys give the reasons shown when a request is turned down.
        TooFar = ui.Text("refused.tooFar");
        NotFree = ui.Text("refused.notFree");
        AlreadyIn = ui.Text("refused.alreadyIn");
        NotReady = ui.Text("refused.notReady");
        Planted = ui.Text("refused.planted");
        Charging = ui.Text("refused.charging");
        PilotDown = ui.Text("refused.pilotDown");
        NotNow = ui.Text("refused.notNow");
        RocketRange = ui.Text("refused.rocketRange");
        TooClose = ui.Text("refused.tooClose");
        Destroyed = ui.Text("banner.destroyed");
        ForcedOut = ui.Text("banner.forcedOut");
        Failing = ui.Text("alert.failing");
        // LinkHeader reads boot.header, and Link reads boot.link; the property names do not always
        // match their keys.
        LinkHeader = ui.Text("boot.header");
        BootSync = ui.Text("boot.sync");
        BootOk = ui.Text("boot.ok");
        Link = ui.Text("boot.link");
        Shutdown = ui.Text("boot.shutdown");
        BootSeal = ui.Text("boot.seal");
        BootArmor = ui.Text("boot.armor");
        BootServos = ui.Text("boot.servos");
        BootWeapon = ui.Text("boot.weapon");
        BootSensors = ui.Text("boot.sensors");
    }

    internal string BoardHeader { get; }
    internal string BoardBehind { get; }
    internal string BoardHold { get; }
    internal string BoardArmor { get; }
    internal string BoardAmmo { get; }
    internal string TooFar { get; }
    internal string NotFree { get; }
    internal string AlreadyIn { get; }
    internal string NotReady { get; }
    internal string Planted { get; }
    internal string Charging { get; }
    internal string PilotDown { get; }
    internal string NotNow { get; }
    internal string RocketRange { get; }
    internal string TooClose { get; }
    internal string Destroyed { get; }
    internal string ForcedOut { get; }
    internal string Failing { get; }
    internal string LinkHeader { get; }
    internal string BootSync { get; }
    internal string BootOk { get; }
    internal string Link { get; }
    internal string Shutdown { get; }
    internal string BootSeal { get; }
    internal string BootArmor { get; }
    internal string BootServos { get; }
    internal string BootWeapon { get; }
    internal string BootSensors { get; }

    /// <summary>
    /// Uses the invariant culture, so a number put in {0} reads the same on every machine: 1.5
    /// stays "1.5", not "1,5". Only one value is passed, so a template that names {1} or higher
    /// makes string.Format throw a FormatException.
    /// </summary>
    internal static string Format(string template, object value)
        => string.Format(CultureInfo.InvariantCulture, template, value);
}
