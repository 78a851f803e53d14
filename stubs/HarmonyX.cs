// Stand-in for HarmonyX (BepInEx's Harmony fork, not served): UnpatchSelf hands on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
