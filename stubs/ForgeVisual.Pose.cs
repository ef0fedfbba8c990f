// Stands in for ForgeVisual's pose copying: a suit model's links read as a pose target, and a
// pilot body's bone rotations copied onto them each frame, with the arms reaching for the
// pilot's hands.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ForgeVisual;

public enum BodyBone
{
    Hips, Spine, Chest, UpperChest, Neck, Head,
    ShoulderL, UpperArmL, ForearmL, HandL, ShoulderR, UpperArmR, ForearmR, HandR,
    ThighL, ShinL, FootL, ToesL, ThighR, ShinR, FootR, ToesR,
    // The same bones under their humanoid names.
    LeftShoulder = ShoulderL, LeftUpperArm = UpperArmL, LeftLowerArm = ForearmL, LeftHand = HandL,
    RightShoulder = ShoulderR, RightUpperArm = UpperArmR, RightLowerArm = ForearmR, RightHand = HandR,
    LeftUpperLeg = ThighL, LeftLowerLeg = ShinL, LeftFoot = FootL, LeftToes = ToesL,
    RightUpperLeg = ThighR, RightLowerLeg = ShinR, RightFoot = FootR, RightToes = ToesR,
}

// How a worn piece is sized to the body: as authored, or by the gap or girth of the limb.
public enum BodyMeasure { Author, Gap, Girth }

// A suit node driven by a body bone: Child is the link it points at (-1: none), Follow the link
// whose turn it keeps after the arms reach (-1: none), and the Or bones stand in, in order, for
// a body that lacks Bone.
public sealed record PoseLink(string Model, BodyBone Bone, int Child, int Follow, BodyBone? Or1, BodyBone? Or2, BodyBone? Or3)
{
    internal IEnumerable<BodyBone> Sources()
    {
        yield return Bone;
        foreach (var b in new[] { Or1, Or2, Or3 }) if (b is { } bone) yield return bone;
    }
}

// A two-bone arm (links Upper, Lower, Hand) whose hand reaches where the pilot's hand is, measured
// from the Anchor link.
public sealed record PoseReach(int Upper, int Lower, int Hand, int Anchor);

public sealed partial class PoseTarget
{
    private readonly Transform[] _bones;
    private readonly Quaternion[] _restRotations;
    private readonly Vector3[] _restPositions;
    private readonly Quaternion[] _restTurns;

    internal PoseTarget(Transform root, Transform[] bones, PoseLink[] links)
    {
        Root = root;
        Links = links;
        _bones = bones;
        _restRotations = bones.Select(b => b != null ? b.localRotation : Quaternion.identity).ToArray();
        _restPositions = bones.Select(b => b != null ? b.localPosition : Vector3.zero).ToArray();
        _restTurns = bones.Select(b => b != null ? Quaternion.Inverse(root.rotation) * b.rotation : Quaternion.identity).ToArray();
    }

    internal Transform Root { get; }
    internal PoseLink[] Links { get; }
    internal int Count => _bones.Length;

    public Transform Bone(int link) => _bones[link];

    // The bind-time turn of a link, relative to the root.
    internal Quaternion RestTurn(int link) => _restTurns[link];

    public void Rest()
    {
        for (var i = 0; i < _bones.Length; i++)
        {
            if (_bones[i] == null) continue;
            _bones[i].localRotation = _restRotations[i];
            _bones[i].localPosition = _restPositions[i];
        }
    }
}

public sealed partial class PoseCopy
{
    private readonly Component _body;
    private readonly PoseTarget _target;
    private readonly PoseReach[] _reach;
    private readonly Transform[] _sources;
    private readonly Quaternion[] _sourceBind;
    private bool _released;

    internal PoseCopy(Component body, PoseTarget target, PoseReach[] reach)
    {
        _body = body;
        _target = target;
        _reach = reach ?? Array.Empty<PoseReach>();
        _sources = target.Links.Select(l => l.Sources().Select(b => Models.BodyBoneOf(body.transform, b)).FirstOrDefault(t => t != null)).ToArray();
        // Rotations are copied as the change since binding, each side in its own root's frame,
        // the target's rest being its bind pose.
        _sourceBind = _sources.Select(s => s != null ? Quaternion.Inverse(body.transform.rotation) * s.rotation : Quaternion.identity).ToArray();
        Scale = Height(i => target.Bone(i)) is var suit and > 0f && Height(i => _sources[i]) is var pilot and > 0f ? suit / pilot : 1f;
    }

    // From the pilot's frame to the suit's.
    public Quaternion Turn => _target.Root.rotation * Quaternion.Inverse(_body.transform.rotation);

    // The suit's size over the pilot's, measured up the chain from the first link.
    public float Scale { get; }

    public Transform Source(int link) => _sources[link];

    public bool Apply()
    {
        if (_released || _body == null || _target.Root == null) return false;
        var bodyTurn = Quaternion.Inverse(_body.transform.rotation);
        for (var i = 0; i < _sources.Length; i++)
            if (_sources[i] != null && _target.Bone(i) != null)
                _target.Bone(i).rotation = _target.Root.rotation * (bodyTurn * _sources[i].rotation * Quaternion.Inverse(_sourceBind[i])) * _target.RestTurn(i);
        var kept = _target.Links.Select((l, i) => l.Follow >= 0 && _target.Bone(i) != null ? _target.Bone(i).rotation : default).ToArray();
        foreach (var r in _reach) Reach(r);
        for (var i = 0; i < kept.Length; i++)
            if (_target.Links[i].Follow >= 0 && _target.Bone(i) != null) _target.Bone(i).rotation = kept[i];
        return true;
    }

    public void Release() => _released = true;

    // Four passes of cyclic descent: the forearm, then the upper arm, turn the hand toward the goal.
    private void Reach(PoseReach r)
    {
        Transform hand = _target.Bone(r.Hand), anchor = _target.Bone(r.Anchor), from = _sources[r.Hand], at = _sources[r.Anchor];
        if (hand == null || anchor == null || from == null || at == null || _target.Bone(r.Upper) == null || _target.Bone(r.Lower) == null) return;
        var goal = anchor.position + Turn * (from.position - at.position) * Scale;
        for (var pass = 0; pass < 4; pass++)
            foreach (var joint in new[] { _target.Bone(r.Lower), _target.Bone(r.Upper) })
                joint.rotation = Models.FromTo(hand.position - joint.position, goal - joint.position) * joint.rotation;
    }

    private float Height(Func<int, Transform> bone)
    {
        var length = 0f;
        for (var i = 0; i >= 0 && i < _target.Links.Length; i = _target.Links[i].Child)
        {
            var child = _target.Links[i].Child;
            if (child < 0) break;
            if (bone(i) == null || bone(child) == null) return 0f;
            length += Vector3.Distance(bone(i).position, bone(child).position);
        }
        return length;
    }
}
