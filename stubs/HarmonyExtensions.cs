// Stand-in for two members that the game's own Harmony build has and the NuGet package Lib.Harmony
// lacks; both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Applies the patches of one patch class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        // Removes every patch applied under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
