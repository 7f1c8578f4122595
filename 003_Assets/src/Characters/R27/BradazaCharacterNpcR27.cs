/*
 * Drives a non-player combatant each frame. It picks an enemy, chases it, swings a timed basic
 * attack, reacts to hits, and walks back home when the target leaves the leash range. Update runs
 * a small state machine of Idle, Attacking, HitReaction and Dead, and calls Think only every
 * thinkInterval seconds. BeginAttack sets the timing and attack fields that TickAttack later reads
 * to land exactly one hit per swing. OnEnable subscribes OnDamaged and OnDied so damage can
 * retarget the NPC or end it. When a BradazaCharacterSkillsR29 component is present, it supplies
 * range, enemy search, attack pacing and hits, and the simpler definition-based path is used only
 * without it.
 */
using UnityEngine;
using Bradaza.Combat;
using Bradaza.Player;

namespace Bradaza.Characters.R27
{
    [RequireComponent(typeof(Combatant), typeof(CharacterController), typeof(Targetable))]
    public sealed class BradazaCharacterNpcR27 : MonoBehaviour
    {
        /// <summary>
        /// Supplies the ranges, timings and turn speed used below; Update does nothing while it is
        /// null.
        /// </summary>
        [SerializeField] private BradazaCharacterDefinitionR27 definition;
        [SerializeField] private BradazaCharacterAnimationsR27 animations;

        private Combatant actor;
        private BradazaCharacterSkillsR29 skills;
        private CharacterController motor;
        private Combatant target;
        private State state;
        /// <summary>
        /// Spawn position captured in Awake; both leash checks and the idle return path measure
        /// from here.
        /// </summary>
        private Vector3 home;
        private float verticalSpeed;
        /// <summary>
        /// Next time Think may run; Awake offsets the first one by a random 0 to 0.4 s so NPCs
        /// spawned together do not all think on the same frame.
        /// </summary>
        private float nextThink;
        /// <summary>
        /// Earliest time BeginAttack may fire again; it is pushed forward while the NPC is paused
        /// so the cooldown does not run out during a stun.
        /// </summary>
        private float nextAttack;
        /// <summary>
        /// End time of the current attack or hit reaction; TickAttack recovers the swing's start by
        /// subtracting the attack duration from it.
        /// </summary>
        private float stateEndsAt;
        private float currentAttackSeconds;
        /// <summary>
        /// Becomes true once the current swing's hit has been resolved, so each swing hits at most
        /// once; forcing it true cancels a pending hit.
        /// </summary>
        private bool attackApplied;
        /// <summary>
        /// Flipped on every BeginAttack, so consecutive swings alternate between the two attack
        /// animations.
        /// </summary>
        private bool alternateAttack;
        /// <summary>
        /// While true, Think will not acquire new targets; it clears on reaching home, or when
        /// damage or a taunt assigns a target.
        /// </summary>
        private bool returningHome;
        private bool externalControllerR45;
        /// <summary>
        /// Attack description captured when a swing starts and reused when its hit lands.
        /// </summary>
        private BradazaSourceAttackR76212 basicSourceAttackR76212;
        private BradazaDamageKind basicLegacyKindR76212;
        private Combatant tauntedByR31;
        private float tauntUntilR31;

        public BradazaCharacterDefinitionR27 Definition => definition;
        public Combatant CurrentTarget => target;
        public bool IsAttacking => state == State.Attacking;
        /// <summary>
        /// Skills-driven NPCs take their basic range from the skills component instead of the
        /// definition.
        /// </summary>
        private float CurrentAttackRange => skills == null ? definition.attackRange : skills.BasicRange;

        public void ReturnHomeR29()
        {
            target = null;
            returningHome = true;
            state = State.Idle;
        }

        public void SetAnimationsR30(BradazaCharacterAnimationsR27 value)
        {
            animations = value;
        }

        public string CharacterId => definition != null ? definition.characterId : string.Empty;
        public string DisplayName => definition != null ? definition.displayName : name;

        public void Configure(BradazaCharacterDefinitionR27 sourceDefinition, BradazaCharacterAnimationsR27 sourceAnimations)
        {
            definition = sourceDefinition;
            animations = sourceAnimations;
        }

        /// <summary>
        /// Setting this on stops Update from running the AI at all and clears target, state and any
        /// pending hit; turning it off only clears the flag, so the AI resumes from Idle.
        /// </summary>
        public void SetExternalControllerR45(bool active)
        {
            externalControllerR45 = active;
            if (!active)
            {
                return;
            }

            target = null;
            returningHome = false;
            state = State.Idle;
            attackApplied = true;
            currentAttackSeconds = 0f;
            stateEndsAt = 0f;
            basicSourceAttackR76212 = default;
        }

        private void Awake()
        {
            actor = GetComponent<Combatant>();
            skills = GetComponent<BradazaCharacterSkillsR29>();
            motor = GetComponent<CharacterController>();
            home = transform.position;
            nextThink = Time.time + Random.Range(0f, 0.4f);
        }

        private void OnEnable()
        {
            if (actor == null)
            {
                actor = GetComponent<Combatant>();
            }

            // Paired with the unsubscribes in OnDisable so re-enabling never leaves duplicate
            // handlers.
            actor.Damaged += OnDamaged;
            actor.Died += OnDied;
        }

        private void OnDisable()
        {
            if (actor == null)
            {
                return;
            }

            actor.Damaged -= OnDamaged;
            actor.Died -= OnDied;
        }

        private void Start()
        {
            animations?.Idle();
        }

        private void Update()
        {
            if (externalControllerR45)
            {
                return;
            }

            // When this arena check matches, the object is deactivated at once and destroyed, so
            // nothing else in this frame runs for it.
            if (BradazaArenaScopeR76213.ForeignWorldGoblin(actor, CharacterId))
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }

            if (definition == null || actor == null || motor == null || state == State.Dead || !actor.IsAlive)
            {
                return;
            }

            // While this motion check claims the actor, the NPC drops its target, cancels any
            // pending hit and zeroes vertical speed without moving itself.
            if (BradazaEntFireMotionR76213.Controls(actor))
            {
                state = State.Idle;
                attackApplied = true;
                target = null;
                verticalSpeed = 0f;
                return;
            }

            // A disabled actor that is not frightened is frozen. Shifting stateEndsAt and
            // nextAttack by deltaTime keeps an attack or reaction, and the cooldown, resuming with
            // the same remaining time.
            bool controlPaused = !actor.CanAct && !actor.IsFrightened;
            animations?.Pause(controlPaused);
            if (controlPaused)
            {
                if (state == State.Attacking || state == State.HitReaction)
                {
                    stateEndsAt += Time.deltaTime;
                }

                nextAttack += Time.deltaTime;
                ApplyGravity();
                return;
            }

            // Fear overrides targeting: the NPC runs along FearDirection every frame until the
            // fear ends.
            if (actor.IsFrightened)
            {
                state = State.Idle;
                target = null;
                MoveDirection(actor.FearDirection, true);
                return;
            }

            if (skills == null)
            {
                skills = GetComponent<BradazaCharacterSkillsR29>();
            }

            // While a skill is busy the skill owns the character; for the character id "K04"
            // gravity is also skipped during that time.
            if (skills != null && skills.IsBusy)
            {
                if (CharacterId != "K04")
                {
                    ApplyGravity();
                }
                return;
            }

            if (state == State.Attacking)
            {
                TickAttack();
                return;
            }

            if (state == State.HitReaction)
            {
                ApplyGravity();
                if (Time.time >= stateEndsAt)
                {
                    state = State.Idle;
                }
                return;
            }

            // Target validity is checked every frame, but new targets are picked only on the Think
            // interval.
            ValidateTarget();
            if (Time.time >= nextThink)
            {
                nextThink = Time.time + definition.thinkInterval;
                Think();
            }

            // A successful auto-cast replaces movement and basic attacks for this frame.
            if (target != null && skills != null && skills.TryAutoCast(target))
            {
                ApplyGravity();
                return;
            }

            if (target != null)
            {
                float distance = FlatDistance(transform.position, target.transform.position);
                Face(target.transform.position);

                // Inside attack range the NPC stands still and faces the target, and swings only
                // once the cooldown has passed and the line of sight is clear.
                if (distance <= CurrentAttackRange)
                {
                    animations?.Idle();
                    ApplyGravity();
                    if (Time.time >= nextAttack && HasLineOfSight(target))
                    {
                        BeginAttack();
                    }
                }
                else
                {
                    MoveToward(target.transform.position, distance >= definition.runStartDistance);
                }
            }
            else
            {
                // With no target, the NPC stops within 0.45 flat units of home and clears
                // returningHome there.
                if (FlatDistance(transform.position, home) > 0.45f)
                {
                    MoveToward(home, FlatDistance(transform.position, home) >= definition.runStartDistance);
                }
                else
                {
                    returningHome = false;
                    animations?.Idle();
                    ApplyGravity();
                }
            }
        }

        /// <summary>
        /// Non-enemies are ignored. The taunt takes effect at once here, and Think keeps
        /// re-applying it until tauntUntilR31 passes.
        /// </summary>
        public void ForceTargetR31(Combatant forced, float seconds)
        {
            if (actor == null || forced == null || !Combatant.AreEnemiesR29(actor, forced))
            {
                return;
            }

            tauntedByR31 = forced;
            tauntUntilR31 = Time.time + seconds;
            target = forced;
            returningHome = false;
        }

        private void Think()
        {
            // A live enemy taunter wins over every other rule, including the leash.
            if (Time.time < tauntUntilR31 && tauntedByR31 != null && tauntedByR31.IsAlive && Combatant.AreEnemiesR29(actor, tauntedByR31))
            {
                target = tauntedByR31;
                return;
            }

            // This leash uses the NPC's own distance from home, while ValidateTarget measures the
            // target's distance from home.
            if (FlatDistance(transform.position, home) > definition.leashRange)
            {
                target = null;
                returningHome = true;
                return;
            }

            if (returningHome)
            {
                return;
            }

            if (target == null && definition.aggressive)
            {
                // Without a skills component, the NPC's only candidate is the Combatant on the
                // scene's PlayerMotor, found by a scene-wide search; with skills, FindEnemy does
                // the search.
                PlayerMotor player = skills == null ? Object.FindAnyObjectByType<PlayerMotor>() : null;
                Combatant enemy = skills != null ? skills.FindEnemy(definition.visionRange) : player != null ? player.GetComponent<Combatant>() : null;

                if (enemy != null && enemy.IsAlive &&
                    FlatDistance(transform.position, enemy.transform.position) <= definition.visionRange &&
                    HasLineOfSight(enemy))
                {
                    target = enemy;
                }
            }
        }

        private void ValidateTarget()
        {
            // When the taunt expires, the taunter is dropped as target and nextThink is reset to
            // 0, so Think reruns later this same frame.
            if (tauntedByR31 != null && Time.time >= tauntUntilR31)
            {
                if (target == tauntedByR31)
                {
                    target = null;
                }

                tauntedByR31 = null;
                nextThink = 0f;
            }

            if (target == null)
            {
                return;
            }

            // The target is dropped, and the NPC heads home, if it is dead, inactive, beyond the
            // leash from home, or, when skills exist, no longer an enemy, or hidden, or disguised.
            if (!target.IsAlive || !target.gameObject.activeInHierarchy ||
                (skills != null &&
                 (!BradazaCharacterSkillsR29.IsEnemy(actor, target) ||
                  BradazaCharacterSkillsR29.IsHidden(target) ||
                  BradazaCharacterSkillsR29.IsDisguisedR30(target))) ||
                FlatDistance(home, target.transform.position) > definition.leashRange)
            {
                target = null;
                returningHome = true;
            }
        }

        private void BeginAttack()
        {
            BradazaSourceCombatR76212.EnsureActor(actor);
            // With skills the attack comes from the skills component; otherwise it is built from
            // the actor's profile default, falling back to MeleeHit when there is no profile.
            basicSourceAttackR76212 = skills != null
                ? skills.CaptureBasicSourceAttackR76212()
                : new BradazaSourceAttackR76212(
                    actor.SourceProfileR76212 != null ? actor.SourceProfileR76212.defaultAttack : BradazaSourceDamageKindR76212.MeleeHit,
                    "npc:" + CharacterId + ":basic",
                    actor,
                    BradazaSourceDamageKindR76212.None,
                    0f);
            basicLegacyKindR76212 = actor.SourceProfileR76212 != null
                ? BradazaSourceCombatR76212.LegacyKind(basicSourceAttackR76212.Primary)
                : BradazaDamageKind.Physical;
            state = State.Attacking;
            attackApplied = false;
            alternateAttack = !alternateAttack;
            float clipSeconds = animations != null && animations.Definition != null
                ? animations.Definition.attackAnimationSeconds
                : definition.attackAnimationSeconds;
            // With skills, the swing is capped at 85% of AttackInterval: a 1.2 s clip with a 1.0 s
            // interval gives 0.85 s, ending before the next swing is allowed.
            currentAttackSeconds = skills != null ? Mathf.Min(clipSeconds, actor.AttackInterval * 0.85f) : clipSeconds;
            stateEndsAt = Time.time + currentAttackSeconds;
            nextAttack = Time.time + (skills != null ? actor.AttackInterval : definition.attackCooldown);
            // Snaps to face the target at the start of the swing instead of turning gradually.
            Face(target.transform.position, true);
            if (skills != null)
            {
                skills.PlayBasicAnimation(alternateAttack, currentAttackSeconds);
            }
            else
            {
                animations?.Attack(alternateAttack);
            }
        }

        private void TickAttack()
        {
            ApplyGravity();

            // The hit lands at a fraction of the swing. For example, with 0.8 s,
            // attackHitNormalized 0.5 and stateEndsAt 10.8, the swing started at 10.0 and the hit
            // resolves at 10.4. The 0.01 floor keeps a zero duration usable.
            float duration = Mathf.Max(0.01f, currentAttackSeconds);
            float startedAt = stateEndsAt - duration;
            if (!attackApplied && Time.time >= startedAt + duration * definition.attackHitNormalized)
            {
                attackApplied = true;

                // The hit allows 20% extra reach (range 2 reaches 2.4). If the target left that
                // reach or sight, the swing still plays out but deals nothing.
                if (target != null &&
                    target.IsAlive &&
                    FlatDistance(transform.position, target.transform.position) <= CurrentAttackRange * 1.2f &&
                    HasLineOfSight(target))
                {
                    if (skills != null)
                    {
                        skills.BasicHit(target, basicSourceAttackR76212);
                    }
                    else
                    {
                        target.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage, target.AimPoint, basicLegacyKindR76212, basicSourceAttackR76212));
                    }
                }
            }

            if (Time.time >= stateEndsAt)
            {
                state = State.Idle;
                animations?.Idle();
            }
        }

        private void OnDamaged(Combatant a, DamageInfo damage)
        {
            if (state == State.Dead || !actor.IsAlive)
            {
                return;
            }

            // The attacker is looked up on the damage source first, then on its parents.
            Combatant attacker = damage.Source != null ? damage.Source.GetComponent<Combatant>() : null;
            if (attacker == null && damage.Source != null)
            {
                attacker = damage.Source.GetComponentInParent<Combatant>();
            }

            if (attacker != null && attacker != actor && attacker.IsAlive)
            {
                // Without skills, only attackers carrying a PlayerMotor count as enemies worth
                // retargeting to.
                bool enemy = skills != null ? BradazaCharacterSkillsR29.IsEnemy(actor, attacker) : attacker.GetComponent<PlayerMotor>() != null;
                if (enemy && FlatDistance(home, attacker.transform.position) <= definition.leashRange)
                {
                    target = attacker;
                    returningHome = false;
                }
            }

            float reactionSeconds = animations != null && animations.Definition != null
                ? animations.Definition.hitReactionSeconds
                : definition.hitReactionSeconds;
            // A hit reaction never interrupts an attack or a busy skill, and a reaction time of 0
            // or less disables it.
            if (state != State.Attacking && (skills == null || !skills.IsBusy) && reactionSeconds > 0f)
            {
                state = State.HitReaction;
                stateEndsAt = Time.time + reactionSeconds;
                animations?.Hit();
            }
        }

        private void OnDied(Combatant a, DamageInfo __)
        {
            // Dead makes Update and OnDamaged ignore this NPC from now on.
            state = State.Dead;
            target = null;
            animations?.Pause(false);
            animations?.Death();
        }

        /// <summary>
        /// Casts a ray against every layer, ignoring triggers, between the two aim points. Hits on
        /// either combatant are skipped, "K04" also sees through other combatants, and any other
        /// hit blocks sight. Points that nearly coincide count as visible.
        /// </summary>
        private bool HasLineOfSight(Combatant other)
        {
            Vector3 origin = actor.AimPoint;
            Vector3 destination = other.AimPoint;
            Vector3 direction = destination - origin;
            float distance = direction.magnitude;

            if (direction.sqrMagnitude < 0.001f)
            {
                return true;
            }

            RaycastHit[] hits = Physics.RaycastAll(origin, direction.normalized,
                                                   distance, ~0,
                                                   QueryTriggerInteraction.Ignore);

            foreach (RaycastHit hit in hits)
            {
                Combatant combatant = hit.collider.GetComponentInParent<Combatant>();
                if (combatant == actor || combatant == other)
                {
                    continue;
                }

                if (combatant != null && CharacterId == "K04")
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        private void MoveToward(Vector3 destination, bool run)
        {
            Vector3 direction = destination - transform.position;
            direction.y = 0f;
            MoveDirection(direction, run);
        }

        /// <summary>
        /// Height is removed so movement stays horizontal, and a near-zero direction plays idle
        /// instead of moving.
        /// </summary>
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
            if (run)
            {
                animations?.Run();
            }
            else
            {
                animations?.Walk();
            }

            // The move is skipped while the CharacterController is disabled, but the facing and
            // animation still update.
            if (motor.enabled)
            {
                motor.Move(direction.normalized * actor.MoveSpeed * Time.deltaTime);
            }
            ApplyGravity();
        }

        private void ApplyGravity()
        {
            if (!motor.enabled)
            {
                return;
            }

            // When grounded and falling, speed is held at -2 to keep contact with the ground.
            // Otherwise it drops by 28 per second each frame, for example 0.56 at a deltaTime of
            // 0.02.
            verticalSpeed = motor.isGrounded && verticalSpeed < 0f ? -2f : verticalSpeed - 28f * Time.deltaTime;
            motor.Move(Vector3.up * verticalSpeed * Time.deltaTime);
        }

        private void Face(Vector3 point, bool instant = false)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            Quaternion desired = Quaternion.LookRotation(direction);
            // Each frame turns turnSpeed * deltaTime of the remaining angle, for example 10 *
            // 0.016 = 0.16; instant uses 1 to snap.
            transform.rotation = Quaternion.Slerp(transform.rotation, desired,
                                                  instant ? 1f : definition.turnSpeed * Time.deltaTime);
        }

        /// <summary>
        /// Horizontal distance only, so height differences never affect range, leash or home
        /// checks.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private enum State { Idle, Attacking, HitReaction, Dead }
    }
}
