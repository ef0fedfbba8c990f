namespace ForgeOrdnanceFrames;

/// <summary>The launcher's tubes: which one a salvo's shot leaves from, and which show a round.</summary>
internal static class FrameRocketRack
{
    /// <summary>Shots go round the tubes in order: shot 5 of a 4-tube pod leaves tube 1 again (index 0).</summary>
    internal static int Tube(int index, int tubes) => index % tubes;

    /// <summary>
    /// Whether the round seated in a tube shows. A tube the latest salvo used is empty from that
    /// salvo until its own reload: the spent tubes refill one after another across the cooldown,
    /// the last one as the cooldown ends. Tubes the salvo did not reach stay loaded.
    /// </summary>
    internal static bool Loaded(int tube, int tubes, int salvo, float cooldown, float salvoAt, float now)
    {
        var spent = System.Math.Min(salvo, tubes);
        if (tube >= spent) return true;
        return now >= salvoAt + cooldown * (tube + 1) / spent;
    }
}
