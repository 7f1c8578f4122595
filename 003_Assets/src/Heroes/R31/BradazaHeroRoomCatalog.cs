/*
 * Supplies the hero room with its hero list and with display cards built at runtime. CurrentHeroes
 * merges the hero entries passed in with cards from the R31 hero catalog. TryCreateCard turns a
 * technical id into a card by combining a HeroDefinition, found in the catalog or in a Resources
 * list, with the catalog card and an optional card asset under Resources. Built cards are cached
 * per instance and also kept in a static list, which Register destroys before each scene load
 * before installing a fresh instance as the bridge's provider.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.HeroRoom.R40;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    internal sealed class BradazaHeroRoomCatalogR76230 : IBradazaHeroRoomCatalogR76230
    {
        /// <summary>
        /// Cards are created with HideAndDontSave, so they are kept here to be destroyed
        /// explicitly; loading a scene does not remove them.
        /// </summary>
        private static readonly List<BradazaHeroRoomCardR40> RuntimeCards = new List<BradazaHeroRoomCardR40>();
        /// <summary>
        /// Maps a technical id to its built card; a null value records an id that failed, so later
        /// calls return false without searching again.
        /// </summary>
        readonly Dictionary<string, BradazaHeroRoomCardR40> cache = new Dictionary<string, BradazaHeroRoomCardR40>(StringComparer.Ordinal);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Destroying the previous cards before replacing the provider drops the old cache
            // together with the objects it pointed to, so no stale card survives into the new
            // instance.
            foreach (BradazaHeroRoomCardR40 generated in RuntimeCards)
                if (generated != null) UnityEngine.Object.Destroy(generated);
            RuntimeCards.Clear();
            BradazaHeroRoomCatalogBridgeR76230.Provider = new BradazaHeroRoomCatalogR76230();
        }

        public RoomHeroR40[] CurrentHeroes(RoomHeroR40[] legacyHeroes)
        {
            List<RoomHeroR40> result = new List<RoomHeroR40>();
            // The first id wins: a legacy entry and a catalog card with the same id keep only the
            // legacy one, in its original position.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // Legacy entries whose id starts with "R31_" are left out, so such heroes appear only
            // through the catalog cards below.
            foreach (RoomHeroR40 hero in legacyHeroes ?? Array.Empty<RoomHeroR40>())
                if (hero != null && !string.IsNullOrEmpty(hero.id) && !hero.id.StartsWith("R31_", StringComparison.Ordinal) && ids.Add(hero.id))
                    result.Add(hero);

            BradazaHeroCatalogR31 catalog = BradazaHeroCatalogR31.Instance;
            foreach (BradazaHeroCardR31 card in catalog != null && catalog.cards != null ? catalog.cards : Array.Empty<BradazaHeroCardR31>())
            {
                if (card == null) continue;
                string id = TechnicalId(card);
                if (string.IsNullOrEmpty(id) || !ids.Add(id)) continue;
                // The title uses the hero's DisplayName when it is set, else the card title;
                // resource stays empty for catalog heroes.
                result.Add(new RoomHeroR40 { id = id, title = card.hero != null && !string.IsNullOrEmpty(card.hero.DisplayName) ? card.hero.DisplayName : card.title, resource = string.Empty });
            }
            return result.ToArray();
        }

        public bool TryCreateCard(string technicalId, out BradazaHeroRoomCardR40 currentCard)
        {
            currentCard = null;
            if (string.IsNullOrEmpty(technicalId)) return false;
            // A cached null makes this return false, so an unknown id is searched for at most once
            // per provider instance.
            if (cache.TryGetValue(technicalId, out currentCard)) return currentCard != null;

            BradazaHeroCardR31 source = BradazaHeroCatalogR31.Instance?.Find(technicalId);
            // The catalog card is preferred; only when it is missing is the hero looked up in the
            // CurrentSources asset, and then source stays null for Create.
            HeroDefinition hero = source != null ? source.hero : FindLegacyHero(technicalId);
            BradazaHeroRoomCardR40 fallback = Resources.Load<BradazaHeroRoomCardR40>("BradazaHeroRoomR40/" + technicalId);
            // Without a HeroDefinition no card is built, even if the fallback asset exists.
            if (hero == null) { cache[technicalId] = null; return false; }
            currentCard = Create(technicalId, hero, source, fallback);
            cache[technicalId] = currentCard;
            // Tracked in the static list so that Register can destroy it later.
            RuntimeCards.Add(currentCard);
            return true;
        }

        static string TechnicalId(BradazaHeroCardR31 card)
        {
            // The hero's HeroId takes priority; when it is empty, the card's HeroId is returned
            // only if card.id is non-empty, otherwise null, which CurrentHeroes skips.
            if (card?.hero != null && !string.IsNullOrEmpty(card.hero.HeroId)) return card.hero.HeroId;
            return card != null && !string.IsNullOrEmpty(card.id) ? card.HeroId : null;
        }

        static HeroDefinition FindLegacyHero(string technicalId)
        {
            BradazaHeroRoomSourcesR76230 sources = Resources.Load<BradazaHeroRoomSourcesR76230>("BradazaHeroRoomR40/CurrentSources");
            // Matches by exact HeroId; returns null when the asset or its array is missing or no
            // entry matches.
            return sources != null && sources.heroes != null ? Array.Find(sources.heroes, hero => hero != null && hero.HeroId == technicalId) : null;
        }

        /// <summary>
        /// Each field is taken from the first source that has it: hero definition stats and
        /// abilities, then the catalog card, then the fallback asset, then zero or null.
        /// </summary>
        static BradazaHeroRoomCardR40 Create(string id, HeroDefinition hero, BradazaHeroCardR31 source, BradazaHeroRoomCardR40 fallback)
        {
            BradazaHeroRoomCardR40 card = ScriptableObject.CreateInstance<BradazaHeroRoomCardR40>();
            card.name = id + "_Room_Runtime_R76230";
            card.hideFlags = HideFlags.HideAndDontSave;
            card.heroId = id;
            card.title = !string.IsNullOrEmpty(hero.DisplayName) ? hero.DisplayName : (!string.IsNullOrEmpty(source?.title) ? source.title : fallback?.title);
            card.role = !string.IsNullOrEmpty(source?.role) ? source.role : fallback?.role;
            // The portrait comes from the catalog card, or from the portrait lookup when there is
            // none; the fallback icon is copied so the new card does not share its instance.
            card.portrait = Icon(source != null ? source.portrait : BradazaHeroPortraitsR76215.Find(id)) ?? Copy(fallback?.portrait);

            ActorStats stats = hero.Stats;
            card.health = stats != null ? stats.MaxHealth : (fallback != null ? fallback.health : 0f);
            card.attack = stats != null ? stats.AttackDamage : (fallback != null ? fallback.attack : 0f);
            card.armor = stats != null ? stats.Armor : (fallback != null ? fallback.armor : 0f);
            card.speed = stats != null ? stats.MoveSpeed : (fallback != null ? fallback.speed : 0f);
            card.range = stats != null ? stats.AttackRange : (fallback != null ? fallback.range : 0f);
            // Per-level growth is not part of ActorStats, so it comes only from the catalog card
            // or the fallback.
            card.healthPerLevel = source != null ? source.healthPerLevel : (fallback != null ? fallback.healthPerLevel : 0f);
            card.attackPerLevel = source != null ? source.attackPerLevel : (fallback != null ? fallback.attackPerLevel : 0f);
            card.armorPerLevel = source != null ? source.armorPerLevel : (fallback != null ? fallback.armorPerLevel : 0f);

            AbilityDefinition[] abilities = hero.Abilities ?? Array.Empty<AbilityDefinition>();
            // At most five abilities are shown; any further entries in hero.Abilities are dropped.
            int count = Mathf.Min(5, abilities.Length);
            card.abilities = new RoomSkillR40[count];
            for (int i = 0; i < count; i++)
            {
                AbilityDefinition ability = abilities[i];
                // Skills are paired with abilities by index, so the catalog's skills array must
                // follow the same order as hero.Abilities.
                HeroSkillR31 sourceSkill = source != null && source.skills != null && i < source.skills.Length ? source.skills[i] : null;
                bool passive = sourceSkill != null && sourceSkill.passive;
                Sprite icon = ability != null && ability.Icon != null ? ability.Icon : (sourceSkill != null ? sourceSkill.icon : null);
                // Passive skills get a fixed input label instead of a key number; active ones show
                // their 1-based slot, so the third ability shows "3". Where an ability definition
                // exists its values win, while the catalog skill still supplies the command id,
                // the target label and the passive flag, and the unlock level defaults to 1.
                card.abilities[i] = new RoomSkillR40
                {
                    title = ability != null ? ability.DisplayName : sourceSkill?.title,
                    description = ability != null ? ability.Description : sourceSkill?.description,
                    sourceCommand = sourceSkill?.id,
                    inputLabel = passive ? "PASİF" : (i + 1).ToString(),
                    targetLabel = sourceSkill != null ? Target(sourceSkill.target) : string.Empty,
                    unlockLevel = ability != null ? ability.UnlockLevel : 1,
                    cooldown = ability != null ? ability.Cooldown : (sourceSkill != null ? sourceSkill.cooldown : 0f),
                    range = ability != null ? ability.CastRange : (sourceSkill != null ? sourceSkill.range : 0f),
                    radius = ability != null ? ability.EffectRadius : (sourceSkill != null ? sourceSkill.radius : 0f),
                    duration = ability != null ? ability.Duration : (sourceSkill != null ? sourceSkill.duration : 0f),
                    damageMultiplier = ability != null ? ability.DamageMultiplier : (sourceSkill != null ? sourceSkill.factor : 0f),
                    passive = passive, icon = Icon(icon)
                };
            }
            return card;
        }

        static string Target(HeroTargetR31 target)
        {
            // Any target value other than the three listed falls through to the default label.
            switch (target) { case HeroTargetR31.Ground: return "Seçilen alan"; case HeroTargetR31.Enemy: return "Seçili düşman"; case HeroTargetR31.Self: return "Kendin"; default: return "Işınlanma noktası"; }
        }

        static RoomIconR40 Copy(RoomIconR40 source)
        {
            return source == null ? null : new RoomIconR40 { texture = source.texture, uv = source.uv };
        }

        static RoomIconR40 Icon(Sprite sprite)
        {
            // The UV is the sprite's texture rect divided by the texture size, e.g. a 64x64 rect
            // at (64,128) in a 256x256 texture gives (0.25, 0.5, 0.25, 0.25).
            if (sprite == null || sprite.texture == null) return null;
            Rect r = sprite.textureRect;
            return new RoomIconR40
            {
                texture = sprite.texture,
                uv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height)
            };
        }
    }
}
