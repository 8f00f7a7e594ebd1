// Stand-in for the game's network manager (RoR2.Networking; not the game's code): the global server/client
// start and stop events, raised from the UNET stand-in's host flow, and the static calls that start a host.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static new NetworkManagerSystem singleton => NetworkManager.singleton as NetworkManagerSystem;

        public static event Action onStartServerGlobal;
        public static event Action onStopServerGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        public static event Action onStopClientGlobal;

        public override void OnStartServer() { base.OnStartServer(); onStartServerGlobal?.Invoke(); }
        public override void OnStopServer() { onStopServerGlobal?.Invoke(); base.OnStopServer(); }
        public override void OnStartClient(NetworkClient client) { base.OnStartClient(client); onStartClientGlobal?.Invoke(client); }
        public override void OnStopClient() { onStopClientGlobal?.Invoke(); base.OnStopClient(); }

        static NetworkManagerSystem Ensure()
        {
            var current = singleton;
            if (current) return current;
            current = new GameObject("NetworkManagerSystem").AddComponent<NetworkManagerSystem>();
            NetworkManager.singleton = current;
            return current;
        }

        // Stand-in entry points: this process plays the host (server + local client, connectionId 0), or a client
        // only (no server here; its sends are recorded on its connection's sentMessages).
        public static NetworkManagerSystem StartHostStandIn()
        {
            var manager = Ensure();
            manager.StartHost();
            return manager;
        }

        public static NetworkManagerSystem StartClientStandIn(NetworkConnection connection = null)
        {
            var manager = Ensure();
            manager.StartClient(connection);
            return manager;
        }

        public static void StopHostStandIn()
        {
            var manager = singleton;
            if (manager) manager.StopHost();
        }
    }
}
