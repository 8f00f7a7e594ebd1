// Stand-in for Unity's UI controls (not Unity's code): Selectable, Button, Navigation, ColorBlock, Scrollbar and ScrollRect.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
        public bool Equals(ColorBlock o) => normalColor == o.normalColor && highlightedColor == o.highlightedColor && pressedColor == o.pressedColor
            && selectedColor == o.selectedColor && disabledColor == o.disabledColor && colorMultiplier == o.colorMultiplier && fadeDuration == o.fadeDuration;
        public override bool Equals(object obj) => obj is ColorBlock o && Equals(o);
        public override int GetHashCode() => normalColor.GetHashCode() ^ disabledColor.GetHashCode();
        public static bool operator ==(ColorBlock a, ColorBlock b) => a.Equals(b);
        public static bool operator !=(ColorBlock a, ColorBlock b) => !a.Equals(b);
    }

    [Serializable]
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
        public bool Equals(Navigation o) => mode == o.mode && wrapAround == o.wrapAround && selectOnUp == o.selectOnUp && selectOnDown == o.selectOnDown && selectOnLeft == o.selectOnLeft && selectOnRight == o.selectOnRight;
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        Navigation navigation_ = Navigation.defaultNavigation;
        ColorBlock colors_ = ColorBlock.defaultColorBlock;
        Transition transition_ = Transition.ColorTint;
        bool interactable_ = true;
        Graphic targetGraphic_;
        protected bool isPointerInside { get; set; }
        protected bool isPointerDown { get; set; }
        protected bool hasSelection { get; set; }

        public Navigation navigation { get => navigation_; set => navigation_ = value; }
        public Transition transition { get => transition_; set { transition_ = value; OnSetProperty(); } }
        public ColorBlock colors { get => colors_; set { colors_ = value; OnSetProperty(); } }
        public Graphic targetGraphic { get => targetGraphic_; set { targetGraphic_ = value; OnSetProperty(); } }
        public bool interactable { get => interactable_; set { if (interactable_ == value) return; interactable_ = value; if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); OnSetProperty(); } }
        public Image image { get => targetGraphic_ as Image; set => targetGraphic_ = value; }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled
            : isPointerDown ? SelectionState.Pressed
            : hasSelection ? SelectionState.Selected
            : isPointerInside ? SelectionState.Highlighted
            : SelectionState.Normal;

        // Interactable unless this or an enclosing CanvasGroup says otherwise.
        public virtual bool IsInteractable()
        {
            if (!interactable_) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }

        protected override void Awake() { if (targetGraphic_ == null) targetGraphic_ = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); DoStateTransition(currentSelectionState, true); }
        protected override void OnDisable() { isPointerInside = isPointerDown = hasSelection = false; DoStateTransition(SelectionState.Normal, true); base.OnDisable(); }

        void OnSetProperty() { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, true); }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // SpriteSwap and Animation transitions do nothing in this stub; Unity swaps the sprite
            // or sets the animator trigger for the state.
            if (!gameObject.activeInHierarchy || transition_ != Transition.ColorTint || targetGraphic_ == null) return;
            var c = state switch
            {
                SelectionState.Highlighted => colors_.highlightedColor,
                SelectionState.Pressed => colors_.pressedColor,
                SelectionState.Selected => colors_.selectedColor,
                SelectionState.Disabled => colors_.disabledColor,
                _ => colors_.normalColor
            };
            targetGraphic_.CrossFadeColor(c * colors_.colorMultiplier, instant ? 0f : colors_.fadeDuration, true, true);
        }

        /// <summary>
        /// Only Explicit mode gives a target here, and Automatic, Horizontal and Vertical return
        /// null; Unity searches for the nearest active Selectable in that direction.
        /// </summary>
        public virtual Selectable FindSelectableOnLeft() => navigation_.mode == Navigation.Mode.Explicit ? navigation_.selectOnLeft : null;
        public virtual Selectable FindSelectableOnRight() => navigation_.mode == Navigation.Mode.Explicit ? navigation_.selectOnRight : null;
        public virtual Selectable FindSelectableOnUp() => navigation_.mode == Navigation.Mode.Explicit ? navigation_.selectOnUp : null;
        public virtual Selectable FindSelectableOnDown() => navigation_.mode == Navigation.Mode.Explicit ? navigation_.selectOnDown : null;

        public virtual void OnMove(AxisEventData eventData)
        {
            var next = eventData.moveDir switch
            {
                MoveDirection.Left => FindSelectableOnLeft(),
                MoveDirection.Right => FindSelectableOnRight(),
                MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Down => FindSelectableOnDown(),
                _ => null
            };
            if (next && next.IsActive()) { eventData.selectedObject = next.gameObject; next.Select(); }
        }

        public virtual void Select()
        {
            // With no EventSystem, or while one is already selecting, this stub marks itself
            // selected and transitions; Unity's Select simply returns in those cases.
            if (EventSystem.current && !EventSystem.current.alreadySelecting) EventSystem.current.SetSelectedGameObject(gameObject);
            else { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation_.mode != Navigation.Mode.None && EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            DoStateTransition(currentSelectionState, false);
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, false);
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        /// <summary>
        /// Unity's OnSubmit also shows the pressed state and then fades back; here only onClick is
        /// invoked.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        RectTransform handleRect_;
        Direction direction_;
        float value_, size_ = 0.2f;
        ScrollEvent m_OnValueChanged = new();

        public RectTransform handleRect { get => handleRect_; set { handleRect_ = value; UpdateVisuals(); } }
        public Direction direction { get => direction_; set { direction_ = value; UpdateVisuals(); } }
        public float value
        {
            get => value_;
            set => Set(value, true);
        }
        public float size { get => size_; set { size_ = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            float current = value_;
            value_ = Mathf.Clamp01(input);
            if (current == value) return;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }

        int axis => direction_ == Direction.LeftToRight || direction_ == Direction.RightToLeft ? 0 : 1;
        bool reverse => direction_ == Direction.RightToLeft || direction_ == Direction.TopToBottom;

        // Places the handle's anchors along the sliding area, as Unity's scrollbar does.
        void UpdateVisuals()
        {
            if (!handleRect_) return;
            float movement = Mathf.Clamp01(value) * (1f - size_);
            float lo = reverse ? 1f - movement - size_ : movement, hi = reverse ? 1f - movement : movement + size_;
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (axis == 0) { min.x = lo; max.x = hi; } else { min.y = lo; max.y = hi; }
            handleRect_.anchorMin = min;
            handleRect_.anchorMax = max;
        }

        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }
        /// <summary>
        /// Dragging does nothing in this stub; Unity moves the handle and the value with the
        /// pointer, and pressing the track pages the value.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
    }

    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        RectTransform content_, viewport_;
        Scrollbar verticalScrollbar_;
        ScrollRectEvent m_OnValueChanged = new();
        Vector2 velocity_, prevPosition;
        bool dragging;
        Vector2 pointerStart, contentStart;
        float viewMinX, viewMinY, viewMaxX, viewMaxY, contentMinX, contentMinY, contentMaxX, contentMaxY;

        public RectTransform content { get => content_; set => content_ = value; }
        public RectTransform viewport { get => viewport_; set => viewport_ = value; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get => velocity_; set => velocity_ = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public RectTransform viewRect => viewport_ ? viewport_ : transform as RectTransform;

        public Scrollbar verticalScrollbar
        {
            get => verticalScrollbar_;
            set
            {
                if (verticalScrollbar_) verticalScrollbar_.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                verticalScrollbar_ = value;
                if (verticalScrollbar_) verticalScrollbar_.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        public Vector2 normalizedPosition
        {
            get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }
        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        public virtual void StopMovement() => velocity_ = Vector2.zero;

        // The view and content bounds in the view's local space; content smaller than the view is grown to it around its pivot.
        protected void UpdateBounds()
        {
            var view = viewRect;
            var vr = view ? view.rect : new Rect(0f, 0f, 0f, 0f);
            viewMinX = vr.x; viewMinY = vr.y; viewMaxX = vr.x + vr.width; viewMaxY = vr.y + vr.height;
            if (!content_ || !view) { contentMinX = viewMinX; contentMinY = viewMinY; contentMaxX = viewMaxX; contentMaxY = viewMaxY; return; }
            var corners = new Vector3[4];
            content_.GetWorldCorners(corners);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var corner in corners)
            {
                var p = view.InverseTransformPoint(corner);
                minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y); maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y);
            }
            var pivot = content_.pivot;
            Grow(ref minX, ref maxX, viewMaxX - viewMinX, pivot.x);
            Grow(ref minY, ref maxY, viewMaxY - viewMinY, pivot.y);
            contentMinX = minX; contentMinY = minY; contentMaxX = maxX; contentMaxY = maxY;
        }

        static void Grow(ref float min, ref float max, float viewSize, float pivot)
        {
            float size = max - min, excess = viewSize - size;
            if (excess <= 0f) return;
            float center = (min + max) * 0.5f - excess * (pivot - 0.5f);
            min = center - viewSize * 0.5f; max = center + viewSize * 0.5f;
        }

        float GetNormalizedPosition(int axis)
        {
            UpdateBounds();
            float cMin = axis == 0 ? contentMinX : contentMinY, cMax = axis == 0 ? contentMaxX : contentMaxY;
            float vMin = axis == 0 ? viewMinX : viewMinY, vMax = axis == 0 ? viewMaxX : viewMaxY;
            float hidden = (cMax - cMin) - (vMax - vMin);
            if (Mathf.Abs(hidden) < 1e-4f || cMax - cMin <= vMax - vMin) return vMin > cMin ? 1f : 0f;
            return (vMin - cMin) / hidden;
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (!content_) return;
            UpdateBounds();
            float cMin = axis == 0 ? contentMinX : contentMinY, cMax = axis == 0 ? contentMaxX : contentMaxY;
            float vMin = axis == 0 ? viewMinX : viewMinY, vMax = axis == 0 ? viewMaxX : viewMaxY;
            float hidden = (cMax - cMin) - (vMax - vMin);
            float target = vMin - value * hidden;
            var p = content_.anchoredPosition;
            float moved = target - cMin;
            if (Mathf.Abs(moved) <= 0.01f) return;
            if (axis == 0) p.x += moved; else p.y += moved;
            content_.anchoredPosition = p;
            if (axis == 0) velocity_.x = 0f; else velocity_.y = 0f;
            UpdateBounds();
        }

        // How far the content must move back to stay inside the view after moving by delta.
        protected Vector2 CalculateOffset(Vector2 delta)
        {
            UpdateBounds();
            var offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            if (horizontal)
            {
                float min = contentMinX + delta.x, max = contentMaxX + delta.x;
                float maxOffset = viewMaxX - max, minOffset = viewMinX - min;
                if (minOffset < -0.001f) offset.x = minOffset; else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (vertical)
            {
                float min = contentMinY + delta.y, max = contentMaxY + delta.y;
                float maxOffset = viewMaxY - max, minOffset = viewMinY - min;
                if (maxOffset > 0.001f) offset.y = maxOffset; else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content_.anchoredPosition.x;
            if (!vertical) position.y = content_.anchoredPosition.y;
            if (position != content_.anchoredPosition) { content_.anchoredPosition = position; UpdateBounds(); }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !content_) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            var position = content_.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += CalculateOffset(position - content_.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity_ = Vector2.zero;
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !content_) return;
            pointerStart = eventData.position;
            contentStart = content_.anchoredPosition;
            dragging = true;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !IsActive() || !content_) return;
            // The drag moves the content by raw screen pixels; Unity first converts the pointer
            // into the view rect's local space, so canvas scaling applies.
            var position = contentStart + (eventData.position - pointerStart);
            var offset = CalculateOffset(position - content_.anchoredPosition);
            // Elastic content is clamped as hard as Clamped here; Unity lets Elastic content
            // overshoot with a rubber-band pull during the drag.
            if (movementType != MovementType.Unrestricted) position += offset;
            SetContentAnchoredPosition(position);
        }
        public virtual void OnEndDrag(PointerEventData eventData) => dragging = false;

        protected override void OnEnable() { base.OnEnable(); if (content_) prevPosition = content_.anchoredPosition; }

        // Clamps, applies inertia, updates the scrollbars and reports a moved content, once per frame.
        protected virtual void LateUpdate()
        {
            if (!content_) return;
            float dt = Time.unscaledDeltaTime;
            // Velocity is never measured from drags here, so inertia only runs on a velocity set
            // from outside; Unity derives it from the content's movement while dragging.
            if (!dragging && velocity_ != Vector2.zero && inertia)
            {
                var position = content_.anchoredPosition + velocity_ * dt;
                velocity_ *= Mathf.Pow(decelerationRate, dt);
                if (Mathf.Abs(velocity_.x) < 1f) velocity_.x = 0f;
                if (Mathf.Abs(velocity_.y) < 1f) velocity_.y = 0f;
                SetContentAnchoredPosition(position);
            }
            else if (!inertia) velocity_ = Vector2.zero;
            if (!dragging && movementType != MovementType.Unrestricted)
            {
                // Any offset is removed in one step, for Elastic as well; Unity springs Elastic
                // content back with SmoothDamp over the elasticity time.
                var offset = CalculateOffset(Vector2.zero);
                if (offset != Vector2.zero) SetContentAnchoredPosition(content_.anchoredPosition + offset);
            }
            UpdateScrollbars();
            if (content_.anchoredPosition != prevPosition)
            {
                prevPosition = content_.anchoredPosition;
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }

        void UpdateScrollbars()
        {
            UpdateBounds();
            if (verticalScrollbar_)
            {
                float cs = contentMaxY - contentMinY;
                verticalScrollbar_.size = cs > 0f ? Mathf.Clamp01((viewMaxY - viewMinY - Mathf.Abs(CalculateOffset(Vector2.zero).y)) / cs) : 1f;
                verticalScrollbar_.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }

        public virtual void Rebuild(CanvasUpdate executing) { if (executing == CanvasUpdate.PostLayout) { UpdateBounds(); UpdateScrollbars(); } }
    }
}
