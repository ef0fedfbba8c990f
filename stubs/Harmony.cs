// Stands in for the mod loader's Harmony fork: its UnpatchSelf() over Lib.Harmony's UnpatchAll.
namespace HarmonyLib;

public static class HarmonyUnpatch
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
