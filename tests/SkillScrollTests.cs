/*
 * Tests how skill descriptions on the character select screen are fitted with a vertical scroll
 * view, and how survivor icons are turned into square, opaque textures. Each test starts the
 * plug-in through TestHost, builds survivors whose body GenericSkills get SkillDefs with
 * registered name and description tokens, and spawns a character select screen. It then selects
 * survivors and advances the engine before checking the layout. The scroll tests cover three
 * cases: the plug-in's own scroll host, a scroll view that the lobby scroll plugin already built,
 * and a decision made by the user's body preference. Each ends by checking that shutting the
 * plug-in down returns the screen to its unchanged form.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using R2API;
using RiskOfInvincible.Visuals;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RiskOfInvincible.Tests;

public class SkillScrollTests
{
    /// <summary>
    /// 36 characters repeated 20 times gives 720 characters, enough that one row's description
    /// cannot fit without scrolling.
    /// </summary>
    static readonly string Long = string.Concat(Enumerable.Repeat("Smashes the target into the ground. ", 20));

    /// <summary>
    /// Gives skill slot i the description descriptions[i], so the spawned body must carry at least
    /// as many GenericSkill components as descriptions are passed. The tokens are made unique by
    /// name and index, so survivors built in the same run do not overwrite each other's text.
    /// </summary>
    static SurvivorDef Survivor(string name, params string[] descriptions)
    {
        var body = HostStandIn.SpawnBody(name + "Body", Vector3.zero, TeamIndex.Player);
        var skills = body.GetComponents<GenericSkill>();
        for (var i = 0; i < descriptions.Length; i++)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = name + i + "_NAME";
            def.skillDescriptionToken = name + i + "_DESC";
            LanguageAPI.Add(def.skillNameToken, "Skill " + i);
            LanguageAPI.Add(def.skillDescriptionToken, descriptions[i]);
            // SetBaseSkill makes the screen read the new def's tokens, so each row shows "Skill i"
            // followed by the given description.
            skills[i].SetBaseSkill(def);
        }
        var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.cachedName = name;
        survivor.bodyPrefab = body.gameObject;
        return survivor;
    }

    /// <summary>
    /// Unity fills GetWorldCorners as bottom-left, top-left, top-right, bottom-right, so this
    /// returns the bottom-left corner in world space, which is used to check that a moved object
    /// did not shift on screen.
    /// </summary>
    static Vector3 Corner(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return corners[0];
    }

    /// <summary>
    /// The null-conditional returns null when no child exists at the path, which lets the tests
    /// assert that an added text block has been removed.
    /// </summary>
    static TMP_Text Text(Transform row, string path) => row.Find(path)?.GetComponent<TMP_Text>();

    [Fact]
    public void RoiSkillStripScrollsOthersStayVanillaUntilShutdown()
    {
        var plugin = TestHost.Start();
        var roi = Survivor("ROI_Scroll", Long, Long, Long, "Short.");
        var plain = Survivor("Plain", Long, Long);
        var screen = UIStandIn.SpawnCharacterSelect();
        var strip = screen.skillStripContainer;
        var home = strip.parent;
        // Captured before any survivor is chosen, so the scroll host can be checked to occupy
        // exactly the strip's original area.
        var screenRect = strip.rect;
        screen.SelectSurvivor(roi);
        // A tenth of a second of engine time gives layout and the plug-in's updates time to settle
        // before the hierarchy is inspected.
        Engine.Run(0.1f);

        // After a prefixed survivor is selected, the strip sits inside a viewport, and that
        // viewport sits inside the "ROI_SkillsScroll" host, whose ScrollRect uses the strip as its
        // content.
        var viewport = (RectTransform)strip.parent;
        var host = viewport.parent;
        var scroll = host.GetComponent<ScrollRect>();
        Assert.Equal("ROI_SkillsScroll", host.name);
        Assert.Same(strip, scroll.content);
        Assert.Equal(screenRect, ((RectTransform)host).rect);
        // One row per description: three long descriptions and one short one.
        Assert.Equal(4, strip.childCount);
        foreach (Transform row in strip)
        {
            var block = Text(row, "Inner/ROI_SkillText");
            // The added block must carry both the skill name and the description, ending with the
            // description. The original name label is disabled so that it does not draw twice.
            Assert.Contains(Text(row, "Inner/SkillDescriptionPanel/SkillName").text, block.text);
            Assert.EndsWith(Text(row, "Inner/SkillDescriptionPanel/SkillDescription").text, block.text);
            Assert.False(Text(row, "Inner/SkillDescriptionPanel/SkillName").enabled);
            Assert.False(block.isTextOverflowing);
        }
        Assert.True(strip.rect.height > viewport.rect.height);
        Assert.True(scroll.verticalScrollbar.gameObject.activeSelf);
        // A fresh list opens at the top, where the normalized vertical position is 1.
        Assert.Equal(1f, scroll.verticalNormalizedPosition, 3);
        // A negative wheel delta scrolls down, so the position drops below 0.99.
        UIStandIn.Scroll(viewport.gameObject, new Vector2(0f, -3f));
        Engine.Step();
        Assert.True(scroll.verticalNormalizedPosition < 0.99f);
        screen.SelectSurvivor(Survivor("ROI_Next", Long, Long, Long));
        Engine.Run(0.1f);
        // Changing to another scrolling survivor resets the view to the top instead of keeping the
        // old offset.
        Assert.Equal(1f, scroll.verticalNormalizedPosition, 3);

        screen.SelectSurvivor(plain);
        Engine.Run(0.1f);
        // A survivor without the prefix puts the strip back under its original parent and restores
        // the vanilla rows.
        Assert.Same(home, strip.parent);
        // Unity's bool conversion is false for a destroyed object, so this checks that the scroll
        // host was destroyed and not merely detached.
        Assert.False(host);
        Assert.True(strip.GetComponent<VerticalLayoutGroup>().enabled);
        foreach (Transform row in strip)
        {
            Assert.Null(row.Find("Inner/ROI_SkillText"));
            Assert.True(Text(row, "Inner/SkillDescriptionPanel/SkillDescription").enabled);
        }

        TestHost.Stop(plugin);
        screen.SelectSurvivor(roi);
        Engine.Run(0.1f);
        // Once the plug-in is stopped, even a prefixed survivor leaves the strip in place, and
        // newly spawned screens get no SkillDescriptionScroll.
        Assert.Same(home, strip.parent);
        Assert.Null(UIStandIn.SpawnCharacterSelect().GetComponent<SkillDescriptionScroll>());
    }

    [Fact]
    public void LobbyScrollPluginsScrollViewCarriesTheRows()
    {
        var plugin = TestHost.Start();
        // Registering this GUID in the loader's plugin table makes the lobby scroll plugin appear
        // to be installed.
        Chainloader.PluginInfos["com.KingEnderBrine.ScrollableLobbyUI"] = new PluginInfo();
        var screen = UIStandIn.SpawnCharacterSelect();
        var strip = screen.skillStripContainer;
        // Rebuilds that plugin's arrangement: a full-size ScrollRect whose content is the strip,
        // anchored and pivoted at the top, with its height fitted to its preferred size.
        var other = (RectTransform)new GameObject("LobbyScroll", typeof(RectTransform)).transform;
        other.SetParent(strip.parent, false);
        other.anchorMin = Vector2.zero;
        other.anchorMax = Vector2.one;
        other.offsetMin = other.offsetMax = Vector2.zero;
        strip.SetParent(other, false);
        strip.anchorMin = new Vector2(0f, 1f);
        strip.pivot = new Vector2(0.5f, 1f);
        strip.offsetMin = strip.offsetMax = Vector2.zero;
        strip.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var scroll = other.gameObject.AddComponent<ScrollRect>();
        scroll.content = strip;
        screen.SelectSurvivor(Survivor("ROI_Lobby", Long, Long, Long));
        Engine.Run(0.1f);

        // When that view exists, the plug-in adds no scroll host of its own and leaves the strip
        // where the other view put it.
        Assert.Null(GameObject.Find("ROI_SkillsScroll"));
        Assert.Same(other, strip.parent);
        Assert.Equal(3, strip.childCount);
        foreach (RectTransform row in strip)
        {
            var block = Text(row, "Inner/ROI_SkillText");
            Assert.False(block.isTextOverflowing);
            // Each row grows to hold its text block plus at least 28 units, so the enlarged rows
            // are what make the outer view scrollable.
            Assert.True(row.rect.height >= block.rectTransform.rect.height + 28f);
        }
        Assert.True(strip.rect.height > other.rect.height);
        Assert.Equal(1f, scroll.verticalNormalizedPosition, 3);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void BodyPreferenceDecidesShortListsPinPopoversMoveAndReturn()
    {
        var plugin = TestHost.Start();
        var user = LocalUserManager.AddUser(new UserProfile());
        var bodies = BodyCatalog.allBodyPrefabs.ToArray();
        BodyCatalog.SetBodyPrefabs(bodies.Append(new GameObject("ROI_PrefBody")).ToArray());
        NetworkUser.CreateStandIn(user).bodyIndexPreference = (BodyIndex)bodies.Length;
        var screen = UIStandIn.SpawnCharacterSelect(user);
        var strip = screen.skillStripContainer;
        // The popover is a child of the strip that layout ignores. The test checks that it follows
        // the scroll host and returns without moving on screen.
        var popover = (RectTransform)new GameObject("Popover", typeof(RectTransform)).transform;
        popover.SetParent(strip, false);
        popover.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // One step lays the popover out, so the corner recorded next is its real position.
        Engine.Step();
        var at = Corner(popover);
        // "Shown" has no prefix and one short skill, so only the body preference can cause the
        // scroll host to appear here.
        screen.SelectSurvivor(Survivor("Shown", "Short."));
        Engine.Run(0.1f);

        var scroll = strip.GetComponentInParent<ScrollRect>();
        Assert.Same(scroll.transform, popover.parent);
        Assert.Equal(at, Corner(popover));
        // A list that fits needs no scrolling: vertical scrolling and the scrollbar stay off, and
        // the strip is stretched to the viewport's height.
        Assert.False(scroll.vertical || scroll.verticalScrollbar.gameObject.activeSelf);
        Assert.Equal(scroll.viewport.rect.height, strip.rect.height);

        // Clearing the preference makes the next selection vanilla again, so the popover returns
        // to the strip at the same world corner.
        user.currentNetworkUser.bodyIndexPreference = BodyIndex.None;
        screen.SelectSurvivor(Survivor("Other", "Short."));
        Engine.Run(0.1f);
        Assert.Same(strip, popover.parent);
        Assert.Equal(at, Corner(popover));
        Assert.Null(strip.GetComponentInParent<ScrollRect>());
        // Restores the catalog so later tests do not see the extra body.
        BodyCatalog.SetBodyPrefabs(bodies);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void FillSquareCentresArtAndFillsFromNearestEdge()
    {
        // A 4×2 source shows the two rules at work: the art is centred in a 4×4 square, and the
        // empty area is filled from the nearest edge.
        var source = new Texture2D(4, 2) { name = "icon" };
        Color clear = new(0, 0, 0, 0), half = new(0, 1, 0, 128 / 255f), r = new(1, 0, 0, 1), b = new(0, 0, 1, 1);
        // Unity's SetPixels fills rows from the bottom, so row 0 is r r b clear and row 1 is r r b
        // half.
        source.SetPixels(new[] { r, r, b, clear, r, r, b, half });
        var icon = SkillIconTexture.FillSquare(source);
        // The source is destroyed, which takes effect on the next step and is checked just below.
        Engine.Step();
        Assert.False(source);
        Assert.Equal((4, 4, "icon"), (icon.width, icon.height, icon.name));
        Assert.All(icon.GetPixels32(), pixel => Assert.Equal(255, pixel.a));
        // With 2 rows centred in 4, source rows 0 and 1 land on y 1 and 2, so (1,1) is source
        // pixel (1,0).
        Assert.Equal(r, icon.GetPixel(1, 1));
        // (0,0) lies below the art and takes the colour of the nearest edge pixel, which is red.
        Assert.Equal(r, icon.GetPixel(0, 0));
        // The clear source pixel at (3,0) comes out solid blue instead of transparent, matching
        // the blue fill above the art at (3,3).
        Assert.Equal(b, icon.GetPixel(3, 1));
        Assert.Equal(b, icon.GetPixel(3, 3));
        // Index 2*4+3 is x 3, y 2, which holds the half-transparent green source pixel. It is
        // blended over blue by its alpha of 128/255 and made fully opaque.
        Assert.Equal((Color32)Color.Lerp(b, new Color(0, 1, 0, 1), 128 / 255f), icon.GetPixels32()[2 * 4 + 3]);

        var empty = new Texture2D(1, 1);
        empty.SetPixel(0, 0, clear);
        // A fully transparent icon has no edge to copy, so it becomes a fixed opaque grey.
        Assert.Equal(new Color32(32, 32, 32, 255), SkillIconTexture.FillSquare(empty).GetPixels32()[0]);
    }
}
