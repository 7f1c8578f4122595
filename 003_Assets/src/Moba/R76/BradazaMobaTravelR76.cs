/*
 * Adds a MOBA-style map to the open-world scene while the hero is there, and removes it again. A
 * persistent singleton polls the active scene each frame and rebinds the hero every half second.
 * It shows an overlay travel button only when the account and hero are ready, and it also enters
 * the map on its own once, after a queued main-menu entry reaches the world scene. Enter
 * instantiates the map prefab at a far-off origin inside the hero's scene, saves a return point,
 * hides world radar UI, teleports the hero and attaches camera, fog, atmosphere and match
 * components. Leave unwinds all of this and can put off the trip back until the hero respawns. A
 * side panel draws landmark markers, a fog mask, the hero arrow and fog-filtered actor dots.
 */
using System.Collections.Generic;
using Bradaza.CameraSystem;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using Bradaza.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;

namespace Bradaza.Moba.R76
{
    /// <summary>Adds the map to the existing open world without creating another hero or scene flow.</summary>
    [DefaultExecutionOrder(3200), DisallowMultipleComponent]
    public sealed class BradazaMobaTravelR76 : MonoBehaviour
    {
        /// <summary>
        /// Resources path that Enter loads; if no prefab exists there, Enter raises a setup message
        /// and the hero stays in the open world.
        /// </summary>
        public const string ResourcePath = "BradazaMobaR76/MobaMapR76";
        /// <summary>
        /// Spawn position of the map prefab. Update also treats a living hero more than 20 units
        /// below this height (y below 80) as having left the map.
        /// </summary>
        public static readonly Vector3 MapOrigin = new Vector3(6000f, 100f, 6000f);
        /// <summary>
        /// The single live component. Awake destroys later duplicates, and OnDestroy clears this
        /// only when it still points at the destroyed object.
        /// </summary>
        private static BradazaMobaTravelR76 instance;

        /// <summary>
        /// Hero bound by ResolvePlayer. The next three fields are components taken from the same
        /// object and are cleared together by UnbindPlayer.
        /// </summary>
        private PlayerMotor player;
        private Combatant actor;
        private HeroRosterController roster;
        private AbilityController abilities;
        /// <summary>
        /// Map component of the spawned prefab. Non-null means the hero is exploring, and most of
        /// Update's map work runs only then.
        /// </summary>
        private BradazaMobaMapR76 map;
        private GameObject mapObject;
        /// <summary>
        /// Added to mapObject by Enter, and shut down and nulled by Leave before the object is
        /// destroyed.
        /// </summary>
        private BradazaMobaCameraR762 mapCamera;
        private BradazaMobaFogR762 fogOfWar;
        private BradazaMobaAtmosphereR762 atmosphere;
        private BradazaMobaMatchR765 practiceMatch;
        /// <summary>
        /// Handle of the scene the hero was in on entry. Leave teleports back only while the hero
        /// is still in this scene, and the scene callbacks compare against it.
        /// </summary>
        private SceneHandle worldHandle;
        private Vector3 returnPoint;
        private Quaternion returnRotation;
        /// <summary>
        /// Set by Enter and cleared by Leave, except that it stays true after leaving when the trip
        /// back waits for a respawn (returnAfterRespawn).
        /// </summary>
        private bool haveReturnPoint;
        private bool returnAfterRespawn;
        /// <summary>
        /// True while Enter or a restart runs. It blocks CanTravel, RestartPracticeR768 and the
        /// static leave calls during that time.
        /// </summary>
        private bool changingMap;
        private bool quitting;
        /// <summary>
        /// Queued main-menu entry. QueueMainMenuEntryR761 sets it, ValidateMainMenuEntry advances
        /// or drops it as scenes change, and Update uses it up by entering the map.
        /// </summary>
        private bool pendingMainMenuEntry;
        private bool pendingReachedWorld;
        private SceneHandle pendingMenuHandle;
        private SceneHandle pendingWorldHandle;
        /// <summary>
        /// Earliest frame for the automatic entry, set two frames after the world scene is first
        /// seen as active.
        /// </summary>
        private int pendingReadyFrame;
        private string pendingAccountId;
        /// <summary>
        /// Unscaled time of the next ResolvePlayer scan. ActiveSceneChanged sets it to zero so the
        /// next Update rescans at once.
        /// </summary>
        private float nextPlayerLookup;
        /// <summary>
        /// Visual transform enlarged on entry, plus its scale before that, so RestoreHeroScaleR769
        /// can put it back.
        /// </summary>
        private Transform scaledHeroVisualR769;
        private Vector3 previousHeroScaleR769;
        private Canvas canvas;
        private Button travelButton;
        private Text buttonText;
        private GameObject mapPanel;
        private RectTransform minimapRect;
        private RectTransform playerDot;
        private RawImage mapImage;
        private RawImage minimapFog;
        private Transform markerRoot;
        private Font font;
        /// <summary>
        /// Unscaled time of the next scan for new actor dots; scans run at most every 0.35 seconds.
        /// </summary>
        private float nextDotScan;
        private Text cameraHint;
        private Texture2D arrowTexture;
        private Sprite arrowSprite;

        public static bool IsExploringR76 => instance != null && instance.map != null;
        public static bool HasPendingMainMenuEntryR761 => instance != null && instance.pendingMainMenuEntry;

        /// <summary>
        /// Clears the static reference when the subsystem registers, so a stale component from an
        /// earlier play session is not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => instance = null;

        /// <summary>
        /// Runs after the first scene load and is also called from QueueMainMenuEntryR761. It
        /// reuses any existing component, inactive ones included, or else creates a new root whose
        /// Awake marks it as persistent.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (instance != null) return;
            instance = FindAnyObjectByType<BradazaMobaTravelR76>(FindObjectsInactive.Include);
            if (instance != null) return;
            GameObject root = new GameObject("Bradaza_R76_4v4_Harita_Gecisi");
            root.AddComponent<BradazaMobaTravelR76>();
        }

        /// <summary>Marks the hero entering from the main menu.</summary>
        public static bool QueueMainMenuEntryR761(SceneHandle menuSceneHandle)
        {
            // The entry is accepted only while playing, when the active scene is the main menu
            // with exactly the given handle and an authenticated account has a non-empty id. It is
            // refused while an entry is already pending, or when the component is disabled or
            // quitting.
            if (!Application.isPlaying) return false;
            Scene active = SceneManager.GetActiveScene();
            Bradaza.Account.BradazaAccountRuntimeR33 account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            if (!active.IsValid() || active.name != "Bradaza_MainMenu" || active.handle != menuSceneHandle ||
                account == null || !account.IsAuthenticated || string.IsNullOrEmpty(account.AccountId)) return false;
            Bootstrap();
            if (instance == null || !instance.isActiveAndEnabled || instance.quitting || instance.pendingMainMenuEntry) return false;
            instance.pendingMainMenuEntry = true;
            instance.pendingReachedWorld = false;
            instance.pendingMenuHandle = menuSceneHandle;
            instance.pendingWorldHandle = default;
            instance.pendingReadyFrame = 0;
            // The account id is stored so ValidateMainMenuEntry can drop the entry if a different
            // account, or none, is signed in later.
            instance.pendingAccountId = account.AccountId;
            BradazaMobaHeroRulesR763.BeginSelection();
            return true;
        }

        /// <summary>
        /// Cancels a queued entry from outside the class. Through ClearMainMenuEntry it also
        /// cancels hero selection.
        /// </summary>
        public static void CancelMainMenuEntryR761()
        {
            if (instance != null) instance.ClearMainMenuEntry();
        }

        /// <summary>
        /// Resets every pending field. It calls CancelSelection even when nothing was pending,
        /// which happens from TravelPressed and OnDisable.
        /// </summary>
        private void ClearMainMenuEntry()
        {
            pendingMainMenuEntry = pendingReachedWorld = false;
            pendingMenuHandle = pendingWorldHandle = default;
            pendingReadyFrame = 0;
            pendingAccountId = null;
            BradazaMobaHeroRulesR763.CancelSelection();
        }

        /// <summary>
        /// Small state machine. From the menu handle M, the first active world scene records its
        /// handle W and a ready frame two frames on. Returning to the world with a handle other
        /// than W, or any other scene becoming active, drops the entry; so does the menu becoming
        /// active again after the world was reached. An invalid active scene leaves the entry as it
        /// is.
        /// </summary>
        private void ValidateMainMenuEntry(Scene active)
        {
            if (!pendingMainMenuEntry) return;
            var account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            if (account == null || !account.IsAuthenticated || !string.Equals(account.AccountId, pendingAccountId, StringComparison.Ordinal))
            {
                ClearMainMenuEntry();
                return;
            }
            if (!active.IsValid()) return;
            if (active.name == "Bradaza_LargeWorld_R26_AcikDunya 1")
            {
                if (!pendingReachedWorld)
                {
                    pendingReachedWorld = true;
                    pendingWorldHandle = active.handle;
                    pendingReadyFrame = Time.frameCount + 2;
                }
                else if (active.handle != pendingWorldHandle) ClearMainMenuEntry();
                return;
            }
            if (pendingReachedWorld || active.name != "Bradaza_MainMenu" || active.handle != pendingMenuHandle) ClearMainMenuEntry();
        }

        /// <summary>
        /// A second copy removes its whole GameObject, so only the first instance handles scene
        /// events.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            // Persists across scene loads so it can watch the move from the menu to the world
            // scene.
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Scene callbacks are paired with the unsubscriptions in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.activeSceneChanged += ActiveSceneChanged;
            SceneManager.sceneUnloaded += SceneUnloaded;
        }

        /// <summary>
        /// Per-frame driver: checks the pending entry, binds the hero, gates the UI and the
        /// automatic entry, and while on the map enforces bounds and refreshes the minimap.
        /// </summary>
        private void Update()
        {
            // A duplicate can still tick until its Destroy takes effect; only the registered
            // instance does any work.
            if (instance != this) return;
            Scene active = SceneManager.GetActiveScene();
            ValidateMainMenuEntry(active);
            bool open = active.IsValid() && active.name == "Bradaza_LargeWorld_R26_AcikDunya 1";
            // Outside the world scene, any open map or held return point is closed with the hero
            // restored, and the overlay is hidden.
            if (!open)
            {
                if (mapObject != null || haveReturnPoint) Leave(restorePlayer: true, afterDeath: false);
                if (canvas != null) canvas.enabled = false;
                return;
            }
            // The bound hero was destroyed while the map or a return point was held, so the map is
            // closed without a teleport.
            if (player == null && (mapObject != null || haveReturnPoint))
                Leave(restorePlayer: false, afterDeath: false);
            if (Time.unscaledTime >= nextPlayerLookup)
            {
                nextPlayerLookup = Time.unscaledTime + 0.5f;
                ResolvePlayer(active);
            }
            // The overlay stays hidden until a hero with a Combatant and a HeroRosterController
            // has been found.
            if (player == null || actor == null || roster == null)
            {
                if (canvas != null) canvas.enabled = false;
                return;
            }
            // The interface is built lazily, once, the first time a full hero is bound.
            if (canvas == null) BuildInterface();
            var account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            // Mobility needs an authenticated account whose scene profile is ready. Losing it
            // while on the map forces a return to the saved point.
            bool canUseMobility = account != null && account.IsAuthenticated && account.IsSceneProfileReadyR37;
            bool heroReady = roster.CurrentHero != null && HeroSelectionScreen.ActiveScreen == null;
            canvas.enabled = canUseMobility && heroReady;
            if (!canUseMobility && mapObject != null) Leave(restorePlayer: true, afterDeath: false);
            if (travelButton != null)
            {
                // The travel button is hidden while exploring, and it is clickable only when every
                // CanTravel condition also holds.
                travelButton.gameObject.SetActive(map == null);
                travelButton.interactable = map == null && canUseMobility && heroReady && CanTravel();
            }
            // The automatic entry fires only in the same world scene that was recorded, after the
            // ready frame and with the same readiness checks as the button. The entry is cleared
            // first, so it fires once.
            if (pendingMainMenuEntry && pendingReachedWorld && active.handle == pendingWorldHandle && Time.frameCount >= pendingReadyFrame &&
                canUseMobility && heroReady && CanTravel())
            {
                ClearMainMenuEntry();
                if (map == null) TravelPressed();
            }
            // The map object vanished while a return point was held and no respawn is awaited, so
            // the hero is brought back and told so.
            if (haveReturnPoint && !returnAfterRespawn && (mapObject == null || map == null))
            {
                Leave(restorePlayer: true, afterDeath: false);
                GameSignals.RaiseMessage("Harita kapandı; açık dünyaya döndün.");
                return;
            }
            if (map == null) return;
            // Bounds check: a living hero below y = 80, or outside the map by the 6-unit margin
            // passed to Contains, is put back 1.2 units above the blue entry, facing 45 degrees.
            if (actor.IsAlive && (player.transform.position.y < MapOrigin.y - 20f || !map.Contains(player.transform.position, 6f)))
            {
                Teleport(map.BlueEntryPoint + Vector3.up * 1.2f, Quaternion.Euler(0f, 45f, 0f));
                GameSignals.RaiseMessage("Harita sınırına ulaştın; mavi üsse döndün.");
            }
            UpdatePlayerDot();
            UpdateMinimapVision();
            UpdateActorDots();
            if (cameraHint != null && mapCamera != null) cameraHint.text = mapCamera.FollowingR763 ? "TAKİP · Y: serbest" : "SERBEST · Boşluk: kahraman";
        }

        /// <summary>
        /// Runs after the frame's Update calls and turns the recorded radar canvases off again
        /// while exploring, so a canvas re-enabled during Update stays hidden.
        /// </summary>
        private void LateUpdate()
        {
            if (map == null) return;
            foreach (SavedCanvas record in hiddenCanvases) if (record.canvas != null) record.canvas.enabled = false;
        }

        /// <summary>
        /// Keeps the current hero while it still lives in the given scene. Otherwise it takes the
        /// first PlayerMotor found in that scene, or none.
        /// </summary>
        private void ResolvePlayer(Scene world)
        {
            if (player != null && player.gameObject.scene.handle == world.handle) return;
            PlayerMotor found = null;
            foreach (PlayerMotor candidate in FindObjectsByType<PlayerMotor>())
                if (candidate != null && candidate.gameObject.scene.handle == world.handle) { found = candidate; break; }
            // Same result as before, including both being null, so no rebinding happens.
            if (found == player) return;
            // A different hero means the old return data no longer applies, so the map is closed
            // without a teleport before the event handlers move to the new Combatant.
            if (mapObject != null || haveReturnPoint) Leave(false, false);
            UnbindPlayer();
            player = found;
            actor = player != null ? player.GetComponent<Combatant>() : null;
            roster = player != null ? player.GetComponent<HeroRosterController>() : null;
            abilities = player != null ? player.GetComponent<AbilityController>() : null;
            if (actor != null)
            {
                actor.Died += PlayerDied;
                actor.Respawned += PlayerRespawned;
            }
        }

        /// <summary>
        /// Travel is refused during a transition, while the hero is dead, unable to act, rooted,
        /// casting, targeting or mounted, while the game is paused, while the selection screen is
        /// open, or while the hero's CharacterController or motor is disabled.
        /// </summary>
        private bool CanTravel()
        {
            if (changingMap || player == null || actor == null || !actor.IsAlive || !actor.CanAct || actor.IsRooted || Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen != null)
                return false;
            CharacterController controller = player.GetComponent<CharacterController>();
            if (controller == null || !controller.enabled || !player.enabled) return false;
            if (abilities != null && (abilities.IsCasting || abilities.IsTargeting)) return false;
            // These components are optional; when one is absent it adds no restriction.
            Bradaza.Core.IBradazaHeroAbilitiesR31 r31 = player.GetComponent<Bradaza.Core.IBradazaHeroAbilitiesR31>();
            if (r31 != null && (r31.CastingR31 || r31.TargetingR31)) return false;
            Bradaza.EagleMount.R57.BradazaEagleMountR57 mount = player.GetComponent<Bradaza.EagleMount.R57.BradazaEagleMountR57>();
            return mount == null || !mount.IsMounted;
        }

        /// <summary>
        /// Toggles the map: on the map it leaves and restores the hero, otherwise it enters. Any
        /// queued menu entry is cleared either way.
        /// </summary>
        private void TravelPressed()
        {
            if (!CanTravel()) return;
            Bradaza.Account.BradazaAccountRuntimeR33 account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            if (account == null || !account.IsAuthenticated || !account.IsSceneProfileReadyR37 || roster == null || roster.CurrentHero == null) return;
            ClearMainMenuEntry();
            if (map != null) { Leave(true, false); GameSignals.RaiseMessage("Açık dünyaya döndün."); return; }
            // Entry is blocked while a boss arena object exists by name, while the hero stands
            // near a known boss area, or while a boss encounter is loading or running.
            if (GameObject.Find("R64_Orumcek_Ini_Arazisi") != null || GameObject.Find("R73_Krater_Arazisi") != null ||
                InKnownBossMap(player.transform.position) || EncounterIsBusy())
            { GameSignals.RaiseMessage("Önce bulunduğun boss haritasından açık dünyaya dön."); return; }
            Enter();
        }

        /// <summary>
        /// Strict squared-distance tests: 16900 is 130 squared and 22500 is 150 squared. A point
        /// exactly 130 units from the first centre is therefore outside.
        /// </summary>
        private static bool InKnownBossMap(Vector3 point) =>
            (point - new Vector3(1220f, 220f, 1210f)).sqrMagnitude < 16900f ||
            (point - new Vector3(2200f, 380f, 2180f)).sqrMagnitude < 22500f;

        /// <summary>
        /// Matches by full type name as a string, so these encounter types are not referenced
        /// directly.
        /// </summary>
        private static bool IsEncounter(Behaviour component)
        {
            string type = component != null ? component.GetType().FullName : null;
            return type == "Bradaza.BossMaps.R64.BradazaSpiderBossMapR64" ||
                   type == "Bradaza.BossMaps.R73.BradazaRedDragonBossMapR73";
        }

        /// <summary>
        /// Scans the active MonoBehaviours and reads non-public instance bool fields named loading
        /// or running by reflection. A missing field, or one that is not a bool, counts as not
        /// busy.
        /// </summary>
        private static bool EncounterIsBusy()
        {
            foreach (MonoBehaviour component in FindObjectsByType<MonoBehaviour>())
            {
                if (!IsEncounter(component)) continue;
                string[] flags = { "loading", "running" };
                foreach (string flag in flags)
                {
                    var field = component.GetType().GetField(flag, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(component)) return true;
                }
            }
            return false;
        }

        public static void CenterPracticePlayerR768()
        {
            if (instance != null && instance.mapCamera != null) instance.mapCamera.CenterOnHeroR763();
        }

        /// <summary>
        /// A dead hero gets afterDeath = true, so the trip back waits until the respawn.
        /// </summary>
        public static void LeavePracticeR768()
        {
            if (instance == null || instance.changingMap) return;
            bool resumeWorld = instance.actor != null && !instance.actor.IsAlive;
            instance.Leave(true, resumeWorld);
        }

        /// <summary>Ends the current online match and returns to the main menu.</summary>
        public static void LeavePracticeToMainMenuR76228()
        {
            // The online match is left first, even when no travel component exists or a transition
            // is in progress.
            BradazaOnlineEntryAdapterR76226.LeaveCurrentMatchR76228();
            if (instance == null || instance.changingMap) return;
            instance.Leave(true, false);
            instance.StartCoroutine(instance.LoadMainMenuR76228());
        }

        /// <summary>
        /// Clicks are suppressed, time is unpaused and the cursor is freed before waiting one
        /// frame. Then it checks that the menu scene is in the build list before loading it as a
        /// single scene.
        /// </summary>
        private System.Collections.IEnumerator LoadMainMenuR76228()
        {
            BradazaPointerUtility.SuppressClicks(); Time.timeScale = 1f;
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            yield return null;
            const string path = "Assets/_Game/Scenes/Bradaza_MainMenu.unity";
            if (!Application.CanStreamedLevelBeLoaded(path))
            {
                GameSignals.RaiseMessage("Ana menü sahnesi build listesinde yok.");
                yield break;
            }
            yield return SceneManager.LoadSceneAsync(path, LoadSceneMode.Single);
        }

        /// <summary>
        /// A restart is allowed only while on the map, outside a transition, and with a living
        /// hero.
        /// </summary>
        public static void RestartPracticeR768()
        {
            if (instance == null || instance.map == null || instance.changingMap || instance.actor == null || !instance.actor.IsAlive) return;
            instance.StartCoroutine(instance.RestartRoutineR768());
        }

        /// <summary>
        /// Captures lane and difficulty from the current practice settings, defaulting to lane 1
        /// and Normal. It leaves with changingMap set, so the other entry points stay blocked
        /// during the one-frame gap.
        /// </summary>
        private System.Collections.IEnumerator RestartRoutineR768()
        {
            BradazaMobaPracticeR768 settings = map != null ? map.GetComponent<BradazaMobaPracticeR768>() : null;
            int lane = settings != null ? settings.PlayerLane : 1;
            BradazaMobaDifficultyR768 difficulty = (BradazaMobaDifficultyR768)(settings != null ? (int)settings.Difficulty : (int)BradazaMobaDifficultyR768.Normal);
            changingMap = true;
            Leave(restorePlayer: true, afterDeath: false);
            // Waiting one frame lets the deferred Destroy of the old map finish before a new copy
            // is spawned.
            yield return null;
            // The hero died or vanished during the wait, so the restart is abandoned and the flag
            // cleared here, because Enter will not run.
            if (player == null || actor == null || !actor.IsAlive) { changingMap = false; yield break; }
            Enter();
            BradazaMobaPracticeR768 freshSettings = map != null ? map.GetComponent<BradazaMobaPracticeR768>() : null;
            // Settings are applied to the new map's component only after Enter succeeded, and then
            // the practice begins.
            if (freshSettings != null) { freshSettings.PlayerLane = lane; freshSettings.Difficulty = difficulty; freshSettings.Begin(); }
        }

        /// <summary>
        /// The early returns happen before any state is saved. Every exception after the prefab is
        /// spawned lands in the catch, which undoes everything through Leave, and the finally
        /// always clears changingMap.
        /// </summary>
        private void Enter()
        {
            changingMap = true;
            try
            {
                if (!BradazaMobaFogR762.IntegrationReady)
                {
                    GameSignals.RaiseMessage("Savaş sisi kurulumu gerekli. Play'i durdur: Bradaza / Haritalar / 4v4 Üç Yol Vadisi / R76.2 Savaş sisi bağlantılarını kur.");
                    return;
                }
                GameObject prefab = Resources.Load<GameObject>(ResourcePath);
                if (prefab == null)
                {
                    GameSignals.RaiseMessage("Harita henüz kurulmadı. Bradaza / Haritalar / 4v4 Üç Yol Vadisi / Kur veya güncelle menüsünü kullan.");
                    return;
                }
                mapObject = Instantiate(prefab, MapOrigin, Quaternion.identity);
                mapObject.name = "R76_Uc_Koridor_Orman_Haritasi";
                // Moving the map into the hero's scene ties it to that scene's lifetime and handle
                // checks.
                SceneManager.MoveGameObjectToScene(mapObject, player.gameObject.scene);
                Bradaza.Flight.R70.BradazaFlightClearanceR70.InvalidateR76209();
                map = mapObject.GetComponent<BradazaMobaMapR76>();
                string reason = "Harita bilgisi bulunamadı.";
                // The default reason is shown when the prefab has no map component.
                if (map == null || !map.ValidateMap(out reason))
                {
                    GameSignals.RaiseMessage(reason);
                    Destroy(mapObject); mapObject = null; map = null;
                    return;
                }
                Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.RegisterTreeHierarchy(mapObject);
                // The return point is saved before the arena scope and the teleport use it.
                returnPoint = player.transform.position;
                returnRotation = player.transform.rotation;
                worldHandle = player.gameObject.scene.handle;
                haveReturnPoint = true;
                returnAfterRespawn = false;
                // The arena scope gets an inside test (Contains with an 8-unit margin) and a
                // filter that admits the hero and the map's own unit, bot, summon and hero types.
                BradazaArenaScopeR76213.Enter(this, player.gameObject.scene, returnPoint,
                    p => map != null && map.Contains(p, 8f),
                    body => body == actor || body.GetComponentInParent<BradazaMobaUnitR765>() != null ||
                            body.GetComponentInParent<BradazaMobaPowerUnitR7619>() != null ||
                            body.GetComponentInParent<BradazaMobaHeroBotR768>() != null ||
                            body.GetComponentInParent<Bradaza.Heroes.R31.BradazaHeroSummonR31>() != null ||
                            body.GetComponentInParent<Bradaza.Heroes.R31.BradazaHeroPlayerR31>() != null);
                // Matching camps inside the arena are deactivated first, because Destroy only
                // takes effect at the end of the frame.
                foreach (Bradaza.Characters.R27.BradazaCampOwnershipR46 camp in FindObjectsByType<Bradaza.Characters.R27.BradazaCampOwnershipR46>(FindObjectsInactive.Include))
                    if (camp != null && camp.name == "R46_Goblin_Baskini" &&
                        BradazaArenaScopeR76213.InArena(camp.gameObject.scene, camp.transform.position))
                    { camp.gameObject.SetActive(false); Destroy(camp.gameObject); }
                foreach (Bradaza.Characters.R27.BradazaCharacterNpcR27 npc in FindObjectsByType<Bradaza.Characters.R27.BradazaCharacterNpcR27>())
                    if (npc != null && BradazaArenaScopeR76213.ForeignWorldGoblin(npc.GetComponent<Combatant>(), npc.CharacterId))
                    { npc.gameObject.SetActive(false); Destroy(npc.gameObject); }
                // World radar UI and encounter behaviours are turned off before the hero moves;
                // RestoreWorldPresentation turns them back on in Leave.
                SuspendWorldPresentation();
                // Pending transform changes from spawning are flushed to physics before the hero
                // is placed.
                Physics.SyncTransforms();
                Teleport(map.BlueEntryPoint + Vector3.up * 1.2f, Quaternion.Euler(0f, 45f, 0f));
                mapCamera = mapObject.AddComponent<BradazaMobaCameraR762>();
                // Each failed initialisation throws, so the catch rolls the entry back.
                if (!mapCamera.Initialize(map, player)) throw new System.InvalidOperationException("4v4 kamerası mevcut oyun kamerasına bağlanamadı.");
                fogOfWar = mapObject.AddComponent<BradazaMobaFogR762>();
                if (!fogOfWar.Initialize(map, player)) throw new System.InvalidOperationException(fogOfWar.FailureReason ?? "Savaş sisi kurulumu tamamlanamadı.");
                atmosphere = mapObject.AddComponent<BradazaMobaAtmosphereR762>();
                atmosphere.Initialize(player.gameObject.scene);
                // The hero selection is locked with this component as owner, and Leave releases
                // it.
                if (!BradazaMobaHeroRulesR763.Lock(this, roster)) throw new System.InvalidOperationException("4v4 kahraman seçimi sabitlenemedi.");
                practiceMatch = map.GetComponent<BradazaMobaMatchR765>();
                if (practiceMatch == null) throw new System.InvalidOperationException("R76.5 maç bileşeni haritada yok.");
                practiceMatch.Initialize(map, actor);
                ScaleHeroR769();
                PopulateMapPanel();
                mapPanel.SetActive(true);
                if (travelButton != null) travelButton.gameObject.SetActive(false);
                GameSignals.RaiseMessage("Üç Yol Vadisi: Q/E veya orta fare: kamerayı döndür · Tekerlek: yakınlaştır · Y: serbest kamera · Boşluk: kahramana dön.");
            }
            catch (System.Exception exception)
            {
                Leave(true, false);
                Debug.LogError("[BRADAZA R76] Harita açılamadı: " + exception.Message, this);
                GameSignals.RaiseMessage("Harita açılamadı. Console'daki R76 mesajını kontrol et.");
            }
            finally { changingMap = false; }
        }

        /// <summary>
        /// Records the current enabled state of the world radar canvas in the entry scene, and of
        /// every radar-contact or encounter behaviour, inactive objects included, then disables
        /// them.
        /// </summary>
        private void SuspendWorldPresentation()
        {
            foreach (Canvas findCanvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include))
                if (findCanvas != null && findCanvas.gameObject.name == "Bradaza_Round_World_Radar_R24" && findCanvas.gameObject.scene.handle == worldHandle)
                {
                    hiddenCanvases.Add(new SavedCanvas { canvas = findCanvas, enabled = findCanvas.enabled });
                    findCanvas.enabled = false;
                }
            foreach (MonoBehaviour component in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include))
                if (component != null && (component is BradazaRadarContactsR47 || IsEncounter(component)))
                {
                    suspended.Add(new SavedBehaviour { component = component, enabled = component.enabled });
                    component.enabled = false;
                }
        }

        /// <summary>
        /// Puts back each recorded enabled state, skipping destroyed objects, and empties both
        /// lists so a later entry starts fresh.
        /// </summary>
        private void RestoreWorldPresentation()
        {
            foreach (SavedBehaviour record in suspended) if (record.component != null) record.component.enabled = record.enabled;
            suspended.Clear();
            foreach (SavedCanvas record in hiddenCanvases) if (record.canvas != null) record.canvas.enabled = record.enabled;
            hiddenCanvases.Clear();
        }

        /// <summary>
        /// Undoes any earlier scaling first, so repeated calls never compound. A hero visual at
        /// scale 1 becomes 1.5, or 1.18 for a dragon hero.
        /// </summary>
        private void ScaleHeroR769()
        {
            RestoreHeroScaleR769();
            if (actor == null || actor.VisualRoot == null) return;
            // A child named VisualRoot on the hero is preferred; the Combatant's VisualRoot is the
            // fallback.
            scaledHeroVisualR769 = player != null ? player.transform.Find("VisualRoot") : null;
            if (scaledHeroVisualR769 == null) scaledHeroVisualR769 = actor.VisualRoot.transform;
            previousHeroScaleR769 = scaledHeroVisualR769.localScale;
            float heroScale = roster != null && BradazaMobaHeroRulesR763.IsDragon(roster.CurrentHero) ? 1.18f : 1.5f;
            scaledHeroVisualR769.localScale = previousHeroScaleR769 * heroScale;
        }

        private void RestoreHeroScaleR769()
        {
            if (scaledHeroVisualR769 != null) scaledHeroVisualR769.localScale = previousHeroScaleR769;
            scaledHeroVisualR769 = null;
        }

        /// <summary>
        /// Tears down in a fixed order. It can run when nothing is open, because each step checks
        /// for null. Components are shut down before the hero moves, the arena scope is left after
        /// the teleport, and the map is destroyed last.
        /// </summary>
        private void Leave(bool restorePlayer, bool afterDeath)
        {
            Bradaza.Flight.R70.BradazaFlightClearanceR70.InvalidateR76209();
            RestoreHeroScaleR769();
            BradazaMobaHeroRulesR763.Release(this);
            if (practiceMatch != null) practiceMatch.Shutdown();
            practiceMatch = null;
            // Read before anything moves, because the teleport and the flag updates depend on the
            // hero still being in the entry scene.
            bool worldSceneStillLoaded = haveReturnPoint && player != null && player.gameObject.scene.IsValid() && player.gameObject.scene.handle == worldHandle;
            if (fogOfWar != null) fogOfWar.Shutdown();
            if (mapCamera != null) mapCamera.Shutdown();
            if (atmosphere != null) atmosphere.Shutdown();
            fogOfWar = null; mapCamera = null; atmosphere = null;


            if (restorePlayer && worldSceneStillLoaded) Teleport(returnPoint, returnRotation);
            BradazaArenaScopeR76213.Leave(this);
            RestoreWorldPresentation();
            if (mapPanel != null) mapPanel.SetActive(false);
            if (buttonText != null) buttonText.text = "4v4 Harita";
            if (mapImage != null) mapImage.texture = null;
            if (minimapFog != null) { minimapFog.texture = null; minimapFog.enabled = false; }
            mapDots.Clear();
            actorDots.Clear();
            if (mapObject != null) Destroy(mapObject);
            mapObject = null;
            map = null;
            // After a death with the match closed, Leave(true, true) teleports now and also keeps
            // both flags true, so PlayerRespawned teleports to the return point again.
            returnAfterRespawn = afterDeath && worldSceneStillLoaded;
            haveReturnPoint = returnAfterRespawn;
        }

        /// <summary>
        /// Cancels movement and attack orders and moves the hero with its CharacterController
        /// disabled, because an enabled controller can overwrite a position set directly. It
        /// re-enables the controller only if it was on before.
        /// </summary>
        private void Teleport(Vector3 point, Quaternion rotation)
        {
            if (player == null) return;
            player.CancelDestination();
            PlayerCombatController combat = player.GetComponent<PlayerCombatController>();
            if (combat != null) { combat.CancelAttackOrderR3115(); combat.SelectTarget(null); }
            CharacterController controller = player.GetComponent<CharacterController>();
            bool wasEnabled = controller != null && controller.enabled;
            if (wasEnabled) controller.enabled = false;
            // The main camera is shifted by the same offset. A move from (100, 0, 100) to (6050,
            // 101.2, 6050) shifts it by (5950, 101.2, 5950), and the camera rig is then rebound to
            // the hero.
            Vector3 delta = point - player.transform.position;
            player.transform.SetPositionAndRotation(point, rotation);
            Physics.SyncTransforms();
            if (wasEnabled) controller.enabled = true;
            Camera main = Camera.main;
            if (main != null && main.gameObject.scene.handle == player.gameObject.scene.handle)
            {
                main.transform.position += delta;
                IsometricCameraController rig = main.GetComponent<IsometricCameraController>();
                if (rig != null) rig.Bind(player.transform, player.GetComponent<PlayerInputReader>());
            }
            BradazaPointerUtility.SuppressClicks();
        }

        /// <summary>
        /// Only the bound hero's death while on the map counts. While the match is not Closed, the
        /// hero respawns on the map; otherwise the map closes and return waits for the respawn.
        /// </summary>
        private void PlayerDied(Combatant who, DamageInfo damage)
        {
            if (who != actor || map == null) return;
            if (practiceMatch != null && practiceMatch.State != BradazaMobaMatchR765.Phase.Closed)
            {
                GameSignals.RaiseMessage("Üssünde yeniden doğacaksın; maç devam ediyor.");
                return;
            }
            Leave(true, true);
            GameSignals.RaiseMessage("Harita keşfi sona erdi; açık dünyada yeniden doğacaksın.");
        }

        /// <summary>
        /// During a live match, a respawn is placed at the blue entry with the camera centred.
        /// Otherwise it completes a pending return if the hero is still in the entry scene, and
        /// then clears both return flags.
        /// </summary>
        private void PlayerRespawned(Combatant who)
        {
            if (who != actor) return;
            if (map != null && practiceMatch != null && practiceMatch.State != BradazaMobaMatchR765.Phase.Closed)
            {
                Teleport(map.BlueEntryPoint + Vector3.up * 1.2f, Quaternion.Euler(0f, 45f, 0f));
                if (mapCamera != null) mapCamera.CenterOnHeroR763();
                return;
            }
            if (!returnAfterRespawn) return;
            if (haveReturnPoint && player != null && player.gameObject.scene.handle == worldHandle) Teleport(returnPoint, returnRotation);
            returnAfterRespawn = haveReturnPoint = false;
        }

        /// <summary>
        /// Rechecks the queued entry and forces an immediate player rescan. An active scene other
        /// than the entry world closes the map with the hero restored.
        /// </summary>
        private void ActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            ValidateMainMenuEntry(newScene);
            if (worldHandle != SceneHandle.None && newScene.handle != worldHandle && (mapObject != null || haveReturnPoint))
                Leave(restorePlayer: true, afterDeath: false);
            nextPlayerLookup = 0f;
        }

        /// <summary>
        /// Unloading the recorded world drops the queued entry and closes the map without a
        /// teleport. A hero destroyed with its scene has its event handlers removed.
        /// </summary>
        private void SceneUnloaded(Scene scene)
        {
            if (pendingMainMenuEntry && pendingReachedWorld && scene.handle == pendingWorldHandle) ClearMainMenuEntry();
            if (scene.handle == worldHandle) Leave(false, false);
            if (player == null) UnbindPlayer();
        }

        /// <summary>
        /// Builds the overlay once, as a child of this persistent object. It uses a screen-space
        /// canvas at sort order 480, scaled from 1920x1080 with width and height weighted equally.
        /// </summary>
        private void BuildInterface()
        {
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            GameObject root = new GameObject("R76_Harita_Arayuzu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 480;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // The travel button is anchored to the top-right corner, 24 units in and 82 units
            // down, 252 by 48 in size.
            RectTransform button = Rect("TravelButton", root.transform, new Vector2(1f, 1f), new Vector2(-24f, -82f), new Vector2(252f, 48f));
            Image image = button.gameObject.AddComponent<Image>();
            image.color = new Color(.09f, .13f, .15f, .98f);
            travelButton = button.gameObject.AddComponent<Button>();
            travelButton.targetGraphic = image;
            ColorBlock colors = travelButton.colors;
            colors.highlightedColor = new Color(.66f, .85f, 1f); colors.pressedColor = new Color(.48f, .7f, .88f); colors.disabledColor = new Color(.52f, .52f, .52f, .7f);
            travelButton.colors = colors;
            travelButton.onClick.AddListener(TravelPressed);
            buttonText = Label("Label", button, "4v4 Harita", 24, Color.white); buttonText.alignment = TextAnchor.MiddleCenter;
            // The top-left panel, 248 by 338, stays hidden until Enter activates it.
            RectTransform panel = Rect("Harita", root.transform, new Vector2(0f, 1f), new Vector2(24f, -24f), new Vector2(248f, 338f));
            mapPanel = panel.gameObject;
            Image panelImage = mapPanel.AddComponent<Image>(); panelImage.color = new Color(.025f, .045f, .04f, .96f); panelImage.raycastTarget = false;
            RectTransform title = Rect("Title", panel, new Vector2(0f, 1f), new Vector2(12f, -6f), new Vector2(224f, 28f));
            Label("Text", title, "4v4 · ANTRENMAN", 20, new Color(.93f, .81f, .53f)).fontStyle = FontStyle.Bold;
            // 224-unit square minimap with a pan component. The fog image stretches over it, the
            // landmark root matches its size, and the hero arrow sits on top.
            minimapRect = Rect("Map", panel, new Vector2(0f, 1f), new Vector2(12f, -40f), new Vector2(224f, 224f));
            mapImage = minimapRect.gameObject.AddComponent<RawImage>(); mapImage.color = Color.white; mapImage.raycastTarget = true;
            minimapRect.gameObject.AddComponent<BradazaMobaMinimapPanR763>();
            RectTransform fog = Rect("SavasSisi", minimapRect, new Vector2(.5f, .5f), Vector2.zero, minimapRect.sizeDelta);
            fog.anchorMin = Vector2.zero; fog.anchorMax = Vector2.one; fog.offsetMin = fog.offsetMax = Vector2.zero;
            minimapFog = fog.gameObject.AddComponent<RawImage>(); minimapFog.raycastTarget = false; minimapFog.color = Color.white; minimapFog.enabled = false;
            markerRoot = Rect("Landmarks", minimapRect, new Vector2(.5f, .5f), Vector2.zero, minimapRect.sizeDelta);
            playerDot = Rect("Sen", minimapRect, new Vector2(.5f, .5f), Vector2.zero, new Vector2(17f, 23f));
            Image dot = playerDot.gameObject.AddComponent<Image>();
            EnsureArrow(); dot.sprite = arrowSprite; dot.color = Color.white; dot.raycastTarget = false;
            RectTransform hint = Rect("Legend", panel, new Vector2(0f, 0f), new Vector2(12f, 44f), new Vector2(224f, 26f));
            Text legend = Label("Text", hint, "TAKİP · Y: serbest", 19, new Color(.86f, .9f, .85f)); legend.alignment = TextAnchor.MiddleCenter; cameraHint = legend;
            RectTransform center = Rect("KahramanaDon", panel, new Vector2(0f, 0f), new Vector2(12f, 7f), new Vector2(224f, 32f));
            Image centerImage = center.gameObject.AddComponent<Image>(); centerImage.color = new Color(.16f, .23f, .24f, 1f);
            Button centerButton = center.gameObject.AddComponent<Button>(); centerButton.targetGraphic = centerImage;
            // Recentres the map camera on the hero, then suppresses clicks.
            centerButton.onClick.AddListener(() => { if (mapCamera != null) mapCamera.CenterOnHeroR763(); BradazaPointerUtility.SuppressClicks(); });
            Label("Text", center, "Boşluk · Kahramana dön", 19, Color.white).alignment = TextAnchor.MiddleCenter;
            mapPanel.SetActive(false);
        }

        /// <summary>
        /// Fills the panel for the current map. It links the pan control to the camera and shows
        /// the map texture, or white tinted green when there is none. It also replaces the landmark
        /// icons; the old ones are removed at the end of the frame.
        /// </summary>
        private void PopulateMapPanel()
        {
            if (map == null || mapImage == null) return;
            minimapRect.GetComponent<BradazaMobaMinimapPanR763>().cameraController = mapCamera;
            actorDots.Clear(); nextDotScan = 0f;
            mapImage.texture = map.minimapTexture != null ? map.minimapTexture : Texture2D.whiteTexture;
            mapImage.color = map.minimapTexture != null ? Color.white : new Color(.17f, .24f, .16f);
            for (int index = markerRoot.childCount - 1; index >= 0; index--) Destroy(markerRoot.GetChild(index).gameObject);
            mapDots.Clear();
            // The map's marker array is used when it is non-empty; otherwise markers are collected
            // from the map's children.
            BradazaMobaMarkerR76[] markers = map.markers != null && map.markers.Length > 0 ? map.markers : map.GetComponentsInChildren<BradazaMobaMarkerR76>();
            foreach (BradazaMobaMarkerR76 marker in markers)
            {
                if (marker == null || marker.kind == BradazaMobaMarkerR76.Kind.Spawn) continue;
                Vector2 normalized = map.WorldToMap(marker.transform.position);
                float diameter = marker.minimapIcon != null ? 18f : marker.kind == BradazaMobaMarkerR76.Kind.Core ? 12f : marker.kind == BradazaMobaMarkerR76.Kind.Camp ? 6f : 8f;
                // Normalised map coordinates become offsets from the minimap centre: (0.75, 0.25)
                // on a 224 square gives (56, -56). Icon markers are 18 units wide, cores 12, camps
                // 6 and the rest 8.
                RectTransform rect = Rect(marker.displayName ?? marker.kind.ToString(), markerRoot, new Vector2(.5f, .5f), Vector2.Scale(normalized - Vector2.one * .5f, minimapRect.sizeDelta), Vector2.one * diameter);
                Image image = rect.gameObject.AddComponent<Image>();
                image.sprite = marker.minimapIcon; image.preserveAspect = marker.minimapIcon != null;
                // Markers without an icon are coloured by team: 0 is blue, 1 is red and any other
                // team is gold. Objective dots are turned 45 degrees.
                image.color = marker.minimapIcon != null ? Color.white : marker.team == 0 ? new Color(.2f, .72f, 1f) : marker.team == 1 ? new Color(1f, .3f, .24f) : new Color(1f, .79f, .27f);
                image.raycastTarget = false;
                mapDots.Add(new MapDot { marker = marker, image = image, color = image.color });
                if (marker.minimapIcon == null && marker.kind == BradazaMobaMarkerR76.Kind.Objective) rect.localEulerAngles = new Vector3(0f, 0f, 45f);
            }
            UpdatePlayerDot();
            UpdateMinimapVision();
        }

        /// <summary>
        /// Shows the fog mask when one exists. A marker is drawn while the fog reports it visible
        /// and its Combatant, if it has one, is alive. Outside current vision it is dimmed to 48
        /// percent at alpha 0.8, so blue (0.2, 0.72, 1) becomes (0.096, 0.3456, 0.48).
        /// </summary>
        private void UpdateMinimapVision()
        {
            if (minimapFog == null || fogOfWar == null) return;
            minimapFog.texture = fogOfWar.MinimapMask;
            minimapFog.enabled = minimapFog.texture != null;
            foreach (MapDot dot in mapDots)
            {
                if (dot.marker == null || dot.image == null) continue;
                Combatant dotActor = dot.marker.GetComponent<Combatant>();
                dot.image.enabled = (dotActor == null || dotActor.IsAlive) && fogOfWar.IsMarkerVisible(dot.marker);
                dot.image.color = fogOfWar.IsVisible(dot.marker.transform.position) ? dot.color : new Color(dot.color.r * .48f, dot.color.g * .48f, dot.color.b * .48f, .8f);
            }
        }

        /// <summary>
        /// Discovery runs every 0.35 seconds and adds a hidden dot for each living registered actor
        /// inside the map. It skips the hero, actors already tracked and markers, which
        /// PopulateMapPanel draws. Hero bots get a larger diamond.
        /// </summary>
        private void UpdateActorDots()
        {
            if (map == null || fogOfWar == null || markerRoot == null) return;
            if (Time.unscaledTime >= nextDotScan)
            {
                nextDotScan = Time.unscaledTime + .35f;
                foreach (Combatant candidate in BradazaVisionRulesR762.RegisteredActors)
                {
                    if (candidate == null || candidate == actor || !candidate.IsAlive || !map.Contains(candidate.transform.position, 0f) ||
                        actorDots.ContainsKey(candidate) || candidate.GetComponent<BradazaMobaMarkerR76>() != null) continue;
                    bool hero = candidate.GetComponent<BradazaMobaHeroBotR768>() != null;
                    RectTransform rect = Rect(hero ? "Kahraman" : "Birim", markerRoot, new Vector2(.5f, .5f), Vector2.zero, Vector2.one * (hero ? 9f : 5f));
                    if (hero) rect.localEulerAngles = new Vector3(0f, 0f, 45f);
                    Image image = rect.gameObject.AddComponent<Image>();
                    image.raycastTarget = false; image.enabled = false;
                    actorDots.Add(candidate, image);
                }
            }
            // Dots for destroyed, dead or departed actors are collected first and removed after
            // the loop, because the dictionary cannot change while it is being enumerated.
            staleDots.Clear();
            foreach (KeyValuePair<Combatant, Image> pair in actorDots)
            {
                Combatant candidate = pair.Key; Image image = pair.Value;
                if (candidate == null || !candidate.IsAlive || !map.Contains(candidate.transform.position, 0f))
                {
                    if (image != null) Destroy(image.gameObject);
                    staleDots.Add(candidate); continue;
                }
                // A dot appears only when the actor is active and the fog lets the hero see it.
                // Allies are blue and enemies red, and unlike the hero arrow the position is not
                // clamped.
                bool visible = candidate.gameObject.activeInHierarchy && fogOfWar.CanSeeActor(candidate, actor);
                image.enabled = visible;
                if (visible)
                {
                    image.color = candidate.CharacterTeamR29 == actor.CharacterTeamR29 ? new Color(.2f, .8f, 1f) : new Color(1f, .25f, .18f);
                    Vector2 normalized = map.WorldToMap(candidate.transform.position);
                    image.rectTransform.anchoredPosition = Vector2.Scale(normalized - Vector2.one * .5f, minimapRect.sizeDelta);
                }
            }
            foreach (Combatant stale in staleDots) actorDots.Remove(stale);
        }

        /// <summary>
        /// The hero arrow is clamped to the panel edge. Its z rotation is the map's yaw minus the
        /// hero's yaw, so with a map yaw of 0 a hero yaw of 90 gives -90, turning the upward arrow
        /// to point right.
        /// </summary>
        private void UpdatePlayerDot()
        {
            if (map == null || playerDot == null || player == null) return;
            Vector2 normalized = map.WorldToMap(player.transform.position);
            normalized.x = Mathf.Clamp01(normalized.x); normalized.y = Mathf.Clamp01(normalized.y);
            playerDot.anchoredPosition = Vector2.Scale(normalized - Vector2.one * .5f, minimapRect.sizeDelta);
            playerDot.localEulerAngles = new Vector3(0f, 0f, -player.transform.eulerAngles.y + map.transform.eulerAngles.y);
        }

        /// <summary>
        /// Draws a 32x32 white triangle pointing up. Each row is filled where the horizontal
        /// position is below 0.83 times one minus the row height, and rows 0 to 2, with height up
        /// to 0.078, stay clear. Apply with true drops the CPU copy of the pixels.
        /// </summary>
        private void EnsureArrow()
        {
            arrowTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "R76_PlayerArrow" };
            arrowTexture.filterMode = FilterMode.Bilinear; arrowTexture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float horizontal = ((x + .5f) / 32f) * 2f - 1f;
                    float depth = (y + .5f) / 32f;
                    bool fill = Mathf.Abs(horizontal) < (1f - depth) * .83f && depth > .1f;
                    pixels[y * 32 + x] = new Color32(255, 255, 255, fill ? (byte)255 : (byte)0);
                }
            arrowTexture.SetPixels32(pixels); arrowTexture.Apply(false, true);
            arrowSprite = Sprite.Create(arrowTexture, new Rect(0f, 0f, 32f, 32f), new Vector2(.5f, .5f), 100f);
        }

        /// <summary>
        /// Anchors and pivot all share one point, so the position is an offset from that point in
        /// the parent.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = position; rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Stretches to fill its parent with overflow on both axes, so text is never clipped;
        /// alignment defaults to middle-left.
        /// </summary>
        private Text Label(string name, Transform parent, string value, int size, Color color)
        {
            RectTransform rect = Rect(name, parent, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = font; text.text = value; text.fontSize = size; text.color = color;
            text.alignment = TextAnchor.MiddleLeft; text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow; text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Removes the death and respawn handlers before dropping the references, so a later hero's
        /// events are not handled twice.
        /// </summary>
        private void UnbindPlayer()
        {
            if (actor != null) { actor.Died -= PlayerDied; actor.Respawned -= PlayerRespawned; }
            player = null; actor = null; roster = null; abilities = null;
        }

        /// <summary>
        /// Makes OnDisable skip the teleport back during shutdown and blocks new queued entries.
        /// </summary>
        private void OnApplicationQuit() => quitting = true;

        /// <summary>
        /// Closes everything when disabled, restoring the hero unless the application is quitting,
        /// and hides the overlay.
        /// </summary>
        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= ActiveSceneChanged;
            SceneManager.sceneUnloaded -= SceneUnloaded;
            ClearMainMenuEntry();
            Leave(restorePlayer: !quitting, afterDeath: false);
            UnbindPlayer();
            if (canvas != null) canvas.enabled = false;
        }

        /// <summary>
        /// The arrow texture and sprite were created in code, so they are destroyed here with the
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (arrowSprite != null) Destroy(arrowSprite);
            if (arrowTexture != null) Destroy(arrowTexture);
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Keeps each marker's full colour so UpdateMinimapVision can dim it and brighten it again.
        /// </summary>
        private struct MapDot { public BradazaMobaMarkerR76 marker; public Image image; public Color color; }
        private struct SavedBehaviour { public Behaviour component; public bool enabled; }
        private struct SavedCanvas { public Canvas canvas; public bool enabled; }
        private readonly List<MapDot> mapDots = new List<MapDot>();
        /// <summary>
        /// Minimap dot for each tracked actor, built by UpdateActorDots and cleared by Leave.
        /// </summary>
        private readonly Dictionary<Combatant, Image> actorDots = new Dictionary<Combatant, Image>();
        private readonly List<Combatant> staleDots = new List<Combatant>();
        /// <summary>
        /// Prior enabled states saved by SuspendWorldPresentation, used and emptied by
        /// RestoreWorldPresentation.
        /// </summary>
        private readonly List<SavedBehaviour> suspended = new List<SavedBehaviour>();
        private readonly List<SavedCanvas> hiddenCanvases = new List<SavedCanvas>();
    }
}
