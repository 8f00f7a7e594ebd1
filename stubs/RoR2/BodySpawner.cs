// Stand-in for the game's character prefabs (not the game's code): one call builds a plain character body the way
// the game's body prefabs are laid out, optionally with a master (and an AI brain) that owns it.
using System;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Builds an inactive root with a capsule, kinematic motor, network identity and body
    /// components, then adds a model under a base at the feet. The model has one bullseye hurt box
    /// and a child locator for Head, Chest, Pelvis and Base, and the body gets two entity state
    /// machines and four skill slots. The optional master is spawned and attached before the body
    /// is activated and spawned on the server, so the body's components wake only once they are
    /// fully set up.
    /// </summary>
    public static class HostStandIn
    {
        public const float CapsuleRadius = 0.5f, CapsuleHeight = 1.82f;

        // Builds "<name>" at position (the capsule's centre, as in the game; its feet are CapsuleHeight/2 below),
        // on the given team. withMaster adds a CharacterMaster, plus a BaseAI unless playerControlled.
        public static CharacterBody SpawnBody(string name, Vector3 position, TeamIndex team, bool withMaster = false, bool playerControlled = false)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            root.layer = (playerControlled ? LayerIndex.playerBody : LayerIndex.enemyBody).intVal;
            root.transform.position = position;

            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = CapsuleRadius;
            capsule.height = CapsuleHeight;
            capsule.center = Vector3.zero;
            root.AddComponent<KinematicCharacterMotor>().playerCharacter = playerControlled;
            root.AddComponent<NetworkIdentity>().localPlayerAuthority = playerControlled;

            var aimOrigin = Child("AimOrigin", root.transform, new Vector3(0f, 0.5f, 0f)).transform;
            var body = root.AddComponent<CharacterBody>();
            body.bodyIndex = BodyCatalog.FindBodyIndex(name); // a catalogued prefab's index
            body.baseNameToken = name.ToUpperInvariant() + "_BODY_NAME";
            body.coreTransform = root.transform;
            body.aimOriginTransform = aimOrigin;
            body.isPlayerControlled = playerControlled;
            if (!withMaster) body.bodyFlags |= CharacterBody.BodyFlags.Masterless;
            root.AddComponent<CharacterMotor>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>().teamIndex = team;

            // Model: a base at the feet holding the model with its hurt boxes and named children.
            var modelBase = Child("ModelBase", root.transform, new Vector3(0f, -CapsuleHeight * 0.5f, 0f));
            var model = Child("mdl" + name, modelBase.transform, Vector3.zero);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtObject = Child("HurtBox", model.transform, new Vector3(0f, CapsuleHeight * 0.5f, 0f));
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCollider = hurtObject.AddComponent<CapsuleCollider>();
            hurtCollider.radius = CapsuleRadius;
            hurtCollider.height = CapsuleHeight;
            hurtCollider.center = Vector3.zero;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            var head = Child("Head", model.transform, new Vector3(0f, CapsuleHeight * 0.85f, 0f));
            var chest = Child("Chest", model.transform, new Vector3(0f, CapsuleHeight * 0.6f, 0f));
            var pelvis = Child("Pelvis", model.transform, new Vector3(0f, CapsuleHeight * 0.45f, 0f));
            model.AddComponent<ChildLocator>().SetPairs(new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = head.transform },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest.transform },
                new ChildLocator.NameTransformPair { name = "Pelvis", transform = pelvis.transform },
                new ChildLocator.NameTransformPair { name = "Base", transform = model.transform },
            });

            var direction = root.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase.transform;
            var locator = root.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            locator.dontDetatchFromParent = true;

            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            root.AddComponent<NetworkStateMachine>().SetStateMachines(bodyMachine, weaponMachine);

            var skills = root.AddComponent<SkillLocator>();
            skills.primary = Skill(root, "Primary");
            skills.secondary = Skill(root, "Secondary");
            skills.utility = Skill(root, "Utility");
            skills.special = Skill(root, "Special");
            skills.allSkills = new[] { skills.primary, skills.secondary, skills.utility, skills.special };

            var stun = root.AddComponent<SetStateOnHurt>();
            stun.targetStateMachine = bodyMachine;
            stun.idleStateMachine = new[] { weaponMachine };

            if (withMaster)
            {
                var masterObject = new GameObject(name + "Master");
                masterObject.SetActive(false);
                masterObject.AddComponent<NetworkIdentity>();
                var master = masterObject.AddComponent<CharacterMaster>();
                master.teamIndex = team;
                masterObject.AddComponent<Inventory>();
                masterObject.AddComponent<MinionOwnership>();
                if (playerControlled)
                {
                    // The player's controller belongs to another stand-in area; it is added when it exists.
                    var controller = typeof(CharacterBody).Assembly.GetType("RoR2.PlayerCharacterMasterController");
                    if (controller != null) masterObject.AddComponent(controller);
                }
                else masterObject.AddComponent<BaseAI>();
                masterObject.SetActive(true);
                if (NetworkServer.active) NetworkServer.Spawn(masterObject);
                master.AttachBody(root);
            }

            root.SetActive(true);
            if (NetworkServer.active) NetworkServer.Spawn(root);
            return body;
        }

        static GameObject Child(string name, Transform parent, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        static GenericSkill Skill(GameObject root, string slotName)
        {
            var skill = root.AddComponent<GenericSkill>();
            skill.skillName = slotName;
            return skill;
        }
    }
}
