/*
 * Paints a 9 by 9 vertex grid onto the ground under an effect for Lifetime seconds, using the
 * material of the ParticleSystemRenderer on the same object. On the first frame after enable it
 * fixes centre, width and yaw. It then samples the grid through the shared raycast budget, 48
 * points per frame, and builds triangles once all 81 are sampled. Every frame after that it maps
 * the fixed world points into local space, advances the texture-sheet frame and fades the alpha.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiskOfInvincible.Visuals.GtgVfx
{
    public sealed class GtgTerrainDecal : MonoBehaviour
    {
        public float Width = 4f;
        public float Lifetime = 1f;
        public Color Tint = Color.white;
        public int Tiles = 1;
        public bool Primary;
        private Mesh mesh;
        private MeshRenderer renderer;
        private Vector3[] world, local;
        private bool[] valid;
        private Color[] colors;
        /// <summary>
        /// Width times the absolute lossy X scale, captured once when sampling starts.
        /// </summary>
        private float age, width;
        private int cursor;
        /// <summary>
        /// Vertices per row; each row has 8 cells, hence the divisions by 8.
        /// </summary>
        private const int Side = 9;
        private bool ready, started;
        private Vector3 center;
        private Quaternion yaw;

        private void Awake()
        {
            mesh = new Mesh { name = "GtgTerrainPaint" };
            (GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>()).sharedMesh = mesh;
            renderer = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Requires a ParticleSystemRenderer on this object.
            renderer.sharedMaterial = GetComponent<ParticleSystemRenderer>().sharedMaterial;
            world = new Vector3[Side * Side]; local = new Vector3[Side * Side];
            valid = new bool[Side * Side]; colors = new Color[Side * Side];
        }

        /// <summary>
        /// Re-enabling restarts sampling from scratch, and the renderer stays hidden until the grid
        /// is ready.
        /// </summary>
        private void OnEnable() { age = 0f; cursor = 0; ready = started = false; if (renderer) renderer.enabled = false; }
        private void LateUpdate()
        {
            age += Time.deltaTime;
            if (age >= Lifetime) { renderer.enabled = false; return; }
            if (!ready)
            {
                if (!started)
                {
                    width = Width * Mathf.Abs(transform.lossyScale.x);
                    center = transform.position;
                    yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                    started = true;
                }
                // A primary decal is hidden when its centre is more than 3 units from the ground.
                // A miss counts as ground 100 below, so it is always hidden then; centre y 10 over
                // ground 5 is hidden too. The check runs again each frame.
                if (Primary && Mathf.Abs(center.y - GetBirthGround(center)) > 3f) { renderer.enabled = false; return; }
                for (int steps = 0; cursor < world.Length && steps < 48; steps++)
                {
                    int x = cursor % Side, z = cursor / Side;
                    // (x/8 - 0.5) spans -0.5..0.5, so with width 4 the columns run from -2 to +2
                    // around the centre, turned by yaw only.
                    Vector3 probe = center + yaw * new Vector3((x / 8f - .5f) * width, 0f, (z / 8f - .5f) * width);
                    valid[cursor] = GtgTerrainBudget.Ray(probe, out RaycastHit hit);
                    // Hits are lifted 0.055 along the surface normal so the paint sits just above
                    // it; misses keep the probe point but are excluded from triangles.
                    world[cursor] = valid[cursor] ? hit.point + hit.normal * .055f : probe;
                    cursor++;
                }
                // Sampling resumes on the next frame where the cursor stopped.
                if (cursor < world.Length) return;
                List<int> triangles = new List<int>();
                for (int z = 0; z < 8; z++) for (int x = 0; x < 8; x++)
                {
                    // a, b, c and d are the four corners of cell (x, z), giving two triangles per
                    // cell.
                    int a = z * Side + x, b = a + 1, c = a + Side, d = c + 1;
                    Add(triangles, a, c, b); Add(triangles, b, c, d);
                }
                // Vertices are assigned before triangles so the mesh already has 81 vertices when
                // the indices are checked.
                mesh.vertices = local; mesh.triangles = triangles.ToArray(); ready = true;
                renderer.enabled = true;
            }
            Vector2[] uv = new Vector2[world.Length];
            // Lifetime 1, Tiles 4 and age 0.6 give frame 2; the clamp holds the last frame at the
            // end.
            int frame = Mathf.Clamp((int)(age / Lifetime * Tiles), 0, Tiles - 1);
            for (int i = 0; i < world.Length; i++)
            {
                local[i] = transform.InverseTransformPoint(world[i]);
                // U picks the column inside the current frame: with Tiles 4, frame 2 and column 4,
                // u is (0.5 + 2) / 4 = 0.625.
                uv[i] = new Vector2(((i % Side) / 8f + frame) / Mathf.Max(1, Tiles), (i / Side) / 8f);
                colors[i] = Tint;
                // Alpha fades over the last min(0.4, Lifetime) seconds: Lifetime 1 at age 0.8
                // gives 0.5.
                colors[i].a *= Mathf.Clamp01((Lifetime - age) / Mathf.Min(.4f, Lifetime));
            }
            mesh.vertices = local; mesh.uv = uv; mesh.colors = colors; mesh.RecalculateBounds();
        }

        private float GetBirthGround(Vector3 point)
        {
            return GtgTerrainBudget.Ray(point, out RaycastHit hit) ? hit.point.y : point.y - 100f;
        }

        /// <summary>
        /// Drops a triangle when any corner missed the ground or two corners differ in height by
        /// more than 4, so it does not stretch across drops.
        /// </summary>
        private void Add(List<int> tris, int a, int b, int c)
        {
            if (!valid[a] || !valid[b] || !valid[c]) return;
            if (Mathf.Abs(world[a].y - world[b].y) > 4f || Mathf.Abs(world[a].y - world[c].y) > 4f || Mathf.Abs(world[b].y - world[c].y) > 4f) return;
            tris.Add(a); tris.Add(b); tris.Add(c);
        }
        private void OnDestroy() { if (mesh) Object.Destroy(mesh); }
    }
}
