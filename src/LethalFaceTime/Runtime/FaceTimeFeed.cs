/*
 * Wraps one OpenBodyCams body camera, on its own GameObject, as the picture source for a phone
 * call. TryCreate builds the camera and checks that OpenBodyCams registered it. It then subscribes
 * to the camera's render-texture event and applies resolution, framerate, night vision and field
 * of view; later calls retarget, pause, resize or dispose the same camera. Texture changes,
 * whether from the event or from reading the camera's target texture, pass through
 * HandleRenderTextureCreated, which raises TextureChanged and then, when configured, destroys the
 * replaced texture after two frames on the coroutine host. Culling layers added or removed build
 * up in bitmasks that are re-applied on each call, and most camera access catches and logs
 * exceptions rather than throwing.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Owns one OpenBodyCams body camera plus its render texture. Created once and then
/// retargeted / re-enabled / destroyed as calls come and go.
/// </summary>
internal sealed class FaceTimeFeed : System.IDisposable
{
    /// <summary>
    /// Only a monitor material with exactly this name is destroyed on dispose, so a material with
    /// any other name is left alone.
    /// </summary>
    private const string GeneratedMonitorMaterialName = "BodyCamMaterial";

    /// <summary>
    /// Private BodyCamComponent fields read by reflection; AccessTools.Field yields null when a
    /// field is absent, and both readers check for null first.
    /// </summary>
    private static readonly FieldInfo MonitorOnMaterialField =
        AccessTools.Field(typeof(OpenBodyCams.BodyCamComponent), "MonitorOnMaterial");
    private static readonly FieldInfo NightVisionLightField =
        AccessTools.Field(typeof(OpenBodyCams.BodyCamComponent), "nightVisionLight");

    private readonly FaceTimeConfig _config;
    /// <summary>
    /// Runs the delayed texture destruction; when it is null or inactive, textures are destroyed at
    /// once instead.
    /// </summary>
    private readonly MonoBehaviour _coroutineHost;

    private Vector2Int _resolution;
    private float _framerate;

    /// <summary>Culling bits added to the camera mask.</summary>
    private int _extraCullingLayers;

    /// <summary>Culling bits removed from the camera mask on every layer application.</summary>
    private int _removedCullingLayers;
    /// <summary>
    /// Keeps the world-layer warning to at most one per feed; later refusals return silently.
    /// </summary>
    private bool _warnedWorldLayer;

    private GameObject? _host;
    private OpenBodyCams.BodyCamComponent? _bodyCam;
    private RenderTexture? _texture;
    /// <summary>
    /// Negative means the base intensity has not been captured yet; once it is recorded, strengths
    /// scale from it rather than from an already scaled value. For example, with a base of 2, a
    /// strength of 0.5 gives 1, and a later strength of 1 gives 2 again, not 1.
    /// </summary>
    private float _baseNightVisionIntensity = -1f;
    /// <summary>
    /// Starts true, so a first SetRendering(true) changes nothing and only SetRendering(false)
    /// disables the component.
    /// </summary>
    private bool _rendering = true;

    /// <summary>Raised when the texture returned by <see cref="Texture"/> has changed.</summary>
    public event System.Action<RenderTexture?>? TextureChanged;

    /// <summary>
    /// True when the layer is one the level's colliders and rooms are on. Removal of those
    /// is refused outright.
    /// </summary>
    private static bool IsWorldLayer(int layer)
    {
        // StartOfRound may be missing outside a round; a missing instance or any exception counts
        // as "not a world layer". Layer 8, for instance, tests bit 256 of the mask.
        try
        {
            var round = StartOfRound.Instance;
            return round != null && (round.collidersAndRoomMaskAndDefault & (1 << layer)) != 0;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private FaceTimeFeed(FaceTimeConfig config, MonoBehaviour coroutineHost, Vector2Int resolution, float framerate)
    {
        _config = config;
        _coroutineHost = coroutineHost;
        _resolution = resolution;
        _framerate = framerate;
    }

    /// <summary>
    /// Unity's overloaded == also makes this true once the engine has destroyed the host or the
    /// component, not only after Dispose nulls them.
    /// </summary>
    public bool IsDead => _bodyCam == null || _host == null;

    public RenderTexture? Texture => _texture;

    /// <summary>True once the camera is pointed at its target and a picture exists.</summary>
    public bool HasSignal
    {
        get
        {
            // A paused camera or one with no texture yet never reports a signal.
            if (IsDead || _texture == null || !_rendering)
            {
                return false;
            }
            try
            {
                return !_bodyCam!.IsBlanked;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Adds a culling layer to the camera's mask. All layers added so far are re-applied
    /// on every call.
    /// </summary>
    public void AddCullingLayer(int layer)
    {
        // The culling mask is a 32-bit int, so only layers 0 to 31 can be represented.
        if (IsDead || layer < 0 || layer > 31)
        {
            return;
        }
        // The bit is recorded even if the camera is unavailable right now, so the next successful
        // call applies it. Adding 9 and then 10 ORs in 0x200 and then 0x600.
        _extraCullingLayers |= 1 << layer;
        try
        {
            Camera? camera = _bodyCam!.GetCamera();
            if (camera != null)
            {
                // Only ORs bits in; removals are applied separately by RemoveCullingLayer.
                camera.cullingMask |= _extraCullingLayers;
            }
        }
        catch (System.Exception exception)
        {
            Plugin.LogVerbose("Could not extend the camera culling mask: " + exception.Message);
        }
    }

    /// <summary>
    /// Removes a layer from the camera's culling mask, together with any layers removed before.
    /// </summary>
    public void RemoveCullingLayer(int layer)
    {
        // Unlike AddCullingLayer, layer 0 is rejected here as well.
        if (IsDead || layer <= 0 || layer > 31)
        {
            return;
        }
        // Layers the level itself is built on are never removed; the reason is logged once.
        if (IsWorldLayer(layer))
        {
            if (_warnedWorldLayer)
            {
                return;
            }
            _warnedWorldLayer = true;
            Plugin.Log.LogWarning(
                $"Refusing to hide the handset from this feed: its renderers are on layer {layer} ({LayerMask.LayerToName(layer)}), which the level itself is built on. "
                + "Removing it would stop the facility rendering on the phone. The handset will stay visible instead; set HideFirstPersonPhoneFromCalls=false to silence this.");
            return;
        }
        int bit = 1 << layer;
        // A layer already in the removed set returns early, so a repeat call leaves the mask
        // untouched.
        if ((_removedCullingLayers & bit) != 0)
        {
            return;
        }
        _removedCullingLayers |= bit;
        try
        {
            Camera? camera = _bodyCam!.GetCamera();
            if (camera != null)
            {
                // Clears every removed bit at once. With layers 5 and 23 removed, the mask is
                // ANDed with ~(0x20 | 0x800000).
                camera.cullingMask &= ~_removedCullingLayers;
            }
        }
        catch (System.Exception exception)
        {
            Plugin.LogVerbose("Could not trim the camera culling mask: " + exception.Message);
        }
    }

    /// <summary>The camera's projection state, for aiming by projection rather than label.</summary>
    public Lens Lens
    {
        get
        {
            if (IsDead)
            {
                // Builds a Lens over null rather than throwing when the camera is gone or
                // unreadable.
                return new Lens(null);
            }
            try
            {
                return new Lens(_bodyCam!.GetCamera());
            }
            catch (System.Exception)
            {
                return new Lens(null);
            }
        }
    }

    /// <summary>The camera's current culling mask; zero when unavailable.</summary>
    public int CameraCullingMask
    {
        get
        {
            if (IsDead)
            {
                return 0;
            }
            try
            {
                Camera? camera = _bodyCam!.GetCamera();
                // Zero is also a valid empty mask, so callers cannot tell "unavailable" apart from
                // "renders nothing".
                return camera != null ? camera.cullingMask : 0;
            }
            catch (System.Exception)
            {
                return 0;
            }
        }
    }

    public static FaceTimeFeed? TryCreate(FaceTimeConfig config, MonoBehaviour coroutineHost, Vector2Int resolution, float framerate)
    {
        // Returning null lets the caller try again later; no GameObject has been created at this
        // point.
        if (!Bridges.OpenBodyCamsBridge.IsReady())
        {
            Plugin.LogVerbose("OpenBodyCams is not initialised yet; deferring camera creation.");
            return null;
        }

        // The feed exists before the camera so that its handler can be subscribed; until the
        // fields are set below, IsDead stays true.
        var feed = new FaceTimeFeed(config, coroutineHost, resolution, framerate);
        GameObject? host = null;
        try
        {
            host = new GameObject("LethalFaceTime.PhoneCamera");
            OpenBodyCams.BodyCamComponent? bodyCam =
                OpenBodyCams.API.BodyCam.CreateBodyCam(host, null, -1, null);
            if (bodyCam == null)
            {
                Plugin.Log.LogWarning("OpenBodyCams returned no body cam component.");
                Object.Destroy(host);
                return null;
            }

            // A camera missing from OpenBodyCams' global list has not been set up yet.
            if (System.Array.IndexOf(OpenBodyCams.BodyCamComponent.GetAllBodyCams(), bodyCam) < 0)
            {
                Plugin.Log.LogWarning("OpenBodyCams rejected the phone camera - its per-game setup has not finished. Will retry.");
                Object.Destroy(host);
                return null;
            }
            feed._host = host;
            feed._bodyCam = bodyCam;
            // Subscribed before the settings below are applied, so a texture the camera creates
            // while they are applied is still caught.
            bodyCam.OnRenderTextureCreated += feed.HandleRenderTextureCreated;

            // Picks up a texture that already exists, since the event only reports textures
            // created after subscribing.
            feed.CaptureCurrentTexture();
            // Reset to false in Dispose.
            bodyCam.ForceEnableCamera = true;
            bodyCam.Framerate = framerate;
            // Resolution is written only when it differs, avoiding a needless reassignment.
            if (bodyCam.Resolution != resolution)
            {
                bodyCam.Resolution = resolution;
            }
            feed.ApplyNightVision();
            feed.ApplyFieldOfView();

            Plugin.LogVerbose($"Created a camera at {resolution.x}x{resolution.y} @ {framerate}fps.");
            return feed;
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"Failed to create the OpenBodyCams feed: {exception}");
            // The host is non-null only if creation got past its first step.
            if (host != null)
            {
                Object.Destroy(host);
            }

            feed._host = null;
            feed._bodyCam = null;
            return null;
        }
    }

    public bool SetTargetToPlayer(GameNetcodeStuff.PlayerControllerB player, string description)
    {
        if (IsDead || player == null)
        {
            return false;
        }
        // Retarget applies the target and starts the transition; any exception is logged and
        // reported as false.
        return Retarget(() => _bodyCam!.SetTargetToPlayer(player), description);
    }

    public bool SetTargetToTransform(Transform transform, string description)
    {
        if (IsDead || transform == null)
        {
            return false;
        }
        return Retarget(() => _bodyCam!.SetTargetToTransform(transform), description);
    }

    private bool Retarget(System.Action apply, string description)
    {
        try
        {
            apply();
            // Runs after every new target is set, for players and transforms alike.
            _bodyCam!.StartTargetTransition();
            Plugin.LogVerbose($"Phone camera now targeting {description}.");
            return true;
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"Failed to target the phone camera: {exception}");
            return false;
        }
    }

    public void SetRendering(bool rendering)
    {
        // Reports the camera's position to the facility visibility tracking whenever it draws.
        if (rendering && !IsDead)
        {
            // The position is noted on each call that asks to render, even when the camera is
            // already on, because this runs before the no-change return below; failures are
            // ignored.
            try
            {
                Camera? camera = _bodyCam!.GetCamera();
                if (camera != null)
                {
                    FacilityVisibility.NoteCamera(camera.transform.position);
                }
            }
            catch (System.Exception)
            {
            }
        }

        // The component is toggled only on a real change.
        if (IsDead || _rendering == rendering)
        {
            return;
        }
        // The flag is updated before the toggle, so HasSignal follows the request even if the
        // toggle throws.
        _rendering = rendering;
        try
        {
            _bodyCam!.enabled = rendering;
            Plugin.LogVerbose(rendering ? "Phone camera resumed." : "Phone camera paused.");
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"Failed to toggle the phone camera: {exception}");
        }
    }

    public void ClearTarget()
    {
        if (IsDead)
        {
            return;
        }
        try
        {
            // Clearing the target does not pause rendering; SetRendering does that separately.
            _bodyCam!.SetTargetToNone();
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"Failed to clear the phone camera target: {exception}");
        }
    }

    public void ApplySettings(Vector2Int resolution, float framerate)
    {
        if (IsDead)
        {
            return;
        }
        _resolution = resolution;
        _framerate = framerate;
        try
        {
            _bodyCam!.Framerate = framerate;
            if (_bodyCam.Resolution != resolution)
            {
                _bodyCam.Resolution = resolution;
            }
            // Re-reads the texture after the settings are applied, so a new target texture reaches
            // consumers through HandleRenderTextureCreated.
            CaptureCurrentTexture();
            ApplyNightVision();
            ApplyFieldOfView();
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"Failed to apply camera settings: {exception}");
        }
    }

    /// <summary>
    /// Applies the configured selfie field of view. Values of one degree or less leave the
    /// camera's field of view untouched.
    /// </summary>
    public void ApplyFieldOfView()
    {
        if (IsDead)
        {
            return;
        }
        float fieldOfView = _config.SelfieFieldOfView.Value;
        // Zero, negative or 1 leaves the camera as it is; 60 sets a 60-degree field of view.
        if (fieldOfView <= 1f)
        {
            return;
        }
        try
        {
            Camera? camera = _bodyCam!.GetCamera();
            // Approximately skips writing a value that is already equal, within float tolerance.
            if (camera != null && !Mathf.Approximately(camera.fieldOfView, fieldOfView))
            {
                camera.fieldOfView = fieldOfView;
            }
        }
        catch (System.Exception exception)
        {
            Plugin.LogVerbose("Could not set the camera field of view: " + exception.Message);
        }
    }

    /// <summary>
    /// Scales the body cam's night-vision light by the configured strength, relative to the
    /// intensity it had when first seen.
    /// </summary>
    public void ApplyNightVision()
    {
        // If the reflected field is missing, night vision is left unchanged.
        if (IsDead || NightVisionLightField == null)
        {
            return;
        }
        try
        {
            var light = NightVisionLightField.GetValue(_bodyCam) as Light;
            if (light is null)
            {
                return;
            }

            // The strength is clamped, so 1.5 becomes 1 and -0.2 becomes 0 (light off).
            float strength = Mathf.Clamp01(_config.NightVisionStrength.Value);
            if (_baseNightVisionIntensity < 0f)
            {
                _baseNightVisionIntensity = light.intensity;
            }
            light.intensity = _baseNightVisionIntensity * strength;
        }
        catch (System.Exception exception)
        {
            Plugin.LogVerbose("Could not adjust the night-vision light: " + exception.Message);
        }
    }

    private void CaptureCurrentTexture()
    {
        if (IsDead)
        {
            return;
        }
        try
        {
            Camera? camera = _bodyCam!.GetCamera();
            // A camera with no target texture leaves the current _texture as it is.
            if (camera != null && camera.targetTexture != null)
            {
                HandleRenderTextureCreated(camera.targetTexture);
            }
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"Failed to read the camera's render texture: {exception}");
        }
    }

    private void HandleRenderTextureCreated(RenderTexture? texture)
    {
        // The same texture returns at once, so repeated captures neither raise the event again nor
        // release anything.
        if (texture == _texture)
        {
            return;
        }

        RenderTexture? previous = _texture;
        // Updated before raising, so handlers reading Texture see the new one.
        _texture = texture;
        try
        {
            TextureChanged?.Invoke(texture);
        }
        catch (System.Exception exception)
        {
            // A throwing consumer is logged so that the old texture is still released and the
            // other steps go on.
            Plugin.Log.LogError($"A texture consumer threw: {exception}");
        }

        // Runs only after consumers have been told to switch, so none is left pointing at the old
        // texture when its release begins.
        ReleaseSupersededTexture(previous, texture);
    }

    /// <summary>
    /// Releases a render texture that has been replaced, unless the camera is still drawing
    /// into it or releasing orphaned textures is turned off.
    /// </summary>
    private void ReleaseSupersededTexture(RenderTexture? previous, RenderTexture? current)
    {
        // With the option off, replaced textures are never destroyed by this feed.
        if (!_config.ReleaseOrphanedRenderTextures.Value)
        {
            return;
        }
        // Nothing to release when there was no earlier texture or it is the same object.
        if (previous == null || previous == current)
        {
            return;
        }
        try
        {
            // A previous texture the camera is still drawing must survive.
            Camera? camera = IsDead ? null : _bodyCam!.GetCamera();
            if (camera != null && camera.targetTexture == previous)
            {
                return;
            }
        }
        catch (System.Exception)
        {
            // Unverified then - keep it and move on.
            return;
        }
        ReleaseDeferred(previous);
    }

    /// <summary>
    /// Destroys the texture a couple of frames later, so consumers still switching over
    /// don't render into a destroyed texture. Without an active host it is destroyed at once.
    /// </summary>
    private void ReleaseDeferred(RenderTexture? texture)
    {
        if (texture == null)
        {
            return;
        }
        // Coroutines cannot start on an inactive GameObject; Unity's == also treats a destroyed
        // host as null.
        if (_coroutineHost == null || !_coroutineHost.gameObject.activeInHierarchy)
        {
            DestroyTexture(texture);
            return;
        }
        // Two frames give consumers time to stop drawing the old texture.
        _coroutineHost.StartCoroutine(ReleaseAfterFrames(texture, 2));
    }

    private static IEnumerator ReleaseAfterFrames(RenderTexture texture, int frames)
    {
        // Each yield waits one frame, so with frames = 2 the destroy call runs on the second frame
        // after the start.
        for (int i = 0; i < frames; i++)
        {
            yield return null;
        }
        DestroyTexture(texture);
    }

    /// <summary>
    /// Destroys the body cam's monitor material when it carries the name of the material
    /// OpenBodyCams generates.
    /// </summary>
    private void DestroyOwnedMonitorMaterial()
    {
        // Needs _bodyCam, so Dispose calls this before nulling that field.
        if (_bodyCam == null || MonitorOnMaterialField == null)
        {
            return;
        }
        try
        {
            if (MonitorOnMaterialField.GetValue(_bodyCam) is Material material
                && material != null
                && material.name == GeneratedMonitorMaterialName)
            {
                Object.Destroy(material);
            }
        }
        catch (System.Exception exception)
        {
            Plugin.LogVerbose("Could not free the body cam's generated material: " + exception.Message);
        }
    }

    private static void DestroyTexture(RenderTexture? texture)
    {
        if (texture == null)
        {
            return;
        }
        try
        {
            // Object.Destroy takes effect at the end of the current frame, not immediately.
            Object.Destroy(texture);
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning($"Failed to free an orphaned render texture: {exception.Message}");
        }
    }

    public void Dispose()
    {
        // The texture is detached first so that Texture returns null during teardown; it is
        // released at the end.
        RenderTexture? texture = _texture;
        _texture = null;

        if (_bodyCam != null)
        {
            try
            {
                // Unsubscribed first so that no texture event reaches this feed while it is being
                // torn down.
                _bodyCam.OnRenderTextureCreated -= HandleRenderTextureCreated;
                _bodyCam.ForceEnableCamera = false;
                _bodyCam.enabled = false;
                _bodyCam.SetTargetToNone();
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Error while detaching from the phone camera: {exception.Message}");
            }
        }

        // Makes HasSignal false even if the detach steps above threw.
        _rendering = false;
        // Must come before _bodyCam is nulled, because the material is read from it.
        DestroyOwnedMonitorMaterial();
        if (_host != null)
        {
            try
            {
                Object.Destroy(_host);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Error while destroying the phone camera host: {exception.Message}");
            }
        }

        _host = null;
        _bodyCam = null;
        // There is no target-texture check here because the camera's host has already been
        // destroyed above.
        if (_config.ReleaseOrphanedRenderTextures.Value)
        {
            ReleaseDeferred(texture);
        }
        Plugin.LogVerbose("Phone camera destroyed.");
    }
}
