/*
 * Switches the Input System to process events in dynamic update and turns off touch simulation
 * while this component lives. It records what it changed, and each frame it asks
 * `BradazaPointerUtility` to sample input. `OnDestroy` undoes only the changes `Awake` made. It
 * skips re-enabling touch simulation during application quit.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using TouchButton = UnityEngine.EventSystems.UIBehaviour;

namespace Bradaza.Core
{
    /// <summary>
    /// PC fare girisini zorla kullanan ve fare->dokunma simulasyonunu kapatan yasam dongusu.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    [DisallowMultipleComponent]
    public sealed class BradazaMouseInputR05 : MonoBehaviour
    {
        InputSettings originalSettings;
        InputSettings runtimeSettings;
        bool restoreTouchSimulation;
        bool quitting;
        string pcMode = "PC fare girisi";

        void Awake()
        {
            originalSettings = InputSystem.settings;
            // Works on a copy of the settings, so the original settings object is left unchanged
            // and can be put back later.
            if (originalSettings.updateMode != InputSettings.UpdateMode.ProcessEventsInDynamicUpdate)
            {
                runtimeSettings = Instantiate(originalSettings);
                runtimeSettings.name = "Bradaza_PC_Input_Runtime";
                runtimeSettings.updateMode = InputSettings.UpdateMode.ProcessEventsInDynamicUpdate;
                InputSystem.settings = runtimeSettings;
                pcMode = "PC fare girisi / Dynamic Update";
            }

            // Remembers that simulation was on, so `OnDestroy` can turn it back on.
            if (TouchSimulation.instance != null && TouchSimulation.instance.enabled)
            {
                restoreTouchSimulation = true;
                TouchSimulation.Disable();
                pcMode += " / dokunma simulasyonu kapatildi";
            }

            BradazaPointerUtility.EnsureInputActions();
            Debug.Log("[BRADAZA R17] Fare girisi aktif. Eski R05 tani paneli kaldirildi. " + pcMode, this);
        }

        void Update()
        {
            BradazaPointerUtility.SampleInput();
        }


        void OnApplicationFocus(bool focused)
        {
            // Losing focus tells the pointer utility to suppress clicks.
            if (!focused) BradazaPointerUtility.SuppressClicks();
        }

        void OnApplicationQuit()
        {
            // Lets `OnDestroy` tell a quit apart from an ordinary destroy.
            quitting = true;
        }

        void OnDestroy()
        {
            if (runtimeSettings != null)
            {
                // Restores the original only if the runtime copy is still active, so settings
                // installed by other code in the meantime are kept.
                if (InputSystem.settings == runtimeSettings)
                    InputSystem.settings = originalSettings;
                Destroy(runtimeSettings);
            }
            if (restoreTouchSimulation && !quitting && TouchSimulation.instance != null)
                TouchSimulation.Enable();
        }
    }
}
