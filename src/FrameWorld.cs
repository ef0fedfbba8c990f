/*
 * Keeps every exosuit unit of the current level, keyed by the thrower's lookup and throw id, in a
 * list for ordered iteration and a dictionary for lookup, and routes all suit traffic through
 * them. On the host, arrivals, player requests, damage and the per-frame tick change each unit's
 * record through FrameRules and broadcast the record with OrdnanceApi.SendState. Clients apply
 * only state stamped with the current master's lookup, and buffer early arrival states until the
 * matching presentation appears. Tick and LateTick drive network pumping, checkpoint sync, host
 * simulation, visuals and the local pilot each frame. The level lifecycle methods share the
 * checkpoint fields to capture, exchange and restore a snapshot that rebuilds every unit after a
 * reload.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Agents;
using Enemies;
using ForgeCore;
using ForgeOrdnance;
using UnityEngine;
using Il2CppInterop;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Player;

namespace ForgeOrdnanceFrames;

internal static class FrameWorld
{
    /// <summary>
    /// Send sets NextSend to now plus this interval, and HostTick flushes a Dirty unit only once
    /// that time has passed. Batched changes such as armor loss therefore go out at most about five
    /// times a second per unit; paths that call Send directly are not held back.
    /// </summary>
    private const float DamageSendInterval = 0.2f;

    /// <summary>
    /// Units and ById must always hold the same units. GetOrCreate, Remove, LevelCleanup and
    /// CheckpointReloaded change both together.
    /// </summary>
    private static readonly List<FrameUnit> Units = new();
    private static readonly Dictionary<(ulong, uint), FrameUnit> ById = new();
    /// <summary>
    /// Master-stamped states for units that have no entry yet, saved by OnData and consumed by
    /// Arrived. Only the latest state per key is kept.
    /// </summary>
    private static readonly Dictionary<(ulong, uint), FrameStateMessage> Pending = new();

    /// <summary>
    /// Specs known to this player, keyed by FrameSpecKey.Of. OnData uses them to build units seen
    /// only through state, and Snapshot.Restore uses them to rebuild units.
    /// </summary>
    private static readonly Dictionary<ulong, FrameSpec> Specs = [];
    internal static IReadOnlyList<FrameUnit> All => Units;
    internal static bool HasSpecs => Specs.Count > 0;
    /// <summary>
    /// A second spec with the same key replaces the earlier one.
    /// </summary>
    internal static void Known(FrameSpec spec) => Specs[FrameSpecKey.Of(spec)] = spec;
    /// <summary>
    /// Returns null when the definition key is unknown to OrdnanceApi.
    /// </summary>
    internal static string DefinitionName(uint key) =>
        OrdnanceApi.TryGetDefinition(key, out var definition) ? OrdnanceApi.DisplayName(definition).ToUpperInvariant() : null;
    /// <summary>
    /// Returns the first spec in the dictionary's enumeration order, or null when no spec is known.
    /// </summary>
    internal static FrameSpec AnySpec
    {
        get { foreach (var spec in Specs.Values) return spec; return null; }
    }
    private static float Now => Time.time;

    /// <summary>
    /// Host arrival handler. The freshness test must run before GetOrCreate, which adds the key.
    /// Overrides are then applied only to a newly created unit, so a repeated arrival for the same
    /// throw does not reset armor or ammo.
    /// </summary>
    internal static void HostArrive(OrdnanceExecution e)
    {
        var fresh = !ById.ContainsKey((e.SummonerLookup, e.ThrowId));
        var unit = GetOrCreate(e.SummonerLookup, e.ThrowId, (FrameSpec)e.Parameters);
        var r = unit.Record;
        r.DefinitionKey = e.Definition.Key;
        if (fresh)
        {
            if (e.Overrides.TryGetValue("Armor", out var armor)) r.Armor = (float)armor;
            if (e.Overrides.TryGetValue("Magazine", out var magazine)) r.Magazine = (int)magazine;
            if (e.Overrides.TryGetValue("Reserve", out var reserve)) r.Reserve = (int)reserve;
        }
        Land(r, e.Arrival);
        FrameRules.Place(r, e.Position.x, e.Position.y, e.Position.z, e.Rotation.eulerAngles.y);
        Send(unit, FrameEjection.None);
    }

    /// <summary>
    /// Plant lands straight into Idle with StateEndsAt set to now. Any other mode spends 3.5 s in
    /// Arriving: at Time.time 10 the state ends at 13.5.
    /// </summary>
    private static void Land(FrameRecord r, OrdnanceArrivalMode arrival)
    {
        r.State = arrival == OrdnanceArrivalMode.Plant ? FrameState.Idle : FrameState.Arriving;
        r.StateEndsAt = arrival == OrdnanceArrivalMode.Plant ? Now : Now + 3.5f;
    }

    /// <summary>
    /// Runs when the presentation appears, on host and clients. A client whose record has Sequence
    /// 0 has applied no state yet, so it seeds the position, yaw and landing state from the
    /// presentation.
    /// </summary>
    internal static void Arrived(OrdnancePresentation p)
    {
        var unit = GetOrCreate(p.SummonerLookup, p.ThrowId, (FrameSpec)p.Parameters);
        var r = unit.Record;
        r.DefinitionKey = p.Definition.Key;
        if (!Session.IsHost && r.Sequence == 0)
        {
            Land(r, p.Arrival);
            r.X = p.Position.x; r.Y = p.Position.y; r.Z = p.Position.z;
            r.Yaw = p.Rotation.eulerAngles.y;
        }
        // The entry is removed even when the authority check fails, so a buffered state from a
        // former master is dropped.
        if (Pending.Remove((p.SummonerLookup, p.ThrowId), out var message)
            && message.Authority == SNetwork.SNet.Master?.Lookup)
        {
            message.ApplyTo(r, Now);
        }
        // The visual is created only once per unit. Its flag is true unless the record is still
        // Arriving.
        unit.Visual ??= FrameVisual.Create(unit, r.State != FrameState.Arriving);
    }

    /// <summary>
    /// The spec is used only when the unit is created; an existing unit keeps the spec it was
    /// created with.
    /// </summary>
    private static FrameUnit GetOrCreate(ulong thrower, uint throwId, FrameSpec spec)
    {
        if (ById.TryGetValue((thrower, throwId), out var unit))
            return unit;
        unit = new FrameUnit(new FrameRecord(thrower, throwId, spec));
        ById.Add((thrower, throwId), unit);
        Units.Add(unit);
        return unit;
    }

    /// <summary>
    /// Broadcasts a unit's record as tag 1, the only tag OnData and RefreshState accept, and resets
    /// the batching state. It clears Dirty, remembers the sent shield flag for HostTick's regen
    /// check, and pushes NextSend forward. The record is stamped with the local lookup, which
    /// receivers compare with the master. When SendState returns false, RetainPending makes
    /// HostTick retry with a higher sequence.
    /// </summary>
    private static void Send(FrameUnit unit, FrameEjection ejection)
    {
        var r = unit.Record;
        // _sequenceFloor tracks the highest sequence sent or applied this level.
        // CheckpointReloaded uses it as the lower bound for restored records.
        _sequenceFloor = Math.Max(_sequenceFloor, r.Sequence);
        unit.Dirty = false;
        unit.SentShieldUp = r.ShieldUp;
        unit.NextSend = Now + DamageSendInterval;
        r.Authority = SNetwork.SNet.LocalPlayer.Lookup;
        unit.RetainPending = !OrdnanceApi.SendState(
            "frames.Exosuit",
            r.Thrower,
            r.ThrowId,
            1,
            FrameMessages.ToBytes(FrameStateMessage.From(r, Now, ejection)));
        // Ejection messages for the local player's own suit are delivered here directly rather
        // than through OnData, which returns early on the host.
        if (ejection != FrameEjection.None && LocalPilot.Unit == unit)
            LocalPilot.Ejected(ejection);
    }

    /// <summary>
    /// Rebuilds a tag-1 payload from the unit's current record while keeping the old message's
    /// sequence. The input is returned unchanged for other tags, unknown units or unreadable data.
    /// </summary>
    internal static byte[] RefreshState(ulong thrower, uint throwId, byte tag, byte[] data)
    {
        if (tag != 1) return data;
        if (!ById.TryGetValue((thrower, throwId), out var unit)
            || !FrameMessages.TryRead<FrameStateMessage>(data, out var old)) return data;
        var current = FrameStateMessage.From(unit.Record, Now, FrameEjection.None);
        current.Sequence = old.Sequence;
        return FrameMessages.ToBytes(current);
    }

    internal static void OnData(OrdnancePayloadData data)
    {
        if (data.Tag != 1)
        {
            Plugin.Logger.ErrorOnce("frames-data-tag", $"A suit message came with the tag {data.Tag}, which this version does not know.");
            return;
        }
        // The host owns the records, so it ignores state messages.
        if (Session.IsHost) return;
        if (!FrameMessages.TryRead<FrameStateMessage>(data.Data, out var state))
        {
            Plugin.Logger.ErrorOnce($"Exosuit state of {data.Data.Length} bytes does not match this version; update Forge Ordnance Frames.");
            return;
        }
        // Only state stamped with the current master's lookup is accepted. This drops messages
        // from a former host after migration.
        if (SNetwork.SNet.Master == null || state.Authority != SNetwork.SNet.Master.Lookup) return;

        if (!ById.TryGetValue((data.SummonerLookup, data.ThrowId), out var unit))
        {
            // Buffer only while arrival is still to come.
            if (!data.Replayed && state.State == (byte)FrameState.Arriving)
            {
                // The arrival payload and its presentation can arrive in
                // either order.
                Pending[(data.SummonerLookup, data.ThrowId)] = state;
                return;
            }
            // A live destroyed state for a unit never seen has nothing to show, so no unit is
            // created for it. Replayed data still creates the unit.
            if (!data.Replayed && state.State == (byte)FrameState.Destroyed) return;
            if (!Specs.TryGetValue(state.Spec, out var spec))
            {
                Plugin.Logger.ErrorOnce($"Exosuit {data.ThrowId} uses a model this player's definitions do not have; it is not shown.");
                return;
            }
            unit = GetOrCreate(data.SummonerLookup, data.ThrowId, spec);
        }
        // Taken before ApplyTo, which may clear or change the pilot. Otherwise the local pilot
        // would miss the ejection that removed it.
        var wasPilot = unit.Record.Pilot == SNetwork.SNet.LocalPlayer.Lookup && unit.Record.HasPilot;
        // When ApplyTo returns false, the state is not applied and the sequence floor is not
        // raised.
        if (!state.ApplyTo(unit.Record, Now)) return;
        _sequenceFloor = Math.Max(_sequenceFloor, state.Sequence);
        if (state.Ejection != (byte)FrameEjection.None && wasPilot)
            LocalPilot.Ejected((FrameEjection)state.Ejection);
        // True for replayed data or any non-arriving state, matching the flag Arrived derives from
        // the record.
        unit.Visual ??= FrameVisual.Create(unit, data.Replayed || state.State != (byte)FrameState.Arriving);
    }

    /// <summary>
    /// An epoch of 0 never counts, and any message from an earlier world epoch is ignored.
    /// </summary>
    private static bool Current(ulong epoch) => epoch != 0 && epoch == OrdnanceApi.WorldEpoch;

    /// <summary>
    /// Sends a client request to the host. Drive and Epoch let the host drop requests made against
    /// an older drive value or world. magazine, reserve and value are filled only by the kinds that
    /// use them.
    /// </summary>
    internal static void Request(FrameUnit unit, FrameRequestKind kind, int magazine = 0, int reserve = 0, byte value = 0)
    {
        FrameNetwork.ToHost(new FrameRequestMessage
        {
            Thrower = unit.Record.Thrower,
            ThrowId = unit.Record.ThrowId,
            Kind = (byte)kind,
            Magazine = magazine,
            Reserve = reserve,
            Epoch = OrdnanceApi.WorldEpoch,
            Drive = unit.Record.Drive,
            Value = value
        });
    }

    /// <summary>
    /// Host handler for suit requests. Out-of-range kinds, stale epochs, unknown units, unknown
    /// senders and Drive mismatches, except on Enter, are dropped silently. Rule failures are
    /// returned to the sender as FrameRejectMessage. A success calls Send at once, except Ammo,
    /// which only marks the unit Dirty.
    /// </summary>
    internal static void OnRequest(ulong sender, FrameRequestMessage m)
    {
        if (!Session.IsHost || !Current(m.Epoch)) return;
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out var unit)) return;
        var pilot = Level.PlayerByLookup(sender, out var pilotIndex);
        if (pilot == null) return;
        var r = unit.Record;
        var now = Now;
        var kind = (FrameRequestKind)m.Kind;
        if (!Enum.IsDefined(kind)) return;
        if (kind != FrameRequestKind.Enter && m.Drive != r.Drive) return;
        // Ammo reports have no player-control meaning and must keep arriving.
        var reason = kind != FrameRequestKind.Ammo && IsSeized(pilot) ? FrameRejection.Seized : FrameRejection.None;
        if (reason == FrameRejection.None)
        {
            switch (kind)
            {
                case FrameRequestKind.Enter:
                    // The 0.6 m is subtracted from the center distance: a player 2.6 m from the
                    // suit counts as 2.0 m. The third argument is true when the sender already
                    // pilots some unit.
                    reason = FrameRules.CanEnter(
                        r, Vector3.Distance(pilot.Position, new(r.X, r.Y, r.Z)) - 0.6f,
                        PilotUnit(sender) != null,
                        IsDown(pilot));
                    if (reason == FrameRejection.None)
                    {
                        FrameRules.Enter(r, sender, now);
                        // Caches the pilot agent and list index so HostPilotOf can skip a full
                        // search.
                        unit.HostPilot = pilot;
                        unit.HostPilotIndex = pilotIndex;
                        Send(unit, FrameEjection.None);
                    }
                    break;
                case FrameRequestKind.Exit:
                    reason = FrameRules.CanExit(r, sender);
                    if (reason == FrameRejection.None)
                    {
                        // The exit position keeps X, Z and yaw but snaps Y to the floor below the
                        // suit.
                        FrameRules.Exit(r, now, r.X, GroundY(r.X, r.Y, r.Z), r.Z, r.Yaw);
                        Send(unit, FrameEjection.None);
                    }
                    break;
                case FrameRequestKind.Ammo:
                    // A changed report is batched through Dirty rather than sent at once. Ammo
                    // never produces a rejection.
                    if (FrameRules.ReportAmmo(r, sender, m.Magazine, m.Reserve))
                        unit.Dirty = true;
                    return;
                case FrameRequestKind.Boost:
                    reason = FrameRules.CanBoost(r, sender, now);
                    if (reason == FrameRejection.None)
                    {
                        FrameRules.Boost(r, now);
                        Send(unit, FrameEjection.None);
                    }
                    break;
                case FrameRequestKind.Siege:
                    reason = FrameRules.CanSiege(r, sender);
                    // A permitted siege request that SetSiege reports as no change sends nothing
                    // and rejects nothing.
                    if (reason == FrameRejection.None && FrameRules.SetSiege(r, now, m.Value != 0))
                        Send(unit, FrameEjection.None);
                    break;
                default:
                    // FrameRequestKind.Rockets is a defined kind with no case here. It arrives
                    // through OnRocketRequest, so a Rockets request sent to this path lands here.
                    Plugin.Logger.ErrorOnce("frames-request-kind", $"A suit request of kind {m.Kind} has no handler.");
                    return;
            }
        }
        // Success, or a permitted request that changed nothing, needs no reply.
        if (reason == FrameRejection.None) return;
        FrameNetwork.Reject(sender, new FrameRejectMessage
        {
            Thrower = m.Thrower,
            ThrowId = m.ThrowId,
            Kind = m.Kind,
            Reason = (byte)reason
        });
    }

    /// <summary>
    /// Host handler for rocket requests. Seizure counts only when the sender is the unit's pilot. A
    /// non-finite target, or one farther than range plus 5 m from the suit, is refused as TooFar;
    /// with Range 40 a target 45.1 m away is refused. The range check is skipped when the spec has
    /// no rockets.
    /// </summary>
    internal static void OnRocketRequest(ulong sender, FrameRocketMessage m)
    {
        if (!Session.IsHost || !Current(m.Epoch)) return;
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out var unit)) return;
        var r = unit.Record;
        if (m.Drive != r.Drive) return;
        var target = new Vector3(m.TargetX, m.TargetY, m.TargetZ);
        var seized = HostPilotOf(unit);
        FrameRejection reason;
        if (seized != null && r.Pilot == sender && IsSeized(seized))
            reason = FrameRejection.Seized;
        else if (!float.IsFinite(m.TargetX) || !float.IsFinite(m.TargetY) || !float.IsFinite(m.TargetZ)
            || (r.Spec.Rockets != null && Vector3.Distance(target, new(r.X, r.Y, r.Z)) > r.Spec.Rockets.Range + 5))
            reason = FrameRejection.TooFar;
        else
            reason = FrameRules.Rockets(r, sender, Now);
        if (reason != FrameRejection.None)
        {
            FrameNetwork.Reject(sender, new FrameRejectMessage
            {
                Thrower = m.Thrower, ThrowId = m.ThrowId, Kind = (byte)FrameRequestKind.Rockets, Reason = (byte)reason
            });
            return;
        }
        // Random.Range with integers excludes the maximum, so the seed spans 0 to 65535 and fits a
        // ushort. The host picks it so every receiver launches with the same seed.
        m.Seed = (ushort)UnityEngine.Random.Range(0, 65536);
        m.Epoch = OrdnanceApi.WorldEpoch;
        // State goes out before the launch broadcast, so the record changes from
        // FrameRules.Rockets are sent first.
        Send(unit, FrameEjection.None);
        FrameNetwork.RocketLaunch(m);
    }

    internal static void OnRocketLaunch(ulong sender, FrameRocketMessage m)
    {
        // Launches are accepted only from the current master and only for the current world epoch.
        if (SNetwork.SNet.Master == null || sender != SNetwork.SNet.Master.Lookup || !Current(m.Epoch)) return;
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out var unit)) return;
        Launched(unit, m);
    }

    private static void Launched(FrameUnit unit, FrameRocketMessage m)
    {
        var now = Now;
        FrameRockets.Launch(unit, m, now);
        LocalPilot.RocketsLaunched(unit, now);
    }

    internal static void OnReject(ulong sender, FrameRejectMessage m)
    {
        // Rejections count only when they come from the current master.
        if (SNetwork.SNet.Master == null || sender != SNetwork.SNet.Master.Lookup) return;
        LocalPilot.Refused((FrameRequestKind)m.Kind, (FrameRejection)m.Reason);
    }

    internal static void OnFire(ulong sender, FrameFireMessage m)
    {
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out var unit)) return;
        // Shot and bump effects are shown only when the sender is the unit's pilot and the unit is
        // Piloted. They change only the visual.
        if (unit.Record.Pilot != sender || unit.Record.State != FrameState.Piloted) return;
        unit.Visual?.Shots(m.Shots, new(m.OriginX, m.OriginY, m.OriginZ), new(m.TargetX, m.TargetY, m.TargetZ));
    }

    internal static void OnBump(ulong sender, FrameBumpMessage m)
    {
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out var unit)) return;
        if (unit.Record.Pilot != sender || unit.Record.State != FrameState.Piloted) return;
        unit.Visual?.Bash(new(m.X, m.Y, m.Z), new(m.DirX, 0, m.DirZ));
    }

    /// <summary>
    /// Linear scan that returns the first unit piloted by the lookup. A lookup of 0 never matches.
    /// </summary>
    internal static FrameUnit PilotUnit(ulong lookup)
    {
        if (lookup == 0) return null;
        for (var i = 0; i < Units.Count; i++)
        {
            var r = Units[i].Record;
            if (r.HasPilot && r.Pilot == lookup) return Units[i];
        }
        return null;
    }

    /// <summary>
    /// Host damage path. The hit report goes to the pilot before damage is applied. When
    /// FrameRules.Damage returns true, the record is moved to the pilot's position on the floor
    /// below and sent with a Destroyed ejection. A plain armor change is batched. The result is
    /// always true.
    /// </summary>
    internal static bool HostDamage(FrameUnit unit, PlayerAgent pilot, float damage, Agent source)
    {
        var r = unit.Record;
        var armorBefore = r.Armor;
        SendHit(unit, From(source), damage, false);
        if (FrameRules.Damage(r, damage, Now))
        {
            ClearHostPilot(unit);
            var at = pilot.Position;
            FrameRules.Place(r, at.x, GroundY(at.x, at.y, at.z), at.z, Yaw(pilot));
            Send(unit, FrameEjection.Destroyed);
            FrameRepel.Wrecked(pilot, at);
        }
        else if (r.Armor != armorBefore)
        {
            unit.Dirty = true;
        }
        return true;
    }

    internal static FrameUnit ShelterFor(Vector3 target, Agent source)
    {
        // Only enemy sources are checked; a null, collected or non-enemy source gets no shelter.
        var enemy = source == null || source.WasCollected ? null : source.TryCast<EnemyAgent>();
        return enemy != null ? ShelterFor(target, enemy.Position) : null;
    }

    /// <summary>
    /// Returns the first unit in list order whose barrier, centred on its pilot's position,
    /// FrameRules.Shelters reports as covering target from s.
    /// </summary>
    internal static FrameUnit ShelterFor(Vector3 target, Vector3 s)
    {
        for (var i = 0; i < Units.Count; i++)
        {
            var unit = Units[i]; var r = unit.Record; var pilot = DomePilot(unit);
            if (pilot == null) continue;
            var at = pilot.Position;
            if (FrameRules.Shelters(r, at.x, at.y, at.z, target.x, target.y, target.z, s.x, s.y, s.z))
                return unit;
        }
        return null;
    }

    /// <summary>
    /// A unit with no pilot or no barrier up yields null. The host uses the cached pilot lookup;
    /// clients search by lookup.
    /// </summary>
    internal static PlayerAgent DomePilot(FrameUnit unit)
    {
        var r = unit.Record;
        return r.HasPilot && FrameRules.BarrierUp(r)
            ? (Session.IsHost ? HostPilotOf(unit) : Level.PlayerByLookup(r.Pilot))
            : null;
    }

    /// <summary>
    /// NaN in X and Z marks an unknown source. SendHit copies only X and Z into the hit message.
    /// </summary>
    internal static Vector3 From(Agent source) => source == null || source.WasCollected
        ? new(float.NaN, 0, float.NaN) : source.Position;

    /// <summary>
    /// The hit report goes to the pilot only when onPilot is set. A ShieldHit that returns true is
    /// sent at once; any other shield damage is batched.
    /// </summary>
    internal static void HostShield(FrameUnit unit, float damage, Vector3 from, bool onPilot)
    {
        if (onPilot) SendHit(unit, from, damage, true);
        if (FrameRules.ShieldHit(unit.Record, damage, Now)) Send(unit, FrameEjection.None);
        else unit.Dirty = true;
    }

    /// <summary>
    /// Hit reports go only to a piloted unit's pilot. When the local player is that pilot, the
    /// report is handled directly instead of over the network.
    /// </summary>
    private static void SendHit(FrameUnit unit, Vector3 at, float damage, bool shielded)
    {
        var r = unit.Record;
        if (!r.HasPilot) return;
        var message = new FrameHitMessage { Thrower = r.Thrower, ThrowId = r.ThrowId, SourceX = at.x, SourceZ = at.z, Damage = damage, Shielded = shielded ? (byte)1 : (byte)0 };
        if (SNetwork.SNet.LocalPlayer != null && r.Pilot == SNetwork.SNet.LocalPlayer.Lookup)
            LocalPilot.Hit(unit, message);
        else
            FrameNetwork.Hit(r.Pilot, message);
    }

    internal static void OnHit(ulong sender, FrameHitMessage m)
    {
        // Hit reports are accepted only from the current master.
        if (SNetwork.SNet.Master == null || sender != SNetwork.SNet.Master.Lookup) return;
        if (ById.TryGetValue((m.Thrower, m.ThrowId), out var unit)) LocalPilot.Hit(unit, m);
    }

    // ---- frame tick ---------------------------------------------------------------

    internal static void Tick()
    {
        // Pumping first lets messages received since the last frame apply before checkpoint sync,
        // simulation and visuals run.
        FrameNetwork.Pump();
        var now = Now;
        SyncCheckpoint();
        if (_restorePending)
        {
            // A reload that found an incomplete snapshot is retried here each frame until the
            // snapshot completes.
            if (Snapshot.IsComplete) CheckpointReloaded();
        }
        if (Session.IsHost) HostTick(now);
        if (Units.Count > 0)
            for (var i = 0; i < Units.Count; i++)
                if (Units[i].Visual is { } v)
                {
                    // A visual that throws is destroyed and detached, but its unit stays
                    // registered and keeps being simulated and synced.
                    try { v.Tick(now); }
                    catch (System.Exception exception)
                    {
                        Plugin.Logger.ErrorOnce($"Exosuit presentation failed and was removed: {exception}");
                        v.Destroy(); Units[i].Visual = null;
                    }
                }
        if (!Session.IsHost) ClientExpire(now);
        BarrierProjectiles.Tick();
        FrameRockets.Tick(now);
        LocalPilot.Tick(now);
    }

    internal static void LateTick()
    {
        // Runs before visuals so a republish scheduled by AuthorityChanged or CheckpointReloaded
        // goes out once its frame arrives.
        PublishAuthority();
        var now = Now;
        for (var i = 0; i < Units.Count; i++) Units[i].Visual?.LateTick(now);
        LocalPilot.LateTick(now);
    }

    internal static void HandsSolved(nint syncIK) { for (var i = 0; i < Units.Count; i++) Units[i].Visual?.HandsSolved(syncIK); }

    /// <summary>
    /// Iterates backwards so Remove(i) does not skip the next unit. A state change from
    /// FrameRules.Tick is sent at once, and a unit flagged for removal is removed before any other
    /// step runs.
    /// </summary>
    private static void HostTick(float now)
    {
        for (var i = Units.Count - 1; i >= 0; i--)
        {
            var unit = Units[i];
            var r = unit.Record;
            if (FrameRules.Tick(r, now, out var remove))
            {
                // A unit that lost its pilot during the rules tick also drops its cached host
                // pilot.
                if (!r.HasPilot) ClearHostPilot(unit);
                Send(unit, FrameEjection.None);
            }
            if (remove) { Remove(i); continue; }
            if (r.State != FrameState.Destroyed && FrameRules.RegenShield(r, now, Time.deltaTime))
            {
                // The not-up state was already sent by ShieldHit's expiry.
                // Sending every repaired sub-integer tick would put a state
                // message back on the hot path and cancel batching.
                if (r.Shield >= r.Spec.Shield.Capacity || r.ShieldUp != unit.SentShieldUp)
                    Send(unit, FrameEjection.None);
                else unit.Dirty = true;
            }
            if (r.HasPilot) HostWatchPilot(unit, now);
            // Dirty units flush once NextSend has passed. Otherwise, a unit whose last SendState
            // failed is retried on the same interval.
            if (unit.Dirty && now >= unit.NextSend)
            {
                Send(unit, FrameEjection.None);
            }
            else if (unit.RetainPending && now >= unit.NextSend)
            {
                // The sequence is raised so the retried message carries a number above the failed
                // one.
                r.Sequence++;
                Send(unit, FrameEjection.None);
            }
        }
    }

    /// <summary>
    /// Casts from half a metre above y down to 60 m. On a miss, the original y is kept: a suit at y
    /// 3 with floor at 1.2 gets 1.2.
    /// </summary>
    private static float GroundY(float x, float y, float z)
        => Level.FloorBelow(new(x, y + .5f, z), 60f, out var hit) ? hit.point.y : y;

    /// <summary>
    /// Host check of a piloted unit each tick. A missing pilot ejects with PilotLeft, and a downed
    /// pilot ejects with PilotDown; both snap the exit to the floor. FrameRules.Interrupted ejects
    /// with PilotTaken at the current height. Each ejection returns at once. While Piloted, the
    /// record follows the pilot and fires repel every 0.25 s when the barrier is up.
    /// </summary>
    private static void HostWatchPilot(FrameUnit unit, float now)
    {
        var r = unit.Record;

        var pilot = HostPilotOf(unit);
        if (pilot == null) { FrameRules.Eject(r, r.X, GroundY(r.X, r.Y, r.Z), r.Z, r.Yaw); ClearHostPilot(unit); Send(unit, FrameEjection.PilotLeft); return; }

        var at = pilot.Position;
        if (r.State == FrameState.Piloted)
        {
            var yaw = Yaw(pilot);
            // The record is placed 0.3 m behind the pilot along the pilot's yaw, taking the
            // pilot's height.
            FrameSequence.Ahead(at.x, at.z, yaw, -0.3f,
                out var x, out var z);
            r.X = x; r.Y = at.y; r.Z = z; r.Yaw = yaw;
        }

        if (IsDown(pilot)) { FrameRules.Eject(r, r.X, GroundY(r.X, r.Y, r.Z), r.Z, r.Yaw); ClearHostPilot(unit); Send(unit, FrameEjection.PilotDown); return; }

        var seized = IsSeized(pilot);
        if (FrameRules.Interrupted(r, seized, at.x, at.y, at.z))
        { FrameRules.Eject(r, r.X, r.Y, r.Z, r.Yaw); ClearHostPilot(unit); Send(unit, FrameEjection.PilotTaken); return; }
        if (r.State != FrameState.Piloted) return;
        if (FrameRules.BarrierUp(r) && now >= unit.NextRepel)
        {
            unit.NextRepel = now + 0.25f;
            FrameRepel.Host(unit, pilot, now);
        }
    }

    /// <summary>
    /// Clients remove destroyed units once StateEndsAt has passed. The host removes units through
    /// the remove flag from FrameRules.Tick.
    /// </summary>
    private static void ClientExpire(float now)
    {
        for (var i = Units.Count - 1; i >= 0; i--)
            if (Units[i].Record.State == FrameState.Destroyed && now >= Units[i].Record.StateEndsAt)
                Remove(i);
    }

    private static void Remove(int index)
    {
        var unit = Units[index];
        unit.Visual?.Destroy();
        unit.Visual = null;
        ClearHostPilot(unit);
        Units.RemoveAt(index);
        ById.Remove((unit.Record.Thrower, unit.Record.ThrowId));
        // Only the host clears the stored ordnance state.
        if (Session.IsHost) OrdnanceApi.ClearState(
            "frames.Exosuit", unit.Record.Thrower, unit.Record.ThrowId);
    }

    // ---- level lifecycle ----------------------------------------------------------

    internal static void LevelEntered()
    {
        // The host starts the level with an empty captured snapshot and publishes it. Every peer
        // then runs AuthorityChanged to schedule the first sync.
        _inLevel = true;
        _checkpointDue = true;
        if (Session.IsHost)
        {
            Snapshot.Capture([], Now);
            PublishCheckpoint();
        }
        AuthorityChanged();
    }

    internal static void MigrationCompleted() => AuthorityChanged();

    /// <summary>
    /// Ignored outside a level. Drops any partly received snapshot and its source, marks a
    /// checkpoint sync as due, and clears cached host pilots so HostPilotOf searches again. The
    /// republish is deferred to the next frame.
    /// </summary>
    internal static void AuthorityChanged()
    {
        if (!_inLevel) return;
        Snapshot.CancelIncoming();
        _checkpointSource = 0;
        _checkpointDue = true;
        foreach (var unit in Units) ClearHostPilot(unit);
        _republishFrame = UnityEngine.Time.frameCount + 1;
    }

    private static void PublishAuthority()
    {
        // -1 means nothing is scheduled. Without a master the schedule is kept and retried next
        // frame.
        if (_republishFrame < 0 || UnityEngine.Time.frameCount < _republishFrame) return;
        var author = SNetwork.SNet.Master?.Lookup ?? 0;
        if (author == 0) return;
        _republishFrame = -1;
        if (Session.IsHost)
        {
            // The host resends every unit stamped with its own lookup and republishes the
            // snapshot; a client asks the master for its snapshot.
            foreach (var unit in Units)
                Send(unit, FrameEjection.None);
            PublishCheckpoint();
        }
        else RequestCheckpoint(author);
    }

    /// <summary>
    /// Kind 0 is a snapshot request. It reports this peer's revision, and a Count of -1 when the
    /// local snapshot is incomplete.
    /// </summary>
    private static void RequestCheckpoint(ulong to)
    {
        Snapshot.CancelIncoming();
        _checkpointSource = 0;
        FrameNetwork.Checkpoint(new FrameCheckpointMessage
        {
            Kind = 0,
            Revision = Snapshot.Revision,
            Count = Snapshot.IsComplete ? Snapshot.Count : -1,
        }, to);
    }

    /// <summary>
    /// Consumes _checkpointDue once a master exists. A client always requests from the master; the
    /// host requests only when its own snapshot is incomplete.
    /// </summary>
    private static void SyncCheckpoint()
    {
        if (!_inLevel || SNetwork.SNet.Master == null || !_checkpointDue) return;
        _checkpointDue = false;
        if (!Session.IsHost)
        {
            RequestCheckpoint(SNetwork.SNet.Master.Lookup);
            return;
        }
        if (!Snapshot.IsComplete) RequestCheckpoint(0);
    }

    /// <summary>
    /// When a peer finishes syncing, the host sends it a complete snapshot. A client marks a sync
    /// as due only when the synced peer is the master.
    /// </summary>
    internal static void PeerSynced(ulong peer)
    {
        if (!_inLevel) return;
        if (Session.IsHost)
        {
            if (Snapshot.IsComplete) PublishCheckpoint(peer);
        }
        else if (SNetwork.SNet.Master?.Lookup == peer) _checkpointDue = true;
    }

    /// <summary>
    /// Kind 0 requests are answered only from a complete snapshot and only to known players. A
    /// client answers only the master, and the host skips a requester reporting a complete snapshot
    /// at the same revision. Transfer kinds are taken only from a known player: by the host only
    /// while its snapshot is incomplete, and by a client only from the master.
    /// </summary>
    internal static void OnCheckpoint(ulong sender, FrameCheckpointMessage message)
    {
        if (!_inLevel) return;
        if (message.Kind == 0)
        {
            if (!SNetwork.SNet.TryGetPlayer(sender, out _) || !Snapshot.IsComplete) return;
            if (!Session.IsHost) { if (SNetwork.SNet.Master?.Lookup != sender) return; }
            else if (message.Count >= 0 && message.Revision == Snapshot.Revision) return;
            PublishCheckpoint(sender);
            return;
        }
        if (SNetwork.SNet.Master == null || !SNetwork.SNet.TryGetPlayer(sender, out _)) return;
        if (Session.IsHost ? Snapshot.IsComplete : sender != SNetwork.SNet.Master.Lookup) return;
        // Start accepts only a newer generation and accepts one verified source
        // until that generation succeeds or the retry supersedes it.
        if (message.Kind == 1)
        {
            if (message.Revision < Snapshot.Revision
                || (_checkpointSource != 0 && _checkpointSource != sender)) return;
            _checkpointSource = sender;
        }
        // Middle transfer messages from any sender other than the accepted source are ignored.
        if (_checkpointSource != sender) return;
        Snapshot.Receive(message);
        // Kind 3 ends the transfer. A host whose snapshot is now complete republishes it.
        if (message.Kind == 3)
        {
            _checkpointSource = 0;
            if (Snapshot.IsComplete && Session.IsHost) PublishCheckpoint(0);
        }
    }

    private static void PublishCheckpoint(ulong to = 0)
    {
        // Sends every message from Snapshot.Messages in order to the given recipient value.
        foreach (var message in Snapshot.Messages()) FrameNetwork.Checkpoint(message, to);
    }

    /// <summary>
    /// Resets all level state. Each external cleanup runs through Step, so one failure does not
    /// stop the rest; Snapshot.Clear is called directly.
    /// </summary>
    internal static void LevelCleanup()
    {
        _inLevel = false;
        _sequenceFloor = 0;
        _republishFrame = -1;
        _checkpointDue = false;
        _checkpointSource = 0;
        _restorePending = false;
        Step("local pilot", LocalPilot.LevelCleanup);
        for (var i = Units.Count - 1; i >= 0; i--)
        {
            if (Units[i].Visual is { } v) Step("suit visual", v.Destroy);
            Units[i].Visual = null;
            ClearHostPilot(Units[i]);
        }
        Units.Clear(); ById.Clear(); Pending.Clear();
        Step("repel", FrameRepel.Clear);
        Step("barrier-projectiles", BarrierProjectiles.Clear);
        Step("rockets", FrameRockets.Clear);
        Step("audio", FrameAudio.Clear);
        Snapshot.Clear();
        Step("network", FrameNetwork.Reset);
    }

    private static void Step(string what, Action action)
    {
        // Exceptions are logged once and swallowed.
        try { action(); }
        catch (Exception exception) { Plugin.Logger.ErrorOnce($"Exosuit level cleanup step '{what}' failed: {exception}"); }
    }

    private static void ClearHostPilot(FrameUnit unit)
    {
        // An index of -1 makes HostPilotOf fall back to a full search.
        unit.HostPilot = null;
        unit.HostPilotIndex = -1;
    }

    internal static void CheckpointReached()
    {
        // A client discards its snapshot and asks the master for a fresh one on the next sync.
        if (!Session.IsHost) { Snapshot.Invalidate(); _checkpointDue = true; return; }
        var records = new List<FrameRecord>();
        foreach (var unit in Units) records.Add(unit.Record);

        // The host captures every live record and publishes the new snapshot.
        Snapshot.Capture(records, Now);
        PublishCheckpoint();
    }

    /// <summary>
    /// Clears rockets, the network and the local pilot before anything else. With an incomplete
    /// snapshot, the live units are kept and the restore retries from Tick. Otherwise, every unit
    /// is replaced by records from Snapshot.Restore, whose sequence floor is the highest sequence
    /// seen. The host then schedules a republish for the next frame.
    /// </summary>
    internal static void CheckpointReloaded()
    {
        FrameRockets.Clear();
        FrameNetwork.Reset(); LocalPilot.Release("checkpoint reload", keepView: false);
        MechGun.AfterReload(Now);
        if (!Snapshot.IsComplete)
        {
            _restorePending = true;
            _checkpointDue = true;
            Plugin.Logger.ErrorOnce("Exosuit checkpoint snapshot is incomplete; recovery is waiting for resynchronization without replacing suits.");
            return;
        }
        _restorePending = false;

        var floor = _sequenceFloor;
        foreach (var unit in Units) floor = Math.Max(floor, unit.Record.Sequence);
        var records = Snapshot.Restore(Specs, Now, floor);
        foreach (var unit in Units)
        {
            ClearHostPilot(unit);
            unit.Visual?.Destroy();
            // The host clears the stored state of each old unit before the restored units replace
            // it.
            if (Session.IsHost) OrdnanceApi.ClearState(
                "frames.Exosuit",
                unit.Record.Thrower,
                unit.Record.ThrowId);
        }
        Units.Clear(); ById.Clear(); Pending.Clear();
        FrameRepel.Clear();
        BarrierProjectiles.Clear();

        foreach (var record in records)
        {
            // Client records restart at Sequence 0. The host keeps the numbers Restore assigned
            // from the floor.
            if (!Session.IsHost) record.Sequence = 0;
            var unit = new FrameUnit(record);
            Units.Add(unit);
            ById.Add((record.Thrower, record.ThrowId), unit);
            // Restored visuals are created with the flag true, the same flag arrival uses for a
            // suit that is not Arriving.
            unit.Visual = FrameVisual.Create(unit, true);
        }
        if (Session.IsHost) _republishFrame = UnityEngine.Time.frameCount + 1;
    }

    // ---- shared rules helpers -----------------------------------------------------

    private static PlayerAgent HostPilotOf(FrameUnit unit)
    {
        // A pilot of 0, or no player list, clears the cache. The cached agent is reused only if it
        // still matches the lookup and the list slot at its index still holds the same native
        // pointer; otherwise the cache is refreshed from a full search.
        var pilot = unit.Record.Pilot;
        if (pilot == 0) { ClearHostPilot(unit); return null; }
        var players = PlayerManager.PlayerAgentsInLevel;
        if (players == null) { ClearHostPilot(unit); return null; }
        var cached = unit.HostPilot;
        var cachedIndex = unit.HostPilotIndex;
        if (Level.IsPlayer(cached, pilot) && cachedIndex >= 0 && cachedIndex < players.Count)
        {
            var item = players[cachedIndex];
            if (Level.IsPlayer(item, pilot) && item.Pointer == cached.Pointer) return cached;
        }
        var found = Level.PlayerByLookup(pilot, out var index);
        unit.HostPilot = found;
        unit.HostPilotIndex = found == null ? -1 : index;
        return found;
    }

    internal static bool IsDown(PlayerAgent agent)
        => !agent.Alive || (agent.Locomotion != null && agent.Locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed);

    internal static bool IsSeized(PlayerAgent agent)
    {
        if (agent.Locomotion is { } loco)
        {
            var state = loco.m_currentStateEnum;
            // These locomotion states count as seized. An agent with no locomotion is never
            // seized.
            return state == PlayerLocomotion.PLOC_State.ScanMode
                || state is PlayerLocomotion.PLOC_State.GetReboundedByHolkin
                    or PlayerLocomotion.PLOC_State.HolkinExecuteNova
                || state is PlayerLocomotion.PLOC_State.MovingHeavy
                    or PlayerLocomotion.PLOC_State.BlackHoleInvestigate;
        }
        return false;
    }

    internal static float Yaw(PlayerAgent agent)
    {
        // The forward vector is flattened onto the ground plane. When the look is nearly vertical,
        // with squared length under 1e-4, the yaw is 0.
        var look = agent.Rotation * Vector3.forward;
        look.y = 0;
        return look.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(look).eulerAngles.y : 0;
    }

    /// <summary>
    /// True between LevelEntered and LevelCleanup; checkpoint and authority handlers do nothing
    /// outside it.
    /// </summary>
    private static bool _inLevel;
    private static uint _sequenceFloor;
    /// <summary>
    /// The frame from which PublishAuthority sends, or -1 when nothing is scheduled.
    /// </summary>
    private static int _republishFrame = -1;
    /// <summary>
    /// Set when a checkpoint sync is needed and consumed by SyncCheckpoint.
    /// </summary>
    private static bool _checkpointDue;
    /// <summary>
    /// Lookup of the peer whose snapshot transfer is being accepted, or 0 for none.
    /// </summary>
    private static ulong _checkpointSource;
    /// <summary>
    /// Set while a reload waits for a complete snapshot.
    /// </summary>
    private static bool _restorePending;
    private static readonly FrameCheckpoint Snapshot = new();
}
