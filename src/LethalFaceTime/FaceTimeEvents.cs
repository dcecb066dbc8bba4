using System;
using GameNetcodeStuff;
using Scoops.misc;
using UnityEngine;

namespace LethalFaceTime;

/// <summary>
/// Public extension surface, so another mod can present the call without reaching into this
/// mod's internals.
///
/// All events fire on the main thread.
/// </summary>
public static class FaceTimeEvents {
	/// <summary>A call has ended, whether it completed, dropped or was never accepted.</summary>
	public static event Action<PlayerPhone> CallEnded;

	/// <summary>
	/// A usable feed texture has appeared for the current call. The texture belongs to the
	/// OpenBodyCams camera, so subscribe to draw it but never Object.Destroy it.
	/// </summary>
	public static event Action<RenderTexture> VideoTextureChanged;

	internal static void RaiseCallEnded(PlayerPhone localPhone) => Raise(CallEnded, localPhone, nameof(CallEnded));

	internal static void RaiseVideoTextureChanged(RenderTexture texture) =>
		Raise(VideoTextureChanged, texture, nameof(VideoTextureChanged));

	/// <summary>
	/// A call the local player is in has connected.
	/// </summary>
	public static event Action<CallConnectedInfo> CallConnected;

	internal static void RaiseCallConnected(CallConnectedInfo info) =>
		Raise(CallConnected, info, nameof(CallConnected));

	/// <summary>
	/// The handler is the event's delegate as it stood when Raise was called. Delegates are
	/// immutable, so a subscriber that adds or removes handlers mid-raise changes only later
	/// raises. Null means nobody is subscribed.
	/// </summary>
	private static void Raise<T>(Action<T> handler, T argument, string name) {
		if (handler == null) {
			return;
		}
		// Each subscriber is isolated so one throwing cannot break the others or the caller.
		foreach (Delegate sub in handler.GetInvocationList()) {
			try {
				((Action<T>) sub)(argument);
			} catch (Exception ex) {
				// The exception is logged and the loop carries on, so the code raising the event
				// never sees a subscriber's failure.
				Plugin.Log.LogError($"A {name} subscriber threw: {ex}");
			}
		}
	}
}
