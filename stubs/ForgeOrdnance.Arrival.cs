// Stands in for ForgeOrdnance's arrival helpers (a falling drop, a landing impact with camera shake
// and noise) and for the noise settings of ForgeOrdnance and ForgeOrdnanceLib.
using System;
using System.Collections.Generic;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnance
{
    public sealed partial class OrdnanceImpact
    {
        public float Strength { get; init; }
        public float Range { get; init; }
        public float Seconds { get; init; }
        public float Frequency { get; init; }
        public Func<bool> ShakeIf { get; init; }
        public float NoiseRadius { get; init; }
    }

    public sealed partial class OrdnanceDropStyle
    {
        public float FallHeight { get; init; }
        public OrdnanceImpact Impact { get; init; }
        public Action<float> OnFall { get; init; }
        public Action OnLanded { get; init; }
    }

    // One object falling from FallHeight onto the ground over the fall time, faster as it goes.
    public sealed partial class OrdnanceDrop
    {
        private readonly Transform _transform;
        private readonly Vector3 _ground;
        private readonly float _seconds;
        private readonly OrdnanceDropStyle _style;
        private readonly bool _replayed;
        private float _elapsed;

        internal OrdnanceDrop(Transform transform, Vector3 ground, float seconds, OrdnanceDropStyle style, float elapsed, bool replayed)
        {
            _transform = transform; _ground = ground; _seconds = Math.Max(seconds, 1e-3f); _style = style;
            _elapsed = Math.Max(0f, elapsed); _replayed = replayed;
        }

        internal bool Done { get; private set; }

        public void Cancel() => Done = true;

        internal void Advance(float dt)
        {
            if (Done) return;
            if (_transform == null || _transform.WasCollected) { Done = true; return; }
            _elapsed += dt;
            var fall = Mathf.Clamp01(_elapsed / _seconds);
            _transform.position = _ground + Vector3.up * (_style.FallHeight * (1f - fall * fall));
            _style.OnFall?.Invoke(fall);
            if (fall < 1f) return;
            Done = true;
            // A replayed drop that already landed sets down without shaking anyone.
            if (!_replayed && _style.Impact != null) OrdnanceArrival.Impact(_transform, _ground, _style.Impact);
            _style.OnLanded?.Invoke();
        }
    }

    public static partial class OrdnanceArrival
    {
        private static readonly List<OrdnanceDrop> Falling = new();

        static OrdnanceArrival() => Frame.OnUpdate("ForgeOrdnance", () =>
        {
            foreach (var drop in Falling.ToArray()) drop.Advance(Time.deltaTime);
            Falling.RemoveAll(drop => drop.Done);
        });

        public static OrdnanceDrop Drop(Transform transform, Vector3 ground, float fallSeconds, OrdnanceDropStyle style, float elapsed, bool replayed)
        {
            var drop = new OrdnanceDrop(transform, ground, fallSeconds, style, elapsed, replayed);
            drop.Advance(0f);
            if (!drop.Done) Falling.Add(drop);
            return drop;
        }

        // The local view shakes with distance falloff inside Range, and enemies within NoiseRadius are alerted.
        public static void Impact(Transform transform, Vector3 ground, OrdnanceImpact impact)
        {
            var local = Players.Local;
            var distance = local == null ? float.PositiveInfinity : Vector3.Distance(local.Position, ground);
            var shake = distance < impact.Range && impact.Strength > 0f && (impact.ShakeIf?.Invoke() ?? true)
                ? impact.Strength * (1f - distance / impact.Range) : 0f;
            var alerted = 0;
            if (impact.NoiseRadius > 0f)
                foreach (var enemy in ForgeCore.Enemies.Near(ground, impact.NoiseRadius))
                {
                    if (ForgeCore.Enemies.Alert(enemy) < 1f) alerted++;
                    enemy.Alertness = 1f;
                }
            Stubs.Screen.Say($"impact {transform.name} at {Stubs.Screen.At(ground)}"
                + (shake > 0f ? $": shake {shake:0.00} at {impact.Frequency:0} Hz for {impact.Seconds:0.0} s" : ": no shake")
                + (impact.NoiseRadius > 0f ? $", noise {impact.NoiseRadius:0} m alerts {alerted}" : ""));
        }
    }

    public static partial class Noise
    {
        // How far a landing is heard, in metres.
        public static float Landing = 20f;
        public static float LandingRadius() => Landing;
    }
}

namespace ForgeOrdnanceLib
{
    public static partial class Noise
    {
        // How much louder a player is inside a suit.
        public static float SuitFactor = 2f;
        public static PlayerNoiseLease Scale(PlayerAgent agent) => new(agent, SuitFactor);
    }
}
