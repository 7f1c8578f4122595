/*
 * Sizes an imported dragon model so its horizontal span matches a reference length, chooses and
 * smooths a cruise height that keeps the chest above nearby canopy, and places the root so the
 * chest, not the origin, lands at that height. Three MonoBehaviours add presentation around the
 * dragon: a ground-hugging ring under the controlled actor, a plane kept turned toward the main
 * camera, and an animated ready arc and glow on skill icons. The ring and icon components need
 * their Bind method called before they draw; LateUpdate does nothing until then.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Flight.R70;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bradaza.Heroes.R31
{
    /// <summary>
    /// Dragon flight profile: the imported dragon's wing/neck span is fitted to a 7.7m
    /// reference span, and cruise height keeps the chest clear of the canopy.
    /// </summary>
    public static class BradazaDragonFlightProfileR76209
    {
        public const float ReferenceSpan = 7.7f;
        public const float ChestClearance = 11f;
        public const float CanopyRadius = 12f;
        public const float CanopyMargin = 3f;

        /// Measure MeshFilter and SkinnedMeshRenderer mesh bounds together. MeshRenderer.bounds
        /// can understate skinned geometry and must not be the sole data contract.
        public static bool FitReferenceSpan(Transform model, ref ReferenceGeometry geometry)
        {
            if (model == null) return false;
            // The caller keeps the geometry through ref, so mesh corners are gathered once and
            // reused; a fresh capture is taken only when the cache is null or was built for
            // another transform.
            if (geometry == null || geometry.root != model) geometry = Capture(model);
            float sourceSpan = MeasureReferenceSpan(geometry);
            // A span below 1 cm or a non-finite span would give a huge or undefined ratio, so the
            // model is left untouched and false is returned.
            if (!Finite(sourceSpan) || sourceSpan < .01f) return false;
            Combatant actor = model.GetComponentInParent<Combatant>();
            // The measurement already includes the model's current scale, so the ratio is
            // relative. A measured span of 3.5 with localScale 1 gives 7.7 / 3.5 = 2.2; calling
            // again with the same cached geometry then gives a ratio of 1. The target grows to 7.7
            // × 1.18 when the actor is in BradazaLocalPracticeR765.
            float ratio = ReferenceSpan * (BradazaLocalPracticeR765.Contains(actor) ? 1.18f : 1f) / sourceSpan;
            Vector3 scale = model.localScale * ratio;
            if (!Finite(scale.x) || !Finite(scale.y) || !Finite(scale.z)) return false;
            model.localScale = scale;
            return true;
        }

        /// <summary>
        /// Collects the eight corners of every renderer's mesh-space bounds, including inactive
        /// children, expressed in the model's local space. Particle renderers and renderers with no
        /// mesh add nothing.
        /// </summary>
        private static ReferenceGeometry Capture(Transform model)
        {
            List<Vector3> points = new List<Vector3>();
            foreach (Renderer rendererValue in model.GetComponentsInChildren<Renderer>(true))
            {
                SkinnedMeshRenderer skinned = rendererValue as SkinnedMeshRenderer;
                MeshFilter filter = skinned == null ? rendererValue.GetComponent<MeshFilter>() : null;
                Mesh mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
                if (mesh == null || rendererValue is ParticleSystemRenderer) continue;
                Bounds bounds = mesh.bounds;
                Matrix4x4 rendererToModel = model.worldToLocalMatrix * rendererValue.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index choose the sign on x, y and z; corner 5
                    // (binary 101) gives (+extent.x, −extent.y, +extent.z).
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f,
                                    (corner & 2) == 0 ? -1f : 1f,
                                    (corner & 4) == 0 ? -1f : 1f));
                    points.Add(rendererToModel.MultiplyPoint3x4(local));
                }
            }
            return new ReferenceGeometry { root = model, points = points.ToArray() };
        }

        /// <summary>
        /// Measure source wingtip and neck/snout extremes without being fooled by the
        /// root's rotation. Work in the object's unrotated rig space.
        /// </summary>
        public static float MeasureReferenceSpan(ReferenceGeometry geometry)
        {
            if (geometry == null || geometry.root == null || geometry.points == null) return 0f;
            Transform root = geometry.root;
            // Points are in model-local space; MultiplyVector applies only rotation and scale, and
            // undoing the root's world rotation leaves the scaled, unrotated rig frame, so turning
            // the dragon does not change the result.
            Matrix4x4 rigRotation = Matrix4x4.Rotate(Quaternion.Inverse(root.rotation)) * root.localToWorldMatrix;
            Bounds total = new Bounds(Vector3.zero, Vector3.zero);
            bool valid = false;
            foreach (Vector3 point in geometry.points)
            {
                Vector3 rig = rigRotation.MultiplyVector(point);
                // One non-finite point makes the whole measurement 0, which FitReferenceSpan
                // treats as failure.
                if (!Finite(rig.x) || !Finite(rig.y) || !Finite(rig.z)) return 0f;
                if (valid) total.Encapsulate(rig);
                else { total = new Bounds(rig, Vector3.zero); valid = true; }
            }
            if (!valid) return 0f;
            // Height is ignored: the span is whichever is longer, width across x or length along
            // z.
            return Mathf.Max(total.size.x, total.size.z);
        }

        public static float MeasureReferenceSpan(Transform model)
        {
            return model == null ? 0f : MeasureReferenceSpan(Capture(model));
        }

        /// Chest height above the actor: clear the canopy within CanopyRadius by
        /// CanopyMargin, never lower than ChestClearance.
        public static float DesiredChestHeight(Transform actor)
        {
            if (actor == null) return ChestClearance;
            // A negative-infinity result is treated as no canopy found within the radius.
            float canopy = BradazaFlightClearanceR70.CanopyTop(actor, CanopyRadius, true);
            if (!float.IsNegativeInfinity(canopy))
                return Mathf.Max(ChestClearance, canopy - actor.position.y + CanopyMargin);
            return ChestClearance;
        }

        /// Settle height changes smoothly so there is no one-frame snap.
        public static float SmoothHeight(float current, float target, float deltaTime)
        {
            // Exponential approach at rate 4 per second, independent of frame rate: with deltaTime
            // 0.25 the blend is 1 − e^−1 ≈ 0.63 of the remaining gap. Negative deltaTime is
            // clamped to 0, leaving the height unchanged.
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-4f * Mathf.Max(0f, deltaTime)));
        }

        /// Preserve the rig's root-to-chest offset so the chest, not the model origin,
        /// sits at the clearance height.
        public static Vector3 CruiseRoot(Transform actor, Transform model, Transform chest,
                                         float clearance)
        {
            // Uses current world positions, so the model and chest must already be posed; actor
            // must not be null. With the chest 2 m above the model origin and clearance 11, the
            // root goes 9 m above the actor.
            float rootOffset = chest != null ? chest.position.y - model.position.y : 0f;
            return actor.position + Vector3.up * (clearance - rootOffset);
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Serializable record of span and height values in metres, plus a diving flag.
        /// </summary>
        [Serializable]
        public sealed class Observation
        {
            public float referenceSpanMetres;
            public float chestHeightMetres;
            public float cruiseHeightMetres;
            public bool diving;
        }

        /// <summary>
        /// Cache filled by Capture: the transform it was measured from and the model-local bound
        /// corners.
        /// </summary>
        public sealed class ReferenceGeometry
        {
            internal Transform root;
            internal Vector3[] points;
        }
    }

    /// <summary>Ground-conforming ring under the controlled dragon.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaDragonGroundMarkerR38 : MonoBehaviour
    {
        private Combatant actor;
        private LineRenderer line;
        private Material ownedMaterial;
        private float nextProjection;
        private Vector3 lastCenter;
        /// <summary>
        /// Fixes the ring's point count; both offset arrays and the line's positionCount use it.
        /// </summary>
        private const int Segments = 32;
        /// <summary>
        /// Holds at most 24 hits per ray; further hits from a single cast are dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private readonly float[] groundOffsets = new float[Segments];
        private readonly float[] shownOffsets = new float[Segments];
        private bool sampled;

        public void BindR38(Combatant owner)
        {
            actor = owner; enabled = true;
            if (line == null)
            {
                // The ring and its line are created only on the first bind and reused by later
                // binds.
                GameObject child = new GameObject("Dragon_Control_Ring_R38");
                child.transform.SetParent(transform, false);
                line = child.AddComponent<LineRenderer>();
                line.useWorldSpace = true; line.loop = true; line.positionCount = Segments;
                line.widthMultiplier = .085f; line.startColor = line.endColor = new Color(.15f,.85f,1f,.9f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
                line.sharedMaterial = Resources.Load<Material>("BradazaHeroesR31/EffectMaterial");
                if (line.sharedMaterial == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    // A material is created here only when the resource is missing; only this
                    // owned copy is destroyed in OnDestroy, never the loaded asset.
                    if (shader != null) { ownedMaterial = new Material(shader); line.sharedMaterial = ownedMaterial; }
                }
            }
            // Clearing sampled makes the next Project snap the ring to the ground instead of
            // easing from old offsets.
            sampled = false;
            line.enabled = true; Project(); Follow();
        }
        public void ClearR38()
        {
            actor = null; enabled = false;
            if (line != null) line.enabled = false;
        }
        private void LateUpdate()
        {
            if (actor == null || line == null) return;
            line.enabled = actor.IsAlive; if (!actor.IsAlive) return;
            // Reprojection happens at most every 0.1 s of unscaled time and only once the marker
            // has moved more than 0.02 m (0.0004 squared); otherwise the existing offsets are just
            // eased and redrawn.
            if (Time.unscaledTime >= nextProjection && (transform.position - lastCenter).sqrMagnitude > .0004f) Project();
            Follow();
        }
        private void Follow()
        {
            Vector3 center = transform.position;
            // Per-frame easing toward the sampled ground; at 60 fps the blend is 1 − e^−0.4 ≈
            // 0.33.
            float blend = 1f - Mathf.Exp(-24f * Time.unscaledDeltaTime);
            for (int i = 0; i < Segments; i++)
            {
                shownOffsets[i] = Mathf.Lerp(shownOffsets[i], groundOffsets[i], blend);
                float angle = i * Mathf.PI * 2f / Segments;
                // Radius 1.05 m; the 0.09 m lift keeps the line just above the ground it follows.
                line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * 1.05f, shownOffsets[i] + .09f, Mathf.Sin(angle) * 1.05f));
            }
        }
        private void Project()
        {
            nextProjection = Time.unscaledTime + .1f; lastCenter = transform.position;
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                Vector3 point = lastCenter + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.05f;
                // Each ray starts 3 m above the rim point and runs 7 m down, covering ground from
                // 3 m above to 4 m below the marker, on every layer, ignoring triggers.
                int count = Physics.RaycastNonAlloc(point + Vector3.up * 3f, Vector3.down, hits, 7f, ~0,
                                                   QueryTriggerInteraction.Ignore);
                float nearest = float.PositiveInfinity;
                for (int j = 0; j < count; j++)
                {
                    Collider collider = hits[j].collider;
                    // Hits come back unordered, so the nearest acceptable one is kept. Surfaces
                    // whose normal has y below 0.55 (steeper than about 57°) and colliders
                    // belonging to any Combatant are rejected.
                    if (collider == null || hits[j].normal.y < .55f || hits[j].distance >= nearest ||
                        collider.GetComponentInParent<Combatant>() != null) continue;
                    nearest = hits[j].distance; point.y = hits[j].point.y;
                }
                // With no accepted hit, point.y keeps the marker height and the offset is 0, so
                // the rim stays level.
                groundOffsets[i] = point.y - lastCenter.y;
                // The first terrain sample is shown immediately; later samples are smoothed in Follow.
                if (!sampled) shownOffsets[i] = groundOffsets[i];
            }
            sampled = true;
        }
        /// <summary>
        /// ClearR38 sets enabled to false, which also routes here and hides the line.
        /// </summary>
        private void OnDisable() { if (line != null) line.enabled = false; }
        private void OnDestroy() { if (line != null) Destroy(line.gameObject); if (ownedMaterial != null) Destroy(ownedMaterial); }
    }

    public sealed class BradazaDragonProjectileFacingR37 : MonoBehaviour
    {
        private Transform plane; private Vector3 localNormal;
        public void ConfigureR37()
        {
            // Searches this object and all descendants, including inactive ones, and takes the
            // first transform named PLANE01; without it the component disables itself.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == "PLANE01") { plane = t; break; }
            if (plane == null) { enabled = false; return; }
            // A fixed direction in this object's local space is stored in the plane's local space,
            // so it stays fixed to the plane as the plane rotates.
            localNormal = plane.InverseTransformDirection(transform.TransformDirection(new Vector3(0.0174524f, .9998477f, -.0000001f)));
        }
        private void LateUpdate()
        {
            if (plane == null || Camera.main == null) return;
            Vector3 towardCamera = Camera.main.transform.position - plane.position;
            if (towardCamera.sqrMagnitude < .001f) return;
            // Applies the smallest rotation that turns that stored direction toward the camera.
            // The call is skipped when the camera is within about 0.03 m, where the direction is
            // unreliable.
            plane.rotation = Quaternion.FromToRotation(plane.TransformDirection(localNormal), towardCamera.normalized) * plane.rotation;
        }
    }
    /// <summary>Rotating ready arc and soft glow on a dragon skill icon.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaDragonIconMotionR382 : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        private Image arc, glow;
        private Color accent;
        private bool active, passive, ready, previousReady, hovered, initialized;
        private float nextTick, readyFlashUntil;
        private int slot;

        public void Bind(Image rim, int index)
        {
            slot = index;
            // Slot 2 gets blue, slot 3 gold, and every other slot orange.
            accent = index == 2 ? new Color(.42f, .85f, 1f) : index == 3 ? new Color(1f, .82f, .30f) : new Color(1f, .45f, .12f);
            arc = BradazaHeroUiR31.Image(rim.transform, "Dragon_Ready_Arc", new Vector2(.5f, .5f), Vector2.zero,
                rim.rectTransform.sizeDelta, accent, BradazaHeroUiR31.Circle, false);
            // Moving the arc and the glow to the first sibling makes them draw behind their
            // parent's other children. Bind needs an Image on this object for the glow size.
            arc.transform.SetAsFirstSibling();
            arc.type = Image.Type.Filled;
            arc.fillMethod = Image.FillMethod.Radial360;
            // Only an 11% sliver of the circle is filled; LateUpdate spins it to read as a
            // rotating arc.
            arc.fillAmount = .11f;
            arc.raycastTarget = false;
            Image tag = GetComponent<Image>();
            glow = BradazaHeroUiR31.Image(transform, "Dragon_Soft_Glow", new Vector2(.5f, .5f), Vector2.zero,
                tag.rectTransform.sizeDelta, Color.clear, BradazaHeroUiR31.Circle, false);
            glow.transform.SetAsFirstSibling();
            glow.raycastTarget = false;
            SetVisible(false);
        }

        public void SetState(bool dragon, bool isPassive, bool isReady)
        {
            if (!dragon) { active = initialized = hovered = false; readyFlashUntil = 0f; SetVisible(false); return; }
            // The flash fires only on a change from not ready to ready after an earlier state, so
            // the first state and passive skills never flash.
            if (initialized && isReady && !previousReady && !isPassive) readyFlashUntil = Time.unscaledTime + .45f;
            active = true; passive = isPassive; ready = previousReady = isReady; initialized = true;
            if (!ready) SetVisible(false);
        }

        private void LateUpdate()
        {
            if (!active || !ready || arc == null || glow == null) return;
            // Animation updates at most 20 times a second; after becoming ready the graphics can
            // take up to 0.05 s to appear.
            float now = Time.unscaledTime; if (now < nextTick) return; nextTick = now + .05f;
            SetVisible(true);
            // Pulse runs from 0 to 1; adding the slot shifts the phase so neighbouring icons do
            // not pulse in step, as the 61° offset does for rotation.
            float pulse = .5f + .5f * Mathf.Sin(now * (passive ? 1.5f : 2f) + slot);
            arc.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -now * (passive ? 16f : 26f) - slot * 61f);
            arc.color = new Color(accent.r, accent.g, accent.b, .32f + .25f * pulse + (hovered ? .2f : 0f));
            // Flash falls linearly from 1 to 0 over 0.45 s; halfway through it is 0.5, adding 0.07
            // to the glow alpha.
            float flash = Mathf.Clamp01((readyFlashUntil - now) / .45f);
            glow.color = new Color(accent.r, accent.g, accent.b, .018f + .035f * pulse + (hovered ? .035f : 0f) + flash * .14f);
        }

        private void SetVisible(bool value)
        {
            if (arc != null) arc.enabled = value;
            if (glow != null) glow.enabled = value;
        }
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data) => hovered = true;
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data) => hovered = false;
        private void OnDisable() { hovered = false; SetVisible(false); }
    }
}
