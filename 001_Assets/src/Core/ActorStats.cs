/*
 * Holds an actor's base combat values as a ScriptableObject, either authored as an asset or built
 * at runtime through CreateRuntime, and exposes them read-only.
 */
using UnityEngine;

namespace Bradaza.Core
{
    [CreateAssetMenu(menuName = "Bradaza/Actor Stats", fileName = "ActorStats")]
    public sealed class ActorStats : ScriptableObject
    {
        [Header("Kimlik")]
        [SerializeField] private string displayName = "Savasci";

        [Header("Temel Degerler")]
        [SerializeField, Min(1f)] private float maxHealth = 100f;
        [SerializeField, Min(0f)] private float attackDamage = 20f;
        [SerializeField, Min(0.1f)] private float moveSpeed = 5f;
        [SerializeField, Min(0.1f)] private float attackRange = 2.5f;
        [SerializeField, Min(0.05f)] private float attackCooldown = 0.8f;
        [SerializeField, Min(0f)] private float armor;

        public string DisplayName => displayName;
        public float MaxHealth => maxHealth;
        public float AttackDamage => attackDamage;
        public float MoveSpeed => moveSpeed;
        public float AttackRange => attackRange;
        public float AttackCooldown => attackCooldown;
        public float Armor => armor;

        /// <summary>
        /// Builds an in-memory instance and clamps each value to the same minimum the inspector
        /// enforces. A cooldown of 0 becomes 0.05, and negative damage becomes 0. Armor isn't set
        /// and stays 0.
        /// </summary>
        public static ActorStats CreateRuntime(string actorName, float health, float damage, float speed, float range, float cooldown)
        {
            var stats = CreateInstance<ActorStats>();
            stats.name = actorName + "_RuntimeStats";
            // DontSave keeps the instance out of scene and asset saving.
            stats.hideFlags = HideFlags.DontSave;
            stats.displayName = actorName;
            stats.maxHealth = Mathf.Max(1f, health);
            stats.attackDamage = Mathf.Max(0f, damage);
            stats.moveSpeed = Mathf.Max(0.1f, speed);
            stats.attackRange = Mathf.Max(0.1f, range);
            stats.attackCooldown = Mathf.Max(0.05f, cooldown);
            return stats;
        }
    }
}
