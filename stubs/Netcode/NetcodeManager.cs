// Stand-in for Unity Netcode for GameObjects' NetworkManager, NetworkConfig and CustomMessagingManager: real TCP sockets, events raised in Update.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool EnableSceneManagement = true, ConnectionApproval;
        public uint TickRate = 30;
        public ushort ProtocolVersion;
        public int ClientConnectionBufferTimeout = 10;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
#pragma warning disable CS0067
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        /// <summary>
        /// This stub never raises it, because nothing in this class invokes it; in Netcode for
        /// GameObjects it fires when the transport fails.
        /// </summary>
        public event Action OnTransportFailure;
#pragma warning restore CS0067
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsListening => run != null;
        /// <summary>
        /// This is always false here, because Shutdown below tears everything down at once. In
        /// Netcode for GameObjects, Shutdown only marks the shutdown, and this reports true until
        /// it finishes on a later update.
        /// </summary>
        public bool ShutdownInProgress => false;
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public IReadOnlyList<ulong> ConnectedClientsIds => ids;
        readonly List<ulong> ids = new();
        Run run;

        public class ConnectionApprovalRequest { public byte[] Payload; public ulong ClientNetworkId; }
        /// <summary>
        /// Pending and CreatePlayerObject are never read in this stub, so approval is settled as
        /// soon as the callback returns and no player object is spawned. Netcode for GameObjects
        /// waits while Pending is true and spawns the player prefab when CreatePlayerObject is set.
        /// </summary>
        public class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }

        // One server or client run; events of a run that was shut down are never dispatched.
        sealed class Run
        {
            public readonly ConcurrentQueue<(NetcodeLink link, byte kind, byte[] body)> Events = new();
            public readonly ConcurrentDictionary<ulong, NetcodeLink> Links = new();
            public TcpListener Listener;
            public NetcodeLink Server;
            public long LastId;
            public volatile bool Stopped;
            public void Post(NetcodeLink link, byte kind, byte[] body) => Events.Enqueue((link, kind, body));
        }

        void Awake() => Singleton = this;
        void OnEnable() => Singleton = this;
        void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        UnityTransport Transport => NetworkConfig?.NetworkTransport as UnityTransport;
        /// <summary>
        /// The disconnect timeout is clamped to 1000–5000 ms here, so the default 30000 gives a 5 s
        /// connect and receive timeout; Unity Transport uses the configured value as it is.
        /// </summary>
        int Timeout => Math.Clamp(Transport.DisconnectTimeoutMS, 1000, 5000);

        public bool StartServer() => Listen(false);
        public bool StartHost() => Listen(true);

        bool Listen(bool host)
        {
            if (IsListening || Transport == null) return false;
            var r = new Run();
            try { r.Listener = new TcpListener(IPAddress.Parse(Transport.ListenAddress ?? "0.0.0.0"), Transport.Port); r.Listener.Start(); }
            catch (Exception) { return false; }
            Begin(r); IsServer = true; IsHost = IsConnectedClient = host;
            if (host) { ids.Add(ServerClientId); r.Post(null, 2, null); }
            int timeout = Timeout;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new NetcodeLink((ulong)Interlocked.Increment(ref r.LastId), r.Listener.AcceptSocket(), timeout, r.Post);
                        r.Links[link.Id] = link;
                        if (r.Stopped) link.Close(); else link.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient()
        {
            if (IsListening || Transport == null) return false;
            var r = new Run();
            Begin(r); DisconnectReason = "";
            r.Server = new NetcodeLink(ServerClientId, new Socket(SocketType.Stream, ProtocolType.Tcp), Timeout, r.Post);
            r.Server.Connect(Transport.Address, Transport.Port, NetworkConfig.ConnectionData ?? Array.Empty<byte>());
            return true;
        }

        void Begin(Run r) { run = r; ids.Clear(); LocalClientId = 0; CustomMessagingManager = new CustomMessagingManager(this); }

        public void Shutdown()
        {
            var r = run; run = null;
            if (r != null)
            {
                r.Stopped = true;
                r.Listener?.Stop();
                foreach (var link in r.Links.Values) link.Close();
                r.Server?.Close();
            }
            ids.Clear(); IsServer = IsHost = IsConnectedClient = false; CustomMessagingManager = null;
        }

        void Update()
        {
            var r = run;
            while (r != null && run == r && r.Events.TryDequeue(out var e)) Dispatch(r, e.link, e.kind, e.body);
        }

        void Dispatch(Run r, NetcodeLink link, byte kind, byte[] body)
        {
            if (IsServer)
            {
                if (link == null) { if (kind == 2) OnClientConnectedCallback?.Invoke(ServerClientId); else Deliver(ServerClientId, body, null); }
                else if (kind == 0) { if (r.Links.TryRemove(link.Id, out _) && link.Approved && ids.Remove(link.Id)) OnClientDisconnectCallback?.Invoke(link.Id); }
                else if (kind == 1 && !link.Answered) Approve(link, body);
                else if (kind == 4 && link.Approved) Deliver(link.Id, body, link);
            }
            else if (kind == 0) { var id = LocalClientId; Shutdown(); OnClientDisconnectCallback?.Invoke(id); }
            else if (kind == 2 && body.Length == 8 && !IsConnectedClient)
            {
                LocalClientId = BinaryPrimitives.ReadUInt64LittleEndian(body); IsConnectedClient = true;
                OnClientConnectedCallback?.Invoke(LocalClientId);
            }
            else if (kind == 3) DisconnectReason = Encoding.UTF8.GetString(body);
            else if (kind == 4 && IsConnectedClient) Deliver(ServerClientId, body, r.Server);
        }

        void Approve(NetcodeLink link, byte[] payload)
        {
            link.Answered = true;
            var response = new ConnectionApprovalResponse { Approved = true };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                try { ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = link.Id }, response); }
                catch (Exception e) { Debug.LogException(e); response.Approved = false; }
            }
            if (!response.Approved) { link.Send(3, Encoding.UTF8.GetBytes(response.Reason ?? "")); link.Finish(); return; }
            link.Approved = true; ids.Add(link.Id);
            var id = new byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(id, link.Id); link.Send(2, id);
            OnClientConnectedCallback?.Invoke(link.Id);
        }

        void Deliver(ulong sender, byte[] body, NetcodeLink link)
        {
            if (body.Length < 1 || body[0] + 1 > body.Length) { link?.Close(); return; }
            int start = 1 + body[0];
            if (!CustomMessagingManager.Handlers.TryGetValue(Encoding.UTF8.GetString(body, 1, body[0]), out var handler)) return;
            try { handler(sender, new FastBufferReader(body, Allocator.None, body.Length - start, start)); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal void Send(ulong clientId, byte[] body)
        {
            var r = run;
            if (r == null) return;
            if (!IsServer) { if (IsConnectedClient) r.Server.Send(4, body); }
            else if (clientId == ServerClientId) { if (IsHost) r.Post(null, 4, body); }
            else if (r.Links.TryGetValue(clientId, out var link) && link.Approved) link.Send(4, body);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new();
        readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => Handlers[name] = callback;

        /// <summary>
        /// networkDelivery is ignored: every message travels on the link's TCP stream, reliable and
        /// in order, whatever delivery is asked for.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var name = Encoding.UTF8.GetBytes(messageName);
            if (name.Length > 255) throw new ArgumentException("Message name too long", nameof(messageName));
            var payload = messageStream.ToArray();
            var body = new byte[1 + name.Length + payload.Length];
            body[0] = (byte)name.Length; name.CopyTo(body, 1); payload.CopyTo(body, 1 + name.Length);
            manager.Send(clientId, body);
        }
    }
}
