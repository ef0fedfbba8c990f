// Stands in for ForgeCore's world helpers over the game: the local player and warps (Players),
// player lookups, stand spots and floors (Level), a player's noise (PlayerNoiseLease), enemies near a
// spot (Enemies), hits, shoves and blasts on enemies (Combat) and the heavy item carried (CarrySlot).
using System;
using System.Collections.Generic;
using Agents;
using Player;
using UnityEngine;
using EnemyAgent = Enemies.EnemyAgent;

namespace ForgeCore;

public enum WarpMode { KeepVelocity }

public static partial class Players
{
    public static PlayerAgent Local => PlayerManager.GetLocalPlayerAgent();

    public static void Warp(PlayerAgent agent, eDimensionIndex dimension, Vector3 position, Vector3 forward, WarpMode mode)
    {
        agent.TryWarpTo(dimension, position, forward);
        Stubs.Screen.Say($"{agent.name} warped to {Stubs.Screen.At(position)}");
    }
}

public static partial class Level
{
    public static PlayerAgent PlayerByLookup(ulong lookup) => PlayerByLookup(lookup, out _);

    // Index is the player's place in PlayerManager.PlayerAgentsInLevel, -1 when not found.
    public static PlayerAgent PlayerByLookup(ulong lookup, out int index)
    {
        var players = PlayerManager.PlayerAgentsInLevel;
        for (index = 0; index < players.Count; index++)
            if (IsPlayer(players[index], lookup)) return players[index];
        index = -1;
        return null;
    }

    public static bool IsPlayer(PlayerAgent agent, ulong lookup)
        => agent != null && !agent.WasCollected && agent.Owner != null && agent.Owner.Lookup == lookup;

    // A free spot with floor under it, radius away from the position: behind the yaw first when
    // asked, then turning round both ways in eighths; twice as far if none is free.
    public static bool FindStandSpot(Vector3 position, float yaw, float radius, bool behindFirst, ref Vector3 spot, ref int node)
    {
        for (var ring = 1; ring <= 2; ring++)
            for (var i = 0; i < 8; i++)
            {
                var turn = (behindFirst ? 180f : 0f) + (i + 1) / 2 * 45f * (i % 2 == 0 ? 1f : -1f);
                var at = position + Quaternion.Euler(0f, yaw + turn, 0f) * Vector3.forward * (radius * ring);
                if (!FloorBelow(at + Vector3.up, 3f, out var floor)) continue;
                at.y = floor.point.y;
                if (Blocked(at)) continue;
                spot = at;
                return true;
            }
        return false;
    }

    private static bool Blocked(Vector3 feet)
    {
        foreach (var collider in Physics.OverlapSphere(feet + Vector3.up * 0.9f, 0.35f, -1, QueryTriggerInteraction.Ignore))
            if (collider.GetComponentInParent<PlayerAgent>() == null) return true;
        return false;
    }

    // The level's floor under a point: agents' bodies are not floor.
    public static bool FloorBelow(Vector3 position, float distance, out RaycastHit hit)
    {
        foreach (var candidate in Physics.RaycastAll(position, Vector3.down, distance, -1, QueryTriggerInteraction.Ignore))
            if (candidate.collider == null || candidate.collider.GetComponentInParent<Agent>() == null)
            {
                hit = candidate;
                return true;
            }
        hit = default;
        return false;
    }
}

// While held, the player's noises carry farther by the factor.
public sealed partial class PlayerNoiseLease : IDisposable
{
    private static readonly List<PlayerNoiseLease> Held = new();
    private readonly PlayerAgent _agent;
    private readonly float _factor;

    public PlayerNoiseLease(PlayerAgent agent, float factor)
    {
        _agent = agent; _factor = factor;
        Held.Add(this);
        Stubs.Screen.Say($"{agent.name} noise x{Factor(agent):0.##}");
    }

    private static float Factor(PlayerAgent agent)
    {
        var factor = 1f;
        foreach (var lease in Held) if (lease._agent == agent) factor *= lease._factor;
        return factor;
    }

    public void Dispose()
    {
        if (Held.Remove(this)) Stubs.Screen.Say($"{_agent.name} noise x{Factor(_agent):0.##}");
    }
}

public static partial class Enemies
{
    // The spawned enemies alive within radius of the point.
    public static List<EnemyAgent> Near(Vector3 point, float radius)
    {
        var near = new List<EnemyAgent>();
        foreach (var enemy in Stubs.Game.Enemies)
            if (enemy != null && !enemy.WasCollected && enemy.Alive && (enemy.Position - point).sqrMagnitude <= radius * radius)
                near.Add(enemy);
        return near;
    }

    // How aware of the players the enemy is, 0 calm to 1 fully alert.
    public static float Alert(EnemyAgent enemy) => enemy.Alertness;
}

public static partial class Combat
{
    // A melee force of this much shoves an enemy one metre.
    private const float ForcePerMetre = 10f;

    // The first hit along the ray that is not the shooter's own body.
    public static bool ShooterRay(Agent shooter, Vector3 eye, Vector3 direction, float range, ref RaycastHit hit)
    {
        foreach (var candidate in Physics.RaycastAll(eye, direction, range))
        {
            if (candidate.collider != null && candidate.collider.GetComponentInParent<Agent>() == shooter) continue;
            hit = candidate;
            return true;
        }
        return false;
    }

    public static void Melee(Dam_EnemyDamageBase enemy, float damage, Agent source, Vector3 position, Vector3 direction, float force)
    {
        enemy.MeleeDamage(damage, source, position, direction);
        if (force > 0f && enemy.Owner.Alive) enemy.Push(direction, force / ForcePerMetre);
    }

    // A shove of strength metres along the direction.
    public static void Push(Dam_EnemyDamageBase enemy, float strength, Agent source, Vector3 position, Vector3 direction)
        => enemy.Push(direction, strength);

    // Full damage at the point, falling off linearly to nothing at the radius.
    public static void Explode(Vector3 point, float radius, float damage)
    {
        foreach (var enemy in Enemies.Near(point, radius))
            enemy.Damage.ExplosionDamage(damage * (1f - Vector3.Distance(enemy.Position, point) / radius), point);
    }
}

// The local pilot's heavy item (the backpack's pocket item): taken into the hands or put back on
// the back, each swap taking SwapSeconds.
public static partial class CarrySlot
{
    private const float SwapSeconds = 0.5f;
    private static PlayerAgent _agent;
    private static float _settleAt = -1f;
    private static bool _toHands;

    public static bool Pending => _settleAt >= 0f;

    public static ItemEquippable InHands =>
        _agent != null && !_agent.WasCollected && _agent.Inventory is { WieldedSlot: InventorySlot.InPocket } inventory ? inventory.WieldedItem : null;

    public static void Track(PlayerAgent agent) => _agent = agent;

    public static void Toggle(PlayerAgent agent, float now)
    {
        if (Pending) return;
        _agent = agent;
        _toHands = InHands == null;
        if (_toHands && Packed(InventorySlot.InPocket) == null) return;
        _settleAt = now + SwapSeconds;
    }

    public static void Settle(float now)
    {
        if (!Pending || now < _settleAt) return;
        _settleAt = -1f;
        if (_agent == null || _agent.WasCollected) return;
        if (_toHands && Packed(InventorySlot.InPocket) is { } item)
        {
            _agent.Inventory.Wield(InventorySlot.InPocket, item);
            Stubs.Screen.Say($"{_agent.name} carries {item.name} in hands");
        }
        else if (!_toHands) GiveBack();
    }

    // The item goes back on the back and the gun into the hands.
    public static void GiveBack()
    {
        _settleAt = -1f;
        if (InHands is not { } item) return;
        var gun = Packed(InventorySlot.GearStandard);
        _agent.Inventory.Wield(InventorySlot.GearStandard, gun);
        Stubs.Screen.Say($"{_agent.name} carries {item.name} on the back, {gun?.name} in hands");
    }

    private static ItemEquippable Packed(InventorySlot slot) =>
        _agent?.Owner != null && PlayerBackpackManager.TryGetBackpack(_agent.Owner, out var backpack)
        && backpack.TryGetBackpackItem(slot, out var packed) && packed.IsLoaded ? packed.Instance.TryCast<ItemEquippable>() : null;
}
