/*
 * Reads a custom binary skinned model, with a bone hierarchy, a rest pose and 30 fps clips, from a
 * runtime file next to a diffuse PNG and an optional normal PNG. It builds a Unity Mesh and
 * Material from them and caches the result per folder and stem. Load checks a three-byte tag and a
 * version, validates the counts before allocating, and reads vertices, indices, bones and clips in
 * a fixed order. Any trailing bytes are rejected. Version 2 stores per-vertex normals, while
 * version 1 recomputes them. The helper readers define the on-disk layout of vectors, poses and
 * length-prefixed strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RiskOfInvincible.Visuals
{
    /// <summary>Loads a preextracted model and its bundled textures, cached by folder and stem.</summary>
    public static class PrivateModelAsset
    {
        /// <summary>
        /// Only successful loads are stored, so a failed load is retried from disk on the next
        /// call.
        /// </summary>
        private static readonly Dictionary<string, Data> cache=new();
        public sealed class Data{
            /// <summary>
            /// A root bone has parent -1; Rest and every clip frame hold one Pose per bone in
            /// BoneNames order.
            /// </summary>
            public string Stem;public Mesh Mesh;public Material Material;public string[] BoneNames;public int[] Parents;public Pose[] Rest;public Clip[] Clips;
        }
        public struct Pose{public Vector3 Position;public Quaternion Rotation;}
        /// <summary>
        /// Frames is indexed by frame first, then by bone.
        /// </summary>
        public sealed class Clip{public string Name;public int Fps;public Pose[][] Frames;}

        public static Data Load(Shader shader,string privateFolder,string stem)
        {
            // A cache hit returns the same Data instance without touching any file.
            string key=Path.Combine(privateFolder,stem);if(cache.TryGetValue(key,out var cached))return cached;
            using(var input=RiskOfInvincible.Core.AssetFiles.OpenRead(Path.Combine(privateFolder,stem+"_runtime.rxm")))
            using(var reader=new BinaryReader(input))
            {
                // The header is the ASCII bytes R, M and X followed by a version byte of '1' or
                // '2'.
                if(reader.ReadByte()!='R'||reader.ReadByte()!='M'||reader.ReadByte()!='X')throw new InvalidDataException("Unexpected private model format.");
                byte version=reader.ReadByte();if(version!='1'&&version!='2')throw new InvalidDataException("Unsupported private model version.");
                int vertexCount=reader.ReadInt32(),indexCount=reader.ReadInt32(),boneCount=reader.ReadInt32(),clipCount=reader.ReadInt32();
                // Validating before allocating keeps a corrupt header from sizing huge arrays;
                // 65535 vertices matches the range of the Mesh default 16-bit index format.
                if(vertexCount<1||vertexCount>65535||indexCount<3||indexCount>1000000||indexCount%3!=0||boneCount<1||boneCount>128||clipCount<3||clipCount>64)throw new InvalidDataException("Invalid private model dimensions.");
                var vertices=new Vector3[vertexCount];var uv=new Vector2[vertexCount];Vector3[] normals=version=='2'?new Vector3[vertexCount]:null;var weights=new BoneWeight[vertexCount];
                // Each vertex record is a position, a UV, four int bone indices and four float
                // weights, 52 bytes in all, plus a 12-byte normal in version 2.
                for(int i=0;i<vertexCount;i++){vertices[i]=ReadVector(reader);uv[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                    weights[i]=new BoneWeight{boneIndex0=reader.ReadInt32(),boneIndex1=reader.ReadInt32(),boneIndex2=reader.ReadInt32(),boneIndex3=reader.ReadInt32(),weight0=reader.ReadSingle(),weight1=reader.ReadSingle(),weight2=reader.ReadSingle(),weight3=reader.ReadSingle()};
                    if(normals!=null)normals[i]=ReadVector(reader);}
                var triangles=new int[indexCount];for(int i=0;i<indexCount;i++)triangles[i]=reader.ReadInt32();
                var names=new string[boneCount];var parents=new int[boneCount];var rest=new Pose[boneCount];
                // A parent index below the bone's own index means parents always precede their
                // children, so one forward pass over the bones can compose poses.
                for(int i=0;i<boneCount;i++){names[i]=ReadString(reader);parents[i]=reader.ReadInt32();if(parents[i]<-1||parents[i]>=i)throw new InvalidDataException("Private bones are not parent ordered.");rest[i]=ReadPose(reader);}
                var clips=new Clip[clipCount];
                // Each clip is a name, a frame count and fps, then frames times bones poses.
                for(int i=0;i<clipCount;i++){clips[i]=new Clip{Name=ReadString(reader)};int frames=reader.ReadInt32();clips[i].Fps=reader.ReadInt32();
                    // 2 to 1200 frames at a fixed 30 fps allows clips of up to 40 seconds.
                    if(frames<2||frames>1200||clips[i].Fps!=30)throw new InvalidDataException("Invalid private animation.");clips[i].Frames=new Pose[frames][];
                    for(int frame=0;frame<frames;frame++){clips[i].Frames[frame]=new Pose[boneCount];for(int bone=0;bone<boneCount;bone++)clips[i].Frames[frame][bone]=ReadPose(reader);}}
                // Ending exactly at the last pose catches counts or layouts that disagree with the
                // data.
                if(input.Position!=input.Length)throw new InvalidDataException("private model contains trailing data.");
                string materialName=stem+"_GTG_Private";var mesh=new Mesh{name=materialName};mesh.vertices=vertices;mesh.uv=uv;mesh.triangles=triangles;mesh.boneWeights=weights;
                // Tangents and bounds are recomputed after normals in both versions.
                if(normals!=null)mesh.normals=normals;else mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
                // The diffuse PNG is required; on any failure from here the catch destroys the
                // mesh, and the texture if one was created, before rethrowing.
                Texture2D texture=null;try{using(var textureInput=RiskOfInvincible.Core.AssetFiles.OpenRead(Path.Combine(privateFolder,stem+"_diffuse.png"))){byte[] png=new byte[textureInput.Length];if(textureInput.Read(png,0,png.Length)!=png.Length)throw new EndOfStreamException("Private texture truncated.");
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // PNG's dimensions.
                    texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name=materialName,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};if(!texture.LoadImage(png))throw new InvalidDataException("Private texture is invalid.");
                    var material=new Material(shader){name=materialName};material.SetTexture("_MainTex",texture);material.SetColor("_Color",Color.white);
                    // An optional tangent-space normal map beside the diffuse file is
                    // repacked into DXT5nm A/G layout: red moves to alpha, red is set to full.
                    string normalPath=Path.Combine(privateFolder,stem+"_normal.png");
                    // Missing the file or the shader property simply skips the normal map.
                    if(RiskOfInvincible.Core.AssetFiles.Exists(normalPath) && material.HasProperty("_NormalTex")){
                        // The final true makes the texture linear, so the normal data is not
                        // treated as sRGB color.
                        var normalMap=new Texture2D(2,2,TextureFormat.RGBA32,false,true){name=stem+"_GTG_Normal",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
                        if(normalMap.LoadImage(RiskOfInvincible.Core.AssetFiles.ReadAllBytes(normalPath))){
                            var normalPixels=normalMap.GetPixels32();
                            for(int index=0;index<normalPixels.Length;index++){normalPixels[index].a=normalPixels[index].r;normalPixels[index].r=255;}
                            normalMap.SetPixels32(normalPixels);normalMap.Apply();material.SetTexture("_NormalTex",normalMap);
                            if(material.HasProperty("_NormalStrength"))material.SetFloat("_NormalStrength",1f);
                        }
                    }
                    var result=new Data{Stem=stem,Mesh=mesh,Material=material,BoneNames=names,Parents=parents,Rest=rest,Clips=clips};
                    // The logged normalMap value is true only when the shader has _NormalTex and a
                    // texture was assigned to it.
                    Debug.Log($"PRIVATE_MODEL_SOURCE character={stem} vertices={vertexCount} bones={boneCount} clips={clipCount} normalMap={material.HasProperty("_NormalTex")&&material.GetTexture("_NormalTex")}");
                    cache[key]=result;return result;
                }}catch{Object.Destroy(mesh);if(texture)Object.Destroy(texture);throw;}
            }
        }
        /// <summary>
        /// BinaryReader reads the floats little-endian, in X, Y, Z order.
        /// </summary>
        private static Vector3 ReadVector(BinaryReader reader)=>new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
        /// <summary>
        /// A pose is seven floats: the position, then the quaternion as x, y, z, w.
        /// </summary>
        private static Pose ReadPose(BinaryReader reader)=>new Pose{Position=ReadVector(reader),Rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle())};
        /// <summary>
        /// Names are UTF-8 with a 4-byte length prefix limited to 0 to 256 bytes.
        /// </summary>
        private static string ReadString(BinaryReader reader){int length=reader.ReadInt32();if(length<0||length>256)throw new InvalidDataException("Invalid private bone or clip name.");return Encoding.UTF8.GetString(reader.ReadBytes(length));}
    }
}
