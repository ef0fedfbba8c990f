// Stands in for the maker's ForgeUI library: a mod's strings, remappable key actions, interact
// prompts and icon packs, and the game's key bindings as ForgeUI reports them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace ForgeUI;

public static partial class UIKit
{
    private static readonly Dictionary<string, UIKitMod> Mods = new();
    internal static readonly Dictionary<string, Sprite> Sprites = new();

    public static UIKitMod Mod(string id) => Mods.TryGetValue(id, out var mod) ? mod : Mods[id] = new UIKitMod(id);

    // "Pack:name" of a registered icon, else null.
    public static Sprite Icon(string name) => Sprites.GetValueOrDefault(name);
}

public sealed partial class UIKitMod
{
    private readonly string _id;
    private Dictionary<string, string> _strings;
    private readonly HashSet<string> _missing = new();
    private readonly Dictionary<string, IconPack> _packs = new();

    internal UIKitMod(string id) => _id = id;

    // The mod's strings.json: a flat object of key → text. A missing key answers itself.
    public string Text(string key)
    {
        _strings ??= Load();
        if (_strings.TryGetValue(key, out var text)) return text;
        if (_missing.Add(key)) Stubs.Screen.Say($"error: ForgeUI {_id}: no text for \"{key}\"");
        return key;
    }

    private Dictionary<string, string> Load()
    {
        var file = Stubs.ModFiles.Path("strings.json");
        if (!File.Exists(file))
        {
            Stubs.Screen.Say($"error: ForgeUI {_id}: no strings.json");
            return new();
        }
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new();
    }

    public KeyAction AddKeyAction(string name, string nameKey, string groupKey, string key, KeyMode mode,
        string profile, KeyModes allowed)
    {
        Text(nameKey);
        Text(groupKey);
        Stubs.Screen.Say($"key {name} {key} {mode.ToString().ToLowerInvariant()}");
        return new KeyAction(key, allowed);
    }

    public InteractPrompt AddInteractPrompt(string name) => new(name.ToLowerInvariant());

    public IconPack Icons(string pack) => _packs.TryGetValue(pack, out var p) ? p : _packs[pack] = new IconPack(pack);

    public HudCanvas Hud(string name)
    {
        Stubs.Screen.Say($"hud {name}");
        return new HudCanvas();
    }
}

public enum KeyMode { Press, Hold }

// The local player's movement modes a key action works in: standing, moving on foot, in the air.
[Flags]
public enum KeyModes { Ground = 1, Walk = 2, Air = 4, All = Ground | Walk | Air }

public sealed partial class KeyAction
{
    private readonly string _key;
    private readonly KeyModes _allowed;

    internal KeyAction(string key, KeyModes allowed) => (_key, _allowed) = (key, allowed);

    public bool Pressed => Allowed && Stubs.Keys.Down(_key);
    public bool Held => Allowed && Stubs.Keys.Held(_key);

    private bool Allowed => (_allowed & Mode) != 0;

    private static KeyModes Mode
    {
        get
        {
            var locomotion = Player.PlayerManager.GetLocalPlayerAgent()?.Locomotion;
            if (locomotion == null) return KeyModes.Ground;
            return locomotion.m_currentStateEnum switch
            {
                Player.PlayerLocomotion.PLOC_State.Stand => KeyModes.Ground,
                Player.PlayerLocomotion.PLOC_State.Walk or Player.PlayerLocomotion.PLOC_State.Run
                    or Player.PlayerLocomotion.PLOC_State.MovingHeavy => KeyModes.Walk,
                Player.PlayerLocomotion.PLOC_State.Jump or Player.PlayerLocomotion.PLOC_State.Fall => KeyModes.Air,
                _ => 0,
            };
        }
    }
}

public static partial class UIKitKeys
{
    public static string Binding(InputAction action, string fallback) => InputMapper.BindingName(action) ?? fallback;
}

// A hold-to-interact prompt: header, line and a progress ring; prints when any of them changes.
public sealed partial class InteractPrompt
{
    private readonly string _name;
    private string _shown;
    private int _quarter = -1;

    internal InteractPrompt(string name) => _name = name;

    public void Show(string header, string line)
    {
        var text = header + " | " + line;
        if (text == _shown) return;
        _shown = text;
        Stubs.Screen.Say($"hud {_name} prompt: {text}");
    }

    // Below zero hides the ring; the ring prints in quarter steps.
    public void Progress(float progress)
    {
        int quarter = progress < 0f ? -1 : (int)(Math.Clamp(progress, 0f, 1f) * 4f);
        if (quarter == _quarter || _shown == null) return;
        _quarter = quarter;
        Stubs.Screen.Say(quarter < 0 ? $"hud {_name} hold off" : $"hud {_name} hold {quarter * 25}%");
    }

    public void Hide()
    {
        if (_shown == null) return;
        _shown = null;
        _quarter = -1;
        Stubs.Screen.Say($"hud {_name} prompt off");
    }
}

// Icons are the PNG files of a folder; a name ending in * takes every file it begins.
// A file that is no PNG is left out.
public sealed partial class IconPack
{
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G'];
    private readonly string _pack;

    internal IconPack(string pack) => _pack = pack;

    public void RegisterFolder(string folder, string[] names)
    {
        var files = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.png").Select(Path.GetFileNameWithoutExtension).ToList() : [];
        var missing = new List<string>();
        int count = 0;
        foreach (var name in names)
        {
            var found = name.EndsWith('*') ? files.Where(f => f.StartsWith(name[..^1], StringComparison.Ordinal)).ToList()
                : files.Contains(name) ? [name] : [];
            if (found.Count == 0) missing.Add(name);
            foreach (var f in found)
            {
                var head = File.ReadAllBytes(Path.Combine(folder, f + ".png")).Take(4).ToArray();
                if (!head.SequenceEqual(Png)) continue;
                UIKit.Sprites[_pack + ":" + f] = new Sprite { name = f };
                count++;
            }
        }
        Stubs.Screen.Say($"icon pack {_pack}: {count} icons" + (missing.Count > 0 ? ", missing " + string.Join(", ", missing) : ""));
    }
}
