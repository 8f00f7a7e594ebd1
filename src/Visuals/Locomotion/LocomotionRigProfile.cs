using UnityEngine;

namespace RiskOfInvincible.Visuals.Locomotion {
	// A profile simply gives an existing source to a proven host. It contains no behavioural
	// fallbacks and deliberately leaves some numbers as inputs for runtime calibration.
	public sealed class LocomotionRigProfile {
		public string Pelvis, Spine;
		public Leg[] Legs;
		// Only profiles proven to write the final pelvis may use its recorded value directly.
		public bool NativePelvisFromSource;
		/// <summary>
		/// Applies only when a profile does not set its own source.
		/// </summary>
		public ILocomotionStrideSource Source=VanillaStrideLibrary.Source;
		public float StrideScale=.85f;
		public float PelvisDrop=.025f;
		// <0 calculates it from the captured idle rest transforms.
		public float SoleHeight=-1;
		public float CycleLegLengths=3.65f;
		public float NativeFootRollScale=1;
		public float NativePelvisResponse=25;

		public sealed class Leg{
			public string Thigh,Knee,Ankle; public Vector3 KneePole=Vector3.forward;
			/// <summary>
			/// PhaseOffset defaults to 0, so legs share a phase unless it is set.
			/// </summary>
			public int SourceLeg; public float PhaseOffset;
			public Leg(string thigh,string knee,string ankle,int sourceLeg){
				Thigh=thigh;Knee=knee;Ankle=ankle;SourceLeg=sourceLeg;
			}
		}
	}
}
