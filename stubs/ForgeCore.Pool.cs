// Stands in for ForgeCore's object pool (Pool, Pool<T>) and its reusable physics query (ColliderQuery).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeCore;

public static partial class Pool
{
    public static Pool<T> Create<T>(int capacity, Func<T> make, Action<T> onTake, Action<T> onReturn)
        => new(capacity, make, onTake, onReturn);
}

// At most Capacity items exist at once, out or spare; a spare one is reused before a new one is made.
public sealed partial class Pool<T>
{
    private readonly Stack<T> _spare = new();
    private readonly Func<T> _make;
    private readonly Action<T> _onTake, _onReturn;
    private int _made;

    internal Pool(int capacity, Func<T> make, Action<T> onTake, Action<T> onReturn)
    {
        Capacity = capacity; _make = make; _onTake = onTake; _onReturn = onReturn;
    }

    public int Capacity { get; }

    public bool TryTake(out T item)
    {
        if (_spare.Count > 0) item = _spare.Pop();
        else if (_made < Capacity) { item = _make(); _made++; }
        else { item = default; return false; }
        _onTake?.Invoke(item);
        return true;
    }

    public void Return(T item)
    {
        _onReturn?.Invoke(item);
        _spare.Push(item);
    }

    // An item that is lost (destroyed elsewhere) frees its place for a new one.
    public void Discard(T item) => _made--;

    public void Drain(Action<T> each)
    {
        while (_spare.Count > 0)
        {
            _made--;
            each(_spare.Pop());
        }
    }
}

// An overlap query into a fixed buffer: up to capacity colliders, nearest first when asked.
public sealed partial class ColliderQuery
{
    private readonly Collider[] _hits;
    private readonly bool _nearestFirst;
    private int _count;

    public ColliderQuery(int capacity, bool nearestFirst)
    {
        _hits = new Collider[capacity];
        _nearestFirst = nearestFirst;
    }

    public Collider this[int index] => index < _count ? _hits[index] : null;

    public int Sphere(Vector3 point, float radius, int mask, QueryTriggerInteraction triggers)
    {
        Clear();
        var found = new List<Collider>(Physics.OverlapSphere(point, radius, mask, triggers));
        if (_nearestFirst)
            found.Sort((a, b) => (a.ClosestPoint(point) - point).sqrMagnitude.CompareTo((b.ClosestPoint(point) - point).sqrMagnitude));
        _count = Math.Min(found.Count, _hits.Length);
        found.CopyTo(0, _hits, 0, _count);
        return _count;
    }

    public void Clear()
    {
        Array.Clear(_hits);
        _count = 0;
    }
}
