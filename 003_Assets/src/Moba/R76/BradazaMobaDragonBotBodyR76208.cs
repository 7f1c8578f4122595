/*
 * Validates a dragon hero card's assets, builds a bot dragon's model-only visual and attaches an
 * air hitbox that follows the flier. SourceReady returns false with a user-facing reason at the
 * first failed check: links, a model-only prefab, then either native clips and element effects or
 * the dragon lord visual. CreateVisual builds and scales that prefab, makes it physically inert
 * and hands clip playback to the match hero visual. Attach adds this component to a combatant with
 * a trigger sphere, and LateUpdate enables that sphere only while the actor lives and its air body
 * is active.
 */
#nullable disable
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    [DefaultExecutionOrder(150),
     DisallowMultipleComponent]
    public sealed class BradazaMobaDragonBotBodyR76208 : MonoBehaviour
    {
        public static readonly string[] Ids =
        {
            "DRAGON_LORD",
            "ICE_DRAGON",
            "NATIVE_FIRE_DRAGON",
            "NATIVE_ICE_DRAGON",
            "VENOM_DRAGON"
        };

        // True for a native dragon or its dragon lord.
        public static bool IsDragon(BradazaHeroCardR31 card)
        {
            // A null card or null hero returns false before the rules check runs.
            return card?.hero != null && BradazaMobaHeroRulesR763.IsDragon(card.hero);
        }

        // Checks stats, all five skills, a model-only visual and, for native
        // dragons, the required animation clips.
        public static bool SourceReady(BradazaHeroCardR31 card, out string reason)
        {
            reason = null;
            // A card passes only with stats and exactly five non-null skills; four skills, or five
            // with one null, fail here.
            if (card?.hero?.Stats == null || card.skills == null || card.skills.Length != 5 ||
                System.Array.Exists(card.skills, s => s == null))
            {
                reason = "Kahraman, istatistik veya beş yetenek bağlantısı eksik.";
                return false;
            }
            var prefab = BradazaDragonAppearanceR7620.Resolve(card.hero);
            if (prefab == null)
            {
                reason = card.title + ": VisualPrefab yok.";
                return false;
            }
            // The search includes inactive children, so a disabled controller anywhere in the
            // prefab hierarchy also fails the check.
            if (prefab.GetComponentInChildren<Combatant>(true) != null ||
                prefab.GetComponentInChildren<Targetable>(true) != null ||
                prefab.GetComponentInChildren<BradazaCharacterNpcR27>(true) != null ||
                prefab.GetComponentInChildren<HeroRosterController>(true) != null ||
                prefab.GetComponentInChildren<BradazaHeroPlayerR31>(true) != null ||
                prefab.GetComponentInChildren<PlayerCombatController>(true) != null ||
                prefab.GetComponentInChildren<PlayerMotor>(true) != null ||
                prefab.GetComponentInChildren<AbilityController>(true) != null)
            {
                reason = card.title + ": görsel prefabında bağımsız oyuncu/NPC kontrolü var; yalnız model bekleniyor.";
                return false;
            }
            // A non-null variant marks a native dragon; null sends the card to the dragon lord
            // branch below.
            var variant = BradazaDragonAppearanceR7620.Variant(card.id);
            if (variant != null)
            {
                if (!BradazaDragonAppearanceR7620.IsNativeVisual(prefab))
                {
                    reason = card.title + ": Baza iskelet kökü eksik.";
                    return false;
                }
                var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (var c in Resources.LoadAll<AnimationClip>("BradazaNativeDragonsR7620/" + variant))
                {
                    if (c != null && !c.empty && c.length > 0f)
                        names.Add(c.name.Substring(c.name.LastIndexOf('|') + 1));
                }
                // Matching is ordinal and case-sensitive, and the first missing clip ends the
                // check with its variant and name in the reason.
                foreach (var need in new[] { "Dragon_Hover", "Dragon_NormalFly", "Dragon_Fire", "Dragon_Cast1",
                        "Dragon_Cast2", "Dragon_Cast4", "Dragon_Cast8", "Dragon_Dead" })
                {
                    if (!names.Contains(need))
                    {
                        reason = card.title + ": " + variant + "/" + need + " eksik.";
                        return false;
                    }
                }
                // Only the Red and Blue variants also need the element effects to be ready.
                if ((variant == "Red" || variant == "Blue") && !BradazaDragonElementsFxR76206.Ready)
                {
                    reason = card.title + ": " + BradazaDragonElementsFxR76206.Missing;
                    return false;
                }
            }
            else if (prefab.GetComponentInChildren<BradazaDragonLordVisualR33>(true) == null)
            {
                reason = card.title + ": BradazaDragonLordVisualR33 bağlantısı eksik.";
                return false;
            }
            return true;
        }

        public static GameObject CreateVisual(BradazaHeroCardR31 card, Transform parent)
        {
            var visual = BradazaDragonAppearanceR7620.CreateVisual(card.hero, parent);
            visual.name = card.HeroId + "_BotVisual";
            // The transform is reset to identity before fitting, so the measured span starts from
            // unscaled local geometry.
            visual.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            visual.transform.localScale = Vector3.one;
            // Fit the body to the flight profile's reference span.
            BradazaDragonFlightProfileR76209.ReferenceGeometry geometry = null;
            // When the span cannot be measured, a warning is logged and the unit scale set above
            // stays.
            if (!BradazaDragonFlightProfileR76209.FitReferenceSpan(visual.transform, ref geometry))
            {
                Debug.LogWarning("[BRADAZA R76.20.8] " + card.HeroId + ": bot ejderha kaynak acikligi olculemedi; varsayilan olcek korundu.", visual);
            }
            // Colliders, including inactive ones, are switched off and rigidbodies made kinematic
            // and non-colliding, so the model takes part in no physics; hits come from the trigger
            // added by Attach.
            foreach (var c in visual.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
            foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            // The match hero visual drives the clips.
            var driver = visual.GetComponent<BradazaMobaHeroVisualR768>() ?? visual.AddComponent<BradazaMobaHeroVisualR768>();
            driver.card = card;
            driver.skillEnabled = new[] { true, true, true, true, true };
            return visual;
        }

        // Adds a trigger hitbox that follows the flier's aim point while it
        // is airborne.
        public static Collider Attach(Combatant owner)
        {
            var mount = owner.gameObject.AddComponent<BradazaMobaDragonBotBodyR76208>();
            mount.actor = owner;
            var hit = new GameObject("R76208_AirHitbox");
            // With worldPositionStays false, the hitbox starts at the owner's origin; LateUpdate
            // moves it once the actor is airborne.
            hit.transform.SetParent(owner.transform, false);
            mount.hitbox = hit.AddComponent<SphereCollider>();
            mount.hitbox.radius = 1.35f;
            mount.hitbox.isTrigger = true;
            return mount.hitbox;
        }

        private Combatant actor;
        private SphereCollider hitbox;

        private void LateUpdate()
        {
            // Nothing happens until Attach has set both fields.
            if (actor == null || hitbox == null) return;
            // The pattern is false when the air body component is missing or its ActiveR37 is
            // false.
            var air = actor.IsAlive && actor.GetComponent<BradazaAirBodyR37>() is { ActiveR37: true };
            hitbox.enabled = air;
            // While grounded, the collider stays disabled and is not moved.
            if (air) hitbox.transform.position = actor.AimPoint;
        }
    }
}
