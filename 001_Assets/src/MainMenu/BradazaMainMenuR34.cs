/*
 * Builds the main menu in code whenever the scene named Bradaza_MainMenu loads. A static
 * sceneLoaded handler calls Install, which reuses any menu component already in that scene or
 * creates a canvas object for one, and Awake then builds every UI element. Each frame Update reads
 * the account runtime singleton: rows are clickable only while signed in and not loading, and the
 * status line shows the menu's own notice, then the launcher status, then a welcome. BeginWorld
 * starts the world scene load and shows a loading panel, and WaitForWorld restores the menu if the
 * load leaves the menu scene in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Account;
using Bradaza.Core;
using Bradaza.HeroRoom.R40;
using Bradaza.PC;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.MainMenu
{
    /// <summary>
    /// R34 ana menü: Bradaza_MainMenu yüklenince kodla kurulur, hesap durumunu gösterir;
    /// satırlar yalnız oturum açıkken çalışır (ÇIKIŞ her zaman).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMainMenuR34 : MonoBehaviour
    {
        public const string SceneName = "Bradaza_MainMenu";
        /// <summary>
        /// A full asset path, used both to check that the scene is in the build and to load it.
        /// </summary>
        private const string WorldScene = "Assets/_Game/Scenes/Bradaza_LargeWorld_R26_AcikDunya 1.unity";

        /// <summary>
        /// The four list rows, switched on and off together; the quit button is kept outside this
        /// list so it stays clickable.
        /// </summary>
        private readonly List<Button> rows = new List<Button>();
        private RectTransform background;
        private CanvasGroup content;
        private GameObject loading;
        private Button quitButton;
        private Text status;
        /// <summary>
        /// A message set by the menu's own actions; it overrides the account status until an action
        /// clears it.
        /// </summary>
        private string notice;
        /// <summary>
        /// The last text written to the status label, so the label and the log change only when the
        /// text differs.
        /// </summary>
        private string shown;

        /// <summary>
        /// Runs before BeforeSceneLoad and removes any handler left from an earlier run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // Removing before adding keeps exactly one subscription even if Bootstrap runs more
            // than once.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Install(scene);
        }

        /// <summary>
        /// Returns null for any other scene, and returns an existing menu, including one on an
        /// inactive child, instead of building a second.
        /// </summary>
        public static BradazaMainMenuR34 Install(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene.name != SceneName)
            {
                return null;
            }
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                BradazaMainMenuR34 existing = root.GetComponentInChildren<BradazaMainMenuR34>(true);
                if (existing != null)
                {
                    return existing;
                }
            }

            GameObject menu = new GameObject("R34_Ana_Menu",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // A new GameObject goes into the active scene, which need not be the loaded one, so it
            // is moved into the menu scene explicitly.
            SceneManager.MoveGameObjectToScene(menu, scene);
            return menu.AddComponent<BradazaMainMenuR34>();
        }

        private void Awake()
        {
            // Resets time scale and cursor so the menu works even if an earlier scene left time
            // stopped or the cursor locked.
            Time.timeScale = 1f;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Bradaza.Player.HeroSelectionScreen.EnsureEventSystem(gameObject.scene);
            BuildInterface();
            Debug.Log("[BRADAZA R34] Ana menü hazır.", this);
        }

        private void Update()
        {
            BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
            bool signedIn = account != null && account.IsAuthenticated;
            // While the loading panel is up, rows stay disabled even for a signed-in player, which
            // blocks a second load.
            bool open = signedIn && !loading.activeSelf;
            content.interactable = open;
            // Signed-out players see the list dimmed to .55 opacity but still visible.
            content.alpha = signedIn ? 1f : .55f;
            foreach (Button row in rows)
            {
                row.interactable = open;
            }
            // The quit button is parented to the root, not the content group, so
            // content.interactable never disables it.
            quitButton.interactable = true;

            string text = notice;
            if (string.IsNullOrEmpty(text))
            {
                text = account == null ? "Hesap hizmeti başlatılamadı." : account.LauncherStatusR35;
            }
            if (string.IsNullOrEmpty(text))
            {
                // The welcome appears only when both the notice and the launcher status are empty;
                // the runtime stores an empty string for a null status.
                text = signedIn ? "Hoş geldin, " + account.Username + "." : "Başlatıcı bağlantısı bekleniyor…";
            }
            if (text != shown)
            {
                shown = status.text = text;
                Debug.Log("[BRADAZA R34] " + text, this);
            }
        }

        /// <summary>Menüdeki DÜNYAYA GİR satırı.</summary>
        public void EnterWorld()
        {
            BeginWorld();
        }

        /// <summary>R76.1 4v4 HARİTA: dünya sahnesi yüklenir, harita geçişi oradan devam eder.</summary>
        public void EnterQuickMatchWorldR76232()
        {
            BeginWorld();
        }

        private void BeginWorld()
        {
            if (loading.activeSelf)
            {
                return;
            }
            BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
            if (account == null || !account.IsAuthenticated)
            {
                notice = "Önce hesabına giriş yap.";
                return;
            }
            // False when the scene is not in the build list, checked before trying to load it.
            if (!Application.CanStreamedLevelBeLoaded(WorldScene))
            {
                notice = "Dünya sahnesi Build Profiles listesinde yok.";
                return;
            }

            AsyncOperation operation = null;
            string failure = null;
            // LoadSceneAsync may throw or return null; both cases become a notice and the menu
            // stays usable.
            try
            {
                operation = SceneManager.LoadSceneAsync(WorldScene, LoadSceneMode.Single);
            }
            catch (Exception exception)
            {
                failure = exception.Message;
            }
            if (operation == null)
            {
                notice = "Dünya açılamadı: " + (failure ?? "yükleme başlatılamadı");
                return;
            }

            notice = null;
            content.interactable = false;
            loading.SetActive(true);
            // Swallows clicks this frame and the next so the click that started the load is not
            // also read as a world click.
            BradazaPointerUtility.SuppressClicks();
            Debug.Log("[BRADAZA R34] Dünya yükleniyor: " + WorldScene, this);
            StartCoroutine(WaitForWorld(operation));
        }

        /// <summary>
        /// A Single-mode load unloads the menu scene and destroys this component, so code after the
        /// yield runs only when the menu survived, which is treated as a failed load; this != null
        /// uses Unity's destroyed-object check.
        /// </summary>
        private IEnumerator WaitForWorld(AsyncOperation operation)
        {
            yield return operation;
            if (this != null && gameObject.scene.isLoaded)
            {
                loading.SetActive(false);
                notice = "Dünya yüklenemedi. Tekrar dene.";
            }
        }

        private void OpenHeroes()
        {
            notice = null;
            BradazaHeroRoomFlowR40.Open();
        }

        private void OpenSettings()
        {
            notice = null;
            BradazaPcGraphicsSettingsR7630.Open();
        }

        /// <summary>
        /// The bridge lives on the account runtime's object, so it is found by type rather than
        /// held here.
        /// </summary>
        private void ReturnToLauncher()
        {
            BradazaLauncherBridgeR35 bridge = FindAnyObjectByType<BradazaLauncherBridgeR35>();
            if (bridge == null)
            {
                notice = "Başlatıcı bağlantısı bulunamadı.";
                return;
            }
            notice = null;
            bridge.ReturnToLauncher();
        }

        private void Quit()
        {
            Debug.Log("[BRADAZA R34] Oyundan çıkılıyor.", this);
            Application.Quit();
        }

        private void BuildInterface()
        {
            Canvas canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 100 draws the menu above overlay canvases with a lower order.
            canvas.sortingOrder = 100;
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of .5 blends width and height scaling against 1920×1080, so the layout stays
            // balanced on wider or taller screens.
            scaler.matchWidthOrHeight = .5f;

            // Siblings draw in creation order, so the background is created first and the loading
            // panel last, letting the panel cover everything when shown.
            background = Stretch("Arka_Plan", transform);
            background.gameObject.AddComponent<Image>().color = new Color(.02f, .026f, .034f, 1f);
            MakeText(Rect("Baslik", transform, new Vector2(0, 1), new Vector2(120, -110), new Vector2(900, 80)),
                "DORROBEX ONLINE", 56, new Color(.96f, .82f, .55f), TextAnchor.MiddleLeft);

            RectTransform list = Rect("Authenticated_Menu_Content", transform, new Vector2(0, 1),
                new Vector2(120, -260), new Vector2(620, 560));
            content = list.gameObject.AddComponent<CanvasGroup>();
            string[] titles = { "DÜNYAYA GİR", "KAHRAMANLARIM", "AYARLAR", "BAŞLATICIYA DÖN" };
            // Paired with titles by index, so both arrays must keep the same length and order.
            Action[] actions = { EnterWorld, OpenHeroes, OpenSettings, ReturnToLauncher };
            for (int index = 0; index < titles.Length; index++)
            {
                // Rows are 64 high and step down 76, leaving a 12-pixel gap; index 2 gives y -152
                // and the label "03".
                rows.Add(MakeRow(list, titles[index], (index + 1).ToString("00"), -index * 76f, actions[index]));
            }

            quitButton = MakeRow(transform, "ÇIKIŞ", "", 0f, Quit);
            RectTransform quit = (RectTransform)quitButton.transform;
            quit.anchorMin = quit.anchorMax = quit.pivot = Vector2.zero;
            // The bottom-left corner anchor puts the quit row 120 right and 140 up from the
            // screen's lower left.
            quit.anchoredPosition = new Vector2(120, 140);

            status = MakeText(Rect("Hesap_Durumu", transform, Vector2.zero, new Vector2(120, 60), new Vector2(1400, 60)),
                "", 20, new Color(1f, .85f, .58f), TextAnchor.MiddleLeft);
            status.fontStyle = FontStyle.Normal;

            // Full-screen panel at .94 opacity; while active, it hides the menu and also blocks
            // clicks to the rows under it.
            RectTransform panel = Stretch("World_Loading_R38", transform);
            panel.gameObject.AddComponent<Image>().color = new Color(.01f, .012f, .018f, .94f);
            MakeText(Stretch("Yazi", panel), "DÜNYA YÜKLENİYOR…", 34, new Color(.96f, .82f, .55f), TextAnchor.MiddleCenter);
            loading = panel.gameObject;
            loading.SetActive(false);
        }

        private Button MakeRow(Transform parent, string caption, string number, float y, Action clicked)
        {
            // Spaces in the caption become underscores in the object name, so "DÜNYAYA GİR" gives
            // "Menu_DÜNYAYA_GİR".
            RectTransform rect = Rect("Menu_" + caption.Replace(' ', '_'), parent, new Vector2(0, 1),
                new Vector2(0, y), new Vector2(460, 64));
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(.24f, .18f, .10f, .96f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The lambda calls the Action passed in, adapting it to the button's click event.
            button.onClick.AddListener(() => clicked());
            MakeText(Rect("Index", rect, new Vector2(0, 1), new Vector2(18, 0), new Vector2(60, 64)),
                number, 20, new Color(.84f, .64f, .32f), TextAnchor.MiddleLeft);
            MakeText(Rect("Label", rect, new Vector2(0, 1), new Vector2(84, 0), new Vector2(360, 64)),
                caption, 24, new Color(.97f, .92f, .79f), TextAnchor.MiddleLeft);
            return button;
        }

        /// <summary>
        /// Sets anchors and pivot to the same corner, so position is an offset from that corner;
        /// corner (0,1) with position (120,-110) puts the top-left of the rectangle 120 right of
        /// and 110 below the parent's top-left.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 corner, Vector2 position, Vector2 size)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = corner;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Stretches to fill the parent: anchors span zero to one and both offsets are zero, so the
        /// size follows the parent.
        /// </summary>
        private static RectTransform Stretch(string name, Transform parent)
        {
            RectTransform rect = Rect(name, parent, Vector2.zero, Vector2.zero, Vector2.zero);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(.5f, .5f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        private static Text MakeText(RectTransform rect, string value, int size, Color color, TextAnchor alignment)
        {
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.alignment = alignment;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = color;
            text.text = value;
            // Labels, including the wide status line, take no pointer raycasts, so only the row
            // images receive clicks.
            text.raycastTarget = false;
            return text;
        }
    }
}
