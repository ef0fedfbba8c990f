using System.Collections.Generic;
using Player;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The pilot's own body model as it climbs out of the back of the suit. It starts inside, raised
/// HeadOut so the head is where the suit's eye was, comes down behind the suit by Land, then
/// stands until ExitSeconds. Stopping puts the model back on its player.
/// </summary>
internal sealed class PilotBody
{
    /// <summary>Where the pilot stands inside the suit, ahead of its root.</summary>
    private const float Inside = 0.3f;
    /// <summary>Where a boarder stands behind the suit, and where the body comes down.</summary>
    private const float Behind = 0.85f;

    /// <summary>One body per player of the level, by the agent's pointer.</summary>
    private static readonly Dictionary<nint, PilotBody> Bodies = new();

    private readonly bool _local;
    private readonly Transform _model, _head;
    private readonly Renderer[] _renderers;
    private Vector3 _localPosition;
    private Quaternion _localRotation;
    private bool _posed, _looked;

    private PilotBody(PlayerAgent agent, bool local)
    {
        _local = local;
        _model = agent.AnimatorBody;
        _head = _model != null ? ForgeVisual.Models.Find(_model, "Head") : null;
        _renderers = _model != null ? _model.GetComponentsInChildren<Renderer>(true) : [];
    }

    /// <summary>A built level has new players: the last level's bodies are put back and forgotten.</summary>
    internal static void Load()
    {
        foreach (var body in Bodies.Values) body.Stop();
        Bodies.Clear();
    }

    internal static PilotBody Bind(PlayerAgent agent, bool local)
    {
        if (Bodies.TryGetValue(agent.Pointer, out var body) && body._local == local) return body;
        body?.Stop();
        return Bodies[agent.Pointer] = new PilotBody(agent, local);
    }

    /// <summary>The head, once the body is out on its way; the local pilot's view looks from it.</summary>
    internal bool HasEye => _posed && _head != null && !_head.WasCollected;
    internal Vector3 Eye => _head.position;
    internal Quaternion EyeRotation => _model.rotation;

    /// <summary>The body <paramref name="time"/> seconds into stepping out of the suit standing at pos, turned rot.</summary>
    internal void Pose(float time, Vector3 pos, Quaternion rot)
    {
        if (_model == null || _model.WasCollected) return;
        if (time >= PilotMotion.ExitSeconds)
        {
            Stop();
            return;
        }
        if (!_posed)
        {
            _localPosition = _model.localPosition;
            _localRotation = _model.localRotation;
            _posed = true;
        }
        var down = FrameSequence.Smooth(time / PilotMotion.Land);
        var offset = new Vector3(0f, PilotMotion.HeadOut * (1f - down), Mathf.Lerp(Inside, -Behind, down));
        _model.SetPositionAndRotation(pos + rot * offset, rot);
    }

    internal void Stop()
    {
        FirstPerson(false, null);
        if (!_posed) return;
        _posed = false;
        if (_model == null || _model.WasCollected) return;
        _model.localPosition = _localPosition;
        _model.localRotation = _localRotation;
    }

    /// <summary>
    /// Looked through by the local pilot's camera, the body draws only its shadow, so that its
    /// own head does not fill the view; otherwise it is drawn.
    /// </summary>
    internal void FirstPerson(bool on, Camera camera)
    {
        var looked = on && _local && camera != null;
        if (looked == _looked) return;
        _looked = looked;
        foreach (var renderer in _renderers)
            if (renderer != null && !renderer.WasCollected) ForgeVisual.SurfaceLook.SetShadowOnly(renderer, looked);
    }
}
