/*
 * Builds console replies from the shared suit list. State writes one line per suit with its id,
 * state, pilot kind, armor, ammo, position and, when a local player exists, its distance. Board
 * asks to enter the idle suit nearest the local player, and Exit asks to leave the suit that the
 * local lookup pilots. Both only send a request and report that it was asked, not its outcome.
 */
using System;
using System.Text;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Console commands: list the suits, board the nearest idle suit, or leave the suit the local player pilots.
/// </summary>
public static class FramesControl
{
    public static string State()
    {
        var all = FrameWorld.All;
        if (all.Count == 0)
            return "no suits";
        var local = Players.Local;
        // Falls back to 0 when there is no local network player.
        var lookup = SNetwork.SNet.LocalPlayer?.Lookup ?? 0UL;
        var text = new StringBuilder();
        for (var i = 0; i < all.Count; i++)
        {
            var r = all[i].Record;
            if (i > 0) text.Append('\n');
            // Produces lines such as "suit 7 Idle pilot=local armor=250 magazine=30 reserve=120 at
            // 1.0,2.5,-3.0". The "0.#" format prints an armor of 12.34 as "12.3" and 250 as "250".
            text.Append("suit ").Append(r.ThrowId).Append(' ').Append(r.State)
                .Append(r.HasPilot ? (r.Pilot == lookup ? " pilot=local" : " pilot=other") : "")
                .Append(" armor=").Append(r.Armor.ToString("0.#"))
                .Append(" magazine=").Append(r.Magazine)
                .Append(" reserve=").Append(r.Reserve)
                .Append(" at ").Append(r.X.ToString("0.0")).Append(',')
                .Append(r.Y.ToString("0.0")).Append(',')
                .Append(r.Z.ToString("0.0"));
            if (local != null && !local.WasCollected)
                text.Append(" distance=").Append(Vector3.Distance(
                    local.Position, new Vector3(r.X, r.Y, r.Z)).ToString("0.0"));
        }
        return text.ToString();
    }

    public static string Board()
    {
        var unit = Nearest(FrameState.Idle);
        if (unit == null)
            return "no idle suit";
        FrameWorld.Request(unit, FrameRequestKind.Enter, 0, 0, 0);
        return $"board asked suit {unit.Record.ThrowId}";
    }

    public static string Exit()
    {
        var mine = SNetwork.SNet.LocalPlayer?.Lookup ?? 0UL;
        var unit = FrameWorld.PilotUnit(mine);
        if (unit == null)
            return "not in a suit";
        FrameWorld.Request(unit, FrameRequestKind.Exit, 0, 0, 0);
        return $"exit asked suit {unit.Record.ThrowId}";
    }

    /// <summary>
    /// Returns null when there is no local player or no suit in the given state. The strict
    /// comparison keeps the first suit found when distances tie.
    /// </summary>
    private static FrameUnit Nearest(FrameState state)
    {
        var local = Players.Local;
        if (local == null)
            return null;
        FrameUnit best = null;
        var bestDistance = float.MaxValue;
        foreach (var unit in FrameWorld.All)
        {
            var r = unit.Record;
            if (r.State != state) continue;
            var d = Vector3.Distance(local.Position, new Vector3(r.X, r.Y, r.Z));
            if (d < bestDistance) { best = unit; bestDistance = d; }
        }
        return best;
    }
}
