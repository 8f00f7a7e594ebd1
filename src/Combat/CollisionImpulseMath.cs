using System;

namespace RiskOfInvincible.Combat
{
    /// <summary>
    /// Collision impulse transferred between two masses, with capped closing speed and impulse.
    /// </summary>
    public static class CollisionImpulseMath
    {
        public static float Transfer(float sourceMass, float targetMass, float closingSpeed)
        {
            if (sourceMass <= 0.0F || targetMass <= 0.0F || closingSpeed <= 0.0F || float.IsNaN(closingSpeed)) return 0.0F;
            float speed = Math.Min(70.0F, closingSpeed);
            // Reduced mass times 1.25 times speed, capped at 35 per unit of target mass. For
            // masses 100 and 100 at speed 10: 1.25·10·50 = 625.
            return Math.Min(1.25F * speed / (1.0F / sourceMass + 1.0F / targetMass), targetMass * 35.0F);
        }
    }
}
