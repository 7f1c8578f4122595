/*
 * Tracks a hero's level, from 1 to 10, and experience, plus an in-match overlay that takes over
 * what the getters report while it is active. The persistent fields change only through
 * AddExperience, SetLevel and RestoreProgressR32, and the first two are ignored during a match.
 * Changed is raised only when stored values actually change.
 */
using System;
using Bradaza.Progression;
using UnityEngine;

namespace Bradaza.Player
{
    /// <summary>
    /// Keeps shared level and experience state independent from visible UI so
    /// abilities can be unlocked without duplicating upgrade code per hero.
    /// </summary>
    public sealed class HeroProgression : MonoBehaviour
    {
        [Range(1, 10)]
        [SerializeField] private int level = 1;
        [Min(0)]
        [SerializeField] private int experience;
        /// <summary>
        /// While this is true, Level, Experience and ExperienceForNextLevel read the match copies
        /// below, and the persistent level and experience stay hidden but intact.
        /// </summary>
        private bool matchActiveR7617;
        private int matchLevelR7617 = 1;
        private int matchExperienceR7617;
        private int matchRequiredR7617;

        public event Action Changed;

        public bool MatchActiveR7617 { get { return matchActiveR7617; } }

        public int Level
        {
            get => matchActiveR7617 ? matchLevelR7617 : level;
        }

        public int Experience
        {
            get => matchActiveR7617 ? matchExperienceR7617 : experience;
        }

        public int ExperienceForNextLevel
        {
            get => matchActiveR7617 ? matchRequiredR7617 : BradazaProfileRulesR32.RequiredExperience(level);
        }

        public float ExperienceNormalized
        {
            // Level 10 always shows a full bar. Otherwise the ratio is clamped to 0..1, and Max(1,
            // ...) guards against a required value of 0, which SetMatchProgressR7617 allows. For
            // example, 30 of 120 gives 0.25.
            get => Level >= 10 ? 1f : Mathf.Clamp01(Experience / (float)Mathf.Max(1, ExperienceForNextLevel));
        }

        /// <summary>Applies in-match level/XP without incorrectly inflating profile rank.</summary>
        public void SetMatchProgressR7617(int value, int xp, int requiredXp)
        {
            value = Mathf.Clamp(value, 1, 10);
            xp = Mathf.Max(0, xp);
            requiredXp = Mathf.Max(0, requiredXp);
            // Identical repeat calls return early, so listeners are not notified on every update.
            if (matchActiveR7617 && matchLevelR7617 == value && matchExperienceR7617 == xp &&
                matchRequiredR7617 == requiredXp) return;
            matchActiveR7617 = true;
            matchLevelR7617 = value;
            matchExperienceR7617 = xp;
            matchRequiredR7617 = requiredXp;
            Changed?.Invoke();
        }

        public void EndMatchProgressR7617()
        {
            if (!matchActiveR7617) return;
            matchActiveR7617 = false;
            Changed?.Invoke();
        }

        public void AddExperience(int amount)
        {
            // The level-up math is delegated to the rules class through a temporary progress
            // object, and the result is copied back into the fields.
            if (matchActiveR7617 || amount <= 0 || level >= 10) return;
            var progress = new BradazaHeroProgressR32 { level = level, experience = experience };
            BradazaProfileRulesR32.AddExperience(progress, amount);
            level = progress.level;
            experience = progress.experience;
            Changed?.Invoke();
        }

        public void SetLevel(int newLevel)
        {
            if (matchActiveR7617) return;
            int clamped = Mathf.Clamp(newLevel, 1, 10);
            // Reapplying the same level is a no-op only if experience is already 0. Any other call
            // resets experience to 0.
            if (level == clamped && experience == 0) return;
            level = clamped;
            experience = 0;
            Changed?.Invoke();
        }

        public void RestoreProgressR32(int savedLevel, int savedExperience)
        {
            // Values are normalized before the comparison. This path has no match check, so during
            // a match it updates the hidden persistent values and still raises Changed.
            BradazaProfileRulesR32.NormalizeProgress(ref savedLevel, ref savedExperience);
            if (level == savedLevel && experience == savedExperience) return;
            level = savedLevel;
            experience = savedExperience;
            Changed?.Invoke();
        }
    }
}
