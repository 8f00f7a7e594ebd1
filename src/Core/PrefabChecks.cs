/*
 * Gets a component the prefab must have, throwing with the prefab and component names when it is
 * missing.
 */
using System;
using UnityEngine;

namespace RiskOfInvincible.Core;

public static class PrefabChecks
{
    public static T Require<T>(GameObject prefab) where T : Component
    {
        var component = prefab.GetComponent<T>();
        if (!component)
            throw new InvalidOperationException($"{prefab.name} is missing required component {typeof(T).Name}.");
        return component;
    }
}
