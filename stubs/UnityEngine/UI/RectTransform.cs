// Stand-in for Unity's RectTransform (not Unity's code): anchors, pivot, offsets and the rect they give inside the parent's rect.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 anchorMin_ = new(0.5f, 0.5f), anchorMax_ = new(0.5f, 0.5f), pivot_ = new(0.5f, 0.5f);
        Vector2 anchoredPosition_, sizeDelta_ = new(100f, 100f);
        Vector3 syncedLocal;
        Vector2 lastSize = new(float.NaN, float.NaN);
        bool synced;

        public Vector2 anchorMin { get => anchorMin_; set { var p = anchoredPosition; anchorMin_ = value; Changed(p, true); } }
        public Vector2 anchorMax { get => anchorMax_; set { var p = anchoredPosition; anchorMax_ = value; Changed(p, true); } }
        public Vector2 pivot { get => pivot_; set { var p = anchoredPosition; pivot_ = value; Changed(p, false); } }
        public Vector2 sizeDelta { get => sizeDelta_; set { var p = anchoredPosition; sizeDelta_ = value; Changed(p, true); } }
        public Vector2 anchoredPosition
        {
            get
            {
                // A localPosition set directly moves the anchored position, as in Unity.
                if (synced && (localPosition.x != syncedLocal.x || localPosition.y != syncedLocal.y))
                {
                    var r = AnchorReference();
                    anchoredPosition_ = new Vector2(localPosition.x - r.x, localPosition.y - r.y);
                    syncedLocal = localPosition;
                }
                return anchoredPosition_;
            }
            set => Changed(value, false);
        }

        public Vector2 offsetMin
        {
            get { var p = anchoredPosition; return new Vector2(p.x - sizeDelta_.x * pivot_.x, p.y - sizeDelta_.y * pivot_.y); }
            set
            {
                var cur = offsetMin;
                var o = new Vector2(value.x - cur.x, value.y - cur.y);
                var p = anchoredPosition;
                sizeDelta_ = new Vector2(sizeDelta_.x - o.x, sizeDelta_.y - o.y);
                Changed(new Vector2(p.x + o.x * (1f - pivot_.x), p.y + o.y * (1f - pivot_.y)), true);
            }
        }
        public Vector2 offsetMax
        {
            get { var p = anchoredPosition; return new Vector2(p.x + sizeDelta_.x * (1f - pivot_.x), p.y + sizeDelta_.y * (1f - pivot_.y)); }
            set
            {
                var cur = offsetMax;
                var o = new Vector2(value.x - cur.x, value.y - cur.y);
                var p = anchoredPosition;
                sizeDelta_ = new Vector2(sizeDelta_.x + o.x, sizeDelta_.y + o.y);
                Changed(new Vector2(p.x + o.x * pivot_.x, p.y + o.y * pivot_.y), true);
            }
        }

        // The rect in local space (relative to the pivot), from the parent's rect, anchors and sizeDelta.
        public Rect rect
        {
            get
            {
                var size = Size();
                return new Rect(-pivot_.x * size.x, -pivot_.y * size.y, size.x, size.y);
            }
        }

        internal Vector2 Size()
        {
            // The full screen size is used here; in Unity a screen-space canvas rect is the screen
            // size divided by Canvas.scaleFactor, which this stub never reads.
            if (IsRootCanvas()) return new Vector2(Screen.width, Screen.height);
            var parentSize = ParentRect().size();
            return new Vector2(parentSize.x * (anchorMax_.x - anchorMin_.x) + sizeDelta_.x,
                               parentSize.y * (anchorMax_.y - anchorMin_.y) + sizeDelta_.y);
        }

        // The parent's rect in its local space; a root canvas fills the screen, other roots have an empty parent rect.
        Rect ParentRect()
        {
            return parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        bool IsRootCanvas() =>
            parent is not RectTransform && gameObject != null && gameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;

        // Where anchoredPosition (0,0) lies in the parent's local space.
        Vector2 AnchorReference()
        {
            // A screen-space root canvas sits with its rect on the screen, (0,0) at the bottom-left.
            if (IsRootCanvas()) return new Vector2(Screen.width * pivot_.x - anchoredPosition_.x, Screen.height * pivot_.y - anchoredPosition_.y);
            var pr = ParentRect();
            float ax = anchorMin_.x + (anchorMax_.x - anchorMin_.x) * pivot_.x;
            float ay = anchorMin_.y + (anchorMax_.y - anchorMin_.y) * pivot_.y;
            return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
        }

        void Changed(Vector2 newAnchoredPosition, bool sizeChanged)
        {
            anchoredPosition_ = newAnchoredPosition;
            SyncLocal();
            var size = Size();
            if (size.x != lastSize.x || size.y != lastSize.y)
            {
                bool first = float.IsNaN(lastSize.x);
                lastSize = size;
                if (!first) DimensionsChanged();
            }
        }

        void SyncLocal()
        {
            var r = AnchorReference();
            var l = localPosition;
            localPosition = new Vector3(r.x + anchoredPosition_.x, r.y + anchoredPosition_.y, l.z);
            syncedLocal = localPosition;
            synced = true;
        }

        // Tells UI behaviours on this object and re-places the children, whose rects depend on this one.
        void DimensionsChanged()
        {
            if (gameObject == null) return;
            // Only UIBehaviour components hear of the change here; Unity sends
            // OnRectTransformDimensionsChange to every MonoBehaviour on the object that defines
            // it.
            foreach (var b in gameObject.GetComponents<UIBehaviour>())
                if (b) b.RectDimensionsChanged();
            foreach (var child in children)
                if (child is RectTransform rt) { var p = rt.anchoredPosition; rt.Changed(p, true); }
        }

        public void ForceUpdateRectTransforms()
        {
            var p = anchoredPosition;
            Changed(p, false);
            foreach (var child in children)
                if (child is RectTransform rt) rt.ForceUpdateRectTransforms();
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRect().size();
            var d = sizeDelta_;
            if (axis == Axis.Horizontal) d.x = size - parentSize.x * (anchorMax_.x - anchorMin_.x);
            else d.y = size - parentSize.y * (anchorMax_.y - anchorMin_.y);
            sizeDelta = d;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            // A null array, or one shorter than four, throws here; Unity logs an error and returns
            // instead.
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        // Re-places this rect and its rect ancestors from their stored anchored positions (unless moved directly).
        void Resync()
        {
            if (parent is RectTransform p) p.Resync();
            if (!synced || (localPosition.x == syncedLocal.x && localPosition.y == syncedLocal.y)) SyncLocal();
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Resync();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    internal static class RectExtensions
    {
        internal static Vector2 size(this Rect r) => new(r.width, r.height);
    }
}
