using System;

namespace Bradaza.Moba.R76
{
    /// <summary>R76.20.27 FPS olcumunun kare ozeti: ortalama FPS ve %1 dusuk FPS (en yavas %1 karenin ortalamasi), rapora JSON olarak yazilir.</summary>
    [Serializable]
    public sealed class BradazaFrameStatsR76227
    {
        public int frameCount; public double averageMs, averageFps, onePercentLowMs, onePercentLowFps, maxMs;

        public static BradazaFrameStatsR76227 Calculate(float[] frameMs, int count)
        {
            // A null array or a count of zero gives all-zero stats; count is clamped to the array
            // length.
            var stats = new BradazaFrameStatsR76227(); count = frameMs == null ? 0 : Math.Clamp(count, 0, frameMs.Length); if (count == 0) return stats;
            // Sorting a copy leaves the caller's buffer in its original order.
            var sorted = new float[count]; Array.Copy(frameMs, sorted, count); Array.Sort(sorted);
            double total = 0; for (int i = 0; i < count; i++) total += sorted[i];
            // Uses the slowest 1%, at least one frame: 250 frames average the 2 slowest, while 50
            // frames use only the slowest.
            int worst = Math.Max(1, count / 100); double worstTotal = 0; for (int i = count - worst; i < count; i++) worstTotal += sorted[i];
            stats.frameCount = count; stats.averageMs = total / count; stats.onePercentLowMs = worstTotal / worst; stats.maxMs = sorted[count - 1];
            // FPS is 1000/ms, so 16.67 ms is 60 FPS; zero ms gives 0.
            stats.averageFps = stats.averageMs > 0 ? 1000.0 / stats.averageMs : 0; stats.onePercentLowFps = stats.onePercentLowMs > 0 ? 1000.0 / stats.onePercentLowMs : 0;
            return stats;
        }
    }
}
