/*
 * Pads an icon to a square and makes it fully opaque, filling each transparent or soft pixel with
 * the colour of the nearest solid edge pixel of the source. The source texture is destroyed, so
 * callers must switch to the returned one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RiskOfInvincible.Visuals
{
    public static class SkillIconTexture
    {
        public static Texture2D FillSquare(Texture2D source)
        {
            var width=source.width;
            var height=source.height;
            var size=Math.Max(width,height);
            var pixels=source.GetPixels32();
            var edge=new List<Vector2Int>();
            for(var y=0;y<height;y++)
                for(var x=0;x<width;x++)
                {
                    // Edge pixels have alpha at least 250 and lie on the image border or next to a
                    // lower-alpha pixel; the border test comes first, so neighbour reads never
                    // leave the array.
                    if(pixels[y*width+x].a<250)continue;
                    var border=x==0||y==0||x==width-1||y==height-1||
                        pixels[y*width+x-1].a<250||pixels[y*width+x+1].a<250||pixels[(y-1)*width+x].a<250||pixels[(y+1)*width+x].a<250;
                    if(border)edge.Add(new(x,y));
                }
            var output=new Color32[size*size];
            // Centres the source: a 100×60 icon becomes 100×100 with 20 rows of padding above and
            // below.
            var xOffset=(size-width)/2;
            var yOffset=(size-height)/2;
            for(var y=0;y<size;y++)
                for(var x=0;x<size;x++)
                {
                    var sourceX=x-xOffset;
                    var sourceY=y-yOffset;
                    var color=sourceX>=0&&sourceX<width&&sourceY>=0&&sourceY<height?pixels[sourceY*width+sourceX]:new Color32(0,0,0,0);
                    // Fully opaque pixels are copied unchanged.
                    if(color.a==255)
                    {
                        output[y*size+x]=color;
                        continue;
                    }
                    // Checks every edge pixel for each non-opaque pixel; ties keep the first
                    // found, and with no edges the fill is dark grey.
                    var distance=int.MaxValue;
                    var nearest=new Color32(32,32,32,255);
                    foreach(var position in edge)
                    {
                        var dx=sourceX-position.x;
                        var dy=sourceY-position.y;
                        var current=dx*dx+dy*dy;
                        if(current>=distance)continue;
                        distance=current;
                        nearest=pixels[position.y*width+position.x];
                    }
                    // Blends the nearest edge colour toward the pixel's own colour by its alpha,
                    // so padding (alpha 0) becomes pure edge colour.
                    var blend=color.a/255f;
                    var filled=(Color32)Color.Lerp(nearest,color,blend);
                    filled.a=255;
                    output[y*size+x]=filled;
                }
            var texture=new Texture2D(size,size,TextureFormat.RGBA32,false){name=source.name};
            texture.wrapMode=TextureWrapMode.Clamp;
            texture.filterMode=FilterMode.Bilinear;
            texture.SetPixels32(output);
            texture.Apply();
            UnityEngine.Object.Destroy(source);
            return texture;
        }
    }
}
