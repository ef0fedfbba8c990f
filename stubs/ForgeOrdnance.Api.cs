// Stands in for ForgeOrdnance's call-in system: categories and payloads registered by mods, suit
// definitions read from JSON files, the host's throw (Throw, for the example doing the host's part),
// its per-throw state store, and their delivery to the other peers over the net link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance;

public interface IOrdnancePayload
{
    bool HasOwnArrival { get; }
    bool SupportsDirect { get; }
    IReadOnlyList<OrdnanceOverrideField> OverrideFields { get; }
    string CheckOverrides(object parameters, IReadOnlyDictionary<string, double> overrides);
    void Execute(OrdnanceExecution execution);
    void OnBeaconLanded(OrdnancePresentation presentation);
    void OnArrived(OrdnancePresentation presentation);
    void OnData(OrdnancePayloadData data);
    byte[] RefreshState(ulong summonerLookup, uint throwId, byte tag, byte[] data);
}

public interface IOrdnancePayloadParser
{
    object Parse(JsonElement payload);
}

public sealed partial class OrdnanceOverrideField
{
    public OrdnanceOverrideField(string name, double min, double max, bool integer = false)
    {
        Name = name; Min = min; Max = max; Integer = integer;
    }
    public string Name { get; }
    public double Min { get; }
    public double Max { get; }
    public bool Integer { get; }
}

public enum OrdnanceArrivalMode { Drop, Plant }

public sealed partial class OrdnanceDefinition
{
    public uint Key { get; init; }
    public string Name { get; init; }
    public string Category { get; init; }
    public string Payload { get; init; }
    public object Parameters { get; init; }
    public string File { get; init; }
}

public partial class OrdnancePresentation
{
    public ulong SummonerLookup { get; init; }
    public uint ThrowId { get; init; }
    public object Parameters { get; init; }
    public OrdnanceDefinition Definition { get; init; }
    public OrdnanceArrivalMode Arrival { get; init; }
    public Vector3 Position { get; init; }
    public Quaternion Rotation { get; init; }
}

public sealed partial class OrdnanceExecution : OrdnancePresentation
{
    public IReadOnlyDictionary<string, double> Overrides { get; init; }
}

public sealed partial class OrdnancePayloadData
{
    public byte Tag { get; init; }
    public byte[] Data { get; init; }
    public ulong SummonerLookup { get; init; }
    public uint ThrowId { get; init; }
    public bool Replayed { get; init; }
}

public static partial class OrdnanceApi
{
    private static readonly HashSet<string> Refused = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Func<string>> Categories = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, IOrdnancePayload> Payloads = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, OrdnanceDefinition> ByFile = new();
    private static readonly Dictionary<uint, OrdnanceDefinition> ByKey = new();
    private static readonly Dictionary<(string Payload, ulong Thrower, uint ThrowId), (byte Tag, byte[] Data)> States = new();
    private static readonly Dictionary<ulong, uint> LastThrow = new();
    private static readonly NetChannel Peers = Net.Internal("ForgeOrdnance");
    private static readonly string[] DefinitionFields = { "Key", "Name", "Category", "Payload", "Parameters" };

    static OrdnanceApi()
    {
        Peers.OnBytes("Throw", (from, body) => Net.Read(body, r =>
        {
            if (!Session.IsHost) return;
            var file = r.ReadString();
            var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float yaw = r.ReadSingle();
            bool plant = r.ReadBoolean();
            var overrides = new Dictionary<string, double>();
            for (int n = r.ReadInt32(); n > 0; n--) overrides[r.ReadString()] = r.ReadDouble();
            Throw(file, at, yaw, plant, overrides, from);
        }));
        Peers.OnBytes("Define", (from, body) => Net.Read(body, r =>
        {
            if (FromHost(from, r)) Refusal(Load(r.ReadString(), out _));
        }));
        Peers.OnBytes("Arrive", (from, body) => Net.Read(body, r =>
        {
            if (!FromHost(from, r)) return;
            var file = r.ReadString();
            ulong thrower = r.ReadUInt64();
            uint id = r.ReadUInt32();
            var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float yaw = r.ReadSingle();
            bool plant = r.ReadBoolean();
            if (Refusal(Load(file, out var definition)) == null) Present(definition, thrower, id, at, yaw, plant, null);
        }));
        Peers.OnBytes("State", (from, body) => Net.Read(body, r =>
        {
            if (!FromHost(from, r) || !Payloads.TryGetValue(r.ReadString(), out var payload)) return;
            payload.OnData(new OrdnancePayloadData
            {
                SummonerLookup = r.ReadUInt64(), ThrowId = r.ReadUInt32(), Tag = r.ReadByte(),
                Replayed = r.ReadBoolean(), Data = r.ReadBytes(r.ReadInt32()),
            });
        }));
        Peers.PeerSynced += Replay;
        Frame.OnUpdate("ForgeOrdnance", Peers.Pump);
        GameEvents.LevelEnded += () => { WorldEpoch++; States.Clear(); };
        GameEvents.CheckpointReloaded += () => WorldEpoch++;
    }

    // The world the requests of this session belong to; a new level or a checkpoint reload starts
    // another. Clients take the host's.
    public static ulong WorldEpoch { get; private set; } = 1;

    // For a test: the next registration of the named category or payload id is refused.
    public static void Refuse(string name) => Refused.Add(name);

    public static bool RegisterCategory(string name, Func<string> label, int order, uint colour)
    {
        if (Refused.Remove(name) || Categories.ContainsKey(name))
        {
            Stubs.Screen.Say($"error: Forge Ordnance: category {name} refused");
            return false;
        }
        Categories[name] = label;
        Stubs.Screen.Say("category " + name);
        return true;
    }

    public static bool RegisterPayload(string id, IOrdnancePayload payload)
    {
        if (Refused.Remove(id) || Payloads.ContainsKey(id))
        {
            Stubs.Screen.Say($"error: Forge Ordnance: payload {id} refused");
            return false;
        }
        Payloads[id] = payload;
        Stubs.Screen.Say("payload " + id);
        return true;
    }

    public static bool TryGetDefinition(uint key, out OrdnanceDefinition definition) => ByKey.TryGetValue(key, out definition);
    public static string DisplayName(OrdnanceDefinition definition) => definition.Name;

    // The parameters of every definition of that payload that this peer has loaded.
    public static void PickedParameters(string payloadId, List<object> into)
    {
        into.Clear();
        foreach (var definition in ByFile.Values)
            if (definition.Payload == payloadId) into.Add(definition.Parameters);
    }

    // Host: keeps the latest bytes of one throw and hands them to every peer's payload.
    public static bool SendState(string payloadId, ulong thrower, uint throwId, byte tag, byte[] data)
    {
        if (!Session.IsHost || !Payloads.ContainsKey(payloadId)) return false;
        States[(payloadId, thrower, throwId)] = (tag, data);
        Peers.BroadcastBytes("State", StatePacket(payloadId, thrower, throwId, tag, data, false));
        return true;
    }

    public static void ClearState(string payloadId, ulong thrower, uint throwId) => States.Remove((payloadId, thrower, throwId));

    // Calls in the definition in the file at a spot: null when done, else the refusal (also printed).
    // A client's call goes to the host, which throws it in the client's name.
    public static string Throw(string definitionFile, Vector3 at, float yaw, bool plant, IReadOnlyDictionary<string, double> overrides)
        => Throw(definitionFile, at, yaw, plant, overrides ?? new Dictionary<string, double>(), Net.Self);

    private static string Throw(string file, Vector3 at, float yaw, bool plant, IReadOnlyDictionary<string, double> overrides, ulong thrower)
    {
        var refusal = Refusal(Load(file, out var definition) ?? CheckOverrides(definition, overrides));
        if (refusal != null) return refusal;
        if (!Session.IsHost)
        {
            var sent = Peers.ToBytes(SNet.Master?.Lookup ?? 0, "Throw", Net.Bytes(w =>
            {
                w.Write(Path.GetFullPath(file)); w.Write(at.x); w.Write(at.y); w.Write(at.z); w.Write(yaw); w.Write(plant);
                w.Write(overrides.Count);
                foreach (var (name, value) in overrides) { w.Write(name); w.Write(value); }
            }));
            return sent ? null : Refusal("no host to call in from");
        }
        uint id = LastThrow[thrower] = (LastThrow.TryGetValue(thrower, out var last) ? last : 0) + 1;
        Stubs.Screen.Say($"ordnance {definition.Name} thrown at {Stubs.Screen.At(at)}");
        // Peers load the definition before the throw's first state reaches them.
        Peers.BroadcastBytes("Define", DefinePacket(definition));
        Payloads[definition.Payload].Execute(new OrdnanceExecution
        {
            SummonerLookup = thrower, ThrowId = id, Parameters = definition.Parameters, Definition = definition,
            Arrival = plant ? OrdnanceArrivalMode.Plant : OrdnanceArrivalMode.Drop,
            Position = at, Rotation = Quaternion.Euler(0f, yaw, 0f), Overrides = overrides,
        });
        Peers.BroadcastBytes("Arrive", Net.Bytes(w =>
        {
            w.Write(WorldEpoch); w.Write(definition.File); w.Write(thrower); w.Write(id);
            w.Write(at.x); w.Write(at.y); w.Write(at.z); w.Write(yaw); w.Write(plant);
        }));
        Present(definition, thrower, id, at, yaw, plant, overrides);
        return null;
    }

    private static void Present(OrdnanceDefinition definition, ulong thrower, uint id, Vector3 at, float yaw, bool plant, IReadOnlyDictionary<string, double> overrides)
    {
        var presentation = new OrdnancePresentation
        {
            SummonerLookup = thrower, ThrowId = id, Parameters = definition.Parameters, Definition = definition,
            Arrival = plant ? OrdnanceArrivalMode.Plant : OrdnanceArrivalMode.Drop,
            Position = at, Rotation = Quaternion.Euler(0f, yaw, 0f),
        };
        var payload = Payloads[definition.Payload];
        payload.OnBeaconLanded(presentation);
        payload.OnArrived(presentation);
    }

    // Reads and parses a definition file once; later calls reuse it.
    private static string Load(string file, out OrdnanceDefinition definition)
    {
        var path = Path.GetFullPath(file);
        if (ByFile.TryGetValue(path, out definition)) return null;
        try
        {
            using var document = JsonDocument.Parse(System.IO.File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new StrictJsonException("(root)", "not a JSON object");
            foreach (var property in root.EnumerateObject())
                if (!DefinitionFields.Contains(property.Name)) throw new StrictJsonException(property.Name, "unknown field");
            var key = Field(root, "Key", JsonValueKind.Number).TryGetUInt32(out var k) ? k : throw new StrictJsonException("Key", "not an unsigned integer");
            var category = Field(root, "Category", JsonValueKind.String).GetString();
            var payloadId = Field(root, "Payload", JsonValueKind.String).GetString();
            if (!Categories.ContainsKey(category)) throw new StrictJsonException("Category", $"no category '{category}' is registered");
            if (!Payloads.TryGetValue(payloadId, out var payload) || payload is not IOrdnancePayloadParser parser)
                throw new StrictJsonException("Payload", $"no payload '{payloadId}' is registered");
            if (ByKey.TryGetValue(key, out var other)) throw new StrictJsonException("Key", $"{key} is already used by {other.File}");
            definition = new OrdnanceDefinition
            {
                Key = key, Name = Field(root, "Name", JsonValueKind.String).GetString(), Category = category,
                Payload = payloadId, File = path, Parameters = parser.Parse(Field(root, "Parameters", JsonValueKind.Object)),
            };
            ByFile[path] = ByKey[key] = definition;
            return null;
        }
        catch (Exception e)
        {
            definition = null;
            return $"definition {file}: {e.Message}";
        }
    }

    private static JsonElement Field(JsonElement root, string name, JsonValueKind kind)
    {
        if (!root.TryGetProperty(name, out var value)) throw new StrictJsonException(name, "missing");
        return value.ValueKind == kind ? value : throw new StrictJsonException(name, $"expected {kind}, found {value.ValueKind}");
    }

    // Names first, then the payload's own check (the model's limits), then each field's range.
    private static string CheckOverrides(OrdnanceDefinition definition, IReadOnlyDictionary<string, double> overrides)
    {
        var payload = Payloads[definition.Payload];
        foreach (var name in overrides.Keys)
            if (!payload.OverrideFields.Any(f => f.Name == name))
                return $"override {name}: unknown (known: {string.Join(", ", payload.OverrideFields.Select(f => f.Name))})";
        if (payload.CheckOverrides(definition.Parameters, overrides) is { } refused) return $"override {refused}";
        foreach (var (name, value) in overrides)
        {
            var field = payload.OverrideFields.First(f => f.Name == name);
            if (!(value >= field.Min && value <= field.Max)) return $"override {name}: {value} is outside {field.Min}..{field.Max}";
            if (field.Integer && value != Math.Floor(value)) return $"override {name}: {value} is not a whole number";
        }
        return null;
    }

    private static string Refusal(string text)
    {
        if (text != null) Stubs.Screen.Say("ordnance refused: " + text);
        return text;
    }

    // A joining peer gets every loaded definition, then the state of every throw, refreshed by its payload.
    private static void Replay(ulong peer)
    {
        if (!Session.IsHost) return;
        foreach (var definition in ByFile.Values)
            Peers.ToBytes(peer, "Define", DefinePacket(definition));
        foreach (var ((payloadId, thrower, id), (tag, data)) in States.ToArray())
            Peers.ToBytes(peer, "State", StatePacket(payloadId, thrower, id, tag, Payloads[payloadId].RefreshState(thrower, id, tag, data), true));
    }

    private static byte[] DefinePacket(OrdnanceDefinition definition) => Net.Bytes(w => { w.Write(WorldEpoch); w.Write(definition.File); });

    private static byte[] StatePacket(string payloadId, ulong thrower, uint id, byte tag, byte[] data, bool replayed) => Net.Bytes(w =>
    {
        w.Write(WorldEpoch); w.Write(payloadId); w.Write(thrower); w.Write(id); w.Write(tag); w.Write(replayed);
        w.Write(data.Length); w.Write(data);
    });

    // Packets from the host lead with its world epoch, which a client takes as its own.
    private static bool FromHost(ulong from, BinaryReader reader)
    {
        var epoch = reader.ReadUInt64();
        if (Session.IsHost || from != SNet.Master?.Lookup) return false;
        WorldEpoch = epoch;
        return true;
    }
}
