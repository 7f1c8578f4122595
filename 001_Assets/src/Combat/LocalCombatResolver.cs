/*
 * Checks a melee hit in order: both combatants present and alive, then the air rule, then the
 * targeting range check. At the first failure it returns false with a reason, and only when all
 * pass does it damage the target at its aim point.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    public static class LocalCombatResolver
    {
        public static bool TryResolveMelee(
            Combatant attacker,
            Combatant target,
            float damage,
            float maximumRange,
            out string rejectionReason,
            BradazaSourceAttackR76212 sourceAttack = default)
        {
            rejectionReason = string.Empty;
            if (attacker == null || target == null || !attacker.IsAlive || !target.IsAlive)
            {
                rejectionReason = "Gecersiz hedef";
                return false;
            }

            if (!BradazaAirRulesR37.CanHit(attacker, target, ranged: false))
            {
                rejectionReason = "Hedef yakın dövüş için fazla yüksekte.";
                return false;
            }

            // This check writes its own rejection reason through the out parameter.
            if (!BradazaTargetingR3115.CanHit(attacker, target, maximumRange, out rejectionReason))
                return false;

            target.ApplyDamage(new DamageInfo(
                attacker.gameObject,
                damage,
                target.AimPoint,
                BradazaDamageKind.Auto,
                sourceAttack));
            return true;
        }
    }
}
