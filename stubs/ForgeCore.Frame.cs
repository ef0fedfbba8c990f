// Stands in for ForgeCore's frame loop (Frame), its game hooks (GameHooks, PlayerHits) and the game's
// level events (GameEvents). The host drives the whole stand-in world through Frame.Step.
using System;
using System.Collections.Generic;
using Agents;
using Gear;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;

public static partial class Frame
{
    private static readonly List<(string Id, Action Run)> Updates = new(), LateUpdates = new(), Quits = new();

    public static void OnUpdate(string id, Action action) => Updates.Add((id, action));
    public static void OnLateUpdate(string id, Action action) => LateUpdates.Add((id, action));
    public static void OnQuit(string id, Action action) => Quits.Add((id, action));

    // One frame of dt seconds: the clock, the game's simulation, updates, the game's late work
    // (IK), late updates, then the keyboard's frame end.
    public static void Step(float dt)
    {
        Time.Advance(dt);
        Stubs.Game.Tick(dt);
        Run(Updates, "update");
        Stubs.Game.LateTick();
        Run(LateUpdates, "late update");
        Stubs.Keys.EndFrame(dt);
    }

    public static void Quit() => Run(Quits, "quit");

    // Like the engine, a throwing callback is logged and the others still run.
    private static void Run(List<(string Id, Action Run)> list, string what)
    {
        foreach (var (id, action) in list.ToArray())
        {
            try { action(); }
            catch (Exception e)
            {
                var at = e.StackTrace?.Split('\n')[0].Trim();
                Log.For(id).ErrorOnce($"{id} {what}: {e.GetType().Name}: {e.Message} {at}");
            }
        }
    }
}

public sealed partial class GameHook<T1, T2>
{
    private readonly List<Action<T1, T2>> _after = new();
    public void After(Action<T1, T2> action) => _after.Add(action);
    public void Raise(T1 first, T2 second)
    {
        foreach (var action in _after.ToArray()) action(first, second);
    }
}

// Points in the game's code that mods run after; the stand-in game raises them.
public static partial class GameHooks
{
    public static readonly GameHook<SNet_SyncManager, bool> MasterMigrationFound = new();
    public static readonly GameHook<BulletWeapon, Vector3> BulletHit = new();
}

// Hits and infection on players, offered to mods before the game applies them.
public static partial class PlayerHits
{
    private static readonly Dictionary<string, Func<PlayerAgent, float, Agent, bool>> Redirects = new();
    private static readonly Dictionary<string, Func<PlayerAgent, float, bool>> Gates = new();

    public static void Redirect(string id, Func<PlayerAgent, float, Agent, bool> take) => Redirects[id] = take;
    public static void GateInfection(string id, Func<PlayerAgent, float, bool> allow) => Gates[id] = allow;

    // True once a mod took the hit; the player then loses no health.
    public static bool Redirected(PlayerAgent player, float damage, Agent source)
    {
        foreach (var take in Redirects.Values)
            if (take(player, damage, source)) return true;
        return false;
    }

    public static bool InfectionAllowed(PlayerAgent player, float amount)
    {
        foreach (var allow in Gates.Values)
            if (!allow(player, amount)) return false;
        return true;
    }
}

// The game's session and level events. The host raises the level ones; they reach every peer
// through the net link. A master change is raised by each peer itself.
public static partial class GameEvents
{
    public static event Action MasterChanged;
    public static event Action LevelEnded;
    public static event Action CheckpointReached;
    public static event Action CheckpointReloaded;

    private static readonly NetChannel Peers = Net.Internal("ForgeCore.Events");

    static GameEvents()
    {
        Peers.OnBytes("Event", (from, body) =>
        {
            if (from == SNet.Master?.Lookup && body.Length == 1) Invoke(body[0]);
        });
        Frame.OnUpdate("ForgeCore", Peers.Pump);
    }

    public static void RaiseMasterChanged() => MasterChanged?.Invoke();
    public static void RaiseLevelEnded() => Raise(0);
    public static void RaiseCheckpointReached() => Raise(1);
    public static void RaiseCheckpointReloaded() => Raise(2);

    private static void Raise(byte kind)
    {
        if (Session.IsHost) Peers.BroadcastBytes("Event", new[] { kind });
        Invoke(kind);
    }

    private static void Invoke(byte kind)
    {
        Stubs.Screen.Say(kind switch { 0 => "level ended", 1 => "checkpoint reached", _ => "checkpoint reloaded" });
        (kind switch { 0 => LevelEnded, 1 => CheckpointReached, _ => CheckpointReloaded })?.Invoke();
    }
}
