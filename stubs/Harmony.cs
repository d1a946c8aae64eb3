/*
 * Hands HarmonyX's PatchAll(Type), which the plug-in calls, on to Lib.Harmony: its class processor
 * applies one patch class, with [HarmonyPatch] on the class or on its methods.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
