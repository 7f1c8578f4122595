/*
 * Runs the online 4v4 entry flow as one persistent component that creates itself after the first
 * scene load and registers its Open callback with the quick-match menu. Hosting or joining asks
 * the account runtime for a match ticket, then opens a client and, when hosting locally, a server;
 * Update polls that client's welcome, lobby, results and snapshots every frame. Once the lobby
 * reaches Loading it travels to the real map, maps the eight network seats onto local actors, and
 * installs static damage and healing gates so local hits become server requests. Server-side
 * ticket checks arrive on network threads, are queued to the main thread and verified there by an
 * HTTP request, while the calling thread waits. An IMGUI modal draws the lobby and, while shown,
 * disables every scene canvas, raycaster, input module and input event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Bradaza.Account;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Online.R76226;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using InputSystem = UnityEngine.InputSystem.InputSystem;
using InputEventPtr = UnityEngine.InputSystem.LowLevel.InputEventPtr;

namespace Bradaza.Moba.R76
{
    [DefaultExecutionOrder(-32000)][DisallowMultipleComponent]
    public sealed class BradazaOnlineEntryAdapterR76226 : MonoBehaviour
    {
        /// <summary>
        /// portText is formatted with the invariant culture because Connect reads it back with
        /// int.Parse under the same culture.
        /// </summary>
        private string host = "127.0.0.1", portText = 27726.ToString(System.Globalization.CultureInfo.InvariantCulture), roomCode = string.Empty, certificateThumbprint = string.Empty;
        private string status = "Oda kurabilir veya oda koduyla katılabilirsin.";
        private const string OnlineHeroPreferencePrefix = "bradaza.online.r76226.hero.";
        /// <summary>
        /// The network thread in VerifyTicket waits this long for the main-thread HTTP check. It is
        /// longer than the 8-second request timeout in VerifyTicketWithUnityWebRequest, so a
        /// request that times out normally can still report its own error first.
        /// </summary>
        private const int TicketVerificationTimeoutMs = 9500;

        /// <summary>
        /// welcomedClient records which client's welcome has already been applied, so Update
        /// handles each welcome once. entitySeats maps a network player id to the local practice
        /// seat that represents it.
        /// </summary>
        private static BradazaOnlineEntryAdapterR76226 instance; private Action openAction; private OnlineServerR76226 server; private OnlineClientR76226 client, welcomedClient; private readonly Dictionary<int,BradazaMobaPracticeR768.Seat> entitySeats = new Dictionary<int,BradazaMobaPracticeR768.Seat>();
        /// <summary>
        /// actorEntities is the reverse map from combatant to network player id, and the gates use
        /// it. previousAlive holds each entity's alive flag from the last snapshot so respawns can
        /// be detected. travelRequested, rosterStarted and loadedSent track progress through
        /// PrepareRealMap and are reset for each new connection.
        /// </summary>
        private readonly Dictionary<Combatant,int> actorEntities = new Dictionary<Combatant,int>(); private readonly Dictionary<int,bool> previousAlive = new Dictionary<int,bool>(); private BradazaMobaPracticeR768 practice; private string heroId, resumeToken, reconnectRoom, radminHostAddress; private bool visible, tls, advancedOpen, modalStateCaptured, cursorStateCaptured, deliberateClose, ticketBusy, travelRequested, rosterStarted, loadedSent, gatesBound, localHostHandshakePending;
        /// <summary>
        /// pendingHeroSequence and pendingLoadedSequence hold the request sequence numbers returned
        /// by the client; ProcessResult matches results against them. ticketAttempt is bumped for
        /// each ticket request and each disconnect, so an older ticket callback can tell that it is
        /// stale.
        /// </summary>
        private int localPlayerId, localTeam, eventId, lastResultSequence, pendingHeroSequence, pendingLoadedSequence, ticketAttempt; private float nextPoseAt, nextReconnectAt, loadingStartedAt, resultStatusUntil; private Vector2 lobbyScroll; private GUIStyle backdropStyle, panelStyle, teamStyle, playerStyle, titleStyle, headingStyle, rowStyle, smallStyle, warningStyle, readyStyle, waitingStyle, disconnectedStyle;
        private Texture2D backdropTexture, panelTexture, teamTexture, playerTexture;
        private string pendingHeroId, preferenceAccountId, persistedOnlineHeroId;
        /// <summary>
        /// Each blocked dictionary maps a UI object to the enabled state it had before the modal
        /// disabled it; HideLobbyModal restores from these and then clears them.
        /// </summary>
        private readonly Dictionary<Canvas,bool> blockedCanvases = new Dictionary<Canvas,bool>(); private readonly Dictionary<GraphicRaycaster,bool> blockedRaycasters = new Dictionary<GraphicRaycaster,bool>(); private readonly Dictionary<BaseInputModule,bool> blockedInputModules = new Dictionary<BaseInputModule,bool>();
        /// <summary>
        /// observedCooldowns holds the local player's remaining cooldowns for the five ability
        /// slots, refreshed every playing tick.
        /// </summary>
        private readonly Dictionary<EventSystem,bool> blockedNavigation = new Dictionary<EventSystem,bool>(); private readonly Dictionary<EventSystem,GameObject> previousSelections = new Dictionary<EventSystem,GameObject>(); private readonly float[] observedCooldowns = new float[5]; private CursorLockMode previousCursorLock; private bool previousCursorVisible;
        /// <summary>
        /// The queue and its lock are shared between server network threads, which enqueue work,
        /// and the main thread, which dequeues and runs it. activeTicketVerification is the item
        /// whose HTTP request is in flight.
        /// </summary>
        private readonly Queue<TicketVerificationWork> ticketVerificationQueue = new Queue<TicketVerificationWork>(); private readonly object ticketVerificationLock = new object(); private TicketVerificationWork activeTicketVerification; private bool ticketVerificationRunning; private int mainThreadId;

        /// <summary>
        /// Clears the static reference before scenes load. A play session started without a domain
        /// reload then boots a fresh component instead of seeing the destroyed one from the last
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetStatics() { instance=null; }
        /// <summary>
        /// Creates the single persistent host object after the first scene loads, unless an
        /// instance already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Boot() { if(instance!=null)return; var o=new GameObject("BradazaOnlineEntryAdapterR76226"); DontDestroyOnLoad(o); instance=o.AddComponent<BradazaOnlineEntryAdapterR76226>(); }
        /// <summary>
        /// A second copy destroys itself. The main thread id is stored so VerifyTicket can refuse
        /// to block the thread that must run the verification pump.
        /// </summary>
        private void Awake() { if(instance!=null && instance!=this){Destroy(gameObject);return;} instance=this; mainThreadId=Thread.CurrentThread.ManagedThreadId; DontDestroyOnLoad(gameObject); openAction=Open; }
        /// <summary>
        /// The same delegate instance is stored so OnDisable can unregister exactly what was
        /// registered here.
        /// </summary>
        private void OnEnable() { BradazaQuickMatchMenuR76226.RegisterOnlineEntry(openAction??(openAction=Open)); InputSystem.onEvent += BlockBackgroundInputEvent; }
        /// <summary>
        /// Removes the input hook and menu entry, restores background UI, and clears the combat
        /// gates when the component is disabled.
        /// </summary>
        private void OnDisable() { InputSystem.onEvent -= BlockBackgroundInputEvent; BradazaQuickMatchMenuR76226.UnregisterOnlineEntry(openAction); HideLobbyModal(); UnbindMatch(); }
        private void OnDestroy()
        {
            // Waiting network threads are released with an error first, so none stays blocked on a
            // verification that will never run.
            FailPendingTicketVerifications("Oyun kapandığı için hesap doğrulaması iptal edildi.");
            HideLobbyModal();
            Disconnect(true);
            server?.Dispose(); server=null; DestroyStyleTextures(); if(instance==this)instance=null;
        }
        /// <summary>
        /// Chooses the starting hero, shows the modal and sets the status. The message differs when
        /// neither the stored online preference nor the profile's last hero exists in the catalog,
        /// because the first card was then picked.
        /// </summary>
        private void Open()
        {
            var account=BradazaAccountRuntimeR33.Instance; var accountProfile=account!=null?account.ReadRoomProfileR40():null; var catalog=BradazaHeroCatalogR31.Instance;
            var persistedOnlineHero = ReadOnlineHeroPreference(account);
            heroId = ResolveInitialHeroId(catalog,persistedOnlineHero,accountProfile!=null?accountProfile.lastHeroId:null);
            var hero=catalog!=null?catalog.Find(heroId):null; ShowLobbyModal(); deliberateClose=false;
            if(hero==null){ status="Çevrimiçi kahraman kataloğu yüklenemedi.";return; }
            // The online preference is missing or names a hero no longer in the catalog, so the
            // profile hero or the first catalog card was used.
            if(string.IsNullOrEmpty(persistedOnlineHero) || catalog.Find(persistedOnlineHero)==null)
            {
                if(string.IsNullOrEmpty(accountProfile!=null?accountProfile.lastHeroId:null) || catalog.Find(accountProfile.lastHeroId)==null)
                    status=hero.title+" ilk çevrimiçi kahramanın olarak seçildi. Odaya girdikten sonra tüm kahramanları değiştirebilirsin.";
                else status="Oda kurabilir veya oda koduyla katılabilirsin.";
                return;
            }
            status="Oda kurabilir veya oda koduyla katılabilirsin.";
        }

        /// <summary>
        /// Picks a hero in this order: the stored online preference, then the profile's last hero,
        /// then the first card with a non-empty id. Each must exist in the catalog. Example:
        /// preference "x" not in the catalog and profile hero "y" found gives y's card id. A null
        /// or empty catalog gives null.
        /// </summary>
        internal static string ResolveInitialHeroId(BradazaHeroCatalogR31 catalog, string onlinePreference, string profileHeroId)
        {
            if(catalog==null || catalog.cards==null || catalog.cards.Length==0) return null;
            var preferred = catalog.Find(onlinePreference); if(preferred!=null && !string.IsNullOrEmpty(preferred.id)) return preferred.id;
            preferred = catalog.Find(profileHeroId); if(preferred!=null && !string.IsNullOrEmpty(preferred.id)) return preferred.id;
            foreach(var card in catalog.cards) if(card!=null && !string.IsNullOrEmpty(card.id)) return card.id;
            return null;
        }

        /// <summary>
        /// Reads the stored online hero for the current account and caches both the account id and
        /// the value, so PersistAcceptedOnlineHero can skip writes that would change nothing.
        /// </summary>
        private string ReadOnlineHeroPreference(BradazaAccountRuntimeR33 account)
        {
            preferenceAccountId = account!=null ? account.AccountId : string.Empty;
            var key = OnlineHeroPreferenceKey(preferenceAccountId);
            persistedOnlineHeroId = string.IsNullOrEmpty(key) ? string.Empty : PlayerPrefs.GetString(key,string.Empty);
            return persistedOnlineHeroId;
        }

        /// <summary>
        /// Stores the hero the server accepted under the current account's key. It returns early
        /// when there is no account key or hero, or when the same account already has this exact
        /// value cached, so accepting the same hero every frame does not call PlayerPrefs.Save.
        /// </summary>
        private void PersistAcceptedOnlineHero(string acceptedHeroId)
        {
            var account=BradazaAccountRuntimeR33.Instance; var accountId=account!=null ? account.AccountId : string.Empty;
            var key=OnlineHeroPreferenceKey(accountId);
            if(string.IsNullOrEmpty(key) || string.IsNullOrEmpty(acceptedHeroId)) return;
            if(string.Equals(preferenceAccountId,accountId,StringComparison.Ordinal) && string.Equals(persistedOnlineHeroId,acceptedHeroId,StringComparison.Ordinal)) return;
            PlayerPrefs.SetString(key,acceptedHeroId);
            PlayerPrefs.Save();
            preferenceAccountId=accountId;
            persistedOnlineHeroId=acceptedHeroId;
        }

        /// <summary>
        /// Builds the per-account preference key from the trimmed id. Example: " abc " gives the
        /// prefix followed by "abc". A null or blank id gives null, so callers skip storage.
        /// </summary>
        internal static string OnlineHeroPreferenceKey(string accountId)
        {
            return string.IsNullOrWhiteSpace(accountId) ? null : OnlineHeroPreferencePrefix + accountId.Trim();
        }

        private void Update()
        {
            // Runs before any connection checks so queued server-side ticket checks move forward
            // even when this process has no client.
            PumpTicketVerification();
            // Blocking is repeated each frame because BlockBackgroundUi only captures objects it
            // has not seen yet, so canvases created after the modal opened are disabled too. The
            // cursor is forced free every frame.
            if(visible)
            {
                BlockBackgroundUi();
                BradazaPointerUtility.SuppressClicks();
                Cursor.lockState=CursorLockMode.None;
                Cursor.visible=true;
            }
            // Everything below polls the current client. Welcome, close, lobby, results and
            // snapshots are all read from its state rather than from callbacks.
            var current=client; if(current==null)return;
            var welcome=current.Welcome;
            // A client's welcome is applied once: it fixes the local player id, the room code used
            // for reconnects and the resume token, and it ends the local host's pending handshake.
            if(welcome!=null && !ReferenceEquals(welcomedClient,current))
            {
                welcomedClient=current; localHostHandshakePending=false; localPlayerId=welcome.PlayerId; roomCode=reconnectRoom=welcome.RoomCode; resumeToken=welcome.ResumeToken;
                // When this process owns a server and a VPN address was found, the status shows
                // the address and port that others must enter.
                status=server!=null&&!string.IsNullOrEmpty(radminHostAddress)
                    ? "Oda kuruldu. Radmin sunucu adresin: "+radminHostAddress+":"+portText+". Arkadaşların bu adresi ve oda kodunu kullanmalı."
                    : "Odaya bağlandı. Hazır durumunu seç.";
            }
            // A closed client shows its own status. The local server is torn down only if its
            // handshake never finished. An automatic reconnect is tried at most once every 2
            // seconds, and only when the close was not deliberate, a resume token exists and no
            // ticket request is in flight.
            if(current.IsClosed)
            {
                status=current.Status;
                AbortPendingLocalHost();
                if(!deliberateClose&&!string.IsNullOrEmpty(resumeToken)&&Time.unscaledTime>=nextReconnectAt&&!ticketBusy)
                {nextReconnectAt=Time.unscaledTime+2f; RequestTicket(false,true);}
                return;
            }
            // The client exists but is still connecting, so only its status is shown.
            if(!current.Connected) {status=current.Status;return;}
            var lobby=current.Lobby; if(lobby==null)return;
            var seat=current.LocalSeat;
            // The server's seat hero is the authority: it is applied locally each frame, and the
            // pending choice clears once the seat reports the requested hero.
            if(seat!=null && !string.IsNullOrEmpty(seat.HeroId))
            {
                ApplyAcceptedHero(seat.HeroId);
                if(string.Equals(seat.HeroId,pendingHeroId,StringComparison.Ordinal)) pendingHeroId=null;
            }
            ProcessResult(current.LastResult);
            // In the waiting phase the lobby notice replaces the status, but only after a server
            // result's 4-second display window has ended.
            if(lobby.Phase==OnlinePhaseR76226.Waiting)
            {
                ShowLobbyModal();
                if(Time.unscaledTime>=resultStatusUntil)status=lobby.Notice;
            }
            // This relies on the phase enum's numeric order: Loading and every later phase keep
            // preparing the map.
            if((int)lobby.Phase>=(int)OnlinePhaseR76226.Loading) PrepareRealMap(lobby);
            if(lobby.Phase==OnlinePhaseR76226.Playing) TickPlaying(current.Latest);
        }
        /// <summary>
        /// Shows each server result once, keyed by its sequence number. A rejected hero request
        /// drops the pending hero, and a rejected loaded notice clears loadedSent so PrepareRealMap
        /// sends it again. Results with sequence 0 or less are ignored.
        /// </summary>
        private void ProcessResult(OnlineResultR76226 result)
        {
            if(result==null || result.Sequence<=0 || result.Sequence==lastResultSequence) return;
            lastResultSequence=result.Sequence;
            if(result.Sequence==pendingHeroSequence)
            {
                pendingHeroSequence=0;
                if(!result.Accepted) pendingHeroId=null;
            }
            if(result.Sequence==pendingLoadedSequence)
            {
                pendingLoadedSequence=0;
                if(!result.Accepted) loadedSent=false;
            }
            // A blank server message falls back to a generic accepted or rejected text, which
            // stays visible for 4 seconds.
            status=string.IsNullOrWhiteSpace(result.Message)?(result.Accepted?"Sunucu işlemi kabul etti.":"Sunucu işlemi reddetti."):result.Message;
            resultStatusUntil=Time.unscaledTime+4f;
        }

        /// <summary>
        /// Makes the server's hero choice the local one. It returns false with a 4-second status
        /// when the hero is not in the catalog or cannot be switched to. If no roster controller
        /// exists yet it returns true, because only the stored id and preference need updating.
        /// </summary>
        private bool ApplyAcceptedHero(string acceptedId)
        {
            var catalog=BradazaHeroCatalogR31.Instance; var card=catalog!=null?catalog.Find(acceptedId):null;
            if(card==null || string.IsNullOrEmpty(card.id))
            {
                status="Sunucunun seçtiği kahraman yerel katalogda bulunamadı.";
                resultStatusUntil=Time.unscaledTime+4f;
                return false;
            }
            heroId=card.id;
            PersistAcceptedOnlineHero(card.id);
            // The roster on the match player is preferred; before a match exists, any roster
            // controller in the scene is used.
            var roster=practice!=null && practice.Match!=null && practice.Match.Player!=null
                ? practice.Match.Player.GetComponent<Bradaza.Player.HeroRosterController>()
                : FindAnyObjectByType<Bradaza.Player.HeroRosterController>();
            if(roster==null) return true;
            // Heroes are compared through catalog card ids, so the roster's hero ids resolve to
            // the same card id the server sent.
            var currentCard = roster.CurrentHero!=null ? catalog.Find(roster.CurrentHero.HeroId) : null;
            if(currentCard!=null && string.Equals(currentCard.id,card.id,StringComparison.Ordinal)) return true;

            var matchingIndex=-1;
            for(int index=0;index<roster.HeroCount;index++)
            {
                var candidate=roster.GetHero(index);
                var candidateCard = candidate!=null ? catalog.Find(candidate.HeroId) : null;
                if(candidateCard!=null && string.Equals(candidateCard.id,card.id,StringComparison.Ordinal))
                {
                    matchingIndex=index;
                    break;
                }
            }
            if(matchingIndex<0)
            {
                status="Sunucunun seçtiği kahraman oyuncu kadrosunda bulunamadı.";
                resultStatusUntil=Time.unscaledTime+4f;
                return false;
            }
            // After switching, the current hero is read again, because the switch is only trusted
            // if the roster really reports the accepted card.
            roster.SwitchTo(matchingIndex);
            currentCard = roster.CurrentHero!=null ? catalog.Find(roster.CurrentHero.HeroId) : null;
            if(currentCard==null || !string.Equals(currentCard.id,card.id,StringComparison.Ordinal))
            {
                status="Sunucunun kahraman seçimi yerel profil/kadroya uygulanamadı.";
                resultStatusUntil=Time.unscaledTime+4f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called every frame from the Loading phase on. Each step is guarded by a flag or null
        /// check so it runs once, and any step that fails shows the modal again with a status.
        /// </summary>
        private void PrepareRealMap(OnlineLobbyR76226 lobby)
        {
            HideLobbyModal();
            // Travel is requested once; loadingStartedAt marks the start of the 45-second limit
            // checked on the next line.
            if(!travelRequested){travelRequested=BradazaMobaMainMenuR761.BeginOnlineTravelR76226(); loadingStartedAt=Time.unscaledTime; if(!travelRequested){ShowLobbyModal();status="Gerçek 4v4 haritası açılamadı; ana menü yükleme denetimini kontrol et.";return;}}
            // The timeout only applies while still in Loading and before the loaded notice was
            // sent. Example: travel at t=10 and no loaded notice by t=55.1 shows the timeout
            // message.
            if(lobby.Phase==OnlinePhaseR76226.Loading && !loadedSent && Time.unscaledTime-loadingStartedAt>45f){ShowLobbyModal();status="Gerçek 4v4 haritasının hazırlanması zaman aşımına uğradı.";return;}
            // FindObjectsOfTypeAll also returns inactive objects and assets, so only components in
            // a valid scene that are active and already have a match and player are taken.
            if(practice==null) foreach(var candidate in Resources.FindObjectsOfTypeAll<BradazaMobaPracticeR768>()) if(candidate!=null && candidate.gameObject.scene.IsValid() && candidate.isActiveAndEnabled && candidate.Match!=null && candidate.Match.Player!=null){practice=candidate;break;}
            if(practice==null)return;
            // Without the local seat in the lobby, nothing can be mapped yet; the next frame tries
            // again.
            var seat=lobby.Seats!=null?lobby.Seats.FirstOrDefault(item=>item.PlayerId==localPlayerId):null; if(seat==null)return;
            if(!ApplyAcceptedHero(seat.HeroId))
            {
                ShowLobbyModal();
                return;
            }
            localTeam=seat.Team;
            // The roster is built once per connection, from the local team's point of view, with
            // the local seat's slot as the player's own.
            if(!rosterStarted)
            {
                var roster=BuildPerspectiveRoster(lobby,seat.Team);
                if(roster==null || !practice.BeginOnlineR76226(roster,seat.Slot)) { ShowLobbyModal(); status="Sunucu kadrosu gerçek 4v4 kahramanlarıyla kurulamadı."; return; }
                rosterStarted=true;
            }
            // Binding and the loaded notice wait until the practice reports its bots ready, and
            // run only until the notice has been sent.
            if(!practice.BotsReady || loadedSent)return;
            if(!BindSeats(lobby)) { ShowLobbyModal(); status="Sekiz ağ koltuğu gerçek haritadaki kahramanlarla eşleşmedi."; return; }
            // A non-positive sequence means the notice was not sent. loadedSent stays false, so
            // the next frame tries again.
            int loadedSequence=client!=null?client.Loaded():0;
            if(loadedSequence<=0)
            {
                status="Harita hazır bildirimi gönderilemedi; bağlantı yeniden denenecek.";
                return;
            }
            pendingLoadedSequence=loadedSequence;
            loadedSent=true; status="Harita hazır; diğer oyuncular bekleniyor.";
        }
        /// <summary>
        /// Orders the eight hero ids so indices 0 to 3 are the perspective team and 4 to 7 the
        /// other team, each by slot. Example: perspective team 1, seat with team 0 and slot 2 gives
        /// side 1 and index 6. It returns null for a seat count other than 8, a null seat, a slot
        /// outside 0 to 3, an empty hero, a repeated position or any unfilled position.
        /// </summary>
        private string[] BuildPerspectiveRoster(OnlineLobbyR76226 lobby,int perspectiveTeam)
        {
            if(lobby.Seats==null || lobby.Seats.Length!=8)return null; var roster=new string[8];
            foreach(var item in lobby.Seats)
            {
                if(item==null || item.Slot<0 || item.Slot>3 || string.IsNullOrEmpty(item.HeroId))return null; var side=item.Team==perspectiveTeam?0:1;
                if(!string.IsNullOrEmpty(roster[side*4+item.Slot]))return null;
                roster[side*4+item.Slot]=item.HeroId;
            }
            return roster.All(value=>!string.IsNullOrEmpty(value))?roster:null;
        }
        /// <summary>
        /// Rebuilds the maps between network player ids and local actors by matching each network
        /// seat's side and slot to a practice seat. Remote actors lose their CharacterController
        /// and their bot is marked network-controlled, so only ApplyEntity moves them. It returns
        /// true only when eight distinct player ids were mapped.
        /// </summary>
        private bool BindSeats(OnlineLobbyR76226 lobby)
        {
            entitySeats.Clear(); actorEntities.Clear(); previousAlive.Clear();
            foreach(var networkSeat in lobby.Seats) { int side=networkSeat.Team==localTeam?0:1; var local=practice.Seats.FirstOrDefault(item=>item.side==side&&item.slot==networkSeat.Slot); if(local==null||local.actor==null)return false; entitySeats[networkSeat.PlayerId]=local; actorEntities[local.actor]=networkSeat.PlayerId; if(networkSeat.PlayerId!=localPlayerId){var controller=local.actor.GetComponent<CharacterController>(); if(controller!=null)controller.enabled=false; if(local.bot!=null)local.bot.SetNetworkControlledR76226(true);} }
            // From here on, Combatant routes damage and healing through this instance's gates
            // until UnbindMatch removes them.
            Combatant.OnlineDamageGateR76226=DamageGate; Combatant.OnlineHealingGateR76226=HealingGate; gatesBound=true;
            BradazaMobaPingR76223.BindOnline(()=>client!=null&&client.Connected,()=>client==null||client.IsClosed,()=>client!=null?client.PingMilliseconds:-1d);
            return entitySeats.Count==8;
        }
        /// <summary>
        /// While playing, sends the local pose at most every 0.05 seconds (20 per second) and only
        /// while the player is alive. It then applies every snapshot entity and records the local
        /// cooldowns.
        /// </summary>
        private void TickPlaying(OnlineSnapshotR76226 snapshot)
        {
            if(!loadedSent || practice==null || !practice.BotsReady || snapshot==null)return;
            if(Time.unscaledTime>=nextPoseAt && practice.Match!=null && practice.Match.Player!=null && practice.Match.Player.IsAlive)
            {
                // Positions go to the server relative to the map origin and converted into the
                // canonical orientation shared by both teams.
                var canonical=ToCanonical(practice.Match.Player.transform.position-BradazaMobaTravelR76.MapOrigin);
                float yaw=ToCanonicalYaw(practice.Match.Player.transform.eulerAngles.y);
                client.Pose(canonical.x,canonical.y,canonical.z,yaw);
                nextPoseAt=Time.unscaledTime+0.05f;
            }
            foreach(var entity in snapshot.Entities??new OnlineEntityR76226[0]) ApplyEntity(entity);
            ObserveLocalCooldowns();
        }
        /// <summary>
        /// Applies one server entity to its mapped actor. Health is scaled from the server's ratio
        /// to the local maximum. Example: Hp 450 of MaxHp 900 on an actor with MaxHealth 1200 gives
        /// 600. A MaxHp of zero or less gives 0.
        /// </summary>
        private void ApplyEntity(OnlineEntityR76226 entity)
        {
            if(entity==null || !entitySeats.TryGetValue(entity.Id,out var seat) || seat.actor==null)return;
            float maximum=entity.MaxHp>0?(float)entity.Hp/entity.MaxHp*seat.actor.MaxHealth:0f;
            seat.actor.ApplyServerHealthR76226(maximum);
            seat.kills=entity.Kills;
            seat.deaths=entity.Deaths;
            var abilities=seat.actor.GetComponent<Bradaza.Combat.AbilityController>();
            // At most five cooldown slots are copied, fewer if the server sends a shorter array.
            if(abilities!=null && entity.Cooldowns!=null)
                for(int slot=0;slot<Mathf.Min(5,entity.Cooldowns.Length);slot++)
                    abilities.SetServerCooldownR76226(slot,entity.Cooldowns[slot]);
            // A missing previous entry counts as not alive, so the first snapshot that shows an
            // entity alive is treated like a respawn.
            bool wasAlive=previousAlive.TryGetValue(entity.Id,out var before) && before;
            previousAlive[entity.Id]=entity.Alive;
            var position=FromCanonical(new Vector3(entity.X,entity.Y,entity.Z)); var worldPoint=BradazaMobaTravelR76.MapOrigin+position;
            // The local player's movement stays local. The server position is applied only when
            // the player has just come back to life, placing the hero at the respawn point.
            if(entity.Id == localPlayerId)
            {
                if(entity.Alive && !wasAlive)
                    seat.actor.transform.SetPositionAndRotation(worldPoint,Quaternion.Euler(0f,FromCanonicalYaw(entity.Yaw),0f));
                return;
            }
            // Remote actors snap when more than 8 units off and are otherwise eased toward the
            // server point. Example: at 60 fps the step is 12 × 1/60 = 0.2 of the remaining gap
            // per frame.
            float distance=Vector3.Distance(seat.actor.transform.position,worldPoint);
            seat.actor.transform.position=distance>8f?worldPoint:Vector3.Lerp(seat.actor.transform.position,worldPoint,12f*Time.unscaledDeltaTime);
            seat.actor.transform.rotation=Quaternion.Slerp(seat.actor.transform.rotation,Quaternion.Euler(0f,FromCanonicalYaw(entity.Yaw),0f),12f*Time.unscaledDeltaTime);
        }
        /// <summary>
        /// Copies the local hero's remaining cooldown for each of the five slots.
        /// </summary>
        private void ObserveLocalCooldowns()
        {
            var abilities=practice!=null&&practice.Match!=null&&practice.Match.Player!=null?practice.Match.Player.GetComponent<Bradaza.Combat.AbilityController>():null;
            if(abilities==null)return;
            for(int index=0;index<5;index++) observedCooldowns[index]=abilities.GetRemainingCooldown(index);
        }
        /// <summary>
        /// Decides whether local damage applies. Targets that are not networked keep normal local
        /// damage, so it returns true. For a networked target it always returns false so the server
        /// decides, and it forwards only hits whose origin is the local player. A basic attack
        /// becomes a Basic request; an ability slot becomes an Ability request only for the two
        /// pure area modes. Unrecognized keys send nothing.
        /// </summary>
        private bool DamageGate(Combatant target,DamageInfo damage)
        {
            if(!gatesBound||target==null||!actorEntities.TryGetValue(target,out int targetId))return true;
            // The attack's recorded origin is preferred; otherwise the combatant above the damage
            // source object is used.
            var origin=damage.SourceAttack.Origin!=null?damage.SourceAttack.Origin:damage.Source!=null?damage.Source.GetComponentInParent<Combatant>():null;
            if(origin==null||!actorEntities.TryGetValue(origin,out int sourceId)||sourceId!=localPlayerId)return false;
            int slot=InferAbilitySlot(damage.SourceAttack.Key); int sequence=++eventId;
            if(slot==-1) client?.Basic(targetId,sequence);
            else if(slot>=0)
            {
                var rule=RuleFor(heroId); if(rule==null||slot>=rule.AbilityMode.Length)return false;
                var local=ToCanonical(damage.HitPoint-BradazaMobaTravelR76.MapOrigin); var mode=rule.AbilityMode[slot];
                // Targeted area abilities send the target id with the hit point; ground abilities
                // send target 0 and only the point.
                if(mode==OnlineTargetModeR76226.PureTargetedAoe) client?.Ability(slot,targetId,local.x,local.y,local.z,sequence);
                else if(mode==OnlineTargetModeR76226.PureGroundAoe) client?.Ability(slot,0,local.x,local.y,local.z,sequence);
            }
            return false;
        }
        /// <summary>
        /// Blocks local healing on any networked actor and allows it on everything else, or when no
        /// gates are bound.
        /// </summary>
        private bool HealingGate(Combatant target,float amount,GameObject source) { return !gatesBound || target==null || !actorEntities.ContainsKey(target); }
        /// <summary>
        /// Maps an attack key to a slot: -1 when the key contains "basic" in any case, -2 when
        /// blank or unmatched. Otherwise it returns the first slot whose skill id or title, or
        /// ability name or display name, appears inside the key. The basic test comes first, so a
        /// key containing both "basic" and a skill name counts as basic.
        /// </summary>
        private int InferAbilitySlot(string key)
        {
            if(!string.IsNullOrWhiteSpace(key) && key.IndexOf("basic",StringComparison.OrdinalIgnoreCase)>=0) return -1;
            if(string.IsNullOrWhiteSpace(key)) return -2;
            var card=BradazaHeroCatalogR31.Instance!=null?BradazaHeroCatalogR31.Instance.Find(heroId):null;
            for(int slot=0;slot<5;slot++)
            {
                if(card!=null && card.skills!=null && slot<card.skills.Length && card.skills[slot]!=null &&
                    (Contains(key,card.skills[slot].id)||Contains(key,card.skills[slot].title))) return slot;
                if(card!=null && card.hero!=null && card.hero.Abilities!=null && slot<card.hero.Abilities.Length && card.hero.Abilities[slot]!=null &&
                    (Contains(key,card.hero.Abilities[slot].name)||Contains(key,card.hero.Abilities[slot].DisplayName))) return slot;
            }
            return -2;
        }
        /// <summary>
        /// Case-insensitive substring test; an empty value never matches, so cards with blank
        /// titles do not match every key.
        /// </summary>
        private static bool Contains(string source,string value) { return !string.IsNullOrEmpty(value)&&source.IndexOf(value,StringComparison.OrdinalIgnoreCase)>=0; }

        /// <summary>
        /// Starts a room. When a public endpoint is configured through the environment, no local
        /// server is made and a create-room ticket is requested for that endpoint. Otherwise a TLS
        /// host needs a certificate, and any old server is disposed before a new one listens on all
        /// addresses, with VerifyTicket checking each joining ticket. The server is configured
        /// before Start, and the handshake flag lets a failure before the welcome dispose the
        /// server.
        /// </summary>
        private void StartHost()
        {
            if(!ValidateEntry(out int port))return;
            try
            {
                var publicEndpoint=ConfiguredPublicEndpoint();
                if(publicEndpoint!=null)
                {
                    DisposeOwnedServer();
                    RequestTicket(true,false);
                    return;
                }
                X509Certificate2 certificate=tls?LoadCertificate():null;
                if(tls&&certificate==null){status="TLS için BRADAZA_ONLINE_PFX ve BRADAZA_ONLINE_PFX_PASSWORD ortam ayarları gerekli.";return;}
                DisposeOwnedServer();
                server=new OnlineServerR76226(IPAddress.Any,port,VerifyTicket,certificate,true);
                ConfigureServer(server); server.Start();
                localHostHandshakePending=true;
                radminHostAddress=ResolveRadminVpnAddress();
                host=string.IsNullOrEmpty(radminHostAddress)?"127.0.0.1":radminHostAddress;
                // The port text is taken from the server's own Port property, so the shown and
                // connected port is the one the server reports.
                portText=server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture); RequestTicket(true,false);
            }
            catch(Exception exception)
            {
                DisposeOwnedServer();
                // A socket address-in-use error anywhere in the exception chain gets a specific
                // message; other errors show their own message, trimmed.
                status=IsAddressAlreadyInUse(exception)
                    ? "Bu bilgisayarda "+port+" portunda bir oda sunucusu zaten açık. ODA KUR'a yalnız bir istemcide bas; diğer istemcide aynı oda koduyla ODA KODUYLA KATIL'a bas."
                    : "Oda sunucusu başlatılamadı: "+Safe(exception.Message);
            }
        }
        /// <summary>
        /// Joining needs a non-blank room code as well as the general entry checks.
        /// </summary>
        private void JoinRoom(){if(!ValidateEntry(out _))return;if(string.IsNullOrWhiteSpace(roomCode)){status="Katılmak için oda kodunu yaz.";return;}RequestTicket(false,false);}        private bool ValidateEntry(out int port)
        {
            // Refuses entry while a ticket request is running or a client is not yet closed, when
            // no hero is chosen, when the port is not 1 to 65535 or the host is blank, or when the
            // account is not signed in. A configured public endpoint supplies the port and skips
            // the host and port fields, and an invalid endpoint setting is shown as the status.
            port=0;
            if(ticketBusy||(client!=null&&!client.IsClosed)){status="Zaten bağlı veya bağlantı kuruluyor.";return false;}
            if(string.IsNullOrEmpty(heroId)){status="Seçili kahraman bulunamadı.";return false;}
            try
            {
                var publicEndpoint=ConfiguredPublicEndpoint();
                if(publicEndpoint!=null)
                {
                    port=publicEndpoint.Port;
                }
                else if(!int.TryParse(portText,out port) || port<1 || port>65535 || string.IsNullOrWhiteSpace(host))
                {
                    status="Sunucu adresi veya port geçersiz.";
                    return false;
                }
            }
            catch(Exception exception) {status=Safe(exception.Message);return false;}
            var account=BradazaAccountRuntimeR33.Instance;
            if(account==null || !account.IsAuthenticated) {status="Çevrimiçi oyun için hesap oturumu gerekli.";return false;}
            return true;
        }
        /// <summary>
        /// Asks the account runtime for a match ticket for the current hero. The attempt number
        /// taken here lets the callback ignore itself if another request or a disconnect happened
        /// meanwhile. When a create request fails, the local server waiting for its own handshake
        /// is torn down.
        /// </summary>
        private void RequestTicket(bool create,bool reconnect)
        {
            var account=BradazaAccountRuntimeR33.Instance;
            if(account==null || !account.IsAuthenticated)
            {
                if(create && !reconnect) AbortPendingLocalHost();
                status="Hesap oturumu kapandı.";
                return;
            }
            int attempt=++ticketAttempt; ticketBusy=true; status=reconnect?"Yeniden bağlanılıyor...":"Güvenli maç bileti alınıyor...";
            account.RequestOnlineTicketR76226(heroId,response=>
            {
                // A stale callback is dropped without touching ticketBusy, because a newer attempt
                // owns that flag now.
                if(attempt!=ticketAttempt)return; ticketBusy=false;
                if(response==null||!response.ok||string.IsNullOrEmpty(response.ticket))
                {
                    if(create && !reconnect) AbortPendingLocalHost();
                    status=response!=null&&!string.IsNullOrEmpty(response.message)?response.message:"Maç bileti alınamadı.";return;
                }
                Connect(response.ticket,create,reconnect);
            });
        }
        /// <summary>
        /// Replaces any client with a new one. It resets the per-connection result and hero
        /// tracking and builds the hello from the ticket. A reconnect keeps the player id, room and
        /// resume token; a fresh connection clears them along with all map progress and gates.
        /// </summary>
        private void Connect(string ticket,bool create,bool reconnect)
        {
            try
            {
                client?.Dispose(); welcomedClient=null;
                loadedSent=false;
                lastResultSequence=pendingHeroSequence=pendingLoadedSequence=0;
                pendingHeroId=null;
                var hello=new OnlineHelloR76226{Protocol=762026,CreateRoom=create,RoomCode=reconnect?reconnectRoom:roomCode,Ticket=ticket,HeroId=heroId,ResumeToken=reconnect?resumeToken:string.Empty};
                deliberateClose=false; localPlayerId=reconnect?localPlayerId:0;
                if(!reconnect) {resumeToken=null; reconnectRoom=null; travelRequested=rosterStarted=false; practice=null; UnbindMatch();}
                var publicEndpoint=ConfiguredPublicEndpoint();
                // When this process owns the server, the client always connects over loopback,
                // whatever the host field shows.
                string connectionHost=server!=null?"127.0.0.1":host.Trim();
                client=publicEndpoint!=null
                    ? publicEndpoint.Connect(hello)
                    : new OnlineClientR76226(connectionHost,int.Parse(portText,System.Globalization.CultureInfo.InvariantCulture),hello,tls,certificateThumbprint);
                // The ping display is pointed at the new client through closures that read the
                // current field, so later client swaps are picked up.
                BradazaMobaPingR76223.BindOnline(()=>client!=null&&client.Connected,()=>client==null||client.IsClosed,()=>client!=null?client.PingMilliseconds:-1d);
                status=reconnect?"Yeniden bağlanılıyor...":"Odaya bağlanılıyor...";
            }
            catch(Exception exception) {if(create && !reconnect) AbortPendingLocalHost(); status="Bağlantı kurulamadı: "+Safe(exception.Message);}
        }
        /// <summary>
        /// Closes the client and cancels any ticket request in flight by bumping the attempt
        /// counter. An intentional close also disposes the owned server and forgets resume data and
        /// map progress, and deliberateClose stops Update from reconnecting. A non-intentional call
        /// keeps resume data so reconnects can use it.
        /// </summary>
        private void Disconnect(bool intentional)
        {
            ticketAttempt++; ticketBusy=false; deliberateClose=intentional; client?.Dispose(); client=null;
            welcomedClient=null; pendingHeroSequence=pendingLoadedSequence=lastResultSequence=0; pendingHeroId=null;
            if(intentional){DisposeOwnedServer(); resumeToken=reconnectRoom=null; localPlayerId=0; travelRequested=rosterStarted=loadedSent=false; practice=null;}
            UnbindMatch(); BradazaMobaPingR76223.UseLocal();
        }
        /// <summary>
        /// Static entry for leaving a match from elsewhere: it closes intentionally, restores the
        /// UI and turns off the jungle module's network session.
        /// </summary>
        public static void LeaveCurrentMatchR76228()
        {
            if(instance==null)return;
            instance.Disconnect(true);
            instance.HideLobbyModal();
            BradazaMobaJungleExpansionR76227.SetNetworkSession(false);
        }
        /// <summary>
        /// Tears down the owned server only while its own client has not yet been welcomed. After
        /// the welcome the flag is false, so losing this client later leaves the room running.
        /// </summary>
        private void AbortPendingLocalHost()
        {
            if(!localHostHandshakePending)return;
            DisposeOwnedServer();
        }
        private void DisposeOwnedServer()
        {
            localHostHandshakePending=false;
            server?.Dispose();
            server=null;
            radminHostAddress=null;
        }
        /// <summary>
        /// Walks the inner exception chain, because the socket error can be wrapped by the server's
        /// own exception.
        /// </summary>
        private static bool IsAddressAlreadyInUse(Exception exception)
        {
            while(exception!=null)
            {
                var socket=exception as SocketException;
                if(socket!=null && socket.SocketErrorCode==SocketError.AddressAlreadyInUse) return true;
                exception=exception.InnerException;
            }
            return false;
        }
        /// <summary>
        /// The static gates are cleared only if they still point at this instance's methods, so
        /// gates set by other code are left in place.
        /// </summary>
        private void UnbindMatch()
        {
            if(gatesBound)
            {
                if(Combatant.OnlineDamageGateR76226==DamageGate)Combatant.OnlineDamageGateR76226=null;
                if(Combatant.OnlineHealingGateR76226==HealingGate)Combatant.OnlineHealingGateR76226=null;
            }
            gatesBound=false; entitySeats.Clear();actorEntities.Clear();previousAlive.Clear();
        }
        /// <summary>
        /// Runs on a server network thread for each joining ticket. It queues the work for the main
        /// thread and blocks until the HTTP check finishes, times out or is failed. Calls from the
        /// main thread are refused because the pump that does the work runs there, so waiting would
        /// never end. Errors are thrown back to the server.
        /// </summary>
        private static OnlineTicketClaimsR76226 VerifyTicket(string ticket)
        {
            var bridge=instance;
            if(bridge==null)throw new InvalidOperationException("Hesap doğrulama köprüsü hazır değil.");
            if(Thread.CurrentThread.ManagedThreadId==bridge.mainThreadId)
                throw new InvalidOperationException("Hesap doğrulaması ağ iş parçacığından çağrılmalı.");
            var work=new TicketVerificationWork(ticket);
            lock(bridge.ticketVerificationLock)
                bridge.ticketVerificationQueue.Enqueue(work);
            if(!work.Completed.WaitOne(TicketVerificationTimeoutMs))
                throw new InvalidOperationException("Hesap doğrulama servisi zaman aşımına uğradı.");
            if(work.Error!=null) throw work.Error;
            if(work.Claims==null) throw new InvalidOperationException("Hesap doğrulama yanıtı boş geldi.");
            return work.Claims;
        }

        /// <summary>
        /// Starts at most one verification at a time; the next is taken only after the running
        /// coroutine clears the flag.
        /// </summary>
        private void PumpTicketVerification()
        {
            if(ticketVerificationRunning)return;
            TicketVerificationWork next=null;
            lock(ticketVerificationLock)
            {
                if(ticketVerificationQueue.Count>0)next=ticketVerificationQueue.Dequeue();
                if(next!=null){ticketVerificationRunning=true;activeTicketVerification=next;}
            }
            if(next!=null)StartCoroutine(VerifyTicketWithUnityWebRequest(next));
        }

        /// <summary>
        /// Posts the ticket as JSON and lets the reply parser turn the status code and body into
        /// claims or an exception. Connection and data-processing failures throw before parsing;
        /// other HTTP results still go to the parser with their response code. The running flag is
        /// cleared before Completed is set, so the next item can start as soon as the waiter wakes.
        /// </summary>
        private IEnumerator VerifyTicketWithUnityWebRequest(TicketVerificationWork work)
        {
            string payload=JsonUtility.ToJson(new TicketVerificationPayload{ticket=work.Ticket});
            using(var request=new UnityWebRequest("https://accounts.example/bradaza_api/online_verify.php","POST"))
            {
                request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
                request.downloadHandler=new DownloadHandlerBuffer();
                request.timeout=8;
                request.SetRequestHeader("Content-Type","application/json; charset=utf-8");
                request.SetRequestHeader("Accept","application/json");
                yield return request.SendWebRequest();
                try
                {
                    if(request.result==UnityWebRequest.Result.ConnectionError ||
                        request.result==UnityWebRequest.Result.DataProcessingError)
                        throw new InvalidOperationException("Güvenli hesap doğrulama bağlantısı kurulamadı.");
                    string raw=request.downloadHandler!=null ? request.downloadHandler.text : string.Empty;
                    work.Claims=OnlineTicketHttpR76237.ParseReply((int)request.responseCode,raw);
                }
                catch(Exception error)
                {
                    work.Error=error;
                }
            }
            lock(ticketVerificationLock)
            {
                if(ReferenceEquals(activeTicketVerification,work))
                    activeTicketVerification=null;
                ticketVerificationRunning=false;
            }
            work.Completed.Set();
        }

        /// <summary>
        /// Wakes the in-flight item and every queued item with the same error, so all blocked
        /// network threads return at once. The running flag is reset so nothing waits on the
        /// abandoned coroutine.
        /// </summary>
        private void FailPendingTicketVerifications(string reason)
        {
            var error=new InvalidOperationException(reason);
            lock(ticketVerificationLock)
            {
                if(activeTicketVerification!=null)
                {
                    activeTicketVerification.Error=error;
                    activeTicketVerification.Completed.Set();
                    activeTicketVerification=null;
                }
                while(ticketVerificationQueue.Count>0)
                {
                    var work=ticketVerificationQueue.Dequeue();
                    work.Error=error;
                    work.Completed.Set();
                }
                ticketVerificationRunning=false;
            }
        }

        /// <summary>
        /// One verification request. Claims or Error are written on the main thread before
        /// Completed is set, and the network thread reads them only after its wait returns.
        /// </summary>
        private sealed class TicketVerificationWork
        {
            public readonly string Ticket;
            public readonly ManualResetEvent Completed=new ManualResetEvent(false);
            public OnlineTicketClaimsR76226 Claims;
            public Exception Error;

            public TicketVerificationWork(string ticket)
            {
                Ticket=ticket;
            }
        }

        [Serializable]
        private sealed class TicketVerificationPayload
        {
            public string ticket;
        }

        /// <summary>
        /// Returns the first IPv4, non-loopback address on an adapter that is up and whose name or
        /// description contains the searched text. No match, or any exception while enumerating,
        /// gives null.
        /// </summary>
        private static string ResolveRadminVpnAddress()
        {
            try
            {
                foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if(adapter==null || adapter.OperationalStatus!=OperationalStatus.Up)continue;
                    string name=(adapter.Name??string.Empty)+" "+(adapter.Description??string.Empty);
                    if(name.IndexOf("Radmin",StringComparison.OrdinalIgnoreCase)<0)continue;
                    foreach(var unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if(unicast==null || unicast.Address==null || unicast.Address.AddressFamily!=AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                            continue;
                        return unicast.Address.ToString();
                    }
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Loads the TLS certificate from the path and password in environment variables, or gives
        /// null when the path is unset or the file is missing. The ephemeral key flag keeps the
        /// private key out of persistent key storage.
        /// </summary>
        private static X509Certificate2 LoadCertificate()
        {
            string path=Environment.GetEnvironmentVariable("BRADAZA_ONLINE_PFX"); if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return null;
            return new X509Certificate2(path,Environment.GetEnvironmentVariable("BRADAZA_ONLINE_PFX_PASSWORD"),X509KeyStorageFlags.EphemeralKeySet|X509KeyStorageFlags.MachineKeySet);
        }

        /// <summary>
        /// A public endpoint exists only when its host variable is set. The port defaults to 27726;
        /// a set port must be digits only, because NumberStyles.None allows no sign or spaces, and
        /// in 1 to 65535, otherwise this throws. Callers catch that and show it as the status.
        /// </summary>
        private static OnlineConnectionR76237 ConfiguredPublicEndpoint()
        {
            string publicHost=Environment.GetEnvironmentVariable("BRADAZA_ONLINE_PUBLIC_HOST");
            if(string.IsNullOrWhiteSpace(publicHost))return null;
            int publicPort=27726;
            string configuredPort=Environment.GetEnvironmentVariable("BRADAZA_ONLINE_PUBLIC_PORT");
            if(!string.IsNullOrWhiteSpace(configuredPort) && (!int.TryParse(configuredPort,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out publicPort) || publicPort<1 || publicPort>65535))
                throw new InvalidOperationException("BRADAZA_ONLINE_PUBLIC_PORT geçerli bir TCP portu olmalı.");
            var endpoint=new OnlineConnectionR76237{Host=publicHost.Trim(),Port=publicPort};
            endpoint.Validate();
            return endpoint;
        }

        /// <summary>
        /// Gives the server the world bounds and spawns, then a rule for every catalog card that
        /// yields one, then the same ids as the bot hero pool. It throws when the catalog is
        /// missing or no card produced a rule.
        /// </summary>
        private static void ConfigureServer(OnlineServerR76226 target)
        {
            var catalog=BradazaHeroCatalogR31.Instance; if(target==null)throw new ArgumentNullException(nameof(target)); if(catalog==null||catalog.cards==null)throw new InvalidOperationException("Çevrimiçi kahraman kataloğu yüklenemedi.");
            target.ConfigureWorld(BuildOnlineWorld());
            var ids=new List<string>();
            foreach(var card in catalog.cards)
            {
                if(card==null||string.IsNullOrEmpty(card.id))continue;
                var rule=RuleFor(card.id);
                if(rule==null)continue;
                target.SetHeroRule(rule);
                ids.Add(card.id);
            }
            if(ids.Count==0)throw new InvalidOperationException("Çevrimiçi kahraman kataloğu boş.");
            target.SetBotHeroes(ids);
        }
        /// <summary>
        /// Builds the server world from the map prefab in Resources. The map must validate, be at
        /// least 32 by 32, and have exactly four blue and four red spawns. The scene id includes
        /// the map's content revision, so worlds built from different map content get different
        /// ids.
        /// </summary>
        private static OnlineWorldR76226 BuildOnlineWorld()
        {
            var prefab=Resources.Load<GameObject>("BradazaMobaR76/MobaMapR76");
            if(prefab==null)throw new InvalidOperationException("Gerçek 4v4 harita prefabı bulunamadı: Resources/BradazaMobaR76/MobaMapR76.");
            var map=prefab.GetComponent<BradazaMobaMapR76>();
            if(map==null)throw new InvalidOperationException("Gerçek 4v4 prefabında BradazaMobaMapR76 bileşeni yok.");
            if(!map.ValidateMap(out string validation))
                throw new InvalidOperationException("Gerçek 4v4 haritası çevrimiçi sunucu için geçersiz: "+validation);
            if(!OnlineRulesR76226.Finite(map.mapSize.x)||!OnlineRulesR76226.Finite(map.mapSize.y)||map.mapSize.x<32f||map.mapSize.y<32f)
                throw new InvalidOperationException("Gerçek 4v4 harita ölçüsü geçersiz.");
            if(map.blueSpawns==null||map.blueSpawns.Length!=4||map.redSpawns==null||map.redSpawns.Length!=4 ||
                map.blueSpawns.Any(spawn=>spawn==null)||map.redSpawns.Any(spawn=>spawn==null))
                throw new InvalidOperationException("Gerçek 4v4 haritasında dört mavi ve dört kırmızı doğma noktası gerekli.");
            var world=new OnlineWorldR76226{SceneId="BradazaMobaR76-r"+map.contentRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),Spawns=new OnlineSpawnR76226[8]};
            // Each red spawn must be the matching blue spawn turned 180 degrees about the map
            // centre, within 2.25 units and 5 degrees. Example: blue (10,0,-30) facing 0° expects
            // red near (-10,0,30) facing 180°. The canonical team conversion depends on this
            // symmetry.
            for(int i=0;i<4;i++)
            {
                world.Spawns[i]=OnlineSpawn(map,map.blueSpawns[i]);
                world.Spawns[4+i]=OnlineSpawn(map,map.redSpawns[i]);
                var blue=world.Spawns[i]; var red=world.Spawns[4+i];
                var rotatedRed=new Vector3(-blue.X,blue.Y,-blue.Z);
                if(Vector3.Distance(rotatedRed,new Vector3(red.X,red.Y,red.Z))>2.25f ||
                    Mathf.Abs(Mathf.DeltaAngle(blue.Yaw+180f,red.Yaw))>5f)
                    throw new InvalidOperationException("Mavi/kırmızı doğma noktaları canonical 180 derece eşleşmiyor: yuva "+i+".");
            }
            // Bounds are the half size plus a 4-unit margin, with Y from -32 to 64, then widened
            // so every spawn keeps 4 units sideways, 8 below and 16 above. Example: a 100 by 80
            // map gives X from -54 to 54 and Z from -44 to 44.
            float halfX=map.mapSize.x*0.5f,halfZ=map.mapSize.y*0.5f;
            world.MinX=-halfX-4f; world.MaxX=halfX+4f; world.MinZ=-halfZ-4f; world.MaxZ=halfZ+4f; world.MinY=-32f; world.MaxY=64f;
            foreach(var spawn in world.Spawns)
            {
                world.MinX=Mathf.Min(world.MinX,spawn.X-4f); world.MaxX=Mathf.Max(world.MaxX,spawn.X+4f);
                world.MinZ=Mathf.Min(world.MinZ,spawn.Z-4f); world.MaxZ=Mathf.Max(world.MaxZ,spawn.Z+4f);
                world.MinY=Mathf.Min(world.MinY,spawn.Y-8f); world.MaxY=Mathf.Max(world.MaxY,spawn.Y+16f);
            }
            return world;
        }
        /// <summary>
        /// Converts a spawn marker into map-local position and facing, so server coordinates do not
        /// depend on where the map object sits. The yaw is atan2(x,z) in degrees wrapped to 0–360.
        /// Example: forward (-1,0,0) gives -90, stored as 270.
        /// </summary>
        private static OnlineSpawnR76226 OnlineSpawn(BradazaMobaMapR76 map,Transform marker)
        {
            var local=map.transform.InverseTransformPoint(marker.position);
            var forward=map.transform.InverseTransformDirection(marker.forward);
            if(!OnlineRulesR76226.Finite(local.x)||!OnlineRulesR76226.Finite(local.y)||!OnlineRulesR76226.Finite(local.z)||
                !OnlineRulesR76226.Finite(forward.x)||!OnlineRulesR76226.Finite(forward.z)||forward.sqrMagnitude<0.0001f)
                throw new InvalidOperationException("Gerçek 4v4 doğma noktası geçersiz.");
            float yaw=Mathf.Repeat(Mathf.Atan2(forward.x,forward.z)*Mathf.Rad2Deg,360f);
            return new OnlineSpawnR76226{X=local.x,Y=local.y,Z=local.z,Yaw=yaw};
        }
        /// <summary>
        /// Builds the server rule for a hero from its stats asset when present, otherwise from card
        /// fields. Each value is clamped and falls back when not finite; move speed on the card
        /// path is a percent of 7, so 110 gives 7.7. Ability damage is set only for the two pure
        /// area modes.
        /// </summary>
        private static OnlineHeroRuleR76226 RuleFor(string id)
        {
            var card=BradazaHeroCatalogR31.Instance!=null?BradazaHeroCatalogR31.Instance.Find(id):null; if(card==null)return null;
            var rule=new OnlineHeroRuleR76226{HeroId=card.id,HeroName=string.IsNullOrWhiteSpace(card.title)?card.id:card.title,PortraitKey=card.id};
            if(card.hero!=null && card.hero.Stats!=null)
            {
                rule.MaxHealth=Mathf.RoundToInt(Bounded(card.hero.Stats.MaxHealth,1f,1000000f,1000f));
                rule.MoveSpeed=Bounded(card.hero.Stats.MoveSpeed,.1f,200f,7f);
                rule.BasicDamage=Mathf.RoundToInt(Bounded(card.hero.Stats.AttackDamage,0f,1000000f,0f));
                rule.BasicRange=Bounded(card.hero.Stats.AttackRange,.5f,500f,3.2f);
                rule.BasicCooldown=Bounded(card.hero.Stats.AttackCooldown,.05f,3600f,1.15f);
            }
            else
            {
                rule.MaxHealth=Mathf.RoundToInt(Bounded(card.baseHealth,1f,1000000f,1000f));
                rule.MoveSpeed=Bounded(7f*card.movePercent/100f,.1f,200f,7f);
                rule.BasicDamage=Mathf.RoundToInt(Bounded(card.baseAttack,0f,1000000f,0f));
                rule.BasicRange=Bounded(card.ranged?card.basicRange:card.meleeRange,.5f,500f,3.2f);
                rule.BasicCooldown=Bounded(card.attackInterval,.05f,3600f,1.15f);
            }
            for(int slot=0;slot<5;slot++)
            {
                var skill = card.skills!=null && slot<card.skills.Length ? card.skills[slot] : null;
                var ability = card.hero!=null && card.hero.Abilities!=null && slot<card.hero.Abilities.Length ? card.hero.Abilities[slot] : null;
                rule.AbilityRange[slot]=Bounded(skill!=null?skill.range:ability!=null?ability.CastRange:0f,0f,500f,0f);
                rule.AbilityRadius[slot]=Bounded(skill!=null?skill.radius:ability!=null?ability.EffectRadius:0f,0f,100f,0f);
                rule.AbilityCooldown[slot]=Bounded(skill!=null?skill.cooldown:ability!=null?ability.Cooldown:0f,0f,3600f,0f);
                rule.AbilityDamage[slot]=0;
                rule.AbilityHealing[slot]=0;
                rule.AbilityMode[slot]=PureDamageMode(skill,rule.AbilityRadius[slot]);
                if(rule.AbilityMode[slot]==OnlineTargetModeR76226.PureTargetedAoe ||
                    rule.AbilityMode[slot]==OnlineTargetModeR76226.PureGroundAoe)
                {
                    // Example: basic damage 80 and factor 1.5 give 120. A result of 0 turns the
                    // slot off for the server. Damaging slots get a cooldown of at least 0.05
                    // seconds.
                    int damage=Mathf.RoundToInt(Bounded(rule.BasicDamage*skill.factor,0f,1000000f,0f));
                    if(damage>0) rule.AbilityDamage[slot]=damage;
                    else rule.AbilityMode[slot]=OnlineTargetModeR76226.None;
                    rule.AbilityCooldown[slot]=Mathf.Max(.05f,rule.AbilityCooldown[slot]);
                }
            }
            return rule;
        }
        /// <summary>
        /// Non-finite values such as NaN or infinity return the fallback; others are clamped.
        /// Example: Bounded(900, 0.5, 500, 3.2) gives 500.
        /// </summary>
        private static float Bounded(float value,float minimum,float maximum,float fallback)
        {
            return !OnlineRulesR76226.Finite(value) ? fallback : Mathf.Clamp(value,minimum,maximum);
        }
        /// <summary>
        /// Classifies a skill for server simulation. Passives count as pure combatant skills.
        /// Active skills need a finite positive factor and a description that mentions damage in
        /// Turkish or English. A semicolon or any listed secondary-effect word rules the skill out.
        /// Enemy-targeted skills become targeted area skills, and ground skills with a radius above
        /// 0 become ground area skills.
        /// </summary>
        private static OnlineTargetModeR76226 PureDamageMode(HeroSkillR31 skill,float radius)
        {
            if(skill==null) return OnlineTargetModeR76226.None;
            if(skill.passive) return OnlineTargetModeR76226.PureCombatant;
            if(!OnlineRulesR76226.Finite(skill.factor) || skill.factor<=0f ||
                string.IsNullOrWhiteSpace(skill.description)) return OnlineTargetModeR76226.None;
            string text=skill.description.ToLowerInvariant();
            if(text.IndexOf("hasar",StringComparison.Ordinal)<0&&text.IndexOf("damage",StringComparison.Ordinal)<0)
                return OnlineTargetModeR76226.None;
            if(text.IndexOf(';')>=0 || ContainsAny(text,"iyile","şifa","heal","kalkan","shield","zırh","armor","hız","speed","yavaş","slow","sersem","stun","kök","root","kork","fear","sustur","silence","savur","geri iter","pull","işaret","mark","görünmez","invis","çağır","summon","tuzak","trap","ışınlan","teleport","dash","sıçra","leap","bağışıkl","immune","koruma","azalt","reduce","ardından","boyunca","toplam"))
                return OnlineTargetModeR76226.None;
            if(skill.target==HeroTargetR31.Enemy) return OnlineTargetModeR76226.PureTargetedAoe;
            if(skill.target==HeroTargetR31.Ground && radius>0f) return OnlineTargetModeR76226.PureGroundAoe;
            return OnlineTargetModeR76226.None;
        }
        /// <summary>
        /// Ordinal substring test over already lower-cased text; empty entries are skipped.
        /// </summary>
        private static bool ContainsAny(string source,params string[] values)
        {
            if(string.IsNullOrEmpty(source)||values==null)return false;
            for(int i=0;i<values.Length;i++) if(!string.IsNullOrEmpty(values[i]) && source.IndexOf(values[i],StringComparison.Ordinal)>=0) return true;
            return false;
        }
        /// <summary>
        /// Team 1 sees the map turned 180 degrees about the vertical axis through the map origin,
        /// so X and Z change sign. The turn undoes itself, which is why both directions share one
        /// formula. Example: (5,1,-3) becomes (-5,1,3).
        /// </summary>
        private Vector3 ToCanonical(Vector3 value) { return localTeam==1 ? new Vector3(-value.x,value.y,-value.z) : value; }
        private Vector3 FromCanonical(Vector3 value) { return localTeam==1 ? new Vector3(-value.x,value.y,-value.z) : value; }
        /// <summary>
        /// Example: for team 1, yaw 270 becomes 90, and applying it again gives 270.
        /// </summary>
        private float ToCanonicalYaw(float yaw) { return localTeam==1 ? Mathf.Repeat(yaw+180f,360f) : yaw; }
        private float FromCanonicalYaw(float yaw) { return localTeam==1 ? Mathf.Repeat(yaw+180f,360f) : yaw; }
        /// <summary>
        /// Blank messages get a generic text; longer ones are cut to 180 characters so the status
        /// line stays short.
        /// </summary>
        private static string Safe(string value) { return string.IsNullOrWhiteSpace(value)?"Bilinmeyen hata.":(value.Length>180?value.Substring(0,180):value); }

        /// <summary>
        /// Lets other systems know the modal owns input.
        /// </summary>
        public static bool IsLobbyModalOpenR76226 { get { return instance!=null && instance.visible; } }

        /// <summary>
        /// Opening resets the scroll and captures the cursor state once. Later calls only block UI
        /// again and free the cursor, so the first captured state is the one restored.
        /// </summary>
        private void ShowLobbyModal()
        {
            if(!visible)
            {
                visible=true;
                lobbyScroll=Vector2.zero;
                if(!cursorStateCaptured)
                {
                    previousCursorLock=Cursor.lockState;
                    previousCursorVisible=Cursor.visible;
                    cursorStateCaptured=true;
                }
            }
            BlockBackgroundUi();
            Cursor.lockState=CursorLockMode.None;
            Cursor.visible=true;
            Input.ResetInputAxes();
            BradazaPointerUtility.SuppressClicks();
        }

        private void HideLobbyModal()
        {
            // Nothing to undo if the modal is hidden and no UI or cursor state is held.
            if(!visible && !modalStateCaptured && !cursorStateCaptured) return;
            visible=false;
            BradazaPointerUtility.SuppressClicks();
            Input.ResetInputAxes();
            foreach(var item in blockedCanvases) if(item.Key!=null) item.Key.enabled=item.Value;
            foreach(var item in blockedRaycasters) if(item.Key!=null) item.Key.enabled=item.Value;
            foreach(var item in blockedInputModules) if(item.Key!=null) item.Key.enabled=item.Value;
            foreach(var item in blockedNavigation) if(item.Key!=null) item.Key.sendNavigationEvents=item.Value;
            // A previous selection is restored only if both the event system and the selected
            // object are still active.
            foreach(var item in previousSelections)
                if(item.Key!=null && item.Key.isActiveAndEnabled && item.Value!=null && item.Value.activeInHierarchy)
                    item.Key.SetSelectedGameObject(item.Value);
            blockedCanvases.Clear();
            blockedRaycasters.Clear();
            blockedInputModules.Clear();
            blockedNavigation.Clear();
            previousSelections.Clear();
            modalStateCaptured=false;
            if(cursorStateCaptured)
            {
                Cursor.lockState=previousCursorLock;
                Cursor.visible=previousCursorVisible;
                cursorStateCaptured=false;
            }
        }

        /// <summary>
        /// Disables every scene canvas, graphic raycaster and event-system input module that has
        /// not been captured yet, saving its prior state first. The scene check skips prefabs and
        /// assets that FindObjectsOfTypeAll also returns. Navigation and selection are cleared on
        /// every call, not only the first.
        /// </summary>
        private void BlockBackgroundUi()
        {
            modalStateCaptured=true;
            foreach(var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
                if(canvas!=null && canvas.gameObject.scene.IsValid() && !blockedCanvases.ContainsKey(canvas))
                {
                    blockedCanvases.Add(canvas,canvas.enabled);
                    canvas.enabled=false;
                }
            foreach(var raycaster in Resources.FindObjectsOfTypeAll<GraphicRaycaster>())
                if(raycaster!=null && raycaster.gameObject.scene.IsValid() && !blockedRaycasters.ContainsKey(raycaster))
                {
                    blockedRaycasters.Add(raycaster,raycaster.enabled);
                    raycaster.enabled=false;
                }
            foreach(var eventSystem in Resources.FindObjectsOfTypeAll<EventSystem>())
            {
                if(eventSystem==null || !eventSystem.gameObject.scene.IsValid()) continue;
                if(!blockedNavigation.ContainsKey(eventSystem))
                {
                    blockedNavigation.Add(eventSystem,eventSystem.sendNavigationEvents);
                    previousSelections.Add(eventSystem,eventSystem.currentSelectedGameObject);
                }
                eventSystem.sendNavigationEvents=false;
                eventSystem.SetSelectedGameObject(null);
                var modules=eventSystem.GetComponents<BaseInputModule>();
                for(int index=0;index<modules.Length;index++)
                    if(modules[index]!=null && !blockedInputModules.ContainsKey(modules[index]))
                    {
                        blockedInputModules.Add(modules[index],modules[index].enabled);
                        modules[index].enabled=false;
                    }
            }
        }

        /// <summary>
        /// While the modal is visible, keyboard, pointer, gamepad and joystick events are marked
        /// handled in the input system.
        /// </summary>
        private void BlockBackgroundInputEvent(InputEventPtr eventPtr,UnityEngine.InputSystem.InputDevice device)
        {
            if(!visible || device==null)return;
            if(device is UnityEngine.InputSystem.Keyboard || device is UnityEngine.InputSystem.Pointer ||
                device is UnityEngine.InputSystem.Gamepad || device is UnityEngine.InputSystem.Joystick)
                eventPtr.handled=true;
        }

        /// <summary>
        /// Focus is dropped first so no text field keeps keyboard focus after the lobby closes.
        /// </summary>
        private void CloseLobbyFromUi()
        {
            GUI.FocusControl(null);
            Disconnect(true);
            HideLobbyModal();
        }

        /// <summary>
        /// Draws the full-screen lobby on top of other IMGUI. Any mouse, key or scroll event is
        /// used at the end, after the modal's own controls have read it, so nothing beneath
        /// receives it.
        /// </summary>
        private void OnGUI()
        {
            if(!visible)return;
            EnsureStyles();
            Event current=Event.current;
            bool consumeCurrentEvent=current!=null &&
                (current.isMouse || current.isKey || current.type==EventType.ScrollWheel ||
                 current.rawType==EventType.MouseDown || current.rawType==EventType.MouseUp ||
                 current.rawType==EventType.KeyDown || current.rawType==EventType.KeyUp);
            // Escape and the close button only set a flag. Closing happens after the layout area
            // has ended, so the layout calls for this event stay balanced.
            bool escapePressed=current!=null && current.type==EventType.KeyDown && current.keyCode==KeyCode.Escape;
            int previousDepth=GUI.depth;
            bool previousEnabled=GUI.enabled;
            GUI.depth=-32000;
            GUI.Box(new Rect(0f,0f,Screen.width,Screen.height),GUIContent.none,backdropStyle);
            float margin=Mathf.Clamp(Screen.width*0.018f,14f,28f);
            var rect=new Rect(margin,margin,Mathf.Max(320f,Screen.width-margin*2f),Mathf.Max(300f,Screen.height-margin*2f));
            GUI.Box(rect,GUIContent.none,panelStyle);
            GUILayout.BeginArea(new Rect(rect.x+22f,rect.y+14f,rect.width-44f,rect.height-28f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("ÇEVRİMİÇİ 4v4 LOBİSİ",titleStyle,GUILayout.Height(46f));
            if(GUILayout.Button("KAPAT  (Esc)",GUILayout.Width(132f),GUILayout.Height(38f))) escapePressed=true;
            GUILayout.EndHorizontal();
            lobbyScroll=GUILayout.BeginScrollView(lobbyScroll,false,true);
            var heroCatalog = BradazaHeroCatalogR31.Instance;
            var selectedCard = heroCatalog!=null ? heroCatalog.Find(heroId) : null;
            GUILayout.Label("SEÇİLİ KAHRAMAN   "+(selectedCard!=null?selectedCard.title+"  ·  "+selectedCard.id:heroId??"seçilmedi"),headingStyle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(teamStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Oda kodu",rowStyle,GUILayout.Width(90f));
            // Room codes are upper-cased as typed and limited to 12 characters.
            roomCode=GUILayout.TextField((roomCode??string.Empty).ToUpperInvariant(),12,GUILayout.Width(180f),GUILayout.Height(32f));
            // Host and join are available only with no ticket request in flight and no open
            // client.
            bool canEdit=!ticketBusy&&(client==null||client.IsClosed);GUI.enabled=canEdit;
            if(GUILayout.Button("ODA KUR",GUILayout.Width(145f),GUILayout.Height(34f))) StartHost();
            if(GUILayout.Button("ODA KODUYLA KATIL",GUILayout.Width(205f),GUILayout.Height(34f))) JoinRoom();
            GUI.enabled=previousEnabled;GUILayout.FlexibleSpace();
            var displayLobby=client!=null?client.Lobby:null;
            if(displayLobby!=null)
            {
                // Ready is disabled while a hero change awaits the server, and until the seat
                // shows the requested hero.
                GUI.enabled=client!=null&&client.CanSetReady&&pendingHeroSequence==0&&string.IsNullOrEmpty(pendingHeroId);
                bool ready=client!=null&&client.IsReady;
                string readyText=client!=null ? client.ReadyLabel.ToUpperInvariant() : "EŞİTLENİYOR";
                if(GUILayout.Button((ready?"✓  ":string.Empty)+readyText,GUILayout.Width(180f),GUILayout.Height(34f)))client?.ToggleReady();
                GUI.enabled=previousEnabled;
            }
            GUILayout.EndHorizontal();
            advancedOpen=GUILayout.Toggle(advancedOpen,advancedOpen?"▼  Gelişmiş bağlantı ayarları":"▶  Gelişmiş bağlantı ayarları",GUI.skin.button,GUILayout.Height(30f));
            if(advancedOpen)
            {
                GUILayout.Space(4f);GUILayout.BeginHorizontal();
                GUILayout.Label("Sunucu",rowStyle,GUILayout.Width(76f));host=GUILayout.TextField(host??string.Empty,96,GUILayout.MinWidth(190f),GUILayout.Height(28f));
                GUILayout.Label("Port",rowStyle,GUILayout.Width(44f));portText=GUILayout.TextField(portText??string.Empty,5,GUILayout.Width(80f),GUILayout.Height(28f));
                tls=GUILayout.Toggle(tls," TLS kullan",GUILayout.Width(105f),GUILayout.Height(28f));
                GUILayout.Label("Sertifika izi",rowStyle,GUILayout.Width(108f));certificateThumbprint=GUILayout.TextField(certificateThumbprint??string.Empty,96,GUILayout.MinWidth(180f),GUILayout.Height(28f));
                GUILayout.EndHorizontal();
                if(server!=null && !string.IsNullOrEmpty(radminHostAddress))
                    GUILayout.Label("Radmin VPN: Arkadaşların Sunucu alanına "+radminHostAddress+", Port alanına "+portText+" yazmalı ve aynı oda koduyla katılmalı.",readyStyle);
                else if(!tls)
                    GUILayout.Label("Radmin VPN kullanıyorsan oda sahibinin 26.x.x.x adresini yaz. Doğrudan internet için TLS ve TCP port yönlendirmesi gerekir.",warningStyle);
            }
            GUILayout.EndVertical();
            GUILayout.Space(7f);GUILayout.Label(status,smallStyle,GUILayout.MinHeight(34f));GUILayout.Space(4f);
            var lobby=displayLobby;
            if(lobby!=null)
            {
                GUILayout.Label("ODA  "+lobby.RoomCode+"       MAVİ  "+lobby.BlueScore+"  —  "+lobby.RedScore+"  KIRMIZI"+(lobby.StartsIn>0f?"       BAŞLANGIÇ  "+Mathf.CeilToInt(lobby.StartsIn)+" sn":string.Empty),headingStyle);
                GUILayout.Label(lobby.Notice,smallStyle);
                GUILayout.Space(6f);
                if(lobby.Phase==OnlinePhaseR76226.Waiting)
                    DrawHeroSelection(lobby);
                // Each team column takes half the remaining width, but never less than 430 pixels.
                float each=Mathf.Max(430f,(rect.width-82f)*0.5f);
                GUILayout.BeginHorizontal();
                DrawTeam(lobby,0,"MAVİ TAKIM",each); GUILayout.Space(12f); DrawTeam(lobby,1,"KIRMIZI TAKIM",each);
                GUILayout.EndHorizontal();
            }
            else { GUILayout.FlexibleSpace();GUILayout.Label("Bir oda kurduğunda veya odaya katıldığında takımlar burada görünecek.",headingStyle);GUILayout.FlexibleSpace(); }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            GUI.enabled=previousEnabled;GUI.depth=previousDepth;
            if(escapePressed) CloseLobbyFromUi();
            if(consumeCurrentEvent && current!=null && current.type!=EventType.Used) current.Use();
        }

        /// <summary>
        /// Draws the hero grid four buttons per row. Buttons work only while connected in the
        /// waiting phase, with the local seat connected and not a bot, and with no hero request
        /// awaiting its result. The seat's current hero is disabled. A sent choice stores its
        /// sequence and id so ProcessResult and Update can settle it.
        /// </summary>
        private void DrawHeroSelection(OnlineLobbyR76226 lobby)
        {
            var catalog=BradazaHeroCatalogR31.Instance;
            if(catalog==null || catalog.cards==null || catalog.cards.Length==0) return;
            var localSeat=lobby!=null ? lobby.Find(localPlayerId) : null;
            bool previousEnabled=GUI.enabled;
            bool connected=client!=null&&client.Connected&&lobby.Phase==OnlinePhaseR76226.Waiting&&localSeat!=null&&localSeat.Connected&&!localSeat.Bot&&pendingHeroSequence==0;
            GUILayout.BeginVertical(teamStyle);
            GUILayout.Label("KAHRAMAN SEÇ  ·  Seçim sunucu onayından sonra uygulanır ve hazır durumu kaldırılır.",headingStyle);
            int visibleInRow=0;
            for(int index=0;index<catalog.cards.Length;index++)
            {
                var card=catalog.cards[index];
                if(card==null||string.IsNullOrEmpty(card.id))continue;
                if(visibleInRow==0)GUILayout.BeginHorizontal();
                bool selected=localSeat!=null&&string.Equals(localSeat.HeroId,card.id,StringComparison.Ordinal);
                bool pending=string.Equals(pendingHeroId,card.id,StringComparison.Ordinal);
                GUI.enabled=previousEnabled&&connected&&!selected;
                if(GUILayout.Button((selected?"✓  ":pending?"…  ":string.Empty)+(string.IsNullOrWhiteSpace(card.title)?card.id:card.title),GUILayout.MinWidth(150f),GUILayout.Height(32f)))
                {
                    int sequence=client!=null?client.SelectHero(card.id):0;
                    if(sequence>0){pendingHeroSequence=sequence;pendingHeroId=card.id;status="Kahraman seçimi sunucuya gönderildi.";}
                    else status="Kahraman seçimi gönderilemedi.";
                }
                visibleInRow++;
                if(visibleInRow==4){GUILayout.EndHorizontal();visibleInRow=0;}
            }
            if(visibleInRow!=0)
            {
                while(visibleInRow++<4)GUILayout.Space(150f);
                GUILayout.EndHorizontal();
            }
            GUI.enabled=previousEnabled;
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }
        /// <summary>
        /// Draws the four slots of one team, with a placeholder for empty slots. The portrait key's
        /// card is preferred over the hero's own card. The state label checks bot, then
        /// disconnected, then loading progress during Loading or later, then ready.
        /// </summary>
        private void DrawTeam(OnlineLobbyR76226 lobby,int team,string title,float width)
        {
            GUILayout.BeginVertical(teamStyle,GUILayout.Width(width),GUILayout.MinHeight(340f)); GUILayout.Label(title,headingStyle,GUILayout.Height(30f));
            var seats=lobby.Seats??new OnlineLobbySeatR76226[0];
            for(int slot=0;slot<4;slot++)
            {
                var seat=seats.FirstOrDefault(value=>value!=null&&value.Team==team&&value.Slot==slot);
                GUILayout.BeginHorizontal(playerStyle,GUILayout.Height(64f));
                if(seat==null)
                {
                    GUI.Box(GUILayoutUtility.GetRect(50f,50f,GUILayout.Width(50f),GUILayout.Height(50f)),"?",headingStyle);
                    GUILayout.BeginVertical();GUILayout.Label((slot+1)+".  Boş koltuk",rowStyle);GUILayout.Label("Oyuncu bekleniyor",smallStyle);GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();GUILayout.Label("BEKLİYOR",waitingStyle,GUILayout.Width(86f));GUILayout.EndHorizontal();GUILayout.Space(5f);
                    continue;
                }
                var registry=BradazaHeroCatalogR31.Instance;
                var selectedCard=registry!=null?registry.Find(seat.HeroId):null;
                var portraitCard=registry!=null&&!string.IsNullOrEmpty(seat.PortraitKey)?registry.Find(seat.PortraitKey):selectedCard;
                DrawPortrait(GUILayoutUtility.GetRect(50f,50f,GUILayout.Width(50f),GUILayout.Height(50f)),portraitCard!=null?portraitCard.portrait:selectedCard!=null?selectedCard.portrait:null);
                GUILayout.BeginVertical();
                GUILayout.Label((slot+1)+".  "+(seat.Username??"Oyuncu"),rowStyle);
                string hero=!string.IsNullOrWhiteSpace(seat.HeroName)?seat.HeroName:selectedCard!=null?selectedCard.title:seat.HeroId;
                GUILayout.Label((hero??"Kahraman seçilmedi")+(!string.IsNullOrEmpty(seat.HeroId)?"  ·  "+seat.HeroId:string.Empty),smallStyle);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                string state=seat.Bot?"BOT":!seat.Connected?"KOPTU":lobby.Phase>=OnlinePhaseR76226.Loading?(seat.Loaded?"YÜKLENDİ":"YÜKLENİYOR"):seat.Ready?"HAZIR":"BEKLİYOR";
                var style=(seat.Bot||seat.Ready||seat.Loaded)?readyStyle:seat.Connected?waitingStyle:disconnectedStyle;
                GUILayout.Label(state,style,GUILayout.Width(86f));GUILayout.EndHorizontal();GUILayout.Space(5f);
            }
            GUILayout.EndVertical();
        }
        /// <summary>
        /// Draws a sprite that may sit inside an atlas by dividing its texture rect by the texture
        /// size. Example: a 64 by 64 rect at (128,0) in a 256 by 256 texture gives UVs (0.5, 0,
        /// 0.25, 0.25).
        /// </summary>
        private static void DrawPortrait(Rect rect,Sprite sprite)
        {
            GUI.Box(rect,GUIContent.none);if(sprite==null||sprite.texture==null)return;
            var r=sprite.textureRect;var uv=new Rect(r.x/sprite.texture.width,r.y/sprite.texture.height,r.width/sprite.texture.width,r.height/sprite.texture.height);
            GUI.DrawTextureWithTexCoords(new Rect(rect.x+2f,rect.y+2f,rect.width-4f,rect.height-4f),sprite.texture,uv,true);
        }
        /// <summary>
        /// Styles are built once, on the first OnGUI call, since GUI.skin is only usable inside
        /// OnGUI; panelStyle marks that this has happened.
        /// </summary>
        private void EnsureStyles()
        {
            if(panelStyle!=null)return;
            backdropTexture=SolidTexture(new Color(0.006f,0.014f,0.021f,1f));
            panelTexture=SolidTexture(new Color(0.018f,0.045f,0.055f,1f));
            teamTexture=SolidTexture(new Color(0.025f,0.075f,0.085f,0.98f));
            playerTexture=SolidTexture(new Color(0.035f,0.105f,0.115f,0.98f));
            backdropStyle=new GUIStyle(GUI.skin.box);backdropStyle.normal.background=backdropTexture;
            panelStyle=new GUIStyle(GUI.skin.box){padding=new RectOffset(12,12,10,10)};panelStyle.normal.background=panelTexture;
            teamStyle=new GUIStyle(GUI.skin.box){padding=new RectOffset(12,12,10,10)};teamStyle.normal.background=teamTexture;
            playerStyle=new GUIStyle(GUI.skin.box){padding=new RectOffset(7,7,6,6)};playerStyle.normal.background=playerTexture;
            titleStyle=new GUIStyle(GUI.skin.label){fontSize=28,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(.28f,.9f,1f)}};
            headingStyle=new GUIStyle(GUI.skin.label){fontSize=18,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(.90f,.96f,1f)}};
            rowStyle=new GUIStyle(GUI.skin.label){fontSize=15,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=Color.white}};
            smallStyle=new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(.82f,.88f,.92f)}};
            warningStyle=new GUIStyle(smallStyle){normal={textColor=new Color(1f,.72f,.25f)}};
            readyStyle=new GUIStyle(rowStyle){alignment=TextAnchor.MiddleCenter,normal={textColor=new Color(.35f,1f,.58f)}};
            waitingStyle=new GUIStyle(rowStyle){alignment=TextAnchor.MiddleCenter,normal={textColor=new Color(1f,.82f,.34f)}};
            disconnectedStyle=new GUIStyle(rowStyle){alignment=TextAnchor.MiddleCenter,normal={textColor=new Color(1f,.38f,.34f)}};
        }
        /// <summary>
        /// Makes a 1 by 1 texture that is not saved with scenes, uploads it, and frees its CPU
        /// copy.
        /// </summary>
        private static Texture2D SolidTexture(Color color)
        {
            var texture=new Texture2D(1,1,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave};texture.SetPixel(0,0,color);texture.Apply(false,true);return texture;
        }
        /// <summary>
        /// Style textures are created outside assets and marked not to be saved, so they are
        /// destroyed here explicitly.
        /// </summary>
        private void DestroyStyleTextures()
        {
            if(backdropTexture!=null)Destroy(backdropTexture);if(panelTexture!=null)Destroy(panelTexture);if(teamTexture!=null)Destroy(teamTexture);if(playerTexture!=null)Destroy(playerTexture);
            backdropTexture=panelTexture=teamTexture=playerTexture=null;
        }
    }
}
