// Stands in for the engine's rendering options (UnityEngine.Rendering).
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
