/*
 * Draws an IMGUI hero screen with a roster of heroes, the selected hero's stats, skills and
 * equipped slots, and a filtered bag of owned items that can be equipped or unequipped. Start
 * loads the hero index, attaches to the loot and room runtimes and picks a first hero. Update
 * rebuilds the data whenever the room's Generation changes and re-reads the account profile every
 * two seconds. OnGUI repaints everything each pass in a 1600x900 virtual layout. Inventory comes
 * from the live loot runtime when it is connected, and otherwise from a view built from room
 * state. Hero cards are cached per id after loading from a catalog bridge or from Resources.
 */
using System;
using System.Collections.Generic;
using Bradaza.Account;
using Bradaza.Combat;
using Bradaza.HeroRoom.R53;
using Bradaza.Loot.R36;
using UnityEngine;

namespace Bradaza.HeroRoom.R40
{
    public sealed class BradazaHeroRoomR40 : MonoBehaviour
    {
        /// <summary>
        /// Loaded hero cards by hero id. A stored null means a load finished without a card, so
        /// ContainsKey keeps QueueCard from trying that hero again.
        /// </summary>
        private readonly Dictionary<string, BradazaHeroRoomCardR40> cards = new Dictionary<string, BradazaHeroRoomCardR40>();
        /// <summary>
        /// Hero ids whose LoadCard coroutine is still running, so a second load for the same hero
        /// is not started.
        /// </summary>
        private readonly HashSet<string> loading = new HashSet<string>();
        private RoomIndexR40 index;
        /// <summary>
        /// Starts as an empty array so drawing and Array.Find work before the first refresh.
        /// </summary>
        private RoomHeroR40[] heroes = new RoomHeroR40[0];
        /// <summary>
        /// Card of the selected hero. It stays null while loading or when nothing loaded, and OnGUI
        /// then shows the notice text instead of the hero panels.
        /// </summary>
        private BradazaHeroRoomCardR40 card;
        private BradazaLootRuntimeR36 loot;
        private BradazaRoomStateR53 room;
        private BradazaCloudProfileR33 profile;
        /// <summary>
        /// Bag view built from room state. RefreshAccountView sets it to null whenever the live
        /// loot runtime is connected.
        /// </summary>
        private LootViewR36 accountView;
        private LootOwnedR36[] items = new LootOwnedR36[0];
        private Texture2D backdrop;
        /// <summary>
        /// kind and rarity are the bag filters, with "all" meaning no filter. accountId stays null
        /// until the first RefreshProfile, so that first read never counts as an account switch.
        /// </summary>
        private string selectedId, selectedItem, kind = "all", rarity = "all", accountId, notice;
        /// <summary>
        /// When true, the roster lists every hero from the index as a preview instead of only the
        /// owned ones.
        /// </summary>
        private bool catalog;
        /// <summary>
        /// Starts at -1 so the first Update runs a full refresh unless the room already reports
        /// that generation.
        /// </summary>
        private int roomGeneration = -1;
        private int selectedSkill;
        /// <summary>
        /// Unscaled time at which Update next re-reads the account profile.
        /// </summary>
        private float nextProfile;
        private Vector2 heroesScroll, bagScroll, descriptionScroll, itemDescriptionScroll;
        private readonly Color ink = new Color(.92f, .91f, .86f);
        private readonly Color muted = new Color(.62f, .67f, .70f);
        private readonly Color gold = new Color(.84f, .64f, .32f);
        private readonly Color line = new Color(.37f, .36f, .32f, .8f);
        private readonly Color panel = new Color(.025f, .037f, .047f, .91f);
        private GUIStyle title, heading, body, small, tiny, centered, action, stat;

        private bool LiveLoot { get { return loot != null && loot.IsConnected; } }
        /// <summary>
        /// Prefers the live loot view and falls back to the room-built view. It is null when
        /// neither exists.
        /// </summary>
        private LootViewR36 View { get { return LiveLoot ? loot.View : accountView; } }
        private bool Busy { get { return (loot != null && loot.Busy) || (room != null && room.Busy); } }
        private bool Matching { get { return BradazaHeroRoomRulesR406.Matches(View, selectedId); } }
        /// <summary>
        /// True only when room state is ready and the room allows selecting the current hero id.
        /// </summary>
        private bool Owned { get { return room != null && room.Ready && BradazaRoomStateR53.CanSelect(selectedId); } }
        /// <summary>
        /// In local test mode an unowned hero is not treated as a preview, so its equipment actions
        /// stay available.
        /// </summary>
        private bool Preview { get { return !Owned && (loot == null || !loot.IsLocalTest); } }
        private bool InventoryConnected { get { return LiveLoot || (room != null && room.Ready); } }
        /// <summary>
        /// Persistent level of the selected hero from the cloud profile, never below 1. A missing
        /// entry or a stored level of 0 both give 1.
        /// </summary>
        private int Level { get { var h = profile != null && profile.heroes != null ? profile.heroes.Find(x => x != null && x.heroId == selectedId) : null; return h == null ? 1 : Mathf.Max(1, h.level); } }

        private void Start()
        {
            // Resets timeScale to 1 and frees and shows the cursor so the GUI can be used with the
            // mouse.
            Time.timeScale = 1F; Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            var text = Resources.Load<TextAsset>("BradazaHeroRoomR40/Index");
            // A missing asset and a JSON parse failure both fall back to an empty index, so the
            // screen still opens.
            try { index = text != null ? JsonUtility.FromJson<RoomIndexR40>(text.text) : new RoomIndexR40(); }
            catch (Exception) { index = new RoomIndexR40(); }
            var catalogBridge = BradazaHeroRoomCatalogBridgeR76230.Provider;
            // A registered catalog bridge may replace the index's hero list with its current one.
            if (catalogBridge != null) index.heroes = catalogBridge.CurrentHeroes(index.heroes);
            backdrop = Resources.Load<Texture2D>("BradazaHeroRoomR406/DragonCitadel");
            // The Changed handler is removed again in OnDestroy.
            loot = BradazaLootRuntimeR36.Ensure(); loot.Changed += LootChanged;
            room = BradazaRoomStateR53.Ensure();
            // RefreshProfile also rebuilds heroes, which the next line searches.
            RefreshProfile();
            // Picks the hero last used on the account, then the first listed hero, then none.
            var active = Array.Find(heroes, h => profile != null && h.id == profile.lastHeroId) ?? (heroes.Length > 0 ? heroes[0] : null);
            if (active != null) SelectHero(active);
            else notice = room != null && !room.Ready ? "Hesabındaki kahramanlar yükleniyor…" : "Hesabına kayıtlı kahraman bulunamadı. Güncel kataloğu inceleyebilirsin.";
            RefreshItems();
        }

        private void OnDestroy() { if (loot != null) loot.Changed -= LootChanged; }

        private void Update()
        {
            // A new Generation means room state changed. The view is rebuilt first, then the
            // roster, which depends on ownership, then items, which depend on View.
            if (room != null && roomGeneration != room.Generation)
            {
                roomGeneration = room.Generation;
                RefreshAccountView();
                RefreshHeroes();
                RefreshItems();
                // Outside catalog mode, a selection the account no longer owns is dropped together
                // with its card and selected item.
                if (selectedId != null && !catalog && !Owned)
                {
                    selectedId = null; card = null; selectedItem = null;
                }
                if (selectedId == null && heroes.Length > 0) SelectHero(heroes[0]);
            }

            // Uses unscaled time so polling continues even when timeScale is 0.
            if (Time.unscaledTime < nextProfile) return;
            nextProfile = Time.unscaledTime + 2F;
            RefreshProfile();
        }

        /// <summary>
        /// Reads the current account and profile and detects an account switch by comparing account
        /// ids.
        /// </summary>
        private void RefreshProfile()
        {
            var account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            // A missing account runtime counts as the empty id, so losing the runtime after an
            // account was known also counts as a switch.
            var currentAccount = account != null ? account.AccountId : "";
            // On the first call accountId is still null, so changed is false.
            var changed = accountId != null && currentAccount != accountId;
            accountId = currentAccount;
            // profile becomes null when the account runtime does not implement
            // IBradazaRoomProfileR40.
            profile = (account as IBradazaRoomProfileR40)?.ReadRoomProfileR40();
            if (changed)
            {
                selectedItem = null;
                selectedId = null; card = null; catalog = false; notice = null;
                // After a switch the live loot session is disconnected, so View falls back to the
                // room-built view for the new account.
                if (loot != null && loot.IsConnected) loot.Disconnect();
            }
            RefreshAccountView();
            RefreshHeroes();
            // After a switch the first hero of the rebuilt roster is selected automatically.
            if (changed && heroes.Length > 0)
            {
                SelectHero(heroes[0]);
            }
        }

        /// <summary>
        /// Owned ids are passed only once the room is ready. Before that the rules receive an empty
        /// ownership list.
        /// </summary>
        private void RefreshHeroes() { heroes = BradazaHeroRoomRulesR406.Heroes(index, room != null && room.Ready ? room.State.ownedHeroIds : Array.Empty<string>(), catalog); }

        /// <summary>
        /// Rebuilds accountView from room state. It stays null if live loot is connected or the
        /// room is not ready, so View then uses the live view or is null.
        /// </summary>
        private void RefreshAccountView()
        {
            accountView = null;
            if (LiveLoot || room == null || !room.Ready || room.State == null) return;
            // Missing arrays become empty. Copying them into new lists means the view's lists are
            // separate from the room state arrays.
            var inventory = room.State.inventory ?? Array.Empty<LootOwnedR36>();
            var equipment = room.State.equipment ?? Array.Empty<LootEquippedR36>();
            // Marked ok and able to change loadout, with the account id as selfId.
            accountView = new LootViewR36
            {
                ok = true, canChangeLoadout = true, selfId = accountId,
                inventory = new List<LootOwnedR36>(inventory), equipment = new List<LootEquippedR36>(equipment),
                members = new List<LootPublicMemberR36>()
            };
            // A member entry for this player and hero is added only for a selectable hero, so the
            // rules can tie the selected hero to the player.
            if (!string.IsNullOrEmpty(selectedId) && BradazaRoomStateR53.CanSelect(selectedId)) accountView.members.Add(new LootPublicMemberR36 {
                playerId = accountId, displayName = BradazaAccountRuntimeR33.Instance != null ? BradazaAccountRuntimeR33.Instance.Username : string.Empty,
                heroId = selectedId, role = BradazaLootRuntimeR36.Role(selectedId)
            });
        }

        /// <summary>
        /// Selects a hero and resets the skill tab, the selected item and the scroll positions.
        /// </summary>
        private void SelectHero(RoomHeroR40 hero)
        {
            // Ignored while loot or room work is pending. Outside catalog mode, once the room is
            // ready, heroes the room rejects are also ignored.
            if (hero == null || Busy) return;
            if (!catalog && room != null && room.Ready && !BradazaRoomStateR53.CanSelect(hero.id)) return;
            selectedId = hero.id; selectedSkill = 0; selectedItem = null; notice = null;
            bagScroll = descriptionScroll = itemDescriptionScroll = Vector2.zero;
            // Shows a cached card at once. If none is cached, the out parameter sets card to null
            // until the load finishes.
            cards.TryGetValue(hero.id, out card);
            QueueCard(hero);
            // The loot runtime is told about the hero only when it is live or in local test mode.
            if (loot != null && (LiveLoot || loot.IsLocalTest)) loot.RoomHeroR40(hero.id, false);
            // Rebuilt because the member entry in accountView depends on selectedId.
            RefreshAccountView();
            RefreshItems();
        }

        /// <summary>
        /// Gets a hero's card into the cache. The catalog bridge is asked first, synchronously, and
        /// its card overwrites the cache on every call. Otherwise a Resources load is started, at
        /// most once per hero.
        /// </summary>
        private void QueueCard(RoomHeroR40 hero)
        {
            BradazaHeroRoomCardR40 loadedCard;
            var catalogBridge = BradazaHeroRoomCatalogBridgeR76230.Provider;
            if (hero != null && catalogBridge != null && catalogBridge.TryCreateCard(hero.id, out loadedCard)) { cards[hero.id] = loadedCard; if (selectedId == hero.id) card = loadedCard; return; }
            // DrawHeroes calls this for every visible row on each GUI pass. The cache and loading
            // checks keep that from starting repeated coroutines.
            if (hero != null && !cards.ContainsKey(hero.id) && !loading.Contains(hero.id)) { loading.Add(hero.id); StartCoroutine(LoadCard(hero)); }
        }

        private System.Collections.IEnumerator LoadCard(RoomHeroR40 hero)
        {
            // A hero without a resource path is cached as null, so it is never queued again.
            if (string.IsNullOrEmpty(hero.resource)) { cards[hero.id] = null; loading.Remove(hero.id); yield break; }
            var request = Resources.LoadAsync<BradazaHeroRoomCardR40>(hero.resource);
            yield return request;
            var loaded = request.asset as BradazaHeroRoomCardR40;
            // A failed or mistyped load is also cached as null.
            cards[hero.id] = loaded; loading.Remove(hero.id);
            // The card and notice are updated only if this hero is still selected, so a late load
            // for an earlier pick does not replace the current card.
            if (selectedId == hero.id) { card = loaded; if (card == null) notice = "Kahraman kartı bulunamadı: " + hero.title; }
        }

        private void LootChanged() { RefreshItems(); }

        /// <summary>
        /// Re-filters the bag. A selected item that no longer passes the filters is deselected.
        /// </summary>
        private void RefreshItems()
        {
            items = BradazaHeroRoomRulesR406.Items(View, kind, rarity);
            if (Array.Find(items, i => i.instanceId == selectedItem) == null) selectedItem = null;
        }

        private LootOwnedR36 Equipped(string slot) { return BradazaHeroRoomRulesR406.Equipped(View, selectedId, slot); }
        /// <summary>
        /// An item counts as equipped when the item in its own slot for the selected hero has the
        /// same instance id.
        /// </summary>
        private bool IsEquipped(LootOwnedR36 owned) { var e = owned != null && owned.item != null ? Equipped(owned.item.slot) : null; return e != null && e.instanceId == owned.instanceId; }

        /// <summary>
        /// Builds the styles on the first OnGUI pass, where GUI.skin is available. title acts as
        /// the built-once flag.
        /// </summary>
        private void Styles()
        {
            if (title != null) return;
            body = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, richText = false }; body.normal.textColor = ink;
            small = new GUIStyle(body) { fontSize = 14 }; small.normal.textColor = muted;
            tiny = new GUIStyle(small) { fontSize = 12 };
            title = new GUIStyle(body) { fontSize = 36, fontStyle = FontStyle.Bold };
            heading = new GUIStyle(body) { fontSize = 24, fontStyle = FontStyle.Bold };
            stat = new GUIStyle(body) { fontSize = 24, fontStyle = FontStyle.Bold };
            centered = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            // action has no background textures, so Button's own filled rectangle shows through
            // under the text.
            action = new GUIStyle { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = false };
            action.normal.textColor = ink; action.hover.textColor = ink; action.active.textColor = gold;
        }

        private void Label(float x, float y, float w, float h, string text, GUIStyle style = null) { GUI.Label(new Rect(x, y, w, h), text ?? "", style ?? body); }
        private void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
        /// <summary>
        /// Draws four strips of thickness n inside the edges of r.
        /// </summary>
        private void Border(Rect r, Color color, float n = 1) { Fill(new Rect(r.x, r.y, r.width, n), color); Fill(new Rect(r.x, r.y + r.height - n, r.width, n), color); Fill(new Rect(r.x, r.y, n, r.height), color); Fill(new Rect(r.x + r.width - n, r.y, n, r.height), color); }
        /// <summary>
        /// Dark fill, thin border and a short gold accent strip along the top-left edge.
        /// </summary>
        private void Panel(Rect r) { Fill(r, panel); Border(r, line); Fill(new Rect(r.x + 18, r.y, 58, 2), gold); }

        /// <summary>
        /// Draws a custom-styled button and returns true only on a click while enabled.
        /// </summary>
        private bool Button(Rect r, string text, bool enabled = true, bool selected = false)
        {
            // Disabled buttons never show hover colouring.
            var hover = enabled && r.Contains(Event.current.mousePosition);
            Fill(r, selected ? new Color(.28f, .23f, .14f, .92f) : hover ? new Color(.14f, .17f, .18f, .95f) : new Color(.07f, .09f, .105f, .9f));
            Border(r, selected || hover ? gold : line);
            // Turning GUI.enabled off makes GUI.Button return false. The previous value is
            // restored so later controls are unaffected.
            var old = GUI.enabled; GUI.enabled = old && enabled;
            var pressed = GUI.Button(r, text, action);
            GUI.enabled = old;
            return pressed;
        }

        /// <summary>
        /// Draws the icon's UV region fitted inside r at its own aspect ratio, centred on the spare
        /// axis.
        /// </summary>
        private void Icon(Rect r, RoomIconR40 icon)
        {
            Fill(r, new Color(.045f, .06f, .07f));
            if (icon != null && icon.texture != null)
            {
                // Max(1, ...) keeps an empty UV region from causing a division by zero.
                float sourceW = Mathf.Max(1, icon.texture.width * icon.uv.width);
                float sourceH = Mathf.Max(1, icon.texture.height * icon.uv.height);
                float ratio = sourceW / sourceH;
                Rect place = r;
                // A region 200x100 (ratio 2) drawn into a 50x50 rect is wider than the box, so it
                // gets height 25 and moves down 12.5. A taller region is narrowed and centred
                // horizontally instead.
                if (ratio > r.width / r.height) { place.height = r.width / ratio; place.y += (r.height - place.height) * .5F; }
                else { place.width = r.height * ratio; place.x += (r.width - place.width) * .5F; }
                GUI.DrawTextureWithTexCoords(place, icon.texture, icon.uv);
            }
            else Label(r.x, r.y, r.width, r.height, "·", centered);
        }

        /// <summary>
        /// "legendary" and "rare" get their own colours. Every other value, including null, gets
        /// grey.
        /// </summary>
        private static Color Rarity(string value) { return value == "legendary" ? new Color(.96F, .68F, .27F) : value == "rare" ? new Color(.35F, .70F, .93F) : new Color(.64F, .71F, .73F); }

        private void ItemIcon(Rect r, LootItemR36 item)
        {
            Fill(r, new Color(.03f, .045f, .06f));
            var sprite = BradazaLootArtR39.For(item);
            // Without a sprite, the slot's display name is shown as text.
            if (sprite == null) { Label(r.x, r.y, r.width, r.height, BradazaHeroRoomRulesR406.Slot(item.slot), centered); return; }
            Texture2D texture = sprite.texture; Rect one = sprite.textureRect;
            // Converts the sprite's pixel rect to normalized coordinates. A 64x64 sprite at
            // (128,0) in a 512x256 atlas gives (0.25, 0, 0.125, 0.25).
            GUI.DrawTextureWithTexCoords(r, texture, new Rect(one.x / texture.width, one.y / texture.height, one.width / texture.width, one.height / texture.height));
        }

        private void OnGUI()
        {
            Styles();
            // GUI state is saved here and restored in finally, so an exception while drawing does
            // not leave a scaled matrix or changed colour for other GUI code.
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldEnabled = GUI.enabled;
            try
            {
                GUI.color = Color.white; GUI.matrix = Matrix4x4.identity;
                if (backdrop != null) GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), backdrop, ScaleMode.ScaleAndCrop);
                else Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(.02f, .03f, .04f));
                // A translucent dark layer over the backdrop keeps text readable.
                Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(.005f, .012f, .020f, .24f));
                // Uniform scale fitting the 1600x900 layout, centred with letterboxing. At
                // 1920x1200 the scale is min(1.2, 1.333) = 1.2, and the layout moves down (1200 -
                // 1080) / 2 = 60.
                float scale = Mathf.Min(Screen.width / 1600F, Screen.height / 900F);
                GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1600F * scale) * .5F, (Screen.height - 900F * scale) * .5F, 0), Quaternion.identity, new Vector3(scale, scale, 1));
                Label(38, 35, 900, 52, "KAHRAMANLARIM", title);
                Label(40, 94, 900, 28, "Kahramanını seç. Yeteneklerini ve ekipmanını savaştan önce hazırla.", small);
                Fill(new Rect(40, 133, 74, 3), gold);
                Label(740, 43, 190, 24, "HESAP ALTINI", small);
                Label(739, 66, 190, 36, profile != null ? profile.gold.ToString("N0") : "—", stat);
                if (Button(new Rect(1384, 49, 178, 45), "‹ ANA MENÜ", !Busy)) BradazaHeroRoomFlowR40.Back();
                Panel(new Rect(36, 176, 280, 664)); Panel(new Rect(332, 176, 688, 664)); Panel(new Rect(1036, 176, 528, 664));
                DrawHeroes();
                if (card != null) { DrawHero(); DrawSkills(); DrawEquipment(); }
                else Label(370, 370, 610, 120, notice ?? (selectedId != null ? "Kahraman bilgileri yükleniyor…" : "İncelemek için bir kahraman seç."));
                DrawBag();
                // Status line priority: notice, then room error, then loot error. If none is set,
                // a line describing the current mode is used.
                var state = notice ?? (room != null && !string.IsNullOrEmpty(room.Error) ? room.Error : loot != null && !string.IsNullOrEmpty(loot.Error) ? loot.Error : null);
                if (string.IsNullOrEmpty(state)) state = loot != null && loot.IsLocalTest ? "YEREL DENEME  ·  Eşyalar gerçek hesaba aktarılmaz." : room != null && !room.Ready ? "Hesap sahipliği ve çanta yükleniyor…" : "Kalıcı hesap çantası ve ekipman yuvaları sunucuyla eşitlenir.";
                Label(40, 856, 1520, 34, state, small);
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.enabled = oldEnabled; }
        }

        /// <summary>
        /// Draws the roster with the owned and catalog toggle and one button row per hero.
        /// </summary>
        private void DrawHeroes()
        {
            Label(56, 196, 230, 34, "Kahramanlar", heading);
            if (Button(new Rect(54, 241, 118, 34), "Kayıtlı", !Busy, !catalog)) ChangeCatalog(false);
            if (Button(new Rect(180, 241, 118, 34), "Katalog", !Busy, catalog)) ChangeCatalog(true);
            Label(56, 286, 238, 36, catalog ? "Tüm kahramanlar · Önizleme" : heroes.Length + " kayıtlı kahraman", tiny);
            // The content is at least the 449-pixel viewport tall, with 78 pixels per hero row.
            heroesScroll = GUI.BeginScrollView(new Rect(48, 328, 258, 449), heroesScroll, new Rect(0, 0, 238, Mathf.Max(449, heroes.Length * 78)));
            for (int i = 0; i < heroes.Length; i++)
            {
                float y = i * 78; var h = heroes[i];
                if (Button(new Rect(3, y, 231, 70), "", !Busy, selectedId == h.id)) SelectHero(h);
                BradazaHeroRoomCardR40 cached; cards.TryGetValue(h.id, out cached);
                // Only rows overlapping the visible scroll range queue card loads. At scroll y 156
                // that is rows 1 to 7, whose y values run from 78 to 546.
                if (y + 78 >= heroesScroll.y && y < heroesScroll.y + 449) QueueCard(h);
                Icon(new Rect(11, y + 9, 50, 50), cached != null ? cached.portrait : null);
                Label(71, y + 9, 154, 38, h.title, small);
                var cloud = profile?.heroes?.Find(p => p != null && p.heroId == h.id);
                bool accountReady = room != null && room.Ready && BradazaRoomStateR53.CanSelect(h.id);
                // Heroes the account owns show their persistent level, at least 1. Others are
                // labelled as catalog previews.
                Label(71, y + 46, 154, 18, accountReady ? "Kalıcı Sv. " + (cloud != null ? Mathf.Max(1, cloud.level) : 1) : "Katalog önizlemesi", tiny);
            }
            if (heroes.Length == 0) Label(12, 16, 216, 140, "Henüz kayıtlı kahraman görünmüyor. Katalogdan kahramanları inceleyebilirsin.", small);
            GUI.EndScrollView();
            Label(56, 790, 240, 35, catalog ? "Kayıtsız kahramanlar önizlemedir." : "Hesabındaki ilerleme kayıtları", tiny);
        }

        /// <summary>
        /// Switches between owned and catalog rosters. The current hero stays selected if it is
        /// still listed; otherwise the first hero is selected, or everything is cleared if the list
        /// is empty.
        /// </summary>
        private void ChangeCatalog(bool value)
        {
            catalog = value; heroesScroll = Vector2.zero;
            RefreshHeroes();
            if (Array.Find(heroes, h => h.id == selectedId) == null)
            {
                if (heroes.Length > 0) SelectHero(heroes[0]);
                else { selectedId = null; card = null; selectedItem = null; }
            }
        }

        /// <summary>
        /// Draws the hero header and its totals: base value plus per-level growth for each level
        /// above 1, plus bonuses from equipped gear.
        /// </summary>
        private void DrawHero()
        {
            Icon(new Rect(354, 199, 148, 148), card.portrait); Border(new Rect(352, 197, 152, 152), gold);
            Label(526, 198, 462, 44, card.title, heading);
            Label(528, 248, 460, 25, Preview ? "KATALOG ÖNİZLEMESİ  ·  " + card.role : "KALICI SEVİYE " + Level + "  ·  " + card.role, small);
            Label(528, 275, 460, 18, "Teknik ID: " + selectedId + "  ·  Temel + seviye + ekipman", tiny);
            float attackBonus = 0, armorBonus = 0, healthBonus = 0, speedBonus = 0;
            // Only weapon, body and feet add stat bonuses. The skill slot does not.
            foreach (var slot in new[] { "weapon", "body", "feet" }) { var e = Equipped(slot); if (e != null) { attackBonus += e.item.attack; armorBonus += e.item.armor; healthBonus += e.item.health; speedBonus += e.item.speedPercent; } }
            int levelBonus = Level - 1;
            float authoritativeHealth; string authoritativeId = selectedId; int authoritativeLevel = Level;
            // Vital rules, when they know the hero, override the card's health and health growth.
            // Example without them: health 500, growth 40, level 3, gear +50 gives 500 + 2*40 + 50
            // = 630.
            bool hasHealth = BradazaHeroVitalRulesR60.TryMaxHealth(authoritativeId, authoritativeLevel, out authoritativeHealth);
            float authoritativeGrowth; float healthPerLevel = hasHealth && BradazaHeroVitalRulesR60.TryHealthPerLevel(authoritativeId, out authoritativeGrowth) ? authoritativeGrowth : card.healthPerLevel;
            HeroStat(528, "CAN", (hasHealth ? authoritativeHealth : card.health + levelBonus * card.healthPerLevel) + healthBonus);
            HeroStat(685, "SALDIRI", card.attack + levelBonus * card.attackPerLevel + attackBonus);
            HeroStat(842, "ZIRH", card.armor + levelBonus * card.armorPerLevel + armorBonus);
            // Gear speed is a percentage of base speed. Speed 5 with +20 gives 6.
            Label(354, 361, 642, 27, "Hız " + (card.speed * (1 + speedBonus / 100F)).ToString("0.##") + "  ·  Menzil " + card.range.ToString("0.#") + "  ·  Seviye başına +" + healthPerLevel.ToString("0.#") + " can / +" + card.attackPerLevel.ToString("0.#") + " ATK / +" + card.armorPerLevel.ToString("0.#") + " zırh", tiny);
        }

        private void HeroStat(float x, string label, float value) { Label(x, 294, 150, 20, label, tiny); Label(x, 316, 150, 32, value.ToString("0.#"), stat); }

        /// <summary>
        /// Draws up to five skill tiles and the description of the chosen one. An equipped skill
        /// item takes the place of the first tile.
        /// </summary>
        private void DrawSkills()
        {
            Label(354, 402, 540, 27, "YETENEKLER", small);
            var abilities = card.abilities ?? new RoomSkillR40[0]; int count = Mathf.Min(5, abilities.Length);
            if (count == 0) { Label(354, 449, 640, 80, "Bu kahramanın yetenek kartları bulunamadı.", small); return; }
            // Clamped because a newly selected card may have fewer skills than the previous one.
            selectedSkill = Mathf.Clamp(selectedSkill, 0, count - 1);
            var activeSkill = Equipped("skill");
            for (int i = 0; i < count; i++)
            {
                var skill = abilities[i]; float x = 354 + i * 130;
                if (Button(new Rect(x, 441, 122, 90), "", true, selectedSkill == i)) { selectedSkill = i; descriptionScroll = Vector2.zero; }
                if (i == 0 && activeSkill != null) ItemIcon(new Rect(x + 8, 450, 52, 52), activeSkill.item); else Icon(new Rect(x + 8, 450, 52, 52), skill != null ? skill.icon : null);
                Label(x + 67, 454, 49, 28, skill != null && !string.IsNullOrEmpty(skill.inputLabel) ? skill.inputLabel : (i + 1).ToString(), heading);
                // A null skill entry is treated as unlocked. The first tile also counts as
                // unlocked whenever a skill item is equipped.
                bool unlocked = skill == null || Level >= skill.unlockLevel || (i == 0 && activeSkill != null);
                Label(x + 5, 506, 113, 20, i == 0 && activeSkill != null ? "DROP TAKILI" : unlocked ? "Sv. " + (skill != null ? skill.unlockLevel : 1) : "Kilitli · Sv. " + skill.unlockLevel, tiny);
            }
            Fill(new Rect(354, 545, 644, 117), new Color(.055f, .073f, .082f, .95f));
            var activeSkillForText = abilities[selectedSkill];
            var overriddenSkill = selectedSkill == 0 ? activeSkill : null;
            Label(367, 553, 617, 30, overriddenSkill != null ? overriddenSkill.item.name : activeSkillForText != null ? activeSkillForText.title : "Yetenek", body);
            // An equipped skill's description and cooldown come from the skill catalog when it has
            // an entry, and otherwise from the item itself.
            var skillDefinition = overriddenSkill != null ? LootSkillCatalogR39.Find(overriddenSkill.item.id) : null;
            string description = skillDefinition != null ? skillDefinition.description : overriddenSkill != null ? overriddenSkill.item.Description() : SkillDescription(activeSkillForText);
            float displayCooldown = skillDefinition != null ? skillDefinition.cooldown : activeSkillForText != null ? activeSkillForText.cooldown : 0;
            if (displayCooldown > 0) description += "  Bekleme: " + displayCooldown.ToString("0.#") + " sn.";
            // While a skill item replaces the first skill, the text also names the card skill that
            // returns when it is removed.
            if (overriddenSkill != null && activeSkillForText != null) description += "  Çıkarıldığında: " + activeSkillForText.title + ".";
            var descriptionRect = new Rect(366, 588, 620, 63);
            // Content height is the wrapped text height at the 589-pixel label width, never less
            // than 60 so it fills the viewport.
            float descriptionHeight = Mathf.Max(60, small.CalcHeight(new GUIContent(description), 589));
            descriptionScroll = GUI.BeginScrollView(descriptionRect, descriptionScroll, new Rect(0, 0, descriptionRect.width - 26, descriptionHeight));
            Label(0, 0, 589, descriptionHeight, description, small);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Joins the card text with each optional field that is set. If every part is empty, a
        /// fallback sentence is returned.
        /// </summary>
        private static string SkillDescription(RoomSkillR40 skill)
        {
            if (skill == null) return "Açıklama bulunamadı.";
            var builder = new System.Text.StringBuilder(skill.description ?? string.Empty);
            if (!string.IsNullOrEmpty(skill.inputLabel)) builder.Append("  Komut: ").Append(skill.inputLabel).Append('.');
            if (!string.IsNullOrEmpty(skill.targetLabel)) builder.Append("  Hedef: ").Append(skill.targetLabel).Append('.');
            if (skill.passive) builder.Append("  Pasif yetenek.");
            if (skill.range > 0) builder.Append("  Menzil: ").Append(skill.range.ToString("0.#")).Append('.');
            if (skill.radius > 0) builder.Append("  Etki alanı: ").Append(skill.radius.ToString("0.#")).Append('.');
            if (skill.duration > 0) builder.Append("  Süre: ").Append(skill.duration.ToString("0.#")).Append(" sn.");
            if (skill.damageMultiplier > 0) builder.Append("  Hasar katsayısı: x").Append(skill.damageMultiplier.ToString("0.##")).Append('.');
            if (!string.IsNullOrEmpty(skill.sourceCommand)) builder.Append("  Teknik komut: ").Append(skill.sourceCommand).Append('.');
            return builder.Length > 0 ? builder.ToString() : "Açıklama bulunamadı.";
        }

        /// <summary>
        /// Draws the four equipment slots. Clicking a filled slot selects its item in the bag so it
        /// can be removed.
        /// </summary>
        private void DrawEquipment()
        {
            Label(354, 680, 644, 26, "TAKILI EKİPMAN  ·  Seçerek çıkarabilirsin", small);
            string[] slots = { "weapon", "body", "feet", "skill" };
            for (int i = 0; i < slots.Length; i++)
            {
                float x = 354 + i * 164; var owned = Equipped(slots[i]);
                bool selectedEquipped = owned != null && selectedItem == owned.instanceId;
                // The filters are reset and items refreshed before selectedItem is set. Otherwise
                // the equipped item could be filtered out and RefreshItems would clear the
                // selection.
                if (Button(new Rect(x, 718, 152, 100), "", owned != null && !Busy, selectedEquipped)) { kind = "all"; rarity = "all"; RefreshItems(); selectedItem = owned.instanceId; itemDescriptionScroll = Vector2.zero; }
                if (owned != null) { ItemIcon(new Rect(x + 10, 729, 48, 48), owned.item); Border(new Rect(x + 9, 728, 50, 50), Rarity(owned.item.rarity)); }
                else Label(x + 10, 729, 48, 48, "+", centered);
                Label(x + 67, 730, 79, 39, BradazaHeroRoomRulesR406.Slot(slots[i]), small);
                // An empty slot shows why: preview, room loading or error, matching and ready, or
                // waiting for the loot state to match.
                string status = Preview ? "Katalog önizlemesi" : room != null && !room.Ready ? (!string.IsNullOrEmpty(room.Error) ? "Bağlantı hatası" : "Hesap yükleniyor") : Matching ? "Boş yuva" : "Hazırlık bekleniyor";
                Label(x + 10, 783, 133, 29, owned != null ? owned.item.name : status, tiny);
            }
        }

        /// <summary>
        /// Draws the filter buttons, the item grid and, below it, the detail panel.
        /// </summary>
        private void DrawBag()
        {
            Label(1056, 196, 365, 34, "Çantam", heading); Label(1437, 203, 106, 24, items.Length + " eşya", small);
            KindButton(1056, "all", "Tümü"); KindButton(1217, "gear", "Ekipman"); KindButton(1378, "skill", "Yetenek");
            RarityButton(1056, "all", "Hepsi"); RarityButton(1178, "common", "Sık"); RarityButton(1300, "rare", "Nadir"); RarityButton(1422, "legendary", "Efsane");
            // With no view at all, a connection message is shown instead of the grid. Inside the
            // editor, a button can also open the local test bag.
            if (View == null)
            {
                string fault = room != null && !string.IsNullOrEmpty(room.Error) ? "Hesap çantası yüklenemedi: " + room.Error : "Hesap sahipliği ve çanta bağlantısı bekleniyor. Kazandığın eşyalar bağlantı kurulduğunda burada görünecek.";
                Label(1080, 370, 437, 115, fault, small);
                if (Application.isEditor && selectedId != null && Button(new Rect(1080, 508, 438, 42), "YEREL TEST ÇANTASINI AÇ", !Busy))
                    { if (!loot.RoomHeroR40(selectedId, true)) notice = loot.Error; RefreshItems(); }
                Label(1080, 570, 437, 100, "Kahramanları ve yeteneklerini incelemeye devam edebilirsin.", small);
                return;
            }
            // Five columns with rows 91 pixels high, at least the viewport height. 12 items need 3
            // rows, which gives 273.
            bagScroll = GUI.BeginScrollView(new Rect(1054, 329, 493, 271), bagScroll, new Rect(0, 0, 470, Mathf.Max(271, Mathf.CeilToInt(items.Length / 5F) * 91)));
            for (int i = 0; i < items.Length; i++)
            {
                // Item 7 lands in column 2 (x 188) and row 1 (y 91).
                var owned = items[i]; float x = (i % 5) * 94, y = (i / 5) * 91, tileSize = 85F, iconSize = 65F, rarityY = 77F, rarityInset = 5F, statusY = 61F, itemTextInset = 2F; var r = new Rect(x, y, tileSize, 83F);
                if (Button(r, "", !Busy, selectedItem == owned.instanceId)) { selectedItem = owned.instanceId; itemDescriptionScroll = Vector2.zero; }
                ItemIcon(new Rect(x + 10, y + 7, iconSize, iconSize * 58F / 65F), owned.item);
                Fill(new Rect(x + rarityInset, y + rarityY, tileSize - rarityInset * 2, 2), Rarity(owned.item.rarity));
                Label(x + itemTextInset, y + statusY, tileSize - itemTextInset * 2, 18, IsEquipped(owned) ? "TAKILI" : LootCatalogR36.RarityName(owned.item.rarity), tiny);
            }
            // Different text is shown when the inventory has items that the filters hide and when
            // it is empty.
            if (items.Length == 0) Label(12, 40, 440, 130, View.inventory != null && View.inventory.Count > 0 ? "Bu filtrede eşya yok. Başka bir filtre seç." : "Çantan henüz boş. Haritada kazandığın ganimetleri burada hazırlayabilirsin.", small);
            GUI.EndScrollView();
            Fill(new Rect(1056, 609, 486, 1), line); DrawItemDetail();
        }

        private void KindButton(float x, string value, string label) { if (Button(new Rect(x, 241, 153, 34), label, true, kind == value)) { kind = value; bagScroll = Vector2.zero; RefreshItems(); } }
        private void RarityButton(float x, string value, string label) { if (Button(new Rect(x, 286, 114, 29), label, true, rarity == value)) { rarity = value; bagScroll = Vector2.zero; RefreshItems(); } }

        /// <summary>
        /// Shows the selected item's details and its equip or remove button. The button is disabled
        /// while the rules report a blocking reason.
        /// </summary>
        private void DrawItemDetail()
        {
            var item = Array.Find(items, i => i.instanceId == selectedItem);
            if (item == null) { Label(1080, 656, 438, 100, "Bonusunu görmek ve takmak için çantadan bir eşya seç. Takılı bir eşyayı seçerek çıkarabilirsin.", small); return; }
            var definition = item.item;
            ItemIcon(new Rect(1058, 626, 55, 55), definition);
            Label(1128, 623, 410, 46, definition.name, body);
            Label(1128, 672, 410, 23, LootCatalogR36.RarityName(definition.rarity) + "  ·  " + BradazaHeroRoomRulesR406.Slot(definition.slot) + (IsEquipped(item) ? "  ·  TAKILI" : ""), tiny);
            string description = definition.Description();
            float textHeight = Mathf.Max(44, small.CalcHeight(new GUIContent(description), 453));
            var detailRect = new Rect(1058, 705, 482, 44);
            itemDescriptionScroll = GUI.BeginScrollView(detailRect, itemDescriptionScroll, new Rect(0, 0, detailRect.width - 26, textHeight));
            Label(0, 0, 453, textHeight, description, small);
            GUI.EndScrollView();
            bool localTest = loot != null && loot.IsLocalTest;
            // A non-empty string from the rules is the reason the action is blocked. It is shown
            // in place of the usage hint.
            string block = BradazaHeroRoomRulesR406.ActionBlock(View, selectedId, item, InventoryConnected, Busy, localTest, Preview, BradazaLootRuntimeR36.Role(selectedId), BradazaRoomStateR53.SkillRuntimeReadyR53);
            bool equipped = IsEquipped(item);
            Label(1058, 753, 482, 32, !string.IsNullOrEmpty(block) ? block : definition.slot == "skill" ? "Birinci yetenek yuvasına takılır; çıkarınca asıl yetenek geri gelir." : "Takılan eşya aynı yuvadaki eşyanın yerini alır.", tiny);
            // The block is checked again when the click registers, so the action runs only if
            // nothing blocks it at that moment.
            if (Button(new Rect(1058, 791, 482, 33), Busy ? "İŞLEM TAMAMLANIYOR…" : equipped ? "ÇIKAR" : definition.slot == "skill" ? "1. YETENEK YUVASINA TAK" : "KAHRAMANA TAK", string.IsNullOrEmpty(block)) && string.IsNullOrEmpty(BradazaHeroRoomRulesR406.ActionBlock(View, selectedId, item, InventoryConnected, Busy, localTest, Preview, BradazaLootRuntimeR36.Role(selectedId), BradazaRoomStateR53.SkillRuntimeReadyR53)))
            {
                // A null instance asks to clear the slot. That is how removing an equipped item is
                // sent.
                var instance = equipped ? null : item.instanceId;
                // A live loot session receives the request directly. Otherwise the room sends it,
                // and a false result puts the room's error or a fallback message into notice.
                if (LiveLoot) loot.Equip(instance, definition.slot);
                else if (room != null && !room.Equip(selectedId, definition.slot, instance)) { notice = room.Error ?? "Ekipman isteği gönderilemedi."; }
            }
        }
    }
}
