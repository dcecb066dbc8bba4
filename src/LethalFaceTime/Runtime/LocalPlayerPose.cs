using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Scoops.misc;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Poses the LOCAL player's third-person body to hold its phone while a FaceTime call is being
/// filmed, and moves LethalPhones' phone model onto a private layer so that only the call's feed
/// draws it.
///
/// <para>
/// Several captures may pose the same player at once; each one claims the pose, and only the last
/// claim to be released puts the player back.
/// </para>
/// </summary>
internal sealed class LocalPlayerPose
{
    /// <summary>
    /// Looked up once by reflection. It is null when the field is missing, and SetArmWeight checks
    /// for that and warns only once.
    /// </summary>
    private static readonly FieldInfo ServerLeftArmRigField =
        AccessTools.Field(typeof(PlayerPhone), "serverLeftArmRig");

    // A free Unity layer, found on demand: the first unnamed layer from 31 down to 8 that the local
    // gameplay camera does not draw. -1 means not looked for yet, -2 means none was found.
    private static int _privateLayer = -1;

    // Every live claim on the pose, by instance.
    private static readonly System.Collections.Generic.HashSet<LocalPlayerPose> Claims = new();

    /// <summary>
    /// State shared by every claim. Only one phone is posed at a time, however many captures hold
    /// the pose.
    /// </summary>
    private static PlayerPhone? _posed;
    private static GameObject? _model;
    /// <summary>
    /// _originalLayers[i] is the layer _modelTransforms[i] had before the move. Both arrays are
    /// filled together and always have the same length.
    /// </summary>
    private static int[]? _originalLayers;
    private static Transform[]? _modelTransforms;
    private static bool _layersApplied;
    private static bool _warnedNoRig;
    private static bool _warnedNoLayer;
    private static bool _loggedApplied;

    // Last feed the private layer was added to.
    private FaceTimeFeed? _feedShownTo;

    /// <summary>
    /// Poses the local player's body, or stops doing so.
    /// </summary>
    /// <param name="localPhone">The local player's phone.</param>
    /// <param name="shouldPose">Whether a call is being filmed right now.</param>
    /// <param name="feed">The feed to draw the phone into, or null.</param>
    /// <param name="showPhoneToFeed">
    /// False applies everything else, but leaves the private layer out of
    /// <paramref name="feed"/>'s culling mask.
    /// </param>
    public void Apply(PlayerPhone? localPhone, bool shouldPose, FaceTimeFeed? feed, bool showPhoneToFeed = true)
    {
        // Not filming, or having no phone, gives up this instance's claim.
        if (!shouldPose || localPhone == null)
        {
            Release();
            return;
        }

        try
        {
            // A different phone takes the pose over from the one posed so far.
            if (_posed != null && _posed != localPhone)
            {
                // This drops every claim, including those held by other captures, and restores the
                // old phone before the new one is posed.
                ReleaseShared();
            }

            if (_posed == null)
            {
                _posed = localPhone;
                _model = localPhone.serverPhoneModel;
                // The new model has not been moved to the private layer yet.
                _layersApplied = false;

                PlayFlip(localPhone, "PhoneFlipOpen");
            }

            // Claims is a set, so calling Apply again from the same instance still counts as one
            // claim.
            Claims.Add(this);

            // Retried on every call until it succeeds. The gameplay camera may not exist yet, and
            // in that case the layer search is not cached.
            if (!_layersApplied)
            {
                HideFromNormalCameras();
            }

            // _feedShownTo is per instance, so the layer is added once for each new feed rather
            // than on every call.
            if (showPhoneToFeed && _layersApplied && _privateLayer >= 0 && feed != null
                && !ReferenceEquals(_feedShownTo, feed))
            {
                feed.AddCullingLayer(_privateLayer);
                _feedShownTo = feed;
            }
            else if (!showPhoneToFeed)
            {
                // The phone is already on this feed by its own means.
                _feedShownTo = null;
            }

            // The model is shown only once it sits on the private layer, or when no layer exists
            // (-2), in which case it shows in the player's own view as well. While the layer is
            // still unresolved (-1), the model's active state is left alone.
            if (_layersApplied || _privateLayer == -2)
            {
                localPhone.SetPhoneServerModelActive(true);
            }

            // The arm weight and rig are set again on every call, not only when the pose is first
            // taken.
            SetArmWeight(localPhone, 1f);
            EnableRig(localPhone);

            if (!_loggedApplied)
            {
                _loggedApplied = true;
                Plugin.Log.LogInfo(
                    "Posing the local player's third-person body to hold its phone" +
                    (_privateLayer >= 0 ? $" (on private layer {_privateLayer})" : "") + ".");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not pose the local player's phone hand: {e.Message}");
        }
    }

    /// <summary>
    /// Stops posing. Only the LAST live claim actually puts things back, so a second simultaneous
    /// capture keeps the body posed until it is released too.
    /// </summary>
    public void Release()
    {
        // Cleared even when this claim was not live, so the next Apply adds the layer to its feed
        // again.
        _feedShownTo = null;

        // Stops here when this was not a live claim (already released, or cleared by
        // ReleaseShared) or when another claim still holds the pose.
        if (!Claims.Remove(this) || Claims.Count > 0)
        {
            return;
        }

        ReleaseShared();
    }

    /// <summary>Puts the player back the way LethalPhones had it.</summary>
    private static void ReleaseShared()
    {
        Claims.Clear();

        if (_posed == null)
        {
            _model = null;
            _layersApplied = false;
            return;
        }

        try
        {
            RestoreLayers();
            SetArmWeight(_posed, 0f);
            PlayFlip(_posed, "PhoneFlipClosed");
            _posed.SetPhoneServerModelActive(false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not restore the local player's phone hand: {e.Message}");
        }

        // Cleared even if restoring threw, so the next Apply starts a fresh pose.
        _posed = null;
        _model = null;
        _modelTransforms = null;
        _originalLayers = null;
        _layersApplied = false;
    }

    /// <summary>
    /// Moves the phone model, and every object below it, onto the private layer, remembering the
    /// original layers.
    /// </summary>
    private static void HideFromNormalCameras()
    {
        // Fetched again in case the phone had no model when the pose was claimed.
        if (_model == null && _posed != null)
        {
            _model = _posed.serverPhoneModel;
        }

        if (_model == null)
        {
            return;
        }

        var layer = ResolvePrivateLayer();
        if (layer < 0)
        {
            if (_privateLayer == -2 && !_warnedNoLayer)
            {
                _warnedNoLayer = true;
                Plugin.Log.LogWarning(
                    "Found no spare Unity layer, so the third-person phone will be visible in your " +
                    "own view as well as in the call.");
            }

            return;
        }

        // Passing true includes inactive children, so an object activated later is already on the
        // private layer.
        _modelTransforms = _model.GetComponentsInChildren<Transform>(true);
        _originalLayers = new int[_modelTransforms.Length];

        for (var i = 0; i < _modelTransforms.Length; i++)
        {
            _originalLayers[i] = _modelTransforms[i].gameObject.layer;
            _modelTransforms[i].gameObject.layer = layer;
        }

        _layersApplied = true;
    }

    /// <summary>Puts the original layers back.</summary>
    private static void RestoreLayers()
    {
        if (_modelTransforms == null || _originalLayers == null)
        {
            return;
        }

        for (var i = 0; i < _modelTransforms.Length; i++)
        {
            // A child destroyed since the move is skipped.
            if (_modelTransforms[i] != null)
            {
                _modelTransforms[i].gameObject.layer = _originalLayers[i];
            }
        }
    }

    /// <summary>
    /// Finds the first unnamed layer, from 31 down to 8, that the local gameplay camera does not
    /// draw, and caches it. Returns -1 when there is none or the camera is not there yet.
    /// </summary>
    private static int ResolvePrivateLayer()
    {
        if (_privateLayer != -1)
        {
            // -2 is cached as "searched, none found"; callers see it as -1.
            return _privateLayer == -2 ? -1 : _privateLayer;
        }

        var player = StartOfRound.Instance?.localPlayerController;
        var camera = player != null ? player.gameplayCamera : null;
        if (camera == null)
        {
            // _privateLayer stays -1, so a later call searches again once the camera exists.
            return -1;
        }

        // Marked as searched before the scan, so a failed scan is never repeated.
        _privateLayer = -2;

        var excluded = camera.cullingMask;
        // Layers 0 to 7 are never used. The search goes downward, so if layer 31 is unnamed and
        // outside the camera's mask, it is chosen.
        for (var bit = 31; bit >= 8; bit--)
        {
            if ((excluded & (1 << bit)) == 0 && string.IsNullOrEmpty(LayerMask.LayerToName(bit)))
            {
                _privateLayer = bit;
                break;
            }
        }

        if (_privateLayer == -2)
        {
            return -1;
        }

        return _privateLayer;
    }

    /// <summary>
    /// Makes sure the body's main rig is fully weighted and its rig builder enabled, so the pose is
    /// evaluated.
    /// </summary>
    private static void EnableRig(PlayerPhone phone)
    {
        var player = phone.player;
        if (player == null || player.meshContainer == null)
        {
            return;
        }

        var mainRig = player.meshContainer.Find("metarig/Rig 1");
        if (mainRig == null)
        {
            return;
        }

        var rig = mainRig.GetComponent<Rig>();
        // The weight is only raised, never lowered here.
        if (rig != null && rig.weight < 1f)
        {
            rig.weight = 1f;
        }

        var animator = player.playerBodyAnimator;
        var rigBuilder = animator != null ? animator.GetComponent<RigBuilder>() : null;
        if (rigBuilder != null && !rigBuilder.enabled)
        {
            rigBuilder.enabled = true;
        }
    }

    /// <summary>Plays one of LethalPhones' own flip clips on the phone model.</summary>
    private static void PlayFlip(PlayerPhone phone, string clip)
    {
        var model = phone.serverPhoneModel;
        if (model == null)
        {
            return;
        }

        var animator = model.GetComponent<Animator>();
        if (animator != null)
        {
            animator.Play(clip);
        }
    }

    private static void SetArmWeight(PlayerPhone phone, float weight)
    {
        if (ServerLeftArmRigField == null)
        {
            if (!_warnedNoRig)
            {
                _warnedNoRig = true;
                Plugin.Log.LogWarning(
                    "Could not find PlayerPhone.serverLeftArmRig, so the local player's arm will not be " +
                    "posed and the phone may look like it is floating in your own feed.");
            }

            return;
        }

        // Nothing happens when the field holds null or some other type.
        if (ServerLeftArmRigField.GetValue(phone) is ChainIKConstraint rig)
        {
            rig.weight = weight;
        }
    }
}
