/*
 * Works out where a unit rejoins a lane's waypoint path and holds the lane data that path comes
 * from. Resume first skips waypoints already reached within 1.1 units on the ground plane. It then
 * projects the position onto each later segment and resumes after the nearest one within the
 * corridor distance, never before the skipped index.
 */
using UnityEngine;

namespace Bradaza.Moba.R76 {
/// <summary>
/// Finds the waypoint index a unit should resume from on a lane.
/// </summary>
public static class BradazaMobaLaneProgressR7615 {
    public static int Resume(Transform[] points,int next,Vector3 position,float corridor) {
        if(points==null||points.Length==0) return 0;
        next=Mathf.Clamp(next,0,points.Length);
        while(next<points.Length&&points[next]!=null&&FlatSquared(position,points[next].position)<=1.21f) next++;
        if(next==points.Length) return next;
        float widthSquared=corridor*corridor;var resume=next;
        for(int i=Mathf.Max(0,next-1);i+1<points.Length;i++) {
            if(points[i]==null||points[i+1]==null) continue;
            var start=points[i].position;var delta=points[i+1].position-start;var rel=position-start;
            delta.y=rel.y=0;if(delta.sqrMagnitude<.001f) continue;
            var t=Mathf.Clamp01(Vector3.Dot(rel,delta)/delta.sqrMagnitude);var d=(rel-delta*t).sqrMagnitude;
            // A projection at the segment's end (t ≥ 0.999) counts as reaching point i+1, so the
            // unit resumes at i+2.
            if(d<widthSquared) { widthSquared=d;resume=t>=.999f?i+2:i+1; }
        }
        return Mathf.Clamp(Mathf.Max(next,resume),0,points.Length);
    }
    static float FlatSquared(Vector3 a,Vector3 b){var d=a-b;d.y=0;return d.sqrMagnitude;}
}

[DisallowMultipleComponent]
public sealed class BradazaMobaLaneR76 : MonoBehaviour {
    public string laneId;
    [Range(0,1)] public int team;
    public float width = 14f;
    public Transform[] waypoints = new Transform[0];
}
}
