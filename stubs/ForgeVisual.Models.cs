// Stands in for ForgeVisual's model helpers: looking up registered models and nodes, measuring and
// hiding renderers, and binding a suit model to a pilot (pose target, pose copy, held weapon copy,
// first-person wear).
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using UnityEngine;

namespace ForgeVisual;

public static partial class Models
{
    private static readonly Dictionary<BodyBone, string[]> BoneNames = Enum.GetNames<BodyBone>()
        .GroupBy(n => Enum.Parse<BodyBone>(n)).ToDictionary(g => g.Key, g => g.ToArray());

    // "Pack:item" of a registered pack, or null.
    public static ModelHandle Get(string name)
    {
        var colon = name?.IndexOf(':') ?? -1;
        return colon > 0 && Bundles.TryGet(name[..colon], out var bundle) && bundle.TryModel(name[(colon + 1)..], out var model) ? model : null;
    }

    // Depth-first search below root, root itself included.
    public static Transform Find(Transform root, string name)
        => root == null ? null : root.name == name ? root : root.FindDeep(name);

    // A body's bone under any of its names (humanoid or rig).
    internal static Transform BodyBoneOf(Transform body, BodyBone bone)
        => body == null ? null : BoneNames[bone].Select(n => Find(body, n)).FirstOrDefault(t => t != null);

    public static bool WorldBounds(IReadOnlyList<Renderer> renderers, out Bounds bounds)
    {
        bounds = default;
        var any = false;
        foreach (var r in renderers)
        {
            if (r == null) continue;
            var b = r.bounds;
            if (!any) bounds = b;
            else { bounds.Encapsulate(b.min); bounds.Encapsulate(b.max); }
            any = true;
        }
        return any;
    }

    // Forces off every drawn renderer below root that keep does not claim, noting each in off.
    public static void HideRenderers(Transform root, Func<Renderer, bool> keep, List<Renderer> off)
    {
        var count = 0;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r.forceRenderingOff || keep(r)) continue;
            r.forceRenderingOff = true;
            if (!off.Contains(r)) off.Add(r);
            count++;
        }
        if (count > 0) Stubs.Screen.Say($"{root.name}: {count} renderers hidden");
    }

    public static void ShowRenderers(List<Renderer> off)
    {
        var count = 0;
        foreach (var r in off)
            if (r != null && r.forceRenderingOff) { r.forceRenderingOff = false; count++; }
        off.Clear();
        if (count > 0) Stubs.Screen.Say($"{count} renderers shown again");
    }

    public static PoseTarget ReadPoseTarget(Transform root, SkinnedMeshRenderer skin, PoseLink[] links, string label)
    {
        // A link is the skin's bone of that name, else any node of that name.
        var bones = links.Select(l => skin.bones.FirstOrDefault(b => b != null && b.name == l.Model) ?? Find(root, l.Model)).ToArray();
        var missing = links.Where((l, i) => bones[i] == null).Select(l => l.Model).ToList();
        if (missing.Count > 0) Stubs.Screen.Say($"error: ForgeVisual: {label} has no pose nodes {string.Join(", ", missing)}");
        return new PoseTarget(root, bones, links);
    }

    public static PoseCopy CopyPose(Transform body, PoseTarget target, PoseReach[] reach, string label)
        => body == null || target == null ? null : new PoseCopy(body, target, reach);

    public static HeldMirror MirrorHeld(PlayerAgent agent, int layer, string label) => new(agent, layer, label);

    public static FirstPersonWear WearFirstPerson(PlayerAgent agent, ModelHandle model, FirstPersonWearOptions options)
        => agent == null || model == null ? null : new FirstPersonWear(agent, model, options);

    // The rotation turning direction a onto direction b.
    internal static Quaternion FromTo(Vector3 a, Vector3 b)
    {
        var axis = Vector3.Cross(a, b);
        var angle = Vector3.Angle(a, b);
        return axis.sqrMagnitude < 1e-10f || angle < 1e-3f ? Quaternion.identity : Quaternion.AngleAxis(angle, axis.normalized);
    }
}
