// Stand-in for the game's "new" badge (not the game's code): Refresh shows a tag object while the local user's profile
// has not viewed the node named viewableName (per ViewablesCatalog), and removes it otherwise.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class ViewableTag : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        public enum ViewableVisualStyle { Button, Icon }

        static readonly List<ViewableTag> instancesList = new();
        static bool hooked;

        public string viewableName = "";
        public bool markAsViewedOnHover = true;
        public bool markAsViewedOnClick;
        public bool markAsViewedOnDisable;
        public ViewableVisualStyle viewableVisualStyle;
        GameObject tagInstance;
        bool pendingRefresh;

        public bool isTagShown => tagInstance;

        void OnEnable()
        {
            // A profile marking something as viewed refreshes every tag, as in the game.
            if (!hooked) { hooked = true; UserProfile.onUserProfileViewedViewable += (_, _) => RefreshAll(); }
            instancesList.Add(this);
            pendingRefresh = true;
        }
        void OnDisable()
        {
            instancesList.Remove(this);
            if (markAsViewedOnDisable) MarkAsViewed();
        }
        void OnDestroy() { if (tagInstance) Destroy(tagInstance); }
        void Update() { if (pendingRefresh) Refresh(); }

        // The local user: the one of the event system this UI belongs to, else the first local user.
        LocalUser FindLocalUser()
        {
            var locator = GetComponentInParent<MPEventSystemLocator>();
            var system = locator ? locator.eventSystem : null;
            return system && system.localUser != null ? system.localUser : LocalUserManager.GetFirstLocalUser();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            pendingRefresh = false;
            bool show = false;
            var profile = FindLocalUser()?.userProfile;
            if (profile != null && !string.IsNullOrEmpty(viewableName))
            {
                var node = ViewablesCatalog.FindNode(viewableName);
                show = node != null && node.shouldShowUnviewed != null && node.shouldShowUnviewed(profile);
            }
            SetTagActive(show);
        }

        public static void RefreshAll()
        {
            foreach (var tag in instancesList.ToArray()) if (tag) tag.Refresh();
        }

        // The badge: a small image in the top-right corner for buttons, a frame filling the owner for icons.
        void SetTagActive(bool active)
        {
            if (active == (bool)tagInstance) return;
            if (!active) { Destroy(tagInstance); tagInstance = null; return; }
            tagInstance = new GameObject(viewableVisualStyle == ViewableVisualStyle.Button ? "NewTagButton" : "NewTagIcon", typeof(RectTransform));
            var rect = (RectTransform)tagInstance.transform;
            rect.SetParent(transform, false);
            if (viewableVisualStyle == ViewableVisualStyle.Button)
            {
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(24f, 24f);
            }
            else
            {
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
            var image = tagInstance.AddComponent<Image>();
            image.color = new Color(1f, 0.85f, 0.2f, 1f);
            image.raycastTarget = false;
        }

        void MarkAsViewed()
        {
            var profile = FindLocalUser()?.userProfile;
            if (profile == null || string.IsNullOrEmpty(viewableName)) return;
            var node = ViewablesCatalog.FindNode(viewableName);
            if (node == null || node.isFolder) return;
            profile.MarkViewableAsViewed(viewableName);
        }

        public void OnPointerEnter(PointerEventData eventData) { if (markAsViewedOnHover) MarkAsViewed(); }
        public void OnPointerClick(PointerEventData eventData) { if (markAsViewedOnClick) MarkAsViewed(); }
    }
}
