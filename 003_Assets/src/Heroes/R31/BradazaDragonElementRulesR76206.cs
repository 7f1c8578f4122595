/*
 * Defines constants for ticks, waves, durations and a factor, and tests whether a point on the XZ
 * plane lies within a radius of segment AB.
 */
using System;

namespace Bradaza.Heroes.R31
{
    public static class BradazaDragonElementRulesR76206
    {
        public const int BreathTicks = 6;
        public const int CrystalWaves = 3;
        public const int ScorchTicks = 8;
        public const float BreathSeconds = 3f;
        public const float ScorchSeconds = 4f;
        public const float ScorchFactor = 0.25f;

        public static bool InWave(float ax,float az,float bx,float bz,float px,float pz,float radius)
        {
            var dx=bx-ax;var dz=bz-az;var len=dx*dx+dz*dz;
            // P is projected onto AB and clamped to 0..1; a segment whose squared length is at
            // most 0.000001 collapses to point A, so this becomes a circle test.
            var t=len>0.000001f?Math.Max(0f,Math.Min(1f,((px-ax)*dx+(pz-az)*dz)/len)):0f;
            var ox=px-(ax+t*dx);var oz=pz-(az+t*dz);
            var r=Math.Max(0f,radius);
            return ox*ox+oz*oz<=r*r+0.0001f;
        }
    }
}
