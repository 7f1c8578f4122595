/*
 * Keeps one persistent object alive across scenes that loads PC display, quality, frame-pacing and
 * volume settings from PlayerPrefs, applies them to the screen, QualitySettings, the URP asset and
 * every scene camera, and shows a code-built modal for editing them. Four snapshots are shared
 * state: saved (persisted), applied (live on the engine), draft (edited in the modal) and rollback
 * (the last applied state before a display change). The modal only edits the draft. Apply pushes
 * it live, and a change of display mode or resolution must be confirmed within a countdown or it
 * reverts. The static API creates the object on demand, so callers never need a scene reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UE = UnityEngine;
using Keyboard = UnityEngine.InputSystem.Keyboard;

namespace Bradaza.PC
{
    /// <summary>
    /// The very low execution order makes Awake and Update run ahead of most other scripts, so
    /// settings are live before other components start and Escape is claimed early in the frame.
    /// </summary>
    [DefaultExecutionOrder(-32000)][DisallowMultipleComponent]
    public sealed class BradazaPcGraphicsSettingsR7630 : MonoBehaviour
    {
        /// <summary>
        /// The integer values are stored in PlayerPrefs and clamped to 0..2 by Validate, so
        /// reordering them would change what saved data means.
        /// </summary>
        public enum DisplayMode { Fullscreen = 0, Borderless = 1, Windowed = 2 }
        /// <summary>
        /// Values 0..3 index the presets in ApplyPreset and the probe loop in UpdateDerivedPreset.
        /// Custom (4) means the detail fields match none of them.
        /// </summary>
        public enum QualityPreset { VeryLow = 0, Low = 1, Medium = 2, High = 3, Custom = 4 }
        public struct ResolutionChoice
        {
            public int width; public int height;
            /// <summary>
            /// Used for display text only. Equality checks elsewhere compare width and height
            /// directly.
            /// </summary>
            public string Label { get { return width + " × " + height; } }
        }

        /// <summary>
        /// Index 0..3 goes into the URP render scale. The modal shows these values as percentages,
        /// for example 0.85 shows as %85.
        /// </summary>
        private static readonly float[] RenderScales = { 0.60f, 0.75f, 0.85f, 1f };
        /// <summary>
        /// Indexed by fpsIndex and written to Application.targetFrameRate. The last entry, -1,
        /// means no cap and is labelled as unlimited by FpsLabelFor.
        /// </summary>
        private static readonly int[] FpsValues = { 30, 60, 90, -1 };
        /// <summary>
        /// Written on every Save. Its presence in PlayerPrefs is what LoadOrCreate uses to tell a
        /// first install from a returning one.
        /// </summary>
        private const int SchemaVersion = 1;
        private const string KeyRoot = "Bradaza.PC.Graphics.R7630.";
        /// <summary>
        /// The legacy keys are read only on a first install, to carry an older profile and FPS
        /// choice over into the new keys.
        /// </summary>
        private const string LegacyProfileKey = "Bradaza.R76228.GraphicsProfile";
        private const string LegacyFpsKey = "Bradaza.R76228.TargetFps";
        /// <summary>
        /// Length of the keep-or-revert countdown after a display change, measured in unscaled time
        /// so it still runs when the game is paused.
        /// </summary>
        private const float ConfirmationSeconds = 15f;

        /// <summary>
        /// Set to Time.frameCount on the frame this modal handles Escape, so other code can compare
        /// it against the current frame. It starts at -1, which matches no frame.
        /// </summary>
        public static int ConsumedEscapeFrame { get; private set; } = -1;
        private static BradazaPcGraphicsSettingsR7630 instance;
        /// <summary>
        /// Holds each camera's URP anti-aliasing, post-processing and HDR flags as first seen, so
        /// repeated passes build from the originals and not from values this class already
        /// overwrote.
        /// </summary>
        private readonly Dictionary<Camera, CameraState> cameraStates = new Dictionary<Camera, CameraState>();
        /// <summary>
        /// saved mirrors PlayerPrefs, applied is what the engine currently runs, draft is the
        /// modal's working copy, and rollback is set only while a display confirmation is pending.
        /// </summary>
        private SettingsSnapshot saved, applied, draft, rollback;
        private Action onClosed;
        private UniversalRenderPipelineAsset pipeline;
        private Canvas settingsCanvas;
        private GameObject settingsRoot, confirmationRoot;
        private Text confirmationText, statusText;
        private Text[] valueLabels;
        private Slider volumeSlider;
        private Canvas fpsCanvas;
        private Text fpsText;
        /// <summary>
        /// nextCameraScan rate-limits camera passes in Update. confirmationEndsAt is an
        /// unscaled-time deadline.
        /// </summary>
        private float confirmationEndsAt, nextCameraScan;
        private float fpsSampleTime; private int fpsSampleFrames;
        /// <summary>
        /// updatingVolume is raised while RefreshView writes the slider, so the slider listener
        /// ignores that write.
        /// </summary>
        private bool confirmationOpen, modalOpen, updatingVolume;
        private bool previousCursorVisible; private CursorLockMode previousCursorLock;
        /// <summary>
        /// Raw handle of the active scene when the modal opened. Update compares against it to
        /// close the modal when the scene changes.
        /// </summary>
        private ulong openedSceneHandle;

        /// <summary>
        /// A flat record of every setting. Copy is a shallow clone, which copies all of the data
        /// because every field is a value type.
        /// </summary>
        [Serializable]
        public sealed class SettingsSnapshot
        {
            public DisplayMode displayMode;
            public int width, height;
            public QualityPreset quality;
            public int renderScaleIndex;
            public int shadows;
            public int effects;
            public int antiAliasing;
            public int fpsIndex;
            public bool vSync;
            public bool fpsCounter;
            public float masterVolume;
            public SettingsSnapshot Copy() { return (SettingsSnapshot)MemberwiseClone(); }
        }

        /// <summary>
        /// Per-camera values captured once, before this class changes anything, so lower settings
        /// can later be undone back to them.
        /// </summary>
        private struct CameraState
        {
            public AntialiasingMode antiAliasing;
            public AntialiasingQuality antiAliasingQuality;
            public bool postProcessing, hdr, msaa;
        }

        /// <summary>
        /// Does not create the instance, so polling it never installs the component as a side
        /// effect.
        /// </summary>
        public static bool IsOpen { get { return instance != null && instance.modalOpen; } }
        /// <summary>
        /// Reads the saved preset, not the draft or the applied one, so it reflects only persisted
        /// choices. The Instance getter installs the component if it is missing.
        /// </summary>
        public static string ProfileLabel { get { return Instance.saved.quality == QualityPreset.VeryLow ? "ÇOK DÜŞÜK" : Instance.saved.quality == QualityPreset.Low ? "DÜŞÜK" : Instance.saved.quality == QualityPreset.Medium ? "ORTA" : Instance.saved.quality == QualityPreset.High ? "YÜKSEK" : "ÖZEL"; } }
        /// <summary>
        /// With VSync on, the FPS cap is ignored, so the label names VSync instead of a number.
        /// </summary>
        public static string FpsLabel { get { return Instance.saved.vSync ? "VSync / ekran yenilemesi" : FpsLabelFor(Instance.saved.fpsIndex); } }
        /// <summary>
        /// Lazily installs the singleton. In edit mode EnsureInstalled does nothing, so this can
        /// return null.
        /// </summary>
        private static BradazaPcGraphicsSettingsR7630 Instance { get { EnsureInstalled(); return instance; } }

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so the statics are cleared before
        /// EnsureInstalled checks them at the start of a play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { instance = null; ConsumedEscapeFrame = -1; }

        /// <summary>
        /// Runs before the first scene loads, so settings are applied before any scene object's
        /// Awake. It is also called through Instance by every static entry point.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void EnsureInstalled()
        {
            // Returns early outside play mode, or when an instance already exists, so only one
            // root object is ever created here.
            if (!UE.Application.isPlaying || instance != null) return;
            GameObject root = new GameObject("BradazaPcGraphicsSettingsR7630");
            DontDestroyOnLoad(root);
            instance = root.AddComponent<BradazaPcGraphicsSettingsR7630>();
        }

        /// <summary>
        /// Loads and applies the settings once per process lifetime. Later copies of the component
        /// destroy themselves.
        /// </summary>
        private void Awake()
        {
            // Removes a duplicate added by hand or through a scene, keeping the instance that was
            // installed first.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            DontDestroyOnLoad(gameObject);
            // Cached as a fallback. ApplyQuality fetches it again in case the active pipeline
            // asset changes.
            pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            saved = LoadOrCreate();
            applied = saved.Copy();
            // Passing true applies the saved resolution and window mode at startup, and not only
            // the quality values.
            ApplySettings(saved, true);
            // The counter is built after saved exists, because its initial visibility is read from
            // saved.fpsCounter.
            EnsureFpsCounter();
        }

        private void Update()
        {
            UpdateFpsCounter();
            // About every 0.75 seconds of unscaled time, re-applies camera settings so cameras
            // spawned after the last apply also get the anti-aliasing and HDR rules.
            if (Time.unscaledTime >= nextCameraScan) { nextCameraScan = Time.unscaledTime + 0.75f; ApplyCameraSettings(applied); }
            if (!modalOpen) return;
            // A scene change closes the modal without invoking the callback. CloseInternal also
            // rolls back a pending display change.
            if (SceneManager.GetActiveScene().handle.GetRawData() != openedSceneHandle) { CloseInternal(false); return; }
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                // Recorded before acting on Escape, so the same keypress can be recognised as
                // already handled.
                ConsumedEscapeFrame = UE.Time.frameCount;
                // While the confirmation is showing, Escape means revert. Otherwise it cancels the
                // whole modal and discards the draft.
                if (confirmationOpen) RevertDisplayChange(); else CloseInternal(true);
                return;
            }
            if (confirmationOpen)
            {
                // Ceiling makes the countdown read whole seconds from 15 down to 1. For example,
                // 14.2 seconds left shows 15, and 0.3 left shows 1.
                int seconds = Mathf.Max(0, Mathf.CeilToInt(confirmationEndsAt - Time.unscaledTime));
                if (confirmationText != null) confirmationText.text = "Bu görüntü ayarları korunsun mu?\n" + seconds + " saniye içinde onaylanmazsa geri dönülecek.";
                // On timeout the previous display state is restored automatically.
                if (Time.unscaledTime >= confirmationEndsAt) RevertDisplayChange();
            }
        }

        public static void Open(Action closed = null) { Instance.OpenInternal(closed); }
        /// <summary>
        /// Does nothing if the singleton was never created. Unlike Open, it does not install it.
        /// </summary>
        public static void Close() { if (instance != null) instance.CloseInternal(true); }
        /// <summary>
        /// Re-pushes the vSync and FPS cap from the applied snapshot, without touching quality or
        /// display.
        /// </summary>
        public static void ReapplyFramePacing() { if (!UE.Application.isPlaying) return; var i = Instance; if (i != null && i.applied != null) i.ApplyFramePacing(i.applied); }
        /// <summary>
        /// Toggles between Low and Medium. Any other preset, including VeryLow, High or Custom,
        /// moves to Low. The change is applied and saved at once, with no confirmation step.
        /// </summary>
        public static void CycleLegacyProfile() { SettingsSnapshot next = Instance.saved.Copy(); next.quality = next.quality == QualityPreset.Low ? QualityPreset.Medium : QualityPreset.Low; ApplyPreset(next, next.quality); Instance.CommitImmediately(next); }
        /// <summary>
        /// Steps the saved cap 30 → 60 → 90 → unlimited → 30. The current index is clamped first so
        /// a corrupt value still yields a valid next one.
        /// </summary>
        public static void CycleLegacyFps() { SettingsSnapshot next = Instance.saved.Copy(); next.fpsIndex = (UE.Mathf.Clamp(next.fpsIndex, 0, FpsValues.Length - 1) + 1) % FpsValues.Length; Instance.CommitImmediately(next); }

        /// <summary>
        /// Builds the UI on first use. A second Open while already open is ignored, so the first
        /// caller's callback and cursor state are kept.
        /// </summary>
        private void OpenInternal(Action closed)
        {
            EnsureSettingsView(); if (modalOpen) return;
            // The draft always starts from the saved values, not the applied ones.
            onClosed = closed; draft = saved.Copy();
            // The cursor state is stored here and restored exactly by CloseInternal, whatever the
            // game had set.
            previousCursorVisible = UE.Cursor.visible; previousCursorLock = UE.Cursor.lockState;
            openedSceneHandle = SceneManager.GetActiveScene().handle.GetRawData();
            modalOpen = true; confirmationOpen = false; confirmationRoot.SetActive(false); statusText.text = "Değişiklikler UYGULA seçilene kadar kaydedilmez."; RefreshView();
            // Moved to last sibling so it draws above other children. The external-modal call is
            // paired with the false call in CloseInternal and OnDestroy.
            settingsRoot.SetActive(true); settingsRoot.transform.SetAsLastSibling(); BradazaMatchUiR7617.SetExternalModal(this, true);
            UE.Cursor.visible = true; UE.Cursor.lockState = CursorLockMode.None; BradazaPointerUtility.SuppressClicks();
        }

        /// <summary>
        /// invokeCallback is false only when a scene change forces the close. Then the callback is
        /// dropped without running.
        /// </summary>
        private void CloseInternal(bool invokeCallback)
        {
            if (!modalOpen) return;
            // Closing during a pending confirmation restores the previous display state rather
            // than keeping an unconfirmed one.
            if (confirmationOpen) { ApplySettings(rollback, true); applied = rollback.Copy(); draft = rollback.Copy(); }
            modalOpen = false; confirmationOpen = false;
            if (settingsRoot != null) settingsRoot.SetActive(false);
            BradazaMatchUiR7617.SetExternalModal(this, false); UE.Cursor.visible = previousCursorVisible; UE.Cursor.lockState = previousCursorLock; BradazaPointerUtility.SuppressClicks();
            // onClosed is cleared before the callback runs, so a callback that reopens the modal
            // can register its own callback without it being wiped afterwards.
            Action callback = onClosed; onClosed = null;
            if (invokeCallback) callback?.Invoke();
        }

        /// <summary>
        /// Splits Apply into two paths. Changes to display mode, width or height wait for
        /// confirmation before saving. Everything else is saved at once.
        /// </summary>
        private void ApplyDraft()
        {
            // Validation may snap the resolution to a supported mode, and the preset is
            // re-derived, before the draft is compared with the applied state.
            Validate(draft); UpdateDerivedPreset(draft);
            SettingsSnapshot before = applied.Copy(); bool display = DisplayChanged(before, draft);
            // The screen mode and resolution are reapplied only when they differ, which avoids a
            // needless mode switch.
            ApplySettings(draft, display);
            applied = draft.Copy();
            // Until Keep is chosen, the new state is live and held in applied but is not saved.
            // rollback holds the state before Apply for Revert, timeout, Escape or close.
            if (display) { rollback = before; confirmationOpen = true; confirmationEndsAt = Time.unscaledTime + ConfirmationSeconds; confirmationRoot.SetActive(true); confirmationRoot.transform.SetAsLastSibling(); RefreshView(); }
            else { CommitApplied(); statusText.text = "Ayarlar uygulandı ve kaydedildi."; RefreshView(); }
        }
        /// <summary>
        /// Saves the already-live applied snapshot. Ignored unless a confirmation is pending, so
        /// stray clicks cannot save.
        /// </summary>
        private void KeepDisplayChange() { if (!confirmationOpen) return; confirmationOpen = false; confirmationRoot.SetActive(false); CommitApplied(); statusText.text = "Görüntü ayarları onaylandı ve kaydedildi."; RefreshView(); }
        /// <summary>
        /// Restores every field of the state before Apply, not only the display fields, and resets
        /// the draft to match.
        /// </summary>
        private void RevertDisplayChange() { if (!confirmationOpen) return; confirmationOpen = false; confirmationRoot.SetActive(false); ApplySettings(rollback, true); applied = rollback.Copy(); draft = rollback.Copy(); statusText.text = "Önceki çalışan görüntü ayarlarına dönüldü."; RefreshView(); }
        private void CommitApplied() { saved = applied.Copy(); Save(saved); }
        /// <summary>
        /// Applies everything except display mode and resolution, then saves. Used by the legacy
        /// cycle calls, which bypass the modal.
        /// </summary>
        private void CommitImmediately(SettingsSnapshot value) { Validate(value); UpdateDerivedPreset(value); ApplySettings(value, false); applied = value.Copy(); saved = value.Copy(); Save(saved); }
        /// <summary>
        /// Replaces only the draft. Nothing is applied or saved until Apply.
        /// </summary>
        private void RestoreDefaults() { draft = CreateDefaults(IsLowHardware()); statusText.text = "Donanıma uygun varsayılanlar seçildi; kaydetmek için UYGULA."; RefreshView(); }

        /// <summary>
        /// Builds a full snapshot with defaults that suit the hardware. Any key missing from
        /// PlayerPrefs keeps its default value.
        /// </summary>
        private SettingsSnapshot LoadOrCreate()
        {
            // The schema key is written by every Save, so its absence means this code has never
            // saved before.
            bool firstInstall = !PlayerPrefs.HasKey(KeyRoot + "Schema");
            SettingsSnapshot value = CreateDefaults(IsLowHardware());
            if (firstInstall)
            {
                // Legacy profile 0 becomes Low and any other value becomes Medium. The matching
                // preset then sets all four detail fields.
                if (PlayerPrefs.HasKey(LegacyProfileKey)) { value.quality = PlayerPrefs.GetInt(LegacyProfileKey, 0) == 0 ? QualityPreset.Low : QualityPreset.Medium; ApplyPreset(value, value.quality); }
                // A legacy FPS value maps to the nearest listed cap. For example 75 maps to 60,
                // and 0 or below maps to unlimited.
                if (PlayerPrefs.HasKey(LegacyFpsKey)) value.fpsIndex = FindNearestFpsIndex(PlayerPrefs.GetInt(LegacyFpsKey, FpsValues[value.fpsIndex]));
                // Saved at once so the next launch takes the normal path.
                Save(value); return value;
            }
            value.displayMode = (DisplayMode)PlayerPrefs.GetInt(KeyRoot + "DisplayMode", (int)value.displayMode);
            value.width = PlayerPrefs.GetInt(KeyRoot + "Width", value.width); value.height = PlayerPrefs.GetInt(KeyRoot + "Height", value.height);
            value.quality = (QualityPreset)PlayerPrefs.GetInt(KeyRoot + "Quality", (int)value.quality);
            value.renderScaleIndex = PlayerPrefs.GetInt(KeyRoot + "RenderScale", value.renderScaleIndex);
            value.shadows = PlayerPrefs.GetInt(KeyRoot + "Shadows", value.shadows); value.effects = PlayerPrefs.GetInt(KeyRoot + "Effects", value.effects);
            value.antiAliasing = PlayerPrefs.GetInt(KeyRoot + "AntiAliasing", value.antiAliasing); value.fpsIndex = PlayerPrefs.GetInt(KeyRoot + "Fps", value.fpsIndex);
            value.vSync = PlayerPrefs.GetInt(KeyRoot + "VSync", value.vSync ? 1 : 0) != 0;
            value.fpsCounter = PlayerPrefs.GetInt(KeyRoot + "FpsCounter", value.fpsCounter ? 1 : 0) != 0;
            // Volume is stored under a key outside the KeyRoot prefix.
            value.masterVolume = PlayerPrefs.GetFloat("bradaza.masterVolume", value.masterVolume);
            // Stored values are clamped, and the resolution snapped, before use. The stored
            // quality is then replaced by the preset derived from the detail fields.
            Validate(value); UpdateDerivedPreset(value); return value;
        }

        /// <summary>
        /// Defaults to borderless at the monitor's current resolution. Low hardware gets the Low
        /// preset and a 30 FPS cap; other hardware gets Medium and 60.
        /// </summary>
        private static SettingsSnapshot CreateDefaults(bool lowHardware)
        {
            Resolution native = UE.Screen.currentResolution;
            // If the monitor reports no resolution, falls back to the window size with a floor of
            // 1280×720.
            int width = native.width > 0 ? native.width : Mathf.Max(1280, UE.Screen.width);
            int height = native.height > 0 ? native.height : Mathf.Max(720, UE.Screen.height);
            SettingsSnapshot value = new SettingsSnapshot { displayMode = DisplayMode.Borderless, width = width, height = height };
            value.quality = lowHardware ? QualityPreset.Low : QualityPreset.Medium;
            value.fpsIndex = lowHardware ? 0 : 1; value.vSync = false; value.fpsCounter = false;
            // Keeps any existing volume, so restoring defaults does not reset the player's audio
            // level.
            value.masterVolume = PlayerPrefs.GetFloat("bradaza.masterVolume", 1f);
            ApplyPreset(value, value.quality);
            return value;
        }

        /// <summary>
        /// Every key is written together and flushed with PlayerPrefs.Save. The volume is clamped
        /// to 0..1 here as well.
        /// </summary>
        private void Save(SettingsSnapshot value)
        {
            PlayerPrefs.SetInt(KeyRoot + "Schema", SchemaVersion);
            PlayerPrefs.SetInt(KeyRoot + "DisplayMode", (int)value.displayMode); PlayerPrefs.SetInt(KeyRoot + "Width", value.width); PlayerPrefs.SetInt(KeyRoot + "Height", value.height);
            PlayerPrefs.SetInt(KeyRoot + "Quality", (int)value.quality); PlayerPrefs.SetInt(KeyRoot + "RenderScale", value.renderScaleIndex);
            PlayerPrefs.SetInt(KeyRoot + "Shadows", value.shadows); PlayerPrefs.SetInt(KeyRoot + "Effects", value.effects); PlayerPrefs.SetInt(KeyRoot + "AntiAliasing", value.antiAliasing);
            PlayerPrefs.SetInt(KeyRoot + "Fps", value.fpsIndex); PlayerPrefs.SetInt(KeyRoot + "VSync", value.vSync ? 1 : 0); PlayerPrefs.SetInt(KeyRoot + "FpsCounter", value.fpsCounter ? 1 : 0);
            PlayerPrefs.SetFloat("bradaza.masterVolume", Mathf.Clamp01(value.masterVolume)); PlayerPrefs.Save();
        }

        /// <summary>
        /// Clamps each field to the range its label array and lookup table in this class can index.
        /// RefreshView would throw on an out-of-range shadows, effects or anti-aliasing value.
        /// </summary>
        private static void Validate(SettingsSnapshot value)
        {
            value.displayMode = (DisplayMode)Mathf.Clamp((int)value.displayMode, 0, 2);
            value.quality = (QualityPreset)Mathf.Clamp((int)value.quality, 0, 4);
            value.renderScaleIndex = Mathf.Clamp(value.renderScaleIndex, 0, RenderScales.Length - 1);
            value.shadows = Mathf.Clamp(value.shadows, 0, 3); value.effects = Mathf.Clamp(value.effects, 0, 2);
            value.antiAliasing = Mathf.Clamp(value.antiAliasing, 0, 2); value.fpsIndex = Mathf.Clamp(value.fpsIndex, 0, FpsValues.Length - 1);
            value.masterVolume = Mathf.Clamp01(value.masterVolume);
            // The resolution is checked against the list for the snapshot's own display mode, so
            // switching to Borderless forces the native size.
            List<ResolutionChoice> choices = CompatibleResolutions(value.displayMode);
            if (choices.Count == 0) return;
            // Find returns a default choice with width 0 when nothing matches, which is what the
            // next check detects.
            ResolutionChoice exact = choices.Find(r => r.width == value.width && r.height == value.height);
            // Example: 1600×900 is 1,440,000 pixels. Against 1280×720 (921,600) and 1920×1080
            // (2,073,600), the gaps are 518,400 and 633,600, so 1280×720 wins.
            if (exact.width <= 0)
            {
                // Use the nearest advertised monitor mode by pixel count.
                ResolutionChoice nearest = choices.OrderBy(r => Math.Abs((long)r.width * r.height - (long)value.width * value.height)).First();
                value.width = nearest.width; value.height = nearest.height;
            }
        }

        /// <summary>
        /// Only these three fields need a Screen.SetResolution call, and only they trigger the
        /// confirmation step.
        /// </summary>
        private static bool DisplayChanged(SettingsSnapshot a, SettingsSnapshot b) { return a.displayMode != b.displayMode || a.width != b.width || a.height != b.height; }

        /// <summary>
        /// Validates the snapshot in place before use, so callers' snapshots may be changed. The
        /// display is changed only when applyDisplay is true.
        /// </summary>
        private void ApplySettings(SettingsSnapshot value, bool applyDisplay)
        {
            Validate(value);
            if (applyDisplay)
            {
                // Fullscreen maps to exclusive fullscreen, Borderless to a fullscreen window, and
                // Windowed to a plain window.
                FullScreenMode mode = value.displayMode == DisplayMode.Fullscreen ? FullScreenMode.ExclusiveFullScreen : value.displayMode == DisplayMode.Borderless ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
                UE.Screen.SetResolution(value.width, value.height, mode);
            }
            ApplyFramePacing(value); ApplyQuality(value);
            // Volume and camera settings apply immediately. The FPS overlay is toggled only if it
            // has been built.
            AudioListener.volume = value.masterVolume; ApplyCameraSettings(value);
            if (fpsCanvas != null) fpsCanvas.enabled = value.fpsCounter;
        }
        /// <summary>
        /// With VSync on, the cap is -1 so the refresh rate alone paces frames. Otherwise the
        /// chosen cap is used, and -1 there means uncapped.
        /// </summary>
        private void ApplyFramePacing(SettingsSnapshot value) { QualitySettings.vSyncCount = value.vSync ? 1 : 0; UE.Application.targetFrameRate = value.vSync ? -1 : FpsValues[UE.Mathf.Clamp(value.fpsIndex, 0, FpsValues.Length - 1)]; }

        private void ApplyQuality(SettingsSnapshot value)
        {
            // Keeps the cached pipeline if the current one is not URP, so renderScale is skipped
            // only when no URP asset was ever found.
            float scale = RenderScales[value.renderScaleIndex]; pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset ?? pipeline;
            if (pipeline != null) pipeline.renderScale = scale;
            // Levels 0..3 map to off, then hard shadows at 22, soft at 42 and soft at 62 units,
            // with 0, 1, 2 and 4 cascades.
            switch (value.shadows)
            {
                case 0: QualitySettings.shadows = ShadowQuality.Disable; QualitySettings.shadowDistance = 0; QualitySettings.shadowCascades = 0; break;
                case 1: QualitySettings.shadows = ShadowQuality.HardOnly; QualitySettings.shadowResolution = ShadowResolution.Low; QualitySettings.shadowDistance = 22f; QualitySettings.shadowCascades = 1; break;
                case 2: QualitySettings.shadows = ShadowQuality.All; QualitySettings.shadowResolution = ShadowResolution.Medium; QualitySettings.shadowDistance = 42f; QualitySettings.shadowCascades = 2; break;
                default: QualitySettings.shadows = ShadowQuality.All; QualitySettings.shadowResolution = ShadowResolution.High; QualitySettings.shadowDistance = 62f; QualitySettings.shadowCascades = 4; break;
            }
            // Effects 0/1/2 raise soft particles, reflection probes, the particle raycast budget
            // (64/256/1024) and pixel lights (1/2/4) together.
            QualitySettings.softParticles = value.effects >= 1; QualitySettings.realtimeReflectionProbes = value.effects >= 2;
            QualitySettings.particleRaycastBudget = value.effects == 0 ? 64 : value.effects == 1 ? 256 : 1024;
            QualitySettings.pixelLightCount = value.effects == 0 ? 1 : value.effects == 1 ? 2 : 4;
            // LOD bias follows the preset label, not a detail field. Medium and Custom both get
            // 1.25.
            QualitySettings.lodBias = value.quality == QualityPreset.VeryLow ? 0.65f : value.quality == QualityPreset.Low ? 0.85f : value.quality == QualityPreset.High ? 2f : 1.25f;
            // Only VeryLow skips the finest LOD level.
            QualitySettings.maximumLODLevel = value.quality == QualityPreset.VeryLow ? 1 : 0;
            QualitySettings.globalTextureMipmapLimit = 0;
            QualitySettings.anisotropicFiltering = value.quality == QualityPreset.High ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Enable;
            // The game's world anti-aliasing is controlled through URP camera data, so the
            // Quality API value is kept at zero.
            QualitySettings.antiAliasing = 0;
        }

        /// <summary>
        /// Runs on every apply and about every 0.75 seconds from Update, so it must give the same
        /// result whenever it runs.
        /// </summary>
        private void ApplyCameraSettings(SettingsSnapshot value)
        {
            // Destroyed cameras compare equal to null in Unity. Their entries are dropped first so
            // the dictionary does not grow over scene loads.
            foreach (Camera c in cameraStates.Keys.Where(camera => camera == null).ToArray()) cameraStates.Remove(c);
            // This search also returns inactive cameras and asset objects. The next line keeps
            // only cameras that live in a loaded scene.
            foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (camera == null || !camera.gameObject.scene.IsValid()) continue;
                UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
                // The first time a camera is seen, its own flags are recorded before they are
                // overwritten.
                if (!cameraStates.ContainsKey(camera)) cameraStates.Add(camera, new CameraState { antiAliasing = data.antialiasing, antiAliasingQuality = data.antialiasingQuality, postProcessing = data.renderPostProcessing, hdr = camera.allowHDR, msaa = camera.allowMSAA });
                CameraState original = cameraStates[camera];
                // Level 0 disables anti-aliasing, 1 selects FXAA and 2 selects SMAA. SMAA also
                // forces high quality, while FXAA keeps the camera's original quality.
                data.antialiasing = value.antiAliasing == 1 ? AntialiasingMode.FastApproximateAntialiasing : value.antiAliasing == 2 ? AntialiasingMode.SubpixelMorphologicalAntiAliasing : AntialiasingMode.None;
                data.antialiasingQuality = value.antiAliasing == 2 ? AntialiasingQuality.High : original.antiAliasingQuality;
                // Post-processing is on whenever FXAA or SMAA is selected. Otherwise the camera's
                // original choice returns.
                data.renderPostProcessing = value.antiAliasing > 0 || original.postProcessing;
                // HDR is only ever turned off, at effects 0, never forced on. MSAA is always
                // disabled here.
                camera.allowHDR = value.effects != 0 && original.hdr; camera.allowMSAA = false;
            }
        }

        /// <summary>
        /// Sets the preset and overwrites the four detail fields. Custom sets only the label and
        /// leaves the fields as they are.
        /// </summary>
        private static void ApplyPreset(SettingsSnapshot value, QualityPreset preset)
        {
            value.quality = preset;
            switch (preset)
            {
                case QualityPreset.VeryLow: value.renderScaleIndex = 0; value.shadows = 0; value.effects = 0; value.antiAliasing = 0; break;
                case QualityPreset.Low: value.renderScaleIndex = 1; value.shadows = 1; value.effects = 0; value.antiAliasing = 1; break;
                case QualityPreset.Medium: value.renderScaleIndex = 2; value.shadows = 2; value.effects = 1; value.antiAliasing = 1; break;
                case QualityPreset.High: value.renderScaleIndex = 3; value.shadows = 3; value.effects = 2; value.antiAliasing = 2; break;
            }
        }

        /// <summary>
        /// Names the preset whose four detail fields match exactly. For example scale 2, shadows 2,
        /// effects 1 and AA 1 is Medium, and raising shadows to 3 makes it Custom.
        /// </summary>
        private static void UpdateDerivedPreset(SettingsSnapshot value)
        {
            // Only indices 0..3 are probed. Custom is the fallback when none match.
            for (int i = 0; i < 4; i++) { SettingsSnapshot probe = value.Copy(); ApplyPreset(probe, (QualityPreset)i); if (probe.renderScaleIndex == value.renderScaleIndex && probe.shadows == value.shadows && probe.effects == value.effects && probe.antiAliasing == value.antiAliasing) { value.quality = (QualityPreset)i; return; } }
            value.quality = QualityPreset.Custom;
        }

        /// <summary>
        /// Lists the resolutions the modal may cycle through for a mode, sorted from fewest to most
        /// pixels.
        /// </summary>
        public static List<ResolutionChoice> CompatibleResolutions(DisplayMode mode)
        {
            Resolution native = UE.Screen.currentResolution;
            int nativeWidth = native.width > 0 ? native.width : Mathf.Max(UE.Screen.width, 1280);
            int nativeHeight = native.height > 0 ? native.height : Mathf.Max(UE.Screen.height, 720);
            // Borderless always uses the monitor size, so only one choice exists and the
            // resolution row does not cycle.
            if (mode == DisplayMode.Borderless) return new List<ResolutionChoice> { new ResolutionChoice { width = nativeWidth, height = nativeHeight } };
            List<ResolutionChoice> list = new List<ResolutionChoice>();
            foreach (Resolution r in UE.Screen.resolutions)
            {
                // Modes smaller than 800×600 are skipped.
                if (r.width < 800 || r.height < 600) continue;
                // A window may not be larger than the monitor in either dimension.
                if (mode == DisplayMode.Windowed && (r.width > nativeWidth || r.height > nativeHeight)) continue;
                // Modes with the same size but a different refresh rate are collapsed into a
                // single entry.
                if (!list.Any(existing => existing.width == r.width && existing.height == r.height)) list.Add(new ResolutionChoice { width = r.width, height = r.height });
            }
            // The native size is always present, even if the monitor list left it out.
            if (!list.Any(r => r.width == nativeWidth && r.height == nativeHeight)) list.Add(new ResolutionChoice { width = nativeWidth, height = nativeHeight });
            if (list.Count == 0) list.Add(new ResolutionChoice { width = Mathf.Max(800, UE.Screen.width), height = Mathf.Max(600, UE.Screen.height) });
            // Sorting by pixel count using long products avoids int overflow when multiplying
            // width by height.
            list.Sort((a, b) => ((long)a.width * a.height).CompareTo((long)b.width * b.height));
            return list;
        }

        /// <summary>
        /// Returns true when the GPU or CPU name contains either of two fixed substrings, ignoring
        /// case.
        /// </summary>
        private static bool IsLowHardware()
        {
            string gpu = UE.SystemInfo.graphicsDeviceName ?? string.Empty; string cpu = UE.SystemInfo.processorType ?? string.Empty;
            return gpu.IndexOf("HD Graphics 520", StringComparison.OrdinalIgnoreCase) >= 0 || cpu.IndexOf("i5-6200U", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// A value of 0 or below maps to the unlimited entry. Otherwise only the numeric caps are
        /// searched, and ties keep the lower cap. For example 75 gives 60 and 200 gives 90.
        /// </summary>
        private static int FindNearestFpsIndex(int value) { if (value <= 0) return FpsValues.Length - 1; int best = 0; int distance = Math.Abs(FpsValues[0] - value); for (int i = 1; i < FpsValues.Length - 1; i++) { int d = Math.Abs(FpsValues[i] - value); if (d < distance) { best = i; distance = d; } } return best; }
        /// <summary>
        /// The index is clamped, so a stored out-of-range value still labels safely.
        /// </summary>
        private static string FpsLabelFor(int index) { int value = FpsValues[UE.Mathf.Clamp(index, 0, FpsValues.Length - 1)]; return value < 0 ? "SINIRSIZ" : value + " FPS"; }

        /// <summary>
        /// Builds a small top-right overlay once, parented to this object, so it survives scene
        /// loads. It draws below the settings canvas.
        /// </summary>
        private void EnsureFpsCounter()
        {
            if (fpsCanvas != null) return;
            GameObject root = new GameObject("SmallFpsCounterR7630", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)); root.transform.SetParent(transform, false); fpsCanvas = root.GetComponent<Canvas>(); fpsCanvas.renderMode = RenderMode.ScreenSpaceOverlay; fpsCanvas.sortingOrder = 900;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1366, 768); scaler.matchWidthOrHeight = .5f;
            // raycastTarget is off so the overlay never blocks clicks on game UI.
            RectTransform holder = Rect("Background", root.transform); holder.anchorMin = holder.anchorMax = new Vector2(1, 1); holder.pivot = new Vector2(1, 1); holder.anchoredPosition = new Vector2(-12, -12); holder.sizeDelta = new Vector2(96, 27); Image bg = holder.gameObject.AddComponent<Image>(); bg.color = new Color(.01f, .02f, .025f, .72f); bg.raycastTarget = false;
            fpsText = Text("Value", holder, "-- FPS", 13, FontStyle.Bold, TextAnchor.MiddleCenter); Stretch(fpsText.rectTransform, 4f, 0f, -4f, 0f);
            // Visibility starts from the saved flag. ApplySettings keeps it in sync afterwards.
            fpsCanvas.enabled = saved != null && saved.fpsCounter;
        }
        /// <summary>
        /// Averages frames over windows of at least 0.35 seconds. For example, 21 frames in 0.35
        /// seconds shows 60 FPS.
        /// </summary>
        private void UpdateFpsCounter()
        {
            // Skipped while hidden, so the sample is not collected in the background.
            if (fpsCanvas == null || !fpsCanvas.enabled) return;
            fpsSampleTime += Time.unscaledDeltaTime; fpsSampleFrames++;
            if (fpsSampleTime < .35f) return;
            float fps = fpsSampleTime > 0f ? fpsSampleFrames / fpsSampleTime : 0f;
            fpsText.text = Mathf.RoundToInt(fps) + " FPS"; fpsSampleTime = 0f; fpsSampleFrames = 0;
        }

        /// <summary>
        /// Builds the whole modal once, in code, on the first Open. Later calls return at once.
        /// </summary>
        private void EnsureSettingsView()
        {
            if (settingsCanvas != null) return;
            GameObject rootObject = new GameObject("PcSettingsCanvasR7630", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); rootObject.transform.SetParent(transform, false);
            settingsCanvas = rootObject.GetComponent<Canvas>(); settingsCanvas.renderMode = RenderMode.ScreenSpaceOverlay; settingsCanvas.sortingOrder = 5000;
            CanvasScaler scaler = rootObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1366, 768); scaler.matchWidthOrHeight = .5f;
            // A full-screen image that receives raycasts blocks clicks from reaching the game UI
            // underneath while the modal is open.
            RectTransform blocker = Rect("ModalInputBlocker", rootObject.transform); Stretch(blocker, 0, 0, 0, 0); Image blockerImage = blocker.gameObject.AddComponent<Image>(); blockerImage.color = new Color(.005f, .012f, .018f, .92f); blockerImage.raycastTarget = true;
            // The blocker is the modal's root, so toggling it shows or hides the panel and the
            // confirmation together.
            settingsRoot = blocker.gameObject;
            RectTransform panel = Rect("SettingsPanel", blocker); panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f); panel.sizeDelta = new Vector2(1040, 690);
            panel.gameObject.AddComponent<Image>().color = new Color(.025f, .055f, .072f, .995f); Outline border = panel.gameObject.AddComponent<Outline>(); border.effectColor = new Color(.18f, .64f, .78f, .9f); border.effectDistance = new Vector2(2, -2);
            AnchorTop(Text("Title", panel, "PC GÖRÜNTÜ AYARLARI", 28, FontStyle.Bold, TextAnchor.MiddleCenter).rectTransform, 0, -18, 900, 42);
            UE.UI.Text caption = Text("Caption", panel, "3D ölçeği yalnız dünyayı işler; menü, yazılar ve HUD doğal çözünürlükte kalır.", 14, FontStyle.Normal, TextAnchor.MiddleCenter); caption.color = new Color(.68f, .82f, .88f); AnchorTop(caption.rectTransform, 0, -58, 900, 28);
            // Slots 0..4 are the left column and 5..9 the right column. CycleSimple's field
            // numbers are these same slot numbers.
            valueLabels = new Text[10];
            // The resolution row and the quality row use their own cycle handlers. The other
            // detail rows use CycleSimple with a count equal to that row's number of options.
            BuildChoiceRow(panel, 0, 0, "EKRAN MODU", CycleDisplayMode);
            BuildChoiceRow(panel, 0, 1, "ÇÖZÜNÜRLÜK", CycleResolution);
            BuildChoiceRow(panel, 0, 2, "GRAFİK KALİTESİ", CycleQuality);
            BuildChoiceRow(panel, 0, 3, "3D ÇÖZÜNÜRLÜK", () => CycleSimple(3, RenderScales.Length));
            BuildChoiceRow(panel, 0, 4, "GÖLGELER", () => CycleSimple(4, 4));
            BuildChoiceRow(panel, 1, 0, "EFEKT AYRINTISI", () => CycleSimple(5, 3));
            BuildChoiceRow(panel, 1, 1, "KENAR YUMUŞATMA", () => CycleSimple(6, 3));
            BuildChoiceRow(panel, 1, 2, "FPS SINIRI", () => CycleSimple(7, FpsValues.Length));
            BuildChoiceRow(panel, 1, 3, "VSYNC", () => CycleSimple(8, 2));
            BuildChoiceRow(panel, 1, 4, "KÜÇÜK FPS GÖSTERGESİ", () => CycleSimple(9, 2));
            BuildVolumeRow(panel);
            statusText = Text("Status", panel, "", 13, FontStyle.Normal, TextAnchor.MiddleCenter); statusText.color = new Color(.7f, .84f, .9f); AnchorBottom(statusText.rectTransform, 0, 86, 940, 30);
            DialogButton("Defaults", panel, "VARSAYILANA DÖN", new Vector2(-320, 32), new Vector2(250, 48), false).onClick.AddListener(RestoreDefaults);
            DialogButton("Cancel", panel, "İPTAL", new Vector2(0, 32), new Vector2(220, 48), false).onClick.AddListener(() => CloseInternal(true));
            DialogButton("Apply", panel, "UYGULA", new Vector2(290, 32), new Vector2(250, 48), true).onClick.AddListener(ApplyDraft);
            // The confirmation is built inside the blocker, after the panel, so it draws on top of
            // it when shown.
            BuildConfirmation(blocker); settingsRoot.SetActive(false);
        }

        /// <summary>
        /// Places a label and a clickable value in a two-column grid. The row's slot in valueLabels
        /// is derived from its column and row.
        /// </summary>
        private void BuildChoiceRow(Transform panel, int column, int row, string label, Action clicked)
        {
            // Rows are spaced 62 units apart from y = -108, so row 4 sits at -356.
            float x = column == 0 ? -260 : 260, y = -108 - row * 62;
            RectTransform host = Rect("Row_" + label.Replace(" ", "_"), panel); host.anchorMin = host.anchorMax = host.pivot = new Vector2(.5f, 1f); host.anchoredPosition = new Vector2(x, y); host.sizeDelta = new Vector2(460, 50);
            UE.UI.Text name = Text("Label", host, label, 14, FontStyle.Bold, TextAnchor.MiddleLeft); Place(name.rectTransform, 0, 0, 205, 50);
            Button button = DialogButton("Value", host, "", new Vector2(337, 25), new Vector2(245, 42), false, true); button.onClick.AddListener(() => clicked());
            // Row r of the right column goes to slot r + 5.
            int index = column == 0 ? row : row + 5; valueLabels[index] = button.GetComponentInChildren<UE.UI.Text>();
        }

        /// <summary>
        /// The volume row sits below the right column's last row.
        /// </summary>
        private void BuildVolumeRow(Transform panel)
        {
            RectTransform host = Rect("Row_ANA_SES", panel); host.anchorMin = host.anchorMax = host.pivot = new Vector2(.5f, 1); host.anchoredPosition = new Vector2(260, -418); host.sizeDelta = new Vector2(460, 50);
            UE.UI.Text name = Text("Label", host, "ANA SES", 14, FontStyle.Bold, TextAnchor.MiddleLeft); Place(name.rectTransform, 0, 0, 205, 50); name.horizontalOverflow = HorizontalWrapMode.Wrap;
            volumeSlider = Slider(host, new Vector2(337, 25), new Vector2(245, 30));
            // The slider edits only the draft. The audio level changes when Apply runs
            // ApplySettings.
            volumeSlider.onValueChanged.AddListener(value => { if (updatingVolume || draft == null) return; draft.masterVolume = value; });
        }

        /// <summary>
        /// A full-screen cover over the settings panel with Keep and Revert. The countdown text is
        /// filled in by Update.
        /// </summary>
        private void BuildConfirmation(Transform parent)
        {
            RectTransform holder = Rect("DisplayConfirmation", parent); Stretch(holder, 0, 0, 0, 0); Image blocker = holder.gameObject.AddComponent<Image>(); blocker.color = new Color(.005f, .01f, .015f, .94f); blocker.raycastTarget = true; confirmationRoot = holder.gameObject;
            RectTransform box = Rect("Box", holder); box.anchorMin = box.anchorMax = box.pivot = new Vector2(.5f, .5f); box.sizeDelta = new Vector2(650, 290);
            box.gameObject.AddComponent<Image>().color = new Color(.025f, .065f, .085f, 1f);
            confirmationText = Text("Question", box, "", 20, FontStyle.Bold, TextAnchor.MiddleCenter); AnchorTop(confirmationText.rectTransform, 0, -45, 560, 105);
            DialogButton("Revert", box, "GERİ DÖN", new Vector2(-150, 48), new Vector2(240, 50), false).onClick.AddListener(RevertDisplayChange);
            DialogButton("Keep", box, "AYARLARI KORU", new Vector2(150, 48), new Vector2(240, 50), true).onClick.AddListener(KeepDisplayChange);
            confirmationRoot.SetActive(false);
        }

        /// <summary>
        /// Redraws every value from the draft. Before the view is built it returns without doing
        /// anything.
        /// </summary>
        private void RefreshView()
        {
            if (draft == null || valueLabels == null) return;
            // Writes the slider without firing its listener, and the flag guards against the write
            // being treated as a user change.
            updatingVolume = true; volumeSlider.SetValueWithoutNotify(draft.masterVolume); updatingVolume = false;
            valueLabels[0].text = draft.displayMode == DisplayMode.Fullscreen ? "◀  TAM EKRAN  ▶" : draft.displayMode == DisplayMode.Borderless ? "◀  KENARLIKSIZ  ▶" : "◀  PENCERE  ▶";
            // In Borderless the size always equals the monitor size, which the label notes.
            valueLabels[1].text = "◀  " + draft.width + " × " + draft.height + (draft.displayMode == DisplayMode.Borderless ? " (MONİTÖR)" : "") + "  ▶";
            valueLabels[2].text = "◀  " + QualityLabel(draft.quality) + "  ▶";
            valueLabels[3].text = "◀  %" + Mathf.RoundToInt(RenderScales[draft.renderScaleIndex] * 100) + "  ▶";
            valueLabels[4].text = "◀  " + new [] { "KAPALI", "DÜŞÜK", "ORTA", "YÜKSEK" }[draft.shadows] + "  ▶";
            valueLabels[5].text = "◀  " + new [] { "DÜŞÜK", "ORTA", "YÜKSEK" }[draft.effects] + "  ▶";
            valueLabels[6].text = "◀  " + new [] { "KAPALI", "FXAA", "SMAA" }[draft.antiAliasing] + "  ▶";
            // While VSync is on, the FPS row shows a note instead of the stored cap.
            valueLabels[7].text = draft.vSync ? "VSync açıkken ekran yenilemesi" : "◀  " + FpsLabelFor(draft.fpsIndex) + "  ▶";
            valueLabels[8].text = "◀  " + (draft.vSync ? "AÇIK" : "KAPALI") + "  ▶";
            valueLabels[9].text = "◀  " + (draft.fpsCounter ? "AÇIK" : "KAPALI") + "  ▶";
        }

        /// <summary>
        /// Cycles Fullscreen → Borderless → Windowed → Fullscreen. Validate then snaps the
        /// resolution to one the new mode allows.
        /// </summary>
        private void CycleDisplayMode() { draft.displayMode = (DisplayMode)((int)(draft.displayMode + 1) % 3); Validate(draft); RefreshView(); }
        /// <summary>
        /// If the current size is not in the list, FindIndex gives -1 and the next choice is index
        /// 0, the smallest. Does nothing when there is at most one choice.
        /// </summary>
        private void CycleResolution() { List<ResolutionChoice> choices = CompatibleResolutions(draft.displayMode); if (choices.Count <= 1) return; int index = choices.FindIndex(r => r.width == draft.width && r.height == draft.height); ResolutionChoice next = choices[(index + 1 + choices.Count) % choices.Count]; draft.width = next.width; draft.height = next.height; RefreshView(); }
        /// <summary>
        /// Cycles VeryLow → Low → Medium → High → VeryLow. From Custom it starts at VeryLow, and
        /// the preset's detail values replace the current ones.
        /// </summary>
        private void CycleQuality() { int next = draft.quality == QualityPreset.Custom ? 0 : ((int)draft.quality + 1) % 4; ApplyPreset(draft, (QualityPreset)next); RefreshView(); }
        /// <summary>
        /// Advances one field by slot number. Changes to the four detail fields re-derive the
        /// preset; the FPS, VSync and counter rows do not.
        /// </summary>
        private void CycleSimple(int field, int count)
        {
            switch (field)
            {
                case 3: draft.renderScaleIndex = (draft.renderScaleIndex + 1) % count; UpdateDerivedPreset(draft); break;
                case 4: draft.shadows = (draft.shadows + 1) % count; UpdateDerivedPreset(draft); break;
                case 5: draft.effects = (draft.effects + 1) % count; UpdateDerivedPreset(draft); break;
                case 6: draft.antiAliasing = (draft.antiAliasing + 1) % count; UpdateDerivedPreset(draft); break;
                case 7: draft.fpsIndex = (draft.fpsIndex + 1) % count; break;
                case 8: draft.vSync = !draft.vSync; break;
                case 9: draft.fpsCounter = !draft.fpsCounter; break;
            }
            RefreshView();
        }
        /// <summary>
        /// Same label mapping as ProfileLabel, but for any value, such as the draft's.
        /// </summary>
        private static string QualityLabel(QualityPreset value) { return value == QualityPreset.High ? "YÜKSEK" : value == QualityPreset.Medium ? "ORTA" : value == QualityPreset.Low ? "DÜŞÜK" : value == QualityPreset.VeryLow ? "ÇOK DÜŞÜK" : "ÖZEL"; }

        /// <summary>
        /// Creates a child with a RectTransform under parent, without keeping world position.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent) { GameObject child = new GameObject(name, typeof(RectTransform)); RectTransform rect = child.GetComponent<RectTransform>(); rect.SetParent(parent, false); return rect; }
        /// <summary>
        /// Uses Unity's built-in legacy font. Text never catches raycasts, so clicks reach the
        /// button underneath.
        /// </summary>
        private static UE.UI.Text Text(string name, Transform parent, string value, int size, FontStyle style, TextAnchor alignment) { GameObject g = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(UE.UI.Text)); UE.UI.Text t = g.GetComponent<UE.UI.Text>(); t.transform.SetParent(parent, false); t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); t.text = value; t.fontSize = size; t.fontStyle = style; t.color = Color.white; t.alignment = alignment; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate; t.raycastTarget = false; return t; }
        /// <summary>
        /// With localCoordinates, the position is measured from the parent's bottom-left corner.
        /// Otherwise it is from the bottom centre. primary selects the accent colour.
        /// </summary>
        private static Button DialogButton(string name, Transform parent, string label, Vector2 bottomPosition, Vector2 size, bool primary, bool localCoordinates = false) { RectTransform rect = Rect(name, parent); if (localCoordinates) { rect.anchorMin = rect.anchorMax = Vector2.zero; rect.pivot = new Vector2(.5f, .5f); rect.anchoredPosition = bottomPosition; } else { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, 0); rect.anchoredPosition = bottomPosition; } rect.sizeDelta = size; Image image = rect.gameObject.AddComponent<Image>(); image.color = primary ? new Color(.03f, .38f, .5f, 1) : new Color(.07f, .17f, .21f, 1); Button button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; ColorBlock cb = button.colors; cb.highlightedColor = new Color(.35f, .72f, .82f, 1); cb.pressedColor = new Color(.16f, .48f, .58f, 1); button.colors = cb; UE.UI.Text text = Text("Label", rect, label, 14, FontStyle.Bold, TextAnchor.MiddleCenter); Stretch(text.rectTransform, 6, 2, -6, -2); return button; }
        /// <summary>
        /// Builds a horizontal 0..1 slider from a track, a fill and a handle, anchored at the
        /// parent's bottom-left corner.
        /// </summary>
        private static Slider Slider(Transform parent, Vector2 position, Vector2 size)
        {
            RectTransform root = Rect("MasterVolume", parent); root.anchorMin = root.anchorMax = Vector2.zero; root.pivot = new Vector2(.5f, .5f); root.anchoredPosition = position; root.sizeDelta = size;
            Slider slider = root.gameObject.AddComponent<Slider>(); slider.minValue = 0f; slider.maxValue = 1f;
            RectTransform track = Rect("Track", root); Stretch(track, 4, 10, -4, -10); track.gameObject.AddComponent<Image>().color = new Color(.02f,.12f,.16f,1);
            RectTransform fillArea = Rect("FillArea", root); Stretch(fillArea, 8, 11, -8, -11); RectTransform fill = Rect("Fill", fillArea); Stretch(fill, 0, 0, 0, 0); fill.gameObject.AddComponent<Image>().color = new Color(.16f,.72f,.84f,1);
            RectTransform handleArea = Rect("HandleArea", root); Stretch(handleArea, 10, 0, -10, 0); RectTransform handle = Rect("Handle", handleArea); handle.anchorMin = handle.anchorMax = handle.pivot = new Vector2(.5f,.5f); handle.sizeDelta = new Vector2(18, 30); Image handleImage = handle.gameObject.AddComponent<Image>(); handleImage.color = new Color(.72f,.94f,1,1);
            slider.fillRect = fill; slider.handleRect = handle; slider.targetGraphic = handleImage; return slider;
        }

        /// <summary>
        /// Fills the parent. Offsets are left and bottom insets, and right and top values, so
        /// negative right and top shrink the rect.
        /// </summary>
        private static void Stretch(RectTransform rect, float left = 0, float bottom = 0, float right = 0, float top = 0) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = new Vector2(left, bottom); rect.offsetMax = new Vector2(right, top); }
        /// <summary>
        /// Anchors and pivots at the parent's bottom-left corner, with a fixed size.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height) { rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height); }
        private static void AnchorTop(RectTransform rect, float x, float y, float width, float height) { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, 1f); rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height); }
        private static void AnchorBottom(RectTransform rect, float x, float y, float width, float height) { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, 0); rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height); }

        /// <summary>
        /// Releases the external-modal flag even if destroyed while open, and clears the singleton
        /// only when this object is the one it points to.
        /// </summary>
        private void OnDestroy() { BradazaMatchUiR7617.SetExternalModal(this, false); if (instance == this) instance = null; }
    }
}
