namespace ForgeOrdnanceFrames;

/// <summary>
/// The pilot's sprint heat: it builds while the sprint bonus is used and cools otherwise. Full
/// heat overheats the suit, which loses the bonus until it has cooled right down.
/// </summary>
internal sealed class SprintHeat
{
    /// <summary>0 cold, 1 overheated.</summary>
    internal float Value { get; private set; }

    internal bool Overheated { get; private set; }

    /// <summary>Advances the heat by dt; true while the sprint bonus applies.</summary>
    internal bool Step(MovementSpec movement, bool sprintingAndMoving, float dt)
    {
        var bonus = sprintingAndMoving && !Overheated;
        if (bonus)
        {
            Value = System.Math.Min(1f, Value + dt / movement.HeatSeconds);
            if (Value >= 1f) Overheated = true;
        }
        else
        {
            Value = System.Math.Max(0f, Value - dt / movement.CoolSeconds);
            if (Value <= 0f) Overheated = false;
        }
        return bonus && !Overheated;
    }

    internal void Reset()
    {
        Value = 0f;
        Overheated = false;
    }
}
