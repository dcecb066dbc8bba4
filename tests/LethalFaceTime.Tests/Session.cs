using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalCompanyStandIn;
using Scoops.misc;
using UnityEngine;
using UnityEngine.UI;

// The plug-in and the stand-in engine keep static state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LethalFaceTime.Tests;

/// <summary>A stand-in round with the plug-in loaded as BepInEx loads it; disposing it ends the round.</summary>
internal sealed class Session : IDisposable, ILogListener
{
    public readonly StandInGame Game;
    /// <summary>
    /// Each session gets its own folder, so one test never reads another's config file.
    /// </summary>
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "lethalfacetime-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Log = new List<string>();
    public Plugin Plugin;

    /// <param name="config">Lines of a hand-written .cfg put in place before the plug-in loads.</param>
    public Session(string config = null, int otherPlayers = 1)
    {
        Directory.CreateDirectory(ConfigFolder);
        // Without a config string no file exists and the plug-in writes its defaults.
        if (config != null)
        {
            File.WriteAllText(ConfigPath, config);
        }

        Game = StandInGame.Start(otherPlayers);
        // Added before loading so that the load message lands in Log.
        Logger.Listeners.Add(this);
        Plugin = StandInGame.LoadPlugin<Plugin>(ConfigFolder);
    }

    /// <summary>
    /// The file name is the plug-in's id plus ".cfg", as BepInEx names it.
    /// </summary>
    public string ConfigPath => Path.Combine(ConfigFolder, "dortavan.LethalFaceTime.cfg");

    public FaceTimeConfig Config => Plugin.Settings;

    public PlayerControllerB Local => Game.LocalPlayer;

    public PlayerControllerB Other => Game.Players[1];

    public PlayerPhone LocalPhone => Game.PhoneOf(Local);

    public PlayerPhone OtherPhone => Game.PhoneOf(Other);

    public void Frames(int count = 30) => StandInGame.RunFrames(count);

    /// <summary><paramref name="from"/> dials <paramref name="to"/>, which answers.</summary>
    public void Call(PhoneBehavior from, PhoneBehavior to)
    {
        from.CallNumber(to.phoneNumber);
        // The callee only answers once the dialled call has reached it.
        Frames(2);
        to.CallButtonPressed();
        // Runs the default 30 frames so the answered call settles.
        Frames();
    }

    /// <summary>The local player calls the other player, who answers, and raises the phone.</summary>
    public void CallOther()
    {
        Call(LocalPhone, OtherPhone);
        LocalPhone.ToggleActive(true);
        Frames();
    }

    /// <summary>A named image on a handset's screen canvas, or null.</summary>
    public static RawImage Image(PlayerPhone phone, string name, bool firstPerson = true)
    {
        Transform found = firstPerson
            ? phone.localPhoneModel.transform.Find("LocalPhoneModel/PhoneTop/PhoneCanvas/" + name)
            : phone.serverPhoneModel.transform.Find("ServerPhoneModel/PhoneTop/PhoneCanvas/" + name);
        return found != null ? found.GetComponent<RawImage>() : null;
    }

    /// <summary>
    /// BodyCamDrawing uses Single, so it throws when no cam, or more than one, draws into the
    /// texture.
    /// </summary>
    public static OpenBodyCams.BodyCamComponent[] BodyCams => OpenBodyCams.BodyCamComponent.GetAllBodyCams();

    /// <summary>The live body cam whose camera draws into <paramref name="texture"/>.</summary>
    public static OpenBodyCams.BodyCamComponent BodyCamDrawing(Texture texture) =>
        BodyCams.Single(cam => cam.GetCamera().targetTexture == texture);

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString());

    public void Dispose()
    {
        EngineLoop.Reset();
        Logger.Listeners.Remove(this);
        // A leftover temp folder is ignored rather than failing the test.
        try
        {
            Directory.Delete(ConfigFolder, true);
        }
        catch (IOException)
        {
        }
    }
}
