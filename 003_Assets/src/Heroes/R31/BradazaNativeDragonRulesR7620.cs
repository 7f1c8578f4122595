/*
 * Pure arithmetic for dragon attack timing, damage ticks and horizontal column hit tests, with
 * clamped inputs so zero or negative values stay in range.
 */
namespace Bradaza.Heroes.R31
{
    public static class BradazaNativeDragonRulesR7620
    {
        public static float BasicInterval(float cooldown, float rate) { return System.Math.Max(0.55f, System.Math.Max(1.25f, cooldown) / System.Math.Max(0.1f, rate)); }
        /// <summary>
        /// Two ticks per second, rounded up, with at least one: 3 s gives 6, and 0.2 s gives 1.
        /// </summary>
        public static int TickCount(float duration) { return System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(0.1f, duration) * 2f)); }
        public static bool InColumn(float dx, float dz, float bodyRadius, float radius) { float reach = System.Math.Max(0, radius) + System.Math.Max(0, bodyRadius); return dx*dx + dz*dz <= reach*reach + 0.0001f; }
        public static float PerTick(float totalFactor, int count) { return System.Math.Max(0, totalFactor) / System.Math.Max(1, count); }
    }
}
