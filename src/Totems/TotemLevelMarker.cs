/*
 * Draws a level marker as a filled polygon ring. It adds a center vertex in the inner color, then,
 * for each point, an outer vertex in the fill color and an inner vertex inset by the stroke width.
 * Colors come from the Selected, Current and Earned flags, in that priority.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RiskOfInvincible.Totems;

public sealed class TotemLevelMarker : MaskableGraphic
{
    public int Level;
    public bool Earned;
    public bool Current;
    public bool Selected;
    public Color Accent = new(.96f,.84f,.44f);
    /// <summary>
    /// The maximum level gets 16 points, every tenth level a 4-sided square, and all others, level
    /// 0 included, a 28-sided near-circle.
    /// </summary>
    public static int Sides(int level) => level==TotemProgressRules.MaximumLevel?16:(level>0 && level%10==0?4:28);
    public static float RadiusRatio(int level,int point)
        => level==TotemProgressRules.MaximumLevel && point%2==1 ? .77f : 1f;
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear(); int n=Sides(Level);
        float radius=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height)*.48f;
        Vector2 c=rectTransform.rect.center;
        // Stars, squares, and circles share one shape generator.
        Color fill=Selected ? new(.94f,.97f,1f) : Current ? Accent : Earned ? new(.72f,.73f,.68f) : new(.32f,.34f,.36f);
        Color inner=Earned ? new(.21f,.23f,.22f) : new(.045f,.05f,.055f);
        if(Selected)
            inner=Color.Lerp(inner,Accent,.25f);
        float width=Selected ? 3.5f : Current ? 3f : 1.5f;
        mesh.AddVert(c,inner,Vector2.zero);
        for(int i=0;i<n;i++)
        {
            float a=Mathf.PI*.5f+i*Mathf.PI*2f/n;
            Vector2 u=new(Mathf.Cos(a),Mathf.Sin(a));
            float r=radius*RadiusRatio(Level,i);
            mesh.AddVert(c+u*r,fill,Vector2.zero);
            mesh.AddVert(c+u*(r-width),inner,Vector2.zero);
        }
        for(int i=0;i<n;i++)
        {
            int outer=1+i*2,next=1+((i+1)%n)*2;
            mesh.AddTriangle(outer,next,next+1);
            mesh.AddTriangle(outer,next+1,outer+1);
            mesh.AddTriangle(0,outer+1,next+1);
        }
    }
}
