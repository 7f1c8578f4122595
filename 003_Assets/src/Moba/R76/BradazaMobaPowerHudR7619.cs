/*
 * Builds and drives a team-power HUD: a bottom strip with the shared pool score and the current
 * call or cooldown, a modal window with six call cards, and a world-space aiming mode for placing
 * a call. Initialize creates all the UI once from the power catalog. Update closes on invalid game
 * state, handles Esc and U, runs aiming while a card is selected, and refreshes text every 0.1 s
 * of unscaled time. The window being open and aiming (selected >= 0) are two separate states, and
 * Close clears both. Cost, blocking and casting rules are left to the owning powers component.
 */
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// The negative execution order runs this component's Update and LateUpdate ahead of
    /// default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(-300), DisallowMultipleComponent]
    public sealed class BradazaMobaPowerHudR7619 : MonoBehaviour
    {
        /// <summary>
        /// The six-slot arrays line up with Catalog indices 0 to 5. A selected value of -1 means
        /// not aiming. The three *At fields are unscaled-time deadlines that limit work to every
        /// 0.1 s, and cachedValid/cachedReason hold the last ground check between those checks.
        /// </summary>
        BradazaMobaPowersR7619 powers; Canvas canvas; RectTransform strip, window; GameObject cover; Text wallet, status, heading, notice; readonly Text[] labels = new Text[6]; readonly Button[] buttons = new Button[6]; readonly BradazaMobaTooltipR76182[] tips = new BradazaMobaTooltipR76182[6]; Image activeIcon; Font font; bool open; float refreshAt, previewAt, validationAt; bool cachedValid; string cachedReason; LineRenderer preview, range; Material lineMaterial; int selected = -1;
        public bool MenuOpenR76219 { get { return open; } }
        /// <summary>
        /// Null-propagation makes Player null until powers, practice, match and player all exist,
        /// so every caller checks it.
        /// </summary>
        Combatant Player { get { return powers?.Practice?.Match?.Player; } }

        /// <summary>
        /// Must run before Update or LateUpdate do anything, because both return early while powers
        /// or canvas is null.
        /// </summary>
        public void Initialize(BradazaMobaPowersR7619 owner)
        {
            powers = owner; font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // A single child host holds the overlay canvas, scaler and raycaster, so Shutdown can
            // remove the whole HUD by destroying it.
            GameObject host = new GameObject("R7619_TakimGucleri", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); host.transform.SetParent(transform, false);
            canvas = host.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 710; host.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            strip = Rect(host.transform, "Gucler", new Vector2(0.5f, 0f), Vector2.zero, new Vector2(500, 28));
            // The strip is 500 wide: the wallet button sits at x -147.5 (205 wide), the
            // active-call icon at -23, and status text at 110 (270 wide). Refresh moves and
            // narrows the status text when the icon shows.
            Button button = ButtonAt(strip, "TAKIM GÜCÜ 0 / 100 · U", new Vector2(-147.5f, 0f), new Vector2(205, 28), Toggle); wallet = button.GetComponentInChildren<Text>(); wallet.fontSize = 16; wallet.resizeTextForBestFit = true; wallet.resizeTextMinSize = 14; wallet.resizeTextMaxSize = 16; status = Label(strip, "", new Vector2(110, 0), new Vector2(270, 28), 16); status.resizeTextForBestFit = true; status.resizeTextMinSize = 13; status.resizeTextMaxSize = 16; activeIcon = IconAt(strip, null, new Vector2(-23, 0), new Vector2(26, 26));
            button.gameObject.AddComponent<BradazaMobaTooltipR76182>().Content = "Takımın ortak güç havuzu\nKahramanın minyon son vuruşu +1, dev +3. Rakip kahraman +6; her gerçek asist +2. Kule +5, Lugorid +10.\nBir takım çağrısı, 60 sn ortak bekleme. U: seçenekler.";

            // The cover is stretched to the full screen and is a raycast target, so it absorbs
            // clicks behind the window while the menu is open.
            RectTransform perde = Panel(host.transform, "GuclerPerdesi", Vector2.zero, Vector2.zero, new Color(0.01f, 0.02f, 0.025f, 0.72f)); perde.anchorMin = Vector2.zero; perde.anchorMax = Vector2.one; perde.offsetMin = perde.offsetMax = Vector2.zero; perde.GetComponent<Image>().raycastTarget = true; cover = perde.gameObject;
            window = Panel(cover.transform, "TakimCagrilari", Vector2.zero, new Vector2(940, 580), new Color(.035f, .065f, .075f, .99f)); heading = Label(window, "TAKIM ÇAĞRILARI", new Vector2(-70, 250), new Vector2(740, 44), 27); ButtonAt(window, "KAPAT · U", new Vector2(365, 250), new Vector2(170, 34), Close);
            // Builds one card per catalog entry, so the catalog must hold at least six powers.
            for (int i = 0; i < 6; i++)
            {
                int index = i; BradazaMobaPowerRulesR7619.Power power = BradazaMobaPowerRulesR7619.Catalog[i];
                // Cards form a 3×2 grid. For example, i = 4 gives x = -305 + 1·305 = 0 and y = 120
                // - 1·196 = -76.
                RectTransform row = Panel(window, power.Name, new Vector2(-305 + i % 3 * 305, 120 - i / 3 * 196), new Vector2(286, 178), new Color(.075f, .13f, .15f));
                IconAt(row, BradazaMobaUiArtR76219.Call(power.Kind), new Vector2(-96, 40), new Vector2(72, 72)); Label(row, power.Name, new Vector2(44, 57), new Vector2(174, 38), 19).color = new Color(.95f, .81f, .5f); Label(row, power.Description, new Vector2(44, 8), new Vector2(174, 54), 16);
                Label(row, power.Cost + " GÜÇ · " + power.Seconds + " sn · " + power.Count + " birim", new Vector2(0, -32), new Vector2(266, 20), 16);
                // index is copied per iteration so each button's lambda selects its own card
                // rather than the final loop value.
                buttons[i] = ButtonAt(row, "ALAN SEÇ", new Vector2(0, -64), new Vector2(264, 30), () => Select(index)); labels[i] = buttons[i].GetComponentInChildren<Text>(); labels[i].fontSize = 16; tips[i] = buttons[i].gameObject.AddComponent<BradazaMobaTooltipR76182>();
            }
            // Starts hidden. Refresh later shows the strip only while practice is Live, and Toggle
            // shows the cover.
            notice = Label(window, "", new Vector2(0, -230), new Vector2(900, 72), 18); notice.color = new Color(.7f, .87f, .91f); cover.SetActive(false); strip.gameObject.SetActive(false);
        }
        /// <summary>
        /// True while the shop, the practice HUD panels or a hero-selection screen is open. This
        /// HUD closes itself in that case.
        /// </summary>
        bool OtherPanel { get { return powers.Practice.Economy?.ShopOpenR7619 == true || powers.Practice.GetComponent<BradazaMobaPracticeHudR768>()?.PanelsOpenR7617 == true || HeroSelectionScreen.ActiveScreen != null; } }
        void Update()
        {
            if (powers == null || canvas == null) return;
            // Runs every frame. Calling Close when nothing is open only resets flags and the
            // economy modal flag, since clicks are suppressed only if something was open.
            if (!powers.Practice.Live || Time.timeScale <= 0f || Player == null || !Player.IsAlive || OtherPanel) Close();
            Keyboard keyboard = Keyboard.current; if (keyboard != null && !BradazaMobaPracticeHudR768.TextEntryFocused())
            { if (keyboard.escapeKey.wasPressedThisFrame && (open || selected >= 0)) Close(); else if (keyboard.uKey.wasPressedThisFrame && !BradazaPointerUtility.InputSuppressed) Toggle(); }
            if (selected >= 0) Target();
            if (Time.unscaledTime >= refreshAt) { refreshAt = Time.unscaledTime + .1f; Refresh(); }
        }
        void Toggle()
        {
            // Toggle acts as a close whenever the menu is open or aiming is active.
            if (open || selected >= 0) { Close(); return; }
            if (powers == null || powers.Practice?.Live != true || Player == null || !Player.IsAlive || OtherPanel || Time.timeScale <= 0f) return;
            // Opening is refused while an ability is casting or targeting, and a message is shown
            // instead.
            AbilityController controller = Player?.GetComponent<AbilityController>(); if (controller != null && (controller.IsCasting || controller.IsTargeting))
            { powers.Message("Önce yeteneği bitir veya hedeflemeyi iptal et."); return; }
            // Clears pending movement and attack orders before opening, and sets the economy's
            // power-modal flag, which Close resets.
            Player?.GetComponent<PlayerMotor>()?.CancelDestination(); Player?.GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115(); open = true; cover.SetActive(true); powers.Practice.Economy?.SetPowerModalR7619(true); BradazaPointerUtility.SuppressClicks(); Refresh();
        }
        void Select(int index)
        {
            // Block returns null when the power may be used and a reason string otherwise. Refresh
            // then updates the card labels and colors.
            string reason = powers.Block(index, Player); if (reason != null) { powers.Message(reason); Refresh(); return; }
            // Setting validationAt to 0 forces a ground check on the first Target call. The window
            // hides but the modal flag stays set for the whole aiming phase.
            selected = index; validationAt = 0f; open = false; cover.SetActive(false); EnsureLines(); powers.Practice.Economy?.SetPowerModalR7619(true); BradazaPointerUtility.SuppressClicks();
            status.text = "25 m · Sol tık: çağır · Esc: iptal";
        }
        void Target()
        {
            // Aiming ends if the player can no longer use abilities, or on a right click.
            if (Player == null || !Player.CanUseAbilitiesR29) { Close(); return; }
            Mouse mouse = Mouse.current; if (mouse != null && mouse.rightButton.wasPressedThisFrame) { Close(); return; }
            // Without a main camera or pointer position, this frame does nothing, so the last
            // preview stays in place.
            Vector2 pointer = default; if (Camera.main == null || !BradazaPointerUtility.TryGetPointer(out pointer)) return;
            // When the pointer is over UI or hits no ground, center falls back to the player
            // position and floor is false. That hides the area circle and blocks casting.
            bool ui = BradazaPointerUtility.IsOverUi(pointer); Vector3 center = Player.transform.position; bool floor = !ui && powers.GroundPoint(Camera.main.ScreenPointToRay(pointer), out center); if (!floor) center = Player.transform.position;
            // The reason is preset to the generic message before ValidPoint may overwrite it, so a
            // failed check always has text to show.
            if (Time.unscaledTime >= validationAt) { validationAt = Time.unscaledTime + .1f; cachedReason = "Zeminde açık bir alan seç."; cachedValid = floor && powers.ValidPoint(Player, center, out cachedReason); }
            string reason = floor ? cachedReason : "Zeminde açık bir alan seç."; bool valid = floor && cachedValid;
            // Multi-unit powers (Count > 1) preview a 3.8 radius and single units 1.25. Green
            // marks a valid spot and red-orange an invalid one. The 25-unit range ring follows the
            // player.
            if (preview != null) { preview.enabled = floor; range.enabled = true; if (Time.unscaledTime >= previewAt) { previewAt = Time.unscaledTime + .1f; DrawCircle(preview, center, BradazaMobaPowerRulesR7619.Catalog[selected].Count > 1 ? 3.8f : 1.25f, valid ? new Color(.2f,.95f,.75f) : new Color(1,.35f,.2f)); DrawCircle(range, Player.transform.position, 25, new Color(.4f,.7f,.9f,.5f)); } }
            status.text = valid ? "Sol tık: " + BradazaMobaPowerRulesR7619.Catalog[selected].Name + " · Esc: iptal" : reason;
            // A valid click that TryCast rejects keeps aiming. An invalid click only shows the
            // reason.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && !ui && !BradazaPointerUtility.InputSuppressed) { if (valid && powers.TryCast(selected, Player, center)) Close(); else if (!valid) powers.Message(reason); }
        }
        public void Close()
        {
            // Records whether anything was open before clearing, so clicks are suppressed only
            // when this call actually closed something.
            bool wasOpen = open || selected >= 0; open = false; selected = -1; if (cover != null) cover.SetActive(false); if (preview != null) preview.enabled = false; if (range != null) range.enabled = false; powers?.Practice?.Economy?.SetPowerModalR7619(false); if (wasOpen) BradazaPointerUtility.SuppressClicks();
        }
        void Refresh()
        {
            // Reads score, group ticket and cooldown for the player's side once, using game time
            // (Time.time) rather than unscaled time.
            if (powers == null || canvas == null) return; strip.gameObject.SetActive(powers.Practice.Live); int side = powers.PlayerSide; int score = powers.Rules.Points(side); wallet.text = "TAKIM GÜCÜ " + score + " / 100 · U"; BradazaMobaPowerRulesR7619.Ticket current = powers.Rules.Group(side); float cd = powers.Rules.Cooldown(side, Time.time);
            // Icon priority is the selected power, then the active group call, then none. An
            // out-of-range ticket index shows no icon. When the icon shows, the status moves to
            // 128 and narrows to 234.
            int showIndex = selected >= 0 ? selected : current != null && current.Active ? current.PowerIndex : -1; activeIcon.sprite = showIndex >= 0 && showIndex < BradazaMobaPowerRulesR7619.Catalog.Length ? BradazaMobaUiArtR76219.Call(BradazaMobaPowerRulesR7619.Catalog[showIndex].Kind) : null; activeIcon.enabled = activeIcon.sprite != null; status.rectTransform.anchoredPosition = new Vector2(activeIcon.enabled ? 128 : 110, 0); status.rectTransform.sizeDelta = new Vector2(activeIcon.enabled ? 234 : 270, 28);
            // While aiming, Target owns the status text. Otherwise the text shows, in order: the
            // active call with remaining seconds rounded up and unit count, preparing, the
            // cooldown rounded up, or the key hint.
            if (selected < 0) status.text = current != null && current.Active ? BradazaMobaPowerRulesR7619.Catalog[current.PowerIndex].Name + " · " + Mathf.CeilToInt(powers.Rules.Remaining(current, Time.time)) + " sn · " + current.Bodies + " birim" : powers.Busy ? "Çağrı hazırlanıyor…" : cd > 0f ? "Takım çağrısı: " + Mathf.CeilToInt(cd) + " sn" : "U: takım çağrıları";
            // Window text is updated only while the menu is open.
            if (!open) return; heading.text = "TAKIM ÇAĞRILARI · " + score + " GÜÇ"; notice.text = powers.Notice + "\nPuan ortak · Aynı anda bir çağrı · 60 sn ortak bekleme";
            // Each card's label follows this order: sources not ready, this source missing,
            // usable, otherwise details. The tooltip shows the block reason or the placement hint.
            for (int i = 0; i < 6; i++) { string reason = powers.Block(i, Player); tips[i].Content = reason ?? "Alanı seç: 25 m · Görünür, yürünebilir zemin.\nPuan yalnız bütün birlikler hazırsa harcanır."; labels[i].text = !powers.SourcesReady ? "HAZIRLANIYOR" : !powers.Sources.Entries[i].Ready ? "KAYNAK EKSİK" : reason == null ? "ALAN SEÇ" : "AYRINTI"; buttons[i].GetComponent<Image>().color = reason == null ? new Color(.15f,.43f,.34f) : new Color(.16f,.21f,.23f); }
        }
        /// <summary>
        /// An open window scales to fit 980×620. For example, at 1280×720 the scale is min(1.306,
        /// 1.161) = 1.161. The strip's x is the layout's pixel offset from screen center divided by
        /// scale, turning it into canvas units.
        /// </summary>
        void LateUpdate() { if (canvas == null) return; float scale = open ? Mathf.Max(.1f, Mathf.Min(Screen.width / 980f, Screen.height / 620f)) : BradazaMobaHudLayoutR7614.Scale; canvas.GetComponent<CanvasScaler>().scaleFactor = canvas.scaleFactor = scale; strip.anchoredPosition = new Vector2((BradazaMobaHudLayoutR7614.CenterX - Screen.width * .5f) / scale, BradazaMobaHudLayoutR7614.PowerBottomR76206); }
        /// <summary>
        /// Lines are created on first aiming. If the shader is not found, preview stays null and
        /// Target skips drawing.
        /// </summary>
        void EnsureLines() { if (lineMaterial != null) return; Shader shader = Shader.Find("Sprites/Default"); if (shader == null) return; lineMaterial = new Material(shader); preview = Line("CagriAlanı"); range = Line("CagriMenzili"); }
        LineRenderer Line(string name) { GameObject line = new GameObject(name); line.transform.SetParent(transform, false); LineRenderer renderer = line.AddComponent<LineRenderer>(); renderer.sharedMaterial = lineMaterial; renderer.useWorldSpace = true; renderer.loop = true; renderer.positionCount = 32; renderer.widthMultiplier = .065f; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; return renderer; }
        /// <summary>
        /// Places 32 points at 2π/32 steps. Each point snaps to the sampled floor when one is found
        /// and is lifted 0.12 to avoid z-fighting with the ground.
        /// </summary>
        void DrawCircle(LineRenderer line, Vector3 center, float radius, Color color) { line.startColor = line.endColor = color; for (int i = 0; i < line.positionCount; i++) { float a = i * Mathf.PI * 2f / line.positionCount; Vector3 point = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius; if (powers.Practice.Match.SampleFloor(point, out Vector3 floor)) point = floor; line.SetPosition(i, point + Vector3.up * .12f); } }
        /// <summary>
        /// Closes first so the economy flag is released, then destroys the canvas, lines and the
        /// material this component created.
        /// </summary>
        public void Shutdown() { Close(); if (canvas != null) Destroy(canvas.gameObject); if (preview != null) Destroy(preview.gameObject); if (range != null) Destroy(range.gameObject); if (lineMaterial != null) Destroy(lineMaterial); enabled = false; }
        void OnDisable() { Close(); }
        /// <summary>
        /// Anchors and pivot share one point, so position is an offset from that point and size is
        /// absolute.
        /// </summary>
        static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size) { RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = rect.pivot = anchor; rect.anchoredPosition = position; rect.sizeDelta = size; return rect; }
        static RectTransform Panel(Transform parent, string name, Vector2 position, Vector2 size, Color color) { RectTransform rect = Rect(parent, name, new Vector2(.5f, .5f), position, size); Image image = rect.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false; return rect; }
        /// <summary>
        /// An instance method because it reads the font field set in Initialize. Labels never take
        /// raycasts, so they do not block their buttons.
        /// </summary>
        Text Label(Transform parent, string value, Vector2 position, Vector2 size, int fontSize) { Text text = Rect(parent, "Metin", new Vector2(.5f, .5f), position, size).gameObject.AddComponent<Text>(); text.font = font; text.fontSize = fontSize; text.text = value; text.alignment = TextAnchor.MiddleCenter; text.color = new Color(.91f,.95f,.96f); text.raycastTarget = false; text.supportRichText = false; return text; }
        static Image IconAt(Transform parent, Sprite sprite, Vector2 position, Vector2 size) { Image image = Rect(parent, "Ikon_R76219", new Vector2(.5f, .5f), position, size).gameObject.AddComponent<Image>(); image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false; image.enabled = sprite != null; return image; }
        /// <summary>
        /// Each click suppresses pointer clicks before running the action, so the same click does
        /// not also reach the world.
        /// </summary>
        Button ButtonAt(Transform parent, string text, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action) { RectTransform rect = Panel(parent, text, position, size, new Color(.13f,.28f,.31f)); Image image = rect.GetComponent<Image>(); image.raycastTarget = true; Button button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(() => { BradazaPointerUtility.SuppressClicks(); action(); }); Label(rect, text, Vector2.zero, size - new Vector2(8, 4), 18); return button; }
    }
}
