// Stand-in for Unity Netcode for GameObjects: the network manager, a behaviour's ownership and
// named messages. As a plain stand-in for the game's network, a named message that the host sends
// goes into a file in the working folder (<name>.msg), and a client delivers the newest one to its
// handler on its next frame: the host and a client are two runs in the same folder.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new();

        // On a server: the connected clients, its own (0) included.
        public List<ulong> ConnectedClientsIds { get; } = new();

        public bool StartHost()
        {
            Singleton = this;
            IsListening = IsServer = true;
            ConnectedClientsIds.Add(0);
            return true;
        }

        public bool StartClient()
        {
            Singleton = this;
            IsListening = true;
            return true;
        }

        public void Shutdown()
        {
            IsListening = IsServer = false;
            ConnectedClientsIds.Clear();
        }

        private void Update()
        {
            if (IsListening && !IsServer)
            {
                CustomMessagingManager.Deliver();
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        private readonly Dictionary<string, DateTime> delivered = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream)
        {
            File.WriteAllBytes(messageName + ".msg", messageStream.ToArray());
        }

        internal void Deliver()
        {
            foreach (KeyValuePair<string, HandleNamedMessageDelegate> handler in handlers)
            {
                FileInfo file = new FileInfo(handler.Key + ".msg");
                if (file.Exists && (!delivered.TryGetValue(handler.Key, out DateTime last) || file.LastWriteTimeUtc > last))
                {
                    delivered[handler.Key] = file.LastWriteTimeUtc;
                    handler.Value(0, new FastBufferReader(File.ReadAllBytes(file.FullName)));
                }
            }
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        /// <summary>
        /// Size, allocator and maximum are ignored, so the stream grows without limit, where
        /// Netcode's writer throws once a write would pass maxSize.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            writer = new BinaryWriter(stream);
        }

        public void WriteValueSafe(in int value)
        {
            writer.Write(value);
        }

        public void WriteValueSafe(in ulong value)
        {
            writer.Write(value);
        }

        public void WriteValueSafe(in double value)
        {
            writer.Write(value);
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;

        internal FastBufferReader(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data));
        }

        /// <summary>
        /// Reading past the end throws BinaryReader's EndOfStreamException here; Netcode's reader
        /// throws OverflowException instead.
        /// </summary>
        public void ReadValueSafe(out int value)
        {
            value = reader.ReadInt32();
        }

        public void ReadValueSafe(out ulong value)
        {
            value = reader.ReadUInt64();
        }

        public void ReadValueSafe(out double value)
        {
            value = reader.ReadDouble();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public ulong OwnerClientId { get; set; }
    }
}
