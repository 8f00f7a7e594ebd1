/*
 * A client-to-server message that reports a grab contact. Send writes the owner and target network
 * ids, an attempt number and a core position. On the server, Receive checks that the sending
 * connection has client authority over the owner, then passes the data to every CrushingGrasp
 * state running on that object's state machines. The handler is registered and removed through
 * NetworkManagerSystem's global server start and stop events, and at once in Initialize if a
 * server is already active.
 */
using System;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>Carries one committed local grab hit from its owning client to the authoritative state.</summary>
public static class GrabContactNetwork
{
    /// <summary>
    /// One id is shared by sender and handler; StartServer throws if another handler already holds
    /// it.
    /// </summary>
    private const short MessageId = 27955;
    /// <summary>
    /// Records whether this class installed the handler, so repeated server starts do nothing.
    /// </summary>
    private static bool registered;

    public static void Initialize()
    {
        NetworkManagerSystem.onStartServerGlobal += StartServer;
        NetworkManagerSystem.onStopServerGlobal += StopServer;
        if (NetworkServer.active)
        {
            StartServer();
        }
    }

    public static void Shutdown()
    {
        NetworkManagerSystem.onStartServerGlobal -= StartServer;
        NetworkManagerSystem.onStopServerGlobal -= StopServer;
        StopServer();
    }

    private static void StartServer()
    {
        if (registered)
        {
            return;
        }
        if (NetworkServer.handlers.ContainsKey(MessageId))
        {
            throw new InvalidOperationException("Grab contact message ID is already registered.");
        }
        NetworkServer.RegisterHandler(MessageId, Receive);
        registered = true;
    }

    private static void StopServer()
    {
        // The handler is unregistered only while it is still this class's Receive, so another
        // handler under the same id is left in place; the flag is cleared either way.
        if (registered && NetworkServer.handlers.TryGetValue(MessageId, out var handler) &&
            handler == (NetworkMessageDelegate)Receive)
        {
            NetworkServer.UnregisterHandler(MessageId);
        }
        registered = false;
    }

    internal static void Send(CharacterBody owner, NetworkInstanceId target, uint attempt,
        Vector3 core)
    {
        var identity = owner ? owner.GetComponent<NetworkIdentity>() : null;
        var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        // The message is dropped without error when the owner has no NetworkIdentity or no client
        // is connected.
        if (!identity || client == null || !client.isConnected)
        {
            return;
        }
        client.Send(MessageId, new Contact
        {
            Owner = identity.netId,
            Target = target,
            Attempt = attempt,
            Core = core
        });
    }

    private static void Receive(NetworkMessage message)
    {
        if (!NetworkServer.active || message.conn == null)
        {
            return;
        }
        var packet = message.ReadMessage<Contact>();
        var ownerObject = NetworkServer.FindLocalObject(packet.Owner);
        var identity = ownerObject ? ownerObject.GetComponent<NetworkIdentity>() : null;
        // Drops packets whose owner is not found or is not authority-owned by the sending
        // connection, so a connection can report only for objects it has client authority over.
        if (!identity || identity!.clientAuthorityOwner != message.conn)
        {
            return;
        }
        // Every state machine on the owner is checked, and each one currently in CrushingGrasp
        // receives the contact.
        foreach (var machine in ownerObject.GetComponents<EntityStateMachine>())
        {
            if (machine.state is CrushingGrasp grasp)
            {
                grasp.ConfirmClientContact(packet.Target, packet.Attempt, packet.Core);
            }
        }
    }

    /// <summary>
    /// Serialize and Deserialize must keep the same field order.
    /// </summary>
    private sealed class Contact : MessageBase
    {
        public NetworkInstanceId Owner;
        public NetworkInstanceId Target;
        public uint Attempt;
        public Vector3 Core;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Owner);
            writer.Write(Target);
            writer.Write(Attempt);
            writer.Write(Core);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Owner = reader.ReadNetworkId();
            Target = reader.ReadNetworkId();
            Attempt = reader.ReadUInt32();
            Core = reader.ReadVector3();
        }
    }
}
