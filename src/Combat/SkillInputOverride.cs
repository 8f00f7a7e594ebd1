/*
 * Component holding two public flags, Primary and Secondary, with no behaviour of its own.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RiskOfInvincible.Combat
{
    public sealed class SkillInputOverride : MonoBehaviour
    {
        public bool Primary;
        public bool Secondary;
    }
}
