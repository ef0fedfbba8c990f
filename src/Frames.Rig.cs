/*
 * Static rig tables for the body pose, plus the checks that tie a frame spec's node names to them.
 * PoseLinks and ArmReach refer to links by array position. ShellBones and HingedParts turn spec
 * entries into per-bone and per-piece arrays in spec order. MissingNodes lists every checked name
 * that the caller's lookup rejects.
 */
namespace ForgeOrdnanceFrames;

using System;
using System.Collections.Generic;
using ForgeVisual;

internal static class FrameBodyRig
{
    // Link indices are positions in PoseLinks: do not renumber them.
    internal const Int32 LeftUpperArmLink = 4;
    internal const Int32 RightUpperArmLink = 7;
    internal const Int32 LeftHandLink = 6;
    internal const Int32 RightHandLink = 9;
    /// <summary>
    /// Index of the chest entry in PoseLinks; both ArmReach entries share it.
    /// </summary>
    private const Int32 ChestLink = 2;

    // Every node named anywhere in the frame spec: the rig's own links plus the
    // shell's and opening's named bones. Reported as found or not; the caller
    // decides what a miss means.
    internal static IEnumerable<(String Field, String Node)> MissingNodes(
        FrameSpec spec, Func<String, Boolean> has)
    {
        // Misses are yielded lazily, and all of them are reported rather than just the first. The
        // field string gives the spec path, and rig models are reported as Model.
        foreach (PoseLink link in PoseLinks)
        {
            if (!has(link.Model)) yield return ("Model", link.Model);
        }
        if (spec.Opening is not null)
        {
            for (var i = 0; i < spec.Opening.Parts.Length; i++)
            {
                if (!has(spec.Opening.Parts[i].Node))
                    yield return ($"Opening.Parts[{i}].Node", spec.Opening.Parts[i].Node);
            }
        }
        for (var i = 0; i < spec.Shell.Length; i++)
        {
            if (!has(spec.Shell[i].Bone)) yield return ($"Shell[{i}].Bone", spec.Shell[i].Bone);
        }
        if (spec.Rockets is not null && !has(spec.Rockets.Launcher.Bone))
            yield return ("Rockets.Launcher.Bone", spec.Rockets.Launcher.Bone);
    }

    internal static WearBone[] ShellBones(IReadOnlyList<ShellBone> shell)
    {
        var wear = new WearBone[shell.Count];
        for (var i = 0; i < shell.Count; i++)
        {
            BodyBone bone = Body(shell[i].Body);
            // The third argument is false exactly for the six arm bones. Left leg bones measure by
            // Gap, right leg bones by Girth, and all others by Author.
            wear[i] = new WearBone(shell[i].Bone, bone, !IsArm(bone), Measure(bone));
        }
        return wear;
    }

    // The opening's hinged pieces, named by the spec.
    internal static String[] HingedParts(OpeningSpec opening)
    {
        // No opening spec means no hinged parts, not an error.
        if (opening is null) return Array.Empty<String>();
        var parts = new String[opening.Parts.Length];
        for (var i = 0; i < parts.Length; i++) parts[i] = opening.Parts[i].Node;
        return parts;
    }

    /// <summary>
    /// Maps by member name, so both enums must share names; Enum.Parse throws for a name that
    /// BodyBone lacks.
    /// </summary>
    internal static BodyBone Body(FrameBodyBone bone)
        => Enum.Parse<BodyBone>(bone.ToString());

    private static Boolean IsArm(BodyBone bone)
        => bone is BodyBone.UpperArmL or BodyBone.ForearmL or BodyBone.HandL
            or BodyBone.UpperArmR or BodyBone.ForearmR or BodyBone.HandR;

    private static BodyMeasure Measure(BodyBone bone) => bone switch
    {
        BodyBone.ThighL or BodyBone.ShinL or BodyBone.FootL
            or BodyBone.ToesL => BodyMeasure.Gap,
        BodyBone.ThighR or BodyBone.ShinR or BodyBone.FootR
            or BodyBone.ToesR => BodyMeasure.Girth,
        _ => BodyMeasure.Author,
    };

    /// <summary>
    /// The third value points by index to the next link down each chain and is -1 at its end:
    /// pelvis 0 to spine 1 to chest 2 to head 3, and upper arm 4 to forearm 5 to hand 6. Hands
    /// instead carry their forearm, 5 or 8, in the fourth value, and only chest names extra bones.
    /// </summary>
    internal static readonly PoseLink[] PoseLinks =
    [
        new PoseLink("pelvis", BodyBone.Hips, 1, -1, null, null, null),
        new PoseLink("spine", BodyBone.Spine, 2, -1, null, null, null),
        new PoseLink("chest", BodyBone.UpperChest, 3, -1, BodyBone.Chest, BodyBone.Neck, BodyBone.Head),
        new PoseLink("head", BodyBone.Head, -1, -1, null, null, null),
        new PoseLink("upperarm.L", BodyBone.UpperArmL, 5, -1, null, null, null),
        new PoseLink("forearm.L", BodyBone.ForearmL, 6, -1, null, null, null),
        new PoseLink("hand.L", BodyBone.HandL, -1, 5, null, null, null),
        new PoseLink("upperarm.R", BodyBone.UpperArmR, 8, -1, null, null, null),
        new PoseLink("forearm.R", BodyBone.ForearmR, 9, -1, null, null, null),
        new PoseLink("hand.R", BodyBone.HandR, -1, 8, null, null, null),
        new PoseLink("thigh.L", BodyBone.ThighL, 11, -1, null, null, null),
        new PoseLink("shin.L", BodyBone.ShinL, 12, -1, null, null, null),
        new PoseLink("foot.L", BodyBone.FootL, -1, -1, null, null, null),
        new PoseLink("thigh.R", BodyBone.ThighR, 14, -1, null, null, null),
        new PoseLink("shin.R", BodyBone.ShinR, 15, -1, null, null, null),
        new PoseLink("foot.R", BodyBone.FootR, -1, -1, null, null, null),
    ];

    /// <summary>
    /// Each reach lists the upper arm, forearm, hand and chest by PoseLinks index; the literals 5
    /// and 8 are the forearms.
    /// </summary>
    internal static readonly PoseReach[] ArmReach =
    [
        new PoseReach(LeftUpperArmLink, 5, LeftHandLink, ChestLink),
        new PoseReach(RightUpperArmLink, 8, RightHandLink, ChestLink),
    ];
}
