/*
 * Runs the giant's attack cycle (punch, structure kick, area stomp, rock grab then throw) as timed
 * actions driven by animation clips. TryBegin picks an action and starts it through BeginAction,
 * which records the clip length. Tick is then called every frame to advance the action clock,
 * apply each hit once at a fixed moment in the clip, and return to idle or chain into the throw.
 * Area, Valid, VerticalContact, ClearImpactPath and Damage share the filtering and damage path for
 * melee hits and for rock impacts reported back through RockImpact. Initialize must run before
 * TryBegin or Tick, since both read unit and model.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    [DisallowMultipleComponent]
    public sealed class BradazaMobaGiantCombatR7612 : MonoBehaviour
    {
        /// <summary>
        /// Grab is only a lead-in: when its clip ends, Tick either turns it into Throw or cancels.
        /// None is the idle state that lets TryBegin start something.
        /// </summary>
        private enum Action { None, Punch, Kick, Grab, Throw, Stomp }
        /// <summary>
        /// One buffer is shared by every instance, and it holds at most 48 hits per ClearImpactPath
        /// ray.
        /// </summary>
        private static readonly RaycastHit[] sightHits = new RaycastHit[48];

        public string Status { get; private set; } = "İlerliyor";

        public int Punches { get; private set; }
        public int Stomps { get; private set; }
        public int Rocks { get; private set; }
        public int Hits { get; private set; }
        public float EffectiveDamage { get; private set; }

        private BradazaMobaUnitR765 unit;
        private BradazaMobaGiantModelR7612 model;
        private Action action;
        private Combatant victim;
        /// <summary>
        /// clock counts seconds into the current action and duration is its clip length;
        /// nextAttack, nextRock and nextStomp are absolute Time.time deadlines.
        /// </summary>
        private float clock, duration, nextAttack, nextRock, nextStomp;
        /// <summary>
        /// Set once when the grab ends, so the throw goes where the target was at that moment even
        /// if it moves during the throw clip.
        /// </summary>
        private Vector3 lockedPoint;
        /// <summary>
        /// Captured at action start, after Face has turned the giant, so Area's cone uses the
        /// direction the swing began in.
        /// </summary>
        private Vector3 facing;

        public void Initialize(BradazaMobaUnitR765 owner, BradazaMobaGiantModelR7612 presentation)
        {
            unit = owner;
            model = presentation;
            model.ShowRock(false);
            // The first stomp is held back until 2 seconds after setup; after that TryBegin spaces
            // stomps 12 seconds apart.
            nextStomp = Time.time + 2f;
        }

        /// <summary>
        /// Returns false when idle or when the action was cut off because the giant or the match
        /// stopped; otherwise true, including frames where a grab is cancelled.
        /// </summary>
        public bool Tick()
        {
            if (action == Action.None) return false;
            if (unit == null || unit.Actor == null || !unit.Actor.IsAlive || !unit.Match.Running)
            {
                Cancel(false); return false;
            }
            // Each hit fires only when its moment in the clip falls between the old and new clock,
            // so a hit lands once even if a frame is long.
            float previous = clock;
            clock += Time.deltaTime;
            if (action == Action.Punch && BradazaMobaGiantRulesR7612.Crossed(previous, clock, 1.4f))
            {
                Punches++;
                // An 80° arc hits targets up to 40° either side of facing within 3.6 units.
                Area(transform.position, 3.6f, 80f, 125f, false);
            }
            if (action == Action.Kick && BradazaMobaGiantRulesR7612.Crossed(previous, clock, 1.1f))
            {
                // Kicks count toward Punches. A kick hits only the chosen victim, and only if it
                // is still valid, within 3.4 units and in line of sight at impact.
                Punches++;
                if (Valid(victim, false) && BradazaCombatGeometry.FlatDistanceToBody(transform.position, victim) <= 3.4f
                    && BradazaMobaMatchR765.LineOfSight(unit.Actor, victim))
                    Damage(victim, 225f);
            }
            if (action == Action.Stomp && BradazaMobaGiantRulesR7612.Crossed(previous, clock, 1.3666667f))
            {
                Stomps++;
                Area(transform.position, 4.5f, 360f, 240f, false);
                Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "giant", "slam", transform.position, 0.9f);
                BradazaMobaGiantImpactR7612.Emit(unit.Match, model, transform.position, true);
            }
            // This is re-set every frame after 0.667 s, so the rock stays shown for the rest of
            // the grab.
            if (action == Action.Grab && clock >= 0.6666667f) model.ShowRock(true);
            if (action == Action.Throw && BradazaMobaGiantRulesR7612.Crossed(previous, clock, 1.2333333f))
            {
                model.ShowRock(false);
                Rocks++;
                Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "giant", "rock_throw",
                    model.rockSocket != null ? model.rockSocket.position : transform.position, 0.9f);
                BradazaMobaGiantRockR7612.Launch(this, unit, model, lockedPoint);
            }
            if (clock < duration) return true;
            // When the grab finishes, the target must still be targetable, within 17 flat units
            // and in sight, or the throw is dropped.
            if (action == Action.Grab)
            {
                if (!unit.Match.CanTarget(unit, victim) ||
                    Flat(transform.position, victim.transform.position) > 17f ||
                    !BradazaMobaMatchR765.LineOfSight(unit.Actor, victim)) { Cancel(false); return true; }
                // Air targets are aimed at their aim point; ground targets at their feet raised
                // 0.2 units.
                lockedPoint = IsAir(victim) ? victim.AimPoint : victim.transform.position + Vector3.up * 0.2f;
                Face(lockedPoint);
                BeginAction(Action.Throw, "RockThrow", model.rockThrow);
                model.ShowRock(true);
                return true;
            }
            // Every other action ends here with a 0.35 s pause before the next attack.
            action = Action.None;
            nextAttack = Time.time + 0.35f;
            model.ShowRock(false);
            model.visual.Idle();
            Status = "İlerliyor";
            return true;
        }

        /// <summary>
        /// Returns true while an action is running so the caller treats the giant as busy. It
        /// returns false when no attack could start.
        /// </summary>
        public bool TryBegin(Combatant target)
        {
            if (action != Action.None) return true;
            if (target == null || Time.time < nextAttack || !unit.Match.CanTarget(unit, target) ||
                !BradazaMobaMatchR765.LineOfSight(unit.Actor, target)) return false;
            float distance = BradazaCombatGeometry.FlatDistanceToBody(transform.position, target);
            victim = target; Face(target.transform.position);

            // The stomp takes priority over everything else once its timer is ready and a
            // non-structure enemy is within 3.8 units; melee comes next, then the rock.
            if (Time.time >= nextStomp && NearbyGroundEnemy())
            {
                nextStomp = Time.time + 12f;
                return BeginAction(Action.Stomp, "Stomp", model.stomp);
            }
            // Melee needs a ground target within 3.1 units. Structures get the kick clip and every
            // other target gets the punch.
            if (distance <= 3.1f && !IsAir(target))
            {
                var targetUnit = target.GetComponent<BradazaMobaUnitR765>();
                return targetUnit != null && targetUnit.IsStructure
                    ? BeginAction(Action.Kick, "Structure", model.structure)
                    : BeginAction(Action.Punch, "Attack", model.visual.attack);
            }
            // The 8 s rock cooldown is set only when a grab actually starts.
            if (BradazaMobaGiantRulesR7612.CanThrow(distance, Time.time >= nextRock))
            {
                nextRock = Time.time + 8f;
                return BeginAction(Action.Grab, "RockGrab", model.grab);
            }
            return false;
        }

        private bool BeginAction(Action next, string state, AnimationClip clip)
        {
            // If the clip can't play, the giant goes idle and waits 1 s instead of Cancel's 0.35
            // s; the second assignment overrides the shorter one.
            if (!model.Play(state, clip)) { Cancel(false); nextAttack = Time.time + 1f; return false; }
            action = next; clock = 0f; duration = clip.length;
            facing = transform.forward;
            Status = next == Action.Stomp ? "Yere vuruyor"
                : next == Action.Grab ? "Taşı kaldırıyor"
                : next == Action.Throw ? "Taş fırlatıyor"
                : next == Action.Kick ? "Kuleyi tekmeliyor" : "Yakın saldırı";
            // Throw is excluded because Tick shows the rock right after starting it.
            if (next != Action.Throw) model.ShowRock(false);
            if (next == Action.Punch || next == Action.Kick)
                Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "giant", "attack", transform.position, 0.78f);
            else if (next == Action.Grab)
                Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "giant", "rock_lift", transform.position, 0.86f);
            return true;
        }

        /// <summary>
        /// Structures are skipped, so towers and buildings alone never trigger a stomp.
        /// </summary>
        private bool NearbyGroundEnemy()
        {
            foreach (Combatant enemy in unit.Match.CandidatesR768)
            {
                var enemyUnit = enemy != null ? enemy.GetComponent<BradazaMobaUnitR765>() : null;
                if (enemyUnit != null && enemyUnit.IsStructure) continue;
                if (Valid(enemy, false) && Flat(transform.position, enemy.transform.position) <= 3.8f &&
                    unit.Match.CanTarget(unit, enemy) && BradazaMobaMatchR765.LineOfSight(unit.Actor, enemy)) return true;
            }
            return false;
        }

        /// <summary>
        /// The base 180 × damageScale is later multiplied by RockAmount(isStructure)/180, so the
        /// result is RockAmount × damageScale. For example, with damageScale 0.5 a target takes
        /// half of RockAmount. The impact sound plays only if some target lost health.
        /// </summary>
        public void RockImpact(Vector3 point, float damageScale, BradazaSourceAttackR76212 sourceAttack)
        {
            if (Area(point, 1.6f, 360f, 180f * damageScale, true, true, sourceAttack))
                Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "giant", "rock_impact", point, 0.9f);
        }

        /// <summary>
        /// Hits every valid candidate inside the radius and arc that also passes the height and
        /// clear-path checks; returns true if any of them lost health.
        /// </summary>
        private bool Area(Vector3 center, float radius, float arc, float amount, bool air, bool rock = false,
            Bradaza.Combat.BradazaSourceAttackR76212? capturedAttack = null)
        {
            bool any = false;
            foreach (Combatant c in unit.Match.CandidatesR768)
            {
                if (!Valid(c, air)) continue;
                Vector3 d = c.transform.position - center; d.y = 0f;
                // An arc of 359 or more skips the angle test. A target standing almost exactly on
                // the center is also kept, because its direction is undefined.
                if (BradazaCombatGeometry.FlatDistanceToBody(center, c) > radius ||
                    arc < 359f && d.sqrMagnitude > 0.001f && Vector3.Angle(facing, d) > arc * 0.5f) continue;
                if (!VerticalContact(c, center.y, rock) || !ClearImpactPath(center, c)) continue;
                var enemy = c.GetComponent<BradazaMobaUnitR765>();
                float scale = rock
                    ? BradazaMobaGiantRulesR7612.RockAmount(enemy != null && enemy.IsStructure) / 180f
                    : 1f;
                float applied = Damage(c, amount * scale, rock, capturedAttack);
                any |= applied > 0f;
                // The knockback profile depends on the source: rock, stomp or punch. A kick
                // reaching Area would get none.
                if (rock)
                    BradazaImpactMotionR76210.Launch(c, center, applied, 1.7f, 0.65f, 0.58f);
                else if (action == Action.Stomp)
                    BradazaImpactMotionR76210.Launch(c, center, applied, 2.2f, 1.1f, 0.7f);
                else if (action == Action.Punch)
                    BradazaImpactMotionR76210.Launch(c, center, applied, 2f, 0.8f, 0.62f, facing);
            }
            return any;
        }
        /// <summary>
        /// Rejects dead, inactive, off-map, other-scene, allied and air-rule-excluded targets. It
        /// also rejects probe units, structures the match hasn't unlocked, and anything carrying
        /// BradazaMobaLugoridR7611.
        /// </summary>
        private bool Valid(Combatant enemy, bool air)
        {
            if (unit == null || unit.Match == null || !unit.Match.Running || enemy == null || !enemy.IsAlive ||
                !enemy.gameObject.activeInHierarchy || enemy.gameObject.scene != gameObject.scene ||
                !unit.Match.Map.Contains(enemy.transform.position) ||
                !Combatant.AreEnemiesR29(unit.Actor, enemy) || !BradazaAirRulesR37.CanHit(unit.Actor, enemy, air))
                return false;
            var otherUnit = enemy.GetComponent<BradazaMobaUnitR765>();
            if (otherUnit != null && (otherUnit.Probe || (otherUnit.IsStructure && !unit.Match.Unlocked(otherUnit))))
                return false;
            return enemy.GetComponent<BradazaMobaLugoridR7611>() == null;
        }
        /// <summary>
        /// Melee needs the target's feet within 2 units of the hit height. Rocks on air targets
        /// compare the aim point with a 2.4 tolerance. Rocks on ground targets accept any solid own
        /// collider whose bounds, padded by 0.35, span the height, and otherwise fall back to the
        /// aim point within 1.6.
        /// </summary>
        private static bool VerticalContact(Combatant enemy, float height, bool rock)
        {
            if (!rock) return Mathf.Abs(enemy.transform.position.y - height) <= 2f;
            if (IsAir(enemy)) return Mathf.Abs(enemy.AimPoint.y - height) <= 2.4f;
            foreach (Collider c in enemy.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.GetComponentInParent<Combatant>() == enemy)
                {
                    Bounds b = c.bounds;
                    if (height >= b.min.y - 0.35f && height <= b.max.y + 0.35f) return true;
                }
            return Mathf.Abs(enemy.AimPoint.y - height) <= 1.6f;
        }
        /// <summary>
        /// Returns the health actually lost, clamped at zero, rather than the requested amount.
        /// Only real losses count toward Hits and EffectiveDamage.
        /// </summary>
        private float Damage(
            Combatant enemy,
            float amount,
            bool alreadyScaled = false,
            BradazaSourceAttackR76212? capturedAttack = null)
        {
            float before = enemy.CurrentHealth;
            // Stomp is tagged as Other damage; punches, kicks and rocks as Normal.
            bool stomp = !alreadyScaled && action == Action.Stomp;
            string rawId = alreadyScaled
                ? "WildMountainGiantRockThrowWarhead"
                : stomp
                    ? "WildMountainGiantStomp"
                    : action == Action.Kick
                        ? "WildMountainGiantRockMeleeAttack"
                        : "WildMountainGiantPunch1";
            // A rock passes in the attack captured at launch; melee builds a fresh one each hit.
            var attack = capturedAttack ?? new BradazaSourceAttackR76212(
                stomp
                    ? BradazaSourceDamageKindR76212.Other
                    : BradazaSourceDamageKindR76212.Normal,
                rawId,
                unit.Actor);
            // Melee scales by AttackDamage/125. For example, AttackDamage 150 turns a punch of 80
            // into 96 and a kick of 225 into 270. Rock amounts are passed through unchanged.
            enemy.ApplyDamage(new DamageInfo(gameObject, amount * (alreadyScaled ? 1f : unit.Actor.AttackDamage / 125f),
                enemy.AimPoint, BradazaDamageKind.PureNormal, attack));
            float applied = Mathf.Max(0f, before - enemy.CurrentHealth);
            if (applied > 0f)
            {
                Hits++; EffectiveDamage += applied;
                if (!alreadyScaled)
                    Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "giant", "hit", enemy.AimPoint, 0.72f);
            }
            return applied;
        }

        /// <summary>
        /// Casts from 0.3 above the impact point to the target's aim point. Any hit collider that
        /// does not belong to a Combatant blocks the impact.
        /// </summary>
        private bool ClearImpactPath(Vector3 point, Combatant enemy)
        {
            Vector3 origin = point + Vector3.up * 0.3f;
            Vector3 offset = enemy.AimPoint - origin;
            if (offset.sqrMagnitude < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(
                origin, offset.normalized, sightHits, offset.magnitude, ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer counts as blocked, because hits past the 48th can't be checked.
            if (count == sightHits.Length) return false;
            for (int i = 0; i < count; i++)
                if (sightHits[i].collider != null &&
                    sightHits[i].collider.GetComponentInParent<Bradaza.Combat.Combatant>() == null)
                    return false;
            return true;
        }

        /// <summary>
        /// Clears the action and the victim. Pass true to leave the current animation playing
        /// instead of returning to idle.
        /// </summary>
        public void Cancel(bool preserveReaction = false)
        {
            action = Action.None; victim = null;
            // This never shortens a longer cooldown that is already pending, such as the 1 s set
            // after a failed clip.
            nextAttack = Mathf.Max(nextAttack, Time.time + 0.35f);
            if (model != null)
            {
                model.ShowRock(false);
                if (!preserveReaction && unit != null && unit.Actor != null && unit.Actor.IsAlive) model.visual.Idle();
            }
            Status = "İlerliyor";
        }
        private void Face(Vector3 point)
        {
            Vector3 direction = point - transform.position; direction.y = 0f;
            if (direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(direction);
        }
        private static bool IsAir(Combatant actor)
        {
            // Targets without an air body component count as ground.
            return actor.GetComponent<BradazaAirBodyR37>()?.ActiveR37 ?? false;
        }
        private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
        /// <summary>
        /// Disabling the component stops any action in progress, hides the rock and returns the
        /// model to idle.
        /// </summary>
        private void OnDisable() { Cancel(); }
    }
}
