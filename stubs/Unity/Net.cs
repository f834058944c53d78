// Stand-in for the engine (Unity): Netcode for GameObjects. No transport: the local client is this
// process, and other clients are the host example's doing (ConnectRemoteClient, Outbox, Deliver).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// A client here finds the host and itself in this map. The engine's ConnectedClients
        /// throws when read on a client, since only a server may read it.
        /// </summary>
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            // This always succeeds, even mid-session, because Begin shuts the old session down
            // first. The engine's StartHost refuses and returns false while a host, server or
            // client is already running.
            Begin(true, ServerClientId);
            return true;
        }

        // A client here is always client 1, already connected to the host (client 0).
        public bool StartClient()
        {
            Begin(false, 1);
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            ConnectedClients[1] = new NetworkClient { ClientId = 1 };
            return true;
        }

        private void Begin(bool server, ulong localId)
        {
            Shutdown();
            IsServer = server;
            IsConnectedClient = true;
            LocalClientId = localId;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (server) ConnectRemoteClient(localId);
        }

        // The messaging manager goes with the session, as in the engine.
        public void Shutdown(bool discardMessageQueue = false)
        {
            // Everything ends at once and discardMessageQueue is ignored. The engine's Shutdown
            // only marks the shutdown and completes it later in the frame.
            IsServer = IsConnectedClient = false;
            LocalClientId = 0;
            ConnectedClients.Clear();
            CustomMessagingManager = null;
        }

        public void DisconnectClient(ulong clientId)
        {
            // Any caller may disconnect a client here. The engine's DisconnectClient throws unless
            // it is called on the server.
            if (!ConnectedClients.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Stand-in only: another client joins.
        public void ConnectRemoteClient(ulong id)
        {
            ConnectedClients[id] = new NetworkClient { ClientId = id };
        }
    }

    // Stand-in only: a named message sent to another client, as the host example reads it.
    public class SentMessage
    {
        public string Name;
        public ulong ClientId;
        public NetworkDelivery Delivery;
        public byte[] Data;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Stand-in only: what was sent to other clients.
        public List<SentMessage> Outbox { get; } = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        // To ourselves it is handled at once (the host talks to itself); to anyone else it waits in the Outbox.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] data = messageStream.ToArray();
            if (clientId == manager.LocalClientId) Deliver(messageName, clientId, data);
            else Outbox.Add(new SentMessage { Name = messageName, ClientId = clientId, Delivery = networkDelivery, Data = data });
        }

        // Stand-in only: runs the named handler as if the message came from that client.
        public bool Deliver(string name, ulong senderClientId, byte[] data)
        {
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return false;
            using (var reader = new FastBufferReader(data, Allocator.Temp)) handler(senderClientId, reader);
            return true;
        }
    }

    // Copies of a writer or reader share one buffer and position, as the engine's do.
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            public byte[] Data;
            public int Length;
            public int Max;
        }

        private readonly Buffer b;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
            => b = new Buffer { Data = new byte[size], Max = Math.Max(size, maxSize) };

        public int Capacity => b.Data.Length;

        /// <summary>
        /// This does nothing, so a disposed writer still writes and reads back. The engine's frees
        /// its memory, and the writer must not be used afterwards.
        /// </summary>
        public void Dispose() { }

        public byte[] ToArray()
        {
            var a = new byte[b.Length];
            Array.Copy(b.Data, a, b.Length);
            return a;
        }

        public static int GetWriteSize(int value) => sizeof(int);
        public static int GetWriteSize(bool value) => sizeof(bool);
        public static int GetWriteSize(string s, bool oneByteChars = false) => sizeof(int) + s.Length * (oneByteChars ? 1 : sizeof(char));

        public void WriteValueSafe(int value) => Put((uint)value, Begin(sizeof(int)), sizeof(int));
        public void WriteValueSafe(ulong value) => Put(value, Begin(sizeof(ulong)), sizeof(ulong));
        public void WriteValueSafe(bool value) => Put(value ? 1ul : 0ul, Begin(sizeof(bool)), sizeof(bool));

        // A length, then each char in one or two bytes; nothing is written unless all of it fits.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            int at = Begin(GetWriteSize(s, oneByteChars));
            Put((uint)s.Length, at, sizeof(int));
            int width = oneByteChars ? 1 : sizeof(char);
            for (var i = 0; i < s.Length; i++) Put(s[i], at + sizeof(int) + i * width, width);
        }

        // Reserves n bytes, growing up to the maximum size; returns where they start.
        private int Begin(int n)
        {
            int at = b.Length;
            if (at + n > b.Data.Length)
            {
                if (at + n > b.Max) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref b.Data, Math.Min(b.Max, Math.Max(at + n, b.Data.Length * 2)));
            }
            b.Length = at + n;
            return at;
        }

        // Little-endian.
        private void Put(ulong value, int at, int n)
        {
            for (var i = 0; i < n; i++) b.Data[at + i] = (byte)(value >> (8 * i));
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Buffer
        {
            public byte[] Data;
            public int Position;
        }

        private readonly Buffer b;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            var data = new byte[length < 0 ? buffer.Length - offset : length];
            Array.Copy(buffer, offset, data, 0, data.Length);
            b = new Buffer { Data = data };
        }

        public void Dispose() { }

        public void ReadValueSafe(out int value) => value = (int)Take(sizeof(int));
        public void ReadValueSafe(out ulong value) => value = Take(sizeof(ulong));
        public void ReadValueSafe(out bool value) => value = Take(sizeof(bool)) != 0;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var n = (int)Take(sizeof(int));
            int width = oneByteChars ? 1 : sizeof(char);
            if (n < 0 || (long)n * width > b.Data.Length - b.Position) throw new OverflowException("Reading past the end of the buffer");
            var chars = new char[n];
            for (var i = 0; i < n; i++) chars[i] = (char)Take(width);
            s = new string(chars);
        }

        // Little-endian.
        private ulong Take(int n)
        {
            if (b.Position + n > b.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            ulong v = 0;
            for (var i = 0; i < n; i++) v |= (ulong)b.Data[b.Position + i] << (8 * i);
            b.Position += n;
            return v;
        }
    }

    /// <summary>
    /// This only holds a value: anyone may set it, and no event fires and nothing is synced. The
    /// engine's lets only the server write by default and sends changes to clients.
    /// </summary>
    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) => Value = value;

        public virtual T Value { get; set; }
    }

    public abstract class NetworkBehaviour : MonoBehaviour { }
}
