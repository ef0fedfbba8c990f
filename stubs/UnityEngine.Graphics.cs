// Stands in for the engine's drawn things: renderers, meshes, lights, cameras, textures and
// sprites. They hold their settings and draw nothing; what they show is printed by their callers.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public partial class Mesh : Object
{
    private Vector3[] _vertices = Array.Empty<Vector3>();

    // Setting the vertices recomputes the bounds, as the engine does.
    public Vector3[] vertices
    {
        get => (Vector3[])_vertices.Clone();
        set
        {
            _vertices = value ?? Array.Empty<Vector3>();
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public Bounds bounds { get; set; }
    public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = Array.Empty<Matrix4x4>();
}

public partial class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public abstract partial class Renderer : Component
{
    private Bounds? _localBounds;

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    private protected abstract Mesh DrawnMesh { get; }

    public Bounds localBounds
    {
        get => _localBounds ?? DrawnMesh?.bounds ?? default;
        set => _localBounds = value;
    }

    // The world-space box around the local bounds.
    public Bounds bounds
    {
        get
        {
            Bounds l = localBounds;
            Vector3 e = l.extents;
            var b = new Bounds(transform.TransformPoint(l.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(l.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
}

public partial class MeshRenderer : Renderer
{
    private protected override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
}

public partial class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Il2CppReferenceArray<Transform> bones { get; set; } = Array.Empty<Transform>();
    public bool updateWhenOffscreen { get; set; }

    private protected override Mesh DrawnMesh => sharedMesh;

    // The stand-in mesh carries no bone weights, so the baked mesh is the shared mesh's vertices.
    public void BakeMesh(Mesh mesh) => mesh.vertices = sharedMesh != null ? sharedMesh.vertices : Array.Empty<Vector3>();
}

public enum LightType { Spot, Directional, Point }

public partial class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public float intensity { get; set; } = 1f;
    public Color color { get; set; } = Color.white;
}

public partial class Camera : Behaviour { }

public partial class Texture2D : Object { }

public partial class Sprite : Object { }
