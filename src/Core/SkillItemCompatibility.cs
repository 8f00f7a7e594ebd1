/*
 * Sets autoHandleLuminousShot on every non-null skill definition in the given content pack.
 */
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Core;

public static class SkillItemCompatibility
{
    public static void Configure(RoR2.ContentManagement.ContentPack content)
    {
        foreach (var skill in content.skillDefs)
            if (skill)
                skill.autoHandleLuminousShot = true;
    }
}
