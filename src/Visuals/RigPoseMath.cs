using System;using UnityEngine;namespace RiskOfInvincible.Visuals;
/// <summary>Procedural pose authoring for imported rigs.</summary>
public static class RigPoseMath
{
    /// <summary>True when the bone is the named ancestor or descends from it.</summary>
    public static bool DescendsFrom(PrivateModelAsset.Data asset,int index,string ancestor)
    { while(index>=0){if(asset.BoneNames[index]==ancestor)return true; index=asset.Parents[index];} return false; }

    /// <summary>Aims one arm along a direction in the rig's root frame: the
    ///          upper→hand chord first, then the elbow turned to its outward side.</summary>
    public static void PointArm(PrivateModelAsset.Data asset,PrivateModelAsset.Pose[] pose,string side,Vector3 direction)
    {
        // If any of the three bones is missing, the pose is returned untouched.
        int upper=Array.IndexOf(asset.BoneNames,"UpperArm."+side);
        int elbow=Array.IndexOf(asset.BoneNames,"Armature_"+side.ToLowerInvariant()+"_Arm_ElbowSHJnt");
        int hand=Array.IndexOf(asset.BoneNames,"Hand."+side);
        if(upper<0||elbow<0||hand<0) return;
        // The whole arm chain is reset to rest, so the aim is computed from rest rather than from
        // the previous pose.
        for(int i=0;i<pose.Length;i++) if(DescendsFrom(asset,i,"UpperArm."+side)) pose[i]=asset.Rest[i];
        // Root-frame matrices. This relies on every parent index preceding its child.
        var world=new Matrix4x4[pose.Length];
        for(int i=0;i<pose.Length;i++)
        { var m=Matrix4x4.TRS(pose[i].Position,pose[i].Rotation,Vector3.one); world[i]=asset.Parents[i]>=0?world[asset.Parents[i]]*m:m; }
        var u=(Vector3)world[upper].GetColumn(3);var e=(Vector3)world[elbow].GetColumn(3);var h=(Vector3)world[hand].GetColumn(3);
        var aim=direction.normalized;var q=Quaternion.FromToRotation(h-u,aim);
        // The elbow should face outward by the sign of the shoulder's x and slightly forward. The
        // twist is skipped when either projection is near zero.
        Vector3 bend=Vector3.ProjectOnPlane(q*(e-u),aim),wantBend=Vector3.ProjectOnPlane(new Vector3(Mathf.Sign(u.x),0f,0.25f),aim);
        if(bend.sqrMagnitude>1e-6f&&wantBend.sqrMagnitude>1e-6f)q=Quaternion.AngleAxis(Vector3.SignedAngle(bend,wantBend,aim),aim)*q;
        int parent=asset.Parents[upper];
        // Convert the root-frame rotation back into the parent's local space. Only the upper arm
        // changes, and its descendants follow.
        pose[upper].Rotation=Quaternion.Inverse(parent>=0?world[parent].rotation:Quaternion.identity)*q*world[upper].rotation;
    }
}
