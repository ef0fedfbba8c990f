using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Enemy projectiles flying into a raised barrier from outside it are absorbed: destroyed where
/// they cross, and, on the host, taken off the barrier's strength.
/// </summary>
internal static class BarrierProjectiles
{
    /// <summary>Where each projectile in flight was first seen: the spot it counts as fired from.</summary>
    private static readonly Dictionary<ProjectileBase, Vector3> FiredFrom = new();
    private static readonly List<ProjectileBase> Gone = new();

    internal static void Tick()
    {
        var live = ProjectileBase.Live;
        // Backwards, because a destroyed projectile leaves the list.
        for (var i = live.Count - 1; i >= 0; i--)
        {
            var projectile = live[i];
            if (projectile == null || projectile.WasCollected) continue;
            var at = projectile.transform.position;
            if (!FiredFrom.TryGetValue(projectile, out var from)) FiredFrom[projectile] = from = at;
            var unit = FrameWorld.ShelterFor(at, from);
            if (unit == null) continue;
            if (Session.IsHost) FrameWorld.HostShield(unit, projectile.Damage, from, false);
            Object.Destroy(projectile.gameObject);
        }
        if (FiredFrom.Count <= live.Count) return;
        Gone.Clear();
        foreach (var projectile in FiredFrom.Keys)
            if (projectile == null || projectile.WasCollected) Gone.Add(projectile);
        foreach (var projectile in Gone) FiredFrom.Remove(projectile);
    }

    internal static void Clear()
    {
        FiredFrom.Clear();
        Gone.Clear();
    }
}
