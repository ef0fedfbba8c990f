namespace ForgeOrdnanceFrames;

/// <summary>Names derived from a suit's read model ("Pack:item").</summary>
internal static class FrameModelName
{
    /// <summary>
    /// The ForgeUI icon of the model's insignia, in the suit readout's pack: "Frames:Exo" gives
    /// "Frames:mark-Exo". A model without a pack prefix is taken whole.
    /// </summary>
    internal static string MarkIcon(string model)
        => FrameHudArt.Pack + ":mark-" + model[(model.LastIndexOf(':') + 1)..];
}
