/*
 * Binds every user-facing setting of the mod to a BepInEx ConfigFile inside one constructor and
 * exposes each as a readonly ConfigEntry, whose .Value the rest of the mod reads at runtime.
 * Because the fields are readonly, the constructor is the only place they are assigned, so an
 * instance has to be built from the plugin's ConfigFile before any setting is read. Most numeric
 * entries carry an AcceptableValueRange in their ConfigDescription, which bounds the values users
 * can enter. Two computed properties, Resolution and FullscreenResolution, pack width/height pairs
 * into Vector2Int sizes, and the fullscreen one can derive its width from the main feed's aspect
 * ratio.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LethalFaceTime;

/// <summary>
/// Every field here is bound exactly once, and the bound names are the public contract:
/// players edit <c>BepInEx/config/&lt;guid&gt;.cfg</c> by hand. Rename a key and you silently
/// reset every user's settings, so the strings below should be treated as frozen.
/// </summary>
internal sealed class FaceTimeConfig {
	/// <summary>
	/// The comment groupings in this field list follow the feature each setting affects, not the
	/// config section it is written under. Several entries are bound under a different section or
	/// key name than the grouping or field name suggests, so check the matching Bind call in the
	/// constructor for the real section and key.
	/// </summary>
	public readonly ConfigEntry<bool>          Enabled;

	// Feed
	public readonly ConfigEntry<int>           ResolutionWidth;
	/// <summary>
	/// Besides sizing the handset feed, this value and ResolutionWidth set the aspect ratio
	/// FullscreenResolution uses to derive a width when FullscreenResolutionWidth is 0. Changing
	/// either one can therefore also change the switchboard feed's size.
	/// </summary>
	public readonly ConfigEntry<int>           ResolutionHeight;
	/// <summary>
	/// Range 0 to 60. The value 0 is a sentinel meaning "render every frame", not "never render",
	/// so code reading it must not treat it as a divisor or as off.
	/// </summary>
	public readonly ConfigEntry<float>         Framerate;
	public readonly ConfigEntry<float>         ScreenOpacity;
	public readonly ConfigEntry<float>         ScreenInset;
	public readonly ConfigEntry<bool>          DrawBehindPhoneWidgets;
	/// <summary>
	/// Range -1 to 31. That covers the sentinel -1 plus Unity's 32 layer indices 0 to 31. -1 means
	/// "use the phone screen canvas's own layer", so readers must check for it before using the
	/// value as a layer number.
	/// </summary>
	public readonly ConfigEntry<int>           ScreenLayerOverride;
	public readonly ConfigEntry<bool>          PauseFeedWhenPhoneStowed;
	/// <summary>
	/// Stored as the TeardownMode enum. The default DisableOnly keeps the camera object between
	/// calls, and the two other modes destroy it.
	/// </summary>
	public readonly ConfigEntry<TeardownMode>  TeardownBehaviour;
	/// <summary>
	/// Read only under TeardownMode.DisableThenDestroyWhenIdle, according to its own description.
	/// With the 0 to 600 range, 0 means the camera is destroyed as soon as the idle wait starts.
	/// </summary>
	public readonly ConfigEntry<float>         IdleKeepAliveSeconds;

	// Camera placement
	public readonly ConfigEntry<CameraFacing>  DefaultFacing;
	/// <summary>
	/// FrontDistance through FrontPitchAngle apply only when the camera faces Front. Rear placement
	/// uses RearForwardOffset instead.
	/// </summary>
	public readonly ConfigEntry<float>         FrontDistance;
	public readonly ConfigEntry<float>         FrontHeightOffset;
	public readonly ConfigEntry<float>         FrontLateralOffset;
	public readonly ConfigEntry<float>         FrontYawAngle;
	public readonly ConfigEntry<float>         FrontPitchAngle;
	public readonly ConfigEntry<float>         PhoneFollowStrength;
	/// <summary>
	/// Meaningful only while MountCameraOnPhone is true. The 0.02 m lower bound leaves some
	/// clearance off the handset's screen face even at the minimum.
	/// </summary>
	public readonly ConfigEntry<float>         PhoneLensClearance;
	public readonly ConfigEntry<bool>          MountCameraOnPhone;
	/// <summary>
	/// Vertical field of view in degrees, 30 to 120, for this mod's cameras only.
	/// </summary>
	public readonly ConfigEntry<float>         SelfieFieldOfView;
	public readonly ConfigEntry<float>         RearForwardOffset;
	/// <summary>
	/// A dimensionless multiplier of the subject's measured size, not a distance in metres. With
	/// the default 1, the pull-back equals one subject size.
	/// </summary>
	public readonly ConfigEntry<float>         SubjectFraming;
	/// <summary>
	/// Extra metres added on top of the stand-off the mod already applies, so 0 still leaves the
	/// camera off the screen's centre.
	/// </summary>
	public readonly ConfigEntry<float>         SwitchboardScreenOffset;

	// Self-view preview - what this end of the call is transmitting
	public readonly ConfigEntry<bool>          EnablePreview;
	/// <summary>
	/// Only a starting value: in-game moves are shared with the lobby and are not written back
	/// here, as its description says.
	/// </summary>
	public readonly ConfigEntry<ScreenCorner>  PreviewCorner;
	/// <summary>
	/// PreviewSize and PreviewMargin are fractions of the screen's shorter side, not pixels. The
	/// defaults 0.30 and 0.04 leave 0.66 of that side for the rest of the picture.
	/// </summary>
	public readonly ConfigEntry<float>         PreviewSize;
	public readonly ConfigEntry<float>         PreviewMargin;
	/// <summary>
	/// Only the height is configured. The preview's width follows the main feed's aspect ratio, so
	/// with the 256x192 default and height 96 it comes to 128.
	/// </summary>
	public readonly ConfigEntry<int>           PreviewResolutionHeight;
	public readonly ConfigEntry<float>         PreviewFramerate;
	public readonly ConfigEntry<bool>          PreviewOnSwitchboard;
	public readonly ConfigEntry<bool>          ShowOtherPlayersPhoneScreens;

	// Facility rendering during calls
	public readonly ConfigEntry<bool>          RenderFacilityDuringCalls;

	// Switchboard monitor
	public readonly ConfigEntry<bool>          EnableSwitchboardMonitor;
	/// <summary>
	/// 0 is a sentinel for "derive from the aspect ratio". Read the size through
	/// FullscreenResolution rather than from this entry directly, so the sentinel and clamping are
	/// applied.
	/// </summary>
	public readonly ConfigEntry<int>           FullscreenResolutionWidth;
	public readonly ConfigEntry<int>           FullscreenResolutionHeight;
	public readonly ConfigEntry<float>         FullscreenFramerate;
	/// <summary>
	/// A parameter along the line between the select-next and select-previous knobs, not a
	/// distance: 0 is the midpoint, -1 and 1 sit on the two knobs, and values up to ±3 carry on
	/// past them.
	/// </summary>
	public readonly ConfigEntry<float>         MonitorKnobSpacing;
	public readonly ConfigEntry<float>         MonitorKnobScale;
	public readonly ConfigEntry<float>         MonitorKnobOutwardOffset;
	/// <summary>
	/// Defaults to true, so the one-time hierarchy dump is written unless the user turns it off.
	/// </summary>
	public readonly ConfigEntry<bool>          LogSwitchboardHierarchy;

	// Picture and sound
	public readonly ConfigEntry<bool>          HidePhoneWidgetsDuringCall;
	public readonly ConfigEntry<bool>          HideFirstPersonPhoneFromCalls;
	public readonly ConfigEntry<bool>          LetterboxPhoneVideo;
	/// <summary>
	/// The default is built with Unity's three-argument Color constructor, so its alpha is 1.
	/// </summary>
	public readonly ConfigEntry<Color>         ScreenTint;
	public readonly ConfigEntry<float>         ScreenTintStrength;
	public readonly ConfigEntry<float>         ScreenEffectStrength;
	public readonly ConfigEntry<float>         NightVisionStrength;
	public readonly ConfigEntry<float>         SwitchboardScreenInset;

	// Compatibility
	public readonly ConfigEntry<bool>          RequireBodyCamShipUpgrade;
	/// <summary>
	/// MimicVoiceProximityDistance is only consulted while MimicVoiceKeepsProximity is true,
	/// according to the descriptions bound below.
	/// </summary>
	public readonly ConfigEntry<bool>          MimicVoiceKeepsProximity;
	public readonly ConfigEntry<float>         MimicVoiceProximityDistance;

	// Flavour and housekeeping
	public readonly ConfigEntry<bool>          InterferenceDegradesVideo;
	public readonly ConfigEntry<bool>          ShowVideoForNonPlayerCallers;
	public readonly ConfigEntry<bool>          ReleaseOrphanedRenderTextures;
	/// <summary>
	/// Seconds between polls, bounded to 0.05 to 2. The default 0.25 gives four checks a second.
	/// </summary>
	public readonly ConfigEntry<float>         ReconcileInterval;
	/// <summary>
	/// Defaults to false, so per-transition logging is off unless the user opts in.
	/// </summary>
	public readonly ConfigEntry<bool>          VerboseLogging;

	/// <summary>
	/// BepInEx's Bind returns an entry holding the value already stored in the file when that
	/// section and key exist, and otherwise the default given here. The order of the calls below
	/// affects only which entry is created first, not which section a key appears in.
	/// </summary>
	public FaceTimeConfig(ConfigFile file) {
		Enabled = file.Bind("General", "Enabled", true,
			"Master switch. When false the mod never creates a camera and never touches the phone model.");
		// Bound with a ConfigDescription so the 0.05 to 2 second range can be attached. Entries
		// bound with a plain string description, such as VerboseLogging below, get no range.
		ReconcileInterval = file.Bind("General", "ReconcileInterval", 0.25f, new ConfigDescription(
			"Seconds between safety-net checks of the local phone's call state. LethalPhones exposes no call events, so the mod hooks PlayerPhone.UpdateCallingUI for instant reaction and uses this low-frequency poll to catch anything the hook misses (disconnects, round end, ownership loss).",
			new AcceptableValueRange<float>(0.05f, 2f)));
		VerboseLogging = file.Bind("General", "VerboseLogging", false,
			"Log every call/camera state transition. Useful when reporting a bug.");

		// The default 256x192 is a 4:3 ratio. FullscreenResolution's fallback aspect is also 4:3,
		// so a derived switchboard width gives the same shape whether or not the fallback is
		// taken.
		ResolutionWidth = file.Bind("Video", "ResolutionWidth", 256, new ConfigDescription(
			"Width of the video feed in pixels. OpenBodyCams' own default is 160x120; a phone screen is small so there is little reason to go high.",
			new AcceptableValueRange<int>(32, 1024)));
		ResolutionHeight = file.Bind("Video", "ResolutionHeight", 192, new ConfigDescription(
			"Height of the video feed in pixels.",
			new AcceptableValueRange<int>(32, 1024)));
		// Bound under "Video" and named "Framerate". The switchboard has its own
		// FullscreenFramerate with the same 0-means-every-frame rule.
		Framerate = file.Bind("Video", "Framerate", 24f, new ConfigDescription(
			"Frames per second the phone camera renders at. This maps onto OpenBodyCams' own frame limiter, so lowering it is a direct, real performance saving. 0 means 'render every frame'.",
			new AcceptableValueRange<float>(0f, 60f)));

		// The key is "Opacity" in section "Screen", not the field name ScreenOpacity. Inset and
		// LayerOverride below follow the same pattern. The 0.05 lower bound keeps the video layer
		// from being fully transparent.
		ScreenOpacity = file.Bind("Screen", "Opacity", 1f, new ConfigDescription(
			"Opacity of the video layer on the phone screen.",
			new AcceptableValueRange<float>(0.05f, 1f)));
		ScreenInset = file.Bind("Screen", "Inset", 0f, new ConfigDescription(
			"Padding in canvas units between the edge of the phone's screen canvas and the video. Increase if the video overlaps artwork you want to keep visible.",
			new AcceptableValueRange<float>(0f, 200f)));
		DrawBehindPhoneWidgets = file.Bind("Screen", "DrawBehindPhoneWidgets", true,
			"True: the video is the bottom layer of the phone canvas, so the dialled number, status text and signal icons stay readable on top of it. False: the video covers them.");
		// The default -1 is the sentinel described on the field. Any other value in 0 to 31 forces
		// that layer.
		ScreenLayerOverride = file.Bind("Screen", "LayerOverride", -1, new ConfigDescription(
			"-1 keeps the video on the same Unity layer as the phone's screen canvas (recommended). Set to 23 to put it on the layer OpenBodyCams itself uses to hide first-person geometry from body cams - do that only if you actually see a phone screen recursively mirrored inside a body cam feed.",
			new AcceptableValueRange<int>(-1, 31)));
		PauseFeedWhenPhoneStowed = file.Bind("Performance", "PauseFeedWhenPhoneStowed", true,
			"Stop rendering the camera while the phone is flipped shut. The call stays connected; only the camera sleeps. Strongly recommended.");
		// An enum entry with a plain string description, so no AcceptableValueRange is attached.
		// The "\n" pieces only split the description text into one line per mode in the generated
		// file.
		TeardownBehaviour = file.Bind("Performance", "TeardownBehaviour", TeardownMode.DisableOnly,
			"What to do with the OpenBodyCams camera when a call ends.\n" +
			"DisableOnly - switch the camera off and keep the object for the rest of the session. Default, and recommended: disabling makes OpenBodyCams set Camera.enabled = false, which is a true zero per-frame cost, so the only thing retained is one small render texture. Every call after the first is also instant.\n" +
			"DisableThenDestroyWhenIdle - as above, then destroy the camera after IdleKeepAliveSeconds.\n" +
			"DestroyImmediately - free everything the moment the call drops. Lowest idle memory, but the next call pays to rebuild the camera.\n" +
			"Note on the two destroying modes: OpenBodyCams creates one HDRP/Unlit material per camera and never destroys it, and that field is internal so this mod cannot destroy it either. Each rebuild therefore leaks one small material. Harmless over a few calls, but it is why DisableOnly is the default rather than the tidiest-looking option.");
		// A range is attached even though only one teardown mode reads this value.
		IdleKeepAliveSeconds = file.Bind("Performance", "IdleKeepAliveSeconds", 30f, new ConfigDescription(
			"Only used by DisableThenDestroyWhenIdle.",
			new AcceptableValueRange<float>(0f, 600f)));

		InterferenceDegradesVideo = file.Bind("Flavour", "InterferenceDegradesVideo", true,
			"Fade the video towards black as LethalPhones' own connection interference rises, so a bad line looks as bad as it sounds.");

		// Also an enum entry. The value applies when a call starts, as its description says.
		DefaultFacing = file.Bind("Camera", "DefaultFacing", CameraFacing.Front,
			"Which way the phone camera points when a call starts.\n" +
			"Front - the selfie view: the camera floats at arm's length in front of the other person, looking back at them, so it reads as though they are holding the phone up.\n" +
			"Rear  - their point of view, i.e. an ordinary body cam looking out at whatever they are looking at.");

		EnablePreview = file.Bind("Preview", "EnablePreview", true,
			"Show a small picture of what your end of the call is transmitting, in the corner of the screen, the way a video call shows you your own face. On the switchboard it shows the switchboard's own camera. Costs one extra camera per screen; turn it off if you are short on frames.");
		PreviewCorner = file.Bind("Preview", "PreviewCorner", ScreenCorner.BottomRight,
			"Which corner the preview starts in. Move it in-game with the 'Move Phone Preview' keybind, or - at the switchboard - the previous/next knobs while the caller view is up. Both changes are shared with the rest of the lobby, so this is only the starting value.");
		// 0.10 to 0.60 of the shorter side. At the 0.60 maximum with the 0.25 maximum margin, size
		// plus margin already exceeds 0.8 of that side.
		PreviewSize = file.Bind("Preview", "PreviewSize", 0.30f, new ConfigDescription(
			"How much of the screen's shorter side the self-view takes up.",
			new AcceptableValueRange<float>(0.10f, 0.60f)));
		PreviewMargin = file.Bind("Preview", "PreviewMargin", 0.04f, new ConfigDescription(
			"Gap between the preview and the edges of the screen, as a fraction of the screen's shorter side.",
			new AcceptableValueRange<float>(0f, 0.25f)));
		// Range 32 to 480, kept below the main feed's upper bound of 1024.
		PreviewResolutionHeight = file.Bind("Preview", "PreviewResolutionHeight", 96, new ConfigDescription(
			"Vertical resolution of the preview feed. It is a thumbnail, so this can stay small - the width follows the main feed's aspect ratio.",
			new AcceptableValueRange<int>(32, 480)));
		PreviewFramerate = file.Bind("Preview", "PreviewFramerate", 15f, new ConfigDescription(
			"How often the preview redraws, in frames per second. Lower than the main feed on purpose: it is a confidence monitor, not the thing you are watching.",
			new AcceptableValueRange<float>(1f, 60f)));
		// Declared under the facility-rendering grouping but bound in section "Video", so users
		// find it there.
		RenderFacilityDuringCalls = file.Bind("Video", "RenderFacilityDuringCalls", true,
			"Keep the facility interior rendered while a call is filming somebody inside it.\n" +
			"Lethal Company culls the interior per tile from ONE viewpoint - the local player - so with you outside, the whole dungeon is switched off and no camera can see it. That is why the facility only appeared once both callers were inside, and vanished when you left. This suspends that culling while such a call is up, which means the interior is not occlusion-culled for anyone during the call. Turn it off if that costs you more frames than the picture is worth.");
		// Declared among the preview fields and bound in section "Preview", although it governs
		// other players' handsets as well as their previews.
		ShowOtherPlayersPhoneScreens = file.Bind("Preview", "ShowOtherPlayersPhoneScreens", true,
			"Draw other players' phone screens on the handsets in their hands, so standing next to someone on a call shows you what is on their phone. The video cannot be sent over the network, so your machine renders it: two extra cameras per handset you can actually see (their far end, plus their corner preview). Nothing renders for a phone that is off-camera or flipped shut. Turn this off if a ship full of simultaneous calls costs you frames.");
		PreviewOnSwitchboard = file.Bind("Preview", "PreviewOnSwitchboard", true,
			"Also show a preview of the switchboard's own camera on its screen while the caller view is showing a player. Its corner is moved with the switchboard's previous/next knobs, and the move is shared with everyone in the lobby.");
		// Used as a blend weight from 0 to 1 between the subject's look direction and the handset
		// pose.
		PhoneFollowStrength = file.Bind("Camera", "PhoneFollowStrength", 0.65f, new ConfigDescription(
			"How much the camera rides the handset rather than the subject's look direction. The handset carries the walk bob and the hand animation, which is what makes the shot feel hand-held; the look direction keeps the face towards the lens even when the arm lags. 0 is a rigid head cam, 1 follows the hand completely.",
			new AcceptableValueRange<float>(0f, 1f)));
		MountCameraOnPhone = file.Bind("Camera", "MountCameraOnPhone", true,
			"Bolts the camera to the handset itself, the way a real phone's front camera is bolted to its screen. This is what stops the phone ever getting in front of the lens - while walking, while looking around, and while holding the dial key, which raises the handset in front of the face. Turn it off for the old free-floating camera, which frames wider but can be blocked by the phone.");
		PhoneLensClearance = file.Bind("Camera", "PhoneLensClearance", 0.14f, new ConfigDescription(
			"How far off the handset's screen face the lens sits, in metres, when MountCameraOnPhone is on. Must clear the phone's own geometry: too small and the camera ends up inside the model, which renders as a solid black picture.",
			new AcceptableValueRange<float>(0.02f, 0.50f)));
		SelfieFieldOfView = file.Bind("Camera", "SelfieFieldOfView", 82f, new ConfigDescription(
			"Vertical field of view for this mod's cameras, in degrees. Wider than OpenBodyCams' own 65 on purpose: with the camera bolted to a handset held near the ear it sits about 30 cm from the face, and field of view is the only way to widen that shot - backing the camera off would just put the phone in front of it again. Raise it for more head and shoulders, lower it for a tighter face.",
			new AcceptableValueRange<float>(30f, 120f)));
		FrontDistance = file.Bind("Camera", "FrontDistance", 0.65f, new ConfigDescription(
			"Front camera only: how far in front of the head the camera sits, in metres. Roughly arm's length. Larger values show more of their body and surroundings.",
			new AcceptableValueRange<float>(0.15f, 3f)));
		FrontHeightOffset = file.Bind("Camera", "FrontHeightOffset", 0.05f, new ConfigDescription(
			"Front camera only: vertical offset from head height, in metres. Slightly positive reads as a phone held just above eye line.",
			new AcceptableValueRange<float>(-1f, 1f)));
		FrontLateralOffset = file.Bind("Camera", "FrontLateralOffset", -0.12f, new ConfigDescription(
			"Front camera only: sideways offset in metres. Negative is towards their left hand, which is the hand LethalPhones puts the phone in - a small negative value is what makes the shot read as hand-held rather than a floating tripod.",
			new AcceptableValueRange<float>(-1f, 1f)));
		FrontYawAngle = file.Bind("Camera", "FrontYawAngle", -8f, new ConfigDescription(
			"Front camera only: how far round to the side the camera sits, in degrees. Negative puts it on the subject's left, which is the hand LethalPhones puts the phone in - that is what makes the shot read as hand-held rather than as a webcam bolted to their forehead. Positive swings it round to the right instead.",
			new AcceptableValueRange<float>(-80f, 80f)));
		FrontPitchAngle = file.Bind("Camera", "FrontPitchAngle", -6f, new ConfigDescription(
			"Front camera only: vertical angle in degrees. Negative sits below the eye line and looks slightly up, which is how a phone held at chest height sees you.",
			new AcceptableValueRange<float>(-70f, 70f)));
		RearForwardOffset = file.Bind("Camera", "RearForwardOffset", 0.15f, new ConfigDescription(
			"Rear camera only: how far ahead of the head the camera sits, so their own body does not clip into frame.",
			new AcceptableValueRange<float>(0f, 2f)));
		SubjectFraming = file.Bind("Camera", "SubjectFraming", 1f, new ConfigDescription(
			"Framing multiplier for non-player callers - creatures holding a phone. The camera pulls back by a multiple of the subject's own measured size, so a knee-high lootbug and a man-sized masked enemy both frame sensibly from one number. Raise it to sit further away and show more of the room.",
			new AcceptableValueRange<float>(0.2f, 5f)));
		SwitchboardScreenOffset = file.Bind("Camera", "SwitchboardScreenOffset", 0f, new ConfigDescription(
			"Extra distance in metres that the switchboard camera stands off from the centre of its screen. The mod already steps far enough out to avoid clipping into the mesh; raise this if the shot still starts inside the cabinet.",
			new AcceptableValueRange<float>(0f, 2f)));

		EnableSwitchboardMonitor = file.Bind("Switchboard", "EnableSwitchboardMonitor", true,
			"Adds a knob to the ship's switchboard, between its select-next and select-previous knobs, that toggles a view of whoever is currently calling the switchboard on the switchboard's own display. Purely local: it sends no network messages, so nobody else in the lobby needs this mod, and each player toggles their own view.");
		// The range starts at 0 only to admit the derive-from-aspect sentinel. Any width actually
		// used is clamped to at least 64 in FullscreenResolution.
		FullscreenResolutionWidth = file.Bind("Switchboard", "FullscreenResolutionWidth", 0, new ConfigDescription(
			"Width of the caller feed shown on the switchboard's display, or 0 to derive it from the framing (recommended). OpenBodyCams' field of view is VERTICAL, so a wider texture gains image at the sides rather than losing any at the top and bottom.",
			new AcceptableValueRange<int>(0, 1920)));
		// Range 64 to 1080, the same bounds FullscreenResolution clamps the height to, so that
		// clamp changes nothing for values loaded through this entry.
		FullscreenResolutionHeight = file.Bind("Switchboard", "FullscreenResolutionHeight", 480, new ConfigDescription(
			"Height of the switchboard monitor feed.",
			new AcceptableValueRange<int>(64, 1080)));
		FullscreenFramerate = file.Bind("Switchboard", "FullscreenFramerate", 30f, new ConfigDescription(
			"Frames per second for the switchboard monitor feed. 0 renders every frame.",
			new AcceptableValueRange<float>(0f, 60f)));
		// Unlike the other placement entries this has no unit: it is the spacing parameter
		// described on the field.
		MonitorKnobSpacing = file.Bind("Switchboard", "MonitorKnobSpacing", 0.0f, new ConfigDescription(
			"Where the new knob sits along the line joining the select-next and select-previous knobs. 0 is exactly halfway between them (the default); -1 and 1 sit on top of one or the other; values beyond that continue past them. The prefab's real positions live in an AssetBundle and are only measurable in game, so this is the dial to turn if it lands somewhere awkward.",
			new AcceptableValueRange<float>(-3f, 3f)));
		// A fraction of the gap between the two existing knobs. The default 0.28 on a 0.1 m gap
		// gives a knob of about 0.028 m.
		MonitorKnobScale = file.Bind("Switchboard", "MonitorKnobScale", 0.28f, new ConfigDescription(
			"Diameter of the visible knob as a fraction of the gap between the switchboard's select-next and select-previous knobs. Sized against that gap rather than in metres so it stays right whatever scale the switchboard is placed at.",
			new AcceptableValueRange<float>(0.1f, 2f)));
		// Metres along the switchboard's forward axis. Negative values, down to -0.5, push the
		// knob into the cabinet.
		MonitorKnobOutwardOffset = file.Bind("Switchboard", "MonitorKnobOutwardOffset", 0.0f, new ConfigDescription(
			"Pushes the knob out of the panel along the switchboard's own forward axis, in metres. Raise this if the knob is buried in the cabinet - a knob whose collider is inside solid geometry cannot be interacted with, because the interact raycast hits the cabinet first.",
			new AcceptableValueRange<float>(-0.5f, 0.5f)));
		LogSwitchboardHierarchy = file.Bind("Switchboard", "LogSwitchboardHierarchy", true,
			"Dumps the switchboard's full child hierarchy to the log once - names, local positions, and which children have renderers or colliders. The switchboard prefab lives inside an AssetBundle, so this is the only way to see what is actually in there. Turn it on if the knob lands in the wrong place, and send the log. On by default for now, because the knob placement is still being dialled in; set it false once you are happy.");

		HidePhoneWidgetsDuringCall = file.Bind("Screen", "HidePhoneWidgetsDuringCall", true,
			"Take LethalPhones' own screen widgets - dialled number, call status, signal bars, volume icon - out of the picture entirely while video is playing, rather than just fading them. They are restored the moment the video stops, so the phone is still fully usable for dialling. Set false to leave them over the video.");
		HideFirstPersonPhoneFromCalls = file.Bind("Screen", "HideFirstPersonPhoneFromCalls", true,
			"Keeps your own held handset out of your outgoing picture, by removing its layer from this mod's cameras only. Every other camera - including your own eyes - still draws it normally. Turn it off if your phone stops rendering in your hands.");
		LetterboxPhoneVideo = file.Bind("Screen", "LetterboxPhoneVideo", true,
			"Fit the video inside the handset screen so the whole subject is visible, instead of filling the screen and cropping the sides off.");
		// Only a colour. ScreenTintStrength decides how far the picture moves towards it, so this
		// colour has no visible effect while the strength is 0.
		ScreenTint = file.Bind("Screen", "ScreenTint", new Color(0.42f, 1f, 0.55f),
			"The colour the feed is tinted towards, so it reads as something coming through a phone screen rather than a clean camera render. The default is a barely-there phosphor green.");
		ScreenTintStrength = file.Bind("Screen", "ScreenTintStrength", 0.45f, new ConfigDescription(
			"How far the picture is pushed towards ScreenTint. 0 is a completely clean render, 1 is the full tint colour. Applies to the handset and the switchboard alike.",
			new AcceptableValueRange<float>(0f, 1f)));
		ScreenEffectStrength = file.Bind("Screen", "ScreenEffectStrength", 0.18f, new ConfigDescription(
			"Strength of the faint scanline overlay that sells the 'displayed on a screen' look. Deliberately low - it should be something you notice only if you look for it. 0 turns it off entirely.",
			new AcceptableValueRange<float>(0f, 1f)));
		NightVisionStrength = file.Bind("Screen", "NightVisionStrength", 0.40f, new ConfigDescription(
			"Scales OpenBodyCams' night-vision light on this mod's cameras only, never on the ship monitor. That light is cloned from the player's own night vision, which is green, and at full strength it is most of why a body cam feed looks so heavily tinted. Lower means a more natural, less washed-out picture; 1 matches the ship monitor exactly. Dark interiors will be genuinely darker as you lower it.",
			new AcceptableValueRange<float>(0f, 1f)));
		// Canvas units like the handset's Inset, but with a wider range of 0 to 400.
		SwitchboardScreenInset = file.Bind("Switchboard", "SwitchboardScreenInset", 0f, new ConfigDescription(
			"Padding in canvas units between the edge of the switchboard's display and the caller view drawn on it.",
			new AcceptableValueRange<float>(0f, 400f)));

		// Defaults to false, so the phone feed does not wait on OpenBodyCams' upgrade purchase
		// unless the user opts in.
		RequireBodyCamShipUpgrade = file.Bind("Compatibility", "RequireBodyCamShipUpgrade", false,
			"OpenBodyCams can put the ship's body cam behind a purchasable upgrade (its own ShipUpgradeEnabled option, active whenever LethalLib is installed). When this is true, the phone video feed waits on that same purchase.\n" +
			"Default false, because a phone call is a different feature from the ship monitor, and silently showing nothing until someone buys an antenna makes the mod look broken. Set it true if you would rather the phone respect the upgrade.");
		MimicVoiceKeepsProximity = file.Bind("Compatibility", "MimicVoiceKeepsProximity", true,
			"Mirage only. A creature mimicking a voice while it is on the phone is heard from where it is standing, as long as you are near it, instead of only through the handset.\n" +
			"LethalPhones relays nearby sounds by taking over the sound's own AudioSource and making it play flat out of the earpiece, and it decides a sound is worth relaying from that source's falloff settings - which calls a voice inaudible from about ten metres. A masked enemy talking in the same room as you is well inside that, so its Mirage voice was leaving the room and arriving in your phone. Set this false to restore LethalPhones' own behaviour exactly.");
		// Bound with a plain string description and no ConfigDescription, so no
		// AcceptableValueRange applies and any float the user types, negative included, reaches
		// the reading code unchanged.
		MimicVoiceProximityDistance = file.Bind("Compatibility", "MimicVoiceProximityDistance", 20f,
			"How near a mimicking creature has to be, in metres, for its voice to play from the creature rather than down the phone line. Beyond this the phone carries it as before, which is what makes a masked calling you from across the map work at all.");
		ShowVideoForNonPlayerCallers = file.Bind("Flavour", "ShowVideoForNonPlayerCallers", true,
			"Also show a feed when the other end of the call is not a player - the switchboard, or one of the creatures that can pick up a phone. Disable for players-only FaceTime.");

		// Defaults to true. Its description limits the release to textures owned by this mod's own
		// cameras.
		ReleaseOrphanedRenderTextures = file.Bind("Advanced", "ReleaseOrphanedRenderTextures", true,
			"OpenBodyCams allocates a fresh RenderTexture every time a camera's settings change and does not release the old one. When this is enabled the mod releases the previous texture of its OWN camera (never anyone else's) to stop VRAM creeping up over a long session.");
	}

	/// <summary>
	/// Packs the two feed dimensions without extra clamping. The entries' own ranges already keep
	/// each one between 32 and 1024.
	/// </summary>
	public Vector2Int Resolution => new(ResolutionWidth.Value, ResolutionHeight.Value);

	/// <summary>
	/// The switchboard's texture is the thing that needs enough resolution to be legible from across
	/// the bunker, so when the user leaves the width as 0 it is derived from the same aspect ratio the
	/// phone uses rather than being a second number they have to keep in step with the first.
	/// </summary>
	public Vector2Int FullscreenResolution {
		// The width is derived and both axes are clamped on every get, so a change to any of the
		// four underlying entries shows up on the next read without caching.
		get {
			int  height = FullscreenResolutionHeight.Value;
			int  width  = FullscreenResolutionWidth.Value;
			// The config range makes 0 the only value that reaches this branch normally. Using <=
			// also sends any negative value, set without going through the range, down the derive
			// path.
			if (width <= 0) {
				// The guard avoids dividing by zero. Since ResolutionHeight's range starts at 32,
				// the 4:3 fallback is only reached if a value bypasses that range.
				float aspect = ResolutionHeight.Value > 0
					? (float) ResolutionWidth.Value / ResolutionHeight.Value
					: 4f / 3f;
				// With the defaults, 256 / 192 = 1.333…, and 480 * 1.333… rounds to 640, giving
				// 640x480.
				width = Mathf.RoundToInt(height * aspect);
			}
			// The clamp matters mainly for derived widths. For example, a 1024x32 main feed has
			// aspect 32, so height 1080 gives 34560, which is clamped to 1920.
			return new Vector2Int(Mathf.Clamp(width, 64, 1920), Mathf.Clamp(height, 64, 1080));
		}
	}
}
