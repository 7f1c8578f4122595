/*
 * OverrideId pins certain hero and slot pairs to fixed clip ids. Resolve asks the driver for the
 * first clip it finds, trying in order the override, the skill's animationId, the skill's
 * animation asset name, and then the card's ranged or melee attack. ImpactSeconds places the hit
 * inside the clip.
 */
using Bradaza.Characters.R27;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    /// <summary>
    /// Selects the source clip intended for the actual in-game skill. Several
    /// catalog assets intentionally share adjacent skill data, so this policy
    /// keeps that distinction outside the authoring assets.
    /// </summary>
    public static class BradazaHeroAnimationR314 {
        /// <summary>
        /// Any hero and slot pair not listed returns null. K15 slots 1 and 4 share one clip, and
        /// that same clip is used for K16 slot 4.
        /// </summary>
        public static string OverrideId(string hero, int slot) {
            if (hero == "K09" && slot == 4) return "GUGANDALFG_SPCK_1d7d274f";
            if (hero == "K15" && (slot == 1 || slot == 4)) return "EUGLRFDL_SPCA_2b060d12";
            if (hero == "K15" && slot == 2) return "EUGLRFDL_SPCB_29c348d7";
            if (hero == "K16" && slot == 2) return "EUGLRFDL_ATKA_616a0360";
            if (hero == "K16" && slot == 4) return "EUGLRFDL_SPCA_2b060d12";
            return null;
        }

        public static AnimationClip Resolve(BradazaCharacterAnimationsR27 driver,
                                            BradazaHeroCardR31 card, int slot) {
            if (driver == null || card == null) return null;
            // The slot must be a valid index into card.skills. It is not checked here.
            var skill = card.skills[slot];
            AnimationClip result = driver.FindClipR314(OverrideId(card.id, slot));
            if (result == null) result = driver.FindClipR314(skill.animationId);
            if (result == null && skill.animation != null) {
                result = driver.FindClipR314(skill.animation.name);
            }
            if (result == null) {
                // Fall back to the card's ranged or melee attack clip.
                var fallback = card.ranged ? card.rangedAttack : card.meleeAttack;
                if (fallback != null) result = driver.FindClipR314(fallback.name);
            }
            return result;
        }

        public static float ImpactSeconds(string hero, int slot, HeroSkillR31 skill,
                                          float visualSeconds) {
            // Instant skills (castTime zero or less) and teleports skip the clip timing and return
            // castTime with negatives raised to 0.
            if (skill.castTime <= 0 || skill.target == HeroTargetR31.Teleport) {
                return Mathf.Max(0, skill.castTime);
            }
            float release = hero == "K09" && slot == 4 ? .76331365f : .45f;
            // The hit lands at a release fraction of the clip, but no earlier than castTime and no
            // later than the clip's end. For castTime .3 and a 2 s clip: max(.3, .9) = .9. For K09
            // slot 4 the same clip gives about 1.53. For castTime 3 the result is capped at 2.
            return Mathf.Min(visualSeconds, Mathf.Max(skill.castTime, visualSeconds * release));
        }
    }
}
