/*
 * Adds a timed boss run to one world scene. A gate is placed near the player. Pressing F at the
 * gate, or F12 anywhere, loads three spawn assets, builds a procedural crater arena around Origin
 * over several frames and moves the player into it. The run has two minion stages and then a boss
 * fight, all within a 15-minute timer and two lives. Update drives the run each frame: player
 * binding, stage advance, reinforcement waves, lava vents, boss health checks and out-of-bounds
 * recovery. Leave ends a run: it restores fog, the spider map component and the player's position,
 * then destroys the arena and every runtime object collected in instanceAssets. Every ground
 * position comes from the static Height function, so the floor mesh, props, spawns and teleports
 * all agree on the terrain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.BossMaps.R64;
using Bradaza.CameraSystem;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Loot.R36;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Bradaza.BossMaps.R73
{
    /// <summary>
    /// Never placed by hand in a scene; SceneLoaded adds it to a fresh root object, at most one per
    /// matching scene load.
    /// </summary>
    public sealed class BradazaRedDragonBossMapR73 : MonoBehaviour
    {
        /// <summary>
        /// Run length in scaled game seconds, 900 s being 15 minutes. BeginRun adds it to Time.time
        /// to set endsAt.
        /// </summary>
        private const float RunSeconds = 900f;
        /// <summary>
        /// Target maximum health for the boss. SetHealth scales the boss's vital modifier to reach
        /// it, and Update rescales it if it drifts by more than 5.
        /// </summary>
        private const float BossHealth = 10000f;
        private const string IndexPath = "BradazaSpawnsR388/Index";
        /// <summary>
        /// Every id here must be in the spawn index and load with a valid prefab, or Enter refuses
        /// the run. SpawnBoss uses K03; SpawnNextMinion and the enrage spawns use K60 and K64.
        /// </summary>
        private static readonly string[] RequiredIds = { "K03", "K60", "K64" };
        /// <summary>
        /// Kill quota per minion stage, which is also the cap on spawns in that stage. Its length,
        /// 2, doubles as the boss stage number.
        /// </summary>
        private static readonly int[] KillsNeeded = { 5, 7 };
        /// <summary>
        /// Arena-local x the player must reach to skip ahead from each minion stage: -36 from stage
        /// 0, 14 from stage 1.
        /// </summary>
        private static readonly float[] PassageX = { -36f, 14f };
        /// <summary>
        /// World position of the arena root. All arena-local coordinates are offsets from it, and
        /// Height is added to Origin.y.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(2200f, 380f, 2180f);
        /// <summary>
        /// Arena-local spot where the player arrives, respawns and exits. EntryPoint grounds it.
        /// </summary>
        private static readonly Vector3 Entry = new Vector3(-80f, 0f, 0f);
        /// <summary>
        /// Arena-local spawn point of the boss. It is also the centre of the flattened bowl in
        /// Height, at (43, 0).
        /// </summary>
        private static readonly Vector3 BossPlace = new Vector3(43f, 0f, 0f);

        /// <summary>
        /// Validated spawn assets by id, filled by Enter. They stay across runs and are overwritten
        /// on each entry.
        /// </summary>
        private readonly Dictionary<string, BradazaSpawnAssetR388> resources = new Dictionary<string, BradazaSpawnAssetR388>(StringComparer.Ordinal);
        /// <summary>
        /// Minion Combatants spawned in the current run, including the two enrage spawns. Dead
        /// entries are pruned before reinforcements.
        /// </summary>
        private readonly List<Combatant> minions = new List<Combatant>();
        /// <summary>
        /// Minions whose death has already been counted, so that a repeated Died event adds no
        /// second kill.
        /// </summary>
        private readonly HashSet<Combatant> counted = new HashSet<Combatant>();
        /// <summary>
        /// Runtime meshes, materials, textures and cloned definitions owned by the arena. They are
        /// destroyed on Leave, on an aborted build and in OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> instanceAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// Materials made for the world gate. They are kept apart from instanceAssets so that
        /// ending a run does not destroy them while the gate still uses them.
        /// </summary>
        private readonly List<UnityEngine.Object> gateAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// Lava vents created by BuildArena and ticked by UpdateVents. The list is cleared whenever
        /// the arena is destroyed.
        /// </summary>
        private readonly List<CraterVent> vents = new List<CraterVent>();

        private PlayerMotor player;
        private Combatant playerActor;
        private Combatant bossActor;
        private GameObject gate;
        private GameObject arena;
        private BradazaSpiderBossMapR64 spiderMap;
        /// <summary>
        /// Whether the spider map component was enabled before the run disabled it. This value is
        /// put back on exit.
        /// </summary>
        private bool spiderWasEnabled;
        /// <summary>
        /// World position the player had before entering. Leave or the next respawn returns them
        /// here.
        /// </summary>
        private Vector3 returnPoint;
        /// <summary>
        /// Unscaled time of the next PlayerMotor search, so the search still runs while the game is
        /// paused.
        /// </summary>
        private float nextLookup;
        private float nextWave;
        /// <summary>
        /// Time at which a cleared stage advances. A value of 0 means no advance is pending.
        /// </summary>
        private float nextStage;
        private float endsAt;
        /// <summary>
        /// Time the boss died. It freezes the timer display and starts the 55-second loot window.
        /// </summary>
        private float completedAt;
        private float nextHealthFix;
        /// <summary>
        /// 0 and 1 are the minion stages; KillsNeeded.Length is the boss stage.
        /// </summary>
        private int stage;
        private int kills;
        /// <summary>
        /// Minions successfully spawned in this stage. SpawnNextMinion stops at KillsNeeded[stage].
        /// </summary>
        private int spawned;
        private int deaths;
        /// <summary>
        /// Running suffix for minion names. It is reset each run.
        /// </summary>
        private int serial;
        /// <summary>
        /// Unix seconds at run start. OpenLocalLoot ignores chests created before this.
        /// </summary>
        private long enteredAtUtc;
        /// <summary>
        /// True while Enter is loading or building. It blocks a second Enter from the key, the F
        /// press or the button.
        /// </summary>
        private bool loading;
        private bool running;
        private bool completed;
        private bool enraged;
        /// <summary>
        /// Set when a run ends with the player dead. PlayerRespawned then sends them to returnPoint
        /// instead of the arena.
        /// </summary>
        private bool exitAfterRespawn;
        /// <summary>
        /// Guards RestoreFog so it writes back only values that SaveFog actually captured.
        /// </summary>
        private bool fogSaved;
        private bool oldFog;
        private Color oldFogColor;
        private FogMode oldFogMode;
        private float oldFogStart;
        private float oldFogEnd;
        /// <summary>
        /// These styles are created lazily inside OnGUI, because GUI.skin can only be read there.
        /// </summary>
        private GUIStyle timerStyle;
        private GUIStyle smallStyle;
        private GUIStyle titleStyle;
        private Coroutine loadingRoutine;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CurrentScene()
        {
            SceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Acts only for one world scene, and only if no instance exists yet.
            if (scene.name != "Bradaza_LargeWorld_R26_AcikDunya 1" || FindAnyObjectByType<BradazaRedDragonBossMapR73>() != null)
            {
                return;
            }

            GameObject root = new GameObject("R73_Kizil_Ejderha_Krateri");
            // A new GameObject starts in the active scene, so the root is moved into the loaded
            // scene to live and unload with it.
            SceneManager.MoveGameObjectToScene(root, scene);
            root.AddComponent<BradazaRedDragonBossMapR73>();
        }

        private void Update()
        {
            // Searches for a PlayerMotor twice per real second. The search is throttled because
            // FindAnyObjectByType scans the scene.
            if (Time.unscaledTime >= nextLookup)
            {
                nextLookup = Time.unscaledTime + 0.5f;
                var found = FindAnyObjectByType<PlayerMotor>();
                // A null result is ignored, so a briefly missing player keeps the old binding. A
                // different player during a run ends the run instead of rebinding.
                if (found != player && found != null)
                {
                    if (running)
                    {
                        Leave("Kahraman degisti; krater denemesi sona erdi.");
                        return;
                    }

                    BindPlayer(found);
                }
            }

            if (player == null || playerActor == null)
            {
                return;
            }

            // The gate is built once a player with a Combatant is bound. It is never built during
            // a run.
            if (gate == null && !running)
            {
                BuildWorldGate();
            }

            if (!running)
            {
                // F12 enters from anywhere, with no distance check, but only under the same
                // readiness rules as the gate.
                if (!loading && ReadyInput() && Keyboard.current is not null && Keyboard.current.f12Key.wasPressedThisFrame)
                {
                    loadingRoutine = StartCoroutine(Enter());
                }

                if (!loading && gate != null && ReadyInput() && FlatDistance(player.transform.position, gate.transform.position) < 6f && PressF())
                {
                    loadingRoutine = StartCoroutine(Enter());
                }
                // Outside a run nothing else is ticked.
                return;
            }

            // The timeout uses scaled time, so the timer stops while timeScale is 0.
            if (!completed && Time.time >= endsAt)
            {
                Leave("Sure doldu. Kizil Ejderha Krateri basarisiz.");
                return;
            }

            // After a win the player has 55 seconds to collect loot before being returned.
            if (completed && Time.time - completedAt > 55f)
            {
                Leave("Ganimet suresi bitti. Dunyaya donuldu.");
                return;
            }

            if (!completed && playerActor.IsAlive && stage < KillsNeeded.Length)
            {
                // The stage advances when the player walks past the passage or when a pending
                // clear comes due. With Origin.x 2200, stage 0 advances once world x reaches 2164.
                if (player.transform.position.x - Origin.x >= PassageX[stage] || (nextStage > 0f && Time.time >= nextStage))
                {
                    StartStage(stage + 1);
                }
                else if (nextStage <= 0f && Time.time >= nextWave)
                {
                    // Reinforcements only come while no stage advance is pending.
                    SpawnReinforcements();
                }
            }

            if (!completed)
            {
                UpdateVents();
            }

            // Once per second, a boss whose maximum has drifted more than 5 from BossHealth is
            // rescaled. It is refilled only if it was at least 99.9% healthy, so damage already
            // taken is not undone.
            if (bossActor != null && bossActor.IsAlive && Time.time >= nextHealthFix)
            {
                nextHealthFix = Time.time + 1f;
                if (Mathf.Abs(bossActor.MaxHealth - BossHealth) > 5f)
                {
                    var was = bossActor.HealthNormalized;
                    SetHealth(bossActor, BossHealth);
                    if (was >= 0.999f)
                    {
                        bossActor.RestoreFullHealth();
                    }
                }
            }

            // Falling 15 below Origin, or straying more than 105 horizontally from it, puts a
            // living player back at the entry.
            if (playerActor.IsAlive && (player.transform.position.y < Origin.y - 15f || FlatDistance(player.transform.position, Origin) > 105f))
            {
                Teleport(EntryPoint());
            }

            // F within 6 m of the entry leaves the run. This works both during the fight and after
            // the win.
            if (playerActor.IsAlive && FlatDistance(player.transform.position, EntryPoint()) < 6f && PressF())
            {
                Leave(completed ? "Kizil Ejderha yenildi." : "Kraterden ayrildin.");
            }
        }

        /// <summary>
        /// Moves the Died and Respawned subscriptions from the previous actor to the new one. If
        /// the new player has no Combatant, playerActor becomes null and Update does nothing.
        /// </summary>
        private void BindPlayer(PlayerMotor found)
        {
            if (playerActor != null)
            {
                playerActor.Died -= PlayerDied;
                playerActor.Respawned -= PlayerRespawned;
            }

            player = found;
            playerActor = player.GetComponent<Combatant>();
            if (playerActor != null)
            {
                playerActor.Died += PlayerDied;
                playerActor.Respawned += PlayerRespawned;
            }
        }

        /// <summary>
        /// Entry needs a living actor, time not paused, no hero selection screen and no pointer
        /// input suppression.
        /// </summary>
        private bool ReadyInput()
        {
            return playerActor != null && playerActor.IsAlive && Time.timeScale > 0f && HeroSelectionScreen.ActiveScreen == null && !BradazaPointerUtility.InputSuppressed;
        }

        private static bool PressF()
        {
            return Keyboard.current is not null && Keyboard.current.fKey.wasPressedThisFrame;
        }

        /// <summary>
        /// Distance on the XZ plane. Height differences are ignored for every range check in this
        /// class.
        /// </summary>
        private static float FlatDistance(Vector3 from, Vector3 to)
        {
            return Vector2.Distance(new Vector2(from.x, from.z), new Vector2(to.x, to.z));
        }

        /// <summary>
        /// Places the gate 21 m ahead of the player's flattened facing and 14 m to the right, then
        /// snaps it to the most plausible ground below.
        /// </summary>
        private void BuildWorldGate()
        {
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // A facing that is almost vertical has no usable horizontal direction, so world
            // forward is used instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            // Rotates forward 90° clockwise seen from above, which is the player's right: forward
            // (0,0,1) gives side (1,0,0).
            Vector3 side = new Vector3(forward.z, 0f, -forward.x);
            Vector3 place = player.transform.position + forward * 21f + side * 14f;
            float best = float.PositiveInfinity;
            // Casts from 60 above the spot down 140 m, reaching 80 below it. The mask ~4 clears
            // bit 2, skipping the Ignore Raycast layer.
            RaycastHit[] hits = Physics.RaycastAll(place + Vector3.up * 60f, Vector3.down, 140f, ~4, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // Only fairly level hits count (normal y at least 0.75), and only on colliders
                // whose names contain Terrain or Ground.
                if (hit.collider == null || hit.normal.y < 0.75f)
                {
                    continue;
                }

                if (!(hit.collider.name.Contains("Terrain") || hit.collider.name.Contains("Ground")))
                {
                    continue;
                }

                // Picks the hit closest in height to the player, so a surface far above or below
                // is not chosen. With no valid hit, the gate stays at the player's height.
                float score = Mathf.Abs(hit.point.y - player.transform.position.y);
                if (score < best)
                {
                    best = score;
                    place.y = hit.point.y;
                }
            }

            gate = new GameObject("R73_Krater_Kapisi");
            gate.transform.position = place;
            Material black = MakeMaterial("Kara bazalt kapi", new Color(0.13f, 0.12f, 0.12f));
            Material ember = MakeMaterial("Kizil isaret", new Color(0.83f, 0.17f, 0.035f), true);
            Block(gate.transform, "Sol tas", new Vector3(-2.5f, 2.1f, 0f), new Vector3(1.2f, 4.2f, 1.5f), black, true);
            Block(gate.transform, "Sag tas", new Vector3(2.5f, 2.1f, 0f), new Vector3(1.2f, 4.2f, 1.5f), black, true);
            Block(gate.transform, "Kirik tepe", new Vector3(0f, 4.35f, 0f), new Vector3(6.3f, 0.8f, 1.5f), black, false);
            // Twelve markers every 30° on a ring of radius 3.1 around the gate's foot.
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI / 6f;
                Sphere(gate.transform, "Kor izi", new Vector3(Mathf.Cos(angle) * 3.1f, 0.13f, Mathf.Sin(angle) * 3.1f), new Vector3(0.35f, 0.16f, 0.35f), ember);
            }

            Sphere(gate.transform, "Kapi koru", new Vector3(0f, 2.1f, 0.1f), new Vector3(0.55f, 1.5f, 0.38f), ember);
            // MakeMaterial records into instanceAssets, so the gate's two materials are moved out
            // before any run clears that list.
            gateAssets.AddRange(instanceAssets);
            instanceAssets.Clear();
        }

        /// <summary>
        /// Coroutine that validates and loads the run's assets, then runs BeginRun inline. Every
        /// early exit clears loading so entry can be tried again.
        /// </summary>
        private IEnumerator Enter()
        {
            loading = true;
            PlayerMotor entering = player;
            // Refuses entry while the player is within 115 m horizontally of a fixed world point.
            if (FlatDistance(player.transform.position, new Vector3(1220f, 220f, 1210f)) < 115f)
            {
                GameSignals.RaiseMessage("Once Orumcek Ininden cik.");
                loading = false;
                yield break;
            }

            // Reads the JSON spawn index from Resources. A missing asset or a missing entries
            // array stops the entry with a warning.
            TextAsset indexAsset = Resources.Load<TextAsset>(IndexPath);
            var index = indexAsset != null ? JsonUtility.FromJson<BradazaSpawnIndexR388>(indexAsset.text) : null;
            if (index is null || index.entries is null)
            {
                Debug.LogWarning("[BRADAZA R73] R38.8 canavar cagirma listesi yok; krater acilmadi.");
                GameSignals.RaiseMessage("Krater kaynagi eksik: R38.8 canavar listesi.");
                loading = false;
                yield break;
            }

            foreach (string id in RequiredIds)
            {
                // Each required id needs an index entry with a resource path. A failure at a later
                // id leaves earlier assets in resources, where the next attempt overwrites them.
                BradazaSpawnEntryR388 entry = Array.Find(index.entries, e => e is not null && e.id == id);
                if (entry is null || string.IsNullOrEmpty(entry.resource))
                {
                    Debug.LogWarning($"[BRADAZA R73] Cagirma listesinde {id} yok.");
                    GameSignals.RaiseMessage($"Krater kaynagi eksik: {id}.");
                    loading = false;
                    yield break;
                }

                // Assets load asynchronously one at a time. The player can act between loads,
                // which is why the player is checked again afterwards.
                ResourceRequest request = Resources.LoadAsync<BradazaSpawnAssetR388>(entry.resource);
                yield return request;
                // The asset must carry a prefab, a definition, and a prefab with both Combatant
                // and the NPC component. The extra null test catches a destroyed Unity object that
                // still passes the type check.
                if (!(request.asset is BradazaSpawnAssetR388 asset) || asset == null || asset.prefab == null || asset.definition == null || asset.prefab.GetComponent<Combatant>() == null || asset.prefab.GetComponent<BradazaCharacterNpcR27>() == null)
                {
                    Debug.LogWarning($"[BRADAZA R73] {id} prefab/definition/Combatant eksik; krater acilmadi.");
                    GameSignals.RaiseMessage($"Krater icin {id} modeli eksik.");
                    loading = false;
                    yield break;
                }

                resources[id] = asset;
            }

            // After the waits, the run starts only if the same player is still bound and ready.
            // Otherwise the attempt is dropped with no message.
            if (entering == null || entering != player || !ReadyInput())
            {
                loading = false;
                yield break;
            }

            // Yielding the iterator runs BeginRun as part of this coroutine, so loading stays true
            // until the arena is fully built.
            yield return BeginRun();
            loading = false;
            loadingRoutine = null;
        }

        private IEnumerator BeginRun()
        {
            // A second call while a run or arena exists does nothing.
            if (running || arena != null)
            {
                yield break;
            }

            // The return point is taken before the build frames, at the spot where the player
            // pressed F.
            returnPoint = player.transform.position;
            enteredAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            completed = enraged = exitAfterRespawn = false;
            deaths = serial = 0;
            arena = new GameObject("R73_Krater_Arazisi");
            arena.transform.position = Origin;
            yield return BuildArena(arena.transform);
            // If the player vanished or died during the multi-frame build, everything built so far
            // is destroyed and no run starts.
            if (player == null || playerActor == null || !playerActor.IsAlive)
            {
                if (arena != null)
                {
                    UnityEngine.Object.Destroy(arena);
                }

                arena = null;
                vents.Clear();
                foreach (UnityEngine.Object instanced in instanceAssets)
                {
                    if (instanced != null)
                    {
                        UnityEngine.Object.Destroy(instanced);
                    }
                }

                instanceAssets.Clear();
                yield break;
            }

            // The 15-minute timer starts only after the arena exists, so build time is not
            // counted.
            endsAt = Time.time + RunSeconds;
            // Disables the spider map component for the run. Leave and OnDestroy restore its
            // previous state.
            spiderMap = FindAnyObjectByType<BradazaSpiderBossMapR64>();
            if (spiderMap != null)
            {
                spiderWasEnabled = spiderMap.enabled;
                spiderMap.enabled = false;
            }

            SaveFog();
            player.CancelDestination();
            playerActor.SetBossEncounterActiveR60(true);
            // The run is marked live before the teleport and the first spawns. From then on,
            // Update, the death handlers and Leave all treat it as active.
            running = true;
            Teleport(EntryPoint());
            StartStage(0);
            GameSignals.RaiseMessage("Kizil Ejderha Krateri: Nöbetçilerle savasarak ilerle; 15 dakikada ejderhayi yen. Iki can hakkin var.");
        }

        /// <summary>
        /// Moves to a minion stage or, when newStage equals KillsNeeded.Length, to the boss.
        /// Per-stage counters and any pending advance are reset.
        /// </summary>
        private void StartStage(int newStage)
        {
            // Entering the boss stage removes all remaining minions, along with the record of
            // counted deaths.
            if (newStage == KillsNeeded.Length)
            {
                ClearMinions();
            }

            stage = newStage;
            kills = spawned = 0;
            nextStage = 0f;
            if (stage == KillsNeeded.Length)
            {
                SpawnBoss();
                GameSignals.RaiseMessage("Kizil Ejderha odasi! Bossla savas.");
                return;
            }

            // Opening wave of 3 in stage 0 and 4 in stage 1. The rest of each quota comes through
            // SpawnReinforcements, starting 10 s later.
            int first = stage == 0 ? 3 : 4;
            for (int i = 0; i < first; i++)
            {
                SpawnNextMinion();
            }

            nextWave = Time.time + 10f;
            GameSignals.RaiseMessage($"Krater nobeti {stage + 1}/2: {KillsNeeded[stage]} savasciyi yen veya kemerden ilerle.");
        }

        /// <summary>
        /// Runs every 11 s during a minion stage. It adds up to two minions while fewer than 7 are
        /// alive, and never spawns beyond the stage quota.
        /// </summary>
        private void SpawnReinforcements()
        {
            nextWave = Time.time + 11f;
            PruneMinions();
            if (stage >= KillsNeeded.Length)
            {
                return;
            }

            // If every spawned minion is gone but the quota is not met, the spawn count drops back
            // to the kill count so the missing ones can spawn again. Example: quota 5, spawned 5,
            // kills 3, none alive gives spawned 3, so two more may come.
            if (minions.Count == 0 && spawned >= KillsNeeded[stage] && kills < KillsNeeded[stage])
            {
                spawned = kills;
            }

            if (minions.Count < 7)
            {
                SpawnNextMinion();
            }

            if (minions.Count < 7)
            {
                SpawnNextMinion();
            }
        }

        /// <summary>
        /// Spawns the stage's next minion in a 4-wide grid facing the entry. The count rises only
        /// if spawning succeeds.
        /// </summary>
        private void SpawnNextMinion()
        {
            if (stage >= KillsNeeded.Length || spawned >= KillsNeeded[stage])
            {
                return;
            }

            // Every third spawn, offset by the stage, is K64 and the rest are K60. In stage 0,
            // spawns 0 and 1 are K60, spawn 2 is K64, spawns 3 and 4 are K60.
            string id = (spawned + stage) % 3 == 2 ? "K64" : "K60";
            float baseX = stage == 0 ? -55f : -20f;
            // The z offset cycles through -6.3, -2.1, 2.1 and 6.3. Each new row of four moves 2 m
            // further in x. Spawn 5 in stage 0 lands at x -53, z -2.1.
            float z = (spawned % 4 - 1.5f) * 4.2f;
            if (SpawnMinion(id, baseX + (spawned / 4) * 2f, z))
            {
                spawned++;
            }
        }

        /// <summary>
        /// Places one minion at arena-local x,z on the ground, yawed -90° so it faces -x toward the
        /// entry. It is parented to the arena so it is destroyed with it. Returns false if the
        /// asset or arena is missing.
        /// </summary>
        private bool SpawnMinion(string id, float x, float z)
        {
            if (!resources.TryGetValue(id, out BradazaSpawnAssetR388 asset) || arena == null)
            {
                return false;
            }

            Vector3 where = Ground(new Vector3(x, 0f, z)) + Vector3.up * 0.25f;
            GameObject instance = UnityEngine.Object.Instantiate(asset.prefab, where, Quaternion.Euler(0f, -90f, 0f), arena.transform);
            // Pre-incrementing serial gives each minion in a run a unique name.
            instance.name = $"R73_{id}_Nobet_{++serial}";
            Combatant actor = instance.GetComponent<Combatant>();
            BradazaCharacterNpcR27 brain = instance.GetComponent<BradazaCharacterNpcR27>();
            if (actor == null || brain == null)
            {
                UnityEngine.Object.Destroy(instance);
                return false;
            }

            // Edits a clone of the definition so the shared asset is left untouched. The clone is
            // marked DontSave and recorded for destruction. Vision and leash ranges are raised to
            // at least 32 and 65 but never lowered.
            BradazaCharacterDefinitionR27 define = UnityEngine.Object.Instantiate(asset.definition);
            define.hideFlags = HideFlags.DontSave;
            define.aggressive = true;
            define.visionRange = Mathf.Max(32f, define.visionRange);
            define.leashRange = Mathf.Max(65f, define.leashRange);
            brain.Configure(define, instance.GetComponentInChildren<BradazaCharacterAnimationsR27>(true));
            instanceAssets.Add(define);
            minions.Add(actor);
            // The Died subscription is removed in ClearMinions.
            actor.Died += MinionDied;
            return true;
        }

        private void MinionDied(Combatant who, DamageInfo damage)
        {
            // Counts only deaths during minion stages of an unfinished live run. A failing
            // counted.Add drops a repeated event for the same minion.
            if (!running || completed || stage >= KillsNeeded.Length || who == null || !counted.Add(who))
            {
                return;
            }

            kills++;
            if (kills < KillsNeeded[stage])
            {
                return;
            }

            // Schedules the advance 1.4 s after the quota is met. Update then calls StartStage.
            nextStage = Time.time + 1.4f;
            GameSignals.RaiseMessage("Nobet temizlendi; siradaki bolume ilerle.");
        }

        private void PruneMinions()
        {
            // Walks backward so that RemoveAt does not shift entries still to be visited. Dead
            // minions are destroyed here rather than left in the arena.
            for (int i = minions.Count - 1; i >= 0; i--)
            {
                Combatant actor = minions[i];
                if (actor == null || !actor.IsAlive)
                {
                    if (actor != null)
                    {
                        UnityEngine.Object.Destroy(actor.gameObject);
                    }

                    minions.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Unsubscribes and destroys every tracked minion, then forgets both the list and the
        /// counted deaths.
        /// </summary>
        private void ClearMinions()
        {
            foreach (Combatant actor in minions)
            {
                if (actor != null)
                {
                    actor.Died -= MinionDied;
                    UnityEngine.Object.Destroy(actor.gameObject);
                }
            }

            minions.Clear();
            counted.Clear();
        }

        /// <summary>
        /// Spawns K03 at BossPlace as the boss, makes sure it has the boss health, flight/fire and
        /// loot components, and scales it to BossHealth. Without the asset or arena nothing spawns
        /// and the run continues with no boss.
        /// </summary>
        private void SpawnBoss()
        {
            if (!resources.TryGetValue("K03", out BradazaSpawnAssetR388 asset) || arena == null)
            {
                return;
            }

            GameObject instance = UnityEngine.Object.Instantiate(asset.prefab, Ground(BossPlace) + Vector3.up * 0.25f, Quaternion.Euler(0f, -90f, 0f), arena.transform);
            instance.name = "K03_Kizil_Ejderha_Krater_Boss";
            bossActor = instance.GetComponent<Combatant>();
            if (bossActor == null)
            {
                UnityEngine.Object.Destroy(instance);
                Leave("K03 Combatant eksik; krater kapatildi.");
                return;
            }

            BradazaCharacterNpcR27 brain = instance.GetComponent<BradazaCharacterNpcR27>();
            // Like the minions, the boss gets a cloned definition with its own display name and
            // fixed vision and leash ranges.
            if (brain != null)
            {
                BradazaCharacterDefinitionR27 define = UnityEngine.Object.Instantiate(asset.definition);
                define.hideFlags = HideFlags.DontSave;
                define.displayName = "Kizil Ejderha [BOSS]";
                define.aggressive = true;
                define.visionRange = 50f;
                define.leashRange = 80f;
                brain.Configure(define, instance.GetComponentInChildren<BradazaCharacterAnimationsR27>(true));
                instanceAssets.Add(define);
            }

            if (instance.GetComponent<BradazaBossHealthR46>() == null)
            {
                instance.AddComponent<BradazaBossHealthR46>();
            }

            Bradaza.Bosses.R45.BradazaKizilEjderhaR45 dragon = instance.GetComponent<Bradaza.Bosses.R45.BradazaKizilEjderhaR45>();
            if (dragon == null)
            {
                dragon = instance.AddComponent<Bradaza.Bosses.R45.BradazaKizilEjderhaR45>();
            }

            // A flight/fire component that is not active and enabled even after being added ends
            // the run.
            if (!dragon.isActiveAndEnabled)
            {
                Leave("K03 ucus/ates baglantisi eksik; krater kapatildi.");
                return;
            }

            SetHealth(bossActor, BossHealth);
            bossActor.RestoreFullHealth();
            // Health is applied again one frame later, in VerifyBossHealth.
            StartCoroutine(VerifyBossHealth());

            // These subscriptions are removed in Leave and OnDestroy.
            bossActor.Died += BossDied;
            bossActor.Damaged += BossDamaged;
            BradazaLootDropSourceR36 source = instance.GetComponent<BradazaLootDropSourceR36>();
            if (source == null)
            {
                source = instance.AddComponent<BradazaLootDropSourceR36>();
            }

            source.Boss = true;
            // A fire field is attached for this boss and this player. BossDamaged later switches
            // it to its enraged mode.
            instance.AddComponent<BradazaDragonFireFieldR73>().Configure(bossActor, playerActor);
        }

        /// <summary>
        /// Waits one frame, then reapplies BossHealth and refills the boss. Anything that changed
        /// its health during that first frame is overridden.
        /// </summary>
        private IEnumerator VerifyBossHealth()
        {
            yield return null;
            if (bossActor != null && bossActor.IsAlive)
            {
                SetHealth(bossActor, BossHealth);
                bossActor.RestoreFullHealth();
            }
        }

        /// <summary>
        /// Sets the runtime health multiplier to desired / (BaseMaxHealth × effects Health),
        /// cancelling those factors. Example: base 2000 with effects Health 1.25 gives 10000 / 2500
        /// = 4. The effects factor is at least 0.1 and 1 without effects; the divisor is at least
        /// 1.
        /// </summary>
        private static void SetHealth(Combatant actor, float desired)
        {
            BradazaCharacterEffectsR29 effects = actor.GetComponent<BradazaCharacterEffectsR29>();
            float oldMax = effects != null ? Mathf.Max(0.1f, effects.Health) : 1f;
            actor.SetRuntimeVitalModifiers(desired / Mathf.Max(1f, actor.BaseMaxHealth * oldMax), 1f);
        }

        private void BossDamaged(Combatant who, DamageInfo damage)
        {
            if (!running || completed || who != bossActor)
            {
                return;
            }

            // A hit landing after the timer ran out refills the boss and counts the run as failed.
            if (Time.time >= endsAt)
            {
                bossActor.RestoreFullHealth();
                Leave("Sure doldu. Kizil Ejderha Krateri basarisiz.");
                return;
            }

            // The one-time enrage fires at or below half health. It switches the fire field and
            // adds one K60 and one K64 near the boss; their deaths are not counted because stage
            // is past the minion stages.
            if (!enraged && bossActor.IsAlive && bossActor.CurrentHealth > 0f && bossActor.HealthNormalized <= 0.5f)
            {
                enraged = true;
                BradazaDragonFireFieldR73 field = bossActor.GetComponent<BradazaDragonFireFieldR73>();
                if (field != null)
                {
                    field.SetEnraged();
                }

                SpawnMinion("K60", 29f, -13f);
                SpawnMinion("K64", 29f, 13f);
                GameSignals.RaiseMessage("Ejderha ikinci evrede: alev halkalarindan kac!");
            }
        }

        private void BossDied(Combatant who, DamageInfo damage)
        {
            if (!running || completed || who != bossActor)
            {
                return;
            }

            // A kill after the timeout still counts as a failure.
            if (Time.time >= endsAt)
            {
                Leave("Sure doldu. Kizil Ejderha Krateri basarisiz.");
                return;
            }

            // Marks the win and stops the displayed timer at this moment. The player then has 55
            // seconds and an F press at the entry to leave.
            completed = true;
            completedAt = Time.time;
            playerActor.SetBossEncounterActiveR60(false);
            ClearMinions();
            var loot = BradazaLootRuntimeR36.Instance;
            // Only the local test loot runtime opens the chest UI automatically.
            GameSignals.RaiseMessage(loot != null && loot.IsLocalTest ? "Kizil Ejderha yenildi! Yerel sandigi topla, giriste F ile cik." : "Kizil Ejderha yenildi! Giriste F ile don. Canli sunucu odulu henuz bagli degil.");
            if (loot != null && loot.IsLocalTest)
            {
                StartCoroutine(OpenLocalLoot());
            }
        }

        /// <summary>
        /// Polls for up to 2 real seconds for a non-empty chest created since the run began and
        /// lying within 9 m of the boss spot. It opens the loot UI for the first match and stops.
        /// </summary>
        private IEnumerator OpenLocalLoot()
        {
            float until = Time.unscaledTime + 2f;
            Vector3 point = Ground(BossPlace);
            while (running && completed && Time.unscaledTime < until)
            {
                BradazaLootRuntimeR36 loot = BradazaLootRuntimeR36.Instance;
                if (loot == null || !loot.IsLocalTest)
                {
                    yield break;
                }

                if (loot.View is not null && loot.View.chests is not null)
                {
                    foreach (LootChestR36 chest in loot.View.chests)
                    {
                        if (chest is null || chest.createdAt < enteredAtUtc || chest.entries is null || chest.entries.Count == 0 || Vector2.Distance(new Vector2(chest.x, chest.z), new Vector2(point.x, point.z)) > 9f)
                        {
                            continue;
                        }

                        BradazaLootUiR36 ui = loot.GetComponent<BradazaLootUiR36>();
                        if (ui != null)
                        {
                            ui.ShowLoot();
                        }

                        yield break;
                    }
                }

                yield return null;
            }
        }

        private void PlayerDied(Combatant who, DamageInfo damage)
        {
            if (!running || who != playerActor)
            {
                return;
            }

            // Dying after the win just ends the run. The flag sends the respawn to the return
            // point.
            if (completed)
            {
                Leave("Kraterden ayrildin.", true);
                return;
            }

            // The first death costs a life and the player respawns at the entry. The second death
            // ends the run.
            deaths++;
            if (deaths >= 2)
            {
                Leave("Iki can hakkin bitti.", true);
                return;
            }

            GameSignals.RaiseMessage("Bir can hakkin kaldi. Giriste yeniden dogacaksin.");
        }

        /// <summary>
        /// After a run ended with the player dead, the respawn returns them to the world. After the
        /// first in-run death, it puts them back at the entry.
        /// </summary>
        private void PlayerRespawned(Combatant who)
        {
            if (who != playerActor)
            {
                return;
            }

            if (exitAfterRespawn)
            {
                exitAfterRespawn = false;
                Teleport(returnPoint);
                return;
            }

            if (running && deaths == 1)
            {
                Teleport(EntryPoint());
            }
        }

        private void Leave(string message, bool playerDead = false)
        {
            // Only a live run can be left, so the repeated timeout and exit paths run this cleanup
            // just once.
            if (!running)
            {
                return;
            }

            // Cleared first, so that handlers fired by the teardown below see the run as over.
            running = false;
            if (playerActor != null)
            {
                playerActor.SetBossEncounterActiveR60(false);
            }

            if (bossActor != null)
            {
                bossActor.Died -= BossDied;
                bossActor.Damaged -= BossDamaged;
            }

            bossActor = null;
            ClearMinions();
            RestoreFog();
            if (spiderMap != null)
            {
                spiderMap.enabled = spiderWasEnabled;
            }

            spiderMap = null;
            // A dead or missing player is not teleported now. PlayerRespawned does it when they
            // come back.
            exitAfterRespawn = playerDead || playerActor == null || !playerActor.IsAlive;
            if (player != null && !exitAfterRespawn)
            {
                Teleport(returnPoint);
            }

            if (arena != null)
            {
                UnityEngine.Object.Destroy(arena);
            }

            arena = null;
            vents.Clear();
            // Destroys the arena's runtime assets but not gateAssets, so the world gate keeps its
            // materials.
            foreach (UnityEngine.Object instance in instanceAssets)
            {
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }

            instanceAssets.Clear();
            GameSignals.RaiseMessage(message);
        }

        /// <summary>
        /// Moves the player instantly. A CharacterController is disabled during the write because
        /// an enabled one overrides direct transform changes.
        /// </summary>
        private void Teleport(Vector3 destination)
        {
            if (player == null)
            {
                return;
            }

            player.CancelDestination();
            CharacterController cc = player.GetComponent<CharacterController>();
            bool old = cc != null && cc.enabled;
            if (old)
            {
                cc.enabled = false;
            }

            Vector3 delta = destination - player.transform.position;
            player.transform.position = destination;
            if (old)
            {
                cc.enabled = true;
            }

            Camera cam = Camera.main;
            if (cam != null)
            {
                // Shifts the main camera by the same offset, then rebinds its isometric controller
                // to the player.
                cam.transform.position += delta;
                IsometricCameraController controller = cam.GetComponent<IsometricCameraController>();
                if (controller != null)
                {
                    controller.Bind(player.transform, player.GetComponent<PlayerInputReader>());
                }
            }
        }

        /// <summary>
        /// The entry point is lifted 1.2 m above ground so the player does not spawn inside the
        /// floor.
        /// </summary>
        private Vector3 EntryPoint()
        {
            return Ground(Entry) + Vector3.up * 1.2f;
        }

        /// <summary>
        /// Turns an arena-local x,z into a world point on the terrain surface. Its y input is
        /// ignored.
        /// </summary>
        internal static Vector3 Ground(Vector3 local)
        {
            return Origin + new Vector3(local.x, Height(local.x, local.z), local.z);
        }

        /// <summary>
        /// Same as Ground but takes world x,z, converting them to arena-local before sampling
        /// Height.
        /// </summary>
        internal static Vector3 WorldGround(Vector3 world)
        {
            return new Vector3(world.x, Origin.y + Height(world.x - Origin.x, world.z - Origin.z), world.z);
        }

        /// <summary>
        /// Smoothstep: 0 at or below from, 1 at or above to, eased in between. The midpoint gives
        /// 0.5.
        /// </summary>
        private static float Smooth(float from, float to, float x)
        {
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Centre line of the path in z, a sine of amplitude 5.4 and period about 121 m. At the
        /// entry x of -80 it is exactly 0.
        /// </summary>
        private static float PathZ(float x)
        {
            return 5.4f * Mathf.Sin((x + 80f) * 0.052f);
        }

        /// <summary>
        /// Arena-local terrain height at x,z, shared by the floor mesh and every placement. Example
        /// at the boss centre (43, 0): the bowl and flat factors are 1, so body is 0, entry adds
        /// 3.1, plateau adds 11 - 6 = 5 and rim adds 0. That gives 8.1 plus (rough - 0.5) × 0.95.
        /// </summary>
        private static float Height(float x, float z)
        {
            // Bowl factor: 1 within 28 m of the boss centre, falling to 0 at 42 m.
            float target = 1f - Smooth(28f, 42f, Vector2.Distance(new Vector2(x, z), new Vector2(43f, 0f)));
            // Path factor: 1 within 9 m of the path centre, fading out by 21 m, and fading along x
            // between 35 and 58 where the path meets the bowl.
            float path = (1f - Smooth(9f, 21f, Mathf.Abs(z - PathZ(x)))) * (1f - Smooth(35f, 58f, x));
            float flat = Mathf.Max(target, path);
            float rough = Mathf.PerlinNoise((x + 149f) * 0.037f, (z + 101f) * 0.037f);
            float fine = Mathf.PerlinNoise((x + 255f) * 0.12f, (z + 133f) * 0.12f);
            // Rough ground of amplitude 4 to 14, suppressed wherever the bowl or path factor
            // flattens it.
            float body = (1f - flat) * (4f + rough * 7f + fine * 3f);
            // A ramp of up to 3.1 across x from -70 to 28.
            float entry = Smooth(-70f, 28f, x) * 3.1f;
            // Rises 11 between x -59 and -23, then drops 6 between -10 and 18, leaving a net 5
            // near the bowl.
            float plateau = 11f * Smooth(-59f, -23f, x) - 6f * Smooth(-10f, 18f, x);
            // A ridge up to 2.8 high running 19 m to one side of the path, present from x about
            // -44 and gone by x 24.
            float rim = 2.8f * Smooth(-44f, -18f, x) * (1f - Smooth(7f, 24f, Mathf.Abs(z - PathZ(x) - 19f))) * (1f - Smooth(4f, 24f, x));
            // The last term adds a small ripple even on flattened ground.
            return entry + plateau + body + rim + (rough - 0.5f) * (flat * 0.55f + 0.4f);
        }

        /// <summary>
        /// Coroutine that builds the whole arena under root in arena-local space. It yields every
        /// few steps to spread the cost over frames, and records every created asset in
        /// instanceAssets.
        /// </summary>
        private IEnumerator BuildArena(Transform root)
        {
            Material basalt = MakeMaterial("Krater siyah bazalt", new Color(0.27f, 0.24f, 0.22f));
            Material road = MakeMaterial("Yanmis tas patika", new Color(0.38f, 0.29f, 0.22f));
            Material wall = MakeMaterial("Krater dik kaya", new Color(0.16f, 0.15f, 0.15f));
            Material ember = MakeMaterial("Lav penceresi", new Color(0.95f, 0.24f, 0.045f), true);
            Texture2D texture = null;
            yield return BuildBasaltTexture(t => texture = t);
            // URP materials read _BaseMap. Other shaders fall back to mainTexture.
            if (basalt.HasProperty("_BaseMap")) basalt.SetTexture("_BaseMap", texture); else basalt.mainTexture = texture;
            if (road.HasProperty("_BaseMap")) road.SetTexture("_BaseMap", texture); else road.mainTexture = texture;
            GameObject floor = new GameObject("R73_Basalt_Yer_MeshCollider");
            floor.transform.SetParent(root, false);
            Mesh mesh = new Mesh { name = "R73_Yukseklikli_Krater" };
            const int segmentsX = 120;
            const int segmentsZ = 90;
            // A 120 × 90 cell grid spanning x -96 to 100 and z -74 to 74, about 1.6 m per cell.
            // Its 11,011 vertices stay under the 65,535 limit of the default 16-bit index format.
            var vertices = new Vector3[(segmentsX + 1) * (segmentsZ + 1)];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[segmentsX * segmentsZ * 6];
            for (int iz = 0; iz <= segmentsZ; iz++)
            {
                for (int ix = 0; ix <= segmentsX; ix++)
                {
                    int i = iz * (segmentsX + 1) + ix;
                    float x = Mathf.Lerp(-96f, 100f, ix / (float)segmentsX);
                    float z = Mathf.Lerp(-74f, 74f, iz / (float)segmentsZ);
                    vertices[i] = new Vector3(x, Height(x, z), z);
                    uv[i] = new Vector2(x * 0.078f, z * 0.078f);
                    // The last row and column only close the cells before them, so they add no
                    // triangles of their own.
                    if (ix == segmentsX || iz == segmentsZ)
                    {
                        continue;
                    }

                    // Each cell writes two triangles, using the vertex above it in z
                    // (+segmentsX+1) and the next vertex in x (+1).
                    int q = (iz * segmentsX + ix) * 6;
                    triangles[q] = i;
                    triangles[q + 1] = i + segmentsX + 1;
                    triangles[q + 2] = i + 1;
                    triangles[q + 3] = i + 1;
                    triangles[q + 4] = i + segmentsX + 1;
                    triangles[q + 5] = i + segmentsX + 2;
                }

                // Yields after every 16 rows.
                if (iz % 16 == 15)
                {
                    yield return null;
                }
            }

            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            floor.AddComponent<MeshFilter>().sharedMesh = mesh;
            floor.AddComponent<MeshRenderer>().sharedMaterial = basalt;
            // The floor mesh also serves as its collider, so the player walks on exactly the
            // Height surface.
            floor.AddComponent<MeshCollider>().sharedMesh = mesh;
            instanceAssets.Add(mesh);
            BuildRoad(root, road);
            yield return null;
            // A fixed seed gives the same rock layout on every run.
            var random = new System.Random(7303);
            for (int i = 0; i < 145; i++)
            {
                float x = -91f + (float)random.NextDouble() * 181f;
                float z = -68f + (float)random.NextDouble() * 136f;
                // Keeps scattered rocks more than 13 m from the path centre and 30 m from the boss
                // centre. Rejected draws reduce the count rather than being redrawn.
                if (Mathf.Abs(z - PathZ(x)) < 13f || Vector2.Distance(new Vector2(x, z), new Vector2(43f, 0f)) < 30f)
                {
                    continue;
                }

                float rockScale = 1.4f + (float)random.NextDouble() * 4f;
                JaggedRock(root, x, z, rockScale, i % 6 == 0 ? road : wall, false);
                if (i % 25 == 24)
                {
                    yield return null;
                }
            }

            // Twenty rocks with colliders ring the bowl at radius 37. Entries 9, 10 and 11, near
            // angle π, fall within x < 13 and |z| < 13 and are skipped, leaving an opening toward
            // the path.
            for (int i = 0; i < 20; i++)
            {
                float angle = i * Mathf.PI / 10f;
                float x = 43f + Mathf.Cos(angle) * 37f;
                float z = Mathf.Sin(angle) * 37f;
                if (x < 13f && Mathf.Abs(z) < 13f)
                {
                    continue;
                }

                JaggedRock(root, x, z, 5f + i % 3, wall, true);
            }

            yield return null;
            for (int i = 0; i < 7; i++)
            {
                // Watchposts every 13.4 m in x, alternating 18 m to either side of the path.
                float x = -78f + i * 13.4f;
                float z = PathZ(x) + (i % 2 == 0 ? 18f : -18f);
                Watchpost(root, x, z, wall, road);
            }

            yield return null;
            for (int i = 0; i < 9; i++)
            {
                // Lava pools every 14 m, alternating 20 m to either side in the opposite order to
                // the watchposts.
                float x = -68f + i * 14f;
                float z = PathZ(x) + (i % 2 == 0 ? -20f : 20f);
                LavaPool(root, x, z, 2.8f + i % 3, ember, road);
            }

            // The three vents sit on the path centre line. Their index staggers their first
            // eruptions.
            CreateVent(root, -44f, 0, ember);
            CreateVent(root, -18f, 1, ember);
            CreateVent(root, 5f, 2, ember);
            yield return null;
            RuinedGate(root, -50f, wall, road);
            RuinedGate(root, -14f, wall, road);
            // Nine spires on a ring of radius 26 and fourteen glowing cracks on radius 29 around
            // the boss centre.
            for (int i = 0; i < 9; i++)
            {
                float angle = i * Mathf.PI * 2f / 9f;
                float x = 43f + Mathf.Cos(angle) * 26f;
                float z = Mathf.Sin(angle) * 26f;
                BasaltSpire(root, x, z, 7f + i % 3 * 1.4f, wall);
            }

            for (int i = 0; i < 14; i++)
            {
                float angle = i * Mathf.PI * 2f / 14f;
                float x = 43f + Mathf.Cos(angle) * 29f;
                float z = Mathf.Sin(angle) * 29f;
                Crack(root, new Vector3(x, Height(x, z), z), angle + 0.7f, 2.5f + i % 4, ember);
            }

            Ring(root, "Ejderha oymasi", new Vector3(43f, 0f, 0f), 14f, road, 0.16f);
            GameObject glow = new GameObject("Krater ates yansimasi");
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = new Vector3(43f, Height(43f, 0f) + 15f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 52f;
            light.intensity = 2f;
            light.color = new Color(1f, 0.37f, 0.14f);
            Sphere(root, "Donus tasi", new Vector3(-80f, Height(-80f, 0f) + 1f, 0f), new Vector3(0.9f, 2f, 0.9f), ember);
        }

        /// <summary>
        /// Builds the visible path as a strip of 121 cross-sections from x -87 to 18: 242 vertices
        /// and 120 quads of two triangles each, so 720 indices. It has no collider; the floor mesh
        /// below carries the player.
        /// </summary>
        private void BuildRoad(Transform root, Material road)
        {
            var vertices = new Vector3[242];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[720];
            for (int i = 0; i <= 120; i++)
            {
                float x = Mathf.Lerp(-87f, 18f, i / 120f);
                float center = PathZ(x);
                // Half-width grows from 7.5 to 10 between x -5 and 15.
                float width = Mathf.Lerp(7.5f, 10f, Smooth(-5f, 15f, x));
                for (int side = 0; side < 2; side++)
                {
                    float z = center + (side == 0 ? -width : width);
                    int index = i * 2 + side;
                    // Lifted 0.09 above the floor so the two surfaces do not flicker against each
                    // other.
                    vertices[index] = new Vector3(x, Height(x, z) + 0.09f, z);
                    uv[index] = new Vector2(x * 0.08f, z * 0.08f);
                }

                if (i == 120)
                {
                    continue;
                }

                int q = i * 6;
                int p = i * 2;
                triangles[q] = p;
                triangles[q + 1] = p + 1;
                triangles[q + 2] = p + 2;
                triangles[q + 3] = p + 1;
                triangles[q + 4] = p + 3;
                triangles[q + 5] = p + 2;
            }

            Surface(root, "Tas yol", vertices, uv, triangles, road);
            // Six flat steps placed in a diagonal line to one side of the path's end.
            for (int i = 0; i < 6; i++)
            {
                float x = 7f + i * 3f;
                float z = -13f - i * 1.1f;
                Block(root, "Yikik basamak", new Vector3(x, Height(x, z) + 0.1f, z), new Vector3(2.8f, 0.2f, 1.8f), road, false);
            }
        }

        /// <summary>
        /// Creates a render-only mesh object with no collider and records the mesh for destruction.
        /// </summary>
        private void Surface(Transform root, string name, Vector3[] vertices, Vector2[] uv, int[] triangles, Material material)
        {
            Mesh surface = new Mesh { name = name };
            surface.vertices = vertices;
            surface.uv = uv;
            surface.triangles = triangles;
            surface.RecalculateNormals();
            surface.RecalculateBounds();
            instanceAssets.Add(surface);
            GameObject instance = new GameObject(name);
            instance.transform.SetParent(root, false);
            instance.AddComponent<MeshFilter>().sharedMesh = surface;
            instance.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// A ruined post: a base and two walls with colliders, plus one rock without a collider.
        /// </summary>
        private void Watchpost(Transform root, float x, float z, Material dark, Material worn)
        {
            float h = Height(x, z);
            Block(root, "Nobet tabani", new Vector3(x, h + 0.35f, z), new Vector3(5.5f, 0.7f, 5.5f), worn, true);
            Block(root, "Yikik duvar", new Vector3(x, h + 2.1f, z - 2.1f), new Vector3(5.2f, 3.2f, 0.7f), dark, true);
            Block(root, "Yikik duvar kenari", new Vector3(x - 2.1f, h + 1.2f, z), new Vector3(0.7f, 1.7f, 4f), dark, true);
            JaggedRock(root, x + 1.2f, z + 1.3f, 2f, worn, false);
        }

        /// <summary>
        /// One gate-like pair of rocks 16 m either side of the path centre. The larger rock on each
        /// side has a collider.
        /// </summary>
        private void RuinedGate(Transform root, float x, Material dark, Material worn)
        {
            float center = PathZ(x);
            foreach (int direction in new[] { -1, 1 })
            {
                float z = center + direction * 16f;
                JaggedRock(root, x, z, 5.2f, dark, true);
                JaggedRock(root, x + 2.2f, z + direction * 3.1f, 3.1f, worn, false);
            }
        }

        private void BasaltSpire(Transform root, float x, float z, float height, Material dark)
        {
            float h = Height(x, z);
            // Rotation comes from position only, so the same spire always looks the same.
            Block(root, "Obsidyen dikit", new Vector3(x, h + height * 0.5f, z), new Vector3(1.6f, height, 1.9f), dark, false).transform.localRotation = Quaternion.Euler(0f, (x * 13f) % 180f, (x + z) % 14f);
            JaggedRock(root, x, z, 2.5f, dark, false);
        }

        /// <summary>
        /// A flat fan of 24 triangles on an ellipse, its z radius 70% of its x radius, with each
        /// rim vertex following the terrain. A terrain-following ring is drawn around it.
        /// </summary>
        private void LavaPool(Transform root, float x, float z, float radius, Material lava, Material rim)
        {
            float h = Height(x, z);
            var vertices = new Vector3[25];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[72];
            vertices[0] = new Vector3(x, h + 0.1f, z);
            for (int i = 0; i < 24; i++)
            {
                float angle = i * Mathf.PI * 2f / 24f;
                float px = x + Mathf.Cos(angle) * radius;
                float pz = z + Mathf.Sin(angle) * radius * 0.7f;
                vertices[i + 1] = new Vector3(px, Height(px, pz) + 0.11f, pz);
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = (i + 1) % 24 + 1;
                triangles[i * 3 + 2] = i + 1;
            }

            Surface(root, "Lav yarigi", vertices, uv, triangles, lava);
            Ring(root, "Lav kenari", new Vector3(x, 0f, z), radius, rim, 0.11f);
        }

        /// <summary>
        /// Creates one vent: a terrain-following warning ring of radius 3.1, the same radius
        /// UpdateVents uses for damage, and a point light. Both stay hidden until the vent warns.
        /// </summary>
        private void CreateVent(Transform root, float x, int index, Material ember)
        {
            float z = PathZ(x);
            Vector3 center = new Vector3(x, Height(x, z), z);
            GameObject instance = new GameObject($"R74_Krater_Lav_Bacasi_{index + 1}");
            instance.transform.SetParent(root, false);
            instance.transform.localPosition = center;
            LineRenderer warning = instance.AddComponent<LineRenderer>();
            warning.useWorldSpace = false;
            warning.loop = true;
            warning.positionCount = 40;
            warning.widthMultiplier = 0.12f;
            warning.sharedMaterial = ember;
            warning.startColor = warning.endColor = new Color(1f, 0.55f, 0.15f);
            warning.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < warning.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / warning.positionCount;
                float px = x + Mathf.Cos(angle) * 3.1f;
                float pz = z + Mathf.Sin(angle) * 3.1f;
                // Ring positions are stored relative to the vent centre because the LineRenderer
                // uses local space.
                warning.SetPosition(i, new Vector3(px - x, Height(px, pz) - center.y + 0.2f, pz - z));
            }

            warning.enabled = false;
            Light glow = instance.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.39f, 0.12f);
            glow.range = 7.5f;
            glow.intensity = 2.2f;
            glow.enabled = false;
            Crack(root, center, 0.4f, 3.2f, ember);
            Crack(root, center, 2f, 2.6f, ember);
            // The first eruption comes 4.5, 6.9 and 9.3 s after the build for vents 0, 1 and 2.
            vents.Add(new CraterVent { Center = Ground(new Vector3(x, 0f, z)), Warning = warning, Glow = glow, Next = Time.time + 4.5f + index * 2.4f });
        }

        /// <summary>
        /// Moves each vent through idle (0), warning (1) and eruption (2). Nothing advances while
        /// the player is dead.
        /// </summary>
        private void UpdateVents()
        {
            if (playerActor == null || !playerActor.IsAlive)
            {
                return;
            }

            foreach (CraterVent vent in vents)
            {
                if (vent.Warning == null || vent.Glow == null)
                {
                    continue;
                }

                if (vent.State == 0 && Time.time >= vent.Next)
                {
                    vent.State = 1;
                    vent.WarnUntil = Time.time + 1.35f;
                    vent.Warning.enabled = vent.Glow.enabled = true;
                    // The warning message appears only to a player within 12 m.
                    if (FlatDistance(player.transform.position, vent.Center) < 12f)
                    {
                        GameSignals.RaiseMessage("Lav bacasi aciliyor! Isaretli daireden kac.");
                    }
                }

                if (vent.State == 1)
                {
                    // Over the 1.35 s warning the ring width grows from 0.12 to 0.24.
                    vent.Warning.widthMultiplier = 0.12f + 0.12f * (1f - Mathf.Clamp01((vent.WarnUntil - Time.time) / 1.35f));
                    if (Time.time < vent.WarnUntil)
                    {
                        // A vent still warning skips the eruption checks below.
                        continue;
                    }

                    vent.State = 2;
                    vent.ActiveUntil = Time.time + 0.75f;
                    vent.Warning.widthMultiplier = 0.32f;
                    ProceduralCombatVfx vfx = GetComponent<ProceduralCombatVfx>();
                    if (vfx == null)
                    {
                        vfx = gameObject.AddComponent<ProceduralCombatVfx>();
                    }

                    vfx.PlayFireImpact(vent.Center + Vector3.up * 0.2f, new Color(1f, 0.41f, 0.11f), 2.8f);
                    // Damage is dealt once per eruption, on the step that enters state 2. The
                    // player is hit only within 3.1 m horizontally and less than 3.5 m above the
                    // vent centre.
                    if (FlatDistance(player.transform.position, vent.Center) <= 3.1f && playerActor.AimPoint.y - vent.Center.y < 3.5f)
                    {
                        // Deals the larger of 45 and 5.5% of maximum health: 55 for 1000 max, 45
                        // for 600.
                        playerActor.ApplyDamage(new DamageInfo(gameObject, Mathf.Max(45f, playerActor.MaxHealth * 0.055f), playerActor.AimPoint, BradazaDamageKind.Fire));
                    }
                }

                if (vent.State == 2 && Time.time >= vent.ActiveUntil)
                {
                    vent.Warning.enabled = vent.Glow.enabled = false;
                    vent.State = 0;
                    // After the 0.75 s eruption the vent rests 10 s before warning again.
                    vent.Next = Time.time + 10f;
                }
            }
        }

        /// <summary>
        /// A straight glowing line centred on center. Only its two ends are set 0.14 above the
        /// ground, so the middle does not follow the terrain.
        /// </summary>
        private void Crack(Transform root, Vector3 center, float angle, float length, Material ember)
        {
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 start = center - direction * length * 0.5f;
            Vector3 end = center + direction * length * 0.5f;
            start.y = Height(start.x, start.z) + 0.14f;
            end.y = Height(end.x, end.z) + 0.14f;
            Line(root, "Cizik kor", ember, start, end, 0.13f);
        }

        /// <summary>
        /// A closed 48-point line following the terrain 0.17 above the ground. Only center's x and
        /// z are used.
        /// </summary>
        private void Ring(Transform root, string name, Vector3 center, float radius, Material material, float width)
        {
            LineRenderer ring = new GameObject(name).AddComponent<LineRenderer>();
            ring.transform.SetParent(root, false);
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.widthMultiplier = width;
            ring.positionCount = 48;
            ring.sharedMaterial = material;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / ring.positionCount;
                float x = center.x + Mathf.Cos(angle) * radius;
                float z = center.z + Mathf.Sin(angle) * radius;
                ring.SetPosition(i, new Vector3(x, Height(x, z) + 0.17f, z));
            }
        }

        private static void Line(Transform root, string name, Material material, Vector3 start, Vector3 end, float width)
        {
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(root, false);
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.widthMultiplier = width;
            line.sharedMaterial = material;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Builds a rough nine-sided rock: a base ring, a narrower top ring and a peak. Its shape,
        /// rotation and scale depend only on x, z and size, so the same position always gives the
        /// same rock.
        /// </summary>
        private void JaggedRock(Transform root, float x, float z, float size, Material material, bool collider)
        {
            GameObject rock = new GameObject("Yarilmis bazalt");
            rock.transform.SetParent(root, false);
            // Lifted by 0.23 × size while the base lies at -0.38 × 0.8 × size, so the base sinks
            // about 0.07 × size into the ground.
            rock.transform.localPosition = new Vector3(x, Height(x, z) + size * 0.23f, z);
            rock.transform.localRotation = Quaternion.Euler(0f, (x * 41f + z * 19f) % 360f, 0f);
            rock.transform.localScale = new Vector3(size, size * 0.8f, size * 0.9f);
            var vertices = new Vector3[19];
            var triangles = new int[81];
            int seed = Mathf.Abs(Mathf.RoundToInt(x * 17f + z * 71f));
            for (int i = 0; i < 9; i++)
            {
                float angle = i * Mathf.PI * 2f / 9f;
                // Ring radius ranges from 0.78 to 1.068, varied per corner by the position seed.
                float radius = 0.78f + (i * 37 + seed) % 19 * 0.016f;
                vertices[i] = new Vector3(Mathf.Cos(angle) * radius, -0.38f, Mathf.Sin(angle) * radius);
                vertices[9 + i] = new Vector3(Mathf.Cos(angle) * radius * 0.8f, 0.33f + i % 4 * 0.05f, Mathf.Sin(angle) * radius * 0.8f);
                int next = (i + 1) % 9;
                int t = i * 9;
                triangles[t] = i;
                triangles[t + 1] = next;
                triangles[t + 2] = 9 + i;
                triangles[t + 3] = 9 + i;
                triangles[t + 4] = next;
                triangles[t + 5] = 9 + next;
                triangles[t + 6] = 9 + i;
                triangles[t + 7] = 9 + next;
                triangles[t + 8] = 18;
            }

            vertices[18] = new Vector3(0f, 0.64f, 0f);
            // Swaps the second and third index of every triangle, reversing the winding order of
            // the whole rock.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int tmp = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = tmp;
            }

            Mesh mesh = new Mesh { name = "R73_Kaya" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            rock.AddComponent<MeshFilter>().sharedMesh = mesh;
            rock.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (collider)
            {
                rock.AddComponent<MeshCollider>().sharedMesh = mesh;
            }

            instanceAssets.Add(mesh);
        }

        /// <summary>
        /// Coroutine that makes a tiling 256 × 256 basalt texture from three noise layers. It
        /// yields every 16 rows and hands the result back through onReady, since an iterator cannot
        /// return a value.
        /// </summary>
        private IEnumerator BuildBasaltTexture(Action<Texture2D> onReady)
        {
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGB24, false) { name = "R73_Bazalt_Dokusu", wrapMode = TextureWrapMode.Repeat };
            var pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float broad = Mathf.PerlinNoise(x * 0.039f + 17f, y * 0.039f + 12f);
                    float grain = Mathf.PerlinNoise(x * 0.24f + 45f, y * 0.24f + 21f);
                    float vein = Mathf.PerlinNoise(x * 0.083f + 3f, y * 0.066f + 39f);
                    // A narrow band of the vein noise, 0.48 to 0.53, darkens pixels to 46% to draw
                    // fissures.
                    float fissure = vein > 0.48f && vein < 0.53f ? 0.46f : 1f;
                    float shade = (0.25f + broad * 0.45f + grain * 0.2f) * fissure;
                    pixels[y * 256 + x] = new Color(shade * 0.9f, shade * 0.74f, shade * 0.67f);
                }

                if (y % 16 == 15)
                {
                    yield return null;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            instanceAssets.Add(texture);
            onReady(texture);
        }

        /// <summary>
        /// Creates a tracked material, preferring URP Unlit for emissive and URP Lit otherwise,
        /// then Standard, then Sprites/Default.
        /// </summary>
        private Material MakeMaterial(string name, Color color, bool emission = false)
        {
            Shader shader = Shader.Find(emission ? "Universal Render Pipeline/Unlit" : "Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            Material material = new Material(shader) { name = name, color = color };
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.08f);
            }

            if (emission && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is set 1.5 times brighter than the base colour.
                material.SetColor("_EmissionColor", color * 1.5f);
            }

            instanceAssets.Add(material);
            return material;
        }

        /// <summary>
        /// Creates a cube at a local position. Its collider is destroyed unless one is wanted. The
        /// cube is returned so callers can rotate it.
        /// </summary>
        private static GameObject Block(Transform root, string name, Vector3 at, Vector3 scale, Material material, bool collider)
        {
            GameObject instance = GameObject.CreatePrimitive(PrimitiveType.Cube);
            instance.name = name;
            instance.transform.SetParent(root, false);
            instance.transform.localPosition = at;
            instance.transform.localScale = scale;
            instance.GetComponent<Renderer>().sharedMaterial = material;
            if (!collider)
            {
                // Object.Destroy is deferred to the end of the frame, so the collider briefly
                // exists.
                UnityEngine.Object.Destroy(instance.GetComponent<Collider>());
            }

            return instance;
        }

        /// <summary>
        /// A sphere without a collider, used only for decoration.
        /// </summary>
        private static void Sphere(Transform root, string name, Vector3 at, Vector3 scale, Material material)
        {
            GameObject instance = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            instance.name = name;
            instance.transform.SetParent(root, false);
            instance.transform.localPosition = at;
            instance.transform.localScale = scale;
            instance.GetComponent<Renderer>().sharedMaterial = material;
            UnityEngine.Object.Destroy(instance.GetComponent<Collider>());
        }

        /// <summary>
        /// Saves the scene's fog, then applies a linear reddish fog from 44 to 115 m for the
        /// crater.
        /// </summary>
        private void SaveFog()
        {
            oldFog = RenderSettings.fog;
            oldFogColor = RenderSettings.fogColor;
            oldFogMode = RenderSettings.fogMode;
            oldFogStart = RenderSettings.fogStartDistance;
            oldFogEnd = RenderSettings.fogEndDistance;
            fogSaved = true;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(0.19f, 0.12f, 0.11f);
            RenderSettings.fogStartDistance = 44f;
            RenderSettings.fogEndDistance = 115f;
        }

        private void RestoreFog()
        {
            if (!fogSaved)
            {
                return;
            }

            RenderSettings.fog = oldFog;
            RenderSettings.fogColor = oldFogColor;
            RenderSettings.fogMode = oldFogMode;
            RenderSettings.fogStartDistance = oldFogStart;
            RenderSettings.fogEndDistance = oldFogEnd;
            fogSaved = false;
        }

        private void OnGUI()
        {
            // Nothing is drawn for a dead or missing player or while the hero selection screen is
            // open.
            if (player == null || playerActor == null || !playerActor.IsAlive || HeroSelectionScreen.ActiveScreen != null)
            {
                return;
            }

            if (timerStyle is null)
            {
                timerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
                timerStyle.normal.textColor = new Color(1f, 0.82f, 0.59f);
                smallStyle = new GUIStyle(timerStyle) { fontSize = 13 };
                titleStyle = new GUIStyle(timerStyle) { fontSize = 16 };
            }

            // Within 10 m of the gate, a panel with an entry button offers the same entry as the F
            // press, under the same conditions.
            if (!running && gate != null && FlatDistance(player.transform.position, gate.transform.position) < 10f)
            {
                Rect panel = new Rect(Screen.width * 0.5f - 205f, Screen.height - 129f, 410f, 66f);
                GUI.Box(panel, GUIContent.none);
                GUI.Label(new Rect(panel.x, panel.y + 3f, panel.width, 27f), "KIZIL EJDERHA  |  15 dakika  |  2 can", titleStyle);
                if (GUI.Button(new Rect(panel.x + 100f, panel.y + 36f, 210f, 27f), loading ? "Yukleniyor..." : "F - Kratere gir") && !loading && ReadyInput())
                {
                    loadingRoutine = StartCoroutine(Enter());
                }
            }

            if (!running)
            {
                return;
            }

            Rect timer = new Rect(242f, 14f, 82f, 30f);
            GUI.Box(timer, GUIContent.none);
            // After a win the countdown stops at the time left when the boss died. For example,
            // 754 seconds shows as 12:34.
            int remaining = Mathf.Max(0, Mathf.CeilToInt(endsAt - (completed ? completedAt : Time.time)));
            GUI.Label(timer, $"{remaining / 60:00}:{remaining % 60:00}", timerStyle);
            // The exit hint appears at 8 m, slightly earlier than the 6 m range at which Update
            // accepts the F press.
            if (FlatDistance(player.transform.position, EntryPoint()) < 8f)
            {
                GUI.Label(new Rect(Screen.width * 0.5f - 122f, Screen.height - 70f, 244f, 26f), "F - Dunyaya don", smallStyle);
            }
        }

        /// <summary>
        /// Tears down everything this component owns whether or not a run is live, including the
        /// gate and its materials.
        /// </summary>
        private void OnDestroy()
        {
            if (loadingRoutine is not null)
            {
                StopCoroutine(loadingRoutine);
            }

            if (playerActor != null)
            {
                playerActor.Died -= PlayerDied;
                playerActor.Respawned -= PlayerRespawned;
                playerActor.SetBossEncounterActiveR60(false);
            }

            if (bossActor != null)
            {
                bossActor.Died -= BossDied;
                bossActor.Damaged -= BossDamaged;
            }

            ClearMinions();
            RestoreFog();
            if (spiderMap != null)
            {
                spiderMap.enabled = spiderWasEnabled;
            }

            if (gate != null)
            {
                UnityEngine.Object.Destroy(gate);
            }

            if (arena != null)
            {
                UnityEngine.Object.Destroy(arena);
            }

            foreach (UnityEngine.Object instance in instanceAssets)
            {
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }

            foreach (UnityEngine.Object instance in gateAssets)
            {
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }
        }

        /// <summary>
        /// State of one lava vent, mutated in place by UpdateVents. State 0 is idle until Next, 1
        /// is warning until WarnUntil, and 2 is erupting until ActiveUntil.
        /// </summary>
        private sealed class CraterVent
        {
            public Vector3 Center;
            public LineRenderer Warning;
            public Light Glow;
            public float Next;
            public float WarnUntil;
            public float ActiveUntil;
            public int State;
        }
    }
}
