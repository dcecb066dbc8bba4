using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// A small server-owned toggle, replicated to every client over a named message.
///
/// <para>
/// The value is <b>server-owned</b>. A client sends a request; the server applies it and broadcasts,
/// and re-broadcasts on a timer, so a player who joins mid-round still picks the current value up.
/// If the message cannot be sent, the setting only applies on the machine it was chosen on.
/// </para>
/// </summary>
internal sealed class NetworkedFlag
{
    /// <summary>How often the server re-announces the current value. Small: one byte, and it is what lets a client that joined late learn it.</summary>
    private const float ResendInterval = 5f;

    private readonly string _messageName;
    private NetworkManager? _registeredWith;
    private float _resendTimer;
    private bool _warnedSendFailed;

    /// <summary>
    /// Value starts false, and no Changed event is raised for that.
    /// </summary>
    public NetworkedFlag(string messageName)
    {
        _messageName = messageName;
    }

    /// <summary>The current value on this machine.</summary>
    public bool Value { get; private set; }

    /// <summary>Raised whenever the value changes, whether by request or by the network.</summary>
    public event Action<bool>? Changed;

    /// <summary>
    /// Must be called every frame. Makes sure the message is registered the moment the network
    /// exists, and, on the server, periodically re-broadcasts the value.
    /// </summary>
    public void Tick(float deltaTime)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening)
        {
            // Forgetting the registration here means the next session registers again on its first
            // Tick.
            _registeredWith = null;
            return;
        }

        EnsureRegistered(manager);

        if (!manager.IsServer)
        {
            return;
        }

        // Only the server advances the timer; a client never re-announces.
        _resendTimer += deltaTime;
        if (_resendTimer < ResendInterval)
        {
            return;
        }

        _resendTimer = 0f;
        TryBroadcast(manager, Value);
    }

    /// <summary>
    /// Requests a value. Any player may; the server applies it and is authoritative.
    /// </summary>
    public void Request(bool value)
    {
        // Apply locally first so the click feels instant. On a client the server's broadcast will
        // overwrite this if it disagrees.
        Apply(value);

        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        try
        {
            if (manager.IsServer)
            {
                TryBroadcast(manager, value);
                return;
            }

            // Disposing frees the Temp allocation once the send returns or throws.
            using var writer = Build(value);
            manager.CustomMessagingManager.SendNamedMessage(_messageName, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }
        catch (Exception e)
        {
            // Reported once rather than every time.
            if (_warnedSendFailed)
            {
                return;
            }

            _warnedSendFailed = true;
            Plugin.Log.LogWarning(
                $"Could not share the switchboard view with the other players, so it will only change on your " +
                $"screen: {e.Message}");
        }
    }

    private void Apply(bool value)
    {
        // An unchanged value raises no event, so the periodic re-broadcast does not fire Changed.
        if (Value == value)
        {
            return;
        }

        Value = value;
        try
        {
            Changed?.Invoke(value);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"A shared-flag subscriber threw: {e}");
        }
    }

    private void EnsureRegistered(NetworkManager manager)
    {
        // Registers once per NetworkManager instance, and again when a new one appears.
        if (ReferenceEquals(_registeredWith, manager))
        {
            return;
        }

        try
        {
            var messaging = manager.CustomMessagingManager;
            if (messaging == null)
            {
                return;
            }

            messaging.RegisterNamedMessageHandler(_messageName, HandleMessage);
            _registeredWith = manager;
            Plugin.LogVerbose($"Registered the shared-flag handler for {_messageName}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not register {_messageName}: {e.Message}");
        }
    }

    private void TryBroadcast(NetworkManager manager, bool value)
    {
        try
        {
            using var writer = Build(value);
            manager.CustomMessagingManager.SendNamedMessageToAll(_messageName, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception e)
        {
            Plugin.LogVerbose($"Could not broadcast {_messageName}: {e.Message}");
        }
    }

    private static FastBufferWriter Build(bool value)
    {
        // The capacity is one byte: 1 for true, 0 for false.
        var writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
        var flag = (byte)(value ? 1 : 0);
        writer.WriteValueSafe(in flag);
        return writer;
    }

    private void HandleMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out byte value);
            // Any nonzero byte reads as true.
            var flag = value != 0;

            var manager = NetworkManager.Singleton;
            if (manager == null)
            {
                return;
            }

            Apply(flag);

            // The server is authoritative and relays a client's request to the others.
            if (manager.IsServer && senderClientId != manager.LocalClientId)
            {
                // Messages that came from the server's own client are not relayed again.
                TryBroadcast(manager, flag);
            }
        }
        catch (Exception e)
        {
            Plugin.LogVerbose($"Malformed {_messageName} message ignored: {e.Message}");
        }
    }

    /// <summary>Unregisters the handler when the network shuts down, so a rejoin registers cleanly.</summary>
    public void Shutdown()
    {
        if (_registeredWith != null)
        {
            try
            {
                // The messaging manager may already be gone when the network shuts down.
                _registeredWith.CustomMessagingManager?.UnregisterNamedMessageHandler(_messageName);
            }
            catch (Exception e)
            {
                Plugin.LogVerbose($"Error unregistering {_messageName}: {e.Message}");
            }
        }

        // Cleared even when unregistering threw, so the next Tick registers afresh.
        _registeredWith = null;
    }
}
