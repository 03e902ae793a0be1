// Stand-in for a member that the game's own Harmony build has and the NuGet package Lib.Harmony
// lacks; it hands on to Lib.Harmony.

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch applied under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
