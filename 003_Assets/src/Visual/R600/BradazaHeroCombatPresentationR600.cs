/*
 * Draws short-lived, self-destroying visuals for particular hero skill slots. Play maps a hero id
 * and slot to one of four drawing modes, together with a tint, size, lifetime and travel time.
 * Spawn creates a new GameObject carrying this component, and Begin stores the caster, target and
 * points, builds line renderers (plus a sphere core for projectiles) with materials it creates
 * itself, and draws the first frame. Each Update redraws from the elapsed time until the lifetime
 * ends or the caster is gone, then destroys the object. OnDestroy destroys the core and every
 * material that was created.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Visual.R600
{
    /// <summary>
    /// Hero combat-layer visual presentation.
    /// <para>
    /// A low-risk, hero-owned visual contract for public K10/K12/K15/K22/K23/K37
    /// skills. It accepts the cast coordinates and draws a bounded, visible,
    /// no-collider presentation with no panel UI.
    /// </para>
    /// </summary>
    public sealed class BradazaHeroCombatPresentationR600 : MonoBehaviour
    {
        /// <summary>
        /// Selects both the number of lines Begin creates and which Draw routine positions them.
        /// </summary>
        enum Mode { Projectile, Arrow, Rain, Pulse }

        /// <summary>
        /// The caster ends the effect when it is destroyed; the target, while alive, gives a moving
        /// destination.
        /// </summary>
        Combatant caster;
        Combatant target;
        Mode mode;
        Color color;
        /// <summary>
        /// Captured once at cast time from the caster's aim point, so the projectile origin does
        /// not follow the caster afterwards.
        /// </summary>
        Vector3 start;
        Vector3 fixedPoint;
        float started;
        /// <summary>
        /// Seconds spent flying before the impact phase; kept between 0.20 and lifetime minus 0.10.
        /// </summary>
        float travel;
        float lifetime;
        float radius;
        GameObject core;
        Material coreMaterial;
        /// <summary>
        /// One line per visual layer. In Projectile and Arrow modes the last line is reused as the
        /// impact ring after arrival.
        /// </summary>
        readonly List<LineRenderer> lines = new List<LineRenderer>();
        /// <summary>
        /// Owns every material created here so OnDestroy can release them.
        /// </summary>
        readonly List<Material> materials = new List<Material>();

        /// <summary>
        /// A null owner or empty id returns without spawning. Slots not listed for a hero fall
        /// through and draw nothing. The trailing numbers are size, lifetime seconds and travel
        /// seconds.
        /// </summary>
        public static void Play(string heroId, int slot, Combatant owner, Combatant victim, Vector3 point)
        {
            if (owner == null || string.IsNullOrEmpty(heroId)) { return; }
            switch (heroId)
            {
                case "K10":
                    if (slot == 0) { Spawn(owner, victim, point, Mode.Projectile, new Color(1f, .33f, .06f, 1f), .95f, 1.35f, .62f, "Ak Buyucu Ateş Topu"); }
                    else if (slot == 1) { Spawn(owner, victim, point, Mode.Projectile, new Color(.72f, .90f, 1f, 1f), 1.15f, 1.05f, .58f, "Ak Buyucu Itis Dalgasi"); }
                    break;
                case "K12":
                    if (slot == 0) { Spawn(owner, victim, point, Mode.Projectile, new Color(.62f, .18f, .90f, 1f), .85f, 1.25f, .66f, "Golge Oku"); }
                    else if (slot == 2) { Spawn(owner, victim, point, Mode.Projectile, new Color(.90f, .24f, 1f, 1f), .70f, 1.30f, .58f, "Ruh Sizisi Hatti"); }
                    else if (slot == 4) { Spawn(owner, victim, point, Mode.Pulse, new Color(.50f, .10f, .78f, 1f), 4f, 1.35f, 0f, "Karanlik Gazap"); }
                    break;
                case "K15":
                    // The pulse is centred on the caster's own position rather than on the cast
                    // point.
                    if (slot == 2) { Spawn(owner, victim, owner.transform.position, Mode.Pulse, new Color(1f, .24f, .04f, 1f), 4f, 1.15f, 0f, "Yakici Patlama"); }
                    break;
                case "K22":
                    if (slot == 0) { Spawn(owner, victim, point, Mode.Arrow, new Color(.96f, .84f, .30f, 1f), .80f, 1.15f, .48f, "Sahin Atisi"); }
                    else if (slot == 4) { Spawn(owner, victim, point, Mode.Rain, new Color(.96f, .84f, .30f, 1f), 4f, 2.2f, 0f, "Ok Yagmuru"); }
                    break;
                case "K23":
                    if (slot == 0) { Spawn(owner, victim, point, Mode.Arrow, new Color(.36f, .90f, .42f, 1f), .80f, 1.15f, .48f, "Sessiz Ok"); }
                    else if (slot == 4) { Spawn(owner, victim, point, Mode.Arrow, new Color(.68f, 1f, .48f, 1f), 1f, 1.35f, .62f, "Intikam Oku"); }
                    break;
                case "K37":
                    if (slot == 2) { Spawn(owner, victim, owner.transform.position, Mode.Pulse, new Color(.22f, .94f, 1f, 1f), 4f, 1.25f, 0f, "Ruh Dalgasi"); }
                    break;
            }
        }

        static void Spawn(Combatant owner, Combatant victim, Vector3 point, Mode requestedMode, Color tint, float size, float seconds, float travelSeconds, string label)
        {
            GameObject go = new GameObject("R60 " + label);
            go.AddComponent<BradazaHeroCombatPresentationR600>().Begin(owner, victim, point, requestedMode, tint, size, seconds, travelSeconds);
        }

        void Begin(Combatant owner, Combatant victim, Vector3 point, Mode requestedMode, Color tint, float size, float seconds, float travelSeconds)
        {
            caster = owner; target = victim; mode = requestedMode; color = tint;
            // A zero point counts as "not given" and falls back to the victim's aim point, or to
            // the owner's position when there is no victim.
            start = owner.AimPoint; fixedPoint = point != Vector3.zero ? point : (victim != null ? victim.AimPoint : owner.transform.position);
            // For example, K10 slot 0 gives radius 0.95, lifetime 1.35 and travel 0.62, which lies
            // inside [0.20, 1.25]. Pulse requests with travel 0 become 0.20. The 0.35 lifetime
            // floor keeps the upper bound at 0.25 or more, so the range is never inverted.
            radius = Mathf.Max(.25f, size); lifetime = Mathf.Max(.35f, seconds); travel = Mathf.Clamp(travelSeconds, .20f, lifetime - .10f);
            started = Time.time;
            // Rain uses 10 falling bolts, Arrow a shaft plus two barbs, Projectile 2 trails, and
            // Pulse 3 rings.
            int count = mode == Mode.Rain ? 10 : mode == Mode.Arrow ? 3 : mode == Mode.Projectile ? 2 : 3;
            for (int i = 0; i < count; i++) { lines.Add(CreateLine(i)); }
            if (mode == Mode.Projectile) { core = CreateCore(); }
            // Draws immediately so the lines are placed before the first Update.
            Draw(0f);
        }

        LineRenderer CreateLine(int index)
        {
            GameObject go = new GameObject("Gorunur Katman " + (index + 1));
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 3; line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sortingOrder = 85;
            Material mat = MakeMaterial(index == 0 ? color : Color.Lerp(color, Color.white, .5f));
            line.sharedMaterial = mat; materials.Add(mat);
            return line;
        }

        GameObject CreateCore()
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = "Gorunur Buyu Cekirdegi";
            // The primitive's collider is removed so the core is visual only.
            Collider c = sphere.GetComponent<Collider>(); if (c != null) { Destroy(c); }
            MeshRenderer mr = sphere.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            mr.sortingOrder = 86;
            coreMaterial = MakeMaterial(Color.Lerp(color, Color.white, .25f));
            mr.sharedMaterial = coreMaterial; materials.Add(coreMaterial);
            return sphere;
        }

        static Material MakeMaterial(Color tint)
        {
            // Prefers the URP unlit shader and falls back to Sprites/Default when it is missing or
            // unsupported. Base and emission colours are set only if the shader exposes them, with
            // emission at 1.8 times the tint.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null || !shader.isSupported) { shader = Shader.Find("Sprites/Default"); }
            Material mat = new Material(shader); mat.color = tint;
            if (mat.HasProperty("_BaseColor")) { mat.SetColor("_BaseColor", tint); }
            if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", tint * 1.8f); }
            return mat;
        }

        void Update()
        {
            float age = Time.time - started;
            // A destroyed caster compares equal to null in Unity, so the effect ends early with
            // it.
            if (caster == null || age >= lifetime) { Destroy(gameObject); return; }
            Draw(Mathf.Clamp01(age / lifetime));
        }

        void Draw(float normalizedAge)
        {
            // Converts back to seconds for the travel-based modes; Pulse works on the normalized
            // value.
            float age = normalizedAge * lifetime;
            switch (mode)
            {
                case Mode.Projectile: DrawProjectile(age); break;
                case Mode.Arrow: DrawArrow(age); break;
                case Mode.Rain: DrawRain(age); break;
                case Mode.Pulse: DrawPulse(normalizedAge); break;
            }
        }

        /// <summary>
        /// Follows the live target's aim point; once the target is gone, the stored fixed point is
        /// used.
        /// </summary>
        Vector3 Destination() { return target != null ? target.AimPoint : fixedPoint; }

        void DrawProjectile(float age)
        {
            // When start and end almost coincide, the caster's forward gives the trail direction.
            Vector3 end = Destination(); Vector3 flight = end - start; if (flight.sqrMagnitude < .01f) { flight = caster.transform.forward; }
            // SmoothStep eases the flight, and the sine adds a lift peaking at 0.32 halfway along.
            float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / travel));
            Vector3 head = Vector3.Lerp(start, end, progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * .32f;
            Vector3 dir = flight.normalized;
            // The fade stays 1 during flight, then drops linearly to 0. For K10 slot 0 (travel
            // 0.62, lifetime 1.35), age 0.985 gives 1 − 0.365/0.73 = 0.5.
            float fade = age <= travel ? 1f : 1f - Mathf.Clamp01((age - travel) / Mathf.Max(.1f, lifetime - travel));
            // The core stays visible until 0.08 s after arrival, and its scale pulses by ±0.08 of
            // radius around 0.52.
            if (core != null) { core.SetActive(age <= travel + .08f); core.transform.position = head; core.transform.localScale = Vector3.one * radius * (.52f + Mathf.Sin(Time.time * 18f) * .08f); }
            for (int i = 0; i < lines.Count; i++)
            {
                LineRenderer line = lines[i]; line.positionCount = 3;
                line.widthMultiplier = (radius * (.28f - i * .09f)) * Mathf.Max(.12f, fade);
                Vector3 axis = Camera.main != null ? Camera.main.transform.up : Vector3.up;
                line.SetPosition(0, head - dir * (radius * (1.5f + i * .30f)));
                line.SetPosition(1, head - dir * radius * .55f + axis * Mathf.Sin(Time.time * 22f + i) * radius * .12f);
                line.SetPosition(2, head);
            }
            // After arrival the last trail line is overwritten as the impact ring.
            if (age > travel) { DrawImpact(end, fade); }
        }

        void DrawArrow(float age)
        {
            Vector3 end = Destination(); Vector3 flight = end - start; if (flight.sqrMagnitude < .01f) { flight = caster.transform.forward; }
            // The barbs spread perpendicular to both the flight and the camera view; if those are
            // parallel, the fallback below uses world up.
            Vector3 dir = flight.normalized; Vector3 side = Camera.main != null ? Vector3.Cross(dir, Camera.main.transform.forward).normalized : Vector3.Cross(dir, Vector3.up).normalized;
            if (side.sqrMagnitude < .01f) { side = Vector3.up; }
            float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / travel));
            Vector3 head = Vector3.Lerp(start, end, progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * .18f;
            // For example, radius 0.8 gives a 1.27-unit shaft.
            float length = .95f + radius * .4f;
            LineRenderer shaft = lines[0]; shaft.positionCount = 2; shaft.widthMultiplier = .12f;
            shaft.SetPosition(0, head - dir * length); shaft.SetPosition(1, head);
            for (int i = 1; i < 3; i++)
            {
                LineRenderer barb = lines[i]; barb.positionCount = 2; barb.widthMultiplier = .09f;
                float signed = i == 1 ? 1f : -1f;
                barb.SetPosition(0, head - dir * .34f + side * signed * .23f); barb.SetPosition(1, head);
            }
            // The arrow's impact ring fades over a fixed 0.45 s regardless of lifetime.
            if (age > travel) { DrawImpact(end, 1f - Mathf.Clamp01((age - travel) / .45f)); }
        }

        void DrawRain(float age)
        {
            Vector3 center = fixedPoint;
            for (int i = 0; i < lines.Count; i++)
            {
                // Each bolt repeats its fall every 1/1.8 s, and the per-index offset staggers the
                // bolts.
                float fall = Mathf.Repeat(age * 1.8f + i * .173f, 1f);
                // The index-based angle spreads bolts around the centre, and i % 5 cycles them
                // through five distances from 0.18 to 0.82 of radius.
                float angle = i * 2.399963f; float d = radius * (.18f + (i % 5) * .16f);
                Vector3 x = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * d + Vector3.up * .15f;
                // Each bolt falls from 4.2 to 5.1 units above its ground point down to that point.
                Vector3 top = Vector3.Lerp(x + Vector3.up * (4.2f + (i % 3) * .45f), x, fall);
                LineRenderer bolt = lines[i]; bolt.positionCount = 2; bolt.widthMultiplier = .09f;
                bolt.SetPosition(0, top + Vector3.up * .75f); bolt.SetPosition(1, top);
            }
        }

        void DrawPulse(float normalizedAge)
        {
            Vector3 center = fixedPoint + Vector3.up * .18f;
            float progress = Mathf.SmoothStep(0f, 1f, normalizedAge);
            for (int i = 0; i < lines.Count; i++)
            {
                // Ring i starts once eased progress passes i·0.15, then grows from 0.35 to
                // radius·(1 − 0.12i) while its width shrinks from 0.34 to 0.08. With radius 4,
                // ring 2 ends at 3.04.
                float offset = i * .15f; float local = Mathf.Clamp01((progress - offset) / Mathf.Max(.01f, 1f - offset));
                float ringRadius = Mathf.Lerp(.35f, radius * (1f - i * .12f), local);
                DrawCircle(lines[i], center + Vector3.up * i * .07f, ringRadius, Mathf.Lerp(.34f, .08f, local));
            }
        }

        void DrawImpact(Vector3 center, float fade)
        {
            if (lines.Count == 0) { return; }
            // As fade drops from 1 to 0, the ring grows from 0.80 to 1.15 of radius, and its width
            // shrinks toward a 0.012 floor.
            DrawCircle(lines[lines.Count - 1], center, radius * (1.15f - fade * .35f), .12f * Mathf.Max(.1f, fade));
        }

        static void DrawCircle(LineRenderer line, Vector3 center, float ringRadius, float width)
        {
            // A closed 40-point ring lying flat in the horizontal plane through the centre.
            line.loop = true; line.positionCount = 40; line.widthMultiplier = width;
            for (int i = 0; i < 40; i++) { float a = i / 40f * Mathf.PI * 2f; line.SetPosition(i, center + new Vector3(Mathf.Cos(a) * ringRadius, 0f, Mathf.Sin(a) * ringRadius)); }
        }

        /// <summary>
        /// The core was created without a parent, so it is destroyed explicitly; the line objects
        /// are children and go with this object. Materials made with new Material are released
        /// here.
        /// </summary>
        void OnDestroy()
        {
            if (core != null) { Destroy(core); }
            foreach (Material mat in materials) { if (mat != null) { Destroy(mat); } }
        }
    }
}
