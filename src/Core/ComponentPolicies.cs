/*
 * Finds the first MonoBehaviour on the object that is a T, which may be an interface. Returns null
 * if the object is missing or nothing matches.
 */
using UnityEngine;

namespace RiskOfInvincible.Core;

public static class ComponentPolicies
{
    public static T Find<T>(GameObject owner) where T : class
    {
        if (!owner)
            return null;
        foreach (var behaviour in owner.GetComponents<MonoBehaviour>())
            if (behaviour is T policy)
                return policy;
        return null;
    }
}
