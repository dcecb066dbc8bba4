using System;
using GameNetcodeStuff;
using LethalFaceTime.Bridges;
using Scoops.gameobjects;
using Scoops.misc;
using UnityEngine;

namespace LethalFaceTime.Runtime
{
    /// <summary>
    /// Shows the caller's camera on the switchboard's own monitor, with a little knob that
    /// turns it on and off.
    ///
    /// The knob is <b>cloned from LethalPhones' own monitor control</b>: the switchboard's
    /// "UpCube" knob gets copied, moved along the panel, and given our interaction. That
    /// keeps the clone on the same surface and picking up the LMB trigger exactly as
    /// LethalPhones' own knobs do.
    ///
    /// The picture itself is drawn on the switchboard's screen with the
    /// <see cref="ScreenLook"/> palette over it, and a preview of your own side beside it.
    ///
    /// The monitor does nothing until we actually hold a call.
    /// </summary>
    internal sealed class SwitchboardMonitor : IDisposable
    {
        private const string KnobName = "LethalFaceTime.MonitorKnob";
        private const string SourceKnobName = "UpCube";     // the button to the right of the monitor
        private const string NeighbourKnobName = "DownCube"; // the one below, used to keep the spacing
        private const string VisibleKnobName = "LethalFaceTime.MonitorKnobMesh";
        private const string CabinetMeshName = "SwitchboardMesh";

        // The surface setup (the screen layer, the pixel inset, the canvas lookup) is in
        // SwitchboardScreenSurface.

        private readonly FaceTimeConfig _config;
        private readonly MonoBehaviour _host;
        private readonly PhoneCameraRig _rig;
        private readonly SwitchboardScreenSurface _surface;
        private readonly OutgoingPreview _preview;        // your camera, as in your own phone
        private readonly NetworkedCorner _previewCorner;  // which corner the preview sits in, for everyone
        private SwitchboardPhone _switchboard;
        private GameObject _knob;

        private FaceTimeFeed _feed;
        private CallTarget _target;
        private int _targetKey;
        private bool _active;
        private bool _warnedNoSource;
        private bool _dumpedHierarchy;
        private CameraFacing _selfFacing;

        // Whether the caller's view and your preview are showing on this monitor; read by the
        // preview knobs.
        public bool IsShowingPlayerView { get; private set; }

        private readonly LocalPlayerPose _localPose = new LocalPlayerPose();

        // Whether the view is on, shared with the other players so everyone's switchboard
        // stays in step.
        private readonly NetworkedFlag _viewShared = new NetworkedFlag("LethalFaceTime.SwitchboardView");

        public SwitchboardMonitor(FaceTimeConfig config, MonoBehaviour host)
        {
            _config = config;
            _host = host;
            _rig = new PhoneCameraRig(config);
            _surface = new SwitchboardScreenSurface(config);
            _preview = new OutgoingPreview(config, host, "LethalFaceTime.SwitchboardPreview", false);
            _previewCorner = new NetworkedCorner("LethalFaceTime.SwitchboardCorner", config.PreviewCorner.Value);
        }

        public void Tick()
        {
            // Disabling the monitor while it is active tears it down. While the monitor is
            // disabled, the shared flag and corner are not ticked.
            if (!_config.EnableSwitchboardMonitor.Value)
            {
                if (_active)
                    Deactivate("the switchboard monitor was disabled");
                return;
            }

            // Both shared values are ticked before they are read below.
            _viewShared.Tick(Time.deltaTime);
            _previewCorner.Tick(Time.deltaTime);
            // EnsureKnob also resolves _switchboard, so it must run before the null checks below.
            EnsureKnob();

            // While the switchboard is gone the shared flag waits for it rather than switching the view on every frame.
            if (_viewShared.Value != _active && _switchboard != null)
            {
                if (_viewShared.Value)
                {
                    _active = true;
                    // Key 0 forces a fresh aim when the view comes on.
                    _targetKey = 0;
                    Plugin.Log.LogInfo("Switchboard caller view switched on.");
                }
                else
                {
                    Deactivate("the view was switched off");
                }
            }

            if (!_active)
                return;

            if (_switchboard == null)
            {
                Deactivate("the switchboard is gone");
                return;
            }

            // No canvas yet leaves everything as it is, and attaching is retried every tick.
            if (!_surface.TryAttach(_switchboard))
                return;

            CallSnapshot snapshot = LethalPhonesBridge.ReadCall(_switchboard);
            if (!snapshot.IsConnected)
            {
                // With no call the feed is disposed outright. The closed-phone branch below only
                // stops rendering and keeps the feed.
                _surface.SetTexture(null);
                _localPose.Release();
                ReleaseCamera();
                HidePreview();
                return;
            }

            // The caller's outward feed counts as live only while the other player's phone is
            // OPEN. Their call state can still have us "connected" on a closed phone; gating the
            // camera and the preview here covers that.
            if (snapshot.RemotePhone is PlayerPhone remotePlayerPhone &&
                !LethalPhonesBridge.IsPhoneOpen(remotePlayerPhone))
            {
                _surface.SetTexture(null);
                _localPose.Release();
                HidePreview();
                // The feed is kept, not rendering, ready for when the phone is reopened.
                if (_feed != null && !_feed.IsDead)
                    _feed.SetRendering(false);
                return;
            }

            CallTarget target = LethalPhonesBridge.ResolveTarget(snapshot.RemotePhone);
            if (!target.IsValid || !EnsureCamera())
            {
                _surface.SetTexture(null);
                HidePreview();
                return;
            }

            _target = target;

            // Whose view is this? The caller's own. If it is YOUR OWN, follow the camera you
            // have selected, front or rear.
            bool isLocal = IsLocalPlayer(target);
            // A non-local caller is always filmed with the front camera.
            _selfFacing = isLocal && FaceTimeManager.Instance != null
                ? FaceTimeManager.Instance.SelfFacing
                : CameraFacing.Front;
            bool rear = isLocal && _selfFacing == CameraFacing.Rear;
            _rig.RearFacing = rear;

            int key = target.Root != null ? target.Root.GetInstanceID() : 0;
            if (key != 0 && rear)
                key ^= 0x5F3759DF;     // front and rear get their own measurement
            // The key advances only when both the aim and the retarget succeed, so a failure is
            // retried next tick.
            if (key != _targetKey)
            {
                _rig.InvalidateMeasurement();
                if (_rig.Aim(target, _feed.Lens) && _feed.SetTargetToTransform(_rig.Anchor,
                    "switchboard " + _selfFacing + " cam on " + target.Describe()))
                {
                    _targetKey = key;
                    Plugin.Log.LogInfo(
                        "Switchboard monitor now showing " + target.Describe() + " (" + _selfFacing + " camera).");
                }
            }

            // During a call your own phone is out, so the handset and everything answering
            // to it go — for you only.
            _localPose.Apply(LethalPhonesBridge.GetLocalPhone(), isLocal, _feed, !_rig.IsMounted);

            if (_config.HideFirstPersonPhoneFromCalls.Value)
            {
                // Layer values of 0 or below are skipped, so the Default layer is never culled.
                int handsetLayer = LethalPhonesBridge.GetLocalHandsetLayer();
                if (handsetLayer > 0)
                    _feed.RemoveCullingLayer(handsetLayer);
            }

            _feed.SetRendering(true);
            float interference = LethalPhonesBridge.GetInterference(_switchboard);

            // The texture is set first; UpdateAppearance clears it again when there is no signal.
            _surface.SetTexture(_feed.HasSignal ? _feed.Texture : null);
            _surface.UpdateAppearance(_feed.HasSignal, interference);

            // Your side of the call, in your own phone's own colours beside the caller. Only
            // while someone is actually sending YOU their feed: there is nothing to preview
            // otherwise, and the panel would sit there empty.
            bool previewing = _config.PreviewOnSwitchboard.Value
                && target.IsPlayer
                && _feed.HasSignal;
            // Set before the preview draws, so the knobs read this frame's answer.
            IsShowingPlayerView = previewing;

            if (previewing)
            {
                // The preview films the switchboard's own side, always with the front camera.
                CallTarget remote = LethalPhonesBridge.ResolveTarget(_switchboard);
                _preview.Draw(_surface.Canvas, remote, CameraFacing.Front,
                    _previewCorner.Value, interference);
            }
            else
            {
                HidePreview();
            }
        }

        private void HidePreview()
        {
            IsShowingPlayerView = false;
            _preview.Hide();
        }

        // Lets the preview knobs move this monitor's preview while it is showing; returns
        // whether the change was taken here.
        public bool TryConsumeSelectionChange(int change)
        {
            // A change is taken only while the preview is on screen and both options are on; false
            // leaves it for whoever else handles it.
            if (!IsShowingPlayerView
                || !_config.PreviewOnSwitchboard.Value || !_config.EnablePreview.Value)
            {
                return false;
            }

            _previewCorner.RequestCycle(change);
            return true;   // handled
        }

        private static bool IsLocalPlayer(CallTarget target)
        {
            if (!target.IsPlayer || target.Player == null)
                return false;
            StartOfRound start = StartOfRound.Instance;
            return start != null && target.Player == start.localPlayerController;
        }

        public void LateTick()
        {
            if (!_active || _feed == null || _feed.IsDead || !_target.IsValid)
                return;

            // Re-aim once the phones have finished moving for the frame.
            _rig.Aim(_target, _feed.Lens);

            _preview.LateTick();
        }

        // ---- the knob --------------------------------------------------------------

        private void Toggle()
        {
            // Only a request: _active follows once the shared flag's value changes in Tick.
            _viewShared.Request(!_viewShared.Value);
        }

        private void Deactivate(string reason)
        {
            _active = false;
            _target = CallTarget.None;
            _targetKey = 0;
            _surface.SetTexture(null);
            // Detaching makes the next activation look for the canvas again.
            _surface.Detach();

            _localPose.Release();
            ReleaseCamera();
            HidePreview();
            // The preview is rebuilt on its next Draw.
            _preview.Dispose();
            Plugin.LogVerbose("Switchboard caller view off: " + reason + ".");
        }

        // ---- camera ----------------------------------------------------------------

        private bool EnsureCamera()
        {
            if (_feed != null && !_feed.IsDead)
                return true;
            if (_feed != null)
                ReleaseCamera();

            // The switchboard uses the fullscreen resolution and framerate, not the phone's.
            _feed = FaceTimeFeed.TryCreate(_config, _host,
                _config.FullscreenResolution, _config.FullscreenFramerate.Value);
            return _feed != null;
        }

        private void ReleaseCamera()
        {
            if (_feed == null)
                return;
            _feed.Dispose();
            _feed = null;
            _targetKey = 0;
        }

        // ---- knob ------------------------------------------------------------------

        private void EnsureKnob()
        {
            // The cache holds only while both are alive; a replaced switchboard is resolved and
            // given a knob again.
            if (_knob != null && _switchboard != null)
                return;

            _switchboard = LethalPhonesBridge.ResolveSwitchboard();
            if (_switchboard == null)
                return;

            Transform switchboardRoot = _switchboard.transform;
            Transform source = switchboardRoot.Find(SourceKnobName);
            if (source == null)
            {
                if (!_warnedNoSource)
                {
                    _warnedNoSource = true;
                    Plugin.Log.LogWarning("Could not find the switchboard's '" + SourceKnobName +
                        "' knob to clone, so the monitor knob was not added. LethalPhones may have renamed it.");
                }
                return;
            }

            // Reuse a knob we already made.
            Transform existing = switchboardRoot.Find(KnobName);
            if (existing != null)
            {
                _knob = existing.gameObject;
                return;
            }

            try
            {
                // The clone keeps the source's InteractTrigger, so its existing listeners are
                // cleared before the toggle is wired.
                _knob = UnityEngine.Object.Instantiate(source.gameObject, switchboardRoot);
                _knob.name = KnobName;
                _knob.transform.localPosition = NextKnobPosition(switchboardRoot, source);
                _knob.transform.localRotation = source.localRotation;
                _knob.transform.localScale = source.localScale;

                InteractTrigger trigger = _knob.GetComponent<InteractTrigger>();
                // A clone without a trigger cannot be clicked, so it is removed.
                if (trigger == null)
                {
                    Plugin.Log.LogWarning("The cloned knob has no InteractTrigger; removing it again.");
                    UnityEngine.Object.Destroy(_knob);
                    _knob = null;
                    return;
                }

                trigger.onInteract.RemoveAllListeners();
                trigger.onInteractEarly.RemoveAllListeners();
                trigger.onStopInteract.RemoveAllListeners();
                trigger.hoverTip = "Toggle caller view : [LMB]";
                trigger.disabledHoverTip = "Toggle caller view";
                trigger.interactable = true;
                // A single click toggles; no hold is needed.
                trigger.holdInteraction = false;
                trigger.disableTriggerMesh = false;

                Transform neighbour = switchboardRoot.Find(NeighbourKnobName);
                // Without a neighbour the gap falls back to 0.4 local units.
                float gap = neighbour != null
                    ? Vector3.Distance(source.localPosition, neighbour.localPosition)
                    : 0.4f;
                AddVisibleKnob(switchboardRoot, _knob.transform.localPosition, gap);
                DumpHierarchyOnce(switchboardRoot);

                // The toggle is wired last, so a failure above never leaves a half-built knob that
                // does something.
                trigger.onInteract.AddListener(_ => Toggle());
                Plugin.Log.LogInfo("Added the switchboard caller-view knob" +
                    " at localPos=" + _knob.transform.localPosition +
                    " (source '" + SourceKnobName + "' at " + source.localPosition +
                    ", neighbour at " + (switchboardRoot.Find(NeighbourKnobName) != null
                        ? switchboardRoot.Find(NeighbourKnobName).localPosition.ToString()
                        : "<missing>") + ").");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Failed to add the switchboard monitor knob: " + ex);
                // Any failure destroys the partial clone. With _knob null, a later tick tries
                // again.
                if (_knob != null)
                    UnityEngine.Object.Destroy(_knob);
                _knob = null;
            }
        }

        // Continue the row: the new knob goes along the line the two existing ones already
        // run, scaled by the configured spacing and pushed out by the configured offset.
        private Vector3 NextKnobPosition(Transform parent, Transform source)
        {
            Transform neighbour = parent.Find(NeighbourKnobName);
            // Without a neighbour the clone sits exactly on the source knob.
            if (neighbour == null)
                return source.localPosition;

            // With the source at y 1 and the neighbour at y 0.6, centre is 0.8 and along is 0.2.
            // Spacing 3 gives y 1.4, one gap past the source; spacing 1 lands on the source and -1
            // on the neighbour.
            Vector3 centre = (source.localPosition + neighbour.localPosition) * 0.5f;
            Vector3 along = (source.localPosition - neighbour.localPosition) * 0.5f;
            Vector3 outward = Vector3.forward * _config.MonitorKnobOutwardOffset.Value;
            return centre + along * _config.MonitorKnobSpacing.Value + outward;
        }

        // ---- the visible knob ------------------------------------------------------

        private void AddVisibleKnob(Transform switchboardRoot, Vector3 knobLocalPosition, float gap)
        {
            try
            {
                // A disc from an earlier build is removed; Destroy is deferred, so both exist
                // until the end of the frame.
                Transform old = switchboardRoot.Find(VisibleKnobName);
                if (old != null)
                    UnityEngine.Object.Destroy(old.gameObject);

                GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                disc.name = VisibleKnobName;

                Collider collider = disc.GetComponent<Collider>();
                // The disc has no collider of its own, so the cloned knob stays the only thing to
                // click.
                if (collider != null)
                    UnityEngine.Object.Destroy(collider);

                Transform t = disc.transform;
                t.SetParent(switchboardRoot, false);

                // Diameter is at least 0.01. A gap of 0.4 at scale 0.5 gives 0.2, with a Y scale
                // of 0.036.
                float diameter = Mathf.Max(gap * _config.MonitorKnobScale.Value, 0.01f);
                // Turned 90° about X, so the cylinder's axis runs along the cabinet's local Z.
                t.localRotation = Quaternion.Euler(90f, 0f, 0f);
                t.localScale = new Vector3(diameter, diameter * 0.18f, diameter);
                // Pushed out along Z by a quarter of the diameter.
                t.localPosition = knobLocalPosition + new Vector3(0f, 0f, diameter * 0.25f);
                // The disc takes the cabinet's layer, so any camera culling by layer treats it
                // like the cabinet.
                disc.layer = switchboardRoot.gameObject.layer;

                // Copy the cabinet's own material across, so the disc is the same grey as the
                // buttons on it rather than a guess at what grey looks like.
                MeshRenderer mine = disc.GetComponent<MeshRenderer>();
                Transform cabinet = switchboardRoot.Find(CabinetMeshName);
                MeshRenderer theirs = cabinet != null ? cabinet.GetComponent<MeshRenderer>() : null;
                if (theirs == null)
                    theirs = switchboardRoot.GetComponentInChildren<MeshRenderer>(true);
                if (mine != null && theirs != null)
                    mine.sharedMaterial = theirs.sharedMaterial;

                Plugin.Log.LogInfo("Built the caller-view knob at " + t.localPosition +
                    " diameter=" + diameter + " (gap=" + gap + ").");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not build the visible knob: " + ex.Message);
            }
        }

        private void DumpHierarchyOnce(Transform root)
        {
            if (_dumpedHierarchy || !_config.LogSwitchboardHierarchy.Value)
                return;
            _dumpedHierarchy = true;

            Plugin.Log.LogInfo("--- switchboard hierarchy ---");
            Dump(root, 0);
            Plugin.Log.LogInfo("--- end switchboard hierarchy ---");
        }

        private static void Dump(Transform t, int depth)
        {
            // Depths 0 to 4 are logged, five levels in all.
            if (depth > 4)
                return;

            string tag = string.Empty;
            if (t.GetComponent<MeshRenderer>() != null) tag += " mesh";
            if (t.GetComponent<Collider>() != null) tag += " collider";
            if (t.GetComponent<InteractTrigger>() != null) tag += " trigger";
            if (t.GetComponent<Canvas>() != null) tag += " canvas";

            Plugin.Log.LogInfo(new string(' ', depth * 2) + t.name + "  localPos=" + t.localPosition +
                "  tag=" + t.tag + "  layer=" + t.gameObject.layer + tag);

            for (int i = 0; i < t.childCount; i++)
                Dump(t.GetChild(i), depth + 1);
        }

        public void Dispose()
        {
            Deactivate("shutting down");
            _viewShared.Shutdown();
            _rig.Dispose();
            _preview.Dispose();
            _previewCorner.Shutdown();

            if (_knob != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_knob);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Error while removing the monitor knob: " + ex.Message);
                }
            }

            _knob = null;
            _switchboard = null;
            // Forgotten last, so a later EnsureKnob resolves the switchboard afresh.
            LethalPhonesBridge.ForgetSwitchboard();
        }
    }

    /// <summary>
    /// The part of the switchboard monitor that is the surface itself: finding a canvas on
    /// the switchboard's screen and carrying a picture on it — with the pixel inset and the
    /// pocket phone's palette over the picture.
    ///
    /// The knob that turns the monitor on is not part of this surface.
    /// </summary>
    internal sealed class SwitchboardScreenSurface
    {
        private const string LayerName = "LethalFaceTime.SwitchboardScreen";

        private readonly FaceTimeConfig _config;
        private SwitchboardPhone _switchboard;
        private Canvas _canvas;
        private bool _warnedNoCanvas;

        // One layer on the switchboard's screen; the feed goes on the panel inside it.
        private readonly VideoLayer _layer = new VideoLayer();

        public SwitchboardScreenSurface(FaceTimeConfig config)
        {
            _config = config;
        }

        public bool IsAttached => _layer.IsAttached && _switchboard != null;

        // The canvas the picture hangs on — read by the caller's own preview so it can
        // draw over the SAME surface rather than finding its own copy of it.
        public Canvas Canvas => _canvas;

        public bool TryAttach(SwitchboardPhone switchboard)
        {
            if (switchboard == null)
                return false;
            // Already attached to this same switchboard: nothing to do.
            if (IsAttached && _switchboard == switchboard)
                return true;

            // Detached before searching, so a failed search leaves nothing attached.
            Detach();

            Canvas canvas = FindCanvas(switchboard);
            if (canvas == null)
                return false;

            // Off, not on top: the switchboard's own cameras draw on this screen and have to
            // keep drawing over the feed.
            if (!_layer.TryAttach(canvas, LayerName, false))
                return false;

            _switchboard = switchboard;
            _canvas = canvas;
            _layer.SetInset(_config.SwitchboardScreenInset.Value);
            Plugin.Log.LogInfo("Attached the caller view to the switchboard's screen ('" +
                canvas.name + "').");
            return true;
        }

        private Canvas FindCanvas(SwitchboardPhone switchboard)
        {
            Transform screen = LethalPhonesBridge.FindSwitchboardScreen(switchboard);
            // Inactive canvases count too. With none under the screen, any canvas on the
            // switchboard is used.
            Canvas canvas = screen != null ? screen.GetComponentInChildren<Canvas>(true) : null;

            if (canvas == null)
                canvas = switchboard.GetComponentInChildren<Canvas>(true);

            // Warns once per surface.
            if (canvas == null && !_warnedNoCanvas)
            {
                _warnedNoCanvas = true;
                Plugin.Log.LogWarning(
                    "Found no Canvas on the switchboard, so the caller view cannot be drawn on its screen. LethalPhones may have changed the switchboard prefab.");
            }

            return canvas;
        }

        public void SetTexture(Texture texture)
        {
            if (!IsAttached)
                return;
            _layer.SetTexture(texture);
            // The switchboard always fits the picture's aspect; the handset screen makes this a
            // setting.
            _layer.FitAspect(true);
        }

        // Drawn over the picture: the pocket phone's own palette, tinted by the interference
        // and applied at the configured strength.
        public void UpdateAppearance(bool hasSignal, float interference)
        {
            if (!IsAttached)
                return;
            // No signal clears the picture even if SetTexture just set one.
            if (!hasSignal)
            {
                _layer.SetTexture(null);
                return;
            }

            _layer.SetLook(ScreenLook.Tint(_config, interference), _config.ScreenEffectStrength.Value);
        }

        public void Detach()
        {
            _layer.Detach();
            _canvas = null;
            _switchboard = null;
        }
    }
}
