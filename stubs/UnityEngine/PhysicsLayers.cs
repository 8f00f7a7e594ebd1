// Stand-in for the game's physics layers (not the game's code): RoR2.LayerIndex with fixed layer numbers,
// their names for LayerMask and a plain layer collision matrix.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        readonly string layerName;

        LayerIndex(int layer, string name) { intVal = layer; layerName = name; }

        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
        public override string ToString() => layerName ?? "";

        public static readonly LayerIndex defaultLayer = new(0, "Default");
        public static readonly LayerIndex transparentFX = new(1, "TransparentFX");
        public static readonly LayerIndex ignoreRaycast = new(2, "Ignore Raycast");
        public static readonly LayerIndex collideWithCharacterHullOnly = new(3, "CollideWithCharacterHullOnly");
        public static readonly LayerIndex water = new(4, "Water");
        public static readonly LayerIndex ui = new(5, "UI");
        public static readonly LayerIndex fakeActor = new(8, "FakeActor");
        public static readonly LayerIndex pickups = new(9, "Pickups");
        public static readonly LayerIndex ragdoll = new(10, "Ragdoll");
        public static readonly LayerIndex world = new(11, "World");
        public static readonly LayerIndex debris = new(12, "Debris");
        public static readonly LayerIndex projectile = new(13, "Projectile");
        public static readonly LayerIndex playerBody = new(14, "PlayerBody");
        public static readonly LayerIndex noCollision = new(15, "NoCollision");
        public static readonly LayerIndex enemyBody = new(16, "EnemyBody");
        public static readonly LayerIndex uiWorldSpace = new(17, "UIWorldSpace");
        public static readonly LayerIndex entityPrecise = new(18, "EntityPrecise");
        public static readonly LayerIndex triggerZone = new(19, "TriggerZone");
        public static readonly LayerIndex projectileWorldOnly = new(20, "ProjectileWorldOnly");

        static readonly LayerIndex[] all =
        {
            defaultLayer, transparentFX, ignoreRaycast, collideWithCharacterHullOnly, water, ui, fakeActor, pickups, ragdoll, world,
            debris, projectile, playerBody, noCollision, enemyBody, uiWorldSpace, entityPrecise, triggerZone, projectileWorldOnly,
        };

        static bool named;
        // Names the layers for LayerMask and sets the matrix: noCollision touches nothing; hurt boxes (entityPrecise)
        // and UI layers take no part in movement collisions; ragdolls and debris pass through bodies.
        internal static void NameLayers()
        {
            if (named) return;
            named = true;
            foreach (var layer in all) LayerMask.names[layer.intVal] = layer.layerName;
            for (int i = 0; i < 32; i++)
            {
                Physics.IgnoreLayerCollision(noCollision.intVal, i);
                Physics.IgnoreLayerCollision(entityPrecise.intVal, i);
                Physics.IgnoreLayerCollision(ui.intVal, i);
                Physics.IgnoreLayerCollision(uiWorldSpace.intVal, i);
            }
            foreach (var body in new[] { playerBody, enemyBody, fakeActor })
                foreach (var other in new[] { ragdoll, debris, pickups })
                    Physics.IgnoreLayerCollision(body.intVal, other.intVal);
            foreach (var other in new[] { playerBody, enemyBody, fakeActor, defaultLayer, projectile, debris, ragdoll })
                Physics.IgnoreLayerCollision(projectileWorldOnly.intVal, other.intVal);
            for (int i = 0; i < 32; i++)
                if (i != playerBody.intVal && i != enemyBody.intVal)
                    Physics.IgnoreLayerCollision(collideWithCharacterHullOnly.intVal, i);
        }
    }
}
