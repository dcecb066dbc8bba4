using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// The colour every screen multiplies its picture by, so the handset, the switchboard and the
/// previews all read as the same kind of phone screen.
/// </summary>
internal static class ScreenLook
{
    /// <summary>
    /// White pushed towards <see cref="FaceTimeConfig.ScreenTint"/> by its strength, then faded
    /// towards black as the line's interference rises, when that is enabled.
    /// </summary>
    public static Color Tint(FaceTimeConfig config, float interference)
    {
        // Strength is clamped to 0..1: 0 leaves white, so the picture is unchanged, and 1 uses the
        // tint fully.
        Color tint = Color.Lerp(Color.white, config.ScreenTint.Value, Mathf.Clamp01(config.ScreenTintStrength.Value));
        if (!config.InterferenceDegradesVideo.Value)
        {
            return tint;
        }

        // Interference 0.25 gives clarity 0.75 on r, g and b. Alpha is untouched, so the picture
        // darkens rather than fades.
        float clarity = 1f - Mathf.Clamp01(interference);
        return new Color(tint.r * clarity, tint.g * clarity, tint.b * clarity, tint.a);
    }
}
