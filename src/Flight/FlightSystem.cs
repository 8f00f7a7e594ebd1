/*
 * Installs shared flight for survivor bodies. Initialize binds global controls, registers Commando
 * dodges as skill-controlled movement, and patches the game with Harmony. Zone entry and teleport
 * pass through FlightCeilingGuard, CharacterMotor.PreMove is skipped when the FlightController
 * handled the step, and jump processing is skipped while flying. Attach adds a flight state
 * machine that starts in FlightOff, appends it to the body's NetworkStateMachine by reflection,
 * stores the profile and adds the flight components. Shutdown ends every active flight before
 * removing the patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfInvincible.Audio;

namespace RiskOfInvincible.Flight;

public static class FlightSystem {
    public const string MachineName="ROI_Flight";
    public static ConfigEntry<KeyboardShortcut> Descend;
    public static ConfigEntry<float> HoldDelay,ExtraFlightHeight;
    public static ConfigEntry<bool> EnableAiFlight;
    static readonly Dictionary<string,FlightProfile> Profiles=new();
    /// <summary>
    /// Looked up when the class first loads, so a missing field throws before any patching happens.
    /// </summary>
    static readonly FieldInfo Machines=typeof(NetworkStateMachine).GetField("stateMachines",BindingFlags.NonPublic|BindingFlags.Instance)
        ??throw new MissingFieldException(typeof(NetworkStateMachine).FullName,"stateMachines");
    /// <summary>
    /// A null or unknown key gives null instead of throwing.
    /// </summary>
    public static FlightProfile FindProfile(string key)=>key!=null&&Profiles.TryGetValue(key,out var profile)?profile:null;
    public static void Initialize(ConfigFile config){
        FlightPresentationSync.Initialize();
        EnableAiFlight=config.Bind("Flight AI","Enabled",true,"Let AI-controlled flying survivors use shared flight to follow their owner and approach enemies. Server controls movement; player controls are unchanged.");
        HoldDelay=config.Bind("Flight Controls","JumpHoldDelay",.3f,new ConfigDescription("Tap Jump for a normal jump. Hold Jump this long to toggle flight on or off once; release rearms the gesture. Terrain never disengages flight.",new AcceptableValueRange<float>(.15f,.75f)));
        Descend=config.Bind("Flight Controls","Descend",new KeyboardShortcut(KeyCode.LeftControl),"Hold Ctrl to descend during flight, including primary melee. Works while sprinting. Custom shortcut supported.");
        ExtraFlightHeight=config.Bind("Flight World Bounds","ExtraFlightHeight",1000f,new ConfigDescription("Extra meters above box-shaped or spherical play-area ceilings for every survivor using shared flight. Zero disables. Side boundaries, falls, explicit teleports and kill zones retain native behavior. Use the same value on multiplayer peers.",new AcceptableValueRange<float>(0,10000)));
        FlightSkillPolicies.Register<EntityStates.Commando.DodgeState>(FlightSkillMode.SkillControlsMovement);
        FlightSkillPolicies.Register<EntityStates.Commando.CombatDodge>(FlightSkillMode.SkillControlsMovement);
        // This Harmony identity is what UnpatchSelf removes in Shutdown.
        harmony=new Harmony("com.modauthor.riskofinvincible.core.flight");
        harmony.Patch(AccessTools.Method(typeof(MapZone),"TryZoneStart"),prefix:new HarmonyMethod(typeof(FlightCeilingGuard),"BeforeZone"));
        harmony.Patch(AccessTools.Method(typeof(MapZone),"TeleportBody"),prefix:new HarmonyMethod(typeof(FlightCeilingGuard),"BeforeTeleport"));
        harmony.Patch(AccessTools.Method(typeof(CharacterMotor),"PreMove"),prefix:new HarmonyMethod(typeof(FlightSystem),nameof(PreMove)));
        harmony.Patch(AccessTools.Method(typeof(GenericCharacterMain),"ProcessJump",new[]{typeof(bool)}),prefix:new HarmonyMethod(typeof(FlightSystem),nameof(ProcessJump)));
    }
    static Harmony harmony;
    public static void Shutdown(){
        FlightPresentationSync.Shutdown();
        foreach(var controller in UnityEngine.Object.FindObjectsOfType<FlightController>())controller.EndFlight();
        harmony?.UnpatchSelf();harmony=null;
    }
    /// <summary>Centralized flight descent key (shared by all survivors).</summary>
    public static bool DescendPressed(){
        var shortcut=Descend.Value;var input=BepInEx.UnityInput.Current;
        // A plain Ctrl shortcut accepts either Ctrl key.
        if(shortcut.MainKey==KeyCode.LeftControl&&!shortcut.Modifiers.Any())return input.GetKey(KeyCode.LeftControl)||input.GetKey(KeyCode.RightControl);
        // A main key of None never triggers. Every modifier must also be held, and other keys held
        // at the same time are ignored.
        return shortcut.MainKey!=KeyCode.None&&input.GetKey(shortcut.MainKey)&&shortcut.Modifiers.All(key=>input.GetKey(key));
    }
    /// <summary>
    /// A Harmony prefix returning false skips the game's own PreMove. This happens only when a
    /// FlightController exists and StepMotor reports it moved the body this step.
    /// </summary>
    static bool PreMove(CharacterMotor __instance,float deltaTime)=>!__instance.GetComponent<FlightController>()||!__instance.GetComponent<FlightController>().StepMotor(deltaTime);
    /// <summary>
    /// While flying, the game's jump handling is skipped; bodies without a controller jump
    /// normally.
    /// </summary>
    static bool ProcessJump(GenericCharacterMain __instance){var controller=__instance.outer.GetComponent<FlightController>();return !controller||!controller.IsFlying;}
    public static void RegisterStates(ContentPack content)=>content.entityStateTypes.Add(new[]{typeof(FlightOff),typeof(FlightActive)});
    public static void Attach(GameObject body,FlightProfile profile){
        // A second Attach throws before adding anything, which leaves the body unchanged.
        if(body.GetComponent<FlightController>())throw new InvalidOperationException("Flight already attached.");
        var net=body.GetComponent<NetworkStateMachine>()??throw new InvalidOperationException("Flight requires NetworkStateMachine.");
        var machine=body.AddComponent<EntityStateMachine>();machine.customName=MachineName;
        machine.initialStateType=new SerializableEntityStateType(typeof(FlightOff));
        machine.mainStateType=new SerializableEntityStateType(typeof(FlightOff));
        var nestedMachines=(EntityStateMachine[])Machines.GetValue(net);
        // Replaces the private array with a copy that ends in the new machine, so the
        // NetworkStateMachine also handles the flight machine.
        Machines.SetValue(net,nestedMachines.Concat(new[]{machine}).ToArray());
        // A later profile with the same identifier replaces the earlier one.
        Profiles[profile.Identifier]=profile;
        body.AddComponent<FlightAiController>();
        var controller=body.AddComponent<FlightController>();controller.DirectionalSteering=true;controller.Configure(profile.Identifier);
        body.AddComponent<FlightPresentationSync>();
        body.AddComponent<FlightCeilingGuard>();
        body.AddComponent<FlightLookPose>();
        body.AddComponent<FlightFlybyAudio>();
    }
}
