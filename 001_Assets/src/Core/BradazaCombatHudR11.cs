/*
 * Builds and drives the player's combat HUD on the PrototypeHud object: a small "C" toggle with a
 * hidden three-cell stat strip, a badge that follows the hero's head showing level and health, and
 * a health label shown while the pointer is over the player. Ensure is the entry point. It
 * attaches or reuses the component, assigns the player references, rebuilds the layout if it is
 * missing, then binds the button and registers the tooltip and stance helpers. After that, each
 * LateUpdate reads pointer suppression and the keyboard, refreshes the strip while it is open, and
 * repositions both world-anchored labels. The Box, AnchoredBox and Label helpers share the font
 * field, so it must be loaded before any label is created.
 */
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.Core
{
    /// <summary>
    /// Oyuncu kimligini gorunur tutan kompakt karakter bandi ve kafa ustu seviye/can rozeti.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaCombatHudR11 : MonoBehaviour
    {
        /// <summary>
        /// Used for the toggle button letter and the overhead level text.
        /// </summary>
        private static readonly Color Gold = new Color(0.87f, 0.74f, 0.49f);
        private static readonly Color PanelColor = new Color(0.035f, 0.031f, 0.026f, 0.96f);
        private static readonly Color CellColor = new Color(0.075f, 0.064f, 0.048f, 0.96f);
        /// <summary>
        /// Recomputed on every read from whether BradazaLocalPracticeR765 contains the bound
        /// player.
        /// </summary>
        public bool HideOverheadLevelR76210 => BradazaLocalPracticeR765.Contains(player);
        /// <summary>
        /// These serialized references survive scene saves; EnsureCompactLayout discards and
        /// rebuilds the layout ones when they do not match the expected names.
        /// </summary>
        [SerializeField] private Combatant player;
        [SerializeField] private HeroProgression progression;
        [SerializeField] private AbilityController abilities;
        [SerializeField] private RectTransform panel;
        [SerializeField] private RectTransform overhead;
        [SerializeField] private Button openButton;
        [SerializeField] private Image healthFill;
        [SerializeField] private Text healthValue;
        [SerializeField] private Text overheadLevel;
        [SerializeField] private Text[] compactValues;
        [SerializeField] private Text hoverHealth;
        /// <summary>
        /// When a roster exists but has no current hero, the overhead badge is hidden.
        /// </summary>
        private HeroRosterController roster;
        /// <summary>
        /// The cached head bone is valid only for lastVisual; a different visual root forces a new
        /// search.
        /// </summary>
        private Transform head;
        private Transform lastVisual;
        /// <summary>
        /// Caches the health bar lookup so GetComponentInChildren runs only when the hovered actor
        /// changes.
        /// </summary>
        private Combatant hoveredActor;
        private WorldHealthBar hoveredBar;
        /// <summary>
        /// Label reads this field, so it must be loaded before any label is built;
        /// BuildCompactLayout and EnsureHoverLabel both load it.
        /// </summary>
        private Font font;

        public static BradazaCombatHudR11 Ensure(PrototypeHud owner, Combatant actor,
            HeroProgression levels, AbilityController skills)
        {
            // Reusing an existing component makes repeated Ensure calls safe; each call only
            // reassigns the references and re-runs the idempotent setup.
            var hud = owner.GetComponent<BradazaCombatHudR11>();
            if (hud == null) { hud = owner.gameObject.AddComponent<BradazaCombatHudR11>(); }
            hud.player = actor; hud.progression = levels; hud.abilities = skills;
            // Left null when there is no actor, so the roster check in UpdateOverhead is skipped.
            hud.roster = actor != null ? actor.GetComponent<HeroRosterController>() : null;
            // PrototypeHud acilista eski tam genis hero panelini biraz sonra actif
            // yapabiliyordu. R11 bu paneli devre disi tutar; aciklayici icerik artik
            // R17 hedefli tooltiplerinde gosterilir.
            var legacyPanel = owner.transform.Find("HeroPanel");
            if (legacyPanel != null) { legacyPanel.gameObject.SetActive(false); }
            // The layout must exist before ApplyOverheadLayout styles overheadLevel and before
            // Bind hooks openButton.
            hud.EnsureCompactLayout();
            hud.ApplyOverheadLayout();
            hud.EnsureHoverLabel();
            // When AddComponent enables the component at once, OnEnable runs before the references
            // are assigned, so Bind is called again here with real values.
            hud.Bind();
            BradazaAbilityTooltipR17.Ensure(owner, levels, skills);
            BradazaCombatStanceR20.Ensure(owner, actor, skills);
            return hud;
        }

        /// <summary>
        /// Re-applies the overhead style on every enable because a saved scene may carry a badge
        /// with different sizes or fonts.
        /// </summary>
        private void OnEnable() { Bind(); ApplyOverheadLayout(); }

        private void Bind()
        {
            if (openButton != null)
            {
                // Removing first keeps one listener across repeated Bind calls; two listeners
                // would toggle twice per click and leave the strip unchanged.
                openButton.onClick.RemoveListener(Toggle);
                openButton.onClick.AddListener(Toggle);
            }
            if (player != null) { roster = player.GetComponent<HeroRosterController>(); }
        }

        private void EnsureCompactLayout()
        {
            // A serialized layout counts only if the strip and toggle carry their exact names and
            // there are three value cells; anything else is rebuilt.
            bool valid = panel != null && panel.name == "CharacterStrip_R18"
                && openButton != null && openButton.name == "CharacterToggle_R18"
                && compactValues != null && compactValues.Length == 3;
            if (valid) { return; }

            // Serialized eski referanslar ayni objeyi de gosterebilir. Once incele,
            // sonra hepsini temizle; aksi halde yarim kalan bir R17 sahnede kalirdi.
            Retire(panel != null ? panel.gameObject : null);
            Retire(openButton != null ? openButton.gameObject : null);
            // The overhead badge is retired together with the strip so the rebuilt layout does not
            // sit next to an older badge.
            Retire(overhead != null ? overhead.gameObject : null);
            // Every layout reference is cleared so that none of them points at an object scheduled
            // for destruction.
            panel = null; openButton = null; overhead = null;
            healthFill = null; healthValue = null; overheadLevel = null;
            compactValues = null;
            BuildCompactLayout();
        }

        private static void Retire(GameObject node)
        {
            if (node == null) { return; }
            // Destroy takes effect only at the end of the frame, so deactivating first hides the
            // node at once.
            node.SetActive(false);
            Destroy(node);
        }

        private void Toggle()
        {
            // Clicks and the C key are ignored while pointer input is suppressed.
            if (panel == null || BradazaPointerUtility.InputSuppressed) { return; }
            panel.gameObject.SetActive(!panel.gameObject.activeSelf);
            // Refreshing right after opening fills the cells in the same frame instead of showing
            // the "-" placeholders.
            if (panel.gameObject.activeSelf) { RefreshStats(); }
        }

        private void Close()
        {
            if (panel != null) { panel.gameObject.SetActive(false); }
        }

        private void OnDisable()
        {
            if (hoverHealth != null) { hoverHealth.gameObject.SetActive(false); }
        }

        private void LateUpdate()
        {
            // Without a player or a strip nothing is updated, and the badge and hover label stay
            // in their last state.
            if (player == null || panel == null) { return; }
            bool suppressed = BradazaPointerUtility.InputSuppressed;
            // While suppressed, the toggle is hidden and the strip is force-closed below.
            if (openButton != null) { openButton.gameObject.SetActive(!suppressed); }
            if (suppressed) { Close(); }
            Keyboard keyboard = Keyboard.current;
            if (!suppressed && keyboard != null)
            {
                // Ayni anda hem C basmayi hem odaklanti iptalini ayni kareden okuyup
                // hem hero panelini ac hem de skill targeting'i iptal etmeyelim;
                // gec etkilenen oyun sistemi bundan sonrasini kendi bastirsin.
                if (keyboard.cKey.wasPressedThisFrame) { Toggle(); }
                // Escape closes the strip only when no ability is targeting, so a press during
                // targeting is left to the ability system.
                if (keyboard.escapeKey.wasPressedThisFrame
                    && (abilities == null || !abilities.IsTargeting))
                {
                    Close();
                }
            }
            // Stats are recomputed every frame while the strip is open, so buffs show up live.
            if (panel.gameObject.activeSelf) { RefreshStats(); }
            UpdateOverhead(!suppressed);
            UpdateHoverHealth(!suppressed);
        }

        private void RefreshStats()
        {
            // The three-cell check matches the fixed length of the baseline and current arrays
            // below.
            if (player == null || player.Stats == null || compactValues == null || compactValues.Length != 3) { return; }
            float baseRange = player.AttackRange;
            var commander = player.GetComponent<BradazaCommanderR10>();
            // An active commander without a sword shows a fixed range of 19 instead of the
            // combatant's attack range.
            if (commander != null && commander.IsActive && !commander.SwordEquipped) { baseRange = 19f; }
            float[] baseline = { player.BaseAttackDamage, player.BaseArmor, baseRange };
            // Range uses the same value for baseline and current, and the loop also skips index 2,
            // so range never shows a percentage.
            float[] current = { player.AttackDamage, player.Armor, baseRange };
            for (int i = 0; i < compactValues.Length; i++)
            {
                // Example: base damage 40 and current damage 50 give (50/40 - 1) * 100 = 25, shown
                // as "50  (+25%)" in green. A baseline at or near zero yields no bonus, which
                // avoids dividing by zero.
                float bonus = i < 2 && baseline[i] > 0.001f ? (((current[i] / baseline[i]) - 1f) * 100f) : 0f;
                string value = current[i].ToString("0.#");
                // Bonuses under 0.05 percent in size add no suffix; the sign format always prints
                // + or -.
                compactValues[i].text = value + (Mathf.Abs(bonus) >= 0.05f ? $"  <size=14>({bonus:+0.#;-0.#}%)</size>" : string.Empty);
                // Green for a gain, orange-red for a loss, white when the value is unchanged.
                compactValues[i].color = bonus > 0.05f ? new Color(0.40f, 1f, 0.52f) : bonus < -0.05f ? new Color(1f, 0.45f, 0.3f) : Color.white;
            }
        }

        private void BuildCompactLayout()
        {
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var parent = transform as RectTransform;

            // Portre paneline birleştirilmiş küçük yan açma düğmesi: ayrı pill veya tam genişlik bandı hidden menü gibi görünmüyordu.
            openButton = AnchoredButton("CharacterToggle_R18", parent,
                "C", new Vector2(326f, 28f), new Vector2(44f, 82f));
            panel = AnchoredBox("CharacterStrip_R18", parent,
                new Vector2(374f, 28f), new Vector2(264f, 82f), PanelColor);
            var frame = panel.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(0.52f, 0.39f, 0.22f, 1f);
            frame.effectDistance = new Vector2(2f, -2f);
            compactValues = new Text[3];
            for (int index = 0; index < 3; index++)
            {
                // Cells start at x 6, 92 and 178; at 80 wide, the last ends at 258, inside the
                // 264-wide strip.
                float x = 6f + index * 86f;
                var cell = Box("StatCell_" + index, panel, x, 6f, 80f, 70f, CellColor,
                    blockRaycasts: false);
                var cellFrame = cell.gameObject.AddComponent<Outline>();
                cellFrame.effectColor = new Color(0.32f, 0.25f, 0.14f, 0.8f);
                cellFrame.effectDistance = new Vector2(1f, -1f);
                BuildStatIcon(cell, index);
                compactValues[index] = Label("Value", cell, "-", 2f, 42f, 76f, 26f, 20, Color.white, true);
                compactValues[index].alignment = TextAnchor.MiddleCenter;
            }
            // The strip starts closed; only Toggle opens it.
            panel.gameObject.SetActive(false);

            // A center anchor and pivot let UpdateOverhead place the badge's middle at the
            // projected head point.
            overhead = Box("PlayerOverhead_R11", parent, 0f, 0f, 180f, 90f, Color.clear, blockRaycasts: false);
            overhead.anchorMin = overhead.anchorMax = overhead.pivot = new Vector2(0.5f, 0.5f);
            overheadLevel = Label("Level", overhead, "SV 1", 0f, 0f, 180f, 36f, 27, Gold, true);
            overheadLevel.alignment = TextAnchor.MiddleCenter;
            var bar = Box("HealthBack", overhead, 10f, 38f, 160f, 13f,
                new Color(0.025f, 0.035f, 0.025f, 0.95f), blockRaycasts: false);
            var barFrame = bar.gameObject.AddComponent<Outline>();
            barFrame.effectColor = new Color(0.18f, 0.15f, 0.09f, 1f);
            barFrame.effectDistance = new Vector2(1f, -1f);
            // The fill sits 2 units inside the 160x13 back plate, so 156x9 leaves an even border.
            healthFill = Box("HealthFill", bar, 2f, 2f, 156f, 9f,
                BradazaStatRulesR11.HealthColor(1f), blockRaycasts: false).GetComponent<Image>();
            var whiteTexture = Texture2D.whiteTexture;
            healthFill.sprite = Resources.Load<Sprite>("BradazaBalanceR11/HealthFill");
            // Filled mode needs a sprite to fill, so a sprite covering the whole white texture is
            // made when the resource is missing.
            if (healthFill.sprite == null)
            {
                healthFill.sprite = Sprite.Create(whiteTexture,
                    new Rect(0, 0, whiteTexture.width, whiteTexture.height), new Vector2(0.5f, 0.5f));
            }
            healthFill.type = Image.Type.Filled;
            healthFill.fillMethod = Image.FillMethod.Horizontal;
            healthFill.fillOrigin = 0;
            healthValue = Label("HealthValue", overhead, string.Empty, 0f, 55f, 180f, 20f, 17, Color.white, true);
            healthValue.alignment = TextAnchor.MiddleCenter;
            // The numeric health text is created but kept hidden; ApplyOverheadLayout hides it
            // again on every enable.
            healthValue.gameObject.SetActive(false);
        }

        private void BuildStatIcon(RectTransform cell, int index)
        {
            // The order matches the compactValues cells: attack, armor, range.
            string[] paths =
            {
                "BradazaHudR18/StatAttack",
                "BradazaHudR18/StatArmor",
                "BradazaHudR18/StatRange"
            };
            string[] names = { "AttackIcon", "ArmorIcon", "RangeIcon" };
            // A 38-wide icon at x 21 centers in the 80-wide cell (21 + 38 + 21).
            var box = Box(names[index], cell, 21f, 3f, 38f, 38f,
                Color.white, blockRaycasts: false);
            var image = box.GetComponent<Image>();
            image.sprite = Resources.Load<Sprite>(paths[index]);
            image.preserveAspect = true;
            // Without its sprite the icon becomes a plain gold square and a warning names the
            // failing path.
            if (image.sprite == null)
            {
                // Yüklenmeyen asset, renkle aynı sözlüğü göstermeyi denemek yerine
                // özgün altın cephe geri düşüşünü kullanır.
                image.color = new Color(0.91f, 0.73f, 0.34f, 1f);
                Debug.LogWarning("[BRADAZA R18] Stat ikonu yuklenemedi: " + paths[index], this);
            }
        }

        private void ApplyOverheadLayout()
        {
            if (healthValue != null) { healthValue.gameObject.SetActive(false); }
            if (overhead != null) { overhead.sizeDelta = new Vector2(180f, 90f); }
            if (overheadLevel == null) { return; }
            overheadLevel.fontSize = 27;
            overheadLevel.fontStyle = FontStyle.Bold;
            overheadLevel.alignment = TextAnchor.MiddleCenter;
            var outline = overheadLevel.GetComponent<Outline>();
            // The outline is added only once, so repeated calls only refresh its settings.
            if (outline == null) { outline = overheadLevel.gameObject.AddComponent<Outline>(); }
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        private void UpdateOverhead(bool visible)
        {
            if (overhead == null) { return; }
            var cam = Camera.main;
            // The badge hides while input is suppressed, when the player is dead, when there is no
            // main camera, or when a roster has no active hero.
            if (!visible || !player.IsAlive || cam == null || (roster != null && roster.CurrentHero == null))
            { overhead.gameObject.SetActive(false); return; }
            Transform visualRoot = player.VisualRoot != null ? player.VisualRoot.transform : null;
            // A new head search runs when the visual model is swapped or the cached bone has been
            // deactivated.
            if (visualRoot != lastVisual || (head != null && !head.gameObject.activeInHierarchy))
            {
                lastVisual = visualRoot; head = null;
                if (visualRoot != null)
                {
                    // Only active children are searched; the first one whose uppercased name
                    // matches a known head name or ends in ":HEAD" wins.
                    foreach (Transform t in visualRoot.GetComponentsInChildren<Transform>(false))
                    {
                        string n = t.name.ToUpperInvariant();
                        if (n == "BAT_HEAD" || n == "B_HEAD" || n == "HEAD" || n.EndsWith(":HEAD")) { head = t; break; }
                    }
                }
            }
            // With no head bone found, the badge falls back to the aim point and sits 0.2 higher
            // to make up for the lower anchor.
            var anchor = head != null ? head.position + Vector3.up * 1.05f : player.AimPoint + Vector3.up * 1.25f;
            var screen = cam.WorldToScreenPoint(anchor);
            // A positive z means the point is in front of the camera; the badge must also pass the
            // match UI's label check and lie strictly inside the screen.
            bool onScreen = screen.z > 0f && BradazaMatchUiR7617.CanDrawWorldLabel(screen)
                && screen.x > 0f && screen.x < Screen.width && screen.y > 0f && screen.y < Screen.height;
            overhead.gameObject.SetActive(onScreen);
            if (!onScreen) { return; }
            var canvas = GetComponent<Canvas>();
            // Overlay canvases need a null camera for the screen-to-local conversion; other render
            // modes use the canvas camera.
            var worldCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(transform as RectTransform, screen, worldCamera, out var local);
            overhead.anchoredPosition = local;
            healthFill.fillAmount = player.HealthNormalized;
            healthFill.color = BradazaStatRulesR11.HealthColor(player.HealthNormalized);
            // The label text is rebuilt from HeroLevel each frame, e.g. "SV 3".
            overheadLevel.text = $"SV {player.HeroLevel}";
        }

        private void EnsureHoverLabel()
        {
            if (hoverHealth != null) { return; }
            if (font == null) { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            hoverHealth = Label("HoverHealth_R14", transform as RectTransform, string.Empty, 0, 0, 240f, 30f, 21, Color.white, true);
            var rect = hoverHealth.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            hoverHealth.alignment = TextAnchor.MiddleCenter;
            hoverHealth.raycastTarget = false; // Hover etiketi mesh seçimini bloke etmez.
            var outline = hoverHealth.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            hoverHealth.gameObject.SetActive(false);
        }

        private void UpdateHoverHealth(bool visible)
        {
            // Rebuilds the label if it was destroyed, since the code below uses it without a null
            // check.
            if (hoverHealth == null) { EnsureHoverLabel(); }
            var cam = Camera.main;
            // The label hides when input is suppressed, there is no camera or pointer, the pointer
            // is off-screen or over UI, or a 300-unit raycast through all layers (ignoring
            // triggers) hits nothing.
            if (!visible || cam == null || !BradazaPointerUtility.TryGetPointer(out var pointer) || pointer.x < 0f || pointer.x >= Screen.width
                || pointer.y < 0f || pointer.y >= Screen.height || BradazaPointerUtility.IsOverUi(pointer)
                || !Physics.Raycast(cam.ScreenPointToRay(pointer), out var hit, 300f, ~0, QueryTriggerInteraction.Ignore))
            { hoverHealth.gameObject.SetActive(false); return; }
            var actor = hit.collider.GetComponentInParent<Combatant>();
            // Only the bound player gets a hover label; hits on any other combatant hide it.
            if (actor == null || actor != player || !actor.IsAlive || !actor.gameObject.activeInHierarchy)
            { hoverHealth.gameObject.SetActive(false); return; }
            if (hoveredActor != actor) { hoveredActor = actor; hoveredBar = actor.GetComponentInChildren<WorldHealthBar>(true); }
            var canvas = GetComponent<Canvas>();
            var worldCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector3 screen;
            Vector2 offset;
            // While the badge is visible, the label sits 64 units above it. Forcing z to 1 lets
            // the behind-camera check below pass for this UI-space point.
            if (actor == player && overhead != null && overhead.gameObject.activeSelf)
            {
                screen = RectTransformUtility.WorldToScreenPoint(worldCamera, overhead.position);
                screen.z = 1f;
                offset = new Vector2(0f, 64f);
            }
            else
            {
                // Otherwise it anchors to the actor's world health bar, or 0.3 units above the top
                // of the hit collider when the bar is missing or inactive.
                var anchor = hoveredBar != null && hoveredBar.gameObject.activeInHierarchy
                    ? hoveredBar.transform.position
                    : new Vector3(actor.transform.position.x, hit.collider.bounds.max.y + 0.3f, actor.transform.position.z);
                screen = cam.WorldToScreenPoint(anchor);
                offset = new Vector2(0f, 24f);
            }
            if (screen.z <= 0f || screen.x < 0f || screen.x >= Screen.width || screen.y < 0f || screen.y >= Screen.height) { hoverHealth.gameObject.SetActive(false); return; }
            var parent = transform as RectTransform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, worldCamera, out var local);
            local += offset;
            // The margins are half the 240x30 label plus a small gap, so the label stays fully
            // inside the canvas.
            local.x = Mathf.Clamp(local.x, parent.rect.xMin + 124f, parent.rect.xMax - 124f);
            local.y = Mathf.Clamp(local.y, parent.rect.yMin + 18f, parent.rect.yMax - 18f);
            hoverHealth.rectTransform.anchoredPosition = local;
            // Rounding up keeps a sliver of health visible, e.g. 0.2 current health shows as 1.
            hoverHealth.text = $"{Mathf.CeilToInt(actor.CurrentHealth)} / {Mathf.CeilToInt(actor.MaxHealth)} CAN";
            hoverHealth.gameObject.SetActive(true);
        }

        /// <summary>
        /// Anchored at the bottom center with a bottom-left pivot, so the position is measured from
        /// screen center along the bottom edge.
        /// </summary>
        private RectTransform AnchoredBox(string name, RectTransform parent, Vector2 position,
            Vector2 size, Color color, bool raycast = true)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            obj.layer = parent.gameObject.layer;
            var rect = obj.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f); rect.pivot = Vector2.zero;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var image = obj.GetComponent<Image>(); image.color = color; image.raycastTarget = raycast;
            return rect;
        }

        private Button AnchoredButton(string name, RectTransform parent, string title, Vector2 position, Vector2 size)
        {
            // The button uses the strip's outline colors so the two read as one control.
            var rect = AnchoredBox(name, parent, position, size, new Color(0.16f, 0.14f, 0.1f));
            var frame = rect.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(0.52f, 0.39f, 0.22f, 1f);
            frame.effectDistance = new Vector2(2f, -2f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = rect.GetComponent<Image>();
            var t = Label("Label", rect, title, 0, 0, size.x, size.y, 24, Gold, true);
            t.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        /// <summary>
        /// Anchor and pivot are top-left, and y is negated, so a positive y moves the box down
        /// inside its parent.
        /// </summary>
        private RectTransform Box(string name, RectTransform parent, float x, float y,
            float w, float h, Color color, bool blockRaycasts = true)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            obj.layer = parent.gameObject.layer;
            var rect = obj.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.pivot = new Vector2(0f, 1f); rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
            var image = obj.GetComponent<Image>(); image.color = color; image.raycastTarget = blockRaycasts;
            return rect;
        }

        private Text Label(string name, RectTransform parent, string value, float x, float y,
            float w, float h, int size, Color color, bool bold = false)
        {
            // The new object takes the parent's layer so it renders with the same canvas.
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text)) { layer = parent.gameObject.layer };
            var rect = obj.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.pivot = new Vector2(0f, 1f); rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
            var text = obj.GetComponent<Text>(); text.font = font; text.fontSize = size; text.color = color;
            text.text = value; text.supportRichText = true; text.raycastTarget = false;
            text.alignment = TextAnchor.UpperLeft;
            text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            // Wrapping keeps long values inside the fixed label width instead of spilling past the
            // cell.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }
    }
}
