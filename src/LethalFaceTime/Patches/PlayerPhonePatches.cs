/*
 * Harmony postfix on PlayerPhone.UpdateCallingUI that hands the phone to
 * FaceTimeManager.NotifyPhoneStateChanged after every run of that method.
 */
using System;
using HarmonyLib;
using LethalFaceTime.Runtime;
using Scoops.misc;

namespace LethalFaceTime.Patches
{
    [HarmonyPatch(typeof(PlayerPhone))]
    internal static class PlayerPhonePatches
    {
        /// <summary>
        /// Reports the phone's state to FaceTimeManager each time its calling UI updates.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("UpdateCallingUI")]
        private static void UpdateCallingUIPostfix(PlayerPhone __instance)
        {
            // Failures are caught and logged at error level with the whole exception, not just its
            // message, so they do not propagate out of UpdateCallingUI.
            try
            {
                FaceTimeManager.NotifyPhoneStateChanged(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LethalFaceTime failed to handle a call state change: " + e);
            }
        }
    }
}
