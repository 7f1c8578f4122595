/*
 * Replaces the hardware mouse pointer in gameplay scenes with a software cursor whose image
 * depends on what lies under the pointer. A static scene hook creates one controller for a scene
 * that contains a PlayerCombatController. Awake loads an animation manifest and four fallback
 * textures, then builds a hidden RawImage whose texture, uvRect, pivot and size hold the current
 * cursor image. Each frame, EvaluateState picks a state from UI hover, ability targeting and a
 * sphere cast for targets, SetState picks a clip or fallback texture, UpdateAnimation advances
 * frames, and OnGUI draws the image while the hardware cursor is hidden.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.Core
{
    /// <summary>Full desktop cursor state replacement for the stable Mouse pointer.</summary>
    [DefaultExecutionOrder(100), DisallowMultipleComponent]
    public sealed class GameCursorController : MonoBehaviour
    {
        public GameCursorState CurrentState => currentState;
        /// <summary>
        /// True only when a texture loaded into each of the four fallback slots; Awake logs an
        /// error when this is false and no animated clip loaded either.
        /// </summary>
        public bool HasAllTextures => fallback[0] != null && fallback[1] != null && fallback[2] != null && fallback[3] != null;

        [System.Serializable]
        private sealed class CursorFrame { public int x, y, width, height; public float hotspotX, hotspotY; }
        [System.Serializable]
        private sealed class CursorClip
        {
            public string name, texture; public float displaySize;
            /// <summary>
            /// sequence lists frame indices in play order and durations holds seconds per step, so
            /// both arrays must have equal length.
            /// </summary>
            public CursorFrame[] frames; public int[] sequence; public float[] durations;
            /// <summary>
            /// Filled at load time rather than from JSON: the loaded atlas and the sum of
            /// durations, which LoadAnimations keeps positive for every stored clip.
            /// </summary>
            [System.NonSerialized] public Texture2D atlas; [System.NonSerialized] public float totalDuration;
        }
        [System.Serializable]
        private sealed class CursorLibrary { public CursorClip[] clips; }

        /// <summary>
        /// Valid clips keyed by clip name, matched in SetState against state names or the key
        /// Magic.
        /// </summary>
        private readonly Dictionary<string, CursorClip> clips = new();
        /// <summary>
        /// Indexed by the integer value of GameCursorState and loaded from Cursors/Cursor_ followed
        /// by the state name.
        /// </summary>
        private readonly Texture2D[] fallback = new Texture2D[4];
        private Camera gameplayCamera;
        private PlayerCombatController playerCombat;
        private AbilityController abilityController;
        private RawImage softwareCursor;
        private RectTransform softwareCursorRect;
        private bool drawCursor;
        private Vector2 pointerPosition;
        /// <summary>
        /// Starts at an out-of-range value so the first SetState call never takes the early return.
        /// </summary>
        private GameCursorState currentState = (GameCursorState)(-1);
        private CursorClip activeClip;
        private string activeKey;
        /// <summary>
        /// A displayedFrame of -1 matches no frame index, which forces UpdateAnimation to apply a
        /// frame after each state change.
        /// </summary>
        private float clipStarted; private int displayedFrame = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallSceneHook()
        {
            // Removing before adding keeps a single subscription if this initializer runs more
            // than once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateForCurrentScene()
        {
            // Handles the scene active at startup; the existence check in HandleSceneLoaded turns
            // a repeat call for the same scene into a no-op.
            HandleSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode _)
        {
            // Only one controller may exist at a time, even when scenes load additively.
            if (FindAnyObjectByType<GameCursorController>() != null) return;
            var belongsToGameplayScene = false;
            foreach (var root in scene.GetRootGameObjects())
            {
                // Includes inactive children, so a scene whose player starts disabled still counts
                // as gameplay.
                if (root.GetComponentInChildren<PlayerCombatController>(true) != null)
                {
                    belongsToGameplayScene = true;
                    break;
                }
            }
            if (!belongsToGameplayScene) return;

            var cursor = new GameObject("=== BRADAZA PC CURSOR ===");
            cursor.AddComponent<GameCursorController>();
        }

        private void Awake()
        {
            // Slot i loads the texture named after the state whose value is i.
            for (var i = 0; i < fallback.Length; i++)
                fallback[i] = Resources.Load<Texture2D>("Cursors/Cursor_" + ((GameCursorState)i));
            BradazaPointerUtility.EnsureInputActions();
            if (enabled && FindAnyObjectByType<BradazaMouseInputR05>() == null)
                gameObject.AddComponent<BradazaMouseInputR05>();

            // Clips, the RawImage and the player references must all exist before SetState, which
            // writes to softwareCursor and reads abilityController to choose the clip key.
            LoadAnimations();
            CreateSoftwareCursor();
            FindGameplayReferences();
            // Resets the hardware cursor to the system image, since that cursor is shown whenever
            // the software cursor is not drawn.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            SetState(GameCursorState.Default);
            Debug.Log("[BRADAZA CURSOR R05] Ready. Animated states=" + clips.Count +
                "; fallback textures=" + HasAllTextures, this);
            if (clips.Count == 0 && !HasAllTextures)
                Debug.LogError("[BRADAZA CURSOR R05] Cursor resources missing. Copy the complete R05 Assets folder into the project.", this);
        }

        private void LoadAnimations()
        {
            var manifest = Resources.Load<TextAsset>("Cursors/Animated/CursorAnimations");
            if (manifest == null) return;
            var library = JsonUtility.FromJson<CursorLibrary>(manifest.text);
            if (library?.clips == null) return;
            foreach (var clip in library.clips)
            {
                // A clip with no name, no frames, or empty or mismatched sequence and durations is
                // skipped rather than failing the whole load.
                if (string.IsNullOrEmpty(clip.name) || clip.frames == null || clip.frames.Length == 0 ||
                    clip.sequence == null || clip.durations == null || clip.sequence.Length == 0 ||
                    clip.sequence.Length != clip.durations.Length) continue;
                clip.atlas = Resources.Load<Texture2D>(clip.texture);
                if (clip.atlas == null) continue;
                var valid = true;
                for (var i = 0; i < clip.sequence.Length; i++)
                {
                    // An out-of-range frame index or a non-positive duration rejects the clip,
                    // which keeps totalDuration positive for Mathf.Repeat and keeps every sequence
                    // index in bounds.
                    if (clip.sequence[i] < 0 || clip.sequence[i] >= clip.frames.Length || clip.durations[i] <= 0f) { valid = false; break; }
                    clip.totalDuration += clip.durations[i];
                }
                // Each frame must lie fully inside the atlas; for example, a 32-wide frame at x
                // 100 needs an atlas at least 132 pixels wide.
                foreach (var frame in clip.frames)
                    if (frame.width <= 0 || frame.height <= 0 || frame.x < 0 || frame.y < 0 ||
                        frame.x + frame.width > clip.atlas.width || frame.y + frame.height > clip.atlas.height)
                        valid = false;
                // A later clip with the same name replaces the earlier one.
                if (valid) clips[clip.name] = clip;
            }
        }

        private void Update()
        {
            BradazaPointerUtility.SampleInput();
        }

        private void LateUpdate()
        {
            // Prefers the mouse and falls back to any other pointer device.
            var pointer = Mouse.current != null ? (Pointer)Mouse.current : Pointer.current;
            // With no pointer the hardware cursor is shown and nothing is drawn.
            if (pointer == null) { softwareCursor.enabled = false; drawCursor = false; Cursor.visible = true; return; }
            // References are searched again each frame while any is missing, which picks up a
            // player or camera that appears after this controller.
            if (gameplayCamera == null || playerCombat == null || abilityController == null) FindGameplayReferences();
            var point = pointer.position.ReadValue();
            pointerPosition = point;
            var overUi = BradazaPointerUtility.IsOverUi(point);
            SetState(EvaluateState(point, overUi));
            UpdateAnimation();

            softwareCursorRect.anchoredPosition = point;
            var inside = point.x >= 0f && point.y >= 0f && point.x <= Screen.width && point.y <= Screen.height;
            var hasTexture = softwareCursor.texture != null;
            // The RawImage stays disabled so the canvas does not render it; it only holds the
            // image that OnGUI draws.
            softwareCursor.enabled = false;
            var hasFocus = Application.isEditor || Application.isFocused;
            // Drawn only when the pointer is on screen, the window has focus or runs in the
            // editor, an image exists, and the cursor is not locked; the hardware cursor is hidden
            // exactly when this is true.
            drawCursor = inside && hasFocus && hasTexture && Cursor.lockState != CursorLockMode.Locked;
            Cursor.visible = !drawCursor;
        }

        private void OnGUI()
        {
            if (Event.current == null) return;
            // GUI event positions start at the top-left, so y is flipped into the bottom-left
            // screen space that the pointer device and ScreenPointToRay use.
            pointerPosition = new Vector2(Event.current.mousePosition.x, Screen.height - Event.current.mousePosition.y);
            BradazaPointerUtility.ReportGuiEvent(Event.current, pointerPosition);
            // Every GUI event is reported, but state evaluation and drawing happen only on
            // Repaint.
            if (Event.current.type != EventType.Repaint || softwareCursor == null) return;
            var overUi = BradazaPointerUtility.IsOverUi(pointerPosition);
            SetState(EvaluateState(pointerPosition, overUi));
            UpdateAnimation();
            var inside = pointerPosition.x >= 0f && pointerPosition.y >= 0f &&
                pointerPosition.x < Screen.width && pointerPosition.y < Screen.height;
            drawCursor = inside && (Application.isEditor || Application.isFocused) && softwareCursor.texture != null && Cursor.lockState != CursorLockMode.Locked;
            Cursor.visible = !drawCursor;
            if (!drawCursor) return;

            // Matrix, color and depth are saved here and restored after drawing, so the cursor's
            // settings do not leak into other OnGUI code.
            var previousMatrix = GUI.matrix;
            var previousColor = GUI.color;
            var previousDepth = GUI.depth;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.depth = -32768;
            var size = softwareCursorRect.sizeDelta;
            var pivot = softwareCursorRect.pivot;
            // Converts the pivot-anchored rectangle to GUI space; for example, pivot (0,1), a
            // 24-pixel image and pointer (100,500) on a 1080-high screen give rect
            // (100,580,24,24), which puts the image's top-left corner at the pointer.
            var guiRect = new Rect(pointerPosition.x - pivot.x * size.x,
                Screen.height - pointerPosition.y - (1f - pivot.y) * size.y, size.x, size.y);
            GUI.DrawTextureWithTexCoords(guiRect, softwareCursor.texture, softwareCursor.uvRect, true);
            GUI.matrix = previousMatrix; GUI.color = previousColor; GUI.depth = previousDepth;
        }

        private GameCursorState EvaluateState(Vector2 point, bool overUi)
        {
            // UI hover takes priority, then ability targeting, then whatever target lies under the
            // pointer.
            if (overUi) return GameCursorState.Default;
            if (abilityController != null && abilityController.IsTargeting)
                return abilityController.TargetingPointValid ? GameCursorState.Select : GameCursorState.Invalid;

            var target = FindTargetAt(point);
            if (target == null) return GameCursorState.Default;
            // Attack marks the target that is already selected; any other living target shows
            // Select.
            return playerCombat != null && playerCombat.SelectedTarget == target ? GameCursorState.Attack : GameCursorState.Select;
        }

        private Targetable FindTargetAt(Vector2 point)
        {
            if (gameplayCamera == null) return null;
            var ray = gameplayCamera.ScreenPointToRay(point);
            Targetable best = null;
            var bestDistance = float.PositiveInfinity;
            // Casts a 0.3-unit sphere up to 300 units along the view ray against all layers,
            // ignoring triggers.
            var hits = Physics.SphereCastAll(ray, 0.3f, 300f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                // Walks up from the hit collider to a Targetable parent and skips dead combatants
                // and farther hits, so the nearest living target wins whatever order the hits
                // arrive in.
                var targetable = hit.collider.GetComponentInParent<Targetable>();
                if (targetable == null || targetable.Combatant == null || !targetable.Combatant.IsAlive || hit.distance >= bestDistance) continue;
                best = targetable; bestDistance = hit.distance;
            }
            return best;
        }

        private void FindGameplayReferences()
        {
            gameplayCamera = Camera.main;
            // When no Player-tagged object exists, the earlier combat and ability references are
            // left as they were.
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            playerCombat = player.GetComponent<PlayerCombatController>();
            abilityController = player.GetComponent<AbilityController>();
        }

        public void SetState(GameCursorState state)
        {
            // Attack for a fire or frost mage uses the clip named Magic; if that clip is missing,
            // the Attack fallback texture is used, because the fallback index comes from the state
            // rather than the key.
            var key = state == GameCursorState.Attack && abilityController != null &&
                (abilityController.IsFireMage || abilityController.IsFrostMage)
                ? "Magic" : state.ToString();
            // Setting the same state and key again does nothing, so calling this every frame does
            // not restart the animation.
            if (currentState == state && activeKey == key) return;
            currentState = state;
            activeKey = key;
            clips.TryGetValue(key, out activeClip);
            // Unscaled time keeps the cursor animating while the game time scale is zero.
            clipStarted = Time.unscaledTime;
            displayedFrame = -1;
            if (activeClip != null) { UpdateAnimation(); return; }
            // Without a clip, the state's fallback texture fills the whole 24-pixel image; Default
            // pivots at its top-left corner and other states at the centre.
            var index = Mathf.Clamp((int)state, 0, fallback.Length - 1);
            softwareCursor.texture = fallback[index];
            softwareCursor.uvRect = new Rect(0f, 0f, 1f, 1f);
            softwareCursorRect.pivot = (int)state == (int)GameCursorState.Default
                ? new Vector2(0f, 1f) : new Vector2(.5f, .5f);
            softwareCursorRect.sizeDelta = Vector2.one * 24f;
        }

        private void UpdateAnimation()
        {
            if (activeClip == null) return;
            // Time since the state began, wrapped into the clip length; for example, durations 0.1
            // and 0.2 with 0.25 s elapsed pass step 0 and leave 0.15 s in step 1.
            var elapsed = Mathf.Repeat(Time.unscaledTime - clipStarted, activeClip.totalDuration);
            var step = 0;
            // The loop stops at the last step, so the index stays in range even if rounding leaves
            // a remainder.
            while (step < activeClip.sequence.Length - 1 && elapsed >= activeClip.durations[step])
                elapsed -= activeClip.durations[step++];
            var frameIndex = activeClip.sequence[step];
            // The image is rewritten only when the frame changes.
            if (frameIndex == displayedFrame) return;
            displayedFrame = frameIndex;
            var frame = activeClip.frames[frameIndex];
            var atlas = activeClip.atlas;
            softwareCursor.texture = atlas;
            // Frame y counts from the atlas top, so v is flipped; for example, a frame at y 0 that
            // is 32 high in a 128-high atlas gets v 0.75 and height 0.25, the top quarter.
            softwareCursor.uvRect = new Rect(
                frame.x / (float)atlas.width,
                1f - (frame.y + frame.height) / (float)atlas.height,
                frame.width / (float)atlas.width,
                frame.height / (float)atlas.height);
            // Turns the hotspot pixels into a normalized pivot with y flipped; for example,
            // hotspot (0,0) gives pivot (0,1), the top-left corner.
            softwareCursorRect.pivot = new Vector2(frame.hotspotX / frame.width,
                1f - frame.hotspotY / frame.height);
            // Width is displaySize and height keeps the frame's aspect ratio; for example,
            // displaySize 32 on a 32x48 frame gives 32x48.
            softwareCursorRect.sizeDelta = new Vector2(activeClip.displaySize,
                activeClip.displaySize * frame.height / frame.width);
        }

        private void CreateSoftwareCursor()
        {
            var canvasObject = new GameObject("BradazaCursorCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // The highest sorting order with constant pixel size puts the canvas above other
            // overlay canvases and keeps sizes in screen pixels.
            canvas.sortingOrder = short.MaxValue;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            var imageObject = new GameObject("BradazaCursorImage", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            imageObject.transform.SetParent(canvasObject.transform, false);
            softwareCursor = imageObject.GetComponent<RawImage>();
            // With raycastTarget off, the cursor image does not block UI raycasts.
            softwareCursor.raycastTarget = false;
            softwareCursor.enabled = false;
            softwareCursor.color = Color.white;
            softwareCursorRect = imageObject.GetComponent<RectTransform>();
            // Anchoring at the bottom-left corner makes anchoredPosition equal the screen pixel
            // position written in LateUpdate.
            softwareCursorRect.anchorMin = softwareCursorRect.anchorMax = Vector2.zero;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus hands control back to the hardware cursor; after focus returns, the
            // next LateUpdate or repaint decides again.
            if (focused) return;
            drawCursor = false;
            if (softwareCursor != null) softwareCursor.enabled = false;
            Cursor.visible = true;
        }

        private void OnDisable()
        {
            // Per-frame updates stop while disabled, so the hardware cursor is made visible here.
            drawCursor = false;
            if (softwareCursor != null) softwareCursor.enabled = false;
            Cursor.visible = true;
        }

        private void OnDestroy()
        {
            // Restores a visible system cursor so it is not left hidden after this controller is
            // gone.
            Cursor.visible = true;
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }
}
