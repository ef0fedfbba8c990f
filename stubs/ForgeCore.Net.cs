// Stands in for ForgeCore's networking: named channels carrying blittable messages between peers
// (Net, NetChannel, NetDelivery), over a pluggable link, and the session's host flag (Session).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SNetwork;

namespace ForgeCore;

public enum NetDelivery { Reliable, BestEffort }

// Carries packets between this peer and the others; with none set, the session has no peers.
// A link hands each packet it receives to Net.Receive, and a peer that finished joining to Net.Synced.
public interface INetLink
{
    IReadOnlyCollection<ulong> Peers { get; }
    void Send(ulong to, byte[] packet);
}

public static partial class Session
{
    public static bool IsHost => SNet.IsMaster;
}

public static partial class Net
{
    public static INetLink Link;
    private static readonly Dictionary<string, NetChannel> Channels = new();

    public static NetChannel Open(string id, int inbox)
    {
        var channel = Internal(id, inbox);
        Stubs.Screen.Say("channel " + id);
        return channel;
    }

    internal static NetChannel Internal(string id, int inbox = 1024)
    {
        lock (Channels)
            return Channels.TryGetValue(id, out var channel) ? channel : Channels[id] = new NetChannel(id, inbox);
    }

    // A packet from a peer: its channel, message name and body. Safe from any thread; the
    // channel's owner handles it on its next Pump.
    public static void Receive(ulong from, byte[] packet)
    {
        var reader = new BinaryReader(new MemoryStream(packet));
        string id = reader.ReadString(), name = reader.ReadString();
        var body = reader.ReadBytes(packet.Length - (int)reader.BaseStream.Position);
        NetChannel channel;
        lock (Channels) Channels.TryGetValue(id, out channel);
        channel?.Enqueue(from, name, body);
    }

    public static void Synced(ulong peer)
    {
        NetChannel[] all;
        lock (Channels) all = Channels.Values.ToArray();
        foreach (var channel in all) channel.Synced(peer);
    }

    internal static ulong Self => SNet.LocalPlayer?.Lookup ?? 0;

    // A message body written, or read, with the binary writer and reader.
    internal static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    internal static void Read(byte[] body, Action<BinaryReader> read) => read(new BinaryReader(new MemoryStream(body)));

    internal static bool Send(string id, ulong to, string name, byte[] body)
    {
        var link = Link;
        if (link == null || to == 0 || to == Self || !link.Peers.Contains(to)) return false;
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(id);
        writer.Write(name);
        writer.Write(body);
        link.Send(to, stream.ToArray());
        return true;
    }
}

public sealed partial class NetChannel
{
    private readonly string _id;
    private readonly int _inbox;
    private readonly Dictionary<string, (Action<ulong, byte[]> Handle, NetDelivery Delivery)> _handlers = new();
    private readonly Queue<(ulong From, string Name, byte[] Body)> _queue = new();

    internal NetChannel(string id, int inbox) { _id = id; _inbox = inbox; }

    public event Action<ulong> PeerSynced;

    public void On<T>(string name, Action<ulong, T> handler, NetDelivery delivery = NetDelivery.Reliable) where T : struct
        => _handlers[name] = ((from, body) =>
        {
            if (body.Length == Unsafe.SizeOf<T>()) handler(from, MemoryMarshal.Read<T>(body));
            else Log.For(_id).ErrorOnce($"{_id}: message {name} of {body.Length} bytes, expected {Unsafe.SizeOf<T>()}");
        }, delivery);

    public void To<T>(ulong to, string name, T message) where T : struct => Net.Send(_id, to, name, Bytes(message));

    public void Broadcast<T>(string name, T message) where T : struct => BroadcastBytes(name, Bytes(message));

    // False when there is no host to send to (no link, or this peer is the host).
    public bool TryToHost<T>(string name, T message) where T : struct
        => Net.Send(_id, SNet.Master?.Lookup ?? 0, name, Bytes(message));

    public void Pump()
    {
        while (true)
        {
            (ulong From, string Name, byte[] Body) next;
            lock (_queue)
            {
                if (_queue.Count == 0) return;
                next = _queue.Dequeue();
            }
            if (_handlers.TryGetValue(next.Name, out var handler)) handler.Handle(next.From, next.Body);
        }
    }

    public void Clear()
    {
        lock (_queue) _queue.Clear();
    }

    internal void OnBytes(string name, Action<ulong, byte[]> handler) => _handlers[name] = (handler, NetDelivery.Reliable);
    internal bool ToBytes(ulong to, string name, byte[] body) => Net.Send(_id, to, name, body);

    internal void BroadcastBytes(string name, byte[] body)
    {
        var link = Net.Link;
        if (link == null) return;
        foreach (var peer in link.Peers.ToArray()) Net.Send(_id, peer, name, body);
    }

    // A full inbox drops best-effort messages; reliable ones always queue.
    internal void Enqueue(ulong from, string name, byte[] body)
    {
        lock (_queue)
        {
            var bestEffort = _handlers.TryGetValue(name, out var handler) && handler.Delivery == NetDelivery.BestEffort;
            if (!bestEffort || _queue.Count < _inbox) _queue.Enqueue((from, name, body));
        }
    }

    internal void Synced(ulong peer) => PeerSynced?.Invoke(peer);

    private static byte[] Bytes<T>(T message) where T : struct
    {
        var bytes = new byte[Unsafe.SizeOf<T>()];
        MemoryMarshal.Write(bytes, in message);
        return bytes;
    }
}
