/*
 * Timing and distance checks for grab contact, and each one rejects non-finite input. Window
 * limits contact age to 0.06–1.2 s, Missed flags a dive still in phase 0 at or past 1.2 s, and
 * Plausible tests a witnessed point against the server and start positions.
 */
using System;

namespace RiskOfInvincible.Combat {
    public static class GrabContactRules {
        public const float LungeDuration = 0.8f;
        public const float ConfirmationGrace = 0.4f;
        public static bool Window(float age) => float.IsFinite(age) && age >= 0.06f && age <= 1.2f;
        public static bool Missed(int currentPhase, float age) => currentPhase == 0 && float.IsFinite(age) && age >= 1.2f;
        public static bool Plausible(System.Numerics.Vector3 witness, System.Numerics.Vector3 server, System.Numerics.Vector3 start, float elapsed, float speed) {
            if (!Finite(witness) || !Finite(server) || !Finite(start) || !Window(elapsed) || !float.IsFinite(speed)) return false;
            var tolerance = Math.Clamp(Math.Abs(speed) * 0.3f, 4f, 18f);
            // Reach grows by 42 per second of elapsed time (plus 0.2) from a base of 4, capped at
            // LungeDuration. At elapsed 0.3 it is 4 + 42 × 0.5 = 25; from elapsed 0.6 on it stays
            // at 4 + 42 × 0.8 = 37.6.
            var reach = 4f + 42f * Math.Min(elapsed + 0.2f, LungeDuration);
            return System.Numerics.Vector3.DistanceSquared(witness, server) <= tolerance * tolerance
                && System.Numerics.Vector3.DistanceSquared(witness, start) <= MathF.Pow(reach, 2f);
        }
        private static bool Finite(System.Numerics.Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    }
}
