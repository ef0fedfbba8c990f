// Stands in for the game's players: the player agent and its parts (locomotion, stamina, camera,
// first-person arms, flashlight, inventory and backpack, damage and limbs, body model, hand IK, nav marker)
// and the player manager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using GTFO.API.Extensions;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;
using UnityEngine;

public enum eDimensionIndex { Reality }

public partial class FPSCamera : MonoBehaviour
{
    public Camera m_camera { get; internal set; }
    public Player.PlayerAgent Owner { get; internal set; }

    public void SetLookDirection(Vector3 direction) => Owner.Face(direction);
}

public partial class FPItemHolder : MonoBehaviour
{
    public GameObject FPSArms { get; internal set; }
}

// A marker on the HUD that follows an object, such as a teammate's name over their head.
public partial class NavMarker : MonoBehaviour
{
    public GameObject m_trackingObj { get; private set; }

    public void SetTrackingObject(GameObject target)
    {
        if (target == m_trackingObj) return;
        m_trackingObj = target;
        Stubs.Screen.Say($"{name} follows {(target != null ? target.name : "nothing")}");
    }
}

public partial class Dam_PlayerDamageBase : MonoBehaviour
{
    public float Health = 100f, HealthMax = 100f, Infection;
    public Player.PlayerAgent Owner { get; internal set; }

    // A hit on the player; a mod may take it first, and then the player loses nothing.
    public void ReceiveDamage(float damage, Agent source)
    {
        if (!Owner.Alive || damage <= 0f) return;
        Stubs.Game.ShareHit(Owner, damage, source);
        if (ForgeCore.PlayerHits.Redirected(Owner, damage, source)) return;
        Health = Mathf.Max(0f, Health - damage);
        Stubs.Screen.Say($"{Owner.name} health {Health:0.#}/{HealthMax:0}");
        if (Health > 0f) return;
        Owner.Alive = false;
        Owner.Locomotion.m_currentStateEnum = Player.PlayerLocomotion.PLOC_State.Downed;
        Stubs.Screen.Say($"{Owner.name} is down");
    }

    public void ModifyInfection(float amount)
    {
        if (!Owner.Alive || amount == 0f || !ForgeCore.PlayerHits.InfectionAllowed(Owner, amount)) return;
        Infection = Mathf.Clamp01(Infection + amount);
        Stubs.Screen.Say($"{Owner.name} infection {Infection * 100f:0}%");
    }
}

public partial class Dam_PlayerDamageLimb : MonoBehaviour
{
    public Dam_PlayerDamageBase m_base;
    public float m_damageMultiplier = 1f;

    public void SetBaseDamagable(Dam_PlayerDamageBase damageBase) => m_base = damageBase;
    public void ReceiveDamage(float damage, Agent source) => m_base.ReceiveDamage(damage * m_damageMultiplier, source);
}

namespace Player
{
    public partial class PlayerAgent : Agent
    {
        private Light _flashlight;

        // The player's flashlight: a spot light at the eye (the first-person camera, else the
        // body's head), made on first use.
        public Light Flashlight
        {
            get
            {
                if (_flashlight != null) return _flashlight;
                var at = FPSCamera != null ? FPSCamera.transform : AnimatorBody?.FindDeep("Head") ?? transform;
                _flashlight = at.gameObject.AddChild("Flashlight", Vector3.zero).AddComponent<Light>();
                _flashlight.type = LightType.Spot;
                _flashlight.range = 12f;
                _flashlight.spotAngle = 45f;
                return _flashlight;
            }
        }

        public SNet_Player Owner { get; internal set; }
        public bool IsLocallyOwned { get; internal set; }
        public int PlayerSlotIndex { get; internal set; }
        public eDimensionIndex DimensionIndex { get; internal set; }
        public Quaternion Rotation => transform.rotation;
        public PlayerLocomotion Locomotion { get; internal set; }
        public PlayerStamina Stamina { get; internal set; }
        public PlayerDataBlock PlayerData { get; internal set; }
        public FPSCamera FPSCamera { get; internal set; }
        public FPItemHolder FPItemHolder { get; internal set; }
        public PlayerInventoryBase Inventory { get; internal set; }
        public Dam_PlayerDamageBase Damage { get; internal set; }
        public PlayerCharacterController PlayerCharacterController { get; internal set; }
        public PlayerSyncModel PlayerSyncModel { get; internal set; }
        public PlayerNavMarker NavMarker { get; internal set; }
        // The root of the animated body; its bones carry the humanoid bone names.
        public Transform AnimatorBody { get; internal set; }
        public PlayerSyncIK SyncIK { get; internal set; }

        // Where the player looks, in degrees; the camera follows it.
        internal float Yaw, Pitch, VerticalSpeed;

        public bool TryWarpTo(eDimensionIndex dimension, Vector3 position, Vector3 lookDirection)
        {
            DimensionIndex = dimension;
            transform.position = position;
            Face(lookDirection);
            return true;
        }

        internal void Face(Vector3 direction)
        {
            if (direction.sqrMagnitude < 1e-8f) return;
            Vector3 look = Quaternion.LookRotation(direction).eulerAngles;
            Yaw = look.y;
            Pitch = look.x > 180f ? look.x - 360f : look.x;
            transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
        }
    }

    public partial class PlayerLocomotion : Il2CppObjectBase
    {
        public enum PLOC_State { Stand, Walk, Run, Jump, Fall, Downed, ScanMode, GetReboundedByHolkin, HolkinExecuteNova, MovingHeavy, BlackHoleInvestigate }

        public const float BaseJumpSpeed = 4f;
        public PlayerAgent m_owner { get; internal set; }
        public PLOC_State m_currentStateEnum = PLOC_State.Stand;

        // The horizontal velocity the player moves with this frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 MoveVelocity(Vector3 velocity) => velocity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float JumpSpeed() => BaseJumpSpeed;
    }

    public partial class PlayerStamina : Il2CppObjectBase
    {
        public const float MaxStamina = 1f;
        public PlayerAgent m_owner { get; internal set; }
        public float m_currentStamina = MaxStamina;

        // Spends stamina; false when none is left.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UseStamina(float amount)
        {
            if (m_currentStamina <= 0f) return false;
            m_currentStamina = Mathf.Max(0f, m_currentStamina - amount);
            return true;
        }
    }

    public partial class PlayerCharacterController : MonoBehaviour
    {
        // The last frame's move, and the position drawn for the body.
        public Vector3 LastMove { get; internal set; }
        public Vector3 SmoothPosition { get; internal set; }
    }

    // The third-person body model.
    public partial class PlayerSyncModel : MonoBehaviour
    {
        public void SetAllVisible(bool visible)
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }
    }

    // Puts the body's hands on the held gun, following where the player looks.
    public partial class PlayerSyncIK : MonoBehaviour
    {
        public PlayerAgent m_owner { get; internal set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SolveHands()
        {
            Transform body = m_owner.AnimatorBody, chest = body.FindDeep("UpperChest");
            Quaternion look = Quaternion.Euler(m_owner.Pitch, m_owner.Yaw, 0f);
            Vector3 fwd = look * Vector3.forward, right = look * Vector3.right, down = look * Vector3.down;
            body.FindDeep("RightHand").SetPositionAndRotation(chest.position + fwd * 0.35f + right * 0.15f + down * 0.15f, look);
            body.FindDeep("LeftHand").SetPositionAndRotation(chest.position + fwd * 0.55f - right * 0.05f + down * 0.1f, look);
        }
    }

    public partial class PlayerNavMarker : Il2CppObjectBase
    {
        public NavMarker m_marker { get; internal set; }
    }

    public partial class PlayerInventoryBase : Il2CppObjectBase
    {
        public InventorySlot WieldedSlot { get; private set; }
        public ItemEquippable WieldedItem { get; private set; }

        public void Wield(InventorySlot slot, ItemEquippable item) => (WieldedSlot, WieldedItem) = (slot, item);
    }

    public partial class BackpackItem
    {
        public Item Instance { get; internal set; }
        public bool IsLoaded => Instance != null;
    }

    public partial class PlayerBackpack
    {
        private readonly Dictionary<InventorySlot, BackpackItem> _slots = new();

        public void Put(InventorySlot slot, Item item) => _slots[slot] = new BackpackItem { Instance = item };

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => _slots.TryGetValue(slot, out item);
    }

    public static partial class PlayerBackpackManager
    {
        internal static readonly Dictionary<ulong, PlayerBackpack> Backpacks = new();

        public static bool TryGetBackpack(SNet_Player owner, out PlayerBackpack backpack) => Backpacks.TryGetValue(owner.Lookup, out backpack);
    }

    public static partial class PlayerManager
    {
        public static readonly List<PlayerAgent> PlayerAgentsInLevel = new();

        public static PlayerAgent GetLocalPlayerAgent() => PlayerAgentsInLevel.Find(p => p.IsLocallyOwned);
    }
}
