/*
 * Runs a hero's five ability slots: it reads number keys and UI requests, runs a targeting step (a
 * ground circle or an enemy pick), checks seal, unlock level, cooldown and busy state, and then
 * starts a coroutine that moves the caster, deals damage and applies slows, freezes, burns or
 * buffs. Cooldowns are absolute Time.time deadlines in readyTimes, one per slot. The abilities
 * array is replaced as a whole when per-hero definitions or longer external cooldowns are applied.
 * Requests go first to an equipped loot skill for slot 0, then to an active
 * IBradazaHeroAbilitiesR31 component, then to the commander component, and otherwise to the
 * built-in branches chosen by hero id. The casting flag and two generation counters let running
 * coroutines stop themselves after death, reconfiguration or disabling.
 */
using System.Collections.Generic;
using System.Collections;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Combat
{
    /// <summary>
    /// A negative execution order makes this Update run before scripts left at the default order,
    /// so targeting state and blockPrimaryAttackThroughFrame are already set for the frame when
    /// those scripts run. RequireComponent guarantees the HeroProgression and Combatant that Awake,
    /// Start and the cast routines use without null checks.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [RequireComponent(typeof(HeroProgression), typeof(Combatant))]
    public sealed class AbilityController : MonoBehaviour
    {
        /// <summary>
        /// Five slots, 0 to 4, which keys 1 to 5 address in Update. Configure, the per-hero
        /// definition swaps and the source cooldown code replace this array with a new one rather
        /// than writing into it.
        /// </summary>
        [SerializeField] private AbilityDefinition[] abilities = new AbilityDefinition[5];
        /// <summary>
        /// Start uses this to raise the hero to level 10 when no profile component is present.
        /// </summary>
        [SerializeField] private bool unlockAllForTesting = true;

        private HeroProgression progression;
        private Combatant combatant;
        private PlayerCombatController playerCombat;
        private PlayerMotor playerMotor;
        private HeroRosterController heroRoster;
        private HumanoidAnimationDriver animationDriver;
        private CharacterController characterController;
        private ProceduralCombatVfx vfx;
        private Transform visualRoot;
        /// <summary>
        /// The Time.time at which each slot is ready again; a value in the past, including the
        /// initial zero, means ready. For example, a cast at 12 s with an 8 s cooldown stores 20,
        /// and GetRemainingCooldown reports 5 at 15 s.
        /// </summary>
        private readonly float[] readyTimes = new float[5];
        private AbilityTargetingPreview targetingPreview;
        /// <summary>
        /// BlocksPrimaryAttack stays true while Time.frameCount is at or below this value.
        /// Targeting code sets it to the current frame, or the next one, so the click or key that
        /// starts, confirms or cancels an ability is not also taken as a basic attack.
        /// </summary>
        private int blockPrimaryAttackThroughFrame = -1;
        /// <summary>
        /// Set by most cast coroutines for their running time. IsCasting and CanBeginAbility read
        /// it to refuse a second cast.
        /// </summary>
        private bool casting;
        /// <summary>
        /// The slot whose ground preview is open, or -1. HandleTargetingInput uses it to match the
        /// confirm key to the slot and to dispatch the cast.
        /// </summary>
        private int targetingAbilityIndex = -1;
        /// <summary>
        /// The slot waiting for the player to click an enemy, or -1. Any value of 0 or more makes
        /// IsTargeting true and sends Update to HandleEnemyTargetR3115.
        /// </summary>
        private int enemyTargetIndexR3115 = -1;
        /// <summary>
        /// FrostWeakness and FrostWeaknessDuration are the amount and seconds of weakness from the
        /// frost orb. CrystalPathSlow is shared by the crystal path zone and the avalanche's
        /// closing slow. IceRainSlow is used by each ice rain pulse, and FreezeDuration by the
        /// freeze and absolute zero routines.
        /// </summary>
        private const float FrostWeakness = 0.2f;
        private const float FrostWeaknessDuration = 5f;
        private const float CrystalPathSlow = 0.5f;
        private const float IceRainSlow = 0.2f;
        private const float FreezeDuration = 3f;
        private BradazaCommanderR10 commander;
        /// <summary>
        /// AvalancheRoutine copies this when it starts and stops once the value differs. Configure
        /// and OnDisable increment it to end a running avalanche.
        /// </summary>
        private int avalancheGeneration;
        /// <summary>
        /// Fire coroutines copy this and check it through FireCastValid. CancelFireActions
        /// increments it, so each running fire cast exits at its next check.
        /// </summary>
        private int fireGeneration;
        /// <summary>
        /// These two flags tell CancelFireActions whether a fire cast or the inferno armor is
        /// running, and so whether it must stop coroutines and restore movement and modifiers.
        /// </summary>
        private bool fireActionActive;
        private bool fireArmorActive;
        private GameObject fireArmorEffect;
        /// <summary>
        /// One handle shared by the berserker and inferno armor routines. Starting either one stops
        /// the other, so only one of these stat buffs runs at a time.
        /// </summary>
        private Coroutine berserkerRoutine;
        private bool enemyPointValidR3115;
        private bool enemyPointExistsR3115;
        private BradazaTargetRingR3115 enemyRingR3115;
        /// <summary>
        /// Created on the first Dorn hero change from the slot 4 asset present then, reused after
        /// that, and destroyed in OnDestroy.
        /// </summary>
        private AbilityDefinition dwarfMasteryDefinitionR3117;
        /// <summary>
        /// fireVortexDefinitionR731 is built from fireVortexSourceR731.
        /// ApplyFireVortexDefinitionR731 rebuilds it only when the slot 2 asset it was made from
        /// changes, and OnDestroy destroys it.
        /// </summary>
        private AbilityDefinition fireVortexDefinitionR731;
        private AbilityDefinition fireVortexSourceR731;
        /// <summary>
        /// Source cooldown state. It holds the owner that applied longer cooldowns, the hero id
        /// they were applied for, the array they were derived from, and the installed array of
        /// cloned definitions. The owner is null whenever nothing is applied.
        /// </summary>
        private object sourceCooldownOwnerR76212;
        private string sourceCooldownHeroR76212;
        private AbilityDefinition[] sourceCooldownOriginalsR76212;
        private AbilityDefinition[] sourceCooldownDefinitionsR76212;
        private Bradaza.Core.IBradazaHeroAbilitiesR31 heroR31;
        /// <summary>
        /// The avalanche depends on the frost hero and an exact asset name in slot 4.
        /// AvalancheRoutine re-checks this before and during every wave, so swapping the slot 4
        /// definition stops a running avalanche.
        /// </summary>
        private bool HasAvalanche => IsFrostMage && abilities != null && abilities.Length > 4 && abilities[4] != null && abilities[4].name == "Bradaza_Avalanche_R08";

        public object SourceCooldownOwnerR76212 => sourceCooldownOwnerR76212;

        /// <summary>
        /// Raised after any change that a UI should redraw: cooldowns, definitions, unlock level or
        /// targeting outcome.
        /// </summary>
        public event System.Action AbilityStateChanged;
        /// <summary>
        /// A present loot skill may change what is displayed. The logic in this class always reads
        /// the abilities field directly, not this view.
        /// </summary>
        public AbilityDefinition[] Abilities => LootSkillR39 == null ? abilities : LootSkillR39.DisplayAbilities(abilities);
        public bool LootHooksReadyR39 => true;
        /// <summary>
        /// This is null for combatants in the local practice set, which turns off every loot skill
        /// branch there. Otherwise it is looked up with GetComponent on each access.
        /// </summary>
        private Bradaza.Loot.R36.IBradazaLootSkillR39 LootSkillR39 => BradazaLocalPracticeR765.Contains(combatant) ? null : GetComponent<Bradaza.Loot.R36.IBradazaLootSkillR39>();
        /// <summary>
        /// The component is cached once it is found, but it is returned only while ActiveR31 is
        /// true. When it is null, every method here falls back to the built-in logic.
        /// </summary>
        private Bradaza.Core.IBradazaHeroAbilitiesR31 NewHeroR31 { get { if (heroR31 == null) heroR31 = GetComponent<Bradaza.Core.IBradazaHeroAbilitiesR31>(); return heroR31 != null && heroR31.ActiveR31 ? heroR31 : null; } }
        public void NotifyR31() => AbilityStateChanged?.Invoke();
        /// <summary>
        /// Builds the source tag "Bradaza:&lt;hero id&gt;:&lt;asset name&gt;". It uses "Legacy"
        /// when the roster has no current hero and "basic" for a null ability. Cast coroutines call
        /// this when they start, so the tag still names the hero that cast even if the hero changes
        /// mid-cast.
        /// </summary>
        private BradazaSourceAttackR76212 CaptureSourceAttackR76212(AbilityDefinition ability, BradazaSourceDamageKindR76212 kind)
        {
            var hero = heroRoster != null && heroRoster.CurrentHero != null ? heroRoster.CurrentHero.HeroId : "Legacy";
            return new BradazaSourceAttackR76212(kind,
                "Bradaza:" + hero + ":" + (ability != null ? ability.name : "basic"), combatant);
        }

        /// <summary>
        /// Registers both actors with the source combat system and asks Route how a hit would be
        /// handled. Any outcome other than Reject counts as able to affect, and the redirect target
        /// from the out parameter is discarded.
        /// </summary>
        private bool SourceCanAffectR76212(Combatant target, BradazaSourceAttackR76212 sourceAttack)
        {
            BradazaSourceCombatR76212.EnsureActor(combatant);
            BradazaSourceCombatR76212.EnsureActor(target);
            Combatant ignored;
            return BradazaSourceCombatR76212.Route(target, combatant, sourceAttack, out ignored) != BradazaSourceDamageRouteR76212.Reject;
        }

        /// <summary>
        /// Moves ownership of applied source cooldowns from one owner to another without changing
        /// any cooldown. It succeeds only if the new owner is alive, the old owner holds them, and
        /// abilities is still the exact array that was installed.
        /// </summary>
        public bool TransferSourceCooldownsR76212(object from, object to)
        {
            if (!BradazaSourceCombatR76212.OwnerAlive(to) || sourceCooldownOwnerR76212 == null
                || sourceCooldownOwnerR76212 != from
                || abilities != sourceCooldownDefinitionsR76212) return false;
            sourceCooldownOwnerR76212 = to;
            return true;
        }

        /// <summary>
        /// Installs cloned definitions whose cooldowns are raised to the values requested for each
        /// slot; values can only raise cooldowns. It returns true when the request is accepted,
        /// including when nothing needs changing, and false when the owner, the hero or the current
        /// state does not allow it.
        /// </summary>
        public bool ApplySourceCooldownsR76212(object owner, float[] cooldowns)
        {
            // Rejects a dead owner, fewer than five values, or a request while a different owner
            // holds the applied cooldowns.
            if (!BradazaSourceCombatR76212.OwnerAlive(owner) || cooldowns == null || cooldowns.Length < 5 ||
                (sourceCooldownOwnerR76212 != null && sourceCooldownOwnerR76212 != owner)) return false;
            // The swap is refused while a hero component is driving abilities, while any cast,
            // busy commander or targeting step is in progress.
            if (NewHeroR31 != null || casting || (commander != null && commander.IsBusy) || IsTargeting) return false;
            var hero = heroRoster != null && heroRoster.CurrentHero != null ? heroRoster.CurrentHero.HeroId : null;
            // Only these four hero ids take part, and only with a full five-slot array. The &&
            // operators bind tighter than ||, so any other hero id alone makes the call fail.
            if (hero != "Dorn" && hero != "Eirwen" && hero != "Azhar" && hero != "Gorvakh" || abilities == null || abilities.Length < 5) return false;
            // If abilities was replaced since the last application (for example by Configure or
            // the vortex swap), or the hero changed, the old clones are restored and discarded
            // first. After that, original falls back to the current array.
            if (sourceCooldownOwnerR76212 != null && (abilities != sourceCooldownDefinitionsR76212 || sourceCooldownHeroR76212 != hero)) ClearSourceCooldownsR76212(owner);
            // original is the unmodified base: the stored originals while clones are installed,
            // otherwise the live array.
            var original = sourceCooldownOriginalsR76212 ?? abilities;
            // changed starts true when no owner holds cooldowns, so a first application always
            // installs clones. Later it becomes true only if some requested cooldown is longer
            // than the one now in place: a request of 10 against a current 8 counts, a request of
            // 6 does not.
            var current = abilities; bool changed = sourceCooldownOwnerR76212 == null;
            for (int i = 0; i < 5; i++)
                if (!PreserveSourceSlotR76212(hero, i) && current[i] != null && BradazaSourceCombatR76212.Finite(cooldowns[i]) && cooldowns[i] > current[i].Cooldown) changed = true;
            if (!changed) return true;
            // Each slot's new cooldown is max(current, requested), so a later smaller request
            // never lowers a raised value. A clone is made only when that exceeds the original.
            // For example, original 8, current clone 10 and request 9 give a new clone at 10.
            // Non-finite or negative requests count as 0, and preserved slots keep their original
            // asset.
            var definitions = (AbilityDefinition[])original.Clone();
            for (int i = 0; i < 5; i++)
            {
                if (PreserveSourceSlotR76212(hero, i) || original[i] == null) continue;
                float requested = BradazaSourceCombatR76212.Finite(cooldowns[i]) ? Mathf.Max(0f, cooldowns[i]) : 0f;
                float cooldown = Mathf.Max(current[i] != null ? current[i].Cooldown : 0f, requested);
                if (cooldown <= original[i].Cooldown) continue;
                definitions[i] = AbilityDefinition.CloneWithCooldownR76212(original[i], cooldown);
            }
            // Time already on cooldown is scaled to the new durations before the array is swapped,
            // so the fraction left on each slot stays the same.
            for (int i = 0; i < 5; i++) RescaleSourceCooldownR76212(i, current[i], definitions[i]);
            commander?.RebindSourceCooldownsR76212(current, definitions);
            // The new state is stored and abilities points at the new clones before the previous
            // clones are destroyed, so abilities never refers to a destroyed asset. Entries that
            // are originals are never destroyed.
            var previous = sourceCooldownDefinitionsR76212; sourceCooldownOwnerR76212 = owner; sourceCooldownHeroR76212 = hero;
            sourceCooldownOriginalsR76212 = original; sourceCooldownDefinitionsR76212 = definitions; abilities = definitions;
            DestroySourceDefinitionsR76212(previous, original); AbilityStateChanged?.Invoke(); return true;
        }

        /// <summary>
        /// Only the current owner can clear. Originals are restored with remaining time rescaled,
        /// the commander is told about the swap, and then the clones are destroyed.
        /// </summary>
        public void ClearSourceCooldownsR76212(object owner)
        {
            if (sourceCooldownOwnerR76212 == null || sourceCooldownOwnerR76212 != owner) return;
            var restored = RestoreSourceArrayR76212(abilities, true); commander?.RebindSourceCooldownsR76212(abilities, restored); abilities = restored;
            DiscardSourceCooldownsR76212(); AbilityStateChanged?.Invoke();
        }

        /// <summary>
        /// Slots this code never re-times: slot 4 for hero "Dorn", and slots 2 to 4 for hero
        /// "Gorvakh".
        /// </summary>
        private static bool PreserveSourceSlotR76212(string hero, int index)
        {
            return (hero == "Dorn" && index == 4) || (hero == "Gorvakh" && (index == 2 || index == 3 || index == 4));
        }

        /// <summary>
        /// Returns an array in which every slot that still holds an installed clone is switched
        /// back to its original. When current is the installed array itself, the stored originals
        /// array is returned. Otherwise current is copied before the first change, so the caller's
        /// array is not changed. Slots that were replaced since keep their new asset. With no
        /// state, or nothing to restore, current is returned as is.
        /// </summary>
        private AbilityDefinition[] RestoreSourceArrayR76212(AbilityDefinition[] current, bool rescale)
        {
            if (current == null || sourceCooldownDefinitionsR76212 == null || sourceCooldownOriginalsR76212 == null) return current;
            AbilityDefinition[] restored = current == sourceCooldownDefinitionsR76212 ? sourceCooldownOriginalsR76212 : null;
            for (int i = 0; i < current.Length && i < sourceCooldownDefinitionsR76212.Length; i++)
            {
                // A slot is restored only when it still holds the clone and that clone is a
                // separate asset from the original.
                if (ReferenceEquals(current[i], sourceCooldownDefinitionsR76212[i]) && !ReferenceEquals(current[i], sourceCooldownOriginalsR76212[i]))
                {
                    if (restored == null) restored = (AbilityDefinition[])current.Clone();
                    if (rescale && i < readyTimes.Length) RescaleSourceCooldownR76212(i, current[i], sourceCooldownOriginalsR76212[i]);
                    restored[i] = sourceCooldownOriginalsR76212[i];
                }
            }
            return restored != null ? restored : current;
        }

        /// <summary>
        /// Keeps the same share of cooldown left when a slot's duration changes. For example, 4 s
        /// left of a 10 s cooldown becomes 6 s under a 15 s one. A slot that is ready, or a zero
        /// duration on either side, is skipped, which also avoids dividing by zero.
        /// </summary>
        private void RescaleSourceCooldownR76212(int index, AbilityDefinition before, AbilityDefinition after)
        {
            float remaining = Mathf.Max(0f, readyTimes[index] - Time.time);
            if (remaining <= 0f || before == null || after == null || before.Cooldown <= 0f || after.Cooldown <= 0f) return;
            readyTimes[index] = Time.time + remaining * after.Cooldown / before.Cooldown;
        }

        /// <summary>
        /// Destroys each entry that differs from the original at the same index. With no originals,
        /// every non-null entry is destroyed, so this is only given the array of clones.
        /// </summary>
        private static void DestroySourceDefinitionsR76212(AbilityDefinition[] definitions, AbilityDefinition[] originals)
        {
            if (definitions == null) return;
            for (int i = 0; i < definitions.Length; i++)
                if (definitions[i] != null && (originals == null || i >= originals.Length || definitions[i] != originals[i]))
                    Destroy(definitions[i]);
        }

        /// <summary>
        /// Destroys the clones and forgets the owner and both arrays. It does not touch abilities,
        /// so Clear and Configure swap the originals back in before calling it.
        /// </summary>
        private void DiscardSourceCooldownsR76212()
        {
            DestroySourceDefinitionsR76212(sourceCooldownDefinitionsR76212, sourceCooldownOriginalsR76212);
            sourceCooldownOwnerR76212 = null; sourceCooldownHeroR76212 = null;
            sourceCooldownDefinitionsR76212 = sourceCooldownOriginalsR76212 = null;
        }
        /// <summary>
        /// With a hero component active its answer is used. Otherwise a cast coroutine or a busy
        /// commander counts as casting.
        /// </summary>
        public bool IsCasting => NewHeroR31 != null ? NewHeroR31.CastingR31 : casting || (commander != null && commander.IsBusy);
        public bool IsCommander => commander != null && commander.IsActive;
        public bool IsDwarfR3117 => heroRoster != null && heroRoster.CurrentHero != null && heroRoster.CurrentHero.HeroId == "Dorn";

        /// <summary>
        /// An equipped loot skill makes slot 0 active even if it would otherwise be passive. Beyond
        /// that, passive slots come from the hero component, the Dorn slot 4 or the commander
        /// rules.
        /// </summary>
        public bool IsPassiveAbility(int index)
        {
            if (index == 0 && (LootSkillR39?.IsEquipped ?? false)) return false;
            return NewHeroR31 != null ? NewHeroR31.IsPassiveR31(index) : (IsDwarfR3117 && index == 4) || (IsCommander && BradazaCommanderRulesR10.IsPassive(index));
        }

        /// <summary>
        /// Label priority: passive, then sealed, then an equipped loot skill on slot 0, then the
        /// hero component. After that only the commander's slot 3 differs, showing which weapon is
        /// equipped through SwordEquipped.
        /// </summary>
        public string AbilityReadyLabel(int index)
        {
            if (IsPassiveAbility(index)) return "PASIF";
            if (combatant != null && BradazaAbilitySealR76220.IsActive(combatant)) return "MÜHÜRLÜ";
            if (index == 0 && (LootSkillR39?.IsEquipped ?? false)) return "HAZIR";
            if (NewHeroR31 != null) return NewHeroR31.ReadyLabelR31(index);
            if (!IsCommander || index != 3) return "HAZIR";
            return commander.SwordEquipped ? "KILIC" : "YAY";
        }

        /// <summary>
        /// Puts every unlocked, non-passive slot on a full cooldown from now, but never shortens a
        /// longer wait. With a 10 s cooldown at 50 s, a ready time of 55 becomes 60, while one of
        /// 70 stays. It returns how many slots it set.
        /// </summary>
        public int RestartActiveCooldownsR76231()
        {
            if (NewHeroR31 != null) return NewHeroR31.RestartActiveCooldownsR76231();
            if (abilities == null) return 0;
            int restarted = 0; float now = Time.time;
            for (int i = 0; i < readyTimes.Length && i < abilities.Length; i++)
            {
                var ability = abilities[i]; if (ability == null || IsPassiveAbility(i) || !BradazaMatchAbilityProgressionR77.IsUnlocked(combatant, ability, i)) continue;
                readyTimes[i] = Mathf.Max(readyTimes[i], now + Mathf.Max(0f, ability.Cooldown));
                restarted++;
            }
            AbilityStateChanged?.Invoke(); return restarted;
        }

        /// <summary>
        /// A loot skill's targeting wins, then the hero component. Otherwise an enemy pick in
        /// progress or an open ground preview counts as targeting.
        /// </summary>
        public bool IsTargeting
        {
            get
            {
                if (LootSkillR39?.Targeting ?? false) return true;
                if (NewHeroR31 != null) return NewHeroR31.TargetingR31;
                return enemyTargetIndexR3115 >= 0 || (targetingPreview != null && targetingPreview.IsActive);
            }
        }

        /// <summary>
        /// In each of these properties ?? binds tighter than ?:, so the loot skill is tested first,
        /// then the hero component, then enemy pick mode, then the ground preview. The preview is
        /// read only when IsTargeting is true.
        /// </summary>
        public bool TargetingPointValid => LootSkillR39?.Targeting ?? false ? LootSkillR39.ValidPoint : NewHeroR31 != null ? NewHeroR31.ValidPointR31 : enemyTargetIndexR3115 >= 0 ? enemyPointValidR3115 : IsTargeting && targetingPreview.PointerWithinRange;

        public bool UsesSingleLandingMarker => LootSkillR39?.Targeting ?? false ? true : NewHeroR31 != null ? NewHeroR31.SingleMarkerR31 : enemyTargetIndexR3115 >= 0 || (IsTargeting && targetingPreview.SingleLandingMarker);

        public bool HasTargetingSurface => LootSkillR39?.Targeting ?? false ? LootSkillR39.HasSurface : NewHeroR31 != null ? NewHeroR31.HasSurfaceR31 : enemyTargetIndexR3115 >= 0 ? enemyPointExistsR3115 : IsTargeting && targetingPreview.HasSurfacePoint;

        /// <summary>
        /// Besides targeting and a busy commander, this also blocks up to and including
        /// blockPrimaryAttackThroughFrame, which covers the frame in which targeting was opened,
        /// confirmed or cancelled.
        /// </summary>
        public bool BlocksPrimaryAttack => LootSkillR39?.BlocksPrimary ?? false ? true : NewHeroR31 != null ? NewHeroR31.BlocksPrimaryR31 : IsTargeting || Time.frameCount <= blockPrimaryAttackThroughFrame || (commander != null && commander.IsBusy);

        public bool IsFrostMage => heroRoster != null && heroRoster.CurrentHero != null && heroRoster.CurrentHero.HeroId == "Eirwen";
        public bool IsFireMage => heroRoster != null && heroRoster.CurrentHero != null && heroRoster.CurrentHero.HeroId == "Azhar";

        /// <summary>
        /// Finds the slot by reference, so a definition that is not in the current array gets slot
        /// -1 and the flag false. The flag is set for every frost slot, for fire slots other than
        /// 3, and for the commander's slot 0. The tuning call turns the asset's range and these
        /// flags into the range used.
        /// </summary>
        private float CastRangeR7616(AbilityDefinition ability)
        {
            if (ability == null) return 0f;
            int slot = abilities != null ? System.Array.IndexOf(abilities, ability) : -1; bool knightClassActive = slot >= 0 && (IsFrostMage || (IsFireMage && slot != 3) || (IsCommander && slot == 0));
            return BradazaHeroCombatTuningR7616.SkillRange(combatant, ability.CastRange, knightClassActive, IsCommander);
        }

        /// <summary>
        /// Returns 0 for a null array or a slot outside it.
        /// </summary>
        public float CastRangeR7616(int slot) => abilities != null && slot >= 0 && slot < abilities.Length ? CastRangeR7616(abilities[slot]) : 0f;

        /// <summary>
        /// Caches sibling components. The commander, VFX and targeting preview are added if
        /// missing, so those three are never null afterwards. The others may be null, and the code
        /// checks for that before using them.
        /// </summary>
        private void Awake()
        {
            commander = GetComponent<BradazaCommanderR10>();
            if (commander == null) commander = gameObject.AddComponent<BradazaCommanderR10>();
            progression = GetComponent<HeroProgression>();
            combatant = GetComponent<Combatant>();
            playerCombat = GetComponent<PlayerCombatController>();
            playerMotor = GetComponent<PlayerMotor>();
            heroRoster = GetComponent<HeroRosterController>();
            animationDriver = GetComponent<HumanoidAnimationDriver>();
            characterController = GetComponent<CharacterController>();
            vfx = GetComponent<ProceduralCombatVfx>();
            if (vfx == null) vfx = gameObject.AddComponent<ProceduralCombatVfx>();
            targetingPreview = GetComponent<AbilityTargetingPreview>();
            if (targetingPreview == null) targetingPreview = gameObject.AddComponent<AbilityTargetingPreview>();
            // Without a separate visual root, the leap and whirlwind spins turn this object's own
            // transform.
            visualRoot = combatant.VisualRoot != null
                ? combatant.VisualRoot.transform
                : transform;
        }

        /// <summary>
        /// A profile component handles levels on its own (see UnlockAllForTesting), so the test
        /// unlock applies only without one.
        /// </summary>
        private void Start()
        {
            if (GetComponent<Bradaza.Progression.BradazaProfileR32>() != null) return;
            if (unlockAllForTesting)
            {
                progression.SetLevel(10); AbilityStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Polls the keyboard every frame. While a targeting step is open, key presses go to its
        /// handler instead of starting new casts.
        /// </summary>
        private void Update()
        {
            // Suppressed input also blocks the F10 test unlock.
            if (BradazaPointerUtility.InputSuppressed || BradazaMatchUiR7617.BlocksGameplay) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.f10Key.wasPressedThisFrame) UnlockAllForTesting();
            // A loot skill that is targeting, or an active hero component, owns input, and this
            // Update does nothing more.
            if (LootSkillR39?.Targeting ?? false) return; if (NewHeroR31 != null) return;
            if (IsTargeting)
            {
                if (enemyTargetIndexR3115 >= 0) HandleEnemyTargetR3115(keyboard);
                else HandleTargetingInput(keyboard);
                return;
            }
            if (keyboard == null) return;
            // Keys 2 to 5 can open a targeting step directly without going through TryCast, so the
            // loot skill is notified here first.
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.digit3Key.wasPressedThisFrame || keyboard.digit4Key.wasPressedThisFrame || keyboard.digit5Key.wasPressedThisFrame) LootSkillR39?.BeforeNativeCast();
            if (keyboard.digit1Key.wasPressedThisFrame) TryCast(0);
            // Key 2 depends on the hero: a fire meteor circle, a frost crystal path, a commander
            // cast, or the default leap circle.
            if (keyboard.digit2Key.wasPressedThisFrame)
            {
                if (IsFireMage) BeginMeteorTargeting(1);
                else if (IsFrostMage) BeginCrystalPathTargeting();
                else if (IsCommander) TryCast(1);
                else BeginLeapTargeting();
            }
            if (keyboard.digit3Key.wasPressedThisFrame) TryCast(2);
            // For frost, key 4 opens the ice rain circle. Otherwise TryCast(3) starts the slot's
            // direct effect.
            if (keyboard.digit4Key.wasPressedThisFrame)
            {
                if (IsFrostMage) BeginFrostStormTargeting();
                else TryCast(3);
            }
            // For fire, key 5 opens the meteor rain circle. For other heroes TryCast(4) runs,
            // which opens the avalanche circle when HasAvalanche is true.
            if (keyboard.digit5Key.wasPressedThisFrame)
            {
                if (IsFireMage) BeginMeteorTargeting(4);
                else TryCast(4);
            }
        }

        /// <summary>
        /// Opens the slot 4 ground circle used for the avalanche. The same Begin pattern repeats
        /// below: clear enemy pick, check the slot, stop pathing, open the preview, block this
        /// frame's primary attack and show a hint.
        /// </summary>
        private bool BeginAvalancheTargeting()
        {
            CancelEnemyTargetR3115();
            if (!CanBeginAbility(4, out AbilityDefinition ability)) return false;
            playerMotor?.CancelDestination(); targetingAbilityIndex = 4;
            targetingPreview.Begin(CastRangeR7616(ability), ability.EffectRadius, ability.AccentColor, null, false, true);
            blockPrimaryAttackThroughFrame = Time.frameCount;
            GameSignals.RaiseMessage("Cig Meteoru: daire hasar alanidir. Sol tik / 5: kullan. Sag tik / Esc: iptal.");
            return true;
        }

        /// <summary>
        /// Re-checks the slot and the avalanche condition at confirmation, then puts the slot on
        /// cooldown before the coroutine starts.
        /// </summary>
        private bool TryCastAvalancheAt(Vector3 center)
        {
            if (!HasAvalanche || !CanBeginAbility(4, out AbilityDefinition ability) || FlatDistance(center, transform.position) > CastRangeR7616(ability)) return false;
            readyTimes[4] = Time.time + ability.Cooldown;
            StartCoroutine(AvalancheRoutine(ability, center, avalancheGeneration));
            AbilityStateChanged?.Invoke(); return true;
        }

        /// <summary>
        /// Drops four waves on the chosen circle, each waveSeconds long and at least 0.65 s. Per
        /// wave, each enemy takes (attack × multiplier + min(8% of max health, 6 × attack)) / 4,
        /// with the multiplier at least 4.4. For example, attack 50 against a target with 1000 max
        /// health gives min(80, 300) = 80 and (220 + 80) / 4 = 75 per wave, or 300 over four waves.
        /// </summary>
        private IEnumerator AvalancheRoutine(AbilityDefinition ability, Vector3 center, int generation)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Ice);
            casting = true; Face(center);
            float waveSeconds = Mathf.Max(.65f, ability.Duration / 4f), attack = combatant.AttackDamage;
            float multiplier = Mathf.Max(4.4f, ability.DamageMultiplier);
            HashSet<Combatant> affected = new HashSet<Combatant>();
            for (int wave = 0; wave < 4; wave++)
            {
                // The wave stops if the hero is reconfigured or disabled (the generation changes),
                // dies, or loses the avalanche. The same check runs before the wave, every frame
                // while it falls, and at impact, and the effect object is destroyed on each early
                // exit.
                if (generation != avalancheGeneration || !combatant.IsAlive || !HasAvalanche) { casting = false; yield break; }
                if (animationDriver == null || !animationDriver.TryPlayMageSkill(4, waveSeconds)) animationDriver?.PlayCast(4);
                var effect = BradazaAvalancheFxR08.Begin(center, ability.EffectRadius, waveSeconds);
                float landing=Time.time+waveSeconds;
                while(Time.time<landing){
                    if(generation!=avalancheGeneration||!combatant.IsAlive||!HasAvalanche){
                        if(effect!=null)Destroy(effect.gameObject);
                        casting=false;yield break;
                    }
                    yield return null;
                }
                if (generation != avalancheGeneration || !combatant.IsAlive || !HasAvalanche) {
                    if(effect!=null)Destroy(effect.gameObject); casting = false; yield break;
                }
                if (effect != null) effect.Impact();
                // Targets are searched again at each impact. hitThisWave keeps a combatant from
                // being damaged twice in one wave, and affected remembers everyone hit at least
                // once.
                var hitThisWave = new HashSet<Combatant>();
                foreach (var target in Object.FindObjectsByType<Combatant>())
                {
                    if (target == null || target == combatant || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target)
                        || !SourceCanAffectR76212(target, sourceAttack)
                        || BradazaCombatGeometry.FlatDistanceToBody(center, target) > ability.EffectRadius
                        || !hitThisWave.Add(target)) continue;
                    float maximumHealth = Mathf.Min(target.MaxHealth * .08f, attack * 6f);
                    float damage = (attack * multiplier + maximumHealth) / 4f;
                    target.ApplyDamage(new DamageInfo(gameObject, damage, target.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                    affected.Add(target);
                }
            }
            // After the last wave, every surviving target that was hit is slowed by
            // CrystalPathSlow for 3 s. Source routing is checked again, since it may have changed
            // during the waves.
            foreach (var target in affected)
                if (target != null && target.IsAlive && SourceCanAffectR76212(target, sourceAttack)) Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 3, () => target.ApplySlow(CrystalPathSlow, 3f));
            GameSignals.RaiseMessage(string.Format("Cig Meteoru: 4 carpma, {0} hedef; ardindan 3 sn %50 yavaslatma", affected.Count));
            casting = false;
        }

        /// <summary>
        /// Opens the default slot 1 leap circle. It also clears the selected target, and it passes
        /// the opposite pair of final preview flags to the area circles.
        /// </summary>
        private bool BeginLeapTargeting()
        {
            CancelEnemyTargetR3115();
            if (!CanBeginAbility(1, out AbilityDefinition ability))
            {
                return false;
            }
            playerMotor?.CancelDestination(); playerCombat?.SelectTarget(null);
            targetingAbilityIndex = 1; targetingPreview.Begin(CastRangeR7616(ability), ability.EffectRadius, ability.AccentColor, null, true, false);
            blockPrimaryAttackThroughFrame = Time.frameCount; GameSignals.RaiseMessage("Sicrama: altin halkaya sol tikla veya 2 ile atla. Kirmizi = gecersiz. Sag tik / Esc iptal.");
            return true;
        }

        /// <summary>
        /// Opens the frost ice rain circle on slot 3. Unlike the other Begin methods here, it
        /// neither stops pathing nor blocks this frame's primary attack.
        /// </summary>
        private void BeginFrostStormTargeting()
        {
            CancelEnemyTargetR3115();
            if (!CanBeginAbility(3, out AbilityDefinition ability))
            {
                return;
            }
            targetingAbilityIndex = 3;
            targetingPreview.Begin(CastRangeR7616(ability), ability.EffectRadius, ability.AccentColor, null, false, true);
            GameSignals.RaiseMessage("Buz Yagmuru: alanı secip sol tikla veya 4'e tekrar bas; sag tik ile iptal");
        }

        /// <summary>
        /// The crystal path circle marks where the path ends. Its preview radius is at least 0.65
        /// even when the asset's radius is smaller.
        /// </summary>
        private bool BeginCrystalPathTargeting()
        {
            CancelEnemyTargetR3115();
            if (!CanBeginAbility(1, out AbilityDefinition ability)) return false;
            playerMotor?.CancelDestination(); playerCombat?.CancelAttackOrderR3115();
            targetingAbilityIndex = 1; targetingPreview.Begin(CastRangeR7616(ability), Mathf.Max(.65f, ability.EffectRadius), ability.AccentColor, null, false, true);
            blockPrimaryAttackThroughFrame = Time.frameCount; GameSignals.RaiseMessage("Kristal Yol: yolun bitecegi alani sec. Sol tik / 2 onay, sag tik / Esc iptal.");
            return true;
        }

        /// <summary>
        /// Opens a slot 1 circle with the same flags as the leap. A confirmed point is then sent on
        /// by HandleTargetingInput according to the hero.
        /// </summary>
        private void BeginFlameDashTargeting()
        {
            CancelEnemyTargetR3115();
            if (!CanBeginAbility(1, out AbilityDefinition ability))
            {
                return;
            }

            playerMotor?.CancelDestination();
            targetingAbilityIndex = 1;
            targetingPreview.Begin(CastRangeR7616(ability), ability.EffectRadius, ability.AccentColor, null, true, false);
            blockPrimaryAttackThroughFrame = Time.frameCount;
            GameSignals.RaiseMessage("Alev Atlayisi: alan sec, sol tik / 2 onay. Sag tik / Esc iptal.");
        }

        /// <summary>
        /// Only slots 1 (rock meteor) and 4 (meteor rain) open a circle. Any other index just ends
        /// enemy pick mode.
        /// </summary>
        private void BeginMeteorTargeting(int abilityIndex)
        {
            CancelEnemyTargetR3115();
            switch (abilityIndex)
            {
                case 1:
                case 4:
                    if (!CanBeginAbility(abilityIndex, out AbilityDefinition ability)) return;
                    playerMotor?.CancelDestination();
                    targetingAbilityIndex = abilityIndex;
                    targetingPreview.Begin(CastRangeR7616(ability), ability.EffectRadius, ability.AccentColor, null, false, true);
                    blockPrimaryAttackThroughFrame = Time.frameCount;
                    GameSignals.RaiseMessage(abilityIndex == 1
                        ? "Kaya Meteoru: isaretli alana sol tik / 2 onay. Sag tik / Esc iptal."
                        : "Meteor Yagmuru: sekiz carpma icin daireyi sec. Sol tik / 5 onay. Sag tik / Esc iptal.");
                    return;
            }
        }

        /// <summary>
        /// Opens the fire vortex circle on slot 2 and reports whether it opened, which TryCast
        /// returns.
        /// </summary>
        private bool BeginFlameVortexTargeting()
        {
            CancelEnemyTargetR3115();
            if (!CanBeginAbility(2, out AbilityDefinition ability)) return false;
            playerMotor?.CancelDestination();
            targetingAbilityIndex = 2;
            targetingPreview.Begin(CastRangeR7616(ability), ability.EffectRadius, ability.AccentColor, null, false, true);
            blockPrimaryAttackThroughFrame = Time.frameCount;
            GameSignals.RaiseMessage("Alev Girdabi: zeminde daireyi sec. Sol tik / 3 onay, sag tik / Esc iptal.");
            return true;
        }

        /// <summary>
        /// Handles one frame of ground targeting. Being unable to act, Esc or a right click
        /// cancels. A left click or the slot's own key confirms. A confirmation over UI, or at a
        /// point out of range, is ignored and the preview stays open. A confirmed point closes the
        /// preview and goes to the cast method chosen by slot and hero.
        /// </summary>
        private void HandleTargetingInput(Keyboard keyboard)
        {
            if (!combatant.CanAct || keyboard != null && keyboard.escapeKey.wasPressedThisFrame || BradazaPointerUtility.SecondaryPressed)
            {
                targetingPreview.End(); targetingAbilityIndex = -1;
                blockPrimaryAttackThroughFrame = Time.frameCount;
                BradazaPointerUtility.ReportResult("Sag tik / Esc: yetenek hedeflemesi iptal edildi");
                GameSignals.RaiseMessage("Yetenek hedeflemesi iptal edildi");
                return;
            }
            targetingPreview.RefreshPointer();
            bool activated = BradazaPointerUtility.PrimaryPressed ||
                keyboard != null && ((targetingAbilityIndex == 1 && keyboard.digit2Key.wasPressedThisFrame) ||
                (targetingAbilityIndex == 2 && keyboard.digit3Key.wasPressedThisFrame) || (targetingAbilityIndex == 3 && keyboard.digit4Key.wasPressedThisFrame) ||
                (targetingAbilityIndex == 4 && keyboard.digit5Key.wasPressedThisFrame));
            if (!activated) return;
            // The primary attack is blocked as soon as a confirmation arrives, even if it is then
            // rejected for UI or range. The point is read before the preview is ended.
            blockPrimaryAttackThroughFrame = Time.frameCount; Vector3 target = targetingPreview.CurrentPoint;
            BradazaPointerUtility.TryGetPointer(out Vector2 pointer);
            if (BradazaPointerUtility.PrimaryPressed && BradazaPointerUtility.IsOverUi(pointer)) return;
            if (!targetingPreview.PointerWithinRange) { GameSignals.RaiseMessage("Gecersiz nokta: menzil icinde, bos bir zemin sec."); return; }
            // The slot is saved before targetingAbilityIndex is reset, because the dispatch below
            // needs it. Slot 4 with an avalanche and slot 4 for fire never overlap, since the
            // avalanche needs the frost hero. Any case not listed ends in the leap.
            int confirmedAbility = targetingAbilityIndex; targetingPreview.End(); targetingAbilityIndex = -1;
            if (confirmedAbility == 1 && IsFrostMage) { TryCastFrostCrystalPathAt(target); return; }
            if (confirmedAbility == 3 && IsFrostMage) { TryCastFrostStormAt(target); return; }
            if (confirmedAbility == 1 && IsFireMage) { TryCastFireMeteorAt(target); return; }
            if (confirmedAbility == 2 && IsFireMage) { TryCastFlameVortexAt(target); return; }
            if (confirmedAbility==4 && HasAvalanche) { TryCastAvalancheAt(target); return; }
            if (confirmedAbility == 4 && IsFireMage) { TryCastFireRainAt(target); return; }
            TryCastLeapAt(target);
        }

        /// <summary>
        /// Shared gate for starting a slot. In order it checks the index, the ability asset,
        /// ability to act, the seal (except on passive slots), the ability lock, unlock level,
        /// remaining cooldown, and any cast in progress. The lock, cooldown and busy checks show a
        /// message. ability is assigned once the basic checks pass, so callers use it only after a
        /// true result.
        /// </summary>
        private bool CanBeginAbility(int index, out AbilityDefinition ability)
        {
            ability = null;
            if (index < 0 || index >= abilities.Length || abilities[index] == null || !combatant.CanAct) return false;
            if (!IsPassiveAbility(index) && BradazaAbilitySealR76220.FeedbackIfBlocked(combatant)) return false;
            if (combatant != null && !combatant.CanUseAbilitiesR29) return false;
            ability = abilities[index];
            int requiredLevel = BradazaMatchAbilityProgressionR77.RequiredLevel(combatant, ability, index);
            if (!BradazaMatchAbilityProgressionR77.IsUnlocked(combatant, ability, index))
            {
                GameSignals.RaiseMessage(string.Format("{0}, seviye {1}'de acilir.", ability.DisplayName, requiredLevel));
                return false;
            }
            float remaining = GetRemainingCooldown(index);
            if (remaining > 0f)
            {
                GameSignals.RaiseMessage(string.Format("{0}: {1:0.0} sn bekleme suresi", ability.DisplayName, remaining));
                return false;
            }
            if (IsCasting)
            {
                GameSignals.RaiseMessage("Baska bir yetenek kullaniliyor");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-validates at confirmation because time has passed since the circle opened, then
        /// starts the leap and sets the cooldown.
        /// </summary>
        private bool TryCastLeapAt(Vector3 destination)
        {
            if (!CanBeginAbility(1, out AbilityDefinition ability))
            {
                return false;
            }
            if (FlatDistance(destination, transform.position) > CastRangeR7616(ability))
            {
                return false;
            }

            StartCoroutine(LeapSmashToPointRoutine(ability, destination));
            readyTimes[1] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// The UI entry point. It differs from TryCast in that it also refuses while pointer input
        /// is suppressed, and it opens the frost targeting steps for slots 1 and 3 directly. Frost
        /// slot 3 has no bool result, so success is read back from IsTargeting.
        /// </summary>
        public bool TryCastFromUi(int index)
        {
            if (BradazaMatchUiR7617.BlocksGameplay) return false;
            if (index >= 0 && index < 5 && !IsPassiveAbility(index) && BradazaAbilitySealR76220.FeedbackIfBlocked(combatant)) return false;
            if (index == 0 && (LootSkillR39?.IsEquipped ?? false)) return LootSkillR39.TryCast();
            LootSkillR39?.BeforeNativeCast();
            if (NewHeroR31 != null) return NewHeroR31.TryCastR31(index);
            if (!IsPassiveAbility(index) && BradazaAbilitySealR76220.FeedbackIfBlocked(combatant)) return false;
            if (combatant != null && !combatant.CanUseAbilitiesR29) return false;
            if (BradazaPointerUtility.InputSuppressed) return false;
            if (index == 3 && IsFrostMage)
            {
                BeginFrostStormTargeting();
                return IsTargeting;
            }
            if (index == 1 && IsFrostMage) return BeginCrystalPathTargeting();
            return TryCast(index);
        }

        /// <summary>
        /// The main cast entry point. The order is: seal, loot skill, hero component, slot
        /// validity, passive Dorn slot 4, slots that always target, then targeted slots needing a
        /// valid enemy, the commander, area targeting, and finally direct casts checked for level,
        /// cooldown and busy state. It returns true when a cast starts or a targeting step opens.
        /// </summary>
        public bool TryCast(int index)
        {
            if (BradazaMatchUiR7617.BlocksGameplay) return false;
            if (index >= 0 && index < 5 && !IsPassiveAbility(index) && BradazaAbilitySealR76220.FeedbackIfBlocked(combatant)) return false;
            // An equipped loot skill fully replaces slot 0, and the other slots first give it a
            // chance to react.
            if (index == 0 && (LootSkillR39?.IsEquipped ?? false)) return LootSkillR39.TryCast();
            LootSkillR39?.BeforeNativeCast();
            if (NewHeroR31 != null) return NewHeroR31.TryCastR31(index);
            if (index < 0 || index >= abilities.Length || abilities[index] == null || !combatant.CanAct)
            {
                return false;
            }
            if (!IsPassiveAbility(index) && BradazaAbilitySealR76220.FeedbackIfBlocked(combatant)) return false;
            if (combatant != null && !combatant.CanUseAbilitiesR29) return false;
            // Dorn's slot 4 is a passive: it only shows feedback and never starts or spends a
            // cooldown.
            if (IsDwarfR3117 && index == 4) { playerCombat?.SetFeedbackR3115(combatant.DwarfMasteryActiveR3117 ? "Dağın Gücü · Pasif: +%50 saldırı, +%50 zırh." : "Dağın Gücü 10. seviyede açılır.", 3f); return false; }
            if (IsFireMage && index == 2) return BeginFlameVortexTargeting();
            if (IsFrostMage && index == 1) return BeginCrystalPathTargeting();
            // A direct cast closes any ground preview or enemy pick that was open.
            CancelEnemyTargetR3115();
            if (targetingPreview != null && targetingPreview.IsActive) targetingPreview.End();
            targetingAbilityIndex = -1; AbilityDefinition ability;
            // These slots need an enemy: the commander's 0 and 4, slot 0 for everyone else, and
            // frost slot 2. If the selected target fails and one exists, the reason is shown and
            // the cast fails. If none is selected, enemy pick mode starts and true is returned,
            // and HandleEnemyTargetR3115 later calls TryCast again with the clicked enemy
            // selected.
            if (IsCommander ? (index == 0 || index == 4) : (index == 0 || (IsFrostMage && index == 2)))
            {
                if (!CanBeginAbility(index, out ability)) return false;
                var target = playerCombat != null ? playerCombat.SelectedTarget?.Combatant : null;
                // The commander's slot 4 is checked with the seal rules instead of the ordinary
                // hit check.
                bool valid = IsCommander && index == 4
                    ? BradazaAbilitySealR76220.CanApply(combatant, target, CastRangeR7616(ability), out string blocked)
                    : BradazaTargetingR3115.CanHit(combatant, target, CastRangeR7616(ability), out blocked);
                if (!valid)
                {
                    // Blocking through the next frame stops this click, and one that arrives on
                    // the following frame, from becoming a basic attack.
                    if (target != null) { blockPrimaryAttackThroughFrame = Time.frameCount + 1; playerCombat?.SetFeedbackR3115(ability.DisplayName + ": " + blocked, 3f); return false; }
                    enemyTargetIndexR3115 = index; playerCombat?.CancelAttackOrderR3115(); playerMotor?.CancelDestination(); blockPrimaryAttackThroughFrame = Time.frameCount + 1;
                    playerCombat?.SetFeedbackR3115(ability.DisplayName + ": " + blocked + " Sol tık: hedef · Sağ tık/Esc: iptal", 5f);
                    return true;
                }
            }
            // The commander component performs the cast. Slots 0 and 4 pass the selected target,
            // and the cooldown is spent only when the commander accepts.
            if (IsCommander)
            {
                if (!CanBeginAbility(index, out ability)) return false;
                Combatant target = index == 0 || index == 4 ? AcquireTarget(CastRangeR7616(ability)) : null;
                if (!commander.TryCast(index, ability, target)) return false;
                combatant.RegisterCombatActivityR60(target);
                readyTimes[index] = Time.time + ability.Cooldown; AbilityStateChanged?.Invoke(); return true;
            }
            // These slots open a ground circle; their cooldown is set later, when the point is
            // confirmed.
            if (index == 4 && HasAvalanche) return BeginAvalancheTargeting();
            if (IsFireMage && (index == 1 || index == 4))
            {
                BeginMeteorTargeting(index);
                return IsTargeting;
            }
            if (index == 1 && !IsFrostMage && !IsFireMage) return BeginLeapTargeting();
            // The remaining slots act at once, so the unlock and cooldown checks from
            // CanBeginAbility are repeated here. The busy check uses only the casting flag, and it
            // lets slot 3 through even while another cast is running.
            AbilityDefinition definition = abilities[index];
            int requiredLevelForAbility = BradazaMatchAbilityProgressionR77.RequiredLevel(combatant, definition, index);
            if (!BradazaMatchAbilityProgressionR77.IsUnlocked(combatant, definition, index))
            {
                GameSignals.RaiseMessage(string.Format("{0}, seviye {1}'de açılır.", definition.DisplayName, requiredLevelForAbility));
                return false;
            }
            float remaining = GetRemainingCooldown(index);
            if (remaining > 0f)
            {
                GameSignals.RaiseMessage(string.Format("{0}: {1:0.0} sn bekleme suresi", definition.DisplayName, remaining));
                return false;
            }
            if (casting && index != 3)
            {
                GameSignals.RaiseMessage("Baska bir yetenek kullaniliyor");
                return false;
            }
            // Dispatch for direct casts by hero and slot. Combinations not listed give false, so
            // no cooldown is spent. Targeted starters fail when no valid selected enemy is in
            // range.
            bool activated = IsFrostMage
                ? (index == 0 ? TryStartTargetedAbility(definition, FrostWeakeningOrbRoutine)
                : index == 2 ? TryStartTargetedAbility(definition, FrostFreezeTargetRoutine)
                : index == 3 ? TryStartFrostStormAtTarget(definition)
                : index == 4 ? StartUntargetedAbility(FrostAbsoluteZeroRoutine(definition))
                : false)
                : IsFireMage
                ? (index == 0 ? TryStartTargetedAbility(definition, FireballRoutine)
                : index == 3 ? StartInfernoArmor(definition)
                : false)
                : (index == 0 ? TryStartTargetedAbility(definition, AxeThrowRoutine)
                : index == 2 ? StartUntargetedAbility(WhirlwindRoutine(definition))
                : index == 3 ? StartBerserker(definition)
                : false);
            // Combat activity is registered and the cooldown set only after the routine has
            // actually started.
            if (!activated) return false;
            combatant.RegisterCombatActivityR60(null);
            readyTimes[index] = Time.time + definition.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Bot entry point for the commander only. It uses the same CanBeginAbility gate, but takes
        /// the target as a parameter, and slots 0 and 4 require one.
        /// </summary>
        public bool TryBotCastR76220(int index, Combatant target)
        {
            if (!IsCommander || index < 0 || index >= abilities.Length || abilities[index] == null || !CanBeginAbility(index, out AbilityDefinition ability)) return false;
            if ((index == 0 || index == 4) && target == null) return false;
            if (!commander.TryCast(index, ability, target)) return false;
            combatant.RegisterCombatActivityR60(target);
            readyTimes[index] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Sets every slot's ready time to now, so all built-in slots are ready at once.
        /// </summary>
        public void RefreshCooldownsR29()
        {
            if (NewHeroR31 != null) { NewHeroR31.RefreshR31(); return; }
            for (int i = 0; i < readyTimes.Length; i++) readyTimes[i] = Time.time;
            AbilityStateChanged?.Invoke();
        }
        /// <summary>
        /// Pushes every non-passive slot to at least now + seconds without shortening longer waits.
        /// The loot skill is delayed even when a hero component is handling the rest.
        /// </summary>
        public void DelayCooldownsR29(float seconds)
        {
            LootSkillR39?.Delay(seconds);
            if (NewHeroR31 != null) { NewHeroR31.DelayR31(seconds); return; }
            for (int i = 0; i < readyTimes.Length; i++)
                if (!IsPassiveAbility(i)) readyTimes[i] = Mathf.Max(readyTimes[i], Time.time + seconds);
            AbilityStateChanged?.Invoke();
        }

        /// <summary>
        /// The priority matches IsPassiveAbility and AbilityReadyLabel: an equipped loot skill on
        /// slot 0, Dorn's passive slot 4 (always 0), the hero component, and then the local
        /// readyTimes.
        /// </summary>
        public float GetRemainingCooldown(int index)
        {
            if (index == 0 && (LootSkillR39?.IsEquipped ?? false)) return LootSkillR39.Remaining;
            if (IsDwarfR3117 && index == 4) return 0f;
            if (NewHeroR31 != null) return NewHeroR31.RemainingR31(index);
            if (index < 0 || index >= readyTimes.Length)
            {
                return 0f;
            }

            return Mathf.Max(0f, readyTimes[index] - Time.time);
        }
        /// <summary>
        /// An externally supplied remaining time replaces the local one outright, even when it is
        /// shorter. NaN and infinity are ignored, and a negative value makes the slot ready now.
        /// </summary>
        public void SetServerCooldownR76226(int index, float remaining)
        {
            if (index < 0 || index >= readyTimes.Length || float.IsNaN(remaining) || float.IsInfinity(remaining)) return;
            readyTimes[index] = Time.time + Mathf.Max(0f, remaining);
            AbilityStateChanged?.Invoke();
        }
        /// <summary>
        /// The F10 and Start unlock. It is refused for practice-set combatants. It hands off to the
        /// profile's test mode when a profile exists, and otherwise sets level 10 directly.
        /// </summary>
        public void UnlockAllForTesting()
        {
            if (BradazaLocalPracticeR765.Contains(combatant))
            {
                GameSignals.RaiseMessage("4v4 seviyeleri maç XP'siyle açılır."); return;
            }
            var profile = GetComponent<Bradaza.Progression.BradazaProfileR32>();
            if (profile != null) { profile.EnterTestMode(); AbilityStateChanged?.Invoke(); return; }
            progression.SetLevel(10);
            GameSignals.RaiseMessage("TEST MODU: Seviye 10, tum yetenekler acildi");
            AbilityStateChanged?.Invoke();
        }

        /// <summary>
        /// Uses only the player's current selection, limited to the ability's cast range. It never
        /// searches for an enemy itself and shows a message when nothing valid is selected.
        /// </summary>
        private bool TryStartTargetedAbility(AbilityDefinition ability, TargetedAbilityRoutine routineFactory)
        {
            Combatant target = AcquireTarget(CastRangeR7616(ability));
            if (target == null)
            {
                GameSignals.RaiseMessage(ability.DisplayName + ": menzilde canli hedef yok");
                return false;
            }
            StartCoroutine(routineFactory(ability, target));
            return true;
        }

        /// <summary>
        /// Always reports success, so the caller spends the cooldown as soon as the coroutine is
        /// started.
        /// </summary>
        private bool StartUntargetedAbility(IEnumerator routine)
        {
            StartCoroutine(routine);
            return true;
        }


        /// <summary>
        /// BerserkerRoutine resets modifiers only when it finishes normally, so stopping an earlier
        /// buff also resets its modifiers here before the new one applies its own.
        /// </summary>
        private bool StartBerserker(AbilityDefinition ability)
        {
            if (berserkerRoutine != null)
            {
                StopCoroutine(berserkerRoutine);
                combatant.ResetRuntimeModifiers();
            }
            berserkerRoutine = StartCoroutine(BerserkerRoutine(ability));
            return true;
        }

        /// <summary>
        /// Uses the same handle as the berserker, so the armor and the berserker replace each
        /// other.
        /// </summary>
        private bool StartInfernoArmor(AbilityDefinition ability)
        {
            if (berserkerRoutine != null)
            {
                StopCoroutine(berserkerRoutine);
                combatant.ResetRuntimeModifiers();
            }

            berserkerRoutine = StartCoroutine(InfernoArmorRoutine(ability));
            return true;
        }

        /// <summary>
        /// Drops the meteor at the selected enemy's position at cast time. The impact does not
        /// follow the enemy if it moves.
        /// </summary>
        private bool TryStartFireMeteorAtTarget(AbilityDefinition ability)
        {
            Combatant target = AcquireTarget(CastRangeR7616(ability));
            if (target == null)
            {
                GameSignals.RaiseMessage(ability.DisplayName + ": menzilde canli hedef yok");
                return false;
            }
            StartCoroutine(FireMeteorRoutine(ability, target.transform.position));
            return true;
        }

        /// <summary>
        /// Dash to a confirmed ground point, with the same range check as the leap and the cooldown
        /// set once the dash starts.
        /// </summary>
        private bool TryCastFlameDashAt(Vector3 destination)
        {
            if (!CanBeginAbility(1, out AbilityDefinition ability))
            {
                return false;
            }

            if (FlatDistance(destination, transform.position) > CastRangeR7616(ability))
            {
                return false;
            }

            StartCoroutine(FlameDashToPointRoutine(ability, destination));
            readyTimes[1] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// A 0.02 allowance over the cast range accepts points lying on the range circle. Combat
        /// activity and the cooldown are recorded before the coroutine starts.
        /// </summary>
        private bool TryCastFlameVortexAt(Vector3 destination)
        {
            if (!IsFireMage || !CanBeginAbility(2, out AbilityDefinition ability) || FlatDistance(destination, transform.position) > CastRangeR7616(ability) + .02f) return false;
            combatant.RegisterCombatActivityR60(null);
            readyTimes[2] = Time.time + ability.Cooldown;
            StartCoroutine(FlameVortexRoutine(ability, destination));
            AbilityStateChanged?.Invoke();
            return true;
        }

        private bool TryCastFireMeteorAt(Vector3 destination)
        {
            if (!CanBeginAbility(1, out AbilityDefinition ability) || FlatDistance(destination, transform.position) > CastRangeR7616(ability)) return false;
            StartCoroutine(FireMeteorRoutine(ability, destination));
            combatant.RegisterCombatActivityR60(null); readyTimes[1] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// The meteor rain needs two resources. When either fails to load, the cast is refused
        /// before any cooldown is spent.
        /// </summary>
        private bool TryCastFireRainAt(Vector3 destination)
        {
            if (!CanBeginAbility(4, out AbilityDefinition ability) || FlatDistance(destination, transform.position) > CastRangeR7616(ability)) return false;
            if (Resources.Load<TextAsset>("BradazaMeteorR65/exmeteor_native") == null || Resources.Load<Texture2D>("BradazaMeteorR65/s3_lava") == null)
            {
                GameSignals.RaiseMessage("Meteor kaynagi eksik; yetenek harcanmadi."); return false;
            }
            StartCoroutine(FireRainRoutine(ability, destination));
            combatant.RegisterCombatActivityR60(null); readyTimes[4] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Targets the ice rain at the selected enemy's position at cast time, for the TryCast path
        /// that does not open a circle.
        /// </summary>
        private bool TryStartFrostStormAtTarget(AbilityDefinition ability)
        {
            Combatant target = AcquireTarget(CastRangeR7616(ability));
            if (target == null)
            {
                GameSignals.RaiseMessage(ability.DisplayName + ": menzilde canli hedef yok");
                return false;
            }

            StartCoroutine(FrostIceRainRoutine(ability, target.transform.position));
            return true;
        }

        /// <summary>
        /// Ice rain at a confirmed point, with the same 0.02 range allowance as the vortex.
        /// </summary>
        private bool TryCastFrostStormAt(Vector3 destination)
        {
            if (!CanBeginAbility(3, out AbilityDefinition ability))
            {
                return false;
            }

            if (FlatDistance(destination, transform.position) > CastRangeR7616(ability) + .02f)
            {
                return false;
            }

            StartCoroutine(FrostIceRainRoutine(ability, destination));
            readyTimes[3] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Flies a crystal from the cast point to the target in an arc that peaks 0.45 above the
        /// straight line halfway through. If the target dies mid-flight, the crystal heads to the
        /// end of cast range ahead instead. On arrival a living, routable target takes damage, the
        /// weakness, and, if it survives, a 1.4 s freeze.
        /// </summary>
        private IEnumerator FrostWeakeningOrbRoutine(AbilityDefinition ability, Combatant target)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Ice);
            casting = true;
            Face(target.transform.position);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(0, Mathf.Max(0.25f, ability.Duration))) animationDriver?.PlayCast(0);
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            GameObject orb = vfx.CreateAbilityProjectile("Buz Kristali", ability.AccentColor);
            orb.transform.localScale *= 1.4f; Vector3 start = animationDriver != null && animationDriver.HasMageVisual ? animationDriver.MageCastPoint : combatant.AimPoint + Vector3.up * 0.12f + transform.forward * 0.5f;
            orb.transform.position = start;
            float duration = Mathf.Max(.25f, ability.Duration);
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float progress = Mathf.Clamp01(elapsed / duration);
                Vector3 end = target != null && target.IsAlive ? target.AimPoint : start + transform.forward * CastRangeR7616(ability);
                orb.transform.position = Vector3.Lerp(start, end, progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * 0.45f;
                orb.transform.Rotate(260f * Time.deltaTime, 620f * Time.deltaTime, 180f * Time.deltaTime, Space.Self);
                yield return null;
            }
            Vector3 hitPoint = target != null ? target.AimPoint : orb.transform.position;
            if (target != null && target.IsAlive && SourceCanAffectR76212(target, sourceAttack))
            {
                float damage = combatant.AttackDamage * ability.DamageMultiplier;
                target.ApplyDamage(new DamageInfo(gameObject, damage, hitPoint, BradazaDamageKind.Auto, sourceAttack));
                Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 0, () => target.ApplyWeakness(FrostWeakness, FrostWeaknessDuration));
                vfx.PlayWeaknessAura(target.transform, ability.AccentColor, FrostWeaknessDuration);
                if (target.IsAlive)
                {
                    Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 0, () => target.ApplyFreeze(1.4f));
                    vfx.PlayFreeze(target.transform, ability.AccentColor, 1.4f);
                }
                GameSignals.RaiseMessage(string.Format("{0}: {1:0} hasar, 1,4 sn donma, 5 sn %20 saldiri azalmasi", ability.DisplayName, damage));
            }
            vfx.PlayFrostImpact(hitPoint, ability.AccentColor, 1.25f); vfx.RetireProjectile(orb);
            casting = false;
        }

        /// <summary>
        /// The path must run at least 0.35 from the caster and no further than the cast range plus
        /// 0.02. A point too close is refused without any message.
        /// </summary>
        private bool TryCastFrostCrystalPathAt(Vector3 destination)
        {
            if (!CanBeginAbility(1, out AbilityDefinition ability)) return false;
            Vector3 direction = destination - transform.position; direction.y = 0f; float length = direction.magnitude;
            if (length < .35f || length > CastRangeR7616(ability) + .02f) return false;
            StartCoroutine(FrostCrystalPathRoutine(ability, destination));
            readyTimes[1] = Time.time + ability.Cooldown;
            AbilityStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// The cast itself keeps casting set for only 0.45 s. The slowing zone runs as its own
        /// coroutine for at least 5 s, so other abilities can be used while the path is on the
        /// ground.
        /// </summary>
        private IEnumerator FrostCrystalPathRoutine(AbilityDefinition ability, Vector3 destination)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Ice);
            casting = true;
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(1, .45f)) animationDriver?.PlayCast(1);
            Vector3 delta = destination - transform.position; delta.y = 0f;
            Vector3 direction = delta.sqrMagnitude > .001f ? delta.normalized : Vector3.forward;
            Face(transform.position + direction); Vector3 origin = transform.position + direction * .35f;
            // The path begins 0.35 ahead of the caster, and its length is clamped into the valid
            // range.
            float length = Mathf.Clamp(FlatDistance(transform.position, destination), .35f, CastRangeR7616(ability));
            float duration = Mathf.Max(5f, ability.Duration);
            vfx.PlayCrystalPath(origin, direction, length, ability.EffectRadius, ability.AccentColor, duration);
            StartCoroutine(CrystalPathSlowZoneRoutine(origin, direction, length, ability.EffectRadius, duration, sourceAttack));
            GameSignals.RaiseMessage("Kristal Yol: uzerinden gecen dusmanlar %50 yavaslar");
            yield return new WaitForSeconds(.45f); casting = false;
        }

        /// <summary>
        /// Every 0.12 s, each enemy standing within width of the path's segment gets a 0.55 s slow.
        /// The slow lasts longer than the interval, so it stays on while the enemy is inside and
        /// ends about half a second after it leaves.
        /// </summary>
        private IEnumerator CrystalPathSlowZoneRoutine(
            Vector3 origin,
            Vector3 direction,
            float length,
            float width,
            float duration,
            BradazaSourceAttackR76212 sourceAttack)
        {
            float endTime = Time.time + duration;
            while (Time.time < endTime)
            {
                foreach (Targetable targetable in Object.FindObjectsByType<Targetable>())
                {
                    Combatant target = targetable.Combatant;
                    if (target == null || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target) || !SourceCanAffectR76212(target, sourceAttack)) continue;
                    Vector3 offset = target.transform.position - origin; offset.y = 0f;
                    float projection = Vector3.Dot(offset, direction);
                    // Enemies that project behind the start or past the end are skipped, so the
                    // zone has flat ends rather than rounded ones.
                    if (projection < 0f || projection > length) continue;
                    Vector3 closest = origin + direction * Mathf.Clamp(projection, 0f, length);
                    if (FlatDistance(closest, target.transform.position) <= width)
                        Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 1, () => target.ApplySlow(CrystalPathSlow, .55f));
                }
                yield return new WaitForSeconds(.12f);
            }
        }

        /// <summary>
        /// Freezes the selected target for FreezeDuration after a 0.22 s wind-up. Damage is dealt
        /// only when the asset's multiplier is positive, so a zero-multiplier asset only freezes.
        /// </summary>
        private IEnumerator FrostFreezeTargetRoutine(AbilityDefinition ability, Combatant target)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Ice);
            casting = true;
            Face(target.transform.position);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(2, .55f)) animationDriver?.PlayCast(2);
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            yield return new WaitForSeconds(0.22f);
            if (target != null && target.IsAlive && SourceCanAffectR76212(target, sourceAttack))
            {
                if (ability.DamageMultiplier > 0f)
                {
                    float damage = combatant.AttackDamage * ability.DamageMultiplier;
                    target.ApplyDamage(new DamageInfo(gameObject, damage, target.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                }
                Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 2, () => target.ApplyFreeze(FreezeDuration));
                vfx.PlayFreeze(target.transform, ability.AccentColor, FreezeDuration);
                GameSignals.RaiseMessage(target.Stats.DisplayName + " 3 saniye dondu");
            }
            casting = false;
        }

        /// <summary>
        /// Seven pulses spread over at least 3.2 s. Each pulse shows a falling orb, waits min(0.34,
        /// 65% of the interval), damages and slows every enemy in the circle, then waits out the
        /// rest of the interval. For example, 3.5 s gives a 0.5 s interval, a 0.325 s fall and a
        /// 0.175 s rest.
        /// </summary>
        private IEnumerator FrostIceRainRoutine(AbilityDefinition ability, Vector3 center)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Ice);
            casting = true;
            Face(center);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(3, Mathf.Max(3.2f, ability.Duration))) animationDriver?.PlayCast(3);
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            float cyclesDuration = Mathf.Max(3.2f, ability.Duration); float pulseInterval = cyclesDuration / 7f;
            vfx.PlayIceRainField(center, ability.EffectRadius, cyclesDuration, ability.AccentColor);
            for (int pulse = 0; pulse < 7; pulse++)
            {
                Vector2 offset = Random.insideUnitCircle * (ability.EffectRadius * .72f);
                Vector3 orbOrigin = center + new Vector3(offset.x, .08f, offset.y);
                vfx.PlayFallingIceOrb(orbOrigin, ability.AccentColor, Mathf.Min(.34f, pulseInterval * .65f));
                yield return new WaitForSeconds(Mathf.Min(.34f, pulseInterval * .65f));
                float damage = combatant.AttackDamage * ability.DamageMultiplier;
                foreach (Combatant target in Object.FindObjectsByType<Combatant>())
                {
                    if (target == null || target == combatant || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target) || !SourceCanAffectR76212(target, sourceAttack) || BradazaCombatGeometry.FlatDistanceToBody(center, target) > ability.EffectRadius) continue;
                    target.ApplyDamage(new DamageInfo(gameObject, damage, target.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                    Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 3, () => target.ApplySlow(IceRainSlow, 1.25f));
                }
                float restPause = pulseInterval - Mathf.Min(.34f, pulseInterval * .65f);
                if (restPause > 0f) yield return new WaitForSeconds(restPause);
            }
            GameSignals.RaiseMessage("Buz Yagmuru: alandaki dusmanlar hasar aldi ve %20 yavasladi");
            casting = false;
        }

        /// <summary>
        /// Damages every enemy within the effect radius around the caster after 0.28 s and freezes
        /// those that survive. Together with the closing 0.25 s, the cast stays busy for 0.53 s.
        /// </summary>
        private IEnumerator FrostAbsoluteZeroRoutine(AbilityDefinition ability)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Ice);
            casting = true;
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(4, .53f)) animationDriver?.PlayCast(4);
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            yield return new WaitForSeconds(0.28f);

            float damage = combatant.AttackDamage * ability.DamageMultiplier;
            int hitCount = 0;
            foreach (Targetable targetable in Object.FindObjectsByType<Targetable>())
            {
                Combatant target = targetable.Combatant;
                if (target == null || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target) || !SourceCanAffectR76212(target, sourceAttack) || FlatDistance(transform.position, target.transform.position) > ability.EffectRadius)
                {
                    continue;
                }

                target.ApplyDamage(new DamageInfo(gameObject, damage, target.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                if (target.IsAlive)
                {
                    Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject, 4, () => target.ApplyFreeze(FreezeDuration));
                    vfx.PlayFreeze(target.transform, ability.AccentColor, FreezeDuration);
                }
                hitCount++;
            }
            vfx.PlayAbsoluteZero(transform.position + Vector3.up * 0.08f, ability.AccentColor, ability.EffectRadius);
            GameSignals.RaiseMessage(string.Format("{0}: {1} hedef hasar aldi ve 3 saniye dondu", ability.DisplayName, hitCount));
            yield return new WaitForSeconds(0.25f);
            casting = false;
        }

        /// <summary>
        /// The fireball grows at the cast point for 0.28 s while following the hands, then arcs to
        /// the target. The target takes full damage and other enemies near the impact take 45%. The
        /// finally block retires the orb and clears the flags on every exit, including the early
        /// returns when FireCastValid fails.
        /// </summary>
        private IEnumerator FireballRoutine(AbilityDefinition ability, Combatant target)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            casting = fireActionActive = true;
            int generation = fireGeneration;
            Face(target.transform.position);
            float duration = Mathf.Max(.25f, ability.Duration);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(0, .28f + duration)) animationDriver?.PlayCast(0);
            GameObject orb = vfx.CreateFireOrb(ability.AccentColor);
            try
            {
                Vector3 start = FireCastPoint();
                for (float elapsed = 0; elapsed < .28f; elapsed += Time.deltaTime)
                {
                    if (!FireCastValid(generation)) yield break;
                    start = FireCastPoint();
                    orb.transform.position = start;
                    orb.transform.localScale = Vector3.one * Mathf.Lerp(.18f, 1f, elapsed / .28f);
                    yield return null;
                }
                orb.transform.localScale = Vector3.one;
                for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
                {
                    if (!FireCastValid(generation)) yield break;
                    float progress = Mathf.Clamp01(elapsed / duration);
                    Vector3 end = target != null && target.IsAlive ? target.AimPoint : start + transform.forward * CastRangeR7616(ability);
                    orb.transform.position = Vector3.Lerp(start, end, progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * 0.55f; yield return null;
                }
                if (!FireCastValid(generation)) yield break;
                Vector3 hitPoint = target != null ? target.AimPoint : orb.transform.position;
                float attackDamage = combatant.AttackDamage;
                float damage = attackDamage * ability.DamageMultiplier;
                // already holds the main target, so the splash loop cannot hit it a second time.
                HashSet<Combatant> already = new HashSet<Combatant>();
                if (target != null && target.IsAlive && target != combatant)
                {
                    already.Add(target);
                    BradazaBurnStatusR09.Hit(gameObject, target, damage, attackDamage, BradazaFireHitR09.Fireball, sourceAttack);
                }
                foreach (Targetable targetable in Object.FindObjectsByType<Targetable>())
                {
                    Combatant candidate = targetable.Combatant;
                    if (candidate == null || candidate == combatant || !candidate.IsAlive || !Combatant.AreEnemiesR29(combatant, candidate) || FlatDistance(hitPoint, candidate.transform.position) > ability.EffectRadius || !already.Add(candidate)) continue;
                    BradazaBurnStatusR09.Hit(gameObject, candidate, damage * .45f, attackDamage, BradazaFireHitR09.Fireball, sourceAttack);
                }
                vfx.PlayFireImpact(hitPoint, ability.AccentColor, Mathf.Max(1.25f, ability.EffectRadius));
                Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(hitPoint, Mathf.Clamp(ability.EffectRadius*.55f,1.1f,2.5f), 3.5f, "Azhar.Fireball");
                GameSignals.RaiseMessage(string.Format("{0}: {1} hedef, 3 sn yanma", ability.DisplayName, already.Count));
            }
            finally
            {
                if (orb != null) vfx.RetireProjectile(orb);
                casting = fireActionActive = false;
            }
        }

        /// <summary>
        /// After 0.48 s a bolt goes to the target. Stun for ability.Duration and a burn are applied
        /// only if the target's health actually dropped. Two source tags are captured, one for the
        /// magic hit and one for the burn.
        /// </summary>
        private IEnumerator ElectricShockRoutine(AbilityDefinition ability, Combatant target)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Magic);
            BradazaSourceAttackR76212 burnAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            casting = fireActionActive = true; int generation = fireGeneration;
            Face(target.transform.position);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(1, .95f)) animationDriver?.PlayCast(1);
            try
            {
                yield return new WaitForSeconds(.48f);
                if (!FireCastValid(generation) || !combatant.CanAct) yield break;
                Vector3 from = FireCastPoint();
                Vector3 to = target != null ? target.AimPoint : from + transform.forward * CastRangeR7616(ability);
                BradazaElectricShockR41.Play(combatant, target, from, to);
                vfx.PlayImpact(to, Color.Lerp(ability.AccentColor, Color.white, .35f), .9f);
                bool damaged = false;
                if (target != null && target.IsAlive && target != combatant)
                {
                    float before = target.CurrentHealth;
                    float damage = combatant.AttackDamage * ability.DamageMultiplier;
                    target.ApplyDamage(new DamageInfo(gameObject, damage, to, BradazaDamageKind.Magic, sourceAttack));
                    // Comparing health before and after means a hit that was absorbed, rejected or
                    // negated gives no stun, no burn, and the no-damage message.
                    damaged = target.CurrentHealth < before;
                    if (damaged && target.IsAlive) { Bradaza.Combat.R40.BradazaStatusSourceR40.Apply(gameObject,1,()=>target.ApplyStun(ability.Duration)); BradazaBurnStatusR09.Ignite(target,gameObject,combatant.AttackDamage,BradazaFireHitR09.Basic,burnAttack); }
                }
                GameSignals.RaiseMessage(damaged?string.Format("{0}: %{1:0} ATK, {2:0.##} sn sersemletme + 2 sn yanma",ability.DisplayName,ability.DamageMultiplier*100f,ability.Duration):ability.DisplayName+": hedef hasar almadi");
                yield return new WaitForSeconds(.47f);
            }
            finally { casting = fireActionActive = false; }
        }

        /// <summary>
        /// Dashes to a point 0.8 short of the target along the line from the caster. It passes on
        /// the source tag it captured, so the dash does not capture a new one.
        /// </summary>
        private IEnumerator FlameDashRoutine(AbilityDefinition ability, Combatant target)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            Vector3 origin = transform.position;
            Vector3 direction = target.transform.position - origin;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward;
            Vector3 destination = target.transform.position - direction * 0.8f;
            destination.y = origin.y;
            yield return FlameDashToPointRoutine(ability, destination, sourceAttack);
        }

        /// <summary>
        /// Moves the transform directly along a smoothed path with a 0.32 hop, with the motor and
        /// character controller off so they do not fight the movement. The trail radius is 42% of
        /// the effect radius, clamped to 0.9–1.45. hit is shared between the trail and the landing
        /// burst, so each enemy is burned once per dash. The finally block turns movement back on,
        /// even after a cancel.
        /// </summary>
        private IEnumerator FlameDashToPointRoutine(AbilityDefinition ability, Vector3 destination, BradazaSourceAttackR76212? capturedAttack = null)
        {
            BradazaSourceAttackR76212 sourceAttack = capturedAttack ?? CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            casting = fireActionActive = true;
            int generation = fireGeneration;
            Face(destination);
            Vector3 start = transform.position;
            float duration = Mathf.Max(.32f, ability.Duration);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(1, duration)) animationDriver?.PlayCast(1);
            float damage = combatant.AttackDamage * ability.DamageMultiplier;
            float trailRadius = Mathf.Clamp(ability.EffectRadius * .42f, .9f, 1.45f);
            HashSet<Combatant> hit = new HashSet<Combatant>();
            if (playerMotor != null) playerMotor.enabled = false;
            if (characterController != null) characterController.enabled = false;
            BradazaFireFxR09.Dash(start, destination, duration + .65f);
            try
            {
                for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
                {
                    if (!FireCastValid(generation)) yield break;
                    float progress = Mathf.Clamp01(elapsed / duration);
                    transform.position = Vector3.Lerp(start, destination, Mathf.SmoothStep(0, 1, progress)) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * .32f;
                    DamageFireEnemies(transform.position, trailRadius, damage, BradazaFireHitR09.Dash, hit, false, sourceAttack);
                    yield return null;
                }
                if (!FireCastValid(generation)) yield break;
                transform.position = destination; DamageFireEnemies(destination, ability.EffectRadius, damage, BradazaFireHitR09.Dash, hit, false, sourceAttack);
                vfx.PlayFireImpact(destination, ability.AccentColor, ability.EffectRadius);
                Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(destination, Mathf.Clamp(ability.EffectRadius*.65f,1f,2.2f), 3.2f, "Azhar.FlameDash");
                GameSignals.RaiseMessage(string.Format("{0}: {1} hedef, 3 sn yanma", ability.DisplayName, hit.Count));
            }
            finally
            {
                if (characterController != null) characterController.enabled = true;
                if (playerMotor != null) playerMotor.enabled = true;
                casting = fireActionActive = false;
            }
        }

        /// <summary>
        /// Five damage pulses at duration / 5 apart, and ground fire lit on the first one. The
        /// anchor has a timed Destroy at duration + 2 s in case the finally block does not run, and
        /// the finally block removes it earlier on a normal or cancelled exit.
        /// </summary>
        private IEnumerator FlameVortexRoutine(AbilityDefinition ability, Vector3 center)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            casting = fireActionActive = true; int generation = fireGeneration;
            float duration = Mathf.Max(1.4f, ability.Duration);
            Face(center);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(2, duration)) animationDriver?.PlayCast(2);
            var anchor = new GameObject("Fire_Vortex_Ground_R731"); anchor.transform.position = center; Destroy(anchor, duration + 2f);
            var effect = BradazaFireFxR09.Vortex(anchor.transform, ability.EffectRadius * 1.25f, duration);
            try
            {
                for (int pulse = 0; pulse < 5; pulse++)
                {
                    if (!FireCastValid(generation)) yield break;
                    if (pulse == 0) Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(center, ability.EffectRadius, duration + .8f, "Azhar.FlameVortex");
                    DamageFireEnemies(center, ability.EffectRadius, combatant.AttackDamage * ability.DamageMultiplier, BradazaFireHitR09.Vortex, null, false, sourceAttack);
                    yield return new WaitForSeconds(duration / 5f);
                }
            }
            finally
            {
                if (effect != null) Destroy(effect);
                if (anchor != null) Destroy(anchor);
                casting = fireActionActive = false;
            }
        }

        /// <summary>
        /// The armor does not set casting, so other casts stay possible while it runs. It plays its
        /// own animation only when no other fire action is running. It raises damage, arms
        /// retaliation, and every 0.85 s burns enemies within 3.2 for 22% of attack. The finally
        /// block undoes every part of this and releases the shared handle.
        /// </summary>
        private IEnumerator InfernoArmorRoutine(AbilityDefinition ability)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            fireArmorActive = true; int generation = fireGeneration;
            if (!fireActionActive && (animationDriver == null || !animationDriver.TryPlayMageSkill(3, .6f))) animationDriver?.PlayCast(3);
            float duration = Mathf.Max(3f, ability.Duration); float end = Time.time + duration;
            combatant.SetRuntimeModifiers(Mathf.Max(1.1f, ability.DamageMultiplier), 1f);
            var retaliation = GetComponent<BradazaInfernoRetaliationR09>();
            if (retaliation == null) retaliation = gameObject.AddComponent<BradazaInfernoRetaliationR09>();
            retaliation.Activate(duration, combatant.AttackDamage, sourceAttack);
            if (fireArmorEffect != null) Destroy(fireArmorEffect);
            fireArmorEffect = BradazaFireFxR09.Armor(transform, duration);
            GameSignals.RaiseMessage(string.Format("{0}: {1:0} sn guclenme; vuran ve yaklasan dusman yanar", ability.DisplayName, duration));
            try
            {
                while (Time.time < end && FireCastValid(generation))
                { yield return new WaitForSeconds(.85f); if (Time.time >= end || !FireCastValid(generation)) break; DamageFireEnemies(transform.position, 3.2f, combatant.AttackDamage * .22f, BradazaFireHitR09.Armor, null, false, sourceAttack); }
            }
            finally
            {
                retaliation.Cancel(); combatant.ResetRuntimeModifiers();
                if (fireArmorEffect != null) Destroy(fireArmorEffect); fireArmorEffect = null;
                fireArmorActive = false; berserkerRoutine = null;
            }
        }

        /// <summary>
        /// Damage lands only after the fall time of at least 0.65 s, and the target count in the
        /// message is the number of successful burn hits.
        /// </summary>
        private IEnumerator FireMeteorRoutine(AbilityDefinition ability, Vector3 center)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            casting = fireActionActive = true; int generation = fireGeneration;
            Face(center); float duration = Mathf.Max(.65f, ability.Duration);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(1, duration + .18f)) animationDriver?.PlayCast(1);
            var effect = BradazaFireMeteorR09.Begin(center, ability.EffectRadius, duration);
            try
            {
                yield return new WaitForSeconds(duration); if (!FireCastValid(generation)) yield break;
                int dealtDamage = DamageSkyFireEnemies(center, ability.EffectRadius, combatant.AttackDamage * ability.DamageMultiplier, sourceAttack);
                if (effect != null) effect.Impact();
                Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(center, ability.EffectRadius, 4.5f, "Azhar.KayaMeteoru");
                GameSignals.RaiseMessage(string.Format("{0}: {1} hedef, 4 sn guclu yanma", ability.DisplayName, dealtDamage)); yield return new WaitForSeconds(.18f);
            }
            finally { if (effect != null) Destroy(effect.gameObject); casting = fireActionActive = false; }
        }

        /// <summary>
        /// Impacts come one at a time from the rain object. Each one burns enemies within min(2.4,
        /// 40% of the effect radius) of it, so a radius of 5 gives 2.0. Each enemy counts at most
        /// four successful hits, and a hit is counted only when the burn call reports success.
        /// </summary>
        private IEnumerator FireRainRoutine(AbilityDefinition ability, Vector3 center)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Flame);
            casting = fireActionActive = true; int generation = fireGeneration;
            Face(center);
            if (animationDriver == null || !animationDriver.TryPlayMageSkill(4, 1.1f)) animationDriver?.PlayCast(4);
            var rain = BradazaNativeMeteorRainR65.Begin(center, ability.EffectRadius, Mathf.Max(3.5f, ability.Duration));
            // When the rain cannot be created, the flags are cleared and the routine ends without
            // dealing any damage.
            if (rain == null) { casting = fireActionActive = false; yield break; }
            var hitsByTarget = new Dictionary<Combatant, int>();
            try
            {
                while (rain != null)
                {
                    if (!FireCastValid(generation)) yield break;
                    if (rain.TryConsumeImpact(out Vector3 impact))
                    {
                        foreach (Combatant target in Object.FindObjectsByType<Combatant>())
                        {
                            if (target == null || target == combatant || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target) || BradazaCombatGeometry.FlatDistanceToBody(impact, target) > Mathf.Min(2.4f, ability.EffectRadius * .4f)) continue;
                            hitsByTarget.TryGetValue(target, out int used); if (used >= 4) continue;
                            if (BradazaBurnStatusR09.Hit(gameObject, target, combatant.AttackDamage * .65f, combatant.AttackDamage, BradazaFireHitR09.Meteor, sourceAttack)) hitsByTarget[target] = used + 1;
                        }
                        Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(impact, Mathf.Clamp(ability.EffectRadius*.32f,1.15f,1.7f), 3.5f, "Azhar.MeteorYagmuru");
                    }
                    // The loop ends when the rain reports it has finished, or when the rain object
                    // has been destroyed, which Unity's null check detects.
                    if (rain.Finished) break; yield return null;
                }
                GameSignals.RaiseMessage(string.Format("Meteor Yagmuru: 8 carpma, {0} dusman, 4 sn yanma", hitsByTarget.Count));
            }
            finally { if (rain != null) Destroy(rain.gameObject); casting = fireActionActive = false; }
        }
        private Vector3 FireCastPoint() => animationDriver != null && animationDriver.HasMageVisual ? animationDriver.MageCastPoint : combatant.AimPoint + transform.forward * .55f;
        /// <summary>
        /// A fire cast also stops if the hero is no longer the fire mage, so changing hero ends it.
        /// </summary>
        private bool FireCastValid(int generation) => generation == fireGeneration && isActiveAndEnabled && combatant != null && combatant.IsAlive && IsFireMage;

        /// <summary>
        /// Measures to each target's body rather than its pivot and counts only the burn hits that
        /// report success.
        /// </summary>
        private int DamageSkyFireEnemies(Vector3 center, float radius, float damage, BradazaSourceAttackR76212 sourceAttack = default)
        {
            int applied = 0;
            foreach (Combatant target in Object.FindObjectsByType<Combatant>())
            {
                if (target == null || target == combatant || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target) || BradazaCombatGeometry.FlatDistanceToBody(center, target) > radius) continue;
                if (BradazaBurnStatusR09.Hit(gameObject, target, damage, combatant.AttackDamage, BradazaFireHitR09.Meteor, sourceAttack)) applied++;
            }
            return applied;
        }

        /// <summary>
        /// alreadyHit lets several calls share one set, so an enemy is burned once per cast. A
        /// target goes into the set before its hit is tried, so a failed hit also excludes it from
        /// later calls. exactCenter switches from body distance to pivot distance.
        /// </summary>
        private int DamageFireEnemies(Vector3 center, float radius, float damage, BradazaFireHitR09 skill, HashSet<Combatant> alreadyHit = null, bool exactCenter = false, BradazaSourceAttackR76212 sourceAttack = default)
        {
            var hit = alreadyHit ?? new HashSet<Combatant>();
            int applied = 0;
            foreach (Targetable targetable in Object.FindObjectsByType<Targetable>())
            {
                var target = targetable.Combatant;
                if (target == null || target == combatant || !target.IsAlive || !Combatant.AreEnemiesR29(combatant, target) || hit.Contains(target)) continue;
                float distance = exactCenter ? FlatDistance(center, target.transform.position) : BradazaCombatGeometry.FlatDistanceToBody(center, target);
                if (distance > radius) continue; hit.Add(target);
                if (BradazaBurnStatusR09.Hit(gameObject, target, damage, combatant.AttackDamage, skill, sourceAttack)) applied++;
            }
            return applied;
        }

        /// <summary>
        /// Unity runs Awake before OnEnable on the same component, but combatant and heroRoster are
        /// looked up again if they are missing. The per-hero definitions are applied here at once
        /// for the current hero, and then again on every hero change.
        /// </summary>
        private void OnEnable()
        {
            if (combatant == null) combatant = GetComponent<Combatant>();
            combatant.Died += OnFireCasterDied;
            if (heroRoster == null) heroRoster = GetComponent<HeroRosterController>();
            if (heroRoster != null) { heroRoster.HeroChanged += ApplyDwarfMasteryDefinitionR3117; heroRoster.HeroChanged += ApplyFireVortexDefinitionR731; ApplyDwarfMasteryDefinitionR3117(heroRoster.CurrentHero); ApplyFireVortexDefinitionR731(heroRoster.CurrentHero); }
        }


        /// <summary>
        /// For hero "Azhar", replaces slot 2 with a vortex definition derived from it, cached for
        /// as long as the slot 2 asset stays the same. The replacement is skipped when slot 2
        /// already holds the derived definition, or a source cooldown clone of it, so the clone is
        /// not swapped out.
        /// </summary>
        private void ApplyFireVortexDefinitionR731(HeroDefinition hero)
        {
            if (hero == null || hero.HeroId != "Azhar" || abilities == null || abilities.Length <= 2 || abilities[2] == null) return;
            var source = abilities[2];
            if (source == fireVortexDefinitionR731) return;
            if (sourceCooldownOriginalsR76212 != null && sourceCooldownOriginalsR76212.Length > 2 && sourceCooldownDefinitionsR76212 != null && sourceCooldownDefinitionsR76212.Length > 2 && source == sourceCooldownDefinitionsR76212[2] && sourceCooldownOriginalsR76212[2] == fireVortexDefinitionR731) return;
            if (source != fireVortexSourceR731 || fireVortexDefinitionR731 == null)
            {
                if (fireVortexDefinitionR731 != null) Destroy(fireVortexDefinitionR731);
                fireVortexSourceR731 = source;
                fireVortexDefinitionR731 = AbilityDefinition.CreateFireVortexR731(source);
            }
            var changed = (AbilityDefinition[])abilities.Clone();
            changed[2] = fireVortexDefinitionR731;
            abilities = changed;
            AbilityStateChanged?.Invoke();
        }

        /// <summary>
        /// For hero "Dorn", replaces slot 4 with the mastery definition in a copied array and marks
        /// the slot ready, since it is shown as a passive.
        /// </summary>
        private void ApplyDwarfMasteryDefinitionR3117(HeroDefinition hero)
        {
            if (hero == null || hero.HeroId != "Dorn" || abilities == null || abilities.Length < 5) return;
            if (dwarfMasteryDefinitionR3117 == null) dwarfMasteryDefinitionR3117 = AbilityDefinition.CreateDwarfMasteryR3117(abilities[4]);
            if (abilities[4] == dwarfMasteryDefinitionR3117) return;
            var copy = (AbilityDefinition[])abilities.Clone();
            copy[4] = dwarfMasteryDefinitionR3117; abilities = copy; readyTimes[4] = 0f; AbilityStateChanged?.Invoke();
        }

        /// <summary>
        /// Death cancels fire casts so that none of them keeps moving or damaging after the caster
        /// dies.
        /// </summary>
        private void OnFireCasterDied(Combatant victim, DamageInfo damage) => CancelFireActions();

        /// <summary>
        /// Incrementing the generation makes running fire coroutines exit at their next check. If
        /// any fire effect is active, StopAllCoroutines also stops every other coroutine on this
        /// component, including frost, avalanche and berserker routines, so casting, modifiers and
        /// movement are reset here as well.
        /// </summary>
        private void CancelFireActions()
        {
            fireGeneration++;
            if (fireActionActive || fireArmorActive)
            {
                StopAllCoroutines(); casting = false; berserkerRoutine = null;
                combatant.ResetRuntimeModifiers();
                if (characterController != null) characterController.enabled = true;
                if (playerMotor != null) playerMotor.enabled = true;
            }
            fireActionActive = fireArmorActive = false;
            GetComponent<BradazaInfernoRetaliationR09>()?.Cancel();
            if (fireArmorEffect != null)
                Destroy(fireArmorEffect);
            fireArmorEffect = null;
        }

        /// <summary>
        /// When the dwarf throw animation plays, the axe stays hidden until 47.8% of the duration
        /// and then starts from the hand's throw point. Otherwise it flies at once from in front of
        /// the chest. The arc peaks 1.1 above the line, and damage is dealt only if the target is
        /// still alive on arrival.
        /// </summary>
        private IEnumerator AxeThrowRoutine(AbilityDefinition ability, Combatant target)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.HeroRanged);
            casting = true;
            Face(target.transform.position);
            float duration = Mathf.Max(0.25f, ability.Duration);
            bool dwarfCast=animationDriver!=null&&animationDriver.TryPlayDwarfSkill(0,duration);
            if(!dwarfCast)animationDriver?.PlayAttack();
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            GameObject axe = BradazaNativeAxeR65.Create();
            if(axe==null)
            {
                GameSignals.RaiseMessage("Gercek balta modeli eksik; atis yapilamadi.");
                casting=false;
                yield break;
            }
            Vector3 start = combatant.AimPoint + transform.forward * 0.45f;
            float releaseTime=dwarfCast?duration*.47777778f:0f, elapsed=0f;
            bool released=!dwarfCast;
            if(dwarfCast)axe.SetActive(false);
            while (elapsed < duration)
            {
                if(!released&&elapsed>=releaseTime)
                {
                    start=animationDriver.DwarfThrowPoint;
                    axe.SetActive(true);
                    released=true;
                }
                // Progress is measured from the release, so before release it is negative and
                // clamps to 0, holding the axe at its start.
                float progress=Mathf.Clamp01((elapsed-releaseTime)/Mathf.Max(.05f,duration-releaseTime));
                Vector3 end = target != null && target.IsAlive ? target.AimPoint : start + transform.forward * CastRangeR7616(ability);
                axe.transform.position = Vector3.Lerp(start, end, progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * 1.1f;
                yield return null;
                elapsed += Time.deltaTime;
            }
            Vector3 hitPoint = target != null ? target.AimPoint : axe.transform.position;
            if (target != null && target.IsAlive)
            {
                float damage = combatant.AttackDamage * ability.DamageMultiplier;
                target.ApplyDamage(new DamageInfo(gameObject, damage, hitPoint, BradazaDamageKind.HeroRanged, sourceAttack));
                GameSignals.RaiseMessage(string.Format("{0}: {1:0} hasar", ability.DisplayName, damage));
            }
            vfx.PlayImpact(hitPoint, ability.AccentColor, 1.35f);
            Destroy(axe);
            casting = false;
        }

        /// <summary>
        /// A 3.4-high arc to the confirmed point, with the motor and controller off while the
        /// transform moves. The visual root is flipped unless the dwarf leap animation plays.
        /// Damage is dealt once, on landing, around the final position.
        /// </summary>
        private IEnumerator LeapSmashToPointRoutine(AbilityDefinition ability, Vector3 destination)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Hero);
            casting = true;
            Face(destination);
            float duration = Mathf.Max(.45f, ability.Duration);
            bool dwarfLeap=animationDriver!=null && animationDriver.TryPlayDwarfSkill(1,duration);
            if(!dwarfLeap)animationDriver?.PlayJump();
            Vector3 start = transform.position;
            if (playerMotor != null) playerMotor.enabled = false;
            if (characterController != null) characterController.enabled = false;
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float progress = Mathf.Clamp01(elapsed / duration);
                transform.position = Vector3.Lerp(start, destination, progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * 3.4f;
                if (visualRoot != null && !dwarfLeap) visualRoot.localRotation = Quaternion.Euler(Mathf.Sin(progress * Mathf.PI) * -24f, 0f, progress * -350f);
                yield return null;
            }
            transform.position = destination;
            if (visualRoot != null) visualRoot.localRotation = Quaternion.identity;
            if (characterController != null) characterController.enabled = true;
            if (playerMotor != null) playerMotor.enabled = true;
            float damage = combatant.AttackDamage * ability.DamageMultiplier;
            int affected = DamageEnemiesInRadius(transform.position, ability.EffectRadius, damage, sourceAttack);
            vfx.PlayImpact(transform.position + Vector3.up * 0.08f, ability.AccentColor, ability.EffectRadius);
            GameSignals.RaiseMessage(string.Format("{0}: {1} hedefe {2:0} hasar", ability.DisplayName, affected, damage));
            casting = false;
        }

        /// <summary>
        /// Five damage pulses spread evenly over the duration, and the inner loop catches up if one
        /// frame crosses several steps. For example, progress 0 gives target pulse 1, so the first
        /// hit is immediate, and 0.45 gives 3. The character spins only when the display name
        /// contains one of the two substrings.
        /// </summary>
        private IEnumerator WhirlwindRoutine(AbilityDefinition ability)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Hero);
            casting = true;
            if(animationDriver==null||!animationDriver.TryPlayDwarfSkill(2,Mathf.Max(1.2f,ability.Duration))) animationDriver?.PlayAttack();
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            float duration = Mathf.Max(1.2f, ability.Duration);
            int pulse = 0;
            Quaternion startingRotation = visualRoot != null ? visualRoot.localRotation : Quaternion.identity;
            bool spinsCharacter = ability.DisplayName.IndexOf("Kasirga", System.StringComparison.OrdinalIgnoreCase) >= 0
                || ability.DisplayName.IndexOf("Satir", System.StringComparison.OrdinalIgnoreCase) >= 0;
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float progress = Mathf.Clamp01(elapsed / duration);
                if(visualRoot != null && spinsCharacter)
                    visualRoot.localRotation = startingRotation * Quaternion.Euler(0, progress * 1440f, -8f);
                int targetPulse = Mathf.Min(5, Mathf.FloorToInt(progress * 5f) + 1);
                while (pulse < targetPulse)
                {
                    float damage = combatant.AttackDamage * ability.DamageMultiplier;
                    DamageEnemiesInRadius(transform.position, ability.EffectRadius, damage, sourceAttack);
                    vfx.PlayWhirlwindPulse(transform.position, ability.AccentColor, ability.EffectRadius);
                    pulse++;
                }
                yield return null;
            }
            if(visualRoot != null)
                visualRoot.localRotation = startingRotation;
            GameSignals.RaiseMessage(ability.DisplayName + " tamamlandi");
            casting = false;
        }

        /// <summary>
        /// Raises damage by at least ×1.1 and sets the second modifier to 1.4 for at least 3 s,
        /// then resets both. It does not set casting, so it can run alongside other casts.
        /// </summary>
        private IEnumerator BerserkerRoutine(AbilityDefinition ability)
        {
            animationDriver?.TryPlayDwarfSkill(3,1.15f);
            float duration = Mathf.Max(3f, ability.Duration);
            float damageMultiplier = Mathf.Max(1.1f, ability.DamageMultiplier);
            combatant.SetRuntimeModifiers(damageMultiplier, 1.4f);
            vfx.PlayBerserkerAura(transform, ability.AccentColor, duration);
            GameSignals.RaiseMessage(string.Format("{0}: {1:0} sn boyunca hasar ve hiz artti", ability.DisplayName, duration));
            yield return new WaitForSeconds(duration);
            combatant.ResetRuntimeModifiers();
            berserkerRoutine = null;
            GameSignals.RaiseMessage(ability.DisplayName + " sona erdi");
        }

        /// <summary>
        /// Strikes 0.8 ahead of the caster after 0.18 s, then keeps the cast busy for the rest of
        /// the duration, and at least 0.15 s more.
        /// </summary>
        private IEnumerator EarthShockRoutine(AbilityDefinition ability)
        {
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(ability, BradazaSourceDamageKindR76212.Hero);
            casting = true;
            if(animationDriver==null||!animationDriver.TryPlayDwarfSkill(4, Mathf.Max(.33f,ability.Duration))) animationDriver?.PlayAttack();
            GameSignals.RaiseMessage(ability.DisplayName + " kullanildi");
            Vector3 center=transform.position+transform.forward*.8f;
            vfx.PlayLightning(center,ability.AccentColor);
            yield return new WaitForSeconds(.18f);
            float damage=combatant.AttackDamage*ability.DamageMultiplier;
            int affected=DamageEnemiesInRadius(center,ability.EffectRadius,damage,sourceAttack);
            vfx.PlayImpact(center+Vector3.up*.08f,ability.AccentColor,ability.EffectRadius);
            GameSignals.RaiseMessage(string.Format("{0}: {1} hedefe {2:0} hasar",ability.DisplayName,affected,damage));
            yield return new WaitForSeconds(Mathf.Max(.15f,ability.Duration-.18f));
            casting=false;
        }

        /// <summary>
        /// Returns the player's current selection only if it can be hit within range. No other
        /// enemy is ever chosen here.
        /// </summary>
        private Combatant AcquireTarget(float maximumRange)
        {
            Combatant target = playerCombat != null ? playerCombat.SelectedTarget?.Combatant : null;
            return IsValidTarget(target, maximumRange) ? target : null;
        }
        /// <summary>
        /// Handles one frame of enemy pick mode. It shows a green or red ring on the enemy under
        /// the pointer, depending on whether the ability may be used on it. A valid left click
        /// selects that enemy, leaves pick mode and runs TryCast again, which now finds a valid
        /// selected target. Cancelling also suppresses clicks, so the right click or Esc does not
        /// carry over into gameplay.
        /// </summary>
        private void HandleEnemyTargetR3115(Keyboard keyboard)
        {
            if (!combatant.CanUseAbilitiesR29 || BradazaPointerUtility.SecondaryPressed || keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelEnemyTargetR3115(); blockPrimaryAttackThroughFrame = Time.frameCount + 1; BradazaPointerUtility.SuppressClicks();
                playerCombat?.SetFeedbackR3115("Yetenek hedeflemesi iptal edildi.", 2f); return;
            }
            if (!BradazaPointerUtility.TryGetPointer(out Vector2 pointer)) return;
            var ability = abilities[enemyTargetIndexR3115]; bool overUi = BradazaPointerUtility.IsOverUi(pointer);
            var target = overUi ? null : BradazaTargetingR3115.Pick(pointer, combatant, -5);
            enemyPointExistsR3115 = target != null;
            enemyPointValidR3115 = IsCommander && enemyTargetIndexR3115 == 4
                ? BradazaAbilitySealR76220.CanApply(combatant, target, CastRangeR7616(ability), out string blocked)
                : BradazaTargetingR3115.CanHit(combatant, target, CastRangeR7616(ability), out blocked);
            if (target != null)
            {
                if (enemyRingR3115 == null) enemyRingR3115 = new GameObject("R3115 Yetenek Hedefi").AddComponent<BradazaTargetRingR3115>();
                enemyRingR3115.Show(target, enemyPointValidR3115 ? new Color(.2f, 1f, .6f) : Color.red);
            }
            else if (enemyRingR3115 != null) enemyRingR3115.Hide();
            // Requiring a frame after blockPrimaryAttackThroughFrame stops the click that opened
            // pick mode from also confirming it.
            if (BradazaPointerUtility.PrimaryPressed && !overUi && Time.frameCount>blockPrimaryAttackThroughFrame)
            {
                if (!enemyPointValidR3115) { playerCombat?.SetFeedbackR3115(blocked, 3f); return; }
                int slot = enemyTargetIndexR3115; playerCombat?.SelectTarget(BradazaTargetingR3115.Selectable(target)); CancelEnemyTargetR3115();
                blockPrimaryAttackThroughFrame = Time.frameCount + 1;
                TryCast(slot);
            }
        }
        /// <summary>
        /// Leaves enemy pick mode and hides the ring, leaving the ring object in place for reuse.
        /// </summary>
        private void CancelEnemyTargetR3115()
        {
            enemyTargetIndexR3115 = -1; enemyPointValidR3115 = enemyPointExistsR3115 = false;
            if (enemyRingR3115 != null) enemyRingR3115.Hide();
        }

        /// <summary>
        /// Destroys every runtime asset and object this component created: source cooldown clones,
        /// the pick ring, and the two derived definitions.
        /// </summary>
        private void OnDestroy()
        {
            DiscardSourceCooldownsR76212();
            if (enemyRingR3115 != null) Destroy(enemyRingR3115.gameObject);
            if (dwarfMasteryDefinitionR3117 != null) Destroy(dwarfMasteryDefinitionR3117);
            if (fireVortexDefinitionR731 != null) Destroy(fireVortexDefinitionR731);
        }
        /// <summary>
        /// The enemy test is left to BradazaTargetingR3115.Enemy, and distance is measured to the
        /// target's body. It returns how many targets were damaged.
        /// </summary>
        private int DamageEnemiesInRadius(Vector3 center, float radius, float damage, BradazaSourceAttackR76212 sourceAttack = default)
        {
            int hitCount = 0;
            foreach (Targetable targetable in Object.FindObjectsByType<Targetable>())
            {
                Combatant target = targetable.Combatant;
                if (!BradazaTargetingR3115.Enemy(combatant, target) || BradazaCombatGeometry.FlatDistanceToBody(center, target) > radius) continue;
                target.ApplyDamage(new DamageInfo(gameObject, damage, target.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                hitCount++;
            }
            return hitCount;
        }

        /// <summary>
        /// The same check the player targeting code uses, with the failure reason discarded.
        /// </summary>
        private bool IsValidTarget(Combatant target, float maximumRange)
            => BradazaTargetingR3115.CanHit(combatant, target, maximumRange, out _);

        /// <summary>
        /// Turns only around the vertical axis, and ignores targets almost exactly at the caster's
        /// position, where no direction can be found.
        /// </summary>
        private void Face(Vector3 targetPosition)
        {
            Vector3 direction = targetPosition - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            }
        }

        /// <summary>
        /// Horizontal distance, which ignores height, so ranges and radii are the same on slopes
        /// and during jumps.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f; return Vector3.Distance(a, b);
        }
        /// <summary>
        /// Installs a new ability set. Clones in the incoming array are swapped back to originals
        /// before the clones are destroyed, so the new array never holds a destroyed asset. Then
        /// all targeting and casts are cancelled, every cooldown is cleared to ready, and the
        /// commander is reconfigured. A null argument gives five empty slots. The per-hero
        /// definition swaps are not applied again here.
        /// </summary>
        public void Configure(AbilityDefinition[] definitions)
        {
            definitions = RestoreSourceArrayR76212(definitions, false); DiscardSourceCooldownsR76212();
            CancelEnemyTargetR3115();
            avalancheGeneration++; CancelFireActions();
            if(targetingPreview!=null)targetingPreview.End();targetingAbilityIndex=-1;blockPrimaryAttackThroughFrame=Time.frameCount;
            abilities=definitions??new AbilityDefinition[5];
            System.Array.Clear(readyTimes,0,readyTimes.Length);
            commander?.Configure(abilities);
            AbilityStateChanged?.Invoke();
        }
        /// <summary>
        /// Undoes everything that could outlive the component: applied source cooldowns, if any,
        /// event subscriptions, targeting, running avalanche and fire casts, the casting flag, stat
        /// modifiers, and disabled movement components.
        /// </summary>
        private void OnDisable()
        {
            ClearSourceCooldownsR76212(sourceCooldownOwnerR76212);
            if (heroRoster != null) { heroRoster.HeroChanged -= ApplyDwarfMasteryDefinitionR3117; heroRoster.HeroChanged -= ApplyFireVortexDefinitionR731; }
            CancelEnemyTargetR3115();
            if (combatant != null) combatant.Died -= OnFireCasterDied;
            avalancheGeneration++; CancelFireActions();
            if(targetingPreview != null) targetingPreview.End();
            targetingAbilityIndex=-1;casting = false;
            if (combatant != null) combatant.ResetRuntimeModifiers();
            if (characterController != null) characterController.enabled = true;
            if (playerMotor != null) playerMotor.enabled = true;
        }
        /// <summary>
        /// Factory signature for the slot coroutines that need a target, used by
        /// TryStartTargetedAbility.
        /// </summary>
        private delegate IEnumerator TargetedAbilityRoutine(AbilityDefinition ability, Combatant target);

    }
}
