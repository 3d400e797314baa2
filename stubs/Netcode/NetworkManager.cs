// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): a working replacement in which a host
// and its clients, one process each, talk over TCP on loopback. Named messages reach the registered
// handler in the frame loop; spawned objects appear on every peer from their registered prefab.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Host and clients exchange frames of a name and a body over plain TCP, where Unity uses its
    /// transport layer. A thread per connection fills a queue, and Update drains that queue on the
    /// main thread.
    /// </summary>
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> _prefabs = new();
        public IReadOnlyList<NetworkPrefab> Prefabs => _prefabs;
        public void Add(NetworkPrefab prefab) => _prefabs.Add(prefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new();
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        private readonly NetworkManager _manager;
        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter stream) => _manager.Send(clientId, name, stream.ToArray());
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter stream)
        {
            foreach (var id in clientIds) SendNamedMessage(name, id, stream);
        }

        internal void Handle(ulong sender, string name, byte[] data)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private const string Hello = "__hello", Joined = "__joined", Left = "__left", Spawned = "__spawn";

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig { get; set; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected.ToList();
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

        /// <summary>Transport settings (stand-in only): where the host listens and a client connects.</summary>
        public string Address = "127.0.0.1";
        public int Port = 7777;

        private readonly List<ulong> _connected = new();
        private ConcurrentQueue<(ulong from, string name, byte[] data)> _inbox = new();
        private readonly Dictionary<ulong, Peer> _peers = new();
        private TcpListener _listener;
        private ulong _nextClient = 1, _nextObject = 1000;

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        /// <summary>
        /// Starting the host never raises OnClientConnectedCallback for the host's own client; only
        /// remote clients that join raise it. Unity raises that callback for the host itself when
        /// the host starts.
        /// </summary>
        public bool StartHost()
        {
            _listener = new TcpListener(IPAddress.Parse(Address), Port);
            try { _listener.Start(); }
            catch (SocketException e)
            {
                Console.WriteLine($"Netcode: could not host on {Address}:{Port}: {e.Message}");
                return false;
            }
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Begin(server: true, id: ServerClientId);
            _nextClient = 1;
            Console.WriteLine($"Netcode: hosting on {Address}:{Port}");
            var listener = _listener;
            var inbox = _inbox;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var peer = new Peer(listener.AcceptTcpClient()) { Id = Interlocked.Increment(ref _nextClient) - 1 };
                        peer.Write(Hello, BitConverter.GetBytes(peer.Id));
                        lock (_peers) _peers[peer.Id] = peer;
                        inbox.Enqueue((peer.Id, Joined, null));
                        peer.Listen(inbox, Left);
                    }
                }
                catch (Exception) { } // the listener was stopped
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// This blocks until the host's greeting arrives and fails at once if the connection is
        /// refused. OnClientConnectedCallback is never raised for the local client. Unity's
        /// StartClient returns before the connection is made and raises that callback once it
        /// completes.
        /// </summary>
        public bool StartClient()
        {
            try
            {
                var peer = new Peer(new TcpClient(Address, Port));
                var (name, data) = peer.Read();
                if (name != Hello) return false;
                peer.Id = ServerClientId;
                lock (_peers) _peers[ServerClientId] = peer;
                Begin(server: false, id: BitConverter.ToUInt64(data));
                _connected.Add(ServerClientId);
                peer.Listen(_inbox, Left);
                Console.WriteLine($"Netcode: joined {Address}:{Port} as client {LocalClientId}");
                return true;
            }
            catch (SocketException e)
            {
                Console.WriteLine($"Netcode: could not connect to {Address}:{Port}: {e.Message}");
                return false;
            }
        }

        private void Begin(bool server, ulong id)
        {
            IsServer = server;
            IsListening = true;
            LocalClientId = id;
            _connected.Clear();
            _connected.Add(id);
            _inbox = new();
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        /// <summary>
        /// Everything is closed at once here. Unity's Shutdown by default completes later, in its
        /// own update loop.
        /// </summary>
        public void Shutdown()
        {
            _listener?.Stop();
            _listener = null;
            lock (_peers)
            {
                foreach (var p in _peers.Values) p.Close();
                _peers.Clear();
            }
            _connected.Clear();
            IsServer = IsListening = false;
            CustomMessagingManager = null;
            SpawnManager = null;
        }

        internal void Send(ulong to, string name, byte[] data)
        {
            if (!IsListening) return;
            if (to == LocalClientId) { _inbox.Enqueue((to, name, data)); return; }
            Peer peer;
            lock (_peers) peer = _peers.GetValueOrDefault(IsServer ? to : ServerClientId);
            peer?.Write(name, data);
        }

        /// <summary>Reads the network: what arrived since the last frame goes to its handler.</summary>
        private void Update()
        {
            while (IsListening && _inbox.TryDequeue(out var m))
            {
                switch (m.name)
                {
                    case Joined:
                        _connected.Add(m.from);
                        foreach (var o in SpawnManager.SpawnedObjects.Values.Where(o => !o.InScene)) Send(m.from, Spawned, SpawnMessage(o));
                        OnClientConnectedCallback?.Invoke(m.from);
                        break;
                    case Left:
                        _connected.Remove(m.from);
                        OnClientDisconnectCallback?.Invoke(m.from);
                        break;
                    case Spawned:
                        SpawnFromHost(m.data);
                        break;
                    default:
                        try { CustomMessagingManager.Handle(m.from, m.name, m.data); }
                        catch (Exception e) { Debug.LogError($"Netcode: handler for {m.name} failed: {e}"); }
                        break;
                }
            }
        }

        internal void Spawn(NetworkObject o)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can spawn objects");
            o.Register(_nextObject++, ServerClientId);
            foreach (var id in _connected.Where(c => c != ServerClientId)) Send(id, Spawned, SpawnMessage(o));
        }

        /// <summary>
        /// A spawn here carries only the prefab hash, the ids, the position and the rotation.
        /// Unity's spawn data also carries scale, parent and network variable state.
        /// </summary>
        private static byte[] SpawnMessage(NetworkObject o)
        {
            var w = new FastBufferWriter(64, Collections.Allocator.Temp);
            w.WriteValueSafe(o.Hash);
            w.WriteValueSafe(o.NetworkObjectId);
            w.WriteValueSafe(o.OwnerClientId);
            w.WriteValueSafe(o.transform.position);
            w.WriteValueSafe(o.transform.rotation);
            return w.ToArray();
        }

        private void SpawnFromHost(byte[] data)
        {
            var r = new FastBufferReader(data);
            r.ReadValueSafe(out uint hash);
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out Vector3 position);
            r.ReadValueSafe(out Quaternion rotation);
            var prefab = NetworkConfig.Prefabs.Prefabs.FirstOrDefault(p => p.Prefab.GetComponent<NetworkObject>()?.Hash == hash);
            if (prefab == null) { Debug.LogError($"Netcode: no prefab registered with hash {hash}"); return; }
            var go = Instantiate(prefab.Prefab, position, rotation);
            go.GetComponent<NetworkObject>().Register(id, owner);
        }

        /// <summary>One TCP connection: frames of a name and a body, each behind its length.</summary>
        private class Peer
        {
            private readonly TcpClient _client;
            private readonly BinaryWriter _out;
            private readonly BinaryReader _in;
            public ulong Id;

            public Peer(TcpClient client)
            {
                _client = client;
                client.NoDelay = true;
                _out = new BinaryWriter(client.GetStream());
                _in = new BinaryReader(client.GetStream());
            }

            public void Write(string name, byte[] data)
            {
                try
                {
                    lock (_out)
                    {
                        _out.Write(name);
                        _out.Write(data?.Length ?? 0);
                        if (data != null) _out.Write(data);
                        _out.Flush();
                    }
                }
                catch (Exception) { } // the other side has gone; its reader says so
            }

            public (string, byte[]) Read()
            {
                string name = _in.ReadString();
                return (name, _in.ReadBytes(_in.ReadInt32()));
            }

            public void Listen(ConcurrentQueue<(ulong, string, byte[])> inbox, string left) => new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var (name, data) = Read();
                        inbox.Enqueue((Id, name, data));
                    }
                }
                catch (Exception) { inbox.Enqueue((Id, left, null)); }
            }) { IsBackground = true }.Start();

            public void Close() => _client.Close();
        }
    }
}
