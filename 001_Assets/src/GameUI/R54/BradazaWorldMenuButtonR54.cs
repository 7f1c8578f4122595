/*
 * Adds an in-game button for returning to the main menu, for one named world scene only. A static
 * scene hook creates the component once per load of that scene. Awake makes sure an Input System
 * event system exists, then builds an overlay canvas whose button opens a confirmation panel.
 * Opening the panel pauses time and frees the cursor, cancelling restores the saved state, and
 * confirming runs a coroutine that saves through the account runtime and starts loading the main
 * menu. The flags isOpen, saving and transitioning gate the button handlers so these steps cannot
 * overlap.
 */
using System;
using System.Collections;
using Bradaza.Account;
using Bradaza.Core;
using Bradaza.Loot.R36;
using Bradaza.Player;
using Bradaza.Progression;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.GameUI.R54
{
    [DisallowMultipleComponent]
    public sealed class BradazaWorldMenuButtonR54 : MonoBehaviour
    {
        private Canvas canvas;
        private GameObject confirmation;
        private Button returnButton;
        private Button cancelButton;
        private Text status;
        /// <summary>
        /// isOpen is true from the first Show until Cancel or a started scene load; while it is
        /// true, the previous time scale and cursor state are held for restoring.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// saving covers the save and the load request, transitioning is set only once the load has
        /// started, and Failed clears both.
        /// </summary>
        private bool saving;
        private bool transitioning;
        private float previousTimeScale;
        private bool previousCursorVisible;
        private CursorLockMode previousCursorLock;

        /// <summary>
        /// Runs once after the first scene loads; removing the handler before adding it keeps it
        /// registered only once even if this runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only the one world scene gets a menu, and an existing instance prevents a second
            // one.
            if (scene.name != "Bradaza_LargeWorld_R26_AcikDunya 1" ||
                FindAnyObjectByType<BradazaWorldMenuButtonR54>() != null)
            {
                return;
            }

            GameObject menu = new GameObject("R54_Oyun_Ici_Ana_Menu");
            // Moving the object into the loaded scene ties its lifetime to that scene, so it is
            // destroyed when that scene unloads.
            SceneManager.MoveGameObjectToScene(menu, scene);
            menu.AddComponent<BradazaWorldMenuButtonR54>();
        }

        private void Awake()
        {
            EnsureEventSystem();
            BuildInterface();
        }

        private void Update()
        {
            if (canvas == null)
            {
                return;
            }

            BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
            // Re-checked every frame: the button canvas shows only for a signed-in account and
            // while no hero selection screen is active.
            canvas.enabled = account != null && account.IsAuthenticated &&
                             HeroSelectionScreen.ActiveScreen == null;
        }

        private void Open()
        {
            if (isOpen || transitioning)
            {
                return;
            }

            // When the main menu scene is not in the build, the panel still opens, but with the
            // return button disabled and an explanation in the status text.
            if (!Application.CanStreamedLevelBeLoaded("Assets/_Game/Scenes/Bradaza_MainMenu.unity"))
            {
                Show("Ana menü sahnesi Build Profiles listesinde yok.");
                returnButton.interactable = false;
                return;
            }

            Show("İlerlemen kaydedilip ana menüye dönülecek.");
        }

        private void Show(string message)
        {
            // Only the first Show stores state and pauses, so a later Show that only changes the
            // message cannot overwrite the saved time scale with the paused value of 0.
            if (!isOpen)
            {
                previousTimeScale = Time.timeScale;
                previousCursorVisible = Cursor.visible;
                previousCursorLock = Cursor.lockState;
                Time.timeScale = 0f;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                isOpen = true;
            }
            confirmation.SetActive(true);
            status.text = message;
            // Both buttons stay disabled while a save is running.
            returnButton.interactable = !saving;
            cancelButton.interactable = !saving;
            BradazaPointerUtility.SuppressClicks();
        }

        private void Cancel()
        {
            if (saving || transitioning || !isOpen)
            {
                return;
            }

            // Puts back the time scale and cursor state that Show saved.
            confirmation.SetActive(false);
            isOpen = false;
            Time.timeScale = previousTimeScale;
            Cursor.visible = previousCursorVisible;
            Cursor.lockState = previousCursorLock;
            BradazaPointerUtility.SuppressClicks();
        }

        private void Confirm()
        {
            if (saving || transitioning)
            {
                return;
            }

            StartCoroutine(SaveAndReturn());
        }

        private IEnumerator SaveAndReturn()
        {
            // Repeats the build check so that a missing scene fails before anything is saved.
            if (!Application.CanStreamedLevelBeLoaded("Assets/_Game/Scenes/Bradaza_MainMenu.unity"))
            {
                Failed("Ana menü sahnesi Build Profiles listesinde yok.");
                yield break;
            }

            saving = true;
            returnButton.interactable = cancelButton.interactable = false;
            status.text = "İlerleme kaydediliyor…";

            // Saving needs an initialized profile in the scene and an account runtime that
            // implements the R54 menu interface; otherwise the panel reports the problem and
            // nothing is saved.
            BradazaProfileR32 profile = FindAnyObjectByType<BradazaProfileR32>();
            IBradazaMenuProfileR54 account = BradazaAccountRuntimeR33.Instance as IBradazaMenuProfileR54;
            if (profile == null || !profile.IsInitialized || account == null)
            {
                Failed("Kayıt bağlantısı hazır değil. R54 kurulum uyarısını kontrol et.");
                yield break;
            }

            bool complete = false, success = false;
            string message = null;
            // The save routine is waited on and its callback fills the locals; a callback that
            // never ran counts as a failure, the same as ok being false.
            yield return account.SaveBeforeMenuR54((ok, detail) =>
            {
                complete = true;
                success = ok;
                message = detail;
            });
            if (!complete || !success)
            {
                Failed(string.IsNullOrEmpty(message) ? "İlerleme kaydedilemedi. Tekrar dene." : message);
                yield break;
            }

            AsyncOperation operation = null;
            string loadFailure = null;
            // LoadSceneAsync can throw or return null; both cases end in Failed, with the
            // exception message appended when there is one.
            try
            {
                operation = SceneManager.LoadSceneAsync(
                    "Assets/_Game/Scenes/Bradaza_MainMenu.unity", LoadSceneMode.Single);
            }
            catch (Exception exception)
            {
                loadFailure = exception.Message;
            }
            if (operation == null)
            {
                Failed(loadFailure == null
                    ? "Ana menü açılamadı. Build Profiles sahnelerini kontrol et."
                    : "Ana menü açılamadı: " + loadFailure);
                yield break;
            }

            // The loot runtime is disconnected only after the load request was accepted, so a
            // failed load leaves it connected.
            if (BradazaLootRuntimeR36.Instance != null)
            {
                BradazaLootRuntimeR36.Instance.Disconnect();
            }
            transitioning = true;
            // Time scale goes back to 1 so the main menu does not load paused, and clearing isOpen
            // stops OnDestroy from restoring the pre-pause state when this object unloads with the
            // scene.
            Time.timeScale = 1f;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            BradazaPointerUtility.SuppressClicks();
            isOpen = false;
            // In Single mode the world scene, and this object with it, is unloaded as the main
            // menu loads.
            yield return operation;
        }

        private void Failed(string message)
        {
            // Re-arms the panel after any failure: the flags are cleared, the game stays paused
            // while the panel is open, cancel is always usable, and return is usable only if the
            // main menu scene is in the build.
            saving = false;
            transitioning = false;
            if (isOpen)
            {
                Time.timeScale = 0f;
            }
            returnButton.interactable = Application.CanStreamedLevelBeLoaded(
                "Assets/_Game/Scenes/Bradaza_MainMenu.unity");
            cancelButton.interactable = true;
            status.text = message;
        }

        private void OnDestroy()
        {
            // Restores time and cursor state only when the object is destroyed while the panel is
            // open, so unloading mid-dialog does not leave the game paused.
            if (!isOpen)
            {
                return;
            }
            Time.timeScale = previousTimeScale;
            Cursor.visible = previousCursorVisible;
            Cursor.lockState = previousCursorLock;
        }

        private static void EnsureEventSystem()
        {
            // Reuses the current EventSystem or any existing one, and creates one only when none
            // is found.
            EventSystem eventSystem = EventSystem.current != null ?
                EventSystem.current : FindAnyObjectByType<EventSystem>();
            if (eventSystem == null)
            {
                eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            }

            InputSystemUIInputModule module = eventSystem.GetComponent<InputSystemUIInputModule>();
            if (module == null)
            {
                module = eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            }
            // Default actions are assigned only when pointer position or left click is missing, so
            // actions that are already configured are kept.
            if (module.point == null || module.point.action == null ||
                module.leftClick == null || module.leftClick.action == null)
            {
                module.AssignDefaultActions();
            }
            // Every other input module on the same object is disabled, so only the Input System
            // module feeds the UI.
            foreach (BaseInputModule legacy in eventSystem.GetComponents<BaseInputModule>())
            {
                if (legacy != module)
                {
                    legacy.enabled = false;
                }
            }
            eventSystem.enabled = module.enabled = true;
            EventSystem.current = eventSystem;
        }

        private void BuildInterface()
        {
            GameObject canvasObject = new GameObject("R54_Menu_Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This overlay canvas draws above any overlay canvases with a lower sorting order.
            canvas.sortingOrder = 490;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against 1920x1080, weighting width and height equally.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = .5f;

            // With anchor and pivot both at the top right, the 156x44 button sits 24 px left of
            // that corner and 18 px below it.
            Button open = MakeButton(Rect("MenuButton", canvasObject.transform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-24, -18), new Vector2(156, 44)),
                "ANA MENÜ", Open);
            open.GetComponent<Image>().color = new Color(.12f, .10f, .08f, .96f);

            // The full-screen dimmed overlay is the object shown and hidden as the confirmation,
            // and its Image also catches pointer clicks aimed at UI beneath it.
            RectTransform overlay = Rect("Onay_Perdesi", canvasObject.transform,
                Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            overlay.offsetMin = overlay.offsetMax = Vector2.zero;
            overlay.gameObject.AddComponent<Image>().color = new Color(.015f, .018f, .026f, .78f);
            confirmation = overlay.gameObject;
            RectTransform frame = Rect("Onay_Cercevesi", overlay,
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                Vector2.zero, new Vector2(510, 234));
            frame.gameObject.AddComponent<Image>().color = new Color(.48f, .35f, .17f, 1f);
            RectTransform inner = Rect("Onay_Ici", frame, Vector2.zero, Vector2.one,
                new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // Insetting the inner panel 2 px on each side leaves a 2 px border of the frame colour
            // around it.
            inner.offsetMin = new Vector2(2, 2);
            inner.offsetMax = new Vector2(-2, -2);
            inner.gameObject.AddComponent<Image>().color = new Color(.045f, .058f, .068f, 1f);
            MakeText(Rect("Baslik", inner, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(0, 74), new Vector2(460, 40)),
                "ANA MENÜYE DÖN", 25, new Color(.96f, .82f, .55f));
            status = MakeText(Rect("Durum", inner, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(0, 18), new Vector2(462, 60)),
                "İlerlemen kaydedilip ana menüye dönülecek.", 18, Color.white);
            // The buttons are centred at x -111 and +111 and are 198 wide, so they span -210 to
            // -12 and 12 to 210, leaving a 24 px gap between them.
            returnButton = MakeButton(Rect("Onayla", inner, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(-111, -72), new Vector2(198, 47)),
                "KAYDET VE DÖN", Confirm);
            cancelButton = MakeButton(Rect("Vazgec", inner, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(111, -72), new Vector2(198, 47)),
                "VAZGEÇ", Cancel);
            // The panel starts hidden until Open calls Show.
            confirmation.SetActive(false);
        }

        /// <summary>
        /// With stretched anchors, sizeDelta is relative to the parent, so callers pass a zero size
        /// and set the offsets afterwards.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max,
            Vector2 pivot, Vector2 position, Vector2 size)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static Text MakeText(RectTransform rect, string value, int size, Color color)
        {
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = color;
            text.text = value;
            // Labels ignore raycasts so that clicks on a caption reach the button underneath.
            text.raycastTarget = false;
            return text;
        }

        private static Button MakeButton(RectTransform rect, string caption, Action clicked)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(.24f, .18f, .10f, 1);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The lambda adapts the Action to the button's click event.
            button.onClick.AddListener(() => clicked());
            RectTransform text = Rect("Yazi", rect, Vector2.zero, Vector2.one,
                new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // Zero offsets make the caption fill the whole button.
            text.offsetMin = text.offsetMax = Vector2.zero;
            MakeText(text, caption, 18, new Color(.97f, .92f, .79f));
            return button;
        }
    }
}
