/*
 * Maps a kill count to a level from 0 to 50 along a quadratic curve whose end, level 50, costs
 * exactly the mastery goal. Per-body goals are registered by body name and fall back to 15000 when
 * a body has none.
 */
using System;
using System.Collections.Generic;

namespace RiskOfInvincible.Totems
{
    public static class TotemProgressRules
    {
        public const int MaximumLevel = 50;
        public const int DefaultMasteryKills = 15000;
        private static readonly System.Collections.Generic.Dictionary<string, int> masteryTargets
            = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);

        public static void RegisterMasteryTarget(string bodyName, int kills)
        {
            // Goals below 3000 are raised to 3000, and a later call for the same body replaces the
            // earlier goal.
            masteryTargets[bodyName] = Math.Max(3000, kills);
        }

        public static int DefaultMasteryKillsForBody(string bodyName)
        {
            int value;
            return bodyName == null || !masteryTargets.TryGetValue(bodyName, out value)
                ? DefaultMasteryKills : value;
        }

        public static int MigrateLegacyGoal(string bodyName, int configuredGoal, int revision)
        {
            // Only a goal of exactly 30000 read with a revision below 1 is replaced by the body's
            // default goal; any other goal is kept.
            return revision >= 1 || configuredGoal != 30000
                ? configuredGoal : DefaultMasteryKillsForBody(bodyName);
        }

        public static ulong RequiredTotal(int level, int masteryKills)
        {
            level = Math.Max(0, Math.Min(MaximumLevel, level));
            // Ceiling of goal × level×(level+10) / 3000. At level 50 that factor is 3000, so the
            // total equals the goal. With a goal of 15000, level 1 needs 55 kills and level 2
            // needs 120.
            return ((ulong)Math.Max(3000, masteryKills) * (ulong)(level * (level + 10)) + 2999UL)
                / 3000UL;
        }

        public static ulong RequiredForLevel(int level, int masteryKills)
        {
            return level <= 0 ? 0UL : RequiredTotal(level, masteryKills)
                - RequiredTotal(level - 1, masteryKills);
        }

        public static int Level(ulong kills, int masteryKills)
        {
            int level = 0;
            // Linear scan of at most 50 steps. With a goal of 15000, 100 kills passes 55 but not
            // 120, so the level is 1.
            while (level < MaximumLevel && kills >= RequiredTotal(level + 1, masteryKills))
                level++;
            return level;
        }

        public static int EquippedLevel(int level, bool equipped)
        {
            return equipped ? Math.Max(0, Math.Min(MaximumLevel, level)) : 0;
        }

        public static ulong KillsIntoLevel(ulong kills, int masteryKills)
        {
            int level = Level(kills, masteryKills);
            return level == MaximumLevel ? 0 : kills - RequiredTotal(level, masteryKills);
        }

        public static float Progress(ulong kills, int masteryKills)
        {
            int level = Level(kills, masteryKills);
            // In that example, progress is (100 − 55) / 65 ≈ 0.69. The divisor cannot be zero
            // because each level adds at least 2·level+11 to the curve.
            return level == MaximumLevel ? 1 : (float)(kills - RequiredTotal(level, masteryKills))
                / RequiredForLevel(level + 1, masteryKills);
        }
    }
}
