/*
 * Checks where PhoneCameraRig places its camera for each kind of far end, both through a full
 * Session call and by aiming the rig directly. Expected positions are rebuilt from config values
 * and Lens.DistanceToFit, so any change to those formulas shows up as a position mismatch. Player
 * targets are covered in mounted, rear and front modes, switchboard and creature targets by their
 * size, and the rig's cached size measurement by when it is and is not refreshed.
 */
using LethalFaceTime.Bridges;
using LethalFaceTime.Runtime;
using Scoops.misc;
using UnityEngine;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J4 non-player far ends from the plug-in, and where PhoneCameraRig stands its camera.</summary>
public class FramingTests
{
    /// <summary>What SubjectFraming 1 fills of the view; PhoneCameraRig's own fill.</summary>
    private const float Fill = 0.8f;

    /// <summary>
    /// Compares by straight-line distance: 0.02 by default, with direction checks passing 0.01 and
    /// handset checks 0.001.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected + " got " + actual);

    [Fact]
    public void SwitchboardAndCreatureCallsAreFramedByTheirSizeAndHiddenWhenNonPlayerVideoIsOff()
    {
        using var session = new Session();
        session.Config.SubjectFraming.Value = 1.5f;
        session.Config.SwitchboardScreenOffset.Value = 0.5f;
        session.Config.ShowVideoForNonPlayerCallers.Value = false;

        // With ShowVideoForNonPlayerCallers off, a switchboard call on a raised phone creates no
        // video image at all.
        session.Call(session.LocalPhone, session.Game.Switchboard);
        session.LocalPhone.ToggleActive(true);
        session.Frames();
        Assert.Null(Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo"));

        // Turning the option on mid-call brings the video up after a frame.
        session.Config.ShowVideoForNonPlayerCallers.Value = true;
        session.Frames();
        Camera camera = Session.BodyCamDrawing(Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo").texture).GetCamera();
        Transform screen = session.Game.Switchboard.transform.Find("SwitchboardScreen");
        Vector3 cabinet = session.Game.Switchboard.transform.Find("SwitchboardMesh").GetComponent<Renderer>().bounds.size;
        // Expected stand-off: fit the cabinet's renderer bounds at Fill, scale by SubjectFraming
        // 1.5, then add SwitchboardScreenOffset 0.5; the camera stands that far out along the
        // screen's forward and looks back along -forward.
        float distance = new Lens(camera).DistanceToFit(cabinet, Fill) * 1.5f + 0.5f;
        Near(screen.position + screen.forward * distance, camera.transform.position);
        Near(-screen.forward, camera.transform.forward, 0.01f);

        session.LocalPhone.HangupButtonPressed();
        session.Frames();
        GameObject creature = session.Game.AddCreature("Lootbug", new Vector3(-6f, 0f, 2f), new Vector3(0.6f, 0.5f, 0.9f));
        session.Call(session.LocalPhone, creature.GetComponentInChildren<PhoneBehavior>());

        // The creature's centre is half its 0.5 height, 0.25, above its origin; only the 1.5
        // framing applies here, with no screen offset, and the camera looks from the creature's
        // front at that centre.
        Vector3 centre = creature.transform.position + new Vector3(0f, 0.25f, 0f);
        distance = new Lens(camera).DistanceToFit(new Vector3(0.6f, 0.5f, 0.9f), Fill) * 1.5f;
        Near(centre + creature.transform.forward * distance, camera.transform.position);
        Near((centre - camera.transform.position).normalized, camera.transform.forward, 0.01f);
        // The log line naming the creature confirms the connection.
        Assert.Contains("FaceTime call connected to Lootbug.", session.Log);
    }

    [Fact]
    public void PlayerShotIsMountedOnTheHandsetOrElseRearPointOfViewOrFrontFacingThem()
    {
        using var session = new Session();
        using var rig = new PhoneCameraRig(session.Config);
        CallTarget target = LethalPhonesBridge.ResolveTarget(session.OtherPhone);
        Transform handset = session.OtherPhone.serverPhoneModel.transform;
        Transform head = session.Other.playerGlobalHead;
        Transform look = session.Other.gameplayCamera.transform;
        Lens lens = new Lens(null);

        // Aim returns false when there is no target.
        Assert.False(rig.Aim(CallTarget.None, lens));

        Assert.True(rig.Aim(target, lens));
        Assert.True(rig.IsMounted);
        // Mounted: the lens sits PhoneLensClearance ahead of the handset along its forward and
        // faces that way; setting RearFacing is checked only for turning it to -forward.
        Near(handset.position + handset.forward * session.Config.PhoneLensClearance.Value, rig.Anchor.position, 0.001f);
        Near(handset.forward, rig.Anchor.forward, 0.001f);
        rig.RearFacing = true;
        rig.Aim(target, lens);
        Near(-handset.forward, rig.Anchor.forward, 0.001f);

        session.Config.MountCameraOnPhone.Value = false;
        Assert.True(rig.Aim(target, lens));
        Assert.False(rig.IsMounted);
        // Unmounted and rear-facing: the camera takes the far player's view, RearForwardOffset
        // ahead of their eyes and facing where they look.
        Near(look.position + look.forward * session.Config.RearForwardOffset.Value, rig.Anchor.position, 0.001f);
        Near(look.forward, rig.Anchor.forward, 0.001f);

        rig.RearFacing = false;
        Assert.True(rig.Aim(target, lens));
        Assert.False(rig.IsMounted);
        Vector3 fromHead = rig.Anchor.position - head.position;
        // Front-facing: the camera stands about FrontDistance from the head (0.05 short to 0.15
        // over), on the side the player faces (dot above 0.3), and aims straight back at the head.
        Assert.InRange(fromHead.magnitude, session.Config.FrontDistance.Value - 0.05f, session.Config.FrontDistance.Value + 0.15f);
        Assert.True(Vector3.Dot(fromHead.normalized, session.Other.transform.forward) > 0.3f);
        Near(-fromHead.normalized, rig.Anchor.forward, 0.001f);
    }

    [Fact]
    public void NonPlayerStandOffGrowsWithSizeAndIsMeasuredOnceUntilInvalidated()
    {
        using var session = new Session();
        using var rig = new PhoneCameraRig(session.Config);
        GameObject small = session.Game.AddCreature("Small", new Vector3(10f, 0f, 0f), new Vector3(0.4f, 0.4f, 0.4f));
        GameObject big = session.Game.AddCreature("Big", new Vector3(-10f, 0f, 0f), new Vector3(2f, 3f, 2f));
        Lens lens = new Lens(null);

        // Aims at the creature's phone and returns the camera's distance from the creature's
        // origin; every creature shot must be unmounted.
        float StandOff(GameObject creature)
        {
            Assert.True(rig.Aim(LethalPhonesBridge.ResolveTarget(creature.GetComponentInChildren<PhoneBehavior>()), lens));
            Assert.False(rig.IsMounted);
            return Vector3.Distance(rig.Anchor.position, creature.transform.position);
        }

        float smallDistance = StandOff(small);
        float bigDistance = StandOff(big);
        // The big creature is 5 to 7.5 times the small one's size, so it must stand more than
        // three times farther off.
        Assert.True(bigDistance > smallDistance * 3f);

        // The measurement is cached: growing the small creature's bounds to 2 units leaves its
        // stand-off unchanged to three decimals until InvalidateMeasurement runs, after which the
        // stand-off more than doubles.
        StandOff(small);
        small.GetComponent<Renderer>().localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));
        Assert.Equal(smallDistance, StandOff(small), 3);
        rig.InvalidateMeasurement();
        Assert.True(StandOff(small) > smallDistance * 2f);

        // A hidden part is left out of the measurement.
        GameObject hidden = new GameObject("Hidden");
        hidden.transform.SetParent(big.transform, false);
        hidden.AddComponent<MeshRenderer>();
        hidden.SetActive(false);
        Assert.Equal(bigDistance, StandOff(big), 3);
    }
}
