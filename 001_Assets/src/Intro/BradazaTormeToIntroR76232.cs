/*
 * Plays a five-second full-screen logo intro inside an additively loaded intro scene, then hands
 * control to the main menu. Static hooks registered before the first scene load call TryStart when
 * the launcher bridge signals a ready session or when a scene loads. TryStart creates one host
 * object, which loads the intro scene, moves itself into it, builds an overlay canvas and captures
 * input. Update drives every animation from realtime elapsed since start, and at five seconds a
 * coroutine waits one frame, restores input, and either loads the menu or unloads the intro scene.
 * The static completed, loading and instance flags allow at most one run per play session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Account;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.Intro
{
    /// <summary>
    /// The very low execution order runs this Update ahead of components with a higher order value,
    /// so event systems are re-blocked each frame before they act.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    [DisallowMultipleComponent]
    public sealed class BradazaTormeToIntroR76232 : MonoBehaviour
    {
        /// <summary>
        /// The fade-out curve in Update also ends at 5 s, so the two values must change together.
        /// </summary>
        private const float Duration = 5.0f;
        /// <summary>
        /// This is a Resources-relative path without an extension. If the texture fails to load,
        /// the intro is skipped for the whole session.
        /// </summary>
        private const string LogoResource = "BradazaIntroR76232/tormeto";

        /// <summary>
        /// The instance field holds the one live host from creation until failure, finish or
        /// destroy. completed stops every later trigger. loading covers the additive scene load
        /// before Initialize runs.
        /// </summary>
        private static BradazaTormeToIntroR76232 instance;
        private static bool completed;
        private static bool loading;

        private CanvasGroup rootGroup;
        private CanvasGroup logoGroup;
        private GraphicRaycaster rootRaycaster;
        private Image backdropImage;
        private RectTransform logoRect;
        private RectTransform lightLine;
        private RawImage cyanGlow;
        private RawImage goldGlow;
        private RawImage sweep;
        private Image lightLineImage;
        private Texture2D radialTexture;
        private Texture2D sweepTexture;
        /// <summary>
        /// This uses realtimeSinceStartup, so the animation ignores Time.timeScale.
        /// </summary>
        private float startedAt;
        private bool initialized;
        /// <summary>
        /// finishing makes the end-of-intro branch in Update fire only once.
        /// </summary>
        private bool finishing;
        /// <summary>
        /// inputCaptured lets ReleaseInput restore state only once, even though the finish
        /// coroutine, OnDisable and OnDestroy all call it.
        /// </summary>
        private bool inputCaptured;
        private CursorLockMode previousCursorLock;
        private bool previousCursorVisible;

        /// <summary>
        /// These collections record each event system's and input module's original settings the
        /// first time they are seen, so ReleaseInput can put them back.
        /// </summary>
        private readonly List<EventSystemState> eventSystems = new List<EventSystemState>();
        private readonly Dictionary<BaseInputModule, bool> inputModules = new Dictionary<BaseInputModule, bool>();
        private readonly List<Mote> motes = new List<Mote>();

        /// <summary>
        /// Other code can poll this flag. It is true from the end of Initialize until ReleaseInput.
        /// </summary>
        public static bool IsBlockingInput { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad. This clears statics and handlers that
        /// survive between play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            BradazaLauncherBridgeR35.SessionReadyR38 -= LauncherReady;
            SceneManager.sceneLoaded -= SceneLoaded;
            instance = null;
            completed = false;
            loading = false;
            IsBlockingInput = false;
        }

        /// <summary>
        /// Removing each handler before adding it keeps a repeated call from subscribing twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            BradazaLauncherBridgeR35.SessionReadyR38 -= LauncherReady;
            BradazaLauncherBridgeR35.SessionReadyR38 += LauncherReady;
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        private static void LauncherReady() => TryStart();

        /// <summary>
        /// When the intro scene itself loads, TryStart runs directly. For any other scene it runs
        /// only after authentication, and TryStart still rejects scenes other than the intro or
        /// main menu.
        /// </summary>
        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Bradaza_TormeTo_Intro_R76232")
            {
                TryStart();
                return;
            }

            var runtime = BradazaAccountRuntimeR33.Instance;
            if (runtime != null && runtime.IsAuthenticated)
                TryStart();
        }

        /// <summary>
        /// Batch mode, an earlier run, an in-flight load or an existing host all make this a no-op.
        /// </summary>
        private static void TryStart()
        {
            var scene = SceneManager.GetActiveScene().name;
            var canStart =
                scene == "Bradaza_TormeTo_Intro_R76232" ||
                scene == "Bradaza_MainMenu";

            if (completed || loading || instance != null || Application.isBatchMode || !canStart)
                return;

            var logo = Resources.Load<Texture2D>(LogoResource);
            // completed is set so a missing logo is reported once and never retried.
            if (logo == null)
            {
                completed = true;
                Debug.LogError("[BRADAZA R76.20.32 INTRO] TALMELIX Games logosu bulunamadı: Resources/BradazaIntroR76232/tormeto.png");
                LoadMenuAfterBootstrapFailureR76232();
                return;
            }

            // This checks that the scene is in the build list before any host object is created.
            if (!Application.CanStreamedLevelBeLoaded("Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity"))
            {
                completed = true;
                Debug.LogError("[BRADAZA R76.20.32 INTRO] Intro sahnesi Build Settings listesinde bulunamadı: " +
                               "Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity");
                LoadMenuAfterBootstrapFailureR76232();
                return;
            }

            // loading is set before the coroutine starts, so triggers that arrive during the async
            // load return early.
            loading = true;
            var host = new GameObject("Bradaza_TormeTo_Intro_R76232",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster), typeof(CanvasGroup));
            host.hideFlags = HideFlags.None;
            instance = host.AddComponent<BradazaTormeToIntroR76232>();
            instance.StartCoroutine(instance.LoadIntroSceneR76232(logo));
        }

        /// <summary>
        /// C# forbids a yield inside a try that has a catch. For that reason, starting the load and
        /// awaiting it are split across separate blocks.
        /// </summary>
        private IEnumerator LoadIntroSceneR76232(Texture2D logo)
        {
            AsyncOperation operation = null;
            try
            {
                var existingScene = SceneManager.GetSceneByPath("Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity");
                // If the intro scene is already loaded, for example because the game booted into
                // it, it is reused and no load starts.
                if (!existingScene.IsValid() || !existingScene.isLoaded)
                {
                    operation = SceneManager.LoadSceneAsync(
                        "Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity",
                        LoadSceneMode.Additive);
                }

                if (operation == null && (!existingScene.IsValid() || !existingScene.isLoaded))
                    throw new InvalidOperationException("Intro sahnesi için yükleme işlemi başlatılamadı.");
            }
            catch (Exception exception)
            {
                FailIntroLoadR76232(exception.Message);
                yield break;
            }

            if (operation != null)
                yield return operation;

            // The scene is looked up again after loading, because the handle taken before the load
            // may not be valid yet.
            var introScene = SceneManager.GetSceneByPath("Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity");
            if (!introScene.IsValid() || !introScene.isLoaded)
            {
                FailIntroLoadR76232("Intro sahnesi yükleme tamamlandıktan sonra bulunamadı.");
                yield break;
            }

            try
            {
                // After the move, gameObject.scene is the intro scene. FinishAfterGuardFrame
                // relies on that to choose between loading the menu and unloading the scene. An
                // exception thrown here or in Initialize takes the failure path.
                SceneManager.MoveGameObjectToScene(gameObject, introScene);
                Initialize(logo);
                completed = true;
                loading = false;
            }
            catch (Exception exception)
            {
                FailIntroLoadR76232(exception.Message);
            }
        }

        /// <summary>
        /// This marks the run completed so it is not retried, falls back to the menu, and destroys
        /// the host. OnDestroy then releases any captured input.
        /// </summary>
        private void FailIntroLoadR76232(string reason)
        {
            completed = true;
            loading = false;
            Debug.LogError("[BRADAZA R76.20.32 INTRO] Intro sahnesi açılamadı: " + reason);
            if (instance == this)
                instance = null;
            LoadMenuAfterBootstrapFailureR76232();
            Destroy(gameObject);
        }

        /// <summary>
        /// This acts only while the intro scene is active, so a failure triggered from the main
        /// menu leaves the menu in place.
        /// </summary>
        private static void LoadMenuAfterBootstrapFailureR76232()
        {
            if (SceneManager.GetActiveScene().name != "Bradaza_TormeTo_Intro_R76232")
                return;

            if (!Application.CanStreamedLevelBeLoaded("Assets/_Game/Scenes/Bradaza_MainMenu.unity"))
                return;

            SceneManager.LoadSceneAsync(
                "Assets/_Game/Scenes/Bradaza_MainMenu.unity",
                LoadSceneMode.Single);
        }

        /// <summary>
        /// A sorting order of 32760, near the 32767 limit, keeps the overlay above other overlay
        /// canvases. A match value of 0.5 scales evenly from width and height against 1366×768.
        /// </summary>
        private void Initialize(Texture2D logo)
        {
            var canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32760;
            rootRaycaster = GetComponent<GraphicRaycaster>();
            if (rootRaycaster != null)
                rootRaycaster.enabled = true;

            var scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1366, 768);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            rootGroup = GetComponent<CanvasGroup>();
            rootGroup.alpha = 1.0f;
            rootGroup.interactable = true;
            rootGroup.blocksRaycasts = true;

            BuildPresentation(logo);

            // The cursor state is saved before it is overridden so ReleaseInput can restore it.
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Input.ResetInputAxes();
            BradazaPointerUtility.SuppressClicks();
            IsBlockingInput = inputCaptured = true;
            BlockEventSystems();

            // The timer starts after the presentation is built, so build time does not shorten the
            // animation.
            startedAt = Time.realtimeSinceStartup;
            initialized = true;
            Debug.Log("[BRADAZA R76.20.32 INTRO] TALMELIX Games · 5 saniyelik intro başladı.");
        }

        /// <summary>
        /// Children draw in creation order: backdrop, then motes, glows, logo frame, and finally
        /// the light line. The backdrop is the one raycast target, so it absorbs clicks while
        /// blocksRaycasts is on.
        /// </summary>
        private void BuildPresentation(Texture2D logo)
        {
            var backdrop = CreateRect("Black_Backdrop", transform);
            Stretch(backdrop);
            backdropImage = backdrop.gameObject.AddComponent<Image>();
            backdropImage.color = new Color(0.002f, 0.005f, 0.009f, 1.0f);
            backdropImage.raycastTarget = true;
            // The radial texture must exist before BuildMotes runs, because every mote uses it.
            radialTexture = CreateRadialTexture(192);
            sweepTexture = CreateSweepTexture(96);

            BuildMotes(backdrop);

            cyanGlow = CreateRawImage("Cyan_Glow", backdrop, radialTexture);
            Center(cyanGlow.rectTransform, new Vector2(760, 760));
            cyanGlow.color = new Color(0.04f, 0.65f, 1.00f, 0.21f);

            goldGlow = CreateRawImage("Gold_Glow", backdrop, radialTexture);
            Center(goldGlow.rectTransform, new Vector2(620, 620));
            goldGlow.color = new Color(1.00f, 0.58f, 0.08f, 0.11f);

            logoRect = CreateRect("Logo_Frame", backdrop);
            Center(logoRect, new Vector2(500, 500));
            // RectMask2D clips the moving sweep to the 500×500 logo frame.
            logoRect.gameObject.AddComponent<RectMask2D>();
            logoGroup = logoRect.gameObject.AddComponent<CanvasGroup>();
            logoGroup.alpha = 0.0f;

            var logoImage = CreateRawImage("TormeTo_Logo", logoRect, logo);
            Stretch(logoImage.rectTransform);
            logoImage.color = Color.white;

            sweep = CreateRawImage("Cyan_Gold_Light_Sweep", logoRect, sweepTexture);
            Center(sweep.rectTransform, new Vector2(112, 720));
            sweep.rectTransform.localEulerAngles = new Vector3(0, 0, -18);
            sweep.rectTransform.anchoredPosition = new Vector2(-390, 0);
            // The sweep starts off the left edge with zero alpha, and Update moves and fades it.
            sweep.color = new Color(0.72f, 0.95f, 1.00f, 0.0f);

            lightLine = CreateRect("Light_Line", backdrop);
            // The line is anchored 13.5% up from the bottom. Its width is 0 until Update grows it.
            lightLine.anchorMin = lightLine.anchorMax = new Vector2(0.5f, 0.135f);
            lightLine.sizeDelta = new Vector2(0, 2);
            lightLineImage = lightLine.gameObject.AddComponent<Image>();
            lightLineImage.raycastTarget = false;
            lightLineImage.color = new Color(0.12f, 0.74f, 1.00f, 0.65f);
        }

        /// <summary>
        /// The fixed seed gives the same layout every run. Sizes fall between 4 and 15 units, and
        /// origins fall within ±610 by ±310 of centre. Indices 0, 3, 6, 9, 12 and 15 are gold,
        /// making 6 of the 16, and the rest are cyan. All start transparent.
        /// </summary>
        private void BuildMotes(RectTransform parent)
        {
            var random = new System.Random(76232);
            for (var index = 0; index < 16; index++)
            {
                var image = CreateRawImage("Light_Mote_" + (index + 1), parent, radialTexture);
                var rect = image.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                var size = 4.0f + (float)random.NextDouble() * 11.0f;
                rect.sizeDelta = new Vector2(size, size);
                var mote = new Mote
                {
                    rect = rect,
                    image = image,
                    origin = new Vector2(-610 + (float)random.NextDouble() * 1220, -310 + (float)random.NextDouble() * 620),
                    phase = (float)random.NextDouble() * Mathf.PI * 2.0f,
                    speed = 0.45f + (float)random.NextDouble() * 0.75f
                };
                rect.anchoredPosition = mote.origin;
                image.color = index % 3 == 0 ? new Color(1.00f, 0.64f, 0.18f, 0.0f) : new Color(0.16f, 0.78f, 1.00f, 0.0f);
                motes.Add(mote);
            }
        }

        private void Update()
        {
            if (!initialized || finishing)
                return;

            // This runs every frame to catch event systems that appeared after Initialize, such as
            // ones in newly loaded scenes. The cursor is forced again in case other code changed
            // it.
            BlockEventSystems();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;

            var elapsed = Mathf.Max(0, Time.realtimeSinceStartup - startedAt);
            // appear rises from 0 to 1 between 0.22 and 1.15 s. At 0.685 s it is InverseLerp 0.5,
            // which smooths to 0.5. exit stays 1 until 4 s, is 0.5 at 4.5 s and is 0 at 5 s.
            var appear = Smooth01(Mathf.InverseLerp(0.22f, 1.15f, elapsed));
            var exit = 1.0f - Smooth01(Mathf.InverseLerp(4.00f, 5.00f, elapsed));
            rootGroup.alpha = exit;
            logoGroup.alpha = appear;

            // pulse swings from 0 to 1 with a period of about 2.56 s. The logo grows from 0.82 to
            // 1.0 scale with a pulse of up to 0.9%.
            var pulse = 0.5f + 0.5f * Mathf.Sin(elapsed * 2.45f);
            var logoScale = Mathf.Lerp(0.82f, 1.0f, appear) * (1.0f + pulse * 0.009f * appear);
            logoRect.localScale = Vector3.one * logoScale;
            cyanGlow.rectTransform.localScale = Vector3.one * (1.0f + pulse * 0.055f);
            goldGlow.rectTransform.localScale = Vector3.one * (1.04f - pulse * 0.035f);

            var cyan = cyanGlow.color;
            // The two glows run in antiphase. Cyan alpha peaks at 0.25 when pulse is 1, and gold
            // peaks at 0.15 when pulse is 0.
            cyan.a = (0.12f + pulse * 0.13f) * appear;
            cyanGlow.color = cyan;
            var gold = goldGlow.color;
            gold.a = (0.07f + (1.0f - pulse) * 0.08f) * appear;
            goldGlow.color = gold;

            // The sweep crosses from −390 to 390 between 1.55 and 3.25 s. Its alpha is
            // sin(πt)·0.52, which is 0 at both ends and highest at 2.4 s. InverseLerp clamps the
            // value, so outside that window the sweep sits invisible at an edge.
            var sweepT = Mathf.InverseLerp(1.55f, 3.25f, elapsed);
            sweep.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-390, 390, sweepT), 0);
            var sweepColor = sweep.color;
            sweepColor.a = Mathf.Sin(sweepT * Mathf.PI) * 0.52f * appear;
            sweep.color = sweepColor;

            // The line widens from 0 to 420 units between 0.72 and 1.55 s.
            lightLine.sizeDelta = new Vector2(420 * Smooth01(Mathf.InverseLerp(0.72f, 1.55f, elapsed)), 2);
            var lineColor = lightLineImage.color;
            lineColor.a = (0.35f + pulse * 0.35f) * appear;
            lightLineImage.color = lineColor;
            AnimateMotes(elapsed, appear);

            // Raycast blocking stops at once, while input modules stay disabled until the finish
            // coroutine releases them a frame later.
            if (elapsed >= Duration)
            {
                rootGroup.alpha = 0.0f;
                StopBlockingPointerR76237();
                finishing = true;
                StartCoroutine(FinishAfterGuardFrame());
            }
        }

        /// <summary>
        /// Each mote wobbles ±9 units sideways and drifts upward at 4 + 4·speed units per second.
        /// With speed from 0.45 to 1.2, that is 5.8 to 8.8, or at most 44 units over five seconds.
        /// Alpha twinkles between 0.025 and 0.185, scaled by appear.
        /// </summary>
        private void AnimateMotes(float elapsed, float appear)
        {
            foreach (var mote in motes)
            {
                var twinkle = 0.5f + 0.5f * Mathf.Sin(mote.phase + elapsed * mote.speed * 2.0f);
                mote.rect.anchoredPosition = mote.origin + new Vector2(
                    Mathf.Sin(mote.phase + elapsed * 0.23f) * 9.0f,
                    elapsed * (4.0f + mote.speed * 4.0f));
                var color = mote.image.color;
                color.a = appear * (0.025f + twinkle * 0.16f);
                mote.image.color = color;
            }
        }

        private IEnumerator FinishAfterGuardFrame()
        {
            // The scene is captured first, so the later checks use the scene the host lived in.
            var introScene = gameObject.scene;
            StopBlockingPointerR76237();
            BradazaPointerUtility.SuppressClicks();
            Input.ResetInputAxes();
            // After clicks are suppressed and axes reset, one frame passes before input modules
            // are re-enabled.
            yield return null;
            ReleaseInput();
            completed = true;
            initialized = false;
            // Both hooks are dropped so later scene loads no longer reach TryStart.
            BradazaLauncherBridgeR35.SessionReadyR38 -= LauncherReady;
            SceneManager.sceneLoaded -= SceneLoaded;
            Debug.Log("[BRADAZA R76.20.32 INTRO] TALMELIX Games introsu tamamlandı.");

            if (instance == this)
                instance = null;

            // When the intro scene is active, a single-mode menu load replaces it. Otherwise the
            // intro sits additively beside another scene, and only the intro is unloaded.
            var shouldLoadMenuFromIntro =
                introScene.IsValid() &&
                introScene.isLoaded &&
                introScene.path == "Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity" &&
                SceneManager.GetActiveScene() == introScene;

            if (shouldLoadMenuFromIntro)
            {
                var loadMenu = SceneManager.LoadSceneAsync(
                    "Assets/_Game/Scenes/Bradaza_MainMenu.unity",
                    LoadSceneMode.Single);
                if (loadMenu == null)
                    Debug.LogError("[BRADAZA R76.20.32 INTRO] Intro tamamlandı fakat ana menü yüklemesi başlatılamadı.");
            }
            else if (introScene.IsValid() &&
                     introScene.isLoaded &&
                     introScene.path == "Assets/_Game/Scenes/Bradaza_TormeTo_Intro_R76232.unity")
            {
                SceneManager.UnloadSceneAsync(introScene);
            }

            // OnDestroy still runs ReleaseInput, but inputCaptured is already false, so only the
            // pointer-blocking reset repeats.
            Destroy(gameObject);
        }

        /// <summary>
        /// Every step is null-checked because OnDestroy can reach this after a failed load, before
        /// Initialize assigned anything.
        /// </summary>
        private void StopBlockingPointerR76237()
        {
            if (rootGroup != null)
            {
                rootGroup.interactable = false;
                rootGroup.blocksRaycasts = false;
            }

            if (rootRaycaster == null)
                rootRaycaster = GetComponent<GraphicRaycaster>();
            if (rootRaycaster != null)
                rootRaycaster.enabled = false;

            if (backdropImage != null)
                backdropImage.raycastTarget = false;
        }

        private void BlockEventSystems()
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets. The scene validity
            // check skips those that are not in a scene.
            var systems = Resources.FindObjectsOfTypeAll<EventSystem>();
            for (var index = 0; index < systems.Length; index++)
            {
                var system = systems[index];
                if (system == null || !system.gameObject.scene.IsValid())
                    continue;

                // The original state is recorded only on first sight. The per-frame calls would
                // otherwise overwrite it with the already-disabled values.
                var state = eventSystems.Find(item => item.system == system);
                if (state == null)
                {
                    state = new EventSystemState
                    {
                        system = system,
                        navigation = system.sendNavigationEvents,
                        selection = system.currentSelectedGameObject
                    };
                    eventSystems.Add(state);
                }

                system.sendNavigationEvents = false;
                system.SetSelectedGameObject(null);
                var modules = system.GetComponents<BaseInputModule>();
                for (var moduleIndex = 0; moduleIndex < modules.Length; moduleIndex++)
                {
                    var module = modules[moduleIndex];
                    // The ContainsKey check keeps each module's original enabled flag rather than
                    // the false value set on an earlier frame.
                    if (module == null || inputModules.ContainsKey(module))
                        continue;
                    inputModules.Add(module, module.enabled);
                    module.enabled = false;
                }
            }
        }

        /// <summary>
        /// Pointer blocking is always turned off, while the restore below runs only once per
        /// capture.
        /// </summary>
        private void ReleaseInput()
        {
            StopBlockingPointerR76237();
            if (!inputCaptured)
                return;
            inputCaptured = false;

            foreach (var item in inputModules)
            {
                if (item.Key != null)
                    item.Key.enabled = item.Value;
            }
            foreach (var item in eventSystems)
            {
                if (item.system == null)
                    continue;

                item.system.sendNavigationEvents = item.navigation;
                // The old selection is restored only if both the system and the selected object
                // are still active.
                if (item.system.isActiveAndEnabled && item.selection != null && item.selection.activeInHierarchy)
                    item.system.SetSelectedGameObject(item.selection);
            }
            inputModules.Clear();
            eventSystems.Clear();

            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
            BradazaPointerUtility.SuppressClicks();
            Input.ResetInputAxes();
            IsBlockingInput = false;
        }

        /// <summary>
        /// If the host is disabled mid-intro, input is restored immediately.
        /// </summary>
        private void OnDisable() => ReleaseInput();
        /// <summary>
        /// loading is cleared and instance released, so a host destroyed during loading leaves
        /// completed false and a later trigger can start again. The generated DontSave textures are
        /// created in code and must be destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseInput();
            loading = false;
            if (radialTexture != null)
                Destroy(radialTexture);
            if (sweepTexture != null)
                Destroy(sweepTexture);
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// worldPositionStays is false, so the child keeps its local layout values under the
        /// canvas.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            var rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            return rect;
        }

        private static RawImage CreateRawImage(string name, Transform parent, Texture texture)
        {
            var image = CreateRect(name, parent).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return image;
        }

        private static void Center(RectTransform rect, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// This is a smoothstep of 3t² − 2t³ on clamped input. For example, 0.25 gives 0.15625.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3.0f - 2.0f * value);
        }

        /// <summary>
        /// Alpha is 1 at the centre and falls to 0 at the inscribed circle's edge, with exponent
        /// 2.15, leaving the corners transparent. At distance 0.5, 0.5^2.15 ≈ 0.225, which gives
        /// alpha 57. Apply with true drops the CPU-side copy.
        /// </summary>
        private static Texture2D CreateRadialTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
            {
                name = "BradazaIntro_RadialGlow_R76232",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var dx = x / (size - 1.0f) * 2.0f - 1.0f;
                    var dy = y / (size - 1.0f) * 2.0f - 1.0f;
                    var distance = Mathf.Sqrt(dx * dx + dy * dy);
                    var alpha = Mathf.Pow(Mathf.Clamp01(1.0f - distance), 2.15f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255.0f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Each column's alpha peaks at the centre as (1 − |u|)^3.2. At u = 0.5 that is about
        /// 0.109, or alpha 28. All four rows are identical.
        /// </summary>
        private static Texture2D CreateSweepTexture(int width)
        {
            var texture = new Texture2D(width, 4, TextureFormat.RGBA32, false, true)
            {
                name = "BradazaIntro_LightSweep_R76232",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[width * 4];
            for (var x = 0; x < width; x++)
            {
                var value = Mathf.Pow(1.0f - Mathf.Abs(x / (width - 1.0f) * 2.0f - 1.0f), 3.2f);
                var alpha = (byte)Mathf.RoundToInt(value * 255.0f);
                for (var y = 0; y < 4; y++)
                    pixels[y * width + x] = new Color32(255, 255, 255, alpha);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// This holds one event system's navigation flag and selection before blocking.
        /// </summary>
        private sealed class EventSystemState
        {
            public EventSystem system;
            public bool navigation;
            public GameObject selection;
        }

        /// <summary>
        /// This holds per-mote animation inputs. origin is the fixed base that AnimateMotes offsets
        /// from each frame.
        /// </summary>
        private sealed class Mote
        {
            public RectTransform rect;
            public RawImage image;
            public Vector2 origin;
            public float phase;
            public float speed;
        }
    }
}
