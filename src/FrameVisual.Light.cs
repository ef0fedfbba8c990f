using UnityEngine;

namespace ForgeOrdnanceFrames;

internal sealed partial class FrameVisual
{
    /// <summary>
    /// While the suit is worn, the pilot's flashlight is its lamp: the reach, cone and strength of
    /// the suit's light, in the lamp's colour, with a glow on the helmet's front while it shines.
    /// Otherwise the flashlight is put back as it was.
    /// </summary>
    private void TickLight(bool on)
    {
        var light = on && _pilot != null && !_pilot.WasCollected ? _pilot.Flashlight : null;
        if (light == null || light.WasCollected)
        {
            RestoreLight();
            Glow(false);
            return;
        }
        if (!ReferenceEquals(light, _light)) RestoreLight();
        // A range other than the one applied means the game set the light anew: that is its own now.
        if (_light == null || light.range != _appliedRange)
        {
            _light = light;
            _lightRange = light.range;
            _lightAngle = light.spotAngle;
            _lightIntensity = light.intensity;
            _lightColour = light.color;
            var spec = _unit.Record.Spec.Light;
            light.range = _appliedRange = spec.Range;
            light.spotAngle = spec.Angle;
            light.intensity = spec.Intensity;
            light.color = LampColour;
        }
        var head = _head != null ? _head.position : _root.transform.position + Vector3.up * 1.9f;
        Glow(light.enabled, head + _root.transform.forward * HelmetRadius);
    }

    /// <summary>
    /// The pilot's IK has put the hands where the gun is: a suit worn by that pilot this frame or
    /// the last takes the solved pose.
    /// </summary>
    internal void HandsSolved(nint syncIK)
    {
        if (syncIK == 0 || syncIK != _syncIK || _wornFrame < 0 || Time.frameCount - _wornFrame > 1) return;
        PoseFromPilot(Time.time);
    }
}
