/*
 * Editable per-character asset holding animation state names, combat, movement and body sizes. The
 * animations component reads its state names and timing values. The combat showcase plays on
 * instantiated copies that override aggressive, visionRange and leashRange.
 */
using UnityEngine;

namespace Bradaza.Characters.R27
{
    [CreateAssetMenu(menuName = "Bradaza/R27 Character", fileName = "Character_R27")]
    public sealed class BradazaCharacterDefinitionR27 : ScriptableObject
    {
        public string characterId;
        public string displayName;

        [Header("Basic NPC tuning - editable")]
        public bool aggressive;

        [Header("Animation states")]
        public string idleClip;
        public string walkClip;
        public string runClip;
        public string attackClipA;
        public string attackClipB;
        public string hitClip;
        public string deathClip;

        [Min(1)] public float maxHealth = 240f;
        [Min(0)] public float attackDamage = 20f;
        [Min(0.1f)] public float attackRange = 1.8f;
        [Min(0.1f)] public float attackCooldown = 1.8f;
        [Range(0.05f, 0.95f)] public float attackHitNormalized = 0.5f;
        /// <summary>
        /// Attack clips are sped up or slowed to last this many seconds, and hit clips to
        /// hitReactionSeconds; zero or less plays them at normal speed.
        /// </summary>
        public float attackAnimationSeconds = 1.3f;
        public float hitReactionSeconds = 0.3f;

        public float moveSpeed = 2.2f;
        public float visionRange = 14f;
        public float leashRange = 30f;
        public float runStartDistance = 8f;
        public float turnSpeed = 8f;
        public float thinkInterval = 0.4f;

        [Header("Body")]
        public float controllerHeight = 2f;
        public float controllerRadius = 0.4f;
        public float controllerCenterY = 1f;
        public float aimHeight = 1.5f;
        public float healthBarHeight = 2.5f;
        public float selectionRadius = 0.8f;
    }
}
