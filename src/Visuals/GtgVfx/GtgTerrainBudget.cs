/*
 * Shares one budget of 512 world-geometry raycasts per frame across the terrain components; the
 * counter resets on the first call in a new frame.
 */
using UnityEngine;
using RoR2;

namespace RiskOfInvincible.Visuals.GtgVfx
{
    public static class GtgTerrainBudget
    {
        private static int frame = -1;
        private static int used;

        /// <summary>
        /// Casts down from 35 above the point for 80 units, reaching ground 45 below it. Returns
        /// false with an empty hit when the budget is spent.
        /// </summary>
        public static bool Ray(Vector3 position, out RaycastHit hit)
        {
            if (frame != Time.frameCount) { frame = Time.frameCount; used = 0; }
            hit = new RaycastHit();
            if (used >= 512) return false;
            used++;
            return Physics.Raycast(position + Vector3.up * 35f, Vector3.down, out hit, 80f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
