/*
 * Tests the "Totem" tab that the plug-in adds to the character select header bar for survivors
 * with a registered totem. The tab's panel is built only when the tab is first opened on a wide
 * enough screen. From then on it follows the totem's kill count, goal and equip state through
 * periodic refreshes. The header disappears when there is no profile or when the selected survivor
 * has no totem, and it is removed, together with its patches, when the plug-in stops. Other tests
 * check the tags on earned levels not yet viewed, the shapes and colours of the level markers, and
 * the track that moves only through its arrow buttons.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RiskOfInvincible.Totems;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RiskOfInvincible.Tests;

public class TotemTabTests
{
    const string Body = "ROI_TabTestBody";
    static readonly ConfigEntry<int> Goal = new ConfigFile(Path.Combine(TestHost.Root, "tab.cfg"), true).Bind("Totem Progression", "TabTestMasteryKills", 15000);
    static readonly Totem It = new();
    static readonly Color Accent = new(.2f, .6f, 1f, 1f);

    // The survivor's part: its totem with kills and equip state kept here.
    sealed class Totem : TotemEntry
    {
        /// <summary>
        /// The kill count is set directly by each test, so levels change without any stat plumbing.
        /// </summary>
        public ulong Count;
        public readonly HashSet<UserProfile> On = new();
        public override string Name => "Tab Totem";
        public override string CharacterName => "Tabber";
        public override string BodyName => Body;
        public override string MasteryName => "Apex";
        public override string MasteryDescription => "All in.";
        public override ConfigEntry<int> MasteryKills => Goal;
        public override Texture2D Artwork => null;
        public override BuffDef LevelBuff => null;
        public override int Level(UserProfile profile) => EarnedLevel(profile);
        public override ulong Kills(UserProfile profile) => Count;
        public override bool Equipped(UserProfile profile) => On.Contains(profile);
        public override void SetEquipped(UserProfile profile, bool equipped) { if (equipped) On.Add(profile); else On.Remove(profile); }
        public override string PrimaryBonus(int level) => "+" + level + "% damage";
        public override string SecondaryBonus(int level) => "";
        public override string UpgradeText(int level) => "Upgrade " + level;
    }

    // Survivors register their totems at their own start, before any character select screen exists.
    [ModuleInitializer]
    internal static void Register() => TotemRegistry.Register(It);

    static SurvivorDef Survivor(string body)
    {
        var def = ScriptableObject.CreateInstance<SurvivorDef>();
        def.bodyPrefab = HostStandIn.SpawnBody(body, Vector3.zero, TeamIndex.Player).gameObject;
        // The body colour is used as the fill of the current level's marker.
        def.bodyPrefab.GetComponent<CharacterBody>().bodyColor = Accent;
        return def;
    }

    static (RiskOfInvinciblePlugin, CharacterSelectController, UserProfile) Open(ulong kills)
    {
        var plugin = TestHost.Start();
        (It.Count, Goal.Value) = (kills, 15000);
        It.On.Clear();
        var profile = new UserProfile();
        var screen = UIStandIn.SpawnCharacterSelect(LocalUserManager.AddUser(profile));
        screen.SelectSurvivor(Survivor(Body));
        Engine.Step();
        return (plugin, screen, profile);
    }

    /// <summary>
    /// The third header is the one the plug-in adds, and all panel paths are resolved under its
    /// Viewport/Content.
    /// </summary>
    static Transform Panel(CharacterSelectController screen) => screen.GetComponentInChildren<HGHeaderNavigationController>().headers[2].headerRoot.transform;
    static Transform Find(Transform panel, string path) => panel.Find("Viewport/Content/" + path);
    static string Text(Transform panel, string path) => Find(panel, path).GetComponent<TMP_Text>().text;
    static Transform Node(Transform panel, int level) => Find(panel, "LevelTrack/Viewport/Levels/Level" + level);
    static void Click(Transform panel, string path) { UIStandIn.Click(Find(panel, path)); Engine.Step(); }
    static bool Tagged(Transform node) => node.GetComponent<ViewableTag>().isTagShown;

    [Fact]
    public void TotemHeaderOpensTheBuiltPanelWhichFollowsKillsAndEquipUntilShutdown()
    {
        var (plugin, screen, profile) = Open(100);
        var nav = screen.GetComponentInChildren<HGHeaderNavigationController>();
        var header = GameObject.Find("ROI_TotemHeader");
        Assert.Equal(new[] { "Overview", "Loadout", "ROI_Totem" }, nav.headers.Select(h => h.headerName));
        // The tab is inserted directly after the Loadout header button.
        Assert.Equal(nav.headers[1].headerButton.transform.GetSiblingIndex() + 1, header.transform.GetSiblingIndex());
        Assert.Equal("Totem", header.GetComponentInChildren<TMP_Text>().text);
        var panel = Panel(screen);
        Assert.False(panel.gameObject.activeSelf);
        // The panel exists but is inactive and empty until its header is clicked.
        Assert.Null(panel.Find("Viewport"));

        UIStandIn.Click(header);
        Engine.Step();
        Assert.True(panel.gameObject.activeSelf);
        Assert.False(nav.headers[1].headerRoot.activeSelf);
        Assert.Equal("Tab Totem", Text(panel, "TotemName"));
        Assert.Equal("Unequipped", Text(panel, "TotemStatus"));
        Assert.Equal("LEVEL 1 / 50", Text(panel, "ProgressTitle"));
        // 100 kills is level 1. Level 1 takes 55 kills and level 2 takes 120, so this shows 100−55
        // = 45 of the 65 kills between them.
        Assert.Equal("45 / 65", Text(panel, "ProgressNumbers"));
        Assert.Equal("100 saved kills  •  15,000 to mastery", Text(panel, "LifetimeKills"));
        Assert.Equal("<b>Total bonuses</b>  +1% damage", Text(panel, "TotalBonuses"));
        Assert.True(Find(panel, "ArtworkFrame/ArtworkMissing").gameObject.activeSelf);
        // 51 markers, one for each level from 0 to 50.
        Assert.Equal(51, Find(panel, "LevelTrack").GetComponentsInChildren<TotemLevelMarker>().Length);
        Assert.Equal("LEVEL 2  •  Locked", Text(panel, "SelectedReward/SelectedLevel"));
        Assert.Equal("Upgrade 2\nRequires 120 total kills.", Text(panel, "SelectedReward/SelectedRewardDescription"));
        // Selecting an earned node switches the reward text from the locked form to "Earned".
        UIStandIn.Click(Node(panel, 1));
        Assert.Equal("LEVEL 1  •  Earned", Text(panel, "SelectedReward/SelectedLevel"));

        Click(panel, "EquipTotem");
        Assert.Contains(profile, It.On);
        Assert.Equal("UNEQUIP", Text(panel, "EquipTotem/Text"));
        Assert.Equal("Equipped", Text(panel, "TotemStatus"));
        It.Count = 110;
        Engine.Run(0.3f);
        // Refreshes pick up kill changes: 110 gives 110−55 = 55 of 65.
        Assert.Equal("55 / 65", Text(panel, "ProgressNumbers"));
        It.On.Clear();
        Engine.Run(0.3f);
        Assert.Equal("Unequipped", Text(panel, "TotemStatus"));
        Goal.Value = 15300;
        Engine.Run(0.3f);
        // A goal of 15300 moves the thresholds to 57 and 123, so 110 kills shows 53 of 66.
        Assert.Equal("53 / 66", Text(panel, "ProgressNumbers"));

        var user = LocalUserManager.GetFirstLocalUser();
        // Without a profile the tab leaves the header list and the first header's panel is shown.
        // Restoring the profile brings the tab back.
        user.userProfile = null;
        Engine.Step();
        Assert.Equal(2, nav.headers.Count);
        Assert.False(header.activeSelf);
        Assert.True(nav.headers[0].headerRoot.activeSelf);
        user.userProfile = profile;
        Engine.Step();
        Assert.Equal(3, nav.headers.Count);
        screen.SelectSurvivor(Survivor("PlainTabBody"));
        Engine.Step();
        Assert.False(header.activeSelf || nav.headers.Count > 2);

        screen.SelectSurvivor(Survivor(Body));
        Engine.Step();
        TestHost.Stop(plugin);
        Engine.Step();
        // After shutdown the header and panel are destroyed, the header count is back to two, no
        // Harmony patch owned by the tab's id remains, and new screens get no TotemTab.
        Assert.False(header);
        Assert.False(panel);
        Assert.Equal(2, nav.headers.Count);
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners), o => o.Contains("totemtab"));
        Assert.Null(UIStandIn.SpawnCharacterSelect().GetComponent<TotemTab>());
    }

    [Fact]
    public void EarnedUnviewedLevelsAreTaggedWithShapedRingsUntilTheHighestIsInspected()
    {
        var (plugin, screen, _) = Open(1000);
        var header = GameObject.Find("ROI_TotemHeader");
        // 1000 kills earn levels 1 to 10. None of them has been viewed yet, so the header and
        // those ten nodes are tagged.
        Assert.True(Tagged(header.transform));
        UIStandIn.Click(header);
        Engine.Step();
        var panel = Panel(screen);
        Assert.All(Enumerable.Range(1, 10), level => Assert.True(Tagged(Node(panel, level))));
        Assert.False(Tagged(Node(panel, 11)));
        Canvas.ForceUpdateCanvases();
        foreach (var (level, points) in new[] { (1, 28), (10, 4) })
        {
            var ring = Node(panel, level).GetComponentInChildren<TotemUnlockOutline>();
            Assert.Equal(level, ring.Level);
            // Each ring's vertex count is twice its outline points, so level 1's ring has 28
            // points and level 10's has 4.
            Assert.Equal(2 * points, ring.GetComponent<CanvasRenderer>().vertices.Count);
        }

        UIStandIn.Click(Node(panel, 4));
        // Viewing level 4 clears only its tag. Clicking the locked level 11 clears nothing.
        UIStandIn.Click(Node(panel, 11));
        Engine.Step();
        Assert.False(Tagged(Node(panel, 4)));
        Assert.True(Tagged(Node(panel, 3)) && Tagged(Node(panel, 10)) && Tagged(header.transform));
        // Inspecting the highest earned level, 10, clears every earned tag and the header's tag.
        UIStandIn.Click(Node(panel, 10));
        Engine.Step();
        Assert.All(Enumerable.Range(1, 10), level => Assert.False(Tagged(Node(panel, level))));
        Assert.False(Tagged(header.transform));

        // 1155 kills earn level 11, which is tagged as new while level 10 stays cleared.
        It.Count = 1155;
        Engine.Run(0.3f);
        Assert.True(Tagged(Node(panel, 11)) && Tagged(header.transform));
        Assert.False(Tagged(Node(panel, 10)));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void MarkersTakeShapeAndColourAndTheTrackMovesOnlyByArrows()
    {
        var (plugin, screen, _) = Open(3000);
        // At 440 pixels wide, opening the tab does not build the panel. At 1920 it is built on the
        // next step.
        Screen.width = 440;
        UIStandIn.Click(GameObject.Find("ROI_TotemHeader"));
        Engine.Step();
        var panel = Panel(screen);
        Assert.Null(panel.Find("Viewport"));
        Screen.width = 1920;
        Engine.Step();
        Canvas.ForceUpdateCanvases();

        Vector3[] Mesh(int level) => Node(panel, level).GetComponent<CanvasRenderer>().vertices.Select(v => v.position).ToArray();
        Color Fill(int level) => Node(panel, level).GetComponent<CanvasRenderer>().vertices[1].color;
        // Marker meshes differ by level: levels 0 and 5 have 57 vertices, level 10 has 9, and
        // level 50 has 33.
        Assert.Equal(new[] { 57, 57, 9, 33 }, new[] { 0, 5, 10, 50 }.Select(l => Mesh(l).Length));
        var star = Mesh(50);
        // The top level is a star whose vertex 3 lies at 0.77 of the distance of vertex 1 from
        // vertex 0. Vertices 1 and 5 are the same distance from vertex 0.
        Assert.Equal(.77f, (star[3] - star[0]).magnitude / (star[1] - star[0]).magnitude, 3);
        Assert.Equal((star[1] - star[0]).magnitude, (star[5] - star[0]).magnitude, 3);
        // 3000 kills make level 20 the current level. It is filled with the survivor's accent
        // colour, and earlier, next and locked levels each get their own fixed fill.
        Assert.Equal(new Color32(184, 186, 173, 255), (Color32)Fill(5));
        Assert.Equal((Color32)Accent, (Color32)Fill(20));
        Assert.Equal(new Color32(240, 247, 255, 255), (Color32)Fill(21));
        Assert.Equal(new Color32(82, 87, 92, 255), (Color32)Fill(30));

        var track = Find(panel, "LevelTrack").GetComponent<ScrollRect>();
        float view = track.viewport.rect.width, span = track.content.rect.width - view;
        // The track opens centred on the current level: its centre at 13 + 20×66 + 28 = 1361
        // units, minus half the view, divided by the scrollable span.
        Assert.Equal((13f + 20 * 66f + 28f - view / 2) / span, track.horizontalNormalizedPosition, 3);
        var start = track.horizontalNormalizedPosition;
        // The mouse wheel does not move the track.
        UIStandIn.Scroll(track.viewport.gameObject, new Vector2(0f, -5f));
        Engine.Step();
        Assert.Equal(start, track.horizontalNormalizedPosition, 4);
        Click(panel, "NextLevels");
        // The next button advances by 70% of the view width. Three presses back clamp the track at
        // the start.
        Assert.Equal(start + view * .7f / span, track.horizontalNormalizedPosition, 3);
        for (var i = 0; i < 3; i++) Click(panel, "PreviousLevels");
        Assert.Equal(0f, track.horizontalNormalizedPosition, 4);
        TestHost.Stop(plugin);
    }
}
