/*
 * Keeps two character bodies from colliding with each other for as long as an instance is alive.
 * The constructor gathers the solid colliders of each body and turns off collision for each
 * enabled, active pair that is not already ignored, recording those pairs. Dispose turns collision
 * back on for exactly the recorded pairs. Live instances sit in a static list so Ignores can
 * report whether a given body and collider are currently kept apart by a carry.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Temporarily disables pair collisions between carrier owner and carried victim.</summary>
public sealed class CarryCollisionIsolation:IDisposable{
    /// <summary>
    /// Shared by all instances. The constructor adds to it before pairing and Dispose removes from
    /// it, so Ignores sees an instance even while it is being built.
    /// </summary>
    static readonly List<CarryCollisionIsolation>active=new();
    readonly CharacterBody owner,victim;
    readonly HashSet<Collider>ownerShapes,victimShapes;
    /// <summary>
    /// Holds only the pairs this instance switched off. Dispose therefore never re-enables a pair
    /// that something else was already ignoring.
    /// </summary>
    readonly List<(Collider,Collider)>changedPairs=new();
    bool disposed;
    public CarryCollisionIsolation(CharacterBody holder,CharacterBody held){owner=holder;victim=held;ownerShapes=Shapes(holder);victimShapes=Shapes(held);active.Add(this);
        // If a physics call throws partway, Dispose reverts the pairs already changed and drops
        // the instance from the active list before the exception continues.
        try{foreach(var first in ownerShapes)foreach(var second in victimShapes){
            if(first==second||!first.enabled||!second.enabled||!first.gameObject.activeInHierarchy||!second.gameObject.activeInHierarchy||Physics.GetIgnoreCollision(first,second))continue;
            Physics.IgnoreCollision(first,second,true);changedPairs.Add((first,second));
        }}catch{Dispose();throw;}
    }
    /// <summary>
    /// A missing or destroyed body gives an empty set, so no pairs are made. The HashSet removes
    /// colliders reached twice through overlapping roots, such as a model nested under the body
    /// transform.
    /// </summary>
    static HashSet<Collider>Shapes(CharacterBody body){var shapes=new HashSet<Collider>();if(!body)return shapes;Add(body.transform,shapes);if(body.modelLocator&&body.modelLocator.modelTransform)Add(body.modelLocator.modelTransform,shapes);if(body.hurtBoxGroup)Add(body.hurtBoxGroup.transform,shapes);return shapes;}
    static void Add(Transform root,HashSet<Collider>shapes){foreach(var collider in root.GetComponentsInChildren<Collider>(true))if(collider&&!collider.isTrigger)shapes.Add(collider);}
    /// <summary>
    /// Checks both directions: the owner against victim colliders and the victim against owner
    /// colliders.
    /// </summary>
    public static bool Ignores(CharacterBody body,Collider other){if(!body||!other)return false;foreach(var pair in active)if((pair.owner==body&&pair.victimShapes.Contains(other))||(pair.victim==body&&pair.ownerShapes.Contains(other)))return true;return false;}
    public CharacterBody Victim=>victim;
    /// <summary>
    /// A second call does nothing. Pairs whose colliders were destroyed meanwhile are skipped.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;active.Remove(this);foreach(var pair in changedPairs)if(pair.Item1&&pair.Item2)Physics.IgnoreCollision(pair.Item1,pair.Item2,false);changedPairs.Clear();}
}
