// Stands in for ForgeVisual's art packs: a mod registers a bundle file (here plain JSON placeholder
// art, see src/data/forge-frames.bundle) whose prefabs are node trees with components, built into
// engine objects, and spawns copies of them by "Pack:item".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace ForgeVisual;

public static partial class Bundles
{
    internal static readonly Dictionary<string, BundleHandle> Packs = new(StringComparer.Ordinal);

    // The file is a JSON object: { "prefabs": { item: node, ... } }, a node being
    // { "name", "pos": [x,y,z], "rot": [euler x,y,z], "components": [...], "children": [node...] }.
    public static BundleHandle Register(string modId, string pack, string file)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Stubs.ModFiles.Path(file)));
            var models = new Dictionary<string, ModelHandle>(StringComparer.Ordinal);
            foreach (var prefab in doc.RootElement.GetProperty("prefabs").EnumerateObject())
                models[prefab.Name] = new ModelHandle($"{pack}:{prefab.Name}", prefab.Value.Clone());
            var bundle = Packs[pack] = new BundleHandle(models);
            Stubs.Screen.Say($"art pack {pack}: {models.Count} models");
            return bundle;
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidDataException or InvalidOperationException or FormatException)
        {
            Stubs.Screen.Say($"error: ForgeVisual: {modId} pack {pack} ({file}): {e.Message}");
            return null;
        }
    }

    public static bool TryGet(string pack, out BundleHandle bundle) => Packs.TryGetValue(pack, out bundle);
}

public sealed partial class BundleHandle
{
    private readonly Dictionary<string, ModelHandle> _models;

    internal BundleHandle(Dictionary<string, ModelHandle> models) => _models = models;

    public bool TryModel(string item, out ModelHandle model) => _models.TryGetValue(item, out model);
}

public sealed partial class ModelHandle
{
    private readonly JsonElement _root;

    internal ModelHandle(string name, JsonElement root)
    {
        Name = name;
        _root = root;
        Prefab = Build();
        Prefab.SetActive(false);
    }

    internal string Name { get; }
    public GameObject Prefab { get; }

    public GameObject Spawn(Vector3 position, Quaternion rotation) => Spawn(position, rotation, null);

    public GameObject Spawn(Vector3 position, Quaternion rotation, Transform parent)
    {
        var copy = Build();
        copy.transform.SetParent(parent, false);
        copy.transform.SetPositionAndRotation(position, rotation);
        Stubs.Screen.Say($"model {Name} spawned at {Stubs.Screen.At(position)}");
        return copy;
    }

    // A fresh copy at the origin: nodes first, then components, so that bind poses are read from
    // the nodes' bind-time world matrices.
    internal GameObject Build()
    {
        var nodes = new List<(GameObject Go, JsonElement Json)>();
        var root = Node(_root, null, Name[(Name.IndexOf(':') + 1)..], nodes);
        foreach (var (go, json) in nodes)
            if (json.TryGetProperty("components", out var components))
                foreach (var c in components.EnumerateArray()) Add(go, c, root.transform);
        return root;
    }

    private static GameObject Node(JsonElement json, Transform parent, string fallbackName, List<(GameObject, JsonElement)> nodes)
    {
        var go = new GameObject(json.TryGetProperty("name", out var n) ? n.GetString() : fallbackName);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vec(json, "pos", Vector3.zero);
        go.transform.localRotation = Quaternion.Euler(Vec(json, "rot", Vector3.zero));
        nodes.Add((go, json));
        if (json.TryGetProperty("children", out var children))
            foreach (var child in children.EnumerateArray()) Node(child, go.transform, "node", nodes);
        return go;
    }

    private static void Add(GameObject go, JsonElement c, Transform root)
    {
        switch (c.GetProperty("type").GetString())
        {
            case "MeshRenderer":
                go.AddComponent<MeshRenderer>();
                break;
            case "MeshFilter":
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, vertices = Box(Vector3.zero, Vec(c, "box", Vector3.one * .1f)) };
                break;
            case "SkinnedMeshRenderer":
            {
                // One small box per bone around its bind-time position, and the engine's bind
                // pose: the bone's world-to-local times the renderer's local-to-world.
                var bones = c.GetProperty("bones").EnumerateArray()
                    .Select(b => Models.Find(root, b.GetString()) ?? throw new InvalidDataException($"{root.name}: no bone node '{b.GetString()}'"))
                    .ToArray();
                var size = Vec(c, "box", Vector3.one * .2f);
                var skin = go.AddComponent<SkinnedMeshRenderer>();
                skin.bones = bones;
                skin.sharedMesh = new Mesh
                {
                    name = go.name,
                    vertices = bones.SelectMany(b => Box(go.transform.InverseTransformPoint(b.position), size)).ToArray(),
                    bindposes = bones.Select(b => b.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray(),
                };
                break;
            }
            case "Animation":
            {
                // Clips key named nodes at times; a key's missing pos or rot is the node's authored one.
                var animation = go.AddComponent<Animation>();
                foreach (var clipJson in c.GetProperty("clips").EnumerateArray())
                {
                    var clip = new AnimationClip { frameRate = clipJson.TryGetProperty("frameRate", out var fps) ? fps.GetSingle() : 30f };
                    foreach (var key in clipJson.GetProperty("keys").EnumerateArray())
                    {
                        var name = key.GetProperty("node").GetString();
                        var node = Models.Find(go.transform, name) ?? throw new InvalidDataException($"{root.name}: clip key for missing node '{name}'");
                        clip.AddKey(name, key.GetProperty("t").GetSingle(), Vec(key, "pos", node.localPosition),
                            key.TryGetProperty("rot", out _) ? Quaternion.Euler(Vec(key, "rot", Vector3.zero)) : node.localRotation);
                    }
                    animation.AddClip(clip, clipJson.GetProperty("name").GetString());
                }
                break;
            }
            default:
                throw new InvalidDataException($"{root.name}: unknown component '{c.GetProperty("type").GetString()}'");
        }
    }

    private static Vector3 Vec(JsonElement json, string name, Vector3 fallback)
    {
        if (!json.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number) return Vector3.one * v.GetSingle();
        var a = v.EnumerateArray().Select(e => e.GetSingle()).ToArray();
        return a.Length == 3 ? new Vector3(a[0], a[1], a[2]) : throw new InvalidDataException($"'{name}' needs three numbers");
    }

    private static Vector3[] Box(Vector3 centre, Vector3 size)
    {
        var e = size * .5f;
        return Enumerable.Range(0, 8).Select(i => centre + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)).ToArray();
    }
}
