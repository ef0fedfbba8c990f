// Stands in for ForgeVisual's worn copies: a suit model's shell pieces worn on the pilot's
// first-person arms, and a copy of the pilot's held weapon carried in the suit's hand.
using System;
using System.Linq;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeVisual;

// A model node worn on a body bone; Hide pieces (off the arms) are not drawn in first person.
public sealed record WearBone(string Node, BodyBone Bone, bool Hide, BodyMeasure Measure);

public sealed partial class FirstPersonWearOptions
{
    public WearBone[] Bones { get; init; } = Array.Empty<WearBone>();
    // Nodes that keep their authored place on their parent (hinged parts stay shut).
    public string[] FollowParent { get; init; } = Array.Empty<string>();
    public string Label { get; init; }
}

public sealed partial class FirstPersonWear
{
    private readonly GameObject _copy;
    private readonly string _label;
    private readonly (Transform Node, Transform Body)[] _worn;
    private readonly (Transform Node, Vector3 Position, Quaternion Rotation)[] _hinged;
    private readonly ColourLine _colour;
    private bool _active;
    private string _property;

    internal FirstPersonWear(PlayerAgent agent, ModelHandle model, FirstPersonWearOptions options)
    {
        _label = options.Label ?? model.Name;
        _copy = model.Build();
        _copy.name = _label + " (first person)";
        _copy.SetActive(false);
        var arms = agent.FPItemHolder != null ? agent.FPItemHolder.FPSArms : null;
        var body = arms != null ? arms.transform : agent.AnimatorBody;
        var pieces = options.Bones.Select(b => (Node: Models.Find(_copy.transform, b.Node), Body: Models.BodyBoneOf(body, b.Bone), b.Hide))
            .Where(p => p.Node != null).ToArray();
        // Shrinking a bone to nothing takes its skinned part out of view.
        foreach (var p in pieces.Where(p => p.Hide)) p.Node.localScale = Vector3.zero;
        _worn = pieces.Where(p => !p.Hide).Select(p => (p.Node, p.Body)).ToArray();
        _hinged = options.FollowParent.Select(n => Models.Find(_copy.transform, n)).Where(t => t != null)
            .Select(t => (t, t.localPosition, t.localRotation)).ToArray();
        _colour = new ColourLine(text => { if (Alive) Stubs.Screen.Say($"shell {_label} {_property} {text}"); });
        Stubs.Screen.Say($"shell {_label} built: {_worn.Length} worn pieces");
    }

    public bool Alive => _copy != null;

    public void Activate()
    {
        if (!Alive || _active) return;
        _active = true;
        _copy.SetActive(true);
        Follow();
        Stubs.Screen.Say($"shell {_label} worn");
    }

    public void Deactivate()
    {
        if (!Alive || !_active) return;
        _active = false;
        _copy.SetActive(false);
        Stubs.Screen.Say($"shell {_label} off");
    }

    public void Destroy()
    {
        _active = false;
        if (_copy != null) Object.Destroy(_copy);
    }

    // Each worn piece sits on its arm bone; hinged parts keep their authored place.
    public void Follow()
    {
        if (!_active || !Alive) return;
        foreach (var (node, body) in _worn)
            if (body != null) node.SetPositionAndRotation(body.position, body.rotation);
        foreach (var (node, position, rotation) in _hinged)
        {
            node.localPosition = position;
            node.localRotation = rotation;
        }
    }

    public void SetColor(string property, Color colour)
    {
        _property = property;
        _colour.Set(colour);
    }
}

public sealed partial class HeldMirror
{
    private readonly PlayerAgent _agent;
    private readonly int _layer;
    private readonly string _label;
    private ItemEquippable _item;
    private GameObject _copy;
    private Transform _muzzle;
    private bool _shadowOnly;

    internal HeldMirror(PlayerAgent agent, int layer, string label) => (_agent, _layer, _label) = (agent, layer, label);

    public void ShadowOnly(bool on)
    {
        _shadowOnly = on;
        if (_copy != null)
            foreach (var r in _copy.GetComponentsInChildren<Renderer>(true)) SurfaceLook.SetShadowOnly(r, on);
    }

    // Copies the pilot's wielded item again when it changed: its meshes and its muzzle, placed as
    // on the item.
    public void Refresh()
    {
        var item = _agent != null && _agent.Inventory != null ? _agent.Inventory.WieldedItem : null;
        if (item == _item && (item == null || _copy != null)) return;
        Destroy();
        if (item == null) return;
        _item = item;
        _copy = new GameObject($"{_label} held {item.name}") { layer = _layer };
        foreach (var filter in item.GetComponentsInChildren<MeshFilter>(true))
        {
            var part = Part(filter.name, filter.transform);
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            part.gameObject.AddComponent<MeshRenderer>();
        }
        var muzzle = item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Contains("muzzle", StringComparison.OrdinalIgnoreCase));
        if (muzzle != null) _muzzle = Part("muzzle", muzzle);
        _copy.SetActive(false);
        ShadowOnly(_shadowOnly);
        Stubs.Screen.Say($"held {item.name} mirrored on {_label}");
    }

    private Transform Part(string name, Transform of)
    {
        var part = new GameObject(name) { layer = _layer }.transform;
        part.SetParent(_copy.transform, false);
        part.localPosition = _item.transform.InverseTransformPoint(of.position);
        part.localRotation = Quaternion.Inverse(_item.transform.rotation) * of.rotation;
        return part;
    }

    // The copy takes the item's place relative to the pilot's hand (source), turned and scaled
    // into the suit's, on the suit's hand (bone).
    public void Place(Quaternion turn, Transform source, Transform bone, float scale)
    {
        if (_copy == null || _item == null || bone == null) return;
        var item = _item.transform;
        var offset = source != null ? item.position - source.position : Vector3.zero;
        _copy.transform.SetPositionAndRotation(bone.position + turn * offset * scale, turn * item.rotation);
        _copy.transform.localScale = Vector3.one * scale;
        _copy.SetActive(true);
    }

    public void Hide()
    {
        if (_copy != null) _copy.SetActive(false);
    }

    public void Destroy()
    {
        if (_copy != null) Object.Destroy(_copy);
        _copy = null;
        _muzzle = null;
        _item = null;
    }

    public bool TryMuzzle(ref Vector3 muzzle)
    {
        if (_copy == null || !_copy.activeSelf) return false;
        muzzle = (_muzzle != null ? _muzzle : _copy.transform).position;
        return true;
    }
}
