using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ForgeOrdnanceFrames;

/// <summary>The packed message structs as raw bytes, in this machine's layout, which every peer shares.</summary>
internal static class FrameMessages
{
    internal static byte[] ToBytes<T>(T message) where T : unmanaged
        => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref message, 1)).ToArray();

    /// <summary>False for bytes of any other length, such as another version's layout.</summary>
    internal static bool TryRead<T>(byte[] data, out T message) where T : unmanaged
    {
        message = default;
        if (data == null || data.Length != Unsafe.SizeOf<T>()) return false;
        message = MemoryMarshal.Read<T>(data);
        return true;
    }
}
