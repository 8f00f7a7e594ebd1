/*
 * Splits a skinned suit mesh into a suit part and a cape part, then simulates the cape with a
 * Unity Cloth on its own SkinnedMeshRenderer. The split uses how much weight each vertex carries
 * on bones whose names contain "cape". TryCreate runs Initialize, and only on success swaps the
 * body onto the cape-less mesh copy; any exception instead disposes the partly built objects and
 * returns null. After creation, Step is called per frame: it moves the collision shapes onto the
 * current bone positions, eases travel and flutter into per-particle maxDistance limits, and
 * drives the cloth with an external acceleration. ConfigureBackCollision can add a backstop once,
 * and Dispose destroys everything Initialize created.
 */
using System.Collections.Generic;
using RiskOfInvincible.Flight;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiskOfInvincible.Visuals;

public sealed class CapeCloth
{
    /// <summary>
    /// Owns the cape renderer, the Cloth and every collider child, is parented to the body, and is
    /// destroyed by Dispose.
    /// </summary>
    GameObject root;
    Mesh bodyMesh, capeMesh;
    Material capeMaterial;
    Cloth cloth;
    /// <summary>
    /// Working copy of the cloth's per-particle limits; SetTravel edits it and assigns the whole
    /// array back to the cloth.
    /// </summary>
    ClothSkinningCoefficient[] coefficients;
    /// <summary>
    /// Per-particle mobility from MapParticles, index-aligned with coefficients; a 0 entry keeps
    /// that particle pinned at maxDistance 0.
    /// </summary>
    float[] freedom;
    /// <summary>
    /// Last committed rotation per guide transform; Step clears it after a large jump so no guide
    /// eases across the jump.
    /// </summary>
    readonly Dictionary<Transform, Quaternion> upperGuides = [];
    (CapsuleCollider collider, Transform from, Transform to)[] bodyCapsules;
    SphereCollider leftShoulder;
    SphereCollider rightShoulder;
    SphereCollider pelvis;
    Transform leftArm;
    Transform rightArm;
    Transform hips;
    /// <summary>
    /// Last travel written by SetTravel; Step rewrites coefficients only when the eased values
    /// drift past a threshold from this.
    /// </summary>
    float appliedTravel = -1;
    /// <summary>
    /// Starts at the 0.3 travel that Initialize applies, so the first Step eases from the applied
    /// state.
    /// </summary>
    float easedTravel = 0.3f;
    float appliedFlutter;
    float easedFlutter;
    Vector3 lastPosition;
    SkinnedCapeBackstop backstop;
    /// <summary>
    /// Minimum maxDistance for upper-back particles once a backstop exists; while it is 0 the Max
    /// in SetTravel changes nothing.
    /// </summary>
    float upperCollisionTravel;
    /// <summary>
    /// True for every vertex not classified as cape, index-aligned with the source mesh; handed to
    /// the backstop.
    /// </summary>
    bool[] suitVertices;
    SkinnedMeshRenderer suitRenderer;

    public SkinnedMeshRenderer Renderer { get; private set; }

    /// <summary>
    /// Only the first call has an effect, and it needs a completed Initialize. The closing
    /// SetTravel applies the new clearance immediately rather than waiting for the eased values to
    /// cross Step's thresholds.
    /// </summary>
    public void ConfigureBackCollision(string[] boneNames, float lower, float upper,
        float halfWidth, float radius, float clearance)
    {
        if (backstop != null) return;
        backstop = new SkinnedCapeBackstop(suitRenderer, root.transform, boneNames,
            suitVertices, lower, upper, halfWidth, radius);
        backstop.Attach(cloth);
        upperCollisionTravel = clearance;
        SetTravel(easedTravel, easedFlutter);
    }

    /// <summary>
    /// The body's mesh and skin quality change only after Initialize returns, so a failure leaves
    /// the body unchanged. A missing bone key or any thrown check ends in the catch, where Dispose
    /// removes whatever was already created.
    /// </summary>
    public static CapeCloth TryCreate(SkinnedMeshRenderer body, Mesh source,
        string[] boneNames, IReadOnlyDictionary<string, Transform> bones)
    {
        var result = new CapeCloth();
        try
        {
            result.Initialize(body, source, boneNames, bones);
            body.sharedMesh = result.bodyMesh;
            body.quality = SkinQuality.Bone4;
            return result;
        }
        catch (System.Exception exception)
        {
            result.Dispose();
            Debug.LogWarning("Cape cloth unavailable. Using bone-driven cape flutter. " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Classifies vertices and triangles, builds the trimmed suit mesh and the cape mesh, creates
    /// the renderer and Cloth, maps particles to vertices, then adds collision samples and
    /// colliders; each failed check throws back to TryCreate.
    /// </summary>
    void Initialize(SkinnedMeshRenderer body, Mesh source,
        string[] boneNames, IReadOnlyDictionary<string, Transform> bones)
    {
        suitRenderer = body;
        var vertices = source.vertices;
        var normals = source.normals;
        var tangents = source.tangents;
        var uvs = source.uv;
        var weights = source.boneWeights;
        var triangles = source.triangles;
        // True for each bone whose name contains "cape", ignoring case.
        var capeBones = System.Array.ConvertAll(boneNames,
            name => name.IndexOf("cape", System.StringComparison.OrdinalIgnoreCase) >= 0);
        // A vertex counts as cape when its summed cape-bone weight is at least 0.5; weights 0.3
        // and 0.2 on cape bones plus 0.5 on the chest give exactly 0.5, so it is cape.
        var capeVertex = System.Array.ConvertAll(weights,
            w => (capeBones[w.boneIndex0] ? w.weight0 : 0) + (capeBones[w.boneIndex1] ? w.weight1 : 0)
               + (capeBones[w.boneIndex2] ? w.weight2 : 0) + (capeBones[w.boneIndex3] ? w.weight3 : 0) >= 0.5f);
        var suitTris = new List<int>();
        suitVertices = System.Array.ConvertAll(capeVertex, value => !value);
        var ambiguousTris = new List<int>();
        var bodyPositions = new HashSet<Vector3>();
        // Any triangle with one suit vertex stays with the suit and records its positions rather
        // than indices, so coincident vertices at split seams still match later.
        for (var t = 0; t < triangles.Length; t += 3)
        {
            var a = triangles[t]; var b = triangles[t + 1]; var c = triangles[t + 2];
            if (capeVertex[a] && capeVertex[b] && capeVertex[c])
            {
                ambiguousTris.Add(a); ambiguousTris.Add(b); ambiguousTris.Add(c);
            }
            else
            {
                suitTris.Add(a); suitTris.Add(b); suitTris.Add(c);
                bodyPositions.Add(vertices[a]);
                bodyPositions.Add(vertices[b]);
                bodyPositions.Add(vertices[c]);
            }
        }

        var capeFaces = new List<int>();
        // capeIndices maps source vertex indices to compact cape indices, and capeSource is the
        // reverse list.
        var capeIndices = new Dictionary<int, int>();
        var capeSource = new List<int>();
        // Cape triangles lying entirely on body positions stay with the suit.
        for (var index = 0; index < ambiguousTris.Count; index += 3)
        {
            var a = ambiguousTris[index]; var b = ambiguousTris[index + 1]; var c = ambiguousTris[index + 2];
            if (bodyPositions.Contains(vertices[a]) && bodyPositions.Contains(vertices[b])
                && bodyPositions.Contains(vertices[c]))
            {
                suitTris.Add(a); suitTris.Add(b); suitTris.Add(c);
                continue;
            }
            // Compacts indices on first use: triangle (10,11,12) becomes (0,1,2), and a following
            // (11,12,13) reuses 1 and 2 and adds 3.
            foreach (var sourceVertex in new[] { a, b, c })
            {
                if (!capeIndices.TryGetValue(sourceVertex, out var mapped))
                {
                    mapped = capeSource.Count;
                    capeIndices.Add(sourceVertex, mapped);
                    capeSource.Add(sourceVertex);
                }
                capeFaces.Add(mapped);
            }
        }
        // Both meshes need at least one triangle; an empty side would leave nothing to render or
        // nothing to simulate.
        if (capeFaces.Count == 0 || suitTris.Count == 0)
            throw new System.InvalidOperationException("Cape geometry could not be isolated.");

        var capePositions = capeSource.ConvertAll(i => vertices[i]).ToArray();
        // Rewrites the shared weights array in place, so both meshes built below receive the
        // adjusted collar weights; a missing Chest bone (index -1) throws.
        StabilizeCollar(vertices, weights, capeBones, System.Array.IndexOf(boneNames, "Chest"), capePositions);
        // The cape triangles are removed from the suit and closed with a seam underlap.
        bodyMesh = Object.Instantiate(source);
        // The copy carries the source's original weights; assigning the array applies the
        // collar-adjusted ones.
        bodyMesh.boneWeights = weights;
        // Runs before SetTriangles because it appends the underlap faces to suitTris; it uses a
        // 0.04 width and a 0.002 recess.
        AddSeamUnderlap(bodyMesh, suitTris, capeFaces, capeSource, bodyPositions, 0.04f, 0.002f);
        bodyMesh.SetTriangles(suitTris, 0);
        // Every attribute is gathered in capeSource order and the bind poses are shared, so the
        // original bone indices stay valid with the body's bone array.
        capeMesh = new Mesh
        {
            name = "ROI_SinisterCape",
            vertices = capePositions,
            normals = capeSource.ConvertAll(i => normals[i]).ToArray(),
            tangents = capeSource.ConvertAll(i => tangents[i]).ToArray(),
            uv = capeSource.ConvertAll(i => uvs[i]).ToArray(),
            boneWeights = capeSource.ConvertAll(i => weights[i]).ToArray(),
            bindposes = source.bindposes,
        };
        capeMesh.SetTriangles(capeFaces, 0);

        root = new GameObject("ROI_SinisterCapeCloth");
        root.transform.SetParent(body.transform, false);
        Renderer = root.AddComponent<SkinnedMeshRenderer>();
        Renderer.sharedMesh = capeMesh;
        // A separate material copy keeps the cull and normal-strength changes off the suit.
        capeMaterial = new Material(body.sharedMaterial) { name = "ROI_CapeClothMaterial" };
        if (capeMaterial.HasProperty("_Cull"))
            capeMaterial.SetInt("_Cull", (int)CullMode.Back);
        if (capeMaterial.HasProperty("_NormalStrength"))
            capeMaterial.SetFloat("_NormalStrength", 0);
        Renderer.sharedMaterial = capeMaterial;
        Renderer.shadowCastingMode = ShadowCastingMode.Off;
        Renderer.receiveShadows = false;
        Renderer.bones = body.bones;
        Renderer.rootBone = root.transform;
        Renderer.localBounds = body.localBounds;
        // RoR2 reduces skin quality at distance. Cloth needs its complete four
        // influences; otherwise the upper rim vertices separate from the body.
        Renderer.quality = SkinQuality.Bone4;

        // The Cloth reads its particles from the renderer's mesh, so the mesh must be assigned
        // first; matching counts confirm one coefficient per particle.
        cloth = root.AddComponent<Cloth>();
        coefficients = cloth.coefficients;
        var particles = cloth.vertices;
        if (coefficients.Length == 0 || coefficients.Length != particles.Length)
            throw new System.InvalidOperationException("Unity did not initialize the cape particles.");
        freedom = MapParticles(particles, capePositions, bodyPositions,
            out var meshParticles);
        // Requires at least one clearly free particle (above 0.5) and at least one fully pinned
        // particle (exactly 0).
        if (!System.Array.Exists(freedom, value => value > 0.5f)
            || !System.Array.Exists(freedom, value => value == 0))
            throw new System.InvalidOperationException("Cape particles did not include both free fabric and pinned seams.");

        cloth.stretchingStiffness = 0.96f;
        cloth.bendingStiffness = 0.38f;
        cloth.damping = 0.4f;
        cloth.friction = 0.24f;
        cloth.useGravity = true;
        cloth.useTethers = true;
        cloth.worldVelocityScale = 0.12f;
        cloth.worldAccelerationScale = 0.08f;
        cloth.enableContinuousCollision = true;
        cloth.clothSolverFrequency = 90;
        // Enables virtual particles; AddCollisionSamples then supplies the sample layout.
        cloth.useVirtualParticles = 1;
        var collisionCount = AddCollisionSamples(capeFaces, meshParticles);

        // A missing bone name throws KeyNotFoundException, which TryCreate turns into a null
        // result.
        leftArm = bones["UpperArm.L"];
        rightArm = bones["UpperArm.R"];
        hips = bones["Hips"];
        var leftForearm = bones["Armature_l_Arm_ElbowSHJnt"];
        var rightForearm = bones["Armature_r_Arm_ElbowSHJnt"];
        bodyCapsules =
        [
            AddCapsule("Torso", bones["Hips"], bones["Chest"], 0.18f),
            AddCapsule("Left upper arm", leftArm, leftForearm, 0.085f),
            AddCapsule("Right upper arm", rightArm, rightForearm, 0.085f),
            AddCapsule("Left forearm", leftForearm, bones["Hand.L"], 0.065f),
            AddCapsule("Right forearm", rightForearm, bones["Hand.R"], 0.065f),
            AddCapsule("Left thigh", bones["Thigh.L"], bones["Shin.L"], 0.15f),
            AddCapsule("Right thigh", bones["Thigh.R"], bones["Shin.R"], 0.15f),
            AddCapsule("Left shin", bones["Shin.L"], bones["Foot.L"], 0.115f),
            AddCapsule("Right shin", bones["Shin.R"], bones["Foot.R"], 0.115f),
            AddCapsule("Left boot", bones["Foot.L"], bones["Armature_l_Leg_ToeSHJnt"], 0.125f),
            AddCapsule("Right boot", bones["Foot.R"], bones["Armature_r_Leg_ToeSHJnt"], 0.125f),
        ];
        leftShoulder = AddCollider<SphereCollider>("Left shoulder");
        rightShoulder = AddCollider<SphereCollider>("Right shoulder");
        leftShoulder.radius = rightShoulder.radius = 0.11f;
        pelvis = AddCollider<SphereCollider>("Pelvis");
        pelvis.radius = 0.2f;
        // Only colliders assigned to these two arrays affect the cloth.
        cloth.capsuleColliders = System.Array.ConvertAll(bodyCapsules, segment => segment.collider);
        cloth.sphereColliders = [
            new ClothSphereColliderPair(leftShoulder),
            new ClothSphereColliderPair(rightShoulder),
            new ClothSphereColliderPair(pelvis),
        ];
        // Places the colliders on the bones before the first simulation step.
        UpdateColliders();
        SetTravel(0.3f, 0);
        lastPosition = root.transform.position;
        // Clears motion so the cloth does not treat its first placement as movement.
        cloth.ClearTransformMotion();
        Debug.Log($"SINISTER_CAPE_CLOTH active: {capeFaces.Count / 3} triangles, {particles.Length} particles, "
            + $"{System.Array.FindAll(freedom, value => value == 0).Length} pinned, {cloth.capsuleColliders.Length} collision capsules, "
            + $"{collisionCount} virtual collision samples.");
    }

    /// <summary>
    /// Moves cape-bone weight onto the chest for vertices near the cape top. Influence is 1 up to
    /// 0.08 below the top and 0 from 0.18 down, smoothstepped between. At 0.13 below, influence is
    /// 0.5, so a 0.6 cape weight gives 0.3 to the chest. Vertices above the top clamp to influence
    /// 1.
    /// </summary>
    static void StabilizeCollar(Vector3[] vertices, BoneWeight[] weights,
        bool[] capeBones, int chest, Vector3[] capePoints)
    {
        if (chest < 0) throw new System.InvalidOperationException("Cape collar requires the chest joint.");
        var capeTop = float.NegativeInfinity;
        foreach (var point in capePoints) capeTop = Mathf.Max(capeTop, point.y);
        for (var vertex = 0; vertex < weights.Length; vertex++)
        {
            var distance = capeTop - vertices[vertex].y;
            var influence = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.08f, 0.18f, distance));
            if (influence <= 0) continue;
            var w = weights[vertex];
            var indices = new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
            var amounts = new[] { w.weight0, w.weight1, w.weight2, w.weight3 };
            // Merges duplicate bone indices, such as unused slots that share index 0 with zero
            // weight.
            var blended = new Dictionary<int, float>();
            float removed = 0;
            for (var i = 0; i < 4; i++)
            {
                var cape = capeBones[indices[i]] ? amounts[i] * influence : 0;
                removed += cape;
                blended.TryGetValue(indices[i], out var existing);
                blended[indices[i]] = existing + amounts[i] - cape;
            }
            // Leaves vertices with no cape weight in range unchanged.
            if (removed <= 0) continue;
            blended.TryGetValue(chest, out var c);
            blended[chest] = c + removed;
            // Adding the chest can produce five bones; sorting keeps the four largest and
            // renormalizes them to sum to 1.
            var sorted = new List<KeyValuePair<int, float>>(blended);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var result = new BoneWeight();
            var total = 0f;
            for (var i = 0; i < Mathf.Min(4, sorted.Count); i++) total += sorted[i].Value;
            // At least one entry always exists because the chest was added above.
            result.boneIndex0 = sorted[0].Key; result.weight0 = sorted[0].Value / total;
            if (sorted.Count > 1) { result.boneIndex1 = sorted[1].Key; result.weight1 = sorted[1].Value / total; }
            if (sorted.Count > 2) { result.boneIndex2 = sorted[2].Key; result.weight2 = sorted[2].Value / total; }
            if (sorted.Count > 3) { result.boneIndex3 = sorted[3].Key; result.weight3 = sorted[3].Value / total; }
            weights[vertex] = result;
        }
    }

    /// <summary>
    /// Finds cape triangles with exactly two vertices on body positions and treats those two as a
    /// seam edge. It adds one inset copy per seam vertex, moved toward the cape and recessed behind
    /// the surface. It appends a quad from each edge to its insets onto bodyFaces. Cape indices go
    /// through capeSource, so they address the source-sized vertex lists.
    /// </summary>
    public static void AddSeamUnderlap(Mesh mesh, List<int> bodyFaces, List<int> capeFaces,
        List<int> capeSource, HashSet<Vector3> bodyPositions, float underlapWidth = 0.022f, float recess = 0.015f)
    {
        var vertices = new List<Vector3>(mesh.vertices);
        var normals = new List<Vector3>(mesh.normals);
        var tangents = new List<Vector4>(mesh.tangents);
        var uvs = new List<Vector2>(mesh.uv);
        var weights = new List<BoneWeight>(mesh.boneWeights);
        var edges = new List<(int body, int cape)>();
        // Keyed by position so coincident seam vertices sum the same directions.
        var rim = new Dictionary<Vector3, (Vector3 inward, Vector3 outward)>();
        // One inset vertex per seam index, shared by every edge that touches it.
        var inset = new Dictionary<int, int>();

        void AccumulateInward(int seam, int cape)
        {
            // Average both the cape direction and the body's normal per seam position.
            var position = vertices[seam];
            rim.TryGetValue(position, out var directions);
            rim[position] = (
                directions.inward + (vertices[cape] - position).normalized,
                directions.outward + normals[seam]);
        }

        int Inset(int index)
        {
            if (inset.TryGetValue(index, out var existing)) return existing;
            var id = vertices.Count;
            inset.Add(index, id);
            var position = vertices[index];
            var directions = rim[position];
            // Recede behind the suit and move toward the cape.
            vertices.Add(position + directions.inward.normalized * underlapWidth
                                  - directions.outward.normalized * recess);
            normals.Add(normals[index]);
            tangents.Add(tangents[index]);
            uvs.Add(uvs[index]);
            // Identical weights keep the inset vertex skinned like its seam vertex.
            weights.Add(weights[index]);
            return id;
        }

        for (var index = 0; index < capeFaces.Count; index += 3)
        {
            var a = capeSource[capeFaces[index]];
            var b = capeSource[capeFaces[index + 1]];
            var c = capeSource[capeFaces[index + 2]];
            var aBody = bodyPositions.Contains(vertices[a]);
            var bBody = bodyPositions.Contains(vertices[b]);
            var cBody = bodyPositions.Contains(vertices[c]);
            // This intentionally recognizes only a complete two-vertex boundary.
            // A one- or three-vertex body contact is not swapped, and ordinary cape
            // faces never enter this seam path.
            if ((aBody ? 1 : 0) + (bBody ? 1 : 0) + (cBody ? 1 : 0) != 2) continue;
            // Rotates cyclically so a and b are the body vertices and c is the free one, keeping
            // the winding; for (free, body, body) the order becomes (body, body, free).
            if (!aBody) { (c, b, a) = (a, c, b); }
            else if (!bBody) { (c, b, a) = (b, a, c); }
            edges.Add((a, b));
            AccumulateInward(a, c);
            AccumulateInward(b, c);
        }
        foreach (var (seamA, seamB) in edges)
        {
            var a = Inset(seamA); var b = Inset(seamB);
            // The quad is (seamA, seamB, insetB) and (seamA, insetB, insetA), following the seam
            // edge's direction.
            bodyFaces.Add(seamA); bodyFaces.Add(seamB); bodyFaces.Add(b);
            bodyFaces.Add(seamA); bodyFaces.Add(b); bodyFaces.Add(a);
        }
        // With no seam edges, neither the mesh nor bodyFaces has changed.
        if (inset.Count == 0) return;
        // The new vertices must exist before the caller's SetTriangles references their indices.
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetUVs(0, uvs);
        mesh.boneWeights = weights.ToArray();
    }

    /// <summary>
    /// Cloth particle positions may not be in mesh space. It tries identity, inverse point, inverse
    /// vector and inverse lossy scale, in that order. It keeps the first mapping under which every
    /// particle and every cape vertex find a partner within 0.004 units. That mapping fills the
    /// mobility array and the vertex-to-particle table.
    /// </summary>
    float[] MapParticles(Vector3[] particles, Vector3[] capePoints,
        HashSet<Vector3> bodyPositions, out int[] meshParticles)
    {
        meshParticles = null;
        var capeTop = float.NegativeInfinity;
        foreach (var point in capePoints) capeTop = Mathf.Max(capeTop, point.y);
        var result = new float[particles.Length];
        var transform = root.transform;
        var scale = transform.lossyScale;
        var unscale = new Vector3(1 / scale.x, 1 / scale.y, 1 / scale.z);
        System.Func<Vector3, Vector3>[] candidates = [p => p, transform.InverseTransformPoint,
            transform.InverseTransformVector, p => Vector3.Scale(p, unscale)];
        foreach (var toMesh in candidates)
        {
            var matched = true;
            for (var particle = 0; particle < particles.Length; particle++)
            {
                var mapped = toMesh(particles[particle]);
                // The search compares squared distances, so the 0.004 tolerance becomes 0.000016.
                var source = -1; var best = 0.004f * 0.004f;
                for (var i = 0; i < capePoints.Length; i++)
                {
                    var distance = (mapped - capePoints[i]).sqrMagnitude;
                    if (distance < best) { best = distance; source = i; }
                }
                // One unmatched particle abandons this candidate; result is fully rewritten by the
                // next candidate that matches.
                if (source < 0) { matched = false; break; }
                var point = capePoints[source];
                // Mobility comes from how far the matched vertex sits below the cape top and
                // whether it lies on a body position.
                result[particle] = FlightPoseMath.CapeMobility(capeTop - point.y,
                    bodyPositions.Contains(point));
            }
            if (!matched) continue;
            // Each mesh vertex is resolved to its own particle independently.
            var mappedParticles = System.Array.ConvertAll(particles, p => toMesh(p));
            // Several cape vertices may resolve to the same particle; AddCollisionSamples skips
            // triangles where that happens.
            var vertexParticles = new int[capePoints.Length];
            for (var i = 0; i < capePoints.Length; i++)
            {
                var found = -1; var bestDistance = 0.004f * 0.004f;
                for (var j = 0; j < mappedParticles.Length; j++)
                {
                    var distance = (mappedParticles[j] - capePoints[i]).sqrMagnitude;
                    if (distance < bestDistance) { found = j; bestDistance = distance; }
                }
                if (found < 0) { matched = false; break; }
                vertexParticles[i] = found;
            }
            if (!matched) continue;
            meshParticles = vertexParticles;
            return result;
        }
        throw new System.InvalidOperationException("Unity cloth particle positions did not match the cape mesh.");
    }

    /// <summary>
    /// Adds seven barycentric collision samples per triangle: the centroid, three edge midpoints,
    /// and three points weighted two-thirds toward a corner. Each sample is four uints, three
    /// particle indices and a weight index. 100 usable triangles give 700 samples and 2800 uints. A
    /// size mismatch after reading them back throws.
    /// </summary>
    int AddCollisionSamples(List<int> triangles, int[] meshParticles)
    {
        var weights = new List<Vector3> {
            Vector3.one / 3, new(0.5f, 0.5f, 0), new(0.5f, 0, 0.5f), new(0, 0.5f, 0.5f),
            new(2f / 3, 1f / 6, 1f / 6), new(1f / 6, 2f / 3, 1f / 6), new(1f / 6, 1f / 6, 2f / 3),
        };
        var encoded = new List<uint>(triangles.Count / 3 * weights.Count * 4);
        for (var t = 0; t < triangles.Count; t += 3)
        {
            var particle = new[] {
                (uint)meshParticles[triangles[t]],
                (uint)meshParticles[triangles[t + 1]],
                (uint)meshParticles[triangles[t + 2]],
            };
            // Triangles whose corners collapse onto a shared particle get no samples.
            if (particle[0] == particle[1] || particle[1] == particle[2] || particle[0] == particle[2]) continue;
            for (uint virtualIndex = 0; virtualIndex < weights.Count; virtualIndex++)
            {
                encoded.Add(particle[0]); encoded.Add(particle[1]);
                encoded.Add(particle[2]); encoded.Add(virtualIndex);
            }
        }
        cloth.SetVirtualParticleWeights(weights);
        cloth.SetVirtualParticleIndices(encoded);
        var roundTrip = new List<uint>();
        cloth.GetVirtualParticleIndices(roundTrip);
        if (roundTrip.Count != encoded.Count)
            throw new System.InvalidOperationException("Unity did not retain the cape collision samples.");
        return roundTrip.Count / 4;
    }

    /// <summary>
    /// Each collider is a trigger on the noCollision layer under root; the Cloth uses it only
    /// through the arrays assigned in Initialize.
    /// </summary>
    T AddCollider<T>(string name) where T : Collider
    {
        var colliderObject = new GameObject(name) { layer = RoR2.LayerIndex.noCollision.intVal };
        colliderObject.transform.SetParent(root.transform, false);
        var collider = colliderObject.AddComponent<T>();
        collider.isTrigger = true;
        return collider;
    }

    (CapsuleCollider collider, Transform from, Transform to) AddCapsule(string name, Transform from, Transform to, float radius)
    {
        var capsule = AddCollider<CapsuleCollider>(name);
        capsule.radius = radius;
        return (capsule, from, to);
    }

    /// <summary>
    /// Converts bone world positions into root-local space, extends the torso end 0.04 along root's
    /// local forward, then updates the backstop when present.
    /// </summary>
    void UpdateColliders()
    {
        var transform = root.transform;
        foreach (var (capsule, from, to) in bodyCapsules)
        {
            var start = transform.InverseTransformPoint(from.position);
            var end = transform.InverseTransformPoint(to.position);
            if (capsule == bodyCapsules[0].collider) end += Vector3.forward * 0.04f;
            AlignCapsule(capsule, start, end);
        }
        leftShoulder.transform.localPosition = transform.InverseTransformPoint(leftArm.position);
        rightShoulder.transform.localPosition = transform.InverseTransformPoint(rightArm.position);
        pelvis.transform.localPosition = transform.InverseTransformPoint(hips.position);
        backstop?.Update();
    }

    /// <summary>
    /// Rotates the capsule's up axis onto the segment and adds both end caps to the height: bones
    /// 0.3 apart with radius 0.085 give height 0.47. A segment shorter than 0.01 keeps the previous
    /// rotation.
    /// </summary>
    static void AlignCapsule(CapsuleCollider capsule, Vector3 from, Vector3 to)
    {
        var segment = to - from;
        capsule.transform.localPosition = (from + to) * 0.5f;
        if (segment.sqrMagnitude > 0.0001f)
            capsule.transform.localRotation = Quaternion.FromToRotation(Vector3.up, segment.normalized);
        capsule.height = segment.magnitude + capsule.radius * 2f;
    }

    /// <summary>
    /// Reads the guide's current rotation as its target, so it must run after the guide is posed
    /// that frame. It eases at rate 7 per second, about 11% per step at 60 fps, and lets the result
    /// lag at most 28 × upright degrees. At upright 0 the guide snaps to its target.
    /// </summary>
    public void EaseUpperGuide(Transform guide, float upright)
    {
        var desired = guide.rotation;
        var current = upperGuides.TryGetValue(guide, out var rotation) ? rotation : desired;
        var eased = Quaternion.Slerp(current, desired, 1 - Mathf.Exp(-7 * Time.deltaTime));
        var committed = Quaternion.RotateTowards(desired, eased, 28 * upright);
        upperGuides[guide] = committed;
        guide.rotation = committed;
    }

    public void Step(Vector3 velocity, float wind, float upright, float flutter, float phase, float hang)
    {
        UpdateColliders();
        // Strong wind while not upright shortens travel toward 0.14, and hang lengthens it toward
        // 0.46; wind 1 with upright 0 and hang 0 gives 0.14.
        var travel = Mathf.Lerp(0.30f, 0.14f, wind * (1 - upright));
        travel = Mathf.Lerp(travel, 0.46f, hang);
        // Frame-rate independent easing: about 0.139 per frame at 60 fps.
        var easing = 1 - Mathf.Exp(-9 * Time.deltaTime);
        easedTravel = Mathf.Lerp(easedTravel, travel, easing);
        easedFlutter = Mathf.Lerp(easedFlutter, flutter, easing);
        // Coefficients are rewritten only after travel moves 0.008 or flutter moves 0.025 from the
        // last applied values.
        if (Mathf.Abs(easedTravel - appliedTravel) > 0.008f || Mathf.Abs(easedFlutter - appliedFlutter) > 0.025f)
            SetTravel(easedTravel, easedFlutter);
        // Pushes the cloth against half the velocity, capped at 11, adds a sideways sine sway
        // whose strength grows with wind, and adds a forward–back flutter scaled by flutter.
        cloth.externalAcceleration = -Vector3.ClampMagnitude(velocity * 0.5f, 11)
            + root.transform.right * (Mathf.Sin(Time.time * 3.1f) * Mathf.Lerp(0.65f, 2.2f, wind))
            - root.transform.forward * (Mathf.Sin(phase * 0.83f) * 4 * flutter);
        // A jump over 6 units (squared 36) clears guide history and cloth motion so the cape does
        // not whip across the distance.
        if ((root.transform.position - lastPosition).sqrMagnitude > 36)
        {
            upperGuides.Clear();
            cloth.ClearTransformMotion();
        }
        lastPosition = root.transform.position;
    }

    /// <summary>
    /// Sets maxDistance = freedom × travel, blended toward a compact factor by flutter. Compact
    /// runs from 0.1 at freedom 0 to 1.3 at freedom 1. With travel 0.3 and flutter 1, freedom 1
    /// gives 0.39, and freedom 0.25 gives about 0.0216. Pinned particles stay at 0.
    /// </summary>
    void SetTravel(float travel, float flutter)
    {
        for (var i = 0; i < coefficients.Length; i++)
        {
            var f = freedom[i];
            var compact = Mathf.Lerp(0.1f, 1.3f, Mathf.SmoothStep(0, 1, f));
            coefficients[i].maxDistance = f * travel * Mathf.Lerp(1, compact, flutter);
            // The upper back keeps at least the configured collision clearance.
            if (f > 0 && f < 0.6f)
                coefficients[i].maxDistance = Mathf.Max(coefficients[i].maxDistance, upperCollisionTravel);
        }
        cloth.coefficients = coefficients;
        appliedTravel = travel;
        appliedFlutter = flutter;
    }

    /// <summary>
    /// Forwards to the six-parameter Step.
    /// </summary>
    public void Step(Vector3 velocity, float wind, float upright, float flutter,
        float phase, float hang, bool combat, bool remote)
    {
        Step(velocity, wind, upright, flutter, phase, hang);
    }

    /// <summary>
    /// Each destroy is guarded, so it also works after a partial Initialize. Root is deactivated
    /// first because Destroy completes later in the frame, and destroying it removes the cloth,
    /// renderer and colliders; meshes and material are separate objects.
    /// </summary>
    public void Dispose()
    {
        if (root) { root.SetActive(false); Object.Destroy(root); }
        if (bodyMesh) Object.Destroy(bodyMesh);
        if (capeMesh) Object.Destroy(capeMesh);
        if (capeMaterial) Object.Destroy(capeMaterial);
    }
}
