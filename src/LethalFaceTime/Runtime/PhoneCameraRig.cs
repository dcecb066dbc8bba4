using System;
using LethalFaceTime.Bridges;
using Scoops.gameobjects;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Decides where a call camera stands and which way it looks, and holds that pose on an
/// <see cref="Anchor"/> transform for the body cam to follow.
///
/// A player is filmed from arm's length in front of their face, from the handset itself, or
/// from their own point of view; anything else is stood off by its own measured size, so a
/// small creature and a large cabinet both frame from one setting.
/// </summary>
internal sealed class PhoneCameraRig : IDisposable
{
    /// <summary>How much of the view a non-player subject fills before SubjectFraming scales it.</summary>
    private const float SubjectFill = 0.8f;

    /// <summary>Size used for a subject with no renderers to measure.</summary>
    private const float FallbackSubjectSize = 0.5f;

    private readonly FaceTimeConfig _config;

    private GameObject? _anchorObject;

    /// <summary>The subject measured last, and what was found, kept until <see cref="InvalidateMeasurement"/>.</summary>
    private Transform? _measuredRoot;
    private Vector3 _measuredSize;
    private Vector3 _measuredCentre;

    public PhoneCameraRig(FaceTimeConfig config)
    {
        _config = config;
    }

    /// <summary>True for the far end's point of view, false for the selfie camera.</summary>
    public bool RearFacing { get; set; }

    /// <summary>True when the last shot was bolted to the subject's handset.</summary>
    public bool IsMounted { get; private set; }

    /// <summary>The transform the body cam is pointed at; made on first use.</summary>
    public Transform Anchor
    {
        get
        {
            // Unity's null check also catches an anchor destroyed by Dispose, so a fresh one is
            // made.
            if (_anchorObject == null)
            {
                _anchorObject = new GameObject("LethalFaceTime.CameraAnchor");
            }

            return _anchorObject.transform;
        }
    }

    /// <summary>Forgets the measured subject, so the next aim measures it afresh.</summary>
    public void InvalidateMeasurement()
    {
        // Only the root is cleared; the stale size and centre are ignored because AimAtSubject
        // compares roots.
        _measuredRoot = null;
    }

    /// <summary>
    /// Places <see cref="Anchor"/> for a shot of <paramref name="target"/>. False while the
    /// target has nothing to aim from yet.
    /// </summary>
    public bool Aim(CallTarget target, Lens lens)
    {
        // Cleared first, so every failing or non-mounted path reports false.
        IsMounted = false;
        if (!target.IsValid)
        {
            return false;
        }

        if (target.IsPlayer)
        {
            return AimAtPlayer(target);
        }

        return AimAtSubject(target, lens);
    }

    private bool AimAtPlayer(CallTarget target)
    {
        var player = target.Player;
        if (player == null || player.playerGlobalHead == null)
        {
            return false;
        }

        Transform head = player.playerGlobalHead;
        // Falls back to the head when the player has no gameplay camera.
        Transform look = player.gameplayCamera != null ? player.gameplayCamera.transform : head;
        Transform? handset = target.PhoneModel;

        if (_config.MountCameraOnPhone.Value && handset != null)
        {
            // The screen faces the holder: the front lens looks along it, the rear one away.
            Vector3 outward = RearFacing ? -handset.forward : handset.forward;
            // The clearance keeps the anchor off the handset's surface along the lens direction.
            Place(handset.position + outward * _config.PhoneLensClearance.Value, Quaternion.LookRotation(outward, handset.up));
            IsMounted = true;
            return true;
        }

        if (RearFacing)
        {
            Place(look.position + look.forward * _config.RearForwardOffset.Value, look.rotation);
            return true;
        }

        // Ride the handset's direction from the head as much as configured, so the shot carries
        // the hand's motion while still facing the face.
        Vector3 forward = look.forward;
        // A head-to-handset gap under 1 cm (0.0001 squared) is ignored, so a near-zero vector is
        // never normalised. Strength 0 keeps the look direction and 1 points straight along
        // head-to-handset.
        if (handset != null && (handset.position - head.position).sqrMagnitude > 0.0001f)
        {
            forward = Vector3.Slerp(forward, (handset.position - head.position).normalized, Mathf.Clamp01(_config.PhoneFollowStrength.Value));
        }

        // World up is the basis up, so the height and lateral offsets stay level whatever the
        // head's tilt.
        Quaternion basis = Quaternion.LookRotation(forward, Vector3.up);
        Vector3 eye = head.position
            + Vector3.up * _config.FrontHeightOffset.Value
            + basis * Vector3.right * _config.FrontLateralOffset.Value;
        // Pitch is negated because a positive X rotation tips forward downwards; a positive
        // FrontPitchAngle therefore raises the camera.
        Vector3 outwards = basis * Quaternion.Euler(-_config.FrontPitchAngle.Value, _config.FrontYawAngle.Value, 0f) * Vector3.forward;
        Vector3 position = eye + outwards * _config.FrontDistance.Value;
        Place(position, Quaternion.LookRotation(head.position - position, Vector3.up));
        return true;
    }

    /// <summary>
    /// Stands off from a creature or the switchboard by the distance at which its measured size
    /// fills the view, times SubjectFraming, and looks at it.
    /// </summary>
    private bool AimAtSubject(CallTarget target, Lens lens)
    {
        Transform? root = target.Root;
        if (root == null)
        {
            return false;
        }

        // A subject is measured only once per root until InvalidateMeasurement.
        if (_measuredRoot != root)
        {
            Measure(root);
        }

        // SubjectFraming multiplies the fit distance: 1.5 stands 50% further back than a 0.8 fill
        // would need.
        float distance = lens.DistanceToFit(_measuredSize, SubjectFill) * _config.SubjectFraming.Value;
        SwitchboardPhone? switchboard = root.GetComponent<SwitchboardPhone>();
        Transform? screen = switchboard != null ? LethalPhonesBridge.FindSwitchboardScreen(switchboard) : null;
        if (screen != null)
        {
            // A switchboard is filmed from in front of its screen, looking back along -forward at
            // it.
            Vector3 from = screen.position + screen.forward * (distance + _config.SwitchboardScreenOffset.Value);
            Place(from, Quaternion.LookRotation(-screen.forward, Vector3.up));
            return true;
        }

        // The centre is stored in the root's space, so the shot follows the subject as it moves
        // and turns.
        Vector3 centre = root.TransformPoint(_measuredCentre);
        Vector3 position = centre + root.forward * distance;
        Place(position, Quaternion.LookRotation(centre - position, Vector3.up));
        return true;
    }

    /// <summary>Measures the subject once from its renderers, in its own space so it can move afterwards.</summary>
    private void Measure(Transform root)
    {
        _measuredRoot = root;
        Bounds? bounds = null;
        // The measurement is the world-space union of all renderer bounds at measurement time.
        // With no renderers, a 0.5 cube centred on the root's origin is used.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
        {
            if (bounds == null)
            {
                bounds = renderer.bounds;
            }
            else
            {
                Bounds grown = bounds.Value;
                grown.Encapsulate(renderer.bounds);
                bounds = grown;
            }
        }

        _measuredSize = bounds?.size ?? Vector3.one * FallbackSubjectSize;
        // The size stays in world units and is not recomputed if the root later rotates or scales.
        _measuredCentre = bounds != null ? root.InverseTransformPoint(bounds.Value.center) : Vector3.zero;
        Plugin.LogVerbose("Measured " + root.name + " at " + _measuredSize + ".");
    }

    private void Place(Vector3 position, Quaternion rotation)
    {
        Transform anchor = Anchor;
        anchor.position = position;
        anchor.rotation = rotation;
    }

    public void Dispose()
    {
        if (_anchorObject != null)
        {
            // Destroy takes effect at the end of the frame. Nulling the field lets Anchor build a
            // fresh object straight away.
            Object.Destroy(_anchorObject);
        }

        _anchorObject = null;
        _measuredRoot = null;
        IsMounted = false;
    }
}
