using System.Collections.Generic;
using ForgeCore;
using GameData;
using Player;
using UnityEngine;
using EnemyAI = Enemies.EnemyAgent;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Barrier pushback. The host shoves enemies the barrier repels away from the
/// suit, and a wreck shoves the nearest ones away from the impact; clients only
/// test whether any pushable enemy is inside.
/// </summary>
internal static class FrameRepel
{
    /// <summary>How often the host runs the barrier push, in seconds.</summary>
    internal const float Interval = 0.25f;

    /// <summary>
    /// Maximum landed pushes per Host run. Enemies that are skipped do not count.
    /// </summary>
    private const int Budget = 6;
    /// <summary>
    /// When Host runs every Interval (0.25 s), this lets the same enemy be pushed about every third
    /// run.
    /// </summary>
    private const float EnemyCooldown = 0.75f;
    private const float Strength = 1;
    private const float WreckReach = 4f;
    private const int WreckBudget = 12;
    /// <summary>
    /// Keyed by native pointer. Entries are pruned only once there are more than 128, and then only
    /// the expired ones.
    /// </summary>
    private static readonly Dictionary<nint, float> NextPush = new();
    private static readonly List<nint> Expired = new();

    /// <summary>Pushes away up to a budget of repelled enemies, each once per cooldown; a landed push pulses the suit.</summary>
    internal static void Host(FrameUnit unit, PlayerAgent pilot, float now)
    {
        FrameRecord record = unit.Record;
        // The same 1.2 lift as AnyInside, so host and clients measure from one centre.
        Vector3 center = new(record.X, record.Y + 1.2f, record.Z);
        int landed = 0;
        foreach (EnemyAI enemy in ForgeCore.Enemies.Near(center, record.Spec.Shield.Radius))
        {
            if (landed >= Budget) break;
            Vector3 at = enemy.Position;
            // Near only supplies candidates. FrameRules.Repels and Pushable make the decision.
            if (!FrameRules.Repels(record, at.x, at.y, at.z) || !Pushable(enemy)) continue;
            // The cooldown is stamped before the push, so a push that throws still starts it.
            if (NextPush.TryGetValue(enemy.Pointer, out float next) && now < next) continue;
            NextPush[enemy.Pointer] = now + EnemyCooldown;
            Vector3 away = at - center;
            away.y = 0;
            // An enemy within 0.1 of the centre has no usable direction, so it falls back to the
            // pilot's facing. That facing is flattened again because the rotation may pitch.
            if (away.sqrMagnitude < 0.01f) away = pilot.Rotation * Vector3.forward;
            away.y = 0;
            try
            {
                // The pilot stands in as the attacker.
                Combat.Push(enemy.Damage, Strength, pilot,
                    at, away.normalized);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.ErrorOnce($"Exosuit barrier push failed: {ex}");
                // The first failure ends this run, skipping the remaining enemies and the pulse.
                // It is logged once.
                return;
            }
            landed++;
        }
        if (landed > 0) unit.Visual?.Pulse(now);
        if (NextPush.Count > 128) Prune(now);
    }

    /// <summary>Collapse: the nearest enemies are shoved clear of the impact.</summary>
    internal static void Wrecked(PlayerAgent pilot, Vector3 at)
    {
        int done = 0;
        foreach (EnemyAI enemy in ForgeCore.Enemies.Near(at, WreckReach))
        {
            // Counts every enemy visited, up to 12, with no Repels or Pushable filter.
            if (done++ >= WreckBudget) break;
            Vector3 away = enemy.Position - at;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f) away = pilot.Rotation * Vector3.forward;
            away.y = 0;
            try
            {
                Combat.Push(enemy.Damage, Strength, pilot, enemy.Position, away.normalized);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.ErrorOnce("frames-wreck-push-failed", $"exosuit wreck push failed: {ex}");
                return;
            }
        }
    }

    /// <summary>Whether any pushable enemy is inside a raised barrier.</summary>
    internal static bool AnyInside(FrameRecord r, Vector3 feet)
    {
        // Without a raised barrier nothing counts as inside.
        if (!FrameRules.BarrierUp(r)) return false;
        Vector3 center = feet + Vector3.up * 1.2f;
        // Compared squared to avoid a square root, e.g. radius 3 gives 9.
        float reach = r.Spec.Shield.Radius * r.Spec.Shield.Radius;
        foreach (EnemyAI enemy in ForgeCore.Enemies.Near(center, r.Spec.Shield.Radius))
        {
            if ((enemy.Position - center).sqrMagnitude <= reach && Pushable(enemy)) return true;
        }
        return false;
    }

    private static bool Pushable(EnemyAI enemy)
    {
        EnemyBalancingDataBlock data = enemy.EnemyBalancingData;
        // Enemies without balancing data count as not pushable.
        return data != null && data.CanBePushed && !enemy.Damage.IsImortal;
    }

    private static void Prune(float now)
    {
        // Keys are collected first and removed after the walk. The list is reused across prunes.
        Expired.Clear();
        foreach (KeyValuePair<nint, float> entry in NextPush)
            if (entry.Value <= now) Expired.Add(entry.Key);
        for (int i = 0; i < Expired.Count; i++) NextPush.Remove(Expired[i]);
    }

    internal static void Clear()
    {
        NextPush.Clear();
        Expired.Clear();
    }
}

/// <summary>
/// The rocket launcher pod mounted on a bone of the suit's model: one seated
/// round per muzzle, shown while that tube is loaded, and a muzzle effect per shot.
/// </summary>
internal sealed class FrameRocketPod
{
    private readonly RocketsSpec _spec;
    private readonly Transform[] _muzzles;
    /// <summary>
    /// One slot per muzzle. A slot stays null where the round failed to spawn.
    /// </summary>
    private readonly GameObject?[] _seated;
    private float _salvoAt;
    private bool _shadowOnly;
    private const float SeatInset = 0.015f;
    private readonly List<Renderer> _renderers = new();

    private FrameRocketPod(RocketsSpec spec, GameObject pod, Transform[] muzzles, float salvoAt)
    {
        _spec = spec;
        _muzzles = muzzles;
        _salvoAt = salvoAt;
        _seated = new GameObject[muzzles.Length];
        // Includes inactive renderers, so ShadowOnly also reaches rounds that are currently
        // hidden.
        _renderers.AddRange(pod.GetComponentsInChildren<Renderer>(true));
        for (int i = 0; i < muzzles.Length; i++)
        {
            Transform muzzle = muzzles[i];
            GameObject? round = FrameAssets.SpawnProp(spec.Launcher.Round, muzzle.position, muzzle.rotation, muzzle);
            if (round == null) continue;
            // Seats the round back along the tube's -z so its nose sits SeatInset behind the
            // muzzle. E.g. a nose reach of 0.3 gives z = -0.315.
            round.transform.localPosition = new Vector3(
                0, 0, -(NoseReach(round) + SeatInset));
            round.transform.localRotation = Quaternion.identity;
            _renderers.AddRange(round.GetComponentsInChildren<Renderer>(true));
            _seated[i] = round;
        }
    }

    /// <summary>A launcher mounted on its bone, or null after a logged refusal.</summary>
    internal static FrameRocketPod? Create(Transform root, RocketsSpec spec, float salvoAt)
    {
        RocketLauncherSpec l = spec.Launcher;

        // The bone's pose is recovered from its bind pose, relative to the suit's root.
        SkinnedMeshRenderer skin = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>? bones =
            skin != null ? skin.bones : null;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4>? binds =
            skin != null && skin.sharedMesh != null ? skin.sharedMesh.bindposes : null;
        // Bones and bind poses are indexed together, so their counts must match.
        if (skin == null || bones == null || binds == null || binds.Length != bones.Length)
        {
            Plugin.Logger.ErrorOnce(
                "Exosuit rocket launcher: the model has no bind poses for its bones; the suit shows no launcher.");
            return null;
        }
        int bone = -1;
        for (int i = 0; i < bones.Length; i++)
        {
            // The first bone with the configured name wins.
            if (bones[i] != null && bones[i]!.name == l.Bone) { bone = i; break; }
        }
        if (bone < 0)
        {
            Plugin.Logger.ErrorOnce(
                $"Exosuit rocket launcher: no bone '{l.Bone}' skins the model; the suit shows no launcher.");
            return null;
        }
        // The inverse bind pose gives the bone's bind-time frame, which does not depend on the
        // current animation.
        Matrix4x4 boneWorld = skin.transform.localToWorldMatrix * binds[bone].inverse;
        Matrix4x4 local = root.worldToLocalMatrix * boneWorld;
        // Expresses the spec offset, given relative to the root, in the bone's frame, because the
        // pod is parented to the bone.
        Matrix4x4 pose = local.inverse * Matrix4x4.TRS(
            new Vector3(l.X, l.Y, l.Z), Quaternion.Euler(l.Pitch, l.Yaw, l.Roll), Vector3.one);

        GameObject? pod = FrameAssets.SpawnProp(l.Pod, Vector3.zero, Quaternion.identity, bones[bone]);
        if (pod == null) return null;
        pod.name = "ForgeOrdnanceFrames.RocketLauncher";
        // Column 3 of the matrix is its translation.
        pod.transform.localPosition = pose.GetColumn(3);
        pod.transform.localRotation = pose.rotation;
        pod.transform.localScale = pose.lossyScale;

        // One transform per tube: muzzle_1, muzzle_2, ... until one is missing.
        List<Transform> muzzles = [];
        // Numbering starts at 1 and the first gap ends the search, so muzzle_3 is ignored without
        // muzzle_2.
        for (int n = 1; ; n++)
        {
            Transform? found = ForgeVisual.Models.Find(pod.transform, $"muzzle_{n}");
            if (found == null) break;
            muzzles.Add(found);
        }
        if (muzzles.Count < 1)
        {
            Plugin.Logger.ErrorOnce(
                $"Exosuit rocket launcher {l.Pod} has no tube muzzle_1; the suit shows no launcher.");
            // The spawned pod is removed so no tubeless launcher is left on the bone.
            UnityEngine.Object.Destroy(pod);
            return null;
        }
        return new FrameRocketPod(spec, pod, [.. muzzles], salvoAt);
    }

    /// <summary>How far the round's nose sits ahead of its own origin, in units.</summary>
    private static float NoseReach(GameObject round)
    {
        MeshFilter? filter = round.GetComponentInChildren<MeshFilter>(true);
        // A round without a mesh has reach 0 and is seated by the inset alone.
        if (filter == null || filter.sharedMesh == null) return 0;
        Bounds b = filter.sharedMesh.bounds;
        float reach = float.MinValue;
        // Each of the eight bounds corners is taken into the round's own space, and the largest z
        // is the nose.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new(
                (i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y,
                (i & 4) == 0 ? b.min.z : b.max.z);
            reach = Mathf.Max(reach,
                round.transform.InverseTransformPoint(filter.transform.TransformPoint(corner)).z);
        }
        return reach;
    }

    private Transform Muzzle(int index) =>
        _muzzles[FrameRocketRack.Tube(index, _muzzles.Length)];

    internal Vector3 Origin(int index) => Muzzle(index).position;
    internal Vector3 Facing(int index) => Muzzle(index).forward;

    /// <summary>Marks when the latest salvo left: drives which seated rounds show as loaded.</summary>
    internal void Salvo(float now) => _salvoAt = now;

    internal void Fire(int index)
    {
        Transform muzzle = Muzzle(index);
        ForgeVisual.FxHandle? fx = FramesFxSlots.RocketMuzzle;
        if (fx != null) ForgeVisual.Fx.Play(fx, muzzle.position, muzzle.forward);
    }

    /// <summary>Loaded rounds persist; spent tubes wait out their own reload.</summary>
    internal void Tick(float now)
    {
        for (int i = 0; i < _seated.Length; i++)
        {
            GameObject? round = _seated[i];
            if (round == null || round.WasCollected) continue;
            bool loaded = FrameRocketRack.Loaded(
                i, _seated.Length, _spec.Salvo, _spec.Cooldown, _salvoAt, now);
            if (round.activeSelf != loaded) round.SetActive(loaded);
        }
    }

    internal void ShadowOnly(bool shadowOnly)
    {
        // Unchanged requests skip walking the renderers.
        if (shadowOnly == _shadowOnly) return;
        _shadowOnly = shadowOnly;
        foreach (Renderer renderer in _renderers)
        {
            if (renderer != null && !renderer.WasCollected)
                ForgeVisual.SurfaceLook.SetShadowOnly(renderer, shadowOnly);
        }
    }
}
