// Stands in for ForgeVisual's lights and surface looks: small glowing spots, pooled point lights,
// emissive glow on a renderer's lit material, and shadow-only renderers. Each is printed when it
// is switched on, off or changed.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ForgeVisual;

public sealed partial class GlowSpot
{
    private readonly GameObject _spot;

    private GlowSpot(GameObject spot) => _spot = spot;

    public static GlowSpot Create(Transform parent, Vector3 localPosition)
    {
        if (parent == null) return null;
        var spot = new GameObject("glow spot");
        spot.transform.SetParent(parent, false);
        spot.transform.localPosition = localPosition;
        return new GlowSpot(spot);
    }

    public bool Alive => _spot != null;
    public bool Shown { get; private set; }

    public void Show(Color colour, float size)
    {
        if (!Alive || Shown) return;
        Shown = true;
        Stubs.Screen.Say($"lamp {Line.C(colour)} size {size:0.00} on {_spot.transform.parent?.name}");
    }

    public void Hide()
    {
        if (!Shown) return;
        Shown = false;
        Stubs.Screen.Say("lamp off");
    }

    public void Place(Vector3 at)
    {
        if (Alive) _spot.transform.position = at;
    }

    public void Destroy()
    {
        Hide();
        if (_spot != null) Object.Destroy(_spot);
    }
}

public readonly record struct PointLightSpec(Color Colour, float Range, float Intensity, int Shadows, float Flicker);

public static partial class PointLights
{
    private static readonly Dictionary<int, Light> Held = new();
    private static int _next;

    // Keeps the light of handle (0: none yet, a new one is made) at a place and strength.
    public static void Hold(ref int handle, Vector3 at, in PointLightSpec spec, float now, float strength)
    {
        if (!Held.TryGetValue(handle, out var light) || light == null)
        {
            light = new GameObject("point light").AddComponent<Light>();
            light.type = LightType.Point;
            light.color = spec.Colour;
            light.range = spec.Range;
            Held[handle = ++_next] = light;
            Stubs.Screen.Say($"light {Line.C(spec.Colour)} at {Stubs.Screen.At(at)} range {spec.Range:0.0}");
        }
        light.transform.position = at;
        // Flicker takes up to that share off the intensity, wavering with time.
        light.intensity = spec.Intensity * strength * (1f - spec.Flicker * .5f * (1f + Mathf.Sin(now * 23f)));
    }

    public static void Release(ref int handle)
    {
        if (handle != 0 && Held.Remove(handle, out var light))
        {
            if (light != null) Object.Destroy(light.gameObject);
            Stubs.Screen.Say("light off");
        }
        handle = 0;
    }
}

public static partial class Glow
{
    public static GlowHandle For(Renderer renderer, Color start) => renderer == null ? null : new GlowHandle(renderer, start);
}

// The emissive colour of one renderer's lit material, printed with the model's name once it settles.
public sealed partial class GlowHandle : System.IDisposable
{
    private Renderer _renderer;
    private readonly ColourLine _line;

    internal GlowHandle(Renderer renderer, Color start)
    {
        (_renderer, Colour) = (renderer, start);
        _line = new ColourLine(text => { if (_renderer != null) Stubs.Screen.Say($"glow {Line.Top(_renderer.transform)} {text}"); });
    }

    public Color Colour { get; private set; }

    public void Set(Color colour)
    {
        Colour = colour;
        if (_renderer != null) _line.Set(colour);
    }

    public void Dispose() => _renderer = null;
}

public static partial class SurfaceLook
{
    private static readonly Dictionary<Renderer, ShadowCastingMode> Before = new();

    // A shadow-only renderer casts its shadow but is not drawn; switching back restores its mode.
    public static void SetShadowOnly(Renderer renderer, bool shadowOnly)
    {
        if (renderer == null || (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) == shadowOnly) return;
        if (shadowOnly)
        {
            Before[renderer] = renderer.shadowCastingMode;
            renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
        else renderer.shadowCastingMode = Before.Remove(renderer, out var mode) ? mode : ShadowCastingMode.On;
        Line.Look(Line.Top(renderer.transform), shadowOnly ? "shadow only" : "drawn");
    }
}
