/*
 * Holds a body in place while it is carried. The constructor records and switches off its network
 * transform updates and model auto-update. Position moves the root so that the body's core lands
 * on a given point, and Dispose puts both settings back. After disposal, Position does nothing and
 * a second Dispose is a no-op.
 */
using System;
using System.Reflection;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using UnityEngine;

namespace RiskOfInvincible.Combat
{
    // Suspends network transform updates and the model locator's automatic model
    // transform on a carried body so it can be positioned directly. Dispose always
    // restores the previous settings.
    public sealed class RemoteCarryMotion : IDisposable
    {
        // CharacterNetworkTransform does not expose whether it receives updates.
        static readonly FieldInfo Receives = typeof(CharacterNetworkTransform)
            .GetField("shouldUpdateFromNetwork", BindingFlags.NonPublic | BindingFlags.Instance);

        readonly CharacterBody body;
        readonly CharacterNetworkTransform network;
        readonly ModelLocator locator;
        readonly bool receive;
        readonly bool autoUpdate;
        readonly Vector3 coreOffset;
        bool disposed;

        public CharacterBody Victim => body;

        public RemoteCarryMotion(CharacterBody victim, Vector3 offset)
        {
            body = victim;
            coreOffset = offset;
            network = victim.GetComponent<CharacterNetworkTransform>();
            locator = victim.modelLocator;
            if (network)
            {
                // If the private field cannot be read, receiving is assumed to be on, so Dispose
                // turns it back on.
                receive = Receives?.GetValue(network) is bool flag ? flag : true;
                network.SetReceiveUpdatesRemote(false);
            }
            if (locator)
            {
                autoUpdate = locator.autoUpdateModelTransform;
                locator.autoUpdateModelTransform = false;
            }
        }

        public void Position(Vector3 core)
        {
            if (disposed || !body)
                return;
            // The offset is core minus root. With offset (0, 1, 0), a core of (0, 2, 0) puts the
            // root at (0, 1, 0).
            var root = core - coreOffset;
            if (body.characterMotor)
            {
                // Retained motor velocity would otherwise move the body away from the core.
                body.characterMotor.rootMotion = Vector3.zero;
                body.characterMotor.velocity = Vector3.zero;
                body.characterMotor.moveDirection = Vector3.zero;
                body.characterMotor.Motor.SetPosition(root);
            }
            else
            {
                // Bodies without a motor are moved through their rigidbody, if they have one, and
                // through their transform.
                var rigidbody = body.GetComponent<Rigidbody>();
                if (rigidbody)
                    rigidbody.position = root;
                body.transform.position = root;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (locator)
                locator.autoUpdateModelTransform = autoUpdate;
            if (network)
            {
                // Buffered snapshots are cleared before remote updates resume, so interpolation
                // works only from updates received afterwards.
                network.ClearSnapshots(false);
                network.SetReceiveUpdatesRemote(receive);
            }
        }
    }
}
