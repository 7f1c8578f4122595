/*
 * Builds self-timed particle effects for dragon heroes entirely in code. The public factories
 * (Bolt, Impact, Stream, Field) each call Create, which adds a ParticleSystem and this component
 * to a new GameObject, applies shared defaults and starts it; the factory then tunes the emitter.
 * Materials come from a static cache keyed by texture name and are shared by every effect using
 * that texture. Each instance runs on its own timers: Update stops emission at stopAt and destroys
 * the object at destroyAt. For streams, LateUpdate keeps the emitter on its mouth transform and
 * aimed at its destination until emission stops.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31
{
    public sealed class BradazaNativeDragonFxR7620 : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances. Each material is HideAndDontSave, so it survives scene loads;
        /// only ResetCache destroys them.
        /// </summary>
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        Transform mouth;
        Vector3 destination;
        ParticleSystem emitter;
        /// <summary>
        /// Both are absolute Time.time values fixed in Create. The gap between them lets particles
        /// already emitted fade out before the object is removed.
        /// </summary>
        float stopAt;
        float destroyAt;
        /// <summary>
        /// Once set, it is never cleared; it both marks emission as ended and freezes a stream in
        /// place.
        /// </summary>
        bool stopped;
        float streamRadius;

        /// <summary>
        /// Runs before the first scene of each play session. Materials left in the static cache by
        /// an earlier session in the same editor domain are destroyed instead of reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            foreach (Material material in Materials.Values) { if (material != null) Destroy(material); }
            Materials.Clear();
        }

        /// <summary>
        /// Only "Blue" and "Black" get their own colours; "Red", null and any other string fall
        /// through to the orange default.
        /// </summary>
        public static Color Tint(string element)
        {
            return element == "Blue" ? new Color(0.32f, 0.8f, 1f) : element == "Black" ? new Color(0.48f, 1f, 0.12f) : new Color(1f, 0.38f, 0.08f);
        }

        /// <summary>
        /// Loads the texture and shared shader on the first request for a name. A cached material
        /// that Unity has since destroyed compares equal to null and is rebuilt. If either resource
        /// is missing, it logs and returns null without caching, so the next call retries and the
        /// renderer gets no material.
        /// </summary>
        static Material Material(string texture)
        {
            Material cached;
            if (Materials.TryGetValue(texture, out cached) && cached != null) return cached;
            Texture2D loaded = Resources.Load<Texture2D>("BradazaNativeDragonsR7620/Textures/" + texture);
            Shader shader = Resources.Load<Shader>("BradazaNativeDragonsR7620/Shaders/NativeDragonFx");
            if (loaded == null || shader == null) { Debug.LogError("[BRADAZA R76.20] Efekt kaynağı eksik: " + texture); return null; }
            cached = new Material(shader) { mainTexture = loaded, hideFlags = HideFlags.HideAndDontSave };
            Materials[texture] = cached; return cached;
        }

        public static GameObject Bolt(Vector3 point, string element)
        {
            // Black uses a 1x1 grid, which makes Create switch texture sheet animation off; Blue
            // uses 4x3 and others 4x4.
            string tex = element == "Red" ? "FireH7_b188a222" : element == "Blue" ? "magic2_e10e670e" : "HaloSun_11416c19";
            var bolt = Create("Atis", point, element, 2f, 0.8f, 35f, 3f, tex, element == "Black" ? 1 : 4, element == "Black" ? 1 : element == "Blue" ? 3 : 4);
            var main = bolt.emitter.main; main.startSpeed = 0.2f; main.startLifetime = 0.18f; main.startSize = 0.65f;
            if (element == "Blue")
            {
                // The Blue cold emitter is parented under the bolt, so it follows the bolt and is
                // removed with it. It also runs its own 2 s and 3 s timers from Create.
                var cold = Create("BuzTaneleri", point, element, 2f, 0.5f, 16f, 3f, "exitt_eff_e0472907", 1, 1);
                cold.transform.SetParent(bolt.transform, false); cold.transform.localPosition = Vector3.zero;
                var m = cold.emitter.main; m.startSize = 0.15f; m.startSpeed = 0.5f;
            }
            return bolt.gameObject;
        }

        public static GameObject Impact(Vector3 point, string element, float radius = 1f)
        {
            var burst = Create("Carpma", point, element, 0.15f, 1f, 0, 1.4f, "explosion2_80f21cd2", 4, 4);
            // Size grows with radius but is clamped: radius 1 gives 1.6, 0.5 gives 0.8 raised to
            // 1.2, and 5 gives 8 capped at 7.
            var main = burst.emitter.main; main.startSize = Mathf.Clamp(radius * 1.6f, 1.2f, 7f); main.startSpeed = 0.4f;
            burst.emitter.emission.SetBursts(new[] { new ParticleSystem.Burst(0, 10) });
            // Create already started playback. Stopping with clear and replaying restarts the
            // system, so the single 10-particle burst fires at time 0 with the settings just
            // applied. The rate of 0 means nothing else is emitted.
            burst.emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); burst.emitter.Play(true);
            return burst.gameObject;
        }

        public static GameObject Stream(Transform mouth, Vector3 point, string element, float seconds, float areaRadius = 3f)
        {
            if (mouth == null) return null;
            var stream = Create("Nefes", mouth.position, element, seconds, 0.65f, 75f, seconds + 1f, element == "Red" ? "fire_base_7c0780b9" : "smoke_baff60ca", element == "Red" ? 4 : 3, element == "Red" ? 8 : 4);
            // The stream is stopped before configuration so that its first particles already use
            // the aim, speed and cone that UpdateStream computes below.
            stream.emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // The cone is sized to reach about two thirds of the area radius at the destination,
            // kept between 0.8 and 3: areaRadius 3 gives 1.95.
            stream.mouth = mouth; stream.destination = point; stream.streamRadius = Mathf.Clamp(areaRadius * 0.65f, 0.8f, 3f);
            var main = stream.emitter.main; main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
            var shape = stream.emitter.shape; shape.radius = 0.12f;
            var size = stream.emitter.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.3f), new Keyframe(0.2f, 0.9f), new Keyframe(0.7f, 1.8f), new Keyframe(1f, 2.4f)));
            stream.UpdateStream(); stream.emitter.Play(true);
            return stream.gameObject;
        }

        public static GameObject Field(Vector3 point, string element, float radius, float seconds, bool rain)
        {
            // Rain spawns 12 units up, faces down and falls 12 units per second. A ground field
            // sits 0.3 up and drifts up 0.4 per second. Either way, the object outlives emission
            // by 2 s.
            var field = Create(rain ? "Firtina" : "Alan", point + (rain ? Vector3.up * 12f : Vector3.up * 0.3f), element, seconds, rain ? 1.2f : 1f, rain ? 60 : 28, seconds + 2f, element == "Red" ? "FireH7_b188a222" : "smoke_baff60ca", element == "Red" ? 4 : 3, 4);
            var shape = field.emitter.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = radius;
            field.transform.rotation = Quaternion.LookRotation(rain ? Vector3.down : Vector3.up);
            var main = field.emitter.main; main.startSpeed = 0; main.startSize = rain ? 0.7f : 1.2f;
            var v = field.emitter.velocityOverLifetime; v.enabled = true; v.space = ParticleSystemSimulationSpace.World; v.x = 0; v.z = 0; v.y = rain ? -12f : 0.4f;
            return field.gameObject;
        }

        static BradazaNativeDragonFxR7620 Create(string label, Vector3 point, string element, float seconds, float lifetime, float rate, float total, string texture, int columns, int rows)
        {
            var go = new GameObject("R7620_" + label); go.transform.position = point;
            var component = go.AddComponent<BradazaNativeDragonFxR7620>();
            component.stopAt = Time.time + seconds; component.destroyAt = Time.time + total;
            var p = go.AddComponent<ParticleSystem>(); component.emitter = p; p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main; main.playOnAwake = false; main.loop = true; main.duration = Mathf.Max(0.1f, seconds);
            // World simulation space leaves emitted particles where they were born when the object
            // moves, producing a trail behind a stream that follows the mouth.
            main.startLifetime = lifetime; main.startSize = 1f; main.startSpeed = 1f; main.startColor = Tint(element); main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 256;
            var emission = p.emission; emission.rateOverTime = rate;
            var shape = p.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 6f; shape.radius = 0.18f;
            var sheet = p.textureSheetAnimation; sheet.enabled = columns * rows > 1; sheet.numTilesX = columns; sheet.numTilesY = rows; sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
            var color = p.colorOverLifetime; color.enabled = true; var gradient = new Gradient();
            // Colour stays white, so startColor alone sets the hue. Alpha fades in to 0.85 over
            // the first tenth of a particle's life and back to 0 at its end.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.85f, 0.1f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var renderer = p.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = Material(texture);
            renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            p.Play(true); return component;
        }

        void Update()
        {
            if (Time.time >= destroyAt) { Destroy(gameObject); return; }
            // StopEmitting lets live particles finish their lifetime instead of vanishing.
            if (!stopped && Time.time >= stopAt) { stopped = true; if (emitter != null) emitter.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        }

        public void AimAtR76206(Vector3 point) { destination = point; }
        /// <summary>
        /// Runs after Update and animation, so the mouth already holds its final pose for the frame
        /// when the stream copies it.
        /// </summary>
        void LateUpdate() { UpdateStream(); }
        void UpdateStream()
        {
            if (mouth == null || stopped) return;
            transform.position = mouth.position;
            Vector3 delta = destination - transform.position;
            if (delta.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(delta);
            // Speed lets a particle cover the distance within its lifetime: 6.5 units with the
            // 0.65 s stream lifetime gives 10 per second.
            var main = emitter.main; main.startSpeed = delta.magnitude / Mathf.Max(0.1f, main.startLifetime.constant);
            // The cone half-angle has tangent streamRadius over distance, so the spread reaches
            // about streamRadius at the target. For example, 1.95 over 10 units gives about 11
            // degrees. Distances under 1 count as 1, and the result is held between 2 and 16
            // degrees.
            var shape = emitter.shape; shape.angle = Mathf.Clamp(Mathf.Atan2(streamRadius, Mathf.Max(1f, delta.magnitude)) * Mathf.Rad2Deg, 2f, 16f);
        }
    }
}
