using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Keeps the facility drawn around the inside of a phone.
///
/// The game's occlusion culler decides whether the interior is drawn. While a
/// call camera is inside the facility, the culler is switched off so the scene
/// is drawn as written; once no call needs it, the culler is switched back on.
/// </summary>
internal static class FacilityVisibility
{
    /// <summary>Cameras below this height are inside the facility.</summary>
    private const float InteriorY = -80f;

    /// <summary>
    /// Set by NoteCamera during the frame and cleared by every Commit or Restore call.
    /// </summary>
    private static bool _neededThisFrame;
    private static bool _suspended;
    private static bool _warned;

    /// <summary>
    /// Records that a camera this frame is reaching down for the interior.
    /// </summary>
    public static void NoteCamera(Vector3 cameraPosition)
    {
        if (cameraPosition.y < InteriorY)
        {
            _neededThisFrame = true;
        }
    }

    /// <summary>
    /// Applies this frame's decision. Called once per frame afterwards, so a
    /// frame in which no call needed the interior puts it away again.
    /// </summary>
    /// <param name="allowed">
    /// Whether the caller wants the world drawn around the picture at all.
    /// </param>
    public static void Commit(bool allowed)
    {
        // The flag is cleared on every call, so the interior stays suspended only while some
        // camera notes it each frame.
        bool wanted = allowed && _neededThisFrame;
        _neededThisFrame = false;

        // When the culler already matches the wanted state, it is left untouched.
        if (wanted == _suspended)
        {
            return;
        }

        MonoBehaviour? culler = ResolveCuller();
        if (culler == null)
        {
            // No ship, so there is nothing to suspend and nothing to restore.
            _suspended = false;
            return;
        }

        try
        {
            culler.enabled = !wanted;
            // Set only after the culler accepted the change; if the assignment throws, the state
            // is kept and the next Commit tries again.
            _suspended = wanted;
            Plugin.LogVerbose(wanted
                ? "Suspended the interior occlusion culler so a call can show the facility."
                : "Restored the interior occlusion culler.");
        }
        catch (System.Exception ex)
        {
            // The warning is logged at most once, since _warned is never reset.
            if (_warned)
            {
                return;
            }

            _warned = true;
            Plugin.Log.LogWarning("Could not change the interior occlusion culler, so the facility may not render on the phone: " + ex.Message);
        }
    }

    /// <summary>Restores the world, for when the mod is turned off or the game moves on.</summary>
    public static void Restore()
    {
        _neededThisFrame = false;

        if (!_suspended)
        {
            return;
        }

        // Cleared before the attempt, so a failed restore is not retried.
        _suspended = false;
        try
        {
            MonoBehaviour? culler = ResolveCuller();
            if (culler != null)
            {
                culler.enabled = true;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.LogVerbose("Could not restore the occlusion culler: " + ex.Message);
        }
    }

    private static MonoBehaviour? ResolveCuller()
    {
        StartOfRound? round = StartOfRound.Instance;
        return round != null ? round.occlusionCuller : null;
    }
}
