// Plays the host's part, and no more: the stand-in game starts a round with two players holding phones,
// BepInEx's part loads the plug-in, and the local player makes one video call to the other player.
using System;
using System.IO;
using System.Linq;
using LethalCompanyStandIn;
using LethalFaceTime;
using OpenBodyCams;
using Scoops.misc;
using UnityEngine;
using UnityEngine.UI;

string configFolder = Path.Combine(Path.GetTempPath(), "LethalFaceTime.Example", "BepInEx", "config");
StandInGame game = StandInGame.Start();
StandInGame.LoadPlugin<Plugin>(configFolder);
StandInGame.RunFrames(10);

PlayerPhone local = game.PhoneOf(game.LocalPlayer);
PlayerPhone other = game.PhoneOf(game.Players[1]);
// The same path PhoneScreen looks on for the handset's screen canvas, so an attached video layer
// shows up among its children.
Transform canvas = local.localPhoneModel.transform.Find("LocalPhoneModel/PhoneTop/PhoneCanvas");

local.CallNumber(other.phoneNumber);
StandInGame.RunFrames(5);
other.CallButtonPressed();
// PhoneScreen plays the picture only while the phone is open, so the local phone is raised before
// the frames that should show it.
local.ToggleActive(true);
StandInGame.RunFrames(30);

// If no child carries PhoneScreen's layer name, video stays null and the check below ends the run
// with exit code 1.
RawImage video = canvas.Find("LethalFaceTime.PhoneVideo")?.GetComponent<RawImage>();
if (video == null || video.texture == null)
{
    Console.WriteLine("No video layer on the local handset.");
    return 1;
}

Console.WriteLine($"Video layer on the local handset's canvas, texture {video.texture.width}x{video.texture.height}.");
// Single throws unless exactly one body cam renders into the texture the handset shows, so a
// second camera for the call would stop the run here.
Camera camera = BodyCamComponent.GetAllBodyCams().Single(cam => cam.GetCamera().targetTexture == video.texture).GetCamera();
Transform head = game.Players[1].playerGlobalHead;
Console.WriteLine($"Phone camera relative to the other player's head: {head.InverseTransformPoint(camera.transform.position)}, " +
    $"looking {Vector3.Angle(camera.transform.forward, head.position - camera.transform.position):0} degrees off their head.");
Console.WriteLine("Widgets showing during the call: " + Widgets());

local.ToggleActive(false);
StandInGame.RunFrames(30);
local.HangupButtonPressed();
StandInGame.RunFrames(30);
Console.WriteLine("Widgets showing after hang-up: " + Widgets());
Console.WriteLine("Config file: " + Path.Combine(configFolder, "dortavan.LethalFaceTime.cfg"));
EngineLoop.Reset();
return 0;

string Widgets()
{
    // Children whose names start with LethalFaceTime are the mod's own images and are skipped, so
    // only LethalPhones' widgets that are switched on are listed.
    string[] showing = Enumerable.Range(0, canvas.childCount).Select(canvas.GetChild)
        .Where(child => child.gameObject.activeSelf && !child.name.StartsWith("LethalFaceTime"))
        .Select(child => child.name).ToArray();
    return showing.Length == 0 ? "none" : string.Join(", ", showing);
}
