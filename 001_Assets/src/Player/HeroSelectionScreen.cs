/*
 * Shows a full-screen, paged hero picker for a HeroRosterController, built entirely in code with
 * uGUI. Open creates a single static instance, which records the time scale, cursor state and
 * enabled flags of the roster's gameplay components, then disables those components and freezes
 * time. Only heroes that BradazaMobaHeroRulesR763.Allowed accepts are listed, as positions in
 * availableIndices that map back to roster indices. ShowPage rebuilds the cards for one page of
 * twelve, and picking a card or pressing a digit key goes through SelectHero. Close, or OnDestroy
 * if the object dies while open, restores everything that was recorded.
 */
using System;
using Bradaza.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UI = UnityEngine.UI;

namespace Bradaza.Player
{
    [DisallowMultipleComponent]
    public sealed class HeroSelectionScreen : MonoBehaviour
    {
        /// <summary>
        /// Static so that Open can hand back the screen that is already showing instead of stacking
        /// a second one, and cleared by Close and OnDestroy.
        /// </summary>
        private static HeroSelectionScreen activeScreen;
        private const int CardsPerPage = 12;

        public static HeroSelectionScreen ActiveScreen => activeScreen;
        /// <summary>
        /// Positions in this list are the "options" used for paging and keys, and each value is the
        /// matching roster index, so option 0 may be roster hero 3 when heroes 0–2 are not allowed.
        /// </summary>
        private readonly List<int> availableIndices = new List<int>();
        private int page;
        /// <summary>
        /// Roster index to highlight and open on; -1 or an index that is not listed highlights
        /// nothing and starts on page 0.
        /// </summary>
        private int preferredIndex = -1;
        private RectTransform cardParent;
        private Text pageLabel;
        private Button previousPage, nextPage;
        private HeroRosterController roster;
        /// <summary>
        /// Parallel arrays: previousControlStates[i] holds whether blockedControls[i] was enabled
        /// before the screen opened, and RestoreGameplayControls reads them by the same index.
        /// </summary>
        private Behaviour[] blockedControls = Array.Empty<Behaviour>();
        private bool[] previousControlStates = Array.Empty<bool>();
        private CursorLockMode previousCursorLock;
        private bool previousCursorVisible;
        private float previousTimeScale = 1f;
        private bool isOpen;
        public int OptionCount => availableIndices.Count;
        public bool IsOpen => isOpen;

        /// <summary>
        /// Returns null when there is no roster or the rules lock it, and returns the existing
        /// screen when one is open, in which case preferredHero is ignored.
        /// </summary>
        public static HeroSelectionScreen Open(HeroRosterController targetRoster, int preferredHero = -1)
        {
            if (targetRoster == null || BradazaMobaHeroRulesR763.IsLocked(targetRoster))
                return null;
            if (activeScreen != null)
                return activeScreen;

            var screenObject = new GameObject("=== KAHRAMAN SECIMI ===");
            var screen = screenObject.AddComponent<HeroSelectionScreen>();
            // Set before Initialize because BuildInterface uses it to choose the first page and
            // the highlighted card.
            screen.preferredIndex = preferredHero;
            screen.Initialize(targetRoster);
            activeScreen = screen;
            return screen;
        }

        private void Initialize(HeroRosterController targetRoster)
        {
            roster = targetRoster;
            // The allowed-hero list is filled only after the roster has been prepared.
            roster.PrepareSelectionR7617();
            for (int i = 0; i < roster.HeroCount; i++)
                if (BradazaMobaHeroRulesR763.Allowed(roster.GetHero(i)))
                    availableIndices.Add(i);
            // The current time scale and cursor state are captured before anything changes them,
            // so Close can put back exactly what the game had rather than a fixed default.
            previousTimeScale = Time.timeScale;
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            LockGameplayControls();
            EnsureEventSystem();
            BuildInterface();
            // Time is frozen only after the interface exists; the keyboard is still polled in
            // Update.
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            isOpen = true;
            BradazaStartupTraceR382.Mark("HERO_SELECTION_OPEN");
        }

        private void Update()
        {
            if (!isOpen)
                return;
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            // The arrow keys page through the cards, and ShowPage clamps the result, so pressing
            // left on page 0 stays on page 0.
            if (keyboard.leftArrowKey.wasPressedThisFrame)
                ShowPage(page - 1);
            if (keyboard.rightArrowKey.wasPressedThisFrame)
                ShowPage(page + 1);
            // Digit keys are relative to the current page: on page 1, pressing 2 selects option
            // 1*12+1 = 13.
            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
                SelectOption(page * CardsPerPage);
            else if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
                SelectOption(page * CardsPerPage + 1);
            else if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame)
                SelectOption(page * CardsPerPage + 2);
            else if (keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame)
                SelectOption(page * CardsPerPage + 3);
        }

        /// <summary>
        /// Out-of-range options, such as a digit key on a partly filled last page, are ignored
        /// quietly.
        /// </summary>
        private void SelectOption(int option)
        {
            if (option >= 0 && option < availableIndices.Count)
                SelectHero(availableIndices[option]);
        }

        /// <summary>
        /// Takes a roster index, not an option number, and checks it against the whole roster. Card
        /// buttons call this with their captured index.
        /// </summary>
        public void SelectHero(int index)
        {
            if (!isOpen || roster == null || index < 0 || index >= roster.HeroCount)
                return;
            roster.SwitchTo(index);
            // SwitchTo may refuse the change, so the screen stays open and time stays frozen until
            // a switch actually takes effect.
            if (roster.CurrentIndex != index)
                return; // do not resume a frozen hero if the request was rejected

            Close();
        }

        private void Close()
        {
            if (!isOpen)
                return;
            // isOpen is cleared first so the OnDestroy that follows Destroy finds the screen
            // closed and does not restore the saved state a second time.
            isOpen = false;
            BradazaPointerUtility.SuppressClicks();
            RestoreGameplayControls();
            Time.timeScale = previousTimeScale;
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
            activeScreen = null;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Covers destruction without Close, for example when the scene unloads, so time,
            // cursor and controls are not left frozen or hidden.
            if (isOpen)
            {
                isOpen = false;
                RestoreGameplayControls();
                Time.timeScale = previousTimeScale;
                Cursor.lockState = previousCursorLock;
                Cursor.visible = previousCursorVisible;
            }
            // Only clears the static slot if it still points to this instance.
            if (activeScreen == this)
                activeScreen = null;
        }

        private void LockGameplayControls()
        {
            // GetComponent gives null for any of these that the roster lacks. Those entries stay
            // in the array and are skipped below.
            blockedControls = new Behaviour[]
            {
                roster.GetComponent<PlayerInputReader>(),
                roster.GetComponent<PlayerMotor>(),
                roster.GetComponent<PlayerCombatController>(),
                roster.GetComponent<Bradaza.Combat.AbilityController>()
            };
            previousControlStates = new bool[blockedControls.Length];
            for (int i = 0; i < blockedControls.Length; i++)
            {
                Behaviour behaviour = blockedControls[i];
                // A missing component is recorded as disabled, so restore never turns on something
                // that was not running.
                previousControlStates[i] = behaviour != null && behaviour.enabled;
                if (behaviour != null)
                    behaviour.enabled = false;
            }
        }

        private void RestoreGameplayControls()
        {
            for (int i = 0; i < blockedControls.Length; i++)
                if (blockedControls[i] != null)
                    blockedControls[i].enabled = previousControlStates[i];
        }

        /// <summary>
        /// Public so other code can make sure UI input works in the active scene.
        /// </summary>
        public static void EnsureEventSystem()
        {
            EnsureEventSystem(SceneManager.GetActiveScene());
        }

        public static void EnsureEventSystem(Scene preferredScene)
        {
            // An invalid scene struct falls back to the active scene.
            Scene targetScene = preferredScene.IsValid() ? preferredScene : SceneManager.GetActiveScene();

            EventSystem eventSystem = null;

            // Inactive objects are included in the search, but only one that is enabled, active in
            // its hierarchy and in the target scene is reused. Otherwise a new EventSystem is
            // created below.
            foreach (EventSystem candidate in UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsInactive.Include))
            {
                if (candidate != null &&
                    candidate.gameObject.scene == targetScene &&
                    candidate.isActiveAndEnabled &&
                    candidate.gameObject.activeInHierarchy)
                {
                    eventSystem = candidate;
                    break;
                }
            }

            if (eventSystem == null)
            {
                var eventSystemObject = new GameObject("EventSystem");

                // The new object is moved to the target scene only if that scene is loaded;
                // otherwise it stays where Unity created it.
                if (targetScene.IsValid() && targetScene.isLoaded)
                    SceneManager.MoveGameObjectToScene(eventSystemObject, targetScene);

                eventSystem = eventSystemObject.AddComponent<EventSystem>();
            }

            eventSystem.enabled = true;
            eventSystem.sendNavigationEvents = true;

            InputSystemUIInputModule inputModule =
                eventSystem.GetComponent<InputSystemUIInputModule>();

            if (inputModule == null)
            {
                inputModule =
                    eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            }

            // The Input System module is itself a BaseInputModule, so the comparison keeps it
            // enabled while every other module on the object is turned off.
            foreach (BaseInputModule legacyModule in
                     eventSystem.GetComponents<BaseInputModule>())
            {
                if (legacyModule != inputModule)
                    legacyModule.enabled = false;
            }

            InputAction point = inputModule.point != null
                ? inputModule.point.action
                : null;

            InputAction leftClick = inputModule.leftClick != null
                ? inputModule.leftClick.action
                : null;

            // The existing actions count as usable only if an asset is assigned and both point and
            // left-click actions are enabled and bound to at least one control. A disposed action
            // raises ObjectDisposedException, which is treated as unusable.
            bool actionsValid = false;
            try
            {
                actionsValid = inputModule.actionsAsset != null &&
                    point != null && leftClick != null && point.enabled && leftClick.enabled &&
                    point.controls.Count > 0 && leftClick.controls.Count > 0;
            }
            catch (ObjectDisposedException)
            {
                actionsValid = false;
            }

            bool rebuiltActions = !actionsValid;
            if (rebuiltActions)
            {
                // The module is disabled while its actions are swapped, then enabled again further
                // down.
                inputModule.enabled = false;
                inputModule.UnassignActions();
                inputModule.AssignDefaultActions();
            }

            if (rebuiltActions && inputModule.actionsAsset != null)
            {
                // After a rebuild, binding-mask and device filters are cleared so that any
                // connected pointer can drive the default actions.
                inputModule.actionsAsset.bindingMask = null;
                inputModule.actionsAsset.devices = null;
            }

            if (!inputModule.enabled)
                inputModule.enabled = true;

            // Made current and refreshed so the chosen module is used from the next event-system
            // update.
            EventSystem.current = eventSystem;
            eventSystem.UpdateModules();
            InputAction clickAction = inputModule.leftClick != null ? inputModule.leftClick.action : null;
            InputAction pointAction = inputModule.point != null ? inputModule.point.action : null;
            Debug.Log("[BRADAZA R76.20.37 INPUT] EventSystem ready: scene=" + targetScene.name + "; rebuilt=" + rebuiltActions + "; clickEnabled=" + (clickAction != null && clickAction.enabled) + "; clickControls=" + (clickAction != null ? clickAction.controls.Count : 0) + "; pointEnabled=" + (pointAction != null && pointAction.enabled) + "; pointControls=" + (pointAction != null ? pointAction.controls.Count : 0), eventSystem);
        }

        private void BuildInterface()
        {
            // May be null, and then cards fall back to the built-in role text and a default
            // profile line.
            heroPresentation = roster.GetComponent<IBradazaHeroPresentationR31>();
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps this overlay above canvases with lower orders.
            canvas.sortingOrder = 500;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Expand scales against 1920x1080 so the whole reference area always fits, adding
            // margin on the longer side instead of cropping.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            gameObject.AddComponent<GraphicRaycaster>();

            // Adding the Canvas gave this object a RectTransform, which acts as the root for every
            // panel.
            RectTransform root = GetComponent<RectTransform>();
            Image backdrop = CreatePanel("Backdrop", root, new Color(0.015f, 0.022f, 0.034f, 0.98f));
            Stretch(backdrop.rectTransform, 0);
            CreateText("Title", backdrop.rectTransform, "KAHRAMANINI SEÇ", 38, Color.white, TextAnchor.MiddleCenter, new Vector2(0, -55), new Vector2(1000, 60), FontStyle.Bold, new Vector2(.5f,1), new Vector2(.5f,1));
            CreateText("Subtitle", backdrop.rectTransform, OptionCount + (BradazaMobaHeroRulesR763.Restricted ? " KAHRAMAN  ·  4v4 İÇİN BİRİNİ SEÇ" : " KAHRAMAN  ·  FARE İLE SEÇ"), 18, new Color(.6f,.72f,.8f), TextAnchor.MiddleCenter, new Vector2(0,-118), new Vector2(1400,32), FontStyle.Normal, new Vector2(.5f,1), new Vector2(.5f,1));

            // Cards are parented to this full-size, transparent layer so ShowPage can place them
            // relative to the top edge of the screen.
            cardParent = CreatePanel("HeroPages", backdrop.rectTransform, Color.clear).rectTransform;
            Stretch(cardParent, 0);
            previousPage = PageButton(backdrop.rectTransform, "ÖNCEKİ", -280f, -1);
            nextPage = PageButton(backdrop.rectTransform, "SONRAKİ", 280f, 1);
            pageLabel = CreateText("Page", backdrop.rectTransform, string.Empty, 22, Color.white, TextAnchor.MiddleCenter, new Vector2(0,130), new Vector2(240,50), FontStyle.Normal, new Vector2(.5f,0), new Vector2(.5f,.5f));

            // Opens on the page that holds the preferred hero: if it sits at option 14, the page
            // is 14/12 = 1. If it is not listed, IndexOf gives -1, which Max raises to page 0.
            ShowPage(Mathf.Max(0, availableIndices.IndexOf(preferredIndex)) / CardsPerPage);
            CreateText("Footer", backdrop.rectTransform, BradazaMobaHeroRulesR763.Restricted ? "Seçtiğin kahraman haritadan çıkana kadar sabit kalır." : "F6: sıradaki kahraman   •   1–5: yetenek   •   Sağ tık / WASD: hareket", 18, new Color(.55f,.65f,.72f), TextAnchor.MiddleCenter, new Vector2(0,20), new Vector2(1400,28), FontStyle.Normal, new Vector2(.5f,0), new Vector2(.5f,0));
        }

        /// <summary>
        /// delta is captured by the listener, so each click moves from whatever page is showing at
        /// that moment.
        /// </summary>
        private Button PageButton(RectTransform parent, string label, float x, int delta)
        {
            Image image = CreatePanel(label, parent, new Color(.08f,.15f,.2f));
            ConfigureRect(image.rectTransform, new Vector2(.5f,0), new Vector2(x,130), new Vector2(230,56), new Vector2(.5f,.5f));
            image.raycastTarget = true;
            CreateCardText(image.rectTransform, label, Vector2.zero, new Vector2(220,48), 20);
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => ShowPage(page + delta));
            return button;
        }

        private void ShowPage(int requested)
        {
            // At least one page even when no hero is allowed: 13 options give ceil(13/12) = 2
            // pages, and 0 options give 1 page.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(OptionCount / (float)CardsPerPage));
            page = Mathf.Clamp(requested, 0, pageCount - 1);
            // Each card is deactivated before Destroy because destruction waits until the end of
            // the frame, and the old cards must vanish and stop taking clicks right away.
            foreach (KeyValuePair<RectTransform, int> card in heroCards)
                if (card.Key != null) { card.Key.gameObject.SetActive(false); Destroy(card.Key.gameObject); }
            heroCards.Clear();
            int first = page * CardsPerPage;
            for (int option = first; option < Mathf.Min(first + CardsPerPage, OptionCount); option++)
            {
                int actual = availableIndices[option];
                HeroDefinition hero = roster.GetHero(actual);
                // A null hero definition leaves an empty slot, since local stays tied to the
                // option position.
                if (hero == null) continue;
                int local = option - first;
                // Six columns centred on x = 0, spaced 286 apart, with rows 278 apart starting 330
                // below the top. Local 7 is column 1 of row 1, at x = (1-2.5)*286 = -429 and y =
                // -330-278 = -608.
                CreateHeroCard(cardParent, hero, actual, new Vector2((local % 6 - 2.5f)*286f, -330f - (local / 6)*278f));
            }
            pageLabel.text = (page + 1) + " / " + pageCount;
            // The buttons are disabled at the ends, although ShowPage would clamp the request
            // anyway.
            previousPage.interactable = page > 0;
            nextPage.interactable = page + 1 < pageCount;
        }

        private void CreateHeroCard(RectTransform parent, HeroDefinition hero, int index, Vector2 position)
        {
            // The preferred hero's card gets a lighter colour and an extra label.
            Color cardColor = index == preferredIndex
                ? new Color(0.12f, 0.15f, 0.18f)
                : new Color(0.04f, 0.065f, 0.085f);
            Image card = CreatePanel("Hero_" + hero.HeroId, parent, cardColor);
            ConfigureRect(card.rectTransform, new Vector2(.5f,1), position, new Vector2(268,246), new Vector2(.5f,.5f));
            heroCards.Add(card.rectTransform, index);
            card.raycastTarget = true;
            if (index == preferredIndex)
            {
                Text lastPlayed = CreateCardText(card.rectTransform, "SON OYNADIĞIN", new Vector2(0,115), new Vector2(250,18), 12);
                lastPlayed.color = new Color(1f,.76f,.35f);
            }

            Sprite sprite = null;
            string role = null;
            string profile = null;
            // The presentation component may supply a sprite, role and profile; any value left
            // null or empty falls back below.
            if (heroPresentation != null) heroPresentation.GetHeroPresentationR31(hero.HeroId, out sprite, out role, out profile);

            Image portrait = CreatePanel("Portrait", card.rectTransform, Color.white);
            ConfigureRect(portrait.rectTransform, new Vector2(.5f,.5f), new Vector2(0,36), new Vector2(148,148), new Vector2(.5f,.5f));
            portrait.sprite = sprite;
            portrait.raycastTarget = false;
            if (sprite == null)
            {
                portrait.color = new Color(.1f,.15f,.19f);
                // Without a sprite, the portrait shows the first character of the display name, or
                // "?" when the name is empty.
                CreateCardText(portrait.rectTransform, string.IsNullOrEmpty(hero.DisplayName)?"?":hero.DisplayName.Substring(0,1), Vector2.zero, new Vector2(120,120), 70);
            }

            CreateCardText(card.rectTransform, hero.DisplayName, new Vector2(0,-53), new Vector2(254,30), 21);
            Text roleText = CreateCardText(card.rectTransform, string.IsNullOrEmpty(role)?GetRole(hero.HeroId):role, new Vector2(0,-83), new Vector2(250,32), 15);
            roleText.color = hero.AccentColor;
            CreateCardText(card.rectTransform, string.IsNullOrEmpty(profile)?"Mevcut kahraman":profile, new Vector2(0,-109), new Vector2(250,22), 13);
            Button button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = card;
            int chosen = index;
            button.onClick.AddListener(() => SelectHero(chosen));
        }

        private static Text CreateCardText(RectTransform parent, string value, Vector2 position, Vector2 size, int fontSize)
        {
            return CreateText("Text", parent, value, fontSize, new Color(.9f,.92f,.95f), TextAnchor.MiddleCenter, position, size, FontStyle.Normal, new Vector2(.5f,.5f), new Vector2(.5f,.5f));
        }

        /// <summary>
        /// Fallback role text for the four known hero ids, with a generic label for any other id.
        /// </summary>
        private static string GetRole(string heroId)
        {
            switch (heroId) { case "Dorn": return "CUCE SAVASCI"; case "Eirwen": return "BUZ BUYUCUSU"; case "Azhar": return "ATES BUYUCUSU"; case "Gorvakh": return "SAVAS KOMUTANI"; default: return "KAHRAMAN"; }
        }

        /// <summary>
        /// Summary text for the four known hero ids, with a generic line for any other id.
        /// </summary>
        private static string GetSummary(string heroId)
        {
            switch (heroId) { case "Dorn": return "Balta, sicrama ve yakin alan hasari. Dayanikli on saf savascisi."; case "Eirwen": return "Buz topu, yavaslatma ve dondurma. Guclu alan kontrolu."; case "Azhar": return "Ates kuresi, alev atilimi ve meteor. Yuksek buyu hasari."; case "Gorvakh": return "Yay, agir balta ve savas narasi. Uzak-yakin karma dovus."; default: return "Bes yetenekli test kahramani."; }
        }

        /// <summary>
        /// One-letter mark for each known hero id, "?" otherwise.
        /// </summary>
        private static string GetRune(string heroId)
        {
            switch (heroId) { case "Dorn": return "D"; case "Eirwen": return "E"; case "Azhar": return "A"; case "Gorvakh": return "G"; default: return "?"; }
        }

        private static Image CreatePanel(string name, RectTransform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Panels do not block raycasts by default; cards and page buttons turn it back on
            // where clicks are wanted.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Anchor and pivot default to the centre when left null. The text wraps across its width,
        /// may grow past its height, and never blocks raycasts.
        /// </summary>
        private static Text CreateText(string name, RectTransform parent, string value, int size, Color color, TextAnchor alignment, Vector2 position, Vector2 dimensions, FontStyle style, Vector2? anchor = null, Vector2? pivot = null)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            Vector2 anchorValue = anchor ?? new Vector2(.5f,.5f);
            rect.anchorMin = anchorValue;
            rect.anchorMax = anchorValue;
            rect.pivot = pivot ?? new Vector2(.5f,.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            var text = go.GetComponent<Text>();
            // Uses Unity's built-in runtime font, so no font asset has to ship with the screen.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0,0,0,.88f);
            shadow.effectDistance = new Vector2(1.5f,-1.5f);
            return text;
        }

        private static void ConfigureRect(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Fills the parent with the same inset on all four sides; 0 fits it exactly.
        /// </summary>
        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(.5f,.5f);
            rect.offsetMin = new Vector2(inset,inset);
            rect.offsetMax = new Vector2(-inset,-inset);
        }

        /// <summary>
        /// Maps each card on the current page to its roster index, so ShowPage can find and destroy
        /// the cards before building the next page.
        /// </summary>
        private readonly Dictionary<RectTransform, int> heroCards = new Dictionary<RectTransform, int>();
        private IBradazaHeroPresentationR31 heroPresentation;
    }
}
