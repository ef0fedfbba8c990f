// Stands in for the game's session layer: the players in the session by lookup, the local one,
// the master, and the sync manager handed to master-migration hooks.
using System.Collections.Generic;

namespace SNetwork;

public partial class SNet_Player
{
    public ulong Lookup { get; internal set; }
    public string NickName { get; internal set; } = "";
}

public partial class SNet_SyncManager { }

public static partial class SNet
{
    internal static readonly List<SNet_Player> Players = new();

    public static SNet_Player LocalPlayer { get; internal set; }
    public static SNet_Player Master { get; internal set; }
    public static bool IsMaster => LocalPlayer != null && ReferenceEquals(LocalPlayer, Master);
    public static readonly SNet_SyncManager Sync = new();

    public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
    {
        player = Players.Find(p => p.Lookup == lookup);
        return player != null;
    }
}
