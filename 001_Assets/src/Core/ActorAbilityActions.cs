/*
 * Shows a floating detail panel for the hero's five ability slots and sends left clicks on those
 * slots to the ability controller as casts. Ensure attaches the tooltip to the HUD. The tooltip
 * builds its panel once, then finds slot rectangles named Ability_1 to Ability_5 anywhere under
 * the HUD root, retrying every half second until all five are found. Each frame, Update tests the
 * pointer against the bound slots, shows or hides the panel, and every 0.1 s rewrites its text and
 * moves it above the slot. Hover-target components reach the same Show, Hide and Activate calls
 * through UI pointer events, and both paths share currentIndex.
 */
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Core
{
    /// <summary>
    /// Passes pointer enter, exit and left click on one slot to the owning tooltip, using the slot
    /// index given to Configure. Until Configure runs, owner is null and every handler does
    /// nothing.
    /// </summary>
    public sealed class BradazaAbilityHoverTargetR17 : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        private BradazaAbilityTooltipR17 owner;
        private int index;

        public void Configure(BradazaAbilityTooltipR17 tooltip, int abilityIndex)
        {
            owner = tooltip;
            index = abilityIndex;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // If this object has no RectTransform, the cast gives null and Show returns without
            // displaying anything.
            owner?.Show(index, transform as RectTransform);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Hide ignores an index that isn't the one showing. Leaving slot 2 after entering slot
            // 3 therefore leaves slot 3's panel open.
            owner?.Hide(index);
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                owner?.Activate(index);
        }

        /// <summary>
        /// Closes the panel when this slot is disabled, but only if this slot's tooltip is the one
        /// showing.
        /// </summary>
        private void OnDisable()
        {
            owner?.Hide(index);
        }
    }

    /// <summary>
    /// DisallowMultipleComponent keeps one tooltip per HUD object, so the GetComponent lookup in
    /// Ensure finds that single instance.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaAbilityTooltipR17 : MonoBehaviour
    {
        private static readonly Color Gold = new Color(0.92f, 0.77f, 0.46f);
        private AbilityController abilities;
        private HeroProgression progression;
        private RectTransform root;
        private RectTransform panel;
        private RectTransform currentSource;
        private UnityEngine.UI.Text title;
        private UnityEngine.UI.Text state;
        private UnityEngine.UI.Text body;
        private UnityEngine.Font font;
        /// <summary>
        /// -1 means no slot is shown, and every method treats a negative index as nothing hovered.
        /// </summary>
        private int currentIndex = -1;
        /// <summary>
        /// Index 0..4 holds the slot named Ability_1..Ability_5. An entry stays null while its name
        /// isn't found.
        /// </summary>
        private readonly RectTransform[] slots = new RectTransform[5];
        /// <summary>
        /// Count of non-null slots. While it is below five, Update calls BindSlots again every half
        /// second.
        /// </summary>
        private int boundSlotCount;
        /// <summary>
        /// Both timers are in unscaled time, so refresh and rebinding keep running when the time
        /// scale is zero.
        /// </summary>
        private float nextRefresh;
        private float nextBind;

        /// <summary>
        /// Returns the existing tooltip on the HUD object or adds one, then reconfigures it. Repeat
        /// calls reuse the same component and panel and only update references and slot bindings.
        /// Build reads the root's layer, so the owner's transform must be a RectTransform.
        /// </summary>
        public static BradazaAbilityTooltipR17 Ensure(PrototypeHud owner, HeroProgression levels, AbilityController skills)
        {
            var tooltip = owner.GetComponent<BradazaAbilityTooltipR17>();
            if (tooltip == null) tooltip = owner.gameObject.AddComponent<BradazaAbilityTooltipR17>();
            tooltip.Configure(owner.transform as RectTransform, levels, skills);
            return tooltip;
        }

        private void Configure(RectTransform canvasRoot, HeroProgression levels, AbilityController skills)
        {
            root = canvasRoot;
            progression = levels;
            abilities = skills;
            // Build runs only once; later Configure calls reuse the panel.
            if (panel == null) Build();
            BindSlots();
        }

        private void Build()
        {
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var go = new GameObject("AbilityTooltip_R17", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image), typeof(CanvasGroup));
            go.layer = root.gameObject.layer;
            panel = go.GetComponent<RectTransform>();
            panel.SetParent(root, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            // The anchors are centred and the pivot is at the bottom centre, so the
            // anchoredPosition set by Position puts the panel's bottom edge at the point above the
            // slot.
            panel.pivot = new Vector2(0.5f, 0f);
            panel.sizeDelta = new Vector2(440f, 270f);

            var image = go.GetComponent<UnityEngine.UI.Image>();
            image.color = new Color(0.028f, 0.027f, 0.025f, 0.985f);
            // Neither the image nor the group takes raycasts, so a panel lying over a slot can't
            // take that slot's hover or click events.
            image.raycastTarget = false;
            var group = go.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            var outline = go.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = new Color(0.55f, 0.41f, 0.2f, 1f);
            outline.effectDistance = new Vector2(2f, -2f);

            // Children form a column 404 wide inside the 440-wide panel, with 18 px side margins,
            // measured downward from the top: title at 12, state at 49, divider at 78, body from
            // 88 to 257 of the 270 height.
            title = Label("Title", panel, string.Empty, 18f, 12f, 404f, 35f, 25, Gold, true);
            state = Label("State", panel, string.Empty, 18f, 49f, 404f, 25f, 16, new Color(0.73f, 0.78f, 0.73f), true);
            Box("Line", panel, 18f, 78f, 404f, 2f, new Color(0.45f, 0.34f, 0.17f, 0.9f)).GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
            body = Label("Body", panel, string.Empty, 18f, 88f, 404f, 169f, 17, Color.white, false);
            body.lineSpacing = 1.05f;
            panel.gameObject.SetActive(false);
        }

        private void BindSlots()
        {
            // The search searches the whole hierarchy, inactive objects included. A slot found
            // while inactive is bound, but Update skips it until it is active in the hierarchy.
            if (root == null) return;
            boundSlotCount = 0;
            for (var i = 0; i < 5; i++)
            {
                var found = FindDescendant(root, "Ability_" + (i + 1));
                slots[i] = found as RectTransform;
                if (slots[i] != null) boundSlotCount++;
            }
            // Resets the retry timer. Update retries only while fewer than five slots are bound.
            nextBind = Time.unscaledTime + 0.5f;
        }

        private static Transform FindDescendant(Transform parent, string targetName)
        {
            // Returns the first match in GetComponentsInChildren order, which includes parent
            // itself. Later objects with the same name are never bound.
            foreach (var transform in parent.GetComponentsInChildren<Transform>(true))
                if (transform.name == targetName) return transform;
            return null;
        }

        internal void Show(int index, RectTransform source)
        {
            if (panel == null || source == null) return;
            currentIndex = index;
            currentSource = source;
            // The text is filled before the panel becomes active, so its first visible frame
            // already shows this slot. SetAsLastSibling makes it draw over the slots.
            Refresh(true);
            panel.SetAsLastSibling();
            panel.gameObject.SetActive(true);
            Position(source);
        }

        internal void Hide(int index)
        {
            // Only the index currently shown can close the panel. A late exit from a slot hovered
            // earlier is ignored.
            if (currentIndex != index) return;
            currentIndex = -1;
            currentSource = null;
            if (panel != null) panel.gameObject.SetActive(false);
        }

        internal void Activate(int index)
        {
            // Casting is handed to the controller; no unlock or cooldown check happens here.
            if (abilities != null) abilities.TryCastFromUi(index);
        }

        private void Update()
        {
            if (panel == null || root == null) return;
            // While input is suppressed or the match UI blocks gameplay, any open panel is closed
            // and no hover or click handling runs.
            if (BradazaPointerUtility.InputSuppressed || BradazaMatchUiR7617.BlocksGameplay)
            {
                if (currentIndex >= 0) Hide(currentIndex);
                return;
            }

            if (boundSlotCount < slots.Length && Time.unscaledTime >= nextBind) BindSlots();

            Vector2 pointer;
            // With no pointer position available, the panel closes.
            if (!TryGetPointer(out pointer))
            {
                if (currentIndex >= 0) Hide(currentIndex);
                return;
            }

            var uiCanvas = GetComponent<Canvas>();
            // Screen-space tests on an overlay canvas need a null camera; other render modes use
            // the canvas camera.
            var camera = uiCanvas != null && uiCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? uiCanvas.worldCamera : null;
            var hovered = -1;
            // Takes the first active slot that contains the pointer, in index order, so
            // overlapping slots favour the lower index.
            for (var i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                if (slot == null || !slot.gameObject.activeInHierarchy) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(slot, pointer, camera)) { hovered = i; break; }
            }

            // Show fires only when the hovered slot changes. Moving inside the same slot falls
            // through to the timed refresh.
            if (hovered != currentIndex)
            {
                if (hovered >= 0) Show(hovered, slots[hovered]);
                else if (currentIndex >= 0) Hide(currentIndex);
            }

            var mouse = UnityEngine.InputSystem.Mouse.current;
            // A left press over a slot casts that slot on the frame the button goes down.
            if (hovered >= 0 && mouse != null && mouse.leftButton.wasPressedThisFrame) Activate(hovered);

            if (!panel.gameObject.activeSelf || currentIndex < 0) return;
            // Text and position update at most every 0.1 s of unscaled time, which keeps the
            // cooldown number current while the pointer rests on a slot.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.1f;
                Refresh(false);
                if (currentSource != null) Position(currentSource);
            }
        }

        /// <summary>
        /// Tries the project pointer utility first, then the Input System mouse. It returns false,
        /// with a zero vector, only when both fail.
        /// </summary>
        private static bool TryGetPointer(out Vector2 pointer)
        {
            if (BradazaPointerUtility.TryGetPointer(out pointer)) return true;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                pointer = mouse.position.ReadValue();
                return true;
            }
            pointer = default(Vector2);
            return false;
        }

        private void Refresh(bool immediate)
        {
            // A missing controller or an index outside the abilities array shows an empty-slot
            // message. A null ability at a valid index shows an unused-slot message with its
            // 1-based number.
            if (abilities == null || abilities.Abilities == null || currentIndex < 0 || currentIndex >= abilities.Abilities.Length)
            {
                title.text = "BOS YETENEK YUVASI";
                state.text = string.Empty;
                body.text = "Bu yuvada kullanilabilir bir yetenek yok.";
                return;
            }

            var ability = abilities.Abilities[currentIndex];
            if (ability == null)
            {
                title.text = (currentIndex + 1) + "  |  BOS YETENEK YUVASI";
                state.text = "KULLANILMIYOR";
                body.text = "Bu karakter icin bu yuva simdilik bos.";
                return;
            }

            title.text = (currentIndex + 1) + "  |  " + ability.DisplayName.ToUpperInvariant();
            title.color = Color.Lerp(ability.AccentColor, Color.white, 0.28f);

            var hero = abilities.GetComponent<Combatant>();
            var required = BradazaMatchAbilityProgressionR77.RequiredLevel(hero, ability, currentIndex);
            // When a Combatant exists, HeroLevel is compared with the required level. Otherwise
            // the progression level is used, and with neither the ability counts as unlocked. For
            // example, required 6 with hero level 4 gives locked.
            var unlocked = hero == null ? progression == null || progression.Level >= required : hero.HeroLevel >= required;
            var remaining = abilities.GetRemainingCooldown(currentIndex);
            // State order is locked, then passive, then an active seal on the hero, then a running
            // cooldown, else ready. Only the first matching state is shown.
            if (!unlocked)
            {
                state.text = string.Format("KILITLI  |  SEVIYE {0}'DE ACILIR", required);
                state.color = new Color(1f, 0.43f, 0.3f);
            }
            else if (abilities.IsPassiveAbility(currentIndex))
            {
                state.text = "PASIF  |  OTOMATIK ETKIN";
                state.color = new Color(0.48f, 0.94f, 0.62f);
            }
            else if (BradazaAbilitySealR76220.IsActive(abilities.GetComponent<Combatant>()))
            {
                state.text = "YETENEK MÜHRÜ  |  " + BradazaAbilitySealR76220.RemainingOn(abilities.GetComponent<Combatant>()).ToString("0.0") + " sn";
                state.color = new Color(1f, 0.42f, 0.2f);
            }
            else if (remaining > 0f)
            {
                state.text = string.Format("BEKLEME  {0:0.0} sn", remaining);
                state.color = new Color(0.75f, 0.75f, 0.75f);
            }
            else
            {
                state.text = "HAZIR  |  SOL TIKLA VEYA TUSUNA BAS";
                state.color = new Color(0.48f, 1f, 0.58f);
            }

            var text = new System.Text.StringBuilder(320);
            if (!string.IsNullOrWhiteSpace(ability.Description)) text.AppendLine(ability.Description.Trim());
            // The dwarf's fifth slot gets no effect line in the body.
            var effect = abilities.IsDwarfR3117 && currentIndex == 4 ? string.Empty : Mechanics(currentIndex, ability);
            if (!string.IsNullOrEmpty(effect))
                text.Append("<color=#E9BF72>ETKI</color>  ").AppendLine(effect);
            // The stats line always shows the cooldown, and shows range and radius only when they
            // are positive. The "0.#" format keeps at most one decimal, so 12.5 prints as 12.5 and
            // 8.0 prints as 8.
            text.Append("<color=#AEB6B4>BEKLEME</color>  ").Append(ability.Cooldown > 0f ? ability.Cooldown.ToString("0.#") + " sn" : "Yok");
            if (ability.CastRange > 0f) text.Append("     <color=#AEB6B4>MENZIL</color>  ").Append(ability.CastRange.ToString("0.#")).Append(" m");
            if (ability.EffectRadius > 0f) text.Append("     <color=#AEB6B4>ALAN</color>  ").Append(ability.EffectRadius.ToString("0.#")).Append(" m");
            text.AppendLine();
            text.Append("<color=#AEB6B4>ACILIS</color>  Seviye ").Append(required);
            body.text = text.ToString();
            // After a Show, the next timed refresh is moved 0.1 s ahead, so Update doesn't redraw
            // the same content straight away.
            if (immediate) nextRefresh = Time.unscaledTime + 0.1f;
        }

        /// <summary>
        /// Returns fixed effect text chosen by hero kind and slot index. The checks run in order:
        /// dwarf slot 4, commander, fire mage, frost mage, then a default set. An index with no
        /// case gives an empty string, which drops the effect line. Percentages are
        /// DamageMultiplier times 100, so 1.8 prints as 180.
        /// </summary>
        private string Mechanics(int index, AbilityDefinition ability)
        {
            if (abilities.IsDwarfR3117 && index == 4) return "+%50 saldırı ve +%50 zırh.";
            var percent = ability.DamageMultiplier * 100f;
            if (abilities.IsCommander)
            {
                switch (index)
                {
                    case 0: return string.Format("%{0:0.#} ATK hasari ve {1:0.#} sn hareket kilidi.", percent, ability.Duration);
                    case 1: return string.Format("{0:0.#} sn boyunca +%50 ATK ve +%50 zirh; kilica gecer.", ability.Duration);
                    case 2: return "Pasif: +%25 ATK, +%25 zirh ve +%25 hareket hizi.";
                    case 3: return "Yay ile kilic arasinda gecis; normal saldiri menzilini degistirir.";
                }
                return string.Empty;
            }
            if (abilities.IsFireMage)
            {
                switch (index)
                {
                    // The splash figure is 45% of the main-target percent; 200 gives 90.
                    case 0: return string.Format("Ana hedefe %{0:0.#} ATK; yakin hedeflere %{1:0.#} ATK. 3 sn, saniyede %12 ATK yanma.", percent, percent * 0.45f);
                    case 1: return string.Format("%{0:0.#} ATK buyu hasari, {1:0.##} sn sersemletme ve 2 sn yanma.", percent, ability.Duration);
                    case 2: return string.Format("5 darbe x %{0:0.#} ATK; alanda kalirsa toplam %{1:0.#} ATK. 3 sn yanma.", percent, percent * 5f);
                    // Buff slots show their bonus as the multiplier minus one, so 1.35 prints as
                    // +35.
                    case 3: return string.Format("{0:0.#} sn +%{1:0.#} ATK; yaklasan ve saldiran dusmanlar yanar.", ability.Duration, (ability.DamageMultiplier - 1f) * 100f);
                    case 4: return string.Format("%{0:0.#} ATK alan hasari ve 4 sn guclu yanma.", percent);
                }
                return string.Empty;
            }
            if (abilities.IsFrostMage)
            {
                // Frost slot 4 switches to the slowing text when the display name contains that
                // substring, ignoring case.
                if (index == 4 && ability.DisplayName.IndexOf("Cig", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return string.Format("%{0:0.#} ATK alan hasari ve 3 sn %50 yavaslatma.", percent);
                switch (index)
                {
                    case 0: return string.Format("%{0:0.#} ATK hasari; hedefin ATK'si 5 sn %20 azalir.", percent);
                    case 1: return string.Format("{0:0.#} sn kristal yol; temas eden dusman %50 yavaslar.", ability.Duration);
                    case 2: return "Secili hedefi 3 sn tamamen dondurur.";
                    case 3: return string.Format("7 darbe x %{0:0.#} ATK; alanda kalirsa toplam %{1:0.#} ATK ve %20 yavaslatma.", percent, percent * 7f);
                    case 4: return string.Format("%{0:0.#} ATK alan hasari ve 3 sn dondurma.", percent);
                }
                return string.Empty;
            }
            // The default set covers heroes that match none of the kinds above.
            switch (index)
            {
                case 0: return string.Format("Uzak hedefe %{0:0.#} ATK hasari.", percent);
                case 1: return string.Format("Secilen noktaya sicrama ve %{0:0.#} ATK alan hasari.", percent);
                case 2: return string.Format("5 darbe x %{0:0.#} ATK; toplam %{1:0.#} ATK.", percent, percent * 5f);
                case 3: return string.Format("{0:0.#} sn +%{1:0.#} ATK ve +%40 hareket hizi.", ability.Duration, (ability.DamageMultiplier - 1f) * 100f);
                case 4: return string.Format("Cevredeki dusmanlara %{0:0.#} ATK alan hasari.", percent);
            }
            return string.Empty;
        }

        /// <summary>
        /// Puts the panel 14 units above the top centre of the source slot. The point goes from
        /// world space to screen space to root-local space and is then clamped 8 units inside the
        /// root. Horizontally the clamp allows for half the panel width; vertically it keeps the
        /// full panel height above the bottom pivot. For example, if the root spans x ±960, x is
        /// clamped to ±732.
        /// </summary>
        private void Position(RectTransform source)
        {
            if (source == null || panel == null) return;
            var corners = new Vector3[4];
            source.GetWorldCorners(corners);
            var top = (corners[1] + corners[2]) * 0.5f;
            var uiCanvas = GetComponent<Canvas>();
            var camera = uiCanvas != null && uiCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? uiCanvas.worldCamera : null;
            var screen = RectTransformUtility.WorldToScreenPoint(camera, top);
            Vector2 local;
            // If the point can't be mapped into the root plane, the panel keeps its last position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, camera, out local)) return;
            var halfWidth = panel.sizeDelta.x * 0.5f;
            local.x = Mathf.Clamp(local.x, root.rect.xMin + halfWidth + 8f, root.rect.xMax - halfWidth - 8f);
            local.y = Mathf.Clamp(local.y + 14f, root.rect.yMin + 8f, root.rect.yMax - panel.sizeDelta.y - 8f);
            panel.anchoredPosition = local;
        }

        /// <summary>
        /// Creates an image child anchored and pivoted at the parent's top-left. y is given
        /// downward and negated for anchoredPosition.
        /// </summary>
        private RectTransform Box(string name, RectTransform parent, float x, float y, float w, float h, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
            go.layer = parent.gameObject.layer;
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            var image = go.GetComponent<UnityEngine.UI.Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Uses the same top-left layout as Box. Text wraps horizontally and truncates vertically,
        /// so body text past its height is cut off. Rich text is on for the colour tags written by
        /// Refresh.
        /// </summary>
        private UnityEngine.UI.Text Label(string name, RectTransform parent, string value, float x, float y, float w, float h, int size, Color color, bool bold)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Text));
            go.layer = parent.gameObject.layer;
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            var text = go.GetComponent<UnityEngine.UI.Text>();
            text.font = font; text.fontSize = size; text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            text.color = color; text.text = value; text.supportRichText = true; text.raycastTarget = false;
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        private void OnDisable()
        {
            // Clearing the index means the next hover counts as a change and shows the panel
            // again.
            currentIndex = -1;
            if (panel != null) panel.gameObject.SetActive(false);
        }
    }
}
