/*
 * Three client-side presentation components. A hover tooltip builds its own overlay box the first
 * time the pointer is over its rect, then sizes it to the text and places it each frame. A
 * lightning effect is spawned by a static Play that builds a three-ribbon mesh from caster to
 * victim, redraws it on a short timer, and destroys itself when its lifetime ends or the caster
 * changes. A camera impulse is attached to or reused on the main camera by a static Play; it
 * shakes the camera just before each render and puts the pose back after, through both
 * render-pipeline and built-in camera callbacks.
 */
using System;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bradaza.Heroes.R31
{
    public sealed class BradazaTooltipR31 : MonoBehaviour
    {
        /// <summary>
        /// Null or empty text hides the box; otherwise the text is shown as given.
        /// </summary>
        public string Content;
        /// <summary>
        /// Separate GameObject created on first hover and destroyed explicitly in OnDestroy.
        /// </summary>
        private GameObject box;
        private Text label;
        private RectTransform own;
        private RectTransform background;
        private Canvas canvas;
        /// <summary>
        /// Reused buffer for GetWorldCorners: index 0 is bottom-left and index 2 is top-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private void Awake() { own = transform as RectTransform; }
        private void LateUpdate()
        {
            Vector2 p;
            // This is checked every frame, so any failing condition hides the box at once. The
            // null camera treats the rect as screen-space overlay.
            if (string.IsNullOrEmpty(Content) ||
                BradazaMatchUiR7617.BlocksGameplay ||
                BradazaPointerUtility.InputSuppressed ||
                !BradazaPointerUtility.TryGetPointer(out p) ||
                !RectTransformUtility.RectangleContainsScreenPoint(own, p, null))
            { if (box != null) box.SetActive(false); return; }
            // Built only once; later frames reuse the same box, canvas and label.
            if (box == null)
            {
                box = new GameObject("Yetenek Açıklaması", typeof(RectTransform));
                canvas = BradazaHeroUiR31.Canvas(box, 900);
                background = BradazaHeroUiR31.Image(box.transform, "Tooltip", new Vector2(.5f, .5f), Vector2.zero,
                    new Vector2(460, 220), new Color(.025f, .035f, .05f, .98f)).rectTransform;
                Outline outline = background.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(.27f, .43f, .48f);
                outline.effectDistance = new Vector2(1, -1);
                label = BradazaHeroUiR31.Text(background, "", Vector2.zero,
                    new Vector2(428, 188), 20, TextAnchor.MiddleLeft);
            }
            box.SetActive(true); BradazaHeroUiR31.ScaleHud(canvas, true); label.text = Content;
            float scale = canvas.scaleFactor;
            // Height limit in canvas units: screen height less a 24 px margin, divided by scale.
            // For example, 1080 px at scale 1.5 gives 704, with a floor of 80.
            float maxHeight = Mathf.Max(80f, (Screen.height - 24) / scale);
            // Text height plus 32 units of padding, clamped between 100 and the limit. For
            // example, a preferred height of 150 gives 182.
            float height = Mathf.Clamp(label.preferredHeight + 32, 100, maxHeight);
            background.sizeDelta = new Vector2(460, height);
            label.rectTransform.sizeDelta = new Vector2(428, height - 32);
            own.GetWorldCorners(corners);
            // Canvas units times scaleFactor give screen pixels, the space in which the corners
            // and Screen sizes below are measured.
            Vector2 half = background.sizeDelta * scale * .5f;
            float cx = (corners[0].x + corners[2].x) * .5f;
            // ALWAYS above the icon: the skill panel has little vertical
            // room, so the box floats over the scene instead of bleeding
            // into the adjacent HUD buttons (Skill B and Action E).
            float cy = corners[2].y + half.y + 12;
            // When the box would pass the top edge, it flips below the icon. For example, an icon
            // top at 1060 on a 1080 screen with half height 110 gives a centre of 1182, so the box
            // moves down.
            if (cy + half.y > Screen.height - 8) cy = corners[0].y - half.y - 12;
            // The final clamp keeps the whole box 8 px inside the screen on both axes, even if
            // that overlaps the icon.
            background.position = new Vector2(
                Mathf.Clamp(cx, half.x + 8, Screen.width - half.x - 8),
                Mathf.Clamp(cy, half.y + 8, Screen.height - half.y - 8));
        }
        private void OnDisable() { if (box != null) box.SetActive(false); }
        private void OnDestroy() { if (box != null) Destroy(box); }
    }

    /// <summary>
    /// R40.3 White Wizard K09 lightning. Three tapering ribbons with live
    /// electric flicker run from the hero's sword bone to the rival, with a
    /// fading point light at the impact. It remains client side.
    /// </summary>
    public sealed class BradazaWhiteMageLightningR403 : MonoBehaviour
    {
        /// <summary>
        /// Each ribbon has 13 points, and each point has a left and a right vertex. That makes 78
        /// vertices and 3 × 12 × 6 = 216 triangle indices.
        /// </summary>
        private const int Points = 13, Ribbons = 3;
        private readonly Vector3[] vertices = new Vector3[Ribbons * Points * 2];
        private readonly Vector2[] uvs = new Vector2[Ribbons * Points * 2];
        private readonly Color[] colors = new Color[Ribbons * Points * 2];
        /// <summary>
        /// Fixed-size buffers overwritten in place on every Draw; all three ribbons are drawn each
        /// time, so every slot is refreshed.
        /// </summary>
        private readonly int[] triangles = new int[Ribbons * (Points - 1) * 2 * 3];
        private Combatant caster, victim;
        private BradazaHeroPlayerR31 hero;
        private Transform swordBone;
        private Mesh mesh;
        private Material material;
        private Light flash;
        private Color tint;
        /// <summary>
        /// Last known victim aim point, so the bolt keeps hitting where the victim was after it
        /// dies.
        /// </summary>
        private Vector3 lastEnd;
        private float began, lifetime, nextFlicker;

        /// <summary>
        /// Null caster or victim spawns nothing. The root sits at the caster's aim point, and
        /// vertices are stored relative to it.
        /// </summary>
        public static void Play(Combatant caster, Combatant victim, Color color, float seconds)
        {
            if (caster == null || victim == null) return;
            GameObject root = new GameObject("R40.3 Gezgin Buyucu Yildirim Kilici");
            root.transform.position = caster.AimPoint;
            root.AddComponent<BradazaWhiteMageLightningR403>().Begin(caster, victim, color, seconds);
        }

        /// <summary>
        /// Fields, bone, material, mesh and light are set up before the first Draw, so the bolt is
        /// visible on its first frame.
        /// </summary>
        private void Begin(Combatant owner, Combatant target, Color color, float seconds)
        {
            caster = owner;
            victim = target;
            lastEnd = target.AimPoint;
            hero = owner.GetComponent<BradazaHeroPlayerR31>();
            // Tint moves 70% toward pale blue: pure red (1,0,0) becomes about (.601,.546,.70).
            tint = Color.Lerp(color, new Color(.43f, .78f, 1f), .70f);
            // Lifetime is kept between 0.2 and 3 seconds; a request of 10 becomes 3.
            lifetime = Mathf.Clamp(seconds, .20f, 3f);
            began = Time.time;
            // The bolt starts at the character's sword bone when one exists,
            // otherwise at the caster's aim point.
            foreach (Transform item in (owner.VisualRoot != null ? owner.VisualRoot.transform : owner.transform)
                .GetComponentsInChildren<Transform>(true))
                if (string.Equals(item.name, "B_SWORDBONE", StringComparison.OrdinalIgnoreCase)) { swordBone = item; break; }

            // Prefer the bundled lightning shader; a build that lacks or
            // cannot run it still renders via the engine sprite shader.
            Shader shader = Resources.Load<Shader>("BradazaR403/LightningR403");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            // With no shader, the object destroys itself before the mesh exists, and Draw's
            // null-mesh check covers the frame before the deferred destroy.
            if (shader == null) { Destroy(gameObject); return; }
            material = new Material(shader) { name = "R40.3 Lightning (runtime)" };
            Texture2D texture = Resources.Load<Texture2D>("BradazaR403/LightningBolt");
            material.mainTexture = texture != null ? texture : Texture2D.whiteTexture;

            mesh = new Mesh { name = "R40.3 Lightning Ribbons" };
            // Marked dynamic because vertices are rewritten about every 35 ms.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = 30;

            GameObject flashObject = new GameObject("Impact Flash", typeof(Light));
            // As a child of the root, the light dies with it; Update moves it to lastEnd each
            // frame.
            flashObject.transform.SetParent(transform, false);
            flash = flashObject.GetComponent<Light>();
            flash.type = LightType.Point;
            flash.color = tint;
            flash.range = 5;
            flash.shadows = LightShadows.None;
            Draw();
        }

        private void Update()
        {
            // The effect ends when the caster is gone or dead, has no hero component, no longer
            // holds card "K09", or the lifetime has run out. Destroying the root triggers
            // OnDestroy cleanup.
            if (caster == null || !caster.IsAlive || hero == null || hero.Card == null ||
                hero.Card.id != "K09" || Time.time - began >= lifetime)
            { Destroy(gameObject); return; }
            // Redraws are limited to about every 35 ms, so the flicker rate does not follow the
            // frame rate.
            if (Time.time >= nextFlicker) { nextFlicker = Time.time + .035f; Draw(); }
            if (flash != null)
            {
                flash.transform.position = lastEnd;
                // Linear fade from 3 to 0, for example 1.5 at half the lifetime.
                flash.intensity = 3.0f * (1 - Mathf.Clamp01((Time.time - began) / lifetime));
            }
        }

        private void Draw()
        {
            if (mesh == null) return;
            // The start is re-read on every draw, so the bolt follows the animated bone.
            Vector3 start = swordBone != null ? swordBone.position : caster.AimPoint;
            if (victim != null && victim.IsAlive) lastEnd = victim.AimPoint;
            Vector3 axis = lastEnd - start;
            // An axis shorter than about 0.22 units falls back to the caster's forward direction,
            // so normalizing stays meaningful.
            if (axis.sqrMagnitude < .05f) axis = caster.transform.forward;
            Camera camera = Camera.main;
            // The side vector is perpendicular to both the bolt and the view direction, so the
            // flat ribbon faces the camera. The next two lines are fallbacks for when the vectors
            // are parallel.
            Vector3 side = Vector3.Cross(axis.normalized, camera != null ? camera.transform.forward : Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.Cross(axis.normalized, Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            side.Normalize();
            // Quadratic alpha decay: 0.75 at half the lifetime and 0 at the end.
            float decay = 1 - Mathf.Pow(Mathf.Clamp01((Time.time - began) / lifetime), 2);
            // Fork offset grows 0.18 per unit of bolt length, capped at 1.2. For example, 4 units
            // give 0.72.
            float bow = Mathf.Min(1.2f, axis.magnitude * .18f);
            // A trunk and two thinner side forks so the bolt is not a single
            // stark needle.
            Ribbon(0, start, lastEnd, side, .22f, .23f, 0, decay);
            // Forks branch off at 43% and 68% of the trunk, bend to opposite sides, and end
            // slightly raised.
            Ribbon(1, Vector3.Lerp(start, lastEnd, .43f),
                Vector3.Lerp(start, lastEnd, .70f) + side * bow + Vector3.up * .18f,
                side, .075f, .095f, 1.4f, decay * .75f);
            Ribbon(2, Vector3.Lerp(start, lastEnd, .68f),
                Vector3.Lerp(start, lastEnd, .90f) - side * bow + Vector3.up * .12f,
                side, .06f, .08f, 3.1f, decay * .7f);
            // Clearing first drops the old triangles, so assigning the new arrays is not checked
            // against stale data.
            mesh.Clear(false);
            mesh.vertices = vertices; mesh.uv = uvs; mesh.colors = colors; mesh.triangles = triangles;
            // Bounds are recomputed so culling follows the moving bolt.
            mesh.RecalculateBounds();
        }

        private void Ribbon(int ribbon, Vector3 start, Vector3 end, Vector3 side,
            float width, float amplitude, float seed, float alpha)
        {
            // First vertex of this ribbon: 0, 26 or 52.
            int origin = ribbon * Points * 2;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // Sine taper is 0 at both ends and 1 in the middle, so the jitter is pinned at the
                // endpoints and widest at the centre.
                float taper = Mathf.Sin(t * Mathf.PI);
                // Two sine waves with different spatial and time rates, offset by the per-ribbon
                // seed, sum to a value within [-1, 1].
                float jitter = Mathf.Sin(t * 31 + Time.time * 39 + seed) * .65f +
                    Mathf.Sin(t * 71 - Time.time * 28 + seed * 3) * .35f;
                Vector3 centre = Vector3.Lerp(start, end, t) + side * (jitter * amplitude * taper);
                // Half-width runs from 65% of width at the ends to the full width in the middle;
                // for the trunk that is 0.143 to 0.22.
                float radius = width * (.65f + .35f * taper);
                // The root is only positioned, never rotated or scaled, so subtracting its
                // position turns world points into local vertices.
                vertices[origin + i * 2] = centre - side * radius - transform.position;
                vertices[origin + i * 2 + 1] = centre + side * radius - transform.position;
                uvs[origin + i * 2] = new Vector2(0, t);
                uvs[origin + i * 2 + 1] = new Vector2(1, t);
                // The trunk is 60% of the way toward white, and the forks 25%.
                Color c = Color.Lerp(tint, Color.white, ribbon == 0 ? .60f : .25f);
                c.a = alpha;
                colors[origin + i * 2] = c;
                colors[origin + i * 2 + 1] = c;
            }
            // Each ribbon uses 72 triangle indices.
            int at = ribbon * (Points - 1) * 6;
            for (int i = 0; i < Points - 1; i++)
            {
                int v = origin + i * 2;
                int index = at + i * 6;
                // The quad between points i and i+1 (vertices v to v+3) is split into two
                // triangles.
                triangles[index] = v; triangles[index + 1] = v + 1; triangles[index + 2] = v + 2;
                triangles[index + 3] = v + 2; triangles[index + 4] = v + 1; triangles[index + 5] = v + 3;
            }
        }

        /// <summary>
        /// Mesh and material are created at runtime in Begin, so they are freed here.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }

    /// <summary>
    /// Camera impact response used by the wizard's strikes. There is no
    /// continuous or victim-only behaviour: one local impulse around the
    /// shared strike point lasts 0.55 seconds, decays smoothly, is paused
    /// during selection and frozen or blocked gameplay, and always restores
    /// the camera's own position/rotation.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Camera))]
    public sealed class BradazaWizardCameraImpulseR76211 : MonoBehaviour
    {
        private const float Duration = .55f;
        private Camera view;
        private float began;
        private float strength;
        /// <summary>
        /// True only between Apply before a render and Restore after it. This stops a second Apply,
        /// and stops a restore with no saved pose.
        /// </summary>
        private bool applied;
        /// <summary>
        /// The shaken pose is kept so Restore can tell whether something else moved the camera in
        /// between.
        /// </summary>
        private Vector3 savedPosition, shakenPosition;
        private Quaternion savedRotation, shakenRotation;

        public static void Play(Vector3 centre, float radius)
        {
            if (!Finite(centre.x) || !Finite(centre.y) || !Finite(centre.z) ||
                !Finite(radius) || radius <= 0 || Blocked()) return;
            Camera camera = Camera.main;
            if (camera == null || !camera.isActiveAndEnabled || camera.cameraType != CameraType.Game) return;

            // Damping is based on the actual camera view, not the attack origin.
            Vector3 viewCentre = camera.transform.position;
            // The camera's forward ray hits a horizontal plane through the strike point. With no
            // hit within 500 units, the camera position is used instead.
            Plane arena = new Plane(Vector3.up, centre);
            Ray aim = new Ray(camera.transform.position, camera.transform.forward);
            float distance;
            if (arena.Raycast(aim, out distance) && distance > 0 && distance < 500)
                viewCentre = aim.GetPoint(distance);
            Vector3 offset = viewCentre - centre;
            offset.y = 0;
            // Span is radius plus 8, clamped to 24–65. For example, radius 10 gives 24, so a view
            // offset of 12 gives a damping of 0.5.
            float span = Mathf.Clamp(radius + 8, 24, 65);
            float arenaDamping = Mathf.Clamp01(1 - offset.magnitude / span);
            if (arenaDamping <= .02f) return;

            BradazaWizardCameraImpulseR76211 impulse = camera.GetComponent<BradazaWizardCameraImpulseR76211>();
            if (impulse == null) impulse = camera.gameObject.AddComponent<BradazaWizardCameraImpulseR76211>();
            // Any pending shake is undone before the state changes, so the saved pose is not lost.
            impulse.Restore();
            // Overlapping hits keep the stronger of the new damping and what is left of the old
            // one. For example, 0.8 halfway through gives 0.4, which beats a new 0.3.
            float remaining = impulse.enabled ? Mathf.Clamp01(1 - (Time.unscaledTime - impulse.began) / Duration) : 0;
            impulse.strength = Mathf.Clamp01(Mathf.Max(arenaDamping, impulse.strength * remaining));
            impulse.began = Time.unscaledTime;
            impulse.enabled = true;
        }
        private void Awake() { view = GetComponent<Camera>(); }
        /// <summary>
        /// Hooks both render-pipeline and built-in camera callbacks, so the shake works under
        /// either pipeline; OnDisable removes them.
        /// </summary>
        private void OnEnable()
        {
            if (view == null) view = GetComponent<Camera>();
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += BeginSrp;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += EndSrp;
            Camera.onPreCull += BeginLegacy; Camera.onPostRender += EndLegacy;
        }
        private void Update()
        {
            // Fallback restore in case no end-of-render callback arrived. The component disables
            // itself when blocked or after Duration.
            Restore();
            if (view == null || !view.isActiveAndEnabled || Blocked() || Time.unscaledTime - began >= Duration) enabled = false;
        }
        private void BeginSrp(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera) { Apply(camera); }
        private void EndSrp(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera) { if (camera == view) Restore(); }
        private void BeginLegacy(Camera camera) { Apply(camera); }
        private void EndLegacy(Camera camera) { if (camera == view) Restore(); }
        private void Apply(Camera camera)
        {
            // Applies at most once per render, only to this camera, and only while active and
            // unblocked.
            if (!enabled || applied || camera != view || camera == null ||
                camera.cameraType != CameraType.Game || Blocked()) return;
            float elapsed = Mathf.Max(0, Time.unscaledTime - began);
            float normalized = Mathf.Clamp01(elapsed / Duration);
            if (normalized >= 1f) return;
            // Quadratic decay keeps the first impact readable while removing
            // every curve discontinuity; the vibration is still deterministic.
            float fade = strength * (1 - normalized) * (1 - normalized);
            // Three sines at 73, 97 and 67 rad/s depend only on elapsed time, so each shake plays
            // the same way.
            float oscillationA = Mathf.Sin(elapsed * 73 + .8f);
            float oscillationB = Mathf.Sin(elapsed * 97 + 1.9f);
            float twist = Mathf.Sin(elapsed * 67 + .35f);
            savedPosition = camera.transform.position;
            savedRotation = camera.transform.rotation;
            // Offset along the camera's own right and up axes, at most 0.18 and 0.12 units scaled
            // by fade.
            Vector3 localOffset = savedRotation * new Vector3(
                oscillationA * 0.18f, oscillationB * 0.12f, 0) * fade;
            // Euler angles in degrees: pitch up to 0.34, yaw up to 0.28, roll up to 0.55 times
            // fade.
            Quaternion localSpin = Quaternion.Euler(
                oscillationB * 0.34f * fade, oscillationA * 0.28f * fade, twist * Duration * fade);
            shakenPosition = savedPosition + localOffset;
            shakenRotation = savedRotation * localSpin;
            applied = true;
            camera.transform.SetPositionAndRotation(shakenPosition, shakenRotation);
        }
        private void Restore()
        {
            if (!applied) return;
            applied = false;
            if (view == null) return;
            // The saved pose is written back only if the camera still holds the shaken pose,
            // within 0.001 units and 0.01°. A pose set by another script during the render is
            // kept.
            if ((view.transform.position - shakenPosition).sqrMagnitude < 1e-6f &&
                Quaternion.Angle(view.transform.rotation, shakenRotation) < 0.01f)
                view.transform.SetPositionAndRotation(savedPosition, savedRotation);
        }
        /// <summary>
        /// Blocked while not playing, when time is paused, while hero selection is open, or while
        /// match UI blocks gameplay.
        /// </summary>
        private static bool Blocked() { return !Application.isPlaying || Time.timeScale <= 0 ||
            HeroSelectionScreen.ActiveScreen != null || BradazaMatchUiR7617.BlocksGameplay; }
        private static bool Finite(float number) { return !float.IsNaN(number) && !float.IsInfinity(number); }
        /// <summary>
        /// Restores before unsubscribing, so the camera is not left shaken.
        /// </summary>
        private void OnDisable()
        {
            Restore(); UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= BeginSrp;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= EndSrp;
            Camera.onPreCull -= BeginLegacy; Camera.onPostRender -= EndLegacy;
        }
    }
}
