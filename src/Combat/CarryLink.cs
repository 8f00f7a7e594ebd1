/*
 * Keeps a server-decided record of which body this character carries and shows that body at the
 * carry position on every peer. Hold and Release run only on the server and set dirty bit 1, so
 * the held id, the model's rotation and offset relative to the carry frame, and the core offset
 * reach clients at most every 0.05 s; OnDeserialize rebuilds that state and can start throw
 * playback on release. FixedUpdate and deserialization both call UpdateCollisionIsolation, which
 * keeps collision isolation and, on clients, remote motion matched to a live held body. LateUpdate
 * then poses the held model, and collision isolation stays for 0.25 s after a release.
 */
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    /// <summary>
    /// Server-authoritative physical carry relation.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public sealed class CarryLink : NetworkBehaviour
    {
        /// <summary>
        /// Network id of the carried body; a Value of zero means nothing is held, which is the test
        /// HasVictim uses.
        /// </summary>
        private NetworkInstanceId heldId;
        /// <summary>
        /// Model rotation relative to the presentation's carry frame, captured in Hold; LateUpdate
        /// multiplies the current frame rotation by it to keep the pose the model had when grabbed.
        /// </summary>
        private Quaternion modelFromGrip = Quaternion.identity;
        /// <summary>
        /// Offset from the body's core to its model, in model-local space, so LateUpdate can rotate
        /// it with the rebuilt pose.
        /// </summary>
        private Vector3 modelFromCore;
        /// <summary>
        /// Core position minus transform position at the moment of Hold; sent to clients and handed
        /// to RemoteCarryMotion.
        /// </summary>
        private Vector3 coreOffset;
        /// <summary>
        /// Client-side motion driver for the held body, owned here and disposed when the held id
        /// changes, when isolation is cleared, or in EndHeldPresentation.
        /// </summary>
        private RemoteCarryMotion remoteMotion;
        /// <summary>
        /// Set by EndHeldPresentation; while true, LateUpdate stops posing and no new remote motion
        /// is created. OnDeserialize resets it when the held id changes.
        /// </summary>
        private bool releasingPresentation;
        /// <summary>
        /// Cached body for heldId. It is cleared by Release and by every deserialize, then looked
        /// up again by id in UpdateCollisionIsolation or LateUpdate.
        /// </summary>
        private CharacterBody presented;
        /// <summary>
        /// Time after which collision isolation may be removed once nothing is held; infinity means
        /// no restore is pending.
        /// </summary>
        private float restoreCollisionsAt = float.PositiveInfinity;
        private CarryCollisionIsolation collisionIsolation;

        public NetworkInstanceId VictimId { get { return heldId; } }
        public bool HasVictim { get { return heldId.Value != 0; } }
        /// <summary>
        /// Stricter than HasVictim: the cached body must also be resolved and alive, so this stays
        /// false until a lookup has found the body.
        /// </summary>
        public bool HasLiveVictim { get { return HasVictim && presented && presented.healthComponent && presented.healthComponent.alive; } }

        public override float GetNetworkSendInterval() { return 0.05f; }

        /// <summary>
        /// True only for the body that is currently held.
        /// </summary>
        public bool IsHolding(CharacterBody body)
        {
            // A null body or one without a NetworkIdentity yields false.
            NetworkIdentity id = body ? body.GetComponent<NetworkIdentity>() : null;
            return HasVictim && id && id.netId == heldId;
        }

        public void Hold(CharacterBody body)
        {
            // Only the server changes the carried body; clients get it through OnSerialize.
            if (!NetworkServer.active) return;
            NetworkIdentity id = body ? body.GetComponent<NetworkIdentity>() : null;
            // A body without a NetworkIdentity stores the default id, so HasVictim is false even
            // though presented is still set below.
            heldId = id ? id.netId : default(NetworkInstanceId);
            coreOffset = body ? body.corePosition - body.transform.position : Vector3.zero;
            var presentation = ComponentPolicies.Find<ICarryPresentation>(gameObject);
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // Preserve the already-presented orientation rather than snapping the model to the
            // fixed grip direction.
            if (presentation != null && model)
            {
                // Both grip values are only refreshed when a presentation and model exist;
                // otherwise the previous values are kept and sent.
                modelFromGrip = Quaternion.Inverse(presentation.CarryFrameRotation) * model.rotation;
                modelFromCore = Quaternion.Inverse(model.rotation) * (model.position - body.corePosition);
            }
            presented = body;
            // Applies isolation at once instead of waiting for the next FixedUpdate.
            UpdateCollisionIsolation();
            SetDirtyBit(1U);
        }

        public void Release(NetworkInstanceId expected)
        {
            // A release naming a different id is ignored, so a late release cannot drop a newer
            // hold.
            if (!NetworkServer.active || heldId != expected) return;
            heldId = default(NetworkInstanceId);
            presented = null;
            // Isolation is kept for 0.25 s so the released body can separate before collisions
            // resume.
            restoreCollisionsAt = Time.time + 0.25f;
            SetDirtyBit(1U);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // If NetworkDelta.Write returns false, nothing more is written and false is returned.
            if (!NetworkDelta.Write(writer, initialState, syncVarDirtyBits != 0U)) return false;
            // This write order must match the read order in OnDeserialize.
            writer.Write(heldId);
            writer.Write(modelFromGrip);
            writer.Write(modelFromCore);
            writer.Write(coreOffset);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!NetworkDelta.Read(reader, initialState)) return;
            var oldId = heldId;
            var oldPresented = presented;
            var wasReleasing = releasingPresentation;
            // presented is cleared so the body is looked up again under the newly received id.
            heldId = reader.ReadNetworkId(); modelFromGrip = reader.ReadQuaternion(); modelFromCore = reader.ReadVector3(); presented = null; coreOffset = reader.ReadVector3();
            // A new id makes the old remote motion refer to the wrong body, so it is dropped and
            // any pending presentation release ends.
            if (oldId != heldId) { if (remoteMotion != null) { remoteMotion.Dispose(); remoteMotion = null; } releasingPresentation = false; }
            if (oldId != heldId && !HasVictim)
            {
                restoreCollisionsAt = Time.time + 0.25f;
                GrabSkillProfile profile = GetComponent<GrabSkillProfile>();
                // Throw playback is prepared only when the earlier body was resolved, no
                // presentation release was underway, the profile syncs throws, and some state
                // machine is in an animated GraspRelease. Only the first match counts.
                if (!wasReleasing && oldPresented && profile && profile.SynchronizeThrow)
                {
                    foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                        if (machine.state is GraspRelease release && release.AnimatedThrow)
                        { profile.PrepareThrowPlayback(oldPresented); break; }
                }
            }
            UpdateCollisionIsolation();
        }

        private void FixedUpdate()
        {
            // Runs every physics step on the server and on clients, so late lookups and expiring
            // restore timers are picked up.
            UpdateCollisionIsolation();
        }

        /// <summary>
        /// Checks run in order: a dead or missing owner clears isolation at once, while an empty
        /// hold clears it only after restoreCollisionsAt. The body is then resolved, a dead body
        /// clears isolation, and a different body rebuilds it.
        /// </summary>
        private void UpdateCollisionIsolation()
        {
            CharacterBody owner = GetComponent<CharacterBody>();
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
            {
                ClearCollisionIsolation();
                return;
            }
            if (!HasVictim)
            {
                if (Time.time >= restoreCollisionsAt) ClearCollisionIsolation();
                return;
            }
            if (!presented)
            {
                // The server and clients resolve network ids through different registries.
                GameObject found = NetworkServer.active ? NetworkServer.FindLocalObject(heldId) : ClientScene.FindLocalObject(heldId);
                presented = found ? found.GetComponent<CharacterBody>() : null;
            }
            if (!presented || !presented.healthComponent || !presented.healthComponent.alive)
            {
                ClearCollisionIsolation();
                return;
            }
            if (collisionIsolation == null || collisionIsolation.Victim != presented)
            {
                // The old isolation is disposed before one is made for the new body.
                ClearCollisionIsolation();
                collisionIsolation = new CarryCollisionIsolation(owner, presented);
            }
            // Remote motion is only created on a client, with a presentation, when that client has
            // no authority over the held body and no release is in progress.
            if (!NetworkServer.active && ComponentPolicies.Find<ICarryPresentation>(gameObject) != null && !Util.HasEffectiveAuthority(presented.gameObject) && remoteMotion == null && !releasingPresentation)
                remoteMotion = new RemoteCarryMotion(presented, coreOffset);
            // While a live body is held, there is no restore deadline.
            restoreCollisionsAt = float.PositiveInfinity;
        }

        private void ClearCollisionIsolation()
        {
            if (collisionIsolation != null) collisionIsolation.Dispose();
            collisionIsolation = null;
            if (remoteMotion != null) remoteMotion.Dispose();
            remoteMotion = null;
            restoreCollisionsAt = float.PositiveInfinity;
        }

        private void OnDisable()
        {
            ClearCollisionIsolation();
        }

        private void OnDestroy()
        {
            ClearCollisionIsolation();
        }

        /// <summary>
        /// Client-only: returns null on the server or when nothing is held. Otherwise it stops this
        /// component moving the body and returns the cached body, which may still be null if no
        /// lookup has found it.
        /// </summary>
        internal CharacterBody EndHeldPresentation()
        {
            if (NetworkServer.active || !HasVictim) return null;
            releasingPresentation = true;
            if (remoteMotion != null) remoteMotion.Dispose();
            remoteMotion = null;
            return presented;
        }

        public Vector3 DesiredCore(CharacterBody victim)
        {
            CharacterBody owner = GetComponent<CharacterBody>();
            ICarryPresentation presentation = ComponentPolicies.Find<ICarryPresentation>(gameObject);
            // Fallback when no presentation exists, e.g. victim radius 0.8 gives a point 2.0 units
            // to the owner's right and 0.35 above its core.
            Vector3 fallback = owner.corePosition + owner.transform.right * (1.2F + victim.radius) + Vector3.up * 0.35F;
            Vector3 desired = presentation != null ? presentation.CarryPosition(victim) : fallback;
            // Visual grip distance must not outweigh gameplay safety. Keep a small clearance from world collision.
            RaycastHit hit;
            // If world geometry lies between the owner core and the target, the core is placed
            // back along the hit normal by radius plus 0.2, e.g. 1.0 for radius 0.8.
            if (Physics.Linecast(owner.corePosition, desired, out hit, LayerIndex.world.mask))
                desired = hit.point + hit.normal * (victim.radius + 0.2F);
            return desired;
        }

        // Runs late in the frame: align the held body's visual model with the carry position.
        private void LateUpdate()
        {
            ICarryPresentation presentation = ComponentPolicies.Find<ICarryPresentation>(gameObject);
            // Nothing is posed without a held id, during a presentation release, or without a
            // presentation.
            if (!HasVictim || releasingPresentation || presentation == null) return;
            CharacterBody owner = GetComponent<CharacterBody>();
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive) return;
            if (!presented)
            {
                GameObject found = NetworkServer.active ? NetworkServer.FindLocalObject(heldId) : ClientScene.FindLocalObject(heldId);
                presented = found ? found.GetComponent<CharacterBody>() : null;
            }
            if (!presented || !presented.healthComponent || !presented.healthComponent.alive) return;
            Vector3 desired = DesiredCore(presented);
            // The remote motion driver gets the same target that the model is posed to.
            if (remoteMotion != null) remoteMotion.Position(desired);
            Transform visual = presented.modelLocator ? presented.modelLocator.modelTransform : null;
            // On the server, a model that is the body's own transform or its parent is left alone,
            // since moving it would move the body itself.
            if (!visual || (NetworkServer.active && (visual == presented.transform || presented.transform.IsChildOf(visual)))) return;
            Quaternion rotation = presentation.CarryFrameRotation * modelFromGrip;
            // The stored local core-to-model offset is rotated into the rebuilt pose and added to
            // the desired core.
            Vector3 position = desired + rotation * modelFromCore;
            visual.SetPositionAndRotation(position, rotation);
        }
    }
}
