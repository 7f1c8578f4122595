/*
 * Tracks one actor's health, life state and timed crowd control, and turns incoming damage and
 * healing into health changes. Maximum health, attack, armor and speed are recomputed on every
 * read from base or profile values, level growth, equipment or match bonuses, runtime multipliers
 * and an optional character effects module. Every setter that can move the maximum reads MaxHealth
 * first and then calls RecalculateHealth, so current health follows the change. ApplyDamage runs
 * an online gate, a faction check, routing, kind conversion, modifiers and scaling, then subtracts
 * health, raises events and calls Die at zero. Die may start a coroutine that revives the actor at
 * its spawn pose, and timed statuses are Time.time deadlines watched by a single expiry coroutine.
 */
using System.Collections;
using Bradaza.Core;
using Bradaza.Combat.R40;
using Bradaza.Loot.R36;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Combat
{
    public sealed class Combatant : MonoBehaviour, IBradazaShortFearR388, IDamageable
    {
        /// <summary>
        /// When assigned, ApplyDamage consults this after its alive and positive-amount checks. A
        /// false result drops the hit before any faction, routing or modifier work, so no events
        /// fire. ResetDefeatedEventR32 clears it at subsystem registration.
        /// </summary>
        public static System.Func<Combatant, DamageInfo, bool> OnlineDamageGateR76226;
        /// <summary>
        /// Heal consults this after its alive, finite-amount and not-full checks. A false result
        /// discards the heal without raising HealthChanged or EffectiveHealingR36.
        /// </summary>
        public static System.Func<Combatant, float, GameObject, bool> OnlineHealingGateR76226;
        [SerializeField] private ActorStats stats;
        /// <summary>
        /// Die starts RespawnRoutine only when this is zero or above, so the default of -1 leaves a
        /// dead actor down until something else revives it.
        /// </summary>
        [SerializeField] private float respawnDelay = -1f;
        [SerializeField] private Transform aimPoint;
        [SerializeField] private GameObject visualRoot;
        [SerializeField] private Collider[] controlledColliders;
        /// <summary>
        /// While this is above zero and a visual root exists, a dead actor loses its colliders at
        /// once but its visual stays up for this many seconds.
        /// </summary>
        [SerializeField] private float presentationHideDelay;
        /// <summary>
        /// Captured once in InitializeIfNeeded and reused by RespawnRoutine to put the actor back
        /// where it first initialized.
        /// </summary>
        private Vector3 spawnPosition;
        private Quaternion spawnRotation;
        /// <summary>
        /// Heal, ApplyDamage and ApplyServerHealthR76226 keep this between 0 and MaxHealth, and
        /// RecalculateHealth rescales it or forces it to 0 when the actor is dead.
        /// </summary>
        private float currentHealth;
        [SerializeField] private BradazaDefenseClassR11 defenseClass;
        private HeroProgression progression;
        private BradazaHeroGrowthR11 growth;
        private string growthHeroId;
        /// <summary>
        /// SetSourceBalanceR76212 throws if a different owner tries to bind a profile while this
        /// one still holds it.
        /// </summary>
        private object sourceBalanceOwnerR76212;
        private BradazaSourceProfileR76212 sourceProfileR76212;
        /// <summary>
        /// Incremented on every successful set or clear of the profile, so a caller can compare it
        /// to notice that the profile changed.
        /// </summary>
        private int sourceBalanceVersionR76212;
        /// <summary>
        /// SetHeroLevel clamps this to 1 through 10.
        /// </summary>
        private int heroLevel = 1;
        private bool initialized;
        /// <summary>
        /// Each of these end fields holds a Time.time deadline. The status is active only while
        /// Time.time is below it, so 0 means it has expired.
        /// </summary>
        private float weaknessEndsAt;
        private float slowEndsAt;
        private float freezeEndsAt;
        private float rootEndsAt;
        private float stunEndsAt;
        /// <summary>
        /// Persistent equipment bonuses. They are read only while match stats are inactive, and
        /// SetHeroLevel zeroes them when the hero id changes.
        /// </summary>
        private float equipmentAttackR36;
        private float equipmentArmorR36;
        private float equipmentHealthR36;
        private float equipmentSpeedR36;
        /// <summary>
        /// Match bonuses that replace the equipment values while MatchStatsActiveR7617 is true.
        /// Rate and magic have no equipment counterpart.
        /// </summary>
        private float matchAttackR7617;
        private float matchArmorR7617;
        private float matchHealthR7617;
        private float matchSpeedR7617;
        private float matchRateR7617;
        private float matchMagicR7617;
        /// <summary>
        /// ResetRuntimeModifiers sets these runtime multipliers back to 1 on death. Health and
        /// attack rate are floored at .1, and the others at 0.
        /// </summary>
        private float healthMultiplier = 1f;
        private float attackRateMultiplier = 1f;
        private float damageMultiplier = 1f;
        private float moveSpeedMultiplier = 1f;
        /// <summary>
        /// ApplyWeakness and ApplySlow lower these. StatusExpiryRoutine puts each one back to 1
        /// once its own status ends.
        /// </summary>
        private float statusDamageMultiplier = 1f;
        private float statusMoveSpeedMultiplier = 1f;
        private float armorMultiplier = 1f;
        public bool MatchStatsActiveR7617 { get; private set; }
        /// <summary>
        /// With match stats active and a rate bonus of .3 this returns 1.3. Otherwise it is 1.
        /// </summary>
        public float MatchAttackRateR7617 => MatchStatsActiveR7617 ? 1f + matchRateR7617 : 1f;
        /// <summary>
        /// These accessors return the match value while match stats are active and the equipment
        /// value otherwise, so the two bonus sets never stack.
        /// </summary>
        private float EquipmentAttackR7617 => MatchStatsActiveR7617 ? matchAttackR7617 : equipmentAttackR36;
        private float EquipmentArmorR7617 => MatchStatsActiveR7617 ? matchArmorR7617 : equipmentArmorR36;
        private float EquipmentHealthR7617 => MatchStatsActiveR7617 ? matchHealthR7617 : equipmentHealthR36;
        private float EquipmentSpeedR7617 => MatchStatsActiveR7617 ? matchSpeedR7617 : equipmentSpeedR36;
        public void SetMatchEquipmentR7617(bool active, float attack = 0f, float armor = 0f,
            float health = 0f, float speed = 0f, float rate = 0f, float magic = 0f)
        {
            // The old maximum is read before anything changes so RecalculateHealth can carry
            // current health from it to the new maximum.
            float before = MaxHealth;
            MatchStatsActiveR7617 = active;
            // Non-finite inputs become 0 and the rest are clamped per stat. For example, attack
            // 500 is stored as 300 and a negative armor as 0. The values are stored even when
            // active is false, but they are only read while match stats are active.
            matchAttackR7617 = SafeEquipmentR36(attack, 300f);
            matchArmorR7617 = SafeEquipmentR36(armor, 150f);
            matchHealthR7617 = SafeEquipmentR36(health, 3000f);
            matchSpeedR7617 = SafeEquipmentR36(speed, 30f);
            matchRateR7617 = SafeEquipmentR36(rate, .6f);
            matchMagicR7617 = SafeEquipmentR36(magic, .6f);
            RecalculateHealth(before);
        }
        /// <summary>
        /// Static events raised for every Combatant. The healing event fires only when a source
        /// object is given. The damage event fires after each landed hit and carries the health
        /// actually removed.
        /// </summary>
        public static event System.Action<Combatant, GameObject, float> EffectiveHealingR36;
        public static event System.Action<Combatant, GameObject, float> EffectiveDamageR36;
        private IBradazaCharacterEffectsR29 characterEffectsR29;
        /// <summary>
        /// Returns null once the owner component has been destroyed, because Unity's null
        /// comparison reports destroyed objects as null. A destroyed effects module therefore stops
        /// contributing multipliers.
        /// </summary>
        private IBradazaCharacterEffectsR29 CharacterEffectsR29 =>
            characterEffectsOwnerR29 == null ? null : characterEffectsR29;
        /// <summary>
        /// Raised on the attacker by the victim's ApplyDamage, carrying the amount actually removed
        /// from the victim.
        /// </summary>
        public event System.Action<Combatant, DamageInfo> DamageDealtR29;
        /// <summary>
        /// A component that implements the interface is used directly. A component with exactly the
        /// named type gets a reflection wrapper, and any other component leaves the effects null.
        /// </summary>
        public void SetCharacterEffectsR29(MonoBehaviour effects)
        {
            characterEffectsOwnerR29 = effects;
            characterEffectsR29 = effects == null ? null : effects as IBradazaCharacterEffectsR29;
            if (effects != null && characterEffectsR29 == null &&
                effects.GetType().FullName ==
                    "Bradaza.Characters.R27.BradazaCharacterEffectsR29")
                characterEffectsR29 = new LegacyEffectsR29(effects);
            // Resetting the scan frame lets ResolveCharacterFactionR29 scan again within the same
            // frame after the effects change.
            factionScanFrameR29 = -1;
        }

        /// <summary>
        /// Adapts a component that lacks the interface by binding its public properties by name.
        /// Any member that is missing or has the wrong type falls back to a neutral value: 1 for
        /// multipliers, 0 for flat armor and false for flags.
        /// </summary>
        private sealed class LegacyEffectsR29 : IBradazaCharacterEffectsR29
        {
            private readonly System.Func<float> damage, speed, armor, armorFlat,
                attackRate, health;
            private readonly System.Func<bool> fearImmune, silenced, hidden;
            private readonly System.Func<BradazaDamageKind, float> incoming;
            public LegacyEffectsR29(MonoBehaviour source)
            {
                damage = BindGetterR29<float>(source, "Damage");
                speed = BindGetterR29<float>(source, "Speed");
                armor = BindGetterR29<float>(source, "Armor");
                armorFlat = BindGetterR29<float>(source, "ArmorFlat");
                attackRate = BindGetterR29<float>(source, "AttackRate");
                health = BindGetterR29<float>(source, "Health");
                fearImmune = BindGetterR29<bool>(source, "FearImmune");
                silenced = BindGetterR29<bool>(source, "Silenced");
                hidden = BindGetterR29<bool>(source, "Hidden");
                // Incoming is bound only to an instance method that takes the kind and returns
                // float. Passing false to CreateDelegate yields null instead of an exception, and
                // a null delegate makes Incoming return 1.
                var method = source.GetType().GetMethod("Incoming",
                    new[] { typeof(BradazaDamageKind) });
                if (method != null && !method.IsStatic && method.ReturnType == typeof(float))
                    incoming = System.Delegate.CreateDelegate(
                        typeof(System.Func<BradazaDamageKind, float>),
                        source,
                        method,
                        false) as System.Func<BradazaDamageKind, float>;
            }
            public float Damage => damage?.Invoke() ?? 1f;
            public float Speed => speed?.Invoke() ?? 1f;
            public float Armor => armor?.Invoke() ?? 1f;
            public float ArmorFlat => armorFlat?.Invoke() ?? 0f;
            public float AttackRate => attackRate?.Invoke() ?? 1f;
            public float Health => health?.Invoke() ?? 1f;
            public bool FearImmune => fearImmune != null && fearImmune();
            public bool Silenced => silenced != null && silenced();
            public bool Hidden => hidden != null && hidden();
            public float Incoming(BradazaDamageKind kind) =>
                incoming?.Invoke(kind) ?? 1f;
        }
        /// <summary>
        /// Frame number of the last component scan. While no faction module is found, the scan runs
        /// at most once per frame.
        /// </summary>
        private int factionScanFrameR29 = -1;
        /// <summary>
        /// Reused buffer for GetComponents, cleared after each scan so it does not keep references
        /// to the components.
        /// </summary>
        private readonly System.Collections.Generic.List<MonoBehaviour> characterModulesR29 = new();
        public bool IsHiddenR29 => CharacterEffectsR29?.Hidden ?? false;
        public bool HasCharacterFactionR29
        {
            get
            {
                ResolveCharacterFactionR29();
                return characterFactionOwnerR29 != null && characterTeamR29 != null;
            }
        }
        /// <summary>
        /// Without a faction module the team falls back to 1 for actors with a PlayerMotor and 2
        /// for all others.
        /// </summary>
        public int CharacterTeamR29
        {
            get
            {
                ResolveCharacterFactionR29();
                return characterFactionOwnerR29 != null && characterTeamR29 != null
                    ? characterTeamR29()
                    : (GetComponent<PlayerMotor>() != null ? 1 : 2);
            }
        }
        /// <summary>
        /// Two distinct combatants are enemies only when their team numbers differ. A null argument
        /// or the same instance is never an enemy.
        /// </summary>
        public static bool AreEnemiesR29(Combatant first, Combatant second) =>
            first != null && second != null && first != second &&
            first.CharacterTeamR29 != second.CharacterTeamR29;

        private void ResolveCharacterFactionR29()
        {
            // A cached owner that is still alive, together with its getter, is reused without
            // scanning.
            if (characterFactionOwnerR29 != null && characterTeamR29 != null) return;
            // ReferenceEquals sees a reference that Unity already reports as destroyed. The stale
            // getter is dropped and the frame guard reset so a rescan can run at once.
            if (!ReferenceEquals(characterFactionOwnerR29, null))
            {
                characterFactionOwnerR29 = null;
                characterTeamR29 = null;
                factionScanFrameR29 = -1;
            }
            if (factionScanFrameR29 == Time.frameCount) return;
            factionScanFrameR29 = Time.frameCount;
            GetComponents(characterModulesR29);
            foreach (var module in characterModulesR29)
            {
                if (module == null) continue;
                var faction = module as IBradazaCharacterFactionR29;
                // Interface implementers are read directly. Otherwise only the named skills type
                // is bound by reflection to a public int Team property, and any other module is
                // skipped.
                var getter = faction != null
                    ? (System.Func<int>)(() => faction.Team)
                    : module.GetType().FullName ==
                        "Bradaza.Characters.R27.BradazaCharacterSkillsR29"
                        ? BindGetterR29<int>(module, "Team")
                        : null;
                if (getter == null) continue;
                characterFactionOwnerR29 = module;
                characterTeamR29 = getter;
                break;
            }
            characterModulesR29.Clear();
        }

        /// <summary>
        /// Returns null unless the public property has a parameterless instance getter whose return
        /// type is exactly T. A binding failure also gives null rather than an exception.
        /// </summary>
        private static System.Func<T> BindGetterR29<T>(MonoBehaviour source,
            string property)
        {
            var info = source.GetType().GetProperty(property);
            var method = info?.GetGetMethod();
            if (method == null || method.IsStatic || method.ReturnType != typeof(T) ||
                method.GetParameters().Length != 0) return null;
            return System.Delegate.CreateDelegate(
                typeof(System.Func<T>), source, method, false) as System.Func<T>;
        }

        /// <summary>
        /// RecalculateHealth alone does nothing when the maximum is approximately unchanged. The
        /// extra clamp still lowers current health that sits above the maximum and reports it.
        /// </summary>
        public void RefreshCharacterVitalsR29(float previousMax)
        {
            RecalculateHealth(previousMax);
            if (currentHealth > MaxHealth)
            {
                currentHealth = MaxHealth;
                HealthChanged?.Invoke(this);
            }
        }
        public event System.Action<Combatant> HealthChanged;
        public event System.Action<Combatant, DamageInfo> Damaged;
        public event System.Action<Combatant, DamageInfo> Died;
        public event System.Action<Combatant> Respawned;
        public ActorStats Stats => stats;
        public float CurrentHealth => currentHealth;
        public int HeroLevel => heroLevel;
        public BradazaHeroGrowthR11 Growth => growth;
        public BradazaDefenseClassR11 DefenseClass => defenseClass;
        public BradazaSourceProfileR76212 SourceProfileR76212 => sourceProfileR76212;
        public object SourceBalanceOwnerR76212 => sourceBalanceOwnerR76212;
        public int SourceBalanceVersionR76212 => sourceBalanceVersionR76212;
        public bool HasSourceBalanceR76212 => sourceProfileR76212 != null;
        public string GrowthHeroIdR76212 => growthHeroId;
        /// <summary>
        /// Sources are tried in order: the source profile, then the fixed vital table for the hero
        /// id, then stats scaled per level by growth. With none of these the base is 1.
        /// </summary>
        public float BaseMaxHealth =>
            sourceProfileR76212 != null ?
                sourceProfileR76212.HealthAtLevel(heroLevel) :
            BradazaHeroVitalRulesR60.TryMaxHealth(growthHeroId, heroLevel,
                out float fixedHealth) ?
                fixedHealth :
            stats != null
                ? BradazaStatRulesR11.AtLevel(stats.MaxHealth,
                    growth?.healthPerLevel ?? 0f, heroLevel)
                : 1f;
        /// <summary>
        /// Same order as BaseMaxHealth but without the vital table. Without stats the attack is 0.
        /// </summary>
        public float BaseAttackDamage =>
            sourceProfileR76212 != null ?
                sourceProfileR76212.AttackAtLevel(heroLevel) :
            stats != null
                ? BradazaStatRulesR11.AtLevel(stats.AttackDamage,
                    growth?.attackPerLevel ?? 0f, heroLevel)
                : 0f;

        /// <summary>
        /// Growth's starting armor acts as a floor under the stats armor before level scaling is
        /// applied.
        /// </summary>
        private float LegacyBaseArmorR76212 =>
            stats != null
                ? BradazaStatRulesR11.AtLevel(Mathf.Max(stats.Armor,
                    growth?.startingArmor ?? 0f), growth?.armorPerLevel ?? 0f,
                    heroLevel)
                : 0f;
        /// <summary>
        /// With a source profile this reports 0, and Armor then counts only the bonus above the
        /// legacy base.
        /// </summary>
        public float BaseArmor => sourceProfileR76212 == null ?
            LegacyBaseArmorR76212 : 0f;
        public float BaseMoveSpeed => stats != null
            ? stats.MoveSpeed
            : 0f;

        /// <summary>
        /// True only when a hero abilities component exists and reports itself active. It switches
        /// on the caps in the three members below.
        /// </summary>
        private bool NewHeroCapsR31 =>
            GetComponent<Bradaza.Core.IBradazaHeroAbilitiesR31>() is { ActiveR31: true };
        /// <summary>
        /// Under the new hero caps the attack rate effect is held to at most 1.6, the damage effect
        /// to at most 1.75, and the incoming factor to at least .5. Otherwise the effect values
        /// pass through unchanged.
        /// </summary>
        private float EffectAttackRateR31 => NewHeroCapsR31
            ? Mathf.Min(1.6f, CharacterEffectsR29?.AttackRate ?? 1f)
            : CharacterEffectsR29?.AttackRate ?? 1f;
        private float EffectDamageR31 => NewHeroCapsR31
            ? Mathf.Min(1.75f, CharacterEffectsR29?.Damage ?? 1f)
            : CharacterEffectsR29?.Damage ?? 1f;
        private float IncomingR31(BradazaDamageKind kind) => NewHeroCapsR31
            ? Mathf.Max(.5f, CharacterEffectsR29?.Incoming(kind) ?? 1f)
            : CharacterEffectsR29?.Incoming(kind) ?? 1f;
        /// <summary>
        /// Example: cooldown 1.2, attack rate multiplier 1 and effect 1.5 give 1.2 / 1.5 = .8
        /// seconds. The divisor is floored at .1 and the result at .35.
        /// </summary>
        public float AttackInterval => stats != null
            ? Mathf.Max(.35f, stats.AttackCooldown /
                Mathf.Max(.1f, attackRateMultiplier * EffectAttackRateR31))
            : 1f;
        /// <summary>
        /// The first match wins: active hero abilities, then an active commander, then the stats
        /// range passed through the tuning rule, with the ranged flag set for two specific hero
        /// ids.
        /// </summary>
        public float AttackRange
        {
            get
            {
                var abilities = GetComponent<Bradaza.Core.IBradazaHeroAbilitiesR31>();
                if (abilities != null && abilities.ActiveR31)
                    return abilities.BasicRangeR31;
                var commander = GetComponent<BradazaCommanderR10>();
                if (commander != null && commander.IsActive)
                    return commander.BasicRangeR7616;
                var baseRange = stats != null ? stats.AttackRange : 0f;
                var hero = GetComponent<HeroRosterController>()?.CurrentHero;
                bool ranged = hero != null &&
                    (hero.HeroId == "Eirwen" || hero.HeroId == "Azhar");
                return BradazaHeroCombatTuningR7616.BasicRange(this, baseRange, ranged, false);
            }
        }
        /// <summary>
        /// Example: base 500 plus 100 equipment, health multiplier 1.2 and effect 1 give 720. The
        /// result is never below 1.
        /// </summary>
        public float MaxHealth => Mathf.Max(1f,
            (BaseMaxHealth + EquipmentHealthR7617) * healthMultiplier *
            (CharacterEffectsR29?.Health ?? 1f));
        public float HealthNormalized => MaxHealth > 0f ? currentHealth / MaxHealth : 0f;
        public bool IsAlive { get; private set; }
        public Vector3 AimPoint => aimPoint != null ? aimPoint.position : transform.position + Vector3.up;
        public GameObject VisualRoot => visualRoot;
        /// <summary>
        /// Starts far in the past so that checks for recent damage fail until the first hit lands.
        /// </summary>
        public float LastDamagedAtR29 { get; private set; } = -1000f;
        /// <summary>
        /// Hero level is clamped to 10, so this holds only for that one hero id at level 10. It
        /// then applies a 1.5 factor to attack damage and legacy armor.
        /// </summary>
        public bool DwarfMasteryActiveR3117 =>
            growthHeroId == "Dorn" && heroLevel >= 10;
        private float DwarfMasteryFactorR3117 =>
            DwarfMasteryActiveR3117 ? 1.5f : 1f;

        /// <summary>
        /// Example: base 40 plus 10 equipment, damage multiplier 1, weakness multiplier .7 and
        /// effect 1 give 35.
        /// </summary>
        public float AttackDamage => (BaseAttackDamage + EquipmentAttackR7617) *
            damageMultiplier * statusDamageMultiplier * EffectDamageR31 *
            DwarfMasteryFactorR3117;
        /// <summary>
        /// Flat sources are summed first: base, equipment and flat effect armor. The sum is then
        /// multiplied by the runtime armor multiplier, the effect armor factor and the mastery
        /// factor.
        /// </summary>
        private float LegacyEffectiveArmorR76212 =>
            (LegacyBaseArmorR76212 + EquipmentArmorR7617 +
                (CharacterEffectsR29?.ArmorFlat ?? 0f)) * armorMultiplier *
            (CharacterEffectsR29?.Armor ?? 1f) * DwarfMasteryFactorR3117;
        /// <summary>
        /// With a profile, only the part above the legacy base counts. For example, effective 30
        /// with base 20 gives 10, and the result is never negative.
        /// </summary>
        public float Armor => sourceProfileR76212 == null
            ? LegacyEffectiveArmorR76212
            : Mathf.Max(0f,
                LegacyEffectiveArmorR76212 - LegacyBaseArmorR76212);
        public bool IsRooted => Time.time < rootEndsAt;
        /// <summary>
        /// Speed is 0 while the actor is frozen, rooted, stunned or in impact motion. Equipment
        /// speed is a percentage, so a value of 10 adds 10%.
        /// </summary>
        public float MoveSpeed => stats == null ||
            IsFrozen ||
            IsRooted ||
            IsStunned ||
            BradazaImpactMotionR76210.IsActive(this)
                ? 0f
                : stats.MoveSpeed *
                    (1f + EquipmentSpeedR7617 * .01f) * moveSpeedMultiplier *
                    statusMoveSpeedMultiplier *
                    (CharacterEffectsR29?.Speed ?? 1f);
        public bool IsWeakened => Time.time < weaknessEndsAt;
        public bool IsSlowed => Time.time < slowEndsAt;
        public bool IsFrozen => Time.time < freezeEndsAt;
        /// <summary>
        /// Stun and fear count only while the actor is alive. The other statuses depend on time
        /// alone.
        /// </summary>
        public bool IsStunned => IsAlive && Time.time < stunEndsAt;
        private float fearEndsAt;
        private BradazaShortFearStateR388 shortFearR388;
        private Vector3 fearOrigin;
        /// <summary>
        /// Fear also ends early when the effects grant immunity or when the short-fear state
        /// reports a stop based on time and position.
        /// </summary>
        public bool IsFrightened => IsAlive && Time.time < fearEndsAt &&
            !(CharacterEffectsR29?.FearImmune ?? false) &&
            !shortFearR388.ShouldStop(Time.time, transform.position);
        /// <summary>
        /// Returns the horizontal direction away from the fear origin. An actor standing on the
        /// origin flees backwards instead.
        /// </summary>
        public Vector3 FearDirection
        {
            get
            {
                Vector3 away = transform.position - fearOrigin;
                away.y = 0f;
                return away.sqrMagnitude > .001f ? away.normalized : -transform.forward;
            }
        }
        /// <summary>
        /// Abilities additionally need the actor to be unsilenced and free of an ability seal, on
        /// top of everything CanAct requires.
        /// </summary>
        public bool CanUseAbilitiesR29 => CanAct &&
            !(CharacterEffectsR29?.Silenced ?? false) &&
            !BradazaAbilitySealR76220.IsActive(this);
        /// <summary>
        /// Rooting is not checked here, so a rooted actor can still act. Only MoveSpeed treats root
        /// as zero speed.
        /// </summary>
        public bool CanAct => IsAlive &&
            !IsFrozen &&
            !IsStunned &&
            !IsFrightened &&
            !BradazaImpactMotionR76210.IsActive(this) &&
            !BradazaEntFireMotionR76213.Controls(this);
        private Coroutine statusRoutine;
        private Coroutine presentationHideRoutine;
        private MonoBehaviour characterEffectsOwnerR29;
        private MonoBehaviour characterFactionOwnerR29;
        private System.Func<int> characterTeamR29;
        /// <summary>
        /// Starts far in the past so that out-of-combat regeneration is allowed from the start.
        /// </summary>
        private float lastCombatActivityR60 = -1000f;
        private bool bossEncounterActiveR60;
        private Combatant engagedBossR60;
        private PlayerCombatController playerCombatR60;
        private AbilityController abilitiesR60;
        internal BradazaEntFireMotionR76213 EntFireR76213;
        internal bool EntKnownR76213;
        internal GameObject EntVisualR76213;
        internal float EntRetryR76213;
        internal int EntSourceVersionR76213 = -1;

        private void Awake()
        {
            InitializeIfNeeded();
        }

        private void OnEnable()
        {
            // A profile whose owner has died is dropped before anything else reads stats.
            ReleaseDeadSourceOwnerR76212();
            BradazaSourceCombatR76212.EnsureActor(this);
            BradazaVisionRulesR762.ActorEnabled(this);
            progression = GetComponent<HeroProgression>();
            // The subscription is removed in OnDisable, so a disabled actor does not react to
            // level changes.
            if (progression != null) progression.Changed += OnLevelChanged;
            playerCombatR60 = GetComponent<PlayerCombatController>();
            abilitiesR60 = GetComponent<AbilityController>();
            EnsureStatusRoutine();
        }

        private void OnDisable()
        {
            BradazaVisionRulesR762.ActorDisabled(this);
            if (progression != null) progression.Changed -= OnLevelChanged;
            // Clearing the handle lets EnsureStatusRoutine start a fresh expiry routine for the
            // next status after the actor is enabled again.
            statusRoutine = null;
        }

        /// <summary>
        /// Out-of-combat regeneration runs only for living, damaged actors that have player combat
        /// or active match stats and whose hero id has a per-level vital rule.
        /// </summary>
        private void Update()
        {
            ReleaseDeadSourceOwnerR76212();
            if ((playerCombatR60 == null && !MatchStatsActiveR7617) ||
                !IsAlive || currentHealth >= MaxHealth ||
                !BradazaHeroVitalRulesR60.TryHealthPerLevel(growthHeroId,
                    out _))
                return;
            // Casting, targeting or a pending attack order counts as combat activity. It refreshes
            // the 10-second timer and skips this frame's heal.
            if ((abilitiesR60 != null &&
                (abilitiesR60.IsCasting || abilitiesR60.IsTargeting)) ||
                (playerCombatR60 != null && playerCombatR60.HasAttackOrderR3115))
            {
                RegisterCombatActivityR60();
                return;
            }
            var heroAbilities = MatchStatsActiveR7617
                ? GetComponent<Bradaza.Core.IBradazaHeroAbilitiesR31>()
                : null;
            if (heroAbilities != null &&
                (heroAbilities.CastingR31 || heroAbilities.TargetingR31))
            {
                RegisterCombatActivityR60();
                return;
            }
            // Regeneration waits during a boss encounter, while an engaged boss lives, and for 10
            // seconds after the last combat activity.
            bool engaged = bossEncounterActiveR60 ||
                (engagedBossR60 != null && engagedBossR60.IsAlive) ||
                Time.time - lastCombatActivityR60 < 10f;
            if (engaged) return;
            // Heals 2% of the maximum per second. Example: a maximum of 800 heals 16 per second,
            // about .27 per frame at 60 fps.
            Heal(MaxHealth * .02f * Time.deltaTime);
        }

        public void SetBossEncounterActiveR60(bool active)
        {
            bossEncounterActiveR60 = active;
            RegisterCombatActivityR60();
        }

        /// <summary>
        /// Only an opponent marked as a boss loot source is remembered. It keeps blocking
        /// regeneration until it dies or the hero id changes.
        /// </summary>
        public void RegisterCombatActivityR60(Combatant opponent = null)
        {
            lastCombatActivityR60 = Time.time;
            if (opponent != null)
            {
                var source = opponent.GetComponent<BradazaLootDropSourceR36>();
                if (source != null && source.Boss) engagedBossR60 = opponent;
            }
        }

        /// <summary>
        /// Uses the progression level, or 1 when there is no progression component.
        /// </summary>
        private void OnLevelChanged() => SetHeroLevel(growthHeroId,
            progression != null ? progression.Level : 1);

        /// <summary>
        /// Throws on a dead owner, a null or invalid profile, or a profile already held by another
        /// owner. Returns false when the same owner reapplies the same profile instance, and true
        /// after a real change.
        /// </summary>
        public bool SetSourceBalanceR76212(object owner,
            BradazaSourceProfileR76212 profile)
        {
            if (!BradazaSourceCombatR76212.OwnerAlive(owner))
                throw new System.ArgumentNullException(nameof(owner));
            if (profile == null) throw new System.ArgumentNullException(nameof(profile));
            if (!profile.ValidR76212(out string error))
                throw new System.ArgumentException(error, nameof(profile));
            // Dropping a profile whose owner has died lets a new owner take over instead of
            // hitting the exception below.
            ReleaseDeadSourceOwnerR76212();
            if (sourceProfileR76212 != null && sourceBalanceOwnerR76212 != owner)
                throw new System.InvalidOperationException(
                    "Karakter başka bir denge oturumuna bağlı.");
            if (sourceBalanceOwnerR76212 == owner &&
                ReferenceEquals(sourceProfileR76212, profile)) return false;
            float previous = MaxHealth;
            sourceBalanceOwnerR76212 = owner;
            sourceProfileR76212 = profile;
            ++sourceBalanceVersionR76212;
            RecalculateHealth(previous);
            return true;
        }

        /// <summary>
        /// Only the current owner can clear the profile. Any other caller gets false and nothing
        /// changes.
        /// </summary>
        public bool ClearSourceBalanceR76212(object owner)
        {
            if (sourceProfileR76212 == null || sourceBalanceOwnerR76212 != owner) return false;
            float previous = MaxHealth;
            sourceProfileR76212 = null;
            sourceBalanceOwnerR76212 = null;
            ++sourceBalanceVersionR76212;
            RecalculateHealth(previous);
            return true;
        }

        private void ReleaseDeadSourceOwnerR76212()
        {
            if (sourceProfileR76212 != null &&
                !BradazaSourceCombatR76212.OwnerAlive(sourceBalanceOwnerR76212))
                ClearSourceBalanceR76212(sourceBalanceOwnerR76212);
        }

        /// <summary>
        /// A different hero id wipes the equipment bonuses and any boss engagement. The switch also
        /// counts as combat activity, so regeneration waits.
        /// </summary>
        public void SetHeroLevel(string heroId, int level)
        {
            float before = MaxHealth;
            if (growthHeroId != heroId)
            {
                equipmentAttackR36 = equipmentArmorR36 =
                    equipmentHealthR36 = equipmentSpeedR36 = 0f;
                engagedBossR60 = null;
                RegisterCombatActivityR60();
            }
            growthHeroId = heroId;
            heroLevel = Mathf.Clamp(level, 1, 10);
            // A null or empty hero id means no growth, so the stats are used without per-level
            // scaling.
            growth = string.IsNullOrEmpty(heroId)
                ? null : BradazaBalanceR11.Instance.Growth(heroId);
            RecalculateHealth(before);
        }

        public void SetDefenseClass(BradazaDefenseClassR11 value) => defenseClass = value;

        public void SetEquipmentBonusesR36(float attack, float armor, float health, float speedPercent)
        {
            float before = MaxHealth;
            equipmentAttackR36 = SafeEquipmentR36(attack, 1000f);
            equipmentArmorR36 = SafeEquipmentR36(armor, 1000f);
            equipmentHealthR36 = SafeEquipmentR36(health, 10000f);
            equipmentSpeedR36 = SafeEquipmentR36(speedPercent, 10f);
            RecalculateHealth(before);
        }

        /// <summary>
        /// Example: NaN becomes 0, -5 becomes 0, and 1500 with a maximum of 1000 becomes 1000.
        /// </summary>
        private static float SafeEquipmentR36(float value, float maximum)
        {
            return float.IsNaN(value) || float.IsInfinity(value)
                ? 0f : Mathf.Clamp(value, 0f, maximum);
        }

        /// <summary>
        /// Both factors are floored at .1, which keeps MaxHealth and the AttackInterval divisor
        /// away from zero.
        /// </summary>
        public void SetRuntimeVitalModifiers(float maximumHealthFactor,
            float attacksPerSecondFactor)
        {
            float before = MaxHealth;
            healthMultiplier = Mathf.Max(.1f, maximumHealthFactor);
            attackRateMultiplier = Mathf.Max(.1f, attacksPerSecondFactor);
            RecalculateHealth(before);
        }

        /// <summary>
        /// Does nothing when the maximum is approximately unchanged. Otherwise a living actor keeps
        /// its health ratio through the stat rule, and a dead one is set to 0.
        /// </summary>
        private void RecalculateHealth(float previousMax)
        {
            if (Mathf.Approximately(previousMax, MaxHealth)) return;
            currentHealth = IsAlive
                ? BradazaStatRulesR11.PreserveHealthRatio(currentHealth,
                    previousMax, MaxHealth)
                : 0f;
            HealthChanged?.Invoke(this);
        }

        /// <summary>
        /// Reports the kind factor from the profile when one is present. Otherwise it uses the
        /// defense class table, or returns 1 when an incoming damage modifier component replaces
        /// that table.
        /// </summary>
        public float IncomingElementFactor(BradazaDamageKind kind) =>
            sourceProfileR76212 != null ?
                sourceProfileR76212.Factor(
                    BradazaSourceCombatR76212.PrimaryKind(
                        default(BradazaSourceAttackR76212), kind, null)) :
            GetComponent<IIncomingDamageModifier>() == null ?
                BradazaBalanceR11.Instance.IncomingFactor(defenseClass, kind) : 1f;

        /// <summary>
        /// Awake, ApplyDamage, Heal, RestoreFullHealth and ApplyServerHealthR76226 call this. It
        /// runs once, so an actor used before Awake still starts at full health with a spawn pose.
        /// </summary>
        private void InitializeIfNeeded()
        {
            if (initialized) return;

            initialized = true;
            spawnPosition = transform.position;
            spawnRotation = transform.rotation;
            currentHealth = MaxHealth;
            IsAlive = true;
        }

        public void ApplyDamage(DamageInfo damage)
        {
            BradazaSourceCombatR76212.EnsureActor(this);
            InitializeIfNeeded();
            // A dead target or a zero or negative amount is ignored without events.
            if (!IsAlive || damage.Amount <= 0f) return;
            if (OnlineDamageGateR76226 != null &&
                !OnlineDamageGateR76226(this, damage)) return;
            Combatant sourceCombatant = damage.Source != null ? damage.Source.GetComponentInParent<Combatant>() : null;
            BradazaSourceCombatR76212.EnsureActor(sourceCombatant);
            if (damage.SourceAttack.OriginOwnerCaptured)
                BradazaSourceCombatR76212.EnsureActor(damage.SourceAttack.Origin);
            // Friendly fire is blocked only when at least one side has an explicit faction module.
            // With none on either side, the fallback teams are not consulted and the hit passes.
            if (sourceCombatant != null && sourceCombatant != this &&
                (HasCharacterFactionR29 || sourceCombatant.HasCharacterFactionR29) &&
                !AreEnemiesR29(sourceCombatant, this)) return;

            // Reject ends the hit here. Profile sends it through source profile factors, and every
            // other route takes the legacy path.
            var route = BradazaSourceCombatR76212.Route(this, sourceCombatant,
                damage.SourceAttack, out Combatant origin);
            if (route == BradazaSourceDamageRouteR76212.Reject) return;
            bool igniteEnt = !BradazaBurnStatusR09.IsApplyingTick &&
                BradazaEntIgnitionR76213.CanIgnite(damage,
                    origin != null ? origin : sourceCombatant) &&
                BradazaEntFireMotionR76213.IsEnt(this);
            // Lightning that would ignite an ent is turned into magic, both in the legacy kind and
            // in the source attack kinds.
            if (igniteEnt && BradazaEntIgnitionR76213.IsLightning(damage))
            {
                damage = damage.WithKind(BradazaDamageKind.Magic);
                damage = damage.WithSourceAttack(
                    damage.SourceAttack.WithKinds(BradazaSourceDamageKindR76212.Magic,
                        BradazaSourceDamageKindR76212.Unspecified, 0f, null));
            }
            bool sourceProfile = route == BradazaSourceDamageRouteR76212.Profile;
            var kind = BradazaStatRulesR11.ResolveKind(damage);
            // On the legacy route, an attacker's match magic bonus scales elemental kinds. For
            // example, 100 flame damage with a bonus of .6 becomes 160.
            if (!sourceProfile && sourceCombatant != null &&
                sourceCombatant.MatchStatsActiveR7617 &&
                (kind == BradazaDamageKind.Magic || kind == BradazaDamageKind.Flame ||
                 kind == BradazaDamageKind.Ice))
                damage = damage.WithAmount(damage.Amount *
                    (1f + sourceCombatant.matchMagicR7617))
                    .WithKind(kind);
            var incomingModifier = GetComponent<IIncomingDamageModifier>();
            var sourcePolicy = sourceProfile ?
                incomingModifier as IBradazaSourceIncomingDamageR76212 : null;
            if (incomingModifier != null)
            {
                // Modifiers see ice damage as magic, while the damage that continues down the
                // chain keeps its own kind.
                var modifierDamage = damage.Kind == BradazaDamageKind.Ice
                    ? damage.WithKind(BradazaDamageKind.Magic)
                    : damage;
                float modified = Mathf.Max(0f,
                    sourcePolicy != null
                        ? sourcePolicy.ModifySourceIncomingDamageR76212(modifierDamage)
                        : incomingModifier.ModifyIncomingDamage(modifierDamage));
                // A modifier that reduces the hit to zero cancels it with no events.
                if (modified <= 0f) return;
                damage = damage.WithAmount(modified);
            }
            // Without a profile or a modifier, the defense class factor applies and the kind is
            // resolved again from the current damage.
            if (!sourceProfile && incomingModifier == null)
            {
                var legacyKind = BradazaStatRulesR11.ResolveKind(damage);
                damage = damage.WithAmount(damage.Amount *
                    BradazaBalanceR11.Instance.IncomingFactor(defenseClass, legacyKind))
                    .WithKind(legacyKind);
            }
            var targetScale = GetComponent<IBradazaTargetDamageScaleR7611>();
            float arenaScale = targetScale != null
                ? targetScale.DamageScaleR7611(damage.Source)
                : BradazaArenaScopeR76213.OtherTargetScale(this,
                    damage.Source);
            // A non-finite arena scale counts as 1, and a negative one is clamped to 0 below.
            if (float.IsNaN(arenaScale) || float.IsInfinity(arenaScale))
                arenaScale = 1f;
            // The profile route multiplies the mixed kind factor by an armor overlay built from
            // legacy base and effective armor. The legacy route multiplies the armor damage factor
            // by the incoming effect.
            float profileFactor = sourceProfile
                ? SourceIncomingFactorR76212(damage, sourceCombatant,
                    origin, sourcePolicy) *
                  BradazaSourceCombatR76212.ArmorOverlayFactor(
                      LegacyBaseArmorR76212, LegacyEffectiveArmorR76212)
                : BradazaCommanderRulesR10.ArmorDamageFactor(Armor) *
                  IncomingR31(damage.Kind);
            damage = damage.WithAmount(damage.Amount *
                Mathf.Max(0f, arenaScale) * profileFactor);
            if (damage.Amount <= 0f) return;
            // The reported damage is capped at remaining health. For example, a 50 hit on 30
            // health reports 30.
            float effectiveDamage = Mathf.Min(currentHealth, damage.Amount);
            currentHealth = Mathf.Max(0f, currentHealth - damage.Amount);
            LastDamagedAtR29 = Time.time;
            // Both sides register combat activity, which pauses out-of-combat regeneration for
            // each.
            RegisterCombatActivityR60(sourceCombatant);
            if (sourceCombatant != null && sourceCombatant != this)
                sourceCombatant.RegisterCombatActivityR60(this);
            // Events fire in this order: Damaged, HealthChanged, EffectiveDamageR36, and then Died
            // on a lethal hit.
            Damaged?.Invoke(this, damage);
            HealthChanged?.Invoke(this);
            EffectiveDamageR36?.Invoke(this, damage.Source, effectiveDamage);

            if (currentHealth <= 0f)
            {
                Die(damage);
            }
            else if (igniteEnt && effectiveDamage > 0f && IsAlive &&
                !BradazaBurnStatusR09.ExplicitHitR76213(this))
            {
                // Ignition needs a surviving ent, a hit that is not itself a burn tick, and no
                // explicit hit marked this frame. The burn is credited to the origin, or else to
                // the direct attacker.
                Combatant creditedSource = origin != null
                    ? origin
                    : sourceCombatant;
                // Burn strength uses the credited attacker's attack damage and falls back to the
                // damage dealt when that is missing or zero.
                float fireAttack = creditedSource != null &&
                    creditedSource.AttackDamage > 0f
                        ? creditedSource.AttackDamage
                        : effectiveDamage;
                BradazaBurnStatusR09.Ignite(this, damage.Source, fireAttack,
                    BradazaFireHitR09.Basic, damage.SourceAttack);
            }

            // The attacker is looked up again from the damage source, and DamageDealtR29 fires
            // even after a lethal hit.
            Combatant droneSource = damage.Source != null
                ? damage.Source.GetComponentInParent<Combatant>()
                : null;
            if (droneSource != null && droneSource != this)
                droneSource.DamageDealtR29?.Invoke(this,
                    damage.WithAmount(effectiveDamage));
        }
        /// <summary>
        /// Combines the primary and secondary kind factors from the target's profile. Each is
        /// scaled by the attacker's match magic and the target's incoming effect, and the result is
        /// multiplied by the per-attack target factor.
        /// </summary>
        private float SourceIncomingFactorR76212(DamageInfo damage,
            Combatant creditedAttacker, Combatant origin,
            IBradazaSourceIncomingDamageR76212 policy)
        {
            var attack = damage.SourceAttack;
            var primary = BradazaSourceCombatR76212.PrimaryKind(attack,
                damage.Kind, origin?.SourceProfileR76212);
            float primaryOverlay = SourceKindOverlayR76212(primary, creditedAttacker);
            float secondaryOverlay = attack.SecondaryFraction > 0f
                ? SourceKindOverlayR76212(attack.Secondary, creditedAttacker) : 1f;
            return BradazaSourceCombatR76212.MixedFactor(sourceProfileR76212, primary,
                attack.Secondary, attack.SecondaryFraction,
                primaryOverlay, secondaryOverlay, policy) *
                sourceProfileR76212.TargetAttackFactor(attack.Key,
                    origin?.SourceProfileR76212?.sourceObject);
        }

        private float SourceKindOverlayR76212(
            BradazaSourceDamageKindR76212 kind,
            Combatant creditedAttacker) =>
            (creditedAttacker != null &&
                creditedAttacker.MatchStatsActiveR7617 &&
                BradazaSourceCombatR76212.UsesMagicEquipment(kind)
                    ? 1f + creditedAttacker.matchMagicR7617
                    : 1f) *
            IncomingR31(BradazaSourceCombatR76212.LegacyKind(kind));

        public void Heal(float amount)
        {
            Heal(amount, null);
        }

        /// <summary>
        /// Healing fills only up to the maximum. For example, 950 of 1000 healed by 100 reports an
        /// effective 50.
        /// </summary>
        public void Heal(float amount, GameObject source)
        {
            InitializeIfNeeded();
            if (!IsAlive || amount <= 0f || float.IsNaN(amount) ||
                float.IsInfinity(amount) || currentHealth >= MaxHealth) return;
            if (OnlineHealingGateR76226 != null &&
                !OnlineHealingGateR76226(this, amount, source)) return;

            float beforeHealth = currentHealth;
            currentHealth = Mathf.Min(MaxHealth, currentHealth + amount);
            float effective = currentHealth - beforeHealth;
            if (source != null)
            {
                var sourceCombatant = source.GetComponentInParent<Combatant>();
                if (sourceCombatant != null)
                    sourceCombatant.RegisterCombatActivityR60();
            }
            HealthChanged?.Invoke(this);
            if (source != null) EffectiveHealingR36?.Invoke(this, source, effective);
        }

        /// <summary>
        /// Short fear does not stack or refresh. It is ignored while the actor is frightened or
        /// immune, or when the state refuses to begin, and its end time comes from that state.
        /// </summary>
        public void ApplyShortFearR388(Vector3 origin, float duration)
        {
            if (!IsAlive || IsFrightened ||
                CharacterEffectsR29?.FearImmune == true ||
                !shortFearR388.Begin(
                    Time.time, transform.position, duration)) return;
            fearOrigin = origin;
            fearEndsAt = shortFearR388.Ends;
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "fear", fearEndsAt, 0f);
        }

        /// <summary>
        /// Regular fear cancels any short fear and keeps whichever deadline is later.
        /// </summary>
        public void ApplyFear(Vector3 origin, float duration)
        {
            shortFearR388.Clear(false);
            if (!IsAlive || duration <= 0f) return;
            fearOrigin = origin; fearEndsAt = Mathf.Max(fearEndsAt, Time.time + duration);
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "fear", fearEndsAt, 0f);
        }

        /// <summary>
        /// Also revives a dead actor and clears every status, but leaves position and presentation
        /// unchanged.
        /// </summary>
        public void RestoreFullHealth()
        {
            InitializeIfNeeded();
            currentHealth = MaxHealth;
            IsAlive = true;
            ClearStatusEffects();
            HealthChanged?.Invoke(this);
        }
        /// <summary>
        /// Applies authoritative health clamped to 0 through MaxHealth. Zero on a living actor runs
        /// a death with no hide delay and no respawn, and a positive value on a dead actor revives
        /// it.
        /// </summary>
        public void ApplyServerHealthR76226(float value)
        {
            InitializeIfNeeded();
            value = Mathf.Clamp(value, 0f, MaxHealth);
            if (value <= 0f)
            {
                if (!IsAlive)
                {
                    currentHealth = 0f; HealthChanged?.Invoke(this); return;
                }
                // The notification hit has no source and carries MaxHealth as its amount.
                ++DeathSequenceR32;
                currentHealth = 0f; IsAlive = false;
                ResetRuntimeModifiers(); ClearStatusEffects();
                SetPresentationActive(false);
                var notification = new DamageInfo(null, MaxHealth, AimPoint,
                    BradazaDamageKind.Default);
                Died?.Invoke(this, notification);
                DefeatedR32?.Invoke(this, notification);
                HealthChanged?.Invoke(this);
                return;
            }
            // A revival re-enables the visual and colliders and raises Respawned, while a simple
            // update only reports the health change.
            bool wasDown = !IsAlive;
            currentHealth = value; IsAlive = true;
            if (wasDown)
            {
                ClearStatusEffects();
                SetPresentationActive(true);
                Respawned?.Invoke(this);
            }
            HealthChanged?.Invoke(this);
        }
        public static event System.Action<Combatant, DamageInfo> DefeatedR32;
        public int DeathSequenceR32 { get; private set; }
        /// <summary>
        /// Runs before scenes load, so static delegates and handlers from an earlier play session
        /// are not kept.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetDefeatedEventR32()
        {
            DefeatedR32 = null;
            EffectiveHealingR36 = null;
            EffectiveDamageR36 = null;
            OnlineDamageGateR76226 = null;
            OnlineHealingGateR76226 = null;
        }

        /// <summary>
        /// With a hide delay and a visual, colliders turn off at once and the visual waits for
        /// HidePresentationRoutine. In both branches Died fires after the presentation change and
        /// before DefeatedR32.
        /// </summary>
        private void Die(DamageInfo finalHit)
        {
            ++DeathSequenceR32;
            IsAlive = false;
            ResetRuntimeModifiers();
            ClearStatusEffects();
            if (presentationHideDelay > 0f && visualRoot != null)
            {
                SetCollidersActive(false);
                Died?.Invoke(this, finalHit);
                presentationHideRoutine = StartCoroutine(HidePresentationRoutine());
            }
            else
            {
                SetPresentationActive(false);
                Died?.Invoke(this, finalHit);
            }
            DefeatedR32?.Invoke(this, finalHit);
            if (respawnDelay >= 0f) StartCoroutine(RespawnRoutine());
        }

        private IEnumerator RespawnRoutine()
        {
            // A practice respawn component overrides the configured delay, and negative waits are
            // treated as zero.
            var practice = GetComponent<IBradazaPracticeRespawnR768>();
            float waitSeconds = practice != null
                ? practice.RespawnSeconds
                : respawnDelay;
            yield return new WaitForSeconds(Mathf.Max(0f, waitSeconds));
            // A pending hide is stopped before the revival so it cannot outlive the respawn.
            if (presentationHideRoutine != null)
            {
                StopCoroutine(presentationHideRoutine);
                presentationHideRoutine = null;
            }
            transform.SetPositionAndRotation(spawnPosition, spawnRotation);
            RestoreFullHealth();
            SetPresentationActive(true);
            Respawned?.Invoke(this);
        }

        private IEnumerator HidePresentationRoutine()
        {
            yield return new WaitForSeconds(presentationHideDelay);
            // The IsAlive check keeps the visual when the actor was revived before the delay ran
            // out.
            if (!IsAlive && visualRoot != null) visualRoot.SetActive(false);
            presentationHideRoutine = null;
        }

        private void SetPresentationActive(bool active)
        {
            if (visualRoot != null) visualRoot.SetActive(active);
            SetCollidersActive(active);
        }

        private void SetCollidersActive(bool active)
        {
            if (controlledColliders == null) return;
            foreach (Collider collider in controlledColliders)
                if (collider != null) collider.enabled = active;
        }

        /// <summary>
        /// Replaces stats and presentation references. A negative respawn delay disables respawn,
        /// and the hide delay is floored at 0.
        /// </summary>
        public void Configure(ActorStats actorStats, Transform targetPoint, GameObject visuals, Collider[] colliders, float secondsUntilRespawn = -1f, float secondsBeforeHidingVisual = 0f)
        {
            stats = actorStats;
            aimPoint = targetPoint;
            visualRoot = visuals;
            controlledColliders = colliders;
            respawnDelay = secondsUntilRespawn;
            presentationHideDelay = Mathf.Max(0f, secondsBeforeHidingVisual);
            BradazaSourceCombatR76212.EnsureActor(this);
        }

        /// <summary>
        /// Both multipliers are floored at 0, so 0 fully removes outgoing damage or movement.
        /// </summary>
        public void SetRuntimeModifiers(float outgoingDamageMultiplier, float movementSpeedMultiplier)
        {
            damageMultiplier = Mathf.Max(0f, outgoingDamageMultiplier);
            moveSpeedMultiplier = Mathf.Max(0f, movementSpeedMultiplier);
        }

        public void SetRuntimeArmorMultiplier(float value)
        { armorMultiplier = Mathf.Max(0f, value); }

        /// <summary>
        /// Also resets the health and attack rate factors through SetRuntimeVitalModifiers, which
        /// rescales current health.
        /// </summary>
        public void ResetRuntimeModifiers()
        {
            damageMultiplier = 1f; moveSpeedMultiplier = 1f; armorMultiplier = 1f;
            SetRuntimeVitalModifiers(1f, 1f);
        }

        /// <summary>
        /// The strongest reduction and the longest deadline are kept independently. For example, .3
        /// for 5 seconds and then .5 for 2 seconds gives a multiplier of .5 until the 5-second
        /// deadline.
        /// </summary>
        public void ApplyWeakness(float reduction, float duration)
        {
            if (!IsAlive || reduction <= 0f || duration <= 0f) return;
            statusDamageMultiplier = Mathf.Min(statusDamageMultiplier,
                1f - Mathf.Clamp01(reduction));
            weaknessEndsAt = Mathf.Max(weaknessEndsAt, Time.time + duration);
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "weak", weaknessEndsAt,
                1f - statusDamageMultiplier);
        }

        /// <summary>
        /// Combines like weakness: the smallest speed multiplier and the latest deadline are kept
        /// until the slow expires.
        /// </summary>
        public void ApplySlow(float reduction, float duration)
        {
            if (!IsAlive || reduction <= 0f || duration <= 0f) return;
            statusMoveSpeedMultiplier = Mathf.Min(statusMoveSpeedMultiplier,
                1f - Mathf.Clamp01(reduction));
            slowEndsAt = Mathf.Max(slowEndsAt, Time.time + duration);
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "slow", slowEndsAt,
                1f - statusMoveSpeedMultiplier);
        }

        public void ApplyRoot(float duration)
        {
            if (!IsAlive || duration <= 0f) return;
            rootEndsAt = Mathf.Max(rootEndsAt, Time.time + duration);
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "root", rootEndsAt, 0f);
        }

        public void ApplyFreeze(float duration)
        {
            if (!IsAlive || duration <= 0f) return;
            freezeEndsAt = Mathf.Max(freezeEndsAt, Time.time + duration);
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "freeze", freezeEndsAt, 0f);
        }

        public void ApplyStun(float duration)
        {
            if (!IsAlive || duration <= 0f) return;
            stunEndsAt = Mathf.Max(stunEndsAt, Time.time + duration);
            EnsureStatusRoutine();
            BradazaStatusListR40.Timed(this, "stun", stunEndsAt, 0f);
        }

        /// <summary>
        /// Keeps at most one expiry routine, and starts it only while the component is active and
        /// enabled.
        /// </summary>
        private void EnsureStatusRoutine()
        {
            if (statusRoutine == null && isActiveAndEnabled)
                statusRoutine = StartCoroutine(StatusExpiryRoutine());
        }

        /// <summary>
        /// Each frame, the damage and speed multipliers are restored as soon as their own status
        /// ends, while the other statuses keep the loop running.
        /// </summary>
        private IEnumerator StatusExpiryRoutine()
        {
            while (IsWeakened || IsSlowed ||
                IsFrozen || IsStunned || IsFrightened || IsRooted)
            {
                if (!IsWeakened)
                    statusDamageMultiplier = 1f;
                if (!IsSlowed)
                    statusMoveSpeedMultiplier = 1f;
                yield return null;
            }
            statusDamageMultiplier = 1f;
            statusMoveSpeedMultiplier = 1f;
            statusRoutine = null;
        }

        /// <summary>
        /// Zeroing every deadline ends all statuses at once, and the expiry routine is stopped
        /// because nothing is left to watch.
        /// </summary>
        private void ClearStatusEffects()
        {
            BradazaStatusListR40.Clear(this);
            weaknessEndsAt = slowEndsAt = freezeEndsAt =
                rootEndsAt = stunEndsAt = 0f;
            fearEndsAt = 0f;
            shortFearR388.Clear(true);
            statusDamageMultiplier = statusMoveSpeedMultiplier = 1f;
            if (statusRoutine != null)
            {
                StopCoroutine(statusRoutine);
                statusRoutine = null;
            }
        }
    }
}
