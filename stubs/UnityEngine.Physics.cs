// Stands in for the engine's physics queries: colliders on game objects kept in a registry while
// alive, sphere overlaps and ray casts over them, and a flat floor at y = 0 that has no collider.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public abstract partial class Collider : Component
{
    internal static readonly List<Collider> Live = new();

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    protected override void OnAttached() => Live.Add(this);
    protected override void OnDestroyed() => Live.Remove(this);

    // The world-space box around the collider.
    public abstract Bounds bounds { get; }

    // The point of the collider nearest p; p itself when it lies inside.
    public abstract Vector3 ClosestPoint(Vector3 p);

    // Distance along a normalised ray to the first surface hit.
    internal abstract bool Cast(Vector3 origin, Vector3 dir, out float distance);

    internal float Scale
    {
        get { Vector3 s = transform.lossyScale; return MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); }
    }

    internal static bool CastSphere(Vector3 c, float r, Vector3 o, Vector3 d, out float t)
    {
        Vector3 m = o - c;
        float b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r;
        t = 0f;
        // A ray that starts inside, or points away, does not hit.
        if (k <= 0f || b > 0f) return false;
        float disc = b * b - k;
        if (disc < 0f) return false;
        t = -b - MathF.Sqrt(disc);
        return true;
    }
}

public partial class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    private Vector3 WorldCenter => transform.TransformPoint(center);
    private float WorldRadius => radius * Scale;

    public override Bounds bounds => new(WorldCenter, Vector3.one * (2f * WorldRadius));

    public override Vector3 ClosestPoint(Vector3 p)
    {
        Vector3 d = p - WorldCenter;
        return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
    }

    internal override bool Cast(Vector3 o, Vector3 d, out float t) => CastSphere(WorldCenter, WorldRadius, o, d, out t);
}

public partial class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds
    {
        get
        {
            Vector3 e = size * 0.5f;
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    // Worked in the box's own space, where it is axis-aligned.
    public override Vector3 ClosestPoint(Vector3 p)
    {
        var local = new Bounds(center, size);
        return transform.TransformPoint(local.ClosestPoint(transform.InverseTransformPoint(p)));
    }

    internal override bool Cast(Vector3 o, Vector3 d, out float t)
    {
        Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformPoint(o + d) - lo;
        Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
        float near = 0f, far = float.PositiveInfinity;
        bool outside = false;
        t = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(ld[i]) < 1e-9f)
            {
                if (lo[i] < min[i] || lo[i] > max[i]) return false;
                continue;
            }
            float t1 = (min[i] - lo[i]) / ld[i], t2 = (max[i] - lo[i]) / ld[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; outside = true; }
            far = MathF.Min(far, t2);
            if (near > far) return false;
        }
        // A ray that starts inside the box does not hit it.
        if (!outside) return false;
        t = (transform.TransformPoint(lo + ld * near) - o).magnitude;
        return true;
    }
}

public partial class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    // The axis the capsule runs along: 0 x, 1 y, 2 z.
    public int direction { get; set; } = 1;

    private float WorldRadius => radius * Scale;

    // The ends of the capsule's inner segment, in world space.
    private (Vector3 a, Vector3 b) Segment
    {
        get
        {
            var axis = Vector3.zero;
            axis[direction] = MathF.Max(0f, height * 0.5f - radius);
            return (transform.TransformPoint(center - axis), transform.TransformPoint(center + axis));
        }
    }

    private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float l = ab.sqrMagnitude;
        return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
    }

    public override Bounds bounds
    {
        get
        {
            var (a, b) = Segment;
            var box = new Bounds(a, Vector3.zero);
            box.Encapsulate(b);
            box.Expand(2f * WorldRadius);
            return box;
        }
    }

    public override Vector3 ClosestPoint(Vector3 p)
    {
        var (a, b) = Segment;
        Vector3 c = OnSegment(a, b, p), d = p - c;
        return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
    }

    // The nearer of the two end spheres and the side of the cylinder between them.
    internal override bool Cast(Vector3 o, Vector3 d, out float t)
    {
        var (a, b) = Segment;
        float r = WorldRadius;
        t = float.PositiveInfinity;
        // A ray that starts inside the capsule does not hit it.
        if ((OnSegment(a, b, o) - o).magnitude <= r) return false;
        if (CastSphere(a, r, o, d, out float ta)) t = ta;
        if (CastSphere(b, r, o, d, out float tb) && tb < t) t = tb;
        Vector3 axis = b - a;
        float len = axis.magnitude;
        if (len > 1e-6f)
        {
            axis /= len;
            Vector3 m = o - a;
            Vector3 dp = d - axis * Vector3.Dot(d, axis), mp = m - axis * Vector3.Dot(m, axis);
            float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                float tc = (-qb - MathF.Sqrt(disc)) / qa;
                Vector3 p = o + d * tc;
                float along = Vector3.Dot(p - a, axis);
                if (tc >= 0f && along >= 0f && along <= len && tc < t) t = tc;
            }
        }
        return t < float.PositiveInfinity;
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public static partial class Physics
{
    /// <summary>
    /// UseGlobal is treated here like Collide. Unity instead follows Physics.queriesHitTriggers,
    /// which is true by default, so the two agree only while that setting is left on.
    /// </summary>
    private static bool Counts(Collider c, int layerMask, QueryTriggerInteraction triggers) =>
        c != null && c.enabled && c.gameObject.activeInHierarchy
        && (layerMask & (1 << c.gameObject.layer)) != 0
        && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (Collider c in Collider.Live)
            if (Counts(c, layerMask, queryTriggerInteraction) && (c.ClosestPoint(position) - position).magnitude <= radius)
                found.Add(c);
        return found.ToArray();
    }

    /// <summary>
    /// The default mask of -1 takes in every layer, layer 2 included. Unity's Raycast and
    /// RaycastAll default to Physics.DefaultRaycastLayers, which leaves out the Ignore Raycast
    /// layer.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.Length > 0 ? hits[0] : default;
        return hits.Length > 0;
    }

    // Every hit along the ray, nearest first; the floor counts once, where the ray meets y = 0.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = new List<RaycastHit>();
        Vector3 d = direction.normalized;
        if (d.sqrMagnitude == 0f) return hits.ToArray();
        foreach (Collider c in Collider.Live)
            if (Counts(c, layerMask, queryTriggerInteraction) && c.Cast(origin, d, out float t) && t <= maxDistance)
                hits.Add(new RaycastHit { point = origin + d * t, distance = t, collider = c });
        // A floor hit has no collider, so its collider and transform are null; every hit Unity
        // returns carries a collider.
        if (origin.y >= 0f && d.y < 0f)
        {
            float t = origin.y / -d.y;
            if (t <= maxDistance)
                hits.Add(new RaycastHit { point = new Vector3(origin.x + d.x * t, 0f, origin.z + d.z * t), distance = t });
        }
        // Unity's RaycastAll gives its hits in no set order, so code written for the engine must
        // sort them itself; here they always come back sorted.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }
}
