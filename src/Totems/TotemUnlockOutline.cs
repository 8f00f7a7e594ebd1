using System.Reflection;
using HarmonyLib;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RiskOfInvincible.Totems;

/// <summary>
/// Draws a shaped ring in place of ViewableTag's native badge decoration on a level marker.
/// </summary>
public sealed class TotemUnlockOutline : MaskableGraphic
{
    /// <summary>
    /// Reads the private field holding the badge object spawned by ViewableTag.
    /// </summary>
    private static readonly FieldInfo TagInstanceField=AccessTools.Field(typeof(ViewableTag),"tagInstance");
    private Graphic nativeTint;
    public int Level;

    /// <summary>
    /// Harmony postfix. It only acts on tags attached to a TotemLevelMarker, and it returns early
    /// once an outline exists so repeated refreshes never stack rings.
    /// </summary>
    public static void AfterRefresh(ViewableTag __instance)
    {
        TotemLevelMarker marker=__instance.GetComponent<TotemLevelMarker>();
        if(!marker) return;
        GameObject native=TagInstanceField.GetValue(__instance) as GameObject;
        if(!native || native.GetComponentInChildren<TotemUnlockOutline>(true)) return;
        // ViewableTag also tints each tier image; do not preserve that native
        // outline. Match a visible tint and hide the stale highlight.
        Graphic[] decor=native.GetComponentsInChildren<Graphic>(true);
        Graphic tint=null;
        foreach(Graphic graphic in decor)
        {
            // Only the first graphic that is active in the hierarchy supplies the colour; every
            // graphic is hidden either way.
            if(!tint && graphic.gameObject.activeInHierarchy)
                tint=graphic;
            graphic.enabled=false;
        }
        RectTransform parent=native.GetComponent<RectTransform>();
        if(!parent) return;
        // Stretches the native badge to the marker's full bounds so the ring lines up with the
        // marker shape.
        parent.anchorMin=Vector2.zero; parent.anchorMax=Vector2.one; parent.offsetMin=parent.offsetMax=Vector2.zero;
        GameObject child=new("TotemShapedUnlock",typeof(RectTransform));
        RectTransform rect=child.GetComponent<RectTransform>();
        rect.SetParent(parent,false);
        rect.anchorMin=Vector2.zero; rect.anchorMax=Vector2.one; rect.offsetMin=rect.offsetMax=Vector2.zero;
        TotemUnlockOutline outline=child.AddComponent<TotemUnlockOutline>();
        // raycastTarget is off so clicks reach the marker underneath.
        outline.Level=marker.Level; outline.nativeTint=tint; outline.raycastTarget=false;
        // Falls back to this colour when no visible native graphic was found.
        outline.color=tint ? tint.color : new(1f,.85f,.2f);
        outline.SetVerticesDirty();
    }

    private void LateUpdate()
    {
        // Native styles tint decorations after open; preserve available-vs-earned
        // color by following the visible fill rather than a generic default.
        if(nativeTint && color!=nativeTint.color)
            color=nativeTint.color;
    }
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear(); int n=TotemLevelMarker.Sides(Level);
        float radius=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height)*.48f;
        Vector2 c=rectTransform.rect.center;
        for(int i=0;i<n;i++)
        {
            float a=Mathf.PI*.5f+i*Mathf.PI*2f/n;
            Vector2 u=new(Mathf.Cos(a),Mathf.Sin(a));
            // Keep the stroke outside/underneath; an inset ring can visually
            // delete thick points or destroy the square's chamfered shape.
            float ringRadius=radius*TotemLevelMarker.RadiusRatio(Level,i);
            // The ring spans from 0.5 to 3 pixels outside the marker edge, following the same
            // per-point radius ratio as the marker.
            mesh.AddVert(c+u*(ringRadius+3f),color,Vector2.zero);
            mesh.AddVert(c+u*(ringRadius+.5f),color,Vector2.zero);
        }
        for(int i=0;i<n;i++)
        {
            // There is no centre vertex here, so pairs start at index 0 rather than 1.
            int outer=i*2,next=((i+1)%n)*2;
            mesh.AddTriangle(outer,next,next+1);
            mesh.AddTriangle(outer,next+1,outer+1);
        }
    }
}
