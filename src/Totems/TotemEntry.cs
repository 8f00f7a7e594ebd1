/*
 * Describes one character's Totem: its kill count, level and equip state read from a user profile,
 * its display text, and how a level is put onto a live body. Subclasses supply the data, and
 * TotemProgressRules turns kills into levels.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Totems
{
    public abstract class TotemEntry
    {
        public abstract string Name { get; }
        public abstract string CharacterName { get; }
        public abstract string BodyName { get; }
        public abstract string MasteryName { get; }
        public abstract string MasteryDescription { get; }
        public abstract ConfigEntry<int> MasteryKills { get; }
        public abstract Texture2D Artwork { get; }
        public abstract BuffDef LevelBuff { get; }

        public abstract int Level(UserProfile profile);
        public abstract ulong Kills(UserProfile profile);
        public abstract bool Equipped(UserProfile profile);
        public abstract void SetEquipped(UserProfile profile, bool equipped);
        /// <summary>
        /// Sets the level as the stack count of LevelBuff. Nothing happens when no buff is set, and
        /// the count is only written when it differs, so calling this again at the same level
        /// changes nothing.
        /// </summary>
        public virtual void ApplyLevel(CharacterBody body, int level)
        {
            if (LevelBuff && body.GetBuffCount(LevelBuff) != level)
                body.SetBuffCount(LevelBuff.buffIndex, level);
        }

        public virtual int EarnedLevel(UserProfile profile)
        {
            return TotemProgressRules.Level(Kills(profile), MasteryKills.Value);
        }
        public abstract string PrimaryBonus(int level);
        public abstract string SecondaryBonus(int level);
        public virtual string SecondaryStyle { get { return "cIsHealing"; } }
        public virtual string PassiveNames(int level)
        {
            // Only the maximum level, 50, yields the mastery name; every other level gives an
            // empty string.
            return level == TotemProgressRules.MaximumLevel ? MasteryName : "";
        }
        public abstract string UpgradeText(int level);

        protected TotemEntry() { }
    }
}
