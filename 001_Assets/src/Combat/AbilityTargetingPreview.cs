/*
 * Draws a world-space targeting preview while an ability is aimed: a ring for the maximum range
 * around the caster, plus a ring or a landing icon at the aimed point. Begin sets the mode and
 * activates the preview, and LateUpdate calls RefreshPointer each frame until End or OnDisable.
 * Callers read IsActive, PointerWithinRange, HasSurfacePoint and CurrentPoint to decide whether
 * and where to cast. There are three modes: a landing marker that raycasts the ground and checks
 * slope and capsule clearance, a ground area whose ring follows the terrain, and a default mode
 * that projects onto the caster's horizontal plane or follows a tracked target and clamps to
 * range. Renderers are built on the first Begin, and the materials and mesh are freed in
 * OnDestroy.
 */
using UnityEngine;
using Bradaza.Core;

namespace Bradaza.Combat
{
    [DisallowMultipleComponent]
    public sealed class AbilityTargetingPreview : MonoBehaviour
    {
        /// <summary>
        /// This is the number of points on each ring; CreateRing sizes both LineRenderers to it,
        /// and DrawRing and the ground-area loop each write exactly this many positions.
        /// </summary>
        private const int SegmentCount = 72;
        private LineRenderer rangeRing;
        private LineRenderer targetRing;
        private Material lineMaterial;
        private Material iconMaterial;
        private Mesh iconMesh;
        private GameObject landingIcon;
        private CharacterController characterController;
        private float maximumRange, effectRadius;
        private Color accentColor;
        private Transform trackedTarget;
        /// <summary>
        /// This is true while a landing marker is still anchored in front of the caster instead of
        /// under the pointer. RefreshPointer clears it once the pointer has moved more than 4 units
        /// (squared distance 16) from pointerAtBegin.
        /// </summary>
        private bool initialFrontPoint;
        private bool groundArea;
        private Vector2 pointerAtBegin;
        /// <summary>
        /// This is the starting ground point for a landing marker, computed once in Begin from the
        /// caster's facing.
        /// </summary>
        private Vector3 frontPoint;

        public bool IsActive { get; private set; }
        public bool PointerWithinRange { get; private set; }
        public bool SingleLandingMarker { get; private set; }
        public bool HasSurfacePoint { get; private set; }
        public Vector3 CurrentPoint { get; private set; }

        public void Begin(float range, float radius, Color color, Transform target = null,
            bool singleLandingMarker = false, bool groundArea = false)
        {
            EnsureRenderers();
            // The minimum sizes keep both rings visible for zero-range or zero-radius abilities;
            // for example, range 0 still draws a ring of 0.5.
            maximumRange = Mathf.Max(0.5f, range);
            effectRadius = Mathf.Max(0.35f, radius);
            accentColor = color;
            SingleLandingMarker = singleLandingMarker;
            this.groundArea = groundArea;
            // A landing marker discards any tracked target so that it aims at the ground.
            trackedTarget = singleLandingMarker ? null : target;
            characterController = GetComponent<CharacterController>();
            IsActive = true;
            // A landing marker starts in front of the caster and follows the
            // pointer only after it has actually been dragged.
            initialFrontPoint = singleLandingMarker;
            // The pointer position at Begin is the reference for the drag threshold checked in
            // RefreshPointer.
            TryGetPointer(out pointerAtBegin);
            Vector3 forward = transform.forward;
            forward.y = 0f;
            // A caster facing straight up or down has no horizontal forward, so world forward is
            // used instead.
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            // The initial point sits half the range ahead, capped at 4: range 6 gives 3 and range
            // 20 gives 4.
            frontPoint = transform.position + forward.normalized * Mathf.Min(4f, maximumRange * 0.5f);
            // Refreshing at once makes the properties and visuals valid in the same frame Begin is
            // called, before LateUpdate runs.
            RefreshPointer();
        }

        public void End()
        {
            IsActive = false;
            PointerWithinRange = false;
            HasSurfacePoint = false;
            trackedTarget = null;
            SetVisible(false);
        }

        private void LateUpdate()
        {
            if (!IsActive) return;
            RefreshPointer();
        }

        /// <summary>
        /// Recomputes the aimed point, the flags and the visuals. Callers may call it directly for
        /// fresh results mid-frame, and it does nothing while inactive.
        /// </summary>
        public void RefreshPointer()
        {
            if (!IsActive) return;
            Camera camera = Camera.main;
            bool hasPointer = TryGetPointer(out Vector2 position);
            if (initialFrontPoint && hasPointer && (position - pointerAtBegin).sqrMagnitude > 16f)
                initialFrontPoint = false;
            // With no main camera, or once the marker follows the pointer but there is no pointer
            // or it is over UI, the preview is hidden and both flags are cleared. In the initial
            // front-point mode a missing pointer is tolerated because the ray comes from
            // frontPoint.
            if (camera == null || (!initialFrontPoint && (!hasPointer || BradazaPointerUtility.IsOverUi(position))))
            {
                PointerWithinRange = HasSurfacePoint = false;
                SetVisible(false);
                return;
            }

            // In the initial mode the ray is cast straight down from 50 units above frontPoint, so
            // the marker lands on whatever ground lies ahead of the caster.
            Ray ray = initialFrontPoint
                ? new Ray(frontPoint + Vector3.up * 50f, Vector3.down)
                : camera.ScreenPointToRay(position);
            Vector3 targetPoint;
            Vector3 surfaceNormal = Vector3.up;
            bool hasSurfacePoint = true;
            if (SingleLandingMarker)
            {
                HasSurfacePoint = TryGetSurface(ray, out RaycastHit hit);
                if (!HasSurfacePoint)
                {
                    PointerWithinRange = false;
                    SetVisible(false);
                    return;
                }
                targetPoint = hit.point;
                surfaceNormal = hit.normal;
                // Ground counts as usable only within the controller's slopeLimit, or 45 degrees
                // without a controller. HasSurfacePoint still reports that ground was hit, while
                // this local flag decides PointerWithinRange.
                hasSurfacePoint = Vector3.Angle(surfaceNormal, Vector3.up) <=
                    (characterController != null ? characterController.slopeLimit : 45f);
                // The clearance lifts CurrentPoint so the controller's capsule bottom rests on the
                // hit: half the height minus center.y, scaled, plus 0.03. For example, height 2
                // and center.y 1 at scale 1 give 0.03, while center.y 0 gives 1.03.
                float clearance = 0.03f;
                if (characterController != null)
                    clearance += (characterController.height * 0.5f - characterController.center.y) *
                        transform.lossyScale.y;
                CurrentPoint = targetPoint + Vector3.up * clearance;
                // A landing is valid only if the controller's capsule placed at that point
                // overlaps nothing except the caster itself.
                hasSurfacePoint &= LandingSpaceIsFree(CurrentPoint);
            }
            else if (groundArea)
            {
                HasSurfacePoint = TryGetSurface(ray, out RaycastHit hit);
                if (!HasSurfacePoint)
                {
                    PointerWithinRange = false;
                    SetVisible(false);
                    return;
                }
                targetPoint = hit.point;
                CurrentPoint = targetPoint;
                // Ground areas accept slopes up to 50 degrees, whatever controller is present.
                hasSurfacePoint = Vector3.Angle(hit.normal, Vector3.up) <= 50f;
            }
            else
            {
                // The default mode falls back to the caster's position. A tracked target wins over
                // the pointer; otherwise the ray is intersected with the horizontal plane at the
                // caster's height, and a ray that never meets that plane marks the point invalid.
                targetPoint = transform.position;
                if (trackedTarget != null)
                {
                    targetPoint = trackedTarget.position;
                }
                else if (new Plane(Vector3.up, transform.position).Raycast(ray, out float distance))
                {
                    targetPoint = ray.GetPoint(distance);
                }
                else
                {
                    hasSurfacePoint = false;
                }

                HasSurfacePoint = hasSurfacePoint;
                CurrentPoint = targetPoint;
            }
            Vector3 offset = CurrentPoint - transform.position;
            offset.y = 0f;
            // Range is measured on the horizontal plane only, so height is ignored; for example, a
            // point 6 away horizontally and 10 up is within range 8.
            PointerWithinRange = hasSurfacePoint && offset.sqrMagnitude <= maximumRange * maximumRange;
            // Only the default mode clamps the point onto the range circle. The landing and ground
            // modes report the raw hit and rely on PointerWithinRange to flag points that are out
            // of range.
            if (!SingleLandingMarker && !groundArea)
            {
                offset = Vector3.ClampMagnitude(offset, maximumRange);
                CurrentPoint = transform.position + offset;
                targetPoint = CurrentPoint;
            }

            SetVisible(true);
            // The marker is amber when in range and red otherwise.
            Color markerColor = PointerWithinRange
                ? new Color(1f, 0.70f, 0.16f, 0.96f)
                : new Color(1f, 0.16f, 0.10f, 0.96f);
            if (!SingleLandingMarker)
                DrawRing(rangeRing, transform.position + Vector3.up * 0.08f, Vector3.up, maximumRange,
                    new Color(accentColor.r, accentColor.g, accentColor.b, 0.72f));
            // The small offsets along the surface normal keep the ring just above the surface it
            // is drawn on.
            DrawRing(targetRing, targetPoint + surfaceNormal * 0.07f, surfaceNormal, effectRadius, markerColor);
            // For ground areas the flat ring from DrawRing is overwritten. Each point is dropped
            // onto the terrain by a downward ray from 30 units above; a point keeps the height of
            // CurrentPoint where nothing is hit, so the ring follows uneven ground.
            if (groundArea)
            {
                for (int i = 0; i < SegmentCount; i++)
                {
                    float angle = i * Mathf.PI * 2f / SegmentCount;
                    Vector3 segment = CurrentPoint + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * effectRadius;
                    if (TryGetSurface(new Ray(segment + Vector3.up * 30f, Vector3.down), out RaycastHit segmentHit))
                        segment.y = segmentHit.point.y;
                    targetRing.SetPosition(i, segment + Vector3.up * 0.07f);
                }
            }
            if (SingleLandingMarker && landingIcon != null)
            {
                // The icon is turned to the camera's yaw and then tilted onto the surface normal,
                // so it lies on the ground and faces the same way on screen.
                landingIcon.transform.SetPositionAndRotation(targetPoint + surfaceNormal * 0.09f,
                    Quaternion.FromToRotation(Vector3.up, surfaceNormal) *
                    Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f));
                // The icon size is 0.35 of the effect radius, capped at 0.75: radius 1 gives 0.35
                // and radius 3 gives 0.75.
                landingIcon.transform.localScale = Vector3.one * Mathf.Min(0.75f, effectRadius * 0.35f);
                iconMaterial.color = PointerWithinRange ? Color.white : new Color(1f, 0.25f, 0.18f, 1f);
            }
        }

        private static bool TryGetPointer(out Vector2 position) => BradazaPointerUtility.TryGetPointer(out position);

        /// <summary>
        /// Finds the nearest hit within 300 units on all layers, ignoring triggers, the caster's
        /// own colliders and anything under a Combatant, so units never count as ground. RaycastAll
        /// returns hits in no set order, which is why the nearest one is searched for by hand. It
        /// returns false when nothing else is hit.
        /// </summary>
        private bool TryGetSurface(Ray ray, out RaycastHit surface)
        {
            surface = default;
            float closest = float.PositiveInfinity;
            RaycastHit[] hits = Physics.RaycastAll(ray, 300f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var hit = hits[i];
                if (hit.collider.transform.IsChildOf(transform) ||
                    hit.collider.GetComponentInParent<Combatant>() != null || hit.distance >= closest) continue;
                closest = hit.distance; surface = hit;
            }
            return closest < float.PositiveInfinity;
        }

        /// <summary>
        /// Rebuilds the controller's capsule at the candidate point in world units. The radius is
        /// scaled by the larger horizontal scale, the height is at least the diameter, and the
        /// center is rotated and scaled from the controller's local center. Without a controller
        /// every point is accepted.
        /// </summary>
        private bool LandingSpaceIsFree(Vector3 point)
        {
            if (characterController == null) return true;
            Vector3 scale = transform.lossyScale;
            float radius = characterController.radius *
                Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float height = Mathf.Max(radius * 2f,
                characterController.height * Mathf.Abs(scale.y));
            Vector3 center = point + transform.rotation *
                Vector3.Scale(characterController.center, scale);
            float halfSegment = height * 0.5f - radius;
            // The overlap radius is shrunk by the skin width, at least 0.015 and at most 15% of
            // the radius, so that touching the ground is not counted as blocked. For example,
            // radius 0.5 and skin width 0.08 give a tolerance of 0.075 and a test radius of 0.425.
            float overlapTolerance = Mathf.Min(radius * 0.15f,
                Mathf.Max(0.015f, characterController.skinWidth));
            Collider[] candidates = Physics.OverlapCapsule(
                center + Vector3.up * halfSegment, center - Vector3.up * halfSegment,
                radius - overlapTolerance, ~0,
                QueryTriggerInteraction.Ignore);
            // Any collider outside the caster's own hierarchy blocks the landing.
            for (int i = 0; i < candidates.Length; i++)
                if (!candidates[i].transform.IsChildOf(transform)) return false;
            return true;
        }

        /// <summary>
        /// The range ring is hidden in landing-marker mode, and the icon is shown only in that
        /// mode.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (rangeRing != null) rangeRing.gameObject.SetActive(visible && !SingleLandingMarker);
            if (targetRing != null) targetRing.gameObject.SetActive(visible);
            if (landingIcon != null) landingIcon.SetActive(visible && SingleLandingMarker);
        }

        private void EnsureRenderers()
        {
            // This runs once; a non-null targetRing means everything has already been built.
            if (targetRing != null) return;
            var local = Resources.Load<Material>("Targeting/LandingMarker");
            // The loaded material, or a Sprites/Default one, is copied so that runtime changes
            // such as the icon color do not touch the shared asset.
            lineMaterial = local != null ? new Material(local) : new Material(Shader.Find("Sprites/Default"));
            lineMaterial.name = "AbilityTargetingPreview_Runtime";
            rangeRing = CreateRing("MaximumRange", 0.055f);
            targetRing = CreateRing("LandingArea", 0.085f);
            var icon = Resources.Load<Texture2D>("Targeting/LeapIcon");
            iconMaterial = new Material(lineMaterial)
            { name = "LeapIcon_Runtime", mainTexture = icon };
            iconMesh = new Mesh { name = "LeapIconQuad_Runtime" };
            // A unit quad in the XZ plane centered on the origin, so localScale sets its world
            // size and it lies flat until rotated.
            iconMesh.vertices = new[]
            { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f) };
            iconMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            iconMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            iconMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            iconMesh.RecalculateBounds();
            landingIcon = new GameObject("LandingIcon", typeof(MeshFilter), typeof(MeshRenderer));
            landingIcon.transform.SetParent(transform, false);
            landingIcon.GetComponent<MeshFilter>().sharedMesh = iconMesh;
            var renderer = landingIcon.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = iconMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            SetVisible(false);
        }

        private LineRenderer CreateRing(string name, float width)
        {
            GameObject child = new GameObject(name, typeof(LineRenderer));
            child.transform.SetParent(transform, false);
            var line = child.GetComponent<LineRenderer>();
            line.useWorldSpace = true; line.loop = true; line.positionCount = SegmentCount;
            line.widthMultiplier = width; line.numCornerVertices = 2; line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = lineMaterial;
            return line;
        }

        private static void DrawRing(LineRenderer line, Vector3 center, Vector3 normal, float radius, Color color)
        {
            line.startColor = line.endColor = color;
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, normal);
            for (int i = 0; i < SegmentCount; i++)
            {
                float angle = i * Mathf.PI * 2f / SegmentCount;
                line.SetPosition(i, center + rotation * new Vector3(Mathf.Cos(angle) * radius, 0f,
                    Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Disabling the component ends the preview so no rings stay on screen.
        /// </summary>
        private void OnDisable() => End();

        /// <summary>
        /// The materials and mesh were created with new here, so they are destroyed explicitly; the
        /// ring and icon objects go with their parent.
        /// </summary>
        private void OnDestroy()
        {
            if (lineMaterial != null) Destroy(lineMaterial);
            if (iconMaterial != null) Destroy(iconMaterial);
            if (iconMesh != null) Destroy(iconMesh);
        }
    }
}
