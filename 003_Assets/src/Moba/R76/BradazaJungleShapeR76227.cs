/*
 * Computes a terrain raise over the XZ plane: four fixed bumps summed, then scaled by a protection
 * factor that falls to zero near roads, circular reserves and the camp with its two door paths.
 * Each feature's distance becomes a Smooth ramp, and the smallest ramp wins, so any nearby feature
 * flattens the ground.
 */
using System;

namespace Bradaza.Moba.R76 {
public static class BradazaJungleShapeR76227 {
    public struct Point {
        public float x,z;
        public Point(float x,float z){this.x=x;this.z=z;}
    }
    public struct Road {
        public Point a,b;
        public float halfWidth;
        public Road(Point a,Point b,float halfWidth){this.a=a;this.b=b;this.halfWidth=halfWidth;}
    }
    public struct Reserve {
        public Point center;
        public float radius;
        public Reserve(Point center,float radius){this.center=center;this.radius=radius;}
    }
    public static readonly Point Camp=new Point(24f,-24f);
    public static readonly Point DoorA=new Point(8f,-40f);
    public static readonly Point DoorB=new Point(40f,-8f);

    public static float Distance(Point a,Point b){
        float dx=a.x-b.x,dz=a.z-b.z;
        return (float)Math.Sqrt(dx*dx+dz*dz);
    }
    public static float SegmentDistance(Point p,Point a,Point b){
        float vx=b.x-a.x,vz=b.z-a.z,l=vx*vx+vz*vz;
        // Projects p onto the segment and clamps the fraction to [0,1]; a segment shorter than
        // about 0.01 units counts as point a. Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5,
        // clamped to 1, so the distance is to (10,0), about 5.83.
        float t=l>0.0001f?Clamp(((p.x-a.x)*vx+(p.z-a.z)*vz)/l):0f;
        return Distance(p,new Point(a.x+vx*t,a.z+vz*t));
    }
    // Negative inside the camp circle or along either of its two door paths.
    public static float CampDistance(Point p){
        float circle=Distance(p,Camp)-9f;
        float door=Math.Min(SegmentDistance(p,Camp,DoorA),SegmentDistance(p,Camp,DoorB))-2.8f;
        return Math.Min(circle,door);
    }
    public static float Hill(Point p,Point c){
        // A squared parabola of radius 21 peaking at 2.7; at 10.5 units x²+z²=0.25, v=0.75, height
        // about 1.52, and zero beyond 21.
        float x=(p.x-c.x)/21f,z=(p.z-c.z)/21f;
        float v=Math.Max(0f,1f-x*x-z*z);
        return 2.7f*v*v;
    }
    public static float Protection(Point p,Road[] roads,Reserve[] reserves){
        float result=1f;
        // Fully flat within halfWidth+2 of a road, full height from halfWidth+12; with no roads or
        // reserves only the camp limits the result.
        foreach(var road in roads)result=Math.Min(result,Smooth((SegmentDistance(p,road.a,road.b)-road.halfWidth-2f)/10f));
        foreach(var reserve in reserves)result=Math.Min(result,Smooth((Distance(p,reserve.center)-reserve.radius)/10f));
        return Math.Min(result,Smooth(CampDistance(p)/9f));
    }
    public static float Raise(Point p,Road[] roads,Reserve[] reserves){
        return (Hill(p,new Point(-50f,8f))+Hill(p,new Point(50f,-8f))+Hill(p,new Point(-8f,50f))+Hill(p,new Point(8f,-50f)))*Protection(p,roads,reserves);
    }
    public static float Smooth(float value){float v=Clamp(value);return v*v*(3f-2f*v);}
    static float Clamp(float value){return Math.Max(0f,Math.Min(1f,value));}
}
}
