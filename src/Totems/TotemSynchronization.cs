/*
 * Carries each local player's equipped Totem levels to the server and applies them there as buff
 * stacks. Every quarter second, a client sends only the levels that changed since the last
 * successful send. A host writes its own players' levels straight into the server table. The
 * server checks incoming messages, stores levels per user and body, then applies them to every
 * user's current body and raises ServerLevelsApplied. Initialize must run once before use, and
 * Shutdown undoes it.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UserProfile = RoR2.UserProfile;

namespace RiskOfInvincible.Totems
{
    public sealed class TotemSynchronization : MonoBehaviour
    {
        private sealed class Preference : MessageBase
        {
            /// <summary>
            /// Identifies the sender's NetworkUser; the server checks it against the connection the
            /// message arrived on.
            /// </summary>
            public NetworkInstanceId User;
            public string Body;
            public byte Level;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(User);
                writer.Write(Body);
                writer.Write(Level);
            }

            public override void Deserialize(NetworkReader reader)
            {
                User = reader.ReadNetworkId();
                Body = reader.ReadString();
                Level = reader.ReadByte();
            }
        }

        private const short MessageId = 0x6D31;

        /// <summary>
        /// Server side: the last accepted level per user and body name. Apply reads from this
        /// table.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<NetworkUser, System.Collections.Generic.Dictionary<string, int>> server
            = new System.Collections.Generic.Dictionary<NetworkUser, System.Collections.Generic.Dictionary<string, int>>();
        /// <summary>
        /// Client side: the last level sent successfully per local user and body name, used to skip
        /// resending unchanged values.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<NetworkUser, System.Collections.Generic.Dictionary<string, int>> sent
            = new System.Collections.Generic.Dictionary<NetworkUser, System.Collections.Generic.Dictionary<string, int>>();
        private static TotemSynchronization instance;
        private bool ownsHandler;
        private NetworkConnection lastClientConnection;
        private float nextPoll;

        public static event System.Action ServerLevelsApplied;

        public static void Initialize(GameObject owner)
        {
            // Only one instance is allowed, so handlers and event subscriptions are never doubled.
            if (instance)
                throw new InvalidOperationException("Totem synchronization is already initialized.");
            instance = owner.AddComponent<TotemSynchronization>();
            RoR2.Networking.NetworkManagerSystem.onStartServerGlobal += instance.StartServer;
            RoR2.Networking.NetworkManagerSystem.onStopServerGlobal += instance.StopServer;
            RoR2.NetworkUser.onNetworkUserLost += instance.UserLost;
            // When a server is already running, the start event has already fired, so the handler
            // is registered here directly.
            if (NetworkServer.active)
                instance.StartServer();
        }

        public static void Shutdown()
        {
            if (!instance)
                return;
            RoR2.Networking.NetworkManagerSystem.onStartServerGlobal -= instance.StartServer;
            RoR2.Networking.NetworkManagerSystem.onStopServerGlobal -= instance.StopServer;
            RoR2.NetworkUser.onNetworkUserLost -= instance.UserLost;
            instance.StopServer();
            Destroy(instance);
            instance = null;
        }

        private void StartServer()
        {
            server.Clear();
            sent.Clear();
            // Another handler on this message ID is treated as an error rather than being
            // replaced.
            if (NetworkServer.handlers.ContainsKey(MessageId))
                throw new InvalidOperationException(
                    "Totem message ID is in use; remove duplicate/legacy framework installations.");
            NetworkServer.RegisterHandler(MessageId, Receive);
            ownsHandler = true;
        }

        private void StopServer()
        {
            NetworkMessageDelegate handler;
            // Only removes the handler when this instance registered it and it is still this
            // instance's Receive, leaving any other registration in place.
            if (ownsHandler
                && NetworkServer.handlers.TryGetValue(MessageId, out handler)
                && handler == (NetworkMessageDelegate)Receive)
                NetworkServer.UnregisterHandler(MessageId);
            ownsHandler = false;
            server.Clear();
            sent.Clear();
        }

        private void UserLost(RoR2.NetworkUser user)
        {
            server.Remove(user);
            sent.Remove(user);
        }

        /// <summary>
        /// Returns the user's inner table, creating an empty one on first use.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int> Values(
            System.Collections.Generic.Dictionary<NetworkUser,
            System.Collections.Generic.Dictionary<string, int>> table,
            NetworkUser user)
        {
            System.Collections.Generic.Dictionary<string, int> values;
            if (!table.TryGetValue(user, out values))
            {
                values = new System.Collections.Generic.Dictionary<string, int>(
                    System.StringComparer.Ordinal);
                table.Add(user, values);
            }
            return values;
        }

        private void Receive(NetworkMessage message)
        {
            if (!NetworkServer.active)
                return;
            Preference request = message.ReadMessage<Preference>();
            GameObject owner = NetworkServer.FindLocalObject(request.User);
            RoR2.NetworkUser user = owner ? owner.GetComponent<RoR2.NetworkUser>() : null;
            TotemEntry entry;
            // Accepted only when the named NetworkUser belongs to the sending connection, the
            // level is at most 50 and the body is registered. This stops a client from setting
            // another player's level or an unknown body.
            if (user && user.connectionToClient == message.conn
                && request.Level <= TotemProgressRules.MaximumLevel
                && TotemRegistry.TryGet(request.Body, out entry))
            {
                Values(server, user)[request.Body] = request.Level;
                Apply(user);
            }
        }

        private void Update()
        {
            if (Time.unscaledTime < nextPoll)
                return;
            // Unscaled time keeps polling at four times a second even while game time is slowed or
            // paused.
            nextPoll = Time.unscaledTime + 0.25f;
            NetworkClient currentClient = NetworkManager.singleton ? NetworkManager.singleton.client : null;
            NetworkConnection connection = currentClient != null && currentClient.isConnected
                ? currentClient.connection : null;
            // A client clears its sent cache when it loses or changes its connection, so every
            // level is resent to the new server.
            if (!NetworkServer.active && (connection == null || connection != lastClientConnection))
                sent.Clear();
            lastClientConnection = connection;
            foreach (RoR2.NetworkUser user in RoR2.NetworkUser.readOnlyLocalPlayersList)
            {
                UserProfile profile = user.localUser?.userProfile;
                if (profile == null)
                    continue;
                foreach (TotemEntry entry in TotemRegistry.Entries)
                {
                    // An unequipped totem counts as level 0, and EquippedLevel keeps the value
                    // within 0–50, so the byte cast below cannot overflow.
                    int level = TotemProgressRules.EquippedLevel(
                        entry.Level(profile), entry.Equipped(profile));
                    if (NetworkServer.active)
                    {
                        Values(server, user)[entry.BodyName] = level;
                        continue;
                    }
                    System.Collections.Generic.Dictionary<string, int> stored = Values(sent, user);
                    int previous;
                    if (stored.TryGetValue(entry.BodyName, out previous) && previous == level)
                        continue;
                    NetworkClient client = NetworkManager.singleton
                        ? NetworkManager.singleton.client : null;
                    // A level is recorded as sent only when Send succeeds, so a failed send is
                    // retried on the next poll.
                    if (client != null && client.isConnected && client.Send(MessageId, new Preference
                    {
                        User = user.netId,
                        Body = entry.BodyName,
                        Level = (byte)level
                    }))
                        stored[entry.BodyName] = level;
                }
            }
            if (!NetworkServer.active)
                return;
            // The server reapplies levels every poll, so a freshly spawned or swapped body picks
            // up its level within a quarter second.
            foreach (RoR2.NetworkUser user in RoR2.NetworkUser.readOnlyInstancesList)
                Apply(user);
            if (ServerLevelsApplied != null)
                ServerLevelsApplied();
        }

        private void Apply(RoR2.NetworkUser user)
        {
            RoR2.CharacterBody body = user.master ? user.master.GetBody() : null;
            if (!body)
                return;
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            TotemEntry entry;
            if (!TotemRegistry.TryGet(bodyName, out entry))
                return;
            int level;
            System.Collections.Generic.Dictionary<string, int> values;
            // A user or body with no stored level gets 0, which clears that totem's buff stacks.
            level = server.TryGetValue(user, out values) && values.TryGetValue(bodyName, out level)
                ? level : 0;
            entry.ApplyLevel(body, level);
        }
    }
}
