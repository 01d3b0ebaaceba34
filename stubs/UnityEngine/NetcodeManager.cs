// Stand-in for Unity.Netcode (Netcode for GameObjects): NetworkManager, NetworkObject, NetworkBehaviour,
// NetworkSpawnManager, NetworkConfig/NetworkPrefabs, NetworkObjectReference. One process is the host
// (LocalClientId 0); other clients exist only as ids the host adds with StubAddClient.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        readonly List<ulong> clients = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { if (!IsServer) throw new NotServerException("ConnectedClientsIds should only be accessed on server."); return clients; }
        }

        public event Action OnServerStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        void Awake() { if (Singleton == null) Singleton = this; }
        void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Cannot start Host while an instance is already running."); return false; }
            if (Singleton == null) Singleton = this;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager(this);
            IsServer = IsHost = IsClient = IsListening = true;
            clients.Clear();
            clients.Add(LocalClientId);
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        /// <summary>
        /// This stub tears down at once, inside the call, and despawns objects without destroying
        /// their GameObjects. In Netcode for GameObjects, Shutdown only marks the manager as
        /// shutting down and finishes on a later update, and spawned objects that are not scene
        /// objects are destroyed.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            foreach (var o in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (o != null && o.IsSpawned) o.Despawn(false);
            SpawnManager.SpawnedObjects.Clear();
            IsServer = IsHost = IsClient = IsListening = false;
            clients.Clear();
            CustomMessagingManager = null;
            SpawnManager = null;
        }

        // NetworkConfig.ForceSamePrefabs (on by default) forbids adding prefabs once the session runs.
        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (IsListening && NetworkConfig.ForceSamePrefabs)
                throw new Exception("All prefabs must be registered before starting a NetworkManager when ForceSamePrefabs is enabled.");
            if (prefab.GetComponent<NetworkObject>() == null)
                throw new Exception($"Cannot register {prefab.name}: it has no NetworkObject component.");
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        // Host-facing: a fake remote client joins / leaves. Messages sent to it land in CustomMessagingManager.StubSent.
        public void StubAddClient(ulong clientId)
        {
            if (!IsListening) throw new NotListeningException("StartHost first.");
            if (clients.Contains(clientId)) return;
            clients.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        public void StubRemoveClient(ulong clientId)
        {
            if (clientId == LocalClientId || !clients.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public bool ForceSamePrefabs = true;
    }

    public class NetworkPrefabs
    {
        readonly List<NetworkPrefab> list = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => list;

        // A prefab already listed, or one whose GlobalObjectIdHash is already taken, is not added again.
        public bool Add(NetworkPrefab networkPrefab)
        {
            if (networkPrefab == null || networkPrefab.Prefab == null) return false;
            uint hash = networkPrefab.Prefab.GetComponent<NetworkObject>()?.GlobalObjectIdHash ?? 0;
            foreach (var p in list)
            {
                if (p.Prefab == networkPrefab.Prefab) return false;
                if (hash != 0 && p.Prefab != null && p.Prefab.GetComponent<NetworkObject>()?.GlobalObjectIdHash == hash)
                {
                    Debug.LogWarning($"[Netcode] {networkPrefab.Prefab.name} has the same GlobalObjectIdHash ({hash}) as {p.Prefab.name}; not added.");
                    return false;
                }
            }
            list.Add(networkPrefab);
            return true;
        }

        public bool Contains(GameObject prefab) => list.Exists(p => p.Prefab == prefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public NetworkManager NetworkManager { get; }
        internal ulong NextId = 1;
        internal NetworkSpawnManager(NetworkManager nm) { NetworkManager = nm; }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        // Prefab identity, read and written by mods through reflection.
        internal uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool DestroyWithScene { get; set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        // The NetworkBehaviours below this object that belong to it (not to a nested NetworkObject).
        internal List<NetworkBehaviour> ChildNetworkBehaviours
        {
            get
            {
                var r = new List<NetworkBehaviour>();
                foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (b != null && b.NetworkObject == this) r.Add(b);
                return r;
            }
        }

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            var sm = nm.SpawnManager;
            NetworkObjectId = sm.NextId++;
            OwnerClientId = clientId;
            DestroyWithScene = destroyWithScene;
            IsSpawned = true;
            sm.SpawnedObjects[NetworkObjectId] = this;
            foreach (var b in ChildNetworkBehaviours)
                try { b.OnNetworkSpawn(); } catch (Exception e) { Debug.LogException(e); }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            var nm = NetworkManager;
            // The check applies only while a manager is listening, so this stub lets an object
            // despawn when no manager exists or it has stopped; the package throws
            // NotServerException whenever the caller is not the server.
            if (nm != null && nm.IsListening && !nm.IsServer) throw new NotServerException("Only server can despawn objects");
            Unregister();
            if (destroy) Destroy(gameObject);
        }

        void Unregister()
        {
            IsSpawned = false;
            var sm = NetworkManager != null ? NetworkManager.SpawnManager : null;
            if (sm != null && sm.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this)) sm.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in ChildNetworkBehaviours)
                try { b.OnNetworkDespawn(); } catch (Exception e) { Debug.LogException(e); }
        }

        // A clone of a spawned object starts unspawned.
        void Awake()
        {
            if (!IsSpawned) return;
            var sm = NetworkManager != null ? NetworkManager.SpawnManager : null;
            if (sm == null || !sm.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) || !ReferenceEquals(o, this)) { IsSpawned = false; NetworkObjectId = 0; }
        }

        // Destroying a spawned object on the server despawns it.
        void OnDestroy()
        {
            if (IsSpawned) Unregister();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkObject != null && NetworkObject.NetworkManager != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        bool IsRunning => NetworkManager != null && NetworkManager.IsListening;
        public bool IsServer => IsRunning && NetworkManager.IsServer;
        public bool IsHost => IsRunning && NetworkManager.IsHost;
        public bool IsClient => IsRunning && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        // The nearest NetworkObject on this object or a parent (looked up each time, so clones find their own).
        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var o = t.GetComponent<NetworkObject>();
                    if (o != null) return o;
                }
                return null;
            }
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        /// <summary>
        /// Empty in this stub; the package's NetworkBehaviour.OnDestroy does its own cleanup (such
        /// as its NetworkVariables), so overrides there must call base.OnDestroy.
        /// </summary>
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        ulong id;
        public ulong NetworkObjectId { get => id; set => id = value; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            id = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
        {
            if (gameObject == null) throw new ArgumentNullException(nameof(gameObject));
            var o = gameObject.GetComponent<NetworkObject>();
            if (o == null) throw new ArgumentException($"Cannot create {nameof(NetworkObjectReference)} from {nameof(GameObject)} without a {nameof(NetworkObject)} component.");
            this = new NetworkObjectReference(o);
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager != null ? networkManager : NetworkManager.Singleton;
            return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject) && networkObject != null;
        }

        public bool Equals(NetworkObjectReference other) => id == other.id;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && Equals(r);
        public override int GetHashCode() => id.GetHashCode();

        public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out var o) ? o : null;
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator GameObject(NetworkObjectReference r) => r.TryGet(out var o) ? o.gameObject : null;
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g);
    }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }
}
