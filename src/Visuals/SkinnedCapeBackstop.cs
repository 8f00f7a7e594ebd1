/*
 * The constructor picks six anchor vertices, two per capsule, from the rear torso samples and
 * stores their rest positions and bone weights. It then creates the three capsules under root.
 * Attach adds the capsules to the cloth. Each Update skins the anchors by hand and stretches every
 * capsule between its pair, so Update must keep running for the capsules to follow the animation.
 * All positions are in root's local space.
 */
using UnityEngine;

namespace RiskOfInvincible.Visuals
{
    // Three trigger capsules fitted to rear suit vertices skinned mostly to the
    // hips, spine and chest. They are added to a Cloth's capsule colliders and
    // re-posed from the skinned bones on Update.
    internal sealed class SkinnedCapeBackstop
    {
        readonly Transform root;
        readonly Transform[] bones;
        readonly Matrix4x4[] bind;
        readonly Vector3[] points = new Vector3[6];
        readonly BoneWeight[] weights = new BoneWeight[6];
        readonly CapsuleCollider[] capsules = new CapsuleCollider[3];

        internal SkinnedCapeBackstop(SkinnedMeshRenderer renderer, Transform root, string[] names,
            bool[] suitVertices, float lower, float upper, float halfWidth, float radius)
        {
            this.root = root;
            bones = renderer.bones;
            var mesh = renderer.sharedMesh;
            bind = mesh.bindposes;
            var vertices = mesh.vertices;
            var influences = mesh.boneWeights;
            // A missing bone name gives index -1, which no bone weight uses, so that bone simply
            // contributes nothing.
            var torsoBones = new System.Collections.Generic.HashSet<int> {
                System.Array.IndexOf(names, "Hips"), System.Array.IndexOf(names, "Spine"), System.Array.IndexOf(names, "Chest") };
            var samples = new System.Collections.Generic.List<int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                if (i >= suitVertices.Length || !suitVertices[i])
                    continue;
                var w = influences[i];
                float torsoWeight = 0f;
                if (torsoBones.Contains(w.boneIndex0))
                    torsoWeight += w.weight0;
                if (torsoBones.Contains(w.boneIndex1))
                    torsoWeight += w.weight1;
                if (torsoBones.Contains(w.boneIndex2))
                    torsoWeight += w.weight2;
                if (torsoBones.Contains(w.boneIndex3))
                    torsoWeight += w.weight3;
                // Only rear vertices above the lower bound that are mostly
                // weighted to the torso bones are sampled.
                if (torsoWeight > 0.7f && vertices[i].y > lower - 0.03f &&
                    vertices[i].z < -0.03f)
                    samples.Add(i);
            }
            if (samples.Count < 3)
                throw new System.InvalidOperationException(
                    "Back collision fit requires suit surface samples.");
            for (int band = 0; band < 3; band++)
                for (int end = 0; end < 2; end++)
                {
                    // Targets form a grid in mesh x and y, with x at -halfWidth, 0 or +halfWidth
                    // and y at lower or upper. With halfWidth 0.1, band 0 end 1 aims at (-0.1,
                    // upper) and fills point 1. Capsule i uses points 2i and 2i+1.
                    float x = (band - 1) * halfWidth;
                    var target = new Vector2(x, end == 0 ? lower : upper);
                    int best = samples[0];
                    float bestDistance = float.PositiveInfinity;
                    foreach (var sample in samples)
                    {
                        var flat = new Vector2(vertices[sample].x, vertices[sample].y);
                        // Distance ignores z, so the nearest sample is chosen by its position
                        // across the back, not by depth.
                        float d = (flat - target).sqrMagnitude;
                        if (d < bestDistance)
                        {
                            bestDistance = d;
                            best = sample;
                        }
                    }
                    int p = band * 2 + end;
                    points[p] = vertices[best];
                    weights[p] = influences[best];
                }
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("Skinned back collision " + i) { layer = RoR2.LayerIndex.noCollision.intVal };
                go.transform.SetParent(root, false);
                capsules[i] = go.AddComponent<CapsuleCollider>();
                capsules[i].isTrigger = true;
                capsules[i].radius = radius;
            }
        }

        internal void Attach(Cloth cloth)
        {
            var merged = new System.Collections.Generic.List<CapsuleCollider>(cloth.capsuleColliders);
            merged.AddRange(capsules);
            cloth.capsuleColliders = merged.ToArray();
            // Poses the capsules at once so the cloth never sees them sitting at root's origin.
            Update();
        }

        Vector3 Center(int sample, float radius)
        {
            var weight = weights[sample];
            Vector3 position = Vector3.zero, normal = Vector3.zero;
            void Add(int joint, float amount)
            {
                if (amount <= 0f)
                    return;
                // Linear blend skinning: the bind pose maps into bone space, the bone maps to
                // world space, and the result is brought into root space, weighted by the vertex's
                // bone weights.
                var local = root.worldToLocalMatrix * bones[joint].localToWorldMatrix * bind[joint];
                position += local.MultiplyPoint3x4(points[sample]) * amount;
                normal += local.MultiplyVector(Vector3.back) * amount;
            }
            Add(weight.boneIndex0, weight.weight0);
            Add(weight.boneIndex1, weight.weight1);
            Add(weight.boneIndex2, weight.weight2);
            Add(weight.boneIndex3, weight.weight3);
            // The skinned Vector3.back serves as the outward normal of the back. Stepping inward
            // by radius minus 0.002 leaves the capsule surface 0.002 past the vertex; radius 0.05
            // puts the centre 0.048 inside.
            return position - normal.normalized * (radius - 0.002f);
        }

        internal void Update()
        {
            for (int i = 0; i < capsules.Length; i++)
            {
                var capsule = capsules[i];
                var lower = Center(i * 2, capsule.radius);
                var upper = Center(i * 2 + 1, capsule.radius);
                var axis = upper - lower;
                capsule.transform.localPosition = (lower + upper) * .5f;
                // Ends less than 0.001 apart keep the previous rotation instead of normalizing a
                // near-zero axis.
                if (axis.sqrMagnitude > 1e-6f)
                    capsule.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis.normalized);
                // Capsule height includes both end caps, so adding two radii centres the caps on
                // the anchors. An axis of 0.3 and a radius of 0.05 give 0.4.
                capsule.height = axis.magnitude + capsule.radius * 2f;
            }
        }
    }
}
