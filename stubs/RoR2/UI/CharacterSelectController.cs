// Stand-in for the game's character select screen (not the game's code): CharacterSelectController with its patched
// Awake / RebuildLocal / RebuildStrip, and UIStandIn, which builds the screen the way the game's prefab is laid out and
// sends pointer events to UI objects for tests.
using System.Runtime.CompilerServices;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class CharacterSelectController : MonoBehaviour
    {
        public RectTransform skillStripContainer;
        public TextMeshProUGUI survivorName;
        public TextMeshProUGUI survivorDescription;
        public Image[] primaryColorImages = System.Array.Empty<Image>();
        public TextMeshProUGUI[] primaryColorTexts = System.Array.Empty<TextMeshProUGUI>();
        SurvivorDef currentSurvivorDef;
        LocalUser localUser;
        MPEventSystemLocator eventSystemLocator;
        SurvivorDef pendingSurvivorDef;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake()
        {
            eventSystemLocator = GetComponent<MPEventSystemLocator>();
            FindLocalUser();
        }

        void FindLocalUser()
        {
            var system = eventSystemLocator ? eventSystemLocator.eventSystem : null;
            localUser = system && system.localUser != null ? system.localUser : LocalUserManager.GetFirstLocalUser();
        }

        // Picks the survivor shown by the screen (the game does this from the local player's body preference).
        public void SelectSurvivor(SurvivorDef survivorDef) => pendingSurvivorDef = survivorDef;

        void Update()
        {
            if (localUser == null) FindLocalUser();
            if (pendingSurvivorDef && pendingSurvivorDef != currentSurvivorDef)
            {
                currentSurvivorDef = pendingSurvivorDef;
                RebuildLocal();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RebuildLocal()
        {
            var survivor = currentSurvivorDef;
            if (survivorName) survivorName.text = survivor ? Language.GetString(survivor.displayNameToken) : "";
            if (survivorDescription) survivorDescription.text = survivor ? Language.GetString(survivor.descriptionToken) : "";
            if (survivor)
            {
                foreach (var image in primaryColorImages) if (image) image.color = survivor.primaryColor;
                foreach (var text in primaryColorTexts) if (text) text.color = survivor.primaryColor;
            }
            RebuildStrip();
        }

        // One strip per skill of the survivor's body: Inner/Icon and Inner/SkillDescriptionPanel/{SkillName, SkillDescription}.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RebuildStrip()
        {
            if (!skillStripContainer) return;
            for (int i = skillStripContainer.childCount - 1; i >= 0; i--)
            {
                var child = skillStripContainer.GetChild(i);
                var layout = child.GetComponent<LayoutElement>();
                if (layout && layout.ignoreLayout) continue;
                DestroyImmediate(child.gameObject);
            }
            var body = currentSurvivorDef ? currentSurvivorDef.bodyPrefab : null;
            if (body)
                foreach (var skill in body.GetComponents<GenericSkill>())
                {
                    if (!skill || !skill.skillDef) continue;
                    var row = UIStandIn.NewRect("SkillStrip", skillStripContainer);
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 96f;
                    var inner = UIStandIn.NewRect("Inner", row);
                    UIStandIn.Fill(inner);
                    var icon = UIStandIn.NewRect("Icon", inner);
                    UIStandIn.Place(icon, 12f, 12f, 56f, 56f);
                    icon.gameObject.AddComponent<Image>().sprite = skill.icon;
                    var panel = UIStandIn.NewRect("SkillDescriptionPanel", inner);
                    UIStandIn.Fill(panel);
                    panel.offsetMin = new Vector2(88f, 0f);
                    var title = UIStandIn.Label("SkillName", panel, Language.GetString(skill.skillNameToken), 24f);
                    UIStandIn.Place(title.rectTransform, 0f, 8f, 400f, 30f);
                    var description = UIStandIn.Label("SkillDescription", panel, Language.GetString(skill.skillDescriptionToken), 20f);
                    UIStandIn.Place(description.rectTransform, 0f, 40f, 400f, 48f);
                }
            LayoutRebuilder.MarkLayoutForRebuild(skillStripContainer);
        }
    }

    public static class UIStandIn
    {
        internal static RectTransform NewRect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        // Top-left anchored placement with y measured downward.
        internal static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        internal static HGTextMeshProUGUI Label(string name, Transform parent, string text, float size)
        {
            var label = NewRect(name, parent).gameObject.AddComponent<HGTextMeshProUGUI>();
            label.fontSize = size;
            label.text = text;
            return label;
        }

        static HGHeaderNavigationController.Header Header(HGHeaderNavigationController nav, Transform row, Transform panels, string name, string token)
        {
            var button = NewRect(name + "Header", row);
            button.gameObject.AddComponent<MPEventSystemLocator>();
            var image = button.gameObject.AddComponent<Image>();
            button.gameObject.AddComponent<LayoutElement>().preferredWidth = 200f;
            var glow = NewRect("Glow", button);
            Fill(glow);
            var hg = button.gameObject.AddComponent<HGButton>();
            hg.targetGraphic = image;
            hg.imageOnInteractable = glow.gameObject.AddComponent<Image>();
            var caption = Label("Text", button, Language.GetString(token), 24f);
            Fill(caption.rectTransform);
            caption.gameObject.AddComponent<LanguageTextMeshController>().token = token;
            hg.onClick.AddPersistentListener(() => nav.ChooseHeaderByButton(hg));
            var root = NewRect(name, panels);
            Fill(root);
            return new HGHeaderNavigationController.Header { headerButton = hg, headerName = name, tmpHeaderText = caption, headerRoot = root.gameObject, AreConsolePlatformsSupported = true };
        }

        // Builds a character select screen as the game's prefab is laid out (a screen canvas with the survivor panel, an
        // "Overview" / "Loadout" header navigation, the description and the skill strip container), then activates it,
        // which runs CharacterSelectController.Awake. Call SelectSurvivor on the result and step frames.
        public static CharacterSelectController SpawnCharacterSelect(LocalUser localUser = null)
        {
            var systemObject = new GameObject("MPEventSystem");
            var system = systemObject.AddComponent<MPEventSystem>();
            system.localUser = localUser ?? LocalUserManager.GetFirstLocalUser();

            var canvasObject = new GameObject("CharacterSelectUI", typeof(RectTransform));
            canvasObject.SetActive(false);
            canvasObject.AddComponent<Canvas>();
            canvasObject.AddComponent<MPEventSystemLocator>();
            var canvasRect = (RectTransform)canvasObject.transform;

            var info = NewRect("SurvivorInfoPanel", canvasRect);
            info.anchorMin = new Vector2(0.5f, 0f); info.anchorMax = Vector2.one;
            info.offsetMin = new Vector2(0f, 40f); info.offsetMax = new Vector2(-40f, -40f);
            var nav = info.gameObject.AddComponent<HGHeaderNavigationController>();
            var name = Label("SurvivorName", info, "", 36f);
            Place(name.rectTransform, 0f, 0f, 600f, 44f);
            var row = NewRect("HeaderContainer", info);
            row.anchorMin = new Vector2(0f, 1f); row.anchorMax = Vector2.one; row.pivot = new Vector2(0.5f, 1f);
            row.anchoredPosition = new Vector2(0f, -50f); row.sizeDelta = new Vector2(0f, 48f);
            var rowLayout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            rowLayout.childForceExpandWidth = false;
            rowLayout.spacing = 8f;
            var panels = NewRect("Panels", info);
            Fill(panels);
            panels.offsetMax = new Vector2(0f, -106f);
            var overview = Header(nav, row, panels, "Overview", "LOADOUT_OVERVIEW");
            var loadout = Header(nav, row, panels, "Loadout", "LOADOUT_HEADER");
            nav.headers.Add(overview);
            nav.headers.Add(loadout);

            var description = Label("SurvivorDescription", overview.headerRoot.transform, "", 20f);
            description.enableWordWrapping = true;
            Place(description.rectTransform, 0f, 0f, 600f, 160f);
            var strip = NewRect("SkillStripContainer", overview.headerRoot.transform);
            Fill(strip);
            strip.offsetMax = new Vector2(0f, -170f);
            var stripLayout = strip.gameObject.AddComponent<VerticalLayoutGroup>();
            stripLayout.childForceExpandHeight = false;
            stripLayout.spacing = 10f;

            var controller = canvasObject.AddComponent<CharacterSelectController>();
            controller.skillStripContainer = strip;
            controller.survivorName = name;
            controller.survivorDescription = description;
            controller.primaryColorImages = new[] { (Image)overview.headerButton.targetGraphic, (Image)loadout.headerButton.targetGraphic };
            controller.primaryColorTexts = new TextMeshProUGUI[] { name };
            canvasObject.SetActive(true);
            nav.RebuildHeaders();
            return controller;
        }

        static PointerEventData Pointer(GameObject target) => new(EventSystem.current) { pointerEnter = target, pointerPress = target, button = PointerEventData.InputButton.Left, eligibleForClick = true };

        // Sends enter, down, up and click to the object (as a mouse click on it does) and returns whether anything handled the click.
        public static bool Click(GameObject target)
        {
            var data = Pointer(target);
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerUpHandler);
            return ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler) != null;
        }
        public static bool Click(Component target) => Click(target.gameObject);

        // A mouse-wheel turn over the object: positive y scrolls up, as Unity reports it.
        public static bool Scroll(GameObject target, Vector2 scrollDelta)
        {
            var data = Pointer(target);
            data.scrollDelta = scrollDelta;
            return ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.scrollHandler) != null;
        }
    }
}
