// Stand-in for the game's entity state machine, state catalog and death behaviour (not the game's code).
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum EntityStateIndex { Invalid = -1 }

    // Holds one state, swaps in the next at the start of a fixed step (OnExit, then OnEnter) and ticks it.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType = new(typeof(Idle));
        public SerializableEntityStateType mainStateType = new(typeof(Idle));
        public CommonComponentCache commonComponents;
        public NetworkIdentity networkIdentity { get; private set; }
        public int networkIndex = -1;
        public bool destroying { get; private set; }
        public EntityState state { get; private set; }
        EntityState nextState;

        public struct CommonComponentCache
        {
            public readonly Transform transform;
            public readonly CharacterBody characterBody;
            public readonly CharacterMotor characterMotor;
            public readonly CharacterDirection characterDirection;
            public readonly Rigidbody rigidbody;
            public readonly RigidbodyMotor rigidbodyMotor;
            public readonly HealthComponent healthComponent;
            public readonly InputBankTest inputBank;
            public readonly ModelLocator modelLocator;
            public readonly SkillLocator skillLocator;
            public readonly TeamComponent teamComponent;

            public CommonComponentCache(GameObject gameObject)
            {
                transform = gameObject.transform;
                characterBody = gameObject.GetComponent<CharacterBody>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                characterDirection = gameObject.GetComponent<CharacterDirection>();
                rigidbody = gameObject.GetComponent<Rigidbody>();
                rigidbodyMotor = gameObject.GetComponent<RigidbodyMotor>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                modelLocator = gameObject.GetComponent<ModelLocator>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
                teamComponent = gameObject.GetComponent<TeamComponent>();
            }
        }

        // A copy starts without the original's running states.
        internal override Component CloneComponent()
        {
            var copy = (EntityStateMachine)base.CloneComponent();
            copy.state = null;
            copy.nextState = null;
            return copy;
        }

        void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            networkIdentity = GetComponent<NetworkIdentity>();
            nextState = null;
            state = new Uninitialized { outer = this };
        }

        // The initial state is applied here, after whatever set initialStateType since AddComponent.
        void Start()
        {
            if (state is not Uninitialized) return;
            if (nextState != null) { SetState(nextState); return; }
            var initial = EntityStateCatalog.InstantiateState(ref initialStateType);
            if (initial != null) SetState(initial);
        }

        void Update() => state?.Update();

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void OnDestroy()
        {
            destroying = true;
            var last = state;
            state = null;
            if (last != null && last is not Uninitialized) last.OnExit();
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) throw new ArgumentNullException(nameof(newState));
            nextState = null;
            newState.outer = this;
            commonComponents = new CommonComponentCache(gameObject);
            if (!networkIdentity) networkIdentity = GetComponent<NetworkIdentity>();
            var previous = state;
            state = newState;
            previous?.OnExit();
            if (state == newState) newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) throw new ArgumentNullException(nameof(newNextState));
            newNextState.outer = this;
            nextState = newNextState;
            state?.ModifyNextState(newNextState);
        }

        public void SetNextStateToMain() =>
            SetNextState(EntityStateCatalog.InstantiateState(ref mainStateType) ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state) is not { } current || current.GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (string.Equals(machine.customName, customName, StringComparison.Ordinal)) return machine;
            return null;
        }
    }

    // Registered state types get stable indices (used to send states over the network).
    public static class EntityStateCatalog
    {
        static Type[] stateIndexToType = Array.Empty<Type>();
        static readonly Dictionary<Type, EntityStateIndex> stateTypeToIndex = new();

        public static void SetStateTypes(IEnumerable<Type> types)
        {
            stateIndexToType = types.Where(t => t != null && t.IsSubclassOf(typeof(EntityState))).Distinct()
                .OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray();
            stateTypeToIndex.Clear();
            for (int i = 0; i < stateIndexToType.Length; i++) stateTypeToIndex[stateIndexToType[i]] = (EntityStateIndex)i;
        }

        public static EntityStateIndex GetStateIndex(Type entityStateType) =>
            entityStateType != null && stateTypeToIndex.TryGetValue(entityStateType, out var index) ? index : EntityStateIndex.Invalid;

        public static Type GetStateType(EntityStateIndex entityStateIndex) =>
            (int)entityStateIndex >= 0 && (int)entityStateIndex < stateIndexToType.Length ? stateIndexToType[(int)entityStateIndex] : null;

        public static EntityState InstantiateState(EntityStateIndex entityStateIndex) => InstantiateState(GetStateType(entityStateIndex));

        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !stateType.IsSubclassOf(typeof(EntityState)) || stateType.IsAbstract)
            {
                Debug.LogError("Could not instantiate entity state of type " + stateType);
                return null;
            }
            // Only calls the parameterless constructor. The game's catalog also copies the field
            // values from each state's configuration asset into a new instance, so configured
            // values never reach states created here.
            return (EntityState)Activator.CreateInstance(stateType);
        }

        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType) =>
            serializableStateType.stateType is { } type ? InstantiateState(type) : null;

        // Finds a state type by full or assembly-qualified name among registered types, then loaded assemblies.
        internal static Type FindStateType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var plain = name.Split(',')[0].Trim();
            foreach (var type in stateIndexToType)
                if (type.FullName == plain) return type;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(plain, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
