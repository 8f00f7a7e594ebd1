/*
 * Produces per-frame cape motion settings and a flutter phase. CapeMotionState.Step compares each
 * new position and facing with those from its previous call to detect teleports and sharp turns.
 * It also eases a wind vector that opposes velocity, and a damping value, toward levels set by
 * combat and remote mode, then returns them in a CapeMotionFrame. SmoothSegment is a standalone
 * helper that moves a segment toward a target by blending its midpoint linearly and its direction
 * spherically. CapeFlutterState advances a phase while easing frequency and amplitude, so a new
 * target frequency bends the phase rate instead of jumping it.
 */
using System;
using System.Numerics;

namespace RiskOfInvincible.Visuals
{
    /// <summary>Wind, connector damping, and remote teleport response for the cape.</summary>
    public readonly struct CapeMotionFrame
    {
        /// <summary>
        /// Step sets ClearMotion and ResetGuides on invalid input and on first or teleport frames,
        /// and sets ClearMotion alone on a snap.
        /// </summary>
        public readonly Vector3 Wind; public readonly float VelocityScale, AccelerationScale, Damping, ColliderBlend; public readonly bool ClearMotion, ResetGuides;
        public CapeMotionFrame(Vector3 wind, float velocity, float acceleration, float damping, float blend, bool clear, bool reset)
        {
            Wind = wind; VelocityScale = velocity; AccelerationScale = acceleration; Damping = damping; ColliderBlend = blend; ClearMotion = clear; ResetGuides = reset;
        }
    }

    public sealed class CapeMotionState
    {
        /// <summary>Blends a segment toward its target, keeping the blended anchor center and rotating its direction along the arc at the target length.</summary>
        public static void SmoothSegment(ref Vector3 from,ref Vector3 to,Vector3 targetFrom,Vector3 targetTo,float blend)
        {
            // Both anchors move linearly by blend, while fromTangent holds the current segment
            // vector and toTangent the target one.
            Vector3 anchorFrom=Vector3.Lerp(from,targetFrom,blend),anchorTo=Vector3.Lerp(to,targetTo,blend),fromTangent=to-from,toTangent=targetTo-targetFrom;
            // A degenerate current segment borrows the target direction, so the rotation below has
            // a direction to start from.
            if(fromTangent.LengthSquared()<.000001f)fromTangent=toTangent;
            if(fromTangent.LengthSquared()>.000001f&&toTangent.LengthSquared()>.000001f)
            {
                fromTangent=Vector3.Normalize(fromTangent);Vector3 toDirection=Vector3.Normalize(toTangent);float dot=Math.Clamp(Vector3.Dot(fromTangent,toDirection),-1,1);
                // Three cases by dot: nearly opposite, general, and nearly parallel, where lerp
                // plus normalize avoids dividing by a tiny sine.
                if(dot<-.999f)
                {
                    // Opposite directions have no unique rotation plane, so the axis is taken
                    // perpendicular to fromTangent using whichever world axis is less parallel to
                    // it, and blend 0.5 points the direction along that axis.
                    Vector3 axis=Vector3.Normalize(Vector3.Cross(fromTangent,Math.Abs(fromTangent.X)<.8f?Vector3.UnitX:Vector3.UnitY));
                    fromTangent=fromTangent*MathF.Cos(MathF.PI*blend)+axis*MathF.Sin(MathF.PI*blend);
                }
                else if(dot<.999f)
                {
                    float angle=MathF.Acos(dot);
                    // Spherical interpolation of unit directions; at 90 degrees and blend 0.5 both
                    // weights are sin 45°/sin 90° ≈ 0.707, giving a unit vector halfway between
                    // them.
                    fromTangent=(fromTangent*MathF.Sin((1-blend)*angle)+toDirection*MathF.Sin(blend*angle))/MathF.Sin(angle);
                }
                else fromTangent=Vector3.Normalize(Vector3.Lerp(fromTangent,toDirection,blend));
            }
            // The result has the target's length, centered on the blended midpoint, with half the
            // span on each side; without a direction both ends collapse onto the center.
            Vector3 span=fromTangent.LengthSquared()>.000001f?Vector3.Normalize(fromTangent)*toTangent.Length()*.5f:Vector3.Zero,center=(anchorFrom+anchorTo)*.5f;
            from=center-span;to=center+span;
        }
        /// <summary>
        /// State carried between Step calls; damping starts at the calm level 0.4.
        /// </summary>
        private Quaternion rotation=Quaternion.Identity;private Vector3 position,wind;private bool known;private float damping=.4f;
        public CapeMotionFrame Step(Vector3 next,Quaternion facing,Vector3 velocity,bool combat,bool remote,float dt)
        {
            // A dt outside (0, 0.25], any non-finite value or a near-zero quaternion marks the
            // frame invalid.
            bool valid=Finite(next)&&Finite(velocity)&&Finite(facing)&&float.IsFinite(dt)&&dt>0&&dt<=.25f,surge=combat|remote;
            // Forgetting history makes the next valid call a first frame; the invalid frame itself
            // returns a full reset with combat damping.
            if(!valid){known=false;wind=Vector3.Zero;return new CapeMotionFrame(wind,0,0,.62f,1,true,true);}
            // The teleport threshold is four times the expected travel plus 2, never below 6:
            // speed 100 at dt 0.05 gives 22.
            facing=Quaternion.Normalize(facing);Vector3 delta=next-position;float jump=Math.Max(6,velocity.Length()*dt*4+2);bool teleport=known&&delta.Length()>jump;
            // The absolute dot treats q and -q as the same facing; error is how far the real
            // displacement misses velocity*dt.
            float turn=known?2*MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Dot(rotation,facing)),0,1))*180/MathF.PI:0,error=(delta-velocity*dt).Length();
            // In combat or remote mode, a miss above 0.2 or a turn above 35 degrees clears motion
            // without resetting guides.
            bool snap=known&&surge&&(error>.2f||turn>35);bool first=!known||teleport;
            // The wind target is minus half the velocity, capped at length 11: velocity 30 gives
            // 15, which is scaled down to 11.
            Vector3 target=-velocity*.5f;float speed=target.Length();if(speed>11)target*=11/speed;
            // Exponential smoothing keeps the easing rate independent of frame rate.
            wind=first?target:Vector3.Lerp(wind,target,1-MathF.Exp(-9*dt));
            // Damping eases toward 0.62 in combat, 0.48 when remote, and 0.4 otherwise, with
            // combat taking priority.
            damping+= ((combat?.62f:remote?.48f:.4f)-damping)*(1-MathF.Exp(-10*dt));
            known=true;position=next;rotation=facing;
            // Collider blend is 1 on first frames and otherwise follows rate 32 when calm or 16 in
            // surge; at dt 1/60 that is about 0.41 or 0.23.
            return new CapeMotionFrame(wind,remote?0:combat?.025f:.12f,surge?0:.08f,damping,first?1:1-MathF.Exp(-(surge?16f:32f)*dt),first||snap,first);
        }
        private static bool Finite(Vector3 value)=>float.IsFinite(value.X)&&float.IsFinite(value.Y)&&float.IsFinite(value.Z);
        /// <summary>
        /// The length check keeps Quaternion.Normalize in Step away from a near-zero input.
        /// </summary>
        private static bool Finite(Quaternion value)=>float.IsFinite(value.X)&&float.IsFinite(value.Y)&&float.IsFinite(value.Z)&&float.IsFinite(value.W)&&value.LengthSquared()>.00001f;
    }

    /// <summary>Phase-continuous flutter interpolation, so changing frequency does not jump the phase.</summary>
    public sealed class CapeFlutterState
    {
        /// <summary>
        /// Phase wraps at 628.3185307179587, which is 100 times 2π, so any sine of the phase stays
        /// continuous across the wrap.
        /// </summary>
        private double phase;private float frequency=1.5f,amplitude;
        public float Phase=>(float)phase;public float Amplitude=>amplitude;
        public void Step(float targetAmplitude,float targetFrequency,float dt)
        {
            // Invalid input leaves the state unchanged, and dt is capped at 0.1 so one long pause
            // cannot advance far.
            if(!float.IsFinite(dt)||dt<=0||!float.IsFinite(targetAmplitude)||!float.IsFinite(targetFrequency))return;dt=Math.Min(dt,.1f);
            targetAmplitude=Math.Clamp(targetAmplitude,0,20);targetFrequency=Math.Clamp(targetFrequency,0,40);
            // The phase increment is the exact integral of a frequency easing toward the target at
            // rate 12, so the phase rate changes smoothly.
            float blend=1-MathF.Exp(-12*dt);phase+=targetFrequency*dt+(frequency-targetFrequency)*blend/12;phase=phase%628.3185307179587;
            frequency+=(targetFrequency-frequency)*blend;amplitude+=(targetAmplitude-amplitude)*blend;
        }
    }
}
