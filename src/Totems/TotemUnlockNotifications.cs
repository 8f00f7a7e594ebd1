/*
 * Registers viewables-catalog nodes so each Totem level shows the game's native unviewed badge
 * once it is earned, until it is acknowledged. Prepare builds a root node once, with one folder
 * per registered Totem and level nodes 1 through 50. Each node's badge predicate checks the active
 * flag, the profile's earned level and its viewed state. Attach adds a ViewableTag that never
 * marks itself viewed, so badges clear only through Acknowledge. LabCheck exercises this against
 * unsaved profiles and throws at the first failed expectation.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Stats;
using RoR2.UI;
using Object=UnityEngine.Object;

namespace RiskOfInvincible.Totems;

public static class TotemUnlockNotifications
{
    // Native ViewableTag owns profile reads and unviewed badges. Populating one
    // hidden child per level avoids a single-target flag that opening a later
    // level would otherwise clear for every higher level.
    private static readonly Dictionary<string,ViewablesCatalog.Node[]> levels=new();
    private static readonly Dictionary<string,ViewablesCatalog.Node> folders=new();
    private static bool active;

    public static void Initialize()
    {
        active=true;
    }

    public static void Prepare()
    {
        // Later calls return early because the level table is already filled, so the nodes are
        // added to the catalog only once.
        if(levels.Count>0) return;
        ViewablesCatalog.Node root=new("RiskOfInvincibleTotems",true,null);
        foreach(TotemEntry entry in TotemRegistry.Entries)
        {
            ViewablesCatalog.Node folder=new(entry.BodyName,true,root);
            // Index 0 stays null so that the array index equals the level, which runs from 1 to
            // 50.
            ViewablesCatalog.Node[] ownLevels=new ViewablesCatalog.Node[51];
            for(int level=1;level<ownLevels.Length;level++)
            {
                // Each predicate captures its own copy; the for variable is shared, so without the
                // copy every node would test level 51.
                int nodeLevel=level;
                ViewablesCatalog.Node node=new("Level"+level,false,folder);
                node.shouldShowUnviewed=profile=>active && profile!=null && nodeLevel<=entry.EarnedLevel(profile) && !profile.HasViewedViewable(node.fullName);
                ownLevels[level]=node;
            }
            levels.Add(entry.BodyName,ownLevels);
            folders.Add(entry.BodyName,folder);
        }
        ViewablesCatalog.AddNodeToRoot(root);
    }

    public static void Shutdown()
    {
        active=false;
    }

    public static string FolderName(TotemEntry entry)
    {
        return folders[entry.BodyName].fullName;
    }

    public static string LevelName(TotemEntry entry,int level)
    {
        return levels[entry.BodyName][level].fullName;
    }

    public static ViewableTag Attach(UnityEngine.GameObject owner,ViewableTag.ViewableVisualStyle style)
    {
        ViewableTag tag=owner.AddComponent<ViewableTag>();
        tag.markAsViewedOnHover=tag.markAsViewedOnClick=tag.markAsViewedOnDisable=false;
        tag.viewableVisualStyle=style;
        return tag;
    }

    public static void Acknowledge(TotemEntry entry,UserProfile profile,int clickedLevel)
    {
        if(entry==null || profile==null) return;
        int earned=entry.EarnedLevel(profile);
        // Zero and not-yet-earned levels are ignored, so nothing is marked viewed before its badge
        // could show.
        if(clickedLevel<=0 || clickedLevel>earned) return;
        // Clicking the highest earned level acknowledges every level through
        // it so none can reappear after the UI closes.
        int first=clickedLevel==earned ? 1 : clickedLevel;
        for(int level=first;level<=clickedLevel;level++)
            profile.MarkViewableAsViewed(LevelName(entry,level));
    }

    public static string LabCheck()
    {
        int checks=0;
        void Check(bool condition)
        {
            if(!condition) throw new InvalidOperationException("Totem unlock notification fixture failed at check "+checks);
            checks++;
        }
        foreach(TotemEntry entry in TotemRegistry.Entries)
        {
            UserProfile profile=new(){canSave=false,statSheet=StatSheet.New()};
            StatDef kills=PerBodyStatDef.killsAs.FindStatDef(entry.BodyName);
            Check(kills!=null);
            // Seeds the profile with exactly enough kills for level 12, so badges show up to 12
            // and none above it.
            profile.statSheet.PushStatValue(kills,TotemProgressRules.RequiredTotal(12,entry.MasteryKills!.Value));
            Func<int,bool> showsBadge=level=>levels[entry.BodyName][level].shouldShowUnviewed(profile);
            Check(showsBadge(1) && showsBadge(10) && showsBadge(12) && !showsBadge(13) && !showsBadge(50));
            Acknowledge(entry,profile,10);
            Check(!showsBadge(10) && showsBadge(9) && showsBadge(11) && showsBadge(12));
            Acknowledge(entry,profile,0);
            Acknowledge(entry,profile,50);
            Check(!profile.HasViewedViewable(LevelName(entry,50)) && showsBadge(12));
            Acknowledge(entry,profile,12);
            for(int level=1;level<=12;level++)
                Check(!showsBadge(level));
            Check(!profile.HasViewedViewable(LevelName(entry,13)));
            profile.statSheet.PushStatValue(kills,TotemProgressRules.RequiredForLevel(13,entry.MasteryKills.Value));
            // After the extra kills, the profile reaches level 13; only the new level badges,
            // since levels 1 to 12 stay viewed.
            Check(showsBadge(13) && !showsBadge(12));
            UserProfile freshProfile=new(){canSave=false,statSheet=StatSheet.New()};
            freshProfile.statSheet.PushStatValue(kills,TotemProgressRules.RequiredTotal(12,entry.MasteryKills.Value));
            // A second profile with the same progress but no views still shows badge 10, so viewed
            // state is kept per profile.
            Check(levels[entry.BodyName][10].shouldShowUnviewed(freshProfile));
        }
        return "TOTEM_UNLOCK_NOTIFICATIONS_PASS "+checks+" native-profile checks across all six Totems";
    }
}
