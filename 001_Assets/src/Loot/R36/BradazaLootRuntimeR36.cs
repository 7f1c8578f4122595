/*
 * A single persistent MonoBehaviour runs the loot session against one of two backends: a remote
 * HTTP client, or, in the Unity Editor only, a JSON file store updated by an in-process
 * LootAuthorityR36. Combat code reports encounters through BeginEncounter, Record and Defeat.
 * Contributions and defeats are buffered and then written on the next RefreshLocal, which also
 * advances overdue chests and rebuilds the view. Each new view passes through Accept, which
 * recomputes equipment bonuses on the current Combatant and raises Changed. Update polls the store
 * every 0.3 seconds or the server every second, running one remote request at a time with a queue
 * of up to eight. Disconnect clears everything and bumps a generation counter so late server
 * replies are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bradaza.Combat;
using Bradaza.Player;
using Bradaza.Progression;
using Bradaza.Account;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.Loot.R36
{
    /// <summary>
    /// Only one instance is kept: Awake destroys the GameObject of any later copy, and Ensure
    /// creates one on demand that survives scene loads.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaLootRuntimeR36 : MonoBehaviour
    {
        /// <summary>
        /// True while a local room match is set up; UpdateRoomR40 clears it once the player reaches
        /// the world, and a fresh test match then replaces the room match.
        /// </summary>
        bool roomWasOpenR40;
        /// <summary>
        /// Account id captured when the room test began; null means none is captured yet.
        /// UpdateRoomR40 disconnects as soon as the live account id differs from it.
        /// </summary>
        string roomAccountR40;
        /// <summary>
        /// Editor-only file store; when it is non-null the session is a local test.
        /// </summary>
        LootStoreR36 local;
        LootHttpClientR36 remote;
        /// <summary>
        /// Current match in the store, made of a "room_" or "test_" prefix plus a GUID; Disconnect
        /// resets it to null.
        /// </summary>
        string matchId;
        /// <summary>
        /// Hero the local match was built for; Update restarts the match when the roster's hero no
        /// longer matches.
        /// </summary>
        string localHeroId;
        /// <summary>
        /// Hero plus the stats of the picked items that were last pushed to the Combatant; null
        /// forces the next ApplyEquipment to push again.
        /// </summary>
        string equipmentSignature;
        /// <summary>
        /// Account id at connect time; any later mismatch ends the remote session in Update.
        /// </summary>
        string remoteAccountId;
        Combatant player;
        BradazaProfileR32 profile;
        HeroRosterController roster;
        BradazaLootCombatBridgeR36 combatBridge;
        BradazaLootUiR36 ui;
        float nextPoll;
        /// <summary>
        /// Bumped by Disconnect; each request coroutine compares this against the value it captured
        /// so that stale callbacks drop out.
        /// </summary>
        int requestGeneration;
        /// <summary>
        /// Profile whose Changed event is subscribed, kept apart from profile so FindPlayer can
        /// unsubscribe the old one when the roster's profile changes.
        /// </summary>
        BradazaProfileR32 observedProfile;
        /// <summary>
        /// Unscaled time of the last Accept, used by DisplayTime to extrapolate the server clock.
        /// </summary>
        float receivedAt;
        /// <summary>
        /// True only outside the main menu scene path and outside the hero room.
        /// </summary>
        public static bool InWorldR40 => SceneManager.GetActiveScene().path != "Assets/_Game/Scenes/Bradaza_MainMenu.unity" && !HeroRoom.R40.BradazaHeroRoomFlowR40.InRoom;
        /// <summary>
        /// Remote: returns only whether the server view already shows this player on heroId with
        /// the loadout open. Local: in the editor with startTest, an unconnected call first builds
        /// the authority and store. It then creates a single-member room match, or reuses the open
        /// one when only the hero changed.
        /// </summary>
        public bool RoomHeroR40(string heroId, bool startTest = false)
        {
            if (!HeroRoom.R40.BradazaHeroRoomFlowR40.InRoom || string.IsNullOrEmpty(heroId)) return false;
            if (!IsConnected)
            {
                // Same file that StartLocalTest uses, so room and world tests share saved loot.
                string path = Path.Combine(Application.persistentDataPath, "BradazaR36", "EditorTest", "loot-test.json");
                if (!Application.isEditor || !startTest) return false;
                try
                {
                    // The asset loaders can throw on a missing or invalid table; the catch then
                    // disconnects and records the message.
                    authority = new LootAuthorityR36(null, LocalRatesR401(), LocalProfilesR72());
                    local = new LootStoreR36(path,
                        s => UnityEngine.JsonUtility.ToJson(s, true),
                        s => UnityEngine.JsonUtility.FromJson<LootStateR36>(s));
                    IsLocalTest = true;
                    roomAccountR40 = BradazaAccountRuntimeR33.Instance != null ? BradazaAccountRuntimeR33.Instance.AccountId : "";
                }
                catch (Exception ex) { Disconnect(); SetError(ex.Message); return false; }
            }
            if (!IsLocalTest)
            {
                var self = View != null ? View.members.Find(m => m.playerId == View.selfId) : null;
                return self != null && self.heroId == heroId && View.canChangeLoadout;
            }
            try
            {
                // StartLocalTest leaves this null through its Disconnect, so a test started there
                // captures the account on its first room use.
                if (roomAccountR40 == null) roomAccountR40 = BradazaAccountRuntimeR33.Instance != null ? BradazaAccountRuntimeR33.Instance.AccountId : "";
                // Rebuild when the hero changed, the room is not open yet, or no view exists yet.
                if (localHeroId != heroId || !roomWasOpenR40 || View == null)
                {
                    // Buffered contributions are written into the current match before the buffers
                    // are cleared; pending defeats are discarded.
                    FlushContributions();
                    if (combatBridge != null) { Destroy(combatBridge); combatBridge = null; }
                    pendingDefeats.Clear(); localContributions.Clear();
                    localHeroId = heroId;
                    // Reuse is only possible for a hero swap inside an already open room, so the
                    // same match keeps its "local" member and only its hero and role are updated.
                    var reuse = roomWasOpenR40 && View != null;
                    if (!reuse) matchId = "room_" + Guid.NewGuid().ToString("N");
                    local.Write(state =>
                    {
                        if (reuse)
                        {
                            var s = LootAuthorityR36.Member(LootAuthorityR36.Match(state, matchId), "local");
                            s.heroId = heroId;
                            s.role = Role(heroId);
                            s.loadoutOpen = true;
                            return true;
                        }
                        authority.CreateMatch(state, matchId, new List<LootMemberR36>
                        {
                            new LootMemberR36
                            {
                                playerId = "local", accountId = "editor_test", displayName = "Sen (test)",
                                heroId = heroId, role = Role(heroId), loadoutOpen = true
                            }
                        }, Now);
                        return true;
                    });
                }
                // Clearing the signature makes the RefreshLocal below reapply bonuses for the new
                // hero.
                roomWasOpenR40 = true;
                equipmentSignature = null;
                RefreshLocal();
                return true;
            }
            catch (Exception ex) { SetError(ex.Message); return false; }
        }
        /// <summary>
        /// Returns true when Update should stop for this frame. It handles an account switch and
        /// waiting in the room. It also handles the step from room to world: it enters profile test
        /// mode, closes the room loadout, and starts a new test match with a combat bridge.
        /// </summary>
        bool UpdateRoomR40()
        {
            if (!IsLocalTest) return false;
            var account = BradazaAccountRuntimeR33.Instance;
            string accountId = account != null ? account.AccountId : "";
            // Example: the room was opened under account A and the account is now B, so the
            // session ends.
            if (roomAccountR40 != null && accountId != roomAccountR40)
            {
                Disconnect();
                return true;
            }
            // Still in the hero room or outside the world, such as at the main menu: nothing more
            // to do this frame.
            if (HeroRoom.R40.BradazaHeroRoomFlowR40.InRoom || !InWorldR40) return true;
            if (roomWasOpenR40)
            {
                // After a scene load, this keeps returning true each frame until the roster, its
                // hero and an initialized profile exist.
                if (roster == null || profile == null || !profile.IsInitialized || roster.CurrentHero == null) return true;
                profile.EnterTestMode();
                if (!profile.TestMode) { Disconnect(); return true; }
                // Marks the room match's loadout closed before StartLocalMatch points matchId at a
                // new match.
                local.Write(s => { var m=LootAuthorityR36.Member(LootAuthorityR36.Match(s,matchId),"local"); m.loadoutOpen=false; return true; });
                roomWasOpenR40=false;
                StartLocalMatch(false);
                combatBridge = gameObject.AddComponent<BradazaLootCombatBridgeR36>();
                combatBridge.Initialize(this, player);
                RefreshLocal();
            }
            // False lets Update go on with ordinary local-test handling.
            return false;
        }
        public static BradazaLootRuntimeR36 Instance { get; private set; }
        public LootViewR36 View { get; private set; }
        public string Error { get; private set; }
        public bool IsLocalTest { get; private set; }
        public bool IsConnected => local != null || remote != null;
        public bool Busy { get; private set; }
        public Combatant PlayerR39 => player;
        public event Action Changed;
        /// <summary>
        /// The server time plus whole seconds since receipt, truncated: serverTime 1000 received
        /// 2.7 s ago shows 1002. With no view it falls back to the wall clock.
        /// </summary>
        public long DisplayTime => View != null ? View.serverTime + (long)Math.Max(0, Time.unscaledTime - receivedAt) : Now;
        /// <summary>
        /// Wall-clock UTC Unix seconds; used as the timestamp for every authority call here.
        /// </summary>
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// AddComponent runs Awake at once, which sets Instance, so the returned component is
        /// already registered.
        /// </summary>
        public static BradazaLootRuntimeR36 Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject(nameof(BradazaLootRuntimeR36));
            DontDestroyOnLoad(go);
            return go.AddComponent<BradazaLootRuntimeR36>();
        }

        /// <summary>
        /// Outside the editor the default rates are used; in the editor a missing asset also gives
        /// defaults, while unreadable JSON or a failed Validate throws.
        /// </summary>
        static LootDropRatesR401 LocalRatesR401()
        {
            if (!Application.isEditor) return new LootDropRatesR401();
            var asset = Resources.Load<TextAsset>("BradazaLootR401/DropRates");
            if (asset == null) return new LootDropRatesR401();
            var rates = JsonUtility.FromJson<LootDropRatesR401>(asset.text);
            if (rates == null) throw new InvalidDataException("R40.1 düşme şansı ayarı okunamadı.");
            rates.Validate();
            return rates;
        }

        /// <summary>
        /// Unlike the rates, a missing profiles asset in the editor throws; outside the editor it
        /// returns null.
        /// </summary>
        static LootDropProfilesR72 LocalProfilesR72()
        {
            if (!Application.isEditor) return null;
            var asset = Resources.Load<TextAsset>("BradazaLootR72/DropProfiles");
            if (asset == null) throw new InvalidDataException("R72 canavar ganimet tablosu bulunamadi.");
            var profiles = JsonUtility.FromJson<LootDropProfilesR72>(asset.text);
            if (profiles == null) throw new InvalidDataException("R72 canavar ganimet tablosu okunamadi.");
            profiles.Validate();
            return profiles;
        }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            ui = gameObject.AddComponent<BradazaLootUiR36>();
            ui.Initialize(this);
        }

        /// <summary>
        /// The roster is searched only while it is null; the player and profile are read again from
        /// its components on every call.
        /// </summary>
        void FindPlayer()
        {
            if (roster == null) roster = FindAnyObjectByType<HeroRosterController>();
            if (roster != null)
            {
                var current = roster.GetComponent<Combatant>();
                if (player != current)
                {
                    // The old Combatant loses its loot bonuses, and the signature is cleared so
                    // the new Combatant gets bonuses applied.
                    if (player != null) player.SetEquipmentBonusesR36(0f, 0f, 0f, 0f);
                    equipmentSignature = null;
                }
                player = current;
                profile = roster.GetComponent<BradazaProfileR32>();
                if (profile != observedProfile)
                {
                    if (observedProfile != null) observedProfile.Changed -= ProfileChanged;
                    observedProfile = profile;
                    if (observedProfile != null) observedProfile.Changed += ProfileChanged;
                }
            }
        }

        void ProfileChanged()
        {
            // Leaving the profile's test mode ends a local test, so test loot never reaches a
            // normal profile.
            if (IsLocalTest && observedProfile != null && !observedProfile.TestMode) Disconnect();
        }

        /// <summary>
        /// Editor only. The authority is built first, and an asset failure leaves any existing
        /// connection untouched. Hero, profile and test mode are checked next, and only then is the
        /// old session disconnected and the store opened.
        /// </summary>
        public bool StartLocalTest()
        {
            if (!Application.isEditor) { SetError("Yerel loot denemesi yalnızca Unity Editor içindir."); return false; }
            try { authority = new LootAuthorityR36(null, LocalRatesR401(), LocalProfilesR72()); }
            catch (Exception ex) { SetError("Düşme şansı ayarı geçersiz: " + ex.Message); return false; }
            FindPlayer();
            if (roster == null || roster.CurrentHero == null || profile == null)
            {
                SetError("Önce dünyaya girip bir kahraman seç."); return false;
            }
            profile.EnterTestMode();
            if (!profile.TestMode) { SetError("Test profili açılamadı; normal hesaba test ödülü yazılmadı."); return false; }
            // Disconnect clears IsLocalTest, so the flag must be set after it.
            Disconnect();
            IsLocalTest = true;
            try
            {
                local = new LootStoreR36(
                    Path.Combine(Application.persistentDataPath, "BradazaR36", "EditorTest", "loot-test.json"),
                    s => UnityEngine.JsonUtility.ToJson(s, true),
                    s => UnityEngine.JsonUtility.FromJson<LootStateR36>(s));
                // If any step here throws, the catch disconnects, so no half-built test session
                // remains.
                StartLocalMatch(false);
                combatBridge = gameObject.AddComponent<BradazaLootCombatBridgeR36>();
                combatBridge.Initialize(this, player);
                RefreshLocal();
                return true;
            }
            catch (Exception ex) { Disconnect(); SetError("Test ganimeti açılamadı: " + ex.Message); return false; }
        }

        /// <summary>
        /// Needs roster.CurrentHero to be non-null. fourMembers adds three scripted members that
        /// only FourPlayerDemo uses.
        /// </summary>
        void StartLocalMatch(bool fourMembers)
        {
            localContributions.Clear();
            pendingDefeats.Clear();
            localHeroId = roster.CurrentHero.HeroId;
            matchId = "test_" + Guid.NewGuid().ToString("N");
            var members = new List<LootMemberR36>
            {
                new LootMemberR36 { playerId = "local", accountId = "editor_test",
                    displayName = "Sen (test)", heroId = localHeroId, role = Role(localHeroId) }
            };
            if (fourMembers)
            {
                members.Add(new LootMemberR36 { playerId = "test_support", accountId = "test_support", displayName = "Deneme Şifacısı", heroId = "test_support", role = "caster" });
                members.Add(new LootMemberR36 { playerId = "test_guard", accountId = "test_guard", displayName = "Deneme Muhafızı", heroId = "test_guard", role = "melee" });
                members.Add(new LootMemberR36 { playerId = "test_idle", accountId = "test_idle", displayName = "Katılmayan Deneme", heroId = "test_idle", role = "ranged" });
            }
            local.Write(state => { authority.CreateMatch(state, matchId, members, Now); return true; });
            equipmentSignature = null;
        }

        /// <summary>
        /// Fixed id lists map to "caster" or "ranged". Otherwise an id containing "drog" or
        /// "dragon" (any case) is "dragon", and anything else, including null or empty, is "melee".
        /// Example: "Eirwen" gives caster, "RedDragon" gives dragon.
        /// </summary>
        public static string Role(string heroId)
        {
            if (heroId == "Eirwen" || heroId == "Azhar" || new[] { "R31_K07", "R31_K08", "R31_K09", "R31_K10", "R31_K11", "R31_K12", "R31_K14" }.Contains(heroId)) return "caster";
            if (heroId == "Gorvakh" || new[] { "R31_K21", "R31_K22", "R31_K23", "R31_K28", "R31_K30" }.Contains(heroId)) return "ranged";
            return !string.IsNullOrEmpty(heroId) && (heroId.IndexOf("drog", StringComparison.OrdinalIgnoreCase) >= 0 || heroId.IndexOf("dragon", StringComparison.OrdinalIgnoreCase) >= 0)
                ? "dragon"
                : "melee";
        }

        /// <summary>
        /// Throws unless an account is authenticated. The client is built before Disconnect, so a
        /// failing constructor keeps the current session. nextPoll 0 makes the first Update poll at
        /// once.
        /// </summary>
        public void ConnectSession(string httpsBaseUrl, string sessionTicket)
        {
            if (BradazaAccountRuntimeR33.Instance == null || !BradazaAccountRuntimeR33.Instance.IsAuthenticated)
                throw new InvalidOperationException("Önce hesap oturumu açılmalı.");
            var client = new LootHttpClientR36(httpsBaseUrl, sessionTicket);
            Disconnect();
            FindPlayer();
            remote = client; remoteAccountId = BradazaAccountRuntimeR33.Instance.AccountId; nextPoll = 0; IsLocalTest = false;
        }

        public void Disconnect()
        {
            // Incremented first so that replies to requests already in flight are ignored by
            // RemoteRequest.
            requestGeneration++;
            StopAllCoroutines();
            Busy = false;
            // Queued remote commands are dropped, not sent.
            pending.Clear();
            localContributions.Clear();
            pendingDefeats.Clear();
            if (remote != null) { remote.Clear(); remote = null; }
            if (combatBridge != null) { Destroy(combatBridge); combatBridge = null; }
            if (local != null) { local.Dispose(); local = null; }
            if (player != null) player.SetEquipmentBonusesR36(0f, 0f, 0f, 0f);
            View = null; equipmentSignature = null; matchId = null;
            // Changed fires even when nothing was connected, so the UI always refreshes.
            IsLocalTest = false; roomWasOpenR40 = false; roomAccountR40 = null; Changed?.Invoke();
        }

        void Update()
        {
            if (!IsConnected) return;
            // Outside the world only the room bookkeeping runs; FindPlayer is skipped.
            if (IsLocalTest && !InWorldR40) { UpdateRoomR40(); return; }
            FindPlayer();
            if (UpdateRoomR40()) return;
            if (IsLocalTest)
            {
                if (profile == null || !profile.TestMode) { Disconnect(); return; }
                // The hero was switched while in the world: a new match is started and the bridge
                // forgets encounters that belonged to the old one.
                if (roster.CurrentHero != null && roster.CurrentHero.HeroId != localHeroId)
                {
                    StartLocalMatch(false);
                    if (combatBridge != null) combatBridge.ResetEncounters();
                    RefreshLocal();
                }
                if (Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + .3f; RefreshLocal(); }
                return;
            }
            var account = BradazaAccountRuntimeR33.Instance;
            // Logging out or switching account ends the remote session.
            if (account == null || !account.IsAuthenticated || account.AccountId != remoteAccountId)
            { Disconnect(); return; }
            // Queued commands go before polling. Busy is set synchronously when RemoteRequest
            // starts, so at most one request runs at a time.
            if (!Busy && pending.Count > 0) pending.Dequeue()();
            else if (!Busy && Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + 1f; StartCoroutine(RemoteRequest("state", null)); }
        }

        /// <summary>
        /// Contributions are written before defeats so damage counts toward the kill. Each defeat
        /// is written with the time it was reported. Advance runs only when some chest is overdue.
        /// Any failure becomes Error and leaves unwritten defeats buffered.
        /// </summary>
        void RefreshLocal()
        {
            if (local == null) return;
            try
            {
                FlushContributions();
                // Iterates over a copy because entries are removed inside the loop.
                foreach (var defeat in pendingDefeats.ToArray())
                {
                    var point = defeat.Value.point;
                    local.Write(state => authority.Defeat(state, matchId, defeat.Key, defeat.Value.at, point.x, point.y, point.z));
                    // Removed only after its write succeeded; if a write throws, this and later
                    // defeats stay for the next refresh.
                    pendingDefeats.Remove(defeat.Key);
                }
                // A chest is overdue when an entry is unresolved and Now has passed its deadline,
                // or, if unopened, 600 s after creation. Example: createdAt 1000 and unopened, so
                // Now 1600 triggers Advance.
                if (local.Read(state => state.matches.Any(m => m.chests.Any(c => c.entries.Any(e => !e.resolved) &&
                    Now >= (c.openedAt > 0 ? c.deadline : c.createdAt + 600L)))))
                    local.Write(state => authority.Advance(state, Now));
                Accept(local.Read(state => authority.View(state, matchId, "local", Now)));
            }
            catch (Exception ex) { SetError("Ganimet kaydı okunamadı: " + ex.Message); }
        }

        /// <summary>
        /// Captures the generation and client so that a Disconnect during the request makes both
        /// the callback and the Busy reset do nothing.
        /// </summary>
        IEnumerator RemoteRequest(string action, object body)
        {
            Busy = true; int generation = requestGeneration; var client = remote;
            yield return client.Request(action, body, (view, error) =>
            {
                if (generation != requestGeneration) return;
                if (error != null) SetError(error); else Accept(view);
            });
            if (generation == requestGeneration) Busy = false;
        }

        /// <summary>
        /// A successful view clears any earlier Error.
        /// </summary>
        void Accept(LootViewR36 view)
        {
            View = view; receivedAt = Time.unscaledTime; Error = null;
            ApplyEquipment(); Changed?.Invoke();
        }

        /// <summary>
        /// Bonuses are zeroed when the view has no self member or when its hero is not the roster's
        /// current hero. Otherwise at most one item per weapon, body and feet slot is taken, the
        /// first equipment entry winning. Each item must be in inventory in that slot and usable by
        /// the member's role. Example: weapon attack 5 plus body armor 3 gives (5, 3, 0, 0).
        /// </summary>
        void ApplyEquipment()
        {
            if (player == null || View == null) return;
            var self = View.members.Find(m => m.playerId == View.selfId);
            if (self == null || roster == null || roster.CurrentHero == null || self.heroId != roster.CurrentHero.HeroId)
            {
                player.SetEquipmentBonusesR36(0f, 0f, 0f, 0f); equipmentSignature = null; return;
            }
            var picked = new List<LootOwnedR36>();
            var slots = new HashSet<string>();
            var used = new HashSet<string>();
            var roleMember = new LootMemberR36 { heroId = self.heroId, role = self.role };
            foreach (var equipped in View.equipment)
            {
                // Other slots, repeated slots and an instance equipped twice are skipped.
                if (!new[] { "weapon", "body", "feet" }.Contains(equipped.slot) || slots.Contains(equipped.slot) || used.Contains(equipped.instanceId)) continue;
                var owned = View.inventory.Find(i => i.instanceId == equipped.instanceId);
                if (owned == null || owned.item == null || owned.item.slot != equipped.slot || !LootCatalogR36.CanUse(owned.item, roleMember)) continue;
                slots.Add(equipped.slot); used.Add(equipped.instanceId); picked.Add(owned);
            }
            // Sorted by instance id so equipment order does not change the signature; an unchanged
            // signature skips the Combatant call.
            string sig = self.heroId + ":" + string.Join("|", picked.OrderBy(i => i.instanceId).Select(i =>
                i.instanceId + ":" + i.item.attack + ":" + i.item.armor + ":" + i.item.health + ":" + i.item.speedPercent));
            if (equipmentSignature == sig) return;
            equipmentSignature = sig;
            float attack = 0, armor = 0, health = 0, speed = 0;
            foreach (var owned in picked) { attack += owned.item.attack; armor += owned.item.armor; health += owned.item.health; speed += owned.item.speedPercent; }
            player.SetEquipmentBonusesR36(attack, armor, health, speed);
        }

        /// <summary>
        /// Remote sends the request object; local runs the matching authority call as the "local"
        /// player.
        /// </summary>
        public void Open(string chestId) => Command("open",
            new LootOpenRequestR36 { chestId = chestId },
            s => authority.Open(s, matchId, "local", chestId, Now));

        public void Choose(string lootId, bool need) => Command("choice",
            new LootChoiceRequestR36 { lootId = lootId, choice = need ? "need" : "pass" },
            s => authority.Choose(s, matchId, "local", lootId, need ? "need" : "pass", Now));

        /// <summary>
        /// Allowed only in the hero room while the view permits loadout changes; the "skill" slot
        /// is accepted only in a local test.
        /// </summary>
        public void Equip(string instanceId, string slot)
        {
            if (!HeroRoom.R40.BradazaHeroRoomFlowR40.InRoom)
                { SetError("Ekipman ve yetenek değiştirmek için Kahramanlarım sahnesine dön."); return; }
            if (View == null || !View.canChangeLoadout)
                { SetError("Ganimet oturumu hazırlık aşamasında değil."); return; }
            if (slot == "skill" && !IsLocalTest) { SetError("Canlı yetenek kullanımı için R36 sunucu bağlantısı henüz kurulmadı."); return; }
            Command("equip", new LootEquipRequestR36 { instanceId = instanceId, slot = slot },
                s => authority.Equip(s, matchId, "local", instanceId, slot, Now));
        }

        public void OpenInventoryR39()
        {
            if (ui != null) ui.ShowInventoryR39();
        }

        /// <summary>
        /// Editor local test only. It opens the demo chest and picks "need" on each unresolved
        /// entry the player is eligible for. The entries come from the view taken before Open
        /// refreshed it.
        /// </summary>
        public void ClaimDemoR39(string chestId)
        {
            if (!Application.isEditor || !IsLocalTest || View == null) return;
            var chest = View.chests.Find(c => c.id == chestId && c.source == "R39 Yetenek ve Ekipman Denemesi");
            if (chest == null) return;
            Open(chestId);
            foreach (var entry in chest.entries.Where(e => !e.resolved && e.eligible.Contains(View.selfId)).ToArray())
                Choose(entry.id, true);
            ui.ShowInventoryR39();
        }

        /// <summary>
        /// Starts a local test if needed, then adds one demo chest two units in front of the player
        /// with one entry per catalog item. A match that already has one is left unchanged.
        /// </summary>
        public void DemoItemsR39()
        {
            if (!Application.isEditor || (!IsLocalTest && !StartLocalTest())) return;
            var position = player.transform.position + player.transform.forward * 2f;
            local.Write(state =>
            {
                var match = LootAuthorityR36.Match(state, matchId);
                if (match.chests.Any(c => c.source == "R39 Yetenek ve Ekipman Denemesi")) return true;
                var chest = new LootChestR36 { id = "demo39_" + Guid.NewGuid().ToString("N"),
                    source = "R39 Yetenek ve Ekipman Denemesi", createdAt = Now,
                    x = position.x, y = position.y, z = position.z };
                foreach (var item in LootCatalogR36.Items)
                    chest.entries.Add(new LootEntryR36 { id = "item_" + Guid.NewGuid().ToString("N"), item = item,
                        eligible = new List<string> { "local" } });
                match.chests.Add(chest);
                return true;
            });
            RefreshLocal(); ui.ShowLoot();
        }

        /// <summary>
        /// Remote: refused once eight commands wait, queued while a request is running, otherwise
        /// sent at once. Local: the authority action runs in a store write, and its exceptions
        /// become Error.
        /// </summary>
        void Command(string action, object payload, Action<LootStateR36> localAction)
        {
            if (!IsConnected) return;
            if (remote != null)
            {
                if (pending.Count >= 8) { SetError("Seçimler gönderiliyor; sunucu yanıtını bekle."); return; }
                if (Busy) pending.Enqueue(() => StartCoroutine(RemoteRequest(action, payload)));
                else StartCoroutine(RemoteRequest(action, payload));
                return;
            }
            try { local.Write(s => { localAction(s); return true; }); RefreshLocal(); }
            catch (Exception ex) { SetError(ex.Message); }
        }

        /// <summary>
        /// Written to the store at once, unlike contributions; ignored without a local store.
        /// </summary>
        internal void BeginEncounter(string id, string name, float hp, bool boss, Vector3 point, string monsterId = null)
        {
            if (local != null) local.Write(s => { authority.Begin(s, matchId, id, name, hp, boss, point.x, point.y, point.z, Now, monsterId); return true; });
        }
        /// <summary>
        /// Only buffered, stamped with the time of the call; FlushContributions writes it later.
        /// </summary>
        internal void Record(string encounter, string kind, float amount, string supportedPlayer = null)
        {
            if (local != null) localContributions.Add(new Contribution { encounter = encounter, kind = kind, amount = amount, supported = supportedPlayer, at = Now });
        }
        /// <summary>
        /// One write for the whole snapshot, with a fresh GUID as each event id. Only that many
        /// entries are then removed from the front; if the write throws, none are removed.
        /// </summary>
        void FlushContributions()
        {
            if (local == null || localContributions.Count == 0) return;
            var batch = localContributions.ToArray();
            local.Write(s => { foreach (var c in batch) authority.Record(s, matchId, c.encounter, Guid.NewGuid().ToString("N"), "local", c.kind, c.amount, c.supported, c.at); return true; });
            localContributions.RemoveRange(0, batch.Length);
        }
        /// <summary>
        /// The first report for an encounter wins; later ones keep its original point and time.
        /// </summary>
        internal void Defeat(string encounter, Vector3 point)
        {
            if (local == null) return;
            if (!pendingDefeats.ContainsKey(encounter)) pendingDefeats[encounter] = new PendingDefeat { point = point, at = Now };
            RefreshLocal();
        }

        public void SetError(string error)
        {
            Error = error; Changed?.Invoke(); Debug.LogWarning("[DORROBEX R36] " + error, this);
        }

        /// <summary>
        /// Starts a new four-member match with a scripted 1000 hp boss encounter. Local deals 700
        /// damage, the guard 250 protect, and the support 150 heal on the guard; the idle member
        /// adds nothing. The encounter is defeated at once, and DemoChoices then plays the other
        /// members.
        /// </summary>
        public void FourPlayerDemo()
        {
            if (!IsLocalTest && !StartLocalTest()) return;
            StartLocalMatch(true);
            combatBridge.ResetEncounters();
            var pos = player.transform.position + player.transform.forward * 2f;
            local.Write(s =>
            {
                authority.Begin(s, matchId, "shared_demo", "Paylaşım Denemesi", 1000, true, pos.x, pos.y, pos.z, Now);
                authority.Record(s, matchId, "shared_demo", "e1", "local", "damage", 700, null, Now);
                authority.Record(s, matchId, "shared_demo", "e2", "test_guard", "protect", 250, null, Now);
                authority.Record(s, matchId, "shared_demo", "e3", "test_support", "heal", 150, "test_guard", Now);
                authority.Defeat(s, matchId, "shared_demo", Now);
                return true;
            });
            RefreshLocal();
            StartCoroutine(DemoChoices());
            ui.ShowLoot();
        }

        /// <summary>
        /// Once per real-time second, each non-local eligible member without a choice picks "need"
        /// on unresolved entries of opened chests. It stops when the match id changes, the test
        /// ends, or the store or view is gone.
        /// </summary>
        IEnumerator DemoChoices()
        {
            string captured = matchId;
            while (matchId == captured && IsLocalTest)
            {
                yield return new WaitForSecondsRealtime(1f);
                if (local == null || View == null || matchId != captured) yield break;
                foreach (var chest in View.chests.Where(c => c.openedAt > 0).ToArray())
                    foreach (var entry in chest.entries.Where(e => !e.resolved).ToArray())
                        foreach (var id in entry.eligible.Where(id => id != "local").ToArray())
                            if (!entry.choices.Any(c => c.playerId == id))
                                local.Write(s => { authority.Choose(s, matchId, id, entry.id, "need", Now); return true; });
                RefreshLocal();
            }
        }

        /// <summary>
        /// Unsubscribes from the profile before Disconnect so no callback reaches a destroyed
        /// component.
        /// </summary>
        void OnDestroy() { if (observedProfile != null) observedProfile.Changed -= ProfileChanged; Disconnect(); if (Instance == this) Instance = null; }

        /// <summary>
        /// Default authority built with a single null argument; the editor paths replace it with
        /// one built from the local rates and profiles.
        /// </summary>
        LootAuthorityR36 authority = new LootAuthorityR36(null);
        readonly Queue<Action> pending = new Queue<Action>();
        readonly List<Contribution> localContributions = new List<Contribution>();
        /// <summary>
        /// Keyed by encounter id, so there is at most one pending defeat per encounter.
        /// </summary>
        readonly Dictionary<string, PendingDefeat> pendingDefeats = new Dictionary<string, PendingDefeat>();
        sealed class Contribution { public string encounter, kind, supported; public float amount; public long at; }
        sealed class PendingDefeat { public Vector3 point; public long at; }
    }
}
