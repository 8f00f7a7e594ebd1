// Stand-in for the game's networked body components (RoR2; not the game's code): CharacterNetworkTransform, which
// applies transform snapshots received from the authority, and NetworkStateMachine, which serialises entity states.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterNetworkTransform : NetworkBehaviour
    {
        public struct Snapshot
        {
            public float serverTime;
            public Vector3 position;
            public Quaternion rotation;
        }

        public float positionTransmitInterval = 0.1f;
        private bool shouldUpdateFromNetwork = true;
        readonly List<Snapshot> snapshots = new();

        public bool hasEffectiveAuthority
        {
            get
            {
                var id = netIdentity;
                return id && (id.hasAuthority || (NetworkServer.active && id.clientAuthorityOwner == null));
            }
        }

        public void SetReceiveUpdatesRemote(bool receiveUpdates) => shouldUpdateFromNetwork = receiveUpdates;

        public void ClearSnapshots(bool keepLatest)
        {
            if (keepLatest && snapshots.Count > 0) snapshots.RemoveRange(0, snapshots.Count - 1);
            else snapshots.Clear();
        }

        public void PushSnapshot(Snapshot snapshot)
        {
            snapshots.Add(snapshot);
            if (snapshots.Count > 16) snapshots.RemoveAt(0);
        }

        public override float GetNetworkSendInterval() => positionTransmitInterval;

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.Write(Time.time);
            writer.Write(transform.position);
            writer.Write(transform.rotation);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            var snapshot = new Snapshot { serverTime = reader.ReadSingle(), position = reader.ReadVector3(), rotation = reader.ReadQuaternion() };
            if (!hasEffectiveAuthority) PushSnapshot(snapshot);
        }

        // A peer without authority follows the newest snapshot while it receives updates.
        void FixedUpdate()
        {
            if (hasEffectiveAuthority || !shouldUpdateFromNetwork || snapshots.Count == 0) return;
            // Jumps straight to the newest snapshot. The game's component instead interpolates
            // between buffered snapshots held a little behind the newest one, so remote bodies
            // here move in steps, one per positionTransmitInterval.
            var latest = snapshots[snapshots.Count - 1];
            var motor = GetComponent<KinematicCharacterMotor>();
            if (motor) { motor.SetPosition(latest.position); return; }
            var body = GetComponent<Rigidbody>();
            if (body) body.position = latest.position;
            transform.SetPositionAndRotation(latest.position, latest.rotation);
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField] private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
        EntityState[] lastSerialized = Array.Empty<EntityState>();

        // Stand-in member for prefab building: the machines this component networks, in order.
        public void SetStateMachines(params EntityStateMachine[] machines)
        {
            stateMachines = machines ?? Array.Empty<EntityStateMachine>();
            Awake();
        }

        void Awake()
        {
            if (stateMachines.Length == 0) stateMachines = GetComponents<EntityStateMachine>();
            for (int i = 0; i < stateMachines.Length; i++) if (stateMachines[i]) stateMachines[i].networkIndex = i;
        }

        // Per machine: a flag, then (when set) the state's catalog index + 1 (0 = by type name) and its payload.
        // The initial state carries every machine; later updates carry the machines whose state changed.
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (lastSerialized.Length != stateMachines.Length) Array.Resize(ref lastSerialized, stateMachines.Length);
            writer.WritePackedUInt32((uint)stateMachines.Length);
            bool any = false;
            for (int i = 0; i < stateMachines.Length; i++)
            {
                var state = stateMachines[i] ? stateMachines[i].state : null;
                bool send = state != null && state is not Uninitialized && (initialState || !ReferenceEquals(state, lastSerialized[i]));
                writer.Write(send);
                if (!send) continue;
                any = true;
                lastSerialized[i] = state;
                var index = EntityStateCatalog.GetStateIndex(state.GetType());
                writer.WritePackedUInt32(index == EntityStateIndex.Invalid ? 0u : (uint)index + 1);
                if (index == EntityStateIndex.Invalid) writer.Write(state.GetType().FullName);
                var payload = new NetworkWriter();
                state.OnSerialize(payload);
                writer.WriteBytesAndSize(payload.ToArray(), payload.Position);
            }
            return initialState || any;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            int count = (int)reader.ReadPackedUInt32();
            for (int i = 0; i < count; i++)
            {
                if (!reader.ReadBoolean()) continue;
                uint index = reader.ReadPackedUInt32();
                var type = index == 0 ? EntityStateCatalog.FindStateType(reader.ReadString()) : EntityStateCatalog.GetStateType((EntityStateIndex)(index - 1));
                var payload = new NetworkReader(reader.ReadBytesAndSize());
                var machine = i < stateMachines.Length ? stateMachines[i] : null;
                if (!machine || type == null) continue;
                var state = EntityStateCatalog.InstantiateState(type);
                if (state == null) continue;
                state.outer = machine;
                state.OnDeserialize(payload);
                machine.SetState(state);
            }
        }
    }
}
