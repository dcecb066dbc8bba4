using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// The shape of a camera's view, captured once per frame.
///
/// Kept as a value rather than read off the camera inside every method because
/// aiming, framing and mounting all need the same geometry.
/// </summary>
internal readonly struct Lens
{
    private const float FallbackVerticalFov = 65f;
    private const float FallbackNearClip = 0.01f;
    private const float FallbackAspect = 1.3333334f;

    /// <summary>tan(half vertical field of view), the gradient of the view's top and bottom edges.</summary>
    public readonly float TanHalfVertical;

    /// <summary>tan(half horizontal field of view), derived from the vertical FOV and the aspect ratio.</summary>
    public readonly float TanHalfHorizontal;

    public readonly float NearClip;

    public Lens(Camera? camera)
    {
        float vFov = FallbackVerticalFov;
        float aspect = FallbackAspect;
        float near = FallbackNearClip;

        if (camera != null)
        {
            // Values at or below these bounds fall back to the defaults, keeping both tangents
            // positive.
            if (camera.fieldOfView > 1f)
            {
                vFov = camera.fieldOfView;
            }

            if (camera.aspect > 0.01f)
            {
                aspect = camera.aspect;
            }

            if (camera.nearClipPlane > 0f)
            {
                near = camera.nearClipPlane;
            }
        }

        TanHalfVertical = Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad);
        // With the fallbacks, tan(32.5°) ≈ 0.637, times 1.333 gives about 0.849.
        TanHalfHorizontal = TanHalfVertical * aspect;
        NearClip = near;
    }

    /// <summary>
    /// The distance at which an object of this size fills the given fraction of
    /// the view, governed by whichever edge of the view it has to fit into more
    /// tightly.
    /// </summary>
    public float DistanceToFit(Vector3 size, float fill)
    {
        // The fill floor keeps the divisor above zero; the size floor keeps a flat object from
        // getting a zero distance.
        fill = Mathf.Clamp(fill, 0.05f, 1f);

        float halfHeight = Mathf.Max(size.y, 0.05f) * 0.5f;
        // The larger of x and z is used so the object fits whichever horizontal side faces the
        // camera.
        float halfWidth = Mathf.Max(Mathf.Max(size.x, size.z), 0.05f) * 0.5f;

        // With the fallbacks, size (0.2, 0.4, 0.1) at fill 0.5 gives 0.2 / 0.319 ≈ 0.63 by height
        // and 0.1 / 0.425 ≈ 0.24 by width, so 0.63.
        float byHeight = halfHeight / (TanHalfVertical * fill);
        float byWidth = halfWidth / (TanHalfHorizontal * fill);
        return Mathf.Max(byHeight, byWidth);
    }
}
