using System;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Thins the suit's footsteps: a step is dropped when it follows the last one within
/// Gait.MinStepGap, or when Gait.MaxStepsSounding steps are still ringing (each lasts
/// Gait.StepSeconds).
/// </summary>
internal struct StepGate
{
    // When each sounding step started, oldest at _next once the ring is full.
    private float[] _started;
    private int _next;

    internal bool Admit(float now)
    {
        if (_started == null)
        {
            _started = new float[Gait.MaxStepsSounding];
            Array.Fill(_started, float.NegativeInfinity);
        }
        var last = _started[(_next + Gait.MaxStepsSounding - 1) % Gait.MaxStepsSounding];
        if (now - last < Gait.MinStepGap || now - _started[_next] < Gait.StepSeconds) return false;
        _started[_next] = now;
        _next = (_next + 1) % Gait.MaxStepsSounding;
        return true;
    }
}
