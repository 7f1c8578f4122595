/*
 * Holds fixed tuning values and small pure helpers for practice matches: difficulty-based bot
 * think time and retreat thresholds, a lane–slot mapping matching the roster code, assist
 * eligibility and a match clock formatter.
 */
using System;

namespace Bradaza.Moba.R76
{
    public static class BradazaMobaPracticeRulesR768
    {
        public const int TeamSize = 4;
        public const int BotCount = 7;
        public const float RespawnSeconds = 12f;
        public const float RecallSeconds = 5f;
        public const float AssistWindow = 10f;
        public const float FountainRadius = 8f;
        public const float FountainHealPerSecond = .12f;
        public static readonly string[] Lanes = { "top", "middle", "bottom" };

        public static float ThinkSeconds(BradazaMobaDifficultyR768 value)
        {
            return value==BradazaMobaDifficultyR768.Hard?.2f:value==BradazaMobaDifficultyR768.Easy?.55f:.35f;
        }

        public static float RetreatHealth(BradazaMobaDifficultyR768 value)
        {
            return value==BradazaMobaDifficultyR768.Hard?.36f:value==BradazaMobaDifficultyR768.Easy?.2f:.28f;
        }

        /// <summary>
        /// Bots retreat on low health, whenever the tower is unprotected, or when outnumbered by
        /// two or more below 0.65 health; 1 ally against 3 enemies at 0.5 health retreats.
        /// </summary>
        public static bool ShouldRetreat(float health,int allies,int enemies,bool unprotectedTower,
            BradazaMobaDifficultyR768 difficulty)
        {
            return health < RetreatHealth(difficulty) ||
                (unprotectedTower || (enemies>=allies+2 && health<.65f));
        }

        public static int LaneForSlot(int slot)
        {
            return slot==1?1:slot==0?0:2;
        }

        public static int PlayerSlot(int lane)
        {
            return lane==1?1:lane==0?0:2;
        }

        public static bool CanAssist(float now,float lastHit,bool sameTeam,bool killer)
        {
            // A hit counts if it came no later than now and at most AssistWindow seconds before,
            // so exactly 10 seconds still qualifies.
            return !killer && sameTeam && now>=lastHit && now-lastHit<=AssistWindow;
        }

        public static string Clock(float seconds)
        {
            // Negative input clamps to zero and fractions are truncated, so 125.7 gives 02:05;
            // minutes past 99 print with three digits.
            int s=Math.Max(0,(int)seconds);
            return (s/60).ToString("00")+":"+(s%60).ToString("00");
        }
    }
}
