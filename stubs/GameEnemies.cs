// Stands in for the game's agents and enemies: an agent base, enemies with health that hits,
// blasts and pushes act on, enemy tagging, and enemy projectiles that fly and hurt on contact.
using System.Collections.Generic;
using Agents;
using Enemies;
using GameData;
using UnityEngine;

namespace Agents
{
    public partial class Agent : MonoBehaviour
    {
        public virtual Vector3 Position => transform.position;
        public bool Alive { get; internal set; } = true;
    }
}

namespace Enemies
{
    public partial class EnemyAgent : Agent
    {
        public Dam_EnemyDamageBase Damage { get; internal set; }
        public EnemyBalancingDataBlock EnemyBalancingData { get; internal set; }
        public bool IsTagged { get; internal set; }
        // How aware of the players the enemy is: 0 calm, 1 fully alert (once hit or shoved).
        public float Alertness { get; set; }
    }
}

public partial class Dam_EnemyDamageBase : MonoBehaviour
{
    public float Health = 50f, HealthMax = 50f;
    public bool IsImortal;
    public EnemyAgent Owner { get; internal set; }

    public void BulletDamage(float damage, Agent source, Vector3 position, Vector3 direction) => Take(damage, "shot");
    public void MeleeDamage(float damage, Agent source, Vector3 position, Vector3 direction) => Take(damage, "struck");
    public void ExplosionDamage(float damage, Vector3 sourcePosition) => Take(damage, "blasted");

    // Shoved along the ground by the given distance.
    public void Push(Vector3 direction, float distance)
    {
        if (!Owner.Alive) return;
        Owner.Alertness = 1f;
        direction.y = 0f;
        Owner.transform.position += direction.normalized * distance;
        Stubs.Screen.Say($"{Owner.name} pushed {distance:0.0} m");
    }

    private void Take(float damage, string how)
    {
        if (!Owner.Alive || damage <= 0f) return;
        Owner.Alertness = 1f;
        if (IsImortal) return;
        Health = Mathf.Max(0f, Health - damage);
        Stubs.Screen.Say($"{Owner.name} {how} for {damage:0.#} ({Health:0.#} left)");
        if (Health > 0f) return;
        Owner.Alive = false;
        Stubs.Screen.Say($"{Owner.name} killed");
        Destroy(Owner.gameObject);
    }
}

public static partial class ToolSyncManager
{
    public static void WantToTagEnemy(EnemyAgent enemy)
    {
        if (enemy == null || enemy.IsTagged) return;
        enemy.IsTagged = true;
        Stubs.Screen.Say($"{enemy.name} tagged");
    }
}

// An enemy's projectile in flight; it hurts the first player limb it touches.
public partial class ProjectileBase : MonoBehaviour
{
    public static readonly List<ProjectileBase> Live = new();
    public const float Radius = 0.2f, Lifetime = 5f;
    public Vector3 Velocity;
    public float Damage = 4f, Infection = 0.05f;
    public Agent Source;
    internal float DiesAt;

    protected override void OnAttached() => Live.Add(this);
    protected override void OnDestroyed() => Live.Remove(this);

    internal void Tick(float dt)
    {
        transform.position += Velocity * dt;
        Vector3 at = transform.position;
        foreach (Collider c in Physics.OverlapSphere(at, Radius))
        {
            var limb = c.GetComponentInParent<Dam_PlayerDamageLimb>();
            if (limb == null || limb.m_base == null) continue;
            limb.ReceiveDamage(Damage, Source);
            limb.m_base.ModifyInfection(Infection);
            Destroy(gameObject);
            return;
        }
        if (at.y <= 0f || Time.time >= DiesAt) Destroy(gameObject);
    }
}
