/*
 * Runs MimicVoiceProximity.Consider on every AudioSourceStorage just before its Update method,
 * through a Harmony prefix that returns void, so the original Update always runs afterwards.
 */
using System;
using HarmonyLib;
using LethalFaceTime.Runtime;
using Scoops.service;

namespace LethalFaceTime.Patches
{
    /// <summary>
    /// Lets <see cref="MimicVoiceProximity"/> check each voice source before LethalPhones updates it.
    /// </summary>
    [HarmonyPatch(typeof(AudioSourceStorage))]
    internal static class MimicVoicePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        private static void UpdatePrefix(AudioSourceStorage __instance)
        {
            // A failed check is caught here and logged only as a verbose message, so it does not
            // propagate out of the patched Update.
            try
            {
                MimicVoiceProximity.Consider(__instance);
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("LethalFaceTime could not check a mimic voice: " + e.Message);
            }
        }
    }
}
