/*
 * Takes over the main camera from its IsometricCameraController while a map and a player share a
 * scene, and drives a perspective orbit camera with wheel zoom, Q/E and middle-drag orbit, a Y
 * toggle between following the hero and free panning, and jumps to map points. Initialize saves
 * the camera's settings and disables the controller. Each LateUpdate then reads input, eases the
 * focus and distance toward their targets and writes the pose through ApplyPose. Shutdown, which
 * also runs on disable, on destroy or on a scene mismatch, restores what was saved. Zoom reaches
 * ApplyZoom from OnGUI in the editor and from ReadBuildZoom in builds.
 */
using Bradaza.CameraSystem;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>R76.2 preserves original isometric framing while adding MOBA orbit, zoom and map navigation.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(3400)]
    public sealed class BradazaMobaCameraR762 : MonoBehaviour
    {
        /// <summary>
        /// Default orbit angles in degrees; Initialize and CenterOnHeroR763 reset orbitPitch and
        /// orbitYaw to these values.
        /// </summary>
        public const float Pitch = 52f;
        public const float Yaw = 45f;
        public const float FieldOfView = 48f;
        public const float StartDistance = 28f;
        /// <summary>
        /// Bounds that ApplyZoom clamps requestedDistance to; MinimumDistance also caps the
        /// airborne lift in DesiredFocus.
        /// </summary>
        public const float MinimumDistance = 20f;
        public const float MaximumDistance = 64f;
        /// <summary>
        /// Frame of the last accepted zoom step, so the IMGUI and Input System paths cannot both
        /// zoom in one frame.
        /// </summary>
        int lastZoomFrame = -1;
        float orbitYaw = Yaw, orbitPitch = Pitch;
        BradazaMobaMapR76 map;
        PlayerMotor player;
        BradazaAirBodyR37 air;
        Camera gameplayCamera;
        IsometricCameraController originalController;
        MeshCollider ground;
        /// <summary>
        /// following picks DesiredFocus (the hero) or freeFocus (panned point) as the target each
        /// frame.
        /// </summary>
        bool initialized, savedControllerEnabled, following = true, savedOrthographic;
        /// <summary>
        /// Camera and controller state captured by Initialize and written back by Shutdown.
        /// </summary>
        float savedFov, savedOrthoSize, savedNear, savedFar;
        Vector3 savedPosition, savedPlayerOffset;
        Vector3 focus, focusVelocity;
        Quaternion savedRotation;
        Quaternion ViewRotation => Quaternion.Euler(orbitPitch, orbitYaw, 0);
        public bool FollowingR763 => following;
        /// <summary>
        /// Zoom is eased: input changes requestedDistance, and LateUpdate SmoothDamps
        /// currentDistance toward it.
        /// </summary>
        float requestedDistance, currentDistance, distanceVelocity;
        bool orbitHeld;
        /// <summary>
        /// Orbit deltas gathered from OnGUI drags or Input System mouse deltas, consumed and
        /// cleared once per ReadNavigation.
        /// </summary>
        Vector2 queuedOrbit;
        Vector3 freeFocus;

        public bool Initialize(BradazaMobaMapR76 activeMap, PlayerMotor activePlayer)
        {
            // A repeat call with the same map and player keeps the running state; a different pair
            // restores the camera first, so the saved values always come from the uncontrolled
            // camera.
            if (initialized)
            {
                if (map == activeMap && player == activePlayer) return true;
                Shutdown();
            }
            Camera camera = Camera.main;
            // All three objects must be in the player's scene; otherwise nothing is changed and
            // false is returned.
            if (activeMap == null || activePlayer == null || camera == null ||
                !activePlayer.gameObject.scene.IsValid() || activeMap.gameObject.scene.handle != activePlayer.gameObject.scene.handle ||
                camera.gameObject.scene.handle != activePlayer.gameObject.scene.handle) return false;
            IsometricCameraController controller = camera.GetComponent<IsometricCameraController>();
            if (controller == null) return false;
            map = activeMap;
            player = activePlayer;
            gameplayCamera = camera;
            originalController = controller;
            air = player.GetComponent<BradazaAirBodyR37>();
            savedControllerEnabled = controller.enabled;
            savedOrthographic = gameplayCamera.orthographic;
            savedFov = gameplayCamera.fieldOfView;
            savedOrthoSize = gameplayCamera.orthographicSize;
            savedNear = gameplayCamera.nearClipPlane;
            savedFar = gameplayCamera.farClipPlane;
            savedPosition = gameplayCamera.transform.position;
            // The offset is stored relative to the player so Shutdown can put the camera back
            // beside the player's new position.
            savedPlayerOffset = savedPosition - player.transform.position;
            savedRotation = gameplayCamera.transform.rotation;
            // Only a MeshCollider named exactly R76_Terrain_Ground is used for floor and focus
            // raycasts; without it both fall back to flat heights.
            foreach (var item in map.GetComponentsInChildren<MeshCollider>(true)) if (item.name == "R76_Terrain_Ground") { ground = item; break; }
            initialized = true;
            // The controller is disabled after the camera state is saved, so the saved values
            // reflect its last pose.
            controller.enabled = false;

            gameplayCamera.orthographic = false;
            gameplayCamera.fieldOfView = FieldOfView;
            gameplayCamera.nearClipPlane = 0.3f;
            // Far clip is at least 450 but never lower than the saved value.
            gameplayCamera.farClipPlane = Mathf.Max(savedFar, 450f);
            requestedDistance = currentDistance = StartDistance;
            orbitYaw = Yaw;
            orbitPitch = Pitch;
            following = true; orbitHeld = false; queuedOrbit = Vector2.zero;
            focusVelocity = Vector3.zero; distanceVelocity = 0f;
            // Focus starts on its target with zero velocity, so the first frame has no easing
            // sweep.
            focus = DesiredFocus();
            freeFocus = focus;
            ApplyPose();
            return true;
        }

        void LateUpdate()
        {
            if (!initialized) return;
            // If any object was destroyed or moved between scenes, control is handed back at once.
            if (map == null || player == null || gameplayCamera == null ||
                player.gameObject.scene.handle != map.gameObject.scene.handle || gameplayCamera.gameObject.scene.handle != player.gameObject.scene.handle)
            { Shutdown(); return; }
            if (Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen != null || BradazaMatchUiR7617.BlocksGameplay)
            { queuedOrbit = Vector2.zero; orbitHeld = false; return; }
            ReadBuildZoom();
            ReadNavigation();
            // Capped at 0.1 s so a long frame cannot make the SmoothDamp steps overshoot.
            float delta = Mathf.Min(Time.deltaTime, 0.1f);
            if (delta <= 0f) return;
            Vector3 desired = following ? DesiredFocus() : freeFocus;
            // 6400 is 80 squared: a target more than 80 units away (a respawn or a map jump) is
            // snapped to instead of eased.
            if ((desired - focus).sqrMagnitude > 6400f) { focus = desired; focusVelocity = Vector3.zero; }
            else focus = Vector3.SmoothDamp(focus, desired, ref focusVelocity, 0.12f, float.PositiveInfinity, delta);
            currentDistance = Mathf.SmoothDamp(currentDistance, requestedDistance, ref distanceVelocity, 0.13f, float.PositiveInfinity, delta);
            ApplyPose();
        }

        /// <summary>
        /// Builds the follow target from the player's position: 0.9 units up, plus 42% of the air
        /// body's height above the player clamped to 0..20 (a 10-unit lift adds 4.2), then 2 units
        /// ahead along the flattened view direction, so the hero sits slightly below screen centre.
        /// </summary>
        Vector3 DesiredFocus()
        {
            Vector3 value = player.transform.position;
            if (air == null) air = player.GetComponent<BradazaAirBodyR37>();
            float lift = air != null && air.ActiveR37 ? Mathf.Clamp(air.BodyPointR37.y - value.y, 0f, MinimumDistance) : 0f;
            value.y += 0.9f + lift * 0.42f;
            Vector3 forward = ViewRotation * Vector3.forward; forward.y = 0f;
            value += forward.normalized * 2f;
            return value;
        }

        void ApplyPose()
        {
            if (gameplayCamera == null || player == null || map == null) return;
            // The camera sits currentDistance back along the view ray from the focus.
            Vector3 position = focus - ViewRotation * Vector3.forward * currentDistance;
            // The camera keeps at least 9 units above the map origin or above the ground hit under
            // it, whichever is higher.
            float floorY = map.transform.position.y + 9f;
            if (ground != null && ground.enabled && ground.Raycast(new Ray(position + Vector3.up * 80f, Vector3.down), out RaycastHit hit, 200f))
                floorY = Mathf.Max(floorY, hit.point.y + 9f);
            // Pushes the camera back along its own view ray instead of straight up, so the framing
            // stays on the focus; at pitch 52 (sin about 0.788), 3 units under the floor moves it
            // back about 3.81 units, which raises it exactly 3.
            if (position.y < floorY)
                position -= ViewRotation * Vector3.forward * ((floorY - position.y) / Mathf.Sin(orbitPitch * Mathf.Deg2Rad));
            gameplayCamera.transform.SetPositionAndRotation(position, ViewRotation);
        }

        /// <summary>
        /// One gate shared by zoom, orbit start and edge panning: unpaused, no hero selection,
        /// input not suppressed, window focused (or in the editor) and pointer inside the camera
        /// rect and not over UI.
        /// </summary>
        bool CanZoom(Vector2 pointer)
        {
            return initialized && gameplayCamera != null && Time.timeScale > 0f && HeroSelectionScreen.ActiveScreen == null && !BradazaPointerUtility.InputSuppressed &&
                (Application.isEditor || Application.isFocused) && gameplayCamera.pixelRect.Contains(pointer) && !BradazaPointerUtility.IsOverUi(pointer);
        }

        void ReadBuildZoom()
        {
            if (Application.isEditor || Mouse.current == null) return; // play mode uses the event-synchronized IMGUI reader
            Mouse mouse = Mouse.current;
            Vector2 pointer = BradazaPointerUtility.TryGetGameViewPointer(out Vector2 localized) ? localized : mouse.position.ReadValue();
            if (CanZoom(pointer)) ApplyZoom(Mathf.Clamp(mouse.scroll.ReadValue().y, -1f, 1f));
        }

        /// <summary>
        /// Editor-only input path; IMGUI gives a top-left origin, so y is flipped into screen space
        /// before the pointer tests.
        /// </summary>
        void OnGUI()
        {
            if (!Application.isEditor || !Application.isPlaying || Event.current == null) return;
            Event input = Event.current;
            Vector2 pointer = new Vector2(input.mousePosition.x, Screen.height - input.mousePosition.y);
            // Middle-button release is handled before the CanZoom gate, so a release over UI still
            // ends the orbit.
            if (input.rawType == EventType.MouseUp && input.button == 2) orbitHeld = false;
            if (!CanZoom(pointer)) return;
            // IMGUI wheel delta is positive downward, so it is negated to match the Input System
            // sign that ApplyZoom expects.
            if (input.rawType == EventType.ScrollWheel) ApplyZoom(Mathf.Clamp(-input.delta.y, -1f, 1f));
            if (input.rawType == EventType.MouseDown && input.button == 2) orbitHeld = true;
            if (orbitHeld && input.rawType == EventType.MouseDrag && input.button == 2)
                queuedOrbit += new Vector2(input.delta.x, -input.delta.y);
        }

        /// <summary>
        /// True while a UI text field has focus. The TextMeshPro field is looked up by type name,
        /// which needs no compile-time reference to that type.
        /// </summary>
        bool Typing()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && (selected.GetComponent<InputField>() != null || selected.GetComponent("TMP_InputField") != null);
        }

        /// <summary>
        /// Orbit always applies; free panning runs only when not following and not mid-orbit. Uses
        /// unscaled time capped at 0.05 s, independent of LateUpdate's delta.
        /// </summary>
        void ReadNavigation()
        {
            if (Typing() || BradazaPointerUtility.InputSuppressed || !Application.isFocused) { queuedOrbit = Vector2.zero; orbitHeld = false; return; }
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            float realDelta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (keyboard != null)
            {
                float turn = (keyboard.eKey.isPressed ? 1f : 0f) - (keyboard.qKey.isPressed ? 1f : 0f);
                // Q/E turn at 95 degrees per second; Repeat keeps yaw within 0..360.
                orbitYaw = Mathf.Repeat(orbitYaw + turn * 95f * realDelta, 360f);
                // Leaving follow mode starts free panning from the current eased focus, so the
                // view does not jump.
                if (keyboard.yKey.wasPressedThisFrame) { following = !following; if (!following) freeFocus = focus; }
                if (keyboard.spaceKey.wasPressedThisFrame) CenterOnHeroR763();
            }
            if (!Application.isEditor && mouse != null)
            {
                if (mouse.middleButton.wasReleasedThisFrame) orbitHeld = false;
                // An orbit only starts when the press lands inside the view and off UI.
                if (mouse.middleButton.wasPressedThisFrame) orbitHeld = CanZoom(mouse.position.ReadValue());
                if (orbitHeld && mouse.middleButton.isPressed) queuedOrbit += mouse.delta.ReadValue();
            }
            // Each pixel of drag is 0.22 degrees of yaw and 0.16 of pitch; pitch stays in 38..68,
            // and dragging up lowers the pitch.
            orbitYaw = Mathf.Repeat(orbitYaw + queuedOrbit.x * 0.22f, 360f);
            orbitPitch = Mathf.Clamp(orbitPitch - queuedOrbit.y * 0.16f, 38f, 68f);
            queuedOrbit = Vector2.zero;
            if (following || orbitHeld) return;

            Vector2 direction = Vector2.zero;
            if (keyboard != null)
            {
                direction.x = (keyboard.rightArrowKey.isPressed ? 1f : 0f) - (keyboard.leftArrowKey.isPressed ? 1f : 0f);
                direction.y = (keyboard.upArrowKey.isPressed ? 1f : 0f) - (keyboard.downArrowKey.isPressed ? 1f : 0f);
            }
            if (mouse != null)
            {
                Vector2 pointer = BradazaPointerUtility.TryGetGameViewPointer(out Vector2 local) ? local : mouse.position.ReadValue();
                Rect rect = gameplayCamera.pixelRect;
                // A 16-pixel band at each edge of the camera rect pans toward that edge; arrow
                // keys add to the same direction.
                if (CanZoom(pointer)) { direction.x += pointer.x < rect.xMin + 16f ? -1f : pointer.x > rect.xMax - 16f ? 1f : 0f; direction.y += pointer.y < rect.yMin + 16f ? -1f : pointer.y > rect.yMax - 16f ? 1f : 0f; }
            }
            // Clamping stops diagonal or key plus edge input from exceeding unit speed.
            direction = Vector2.ClampMagnitude(direction, 1f);
            Vector3 move = Quaternion.Euler(0f, orbitYaw, 0f) * new Vector3(direction.x, 0f, direction.y);
            // Pan speed scales with zoom: at distance 28 it is 25.2 units per second, so the
            // screen-space speed stays similar when zoomed out.
            freeFocus = ClampFocus(freeFocus + move * (currentDistance * 0.9f) * realDelta);
        }

        /// <summary>
        /// Keeps a point 4 units inside the map rectangle (mapSize.x along local x, mapSize.y along
        /// local z), then sets its height 1 unit above the ground hit, if any.
        /// </summary>
        Vector3 ClampFocus(Vector3 point)
        {
            Vector3 local = map.transform.InverseTransformPoint(point);
            local.x = Mathf.Clamp(local.x, -map.mapSize.x * 0.5f + 4f, map.mapSize.x * 0.5f - 4f);
            local.z = Mathf.Clamp(local.z, -map.mapSize.y * 0.5f + 4f, map.mapSize.y * 0.5f - 4f);
            point = map.transform.TransformPoint(local);
            if (ground != null && ground.Raycast(new Ray(point + Vector3.up * 100f, Vector3.down), out RaycastHit hit, 250f)) point.y = hit.point.y + 1f;
            return point;
        }

        /// <summary>
        /// Maps uv 0..1 across the map rectangle, so (0.5, 0.5) is the map centre, and leaves
        /// follow mode so LateUpdate eases to that point.
        /// </summary>
        public void LookAtMapPointR763(Vector2 uv)
        {
            if (!initialized) return;
            following = false;
            freeFocus = ClampFocus(map.transform.TransformPoint(new Vector3((Mathf.Clamp01(uv.x) - 0.5f) * map.mapSize.x, 1f, (Mathf.Clamp01(uv.y) - 0.5f) * map.mapSize.y)));
        }

        /// <summary>
        /// Resets angles, distance and follow mode and snaps the pose at once, with no easing.
        /// </summary>
        public void CenterOnHeroR763()
        {
            if (!initialized) return;
            orbitYaw = Yaw; orbitPitch = Pitch; requestedDistance = currentDistance = StartDistance; distanceVelocity = 0f;
            orbitHeld = false; queuedOrbit = Vector2.zero; following = true;
            focus = DesiredFocus(); freeFocus = focus; focusVelocity = Vector3.zero; ApplyPose();
        }

        void OnApplicationFocus(bool focused) { if (!focused) { orbitHeld = false; queuedOrbit = Vector2.zero; } }

        void ApplyZoom(float amount)
        {
            // Values under 0.0001 are treated as no scroll.
            if (Mathf.Abs(amount) < 0.0001f || lastZoomFrame == Time.frameCount) return; // one zoom step per frame
            lastZoomFrame = Time.frameCount;
            // Each notch moves 2 units, so from the start distance of 28 one scroll up asks for
            // 26.
            requestedDistance = Mathf.Clamp(requestedDistance - amount * 2f, MinimumDistance, MaximumDistance);
        }

        public void Shutdown()
        {
            if (!initialized) return;
            // Cleared first, so the calls from OnDisable and OnDestroy after a shutdown return at
            // once.
            initialized = false;
            if (gameplayCamera != null)
            {
                gameplayCamera.orthographic = savedOrthographic;
                gameplayCamera.fieldOfView = savedFov;
                gameplayCamera.orthographicSize = savedOrthoSize;
                gameplayCamera.nearClipPlane = savedNear;
                gameplayCamera.farClipPlane = savedFar;
                // The camera returns beside the player only while the player still exists in the
                // camera's scene; otherwise it goes to its original position.
                bool playerAlive = player != null && player.gameObject.scene.IsValid() && gameplayCamera.gameObject.scene.handle == player.gameObject.scene.handle;
                Vector3 restorePosition = playerAlive ? player.transform.position + savedPlayerOffset : savedPosition;
                gameplayCamera.transform.SetPositionAndRotation(restorePosition, savedRotation);
            }
            if (originalController != null) originalController.enabled = savedControllerEnabled;
            // References are released so a later Initialize starts clean and LateUpdate does
            // nothing until then.
            gameplayCamera = null; originalController = null; ground = null; player = null; air = null; map = null;
        }

        void OnDisable() { Shutdown(); }
        void OnDestroy() { Shutdown(); }
    }
}
