/*
 * Shares a body's flight presentation state (velocity, aim, move, speed, bank, pitch, braking,
 * sprinting) from whichever peer has motor authority. The authority builds a snapshot every 0.05
 * s. A server accepts it directly, while a client sends a custom message whose server handler
 * first checks that the sending connection owns the body. Accepting marks the behaviour dirty, so
 * the server replicates the snapshot to clients through OnSerialize. Wrapping sequence numbers
 * reject stale or duplicate snapshots, Valid rejects out-of-range ones, and readers trust the data
 * only through HasSnapshot.
 */
using System;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Flight;

public sealed class FlightPresentationSync : NetworkBehaviour
{
    /// <summary>
    /// StartServer throws if any other handler already holds this ID.
    /// </summary>
    private const short MessageId = 27954;
    private const float Interval = 0.05f;
    /// <summary>
    /// Static, because one server handler serves every instance.
    /// </summary>
    private static bool ownsHandler;
    private FlightController flight;
    private CharacterBody body;

    private struct Snapshot
    {
        public uint Sequence;
        public Vector3 Velocity;
        public Vector3 Aim;
        public Vector3 Move;
        public float Speed;
        public float Bank;
        public float Pitch;
        public bool Braking;
        public bool Sprinting;

        /// <summary>
        /// Field order here must match Read exactly.
        /// </summary>
        public void Write(NetworkWriter writer)
        {
            writer.Write(Sequence);
            writer.Write(Velocity);
            writer.Write(Aim);
            writer.Write(Move);
            writer.Write(Speed);
            writer.Write(Bank);
            writer.Write(Pitch);
            writer.Write(Braking);
            writer.Write(Sprinting);
        }

        public static Snapshot Read(NetworkReader reader) => new()
        {
            Sequence = reader.ReadUInt32(),
            Velocity = reader.ReadVector3(),
            Aim = reader.ReadVector3(),
            Move = reader.ReadVector3(),
            Speed = reader.ReadSingle(),
            Bank = reader.ReadSingle(),
            Pitch = reader.ReadSingle(),
            Braking = reader.ReadBoolean(),
            Sprinting = reader.ReadBoolean(),
        };

        /// <summary>
        /// Aim must be near unit length, move at most about 1.05, speed 0–1, bank within ±42° and
        /// pitch within ±18°, each with a small tolerance.
        /// </summary>
        public bool Valid =>
            Finite(Velocity) && Finite(Aim) && Finite(Move) &&
            Aim.sqrMagnitude is > 0.5f and < 1.5f &&
            Move.sqrMagnitude <= 1.1f &&
            float.IsFinite(Speed) && Speed is >= 0f and <= 1f &&
            float.IsFinite(Bank) && Mathf.Abs(Bank) <= 42.01f &&
            float.IsFinite(Pitch) && Mathf.Abs(Pitch) <= 18.01f;

        private static bool Finite(Vector3 v) =>
            float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    }

    /// <summary>
    /// Client-to-server message: the body's network ID plus one snapshot.
    /// </summary>
    private sealed class UpdateMessage : MessageBase
    {
        public NetworkInstanceId Body;
        public Snapshot Value;
        public UpdateMessage() { }
        public override void Serialize(NetworkWriter writer) { writer.Write(Body); Value.Write(writer); }
        public override void Deserialize(NetworkReader reader)
        {
            Body = reader.ReadNetworkId();
            Value = Snapshot.Read(reader);
        }
    }

    /// <summary>
    /// Also registers at once if a server is already running; Shutdown undoes both subscriptions.
    /// </summary>
    internal static void Initialize()
    {
        NetworkManagerSystem.onStartServerGlobal += StartServer;
        NetworkManagerSystem.onStopServerGlobal += StopServer;
        if (NetworkServer.active) StartServer();
    }

    internal static void Shutdown()
    {
        NetworkManagerSystem.onStartServerGlobal -= StartServer;
        NetworkManagerSystem.onStopServerGlobal -= StopServer;
        StopServer();
    }

    private static void StartServer()
    {
        if (ownsHandler) return;
        if (NetworkServer.handlers.ContainsKey(MessageId))
            throw new InvalidOperationException("Flight presentation message ID is already registered.");
        NetworkServer.RegisterHandler(MessageId, Receive);
        ownsHandler = true;
    }

    private static void StopServer()
    {
        // Unregisters only when the registered handler is still Receive.
        if (ownsHandler && NetworkServer.handlers.TryGetValue(MessageId, out var handler) &&
            handler == (NetworkMessageDelegate)Receive)
            NetworkServer.UnregisterHandler(MessageId);
        ownsHandler = false;
    }

    private static void Receive(NetworkMessage message)
    {
        if (!NetworkServer.active || message.conn == null) return;
        var packet = message.ReadMessage<UpdateMessage>();
        var ownedBody = NetworkServer.FindLocalObject(packet.Body);
        var id = ownedBody ? ownedBody.GetComponent<NetworkIdentity>() : null;
        // Drops snapshots for bodies the sending connection does not have client authority over.
        if (!id || id.clientAuthorityOwner != message.conn) return;
        if (!ownedBody.TryGetComponent<FlightPresentationSync>(out var sync) ||
            !sync.body || !sync.body.healthComponent || !sync.body.healthComponent.alive)
            return;
        sync.Accept(packet.Value);
    }

    private Snapshot snapshot;
    private float receivedAt = float.NegativeInfinity;
    /// <summary>
    /// False on the authority peer itself, and once no snapshot has arrived for 0.5 s of unscaled
    /// time.
    /// </summary>
    public bool HasSnapshot => body && body.characterMotor && !body.characterMotor.hasEffectiveAuthority &&
        Time.unscaledTime - receivedAt < 0.5f;
    public Vector3 Velocity => snapshot.Velocity;
    public Vector3 Aim => snapshot.Aim;
    public Vector3 Move => snapshot.Move;
    public float Speed => snapshot.Speed;
    public float Bank => snapshot.Bank;
    public float Pitch => snapshot.Pitch;
    public bool Braking => snapshot.Braking;
    public bool Sprinting => snapshot.Sprinting;

    private float nextSend;
    private uint outgoing;
    private uint accepted;
    private bool acceptedAny;
    private bool publishing;

    private void Awake()
    {
        flight = GetComponent<FlightController>();
        body = GetComponent<CharacterBody>();
    }

    private void FixedUpdate()
    {
        if (!body || !body.characterMotor || !body.characterMotor.hasEffectiveAuthority)
        {
            publishing = false;
            return;
        }
        // On gaining authority, numbering continues from the last accepted sequence, so new
        // snapshots pass the ordering check; after 100 the next one sent is 101.
        if (!publishing) { outgoing = accepted; publishing = true; }
        if (!flight || netId.Value == 0 || !body.healthComponent || !body.healthComponent.alive ||
            Time.unscaledTime < nextSend) return;
        nextSend = Time.unscaledTime + Interval;
        var next = new Snapshot
        {
            Sequence = ++outgoing,
            Velocity = body.characterMotor.velocity,
            Aim = body.inputBank.aimDirection.normalized,
            Move = Vector3.ClampMagnitude(body.inputBank.moveVector, 1f),
            Speed = flight.NormalizedSpeed,
            Bank = flight.BankAngle,
            Pitch = flight.PitchBankAngle,
            Braking = flight.IsBraking,
            Sprinting = body.isSprinting,
        };
        // The host accepts locally instead of sending itself a message.
        if (NetworkServer.active) { Accept(next); return; }
        var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        if (client != null && client.isConnected)
            client.Send(MessageId, new UpdateMessage { Body = netId, Value = next });
    }

    private void Accept(Snapshot value)
    {
        // The signed difference handles wraparound: with 0xFFFFFFFF accepted, an incoming 1
        // differs by 2 and is accepted, while equal or older sequences are rejected.
        if (!value.Valid || acceptedAny && unchecked((int)(value.Sequence - accepted)) <= 0) return;
        accepted = value.Sequence;
        acceptedAny = true;
        snapshot = value;
        receivedAt = Time.unscaledTime;
        // The dirty bit makes the server include this behaviour in its next serialization.
        SetDirtyBit(1);
    }

    public override float GetNetworkSendInterval() => Interval;

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        // When NetworkDelta.Write returns false, the method returns false without writing the
        // snapshot.
        if (!Combat.NetworkDelta.Write(writer, initialState, syncVarDirtyBits != 0))
            return false;
        writer.Write(acceptedAny);
        // A presence flag precedes the snapshot; OnDeserialize reads them in the same order.
        if (acceptedAny) snapshot.Write(writer);
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (!Combat.NetworkDelta.Read(reader, initialState)) return;
        if (!reader.ReadBoolean()) return;
        var value = Snapshot.Read(reader);
        // Same checks as Accept, but no dirty bit is set on the receiving side.
        if (!value.Valid || acceptedAny && unchecked((int)(value.Sequence - accepted)) <= 0) return;
        accepted = value.Sequence;
        acceptedAny = true;
        snapshot = value;
        receivedAt = Time.unscaledTime;
    }
}
