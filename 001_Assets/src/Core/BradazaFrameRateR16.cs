/*
 * Reapplies the PC graphics settings' frame pacing before the first scene loads, after every scene
 * load, and whenever the application regains focus. Static event handlers are subscribed once per
 * play session. They unsubscribe themselves if they fire outside play mode.
 */
using Bradaza.PC;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.Core
{
    public static class BradazaFrameRateR16
    {
        public const int TargetFrameRate = 90;

        /// <summary>
        /// Runs before each play session, so handlers from an earlier session do not pile up when
        /// domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCallbacks()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Application.focusChanged -= OnFocusChanged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            Apply();
            // Removing before adding keeps each handler subscribed at most once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.focusChanged -= OnFocusChanged;
            Application.focusChanged += OnFocusChanged;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Handlers that fire outside play mode unsubscribe both events instead of applying.
            if (!Application.isPlaying)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                Application.focusChanged -= OnFocusChanged;
                return;
            }
            Apply();
        }

        static void OnFocusChanged(bool hasFocus)
        {
            if (!Application.isPlaying)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                Application.focusChanged -= OnFocusChanged;
                return;
            }
            // Focus loss is ignored. Only regaining focus reapplies pacing.
            if (hasFocus)
                Apply();
        }

        static void Apply()
        {
            if (!Application.isPlaying)
                return;

            BradazaPcGraphicsSettingsR7630.ReapplyFramePacing();
        }
    }
}
