/*
 * Builds scene objects for energy effects from the style's palette and materials: a procedural
 * fan-shaped plume mesh, mesh objects, local-space lines, particle emitters and trails. Colours
 * are copied into each gradient when it is built, so later palette changes don't touch existing
 * objects.
 */
using RoR2;
using System.Linq;
using UnityEngine;
namespace RiskOfInvincible.Visuals;

/// <summary>The meshes, lines, particle emitters and trails that the style's
///          palette and materials are applied to.</summary>
public sealed class EnergyPrimitives
{
    readonly EnergyVfxStyle style;
    /// <summary>
    /// PlumeMesh stays null until LoadGeometry runs.
    /// </summary>
    public Mesh? FistMesh, PlumeMesh;

    public EnergyPrimitives(EnergyVfxStyle style) => this.style = style;

    public void LoadGeometry()
    {
        // Outer-edge depths for nine slices across the plume; their alternation gives the forked
        // outline.
        float[] slices = { 0.75f, 1.05f, 0.67f, 0.96f, 0.65f, 1.12f, 0.67f, 0.94f, 0.78f };
        var vertices = new Vector3[slices.Length * 3];var uvs=new Vector2[vertices.Length];var indices=new int[(slices.Length-1)*12];
        for(int slice=0;slice<slices.Length;slice++)
        {
            // Spreads the slices from u = -1 to 1, so slice 4 sits at u = 0.
            float u=slice/(float)(slices.Length-1)*2f-1f;
            // Each slice has three vertices in the y = 0 plane: inner on a curve (z 0 at the
            // centre, 0.2 at the ends), middle at z 0.45, outer at the slice depth.
            vertices[slice*3]=new Vector3(u*0.6f,0f,0.2f*(1f-Mathf.Sqrt(Mathf.Max(0f,1f-u*u))));
            vertices[slice*3+1]=new Vector3(u,0f,0.45f);
            vertices[slice*3+2]=new Vector3(u*1.15f,0f,slices[slice]);
            // UV x runs 0 to 1 across the plume; UV y is 0, 0.5 and 1 from inner to outer.
            for(int vertex=0;vertex<3;vertex++)uvs[slice*3+vertex]=new Vector2((u+1f)*0.5f,vertex*0.5f);
            if(slice==0)continue;
            // Joins each slice to the previous one with two quads, inner–middle and middle–outer,
            // as triangles (a, b, a+1) and (b, b+1, a+1): 96 indices in all.
            for(int side=0;side<2;side++){int i=(slice-1)*12+side*6,a=(slice-1)*3+side,b=slice*3+side;indices[i]=a;indices[i+1]=b;indices[i+2]=a+1;indices[i+3]=b;indices[i+4]=b+1;indices[i+5]=a+1;}
        }
        PlumeMesh=new Mesh{name="ForkedFlightPlume",vertices=vertices,triangles=indices,uv=uvs};PlumeMesh.RecalculateNormals();PlumeMesh.RecalculateBounds();
    }

    public GameObject MeshObject(Transform parent,string name,Mesh mesh,Material material)
    {
        var go=new GameObject(name);go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;
        var r=go.AddComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;return go;
    }
    public LineRenderer Line(Transform parent,string name,float width,bool core=false)
    {
        var go=new GameObject(name);go.transform.SetParent(parent,false);var l=go.AddComponent<LineRenderer>();l.useWorldSpace=false;
        l.sharedMaterial=core?style.Core:style.Ribbon;l.widthMultiplier=width;l.numCapVertices=3;l.numCornerVertices=2;l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;l.colorGradient=FadeGradient(0.9f);return l;
    }
    public Gradient FadeGradient(float alpha)
    {
        // Colour runs Highlight, Tint, Shadow; alpha 0.9 fades to 0.54 halfway, then to 0.
        var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(style.Highlight,0f),new GradientColorKey(style.Tint,0.6f),new GradientColorKey(style.Shadow,1f)},
            new[]{new GradientAlphaKey(alpha,0f),new GradientAlphaKey(alpha*0.6f,0.5f),new GradientAlphaKey(0f,1f)});return g;
    }
    public ParticleSystem Sparks(Transform parent,string name,float life,float size,int maximum)
    {
        // The emitter starts stopped and cleared with a zero rate, so it emits nothing until the
        // caller raises the rate or emits; world simulation leaves particles behind when the
        // parent moves.
        var go=new GameObject(name);go.transform.SetParent(parent,false);var p=go.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var m=p.main;m.loop=true;m.playOnAwake=false;m.startLifetime=life;m.startSize=new ParticleSystem.MinMaxCurve(size*0.45f,size);m.startSpeed=new ParticleSystem.MinMaxCurve(0.2f,0.8f);m.startColor=style.Highlight;m.maxParticles=maximum;m.simulationSpace=ParticleSystemSimulationSpace.World;m.scalingMode=ParticleSystemScalingMode.Shape;
        var sh=p.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=0.12f;
        var em=p.emission;em.rateOverTime=new ParticleSystem.MinMaxCurve(0f);
        var col=p.colorOverLifetime;col.enabled=true;col.color=FadeGradient(0.85f);
        var renderer=p.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=style.Mote;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
        return p;
    }
    public void Trail(GameObject owner,float width,float lifetime)
    {
        // Width tapers from the given width to zero along the trail.
        var tr=owner.AddComponent<TrailRenderer>();tr.sharedMaterial=style.Ribbon;tr.time=lifetime;tr.startWidth=width;tr.endWidth=0f;tr.minVertexDistance=0.08f;tr.colorGradient=FadeGradient(0.9f);tr.numCapVertices=2;tr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;tr.receiveShadows=false;
    }
}
