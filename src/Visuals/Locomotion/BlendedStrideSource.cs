/*
 * Turns two measured stride sources into one by interpolating every query with a shared Blend
 * weight. It also supplies the per-frame leg math: it splits a move direction into four
 * directional weights, wraps a gait phase by distance travelled, and places a knee from hip, foot
 * target and pole. Directions casts both sources to ILocomotionJointSource, so each must implement
 * that interface as well.
 */
using System;
using System.Numerics;

namespace RiskOfInvincible.Visuals.Locomotion {
	// Linearly mixes two measured sources. Its caller is responsible for driving the resulting
	// Blend through interior walk/sprint values.
	public sealed class BlendedStrideSource : ILocomotionStrideSource, ILocomotionJointSource
	{
		readonly ILocomotionStrideSource walk, sprint;
		/// <summary>
		/// 0 gives the walk source and 1 the sprint source; the Unity Lerp and Slerp calls clamp it
		/// to that range.
		/// </summary>
		public float Blend;
		public BlendedStrideSource(ILocomotionStrideSource walk,ILocomotionStrideSource sprint)
			{this.walk=walk;this.sprint=sprint;}
		public bool IsReady { get { return walk.IsReady&&sprint.IsReady; } }
		public int LegCount { get { return walk.LegCount; } }
		public float Distance(UnityEngine.Vector4 weights) {
			return UnityEngine.Mathf.Lerp(walk.Distance(weights),sprint.Distance(weights),Blend);
		}
		public float Pelvis(float phase,UnityEngine.Vector4 weights) {
			return UnityEngine.Mathf.Lerp(walk.Pelvis(phase,weights),sprint.Pelvis(phase,weights),Blend);
		}
		public UnityEngine.Vector2 FootAngles(int leg,float phase,UnityEngine.Vector4 weights) {
			return UnityEngine.Vector2.Lerp(walk.FootAngles(leg,phase,weights),
				sprint.FootAngles(leg,phase,weights),Blend);
		}
		public UnityEngine.Vector3 Foot(int leg,float phase,UnityEngine.Vector4 weights,out float contact) {
			float contactA,contactB;
			var a=walk.Foot(leg,phase,weights,out contactA);
			var b=sprint.Foot(leg,phase,weights,out contactB);
			// Contact is blended like position, so at Blend .5 a foot grounded in only one source
			// reports 0.5.
			contact=UnityEngine.Mathf.Lerp(contactA,contactB,Blend);
			return UnityEngine.Vector3.Lerp(a,b,Blend);
		}
		public void Directions(int leg,float phase,UnityEngine.Vector4 weights,out UnityEngine.Vector3 thigh,out UnityEngine.Vector3 shin) {
			UnityEngine.Vector3 walkThigh,walkShin,sprintThigh,sprintShin;
			((ILocomotionJointSource)walk).Directions(leg,phase,weights,out walkThigh,out walkShin);
			((ILocomotionJointSource)sprint).Directions(leg,phase,weights,out sprintThigh,out sprintShin);
			// Slerp turns the direction rather than cutting across the chord; normalizing restores
			// unit length.
			thigh=UnityEngine.Vector3.Slerp(walkThigh,sprintThigh,Blend).normalized;
			shin=UnityEngine.Vector3.Slerp(walkShin,sprintShin,Blend).normalized;
		}
	}

	public static class LocomotionMath {
		public static Vector4 DirectionWeights(float right,float forward) {
			// Manhattan length makes the four weights sum to 1: right .5 and forward 1 give length
			// 1.5 and weights (.667, 0, 0, .333) for forward, back, left and right.
			float length=Math.Abs(right)+Math.Abs(forward);
			if (length<1e-5f) return new Vector4(1,0,0,0);
			return new Vector4(Math.Max(0,forward),Math.Max(0,-forward),
				Math.Max(0,-right),Math.Max(0,right))/length;
		}

		/// <summary>
		/// Lower bound on the cycle: fitted 1.2, leg 0.5 and 3.65 leg lengths give 1.825.
		/// </summary>
		public static float CycleDistance(float fitted,float legLength,float cycleLegLengths)
			{return Math.Max(fitted,legLength*cycleLegLengths);}

		public static float AdvancePhase(float phase,float distance,float cycleDistance)
		{
			// Degenerate cycles and negative, NaN or infinite distances leave the phase unchanged.
			if (cycleDistance<=1e-5f||distance<0||!float.IsFinite(distance)) return phase;
			float advanced=phase+distance/cycleDistance;
			// Wraps into [0,1): phase .9 plus .5/2 gives 1.15, returned as .15.
			return advanced-(float)Math.Floor(advanced);
		}

		// Solves the triangle from an anchored hip, requested contact and knee hint.
		public static Vector3 SolveKnee(
			Vector3 hip,Vector3 requested,Vector3 pole,float upper,float lower,out Vector3 ankle
		) {
			if (upper<=0||lower<=0) throw new ArgumentOutOfRangeException("upper");
			var axis=requested-hip; float requestedDistance=axis.Length();
			var direction=requestedDistance>1e-5f ? axis/requestedDistance : -Vector3.UnitY;
			// Never exceed the singularity (straight leg); tiny bones remain positive.
			float distance=Math.Max(Math.Abs(upper-lower)+1e-4f,
				Math.Min((upper+lower)*.997f,requestedDistance));
			ankle=hip+direction*distance;
			// Removes the pole's component along the leg so the knee bends toward the pole; if the
			// pole is parallel to the leg, world Z and then X are tried.
			var side=pole - direction * Vector3.Dot(pole,direction);
			if (side.LengthSquared()<1e-5f) {
				side=Vector3.UnitZ-direction*direction.Z;
				if (side.LengthSquared()<1e-5f) side=Vector3.UnitX-direction*direction.X;
			}
			side=Vector3.Normalize(side);
			// Law of cosines gives the knee's distance along hip-to-ankle: with upper .5, lower .4
			// and a requested reach of 1, distance clamps to .897, along is about .499 and outward
			// about .037.
			float along=(upper*upper-lower*lower+distance*distance)/(2*distance);
			float outward=(float)Math.Sqrt(Math.Max(0,upper*upper-along*along));
			return hip+direction*along+side*outward;
		}
	}
}
