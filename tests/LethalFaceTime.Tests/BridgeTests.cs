/*
 * Exercises the LethalPhones bridge against a simulated game session, in which Mirage voices are
 * marked by an AudioStream component and FaceTime events are watched through static subscriptions.
 * Each test builds its own disposable Session, drives it frame by frame, and checks the spatial
 * blend of audio sources, the event payloads, the call snapshots and the resolved call targets.
 * Private phone state is read through reflection, so these tests depend on the field name
 * "_storages" staying unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LethalFaceTime.Bridges;
using Mirage.Unity;
using Scoops.misc;
using Scoops.service;
using UnityEngine;
using Xunit;

namespace LethalFaceTime.Tests;

/// <summary>J12 Mirage voices and J13 events from the plug-in, and what the LethalPhones bridge decides.</summary>
public class BridgeTests
{
    /// <summary>The storage LethalPhones keeps for a source it relays on this phone, or null.</summary>
    private static AudioSourceStorage Storage(PhoneBehavior phone, AudioSource source)
    {
        // Reflection is used because the per-source storage dictionary is private to
        // PhoneBehavior; a source the phone does not relay yields null rather than throwing.
        var storages = (Dictionary<AudioSource, AudioSourceStorage>)typeof(PhoneBehavior)
            .GetField("_storages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(phone);
        return storages.TryGetValue(source, out AudioSourceStorage storage) ? storage : null;
    }

    /// <summary>
    /// Every voice starts fully 3D (blend 1), so any later blend of 0 must come from the phone
    /// relaying it. Only voices built with mimic set get an AudioStream bound to their source,
    /// which is what separates a Mirage voice from a plain one here.
    /// </summary>
    private static AudioSource Voice(string name, Vector3 position, bool mimic)
    {
        var voice = new GameObject(name);
        voice.transform.position = position;
        var source = voice.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        if (mimic)
        {
            voice.AddComponent<AudioStream>().AudioSource = source;
        }
        return source;
    }

    [Fact]
    public void NearMimicVoiceKeepsPlayingWhereItStandsAndIsReleasedWithHysteresis()
    {
        using var session = new Session();
        session.CallOther();
        AudioSource mimic = Voice("MaskedVoice", new Vector3(0f, 1.7f, 5f), true);
        AudioSource plain = Voice("Radio", new Vector3(1f, 1.7f, 5f), false);
        // Two frames are stepped so the phone has a chance to pick up both new sources before
        // anything is checked.
        session.Frames(2);

        // The mimic voice is tracked, yet with every position left null and its blend still 1, so
        // it keeps playing where it stands, while the plain source beside it is flattened to 0.
        AudioSourceStorage storage = Storage(session.LocalPhone, mimic);
        Assert.NotNull(storage);
        Assert.Null(storage.recordPos);
        Assert.Null(storage.playPos);
        Assert.Null(storage.listenerPos);
        Assert.Equal(1f, mimic.spatialBlend);
        Assert.Equal(0f, plain.spatialBlend);

        // Moves the mimic voice along z only, waits two frames, and checks the blend that results,
        // so each call below is one step of a distance walk.
        void At(float metresFromHead, float expectedBlend)
        {
            mimic.transform.position = new Vector3(0f, 1.7f, metresFromHead);
            session.Frames(2);
            Assert.Equal(expectedBlend, mimic.spatialBlend);
        }

        // Hysteresis trace: at 21 m the voice stays 3D, at 23 m it is released to 0, and moving
        // back to 21 m keeps it at 0. Only at 5 m does it become 3D again, so the release and
        // recapture distances differ.
        At(21f, 1f);
        At(23f, 0f);
        At(21f, 0f);
        At(5f, 1f);

        // With the option turned off, the near mimic voice is handled like any other relayed
        // source: its blend drops to 0 and a record position is stored.
        session.Config.MimicVoiceKeepsProximity.Value = false;
        session.Frames(2);
        Assert.Equal(0f, mimic.spatialBlend);
        Assert.NotNull(Storage(session.LocalPhone, mimic).recordPos);
    }

    [Fact]
    public void SubscribersHearConnectedTextureAndEndedOnceEvenPastAThrowingOne()
    {
        using var session = new Session();
        var connected = new List<CallConnectedInfo>();
        var textures = new List<RenderTexture>();
        var ended = new List<PlayerPhone>();
        // Subscribed before the recording handler, so the test shows that an exception from one
        // subscriber neither stops later subscribers nor escapes the call.
        Action<CallConnectedInfo> thrower = _ => throw new InvalidOperationException("subscriber fault");
        Action<CallConnectedInfo> onConnected = connected.Add;
        Action<RenderTexture> onTexture = textures.Add;
        Action<PlayerPhone> onEnded = ended.Add;
        FaceTimeEvents.CallConnected += thrower;
        FaceTimeEvents.CallConnected += onConnected;
        FaceTimeEvents.VideoTextureChanged += onTexture;
        FaceTimeEvents.CallEnded += onEnded;
        try
        {
            session.CallOther();

            CallConnectedInfo info = Assert.Single(connected);
            Assert.Same(session.LocalPhone, info.LocalPhone);
            Assert.Same(session.OtherPhone, info.RemotePhone);
            Assert.Equal(session.OtherPhone.phoneNumber, info.RemoteNumber);
            Assert.True(info.RemoteIsPlayer);
            // The texture sent to subscribers must be the same object that the phone's PhoneVideo
            // image shows.
            Assert.Same(Session.Image(session.LocalPhone, "LethalFaceTime.PhoneVideo").texture, Assert.Single(textures));
            Assert.Contains(session.Log, line => line.Contains("A CallConnected subscriber threw"));
            Assert.Empty(ended);

            session.LocalPhone.HangupButtonPressed();
            session.Frames();
            Assert.Same(session.LocalPhone, Assert.Single(ended));
            // Hanging up raises CallEnded once with the local phone and does not raise
            // CallConnected again.
            Assert.Single(connected);
        }
        finally
        {
            // The events are static, so the handlers are removed in finally to keep them from
            // leaking into other tests even after a failed assert.
            FaceTimeEvents.CallConnected -= thrower;
            FaceTimeEvents.CallConnected -= onConnected;
            FaceTimeEvents.VideoTextureChanged -= onTexture;
            FaceTimeEvents.CallEnded -= onEnded;
        }
    }

    [Fact]
    public void ReadCallIsConnectedOnlyOnceAnsweredWithOneIdentityPerCall()
    {
        using var session = new Session();
        Assert.False(LethalPhonesBridge.ReadCall(session.LocalPhone).IsConnected);

        session.LocalPhone.CallNumber(session.OtherPhone.phoneNumber);
        session.Frames(2);
        // An outgoing call that is still ringing does not count as connected.
        Assert.False(LethalPhonesBridge.ReadCall(session.LocalPhone).IsConnected);

        session.OtherPhone.CallButtonPressed();
        session.Frames();
        CallSnapshot first = LethalPhonesBridge.ReadCall(session.LocalPhone);
        Assert.True(first.IsConnected);
        Assert.Same(session.OtherPhone, first.RemotePhone);
        Assert.Equal(session.OtherPhone.phoneNumber, first.RemoteNumber);
        // An Identity of 0 means no call, so a connected call must carry a nonzero value that
        // stays the same across frames and changes for each new call.
        Assert.NotEqual(0UL, first.Identity);
        session.Frames();
        Assert.Equal(first.Identity, LethalPhonesBridge.ReadCall(session.LocalPhone).Identity);

        session.LocalPhone.HangupButtonPressed();
        session.Frames();
        CallSnapshot idle = LethalPhonesBridge.ReadCall(session.LocalPhone);
        Assert.False(idle.IsConnected);
        Assert.Equal(0UL, idle.Identity);

        session.Call(session.LocalPhone, session.OtherPhone);
        CallSnapshot second = LethalPhonesBridge.ReadCall(session.LocalPhone);
        Assert.True(second.IsConnected);
        Assert.NotEqual(0UL, second.Identity);
        Assert.NotEqual(first.Identity, second.Identity);
    }

    [Fact]
    public void ResolveTargetTellsPlayersSwitchboardAndCreaturesApart()
    {
        using var session = new Session();
        GameObject creature = session.Game.AddCreature("Masked", new Vector3(3f, 0f, 3f), new Vector3(0.6f, 2f, 0.6f));

        CallTarget player = LethalPhonesBridge.ResolveTarget(session.OtherPhone);
        Assert.True(player.IsPlayer);
        Assert.Same(session.Other, player.Player);
        Assert.Same(session.OtherPhone.serverPhoneModel.transform, player.PhoneModel);

        // The switchboard is a valid target that is not a player, and its Root is its own
        // transform.
        CallTarget switchboard = LethalPhonesBridge.ResolveTarget(session.Game.Switchboard);
        Assert.True(switchboard.IsValid);
        Assert.False(switchboard.IsPlayer);
        Assert.Same(session.Game.Switchboard.transform, switchboard.Root);

        // A phone held by a creature resolves to the creature's root object, not to the phone.
        CallTarget holder = LethalPhonesBridge.ResolveTarget(creature.GetComponentInChildren<PhoneBehavior>());
        Assert.False(holder.IsPlayer);
        Assert.Same(creature.transform, holder.Root);

        Assert.False(LethalPhonesBridge.ResolveTarget(null).IsValid);
    }

    [Fact]
    public void WithoutALocalPhoneNoCallStartsAndALiveOneEnds()
    {
        using var session = new Session();
        PlayerPhone phone = session.LocalPhone;
        // Clearing the handler's local phone simulates a client that has no phone of its own.
        PhoneNetworkHandler.Instance.localPhone = null;
        Assert.Null(LethalPhonesBridge.GetLocalPhone());

        session.Call(phone, session.OtherPhone);
        Assert.DoesNotContain(session.Log, line => line.StartsWith("FaceTime call connected"));

        PhoneNetworkHandler.Instance.localPhone = phone;
        // Once the phone is restored, the call already in progress is picked up on the next frame.
        session.Frames();
        Assert.Contains("FaceTime call connected to player Other.", session.Log);

        PhoneNetworkHandler.Instance.localPhone = null;
        // Losing the local phone mid-call ends the FaceTime call on the next frame and logs the
        // reason.
        session.Frames();
        Assert.Contains("FaceTime call disconnected because the local phone is gone.", session.Log);
    }
}
