/*
 * Scales a survivor model to a requested height in inches and, for selection previews, lifts it so
 * its idle-posed soles sit on the display floor. Measure derives height and sole vertices from
 * bone weights and caches them per mesh. IdleSole skins those sole vertices in a clip frame to
 * find their lowest point. Apply sets the pivot scale and attaches a StandingHeightMarker, whose
 * Configure takes the IdleSole result to place preview models; the marker can later re-measure
 * soles from the live bones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RiskOfInvincible.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RiskOfInvincible.Visuals {
	public static class SurvivorHeight {
		public const float CaptainStandingUnits = 2.3975973f;
		// Fixed item roster: 78 inches at the validated Captain scale.
		public const float RosterReferenceInches = 78f;
		/// <summary>
		/// 78 inches times this gives 2.3976 units, matching CaptainStandingUnits.
		/// </summary>
		public const float UnitsPerRosterInch = 0.030738426f;
		public const float VanillaDisplaySoleY = 0.0173287261f;
		public const float PreviewScale = 1f;

		public sealed class Measurement {
			public float Height;
			public bool[] SoleVertices;
			public Vector3[] Vertices;
			public BoneWeight[] Weights;
		}

		static readonly Dictionary<Mesh, Measurement> Cache = new Dictionary<Mesh, Measurement>();

		/// <summary>
		/// Sums the skin weight a vertex gives to flagged bones; every bone index must fall within
		/// the mask, that is, within the names array.
		/// </summary>
		static float Weight(BoneWeight x, bool[] mask) {
			return (mask[x.boneIndex0] ? x.weight0 : 0) + (mask[x.boneIndex1] ? x.weight1 : 0) +
				(mask[x.boneIndex2] ? x.weight2 : 0) + (mask[x.boneIndex3] ? x.weight3 : 0);
		}

		public static Measurement Measure(Mesh mesh, string[] names) {
			// Keyed on mesh only, so later calls reuse the classification made from the first
			// names array.
			if (Cache.TryGetValue(mesh, out Measurement cached))
				return cached;
			// Classify bones by anatomical meaning, independent of scale/nesting/pose.
			var head = new bool[names.Length];
			var sole = new bool[names.Length];
			for (int i=0;i<names.Length;i++) {
				string n = names[i].ToLowerInvariant();
				head[i] = n.Contains("head");
				sole[i] = n.Contains("foot") || n.Contains("ankle") || n.Contains("toe");
			}
			var vertices = mesh.vertices;
			var weights = mesh.boneWeights;
			var soleVertices = new bool[vertices.Length];
			float bodyTop = float.NegativeInfinity, soleY = float.PositiveInfinity;
			for (int i=0;i<vertices.Length;i++) {
				// A vertex counts once over 10% of its weight is on head or sole bones; head
				// vertices set the top, and the lowest sole vertex sets the bottom.
				if (Weight(weights[i], head) > .1f) bodyTop = Mathf.Max(bodyTop, vertices[i].y);
				if (Weight(weights[i], sole) > .1f) { soleVertices[i] = true; soleY = Mathf.Min(soleY, vertices[i].y); }
			}
			// Skeleton-free fallback: use mesh silhouette, support every vertex.
			float height = bodyTop - soleY;
			// Missing head or sole vertices leave an infinite height, and anything under .2 units
			// is treated as a failed classification.
			if (float.IsInfinity(height) || float.IsNaN(height) || height < .2f) {
				height = mesh.bounds.size.y;
				for (int i=0;i<soleVertices.Length;i++) soleVertices[i] = true;
			}
			return Cache[mesh] = new Measurement { Height=height, SoleVertices=soleVertices, Vertices=vertices, Weights=weights };
		}

		// Numerically pose idle; bind-pose bounds describe the source rig, not the posed model.
		public static float IdleSole(PrivateModelAsset.Data asset, string clipName, bool last=false, string hipsClip=null) {
			var clip = asset.Clips.FirstOrDefault(c=>c.Name==clipName) ?? asset.Clips[0];
			// Unknown clip names fall back to the first clip; last selects the final frame instead
			// of the first.
			var pose = clip.Frames[last?clip.Frames.Length-1:0];
			var alignment = hipsClip == null ? null : asset.Clips.First(c=>c.Name==hipsClip).Frames[0];
			var rest = new Matrix4x4[asset.Parents.Length];
			var posed = new Matrix4x4[rest.Length];
			var current = new Matrix4x4[rest.Length];
			// Parents must precede children in bone order, since rest[parent] and posed[parent]
			// are read in the same pass.
			for (int i=0;i<rest.Length;i++) {
				int parent=asset.Parents[i];
				rest[i] = (parent<0?Matrix4x4.identity:rest[parent]) *
					Matrix4x4.TRS(asset.Rest[i].Position, asset.Rest[i].Rotation, Vector3.one);
				// Root bones keep their rest transform and ignore the frame's values for the root.
				var p = parent<0 ? asset.Rest[i] : pose[i];
				if (alignment != null && asset.BoneNames[i] == "Hips") p.Position = alignment[i].Position;
				posed[i] = (parent<0?Matrix4x4.identity:posed[parent]) *
					Matrix4x4.TRS(p.Position, p.Rotation, Vector3.one);
				// Maps a bind-space vertex to its posed position, acting as that bone's skinning
				// matrix.
				current[i] = posed[i] * rest[i].inverse;
			}
			var measurement = Measure(asset.Mesh, asset.BoneNames);
			float soleY=float.PositiveInfinity;
			for (int i=0;i<measurement.Vertices.Length;i++) if (measurement.SoleVertices[i]) {
				var vertex=measurement.Vertices[i]; var weight=measurement.Weights[i];
				var p = current[weight.boneIndex0].MultiplyPoint3x4(vertex)*weight.weight0 +
					current[weight.boneIndex1].MultiplyPoint3x4(vertex)*weight.weight1 +
					current[weight.boneIndex2].MultiplyPoint3x4(vertex)*weight.weight2 +
					current[weight.boneIndex3].MultiplyPoint3x4(vertex)*weight.weight3;
				soleY=Mathf.Min(soleY,p.y);
			}
			return soleY;
		}

		public static void Apply(
			Transform pivot,
			Mesh mesh,
			string[] names,
			float inches,
			bool preview,
			Transform stage,
			float idleSole
		) {
			var m = Measure(mesh, names);
			// The game's character units (not meters) are what RoR2 measures on the
			// display model, so normalise to units.
			float target = inches * UnitsPerRosterInch;
			float shown = target * (preview ? PreviewScale : 1f);
			float parentScale = pivot.parent ? Mathf.Abs(pivot.parent.lossyScale.y) : 1;
			// For example, 78 inches gives 2.3976 units, and a neutral height of 1.8 under an
			// unscaled parent yields scale 1.332; dividing out the parent's scale makes the world
			// height hit the target.
			pivot.localScale = Vector3.one * (shown / (m.Height * Mathf.Max(.001f, parentScale)));
			var marker = pivot.gameObject.AddComponent<StandingHeightMarker>();
			marker.Configure(m, target, preview, stage, idleSole);
			CoreDiagnostics.Record(
				$"STANDING_HEIGHT model={pivot.name} target={target} neutral={m.Height} "
				+ $"scale={pivot.localScale.x} preview={preview}");
		}
	}

	[DefaultExecutionOrder(600)]
	public sealed class StandingHeightMarker : MonoBehaviour {
		SurvivorHeight.Measurement measurement;
		SkinnedMeshRenderer skin;
		Transform stage, placement;
		bool settled;
		public float TargetUnits {get; private set;}
		public bool Preview {get; private set;}
		// World-unit height of the settled model as a player measures it.
		public float MeasuredUnits {get {
			return measurement.Height * Mathf.Abs(transform.lossyScale.y) / (Preview ? SurvivorHeight.PreviewScale : 1f);
		}}
		public bool Settled {get { return settled; }}
		public float PlacementOffset {get { return placement ? placement.localPosition.y : 0; }}
		public float GroundY {get; private set;}

		public float SoleY {
			get {
				if (!skin) skin = GetComponent<SkinnedMeshRenderer>();
				return skin ? LowestSole() : float.NaN;
			}
		}

		public void Configure(SurvivorHeight.Measurement value, float targetUnits, bool preview, Transform ground, float idleSole) {
			measurement=value; TargetUnits=targetUnits; Preview=preview; stage=ground;
			// Only previews are repositioned; other models keep their parent.
			if (!preview) return;
			// Inserts a wrapper at identity under the model's old parent, so reparenting with
			// local values kept leaves the world pose unchanged and the offset lives on the
			// wrapper.
			placement=new GameObject("SelectionStandingOffset").transform;
			placement.SetParent(transform.parent,false);
			transform.SetParent(placement,false);
			Place(idleSole);
		}

		void Place(float idleSole) {
			float display=transform.TransformPoint(Vector3.up*idleSole).y;
			// An infinite idle sole means no sole vertices, so the model stays unplaced and
			// Settled stays false.
			if (float.IsInfinity(display)) return;
			float floor=(stage?stage.position:Vector3.zero).y+SurvivorHeight.VanillaDisplaySoleY;
			GroundY=floor;
			string owner=stage?stage.name:"";
			// Shifts by floor minus the sole's world height: a sole at 0.3 over a floor at 0.017
			// moves the wrapper down 0.283.
			placement.position+=Vector3.up*((floor+0-display));
			settled=true;
			CoreDiagnostics.Record(
				$"SELECTION_INITIAL_PLACEMENT owner={owner} floor={floor} clearance={0f} "
				+ $"offset={placement.localPosition.y}"
			);
		}
		/// <summary>
		/// The wrapper is this object's parent and would outlive it, so it is destroyed here.
		/// </summary>
		void OnDestroy() { if (placement) Destroy(placement.gameObject); }

		float LowestSole() {
			var bind = skin.sharedMesh.bindposes;
			var bones = skin.bones;
			var current = new Matrix4x4[bones.Length];
			// Each bone's world matrix times its bind pose yields live skinning matrices, so the
			// sole positions come out in world space.
			for (int i=0;i<bones.Length;i++) current[i] = bones[i].localToWorldMatrix * bind[i];
			float soleY=float.PositiveInfinity;
			for (int i=0;i<measurement.Vertices.Length;i++) if (measurement.SoleVertices[i]) {
				var vertex = measurement.Vertices[i]; var weights = measurement.Weights[i];
				var p =
					current[weights.boneIndex0].MultiplyPoint3x4(vertex) * weights.weight0
					+ current[weights.boneIndex1].MultiplyPoint3x4(vertex) * weights.weight1
					+ current[weights.boneIndex2].MultiplyPoint3x4(vertex) * weights.weight2
					+ current[weights.boneIndex3].MultiplyPoint3x4(vertex) * weights.weight3;
				soleY = Mathf.Min(soleY, p.y);
			}
			return soleY;
		}
	}
}
