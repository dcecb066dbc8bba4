using System;
using GameNetcodeStuff;
using LethalFaceTime.Bridges;
using Scoops.misc;
using UnityEngine;

namespace LethalFaceTime.Runtime
{
    /// <summary>
    /// What another player's handset shows while they are on a call: their far end, filmed the
    /// way that far player announced, and their own corner preview where they announced it.
    ///
    /// The video cannot travel over the network, so this machine films both pictures itself,
    /// and only while that handset is open and in view.
    /// </summary>
    internal sealed class RemotePhoneScreen : IDisposable
    {
        private const string LayerName = "LethalFaceTime.RemotePhoneVideo";
        private const string CanvasPath = "ServerPhoneModel/PhoneTop/PhoneCanvas";

        private readonly FaceTimeConfig _config;
        private readonly MonoBehaviour _host;
        private readonly FacingSync _facingSync;
        private readonly PlayerControllerB _player;

        private readonly VideoLayer _layer = new VideoLayer();
        private readonly PhoneCameraRig _rig;
        private readonly OutgoingPreview _preview;

        private FaceTimeFeed _feed;
        private CallTarget _target;
        private int _targetKey;
        private bool _warnedLocked;

        public RemotePhoneScreen(FaceTimeConfig config, MonoBehaviour host, FacingSync facingSync, PlayerControllerB player)
        {
            _config = config;
            _host = host;
            _facingSync = facingSync;
            _player = player;
            _rig = new PhoneCameraRig(config);
            _preview = new OutgoingPreview(config, host, "LethalFaceTime.RemotePhonePreview", false);
        }

        /// <summary>Open, and its handset inside the local player's view.</summary>
        public bool IsVisible(PlayerPhone phone)
        {
            // A closed, missing or inactive handset is never filmed.
            if (!LethalPhonesBridge.IsPhoneOpen(phone) || phone.serverPhoneModel == null || !phone.serverPhoneModel.activeInHierarchy)
                return false;

            PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            Camera eyes = local != null ? local.gameplayCamera : null;
            if (eyes == null)
                return false;

            Vector3 seen = eyes.transform.InverseTransformPoint(phone.serverPhoneModel.transform.position);
            // A handset behind the near plane or past the far plane counts as out of view.
            if (seen.z <= eyes.nearClipPlane || seen.z > eyes.farClipPlane)
                return false;

            Lens lens = new Lens(eyes);
            // Only the handset's pivot is tested against the frustum. With a 60° vertical view
            // (tan 0.577) at 2 m, |y| may reach about 1.15 m.
            return Mathf.Abs(seen.y) <= seen.z * lens.TanHalfVertical && Mathf.Abs(seen.x) <= seen.z * lens.TanHalfHorizontal;
        }

        /// <summary>Draws both pictures on their handset. False when the screen should be dropped.</summary>
        public bool Draw(PlayerPhone phone)
        {
            CallSnapshot call = LethalPhonesBridge.ReadCall(phone);
            // False drops the whole screen. The later early exits return true, which keeps it for
            // reuse.
            if (!call.IsConnected)
                return false;

            Transform screen = phone.serverPhoneModel.transform.Find(CanvasPath);
            Canvas canvas = screen != null ? screen.GetComponent<Canvas>() : null;
            if (canvas == null)
                return false;

            // The same purchase check as the local handset: nothing is filmed before the upgrade is placed.
            if (_config.RequireBodyCamShipUpgrade.Value && !OpenBodyCamsBridge.BodyCamsAreUnlocked())
            {
                // Warns once per screen, not once per frame.
                if (!_warnedLocked)
                {
                    _warnedLocked = true;
                    Plugin.Log.LogWarning("Other players' phone screens are waiting on the ship's Bodycam upgrade, because Compatibility/RequireBodyCamShipUpgrade is enabled. " +
                        "Buy the upgrade, or set that option to false.");
                }
                Hide();
                return true;
            }

            CallTarget target = LethalPhonesBridge.ResolveTarget(call.RemotePhone);
            if (!target.IsValid || (!target.IsPlayer && !_config.ShowVideoForNonPlayerCallers.Value))
            {
                Hide();
                return true;
            }

            if (!_layer.TryAttach(canvas, LayerName, _config.DrawBehindPhoneWidgets.Value))
                return false;
            _layer.SetInset(_config.ScreenInset.Value);

            // A dead or missing feed is replaced, and the key is reset so the new feed gets aimed.
            if (_feed == null || _feed.IsDead)
            {
                _feed?.Dispose();
                _feed = FaceTimeFeed.TryCreate(_config, _host, _config.Resolution, _config.Framerate.Value);
                _targetKey = 0;
                if (_feed == null)
                    return true;
            }

            // Filmed as the far player announced, so every phone shows them the same way round.
            CameraFacing facing = target.IsPlayer ? _facingSync.GetFacing(target.Player) : CameraFacing.Front;
            _rig.RearFacing = facing == CameraFacing.Rear;
            _target = target;

            int key = target.Root != null ? target.Root.GetInstanceID() : 0;
            // The same mask as the other screens gives rear facing its own key.
            if (key != 0 && _rig.RearFacing)
                key ^= 0x5F3759DF;
            if (key != _targetKey)
            {
                _rig.InvalidateMeasurement();
                if (_rig.Aim(target, _feed.Lens) && _feed.SetTargetToTransform(_rig.Anchor,
                    facing + " camera on " + target.Describe() + " for " + _player.playerUsername + "'s phone"))
                {
                    _targetKey = key;
                }
            }

            float interference = LethalPhonesBridge.GetInterference(phone);
            _feed.SetRendering(true);
            _layer.SetTexture(_feed.HasSignal ? _feed.Texture : null);
            _layer.FitAspect(_config.LetterboxPhoneVideo.Value);
            Color tint = ScreenLook.Tint(_config, interference);
            // Opacity scales only the far end's tint alpha; the corner preview is not faded by it.
            tint.a *= Mathf.Clamp01(_config.ScreenOpacity.Value);
            _layer.SetLook(tint, _config.ScreenEffectStrength.Value);

            // Their own picture, from the camera and corner they chose.
            _preview.Draw(canvas, LethalPhonesBridge.ResolveTarget(phone), _facingSync.GetFacing(_player),
                _facingSync.GetCorner(_player), interference);
            return true;
        }

        /// <summary>Clears both pictures and stops both cameras, keeping them for when the phone is seen again.</summary>
        public void Hide()
        {
            _layer.SetTexture(null);
            if (_feed != null && !_feed.IsDead)
                _feed.SetRendering(false);
            _preview.Hide();
        }

        /// <summary>Keeps the far end framed once everything has moved for the frame.</summary>
        public void LateTick()
        {
            if (_feed == null || _feed.IsDead || !_target.IsValid)
                return;

            // The far end is re-aimed before the preview.
            _rig.Aim(_target, _feed.Lens);
            _preview.LateTick();
        }

        public void Dispose()
        {
            _layer.Detach();
            _preview.Dispose();
            _rig.Dispose();
            _feed?.Dispose();
            _feed = null;
            _target = CallTarget.None;
        }
    }
}
