using System;
using Scoops.gameobjects;
using LethalFaceTime.Runtime;
using HarmonyLib;

namespace LethalFaceTime.Patches
{
    [HarmonyPatch(typeof(SwitchboardPhone))]
    internal static class SwitchboardSelectionPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("ChangeSelection")]
        private static bool ChangeSelectionPrefix(int change)
        {
            try
            {
                var monitor = FaceTimeManager.Instance?.SwitchboardMonitor;
                // If there is no switchboard monitor, returning true lets the game's
                // ChangeSelection run unchanged.
                if (monitor == null) return true;
                // handled = our switchboard navigation has taken this input, so don't let the vanilla method move the real selection too
                return !monitor.TryConsumeSelectionChange(change);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LethalFaceTime failed to handle a switchboard selection change: " + e);
                // On error the game's own selection change still runs, so the switchboard keeps
                // working.
                return true;
            }
        }
    }
}
