using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Moves each player's announced <see cref="CameraFacing"/> between clients, so
/// that everyone else's phone knows which camera of theirs to use.
///
/// This is the mod's only network traffic, and it travels as a single named
/// message rather than a synced network variable, so it needs no registered
/// network prefab.
///
/// The handler is registered once per NetworkManager.
/// </summary>
internal sealed class FacingSync
{
    /// <summary>
    /// Every client must use the same name, or the messages are dropped unheard.
    /// </summary>
    private const string MessageName = "LethalFaceTime.Facing";

    /// <summary>
    /// How long a quiet period gets before our own value is sent again, so a
    /// player who joins late and missed the announcement learns within seconds.
    /// </summary>
    private const float ResendInterval = 5f;

    private NetworkManager? _registeredWith;
    private CameraFacing _lastSent;
    private ScreenCorner _lastSentCorner;
    private bool _everSent;
    private float _resendTimer;
    private bool _warnedSendFailed;
    private readonly Dictionary<ulong, CameraFacing> _facings = new Dictionary<ulong, CameraFacing>();

    public void Tick(CameraFacing selfFacing, ScreenCorner selfCorner, float deltaTime)
    {
        NetworkManager? net = NetworkManager.Singleton;
        // Forgetting the registration and tables means a new session re-registers its handler, and
        // _everSent = false forces an immediate announce.
        if (net == null || !net.IsListening)
        {
            _registeredWith = null;
            _everSent = false;
            _facings.Clear();
            _corners.Clear();
            return;
        }

        EnsureRegistered(net);

        // Two ways the facing goes out: when it changes, and a slow re-send so
        // that a player who joins while a call is already running learns it.
        _resendTimer += deltaTime;
        // Sends on the first pass, on any change of facing or corner, and otherwise every 5 s.
        if (_everSent && selfFacing == _lastSent && selfCorner == _lastSentCorner && _resendTimer < ResendInterval)
        {
            return;
        }

        _resendTimer = 0f;
        _lastSent = selfFacing;
        _lastSentCorner = selfCorner;
        _everSent = true;
        Announce(net, selfFacing, selfCorner);
    }

    private readonly Dictionary<ulong, ScreenCorner> _corners = new Dictionary<ulong, ScreenCorner>();

    /// <summary>Where anyone on the line wants to be overlaid, defaulting to the bottom right.</summary>
    public ScreenCorner GetCorner(PlayerControllerB? player)
    {
        if (player == null)
        {
            return ScreenCorner.BottomRight;
        }

        return _corners.TryGetValue(player.actualClientId, out ScreenCorner corner) ? corner : ScreenCorner.BottomRight;
    }

    /// <summary>What anyone on the line is showing, or front if nobody has said otherwise.</summary>
    public CameraFacing GetFacing(PlayerControllerB? player)
    {
        if (player == null)
        {
            return CameraFacing.Front;
        }

        return _facings.TryGetValue(player.actualClientId, out CameraFacing facing) ? facing : CameraFacing.Front;
    }

    private void EnsureRegistered(NetworkManager manager)
    {
        // Compared by reference, so a new NetworkManager gets the handler registered again.
        if (ReferenceEquals(_registeredWith, manager))
        {
            return;
        }

        try
        {
            CustomMessagingManager? messaging = manager.CustomMessagingManager;
            if (messaging == null)
            {
                return;
            }

            messaging.RegisterNamedMessageHandler(MessageName, HandleMessage);
            _registeredWith = manager;
            Plugin.LogVerbose("Registered the camera-facing message handler.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not register the camera-facing handler: " + ex.Message);
        }
    }

    /// <summary>
    /// A client only ever speaks to the host. The host writes its own value
    /// straight into the table and then relays it to everyone.
    /// </summary>
    private void Announce(NetworkManager manager, CameraFacing facing, ScreenCorner corner)
    {
        try
        {
            if (manager.IsServer)
            {
                // The host never messages itself, so it writes its own entry directly.
                _facings[manager.LocalClientId] = facing;
                _corners[manager.LocalClientId] = corner;
                Broadcast(manager, manager.LocalClientId, facing, corner);
                return;
            }

            using FastBufferWriter writer = Build(manager.LocalClientId, facing, corner);
            // ReliableSequenced keeps the messages in order, so an older facing never lands after
            // a newer one.
            manager.CustomMessagingManager.SendNamedMessage(MessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            // The warning is raised once; the flag is never reset.
            if (_warnedSendFailed)
            {
                return;
            }

            _warnedSendFailed = true;
            Plugin.Log.LogWarning("Could not send your camera facing to the other players, so flipping will only change what the switchboard shows: " + ex.Message);
        }
    }

    private void Broadcast(NetworkManager manager, ulong subject, CameraFacing facing, ScreenCorner corner)
    {
        using FastBufferWriter writer = Build(subject, facing, corner);
        manager.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
    }

    private static FastBufferWriter Build(ulong subject, CameraFacing facing, ScreenCorner corner)
    {
        // Exactly ulong + 2 bytes: 8 + 1 facing + 1 corner = 10. The TempJob buffer is released by
        // the callers' using.
        FastBufferWriter writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(subject) + 2, Allocator.TempJob);
        writer.WriteValueSafe(subject);
        writer.WriteValueSafe((byte)facing);
        writer.WriteValueSafe((byte)corner);
        return writer;
    }

    private void HandleMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong subject);
            reader.ReadValueSafe(out byte raw);
            // Any byte other than Rear's value reads as front.
            CameraFacing facing = raw == (byte)CameraFacing.Rear ? CameraFacing.Rear : CameraFacing.Front;

            // A message without the trailing corner byte is read with the
            // default corner.
            ScreenCorner corner = ScreenCorner.BottomRight;
            if (reader.Length - reader.Position >= 1)
            {
                reader.ReadValueSafe(out byte rawCorner);
                // & 3 keeps the corner within four values; 6 becomes 2.
                corner = (ScreenCorner)(rawCorner & 3);
            }

            NetworkManager? net = NetworkManager.Singleton;
            if (net == null)
            {
                return;
            }

            if (net.IsServer && senderClientId != net.LocalClientId)
            {
                // Re-sent under the sender's id rather than forwarded verbatim,
                // so a client cannot stamp a facing on somebody else's name.
                _facings[senderClientId] = facing;
                _corners[senderClientId] = corner;
                Broadcast(net, senderClientId, facing, corner);
            }
            else
            {
                // Clients trust the subject id here, because the host re-stamps it with the real
                // sender before relaying.
                _facings[subject] = facing;
                _corners[subject] = corner;
            }
        }
        catch (Exception ex)
        {
            // ReadValueSafe throws on a short buffer, so a truncated message ends up here.
            Plugin.LogVerbose("Malformed camera-facing message ignored: " + ex.Message);
        }
    }

    public void Shutdown()
    {
        if (_registeredWith != null)
        {
            try
            {
                _registeredWith.CustomMessagingManager?.UnregisterNamedMessageHandler(MessageName);
            }
            catch (Exception ex)
            {
                Plugin.LogVerbose("Error while unregistering the camera-facing handler: " + ex.Message);
            }
        }

        // Cleared even when unregistering failed, so the next Tick registers afresh.
        _registeredWith = null;
        _facings.Clear();
        _corners.Clear();
        _everSent = false;
    }
}
