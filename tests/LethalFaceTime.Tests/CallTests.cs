/*
 * Drives a phone call end to end through a Session and checks what the local handset's screen
 * shows. Each test places a call with CallOther, finds the video or preview RawImage on the phone
 * canvas by name, and traces its texture back to the body camera drawing it. Lowering, raising and
 * hanging up the phone are then checked for how that camera is disabled, blanked or removed, and
 * for how the hidden call widgets return. Config values are checked for how they set the image's
 * size, corner, colour and layout.
 */
using HarmonyLib;
using OpenBodyCams;
using Scoops.misc;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.UI;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J3 video call and J7 self-view from the plug-in, and the teardown and screen rules they rest on.</summary>
public class CallTests
{
    /// <summary>
    /// Looks the call video up by name each time it is called, so the assertions after hang-up read
    /// the image as it is then.
    /// </summary>
    private static RawImage Video(Session session) => Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo");

    /// <summary>
    /// Finds a named child under the canvas path; Unity's Find returns null for a missing path, so
    /// a renamed widget fails with a null reference rather than a clean assertion.
    /// </summary>
    private static GameObject Widget(PlayerPhone phone, string name) =>
        phone.localPhoneModel.transform.Find("LocalPhoneModel/PhoneTop/PhoneCanvas/" + name).gameObject;

    /// <summary>
    /// Reads the private left-arm rig field through reflection to get its weight: 1 while the body
    /// holds the phone and 0 after hang-up.
    /// </summary>
    private static float ArmWeight(PlayerPhone phone) =>
        ((ChainIKConstraint)AccessTools.Field(typeof(PlayerPhone), "serverLeftArmRig").GetValue(phone)).weight;

    /// <summary>
    /// Unity's == on Vector2 already allows a tiny tolerance, so layout values such as 22.5 compare
    /// without an explicit margin, and the message prints both vectors on failure.
    /// </summary>
    private static void Near(Vector2 expected, Vector2 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");

    [Fact]
    public void ACallToAnotherPlayerShowsTheirFaceOnTheRaisedHandset()
    {
        using var session = new Session();
        PlayerPhone phone = session.LocalPhone;
        // The game's own call widgets: hidden while the video covers the screen, and expected back
        // after hang-up.
        string[] widgets = { "DialingNumber", "PhoneState", "PersonalNumber", "Ring", "ConnectionHigh" };

        session.CallOther();

        RawImage video = Video(session);
        Assert.Same(phone.localPhoneModel.transform.Find("LocalPhoneModel/PhoneTop/PhoneCanvas"), video.transform.parent);
        Assert.True(video.enabled);
        BodyCamComponent bodyCam = Session.BodyCamDrawing(video.texture);
        Transform lens = bodyCam.GetCamera().transform;
        Transform face = session.Other.playerGlobalHead;
        Vector3 toFace = face.position - lens.position;
        // Three checks pin the shot: the lens is on the side the other player faces (dot above
        // 0.2), under 1 unit from the head, and aimed at it to within about 18 degrees (dot above
        // 0.95).
        Assert.True(Vector3.Dot(-toFace, session.Other.transform.forward) > 0.2f, "the lens is in front of the face");
        Assert.True(toFace.magnitude < 1f);
        Assert.True(Vector3.Dot(lens.forward, toFace.normalized) > 0.95f, "the lens looks back at the face");
        Assert.All(widgets, name => Assert.False(Widget(phone, name).activeSelf));

        // Lowering the phone must both disable the camera and blank it, with two frames given for
        // the change.
        phone.ToggleActive(false);
        session.Frames(2);
        Assert.False(bodyCam.enabled);
        Assert.True(bodyCam.IsBlanked);

        phone.ToggleActive(true);
        session.Frames(2);
        Assert.True(bodyCam.enabled);
        phone.HangupButtonPressed();
        session.Frames();

        // Under the default teardown the camera stays registered after hang-up but is off and
        // blank, while the screen image loses its texture.
        Assert.Contains(bodyCam, Session.BodyCams);
        Assert.False(bodyCam.enabled);
        Assert.True(bodyCam.IsBlanked);
        Assert.Null(Video(session).texture);
        Assert.All(widgets, name => Assert.True(Widget(phone, name).activeSelf));
    }

    [Fact]
    public void TheSelfViewSitsInTheConfiguredCornerWhileTheBodyHoldsItsPhone()
    {
        using var session = new Session(
            "[Preview]\nPreviewCorner = TopLeft\nPreviewSize = 0.4\nPreviewMargin = 0.05\nPreviewResolutionHeight = 60\nPreviewFramerate = 10\n");
        PlayerPhone phone = session.LocalPhone;

        session.CallOther();

        RawImage preview = Session.Image(phone, "LethalFaceTime.PhonePreview");
        Assert.True(preview.enabled);
        Near(new Vector2(0f, 1f), preview.rectTransform.anchorMin);
        // 0.4 of the 90-wide screen at the feed's 4:3, its centre half the box plus the margin in from the corner.
        Near(new Vector2(36f, 27f), preview.rectTransform.sizeDelta);
        // Worked: half of the 36 width is 18, plus 0.05 of 90 is 4.5, giving 22.5 in from the left
        // edge; y is the same 22.5, measured downward from the top.
        Near(new Vector2(22.5f, -22.5f), preview.rectTransform.anchoredPosition);
        // PreviewResolutionHeight 60 and PreviewFramerate 10 reach the preview texture and the
        // body camera drawing it.
        Assert.Equal(60, preview.texture.height);
        Assert.Equal(10f, Session.BodyCamDrawing(preview.texture).Framerate);
        // During the call the body is posed holding the phone, with full arm-rig weight and the
        // server-side model shown; hang-up undoes both.
        Assert.Equal(1f, ArmWeight(phone));
        Assert.True(phone.serverPhoneModel.activeSelf);

        phone.HangupButtonPressed();
        session.Frames();

        Assert.Null(Session.Image(phone, "LethalFaceTime.PhonePreview").texture);
        Assert.Equal(0f, ArmWeight(phone));
        Assert.False(phone.serverPhoneModel.activeSelf);
    }

    [Fact]
    public void HangingUpTearsTheCameraDownAsTeardownBehaviourSays()
    {
        using var session = new Session("[Performance]\nTeardownBehaviour = DisableThenDestroyWhenIdle\nIdleKeepAliveSeconds = 2\n");
        // Each mode below is checked on a fresh call: dial, take the camera drawing the video,
        // hang up.
        BodyCamComponent CallAndHangUp()
        {
            session.CallOther();
            BodyCamComponent camera = Session.BodyCamDrawing(Video(session).texture);
            session.LocalPhone.HangupButtonPressed();
            return camera;
        }

        // DisableThenDestroyWhenIdle with a 2-second keep-alive: after 60 frames the camera is
        // still registered but disabled, and after 70 more it is gone.
        BodyCamComponent idle = CallAndHangUp();
        session.Frames(60);
        Assert.Contains(idle, Session.BodyCams);
        Assert.False(idle.enabled);
        session.Frames(70);
        Assert.DoesNotContain(idle, Session.BodyCams);

        // Settings are read live: DestroyImmediately removes the camera within the hang-up call
        // itself, with no frames run.
        session.Config.TeardownBehaviour.Value = TeardownMode.DestroyImmediately;
        Assert.DoesNotContain(CallAndHangUp(), Session.BodyCams);

        // Keep leaves the camera fully running after hang-up: enabled, not blanked, and its Unity
        // camera still on.
        session.Config.TeardownBehaviour.Value = TeardownMode.Keep;
        BodyCamComponent kept = CallAndHangUp();
        session.Frames();
        Assert.True(kept.enabled);
        Assert.False(kept.IsBlanked);
        Assert.True(kept.GetCamera().enabled);
    }

    [Fact]
    public void TheScreenRestoresOnlyItsOwnWidgetsFitsTheFeedAndDarkensWithInterference()
    {
        using var session = new Session();
        PlayerPhone phone = session.LocalPhone;
        // Silent starts inactive, and the last assertion checks that hang-up leaves it that way,
        // so only widgets the call hid are restored.
        Assert.False(Widget(phone, "Silent").activeSelf);

        session.CallOther();

        RawImage video = Video(session);
        Assert.False(Widget(phone, "Ring").activeSelf);
        // The 256x192 feed fitted inside the 90x160 portrait screen.
        Near(new Vector2(0.5f, 0.5f), video.rectTransform.anchorMin);
        // Worked: 256x192 is 4:3, so at the full 90 width the height is 90 × 192 / 256 = 67.5,
        // inside the 160 height.
        Near(new Vector2(90f, 67.5f), video.rectTransform.sizeDelta);
        Color clean = video.color;

        // Interference 0.5 scales red, green and blue by 0.5 and leaves alpha unchanged.
        phone.interference = 0.5f;
        session.Frames(2);
        Assert.True(new Color(clean.r * 0.5f, clean.g * 0.5f, clean.b * 0.5f, clean.a) == video.color, "half the signal, half the light");

        // With both options off, the colour returns to the clean value and the image stretches
        // over the whole canvas: anchors 0 to 1 and zero offsets.
        session.Config.InterferenceDegradesVideo.Value = false;
        session.Config.LetterboxPhoneVideo.Value = false;
        session.Frames(2);
        Assert.True(clean == video.color);
        Near(Vector2.zero, video.rectTransform.anchorMin);
        Near(Vector2.one, video.rectTransform.anchorMax);
        Near(Vector2.zero, video.rectTransform.offsetMin);

        // No frames run here, so the widgets must come back within the hang-up call itself.
        phone.HangupButtonPressed();

        Assert.True(Widget(phone, "Ring").activeSelf);
        Assert.False(Widget(phone, "Silent").activeSelf);
    }

    [Fact]
    public void TheVideoLayerKeepsItsFitThroughALateFeedAndAReattach()
    {
        using var session = new Session();
        Canvas canvas = session.LocalPhone.localPhoneModel.transform.Find("LocalPhoneModel/PhoneTop/PhoneCanvas").GetComponent<Canvas>();
        // VideoLayer is driven directly on the phone's canvas, with no call placed.
        var layer = new LethalFaceTime.Runtime.VideoLayer();

        // Fitted before the feed arrives: the 256x192 feed letterboxes itself when it comes.
        Assert.True(layer.TryAttach(canvas, "Fit", false));
        // FitAspect is set before any texture exists, and SetTexture then applies the 90 by 67.5
        // fit for 256x192.
        layer.FitAspect(true);
        layer.SetTexture(new Texture2D(256, 192));
        Near(new Vector2(90f, 67.5f), layer.Rect.sizeDelta);

        // A corner given while detached holds once attached.
        layer.Detach();
        // A corner set while detached is stored and applied on the next TryAttach: anchors (0, 1)
        // and 0.4 × 90 = 36 on each side.
        layer.PlaceInCorner(LethalFaceTime.ScreenCorner.TopLeft, 0.4f, 0.05f);
        Assert.True(layer.TryAttach(canvas, "Fit", false));
        Near(new Vector2(0f, 1f), layer.Rect.anchorMin);
        Near(new Vector2(36f, 36f), layer.Rect.sizeDelta);
    }

    [Fact]
    public void TheBodycamUpgradeGatesTheVideoAndTheHeldHandsetStaysOutOfIt()
    {
        // With the upgrade required but not placed, the call gets neither a video texture nor any
        // body camera; Video may return null, hence the ?. operator.
        using var session = new Session("[Compatibility]\nRequireBodyCamShipUpgrade = true\n");

        session.CallOther();
        Assert.Null(Video(session)?.texture);
        Assert.Empty(Session.BodyCams);

        // Placing the upgrade mid-call brings the video up after a frame, without redialling.
        session.Game.PlaceShipUpgrade("Bodycam");
        session.Frames();

        Camera lens = Session.BodyCamDrawing(Video(session).texture).GetCamera();
        int handsetLayer = session.LocalPhone.localPhoneModel.layer;
        // The call camera's culling mask clears the handset's layer bit while the gameplay camera
        // keeps it, so the held phone is left out of the call feed only.
        Assert.Equal(0, lens.cullingMask & (1 << handsetLayer));
        Assert.NotEqual(0, session.Local.gameplayCamera.cullingMask & (1 << handsetLayer));
    }
}
