/*
 * Drives a rig's legs from a stride source. The constructor binds each profiled leg to its thigh,
 * knee and ankle bones and measures its lengths and a sole box from the skinned mesh. It then
 * either precomputes per-direction cycle distances (joint sources) or fits 64-sample stride and
 * contact tables (other sources). Each frame Prepare must run before Apply: it derives horizontal
 * velocity, fades the blend weight, smooths four direction weights and advances the shared phase.
 * Apply poses the pelvis and then each leg, by IK toward sampled, terrain-probed and possibly
 * planted foot targets, or by aiming thigh and shin along source directions; BoundLeg state and
 * previousRigInverse carry plants and targets between frames.
 */
using System;
using System.Linq;
using Data = RiskOfInvincible.Visuals.PrivateModelAsset.Data;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Visuals.Locomotion;

public sealed class SurvivorLocomotion
{
    /// <summary>
    /// Per-leg binding plus per-frame state; bone fields are indices into bones, while lengths,
    /// rest points and stride tables are in root-local (unscaled) units.
    /// </summary>
    private sealed class BoundLeg
    {
        public int Thigh, Knee, Ankle, Source;
        public float PhaseOffset;
        public Vector3 Pole;
        public float Upper, Lower, Sole;
        public Vector3 RestFoot;
        public Vector3 RestThigh;
        /// <summary>
        /// Indexed [direction][sample]: 4 directions in the order forward, back, left, right, 64
        /// samples per cycle, with the phase offset already baked in; offsets are relative to
        /// RestFoot.
        /// </summary>
        public Vector3[][] Strides;
        public float[][] Contacts;
        /// <summary>
        /// Set when a planted foot had to be released for reach; stays set, keeping the foot
        /// lifted, until contact falls to 0.55 or below.
        /// </summary>
        public bool ContactEnded;
        /// <summary>
        /// Four corners of the sole box at depth -Sole below the ankle; the lowest after foot roll
        /// becomes the pivot the foot rolls around.
        /// </summary>
        public Vector3[] SoleCorners;
        public Quaternion RestFootRotation, FootRoll = Quaternion.identity;
        public bool Planted;
        /// <summary>
        /// Plant is the world point a planted foot holds; LastTarget is last frame's world ankle
        /// position, carried with the root while the foot swings.
        /// </summary>
        public Vector3 Plant, LastTarget;
        public bool HasTarget;
        public Vector3 NativeThigh, NativeShin;
        public float NativeContact;
    }
    private readonly Transform root;
    private readonly Transform[] bones;
    private readonly PrivateModelAsset.Pose[] rest;
    private readonly int[] parents;
    private readonly bool[] legMask;
    private readonly BoundLeg[] legs;
    private readonly LocomotionRigProfile profile;
    private readonly int pelvis, spine;
    private readonly Vector3 bindHip;
    private readonly Quaternion bindHipRotation;
    /// <summary>
    /// Root's world-to-local matrix from the end of the last Apply, used to move LastTarget along
    /// with the root's motion since then.
    /// </summary>
    private Matrix4x4 previousRigInverse;
    private Vector3 previous;
    private bool hasPrevious;
    private float weight;
    private float phase;
    /// <summary>
    /// Root-local distance the body covers per full cycle for each pure direction, in the same
    /// order as the stride tables.
    /// </summary>
    private readonly float[] cycleDistances = new float[4];
    /// <summary>
    /// Smoothed direction blend; starts fully on the first (forward) direction.
    /// </summary>
    private Vector4 weights = new Vector4(1, 0, 0, 0);
    private float averageLeg;
    private float worldSpeed;
    /// <summary>
    /// Calibrated pelvis lift indexed [blend page 0 or 1][direction], filled only by
    /// CalibratePelvis.
    /// </summary>
    private readonly float[][] pelvisBases = { new float[4], new float[4] };
    /// <summary>
    /// Pelvis rise above the bind hip in root-local units; kept across frames so it holds when no
    /// leg is in stance.
    /// </summary>
    private float bodyOffset;
    private bool allowPlant;

    public float Phase => phase;
    public float Weight => weight;
    public float LastSegmentError { get; private set; }
    public float LastFootSlip { get; private set; }
    public int ReachReleases { get; private set; }
    public int PlantedFeet => legs.Count(l => l.Planted);
    public Vector3 FootPosition(int leg) => bones[legs[leg].Ankle].position;
    public bool IsPlanted(int leg) => legs[leg].Planted;
    /// <summary>
    /// Angle at the knee between the thigh and shin bones; 180 means a straight leg.
    /// </summary>
    public float KneeAngle(int leg) { var limb = legs[leg]; return Vector3.Angle(bones[limb.Thigh].position - bones[limb.Knee].position, bones[limb.Ankle].position - bones[limb.Knee].position); }
    /// <summary>
    /// Signed swing of the thigh away from straight down, measured in root space around the root's
    /// right axis.
    /// </summary>
    public float ThighSwing(int leg) { var limb = legs[leg]; return -Vector3.SignedAngle(Vector3.down, root.InverseTransformDirection(bones[limb.Knee].position - bones[limb.Thigh].position), Vector3.right); }
    public float FootRollAngle(int leg) => Quaternion.Angle(Quaternion.identity, legs[leg].FootRoll);
    public float PelvisHeight => root.InverseTransformPoint(bones[pelvis].position).y;

    /// <summary>
    /// Throws ArgumentException on non-uniform or non-positive scale, missing joints, a broken
    /// thigh-knee-ankle chain, zero-length segments, an out-of-range source leg, or (for fitted
    /// sources) a gait with no stance samples.
    /// </summary>
    public SurvivorLocomotion(Transform root, Transform[] bones, Data data, LocomotionRigProfile profile)
    {
        var scale = root.lossyScale;
        // Lengths below are divided by lossyScale.x to get root-local units, which is only valid
        // when all three scale axes agree.
        if (Mathf.Abs(scale.x - scale.y) > 1e-3f || Mathf.Abs(scale.x - scale.z) > 1e-3f || scale.x <= 0) throw new ArgumentException("Locomotion requires positive uniform model scale.");
        this.root = root;
        previousRigInverse = root.worldToLocalMatrix;
        this.bones = bones;
        this.profile = profile;
        rest = data.Rest;
        parents = data.Parents;
        int BoneIndex(string name)
        {
            var index = Array.IndexOf(data.BoneNames, name);
            if (index < 0) throw new ArgumentException("Missing locomotion joint: " + name);
            return index;
        }
        pelvis = BoneIndex(profile.Pelvis);
        spine = BoneIndex(profile.Spine);
        // The bind hip position and rotation are captured relative to the root, so Apply can
        // re-place the pelvis as the root moves.
        bindHip = root.InverseTransformPoint(bones[pelvis].position);
        bindHipRotation = Quaternion.Inverse(root.rotation) * bones[pelvis].rotation;
        legs = profile.Legs.Select(map =>
        {
            var thigh = BoneIndex(map.Thigh); var knee = BoneIndex(map.Knee); var ankle = BoneIndex(map.Ankle);
            if (!bones[knee].IsChildOf(bones[thigh]) || !bones[ankle].IsChildOf(bones[knee])) throw new ArgumentException("Invalid leg hierarchy: " + map.Thigh);
            // Segment lengths are measured from the current bone positions at binding and divided
            // by scale, so they are unscaled root-local lengths.
            return new BoundLeg { Thigh = thigh, Knee = knee, Ankle = ankle, Source = map.SourceLeg, PhaseOffset = map.PhaseOffset, Pole = map.KneePole, Upper = Vector3.Distance(bones[thigh].position, bones[knee].position) / root.lossyScale.x, Lower = Vector3.Distance(bones[knee].position, bones[ankle].position) / root.lossyScale.x, RestThigh = root.InverseTransformPoint(bones[thigh].position), RestFoot = root.InverseTransformPoint(bones[ankle].position), RestFootRotation = Quaternion.Inverse(root.rotation) * bones[ankle].rotation };
        }).ToArray();
        if (legs.Length == 0 || legs.Any(l => l.Upper < 1e-3f || l.Lower < 1e-3f || l.Source < 0 || l.Source >= profile.Source.LegCount)) throw new ArgumentException("Invalid locomotion limb lengths/source map.");
        averageLeg = legs.Average(l => l.Upper + l.Lower);
        var vertices = data.Mesh.vertices; var weightsByVertex = data.Mesh.boneWeights;
        foreach (var leg in legs)
        {
            var length = leg.Upper + leg.Lower;
            // A negative SoleHeight selects auto mode: the larger of 2% of leg length and the rest
            // ankle's height above the mesh bounds' lowest point; otherwise it is a fraction of
            // leg length.
            leg.Sole = profile.SoleHeight < 0 ? Mathf.Max(0.02f * length, leg.RestFoot.y - data.Mesh.bounds.min.y) : length * profile.SoleHeight;
            var min = new Vector3(float.PositiveInfinity, 0, float.PositiveInfinity); var max = new Vector3(float.NegativeInfinity, 0, float.NegativeInfinity);
            for (var i = 0; i < vertices.Length; i++)
            {
                var boneWeight = weightsByVertex[i]; var local = vertices[i] - leg.RestFoot;
                // Only vertices no more than 8% of leg length above the rest ankle count toward
                // the sole box.
                if (local.y > length * 0.08f) continue;
                bool Direct(int index, float value) => value > 0.15f && (index == leg.Ankle || bones[index].IsChildOf(bones[leg.Ankle]));
                // A vertex counts only if it carries more than 0.15 weight on the ankle or a bone
                // below it; the y extents gathered are discarded when the corners are built.
                if (!(Direct(boneWeight.boneIndex0, boneWeight.weight0) || Direct(boneWeight.boneIndex1, boneWeight.weight1) || Direct(boneWeight.boneIndex2, boneWeight.weight2) || Direct(boneWeight.boneIndex3, boneWeight.weight3))) continue;
                min = Vector3.Min(min, local); max = Vector3.Max(max, local);
            }
            // With no qualifying vertex the box falls back to fixed fractions of leg length: x
            // from -0.08 to 0.08, z from -0.1 to 0.22.
            if (float.IsInfinity(min.x)) { min = new Vector3(-0.08f * length, -leg.Sole, -0.1f * length); max = new Vector3(0.08f * length, 0, 0.22f * length); }
            leg.SoleCorners = new[] { new Vector3(min.x, -leg.Sole, min.z), new Vector3(min.x, -leg.Sole, max.z), new Vector3(max.x, -leg.Sole, min.z), new Vector3(max.x, -leg.Sole, max.z) };
        }
        if (profile.Source is ILocomotionJointSource)
        {
            for (var direction = 0; direction < 4; direction++)
            {
                // Each pure direction is a one-hot weight vector, e.g. (0,1,0,0) for the second
                // direction.
                var input = Vector4.zero; input[direction] = 1;
                // The source reports distance in leg lengths; multiplying by the average leg
                // length converts it to root-local units.
                cycleDistances[direction] = profile.Source.Distance(input) * averageLeg;
            }
            if (profile.NativePelvisFromSource) CalibratePelvis((ILocomotionJointSource)profile.Source);
        }
        else FitStrides();
        // Marks every thigh and all of its descendants, so Apply can reset exactly the leg chains
        // to rest before solving them.
        legMask = new bool[bones.Length]; for (var i = 0; i < bones.Length; i++) legMask[i] = legs.Any(l => i == l.Thigh || bones[i].IsChildOf(bones[l.Thigh]));
    }

    /// <summary>
    /// Call once per frame before Apply, with the root's world position; velocity is the horizontal
    /// step since the previous call, so the first call sees zero motion.
    /// </summary>
    public void Prepare(Vector3 worldPosition, bool grounded, bool allowed, float dt)
    {
        var worldVelocity = hasPrevious ? Vector3.ProjectOnPlane(worldPosition - previous, Vector3.up) : Vector3.zero;
        previous = worldPosition; hasPrevious = true;
        var worldLegLength = averageLeg * root.lossyScale.x;
        // A step longer than three world leg lengths in one frame counts as a teleport; e.g. with
        // a 1-unit leg at scale 1, anything past 3 units.
        var teleport = worldVelocity.magnitude > worldLegLength * 3;
        // Teleports and airborne frames drop all plants and carried targets, so feet cannot be
        // held at or dragged from stale world points.
        if (teleport || !grounded) { foreach (var leg in legs) { leg.Planted = false; leg.HasTarget = false; } worldVelocity = Vector3.zero; }
        allowPlant = grounded && allowed && !teleport;
        worldSpeed = dt > 0 ? worldVelocity.magnitude / dt : 0;
        // Motion counts only above 0.08 units per second (dt * 0.08 per frame).
        var active = grounded && allowed && worldVelocity.magnitude > dt * 0.08f && !teleport && profile.Source.IsReady;
        // Weight moves at 8 per second, so a full fade in or out takes 0.125 s.
        weight = Mathf.MoveTowards(weight, active ? 1 : 0, dt * 8);
        // While inactive, the phase and direction weights freeze; plants are cleared only once the
        // fade-out reaches zero.
        if (!active) { if (weight == 0) foreach (var leg in legs) { leg.Planted = false; leg.HasTarget = false; } return; }
        var localMovement = root.InverseTransformDirection(worldVelocity).normalized;
        var raw = LocomotionMath.DirectionWeights(localMovement.x, localMovement.z);
        var target = new Vector4(raw.X, raw.Y, raw.Z, raw.W);
        // Exponential smoothing at rate 6: at dt = 1/60 each frame moves about 9.5% of the way to
        // the target weights.
        weights = Vector4.Lerp(weights, target, 1 - Mathf.Exp(-6 * dt));
        // Blended sources compute cycle distance from the current weights directly; all others
        // take the weighted sum of the per-direction distances.
        var cycle = profile.Source is BlendedStrideSource ? profile.Source.Distance(weights) * averageLeg : 0f;
        if (profile.Source is not BlendedStrideSource) for (var i = 0; i < 4; i++) cycle += cycleDistances[i] * weights[i];
        // The final cycle length is converted to world units by the scale before the phase is
        // advanced by the world distance moved.
        cycle = LocomotionMath.CycleDistance(cycle, averageLeg, profile.CycleLegLengths) * root.lossyScale.x;
        phase = LocomotionMath.AdvancePhase(phase, worldVelocity.magnitude, cycle);
    }

    /// <summary>
    /// Pass terrain = false to skip all world raycasts. With zero weight or an unready source, only
    /// the rig matrix is refreshed, so carried targets do not jump when blending resumes.
    /// </summary>
    public void Apply(float dt, bool terrain = true)
    {
        if (weight <= 0 || !profile.Source.IsReady) { previousRigInverse = root.worldToLocalMatrix; return; }
        if (profile.Source is ILocomotionJointSource native) { ApplyNative(native, dt, terrain); return; }
        var spineRotation = bones[spine].rotation;
        // First pass: each stance leg proposes how far the pelvis may rise and still reach its
        // foot; the lowest proposal wins so every stance foot stays reachable.
        var targetOffset = float.PositiveInfinity;
        foreach (var leg in legs)
        {
            var local = Sample(leg, phase, weights, out var contact) + leg.RestFoot;
            // A planted foot uses its stored world plant instead of the sampled stride position.
            if (leg.Planted) local = root.InverseTransformPoint(leg.Plant);
            var length = leg.Upper + leg.Lower;
            var angles = profile.Source.FootAngles(leg.Source, phase + leg.PhaseOffset, weights);
            angles.x = Mathf.Clamp(angles.x, -7f, 30f);
            var reach = (local.z - leg.RestThigh.z) / length;
            // In forward-weighted stance, a foot reaching behind the thigh gets a minimum toe-up
            // roll, growing from 0 at -0.08 reach to 30 degrees (times the forward weight) at -0.4
            // reach.
            if (contact > 0.55f && weights.x > 0.5f) angles.x = Mathf.Max(angles.x, 30f * Mathf.InverseLerp(-0.08f, -0.4f, reach) * weights.x);
            leg.FootRoll = Quaternion.RotateTowards(leg.FootRoll, Quaternion.Euler(angles.x, 0, angles.y), 200 * dt);
            if (contact >= 0.5f)
            {
                if (!leg.Planted && terrain)
                {
                    var probe = root.TransformPoint(local);
                    if (Physics.Raycast(probe + Vector3.up * length * root.lossyScale.x * 0.5f, Vector3.down, out var surface, length * root.lossyScale.x, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    { probe.y = surface.point.y + leg.Sole * root.lossyScale.x; local = root.InverseTransformPoint(probe); }
                }
                var sole = leg.SoleCorners[0]; var lowest = (leg.FootRoll * sole).y;
                foreach (var candidate in leg.SoleCorners) if ((leg.FootRoll * candidate).y < lowest) { sole = candidate; lowest = (leg.FootRoll * candidate).y; }
                // Shifts the ankle so the lowest rolled sole corner stays where it was unrolled,
                // making the foot pivot on that corner instead of sinking.
                local += sole - leg.FootRoll * sole;
                var horizontal = new Vector2(local.x - leg.RestThigh.x, local.z - leg.RestThigh.z);
                // Vertical drop from thigh to foot with the leg at 99.2% extension; e.g. length 1
                // and horizontal distance 0.5 give about 0.857.
                var below = Mathf.Sqrt(Mathf.Max(0, length * length * 0.992f * 0.992f - horizontal.sqrMagnitude));
                targetOffset = Mathf.Min(targetOffset, local.y + below - leg.RestThigh.y);
            }
        }
        var transitionalPelvis = Mathf.Clamp(profile.Source.Pelvis(phase, weights), -0.004f, 0.002f);
        // If no leg was in stance this frame, the previous body offset is kept.
        var offset = float.IsPositiveInfinity(targetOffset) ? bodyOffset : targetOffset;
        // Clamped from 0.24 leg lengths down to 0.08 leg lengths up.
        offset = Mathf.Clamp(offset, -averageLeg * 0.24f, averageLeg * 0.08f);
        bodyOffset = offset;
        var pelvisTarget = root.TransformPoint(bindHip) + root.up * (root.lossyScale.x * (bodyOffset + transitionalPelvis * averageLeg));
        bones[pelvis].position = Vector3.Lerp(bones[pelvis].position, pelvisTarget, weight);
        bones[pelvis].rotation = Quaternion.Slerp(bones[pelvis].rotation, root.rotation * bindHipRotation, weight);
        // Moving and rotating the pelvis would turn its children; restoring the spine's world
        // rotation keeps the upper body unaffected.
        bones[spine].rotation = spineRotation;
        // Leg chains restart from the rest pose each frame, since the IK below applies rotations
        // relative to the current bone directions.
        for (var i = 0; i < bones.Length; i++) if (legMask[i]) { bones[i].localPosition = rest[i].Position; bones[i].localRotation = rest[i].Rotation; bones[i].localScale = Vector3.one; }
        LastSegmentError = 0; LastFootSlip = 0;
        // Second pass: builds each foot's world target, handles planting and reach release, then
        // solves the leg.
        foreach (var leg in legs)
        {
            var scale = root.lossyScale.x; var upper = leg.Upper * scale; var lower = leg.Lower * scale; var total = upper + lower;
            var localOffset = Sample(leg, phase, weights, out var contact) * scale;
            var target = root.TransformPoint(leg.RestFoot) + root.rotation * localOffset;
            var surfaceNormal = root.up;
            if (terrain && contact > 0.2f && Physics.Raycast(target + Vector3.up * total * 0.5f, Vector3.down, out var surface, total, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Stance feet (contact above 0.5) snap to the ground plus sole height; lighter
                // contact blends toward it by the contact value.
                target.y = contact > 0.5f ? surface.point.y + leg.Sole * scale : Mathf.Lerp(target.y, surface.point.y + leg.Sole * scale, contact);
                surfaceNormal = surface.normal;
            }
            if (contact <= 0.55f) leg.ContactEnded = false;
            // Planting requires grounded permission, contact above 0.55, no pending reach release,
            // and a fully blended weight.
            var plantAllowed = allowPlant && contact > 0.55f && !leg.ContactEnded && weight >= 0.999f;
            // The plant point is captured once, on the first frame the foot plants, and is held
            // while planting stays allowed.
            if (plantAllowed && !leg.Planted) leg.Plant = target;
            var toeAngle = Quaternion.Slerp(Quaternion.identity, leg.FootRoll, weight);
            var orientedSole = leg.SoleCorners[0]; var lowestSole = (toeAngle * orientedSole).y;
            foreach (var sole in leg.SoleCorners) if ((toeAngle * sole).y < lowestSole) { orientedSole = sole; lowestSole = (toeAngle * sole).y; }
            var columnChange = root.rotation * (orientedSole - toeAngle * orientedSole) * scale;
            if (leg.ContactEnded) target += root.up * (total * 0.12f);
            // A planted foot holds its plant point plus the roll pivot shift; a swinging foot gets
            // the shift scaled by contact.
            if (plantAllowed) target = leg.Plant + columnChange; else target += columnChange * contact;
            // If the planted point is more than 99.7% of the leg's length from the thigh, the foot
            // is released and lifted 12% of leg length, and stays released until contact ends.
            if (plantAllowed && Vector3.Distance(bones[leg.Thigh].position, target) > total * 0.997f)
            {
                plantAllowed = false;
                leg.ContactEnded = true;
                ReachReleases++;
                target += root.up * (total * 0.12f);
            }
            leg.Planted = plantAllowed;
            if (!plantAllowed && leg.HasTarget)
            {
                // Last frame's ankle is re-expressed through the root's motion since then, so a
                // swinging foot moves with the body before easing toward its new target.
                var carriedTarget = root.localToWorldMatrix.MultiplyPoint3x4(previousRigInverse.MultiplyPoint3x4(leg.LastTarget));
                // The swing foot approaches its target no faster than the larger of 6 world leg
                // lengths per second and 1.5 times the body's speed.
                target = Vector3.MoveTowards(carriedTarget, target, Mathf.Max(total * 6f, worldSpeed * 1.5f) * dt);
            }
            leg.LastTarget = target; leg.HasTarget = true;

            var thigh = bones[leg.Thigh]; var knee = bones[leg.Knee]; var ankle = bones[leg.Ankle];
            // Planted feet solve to the exact target; others blend from the current ankle by
            // weight.
            var solveTarget = plantAllowed ? target : Vector3.Lerp(ankle.position, target, weight);
            var solved = LocomotionMath.SolveKnee(ToNumerics(thigh.position), ToNumerics(solveTarget), ToNumerics(root.rotation * leg.Pole), upper, lower, out var newKnee);
            // The thigh aims the knee at the returned point, then the shin aims the ankle at the
            // out point; the knee's position used on the next line already reflects the thigh
            // rotation.
            thigh.rotation = Quaternion.FromToRotation(knee.position - thigh.position, ToUnity(solved) - thigh.position) * thigh.rotation;
            knee.rotation = Quaternion.FromToRotation(ankle.position - knee.position, ToUnity(newKnee) - knee.position) * knee.rotation;
            var footRotation = root.rotation * toeAngle * leg.RestFootRotation;
            // Foot alignment follows the ground only for slopes under 35 degrees; steeper normals
            // are ignored.
            if (Vector3.Angle(root.up, surfaceNormal) < 35) footRotation = Quaternion.FromToRotation(root.up, surfaceNormal) * footRotation;
            ankle.rotation = Quaternion.Slerp(ankle.rotation, footRotation, weight);
            // Reports the worst drift of any segment from its bound world length, and for planted
            // feet the distance from the held plant point.
            LastSegmentError = Mathf.Max(LastSegmentError, Mathf.Abs(Vector3.Distance(thigh.position, knee.position) - upper), Mathf.Abs(Vector3.Distance(knee.position, ankle.position) - lower));
            if (plantAllowed) LastFootSlip = Mathf.Max(LastFootSlip, Vector3.Distance(ankle.position, leg.Plant + columnChange));
            // Overwrites the pre-solve target with the solved ankle, so next frame's carried
            // target starts where the foot really ended.
            leg.LastTarget = ankle.position;
        }
        previousRigInverse = root.worldToLocalMatrix;
    }

    /// <summary>
    /// Joint-source path: thigh and shin directions come straight from the source, and only the
    /// pelvis height reacts to the ground.
    /// </summary>
    private void ApplyNative(ILocomotionJointSource source, float dt, bool terrain)
    {
        var spineRotation = bones[spine].rotation;
        var requiredPelvisRise = float.NegativeInfinity;
        foreach (var leg in legs)
        {
            // Directions are root-local unit vectors, stored on the leg for the posing loop below.
            source.Directions(leg.Source, phase + leg.PhaseOffset, weights, out leg.NativeThigh, out leg.NativeShin);
            profile.Source.Foot(leg.Source, phase + leg.PhaseOffset, weights, out leg.NativeContact);
            var angles = profile.Source.FootAngles(leg.Source, phase + leg.PhaseOffset, weights); angles.x = Mathf.Clamp(angles.x, -7f, 28f) * profile.NativeFootRollScale; angles.y *= profile.NativeFootRollScale;
            leg.FootRoll = Quaternion.RotateTowards(leg.FootRoll, Quaternion.Euler(angles.x, 0, angles.y), 160 * dt);
            if (!profile.NativePelvisFromSource)
            {
                // Forward kinematics of the source directions gives the foot point relative to the
                // root.
                var nativeFoot = leg.RestThigh + leg.NativeThigh * leg.Upper + leg.NativeShin * leg.Lower;
                var world = root.TransformPoint(nativeFoot);
                var surfaceY = root.position.y; var length = (leg.Upper + leg.Lower) * root.lossyScale.x;
                // Without a terrain hit, the ground is taken at the root's height.
                if (terrain && Physics.Raycast(world + Vector3.up * length, Vector3.down, out var surface, length * 2, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) surfaceY = surface.point.y;
                // rollLift is how far the most-dropped sole corner falls when rolled; the pelvis
                // must rise by that much to keep that corner above ground.
                var rollLift = 0f; foreach (var corner in leg.SoleCorners) rollLift = Mathf.Max(rollLift, (corner - leg.FootRoll * corner).y);
                // Taking the maximum over legs keeps every foot at or above its ground height.
                requiredPelvisRise = Mathf.Max(requiredPelvisRise, (surfaceY - root.position.y) / root.lossyScale.x + leg.Sole + rollLift - nativeFoot.y);
            }
        }
        // Limited to a quarter leg length either way.
        var pelvisCorrection = Mathf.Clamp(requiredPelvisRise, -averageLeg * 0.25f, averageLeg * 0.25f);
        if (profile.NativePelvisFromSource)
        {
            // Calibrated bases for blend pages 0 and 1 are interpolated by the source's blend and
            // weighted by the current direction weights, then the source's pelvis curve and the
            // ground under the root are added.
            var blended = (profile.Source as BlendedStrideSource)?.Blend ?? 0;
            var basis = 0f; for (var i = 0; i < 4; i++) basis += Mathf.Lerp(pelvisBases[0][i], pelvisBases[1][i], blended) * weights[i];
            var terrainOffset = 0f; var probeLength = averageLeg * root.lossyScale.x;
            if (terrain && Physics.Raycast(root.position + Vector3.up * probeLength, Vector3.down, out var surface, probeLength * 2, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) terrainOffset = (surface.point.y - root.position.y) / root.lossyScale.x;
            pelvisCorrection = basis + profile.Source.Pelvis(phase, weights) * averageLeg + terrainOffset;
            bodyOffset = pelvisCorrection;
        }
        else bodyOffset = Mathf.Lerp(bodyOffset, pelvisCorrection, 1 - Mathf.Exp(-profile.NativePelvisResponse * dt));
        bones[pelvis].position = Vector3.Lerp(bones[pelvis].position, root.TransformPoint(bindHip + Vector3.up * bodyOffset), weight);
        bones[pelvis].rotation = Quaternion.Slerp(bones[pelvis].rotation, root.rotation * bindHipRotation, weight);
        bones[spine].rotation = spineRotation;
        for (var i = 0; i < bones.Length; i++) if (legMask[i]) { bones[i].localPosition = rest[i].Position; bones[i].localRotation = rest[i].Rotation; bones[i].localScale = Vector3.one; }
        LastSegmentError = 0; LastFootSlip = 0;
        foreach (var leg in legs)
        {
            var thigh = bones[leg.Thigh]; var knee = bones[leg.Knee]; var ankle = bones[leg.Ankle];
            // The thigh is rotated so its bone direction matches the source direction in world
            // space, blended by weight.
            var finalThigh = Quaternion.FromToRotation(knee.position - thigh.position, root.rotation * leg.NativeThigh) * thigh.rotation;
            thigh.rotation = Quaternion.Slerp(thigh.rotation, finalThigh, weight);
            var finalKnee = Quaternion.FromToRotation(ankle.position - knee.position, root.rotation * leg.NativeShin) * knee.rotation;
            knee.rotation = Quaternion.Slerp(knee.rotation, finalKnee, weight);
            ankle.rotation = Quaternion.Slerp(ankle.rotation, root.rotation * leg.FootRoll * leg.RestFootRotation, weight);
            // Planted here only reports source contact; no world point is held on this path.
            leg.Planted = allowPlant && leg.NativeContact > 0.5f;
            leg.LastTarget = ankle.position; leg.HasTarget = true;
            var scale = root.lossyScale.x;
            LastSegmentError = Mathf.Max(LastSegmentError, Mathf.Abs(Vector3.Distance(thigh.position, knee.position) - leg.Upper * scale), Mathf.Abs(Vector3.Distance(knee.position, ankle.position) - leg.Lower * scale));
        }
        previousRigInverse = root.worldToLocalMatrix;
    }

    /// <summary>
    /// For each blend page and pure direction, finds the smallest pelvis lift that keeps every
    /// foot's lowest rolled corner at or above rest ground over 64 phase samples. The source's
    /// pelvis curve is subtracted because ApplyNative adds it back. The source's Blend is restored
    /// afterward.
    /// </summary>
    private void CalibratePelvis(ILocomotionJointSource source)
    {
        var blended = profile.Source as BlendedStrideSource;
        var previous = blended?.Blend ?? 0;
        for (var page = 0; page < 2; page++)
        {
            if (blended != null) blended.Blend = page;
            for (var direction = 0; direction < 4; direction++)
            {
                var input = Vector4.zero; input[direction] = 1; var required = float.NegativeInfinity;
                for (var sample = 0; sample < 64; sample++) foreach (var leg in legs)
                    {
                        var sourcePhase = sample / 64f;
                        source.Directions(leg.Source, sourcePhase + leg.PhaseOffset, input, out var thigh, out var shin);
                        var foot = leg.RestThigh + thigh * leg.Upper + shin * leg.Lower;
                        var angles = profile.Source.FootAngles(leg.Source, sourcePhase + leg.PhaseOffset, input);
                        var footRotation = Quaternion.Euler(Mathf.Clamp(angles.x, -7f, 28f) * profile.NativeFootRollScale, 0, angles.y * profile.NativeFootRollScale);
                        var rollLift = 0f; foreach (var corner in leg.SoleCorners) rollLift = Mathf.Max(rollLift, (corner - footRotation * corner).y);
                        required = Mathf.Max(required, leg.Sole + rollLift - foot.y - profile.Source.Pelvis(sourcePhase, input) * averageLeg);
                    }
                pelvisBases[page][direction] = required;
            }
        }
        if (blended != null) blended.Blend = previous;
    }

    /// <summary>
    /// Builds each leg's stride and contact tables from the source's normalized foot path, then
    /// derives how far the body travels per cycle for each direction.
    /// </summary>
    private void FitStrides()
    {
        var unit = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
        foreach (var leg in legs)
        {
            leg.Strides = new Vector3[4][]; leg.Contacts = new float[4][];
            var length = leg.Upper + leg.Lower;
            for (var direction = 0; direction < 4; direction++)
            {
                leg.Strides[direction] = new Vector3[64]; leg.Contacts[direction] = new float[64];
                var input = Vector4.zero; input[direction] = 1;
                var forward = 0f; var backward = 0f;
                for (var i = 0; i < 64; i++)
                {
                    var projected = Vector3.Dot(profile.Source.Foot(leg.Source, i / 64f + leg.PhaseOffset, input, out _), unit[direction]);
                    // First pass: the greatest excursion along and against the direction axis, in
                    // leg lengths.
                    forward = Mathf.Max(forward, projected); backward = Mathf.Max(backward, -projected);
                }
                for (var i = 0; i < 64; i++)
                {
                    var offset = profile.Source.Foot(leg.Source, i / 64f + leg.PhaseOffset, input, out var contact) * length * profile.StrideScale;
                    var axial = Vector3.Dot(offset, unit[direction]);
                    var peak = (axial >= 0 ? forward : backward) * profile.StrideScale;
                    // Stretches strides shorter than 0.42 leg lengths: with a peak of 0.3 and
                    // StrideScale 1, the axial part is scaled by 1.4 so the extreme reaches 0.42;
                    // longer strides are unchanged.
                    if (peak > 0.01f) offset += unit[direction] * (axial * (Mathf.Max(peak, 0.42f) / peak - 1));
                    var angles = profile.Source.FootAngles(leg.Source, i / 64f + leg.PhaseOffset, input);
                    var footRotation = Quaternion.Euler(angles.x, 0, angles.y);
                    var sole = leg.SoleCorners[0]; var lowest = (footRotation * sole).y;
                    foreach (var candidate in leg.SoleCorners) if ((footRotation * candidate).y < lowest) { sole = candidate; lowest = (footRotation * candidate).y; }
                    var columnShift = (sole - footRotation * sole) * contact;
                    var foot = leg.RestFoot + offset + columnShift;
                    var horizontal = new Vector3(foot.x - leg.RestThigh.x, 0, foot.z - leg.RestThigh.z);
                    // Horizontal reach from the thigh is capped at 55% of leg length, measured
                    // with the roll pivot shift included.
                    horizontal = Vector3.ClampMagnitude(horizontal, length * 0.55f);
                    foot.x = leg.RestThigh.x + horizontal.x - columnShift.x; foot.z = leg.RestThigh.z + horizontal.z - columnShift.z;
                    // The pivot shift is removed again before storing, because Apply adds its own
                    // shift from the live foot roll.
                    foot.y -= columnShift.y;
                    leg.Strides[direction][i] = foot - leg.RestFoot; leg.Contacts[direction][i] = contact;
                }
            }
        }
        for (var direction = 0; direction < 4; direction++)
        {
            var advance = 0f; var samples = 0f;
            foreach (var leg in legs) for (var i = 0; i < 64; i++) if (leg.Contacts[direction][i] > 0.5f)
                    {
                        // During stance the foot slides backward relative to the body; summing
                        // that backward travel per sample and scaling to 64 samples gives the
                        // body's advance per cycle.
                        advance += Mathf.Max(0, -Vector3.Dot(leg.Strides[direction][(i + 1) % 64] - leg.Strides[direction][i], unit[direction]));
                        samples++;
                    }
            if (samples == 0) throw new ArgumentException("Rig stance has no reachable contact samples; adjust pelvis/stance profile.");
            // Never less than 10% of the average leg length.
            cycleDistances[direction] = Mathf.Max(averageLeg * 0.1f, advance / samples * 64f);
        }
    }

    /// <summary>
    /// Wraps phase into 0 to 1, linearly interpolates between neighbouring table samples (sample 63
    /// wraps to 0), and sums the four direction tables by weight; the leg's phase offset is already
    /// inside the tables.
    /// </summary>
    private static Vector3 Sample(BoundLeg leg, float phase, Vector4 weights, out float contact)
    { var x = Mathf.Repeat(phase, 1) * 64; var a = (int)x; var b = (a + 1) % 64; var result = Vector3.zero; contact = 0; for (var i = 0; i < 4; i++) { result += Vector3.Lerp(leg.Strides[i][a], leg.Strides[i][b], x - a) * weights[i]; contact += Mathf.Lerp(leg.Contacts[i][a], leg.Contacts[i][b], x - a) * weights[i]; } return result; }
    private static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);
    private static Vector3 ToUnity(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);
}
