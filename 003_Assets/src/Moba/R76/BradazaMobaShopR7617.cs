/*
 * Builds and drives two screen-space UI canvases for a match economy. One is a HUD strip with six
 * inventory slots, a gold/shop button and four stat readouts. The other is a modal shop with
 * category filters, a paged six-cell catalog, six sell buttons, a recall button and a base-defence
 * view. Initialize must be called with the economy first, because Update, Refresh and SetOpen
 * return early while it is null. Update handles the P and Escape keys, closes the shop when the
 * match stops being live or time is paused, and calls Refresh every 0.15 unscaled seconds.
 * RenderPage decides which catalog indices fill the cells when the filter or page changes, while
 * Refresh rewrites texts, colors and button states from the hero and economy.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Unity runs this component's Update and LateUpdate before components left at the default
    /// execution order of 0.
    /// </summary>
    [DefaultExecutionOrder(-250)]
    [DisallowMultipleComponent]
    public sealed class BradazaMobaShopR7617 : MonoBehaviour
    {
        private static readonly Color Gold = new Color(.91f, .77f, .43f);
        private static readonly Color Ink = new Color(.025f, .045f, .055f, .98f);
        private BradazaMobaEconomyR7617 economy;
        /// <summary>
        /// modal is the full-screen backdrop that holds the shop panel, and IsOpen reads its active
        /// state; hudRoot and shopRoot are the two canvas objects that Shutdown destroys.
        /// </summary>
        private GameObject hudRoot, shopRoot, modal;
        private Canvas hudCanvas, shopCanvas;
        private RectTransform strip;
        private RectTransform portraitStats;
        private Font font;
        private Text goldText, shopTitle, shopHint, notice;
        private Button recallButton;
        /// <summary>
        /// buy, buyText and buyTips are indexed by catalog cell, sell and sellText by inventory
        /// slot, and slotImages, slotLabels and tips by HUD slot; all six-long arrays line up with
        /// the six cells or the six inventory slots.
        /// </summary>
        private readonly Button[] buy = new Button[6];
        private readonly Button[] sell = new Button[6];
        private readonly Text[] buyText = new Text[6];
        private readonly Text[] sellText = new Text[6];
        private readonly Image[] slotImages = new Image[6];
        private readonly Text[] slotLabels = new Text[6];
        private readonly BradazaMobaTooltipR76182[] tips = new BradazaMobaTooltipR76182[6];
        private readonly BradazaMobaTooltipR76182[] buyTips = new BradazaMobaTooltipR76182[6];
        private readonly Text[] stats = new Text[4];
        private readonly BradazaMobaTooltipR76182[] statTips = new BradazaMobaTooltipR76182[4];
        private readonly RectTransform[] productCells = new RectTransform[6];
        private readonly Text[] productNames = new Text[6];
        private readonly Text[] productDescriptions = new Text[6];
        private readonly Text[] productPrices = new Text[6];
        private readonly Image[] productIcons = new Image[6];
        /// <summary>
        /// Holds the catalog index shown in each of the six cells, or -1 for a hidden cell;
        /// RenderPage writes it, and Refresh and the buy handlers read it.
        /// </summary>
        private readonly int[] displayed = new int[6];
        /// <summary>
        /// Holds the catalog indices that match the current category; RenderPage rebuilds it on
        /// every call.
        /// </summary>
        private readonly List<int> filtered = new List<int>();
        private readonly Button[] filters = new Button[6];
        private BradazaMobaStatusBridgeR76219 statusBridge;
        private RectTransform fortRoot;
        private readonly Text[] fortStatus = new Text[3];
        /// <summary>
        /// Indexed as [slot, kind], where slot is one of the three defence cards and kind is cast
        /// to the Weapon enum, 0 through 2.
        /// </summary>
        private readonly Button[,] fortButtons = new Button[3, 3];
        private readonly Image[,] fortIcons = new Image[3, 3];
        private readonly BradazaMobaTooltipR76182[,] fortTips = new BradazaMobaTooltipR76182[3, 3];
        private readonly RectTransform[] fortCards = new RectTransform[3];
        private Text pageLabel;
        private Text capLabel;
        private Button previousPage;
        private Button nextPage;
        /// <summary>
        /// filter runs 0 to 5 and matches the index of the filter button, with 5 meaning the
        /// base-defence view; page is zero-based and is clamped in RenderPage.
        /// </summary>
        private int filter, page;
        private float nextRefresh;
        private bool Defences => filter == 5;
        public bool IsOpen => modal != null && modal.activeSelf;

        /// <summary>
        /// The order of steps matters: the font is loaded before any Label call, hudRoot exists
        /// before BuildStats parents to it, and BuildCatalog ends with RenderPage, which needs
        /// every cell and page control already built. Both roots start hidden. Refresh later shows
        /// hudRoot, and only SetOpen shows the modal.
        /// </summary>
        public void Initialize(BradazaMobaEconomyR7617 owner)
        {
            economy = owner; font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            statusBridge = GetComponent<BradazaMobaStatusBridgeR76219>();
            // An existing status bridge on this object is reused, and one is added only when none
            // is found; it is initialized with the same economy either way.
            if (statusBridge == null) statusBridge = gameObject.AddComponent<BradazaMobaStatusBridgeR76219>();
            statusBridge.Initialize(owner);
            // The HUD canvas sorts at 350 and the shop canvas at 700, so an open shop draws over
            // the HUD.
            hudCanvas = MakeCanvas("R7617_MacGelisim", 350); hudRoot = hudCanvas.gameObject;
            strip = Panel(hudRoot.transform, "Gelisim", new Vector2(.5f, 0f), Vector2.zero, new Vector2(500, 40), Ink);
            for (int i = 0; i < 6; i++)
            {
                // Slot x positions are -225 + i*36, so slot 0 sits at -225 and slot 5 at -45,
                // which leaves room on the right of the strip for the gold button at x = 150.
                var slot = Panel(strip, "Esya" + i, new Vector2(.5f, .5f), new Vector2(-225 + i * 36, 0), new Vector2(30, 30), new Color(.1f, .16f, .18f));
                var b = slot.gameObject.AddComponent<Button>();
                b.targetGraphic = slot.GetComponent<Image>();
                slot.GetComponent<Image>().raycastTarget = true;
                // Clicking any inventory slot only opens the shop; it never acts on the item.
                b.onClick.AddListener(() => SetOpen(true));
                slotImages[i] = ImageAt(slot, Vector2.zero, new Vector2(26, 26));
                slotLabels[i] = Label(slot, "—", Vector2.zero, new Vector2(28, 28), 16);
                tips[i] = slot.gameObject.AddComponent<BradazaMobaTooltipR76182>();
            }
            // The button's own label becomes goldText, and Refresh overwrites it with the current
            // gold amount.
            var shop = ButtonAt(strip, "400 ALTIN · P", new Vector2(150, 0), new Vector2(180, 30), () => SetOpen(!IsOpen)); goldText = shop.GetComponentInChildren<Text>(); goldText.color = Gold;
            var goldIcon = Resources.Load<Sprite>("BradazaMobaCurrencyR76216/gold");
            // When the gold sprite loads, the icon sits on the left, the label moves 14 units
            // right and narrows to 134, and best-fit shrinks the text from 17 down to 12 to fit.
            if (goldIcon != null)
            {
                var image = ImageAt(shop.transform, new Vector2(-70, 0), new Vector2(28, 28));
                image.name = "AltinIkonu_R76216"; image.sprite = goldIcon;
                goldText.rectTransform.anchoredPosition = new Vector2(14, 0);
                goldText.rectTransform.sizeDelta = new Vector2(134, 26);
                goldText.resizeTextForBestFit = true; goldText.resizeTextMinSize = 12; goldText.resizeTextMaxSize = 17;
            }
            BuildStats();
            shopCanvas = MakeCanvas("R7617_UsMagazasi", 700); shopRoot = shopCanvas.gameObject;
            // The backdrop is stretched to fill the whole canvas and takes raycasts, so clicks
            // land on it instead of on the HUD or the world behind the open shop.
            var window = Panel(shopRoot.transform, "MagazaPerdesi", new Vector2(.5f, .5f), Vector2.zero, Vector2.zero, new Color(.015f, .025f, .03f, .78f));
            window.anchorMin = Vector2.zero; window.anchorMax = Vector2.one; window.offsetMin = window.offsetMax = Vector2.zero;
            window.GetComponent<Image>().raycastTarget = true;
            modal = window.gameObject; var panel = Panel(window, "Magaza", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1120, 700), Ink);
            var outline = panel.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(.35f, .42f, .36f); outline.effectDistance = new Vector2(2, -2);
            shopTitle = Label(panel, "ÜS MAĞAZASI", new Vector2(-120, 310), new Vector2(820, 40), 28, TextAnchor.MiddleLeft); shopTitle.color = Gold;
            if (goldIcon != null)
            {
                var image = ImageAt(panel, new Vector2(-514, 310), new Vector2(32, 32));
                image.name = "MagazaAltinIkonu_R76216"; image.sprite = goldIcon;
                shopTitle.rectTransform.anchoredPosition = new Vector2(-98, 310);
                shopTitle.rectTransform.sizeDelta = new Vector2(776, 40);
            }
            ButtonAt(panel, "KAPAT · P / ESC", new Vector2(435, 310), new Vector2(210, 38), () => SetOpen(false));
            shopHint = Label(panel, "", new Vector2(0, 272), new Vector2(1060, 34), 19, TextAnchor.MiddleLeft);
            BuildCatalog(panel);
            var cartTitle = Label(panel, "KUŞANDIKLARIN · 6 YUVA · SATIŞ %70", new Vector2(0, -196), new Vector2(1060, 26), 19, TextAnchor.MiddleLeft); cartTitle.color = Gold;
            // slot is copied from i for the closure; without the copy every button would capture
            // the final loop value. Each sale is shown at once through Refresh.
            for (int i = 0; i < 6; i++) { int slot = i; sell[i] = ButtonAt(panel, "Boş", new Vector2(-450 + i * 180, -248), new Vector2(169, 62), () => { economy.Sell(slot); Refresh(); }); sellText[i] = sell[i].GetComponentInChildren<Text>(); sellText[i].fontSize = 17; }
            notice = Label(panel, "", new Vector2(-115, -310), new Vector2(830, 44), 19, TextAnchor.MiddleLeft);
            // The shop closes before Recall is requested, and the recall is skipped when Practice
            // is null.
            recallButton = ButtonAt(panel, "ÜSSE DÖN · R", new Vector2(430, -310), new Vector2(210, 42), () => { SetOpen(false); economy.Practice?.Recall(); });
            modal.SetActive(false); hudRoot.SetActive(false);
        }

        /// <summary>
        /// The close check comes first, and opening sits in an else branch, so a P press while open
        /// only closes the shop and cannot reopen it in the same frame. Opening by key also needs
        /// input not to be suppressed, no text field to be focused and no hero selection screen to
        /// be active.
        /// </summary>
        private void Update()
        {
            if (economy == null) return;
            var keyboard = Keyboard.current;
            if (IsOpen && keyboard != null && (keyboard.escapeKey.wasPressedThisFrame || keyboard.pKey.wasPressedThisFrame)) SetOpen(false);
            else if (keyboard != null && keyboard.pKey.wasPressedThisFrame && !BradazaPointerUtility.InputSuppressed && !BradazaMobaPracticeHudR768.TextEntryFocused() && HeroSelectionScreen.ActiveScreen == null) SetOpen(true);
            // Forces the shop closed when the practice match is missing or not live, or when the
            // game is paused with a time scale of 0 or less.
            if (IsOpen && (economy.Practice == null || !economy.Practice.Live || Time.timeScale <= 0f)) SetOpen(false);
            // The throttle uses unscaled time, so refreshes keep running while timeScale is 0.
            if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + .15f; Refresh(); }
        }

        /// <summary>
        /// Places the HUD relative to the layout helper's center and fits the shop to the screen
        /// after Update has run.
        /// </summary>
        private void LateUpdate()
        {
            if (hudCanvas != null)
            {
                BradazaMobaHudLayoutR7614.ScaleCanvas(hudCanvas);
                // Converts the layout center from screen pixels to canvas units as an offset from
                // the screen's middle. For example, a 1920-wide screen with CenterX 1060 and
                // scaleFactor 2 gives (1060 - 960) / 2 = 50.
                strip.anchoredPosition = new Vector2((BradazaMobaHudLayoutR7614.CenterX - Screen.width * .5f) / hudCanvas.scaleFactor, 137);
                if (portraitStats != null) portraitStats.anchoredPosition = new Vector2((BradazaMobaHudLayoutR7614.CenterX - Screen.width * .5f) / hudCanvas.scaleFactor, 0) + BradazaMobaHudLayoutR7614.PortraitCenterR76206;
            }
            if (shopCanvas != null)
            {
                // Fits a 1160x740 reference area inside the screen. For 1920x1080 this is
                // min(1.655, 1.459) = 1.459, and the 1120x700 panel keeps a margin; the factor
                // never drops below 0.1.
                float scale = Mathf.Max(.1f, Mathf.Min(Screen.width / 1160f, Screen.height / 740f));
                shopCanvas.GetComponent<CanvasScaler>().scaleFactor = scale; shopCanvas.scaleFactor = scale;
            }
        }

        /// <summary>
        /// Opening is refused without any message while the economy has not started, the match is
        /// not live, the game is paused, hero selection or the power modal is open, or practice HUD
        /// panels are open. Active ability targeting refuses it with a notice. Closing only needs
        /// the null checks to pass.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (modal == null || economy == null) return;
            if (open)
            {
                if (!economy.Started || economy.Practice == null || !economy.Practice.Live || Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen != null || economy.PowerModalR7619 || economy.Practice.GetComponent<BradazaMobaPracticeHudR768>()?.PanelsOpenR7617 == true) return;
                var actor = economy.Practice.Match.Player;
                var ability = actor.GetComponent<AbilityController>();
                if (ability != null && ability.IsTargeting) { economy.SetNotice("Önce yetenek hedeflemesini iptal et."); return; }
                // Before the shop shows, the player's move destination and attack order are
                // cancelled.
                actor.GetComponent<PlayerMotor>()?.CancelDestination(); actor.GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
            }
            // Clicks are suppressed right after toggling, and the economy is told the modal state
            // in both directions.
            modal.SetActive(open); economy.SetShopModal(open); BradazaPointerUtility.SuppressClicks(); Refresh();
        }

        /// <summary>
        /// The HUD part runs whenever the economy has started and the hero and practice exist. The
        /// shop part runs only while the modal is open.
        /// </summary>
        private void Refresh()
        {
            if (economy == null || hudRoot == null) return;
            var hero = economy.Player;
            bool live = economy.Started && hero != null && economy.Practice != null;
            hudRoot.SetActive(live);
            if (!live) return;
            goldText.text = hero.Gold + " ALTIN · P";
            for (int i = 0; i < 6; i++)
            {
                // A negative ItemAt result means an empty slot; any other value indexes the
                // catalog.
                int owned = hero.ItemAt(i); bool filled = owned >= 0;
                var item = filled ? BradazaMobaEconomyRulesR7617.Catalog[owned] : null;
                var artwork = filled ? BradazaMobaItemArtR76182.Load(item.Id) : null;
                // With artwork the label is blank. Without artwork a filled slot shows the first
                // letter of the item name, and an empty slot shows a dash.
                slotImages[i].sprite = artwork; slotImages[i].enabled = artwork != null; slotLabels[i].text = artwork != null ? "" : filled ? item.Name.Substring(0, 1) : "—";
                tips[i].Content = filled ? item.Name + "\n" + item.Description + "\nP: mağaza" : "Boş eşya yuvası · P: mağaza";
            }
            RefreshStats();
            if (!IsOpen) return;
            var seat = economy.Practice.Find(economy.Practice.Match.Player);
            // A null reason means trading is allowed; otherwise the reason replaces the green hint
            // text.
            string reason = economy.TradeBlockReasonR76182(seat); bool allowed = reason == null;
            shopTitle.text = "ÜS MAĞAZASI · " + hero.Gold + " ALTIN";
            shopHint.text = allowed ? "Alışveriş açık · Eşyalar bu maçta geçerli · Her eşyadan bir tane alabilirsin." : reason;
            shopHint.color = allowed ? new Color(.5f, .88f, .69f) : Gold;
            // Recall is enabled only when the seat's actor exists, is alive, can act and is not
            // already in the shop area.
            recallButton.interactable = seat?.actor != null && seat.actor.IsAlive && seat.actor.CanAct && !economy.InShopAreaR76182(seat);
            if (Defences) RefreshFortifications();
            else
                for (int cell = 0; cell < displayed.Length; cell++)
                {
                    int i = displayed[cell];
                    if (i < 0) continue;
                    bool owned = hero.Owns(i);
                    string block = economy.PurchaseBlockReasonR76182(i);
                    // The buy button stays clickable even when blocked. The block shows only
                    // through the grey color, the label and the tooltip, and the click still
                    // reaches economy.Buy.
                    buy[cell].interactable = true;
                    buy[cell].GetComponent<Image>().color = block == null ? new Color(.13f, .39f, .31f) : new Color(.15f, .19f, .21f);
                    // The checks run in a fixed order: owned, then a full inventory of 6, then too
                    // little gold, then outside the shop area, then trade blocked. A hero with six
                    // items who also lacks the gold therefore sees DOLU.
                    buyText[cell].text = owned ? "ALINDI" : hero.ItemCount >= 6 ? "DOLU" : hero.Gold < BradazaMobaEconomyRulesR7617.Catalog[i].Price ? "ALTIN\nEKSİK" : !economy.InShopAreaR76182(seat) ? "ÜSSE\nDÖN" : !allowed ? "BEKLE" : "AL";
                    buyTips[cell].Content = (block ?? BradazaMobaEconomyRulesR7617.Catalog[i].Name + "\n" + BradazaMobaEconomyRulesR7617.Catalog[i].Price + " maç altınına satın al.") + "\n" + BradazaMobaEconomyRulesR7617.CapNote(hero, i);
                }
            capLabel.text = Defences ? "3 açık koridor girişi · Her girişte 2 burç · Kapı yok · Yıkılan parçalar ayrı onarılır" : BradazaMobaEconomyRulesR7617.CapNote(hero, -1);
            // The displayed sell value is price * 70 / 100 in integer math, so a price of 875
            // shows +612.
            for (int i = 0; i < 6; i++) { int owned = hero.ItemAt(i); sell[i].interactable = owned >= 0; sellText[i].text = owned < 0 ? "BOŞ" : BradazaMobaEconomyRulesR7617.Catalog[owned].Name + "\nSAT · +" + (BradazaMobaEconomyRulesR7617.Catalog[owned].Price * 70 / 100); }
            notice.text = economy.Notice;
        }

        /// <summary>
        /// Creates six filter buttons spaced 180 apart from x = -450, and six product cells in two
        /// columns at x = ±272 and three rows at y = 166, 62 and -42.
        /// </summary>
        private void BuildCatalog(RectTransform window)
        {
            string[] titles = { "TÜMÜ · 20", "YAKIN DÖVÜŞ", "OKÇU", "BÜYÜ", "SAVUNMA", "ÜS SAVUNMASI" };
            for (int i = 0; i < filters.Length; i++)
            {
                int selected = i;
                // Choosing a filter resets the page to 0 before rendering, so the new list always
                // opens at its first page.
                filters[i] = ButtonAt(window, titles[i], new Vector2(-450 + i * 180, 234), new Vector2(168, 32), () => { filter = selected; page = 0; RenderPage(); Refresh(); });
                filters[i].GetComponentInChildren<Text>().fontSize = 16;
            }
            for (int cell = 0; cell < displayed.Length; cell++)
            {
                int cellIndex = cell;
                var frame = Panel(window, "Urun" + cell, new Vector2(.5f, .5f), new Vector2((cell % 2 == 0 ? -272 : 272), 166 - (cell / 2) * 104), new Vector2(528, 96), new Color(.065f, .105f, .12f));
                productCells[cell] = frame;
                productIcons[cell] = ImageAt(frame, new Vector2(-222, 0), new Vector2(68, 68));
                productNames[cell] = Label(frame, "", new Vector2(-23, 26), new Vector2(325, 27), 22, TextAnchor.MiddleLeft); productNames[cell].color = Gold;
                productDescriptions[cell] = Label(frame, "", new Vector2(-23, -4), new Vector2(325, 32), 17, TextAnchor.MiddleLeft);
                productPrices[cell] = Label(frame, "", new Vector2(-23, -33), new Vector2(325, 22), 18, TextAnchor.MiddleLeft);
                // The click reads displayed at click time, so the same button buys whatever the
                // current page shows in that cell; a hidden cell holding -1 buys nothing.
                buy[cell] = ButtonAt(frame, "AL", new Vector2(213, 0), new Vector2(78, 66), () => { if (displayed[cellIndex] >= 0) economy.Buy(displayed[cellIndex]); Refresh(); });
                buyText[cell] = buy[cell].GetComponentInChildren<Text>(); buyText[cell].fontSize = 16;
                buyTips[cell] = buy[cell].gameObject.AddComponent<BradazaMobaTooltipR76182>();
            }
            // These handlers can push page out of range, and RenderPage clamps it back.
            previousPage = ButtonAt(window, "ÖNCEKİ", new Vector2(-450, -135), new Vector2(168, 34), () => { page--; RenderPage(); Refresh(); });
            nextPage = ButtonAt(window, "SONRAKİ", new Vector2(450, -135), new Vector2(168, 34), () => { page++; RenderPage(); Refresh(); });
            pageLabel = Label(window, "", new Vector2(0, -135), new Vector2(660, 30), 19);
            capLabel = Label(window, "", new Vector2(0, -169), new Vector2(1070, 24), 16); capLabel.color = Gold;
            // The defence view holds three cards at x = -360, 0 and 360. RenderPage shows it only
            // when filter is 5.
            fortRoot = Rect(window, "UsSavunmalari", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1100, 440));
            for (int column = 0; column < 3; column++)
            {
                int slot = column;
                var card = Panel(fortRoot, "Sur" + slot, new Vector2(.5f, .5f), new Vector2((slot - 1) * 360, 30), new Vector2(344, 352), new Color(.065f, .105f, .12f)); fortCards[slot] = card;
                Label(card, BradazaMobaFortificationsR76217.SlotNameR76218(slot), new Vector2(0, 146), new Vector2(316, 32), 22).color = Gold;
                fortStatus[slot] = Label(card, "", new Vector2(0, 103), new Vector2(316, 52), 16);
                string[] prices = { "2 BURÇ + SUR · 600", "OKÇU KULELERİ · 700", "MANCINIKLAR · 1000" };
                string[] details = { "Geçit açık · 8 sn inşa · Burç başına 2200 can", "Kule başına 45 / 1,2 sn · 18 m · Yer + hava", "Kule başına 90 / 3,5 sn · 7–24 m · Yer alanı" };
                for (int kind = 0; kind < 3; kind++)
                {
                    // weapon and slot are copies made per iteration, so each button's closure
                    // keeps its own card and weapon kind.
                    var weapon = (BradazaMobaFortRulesR76217.Weapon)kind;
                    fortButtons[slot, kind] = ButtonAt(card, prices[kind], new Vector2(0, 40 - kind * 78), new Vector2(316, 52), () => { economy.Fortifications?.Purchase(slot, weapon); Refresh(); });
                    var label = fortButtons[slot, kind].GetComponentInChildren<Text>(); label.fontSize = 17; label.rectTransform.anchoredPosition = new Vector2(27, 0); label.rectTransform.sizeDelta = new Vector2(246, 48);
                    fortIcons[slot, kind] = ImageAt(fortButtons[slot, kind].transform, new Vector2(-128, 0), new Vector2(46, 46));
                    fortIcons[slot, kind].sprite = BradazaMobaUiArtR76219.Load(kind == 0 ? "fort_build" : kind == 1 ? "fort_archer" : "fort_catapult");
                    fortIcons[slot, kind].enabled = fortIcons[slot, kind].sprite != null;
                    fortTips[slot, kind] = fortButtons[slot, kind].gameObject.AddComponent<BradazaMobaTooltipR76182>();
                    Label(card, details[kind], new Vector2(0, 3 - kind * 78), new Vector2(324, 20), 13);
                }
            }
            // The first render fills the cells for filter 0, page 0.
            RenderPage();
        }

        /// <summary>
        /// Filters 0 and 5 both pass the category enum's zero value to Matches, but in the defence
        /// view every cell is set to -1 and hidden. The page count is max(1, ceil(count / 6)), so
        /// 20 items give (20 + 5) / 6 = 4 pages, and page 3 shows indices 18 and 19 with four
        /// hidden cells. An empty list still gives 1 page.
        /// </summary>
        private void RenderPage()
        {
            filtered.Clear();
            var category = filter == 1 ? BradazaMobaEconomyRulesR7617.Category.Melee : filter == 2 ? BradazaMobaEconomyRulesR7617.Category.Ranged : filter == 3 ? BradazaMobaEconomyRulesR7617.Category.Magic : filter == 4 ? BradazaMobaEconomyRulesR7617.Category.Tower : 0;
            for (int i = 0; i < BradazaMobaEconomyRulesR7617.Catalog.Length; i++) if (BradazaMobaEconomyRulesR7617.Matches(BradazaMobaEconomyRulesR7617.Catalog[i], category)) filtered.Add(i);
            int pages = Mathf.Max(1, (filtered.Count + 5) / 6); page = Mathf.Clamp(page, 0, pages - 1);
            for (int cell = 0; cell < displayed.Length; cell++)
            {
                int value = page * 6 + cell;
                displayed[cell] = !Defences && value < filtered.Count ? filtered[value] : -1;
                productCells[cell].gameObject.SetActive(displayed[cell] >= 0);
                if (displayed[cell] >= 0)
                {
                    var item = BradazaMobaEconomyRulesR7617.Catalog[displayed[cell]];
                    productNames[cell].text = item.Name; productDescriptions[cell].text = item.Description; productPrices[cell].text = item.Price + " altın";
                    productIcons[cell].sprite = BradazaMobaItemArtR76182.Load(item.Id);
                }
            }
            // The selected filter button gets a lighter green; the others return to the default
            // teal.
            for (int i = 0; i < filters.Length; i++) filters[i].GetComponent<Image>().color = i == filter ? new Color(.26f, .39f, .32f) : new Color(.1f, .19f, .22f);
            previousPage.gameObject.SetActive(!Defences);
            nextPage.gameObject.SetActive(!Defences);
            pageLabel.gameObject.SetActive(!Defences); previousPage.interactable = page > 0; nextPage.interactable = page + 1 < pages;
            pageLabel.text = filtered.Count + " eşya · " + (page + 1) + " / " + pages + " · Filtreler kullanım önerisidir";
            fortRoot.gameObject.SetActive(Defences);
        }

        /// <summary>
        /// When Fortifications is null, fixed placeholder texts and block reasons are shown
        /// instead.
        /// </summary>
        private void RefreshFortifications()
        {
            var fortifications = economy.Fortifications;
            for (int slot = 0; slot < 3; slot++)
            {
                fortStatus[slot].text = fortifications != null ? fortifications.Describe(slot) : "İnşa sistemi hazırlanıyor.";
                fortButtons[slot, 0].GetComponentInChildren<Text>().text = fortifications != null ? fortifications.WallButtonR76218(slot) : "2 BURÇ + SUR · 600";
                // The site index is PlayerIndex / 4 * 3 + slot, so each group of four player
                // indices shares three sites. For example, PlayerIndex 5 with slot 2 gives 1 * 3 +
                // 2 = 5. No site is looked up while PlayerIndex is negative.
                var site = fortifications != null && economy.PlayerIndex >= 0 ? fortifications.Rules?.Get(economy.PlayerIndex / 4 * 3 + slot) : null;
                // The wall button's icon switches to repair once its site exists.
                fortIcons[slot, 0].sprite = BradazaMobaUiArtR76219.Load(site != null && site.Exists ? "fort_repair" : "fort_build");
                for (int kind = 0; kind < 3; kind++)
                {
                    string block = fortifications != null ? fortifications.BlockReason(slot, (BradazaMobaFortRulesR76217.Weapon)kind) : "İnşa sistemi hazır değil.";
                    fortButtons[slot, kind].GetComponent<Image>().color = block == null ? new Color(.13f, .39f, .31f) : new Color(.15f, .19f, .21f);
                    fortTips[slot, kind].Content = block ?? (kind == 0 ? "İki köşe burcu ve bağlı sur bölümleri. Ortada 8,4 m açık geçit kalır. Burç: 2200 can; sur bölümü: 900 can. Yıkılan bölüm 25 sn sonra onarılabilir; sağlam bölümler iyileşmez." : "Aynı girişteki iki burca silah ekler. Yükseltme 10 sn sürer; mevcut canı yenilemez. Fiyat iki kule içindir.");
                }
            }
        }

        /// <summary>
        /// Builds a 64x64 tile holding the item's artwork at 56x56, or a gold "?" label when no
        /// artwork loads.
        /// </summary>
        private void AddArt(Transform parent, BradazaMobaEconomyRulesR7617.Item item, Vector2 position)
        {
            var tile = Panel(parent, "Simge", new Vector2(.5f, .5f), position, new Vector2(64, 64), new Color(.025f, .055f, .065f));
            var artwork = BradazaMobaItemArtR76182.Load(item.Id);
            if (artwork != null) { ImageAt(tile, Vector2.zero, new Vector2(56, 56)).sprite = artwork; return; }
            var fallback = Label(tile, "?", Vector2.zero, new Vector2(48, 48), 28); fallback.color = Gold;
        }

        /// <summary>
        /// portraitStats is a zero-size anchor at the bottom center of the HUD, and LateUpdate
        /// moves it beside the portrait. Each of the four frames is placed at the layout helper's
        /// offset for its index.
        /// </summary>
        private void BuildStats()
        {
            portraitStats = Rect(hudRoot.transform, "Portre_Sag_Stat_Yayi_R76206", new Vector2(.5f, 0), Vector2.zero, Vector2.zero);
            for (int i = 0; i < stats.Length; i++)
            {
                var offset = BradazaMobaHudLayoutR7614.StatOffsetR76206(i);
                var frame = Panel(portraitStats, "SavasDegeri" + i, new Vector2(.5f, .5f), offset, new Vector2(100, 28), new Color(.035f, .075f, .09f, .96f));
                // Panel disables raycasts by default; this frame turns them back on so pointer
                // events can reach it and its tooltip.
                frame.GetComponent<Image>().raycastTarget = true;
                stats[i] = Label(frame, "—", Vector2.zero, new Vector2(94, 26), 17); stats[i].resizeTextForBestFit = true; stats[i].resizeTextMinSize = 12; stats[i].resizeTextMaxSize = 17;
                statTips[i] = frame.gameObject.AddComponent<BradazaMobaTooltipR76182>();
            }
        }
        /// <summary>
        /// Returns early while there is no player actor. The range comes from the combat
        /// controller's basic range and falls back to AttackRange when there is no controller. Both
        /// jungle buffs are looked up by PlayerIndex / 4 and count as 0 when unavailable, and the
        /// damage scale defaults to 1 without a jungle.
        /// </summary>
        private void RefreshStats()
        {
            var actor = economy.Practice?.Match?.Player; if (actor == null) return;
            float interval = BradazaMobaStatsR76182.BasicInterval(actor);
            float range = actor.GetComponent<PlayerCombatController>()?.BasicRangeR3115 ?? actor.AttackRange;
            var jungle = economy.Practice.Jungle;
            float buff = jungle != null && economy.PlayerIndex >= 0 ? jungle.BuffRemaining(economy.PlayerIndex / 4) : 0f;
            var expansion = economy.Practice.GetComponent<BradazaMobaJungleExpansionR76227>();
            float speedBuff = expansion != null && economy.PlayerIndex >= 0 ? expansion.BuffRemaining(economy.PlayerIndex / 4) : 0f;
            var readout = BradazaMobaBuffReadoutR76218.Calculate(actor.AttackDamage, jungle != null ? jungle.DamageScale(actor.gameObject) : 1f, buff);
            stats[0].text = readout.Attack; stats[0].color = readout.Active ? new Color(.42f, 1f, .48f) : Color.white;
            stats[1].text = "DEF " + actor.Armor.ToString("0.#");
            bool hasteActive = speedBuff > 0f;
            // A speed buff takes priority over the attack rate. Otherwise the rate is 1 /
            // interval, so an interval of 0.8 shows 1.25/sn, and an interval of 0 or less shows
            // the dive text.
            stats[2].text = hasteActive ? "HIZ +%3 ↑" : interval > 0f ? "HIZ " + (1f / interval).ToString("0.00") + "/sn" : "HIZ · DALIŞ";
            stats[2].color = hasteActive ? new Color(.42f, 1f, .48f) : Color.white;
            stats[3].text = "MNZ " + range.ToString("0.#") + "m";
            statTips[0].Content = readout.Tooltip;
            statTips[1].Content = "Zırh / savunma (DEF)\nFiziksel hasarı azaltır. Eşyaların ve etkin güçlendirmelerin toplamı gösterilir.";
            // The item speed bonus is (MatchAttackRateR7617 - 1) * 100, so a rate of 1.15 shows
            // 15.
            statTips[2].Content = hasteActive ? "Örümcek Adımı\nHareket hızı +%3 · " + Mathf.CeilToInt(speedBuff) + " sn kaldı.\nMevcut hareket hızı: " + actor.MoveSpeed.ToString("0.00") + " m/sn.\nDüz saldırı temposu: " + (interval > 0f ? (1f / interval).ToString("0.00") + "/sn" : "dalış") + "." : interval > 0f ? "Düz saldırı hızı\nSaniyede " + (1f / interval).ToString("0.00") + " saldırı. Vuruş aralığı: " + interval.ToString("0.00") + " sn.\nAnimasyon, eşya ve tempo etkileri dahil; yürüme ve yetenek süresi hariç." : "Ejderha saldırı hızı\nDalış, temas ve yükselme süresine bağlıdır; sabit vuruş/sn değildir. Eşya hız bonusu: %" + ((actor.MatchAttackRateR7617 - 1f) * 100).ToString("0") + ".";
            statTips[3].Content = "Düz saldırı menzili\nHedefin gövdesine uzaklık: " + range.ToString("0.#") + " metre. Yeteneklerin kendi menzilleri vardır.";
        }

        /// <summary>
        /// Releases the status bridge and the shop-modal flag, destroys both canvases, and disables
        /// this component so Update and LateUpdate stop running.
        /// </summary>
        public void Shutdown()
        {
            if (statusBridge != null) statusBridge.Shutdown();
            if (economy != null) economy.SetShopModal(false);
            if (hudRoot != null) { hudRoot.SetActive(false); Destroy(hudRoot); }
            if (shopRoot != null) { shopRoot.SetActive(false); Destroy(shopRoot); }
            enabled = false;
        }
        /// <summary>
        /// Clears the shop-modal flag whenever the component is disabled, so the economy is not
        /// left in the modal state.
        /// </summary>
        private void OnDisable() { if (economy != null) economy.SetShopModal(false); }
        /// <summary>
        /// Each canvas is a screen-space overlay using constant pixel size, and LateUpdate sets its
        /// scale by hand.
        /// </summary>
        private Canvas MakeCanvas(string name, int order)
        {
            var raw = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); raw.transform.SetParent(transform, false);
            var canvas = raw.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = order; raw.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            return canvas;
        }
        /// <summary>
        /// The one anchor value sets anchorMin, anchorMax and pivot together, so point is an offset
        /// from that anchor and size is absolute.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 point, Vector2 size)
        {
            var value = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); value.SetParent(parent, false);
            value.anchorMin = value.anchorMax = value.pivot = anchor; value.anchoredPosition = point; value.sizeDelta = size; return value;
        }
        /// <summary>
        /// Panels ignore raycasts unless the caller turns them back on, as the buttons, HUD slots,
        /// stat frames and backdrop do.
        /// </summary>
        private static RectTransform Panel(Transform parent, string name, Vector2 anchor, Vector2 point, Vector2 size, Color color)
        {
            var value = Rect(parent, name, anchor, point, size); var image = value.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false; return value;
        }
        /// <summary>
        /// Text wraps horizontally and is cut off vertically, so long text loses lines rather than
        /// spilling out of its box.
        /// </summary>
        private Text Label(Transform parent, string value, Vector2 point, Vector2 size, int fontSize, TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            var text = Rect(parent, "Metin", new Vector2(.5f, .5f), point, size).gameObject.AddComponent<Text>(); text.font = font; text.fontSize = fontSize; text.text = value;
            text.color = new Color(.9f, .94f, .95f); text.alignment = alignment; text.raycastTarget = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate; return text;
        }
        private static Image ImageAt(Transform parent, Vector2 point, Vector2 size)
        {
            var raw = Rect(parent, "Simge", new Vector2(.5f, .5f), point, size); var image = raw.gameObject.AddComponent<Image>(); image.preserveAspect = true; image.raycastTarget = false; return image;
        }
        /// <summary>
        /// The button object is named after its title. Every click suppresses further clicks before
        /// running the action, and the label is inset by 8 by 4 from the button's size.
        /// </summary>
        private Button ButtonAt(Transform parent, string title, Vector2 point, Vector2 size, UnityEngine.Events.UnityAction action)
        {
            var raw = Panel(parent, title, new Vector2(.5f, .5f), point, size, new Color(.12f, .27f, .3f));
            var image = raw.GetComponent<Image>(); image.raycastTarget = true;
            var button = raw.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            button.onClick.AddListener(() => { BradazaPointerUtility.SuppressClicks(); action(); });
            Label(raw, title, Vector2.zero, size - new Vector2(8, 4), 19);
            return button;
        }
    }
}
