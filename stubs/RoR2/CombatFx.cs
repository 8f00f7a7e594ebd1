// Stand-in for the game's effect system and helpers (not the game's code): effect catalog, spawning and data,
// camera shake, timed destruction, the camera rig and RoR2.Util helpers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Spawns effects on one process. EffectCatalog numbers the registered defs in their given
    /// order and caches each index on the prefab's EffectComponent. EffectManager looks up the def,
    /// clones the data, instantiates the prefab and records the instance; the component then places
    /// and scales itself from that data in Start. ShakeEmitter instances add up a fading sine
    /// shake, which CameraRigController samples each frame where it places itself behind its
    /// target. Util holds helpers for authority, safe rotation, luck rolls and remapping.
    /// SetEntries must run before spawning, or no lookup finds a def and nothing appears.
    /// </summary>
    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        GameObject prefab_;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName { get; private set; }
        public EffectComponent prefabEffectComponent { get; private set; }
        public VFXAttributes prefabVfxAttributes { get; private set; }
        public string spawnSoundEventName;
        public Func<EffectData, bool> cullMethod;

        public EffectDef() { }
        public EffectDef(GameObject effectPrefab) => prefab = effectPrefab;

        public GameObject prefab
        {
            get => prefab_;
            set
            {
                prefab_ = value;
                prefabName = value ? value.name : null;
                prefabEffectComponent = value ? value.GetComponent<EffectComponent>() : null;
                prefabVfxAttributes = value ? value.GetComponent<VFXAttributes>() : null;
                spawnSoundEventName = prefabEffectComponent ? prefabEffectComponent.soundName : null;
            }
        }
    }

    public static class EffectCatalog
    {
        static EffectDef[] entries = Array.Empty<EffectDef>();

        // Assigns catalog indices in the given order, as the game does when content packs are collected.
        public static void SetEffectDefs(EffectDef[] newEntries) => SetEntries(newEntries);
        public static void SetEntries(EffectDef[] newEntries)
        {
            entries = (newEntries ?? Array.Empty<EffectDef>()).Where(d => d != null && d.prefab).ToArray();
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i].index = (EffectIndex)i;
                if (entries[i].prefabEffectComponent) entries[i].prefabEffectComponent.effectIndex = (EffectIndex)i;
            }
        }

        public static EffectDef GetEffectDef(EffectIndex effectIndex) =>
            effectIndex >= 0 && (int)effectIndex < entries.Length ? entries[(int)effectIndex] : null;

        // The game reads the index cached on the prefab's effect component.
        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (!effectPrefab) return EffectIndex.Invalid;
            var component = effectPrefab.GetComponent<EffectComponent>();
            if (component && component.effectIndex != EffectIndex.Invalid) return component.effectIndex;
            for (int i = 0; i < entries.Length; i++) if (entries[i].prefab == effectPrefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }

        public static EffectIndex FindEffectIndex(string prefabName)
        {
            for (int i = 0; i < entries.Length; i++) if (entries[i].prefabName == prefabName) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public Vector3 start;
        public int surfaceDefIndex = -1;
        public uint genericUInt;
        public float genericFloat;
        public bool genericBool;
        public short modelChildIndex = -1;
        public int networkSoundEventIndex = -1;
        GameObject rootObject_;

        public GameObject rootObject { get => rootObject_; set => rootObject_ = value; }

        public void SetNetworkedObjectReference(GameObject networkedObject) => rootObject_ = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => rootObject_ ? rootObject_ : null;
        public void SetHurtBoxReference(HurtBox hurtBox) { rootObject_ = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null; }
        public void SetHurtBoxReference(GameObject gameObject) => SetHurtBoxReference(gameObject ? gameObject.GetComponent<CharacterBody>()?.mainHurtBox : null);
        public Transform ResolveChildLocatorTransformReference()
        {
            if (!rootObject_) return null;
            if (modelChildIndex == -1) return rootObject_.transform;
            var locator = rootObject_.GetComponent<ModelLocator>();
            var children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : rootObject_.GetComponent<ChildLocator>();
            return children ? children.FindChild(modelChildIndex) : null;
        }

        public EffectData Clone() { var copy = new EffectData(); Copy(this, copy); return copy; }
        public static void Copy(EffectData src, EffectData dest)
        {
            dest.origin = src.origin; dest.rotation = src.rotation; dest.scale = src.scale; dest.color = src.color; dest.start = src.start;
            dest.surfaceDefIndex = src.surfaceDefIndex; dest.genericUInt = src.genericUInt; dest.genericFloat = src.genericFloat; dest.genericBool = src.genericBool;
            dest.modelChildIndex = src.modelChildIndex; dest.networkSoundEventIndex = src.networkSoundEventIndex; dest.rootObject_ = src.rootObject_;
        }
        public void Reset() => Copy(new EffectData(), this);
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public bool disregardZScale;
        public string soundName;

        /// <summary>
        /// soundName is never played here, while the game's component plays it when the effect
        /// starts.
        /// </summary>
        void Start()
        {
            if (effectData == null) return;
            var referenced = effectData.ResolveChildLocatorTransformReference();
            if (referenced && effectData.modelChildIndex != -1)
            {
                if (positionAtReferencedTransform) transform.SetPositionAndRotation(referenced.position, referenced.rotation);
                if (parentToReferencedTransform) transform.SetParent(referenced, true);
            }
            if (applyScale)
                transform.localScale = new Vector3(effectData.scale, effectData.scale, disregardZScale ? transform.localScale.z : effectData.scale);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        // Every spawned effect instance, oldest first, so a run can read what was shown.
        public static readonly List<GameObject> spawnedEffects = new();

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            var index = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (index == EffectIndex.Invalid)
            {
                if (effectPrefab) Debug.LogError("Unable to SpawnEffect from prefab named '" + effectPrefab.name + "': not in the EffectCatalog.");
                return;
            }
            SpawnEffect(index, effectData, transmit);
        }

        // The game's server also sends a transmitted effect to every client; the one host process spawns it once.
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            var def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null || !def.prefab || effectData == null) return;
            if (def.cullMethod != null && !def.cullMethod(effectData)) return;
            var data = effectData.Clone();
            var instance = UnityEngine.Object.Instantiate(def.prefab, data.origin, data.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = data;
                component.effectIndex = effectIndex;
            }
            spawnedEffects.RemoveAll(e => !e);
            spawnedEffects.Add(instance);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
    }

    [Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
        public float Evaluate(float t) => amplitude * Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset));
    }

    public class ShakeEmitter : MonoBehaviour
    {
        static readonly List<ShakeEmitter> instances = new();
        public static IReadOnlyList<ShakeEmitter> readOnlyInstancesList => instances;

        public bool shakeOnStart = true;
        public bool shakeOnEnable;
        public Wave wave;
        public float duration;
        public float radius;
        public bool scaleShakeRadiusWithLocalScale;
        public bool amplitudeTimeDecay = true;
        float stopwatch = float.PositiveInfinity;

        public float effectiveRadius => scaleShakeRadiusWithLocalScale ? radius * transform.lossyScale.x : radius;
        public bool isShaking => stopwatch < duration;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var emitter = go.AddComponent<ShakeEmitter>();
            emitter.wave = wave;
            emitter.duration = duration;
            emitter.radius = radius;
            emitter.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            emitter.amplitudeTimeDecay = true;
            Destroy(go, duration);
            return emitter;
        }

        void OnEnable() { instances.Add(this); if (shakeOnEnable) StartShake(); }
        void OnDisable() => instances.Remove(this);
        void Start() { if (shakeOnStart) StartShake(); }
        void Update() { if (stopwatch < float.PositiveInfinity) stopwatch += Time.deltaTime; }
        public void StartShake() => stopwatch = 0f;

        public Vector3 CurrentShake(Vector3 position)
        {
            if (!isShaking) return Vector3.zero;
            float distance = Vector3.Distance(position, transform.position), reach = effectiveRadius;
            if (distance >= reach) return Vector3.zero;
            float fade = (amplitudeTimeDecay ? 1f - stopwatch / Mathf.Max(0.0001f, duration) : 1f) * (1f - distance / Mathf.Max(0.0001f, reach));
            float phase = 1f / Mathf.Max(0.0001f, wave.frequency);
            return new Vector3(wave.Evaluate(stopwatch), wave.Evaluate(stopwatch + phase / 3f), wave.Evaluate(stopwatch + phase * 2f / 3f)) * fade;
        }

        public static Vector3 ComputeTotalShakeAtPoint(Vector3 position)
        {
            var total = Vector3.zero;
            foreach (var emitter in instances) if (emitter) total += emitter.CurrentShake(position);
            return total;
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        public bool resetAgeOnDisable;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
        void OnDisable() { if (resetAgeOnDisable) age = 0f; }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new(instancesList);

        public Camera sceneCam;
        public LocalUser localUserViewer;
        public NetworkUser viewer;
        public Vector3 idealOffset = new Vector3(0f, 1.5f, -6f);
        GameObject target_;

        public CharacterBody targetBody { get; private set; }
        public GameObject target
        {
            get => target_;
            set { target_ = value; targetBody = value ? value.GetComponent<CharacterBody>() : null; }
        }
        public Vector3 rawScreenShakeDisplacement { get; private set; }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        // The rig sits behind the target along its aim and carries the shake felt at that point.
        void LateUpdate()
        {
            if (!targetBody && target_) targetBody = target_.GetComponent<CharacterBody>();
            if (!targetBody) return;
            var aim = targetBody.inputBank ? targetBody.inputBank.aimDirection : targetBody.transform.forward;
            var look = aim.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(aim) : Quaternion.identity;
            var position = targetBody.aimOrigin + look * idealOffset;
            rawScreenShakeDisplacement = ShakeEmitter.ComputeTotalShakeAtPoint(position);
            transform.SetPositionAndRotation(position + rawScreenShakeDisplacement, look);
            if (sceneCam && sceneCam.transform != transform && !sceneCam.transform.IsChildOf(transform))
                sceneCam.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    public static class Util
    {
        static readonly System.Random random = new();

        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) =>
            networkIdentity && (networkIdentity.hasAuthority || (NetworkServer.active && networkIdentity.clientAuthorityOwner == null));

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            int rolls = (int)Math.Ceiling(Math.Abs(luck));
            bool result = Roll(percentChance);
            for (int i = 0; i < rolls; i++) result = luck > 0f ? result || Roll(percentChance) : result && Roll(percentChance);
            return result;
        }
        public static bool CheckRoll(float percentChance, CharacterMaster master) => CheckRoll(percentChance, 0f, master);
        static bool Roll(float percentChance) { lock (random) return random.NextDouble() * 100.0 < percentChance; }

        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax) =>
            outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
    }
}
