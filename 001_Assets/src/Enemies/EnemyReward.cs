/*
 * When this Combatant dies, awards its experience to the HeroProgression found on or above the
 * final hit's source, then raises the defeat signal and a message naming the defeated enemy.
 */
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
namespace Bradaza.Enemies
{
    [RequireComponent(typeof(Combatant))]
    public sealed class EnemyReward : MonoBehaviour
    {
        [Min(0)]
        [SerializeField] private int experienceReward = 35;
        public int ExperienceRewardR32 => experienceReward;
        private Combatant combatant;
        private void Awake() => combatant = GetComponent<Combatant>();
        private void OnEnable() => combatant.Died += OnDied;
        private void OnDisable() => combatant.Died -= OnDied;

        private void OnDied(Combatant defeated, DamageInfo finalHit)
        {
            // A kill whose source sits under a BradazaProfileR32 gives no reward and raises no
            // signals here.
            if (finalHit.Source != null && finalHit.Source.GetComponentInParent<Bradaza.Progression.BradazaProfileR32>() != null)
                return;
            HeroProgression progression = finalHit.Source != null
                ? finalHit.Source.GetComponentInParent<HeroProgression>()
                : null;
            // If the source has no HeroProgression, nothing is granted or signalled.
            if (progression == null) return;
            progression.AddExperience(experienceReward);
            GameSignals.RaiseEnemyDefeated();
            GameSignals.RaiseMessage($"{defeated.Stats.DisplayName} yenildi. +{experienceReward} DP");
        }

        /// <summary>
        /// Negative rewards are clamped to zero.
        /// </summary>
        public void Configure(int reward) => experienceReward = Mathf.Max(0, reward);
    }
}
