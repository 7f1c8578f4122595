/*
 * Drives a humanoid Animator from the owner's CharacterController velocity and Combatant state.
 * Attacks, casts, skills and death are first offered to optional per-model components on the
 * Animator object (dwarf, mage, commander), with generic Animator parameters as the fallback.
 * Which parameters exist is cached in flags by RefreshAnimatorParameters and rebuilt whenever the
 * Animator's controller changes, so every Set call targets a parameter of the right name and type.
 * Died and Respawned handlers are attached in OnEnable and detached in OnDisable.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Player
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerMotor), typeof(Combatant))]
    public sealed class HumanoidAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// Hashed once and compared against each parameter's nameHash in HasParameter, so string
        /// lookups never happen per frame.
        /// </summary>
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int AttackId = Animator.StringToHash("Attack");
        private static readonly int CastId = Animator.StringToHash("Cast");
        private static readonly int CastStyleId = Animator.StringToHash("CastStyle");
        private static readonly int JumpId = Animator.StringToHash("Jump");
        private static readonly int DeathId = Animator.StringToHash("Death");

        [SerializeField] private Animator animator;
        /// <summary>
        /// Damping time in seconds passed to SetFloat, smoothing Speed toward its target rather
        /// than snapping.
        /// </summary>
        [SerializeField] private float speedDamping = 0.12f;

        private CharacterController characterController;
        private Combatant combatant;
        /// <summary>
        /// Snapshot of the controller the flags were built for; a different reference means the
        /// flags are stale.
        /// </summary>
        private RuntimeAnimatorController cachedController;
        private bool hasSpeedParameter;
        private bool hasAttackParameter;
        private bool hasCastParameter;
        private bool hasCastStyleParameter;
        private bool hasJumpParameter;
        private bool hasDeathParameter;

        /// <summary>
        /// A present Animator without a valid avatar counts as absent, and every animation path
        /// below is gated on this.
        /// </summary>
        public bool HasAnimator => animator != null && animator.avatar != null && animator.avatar.isValid;

        public Animator Animator => animator;

        private BradazaDwarfAnimations DwarfAnimations => animator != null ? animator.GetComponent<BradazaDwarfAnimations>() : null;

        private BradazaMageAnimations MageAnimations => animator != null ? animator.GetComponent<BradazaMageAnimations>() : null;

        public bool HasMageVisual
        {
            get
            {
                return HasAnimator && MageAnimations != null && MageAnimations.isActiveAndEnabled;
            }
        }

        public Vector3 MageCastPoint
        {
            get
            {
                // Without a mage visual, the cast point falls back to 1.4 units above the object's
                // pivot.
                return HasMageVisual ? MageAnimations.CastPoint : transform.position + Vector3.up * 1.4f;
            }
        }

        public bool TryPlayMageSkill(int index, float duration)
        {
            return HasMageVisual && MageAnimations.PlaySkill(index, duration);
        }

        public bool TryPlayDwarfSkill(int index, float duration)
        {
            BradazaDwarfAnimations dwarf = DwarfAnimations;
            // Short-circuit order means PlaySkill runs only on an enabled dwarf component, and its
            // false result is returned as is.
            return HasAnimator && dwarf != null && dwarf.isActiveAndEnabled && dwarf.PlaySkill(index, duration);
        }

        /// <summary>
        /// Unlike the skill methods, this reads the dwarf component without checking the avatar or
        /// enabled state; the fallback is one unit above the pivot.
        /// </summary>
        public Vector3 DwarfThrowPoint => DwarfAnimations != null ? DwarfAnimations.ThrowPoint : transform.position + Vector3.up;

        private void Awake()
        {
            characterController = GetComponent<CharacterController>();
            combatant = GetComponent<Combatant>();
            if (animator == null)
            {
                // Passing true lets an Animator on an inactive child be found.
                animator = GetComponentInChildren<Animator>(true);
            }
            RefreshAnimatorParameters();
        }

        private void OnEnable()
        {
            // The reference is fetched again if it is still unset here, so the event subscriptions
            // below have a target.
            if (combatant == null)
            {
                combatant = GetComponent<Combatant>();
            }

            combatant.Died += OnDied;
            combatant.Respawned += OnRespawned;
        }

        private void OnDisable()
        {
            if (combatant == null)
            {
                return;
            }

            combatant.Died -= OnDied;
            combatant.Respawned -= OnRespawned;
        }

        private void Update()
        {
            if (!HasAnimator)
            {
                return;
            }

            // Checked each frame so a controller swapped at runtime gets fresh parameter flags
            // before any are used.
            EnsureAnimatorParametersCurrent();
            Vector3 velocity = characterController != null ? characterController.velocity : Vector3.zero;
            // Vertical motion is dropped so jumping or falling does not count as running.
            velocity.y = 0f;

            // The 0.1 floor prevents division by zero; with MoveSpeed 4, a horizontal speed of 3
            // gives 0.75, while 6 clamps to 1. A dead combatant always reports 0.
            float maxSpeed = combatant != null ? Mathf.Max(0.1f, combatant.MoveSpeed) : 5f;
            float normalized = combatant != null && combatant.IsAlive
                ? Mathf.Clamp01(velocity.magnitude / maxSpeed)
                : 0f;
            // The commander component receives the raw horizontal velocity and max speed every
            // frame, whether or not a Speed parameter exists.
            BradazaCommanderAnimationsR10 r10 = animator.GetComponent<BradazaCommanderAnimationsR10>();
            if (r10 != null)
            {
                r10.SetMovement(velocity, maxSpeed);
            }
            if (hasSpeedParameter)
            {
                animator.SetFloat(SpeedId, normalized, speedDamping, Time.deltaTime);
            }
        }

        public void PlayAttack()
        {
            // Falls back to a 0.72 second attack when no Stats are configured.
            float configuredInterval = combatant != null && combatant.Stats != null ? combatant.AttackInterval : 0.72f;
            PlayAttack(configuredInterval);
        }

        public void PlayAttack(float duration)
        {
            if (HasAnimator)
            {
                BradazaDwarfAnimations dwarf = DwarfAnimations;
                // The dwarf component gets the first chance; the generic trigger fires only when
                // it is missing or PlayAttack returns false.
                if (dwarf == null || !dwarf.PlayAttack(duration))
                {
                    if (hasAttackParameter)
                    {
                        animator.SetTrigger(AttackId);
                    }
                }
            }
        }

        public void PlayMageBasicR7617(float interval)
        {
            // If the mage component is missing or declines, this degrades to a plain cast with
            // style 0.
            if (HasAnimator && HasMageVisual && MageAnimations.PlayBasicR7617(interval))
            {
                return;
            }

            PlayCast(0);
        }

        public void PlayCast(int style = 0)
        {
            if (!HasAnimator)
            {
                return;
            }

            // Style is clamped to 0..4, so 7 plays as 4, and the mage skill is given a fixed 0.42
            // second duration.
            if (HasMageVisual && MageAnimations.PlaySkill(Mathf.Clamp(style, 0, 4), 0.42f))
            {
                return;
            }

            if (hasCastStyleParameter)
            {
                animator.SetInteger(CastStyleId, Mathf.Clamp(style, 0, 4));
            }
            if (hasCastParameter)
            {
                animator.SetTrigger(CastId);
            }
        }

        public void PlayJump()
        {
            if (HasAnimator && hasJumpParameter)
            {
                animator.SetTrigger(JumpId);
            }
        }

        /// <summary>
        /// The parameter flags are rebuilt at once so they match the newly assigned Animator.
        /// </summary>
        public void Configure(Animator targetAnimator)
        {
            animator = targetAnimator;
            RefreshAnimatorParameters();
        }

        private void OnDied(Combatant victim, DamageInfo damage)
        {
            if (HasAnimator)
            {
                // Each optional component is told about the death, and Speed is zeroed without
                // damping so no run blend lingers.
                DwarfAnimations?.SetDead(true);
                MageAnimations?.SetDead(true);
                animator.GetComponent<BradazaCommanderAnimationsR10>()?.SetDead(true);
                if (hasSpeedParameter)
                {
                    animator.SetFloat(SpeedId, 0f);
                }
                if (hasDeathParameter)
                {
                    animator.SetTrigger(DeathId);
                }
            }
        }

        private void OnRespawned(Combatant respawned)
        {
            if (HasAnimator)
            {
                DwarfAnimations?.SetDead(false);
                MageAnimations?.SetDead(false);
                // Rebind returns the Animator to its default state and Update(0) applies it
                // immediately, clearing the death pose before flags are rebuilt.
                animator.Rebind();
                animator.Update(0f);
                RefreshAnimatorParameters();
                animator.GetComponent<BradazaCommanderAnimationsR10>()?.SetDead(false);
            }
        }

        private void EnsureAnimatorParametersCurrent()
        {
            // Compares by reference, so only a different controller asset triggers a refresh.
            if (animator != null && cachedController != animator.runtimeAnimatorController)
            {
                RefreshAnimatorParameters();
            }
        }

        private void RefreshAnimatorParameters()
        {
            cachedController = animator != null ? animator.runtimeAnimatorController : null;
            hasSpeedParameter = HasParameter(SpeedId, AnimatorControllerParameterType.Float);
            hasAttackParameter = HasParameter(AttackId, AnimatorControllerParameterType.Trigger);
            hasCastParameter = HasParameter(CastId, AnimatorControllerParameterType.Trigger);
            hasCastStyleParameter = HasParameter(CastStyleId, AnimatorControllerParameterType.Int);
            hasJumpParameter = HasParameter(JumpId, AnimatorControllerParameterType.Trigger);
            hasDeathParameter = HasParameter(DeathId, AnimatorControllerParameterType.Trigger);
        }

        private bool HasParameter(int parameterHash, AnimatorControllerParameterType expectedType)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return false;
            }

            // Both name hash and type must match, so a Speed parameter declared as Int leaves its
            // flag false.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.nameHash == parameterHash && parameter.type == expectedType)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
