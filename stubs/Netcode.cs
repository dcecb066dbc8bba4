// Stand-in for Unity Netcode for GameObjects (NetworkManager, named messages, FastBuffer*) and Unity.Collections' Allocator,
// with an in-process transport in place of the network.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Host-side: the in-process network this manager's messages travel through.</summary>
        public StandInTransport StandInTransport { get; private set; }

        private void Awake()
        {
            Singleton = this;
            StandInTransport = new StandInTransport(this);
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public bool StartHost()
        {
            if (IsListening)
            {
                return false;
            }

            Start(ServerClientId, true);
            return true;
        }

        /// <summary>
        /// The discardMessageQueue argument is ignored in this stub, and all state is cleared at
        /// once; in Netcode it chooses whether queued incoming and outgoing messages are still
        /// processed or dropped before shutdown.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            IsListening = false;
            IsServer = false;
            CustomMessagingManager = null;
            _connectedClientsIds.Clear();
        }

        internal void AddConnectedClient(ulong clientId)
        {
            if (!_connectedClientsIds.Contains(clientId))
            {
                _connectedClientsIds.Add(clientId);
            }
        }

        private void Start(ulong localClientId, bool host)
        {
            LocalClientId = localClientId;
            IsServer = host;
            IsListening = true;
            _connectedClientsIds.Clear();
            _connectedClientsIds.Add(localClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
        }
    }

    /// <summary>
    /// Host-side: the wire. Messages this machine sends to any other client are recorded in <see cref="Sent"/>;
    /// <see cref="Deliver"/> hands this machine a message as if another client had sent it.
    /// </summary>
    public sealed class StandInTransport
    {
        private readonly NetworkManager _manager;

        internal StandInTransport(NetworkManager manager)
        {
            _manager = manager;
        }

        public List<(ulong ToClientId, string Name, byte[] Payload)> Sent { get; } = new List<(ulong, string, byte[])>();

        /// <summary>A remote client joins: it is added to the host's ConnectedClientsIds.</summary>
        public void ConnectClient(ulong clientId)
        {
            _manager.AddConnectedClient(clientId);
        }

        /// <summary>Runs this machine's handler for the message as if client <paramref name="fromClientId"/> had sent it.</summary>
        public void Deliver(ulong fromClientId, string name, byte[] payload)
        {
            _manager.CustomMessagingManager?.Receive(fromClientId, name, payload);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            _handlers.Remove(name);
        }

        /// <summary>
        /// The networkDelivery argument is ignored in this stub: a message for another client is
        /// only recorded in StandInTransport.Sent, whereas Netcode sends it over its transport
        /// using the chosen delivery mode.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            if (clientId == _manager.LocalClientId)
            {
                Receive(_manager.LocalClientId, messageName, payload);
                return;
            }

            _manager.StandInTransport.Sent.Add((clientId, messageName, payload));
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsServer)
            {
                throw new InvalidOperationException("Only the server can send named messages to all clients.");
            }

            foreach (ulong clientId in new List<ulong>(_manager.ConnectedClientsIds))
            {
                SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
            }
        }

        internal void Receive(ulong senderClientId, string name, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                using var reader = new FastBufferReader(payload, Allocator.Temp);
                handler(senderClientId, reader);
            }
        }
    }

    /// <summary>The bytes and cursor a FastBufferWriter or FastBufferReader works on; shared by copies of the struct, as Netcode's native handle is.</summary>
    internal sealed class FastBufferHandle
    {
        public byte[] Data;
        public int Position;
        public int Length;
        public int MaxCapacity;
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly FastBufferHandle _handle;

        /// <summary>
        /// The allocator argument is ignored in this stub, which uses a managed array; Netcode
        /// allocates the buffer's native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _handle = new FastBufferHandle { Data = new byte[size], MaxCapacity = Math.Max(size, maxSize) };
        }

        public static int GetWriteSize<T>(in T value) where T : unmanaged => Unsafe.SizeOf<T>();

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            int end = _handle.Position + size;
            if (end > _handle.Data.Length)
            {
                if (end > _handle.MaxCapacity)
                {
                    throw new OverflowException("Writing past the end of the buffer");
                }

                byte[] grown = new byte[Math.Min(Math.Max(end, _handle.Data.Length * 2), _handle.MaxCapacity)];
                Array.Copy(_handle.Data, grown, _handle.Length);
                _handle.Data = grown;
            }

            MemoryMarshal.Write(_handle.Data.AsSpan(_handle.Position, size), in value);
            _handle.Position = end;
            _handle.Length = Math.Max(_handle.Length, end);
        }

        public byte[] ToArray() => _handle.Data.AsSpan(0, _handle.Length).ToArray();

        public void Dispose()
        {
            // Managed memory here: nothing to free.
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly FastBufferHandle _handle;

        /// <summary>
        /// The copyAllocator argument is ignored in this stub, which clones into a managed array;
        /// Netcode copies the bytes into native memory allocated with it.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator)
        {
            _handle = new FastBufferHandle { Data = (byte[])buffer.Clone(), Length = buffer.Length };
        }

        public int Position => _handle.Position;
        public int Length => _handle.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (_handle.Position + size > _handle.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }

            value = MemoryMarshal.Read<T>(_handle.Data.AsSpan(_handle.Position, size));
            _handle.Position += size;
        }

        public void Dispose()
        {
            // Managed memory here: nothing to free.
        }
    }
}
