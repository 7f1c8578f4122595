/*
 * Holds the tuning data for one ability as a ScriptableObject asset, exposing read-only properties
 * over serialized fields and offering static factories that build runtime definitions.
 * CloneWithCooldownR76212 and the two named factories copy an existing definition with Instantiate
 * and then overwrite selected fields. CreateRuntimeR76204 builds one from scratch and clamps the
 * values the way the inspector attributes would. Runtime copies get hide flags so Unity does not
 * save them with the scene.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    [CreateAssetMenu(menuName = "Bradaza/Ability Definition", fileName = "Ability")]
    public sealed class AbilityDefinition : ScriptableObject
    {
        [SerializeField] private string displayName;
        [TextArea][SerializeField] private string description;
        /// <summary>
        /// Range and Min only constrain edits made in the inspector; values written by code are
        /// clamped separately in CreateRuntimeR76204.
        /// </summary>
        [Range(1, 10)][SerializeField] private int unlockLevel = 1;
        [Min(0f)][SerializeField] private float cooldown = 5f;
        [Min(0f)][SerializeField] private float damageMultiplier = 1f;
        [Min(0f)][SerializeField] private float castRange = 8f;
        [Min(0f)][SerializeField] private float effectRadius = 2f;
        [Min(0f)][SerializeField] private float duration = 0.5f;
        [SerializeField] private Color accentColor = Color.white;
        [SerializeField] private Sprite icon;
        public string DisplayName => displayName;
        public string Description => description;
        public int UnlockLevel => unlockLevel;
        public float Cooldown => cooldown;
        public float DamageMultiplier => damageMultiplier;
        public float CastRange => castRange;
        public float EffectRadius => effectRadius;
        public float Duration => duration;
        public Color AccentColor => accentColor;
        public Sprite Icon => icon;

        /// <summary>
        /// Returns a copy whose cooldown is at least minimumCooldown, or null for a null source.
        /// When Finite rejects minimumCooldown the floor becomes 0, so the source cooldown is kept.
        /// Example: a source cooldown of 5 with a minimum of 8 gives 8, and a minimum of 3 keeps 5.
        /// </summary>
        public static AbilityDefinition CloneWithCooldownR76212(AbilityDefinition source, float minimumCooldown)
        {
            if (source == null) return null;
            AbilityDefinition clone = Instantiate(source);
            // Instantiate adds a "(Clone)" suffix to the name, so the source name is restored
            // here.
            clone.name = source.name;
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.cooldown = Mathf.Max(source.cooldown,
                BradazaSourceCombatR76212.Finite(minimumCooldown) ? minimumCooldown : 0f);
            return clone;
        }

        public static AbilityDefinition CreateRuntimeR76204(
            string abilityName, string abilityDescription, int level,
                float abilityCooldown, float factor, float range,
                float radius, float seconds, Color color, Sprite abilityIcon)
        {
            AbilityDefinition definition = CreateInstance<AbilityDefinition>();
            // The suffix tells runtime-built definitions apart from assets by name, while
            // displayName keeps the plain text.
            definition.name = abilityName + "_Runtime";
            definition.hideFlags = HideFlags.HideAndDontSave;
            definition.displayName = abilityName;
            definition.description = abilityDescription;
            // Mirrors the inspector limits: a level of 0 becomes 1 and a level of 15 becomes 10,
            // and negative numbers become 0.
            definition.unlockLevel = Mathf.Clamp(level, 1, 10);
            definition.cooldown = Mathf.Max(0f, abilityCooldown);
            definition.damageMultiplier = Mathf.Max(0f, factor);
            definition.castRange = Mathf.Max(0f, range);
            definition.effectRadius = Mathf.Max(0f, radius);
            definition.duration = Mathf.Max(0f, seconds);
            definition.accentColor = color;
            definition.icon = abilityIcon;
            return definition;
        }

        public static AbilityDefinition CreateDwarfMasteryR3117(AbilityDefinition source)
        {
            // A null source is accepted by starting from a fresh instance with the serialized
            // defaults, which are then overwritten.
            AbilityDefinition d = source != null ? Instantiate(source) : CreateInstance<AbilityDefinition>();
            d.name = "Bradaza_DwarfMastery_R3117_Runtime";
            d.hideFlags = HideFlags.DontSave;
            d.displayName = "Dağın Gücü";
            d.description = "+%50 saldırı ve +%50 zırh.";
            d.unlockLevel = 10;
            // Zeroing every numeric field leaves only the name, texts, level and the copied color
            // and icon to set this definition apart.
            d.cooldown = d.damageMultiplier = d.castRange =
                d.effectRadius = d.duration = 0f;
            return d;
        }

        public static AbilityDefinition CreateFireVortexR731(AbilityDefinition source)
        {
            AbilityDefinition d = Instantiate(source);
            d.name = "Bradaza_FireVortex_R731_Runtime";
            d.hideFlags = HideFlags.DontSave;
            // The range and radius are raised to at least 24 and 7.5 but larger source values are
            // never lowered. The description is formatted afterwards so it shows the final
            // numbers, for example a source radius of 9 is printed as 9 m.
            d.castRange = Mathf.Max(d.castRange, 24f);
            d.effectRadius = Mathf.Max(d.effectRadius, 7.5f);
            d.description = string.Format(
                "Fareyle secilen zeminde {0:0.#} m yaricapli alev girdabi. 5 darbe ve yanma uygular; {1:0.#} m icinden hedeflenir.",
                d.effectRadius, d.castRange);
            return d;
        }
    }
}
