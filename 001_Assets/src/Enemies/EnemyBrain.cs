/*
 * Runs a simple melee enemy: it waits at its spawn point, targets the Player-tagged object once it
 * comes within detection range, walks to it, attacks when close and walks back when it strays past
 * the leash. Update checks conditions in priority order each frame and records the chosen branch
 * as a text label in CurrentState. Gravity is integrated by hand into verticalVelocity and applied
 * through the CharacterController.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Enemies
{
    [RequireComponent(typeof(CharacterController), typeof(Combatant))]
    public sealed class EnemyBrain : MonoBehaviour
    {
        /// <summary>
        /// Used both to acquire the player and to ignore a distant target while standing at home;
        /// Configure can replace this value and the two below.
        /// </summary>
        [SerializeField] private float detectionRange = 11f;
        /// <summary>
        /// Measured from the enemy to its spawn point, not from the target.
        /// </summary>
        [SerializeField] private float leashRange = 18f;
        [SerializeField] private float stoppingDistance = 1.75f;
        [SerializeField] private float turnSpeed = 10f;
        /// <summary>
        /// Negative acceleration added to verticalVelocity while airborne.
        /// </summary>
        [SerializeField] private float gravity = -25f;
        [Range(0.1f, 1f)]
        [SerializeField] private float walkingSpeedMultiplier = 0.6f;
        public string CurrentState { get; private set; } = "Bekliyor";
        private CharacterController characterController;
        private Combatant combatant;
        private Combatant target;
        private Vector3 spawnPosition;
        private float nextAttackTime;
        private float verticalVelocity;

        private void Awake()
        {
            characterController = GetComponent<CharacterController>();
            combatant = GetComponent<Combatant>();
            spawnPosition = transform.position;
        }

        private void Start() => AcquirePlayer();

        private void Update()
        {
            // An impact motion takes priority over everything and zeroes vertical velocity, so any
            // fall afterwards starts from rest.
            if (BradazaImpactMotionR76210.IsActive(combatant)) { CurrentState = "Savruluyor"; verticalVelocity = 0; return; }
            // A dead enemy neither moves nor applies gravity.
            if (!combatant.IsAlive) { CurrentState = "Yeniden doguyor"; return; }
            if (combatant.IsFrozen) { CurrentState = "Dondu"; ApplyGravityOnly(); return; }
            if (combatant.IsStunned) { CurrentState = "Sersemledi"; ApplyGravityOnly(); return; }
            // Without a target it retries acquisition every frame while heading home.
            if (target == null) { AcquirePlayer(); PatrolHome(); return; }
            if (!target.IsAlive) { target = null; PatrolHome(); return; }
            float playerDistance = FlatDistance(transform.position, target.transform.position);
            float homeDistance = FlatDistance(transform.position, spawnPosition);
            // Leaving the leash only drops the target. On the next frame AcquirePlayer can pick
            // the player again if it is within detectionRange of the enemy's current position.
            if (homeDistance > leashRange) { target = null; PatrolHome(); return; }
            // A target beyond detectionRange is ignored only while the enemy is within 0.5 units
            // of spawn; away from home it keeps chasing until the leash breaks.
            if (playerDistance > detectionRange && homeDistance < 0.5f) { CurrentState = "Bekliyor"; return; }
            // Chases until within stoppingDistance, then stands, turns and tries to attack every
            // frame.
            if (playerDistance > stoppingDistance) { CurrentState = "Takip ediyor"; MoveTowards(target.transform.position); }
            else
            {
                CurrentState = "Saldiriyor";
                Face(target.transform.position);
                TryAttack();
                ApplyGravityOnly();
            }
        }

        private void AcquirePlayer()
        {
            // Only the Player-tagged object is considered, and only if its Combatant is within
            // detectionRange; Update checks whether it is alive.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            Combatant candidate = player.GetComponent<Combatant>();
            if (candidate != null && FlatDistance(transform.position, candidate.transform.position) <= detectionRange)
                target = candidate;
        }

        private void PatrolHome()
        {
            // Counts as home within 0.25 units.
            if (FlatDistance(transform.position, spawnPosition) > 0.25f)
            {
                CurrentState = "Yuvasina donuyor";
                MoveTowards(spawnPosition);
            }
            else
            {
                CurrentState = "Bekliyor";
                ApplyGravityOnly();
            }
        }

        private void MoveTowards(Vector3 destination)
        {
            Vector3 direction = destination - transform.position;
            direction.y = 0;
            // Skips a near-zero direction so that no zero vector is normalized.
            if (direction.sqrMagnitude < 0.001f) { ApplyGravityOnly(); return; }
            direction.Normalize();
            Face(destination);
            UpdateGravity();
            // Falls back to 3 units per second without stats; with the default multiplier that
            // gives 3 × 0.6 = 1.8.
            float speed = (combatant.Stats != null ? combatant.MoveSpeed : 3f) * walkingSpeedMultiplier;
            // Horizontal and vertical motion go into a single Move call per frame.
            characterController.Move((direction * speed + Vector3.up * verticalVelocity) * Time.deltaTime);
        }

        private void Face(Vector3 point)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0;
            if (direction.sqrMagnitude > 0.001f)
            {
                Quaternion rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, rotation, turnSpeed * Time.deltaTime);
            }
        }

        private void TryAttack()
        {
            // No attack without stats or before the cooldown. The cooldown restarts only when
            // TryResolveMelee reports success, so a failed attempt is retried the next frame.
            if (Time.time < nextAttackTime || combatant.Stats == null) return;
                BradazaSourceCombatR76212.EnsureActor(combatant);
                BradazaSourceProfileR76212 profile = combatant.SourceProfileR76212;
                // Falls back to Melee and a fixed id when the combatant has no source profile.
                BradazaSourceAttackR76212 sourceAttack = new BradazaSourceAttackR76212(
                    profile != null ? profile.defaultAttack : BradazaSourceDamageKindR76212.Melee,
                    profile != null ? profile.id + ":basic" : "Bradaza:Enemy:Basic",
                    combatant);
                if (LocalCombatResolver.TryResolveMelee(combatant, target, combatant.AttackDamage, combatant.Stats.AttackRange, out _, sourceAttack))
                nextAttackTime = Time.time + combatant.Stats.AttackCooldown;
        }

        private void ApplyGravityOnly()
        {
            UpdateGravity();
            characterController.Move(Vector3.up * verticalVelocity * Time.deltaTime);
        }

        /// <summary>
        /// Holds the speed at -2 while grounded and falling; otherwise it adds gravity times
        /// deltaTime.
        /// </summary>
        private void UpdateGravity()
        {
            if (characterController.isGrounded && verticalVelocity < 0) verticalVelocity = -2f;
            else verticalVelocity += gravity * Time.deltaTime;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0; b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Replaces the three ranges; spawnPosition and the current target are left unchanged.
        /// </summary>
        public void Configure(float aggroDistance, float maximumLeashDistance, float attackStopDistance)
        {
            detectionRange = aggroDistance;
            leashRange = maximumLeashDistance;
            stoppingDistance = attackStopDistance;
        }

    }
}
