/*
 * Adds a Totem tab beside the Loadout tab in the character select header navigation and shows the
 * selected survivor's totem progress in it. A Harmony postfix on CharacterSelectController.Awake
 * attaches a TotemTab component. Each LateUpdate then lazily clones the Loadout header, adds or
 * removes the tab depending on whether the survivor has a registered totem and the user has a
 * profile, and builds the panel layout once the panel is open and wide enough. After that it
 * refreshes the panel's contents, throttled to every quarter second unless a change forces it. A
 * track of level nodes lets the player inspect each level's reward and acknowledge its unlock
 * notification, and cloned graphics are recolored to follow the survivor's color.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RiskOfInvincible.Totems {
    public sealed class TotemTab : MonoBehaviour {
        /// <summary>
        /// The header is registered under this name, ChooseHeader is called with it, and
        /// RemoveHeader finds the entry by it, so all three must agree.
        /// </summary>
        const string HeaderName = "ROI_Totem";
        /// <summary>
        /// Horizontal slot width per level node; the track content width, rail length, node
        /// positions and centering math all derive from it.
        /// </summary>
        const float NodeSpacing = 66f;
        /// <summary>
        /// Top offset of the selected-reward box; LayoutDescription subtracts it from the viewport
        /// height to find how tall the description may grow.
        /// </summary>
        const float DetailsTop = 318f;
        /// <summary>
        /// Read through reflection on every UpdateTab to learn the selected survivor and the local
        /// user of the controller this component is attached to.
        /// </summary>
        static readonly FieldInfo SurvivorField = AccessTools.Field(typeof(CharacterSelectController), "currentSurvivorDef");
        static readonly FieldInfo UserField = AccessTools.Field(typeof(CharacterSelectController), "localUser");
        /// <summary>
        /// A cloned button keeps the template's serialized listeners, so every event is replaced
        /// with an empty one before new listeners are added; otherwise clicking the clone would
        /// also run the template's actions.
        /// </summary>
        static void ResetButtonEvents(MPButton button) {
            button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            button.onSelect = new UnityEngine.Events.UnityEvent();
            button.onDeselect = new UnityEngine.Events.UnityEvent();
            button.onFindSelectableLeft = new UnityEngine.Events.UnityEvent();
            button.onFindSelectableRight = new UnityEngine.Events.UnityEvent();
            button.onDebugSelect = new UnityEngine.Events.UnityEvent();
        }
        /// <summary>
        /// Shared by all tabs; created in Initialize and unpatched and cleared in Shutdown.
        /// </summary>
        static Harmony hooks;

        CharacterSelectController controller;
        HGHeaderNavigationController navigation;
        HGHeaderNavigationController.Header header;
        MPButton templateButton;
        TMP_Text bodyFont;
        TMP_Text titleFont;
        RectTransform panel;
        UserProfile profile;
        TotemEntry totem;
        /// <summary>
        /// shown is true while the header is in the navigation list, built once BuildLayout has
        /// run, and wasOpen holds last frame's open state so an opening can be detected.
        /// </summary>
        bool shown;
        bool built;
        bool wasOpen;
        /// <summary>
        /// Last values passed to RefreshContent; UpdateTab compares against them to skip redrawing
        /// when nothing changed.
        /// </summary>
        int previousGoal;
        bool previousEquipped;
        /// <summary>
        /// Unscaled time before which a non-forced refresh is skipped.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Panel size at the last LayoutPanel call; a change of more than half a unit in either
        /// axis triggers a new layout.
        /// </summary>
        float measuredWidth;
        float measuredHeight;

        RectTransform content;
        RectTransform track;
        RectTransform trackContent;
        RectTransform details;
        ScrollRect pageScroll;
        ScrollRect trackScroll;
        Scrollbar pageScrollbar;
        TMP_Text nameText;
        TMP_Text levelText;
        TMP_Text progressTitle;
        TMP_Text progressNumbers;
        TMP_Text lifetimeText;
        TMP_Text totalBonusesText;
        TMP_Text detailTitle;
        TMP_Text detailText;
        TMP_Text artMissing;
        RawImage artwork;
        Image progressFill;
        Image detailAccent;
        MPButton equip;
        MPButton previous;
        MPButton next;
        TMP_Text equipLabel;
        RectTransform progressRail;
        TMP_Text trackTitle;
        /// <summary>
        /// Totem level for the current profile as of the last RefreshContent; SelectLevel,
        /// LevelTitle, LevelDescription and ToggleEquipped all read this cached value.
        /// </summary>
        int currentLevel;

        /// <summary>
        /// Must run before a character select controller awakes, since tabs are only attached from
        /// the Awake postfix. It registers the tab's language token and patches both Awake and
        /// ViewableTag.Refresh.
        /// </summary>
        public static void Initialize(ConfigFile config) {
            TotemUnlockNotifications.Initialize();
            LanguageAPI.Add("ROI_TOTEM_TAB", "Totem");
            hooks = new Harmony("com.examplemodder.riskofinvincible.core.totemtab");
            hooks.Patch(
                original: AccessTools.Method(typeof(CharacterSelectController), "Awake"),
                postfix: new HarmonyMethod(typeof(TotemTab), nameof(Attach))
            );
            hooks.Patch(
                original: AccessTools.Method(typeof(ViewableTag), "Refresh"),
                postfix: new HarmonyMethod(typeof(TotemUnlockOutline), "AfterRefresh")
            );
        }

        /// <summary>
        /// The scene check skips objects returned by FindObjectsOfTypeAll that are not in a loaded
        /// scene; each destroyed tab removes its own header and panel in OnDestroy before the
        /// patches are removed.
        /// </summary>
        public static void Shutdown() {
            foreach (var tab in Resources.FindObjectsOfTypeAll<TotemTab>()) {
                if (tab && tab.gameObject.scene.IsValid()) Destroy(tab);
            }
            hooks?.UnpatchSelf();
            hooks = null;
            TotemUnlockNotifications.Shutdown();
        }

        /// <summary>
        /// Harmony binds __instance to the controller whose Awake just ran; the component check
        /// keeps a second Awake from adding a duplicate tab.
        /// </summary>
        static void Attach(CharacterSelectController __instance) {
            TotemUnlockNotifications.Prepare();
            if (!__instance.GetComponent<TotemTab>()) {
                __instance.gameObject.AddComponent<TotemTab>().controller = __instance;
            }
        }

        /// <summary>
        /// refresh forces the next RefreshContent past the throttle. previousKills starts at the
        /// largest value so the first comparison differs, and selectedLevel -1 means the next level
        /// is chosen by default.
        /// </summary>
        bool refresh = true;
        ulong previousKills = ulong.MaxValue;
        int selectedLevel = -1;
        /// <summary>
        /// These arrays hold levels 0 through 50 inclusive, with 50 as mastery. The code elsewhere
        /// uses TotemProgressRules.MaximumLevel to match this length.
        /// </summary>
        readonly ViewableTag[] unlockTags = new ViewableTag[51];
        /// <summary>
        /// Same 51-entry length as unlockTags; loops elsewhere run over markers.Length and index
        /// all four arrays by level.
        /// </summary>
        readonly TotemLevelMarker[] markers = new TotemLevelMarker[51];
        readonly MPButton[] levelButtons = new MPButton[51];
        readonly TMP_Text[] levelNumbers = new TMP_Text[51];
        /// <summary>
        /// When set, the next RefreshContent scrolls the track so the current level is centered,
        /// then clears the flag.
        /// </summary>
        bool refreshTrackOnOpen = true;
        /// <summary>
        /// Default accent used until RefreshTheme supplies the survivor's color.
        /// </summary>
        Color characterColor = new Color(0.96f, 0.84f, 0.44f);
        /// <summary>
        /// Graphics of cloned template buttons that RefreshTheme recolors whenever the character
        /// color changes.
        /// </summary>
        readonly List<Graphic> themedGraphics = new List<Graphic>();

        /// <summary>
        /// Returns false while no navigation controller with both an Overview and a Loadout header
        /// exists, so UpdateTab simply retries next frame. The panel copies the Loadout root's
        /// anchors, pivot, size and position so it occupies the same area, and the header struct is
        /// only stored here; SetVisible adds it to the navigation list.
        /// </summary>
        bool CreateTab() {
            navigation = controller.GetComponentsInChildren<HGHeaderNavigationController>(true).FirstOrDefault(n =>
                n.headers.Any(h => h.headerName == "Overview") && n.headers.Any(h => h.headerName == "Loadout"));
            if (!navigation) return false;

            var loadout = navigation.headers.First(h => h.headerName == "Loadout");
            // Navigation is cleared on failure so the next frame searches again instead of using a
            // half-built tab.
            if (!loadout.headerRoot || !loadout.headerButton) { navigation = null; return false; }
            templateButton = loadout.headerButton;
            bodyFont = controller.survivorDescription;
            titleFont = loadout.tmpHeaderText;
            var template = loadout.headerRoot.GetComponent<RectTransform>();
            panel = Rect("ROI_TotemPanel", template.parent);
            panel.anchorMin = template.anchorMin;
            panel.anchorMax = template.anchorMax;
            panel.pivot = template.pivot;
            panel.sizeDelta = template.sizeDelta;
            panel.anchoredPosition = template.anchoredPosition;
            panel.gameObject.SetActive(false);

            // Inserted as the sibling right after the Loadout button so the new tab appears
            // directly after it.
            var button = Instantiate(templateButton.gameObject, templateButton.transform.parent, false);
            RegisterThemeClone(templateButton.gameObject, button);
            button.name = "ROI_TotemHeader";
            button.transform.SetSiblingIndex(templateButton.transform.GetSiblingIndex() + 1);
            var selectable = button.GetComponent<MPButton>();
            ResetButtonEvents(selectable);
            // Making the disabled color equal the normal color stops the header from dimming
            // whenever it is non-interactable.
            var selectedColors = selectable.colors;
            selectedColors.disabledColor = selectedColors.normalColor;
            selectable.colors = selectedColors;
            // The image is left enabled and the reference dropped, so the button no longer holds
            // that image to toggle.
            if (selectable is HGButton hgButton && hgButton.imageOnInteractable) {
                hgButton.imageOnInteractable.enabled = true;
                hgButton.imageOnInteractable = null;
            }
            selectable.onClick.AddListener(() => navigation.ChooseHeader(HeaderName));
            // Notification tags copied from the Loadout button are removed so the clone only shows
            // the totem notification attached next.
            foreach (var tag in button.GetComponentsInChildren<ViewableTag>(true)) Destroy(tag);
            headerNotification = TotemUnlockNotifications.Attach(button, ViewableTag.ViewableVisualStyle.Button);
            // The language controllers get the tab's own token so a language refresh does not put
            // the Loadout label back; the text is also set immediately.
            foreach (var language in button.GetComponentsInChildren<LanguageTextMeshController>(true)) language.token = "ROI_TOTEM_TAB";
            var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            text.text = Language.GetString("ROI_TOTEM_TAB");
            header = new HGHeaderNavigationController.Header {
                headerButton = selectable,
                headerName = HeaderName,
                tmpHeaderText = text,
                headerRoot = panel.gameObject,
                AreConsolePlatformsSupported = true,
                isPrimaryPlayerOnly = false
            };
            // Stays hidden until SetVisible(true) adds the header.
            button.SetActive(false);
            return true;
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so calling it every frame is cheap. Showing
        /// forces a content refresh and track recentering; the header row is marked for rebuild
        /// because its button count changed.
        /// </summary>
        void SetVisible(bool value) {
            if (shown == value) return;
            shown = value;
            if (value) {
                navigation.headers.Add(header);
                header.headerButton.gameObject.SetActive(true);
                refresh = refreshTrackOnOpen = true;
            }
            else RemoveHeader();
            LayoutRebuilder.MarkLayoutForRebuild(header.headerButton.transform.parent as RectTransform);
        }

        /// <summary>
        /// Keeps the navigation's current index pointing at the same header after removal. For
        /// headers Overview, Loadout, Totem, X with X current at index 3, removing index 2 moves
        /// the index to 2, still X; if Totem itself was current, the first header is chosen.
        /// </summary>
        void RemoveHeader() {
            if (!navigation) return;
            int index = navigation.headers.FindIndex(h => h.headerName == HeaderName);
            if (index >= 0) {
                if (navigation.currentHeaderIndex == index) navigation.ChooseFirstHeader();
                else if (navigation.currentHeaderIndex > index) navigation.currentHeaderIndex--;
                navigation.headers.RemoveAt(index);
            }
            if (panel) panel.gameObject.SetActive(false);
            if (header.headerButton) header.headerButton.gameObject.SetActive(false);
        }
        bool failed;

        /// <summary>
        /// One exception sets failed and disables the component, so a broken layout is not retried
        /// every frame.
        /// </summary>
        void LateUpdate() {
            if (failed) return;
            try { UpdateTab(); }
            catch (Exception exception) {
                failed = true;
                Debug.LogError("Totem tab disabled after a UI initialization error: " + exception);
                RemoveHeader();
                enabled = false;
            }
        }

        RoR2.UI.ViewableTag headerNotification;
        float nextHeaderStyleRefresh;

        /// <summary>
        /// Runs every frame: create the tab if needed, sync header style, track survivor and
        /// profile changes, then build, lay out and refresh the panel only while it is open.
        /// </summary>
        void UpdateTab() {
            if (!navigation && !CreateTab()) return;
            // Header style is only synced every quarter second.
            if (Time.unscaledTime >= nextHeaderStyleRefresh) {
                nextHeaderStyleRefresh = Time.unscaledTime + 0.25f;
                // Keep the header's disabled color equal to its normal color and
                // mirror the template tab's graphic color.
                var colors = templateButton.colors;
                colors.disabledColor = colors.normalColor;
                if (header.headerButton.colors != colors) header.headerButton.colors = colors;
                var sourceGraphic = templateButton.targetGraphic;
                var targetGraphic = header.headerButton.targetGraphic;
                if (sourceGraphic && targetGraphic && targetGraphic.color != sourceGraphic.color) targetGraphic.color = sourceGraphic.color;
            }
            var survivor = SurvivorField.GetValue(controller) as SurvivorDef;
            var user = UserField.GetValue(controller) as LocalUser;
            TotemEntry selected = null;
            // Totems are looked up by the survivor's body prefab name; selected stays null when
            // none is registered.
            if (survivor && survivor.bodyPrefab) TotemRegistry.TryGet(survivor.bodyPrefab.name, out selected);
            // A different survivor forces a full refresh, recentering and the default level
            // selection.
            if (totem != selected) {
                totem = selected;
                refresh = refreshTrackOnOpen = true;
                selectedLevel = -1;
            }
            // The tab is hidden when the survivor has no totem or the user has no profile, which
            // also leaves the user dereference below reachable only when user is set.
            SetVisible(totem != null && user?.userProfile != null);
            // Runs while hidden too, so the clone colors already match when the tab appears.
            RefreshTheme(survivor);
            if (!shown) return;
            // The header notification is re-pointed at the current totem's folder each frame.
            headerNotification.viewableName = TotemUnlockNotifications.FolderName(totem);
            headerNotification.Refresh();

            bool isOpen = panel.gameObject.activeInHierarchy;
            // Every opening of the panel forces a refresh and recenters the track on the current
            // level.
            if (isOpen && !wasOpen) refresh = refreshTrackOnOpen = true;
            wasOpen = isOpen;
            if (profile != user.userProfile) {
                profile = user.userProfile;
                refresh = true;
                selectedLevel = -1;
            }
            // Everything below needs the panel open.
            if (!isOpen) return;
            // The character details transition can briefly measure this child before
            // its parent finishes laying out. Building too early creates a thin,
            // unreadable panel, so wait until the inherited width is usable.
            if (panel.rect.width < 200f) return;
            // BuildLayout runs once per component and reads the totem selected at that time; later
            // totems are applied through RefreshContent.
            if (!built) {
                BuildLayout();
                built = true;
            }
            // Layout only reruns when the panel size actually changes, and a relayout forces fresh
            // content because text sizes depend on widths.
            if (Mathf.Abs(panel.rect.width - measuredWidth) > 0.5f || Mathf.Abs(panel.rect.height - measuredHeight) > 0.5f) {
                measuredWidth = panel.rect.width;
                measuredHeight = panel.rect.height;
                LayoutPanel(measuredWidth);
                refresh = true;
            }

            // Without a forced refresh, the values are polled at most every quarter second.
            if (!refresh && Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            ulong kills = totem.Kills(profile);
            int goal = totem.MasteryKills.Value;
            bool equipped = totem.Equipped(profile);
            int level = totem.Level(profile);
            // Skips redrawing when kills, goal, equipped state and level all match what was last
            // shown.
            if (!refresh && kills == previousKills && goal == previousGoal && equipped == previousEquipped && level == currentLevel) return;
            previousKills = kills;
            previousGoal = goal;
            previousEquipped = equipped;
            refresh = false;
            RefreshContent(kills, goal, equipped);
        }

        /// <summary>
        /// Re-enabling the component forces a refresh on the next update.
        /// </summary>
        void OnEnable() => refresh = true;

        /// <summary>
        /// Removes the header from navigation first so the list does not keep a destroyed button,
        /// then destroys both created objects.
        /// </summary>
        void OnDestroy() {
            RemoveHeader();
            if (header.headerButton) Destroy(header.headerButton.gameObject);
            if (panel) Destroy(panel.gameObject);
        }

        /// <summary>
        /// Parent is set without keeping world position so the new rect takes local coordinates.
        /// </summary>
        static RectTransform Rect(string name, Transform parent) {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Stretches the rect over its whole parent with no margins.
        /// </summary>
        static void Fill(RectTransform rect) {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Anchors and pivot at the parent's top-left, with y measured downward; Place(r, 16, 14,
        /// 136, 146) gives anchoredPosition (16, -14) and size 136 by 146.
        /// </summary>
        static void Place(RectTransform rect, float x, float y, float width, float height) {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Headings copy font and material from the Loadout header text and body text copies them
        /// from the survivor description, so new labels match the game's styling.
        /// </summary>
        TMP_Text Text(string name, Transform parent, float size, bool heading = false) {
            var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            var body = heading ? titleFont : bodyFont;
            label.font = body.font;
            label.fontSharedMaterial = body.fontSharedMaterial;
            label.styleSheet = body.styleSheet;
            label.fontSize = size;
            label.enableAutoSizing = false;
            label.richText = true;
            label.enableWordWrapping = true;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.color = heading ? new Color(0.89f, 0.88f, 0.78f) : new Color(0.78f, 0.80f, 0.78f);
            label.overflowMode = TextOverflowModes.Truncate;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Content-size fitting and layout participation are switched off so Place alone controls
        /// the clone's rect; the language controllers are disabled so they do not overwrite the
        /// caption.
        /// </summary>
        MPButton Button(string name, Transform parent, string caption, Action clicked, out TMP_Text label) {
            var button = Instantiate(templateButton.gameObject, parent, false);
            RegisterThemeClone(templateButton.gameObject, button);
            button.name = name;
            foreach (var tag in button.GetComponentsInChildren<ViewableTag>(true)) Destroy(tag);
            foreach (var source in button.GetComponentsInChildren<LanguageTextMeshController>(true)) source.enabled = false;
            var sizeFitter = button.GetComponent<ContentSizeFitter>();
            if (sizeFitter) sizeFitter.enabled = false;
            var layoutElement = button.GetComponent<LayoutElement>();
            if (layoutElement) layoutElement.ignoreLayout = true;
            var selectable = button.GetComponent<MPButton>();
            ResetButtonEvents(selectable);
            selectable.onClick.AddListener(() => clicked());
            selectable.interactable = true;
            label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            label.text = caption;
            label.fontSize = 19f;
            label.fontSizeMin = 16f;
            label.fontSizeMax = 19f;
            label.enableAutoSizing = true;
            label.richText = false;
            button.SetActive(true);
            return selectable;
        }

        /// <summary>
        /// Builds the whole panel hierarchy once, leaving sizes and positions of most elements to
        /// LayoutPanel.
        /// </summary>
        void BuildLayout() {
            var clip = Rect("Viewport", panel);
            Fill(clip);
            clip.offsetMax = Vector2.zero;
            clip.gameObject.AddComponent<RectMask2D>();
            // An almost invisible image that still catches raycasts, as Image does by default.
            clip.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            content = Rect("Content", clip);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, 600f);
            // The page scroll and its scrollbar are created but kept off, and UpdatePageBounds
            // keeps them off, so the page always shows from the top.
            pageScroll = panel.gameObject.AddComponent<ScrollRect>();
            pageScroll.viewport = clip;
            pageScroll.content = content;
            pageScroll.horizontal = false;
            pageScroll.vertical = false;
            pageScroll.inertia = false;
            pageScroll.enabled = false;
            pageScroll.movementType = ScrollRect.MovementType.Clamped;
            var bar = Rect("TotemPageScrollbar", panel);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = Vector2.one;
            bar.offsetMin = new Vector2(-10f, 8f);
            bar.offsetMax = new Vector2(-2f, -8f);
            bar.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.12f);
            var area = Rect("SlidingArea", bar);
            Fill(area);
            area.offsetMin = Vector2.one;
            area.offsetMax = -Vector2.one;
            var handle = Rect("Handle", area);
            Fill(handle);
            var handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(1f, 1f, 1f, 0.65f);
            pageScrollbar = bar.gameObject.AddComponent<Scrollbar>();
            pageScrollbar.direction = Scrollbar.Direction.BottomToTop;
            pageScrollbar.handleRect = handle;
            pageScrollbar.targetGraphic = handleImage;
            pageScrollbar.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            pageScroll.verticalScrollbar = pageScrollbar;
            bar.gameObject.SetActive(false);

            var art = Rect("ArtworkFrame", content);
            Place(art, 16f, 14f, 136f, 146f);
            art.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.045f, 0.05f, 0.8f);
            var image = Rect("Artwork", art);
            Fill(image);
            image.offsetMin = new Vector2(9f, 8f);
            image.offsetMax = new Vector2(-9f, -8f);
            artwork = image.gameObject.AddComponent<RawImage>();
            artwork.texture = totem.Artwork;
            artwork.raycastTarget = false;
            var aspect = image.gameObject.AddComponent<AspectRatioFitter>();
            aspect.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Aspect ratio comes from the texture's width over height; the fallback applies when
            // there is no texture.
            aspect.aspectRatio = artwork.texture ? (float)artwork.texture.width / artwork.texture.height : 0.8211382f;
            artMissing = Text("ArtworkMissing", art, 16f);
            Fill(artMissing.rectTransform);
            artMissing.text = "Artwork unavailable";
            artMissing.alignment = TextAlignmentOptions.Center;
            artMissing.gameObject.SetActive(!artwork.texture);

            nameText = Text("TotemName", content, 26f, true);
            nameText.text = totem.Name;
            nameText.enableAutoSizing = true;
            nameText.fontSizeMin = 22f;
            nameText.fontSizeMax = 26f;
            levelText = Text("TotemStatus", content, 19f);
            equip = Button("EquipTotem", content, "LOCKED", ToggleEquipped, out equipLabel);

            progressTitle = Text("ProgressTitle", content, 23f, true);
            progressNumbers = Text("ProgressNumbers", content, 17f);
            progressNumbers.alignment = TextAlignmentOptions.TopRight;
            progressRail = Rect("KillProgress", content);
            progressRail.gameObject.AddComponent<Image>().color = new Color(0.25f, 0.27f, 0.27f, 0.65f);
            var fill = Rect("Fill", progressRail);
            Fill(fill);
            progressFill = fill.gameObject.AddComponent<Image>();
            progressFill.color = characterColor;
            lifetimeText = Text("LifetimeKills", content, 18f);
            lifetimeText.enableAutoSizing = true;
            lifetimeText.fontSizeMin = 16f;
            lifetimeText.fontSizeMax = 18f;
            totalBonusesText = Text("TotalBonuses", content, 20f);
            totalBonusesText.enableAutoSizing = true;
            totalBonusesText.fontSizeMin = 18f;
            totalBonusesText.fontSizeMax = 20f;
            trackTitle = Text("TrackTitle", content, 21f, true);
            trackTitle.text = "TOTEM PROGRESSION";
            previous = Button("PreviousLevels", content, "<", () => ScrollTrack(-1f), out _);
            next = Button("NextLevels", content, ">", () => ScrollTrack(1f), out _);
            track = Rect("LevelTrack", content);
            var trackClip = Rect("Viewport", track);
            Fill(trackClip);
            trackClip.gameObject.AddComponent<Image>().color = new Color(0.025f, 0.03f, 0.035f, 0.5f);
            trackClip.gameObject.AddComponent<RectMask2D>();
            trackContent = Rect("Levels", trackClip);
            trackContent.anchorMin = new Vector2(0f, 0f);
            trackContent.anchorMax = new Vector2(0f, 1f);
            trackContent.pivot = new Vector2(0f, 0.5f);
            // One NodeSpacing slot per level plus padding: 51 × 66 + 16 = 3382 units wide.
            trackContent.sizeDelta = new Vector2(markers.Length * NodeSpacing + 16f, 0f);
            trackScroll = track.gameObject.AddComponent<TotemTrackScrollRect>();
            trackScroll.content = trackContent;
            trackScroll.viewport = trackClip;
            trackScroll.horizontal = true;
            trackScroll.vertical = false;
            trackScroll.inertia = false;
            trackScroll.movementType = ScrollRect.MovementType.Clamped;
            var rail = Rect("Rail", trackContent);
            // Rail runs from the first node's center to the last: it starts at x 33 and spans 50 ×
            // 66 = 3300 units.
            Place(rail, 33f, 37f, (markers.Length - 1) * NodeSpacing, 2f);
            rail.gameObject.AddComponent<Image>().color = new Color(0.31f, 0.33f, 0.32f);
            for (int level = 0; level < markers.Length; level++) BuildNode(level);
            // Explicit navigation chains the level buttons left and right, with the first leading
            // to the previous arrow and the last to the next arrow; up goes to the equip button
            // and down to the next arrow.
            for (int i = 0; i < levelButtons.Length; i++) {
                var selectable = levelButtons[i];
                selectable.navigation = new UnityEngine.UI.Navigation {
                    mode = UnityEngine.UI.Navigation.Mode.Explicit,
                    selectOnLeft = i > 0 ? levelButtons[i - 1] : previous,
                    selectOnRight = i < TotemProgressRules.MaximumLevel ? levelButtons[i + 1] : next,
                    selectOnUp = equip,
                    selectOnDown = next
                };
            }

            details = Rect("SelectedReward", content);
            details.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.045f, 0.05f, 0.7f);
            // A 3-unit strip down the left edge of the details box, tinted with the character
            // color.
            var accent = Rect("CharacterAccent", details);
            Fill(accent);
            accent.anchorMax = new Vector2(0f, 1f);
            accent.sizeDelta = new Vector2(3f, 0f);
            detailAccent = accent.gameObject.AddComponent<Image>();
            detailAccent.color = characterColor;
            detailAccent.raycastTarget = false;
            detailTitle = Text("SelectedLevel", details, 21f, true);
            detailTitle.enableAutoSizing = true;
            detailTitle.fontSizeMin = 18f;
            detailTitle.fontSizeMax = 21f;
            detailText = Text("SelectedRewardDescription", details, 19f);
            detailText.enableAutoSizing = true;
            detailText.fontSizeMin = 16f;
            detailText.fontSizeMax = 19f;
        }

        /// <summary>
        /// Every tenth level above zero is a milestone with a larger node and the maximum level is
        /// largest. Each node is centered in a 56-unit slot: level 10 has size 48, so x = 13 + 660
        /// + 4 = 677 and its center 701 equals 13 + 10 × 66 + 28, which CenterLevel relies on.
        /// </summary>
        void BuildNode(int level) {
            bool milestone = level > 0 && level % 10 == 0;
            float size = level == TotemProgressRules.MaximumLevel ? 56f : milestone ? 48f : 40f;
            var node = Rect("Level" + level.ToString(), trackContent);
            Place(node, 13f + level * NodeSpacing + (56f - size) * .5f, 10f + (56f - size) * .5f, size, size);
            var marker = node.gameObject.AddComponent<TotemLevelMarker>();
            marker.Level = level;
            marker.Accent = characterColor;
            markers[level] = marker;
            var number = Text("Number", node, 19f, true);
            Fill(number.rectTransform);
            number.alignment = TextAlignmentOptions.Center;
            number.text = level.ToString(System.Globalization.CultureInfo.InvariantCulture);
            levelNumbers[level] = number;
            node.gameObject.AddComponent<MPEventSystemLocator>();
            var selectable = node.gameObject.AddComponent<MPButton>();
            selectable.targetGraphic = marker;
            selectable.transition = Selectable.Transition.None;
            ResetButtonEvents(selectable);
            selectable.selectOnPointerEnter = false;
            selectable.onClick.AddListener(() => InspectLevel(level));
            // Level 0 gets no unlock notification tag, so unlockTags[0] stays null and SelectLevel
            // skips it.
            if (level > 0) unlockTags[level] = TotemUnlockNotifications.Attach(node.gameObject, ViewableTag.ViewableVisualStyle.Icon);
            levelButtons[level] = selectable;
            if (level == TotemProgressRules.MaximumLevel) {
                // The mastery caption sits below the last node on the track content, not inside
                // the node.
                var mastery = Text("Milestone", trackContent, 13f, true);
                Place(mastery.rectTransform, 4f + level * NodeSpacing, 72f, 74f, 20f);
                mastery.text = "MASTERY";
                mastery.alignment = TextAlignmentOptions.Center;
            }
        }

        /// <summary>
        /// The first column starts at x 168, right of the 136-wide artwork. progressX is the x
        /// offset of the progress column and progressWidth is that column's width.
        /// For width 800: progressX = 408, progressWidth = 376, nameWidth = 224.
        /// </summary>
        void LayoutPanel(float width) {
            float progressX = width * .5f + 8f;
            float progressWidth = width - progressX - 16f;
            float nameWidth = Mathf.Max(80f, progressX - 184f);
            Place(nameText.rectTransform, 168f, 14f, nameWidth, 64f);
            Place(levelText.rectTransform, 168f, 90f, nameWidth, 26f);
            Place(equip.transform as RectTransform, 168f, 130f, Mathf.Min(150f, nameWidth), 34f);

            // The progress title takes the left 56% of the column and the right-aligned numbers
            // the remaining 44%.
            Place(progressTitle.rectTransform, progressX, 14f, progressWidth * .56f, 32f);
            Place(progressNumbers.rectTransform, progressX + progressWidth * .56f, 21f, progressWidth * .44f, 26f);
            Place(progressRail, progressX, 56f, progressWidth, 9f);
            Place(lifetimeText.rectTransform, progressX, 79f, progressWidth, 26f);
            Place(totalBonusesText.rectTransform, progressX, 112f, progressWidth, NodeSpacing);

            Place(trackTitle.rectTransform, 16f, 186f, width - 132f, 27f);
            Place(previous.transform as RectTransform, width - 105f, 184f, 40f, 30f);
            Place(next.transform as RectTransform, width - 57f, 184f, 40f, 30f);
            Place(track, 16f, 218f, width - 32f, 94f);
            // Details keeps its current height here; LayoutDescription then sizes it to the text.
            Place(details, 16f, DetailsTop, width - 32f, Mathf.Max(1f, details.rect.height));
            LayoutDescription();
        }

        /// <summary>
        /// Sizes the details box to its text, limited to the space below DetailsTop. With a
        /// 600-unit viewport, available height is 600 − 318 − 8 = 274; if the text needs 100,
        /// height = min(274, max(76, 148)) = 148 and the text box gets 148 − 45 = 103.
        /// </summary>
        void LayoutDescription() {
            float textWidth = Mathf.Max(80f, details.rect.width - 24f);
            float availableHeight = Mathf.Max(1f, pageScroll.viewport.rect.height - DetailsTop - 8f);
            // Autosizing may have shrunk the font, so it is reset to the maximum before measuring
            // the preferred height.
            detailText.fontSize = detailText.fontSizeMax;
            float required = detailText.GetPreferredValues(detailText.text, textWidth, float.PositiveInfinity).y;
            float height = Mathf.Min(availableHeight, Mathf.Max(76f, required + 48f));
            Place(detailTitle.rectTransform, 12f, 7f, textWidth, 27f);
            Place(detailText.rectTransform, 12f, 38f, textWidth, Mathf.Max(1f, height - 45f));
            details.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            UpdatePageBounds();
        }

        /// <summary>
        /// Matches the content height to the viewport and pins it to the top, keeping page
        /// scrolling and its scrollbar off.
        /// </summary>
        void UpdatePageBounds() {
            float viewport = pageScroll.viewport.rect.height;
            if (Mathf.Abs(content.rect.height - viewport) > 0.01f) content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewport);
            content.anchoredPosition = Vector2.zero;
            pageScroll.vertical = false;
            pageScrollbar.gameObject.SetActive(false);
        }

        /// <summary>
        /// Called whenever UpdateTab detects a change; it redraws every value from the totem and
        /// profile, then reapplies the level selection.
        /// </summary>
        void RefreshContent(ulong kills, int goal, bool equipped) {
            artwork.texture = totem.Artwork;
            artwork.GetComponent<AspectRatioFitter>().aspectRatio = artwork.texture ? (float)artwork.texture.width / artwork.texture.height : 1f;
            artMissing.gameObject.SetActive(!artwork.texture);
            nameText.text = totem.Name;
            currentLevel = totem.Level(profile);
            bool unlocked = currentLevel > 0;
            levelText.text = unlocked ? equipped ? "Equipped" : "Unequipped" : "Locked";
            equip.interactable = unlocked;
            equipLabel.text = !unlocked ? "LOCKED" : equipped ? "UNEQUIP" : "EQUIP";
            // Artwork is shown at full color only when the totem is unlocked and equipped;
            // otherwise it is darkened.
            artwork.color = unlocked && equipped ? Color.white : new Color(.25f, .25f, .25f, 1f);
            bool mastered = currentLevel == TotemProgressRules.MaximumLevel;
            progressTitle.text = "LEVEL " + currentLevel + " / " + TotemProgressRules.MaximumLevel;
            // Shows kills within the current level against the kills required for the next level,
            // both with group separators.
            progressNumbers.text = mastered ? "Mastered" : TotemProgressRules.KillsIntoLevel(kills, goal).ToString("N0") + " / " + TotemProgressRules.RequiredForLevel(currentLevel + 1, goal).ToString("N0");
            // The fill stretches from the left edge to the progress fraction via its anchorMax x.
            progressFill.rectTransform.anchorMax = new Vector2(TotemProgressRules.Progress(kills, goal), 1f);
            lifetimeText.text = kills.ToString("N0") + " saved kills  •  " + goal.ToString("N0") + " to mastery";
            totalBonusesText.gameObject.SetActive(unlocked);
            totalBonusesText.text = TotalBonusDescription(currentLevel);

            // The default selection is the next level, capped at the maximum, so at level 50 it
            // stays on 50.
            if (selectedLevel < 0) selectedLevel = Mathf.Min(currentLevel + 1, TotemProgressRules.MaximumLevel);
            SelectLevel(selectedLevel);
            // Recentering happens once per opening or change, so manual track scrolling is not
            // undone by throttled refreshes.
            if (refreshTrackOnOpen) {
                CenterLevel(currentLevel);
                refreshTrackOnOpen = false;
            }
        }

        /// <summary>
        /// Returns an empty string for locked totems; otherwise it joins the primary bonus, the
        /// styled secondary bonus when not empty and the passive names when present, one per line.
        /// </summary>
        string TotalBonusDescription(int level) {
            if (level <= 0) return "";
            string description = "<b>Total bonuses</b>  " + totem.PrimaryBonus(level);
            if (totem.SecondaryBonus(level) != "")
                description += "\n<style=" + totem.SecondaryStyle + ">" + totem.SecondaryBonus(level) + "</style>";
            var passives = totem.PassiveNames(level);
            if (passives.Length > 0) description += "\n<style=cIsUtility>" + passives + "</style>";
            return description;
        }

        /// <summary>
        /// Does nothing while the tab is hidden, no totem or profile is set, or the totem is still
        /// locked; the toggle then reads the current equipped state and forces a refresh.
        /// </summary>
        void ToggleEquipped() {
            if (!shown || totem == null || profile == null || currentLevel == 0) return;
            totem.SetEquipped(profile, !totem.Equipped(profile));
            refresh = true;
        }

        /// <summary>
        /// Recomputes every marker, not just the old and new ones. Number colors use this priority:
        /// current level, then selected, then earned, then locked, so a selected current level
        /// keeps the character color.
        /// </summary>
        void SelectLevel(int level) {
            if (!shown || totem == null || profile == null || level < 0 || level > TotemProgressRules.MaximumLevel) return;
            selectedLevel = level;
            for (int value = 0; value < markers.Length; value++) {
                markers[value].Earned = value > 0 && value <= currentLevel;
                markers[value].Current = value == currentLevel;
                markers[value].Selected = value == selectedLevel;
                markers[value].SetVerticesDirty();
                levelNumbers[value].color = value == currentLevel ? characterColor
                    : value == selectedLevel ? Color.white
                    : value < currentLevel ? new Color(.9f, .92f, .92f)
                    : new Color(.49f, .51f, .5f);
                // Only levels with a tag are updated, which excludes level 0.
                if (unlockTags[value]) {
                    unlockTags[value].viewableName = TotemUnlockNotifications.LevelName(totem, value);
                    unlockTags[value].Refresh();
                }
            }
            detailTitle.text = LevelTitle(level);
            detailText.text = LevelDescription(level);
            LayoutDescription();
        }

        /// <summary>
        /// Acknowledging before selecting lets the header notification refresh reflect the cleared
        /// unlock.
        /// </summary>
        void InspectLevel(int level) {
            if (!shown || totem == null || profile == null || level < 0 || level > TotemProgressRules.MaximumLevel) return;
            TotemUnlockNotifications.Acknowledge(totem, profile, level);
            SelectLevel(level);
            headerNotification.Refresh();
        }

        /// <summary>
        /// The milestone or mastery suffix only appears up to the next level. With currentLevel 5,
        /// level 10 reads "LEVEL 10  •  Locked"; with currentLevel 9 it reads "LEVEL 10  •
        /// Milestone  •  Locked".
        /// </summary>
        string LevelTitle(int level) {
            string state = level == 0 ? "No Totem"
                : level <= currentLevel ? "Earned" : "Locked";
            string kind = level > currentLevel + 1 ? ""
                : level == TotemProgressRules.MaximumLevel ? "  •  Mastery"
                : level > 0 && level % 10 == 0 ? "  •  Milestone" : "";
            return "LEVEL " + level + kind + "  •  " + state;
        }

        /// <summary>
        /// Levels beyond the next one only show their kill requirement, so rewards are revealed one
        /// level ahead; the mastery level also appends its mastery name and description.
        /// </summary>
        string LevelDescription(int level) {
            string requirement = "Requires " + TotemProgressRules.RequiredTotal(level, totem.MasteryKills.Value).ToString("N0") + " total kills.";
            if (level == 0) return "Play " + totem.CharacterName + " to work toward " + totem.Name + ".";
            if (level > currentLevel + 1) return requirement;
            string description = totem.UpgradeText(level);
            if (level == TotemProgressRules.MaximumLevel) description += "\n<style=cIsUtility>" + totem.MasteryName + "</style>: " + totem.MasteryDescription;
            return description + "\n" + requirement;
        }

        /// <summary>
        /// Scrolls so the node's center sits in the middle of the track. With a 768-wide track over
        /// 3382 units of content, the scrollable width is 2614; level 20's center is 13 + 1320 + 28
        /// = 1361, so the position is (1361 − 384) / 2614 ≈ 0.374, clamped to 0–1.
        /// </summary>
        void CenterLevel(int level) {
            float contentWidth = Mathf.Max(1f, trackContent.rect.width - track.rect.width);
            float node = 13f + level * NodeSpacing + 28f;
            trackScroll.StopMovement();
            trackScroll.horizontalNormalizedPosition = Mathf.Clamp01((node - track.rect.width * .5f) / contentWidth);
        }

        /// <summary>
        /// Each arrow press moves by 70% of the visible width: on a 768-wide track that is 537.6
        /// units, about 0.206 of the 2614 scrollable units.
        /// </summary>
        void ScrollTrack(float direction) {
            float contentWidth = Mathf.Max(1f, trackContent.rect.width - track.rect.width);
            trackScroll.StopMovement();
            trackScroll.horizontalNormalizedPosition = Mathf.Clamp01(
                trackScroll.horizontalNormalizedPosition + direction * track.rect.width * 0.7f / contentWidth
            );
        }

        /// <summary>Tracks the graphics of a cloned template that the controller tints with the character color,
        /// falling back to the clone's button graphic, and applies the current character color to them.</summary>
        void RegisterThemeClone(GameObject source, GameObject clone) {
            // Matches source and clone components by position in their child lists, adding clone
            // graphics whose source counterpart is in the controller's primary color arrays. If
            // none matched, the clone button's target graphic is used. Every themed graphic,
            // including earlier ones, is then set to the current color.
            int initialCount = themedGraphics.Count;
            var sourceImages = source.GetComponentsInChildren<Image>(true);
            var cloneImages = clone.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < Math.Min(sourceImages.Length, cloneImages.Length); i++) {
                if (controller.primaryColorImages != null && Array.IndexOf(controller.primaryColorImages, sourceImages[i]) >= 0)
                    themedGraphics.Add(cloneImages[i]);
            }
            var sourceTexts = source.GetComponentsInChildren<TextMeshProUGUI>(true);
            var cloneTexts = clone.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < Math.Min(sourceTexts.Length, cloneTexts.Length); i++) {
                if (controller.primaryColorTexts != null && Array.IndexOf(controller.primaryColorTexts, sourceTexts[i]) >= 0)
                    themedGraphics.Add(cloneTexts[i]);
            }
            if (themedGraphics.Count == initialCount && clone.GetComponent<MPButton>() is MPButton button && button.targetGraphic)
                themedGraphics.Add(button.targetGraphic);
            foreach (var graphic in themedGraphics) if (graphic) graphic.color = characterColor;
        }

        /// <summary>
        /// The body's color is preferred, with the survivor's primary color used when the body
        /// prefab has no CharacterBody. Markers are only marked dirty when their accent changes,
        /// and any color change forces a refresh so level number colors update.
        /// </summary>
        void RefreshTheme(SurvivorDef survivor) {
            if (!survivor) return;
            var body = survivor.bodyPrefab ? survivor.bodyPrefab.GetComponent<CharacterBody>() : null;
            var color = body ? body.bodyColor : survivor.primaryColor;
            bool changed = characterColor != color;
            characterColor = color;
            foreach (var graphic in themedGraphics) if (graphic && graphic.color != color) graphic.color = color;
            if (progressFill) progressFill.color = color;
            if (detailAccent) detailAccent.color = color;
            foreach (var marker in markers) {
                if (marker && marker.Accent != color) {
                    marker.Accent = color;
                    marker.SetVerticesDirty();
                }
            }
            if (changed) refresh = true;
        }

        public TotemTab() {}
    }
}
