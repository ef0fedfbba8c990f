/*
 * Declares constants for the partial FxBundleBytes class: a lowercase hex SHA-256 digest and a
 * prefab name.
 */
using System.Security.Cryptography;
using UnityEngine;

namespace ForgeOrdnanceFrames;

internal static partial class FxBundleBytes
{
    internal const string BundleSha256 = "61635a2d409eaca44e98ab2c9e0a35d2e51540e5778000adf74bb92c366baf69";
    internal const string PrefabName = "FramesFx";
}
