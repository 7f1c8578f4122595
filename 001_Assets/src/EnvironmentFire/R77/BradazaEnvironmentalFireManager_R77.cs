/*
 * Runs environmental fire through one persistent manager, which keeps a pool of ground fire
 * patches built from particle emitters and a fixed table of burning trees that can set nearby
 * trees alight. Requests come in through IgniteR77, which clamps radius and duration, ignores a
 * repeat of a recent nonzero event id, projects the point onto the ground, ignites registered
 * trees within reach and creates or merges a ground patch. Trees are bucketed in a 5-unit XZ grid
 * (treeGrid, with treeCells as the reverse map), so ignition and spread only scan nearby cells.
 * Update runs a quarter-second tick that fades and stops patches, advances burns and lets each
 * burn spread once, and expires event ids, while a slower refresh chooses which patches are shown.
 * Each scene load clears all of this state and registers trees again one frame later.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.EnvironmentFire.R77
{
    /// <summary>Lightweight ember fire for ordinary foliage with natural cross-ignition.</summary>
    [DefaultExecutionOrder(-850)]
    internal sealed class BradazaEnvironmentalFireManagerR77 : MonoBehaviour
    {
        /// <summary>
        /// Size of the ground patch pool. Slots are reused, and when every slot is busy the patch
        /// that ends soonest is evicted.
        /// </summary>
        private const int MaxGroundPatches = 24;
        /// <summary>
        /// Largest number of patches the LOD refresh shows at once. Any others stay active but are
        /// hidden.
        /// </summary>
        private const int MaxVisiblePatches = 12;
        /// <summary>
        /// Capacity of the burn table. IgniteTreeR77 drops a new tree when every slot is active.
        /// </summary>
        private const int MaxBurningTrees = 72;
        private const float TreeBurnSeconds = 7f;
        private const float SpreadRange = 3.8f;
        /// <summary>
        /// Burns of generation 0 and 1 can spread. A generation 2 tree burns normally but ignites
        /// nothing further.
        /// </summary>
        private const int MaxSpreadGeneration = 2;
        private const float TickSeconds = 0.25f;
        private const float VisualLodDistance = 58f;
        /// <summary>
        /// Edge length of a tree grid cell in world units, on X and Z only. Height plays no part in
        /// bucketing.
        /// </summary>
        private const float GridSize = 5f;

        private static BradazaEnvironmentalFireManagerR77 instance;
        /// <summary>
        /// Once set, stops GetOrCreateR77 from building a new manager while the live one is being
        /// torn down.
        /// </summary>
        private static bool shuttingDown;

        private readonly FirePatchR77[] patches = new FirePatchR77[MaxGroundPatches];
        private readonly BurnStateR77[] burns = new BurnStateR77[MaxBurningTrees];
        /// <summary>
        /// Maps a packed cell key to the trees whose fire point lay in that cell when they were
        /// registered.
        /// </summary>
        private readonly Dictionary<long, List<BradazaFlammableTreeR77>> treeGrid = new Dictionary<long, List<BradazaFlammableTreeR77>>();
        /// <summary>
        /// Stores the key each tree was filed under, so it can be removed from the right list even
        /// after it has moved.
        /// </summary>
        private readonly Dictionary<BradazaFlammableTreeR77, long> treeCells = new Dictionary<BradazaFlammableTreeR77, long>();
        /// <summary>
        /// Maps an event id to the time until which repeats of that id are ignored. The window is
        /// the duration plus 5 seconds, counted from acceptance.
        /// </summary>
        private readonly Dictionary<long, float> acceptedEvents = new Dictionary<long, float>();
        /// <summary>
        /// Scratch list of keys to remove, because the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<long> expiredEvents = new List<long>(16);
        /// <summary>
        /// Reused buffer for ground raycasts. A probe reads at most 16 hits.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[16];
        /// <summary>
        /// Counter that supplies ids for requests arriving with id 0. The first id handed out is 1.
        /// </summary>
        private long localEventId;
        private float nextTick;
        /// <summary>
        /// Setting this to 0 forces a LOD refresh on the next Update.
        /// </summary>
        private float nextLodRefresh;
        private Camera lodCamera;

        internal static BradazaEnvironmentalFireManagerR77 InstanceR77 => instance;

        /// <summary>
        /// Clears the static singleton and the shutdown flag, so GetOrCreateR77 can build a manager
        /// again.
        /// </summary>
        internal static void ResetStaticR77()
        {
            instance = null;
            shuttingDown = false;
        }

        /// <summary>
        /// Returns the live manager. It returns null outside play mode or after shutdown, and
        /// otherwise creates a persistent GameObject. AddComponent runs Awake straight away, and
        /// Awake assigns instance, subscribes to scene loads and schedules tree registration.
        /// </summary>
        internal static BradazaEnvironmentalFireManagerR77 GetOrCreateR77()
        {
            if (instance != null) return instance;
            if (!Application.isPlaying || shuttingDown) return null;

            GameObject go = new GameObject("Bradaza_EnvironmentalFire_R77");
            instance = go.AddComponent<BradazaEnvironmentalFireManagerR77>();
            DontDestroyOnLoad(go);
            return instance;
        }

        /// <summary>
        /// A second copy destroys its own GameObject, so only one manager ever owns the static
        /// instance and the scene-load subscription.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += SceneLoadedR77;
            StartCoroutine(RegisterNamedTreesNextFrameR77());
        }

        /// <summary>
        /// Only the live instance tears down. It marks shutdown, unsubscribes, restores the visuals
        /// of any burning trees through ResetSceneStateR77, and then frees the static slot.
        /// </summary>
        private void OnDestroy()
        {
            if (instance != this) return;
            shuttingDown = true;
            SceneManager.sceneLoaded -= SceneLoadedR77;
            StopAllCoroutines();
            ResetSceneStateR77();
            instance = null;
        }

        /// <summary>
        /// Marks shutdown and unsubscribes but keeps all state. Unsubscribing again in OnDestroy
        /// afterwards has no effect.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (instance != this) return;
            shuttingDown = true;
            SceneManager.sceneLoaded -= SceneLoadedR77;
            StopAllCoroutines();
        }

        /// <summary>
        /// Runs for every scene load, additive ones included, since the mode is ignored. It wipes
        /// all patches, burns and the tree index, then rescans.
        /// </summary>
        private void SceneLoadedR77(Scene scene, LoadSceneMode mode)
        {
            ResetSceneStateR77();
            StartCoroutine(RegisterNamedTreesNextFrameR77());
        }

        /// <summary>
        /// Waits one frame, then finds every active Transform whose name starts with the tree
        /// prefix, adds the flammable component if it is missing, and registers it. Inactive
        /// objects are excluded, so trees enabled later are not found by this scan. Trees that are
        /// already registered are skipped by RegisterTreeR77.
        /// </summary>
        private IEnumerator RegisterNamedTreesNextFrameR77()
        {
            yield return null;
            Transform[] transforms = FindObjectsByType<Transform>(FindObjectsInactive.Exclude);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                if (transform == null || !transform.name.StartsWith("R76_Tree_", System.StringComparison.Ordinal)) continue;
                BradazaFlammableTreeR77 tree = transform.GetComponent<BradazaFlammableTreeR77>();
                if (tree == null) tree = transform.gameObject.AddComponent<BradazaFlammableTreeR77>();
                RegisterTreeR77(tree);
            }
        }

        internal void IgniteR77(BradazaEnvironmentalFireRequestR77 request)
        {
            float now = Time.time;
            // For example, a radius of 20 becomes 12 and a duration of 0.2 becomes 0.5.
            request.radius = Mathf.Clamp(request.radius, 0.35f, 12f);
            request.duration = Mathf.Clamp(request.duration, 0.5f, 15f);
            // With duration 3, an id accepted at t=10 blocks the same id until t=18. A repeat
            // inside that window is dropped entirely, and a later one is accepted again and
            // re-arms the window.
            if (request.eventId != 0L)
            {
                if (acceptedEvents.TryGetValue(request.eventId, out float acceptedUntil) && acceptedUntil > now) return;
                acceptedEvents[request.eventId] = now + request.duration + 5f;
            }
            else request.eventId = ++localEventId;

            Vector3 groundPoint = ProjectToGroundR77(request.point);
            if (request.igniteTrees) IgniteTreesInRadiusR77(groundPoint, request.radius, request.eventId, 0);
            if (request.showGroundVisual) CreateOrMergePatchR77(groundPoint, request.radius, now + request.duration, true);
            // Forces a LOD pass on the next Update, so a new patch can be shown without waiting up
            // to 0.75 s.
            nextLodRefresh = 0f;
        }

        /// <summary>
        /// Files a tree under the cell of its current fire point. Registering a tree twice does
        /// nothing, so a tree that has moved needs RefreshTreeR77 to be filed again.
        /// </summary>
        internal void RegisterTreeR77(BradazaFlammableTreeR77 tree)
        {
            if (tree == null || treeCells.ContainsKey(tree)) return;
            long key = GridKeyR77(tree.FirePointR77);
            if (!treeGrid.TryGetValue(key, out List<BradazaFlammableTreeR77> list))
            {
                list = new List<BradazaFlammableTreeR77>(8);
                treeGrid.Add(key, list);
            }
            list.Add(tree);
            treeCells.Add(tree, key);
        }

        /// <summary>
        /// Re-files a tree under its current cell. Because unregistering clears the tree's burn,
        /// refreshing a burning tree also puts it out.
        /// </summary>
        internal void RefreshTreeR77(BradazaFlammableTreeR77 tree)
        {
            if (tree == null) return;
            UnregisterTreeR77(tree);
            RegisterTreeR77(tree);
        }

        /// <summary>
        /// Removes the tree from its stored cell, and drops the cell list once it is empty. If the
        /// tree is burning, its visual is reset and its burn slot is freed.
        /// </summary>
        internal void UnregisterTreeR77(BradazaFlammableTreeR77 tree)
        {
            if (tree == null || !treeCells.TryGetValue(tree, out long key)) return;
            treeCells.Remove(tree);
            if (treeGrid.TryGetValue(key, out List<BradazaFlammableTreeR77> list))
            {
                list.Remove(tree);
                if (list.Count == 0) treeGrid.Remove(key);
            }
            int burnIndex = FindBurnR77(tree);
            if (burnIndex >= 0)
            {
                tree.ResetBurnVisualR77();
                burns[burnIndex] = default;
            }
        }

        /// <summary>
        /// The simulation ticks every 0.25 s. LOD refreshes every 0.75 s, or sooner when something
        /// zeroes nextLodRefresh.
        /// </summary>
        private void Update()
        {
            float now = Time.time;
            if (now >= nextTick)
            {
                nextTick = now + TickSeconds;
                TickPatchesR77(now);
                TickBurnsR77(now);
                ExpireEventIdsR77(now);
            }
            if (now >= nextLodRefresh)
            {
                nextLodRefresh = now + 0.75f;
                RefreshVisualLodR77();
            }
        }

        /// <summary>
        /// Moves each patch through its lifecycle: active, then fading once endAt passes (emission
        /// stops for 1.3 s), then stopped once fadeEndAt passes. The else means a single tick moves
        /// a patch at most one stage.
        /// </summary>
        private void TickPatchesR77(float now)
        {
            for (int i = 0; i < patches.Length; i++)
            {
                FirePatchR77 patch = patches[i];
                if (patch == null || !patch.active) continue;
                if (!patch.fading && now >= patch.endAt) patch.BeginFadeR77(now);
                else if (patch.fading && now >= patch.fadeEndAt) patch.StopR77();
            }
        }

        /// <summary>
        /// Ends a burn when its tree has been destroyed or disabled, or its time is up, restoring
        /// the tree's look. Otherwise it updates the burn visual and fires the burn's single spread
        /// attempt once spreadAt passes.
        /// </summary>
        private void TickBurnsR77(float now)
        {
            for (int i = 0; i < burns.Length; i++)
            {
                BurnStateR77 state = burns[i];
                if (!state.active) continue;
                if (state.tree == null || !state.tree.isActiveAndEnabled || now >= state.endAt)
                {
                    if (state.tree != null) state.tree.ResetBurnVisualR77();
                    burns[i] = default;
                    continue;
                }

                // For example, a burn from t=10 to t=17 checked at t=13.5 gives a progress of 0.5.
                float progress = Mathf.InverseLerp(state.startedAt, state.endAt, now);
                state.tree.ApplyBurnVisualR77(progress);
                if (!state.spreadDone && now >= state.spreadAt)
                {
                    state.spreadDone = true;
                    // BurnStateR77 is a struct, so the copy has to be written back. Doing it
                    // before spreading keeps spreadDone stored while SpreadFromR77 fills other
                    // slots.
                    burns[i] = state;
                    if (state.generation < MaxSpreadGeneration) SpreadFromR77(state);
                }
                else
                {
                    burns[i] = state;
                }
            }
        }

        /// <summary>
        /// Picks the single nearest registered tree that is not already burning, within 3.8 units
        /// horizontally. Only the grid cells overlapping the square around the source are scanned.
        /// A nearer candidate replaces the current best, and on a near tie in distance the lower
        /// StableIdR77 wins.
        /// </summary>
        private void SpreadFromR77(BurnStateR77 state)
        {
            BradazaFlammableTreeR77 source = state.tree;
            if (source == null) return;
            BradazaFlammableTreeR77 best = null;
            float bestSqr = SpreadRange * SpreadRange;
            Vector3 sourcePoint = source.FirePointR77;
            // For example, a source at x=7 gives minX = floor(3.2/5) = 0 and maxX = floor(10.8/5)
            // = 2, so cells 0 to 2 are scanned on X.
            int minX = Mathf.FloorToInt((sourcePoint.x - SpreadRange) / GridSize);
            int maxX = Mathf.FloorToInt((sourcePoint.x + SpreadRange) / GridSize);
            int minZ = Mathf.FloorToInt((sourcePoint.z - SpreadRange) / GridSize);
            int maxZ = Mathf.FloorToInt((sourcePoint.z + SpreadRange) / GridSize);
            for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                if (!treeGrid.TryGetValue(GridKeyR77(x, z), out List<BradazaFlammableTreeR77> cell)) continue;
                for (int i = 0; i < cell.Count; i++)
                {
                    BradazaFlammableTreeR77 candidate = cell[i];
                    if (candidate == null || candidate == source || FindBurnR77(candidate) >= 0) continue;
                    Vector3 delta = candidate.FirePointR77 - sourcePoint;
                    delta.y = 0f;
                    float sqr = delta.sqrMagnitude;
                    if (sqr > bestSqr) continue;
                    if (best == null || !Mathf.Approximately(sqr, bestSqr) || candidate.StableIdR77 < best.StableIdR77)
                    {
                        best = candidate;
                        bestSqr = sqr;
                    }
                }
            }
            if (best == null) return;
            // Derives the child burn's id from the parent id and the low 31 bits of the target's
            // StableIdR77. That id feeds the child's spread-delay jitter.
            long childEventId = state.eventId * 397L + (long)((uint)best.StableIdR77 & int.MaxValue);
            IgniteTreeR77(best, childEventId, state.generation + 1);
            // Each spread also lights a small, short patch (radius 1.15, lasting 3.2 s) under the
            // new tree. It merges with a nearby patch if there is one.
            CreateOrMergePatchR77(ProjectToGroundR77(best.FirePointR77), 1.15f, Time.time + 3.2f, true);
            nextLodRefresh = 0f;
        }

        /// <summary>
        /// Scans the cells of a square padded 2 units past the radius. A tree ignites when its
        /// horizontal distance is at most radius + 0.55 × VisualRadiusR77. For example, radius 2
        /// with a visual radius of 4 reaches 4.2.
        /// </summary>
        private void IgniteTreesInRadiusR77(Vector3 point, float radius, long eventId, int generation)
        {
            int minX = Mathf.FloorToInt((point.x - radius - 2f) / GridSize);
            int maxX = Mathf.FloorToInt((point.x + radius + 2f) / GridSize);
            int minZ = Mathf.FloorToInt((point.z - radius - 2f) / GridSize);
            int maxZ = Mathf.FloorToInt((point.z + radius + 2f) / GridSize);
            for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                if (!treeGrid.TryGetValue(GridKeyR77(x, z), out List<BradazaFlammableTreeR77> cell)) continue;
                // Walks backwards so that removing a destroyed entry does not skip the next one.
                for (int i = cell.Count - 1; i >= 0; i--)
                {
                    BradazaFlammableTreeR77 tree = cell[i];
                    if (tree == null) { cell.RemoveAt(i); continue; }
                    Vector3 delta = tree.FirePointR77 - point;
                    delta.y = 0f;
                    float combined = radius + tree.VisualRadiusR77 * 0.55f;
                    if (delta.sqrMagnitude <= combined * combined) IgniteTreeR77(tree, eventId, generation);
                }
            }
        }

        /// <summary>
        /// If the tree is already burning, its end time is pushed to at least now + 7 s, and its
        /// generation and spread time stay as they are. Otherwise it takes the first free slot, and
        /// the tree is dropped if the table is full.
        /// </summary>
        private void IgniteTreeR77(BradazaFlammableTreeR77 tree, long eventId, int generation)
        {
            if (tree == null || !tree.isActiveAndEnabled) return;
            float now = Time.time;
            int activeIndex = FindBurnR77(tree);
            if (activeIndex >= 0)
            {
                BurnStateR77 active = burns[activeIndex];
                active.endAt = Mathf.Max(active.endAt, now + TreeBurnSeconds);
                burns[activeIndex] = active;
                return;
            }

            int slot = -1;
            for (int i = 0; i < burns.Length; i++)
            {
                if (!burns[i].active)
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0) return;

            // The jitter is the low 10 bits of StableIdR77 XOR eventId, a value from 0 to 1023.
            // That maps the spread delay to between 2 and 4 s; for example, jitter 512 gives about
            // 3.0 s.
            float hashJitter = (tree.StableIdR77 ^ (ulong)eventId) & 1023;
            float delay = 2f + (hashJitter / 1023f) * 2f;
            burns[slot] = new BurnStateR77
            {
                active = true,
                tree = tree,
                startedAt = now,
                endAt = now + TreeBurnSeconds,
                spreadAt = now + delay,
                generation = generation,
                spreadDone = false,
                eventId = eventId
            };
            // Starts the tree's burn visual at progress 0.
            tree.ApplyBurnVisualR77(0f);
        }

        /// <summary>
        /// Linear scan of all 72 slots. SpreadFromR77 calls it for every candidate tree.
        /// </summary>
        private int FindBurnR77(BradazaFlammableTreeR77 tree)
        {
            for (int i = 0; i < burns.Length; i++)
                if (burns[i].active && burns[i].tree == tree) return i;
            return -1;
        }

        /// <summary>
        /// Merges into the first active patch within max(0.8, 0.45 × radius) horizontally; for
        /// example, radius 4 gives 1.8. Otherwise it uses a free slot, or evicts the active patch
        /// with the earliest endAt and stops it before reuse.
        /// </summary>
        private void CreateOrMergePatchR77(Vector3 point, float radius, float endAt, bool showVisual)
        {
            FirePatchR77 existing = null;
            float mergeRadius = Mathf.Max(0.8f, radius * 0.45f);
            float mergeSqr = mergeRadius * mergeRadius;
            for (int i = 0; i < patches.Length; i++)
            {
                FirePatchR77 candidate = patches[i];
                if (candidate == null || !candidate.active) continue;
                Vector3 delta = candidate.point - point;
                delta.y = 0f;
                if (delta.sqrMagnitude <= mergeSqr)
                {
                    existing = candidate;
                    break;
                }
            }
            if (existing != null)
            {
                // A merged patch keeps its own position. Its radius and end time can only grow.
                existing.ConfigureR77(existing.point, Mathf.Max(existing.radius, radius), Mathf.Max(existing.endAt, endAt), showVisual);
                return;
            }

            int slot = -1;
            float slotEnds = float.MaxValue;
            for (int i = 0; i < patches.Length; i++)
            {
                if (patches[i] == null || !patches[i].active) { slot = i; break; }
                if (patches[i].endAt < slotEnds) { slotEnds = patches[i].endAt; slot = i; }
            }
            if (slot < 0) return;
            // Patch objects are created the first time a slot is used and then kept for reuse.
            if (patches[slot] == null) patches[slot] = CreatePatchR77(slot);
            else patches[slot].StopR77();
            patches[slot].ConfigureR77(point, radius, endAt, showVisual);
        }

        /// <summary>
        /// The patch root is a child of the manager and starts inactive. Only RefreshVisualLodR77,
        /// through SetVisibleR77, switches it on.
        /// </summary>
        private FirePatchR77 CreatePatchR77(int index)
        {
            GameObject root = new GameObject("EnvironmentalFirePatch_R77_" + index.ToString("00"));
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            return new FirePatchR77
            {
                root = root,
                flames = CreateParticlesR77(root.transform, "Flames", true),
                embers = CreateParticlesR77(root.transform, "Embers", false)
            };
        }

        /// <summary>
        /// Builds one looping emitter that is stopped and cleared when it is returned. The flame
        /// variant uses a 4×4 flipbook and larger particles, the ember variant small glow
        /// particles. ConfigureR77 later overwrites the emission rate and shape radius set here.
        /// </summary>
        private static ParticleSystem CreateParticlesR77(Transform parent, string name, bool flame)
        {
            GameObject emitterObject = new GameObject(name);
            emitterObject.transform.SetParent(parent, false);
            ParticleSystem ps = emitterObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            // Particles are simulated in world space, so particles already emitted stay where they
            // are when the root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
            main.startLifetime = flame ? new ParticleSystem.MinMaxCurve(0.55f, 1.05f) : new ParticleSystem.MinMaxCurve(0.6f, 1.25f);
            main.startSize = flame ? new ParticleSystem.MinMaxCurve(0.38f, 0.82f) : new ParticleSystem.MinMaxCurve(0.055f, 0.12f);
            main.startSpeed = flame ? new ParticleSystem.MinMaxCurve(0.12f, 0.42f) : new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
            main.startColor = flame ? Color.white : new Color(1f, 0.45f, 0.08f, 1f);
            main.maxParticles = flame ? 28 : 14;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = flame ? 14f : 5f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Rotating the circle 90° about X lays it flat, so particles spawn across the ground.
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.radius = 0.7f;
            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = flame ? new ParticleSystem.MinMaxCurve(0.45f, 1.05f) : new ParticleSystem.MinMaxCurve(0.65f, 1.4f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                flame ? new[]
                {
                    new GradientColorKey(new Color(1f, 0.78f, 0.28f), 0f),
                    new GradientColorKey(new Color(1f, 0.20f, 0.025f), 0.58f),
                    new GradientColorKey(new Color(0.13f, 0.035f, 0.02f), 1f)
                } : new[]
                {
                    new GradientColorKey(new Color(1f, 0.68f, 0.18f), 0f),
                    new GradientColorKey(new Color(1f, 0.16f, 0.02f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(flame ? 0.86f : 0.95f, 0.12f),
                    new GradientAlphaKey(flame ? 0.62f : 0.72f, 0.65f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from a quarter size to full size over the first 18% of its life,
            // then shrinks to 0.22 (flames) or 0.08 (embers).
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(0.18f, 1f), new Keyframe(1f, flame ? 0.22f : 0.08f)));
            if (flame)
            {
                ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                sheet.mode = ParticleSystemAnimationMode.Grid;
                sheet.numTilesX = 4;
                sheet.numTilesY = 4;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                sheet.cycleCount = 1;
            }
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Combat.BradazaElementFx.GetMaterial(flame ? "FireFlipbook" : "Glow");
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Measured as a fraction of the viewport, so particles seen up close stay capped on
            // screen.
            renderer.maxParticleSize = flame ? 0.55f : 0.2f;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return ps;
        }

        /// <summary>
        /// Selection pass: up to 12 times, it picks the closest unselected active patch that is
        /// allowed to show, within 58 units of the camera. With no camera, the slot index stands in
        /// as the distance and no range limit applies. Every patch is then shown or hidden to
        /// match.
        /// </summary>
        private void RefreshVisualLodR77()
        {
            // Camera.main is queried again only when the cached camera is missing or disabled.
            if (lodCamera == null || !lodCamera.isActiveAndEnabled) lodCamera = Camera.main;
            Vector3 origin = lodCamera != null ? lodCamera.transform.position : Vector3.zero;
            float maxSqr = VisualLodDistance * VisualLodDistance;
            for (int i = 0; i < patches.Length; i++)
                if (patches[i] != null) patches[i].selectedForLod = false;

            for (int selected = 0; selected < MaxVisiblePatches; selected++)
            {
                int best = -1;
                float bestSqr = float.MaxValue;
                for (int i = 0; i < patches.Length; i++)
                {
                    FirePatchR77 patch = patches[i];
                    if (patch == null || !patch.active || !patch.showVisual || patch.selectedForLod) continue;
                    float sqr = lodCamera != null ? (patch.point - origin).sqrMagnitude : i;
                    if (lodCamera != null && sqr > maxSqr) continue;
                    if (sqr < bestSqr)
                    {
                        bestSqr = sqr;
                        best = i;
                    }
                }
                if (best < 0) break;
                patches[best].selectedForLod = true;
            }

            for (int i = 0; i < patches.Length; i++)
                if (patches[i] != null) patches[i].SetVisibleR77(patches[i].selectedForLod);
        }

        /// <summary>
        /// Casts 50 units straight down from 18 units above the point, so surfaces up to 32 units
        /// below the point are found. It takes the nearest hit whose normal has y ≥ 0.35 (slopes up
        /// to about 69.5°) and that belongs to neither a Combatant nor a tree. With no usable hit,
        /// the point is returned unchanged.
        /// </summary>
        private Vector3 ProjectToGroundR77(Vector3 point)
        {
            Vector3 origin = point + Vector3.up * 18f;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, groundHits, 50f, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            Vector3 best = point;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = groundHits[i];
                Collider collider = hit.collider;
                // Clears each buffer entry after reading it, so the shared buffer keeps no
                // collider references.
                groundHits[i] = default;
                if (collider == null || hit.normal.y < 0.35f) continue;
                if (collider.GetComponentInParent<Combatant>() != null) continue;
                if (collider.GetComponentInParent<BradazaFlammableTreeR77>() != null) continue;
                if (hit.distance >= bestDistance) continue;
                bestDistance = hit.distance;
                best = hit.point;
            }
            return best;
        }

        /// <summary>
        /// Collects expired ids first and removes them afterwards, because the dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        private void ExpireEventIdsR77(float now)
        {
            if (acceptedEvents.Count == 0) return;
            expiredEvents.Clear();
            foreach (KeyValuePair<long, float> pair in acceptedEvents)
                if (pair.Value <= now) expiredEvents.Add(pair.Key);
            for (int i = 0; i < expiredEvents.Count; i++) acceptedEvents.Remove(expiredEvents[i]);
        }

        /// <summary>
        /// Stops every pooled patch but keeps its objects, restores the look of every tree that is
        /// burning, and clears every index. Zeroing both timers makes the tick and the LOD pass run
        /// on the next Update.
        /// </summary>
        private void ResetSceneStateR77()
        {
            for (int i = 0; i < patches.Length; i++) if (patches[i] != null) patches[i].StopR77();
            for (int i = 0; i < burns.Length; i++)
            {
                if (burns[i].active && burns[i].tree != null) burns[i].tree.ResetBurnVisualR77();
                burns[i] = default;
            }
            treeGrid.Clear();
            treeCells.Clear();
            acceptedEvents.Clear();
            expiredEvents.Clear();
            lodCamera = null;
            nextTick = nextLodRefresh = 0f;
        }

        /// <summary>
        /// Floor puts negative coordinates in negative cells. For example, x = -0.1 falls in cell
        /// -1, not cell 0.
        /// </summary>
        private static long GridKeyR77(Vector3 point)
        {
            int x = Mathf.FloorToInt(point.x / GridSize);
            int z = Mathf.FloorToInt(point.z / GridSize);
            return GridKeyR77(x, z);
        }

        /// <summary>
        /// Puts x in the high 32 bits and z, as unsigned, in the low 32 bits, so each cell pair
        /// gets its own key. For example, x=1, z=-1 gives 0x1FFFFFFFF.
        /// </summary>
        private static long GridKeyR77(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>
        /// Pooled ground fire with two emitters. active marks a slot in use, showVisual allows
        /// display, and selectedForLod is scratch state for the LOD pass.
        /// </summary>
        private sealed class FirePatchR77
        {
            public GameObject root;
            public ParticleSystem flames;
            public ParticleSystem embers;
            public bool active;
            public bool showVisual;
            public bool selectedForLod;
            public bool fading;
            public float radius;
            public float endAt;
            public float fadeEndAt;
            public Vector3 point;

            /// <summary>
            /// Re-arms the patch with new values. showVisual is OR'ed, so once set it stays set
            /// until StopR77. A visible patch that was fading has its emitters cleared and
            /// restarted.
            /// </summary>
            public void ConfigureR77(Vector3 position, float newRadius, float newEndAt, bool visual)
            {
                point = position;
                radius = newRadius;
                endAt = newEndAt;
                showVisual |= visual;
                active = true;
                if (fading && root.activeSelf)
                {
                    flames.Clear(true);
                    embers.Clear(true);
                    flames.Play(true);
                    embers.Play(true);
                }
                fading = false;
                fadeEndAt = 0f;
                root.transform.position = position + Vector3.up * 0.06f;
                // Flame rate is 9 × radius, clamped to 7–24: radius 1.15 gives 10.35, and radius 4
                // hits the cap of 24. Embers use 3 × radius, clamped to 2–9.
                SetShapeR77(flames, radius * 0.72f, Mathf.Clamp(radius * 9f, 7f, 24f));
                SetShapeR77(embers, radius * 0.64f, Mathf.Clamp(radius * 3f, 2f, 9f));
            }

            /// <summary>
            /// Only active patches that are allowed to show can become visible. The early return
            /// prevents a restart on every refresh. Switching the root on clears leftover particles
            /// and starts emitting again, except when fading, in which case the patch reappears
            /// empty.
            /// </summary>
            public void SetVisibleR77(bool visible)
            {
                visible = visible && active && showVisual;
                if (root.activeSelf == visible) return;
                root.SetActive(visible);
                if (visible)
                {
                    flames.Clear(true);
                    embers.Clear(true);
                    if (!fading)
                    {
                        flames.Play(true);
                        embers.Play(true);
                    }
                }
            }

            /// <summary>
            /// Touches the emitters only when the root is active. It then resets every field, so
            /// the slot reads as free.
            /// </summary>
            public void StopR77()
            {
                if (root.activeSelf)
                {
                    flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    root.SetActive(false);
                }
                active = false;
                showVisual = false;
                selectedForLod = false;
                fading = false;
                radius = 0f;
                endAt = 0f;
                fadeEndAt = 0f;
            }

            /// <summary>
            /// Stops emission but keeps live particles, letting them die out during the 1.3 s
            /// before TickPatchesR77 calls StopR77.
            /// </summary>
            public void BeginFadeR77(float now)
            {
                if (fading) return;
                fading = true;
                fadeEndAt = now + 1.3f;
                flames.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            private static void SetShapeR77(ParticleSystem system, float shapeRadius, float rate)
            {
                ParticleSystem.ShapeModule shape = system.shape;
                shape.radius = shapeRadius;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTime = rate;
            }
        }

        /// <summary>
        /// A value type whose default value marks a free slot. Entries are copied out of the table,
        /// changed, and written back.
        /// </summary>
        private struct BurnStateR77
        {
            public bool active;
            public BradazaFlammableTreeR77 tree;
            public float startedAt;
            public float endAt;
            public float spreadAt;
            public int generation;
            public bool spreadDone;
            public long eventId;
        }
    }
}
