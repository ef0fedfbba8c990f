/*
 * Loads the exosuit art bundle, checks each suit spec's models against what the spec needs, and
 * spawns models from the bundle. Register runs first and keeps the handle privately, saving the
 * error text in Failure if registration fails. LevelBuilt then publishes that handle as Bundle, so
 * Spawn and SpawnProp return null until the level is built. RequireArt gets its prefabs through
 * GetModel and rethrows any failed check as a StrictJsonException that names the spec field being
 * checked.
 */
using ForgeCore;
using ForgeVisual;
using GTFO.API;
using System;
using System.Linq;
using UnityEngine;

namespace ForgeOrdnanceFrames;

internal static class FrameAssets
{
    internal const string Pack = "Frames";
    internal const string BundleFile = "forge-frames.bundle";

    /// <summary>
    /// Kept apart from Bundle so nothing can be spawned before LevelBuilt copies it across.
    /// </summary>
    private static BundleHandle? _registered;

    internal static BundleHandle? Bundle { get; private set; }
    internal static string? Failure { get; private set; }

    internal static void Register()
    {
        try
        {
            // A null result is turned into an exception so both failure paths set Failure and log
            // in the same way.
            _registered = Bundles.Register(Plugin.Id, Pack, BundleFile)
                ?? throw new System.IO.InvalidDataException(
                    $"ForgeVisual did not register {BundleFile} (its error is in the log)");
        }
        catch (Exception ex)
        {
            Failure = ex.Message;
            Plugin.Logger.ErrorOnce($"Exosuit art could not be loaded; suits cannot be shown or boarded: {ex}");
        }
    }

    // Publishes the registered bundle once the level is built, then settles the HUD art.
    internal static void LevelBuilt()
    {
        Bundle = _registered;
        FrameHudArt.Settle();
    }

    internal static void RequireArt(FrameSpec spec)
    {
        var rocket = spec.Rockets?.Launcher;
        // Names the spec field under check and is advanced before each stage, so the catch reports
        // where the failure came from. For example, a pod without muzzle_1 is reported against
        // "Rockets.Launcher.Pod".
        var field = "Model";
        try
        {
            var prefab = GetModel(spec.Model);
            if (prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0)
                throw new System.IO.InvalidDataException($"Model '{spec.Model}' has no skinned renderer.");
            var missing = FrameBodyRig.MissingNodes(spec,
                name => Models.Find(prefab.transform, name) != null).ToList();
            if (missing.Count > 0)
            {
                // Only the first missing node's field is blamed, but the message lists every
                // missing node.
                field = missing[0].Field;
                throw new System.IO.InvalidDataException(
                    $"Model '{spec.Model}' lacks {string.Join(", ", System.Linq.Enumerable.Select(missing, m => $"{m.Field} -> '{m.Node}'"))}.");
            }
            field = "Opening";
            // The Animation check runs only when the spec has an Opening.
            if (spec.Opening is not null
                && prefab.GetComponentInChildren<UnityEngine.Animation>(true) == null)
                throw new System.IO.InvalidDataException(
                    $"Model '{spec.Model}' has no Animation for its open and close clips.");
            if (rocket is not null)
            {
                field = "Rockets.Launcher.Pod";
                var pod = GetModel(rocket.Pod);
                // Both the pod and the round must have exactly one MeshRenderer, so zero renderers
                // fails as well as two or more.
                if (pod.GetComponentsInChildren<MeshRenderer>(true).Length != 1)
                    throw new System.IO.InvalidDataException(
                        $"Launcher '{rocket.Pod}' must have one mesh renderer.");
                if (Models.Find(pod.transform, "muzzle_1") == null)
                    throw new System.IO.InvalidDataException(
                        $"Launcher '{rocket.Pod}' has no tube muzzle_1.");
                field = "Rockets.Launcher.Round";
                var round = GetModel(rocket.Round);
                if (round.GetComponentsInChildren<MeshRenderer>(true).Length != 1)
                    throw new System.IO.InvalidDataException(
                        $"Rocket '{rocket.Round}' must have one mesh renderer.");
            }
        }
        catch (Exception ex)
        {
            throw new StrictJsonException(field, ex.Message);
        }
        // Reached only when every check has passed, so the HUD art expects only models that passed
        // validation.
        FrameHudArt.Expect(spec.Model);
    }

    internal static GameObject? Spawn(string model, Vector3 position, Quaternion rotation)
    {
        if (Bundle is null || Models.Get(model) is not { } handle) return null;
        var owner = handle.Spawn(position, rotation);
        if (owner == null) return null;
        // A spawned model with no skinned renderer is destroyed at once, so callers never receive
        // an unusable suit.
        if (owner.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0)
        {
            UnityEngine.Object.Destroy(owner);
            Plugin.Logger.ErrorOnce($"Exosuit model '{model}' has no skinned renderer.");
            return null;
        }
        return owner;
    }

    // A prop outside a suit, parented to the given transform when there is one.
    internal static GameObject? SpawnProp(string prefab, Vector3 position, Quaternion rotation, Transform? parent = null)
    {
        return Bundle is not null && Models.Get(prefab) is { } handle
            ? handle.Spawn(position, rotation, parent)
            : null;
    }

    internal static GameObject GetModel(string name)
    {
        // Throws unless the name splits into a pack and an item; the error message gives the
        // expected form as Pack:item.
        if (!PackItem.TrySplit(name, out var pack, out var item))
            throw new System.IO.InvalidDataException($"'{name}' is not Pack:item.");
        if (!Bundles.TryGet(pack, out var bundle))
            throw new System.IO.InvalidDataException(
                $"no ForgeVisual pack '{pack}' is registered" + (pack == Pack && Failure is not null ? $" ({Failure})" : "; its mod must register it with Bundles.Register in its plugin Load"));
        if (!bundle!.TryModel(item, out var handle))
            throw new System.IO.InvalidDataException($"pack '{pack}' has no prefab '{item}'.");
        return handle!.Prefab;
    }
}
