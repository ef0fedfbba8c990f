// Stands in for ForgeCore's logging (ModLog, ErrorOnce), its strict-JSON error and its Pack:item names.
using System;
using System.Collections.Generic;
using ForgeCore.Once;

namespace ForgeCore
{
    public static partial class Log
    {
        private static readonly Dictionary<string, ModLog> Logs = new();
        public static ModLog For(string id) => Logs.TryGetValue(id, out var log) ? log : Logs[id] = new ModLog();
    }

    public sealed partial class ModLog
    {
        private readonly OnceSet _said = new();
        public void ErrorOnce(string message) => ErrorOnce(message, message);
        public void ErrorOnce(string key, string message)
        {
            if (_said.First(key)) Stubs.Screen.Say("error: " + message);
        }
    }

    public partial class StrictJsonException : Exception
    {
        public StrictJsonException(string field, string message) : base($"{field}: {message}") { }
    }

    public static partial class PackItem
    {
        public static bool TrySplit(string name, out string pack, out string item)
        {
            var colon = name?.IndexOf(':') ?? -1;
            pack = colon > 0 ? name.Substring(0, colon) : null;
            item = colon > 0 && colon < name.Length - 1 ? name.Substring(colon + 1) : null;
            if (item == null || item.Contains(':')) pack = item = null;
            return pack != null;
        }
    }
}

namespace ForgeCore.Once
{
    // Keys seen so far; First answers true only the first time a key is offered.
    public sealed partial class OnceSet
    {
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        public bool First(string key) => _seen.Add(key ?? "");
    }
}
