/*
 * Holds per-creature tuning as an asset made from the Create menu. It stores the clip names read
 * by the animation component, plus combat, movement, body and display numbers. The Min and Range
 * attributes only limit values entered in the Inspector.
 */
using UnityEngine;

namespace Bradaza.Enemies
{
    [CreateAssetMenu(menuName = "Bradaza/World Creature R22", fileName = "WorldCreature_R22")]
    public sealed class BradazaWorldCreatureDefinitionR22 : ScriptableObject
    {
        [Header("Identity")]
        public BradazaWorldCreatureKindR22 kind;
        [Header("Animation clip names")]
        public string idleClip;
        public string walkClip;
        /// <summary>
        /// If left empty, Run plays walkClip instead.
        /// </summary>
        public string runClip;
        public string attackClipA;
        public string attackClipB;
        public string hitClip;
        public string deathClip;
        public string throwClip;
        public string displayName = "World Creature";
        [Header("Combat")]
        [Min(1)] public float maxHealth = 650f;
        [Min(0)] public float attackDamage = 38f;
        [Min(.1f)] public float attackRange = 3f;
        [Min(.1f)] public float attackCooldown = 2.2f;
        [Range(.05f, .95f)] public float attackHitNormalized = .48f;
        /// <summary>
        /// The attack clip's speed is changed so that it lasts this long; for example, a 3 s clip
        /// plays at speed 2.
        /// </summary>
        [Min(.1f)] public float attackAnimationSeconds = 1.5f;
        /// <summary>
        /// The hit clip is time-scaled to this length; at 0 the clip plays at its own speed.
        /// </summary>
        [Min(0)] public float hitReactionSeconds = .45f;
        [Header("Movement and awareness")]
        [Min(0)] public float moveSpeed = 2.3f;
        [Min(0)] public float visionRange = 20f;
        [Min(1)] public float leashRange = 35f;
        [Min(0)] public float runStartDistance = 11f;
        [Min(0)] public float turnSpeed = 7f;
        [Min(.02f)] public float thinkInterval = .2f;
        [Header("Body")]
        [Min(.1f)] public float controllerHeight = 4f;
        [Min(.1f)] public float controllerRadius = 1.25f;
        public float controllerCenterY = 2f;
        public float aimHeight = 3.1f;
        public float healthBarHeight = 6.1f;
        [Min(.1f)] public float selectionRadius = 2.8f;
        [Min(.01f)] public float modelScale = 1f;
    }
}
