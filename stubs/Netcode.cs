// Stand-in for Unity Netcode for GameObjects: the network manager and a behaviour's ownership.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }

        // On a server: the connected clients, its own included.
        public List<ulong> ConnectedClientsIds { get; } = new();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public ulong OwnerClientId { get; set; }
    }
}
