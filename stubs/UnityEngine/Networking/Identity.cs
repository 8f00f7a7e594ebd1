// Stand-in for UNET's NetworkIdentity and NetworkBehaviour (UnityEngine.Networking; not Unity's code): net ids,
// server/client/authority flags computed from the one-process host, start callbacks and dirty bits.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> spawned = new();
        static uint nextNetId = 1;

        NetworkInstanceId m_NetId;
        NetworkConnection m_ClientAuthorityOwner, m_ConnectionToClient;
        bool m_IsPlayer;
        short m_PlayerControllerId = -1;
        bool serverStarted, clientStarted, authorityStarted, localPlayerStarted;

        public bool localPlayerAuthority { get; set; }
        public NetworkInstanceId netId => m_NetId;
        public short playerControllerId => m_PlayerControllerId;
        public NetworkConnection clientAuthorityOwner => m_ClientAuthorityOwner;
        public NetworkConnection connectionToClient => m_ConnectionToClient;
        public NetworkConnection connectionToServer => isLocalPlayer ? NetworkClient.localConnection : null;
        public bool isServer => NetworkServer.active && !m_NetId.IsEmpty();
        public bool isClient => NetworkClient.active && !m_NetId.IsEmpty();
        public bool isLocalPlayer => m_IsPlayer && IsLocalConnection(m_ClientAuthorityOwner);

        // On the host: server-owned objects have authority unless localPlayerAuthority; client-owned ones only when
        // the owner is the host's own client. On a client: only objects owned by its connection.
        public bool hasAuthority
        {
            get
            {
                if (m_NetId.IsEmpty()) return false;
                if (NetworkServer.active) return m_ClientAuthorityOwner == null ? !localPlayerAuthority : IsLocalConnection(m_ClientAuthorityOwner);
                return IsLocalConnection(m_ClientAuthorityOwner);
            }
        }

        static bool IsLocalConnection(NetworkConnection conn) => conn != null && NetworkClient.active && conn == NetworkClient.localConnection;

        public bool AssignClientAuthority(NetworkConnection conn)
        {
            if (!isServer) { Debug.LogError("AssignClientAuthority can only be call on the server for spawned objects."); return false; }
            // Unlike UNET, which also refuses with an error when localPlayerAuthority is not set,
            // this stub hands authority to a connection whatever that flag is.
            if (m_ClientAuthorityOwner != null && conn != m_ClientAuthorityOwner)
            {
                Debug.LogError("AssignClientAuthority for " + gameObject + " already has an owner. Use RemoveClientAuthority() first.");
                return false;
            }
            if (conn == null) { Debug.LogError("AssignClientAuthority for " + gameObject + " owner cannot be null."); return false; }
            SetOwner(conn);
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (!isServer) { Debug.LogError("RemoveClientAuthority can only be call on the server for spawned objects."); return false; }
            if (m_ConnectionToClient != null) { Debug.LogError("RemoveClientAuthority cannot remove authority for a player object"); return false; }
            if (m_ClientAuthorityOwner == null || conn != m_ClientAuthorityOwner) return false;
            SetOwner(null);
            return true;
        }

        internal void SetOwner(NetworkConnection conn)
        {
            bool had = hasAuthority;
            m_ClientAuthorityOwner?.clientOwnedObjects.Remove(m_NetId);
            m_ClientAuthorityOwner = conn;
            conn?.clientOwnedObjects.Add(m_NetId);
            if (had && !hasAuthority)
            {
                authorityStarted = false;
                foreach (var b in Behaviours()) b.OnStopAuthority();
            }
            UpdateCallbacks();
        }

        internal void SetPlayer(NetworkConnection conn, short playerControllerId)
        {
            m_IsPlayer = true;
            m_PlayerControllerId = playerControllerId;
            m_ConnectionToClient = conn;
            SetOwner(conn);
        }

        internal void AssignNetId()
        {
            if (!m_NetId.IsEmpty()) return;
            m_NetId = new NetworkInstanceId(nextNetId++);
            spawned[m_NetId] = this;
        }

        internal void ClearNetId()
        {
            if (!m_NetId.IsEmpty() && spawned.TryGetValue(m_NetId, out var held) && ReferenceEquals(held, this)) spawned.Remove(m_NetId);
            m_ClientAuthorityOwner?.clientOwnedObjects.Remove(m_NetId);
            m_NetId = default;
            ResetCallbacks();
        }

        internal void ResetCallbacks() => serverStarted = clientStarted = authorityStarted = localPlayerStarted = false;

        NetworkBehaviour[] Behaviours() => gameObject ? gameObject.GetComponents<NetworkBehaviour>() : new NetworkBehaviour[0];

        // Runs each start callback whose condition now holds and that has not run yet.
        internal void UpdateCallbacks()
        {
            if (!this || m_NetId.IsEmpty()) return;
            if (isServer && !serverStarted) { serverStarted = true; foreach (var b in Behaviours()) b.OnStartServer(); }
            if (isClient && !clientStarted) { clientStarted = true; foreach (var b in Behaviours()) b.OnStartClient(); }
            if (hasAuthority && !authorityStarted) { authorityStarted = true; foreach (var b in Behaviours()) b.OnStartAuthority(); }
            if (isLocalPlayer && !localPlayerStarted) { localPlayerStarted = true; foreach (var b in Behaviours()) b.OnStartLocalPlayer(); }
        }

        internal override Component CloneComponent()
        {
            var copy = (NetworkIdentity)base.CloneComponent();
            copy.m_NetId = default;
            copy.m_ClientAuthorityOwner = copy.m_ConnectionToClient = null;
            copy.m_IsPlayer = false;
            copy.m_PlayerControllerId = -1;
            copy.ResetCallbacks();
            return copy;
        }

        void Awake()
        {
            // A net id comes on Awake whenever the server is active, so such an object reports
            // isServer without a NetworkServer.Spawn call; in UNET only spawning (or SpawnObjects
            // for scene objects) assigns the id.
            if (NetworkServer.active) AssignNetId();
        }

        // Objects that woke on the active server without an explicit Spawn get their start callbacks here.
        void Start() => UpdateCallbacks();

        void OnDestroy()
        {
            foreach (var b in Behaviours()) b.OnNetworkDestroy();
            ClearNetId();
        }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        uint m_SyncVarDirtyBits;

        public NetworkIdentity netIdentity => gameObject ? GetComponent<NetworkIdentity>() : null;
        public NetworkInstanceId netId => netIdentity is { } id && id ? id.netId : NetworkInstanceId.Zero;
        public bool isServer => netIdentity is { } id && id && id.isServer;
        public bool isClient => netIdentity is { } id && id && id.isClient;
        public bool isLocalPlayer => netIdentity is { } id && id && id.isLocalPlayer;
        public bool hasAuthority => netIdentity is { } id && id && id.hasAuthority;
        public bool localPlayerAuthority => netIdentity is { } id && id && id.localPlayerAuthority;
        public NetworkConnection connectionToServer => netIdentity is { } id && id ? id.connectionToServer : null;
        public NetworkConnection connectionToClient => netIdentity is { } id && id ? id.connectionToClient : null;
        public short playerControllerId => netIdentity is { } id && id ? id.playerControllerId : (short)-1;

        protected uint syncVarDirtyBits => m_SyncVarDirtyBits;
        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;
        /// <summary>
        /// This stub only zeroes the bits; UNET's ClearAllDirtyBits also records Time.time as the
        /// last send time, which its send-interval timing reads.
        /// </summary>
        public void ClearAllDirtyBits() => m_SyncVarDirtyBits = 0;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState) writer.WritePackedUInt32(0);
            return false;
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState) reader.ReadPackedUInt32();
        }

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual void OnNetworkDestroy() { }
        public virtual float GetNetworkSendInterval() => 0.1f;
    }
}
