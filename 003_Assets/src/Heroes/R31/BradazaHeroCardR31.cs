/*
 * Asset describing a hero for the R31 roster, created from the Bradaza/R31 Hero Card menu. HeroId
 * prefixes id with "R31_", so id "mage" gives "R31_mage". skills starts as five empty slots, and
 * the base stats and per-level gains are plain data with no logic here.
 */
using Bradaza.Characters.R27;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    [CreateAssetMenu(menuName = "Bradaza/R31 Hero Card")]
    public sealed class BradazaHeroCardR31 : ScriptableObject {
        public string id, title, role;
        public Bradaza.Player.HeroDefinition hero;
        public BradazaCharacterDefinitionR27 definition;
        public BradazaCharacterSkillProfileR29 sourceSkills;
        public Sprite portrait;
        public Texture2D atlas;
        public bool ranged;
        public AnimationClip rangedAttack, meleeAttack;
        public GameObject summonPrefab;
        public string HeroId => "R31_" + id;
        public HeroSkillR31[] skills = new HeroSkillR31[5];
        public Color accent = Color.cyan;
        public int movePercent = 100;
        public float healthPerLevel = 20, attackPerLevel = 3, armorPerLevel = 1;
        public float basicRange = 12, meleeRange = 2.5f;
        public float baseHealth = 220, baseAttack = 25, baseArmor = 15;
        public float attackInterval = 1f;
    }
}
