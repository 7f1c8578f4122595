/*
 * Holds tuning numbers for one enemy as a Unity asset: health and revival, movement and sight,
 * ability cooldowns, and for each attack its damage split, reach, area and timing phases, plus
 * encounter settings kept apart from the INI values. It declares no methods, so nothing here
 * enforces ranges, and a zero or negative value typed in the Inspector is stored unchanged.
 */
using UnityEngine;

namespace Bradaza.Enemies
{
    /// <summary>
    /// Adds an entry under this path to the Assets &gt; Create menu, and new assets start with the
    /// file name given here.
    /// </summary>
    [CreateAssetMenu(menuName = "Bradaza/Lungorthin INI Profile", fileName = "Lungorthin_INI")]
    public sealed class LungorthinDefinition : ScriptableObject
    {
        [Tooltip("Disabled for this NPC. Flameofudun additionally changes other source-game attributes; not reproduced.")]
        public bool flameArmorUpgrade;

        [Header("Lungorthin.ini - metres = SAGE units x 0.1")]
        public float initialHealth = 5000;

        [Tooltip("Conflicting RespawnBody in source. Preserved for manual revival; AutoSpawn is No.")]
        public float revivedHealth = 4000;
        public float manualReviveSeconds = 90;
        /// <summary>
        /// Declared as an int among float fields, so the Inspector accepts only whole numbers here.
        /// </summary>
        public int manualReviveCost = 4000;
        public float moveSpeed = 5, vision = 40;
        public float healingAmount = 45, healingInterval = 1, healingCombatDelay = 15;
        public float aiCheckInterval = .5f;

        [Header("Cooldowns - specialpower.ini / weapon.ini, seconds")]
        public float whipCooldown = 10;
        public float wingsCooldown = 30, screamCooldown = 50;
        public float igniteCooldown = 90, breathCooldown = 180;

        [Header("Sword swipe - flame + siege")]
        public float meleeRange = 4, swipeRadius = 7, swipeArc = 90;
        public float swipeFlame = 700, swipeSiege = 850, swipeWindup = 1.3f, swipeRecovery = 1.5f, swipeShotDelay = 1.5f;

        [Header("Sword chop - structures / big monsters only")]
        public float chopFlame = 850, chopSiege = 500, chopRadius = 2;
        public float chopWindup = 1.4f, chopRecovery = 1.2f, chopShotDelay = 2;

        [Header("Whip - flame + siege")]
        public float whipRange = 24, whipRadius = 2.5f;
        public float whipFlame = 850, whipSiege = 1700, whipWindup = 1.4f, whipRecovery = 1.6f;

        [Header("Ignite - BalrogIgniteState")]
        public float igniteUnpack = 1.8f, ignitePack = 1.6f, igniteDuration = 30;
        public float igniteDamageMultiplier = 2;
        [Tooltip("Subtract 50 percentage points from incoming armor fractions, not multiply by 0.5.")]
        public float igniteArmorBonus = .5f;
        public float auraDamage = 100, auraRadius = 5, auraInterval = 1.3f;

        [Header("Breath - flame + magic")]
        public float breathStartRange = 4, breathRadius = 21, breathArc = 90;
        public float breathFlame = 1000, breathMagic = 1000, breathUnpack = 1.3f, breathPack = 3.7f;
        public float breathDamageDelay = 1, breathDamageSpeed = 40, breathMaxHeight = 5;

        [Header("Wings - BezierProjectileBehavior")]
        public float leapRange = 80, leapMinRange = 12, leapSpeed = 16;
        public float leapUnpack = 1.733f, leapPack = 1.16f, leapBusy = 3, leapLandingLock = 1.766f;
        public float leapFirstHeight = 10.4f, leapSecondHeight = 5.2f, leapFirstIndent = .2f, leapSecondIndent = .7f;
        public float preLandingTime = .3f;
        public float leapCrushDamage = 400, leapCrushRadius = 4, leapGroundDamage = 120, leapGroundRadius = 3;

        [Header("Scream")]
        public float screamUnpack = 1.5f, screamPreparation = .001f, screamPack = 1.8f;
        [Tooltip("Unity adaptation: radius uses ScreamAI.SpecialPowerRange, not an explicit damage radius.")]
        public float screamRadius = 10;
        [Tooltip("Unity adaptation: Terror_Base.Duration from emotions.ini. Original target-specific emotion rules are not available in Bradaza.")]
        public float screamFearDuration = 10;

        [Header("Unity encounter settings - not INI values")]
        public bool allNpcAbilitiesUnlocked = true;
        public float leashRange = 65, minimumActionGap = .5f;
        public bool showCooldownPanel = true;
    }
}
