using System;
using System.Reflection;
using HarmonyLib;
using OpenBodyCams;
using OpenBodyCams.API;

namespace LethalFaceTime.Bridges;

/// <summary>
/// The questions the mod asks OpenBodyCams before making a camera. One of them is only answered by
/// an internal method, read through reflection so the same code fits the real mod.
/// </summary>
internal static class OpenBodyCamsBridge
{
    private static readonly MethodInfo? HasFinishedGameStartSetupMethod =
        AccessTools.Method(typeof(BodyCamComponent), "HasFinishedGameStartSetup");

    private static bool _warnedNoSetupCheck;

    /// <summary>
    /// Whether OpenBodyCams has finished its per-game setup. A body cam made before then destroys
    /// itself, so the feed waits for this.
    /// </summary>
    public static bool IsReady()
    {
        if (HasFinishedGameStartSetupMethod == null)
        {
            if (!_warnedNoSetupCheck)
            {
                _warnedNoSetupCheck = true;
                Plugin.Log.LogWarning(
                    "Could not find OpenBodyCams' BodyCamComponent.HasFinishedGameStartSetup, so no phone camera can be made. " +
                    "This OpenBodyCams version may not be supported.");
            }

            return false;
        }

        try
        {
            return HasFinishedGameStartSetupMethod.Invoke(null, null) is true;
        }
        catch (Exception e)
        {
            Plugin.LogVerbose("Could not ask OpenBodyCams whether it is set up: " + e.Message);
            return false;
        }
    }

    /// <summary>False while the ship's "Bodycam" upgrade exists and has not been bought.</summary>
    public static bool BodyCamsAreUnlocked()
    {
        try
        {
            return BodyCam.BodyCamsAreAvailable;
        }
        catch (Exception e)
        {
            Plugin.LogVerbose("Could not ask OpenBodyCams whether body cams are available: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The lowest layer the local player's own camera draws and the body cam does not, so
    /// something on it is seen by its owner but never by a call; -1 when there is none.
    /// </summary>
    public static int ResolveOwnerOnlyLayer(int bodyCamMask)
    {
        StartOfRound round = StartOfRound.Instance;
        var player = round != null ? round.localPlayerController : null;
        var camera = player != null ? player.gameplayCamera : null;
        if (camera == null)
        {
            return -1;
        }

        int ownerOnly = camera.cullingMask & ~bodyCamMask;
        for (int layer = 0; layer < 32; layer++)
        {
            if ((ownerOnly & (1 << layer)) != 0)
            {
                return layer;
            }
        }

        return -1;
    }
}
