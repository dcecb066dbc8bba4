using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// A small server-owned screen corner, replicated to every client over a named message.
///
/// <para>
/// The twin of <see cref="NetworkedFlag"/>, for a four-way choice instead of two.
/// </para>
/// </summary>
internal sealed class NetworkedCorner
{
    /// <summary>How often the server re-announces the current corner, so a client that joined late learns it.</summary>
    private const float ResendInterval = 5f;

    private readonly string _messageName;
    private NetworkManager? _registeredWith;
    private float _resendTimer;
    private bool _warnedSendFailed;

    /// <summary>
    /// The initial value is set without raising Changed.
    /// </summary>
    public NetworkedCorner(string messageName, ScreenCorner initial)
    {
        _messageName = messageName;
        Value = initial;
    }

    /// <summary>The current corner.</summary>
    public ScreenCorner Value { get; private set; }

    /// <summary>Raised whenever the value changes, on request or from the network.</summary>
    public event Action<ScreenCorner>? Changed;

    /// <summary>Must be called every frame. Makes sure the message is registered once the network exists, and on the server periodically re-broadcasts.</summary>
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

    /// <summary>Moves to the next or previous corner.</summary>
    public void RequestCycle(int step)
    {
        // Only the sign of step matters, so it always moves one corner. Example: Value 3 with step
        // -5 gives (3 - 1 + 4) % 4 = 2, and Value 3 with step 1 gives 0.
        var forward = step >= 0 ? 1 : -1;
        Request((ScreenCorner)(((int)Value + forward + 4) % 4));
    }

    /// <summary>Requests a corner. Any player may; the server applies it and is authoritative.</summary>
    public void Request(ScreenCorner corner)
    {
        // Apply locally first so the click feels instant. On a client the server's broadcast will
        // overwrite this if it disagrees.
        Apply(corner);

        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        try
        {
            if (manager.IsServer)
            {
                TryBroadcast(manager, corner);
                return;
            }

            // Disposing frees the Temp allocation once the send returns or throws.
            using var writer = Build(corner);
            manager.CustomMessagingManager.SendNamedMessage(_messageName, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }
        catch (Exception e)
        {
            // The failure is reported once rather than on every click.
            if (_warnedSendFailed)
            {
                return;
            }

            _warnedSendFailed = true;
            Plugin.Log.LogWarning(
                $"Could not share the switchboard preview corner with the other players, so it will only move on " +
                $"your screen: {e.Message}");
        }
    }

    private void Apply(ScreenCorner corner)
    {
        // An unchanged value raises no event, so a re-broadcast of the current corner is silent.
        if (Value == corner)
        {
            return;
        }

        Value = corner;
        try
        {
            Changed?.Invoke(corner);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"A shared-corner subscriber threw: {e}");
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
            Plugin.LogVerbose($"Registered the shared-corner handler for {_messageName}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not register {_messageName}: {e.Message}");
        }
    }

    private void TryBroadcast(NetworkManager manager, ScreenCorner corner)
    {
        try
        {
            using var writer = Build(corner);
            manager.CustomMessagingManager.SendNamedMessageToAll(_messageName, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception e)
        {
            Plugin.LogVerbose($"Could not broadcast {_messageName}: {e.Message}");
        }
    }

    private static FastBufferWriter Build(ScreenCorner corner)
    {
        // The capacity is one byte, exactly the single value written.
        var writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
        var value = (byte)corner;
        writer.WriteValueSafe(in value);
        return writer;
    }

    private void HandleMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out byte value);
            // Masked to two bits, so every byte maps to one of the four corners; 6, for example,
            // becomes 2.
            var corner = (ScreenCorner)(value & 0x3);

            var manager = NetworkManager.Singleton;
            if (manager == null)
            {
                return;
            }

            Apply(corner);

            // The server is authoritative and relays a client's request to the others.
            if (manager.IsServer && senderClientId != manager.LocalClientId)
            {
                // Messages that came from the server's own client are not relayed again.
                TryBroadcast(manager, corner);
            }
        }
        catch (Exception e)
        {
            Plugin.LogVerbose($"Malformed {_messageName} message ignored: {e.Message}");
        }
    }

    /// <summary>Unregisters the handler when the network shuts down, so a rejoin re-registers cleanly.</summary>
    public void Shutdown()
    {
        if (_registeredWith != null)
        {
            try
            {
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
