/*
 * Lifts the fragment pieces of an animated object so they follow the ground under each piece while
 * a child Animation plays. Each piece's offset is sampled once through the shared raycast budget
 * and retried on later frames when the budget is spent. The offset is added every LateUpdate on
 * top of the pose written for that frame, and the execution order places this after default-order
 * scripts.
 */
using UnityEngine;

namespace RiskOfInvincible.Visuals.GtgVfx
{
    [DefaultExecutionOrder(100)]
    public sealed class GtgTerrainFragments : MonoBehaviour
    {
        public string PiecePrefix = "Cylinder_cell";
        private Transform[] pieces;
        private float[] offsets;
        private bool[] sampled;
        private Animation animation;

        private void Start()
        {
            animation = GetComponentInChildren<Animation>();
            // Only active renderers are collected here; name filtering happens per frame.
            MeshRenderer[] all = GetComponentsInChildren<MeshRenderer>();
            pieces = new Transform[all.Length]; offsets = new float[all.Length]; sampled = new bool[all.Length];
            for (int i = 0; i < all.Length; i++) pieces[i] = all[i].transform;
        }

        private void LateUpdate()
        {
            if (pieces == null || !animation || !animation.isPlaying) return;
            for (int i = 0; i < pieces.Length; i++)
            {
                Transform piece = pieces[i];
                // Only pieces whose names begin with PiecePrefix are moved.
                if (!piece || !piece.name.StartsWith(PiecePrefix)) continue;
                if (!sampled[i])
                {
                    if (!GtgTerrainBudget.Ray(piece.position, out RaycastHit hit)) continue;
                    // The offset is relative to this object's height: ground at 2.5 under an
                    // origin at 1 lifts the piece by 1.5.
                    offsets[i] = hit.point.y - transform.position.y;
                    sampled[i] = true;
                }
                piece.position += Vector3.up * offsets[i];
            }
        }
    }
}
