using System.Collections.Generic;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Bradaza.Core
{
    /// <summary>Fare/isaretci hakemi: basimlar kare basina bir kez okunur, UI engeli EventSystem ile sorulur, UI tiklamasi dunyaya gecmez.</summary>
    public static class BradazaPointerUtility
    {
        /// <summary>
        /// This frame-cached state is shared by every caller.
        /// </summary>
        static int sampledFrame = -1, suppressedThrough = -1, guiPressFrame = -1, guiButton = -1;
        static bool primaryPressed, secondaryPressed, hasPointer, hasGuiPointer;
        static Vector2 pointer, guiPointer, guiPress;
        static EventSystem raySystem; static PointerEventData rayData;
        static readonly List<RaycastResult> rayHits = new List<RaycastResult>();

        public static bool PrimaryPressed { get { SampleInput(); return primaryPressed; } }
        public static bool SecondaryPressed { get { SampleInput(); return secondaryPressed; } }
        public static Vector2 PrimaryPosition { get; private set; }
        public static Vector2 SecondaryPosition { get; private set; }
        public static string LastUiBlocker { get; private set; } = "";
        public static string LastResult { get; private set; } = "";
        /// <summary>Oyun tiklama/tuslari yok sayilmali: UI tiklamasinin bu ve sonraki karesi ya da kahraman secimi acik.</summary>
        public static bool InputSuppressed => Time.frameCount <= suppressedThrough || HeroSelectionScreen.ActiveScreen != null;

        /// <summary>Bu karenin isaretci konumu ve basimlarini bir kez okur; ayni karede tekrar cagrilar bir sey degistirmez.</summary>
        public static void SampleInput()
        {
            // Sampled once per frame, so every reader in that frame sees the same press.
            int frame = Time.frameCount; if (frame == sampledFrame) return; sampledFrame = frame;
            // A mouse is preferred. Otherwise any other pointer device is used.
            bool primary = false, secondary = false; var mouse = Mouse.current; Pointer device = mouse != null ? mouse : Pointer.current;
            if (device != null) { pointer = device.position.ReadValue(); hasPointer = true; }
            else { pointer = guiPointer; hasPointer = hasGuiPointer; }
            if (mouse != null) { primary = mouse.leftButton.wasPressedThisFrame; secondary = mouse.rightButton.wasPressedThisFrame; }
            else if (guiPressFrame == frame - 1 || guiPressFrame == frame) { primary = guiButton == 0; secondary = guiButton == 1; pointer = guiPress; hasPointer = true; guiPressFrame = -1; }
            if (frame <= suppressedThrough) primary = secondary = false;
            primaryPressed = primary; secondaryPressed = secondary;
            // The positions keep the last press, not the current pointer.
            if (primary) PrimaryPosition = pointer; if (secondary) SecondaryPosition = pointer;
        }

        /// <summary>Ekran pikseli (sol-alt koken) olarak bu karenin isaretcisi; isaretci yoksa false.</summary>
        public static bool TryGetPointer(out Vector2 position) { SampleInput(); position = hasPointer ? pointer : default; return hasPointer; }

        /// <summary>Editor oyun gorunumune eslenen isaretci; oyuncu derlemesinde yoktur.</summary>
        public static bool TryGetGameViewPointer(out Vector2 position) { position = default; return false; }

        /// <summary>Bu ve sonraki karenin tiklamalarini yutar (UI acan/kapatan tiklama dunyaya gecmez).</summary>
        public static void SuppressClicks() { suppressedThrough = Time.frameCount + 1; primaryPressed = secondaryPressed = false; }

        /// <summary>Ekran noktasinda raycast hedefi olan bir UI ogesi var mi (EventSystem/GraphicRaycaster); engelleyeni LastUiBlocker'a yazar.</summary>
        public static bool IsOverUi(Vector2 screen)
        {
            var system = EventSystem.current; if (system == null) return false;
            // The event data is cached and rebuilt only when the EventSystem changes.
            if (raySystem != system || rayData == null) { raySystem = system; rayData = new PointerEventData(system); }
            rayData.Reset(); rayData.position = screen; rayHits.Clear(); system.RaycastAll(rayData, rayHits);
            foreach (var hit in rayHits)
                if (hit.gameObject != null && hit.module is UnityEngine.UI.GraphicRaycaster) { LastUiBlocker = hit.gameObject.name; rayHits.Clear(); return true; }
            rayHits.Clear(); return false;
        }

        /// <summary>Sahnedeki EventSystem'in Input System UI modulunu ve varsayilan eylemlerini hazirlar.</summary>
        public static void EnsureInputActions()
        {
            var system = EventSystem.current != null ? EventSystem.current : Object.FindAnyObjectByType<EventSystem>(); if (system == null) return;
            var module = system.GetComponent<InputSystemUIInputModule>(); if (module == null) module = system.gameObject.AddComponent<InputSystemUIInputModule>();
            if (module.point == null || module.point.action == null || module.leftClick == null || module.leftClick.action == null) module.AssignDefaultActions();
        }

        /// <summary>IMGUI fare olaylari: fare aygiti yokken basimlari tasir; bir IMGUI kontrolunun kullandigi tiklama dunyaya gecmez.</summary>
        public static void ReportGuiEvent(Event e, Vector2 screenPosition)
        {
            if (e == null) return; guiPointer = screenPosition; hasGuiPointer = true;
            if (e.rawType != EventType.MouseDown) return;
            // rawType stays MouseDown after an IMGUI control consumes the event, so a type of Used
            // marks a UI-handled click.
            if (e.type == EventType.Used) { SuppressClicks(); return; }
            if (Mouse.current == null && e.type == EventType.MouseDown) { guiPressFrame = Time.frameCount; guiButton = e.button; guiPress = screenPosition; }
        }

        /// <summary>Son tiklama sonucunun tanisi.</summary>
        public static void ReportResult(string result) { LastResult = result ?? ""; Debug.Log("[BRADAZA POINTER] " + LastResult); }
    }
}
