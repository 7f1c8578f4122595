/*
 * A single host object is created after the first scene load and kept across scenes, giving an
 * Escape-key pause menu for practice matches. Every 0.35 s of unscaled time it looks for an active
 * practice component, and it closes itself whenever none is found. Opening builds the overlay on
 * first use, saves the cursor state and registers an external modal with the match UI. Closing
 * undoes each of these steps. The graphics-settings button closes this menu and passes that panel
 * a callback, which reopens the menu only if a practice match still exists.
 */
using Bradaza.Audio.R76228;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.PC;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>R76.20.28 arenada Esc ile açılan ortak oyun içi menü.</summary>
    [DefaultExecutionOrder(20000)]
    [DisallowMultipleComponent]
    public sealed class BradazaMobaEscapeMenuR76228 : MonoBehaviour
    {
        /// <summary>
        /// Cleared at subsystem registration, which runs before Boot, so that Boot can create a
        /// fresh host even when static fields survive between play sessions.
        /// </summary>
        private static BradazaMobaEscapeMenuR76228 instance;
        private BradazaMobaPracticeR768 practice;
        private Canvas canvas;
        private Button settingsButton;
        private bool open;
        private float nextResolve;
        /// <summary>
        /// Cursor state is captured in Open and written back in Close, so the menu leaves the
        /// cursor as the match had it.
        /// </summary>
        private bool previousCursorVisible;
        private CursorLockMode previousCursorLock;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (instance != null) return;
            GameObject host = new GameObject(nameof(BradazaMobaEscapeMenuR76228));
            DontDestroyOnLoad(host);
            instance = host.AddComponent<BradazaMobaEscapeMenuR76228>();
        }

        private void Update()
        {
            // Unscaled time keeps this rescan running even when timeScale is zero.
            if (Time.unscaledTime >= nextResolve)
            {
                nextResolve = Time.unscaledTime + 0.35f;
                ResolvePractice();
            }
            // Losing the practice match while the menu is open closes it, so the cursor and the
            // modal flag are not left in menu state.
            if (practice == null) { if (open) Close(); return; }
            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;
            // If the graphics panel is open, or used Escape on this frame, the keypress belongs to
            // that panel and must not also toggle this menu.
            if (BradazaPcGraphicsSettingsR7630.ConsumedEscapeFrame == Time.frameCount
                || BradazaPcGraphicsSettingsR7630.IsOpen) return;
            // Closing is always allowed, but opening is refused while the match UI blocks gameplay
            // or a hero selection screen is active.
            if (open) Close();
            else if (!BradazaMatchUiR7617.BlocksGameplay && HeroSelectionScreen.ActiveScreen == null) Open();
        }

        private void ResolvePractice()
        {
            // The cached component is kept while it is active and in a valid scene.
            // FindObjectsOfTypeAll also returns inactive and non-scene objects, and this check
            // filters them out. The first match found is used.
            if (practice != null && practice.isActiveAndEnabled && practice.gameObject.scene.IsValid()) return;
            practice = null;
            BradazaMobaPracticeR768[] matches = Resources.FindObjectsOfTypeAll<BradazaMobaPracticeR768>();
            for (int i = 0; i < matches.Length; i++)
                if (matches[i] != null && matches[i].isActiveAndEnabled && matches[i].gameObject.scene.IsValid())
                { practice = matches[i]; return; }
        }

        private void Open()
        {
            EnsureView();
            // These values are captured before the cursor is changed, so Close restores the state
            // from before the menu opened.
            previousCursorVisible = Cursor.visible;
            previousCursorLock = Cursor.lockState;
            open = true;
            canvas.enabled = true;
            BradazaMatchUiR7617.SetExternalModal(this, true);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            BradazaPointerUtility.SuppressClicks();
        }

        private void Close()
        {
            // Because of this guard, extra calls from OnDisable or a lost match do not restore
            // stale cursor values or unregister the modal again.
            if (!open) return;
            open = false;
            if (canvas != null) canvas.enabled = false;
            BradazaMatchUiR7617.SetExternalModal(this, false);
            Cursor.visible = previousCursorVisible;
            Cursor.lockState = previousCursorLock;
            BradazaPointerUtility.SuppressClicks();
        }

        private void LeaveMatch()
        {
            if (!open) return;
            // The menu is closed first so the cursor and modal state are restored before travel
            // begins.
            Close();
            BradazaMobaTravelR76.LeavePracticeToMainMenuR76228();
        }

        private void OpenGraphicsSettings()
        {
            if (!open) return;
            // Closing first releases the modal and cursor. The callback reopens the menu when the
            // settings panel returns.
            Close();
            BradazaPcGraphicsSettingsR7630.Open(ReturnFromGraphicsSettings);
        }

        private void ReturnFromGraphicsSettings()
        {
            // Resolving again here avoids waiting up to 0.35 s for the throttled check, and it
            // stops the menu from reopening after the match has ended.
            ResolvePractice();
            if (practice != null) Open();
        }

        private void EnsureView()
        {
            // The view is built once, under the persistent host, so it survives scene changes.
            if (canvas != null) return;
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            GameObject root = new GameObject("EscapeMenuCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 1200 draws this canvas above overlay canvases that have lower orders.
            canvas.sortingOrder = 1200;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The layout is scaled from 1366x768. A match value of 0.5 blends width and height
            // equally.
            scaler.referenceResolution = new Vector2(1366f, 768f);
            scaler.matchWidthOrHeight = 0.5f;
            RectTransform back = Rect("ArkaPlan", root.transform); Stretch(back);
            // The shade is a raycast target, so clicks outside the panel are caught here and do
            // not reach UI behind it.
            Image shade = back.gameObject.AddComponent<Image>(); shade.color = new Color(0.01f, 0.018f, 0.024f, 0.76f); shade.raycastTarget = true;
            RectTransform panel = Rect("Panel", back);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
            panel.sizeDelta = new Vector2(410f, 330f); panel.anchoredPosition = Vector2.zero;
            panel.gameObject.AddComponent<Image>().color = new Color(.035f, .055f, .068f, .99f);
            // Place anchors to the top-left corner. The title starts 25 px in and 24 px down, and
            // its 340 px width leaves 45 px on the right of the 410 px panel.
            Place(Label("Başlık", panel, font, "HIZLI MAÇ", 27, FontStyle.Bold).rectTransform, 25, -24, 340, 42);
            Text info = Label("Bilgi", panel, font, "Maç devam ediyor", 15, FontStyle.Normal);
            info.color = new Color(.7f, .76f, .79f);
            Place(info.rectTransform, 25, -65, 340, 28);
            // Buttons are anchored top-centre with a height of 46, so the y values -108, -172 and
            // -228 are the offsets of each button's top edge.
            settingsButton = Button("GoruntuAyarlari", panel, font, "GÖRÜNTÜ AYARLARI", new Vector2(0, -108));
            settingsButton.onClick.AddListener(OpenGraphicsSettings);
            Button resume = Button("Devam", panel, font, "DEVAM", new Vector2(0, -172));
            resume.onClick.AddListener(Close);
            Button leave = Button("Ayrıl", panel, font, "MAÇTAN AYRIL", new Vector2(0, -228));
            leave.onClick.AddListener(LeaveMatch);
            // The view is created hidden. Only Open enables it.
            canvas.enabled = false;
        }

        private static Button Button(string name, Transform parent, Font font, string text, Vector2 position)
        {
            RectTransform rect = Rect(name, parent);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(300f, 46f);
            Image image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.10f, .24f, .30f, 1f);
            Button button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            Text label = Label("Yazı", rect, font, text, 18, FontStyle.Bold);
            Stretch(label.rectTransform); label.alignment = TextAnchor.MiddleCenter;
            return button;
        }
        private static Text Label(string name, Transform parent, Font font, string value, int size, FontStyle style)
        {
            // Labels are not raycast targets, so clicks go through to the button image that owns
            // them.
            Text label = Rect(name, parent).gameObject.AddComponent<Text>();
            label.font = font; label.text = value; label.fontSize = size; label.fontStyle = style;
            label.color = Color.white; label.alignment = TextAnchor.MiddleCenter; label.raycastTarget = false;
            return label;
        }
        private static RectTransform Rect(string name, Transform parent)
        { RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); return rect; }
        /// <summary>
        /// Stretch fills the parent exactly, with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height); }
        /// <summary>
        /// If the component is disabled while the menu is open, the cursor and modal state are
        /// still restored.
        /// </summary>
        private void OnDisable() { if (open) Close(); }
        /// <summary>
        /// The modal is released unconditionally. The static instance is cleared only when it
        /// refers to this component.
        /// </summary>
        private void OnDestroy() { BradazaMatchUiR7617.SetExternalModal(this, false); if (instance == this) instance = null; }
    }
}
