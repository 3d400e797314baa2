// Stand-in for Unity Netcode's objects (Unity.Netcode.NetworkObject, NetworkBehaviour): ids, spawning
// by prefab hash, and ownership.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private uint GlobalObjectIdHash;
        internal uint Hash { get => GlobalObjectIdHash; set => GlobalObjectIdHash = value; }
        /// <summary>Placed by the level on every peer, so never sent to a joining client.</summary>
        internal bool InScene;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Host only: gives the next id and tells every client, which makes the prefab registered under this hash.</summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.Spawn(this);

        /// <summary>Stand-in only: an object the level places, registered with the same id on every peer.</summary>
        public void SpawnInScene(ulong id)
        {
            InScene = true;
            Register(id, NetworkManager.ServerClientId);
        }

        /// <summary>Moves ownership on this peer; the game's grab does it on every peer.</summary>
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;

        internal void Register(ulong id, ulong owner)
        {
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }

        private void OnDestroy()
        {
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            if (IsSpawned && spawned != null && spawned.GetValueOrDefault(NetworkObjectId) == this) spawned.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public virtual void OnDestroy() { }
    }
}
