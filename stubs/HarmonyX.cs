// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks and which is not served here.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Removes only the patches applied under this Harmony instance's ID.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
