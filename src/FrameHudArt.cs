using System;
using System.Collections.Generic;
using System.IO;
using ForgeAudio;
using ForgeCore;
using ForgeUI;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The suit readout's icons: one atlas of icons registered as a ForgeUI icon
/// pack at boot and looked up by name, memoised once found.
/// </summary>
internal static class FrameHudArt
{
    internal const string Pack = "Frames";

    /// <summary>
    /// Until Settle runs, a lookup that misses is not memoised, so the icon can still be found once
    /// the pack arrives.
    /// </summary>
    private static bool _settled;

    private static readonly string[] Skills =
    [
        "skill-charge", "skill-siege", "skill-scan", "skill-rockets", "skill-lamp",
        "skill-exit", "skill-carry",
    ];

    private static readonly string[] Marks = ["shield", "heat", "objective", "teammate", "arrow-around"];
    /// <summary>
    /// This order is the Silhouette order: front, back, left, right.
    /// </summary>
    private static readonly string[] Damage = ["damage-front", "damage-back", "damage-left", "damage-right"];
    private static readonly Dictionary<string, Sprite> Registered = new();

    private static readonly string Folder = Path.Combine(
        Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "hud");
    /// <summary>
    /// Read models whose insignia Settle resolves. As a set, a duplicate Expect is ignored.
    /// </summary>
    private static readonly HashSet<string> Expected = [];
    private static readonly Dictionary<string, string> FullNames = new();

    /// <summary>The loose visor-cracks image in the HUD folder.</summary>
    internal static string VisorCracks => Path.Combine(Folder, "visor-cracks.png");

    /// <summary>
    /// Registers the whole atlas as one ForgeUI icon pack at boot.
    /// </summary>
    internal static void Register(UIKitMod ui)
    {
        IconPack? pack = ui.Icons(Pack);
        // If there is no pack by this name, nothing is registered and every lookup misses.
        if (pack == null) return;
        List<string> names = new(Skills);
        names.AddRange(Marks);
        names.AddRange(Damage);
        // Scoreboard insignia: one icon per read model in the pack.
        names.Add("mark-*");
        pack.RegisterFolder(Folder, names.ToArray());
    }

    /// <summary>
    /// Marks the atlas as loaded and resolves the insignia of every expected
    /// read model; from here on a miss is memoised too.
    /// </summary>
    internal static void Settle()
    {
        // The flag is set before the loop so each Mark below memoises its result, whether it is a
        // hit or a miss.
        _settled = true;
        foreach (string model in Expected) Mark(model);
    }

    /// <summary>
    /// Records a read model whose insignia will be wanted; it is resolved at
    /// once when the atlas has already settled.
    /// </summary>
    internal static void Expect(string model)
    {
        // Add is false for a model already recorded, so each model is resolved here at most once.
        // Before Settle it waits in the set.
        if (Expected.Add(model) && _settled) Mark(model);
    }

    /// <summary>The life shield.</summary>
    internal static Sprite Shield => Get("shield");

    /// <summary>Core heat.</summary>
    internal static Sprite Heat => Get("heat");

    /// <summary>The run's objective.</summary>
    internal static Sprite Objective => Get("objective");

    /// <summary>The squadmates' suits.</summary>
    internal static Sprite Teammate => Get("teammate");

    /// <summary>The arrows around the glass.</summary>
    internal static Sprite ArrowAround => Get("arrow-around");

    /// <summary>A held skill's card icon, by kind; null for any other kind.</summary>
    internal static Sprite? Skill(FrameSpecialKind kind) => kind switch
    {
        FrameSpecialKind.Charge => Get("skill-charge"),
        FrameSpecialKind.Siege => Get("skill-siege"),
        FrameSpecialKind.Scan => Get("skill-scan"),
        _ => null,
    };

    /// <summary>The shoulder-guns command action.</summary>
    internal static Sprite Rockets => Get("skill-rockets");

    /// <summary>The lamp command and catalog card icon.</summary>
    internal static Sprite Lamp => Get("skill-lamp");

    /// <summary>The deploy-exit command catalog card icon.</summary>
    internal static Sprite Exit => Get("skill-exit");

    /// <summary>The deployable/profile-card icon.</summary>
    internal static Sprite Carry => Get("skill-carry");

    /// <summary>
    /// The scoreboard insignia for a read model, or null when it has none;
    /// no fall-through to a generic icon.
    /// </summary>
    internal static Sprite? Mark(string model) => Lookup(model, mark: true);

    /// <summary>One face per incoming-damage direction: front, back, left, right.</summary>
    internal static IReadOnlyList<Sprite?> Silhouette => Array.ConvertAll(Damage, Get);

    private static Sprite? Lookup(string key, bool mark)
    {
        // A memoised miss is returned here as well, because the stored null still makes
        // TryGetValue succeed.
        if (Registered.TryGetValue(key, out Sprite? sprite)) return sprite;
        // The full name is memoised separately so a missing icon does not
        // rebuild the string every time it is asked for.
        if (!FullNames.TryGetValue(key, out string? name))
            FullNames.Add(key, name = mark ? FrameModelName.MarkIcon(key) : Pack + ":" + key);
        sprite = UIKit.Icon(name);
        // A miss before the atlas has settled is not memoised: that would strand
        // the icon for the rest of the session even once the pack arrives.
        if (sprite != null || _settled) Registered[key] = sprite;
        return sprite;
    }

    /// <summary>
    /// Plain icons are pack-qualified, e.g. "shield" becomes "Frames:shield".
    /// </summary>
    private static Sprite? Get(string name) => Lookup(name, mark: false);
}
