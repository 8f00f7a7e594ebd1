/*
 * Applies one launch velocity to a dead victim, using the host effect's data: the direction is the
 * forward axis of the effect rotation and the speed is genericFloat. Update polls every frame
 * until the referenced victim resolves and its health component reports it is not alive. If the
 * victim has no ragdoll bones, it pushes the character motor or a lone rigidbody. Otherwise it
 * pushes the dynamic ragdoll bones, or starts the ragdoll. Once any branch finishes, the applied
 * flag ends all further work.
 */
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Gives grab-slam corpses one authoritative local launch after vanilla death is allowed.</summary>
public sealed class CorpseLaunchFeedback : MonoBehaviour
{
    /// <summary>
    /// Seconds accumulated across Updates; it only bounds the wait for ragdoll bones to turn
    /// dynamic.
    /// </summary>
    private float age;
    private bool applied;

    private void Update()
    {
        if (applied)
        {
            return;
        }
        age += Time.deltaTime;
        var effect = GetComponent<EffectComponent>().effectData;
        var victim = effect.ResolveNetworkedObjectReference();
        if (!victim)
        {
            return;
        }
        var body = victim.GetComponent<CharacterBody>();
        if (!body || !body.healthComponent || body.healthComponent.alive)
        {
            return;
        }
        var launchVelocity = effect.rotation * Vector3.forward * effect.genericFloat;
        var model = body.modelLocator ? body.modelLocator.modelTransform : null;
        var ragdoll = model ? model.GetComponent<RoR2.RagdollController>() : null;
        // With no bones, the motor is used only where this side has effective authority; otherwise
        // a non-kinematic rigidbody on the body is used. If neither qualifies, nothing moves but
        // the launch is still marked applied.
        if (ragdoll == null || ragdoll.bones == null || ragdoll.bones.Length == 0)
        {
            var motor = body.characterMotor;
            if (motor && motor.enabled && motor.hasEffectiveAuthority)
            {
                motor.Motor.ForceUnground(0.1f);
                motor.velocity = launchVelocity;
            }
            else if (body.TryGetComponent<Rigidbody>(out var rigidbody) && !rigidbody.isKinematic)
            {
                rigidbody.velocity = launchVelocity;
            }
            applied = true;
            return;
        }
        var bodyDynamic = false;
        foreach (var candidate in ragdoll.bones)
        {
            if (candidate && candidate.TryGetComponent<Rigidbody>(out var rigidbody) && !rigidbody.isKinematic)
            {
                bodyDynamic = true;
            }
        }
        if (!bodyDynamic)
        {
            // For the first 0.04 s, kinematic bones are given time to turn dynamic; after that,
            // BeginRagdoll is forced with the launch velocity.
            if (age < 0.04f)
            {
                return;
            }
            ragdoll.BeginRagdoll(launchVelocity);
        }
        else
        {
            // Every dynamic bone gets the same velocity, so the ragdoll moves as one piece.
            foreach (var bone in ragdoll.bones)
            {
                if (bone && bone.TryGetComponent<Rigidbody>(out var rigidbody) && !rigidbody.isKinematic)
                {
                    rigidbody.velocity = launchVelocity;
                }
            }
        }
        applied = true;
    }
}
