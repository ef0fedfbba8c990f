/*
 * Drives the local player's side of a client exosuit every frame. Tick is the entry point. While
 * the local player pilots no suit, it runs boarding: the prompt, the hold-to-board request, shell
 * prebuilds and the prewarm. Once FrameWorld reports a unit piloted by the local lookup, Begin
 * captures it and Phase reacts to each host-driven state change through Entering, Piloted and
 * Exiting. LateTick runs after the game's camera work to lift, place or blend the view through a
 * camera lease. Release tears the state down, with each guarded step run through Step. All state
 * lives in static fields around the single _unit, and the rest of the program reads it through
 * Velocity, JumpSpeed and NoStamina.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using HarmonyLib;
using LevelGeneration;
using ForgeOrdnance;
using ForgeUI;
using Enemies;
using Player;
using SNetwork;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Everything the local player touches about a client exosuit: the
/// boarding prompt, the cockpit view and HUD, movement multipliers,
/// the suit's abilities and the first-person shell worn on the
/// pilot's arms.
/// </summary>
static class LocalPilot
{
    /// <summary>
    /// Use must be held this long to board; the prompt shows _boardHeld / BoardHoldSeconds, so 0.5
    /// s held fills half the bar.
    /// </summary>
    const float BoardHoldSeconds = 1f;
    /// <summary>
    /// TickBoarding's starting best distance, so only suits within 3 m horizontally are candidates.
    /// </summary>
    const float HintDistance = 3f;
    /// <summary>
    /// The exit key must be held this long before Ride sends the exit request.
    /// </summary>
    internal const float ExitHoldSeconds = 0.8f;
    /// <summary>
    /// Minimum gap between routine ammo reports, stamped in ReportAmmo; the report sent just before
    /// an exit request ignores it.
    /// </summary>
    const float AmmoReportInterval = 0.5f;

    /// <summary>
    /// Breach runs every BreachInterval while boosting, and a single door accepts a hit at most
    /// once per BreachRehit seconds.
    /// </summary>
    const float BreachInterval = 0.1f, BreachRehit = 0.4f;
    /// <summary>
    /// Time and position of the previous Breach sweep; sweeps within 0.5 s of each other chain and
    /// grow to cover the ground moved in between.
    /// </summary>
    static float _lastBreachAt;
    static Vector3 _lastBreachPos;

    /// <summary>
    /// Three separate leases, so dropping one never undoes another's blocks: _input holds walking
    /// while entering or exiting, _chargeInput steers during a charge, and _plantInput blocks
    /// jumping while planted.
    /// </summary>
    static ForgeCore.InputLease _input;
    static ForgeCore.InputLease _chargeInput;
    static ForgeCore.InputLease _plantInput;
    static readonly InputAction[] Walking = { InputAction.MoveHorizontal, InputAction.MoveVertical };
    static readonly InputAction[] Jumping = { InputAction.Jump };

    /// <summary>
    /// A cast 255 means no phase yet. Begin and Release reset to it so the next Tick sees r.State
    /// differ and calls Phase.
    /// </summary>
    static FrameState _phase = (FrameState)255;

    /// <summary>
    /// Reuses the walking lease while it is still held; otherwise it takes a fresh one before
    /// blocking the move axes.
    /// </summary>
    static void HoldWalking()
    {
        if (_input == null || !_input.IsHeld) _input = InputLease.Take("EvtaNix.ForgeOrdnanceFrames");
        _input.Block(Walking);
    }
    /// <summary>
    /// Disposes the lease and clears it, so the next HoldWalking takes a new lease instead of
    /// reusing a dead one.
    /// </summary>
    static void ReleaseInput()
    {
        _input?.Dispose();
        _input = null;
    }

    // Charge steers straight ahead while no move axis is pressed;
    // a planted suit cannot jump.
    static void TickSkillInput(FrameRecord r, float now)
    {
        // A charge steers only while both move axes are under 0.1. Pushing any direction, for
        // example horizontal 0.5, hands control back, because the steering lease is then released.
        bool charging = r.Boosting(now)
            && Math.Abs(ForgeCore.InputLease.Axis(InputAction.MoveHorizontal)) < 0.1f
            && Math.Abs(ForgeCore.InputLease.Axis(InputAction.MoveVertical)) < 0.1f;
        if (charging)
        {
            // The steering lease is taken once per charge, not every frame; it is retaken only if
            // it stops being held.
            if (_chargeInput == null || !_chargeInput.IsHeld)
            {
                _chargeInput = InputLease.Take("EvtaNix.ForgeOrdnanceFrames");
                _chargeInput.Block(Walking); _chargeInput.Steer(0f, 1f);
            }
        }
        else if (_chargeInput != null) ReleaseCharge();
        // Planting is decided by FrameRules each frame, and the jump-blocking lease simply follows
        // that answer.
        bool plant = FrameRules.Planted(r);
        if (plant)
        {
            if (_plantInput == null || !_plantInput.IsHeld)
            {
                _plantInput = InputLease.Take("EvtaNix.ForgeOrdnanceFrames");
                _plantInput.Block(Jumping);
            }
        }
        else if (_plantInput != null) ReleasePlant();
    }
    /// <summary>
    /// Both are safe with nothing held; Phase calls them on every state change so no ability lease
    /// survives a phase switch.
    /// </summary>
    static void ReleaseCharge() { _chargeInput?.Dispose(); _chargeInput = null; }
    static void ReleasePlant() { _plantInput?.Dispose(); _plantInput = null; }

    internal static void RegisterHud() => Hud.Register();
    internal static FrameWords Words => Hud.Words;
    /// <summary>
    /// One shared HUD; Words hands out its current text table, which TickBoarding compares by
    /// reference to know when to rebuild the prompt line.
    /// </summary>
    static readonly FrameHud Hud = new();
    /// <summary>
    /// Index of the next boot tone to play. Five means none are left, because BootSounds only plays
    /// while it is below 5.
    /// </summary>
    static int _bootTone = 5;
    /// <summary>
    /// Supplies the boot timing marks that BootSounds and PowerOn compare against: LinkSteady,
    /// Assembled, Settled and the tone times.
    /// </summary>
    static readonly BootPlan Plan = BootPlan.Default;
    static FrameUnit _unit;
    internal static FrameUnit Unit => _unit;
    internal static bool Inside => _unit != null && _inside;
    internal static bool CarriesHeavy => _unit != null && _unit.Record.Spec.CarryHeavy;
    internal static bool Piloting => _unit != null && _phase == FrameState.Piloted;
    /// <summary>
    /// Seconds since _bootStart, capped in PowerOn at Plan.Settled + 1 so the value stops growing
    /// once the boot has settled.
    /// </summary>
    static float _boot;
    static float _bootStart;
    static float _down;          // seconds since the suit began powering down on the way out
    /// <summary>
    /// Set by PowerOn, or by Phase when joining straight into Piloted; cleared when exiting starts
    /// and on Release.
    /// </summary>
    static bool _poweredOn;
    static bool _dressed;
    static bool _voiced;         // the callsign line has sounded this initialisation
    static bool _dark;           // the HUD is gone and the screen stays dark the rest of this boarding

    /// <summary>
    /// Sprint heat. Step returns whether the sprint bonus applies, and Overheated feeds the visual
    /// and the HUD.
    /// </summary>
    static readonly SprintHeat Heat = new();
    static bool _wasSprintBonus;
    static bool _sprinting;
    static bool _sprintBonus;

    /// <summary>
    /// Local rocket lock, always combined with the record's RocketsReadyAt by Math.Max, so the
    /// later of the two rules.
    /// </summary>
    static float _rocketsReadyAt;
    static float _ammoReportAt;
    static float _exitHeld;
    /// <summary>
    /// Taken from the visual's StateStart when there is a visual, otherwise from the moment Phase
    /// ran, so elapsed is measured from the same start the visual uses.
    /// </summary>
    static float _phaseStart;
    /// <summary>
    /// Begin sets this a second past boarding, so the first scan waits one second.
    /// </summary>
    static float _nextScan;
    static float _nextBreach;
    static bool _wasBoosting;
    static bool _exitSent;
    /// <summary>
    /// Minus one differs from any real count, so the first comparison after a reset always sees a
    /// change.
    /// </summary>
    static int _reportedMagazine = -1;
    static int _reportedReserve = -1;
    /// <summary>
    /// Far in the past so the HUD shows no recent scan.
    /// </summary>
    static float _lastScan = -99f;
    static FrameRecord _prewarmSample;
    static ForgeCore.CameraLease _view;
    /// <summary>
    /// How far the view is lifted, set in Begin as the spec's eye height minus the measured camera
    /// height and never below zero.
    /// </summary>
    static float _cockpit;
    /// <summary>
    /// When true, Tick returns at once until a unit, a hand-back, a pending carry or suit activity
    /// appears.
    /// </summary>
    static bool _settled;        // nothing to do until a suit, a hand-back or a carried object shows up

    /// <summary>Scales the controller's velocity while piloting: the suit's
    /// own multiplier, the bump hitch, and the sprint bonus or - without
    /// heat left - the walk speed.</summary>
    internal static Vector3 Velocity(Player.PlayerAgent owner, Vector3 velocity)
    {
        // Local copy of _unit, so one consistent reference is used for the whole call.
        FrameUnit unit = _unit;
        if (unit == null || _phase != FrameState.Piloted) return velocity;
        FrameRecord r = unit.Record;
        MovementSpec movement = r.Spec.Movement;
        // The scale multiplies its factors in order. For example, a suit multiplier of 1.2 during
        // a bump hitch gives 1.2 × 0.35 = 0.42. Sprinting without heat with walk 2 and run 4 then
        // halves that again to 0.21.
        float scale = FrameRules.SpeedMultiplier(r, Time.time);
        if (Time.time < _hitchUntil) scale *= HitchSpeed;
        if (_sprinting)
        {
            if (_sprintBonus) scale *= movement.Sprint;
            else
            {
                var data = owner.PlayerData;
                // The runMoveSpeed > 0 test avoids a division by zero; without data, the sprint
                // simply gets no reduction.
                if (data != null && data.runMoveSpeed > 0f) scale *= data.walkMoveSpeed / data.runMoveSpeed;
            }
        }
        return velocity * scale;
    }

    internal static float JumpSpeed(Player.PlayerAgent owner)
    {
        FrameUnit unit = _unit;
        // Anyone other than the locally owned pilot in Piloted keeps the unchanged factor of 1.
        if (unit == null || _phase != FrameState.Piloted || owner == null || !owner.IsLocallyOwned) return 1f;
        // Jump height grows with the square of take-off speed, so scaling speed by the square root
        // scales height by the multiplier: a multiplier of 4 doubles the speed and quadruples the
        // height.
        return MathF.Sqrt(unit.Record.Spec.Movement.Jump);
    }

    /// <summary>
    /// True for the local player whenever any unit is held, in every phase, not just Piloted.
    /// </summary>
    internal static bool NoStamina(Player.PlayerAgent owner)
        => _unit != null && owner != null && !owner.WasCollected && owner.IsLocallyOwned;

    static void HoldStamina(Player.PlayerAgent agent)
    {
        // Tick calls this every frame a unit is held, so stamina is topped back to the maximum
        // before it can visibly drop.
        PlayerStamina s = agent.Stamina;
        if (s != null && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)s).WasCollected && s.m_currentStamina < PlayerStamina.MaxStamina)
            s.m_currentStamina = PlayerStamina.MaxStamina;
    }

    /// <summary>
    /// Nothing left to prepare: no suits exist, and either no specs are known or the prewarm is
    /// done with no elevator ride in progress.
    /// </summary>
    static bool Quiet
        => FrameWorld.All.Count == 0 && (!FrameWorld.HasSpecs || FramePrewarm.Done && !ElevatorRide.ElevatorRideInProgress);

    internal static void Tick(float now)
    {
        // Idle fast path, taken only when the previous Tick found nothing to do and nothing has
        // changed since.
        if (_settled && _unit == null && !_handing && !ForgeCore.CarrySlot.Pending && Quiet && MechGun.Idle) return;
        _settled = false;
        var agent = ForgeCore.Players.Local;
        // Without a local player there is nothing to pilot with, so any held unit is released.
        if (agent == null || agent.WasCollected || SNet.LocalPlayer == null)
        {
            if (_unit != null) Release("local player gone");
            return;
        }
        // The special weapon and carry slot tick before the unit check, so they can wind down even
        // without a suit.
        MechGun.Tick(now);
        ForgeCore.CarrySlot.Settle(now);
        // The local lookup, compared against the record's Pilot to decide whose suit this is.
        ulong me = SNet.LocalPlayer.Lookup;
        Hud.WorldMarkers();
        if (_unit == null)
        {
            FrameUnit mine = FrameWorld.PilotUnit(me);
            if (mine == null)
            {
                Hud.Sync(CockpitPhase.Off);
                TickBoarding(agent, now);
                // Settles only when boarding left nothing in flight, so the next Tick can take the
                // fast path.
                _settled = !_handing && !ForgeCore.CarrySlot.Pending && Quiet && MechGun.Idle;
                return;
            }
            Begin(mine, agent, now);
        }
        FrameUnit unit = _unit;
        FrameRecord r = unit.Record;
        HoldStamina(agent);
        // Ownership lost: the host cleared the pilot, gave the suit to someone else, or the unit
        // is no longer in FrameWorld.All.
        if (!r.HasPilot || r.Pilot != me || !Contains(unit))
        {
            // The host can finish the exit before Leave placed the body. The pilot is still landed
            // if not down or seized and within 3 m of the suit, since 9 is 3 squared.
            if (_phase == FrameState.Exiting && _out && !_placed && r.State == FrameState.Idle && !r.HasPilot
                && !FrameWorld.IsDown(agent) && !FrameWorld.IsSeized(agent)
                && (agent.Position - new Vector3(r.X, r.Y, r.Z)).sqrMagnitude <= 9f)
                Land(unit, agent, now);
            // When the view is being handed back, Release keeps it, so HandBack can finish its
            // blend and end the view itself.
            Release("the host released the suit (" + r.State + ")", _handing);
            return;
        }
        if (r.State != _phase) Phase(unit, agent, now);
        float elapsed = now - _phaseStart;
        bool taken = Taken(r, agent);
        switch (_phase)
        {
            case FrameState.Entering:
                // At 1.9 s into entering, the pilot is moved inside unless something interrupted
                // the entry.
                if (!_inside && !taken && elapsed >= 1.9f) GetInside(unit, agent, now);
                // Power-up starts once inside; until then, only the entering fade is drawn.
                if (_poweredOn || _inside) PowerOn(unit, agent, now);
                else Hud.Entering(FrameSequence.EnterFade(elapsed));
                // The walking lease is dropped as soon as FrameSequence reports the controls open,
                // even before Piloted arrives.
                if (_input != null && FrameSequence.ControlsOpen(elapsed)) ReleaseInput();
                break;
            case FrameState.Exiting:
                _down = elapsed;
                Hud.Leaving(_down);
                // At 0.78 s into exiting, the HUD goes dark for the rest of this boarding; this is
                // the same mark at which Leave takes the pilot out.
                if (!_dark && _down >= 0.78f)
                {
                    _dark = true;
                    SyncHud(agent);
                }
                if (!taken) Leave(unit, agent, elapsed, now);
                break;
            case FrameState.Piloted:
                Ride(unit, agent, now);
                PowerOn(unit, agent, now);
                break;
        }
        SyncHud(agent);
    }

    static void SyncHud(Player.PlayerAgent agent)
    {
        // The HUD counts as live only for a living, uncollected player while the game is in a
        // level.
        bool live = !agent.WasCollected && agent.Alive && GameStateManager.CurrentStateName == eGameStateName.InLevel;
        Hud.Sync(CockpitScope.For(_unit != null, _phase, _inside, _dark, live));
    }

    static void PowerOn(FrameUnit unit, Player.PlayerAgent agent, float now)
    {
        FrameRecord r = unit.Record;
        if (!_poweredOn)
        {
            _poweredOn = true;
            // While entering, the boot is anchored to the get-inside mark at _phaseStart + 1.9,
            // even if PowerOn first runs later; otherwise it starts now.
            _bootStart = _phase == FrameState.Entering ? _phaseStart + 1.9f : now;
            _bootTone = 0;
            _voiced = false;
            Dress(unit, agent);
        }
        // With Plan.Settled at 3, for example, _boot stops at 4 and the HUD stays on its settled
        // look.
        _boot = Math.Min(now - _bootStart, Plan.Settled + 1f);
        BootSounds(unit, _boot);
        Hud.Update(r, MechGun.Reading, Heat.Value, Heat.Overheated, now, _lastScan, Math.Max(_rocketsReadyAt, r.RocketsReadyAt), _boot);
    }

    static void BootSounds(FrameUnit unit, float boot)
    {
        // The callsign line plays once per power-up, and _voiced is reset only in PowerOn's first
        // call.
        if (!_voiced && boot >= Plan.LinkSteady)
        {
            _voiced = true;
            unit.Visual?.Sound(FrameSound.VoiceReady);
        }
        // Once the boot passes Assembled, any tones not yet played are skipped rather than played
        // late.
        if (boot >= Plan.Assembled)
        {
            _bootTone = 5;
            return;
        }
        // The loop catches up on every tone whose time has passed, so a long frame plays several
        // at once, each only once because the index advances.
        while (_bootTone < 5 && boot >= Plan.ToneAt(_bootTone))
            FrameAudio.Local(FrameSound.HudSection, FrameAudio.Section(_bootTone++));
    }

    // First-person shell: one copy per suit spec, worn on the pilot's
    // arm bones and cached; which of them shows is the active suit's.
    static ForgeVisual.FirstPersonWear _shell;
    /// <summary>
    /// Used by Glow, so tint changes reach the shell only while it belongs to the same unit.
    /// </summary>
    static FrameUnit _shellFor;           // the suit _shell currently fits
    /// <summary>
    /// One copy per spec key. A null entry is cached too, meaning a build was tried and gave no
    /// shell, so it is not tried again.
    /// </summary>
    static readonly Dictionary<ulong, ForgeVisual.FirstPersonWear> Shells = new();

    static ForgeVisual.FirstPersonWear EnsureShell(FrameSpec spec, Player.PlayerAgent agent)
    {
        // Without the asset bundle nothing is built or cached.
        if (FrameAssets.Bundle == null) return null;
        var key = FrameSpecKey.Of(spec);
        // A live copy, or a cached null, is reused; a copy that is no longer alive is destroyed
        // and rebuilt in its place.
        if (Shells.TryGetValue(key, out var have) && (have == null || have.Alive)) return have;
        have?.Destroy();
        return Shells[key] = BuildShell(spec, agent);
    }

    static ForgeVisual.FirstPersonWear BuildShell(FrameSpec spec, Player.PlayerAgent agent)
    {
        // Specs with no shell bones yield null, which EnsureShell then caches.
        if (spec.Shell.Length == 0) return null;
        var model = Models.Get(spec.Model);
        if (model == null)
        {
            Plugin.Logger.ErrorOnce($"Exosuit first-person shell: ForgeVisual has no model {spec.Model}; the game's own body stays.");
            return null;
        }
        return Models.WearFirstPerson(agent, model, new FirstPersonWearOptions
        {
            Bones = FrameBodyRig.ShellBones(spec.Shell),
            FollowParent = FrameBodyRig.HingedParts(spec.Opening),
            Label = spec.Model
        });
    }
    /// <summary>
    /// Picks the cached shell for the suit and tints it with the visual's glow colour, but does not
    /// show it; Dress activates it.
    /// </summary>
    static void UseShell(FrameUnit unit, Player.PlayerAgent agent)
    {
        _shell = EnsureShell(unit.Record.Spec, agent);
        if (unit.Visual != null) _shell?.SetColor("_EmissiveColor", unit.Visual.GlowColour);
        _shellFor = unit;
    }

    /// <summary>Builds the shells of the picked suits while the elevator rides.</summary>
    static void BuildShellsInElevator(Player.PlayerAgent agent)
    {
        if (!ElevatorRide.ElevatorRideInProgress || FrameAssets.Bundle == null) return;
        // Fills the reused Picked list with the parameters picked for the exosuit ordnance.
        ForgeOrdnance.OrdnanceApi.PickedParameters("frames.Exosuit", Picked);
        for (int i = 0; i < Picked.Count; i++)
            if (Picked[i] is FrameSpec spec && spec.Shell.Length != 0 && !Built(spec))
            {
                // One spec per call: the builds spread over frames.
                BuildAhead(spec, agent);
                return;
            }
    }
    /// <summary>
    /// Reused between calls to avoid a new list every frame.
    /// </summary>
    static readonly List<object> Picked = new(8);

    /// <summary>Builds the shell of a suit already placed in the world, one per call.</summary>
    static void BuildShellsOfPlacedSuits(Player.PlayerAgent agent)
    {
        // Walks the placed suits and stops after the first shell it builds, so each frame does at
        // most one build.
        if (FrameAssets.Bundle == null) return;
        foreach (var unit in FrameWorld.All)
        {
            var spec = unit.Record.Spec;
            if (spec.Shell.Length == 0 || Built(spec)) continue;
            BuildAhead(spec, agent);
            return;
        }
    }
    /// <summary>
    /// Uses the same reuse rule as EnsureShell, so a spec counts as built exactly when EnsureShell
    /// would return the cached entry.
    /// </summary>
    static bool Built(FrameSpec spec)
        => Shells.TryGetValue(FrameSpecKey.Of(spec), out var have) && (have == null || have.Alive);

    /// <summary>Builds only once the first-person arms exist.</summary>
    static void BuildAhead(FrameSpec spec, Player.PlayerAgent agent)
    {
        // A build only starts once the first-person arms exist and are not collected; otherwise it
        // is retried on a later call.
        var arms = agent.FPItemHolder == null ? null : agent.FPItemHolder.FPSArms;
        if (arms == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)arms).WasCollected) return;
        EnsureShell(spec, agent);
    }

    /// <summary>
    /// Starts the given spec's shell build early if it has bone data, is not yet built and the
    /// local agent exists.
    /// </summary>
    internal static void Called(FrameSpec spec)
    {
        if (spec.Shell.Length == 0 || Built(spec)) return;
        var agent = ForgeCore.Players.Local;
        if (agent != null && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)agent).WasCollected)
            BuildAhead(spec, agent);
    }

    /// <summary>Heat on the first-person shell too, following whichever suit is being driven.</summary>
    internal static void Glow(FrameUnit unit, UnityEngine.Color colour)
    {
        // A colour for any other unit is ignored.
        if (!object.ReferenceEquals(_shellFor, unit)) return;
        _shell?.SetColor("_EmissiveColor", colour);
    }
    static void Dress(FrameUnit unit, Player.PlayerAgent agent)
    {
        UseShell(unit, agent);
        _shell?.Activate();
        _dressed = true;
    }
    /// <summary>
    /// Only hides the shell; the cached copy stays for the next boarding, and DropShell is what
    /// destroys copies.
    /// </summary>
    static void Undress()
    {
        _dressed = false;
        _shell?.Deactivate();
    }
    /// <summary>The cached copies go: each was built on a body that no longer exists.</summary>
    static void DropShell()
    {
        _dressed = false;
        // Every cached copy is destroyed and the cache emptied, so the next boarding rebuilds on
        // the new body.
        foreach (var copy in Shells.Values) copy?.Destroy();
        Shells.Clear(); _shell = null; _shellFor = null;
    }

    /// <summary>Once per frame after the game's own camera work: the shell
    /// follows its bones and the view is lifted, placed or handed back.</summary>
    internal static void LateTick(float now)
    {
        // With no unit, only a hand-back blend can still be running.
        if (_unit == null) { HandBack(now); return; }
        var owner = ForgeCore.Players.Local;
        if (owner == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)owner).WasCollected) return;
        // The shell tracks its bones before any view change this frame.
        _shell?.Follow();

        FPSCamera camera = owner.FPSCamera;
        // Without a camera lease there is nothing to lift or place.
        if (_view == null || camera == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)camera).WasCollected) return;
        FrameRecord r = _unit.Record;
        var body = _unit.Visual?.Body;

        // An interrupted entry or exit returns the plain player view: the suit body is not drawn
        // in first person, the near clip is restored and the lift is removed.
        if ((_phase == FrameState.Entering || _phase == FrameState.Exiting) && Taken(r, owner))
        {
            body?.FirstPerson(false, null);
            _view.NearClip(null);
            _view.Lift(0f);
            return;
        }
        // No lift until the pilot is actually inside.
        if (_phase == FrameState.Entering && !_inside) { _view.Lift(0f); return; }

        // Between getting out and being placed, the view sits at the suit body's eye. That eye
        // pose is saved as the start point of the hand-back blend.
        if (_phase == FrameState.Exiting && _out && !_handedBack)
        {
            _view.Lift(0f);
            if (body != null)
            {
                body.FirstPerson(true, camera.m_camera);
                if (body.HasEye)
                {
                    // A near clip of 0.02 keeps nearby geometry from clipping.
                    _view.NearClip(0.02f);
                    _view.Look(body.Eye, body.EyeRotation);
                    _handFrom = body.Eye;
                    _handFromLook = body.EyeRotation;
                }
            }
        }
        else if (_phase == FrameState.Exiting && _handedBack)
        {
            _view.Lift(0f);
            HandBack(now);
        }
        else _view.Lift(_phase is FrameState.Entering or FrameState.Piloted or FrameState.Exiting ? _cockpit : 0f);
    }

    static bool _inside, _out, _placed;
    static bool _exitFound;
    static bool _handedBack;       // the body is gone and the pilot's own view is being handed back
    static bool _handing;           // the camera is being returned to the player
    static Vector3 _exitSpot;

    static Vector3 _handFrom;      // the last frame's own view
    static Quaternion _handFromLook = Quaternion.identity;
    static float _handBackAt;

    /// <summary>
    /// Asks FrameRules whether the entry or exit was interrupted, given the seized flag and the
    /// player's position.
    /// </summary>
    static bool Taken(FrameRecord r, Player.PlayerAgent agent)
    {
        Vector3 p = agent.Position;
        return FrameRules.Interrupted(r, FrameWorld.IsSeized(agent), p.x, p.y, p.z);
    }

    static void GetInside(FrameUnit unit, Player.PlayerAgent agent, float now)
    {
        _inside = true;
        FrameRecord r = unit.Record;
        Hud.Entering(1f);
        SyncHud(agent);
        // The pilot is warped 0.3 ahead of the suit's centre along its yaw, facing the suit's way,
        // with velocity kept.
        FrameSequence.Ahead(r.X, r.Z, r.Yaw, 0.3f, out float x, out float z);
        ForgeCore.Players.Warp(agent, agent.DimensionIndex, new Vector3(x, r.Y, z),
                               Quaternion.Euler(0f, r.Yaw, 0f) * Vector3.forward, ForgeCore.WarpMode.KeepVelocity);
    }

    /// <summary>Out of the suit once the power-down is far enough along, a standing
    /// spot looked up beside it; then the body is placed.</summary>
    static void Leave(FrameUnit unit, Player.PlayerAgent agent, float elapsed, float now)
    {
        FrameRecord r = unit.Record;
        // Filled by FindStandSpot and not read afterwards.
        int node = 0;
        // At the 0.78 s mark, happening once, the shell is taken off and a standing spot beside
        // the suit is looked up.
        if (!_out && elapsed >= 0.78f)
        {
            _out = true;
            if (_dressed) Undress();
            _exitFound = ForgeCore.Level.FindStandSpot(new Vector3(r.X, r.Y, r.Z), r.Yaw, 1f, true, ref _exitSpot, ref node);
        }
        // Placement follows at a later fixed mark, and only once.
        if (_out && !_placed && elapsed >= 1.6466666f) Land(unit, agent, now);
    }

    /// <summary>Once per leaving: the player stands at the spot worked out (or at
    /// least looks the suit's way) and the camera is handed back.</summary>
    static void Land(FrameUnit unit, Player.PlayerAgent agent, float now)
    {
        // Set first, so neither Leave nor Tick's late landing places the body twice.
        _placed = true;
        Vector3 fwd = Quaternion.Euler(0f, unit.Record.Yaw, 0f) * Vector3.forward;
        // Found spot: warp there facing the suit's yaw. No spot: the player stays put and only
        // turns the same way.
        if (_exitFound)
        {
            ForgeCore.Players.Warp(agent, agent.DimensionIndex, _exitSpot, fwd, ForgeCore.WarpMode.KeepVelocity);
        }
        else
        {
            var camera = agent.FPSCamera;
            if (camera != null && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)camera).WasCollected) camera.SetLookDirection(fwd);
        }
        // The walking lease ends here, and the hand-back blend starts from this moment.
        ReleaseInput();
        _handedBack = _handing = true;
        _handBackAt = now;
        unit.Visual?.Body?.FirstPerson(false, null);
        _view?.NearClip(null);
    }

    static void HandBack(float now)
    {
        if (!_handing) return;
        // The blend lasts 0.25 s. For example, 0.125 s in gives a raw 0.5, which is then passed
        // through FrameSequence.Smooth.
        float t = FrameSequence.Smooth((now - _handBackAt) / 0.25f);
        var agent = ForgeCore.Players.Local;
        var camera = agent == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)agent).WasCollected ? null : agent.FPSCamera;
        // The blend finishes, or is abandoned if the camera is gone. The view ends here only when
        // no unit remains, since Release kept it open for this.
        if (t >= 1f || camera == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)camera).WasCollected)
        {
            _handing = false;
            if (_unit == null) EndView();   // arriving is what ends it
            return;
        }
        var neutralT = camera.transform;
        // The view moves from the suit's last eye pose to the player's own camera pose.
        _view?.Look(Vector3.Lerp(_handFrom, neutralT.position, t), Quaternion.Slerp(_handFromLook, neutralT.rotation, t));
    }

    static FrameUnit _boardTarget;
    static FrameWords _promptWords;
    /// <summary>
    /// Prompt cache: the line is rebuilt only when the key binding, armor percent, ammo percent or
    /// word table changes.
    /// </summary>
    static string _promptKey = "";
    static string _promptLine = "";
    static int _promptArmor = -1;
    static int _promptAmmo = -1;

    static float _boardHeld;
    static bool _boardSent;
    static readonly InteractPrompt BoardPrompt = UIKit.Mod("EvtaNix.ForgeOrdnanceFrames").AddInteractPrompt("Board");

    static void TickBoarding(Player.PlayerAgent agent, float now)
    {
        Prepare(agent, now);
        FrameUnit best = null;
        bool facing = true;
        // Candidates are searched only in FPS focus and while neither down nor seized; otherwise
        // best stays null and the prompt clears.
        if (FocusStateManager.CurrentState == eFocusState.FPS && !FrameWorld.IsDown(agent) && !FrameWorld.IsSeized(agent))
        {
            var camera = agent.FPSCamera;
            var mp = agent.Position;
            // The look direction is flattened so the angle test ignores pitch.
            Vector3 look = camera != null ? camera.transform.forward : agent.Rotation * Vector3.forward;
            look.y = 0f;
            float bestDist = HintDistance;
            foreach (var unit in FrameWorld.All)
            {
                var r = unit.Record;
                if (r.State != FrameState.Idle || unit.Visual == null) continue;
                Vector3 to = new Vector3(r.X - mp.x, 0f, r.Z - mp.z);
                float dist = to.magnitude;
                // bestDist shrinks as matches are found, so the nearest suit within 1.5 m of
                // height wins.
                if (dist > bestDist || Math.Abs(r.Y - mp.y) > 1.5f) continue;
                // Beyond 0.5 m, the suit must lie within about 72 degrees of the look direction,
                // which is a dot product of at least 0.3.
                if (dist > 0.5f && Vector3.Dot(to / dist, look.normalized) < 0.3f) continue;
                bestDist = dist;
                best = unit;
                var frame = Quaternion.Euler(0f, r.Yaw, 0f) * Vector3.forward;
                // facing holds when the player stands 0.3 to 1.2 m away and more than 120 degrees
                // off the suit's forward, that is, behind it; it is taken from the last chosen
                // suit.
                facing = dist >= 0.3f && dist <= 1.2f && Vector3.Dot(frame, -to / dist) < -0.5f;
            }
        }

        // A new target starts its own hold and its own request.
        if (!object.ReferenceEquals(best, _boardTarget))
        {
            ResetBoardHold();
            _boardSent = false;
            _boardTarget = best;            // a new target starts its own hold, and its own request
        }
        if (best == null) { ClearPrompt(); return; }

        var w = Hud.Words;
        var br = best.Record;
        // Out of position: the prompt shows the behind text, a glyph is placed 0.85 m behind the
        // suit, and any hold is cancelled.
        if (!facing)
        {
            BoardPrompt?.Show(w.BoardHeader, w.BoardBehind);
            BoardPrompt?.Progress(-1f);
            FrameSequence.Ahead(br.X, br.Z, br.Yaw, -0.85f, out float cx, out float cz);
            Hud.Around(new Vector3(cx, br.Y, cz));   // the glyph the pilot comes back round to reach
            ResetBoardHold();
            return;
        }

        Hud.Around(null);
        string key = UIKitKeys.Binding(InputAction.Use, "E");
        // Armor as a clamped percent: 150 of a spec's 200 gives 75. The Max(1, …) guards a zero
        // spec value.
        int targetArmor = (int)Math.Round(100f * Math.Clamp(br.Armor / Math.Max(1f, br.Spec.Armor), 0f, 1f));
        // Ammo as a clamped percent of the spec's combined totals: 30 + 90 of 40 + 120 gives 75.
        int targetAmmo = (int)Math.Round(100f * Math.Clamp((br.Magazine + br.Reserve) / (float)Math.Max(1, br.Spec.Weapon.Magazine + br.Spec.Weapon.Reserve), 0f, 1f));
        if (key != _promptKey || targetArmor != _promptArmor || targetAmmo != _promptAmmo || !object.ReferenceEquals(w, _promptWords))
        {
            _promptKey = key; _promptArmor = targetArmor; _promptAmmo = targetAmmo;
            _promptWords = w;
            _promptLine = FrameWords.Format(w.BoardHold, key) + "   " + FrameWords.Format(w.BoardArmor, targetArmor)
                        + "   " + FrameWords.Format(w.BoardAmmo, targetAmmo);
        }
        BoardPrompt?.Show(w.BoardHeader, _promptLine);

        // The input delegate may be missing, in which case this counts as a release.
        if (InputMapper.GetButton != null && InputMapper.GetButton.Invoke(InputAction.Use, eFocusState.FPS))
        {
            _boardHeld += Time.deltaTime;
            BoardPrompt?.Progress(_boardHeld / BoardHoldSeconds);
            if (_boardHeld >= BoardHoldSeconds && !_boardSent)
            {
                _boardSent = true;   // completed hold: exactly one request per hold
                HoldSound.Complete();
                FrameWorld.Request(best, FrameRequestKind.Enter);
            }
        }
        else
        {
            ResetBoardHold();   // a release mid-hold cancels cleanly: the next hold starts the time
            _boardSent = false;
            BoardPrompt?.Progress(-1f);
        }
    }

    /// <summary>Shell builds ahead of boarding and the prewarm of a sample suit.</summary>
    static void Prepare(Player.PlayerAgent agent, float now)
    {
        BuildShellsInElevator(agent);
        BuildShellsOfPlacedSuits(agent);
        // The sample record is prewarmed only until FramePrewarm reports done.
        if (FramePrewarm.Done) return;
        var spec = FrameWorld.AnySpec;
        if (spec == null) return;
        // The sample record is rebuilt whenever the spec handed out changes by reference.
        if (_prewarmSample == null || !object.ReferenceEquals(_prewarmSample.Spec, spec))
            _prewarmSample = new FrameRecord(0, 0, spec);
        FramePrewarm.Tick(Hud, _prewarmSample, now);
    }
    static void ResetBoardHold()
    {
        // The hold sound is cancelled only for a partial hold; a completed, sent hold leaves it
        // alone.
        if (_boardHeld > 0f && !_boardSent) HoldSound.Cancel();   // a cancelled hold ends the sound
        _boardHeld = 0f;
    }
    static void ClearPrompt()
    {
        BoardPrompt?.Hide();
        Hud.Around(null);
    }

    static void Begin(FrameUnit unit, Player.PlayerAgent agent, float now)
    {
        PilotLazyHooks.Hooks.Ensure();
        ClearPrompt();
        _unit = unit;
        // Forces Phase on the first Tick with this unit.
        _phase = (FrameState)255;
        FrameSpec spec = unit.Record.Spec;
        // Seeded from the record, so no report goes out until the weapon's counts differ from it.
        _reportedMagazine = unit.Record.Magazine;
        _reportedReserve = unit.Record.Reserve;
        // A boost already running at boarding does not count as a fresh press.
        _wasBoosting = unit.Record.Boosting(now);
        _rocketsReadyAt = 0f;
        _nextScan = now + 1f;
        _lastScan = -99f;
        _exitHeld = 0f;
        _poweredOn = false; _down = _bootStart = _boot = 0f;
        _dark = false;
        _bootTone = 5;

        _wasSprintBonus = false;
        Heat.Reset();
        Hud.Board(unit.Record, Plan);
        var camera = agent.FPSCamera;
        if (camera != null && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)camera).WasCollected)
        {
            // Camera height above the feet. For example, an eye height of 2.4 with a measured 1.6
            // gives a lift of 0.8.
            float measured = camera.transform.position.y - agent.Position.y;
            _cockpit = Math.Max(0f, spec.EyeHeight - measured);
            // Any earlier lease is disposed before a new one is taken.
            _view?.Dispose();
            _view = CameraLease.Take("EvtaNix.ForgeOrdnanceFrames");
        }
        else Plugin.Logger.ErrorOnce("Exosuit boarding: the local camera is not available; the view stays at player height.");
        _handing = _handedBack = _placed = _out = _inside = false;
    }
    static void Phase(FrameUnit unit, Player.PlayerAgent agent, float now)
    {
        FrameRecord r = unit.Record;
        _phase = r.State;
        // Counters tied to the previous phase restart here.
        _phaseStart = unit.Visual?.StateStart ?? now;
        _exitHeld = 0f;
        _exitSent = false;
        // Ability leases from the previous phase are always dropped.
        ReleaseCharge();
        ReleasePlant();

        switch (r.State)
        {
            case FrameState.Entering:
                // The shell is chosen during entering but only shown when PowerOn dresses the
                // pilot.
                HoldWalking();
                UseShell(unit, agent);
                break;
            case FrameState.Piloted:
                ReleaseInput();
                _inside = true;
                if (!_poweredOn)
                {
                    // Joined straight into Piloted: the power-up counts as already done.
                    _poweredOn = true;
                    // Setting the start back by Settled makes _boot equal Settled at once, so no
                    // tones or voice play.
                    _bootStart = now - Plan.Settled;
                    _boot = Plan.Settled;
                    _bootTone = 5;
                    _voiced = true;
                    Dress(unit, agent);
                }
                MechGun.Begin(unit, now);
                break;
            case FrameState.Exiting:
                HoldWalking();
                // The special weapon ends as soon as exiting begins, and the boot is switched off
                // so a later re-entry powers up again.
                MechGun.End(now, true);
                _poweredOn = false;
                _down = 0f;
                _dark = false;
                _exitFound = _handedBack = _placed = _out = false;
                _view?.NearClip(null);
                break;
        }
        SyncHud(agent);
    }

    static void Ride(FrameUnit unit, Player.PlayerAgent agent, float now)
    {
        FrameRecord r = unit.Record;
        FrameSpec spec = r.Spec;
        float dt = Time.deltaTime;
        TickSkillInput(r, now);
        var locomotion = agent.Locomotion;
        // Sprinting comes from the locomotion run state, and moving from the controller's last
        // horizontal move.
        bool sprinting = locomotion != null && locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Run;
        // Sprint state alone is not motion: standing still builds no heat.
        bool moving = agent.PlayerCharacterController != null && new Vector3(agent.PlayerCharacterController.LastMove.x, 0f, agent.PlayerCharacterController.LastMove.z).sqrMagnitude > 1e-6f;
        _sprinting = sprinting;
        _sprintBonus = Heat.Step(spec.Movement, sprinting && moving, dt);
        unit.Visual?.Overheat(Heat.Overheated);
        if (_sprintBonus != _wasSprintBonus)
        {
            _wasSprintBonus = _sprintBonus;
            // Only the end of the sprint bonus plays a sound.
            if (!_sprintBonus) unit.Visual?.Sound(FrameSound.BoostEnd);
        }

        if (MechGun.Active)
        {
            int clip = MechGun.Clip, reserve = MechGun.Reserve;
            // Changes are reported when the interval has passed; changes made meanwhile gather
            // into one later report.
            if ((clip != _reportedMagazine || reserve != _reportedReserve) && now >= _ammoReportAt)
                ReportAmmo(clip, reserve);
        }

        // Out of FPS focus, abilities and the exit hold are skipped entirely.
        if (FocusStateManager.CurrentState != eFocusState.FPS)
        {
            Hud.RocketMark(null, false);
            return;
        }
        // While seized, any partial exit hold is cancelled and cannot build.
        if (FrameWorld.IsSeized(agent))
        {
            Hud.RocketMark(null, false);
            if (_exitHeld > 0f && !_exitSent) HoldSound.Cancel();
            _exitHeld = 0f;
            _exitSent = false;
            Hud.ExitHold(false, dt);
            return;
        }

        if (spec.CarryHeavy)
        {
            ForgeCore.CarrySlot.Track(agent);
            Hud.CarryHint(ForgeCore.CarrySlot.InHands);
        }

        // Ready only when both the local lock and the host's cooldown have passed.
        bool rReady = spec.Rockets != null && now >= Math.Max(_rocketsReadyAt, r.RocketsReadyAt);
        if (rReady) RocketMark(agent, spec.Rockets);
        else Hud.RocketMark(null, false);

        if (rReady && FrameKeys.Rockets.Pressed) Rockets(unit, agent, spec.Rockets, now);

        if (InputMapper.GetButtonDown != null && InputMapper.GetButtonDown.Invoke(InputAction.Flashlight, eFocusState.FPS))
            Hud.LampUsed();

        // Special key, in priority order: boost, then a siege toggle (1 asks to plant, 0 to
        // unplant), then the heavy carry toggle.
        if (FrameKeys.Special.Pressed)
        {
            if (spec.Boost != null) FrameWorld.Request(unit, FrameRequestKind.Boost);
            else if (spec.Siege != null) FrameWorld.Request(unit, FrameRequestKind.Siege, 0, 0, (byte)(FrameRules.Planted(r) ? 0 : 1));
            else if (spec.CarryHeavy) ForgeCore.CarrySlot.Toggle(agent, now);
        }

        bool boosting = r.Boosting(now);
        // A fresh boost clears the shoved set and the door timers.
        if (boosting && !_wasBoosting)
        {
            // Fresh press, fresh charge.
            Breached.Clear();
            DoorHitAt.Clear();
            _lastBreachAt = 0f;
        }
        _wasBoosting = boosting;
        if (spec.Boost != null && boosting && now >= _nextBreach) { _nextBreach = now + BreachInterval; Breach(agent, spec.Boost); }

        if (spec.Scan != null && now >= _nextScan)
        {
            _nextScan = now + spec.Scan.Interval;
            _lastScan = now;
            Scan(agent, spec.Scan);
        }

        bool held = FrameKeys.Exit.Held;
        Hud.ExitHold(held, dt);
        if (held)
        {
            // A completed hold sends a single request; holding on does not resend it.
            _exitHeld += dt;
            if (_exitHeld >= ExitHoldSeconds && !_exitSent)
            {
                _exitSent = true;
                HoldSound.Complete();
                // The last ammunition reading goes to the host before the exit request.
                if (MechGun.Active) ReportAmmo(MechGun.Clip, MechGun.Reserve);
                FrameWorld.Request(unit, FrameRequestKind.Exit);
            }
        }
        else
        {
            if (_exitHeld > 0f && !_exitSent) HoldSound.Cancel();   // a release mid-hold cancels cleanly: the next hold starts the time
            _exitHeld = 0f;
            _exitSent = false;
        }
    }

    /// <summary>Reports what the weapon now holds; the next report waits at least
    /// AmmoReportInterval.</summary>
    internal static void ReportAmmo(int clip, int reserve)
    {
        if (_unit == null) return;
        // The next routine report must wait for AmmoReportAt.
        _ammoReportAt = Time.time + AmmoReportInterval;
        _reportedMagazine = clip; _reportedReserve = reserve;
        FrameWorld.Request(_unit, FrameRequestKind.Ammo, clip, reserve);
    }

    /// <summary>One fire message per frame at most, from the suit's muzzle to the hit point.</summary>
    static int _shotFrame = -1;
    internal static void Shot(Vector3 hitPoint)
    {
        var unit = _unit;
        if (unit == null || _phase != FrameState.Piloted || unit.Visual == null) return;
        int frame = Time.frameCount;
        // A second hit in the same frame is dropped, so at most one fire message goes out per
        // frame.
        if (frame == _shotFrame) return;
        _shotFrame = frame;
        Vector3 origin = unit.Visual.Muzzle;
        FrameNetwork.Fire(new FrameFireMessage
        {
            Thrower = unit.Record.Thrower, ThrowId = unit.Record.ThrowId,
            OriginX = origin.x, OriginY = origin.y, OriginZ = origin.z,
            TargetX = hitPoint.x, TargetY = hitPoint.y, TargetZ = hitPoint.z,
            Shots = 1
        });
    }
    static void Rockets(FrameUnit unit, Player.PlayerAgent agent, RocketsSpec rockets, float now)
    {
        var camera = agent.FPSCamera;
        if (camera == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)camera).WasCollected) return;
        Vector3 eye = camera.transform.position;
        Vector3 dir = camera.transform.forward;
        RaycastHit hitInfo = default;
        bool hit = ForgeCore.Combat.ShooterRay(agent, eye, dir, rockets.Range, ref hitInfo);   // the shooter itself is not hit
        // A hit closer than FrameRules allows is refused locally and nothing is sent.
        if (hit && !FrameRules.RocketsClear(rockets, hitInfo.distance))
        {
            Hud.Refused(FrameRequestKind.Rockets, Hud.Words.TooClose);
            return;
        }
        Vector3 target = hit ? hitInfo.point : eye + dir * rockets.Range;

        // A short local lock until the host confirms; RocketsLaunched then sets the full cooldown.
        _rocketsReadyAt = now + 0.5f;
        FrameNetwork.RocketToHost(new FrameRocketMessage
        {
            Thrower = unit.Record.Thrower, ThrowId = unit.Record.ThrowId,
            TargetX = target.x, TargetY = target.y, TargetZ = target.z,
            // Stamped for the host's application-time check.
            Epoch = ForgeOrdnance.OrdnanceApi.WorldEpoch,
            Drive = unit.Record.Drive
        });
    }

    static void RocketMark(Player.PlayerAgent agent, RocketsSpec rockets)
    {
        FPSCamera camera = agent.FPSCamera;
        if (camera == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)camera).WasCollected) { Hud.RocketMark(null, false); return; }

        Vector3 eye = camera.transform.position;
        Vector3 dir = camera.transform.forward;
        RaycastHit hitInfo = default;
        // The probe reaches 1.5 times the range, so the mark can still be shown beyond range.
        bool hit = ForgeCore.Combat.ShooterRay(agent, eye, dir, rockets.Range * 1.5f, ref hitInfo);   // the shooter itself is not hit
        // Out of range or too close shows the mark as not ready.
        if (hit) Hud.RocketMark(hitInfo.point, hitInfo.distance <= rockets.Range && FrameRules.RocketsClear(rockets, hitInfo.distance));
        else Hud.RocketMark(null, false);
    }

    internal static void Hit(FrameUnit unit, FrameHitMessage m)
    {
        // Hits for any other unit are ignored.
        if (!ReferenceEquals(_unit, unit)) return;
        Hud.Hit(m.SourceX, m.SourceZ, m.Damage, m.Shielded != 0);
    }
    internal static void RocketsLaunched(FrameUnit unit, float now)
    {
        if (ReferenceEquals(_unit, unit) && unit.Record.Spec.Rockets != null)
            _rocketsReadyAt = now + unit.Record.Spec.Rockets.Cooldown;
    }

    /// <summary>
    /// Door timers and the shoved-enemy set are keyed by native pointer; both are cleared on every
    /// fresh boost.
    /// </summary>
    static readonly Dictionary<nint, float> DoorHitAt = new();   // a door's next accepted hit, by Pointer
    static readonly HashSet<nint> Breached = new();
    /// <summary>
    /// A reused collider query with room for 64 results.
    /// </summary>
    static readonly ForgeCore.ColliderQuery Hits = new(64, true);

    static void Breach(Player.PlayerAgent agent, BoostSpec boost)
    {
        Vector3 forward = agent.Rotation * Vector3.forward;
        forward.y = 0f;
        forward.Normalize();
        float now = Time.time;
        // chained is the distance moved since a sweep less than 0.5 s ago, capped at 3. Moving 1 m
        // puts the centre 0.7 m ahead instead of 1.2 and grows the radius from 1.3 to 1.8,
        // covering the gap between sweeps.
        float chained = _lastBreachAt > 0f && now - _lastBreachAt < 0.5f
            ? Mathf.Min(Vector3.Distance(agent.Position, _lastBreachPos), 3f) : 0f;
        _lastBreachPos = agent.Position;
        _lastBreachAt = now;
        Vector3 point = agent.Position + Vector3.up * 1.1f + forward * (1.2f - chained * 0.5f);
        int n = Hits.Sphere(point, 1.3f + chained * 0.5f, -1, QueryTriggerInteraction.Collide);

        for (int i = 0; i < n; i++)
        {
            var collider = Hits[i];
            if (collider == null) continue;

            if (boost.BreachDoors)
            {
                // Door handling comes first; a collider belonging to a door never reaches the
                // enemy check.
                var door = collider.GetComponentInParent<LG_WeakDoor>();
                if (door != null)
                {
                    var status = door.LastStatus;
                    // Opening, open or destroyed doors are walked through.
                    if (status == eDoorStatus.Opening || status == eDoorStatus.Open || status == eDoorStatus.Destroyed) continue;
                    // One hit per door per rehit window.
                    if (DoorHitAt.TryGetValue(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)door).Pointer, out float nextDoorHit) && now < nextDoorHit) continue;
                    DoorHitAt[((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)door).Pointer] = now + BreachRehit;
                    door.AttemptDamage(eDoorDamageType.Medium, point, agent);
                    _unit?.Visual?.Sound(FrameSound.BreachHit);
                    Bump(collider.bounds.ClosestPoint(point), forward);
                    continue;
                }
            }

            // The Breached set lets each enemy be shoved only once per charge.
            if (boost.Shove > 0f)
            {
                var enemy = collider.GetComponentInParent<EnemyAgent>();
                if (enemy != null && enemy.Alive && Breached.Add(enemy.Pointer))
                {
                    ForgeCore.Combat.Melee(enemy.Damage, boost.Shove, agent, enemy.Position, forward, 10f);
                    _unit?.Visual?.Sound(FrameSound.ShoveHit);
                    Bump(collider.bounds.ClosestPoint(point), forward);
                }
            }
        }
    }

    /// <summary>A contact bump: the suit hitches briefly, the visual bashes and
    /// the other clients are told.</summary>
    static void Bump(Vector3 point, Vector3 forward)
    {
        var unit = _unit;
        float now = Time.time;
        // Bumps are spaced at least BumpGap apart; each one slows Velocity by HitchSpeed for
        // HitchSeconds.
        if (unit?.Visual == null || now < _nextBump) return;
        _nextBump = now + BumpGap;
        _hitchUntil = now + HitchSeconds;
        unit.Visual.Bash(point, forward);
        FrameNetwork.Bump(new FrameBumpMessage
        {
            Thrower = unit.Record.Thrower, ThrowId = unit.Record.ThrowId,
            X = point.x, Y = point.y, Z = point.z, DirX = forward.x, DirZ = forward.z
        });
    }

    static float _nextBump;
    static float _hitchUntil;
    const float BumpGap = 0.6f;
    const float HitchSeconds = 0.12f;
    const float HitchSpeed = 0.35f;
    static void Scan(Player.PlayerAgent agent, ScanSpec scan)
    {
        bool any = false;
        // Tags every nearby enemy whose alert state passes ScanTags, then plays a single HUD tone
        // if any was tagged.
        foreach (var enemy in ForgeCore.Enemies.Near(agent.Position, scan.Radius))
        {
            if (!FrameRules.ScanTags(ForgeCore.Enemies.Alert(enemy))) continue;
            ToolSyncManager.WantToTagEnemy(enemy); any = true;
        }
        if (any) FrameAudio.Local(FrameSound.HudSection, FrameAudio.Section(0));
    }

    /// <summary>
    /// Errors are logged once and swallowed, so one failing teardown step never stops the rest.
    /// </summary>
    static void Step(string what, System.Action action)
    {
        try { action(); }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce($"Exosuit release step '{what}' failed: {e}"); }
    }
    /// <summary>The camera lease taken in Begin is returned.</summary>
    static void EndView()
    {
        if (_view == null) return;
        // The field is cleared before Dispose, so a throwing Dispose cannot leave a stale lease
        // behind.
        var sheet = _view; _view = null;
        Step("camera", sheet.Dispose);
    }

    internal static void Release(string reason, bool keepView = false)
    {
        Step("hit marks", Hits.Clear);
        _boardTarget = null;
        _wasSprintBonus = false;
        Step("prompt", ClearPrompt);
        // With no unit, only the prompt and possibly the view need clearing.
        if (_unit == null)
        {
            if (!keepView)
            {
                _handing = false;
                EndView();
            }
            return;
        }
        FrameUnit unit = _unit;
        Step("first-person body", () => unit.Visual?.Body?.FirstPerson(false, null));
        Step("special weapon", () => MechGun.End(Time.time, false));
        if (unit.Record.Spec.CarryHeavy)
        {
            Step("carried object", ForgeCore.CarrySlot.GiveBack);
            Hud.CarryHint(null);
        }
        // The unit reference is dropped before the input leases, so later calls from elsewhere see
        // no active suit.
        _unit = null;
        _phase = (FrameState)255;
        Step("input", ReleaseInput);
        Step("charge input", ReleaseCharge);
        Step("planted input", ReleasePlant);
        _hitchUntil = 0f;
        _poweredOn = false;
        if (_dressed) Step("shell", Undress);
        _dressed = false;
        // With keepView, the lease stays for HandBack, which ends it when the blend completes.
        if (!keepView)
        {
            _handing = false;
            EndView();
        }
        _handedBack = _placed = _out = _inside = false;
        _cockpit = 0f;
        _sprinting = _sprintBonus = false;
        Step("cockpit phase", () => Hud.Sync(CockpitPhase.Off));
        Step("cockpit", Hud.Hide);
    }

    /// <summary>
    /// Only destruction and a downed pilot show a banner; any other reason shows nothing.
    /// </summary>
    internal static void Ejected(FrameEjection reason)
    {
        FrameWords w = Hud.Words;
        if (reason == FrameEjection.Destroyed) Hud.Banner(w.Destroyed, FrameAlertTone.Alert, 2.2f);
        else if (reason == FrameEjection.PilotDown) Hud.Banner(w.ForcedOut, FrameAlertTone.Alert, 2.2f);
    }

    internal static void Notice(string text) => Hud.Notice(text);

    /// <summary>The host's refusal: the boarding hold starts over and the reason is shown.</summary>
    internal static void Refused(FrameRequestKind kind, FrameRejection reason)
    {
        // Any refusal, of any kind, resets the boarding hold so a new hold can send again.
        _boardSent = false;
        _boardHeld = 0f;
        FrameWords w = Hud.Words;
        string text = reason switch
        {
            FrameRejection.TooFar => kind == FrameRequestKind.Rockets ? w.RocketRange : w.TooFar,
            FrameRejection.NotIdle => w.NotFree,
            FrameRejection.AlreadyPiloting => w.AlreadyIn,
            FrameRejection.Cooling => w.NotReady,
            FrameRejection.Planted => w.Planted,
            FrameRejection.Charging => w.Charging,
            FrameRejection.PilotDown => w.PilotDown,
            _ => w.NotNow
        };
        Hud.Refused(kind, text);
    }

    /// <summary>
    /// Releases the suit, then destroys shells built on the old body; clearing _settled makes the
    /// next Tick do a full pass.
    /// </summary>
    internal static void LevelCleanup()
    {
        Step("release", () => Release("level cleanup"));
        _settled = false;
        Step("special weapon", MechGun.Clear);
        Step("shell", DropShell);
        Step("prewarm", FramePrewarm.LevelEnded);
    }

    /// <summary>
    /// A reference search, so a different unit with equal data still counts as missing.
    /// </summary>
    static bool Contains(FrameUnit unit)
    {
        var all = FrameWorld.All;
        for (int i = 0; i < all.Count; i++)
            if (ReferenceEquals(all[i], unit)) return true;
        return false;
    }
}
