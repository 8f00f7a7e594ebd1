/*
 * Snaps each new particle of the system on this object to the ground once. Particles are told
 * apart by randomSeed, and each is lifted to ground plus 0.15, or plus 0.4 of its scaled size when
 * Fire is set. Only the first 64 particles are read, and particles whose raycast fails are retried
 * next frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiskOfInvincible.Visuals.GtgVfx
{
    public sealed class GtgTerrainParticles : MonoBehaviour
    {
        public bool Fire;
        private ParticleSystem system;
        private readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[64];
        private readonly HashSet<uint> placed = new HashSet<uint>();

        private void Awake() { system = GetComponent<ParticleSystem>(); }
        /// <summary>
        /// Clearing the seeds lets a re-enabled instance place its particles again.
        /// </summary>
        private void OnEnable() { placed.Clear(); }

        private void LateUpdate()
        {
            int count = system.GetParticles(particles);
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle p = particles[i];
                if (placed.Contains(p.randomSeed)) continue;
                bool local = system.main.simulationSpace == ParticleSystemSimulationSpace.Local;
                Vector3 world = local ? transform.TransformPoint(p.position) : p.position;
                if (!GtgTerrainBudget.Ray(world, out RaycastHit hit)) continue;
                // With Fire, size 2 and scale 1.5, the particle sits 1.2 above the ground.
                world.y = hit.point.y + (Fire ? p.GetCurrentSize(system) * Mathf.Abs(transform.lossyScale.x) * .4f : .15f);
                p.position = local ? transform.InverseTransformPoint(world) : world;
                particles[i] = p; placed.Add(p.randomSeed); changed = true;
            }
            // The count read above is written back, so no particles are added or removed.
            if (changed) system.SetParticles(particles, count);
        }
    }
}
