/*
 * Builds distortion materials from a shader handed in by Initialize, sharing two procedural
 * textures that are made once, on the first Create call. Shutdown destroys those textures and
 * forgets the shader.
 */
using UnityEngine;
namespace RiskOfInvincible.Visuals
{
    public static class DistortionMaterials
    {
        private static Shader warpShader;
        private static Texture2D warpNormal,warpMask;
        public static void Initialize(Shader shader)
        {
            warpShader=shader;
        }
        public static Material Create(float strength)
        {
            // Before Initialize, or after Shutdown, callers get null.
            if(!warpShader)return null;
            if(!warpNormal)
            {
                warpNormal=new Texture2D(64,64,TextureFormat.RGBA32,false,true){wrapMode=TextureWrapMode.Repeat};
                for(var y=0;y<64;y++)
                    for(var x=0;x<64;x++)
                    {
                        var u=x/64f*Mathf.PI*2;
                        var v=y/64f*Mathf.PI*2;
                        // R and B stay at 1 while G and A ripple ±0.22 around 0.5 in sine waves
                        // that repeat across the tile.
                        warpNormal.SetPixel(x,y,new(1,0.5f+0.22f*Mathf.Sin(v*3+u),1,0.5f+0.22f*Mathf.Sin(u*4+v)));
                    }
                // Passing true frees the CPU copy, so these pixels cannot be read back or edited
                // later.
                warpNormal.Apply(false,true);
                warpMask=new Texture2D(64,64,TextureFormat.RGBA32,false,true){wrapMode=TextureWrapMode.Clamp};
                for(var y=0;y<64;y++)
                    for(var x=0;x<64;x++)
                    {
                        // Fades from 1 on the middle rows to 0 at top and bottom; row 16 gives
                        // (1−0.492)² ≈ 0.26.
                        var value=Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(y/63f*2-1)),2);
                        warpMask.SetPixel(x,y,new(value,value,value,value));
                    }
                warpMask.Apply(false,true);
            }
            var material=new Material(warpShader);
            material.SetTexture("_BumpMap",warpNormal);
            material.SetTexture("_MaskTex",warpMask);
            material.SetFloat("_Magnitude",strength);
            material.SetFloat("_NearFadeZeroDistance",0);
            material.SetFloat("_NearFadeOneDistance",1);
            return material;
        }
        /// <summary>
        /// After this, Create returns null until Initialize is called again.
        /// </summary>
        public static void Shutdown()
        {
            if(warpNormal)UnityEngine.Object.Destroy(warpNormal);
            if(warpMask)UnityEngine.Object.Destroy(warpMask);
            warpMask=null;
            warpNormal=null;warpShader=null;
        }
    }
}
