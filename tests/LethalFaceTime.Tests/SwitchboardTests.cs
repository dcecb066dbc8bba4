using System.Linq;
using LethalFaceTime.Runtime;
using Scoops.gameobjects;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J9: the caller view on the switchboard's screen, switched by the knob the mod adds to it.</summary>
public class SwitchboardTests
{
    [Fact]
    public void KnobTogglesTheSharedCallerViewAndTheCubesMoveItsPreviewWhileItShows()
    {
        using var session = new Session();
        session.Frames(2);
        SwitchboardPhone board = session.Game.Switchboard;
        Transform up = board.transform.Find("UpCube"), down = board.transform.Find("DownCube");

        Transform knob = board.transform.Find("LethalFaceTime.MonitorKnob");
        // The knob sits halfway between the two cubes: cubes at local y 0.2 and -0.2 put it at y
        // 0.
        Assert.True(knob.localPosition == (up.localPosition + down.localPosition) * 0.5f);
        MeshRenderer disc = board.transform.Find("LethalFaceTime.MonitorKnobMesh").GetComponent<MeshRenderer>();
        Assert.True(disc.enabled && disc.gameObject.activeInHierarchy);
        Assert.Same(board.transform.Find("SwitchboardMesh").GetComponent<MeshRenderer>().sharedMaterial, disc.sharedMaterial);
        // Assert.Single also checks that the hierarchy dump is logged once in the first two
        // frames, not once per frame.
        Assert.Single(session.Log, line => line == "--- switchboard hierarchy ---");

        var sent = NetworkManager.Singleton.StandInTransport.Sent;
        knob.GetComponent<InteractTrigger>().Interact(session.Local.transform);
        session.Frames(2);
        // A payload byte of 1 means the view is on.
        Assert.Equal(1, sent.Last(m => m.ToClientId == 1 && m.Name == "LethalFaceTime.SwitchboardView").Payload[0]);

        // The board is the answering side here, and the caller's phone is raised, since the second
        // test shows the screen stays blank until that happens.
        session.Call(session.LocalPhone, board);
        session.LocalPhone.ToggleActive(true);
        session.Frames();
        Transform canvas = board.transform.Find("SwitchboardScreen").GetComponentInChildren<Canvas>().transform;
        RawImage feed = canvas.Find("LethalFaceTime.SwitchboardScreen").GetComponent<RawImage>();
        Assert.NotNull(Session.BodyCamDrawing(feed.texture));
        Assert.Equal(ScreenLook.Tint(session.Config, 0f), feed.color);
        RawImage preview = canvas.Find("LethalFaceTime.SwitchboardPreview").GetComponent<RawImage>();
        Assert.NotNull(Session.BodyCamDrawing(preview.texture));
        // An anchor of (1, 0) puts the preview in the canvas's bottom-right corner.
        Assert.Equal(new Vector2(1f, 0f), preview.rectTransform.anchorMin);

        int selected = board.selectedIndex;
        up.GetComponent<InteractTrigger>().Interact(session.Local.transform);
        session.Frames(2);
        // With the view on, Up leaves the selection alone, moves the preview to top right and
        // sends that corner to client 1.
        Assert.Equal(selected, board.selectedIndex);
        Assert.Equal(new Vector2(1f, 1f), preview.rectTransform.anchorMin);
        Assert.Equal((byte)ScreenCorner.TopRight, sent.Last(m => m.ToClientId == 1 && m.Name == "LethalFaceTime.SwitchboardCorner").Payload[0]);

        knob.GetComponent<InteractTrigger>().Interact(session.Local.transform);
        session.Frames(2);
        Assert.Equal(0, sent.Last(m => m.ToClientId == 1 && m.Name == "LethalFaceTime.SwitchboardView").Payload[0]);
        // Turning the view off removes the screen image rather than hiding it, and Down goes back
        // to changing the selection.
        Assert.Null(canvas.Find("LethalFaceTime.SwitchboardScreen"));
        down.GetComponent<InteractTrigger>().Interact(session.Local.transform);
        Assert.NotEqual(selected, board.selectedIndex);

        knob.GetComponent<InteractTrigger>().Interact(session.Local.transform);
        session.Frames(2);
        var order = Enumerable.Range(0, canvas.childCount).Select(i => canvas.GetChild(i).name).ToList();
        // Later siblings draw over earlier ones on a Unity canvas, so the rebuilt preview must
        // come after the last screen image to stay visible; the failure message lists the order.
        Assert.True(order.FindIndex(name => name.StartsWith("LethalFaceTime.SwitchboardPreview"))
            > order.FindLastIndex(name => name.StartsWith("LethalFaceTime.SwitchboardScreen")), string.Join(", ", order));
    }

    [Fact]
    public void ViewFollowsTheLobbyAndShowsACallerOnlyWhileTheirPhoneIsOpen()
    {
        // Two other players give a second client, so a relayed message can be seen.
        using var session = new Session(otherPlayers: 2);
        session.Frames(2);
        SwitchboardPhone board = session.Game.Switchboard;
        var transport = NetworkManager.Singleton.StandInTransport;

        transport.Deliver(1, "LethalFaceTime.SwitchboardView", new byte[] { 1 });
        // A view-on message delivered from client 1 is passed on to client 2.
        Assert.Contains(transport.Sent, m => m.ToClientId == 2 && m.Name == "LethalFaceTime.SwitchboardView" && m.Payload[0] == 1);

        session.Call(session.OtherPhone, board);
        Transform canvas = board.transform.Find("SwitchboardScreen").GetComponentInChildren<Canvas>().transform;
        // The call is answered but the caller's phone is down, so the screen has no texture and
        // the preview is absent or blank.
        Assert.Null(canvas.Find("LethalFaceTime.SwitchboardScreen").GetComponent<RawImage>().texture);
        Assert.Null(canvas.Find("LethalFaceTime.SwitchboardPreview")?.GetComponent<RawImage>().texture);
        int selected = board.selectedIndex;
        board.transform.Find("UpCube").GetComponent<InteractTrigger>().Interact(session.Local.transform);
        // No preview is showing, so Up still changes the selection.
        Assert.NotEqual(selected, board.selectedIndex);

        session.OtherPhone.ToggleActive(true);
        session.Frames();
        // Raising the phone gives both images a texture, and the screen's comes from a live body
        // cam.
        Assert.NotNull(Session.BodyCamDrawing(canvas.Find("LethalFaceTime.SwitchboardScreen").GetComponent<RawImage>().texture));
        Assert.NotNull(canvas.Find("LethalFaceTime.SwitchboardPreview").GetComponent<RawImage>().texture);
    }
}
