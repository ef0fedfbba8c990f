/*
 * Enumerations and tuning constants shared by the exosuit code: frame lifecycle states, cockpit
 * phases and HUD parts, alerts and tones, barrier states, body bones, ejection and rejection
 * reasons, request kinds, sound identifiers and special kinds, plus step and pilot-exit timings.
 * Most enums are byte-backed, so each value fits a single byte.
 */
namespace ForgeOrdnanceFrames;

internal enum FrameState : byte
{
    Arriving,
    Idle,
    Entering,
    Piloted,
    Exiting,
    Destroyed
}

internal enum CockpitPhase : byte
{
    Off,
    Boarding,
    Worn,
    Leaving,
    Out,
    Suspended,
}

internal enum CockpitPart : byte
{
    Bars,
    Objectives,
    Skills,
    Teammates,
    Weapon,
    Radar,
    Arcs,
}

internal enum FrameAlert : byte
{
    None,
    Failing,
}

internal enum FrameAlertTone : byte
{
    Info,
    Good,
    Warn,
    Alert,
}

internal enum BarrierState : byte
{
    None,
    Up,
    Standby,
    Broken,
}

/// <summary>
/// Unlike most enums here, FrameBodyBone and FrameSound keep the default int backing type.
/// </summary>
internal enum FrameBodyBone
{
    Hips,
    Spine,
    Chest,
    UpperChest,
    Neck,
    Head,
    LeftShoulder,
    LeftUpperArm,
    LeftLowerArm,
    LeftHand,
    RightShoulder,
    RightUpperArm,
    RightLowerArm,
    RightHand,
    LeftUpperLeg,
    LeftLowerLeg,
    LeftFoot,
    LeftToes,
    RightUpperLeg,
    RightLowerLeg,
    RightFoot,
    RightToes,
}

internal enum FrameEjection : byte
{
    None,
    Destroyed,
    PilotDown,
    PilotLeft,
    PilotTaken,
}

/// <summary>
/// None is zero, so a zero-initialized reason reads as no rejection.
/// </summary>
internal enum FrameRejection : byte
{
    None,
    NotIdle,
    TooFar,
    AlreadyPiloting,
    PilotDown,
    NotPilot,
    NoSpecial,
    Cooling,
    Planted,
    Charging,
    Seized,
}

internal enum FrameRequestKind : byte
{
    /// <summary>
    /// Numbering starts at 1 (Exit 2, Ammo 3, Boost 4, Siege 5, Rockets 6), so a zero value matches
    /// no kind.
    /// </summary>
    Enter = 1,
    Exit,
    Ammo,
    Boost,
    Siege,
    Rockets,
}

internal enum FrameSound
{
    Footstep,
    Boot,
    VoiceReady,
    Servo,
    Alarm,
    Destroyed,
    Boost,
    ShieldUp,
    ShieldHit,
    ShieldDown,
    Rocket,
    PlateSlide,
    HatchClose,
    HudSection,
    Unseal,
    PowerDown,
    Jump,
    ReloadStart,
    ReloadDone,
    DryFire,
    BoostEnd,
    SiegeOn,
    SiegeOff,
    BreachHit,
    ShoveHit,
    ArmorHit,
    HoldComplete,
    HoldCancel,
    Land,
    RocketBlast,
    SiegeBolt,
    Landing,
    SiegeDeploy,
}

internal enum FrameSpecialKind : byte
{
    None,
    Charge,
    Siege,
    Scan,
}

internal static class Gait
{
    public const float MinStepGap = 0.2f;
    /// <summary>
    /// A step cycle lasts this many seconds.
    /// </summary>
    public const float StepSeconds = 0.94f;
    public const int MaxStepsSounding = 5;
}

internal static class PilotMotion
{
    public const float HeadOut = 0.8f;
    public const float ExitSeconds = 1.6f;
    public const float Land = 0.8666667f;
}
