/*
 * Gives a player agent an extra capsule collider that carries a damage limb forwarding hits to the
 * agent's damage base. The capsule is sized from an eye height. The one GameObject is kept in
 * _node: Wear replaces it and Remove destroys it.
 */
using Player;
using UnityEngine;

namespace ForgeOrdnanceFrames;

internal sealed class PilotHull
{
    private const float HelmetOverEye = 0.3f;
    /// <summary>
    /// The radius is a quarter of the capsule height. For example, an eye height of 1.6 gives a
    /// height of 1.9, a radius of 0.475 and a centre at 0.95.
    /// </summary>
    private const float RadiusPerHeight = 0.25f;
    private GameObject _node;

    internal void Wear(PlayerAgent agent, float eyeHeight)
    {
        // Removing first means repeated Wear calls never leave two capsules.
        Remove();
        Collider target = null;
        // The search includes inactive children and takes the first limb that has a Collider.
        foreach (Dam_PlayerDamageLimb limb in agent.GetComponentsInChildren<Dam_PlayerDamageLimb>(true))
        {
            target = limb.GetComponent<Collider>();
            if (target != null) break;
        }
        if (target == null)
        {
            // As a fallback, it accepts any collider with a limb somewhere above it in the
            // hierarchy.
            foreach (Collider collider in agent.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && collider.GetComponentInParent<Dam_PlayerDamageLimb>() != null)
                {
                    target = collider;
                    break;
                }
            }
        }
        // It logs once and builds nothing, so _node stays null.
        if (target == null || agent.Damage == null)
        {
            bool own = agent.IsLocallyOwned;
            Plugin.Logger.ErrorOnce("frames-hull-unavailable", "Exosuit pilot in slot " + agent.PlayerSlotIndex + (own ? " (this peer's own player)" : " (a teammate)") + " has no " + (target == null ? "limb collider" : "damage base") + "; hits on the suit's shell outside the pilot's body do not count.");
            return;
        }
        float reach = eyeHeight + HelmetOverEye;
        // Copying the found collider's layer puts the capsule on the same physics layer as the
        // pilot's limbs.
        _node = new GameObject("ForgeOrdnanceFrames.Hull") { layer = target.gameObject.layer };
        _node.transform.SetParent(agent.transform, false);
        _node.transform.localPosition = new Vector3(0f, reach * 0.5f, 0f);
        CapsuleCollider capsule = _node.AddComponent<CapsuleCollider>();
        // Direction 1 aligns the capsule along local Y.
        capsule.direction = 1;
        capsule.height = reach;
        capsule.radius = reach * RadiusPerHeight;
        capsule.isTrigger = target.isTrigger;
        Dam_PlayerDamageLimb limb2 = _node.AddComponent<Dam_PlayerDamageLimb>();
        // Hits on the capsule feed the agent's damage base with a multiplier of 1, so they are not
        // scaled.
        limb2.SetBaseDamagable(agent.Damage);
        limb2.m_damageMultiplier = 1f;
    }

    internal void Remove()
    {
        // WasCollected skips destroying an object whose native side is already gone.
        if (_node != null && !_node.WasCollected) Object.Destroy(_node);
        _node = null;
    }
}
