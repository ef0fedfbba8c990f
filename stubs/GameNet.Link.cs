// Stands in for the game's network transport and its session sync: peers linked over TCP on
// 127.0.0.1, packets length-prefixed and in order, read by a thread for each peer and handed to
// Net.Receive in arrival order at the start of the next frame;
// the session's join, each player's place (player sync) and hits on a client's player (damage sync)
// ride the same link.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ForgeCore;
using Player;
using SNetwork;
using UnityEngine;

namespace Stubs;

public sealed class TcpLink : INetLink
{
    private readonly Dictionary<ulong, Stream> _streams = new();
    private readonly ConcurrentQueue<(ulong Peer, byte[] Packet)> _inbox = new();

    public IReadOnlyCollection<ulong> Peers
    {
        get { lock (_streams) return _streams.Keys.ToArray(); }
    }

    // The host: each peer that connects is told the host's lookup and given the next one.
    internal static TcpLink Listen(int port, ulong host)
    {
        var link = new TcpLink();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            for (var next = host + 1; ; next++)
            {
                var stream = listener.AcceptTcpClient().GetStream();
                Write(stream, BitConverter.GetBytes(host).Concat(BitConverter.GetBytes(next)).ToArray());
                link.Add(next, stream);
            }
        }) { IsBackground = true }.Start();
        return link;
    }

    internal static TcpLink Connect(int port, out ulong self)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var hello = Read(stream) ?? throw new IOException("the host closed the link");
        self = BitConverter.ToUInt64(hello, 8);
        var link = new TcpLink();
        link.Add(BitConverter.ToUInt64(hello, 0), stream);
        return link;
    }

    public void Send(ulong to, byte[] packet)
    {
        Stream stream;
        lock (_streams)
            if (!_streams.TryGetValue(to, out stream)) return;
        try { lock (stream) Write(stream, packet); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    // Reads the peer's packets until its link closes, which the session then hears of (a null packet).
    private void Add(ulong peer, Stream stream)
    {
        lock (_streams) _streams[peer] = stream;
        new Thread(() =>
        {
            for (byte[] packet; (packet = Read(stream)) != null;) _inbox.Enqueue((peer, packet));
            lock (_streams) _streams.Remove(peer);
            _inbox.Enqueue((peer, null));
        }) { IsBackground = true }.Start();
    }

    // On the game's thread, so that a frame's channels see every packet that came before.
    internal void Deliver()
    {
        while (_inbox.TryDequeue(out var next))
            if (next.Packet != null) Net.Receive(next.Peer, next.Packet);
            else Game.Closed(next.Peer);
    }

    private static void Write(Stream stream, byte[] packet)
    {
        stream.Write(BitConverter.GetBytes(packet.Length));
        stream.Write(packet);
    }

    private static byte[] Read(Stream stream)
    {
        try
        {
            var head = new byte[4];
            stream.ReadExactly(head);
            var body = new byte[BitConverter.ToInt32(head)];
            stream.ReadExactly(body);
            return body;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { return null; }
    }
}

public static partial class Game
{
    private static NetChannel _session;

    // The host opens its session to peers on the port.
    public static void Open(int port)
    {
        Net.Link = TcpLink.Listen(port, SNet.LocalPlayer.Lookup);
        Sync();
    }

    // A client links to the host on the port and joins as the named local player.
    public static SNet_Player Connect(int port, string name)
    {
        Net.Link = TcpLink.Connect(port, out var self);
        Sync();
        return Join(self, name, local: true, master: false);
    }

    // The client, in the level with its player, asks the host to join it to the session.
    public static void Hello() => _session.ToBytes(Net.Link.Peers.First(), "Hello", Encoding.UTF8.GetBytes(SNet.LocalPlayer.NickName));

    private static void Sync()
    {
        _session = Net.Internal("SNet");
        // The host joins the newcomer, tells it the session and the others the newcomer, spawns
        // its player and hands it the mods' state.
        _session.OnBytes("Hello", (from, body) =>
        {
            if (!SNet.IsMaster) return;
            SpawnPlayer(Join(from, Encoding.UTF8.GetString(body), local: false, master: false), Vector3.zero, local: false);
            foreach (var peer in Net.Link.Peers)
                _session.ToBytes(peer, "Players", Roster(peer == from ? SNet.Players : SNet.Players.Where(p => p.Lookup == from)));
            Net.Synced(from);
        });
        _session.OnBytes("Players", (from, body) => Net.Read(body, r =>
        {
            var master = r.ReadUInt64();
            for (var n = r.ReadInt32(); n > 0; n--)
            {
                ulong lookup = r.ReadUInt64();
                var name = r.ReadString();
                if (!SNet.TryGetPlayer(lookup, out _)) SpawnPlayer(Join(lookup, name, local: false, master: lookup == master), Vector3.zero, local: false);
            }
        }));
        _session.OnBytes("Move", (from, body) => Net.Read(body, r =>
        {
            var agent = ForgeCore.Level.PlayerByLookup(from);
            var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float yaw = r.ReadSingle(), pitch = r.ReadSingle();
            if (agent == null || agent.IsLocallyOwned) return;
            agent.Pitch = pitch;
            Place(agent, at, yaw);
        }));
        _session.OnBytes("Hurt", (from, body) => Net.Read(body, r =>
        {
            var agent = ForgeCore.Level.PlayerByLookup(from);
            float damage = r.ReadSingle(), x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
            if (SNet.IsMaster && agent != null) agent.Damage.ReceiveDamage(damage, float.IsNaN(x) ? null : Attacker(new Vector3(x, y, z)));
        }));
        // A closed link: the peer leaves; a client left without its host becomes the master.
        _session.OnBytes("Left", (from, _) =>
        {
            Leave(from);
            Screen.Say($"peer {from} left");
            if (SNet.Master == null) SetMaster(SNet.LocalPlayer.Lookup);
        });
    }

    internal static void Closed(ulong peer) => _session?.Enqueue(peer, "Left", Array.Empty<byte>());

    // Player sync: the local player's place and look go to the peers each frame.
    private static void SendPlace(PlayerAgent me)
    {
        if (_session == null) return;
        var at = me.Position;
        _session.BroadcastBytes("Move", Net.Bytes(w => { w.Write(at.x); w.Write(at.y); w.Write(at.z); w.Write(me.Yaw); w.Write(me.Pitch); }));
    }

    // Damage sync: a hit on a client's own player reaches the host's copy of it, from the same spot.
    internal static void ShareHit(PlayerAgent player, float damage, Agents.Agent source)
    {
        if (_session == null || !player.IsLocallyOwned || SNet.IsMaster || SNet.Master == null) return;
        var from = source != null ? source.Position : new Vector3(float.NaN, 0f, float.NaN);
        _session.ToBytes(SNet.Master.Lookup, "Hurt", Net.Bytes(w => { w.Write(damage); w.Write(from.x); w.Write(from.y); w.Write(from.z); }));
    }

    private static byte[] Roster(IEnumerable<SNet_Player> players) => Net.Bytes(w =>
    {
        w.Write(SNet.Master.Lookup);
        w.Write(players.Count());
        foreach (var player in players) { w.Write(player.Lookup); w.Write(player.NickName); }
    });
}
