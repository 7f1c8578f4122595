/*
 * Runs a three-way combat stance for the player and the small HUD picker that switches between
 * stances. Ensure attaches the component to the HUD or reuses it there, and Configure caches the
 * player's sibling components, builds the picker once and hooks the player's Damaged event. Each
 * Update first handles picker taps and any player input that should take over. It then runs the
 * Defensive or Aggressive tick; Normal does nothing on its own. The ticks select and attack a
 * target, and Aggressive also steers the motor to a stand-off point, with ownsDestination
 * recording which destinations this component set so that only those get cancelled.
 */
using UnityEngine;
using UnityEngine.UI;
using Bradaza.Combat;
using Bradaza.Player;

namespace Bradaza.Core
{
    // Stance picker: a grounded three-part command cell.
    [DefaultExecutionOrder(250)]
    [DisallowMultipleComponent]
    public sealed class BradazaCombatStanceR20 : MonoBehaviour
    {
        /// <summary>
        /// The underlying values 0, 1 and 2 index stanceSprites and match the order of the loaded
        /// resources; Photo, Direct and Mouse share those same values, so no comparison can tell
        /// them apart from the first three.
        /// </summary>
        public enum CombatStance { Defensive, Normal, Aggressive, Photo = Defensive, Direct = Normal, Mouse = Aggressive }

        /// <summary>
        /// Starts as Normal, so nothing moves or attacks automatically until SetStance picks
        /// another stance.
        /// </summary>
        [SerializeField] private CombatStance stance = CombatStance.Normal;
        [SerializeField] private Combatant player;
        [SerializeField] private AbilityController abilities;
        // Aggressive acquisition is intentionally conservative. The earlier larger
        // radius could include enemies behind terrain; AttackOrder still rejects
        // invalid targets, but a smaller selected target is better UX.
        [SerializeField] private float aggressiveVision = 14f;
        /// <summary>
        /// Maximum flat distance to the current Aggressive target before it is dropped;
        /// AggressiveLeashR7616 can widen it.
        /// </summary>
        [SerializeField] private float aggressiveLeash = 22f;
        /// <summary>
        /// How long a Defensive retaliation target is pursued after a hit; each new valid hit
        /// restarts the window.
        /// </summary>
        [SerializeField] private float defensiveRetaliationSeconds = 8f;

        public CombatStance CurrentStance => stance;
        /// <summary>
        /// Sibling components of the player, fetched again in Configure only when the player
        /// changes; any of them may be null.
        /// </summary>
        private Player.PlayerCombatController combat;
        private Player.PlayerMotor motor;
        private Player.PlayerInputReader input;
        private BradazaCommanderR10 commander;
        private RectTransform root, strip, mainCell;
        /// <summary>
        /// Index 0 is the left option cell and index 1 the right; optionStances holds the stance
        /// each one currently offers.
        /// </summary>
        private readonly RectTransform[] optionCells = new RectTransform[2];
        private Image mainIcon;
        private Outline mainOutline;
        private readonly Image[] optionIcons = new Image[2];
        private readonly Sprite[] stanceSprites = new Sprite[3];
        private readonly CombatStance[] optionStances = new CombatStance[2];
        /// <summary>
        /// automaticTarget is used only by Aggressive and defensiveTarget only by Defensive; both
        /// are cleared when the player or the stance changes.
        /// </summary>
        private Combatant automaticTarget, defensiveTarget;
        /// <summary>
        /// Time.time deadlines: the end of the retaliation window, the next Aggressive scan, and
        /// the end of the manual takeover.
        /// </summary>
        private float defensiveTargetEnds, nextScan, manualOverrideUntil;
        /// <summary>
        /// manualDestination marks a secondary-press move the player is still travelling,
        /// ownsDestination marks a motor destination this component set, and subscribed prevents
        /// adding the Damaged handler twice.
        /// </summary>
        private bool manualDestination, ownsDestination, subscribed, menuOpen;
        private bool hudShortcutHiddenR7614;

        /// <summary>
        /// Hiding or unhiding also closes the drawer. The strip reappears only if the same
        /// readiness test as Update passes, so unhiding while dead or during hero selection keeps
        /// it hidden.
        /// </summary>
        public void SetHudShortcutHiddenR7614(bool hidden)
        {
            if (hudShortcutHiddenR7614 == hidden) return;
            hudShortcutHiddenR7614 = hidden;
            menuOpen = false;
            if (strip != null)
            {
                strip.gameObject.SetActive(
                    !hidden
                    && player != null
                    && player.IsAlive
                    && HeroSelectionScreen.ActiveScreen == null);
            }
            RefreshModeUi();
        }

        /// <summary>
        /// Reuses an existing component on the HUD object, so repeated calls reconfigure it instead
        /// of stacking copies; the HUD transform becomes the picker's root.
        /// </summary>
        public static BradazaCombatStanceR20 Ensure(
            PrototypeHud owner, Combatant actor, AbilityController skillController)
        {
            var runtime = owner.GetComponent<BradazaCombatStanceR20>();
            if (runtime == null) runtime = owner.gameObject.AddComponent<BradazaCombatStanceR20>();
            runtime.Configure(owner.transform as RectTransform, actor, skillController);
            return runtime;
        }
        private void Configure(
            RectTransform canvasRoot, Combatant actor, AbilityController skillController)
        {
            // Unsubscribe acts on whatever player currently holds, so it must run before the field
            // is replaced or the handler would stay on the old actor.
            if (player != actor)
            {
                Unsubscribe();
                player = actor;
                combat = player != null ? player.GetComponent<Player.PlayerCombatController>() : null;
                motor = player != null ? player.GetComponent<Player.PlayerMotor>() : null;
                input = player != null ? player.GetComponent<Player.PlayerInputReader>() : null;
                commander = player != null ? player.GetComponent<BradazaCommanderR10>() : null;
                automaticTarget = null; defensiveTarget = null;
            }
            abilities = skillController; root = canvasRoot;
            // The UI is built only once; if root was null at that point, BuildUi returns early and
            // a later Configure builds it.
            if (strip == null) BuildUi();
            Subscribe(); RefreshModeUi();
        }
        /// <summary>
        /// Disabling or destroying also cancels any destination this component placed, so the hero
        /// is not left walking toward it.
        /// </summary>
        private void OnEnable() => Subscribe();
        private void OnDisable() { Unsubscribe(); ReleaseAutomaticMovement(); }
        private void OnDestroy() { Unsubscribe(); ReleaseAutomaticMovement(); }
        private void Subscribe()
        {
            // Does nothing without a player or when already hooked, so Configure and OnEnable can
            // both call it.
            if (subscribed || player == null) return;
            player.Damaged += OnPlayerDamaged; subscribed = true;
        }
        private void Unsubscribe()
        {
            if (!subscribed || player == null) return;
            player.Damaged -= OnPlayerDamaged; subscribed = false;
        }
        private void Update()
        {
            bool ready = player != null && player.IsAlive && HeroSelectionScreen.ActiveScreen == null;
            bool stripAvailable = ready && !hudShortcutHiddenR7614;
            if (strip != null && strip.gameObject.activeSelf != stripAvailable) strip.gameObject.SetActive(stripAvailable);
            // Without a living player or a combat controller, an open drawer is closed and all
            // automatic behaviour is skipped.
            if (!ready || combat == null) { if (menuOpen) { menuOpen = false; RefreshModeUi(); } return; }
            // Another HUD panel has opened over this point. Stop before the picker
            // can reinterpret the same release as a hidden-world or bottom-bar tap.
            if (BradazaPointerUtility.InputSuppressed) return;
            // A press taken by the picker ends the frame here, so it is never also treated as a
            // world command.
            if (HandleModePointerClick()) return;
            if (menuOpen && BradazaPointerUtility.SecondaryPressed) { menuOpen = false; RefreshModeUi(); }
            // A direct command belongs to the order executor, even recommended mode.
            if (combat.HasAttackOrderR3115) { ownsDestination = false; automaticTarget = null; return; }
            // Normal only cancels movement this component set earlier.
            if (stance == CombatStance.Normal) { ReleaseAutomaticMovement(); return; }
            // Player input wins over either automatic stance while the takeover window is open.
            if (HandleManualOverride()) return;
            // While the player cannot act, or an ability is casting or aiming, automatic movement
            // is dropped so it does not compete with the ability.
            if (!player.CanAct || (abilities != null && (abilities.IsCasting || abilities.IsTargeting)))
            { ReleaseAutomaticMovement(); return; }
            if (stance == CombatStance.Defensive) TickDefensive(); else TickAggressive();
        }
        private bool HandleModePointerClick()
        {
            // A hidden shortcut is not a hit target. Leave the world press for
            // bottom-bar, minimap, or command handling instead of opening a
            // zero-area picker in the middle of the screen.
            if (hudShortcutHiddenR7614) return false;
            if (!BradazaPointerUtility.PrimaryPressed) return false;
            var position = BradazaPointerUtility.PrimaryPosition;
            // Overlay canvases pass a null camera, as RectTransformUtility expects; other render
            // modes use the canvas world camera.
            var canvas = GetComponent<Canvas>();
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            // A press on the main cell toggles the drawer.
            if (mainCell != null &&
                RectTransformUtility.RectangleContainsScreenPoint(mainCell, position, camera))
            { menuOpen = !menuOpen; RefreshModeUi(); return true; }
            if (menuOpen)
            {
                for (int i = 0; i < optionCells.Length; i++)
                {
                    var cell = optionCells[i];
                    if (cell == null ||
                        !RectTransformUtility.RectangleContainsScreenPoint(cell, position, camera)) continue;
                    // Picking an option closes the drawer, and SetStance redraws the cells.
                    menuOpen = false; SetStance(optionStances[i]); return true;
                }
                // Outside clicks close the drawer cleanly instead of ordering a move.
                menuOpen = false; RefreshModeUi();
            }
            // An outside press that only closed the drawer still returns false, so the rest of
            // Update runs this frame.
            return false;
        }
        /// <summary>
        /// Returns true while the player keeps control, which makes Update skip the automatic tick.
        /// The checks run in order: stick movement, secondary press, an unfinished manual
        /// destination, a world primary press, and finally the remaining window.
        /// </summary>
        private bool HandleManualOverride()
        {
            // Circle-to-move intentionally overrides every advanced mode for 0.35 seconds.
            if (input != null && input.Move.sqrMagnitude > 0.01f)
            {
                manualDestination = false;
                ReleaseAutomaticMovement();
                manualOverrideUntil = Time.time + 0.35f;
                return true;
            }
            if (BradazaPointerUtility.SecondaryPressed)
            {
                ownsDestination = false;
                manualDestination = true;
                manualOverrideUntil = Time.time + 0.35f;
                return true;
            }
            if (manualDestination)
            {
                // The player owns the travel from this command forward. Return
                // control as soon as the marker reaches its destination; otherwise
                // the selected mode's enemy scan can immediately override it.
                if (motor != null && motor.HasDestination)
                    return true;
                // Arrival starts the usual 0.35 second grace before the stance resumes.
                manualDestination = false;
                manualOverrideUntil = Time.time + 0.35f;
            }
            // Ordinary terrain clicks are also a deliberate takeover.
            if (BradazaPointerUtility.PrimaryPressed &&
                BradazaPointerUtility.TryGetPointer(out var pointer) && !BradazaPointerUtility.IsOverUi(pointer))
            { ReleaseAutomaticMovement(); manualOverrideUntil = Time.time + 0.8f; return true; }
            // Example: a terrain click at Time.time 20 keeps this returning true until 20.8.
            return Time.time < manualOverrideUntil;
        }
        /// <summary>
        /// Defensive never moves. It releases any destination, then retaliates only against the
        /// last valid attacker until the window ends, attacking within range plus 0.15 and
        /// otherwise turning toward them.
        /// </summary>
        private void TickDefensive()
        {
            ReleaseAutomaticMovement();
            if (!IsValidTarget(defensiveTarget) || Time.time >= defensiveTargetEnds)
            { defensiveTarget = null; return; }
            // The selection is changed only when it differs, so the selection call is not repeated
            // every frame.
            var selectable = FindSelectable(defensiveTarget);
            if (selectable != null && combat.SelectedTarget != selectable)
                combat.SelectTarget(selectable);
            // Use the body's actual attack limit.
            if (BradazaCombatGeometry.FlatDistanceToBody(player.transform.position, defensiveTarget) <=
                EffectiveAttackRange + 0.15f)
                combat.TryAttackTarget(defensiveTarget);
            else Face(defensiveTarget.transform.position);
        }
        /// <summary>
        /// Keeps the current target until it becomes invalid or leaves the leash.
        /// </summary>
        private void TickAggressive()
        {
            if (!IsValidTarget(automaticTarget) ||
                BradazaCombatGeometry.FlatDistanceToBody(player.transform.position, automaticTarget) > AggressiveLeashR7616)
                automaticTarget = null;
            // A failed scan at Time.time 5 means the next scan waits until 5.22.
            if (automaticTarget == null && Time.time >= nextScan)
            { nextScan = Time.time + 0.22f; automaticTarget = AcquireNearestEnemy(); }
            if (automaticTarget == null) { ReleaseAutomaticMovement(); return; }
            var selectable = FindSelectable(automaticTarget);
            if (selectable != null && combat.SelectedTarget != selectable)
                combat.SelectTarget(selectable);
            // Within range plus 0.15 margin it stops moving and attacks.
            if (BradazaCombatGeometry.FlatDistanceToBody(player.transform.position, automaticTarget) <=
                EffectiveAttackRange + 0.15f)
            { ReleaseAutomaticMovement(); combat.TryAttackTarget(automaticTarget); return; }
            if (motor == null) return;
            var toTarget = automaticTarget.transform.position - player.transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.001f) return;
            // Uses 0.45 as the body radius when the target has no ICombatBodyRadius.
            float targetBody = automaticTarget.GetComponent<ICombatBodyRadius>()?.CombatBodyRadius ?? 0.45f;
            // Path only until the shot is legal. Continuing to the target center
            // lets two combatants occupy the same coordinates.
            float stand = targetBody + Mathf.Max(0.6f, EffectiveAttackRange * 0.78f);
            // Example: body 0.45 and range 2 give stand 0.45 + max(0.6, 1.56) = 2.01, so the
            // destination is 2.01 short of the target centre on the line from the player, kept at
            // the player's height.
            var destination = automaticTarget.transform.position - toTarget.normalized * stand;
            destination.y = player.transform.position.y;
            motor.SetCombatDestination(destination);
            // Marks the destination as ours so a later release can cancel it.
            ownsDestination = true;
        }
        /// <summary>
        /// The current selection is kept if it is a valid enemy within the leash. Otherwise every
        /// Targetable in the scene is checked, and the nearest valid, visible enemy within vision
        /// wins; because the comparison uses &lt;=, a later candidate at equal distance replaces an
        /// earlier one.
        /// </summary>
        private Combatant AcquireNearestEnemy()
        {
            var selected = combat.SelectedTarget != null ? combat.SelectedTarget.Combatant : null;
            if (IsValidTarget(selected) &&
                BradazaCombatGeometry.FlatDistanceToBody(player.transform.position, selected) <= AggressiveLeashR7616)
                return selected;
            Combatant best = null; float bestDistance = AggressiveVisionR7616;
            foreach (var targetable in FindObjectsByType<Targetable>())
            {
                var candidate = targetable != null ? targetable.Combatant : null;
                if (!IsValidTarget(candidate) || !HasLineOfSight(candidate)) continue;
                float distance = BradazaCombatGeometry.FlatDistanceToBody(player.transform.position, candidate);
                if (distance <= bestDistance) { bestDistance = distance; best = candidate; }
            }
            return best;
        }
        /// <summary>
        /// Valid means an enemy under BradazaTargetingR3115.Enemy that BradazaAirRulesR37.CanBasic
        /// also allows; this is used for every target path in the stance logic.
        /// </summary>
        private bool IsValidTarget(Combatant candidate) =>
            BradazaTargetingR3115.Enemy(player, candidate) && BradazaAirRulesR37.CanBasic(player, candidate);

        // Aggressive is the useful mode: the player can walk, cast, and inspect
        // while the mode keeps pressing. Acquire the real equipped-weapon
        // engagement envelope and permit a wider pursuit leash.
        private float AggressiveVisionR7616 =>
            !BradazaHeroCombatTuningR7616.Active(player)
                ? aggressiveVision
                : Mathf.Max(aggressiveVision, EffectiveAttackRange + 2f);
        /// <summary>
        /// Example: leash 22 and range 15 give max(22, 23) = 23 when tuning is active; vision 14
        /// becomes max(14, 17) = 17.
        /// </summary>
        private float AggressiveLeashR7616 =>
            !BradazaHeroCombatTuningR7616.Active(player)
                ? aggressiveLeash
                : Mathf.Max(aggressiveLeash, EffectiveAttackRange + 8f);
        /// <summary>
        /// Prefers the combat controller's basic range and falls back to the combatant's
        /// AttackRange.
        /// </summary>
        private float EffectiveAttackRange => combat != null ? combat.BasicRangeR3115 : player.AttackRange;

        /// <summary>
        /// Checks the combatant itself first, then its children, including inactive ones.
        /// </summary>
        private static Targetable FindSelectable(Combatant candidate)
        {
            if (candidate == null) return null;
            var direct = candidate.GetComponent<Targetable>();
            return direct != null ? direct : candidate.GetComponentInChildren<Targetable>(true);
        }

        /// <summary>
        /// Casts from aim point to aim point on all layers, ignoring triggers. Any hit whose
        /// parents hold no Combatant, or hold some other one, blocks sight. Nearly coincident aim
        /// points count as visible.
        /// </summary>
        private bool HasLineOfSight(Combatant candidate)
        {
            var to = candidate.AimPoint - player.AimPoint;
            if (to.sqrMagnitude < 0.001f) return true;
            var hits = Physics.RaycastAll(player.AimPoint, to.normalized, to.magnitude, ~0,
                QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                var owner = hit.collider.GetComponentInParent<Combatant>();
                if (owner != player && owner != candidate) return false;
            }
            return true;
        }
        /// <summary>
        /// Acts only in Defensive and only when the source resolves to a valid enemy. The latest
        /// hit replaces the target and restarts the window.
        /// </summary>
        private void OnPlayerDamaged(Combatant victim, DamageInfo damage)
        {
            if (stance != CombatStance.Defensive || damage.Source == null) return;
            var source = damage.Source.GetComponentInParent<Combatant>();
            if (!IsValidTarget(source)) return;
            defensiveTarget = source;
            defensiveTargetEnds = Time.time + defensiveRetaliationSeconds;
            var selectable = FindSelectable(source);
            if (selectable != null) combat?.SelectTarget(selectable);
        }
        /// <summary>
        /// Choosing the current stance again keeps targets and movement, but still closes the
        /// drawer, redraws it and repeats the message.
        /// </summary>
        public void SetStance(CombatStance newStance)
        {
            menuOpen = false;
            if (stance != newStance)
            { ReleaseAutomaticMovement(); automaticTarget = null; defensiveTarget = null; manualDestination = false; stance = newStance; }
            RefreshModeUi();
            string message = stance == CombatStance.Defensive
                ? "SAVUNMA MODU: Yerini korur; saldiri gelirse karsilik verir."
                : stance == CombatStance.Aggressive
                    ? $"SALDIRI MODU: {AggressiveVisionR7616:0.#} metre içindeki görünen düşmana gider ve saldırır."
                    : "NORMAL MOD: Hareket ve hedef komutlari tamamen oyuncudadir.";
            GameSignals.RaiseMessage(message);
        }
        /// <summary>
        /// Cancels only a destination this component set, so moves the player ordered survive.
        /// </summary>
        private void ReleaseAutomaticMovement()
        {
            if (ownsDestination && motor != null) motor.CancelDestination();
            ownsDestination = false;
        }
        /// <summary>
        /// Turns on the horizontal plane by slerping 12 × deltaTime of the way each frame, about a
        /// fifth of the remaining angle at 60 fps.
        /// </summary>
        private void Face(Vector3 point)
        {
            var direction = point - player.transform.position; direction.y = 0f;
            if (direction.sqrMagnitude > 0.001f)
                player.transform.rotation = Quaternion.Slerp(
                    player.transform.rotation, Quaternion.LookRotation(direction.normalized, Vector3.up),
                    12f * Time.deltaTime);
        }

        // ---- Command cell ------------------------------------------------
        private void BuildUi()
        {
            // Without a canvas root nothing is built and mainCell stays null, so RefreshModeUi
            // does nothing.
            if (root == null) return;
            // A transparent, non-raycast strip 264 by 70 sits 590 left of bottom centre. Three
            // 70-wide cells at x 11, 97 and 183 fill it with 16-unit gaps.
            strip = AnchoredBox("CombatModePicker_R21", root, new Vector2(-590f, 34f), new Vector2(264f, 70f), Color.clear, false);
            string[] resources = { "BradazaHudR18/StatArmor", "BradazaHudR18/StatBalanced", "BradazaHudR18/StatAttack" };
            // A missing sprite loads as null, and RefreshModeUi then tints that icon gold.
            for (int i = 0; i < 3; i++) stanceSprites[i] = Resources.Load<Sprite>(resources[i]);
            mainCell = BuildModeCell("MainMode", strip, 97f, out mainIcon, out mainOutline);
            optionCells[0] = BuildModeCell("LeftMode", strip, 11f, out optionIcons[0], out _);
            optionCells[1] = BuildModeCell("RightMode", strip, 183f, out optionIcons[1], out _);
            menuOpen = false; RefreshModeUi();
        }
        private static readonly Color CellColor = new Color(0.058f, 0.052f, 0.043f, 0.98f);
        private static readonly Color SelectedColor = new Color(0.12f, 0.105f, 0.067f, 0.99f);
        private static readonly Color Gold = new Color(0.92f, 0.77f, 0.46f, 1f);
        /// <summary>
        /// Cells receive raycasts and their icons do not; the outline returned here is later
        /// recoloured gold only for the main cell.
        /// </summary>
        private RectTransform BuildModeCell(string name, RectTransform parent, float x, out Image icon, out Outline outline)
        {
            var cell = Box(name, parent, x, 0f, 70f, 70f, CellColor, true);
            outline = cell.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.34f, 0.27f, 0.16f, 0.92f);
            outline.effectDistance = new Vector2(2f, -2f);
            var iconBox = Box("Icon", cell, 8f, 8f, 54f, 54f, Color.white, false);
            icon = iconBox.GetComponent<Image>(); icon.preserveAspect = true;
            return cell;
        }
        /// <summary>
        /// The main cell shows the current stance. The option cells show the other two stances in
        /// fixed Defensive, Normal, Aggressive order and are active only while the drawer is open.
        /// </summary>
        private void RefreshModeUi()
        {
            if (mainCell == null || mainIcon == null) return;
            mainCell.name = "MainMode_" + stance;
            mainCell.GetComponent<Image>().color = SelectedColor;
            mainIcon.sprite = stanceSprites[(int)stance];
            mainIcon.color = mainIcon.sprite != null ? Color.white : Gold;
            if (mainOutline != null) mainOutline.effectColor = Gold;
            if (stance == CombatStance.Defensive)
            { optionStances[0] = CombatStance.Normal; optionStances[1] = CombatStance.Aggressive; }
            else if (stance == CombatStance.Aggressive)
            { optionStances[0] = CombatStance.Defensive; optionStances[1] = CombatStance.Normal; }
            else
            { optionStances[0] = CombatStance.Defensive; optionStances[1] = CombatStance.Aggressive; }
            for (int i = 0; i < optionCells.Length; i++)
            {
                if (optionCells[i] == null) continue;
                // Names carry the offered stance, for example LeftMode_Defensive.
                optionCells[i].name = (i == 0 ? "LeftMode_" : "RightMode_") + optionStances[i];
                optionIcons[i].sprite = stanceSprites[(int)optionStances[i]];
                optionIcons[i].color = optionIcons[i].sprite != null ? Color.white : Gold;
                optionCells[i].gameObject.SetActive(menuOpen);
            }
        }

        // Bottom-center anchored box: pivot at its bottom-left corner, growing upward.
        private RectTransform AnchoredBox(string name, RectTransform parent, Vector2 position, Vector2 size, Color color, bool raycast)
        {
            // Copies the parent's layer so the box renders with the rest of the HUD.
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = parent.gameObject.layer };
            var rect = go.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, 0f); rect.pivot = Vector2.zero;
            rect.anchoredPosition = position; rect.sizeDelta = size;
            var image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = raycast; return rect;
        }

        // Canvas (top-left) box: y is measured down from the top edge.
        private RectTransform Box(string name, RectTransform parent, float x, float y, float w, float h, Color color, bool raycast)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = parent.gameObject.layer };
            var rect = go.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            // y is negated because the pivot is at the top-left and positive y would move the box
            // upward.
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
            var image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = raycast; return rect;
        }
    }
}
