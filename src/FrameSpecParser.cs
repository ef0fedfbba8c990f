/*
 * Builds a FrameSpec from a definition's JSON payload by reading every expected field through a
 * Fields reader, one reader per JSON object. Each reader records the names it was asked for and
 * checks each value's kind and lower bound. Nested parts and list items get their own reader with
 * a dotted or indexed path, and each is closed by End, which refuses any property nobody asked
 * for. The first failure throws a StrictJsonException and stops the parse, so at most one error is
 * reported per payload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnanceFrames;

/// <summary>
/// Reads a suit definition's payload strictly: every field below must be present with its type
/// (optional parts and CarryHeavy may be left out or null), and no other field may appear. Each
/// error is a StrictJsonException naming the field's path, e.g. "Opening.Parts[1].Node".
/// </summary>
internal static class FrameSpecParser
{
    /// <summary>Smallest value of a field that something divides by or waits on.</summary>
    private const float Some = 0.01f;

    /// <summary>
    /// Reads run in the initializer's order, so when several fields are bad, the first one in that
    /// order is the one reported.
    /// </summary>
    internal static FrameSpec Parse(JsonElement payload)
    {
        // The empty path makes top-level errors name bare fields such as "Armor", while a payload
        // that is not an object is reported as "Parameters".
        var o = new Fields(payload, "");
        var spec = new FrameSpec
        {
            Model = o.Text("Model"),
            Armor = o.Number("Armor", 1f),
            EyeHeight = o.Number("EyeHeight", Some),
            CarryHeavy = o.Flag("CarryHeavy", optional: true),
            Weapon = o.Part("Weapon", w => new WeaponSpec
            {
                Magazine = w.Whole("Magazine", 1),
                Reserve = w.Whole("Reserve", 0),
                Damage = w.Number("Damage"),
                Rate = w.Number("Rate", Some),
                Reload = w.Number("Reload", Some),
                Recoil = w.Number("Recoil"),
            }),
            Movement = o.Part("Movement", m => new MovementSpec
            {
                Speed = m.Number("Speed"),
                Sprint = m.Number("Sprint"),
                Jump = m.Number("Jump"),
                HeatSeconds = m.Number("HeatSeconds", Some),
                CoolSeconds = m.Number("CoolSeconds", Some),
            }),
            Shield = o.Part("Shield", s => new ShieldSpec
            {
                Capacity = s.Number("Capacity", Some),
                Regen = s.Number("Regen"),
                Delay = s.Number("Delay"),
                Radius = s.Number("Radius", Some),
            }, optional: true),
            Light = o.Part("Light", l => new LightSpec
            {
                GlowR = l.Number("GlowR"),
                GlowG = l.Number("GlowG"),
                GlowB = l.Number("GlowB"),
                Range = l.Number("Range"),
                Angle = l.Number("Angle"),
                Intensity = l.Number("Intensity"),
            }),
            Opening = o.Part("Opening", p => new OpeningSpec
            {
                Parts = p.List("Parts", part => new OpeningPart { Node = part.Text("Node"), Seam = part.Flag("Seam") }),
            }, optional: true),
            Shell = o.List("Shell", b => new ShellBone { Bone = b.Text("Bone"), Body = b.Choice<FrameBodyBone>("Body") }),
            Boost = o.Part("Boost", b => new BoostSpec
            {
                Seconds = b.Number("Seconds", Some),
                Cooldown = b.Number("Cooldown"),
                Speed = b.Number("Speed"),
                BreachDoors = b.Flag("BreachDoors"),
                Shove = b.Number("Shove"),
            }, optional: true),
            Siege = o.Part("Siege", s => new SiegeSpec { Deploy = s.Number("Deploy"), Speed = s.Number("Speed") }, optional: true),
            Scan = o.Part("Scan", s => new ScanSpec { Interval = s.Number("Interval", Some), Radius = s.Number("Radius") }, optional: true),
            Rockets = o.Part("Rockets", r => new RocketsSpec
            {
                Range = r.Number("Range", Some),
                Salvo = r.Whole("Salvo", 1),
                Spread = r.Number("Spread"),
                Damage = r.Number("Damage"),
                Radius = r.Number("Radius"),
                Speed = r.Number("Speed", Some),
                Cooldown = r.Number("Cooldown"),
                Launcher = r.Part("Launcher", l => new RocketLauncherSpec
                {
                    Pod = l.Text("Pod"),
                    Round = l.Text("Round"),
                    Bone = l.Text("Bone"),
                    // Offsets and angles may be negative.
                    X = l.Number("X", float.MinValue),
                    Y = l.Number("Y", float.MinValue),
                    Z = l.Number("Z", float.MinValue),
                    Pitch = l.Number("Pitch", float.MinValue),
                    Yaw = l.Number("Yaw", float.MinValue),
                    Roll = l.Number("Roll", float.MinValue),
                }),
            }, optional: true),
        };
        // End must come after the initializer: it trusts _read to hold every known name, so
        // calling it earlier would reject valid fields as unknown. Nested objects were already
        // checked by Read.
        o.End();
        return spec;
    }

    /// <summary>The fields of one JSON object, read by name; End refuses any left unread.</summary>
    private sealed class Fields
    {
        private readonly JsonElement _object;
        private readonly string _path;
        /// <summary>
        /// Ordinal, so names must match exactly. A field spelt "armor" fails first as "Armor is
        /// missing", because the case-sensitive lookup cannot find "Armor".
        /// </summary>
        private readonly HashSet<string> _read = new(StringComparer.Ordinal);

        internal Fields(JsonElement element, string path)
        {
            // The payload itself has no field name; its errors name "Parameters".
            if (element.ValueKind != JsonValueKind.Object)
                throw new StrictJsonException(path.Length == 0 ? "Parameters" : path, "must be an object");
            _object = element;
            _path = path;
        }

        /// <summary>
        /// For example, "Opening.Parts[1]" with "Node" gives "Opening.Parts[1].Node".
        /// </summary>
        private string PathOf(string name) => _path.Length == 0 ? name : _path + "." + name;

        /// <summary>The field's value; null for an optional field that is absent or null.</summary>
        private JsonElement? Get(string name, bool optional)
        {
            // The name is marked read before the presence check, so an optional field given as an
            // explicit null is not later rejected by End as unknown.
            _read.Add(name);
            // JSON null counts as absent, so a required field set to null reads "is missing".
            if (_object.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null) return value;
            if (optional) return null;
            throw new StrictJsonException(PathOf(name), "is missing");
        }

        /// <summary>A finite number, at least min (0 unless given).</summary>
        internal float Number(string name, float min = 0f)
        {
            var value = Get(name, false).Value;
            // A numeric string such as "1" is refused because the value's kind must be Number, and
            // a non-finite result is refused as well.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out var number) || !float.IsFinite(number))
                throw new StrictJsonException(PathOf(name), "must be a number");
            // With min Some (0.01), a Rate of 0 fails with "must be at least 0.01". The launcher
            // passes float.MinValue, so any finite negative offset or angle is accepted.
            if (number < min) throw new StrictJsonException(PathOf(name), $"must be at least {min}");
            return number;
        }

        internal int Whole(string name, int min)
        {
            var value = Get(name, false).Value;
            // A value that does not fit an Int32 fails here, and a negative Reserve then fails the
            // min of 0.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
                throw new StrictJsonException(PathOf(name), "must be a whole number");
            if (number < min) throw new StrictJsonException(PathOf(name), $"must be at least {min}");
            return number;
        }

        internal string Text(string name)
        {
            var value = Get(name, false).Value;
            // Only the empty string is refused, so whitespace-only text passes.
            if (value.ValueKind != JsonValueKind.String || value.GetString().Length == 0)
                throw new StrictJsonException(PathOf(name), "must be a non-empty string");
            return value.GetString();
        }

        /// <summary>An absent optional flag reads false.</summary>
        internal bool Flag(string name, bool optional = false)
        {
            // Get returns null only when optional is set, so a missing required flag has already
            // thrown.
            if (Get(name, optional) is not { } value) return false;
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new StrictJsonException(PathOf(name), "must be true or false");
            return value.GetBoolean();
        }

        /// <summary>One of the enum's names, spelt exactly.</summary>
        internal T Choice<T>(string name) where T : struct, Enum
        {
            var text = Text(name);
            // TryParse alone would accept numeric text and comma-joined names. IsDefined refuses
            // values the enum does not define, and the digit test refuses numeric text like "1"
            // even when that value is defined.
            if (!Enum.TryParse<T>(text, false, out var choice) || !Enum.IsDefined(choice) || char.IsDigit(text[0]))
                throw new StrictJsonException(PathOf(name), $"must be one of {string.Join(", ", Enum.GetNames<T>())}");
            return choice;
        }

        /// <summary>A nested object read by read; null for an absent optional part.</summary>
        internal T Part<T>(string name, Func<Fields, T> read, bool optional = false) where T : class
        {
            // A required part that is absent never reaches this test, because Get throws first.
            if (Get(name, optional) is not { } value) return null;
            return Read(value, PathOf(name), read);
        }

        /// <summary>An array of objects, each read by read; it may be empty.</summary>
        internal T[] List<T>(string name, Func<Fields, T> read)
        {
            var value = Get(name, false).Value;
            if (value.ValueKind != JsonValueKind.Array)
                throw new StrictJsonException(PathOf(name), "must be an array");
            // The result's size follows the array's length, so an empty JSON array gives an empty
            // result rather than null.
            var items = new T[value.GetArrayLength()];
            // Each item gets an indexed path, so a non-object item fails as, for example,
            // "Shell[2] must be an object".
            for (var i = 0; i < items.Length; i++) items[i] = Read(value[i], $"{PathOf(name)}[{i}]", read);
            return items;
        }

        private static T Read<T>(JsonElement value, string path, Func<Fields, T> read)
        {
            // The constructor rejects a non-object before the callback runs, then End checks for
            // leftovers once the callback has read its fields.
            var fields = new Fields(value, path);
            var result = read(fields);
            fields.End();
            return result;
        }

        /// <summary>Refuses the first field that nothing read.</summary>
        internal void End()
        {
            // Properties are checked in document order, so only the first unknown one is named. A
            // repeated known name passes, since it is already in _read.
            foreach (var property in _object.EnumerateObject())
                if (!_read.Contains(property.Name))
                    throw new StrictJsonException(PathOf(property.Name), "is not a known field");
        }
    }
}
