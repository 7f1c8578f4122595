/*
 * Adds a "4v4 map" button to the main menu, beneath the button that enters the open world, and
 * drives entry into the map from it. On startup and on each scene load, a copy of this component
 * is attached to every BradazaMainMenuR34 in the scene named "Bradaza_MainMenu". Start clears any
 * stale pending entry, then tries to clone the world button. It shifts and renumbers the menu rows
 * below it and adds a hidden status label. Update retries the build every half second until it
 * succeeds, and afterwards tracks whether a requested load is still in progress. EnterMap checks
 * the account, the world scene, fog integration and the map definition. It then queues the entry
 * with BradazaMobaTravelR76 and asks the menu to start the world load, rolling back on any
 * failure. OnDestroy puts moved rows and labels back and removes the added objects.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Enemies;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Runs after components with a lower execution order value, including the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(3210)]
    [DisallowMultipleComponent]
    public sealed class BradazaMobaMainMenuR761 : MonoBehaviour
    {
        private const string ButtonName = "Menu_4v4_Harita_R761";

        /// <summary>
        /// Original positions and index texts of the rows pushed down by the clone, kept so
        /// OnDestroy can restore them.
        /// </summary>
        private readonly List<SavedRow> movedRows = new List<SavedRow>();
        /// <summary>
        /// Native menu buttons that already have CancelForNativeChoice attached; it keeps the
        /// listener from being added twice and lets OnDestroy remove it.
        /// </summary>
        private readonly List<Button> watchedButtons = new List<Button>();
        private Bradaza.MainMenu.BradazaMainMenuR34 menu;
        private CanvasGroup content;
        private Button worldButton;
        private Button mapButton;
        private GameObject loadingPanel;
        private Text statusLabel;
        /// <summary>
        /// True from a successful EnterMap until the load is seen to fail or another menu choice
        /// cancels it; while set, the map button is disabled.
        /// </summary>
        private bool awaitingWorld;
        private float nextBuildAttempt;

        /// <summary>
        /// Snapshot of one shifted menu row: its transform, its original anchored position, and its
        /// index label with the label's original text (null when the row has no label).
        /// </summary>
        private struct SavedRow
        {
            public RectTransform rect;
            public Vector2 position;
            public Text indexLabel;
            public string indexText;
        }

        /// <summary>
        /// Lets other code trigger the map entry as if the button had been pressed. It returns true
        /// if the entry is underway afterwards, either through this menu or through a pending or
        /// exploring state reported by the travel class. It returns false when not playing or when
        /// no active instance exists.
        /// </summary>
        public static bool BeginOnlineTravelR76226()
        {
            if (!Application.isPlaying) return false;
            var instance = FindAnyObjectByType<BradazaMobaMainMenuR761>(
                FindObjectsInactive.Include);
            if (instance == null || !instance.isActiveAndEnabled) return false;

            instance.EnterMap();
            return instance.awaitingWorld
                || BradazaMobaTravelR76.HasPendingMainMenuEntryR761
                || BradazaMobaTravelR76.IsExploringR76;
        }

        /// <summary>
        /// Clears the static handler at subsystem registration, so a play session that starts
        /// without a domain reload doesn't keep a handler from the last run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing before adding keeps a single subscription even if Bootstrap runs more than
            // once.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            // The scene that is already active when play starts is handled directly, since its
            // load may have completed before the handler was registered.
            InstallInScene(SceneManager.GetActiveScene());
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InstallInScene(scene);
        }

        private static void InstallInScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene.name != "Bradaza_MainMenu")
                return;

            foreach (var root in scene.GetRootGameObjects())
            {
                var menuInstances = root.GetComponentsInChildren<Bradaza.MainMenu.BradazaMainMenuR34>(true);
                for (var index = 0; index < menuInstances.Length; index++)
                {
                    // Skips menus that already have this component, so repeated scene-load
                    // callbacks don't stack copies.
                    if (menuInstances[index].GetComponent<BradazaMobaMainMenuR761>() != null) continue;
                    menuInstances[index].gameObject.AddComponent<BradazaMobaMainMenuR761>();
                }
            }
        }

        private void Start()
        {
            menu = GetComponent<Bradaza.MainMenu.BradazaMainMenuR34>();
            // Cancels any entry left queued from earlier, so a new menu instance always starts
            // with nothing pending.
            BradazaMobaTravelR76.CancelMainMenuEntryR761();
            TryBuildButton();
        }

        private void Update()
        {
            if (menu == null || !menu.isActiveAndEnabled) return;
            if (mapButton == null)
            {
                // Building is retried at most every 0.5 s of unscaled time, so it still retries
                // while the time scale is 0, until the menu content and world button exist.
                if (Time.unscaledTime >= nextBuildAttempt)
                {
                    nextBuildAttempt = Time.unscaledTime + 0.5f;
                    TryBuildButton();
                }
                return;
            }

            var account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            var authenticated = account != null && account.IsAuthenticated;
            // A pending entry is abandoned when the account is no longer authenticated, when the
            // loading panel is hidden, or when the menu content has become interactable again.
            // Each of these means the load did not carry on, and the message shown depends on
            // whether the user is still signed in.
            if (awaitingWorld && (!authenticated || !LoadingIsVisible()
                || content != null && content.interactable))
            {
                awaitingWorld = false;
                BradazaMobaTravelR76.CancelMainMenuEntryR761();
                ShowStatus(authenticated
                    ? "Yükleme tamamlanamadı. Menüdeki uyarıyı kontrol edip tekrar dene."
                    : "Haritaya girmek için hesabına yeniden giriş yap.");
            }
            mapButton.interactable = authenticated && !awaitingWorld && !LoadingIsVisible();
        }

        private void TryBuildButton()
        {
            if (menu == null || mapButton != null) return;
            // This local shadows the content field; the field is filled from it on the next lines.
            var content = menu.transform.Find("Authenticated_Menu_Content");
            if (content == null) return;
            this.content = content.GetComponent<CanvasGroup>();
            if (this.content == null) return;

            foreach (var button in content.GetComponentsInChildren<Button>(true))
            {
                if (!IsWorldButton(button)) continue;
                worldButton = button;
                break;
            }
            if (worldButton == null) return;

            var source = worldButton.transform as RectTransform;
            if (source == null) return;
            var parent = source.parent;

            // An existing button with this name, such as one left by another instance, is reused
            // and only rewired. In that case rows are not moved again and no status label is
            // built, so statusLabel stays null and ShowStatus does nothing.
            var existing = parent.Find(ButtonName);
            if (existing != null)
            {
                mapButton = existing.GetComponent<Button>();
                if (mapButton == null) return;
                mapButton.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                mapButton.onClick = new Button.ButtonClickedEvent();
                mapButton.onClick.AddListener(EnterMap);
                CacheLoadingPanel();
                WatchNativeButtons(parent);
                return;
            }

            var rows = new List<RectTransform>();
            // Fallback spacing (button height + 20) for when no row sits below the world button.
            var step = source.rect.height + 20f;
            foreach (Transform child in parent)
            {
                var row = child as RectTransform;
                // A row is shifted only if it is a "Menu_" button with the same anchors as the
                // world button, lies within 4 units of its x, and sits more than 1 unit below it.
                if (row == null || child == source || !child.name.StartsWith("Menu_", System.StringComparison.Ordinal)
                    || child.GetComponent<Button>() == null || row.anchorMin != source.anchorMin
                    || row.anchorMax != source.anchorMax
                    || Mathf.Abs(row.anchoredPosition.x - source.anchoredPosition.x) > 4f
                    || row.anchoredPosition.y >= source.anchoredPosition.y - 1f)
                {
                    continue;
                }
                rows.Add(row);
            }

            // Rows are sorted from the highest y down, so rows[0] is the row directly below the
            // world button and the index numbers are given top to bottom.
            rows.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
            if (rows.Count > 0)
            {
                // Example: world button at y = -100, height 60, nearest row at y = -180, so step =
                // max(72, 80) = 80. The clone is placed at -180 and each row moves down by 80.
                step = Mathf.Max(source.rect.height + 12f,
                    source.anchoredPosition.y - rows[0].anchoredPosition.y);
            }

            var clone = Instantiate(worldButton.gameObject, parent, false);
            clone.name = ButtonName;
            // Puts the clone right after the world button in sibling order, so it follows it in
            // the hierarchy.
            clone.transform.SetSiblingIndex(source.GetSiblingIndex() + 1);
            var rect = clone.GetComponent<RectTransform>();
            rect.anchoredPosition = source.anchoredPosition + Vector2.down * step;
            mapButton = clone.GetComponent<Button>();
            mapButton.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // A fresh click event drops every listener copied from the world button, including
            // persistent ones, so the clone only calls EnterMap.
            mapButton.onClick = new Button.ButtonClickedEvent();
            mapButton.onClick.AddListener(EnterMap);

            var titleLabel = NamedText(clone.transform, "Label");
            if (titleLabel != null) titleLabel.text = "4v4 HARİTA";
            var indexLabel = NamedText(clone.transform, "Index");
            // The clone takes index "02", and the shifted rows are renumbered from "03" in
            // top-to-bottom order, with their old texts saved for restoring.
            if (indexLabel != null) indexLabel.text = "02";
            var graphic = mapButton.targetGraphic as Image;
            if (graphic != null) graphic.color = new Color(0.07f, 0.29f, 0.24f, 0.98f);

            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                var label = NamedText(row, "Index");
                movedRows.Add(new SavedRow
                {
                    rect = row,
                    position = row.anchoredPosition,
                    indexLabel = label,
                    indexText = label != null ? label.text : null
                });
                row.anchoredPosition += Vector2.down * step;
                if (label != null) label.text = (index + 3).ToString("00");
            }

            // Bottom edge of the lowest button, computed as y minus height; the status label is
            // placed 14 units below it.
            var lowest = rect.anchoredPosition.y - rect.rect.height;
            foreach (var row in rows)
                lowest = Mathf.Min(lowest, row.anchoredPosition.y - row.rect.height);

            BuildStatus(parent, source, lowest - 14f);
            CacheLoadingPanel();
            WatchNativeButtons(parent);
            Debug.Log("[BRADAZA R76.1] Ana menüye 4v4 HARİTA düğmesi eklendi.", this);
        }

        private bool IsWorldButton(Button candidate)
        {
            // The clone is never taken as the world button, even though it was copied from it.
            if (candidate == null || candidate.name == ButtonName) return false;
            for (var index = 0; index < candidate.onClick.GetPersistentEventCount(); index++)
            {
                // The world button is the one whose persistent click calls this menu's EnterWorld;
                // if none matches, its exact object name is used as a fallback.
                if (candidate.onClick.GetPersistentTarget(index) == menu
                    && candidate.onClick.GetPersistentMethodName(index) == "EnterWorld")
                {
                    return true;
                }
            }
            return candidate.name == "Menu_DÜNYAYA_GİR";
        }

        private void CacheLoadingPanel()
        {
            var root = menu.transform.Find("World_Loading_R38");
            loadingPanel = root != null ? root.gameObject : null;
        }

        private bool LoadingIsVisible()
        {
            // Checks only the panel's own active flag, not whether its parents are active.
            return loadingPanel != null && loadingPanel.activeSelf;
        }

        private void WatchNativeButtons(Transform parent)
        {
            foreach (Transform child in parent)
            {
                var button = child.GetComponent<Button>();
                // Every other "Menu_" button sharing the parent gets a listener that cancels a
                // pending map entry, so choosing any native option clears the map state.
                if (button == null || button == mapButton
                    || !child.name.StartsWith("Menu_", System.StringComparison.Ordinal)
                    || watchedButtons.Contains(button))
                {
                    continue;
                }
                button.onClick.AddListener(CancelForNativeChoice);
                watchedButtons.Add(button);
            }
        }

        private void CancelForNativeChoice()
        {
            awaitingWorld = false;
            BradazaMobaTravelR76.CancelMainMenuEntryR761();
            ShowStatus(null);
        }

        private void EnterMap()
        {
            // Ignores the press while an entry is pending, while the button or menu content is not
            // interactable, or while the loading panel is showing; this also keeps repeat calls
            // through BeginOnlineTravelR76226 from queueing twice.
            if (awaitingWorld || menu == null || mapButton == null
                || !mapButton.IsInteractable() || content == null || !content.interactable
                || LoadingIsVisible())
            {
                return;
            }

            var account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            if (account == null || !account.IsAuthenticated)
            {
                ShowStatus("Önce hesabına giriş yap.");
                return;
            }

            const string worldScene = "Assets/_Game/Scenes/Bradaza_LargeWorld_R26_AcikDunya 1.unity";
            // Fails unless the open-world scene at this path is included in the build's scene
            // list.
            if (!Application.CanStreamedLevelBeLoaded(worldScene))
            {
                ShowStatus("Dünya sahnesi eksik. Bradaza açık dünya sahnesini Build Profiles listesine ekle.");
                return;
            }

            if (!BradazaMobaFogR762.IntegrationReady)
            {
                ShowStatus("Savaş sisi bağlantıları henüz hazır değil. Play'i durdur:\nBradaza > Haritalar > 4v4 Üç Yol Vadisi > R76.2 Savaş sisi bağlantılarını kur.");
                return;
            }
            var template = Resources.Load<GameObject>("BradazaMobaR76/MobaMapR76");
            var definition = template != null
                ? template.GetComponent<BradazaMobaMapR76>()
                : null;
            // Default reason in case no definition is found; ValidateMap can also leave it null,
            // so the message falls back to the same text.
            string mapReason = "Harita henüz kurulmadı.";
            if (definition == null || !definition.ValidateMap(out mapReason))
            {
                ShowStatus((mapReason ?? "Harita henüz kurulmadı.")
                    + "\nPlay'i durdur: Bradaza > Haritalar > 4v4 Üç Yol Vadisi > Kur veya güncelle.");
                return;
            }

            // The entry is queued with this menu scene's handle before the world load starts; if
            // queueing fails, nothing is started.
            if (!BradazaMobaTravelR76.QueueMainMenuEntryR761(gameObject.scene.handle))
            {
                ShowStatus("Haritaya giriş başlatılamadı. Hesap bağlantını kontrol edip tekrar dene.");
                return;
            }

            // Set before starting the load so Update treats the entry as pending; if the loading
            // panel has not appeared right after the call, or the call throws, the flag and queued
            // entry are rolled back.
            awaitingWorld = true;
            ShowStatus(null);
            try
            {
                menu.EnterQuickMatchWorldR76232();
                if (!LoadingIsVisible())
                {
                    awaitingWorld = false;
                    BradazaMobaTravelR76.CancelMainMenuEntryR761();
                    ShowStatus("Yükleme başlamadı. Menüdeki uyarıyı kontrol edip tekrar dene.");
                }
            }
            catch (System.Exception exception)
            {
                awaitingWorld = false;
                BradazaMobaTravelR76.CancelMainMenuEntryR761();
                ShowStatus("Haritaya giriş başlatılamadı. Console'daki R76.1 mesajını kontrol et.");
                Debug.LogError("[BRADAZA R76.1] Harita girişi: " + exception.Message, this);
            }
        }

        private void BuildStatus(Transform parent, RectTransform source, float top)
        {
            var parentObject = new GameObject(
                "R761_Harita_Menu_Bilgisi",
                typeof(RectTransform),
                typeof(Text));
            var rect = parentObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // The label sits right after the map button in sibling order, uses the world button's
            // anchors and pivot, and is at least 580 wide and 120 tall.
            rect.SetSiblingIndex(mapButton.transform.GetSiblingIndex() + 1);
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.anchoredPosition = new Vector2(source.anchoredPosition.x, top);
            rect.sizeDelta = new Vector2(Mathf.Max(580f, source.rect.width), 120f);
            statusLabel = parentObject.GetComponent<Text>();
            statusLabel.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            statusLabel.fontSize = 18;
            statusLabel.color = new Color(1f, 0.85f, 0.58f);
            statusLabel.alignment = TextAnchor.UpperLeft;
            statusLabel.raycastTarget = false;
            statusLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
            statusLabel.verticalOverflow = VerticalWrapMode.Truncate;
            // Starts hidden; ShowStatus shows it only when there is a message.
            parentObject.SetActive(false);
        }

        private void ShowStatus(string message)
        {
            if (statusLabel == null) return;
            // A null or empty message clears the text and hides the label.
            statusLabel.text = message ?? string.Empty;
            statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(message));
        }

        private static Text NamedText(Transform root, string name)
        {
            var child = root.Find(name);
            return child != null ? child.GetComponent<Text>() : null;
        }

        private void OnDestroy()
        {
            // Detaches the cancel listener from the native buttons, then returns each shifted row
            // to its saved position and index text before removing the added button and label.
            foreach (var button in watchedButtons)
            {
                if (button != null)
                    button.onClick.RemoveListener(CancelForNativeChoice);
            }

            foreach (var row in movedRows)
            {
                if (row.rect != null) row.rect.anchoredPosition = row.position;
                if (row.indexLabel != null) row.indexLabel.text = row.indexText;
            }
            if (mapButton != null) Destroy(mapButton.gameObject);
            if (statusLabel != null) Destroy(statusLabel.gameObject);
        }
    }
}
