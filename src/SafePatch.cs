/*
 * Applies every Harmony patch class in an assembly one at a time, logging any failure and moving
 * on to the next class.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace BagOHeim
{
    // Patches each patch type on its own; one bad patcher must cost only that patcher's behaviour.
    internal static class SafePatch
    {
        public static void All(Harmony harmony, Assembly assembly, ManualLogSource log)
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Types without a HarmonyPatch attribute, inherited ones included, aren't patch
                // classes and are passed over.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    // Only the message is logged, and the loop goes on with the next type.
                    log.LogError($"Couldn't apply the patch {type.Name}; the rest are fine. {e.Message}");
                }
            }
        }
    }
}
