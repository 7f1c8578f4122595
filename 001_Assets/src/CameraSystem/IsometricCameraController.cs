/*
 * Follows a player from an orbiting, zoomable angle, pulls the camera in when hard geometry blocks
 * the line to the player, and hides blocking meshes so that only their shadows render. Each
 * LateUpdate finds the target if needed and reads orbit and zoom input: Q/E keys everywhere, and
 * the middle mouse through the Input System in builds or OnGUI events in the editor. It then
 * places the camera at the pitch, yaw and distance from a focus point, smooths the move, and
 * clamps it against obstacles and terrain. Meshes found along the view line go into occluders with
 * a short expiry. Around each render of the gameplay camera they are set to shadows-only and
 * restored afterwards, through both built-in and scriptable-pipeline callbacks.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Bradaza.CameraSystem
{
    [RequireComponent(typeof(Camera))]
    public sealed class IsometricCameraController : MonoBehaviour, IBradazaCameraOcclusionR3115
    {
        [SerializeField] private Transform target;

        /// <summary>
        /// The 25 to 75 range is also enforced in code by ApplyOrbit and ValidateSettings, so it
        /// holds for values set at runtime.
        /// </summary>
        [Range(25.0f, 75.0f)] [SerializeField] private float pitch = 50.0f;
        [SerializeField] private float yaw = 42.0f;
        [SerializeField] private float distance = 18.0f;
        [SerializeField] private float minimumDistance = 9.0f;
        [SerializeField] private float maximumDistance = 27.0f;
        [SerializeField] private float zoomSpeed = 0.012f;
        [SerializeField] private float positionSmoothTime = 0.12f;
        /// <summary>
        /// Rotated only by how far yaw has moved from focusReferenceYaw. With defaults and no orbit
        /// yet, the focus sits 1 unit up and 3.2 along world +z from the target.
        /// </summary>
        [SerializeField] private Vector3 lookOffset = new Vector3(0.0f, 1.0f, 3.2f);

        [Header("R31.10 - Middle mouse orbit")]
        [Min(0.01f)] [SerializeField] private float yawSensitivity = 0.25f;
        [Min(0.01f)] [SerializeField] private float pitchSensitivity = 0.18f;

        [Header("R31.16 - Q / E camera orbit")]
        [Min(1.0f)] [SerializeField] private float keyboardOrbitDegreesPerSecond = 90.0f;

        [Header("R31.10 - Camera obstruction")]
        [SerializeField] private bool avoidObstructions = true;
        [Min(0.05f)] [SerializeField] private float obstructionRadius = 0.30f;
        [SerializeField] private LayerMask obstructionMask = -5;

        /// <summary>
        /// Fixed buffer for the non-allocating sphere cast; a completely filled buffer makes
        /// ObstructionSafePosition repeat the cast with SphereCastAll so no hit is lost.
        /// </summary>
        private readonly RaycastHit[] obstructionHits = new RaycastHit[32];
        /// <summary>
        /// Renderer to the unscaled time when its hidden state lapses; every detection extends it
        /// by 0.25 s, so a mesh reappears soon after it leaves the view line.
        /// </summary>
        private readonly Dictionary<Renderer, float> occluders = new Dictionary<Renderer, float>();
        /// <summary>
        /// Original shadow modes of renderers switched for the current render;
        /// RestoreRenderersR3115 writes them back and empties the map.
        /// </summary>
        private readonly Dictionary<Renderer, ShadowCastingMode> savedShadows = new Dictionary<Renderer, ShadowCastingMode>();
        private readonly List<Renderer> expiredOccluders = new List<Renderer>();
        /// <summary>
        /// Cache of eligible renderers for the bounds-ray test, rebuilt every 5 s instead of
        /// searching the scene each frame.
        /// </summary>
        private readonly List<MeshRenderer> sceneOccluders = new List<MeshRenderer>();
        private PlayerInputReader input;
        private Camera gameplayCamera;
        private Vector3 positionVelocity;
        /// <summary>
        /// Yaw captured at Awake or Configure; the difference from it turns lookOffset around the
        /// target.
        /// </summary>
        private float focusReferenceYaw;
        /// <summary>
        /// Limits the tag search to once per unscaled second while no target exists.
        /// </summary>
        private float nextTargetLookup;
        private bool orbiting;
        private float nextOccluderScan;

        private void OnEnable()
        {
            // Scriptable-pipeline hooks; they are removed in OnDisable, and OnPreCull/OnPostRender
            // do the same job under the built-in pipeline.
            RenderPipelineManager.beginCameraRendering += BeginRenderR3115;
            RenderPipelineManager.endCameraRendering += EndRenderR3115;
        }

        private void Awake()
        {
            gameplayCamera = GetComponent<Camera>();
            ValidateSettings();
            // Taken after validation so the reference uses the wrapped yaw.
            focusReferenceYaw = yaw;
        }

        private void Start()
        {
            ResolveTarget();
            if (target != null && input == null)
            {
                input = target.GetComponent<PlayerInputReader>();
            }

            // Jumps straight to the computed pose so the first frame does not glide in from the
            // camera's scene placement.
            SnapToTarget();
        }

        private void LateUpdate()
        {
            // A lost target is looked up again; once one is found the camera snaps rather than
            // smoothing across the distance.
            if (target == null)
            {
                orbiting = false;
                ResolveTarget();
                if (target == null)
                {
                    return;
                }

                SnapToTarget();
            }

            // Input is read before the pause check so the orbit flag is still cleared while time
            // is stopped.
            ReadCameraInput();

            if (Time.deltaTime <= 0.0f)
            {
                return;
            }

            Vector3 focusPoint = FocusPoint();
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0.0f);
            // Steps back along the view direction from the focus: with pitch 50 and distance 18
            // the camera ends about 18·sin50 ≈ 13.8 units above the focus.
            Vector3 desiredPosition = focusPoint - rotation * Vector3.forward * distance;
            // Clamping the goal first keeps SmoothDamp from aiming inside geometry.
            desiredPosition = ObstructionSafePosition(focusPoint, desiredPosition);

            Vector3 smoothedPosition = Vector3.SmoothDamp(transform.position, desiredPosition, ref positionVelocity, positionSmoothTime);
            // The damped path can still cut through an obstacle, so it is clamped again. A
            // correction above 0.01 units zeroes the velocity so the damping does not keep pushing
            // into the wall.
            Vector3 safeSmoothedPosition = ObstructionSafePosition(focusPoint, smoothedPosition);
            if ((safeSmoothedPosition - smoothedPosition).sqrMagnitude > 0.0001f)
            {
                positionVelocity = Vector3.zero;
            }

            // Order matters: obstacle clamp, then terrain floor, then occluders collected at the
            // final position, then the camera turns to the focus.
            transform.position = KeepAboveTerrainR3115(safeSmoothedPosition);
            CollectViewOccludersR3115();
            LookAtFocus(focusPoint);
        }

        private void ReadCameraInput()
        {
            // No input while a build window is unfocused, time is paused, input is suppressed or
            // the hero selection screen is open; clearing orbiting stops a drag from resuming
            // later.
            if ((!Application.isEditor && !Application.isFocused) ||
                Time.timeScale <= 0.0f ||
                BradazaPointerUtility.InputSuppressed ||
                HeroSelectionScreen.ActiveScreen != null)
            {
                orbiting = false;
                return;
            }

            ReadKeyboardOrbitR3116();

            // In the editor the mouse is handled in OnGUI, so only the keyboard orbit runs here.
            if (Application.isEditor)
            {
                return;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                orbiting = false;
                return;
            }

            // Uses the utility's mapped game-view pointer when it provides one, else the raw mouse
            // position.
            Vector2 pointer = BradazaPointerUtility.TryGetGameViewPointer(out Vector2 mappedPointer)
                ? mappedPointer
                : mouse.position.ReadValue();
            bool pointerInGame = gameplayCamera != null && gameplayCamera.pixelRect.Contains(pointer);
            if (!pointerInGame)
            {
                orbiting = false;
                return;
            }

            bool overUi = BradazaPointerUtility.IsOverUi(pointer);
            // A drag starts only when the middle button goes down off UI, continues over UI while
            // held, and skips the press frame's delta.
            if (!mouse.middleButton.isPressed)
            {
                orbiting = false;
            }

            if (mouse.middleButton.wasPressedThisFrame && !overUi)
            {
                orbiting = true;
            }

            if (orbiting && !mouse.middleButton.wasPressedThisFrame)
            {
                Vector2 motion = mouse.delta.ReadValue();
                ApplyOrbit(motion);
            }

            // Scroll zooms off UI, or anywhere during a drag, and is limited to one step per
            // frame.
            if (!overUi || orbiting)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.0001f)
                {
                    float step = Mathf.Clamp(scroll, -1.0f, 1.0f);
                    ApplyZoom(step);
                }
            }
        }

        private void ReadKeyboardOrbitR3116()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // E minus Q, so holding both cancels out.
            float direction = (keyboard.eKey.isPressed ? 1.0f : 0.0f) -
                              (keyboard.qKey.isPressed ? 1.0f : 0.0f);
            if (direction == 0.0f)
            {
                return;
            }

            // Scaled by frame time and wrapped into 0 to 360: at 90 °/s and 0.02 s, yaw gains
            // 1.8°.
            yaw = Mathf.Repeat(yaw + direction * keyboardOrbitDegreesPerSecond * Time.deltaTime, 360.0f);
        }

        private void OnGUI()
        {
            // Editor-only mouse path, fed by IMGUI events instead of the Input System.
            if (!Application.isEditor ||
                !Application.isPlaying ||
                Event.current == null)
            {
                return;
            }

            Event current = Event.current;
            EventType eventType = current.rawType;
            // The && binds first, so only a button-2 MouseUp ends the drag; leaving the window
            // ends it too.
            if (eventType == EventType.MouseLeaveWindow ||
                eventType == EventType.MouseUp && current.button == 2)
            {
                orbiting = false;
                return;
            }

            if (eventType != EventType.MouseDown &&
                eventType != EventType.MouseDrag &&
                eventType != EventType.ScrollWheel)
            {
                return;
            }

            if (target == null ||
                Time.timeScale <= 0.0f ||
                BradazaPointerUtility.InputSuppressed ||
                HeroSelectionScreen.ActiveScreen != null)
            {
                orbiting = false;
                return;
            }

            // IMGUI measures y from the top; flipping it gives the bottom-origin coordinates
            // pixelRect uses.
            Vector2 pointer = new Vector2(current.mousePosition.x, Screen.height - current.mousePosition.y);
            if (gameplayCamera == null || !gameplayCamera.pixelRect.Contains(pointer))
            {
                orbiting = false;
                return;
            }

            bool overUi = BradazaPointerUtility.IsOverUi(pointer);
            if (eventType == EventType.MouseDown && current.button == 2)
            {
                orbiting = !overUi;
                return;
            }

            if (eventType == EventType.MouseDrag && current.button == 2 && orbiting)
            {
                // IMGUI delta y grows downward, so it is negated to move pitch the same way as the
                // Input System path.
                ApplyOrbit(new Vector2(current.delta.x, -current.delta.y));
                return;
            }

            if (eventType == EventType.ScrollWheel && (!overUi || orbiting))
            {
                // Negated and clamped to one step, like the Input System path.
                ApplyZoom(Mathf.Clamp(-current.delta.y, -1.0f, 1.0f));
            }
        }

        private void ApplyOrbit(Vector2 motion)
        {
            yaw = Mathf.Repeat(yaw + motion.x * yawSensitivity, 360.0f);
            // Positive y motion lowers pitch, flattening the view, always kept within 25 to 75.
            pitch = Mathf.Clamp(pitch - motion.y * pitchSensitivity, 25.0f, 75.0f);
        }

        private void ApplyZoom(float step)
        {
            // Each full step moves zoomSpeed·120 units: with 0.012 that is 1.44, so 18 becomes
            // 16.56, clamped to the distance limits.
            distance = Mathf.Clamp(
                distance - step * zoomSpeed * 120.0f,
                minimumDistance,
                maximumDistance);
        }

        private void ResolveTarget()
        {
            if (target != null || Time.unscaledTime < nextTargetLookup)
            {
                return;
            }

            nextTargetLookup = Time.unscaledTime + 1.0f;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
            {
                // Bind clears velocity and orbit; Start or LateUpdate then snaps to the new
                // target.
                Bind(player.transform, player.GetComponent<PlayerInputReader>());
            }
        }

        private Vector3 FocusPoint()
        {
            Quaternion focusOrbit = Quaternion.Euler(0.0f, yaw - focusReferenceYaw, 0.0f);
            BradazaAirBodyR37 body = target.GetComponent<BradazaAirBodyR37>();
            // An active air body raises the focus by half its camera height.
            float heightOffset = body != null && body.ActiveR37
                ? body.CameraHeightR38 * 0.5f
                : 0.0f;
            return target.position + focusOrbit * lookOffset + Vector3.up * heightOffset;
        }

        private Vector3 ObstructionSafePosition(Vector3 focusPoint, Vector3 desiredPosition)
        {
            if (!avoidObstructions)
            {
                return desiredPosition;
            }

            // The passed focus is replaced by a point 1.2 above the target, so casts and the
            // returned position are measured from there. With no hit the result equals
            // desiredPosition.
            focusPoint = target.position + Vector3.up * 1.2f;

            Vector3 offset = desiredPosition - focusPoint;
            float offsetMagnitude = offset.magnitude;
            if (offsetMagnitude < 0.001f)
            {
                return desiredPosition;
            }

            Vector3 direction = offset / offsetMagnitude;
            int hitCount = Physics.SphereCastNonAlloc(
                focusPoint,
                obstructionRadius,
                direction,
                obstructionHits,
                offsetMagnitude,
                obstructionMask,
                QueryTriggerInteraction.Ignore);

            RaycastHit[] hits = obstructionHits;
            // A full buffer may have dropped hits, so the cast is repeated with allocation.
            if (hitCount == obstructionHits.Length)
            {
                hits = Physics.SphereCastAll(
                    focusPoint,
                    obstructionRadius,
                    direction,
                    offsetMagnitude,
                    obstructionMask,
                    QueryTriggerInteraction.Ignore);
                hitCount = hits.Length;
            }

            float safeDistance = offsetMagnitude;
            for (int i = 0; i < hitCount; i++)
            {
                Collider obstacle = hits[i].collider;
                if (obstacle == null ||
                    obstacle.transform.IsChildOf(target) ||
                    obstacle.GetComponentInParent<Combatant>() != null)
                {
                    continue;
                }

                // Meshes that can be hidden are registered and do not pull the camera in; only
                // terrain-like, oversized or renderer-less obstacles shorten the distance.
                if (RegisterOccluderR3115(obstacle))
                {
                    continue;
                }

                // Stops 0.12 short of the hit but never nearer than 0.6 to the origin: a hit at 5
                // gives 4.88, a hit at 0.5 gives 0.6.
                safeDistance = Mathf.Min(safeDistance, Mathf.Max(0.6f, hits[i].distance - 0.12f));
            }

            return focusPoint + direction * safeDistance;
        }

        private void SnapToTarget()
        {
            if (target == null)
            {
                return;
            }

            positionVelocity = Vector3.zero;
            Vector3 focusPoint = FocusPoint();
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0.0f);
            Vector3 desiredPosition = focusPoint - rotation * Vector3.forward * distance;
            transform.position = ObstructionSafePosition(focusPoint, desiredPosition);
            transform.position = KeepAboveTerrainR3115(transform.position);
            CollectViewOccludersR3115();
            LookAtFocus(focusPoint);
        }

        private void LookAtFocus(Vector3 focusPoint)
        {
            Vector3 lookDirection = focusPoint - transform.position;
            if (lookDirection.sqrMagnitude > 0.000001f)
            {
                transform.rotation = Quaternion.LookRotation(lookDirection, Vector3.up);
            }
        }

        public void Bind(Transform followTarget, PlayerInputReader inputReader)
        {
            target = followTarget;
            // With no reader passed, one is read from the target; both stay null for a null
            // target.
            input = inputReader != null
                ? inputReader
                : target != null ? target.GetComponent<PlayerInputReader>() : null;
            positionVelocity = Vector3.zero;
            orbiting = false;
        }

        /// <summary>
        /// Settings are re-validated and the reference yaw reset, so lookOffset starts unrotated at
        /// the new yaw.
        /// </summary>
        public void Configure(float cameraPitch, float cameraYaw, float startDistance, float minDistance, float maxDistance)
        {
            pitch = cameraPitch;
            yaw = cameraYaw;
            distance = startDistance;
            minimumDistance = minDistance;
            maximumDistance = maxDistance;
            ValidateSettings();
            focusReferenceYaw = yaw;
            positionVelocity = Vector3.zero;
        }

        /// <summary>
        /// Minimum is fixed before maximum and distance: min 9, max 5 and distance 18 become max 9
        /// and distance 9.
        /// </summary>
        private void ValidateSettings()
        {
            pitch = Mathf.Clamp(pitch, 25.0f, 75.0f);
            yaw = Mathf.Repeat(yaw, 360.0f);
            minimumDistance = Mathf.Max(1.0f, minimumDistance);
            maximumDistance = Mathf.Max(minimumDistance, maximumDistance);
            distance = Mathf.Clamp(distance, minimumDistance, maximumDistance);
            zoomSpeed = Mathf.Max(0.0001f, zoomSpeed);
            positionSmoothTime = Mathf.Max(0.01f, positionSmoothTime);
            yawSensitivity = Mathf.Max(0.01f, yawSensitivity);
            pitchSensitivity = Mathf.Max(0.01f, pitchSensitivity);
            keyboardOrbitDegreesPerSecond = Mathf.Max(1.0f, keyboardOrbitDegreesPerSecond);
            obstructionRadius = Mathf.Max(0.05f, obstructionRadius);
        }

        private static bool TerrainLikeR3115(Collider obstacle)
        {
            // Matched by type name, so any collider type with that name counts as terrain.
            if (obstacle.GetType().Name == "TerrainCollider")
            {
                return true;
            }

            // Falls back to name substrings, matched case-insensitively.
            string name = obstacle.name.ToLowerInvariant();
            return name.Contains("terrain") ||
                   name.Contains("ground") ||
                   name.Contains("zemin") ||
                   name.Contains("arazi") ||
                   name.Contains("patika") ||
                   name.Contains("path") ||
                   name.Contains("landscape");
        }

        /// <summary>
        /// True when at least one enabled mesh under the collider was registered. Rejected:
        /// footprints over 40, or flat slabs under 0.35 tall with a footprint over 8.
        /// </summary>
        private bool RegisterOccluderR3115(Collider obstacle)
        {
            if (obstacle == null || TerrainLikeR3115(obstacle) ||
                obstacle.GetComponentInParent<Combatant>() != null ||
                (target != null && obstacle.transform.IsChildOf(target)))
            {
                return false;
            }

            MeshRenderer[] renderers = obstacle.GetComponentsInChildren<MeshRenderer>(false);
            if (renderers.Length == 0)
            {
                return false;
            }

            bool registered = false;
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled ||
                    renderer.GetComponentInParent<Combatant>() != null)
                {
                    continue;
                }

                Vector3 size = renderer.bounds.size;
                if (Mathf.Max(size.x, size.z) > 40.0f || (size.y < 0.35f && Mathf.Max(size.x, size.z) > 8.0f))
                {
                    continue;
                }

                occluders[renderer] = Time.unscaledTime + 0.25f;
                registered = true;
            }

            return registered;
        }

        /// <summary>
        /// True only when every enabled mesh under the collider holds an unexpired entry; false
        /// when there are none or hiding is off.
        /// </summary>
        public bool IsCameraOccluderR3115(Collider collider)
        {
            if (!isActiveAndEnabled || !avoidObstructions || collider == null || TerrainLikeR3115(collider))
            {
                return false;
            }

            MeshRenderer[] renderers = collider.GetComponentsInChildren<MeshRenderer>(false);
            bool hasEnabledRenderer = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                hasEnabledRenderer = true;
                if (!occluders.TryGetValue(renderer, out float expiresAt) || expiresAt < Time.unscaledTime)
                {
                    return false;
                }
            }

            return hasEnabledRenderer;
        }
        /// <summary>
        /// Three probes feed the occluder map: a 0.55 sphere cast from the 1.2-up focus to the
        /// camera, and overlap spheres of 0.65 at the camera and 0.55 at the focus. A bounds-ray
        /// pass over the cached list follows, then expired entries are purged.
        /// </summary>
        private void CollectViewOccludersR3115()
        {
            if (!avoidObstructions || target == null)
            {
                occluders.Clear();
                return;
            }

            Vector3 focusPoint = target.position + Vector3.up * 1.2f;
            Vector3 offset = transform.position - focusPoint;
            float offsetMagnitude = offset.magnitude;
            if (offsetMagnitude > 0.01f)
            {
                RaycastHit[] rayHits = Physics.SphereCastAll(
                    focusPoint,
                    0.55f,
                    offset.normalized,
                    offsetMagnitude,
                    obstructionMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < rayHits.Length; i++)
                {
                    RegisterOccluderR3115(rayHits[i].collider);
                }
            }

            Collider[] cameraHits = Physics.OverlapSphere(
                transform.position,
                0.65f,
                obstructionMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cameraHits.Length; i++)
            {
                RegisterOccluderR3115(cameraHits[i]);
            }

            Collider[] focusHits = Physics.OverlapSphere(
                focusPoint,
                0.55f,
                obstructionMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < focusHits.Length; i++)
            {
                RegisterOccluderR3115(focusHits[i]);
            }

            // Full scene search is throttled to every 5 unscaled seconds.
            if (Time.unscaledTime >= nextOccluderScan)
            {
                nextOccluderScan = Time.unscaledTime + 5.0f;
                sceneOccluders.Clear();
                MeshRenderer[] renderers = FindObjectsByType<MeshRenderer>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    MeshRenderer renderer = renderers[i];
                    if (EligibleVisualR3115(renderer))
                    {
                        sceneOccluders.Add(renderer);
                    }
                }
            }

            if (offsetMagnitude > 0.01f)
            {
                Ray ray = new Ray(focusPoint, offset.normalized);
                foreach (MeshRenderer renderer in sceneOccluders)
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Bounds bounds = renderer.bounds;
                    bounds.Expand(0.25f);
                    // Bounds are grown by 0.25, and hits up to 0.65 beyond the camera still count,
                    // catching meshes just behind the lens.
                    if (bounds.IntersectRay(ray, out float rayDistance) && rayDistance <= offsetMagnitude + 0.65f)
                    {
                        occluders[renderer] = Time.unscaledTime + 0.25f;
                    }
                }
            }

            // Removal waits for a second pass because a Dictionary cannot be modified while it is
            // enumerated.
            expiredOccluders.Clear();
            foreach (KeyValuePair<Renderer, float> pair in occluders)
            {
                if (pair.Key == null || pair.Value < Time.unscaledTime)
                {
                    expiredOccluders.Add(pair.Key);
                }
            }

            foreach (Renderer renderer in expiredOccluders)
            {
                occluders.Remove(renderer);
            }
        }

        /// <summary>
        /// Eligible means enabled, not a combatant, TextMesh or Canvas child, on a layer in the
        /// mask, not terrain-named, within the size limits, and with an opaque material below queue
        /// 2500.
        /// </summary>
        private bool EligibleVisualR3115(MeshRenderer renderer)
        {
            if (renderer == null || !renderer.enabled ||
                renderer.GetComponentInParent<Combatant>() != null ||
                renderer.GetComponent<TextMesh>() != null ||
                renderer.GetComponentInParent<Canvas>() != null ||
                (obstructionMask.value & (1 << renderer.gameObject.layer)) == 0)
            {
                return false;
            }

            string name = renderer.name.ToLowerInvariant();
            if (name.Contains("terrain") || name.Contains("ground") || name.Contains("zemin") ||
                name.Contains("arazi") || name.Contains("patika") || name.Contains("path") ||
                name.Contains("landscape"))
            {
                return false;
            }

            Vector3 size = renderer.bounds.size;
            if (Mathf.Max(size.x, size.z) > 40.0f || (size.y < 0.35f && Mathf.Max(size.x, size.z) > 8.0f))
            {
                return false;
            }

            Material material = renderer.sharedMaterial;
            return material != null && material.renderQueue < 2500;
        }

        /// <summary>
        /// Casts down from 80 above over 200 units and lifts the camera to 1 above the highest
        /// terrain-like hit. Terrain at 3 moves a camera at 3.5 up to 4 and resets velocity; no
        /// terrain hit leaves it unchanged.
        /// </summary>
        private Vector3 KeepAboveTerrainR3115(Vector3 position)
        {
            if (!avoidObstructions)
            {
                return position;
            }

            float terrainY = float.NegativeInfinity;
            RaycastHit[] hits = Physics.RaycastAll(
                position + Vector3.up * 80.0f,
                Vector3.down,
                200.0f,
                obstructionMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider != null && TerrainLikeR3115(hits[i].collider))
                {
                    terrainY = Mathf.Max(terrainY, hits[i].point.y);
                }
            }

            if (!float.IsNegativeInfinity(terrainY) && position.y < terrainY + 1.0f)
            {
                position.y = terrainY + 1.0f;
                positionVelocity = Vector3.zero;
            }

            return position;
        }

        private void ApplyOccludersR3115()
        {
            // Restoring first keeps savedShadows holding original modes, not a previous frame's
            // shadows-only.
            RestoreRenderersR3115();
            if (!isActiveAndEnabled || !avoidObstructions)
            {
                return;
            }

            foreach (KeyValuePair<Renderer, float> pair in occluders)
            {
                Renderer renderer = pair.Key;
                if (renderer == null || pair.Value < Time.unscaledTime)
                {
                    continue;
                }

                savedShadows[renderer] = renderer.shadowCastingMode;
                // Shadows-only hides the mesh from view but keeps its shadow in the scene.
                renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        private void RestoreRenderersR3115()
        {
            foreach (KeyValuePair<Renderer, ShadowCastingMode> pair in savedShadows)
            {
                if (pair.Key != null)
                {
                    pair.Key.shadowCastingMode = pair.Value;
                }
            }

            savedShadows.Clear();
        }

        /// <summary>
        /// Built-in pipeline path; under a scriptable pipeline the begin/end camera callbacks do
        /// the same.
        /// </summary>
        private void OnPreCull()
        {
            ApplyOccludersR3115();
        }

        private void OnPostRender()
        {
            RestoreRenderersR3115();
        }

        private void BeginRenderR3115(ScriptableRenderContext context, Camera camera)
        {
            if (camera == gameplayCamera)
            {
                ApplyOccludersR3115();
            }
        }

        private void EndRenderR3115(ScriptableRenderContext context, Camera camera)
        {
            if (camera == gameplayCamera)
            {
                RestoreRenderersR3115();
            }
        }

        private void OnDestroy()
        {
            // Restores shadow modes so hidden meshes do not stay invisible after the camera is
            // gone.
            RestoreRenderersR3115();
        }

        private void OnValidate()
        {
            ValidateSettings();
        }

        private void OnDisable()
        {
            orbiting = false;
            positionVelocity = Vector3.zero;
            RenderPipelineManager.beginCameraRendering -= BeginRenderR3115;
            RenderPipelineManager.endCameraRendering -= EndRenderR3115;
            // Restores any modes still swapped and drops occluders, so re-enabling starts with
            // every mesh visible.
            RestoreRenderersR3115();
            occluders.Clear();
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus ends any drag so a stale middle-button state cannot keep orbiting.
            if (!focused)
            {
                orbiting = false;
            }
        }
    }
}
