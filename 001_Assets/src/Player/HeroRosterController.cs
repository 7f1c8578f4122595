/*
 * Keeps one player object and swaps its hero by rebuilding the visual and reconfiguring animation,
 * weapon, abilities, profile and combat stats. When the scene model is found in Awake, a runtime
 * definition built from it takes index 0 and serialized heroes shift up by one. Start waits for
 * the account profile, then opens the selection screen or switches to the saved or starting hero.
 * SwitchTo is the single path that changes the active hero, and F6 cycles through heroes.
 */
using System;
using System.Collections;
using System.Linq;
using Bradaza.Account;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Progression;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Player
{
    /// <summary>
    /// Switches the active visual and combat definition while keeping the player
    /// as one persistent gameplay object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeroRosterController : MonoBehaviour
    {
        [SerializeField] private Transform visualRoot;
        [SerializeField] private HeroDefinition[] heroes = Array.Empty<HeroDefinition>();
        [SerializeField] private int startingHero;
        [SerializeField] private bool showSelectionOnStart = true;

        private AbilityController abilityController;
        private Combatant combatant;
        private HumanoidAnimationDriver animationDriver;
        private PlayerCombatController playerCombat;
        private ProceduralHumanoidRig dwarfRig;
        private GameObject originalDwarf;
        private ActorStats originalDwarfStats;
        private AbilityDefinition[] originalDwarfAbilities = Array.Empty<AbilityDefinition>();
        private Animator originalDwarfAnimator;
        private Transform originalDwarfWeapon;
        private HeroDefinition dwarfHero;
        private GameObject activeVisual;
        /// <summary>
        /// Stays -1 until the first successful SwitchTo, and Update's F6 cycling requires a value
        /// of 0 or more.
        /// </summary>
        private int currentIndex = -1;
        private BradazaProfileR32 profileR32;

        public event Action<HeroDefinition> HeroChanged;
        /// <summary>
        /// Static, so listeners across the scene can react before selection; it is raised only
        /// through PrepareSelectionR7617.
        /// </summary>
        public static event Action<HeroRosterController> PreparingSelectionR7617;

        public void PrepareSelectionR7617() => PreparingSelectionR7617?.Invoke(this);

        public void EnsureHeroR7617(HeroDefinition definition)
        {
            // A null definition, or one without a visual prefab, is ignored. A duplicate HeroId is
            // skipped, and a new hero is appended so existing indices don't move.
            if (definition == null || definition.VisualPrefab == null) { return; }
            if (heroes == null) { heroes = Array.Empty<HeroDefinition>(); }
            foreach (var candidate in heroes)
            {
                if (candidate != null && candidate.HeroId == definition.HeroId) { return; }
            }
            Array.Resize(ref heroes, heroes.Length + 1);
            heroes[heroes.Length - 1] = definition;
        }

        public HeroDefinition CurrentHero => GetHero(currentIndex);
        public int CurrentIndex => currentIndex;
        /// <summary>
        /// Combined index space: with the runtime hero and 3 serialized heroes the count is 4, and
        /// index 2 maps to heroes[1].
        /// </summary>
        public int HeroCount => (dwarfHero != null ? 1 : 0) + heroes.Length;
        public bool IsDwarfActive => currentIndex == 0 && dwarfHero != null;

        private void Awake()
        {
            profileR32 = BradazaProfileR32.Ensure(gameObject);
            abilityController = GetComponent<AbilityController>();
            combatant = GetComponent<Combatant>();
            animationDriver = GetComponent<HumanoidAnimationDriver>();
            playerCombat = GetComponent<PlayerCombatController>();
            dwarfRig = GetComponent<ProceduralHumanoidRig>();
            if (visualRoot == null) visualRoot = transform.Find("VisualRoot");

            if (visualRoot != null)
            {
                // The model is found by child name. If it is missing, no runtime hero is made and
                // index 0 means heroes[0].
                var modelTransform = visualRoot.Find("Dorn_Rigged_Model");
                originalDwarf = modelTransform != null ? modelTransform.gameObject : null;
            }
            originalDwarfStats = combatant != null ? combatant.Stats : null;
            // Captured in Awake, before any switch reconfigures the ability controller, so index 0
            // can restore these abilities.
            originalDwarfAbilities = abilityController != null && abilityController.Abilities != null
                ? abilityController.Abilities.ToArray() : Array.Empty<AbilityDefinition>();
            originalDwarfAnimator = originalDwarf != null ? originalDwarf.GetComponentInChildren<Animator>(true) : null;
            // The rig's weapon is preferred, then a child named WeaponPivot. SwitchTo falls back
            // to the model transform if neither is found.
            originalDwarfWeapon = dwarfRig != null && dwarfRig.Weapon != null
                ? dwarfRig.Weapon
                : originalDwarf != null
                    ? originalDwarf.GetComponentsInChildren<Transform>(true).FirstOrDefault(candidate => candidate.name == "WeaponPivot")
                    : null;

            if (originalDwarf != null && originalDwarfStats != null)
            {
                // This definition is created at runtime and destroyed in OnDestroy.
                dwarfHero = HeroDefinition.CreateRuntime("Dorn", originalDwarfStats.DisplayName,
                    originalDwarfStats, originalDwarfAbilities, new Color(0.94f, 0.57f, 0.16f));
            }
        }

        private IEnumerator Start()
        {
            while (BradazaAccountRuntimeR33.Instance != null && !BradazaAccountRuntimeR33.Instance.IsSceneProfileReadyR37) yield return null;
            int savedHero = profileR32 != null ? profileR32.FindSavedHeroIndex() : -1;
            if (showSelectionOnStart && HeroCount > 0)
            {
                // The selection screen takes over the choice, and Start switches nothing itself.
                HeroSelectionScreen.Open(this, savedHero);
                yield break;
            }
            if (savedHero >= 0)
            {
                SwitchTo(savedHero);
                // SwitchTo can refuse, and then the starting hero is used instead.
                if (currentIndex == savedHero) yield break;
            }
            if (heroes.Length > 0)
            {
                int offset = dwarfHero != null ? 1 : 0;
                // startingHero counts within the serialized list, so the offset skips the runtime
                // slot. For example, startingHero 1 becomes index 2, clamped into range. If there
                // are no serialized heroes, nothing is switched.
                SwitchTo(Mathf.Clamp(startingHero + offset, 0, HeroCount - 1));
            }
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            // Works only when unpaused, with no selection screen open and a hero already active,
            // and wraps around: with 4 heroes, index 3 goes to 0.
            if (Time.timeScale > 0f && HeroSelectionScreen.ActiveScreen == null &&
                keyboard != null && keyboard.f6Key.wasPressedThisFrame && HeroCount > 0 && currentIndex >= 0)
                SwitchTo((currentIndex + 1) % HeroCount);
        }

        private void OnDestroy()
        {
            if (dwarfHero != null) Destroy(dwarfHero);
        }

        public HeroDefinition GetHero(int index)
        {
            if (index < 0) return null;
            if (dwarfHero != null)
            {
                if (index == 0) return dwarfHero;
                index--;
            }
            return index < heroes.Length ? heroes[index] : null;
        }

        public void SwitchTo(int index)
        {
            if (visualRoot == null || index < 0 || index >= HeroCount) return;
            var definition = GetHero(index);
            // The message depends on whether the hero is locked on this map.
            if (!BradazaMobaHeroRulesR763.CanSwitch(this, definition))
            {
                GameSignals.RaiseMessage(BradazaMobaHeroRulesR763.IsLocked(this)
                    ? "Bu haritada kahramanın sabit. Değiştirmek için önce açık dünyaya dön."
                    : "Kahraman seçimi şu anda kullanılamıyor.");
                return;
            }
            // While locked, reselecting the current hero is a no-op, with no rebuild and no health
            // refill.
            if (BradazaMobaHeroRulesR763.IsLocked(this) && currentIndex == index) return;
            bool restoreDwarf = dwarfHero != null && index == 0;
            if (definition == null || (!restoreDwarf && definition.VisualPrefab == null)) return;

            // These hooks run before teardown, while the previous hero is still current.
            profileR32?.BeforeHeroSwitch();
            GetComponent<IBradazaHeroAbilitiesR31>()?.BeforeSwitchR31();

            if (activeVisual != null)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame.
                activeVisual.SetActive(false);
                Destroy(activeVisual);
                activeVisual = null;
            }

            // The scene model is never destroyed, only toggled, and its procedural rig runs only
            // while it is shown.
            if (originalDwarf != null) originalDwarf.SetActive(restoreDwarf);
            if (dwarfRig != null) dwarfRig.enabled = restoreDwarf;

            GameObject visual;
            Animator animator;
            Transform weapon;
            if (restoreDwarf)
            {
                visual = originalDwarf;
                animator = originalDwarfAnimator;
                weapon = originalDwarfWeapon != null ? originalDwarfWeapon : originalDwarf.transform;
            }
            else
            {
                activeVisual = BradazaDragonAppearanceR7620.CreateVisual(definition, visualRoot);
                activeVisual.name = definition.HeroId + "_Visual";
                activeVisual.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                activeVisual.transform.localScale = Vector3.one;
                visual = activeVisual;
                animator = activeVisual.GetComponentInChildren<Animator>(true);
                // Weapon lookup order: a WeaponPivot child, then the humanoid right hand, then the
                // visual root.
                weapon = activeVisual.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(candidate => candidate.name == "WeaponPivot") ??
                    (animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : activeVisual.transform);
            }
            animationDriver?.Configure(animator);
            playerCombat?.Configure(weapon);
            abilityController?.Configure(definition.Abilities);
            profileR32?.ActivateHero(definition.HeroId);
            if (combatant != null && definition.Stats != null)
            {
                // AimPoint is created once at 1.45 height if it is missing. The scene model keeps
                // its own, and each spawned visual gets a new one.
                var aim = visual.transform.Find("AimPoint");
                if (aim == null)
                {
                    var fx = new GameObject("AimPoint");
                    aim = fx.transform;
                    aim.SetParent(visual.transform, false);
                    aim.localPosition = new Vector3(0f, 1.45f, 0f);
                }
                var character = GetComponent<CharacterController>();
                // The CharacterController, if any, is passed as the collider list. The last
                // argument is 2.6 only for ids starting with "R31_", otherwise 0.
                combatant.Configure(definition.Stats, aim, visual, character != null
                    ? new Collider[] { character } : Array.Empty<Collider>(), 3f,
                    definition.HeroId.StartsWith("R31_", StringComparison.Ordinal) ? 2.6f : 0f);
                // Uses the HeroProgression level, or 1 when there is no such component. Health is
                // then refilled on every successful switch.
                combatant.SetHeroLevel(definition.HeroId, GetComponent<HeroProgression>() != null
                    ? GetComponent<HeroProgression>().Level : 1);
                combatant.RestoreFullHealth();
            }
            // Set only after full configuration, so any early return leaves the previous index.
            currentIndex = index;
            HeroChanged?.Invoke(definition);
            GameSignals.RaiseMessage(definition.DisplayName + " aktif. F6 ile kahraman degistir.");
        }
    }
}
