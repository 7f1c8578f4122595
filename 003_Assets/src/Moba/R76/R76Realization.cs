/*
 * Prepares a hero's Animator and idle pose, computes a cached HUD scale and horizontal center from
 * screen size and the chat panel, and restyles the HUD while exploring is active. The static
 * layout helper is the hub: HUD code reads Scale, CenterX and StatusTopPixels from it, and the
 * late-running HUD component binds and unbinds its message panel. That component rescans the scene
 * every half second while the layout is active, hides shortcut nodes, moves status overlays and
 * lets H cycle the combat stance; when the layout turns inactive, is disabled or destroyed, it
 * restores what it recorded. Item sprites are cut from a 3x4 atlas or loaded singly, and cached by
 * id.
 */
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Loot.R36;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>One kit identity, skeleton, materials, weapons, portrait, and summon.</summary>
    [UnityEngine.DisallowMultipleComponent]
    public sealed class BradazaMobaHeroVisualR768 : MonoBehaviour
    {
        public BradazaHeroCardR31 card;

        /// <summary>
        /// Prepare needs this driver, its Animator and its Definition; any of them missing makes it
        /// fail at once.
        /// </summary>
        public BradazaCharacterAnimationsR27 driver;
        public string sourcePath;
        public float height = 2.0f, radius = .38f, aimHeight = 1.6f;
        public string[] preparationNotes = new string[0];
        public bool[] skillEnabled = new bool[5];
        public GameObject preparedSummon;
        /// <summary>
        /// Returns true only once the Animator is running and playing the definition's idle clip;
        /// on failure it returns false with a reason that starts with this object's name.
        /// AlwaysAnimate is set first so the Animator evaluates even off screen while it is being
        /// checked.
        /// </summary>
        public bool Prepare(out string reason)
        {
            reason = null;
            if (driver == null || driver.Animator == null || driver.Definition == null)
            {
                reason = name + ": karakter iskeleti/Animator bağlantısı eksik.";
                return false;
            }

            Animator animator = driver.Animator;
            animator.enabled = true;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Rebind plus a zero-length Update builds the state graph now, so the readiness and
            // HasState checks below see real states in this same call.
            if (!animator.isInitialized)
            {
                animator.Rebind();
                animator.Update(0f);
            }
            if (!driver.ReadyR314)
            {
                reason = name + ": Animator henüz hazır değil.";
                return false;
            }

            string idle = driver.Definition.idleClip;
            // Both checks must pass: the driver must know the clip and layer 0 must hold a state
            // of that name; an idleClip of "Idle" is looked up as the hash of "Base Layer.Idle".
            if (!driver.HasClipR30(idle) ||
                !animator.HasState(0, Animator.StringToHash("Base Layer." + idle)))
            {
                reason = name + ": bekleme klibi bulunamadı: " + idle;
                return false;
            }
            driver.Idle();
            // Culling is relaxed only on success; every failure path leaves the Animator on
            // AlwaysAnimate.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            return true;
        }
    }
    /// <summary>
    /// Layout constants are in reference pixels and are multiplied by Scale wherever they are
    /// placed on screen.
    /// </summary>
    public static class BradazaMobaHudLayoutR7614
    {
        public const float BarWidth = 500f, BarHeight = 116f, Bottom = 18f, EconomyHeightR76206 = 40f;
        public const float PowerHeightR76206 = 28f, PortraitOffsetR76206 = 185f, PortraitHeightR76206 = 94f;
        public const float LeftExtentR76206 = 630f, TargetWidth = 168f, TargetHeight = 220f, TargetGap = 12f;
        /// <summary>
        /// Equals about 1.135.
        /// </summary>
        public const float TargetContentScaleR7630 = 168f / 148f;
        public const float CompactScaleR76191 = 0.9f;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private static readonly Vector3[] chatCorners = new Vector3[4];
        private static RectTransform messagePanel;
        /// <summary>
        /// A frame of -1 matches no real frame count, so the next Scale or CenterX read measures
        /// again.
        /// </summary>
        private static int frame = -1, width, height;
        private static float scale, centerX;

        /// <summary>
        /// Binding a different panel, null included, drops the cached measurement so the chat edge
        /// is taken into account on the next read.
        /// </summary>
        public static void BindMessagePanel(RectTransform panel)
        {
            if (messagePanel != panel)
            {
                messagePanel = panel;
                frame = -1;
            }
        }
        public static Vector2 ProgressOffsetR76207 { get { return new Vector2(-133f, 0f); } }

        public static Vector2 PortraitCenterR76206 { get { return new Vector2(-435f, 112f); } }
        public static float PowerBottomR76206 { get { return PortraitOffsetR76206; } }

        /// <summary>
        /// Index 0 gives (80, 82), 1 gives (116, -28), 2 gives (116, 28), and any other index,
        /// negatives included, gives (98, -82).
        /// </summary>
        public static Vector2 StatOffsetR76206(int index)
        {
            if (index == 0) return new Vector2(80f, 82f);
            if (index == 2) return new Vector2(BarHeight, PowerHeightR76206);
            if (index == 1) return new Vector2(BarHeight, -28f);
            return new Vector2(98f, -82f);
        }
        public static bool Active { get { return BradazaMobaTravelR76.IsExploringR76; } }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, and clears the static
        /// panel and pointer caches so they start empty in each play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetLayout()
        {
            messagePanel = null;
            frame = -1;
            pointerSystem = null;
            pointerData = null;
            pointerHits.Clear();
        }

        /// <summary>
        /// Measures once per frame unless the screen size changes. At 1920x1080 with no chat panel
        /// and HudScale 1: leftClear = 412.8; the candidates are 1, 1483.2 / 1060 ≈ 1.40 and 1032 /
        /// 213 ≈ 4.85, so scale = 0.9 × 1 = 0.9. minimumCenter = 412.8 + 567 = 979.8, maximumCenter
        /// = 1908 − 387 = 1521, so centerX = 979.8.
        /// </summary>
        private static void Measure()
        {
            if (frame == Time.frameCount && width == Screen.width && height == Screen.height) return;
            frame = Time.frameCount;
            width = Screen.width;
            height = Screen.height;
            float leftClear = Screen.width * 0.215f;
            if (messagePanel != null && messagePanel.gameObject.activeInHierarchy)
            {
                messagePanel.GetWorldCorners(chatCorners);
                // The chat panel's right edge is the larger x of its top-right and bottom-right
                // corners, plus the gap.
                leftClear = Mathf.Max(leftClear, Mathf.Max(chatCorners[2].x, chatCorners[3].x) + TargetGap);
            }
            // The reserved left strip never exceeds 55% of the width, however wide the chat panel
            // is.
            leftClear = Mathf.Min(leftClear, Screen.width * 0.55f);
            // HudScale is floored at 0.65 before the width and height limits apply; the result is
            // floored at 0.1.
            scale = Mathf.Max(.1f, CompactScaleR76191 * Mathf.Min(new[] { Mathf.Max(.65f, BradazaHeroUiR31.HudScale), (Screen.width - leftClear - 24f) / 1060f, (Screen.height - 48f) / (PowerBottomR76206 + PowerHeightR76206) }));
            float minimumCenter = leftClear + LeftExtentR76206 * scale;
            float maximumCenter = Screen.width - TargetGap - 430f * scale;
            // When minimumCenter exceeds maximumCenter, the lower bound collapses to
            // maximumCenter, so the right-edge limit wins.
            centerX = Mathf.Clamp(Screen.width * .5f, Mathf.Min(minimumCenter, maximumCenter), maximumCenter);
        }
        public static float Scale { get { Measure(); return scale; } }
        public static float CenterX { get { Measure(); return centerX; } }
        public static float StatusTopPixels
        {
            // At scale 0.9 and height 1080: 219 × 0.9 = 197.1, plus 44 × 1.15 (1080 / 900 = 1.2,
            // clamped) = 50.6, giving about 247.7.
            get { return (PowerBottomR76206 + PowerHeightR76206 + 6f) * Scale + 44f * Mathf.Clamp(Screen.height / 900f, .65f, 1.15f); }
        }

        /// <summary>
        /// With the layout inactive, every point passes. Otherwise it rejects points within the
        /// screen margins and points inside the regions reserved for chat, the screen corners, the
        /// bottom-center strip and the status band.
        /// </summary>
        public static bool WorldLabelVisibleR7617(Vector2 point)
        {
            if (!Active) return true;
            float layoutScale = Scale;
            float x = point.x, y = point.y;
            if (x < 80f || x > Screen.width - 80f || y < 24f || y > Screen.height - 56f) return false;
            if (messagePanel != null && messagePanel.gameObject.activeInHierarchy)
            {
                messagePanel.GetWorldCorners(chatCorners);
                // Only the top-right corner is used: points left of the chat's right edge plus 65
                // and below its top plus 28 are rejected.
                if (x < chatCorners[2].x + 65f && y < chatCorners[2].y + PowerHeightR76206) return false;
            }
            if (x < Screen.width * 0.25f && y > Screen.height * 0.52f) return false;
            if (x > Screen.width * 0.78f && y > Screen.height * 0.68f) return false;
            if (y > Screen.height - 96f && Mathf.Abs(x - Screen.width * 0.5f) < Screen.width * .28f) return false;
            // The status band spans from CenterX − 642 × scale to CenterX + 475 × scale, below
            // StatusTopPixels.
            if (y < StatusTopPixels && x > CenterX - 642f * layoutScale && x < CenterX + 475f * layoutScale) return false;
            return true;
        }

        /// <summary>
        /// The scaler is switched to constant pixel size before its factor is set, so it applies
        /// Scale directly instead of deriving its own factor from the screen size.
        /// </summary>
        public static void ScaleCanvas(Canvas canvas)
        {
            if (canvas == null) return;
            var scaler = canvas.GetComponent<UnityEngine.UI.CanvasScaler>();
            if (scaler != null)
            {
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = Scale;
            }
            canvas.scaleFactor = Scale;
        }

        /// <summary>
        /// The event data is built once per EventSystem and reused; a new one is made only when the
        /// current system changes.
        /// </summary>
        private static UnityEngine.EventSystems.EventSystem pointerSystem;
        private static UnityEngine.EventSystems.PointerEventData pointerData;
        private static readonly System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> pointerHits = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();

        /// <summary>True when the first UI hit at the point is the icon or one of its children.</summary>
        public static bool SkillPointerIsUncovered(UnityEngine.UI.Image icon, UnityEngine.Vector2 screenPoint)
        {
            // An inactive or null icon never counts as uncovered, while a missing EventSystem
            // counts as uncovered. Hits not from a GraphicRaycaster, and hits with no object, are
            // skipped; the first remaining hit decides, and an empty result returns true.
            if (icon == null || !icon.gameObject.activeInHierarchy) return false;
            UnityEngine.EventSystems.EventSystem system = UnityEngine.EventSystems.EventSystem.current;
            if (system == null) return true;
            if (pointerSystem != system || pointerData == null)
            {
                pointerSystem = system;
                pointerData = new UnityEngine.EventSystems.PointerEventData(system);
            }
            pointerData.Reset();
            pointerData.position = screenPoint;
            pointerHits.Clear();
            system.RaycastAll(pointerData, pointerHits);
            foreach (UnityEngine.EventSystems.RaycastResult hit in pointerHits)
            {
                if (!(hit.module is UnityEngine.UI.GraphicRaycaster) || hit.gameObject == null) continue;
                bool free = hit.gameObject.transform == icon.transform ||
                    hit.gameObject.transform.IsChildOf(icon.transform);
                // The hit list is emptied on every exit, so it holds no results between calls.
                pointerHits.Clear();
                return free;
            }
            pointerHits.Clear();
            return true;
        }
    }
    /// <summary>
    /// R76.14 presentation layer. It runs late so it can hide and reposition
    /// HUD parts created earlier, and restores them when the layout is inactive.
    /// </summary>
    [UnityEngine.DisallowMultipleComponent]
    [UnityEngine.DefaultExecutionOrder(3400)]
    public sealed class BradazaMobaHudR7614 : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of anchors, pivot and anchored position, written back by Restore.
        /// </summary>
        private struct RectState
        {
            public Vector2 min, max, pivot, point;
            public RectState(RectTransform r) { min = r.anchorMin; max = r.anchorMax; pivot = r.pivot; point = r.anchoredPosition; }
            public void Restore(RectTransform r) { r.anchorMin = min; r.anchorMax = max; r.pivot = pivot; r.anchoredPosition = point; }
        }
        /// <summary>
        /// created records whether Hide added the CanvasGroup, so Restore removes only groups it
        /// added.
        /// </summary>
        private struct GroupState { public bool created, interactable, blocks; public float alpha; }
        private readonly System.Collections.Generic.Dictionary<UnityEngine.CanvasGroup, GroupState> hidden = new System.Collections.Generic.Dictionary<UnityEngine.CanvasGroup, GroupState>();
        private readonly System.Collections.Generic.Dictionary<RectTransform, RectState> statPanels = new System.Collections.Generic.Dictionary<RectTransform, RectState>();
        /// <summary>
        /// Each status HUD is mapped to the bottom offset it had before the override.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<BradazaStatusHudR40, float> effects = new System.Collections.Generic.Dictionary<BradazaStatusHudR40, float>();
        private readonly System.Collections.Generic.List<BradazaCombatStanceR20> stances = new System.Collections.Generic.List<BradazaCombatStanceR20>();
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> modals = new System.Collections.Generic.List<UnityEngine.GameObject>();
        /// <summary>
        /// applied is true while overrides are in place; nextScan throttles rescans to one every
        /// 0.5 unscaled seconds.
        /// </summary>
        private bool applied;
        private float nextScan;

        /// <summary>
        /// After the first scene loads, creates one persistent holder unless an instance exists,
        /// inactive ones included.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (UnityEngine.Object.FindAnyObjectByType<BradazaMobaHudR7614>(UnityEngine.FindObjectsInactive.Include) != null) return;
            GameObject go = new GameObject("Bradaza_R7614_4v4_HUD");
            DontDestroyOnLoad(go);
            go.AddComponent<BradazaMobaHudR7614>();
        }

        /// <summary>
        /// H advances the first active, enabled stance from Photo to Direct, from Direct to Mouse,
        /// and from any other stance to Photo. It is ignored while paused, while match UI or
        /// pointer suppression blocks input, during hero selection, while a text field is focused
        /// or while a modal is open.
        /// </summary>
        private void Update()
        {
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (BradazaMobaHudLayoutR7614.Active && keyboard != null &&
                keyboard.hKey.wasPressedThisFrame && Time.timeScale > 0f &&
                !BradazaMatchUiR7617.BlocksGameplay && !BradazaPointerUtility.InputSuppressed &&
                Bradaza.Player.HeroSelectionScreen.ActiveScreen == null &&
                !TextEntryFocused() && !ModalOpen())
            {
                foreach (BradazaCombatStanceR20 stance in stances)
                {
                    if (stance != null && stance.isActiveAndEnabled)
                    {
                        BradazaCombatStanceR20.CombatStance current = stance.CurrentStance;
                        stance.SetStance(current == BradazaCombatStanceR20.CombatStance.Photo
                            ? BradazaCombatStanceR20.CombatStance.Direct
                            : current == BradazaCombatStanceR20.CombatStance.Direct
                                ? BradazaCombatStanceR20.CombatStance.Mouse
                                : BradazaCombatStanceR20.CombatStance.Photo);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs at execution order 3400, after lower-order scripts, so hidden groups and moved
        /// panels are re-forced every frame. Turning inactive restores the recorded state once and
        /// skips the rest.
        /// </summary>
        private void LateUpdate()
        {
            if (!BradazaMobaHudLayoutR7614.Active)
            {
                if (applied) Restore();
                return;
            }
            if (!applied || Time.unscaledTime >= nextScan)
            {
                applied = true;
                nextScan = Time.unscaledTime + 0.5f;
                Bind();
            }

            foreach (KeyValuePair<UnityEngine.CanvasGroup, GroupState> item in hidden)
            {
                if (item.Key != null) { item.Key.alpha = 0f; item.Key.interactable = item.Key.blocksRaycasts = false; }
            }
            foreach (KeyValuePair<BradazaStatusHudR40, float> item in effects)
            {
                if (item.Key != null) item.Key.BottomOffsetPixelsR7614 = BradazaMobaHudLayoutR7614.StatusTopPixels;
            }
            foreach (KeyValuePair<RectTransform, RectState> item in statPanels)
            {
                RectTransform rect = item.Key;
                if (rect == null) continue;
                RectTransform parent = rect.parent as RectTransform;
                if (parent == null) continue;
                Canvas canvas = rect.GetComponentInParent<Canvas>();
                // With scale 0.9 and CenterX 979.8, the target is x = 979.8 − 189 = 790.8 and y =
                // 247.7 + 64 ≈ 311.7 screen pixels.
                Vector2 point = new Vector2(BradazaMobaHudLayoutR7614.CenterX - 210f * BradazaMobaHudLayoutR7614.Scale,
                    BradazaMobaHudLayoutR7614.StatusTopPixels + 64f);
                // Overlay canvases convert with a null camera; other render modes use the canvas
                // camera.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, point, cam, out Vector2 local)) continue;
                // Anchoring both corners at the parent's pivot makes anchoredPosition equal the
                // local point; the bottom-center pivot places the panel's bottom edge on that
                // point.
                rect.anchorMin = rect.anchorMax = parent.pivot;
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = local;
            }
        }

        /// <summary>
        /// Stances and modals are rebuilt on each scan, while hidden groups and status offsets only
        /// add new entries, so their first recorded values survive rescans. The chat panel is the
        /// MessageLog of the first active PrototypeHud, or null if there is none, which unbinds it.
        /// </summary>
        private void Bind()
        {
            stances.Clear();
            modals.Clear();
            RectTransform chatPanel = null;
            foreach (PrototypeHud hud in UnityEngine.Object.FindObjectsByType<PrototypeHud>(UnityEngine.FindObjectsInactive.Include))
            {
                // Objects whose scene is not valid and loaded are skipped.
                if (!hud.gameObject.scene.IsValid() || !hud.gameObject.scene.isLoaded) continue;
                if (chatPanel == null && hud.gameObject.activeInHierarchy)
                    chatPanel = hud.transform.Find("MessageLog") as RectTransform;
                Hide(hud.transform.Find("CharacterToggle_R18"));
                Hide(hud.transform.Find("CharacterStrip_R18"));
                var stance = hud.GetComponent<BradazaCombatStanceR20>();
                if (stance != null) { stance.SetHudShortcutHiddenR7614(true); stances.Add(stance); }
            }
            BradazaMobaHudLayoutR7614.BindMessagePanel(chatPanel);
            foreach (BradazaLootUiR36 loot in UnityEngine.Object.FindObjectsByType<BradazaLootUiR36>(UnityEngine.FindObjectsInactive.Include))
            {
                Hide(loot.transform.Find("R36_Loot_UI/ShortcutFrame"));
            }
            foreach (BradazaLootUiR36 loot in UnityEngine.Object.FindObjectsByType<BradazaLootUiR36>(UnityEngine.FindObjectsInactive.Include))
                AddModal(loot.transform.Find("R36_Loot_UI/LootPanel"));
            // This search omits inactive objects, so only active status HUDs get the offset.
            foreach (BradazaStatusHudR40 hud in UnityEngine.Object.FindObjectsByType<BradazaStatusHudR40>())
            {
                if (!effects.ContainsKey(hud)) effects.Add(hud, hud.BottomOffsetPixelsR7614);
            }
            foreach (BradazaMobaPracticeHudR768 prep in UnityEngine.Object.FindObjectsByType<BradazaMobaPracticeHudR768>())
            {
                AddModal(prep.transform.Find("R768_4v4_Antrenman/Hazirlik"));
                AddModal(prep.transform.Find("R768_4v4_Antrenman/Skorlar"));
            }
        }

        /// <summary>
        /// Adds a CanvasGroup if the node has none, then hides the node. Its prior state is
        /// recorded only the first time, so later scans cannot overwrite the originals with the
        /// hidden values.
        /// </summary>
        private void Hide(Transform node)
        {
            if (node == null) return;
            CanvasGroup group = node.GetComponent<CanvasGroup>();
            bool created = group == null;
            if (created) group = node.gameObject.AddComponent<CanvasGroup>();
            if (!hidden.ContainsKey(group))
                hidden.Add(group, new GroupState { created = created, alpha = group.alpha,
                    interactable = group.interactable, blocks = group.blocksRaycasts });
            group.alpha = 0f; group.interactable = group.blocksRaycasts = false;
        }

        private void AddModal(Transform node) { if (node != null) modals.Add(node.gameObject); }
        /// <summary>
        /// True while any recorded loot or practice panel is active in the hierarchy.
        /// </summary>
        private bool ModalOpen()
        {
            foreach (UnityEngine.GameObject modal in modals)
                if (modal != null && modal.activeInHierarchy) return true;
            return false;
        }
        /// <summary>
        /// The TextMeshPro field is looked up by type name, so this compiles without referencing
        /// that type.
        /// </summary>
        private static bool TextEntryFocused()
        {
            UnityEngine.GameObject selected = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            return selected != null && (selected.GetComponent<UnityEngine.UI.InputField>() != null ||
                selected.GetComponent("TMP_InputField") != null);
        }

        /// <summary>
        /// Can be called repeatedly: after the first call the collections are empty, and only the
        /// experience bar call and the panel unbinding run again. Groups added by Hide are
        /// destroyed after their values are put back.
        /// </summary>
        private void Restore()
        {
            BradazaExperienceBarR48.SetMobaPresentationR76207(false, Vector2.zero);
            foreach (KeyValuePair<UnityEngine.CanvasGroup, GroupState> item in hidden)
                if (item.Key != null) { item.Key.alpha = item.Value.alpha; item.Key.interactable = item.Value.interactable;
                    item.Key.blocksRaycasts = item.Value.blocks; if (item.Value.created) Destroy(item.Key); }
            foreach (KeyValuePair<RectTransform, RectState> item in statPanels)
                if (item.Key != null) item.Value.Restore(item.Key);
            foreach (KeyValuePair<BradazaStatusHudR40, float> item in effects)
                if (item.Key != null) item.Key.BottomOffsetPixelsR7614 = item.Value;
            foreach (BradazaCombatStanceR20 stance in stances)
                if (stance != null) stance.SetHudShortcutHiddenR7614(false);
            BradazaMobaHudLayoutR7614.BindMessagePanel(null);
            hidden.Clear(); statPanels.Clear(); effects.Clear(); stances.Clear(); modals.Clear();
            applied = false;
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }

    /// <summary>Item sprites for R76.18.2, cut from a 3x4 atlas or loaded one by one.</summary>
    public static class BradazaMobaItemArtR76182
    {
        /// <summary>
        /// Entry i sits in column i % 3 and row i / 3 of the atlas, with rows counted from the top.
        /// </summary>
        private static readonly string[] atlasIds = { "waraxe", "duelist", "hunterbow", "windquiver",
            "vanguard", "ironamulet", "longbow", "swiftboots", "runestaff", "runiccloak", "bastion", "hunterseal" };
        private static readonly System.Collections.Generic.List<Sprite> created = new System.Collections.Generic.List<Sprite>();
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> cache = new System.Collections.Generic.Dictionary<string, Sprite>();
        private static Texture2D atlas;

        /// <summary>
        /// Atlas ids are cut from the shared texture, and other ids load as single sprites. For
        /// "swiftboots" (index 7) in a 768x1024 atlas, cells are 256x256; column 1 and row 2 give
        /// the rect (256, 256, 256, 256), because texture y counts up from the bottom.
        /// </summary>
        public static Sprite Load(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Sprite sprite;
            if (!cache.TryGetValue(id, out sprite))
            {
                int atlasIndex = System.Array.IndexOf(atlasIds, id);
                if (atlasIndex >= 0)
                {
                    if (atlas == null)
                        atlas = Resources.Load<Texture2D>("BradazaMobaItemsR76217/Equipment12");
                    if (atlas != null)
                    {
                        float cellWidth = atlas.width / 3f, cellHeight = atlas.height / 4f;
                        sprite = Sprite.Create(atlas, new Rect((atlasIndex % 3) * cellWidth,
                            (3 - atlasIndex / 3) * cellHeight, cellWidth, cellHeight),
                            new Vector2(.5f, .5f), 100f);
                        sprite.name = id;
                        // Only sprites made here are tracked, so Reset destroys these and not
                        // sprites loaded from Resources.
                        created.Add(sprite);
                    }
                }
                else sprite = Resources.Load<Sprite>("BradazaMobaItemsR76182/" + id);
                // Null results are cached too, so a missing id logs its warning once and is not
                // loaded again.
                cache[id] = sprite;
                if (sprite == null) UnityEngine.Debug.LogWarning("[BRADAZA R76.18.2] Eşya görseli eksik: " + id);
            }
            return sprite;
        }

        /// <summary>
        /// At subsystem registration, destroys the sprites made here and empties the cache, so the
        /// atlas is loaded again on the next request.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            foreach (Sprite sprite in created) if (sprite != null) UnityEngine.Object.Destroy(sprite);
            created.Clear(); cache.Clear(); atlas = null;
        }
    }
}
