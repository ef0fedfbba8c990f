/*
 * Checks the two loads Host.Fresh captures: with Exosuit refused, one unavailability error and no
 * patches, payload, art or HUD follow; the real load prints every registration line and no error.
 */
using System.Linq;
using Xunit;

namespace ForgeOrdnanceFrames.Tests;

public class LoadTests
{
    [Fact]
    public void LoadRegistersEverythingAndARefusedCategoryLeavesThePlugInInert()
    {
        Host.Fresh();
        // Assert.Single needs exactly one line with both markers, so no report or a repeated
        // report fails.
        var refused = Host.RefusedLoad.Split('\n').Where(l => l.Contains("error:") && l.Contains("exosuits are unavailable")).ToList();
        Assert.Single(refused);
        Assert.Equal(0, Host.RefusedPatches);
        Assert.DoesNotContain("payload frames.Exosuit", Host.RefusedLoad);
        Assert.DoesNotContain("art pack", Host.RefusedLoad);
        Assert.DoesNotContain("hud screen", Host.RefusedLoad);

        foreach (var line in new[] { "key Exit G hold", "key Special V hold", "key Rockets B hold", "category Exosuit",
                     "payload frames.Exosuit", "channel EvtaNix.ForgeOrdnanceFrames", "audio library EvtaNix.ForgeOrdnanceFrames",
                     "hud Frames", "art pack Frames", "effect slots FramesLib" })
            Assert.Contains(line, Host.Load);
        Assert.DoesNotContain("error:", Host.Load);
    }
}
