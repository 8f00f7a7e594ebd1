// Stand-in for the game's NetworkUser (RoR2; not the game's code): one player object per connected player,
// with the static instance lists and discovery events, its local user and its master.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkUser : NetworkBehaviour
    {
        public delegate void NetworkUserGenericDelegate(NetworkUser networkUser);

        static readonly List<NetworkUser> instancesList = new();
        static readonly List<NetworkUser> localPlayers = new();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();
        public static event NetworkUserGenericDelegate onNetworkUserDiscovered;
        public static event NetworkUserGenericDelegate onNetworkUserLost;

        public LocalUser localUser;
        public string userName { get; set; } = "";
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public GameObject masterObject { get; set; }
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        void OnEnable()
        {
            instancesList.Add(this);
            onNetworkUserDiscovered?.Invoke(this);
        }

        void OnDisable()
        {
            localPlayers.Remove(this);
            instancesList.Remove(this);
            onNetworkUserLost?.Invoke(this);
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            if (!localPlayers.Contains(this)) localPlayers.Add(this);
        }

        // Stand-in entry point: a player joins over `connection` (default: the host's own client) and gets a user
        // object; with a local user and the host's connection it is one of this machine's local players.
        public static NetworkUser CreateStandIn(LocalUser localUser = null, NetworkConnection connection = null, string userName = null)
        {
            if (!NetworkServer.active) throw new InvalidOperationException("The host is not running: start it with NetworkManagerSystem.StartHostStandIn().");
            connection ??= NetworkServer.localConnection;
            short controllerId = 0;
            foreach (var other in instancesList) if (other.connectionToClient == connection) controllerId++;
            var go = new GameObject("NetworkUser");
            var user = go.AddComponent<NetworkUser>();
            user.localUser = localUser;
            user.userName = userName ?? "Player " + (instancesList.Count);
            NetworkServer.AddPlayerForConnection(connection, go, controllerId);
            return user;
        }
    }
}
