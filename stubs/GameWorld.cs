// Stands in for the running game as the host drives it: the session's players and their bodies,
// the local player's movement, jump, stamina, look, camera and gun each frame, hand IK after it,
// and the level's enemies, weak doors and enemy projectiles.
using System.Collections.Generic;
using Enemies;
using GameData;
using Gear;
using GTFO.API;
using GTFO.API.Extensions;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Net = ForgeCore.Net;

namespace Stubs;

public static partial class Game
{
    public const float EyeHeight = 1.6f, Gravity = 9.81f, RunStamina = 0.1f, StaminaRegen = 0.25f, SpitSpeed = 12f;

    private static readonly List<EnemyAgent> LiveEnemies = new();
    private static readonly List<GameObject> Props = new();   // doors and unseen attackers, gone with the level
    private static int _spawned;
    private const float Stride = 0.75f;
    private static float _stride;

    public static IReadOnlyList<EnemyAgent> Enemies => LiveEnemies;

    // Humanoid bones of a body standing at its root, left side listed; the right side mirrors it.
    private static readonly (string Name, string Parent, Vector3 At)[] Skeleton = Mirror(new (string, string, Vector3)[]
    {
        ("Hips", null, new(0f, .95f, 0f)), ("Spine", "Hips", new(0f, .1f, 0f)), ("Chest", "Spine", new(0f, .15f, 0f)),
        ("UpperChest", "Chest", new(0f, .15f, 0f)), ("Neck", "UpperChest", new(0f, .12f, 0f)), ("Head", "Neck", new(0f, .1f, 0f)),
        ("LeftShoulder", "UpperChest", new(-.08f, .05f, 0f)), ("LeftUpperArm", "LeftShoulder", new(-.12f, 0f, 0f)),
        ("LeftLowerArm", "LeftUpperArm", new(0f, -.28f, 0f)), ("LeftHand", "LeftLowerArm", new(0f, -.25f, 0f)),
        ("LeftUpperLeg", "Hips", new(-.1f, -.05f, 0f)), ("LeftLowerLeg", "LeftUpperLeg", new(0f, -.42f, 0f)),
        ("LeftFoot", "LeftLowerLeg", new(0f, -.42f, 0f)), ("LeftToes", "LeftFoot", new(0f, -.05f, .12f)),
    });

    private static (string, string, Vector3)[] Mirror((string Name, string Parent, Vector3 At)[] left)
    {
        var all = new List<(string, string, Vector3)>(left);
        foreach (var (name, parent, at) in left)
            if (name.StartsWith("Left")) all.Add(("Right" + name[4..], parent.Replace("Left", "Right"), new(-at.x, at.y, at.z)));
        return all.ToArray();
    }

    private static void Bones(GameObject root, bool armsOnly)
    {
        var made = new Dictionary<string, GameObject>();
        foreach (var (name, parent, at) in Skeleton)
            if (!armsOnly || name.Contains("Shoulder") || name.Contains("Arm") || name.Contains("Hand"))
                made[name] = (parent != null && made.TryGetValue(parent, out var up) ? up : root).AddChild(name, at);
    }

    // ---- session ----

    public static SNet_Player Join(ulong lookup, string name, bool local, bool master)
    {
        // A player joins only by being recorded in the session lists and, if asked, as local or
        // master, with no lobby or network join as in the game.
        var player = new SNet_Player { Lookup = lookup, NickName = name };
        SNet.Players.Add(player);
        if (local) SNet.LocalPlayer = player;
        if (master) SNet.Master = player;
        return player;
    }

    public static void Leave(ulong lookup)
    {
        if (!SNet.TryGetPlayer(lookup, out var player)) return;
        SNet.Players.Remove(player);
        if (SNet.Master == player) SNet.Master = null;
        PlayerBackpackManager.Backpacks.Remove(lookup);
        foreach (var agent in PlayerManager.PlayerAgentsInLevel.ToArray())
            if (agent.Owner == player) Remove(agent);
    }

    // The session's master moves to another player: the game's master change, then its migration step.
    public static void SetMaster(ulong lookup)
    {
        if (!SNet.TryGetPlayer(lookup, out var player) || SNet.Master == player) return;
        SNet.Master = player;
        Screen.Say($"master is {player.NickName}");
        ForgeCore.GameEvents.RaiseMasterChanged();
        ForgeCore.GameHooks.MasterMigrationFound.Raise(SNet.Sync, SNet.IsMaster);
    }

    public static PlayerAgent SpawnPlayer(SNet_Player owner, Vector3 at, bool local)
    {
        var go = new GameObject(owner.NickName);
        go.transform.position = at;
        var agent = go.AddComponent<PlayerAgent>();
        agent.Owner = owner;
        agent.IsLocallyOwned = local;
        agent.PlayerSlotIndex = PlayerManager.PlayerAgentsInLevel.Count;
        agent.Locomotion = new PlayerLocomotion { m_owner = agent };
        agent.Stamina = new PlayerStamina { m_owner = agent };
        agent.PlayerData = new PlayerDataBlock();
        agent.PlayerCharacterController = go.AddComponent<PlayerCharacterController>();
        agent.PlayerCharacterController.SmoothPosition = at;
        agent.Damage = go.AddComponent<Dam_PlayerDamageBase>();
        agent.Damage.Owner = agent;

        var limb = go.AddChild("Body", new Vector3(0f, .9f, 0f));
        var capsule = limb.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.radius = .3f;
        limb.AddComponent<Dam_PlayerDamageLimb>().SetBaseDamagable(agent.Damage);

        var model = go.AddChild("Model", Vector3.zero);
        model.AddComponent<MeshRenderer>();
        agent.PlayerSyncModel = model.AddComponent<PlayerSyncModel>();
        Bones(model, false);
        agent.AnimatorBody = model.transform;
        agent.SyncIK = go.AddComponent<PlayerSyncIK>();
        agent.SyncIK.m_owner = agent;

        var gun = new GameObject("Rifle").AddComponent<BulletWeapon>();
        gun.gameObject.AddComponent<MeshRenderer>();
        gun.Owner = agent;
        gun.RecoilData = new RecoilDataBlock();
        gun.m_archeType = new BulletWeaponArchetype { m_recoilData = gun.RecoilData };
        agent.Inventory = new PlayerInventoryBase();
        agent.Inventory.Wield(InventorySlot.GearStandard, gun);
        var backpack = PlayerBackpackManager.Backpacks[owner.Lookup] = new PlayerBackpack();
        backpack.Put(InventorySlot.GearStandard, gun);
        // A heavy item in the pocket slot, carried on the back until wielded.
        var heavy = new GameObject("Power Cell").AddComponent<ItemEquippable>();
        heavy.gameObject.AddComponent<MeshRenderer>();
        backpack.Put(InventorySlot.InPocket, heavy);

        if (local)
        {
            var eye = new GameObject("FPSCamera");
            agent.FPSCamera = eye.AddComponent<FPSCamera>();
            agent.FPSCamera.m_camera = eye.AddComponent<Camera>();
            agent.FPSCamera.Owner = agent;
            var holder = eye.AddChild("FPItemHolder", Vector3.zero);
            agent.FPItemHolder = holder.AddComponent<FPItemHolder>();
            // The first-person arms hang from shoulders just below the eye.
            var arms = holder.AddChild("FPSArms", new Vector3(0f, -.3f, 0f));
            Bones(arms, true);
            agent.FPItemHolder.FPSArms = arms;
            gun.transform.SetParent(holder.transform, false);
            gun.transform.localPosition = new Vector3(.15f, -.2f, .4f);
        }
        else
        {
            gun.transform.SetParent(model.transform.FindDeep("RightHand"), false);
            var marker = new GameObject("marker " + owner.NickName).AddComponent<NavMarker>();
            agent.NavMarker = new PlayerNavMarker { m_marker = marker };
            marker.SetTrackingObject(model.transform.FindDeep("Head").gameObject);
        }
        PlayerManager.PlayerAgentsInLevel.Add(agent);
        Follow(agent);
        return agent;
    }

    private static void Remove(PlayerAgent agent)
    {
        PlayerManager.PlayerAgentsInLevel.Remove(agent);
        if (agent.FPSCamera != null) Object.Destroy(agent.FPSCamera.gameObject);
        if (agent.NavMarker != null) Object.Destroy(agent.NavMarker.m_marker.gameObject);
        Object.Destroy(agent.gameObject);
    }

    // ---- the host moving the players ----

    public static void Place(Vector3 at, float? yaw = null) => Place(PlayerManager.GetLocalPlayerAgent(), at, yaw);

    public static void Place(PlayerAgent agent, Vector3 at, float? yaw = null)
    {
        agent.transform.position = at;
        agent.VerticalSpeed = 0f;
        agent.PlayerCharacterController.SmoothPosition = at;
        if (yaw is { } y) agent.Yaw = y;
        Follow(agent);
    }

    public static void Look(float yaw, float pitch)
    {
        var agent = PlayerManager.GetLocalPlayerAgent();
        agent.Yaw = yaw;
        agent.Pitch = pitch;
        Follow(agent);
    }

    // The body turns with the look's yaw; the camera sits at the eye, looking along yaw and pitch.
    private static void Follow(PlayerAgent agent)
    {
        agent.Pitch = Mathf.Clamp(agent.Pitch, -89f, 89f);
        agent.transform.rotation = Quaternion.Euler(0f, agent.Yaw, 0f);
        agent.FPSCamera?.transform.SetPositionAndRotation(agent.Position + Vector3.up * EyeHeight, Quaternion.Euler(agent.Pitch, agent.Yaw, 0f));
    }

    // ---- the level ----

    public static void Build()
    {
        // The build is over at once: the state is set to Generating and the build-done event is
        // raised in the same call, unlike the game, where level generation runs over many frames
        // before that event.
        GameStateManager.CurrentStateName = eGameStateName.Generating;
        ElevatorRide.ElevatorRideInProgress = true;
        Screen.Say("level built");
        LevelAPI.RaiseBuildDone();
    }

    public static void Enter()
    {
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        ElevatorRide.ElevatorRideInProgress = false;
        FocusStateManager.CurrentState = eFocusState.FPS;
        Screen.Say("level entered");
        LevelAPI.RaiseEnterLevel();
    }

    public static EnemyAgent SpawnEnemy(Vector3 at)
    {
        var enemy = Enemy(at, "enemy " + ++_spawned);
        enemy.gameObject.AddChild("Body", new Vector3(0f, 1.2f, 0f)).AddComponent<SphereCollider>().radius = .6f;
        LiveEnemies.Add(enemy);
        return enemy;
    }

    private static EnemyAgent Enemy(Vector3 at, string name)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var enemy = go.AddComponent<EnemyAgent>();
        enemy.Damage = go.AddComponent<Dam_EnemyDamageBase>();
        enemy.Damage.Owner = enemy;
        enemy.EnemyBalancingData = new EnemyBalancingDataBlock();
        return enemy;
    }

    public static LG_WeakDoor SpawnDoor(Vector3 at)
    {
        var go = new GameObject("door " + ++_spawned);
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(2f, 3f, .2f);
        Props.Add(go);
        return go.AddComponent<LG_WeakDoor>();
    }

    // An enemy's hit on the local player, from a spot or from nowhere known.
    public static void Hurt(float damage, Vector3? from = null)
    {
        var agent = PlayerManager.GetLocalPlayerAgent();
        agent.Damage.ReceiveDamage(damage, from is { } at ? Attacker(at) : null);
    }

    // An enemy projectile launched from a spot at the local player's chest.
    public static ProjectileBase Spit(Vector3 from)
    {
        var agent = PlayerManager.GetLocalPlayerAgent();
        var go = new GameObject("spit");
        go.transform.position = from;
        var spit = go.AddComponent<ProjectileBase>();
        spit.Velocity = (agent.Position + Vector3.up * 1.2f - from).normalized * SpitSpeed;
        spit.Source = Attacker(from);
        spit.DiesAt = Time.time + ProjectileBase.Lifetime;
        return spit;
    }

    // The spawned enemy at a spot, else an unseen one standing there.
    private static EnemyAgent Attacker(Vector3 at)
    {
        foreach (var enemy in LiveEnemies)
            if (enemy != null && enemy.Alive && (enemy.Position - at).sqrMagnitude < 2.25f) return enemy;
        var unseen = Enemy(at, "attacker");
        Props.Add(unseen.gameObject);
        return unseen;
    }

    // Level end: enemies, doors and projectiles go.
    public static void Clear()
    {
        foreach (var enemy in LiveEnemies) if (enemy != null) Object.Destroy(enemy.gameObject);
        foreach (var prop in Props) Object.Destroy(prop);
        foreach (var spit in ProjectileBase.Live.ToArray()) Object.Destroy(spit.gameObject);
        LiveEnemies.Clear();
        Props.Clear();
        GameStateManager.CurrentStateName = eGameStateName.Lobby;
        ElevatorRide.ElevatorRideInProgress = false;
    }

    // ---- each frame ----

    public static void Tick(float dt)
    {
        PlayerManager.PlayerAgentsInLevel.RemoveAll(p => p == null);
        LiveEnemies.RemoveAll(e => e == null);
        (Net.Link as TcpLink)?.Deliver();
        _session?.Pump();
        var me = PlayerManager.GetLocalPlayerAgent();
        if (me != null)
        {
            Move(me, dt);
            Follow(me);
            SendPlace(me);
            if (me.Alive && me.Inventory.WieldedSlot == InventorySlot.GearStandard && me.Inventory.WieldedItem is BulletWeapon gun)
                gun.Tick(Time.time);
        }
        foreach (var spit in ProjectileBase.Live.ToArray()) spit.Tick(dt);
    }

    public static void LateTick()
    {
        foreach (var agent in PlayerManager.PlayerAgentsInLevel.ToArray())
            if (agent != null && agent.Alive) agent.SyncIK.SolveHands();
    }

    private static void Move(PlayerAgent p, float dt)
    {
        var controller = p.PlayerCharacterController;
        if (!p.Alive) { controller.LastMove = Vector3.zero; return; }
        var locomotion = p.Locomotion;
        var input = FocusStateManager.CurrentState != eFocusState.FPS ? Vector3.zero
            : new Vector3(Keys.Move(InputAction.MoveHorizontal), 0f, Keys.Move(InputAction.MoveVertical));
        if (input.sqrMagnitude > 1f) input.Normalize();
        Vector3 from = p.transform.position;
        // The ground is the flat plane y = 0: a body at or below it with no upward speed counts as
        // standing, and a fall stops there, unlike the game, whose player movement collides with
        // level geometry.
        bool grounded = from.y <= 0f && p.VerticalSpeed <= 0f;
        bool run = input.sqrMagnitude > 1e-4f && InputMapper.GetButton(InputAction.Run, eFocusState.FPS) && p.Stamina.UseStamina(RunStamina * dt);
        if (!run) p.Stamina.m_currentStamina = Mathf.Min(PlayerStamina.MaxStamina, p.Stamina.m_currentStamina + StaminaRegen * dt);
        float speed = run ? p.PlayerData.runMoveSpeed : p.PlayerData.walkMoveSpeed;
        Vector3 velocity = locomotion.MoveVelocity(Quaternion.Euler(0f, p.Yaw, 0f) * input * speed);
        if (grounded && InputMapper.GetButtonDown(InputAction.Jump, eFocusState.FPS))
        {
            p.VerticalSpeed = locomotion.JumpSpeed();
            grounded = false;
        }
        if (!grounded) p.VerticalSpeed -= Gravity * dt;
        Vector3 to = from + new Vector3(velocity.x, p.VerticalSpeed, velocity.z) * dt;
        // Landing clamps height and vertical speed to zero, so a jump of any speed always ends on
        // the same plane it left.
        if (to.y <= 0f && p.VerticalSpeed <= 0f) { to.y = 0f; p.VerticalSpeed = 0f; grounded = true; }
        p.transform.position = to;
        controller.LastMove = to - from;
        controller.SmoothPosition = to;
        float stepped = new Vector3(to.x - from.x, 0f, to.z - from.z).magnitude;
        bool moved = stepped > 1e-4f;
        // A footstep every stride on the ground, offered to whoever has claimed the body's sounds.
        if (grounded && (_stride += stepped) >= Stride)
        {
            _stride -= Stride;
            ForgeAudio.AudioKit.BodySoundAt(p.gameObject, ForgeAudio.BodySound.Footstep, to);
        }
        locomotion.m_currentStateEnum = !grounded
            ? p.VerticalSpeed > 0f ? PlayerLocomotion.PLOC_State.Jump : PlayerLocomotion.PLOC_State.Fall
            : !moved ? PlayerLocomotion.PLOC_State.Stand
            : run ? PlayerLocomotion.PLOC_State.Run : PlayerLocomotion.PLOC_State.Walk;
    }
}
