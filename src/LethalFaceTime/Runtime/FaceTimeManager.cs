using System;
using System.Collections.Generic;
using Scoops.misc;
using GameNetcodeStuff;
using LethalFaceTime.Bridges;
using UnityEngine;
using LethalFaceTime.Input;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Watches LethalPhones and makes the presentation agree with it.
///
/// This class never decides whether a call is live. It reads that fact from
/// <see cref="LethalPhonesBridge"/> and then drives the phone screen, the
/// body cam feed, the camera rig and the shared facing state.
/// </summary>
internal sealed class FaceTimeManager
{
    /// <summary>
    /// Shared sentinel for "no target", used by _targetKey and ComputeTargetKey, so a reset key
    /// never matches a computed key for a live subject.
    /// </summary>
    private const int NoTargetKey = 0;

    private static FaceTimeManager? _instance;

    /// <summary>The running manager, or null when FaceTime is disabled or not yet started.</summary>
    internal static FaceTimeManager? Instance => _instance;

    /// <summary>
    /// The switchboard monitor. Exposed so the plugin can reach it while a
    /// switchboard is visible.
    /// </summary>
    internal SwitchboardMonitor SwitchboardMonitor => _switchboardMonitor;

    private readonly FaceTimeConfig _config;

    private readonly PhoneScreen _screen;

    private FaceTimeFeed? _feed;

    private PlayerPhone? _trackedPhone;

    /// <summary>Identity of the tracked call, 0 when there is none.</summary>
    private ulong _sessionIdentity;

    /// <summary>
    /// What the camera is currently aimed at. A shot cached under someone
    /// else's framing is never trusted as still valid, so switching targets
    /// always retakes it. 0 means no target, because Unity never hands out a
    /// zero instance id.
    /// </summary>
    private int _targetKey = NoTargetKey;

    private bool _inCall;

    private float _reconcileTimer;

    private float _idleTimer;

    private bool _idleTeardownDone;

    /// <summary>
    /// True when a setting that affects how the picture is taken or rendered
    /// has changed, so the next tick must rebuild or retake it. Cleared once
    /// applied.
    /// </summary>
    private bool _settingsDirty;

    /// <summary>
    /// Key of the last state line written at info level, so the log records
    /// what the mod is doing without repeating it every few seconds.
    /// </summary>
    private string? _lastTraceKey;

    /// <summary>True once the first tick has been logged.</summary>
    private bool _loggedFirstTick;

    /// <summary>
    /// How many state lines have been raised to info level for this session.
    /// Once exhausted, further changes log at verbose so a reconnect loop
    /// cannot turn the log into noise.
    /// </summary>
    private int _infoTraceBudget = 6;

    /// <summary>Keys of warnings already emitted, each raised at most once per session.</summary>
    private readonly HashSet<string> _warnedKeys = new HashSet<string>();

    /// <summary>Which camera the local player is showing the far end.</summary>
    private CameraFacing _facing;

    /// <summary>
    /// What every player in the lobby is using, so each viewer's own phone
    /// knows which way they are pointing it. Owns its own transport handler;
    /// see FacingSync.
    /// </summary>
    private readonly FacingSync _facingSync = new FacingSync();

    private readonly PhoneCameraRig _rig;

    private readonly SwitchboardMonitor _switchboardMonitor;

    private readonly OutgoingPreview _preview;

    private ScreenCorner _selfCorner;

    private bool _selfCornerInitialised;

    private readonly RemotePhoneScreens _remoteScreens;

    private CallTarget _currentTarget = CallTarget.None;

    private readonly MonoBehaviour _host;

    private FaceTimeManager(FaceTimeConfig config, MonoBehaviour host)
    {
        _config = config;
        _host = host;
        _screen = new PhoneScreen(config);
        _rig = new PhoneCameraRig(config);
        _switchboardMonitor = new SwitchboardMonitor(config, host);
        _preview = new OutgoingPreview(config, host, "LethalFaceTime.PhonePreview", true);
        _remoteScreens = new RemotePhoneScreens(config, host, _facingSync);
        _facing = config.DefaultFacing.Value;
        SelfFacing = config.DefaultFacing.Value;
    }

    /// <summary>
    /// Creates and registers the manager. Call once from <see cref="Plugin"/>.Awake.
    /// </summary>
    public static void Create(FaceTimeConfig config, MonoBehaviour host)
    {
        // A second Create is ignored, including its config and host, so only the first
        // registration's settings are ever used.
        if (_instance != null)
        {
            return;
        }

        _instance = new FaceTimeManager(config, host);
        Plugin.Log.LogInfo("Manager created; tick is driven by the plugin object.");
    }

    /// <summary>
    /// Raised by LethalPhones when the local phone is picked up, stowed or
    /// when a call is placed or hung up. We still re-derive state from the
    /// facts afterwards; this only avoids waiting for the next reconcile.
    /// </summary>
    public static void NotifyPhoneStateChanged(PlayerPhone? phone)
    {
        if (_instance == null || phone == null)
        {
            return;
        }

        // Only the local player's phone triggers an early reconcile; state changes on other
        // players' phones are left to the periodic pass.
        if (phone != LethalPhonesBridge.GetLocalPhone())
        {
            return;
        }

        // The reconcile timer is not reset here, so the periodic pass still runs on its usual
        // schedule afterwards.
        _instance.Reconcile();
    }

    /// <summary>
    /// Applies the currently configured settings to a running feed. Used by the
    /// in-game settings panel after it has rewritten config values, so changes
    /// take effect on the open phone call instead of only future calls.
    /// </summary>
    public static void NotifySettingsChanged()
    {
        if (_instance != null)
        {
            _instance._settingsDirty = true;
        }
    }

    /// <summary>
    /// Tears everything down. Called from the mod's destroy hook.
    /// </summary>
    public void Shutdown()
    {
        // EndCall runs first so CallEnded still carries the tracked phone. DestroyFeed follows
        // because EndCall's teardown policy may have left the feed alive.
        EndCall("the manager is shutting down");
        DestroyFeed();
        _screen?.Detach();
        _rig?.Dispose();
        _preview?.Dispose();
        _remoteScreens?.Dispose();
        FacilityVisibility.Restore();
        _switchboardMonitor?.Dispose();
        _facingSync.Shutdown();
        LethalPhonesBridge.ForgetPhones();
        MimicVoiceProximity.Forget();
        // Clears the static only when it still points at this manager, so a stale instance cannot
        // unregister a newer one.
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Per-tick entry point, called from the single MonoBehaviour that lives on
    /// the registration root.
    /// </summary>
    public void Tick()
    {
        if (_config == null)
        {
            return;
        }

        if (!_loggedFirstTick)
        {
            _loggedFirstTick = true;
            Plugin.Log.LogInfo(
                "Manager ticking. Enabled=" + _config.Enabled.Value +
                " Verbose=" + _config.VerboseLogging.Value +
                " ReconcileInterval=" + _config.ReconcileInterval.Value + "s" +
                " Teardown=" + _config.TeardownBehaviour.Value);
        }

        if (!_config.Enabled.Value)
        {
            // Tears down only when something is still up, so a disabled mod does almost nothing
            // per tick.
            if (_inCall || _feed != null || _screen.IsAttached)
            {
                EndCall("the mod was disabled");
                DestroyFeed();
                _screen.Detach();
            }

            // Returning here also skips the facing sync, the switchboard, remote screens and
            // FacilityVisibility.Commit for the frame.
            return;
        }

        if (_settingsDirty)
        {
            // Settings are applied before the reconcile below, so a reconcile in the same tick
            // works with the rebuilt feed.
            _settingsDirty = false;
            ApplyChangedSettings();
        }

        _reconcileTimer += Time.deltaTime;
        if (_reconcileTimer >= _config.ReconcileInterval.Value)
        {
            // Reset to zero rather than reduced by the interval, so leftover time is dropped. An
            // interval of zero or less reconciles every tick.
            _reconcileTimer = 0f;
            Reconcile();
        }

        if (_inCall)
        {
            // Runs before _facingSync.Tick, so a flip pressed this frame goes out in the same
            // frame.
            PollKeybinds();
            TickActiveCall();
        }
        else
        {
            TickIdle();
        }

        // Runs whether or not a call is live, so other players learn this player's facing and
        // corner between calls too.
        _facingSync.Tick(SelfFacing, SelfCorner, Time.deltaTime);
        _switchboardMonitor.Tick();
        _remoteScreens.Tick(Time.deltaTime);

        // Last, so it reflects whether anyone this frame actually wanted to be
        // seen through the wall. See FacilityVisibility.
        FacilityVisibility.Commit(_config.RenderFacilityDuringCalls.Value);
    }

    /// <summary>
    /// Acts on the FaceTime keys. Ignored while the player is typing, while a
    /// terminal has the keyboard, or while the phone is not raised.
    /// </summary>
    private void PollKeybinds()
    {
        FaceTimeInput? binds = Plugin.Keybinds;
        if (binds == null)
        {
            return;
        }

        PlayerControllerB? local = StartOfRound.Instance?.localPlayerController;
        if (local != null && (local.inTerminalMenu || local.isTypingChat))
        {
            return;
        }

        if (!LethalPhonesBridge.IsPhoneOpen(_trackedPhone))
        {
            return;
        }

        if (binds.FlipCamera != null && binds.FlipCamera.WasPressedThisFrame())
        {
            FlipCamera();
        }

        if (binds.CyclePreviewCorner != null && binds.CyclePreviewCorner.WasPressedThisFrame())
        {
            CyclePreviewCorner(1);
        }
    }

    /// <summary>
    /// Pushes changed settings into live objects where that is possible
    /// without losing the user's place, and flags where it is not.
    /// </summary>
    private void ApplyChangedSettings()
    {
        _screen.ApplyLayout();
        _feed?.ApplySettings(_config.Resolution, _config.Framerate.Value);

        if (_inCall && _feed != null && !_feed.IsDead)
        {
            // A rebuilt feed has a new target texture even with the same size key.
            _screen.SetTexture(_feed.Texture);
        }

        if (!_inCall)
        {
            // Re-arms the idle teardown so a feed rebuilt after an earlier idle teardown is still
            // counted down and released.
            _idleTeardownDone = false;

            // When the call has already ended, a rebuilt feed would otherwise
            // stay alive until the next idle keep-alive window. Destroy it now
            // when the user has chosen the immediate teardown policy.
            if (_config.TeardownBehaviour.Value == TeardownMode.DestroyImmediately)
            {
                DestroyFeed();
            }
        }
    }

    /// <summary>
    /// Re-reads LethalPhones state and brings our state in line with it.
    /// Idempotent: calling it repeatedly changes nothing once consistent.
    /// </summary>
    private void Reconcile()
    {
        if (_config == null || !_config.Enabled.Value)
        {
            return;
        }

        PlayerPhone? phone = LethalPhonesBridge.GetLocalPhone();
        if (phone == null)
        {
            Trace("waiting-for-phone", "No local phone yet (LethalPhones has not assigned one).");
            // EndCall does nothing when no call is live, so this is harmless on every reconcile
            // while waiting.
            EndCall("the local phone is gone");
            return;
        }

        CallSnapshot call = LethalPhonesBridge.ReadCall(phone);

        if (!call.IsConnected)
        {
            Trace("idle", "Local phone found, no active call.");
            EndCall("the call ended");
            return;
        }

        CallTarget target = LethalPhonesBridge.ResolveTarget(call.RemotePhone);

        // An unresolved target passes this check and still begins a call; TryBringUpVideo then
        // waits for it to resolve.
        if (target.IsValid && !target.IsPlayer && !_config.ShowVideoForNonPlayerCallers.Value)
        {
            EndCall("the far end is not a player and non-player video is disabled");
            return;
        }

        Trace("connected", "Active call to " + target.Describe() + " (number " + call.RemoteNumber + ").");

        // A new call identity or a different phone while already in a call counts as a new call,
        // not a continuation.
        if (!_inCall || _sessionIdentity != call.Identity || _trackedPhone != phone)
        {
            BeginCall(phone, call, target);
            return;
        }

        // Same call as before. The target or the camera may have changed since,
        // so make sure video is actually up rather than assuming it is.
        TryBringUpVideo(target);
    }

    /// <summary>Starts a new FaceTime session: fires the public *Connected event and tries to video it.</summary>
    private void BeginCall(PlayerPhone phone, CallSnapshot call, CallTarget target)
    {
        if (_inCall)
        {
            // Raised before _trackedPhone is overwritten, so listeners always see the old call
            // end, with its phone, before the new one connects.
            RaiseCallEnded();
        }

        _trackedPhone = phone;
        _sessionIdentity = call.Identity;
        // Zeroing the key forces AimCamera to re-issue the target even when the subject is
        // unchanged.
        _targetKey = NoTargetKey;
        _inCall = true;
        _idleTimer = 0f;
        _idleTeardownDone = false;

        // Every call starts the way that matches the setting, never
        // remembering the last one.
        _facing = _config.DefaultFacing.Value;

        // Nothing earlier may be assumed to still hold: a wall may be in the
        // way now, or free of one.
        _rig.InvalidateMeasurement();

        Plugin.Log.LogInfo("FaceTime call connected to " + target.Describe() + ".");

        FaceTimeEvents.RaiseCallConnected(new CallConnectedInfo(phone, call.RemotePhone, call.RemoteNumber, target.IsPlayer));

        TryBringUpVideo(target);
    }

    /// <summary>
    /// Tries the phone half, then the camera half, and reports honestly which
    /// pieces are up. Safe to call repeatedly while a call is live; each
    /// missing piece is retried on a later pass.
    /// </summary>
    /// <returns>True when the pieces we control are all in place.</returns>
    private bool TryBringUpVideo(CallTarget target)
    {
        if (!_inCall || _trackedPhone == null)
        {
            return false;
        }

        if (!target.IsValid)
        {
            Trace("unresolved-target", "Call connected but the far end could not be resolved yet.");
            return false;
        }

        // Optional: the default ties the feed to the ship's upgrade, but it
        // can be switched off.
        if (_config.RequireBodyCamShipUpgrade.Value && !OpenBodyCamsBridge.BodyCamsAreUnlocked())
        {
            WarnOnce(
                "bodycam-locked",
                "The phone video feed is waiting on the ship's Bodycam upgrade, because Compatibility/RequireBodyCamShipUpgrade is enabled. " +
                "Buy the upgrade, or set that option to false to decouple the phone from it.");
            return false;
        }

        if (!_screen.IsAttached && !_screen.TryAttach(_trackedPhone))
        {
            Trace("no-screen", "Phone screen canvas not available yet; will retry.");
            return false;
        }

        if (!EnsureFeed())
        {
            Trace("no-feed", "Could not create the OpenBodyCams camera yet; will retry.");
            return false;
        }

        // Aim before the culling layer is measured.
        if (!AimCamera(target))
        {
            return false;
        }

        if (_config.HideFirstPersonPhoneFromCalls.Value)
        {
            // _feed is non-null here because EnsureFeed returned true and AimCamera never releases
            // it.
            int ownerOnlyLayer = OpenBodyCamsBridge.ResolveOwnerOnlyLayer(_feed!.CameraCullingMask);
            // A negative result means no such layer was found.
            if (ownerOnlyLayer >= 0)
            {
                _screen.HideHandsetFromCalls(ownerOnlyLayer);
            }
            else
            {
                WarnOnce(
                    "owner-only-layer",
                    "Found no layer that your own camera draws but body cams skip, so your held phone may appear in your outgoing picture. " +
                    "Set Camera/MountCameraOnPhone = false if that bothers you more than the wider framing helps.");
            }
        }

        // Reapplied on every pass, so stowing or raising the phone takes effect even when nothing
        // else changed.
        _feed!.SetRendering(ShouldRender());
        _screen.SetTexture(_feed!.Texture);
        _screen.WarnIfVisibleToBodyCam(_feed!.CameraCullingMask);

        Trace(
            "video-up",
            "Video layer live. facing=" + _facing +
            " texture=" + (_feed!.Texture != null ? _feed.Texture.width + "x" + _feed.Texture.height : "<null>") +
            " signal=" + _feed.HasSignal +
            " rendering=" + ShouldRender());

        return true;
    }

    /// <summary>
    /// Points the camera at the far end. What changes between calls is where
    /// to stand the camera.
    /// </summary>
    private bool AimCamera(CallTarget target)
    {
        // Stored before aiming succeeds, so LateTick keeps trying to frame this target.
        _currentTarget = target;

        // The far player's chosen way round overrides what is configured, so
        // the same person always looks the same way on every player's phone.
        // Calls with no player behind them have no such choice to announce.
        if (target.IsPlayer)
        {
            // Defaults to front when the far player has announced nothing, so DefaultFacing set in
            // BeginCall only lasts for non-player targets.
            _facing = _facingSync.GetFacing(target.Player);
        }
        // Facing is part of the key, so a far-end flip alone causes a retarget.
        int targetKey = ComputeTargetKey(target, _facing);

        // The rig frames the shot for the front camera, for a far end that is
        // not a player, and for a camera mounted on the far end's phone model.
        bool mountOnPhone = _config.MountCameraOnPhone.Value && target.PhoneModel != null;
        // This condition must stay in step with the matching check in LateTick. Anything outside
        // it falls through to SetTargetToPlayer.
        if (_facing == CameraFacing.Front || !target.IsPlayer || mountOnPhone)
        {
            _rig.RearFacing = _facing == CameraFacing.Rear;
            // The rig is re-aimed on every pass, even when the key is unchanged, so the framing
            // follows the target.
            if (!_rig.Aim(target, _feed!.Lens))
            {
                Trace("no-anchor", "Could not frame a " + _facing + " shot for " + target.Describe() + " yet.");
                return false;
            }

            if (targetKey == _targetKey)
            {
                return true;
            }
            if (!_feed!.SetTargetToTransform(_rig.Anchor, _facing + " camera on " + target.Describe()))
            {
                return false;
            }

            // The key is recorded only after SetTargetToTransform succeeds, so a failure is
            // retried on the next reconcile.
            _targetKey = targetKey;
            return true;
        }

        if (targetKey == _targetKey)
        {
            return true;
        }

        if (target.IsPlayer)
        {
            if (!_feed!.SetTargetToPlayer(target.Player, "rear camera on " + target.Describe()))
            {
                return false;
            }

            _targetKey = targetKey;
            return true;
        }

        Trace("unaimed", "No aiming strategy for " + target.Describe() + ".");
        return false;
    }

    /// <summary>
    /// Swaps the two cameras. Sent to everyone else as well.
    /// </summary>
    public void FlipCamera()
    {
        // Changes only what this player announces. _facing, the far end's camera, is untouched.
        // FacingSync.Tick sends the change later in the frame.
        SelfFacing = SelfFacing == CameraFacing.Front ? CameraFacing.Rear : CameraFacing.Front;
        Plugin.Log.LogInfo("Your outgoing camera flipped to " + SelfFacing + "; announcing it to the other players.");
    }

    /// <summary>Which way this player is filming, as everyone else will see it.</summary>
    public CameraFacing SelfFacing { get; private set; }

    /// <summary>
    /// Where you appear in the other players' calls. Starts at the configured
    /// corner and can be moved without touching the setting.
    /// </summary>
    public ScreenCorner SelfCorner
    {
        get
        {
            // Read from config only once. A later change to PreviewCorner is not picked up after
            // this has been read.
            if (!_selfCornerInitialised)
            {
                _selfCorner = _config.PreviewCorner.Value;
                _selfCornerInitialised = true;
            }
            return _selfCorner;
        }
    }

    /// <summary>Moves your own picture one corner, forwards and back round the ring.</summary>
    public void CyclePreviewCorner(int step)
    {
        // Only the sign of step counts: any positive value and zero move forwards, any negative
        // value moves back, always by one corner.
        int direction = step >= 0 ? 1 : -1;
        // The +4 keeps the sum non-negative, because C# % keeps the sign. Stepping back from 0
        // gives (0 - 1 + 4) % 4 = 3. Assumes four corners valued 0–3.
        _selfCorner = (ScreenCorner)(((int)SelfCorner + direction + 4) % 4);
        _selfCornerInitialised = true;
        Plugin.Log.LogInfo("Your phone preview moved to " + _selfCorner + ".");
    }

    /// <summary>
    /// Per-frame work for an in-progress call: confirms our objects survived,
    /// then updates the *picture's appearance* from LethalPhones state. The
    /// picture and whether there is a call are separate questions; see
    /// <see cref="FaceTimeFeed.HasSignal"/>.
    /// </summary>
    private void TickActiveCall()
    {
        if (_trackedPhone == null)
        {
            EndCall("the tracked phone was destroyed");
            return;
        }

        if (_feed == null || _feed.IsDead || !_screen.IsAttached)
        {
            // The reconcile pass rebuilds these; nothing sensible to do until then.
            return;
        }

        _feed.SetRendering(ShouldRender());
        var hasSignal = _feed.HasSignal;
        var phoneOpen = LethalPhonesBridge.IsPhoneOpen(_trackedPhone);
        var interference = LethalPhonesBridge.GetInterference(_trackedPhone);

        _screen.UpdateAppearance(hasSignal, phoneOpen, interference);

        if (hasSignal && phoneOpen)
        {
            // Resolved from the local phone, while Reconcile resolves the remote one. The preview
            // draws what this player sends out.
            CallTarget target = LethalPhonesBridge.ResolveTarget(_trackedPhone);
            _preview.Draw(_screen.Canvas, target, SelfFacing, SelfCorner, interference);
        }
        else
        {
            _preview.Hide();
        }
    }

    /// <summary>
    /// Per-frame work that MUST run after animators. Re-aims the camera only
    /// to keep a moving target framed between reconciles; everything else was
    /// done in Update.
    /// </summary>
    public void LateTick()
    {
        if (_config == null || !_config.Enabled.Value)
        {
            return;
        }

        // Independent of any call.
        _switchboardMonitor.LateTick();

        _preview.LateTick();

        // After animators, so another player's hands and lamp are at their
        // proper place before the camera looks.
        _remoteScreens.LateTick();

        if (!_inCall)
        {
            return;
        }

        if (!_currentTarget.IsValid)
        {
            return;
        }

        // A rear camera on a player is left alone here, unless the rig mounts it on their phone.
        if (_facing == CameraFacing.Rear && _currentTarget.IsPlayer
            && !(_config.MountCameraOnPhone.Value && _currentTarget.PhoneModel != null))
        {
            return;
        }

        if (_feed == null || _feed.IsDead)
        {
            return;
        }

        // Keeps the framing current for a target that moves about.
        _rig.Aim(_currentTarget, _feed.Lens);
    }

    /// <summary>
    /// After the phone has been idle for a while, drop the expensive camera so
    /// OpenBodyCams renders one fewer pass. Re-created transparently on the next
    /// call. Does nothing when the policy keeps it alive between calls.
    /// </summary>
    private void TickIdle()
    {
        if (_feed == null || _idleTeardownDone)
        {
            return;
        }

        // Only this policy counts down. DisableOnly and Keep leave the feed alive indefinitely.
        if (_config.TeardownBehaviour.Value != TeardownMode.DisableThenDestroyWhenIdle)
        {
            return;
        }

        _idleTimer += Time.deltaTime;
        // _idleTimer is zeroed in EndCall. With IdleKeepAliveSeconds at 30, the feed goes about 30
        // s after the call ended.
        if (_idleTimer < _config.IdleKeepAliveSeconds.Value)
        {
            return;
        }

        // Set so the teardown happens once. BeginCall, EndCall and ApplyChangedSettings re-arm it.
        _idleTeardownDone = true;
        Plugin.LogVerbose("Idle keep-alive elapsed; destroying the phone camera.");
        DestroyFeed();
    }

    /// <summary>
    /// Whether the camera should be running this frame.
    /// </summary>
    private bool ShouldRender()
    {
        return !_config.PauseFeedWhenPhoneStowed.Value || LethalPhonesBridge.IsPhoneOpen(_trackedPhone);
    }

    /// <summary>
    /// Creates the video feed if it is not already alive.
    /// </summary>
    private bool EnsureFeed()
    {
        if (_feed != null && !_feed.IsDead)
        {
            return true;
        }

        if (_feed != null)
        {
            // Dead; release it before making a new one.
            DestroyFeed();
        }

        _feed = FaceTimeFeed.TryCreate(_config, _host, _config.Resolution, _config.Framerate.Value);
        if (_feed == null)
        {
            return false;
        }

        // A rebuilt feed rotates its texture out from under the screen, so
        // follow it rather than leaving the phone showing a destroyed one.
        _feed.TextureChanged += HandleFeedTextureChanged;
        // Its first texture was made before anyone was listening.
        HandleFeedTextureChanged(_feed.Texture);
        // A new feed has no target yet, so the next AimCamera must set one.
        _targetKey = NoTargetKey;
        return true;
    }

    /// <summary>
    /// The feed swaps textures when it is rebuilt at a new resolution. Hand the
    /// new one to the screen and to listeners, or they keep the old texture
    /// and draw what the camera no longer produces.
    /// </summary>
    private void HandleFeedTextureChanged(RenderTexture? texture)
    {
        // Outside a call the screen keeps the null texture EndCall gave it, but listeners are
        // still told.
        if (_inCall)
        {
            _screen.SetTexture(texture);
        }
        FaceTimeEvents.RaiseVideoTextureChanged(texture);
    }

    /// <summary>
    /// Returns to the not-in-a-call state. Applies the configured teardown policy.
    /// </summary>
    private void EndCall(string reason)
    {
        if (!_inCall)
        {
            return;
        }

        Plugin.Log.LogInfo("FaceTime call disconnected because " + reason + ".");

        // Raised before _trackedPhone is cleared, so the event still carries the phone.
        RaiseCallEnded();

        _inCall = false;
        _sessionIdentity = 0;
        // Zeroed for every policy, so even under Keep the next call re-issues its target.
        _targetKey = NoTargetKey;
        _idleTimer = 0f;
        _idleTeardownDone = false;
        _trackedPhone = null;
        _currentTarget = CallTarget.None;
        _screen.SetWidgetsHidden(false);
        _screen.SetTexture(null);

        // The caller at the other end is gone, so their picture goes with them.
        if (_config.TeardownBehaviour.Value == TeardownMode.DestroyImmediately)
        {
            _preview.Dispose();
        }
        else
        {
            _preview.Hide();
        }

        switch (_config.TeardownBehaviour.Value)
        {
            case TeardownMode.Keep:
                // Stays hot: the next call is instantaneous and keeps its target.
                break;

            case TeardownMode.DestroyImmediately:
                DestroyFeed();
                break;

            case TeardownMode.DisableOnly:
            case TeardownMode.DisableThenDestroyWhenIdle:
                // The feed object is kept, but its target and key are cleared, so the next call
                // retargets it.
                if (_feed != null && !_feed.IsDead)
                {
                    _feed.SetRendering(false);
                    _feed.ClearTarget();
                    _targetKey = NoTargetKey;
                }

                break;
        }
    }

    private void RaiseCallEnded()
    {
        FaceTimeEvents.RaiseCallEnded(_trackedPhone);
    }

    private void DestroyFeed()
    {
        if (_feed == null)
        {
            return;
        }

        // Unsubscribed first so nothing from a feed this manager has let go of reaches
        // HandleFeedTextureChanged.
        _feed.TextureChanged -= HandleFeedTextureChanged;
        _feed.Dispose();
        _feed = null;
        _targetKey = NoTargetKey;
        _screen.SetTexture(null);
        FaceTimeEvents.RaiseVideoTextureChanged(null);
    }

    /// <summary>
    /// Records a decision. Each state is surfaced in the log at info level once
    /// per run of identical results, so identical repeats do not flood the log
    /// but a *change* in what the mod is doing is always visible. Once the
    /// budget is spent, further changes log at verbose.
    /// </summary>
    private void Trace(string stateKey, string message)
    {
        // Only consecutive repeats are suppressed. Alternating states such as idle, connected,
        // idle each log and each spend budget.
        if (_lastTraceKey == stateKey)
        {
            return;
        }

        _lastTraceKey = stateKey;

        var line = "[" + stateKey + "] " + message;

        // With the starting budget of 6, the seventh state change goes to verbose. Nothing here
        // refills the budget.
        if (_infoTraceBudget > 0)
        {
            _infoTraceBudget--;
            Plugin.Log.LogInfo(line);
        }
        else
        {
            Plugin.LogVerbose(line);
        }
    }

    /// <summary>
    /// Logs a condition the mod is working around, at most once per session.
    /// </summary>
    private void WarnOnce(string key, string message)
    {
        // _warnedKeys is never cleared here, so each key warns once for the manager's lifetime.
        if (_warnedKeys.Contains(key))
        {
            return;
        }

        _warnedKeys.Add(key);
        Plugin.Log.LogWarning(message);
    }

    /// <summary>
    /// Derives a key from the call target and camera facing that changes when
    /// the view should be retaken.
    /// </summary>
    private static int ComputeTargetKey(CallTarget target, CameraFacing facing)
    {
        if (!target.IsValid)
        {
            return NoTargetKey;
        }

        // A player's instance id is preferred. Otherwise the target's root is used, and with
        // neither there is no key.
        int subject = target.IsPlayer && target.Player != null
            ? target.Player.GetInstanceID()
            : (target.Root != null ? target.Root.GetInstanceID() : NoTargetKey);

        if (subject == NoTargetKey)
        {
            return NoTargetKey;
        }

        // The +1 keeps a facing of 0 from leaving the key unchanged. Value 0 multiplies to
        // 1597463007. Value 1 gives 3194926014, which wraps to -1100041282 in default unchecked
        // int arithmetic.
        return subject ^ (((int)facing + 1) * 1597463007);
    }
}
