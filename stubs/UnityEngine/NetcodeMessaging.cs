// Stand-in for Unity.Netcode named messages: CustomMessagingManager, FastBufferWriter, FastBufferReader,
// NetworkDelivery. Payloads are serialised for real; a message to the local client runs its handler at once,
// and every delivered message is recorded in CustomMessagingManager.StubSent (fake clients only get that).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Host-facing: every named message delivered, in order (name, target client id, payload bytes).
        public static readonly List<(string name, ulong target, byte[] bytes)> StubSent = new List<(string name, ulong target, byte[] bytes)>();

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        /// <summary>
        /// The networkDelivery argument is ignored here; in Netcode it selects the reliability and
        /// ordering of the transport channel.
        /// </summary>
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds), "You must pass in a valid clientId List");
            if (!manager.IsListening) return;
            foreach (ulong id in clientIds)
            {
                bool connected = false;
                foreach (ulong c in manager.ConnectedClientsIds) if (c == id) { connected = true; break; }
                if (!connected) continue;
                byte[] bytes = messageStream.ToArray();
                StubSent.Add((messageName, id, bytes));
                if (id == manager.LocalClientId) StubReceive(messageName, manager.LocalClientId, bytes);
            }
        }

        // Host-facing: a message from client senderClientId arrives here; the handler registered for the name runs.
        public void StubReceive(string messageName, ulong senderClientId, byte[] payload)
        {
            if (!handlers.TryGetValue(messageName, out var h) || h == null) return;
            using (var r = new FastBufferReader(payload, Allocator.Temp)) h(senderClientId, r);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        sealed class Handle { public byte[] Buffer; public int Position, MaxCapacity; }
        Handle h;

        /// <summary>
        /// The allocator argument is ignored and the buffer is a managed array, whereas Netcode
        /// allocates native memory with that allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            h = new Handle { Buffer = new byte[Math.Max(size, 0)], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Position => h.Position;
        public int Length => h.Position;

        public bool TryBeginWrite(int bytes)
        {
            int need = h.Position + bytes;
            if (need <= h.Buffer.Length) return true;
            if (need > h.MaxCapacity) return false;
            int cap = Math.Min(h.MaxCapacity, Math.Max(need, h.Buffer.Length * 2));
            Array.Resize(ref h.Buffer, cap);
            return true;
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = sizeof(T);
            if (!TryBeginWrite(n)) throw new OverflowException("Writing past the end of the buffer");
            T v = value;
            MemoryMarshal.Write(new Span<byte>(h.Buffer, h.Position, n), ref v);
            h.Position += n;
        }

        public byte[] ToArray()
        {
            var r = new byte[Length];
            Buffer.BlockCopy(h.Buffer, 0, r, 0, r.Length);
            return r;
        }

        /// <summary>
        /// Frees nothing, unlike Netcode, where Dispose releases the writer's native buffer and the
        /// writer must not be used afterwards.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Handle { public byte[] Buffer; public int Position; }
        Handle h;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            var b = new byte[length];
            Buffer.BlockCopy(buffer, offset, b, 0, length);
            h = new Handle { Buffer = b };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        public int Position => h.Position;
        public int Length => h.Buffer.Length;
        public bool TryBeginRead(int bytes) => h.Position + bytes <= h.Buffer.Length;

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = sizeof(T);
            if (!TryBeginRead(n)) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(h.Buffer, h.Position, n));
            h.Position += n;
        }

        /// <summary>
        /// Frees nothing, whereas in Netcode Dispose releases the reader's copied native buffer.
        /// </summary>
        public void Dispose() { }
    }
}
