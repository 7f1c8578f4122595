/*
 * Adds three dragon heroes to a hero catalog at runtime by cloning existing cards: two element
 * variants from other catalog entries and a venom dragon from DRAGON_LORD. Each addition is
 * skipped when its id is already present, so Prepare can run repeatedly without duplicating cards.
 * Each addition also logs and returns when a required source entry or resource is missing. Every
 * object created here passes through Own so Clear can destroy them together. Finish turns a card's
 * five skills into ability definitions, clones the hero with them and appends the card.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    /// <summary>Lord görsellerini koruyan güvenli R76.20 ejder kadro/yetenek kuralları.</summary>
    public static class BradazaNativeDragonRosterR7620
    {
        /// <summary>
        /// Own records each non-null object built here; Clear destroys the recorded objects and
        /// empties the list.
        /// </summary>
        static readonly List<Object> Owned = new List<Object>();

        static T Own<T>(T value) where T : Object { if (value != null) Owned.Add(value); return value; }
        public static void Clear() { foreach (Object asset in Owned) if (asset != null) Object.Destroy(asset); Owned.Clear(); }

        public static void Prepare(BradazaHeroCatalogR31 catalog)
        {
            // Cards are added in a fixed order (fire, ice, venom), and a null catalog does
            // nothing.
            if (catalog == null) return;
            AddElement(catalog, "DRAGON_LORD", "NATIVE_FIRE_DRAGON", "Varkhor", "Red", new Color(1f, 0.35f, 0.08f));
            AddElement(catalog, "ICE_DRAGON", "NATIVE_ICE_DRAGON", "Nivor", "Blue", new Color(0.3f, 0.8f, 1f));
            AddVenom(catalog);
        }

        static void AddVenom(BradazaHeroCatalogR31 catalog)
        {
            if (catalog.Find("VENOM_DRAGON") != null) return;
            var lord = catalog.Find("DRAGON_LORD");
            var model = Resources.Load<GameObject>("BradazaNativeDragonsR7620/Black");
            var atlas = Resources.Load<Texture2D>("BradazaNativeDragonsR7620/VenomAtlas");
            // The null-conditional chain aborts on a missing card, hero or Stats alike. Unlike the
            // element variants, venom also requires its atlas.
            if (lord?.hero?.Stats == null || model == null || atlas == null) { Debug.LogError("[BRADAZA R76.20] Zarveth eklenemedi: DRAGON_LORD kahraman/stats, Black.fbx veya VenomAtlas.png eksik."); return; }
            var source = lord.hero.Stats;
            // Venom uses 95% of the lord's health and 90% of its attack with the same move speed.
            // The 5 and 1.25 match the basicRange and attackInterval set on the card.
            var stats = Own(ActorStats.CreateRuntime("Zarveth", source.MaxHealth * 0.95f, source.AttackDamage * 0.9f, source.MoveSpeed, 5f, 1.25f));
            var accent = new Color(0.42f, 0.9f, 0.18f);
            // The clone starts with every field of the lord's card, so anything not overwritten
            // below, such as baseArmor's source, is inherited.
            var card = Own(Object.Instantiate(lord));
            card.hideFlags = HideFlags.HideAndDontSave; card.name = "Zarveth_Runtime";
            card.id = "VENOM_DRAGON"; card.title = "Zarveth"; card.role = "Zehir ve alan baskısı"; card.accent = accent;
            card.ranged = true; card.basicRange = 5f; card.baseHealth = lord.baseHealth * 0.95f; card.baseAttack = lord.baseAttack * 0.9f; card.baseArmor = lord.baseArmor; card.attackInterval = 1.25f;
            card.atlas = atlas; card.portrait = Icon(atlas, 5);
            // Skill arguments run in the order cooldown, range, radius, duration, factor. For
            // example, VENOM_2 has cooldown 14, range 20, radius 5, duration 3 and factor 1.80.
            // Icons use atlas cells 0 to 4, and the portrait uses cell 5.
            card.skills = new[]
            {
                Skill("VENOM_1", "Zehir Atışı", "Hedefe %130 saldırı hasarı; ardından 4 sn boyunca her saniye %18 zehir hasarı.", HeroTargetR31.Enemy, 7f, 22f, 0f, 4f, 1.30f, Icon(atlas, 0)),
                Skill("VENOM_2", "Zehirli Nefes", "Seçilen 5 m alanda 3 sn boyunca toplam %180 saldırı hasarı. Yer ve hava hedeflerini %20 yavaşlatır.", HeroTargetR31.Ground, 14f, 20f, 5f, 3f, 1.80f, Icon(atlas, 1)),
                Skill("VENOM_3", "Aşındırıcı Lanet", "Hedefe %80 saldırı hasarı. 4 sn boyunca hedefin verdiği hasar %20 azalır.", HeroTargetR31.Enemy, 18f, 20f, 0f, 4f, 0.8f, Icon(atlas, 2)),
                Skill("VENOM_P", "Obsidyen Pullar", "Pasif: alınan hasar %10 azalır. Maçta pasif açıldığında etkinleşir.", HeroTargetR31.Self, 0f, 0f, 0f, 0f, 0f, Icon(atlas, 3), true),
                Skill("VENOM_5", "Salgın Fırtınası", "6 sn kanallı büyü: seçilen 6 m alanda toplam %360 saldırı hasarı. Alanın üzerindeki uçan hedefleri de vurur; %30 yavaşlatır.", HeroTargetR31.Ground, 40f, 24f, 6f, 6f, 3.6f, Icon(atlas, 4)),
            };
            card.healthPerLevel = 350f; card.attackPerLevel = lord.attackPerLevel * 0.9f;
            Finish(catalog, lord, card, model, stats);
        }

        static void AddElement(BradazaHeroCatalogR31 catalog, string sourceId, string id, string title, string variant, Color color)
        {
            if (catalog.Find(id) != null) return;
            var source = catalog.Find(sourceId);
            var model = Resources.Load<GameObject>("BradazaNativeDragonsR7620/" + variant);
            // The atlas name is built from the title, so "Varkhor" loads
            // "BradazaNativeDragonsR7620/VarkhorAtlas".
            var atlas = Resources.Load<Texture2D>("BradazaNativeDragonsR7620/" + title + "Atlas");
            // A missing atlas is not fatal here. The card keeps the source's atlas and portrait,
            // and its skill icons stay null.
            if (source?.hero?.Stats == null || model == null || source.skills == null || source.skills.Length < 5 || System.Array.Exists(source.skills, skill => skill == null))
            { Debug.LogError("[BRADAZA R76.20.4] " + title + " eklenemedi: " + sourceId + " kahraman/yetenek kaynağı veya " + variant + ".fbx eksik."); return; }
            var sourceStats = source.hero.Stats;
            var stats = Own(ActorStats.CreateRuntime(title, sourceStats.MaxHealth, sourceStats.AttackDamage, sourceStats.MoveSpeed, 5f, 1.25f));
            var card = Own(Object.Instantiate(source));
            card.hideFlags = HideFlags.HideAndDontSave; card.name = title + "_Runtime";
            // Any variant other than "Red" gets the second role text.
            card.id = id; card.title = title; card.role = variant == "Red" ? "Kor, alev nefesi ve volkanik darbe" : "Kristal, kar dalgası ve buz zırhı"; card.accent = color;
            card.ranged = true; card.basicRange = 5f; card.attackInterval = 1.25f;
            card.healthPerLevel = 400f;
            if (atlas != null) { card.atlas = atlas; card.portrait = Icon(atlas, 5); }
            else Debug.LogError("[BRADAZA R76.20.5] Yetenek görselleri eksik: " + title + "Atlas.png");
            ElementSkillsR76206(card, atlas, variant == "Blue");
            Finish(catalog, source, card, model, stats);
        }

        /// <summary>
        /// Matches the basicRange given to every card built here.
        /// </summary>
        internal const float BasicReachR76214 = 5f;

        static void ElementSkillsR76206(BradazaHeroCardR31 card, Texture2D atlas, bool ice)
        {
            // When the atlas is missing, the loop never runs and all icons stay null. For ice,
            // slot 2 uses cell 3 and slot 3 uses cell 2.
            string prefix = card.id; var icons = new Sprite[5]; for (int cell = 0; cell < icons.Length && atlas != null; cell++) icons[cell] = Icon(atlas, ice && cell == 2 ? 3 : ice && cell == 3 ? 2 : cell);
            // Both sets keep the same five-slot layout with the passive in slot 3. Finish reads
            // indices 0 to 4, so a shorter array would fail there.
            card.skills = ice ? new[] {
                Skill(prefix + "_1", "Kristal Mızrak", "Hedefe %155 saldırı hasarı; 0,65 sn kökler ve 3 sn %25 yavaşlatır. Havadaki hedefin gövdesine gider."
                    , HeroTargetR31.Enemy, 7f, 24f, 0f, 0f, 1.55f, icons[0]),
                Skill(prefix + "_2", "Kar Dalgası", "Seçtiğin noktaya ilerleyen 3,5 m genişlik yarıçaplı kar dalgası. Geçtiği her düşmana bir kez %140 saldırı hasarı; 3 sn %50 yavaşlatma. Hava hedeflerini de vurur.", HeroTargetR31.Ground, 14f, 20f, 3.5f, 2, 1.40f, icons[1]),
                Skill(prefix + "_3", "Buz Zırhı", "4 sn boyunca alınan hasarı %25 azaltır. Çevrende koruyucu buz kristalleri döner.", HeroTargetR31.Self, 18f, 0, 0, 4, 0, icons[2]),
                Skill(prefix + "_P", "Donmuş Pullar", "Pasif: zırh %25 artar. Pasifin açıldığı seviyede etkinleşir.", HeroTargetR31.Self, 0, 0, 0, 0, 0, icons[3], true),
                Skill(prefix + "_5", "Kristal Kuşatması", "Seçilen 6 m alanda 3 sn boyunca üç kristal yükselişi: her biri %110, toplam %330 saldırı hasarı. 3 sn %35 yavaşlatır; son dalga 1 sn kökler. Alanın üzerindeki uçan düşmanları da vurur.", HeroTargetR31.Ground, 40f, 24f, 6f, 3f, 3.30f, icons[4]),
            } : new[] {
                Skill(prefix + "_1", "Kor Güllesi", "Lav kayası hedefte patlar: 3 m içindeki her düşmana %140 saldırı hasarı, ardından 3 sn boyunca saniyede %12 yanma. Yer ve hava hedeflerini vurur.", HeroTargetR31.Enemy, 8f, 24f, 3f, 3f, 1.40f, icons[0]),
                Skill(prefix + "_2", "Alev Nefesi", "Seçilen 4 m alana 3 sn boyunca altı darbe: toplam %240 saldırı hasarı. Havada bir düşmanı tıklarsan nefes gövdesine yönelir; etki alanı seçtiğin noktada kalır.", HeroTargetR31.Ground, 15f, 20f, 4f, 3f, 2.40f, icons[1]),
                Skill(prefix + "_3", "Kanat Darbesi", "Çevrendeki 5 m alana %100 saldırı hasarı; itilebilen düşmanları 3 m uzaklaştırır. Yer ve hava hedeflerini etkiler.", HeroTargetR31.Self, 18f, 0, 5f, 0, 1f, icons[2]),
                Skill(prefix + "_P", "Kor Gücü", "Pasif: saldırı %15, düz saldırı hızı %10 artar. Pasifin açıldığı seviyede etkinleşir.", HeroTargetR31.Self, 0, 0, 0, 0, 0, icons[3], true),
                Skill(prefix + "_5", "Volkanik Çöküş", "Seçilen 6 m alana tek ağır meteor: yer ve hava hedeflerine %240 saldırı hasarı. Ardından zemin 4 sn yanar; yerde kalan düşmana her 0,5 sn %25, toplam %200 ek hasar.", HeroTargetR31.Ground, 42f, 24f, 6f, 4f, 2.40f, icons[4]),
            };
            // Slot 0 gets "Dragon_Cast8", slot 4 gets "Dragon_Cast4" and the passive slot 3 gets
            // an empty id. Fire slots 1 and 2 get "Dragon_Fire" and "Dragon_Cast2", while ice
            // slots 1 and 2 fall through to "Dragon_Cast1".
            for (int i = 0; i < card.skills.Length; i++) card.skills[i].animationId = i == 0 ? "Dragon_Cast8" : i == 1 && !ice ? "Dragon_Fire" : i == 2 && !ice ? "Dragon_Cast2" : i == 4 ? "Dragon_Cast4" : i == 3 ? "" : "Dragon_Cast1";
        }

        static void Finish(BradazaHeroCatalogR31 catalog, BradazaHeroCardR31 source, BradazaHeroCardR31 card, GameObject model, ActorStats stats)
        {
            // These unlock levels are fallbacks, used only where the source hero has no ability at
            // that index.
            var abilities = new AbilityDefinition[5]; int[] levels = { 1, 2, 4, 6, 10 };
            for (int i = 0; i < abilities.Length; i++)
            {
                // An ability is matched to the source hero purely by index; a null or short
                // Abilities array falls back to levels.
                HeroSkillR31 skill = card.skills[i]; AbilityDefinition original = source.hero.Abilities != null && i < source.hero.Abilities.Length ? source.hero.Abilities[i] : null;
                abilities[i] = Own(AbilityDefinition.CreateRuntimeR76204(skill.title, skill.description, original != null ? original.UnlockLevel : levels[i], skill.cooldown, skill.factor, skill.range, skill.radius, skill.duration, card.accent, skill.icon));
            }
            card.hero = Own(HeroDefinition.CloneRuntimeR7620(source.hero, card.HeroId, card.title, model, stats, card.accent, abilities));
            // Array.Resize allocates a new array and stores it in catalog.cards. Code still
            // holding the old array will not see the new card.
            System.Array.Resize(ref catalog.cards, catalog.cards.Length + 1); catalog.cards[catalog.cards.Length - 1] = card;
        }

        /// <summary>
        /// Cast time is always 0.45 regardless of skill.
        /// </summary>
        static HeroSkillR31 Skill(string id, string title, string description, HeroTargetR31 target, float cooldown, float range, float radius, float duration, float factor, Sprite icon, bool passive = false)
        { return new HeroSkillR31 { id = id, title = title, description = description, target = target, cooldown = cooldown, range = range, radius = radius, duration = duration, factor = factor, castTime = 0.45f, passive = passive, icon = icon }; }
        /// <summary>
        /// Treats the atlas as 3 columns by 2 rows and cuts a centred square from each cell,
        /// measuring from the bottom-left. On a 1536x1024 atlas, cell 5 is column 2 of the lower
        /// row, giving Rect(1024, 0, 512, 512); cell 0 gives Rect(0, 512, 512, 512).
        /// </summary>
        static Sprite Icon(Texture2D atlas, int cell)
        { float cellW = atlas.width / 3f, cellH = atlas.height / 2f, square = Mathf.Min(cellW, cellH); var sprite = Own(Sprite.Create(atlas, new Rect((cell % 3) * cellW + (cellW - square) / 2f, (1 - cell / 3) * cellH + (cellH - square) / 2f, square, square), new Vector2(0.5f, 0.5f), 100f)); sprite.name = atlas.name + "_" + cell; sprite.hideFlags = HideFlags.HideAndDontSave; return sprite; }
    }
}
