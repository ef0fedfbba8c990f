using System.Text.Json;

namespace ForgeOrdnanceFrames;

/// <summary>
/// One 64-bit key per suit model: FNV-1a over the spec's canonical JSON (its properties in
/// declaration order, numbers in shortest round-trip form), so every peer that parsed the same
/// definition gets the same key, however the definition's own text was laid out.
/// </summary>
internal static class FrameSpecKey
{
    private const ulong Offset = 14695981039346656037UL, Prime = 1099511628211UL;

    internal static ulong Of(FrameSpec spec)
    {
        if (spec.Key != 0) return spec.Key;
        var hash = Offset;
        foreach (var b in JsonSerializer.SerializeToUtf8Bytes(spec))
            hash = (hash ^ b) * Prime;
        // 0 marks "not computed yet", so a hash of 0 (practically never) is moved to 1.
        return spec.Key = hash == 0 ? 1 : hash;
    }
}
