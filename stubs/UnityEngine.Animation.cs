// Stands in for the engine's legacy animation: clips that move named nodes linearly between keyed
// local positions and rotations, and the component that holds them by name.
using System.Collections.Generic;

namespace UnityEngine;

public partial class AnimationClip : Object
{
    private readonly Dictionary<string, List<(float time, Vector3 position, Quaternion rotation)>> _keys = new();

    public float length { get; set; }
    public float frameRate { get; set; } = 60f;

    // Keys a node (a name searched below the animated object, or a path of names from it) at a
    // time; the clip lasts at least until its last key.
    public void AddKey(string node, float time, Vector3 localPosition, Quaternion localRotation)
    {
        if (!_keys.TryGetValue(node, out var keys)) _keys[node] = keys = new();
        keys.Add((time, localPosition, localRotation));
        keys.Sort((a, b) => a.time.CompareTo(b.time));
        if (time > length) length = time;
    }

    // Poses every keyed node below root as it stands at the given time.
    public void SampleAnimation(GameObject root, float time)
    {
        foreach (var (node, keys) in _keys)
        {
            Transform t = Resolve(root.transform, node);
            if (t == null || keys.Count == 0) continue;
            int i = 0;
            while (i < keys.Count - 1 && keys[i + 1].time <= time) i++;
            var a = keys[i];
            var b = i + 1 < keys.Count ? keys[i + 1] : a;
            float f = b.time > a.time ? Mathf.Clamp01((time - a.time) / (b.time - a.time)) : 0f;
            t.localPosition = Vector3.Lerp(a.position, b.position, f);
            t.localRotation = Quaternion.Slerp(a.rotation, b.rotation, f);
        }
    }

    private static Transform Resolve(Transform root, string node)
    {
        if (!node.Contains('/')) return root.name == node ? root : root.FindDeep(node);
        Transform t = root;
        foreach (string part in node.Split('/'))
        {
            Transform next = null;
            for (int i = 0; i < t.childCount && next == null; i++)
                if (t.GetChild(i).name == part) next = t.GetChild(i);
            if (next == null) return null;
            t = next;
        }
        return t;
    }
}

public partial class Animation : Behaviour
{
    private readonly Dictionary<string, AnimationClip> _clips = new();

    public void AddClip(AnimationClip clip, string newName)
    {
        clip.name = newName;
        _clips[newName] = clip;
    }

    public AnimationClip GetClip(string name) => _clips.TryGetValue(name, out var clip) ? clip : null;
}
