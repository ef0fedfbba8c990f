/*
 * Renders the suit HUD as named text slots on one canvas that is created on first use: each method
 * sets a slot to a line, clears it with null, or flashes a one-off line. Board stores the record,
 * boot plan and boot words that the cockpit update in the other half reads. Sync tracks the
 * cockpit phase and clears the cockpit slots on Off or Out. WorldMarkers keeps a set of marked
 * suits in step with FrameWorld.All, so a marker is written when a suit starts to qualify and
 * cleared when it stops or leaves the world.
 */
using System;
using System.Collections.Generic;
using ForgeUI;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The wearer's HUD on a ForgeUI canvas: the boarding glyph, the boot (locking blocks, link
/// message, section reports), the cockpit readings and alerts, the power-down, and teammates'
/// suit markers. Each slot is handed its current line; the canvas shows only what changed.
/// </summary>
internal sealed partial class FrameHud
{
    private static readonly string[] Screens = ["boot", "cockpit"];

    /// <summary>
    /// The slots HideCockpit clears together; phase, around and marker slots are not among them.
    /// </summary>
    private static readonly string[] CockpitSlots =
    [
        "suit", "fade", "boot", "link", "check", "parts", "armor", "shield", "heat", "ammo", "rockets",
        "visor cracks", "exit hold", "rocket mark", "carry",
    ];

    private HudCanvas _canvas;
    private FrameWords _words;
    private readonly CockpitScope _scope = new();
    private readonly FrameAlerts _alerts = new();
    /// <summary>
    /// Suits whose marker slot is currently set.
    /// </summary>
    private readonly HashSet<FrameUnit> _marked = new();
    private FrameRecord _record;
    private BootPlan _plan = BootPlan.Default;
    private BootMessageWords _message;
    /// <summary>
    /// How many cockpit part layers WarmNextLayer has built so far.
    /// </summary>
    private int _layers;
    private float _exitHeld;
    /// <summary>
    /// Below any scan time, so after boarding the first positive scan time flashes.
    /// </summary>
    private float _lastScan = -99f;

    internal FrameWords Words => _words ??= new FrameWords(UIKit.Mod(Plugin.Id));

    private HudCanvas Canvas => _canvas ??= UIKit.Mod(Plugin.Id).Hud(FrameHudArt.Pack);

    internal void Register()
    {
        // Touching Canvas creates it before the art is registered.
        _ = Canvas;
        FrameHudArt.Register(UIKit.Mod(Plugin.Id));
    }

    internal void RegisterScreens()
    {
        foreach (string screen in Screens) Canvas.Screen(screen);
    }

    /// <summary>Builds one cockpit part's layer; null once every part has one.</summary>
    internal object WarmNextLayer()
        => _layers < CockpitParts.Count ? Canvas.Layer(((CockpitPart)_layers++).ToString()) : null;

    /// <summary>Resolves the sample's boot words and the cockpit icons, off screen.</summary>
    internal bool WarmHud(FrameRecord sample)
    {
        // Warming waits until RegisterScreens has added the cockpit screen.
        if (!Canvas.HasScreen("cockpit")) return false;
        _ = FrameBootMessage.Words(Words, Percent(sample.Armor, sample.Spec.Armor));
        _ = FrameHudArt.Shield;
        _ = FrameHudArt.Heat;
        _ = FrameHudArt.Silhouette;
        // Boost picks Charge, otherwise Siege picks Siege, otherwise Scan.
        FrameHudArt.Skill(sample.Spec.Boost != null ? FrameSpecialKind.Charge
            : sample.Spec.Siege != null ? FrameSpecialKind.Siege : FrameSpecialKind.Scan);
        return true;
    }

    internal void Sync(CockpitPhase phase)
    {
        if (phase == _scope.Phase) return;
        _scope.Set(phase);
        string flags = (_scope.Visor ? ", visor" : "") + (_scope.HideGameHud ? ", game hud hidden" : "");
        Canvas.Set("phase", phase == CockpitPhase.Off ? null : phase.ToString().ToLowerInvariant() + flags);
        // Off and Out clear every cockpit slot and reset the change trackers.
        if (phase is CockpitPhase.Off or CockpitPhase.Out) HideCockpit();
    }

    /// <summary>
    /// Each boarding resets the alerts, the exit hold and the last scan; the boot words take the
    /// armour percent at boarding.
    /// </summary>
    internal void Board(FrameRecord record, BootPlan plan)
    {
        _record = record;
        _plan = plan;
        _alerts.Reset();
        _exitHeld = 0f;
        _lastScan = -99f;
        _message = FrameBootMessage.Words(Words, Percent(record.Armor, record.Spec.Armor));
        Canvas.Set("suit", FrameWorld.DefinitionName(record.DefinitionKey) ?? record.Spec.Model);
    }

    /// <summary>
    /// Fade shown in quarters: 0.6 gives Quarter 2, so "50%".
    /// </summary>
    internal void Entering(float fade) => Canvas.Set("fade", $"{Quarter(fade) * 25}%");

    internal void Hide()
    {
        HideCockpit();
        // Without a record Hit falls back to "front".
        _record = null;
    }

    private void HideCockpit()
    {
        Canvas.Hide("cockpit", CockpitSlots);
        _parts = 0;
        // Zeroed so the next Parts call sees any shown section as a change.
        _readings = default;
    }

    internal void ExitHold(bool held, float dt)
    {
        // The hold builds up while held and drops to zero on release; past ExitHoldSeconds the
        // reading stays at 100%.
        _exitHeld = held ? _exitHeld + dt : 0f;
        Canvas.Set("exit hold", held ? $"{Quarter(_exitHeld / LocalPilot.ExitHoldSeconds) * 25}%" : null);
    }

    internal void RocketMark(Vector3? at, bool ready)
        => Canvas.Set("rocket mark", at == null ? null : ready ? "ready" : "out of reach");

    internal void LampUsed() => Canvas.Flash("lamp");

    internal void CarryHint(object item)
        => Canvas.Set("carry", item == null ? null : item is UnityEngine.Object o ? o.name : item.ToString());

    /// <summary>The glyph behind an idle suit where the pilot must stand to board.</summary>
    internal void Around(Vector3? at)
        => Canvas.Set("around", at is { } p ? FormattableString.Invariant($"{p.x:0.0},{p.y:0.0},{p.z:0.0}") : null);

    /// <summary>A hit on the suit, shown on the silhouette face it came from.</summary>
    internal void Hit(float x, float z, float damage, bool shielded)
    {
        string side = "front";
        if (_record != null)
        {
            // Bearing of the hit from the suit relative to its yaw, in -180 to 180: yaw 0 and a
            // hit one metre along +x give 90.
            float a = Mathf.DeltaAngle(_record.Yaw, MathF.Atan2(x - _record.X, z - _record.Z) * 180f / MathF.PI);
            // Within 45 degrees is front, 135 or more back, negative left, else right; 90 gives
            // "right".
            side = Math.Abs(a) <= 45f ? "front" : Math.Abs(a) >= 135f ? "back" : a < 0f ? "left" : "right";
        }
        Canvas.Flash(FormattableString.Invariant($"hit {side} {damage:0.#}") + (shielded ? " shielded" : ""));
    }

    internal void Banner(string text, FrameAlertTone tone, float seconds)
        => Canvas.Flash(FormattableString.Invariant($"banner: {text} ({tone.ToString().ToLowerInvariant()}, {seconds:0.#} s)"));

    internal void Notice(string text) => Canvas.Flash("notice: " + text);

    internal void Refused(FrameRequestKind kind, string text) => Canvas.Flash($"refused {kind.ToString().ToLowerInvariant()}: {text}");

    /// <summary>Teammates' suits carry a marker in the suit's glow colour over its head.</summary>
    internal void WorldMarkers()
    {
        // With no local player this is 0, and since a piloted suit's Pilot is non-zero, every
        // piloted suit qualifies.
        ulong me = SNet.LocalPlayer?.Lookup ?? 0;
        IReadOnlyList<FrameUnit> all = FrameWorld.All;
        for (int i = 0; i < all.Count; i++)
        {
            FrameUnit unit = all[i];
            bool show = unit.Record.HasPilot && unit.Record.Pilot != me && unit.Visual != null;
            // Add or Remove is true only on a change, so Marker runs once per transition.
            if (show ? _marked.Add(unit) : _marked.Remove(unit)) Marker(unit, show);
        }
        // A suit that left the world takes its marker with it.
        if (_marked.Count > 0) _marked.RemoveWhere(u => !Listed(u) && Marker(u, false));
    }

    private static bool Listed(FrameUnit unit)
    {
        foreach (FrameUnit u in FrameWorld.All) if (ReferenceEquals(u, unit)) return true;
        return false;
    }

    private bool Marker(FrameUnit unit, bool show)
    {
        FrameRecord r = unit.Record;
        string text = null;
        if (show)
        {
            Color c = FrameVisual.NameColour(r.Spec);
            Vector3 at = unit.Visual.NameAt;
            // Each channel times 255, truncated, as two hex digits: 1.0 gives FF, 0.5 gives 7F.
            text = FormattableString.Invariant(
                $"{FrameWorld.DefinitionName(r.DefinitionKey) ?? r.Spec.Model} #{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2} at {at.x:0.0},{at.y:0.0},{at.z:0.0}");
        }
        // Keyed by thrower and throw id, so each suit has its own slot.
        Canvas.Set($"marker {r.Thrower}:{r.ThrowId}", text);
        return true;
    }

    /// <summary>
    /// The ratio is clamped to 0 to 1 with a divisor of at least 1: 30 of 120 gives 25.
    /// </summary>
    private static int Percent(float value, float of) => (int)Math.Round(100f * Math.Clamp(value / Math.Max(1f, of), 0f, 1f));

    /// <summary>
    /// 0 to 4: 0.99 gives 3 and only a full 1 gives 4.
    /// </summary>
    private static int Quarter(float fraction) => (int)(Math.Clamp(fraction, 0f, 1f) * 4f);
}
