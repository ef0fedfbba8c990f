/*
 * Connects the suits to the ordnance system. Parsing JSON yields a FrameSpec after its art is
 * checked and it is registered with FrameWorld. Override checks bound Armor and Magazine by that
 * spec. Execution, arrival, data and state refresh go to FrameWorld, and a landed beacon carrying
 * a FrameSpec notifies LocalPilot.
 */
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance;

namespace ForgeOrdnanceFrames;

// The ordnance payload of the suits and the fields a sender may override.
internal sealed class FramesPayload : IOrdnancePayload, IOrdnancePayloadParser
{
    // Armor, loaded ammo and reserve ammo; CheckOverrides refuses an Armor or Magazine above the model's own.
    private static readonly OrdnanceOverrideField[] Fields =
    {
        new OrdnanceOverrideField("Armor", 1.0, 100000.0),
        new OrdnanceOverrideField("Magazine", 1.0, 10000.0, true),
        new OrdnanceOverrideField("Reserve", 0.0, 100000.0, true),
    };

    public object Parse(JsonElement payload)
    {
        // The spec returned here is the parameters object that CheckOverrides and OnBeaconLanded
        // later receive.
        var spec = FrameSpecParser.Parse(payload);
        FrameAssets.RequireArt(spec);
        FrameWorld.Known(spec);
        return spec;
    }

    public bool HasOwnArrival => true;
    public bool SupportsDirect => true;
    public IReadOnlyList<OrdnanceOverrideField> OverrideFields => Fields;

    public string CheckOverrides(object parameters, IReadOnlyDictionary<string, double> overrides)
    {
        // The parameters must be the FrameSpec from Parse, or the cast throws. Returning null
        // accepts the overrides, and a string explains a refusal: with a model Armor of 400, an
        // override of 500 is refused. Reserve has no model-based limit here.
        var spec = (FrameSpec)parameters;
        if (overrides.TryGetValue("Armor", out var armor) && armor > spec.Armor)
            return $"Armor: at most the model's own Armor ({spec.Armor})";
        if (overrides.TryGetValue("Magazine", out var magazine) && magazine > spec.Weapon.Magazine)
            return $"Magazine: at most the model's own Magazine ({spec.Weapon.Magazine})";
        return null;
    }

    public void Execute(OrdnanceExecution execution) => FrameWorld.HostArrive(execution);

    public void OnBeaconLanded(OrdnancePresentation presentation)
    {
        if (presentation.Parameters is FrameSpec spec)
            LocalPilot.Called(spec);
    }
    public void OnArrived(OrdnancePresentation presentation) => FrameWorld.Arrived(presentation);

    public void OnData(OrdnancePayloadData data) => FrameWorld.OnData(data);

    public byte[] RefreshState(ulong summonerLookup, uint throwId, byte tag, byte[] data) =>
        FrameWorld.RefreshState(summonerLookup, throwId, tag, data);
}
