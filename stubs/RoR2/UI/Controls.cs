// Stand-in for the game's UI controls (not the game's code): MPButton, HGButton, MPEventSystem(+Locator), HGTextMeshProUGUI,
// LanguageTextMeshController.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public static readonly List<MPEventSystem> instancesList = new();
        public LocalUser localUser;
        protected override void OnEnable() { base.OnEnable(); instancesList.Add(this); }
        protected override void OnDisable() { instancesList.Remove(this); base.OnDisable(); }
    }

    // Finds the event system of the local player (the first MPEventSystem, else the current EventSystem).
    public class MPEventSystemLocator : MonoBehaviour
    {
        MPEventSystem eventSystem_;
        public MPEventSystem eventSystem
        {
            get
            {
                if (!eventSystem_) eventSystem_ = MPEventSystem.instancesList.Count > 0 ? MPEventSystem.instancesList[0] : EventSystem.current as MPEventSystem;
                return eventSystem_;
            }
            set => eventSystem_ = value;
        }
    }

    public class MPButton : Button
    {
        public bool submitOnPointerUp;
        public bool disablePointerClick;
        public bool disableGamepadClick;
        public bool selectOnPointerEnter = true;
        public UnityEvent onSelect = new();
        public UnityEvent onDeselect = new();
        public UnityEvent onFindSelectableLeft = new();
        public UnityEvent onFindSelectableRight = new();
        public UnityEvent onDebugSelect = new();

        public override void OnPointerClick(PointerEventData eventData)
        {
            if (disablePointerClick || submitOnPointerUp) return;
            base.OnPointerClick(eventData);
        }
        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            if (submitOnPointerUp && !disablePointerClick && eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
        public override void OnSubmit(BaseEventData eventData)
        {
            if (disableGamepadClick) return;
            base.OnSubmit(eventData);
        }
        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            if (selectOnPointerEnter && IsInteractable()) Select();
        }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect.Invoke(); }
        public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); onDeselect.Invoke(); }
        public override Selectable FindSelectableOnLeft() { onFindSelectableLeft.Invoke(); return base.FindSelectableOnLeft(); }
        public override Selectable FindSelectableOnRight() { onFindSelectableRight.Invoke(); return base.FindSelectableOnRight(); }
    }

    public class HGButton : MPButton
    {
        public Image imageOnInteractable;
        public Image imageOnHover;
        public bool showImageOnHover;

        // Shows imageOnInteractable while the button can be used and imageOnHover while hovered.
        protected virtual void Update()
        {
            if (imageOnInteractable) imageOnInteractable.enabled = IsInteractable();
            if (imageOnHover) imageOnHover.enabled = showImageOnHover && isPointerInside && IsInteractable();
        }
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    // Puts the language string of its token on the text component beside it.
    public class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] string _token = "";
        TMP_Text textMeshPro;
        string resolvedString = "";
        public string token { get => _token; set { if (value == _token) return; _token = value; ResolveString(); UpdateLabel(); } }
        public TMP_Text textMeshProComponent => textMeshPro ? textMeshPro : textMeshPro = GetComponent<TMP_Text>();
        public void ResolveString()
        {
            resolvedString = string.IsNullOrEmpty(_token) ? "" : Language.GetString(_token);
        }
        void UpdateLabel() { if (enabled && textMeshProComponent) textMeshProComponent.text = resolvedString; }
        void Awake() => textMeshPro = GetComponent<TMP_Text>();
        void OnEnable() { ResolveString(); UpdateLabel(); }
        void Start() { ResolveString(); UpdateLabel(); }
    }
}
