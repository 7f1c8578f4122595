/*
 * Turns a shared hero catalog into a runtime copy in which three cards (K09, K10 and K11) are
 * cloned and their skills are rewritten with fixed titles, numbers, icons and animation clips.
 * Runtime clones the cards first, then calls Apply, then calls CopyDefinitionsR76211, which
 * rebuilds each hero's ability definitions from the skill values just written. Every object
 * created along the way goes into one static list, so Clear can destroy them all. BindR76211 then
 * points an AbilityController at the rebuilt abilities. A separate MonoBehaviour draws a short
 * lightning storm of three one-second waves using line renderers, particles and a point light, and
 * a small marker object removes itself after a set time.
 */
using System;
using System.Linq;
using Bradaza.Combat;
using Bradaza.Characters.R27;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bradaza.Heroes.R31
{
    public static class BradazaWizardHeroDataR3111
    {
        /// <summary>
        /// Values in seconds. Apply writes the same 35-second cooldown floor and the 6-second
        /// duration as literals rather than reading these constants.
        /// </summary>
        public const float SolmirIstariCooldownR77 = 35;
        public const float SolmirStealthCooldownR77 = 35;
        public const float SolmirStealthSecondsR77 = 6;
        /// <summary>
        /// Returns the catalog's own skill only for the listed id and slot pairs. Any other card,
        /// any other slot, or an index outside the skills array gives null.
        /// </summary>
        public static HeroSkillR31 Presentation(BradazaHeroCardR31 card, int slot)
        {
            if (card != null && card.skills != null && slot >= 0 && slot < card.skills.Length)
            {
                if (card.id == "K10" && (slot == 0 || slot == 2 || slot == 3 || slot == 4) || card.id == "K09" && (slot == 1 || slot == 2 || slot == 4) || (card.id == "K11" && slot == 0)) return card.skills[slot];
            }
            return null;
        }

        /// <summary>
        /// Holds every scriptable object created by Runtime and CopyDefinitionsR76211 until Clear
        /// is called. Entries are only ever added, so each call to Runtime adds more.
        /// </summary>
        static readonly System.Collections.Generic.List<ScriptableObject> copies = new System.Collections.Generic.List<ScriptableObject>();

        public static void Clear()
        {
            // Entries that are already destroyed compare equal to null under Unity's rules and are
            // skipped.
            foreach (var item in copies) if (item != null) UnityEngine.ScriptableObject.Destroy(item);
            copies.Clear();
        }

        public static BradazaHeroCatalogR31 Runtime(BradazaHeroCatalogR31 source)
        {
            if (source == null) return null;
            // The copy is marked DontSave and recorded in the list, so Clear can destroy it later.
            BradazaHeroCatalogR31 catalog = UnityEngine.Object.Instantiate(source); catalog.hideFlags = HideFlags.DontSave; copies.Add(catalog);
            // Cloning the array means the card replacements made below go into an array separate
            // from source.cards. A null source array becomes an empty one, and the loops below
            // then do nothing.
            catalog.cards = source.cards != null ? (BradazaHeroCardR31[])source.cards.Clone() : Array.Empty<BradazaHeroCardR31>();
            for (int i = 0; i < catalog.cards.Length; i++)
            {
                BradazaHeroCardR31 card = catalog.cards[i];
                // Cards other than the three ids stay as the source's own instances and are never
                // edited.
                if (card == null || (card.id != "K09" && card.id != "K10" && card.id != "K11")) continue;
                BradazaHeroCardR31 copy = UnityEngine.Object.Instantiate(card); copy.hideFlags = HideFlags.DontSave; copies.Add(copy);
                // Builds a new skills array of the same length, with each skill copied through
                // CopyR3111. A null entry stays null, and a null skills array becomes an empty
                // one.
                copy.skills = new HeroSkillR31[card.skills != null ? card.skills.Length : 0];
                for (int j = 0; j < copy.skills.Length; j++)
                    copy.skills[j] = card.skills[j]?.CopyR3111();
                catalog.cards[i] = copy;
            }
            // Runs as a second pass, so Apply receives a catalog in which all three cards have
            // already been replaced by copies. CopyDefinitionsR76211 must run after Apply because
            // it reads the titles, cooldowns and factors that Apply has just written.
            foreach (BradazaHeroCardR31 card in catalog.cards)
                if (card != null && (card.id == "K09" || card.id == "K10" || card.id == "K11"))
                {
                    Apply(card, catalog);
                    if (card.id == "K09")
                    {
                        CopyDefinitionsR76211(card, 1, 2, 4);
                    }
                    else if (card.id == "K10")
                    {
                        CopyDefinitionsR76211(card, 2, 3);
                    }
                    else
                    {
                        CopyDefinitionsR76211(card, 0);
                    }
                }
            return catalog;
        }

        public static void Apply(BradazaHeroCardR31 card, BradazaHeroCatalogR31 catalog)
        {
            // Cards with fewer than five skills are left as they are. CopyDefinitionsR76211
            // applies the same five-slot rule.
            if (card == null || card.skills == null || card.skills.Length < 5) return;
            if (card.id == "K10")
            {
                var fw = card.skills[0];
                card.role = "Ate\u015f, y\u0131ld\u0131r\u0131m ve kontrol";
                fw.title = "Ate\u015f Topu";
                fw.animationId = "IUSARUMAN_ATKB_5db9121b";
                fw.description = "Ate\u015f topu %120 ATK hasar verir; hedef 3 sn %10 fazla hasar al\u0131r.";
                // Creates the skill in place when the slot is empty, so the assignments below
                // always have an object to write to.
                var saruman = card.skills[2] ?? (card.skills[2] = new HeroSkillR31());
                saruman.id = "K10_3";
                saruman.title = "Istari I\u015f\u0131\u011f\u0131";
                saruman.target = HeroTargetR31.Enemy;
                saruman.passive = false;
                saruman.range = 12;
                saruman.radius = 1.8f;
                saruman.factor = 1.8f;
                // The cooldown is at least 35 seconds. A stored value of 20 becomes 35, NaN or a
                // negative value becomes 35, and 50 is kept.
                saruman.cooldown = Mathf.Max(35, NonNegativeR76211(saruman.cooldown, 35));
                saruman.castTime = 2;
                saruman.duration = 0.8f;
                saruman.animationId = "IUSARUMAN_SPCA_f6cd6b46";
                saruman.icon = Resources.Load<Sprite>("BradazaWizardR76211/Icons/IstariLight");
                saruman.description = "2 sn haz\u0131rl\u0131\u011f\u0131n ard\u0131ndan se\u00e7ilen g\u00f6r\u00fcn\u00fcr d\u00fc\u015fmana asadan Istari I\u015f\u0131\u011f\u0131 g\u00f6nderir. \u00c7arpma noktas\u0131n\u0131n 1,8 m \u00e7evresindeki d\u00fc\u015fmanlara %180 ATK b\u00fcy\u00fc hasar\u0131 verir ve uygun hedefleri hafif\u00e7e savurur.";
                var wiz = card.skills[3] ?? (card.skills[3] = new HeroSkillR31());
                wiz.id = "K10_4";
                wiz.title = "G\u00f6r\u00fcnmezlik";
                wiz.target = HeroTargetR31.Self;
                wiz.passive = false;
                wiz.range = 0;
                wiz.radius = 0;
                wiz.factor = 0;
                wiz.cooldown = Mathf.Max(35, NonNegativeR76211(wiz.cooldown, 35));
                wiz.castTime = 0.35f;
                wiz.duration = 6;
                wiz.animationId = "IUSARUMAN_TNTB_2b8eb13b";
                wiz.description = "6 sn g\u00f6r\u00fcnmez olur. Hareket, sald\u0131r\u0131, yetenek kullan\u0131m\u0131 veya hasar alma etkiyi hemen bozar.";
                // Takes the icon from slot 1 of card K23 in the same catalog. If that card, its
                // skill or its icon is missing, the icon already on the skill is kept.
                var swordsman = catalog != null ? Array.Find(catalog.cards, c => c != null && c.id == "K23") : null;
                if (swordsman?.skills != null && swordsman.skills.Length > 1 && swordsman.skills[1]?.icon != null) wiz.icon = swordsman.skills[1].icon;
                var storm = card.skills[4];
                storm.animationId = "IUSARUMAN_SPCA_f6cd6b46";
                // The percentage shown is the factor times 300, formatted with at most one
                // decimal. A factor of 0.5 shows 150, and 1.25 shows 375.
                storm.description = "Se\u00e7ilen 4 m alana g\u00f6kten 3 y\u0131ld\u0131r\u0131m dalgas\u0131 iner; toplam %" + (storm.factor * 300).ToString("0.#") + " ATK hasar\u0131 verir ve alandaki d\u00fc\u015fmanlar\u0131 %25 yava\u015flat\u0131r.";
                // Finds the animation component anywhere under the hero's visual prefab, inactive
                // children included. When there is no prefab or no component, every clip below is
                // set to null.
                var animations = card.hero != null && card.hero.VisualPrefab != null ? card.hero.VisualPrefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true) : null;
                foreach (int slot in new[] { 0, 2, 3, 4 }) card.skills[slot].animation = animations != null ? animations.FindClipR314(card.skills[slot].animationId) : null;
                // Works like the K23 lookup above, but copies the slot-2 icon of card K15 onto
                // slot 0.
                var fireSource = catalog != null ? Array.Find(catalog.cards, c => c != null && c.id == "K15") : null;
                if (fireSource?.skills != null && fireSource.skills.Length > 2 && fireSource.skills[2]?.icon != null) fw.icon = fireSource.skills[2].icon;
            }
            if (card.id == "K09") ApplyWhiteWizardR76211(card);
            if (card.id == "K11")
            {
                var nature = card.skills[0] ?? (card.skills[0] = new HeroSkillR31());
                nature.id = "K11_1";
                nature.title = "Do\u011fa K\u0131s\u0131rgas\u0131";
                nature.target = HeroTargetR31.Ground;
                nature.passive = false;
                nature.range = 14;
                nature.radius = 4;
                nature.duration = 4;
                nature.factor = 1.4f;
                nature.cooldown = 24;
                nature.castTime = 0.6f;
                nature.animationId = "GUGANDALFG_SPCH_63470629";
                nature.description = "14 m menzilde se\u00e7ilen 4 m alanda 4 sn s\u00fcren kaynak k\u0131s\u0131rgas\u0131 olu\u015fturur. D\u00f6rt dalgada toplam %140 ATK b\u00fcy\u00fc hasar\u0131 verir ve k\u00fc\u00e7\u00fck yer hedeflerini merkeze \u00e7eker.";
                var animations = card.hero != null && card.hero.VisualPrefab != null ? card.hero.VisualPrefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true) : null;
                nature.animation = animations != null ? animations.FindClipR314(nature.animationId) : null;
            }
        }

        static void ApplyWhiteWizardR76211(BradazaHeroCardR31 card)
        {
            // A new skill starts with cooldown 14 and range 12. These are the same fallbacks the
            // checks below use on an existing skill.
            var r2 = card.skills[1] ?? (card.skills[1] = new HeroSkillR31 { cooldown = 14, range = 12 });
            // The range goes through PositiveR76211, so a range of 0 falls back to 12. The
            // cooldown goes through NonNegativeR76211, so a cooldown of 0 is kept.
            r2.id = "K09_2"; r2.title = "Y\u0131ld\u0131r\u0131m K\u0131l\u0131c\u0131"; r2.target = HeroTargetR31.Ground; r2.passive = false; r2.range = PositiveR76211(r2.range, 12); r2.radius = 8; r2.factor = 1.25f; r2.cooldown = NonNegativeR76211(r2.cooldown, 14); r2.castTime = 2.5f; r2.duration = 5.5f; r2.animationId = "GUGANDALFG_SPE3_5d9ae996"; r2.description = "2,5 sn haz\u0131rl\u0131k; se\u00e7ilen 8 m yar\u0131\u00e7ap\u0131 alanda en fazla 5,5 sn boyunca y\u0131ld\u0131r\u0131mlar. Hedef ba\u015f\u0131na toplam %125 ATK hasar\u0131; uygun hedeflere 0,75 sn sersemletme. Sa\u011f t\u0131k/Esc kanal\u0131 keser.";
            var r3 = card.skills[2] ?? (card.skills[2] = new HeroSkillR31());
            r3.id = "K09_3"; r3.title = "Istari I\u015f\u0131\u011f\u0131"; r3.target = HeroTargetR31.Enemy; r3.passive = false; r3.range = 12; r3.radius = 1.8f; r3.factor = 1.8f; r3.cooldown = 18; r3.castTime = 2; r3.duration = 0.7f; r3.animationId = "GUGANDALFG_SPCH_63470629"; r3.icon = Resources.Load<Sprite>("BradazaWizardR76211/Icons/IstariLight"); r3.description = "2 sn haz\u0131rl\u0131\u011f\u0131n ard\u0131ndan se\u00e7ilen d\u00fc\u015fmana asadan \u0131\u015f\u0131k g\u00f6nderir. \u00c7arpma noktas\u0131n\u0131n 1,8 m \u00e7evresindeki her d\u00fc\u015fmana %180 ATK b\u00fcy\u00fc hasar\u0131 verir; uygun hedefleri hafif\u00e7e savurur.";
            var r5 = card.skills[4] ?? (card.skills[4] = new HeroSkillR31 { cooldown = 65, factor = 1.5f });
            // A factor that is NaN, infinite or negative resets to 1.5, and 1.5 is shown in the
            // text as 150.
            r5.id = "K09_5"; r5.title = "I\u015f\u0131k Patlamas\u0131"; r5.target = HeroTargetR31.Self; r5.passive = false; r5.range = 0; r5.radius = 30; r5.castTime = 4.3f; r5.cooldown = NonNegativeR76211(r5.cooldown, 65); if (float.IsNaN(r5.factor) || float.IsInfinity(r5.factor) || r5.factor < 0) r5.factor = 1.5f; r5.animationId = "GUGANDALFG_SPCK_1d7d274f"; r5.description = "4,3 sn haz\u0131rl\u0131\u011f\u0131n ard\u0131ndan \u00e7evresindeki 30 m yar\u0131\u00e7ap\u0131ndaki alanda her d\u00fc\u015fmana %" + (r5.factor * 100).ToString("0.#") + " ATK b\u00fcy\u00fc hasar\u0131 verir. Bosslar ve yap\u0131lar d\u0131\u015f\u0131ndaki hedefleri havaya savurur.";
            card.role = "Y\u0131ld\u0131r\u0131m ve \u0131\u015f\u0131k b\u00fcy\u00fcs\u00fc";
            var animations = card.hero != null && card.hero.VisualPrefab != null ? card.hero.VisualPrefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true) : null;
            foreach (int slot in new[] { 1, 2, 4 })
            {
                var skill = card.skills[slot];
                // The clip is looked up again only when the current clip's name differs from its
                // id. This keeps a matching clip even when the prefab lookup finds no animation
                // component.
                if (skill.animation == null || skill.animation.name != skill.animationId) skill.animation = animations != null ? animations.FindClipR314(skill.animationId) : null;
            }
        }
        /// <summary>
        /// Rejects zero as well as NaN, infinity and negatives. For example, (0, 12) gives 12 and
        /// (7, 12) gives 7.
        /// </summary>
        static float PositiveR76211(float value, float fallback) { return float.IsNaN(value) || float.IsInfinity(value) || value <= 0 ? fallback : value; }
        /// <summary>
        /// Accepts zero. For example, (0, 14) gives 0 and (-1, 14) gives 14.
        /// </summary>
        static float NonNegativeR76211(float value, float fallback) { return float.IsNaN(value) || float.IsInfinity(value) || value < 0 ? fallback : value; }
        /// <summary>
        /// Builds a runtime hero definition whose listed slots are replaced by new ability
        /// definitions made from the card's current skills. Slots not listed keep the original
        /// definitions.
        /// </summary>
        static void CopyDefinitionsR76211(BradazaHeroCardR31 card, params int[] slots)
        {
            var hero = card.hero; if (hero == null || hero.VisualPrefab == null || card.skills == null || card.skills.Length < 5) return;
            // Works on a clone of the abilities array, so the source hero's array is never written
            // to. A null array starts as five empty slots, and a shorter one is padded up to five.
            var abilities = hero.Abilities != null ? (AbilityDefinition[])hero.Abilities.Clone() : new AbilityDefinition[5];
            if (abilities.Length < 5) Array.Resize(ref abilities, 5);
            // Unlock levels by slot, used only when the original slot has no definition. Slot 3,
            // for example, gets level 6.
            int[] unlocks = { 1, 2, 4, 6, 10 };
            foreach (int slot in slots)
            {
                var original = abilities[slot]; var skill = card.skills[slot];
                abilities[slot] = AbilityDefinition.CreateRuntimeR76204(skill.title, skill.description, original != null ? original.UnlockLevel : unlocks[slot], skill.cooldown, skill.factor, skill.range, skill.radius, skill.duration, original != null ? original.AccentColor : card.accent, skill.icon);
                copies.Add(abilities[slot]);
            }
            var runtimeHero = HeroDefinition.CloneRuntimeR7620(hero, hero.HeroId, hero.DisplayName, hero.VisualPrefab, hero.Stats, hero.AccentColor, abilities);
            // If cloning returns null, card.hero stays as it was, but the ability definitions
            // created above remain in the list and are destroyed by Clear.
            if (runtimeHero != null)
            {
                copies.Add(runtimeHero);
                card.hero = runtimeHero;
            }
        }

        /// <summary>
        /// The card must come from the runtime catalog, because only those cards carry the rebuilt
        /// abilities.
        /// </summary>
        public static void BindR76211(AbilityController controller, BradazaHeroCardR31 card)
        {
            if (controller == null || card == null || (card.id != "K09" && card.id != "K10" && card.id != "K11") || card.hero == null || card.hero.Abilities == null) return;
            // Compares array references, so calling this again with the same card does not
            // reconfigure the controller.
            if (controller.Abilities != card.hero.Abilities) controller.Configure(card.hero.Abilities);
        }
    }

    public sealed class BradazaWizardStormR405 : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// State for one storm effect. It is all set in Begin, and the materials and particle
        /// systems belong to this object.
        /// </summary>
        Combatant caster; Transform staff; Vector3 center; LineRenderer main; LineRenderer branch; ParticleSystem clouds; ParticleSystem flashes;
        Material boltMaterial; Material cloudMaterial; Material flashMaterial; Light impactLight; float began, until, nextRedraw; int lastFlashWave = -1;
        public static void Play(Combatant owner, Vector3 point)
        {
            if (owner == null) return;
            // Does nothing unless the named effect has an authored timeline and the named system
            // is supported and uses the expected texture. The texture name is compared without
            // regard to case.
            var effect = BradazaNativeFxR316.Find("hero:K10_5");
            var effectSystem = BradazaNativeFxR316.System("R3111_SarumanLightningHit02");
            if (effect == null || !effect.authoredTimeline || effectSystem == null || !effectSystem.supported || !string.Equals(effectSystem.texture, "exsarumanbolt2", StringComparison.OrdinalIgnoreCase)) return;
            var objectRoot = new GameObject("Bradaza_R405_WizardTower_Storm");
            // The created object removes itself after 3.05 seconds, or earlier if the owner dies
            // or is destroyed.
            objectRoot.AddComponent<BradazaWizardStormSourceMarkerR77>().Begin(owner, 3.05f);
        }

        public static void PlayIstari(Combatant owner, Combatant target, float seconds)
        {
            BradazaSolmirIstariR77.Play(owner, target, seconds);
        }
        void Begin(Combatant owner, Vector3 point, Shader additive, Shader alpha, Texture2D bolt, Texture2D cloud, Texture2D flashTexture)
        {
            // The effect ends 3.05 seconds after it starts, which covers three one-second waves.
            caster = owner; center = point; began = Time.time; until = began + 3.05f;
            // Uses the first transform named STAFFFX (ignoring case) under the visual root, or
            // under the combatant itself when there is no visual root. If none is found, no staff
            // flash is emitted.
            foreach (var transform in (owner.VisualRoot != null ? owner.VisualRoot.transform : owner.transform).GetComponentsInChildren<Transform>(true)) if (string.Equals(transform.name, "STAFFFX", StringComparison.OrdinalIgnoreCase)) { staff = transform; break; }
            // The materials are created before MakeLine and MakeParticles run, because those
            // methods assign them. OnDestroy destroys them.
            boltMaterial = new Material(additive) { name = "Bradaza_R405_Imported_Lightning", mainTexture = bolt };
            cloudMaterial = new Material(alpha) { name = "WizardTowerStormClouds_exsmokeplume2", mainTexture = cloud };
            flashMaterial = new Material(additive) { name = "WizardTowerStormFlashes_exldrshplvl1a", mainTexture = flashTexture };
            main = MakeLine("Gokten Ana Simsek", 0.24f); branch = MakeLine("Gokten Simsek Dali", 0.095f);
            clouds = MakeParticles("WizardTowerStormClouds", cloudMaterial, false); flashes = MakeParticles("WizardTowerStormFlashes", flashMaterial, true);
            impactLight = new GameObject("Carpma Isigi", typeof(Light)).GetComponent<Light>(); impactLight.transform.SetParent(transform, false); impactLight.type = LightType.Point; impactLight.color = new Color(0.57f, 0.8f, 1f); impactLight.range = 4.5f; impactLight.shadows = LightShadows.None;
            EmitClouds(); if (staff != null) EmitFlash(staff.position, 2.1f, 0.22f); Draw();
        }
        LineRenderer MakeLine(string label, float width)
        {
            // Uses 13 points, which is the count Draw fills in.
            var go = new GameObject(label); go.transform.SetParent(transform, false); var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = boltMaterial; line.useWorldSpace = true; line.alignment = LineAlignment.View; line.textureMode = LineTextureMode.Tile; line.numCapVertices = 2; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; line.widthMultiplier = width; line.positionCount = 13; return line;
        }
        ParticleSystem MakeParticles(string label, Material material, bool additive)
        {
            var go = new GameObject(label); go.transform.SetParent(transform, false); var system = go.AddComponent<ParticleSystem>();
            // Flash systems allow 12 particles that live 0.28 seconds. Cloud systems allow 16
            // particles that live for the whole 3.05 seconds.
            var main = system.main; main.loop = false; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSpeed = 0; main.maxParticles = additive ? 12 : 16; main.startLifetime = additive ? 0.28f : 3.05f; main.startSize = 1;
            // Emission and shape are turned off, so particles appear only through the Emit calls.
            var emission = system.emission; emission.enabled = false; var shape = system.shape; shape.enabled = false;
            // Flashes start fully opaque and fade out. Clouds fade in, hold at about half opacity,
            // then fade out.
            var color = system.colorOverLifetime; color.enabled = true; var gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, additive ? new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.82f, 0.25f), new GradientAlphaKey(0, 1) } : new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.58f, 0.12f), new GradientAlphaKey(0.45f, 0.78f), new GradientAlphaKey(0, 1) }); color.color = gradient;
            var rendererComponent = system.GetComponent<ParticleSystemRenderer>(); rendererComponent.renderMode = ParticleSystemRenderMode.Billboard; rendererComponent.sharedMaterial = material; rendererComponent.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rendererComponent.receiveShadows = false; system.Play(false); return system;
        }
        void EmitClouds()
        {
            // Places six cloud puffs 14.5 units above the centre.
            if (clouds == null) return; var top = center + Vector3.up * 14.5f; var offsets = new[] { new Vector3(-3.4f, 0.2f, -1.6f), new Vector3(0, 0, -2.1f), new Vector3(3.2f, 0.35f, -0.8f), new Vector3(-2.1f, -0.2f, 2.2f), new Vector3(1.8f, 0.1f, 2.5f), new Vector3(0.2f, 0.55f, 0.4f) };
            // Even and odd puffs drift in opposite x directions. The size cycles by index, so i =
            // 2 gives 6.2 + 2 × 1.15 = 8.5.
            for (int i = 0; i < offsets.Length; i++) clouds.Emit(new ParticleSystem.EmitParams { position = top + offsets[i], velocity = new Vector3((i % 2 == 0 ? 1 : -1) * 0.13f, 0, 0.04f), startLifetime = 3.05f, startSize = 6.2f + i % 3 * 1.15f, startColor = new Color(0.32f, 0.37f, 0.45f, 0.72f), rotation = i * 0.91f }, 1);
        }
        /// <summary>
        /// Each wave starts from a different point on a circle of radius 2.25 at height 15.2. Wave
        /// 0 uses an angle of 0.35 radians.
        /// </summary>
        Vector3 SkyPoint(int wave) { float angle = wave * 2.27f + 0.35f; return center + new Vector3(Mathf.Sin(angle) * 2.25f, 15.2f, Mathf.Cos(angle) * 2.25f); }
        /// <summary>
        /// For wave 0 the impact point is the centre plus (0, 0.18, 1.15).
        /// </summary>
        Vector3 ImpactPoint(int wave) { return center + new Vector3(Mathf.Sin(wave * 2.11f) * 1.15f, 0.18f, Mathf.Cos(wave * 2.11f) * 1.15f); }
        void EmitFlash(Vector3 point, float size, float life) { if (flashes != null) flashes.Emit(new ParticleSystem.EmitParams { position = point, startLifetime = life, startSize = size, startColor = new Color(0.72f, 0.88f, 1f, 1f), rotation = UnityEngine.Random.Range(0, 6.2831855f) }, 1); }
        void Update()
        {
            // The whole effect is destroyed when the caster is gone, has died, or the end time has
            // passed.
            if (caster == null || !caster.IsAlive || Time.time >= until) { Destroy(gameObject); return; }
            // Redraws every 0.035 seconds, not every frame, so the jagged shape changes at a
            // steady rate.
            if (Time.time >= nextRedraw) { nextRedraw = Time.time + 0.035f; Draw(); }
        }
        void Draw()
        {
            // The whole seconds of elapsed time pick the wave, and each bolt shows for the first
            // 0.47 seconds of its second. At 1.2 seconds, wave 1 is visible. At 2.6 seconds the
            // bolt is hidden, and from 3 seconds on nothing is shown.
            if (main == null) return; float elapsed = Time.time - began; int wave = Mathf.FloorToInt(elapsed); float waveTime = elapsed - wave; bool visible = wave < 3 && waveTime < 0.47f; main.enabled = branch.enabled = visible;
            // The light fades in a straight line over the visible part of the wave. At waveTime
            // 0.2 the intensity is 3.1 × (1 − 0.2 / 0.47), about 1.78.
            if (impactLight != null) impactLight.intensity = visible ? 3.1f * (1 - waveTime / 0.47f) : 0; if (!visible) return;
            // lastFlashWave makes the sky and ground flashes fire only once per wave, even though
            // Draw runs many times during that wave.
            var start = SkyPoint(wave); var end = ImpactPoint(wave); if (lastFlashWave != wave) { lastFlashWave = wave; EmitFlash(start, 7.4f, 0.32f); EmitFlash(end + Vector3.up * 0.25f, 3.2f, 0.25f); }
            // If the bolt is almost vertical, the cross product is nearly zero, so the side
            // direction falls back to world right.
            var direction = (end - start).normalized; var lateral = Vector3.Cross(direction, Vector3.up); if (lateral.sqrMagnitude < 0.01f) lateral = Vector3.right; lateral.Normalize();
            // The jitter is multiplied by sin(t·π), which is zero at both ends, so the main bolt
            // stays pinned to its sky and impact points. The branch runs from 35% to 99% of the
            // way along the bolt and bends further toward its offset the closer it gets to its
            // end.
            for (int i = 0; i < 13; i++) { float t = i / 12f; float jag = Mathf.Sin(i * 9.4f + Time.time * 58f) * 0.2f + Mathf.Sin(i * 3.8f - Time.time * 39f) * 0.16f; main.SetPosition(i, Vector3.Lerp(start, end, t) + lateral * jag * Mathf.Sin(t * Mathf.PI)); float splitT = 0.43f + t * 0.42f; Vector3 splitEnd = Vector3.Lerp(start, end, splitT) + lateral * (0.2f + 0.7f * t) * Mathf.Sin(t * Mathf.PI); branch.SetPosition(i, Vector3.Lerp(start, end, 0.35f + t * 0.64f) + (splitEnd - Vector3.Lerp(start, end, splitT)) * t); }
            // The alpha fades the same way as the light intensity, and the light follows the
            // current impact point.
            var color = new Color(0.65f, 0.85f, 1f, Mathf.Clamp01(1 - waveTime / 0.47f)); main.startColor = main.endColor = color; branch.startColor = branch.endColor = color; if (impactLight != null) impactLight.transform.position = end;
        }
        void OnDestroy() { if (boltMaterial != null) UnityEngine.Object.Destroy(boltMaterial); if (cloudMaterial != null) UnityEngine.Object.Destroy(cloudMaterial); if (flashMaterial != null) UnityEngine.Object.Destroy(flashMaterial); }
    }

    sealed class BradazaWizardStormSourceMarkerR77 : MonoBehaviour
    {
        Combatant owner; float until;
        /// <summary>
        /// The lifetime is at least 0.1 seconds.
        /// </summary>
        public void Begin(Combatant source, float seconds) { owner = source; until = Time.time + Mathf.Max(0.1f, seconds); }
        void Update() { if (owner == null || !owner.IsAlive || Time.time >= until) Destroy(gameObject); }
    }
}
