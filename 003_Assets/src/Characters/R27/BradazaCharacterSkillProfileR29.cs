/*
 * Serializable data containers that describe a character's skills. The file has no logic, only
 * fields and their default values. BradazaCharacterSkillProfileR29 is an asset that groups a
 * character's skill entries with its basic-attack setup and per-level stat growth. Each
 * BradazaCharacterSkillR29 entry carries its own BradazaSkillModifiersR29 block.
 */
using System;
using UnityEngine;
using Bradaza.Combat;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// The ratio fields default to 1, while armorFlat, lifeSteal, bounty, poison and the flags
    /// default to 0 or false.
    /// </summary>
    [Serializable]
    public sealed class BradazaSkillModifiersR29
    {
        public float damage = 1f;
        public float speed = 1f;
        public float armor = 1f;
        public float armorFlat;
        public float attackRate = 1f;
        public float health = 1f;
        public float lifeSteal;
        public float incoming = 1f;
        public float magicIncoming = 1f;
        public float rangedIncoming = 1f;
        public float experience = 1f;
        public bool fearImmune;
        public bool hidden;
        public bool invulnerable;
        public bool silence;
        public bool retainStealth;
        public bool mirrorOnHit;
        public bool revealed;
        public bool disguised;
        public float bounty;
        public float poison;
    }

    /// <summary>
    /// A fresh entry defaults to unlock level 1, a 30 s cooldown, range 12, radius 4, 5 s duration,
    /// a 1 s cast, one pulse and True damage.
    /// </summary>
    [Serializable]
    public sealed class BradazaCharacterSkillR29
    {
        public string id;
        public string label;
        public string description;
        public string sourceCommand;
        public string sourceReference;
        public bool available;
        public string blockedReason;
        public int unlockLevel = 1;
        public float cooldown = 30f;
        public float range = 12f;
        public float radius = 4f;
        public float duration = 5f;
        public float castSeconds = 1f;
        public int pulses = 1;
        public BradazaDamageKind damageKind = BradazaDamageKind.True;
        public BradazaSkillShapeR29 shape;
        public bool allies;
        public bool selfIncluded;
        public bool selfDestruct;
        public bool refreshCooldowns;
        public bool outOfCombatOnly;
        public BradazaPassiveR29 passive;
        public float damageFactor;
        public float flatDamage;
        public float healFraction;
        public float damagePerSecond;
        public float selfHealFraction;
        public float stun;
        public float root;
        public float slow;
        public float weakness;
        public float fear;
        public float knockback;
        public float lifeSteal;
        public float reflectFraction;
        public int experience;
        /// <summary>
        /// The field initializer gives every skill entry its own modifiers object rather than a
        /// shared one.
        /// </summary>
        public BradazaSkillModifiersR29 modifiers = new BradazaSkillModifiersR29();
        public string modifierGroup = "skill";
        public AnimationClip animation;
        public string animationId;
        public GameObject summonPrefab;
        public GameObject summonAlternatePrefab;
        public int summonCount = 1;
        public float summonScale = 1f;
        public float summonHealth = 1f;
        public float summonDamage = 1f;
        public string visual = "impact";
        public Color color = new Color(0.6f, 0.75f, 1f);
        public GameObject formPrefab;
        public GameObject requiredFormPrefab;
        public string requiredPartner;
        public string summonAlternateId;
        public string formId;
        public string requiredFormId;
        public bool relicSense;
        public bool summonRanged;
        public string summonCharacterId;
    }

    /// <summary>
    /// CreateAssetMenu lets this profile be created from the asset menu under "Bradaza/R29
    /// Character Skills", with "Skills_R29" as the default file name.
    /// </summary>
    [CreateAssetMenu(menuName = "Bradaza/R29 Character Skills", fileName = "Skills_R29")]
    public sealed class BradazaCharacterSkillProfileR29 : ScriptableObject
    {
        public string characterId;
        public string displayName;
        public string defaultFormId;
        public GameObject defaultFormPrefab;
        public int expansionRevision;
        [Tooltip("Komutan secim ekranina alinacak aday. Bu alan tek basina eski kahraman menusunu degistirmez.")]
        public bool commanderCandidate;
        [Tooltip("Kaynakta siradan birlik. Feda ve zihin kontrolu hedef kurallari icin kullanilir.")]
        public bool ordinaryUnit;
        public BradazaCharacterDefinitionR27 definition;
        /// <summary>
        /// Starts as an empty array rather than null, so a new profile has zero skills.
        /// </summary>
        public BradazaCharacterSkillR29[] skills = new BradazaCharacterSkillR29[0];
        public bool rangedBasic;
        public float basicRange = 12f;
        public AnimationClip rangedAttack;
        public AnimationClip meleeAttack;
        public string rangedAttackId;
        public string meleeAttackId;
        /// <summary>
        /// Base armor and per-level growth values; a new profile defaults to 20 armor, 20 health
        /// per level and 2 attack per level.
        /// </summary>
        public float armor = 20f;
        public float healthPerLevel = 20f;
        public float attackPerLevel = 2f;
    }
}
