/*
 * Turns certain existing menu buttons into the entry point of an overlay that offers a choice
 * between playing with bots and playing online. A single persistent instance rescans every 0.25 s
 * for buttons named MainEntry, or "TravelButton" under TravelRoot, and swaps each button's onClick
 * for a wrapper that calls EntryPressed while keeping the original event. Choosing bots invokes
 * that original event, then TickBotEntry polls each frame until an active practice component
 * appears and starts it, giving up after 45 s. Choosing online calls the single callback
 * registered through RegisterOnlineEntry. The overlay closes when the account changes, and
 * disabling the component puts back every original event that is still wrapped.
 */
using System;
using System.Collections.Generic;
using Bradaza.Account;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// The very high execution order makes this component's Update and LateUpdate run after scripts
    /// with a lower order.
    /// </summary>
    [DefaultExecutionOrder(32700), DisallowMultipleComponent]
    public sealed class BradazaQuickMatchMenuR76226 : MonoBehaviour
    {
        /// <summary>
        /// Exact GameObject name of the main-menu button that gets hooked.
        /// </summary>
        const string MainEntry = "Menu_4v4_Harita_R761";
        /// <summary>
        /// Parent name a "TravelButton" must have to be hooked as a world entry.
        /// </summary>
        const string TravelRoot = "R76_Harita_Arayuzu";
        static BradazaQuickMatchMenuR76226 instance;
        /// <summary>
        /// Holds one lobby callback only, so the latest RegisterOnlineEntry call replaces any
        /// earlier one.
        /// </summary>
        static Action onlineEntry;

        /// <summary>
        /// Bookkeeping for one hooked button. original is invoked for the bot path and restored on
        /// disable, and wrapper is compared with button.onClick to tell whether the hook is still
        /// installed.
        /// </summary>
        sealed class EntryHook
        {
            public Button button;
            public Button.ButtonClickedEvent original;
            public Button.ButtonClickedEvent wrapper;
            public bool world;
        }

        readonly List<EntryHook> hooks = new List<EntryHook>();
        EntryHook selected;
        GameObject cover;
        Text message;
        Font font;
        /// <summary>
        /// mapWaitStarted is -1 until the travel state first reports exploring during a bot entry,
        /// after which it holds the unscaled start time of the 45 s wait.
        /// </summary>
        float nextScan, mapWaitStarted = -1f;
        bool waitingForBots;
        /// <summary>
        /// Account id captured when the overlay opens; any later mismatch closes the overlay or
        /// cancels a pending bot entry.
        /// </summary>
        string requestAccount;

        /// <summary>
        /// Clears the statics at subsystem registration so that a previous play session's instance
        /// and callback are not reused when Unity skips the domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            instance = null;
            onlineEntry = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => EnsureInstalled();

        /// <summary>
        /// Adopts the first existing instance found in a loaded scene, including inactive ones, and
        /// destroys the others. If none is found it creates a new GameObject, then forces it active
        /// and enabled and hooks buttons right away.
        /// </summary>
        public static void EnsureInstalled()
        {
            if (!Application.isPlaying)
                return;
            if (instance == null)
            {
                // FindObjectsOfTypeAll also returns assets and prefabs; the scene.IsValid check
                // keeps only objects that live in a scene.
                foreach (BradazaQuickMatchMenuR76226 candidate in Resources.FindObjectsOfTypeAll<BradazaQuickMatchMenuR76226>())
                    if (candidate != null && candidate.gameObject.scene.IsValid())
                    {
                        if (instance == null)
                            instance = candidate;
                        else
                        {
                            candidate.enabled = false;
                            Destroy(candidate);
                        }
                    }
            }
            if (instance == null)
                instance = new GameObject(nameof(BradazaQuickMatchMenuR76226)).AddComponent<BradazaQuickMatchMenuR76226>();
            instance.gameObject.SetActive(true);
            instance.enabled = true;
            instance.ScanEntries();
        }

        public static void RegisterOnlineEntry(Action openLobby)
        {
            onlineEntry = openLobby;
        }

        /// <summary>
        /// Clears only when the same delegate is passed, so a late unregister from an old owner
        /// cannot remove a newer registration.
        /// </summary>
        public static void UnregisterOnlineEntry(Action openLobby)
        {
            if (onlineEntry == openLobby)
                onlineEntry = null;
        }

        public static bool IsOpen => instance != null && instance.cover != null && instance.cover.activeSelf;

        void Awake()
        {
            // A duplicate removes only its component, leaving its GameObject in place.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// While the overlay is open, it closes if the selected button is destroyed or inactive, if
        /// the account logs out or changes, if a world entry's travel state switches to exploring,
        /// or if Escape is pressed. The bot-entry tick runs whether or not the overlay is open.
        /// </summary>
        void Update()
        {
            if (IsOpen)
            {
                BradazaPointerUtility.SuppressClicks();
                BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
                if (selected == null || selected.button == null || !selected.button.gameObject.activeInHierarchy || account == null ||
                    !account.IsAuthenticated || account.AccountId != requestAccount ||
                    (selected.world && BradazaMobaTravelR76.IsExploringR76))
                    Close();
                else if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                    Close();
            }
            TickBotEntry();
        }

        void LateUpdate()
        {
            // Uses unscaled time, so the 0.25 s rescan keeps running while timeScale is zero.
            if (Time.unscaledTime < nextScan)
                return;
            nextScan = Time.unscaledTime + 0.25f;
            ScanEntries();
        }

        void ScanEntries()
        {
            // Drops hooks whose buttons have been destroyed; Unity's null check is true for
            // destroyed objects.
            for (int i = hooks.Count - 1; i >= 0; i--)
                if (hooks[i].button == null)
                    hooks.RemoveAt(i);
            // Inactive buttons are included, so hidden menus are already hooked by the time they
            // are shown.
            Button[] buttons = Resources.FindObjectsOfTypeAll<Button>();
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null || !button.gameObject.scene.IsValid())
                    continue;
                bool world = button.name == "TravelButton" && button.transform.parent != null && button.transform.parent.name == TravelRoot;
                if (button.name != MainEntry && !world)
                    continue;

                EntryHook hook = hooks.Find(h => h.button == button);
                if (hook == null)
                {
                    hook = new EntryHook { button = button, world = world };
                    hooks.Add(hook);
                }
                // True on the first scan and also whenever something has replaced onClick since
                // then. The current event becomes the new original and a fresh wrapper is
                // installed.
                if (button.onClick != hook.wrapper)
                {
                    hook.original = button.onClick;
                    hook.wrapper = new Button.ButtonClickedEvent();
                    // The closure captures this local, so each wrapper calls EntryPressed with its
                    // own hook.
                    EntryHook captured = hook;
                    hook.wrapper.AddListener(() => EntryPressed(captured));
                    button.onClick = hook.wrapper;
                }
                Transform labelTransform = button.transform.Find("Label");
                Text label = labelTransform != null ? labelTransform.GetComponent<Text>() : null;
                // While exploring, the world button's label is left alone; the panel title below
                // is still rewritten.
                if (label != null && (!world || !BradazaMobaTravelR76.IsExploringR76))
                    label.text = world ? "Hızlı Maç" : "HIZLI MAÇ";
                if (world)
                {
                    Transform panelTitleTransform = button.transform.parent.Find("Harita/Title/Text");
                    Text panelTitle = panelTitleTransform != null ? panelTitleTransform.GetComponent<Text>() : null;
                    if (panelTitle != null)
                        panelTitle.text = "HIZLI MAÇ";
                }
            }
        }

        /// <summary>
        /// A world entry pressed while exploring bypasses the overlay and runs the button's
        /// original event. Otherwise the press is ignored without an authenticated account; when
        /// there is one, the account and hook are remembered, the view is built on first use and
        /// then shown.
        /// </summary>
        void EntryPressed(EntryHook hook)
        {
            if (hook.button == null || !hook.button.IsInteractable())
                return;
            if (hook.world && BradazaMobaTravelR76.IsExploringR76)
            {
                CancelBotEntry();
                Close();
                hook.original?.Invoke();
                return;
            }
            BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
            if (account == null || !account.IsAuthenticated)
                return;

            CancelBotEntry();
            requestAccount = account.AccountId;
            selected = hook;
            BuildView();
            message.text = "Botlarla tek başına oyna veya çevrimiçi oyuna geç.";
            cover.SetActive(true);
            BradazaPointerUtility.SuppressClicks();
        }

        /// <summary>
        /// Reads the original event before Close, because Close sets selected to null.
        /// waitingForBots is set before the invoke so TickBotEntry can follow the travel that the
        /// event starts.
        /// </summary>
        void ChooseBots()
        {
            if (!ValidChoice())
                return;
            Button.ButtonClickedEvent pending = selected.original;
            waitingForBots = true;
            mapWaitStarted = -1f;
            Close();
            try
            {
                pending?.Invoke();
            }
            catch (Exception ex)
            {
                CancelBotEntry();
                Debug.LogException(ex, this);
                GameSignals.RaiseMessage("Hızlı Maç açılamadı. Konsoldaki hatayı kontrol et.");
                return;
            }
            // If the original event started neither a pending menu entry nor exploring, there is
            // nothing to wait for, so the bot entry is dropped.
            if (!BradazaMobaTravelR76.HasPendingMainMenuEntryR761 && !BradazaMobaTravelR76.IsExploringR76)
                CancelBotEntry();
        }

        /// <summary>
        /// When no lobby callback is registered, the overlay stays open and only shows a message.
        /// Otherwise the hook and callback are captured before Close clears selected. If the
        /// callback throws, the overlay is reopened through EntryPressed with an error message.
        /// </summary>
        void ChooseOnline()
        {
            if (!ValidChoice())
                return;
            CancelBotEntry();
            if (onlineEntry == null)
            {
                message.text = "Çevrimiçi oyun henüz bağlı değil. Şimdilik Botlarla Oyna seçeneğini kullanabilirsin.";
                return;
            }
            EntryHook entry = selected;
            Action openLobby = onlineEntry;
            Close();
            try
            {
                openLobby();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, this);
                if (entry != null && entry.button != null)
                {
                    EntryPressed(entry);
                    message.text = "Çevrimiçi lobi açılamadı. Bağlantını kontrol edip tekrar dene.";
                }
            }
        }

        /// <summary>
        /// Also requires the button to be interactable. On any failure the overlay is closed, so
        /// both choice handlers simply return.
        /// </summary>
        bool ValidChoice()
        {
            BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
            if (selected != null && selected.button != null && selected.button.IsInteractable() &&
                selected.button.gameObject.activeInHierarchy && account != null &&
                account.IsAuthenticated && account.AccountId == requestAccount)
                return true;
            Close();
            return false;
        }

        /// <summary>
        /// Runs only while waitingForBots is set. Before exploring starts, the wait continues only
        /// while a main-menu entry is pending. Once exploring, a timer starts, and the first active
        /// practice component in a scene with a Match and Player ends the wait. For example, if
        /// exploring is first seen at t = 10, the wait is abandoned once t is past 55.
        /// </summary>
        void TickBotEntry()
        {
            if (!waitingForBots)
                return;
            BradazaAccountRuntimeR33 account = BradazaAccountRuntimeR33.Instance;
            if (account == null || !account.IsAuthenticated || account.AccountId != requestAccount)
            {
                CancelBotEntry();
                return;
            }
            if (!BradazaMobaTravelR76.IsExploringR76)
            {
                if (!BradazaMobaTravelR76.HasPendingMainMenuEntryR761)
                    CancelBotEntry();
                return;
            }
            if (mapWaitStarted < 0f)
                mapWaitStarted = Time.unscaledTime;
            if (Time.unscaledTime - mapWaitStarted > 45f)
            {
                CancelBotEntry();
                GameSignals.RaiseMessage("Hızlı Maç hazırlığı tamamlanamadı. Hazırlık panelindeki durumu kontrol et.");
                return;
            }
            BradazaMobaPracticeR768[] practices = Resources.FindObjectsOfTypeAll<BradazaMobaPracticeR768>();
            for (int i = 0; i < practices.Length; i++)
            {
                BradazaMobaPracticeR768 candidate = practices[i];
                if (candidate != null && candidate.gameObject.scene.IsValid() && candidate.isActiveAndEnabled &&
                    candidate.Match != null && candidate.Match.Player != null)
                {
                    CancelBotEntry();
                    // Begin is skipped if that practice is already preparing, has bots ready or
                    // has finished, so a practice is never started twice.
                    if (!candidate.Preparing && !candidate.BotsReady && !candidate.Finished)
                        candidate.Begin();
                    return;
                }
            }
        }

        void CancelBotEntry()
        {
            waitingForBots = false;
            mapWaitStarted = -1f;
        }

        /// <summary>
        /// Hides the overlay but keeps it for reuse; every close path goes through here and calls
        /// SuppressClicks.
        /// </summary>
        void Close()
        {
            if (cover != null)
                cover.SetActive(false);
            selected = null;
            BradazaPointerUtility.SuppressClicks();
        }

        /// <summary>
        /// Builds the overlay once, as a child of this persistent object; later calls return at
        /// once because cover exists. It ends inactive until EntryPressed shows it.
        /// </summary>
        void BuildView()
        {
            if (cover != null)
                return;
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            cover = new GameObject("R76226_HizliMac", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            cover.transform.SetParent(transform, false);
            Canvas canvas = cover.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay canvases draw in sortingOrder order, so this draws above any
            // with a lower order.
            canvas.sortingOrder = 1100;
            CanvasScaler scaler = cover.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            // At a match of .5, scaling against the 1280x720 reference blends width and height
            // equally.
            scaler.matchWidthOrHeight = .5f;

            // Backdrop stretched over the whole screen; its Image is a raycast target, so it
            // receives clicks anywhere outside the panel.
            RectTransform backdrop = Rect("ArkaPlan", cover.transform, Vector2.zero, Vector2.zero);
            backdrop.anchorMin = Vector2.zero; backdrop.anchorMax = Vector2.one; backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
            backdrop.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, .58f);
            RectTransform panel = Rect("Secim", backdrop, Vector2.zero, new Vector2(600f, 258f));
            panel.gameObject.AddComponent<Image>().color = new Color(.025f, .07f, .075f, .99f);
            Label("Baslik", panel, "HIZLI MAÇ", new Vector2(0f, 92f), new Vector2(460f, 36f), 26, new Color(.94f, .8f, .46f));
            Label("AltBaslik", panel, "4v4 · Oyun modunu seç", new Vector2(0f, 54f), new Vector2(500f, 30f), 17, new Color(.7f, .79f, .8f));
            AddButton("BotlarlaOyna", panel, "BOTLARLA OYNA", new Vector2(-140f, 0f), new Vector2(254f, 58f), ChooseBots);
            AddButton("OnlineOyna", panel, "ONLINE OYNA", new Vector2(140f, 0f), new Vector2(254f, 58f), ChooseOnline);
            AddButton("Kapat", panel, "×", new Vector2(270f, 101f), new Vector2(34f, 32f), Close);
            // Status line starts empty and is filled by EntryPressed and ChooseOnline.
            message = Label("Durum", panel, "", new Vector2(0f, -76f), new Vector2(536f, 66f), 17, new Color(.78f, .84f, .84f));
            cover.SetActive(false);
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's centre, so point is an offset from that centre and
        /// size is the absolute size.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 point, Vector2 size)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = point;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Depends on font having been loaded by BuildView. raycastTarget is off so clicks on a
        /// button's text reach the button.
        /// </summary>
        Text Label(string name, Transform parent, string text, Vector2 point, Vector2 size, int fontSize, Color color)
        {
            Text label = Rect(name, parent, point, size).gameObject.AddComponent<Text>();
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            label.text = text;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            label.supportRichText = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        void AddButton(string name, Transform parent, string title, Vector2 point, Vector2 size, Action action)
        {
            RectTransform rect = Rect(name, parent, point, size);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(.12f, .29f, .32f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(.72f, .94f, 1f);
            colors.pressedColor = new Color(.5f, .75f, .84f);
            button.colors = colors;
            // Every overlay button calls SuppressClicks before its action.
            button.onClick.AddListener(() => { BradazaPointerUtility.SuppressClicks(); action(); });
            Label("Label", rect, title, Vector2.zero, size, 20, Color.white);
        }

        /// <summary>
        /// Puts back the original event only where onClick is still our wrapper, leaving any event
        /// installed since untouched. Clearing the hooks makes the next scan wrap everything again
        /// from scratch.
        /// </summary>
        void OnDisable()
        {
            CancelBotEntry();
            Close();
            foreach (EntryHook hook in hooks)
                if (hook.button != null && hook.button.onClick == hook.wrapper)
                    hook.button.onClick = hook.original;
            hooks.Clear();
        }

        void OnDestroy()
        {
            if (cover != null)
                Destroy(cover);
            if (instance == this)
                instance = null;
        }
    }
}
