/*
 * Lays out the base ring: from three corridor angles in degrees it sorts the entrances, puts two
 * towers beside each and fills each arc between neighbouring entrances with wall pieces. Build
 * throws ArgumentException for a wrong count, a radius outside 20 to 32, non-finite angles or
 * entrances too close together. Intersects tests a segment against one piece's footprint, and
 * RepairPrice prices repairs.
 */
using System;
using System.Collections.Generic;
namespace Bradaza.Moba.R76 {
/// <summary>Three base entrances, each flanked by two towers; the arcs between them are wall segments.</summary>
public static class BradazaMobaBaseWallLayoutR76218{
    public const float Radius=23f,Opening=8.4f,TowerWidth=3.8f,WallDepth=1.7f,WallHeight=4.4f,TowerHeight=6f,WallHealth=900f,RepairDelay=25f,RepairSeconds=8f;
    public struct Piece{public int Slot;public bool Tower;public float X,Z,Yaw,Width,Depth;}
    public static List<Piece> Build(float[] angles,float radius=Radius){
        if(angles==null||angles.Length!=3||float.IsNaN(radius)||float.IsInfinity(radius)||radius<20f||radius>32f)throw new ArgumentException("Üç koridor girişi gerekli.");
        foreach(float a in angles)if(float.IsNaN(a)||float.IsInfinity(a))throw new ArgumentException("Geçersiz giriş açısı.");
        var order=new[]{0,1,2};Array.Sort(order,(a,b)=>angles[a].CompareTo(angles[b]));
        // Half-angle of a 16-unit chord, the gap kept open at each entrance; at radius 23 it is
        // about 20.35 degrees.
        float half=(float)(Math.Asin(16f/(2f*radius))*180d/Math.PI);
        var result=new List<Piece>(40);
        for(int i=0;i<3;i++){
            int slot=order[i],next=order[(i+1)%3];
            // The last entrance wraps to the first one plus 360 so its arc stays positive.
            float begin=angles[slot],end=angles[next]+(i==2?360f:0f);
            // At radius 23 neighbouring entrances must be at least about 42.7 degrees apart.
            if(end-begin<half*2f+2f)throw new ArgumentException("Koridor girişleri birbirine fazla yakın.");
            double yaw=begin*Math.PI/180d,pr=radius*Math.Cos(half*Math.PI/180d);
            // Towers sit at distance pr along the entrance direction, 6.1 units to either side; X
            // uses sin and Z uses cos, so yaw 0 points along +Z.
            for(int s=-1;s<=1;s+=2){double o=s*12.2f*.5;result.Add(new Piece{Slot=slot,Tower=true,Yaw=begin,Width=TowerWidth,Depth=TowerWidth,X=(float)(Math.Sin(yaw)*pr+Math.Cos(yaw)*o),Z=(float)(Math.Cos(yaw)*pr-Math.Sin(yaw)*o)});}
            float left=begin+half,right=end-half,mid=(left+right)*.5f;
            // The arc splits at its midpoint, so each entrance's slot owns the walls next to it.
            Walls(result,slot,left,mid,radius);Walls(result,next,mid,right,radius);
        }
        return result;
    }
    static void Walls(List<Piece> result,int slot,float begin,float end,float radius){
        // Pieces span at most 4.8 units of arc; 60 degrees at radius 23 is about 24.1 units,
        // giving 6 pieces.
        int segments=Math.Max(1,(int)Math.Ceiling((end-begin)*Math.PI/180d*radius/4.8f));
        for(int i=0;i<segments;i++){
            double a=(begin+(end-begin)*i/segments)*Math.PI/180d,b=(begin+(end-begin)*(i+1)/segments)*Math.PI/180d,mid=(a+b)*.5;
            // Each piece lies on the chord between its arc endpoints, whose midpoint sits inward
            // at radius times cos of the half angle.
            double chord=2d*radius*Math.Sin((b-a)*.5),centerRadius=radius*Math.Cos((b-a)*.5);
            // .12 extra tangent overlap per side hides seams between neighboring pieces.
            result.Add(new Piece{Slot=slot,Tower=false,X=(float)(Math.Sin(mid)*centerRadius),Z=(float)(Math.Cos(mid)*centerRadius),Yaw=(float)(mid*180d/Math.PI),Width=(float)chord+.24f,Depth=WallDepth});
        }
    }
    /// <summary>
    /// Negative counts count as zero; 2 walls and 1 tower cost 690.
    /// </summary>
    public static int RepairPrice(int walls,int towers)=>Math.Max(0,walls)*120+Math.Max(0,towers)*450;
    /// <summary>Slab test of the segment a→b against a block of the given width and depth, grown by margin,
    /// in the block's local XZ plane. enter receives the entry fraction along the segment.</summary>
    public static bool Intersects(float ax,float az,float bx,float bz,float width,float depth,float margin,out float enter){
        enter=0;float exit=1;
        return Slab(ax,bx-ax,width*.5f+margin,ref enter,ref exit)&&Slab(az,bz-az,depth*.5f+margin,ref enter,ref exit);
    }
    static bool Slab(float at,float delta,float half,ref float lo,ref float hi){
        // Moving parallel to this slab, the segment hits only if its start already lies within it.
        if(Math.Abs(delta)<.00001f)return Math.Abs(at)<=half;
        float a=(-half-at)/delta,b=(half-at)/delta;
        if(a>b){float t=a;a=b;b=t;}
        // Narrows the shared entry and exit fractions; a hit needs a non-empty interval that
        // overlaps [0,1].
        lo=Math.Max(lo,a);hi=Math.Min(hi,b);return lo<=hi&&hi>=0&&lo<=1;
    }
}
}
