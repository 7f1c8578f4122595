/*
 * Builds the local team's current vision on a 128 by 128 grid over the map and uses it to hide
 * enemy actors and to fog both the screen and the minimap. Initialize checks the integration,
 * shader, URP renderer and local combatant, takes over the camera's depth settings, creates the
 * textures, material and screen triangle, registers with BradazaVisionRulesR762, and then runs a
 * first scan and tick. Update rescans the scene every 0.35 seconds for actors, sources, brushes
 * and blocker cells. Every 0.1 seconds it rebuilds the emitters, reveals the per-team grids and
 * writes both textures. Actor hiding runs on each tick, in LateUpdate and before the game camera
 * renders, all through CanSeeActor. Shutdown restores actor presentation and camera settings and
 * destroys everything Initialize created.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// R76.2: player-team current vision. The screen mask removes unseen terrain
    /// and UI effects; gameplay queries gate enemy actor/object presentation.
    /// </summary>
    [DefaultExecutionOrder(3600), DisallowMultipleComponent]
    public sealed class BradazaMobaFogR762 : MonoBehaviour, IBradazaVisionProviderR762
    {
        /// <summary>
        /// Cells per side. The blocked, pixel and smoothing arrays each hold 128 * 128 = 16384
        /// entries, indexed z * GridSize + x.
        /// </summary>
        private const int GridSize = 128;
        /// <summary>
        /// Vision is recomputed at most ten times a second, measured in unscaled time.
        /// </summary>
        private const float TickSeconds = 0.1f;
        /// <summary>
        /// Vision radius, in world units, for tracked actors without their own vision source;
        /// TickVision converts it to cells.
        /// </summary>
        private const float HeroRadius = 34f;
        public const float ExploredWorldAlphaR77 = 0.60f;
        /// <summary>
        /// Minimap fog opacity for unexplored and explored cells. TickVision multiplies it by (1 -
        /// smoothed vision).
        /// </summary>
        public const float UnseenMinimapAlphaR77 = 0.985f;
        public const float ExploredMinimapAlphaR77 = 0.60f;
        /// <summary>
        /// Also set as the shader's _FogColor, so world fog and minimap share this near-black tint
        /// and the unexplored opacity.
        /// </summary>
        public static readonly Color UnseenColorR77 = new(0.002f, 0.004f, 0.006f, UnseenMinimapAlphaR77);
        /// <summary>
        /// Cells covered by an active blocker. ScanScene refills it, and this same array instance
        /// is passed to every team grid.
        /// </summary>
        private readonly bool[] blocked = new bool[GridSize * GridSize];
        /// <summary>
        /// Screen vision texture data: red holds smoothed vision and green marks explored cells.
        /// </summary>
        private readonly Color32[] pixels = new Color32[GridSize * GridSize];
        private readonly Color32[] minimapPixels = new Color32[GridSize * GridSize];
        /// <summary>
        /// Holds the horizontal blur result for each cell, which the vertical pass then reads back.
        /// </summary>
        private readonly float[] smoothing = new float[GridSize * GridSize];
        /// <summary>
        /// One grid per team id. A grid is created the first time an emitter of that team appears,
        /// and later ticks clear it rather than remove it.
        /// </summary>
        private readonly Dictionary<int, BradazaMobaVisibilityGridR762> teams = new();
        /// <summary>
        /// Every tracked combatant, with its hidden state and the presentation values saved before
        /// hiding.
        /// </summary>
        private readonly List<ActorView> actorViews = new();
        /// <summary>
        /// Sources from the last tick. VisibleInBrush reads this list, so brush checks use the
        /// positions from the last tick.
        /// </summary>
        private readonly List<Emitter> emitters = new();
        private BradazaMobaVisionSourceR762[] explicitSources = System.Array.Empty<BradazaMobaVisionSourceR762>();
        private BradazaMobaBrushR763[] brushes = System.Array.Empty<BradazaMobaBrushR763>();
        private BradazaMobaVisionBlockerR762[] blockers = System.Array.Empty<BradazaMobaVisionBlockerR762>();
        private BradazaMobaMapR76 map;
        private PlayerMotor player;
        private Combatant localActor;
        private Camera gameCamera;
        private UniversalAdditionalCameraData cameraData;
        private EarlyDepthRequestPass depthRequest;
        private CameraOverrideOption previousDepthOption;
        private DepthTextureMode previousDepthMode;
        /// <summary>
        /// addedCameraData means Shutdown must destroy the camera data this component created.
        /// depthOwned means Shutdown writes back the saved depth settings.
        /// </summary>
        private bool addedCameraData, depthOwned, initialized;
        private int localTeam, otherTeam;
        /// <summary>
        /// Unscaled-time deadlines for the next scan and the next vision tick.
        /// </summary>
        private float nextScan, nextTick;
        private Material material;
        private Mesh screenTriangle;
        private Texture2D visibilityTexture;

        public Texture2D MinimapMask { get; private set; }
        /// <summary>
        /// Set whenever Initialize returns false, and reset at the start of each attempt.
        /// </summary>
        public string FailureReason { get; private set; }
        public static bool IntegrationReady => BradazaVisionRulesR762.IntegrationReady;

        public bool Initialize(BradazaMobaMapR76 targetMap, PlayerMotor targetPlayer)
        {
            // Clears any earlier run first, so a second Initialize releases the old registration,
            // textures and camera changes before rebuilding.
            Shutdown();
            FailureReason = null;
            if (!IntegrationReady)
            {
                FailureReason = "Savaş sisi bağlantıları kurulmadı. Play'i durdurup Bradaza > Haritalar > 4v4 Üç Yol Vadisi > R76.2 Savaş sisi bağlantılarını kur menüsünü çalıştır.";
                return false;
            }
            if (targetMap == null || targetPlayer == null || Camera.main == null)
            {
                FailureReason = "Savaş sisi için harita, oyuncu veya kamera bulunamadı.";
                return false;
            }
            var shader = Resources.Load<Shader>("BradazaMobaR762/BradazaMobaFogR762");
            // Requires a loaded, supported shader and URP as the active pipeline. The renderer
            // check waits until the camera is known.
            if (shader == null || !shader.isSupported || UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset)
            {
                FailureReason = "R76.2 savaş sisi URP shader'ı hazır değil.";
                return false;
            }

            map = targetMap;
            player = targetPlayer;
            localActor = player.GetComponent<Combatant>();
            if (localActor == null)
            {
                FailureReason = "Oyuncunun savaş bilgisi bulunamadı.";
                Shutdown();
                return false;
            }
            localTeam = localActor.CharacterTeamR29;
            // Enemy team for markers without an owner: local team 2 maps to 1, and any other local
            // team, including 1, maps to 2.
            otherTeam = localTeam == 2 ? 1 : 2;
            gameCamera = Camera.main;
            previousDepthMode = gameCamera.depthTextureMode;
            cameraData = gameCamera.GetComponent<UniversalAdditionalCameraData>();
            addedCameraData = cameraData == null;
            if (addedCameraData) cameraData = gameCamera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            previousDepthOption = cameraData.requiresDepthOption;
            // Set before the renderer check, so the Shutdown on that failure already writes back
            // the depth option and removes any camera data added here.
            depthOwned = true;
            if (cameraData.scriptableRenderer is not UniversalRenderer)
            {
                FailureReason = "R76.2 savaş sisi için kamerada URP Universal Renderer gerekli.";
                Shutdown();
                return false;
            }
            // Forces a camera depth texture. Shutdown restores the previous values saved above.
            cameraData.requiresDepthOption = CameraOverrideOption.On;
            gameCamera.depthTextureMode |= DepthTextureMode.Depth;
            depthRequest = new EarlyDepthRequestPass();

            // The vision texture is created in linear space, so its channel values reach the
            // shader unconverted; the minimap mask uses sRGB.
            visibilityTexture = NewTexture("R762_CurrentTeamVision", true);
            MinimapMask = NewTexture("R762_MinimapFog", false);
            // Queue 3990 lies past the Transparent queue and just below Overlay, so the fog draws
            // after most scene geometry.
            material = new Material(shader) { name = "R762_Fog_Runtime", renderQueue = 3990 };
            material.SetTexture("_VisibilityTex", visibilityTexture);
            material.SetColor("_FogColor", UnseenColorR77);
            material.SetFloat("_ExploredAlpha", ExploredWorldAlphaR77);
            material.SetVector("_MapSize", new Vector4(map.mapSize.x, map.mapSize.y, 0f, 0f));

            screenTriangle = new Mesh { name = "R762_FogScreenTriangle" };
            // One oversized triangle, with vertices reaching 3, covers the whole -1..1 square.
            screenTriangle.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(-1, 3, 0), new Vector3(3, -1, 0) };
            screenTriangle.triangles = new[] { 0, 1, 2 };
            screenTriangle.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);

            // Registration fails when another provider is already active; Shutdown then destroys
            // everything created above.
            if (!BradazaVisionRulesR762.Register(this, this))
            {
                FailureReason = "Başka bir harita görüş sistemi zaten etkin.";
                Shutdown();
                return false;
            }
            // Set before the first pass, because CanSeeActor and VisibleForTeam report everything
            // as visible while this flag is false.
            initialized = true;
            // Runs one scan, one tick and a full capture right away, so enemies are hidden from
            // the first frame instead of after the first timer.
            ScanScene();
            TickVision();
            ApplyActorVisibility(true);
            nextScan = Time.unscaledTime + 0.35f;
            nextTick = Time.unscaledTime + TickSeconds;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            return true;
        }

        private static Texture2D NewTexture(string name, bool linear)
        {
            var texture = new Texture2D(GridSize, GridSize, TextureFormat.RGBA32, false, linear)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            return texture;
        }

        private void Update()
        {
            if (!initialized) return;
            // If the map, player, actor or camera has been destroyed, the whole system shuts down.
            if (map == null || player == null || localActor == null || gameCamera == null)
            {
                Shutdown();
                return;
            }
            // Unscaled time keeps the fog updating when Time.timeScale is zero or changed.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.35f;
                ScanScene();
            }
            if (Time.unscaledTime >= nextTick)
            {
                nextTick = Time.unscaledTime + TickSeconds;
                TickVision();
                ApplyActorVisibility(false);
            }
        }

        private void LateUpdate()
        {
            if (!initialized || gameCamera == null || material == null) return;
            // Runs every frame, not only on ticks, so movement into or out of brushes and changes
            // to hidden flags take effect at once. The grid itself still changes only on ticks.
            ApplyActorVisibility(false);
            material.SetMatrix("_FogWorldToLocal", map.transform.worldToLocalMatrix);
            // Places the triangle 0.2 units beyond the near plane and scales it down, so it sits
            // inside this camera's view.
            float offset = gameCamera.nearClipPlane + 0.2f;
            var matrix = Matrix4x4.TRS(gameCamera.transform.position + gameCamera.transform.forward * offset,
                gameCamera.transform.rotation, Vector3.one * 0.05f);
            // Queued for gameCamera alone, so other cameras draw no fog.
            Graphics.DrawMesh(screenTriangle, matrix, material, 0, gameCamera, 0);
        }

        /// <summary>
        /// Called for every URP camera each frame. Only the game camera gets the depth request and
        /// the visibility pass.
        /// </summary>
        private void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            if (!initialized || camera != gameCamera) return;
            // URP passes are enqueued per camera per frame, so the depth request is added again on
            // every call.
            cameraData.scriptableRenderer.EnqueuePass(depthRequest);

            // Picks up actors registered since the last scan, using the same scene and map filters
            // as ScanScene, so they are hidden before their first rendered frame.
            foreach (var actor in BradazaVisionRulesR762.RegisteredActors)
            {
                if (actor != null && actor.gameObject.scene.handle == player.gameObject.scene.handle &&
                    map.Contains(actor.transform.position) && actorViews.Find(candidate => candidate.actor == actor) == null)
                {
                    actorViews.Add(new ActorView { actor = actor });
                }
            }
            // captureAll records renderers and canvases newly added to actors that are already
            // hidden. Keys saved earlier keep their original values.
            ApplyActorVisibility(true);
        }

        private void ScanScene()
        {
            // Actors seen in this scan. Any tracked view missing from this set is restored and
            // dropped below.
            var registered = new HashSet<Combatant>();
            foreach (var actor in Object.FindObjectsByType<Combatant>())
            {
                if (actor == null || actor.gameObject.scene.handle != player.gameObject.scene.handle || !map.Contains(actor.transform.position))
                    continue;
                registered.Add(actor);
                var view = actorViews.Find(candidate => candidate.actor == actor);
                if (view == null)
                {
                    view = new ActorView { actor = actor };
                    actorViews.Add(view);
                }
                // For actors already hidden, this records children added since hiding; the next
                // ApplyActorVisibility turns them off.
                if (view.hidden) CapturePresentation(view);
            }
            // Iterating backwards lets RemoveAt run without skipping entries.
            for (int i = actorViews.Count - 1; i >= 0; i--)
            {
                if (actorViews[i].actor == null || !registered.Contains(actorViews[i].actor))
                {
                    RestorePresentation(actorViews[i]);
                    actorViews.RemoveAt(i);
                }
            }

            explicitSources = Object.FindObjectsByType<BradazaMobaVisionSourceR762>();
            blockers = map.GetComponentsInChildren<BradazaMobaVisionBlockerR762>();
            brushes = map.GetComponentsInChildren<BradazaMobaBrushR763>();
            // Cleared in place, so the array instance handed to the team grids is the one that
            // gets refilled.
            System.Array.Clear(blocked, 0, blocked.Length);
            foreach (var blocker in blockers)
            {
                if (blocker == null || !blocker.isActiveAndEnabled) continue;
                var bounds = blocker.WorldBounds;
                var a = map.WorldToMap(bounds.min);
                var b = map.WorldToMap(bounds.max);
                // Bounds corners become cell indices by scaling the map position by GridSize and
                // clamping to 0..127. For example, 0.5 gives cell 64, and 1.0 gives 128, which
                // clamps to 127. Min and Max handle inverted axes.
                int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, b.x) * GridSize), 0, GridSize - 1);
                int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, b.y) * GridSize), 0, GridSize - 1);
                int maxX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(a.x, b.x) * GridSize), 0, GridSize - 1);
                int maxY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(a.y, b.y) * GridSize), 0, GridSize - 1);
                for (int z = minY; z <= maxY; z++)
                    for (int x = minX; x <= maxX; x++)
                        blocked[z * GridSize + x] = true;
            }
        }

        private void TickVision()
        {
            // Emitters and grid contents are rebuilt every tick; only the grid objects persist.
            emitters.Clear();
            foreach (var grid in teams.Values) grid.Clear();

            foreach (var view in actorViews)
            {
                var actor = view.actor;
                if (actor == null || !actor.IsAlive || !actor.gameObject.activeInHierarchy) continue;
                // Actors carrying an explicit source are skipped here, because that source is
                // added from explicitSources with its own radius and blocker setting.
                if (actor.GetComponent<BradazaMobaVisionSourceR762>() != null) continue;
                emitters.Add(new Emitter { point = actor.transform.position, team = actor.CharacterTeamR29, radius = HeroRadius });
            }
            foreach (var source in explicitSources)
            {
                if (source == null || !source.ProvidesVision || !map.Contains(source.transform.position)) continue;
                emitters.Add(new Emitter
                {
                    point = source.transform.position,
                    team = source.Team,
                    radius = Mathf.Clamp(source.radius, 2f, 60f),
                    ignoreBlockers = source.ignoresBlockers
                });
            }
            foreach (var marker in map.markers ?? System.Array.Empty<BradazaMobaMarkerR76>())
            {
                // Only active tower and core markers with a team of zero or more give vision, and
                // a dead owner gives none.
                if (marker == null || !marker.isActiveAndEnabled || marker.team < 0) continue;
                if (marker.kind != BradazaMobaMarkerR76.Kind.Tower && marker.kind != BradazaMobaMarkerR76.Kind.Core) continue;
                var owner = marker.GetComponentInParent<Combatant>();
                if (owner != null && !owner.IsAlive) continue;
                // Skipped because the owner's own source already counts.
                if (owner != null && owner.GetComponent<BradazaMobaVisionSourceR762>() != null) continue;
                emitters.Add(new Emitter
                {
                    point = marker.transform.position,
                    team = owner != null ? owner.CharacterTeamR29 : marker.team == 0 ? localTeam : otherTeam,
                    radius = marker.kind == BradazaMobaMarkerR76.Kind.Core ? 29f : 22f
                });
            }

            foreach (var emitter in emitters)
            {
                if (!teams.TryGetValue(emitter.team, out var grid))
                {
                    grid = new BradazaMobaVisibilityGridR762(GridSize, blocked);
                    teams.Add(emitter.team, grid);
                }
                // The world radius becomes cells relative to the larger map side. With a 256-unit
                // map, the 34-unit hero radius reveals 34 * 128 / 256 = 17 cells.
                var local = map.WorldToMap(emitter.point);
                grid.Reveal(Mathf.FloorToInt(local.x * GridSize), Mathf.FloorToInt(local.y * GridSize),
                    emitter.radius * GridSize / Mathf.Max(map.mapSize.x, map.mapSize.y), emitter.ignoreBlockers);
            }

            // Only the local team's grid is drawn. When that team has no grid yet, every cell
            // stays fully fogged.
            teams.TryGetValue(localTeam, out var current);
            for (int z = 0; z < GridSize; z++)
                for (int x = 0; x < GridSize; x++)
                {
                    // Horizontal 1-2-1 pass. A visible cell with one visible neighbour sums to 3,
                    // and times 0.25 that gives 0.75.
                    float row = current != null ? (current.At(x - 1, z) ? 1f : 0f) + (current.At(x, z) ? 2f : 0f) +
                        (current.At(x + 1, z) ? 1f : 0f) : 0f;
                    smoothing[z * GridSize + x] = row * 0.25f;
                }
            for (int z = 0; z < GridSize; z++)
                for (int x = 0; x < GridSize; x++)
                {
                    int index = z * GridSize + x;
                    // Vertical 1-2-1 pass, with rows clamped at the edges. The result stays in
                    // 0..1, and a cell whose eight neighbours and itself are all visible gives 1.
                    float smoothed = (smoothing[Mathf.Max(0, z - 1) * GridSize + x] + 2f * smoothing[index] +
                        smoothing[Mathf.Min(GridSize - 1, z + 1) * GridSize + x]) * 0.25f;
                    byte alpha = (byte)Mathf.RoundToInt(smoothed * 255f);
                    bool explored = current != null && current.WasExplored(x, z);
                    // Red carries vision and green the explored flag; blue is unused and alpha is
                    // opaque.
                    pixels[index] = new Color32(alpha, explored ? (byte)255 : (byte)0, 0, 255);
                    float unseenAlpha = explored ? ExploredMinimapAlphaR77 : UnseenMinimapAlphaR77;
                    // Minimap opacity falls as vision rises. A fully unseen, unexplored cell gets
                    // 0.985 * 255, about 251; an explored one gets 153; a fully visible cell gets
                    // 0.
                    minimapPixels[index] = new Color32(3, 8, 10, (byte)Mathf.RoundToInt((1f - smoothed) * unseenAlpha * 255f));
                }
            // Applied without mipmaps and without releasing the CPU copy, so the same textures can
            // be rewritten on the next tick.
            visibilityTexture.SetPixels32(pixels);
            visibilityTexture.Apply(false, false);
            MinimapMask.SetPixels32(minimapPixels);
            MinimapMask.Apply(false, false);
        }

        public bool IsVisible(Vector3 worldPoint) => VisibleForTeam(worldPoint, localTeam);
        /// <summary>
        /// Points off the map, or checked before initialization, count as visible.
        /// </summary>
        public bool CanSeePoint(Vector3 worldPoint) => !initialized || !map.Contains(worldPoint) || IsVisible(worldPoint);

        private bool VisibleForTeam(Vector3 worldPoint, int team)
        {
            if (!initialized || map == null || !map.Contains(worldPoint)) return true;
            // A team that has had no emitter since Initialize has no grid, so it sees nothing.
            if (!teams.TryGetValue(team, out var grid)) return false;
            var local = map.WorldToMap(worldPoint);
            return grid.At(Mathf.FloorToInt(local.x * GridSize), Mathf.FloorToInt(local.y * GridSize));
        }

        public bool CanSeeActor(Combatant actor, Combatant viewer)
        {
            // Counts as visible when there is no running system, no actor, or an actor off the
            // map.
            if (!initialized || actor == null || map == null || !map.Contains(actor.transform.position)) return true;
            // A null viewer means the local team.
            int team = viewer != null ? viewer.CharacterTeamR29 : localTeam;
            if (viewer != null && !map.Contains(viewer.transform.position)) return true;
            if (actor.CharacterTeamR29 == team) return true;
            // An enemy is seen only when it is not flagged hidden, its cell is visible for the
            // viewing team, and no brush it stands in hides it.
            return !actor.IsHiddenR29 && VisibleForTeam(actor.transform.position, team) && VisibleInBrush(actor.transform.position, team);
        }

        /// <summary>
        /// For each active brush that contains the position, the team needs an emitter from the
        /// last tick within 5 horizontal units (squared distance 25) or inside that same brush. For
        /// example, an offset of (3, 0, 4) gives 9 + 16 = 25 and still counts. A position in no
        /// brush is visible.
        /// </summary>
        private bool VisibleInBrush(Vector3 position, int team)
        {
            foreach (var brush in brushes)
            {
                if (brush == null || !brush.isActiveAndEnabled || !brush.Contains(position)) continue;
                bool inside = false;
                foreach (var emitter in emitters)
                {
                    if (emitter.team != team) continue;
                    var delta = emitter.point - position;
                    delta.y = 0f;
                    if (delta.sqrMagnitude <= 25f || brush.Contains(emitter.point))
                    {
                        inside = true;
                        break;
                    }
                }
                if (!inside) return false;
            }
            return true;
        }

        public bool IsMarkerVisible(BradazaMobaMarkerR76 marker)
        {
            // A marker with no owning combatant is visible; otherwise it follows whether the local
            // team can see its owner.
            if (marker == null) return false;
            var owner = marker.GetComponentInParent<Combatant>();
            return owner == null || CanSeeActor(owner, null);
        }

        /// <summary>
        /// Hides actors the local team cannot see by forcing their renderers off and disabling
        /// their canvases, after saving the prior values. It restores them once they become
        /// visible.
        /// </summary>
        private void ApplyActorVisibility(bool captureAll)
        {
            foreach (var view in actorViews)
            {
                if (view.actor == null) continue;
                bool visible = CanSeeActor(view.actor, null);
                if (!visible)
                {
                    // Captures only on the first hide, unless captureAll asks for a refresh, so
                    // the saved values are the ones from before hiding.
                    if (!view.hidden || captureAll) CapturePresentation(view);
                    view.hidden = true;
                    foreach (var pair in view.renderers)
                        if (pair.Key != null) pair.Key.forceRenderingOff = true;
                    foreach (var pair in view.canvases)
                        if (pair.Key != null) pair.Key.enabled = false;
                }
                else if (view.hidden)
                {
                    RestorePresentation(view);
                }
            }

            // If the selected target drops out of the local actor's sight, its attack order is
            // cancelled and it is deselected.
            var combat = player != null ? player.GetComponent<PlayerCombatController>() : null;
            if (combat != null && combat.SelectedTarget != null && !CanSeeActor(combat.SelectedTarget.Combatant, localActor))
            {
                combat.CancelAttackOrderR3115();
                combat.SelectTarget(null);
            }
        }

        /// <summary>
        /// Saves each renderer's forceRenderingOff and each canvas's enabled state, including
        /// inactive children. Entries already present are not overwritten.
        /// </summary>
        private static void CapturePresentation(ActorView view)
        {
            if (view.actor == null) return;
            // The scan lists are reused buffers that GetComponentsInChildren refills on each call.
            view.actor.GetComponentsInChildren(true, view.rendererScan);
            foreach (var renderer in view.rendererScan)
                if (renderer != null && !view.renderers.ContainsKey(renderer)) view.renderers.Add(renderer, renderer.forceRenderingOff);
            view.actor.GetComponentsInChildren(true, view.canvasScan);
            foreach (var canvas in view.canvasScan)
                if (canvas != null && !view.canvases.ContainsKey(canvas)) view.canvases.Add(canvas, canvas.enabled);
        }

        /// <summary>
        /// Writes the saved values back and then clears them, so the next hide captures afresh.
        /// </summary>
        private static void RestorePresentation(ActorView view)
        {
            foreach (var pair in view.renderers)
                if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
            foreach (var pair in view.canvases)
                if (pair.Key != null)
                {
                    // Canvases holding a WorldHealthBar are enabled only for a living actor, not
                    // from their saved value, so the bar stays off for an actor that died while
                    // hidden.
                    bool ownsHealthBar = pair.Key.GetComponent<WorldHealthBar>() != null ||
                        pair.Key.GetComponentInChildren<WorldHealthBar>(true) != null;
                    pair.Key.enabled = ownsHealthBar ? view.actor != null && view.actor.IsAlive : pair.Value;
                }
            view.renderers.Clear();
            view.canvases.Clear();
            view.hidden = false;
        }

        /// <summary>
        /// Undoes Initialize from any state, since each step checks for null or ownership. It runs
        /// on failed initialization and again on OnDisable and OnDestroy.
        /// </summary>
        public void Shutdown()
        {
            initialized = false;
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            BradazaVisionRulesR762.Release(this);
            foreach (var view in actorViews) RestorePresentation(view);
            actorViews.Clear();
            emitters.Clear();
            teams.Clear();
            // Camera depth settings are restored only when this component saved them.
            if (depthOwned && gameCamera != null) gameCamera.depthTextureMode = previousDepthMode;
            if (depthOwned && cameraData != null)
            {
                cameraData.requiresDepthOption = previousDepthOption;
                // Destroys the camera data only if this component added it.
                if (addedCameraData) Destroy(cameraData);
            }
            depthOwned = addedCameraData = false;
            if (visibilityTexture != null) Destroy(visibilityTexture);
            if (MinimapMask != null) Destroy(MinimapMask);
            if (material != null) Destroy(material);
            if (screenTriangle != null) Destroy(screenTriangle);
            visibilityTexture = null;
            MinimapMask = null;
            material = null;
            screenTriangle = null;
            map = null;
            player = null;
            localActor = null;
            gameCamera = null;
            cameraData = null;
            depthRequest = null;
        }

        private void OnDisable() => Shutdown();
        private void OnDestroy() => Shutdown();

        /// <summary>
        /// One vision source for a single tick. The radius is in world units, and ignoreBlockers is
        /// passed to the grid's Reveal.
        /// </summary>
        private struct Emitter
        {
            public Vector3 point;
            public float radius;
            public int team;
            public bool ignoreBlockers;
        }

        /// <summary>
        /// Tracking record for one combatant: its hidden state plus the saved renderer and canvas
        /// values, keyed by component.
        /// </summary>
        private sealed class ActorView
        {
            public Combatant actor;
            public bool hidden;
            public readonly Dictionary<Renderer, bool> renderers = new();
            public readonly Dictionary<Canvas, bool> canvases = new();
            public readonly List<Renderer> rendererScan = new();
            public readonly List<Canvas> canvasScan = new();
        }

        /// <summary>
        /// A pass that does no work; its ConfigureInput(Depth) asks URP to provide the camera depth
        /// texture before transparents.
        /// </summary>
        private sealed class EarlyDepthRequestPass : ScriptableRenderPass
        {
            public EarlyDepthRequestPass()
            {
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
                ConfigureInput(ScriptableRenderPassInput.Depth);
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                // Executes nothing; the pass only makes URP provide its depth texture.
            }
        }
    }
}
