// Stand-in for Unity's UI graphics (not Unity's code): Graphic, MaskableGraphic, Image, RawImage, masks, VertexHelper and UIVertex.
// A graphic marked dirty is rebuilt at the end of the frame (or by Canvas.ForceUpdateCanvases / Rebuild): OnPopulateMesh fills a
// VertexHelper and the result is kept on the CanvasRenderer (vertices, indices).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new() { normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> verts = new();
        readonly List<int> indices = new();

        public VertexHelper() { }
        /// <summary>
        /// The mesh is ignored and the helper starts empty, while Unity's constructor loads that
        /// mesh's vertices and indices.
        /// </summary>
        public VertexHelper(Mesh m) { }

        public int currentVertCount => verts.Count;
        public IReadOnlyList<UIVertex> Vertices => verts;
        public IReadOnlyList<int> Indices => indices;
        public UIVertex GetVertex(int i) => verts[i];

        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0f, 0f));
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            verts.Add(v);
        }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent });
        }
        public void AddVert(UIVertex v) => verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    public interface IMaskable { void RecalculateMasking(); }
    public interface IClippable { void RecalculateClipping(); }
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        internal bool pendingRebuild;
        bool verticesDirty, materialDirty;
        static Material defaultMaterial_;

        /// <summary>
        /// Nothing in the stub assigns the backing field, so this is null, whereas Unity returns
        /// its built-in default UI material.
        /// </summary>
        public static Material defaultGraphicMaterial => defaultMaterial_;
        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material ? m_Material : defaultMaterial; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public int depth => 0;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { if (IsActive() && rectTransform) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        public virtual void SetVerticesDirty() { verticesDirty = true; Queue(); }
        public virtual void SetMaterialDirty() { materialDirty = true; Queue(); }
        void Queue()
        {
            if (IsActive()) CanvasUpdateRegistry.QueueGraphic(this);
            else pendingRebuild = true;
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            // The stub does not check canvasRenderer.cull; Unity skips the rebuild of a culled
            // renderer.
            if (update != CanvasUpdate.PreRender || !this) return;
            pendingRebuild = false;
            if (verticesDirty) { verticesDirty = false; UpdateGeometry(); }
            if (materialDirty) { materialDirty = false; UpdateMaterial(); }
        }

        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            if (rectTransform && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(vh);
            foreach (var modifier in GetComponents<IMeshModifier>())
                if (modifier is not Behaviour b || b.isActiveAndEnabled) modifier.ModifyMesh(vh);
            canvasRenderer.SetGeometry(vh);
        }

        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            canvasRenderer.SetMaterial(materialForRendering, mainTexture);
        }

        // The default mesh: one quad over the rect in this graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            vh.Clear();
            AddQuad(vh, r.x, r.y, r.x + r.width, r.y + r.height, color, 0f, 0f, 1f, 1f);
        }

        internal static void AddQuad(VertexHelper vh, float x0, float y0, float x1, float y1, Color32 c, float u0, float v0, float u1, float v1)
        {
            int start = vh.currentVertCount;
            vh.AddVert(new Vector3(x0, y0), c, new Vector2(u0, v0));
            vh.AddVert(new Vector3(x0, y1), c, new Vector2(u0, v1));
            vh.AddVert(new Vector3(x1, y1), c, new Vector2(u1, v1));
            vh.AddVert(new Vector3(x1, y0), c, new Vector2(u1, v0));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }

        /// <summary>
        /// Returns the rect unchanged; Unity snaps it to pixels when the canvas is pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        /// <summary>
        /// Ignores the point and camera and only asks whether this is an active raycast target;
        /// Unity also consults ICanvasRaycastFilter components on it and its parents.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && raycastTarget;

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// Sets the renderer colour at once, ignoring duration and ignoreTimeScale, where Unity
        /// tweens it over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var c = canvasRenderer.GetColor();
            if (useRGB) { c.r = targetColor.r; c.g = targetColor.g; c.b = targetColor.b; }
            if (useAlpha) c.a = targetColor.a;
            canvasRenderer.SetColor(c);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            verticesDirty = materialDirty = true;
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            var r = GetComponent<CanvasRenderer>();
            if (r) r.Clear();
            if (rectTransform) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy) { SetVerticesDirty(); SetLayoutDirty(); }
        }
    }

    /// <summary>
    /// RecalculateMasking and RecalculateClipping do nothing here, so no graphic is masked or
    /// clipped, unlike Unity.
    /// </summary>
    public abstract class MaskableGraphic : Graphic, IMaskable, IClippable
    {
        public virtual void RecalculateMasking() { }
        public virtual void RecalculateClipping() { }
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        Sprite sprite_, overrideSprite_;
        Type type_;
        /// <summary>
        /// No property sets fillMethod_, fillOrigin_ or fillClockwise_ in this stub, unlike Unity's
        /// Image, so they keep these starting values.
        /// </summary>
        FillMethod fillMethod_ = FillMethod.Radial360;
        float fillAmount_ = 1f;
        bool preserveAspect_, fillClockwise_ = true;
        int fillOrigin_;

        public Sprite sprite { get => sprite_; set { if (sprite_ == value) return; sprite_ = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => overrideSprite_ ? overrideSprite_ : sprite_; set { overrideSprite_ = value; SetAllDirty(); } }
        public Type type { get => type_; set { if (type_ == value) return; type_ = value; SetVerticesDirty(); } }
        public float fillAmount { get => fillAmount_; set { var v = Mathf.Clamp01(value); if (fillAmount_ == v) return; fillAmount_ = v; SetVerticesDirty(); } }
        public bool preserveAspect { get => preserveAspect_; set { if (preserveAspect_ == value) return; preserveAspect_ = value; SetVerticesDirty(); } }
        public override Texture mainTexture => overrideSprite ? overrideSprite.texture : null;

        public float pixelsPerUnit
        {
            get
            {
                float sprPpu = overrideSprite ? overrideSprite.pixelsPerUnit : 100f;
                var c = canvas;
                float refPpu = c ? c.referencePixelsPerUnit : 100f;
                return sprPpu / refPpu;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => overrideSprite ? overrideSprite.rect.width / pixelsPerUnit : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => overrideSprite ? overrideSprite.rect.height / pixelsPerUnit : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        // The rect the sprite is drawn in: the whole rect, or the largest rect of the sprite's aspect when preserveAspect is set.
        Rect DrawingRect()
        {
            var r = GetPixelAdjustedRect();
            var s = overrideSprite;
            if (!preserveAspect_ || !s || s.rect.height <= 0f || r.height <= 0f) return r;
            float spriteRatio = s.rect.width / s.rect.height, rectRatio = r.width / r.height;
            var pivot = rectTransform.pivot;
            if (spriteRatio > rectRatio)
            {
                float h = r.width / spriteRatio;
                return new Rect(r.x, r.y + (r.height - h) * pivot.y, r.width, h);
            }
            float w = r.height * spriteRatio;
            return new Rect(r.x + (r.width - w) * pivot.x, r.y, w, r.height);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = DrawingRect();
            float x0 = r.x, y0 = r.y, x1 = r.x + r.width, y1 = r.y + r.height;
            // Sliced and Tiled also end here as one quad with UVs 0 to 1; Unity slices or tiles by
            // the sprite borders and uses the sprite's own UVs.
            if (type_ != Type.Filled || fillAmount_ >= 1f) { AddQuad(vh, x0, y0, x1, y1, color, 0f, 0f, 1f, 1f); return; }
            if (fillAmount_ <= 0f) return;
            switch (fillMethod_)
            {
                case FillMethod.Horizontal:
                    if (fillOrigin_ == 1) AddQuad(vh, x1 - r.width * fillAmount_, y0, x1, y1, color, 1f - fillAmount_, 0f, 1f, 1f);
                    else AddQuad(vh, x0, y0, x0 + r.width * fillAmount_, y1, color, 0f, 0f, fillAmount_, 1f);
                    break;
                case FillMethod.Vertical:
                    if (fillOrigin_ == 1) AddQuad(vh, x0, y1 - r.height * fillAmount_, x1, y1, color, 0f, 1f - fillAmount_, 1f, 1f);
                    else AddQuad(vh, x0, y0, x1, y0 + r.height * fillAmount_, color, 0f, 0f, 1f, fillAmount_);
                    break;
                // Radial90 and Radial180 reach this full-turn fan too, while Unity sweeps a
                // quarter turn from a corner and a half turn from an edge.
                default:
                    AddRadialFan(vh, r);
                    break;
            }
        }

        // A fan from the centre sweeping fillAmount of a full turn from the origin side, clipped to the rect.
        void AddRadialFan(VertexHelper vh, Rect r)
        {
            var c = new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f);
            float start = fillOrigin_ switch { 1 => 0f, 2 => 90f, 3 => 180f, _ => 270f } * Mathf.Deg2Rad;
            float sweep = fillAmount_ * Mathf.PI * 2f * (fillClockwise_ ? -1f : 1f);
            int steps = Mathf.Max(1, Mathf.CeilToInt(fillAmount_ * 64f));
            vh.AddVert(new Vector3(c.x, c.y), color, new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= steps; i++)
            {
                float a = start + sweep * i / steps;
                float dx = Mathf.Cos(a), dy = Mathf.Sin(a);
                float scale = 1f / Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
                float px = dx * scale * 0.5f, py = dy * scale * 0.5f;
                vh.AddVert(new Vector3(c.x + px * r.width, c.y + py * r.height), color, new Vector2(0.5f + px, 0.5f + py));
                if (i > 0) vh.AddTriangle(0, i, i + 1);
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture texture_;
        /// <summary>
        /// There is no public uvRect here, unlike RawImage in Unity, so the whole texture is always
        /// mapped.
        /// </summary>
        Rect uvRect_ = new(0f, 0f, 1f, 1f);
        public Texture texture { get => texture_; set { if (texture_ == value) return; texture_ = value; SetVerticesDirty(); SetMaterialDirty(); } }
        public override Texture mainTexture => texture_;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            AddQuad(vh, r.x, r.y, r.x + r.width, r.y + r.height, color, uvRect_.x, uvRect_.y, uvRect_.x + uvRect_.width, uvRect_.y + uvRect_.height);
        }
    }

    /// <summary>
    /// Mask and RectMask2D clip nothing here, and RectMask2D's padding is only stored; in Unity
    /// they mask or clip their children.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform.rect;
    }
}
