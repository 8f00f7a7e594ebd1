// Stand-in for Unity's UI auto layout (not Unity's code): layout elements, horizontal/vertical/grid groups, fitters,
// LayoutUtility and LayoutRebuilder. A rebuild computes sizes bottom-up and places children top-down, width first.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    static class LayoutAxis
    {
        internal static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        internal static Vector2 With(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }
        internal static float Size(RectTransform r, int axis) => axis == 0 ? r.rect.width : r.rect.height;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        bool ignoreLayout_;
        float minWidth_ = -1f, minHeight_ = -1f, preferredWidth_ = -1f, preferredHeight_ = -1f, flexibleWidth_ = -1f, flexibleHeight_ = -1f;
        int layoutPriority_ = 1;
        /// <summary>
        /// Every setter here marks the layout for rebuild even when the new value equals the old
        /// one, unlike Unity's LayoutElement, whose setters mark it only when the value changes.
        /// </summary>
        public virtual bool ignoreLayout { get => ignoreLayout_; set { ignoreLayout_ = value; SetDirty(); } }
        public virtual float minWidth { get => minWidth_; set { minWidth_ = value; SetDirty(); } }
        public virtual float minHeight { get => minHeight_; set { minHeight_ = value; SetDirty(); } }
        public virtual float preferredWidth { get => preferredWidth_; set { preferredWidth_ = value; SetDirty(); } }
        public virtual float preferredHeight { get => preferredHeight_; set { preferredHeight_ = value; SetDirty(); } }
        public virtual float flexibleWidth { get => flexibleWidth_; set { flexibleWidth_ = value; SetDirty(); } }
        public virtual float flexibleHeight { get => flexibleHeight_; set { flexibleHeight_ = value; SetDirty(); } }
        public virtual int layoutPriority { get => layoutPriority_; set { layoutPriority_ = value; SetDirty(); } }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }
        protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        RectOffset padding_ = new();
        TextAnchor childAlignment_ = TextAnchor.UpperLeft;
        readonly float[] totalMin = new float[2], totalPreferred = new float[2], totalFlexible = new float[2];
        protected readonly List<RectTransform> m_RectChildren = new();

        public RectOffset padding { get => padding_; set { padding_ = value; SetDirty(); } }
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            foreach (Transform t in transform)
            {
                if (t is not RectTransform rect || !rect.gameObject.activeInHierarchy) continue;
                bool ignored = rect.GetComponents<ILayoutIgnorer>().Any(i => (i is not Behaviour b || b.isActiveAndEnabled) && i.ignoreLayout);
                if (!ignored) m_RectChildren.Add(rect);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => totalMin[axis];
        protected float GetTotalPreferredSize(int axis) => totalPreferred[axis];
        protected float GetTotalFlexibleSize(int axis) => totalFlexible[axis];
        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            this.totalMin[axis] = totalMin; this.totalPreferred[axis] = totalPreferred; this.totalFlexible[axis] = totalFlexible;
        }

        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? ((int)childAlignment_ % 3) * 0.5f : ((int)childAlignment_ / 3) * 0.5f;
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding_.horizontal : padding_.vertical);
            float surplus = LayoutAxis.Size(rectTransform, axis) - required;
            return (axis == 0 ? padding_.left : padding_.top) + surplus * GetAlignmentOnAxis(axis);
        }

        // Places a child from the parent's top-left corner along one axis, optionally setting its size.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxisWithScale(rect, axis, pos, 1f);
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);
        /// <summary>
        /// Anchors and position are written directly and nothing is registered with a
        /// DrivenRectTransformTracker, unlike Unity, which records the anchors and the positioned
        /// axis as driven by the group.
        /// </summary>
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor)
        {
            if (rect == null) return;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            float size = LayoutAxis.Get(rect.sizeDelta, axis);
            float pivot = LayoutAxis.Get(rect.pivot, axis);
            rect.anchoredPosition = LayoutAxis.With(rect.anchoredPosition, axis, axis == 0 ? pos + size * pivot * scaleFactor : -pos - size * (1f - pivot) * scaleFactor);
        }
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
        {
            if (rect == null) return;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = LayoutAxis.With(rect.sizeDelta, axis, size);
            float pivot = LayoutAxis.Get(rect.pivot, axis);
            rect.anchoredPosition = LayoutAxis.With(rect.anchoredPosition, axis, axis == 0 ? pos + size * pivot * scaleFactor : -pos - size * (1f - pivot) * scaleFactor);
        }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }
        /// <summary>
        /// Adding, removing or reordering children does not mark the group dirty in this stub,
        /// unlike Unity, whose LayoutGroup does so from OnTransformChildrenChanged.
        /// </summary>
        protected override void OnRectTransformDimensionsChange() { if (IsActive()) SetDirty(); }
        /// <summary>
        /// Marks for rebuild at once even when called during a layout pass, unlike Unity, which
        /// defers that case to a coroutine when the registry is already rebuilding layout.
        /// </summary>
        protected void SetDirty() { if (IsActive() && rectTransform) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue)) return;
            currentValue = newValue;
            SetDirty();
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float spacing_;
        bool forceExpandWidth = true, forceExpandHeight = true, controlWidth = true, controlHeight = true, scaleWidth, scaleHeight, reverse;
        public float spacing { get => spacing_; set => SetProperty(ref spacing_, value); }
        public bool childForceExpandWidth { get => forceExpandWidth; set => SetProperty(ref forceExpandWidth, value); }
        public bool childForceExpandHeight { get => forceExpandHeight; set => SetProperty(ref forceExpandHeight, value); }

        void GetChildSizes(RectTransform child, int axis, bool controlSize, bool childForceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize) { min = LayoutAxis.Get(child.sizeDelta, axis); preferred = min; flexible = 0f; }
            else { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
            if (childForceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        float Scale(RectTransform child, int axis, bool useScale) => useScale ? (axis == 0 ? child.localScale.x : child.localScale.y) : 1f;

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool controlSize = axis == 0 ? controlWidth : controlHeight;
            bool useScale = axis == 0 ? scaleWidth : scaleHeight;
            bool childForceExpandSize = axis == 0 ? forceExpandWidth : forceExpandHeight;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                GetChildSizes(child, axis, controlSize, childForceExpandSize, out var min, out var preferred, out var flexible);
                float scale = Scale(child, axis, useScale);
                min *= scale; preferred *= scale; flexible *= scale;
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing_;
                    totalPreferred += preferred + spacing_;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && rectChildren.Count > 0) { totalMin -= spacing_; totalPreferred -= spacing_; }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = LayoutAxis.Size(rectTransform, axis);
            bool controlSize = axis == 0 ? controlWidth : controlHeight;
            bool useScale = axis == 0 ? scaleWidth : scaleHeight;
            bool childForceExpandSize = axis == 0 ? forceExpandWidth : forceExpandHeight;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int start = reverse ? rectChildren.Count - 1 : 0, end = reverse ? -1 : rectChildren.Count, step = reverse ? -1 : 1;
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                for (int i = start; i != end; i += step)
                {
                    var child = rectChildren[i];
                    GetChildSizes(child, axis, controlSize, childForceExpandSize, out var min, out var preferred, out var flexible);
                    float scale = Scale(child, axis, useScale);
                    float requiredSpace = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float startOffset = GetStartOffset(axis, requiredSpace * scale);
                    if (controlSize) SetChildAlongAxisWithScale(child, axis, startOffset, requiredSpace, scale);
                    else
                    {
                        float offsetInCell = (requiredSpace - LayoutAxis.Get(child.sizeDelta, axis)) * alignmentOnAxis;
                        SetChildAlongAxisWithScale(child, axis, startOffset + offsetInCell, scale);
                    }
                }
            }
            else
            {
                float pos = axis == 0 ? padding.left : padding.top;
                float itemFlexibleMultiplier = 0f;
                float surplusSpace = size - GetTotalPreferredSize(axis);
                if (surplusSpace > 0f)
                {
                    if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                    else if (GetTotalFlexibleSize(axis) > 0f) itemFlexibleMultiplier = surplusSpace / GetTotalFlexibleSize(axis);
                }
                float minMaxLerp = 0f;
                if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                    minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
                for (int i = start; i != end; i += step)
                {
                    var child = rectChildren[i];
                    GetChildSizes(child, axis, controlSize, childForceExpandSize, out var min, out var preferred, out var flexible);
                    float scale = Scale(child, axis, useScale);
                    float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexibleMultiplier;
                    if (controlSize) SetChildAlongAxisWithScale(child, axis, pos, childSize, scale);
                    else
                    {
                        float offsetInCell = (childSize - LayoutAxis.Get(child.sizeDelta, axis)) * alignmentOnAxis;
                        SetChildAlongAxisWithScale(child, axis, pos + offsetInCell, scale);
                    }
                    pos += childSize * scale + spacing_;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        Vector2 cellSize_ = new(100f, 100f), spacing_;
        Corner startCorner_; Axis startAxis_; Constraint constraint_; int constraintCount_ = 2;
        public Vector2 spacing { get => spacing_; set => SetProperty(ref spacing_, value); }

        int Columns()
        {
            int n = rectChildren.Count;
            if (constraint_ == Constraint.FixedColumnCount) return constraintCount_;
            if (constraint_ == Constraint.FixedRowCount) return Mathf.CeilToInt(n / (float)constraintCount_ - 0.001f);
            float width = rectTransform.rect.width;
            // Unity treats a cell width plus spacing of zero or less as an unlimited column count;
            // this stub has no such case and divides by that sum as it stands.
            return Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing_.x + 0.001f) / (cellSize_.x + spacing_.x)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int minColumns = 1, preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count));
            if (constraint_ == Constraint.FixedColumnCount) minColumns = preferredColumns = constraintCount_;
            else if (constraint_ == Constraint.FixedRowCount) minColumns = preferredColumns = Mathf.CeilToInt(rectChildren.Count / (float)constraintCount_ - 0.001f);
            SetLayoutInputForAxis(padding.horizontal + (cellSize_.x + spacing_.x) * minColumns - spacing_.x,
                padding.horizontal + (cellSize_.x + spacing_.x) * preferredColumns - spacing_.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int columns = Columns();
            // With a fixed row count, the rows come back from the rounded-up column count: 4
            // children in 3 fixed rows give Columns() = 2 and rows = 2 here, unlike Unity, which
            // reports the constraint count, 3 rows.
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)Mathf.Max(1, columns) - 0.001f);
            float size = padding.vertical + (cellSize_.y + spacing_.y) * rows - spacing_.y;
            SetLayoutInputForAxis(size, size, -1f, 1);
        }

        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        /// <summary>
        /// Unity sets cell sizes on the horizontal pass and positions children on both axes only in
        /// the vertical pass; this stub positions each axis in its own pass.
        /// </summary>
        void SetCells(int axis)
        {
            int n = rectChildren.Count;
            if (n == 0) return;
            int columns = Mathf.Max(1, Columns());
            int rows = Mathf.CeilToInt(n / (float)columns - 0.001f);
            // With a vertical start axis and the flexible constraint, the row count comes from the
            // width-based column count, unlike Unity, which fits the rows to the rect's height.
            if (startAxis_ == Axis.Vertical) { rows = Mathf.Min(n, constraint_ == Constraint.FixedRowCount ? constraintCount_ : rows); columns = Mathf.CeilToInt(n / (float)rows - 0.001f); }
            int cellsX = Mathf.Min(columns, n), cellsY = Mathf.Min(rows, Mathf.CeilToInt(n / (float)columns - 0.001f));
            if (startAxis_ == Axis.Vertical) { cellsY = Mathf.Min(rows, n); cellsX = columns; }
            float requiredX = cellsX * cellSize_.x + (cellsX - 1) * spacing_.x, requiredY = cellsY * cellSize_.y + (cellsY - 1) * spacing_.y;
            float startX = GetStartOffset(0, requiredX), startY = GetStartOffset(1, requiredY);
            int cornerX = (int)startCorner_ % 2, cornerY = (int)startCorner_ / 2;
            for (int i = 0; i < n; i++)
            {
                int px = startAxis_ == Axis.Horizontal ? i % cellsX : i / cellsY;
                int py = startAxis_ == Axis.Horizontal ? i / cellsX : i % cellsY;
                if (cornerX == 1) px = cellsX - 1 - px;
                if (cornerY == 1) py = cellsY - 1 - py;
                if (axis == 0) SetChildAlongAxis(rectChildren[i], 0, startX + (cellSize_.x + spacing_.x) * px, cellSize_.x);
                else SetChildAlongAxis(rectChildren[i], 1, startY + (cellSize_.y + spacing_.y) * py, cellSize_.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        FitMode horizontalFit_, verticalFit_;
        public FitMode verticalFit { get => verticalFit_; set { verticalFit_ = value; SetDirty(); } }
        RectTransform rectTransform => transform as RectTransform;

        void Fit(int axis)
        {
            var fit = axis == 0 ? horizontalFit_ : verticalFit_;
            if (fit == FitMode.Unconstrained) return;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rectTransform, axis) : LayoutUtility.GetPreferredSize(rectTransform, axis);
            rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
        public virtual void SetLayoutHorizontal() => Fit(0);
        public virtual void SetLayoutVertical() => Fit(1);
        /// <summary>
        /// There is no OnRectTransformDimensionsChange handler, so a change of this rect's size
        /// alone does not mark the fitter dirty, unlike Unity's ContentSizeFitter.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }
        protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        AspectMode aspectMode_;
        float aspectRatio_ = 1f;
        public AspectMode aspectMode { get => aspectMode_; set { aspectMode_ = value; UpdateRect(); } }
        public float aspectRatio { get => aspectRatio_; set { aspectRatio_ = value; UpdateRect(); } }
        RectTransform rectTransform => transform as RectTransform;

        Vector2 ParentSize() => rectTransform.parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;

        // Sizes the rect from the aspect ratio as Unity's fitter does.
        void UpdateRect()
        {
            if (!IsActive() || !rectTransform || aspectRatio_ <= 0f) return;
            var r = rectTransform;
            switch (aspectMode_)
            {
                case AspectMode.WidthControlsHeight: r.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, r.rect.width / aspectRatio_); break;
                case AspectMode.HeightControlsWidth: r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.rect.height * aspectRatio_); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.anchoredPosition = Vector2.zero;
                    var sizeDelta = Vector2.zero;
                    var parentSize = ParentSize();
                    if ((parentSize.y * aspectRatio_ < parentSize.x) ^ (aspectMode_ == AspectMode.FitInParent)) sizeDelta.y = parentSize.x / aspectRatio_ - parentSize.y;
                    else sizeDelta.x = parentSize.y * aspectRatio_ - parentSize.x;
                    r.sizeDelta = sizeDelta;
                    break;
            }
        }

        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        protected override void OnEnable() { base.OnEnable(); UpdateRect(); }
        protected override void OnRectTransformDimensionsChange() => UpdateRect();
        /// <summary>
        /// Recomputes the rect every frame, unlike Unity, whose Update only applies a dirty mark
        /// that was deferred earlier.
        /// </summary>
        protected virtual void Update() => UpdateRect();
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) => GetLayoutProperty(rect, property, defaultValue, out _);

        // The value of the highest-priority enabled layout element that gives one (negative means none); ties take the larger.
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float value = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var element in rect.GetComponents<ILayoutElement>())
            {
                if (element is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(element);
                if (prop < 0f) continue;
                if (priority > maxPriority) { value = prop; maxPriority = priority; source = element; }
                else if (prop > value) { value = prop; source = element; }
            }
            return value;
        }
    }

    public class LayoutRebuilder
    {
        readonly RectTransform root;
        LayoutRebuilder(RectTransform root) { this.root = root; }
        public Transform transform => root;

        // Rebuilds the layout under the root now: sizes bottom-up then placement top-down, horizontal before vertical.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot) Rebuild(layoutRoot);
        }

        // Queues the outermost enclosing layout group's rect for the next canvas update.
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || !rect.gameObject) return;
            var layoutRoot = rect;
            while (layoutRoot.parent is RectTransform parent && HasGroup(parent)) layoutRoot = parent;
            if (!HasController(layoutRoot) && !HasController(rect)) return;
            CanvasUpdateRegistry.QueueLayout(layoutRoot);
        }

        public void Rebuild(CanvasUpdate executing) { if (executing == CanvasUpdate.Layout) Rebuild(root); }

        internal static void Rebuild(RectTransform root)
        {
            Calculate(root, e => e.CalculateLayoutInputHorizontal());
            Place(root, c => c.SetLayoutHorizontal());
            Calculate(root, e => e.CalculateLayoutInputVertical());
            Place(root, c => c.SetLayoutVertical());
        }

        static bool Enabled(object c) => c is not Behaviour b || b.isActiveAndEnabled;
        static bool HasGroup(RectTransform r) => r.GetComponents<ILayoutGroup>().Any(Enabled);
        static bool HasController(RectTransform r) => r.GetComponents<ILayoutController>().Any(Enabled);

        static void Calculate(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            // Recurses into every active child, unlike Unity, which descends only below a rect
            // that has an enabled layout element or a layout group.
            foreach (Transform child in rect)
                if (child is RectTransform r) Calculate(r, action);
            foreach (var element in rect.GetComponents<ILayoutElement>())
                if (Enabled(element)) action(element);
        }

        static void Place(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = rect.GetComponents<ILayoutController>().Where(Enabled).ToArray();
            foreach (var c in controllers) if (c is ILayoutSelfController) action(c);
            foreach (var c in controllers) if (c is not ILayoutSelfController) action(c);
            // Recurses into every active child, unlike Unity, which stops descending at a rect
            // with no enabled layout controller.
            foreach (Transform child in rect)
                if (child is RectTransform r) Place(r, action);
        }
    }
}
