/*
 * Starts the plug-in through a Session and checks what loading leaves behind: the written config
 * file, the default key bindings, the Harmony patches and the FaceTimeManager instance. Further
 * tests show that the Enabled switch stops all camera creation and that hand-edited values are
 * clamped. They also check that live edits reach an ongoing call and the file, and that destroying
 * the plug-in's object undoes its effects.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalFaceTime.Runtime;
using Scoops.misc;
using UnityEngine;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J1 load, J2 settings and J14 unload, each from the plug-in as BepInEx starts it.</summary>
public class PluginTests
{
    [Fact]
    public void LoadingWritesTheConfigRegistersKeysPatchesAndCreatesTheManager()
    {
        using var session = new Session();

        // The written file carries section headers, descriptions, default values and range notes.
        string cfg = File.ReadAllText(session.ConfigPath);
        Assert.Contains("[General]", cfg);
        Assert.Contains("## Master switch.", cfg);
        Assert.Contains("Enabled = true", cfg);
        Assert.Contains("TeardownBehaviour = DisableOnly", cfg);
        Assert.Contains("# Acceptable value range: From 32 to 1024", cfg);
        Assert.Contains("[Compatibility]", cfg);
        Assert.Contains("MimicVoiceProximityDistance = 20", cfg);
        Assert.Equal("<Keyboard>/f", Plugin.Keybinds.FlipCamera.bindings[0].path);
        Assert.Equal("<Keyboard>/r", Plugin.Keybinds.CyclePreviewCorner.bindings[0].path);
        // Ownership of the UpdateCallingUI patch shows the patches were applied under the
        // plug-in's Harmony id.
        Assert.Contains("dortavan.LethalFaceTime", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerPhone), "UpdateCallingUI")).Owners);
        Assert.NotNull(FaceTimeManager.Instance);
        Assert.Contains("LethalFaceTime 1.8.0 loaded.", session.Log);
    }

    [Fact]
    public void DisabledModNeverMakesACamera()
    {
        using var session = new Session("[General]\nEnabled = false\n");

        session.CallOther();

        Assert.Empty(Session.BodyCams);
        Assert.Null(Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo"));
    }

    [Fact]
    public void HandEditedValuesAreUsedClampedAndLiveChangesReachTheCall()
    {
        // Worked: 5000 is above the 1024 top of the range and is clamped to 1024, while 100 is
        // within range and kept as is.
        using var session = new Session("[Video]\nResolutionWidth = 5000\nResolutionHeight = 100\n");
        Assert.Equal(1024, session.Config.ResolutionWidth.Value);

        session.CallOther();
        Texture before = Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo").texture;
        Assert.Equal(1024, before.width);
        Assert.Equal(100, before.height);

        // Changing the setting mid-call replaces the texture at the new width and writes the value
        // back to the file.
        session.Config.ResolutionWidth.Value = 320;
        session.Frames(2);

        Texture after = Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo").texture;
        Assert.Equal(320, after.width);
        Assert.Contains("ResolutionWidth = 320", File.ReadAllText(session.ConfigPath));
    }

    [Fact]
    public void DestroyingThePluginUnpatchesAndRestoresTheCuller()
    {
        using var session = new Session();
        session.Other.transform.position = new Vector3(0f, -120f, 6f);
        session.CallOther();
        Assert.False(session.Game.Round.occlusionCuller.enabled);

        // Destroying the plug-in's object re-enables the culler it had switched off, clears the
        // manager, removes the ToggleActive patch and stops tips being written when the phone is
        // raised.
        Object.Destroy(session.Plugin.gameObject);

        Assert.True(session.Game.Round.occlusionCuller.enabled);
        Assert.Null(FaceTimeManager.Instance);
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerPhone), "ToggleActive"))?.Owners.FirstOrDefault());
        foreach (var line in HUDManager.Instance.controlTipLines)
            line.text = "";
        session.LocalPhone.ToggleActive(true);
        Assert.DoesNotContain(HUDManager.Instance.controlTipLines, line => line.text.Contains("Flip Camera"));
    }
}
