/*
 * Holds the flight math, per-survivor flight configuration, and the states that carry flight
 * settings across the network. FlightMath turns stick and aim input into a direction, then steps a
 * velocity toward it, accelerating at one rate and braking at another. It also picks animation
 * poses and impact damage multipliers. FlightProfile binds config entries, and Snapshot turns them
 * into validated FlightSettings. FlightActive serializes those settings and passes them to
 * FlightController.BeginFlight on entry, while FlightOff on entry and FlightActive on exit end
 * flight. FlightSkillPolicies maps entity-state types to how flight treats a running skill.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BepInEx.Configuration;
using EntityStates;
using UnityEngine.Networking;

namespace RiskOfInvincible.Flight;

public static class FlightMath {
    public const float DefaultInputDeadzone = .080f;
    const float DirectionChangeTime = .125f;
    /// <summary>
    /// Clamps the multiplier to the range 1 to ceiling, and a ceiling below 1 is raised to 1. For
    /// example, a multiplier of 2 with the default ceiling gives 1.5.
    /// </summary>
    public static float ClampSpeedBoost(float multiplier,float ceiling=1.5f)=>Math.Clamp(multiplier,1f,Math.Max(1f,ceiling));
    /// <summary>
    /// Falls linearly from peak to 1 as remaining drops to zero. For example, peak 1.5, remaining
    /// .5 and duration 1 give 1.25. Duration is floored at .01 to avoid dividing by zero, and a
    /// peak below 1 yields 1.
    /// </summary>
    public static float SpeedBoost(float peak,float remaining,float duration)=>1f+Math.Max(0,peak-1)*Math.Clamp(remaining/Math.Max(.01f,duration),0,1);
    /// <summary>
    /// Values below the deadzone become zero; larger values pass through unchanged, not rescaled.
    /// </summary>
    public static float FilterInput(float value,float deadzone)=>Math.Abs(value)<deadzone?0:value;
    /// <summary>Returns current speed relative to the captured flight baseline.</summary>
    public static float MovementMultiplier(float moveSpeed,float baseMoveSpeed,bool sprinting,float sprintMultiplier){
        // Non-finite input or a base speed of zero or less gives the neutral ratio 1.
        if(!float.IsFinite(moveSpeed)||!float.IsFinite(baseMoveSpeed)||baseMoveSpeed<=0)return 1;
        var expected=baseMoveSpeed;
        if(sprinting&&float.IsFinite(sprintMultiplier)&&sprintMultiplier>0)expected*=sprintMultiplier;
        // For example, moveSpeed 14 against base 7 while sprinting at 1.45 gives 14/10.15, about
        // 1.38. A negative moveSpeed gives 0.
        return Math.Max(0,moveSpeed)/expected;
    }
    /// <summary>Latches backward braking from firm backward input, with hysteresis for near-maximum inertia.</summary>
    public static bool BrakeLatch(bool braking,bool backward,bool wasBackward,float speedRatio,float minimumSpeedRatio=.9f)=>backward&&(braking||(!wasBackward&&speedRatio>=minimumSpeedRatio));
    /// <summary>Decelerates any current flight vector at the braking rate, preserving physical inertia.</summary>
    public static Vector3 HardBrake(Vector3 velocity,float rate,float dt)=>Step(velocity,Vector3.Zero,0,rate,rate,dt);
    /// <summary>While descending, forces at least full downward input.</summary>
    public static Vector3 ApplyDescent(Vector3 direction,bool descend){
        // Upward input is turned downward and given a size of at least 1, while X and Z are kept.
        // For example, (.5, .3, 0) becomes (.5, -1, 0).
        if(descend)direction.Y=-Math.Max(1,Math.Abs(direction.Y));
        return direction;
    }
    /// <summary>Shallow aim pitch is flattened to level flight unless aim turning is active.</summary>
    public static Vector3 DirectionalInput(Vector3 aim,Vector3 right,float forward,float strafe,bool aimTurn,bool descend){
        // Flattens aim when its Y component is under .06. The length check avoids normalizing a
        // zero vector.
        if(!aimTurn&&Math.Abs(aim.Y)<.060f&&aim.LengthSquared()>.001f)aim=Vector3.Normalize(new Vector3(aim.X,0,aim.Z));
        // The sum of forward and strafe can be longer than 1; DirectionalStep scales it back.
        return ApplyDescent(aim*forward+right*strafe,descend);
    }
    /// <summary>Additive inertia plus independent vertical response.</summary>
    public static Vector3 DirectionalStep(Vector3 velocity,Vector3 direction,float speed,float acceleration,float braking,float dt){
        var directionMagnitude=direction.Length();
        // With no input this brakes toward rest through Step. A dt of zero or less returns the
        // velocity unchanged.
        if(directionMagnitude<.001f||dt<=0)return Step(velocity,direction,speed,acceleration,braking,dt);
        // Only directions longer than 1 are shrunk, so a partial stick asks for partial speed.
        speed=Math.Max(0,speed);direction/=Math.Max(1,directionMagnitude);
        var horizontalVelocity=new Vector3(velocity.X,0,velocity.Z);var horizontalTarget=new Vector3(direction.X,0,direction.Z);
        // This rate is enough to stop within DirectionChangeTime. For example, 20 m/s gives 160
        // m/s² when the configured braking is lower.
        var turnBraking=Math.Max(braking,Math.Max(speed,horizontalVelocity.Length())/DirectionChangeTime);
        // The target counts as reversing when it is more than 120° from the horizontal velocity
        // (cosine below -.5). A zero vector on either side gives false.
        var reversing=Vector3.Dot(horizontalVelocity,horizontalTarget)< -.5f*horizontalVelocity.Length()*horizontalTarget.Length();
        // Responsiveness 3 allows turning at up to 11.4 rad/s. When reversing, SteerStep hands off
        // to Step, so the raised turnBraking is what slows the body.
        var result=SteerStep(horizontalVelocity,horizontalTarget,speed,acceleration,reversing?turnBraking:braking,dt,false,3f);
        var targetY=direction.Y*speed;
        // With no vertical input, the rate is high enough to stop vertical motion within about
        // .125 s. Otherwise braking is used when vertical speed shrinks or flips sign, and
        // acceleration when it grows.
        var yRate=targetY==0?Math.Max(turnBraking,Math.Abs(velocity.Y)/DirectionChangeTime):(Math.Abs(targetY)<Math.Abs(velocity.Y)||targetY*velocity.Y<0)?braking:acceleration;
        result.Y=velocity.Y+Math.Clamp(targetY-velocity.Y,-yRate*dt,yRate*dt);
        // Caps the result at the larger of the current total speed and the commanded speed scaled
        // by input strength, so mixing horizontal and vertical steps never adds momentum.
        var maximum=Math.Max(velocity.Length(),speed*Math.Min(1,directionMagnitude));
        return result.LengthSquared()>maximum*maximum?Vector3.Normalize(result)*maximum:result;
    }
    /// <summary>Steps operating speed toward desired velocity without exceeding additive acceleration/braking.</summary>
    public static Vector3 Step(Vector3 velocity,Vector3 direction,float speed,float acceleration,float braking,float dt){
        // A dt of zero or less returns the velocity unchanged.
        if(dt<=0)return velocity;
        var magnitude=direction.Length();if(magnitude>1)direction/=magnitude;
        var target=direction*Math.Max(0,speed);
        var delta=target-velocity;
        var distance=delta.Length();
        // Braking applies when the target is slower than the current velocity or points more than
        // 90° away; otherwise acceleration applies.
        var rate=target.LengthSquared()<velocity.LengthSquared()||Vector3.Dot(velocity,target)<0?braking:acceleration;
        var change=Math.Max(0,rate)*dt;
        // Moves straight along the difference by rate times dt, and snaps to the target once
        // within one step. The tiny-distance check avoids dividing by nearly zero.
        return distance<=change||distance<.00001f?target:velocity+delta/distance*change;
    }
    /// <summary>Turns operating speed toward desired direction without adding momentum.</summary>
    public static Vector3 SteerStep(Vector3 velocity,Vector3 direction,float speed,float acceleration,float braking,float dt,bool preserveTurnSpeed=false,float responsiveness=1){
        var current=velocity.Length();var magnitude=direction.Length();
        if(dt<=0)return velocity;
        // Below .1 m/s the heading is unreliable, so plain Step is used.
        if(current<.1f||magnitude<.001f)return Step(velocity,direction,speed,acceleration,braking,dt);
        var currentDir=velocity/current;var targetDir=direction/magnitude;
        var dot=Math.Max(-1f,Math.Min(1f,Vector3.Dot(currentDir,targetDir)));
        // Targets more than 120° off are handled by Step, which brakes through instead of swinging
        // around, unless preserveTurnSpeed is set.
        if(dot< -.5f&&!preserveTurnSpeed)return Step(velocity,direction,speed,acceleration,braking,dt);
        // Turning is capped at 3.8 rad/s, or 5.6 when preserving speed, times responsiveness
        // clamped to .1–4. For example, responsiveness 3 at dt .02 allows .228 rad per step.
        var angle=Math.Min((float)Math.Acos(dot),(preserveTurnSpeed?5.6f:3.8f)*Math.Max(.1f,Math.Min(4,responsiveness))*dt);
        var axis=Vector3.Cross(currentDir,targetDir);
        // For nearly opposite directions the cross product vanishes, so a perpendicular axis is
        // built from up, or from X if the heading is vertical.
        if(preserveTurnSpeed&&dot< -.999f){axis=Vector3.Cross(currentDir,Vector3.UnitY);if(axis.LengthSquared()<.000001f)axis=Vector3.Cross(currentDir,Vector3.UnitX);}
        if(axis.LengthSquared()>.000001f){
            axis=Vector3.Normalize(axis);
            // Rotates currentDir about an axis perpendicular to it by the capped angle, so the
            // axis-parallel term drops out.
            currentDir=currentDir*(float)Math.Cos(angle)+Vector3.Cross(axis,currentDir)*(float)Math.Sin(angle);
        }
        // Speed is changed separately from direction, toward speed scaled by input strength up to
        // 1 and limited by rate times dt, so turning alone never adds speed.
        var target=Math.Max(0,speed)*Math.Min(1,magnitude);
        var rate=Math.Max(0,target<current?braking:acceleration)*dt;
        current+=Math.Max(-rate,Math.Min(rate,target-current));
        return Vector3.Normalize(currentDir)*current;
    }
    /// <summary>Chooses animation state by current locomotion ratio against maximum speed.</summary>
    public static FlightPose Pose(bool flying,bool combat,float speed,float maximum){
        if(!flying)return FlightPose.Grounded;if(combat)return FlightPose.CombatFlight;
        var ratio=speed/Math.Max(.1f,maximum);
        // Checks run in order: grounded, combat, hovering below .4 m/s, then the ratio. The
        // negated comparison also sends NaN ratios to SlowFlight. For example, 12 m/s against a
        // maximum of 20 gives .6, which is FastFlight.
        if(speed<.4f)return FlightPose.Hovering;if(ratio>=.9f)return FlightPose.MaximumSpeed;if(!(ratio>=.5f))return FlightPose.SlowFlight;return FlightPose.FastFlight;
    }
    /// <summary>Speed component opposing the impact surface.</summary>
    public static float ClosingSpeed(Vector3 velocity,Vector3 normal)=>Math.Max(0,-Vector3.Dot(velocity,normal));
    /// <summary>Quadratic impact bonus scaling with closing speed relative to maximum.</summary>
    public static float MomentumMultiplier(float closingSpeed,float maximum,float bonus){var ratio=Math.Max(0,Math.Min(1,closingSpeed/Math.Max(.1f,maximum)));return 1+ratio*ratio*Math.Max(0,bonus);}
}

/// <summary>Configured speeds for one survivor profile.</summary>
public sealed class FlightProfile {
    /// <summary>
    /// Values are read only in Snapshot, so config edits take effect at the next snapshot.
    /// </summary>
    readonly ConfigEntry<float> maximum,cruise,acceleration,braking,lift,momentum;
    public string Identifier{get;}
    public float AiCombatDistance{get;set;}=3;
    /// <summary>
    /// Each survivor gets its own config section, named "Flight " plus the survivor identifier.
    /// </summary>
    public FlightProfile(ConfigFile config,string survivor,float maxSpeed,float cruiseSpeed,float accelerationRate,float brakingRate,float takeoffSpeed,float momentumBonus){Identifier=survivor;var section="Flight "+survivor;
        maximum=Bind(config,section,"MaximumSpeed",maxSpeed,1,150,"Base maximum flight speed in metres/sec, before live movement-stat and survivor modifiers. Base setting is snapshotted at takeoff.");
        cruise=Bind(config,section,"CruiseSpeed",cruiseSpeed,1,150,"Base flight speed without sprint boost, before live movement-stat and survivor modifiers; capped at base MaximumSpeed.");
        acceleration=Bind(config,section,"Acceleration",accelerationRate,1,150,"Acceleration in metres/sec squared.");
        braking=Bind(config,section,"Deceleration",brakingRate,1,150,"Braking and reverse-direction deceleration in metres/sec squared.");
        lift=Bind(config,section,"TakeoffSpeed",takeoffSpeed,0,15,"Initial upward speed when engaging flight from the ground.");
        momentum=Bind(config,section,"MaximumMomentumDamageBonus",momentumBonus,0,5,"Maximum additional damage multiplier for skills which explicitly opt into momentum impacts.");
    }
    static ConfigEntry<float> Bind(ConfigFile file,string section,string key,float value,float min,float max,string help)=>file.Bind(section,key,value,new ConfigDescription(help,new AcceptableValueRange<float>(min,max)));
    /// <summary>
    /// Validation caps Cruise at Maximum and guards values edited outside the config ranges.
    /// </summary>
    public FlightSettings Snapshot()=>new FlightSettings{Maximum=maximum.Value,Cruise=cruise.Value,Acceleration=acceleration.Value,Braking=braking.Value,Takeoff=lift.Value,MomentumBonus=momentum.Value}.Validated();
}
public struct FlightSettings {public float Maximum,Cruise,Acceleration,Braking,Takeoff,MomentumBonus;
    /// <summary>
    /// NaN or infinity becomes the minimum instead of being clamped.
    /// </summary>
    static float Limit(float value,float min,float max)=>float.IsNaN(value)||float.IsInfinity(value)?min:UnityEngine.Mathf.Clamp(value,min,max);
    /// <summary>
    /// Cruise is capped at the limited Maximum. For example, Maximum 30 with Cruise 40 gives Cruise
    /// 30.
    /// </summary>
    public FlightSettings Validated()=>new(){Maximum=Limit(Maximum,1,150),Cruise=Limit(Cruise,1,Limit(Maximum,1,150)),Acceleration=Limit(Acceleration,1,150),Braking=Limit(Braking,1,150),Takeoff=Limit(Takeoff,0,15),MomentumBonus=Limit(MomentumBonus,0,5)};
    public void Write(NetworkWriter writer){writer.Write(Maximum);writer.Write(Cruise);writer.Write(Acceleration);writer.Write(Braking);writer.Write(Takeoff);writer.Write(MomentumBonus);}
    /// <summary>
    /// Fields are read in the same order Write writes them, and values from the network are
    /// validated again.
    /// </summary>
    public static FlightSettings Read(NetworkReader reader)=>new FlightSettings{Maximum=reader.ReadSingle(),Cruise=reader.ReadSingle(),Acceleration=reader.ReadSingle(),Braking=reader.ReadSingle(),Takeoff=reader.ReadSingle(),MomentumBonus=reader.ReadSingle()}.Validated();}

public static class FlightSkillPolicies{
    /// <summary>
    /// Keyed by exact runtime type, so subclasses of a registered state fall back to Continue.
    /// </summary>
    static readonly Dictionary<Type,FlightSkillMode> policies=new();
    public static void Register<T>(FlightSkillMode mode) where T:EntityState=>policies[typeof(T)]=mode;
    /// <summary>
    /// A state's own IFlightSkillPolicy wins over the registry. A null or unregistered state gives
    /// Continue.
    /// </summary>
    public static FlightSkillMode Resolve(EntityState state)=>state is IFlightSkillPolicy policy?policy.FlightMode:state!=null&&policies.TryGetValue(state.GetType(),out var mode)?mode:FlightSkillMode.Continue;
}

/// <summary>Flight machine state that ends flight on entry.</summary>
public sealed class FlightOff:EntityState{public override void OnEnter(){base.OnEnter();GetComponent<FlightController>()?.EndFlight();}}
/// <summary>Flight machine state that keeps flight engaged with synced settings.</summary>
public sealed class FlightActive:EntityState {
    /// <summary>
    /// On remote peers this is filled by OnDeserialize. OnEnter validates it again before use.
    /// </summary>
    public FlightSettings Settings;
    public override void OnEnter(){base.OnEnter();GetComponent<FlightController>()?.BeginFlight(Settings.Validated());}
    public override void OnExit(){GetComponent<FlightController>()?.EndFlight();base.OnExit();}
    /// <summary>
    /// Settings follow the base data, matching the read order in OnDeserialize.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);Settings.Write(writer);}
    public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Settings=FlightSettings.Read(reader);}
}
