using System;
using GameNetcodeStuff;
using LethalFaceTime.Bridges;
using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// A small private feed of the caller's own camera, drawn as a corner layer on a canvas.
/// </summary>
/// <remarks>
/// <para>
/// It uses one <see cref="FaceTimeFeed"/>, one <see cref="PhoneCameraRig"/> and one
/// <see cref="VideoLayer"/>, and may pose the local player's body with a
/// <see cref="LocalPlayerPose"/>. Its owner drives its whole lifetime through <see cref="Draw"/>,
/// <see cref="LateTick"/>, <see cref="Hide"/> and <see cref="Dispose"/>.
/// </para>
/// </remarks>
internal sealed class OutgoingPreview : IDisposable
{
    private readonly FaceTimeConfig _config;
    private readonly MonoBehaviour _host;
    private readonly string _layerName;
    private readonly bool _posesLocalPlayer;

    private readonly VideoLayer _layer = new();
    private readonly PhoneCameraRig _rig;
    private readonly LocalPlayerPose _pose = new();

    private FaceTimeFeed? _feed;
    private Canvas? _canvas;
    private CallTarget _target;
    private int _targetKey;

    private ScreenCorner _appliedCorner;
    private bool _appliedAny;
    private float _appliedSize = -1f;
    private float _appliedMargin = -1f;

    /// <param name="host">Owns the feed's render texture and camera.</param>
    /// <param name="posesLocalPlayer">Whether this preview poses the local player's body while it draws.</param>
    public OutgoingPreview(FaceTimeConfig config, MonoBehaviour host, string layerName, bool posesLocalPlayer)
    {
        _config = config;
        _host = host;
        _layerName = layerName;
        _posesLocalPlayer = posesLocalPlayer;
        _rig = new PhoneCameraRig(config);
    }

    /// <summary>
    /// Draws the preview of <paramref name="target"/> in <paramref name="corner"/> of
    /// <paramref name="canvas"/>, or hides it when previews are off or there is no valid target.
    /// </summary>
    public void Draw(Canvas? canvas, CallTarget target, CameraFacing facing, ScreenCorner corner, float interference)
    {
        // Runs on every frame that previews are off or the target is gone, so Hide is called
        // repeatedly and must stay cheap and repeatable.
        if (!_config.EnablePreview.Value || canvas == null || !target.IsValid)
        {
            Hide();
            return;
        }

        // When the layer cannot attach or no feed can be made, nothing changes this frame and the
        // next Draw tries again.
        if (!EnsureLayer(canvas) || !EnsureFeed())
        {
            return;
        }

        _target = target;

        var rear = facing == CameraFacing.Rear;
        _rig.RearFacing = rear;

        // A new caller, or the same one facing the other way, is a new framing: re-measure and
        // re-aim.
        var key = target.Root != null ? target.Root.GetInstanceID() : 0;
        // A rootless target keeps key 0, so the mask below never turns "no root" into a
        // real-looking key.
        if (key != 0 && rear)
        {
            // The XOR gives the rear camera its own key for the same root, so flipping facing
            // counts as a new framing and re-aims.
            key ^= 0x5F3759DF;
        }

        // _targetKey advances only when both the aim and the retarget succeed; after a failure the
        // next Draw tries again.
        if (key != _targetKey)
        {
            _rig.InvalidateMeasurement();
            if (_rig.Aim(target, _feed!.Lens) && _feed.SetTargetToTransform(_rig.Anchor,
                    $"preview {facing} cam on {target.Describe()}"))
            {
                _targetKey = key;
            }
        }

        if (_posesLocalPlayer)
        {
            // IsMounted comes from the most recent Aim, whether that ran here or in LateTick.
            _pose.Apply(LethalPhonesBridge.GetLocalPhone(), true, _feed!, !_rig.IsMounted);
        }

        _feed!.SetRendering(true);
        ApplyPlacement(corner);

        // With no signal yet the layer is cleared rather than left showing an old frame.
        _layer.SetTexture(_feed.HasSignal ? _feed.Texture : null);
        _layer.SetLook(ScreenLook.Tint(_config, interference), _config.ScreenEffectStrength.Value);
    }

    /// <summary>
    /// Re-aims the preview camera at the current target, so it follows the target's movement.
    /// </summary>
    public void LateTick()
    {
        if (_feed == null || _feed.IsDead || !_target.IsValid)
        {
            return;
        }

        _rig.Aim(_target, _feed.Lens);
    }

    /// <summary>Clears the window, puts the body back, and stops the camera.</summary>
    public void Hide()
    {
        _layer.SetTexture(null);

        if (_posesLocalPlayer)
        {
            _pose.Release();
        }

        if (_feed is { IsDead: false })
        {
            _feed.SetRendering(false);
        }
    }

    /// <summary>Attaches the layer on first use and whenever the canvas changed under it.</summary>
    private bool EnsureLayer(Canvas canvas)
    {
        if (_layer.IsAttached && ReferenceEquals(_canvas, canvas))
        {
            return true;
        }

        if (!_layer.TryAttach(canvas, _layerName, false))
        {
            return false;
        }

        _canvas = canvas;
        // A new canvas means the old placement no longer applies, so PlaceInCorner is forced on
        // the next ApplyPlacement.
        _appliedAny = false;
        return true;
    }

    private void ApplyPlacement(ScreenCorner corner)
    {
        var size = _config.PreviewSize.Value;
        var margin = _config.PreviewMargin.Value;
        if (!_layer.IsAttached)
        {
            return;
        }

        // Placement is reapplied only when the corner, size or margin actually changes. The -1
        // starting values never matter, because _appliedAny gates the comparison.
        if (_appliedAny && _appliedCorner == corner
            && Mathf.Approximately(_appliedSize, size) && Mathf.Approximately(_appliedMargin, margin))
        {
            return;
        }

        _appliedAny = true;
        _appliedCorner = corner;
        _appliedSize = size;
        _appliedMargin = margin;
        _layer.PlaceInCorner(corner, size, margin);
    }

    /// <summary>
    /// Lazily creates the feed at the preview's height and the configured aspect.
    /// </summary>
    private bool EnsureFeed()
    {
        if (_feed is { IsDead: false })
        {
            return true;
        }

        if (_feed != null)
        {
            // A dead feed is disposed before its replacement is made. ReleaseFeed also zeroes
            // _targetKey, so the new feed gets aimed.
            ReleaseFeed();
        }

        var resolution = _config.Resolution;
        // Height is at least 16. The width follows the main resolution's aspect: 1280x720 with
        // height 180 gives 320x180. A resolution with y <= 0 falls back to 4:3.
        var height = Mathf.Max(_config.PreviewResolutionHeight.Value, 16);
        var ratio = resolution.y > 0 ? resolution.x / (float)resolution.y : 4f / 3f;
        var width = Mathf.Max(Mathf.RoundToInt(height * ratio), 16);
        _feed = FaceTimeFeed.TryCreate(_config, _host, new Vector2Int(width, height),
            _config.PreviewFramerate.Value);

        return _feed != null;
    }

    private void ReleaseFeed()
    {
        if (_feed == null)
        {
            return;
        }

        _feed.Dispose();
        _feed = null;
        // Key 0 forces the next Draw to aim the new feed from scratch.
        _targetKey = 0;
    }

    /// <summary>
    /// Detaches the layer, releases the pose and frees the camera and feed; the next
    /// <see cref="Draw"/> rebuilds them.
    /// </summary>
    public void Dispose()
    {
        // Disposing does not end use of this object; EnsureLayer and EnsureFeed rebuild everything
        // on the next Draw.
        _layer.Detach();
        _pose.Release();
        _rig.Dispose();
        ReleaseFeed();
        _canvas = null;
        _target = CallTarget.None;
    }
}
