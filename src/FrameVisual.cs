/*
 * Drives the visible exosuit for one FrameUnit, working from that unit's record. Tick runs first
 * each frame: it compares the record with the last state and pilot it saw, calls Transition when
 * either changes, and then drives sounds, the drop-in landing, wreck effects, point lights and the
 * glow. LateTick then places the model and opens or closes the plates by sampling the 'open' and
 * 'close' clips. While someone pilots the suit, it hides that pilot's own body and copies their
 * pose onto the suit. Many fields hold the last value seen from the record, so each cue fires once
 * on an edge rather than every frame. Create builds the visual and Destroy releases everything it
 * took.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ForgeAudio;
using ForgeCore;
using ForgeOrdnance;
using GTFO.API.Extensions;
using ForgeVisual;
using ProjectAssets = ForgeOrdnanceFrames.FrameAssets;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>The exosuit's model, with its sounds, lights and effects.</summary>
internal sealed partial class FrameVisual : IBodySoundHandler
{
    private const float FallHeight = 40f;
    internal const float FallSeconds = 2f;
    internal const float ArriveSeconds = 3.5f;
    private const float ShakeRange = 40f;
    private const float LimbReach = 1f;
    private static readonly Color LampColour = new(1f, 0.85f, 0.6f, 0.85f);
    /// <summary>
    /// Shared by every visual and keyed by model plus opening nodes. Each entry holds the open
    /// events, the close events, and the close-clip time at which the plates are shut, so each
    /// model's timeline is worked out only once.
    /// </summary>
    private static readonly Dictionary<string, (PlateEvent[], PlateEvent[], float)> PlateTables = new(StringComparer.Ordinal);
    /// <summary>
    /// A landing impact with no noise radius, used by Land for a frame that appears already
    /// standing rather than seen falling.
    /// </summary>
    private static readonly ForgeOrdnance.OrdnanceImpact StandingImpact = LandImpactOf(0f);
    private static readonly PointLightSpec WreckLight = new(new Color(1.0f, 0.52f, 0.20f), 5.5f, 1.1f, 0, 0.25f);
    private static readonly PointLightSpec LampLight = new(new Color(1.0f, 0.12f, 0.08f), 2.5f, 1.1f, 0, 0);

    private readonly FrameUnit _unit;
    private readonly GameObject _root;
    private readonly Animation _animation;
    private readonly SkinnedMeshRenderer[] _renderers;
    private readonly Transform _muzzle, _chest, _head;
    private readonly AnimationClip _open, _close;
    private readonly Transform[] _backParts, _seamParts;
    /// <summary>
    /// These start empty, so PlateSounds plays nothing when a model lacks its clips.
    /// </summary>
    private readonly PlateEvent[] _openEvents = [], _closeEvents = [];
    private const float HelmetEstimate = .3f;
    /// <summary>
    /// Starts at the 0.3 m estimate and is replaced only by a MeasureHelmet reading between 0.05
    /// and 1 m.
    /// </summary>
    private float _helmetAboveHead = HelmetEstimate;
    /// <summary>
    /// Whether the renderers are currently switched to update off screen; Open flips them only when
    /// this changes.
    /// </summary>
    private bool _plateOpen;
    private bool _eventsClosing;
    /// <summary>
    /// Cursor into the open or close event list, reset whenever the plates change direction.
    /// </summary>
    private int _eventStep;
    private bool _ownHidden;
    /// <summary>
    /// Renderers that ForceOff hid, so Models.ShowRenderers can turn exactly these back on.
    /// </summary>
    private readonly List<Renderer> _forcedOff = [];
    private readonly PilotHull _hull = new();
    /// <summary>
    /// The frame number and the tracer count within it, which cap tracers per frame in Shots.
    /// </summary>
    private int _tracerFrame, _tracersThisFrame;
    private ulong _shownPilot;
    /// <summary>
    /// Starts at a cast value, so unless a record's state is 255 the first Tick calls Transition.
    /// </summary>
    private FrameState _shown = (FrameState)255;
    private Player.PlayerAgent _pilot;
    private PilotBody _body;
    /// <summary>
    /// _seenShieldUp starts true, so a frame created live with its barrier down registers an edge
    /// on its first barrier tick.
    /// </summary>
    private bool _pilotLocal, _hidden, _landed, _airborne, _silenced, _seenShieldUp = true;
    private ForgeAudio.BodySoundClaim _bodySounds;
    /// <summary>
    /// -1 means no loop is playing. A loop is restarted when the suit's dimension differs from the
    /// one it was started in.
    /// </summary>
    private int _servoDimension = -1, _boostDimension = -1;
    private float _arriveStart;
    /// <summary>
    /// A value of -1 for _bootAt or _voiceAt means no cue is pending.
    /// </summary>
    private float _stateStart, _bootAt = -1f, _voiceAt = -1f, _nextHideCheck;
    /// <summary>
    /// Infinity, so the first shield reading is never counted as a hit.
    /// </summary>
    private float _seenShield = float.PositiveInfinity;
    private readonly FrameCarry _carry = new();
    /// <summary>
    /// NaN until MeasureHelmet reads the model; OnBack returns points unchanged while it is NaN.
    /// </summary>
    private float _backPlane = float.NaN;
    /// <summary>
    /// -1 means no eject or close animation is running; IdlePlates clears them when they finish.
    /// </summary>
    private float _ejectStart = -1f, _closeStart = -1f;
    private readonly int _wreckKey = Fx.NewKey();
    private OrdnanceDrop _drop;
    private float _yaw;
    private float _seenBoost;
    /// <summary>
    /// A cast value that TickGlow treats as having no previous look, so the first blend starts from
    /// the new look itself.
    /// </summary>
    private GlowLook _glowLook = (GlowLook)255;
    private float _nextPilotTry;
    private bool _seenSiege;
    private readonly string _identity;
    private float _seenArmor;
    private float _nextShieldHitSound;
    private bool _armorAlarm;
    private ForgeAudio.AudioHandle _servo, _boostLoop, _siegeDeploy;
    private bool _seenDeploy;
    private readonly FrameRocketPod _rocketPod;
    private Light _light;
    private float _lightRange, _lightAngle, _lightIntensity, _appliedRange;
    private Color _lightColour;
    private ForgeVisual.GlowSpot _lamp;
    private const float LampSize = .09f;
    private bool _helmetMeasured;
    private const float HelmetRadius = .5f;
    private OrdnanceImpact _fallImpact;
    internal const float NameGap = .2f;
    private GameObject _nameAnchor;
    private NavMarker _marker;
    private GameObject _markerOriginal;
    internal float StateStart => _stateStart;

    internal Vector3 NameAt
    {
        get
        {
            // Without a head node, a point 1.9 m above the root stands in. Example: head at y 1.8
            // with the 0.3 m estimate and the 0.2 m gap gives a name at y 2.3.
            var head = _head != null ? _head.position : _root.transform.position + Vector3.up * 1.9f;
            return new Vector3(head.x, head.y + _helmetAboveHead + NameGap, head.z);
        }
    }
    private StepGate _stepGate;
    private const float EjectSeconds = 1.6f;
    private const float PulseWatchRange = 60;
    private float _nextChargeFx, _nextWreckFlame, _nextWreckSmoke, _nextPulseWatch, _nextPulse;
    private int _chargeTicks;
    private Trail _chargeTrail;
    private TrailStyle _chargeStyle;
    private bool _kicked;
    private int _wreckLight, _lampLight;

    internal Color GlowColour { get; private set; } = Color.black;

    /// <summary>
    /// Finds the model's nodes, sorts the opening parts into back plates and seam parts, solves or
    /// reuses the plate timelines, widens the renderer bounds, reads the pose target and builds the
    /// rocket pod.
    /// </summary>
    private FrameVisual(FrameUnit unit, GameObject root)
    {
        _unit = unit;
        _identity = FrameAudio.Identity(unit);
        _seenArmor = unit.Record.Armor;
        _root = root;
        _renderers = [.. root.GetComponentsInChildren<SkinnedMeshRenderer>(true)];
        _animation = root.GetComponentInChildren<Animation>(true);
        if (_animation == null)
            Plugin.Logger.ErrorOnce($"Exosuit model {unit.Record.Spec.Model} has no Animation; it does not visibly open.");
        _muzzle = Models.Find(root.transform, "hand.R");
        _chest = Models.Find(root.transform, "chest");
        _head = Models.Find(root.transform, "head");

        // Parts whose node is missing are skipped, so nodes and seams stay parallel lists with one
        // entry per found part.
        var opening = unit.Record.Spec.Opening;
        var nodes = new List<Transform>();
        var back = new List<Transform>();
        var seams = new List<bool>();
        if (opening != null)
            foreach (var part in opening.Parts)
            {
                var node = Models.Find(root.transform, part.Node);
                if (node == null)
                {
                    Plugin.Logger.ErrorOnce(
                        $"Exosuit model {unit.Record.Spec.Model} has no node '{part.Node}' (Opening); that part does not open.");
                    continue;
                }
                nodes.Add(node);
                seams.Add(part.Seam);
                // Back plates, picked by the "plate.back." prefix, are where EjectFx launches its
                // effects.
                if (part.Node.StartsWith("plate.back.", StringComparison.Ordinal)) back.Add(node);
            }
        _backParts = [.. back];
        var splitting = new List<Transform>();
        // seams[i] belongs to nodes[i], so the seam parts are the found nodes flagged as seams;
        // VentSeam puts steam at each of them.
        for (var i = 0; i < nodes.Count; i++) if (seams[i]) splitting.Add(nodes[i]);
        _seamParts = [.. splitting];
        // Both ordering and cadence are read from the model, once per model.
        _open = _animation != null ? _animation.GetClip("open") : null;
        _close = _animation != null ? _animation.GetClip("close") : null;
        if (opening != null && _animation != null && (_open == null || _close == null))
            Plugin.Logger.ErrorOnce(
                $"Exosuit model {unit.Record.Spec.Model} lacks its "
                + $"{(_open == null ? "'open'" : "")}{(_open == null && _close == null ? " and " : "")}"
                + $"{(_close == null ? "'close'" : "")} clip; it does not visibly open.");
        if (_open != null && _close != null && _animation != null)
        {
            // The key includes each node name, with "!" marking seams, so one model with a
            // different set of parts gets its own timeline.
            var key = unit.Record.Spec.Model + "|"
                      + string.Join(",", nodes.Select((n, i) => n.name + (seams[i] ? "!" : "")));
            if (!PlateTables.TryGetValue(key, out var solved))
            {
                // Offsets hands back the per-frame step through 'step', and the second call
                // overwrites it with the close clip's own step.
                _openEvents = PlateTimeline.Opening(Offsets(_open, nodes, out var openDegrees, out var step), openDegrees, [.. seams], step);
                _closeEvents = PlateTimeline.Closing(Offsets(_close, nodes, out var closeDegrees, out step), closeDegrees, step);
                // The shut time is the smaller of the close clip's length and its last sampled
                // frame. Example: a 1 s clip at 30 fps gives 31 samples, (31 − 1) / 30 = 1 s.
                PlateTables[key] = (_openEvents, _closeEvents, Math.Min(_close.length, (closeDegrees.Length - 1) * step));
            }
            else
            {
                var (open, close, closed) = solved;
                _openEvents = open;
                _closeEvents = close;
                // On a cached model the close clip is sampled at its stored shut time. On both
                // paths, the open clip is sampled at zero last.
                _close.SampleAnimation(_animation.gameObject, closed);
            }
            _open.SampleAnimation(_animation.gameObject, 0);
        }
        if (_head == null)
            Plugin.Logger.ErrorOnce(
                $"Exosuit model {unit.Record.Spec.Model} has no 'head' node; its name sits at a fixed height.");
        // The clips move the plates well clear of their authored bounds, so the bounds
        // are widened to keep the renderers from being culled.
        foreach (var renderer in _renderers)
        {
            var bounds = renderer.localBounds;
            bounds.Expand(2f);
            renderer.localBounds = bounds;
        }
        // With no skinned renderers there is no pose target, and pose copying, the charge lean and
        // the overheat bursts all do nothing.
        _pose = _renderers.Length > 0
            ? Models.ReadPoseTarget(root.transform, _renderers[0], FrameBodyRig.PoseLinks, unit.Record.Spec.Model)
            : null;
        if (nodes.Count == 0)
            Plugin.Logger.ErrorOnce(
                $"Exosuit model {unit.Record.Spec.Model} has no opening parts; it does not visibly open.");
        // A pod whose rockets are still cooling is given the time the cooldown began. Example:
        // ready at 110 with a 30 s cooldown passes 80; otherwise negative infinity.
        if (unit.Record.Spec.Rockets is { } rocketsRecord)
        {
            var now = UnityEngine.Time.time;
            _rocketPod = FrameRocketPod.Create(
                root.transform,
                rocketsRecord,
                unit.Record.RocketsReadyAt > now ? unit.Record.RocketsReadyAt - rocketsRecord.Cooldown : float.NegativeInfinity);
        }
    }

    /// <summary>
    /// Samples a clip once per asset frame and returns, for each sample and node, the distance
    /// moved from rest; 'degrees' gets the matching angle turned. The open clip's first frame is
    /// the rest pose, read before sampling. Example: a 1.5 s clip at 30 fps gives round(45) + 1 =
    /// 46 samples at k/30 s, with the last clamped to the clip length. The model is left at the
    /// final sample.
    /// </summary>
    private float[][] Offsets(
        AnimationClip clip,
        List<Transform> nodes,
        out float[][] degrees,
        out float step)
    {
        var go = _animation.gameObject;
        _open.SampleAnimation(go, 0f);
        var rest = new Vector3[nodes.Count];
        var restRot = new Quaternion[nodes.Count];
        for (var i = 0; i < nodes.Count; i++)
        {
            rest[i] = nodes[i].localPosition;
            restRot[i] = nodes[i].localRotation;
        }
        // One offset per asset frame.
        var assetFps = clip.frameRate > 0 ? clip.frameRate : 30f;
        var count = Mathf.RoundToInt(clip.length * assetFps) + 1;
        step = 1f / assetFps;
        var at = new float[count][];
        degrees = new float[count][];
        for (var k = 0; k < count; k++)
        {
            clip.SampleAnimation(go, Math.Min(clip.length, k * step));
            at[k] = new float[nodes.Count];
            degrees[k] = new float[nodes.Count];
            for (var i = 0; i < nodes.Count; i++)
            {
                at[k][i] = (nodes[i].localPosition - rest[i]).magnitude;
                degrees[k][i] = Quaternion.Angle(nodes[i].localRotation, restRot[i]);
            }
        }
        return at;
    }

    /// <summary>
    /// Divides the spec's glow by its largest channel when that exceeds 1. Example: (2, 1, 0.5)
    /// becomes (1, 0.5, 0.25), while (0.5, 0.2, 0) is left alone because the divisor is at least 1.
    /// </summary>
    internal static Color NameColour(FrameSpec spec)
    {
        var light = spec.Light;
        var scale = Math.Max(1f, Math.Max(light.GlowR, Math.Max(light.GlowG, light.GlowB)));
        return new Color(light.GlowR / scale, light.GlowG / scale, light.GlowB / scale, 1f);
    }

    /// <summary>
    /// Spawns the model at the record's position and yaw and wraps it; returns null when the model
    /// cannot be spawned.
    /// </summary>
    internal static FrameVisual Create(FrameUnit unit, bool replayed = false)
    {
        var r = unit.Record;
        var obj = ProjectAssets.Spawn(r.Spec.Model, new Vector3(r.X, r.Y, r.Z), Quaternion.Euler(0f, r.Yaw, 0f));
        if (obj == null) return null;
        obj.name = "ForgeOrdnanceFrames.Frame." + r.ThrowId;
        var visual = new FrameVisual(unit, obj);
        // Seeded from the current armour, so a frame that is already low raises no alarm on
        // creation.
        visual._armorAlarm = r.Armor <= r.Spec.Armor * .25f;
        // A replayed frame joins partway through its state. The seen values are seeded so passed
        // edges do not replay their cues, the timeline is shifted, and Tick and LateTick run at
        // once so it shows in place this frame.
        if (replayed)
        {
            visual._seenBoost = r.BoostEndsAt;
            visual._seenSiege = r.Sieged;
            visual._seenShieldUp = FrameRules.BarrierUp(r);
            visual.Transition(r, UnityEngine.Time.time, replayed: true);
            // Counted as landed unless more than 1.5 s of Arriving remain. That margin equals
            // ArriveSeconds minus FallSeconds (3.5 − 2), so a frame past its fall is not set down
            // again by Land.
            visual._landed = r.State != FrameState.Arriving || r.StateEndsAt - 1.5f <= Time.time;
            visual.Tick(UnityEngine.Time.time);
            visual.LateTick(UnityEngine.Time.time);
        }
        return visual;
    }

    /// <summary>The retained rockets, for the host's replies and effects. Null when unarmed.</summary>
    internal FrameRocketPod RocketPod => _rocketPod;

    /// <summary>Where the pilot's weapon is.</summary>
    internal Vector3 Muzzle => HeldMuzzle(out var held)
        ? held
        : _muzzle != null ? _muzzle.position + _root.transform.forward * BumpSeconds
            : _root.transform.position + Vector3.up * 1.5f;
    internal void Tick(float now)
    {
        var r = _unit.Record;
        // A change of pilot also goes through Transition, even when the state stays the same.
        if (r.State != _shown || r.Pilot != _shownPilot) Transition(r, now);
        // The pilot's agent may not be found yet, so the lookup is retried once a second until it
        // is.
        if (r.HasPilot && _pilot == null && now >= _nextPilotTry)
        {
            _nextPilotTry = now + 1f;
            TakePilot(r.Pilot);
        }
        MoveMarker();
        TickServo(r);
        // The boot cue fires once when its time comes, and only if the frame is still entering or
        // piloted.
        if (_bootAt >= 0f && now >= _bootAt)
        {
            _bootAt = -1f;
            if (r.State is FrameState.Entering or FrameState.Piloted) Sound(FrameSound.Boot);
        }
        if (_voiceAt >= 0f && now >= _voiceAt)
        {
            _voiceAt = -1f;
            // The ready voice plays only when the local player is not riding this unit.
            if (r.State is FrameState.Entering or FrameState.Piloted && LocalPilot.Unit != _unit)
                Sound(FrameSound.VoiceReady);
        }
        // The alarm sounds when armour crosses to a quarter or less while piloted. _armorAlarm
        // follows armour every tick, so it rearms once armour rises above that again. Example: 400
        // armour alarms at 100.
        var low = r.Armor <= r.Spec.Armor * .25f;
        if (r.State == FrameState.Piloted && low && !_armorAlarm) Sound(FrameSound.Alarm);
        _armorAlarm = low;
        if (r.State == FrameState.Piloted && r.Armor < _seenArmor) Sound(FrameSound.ArmorHit);
        _seenArmor = r.Armor;
        if (r.BoostEndsAt != _seenBoost)
            _seenBoost = r.BoostEndsAt;
        TickBoost(r, now);
        // The deploy loop starts on the rising edge of a pending deploy and fades out over 0.12 s
        // on the falling edge.
        var deploying = r.SiegeDeployEndsAt > 0f;
        if (deploying != _seenDeploy)
        {
            _seenDeploy = deploying;
            if (deploying) _siegeDeploy = FrameAudio.PlayAttached(FrameSound.SiegeDeploy, _identity, _root.transform, Dimension, _pilotLocal);
            else if (_siegeDeploy != null && _siegeDeploy.State != PlaybackState.Stopped)
                _siegeDeploy.Stop(.12f);
        }
        // A siege rides the wire even for a frame nobody is piloting; the cues are the
        // two edges of it, not the state.
        if (r.Sieged != _seenSiege)
        {
            _seenSiege = r.Sieged;
            Sound(FrameSounds.Siege(r.Sieged));
            if (r.Sieged) SiegeFx();
        }
        // Watched while the frame stands empty as well as while it is piloted.
        if (r.Spec.Shield != null) TickBarrier(r, now);
        _rocketPod?.Tick(now);

        switch (r.State)
        {
            case FrameState.Idle:
                // An idle frame that was not seen landing is set down where it stands. Once landed
                // and idle for over a second, the helmet is measured one time.
                if (!_landed)
                {
                    Land(new Vector3(r.X, r.Y, r.Z));
                }
                else if (!_helmetMeasured && now - _stateStart > 1f)
                    MeasureHelmet(r);
                break;
            case FrameState.Destroyed:
            {
                // The wreck sinks along WreckSink over the same 12 s span Transition uses for
                // Destroyed, scaled to at most 2.5 m if that curve stays within one.
                var age = now - _stateStart;
                _root.transform.position = new Vector3(r.X, r.Y, r.Z)
                    + Vector3.down * FrameEffectsPlan.WreckSink(age, 12f) * 2.5f;
                WreckFx(now, age);
                break;
            }
        }

        TickFxLight(r, now);
        TickGlow(r, now);
        if (_hidden && now >= _nextHideCheck) WatchHidden(now);
    }

    /// <summary>
    /// How far the helmet's top stands over the head bone, read off the model: the
    /// highest vertex inside a half-metre column around the head. Also records the
    /// back-most point of the model, for effects pulled onto the back.
    /// </summary>
    private void MeasureHelmet(FrameRecord r)
    {
        // Set first, so a failed or rejected reading is not retried.
        _helmetMeasured = true;
        if (_head == null) return;
        var headPos = _head.position;
        var top = float.NegativeInfinity;
        var back = float.PositiveInfinity;
        // One mesh, reused for every renderer.
        var baked = new Mesh();
        try
        {
            foreach (var renderer in _renderers)
            {
                if (renderer == null || renderer.WasCollected) continue;
                renderer.BakeMesh(baked);
                var verts = baked.vertices;
                var world = renderer.transform;
                for (var i = 0; i < verts.Length; i++)
                {
                    var point = world.TransformPoint(verts[i]);
                    // Back-most model z of any mesh.
                    back = Math.Min(back, _root.transform.InverseTransformPoint(point).z);
                    var dx = point.x - headPos.x;
                    var dz = point.z - headPos.z;
                    // 0.25 is the square of the 0.5 m column radius, compared against the
                    // horizontal distance from the head.
                    if (dx * dx + dz * dz > .25f) continue;
                    top = Math.Max(top, point.y);
                }
            }
        }
        catch (Exception exception)
        {
            // On failure the estimate stays and the back plane is left unset.
            Plugin.Logger.ErrorOnce(
                $"Name plate of {r.Spec.Model}: the meshes could not be read for the helmet top "
                + $"({exception}); it sits {HelmetEstimate:F2} m over the head bone.");
            return;
        }
        finally
        {
            UnityEngine.Object.Destroy(baked);
        }
        if (!float.IsPositiveInfinity(back)) _backPlane = back;
        var above = top - headPos.y;
        // A reading with no vertex in the column, or outside 0.05 to 1 m, keeps the estimate.
        if (float.IsNegativeInfinity(top) || above < .05f || above > 1f)
        {
            Plugin.Logger.ErrorOnce(
                $"Name plate of {r.Spec.Model}: the helmet top reads {above:F2} m over the head bone; "
                + $"it sits {HelmetEstimate:F2} m over it.");
            return;
        }
        _helmetAboveHead = above;
    }

    internal void LateTick(float now) => Present(now);

    /// <summary>
    /// Positions everything for the state last shown, as opposed to the record's state, so it
    /// follows Transition's timing from _stateStart.
    /// </summary>
    private void Present(float now)
    {
        var record = _unit.Record;
        if (_pilot != null && _pilot.WasCollected) _pilot = null;
        switch (_shown)
        {
            case FrameState.Entering:
            {
                var elapsed = now - _stateStart;
                Stand(record);
                // The plates and the pilot's visibility both follow the time since entering began.
                // The local pilot's view hides the suit only while LocalPilot reports them inside.
                var plates = FrameSequence.EnterPlates(elapsed, OpenLength, CloseLength);
                Open(plates);
                PlateSounds(plates);
                Conceal(!FrameSequence.PilotShownEntering(elapsed));
                _body?.Stop();
                Own(_pilotLocal && LocalPilot.Inside);
                TickLight(false);
                _carry.Release();
                Unpose();
                break;
            }
            case FrameState.Exiting:
            {
                var elapsed = now - _stateStart;
                Stand(record);
                var plates = FrameSequence.ExitPlates(elapsed, OpenLength);
                Open(plates);
                PlateSounds(plates);
                Conceal(!FrameSequence.PilotShownExiting(elapsed));
                // The ejected body is posed for 1.6 s, starting 0.78 s into exiting; before and
                // after that the body is stopped. The local pilot's suit is shadow-only for those
                // first 0.78 s.
                var ejectAt = elapsed - 0.78f;
                if (ejectAt >= 0f && ejectAt < EjectSeconds) PoseBody(record, ejectAt);
                else _body?.Stop();
                Own(_pilotLocal && elapsed < 0.78f);
                TickLight(false);
                _carry.Release();
                Unpose();
                break;
            }
            default:
                IdlePlates(now);
                _body?.Stop();
                // Without a live agent actually piloting, the suit drops all pilot-following and
                // leaves the body sounds to the pilot.
                if (_pilot == null || !record.HasPilot || record.State != FrameState.Piloted)
                {
                    Own(false);
                    TickLight(false);
                    Unpose();
                    Silence(false);
                    _carry.Release();
                    break;
                }
                Conceal(true);
                Silence(true);
                // The local pilot uses the controller's smoothed position. Others use the agent's
                // position.
                var position = _pilotLocal && _pilot.PlayerCharacterController != null
                    ? _pilot.PlayerCharacterController.SmoothPosition
                    : _pilot.Position;
                var forward = _pilot.Rotation * Vector3.forward;
                forward.y = 0f;
                // Yaw is kept from before when the pilot looks nearly straight up or down, since
                // the flattened forward is then too short to aim by.
                if (forward.sqrMagnitude > .0001f) _yaw = Quaternion.LookRotation(forward).eulerAngles.y;
                var rotation = Quaternion.Euler(0f, _yaw, 0f);
                // The suit's root is placed 0.3 m behind the pilot along that yaw.
                _root.transform.SetPositionAndRotation(position - rotation * Vector3.forward * HelmetEstimate, rotation);
                Own(_pilotLocal);
                TickLight(true);
                var locomotion = _pilot.Locomotion != null ? _pilot.Locomotion.m_currentStateEnum : Player.PlayerLocomotion.PLOC_State.Stand;
                var airborne = locomotion is Player.PlayerLocomotion.PLOC_State.Jump or Player.PlayerLocomotion.PLOC_State.Fall;
                // On the edge into the air, only a jump sounds; falling off a ledge is silent. The
                // landing sound plays where the pilot touched down.
                if (airborne != _airborne)
                {
                    _airborne = airborne;
                    if (airborne) { if (locomotion == Player.PlayerLocomotion.PLOC_State.Jump) Sound(FrameSound.Jump); }
                    else SoundAt(FrameSound.Land, position);
                }
                _wornFrame = UnityEngine.Time.frameCount;
                FollowPilot(now);
                break;
        }
    }

    /// <summary>Follows the pilot: the pose, the name anchor and the carried load.</summary>
    private void FollowPilot(float now)
    {
        // Carried loads are shown only for remote pilots, and only once a pose target exists.
        PoseFromPilot(now);
        if (_nameAnchor != null) _nameAnchor.transform.position = NameAt;
        if (_pilot == null || _pilotLocal || _pose == null) return;
        var shields = _unit.Record.Spec.CarryHeavy;
        // Once: baking the meshes is costly.
        if (shields && !_helmetMeasured) MeasureHelmet(_unit.Record);
        // The midpoint of bones 6 and 9 is handed to the carry as the arm span.
        var armSpan = (_pose.Bone(6).position + _pose.Bone(9).position) * .5f;
        _carry.Show(_pilot, _root.transform, shields ? _backPlane : float.NaN, _chest, armSpan, shields);
    }

    private void PoseBody(FrameRecord record, float time)
        => _body?.Pose(time, new Vector3(record.X, record.Y, record.Z), Quaternion.Euler(0f, record.Yaw, 0f));

    internal PilotBody Body => _body;

    private void Stand(FrameRecord r)
        => _root.transform.SetPositionAndRotation(new Vector3(r.X, r.Y, r.Z), Quaternion.Euler(0f, r.Yaw, 0f));

    private float OpenLength => _open != null ? _open.length : 0f;
    internal float CloseLength => _close != null ? _close.length : 0f;

    private void Open(PlatePose pose)
    {
        // The renderers only update off screen while the plates move.
        var active = pose.Closing ? pose.Time < CloseLength : pose.Time > 0f;
        if (!active && !_plateOpen) return;
        // updateWhenOffscreen is switched only on the change, so it stays on just while the plates
        // move.
        if (active != _plateOpen)
            foreach (var renderer in _renderers)
                if (renderer != null && !renderer.WasCollected) renderer.updateWhenOffscreen = active;
        _plateOpen = active;
        var clip = pose.Closing ? _close : _open;
        if (clip != null && _animation != null)
            clip.SampleAnimation(_animation.gameObject, pose.Time);
    }

    /// <summary>
    /// Plays every event whose time the pose has reached, advancing the cursor, so a long frame
    /// fires all events it passed. Each event may vent steam, play a sound, or both.
    /// </summary>
    private void PlateSounds(PlatePose pose)
    {
        // The events start over whenever the plates change direction.
        if (pose.Closing != _eventsClosing)
        {
            _eventsClosing = pose.Closing;
            _eventStep = 0;
        }
        var events = pose.Closing ? _closeEvents : _openEvents;
        while (_eventStep < events.Length && events[_eventStep].At <= pose.Time)
        {
            var ev = events[_eventStep++];
            if (ev.Steam) VentSeam();
            if (ev.Sound is { } sound) Sound(sound);
        }
    }

    /// <summary>Marks the plate events already passed at this pose as played.</summary>
    private void SkipPlateSounds(PlatePose pose)
    {
        _eventsClosing = pose.Closing;
        _eventStep = PlateTimeline.Passed(pose.Closing ? _closeEvents : _openEvents, pose.Time);
    }

    /// <summary>
    /// The back plates stand off the spine, so effects at their node position fire proud
    /// of the suit. Pulled back to the spine's plane on the suit's own axis.
    /// </summary>
    private Vector3 OnBack(Vector3 at)
    {
        // Example: with the back plane at local z −0.4, a point at local z −0.7 is moved to −0.4
        // and keeps its x and y.
        if (float.IsNaN(_backPlane)) return at;
        var t = _root.transform;
        var local = t.InverseTransformPoint(at);
        local.z = _backPlane;
        return t.TransformPoint(local);
    }

    private void VentSeam()
    {
        foreach (var seam in _seamParts)
        {
            if (seam == null || seam.WasCollected) continue;
            // The node's side, in the suit's frame.
            var sign = Mathf.Sign(_root.transform.InverseTransformPoint(seam.position).x);
            FrameFx.Vent(OnBack(seam.position),
                _root.transform.right * sign * .5f - _root.transform.forward * .8f - Vector3.up * .25f);
        }
    }

    /// <summary>
    /// The suit, the rocket pod and the held weapon copy turn shadow-only together; the work is
    /// done only when the flag changes.
    /// </summary>
    private void Own(bool hidden)
    {
        if (hidden == _ownHidden) return;
        _ownHidden = hidden;
        // Shadow-only rather than disabled.
        foreach (var renderer in _renderers)
            if (renderer != null && !renderer.WasCollected) SurfaceLook.SetShadowOnly(renderer, hidden);
        _rocketPod?.ShadowOnly(hidden);
        _heldCopy?.ShadowOnly(hidden);
    }

    private void Transition(FrameRecord r, float now, bool replayed = false)
    {
        var from = _shown;
        _shown = r.State;
        _stateStart = now;
        // Any drop still running is cancelled on leaving Arriving.
        if (r.State != FrameState.Arriving)
        {
            _drop?.Cancel();
            _drop = null;
        }
        if (r.State != FrameState.Idle) _ejectStart = _closeStart = -1f;
        // The boot's cues run on past Entering into Piloted.
        if (from != FrameState.Entering || r.State != FrameState.Piloted) _voiceAt = _bootAt = -1f;
        // A replayed state has already run part of its course.
        if (replayed)
        {
            var duration = r.State switch
            {
                FrameState.Arriving => ArriveSeconds,
                FrameState.Entering => FrameSequence.EnterSeconds,
                FrameState.Exiting => 2.0466666f,
                FrameState.Destroyed => 12f,
                _ => 0f,
            };
            // The start is moved back by the part already run. Example: a wreck with 4 s of its 12
            // left starts 8 s earlier. The clamp keeps the shift between 0 and the whole duration.
            if (duration > 0f) _stateStart -= Mathf.Clamp(duration - (r.StateEndsAt - now), 0f, duration);
        }
        var pilotChanged = r.Pilot != _shownPilot;
        _shownPilot = r.Pilot;
        // The old pilot is released on any pilot change or when there is none, and the new one is
        // taken straight away.
        if (pilotChanged || !r.HasPilot) ReleasePilot();
        if (r.HasPilot && _pilot == null) TakePilot(r.Pilot);
        var at = new Vector3(r.X, r.Y, r.Z);
        switch (r.State)
        {
            case FrameState.Arriving:
                // Example: with 2 s of arrival left, 1.5 s has passed, so the drop starts 1.5 s
                // into its fall. Remaining time above 3.5 s counts as none passed.
                _arriveStart = now - Math.Max(0f, ArriveSeconds - Math.Max(0f, r.StateEndsAt - now));
                _kicked = false;
                _landed = false;
                _drop?.Cancel();
                _drop = ForgeOrdnance.OrdnanceArrival.Drop(
                    _root.transform, at, FallSeconds, FallStyle(at), now - _arriveStart, replayed);
                break;
            case FrameState.Idle:
                _root.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, r.Yaw, 0f));
                Unpose();
                // Only a live change plays these: a close and power-down after exiting, or the
                // back-plate eject after leaving a piloted state.
                if (!replayed && from == FrameState.Exiting) { Sound(FrameSound.PowerDown); _closeStart = now; }
                if (!replayed && from == FrameState.Piloted) EjectFx(now);
                break;
            case FrameState.Entering:
                _landed = true;
                Stand(r);
                // A replayed entry skips the events its plates have passed; a live one starts the
                // opening cursor at time −1.
                SkipPlateSounds(replayed
                    ? FrameSequence.EnterPlates(now - _stateStart, OpenLength, CloseLength)
                    : new PlatePose(false, -1f));
                const float bootAfter = 1.9f;
                // The boot comes 1.9 s into Entering and the voice after the link steadies. Each
                // is scheduled only if a replay has not already passed it.
                if (_stateStart + bootAfter >= now) _bootAt = _stateStart + bootAfter;
                if (_stateStart + bootAfter + BootPlan.Default.LinkSteady >= now) _voiceAt = _stateStart + bootAfter + BootPlan.Default.LinkSteady;
                break;
            case FrameState.Piloted:
                _airborne = false;
                break;
            case FrameState.Exiting:
                Stand(r);
                SkipPlateSounds(replayed ? FrameSequence.ExitPlates(now - _stateStart, OpenLength) : new PlatePose(false, -1f));
                break;
            case FrameState.Destroyed:
                if (!replayed) { SoundAt(FrameSound.Destroyed, _root.transform.position); ExplosionFx(); }
                break;
        }
    }

    /// <summary>The impact of a landing.</summary>
    private static OrdnanceImpact LandImpactOf(float noiseRadius)
        => new()
        {
            Strength = NameGap, Range = ShakeRange, Seconds = .6f, Frequency = 25f,
            // A pilot's own view never shakes.
            ShakeIf = () => LocalPilot.Unit == null,
            NoiseRadius = noiseRadius,
        };

    /// <summary>
    /// The landing impact is built once per visual, on first use. Touchdown marks the frame landed,
    /// so Tick will not set it down again with Land.
    /// </summary>
    private OrdnanceDropStyle FallStyle(Vector3 ground) => new()
    {
        FallHeight = FallHeight,
        Impact = _fallImpact ??= LandImpactOf(ForgeOrdnance.Noise.LandingRadius()),
        OnFall = fall => ArrivalFx(fall, ground),
        OnLanded = () => Touchdown(ground),
    };

    private void Touchdown(Vector3 ground)
    {
        _landed = true;
        Sound(FrameSound.Landing);
        LandFx(ground);
    }

    /// <summary>Sets down a frame that was not seen falling, where it stands.</summary>
    private void Land(Vector3 ground)
    {
        _root.transform.position = ground;
        ForgeOrdnance.OrdnanceArrival.Impact(_root.transform, ground, StandingImpact);
        Touchdown(ground);
    }

    internal void Shots(int count, Vector3 origin, Vector3 target)
    {
        // Each call plays the muzzle effect. Tracers are capped at two per frame across all calls.
        // Example: three calls of 5 shots in one frame draw 2 tracers in all.
        if (count <= 0) return;
        // The held weapon's muzzle, when there is one.
        if (HeldMuzzle(out var held)) origin = held;
        if (FramesFxSlots.GunMuzzle is { } muzzleFx) Fx.Play(muzzleFx, origin, target - origin);
        var frame = UnityEngine.Time.frameCount;
        if (frame != _tracerFrame)
        {
            _tracerFrame = frame;
            _tracersThisFrame = 0;
        }
        for (var i = 0; i < Math.Min(count, 2) && _tracersThisFrame < 2; i++)
        {
            FrameFx.Tracer(origin, target);
            _tracersThisFrame++;
        }
    }

    /// <summary>Puts back what was captured from the light.</summary>
    private void RestoreLight()
    {
        var light = _light;
        _light = null;
        // Restoring everything that was captured, not only the range.
        if (light == null || light.WasCollected) return;
        light.range = _lightRange;
        light.spotAngle = _lightAngle;
        light.intensity = _lightIntensity;
        light.color = _lightColour;
    }

    /// <summary>A small lamp on the suit.</summary>
    private void Glow(bool on, Vector3 at = default)
    {
        // The lamp is built under the root only when first needed, and rebuilt if its object has
        // gone.
        if (!on)
        {
            if (_lamp is { Shown: true }) _lamp.Hide();
            return;
        }
        // Rebuilt if its object is ever gone.
        if (_lamp is not { Alive: true })
        {
            _lamp = GlowSpot.Create(_root.transform, Vector3.zero);
            if (_lamp == null) return;
        }
        if (!_lamp.Shown) _lamp.Show(LampColour, LampSize);
        _lamp.Place(at);
    }

    private void TakePilot(ulong lookup)
    {
        // A pilot not found yet is retried from Tick; _pilot stays null until then.
        var agent = ForgeCore.Level.PlayerByLookup(lookup);
        if (agent == null) return;
        _pilot = agent;
        // Ownership alone is not enough: the owner must also be the local player.
        _pilotLocal = agent.IsLocallyOwned && agent.Owner != null
            && agent.Owner.Lookup == SNet.LocalPlayer.Lookup;
        _hull.Wear(agent, _unit.Record.Spec.EyeHeight);
        _body = PilotBody.Bind(agent, _pilotLocal);
        BindPose(agent);
        MoveMarker();
    }

    private void MoveMarker()
    {
        // Runs once per pilot: the first time the pilot's nav marker exists, it is pointed at a
        // new anchor at NameAt. The original target is kept so ReleaseMarker can restore it.
        if (_pilot == null || _marker != null) return;
        var marker = _pilot.NavMarker?.m_marker;
        if (marker == null || marker.WasCollected) return;
        _nameAnchor = new GameObject("ForgeOrdnanceFrames.Name");
        _nameAnchor.transform.position = NameAt;
        _markerOriginal = marker.m_trackingObj;
        marker.SetTrackingObject(_nameAnchor);
        _marker = marker;
    }

    private void ReleaseMarker()
    {
        // The original target is restored only when both the marker and it still exist; the anchor
        // is destroyed either way.
        if (_marker != null && !_marker.WasCollected && _markerOriginal != null
            && !_markerOriginal.WasCollected)
            _marker.SetTrackingObject(_markerOriginal);
        if (_nameAnchor != null) UnityEngine.Object.Destroy(_nameAnchor);
        _nameAnchor = null;
        _marker = null;
        _markerOriginal = null;
    }

    private void Silence(bool on)
    {
        if (on == _silenced) return;
        _silenced = on;
        // While the pilot rides inside, the suit takes over their body sounds.
        if (on)
        {
            // Claims the pilot's footsteps and gunfire with this object as handler, so those
            // sounds route through IBodySoundHandler.Play. Disposing the claim ends it.
            if (_pilot != null && !_pilot.WasCollected)
                _bodySounds = ForgeAudio.AudioKit.ClaimBodySounds("EvtaNix.ForgeOrdnanceFrames", _pilot.gameObject, ForgeAudio.BodySound.Footstep | ForgeAudio.BodySound.Gunfire, this, 0);
        }
        else
        {
            _bodySounds?.Dispose();
            _bodySounds = null;
        }
    }

    private void ReleasePilot()
    {
        _carry.Release();
        Unpose();
        UnbindPose();
        _body?.Stop();
        _body = null;
        ReleaseMarker();
        // Conceal does nothing without a pilot, so for a pilot already gone the hidden renderers
        // are shown directly and the flag cleared.
        if (_pilot != null && !_pilot.WasCollected) Conceal(false);
        else
        {
            Models.ShowRenderers(_forcedOff);
            _hidden = false;
        }
        _hull.Remove();
        RestoreLight();
        Glow(false);
        Own(false);
        Silence(false);
        // _pilot is cleared last because the steps above it, such as Conceal, still need it.
        _pilot = null;
        _pilotLocal = false;
    }

    /// <summary>Hides or shows the pilot's own body.</summary>
    private void Conceal(bool hide)
    {
        if (hide == _hidden || _pilot == null) return;
        var pilot = _pilot;
        try
        {
            // A remote pilot's sync model is toggled, and on hiding their whole agent is forced
            // off. A local pilot has only their sync model's renderers forced off.
            if (!_pilotLocal)
            {
                var model = pilot.PlayerSyncModel;
                if (model != null) model.SetAllVisible(!hide);
            }
            if (hide) HideRenderers(pilot);
            else Models.ShowRenderers(_forcedOff);
            _hidden = hide;
            // An exception leaves _hidden as it was, so the next call tries again.
            _nextHideCheck = Time.time + .5f;
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce($"Hiding the exosuit pilot failed: {exception}");
        }
    }

    private void HideRenderers(Player.PlayerAgent agent)
    {
        if (!_pilotLocal)
        {
            ForceOff(agent.gameObject);
            return;
        }
        var model = agent.PlayerSyncModel;
        if (model != null) ForceOff(model.gameObject);
    }

    private void ForceOff(GameObject root) => Models.HideRenderers(root.transform, _carry.Shows, _forcedOff);

    /// <summary>Renderers can come back on their own, so the hidden pilot is hidden again now and then.</summary>
    private void WatchHidden(float now)
    {
        // Runs every half second while the pilot is hidden.
        _nextHideCheck = now + .5f;
        if (_pilot == null || _pilot.WasCollected) return;
        HideRenderers(_pilot);
    }

    private void TickBarrier(FrameRecord r, float now)
    {
        // A drop in the shield value since the last tick counts as a hit.
        var struck = r.Shield < _seenShield;
        _seenShield = r.Shield;
        WatchPush(r, now);
        var up = FrameRules.BarrierUp(r);
        if (up != _seenShieldUp)
        {
            _seenShieldUp = up;
            // Up and down edges sound only while piloted. The down effect plays when the record's
            // own ShieldUp flag is also off.
            if (r.State == FrameState.Piloted) Sound(up ? FrameSound.ShieldUp : FrameSound.ShieldDown);
            if (!up && !r.ShieldUp) BarrierFx(false);
        }
        else if (struck && up && now >= _nextShieldHitSound)
        {
            // Hit sounds and effects are limited to one per 0.25 s, and only while the barrier is
            // up.
            _nextShieldHitSound = now + .25f;
            Sound(FrameSound.ShieldHit);
            BarrierFx(true);
        }
    }

    internal void Destroy()
    {
        // Nested finally blocks make sure the model, the point lights, the glow handles and the
        // lamp are released even if stopping audio or releasing the pilot throws.
        try
        {
            StopServo();
            StopBoost();
            ReleasePilot();
        }
        finally
        {
            try
            {
                if (_root != null) UnityEngine.Object.Destroy(_root);
            }
            finally
            {
                DestroyFx();
                DestroyGlow();
                _lamp?.Destroy();
            }
        }
    }

    bool IBodySoundHandler.Play(BodySound kind, Vector3 position)
    {
        // Footsteps are replaced by the suit's own, thinned by the step gate. Gunfire plays
        // nothing here. Every kind returns true.
        if (kind == BodySound.Footstep && _stepGate.Admit(Time.time)) SoundAt(FrameSound.Footstep, position);
        return true;
    }

    /// <summary>Plays a sound at a point rather than on the suit.</summary>
    private void SoundAt(FrameSound sound, Vector3 position)
        => FrameAudio.PlayAt(sound, _identity, position, Dimension, _pilotLocal);

    /// <summary>Where the suit is: the wearer's while somebody is in it, the mount's
    /// when it stands empty.</summary>
    private int Dimension => _pilot != null && !_pilot.WasCollected
        ? (int)_pilot.DimensionIndex : ForgeAudio.AudioKit.DimensionAt(_root.transform.position, true);

    /// <summary>
    /// Plays attached to the suit's root in its current dimension. Sounds marked as local-pilot
    /// follow _pilotLocal.
    /// </summary>
    internal void Sound(FrameSound sound)
        => FrameAudio.PlayAttached(sound, _identity, _root.transform, Dimension, _pilotLocal);

    private void TickServo(FrameRecord r)
    {
        // The servo loop runs only while a pilot is entering, piloted or exiting.
        if (!r.HasPilot || r.State is FrameState.Arriving or FrameState.Idle or FrameState.Destroyed)
        {
            StopServo();
            return;
        }
        var dimension = Dimension;
        // A running loop is kept unless the suit has changed dimension, in which case it is
        // restarted in the new one.
        if (_servo is { State: not PlaybackState.Stopped } && dimension == _servoDimension) return;
        StopServo();
        _servoDimension = dimension;
        _servo = FrameAudio.PlayAttached(FrameSound.Servo, _identity, _root.transform, dimension, _pilotLocal);
    }

    private void TickBoost(FrameRecord r, float now)
    {
        if (!r.Boosting(now) || r.State == FrameState.Destroyed)
        {
            StopBoost();
            return;
        }
        // Charge effects run every tick of a boost. The loop, like the servo, restarts only on a
        // dimension change.
        ChargeFx(now);
        var dimension = Dimension;
        if (_boostLoop is { State: not PlaybackState.Stopped } && dimension == _boostDimension) return;
        StopBoost();
        _boostDimension = dimension;
        _boostLoop = FrameAudio.PlayAttached(FrameSound.Boost, _identity, _root.transform, dimension, _pilotLocal);
    }

    private void StopBoost()
    {
        // Ends the charge trail and fades the loop over 0.2 s.
        FrameFx.TrailEnd(ref _chargeTrail);
        if (_boostLoop is { State: not PlaybackState.Stopped }) _boostLoop.Stop(NameGap);
        _boostLoop = null;
        _boostDimension = -1;
    }

    private void StopServo()
    {
        if (_servo is { State: not PlaybackState.Stopped }) _servo.Stop(.15f);
        _servo = null;
        _servoDimension = -1;
    }

    internal Color SuitGlow
    {
        get
        {
            var light = _unit.Record.Spec.Light;
            return new Color(light.GlowR, light.GlowG, light.GlowB);
        }
    }

    private void ArrivalFx(float fall, Vector3 ground)
    {
        // The kick happens once per drop, when the fall reaches 92 %; Transition re-arms it on
        // each arrival.
        if (_kicked || fall < .92f) return;
        _kicked = true;
        FrameFx.Kick(ground, SuitGlow);
    }

    private void LandFx(Vector3 ground) => FrameFx.Landing(ground, SuitGlow);

    private void SiegeFx() => FrameFx.Siege(_root.transform.position, SuitGlow);

    private void ChargeFx(float now)
    {
        var t = _root.transform;
        var chest = _chest != null ? _chest.position : t.position + Vector3.up * 1.5f;
        // Trailing aft, so the suit does not blow through its own stream.
        FrameFx.ChargeTrail(ref _chargeTrail, _chargeStyle ??= FrameFx.ChargeStyle(SuitGlow), chest - t.forward * .45f,
            _pilotLocal);
        if (now < _nextChargeFx) return;
        _nextChargeFx = now + .06f;
        // Dust comes on every other 0.06 s step, so about every 0.12 s. The trail is updated every
        // call.
        if (_chargeTicks++ % 2 == 0) FrameFx.ChargeDust(t.position);
    }

    /// <summary>On a client, a shield up with the local player close and inside its reach
    /// shows the repel's pulse.</summary>
    private void WatchPush(FrameRecord r, float now)
    {
        // Only on a client, at most every 0.25 s, with the barrier up and the local player within
        // 60 m. The pulse itself is limited to one per 0.75 s.
        if (ForgeCore.Session.IsHost || !FrameRules.BarrierUp(r) || now < _nextPulseWatch) return;
        _nextPulseWatch = now + .25f;
        var local = ForgeCore.Players.Local;
        if (local == null || local.WasCollected
            || (local.Position - _root.transform.position).sqrMagnitude
                > PulseWatchRange * PulseWatchRange) return;
        if (now < _nextPulse || !FrameRepel.AnyInside(r, _root.transform.position)) return;
        Pulse(now);
    }

    internal void Pulse(float now)
    {
        if (now < _nextPulse) return;
        _nextPulse = now + .75f;
        FrameFx.Pulse(_root.transform.position, _unit.Record.Spec.Shield.Radius, SuitGlow);
    }

    private void BarrierFx(bool hit)
    {
        // The local pilot does not see their own barrier effect.
        if (_pilotLocal) return;
        FrameFx.Barrier(hit, _chest != null ? _chest.position : _root.transform.position + Vector3.up * 1.4f, SuitGlow);
    }

    private void ExplosionFx() => FrameFx.Explosion(_root.transform.position);

    /// <summary>The back plates ride the ejected body up out of the spine.</summary>
    private void EjectFx(float now)
    {
        _ejectStart = now;
        var t = _root.transform;
        foreach (var plate in _backParts)
        {
            if (plate == null || plate.WasCollected) continue;
            var away = plate.position - t.position;
            away.y = 0f;
            // Each back plate launches backward 0.8, up 0.3 and 0.5 outward on the level, from the
            // spine's plane.
            FrameFx.Eject(OnBack(plate.position),
                -t.forward * .8f + Vector3.up * HelmetEstimate + away.normalized * .5f);
        }
    }

    /// <summary>Between postures: still stepping out, or standing shut behind whoever left.</summary>
    private void IdlePlates(float now)
    {
        // Order: the eject pose runs for its 1.6 s, then any close sequence until ClosePlates
        // returns nothing, then a shut pose. Example: 0.8 s after an eject, 'rest' is 0.5.
        if (_ejectStart >= 0f)
        {
            var rest = (now - _ejectStart) / EjectSeconds;
            if (rest < 1f) { Open(FrameSequence.EjectPlates(rest, EjectSeconds, OpenLength, CloseLength)); return; }
            _ejectStart = -1f;
        }
        if (_closeStart >= 0f)
        {
            var plates = FrameSequence.ClosePlates(now - _closeStart, OpenLength, CloseLength);
            if (plates is { } p)
            {
                Open(p);
                PlateSounds(p);
                return;
            }
            _closeStart = -1f;
        }
        // The default pose is shut opening at time zero, which Open skips once the plates have
        // settled.
        Open(default);
    }

    /// <summary>Wrecked frames burn and smoke while the wreck stands, cadence-gated.</summary>
    private void WreckFx(float now, float age)
    {
        const float linger = 12f;
        var flame = FrameEffectsPlan.WreckFire(age, linger);
        var draw = flame > 0.02f && now >= _nextWreckFlame;
        // Flames come faster while the fire is strong: 0.16 s at strength 1, 0.32 s at 0.5, and
        // 0.64 s once it is 0.25 or below. Smoke is drawn every 0.14 s while the wreck smokes.
        if (draw) _nextWreckFlame = now + 0.16f / Math.Max(0.25f, flame);
        var soot = FrameEffectsPlan.WreckSmoking(age, linger) && now >= _nextWreckSmoke;
        if (soot) _nextWreckSmoke = now + 0.14f;
        if (draw || soot) FrameFx.Wreck(_wreckKey, _root.transform.position, draw, soot);
    }

    private bool _overheated;
    private bool _glowReady;
    private readonly List<GlowHandle> _glows = [];

    private void TickFxLight(FrameRecord r, float now)
    {
        // A destroyed frame's fire light fades with the wreck's fire.
        var wreck = 0f;
        var chargeAmount = 0f;
        var at = default(Vector3);
        if (r.State == FrameState.Destroyed)
        {
            wreck = FrameEffectsPlan.WreckFire(now - _stateStart, 12f);
            at = _root.transform.position + Vector3.up * 1.4f;
        }
        else if (r.Sieged && r.State == FrameState.Piloted && !_pilotLocal)
        {
            // Other clients see the siege lamp; the wearer's own view does not.
            var t = _root.transform;
            chargeAmount = 1f;
            at = (_chest != null ? _chest.position : t.position + Vector3.up * 1.6f)
                + t.up * .5f + t.right * BumpSeconds;
        }
        // Both lights are driven every tick; a zero strength releases a light's handle.
        Drive(ref _wreckLight, wreck, at, WreckLight, now);
        Drive(ref _lampLight, chargeAmount, at, LampLight, now);
    }

    private static void Drive(ref int handle, float strength, Vector3 at, in PointLightSpec spec, float now)
    {
        // A light is held only while strength times the spec's intensity exceeds 0.01, and
        // released otherwise.
        if (strength * spec.Intensity > .01f) PointLights.Hold(ref handle, at, in spec, now, strength);
        else PointLights.Release(ref handle);
    }

    /// <summary>Heat bursts at two of the suit's bones when it starts to overheat.</summary>
    internal void Overheat(bool overheated)
    {
        // Bursts fire only on the rising edge, when overheating begins.
        var engaged = overheated && !_overheated;
        _overheated = overheated;
        if (engaged && _pose != null)
        {
            FrameFx.Heat(_pose.Bone(7).position + Vector3.up * .15f);
            FrameFx.Heat(_pose.Bone(4).position + Vector3.up * .15f);
        }
    }

    private void DestroyFx()
    {
        PointLights.Release(ref _wreckLight);
        PointLights.Release(ref _lampLight);
    }

    private void TickGlow(FrameRecord r, float now)
    {
        if (!_glowReady) PrepareGlow();
        // Heat changes the look only for the local pilot.
        var look = FrameGlow.Look(r, _pilotLocal && _overheated);
        if (look != _glowLook)
        {
            // On a change of look the blend restarts from the previous look. Once FrameGlow
            // reports the blend done, a final colour is set with an endless elapsed time, and
            // updates stop until the look changes again.
            _glowFrom = _glowLook == (GlowLook)255 ? look : _glowLook;
            _glowLook = look;
            _glowSince = now;
            _glowMoving = true;
        }
        if (!_glowMoving) return;
        var since = now - _glowSince;
        _glowMoving = FrameGlow.Moving(look, _glowFrom, since);
        var (red, green, blue) = FrameGlow.Colour(r.Spec.Light, look, _glowFrom, _glowMoving ? since : float.MaxValue, now);
        GlowColour = new Color(red, green, blue, 1f);
        foreach (var glow in _glows) glow.Set(GlowColour);
        // The local pilot's glow colour is also passed to LocalPilot.
        if (_pilotLocal) LocalPilot.Glow(_unit, GlowColour);
    }

    private void PrepareGlow()
    {
        // Runs once; renderers without a lit material add no handle.
        _glowReady = true;
        foreach (var renderer in _renderers)
        {
            if (renderer == null || renderer.WasCollected) continue;
            if (ForgeVisual.Glow.For(renderer, default) is { } handle)
                _glows.Add(handle);
        }
        if (_glows.Count == 0)
            Plugin.Logger.ErrorOnce(
                $"Exosuit model {_unit.Record.Spec.Model} has no lit material; its light strips stay dark.");
    }

    private void DestroyGlow()
    {
        foreach (var glow in _glows) glow.Dispose();
        _glows.Clear();
    }

    private GlowLook _glowFrom;
    private float _glowSince;
    private bool _glowMoving;

    /// <summary>How often the pilot's held weapon is rechecked.</summary>
    private const float HeldCheck = .25f;

    internal const string EmissiveColor = "_EmissiveColor";
    private readonly PoseTarget _pose;
    private PoseCopy _copy;
    private HeldMirror _heldCopy;
    private bool _posed;
    private float _nextHeldCheck;
    private int _wornFrame = -1;

    /// <summary>The pilot's IK component at binding time.</summary>
    private nint _syncIK;

    /// <summary>How far the torso leans into a charge.</summary>
    private float _lean;
    /// <summary>
    /// The lean reaches full in 0.25 s and settles in 0.35 s; at full the spine turns 9° and the
    /// chest 14°.
    /// </summary>
    private const float LeanIn = .25f, LeanOut = .35f, LeanSpine = 9f, LeanChest = 14f;
    private const int SpineLink = 1, ChestLink = 2;
    internal void Bash(Vector3 point, Vector3 forward)
    {
        _bumpAt = Time.time;
        FrameFx.Bash(point, forward, SuitGlow);
    }
    /// <summary>
    /// A bash bends the chest along a sine over 0.4 s, peaking 0.2 s in at 8° of pitch and 32° of
    /// turn.
    /// </summary>
    private const float BumpSeconds = .4f, BumpPitch = 8f, BumpTurn = 32f;
    private float _bumpAt = -99f;

    private string PoseLabel => _unit.Record.Spec.Model;

    private void BindPose(Player.PlayerAgent agent)
    {
        // No pose copy is made without a pose target or the pilot's animator body; the held weapon
        // mirror is made either way.
        _copy = _pose != null && agent.AnimatorBody != null
            ? Models.CopyPose(agent.AnimatorBody, _pose, FrameBodyRig.ArmReach, PoseLabel)
            : null;
        _heldCopy = Models.MirrorHeld(agent, _root.layer, PoseLabel);
        _heldCopy.ShadowOnly(_ownHidden);
        // The pilot's IK component pointer, or zero when there is none; UnbindPose clears it.
        _syncIK = agent.SyncIK != null ? agent.SyncIK.Pointer : IntPtr.Zero;
        PoseAfterIK.Ensure();
    }

    private void PoseFromPilot(float now)
    {
        if (_copy == null || _pose == null) return;
        // A copy that fails to apply leaves the suit at rest.
        if (!_copy.Apply())
        {
            Unpose();
            return;
        }
        _posed = true;
        ChargeLean(now);
        if (_heldCopy == null) return;
        // The held weapon is rechecked every 0.25 s but placed every frame, using the pose's scale
        // and turn at bone 9.
        if (now >= _nextHeldCheck)
        {
            _nextHeldCheck = now + HeldCheck;
            _heldCopy.Refresh();
        }
        _heldCopy.Place(_copy.Turn, _copy.Source(9), _pose.Bone(9), _copy.Scale);
    }

    /// <summary>Leans the torso into a charge and snaps the chest round on a bash.</summary>
    private void ChargeLean(float now)
    {
        var r = _unit.Record;
        var charging = r.State == FrameState.Piloted && r.Boosting(now);
        // Example: at 60 fps while charging, _lean rises by (1/60) / 0.25 ≈ 0.067 a frame. At a
        // lean of 0.5, the spine turns 4.5° and the chest 7°.
        _lean = Mathf.MoveTowards(_lean, charging ? 1f : 0f, Time.deltaTime / (charging ? LeanIn : LeanOut));
        var sinceBump = now - _bumpAt;
        var bump = sinceBump >= 0f && sinceBump < BumpSeconds ? Mathf.Sin(sinceBump / BumpSeconds * Mathf.PI) : 0f;
        if (_lean <= 0f && bump <= 0f) return;
        var spine = _pose.Bone(SpineLink);
        var chest = _pose.Bone(ChestLink);
        if (spine == null || chest == null) return;
        var side = _root.transform.right;
        // The turns are added on top of the pose copied this frame, about the suit's right axis
        // and, for the bash, its up axis.
        spine.rotation = Quaternion.AngleAxis(LeanSpine * _lean, side) * spine.rotation;
        chest.rotation = Quaternion.AngleAxis(LeanChest * _lean + BumpPitch * bump, side)
            * Quaternion.AngleAxis(-BumpTurn * bump, _root.transform.up) * chest.rotation;
    }

    private void Unpose()
    {
        _wornFrame = -1;
        _heldCopy?.Hide();
        // The pose target is reset only if a copied pose was applied since the last reset.
        if (!_posed) return;
        _posed = false;
        _pose?.Rest();
    }

    private void UnbindPose()
    {
        // Drops the held copy and the pose copy, so the next pilot binds fresh ones.
        _heldCopy?.Destroy();
        _heldCopy = null;
        _copy?.Release();
        _copy = null;
        _syncIK = IntPtr.Zero;
    }

    /// <summary>Where the muzzle of the pilot's held weapon is, if they hold one.</summary>
    private bool HeldMuzzle(out Vector3 muzzle)
    {
        muzzle = default;
        // Without a held weapon copy, callers fall back to the hand or a fixed point above the
        // root.
        return _heldCopy != null && _heldCopy.TryMuzzle(ref muzzle);
    }
}
