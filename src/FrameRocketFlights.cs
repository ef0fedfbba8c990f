using System;

namespace ForgeOrdnanceFrames;

/// <summary>
/// A fixed table of rockets in flight. A slot keeps its contents after it is settled until it is
/// taken again, so the lander can still read the rocket it just freed.
/// </summary>
internal sealed class FrameRocketFlights<T> where T : struct
{
    // Eight suits' worth of eight-shot salvos.
    private const int Slots = 64;
    private readonly T[] _slots = new T[Slots];
    private readonly bool[] _live = new bool[Slots];

    internal int Capacity => _slots.Length;

    /// <summary>Rockets in flight.</summary>
    internal int Count { get; private set; }

    /// <summary>Takes the first free slot; with every slot flying, the rocket is dropped.</summary>
    internal void Add(T item)
    {
        var slot = Array.IndexOf(_live, false);
        if (slot < 0) return;
        _slots[slot] = item;
        _live[slot] = true;
        Count++;
    }

    internal bool IsLive(int slot) => _live[slot];

    internal ref T At(int slot) => ref _slots[slot];

    /// <summary>Frees a landed rocket's slot; true when this peer, the host, deals its damage.</summary>
    internal bool Settle(int slot, bool host)
    {
        if (!_live[slot]) return false;
        _live[slot] = false;
        Count--;
        return host;
    }

    internal void Reset()
    {
        Array.Clear(_slots);
        Array.Clear(_live);
        Count = 0;
    }
}
