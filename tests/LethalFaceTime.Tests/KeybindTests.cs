/*
 * Exercises the plug-in's key bindings and network announcements during calls by pressing keys
 * through the input system and reading the messages the host sends. Flip and move-preview presses
 * change FaceTimeManager's own facing and corner, and each change is broadcast as a facing
 * message. Facing messages delivered from the far player in turn decide the shot shown on this
 * phone. Other tests check the HUD control tips written when the phone is raised, and the
 * occlusion culler being suspended while a call camera is in the facility.
 */
using System.Linq;
using LethalFaceTime.Runtime;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J5 flip, J6 move preview, J8 control tips and J11 facility during calls, each from the plug-in.</summary>
public class KeybindTests
{
    /// <summary>
    /// One message name shared by the messages sent and the messages delivered.
    /// </summary>
    private const string FacingMessage = "LethalFaceTime.Facing";

    /// <summary>
    /// Presses the key, then runs one frame so the plug-in's update sees the press.
    /// </summary>
    private static void Press(Session session, Key key)
    {
        Keyboard.current.Press(key);
        session.Frames(1);
    }

    /// <summary>The payload of the last facing message the host sent to client 1.</summary>
    private static byte[] LastAnnounced() =>
        NetworkManager.Singleton.StandInTransport.Sent.Last(m => m.ToClientId == 1 && m.Name == FacingMessage).Payload;

    /// <summary>A facing message as FacingSync builds it: subject, facing, corner.</summary>
    private static byte[] FacingPayload(ulong subject, CameraFacing facing, ScreenCorner corner)
    {
        // Layout: an 8-byte subject id, then one byte for facing and one for corner, so facing is
        // at index 8 and corner at index 9, the offsets the tests read from LastAnnounced.
        using var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(subject) + 2, Allocator.Temp);
        writer.WriteValueSafe(subject);
        writer.WriteValueSafe((byte)facing);
        writer.WriteValueSafe((byte)corner);
        return writer.ToArray();
    }

    private static Transform PhoneCamera(Session session) =>
        Session.BodyCamDrawing(Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo").texture).GetCamera().transform;

    [Fact]
    public void FlipKeyFlipsAndAnnouncesOwnFacingAndTheFarPlayersFacingPicksTheShot()
    {
        using var session = new Session("[Camera]\nMountCameraOnPhone = false\nDefaultFacing = Rear\n");
        session.CallOther();
        FaceTimeManager manager = FaceTimeManager.Instance;
        // Before any flip the lobby hears the facing DefaultFacing gives.
        Assert.Equal((byte)CameraFacing.Rear, LastAnnounced()[8]);

        // A press while typing in chat, and another while the phone is lowered, both leave the
        // facing at Rear.
        session.Local.isTypingChat = true;
        Press(session, Key.F);
        Assert.Equal(CameraFacing.Rear, manager.SelfFacing);
        session.Local.isTypingChat = false;
        session.LocalPhone.ToggleActive(false);
        Press(session, Key.F);
        Assert.Equal(CameraFacing.Rear, manager.SelfFacing);

        session.LocalPhone.ToggleActive(true);
        Press(session, Key.F);
        Assert.Equal(CameraFacing.Front, manager.SelfFacing);
        byte[] announced = LastAnnounced();
        // Subject 0 is the local player's id in this announcement, and byte 8 carries Front.
        Assert.Equal(0UL, System.BitConverter.ToUInt64(announced, 0));
        Assert.Equal((byte)CameraFacing.Front, announced[8]);

        // Our own flip is what the far end sees; this phone still shows the far player's front shot.
        session.Frames();
        Transform eyes = session.Other.gameplayCamera.transform;
        // Being more than 0.3 from the far player's eyes shows the camera is not at their
        // viewpoint.
        Assert.True(Vector3.Distance(PhoneCamera(session).position, eyes.position) > 0.3f);

        // Delivering the far player's Rear facing moves this phone's camera to their viewpoint,
        // matching the position and direction of their eyes.
        NetworkManager.Singleton.StandInTransport.Deliver(1, FacingMessage, FacingPayload(1, CameraFacing.Rear, ScreenCorner.BottomRight));
        session.Frames();

        Transform camera = PhoneCamera(session);
        Assert.True(Vector3.Distance(camera.position, eyes.position) < 0.001f);
        Assert.True(Vector3.Dot(camera.forward, eyes.forward) > 0.999f);

        // Mounted on their handset, the rear camera keeps its place there while they walk.
        session.LocalPhone.HangupButtonPressed();
        session.Config.MountCameraOnPhone.Value = true;
        session.CallOther();
        Transform handset = session.OtherPhone.serverPhoneModel.transform;
        // Each frame the far player moves 0.25 along x, and the camera must follow to within 0.001
        // of a point PhoneLensClearance behind the handset along its forward.
        for (int frame = 0; frame < 3; frame++)
        {
            session.Other.transform.position += new Vector3(0.25f, 0f, 0f);
            session.Frames(1);
            Vector3 lens = handset.position - handset.forward * session.Config.PhoneLensClearance.Value;
            Assert.True(Vector3.Distance(PhoneCamera(session).position, lens) < 0.001f);
        }
    }

    [Fact]
    public void MoveKeyStepsOwnCornerRoundTheRingAndAnnouncesIt()
    {
        using var session = new Session();
        session.CallOther();
        FaceTimeManager manager = FaceTimeManager.Instance;
        // The corner starts at BottomRight.
        Assert.Equal(ScreenCorner.BottomRight, manager.SelfCorner);

        // Each R press steps the corner from BottomRight to BottomLeft, then to TopLeft, and byte
        // 9 of each announcement matches the step.
        Press(session, Key.R);
        Assert.Equal(ScreenCorner.BottomLeft, manager.SelfCorner);
        Assert.Equal((byte)ScreenCorner.BottomLeft, LastAnnounced()[9]);

        Press(session, Key.R);
        Assert.Equal(ScreenCorner.TopLeft, manager.SelfCorner);
        Assert.Equal((byte)ScreenCorner.TopLeft, LastAnnounced()[9]);
    }

    [Fact]
    public void RaisingThePhoneWritesTipsIntoFreeLinesAddingLinesUpToEight()
    {
        using var session = new Session();
        HUDManager hud = HUDManager.Instance;

        session.LocalPhone.ToggleActive(true);
        Assert.Equal(new[] { "Drop : [G]", "Use : [LMB]", "Flip Camera : [F]", "Move Preview : [R]" },
            hud.controlTipLines.Select(line => line.text));

        // No line free: two are added, each one step past the last.
        session.LocalPhone.ToggleActive(true);
        TextMeshProUGUI[] lines = hud.controlTipLines;
        Assert.Equal(6, lines.Length);
        Assert.Equal("Flip Camera : [F]", lines[4].text);
        Assert.Equal("Move Preview : [R]", lines[5].text);
        Assert.Same(lines[3].transform.parent, lines[5].transform.parent);
        Assert.Equal(-88f, lines[4].rectTransform.anchoredPosition.y, 3);
        Assert.Equal(-110f, lines[5].rectTransform.anchoredPosition.y, 3);

        session.LocalPhone.ToggleActive(true);
        session.LocalPhone.ToggleActive(true);
        Assert.Equal(8, hud.controlTipLines.Length);
        Assert.Equal(3, hud.controlTipLines.Count(line => line.text == "Flip Camera : [F]"));
        Assert.Equal("Drop : [G]", hud.controlTipLines[0].text);

        // An unbound key gets no tip.
        foreach (TextMeshProUGUI line in hud.controlTipLines.Skip(2))
        {
            line.text = "";
        }

        // An empty binding override unbinds flip, so its tip is skipped and move takes the first
        // cleared line, index 2.
        Plugin.Keybinds.FlipCamera.ApplyBindingOverride("");
        session.LocalPhone.ToggleActive(true);
        Assert.DoesNotContain(hud.controlTipLines, line => line.text.Contains("Flip Camera"));
        Assert.Equal("Move Preview : [R]", hud.controlTipLines[2].text);
    }

    [Fact]
    public void CallCameraInTheFacilitySuspendsTheCullerUntilHangUp()
    {
        using var session = new Session();
        InteriorOcclusionCuller culler = session.Game.Round.occlusionCuller;
        // Moves the other player far below, to y -120, where the call camera lands in the
        // facility.
        session.Other.transform.position = new Vector3(0f, -120f, 6f);

        session.CallOther();
        // The culler is off as soon as the call connects and back on one frame after hang-up.
        Assert.False(culler.enabled);

        session.LocalPhone.HangupButtonPressed();
        session.Frames();
        Assert.True(culler.enabled);

        // With RenderFacilityDuringCalls off, the same call leaves the culler running.
        session.Config.RenderFacilityDuringCalls.Value = false;
        session.CallOther();
        Assert.True(culler.enabled);
    }
}
