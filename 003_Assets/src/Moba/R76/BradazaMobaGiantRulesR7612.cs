/*
 * Holds the giant's tuning constants and small pure predicates for wave cadence, spawn caps, throw
 * range, threshold crossing and rock damage. Timing constants are animation frames at 30 per
 * second.
 */
namespace Bradaza.Moba.R76
{
    public static class BradazaMobaGiantRulesR7612
    {
        public const int WaveInterval = 3; public const int MaxPerLane = 1;
        public const float Height = 4.2f, Radius = 0.72f, Health = 2400f, MoveSpeed = 2.65f;
        public const float MeleeRange = 3.1f, RockRange = 16f, RockMinRange = 4.5f;
        public const float PunchDamage = 125f, KickDamage = 225f, RockDamage = 180f, StompDamage = 240f;
        public const float StompRadius = 4.5f, RockRadius = 1.6f, RockCooldown = 8f, StompCooldown = 12f;
        /// <summary>
        /// For example, a punch lands at frame 42, which is 1.4 s into its clip.
        /// </summary>
        public const float PunchImpact = 42f / 30f, KickImpact = 33f / 30f, StompImpact = 41f / 30f;
        public const float GrabVisible = 20f / 30f, RockRelease = 37f / 30f;
        /// <summary>
        /// Waves 3, 6, 9 and so on qualify, and wave 0 never does.
        /// </summary>
        public static bool IsGiantWave(int wave) { return wave > 0 && wave % WaveInterval == 0; }
        /// <summary>
        /// With a cap of one, a lane may spawn only when no giant is alive there and fewer than 20
        /// troops are present; negative counts are rejected.
        /// </summary>
        public static bool CanSpawn(int wave, int alive, int troops) { return IsGiantWave(wave) && alive >= 0 && alive < MaxPerLane && troops >= 0 && troops < 20; }
        /// <summary>
        /// A NaN distance fails, and both range ends, 4.5 and 16, are inclusive.
        /// </summary>
        public static bool CanThrow(float distance, bool ready) { return ready && !float.IsNaN(distance) && distance >= RockMinRange && distance <= RockRange; }
        /// <summary>
        /// This is true only on the step where the value first reaches the threshold: going from
        /// 1.2 to 1.25 crosses the rock release at about 1.233.
        /// </summary>
        public static bool Crossed(float previous, float current, float threshold) { return previous < threshold && current >= threshold; }
        /// <summary>
        /// Structures take 270 and everything else takes 180.
        /// </summary>
        public static float RockAmount(bool structure) { return RockDamage * (structure ? 1.5f : 1f); }
    }
}
