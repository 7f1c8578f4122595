/*
 * Drives a world creature NPC each frame: it idles at its spawn point, targets the PlayerMotor's
 * Combatant once it is within vision range and in line of sight, chases it, attacks on a cooldown
 * and walks home when pulled past the leash range. Update is a priority chain in which outside
 * motion control, freezing and fear come before the creature's own Idle, Attacking, HitReaction
 * and Dead states. Think runs only every thinkInterval seconds, while ValidateTarget and movement
 * run every frame. BeginAttack opens a timed swing window, and TickAttack lands the damage once at
 * a normalized point inside it. Damage and death arrive through Combatant events subscribed in
 * OnEnable.
 */
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Enemies
{
    [RequireComponent(typeof(Combatant), typeof(CharacterController), typeof(Targetable))]
    public sealed class BradazaWorldCreatureNpcR22 : MonoBehaviour
    {
        /// <summary>
        /// Tuning data read every frame; while it is null Update does nothing, and Kind and
        /// DisplayName fall back to defaults.
        /// </summary>
        [SerializeField] private BradazaWorldCreatureDefinitionR22 definition;
        /// <summary>
        /// Optional: every call through it is null-conditional, so the creature still moves and
        /// fights without animations.
        /// </summary>
        [SerializeField] private BradazaWorldCreatureAnimationsR22 animations;
        private Combatant actor;
        private CharacterController motor;
        /// <summary>
        /// Current opponent; null means the creature is idle or heading home.
        /// </summary>
        private Combatant target;
        private State state = State.Idle;
        /// <summary>
        /// Captured in Awake; leash, return and arrival checks all measure from it on the ground
        /// plane.
        /// </summary>
        private Vector3 home;
        private float verticalSpeed;
        /// <summary>
        /// Starts at 0, so the first Update that gets past the early exits runs Think at once.
        /// </summary>
        private float nextThink;
        private float nextAttack;
        /// <summary>
        /// End time shared by Attacking and HitReaction; TickAttack also derives the swing's start
        /// time from it.
        /// </summary>
        private float stateEndsAt;
        /// <summary>
        /// Makes each swing deal damage at most once; BeginAttack clears it and TickAttack sets it
        /// at the hit moment.
        /// </summary>
        private bool attackApplied;
        /// <summary>
        /// Flipped by each BeginAttack and passed to Attack, so consecutive swings alternate
        /// between true and false.
        /// </summary>
        private bool alternateAttack;
        /// <summary>
        /// Set when the leash breaks; while true, Think acquires no new target. It clears within
        /// 0.45 units of home or when a player hits the creature inside the leash.
        /// </summary>
        private bool returningHome;
        /// <summary>
        /// Built in BeginAttack and attached to the damage TickAttack applies later in the same
        /// swing.
        /// </summary>
        private BradazaSourceAttackR76212 attackSourceR76212;

        /// <summary>
        /// Falls back to CaveTroll when no definition is assigned.
        /// </summary>
        public BradazaWorldCreatureKindR22 Kind => definition != null ? definition.kind : BradazaWorldCreatureKindR22.CaveTroll;
        public string DisplayName => definition != null ? definition.displayName : name;

        /// <summary>
        /// Only swaps data; home, state and target keep their current values.
        /// </summary>
        public void Configure(BradazaWorldCreatureDefinitionR22 sourceDefinition, BradazaWorldCreatureAnimationsR22 sourceAnimations)
        {
            definition = sourceDefinition;
            animations = sourceAnimations;
        }

        private void Awake()
        {
            actor = GetComponent<Combatant>();
            motor = GetComponent<CharacterController>();
            // Home stays at the position held during Awake, even if the object is moved later.
            home = transform.position;
        }

        private void OnEnable()
        {
            // Fetches the Combatant if actor is still null, so the event subscriptions below have
            // an instance to attach to.
            if (actor == null) actor = GetComponent<Combatant>();
            actor.Damaged += OnDamaged;
            actor.Died += OnDied;
        }

        private void OnDisable()
        {
            if (actor == null) return;
            actor.Damaged -= OnDamaged;
            actor.Died -= OnDied;
        }

        private void Start() => animations?.Idle();

        private void Update()
        {
            // The IsAlive check also stops behaviour in the gap before OnDied sets Dead.
            if (definition == null || actor == null || motor == null || state == State.Dead || !actor.IsAlive) return;
            // While BradazaEntFireMotionR76213 controls the actor, the creature drops its target
            // and its pending swing and applies no movement or gravity of its own.
            if (BradazaEntFireMotionR76213.Controls(actor))
            {
                state = State.Idle;
                attackApplied = true;
                target = null;
                verticalSpeed = 0f;
                return;
            }
            // During an impact motion the target is kept, but the swing is cancelled and
            // nextAttack is pushed at least 0.15 s past the current frame. For example, a cooldown
            // due at 10.0 with the impact's last frame at 10.05 moves to 10.2.
            if (BradazaImpactMotionR76210.IsActive(actor))
            {
                state = State.Idle;
                attackApplied = true;
                verticalSpeed = 0f;
                nextAttack = Mathf.Max(nextAttack, Time.time + 0.15f);
                return;
            }
            // Pause follows the frozen flag every frame, so the animation resumes as soon as the
            // actor thaws.
            animations?.Pause(actor.IsFrozen);
            if (actor.IsFrozen) return;
            // Fear drops the target and moves along FearDirection at run speed before any state
            // logic runs.
            if (actor.IsFrightened)
            {
                state = State.Idle;
                target = null;
                MoveDirection(actor.FearDirection, true);
                return;
            }
            // A running swing plays to its end with no retargeting or movement.
            if (state == State.Attacking)
            {
                TickAttack();
                return;
            }
            // The creature stays in place until stateEndsAt and then returns to Idle.
            if (state == State.HitReaction)
            {
                ApplyGravity();
                if (Time.time >= stateEndsAt) state = State.Idle;
                return;
            }

            ValidateTarget();
            if (Time.time >= nextThink)
            {
                nextThink = Time.time + definition.thinkInterval;
                Think();
            }

            // When air rules forbid a basic attack, the creature keeps the target but neither
            // approaches nor swings.
            if (target != null && !BradazaAirRulesR37.CanBasic(actor, target))
            {
                animations?.Idle();
                ApplyGravity();
                return;
            }

            if (target != null)
            {
                float distance = FlatDistance(transform.position, target.transform.position);
                Face(target.transform.position);
                // In range it stands and swings once the cooldown has passed and sight is clear.
                // Out of range it walks, or runs from runStartDistance on.
                if (distance <= definition.attackRange)
                {
                    animations?.Idle();
                    ApplyGravity();
                    if (Time.time >= nextAttack && HasLineOfSight(target)) BeginAttack();
                }
                else MoveToward(target.transform.position, distance >= definition.runStartDistance);
            }
            else if (FlatDistance(transform.position, home) > 0.45f)
            {
                // With no target it heads home, running from runStartDistance on, and counts as
                // home within 0.45 units.
                float distance = FlatDistance(transform.position, home);
                MoveToward(home, distance >= definition.runStartDistance);
            }
            else
            {
                returningHome = false;
                animations?.Idle();
                ApplyGravity();
            }
        }

        private void Think()
        {
            // This leash test measures the creature's own distance from home; past it the target
            // is dropped and acquisition waits until the creature is back.
            if (FlatDistance(transform.position, home) > definition.leashRange)
            {
                target = null;
                returningHome = true;
                return;
            }
            if (returningHome) return;
            if (target == null)
            {
                // Only the first PlayerMotor found is checked, and it is taken only if its
                // Combatant is alive, within visionRange and in line of sight.
                PlayerMotor player = FindAnyObjectByType<PlayerMotor>();
                Combatant candidate = player != null ? player.GetComponent<Combatant>() : null;
                if (candidate != null && candidate.IsAlive && FlatDistance(transform.position, candidate.transform.position) <= definition.visionRange && HasLineOfSight(candidate))
                    target = candidate;
            }
        }

        private void ValidateTarget()
        {
            if (target == null) return;
            // Here the leash measures the target's distance from home, so a player standing more
            // than leashRange from home is dropped even when the creature is beside home.
            if (!target.IsAlive || !target.gameObject.activeInHierarchy || FlatDistance(home, target.transform.position) > definition.leashRange)
            {
                target = null;
                returningHome = true;
            }
        }

        private void BeginAttack()
        {
            if (!BradazaAirRulesR37.CanBasic(actor, target)) return;
            BradazaSourceCombatR76212.EnsureActor(actor);
            BradazaSourceProfileR76212 profile = actor.SourceProfileR76212;
            // The attack uses the profile's default kind with an id of the profile id plus
            // ":basic", or Melee and a fixed id when the actor has no profile.
            attackSourceR76212 = new BradazaSourceAttackR76212(
                profile != null ? profile.defaultAttack : BradazaSourceDamageKindR76212.Melee,
                profile != null ? profile.id + ":basic" : "Bradaza:WorldCreature:Basic",
                actor);
            state = State.Attacking;
            attackApplied = false;
            alternateAttack = !alternateAttack;
            // The animation window and the cooldown start together. With 1.2 s of animation and a
            // 2 s cooldown, a swing at 5.0 ends at 6.2 and the next can start at 7.0.
            stateEndsAt = Time.time + definition.attackAnimationSeconds;
            nextAttack = Time.time + definition.attackCooldown;
            // Snaps to face the target at once instead of turning gradually.
            Face(target.transform.position, true);
            animations?.Attack(alternateAttack);
        }

        private void TickAttack()
        {
            ApplyGravity();
            // The start time is rebuilt from stateEndsAt, with the duration floored at 0.01 s.
            // With 1.2 s and attackHitNormalized 0.5, a swing started at 5.0 hits at 5.6.
            float duration = Mathf.Max(0.01f, definition.attackAnimationSeconds);
            float startedAt = stateEndsAt - duration;
            if (!attackApplied && Time.time >= startedAt + duration * definition.attackHitNormalized)
            {
                attackApplied = true;
                // Damage lands only if the target is alive, within 1.2 times attackRange, visible
                // and allowed by air rules; otherwise the swing misses but still counts as
                // applied.
                if (target != null && target.IsAlive && FlatDistance(transform.position, target.transform.position) <= definition.attackRange * 1.2f && HasLineOfSight(target) && BradazaAirRulesR37.CanBasic(actor, target))
                    target.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage, target.AimPoint, BradazaDamageKind.Auto, attackSourceR76212));
            }
            if (Time.time >= stateEndsAt)
            {
                state = State.Idle;
                animations?.Idle();
            }
        }

        private void OnDamaged(Combatant victim, DamageInfo damage)
        {
            if (state == State.Dead || !actor.IsAlive) return;
            // The attacker is looked up on the damage source first, then on its parents.
            Combatant attacker = damage.Source != null ? damage.Source.GetComponent<Combatant>() : null;
            if (attacker == null && damage.Source != null) attacker = damage.Source.GetComponentInParent<Combatant>();
            // Only a living attacker with a PlayerMotor, standing inside the leash, becomes the
            // target, and this also cancels the return home.
            if (attacker != null && attacker != actor && attacker.IsAlive && attacker.GetComponent<PlayerMotor>() != null && FlatDistance(home, attacker.transform.position) <= definition.leashRange)
            {
                target = attacker;
                returningHome = false;
            }
            // A hit reaction never interrupts a swing or an impact motion, and it is skipped when
            // hitReactionSeconds is 0 or less.
            if (!BradazaImpactMotionR76210.IsActive(actor) && state != State.Attacking && definition.hitReactionSeconds > 0f)
            {
                state = State.HitReaction;
                stateEndsAt = Time.time + definition.hitReactionSeconds;
                animations?.Hit();
            }
        }

        private void OnDied(Combatant victim, DamageInfo damage)
        {
            // Dead makes Update return at once; unpausing first lets the death animation play even
            // if the creature was frozen.
            state = State.Dead;
            target = null;
            animations?.Pause(false);
            animations?.Death();
        }

        private bool HasLineOfSight(Combatant other)
        {
            Vector3 from = actor.AimPoint;
            Vector3 to = other.AimPoint;
            Vector3 delta = to - from;
            // Points closer than about 0.03 units count as visible, so no zero-length ray is cast.
            if (delta.sqrMagnitude < 0.001f) return true;
            // Any non-trigger collider on the line blocks sight unless it belongs to the viewer or
            // the target; a collider with no Combatant also blocks.
            RaycastHit[] hits = Physics.RaycastAll(from, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Combatant blocked = hit.collider.GetComponentInParent<Combatant>();
                if (blocked != actor && blocked != other) return false;
            }
            return true;
        }

        private void MoveToward(Vector3 destination, bool run)
        {
            Vector3 direction = destination - transform.position;
            direction.y = 0f;
            MoveDirection(direction, run);
        }

        private void MoveDirection(Vector3 direction, bool run)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                animations?.Idle();
                ApplyGravity();
                return;
            }
            Face(transform.position + direction);
            // Run only chooses the animation; both gaits move at actor.MoveSpeed.
            if (run) animations?.Run();
            else animations?.Walk();
            // Horizontal movement is skipped while the CharacterController is disabled.
            if (motor.enabled) motor.Move(direction.normalized * actor.MoveSpeed * Time.deltaTime);
            ApplyGravity();
        }

        private void ApplyGravity()
        {
            if (!motor.enabled) return;
            // When grounded and falling, speed is held at -2 to keep the controller pressed down;
            // otherwise it accelerates downward at 28 units per second squared.
            verticalSpeed = motor.isGrounded && verticalSpeed < 0f
                ? -2f
                : verticalSpeed - 28f * Time.deltaTime;
            motor.Move(Vector3.up * verticalSpeed * Time.deltaTime);
        }

        private void Face(Vector3 point, bool instant = false)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) return;
            Quaternion rotation = Quaternion.LookRotation(direction);
            // Each frame the creature turns by a turnSpeed times deltaTime fraction of the
            // remaining angle, or all the way when instant is set.
            transform.rotation = Quaternion.Slerp(transform.rotation, rotation, instant ? 1f : definition.turnSpeed * Time.deltaTime);
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Heights are zeroed, so every range check works on the ground plane.
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private enum State { Idle, Attacking, HitReaction, Dead }
    }
}
