/*
 * Serves as the BepInEx entry point. Awake builds the config, input bindings and Harmony patches,
 * then creates the FaceTimeManager. Unity's Update and LateUpdate are forwarded to the manager's
 * Tick and LateTick. Setting changes are forwarded to the manager's static notifier. OnDestroy
 * shuts the manager down and undoes the hooks.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace LethalFaceTime;

[BepInPlugin("dortavan.LethalFaceTime", "LethalFaceTime", "1.8.0")]
[BepInDependency("LethalPhones", "1.3.0")]
[BepInDependency("Zaggy1024.OpenBodyCams", "3.0.0")]
[BepInDependency("com.rune580.LethalCompanyInputUtils", "0.7.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private Harmony? _harmony;
    /// <summary>
    /// Each flag is set by the first exception in its loop and silences later ones, so a fault that
    /// repeats every frame is logged once; the two loops are tracked separately.
    /// </summary>
    private bool _loggedTickFailure;
    private bool _loggedLateTickFailure;

    internal static Plugin Instance { get; private set; } = null!;
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static FaceTimeConfig Settings { get; private set; } = null!;
    internal static Input.FaceTimeInput Keybinds { get; private set; } = null!;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Any throw skips the remaining steps and is only logged; for example, a patching failure
        // means FaceTimeManager.Create is never reached.
        try
        {
            Settings = new FaceTimeConfig(Config);
            Config.SettingChanged += HandleSettingChanged;
            Keybinds = new Input.FaceTimeInput();

            _harmony = new Harmony("dortavan.LethalFaceTime");
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Runtime.FaceTimeManager.Create(Settings, this);

            Log.LogInfo("LethalFaceTime 1.8.0 loaded.");
        }
        catch (System.Exception exception)
        {
            Log.LogError($"Failed to initialise LethalFaceTime: {exception}");
        }
    }

    private void Update()
    {
        try
        {
            Runtime.FaceTimeManager.Instance?.Tick();
        }
        catch (System.Exception exception)
        {
            if (_loggedTickFailure)
            {
                return;
            }

            _loggedTickFailure = true;
            Log.LogError($"LethalFaceTime's update loop threw; further occurrences suppressed: {exception}");
        }
    }

    private void LateUpdate()
    {
        try
        {
            Runtime.FaceTimeManager.Instance?.LateTick();
        }
        catch (System.Exception exception)
        {
            if (_loggedLateTickFailure)
            {
                return;
            }

            _loggedLateTickFailure = true;
            Log.LogError($"LethalFaceTime's late update threw; further occurrences suppressed: {exception}");
        }
    }

    private void OnDestroy()
    {
        try
        {
            // Shutdown runs before the handler is removed and patches are undone; a throw in any
            // step skips the later ones and is reported only as a warning.
            Runtime.FaceTimeManager.Instance?.Shutdown();
            Config.SettingChanged -= HandleSettingChanged;
            _harmony?.UnpatchSelf();
        }
        catch (System.Exception exception)
        {
            Log.LogWarning($"Failed to unpatch cleanly: {exception.Message}");
        }
    }

    private static void HandleSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
    {
        Runtime.FaceTimeManager.NotifySettingsChanged();
    }

    internal static void LogVerbose(string message)
    {
        // Settings stays null if the FaceTimeConfig constructor threw in Awake, so this check
        // keeps verbose logging from throwing in that case.
        if (Settings != null && Settings.VerboseLogging.Value)
        {
            Log.LogInfo(message);
        }
    }
}
