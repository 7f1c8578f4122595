/*
 * Defines a serializable skill record and a ScriptableObject catalog of hero cards that is loaded
 * lazily from Resources. The first Instance access loads the asset and passes it through the
 * wizard runtime step. Two rosters then prepare it, and cards with a portrait override are swapped
 * for hidden clones. ResetCache runs at subsystem registration; it destroys those clones, clears
 * the rosters and drops the cache so the next access rebuilds it.
 */
using System;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Core;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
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
        public static BradazaHeroCatalogR31 Instance {
            get {
                // Unity's overloaded null check also treats a destroyed catalog as null, so a
                // destroyed cache is reloaded here.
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
                            var clone = Instantiate(authored);
                            // HideAndDontSave keeps the clone out of the hierarchy and out of
                            // saved data, so it has to be destroyed explicitly; ResetCache does
                            // that through portraitCopiesR76215.
                            clone.hideFlags = HideFlags.HideAndDontSave;
                            clone.portrait = portrait;
                            cached.cards[i] = clone; portraitCopiesR76215.Add(clone);
                        }
                    }
                }
                return cached;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache() {
            foreach (var clone in portraitCopiesR76215) {
                if (clone != null) Destroy(clone);
            }
            portraitCopiesR76215.Clear();
            // The rosters are cleared in the reverse of the order in which Instance prepared them.
            BradazaShelobHeroRosterR76231.Clear();
            BradazaNativeDragonRosterR7620.Clear();
            BradazaWizardHeroDataR3111.Clear();
            cached = null;
        }

        /// <summary>
        /// Each card is checked against its own id, its HeroId, then its hero's HeroId; the first
        /// match in array order is returned, or null if none match. Array.Find throws if cards is
        /// null.
        /// </summary>
        public BradazaHeroCardR31 Find(string id) => Array.Find(cards, c =>
            c != null && (c.id == id || c.HeroId == id || (c.hero != null && c.hero.HeroId == id)));

        public BradazaHeroCardR31[] cards = Array.Empty<BradazaHeroCardR31>();
    }
}
