/*
 * Decides whether a skill may hit an airborne target, and applies fear using a short-fear path for
 * two character ids. CanReach classifies a skill, and Allowed passes that result to
 * BradazaAirRulesR37.CanHit unless the skill targets allies.
 */
using System;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// R38.8 air/fear rules: decides which skills may reach airborne targets
    /// and applies fear from a skill.
    /// </summary>
    public static class BradazaSkillAirR388
    {
        /// <summary>
        /// True for ally skills, projectiles, animations containing _WIP or _FIR, fear-only skills
        /// without damage, and Target or Dominate skills with range above 3 that are Dominate or
        /// deal Curse, Holy, Shadow or Fire damage.
        /// </summary>
        public static bool CanReach(BradazaCharacterSkillR29 skill)
        {
            if (skill == null) return false;
            if (skill.allies || skill.shape == BradazaSkillShapeR29.Projectile) return true;
            string animation = skill.animationId ?? "";
            // An empty animationId falls back to the assigned clip's name.
            if (animation.Length == 0 && skill.animation != null) animation = skill.animation.name;
            if (animation.IndexOf("_WIP", StringComparison.OrdinalIgnoreCase) >= 0
                || animation.IndexOf("_FIR", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (skill.fear > 0f && skill.damageFactor <= 0f && skill.flatDamage <= 0f
                && skill.damagePerSecond <= 0f) return true;
            return (skill.shape == BradazaSkillShapeR29.Target || skill.shape == BradazaSkillShapeR29.Dominate)
                && skill.range > 3f && (skill.damageKind == Bradaza.Combat.BradazaDamageKind.Curse
                    || skill.damageKind == Bradaza.Combat.BradazaDamageKind.Holy
                    || skill.damageKind == Bradaza.Combat.BradazaDamageKind.Shadow
                    || skill.damageKind == Bradaza.Combat.BradazaDamageKind.Fire
                    || skill.shape == BradazaSkillShapeR29.Dominate);
        }
        public static bool Allowed(Bradaza.Combat.Combatant source, Bradaza.Combat.Combatant target,
            BradazaCharacterSkillR29 skill)
        {
            // A null skill is never allowed.
            return skill!=null && (skill.allies
                || Bradaza.Combat.BradazaAirRulesR37.CanHit(source,target,CanReach(skill)));
        }
        public static void Fear(Bradaza.Combat.Combatant target, Vector3 origin, float duration, string characterId)
        {
            if (target == null) return;
            if (characterId == "K04" || characterId == "K05")
                Bradaza.Combat.BradazaShortFearR388.Apply(target, origin, duration);
            else target.ApplyFear(origin,duration);
        }
    }
}
