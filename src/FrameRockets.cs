/*
 * Launch checks that a suit has rockets and a finite target, plays the salvo effects and queues
 * one Rocket per tube in the shared Flying slots, each with a seeded horizontal spread and start
 * delay. Tick is called with the current time and walks the live slots. Once a rocket's start has
 * passed, its first move re-aims it from the tube and fires the pod, and later moves carry a
 * pooled body along a sine arc. When progress reaches 1, Land returns the body to its round's pool
 * and plays the blast, and damage depends on the host flag. Clear destroys every body and resets
 * both stores.
 */
using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeOrdnanceFrames;

// Rockets are pooled bodies moved along an arc; the damage is dealt only when one lands.
internal static class FrameRockets
{
    /// <summary>
    /// Slot-indexed store scanned by Tick and Clear up to Capacity. The same Capacity sizes each
    /// round's body pool, so a round can draw as many bodies as there are slots.
    /// </summary>
    private static readonly FrameRocketFlights<Rocket> Flying = new FrameRocketFlights<Rocket>();

    // One pool of bodies per round name.
    private static readonly Dictionary<string, Pool<GameObject>> Spare = new Dictionary<string, Pool<GameObject>>(StringComparer.Ordinal);

    // A suit without rockets or a non-finite target is rejected; otherwise one shot per tube of the salvo is queued.
    internal static void Launch(FrameUnit unit, FrameRocketMessage m, float now)
    {
        var r = unit.Record.Spec.Rockets;
        if (r == null)
        {
            Plugin.Logger.ErrorOnce($"Exosuit rockets: suit {unit.Record.ThrowId} has no rockets; launch ignored.");
            return;
        }
        if (!float.IsFinite(m.TargetX) || !float.IsFinite(m.TargetY) || !float.IsFinite(m.TargetZ))
        {
            Plugin.Logger.ErrorOnce($"Exosuit rockets: suit {unit.Record.ThrowId} received a non-finite target; launch ignored.");
            return;
        }
        var pod = unit.Visual?.RocketPod;
        if (pod != null)
            pod.Salvo(now);
        var to = new Vector3(m.TargetX, m.TargetY, m.TargetZ);
        var from0 = Origin(unit, 0);
        // True only when the suit has a pilot and that pilot is the local player, because 0 means
        // no pilot. A missing local player yields a null lookup, which never equals the pilot.
        var piloted = unit.Record.Pilot != 0UL && unit.Record.Pilot == SNetwork.SNet.LocalPlayer?.Lookup;
        FrameAudio.PlayAt(FrameSound.Rocket, FrameAudio.Identity(unit), from0, AudioKit.DimensionAt(from0, true), piloted);
        for (var i = 0; i < r.Salvo; i++)
        {
            // The offset dx, dz and the extra start delay come from the message seed and the tube
            // index, and the offset only moves the target horizontally.
            FrameRules.RocketShot(m.Seed, i, r.Spread, out var dx, out var dz, out var start);
            var rocket = new Rocket
            {
                Start = now + start,
                Damage = r.Damage,
                Radius = r.Radius,
                Speed = r.Speed,
                Index = i,
                Unit = unit,
                Round = r.Launcher.Round,
                To = to + new Vector3(dx, 0f, dz),
            };
            // This first aim uses the tube's position at launch time. Tick aims again when the
            // shot actually leaves the tube.
            Aim(ref rocket, Origin(unit, i));
            Flying.Add(rocket);
        }
    }

    // Moves every rocket in flight along its arc and lands the ones whose flight is over.
    internal static void Tick(float now)
    {
        if (Flying.Count == 0)
            return;
        for (var slot = 0; slot < Flying.Capacity; slot++)
        {
            if (!Flying.IsLive(slot))
                continue;
            ref var rocket = ref Flying.At(slot);
            if (now < rocket.Start)
                continue;

            // Flight progress from 0 to 1: with Start 10, Duration 2 and now 11, u is 0.5, the top
            // of the arc.
            var u = (now - rocket.Start) / rocket.Duration;
            // The landing check comes before the firing check. A rocket not ticked at all until
            // its whole duration had passed lands at once, without firing or drawing a body.
            if (u >= 1f)
            {
                Land(slot, ref rocket);
                continue;
            }

            if (!rocket.Fired)
            {
                rocket.Fired = true;
                var firePod = rocket.Unit.Visual?.RocketPod;
                // The arc is fixed again from the tube's current position when the shot leaves it.
                Aim(ref rocket, Origin(rocket.Unit, rocket.Index));
                // Restarting the clock at the firing tick gives the rocket its full new Duration,
                // however late this tick came after the scheduled start.
                rocket.Start = now;
                u = 0f;
                if (firePod != null)
                    firePod.Fire(rocket.Index);
                FrameFx.Backblast(rocket.From, -(firePod?.Facing(rocket.Index) ?? (rocket.To - rocket.From).normalized));
            }

            // The body is taken lazily. When none can be had, the rocket is not drawn this tick
            // but still keeps time and lands, and Take is tried again on the next tick.
            if (rocket.Body == null || rocket.Body.WasCollected)
                rocket.Body = Take(rocket.Round, rocket.From);
            if (rocket.Body == null)
                continue;

            var at = Point(in rocket, u);
            // Two samples along the arc give the body its heading.
            var ahead = Point(in rocket, Math.Min(1f, u + 0.02f));
            var forward = ahead - at;
            FrameFx.RocketTrail(ref rocket.Trail, at);
            rocket.Body.transform.SetPositionAndRotation(at,
                forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : rocket.Body.transform.rotation);
        }
    }

    private static Vector3 Origin(FrameUnit unit, int index)
    {
        var pod = unit.Visual?.RocketPod;
        // With no pod visual, shots start 2.2 above the suit's recorded position.
        return pod?.Origin(index) ?? new Vector3(unit.Record.X, unit.Record.Y + 2.2f, unit.Record.Z);
    }

    // Fixes the shot's duration and arc height from the distance to its end point.
    private static void Aim(ref Rocket r, Vector3 from)
    {
        var distance = Vector3.Distance(from, r.To);
        r.From = from;
        // The 0.05 floor keeps Tick's division valid when the target sits at the origin. At
        // distance 40 and speed 20 the duration is 2 s. The arc is 8% of the distance capped at 3,
        // so 40 gives 3.2 capped to 3, and 20 gives 1.6.
        r.Duration = Math.Max(0.05f, distance / r.Speed);
        r.Arc = Math.Min(3f, distance * 0.08f);
    }

    /// <summary>
    /// Sin(u·π) is 0 at u = 0 and u = 1 and 1 at u = 0.5. The rocket therefore leaves exactly at
    /// From, lands exactly at To and peaks Arc above the midpoint of the straight line.
    /// </summary>
    private static Vector3 Point(in Rocket r, float u) =>
        Vector3.Lerp(r.From, r.To, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * r.Arc);

    private static void Land(int slot, ref Rocket r)
    {
        // Settle gets whether this session is host, and its result decides below whether damage is
        // dealt.
        var host = Flying.Settle(slot, Session.IsHost);
        try
        {
            FrameFx.RocketTrail(ref r.Trail, r.To);
            FrameFx.TrailEnd(ref r.Trail);
            var body = r.Body;
            if (body != null && !body.WasCollected)
                Give(r.Round, body);
            r.Body = null;
            PlayExplosion(r.To);
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce($"Exosuit rocket landing presentation failed: {ex}");
        }
        finally
        {
            // Damage is placed in finally so that it still runs when the trail, pool or blast
            // presentation throws.
            if (host)
                Explode(r.To, r.Radius, r.Damage);
        }
    }

    /// <summary>
    /// Exceptions are logged once and kept here, so a failed Combat.Explode does not escape Land
    /// and Tick.
    /// </summary>
    private static void Explode(Vector3 point, float radius, float damage)
    {
        try
        {
            Combat.Explode(point, radius, damage);
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce($"Exosuit rocket explosion failed: {ex}");
        }
    }

    private static void PlayExplosion(Vector3 point)
    {
        FrameAudio.PlayAlone(FrameSound.RocketBlast, point);
        FrameFx.RocketExplosion(point);
    }

    // A body is taken from the pool of its round; one the engine destroyed is discarded, and a pool that runs
    // dry draws nothing.
    private static GameObject Take(string round, Vector3 at)
    {
        // Each round gets its own pool on first use, with Make as factory. Bodies are activated
        // when taken and deactivated when returned.
        if (!Spare.TryGetValue(round, out var pool))
            Spare[round] = pool = Pool.Create<GameObject>(
                Flying.Capacity, () => Make(round), body => body.SetActive(true), body => body.SetActive(false));

        try
        {
            // Destroyed bodies are discarded until a living one is found, and that body is placed
            // at the shot's start. If Make throws, such as for a missing prop, the catch logs it
            // and the rocket goes undrawn.
            while (pool.TryTake(out var body))
            {
                if (body.WasCollected)
                {
                    pool.Discard(body);
                    continue;
                }
                body.transform.position = at;
                return body;
            }
            Plugin.Logger.ErrorOnce(
                $"Exosuit rockets: all {pool.Capacity} bodies of round '{round}' are in the air; this rocket is not drawn.");
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce($"Exosuit rockets: a body of round '{round}' could not be made: {ex}");
        }
        return null;
    }

    private static GameObject Make(string round)
    {
        var body = FrameAssets.SpawnProp(round, Vector3.zero, Quaternion.identity)
            ?? throw new InvalidOperationException("the prop is missing");
        body.name = "ForgeOrdnanceFrames.Rocket";
        // The true argument includes inactive child renderers, so none of them casts shadows.
        foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return body;
    }

    private static void Give(string round, GameObject body)
    {
        // A body goes back only if a pool for its round still exists.
        if (Spare!.TryGetValue(round, out var pool))
            pool.Return(body);
    }

    // Every body goes: the ones in flight with their trails, and the spares of every round.
    internal static void Clear()
    {
        // Ends trails and destroys bodies of rockets still in flight, then destroys the spares of
        // every pool. Pools and slots are emptied only after that, so later Launch and Take calls
        // start from scratch.
        for (var slot = 0; slot < Flying.Capacity; slot++)
        {
            if (!Flying.IsLive(slot))
                continue;
            ref var r = ref Flying.At(slot);
            FrameFx.TrailEnd(ref r.Trail);
            if (r.Body != null && !r.Body.WasCollected)
                Object.Destroy(r.Body);
        }
        foreach (var pool in Spare.Values)
            pool.Drain(spare =>
            {
                if (spare != null && !spare.WasCollected)
                    Object.Destroy(spare);
            });
        Spare.Clear();
        Flying.Reset();
    }

    // What is needed to fly and settle one rocket.
    private struct Rocket
    {
        internal float Start;
        internal float Duration;
        internal float Arc;
        internal float Damage;
        internal float Radius;
        internal float Speed;
        internal int Index;
        internal Trail Trail;
        internal bool Fired;
        internal Vector3 From;
        internal Vector3 To;
        internal FrameUnit Unit;
        internal string Round;
        internal GameObject Body;
    }
}
