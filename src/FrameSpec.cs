namespace ForgeOrdnanceFrames;

/// <summary>
/// One suit model as its definition's payload describes it. Parts left out of the payload
/// (Opening, Shield, Boost, Siege, Scan, Rockets) are null: the suit simply lacks them.
/// </summary>
internal sealed class FrameSpec
{
    /// <summary>The suit's art, as "Pack:item".</summary>
    public string Model { get; init; }
    public float Armor { get; init; }
    /// <summary>The pilot's eye height inside the suit, in metres above its feet.</summary>
    public float EyeHeight { get; init; }
    /// <summary>The suit's special is carrying a heavy item.</summary>
    public bool CarryHeavy { get; init; }
    public WeaponSpec Weapon { get; init; }
    public MovementSpec Movement { get; init; }
    public ShieldSpec Shield { get; init; }
    public LightSpec Light { get; init; }
    public OpeningSpec Opening { get; init; }
    /// <summary>The first-person shell: model bones worn on the pilot's own bones.</summary>
    public ShellBone[] Shell { get; init; }
    public BoostSpec Boost { get; init; }
    public SiegeSpec Siege { get; init; }
    public ScanSpec Scan { get; init; }
    public RocketsSpec Rockets { get; init; }

    /// <summary>FrameSpecKey's cached result; 0 until first asked. A field, so the canonical
    /// JSON that the key hashes leaves it out.</summary>
    internal ulong Key;
}

/// <summary>The suit's gun: what it holds and how it fires.</summary>
internal sealed class WeaponSpec
{
    public int Magazine { get; init; }
    public int Reserve { get; init; }
    /// <summary>Damage of one bullet.</summary>
    public float Damage { get; init; }
    /// <summary>Shots a second.</summary>
    public float Rate { get; init; }
    /// <summary>Reload time as a factor of the held weapon's own (1 = unchanged).</summary>
    public float Reload { get; init; }
    /// <summary>Recoil as a factor of the held weapon's own (1 = unchanged).</summary>
    public float Recoil { get; init; }
}

/// <summary>Multipliers on the pilot's own movement, and the sprint's heat budget.</summary>
internal sealed class MovementSpec
{
    public float Speed { get; init; }
    /// <summary>Extra factor while sprinting with heat left.</summary>
    public float Sprint { get; init; }
    /// <summary>Jump height factor.</summary>
    public float Jump { get; init; }
    /// <summary>Seconds of sprinting from cold to overheated.</summary>
    public float HeatSeconds { get; init; }
    /// <summary>Seconds from overheated back to cold.</summary>
    public float CoolSeconds { get; init; }
}

/// <summary>The barrier dome raised around a piloted suit.</summary>
internal sealed class ShieldSpec
{
    public float Capacity { get; init; }
    /// <summary>Points regained a second.</summary>
    public float Regen { get; init; }
    /// <summary>Seconds after a hit before regeneration starts.</summary>
    public float Delay { get; init; }
    /// <summary>The dome's reach, in metres.</summary>
    public float Radius { get; init; }
}

/// <summary>The glow strips' colour (channels may exceed 1) and the suit's lamp.</summary>
internal sealed class LightSpec
{
    public float GlowR { get; init; }
    public float GlowG { get; init; }
    public float GlowB { get; init; }
    public float Range { get; init; }
    /// <summary>Spot angle in degrees.</summary>
    public float Angle { get; init; }
    public float Intensity { get; init; }
}

/// <summary>The hinged pieces that open for boarding, in the order the model names them.</summary>
internal sealed class OpeningSpec
{
    public OpeningPart[] Parts { get; init; }
}

internal sealed class OpeningPart
{
    public string Node { get; init; }
    /// <summary>The part splits at a seam that vents when it opens.</summary>
    public bool Seam { get; init; }
}

/// <summary>A model bone worn on one of the pilot's body bones.</summary>
internal sealed class ShellBone
{
    public string Bone { get; init; }
    public FrameBodyBone Body { get; init; }
}

/// <summary>The charge: a burst of speed that breaks doors and shoves enemies.</summary>
internal sealed class BoostSpec
{
    public float Seconds { get; init; }
    public float Cooldown { get; init; }
    /// <summary>Speed factor while charging.</summary>
    public float Speed { get; init; }
    public bool BreachDoors { get; init; }
    /// <summary>Melee damage to each enemy run into; 0 shoves none.</summary>
    public float Shove { get; init; }
}

/// <summary>The plant: the suit roots itself, slower and unable to jump.</summary>
internal sealed class SiegeSpec
{
    /// <summary>Seconds the deploy takes.</summary>
    public float Deploy { get; init; }
    /// <summary>Speed factor while planted.</summary>
    public float Speed { get; init; }
}

/// <summary>The periodic scan that tags enemies around the pilot.</summary>
internal sealed class ScanSpec
{
    public float Interval { get; init; }
    public float Radius { get; init; }
}

/// <summary>The rocket salvo.</summary>
internal sealed class RocketsSpec
{
    public float Range { get; init; }
    public int Salvo { get; init; }
    /// <summary>How far from the aim point each rocket may land, in metres.</summary>
    public float Spread { get; init; }
    public float Damage { get; init; }
    /// <summary>Blast radius.</summary>
    public float Radius { get; init; }
    /// <summary>Flight speed, metres a second.</summary>
    public float Speed { get; init; }
    public float Cooldown { get; init; }
    public RocketLauncherSpec Launcher { get; init; }
}

/// <summary>The launcher pod and its round, mounted on a bone at an offset from the suit's root.</summary>
internal sealed class RocketLauncherSpec
{
    public string Pod { get; init; }
    public string Round { get; init; }
    public string Bone { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public float Z { get; init; }
    public float Pitch { get; init; }
    public float Yaw { get; init; }
    public float Roll { get; init; }
}
