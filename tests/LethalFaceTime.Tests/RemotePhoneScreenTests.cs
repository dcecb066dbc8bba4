/*
 * Checks what the local player sees on another player's handset while that player is on a call
 * with a third player. OtherOnACall places that call, raises the other player's phone and delivers
 * their facing message with a chosen corner, then runs frames so the remote screen can appear. The
 * remote video and preview images are then checked against the Bodycam upgrade gate and the
 * announced corner. They are also checked against a shut or unseen phone, the
 * ShowOtherPlayersPhoneScreens setting, the player leaving control, and hang-up.
 */
using GameNetcodeStuff;
using Scoops.misc;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J10: another player's handset, seen in third person, shows their call.</summary>
public class RemotePhoneScreenTests
{
    /// <summary>Other calls the third player, raises their phone, and announces the corner of their own preview.</summary>
    private static (PlayerPhone phone, PlayerControllerB far) OtherOnACall(Session session, ScreenCorner corner)
    {
        PlayerControllerB far = session.Game.Players[2];
        session.Call(session.OtherPhone, session.Game.PhoneOf(far));
        session.OtherPhone.ToggleActive(true);
        // Same 10-byte layout as the plug-in's facing message: an 8-byte client id, a facing byte
        // and a corner byte.
        var facing = new FastBufferWriter(10, Unity.Collections.Allocator.Temp);
        facing.WriteValueSafe(session.Other.actualClientId);
        facing.WriteValueSafe((byte)CameraFacing.Front);
        facing.WriteValueSafe((byte)corner);
        NetworkManager.Singleton.StandInTransport.Deliver(1, "LethalFaceTime.Facing", facing.ToArray());
        session.Frames(40);
        return (session.OtherPhone, far);
    }

    private static RawImage Video(PlayerPhone phone) => Session.Image(phone, "LethalFaceTime.RemotePhoneVideo", false);

    private static RawImage Preview(PlayerPhone phone) => Session.Image(phone, "LethalFaceTime.RemotePhonePreview", false);

    [Fact]
    public void AnOpenPhoneInViewShowsTheFarEndAndTheOwnPreviewInTheAnnouncedCorner()
    {
        using var session = new Session("[Compatibility]\nRequireBodyCamShipUpgrade = true\n", otherPlayers: 2);
        (PlayerPhone phone, PlayerControllerB far) = OtherOnACall(session, ScreenCorner.TopLeft);
        Assert.Empty(Session.BodyCams);
        Assert.Null(Video(phone));
        // While the upgrade gate holds, no body camera or image exists and the waiting message is
        // logged exactly once.
        Assert.Single(session.Log, line => line.StartsWith("Other players' phone screens are waiting on the ship's Bodycam upgrade"));

        session.Game.PlaceShipUpgrade("Bodycam");
        session.Frames(2);
        Transform farCamera = Session.BodyCamDrawing(Video(phone).texture).GetCamera().transform;
        // Both feeds come from cameras within 1.5 of the right head: the far player's for the
        // video and the handset owner's for the preview, which is anchored top-left as announced.
        Assert.True(Vector3.Distance(farCamera.position, far.playerGlobalHead.position) < 1.5f);
        Transform ownCamera = Session.BodyCamDrawing(Preview(phone).texture).GetCamera().transform;
        Assert.True(Vector3.Distance(ownCamera.position, session.Other.playerGlobalHead.position) < 1.5f);
        Assert.Equal(new Vector2(0f, 1f), Preview(phone).rectTransform.anchorMin);
    }

    [Fact]
    public void NothingIsDrawnForAShutOrUnseenPhoneAndTheScreenGoesOnHangUpLeaveOrWhenSwitchedOff()
    {
        using var session = new Session(otherPlayers: 2);
        (PlayerPhone phone, _) = OtherOnACall(session, ScreenCorner.BottomRight);
        Assert.NotNull(Video(phone).texture);

        // Shutting the phone clears both textures; later, turning the local player 180 degrees
        // away clears the video texture while the image itself stays.
        phone.ToggleActive(false);
        session.Frames(2);
        Assert.Null(Video(phone).texture);
        Assert.Null(Preview(phone).texture);

        phone.ToggleActive(true);
        session.Local.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        session.Frames(2);
        Assert.Null(Video(phone).texture);

        session.Local.transform.rotation = Quaternion.identity;
        session.Frames(2);
        Assert.NotNull(Video(phone).texture);

        // Switching the setting off removes the images entirely, not just their textures, and
        // switching it back on restores them.
        session.Config.ShowOtherPlayersPhoneScreens.Value = false;
        session.Frames(2);
        Assert.Null(Video(phone));
        Assert.Null(Preview(phone));

        session.Config.ShowOtherPlayersPhoneScreens.Value = true;
        session.Frames(40);
        Assert.NotNull(Video(phone).texture);

        // A player no longer under control loses the screen, and it returns once they are back in
        // control.
        session.Other.isPlayerControlled = false;
        session.Frames(40);
        Assert.Null(Video(phone));

        session.Other.isPlayerControlled = true;
        session.Frames(40);
        Assert.NotNull(Video(phone).texture);

        // Hang-up removes both images.
        phone.HangupButtonPressed();
        session.Frames(40);
        Assert.Null(Video(phone));
        Assert.Null(Preview(phone));
    }
}
