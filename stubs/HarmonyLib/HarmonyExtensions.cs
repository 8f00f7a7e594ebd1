// Stand-in addition to HarmonyLib (not Harmony's code): Lib.Harmony 2.4.3 does the patching; this adds only UnpatchSelf.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
