/*
 * Runs a 4v4 practice match on top of a BradazaMobaMatchR765: the local player against, and
 * alongside, seven hero bots. Initialize gathers hero templates, hooks the static combat events,
 * reuses or adds the player's respawn policy and adds the jungle, HUD, economy, powers and audit
 * components. Begin, or BeginOnlineR76226 with a server roster, fixes the roster, starts the match
 * and launches PrepareMatch. That coroutine builds navigation, checks the base exits, spawns and
 * waits for the bots and troops, validates the seats and places the player. While Live, Update
 * runs recall and base healing, and the event handlers keep per-seat stats and assist credit.
 * Fail, BotFailed, Finish and Shutdown take the match down in different depths.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Online.R76226;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Moba.R76
{
    /// <summary>Whole-match 4v4 practice orchestration: human player plus seven R31 hero bots.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaPracticeR768 : MonoBehaviour
    {
        /// <summary>
        /// One hero's place in the match. Side 0 uses the blue spawns and holds the local player;
        /// side 1 uses the red spawns. Slot runs 0..3, and side * 4 + slot indexes the draft. bot
        /// is null for the player seat, and actor is null for bot seats built by
        /// FillLobbyPreviewR7617.
        /// </summary>
        [System.Serializable]
        public sealed class Seat
        {
            public Combatant actor; public BradazaMobaHeroBotR768 bot;
            public int side; public int slot; public int lane;
            /// <summary>
            /// kills, deaths, assists and minions are counted only in Defeated. Kills and minions
            /// count only when the victim is on the other side.
            /// </summary>
            public int kills; public int deaths; public int assists; public int minions;
            /// <summary>
            /// damage sums every amount this seat deals to enemies, whether or not the target is a
            /// hero. healing sums every amount it heals, with no team check.
            /// </summary>
            public float damage; public float healing; public string title; public Sprite portrait;
        }

        /// <summary>
        /// Only entries whose BradazaMobaHeroVisualR768 has a card with a hero and a non-empty id
        /// that no earlier entry used are kept. Later duplicates of an id are dropped.
        /// </summary>
        public GameObject[] heroTemplates = new GameObject[0];
        public BradazaMobaDifficultyR768 Difficulty = BradazaMobaDifficultyR768.Normal;
        /// <summary>
        /// Maps to the player's slot through PlayerSlot. BeginOnlineR76226 overwrites it from the
        /// server slot.
        /// </summary>
        public int PlayerLane = 1;
        public BradazaMobaMatchR765 Match { get; private set; }
        public BradazaMobaNavigationR768 Navigation { get; private set; }
        public BradazaMobaJungleR7611 Jungle { get; private set; }
        public BradazaMobaEconomyR7617 Economy { get; private set; }
        public BradazaMobaPowersR7619 Powers { get; private set; }
        public bool Preparing { get; private set; }
        public bool BotsReady { get; private set; }
        public bool Finished { get; private set; }
        /// <summary>
        /// Gate for recall, base healing and every stat handler. It is true only after PrepareMatch
        /// has finished, while the match runs, and before Finish or Shutdown.
        /// </summary>
        public bool Live { get { return !closed && BotsReady && !Preparing && !Finished && Match != null && Match.Running; } }
        public string Problem { get; private set; }
        public string Status { get; private set; } = "Koridorunu seç ve antrenmanı başlat.";
        public int Winner { get; private set; } = -1;
        public float PlayerRespawnAt { get; private set; }
        /// <summary>
        /// recallEnd is 0 when no recall is pending, so the clamp returns 0 instead of a negative
        /// time.
        /// </summary>
        public float RecallRemaining { get { return Mathf.Max(0f, recallEnd - Time.time); } }
        /// <summary>
        /// Accumulates the reasons that generated templates were rejected. Initialize appends it to
        /// Problem when fewer than four heroes are available.
        /// </summary>
        [TextArea] public string preparationReport;
        public int AvailableHeroes { get { return available.Count; } }
        /// <summary>
        /// Holds eight entries once preparation succeeds: the player plus seven bots, sorted by
        /// side and then slot. Fail, BotFailed and Shutdown empty it.
        /// </summary>
        public readonly List<Seat> Seats = new List<Seat>(8);
        public readonly List<BradazaMobaHeroBotR768> Bots = new List<BradazaMobaHeroBotR768>(7);
        private readonly List<GameObject> available = new List<GameObject>();
        /// <summary>
        /// Victim hero -&gt; (attacker -&gt; Time.time of that attacker's latest hit). Damage
        /// writes it, Defeated and AssistsR7617 read it, and a death or the player's respawn
        /// removes the victim's entry.
        /// </summary>
        private readonly Dictionary<Combatant, Dictionary<Combatant, float>> contributions = new Dictionary<Combatant, Dictionary<Combatant, float>>();
        /// <summary>
        /// Reusable buffer filled by Nearby inside BestAreaPoint.
        /// </summary>
        private readonly List<Combatant> query = new List<Combatant>();
        /// <summary>
        /// Scratch list for the base-exit route checks. Only the bool result of Route is used.
        /// </summary>
        private readonly List<int> testRoute = new List<int>();
        /// <summary>
        /// A fixed buffer of 64 colliders for spawn overlap tests. TrySpawn treats a full buffer as
        /// blocked, because the overlap may have been cut off.
        /// </summary>
        private readonly Collider[] spawnHits = new Collider[64];
        private BradazaPracticeRespawnR768 respawnPolicy;
        /// <summary>
        /// Starts true, so Initialize only runs on a closed component. Shutdown sets it back to
        /// true.
        /// </summary>
        private bool closed = true;
        private bool createdPolicy;
        /// <summary>
        /// previousRespawn is the policy's original delay, which Shutdown restores. deadline is the
        /// unscaled time at which preparation gives up. nextHeal throttles base healing to 0.2 s
        /// ticks.
        /// </summary>
        private float previousRespawn; private float deadline; private float nextHeal;
        /// <summary>
        /// recallEnd of 0 means no recall is pending. The position and last-damage time are
        /// snapshots taken when a recall starts, so TickRecall can detect movement and new damage.
        /// </summary>
        private float recallEnd; private float recallDamageTime; private Vector3 recallPosition;
        /// <summary>
        /// Used as both the effect id and the effect source of the invulnerability that Finish
        /// applies and Shutdown removes.
        /// </summary>
        private const string EndProtection = "R768_MatchFinished";
        private BradazaMobaPracticeHudR768 hud;
        private BradazaMobaPracticeAuditR768 audit;
        public string RosterSummaryR76208 { get; private set; } = "Her yeni maçta farklı bot kadrosu";
        /// <summary>
        /// Static, so the roster rotation carries across matches in one session. Reset at subsystem
        /// registration, which gives a fresh rotation on entering play mode even when domain reload
        /// is disabled.
        /// </summary>
        private static BradazaMobaRosterRotationR76208 rotationR76208 = new BradazaMobaRosterRotationR76208();
        private GameObject dragonTemplatesR76208;
        private GameObject gorvakhTemplatesR76220;
        private GameObject shelobTemplatesR76231;
        private BradazaHeroCardR31 gorvakhCardR76220;
        private readonly List<BradazaMobaRosterRotationR76208.Candidate> candidatesR76208 = new List<BradazaMobaRosterRotationR76208.Candidate>();
        /// <summary>
        /// Card id -&gt; inactive template. Ordinal comparison makes id matches exact and
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, GameObject> templatesR76208 = new Dictionary<string, GameObject>(System.StringComparer.Ordinal);
        /// <summary>
        /// Eight hero ids indexed side * 4 + slot, so indices 4..7 are the red side. In the online
        /// path, the local slot holds the player's own id.
        /// </summary>
        private string[] draftR76208;
        /// <summary>
        /// draftPlayerR76208 and draftLaneR76208 form the cache key. EnsureDraftR76208 redraws only
        /// when the player's hero or lane differs from them.
        /// </summary>
        private string draftPlayerR76208;
        private int draftLaneR76208 = -1;
        /// <summary>
        /// Set once the draft has been committed to the rotation. After that, EnsureDraftR76208
        /// never redraws.
        /// </summary>
        private bool committedR76208;
        private bool onlineR76226;
        private int onlineSlotR76226 = -1;
        public int RosterSeedR76208 { get; private set; }
        public int RosterNumberR76208 { get; private set; }
        /// <summary>
        /// Returns a copy, so callers cannot change the live draft.
        /// </summary>
        public string[] RosterIdsR76208 { get { return draftR76208 == null ? new string[0] : (string[])draftR76208.Clone(); } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRotationR76208()
        {
            rotationR76208 = new BradazaMobaRosterRotationR76208();
        }

        /// <summary>
        /// Order matters. The scene templates are collected first, and the three Add methods share
        /// the same id set, so a generated source never duplicates an assigned one. Only then are
        /// the id lookup and the rotation candidates built. If fewer than four heroes are found,
        /// Problem is set but setup still completes, and Begin later opens only the tower and
        /// minion trial.
        /// </summary>
        public void Initialize(BradazaMobaMatchR765 match)
        {
            if (!closed || match == null || match.Player == null) return;
            Match = match; closed = false;
            HashSet<string> ids = new HashSet<string>();
            foreach (GameObject hero in heroTemplates ?? new GameObject[0])
            {
                BradazaMobaHeroVisualR768 v = hero != null ? hero.GetComponent<BradazaMobaHeroVisualR768>() : null;
                // Skips entries with no visual, card, hero or id, and any id already added, so the
                // first occurrence wins.
                if (v?.card?.hero == null || string.IsNullOrEmpty(v.card.id) || !ids.Add(v.card.id)) continue;
                available.Add(hero);
            }
            AddDragonTemplatesR76208(ids);
            AddGorvakhTemplateR76220(ids);
            AddShelobTemplateR76231(ids);
            foreach (GameObject hero in available)
            {
                BradazaMobaHeroVisualR768 v = hero.GetComponent<BradazaMobaHeroVisualR768>();
                templatesR76208[v.card.id] = hero;
                // Each candidate carries whether the card is a dragon, and Draw receives that
                // flag.
                candidatesR76208.Add(new BradazaMobaRosterRotationR76208.Candidate(v.card.id, BradazaMobaDragonBotBodyR76208.IsDragon(v.card)));
            }
            // createdPolicy records ownership. Shutdown destroys only a policy added here, and
            // restores the delay on one that already existed.
            respawnPolicy = match.Player.GetComponent<BradazaPracticeRespawnR768>(); createdPolicy = respawnPolicy == null;
            if (createdPolicy) respawnPolicy = match.Player.gameObject.AddComponent<BradazaPracticeRespawnR768>();
            // 12 s matches the PlayerRespawnAt estimate set in PlayerDied.
            previousRespawn = respawnPolicy.seconds; respawnPolicy.seconds = 12f;
            match.Player.Died += PlayerDied; match.Player.Respawned += PlayerRespawned;
            // These static events fire for every combatant. The handlers filter them with Live and
            // InMatch, and Shutdown must unsubscribe them.
            Combatant.EffectiveDamageR36 += Damage; Combatant.EffectiveHealingR36 += Healing;
            Combatant.DefeatedR32 += Defeated;
            var expansion = GetComponent<BradazaMobaJungleExpansionR76227>();
            Jungle = gameObject.AddComponent<BradazaMobaJungleR7611>();
            // A missing expansion component passes a null prefab.
            Jungle.Initialize(this, expansion != null ? expansion.lugoridPrefab : null);
            hud = gameObject.AddComponent<BradazaMobaPracticeHudR768>(); hud.Initialize(this);
            Economy = gameObject.AddComponent<BradazaMobaEconomyR7617>(); Economy.Initialize(this);
            Powers = gameObject.AddComponent<BradazaMobaPowersR7619>(); Powers.Initialize(this);
            audit = gameObject.AddComponent<BradazaMobaPracticeAuditR768>(); audit.Initialize(this);
            if (available.Count < 4) Problem = "4v4 için en az 4 ayrı, hazırlanmış gerçek kahraman gerekli. Hazır: " + available.Count + ". " + preparationReport;
        }

        /// <summary>
        /// Clicks are suppressed before any guard, so this happens even when Begin returns early.
        /// Every failure after BradazaMobaSourceBalanceR76212.Begin calls End to pair with it, and
        /// Fail, BotFailed and Shutdown do the same.
        /// </summary>
        public void Begin()
        {
            BradazaPointerUtility.SuppressClicks();
            if (closed || Preparing || BotsReady || Finished || Match == null || !Match.Player.IsAlive) return;
            var caster = Match.Player.GetComponent<AbilityController>();
            if (caster != null && (caster.IsCasting || caster.IsTargeting)) { GameSignals.RaiseMessage("Antrenmana başlamadan yeteneğin bitmesini bekle veya hedeflemeyi iptal et."); return; }
            BradazaMobaSourceBalanceR76212.Begin(Match);
            Match.StartPracticeR768();
            if (!Match.Running) { BradazaMobaSourceBalanceR76212.End(Match); Problem = "Maç açılamadı; harita/kule bağlantısı raporunu incele."; return; }
            // With fewer than four heroes, the started match is left running without bots, as the
            // tower and minion trial.
            if (available.Count < 4) { BradazaMobaSourceBalanceR76212.End(Match); Status = "Kule/minyon denemesi açık. 4v4 kahraman kaynakları eksik."; return; }
            // EnsureDraftR76208 throws when no player hero is selected. The message becomes
            // Problem.
            try { EnsureDraftR76208(); }
            catch (System.Exception ex) { BradazaMobaSourceBalanceR76212.End(Match); Problem = ex.Message; Status = "Bot kadrosu hazırlanamadı"; return; }
            // The 45 s deadline uses unscaled time and is checked in Update. It bounds the whole
            // PrepareMatch coroutine, including its polling loop.
            Problem = null; Preparing = true; deadline = Time.unscaledTime + 45f;
            Navigation = new BradazaMobaNavigationR768(); StartCoroutine(PrepareMatch());
        }

        /// <summary>
        /// The local slot must be on side 0, slots 0..3. The roster needs eight ids, the local slot
        /// must hold the player's current hero id, and every other id must name a known template.
        /// The draft's cache key is set to the same hero and lane, so EnsureDraftR76208 returns
        /// early inside Begin and the server roster is kept. The method returns true only if
        /// preparation actually started.
        /// </summary>
        public bool BeginOnlineR76226(string[] localRoster, int localSlot)
        {
            if (localRoster == null || localRoster.Length != 8 || localSlot < 0 || localSlot > 3 ||
                closed || Preparing || BotsReady || Finished || Match == null || Match.Player == null) return false;
            HeroDefinition local = Match.Player.GetComponent<HeroRosterController>()?.CurrentHero;
            // Prefers the catalog's id for the hero and falls back to the raw HeroId when the
            // catalog or the entry is missing.
            string localId = local != null ? BradazaHeroCatalogR31.Instance?.Find(local.HeroId)?.id ?? local.HeroId : null;
            if (string.IsNullOrEmpty(localId) || localRoster[localSlot] != localId) return false;
            for (int i = 0; i < localRoster.Length; i++)
            {
                // && binds tighter than ||. An empty id fails in any slot, but the template check
                // is skipped for the local slot.
                if (string.IsNullOrEmpty(localRoster[i]) || i != localSlot && !templatesR76208.ContainsKey(localRoster[i])) return false;
            }
            onlineR76226 = true; onlineSlotR76226 = localSlot; PlayerLane = BradazaMobaPracticeRulesR768.LaneForSlot(localSlot);
            draftR76208 = (string[])localRoster.Clone(); draftPlayerR76208 = localId; draftLaneR76208 = PlayerLane;
            RosterSummaryR76208 = "Sunucu kadrosu · oda oyuncuları ve sunucu botları";
            Begin(); return Preparing || BotsReady;
        }

        /// <summary>
        /// Every yield can let Fail or Shutdown run first, so state is re-checked after the
        /// navigation build. Fail and Shutdown also stop this coroutine.
        /// </summary>
        private IEnumerator PrepareMatch()
        {
            Status = "Yürünebilir yollar ve üs çıkışları hazırlanıyor";
            yield return Navigation.Build(Match);
            if (!Preparing || closed) yield break;
            if (!Navigation.Ready) { Fail(Navigation.Failure ?? "Yol bulma hazırlığı tamamlanamadı."); yield break; }
            Jungle?.ValidateNavigation();
            // For each side and lane, a route must exist from the base center to waypoint min(12,
            // length - 1). For example, a lane with 8 waypoints is tested up to waypoint 7. A lane
            // with fewer than 3 waypoints fails outright.
            for (int side = 0; side < 2; side++)
                for (int l = 0; l < 3; l++)
                {
                    BradazaMobaLaneR76 lane = Match.LaneR768(side, BradazaMobaPracticeRulesR768.Lanes[l]);
                    if (lane == null || lane.waypoints.Length < 3 ||
                        !Navigation.Route(BasePoint(side), lane.waypoints[Mathf.Min(12, lane.waypoints.Length - 1)].position, testRoute))
                    { Fail((side == 0 ? "Mavi" : "Kırmızı") + " üs / " + BradazaMobaPracticeRulesR768.Lanes[l] + " çıkışı kapalı."); yield break; }
                }
            Seats.Clear();
            int playerSlot = onlineR76226 ? onlineSlotR76226 : BradazaMobaPracticeRulesR768.PlayerSlot(PlayerLane);
            HeroRosterController roster = Match.Player.GetComponent<HeroRosterController>();
            HeroDefinition playerHero = roster != null ? roster.CurrentHero : null;
            // The player seat goes in first. The later sort moves it to its side and slot order.
            Seats.Add(new Seat { actor = Match.Player, side = 0, slot = playerSlot, lane = PlayerLane, title = playerHero != null ? playerHero.DisplayName : "Oyuncu", portrait = playerHero != null ? BradazaHeroUiR31.Portrait(playerHero.HeroId) : null });
            int level = 1;
            // Walks all eight seats and skips the player's, giving exactly seven bots. It yields
            // one frame per bot, so spawning spreads over frames.
            for (int side = 0; side < 2; side++) for (int slot = 0; slot < 4; slot++)
            {
                if (side == 0 && slot == playerSlot) continue;
                int lane = BradazaMobaPracticeRulesR768.LaneForSlot(slot);
                GameObject hero = PickHero(side, slot);
                if (hero == null) { Fail("Takımda yinelenmeyen kahraman seçilemedi."); yield break; }
                if (!TrySpawn(side, slot, out Vector3 point)) { Fail("Kahraman doğma noktası dolu: " + side + "/" + slot); yield break; }
                BradazaMobaHeroBotR768 bot = null; string failure = null;
                // Create may throw. The exception message is captured, so Fail reports it instead
                // of ending the coroutine silently.
                try { bot = BradazaMobaHeroBotR768.Create(this, hero, Match.LaneR768(side, BradazaMobaPracticeRulesR768.Lanes[lane]), slot, point, level); }
                catch (System.Exception ex) { failure = ex.Message; }
                if (bot == null) { Fail(failure ?? "Kahraman oluşturulamadı."); yield break; }
                Bots.Add(bot);
                Seats.Add(new Seat { actor = bot.Actor, bot = bot, side = side, slot = slot, lane = lane, title = bot.Card.title, portrait = bot.Card.portrait });
                Status = "Gerçek kahramanlar hazırlanıyor: " + Bots.Count + "/7";
                yield return null;
            }
            // Restores side-then-slot order. For example, a player in slot 2 moves from index 0 to
            // index 2.
            Seats.Sort((a, b) => a.side != b.side ? a.side.CompareTo(b.side) : a.slot.CompareTo(b.slot));
            // Polls once per frame. The first bot that is not yet prepared sets Status and stops
            // the scan, and the troops must be ready too. Only the Update deadline ends a bot that
            // never becomes ready.
            while (Preparing && !closed)
            {
                bool ready = true;
                foreach (BradazaMobaHeroBotR768 bot in Bots)
                {
                    string failure = null;
                    try { if (bot.Prepare(out failure)) continue; }
                    catch (System.Exception ex) { failure = ex.Message; }
                    ready = false; Status = failure; break;
                }
                if (ready && !Match.TroopsReadyR768)
                {
                    // Troops that are neither ready nor still preparing will never become ready,
                    // so preparation fails at once.
                    if (!Match.TroopsPreparingR768) { Fail("Minyon dalgası hazır değil: " + Match.TroopFailureR768); yield break; }
                    Status = "Piyade ve okçu animasyon denetimi bekleniyor"; ready = false;
                }
                if (ready)
                {
                    string validateProblem;
                    if (!ValidateRoster(out validateProblem)) { Fail(validateProblem); yield break; }
                    // The economy starts only offline.
                    if (!onlineR76226) Economy.Begin();
                    if (!TrySpawn(0, playerSlot, out Vector3 playerPoint)) { Fail("Oyuncu üs doğma noktası bulunamadı."); yield break; }
                    Match.Player.GetComponent<Bradaza.Player.PlayerMotor>()?.CancelDestination();
                    Match.Player.GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
                    // The controller is disabled around the move so it does not override the
                    // assigned position. SyncTransforms pushes the new pose to physics before the
                    // controller comes back.
                    CharacterController controller = Match.Player.GetComponent<CharacterController>();
                    bool enabled = controller != null && controller.enabled;
                    if (enabled) controller.enabled = false;
                    Match.Player.transform.position = playerPoint;
                    Physics.SyncTransforms();
                    if (enabled) controller.enabled = true;
                    BradazaMobaTravelR76.CenterPracticePlayerR768();
                    Match.Player.RestoreFullHealth();
                    // The offline draft is committed to the rotation once per component.
                    // committedR76208 then blocks any later redraw.
                    Match.Player.GetComponent<AbilityController>()?.RefreshCooldownsR29(); if (!onlineR76226 && !committedR76208) { rotationR76208.Commit(draftR76208, PlayerLane); committedR76208 = true; Debug.Log("[BRADAZA R76.20.8] Kadro " + RosterNumberR76208 + " · seed " + RosterSeedR76208 + " · " + string.Join(" / ", draftR76208), this); }
                    if (onlineR76226)
                        foreach (BradazaMobaHeroBotR768 NetworkBot in Bots)
                            if (NetworkBot != null) NetworkBot.SetNetworkControlledR76226(true);
                    // Both flags change in the same frame, so Live turns true as soon as bots are
                    // ready.
                    BotsReady = true; Preparing = false;
                    Status = onlineR76226 ? "4v4 çevrimiçi · sunucu eşitlemesi" : "4v4 · 1 oyuncu + 7 kahraman botu";
                    GameSignals.RaiseMessage(RosterSummaryR76208);
                    GameSignals.RaiseMessage(onlineR76226 ? "Çevrimiçi 4v4 haritası hazır. Sunucu başlangıcı bekleniyor." : "4v4 hazır. Üst 1 / orta 1 / alt 2. R: üsse dönüş · Tab: skor · Boşluk: kahramana dön.");
                    audit?.Write("ready");
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Checks that there are exactly 7 bots and 8 seats with unique actors and unique seat
        /// keys. For example, side 1 slot 2 has key 6. Each actor's combat team must match its
        /// side, and exactly one player seat must sit on side 0 with progression and ability
        /// components. Each bot must match the draft id at its index and its own side and slot. No
        /// bot may carry player-control components, apart from the Gorvakh exception.
        /// </summary>
        private bool ValidateRoster(out string problem)
        {
            problem = null;
            if (Bots.Count != 7 || Seats.Count != 8) { problem = "4v4 takım sayısı doğrulanamadı."; return false; }
            HashSet<Combatant> actors = new HashSet<Combatant>(); HashSet<int> seatKeys = new HashSet<int>();
            int[] counts = new int[2]; int players = 0;
            foreach (Seat seat in Seats)
            {
                if (seat.actor == null || seat.side < 0 || seat.side > 1 || seat.slot < 0 || seat.slot > 3 || !actors.Add(seat.actor) || !seatKeys.Add(seat.side * 4 + seat.slot))
                { problem = "Kahraman veya takım yuvası yinelenmiş/eksik."; return false; }
                if (seat.actor.CharacterTeamR29 != Match.Team(seat.side)) { problem = "Kahramanın gerçek savaş takımı eşleşmiyor: " + seat.title; return false; }
                counts[seat.side]++;
                if (seat.bot == null)
                {
                    if (seat.actor != Match.Player || seat.side != 0) { problem = "Yerel oyuncu yuvası eşleşmiyor."; return false; }
                    if (seat.actor.GetComponent<HeroProgression>() == null || seat.actor.GetComponent<AbilityController>() == null) { problem = "Oyuncunun maç seviyesi / yetenek bileşeni eksik."; return false; }
                    players++;
                }
                else
                {
                    int seatIndex = seat.side * 4 + seat.slot;
                    if (draftR76208 == null || seat.bot.Card.id != draftR76208[seatIndex]) { problem = "Lobideki kahraman ile sahaya çıkan bot eşleşmiyor: " + seat.title; return false; }
                    if (!seat.bot.Ready || seat.bot.Actor != seat.actor || seat.bot.Side != seat.side || seat.bot.Slot != seat.slot)
                    { problem = "Botun hazır durumu veya takım yuvası eşleşmiyor: " + seat.title; return false; }
                    AbilityController ability = seat.actor.GetComponent<AbilityController>();
                    // True only for the card id Gorvakh. That bot may keep a motor and an input
                    // reader if they are disabled, and it must have an AbilityController. Every
                    // other bot must have no AbilityController.
                    bool wolf = seat.bot.Card != null && seat.bot.Card.id == "Gorvakh";
                    Bradaza.Player.PlayerMotor motor = seat.actor.GetComponent<Bradaza.Player.PlayerMotor>();
                    PlayerInputReader input = seat.actor.GetComponent<PlayerInputReader>();
                    if (seat.actor.GetComponent<HeroRosterController>() != null ||
                        (motor != null && (!wolf || motor.enabled)) ||
                        (input != null && (!wolf || input.enabled)) ||
                        seat.actor.GetComponent<PlayerCombatController>() != null ||
                        (ability != null && !wolf) ||
                        (ability == null && wolf))
                    { problem = "Bota yerel oyuncu kontrol bileşeni eklenmiş: " + seat.title; return false; }
                }
            }
            // Final count: one player and four actors per side.
            if (players != 1 || counts[0] != 4 || counts[1] != 4)
            { problem = "Takımlar 1 oyuncu + 7 bot / 4'e 4 olarak doğrulanamadı."; return false; }
            return true;
        }

        /// <summary>
        /// For each dragon id not already present whose catalog card passes SourceReady, adds an
        /// empty object carrying only a visual component with that card. The container stays
        /// inactive, so these objects serve only as templates. Rejected ids go into
        /// preparationReport and the log.
        /// </summary>
        private void AddDragonTemplatesR76208(HashSet<string> ids)
        {
            var catalog = BradazaHeroCatalogR31.Instance;
            dragonTemplatesR76208 = new GameObject("R76208_DragonSources");
            dragonTemplatesR76208.SetActive(false);
            dragonTemplatesR76208.transform.SetParent(transform, false);
            var blocked = new List<string>();
            foreach (string id in BradazaMobaDragonBotBodyR76208.Ids)
            {
                if (ids.Contains(id)) continue;
                // With no catalog the card is null, and SourceReady decides what that means.
                var card = catalog != null ? catalog.Find(id) : null;
                if (!BradazaMobaDragonBotBodyR76208.SourceReady(card, out string reason)) { blocked.Add(id + ": " + reason); continue; }
                var source = new GameObject("Source_" + id); source.transform.SetParent(dragonTemplatesR76208.transform, false);
                var visual = source.AddComponent<BradazaMobaHeroVisualR768>();
                visual.card = card; visual.skillEnabled = new[] { true, true, true, true, true };
                visual.height = 2f; visual.radius = 0.38f; visual.aimHeight = 11f;
                ids.Add(id); available.Add(source);
            }
            if (blocked.Count > 0) { string report = "Bot havuzuna alınamayan kaynaklar: " + string.Join("; ", blocked); preparationReport += "\nR76.20.8: " + report; Debug.LogWarning("[BRADAZA R76.20.8] " + report, this); }
        }

        /// <summary>
        /// Builds a bot source from the Gorvakh definition in the player's roster. The definition
        /// needs a prefab, stats and at least five abilities with a non-null fifth entry. A runtime
        /// card is created with HideAndDontSave and destroyed in Shutdown.
        /// </summary>
        private void AddGorvakhTemplateR76220(HashSet<string> ids)
        {
            if (ids.Contains("Gorvakh") || Match?.Player == null) return;
            HeroRosterController roster = Match.Player.GetComponent<HeroRosterController>();
            HeroDefinition hero = null;
            if (roster != null)
            {
                for (int index = 0; index < roster.HeroCount; index++)
                {
                    HeroDefinition candidate = roster.GetHero(index);
                    if (candidate != null && candidate.HeroId == "Gorvakh") { hero = candidate; break; }
                }
            }
            if (hero == null || hero.VisualPrefab == null || hero.Stats == null || hero.Abilities == null || hero.Abilities.Length < 5 || hero.Abilities[4] == null)
            {
                preparationReport += "\nR76.20.20: Gorvakh bot kaynağı veya Yetenek Mührü tanımı eksik."; return;
            }
            gorvakhCardR76220 = ScriptableObject.CreateInstance<BradazaHeroCardR31>();
            gorvakhCardR76220.name = "Gorvakh_BotCard_R76220"; gorvakhCardR76220.hideFlags = HideFlags.HideAndDontSave;
            gorvakhCardR76220.id = "Gorvakh"; gorvakhCardR76220.title = hero.DisplayName; gorvakhCardR76220.role = "Savaş Komutanı";
            gorvakhCardR76220.hero = hero; gorvakhCardR76220.portrait = BradazaHeroUiR31.Portrait(hero.HeroId); gorvakhCardR76220.accent = hero.AccentColor;
            gorvakhCardR76220.ranged = true; gorvakhCardR76220.basicRange = 19f;
            gorvakhCardR76220.meleeRange = hero.Stats.AttackRange;
            gorvakhCardR76220.skills = new HeroSkillR31[5];
            for (int index = 0; index < 5; index++)
            {
                AbilityDefinition ability = hero.Abilities[index];
                if (ability == null) continue;
                // Skills 1 and 5 target an enemy, and skill 3 is passive. A null ability among the
                // first four leaves a null entry in skills.
                gorvakhCardR76220.skills[index] = new HeroSkillR31 { id = "Gorvakh_" + (index + 1), title = ability.DisplayName, description = ability.Description, cooldown = ability.Cooldown,
                    range = ability.CastRange, radius = ability.EffectRadius, duration = ability.Duration, factor = ability.DamageMultiplier,
                    target = index == 0 || index == 4 ? HeroTargetR31.Enemy : HeroTargetR31.None, passive = index == 2, icon = ability.Icon };
            }
            gorvakhTemplatesR76220 = new GameObject("R76220_GorvakhSource");
            gorvakhTemplatesR76220.SetActive(false); gorvakhTemplatesR76220.transform.SetParent(transform, false);
            // The prefab is instantiated under the inactive container, so the copy never runs as a
            // live character.
            GameObject source = Instantiate(hero.VisualPrefab, gorvakhTemplatesR76220.transform, false);
            source.name = "Source_Gorvakh";
            BradazaMobaHeroVisualR768 visual = source.GetComponent<BradazaMobaHeroVisualR768>();
            if (visual == null) visual = source.AddComponent<BradazaMobaHeroVisualR768>();
            visual.card = gorvakhCardR76220; visual.skillEnabled = new[] { true, true, true, true, true }; visual.height = 2f; visual.radius = 0.38f; visual.aimHeight = 1.55f;
            ids.Add("Gorvakh"); available.Add(source);
        }

        /// <summary>
        /// Adds the SHELOB template only when every check passes. The source asset must be ready,
        /// and the catalog card must have a prefab, stats, five non-null skills with the third
        /// targeting Teleport and the fourth passive, and a summon prefab. After instantiation, the
        /// template also needs an animation driver bound to definition K02 and a non-empty
        /// animation bank. Each failure is appended to preparationReport and logged, and any
        /// container already built is destroyed.
        /// </summary>
        private void AddShelobTemplateR76231(HashSet<string> ids)
        {
            if (ids.Contains("SHELOB")) return;
            var source = BradazaShelobSourceR76231.Load();
            var card = BradazaHeroCatalogR31.Instance?.Find("SHELOB");
            string problem = null;
            if (source == null) problem = "Resources/BradazaShelobR76231/ShelobSource kaynağı eksik.";
            else if (source.Ready(out problem))
            {
                if (card?.hero?.VisualPrefab == null || card.hero.Stats == null) problem = "SHELOB çalışma zamanı kartı, model veya istatistik kaynağı eksik.";
                else if (card.skills == null || card.skills.Length < 5 || System.Array.Exists(card.skills, skill => skill == null))
                    problem = "SHELOB beşli yetenek kartı eksik.";
                else if (card.skills[2].target != HeroTargetR31.Teleport || !card.skills[3].passive)
                    problem = "SHELOB yetenek sırası poison/web/tünel/pasif/yavrular ile eşleşmiyor.";
                else if (card.summonPrefab == null) problem = "SHELOB örümcek yavrusu kaynağı eksik.";
            }
            if (!string.IsNullOrEmpty(problem))
            {
                string report = "R76.23.1: " + problem;
                // A newline is added only when the report already has text.
                preparationReport += string.IsNullOrEmpty(preparationReport) ? report : "\n" + report;
                Debug.LogWarning("[BRADAZA R76.23.1] " + problem, this);
                return;
            }
            shelobTemplatesR76231 = new GameObject("R76231_ShelobSource");
            shelobTemplatesR76231.SetActive(false); shelobTemplatesR76231.transform.SetParent(transform, false);
            GameObject root = Instantiate(card.hero.VisualPrefab, shelobTemplatesR76231.transform, false);
            root.name = "Source_SHELOB";
            var driver = root.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            if (driver == null || driver.Animator == null || driver.Definition == null || driver.Definition.characterId != "K02")
            {
                problem = "SHELOB bot şablonunda gerçek K02 iskelet/Animator/tanım bağlantısı eksik.";
                Destroy(shelobTemplatesR76231); shelobTemplatesR76231 = null;
                string report = "R76.23.1: " + problem;
                preparationReport += string.IsNullOrEmpty(preparationReport) ? report : "\n" + report;
                Debug.LogWarning("[BRADAZA R76.23.1] " + problem, this); return;
            }
            var animationBank = source.AnimationBank;
            if (animationBank == null || animationBank.controller == null || animationBank.clips == null || animationBank.clips.Length == 0)
            {
                problem = "SHELOB tam animasyon bankası çalışma zamanında bağlanamadı.";
                Destroy(shelobTemplatesR76231); shelobTemplatesR76231 = null;
                string report = "R76.23.1: " + problem;
                preparationReport += string.IsNullOrEmpty(preparationReport) ? report : "\n" + report;
                Debug.LogWarning("[BRADAZA R76.23.1] " + problem, this); return;
            }
            // The bank's controller and clips are bound on the template. Root motion is off, and
            // AlwaysAnimate keeps the animator updating when off-screen.
            driver.Animator.runtimeAnimatorController = animationBank.controller;
            driver.Animator.applyRootMotion = false;
            driver.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            driver.Configure(driver.Animator, animationBank.clips, source.definition);
            var visual = root.GetComponent<BradazaMobaHeroVisualR768>();
            if (visual == null) visual = root.AddComponent<BradazaMobaHeroVisualR768>();
            visual.card = card; visual.driver = driver; visual.skillEnabled = new[] { true, true, true, true, true };
            visual.height = 2f; visual.radius = 0.38f; visual.aimHeight = Mathf.Max(1.55f, source.definition.aimHeight);
            visual.sourcePath = "Resources/BradazaShelobR76231/ShelobSource";
            visual.preparedSummon = source.spiderlingPrefab;
            ids.Add("SHELOB"); available.Add(root);
        }

        /// <summary>
        /// The early return on a matching cache key keeps one draw per hero and lane selection, so
        /// the lobby preview and the match show the same roster. RosterNumberR76208 is one more
        /// than the rotation's committed match count.
        /// </summary>
        private void EnsureDraftR76208()
        {
            if (Preparing || BotsReady || committedR76208) return;
            HeroDefinition local = Match.Player.GetComponent<HeroRosterController>()?.CurrentHero;
            if (local == null) throw new System.InvalidOperationException("Önce oyuncu kahramanını seç.");
            string localId = BradazaHeroCatalogR31.Instance?.Find(local.HeroId)?.id ?? local.HeroId;
            if (draftR76208 != null && draftPlayerR76208 == localId && draftLaneR76208 == PlayerLane) return;
            // The seed is the hash of a new GUID, so each draw differs.
            RosterSeedR76208 = System.Guid.NewGuid().GetHashCode();
            draftR76208 = rotationR76208.Draw(candidatesR76208, localId, PlayerLane, RosterSeedR76208);
            draftPlayerR76208 = localId; draftLaneR76208 = PlayerLane; RosterNumberR76208 = rotationR76208.Matches + 1;
            var dragons = new List<string>();
            // Scans the red seats 4..7 for dragons to build the summary. An id without a template
            // would throw here, and Begin catches and reports it.
            for (int seat = 4; seat < 8; seat++)
            {
                var visual = templatesR76208[draftR76208[seat]].GetComponent<BradazaMobaHeroVisualR768>();
                BradazaHeroCardR31 card = visual.card;
                if (BradazaMobaDragonBotBodyR76208.IsDragon(card)) dragons.Add(card.title);
            }
            RosterSummaryR76208 = dragons.Count > 0 ? "Rakip ejderhalar: " + string.Join(", ", dragons) + " · Her yeni maçta değişen kadro" : "Ejderha bot kaynağı eksik · Hazır kara kahramanlarıyla değişen kadro";
        }

        /// <summary>
        /// Index side * 4 + slot. For example, red slot 1 reads draft index 5. It returns null for
        /// out-of-range input or an unknown id.
        /// </summary>
        private GameObject PickHero(int side, int slot)
        {
            if (draftR76208 == null || side < 0 || side > 1 || slot < 0 || slot > 3) return null;
            return templatesR76208.TryGetValue(draftR76208[side * 4 + slot], out GameObject result) ? result : null;
        }

        /// <summary>
        /// Fills eight preview seats, and may draw a roster as a side effect. The player's slot
        /// always comes from PlayerSlot(PlayerLane). Bot seats get titles and portraits from their
        /// template cards, with a fallback title when the template is missing.
        /// </summary>
        public void FillLobbyPreviewR7617(Seat[] output)
        {
            if (output == null || output.Length < 8 || Match?.Player == null) return;
            try { EnsureDraftR76208(); } catch (System.Exception ex) { Problem = ex.Message; return; }
            int playerSlot = BradazaMobaPracticeRulesR768.PlayerSlot(PlayerLane);
            HeroDefinition local = Match.Player.GetComponent<HeroRosterController>()?.CurrentHero;
            for (int side = 0; side < 2; side++)
                for (int slot = 0; slot < 4; slot++)
                {
                    bool player = side == 0 && slot == playerSlot;
                    GameObject hero = player ? null : PickHero(side, slot);
                    BradazaHeroCardR31 card = hero != null ? hero.GetComponent<BradazaMobaHeroVisualR768>()?.card : null;
                    output[side * 4 + slot] = new Seat { side = side, slot = slot, lane = BradazaMobaPracticeRulesR768.LaneForSlot(slot),
                        actor = player ? Match.Player : null, title = player ? (local?.DisplayName ?? "Kahraman seç") : card?.title ?? "Kaynak eksik",
                        portrait = player && local != null ? BradazaHeroUiR31.Portrait(local.HeroId) : card?.portrait };
                }
        }

        private void Update()
        {
            if (closed || Match == null) return;
            // Fail clears Preparing, so the check below then returns early.
            if (Preparing && Time.unscaledTime >= deadline) Fail("Hazırlık süresi doldu: " + Status);
            if (!Live) { recallEnd = 0f; return; }
            // Recall keys are ignored while pointer input is suppressed, while a text field has
            // focus, or while the hero selection screen is open.
            if (BradazaGameplayInputGuardR76229.PlainRecallPressed(Keyboard.current) && !BradazaPointerUtility.InputSuppressed &&
                !BradazaMobaPracticeHudR768.TextEntryFocused() && HeroSelectionScreen.ActiveScreen == null) Recall();
            TickRecall();
            // Every 0.2 s, each living seated hero within 8 units of its base center, who has not
            // been hit in the last 1.5 s, heals 12% of max health times 0.2. That is 2.4% per tick
            // and 12% per second. For example, 1000 max health gives 24 per tick.
            if (Time.time >= nextHeal)
            {
                nextHeal = Time.time + 0.2f;
                foreach (Seat s in Seats) if (s.actor != null && s.actor.IsAlive && Flat(s.actor.transform.position, BasePoint(s.side)) <= 8f && Time.time - s.actor.LastDamagedAtR29 > 1.5f) s.actor.Heal(s.actor.MaxHealth * .12f * .2f);
            }
        }
        /// <summary>
        /// Toggle: pressing again during a recall cancels it. A new recall needs the player alive,
        /// able to act, not casting or targeting, and not recovering. Move and attack orders are
        /// cancelled before the 5 s timer starts.
        /// </summary>
        public void Recall()
        {
            if (!Live || !Match.Player.IsAlive || !Match.Player.CanAct || BradazaMatchUiR7617.BlocksGameplay) return;
            if (recallEnd > 0f) { recallEnd = 0f; GameSignals.RaiseMessage("Üsse dönüş iptal edildi."); return; }
            var caster = Match.Player.GetComponent<AbilityController>(); if (caster != null && (caster.IsCasting || caster.IsTargeting)) return;
            var returnCrystal = Match.Player.GetComponent<BradazaHeroPlayerR31>(); if (returnCrystal != null && returnCrystal.RecoveringR768) return;
            Match.Player.GetComponent<Bradaza.Player.PlayerMotor>()?.CancelDestination();
            Match.Player.GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
            recallPosition = Match.Player.transform.position; recallDamageTime = Match.Player.LastDamagedAtR29; recallEnd = Time.time + 5f;
            GameSignals.RaiseMessage("Üsse dönüş: 5 sn. Hareket, hasar veya yetenek kullanımı iptal eder.");
        }
        /// <summary>
        /// Interrupts the recall on death, loss of control, any newer damage, more than 0.25 units
        /// of movement from the snapshot, or casting. When the timer ends, the player is moved to
        /// their own spawn slot the same way PrepareMatch places them.
        /// </summary>
        private void TickRecall()
        {
            if (recallEnd <= 0f) return;
            Combatant actor = Match.Player; AbilityController caster = actor.GetComponent<AbilityController>();
            if (!actor.IsAlive || !actor.CanAct || actor.LastDamagedAtR29 > recallDamageTime || Flat(actor.transform.position, recallPosition) > .25f || (caster != null && (caster.IsCasting || caster.IsTargeting)))
            { recallEnd = 0; GameSignals.RaiseMessage("Üsse dönüş kesildi."); return; }
            if (Time.time < recallEnd) return; recallEnd = 0;
            if (!TrySpawn(0, onlineR76226 ? onlineSlotR76226 : BradazaMobaPracticeRulesR768.PlayerSlot(PlayerLane), out Vector3 point)) { GameSignals.RaiseMessage("Üs doğma noktası dolu; dönüş iptal edildi."); return; }
            CharacterController c = actor.GetComponent<CharacterController>(); bool cEnabled = c != null && c.enabled; if (cEnabled) c.enabled = false; actor.transform.position = point; Physics.SyncTransforms(); if (cEnabled) c.enabled = true; BradazaMobaTravelR76.CenterPracticePlayerR768();
        }
        /// <summary>
        /// Average of the non-null spawn transforms for the side. With none, it falls back to the
        /// map's local blueSpawn or redSpawn point converted to world space.
        /// </summary>
        public Vector3 BasePoint(int side)
        {
            Transform[] spawns = side == 0 ? Match.Map.blueSpawns : Match.Map.redSpawns;
            Vector3 sum = Vector3.zero; int n = 0; if (spawns != null) foreach (Transform t in spawns) if (t != null) { sum += t.position; n++; }
            if (n <= 0) return Match.Map.transform.TransformPoint(side == 0 ? Match.Map.blueSpawn : Match.Map.redSpawn);
            return sum / n;
        }
        /// <summary>
        /// Starts at the slot's spawn transform, or the base center, and tries up to 49 points.
        /// Attempt 0 is the origin. Attempts 1..8 sit on ring 1, 9..16 on ring 2, and so on up to
        /// ring 6, with radius ring * 0.85 and angle attempt * 45°. For example, attempt 9 gives
        /// ring 2, radius 1.7, at 45°. A point counts only if it lies inside the map, has sampled
        /// floor, and has a clear capsule apart from walkable colliders.
        /// </summary>
        public bool TrySpawn(int side, int slot, out Vector3 point)
        {
            point = BasePoint(side);
            Transform[] spawns = side == 0 ? Match.Map.blueSpawns : Match.Map.redSpawns;
            if (spawns != null && slot >= 0 && slot < spawns.Length && spawns[slot] != null) point = spawns[slot].position;
            Vector3 origin = point;
            for (int attempt = 0; attempt < 49; attempt++)
            {
                int ring = (attempt + 7) / 8; float angle = attempt * Mathf.PI * .25f;
                Vector3 candidate = attempt == 0 ? origin : origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * .85f;
                Vector3 floor;
                if (!Match.Map.Contains(candidate, -2f) || !Match.SampleFloor(candidate, out floor)) continue;
                int hitCount = Physics.OverlapCapsuleNonAlloc(floor + Vector3.up * .65f, floor + Vector3.up * 1.65f, .42f, spawnHits, ~0, QueryTriggerInteraction.Ignore);
                bool free = hitCount < spawnHits.Length;
                for (int j = 0; j < hitCount && free; j++) if (spawnHits[j] != null && !Match.IsWalkableColliderR768(spawnHits[j])) free = false;
                if (!free) continue;
                // Lifted slightly above the sampled floor.
                point = floor + Vector3.up * .08f; return true;
            }
            return false;
        }
        /// <summary>
        /// Linear scan. It returns null for anything not seated, such as minions or jungle units.
        /// </summary>
        internal Seat Find(Combatant actor) { foreach (Seat s in Seats) if (s.actor == actor) return s; return null; }
        public bool IsHero(Combatant actor) { return actor != null && (actor == Match.Player || actor.GetComponent<BradazaMobaHeroBotR768>() != null); }
        /// <summary>
        /// Also requires the same scene as this component and a position inside the map bounds.
        /// </summary>
        internal bool InMatch(Combatant a) { return a != null && a.gameObject.scene == gameObject.scene && Match.Map.Contains(a.transform.position, 0f); }
        /// <summary>
        /// Every condition must pass in order: target alive, active and in the match, hostile and
        /// not hidden, a legal basic target under the air rules, within range of its body, visible,
        /// and in line of sight. Jungle units must be engageable, and probe units are excluded.
        /// Structures count only once the match has unlocked them.
        /// </summary>
        public bool CanSeeEnemy(Combatant from, Combatant target, float range)
        {
            if (from == null || !InMatch(target) || !target.IsAlive || !target.gameObject.activeInHierarchy || !Combatant.AreEnemiesR29(from, target) || target.IsHiddenR29 || !BradazaAirRulesR37.CanBasic(from, target)) return false;
            if (BradazaCombatGeometry.FlatDistanceToBody(from.transform.position, target) > range || !BradazaVisionRulesR762.CanSeeActor(target, from)) return false;
            if (!BradazaMobaMatchR765.LineOfSight(from, target)) return false;
            BradazaMobaLugoridR7611 lugorid = target.GetComponent<BradazaMobaLugoridR7611>(); if (lugorid != null && !lugorid.Engageable) return false;
            BradazaMobaUnitR765 u = target.GetComponent<BradazaMobaUnitR765>(); return u == null || (!u.Probe && (!u.IsStructure || Match.Unlocked(u)));
        }
        /// <summary>
        /// Clears result and then adds living allies within radius and visible enemies within
        /// radius. A unit with an ent guard is added only while it is retaliating against the
        /// viewer.
        /// </summary>
        public void Nearby(Combatant viewer, float radius, List<Combatant> result)
        {
            result.Clear();
            foreach (Combatant c in Match.CandidatesR768)
                if (c != null && c != viewer && c.IsAlive && Flat(c.transform.position, viewer.transform.position) <= radius &&
                    (c.CharacterTeamR29 == viewer.CharacterTeamR29 || CanSeeEnemy(viewer, c, radius)))
                {
                    BradazaMobaEntGuardR76214 guard = c.GetComponent<BradazaMobaEntGuardR76214>();
                    if (guard == null || guard.RetaliatingAgainst(viewer)) result.Add(c);
                }
        }
        /// <summary>
        /// Lowest score wins. The score is the distance to the body, plus 28 for structures, minus
        /// 3 for heroes, and minus 3 more for heroes below 30% health. For example, a hero 10 units
        /// away at 25% health scores 4 and beats a minion at 5, while a tower 2 units away scores
        /// 30.
        /// </summary>
        public Combatant ChooseEnemy(Combatant from, float range)
        {
            Combatant best = null; float score = float.PositiveInfinity;
            foreach (Combatant c in Match.CandidatesR768)
            {
                if (!CanSeeEnemy(from, c, range)) continue;
                BradazaMobaUnitR765 unit = c.GetComponent<BradazaMobaUnitR765>();
                float s = BradazaCombatGeometry.FlatDistanceToBody(from.transform.position, c) + (unit != null && unit.IsStructure ? 28f : IsHero(c) ? -3f : 0f);
                if (IsHero(c) && c.HealthNormalized < .30f) { s -= 3f; }
                if (s < score) { score = s; best = c; }
            }
            return best;
        }
        /// <summary>
        /// Nearest living, non-core enemy tower within 21 units that can see the actor.
        /// </summary>
        public BradazaMobaUnitR765 DangerTower(Combatant actor)
        {
            BradazaMobaUnitR765 result = null; float best = float.PositiveInfinity;
            foreach (BradazaMobaUnitR765 tower in Match.StructuresR768)
            {
                if (tower == null || tower.IsCore || !tower.Actor.IsAlive || !Combatant.AreEnemiesR29(actor, tower.Actor)) continue;
                float d = Flat(actor.transform.position, tower.transform.position);
                if (d <= 21f && d < best && BradazaVisionRulesR762.CanSeeActor(tower.Actor, actor)) { result = tower; best = d; }
            }
            return result;
        }
        /// <summary>
        /// Unlike DangerTower, there is no vision check, and the distance is tested from the given
        /// point rather than the actor.
        /// </summary>
        public bool EnemyTowerCovers(Combatant actor, Vector3 point)
        {
            foreach (BradazaMobaUnitR765 tower in Match.StructuresR768)
                if (tower != null && !tower.IsCore && tower.Actor.IsAlive && Combatant.AreEnemiesR29(actor, tower.Actor) && Flat(point, tower.transform.position) < 21f) return true;
            return false;
        }
        /// <summary>
        /// Exposed if the danger tower is already provoked by the actor. Otherwise the actor is
        /// covered when a living allied non-probe minion is within 17.5 units of that tower's body
        /// and in its line of sight.
        /// </summary>
        public bool ExposedToTower(Combatant actor)
        {
            BradazaMobaUnitR765 tower = DangerTower(actor);
            if (tower == null) return false;
            if (tower.IsProvokedByR768(actor)) return true;
            foreach (BradazaMobaUnitR765 minion in Match.Units)
                if (minion != null && !minion.IsStructure && !minion.Probe && minion.Actor != null && minion.Actor.IsAlive && minion.Actor.CharacterTeamR29 == actor.CharacterTeamR29 &&
                    BradazaCombatGeometry.FlatDistanceToBody(tower.transform.position, minion.Actor) < 17.5f && BradazaMobaMatchR765.LineOfSight(tower.Actor, minion.Actor)) return false;
            return true;
        }
        /// <summary>
        /// Visibility is judged from the caller with a 40-unit range, and then the distance to the
        /// point is checked.
        /// </summary>
        public int EnemyCount(Combatant from, Vector3 point, float radius)
        {
            int count = 0;
            foreach (Combatant c in Match.CandidatesR768) if (CanSeeEnemy(from, c, 40f) && Flat(point, c.transform.position) <= radius) count++;
            return count;
        }
        /// <summary>
        /// Easy difficulty returns the primary target's position. Otherwise it tests the midpoint
        /// between the primary and each enemy within radius of it, and moves only when a midpoint
        /// covers strictly more enemies than the best so far. The result is snapped to the floor.
        /// </summary>
        public Vector3 BestAreaPoint(Combatant from, Combatant primary, float radius)
        {
            Vector3 point = primary.transform.position;
            if (Difficulty == BradazaMobaDifficultyR768.Easy) return point;
            Nearby(from, 30f, query);
            int best = EnemyCount(from, point, radius);
            foreach (Combatant other in query)
            {
                if (!Combatant.AreEnemiesR29(from, other) || Flat(other.transform.position, point) > radius) continue;
                Vector3 candidate = (point + other.transform.position) * .5f; int count = EnemyCount(from, candidate, radius);
                if (count > best && Match.SampleFloor(candidate, out Vector3 floor)) { best = count; point = floor; }
            }
            return point;
        }
        /// <summary>
        /// Resolves credit for damage, healing and kills. A power unit maps to its owner, a hero
        /// summon to its owner, and anything else to the nearest parent Combatant.
        /// </summary>
        private Combatant Source(GameObject source)
        {
            if (source == null) return null;
            BradazaMobaPowerUnitR7619 power = source.GetComponentInParent<BradazaMobaPowerUnitR7619>();
            if (power != null) return power.Owner;
            BradazaHeroSummonR31 summon = source.GetComponentInParent<BradazaHeroSummonR31>();
            return summon != null ? summon.OwnerR768 : source.GetComponentInParent<Combatant>();
        }

        internal Seat SourceSeatR7617(GameObject source) { return Find(Source(source)); }

        /// <summary>
        /// Applies the same CanAssist rule as Defeated, but only lists the qualifying seats. It
        /// changes no counters and no contributions.
        /// </summary>
        internal void AssistsR7617(Combatant target, Seat killer, List<Seat> result)
        {
            result.Clear();
            Seat victim = Find(target);
            if (victim == null || !contributions.TryGetValue(target, out Dictionary<Combatant, float> values)) return;
            foreach (KeyValuePair<Combatant, float> item in values)
            {
                Seat assistant = Find(item.Key);
                if (assistant != null && BradazaMobaPracticeRulesR768.CanAssist(Time.time, item.Value, assistant.side != victim.side, assistant == killer)) result.Add(assistant);
            }
        }
        private void Damage(Combatant target, GameObject source, float amount)
        {
            // Taking damage or dealing it cancels a pending recall. Damage statistics count only
            // seated attackers hitting enemies. Assist times are recorded only when the target is
            // a hero.
            if (!Live || !InMatch(target) || amount <= 0f) return;
            if (recallEnd > 0f && target == Match.Player) { recallEnd = 0f; GameSignals.RaiseMessage("Hasar nedeniyle üsse dönüş kesildi."); }
            Combatant attacker = Source(source); Seat attackerSeat = Find(attacker);
            if (recallEnd > 0f && attacker == Match.Player) { recallEnd = 0f; GameSignals.RaiseMessage("Saldırı nedeniyle üsse dönüş kesildi."); }
            if (attackerSeat == null || !Combatant.AreEnemiesR29(attacker, target)) return;
            attackerSeat.damage += amount;
            if (!IsHero(target)) return;
            if (!contributions.TryGetValue(target, out Dictionary<Combatant, float> map)) contributions[target] = map = new Dictionary<Combatant, float>();
            map[attacker] = Time.time;
            // The aggression notice names the object that actually hit, such as a summon, and
            // falls back to the credited owner.
            Combatant directAttacker = source != null ? source.GetComponentInParent<Combatant>() : null;
            Match.NotifyHeroAggressionR768(directAttacker != null ? directAttacker : attacker, target);
        }
        private void Healing(Combatant target, GameObject source, float amount)
        {
            if (!Live || !InMatch(target)) return; Seat healer = Find(Source(source)); if (healer != null) healer.healing += amount;
        }
        /// <summary>
        /// Powers and Economy are notified before this method removes the victim's contributions. A
        /// victim without a seat gives minion credit to an enemy-side killer, except for structures
        /// and probes. A seated victim gains a death, a cross-side killer gains a kill, and each
        /// contributor passing CanAssist gains an assist.
        /// </summary>
        private void Defeated(Combatant target, DamageInfo hit)
        {
            if (!Live || !InMatch(target)) return;
            Powers?.Defeated(target, hit);
            Economy?.Defeated(target, hit);
            Seat victim = Find(target); Seat killer = Find(Source(hit.Source));
            if (victim == null)
            {
                BradazaMobaUnitR765 unit = target.GetComponent<BradazaMobaUnitR765>();
                if (killer != null && unit != null && !unit.IsStructure && !unit.Probe && killer.side != unit.Side) killer.minions++;
                return;
            }
            victim.deaths++;
            if (killer != null && killer.side != victim.side) killer.kills++;
            if (contributions.TryGetValue(target, out Dictionary<Combatant, float> map)) foreach (KeyValuePair<Combatant, float> item in map)
            {
                Seat assistant = Find(item.Key);
                if (assistant != null && BradazaMobaPracticeRulesR768.CanAssist(Time.time, item.Value, assistant.side != victim.side, assistant == killer)) assistant.assists++;
            }
            contributions.Remove(target);
        }
        /// <summary>
        /// The 12 s estimate matches the respawn delay set in Initialize.
        /// </summary>
        private void PlayerDied(Combatant actor, DamageInfo hit) { recallEnd = 0; PlayerRespawnAt = Time.time + 12f; }
        public void ClearContributionsR768(Combatant actor) { if (actor != null) contributions.Remove(actor); }
        private void PlayerRespawned(Combatant actor)
        {
            // Old hits are cleared so they cannot earn assists on the next life. After the match
            // has finished, invulnerability is applied again.
            PlayerRespawnAt = 0f; contributions.Remove(actor);
            if (Finished) Protect(actor, true);
        }
        public int Kills(int side) { int n = 0; foreach (Seat s in Seats) if (s.side == side) n += s.kills; return n; }
        /// <summary>
        /// Counts living non-core structures on the given side.
        /// </summary>
        public int Towers(int side)
        {
            int n = 0; foreach (BradazaMobaUnitR765 structure in Match.StructuresR768) if (structure != null && structure.Side == side && !structure.IsCore && structure.Actor.IsAlive) n++; return n;
        }
        /// <summary>
        /// Handles a bot failing after preparation. It aborts the match, ends the source balance
        /// and destroys every bot. closed and Finished are left unchanged, so Begin's guard allows
        /// a new start.
        /// </summary>
        public void BotFailed(BradazaMobaHeroBotR768 bot, string reason)
        {
            Problem = (bot != null && bot.Card != null ? bot.Card.title : "Bot") + ": " + reason; Status = "4v4 durduruldu; bot hatası"; BotsReady = false;
            Match.AbortPracticeR768(); Economy?.CancelPreparationR7617(); BradazaMobaSourceBalanceR76212.End(Match); foreach (BradazaMobaHeroBotR768 item in Bots) if (item != null) { item.StopFight(); item.gameObject.SetActive(false); Destroy(item.gameObject); }
            Bots.Clear(); Seats.Clear(); contributions.Clear(); Debug.LogError("[BRADAZA R76.8] " + Problem, this); GameSignals.RaiseMessage(Status + ". Yeniden başlatabilir veya açık dünyaya dönebilirsin.");
        }
        /// <summary>
        /// Handles failure during preparation. Unlike BotFailed, it leaves the started match
        /// running as the tower and minion trial, and cancels the economy only if it had started.
        /// StopAllCoroutines ends PrepareMatch.
        /// </summary>
        private void Fail(string reason)
        {
            Preparing = BotsReady = false; Problem = reason; recallEnd = 0f;
            if (Economy != null && Economy.Started) Economy.CancelPreparationR7617();
            BradazaMobaSourceBalanceR76212.End(Match);
            StopAllCoroutines(); foreach (BradazaMobaHeroBotR768 item in Bots) if (item != null) { item.StopFight(); item.gameObject.SetActive(false); Destroy(item.gameObject); }
            Bots.Clear(); Seats.Clear(); contributions.Clear(); Status = "Kule/minyon denemesi açık · 4v4 açılamadı"; GameSignals.RaiseMessage(Status + ": " + reason); Debug.LogWarning("[BRADAZA R76.8] " + reason, this); audit?.Write("preparation-failed");
        }
        /// <summary>
        /// A winner of -1 means stopped, 0 victory and anything else defeat. Bots stop fighting but
        /// stay in place. Every seat and the player, again even with no seats, get an
        /// invulnerability with no time limit.
        /// </summary>
        public void Finish(int winner)
        {
            if (closed || Finished) return; Finished = true; Winner = winner; Preparing = false;
            recallEnd = 0f; Powers?.Finish(); Jungle?.Finish(); Economy?.Finish(); Status = winner < 0 ? "ANTRENMAN DURDURULDU" : winner == 0 ? "ZAFER" : "YENİLGİ"; StopAllCoroutines();
            foreach (BradazaMobaHeroBotR768 bot in Bots) if (bot != null) bot.StopFight();
            foreach (Seat s in Seats) Protect(s.actor, true); Protect(Match.Player, true);
            hud?.ShowScores(true);
            audit?.Write("finished");
        }
        /// <summary>
        /// A duration of -1 is used for the end-of-match invulnerability. Removal goes by the same
        /// EndProtection id.
        /// </summary>
        private static void Protect(Combatant actor, bool protect)
        {
            if (actor == null) return;
            BradazaCharacterEffectsR29 effects = BradazaCharacterEffectsR29.Ensure(actor);
            if (protect) effects.Apply(EndProtection, EndProtection, new BradazaSkillModifiersR29 { invulnerable = true }, -1f);
            else effects.Remove(EndProtection);
        }
        /// <summary>
        /// Runs only once per Initialize, guarded by closed. It unhooks the static and player
        /// events, removes the player's protection, and restores or destroys the respawn policy. It
        /// destroys bots, generated templates and the runtime Gorvakh card, then clears the
        /// template lists so a later Initialize rebuilds them.
        /// </summary>
        public void Shutdown()
        {
            if (closed) return; audit?.Close(); closed = true; Preparing = BotsReady = false; recallEnd = 0f; Powers?.Shutdown(); Economy?.Shutdown(); Jungle?.Shutdown(); BradazaMobaSourceBalanceR76212.End(Match); StopAllCoroutines();
            Combatant.EffectiveDamageR36 -= Damage; Combatant.EffectiveHealingR36 -= Healing; Combatant.DefeatedR32 -= Defeated;
            if (Match != null && Match.Player != null) { Match.Player.Died -= PlayerDied; Match.Player.Respawned -= PlayerRespawned; Protect(Match.Player, false); }
            if (respawnPolicy != null) { if (createdPolicy) Destroy(respawnPolicy); else respawnPolicy.seconds = previousRespawn; }
            foreach (BradazaMobaHeroBotR768 item in Bots) if (item != null) { item.StopFight(); item.gameObject.SetActive(false); Destroy(item.gameObject); }
            Bots.Clear(); Seats.Clear(); contributions.Clear(); if (hud != null) hud.Close(); if (dragonTemplatesR76208 != null) Destroy(dragonTemplatesR76208); if (gorvakhTemplatesR76220 != null) Destroy(gorvakhTemplatesR76220);
            if (shelobTemplatesR76231 != null) Destroy(shelobTemplatesR76231);
            if (gorvakhCardR76220 != null) Destroy(gorvakhCardR76220);
            available.Clear(); templatesR76208.Clear(); candidatesR76208.Clear();
        }
        /// <summary>
        /// Disabling the component tears the whole match down.
        /// </summary>
        private void OnDisable() { Shutdown(); }
        /// <summary>
        /// Every distance check in this class goes through this helper.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { return BradazaHeroWorldR31.Distance(a, b); }
    }
}
