using System;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Core;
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
        /// <summary>
        /// For example, id "K09" gives "R31_K09".
        /// </summary>
        public string HeroId => "R31_" + id;
        /// <summary>
        /// Five skill slots by default, addressed by slot numbers 0–4.
        /// </summary>
        public HeroSkillR31[] skills = new HeroSkillR31[5];
        public Color accent = Color.cyan;
        public int movePercent = 100;
        public float healthPerLevel = 20, attackPerLevel = 3, armorPerLevel = 1;
        public float basicRange = 12, meleeRange = 2.5f;
        public float baseHealth = 220, baseAttack = 25, baseArmor = 15;
        public float attackInterval = 1f;
    }

    [Serializable] public sealed class HeroSkillR31 {
        public string id, title, description;
        public string animationId;
        public float cooldown, range, radius, duration, factor, castTime = .35f;
        public bool passive;
        public HeroTargetR31 target;
        public AnimationClip animation;
        public Sprite icon;
        /// <summary>Returns a copy so instances can never restore cooldown state
        /// into a baked catalog asset.</summary>
        public HeroSkillR31 CopyR3111() => (HeroSkillR31)MemberwiseClone();
    }

    [CreateAssetMenuAttribute(menuName = "Bradaza/R31 Hero Catalog")]
    public sealed class BradazaHeroCatalogR31 : ScriptableObject {
        private static BradazaHeroCatalogR31 cached;
        private static readonly List<BradazaHeroCardR31> portraitCopiesR76215 =
            new List<BradazaHeroCardR31>();
        /// <summary>
        /// Built lazily on first access. The wizard data wraps the loaded asset first, and then the
        /// dragon and Shelob rosters are prepared. Portrait clones are made last, so they also
        /// cover cards added by those steps.
        /// </summary>
        public static BradazaHeroCatalogR31 Instance {
            get {
                if (cached == null) {
                    cached = BradazaWizardHeroDataR3111.Runtime(
                        Resources.Load<BradazaHeroCatalogR31>(
                            "BradazaHeroesR31/HeroCatalog"));
                    BradazaNativeDragonRosterR7620.Prepare(cached);
                    BradazaShelobHeroRosterR76231.Prepare(cached);
                    // Cards with a portrait override are replaced by runtime clones,
                    // so the authored assets stay untouched.
                    if (cached != null && cached.cards != null) {
                        for (int i = 0; i < cached.cards.Length; ++i) {
                            var authored = cached.cards[i];
                            var portrait = authored != null
                                ? BradazaHeroPortraitsR76215.Find(authored.id) : null;
                            if (portrait == null) continue;
                            // Cards with a portrait override are cloned before the portrait is
                            // assigned, so the authored card never changes.
                            var clone = Instantiate(authored);
                            // HideAndDontSave keeps the clone out of the hierarchy and out of
                            // saved data. It is also not unloaded automatically, so ResetCache
                            // must destroy it.
                            clone.hideFlags = HideFlags.HideAndDontSave;
                            clone.portrait = portrait;
                            cached.cards[i] = clone; portraitCopiesR76215.Add(clone);
                        }
                    }
                }
                return cached;
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, including when domain reload is
        /// disabled and static fields survive between play sessions. It undoes the preparation
        /// steps in reverse order.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache() {
            foreach (var clone in portraitCopiesR76215) {
                if (clone != null) Destroy(clone);
            }
            portraitCopiesR76215.Clear();
            BradazaShelobHeroRosterR76231.Clear();
            BradazaNativeDragonRosterR7620.Clear();
            BradazaWizardHeroDataR3111.Clear();
            cached = null;
        }

        /// <summary>
        /// Matches the bare id, the "R31_" id, or the linked hero's id. The first match wins, and
        /// null is returned when nothing matches.
        /// </summary>
        public BradazaHeroCardR31 Find(string id) => Array.Find(cards, c =>
            c != null && (c.id == id || c.HeroId == id || (c.hero != null && c.hero.HeroId == id)));

        public BradazaHeroCardR31[] cards = Array.Empty<BradazaHeroCardR31>();
    }
}
