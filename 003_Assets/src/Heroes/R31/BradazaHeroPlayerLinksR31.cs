using System.Collections;
using System.Collections.Generic;
using Bradaza.Audio.R76228;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Heroes.R31
{
    // Members of the partial BradazaHeroPlayerR31 that its other parts call: the R76.20.12 source-balance group
    // (balanced runtime card, cooldown ownership between world and match balancers), the R75.4/R75.5 ice-dragon
    // (Ayazhor) group and the R76.20.11 Altheron wizard casts (K09_2, K09_3, K09_5).
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37
    {
        // ---- R76.20.12 source balance ----
        public bool SourceBalanceSkillsActiveR76212 => sourceSkillsOwnerR76212 != null && sourceSkillsRuntimeR76212 != null && Card == sourceSkillsRuntimeR76212;
        bool SourceCardMatchesR76212(BradazaHeroCardR31 card) => card != null && SourceBalanceSkillsActiveR76212 && sourceSkillsOriginalR76212 == card;
        BradazaSourceAttackR76212 SourceAttackR76212(BradazaSourceDamageKindR76212 primary, string key, BradazaSourceDamageKindR76212 secondary = BradazaSourceDamageKindR76212.Unspecified, float fraction = 0f)
            => new BradazaSourceAttackR76212(primary, key, Actor, secondary, fraction);
        // The kind stays open (Unspecified) so the hit's legacy kind decides it; the key names the attack ("basic" = slot -1 online).
        BradazaSourceAttackR76212 SourceBasicAttackR76212() => SourceAttackR76212(BradazaSourceDamageKindR76212.Unspecified, (Card != null ? Card.id : "hero") + ":basic");
        BradazaSourceAttackR76212 SourceSkillAttackR76212(int slot) => SourceAttackR76212(BradazaSourceDamageKindR76212.Unspecified,
            Card != null && Card.skills != null && slot >= 0 && slot < Card.skills.Length && Card.skills[slot] != null ? Card.skills[slot].id : null);
        // An explicit source kind fills an unspecified legacy kind; an explicit legacy kind is kept.
        BradazaDamageKind SourceLegacyKindR76212(BradazaSourceAttackR76212 attack, BradazaDamageKind kind)
            => attack.Primary == BradazaSourceDamageKindR76212.Unspecified || (kind != BradazaDamageKind.Auto && kind != BradazaDamageKind.Default) ? kind : BradazaSourceCombatR76212.LegacyKind(attack.Primary);

        // Swaps Card for a runtime copy whose cooldowns are at least the table's and whose damage factors are the table's (-1 = keep authored).
        // The balancers call this every frame: an unchanged table is a no-op, and a cast or target pick in progress is never swapped under.
        public void ApplySourceBalanceR76212(object owner, float[] cooldowns, float[] factors)
        {
            if (!BradazaSourceCombatR76212.OwnerAlive(owner) || cooldowns == null || cooldowns.Length < 5 || factors == null || factors.Length < 5 || Card == null) return;
            if (SourceBalanceCurrentR76212(owner, cooldowns, factors) || CastingR31 || TargetingR31) return;
            if (sourceSkillsOwnerR76212 != null && sourceSkillsOwnerR76212 != owner)
            { if (BradazaSourceCombatR76212.OwnerAlive(sourceSkillsOwnerR76212)) return; ClearSourceBalanceR76212(sourceSkillsOwnerR76212, false); }
            BradazaHeroCardR31 original = SourceBalanceSkillsActiveR76212 ? sourceSkillsOriginalR76212 : Card;
            if (original.skills == null || original.skills.Length < 5) return;
            var runtime = Instantiate(original); runtime.name = original.name; runtime.hideFlags = HideFlags.DontSave;
            runtime.skills = new HeroSkillR31[original.skills.Length];
            float[] authored = new float[5], applied = new float[5];
            for (int i = 0; i < runtime.skills.Length; i++)
            {
                var skill = runtime.skills[i] = original.skills[i]?.CopyR3111();
                if (skill == null || i >= 5) continue;
                authored[i] = skill.cooldown;
                skill.cooldown = SourceCooldownR76212(skill.cooldown, cooldowns[i]); skill.factor = SourceFactorR76212(skill.factor, factors[i]);
                applied[i] = skill.cooldown;
            }
            sourceCooldownsR76212.TryGetValue(original.id, out var state);
            float[] before = state != null ? state.applied : authored;
            for (int i = 0; i < 5 && i < ready.Length; i++) RescaleSourceCooldownR76212(ready, i, before[i], applied[i]);
            sourceCooldownsR76212[original.id] = new SourceCooldownStateR76212 { owner = owner, ready = ready, original = authored, applied = applied };
            var previous = sourceSkillsRuntimeR76212;
            sourceSkillsOwnerR76212 = owner; sourceSkillsOriginalR76212 = original; sourceSkillsRuntimeR76212 = Card = runtime;
            if (previous != null && previous != runtime) Destroy(previous);
            ApplySourceDefinitionsR76212(runtime);
            abilities?.NotifyR31();
        }
        bool SourceBalanceCurrentR76212(object owner, float[] cooldowns, float[] factors)
        {
            if (!SourceBalanceSkillsActiveR76212 || sourceSkillsOwnerR76212 != owner) return false;
            for (int i = 0; i < 5; i++)
            {
                var authored = sourceSkillsOriginalR76212.skills[i]; var applied = sourceSkillsRuntimeR76212.skills[i];
                if (authored == null || applied == null) continue;
                if (applied.cooldown != SourceCooldownR76212(authored.cooldown, cooldowns[i]) || applied.factor != SourceFactorR76212(authored.factor, factors[i])) return false;
            }
            return true;
        }
        // The table's rule for one slot: a cooldown is never shortened below the authored one; a factor of -1 keeps the authored one.
        static float SourceCooldownR76212(float authored, float table) => BradazaSourceCombatR76212.Finite(table) ? Mathf.Max(authored, table) : authored;
        static float SourceFactorR76212(float authored, float table) => BradazaSourceCombatR76212.Finite(table) && table >= 0f ? table : authored;
        // Back to the authored card; restoreCooldowns rescales running cooldowns to the authored lengths (else the next owner takes them over).
        public void ClearSourceBalanceR76212(object owner, bool restoreCooldowns)
        {
            if (owner == null) return;
            if (restoreCooldowns)
            {
                var done = new List<string>();
                foreach (var pair in sourceCooldownsR76212)
                {
                    if (pair.Value.owner != owner) continue;
                    for (int i = 0; i < 5 && i < pair.Value.ready.Length; i++) RescaleSourceCooldownR76212(pair.Value.ready, i, pair.Value.applied[i], pair.Value.original[i]);
                    done.Add(pair.Key);
                }
                foreach (string id in done) sourceCooldownsR76212.Remove(id);
            }
            if (sourceSkillsOwnerR76212 != owner) return;
            if (Card != null && Card == sourceSkillsRuntimeR76212) Card = sourceSkillsOriginalR76212;
            ReleaseSourceBalanceObjectsR76212();
            abilities?.NotifyR31();
        }
        public bool TransferSourceCooldownsR76212(object from, object to)
        {
            if (from == null || !BradazaSourceCombatR76212.OwnerAlive(to)) return false;
            bool moved = false;
            foreach (var state in sourceCooldownsR76212.Values) if (state.owner == from) { state.owner = to; moved = true; }
            if (moved && sourceSkillsOwnerR76212 == from) sourceSkillsOwnerR76212 = to;
            return moved;
        }
        void ReleaseSourceBalanceObjectsR76212()
        {
            RestoreSourceDefinitionsR76212();
            if (sourceSkillsRuntimeR76212 != null && Card != sourceSkillsRuntimeR76212) Destroy(sourceSkillsRuntimeR76212);
            sourceSkillsOwnerR76212 = null; sourceSkillsOriginalR76212 = sourceSkillsRuntimeR76212 = null;
        }
        static void RescaleSourceCooldownR76212(float[] readyAt, int slot, float before, float after)
        {
            float remaining = readyAt[slot] - Time.time;
            if (remaining > 0f && before > 0f && after > 0f) readyAt[slot] = Time.time + remaining * after / before;
        }
        // The HUD reads cooldown lengths from the hero's ability definitions: show the balanced ones while balanced.
        void ApplySourceDefinitionsR76212(BradazaHeroCardR31 runtime)
        {
            RestoreSourceDefinitionsR76212();
            HeroDefinition hero = roster != null ? roster.CurrentHero : null;
            AbilityDefinition[] current = hero != null ? hero.Abilities : null;
            if (abilities == null || current == null || abilities.Abilities != current) return;
            var clones = (AbilityDefinition[])current.Clone();
            for (int i = 0; i < clones.Length && i < runtime.skills.Length; i++)
                if (clones[i] != null && runtime.skills[i] != null && runtime.skills[i].cooldown > clones[i].Cooldown)
                    clones[i] = AbilityDefinition.CloneWithCooldownR76212(clones[i], runtime.skills[i].cooldown);
            sourceSkillsHeroR76212 = hero; sourceSkillsOriginalDefinitionsR76212 = current; sourceSkillsDefinitionsR76212 = clones;
            abilities.Configure(clones);
        }
        void RestoreSourceDefinitionsR76212()
        {
            var clones = sourceSkillsDefinitionsR76212; var originals = sourceSkillsOriginalDefinitionsR76212;
            if (clones == null) return;
            // Clones still shown by the controller are only dropped (not destroyed) when it can't be handed the originals back.
            if (abilities != null && abilities.Abilities == clones && (roster == null || roster.CurrentHero == sourceSkillsHeroR76212))
            {
                abilities.Configure(originals);
                for (int i = 0; i < clones.Length; i++) if (clones[i] != null && (originals == null || i >= originals.Length || clones[i] != originals[i])) Destroy(clones[i]);
            }
            sourceSkillsDefinitionsR76212 = sourceSkillsOriginalDefinitionsR76212 = null; sourceSkillsHeroR76212 = null;
        }

        // ---- R75.4 / R75.5 ice dragon (Ayazhor): the Drakhor source moves in frost ----
        bool IsIceDragonR754 => Card != null && Card.id == "ICE_DRAGON";
        bool IceDragonCanCastR754(int token) => IsIceDragonR754 && DragonCanCastR37(token);
        void IceDragonOwnR754(GameObject fx) { if (fx == null) return; ownedFx.RemoveAll(x => x == null); ownedFx.Add(fx); }
        void IceDragonEffectR755(string name, Vector3 point, float seconds)
        {
            var fx = BradazaNativeFxR316.Begin("DRAGON_R37:" + name, Actor, null, point, 0f, seconds, seconds);
            if (fx == null) return;
            BradazaIceDragonFxR754.Native(fx); IceDragonOwnR754(fx.gameObject); fx.Release(true);
        }
        IEnumerator IceDragonCastR754(int slot, Combatant target, Vector3 point, HeroSkillR31 skill, int token)
        {
            if (slot == 1) { yield return IceDragonBreathR754(skill, point, token); yield break; }
            if (slot == 2) { yield return IceDragonWingsR754(skill, token); yield break; }
            if (slot == 4) { yield return IceDragonFlightR755(target, skill, token); yield break; }
            if (slot != 0) yield break;
            DragonPlayR33("WUDROGOTH_SPCA", .08f); float started = Time.time;
            yield return DragonWaitR33(1.81f, token);
            if (!IceDragonCanCastR754(token) || !DragonTargetReadyR33(target, skill.range, token)) yield break;
            yield return IceDragonProjectileR755(dragonVisualR33.FireballPrefab, "FIREBALL_TRAIL", target, 15f, token, () => {
                IceDragonEffectR755("FX_DrogothFireballProjectileExplosion", target.AimPoint, 2f); IceDragonHitR754(target, skill.factor, 0, token, target.transform.position); });
            yield return DragonWaitR33(Mathf.Max(0f, DragonClipSecondsR37("WUDROGOTH_SPCA", 2.67f) - (Time.time - started)), token);
        }

        // ---- R76.20.11 Altheron (K09) source casts, after WizardCastR76211 played the first clip ----
        bool WizardActiveR76211(WizardCastStateR76211 state) => state != null && !state.interrupted && wizardCastStateR76211 == state &&
            state.generation == wizardCastGenerationR76211 && Card == state.card && Actor != null && Actor.IsAlive && Actor.CanUseAbilitiesR29;
        IEnumerator WizardWaitR76211(WizardCastStateR76211 state, float until)
        { while (Time.time < until && WizardActiveR76211(state)) yield return null; if (!WizardActiveR76211(state)) state.interrupted = true; }
        bool WizardChannelCutR76211 => !ExternalControlR768 && (BradazaPointerUtility.SecondaryPressed || (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame));
        // K09_2: 2.5 s charge, then 11 strikes every 0.5 s on enemies in the area (factor/11 each, 0.75 s stun on the first); right click/Esc cuts the channel.
        IEnumerator WizardLightningR76211(WizardCastStateR76211 state, Vector3 point)
        {
            state.fx.LightningCharge(WizardLightningPreparationR76211);
            yield return WizardWaitR76211(state, state.began + state.clipSeconds);
            if (state.interrupted) yield break;
            state.fx.PlayClip(BradazaWizardClipR76211.LightningLoop);
            BradazaAudioR76228.SkillExecuted(this, state.slot); BradazaAudioR76228.HeroSkillCast(this, state.slot);
            var attack = state.sourceAttack.WithKinds(BradazaSourceDamageKindR76212.Magic);
            var stunned = new HashSet<Combatant>(); float snapshot = Actor.AttackDamage, start = Time.time;
            channelUntil = start + WizardLightningChannelR76211;
            try
            {
                for (int beat = 1; beat <= WizardLightningBeatsR76211; beat++)
                {
                    float at = start + beat * WizardLightningBeatR76211;
                    while (Time.time < at && WizardActiveR76211(state) && !WizardChannelCutR76211) yield return null;
                    if (!WizardActiveR76211(state)) { state.interrupted = true; yield break; }
                    if (Time.time < at) break;
                    using (BradazaStatusSourceR40.Use(state.skill.icon, state.skill.title, state.skill.id))
                        foreach (Combatant enemy in BradazaHeroWorldR31.Actors)
                        {
                            if (!BradazaHeroWorldR31.Enemy(Actor, enemy) || BradazaHeroWorldR31.Distance(point, enemy.transform.position) > state.radius) continue;
                            state.fx.LightningBolt(enemy);
                            Deal(enemy, state.factor / WizardLightningBeatsR76211, BradazaDamageKind.Magic, snapshot, false, attack);
                            if (enemy.IsAlive && stunned.Add(enemy)) BradazaHeroWorldR31.Stun(enemy, .75f);
                        }
                    BradazaAudioR76228.Lightning(gameObject, "K09", point);
                }
            }
            finally { channelUntil = 0f; }
            if (!WizardActiveR76211(state)) { state.interrupted = true; yield break; }
            float end = state.fx.PlayClip(BradazaWizardClipR76211.LightningEnd);
            yield return WizardWaitR76211(state, Time.time + end);
            if (!state.interrupted) state.completed = true;
        }
        // K09_3: light from the staff after the 2 s beam time; at 2.2 s every enemy within the radius of the impact takes factor and a light knock.
        IEnumerator WizardIstariR76211(WizardCastStateR76211 state, Combatant target)
        {
            yield return WizardWaitR76211(state, state.began + WizardIstariBeamR76211);
            if (state.interrupted || !CanTargetSkillR3120(state.slot, target, out _)) { state.interrupted = true; yield break; }
            BradazaAudioR76228.SkillExecuted(this, state.slot); BradazaAudioR76228.HeroSkillCast(this, state.slot);
            state.fx.Istari(target, Mathf.Max(.3f, state.skill.duration));
            yield return WizardWaitR76211(state, state.began + WizardIstariImpactR76211);
            if (state.interrupted || target == null) { state.interrupted = true; yield break; }
            Vector3 centre = target.transform.position; var attack = state.sourceAttack.WithKinds(BradazaSourceDamageKindR76212.Magic);
            using (BradazaStatusSourceR40.Use(state.skill.icon, state.skill.title, state.skill.id))
                Around(centre, state.radius, false, a => DealImpactR76210(a, state.factor, centre, 1f, .4f, .5f, Vector3.zero, BradazaDamageKind.Magic, -1f, false, attack), false);
            yield return WizardWaitR76211(state, state.began + Mathf.Max(state.clipSeconds, WizardIstariImpactR76211));
            if (!state.interrupted) state.completed = true;
        }
        // K09_5: 4.3 s charge, then a burst over the radius: factor to every enemy, launching all but bosses and structures.
        IEnumerator WizardWordR76211(WizardCastStateR76211 state)
        {
            state.fx.WordCharge(WizardWordImpactR76211, state.radius);
            yield return WizardWaitR76211(state, state.began + WizardWordImpactR76211);
            if (state.interrupted) yield break;
            Vector3 centre = transform.position; var attack = state.sourceAttack.WithKinds(BradazaSourceDamageKindR76212.Magic);
            BradazaAudioR76228.SkillExecuted(this, state.slot); BradazaAudioR76228.HeroSkillCast(this, state.slot);
            state.fx.WordBurst(centre, state.radius); BradazaWizardCameraImpulseR76211.Play(centre, state.radius);
            using (BradazaStatusSourceR40.Use(state.skill.icon, state.skill.title, state.skill.id))
                Around(centre, state.radius, false, a => DealImpactR76210(a, state.factor, centre, 3f, 1.6f, .8f, default, BradazaDamageKind.Magic, -1f, false, attack), false);
            yield return WizardWaitR76211(state, state.began + Mathf.Max(state.clipSeconds, WizardWordImpactR76211 + BradazaWizardSourceFxR76211.WordWaveSeconds));
            if (!state.interrupted) state.completed = true;
        }
    }
}
