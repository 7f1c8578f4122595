/*
 * Draws short-lived spell effects out of runtime LineRenderers. Each public entry point calls
 * Spawn with a fixed shape, tint, radius, lifetime and texture name. Spawn creates a host
 * GameObject whose component stores that state in Begin, picks a target, looks for a sword bone,
 * builds two or three lines and draws the first frame. Update then redraws through Draw with
 * progress age/duration, and destroys the host once the owner is gone or the lifetime has run out.
 * OnDestroy releases the materials that CreateLine and CreateBladeSolid add to the shared list,
 * along with the blade burst object.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Visual.R599
{
    /// <summary>Kritik büyüler için runtime çizgi tabanlı görsel efektler.</summary>
    public sealed class BradazaCriticalSpellPresentationR599 : MonoBehaviour
    {
        /// <summary>
        /// Caster the effect follows; when it is destroyed, Update removes the whole effect on the
        /// next frame.
        /// </summary>
        private Combatant owner;
        /// <summary>
        /// May stay null when no enemy is found; every Draw method that reads it falls back to the
        /// owner or its forward direction.
        /// </summary>
        private Combatant target;
        private Transform sourceBone;
        /// <summary>
        /// Fixed in Begin; it picks both the line count and the Draw branch for the lifetime of the
        /// instance.
        /// </summary>
        private Shape shape;
        private Color color;
        private float radius;
        private float started;
        private float duration;
        /// <summary>
        /// Random phase offset in the range 0 to 200, so two effects cast together do not wiggle in
        /// step.
        /// </summary>
        private float seed;
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        /// <summary>
        /// Every material this component creates, kept so OnDestroy can destroy it, since runtime
        /// materials are not freed with their GameObject.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private Transform bladeCore;
        private Transform bladeGlow;
        private GameObject bladeImpactPulse;

        private enum Shape { Directed, DirectedWave, GroundPulse, Ward, TargetSeal, Blade }

        public static void WizardCone(Combatant caster, Combatant victim)
        {
            Spawn(caster, victim, Shape.DirectedWave, new Color(.48f, .84f, 1f, 1f), 5f, 1.05f, "exshockwavvtight", "R59.9 Gezgin Buyucu Itis Dalgasi");
        }
        public static void WizardLightning(Combatant caster, Combatant victim)
        {
            Spawn(caster, victim, Shape.Directed, new Color(.55f, .88f, 1f, 1f), 0f, 1.15f, "exlightningbolt04", "R59.9 Gezgin Buyucu Yildirim Hatti");
        }
        public static void WizardWard(Combatant caster)
        {
            Spawn(caster, caster, Shape.Ward, new Color(.42f, .80f, 1f, 1f), 1.45f, 1.4f, "exring01", "R59.9 Gezgin Buyucu Kalkani");
        }
        public static void WizardBurst(Combatant caster)
        {
            Spawn(caster, caster, Shape.GroundPulse, new Color(.72f, .91f, 1f, 1f), 5f, 1.35f, "exring01", "R59.9 Gezgin Buyucu Isik Patlamasi");
        }

        public static void KingBolt(Combatant caster, Combatant victim)
        {
            Spawn(caster, victim, Shape.Directed, new Color(.34f, .92f, .55f, 1f), 0f, 1.15f, "morgulsorceryfx", "R59.9 Lanetli Kral Hedef Buyusu");
        }
        public static void KingFear(Combatant caster)
        {
            Spawn(caster, caster, Shape.GroundPulse, new Color(.20f, .66f, .38f, 1f), 4f, 1.15f, "morgulsorceryfx", "R59.9 Lanetli Kral Korku Dalgasi");
        }
        public static void KingSeal(Combatant caster, Combatant victim)
        {
            Spawn(caster, victim, Shape.TargetSeal, new Color(.40f, .96f, .58f, 1f), 1.05f, 1.25f, "morgulsorceryfx", "R59.9 Lanetli Kral Muhru");
        }
        public static void KingBlade(Combatant caster)
        {
            Spawn(caster, caster, Shape.Blade, new Color(.32f, 1f, .56f, 1f), 0f, 8f, "morgulsorceryfx", "R59.9 Lanetli Kral Kilic Aurasi");
        }

        private static void Spawn(Combatant caster, Combatant victim, Shape requestedShape, Color tint,
                                  float requestedRadius, float seconds, string textureName, string objectName)
        {
            // Unity's bool operator also treats a destroyed caster as false, so nothing is spawned
            // for it.
            if (!caster) return;
            // The host is created at the world origin, which does not matter because the lines
            // draw in world space.
            var host = new GameObject(objectName);
            var fx = host.AddComponent<BradazaCriticalSpellPresentationR599>();
            fx.Begin(caster, victim, requestedShape, tint, requestedRadius, seconds, textureName);
        }

        private void Begin(Combatant caster, Combatant victim, Shape requestedShape, Color tint,
                           float requestedRadius, float seconds, string textureName)
        {
            owner = caster;
            // A supplied victim is kept only if BradazaHeroWorldR31.Enemy accepts the pair;
            // otherwise the nearest such actor is used, and the result can be null.
            target = victim && BradazaHeroWorldR31.Enemy(caster, victim) ? victim : FindNearestEnemy(caster);
            shape = requestedShape;
            color = tint;
            // Radius 0 from the directed spells becomes 0.1 here, which their drawing ignores; the
            // clamps keep rings visible and duration above zero, so age/duration in Update never
            // divides by zero.
            radius = Mathf.Max(.1f, requestedRadius);
            duration = Mathf.Max(.25f, seconds);
            started = Time.time;
            seed = UnityEngine.Random.value * 200f;

            // The search includes inactive children and matches either bone name
            // case-insensitively; the first hit in hierarchy order wins, and without one
            // SourcePoint uses the aim point.
            foreach (Transform candidate in (caster.VisualRoot != null ? caster.VisualRoot.transform : caster.transform).GetComponentsInChildren<Transform>(true))
                if (string.Equals(candidate.name, "B_SWORDBONE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.name, "B_SWORD", StringComparison.OrdinalIgnoreCase))
                { sourceBone = candidate; break; }

            // Only GroundPulse gets two lines; DrawWard, DrawTargetSeal and DrawBlade index
            // lines[2] directly, so those shapes must keep three.
            int count = shape == Shape.Ward || shape == Shape.Directed || shape == Shape.DirectedWave || shape == Shape.TargetSeal || shape == Shape.Blade ? 3 : 2;
            for (int i = 0; i < count; i++) lines.Add(CreateLine(textureName, i));
            if (shape == Shape.Blade)
                bladeImpactPulse = Bradaza.Characters.R27.BradazaSpellFxR314.Burst(BladeAnchor(caster, target), 1.15f, color);
            // Drawing once here places the lines before they are first rendered, instead of
            // leaving them empty until Update runs.
            Draw(0f);
        }

        // Unlit cube used as a solid blade mesh without collider or shadows.
        private Transform CreateBladeSolid(string objectName, Color tint, int sortingOrder)
        {
            var host = GameObject.CreatePrimitive(PrimitiveType.Cube);
            host.name = objectName;
            host.transform.SetParent(transform, false);
            var collider = host.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, but it leaves the cube without
            // collision, as the comment above describes.
            if (collider != null) Destroy(collider);
            var blade = host.GetComponent<MeshRenderer>();
            blade.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            blade.receiveShadows = false;
            blade.sortingOrder = sortingOrder;
            // The chain tries the URP unlit shader, then the built-in unlit colour shader, then
            // Sprites/Default, moving on whenever one is missing or unsupported.
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            var solidMaterial = new Material(shader) { name = "R59.9 Kilic Aura (runtime)" };
            solidMaterial.color = tint;
            // URP shaders read _BaseColor instead of the main colour, so the tint is written to
            // both.
            if (solidMaterial.HasProperty("_BaseColor")) solidMaterial.SetColor("_BaseColor", tint);
            blade.sharedMaterial = solidMaterial;
            // Registered so that OnDestroy frees this material along with the line materials.
            materials.Add(solidMaterial);
            return host.transform;
        }

        private static Combatant FindNearestEnemy(Combatant caster)
        {
            Combatant best = null;
            // Squared distances are compared, which keeps the same ordering without a square root;
            // on a tie the earlier actor stays.
            float distance = float.MaxValue;
            foreach (var actor in BradazaHeroWorldR31.Actors)
            {
                if (!BradazaHeroWorldR31.Enemy(caster, actor)) continue;
                float d = (actor.transform.position - caster.transform.position).sqrMagnitude;
                if (d < distance) { distance = d; best = actor; }
            }
            return best;
        }

        private LineRenderer CreateLine(string textureName, int index)
        {
            var model = new GameObject("Kaynak FX Cizgisi " + (index + 1));
            model.transform.SetParent(transform, false);
            var line = model.AddComponent<LineRenderer>();
            // World space lets Draw methods write positions in world coordinates no matter where
            // the host sits.
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sortingOrder = 70;
            // Loaded from Resources with two fallbacks; an unsupported shader counts as missing,
            // so the next one is tried.
            var shader = Resources.Load<Shader>("BradazaR403/LightningR403");
            if (shader == null || !shader.isSupported)
                shader = Resources.Load<Shader>("BradazaNativeFxR316/SourceAdditive");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            var material = new Material(shader) { name = "R59.9 Kaynak Buyu (runtime)" };
            var texture = Resources.Load<Texture2D>("BradazaNativeFxR316/Textures/" + textureName);
            // Only the first line gets the named texture; the others, or all lines when the
            // texture is missing, use plain white, so they show only the gradient.
            material.mainTexture = index == 0 && texture != null ? texture : Texture2D.whiteTexture;
            material.color = Color.white;
            line.sharedMaterial = material;
            materials.Add(material);
            var gradient = new Gradient();
            // The gradient runs from white at the head to the tint at 28% and to a tint lightened
            // 35% toward white at the tail, while alpha fades from 1 to 0.72.
            gradient.SetKeys(
                new[] {new GradientColorKey(Color.white,0),new GradientColorKey(color,.28f),
                       new GradientColorKey(Color.Lerp(color,Color.white,.35f),1)},
                new[] {new GradientAlphaKey(1,0),new GradientAlphaKey(.94f,.68f),new GradientAlphaKey(.72f,1)});
            line.colorGradient = gradient;
            return line;
        }

        private void Update()
        {
            float age = Time.time - started;
            // Owner loss and expiry are both checked here, and destroying the host fires OnDestroy
            // for cleanup.
            if (!owner || age >= duration) { Destroy(gameObject); return; }
            // Example: 0.5 s into WizardCone's 1.05 s gives progress of about 0.476.
            Draw(Mathf.Clamp01(age / duration));
        }

        private void Draw(float progress)
        {
            switch (shape)
            {
                case Shape.Directed: DrawDirected(progress); break;
                case Shape.DirectedWave: DrawDirectedWave(progress); break;
                case Shape.GroundPulse: DrawGroundPulse(progress); break;
                case Shape.Ward: DrawWard(progress); break;
                case Shape.TargetSeal: DrawTargetSeal(progress); break;
                case Shape.Blade: DrawBlade(progress); break;
            }
        }

        private void DrawDirected(float progress)
        {
            Vector3 start = SourcePoint();
            // Without a target the bolt reaches 6 units ahead of the owner.
            Vector3 end = target ? target.AimPoint : start + owner.transform.forward * 6f;
            Vector3 axis = end - start;
            if (axis.sqrMagnitude < .01f) axis = owner.transform.forward;
            // The sideways axis is perpendicular to the bolt and horizontal; a vertical bolt gives
            // a zero cross product, so world right is used.
            Vector3 side = Vector3.Cross(axis.normalized, Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            side.Normalize();

            float fade = 1f - Mathf.SmoothStep(0f, 1f, progress);
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                line.positionCount = 17;
                line.widthMultiplier = (.72f - lineIndex * .17f) * Mathf.Max(.28f, fade);
                for (int i = 0; i < 17; i++)
                {
                    float t = i / 16f;
                    // The sine envelope is 0 at both ends, so all jitter vanishes there and each
                    // line starts on the source and ends on the target.
                    float envelope = Mathf.Sin(t * Mathf.PI);
                    // Each later line uses higher spatial and time frequencies and a larger
                    // amplitude (0.16, 0.22, 0.28), so the three strands separate.
                    float zigzag = (Mathf.Sin(t * (35f + lineIndex * 11f) + Time.time * (31f + lineIndex * 7f) + seed)
                                   * (.16f + lineIndex * .06f)) * envelope;
                    Vector3 point = Vector3.Lerp(start, end, t) + side * zigzag
                                    + Vector3.up * Mathf.Sin(t * 53f + seed * .2f) * .08f * envelope;
                    line.SetPosition(i, point);
                }
            }
        }

        private void DrawDirectedWave(float progress)
        {
            Vector3 start = SourcePoint();
            Vector3 end = target ? target.AimPoint : start + owner.transform.forward * 5f;
            Vector3 axis = end - start;
            if (axis.sqrMagnitude < .01f) axis = owner.transform.forward * 5f;
            Vector3 side = Vector3.Cross(axis.normalized, Vector3.up);
            if (side.sqrMagnitude < .01f) side = owner.transform.right;
            side.Normalize();
            // Fade stays at 1 until progress 0.45 and then falls, with a floor of 0.3, so the wave
            // keeps full width for almost half its life.
            float fade = 1f - Mathf.SmoothStep(.45f, 1f, progress);
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                line.loop = false;
                line.positionCount = 9;
                line.widthMultiplier = (1.25f - lineIndex * .27f) * Mathf.Max(.3f, fade);
                line.widthCurve = new AnimationCurve(new Keyframe(0,.18f),new Keyframe(.35f,.72f),
                    new Keyframe(.78f,1f),new Keyframe(1,.42f));
                for (int i = 0; i < 9; i++)
                {
                    float t = i/8f;
                    float envelope = Mathf.Sin(t*Mathf.PI);
                    float wobble = Mathf.Sin(t*12f + seed + lineIndex*2.1f)*.10f*envelope;
                    // (lineIndex-1) × 0.20 spreads the three lines to -0.2, 0 and +0.2 units
                    // sideways before the wobble is added.
                    Vector3 offset = side * ((lineIndex-1)*.20f + wobble);
                    line.SetPosition(i, Vector3.Lerp(start,end,t) + offset + Vector3.up*.12f);
                }
            }
        }

        private void DrawGroundPulse(float progress)
        {
            Vector3 center = owner.transform.position + Vector3.up * .28f;
            // The ring grows from 0.45 to the radius; for WizardBurst at progress 1 the rings are
            // 5 and 5 × 0.84 = 4.2.
            float expanded = Mathf.Lerp(.45f, radius, Mathf.SmoothStep(0f, 1f, progress));
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                float ringRadius = expanded * (1f - lineIndex * .16f);
                // Each inner ring sits 0.09 higher and is drawn thinner, and width shrinks from
                // 0.46 to 0.16 over the lifetime.
                DrawCircle(lines[lineIndex], center + Vector3.up * (lineIndex * .09f), Vector3.up, ringRadius,
                    Mathf.Lerp(.46f, .16f, progress) * (1f - lineIndex * .18f));
            }
        }

        private void DrawWard(float progress)
        {
            Vector3 center = owner.AimPoint;
            // The radius breathes by ±6% at 9 radians per second, independent of progress, so the
            // ward does not fade.
            float pulse = radius * (1f + Mathf.Sin(Time.time * 9f) * .06f);
            DrawCircle(lines[0], center + Vector3.up * .08f, Vector3.up, pulse, .25f);
            // The three rings lie in mutually perpendicular planes set by the owner's up, right
            // and forward, so they turn with the owner.
            DrawCircle(lines[1], center, owner.transform.right, pulse, .20f);
            DrawCircle(lines[2], center, owner.transform.forward, pulse, .20f);
        }

        private void DrawTargetSeal(float progress)
        {
            Vector3 center = target ? target.AimPoint : owner.AimPoint;
            // The seal pulses harder and faster than the ward (±12% at 12 radians per second), and
            // its two vertical rings are 85% of the size.
            float pulse = radius * (1f + Mathf.Sin(Time.time * 12f) * .12f);
            DrawCircle(lines[0], center, Vector3.up, pulse, .13f);
            DrawCircle(lines[1], center, Vector3.right, pulse * .85f, .10f);
            DrawCircle(lines[2], center, Vector3.forward, pulse * .85f, .10f);
        }

        private void DrawBlade(float progress)
        {
            Vector3 anchor = BladeAnchor(owner, target);
            Vector3 up = Vector3.up;
            // The blade is a vertical segment 1.44 units long centred on the anchor.
            Vector3 root = anchor - up * .72f;
            Vector3 tip = anchor + up * .72f;
            float pulse = 1f + Mathf.Sin(Time.time * 15f) * .10f;
            // The sideways sway follows the camera's right flattened onto the ground; with no main
            // camera the owner's right is used, and a degenerate result falls back to world right.
            Vector3 cameraRight = Camera.main ? Vector3.ProjectOnPlane(Camera.main.transform.right,Vector3.up).normalized : owner.transform.right;
            if (cameraRight.sqrMagnitude < .001f) cameraRight = Vector3.right;
            for (int lineIndex = 0; lineIndex < 3; lineIndex++)
            {
                var line = lines[lineIndex];
                line.loop = false;
                line.positionCount = lineIndex == 0 ? 7 : 11;
                line.widthMultiplier = (lineIndex == 0 ? 0.13f : .035f) * pulse;
                line.widthCurve = new AnimationCurve(new Keyframe(0,.12f),new Keyframe(.14f,.86f),
                    new Keyframe(.82f,.72f),new Keyframe(1,0));
                for (int i = 0; i < line.positionCount; i++)
                {
                    float t = i / (float)(line.positionCount-1);
                    Vector3 point = Vector3.Lerp(root, tip, t);
                    if (lineIndex > 0)
                    {
                        // The extra lineIndex × π puts the two strands half a turn apart, and the
                        // sine bow pins both to the core at root and tip.
                        float phase = t * Mathf.PI * 3f + Time.time * (5f + lineIndex) + lineIndex * Mathf.PI;
                        float bow = Mathf.Sin(t * Mathf.PI);
                        point += cameraRight * Mathf.Sin(phase) * .085f * bow;
                        point += owner.transform.forward * Mathf.Cos(phase) * .055f * bow;
                    }
                    line.SetPosition(i, point);
                }
            }
            Vector3 ringNormal = Camera.main ? Camera.main.transform.forward : Vector3.forward;
            DrawCircle(lines[2],anchor,ringNormal,.24f*pulse,.065f);
        }

        private static Vector3 BladeAnchor(Combatant actor,Combatant opponent)
        {
            if (!actor) return Vector3.zero;
            // The offset points horizontally toward the opponent, or along the actor's flattened
            // forward if there is none; an opponent straight above yields zero and falls back to
            // forward.
            Vector3 outward=opponent ? Vector3.ProjectOnPlane(opponent.transform.position-actor.transform.position,Vector3.up):
                Vector3.ProjectOnPlane(actor.transform.forward,Vector3.up);
            if (outward.sqrMagnitude<.001f) outward=actor.transform.forward;
            // Example: the anchor sits 0.74 along the actor's up and 0.36 outward from its
            // position.
            return actor.transform.position + actor.transform.up*.74f+outward.normalized*.36f;
        }

        // Renderer bounds give the actor's visible centre; without renderers a fixed height is used.
        private static Vector3 VisibleCenter(Combatant actor)
        {
            if (!actor) return Vector3.zero;
            var renderers = (actor.VisualRoot ? actor.VisualRoot : actor.gameObject).GetComponentsInChildren<Renderer>(true);
            bool found=false; Bounds bounds = default;
            foreach(var renderer in renderers)
            {
                // Destroyed renderers and LineRenderers are left out of the bounds.
                if(!renderer || renderer is LineRenderer) continue;
                if(!found) {bounds=renderer.bounds; found=true;} else bounds.Encapsulate(renderer.bounds);
            }
            // Bounds start from the first renderer found instead of a default box at the origin,
            // which Encapsulate would otherwise drag in.
            return found ? bounds.center : actor.transform.position + Vector3.up*1.05f;
        }

        private static void DrawCircle(LineRenderer line, Vector3 center, Vector3 normal, float ringRadius, float width)
        {
            // A reference axis nearly parallel to the normal (|dot| above 0.92, about 23°) would
            // give an unstable cross product, so forward replaces up for near-vertical normals.
            Vector3 forwardAxis = Mathf.Abs(Vector3.Dot(normal.normalized, Vector3.up)) > .92f ? Vector3.forward : Vector3.up;
            Vector3 axisA = Vector3.Cross(normal.normalized, forwardAxis).normalized;
            // For normal = up, axisA is world +X and axisB is -Z, so the circle lies flat in the
            // XZ plane.
            Vector3 axisB = Vector3.Cross(normal.normalized, axisA).normalized;
            line.loop = true;
            // Loop joins the last of the 48 points back to the first; the step is 7.5°, so no
            // point repeats the start.
            line.positionCount = 48;
            line.widthMultiplier = width;
            for (int i = 0; i < 48; i++)
            {
                float angle = i / 48f * Mathf.PI * 2f;
                line.SetPosition(i, center + axisA * Mathf.Cos(angle) * ringRadius + axisB * Mathf.Sin(angle) * ringRadius);
            }
        }

        private Vector3 SourcePoint()
        {
            // Gezgin Büyücü / Lanetli Kral özel modelleri kemik verirse bu kullanılır;
            // yoksa aktörün nişan noktası kullanılır.
            if (sourceBone != null) return sourceBone.position;
            return owner ? owner.AimPoint : transform.position;
        }

        private void OnDestroy()
        {
            // The burst from BradazaSpellFxR314 is a separate object, so it is removed here and
            // does not outlive a Blade effect that ends early.
            if (bladeImpactPulse) Destroy(bladeImpactPulse);
            foreach (var material in materials) if (material) Destroy(material);
        }
    }
}
