// Stand-in for Unity's canvas components (not Unity's code): Canvas, CanvasGroup, CanvasRenderer and the canvas update pass.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public static event Action willRenderCanvases;

        // Runs the pending layout rebuilds, then rebuilds the dirty graphics (as Unity does before rendering).
        public static void ForceUpdateCanvases() => CanvasUpdateRegistry.PerformUpdate();
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();
    }

    /// <summary>
    /// Only holds values here; in Unity the alpha multiplies that of the graphics beneath the
    /// group.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    // Keeps what a graphic last built: colour, alpha, material, texture and the mesh (vertices and indices).
    public sealed class CanvasRenderer : Component
    {
        public readonly List<UIVertex> vertices = new();
        public readonly List<int> indices = new();
        Color color_ = Color.white;
        public bool cull { get; set; }
        public Material material { get; private set; }
        public Texture texture { get; private set; }
        public Mesh mesh { get; private set; }
        public int rebuildCount { get; internal set; }
        public void SetColor(Color color) => color_ = color;
        public Color GetColor() => color_;
        public void SetMaterial(Material material, Texture texture) { this.material = material; this.texture = texture; }
        /// <summary>
        /// Ignores the index and replaces the single material, while Unity sets the slot at that
        /// index.
        /// </summary>
        public void SetMaterial(Material material, int index) => this.material = material;
        public void SetTexture(Texture texture) => this.texture = texture;
        public void Clear() { vertices.Clear(); indices.Clear(); mesh = null; }
        internal void SetGeometry(VertexHelper helper)
        {
            vertices.Clear(); indices.Clear();
            for (int i = 0; i < helper.currentVertCount; i++) vertices.Add(helper.GetVertex(i));
            indices.AddRange(helper.Indices);
            rebuildCount++;
        }
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    // The queue of layout roots and graphics to rebuild; the stand-in runs it at the end of every frame
    // and on Canvas.ForceUpdateCanvases.
    public sealed class CanvasUpdateRegistry
    {
        static readonly List<RectTransform> layoutQueue = new();
        static readonly List<Graphic> graphicQueue = new();
        static bool hooked, updating;
        public static CanvasUpdateRegistry instance { get; } = new();

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Engine.EndOfFrame += PerformUpdate;
        }

        internal static void QueueLayout(RectTransform root) { Hook(); if (!layoutQueue.Contains(root)) layoutQueue.Add(root); }
        internal static void QueueGraphic(Graphic graphic) { Hook(); if (!graphicQueue.Contains(graphic)) graphicQueue.Add(graphic); }

        /// <summary>
        /// Graphics get only the PreRender pass, and LayoutComplete and GraphicUpdateComplete are
        /// never called, unlike Unity, which also runs LatePreRender and calls both after its
        /// passes.
        /// </summary>
        internal static void PerformUpdate()
        {
            if (updating) return;
            updating = true;
            try
            {
                for (int pass = 0; pass < 4 && layoutQueue.Count > 0; pass++)
                {
                    var roots = layoutQueue.Where(r => r && r.gameObject.activeInHierarchy).ToArray();
                    layoutQueue.Clear();
                    foreach (var root in roots.OrderBy(Depth)) LayoutRebuilder.Rebuild(root);
                }
                layoutQueue.Clear();
                Canvas.RaiseWillRender();
                var graphics = graphicQueue.ToArray();
                graphicQueue.Clear();
                foreach (var g in graphics)
                    if (g && g.IsActive()) g.Rebuild(CanvasUpdate.PreRender);
                    else if (g) g.pendingRebuild = true;
            }
            finally { updating = false; }
        }

        static int Depth(Transform t) { int d = 0; for (; t != null; t = t.parent) d++; return d; }
    }
}
