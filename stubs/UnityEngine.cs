// Stands in for the engine's core object model: objects, game objects with their components,
// and the transform hierarchy with real position, rotation and scale maths.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public partial class Object : Il2CppObjectBase
{
    public virtual string name { get; set; } = "";

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b)
    {
        bool aGone = a is null || a.WasCollected, bGone = b is null || b.WasCollected;
        return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => Pointer.GetHashCode();

    /// <summary>
    /// Destruction happens at once here, with children and components gone before the call returns;
    /// Unity delays it until after the current frame's update loop.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.WasCollected) return;
        switch (obj)
        {
            case GameObject go: go.Collect(); break;
            // Destroying a transform takes its whole game object with it here; Unity refuses and
            // logs an error that tells the caller to destroy the game object instead.
            case Transform t: t.gameObject.Collect(); break;
            case Component c:
                c.gameObject.Components.Remove(c);
                c.Collect();
                break;
            default: obj.WasCollected = true; break;
        }
    }

    // Called once when the object is destroyed; registries drop it here.
    protected virtual void OnDestroyed() { }

    private protected void Collect()
    {
        if (WasCollected) return;
        if (this is GameObject go)
        {
            go.transform.SetParent(null, true);
            foreach (Transform child in go.transform.Children.ToArray()) child.gameObject.Collect();
            foreach (Component c in go.Components.ToArray()) c.Collect();
        }
        WasCollected = true;
        OnDestroyed();
    }
}

public partial class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        transform.Attach(this);
        Components.Add(transform);
    }

    public Transform transform { get; }
    public GameObject gameObject => this;
    public int layer { get; set; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only the flag changes here; Unity's SetActive also runs OnEnable or OnDisable on the
    /// object's scripts.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component
    {
        var c = (T)Activator.CreateInstance(typeof(T), true)!;
        c.Attach(this);
        Components.Add(c);
        return c;
    }

    public T GetComponent<T>() => transform.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
}

public partial class Component : Object
{
    private GameObject _gameObject;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;
    public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }

    internal void Attach(GameObject owner) { _gameObject = owner; OnAttached(); }

    // Called once the component sits on its game object (its transform is known).
    protected virtual void OnAttached() { }

    public T GetComponent<T>()
    {
        foreach (Component c in _gameObject.Components) if (c is T t) return t;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found, first: true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found, first: false);
        return found.ToArray();
    }

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
            if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is { } c) return c;
        return default;
    }

    private static bool Collect<T>(Transform t, bool includeInactive, List<T> found, bool first)
    {
        if (!includeInactive && !t.gameObject.activeInHierarchy) return false;
        foreach (Component c in t.gameObject.Components)
            if (c is T hit)
            {
                found.Add(hit);
                if (first) return true;
            }
        foreach (Transform child in t.Children)
            if (Collect(child, includeInactive, found, first)) return true;
        return false;
    }
}

public partial class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public partial class MonoBehaviour : Behaviour { }

public partial class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform _parent;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => _parent;

    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, _parent)) return;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        _parent?.Children.Remove(this);
        _parent = parent;
        parent?.Children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
        localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
    }

    private static float Div(float a, float b) => b != 0f ? a / b : a;

    public Vector3 position
    {
        get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => _parent != null ? _parent.rotation * localRotation : localRotation;
        set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
    }

    public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Matrix4x4 localToWorldMatrix =>
        _parent != null
            ? _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale)
            : Matrix4x4.TRS(localPosition, localRotation, localScale);

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

    // Deep search by name below this transform (itself excluded), depth first.
    internal Transform FindDeep(string name)
    {
        foreach (Transform c in Children)
        {
            if (c.name == name) return c;
            if (c.FindDeep(name) is { } hit) return hit;
        }
        return null;
    }
}
