/*
 * Runs one wizard skill cast as a coroutine. It rejects an invalid slot, point or target or an
 * unready source, starts a source effect, registers the cast as current, plays the slot's clip,
 * starts the cooldown and then waits on the slot's own phase. The finally block completes or
 * cancels the effect, and it clears casting only if this state is still the current cast.
 */
using System.Collections;
using UnityEngine;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;

namespace Bradaza.Heroes.R31
{
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37
    {
        private IEnumerator WizardCastR76211(int slot, Vector3 point, Combatant target)
        {
            if (!WizardSourceSkillR76211(slot) || Actor == null || !Actor.CanUseAbilitiesR29)
                yield break;
            // Non-finite points are rejected before any distance check or facing.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) ||
                float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z))
                yield break;
            // Slot 1 aims at a point and allows 0.02 beyond skill range; slot 2 needs a valid
            // target.
            if (slot == 1 && BradazaHeroWorldR31.Distance(transform.position, point) > SkillRange(slot) + 0.02f)
                yield break;
            if (slot == 2 && !CanTargetSkillR3120(slot, target, out _)) yield break;
            if (!WizardReadyR76211(out string block))
            {
                GameSignals.RaiseMessage(block);
                GetComponent<PlayerCombatController>()?.SetFeedbackR3115(block, 4f);
                yield break;
            }

            WizardCleanupR76211();
            var state = new WizardCastStateR76211
            {
                card = Card,
                skill = Card.skills[slot],
                slot = slot,
                generation = wizardCastGenerationR76211,
                radius = Mathf.Max(0.1f, Card.skills[slot].radius),
                factor = Mathf.Max(0f, Card.skills[slot].factor),
                sourceBalance = SourceBalanceSkillsActiveR76212,
                sourceAttack = SourceSkillAttackR76212(slot),
                fx = BradazaWizardSourceFxR76211.Begin(Actor)
            };
            // Stops before casting is set if no effect could be started.
            if (state.fx == null) yield break;
            // Stored as current so the finally block can tell whether a newer cast has taken over.
            wizardCastStateR76211 = state;
            ownedFx.RemoveAll(g => g == null);
            ownedFx.Add(state.fx.gameObject);

            BreakStealth();
            casting = true;
            motor?.CancelDestination();
            GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
            if (target != null) Face(target.transform.position);
            else if (slot == 1) Face(point);
            state.began = Time.time;
            try
            {
                state.clipSeconds = state.fx.PlayClip(
                    slot == 1 ? BradazaWizardClipR76211.LightningStart :
                    slot == 2 ? BradazaWizardClipR76211.Istari :
                    BradazaWizardClipR76211.WordPower, slot == 1 ? WizardLightningPreparationR76211 : 0f);
                // Leaving here still runs finally, which cancels the effect, and the cooldown has
                // not been spent.
                if (state.clipSeconds <= 0f)
                    yield break;

                // The cooldown starts as the clip begins, not when the cast ends.
                ready[slot] = Time.time + state.skill.cooldown;
                abilities?.NotifyR31();
                if (slot == 1) yield return WizardLightningR76211(state, point);
                else if (slot == 2) yield return WizardIstariR76211(state, target);
                else yield return WizardWordR76211(state);
            }
            finally
            {
                if (state.fx != null)
                {
                    // Only a cast that finished without interruption completes the effect.
                    if (state.completed && !state.interrupted) state.fx.Complete();
                    else state.fx.Cancel();
                }
                if (wizardCastStateR76211 == state)
                {
                    wizardCastStateR76211 = null;
                    casting = false;
                    // Keeps the hero busy for at least 0.08 s after the cast ends.
                    busyUntil = Mathf.Max(busyUntil, Time.time + 0.08f);
                    abilities?.NotifyR31();
                }
            }
        }
    }
}
