/*
 * Replaces the skill rows on the character select screen with single wrapped text blocks whenever
 * the selected body or survivor name starts with "ROI_", and puts back the native layout for any
 * other survivor. Harmony postfixes attach the component in Awake and, after every strip rebuild,
 * call SetManaged and mark the layout dirty. LateUpdate then does the actual layout. Without the
 * external scroll plugin, it moves the strip into a scroll view it builds itself and stacks the
 * rows by hand. With that plugin, it binds to the plugin's ScrollRect and only sets row heights
 * for the layout groups. RectState and Row record the original geometry and enabled flags, so
 * RestoreVanilla can undo every change.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RiskOfInvincible.Visuals
{
    /// <summary>
    /// Unity runs this component's LateUpdate after scripts that have a lower execution order, so
    /// the layout here is applied on top of theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(800)]
    public sealed class SkillDescriptionScroll : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of a RectTransform's parent, sibling index, anchors, pivot, size, position and
        /// scale, taken when it is constructed, so the transform can be put back later.
        /// </summary>
        private sealed class RectState
        {
            public readonly RectTransform Rect;
            private readonly Transform parent;
            private readonly int sibling;
            private readonly Vector2 min, max, pivot, size, position;
            private readonly Vector3 scale;

            public RectState(RectTransform rect)
            {
                Rect = rect;
                parent = rect.parent;
                sibling = rect.GetSiblingIndex();
                min = rect.anchorMin;
                max = rect.anchorMax;
                pivot = rect.pivot;
                size = rect.sizeDelta;
                position = rect.anchoredPosition;
                scale = rect.localScale;
            }

            /// <summary>
            /// Writes the saved layout values back. With reparent set, it first returns the
            /// transform to its saved parent and index. If the transform has been destroyed, it
            /// returns without doing anything.
            /// </summary>
            public void Restore(bool reparent = false)
            {
                if (!Rect)
                    return;
                if (reparent)
                {
                    // Passing false keeps the local values, which the lines below then overwrite
                    // with the saved ones, whatever world position the transform had under its
                    // temporary parent.
                    Rect.SetParent(parent, false);
                    Rect.SetSiblingIndex(sibling);
                }

                Rect.anchorMin = min;
                Rect.anchorMax = max;
                Rect.pivot = pivot;
                Rect.sizeDelta = size;
                Rect.anchoredPosition = position;
                Rect.localScale = scale;
            }
        }

        /// <summary>
        /// Per-skill-row state: snapshots of the row, its "Inner" child and its icon, the native
        /// title and description texts, and an added text block that replaces both.
        /// </summary>
        private sealed class Row
        {
            public readonly RectState Root, Inner, Icon;
            public readonly TMP_Text Title, Description, Block;
            private readonly bool titleEnabled, descriptionEnabled;
            private LayoutElement heightElement;
            private bool heightEnabled;
            private float minHeight, preferredHeight, flexibleHeight;
            private int layoutPriority;

            /// <summary>
            /// The enabled flags are read here, before Measure disables the texts, so Restore can
            /// return them to how they were first found.
            /// </summary>
            public Row(RectTransform rect, TMP_Text title, TMP_Text description)
            {
                Root = new RectState(rect);
                Title = title;
                Description = description;
                titleEnabled = title && title.enabled;
                descriptionEnabled = description && description.enabled;
                if (rect.Find("Inner") is RectTransform inner)
                    Inner = new RectState(inner);
                if (rect.Find("Inner/Icon") is RectTransform icon)
                    Icon = new RectState(icon);
                // A row without both texts gets no Block. The layout passes then position it
                // plainly (built-in scroll) or skip it (external scroll).
                if (!title || !description)
                    return;

                // The block goes under "Inner" when that child exists, otherwise directly under
                // the row. It copies the description's font, material, style sheet and color, so
                // it matches the native text.
                var block = NewRect("ROI_SkillText", rect.Find("Inner") ?? rect);
                var text = block.gameObject.AddComponent<TextMeshProUGUI>();
                text.font = description.font;
                text.fontSharedMaterial = description.fontSharedMaterial;
                text.styleSheet = description.styleSheet;
                text.color = description.color;
                text.fontSize = 21.15f;
                text.enableAutoSizing = false;
                text.alignment = TextAlignmentOptions.TopLeft;
                text.enableWordWrapping = true;
                text.richText = true;
                text.margin = Vector4.zero;
                text.overflowMode = TextOverflowModes.Truncate;
                text.raycastTarget = false;
                var element = block.gameObject.AddComponent<LayoutElement>();
                // ignoreLayout keeps any layout group on the parent from resizing or moving the
                // block; it is placed only through Position.
                element.ignoreLayout = true;
                Block = text;
            }

            /// <summary>
            /// Hides the native texts, writes the title (bold, size 24, in the title's own color)
            /// and the description into the block, and returns the height needed at the given
            /// width. For example, a preferred height of 73.4 gives ceil 74 plus 6, which is 80.
            /// </summary>
            public float Measure(float textWidth)
            {
                Title.enabled = Description.enabled = false;
                Block.gameObject.SetActive(true);
                var titleColor = ColorUtility.ToHtmlStringRGB(Title.color);
                Block.text = "<size=24><b><color=#" + titleColor + ">" + Title.text + "</color></b></size>\n" + Description.text;
                // An infinite height limit lets TextMeshPro report the full wrapped height instead
                // of a truncated one.
                var preferred = Block.GetPreferredValues(Block.text, textWidth, float.PositiveInfinity);
                return Mathf.Ceil(preferred.y) + 6f;
            }

            /// <summary>
            /// Forces a fixed row height for the external scroll path through a LayoutElement on
            /// the row. The first call records the element's original values, or adds an element if
            /// there is none, so Restore can undo the change.
            /// </summary>
            public void SetLayoutHeight(float height)
            {
                if (!heightElement)
                {
                    heightElement = Root.Rect.GetComponent<LayoutElement>();
                    heightEnabled = heightElement && heightElement.enabled;
                    if (!heightElement)
                        heightElement = Root.Rect.gameObject.AddComponent<LayoutElement>();
                    minHeight = heightElement.minHeight;
                    preferredHeight = heightElement.preferredHeight;
                    flexibleHeight = heightElement.flexibleHeight;
                    layoutPriority = heightElement.layoutPriority;
                }

                heightElement.enabled = true;
                // A priority of at least 1 lets this element override the height that other layout
                // components on the same object report.
                heightElement.layoutPriority = Mathf.Max(1, layoutPriority);
                heightElement.minHeight = heightElement.preferredHeight = height;
                heightElement.flexibleHeight = 0f;
                // Also sizes the rect right away, so the row has the new height before the next
                // layout rebuild.
                Root.Rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }

            /// <summary>
            /// Undoes the geometry, the LayoutElement values and the text visibility. The block is
            /// only deactivated, so a later Measure can reuse it.
            /// </summary>
            public void Restore()
            {
                Root.Restore();
                Inner?.Restore();
                Icon?.Restore();
                if (heightElement)
                {
                    heightElement.minHeight = minHeight;
                    heightElement.preferredHeight = preferredHeight;
                    heightElement.flexibleHeight = flexibleHeight;
                    heightElement.layoutPriority = layoutPriority;
                    // heightEnabled is false when SetLayoutHeight added the element itself, so
                    // that element ends up disabled.
                    heightElement.enabled = heightEnabled;
                }
                if (Title)
                    Title.enabled = titleEnabled;
                if (Description)
                    Description.enabled = descriptionEnabled;
                if (Block)
                    Block.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Static because the patches are shared by every controller; Shutdown removes them all at
        /// once.
        /// </summary>
        private static Harmony hooks;
        private RectTransform content, host, viewport;
        private ScrollRect scroll;
        private Scrollbar scrollbar;
        /// <summary>
        /// Cached per row transform and never cleared, so each row keeps the snapshot taken the
        /// first time it was laid out.
        /// </summary>
        private readonly Dictionary<RectTransform, Row> rows = new Dictionary<RectTransform, Row>();
        /// <summary>
        /// Children that ignore layout, which were moved out of the strip onto the scroll host;
        /// they are kept lowest index first.
        /// </summary>
        private readonly List<RectState> popovers = new List<RectState>();
        /// <summary>
        /// Layout groups and size fitters on the strip that were disabled while it is managed, each
        /// with its original enabled flag.
        /// </summary>
        private readonly Dictionary<Behaviour, bool> nativeLayouts = new Dictionary<Behaviour, bool>();
        private RectState contentState;
        /// <summary>
        /// dirty asks LateUpdate for a new layout. resetPosition additionally scrolls back to the
        /// top once that layout is done.
        /// </summary>
        private bool dirty = true, resetPosition = true;
        private bool managed, externalScroll;
        private string survivor;
        /// <summary>
        /// Viewport size at the last layout; a change of more than half a unit marks the layout
        /// dirty again.
        /// </summary>
        private float measuredWidth, measuredHeight;

        /// <summary>
        /// Patches CharacterSelectController: Awake attaches the component, and both rebuild
        /// methods trigger Refresh after they run.
        /// </summary>
        public static void Initialize()
        {
            hooks = new Harmony("com.examplemaker.riskofinvincible.core.skilldescriptions");
            hooks.Patch(AccessTools.Method(typeof(CharacterSelectController), "Awake"),
                postfix: new HarmonyMethod(typeof(SkillDescriptionScroll), nameof(Attach)));
            foreach (var name in new[] { "RebuildStrip", "RebuildLocal" })
                hooks.Patch(AccessTools.Method(typeof(CharacterSelectController), name),
                    postfix: new HarmonyMethod(typeof(SkillDescriptionScroll), nameof(Refresh)));
        }

        public static void Shutdown()
        {
            hooks?.UnpatchSelf();
            hooks = null;
        }

        /// <summary>
        /// Skips controllers without a skill strip and controllers that already carry the
        /// component. externalScroll is fixed here from whether a plugin with that GUID is loaded
        /// in BepInEx.
        /// </summary>
        private static void Attach(CharacterSelectController __instance)
        {
            if (!__instance.skillStripContainer
                || __instance.GetComponent<SkillDescriptionScroll>())
                return;
            var component = __instance.gameObject.AddComponent<SkillDescriptionScroll>();
            component.content = __instance.skillStripContainer;
            component.externalScroll = Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ScrollableLobbyUI");
        }

        /// <summary>
        /// The triple-underscore parameters are Harmony's way of passing the controller's private
        /// fields of those names.
        /// </summary>
        private static void Refresh(CharacterSelectController __instance, SurvivorDef ___currentSurvivorDef,
            LocalUser ___localUser)
        {
            var component = __instance.GetComponent<SkillDescriptionScroll>();
            if (!component)
                return;
            var selfUser = ___localUser?.currentNetworkUser;
            var selection = selfUser ? BodyCatalog.GetBodyPrefab(selfUser.bodyIndexPreference) : null;
            // Prefers the body prefab chosen by the local network user, then the controller's
            // current survivor, and falls back to an empty string, which never matches the prefix.
            var name = selection ? selection.name : (___currentSurvivorDef ? ___currentSurvivorDef.cachedName : "");
            component.SetManaged(name.StartsWith("ROI_", StringComparison.Ordinal), name);
            // Set after every rebuild, even when the managed state is unchanged, because the
            // rebuild may have replaced the row contents.
            component.dirty = component.resetPosition = true;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Stretches the rect over its whole parent with zero offsets.
        /// </summary>
        private static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Always records the survivor name for diagnostics, but only acts when the managed state
        /// flips. In external mode it only sets the flag, because LateUpdate binds to the existing
        /// scroll view instead.
        /// </summary>
        private void SetManaged(bool active, string name)
        {
            survivor = name;
            if (managed == active || !content)
                return;
            managed = active;
            if (!managed)
            {
                RestoreVanilla();
                return;
            }
            if (externalScroll)
                return;

            // The host takes over the strip's exact place and geometry in its parent, so the
            // scroll view occupies the same area the strip did.
            contentState = new RectState(content);
            host = NewRect("ROI_SkillsScroll", content.parent);
            host.SetSiblingIndex(content.GetSiblingIndex());
            host.anchorMin = content.anchorMin;
            host.anchorMax = content.anchorMax;
            host.pivot = content.pivot;
            host.sizeDelta = content.sizeDelta;
            host.anchoredPosition = content.anchoredPosition;
            host.localScale = content.localScale;

            // These components would fight the manual positioning in LateUpdate, so they are
            // turned off and their flags saved for RestoreVanilla.
            foreach (var behaviour in content.GetComponents<Behaviour>())
                if (behaviour is LayoutGroup || behaviour is ContentSizeFitter)
                {
                    nativeLayouts[behaviour] = behaviour.enabled;
                    behaviour.enabled = false;
                }
            // This walks backwards because reparenting removes children from content and shifts
            // the later indices. Children that ignore layout are moved onto the host with their
            // world position kept, so they stay where they were and are not clipped by the
            // viewport mask. Their states are kept lowest index first, the order they go back in.
            for (var i = content.childCount - 1; i >= 0; i--)
                if (content.GetChild(i) is RectTransform child
                    && child.GetComponent<LayoutElement>() is LayoutElement layout
                    && layout.ignoreLayout)
                {
                    popovers.Insert(0, new RectState(child));
                    child.SetParent(host, true);
                }

            // The viewport is the first child of the host, so the scrollbar added later draws
            // above it. RectMask2D clips the rows to the viewport.
            viewport = NewRect("Viewport", host);
            viewport.SetAsFirstSibling();
            Fill(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            Graphic viewportGraphic = viewport.gameObject.AddComponent<Image>();
            // The almost invisible image gives the viewport a raycast target, so drags and wheel
            // scrolls over empty space still reach the ScrollRect.
            viewportGraphic.color = new Color(0f, 0f, 0f, 0.001f);
            viewportGraphic.raycastTarget = true;

            // The strip is anchored along the top edge with a top pivot, so the content height set
            // in LateUpdate grows downward from the top of the viewport.
            content.SetParent(viewport, false);
            content.localScale = Vector3.one;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            scroll = host.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            var track = NewRect("Scrollbar", host);
            track.anchorMin = new Vector2(1f, 0f);
            track.anchorMax = Vector2.one;
            track.pivot = new Vector2(1f, .5f);
            track.sizeDelta = new Vector2(8f, 0f);
            track.anchoredPosition = Vector2.zero;
            track.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, .1f);
            var handle = NewRect("Handle", track);
            Fill(handle);
            var handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(1f, 1f, 1f, .55f);
            scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            // Navigation is turned off so controller or keyboard focus does not land on the
            // scrollbar.
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = scrollbar;
        }

        /// <summary>
        /// Restores the rows first, then (when this component built its own scroll view) the strip
        /// and the moved children to their saved parents and indices, then the disabled layout
        /// components, and finally destroys the host. In external mode only the rows are touched,
        /// and the plugin's scroll view is left in place.
        /// </summary>
        private void RestoreVanilla()
        {
            if (scroll && !externalScroll)
                scroll.enabled = false;
            foreach (var row in rows.Values)
                row.Restore();
            if (externalScroll)
            {
                if (content) LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                return;
            }
            // The strip goes back before the moved children, and those return lowest index first,
            // so each saved sibling index is valid when it is applied.
            contentState?.Restore(true);
            foreach (var state in popovers)
                state.Restore(true);
            popovers.Clear();
            foreach (var pair in nativeLayouts)
                if (pair.Key) pair.Key.enabled = pair.Value;
            nativeLayouts.Clear();
            if (host) Destroy(host.gameObject);
            host = viewport = null;
            scroll = null;
            scrollbar = null;
            // A forced rebuild lets the re-enabled layout groups lay the native rows out again
            // immediately.
            if (content)
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }

        private void OnEnable()
        {
            dirty = resetPosition = true;
        }

        /// <summary>
        /// Does nothing until the strip is managed and visible. A layout that is dirty but has a
        /// viewport under 200 by 50 is postponed, and dirty stays set, so it is retried in a later
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!managed || !content || !content.gameObject.activeInHierarchy)
                return;
            // In external mode, nothing happens until a matching scroll view has been found.
            if (externalScroll && !BindExternalScroll())
                return;
            if (!viewport)
                return;
            if (Mathf.Abs(viewport.rect.width - measuredWidth) > .5f
                || Mathf.Abs(viewport.rect.height - measuredHeight) > .5f)
                dirty = true;
            if (!dirty || viewport.rect.width < 200f || viewport.rect.height < 50f)
                return;
            dirty = false;
            measuredWidth = viewport.rect.width;
            measuredHeight = viewport.rect.height;
            if (externalScroll)
            {
                LayoutExternalRows();
                return;
            }

            // Leaves a 16 unit gap on the right edge of the viewport, where the 8 unit scrollbar
            // sits.
            viewport.offsetMax = new Vector2(-16f, 0f);

            // textWidth is the row width, leaving a 12 unit inset on each side, and y starts 12
            // units below the top. Rows are stacked with 10 units between them.
            var textWidth = viewport.rect.width - 24f;
            var y = 12f;
            var count = 0;
            var overflow = 0;
            foreach (Transform child in content)
            {
                if (!child.gameObject.activeSelf || !(child is RectTransform rect))
                    continue;
                var layout = child.GetComponent<LayoutElement>();
                if (layout && layout.ignoreLayout)
                    continue;
                // Rows are recognised from the fixed child paths of the native skill row.
                if (!rows.TryGetValue(rect, out var row))
                {
                    var title = child.Find("Inner/SkillDescriptionPanel/SkillName")?.GetComponent<TMP_Text>();
                    var description = child.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMP_Text>();
                    row = new Row(rect, title, description);
                    rows[rect] = row;
                }
                // Rows without a text block are placed at the current y with zero height and do
                // not advance y.
                if (!row.Block)
                {
                    Position(rect, 12f, y, textWidth, 0f);
                    continue;
                }
                const float iconSize = 56f;
                const float leftInset = 12f;
                const float gap = 32f;
                const float right = 68f;
                const float rowPadding = 28f;
                // Example: a viewport width of 600 gives textWidth 576 and blockWidth 576 - 56 -
                // 32 - 68 = 420, never less than 80.
                var blockWidth = Mathf.Max(80f, textWidth - iconSize - gap - right);
                var measured = row.Measure(blockWidth);
                // Rows are at least 88 tall. A measured text height of 80 gives 108, and y then
                // advances by 118.
                var rowHeight = Mathf.Max(88f, measured + rowPadding);
                Position(rect, leftInset, y, textWidth, rowHeight);
                Position(row.Block.rectTransform, iconSize + gap, 12f, blockWidth, measured);
                if (row.Icon != null)
                    Position(row.Icon.Rect, 8f, 12f, iconSize, iconSize);
                // The mesh is rebuilt now, so isTextOverflowing reflects the new size and text;
                // this count only goes to the diagnostics line.
                row.Block.ForceMeshUpdate();
                if (row.Block.isTextOverflowing)
                    overflow++;
                y += rowHeight + 10f;
                count++;
            }

            // The final y already includes the trailing 10 unit gap; the content is never shorter
            // than 24.
            var contentHeight = Mathf.Max(24f, y + 2f);
            // Scrolling and the scrollbar are enabled only when the content is more than one unit
            // taller than the viewport.
            var needsScroll = contentHeight > viewport.rect.height + 1f;
            scrollbar.gameObject.SetActive(needsScroll);
            scroll.vertical = needsScroll;
            // The content is at least as tall as the viewport, so clamped scrolling has nothing to
            // move when everything fits.
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(contentHeight, viewport.rect.height));
            if (resetPosition)
            {
                scroll.StopMovement();
                scroll.verticalNormalizedPosition = 1f;
                resetPosition = false;
            }
            Core.CoreDiagnostics.Record("SKILL_TEXT_LAYOUT survivor=" + survivor +
                " rows=" + count + " content=" + contentHeight +
                " viewport=" + viewport.rect.height + " textOverflow=" + overflow +
                " scroll=" + needsScroll);
        }

        /// <summary>
        /// Searches the ScrollRects above the strip, inactive ones included, for one whose content
        /// is the strip or one of its ancestors. Its viewport, or its own transform when none is
        /// set, becomes the measured viewport.
        /// </summary>
        private bool BindExternalScroll()
        {
            if (scroll && viewport)
                return true;
            foreach (var candidate in content.GetComponentsInParent<ScrollRect>(true))
            {
                if (!candidate.content || (candidate.content != content
                    && !content.IsChildOf(candidate.content)))
                    continue;
                scroll = candidate;
                viewport = candidate.viewport ? candidate.viewport : candidate.transform as RectTransform;
                dirty = true;
                // The RectTransform converts to false when it is destroyed or null, so binding
                // succeeds only with a live viewport.
                return viewport;
            }
            return false;
        }

        /// <summary>
        /// In external mode, the first rebuild gives every row its current width. Each row then
        /// gets a fixed height through its LayoutElement, and a second rebuild lets the plugin's
        /// layout groups stack the rows at those heights.
        /// </summary>
        private void LayoutExternalRows()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            var count = 0;
            var overflow = 0;
            foreach (Transform child in content)
            {
                if (!child.gameObject.activeSelf || !(child is RectTransform rect))
                    continue;
                var layout = child.GetComponent<LayoutElement>();
                if (layout && layout.ignoreLayout)
                    continue;
                if (!rows.TryGetValue(rect, out var row))
                {
                    var title = child.Find("Inner/SkillDescriptionPanel/SkillName")?.GetComponent<TMP_Text>();
                    var description = child.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMP_Text>();
                    row = new Row(rect, title, description);
                    rows[rect] = row;
                }
                if (!row.Block)
                    continue;

                // Inner is stretched over the whole row, so the block and icon positions are
                // relative to the full row height.
                if (row.Inner != null)
                    Fill(row.Inner.Rect);
                const float iconSize = 56f;
                const float gap = 32f;
                const float rowPadding = 28f;
                // Example: a row width of 500 gives a block width of 388. Rows here are at least
                // 96 tall.
                var blockWidth = Mathf.Max(80f, rect.rect.width - 112f);
                var measured = row.Measure(blockWidth);
                row.SetLayoutHeight(Mathf.Max(96f, measured + rowPadding));
                Position(row.Block.rectTransform, iconSize + gap, 12f, blockWidth, measured);
                if (row.Icon != null)
                    Position(row.Icon.Rect, 12f, 12f, iconSize, iconSize);
                row.Block.ForceMeshUpdate();
                if (row.Block.isTextOverflowing)
                    overflow++;
                count++;
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            if (resetPosition)
            {
                scroll.StopMovement();
                scroll.verticalNormalizedPosition = 1f;
                resetPosition = false;
            }
            Core.CoreDiagnostics.Record("SKILL_TEXT_LAYOUT owner=ScrollableLobbyUI survivor=" + survivor +
                " rows=" + count + " content=" + content.rect.height +
                " viewport=" + viewport.rect.height + " textOverflow=" + overflow);
        }

        /// <summary>
        /// Anchors and pivots the rect at its parent's top-left corner and places it left units
        /// right and top units down, with the given size.
        /// </summary>
        private static void Position(RectTransform rect, float left, float top, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(left, -top);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
