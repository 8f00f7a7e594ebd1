// Stand-in for UNET's server, client, connection, client scene and network manager (UnityEngine.Networking; not
// Unity's code). One process plays the host; loopback connections carry real serialised bytes between the ends.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UnityEngine.Networking
{
    // One object per loopback link. Send/SendByChannel/SendWriter go from the client end to the server: the bytes
    // reach NetworkServer's handler with this connection as `conn`. Server-to-client sends go through
    // NetworkServer.SendToClient/SendToAll and reach the handlers of `client` (the link's client end).
    public class NetworkConnection
    {
        public int hostId = -1;
        public int connectionId = -1;
        public bool isReady;
        public float lastMessageTime;
        public bool isConnected { get; internal set; }
        public HashSet<NetworkInstanceId> clientOwnedObjects { get; } = new();

        // Stand-in members: the client end of this link, and every message sent from it (header included).
        public NetworkClient client { get; internal set; }
        public readonly List<byte[]> sentMessages = new();

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);
        public virtual bool SendUnreliable(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultUnreliable);
        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) => SendWriter(NetworkServer.Pack(msgType, msg), channelId);

        public virtual bool SendWriter(NetworkWriter writer, int channelId)
        {
            if (!isConnected) return false;
            var bytes = writer.ToArray();
            sentMessages.Add(bytes);
            if (sentMessages.Count > 1024) sentMessages.RemoveAt(0);
            lastMessageTime = Time.time;
            if (NetworkServer.active && NetworkServer.connections.Contains(this)) NetworkServer.Deliver(this, bytes, channelId);
            return true;
        }

        // A loopback client leaving: the server destroys its players and owned objects, as UNET does.
        public virtual void Disconnect()
        {
            if (!isConnected) return;
            isConnected = false;
            NetworkServer.RemoveConnection(this);
        }

        /// <summary>
        /// The channel count is always 2 in this stub; UNET reports the number of channels the
        /// connection was set up with.
        /// </summary>
        public override string ToString() => $"hostId: {hostId} connectionId: {connectionId} isReady: {isReady} channel count: 2";
    }

    public sealed class NetworkServer
    {
        static readonly List<NetworkConnection> s_Connections = new();
        static readonly Dictionary<short, NetworkMessageDelegate> s_Handlers = new();
        static int nextConnectionId = 1;
        // The host's own client keeps one connection across host restarts, so what it owned stays its own.
        static readonly NetworkConnection hostConnection = new() { connectionId = 0, hostId = -1, isReady = true };

        public static bool active { get; private set; }
        public static bool localClientActive { get; private set; }
        public static ReadOnlyCollection<NetworkConnection> connections => s_Connections.AsReadOnly();
        public static Dictionary<short, NetworkMessageDelegate> handlers => s_Handlers;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.spawned;
        // Stand-in member: the server's connection of the host's own client (connectionId 0), while the host runs.
        public static NetworkConnection localConnection { get; private set; }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            if (msgType <= MsgType.InternalHighest) { Debug.LogError("RegisterHandler: Cannot replace system message handler " + msgType); return; }
            s_Handlers[msgType] = handler;
        }
        public static void UnregisterHandler(short msgType) => s_Handlers.Remove(msgType);

        public static GameObject FindLocalObject(NetworkInstanceId netId) => ClientScene.FindLocalObject(netId);

        public static void Spawn(GameObject obj)
        {
            if (!active) { Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server."); return; }
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!identity) { Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj); return; }
            // This stub only assigns the id and runs start callbacks; UNET's Spawn also sends
            // spawn messages to the connected clients, and no loopback client receives one here.
            identity.AssignNetId();
            identity.UpdateCallbacks();
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            Spawn(obj);
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            return identity && !identity.netId.IsEmpty() && identity.AssignClientAuthority(conn);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            var owner = player ? player.GetComponent<NetworkIdentity>() : null;
            if (!owner || owner.connectionToClient == null) { Debug.LogError("SpawnWithClientAuthority player object has no connectionToClient"); return false; }
            return SpawnWithClientAuthority(obj, owner.connectionToClient);
        }

        public static void UnSpawn(GameObject obj)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity) identity.ClearNetId();
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            UnSpawn(obj);
            Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var identity = player ? player.GetComponent<NetworkIdentity>() : null;
            if (!active || !identity || conn == null) { Debug.LogError("AddPlayer: playerGameObject has no NetworkIdentity, no connection or the server is not active."); return false; }
            // This stub has no check for a player already added under the same playerControllerId
            // on this connection; UNET logs an error and returns false in that case.
            identity.AssignNetId();
            identity.SetPlayer(conn, playerControllerId);
            return true;
        }

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool result = true;
            foreach (var conn in s_Connections.ToArray()) result &= SendToConnection(conn, msgType, msg);
            return result;
        }

        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            var conn = s_Connections.FirstOrDefault(c => c.connectionId == connectionId);
            if (conn == null) { Debug.LogError("Failed to send message to connection ID '" + connectionId + ", not found in connection list"); return; }
            SendToConnection(conn, msgType, msg);
        }

        static bool SendToConnection(NetworkConnection conn, short msgType, MessageBase msg)
        {
            if (!conn.isConnected || conn.client == null) return false;
            conn.client.Deliver(Pack(msgType, msg).ToArray(), Channels.DefaultReliable);
            return true;
        }

        // Stand-in member: another client joins the running host through a loopback link.
        public static NetworkConnection AddLoopbackClient()
        {
            if (!active) throw new System.InvalidOperationException("The host is not running: start it with NetworkManagerSystem.StartHostStandIn().");
            var conn = new NetworkConnection { connectionId = nextConnectionId++, hostId = 0, isReady = true, isConnected = true };
            conn.client = new NetworkClient(conn);
            s_Connections.Add(conn);
            return conn;
        }

        // Stand-in member: hands a recorded message (header included, e.g. from NetworkConnection.sentMessages) to the
        // server's handler as if `conn` had sent it.
        public static void Deliver(NetworkConnection conn, byte[] message, int channelId = Channels.DefaultReliable)
        {
            if (!active) return;
            var netMsg = Unpack(message, conn, channelId);
            if (s_Handlers.TryGetValue(netMsg.msgType, out var handler)) handler(netMsg);
            else Debug.LogError("Unknown message ID " + netMsg.msgType + " connId:" + conn?.connectionId);
        }

        internal static NetworkWriter Pack(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter();
            writer.StartMessage(msgType);
            msg.Serialize(writer);
            writer.FinishMessage();
            return writer;
        }

        internal static NetworkMessage Unpack(byte[] message, NetworkConnection conn, int channelId)
        {
            var header = new NetworkReader(message);
            int size = header.ReadUInt16();
            short msgType = header.ReadInt16();
            return new NetworkMessage { msgType = msgType, conn = conn, channelId = channelId, reader = new NetworkReader(header.ReadBytes(size)) };
        }

        internal static void Listen()
        {
            active = true;
            localConnection = hostConnection;
            localConnection.isConnected = true;
            s_Connections.Add(localConnection);
        }

        // Gives scene objects that woke before the server started their net ids.
        public static bool SpawnObjects()
        {
            if (!active) return false;
            foreach (var identity in Object.FindObjectsOfType<NetworkIdentity>()) Spawn(identity.gameObject);
            return true;
        }

        internal static NetworkClient ConnectLocalClient()
        {
            var client = new NetworkClient(localConnection);
            localConnection.client = client;
            localClientActive = true;
            NetworkClient.StartLocal(client);
            return client;
        }

        public static void Shutdown()
        {
            foreach (var conn in s_Connections) conn.isConnected = false;
            s_Connections.Clear();
            active = false;
            localClientActive = false;
            localConnection = null;
            foreach (var identity in NetworkIdentity.spawned.Values.ToArray()) if (identity) identity.ResetCallbacks();
        }

        internal static void RemoveConnection(NetworkConnection conn)
        {
            if (!s_Connections.Remove(conn)) return;
            foreach (var id in conn.clientOwnedObjects.ToArray())
            {
                var go = FindLocalObject(id);
                if (go) Destroy(go);
            }
            conn.clientOwnedObjects.Clear();
        }
    }

    public class NetworkClient
    {
        static readonly List<NetworkClient> s_Clients = new();
        public static bool active { get; private set; }
        // The connection of this process's own client (the host's local client, or a client-only stand-in run).
        internal static NetworkConnection localConnection { get; private set; }

        readonly Dictionary<short, NetworkMessageDelegate> m_Handlers = new();
        public Dictionary<short, NetworkMessageDelegate> handlers => m_Handlers;
        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null && connection.isConnected;

        public NetworkClient() { }
        internal NetworkClient(NetworkConnection connection)
        {
            this.connection = connection;
            connection.client = this;
        }

        /// <summary>
        /// Unlike UNET, whose client refuses handlers for system ids (at or below
        /// MsgType.InternalHighest) with an error, this stub accepts any id.
        /// </summary>
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => m_Handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => m_Handlers.Remove(msgType);

        public bool Send(short msgType, MessageBase msg) => isConnected && connection.Send(msgType, msg);
        public bool SendUnreliable(short msgType, MessageBase msg) => isConnected && connection.SendUnreliable(msgType, msg);
        public bool SendByChannel(short msgType, MessageBase msg, int channelId) => isConnected && connection.SendByChannel(msgType, msg, channelId);
        public bool SendWriter(NetworkWriter writer, int channelId) => isConnected && connection.SendWriter(writer, channelId);

        internal void Deliver(byte[] message, int channelId)
        {
            var netMsg = NetworkServer.Unpack(message, connection, channelId);
            if (m_Handlers.TryGetValue(netMsg.msgType, out var handler)) handler(netMsg);
            else Debug.LogError("Unknown message ID " + netMsg.msgType + " connId:" + connection?.connectionId);
        }

        internal static void StartLocal(NetworkClient client)
        {
            s_Clients.Add(client);
            localConnection = client.connection;
            active = true;
            foreach (var identity in NetworkIdentity.spawned.Values.ToArray()) if (identity) identity.UpdateCallbacks();
        }

        // A client-only run: this process is a client of a host that is not in it; sends are only recorded.
        internal static NetworkClient StartRemote(NetworkConnection connection)
        {
            connection ??= new NetworkConnection { connectionId = 1, hostId = 0, isReady = true };
            connection.isConnected = true;
            var client = new NetworkClient(connection);
            StartLocal(client);
            return client;
        }

        internal static void ShutdownAll()
        {
            foreach (var client in s_Clients) if (client.connection != null) client.connection.isConnected = false;
            s_Clients.Clear();
            localConnection = null;
            active = false;
        }
    }

    public class ClientScene
    {
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.spawned;
        /// <summary>
        /// In this stub this is true whenever a client is active; in UNET it turns true only once
        /// ClientScene.Ready has been called.
        /// </summary>
        public static bool ready => NetworkClient.active;

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (!NetworkIdentity.spawned.TryGetValue(netId, out var identity)) return null;
            if (identity) return identity.gameObject;
            NetworkIdentity.spawned.Remove(netId);
            return null;
        }
    }

    // Starting the host: StartHost() raises OnStartHost, starts the server (OnStartServer), spawns scene objects and
    // connects the local client (OnStartClient). StopHost() raises OnStopHost, OnStopServer, OnStopClient, then shuts
    // down. Destroying the singleton (e.g. Engine.Reset) stops a running session.
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;
        public bool isNetworkActive;

        public virtual NetworkClient StartHost()
        {
            if (NetworkServer.active) return client;
            if (NetworkClient.active) StopClient();
            singleton = this;
            OnStartHost();
            NetworkServer.Listen();
            isNetworkActive = true;
            OnStartServer();
            NetworkServer.SpawnObjects();
            client = NetworkServer.ConnectLocalClient();
            OnStartClient(client);
            return client;
        }

        // A client-only run (no server in this process), connected over the given connection or a new one.
        public NetworkClient StartClient(NetworkConnection connection)
        {
            if (NetworkServer.active) StopHost();
            if (NetworkClient.active) StopClient();
            singleton = this;
            client = NetworkClient.StartRemote(connection);
            isNetworkActive = true;
            OnStartClient(client);
            return client;
        }
        public NetworkClient StartClient() => StartClient(null);

        public void StopHost()
        {
            if (!NetworkServer.active && !NetworkClient.active) return;
            OnStopHost();
            StopServer();
            StopClient();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.Shutdown();
            isNetworkActive = NetworkClient.active;
        }

        public void StopClient()
        {
            if (client == null && !NetworkClient.active) return;
            OnStopClient();
            NetworkClient.ShutdownAll();
            client = null;
            isNetworkActive = NetworkServer.active;
        }

        public virtual void OnStartHost() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient(NetworkClient client) { }
        public virtual void OnStopHost() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }

        void Awake()
        {
            if (!singleton) singleton = this;
        }

        void OnDestroy()
        {
            if (ReferenceEquals(singleton, this))
            {
                StopHost();
                singleton = null;
            }
        }
    }
}
