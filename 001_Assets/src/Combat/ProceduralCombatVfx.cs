/*
 * Builds combat visual effects at runtime out of Unity primitives, one shared faceted crystal
 * mesh, trail and line renderers and point lights, so no prefabs are needed. The Create* methods
 * assemble a projectile hierarchy and hand its root to the caller, who moves it. The Play* methods
 * start coroutines on this component that animate their objects every frame and destroy their root
 * when they finish. Several entry points first try BradazaElementFx or BradazaMageFxR07 and build
 * their own geometry only when that call returns false or null. Materials are cached per colour,
 * the crystal mesh is built once, and OnDestroy releases the tracked effect roots together with
 * those cached assets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// Coroutines started here belong to this MonoBehaviour, so Unity stops them when the component
    /// is destroyed or its GameObject is deactivated; OnDestroy then removes the roots those
    /// coroutines would have destroyed themselves.
    /// </summary>
    public sealed class ProceduralCombatVfx : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are looked up once per type, so material setup does not hash the
        /// property name strings on every call.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int Metallic = Shader.PropertyToID("_Metallic");
        static readonly int Smoothness = Shader.PropertyToID("_Smoothness");

        /// <summary>
        /// Unlit material cache used by GetMaterial. The Color32 key stores colours at 8 bits per
        /// channel, so float colours that round to the same bytes share one material instance.
        /// </summary>
        readonly Dictionary<Color32, Material> materials = new Dictionary<Color32, Material>();
        /// <summary>
        /// Ice material cache used by GetIceMaterial. It is kept apart from the unlit cache because
        /// the same colour key maps to a different material here.
        /// </summary>
        readonly Dictionary<Color32, Material> iceMaterials = new Dictionary<Color32, Material>();
        /// <summary>
        /// Created lazily by the first CreateIceCrystal call and shared by every crystal through
        /// sharedMesh. OnDestroy releases it.
        /// </summary>
        Mesh iceCrystalMesh;
        /// <summary>
        /// Holds effect roots that must be destroyed if this component goes away before their
        /// coroutine ends. EffectRoot adds to it, and FallingIceOrbRoutine adds its orb directly.
        /// Entries for objects that were already destroyed are removed the next time EffectRoot
        /// runs.
        /// </summary>
        readonly List<GameObject> liveEffectRoots = new List<GameObject>();

        /// <summary>
        /// Builds a spinning-axe look from a sideways cylinder handle and two cubes tilted ±25°
        /// that form a double blade about 0.56 units along local X. A short trail (0.18 s, 0.22
        /// wide tapering to 0) fades from alpha 0.8 to 0. The returned root is not added to
        /// liveEffectRoots, so the caller owns it.
        /// </summary>
        public GameObject CreateFlyingAxe(Color color)
        {
            var root = new GameObject("FlyingAxeVfx");
            var bladeMaterial = GetMaterial(color);
            // Fixed dark brown handle colour. Because materials are cached by colour, every axe
            // reuses the same handle material.
            var handleMaterial = GetMaterial(new Color(0.24f, 0.1f, 0.035f));

            var handle = CreatePrimitive(PrimitiveType.Cylinder, "Handle", root.transform, handleMaterial);
            handle.transform.localScale = new Vector3(0.07f, 0.58f, 0.07f);
            handle.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);

            var bladeA = CreatePrimitive(PrimitiveType.Cube, "BladeA", root.transform, bladeMaterial);
            bladeA.transform.localPosition = new Vector3(0.56f, 0.13f, 0f);
            bladeA.transform.localScale = new Vector3(0.34f, 0.3f, 0.1f);
            bladeA.transform.localRotation = Quaternion.Euler(0f, 0f, 25f);

            var bladeB = CreatePrimitive(PrimitiveType.Cube, "BladeB", root.transform, bladeMaterial);
            bladeB.transform.localPosition = new Vector3(0.56f, -0.13f, 0f);
            bladeB.transform.localScale = new Vector3(0.34f, 0.3f, 0.1f);
            bladeB.transform.localRotation = Quaternion.Euler(0f, 0f, -25f);

            // The trail uses the blade material, and its start and end colours keep the input RGB
            // while setting alpha, so the streak matches the blade and fades out along its length.
            var trail = root.AddComponent<TrailRenderer>();
            trail.material = bladeMaterial;
            trail.time = 0.18f;
            trail.startWidth = 0.22f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.06f;
            trail.startColor = new Color(color.r, color.g, color.b, 0.8f);
            trail.endColor = new Color(color.r, color.g, color.b, 0f);

            return root;
        }

        /// <summary>
        /// Chooses a projectile look by case-insensitive substring matching on the ability name,
        /// and falls back to the flying axe when nothing matches. A null name is treated as empty,
        /// so it also falls through to the axe.
        /// </summary>
        public GameObject CreateAbilityProjectile(string abilityName, Color color)
        {
            var name = abilityName ?? string.Empty;
            // The longer two-word key must be tested before its shorter prefix; otherwise a name
            // containing it would also match the next test and get an ice shard instead of a frost
            // orb.
            if (name.IndexOf("Buz Topu", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return CreateFrostOrb(color);
            if (name.IndexOf("Buz", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return CreateIceShard(color);
            if (name.IndexOf("Ates", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return CreateFireOrb(color);
            // This is a bare substring test, so any name that contains these two letters anywhere,
            // in any case, gets an arrow unless an earlier test matched first.
            if (name.IndexOf("Ok", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return CreateArrow(color);
            return CreateFlyingAxe(color);
        }

        /// <summary>
        /// True only when a HumanoidAnimationDriver sits on this same GameObject and reports
        /// HasMageVisual. The component lookup runs again on every read.
        /// </summary>
        bool UsesMageR07
        {
            get
            {
                var animationDriver = GetComponent<Bradaza.Player.HumanoidAnimationDriver>();
                return animationDriver != null && animationDriver.HasMageVisual;
            }
        }

        /// <summary>
        /// Returns a BradazaMageFxR07 projectile when the mage visual is active and that call
        /// returns one. Otherwise it builds a whitened sphere core ringed by six ice crystals, adds
        /// a trail only if BradazaElementFx.AttachFrostProjectile returns false, and always adds a
        /// shadowless point light to the procedural version.
        /// </summary>
        public GameObject CreateFrostOrb(Color color)
        {
            if (UsesMageR07)
            {
                var modern = BradazaMageFxR07.Projectile(false, color);
                if (modern != null) return modern;
            }

            var root = new GameObject("FrostOrbVfx");
            var material = GetIceMaterial(color);
            // Lerping 72% toward white makes the core read as nearly white, with only a hint of
            // the input colour.
            var coreMaterial = GetMaterial(Color.Lerp(color, Color.white, 0.72f));
            var core = CreatePrimitive(PrimitiveType.Sphere, "FrozenCore", root.transform, coreMaterial);
            core.transform.localScale = Vector3.one * 0.34f;

            for (int index = 0; index < 6; index++)
            {
                // Six crystals spaced 60° apart on a 0.32 radius circle in the local XY plane. For
                // index 1, angle = π/3, which gives position (0.16, 0.277, 0) and a Y rotation of
                // -60°.
                float angle = index * Mathf.PI * 2f / 6f;
                var shard = CreateIceCrystal("OrbitShard_" + index,
                    root.transform, material);
                shard.transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * 0.32f, Mathf.Sin(angle) * 0.32f, 0f);
                shard.transform.localRotation = Quaternion.Euler(
                    72f, -angle * Mathf.Rad2Deg, 18f);
                shard.transform.localScale = new Vector3(0.13f, 0.22f, 0.13f);
            }

            // The local trail is only a fallback, used when the element helper did not attach its
            // own frost projectile visuals to this root.
            if (!BradazaElementFx.AttachFrostProjectile(root, color))
                AddTrail(root, material, color, 0.46f);

            var glow = root.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            glow.range = 4.5f;
            glow.intensity = 3.4f;
            glow.shadows = LightShadows.None;
            return root;
        }

        /// <summary>
        /// One crystal stretched to 0.72 along its length and rotated 90° about X so it points
        /// along local Z, followed by a 0.34-wide trail.
        /// </summary>
        GameObject CreateIceShard(Color color)
        {
            var root = new GameObject("IceShardVfx");
            var material = GetIceMaterial(color);
            var crystal = CreateIceCrystal("Crystal", root.transform, material);
            crystal.transform.localScale = new Vector3(0.2f, 0.72f, 0.2f);
            crystal.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            AddTrail(root, material, color, 0.34f);
            return root;
        }

        /// <summary>
        /// Uses BradazaElementFx.CreateFireProjectile when it returns an object. Otherwise it
        /// builds a 0.46 sphere core with five small sparks 72° apart on a 0.32 radius, a 0.42-wide
        /// trail and a point light. MeteorRoutine also calls this and rescales whichever version
        /// comes back.
        /// </summary>
        public GameObject CreateFireOrb(Color color)
        {
            var fire = BradazaElementFx.CreateFireProjectile(color);
            if (fire != null) return fire;
            var root = new GameObject("FireOrbVfx");
            var material = GetMaterial(color);
            var core = CreatePrimitive(PrimitiveType.Sphere, "FlameCore", root.transform, material);
            core.transform.localScale = Vector3.one * 0.46f;

            for (int index = 0; index < 5; index++)
            {
                var spark = CreatePrimitive(PrimitiveType.Sphere, "Spark_" + index, root.transform, material);
                float angle = index * Mathf.PI * 2f / 5f;
                spark.transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.32f;
                spark.transform.localScale = Vector3.one * 0.1f;
            }

            AddTrail(root, material, color, 0.42f);
            var glow = root.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            glow.range = 4f;
            glow.intensity = 3f;
            return root;
        }

        /// <summary>
        /// The arrow points along local +Z: the cylinder is rotated 90° about X so its length lies
        /// on Z, and the cube head sits at z = 0.62 rotated 45° about Y into a diamond.
        /// </summary>
        GameObject CreateArrow(Color color)
        {
            var root = new GameObject("PiercingArrowVfx");
            var shaftMaterial = GetMaterial(new Color(0.12f, 0.045f, 0.02f));
            var tipMaterial = GetMaterial(color);
            var shaft = CreatePrimitive(PrimitiveType.Cylinder, "Shaft", root.transform, shaftMaterial);
            shaft.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            shaft.transform.localScale = new Vector3(0.035f, 0.55f, 0.035f);

            var head = CreatePrimitive(PrimitiveType.Cube, "ArrowHead", root.transform, tipMaterial);
            head.transform.localPosition = new Vector3(0f, 0f, 0.62f);
            head.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
            head.transform.localScale = new Vector3(0.12f, 0.12f, 0.22f);

            AddTrail(root, tipMaterial, color, 0.18f);
            return root;
        }

        /// <summary>
        /// Shared trail setup for the ability projectiles (the axe sets up its own). It lasts 0.24
        /// s, tapers from the given width to zero and fades from alpha 0.9 to 0. It adds a new
        /// TrailRenderer on every call, so calling it twice on one root gives two trails.
        /// </summary>
        static void AddTrail(GameObject root, Material material, Color color, float width)
        {
            var trail = root.AddComponent<TrailRenderer>();
            trail.material = material;
            trail.time = 0.24f;
            trail.startWidth = width;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.05f;
            trail.startColor = new Color(color.r, color.g, color.b, 0.9f);
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
        }

        /// <summary>
        /// Generic hit effect: an expanding ground ring plus 12 flying debris cubes in the same
        /// colour. Its radius is clamped to at least 0.5 so the ring still visibly grows from its
        /// 0.25 start even when the requested radius is tiny or zero.
        /// </summary>
        public void PlayImpact(Vector3 center, Color color, float radius)
        {
            StartCoroutine(ShockwaveRoutine(center, color, Mathf.Max(0.5f, radius), 0.48f));
            StartCoroutine(DebrisRoutine(center, color, 12, 0.62f));
        }

        /// <summary>
        /// Falls back to the generic impact whenever BradazaElementFx.Impact reports false for the
        /// fire variant.
        /// </summary>
        public void PlayFireImpact(Vector3 center, Color color, float radius)
        {
            if (!BradazaElementFx.Impact(center, color, radius, false))
                PlayImpact(center, color, radius);
        }

        /// <summary>
        /// Frost counterpart of PlayFireImpact. The final true argument selects the frost variant
        /// in the helper call.
        /// </summary>
        public void PlayFrostImpact(Vector3 center, Color color, float radius)
        {
            if (!BradazaElementFx.Impact(center, color, radius, true))
                PlayImpact(center, color, radius);
        }

        /// <summary>
        /// Projectile disposal is handed entirely to BradazaElementFx; nothing is destroyed in this
        /// class here.
        /// </summary>
        public void RetireProjectile(GameObject projectile)
        {
            BradazaElementFx.RetireProjectile(projectile);
        }

        /// <summary>
        /// Delegated without a fallback, so nothing is drawn here if the helper does not show the
        /// field.
        /// </summary>
        public void PlayIceRainField(Vector3 center, float radius, float duration, Color color)
        {
            BradazaElementFx.IceRain(center, radius, duration, color);
        }

        /// <summary>
        /// Falls back to the generic impact at the same centre and radius when the helper returns
        /// false.
        /// </summary>
        public void PlayAbsoluteZero(Vector3 center, Color color, float radius)
        {
            if (!BradazaElementFx.AbsoluteZero(center, radius, color))
                PlayImpact(center, color, radius);
        }

        /// <summary>
        /// Only a ring, with no debris, raised 0.28 units so it sits around the character instead
        /// of on the floor. Unlike PlayImpact, the radius is not clamped here.
        /// </summary>
        public void PlayWhirlwindPulse(Vector3 center, Color color, float radius)
        {
            StartCoroutine(ShockwaveRoutine(center + Vector3.up * 0.28f, color, radius, 0.34f));
        }

        public void PlayLightning(Vector3 impactPoint, Color color)
        {
            StartCoroutine(LightningRoutine(impactPoint, color));
        }

        /// <summary>
        /// The default 0.36 s is still raised to at least 0.12 s inside the routine.
        /// </summary>
        public void PlayLightningShock(Vector3 origin, Vector3 destination, Color color, float duration = 0.36f)
        {
            StartCoroutine(LightningShockRoutine(origin, destination, color, duration));
        }

        public void PlayBerserkerAura(Transform owner, Color color, float duration)
        {
            StartCoroutine(AuraRoutine(owner, color, duration));
        }

        /// <summary>
        /// Both effects always run: the helper's version and this class's own orbiting crystal
        /// ring, which are layered on the same owner.
        /// </summary>
        public void PlayWeaknessAura(Transform owner, Color color, float duration)
        {
            BradazaElementFx.Weakness(owner, color, duration);
            StartCoroutine(StatusAuraRoutine(owner, color, duration));
        }

        /// <summary>
        /// BradazaElementFx.Freeze runs unconditionally. After that, the mage-specific freeze
        /// replaces the procedural crystal cage only when the mage visual is active and that call
        /// returns true.
        /// </summary>
        public void PlayFreeze(Transform owner, Color color, float duration)
        {
            BradazaElementFx.Freeze(owner, color, duration);
            if (UsesMageR07 && BradazaMageFxR07.Freeze(owner, duration)) return;

            StartCoroutine(FreezeCageRoutine(owner, color, duration));
        }

        /// <summary>
        /// Like the weakness aura, the helper's path and the procedural crystal rows are both shown
        /// rather than one replacing the other.
        /// </summary>
        public void PlayCrystalPath(Vector3 origin, Vector3 direction, float length,
                                    float width, Color color, float duration)
        {
            BradazaElementFx.CrystalPath(origin, direction, length, width, color, duration);

            StartCoroutine(CrystalPathRoutine(origin, direction, length, width, color, duration));
        }

        /// <summary>
        /// The fall time defaults to 0.32 s. The orb starts about 10 units above the destination.
        /// </summary>
        public void PlayFallingIceOrb(Vector3 destination, Color color, float fallDuration = 0.32f)
        {
            StartCoroutine(FallingIceOrbRoutine(destination, color, fallDuration));
        }

        public void PlayFlameDashTrail(Vector3 start, Vector3 destination, Color color, float duration)
        {
            StartCoroutine(FlameDashTrailRoutine(start, destination, color, duration));
        }

        public void PlayFlameVortex(Transform owner, Color color, float radius, float duration)
        {
            StartCoroutine(FlameVortexRoutine(owner, color, radius, duration));
        }

        public void PlayInfernoArmor(Transform owner, Color color, float duration)
        {
            StartCoroutine(InfernoArmorRoutine(owner, color, duration));
        }

        public void PlayMeteor(Vector3 destination, Color color, float radius, float fallDuration)
        {
            StartCoroutine(MeteorRoutine(destination, color, radius, fallDuration));
        }

        /// <summary>
        /// The arguments are clamped before the routine starts (length ≥ 2, width ≥ 0.5, duration ≥
        /// 0.2), so a zero-length or instant breath still reads as a short visible cone.
        /// </summary>
        public void PlayDragonBreath(Vector3 origin, Vector3 direction, float length,
            float width, Color color, float duration, bool frost = false)
        {
            StartCoroutine(DragonBreathRoutine(origin, direction,
                Mathf.Max(2f, length), Mathf.Max(0.5f, width), color, Mathf.Max(0.2f, duration), frost));
        }

        /// <summary>
        /// The radius is clamped to at least 1 and the duration to at least 0.25 s before the area
        /// routine runs.
        /// </summary>
        public void PlayDragonArea(Vector3 center, float radius, Color color,
            float duration, bool frost)
        {
            StartCoroutine(DragonAreaRoutine(center, Mathf.Max(1f, radius), color,
                Mathf.Max(0.25f, duration), frost));
        }

        /// <summary>
        /// Streams 30 flame spheres, or stretched ice crystals when frost is true, along a cone
        /// from origin toward direction. Each particle loops from near the mouth out to full length
        /// while its lateral spread grows with distance, and a light slides back and forth inside
        /// the cone.
        /// </summary>
        IEnumerator DragonBreathRoutine(Vector3 origin, Vector3 direction, float length,
            float width, Color color, float duration, bool frost)
        {
            // A near-zero direction falls back to this object's forward, because normalizing a
            // zero vector would leave every particle stacked at the origin.
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, direction).normalized;
            // When direction is almost vertical, the cross product with up collapses toward zero,
            // so world right is used as the side axis instead.
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            // up is rebuilt perpendicular to both direction and right, giving an orthonormal frame
            // for the cone offsets.
            Vector3 up = Vector3.Cross(direction, right).normalized;
            var root = EffectRoot(frost ? "DragonFrostBreathVfx" : "DragonFireBreathVfx");
            var particles = new Transform[30];
            var phases = new float[30];
            var lateral = new float[30];
            var vertical = new float[30];
            var material = frost ? GetIceMaterial(color) : GetMaterial(color);
            for (int index = 0; index < particles.Length; index++)
            {
                var particle = frost
                    ? CreateIceCrystal("BreathCrystal_" + index, root.transform, material)
                    : CreatePrimitive(PrimitiveType.Sphere, "Flame_" + index, root.transform, material);
                particles[index] = particle.transform;
                // Phases are spaced evenly, 1/30 apart, so at any moment the particles are spread
                // along the whole cone instead of moving together as one clump.
                phases[index] = (float)index / particles.Length;
                // The random lateral and vertical factors are fixed per particle, so each one
                // keeps its own lane inside the cone for the whole breath.
                lateral[index] = Random.Range(-1f, 1f);
                vertical[index] = Random.Range(-0.72f, 0.72f);
                particle.transform.rotation = Random.rotation;
            }
            var lightObject = new GameObject("BreathLight", typeof(Light));
            lightObject.transform.SetParent(root.transform, false);
            var glow = lightObject.GetComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            glow.range = 8f;
            glow.intensity = frost ? 2.8f : 4.2f;
            glow.shadows = LightShadows.None;
            // The loop reads Time.deltaTime, so it follows game time and stalls while the time
            // scale is zero.
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / duration);
                for (int index = 0; index < particles.Length; index++)
                {
                    // Each particle completes 3.2 trips from mouth to tip over the whole duration.
                    // For example, particle 15 (start phase 0.5) at normalized 0.25 has phase
                    // Repeat(0.8 + 0.5, 1) = 0.3, which puts it 30% of the way from 0.25 out to
                    // length.
                    float phase = Mathf.Repeat(normalized * 3.2f + phases[index], 1f);
                    float distance = Mathf.Lerp(0.25f, length, phase);
                    // The spread grows linearly with phase, so the stream is a cone: zero width at
                    // the mouth and the full width at the tip, before the 0.48 and 0.35 factors
                    // are applied.
                    float spread = width * phase;
                    float turn = Mathf.Sin(elapsed * 8f + index * 1.71f) * 0.18f;
                    particles[index].position = origin + direction * distance
                        + right * lateral[index] * spread * 0.48f
                        + up * (vertical[index] * spread * 0.35f + turn);
                    // Frost crystals grow steadily toward the tip. Fire uses a sine arch instead,
                    // so flames are largest mid-cone and shrink back to 0.16 as they reach the
                    // end.
                    float scale = frost
                        ? Mathf.Lerp(0.12f, 0.48f, phase)
                        : Mathf.Lerp(0.16f, 0.92f, Mathf.Sin(phase * Mathf.PI));
                    particles[index].localScale = frost
                        ? new Vector3(scale * 0.55f, scale * 1.8f, scale * 0.55f)
                        : Vector3.one * scale;
                    particles[index].Rotate((frost ? 180f : 260f) * Time.deltaTime,
                        (frost ? 310f : 420f) * Time.deltaTime,
                        130f * Time.deltaTime, Space.World);
                }
                // PingPong(normalized × 2) moves the light out and back once over the breath,
                // between 1 unit and 62% of the length.
                lightObject.transform.position = origin + direction
                    * Mathf.Lerp(1f, length * 0.62f, Mathf.PingPong(normalized * 2f, 1f));
                glow.intensity = (frost ? 2.8f : 4.2f)
                    * (0.72f + Mathf.Sin(elapsed * 17f) * 0.18f);
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Fills a disc with either falling ice crystals (26) or rising and falling flames (34) for
        /// the duration. It fires a ground ring when it starts and a smaller one (82% of the
        /// radius) when it ends, then destroys the field.
        /// </summary>
        IEnumerator DragonAreaRoutine(Vector3 center, float radius, Color color, float duration, bool frost)
        {
            var root = EffectRoot(frost ? "DragonIceStormVfx" : "DragonBurningFieldVfx");
            root.transform.position = center;
            int particleCount = frost ? 26 : 34;
            var particles = new Transform[particleCount];
            var offsets = new Vector2[particleCount];
            var phases = new float[particleCount];
            var material = frost ? GetIceMaterial(color) : GetMaterial(color);
            for (int index = 0; index < particleCount; index++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                // Taking the square root of the random value spreads points evenly over the disc's
                // area; a plain random distance would crowd them toward the centre.
                float distance = Mathf.Sqrt(Random.value) * radius;
                offsets[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                phases[index] = Random.value;
                var particle = frost
                    ? CreateIceCrystal("StormCrystal_" + index, root.transform, material)
                    : CreatePrimitive(PrimitiveType.Sphere, "GroundFlame_" + index, root.transform, material);
                particles[index] = particle.transform;
            }
            var lightObject = new GameObject("AreaLight", typeof(Light));
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.localPosition = Vector3.up * 2.2f;
            var glow = lightObject.GetComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            // The light range scales with the field (1.65 × radius) and the light sits 2.2 units
            // above the centre, so the whole disc is lit.
            glow.range = radius * 1.65f;
            glow.intensity = frost ? 3.2f : 4.8f;
            glow.shadows = LightShadows.None;
            // The ring coroutine creates and destroys its own root, so it keeps playing on its own
            // schedule next to this field.
            StartCoroutine(ShockwaveRoutine(center + Vector3.up * 0.08f, color, radius, 0.55f));
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / duration);
                for (int index = 0; index < particleCount; index++)
                {
                    // Frost crystals loop 2.4 times per duration and flames 4.2 times, each
                    // starting from its own random phase, so the field never pulses in step.
                    float phase = Mathf.Repeat(normalized * (frost ? 2.4f : 4.2f) + phases[index], 1f);
                    Vector2 offset = offsets[index];
                    if (frost)
                    {
                        // Ice falls from 8.5 units down to 0.18 as phase rises, growing as it
                        // drops, then jumps back to the top when the phase wraps.
                        float height = Mathf.Lerp(8.5f, 0.18f, phase);
                        particles[index].localPosition = new Vector3(offset.x, height, offset.y);
                        float scale = Mathf.Lerp(0.18f, 0.56f, phase);
                        particles[index].localScale = new Vector3(scale * 0.62f, scale * 2.1f, scale * 0.62f);
                        particles[index].Rotate(170f * Time.deltaTime, 280f * Time.deltaTime, 90f * Time.deltaTime, Space.World);
                    }
                    else
                    {
                        // Flames rise and fall in a sine arch between 0.12 and 1.82 units, swaying
                        // sideways by up to 0.28 while they do.
                        float height = Mathf.Sin(phase * Mathf.PI) * 1.7f + 0.12f;
                        float sway = Mathf.Sin(elapsed * 9f + index) * 0.28f;
                        particles[index].localPosition = new Vector3(offset.x + sway, height, offset.y);
                        float scale = Mathf.Lerp(0.12f, 0.66f, Mathf.Sin(phase * Mathf.PI));
                        particles[index].localScale = new Vector3(scale * 0.68f, scale * 1.9f, scale * 0.68f);
                    }
                }
                glow.intensity = (frost ? 3.2f : 4.8f) * (0.8f + Mathf.Sin(elapsed * 11f) * 0.16f);
                yield return null;
            }
            // The closing ring is started before this root is destroyed. Because it has its own
            // root, it outlives the field.
            StartCoroutine(ShockwaveRoutine(center + Vector3.up * 0.08f, color, radius * 0.82f, 0.42f));
            Destroy(root);
        }

        /// <summary>
        /// Lays 18 flattened flame spheres evenly along the straight line from start to
        /// destination, lifted 0.12 units, then flickers them and fades them out together with a
        /// light at the midpoint.
        /// </summary>
        IEnumerator FlameDashTrailRoutine(Vector3 start, Vector3 destination, Color color, float duration)
        {
            var root = EffectRoot("FlameDashTrailVfx");
            var material = GetMaterial(color);
            var flames = new Transform[18];
            for (int index = 0; index < flames.Length; index++)
            {
                // Dividing by count minus one puts the first flame exactly on start and the last
                // exactly on destination.
                float normalized = index / (float)(flames.Length - 1);
                var flame = CreatePrimitive(PrimitiveType.Sphere, string.Format("DashFlame_{0:00}", index), root.transform, material);
                flame.transform.position = Vector3.Lerp(start, destination, normalized) + Vector3.up * 0.12f;
                flame.transform.localScale = new Vector3(0.3f, 0.15f + (index % 3) * 0.08f, 0.3f);
                flames[index] = flame.transform;
            }
            var lightObject = new GameObject("DashGlow");
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.position = Vector3.Lerp(start, destination, 0.5f) + Vector3.up * 0.35f;
            var glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point; glow.color = color; glow.range = 5f;
            glow.shadows = LightShadows.None;
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                // Fading only covers the last 0.55 s, or the whole effect if it is shorter. For
                // duration 2, fade stays at 1 until 1.45 s and then falls linearly to 0 at 2 s.
                // The height is multiplied by fade again inside the scale vector, so height
                // shrinks with fade squared while width shrinks linearly.
                float fade = Mathf.Clamp01((duration - elapsed) / Mathf.Min(0.55f, duration));
                for (int index = 0; index < flames.Length; index++)
                {
                    float waver = 0.78f + Mathf.Sin(elapsed * 19f + index * 1.7f) * 0.22f;
                    flames[index].localScale = new Vector3(0.3f, (0.22f + (index % 3) * 0.09f) * waver * fade, 0.3f) * fade;
                }
                glow.intensity = (2.4f + Mathf.Sin(elapsed * 17f) * 0.5f) * fade;
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Two counter-rotating rings of 12 flames each circle the owner. The root is parented to
        /// the owner so the vortex follows it, and the loop also stops early if the owner is
        /// destroyed.
        /// </summary>
        IEnumerator FlameVortexRoutine(Transform owner, Color color, float radius, float duration)
        {
            if (owner == null) yield break;
            var root = EffectRoot("FlameVortexVfx");
            root.transform.SetParent(owner, false);
            var material = GetMaterial(color);
            var flames = new Transform[24];
            for (int index = 0; index < flames.Length; index++)
            {
                var flame = CreatePrimitive(PrimitiveType.Sphere, string.Format("VortexFlame_{0:00}", index), root.transform, material);
                flame.transform.localScale = new Vector3(0.24f, 0.48f, 0.24f);
                flames[index] = flame.transform;
            }
            var glow = root.AddComponent<Light>();
            glow.type = LightType.Point; glow.color = color; glow.range = Mathf.Max(5f, radius * 1.7f);
            glow.shadows = LightShadows.None;
            for (float elapsed = 0f; elapsed < duration && owner != null; elapsed += Time.deltaTime)
            {
                // A 0.16 s ramp in and a 0.25 s ramp out. Taking the minimum means very short
                // durations never reach full size; for duration 0.2, the peak is about min(0.625,
                // 0.8) at 0.1 s.
                float enter = Mathf.Clamp01(elapsed / 0.16f);
                float fade = Mathf.Clamp01((duration - elapsed) / 0.25f);
                float intensity = Mathf.Min(enter, fade);
                for (int index = 0; index < flames.Length; index++)
                {
                    // Even indices sit on an inner ring (72% of radius) spinning at +5.8 rad/s,
                    // and odd indices on the outer ring spinning at -4.4 rad/s.
                    float orbit = index % 2 == 0 ? 0.72f : 1f;
                    float angle = elapsed * (index % 2 == 0 ? 5.8f : -4.4f) + index * Mathf.PI * 2f / flames.Length;
                    float ringRadius = radius * orbit;
                    flames[index].localPosition = new Vector3(
                        Mathf.Cos(angle) * ringRadius,
                        0.24f + (index % 4) * 0.16f + Mathf.Sin(elapsed * 10f + index) * 0.12f,
                        Mathf.Sin(angle) * ringRadius);
                    flames[index].localScale = new Vector3(0.24f, 0.54f, 0.24f) * intensity;
                }
                glow.intensity = (3.2f + Mathf.Sin(elapsed * 15f) * 0.8f) * intensity;
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// A single ring of 14 yellowed flames orbits the owner at about 0.68 units while each
        /// flame climbs and loops in height. There is no entry ramp; only the last 0.35 s fades
        /// out.
        /// </summary>
        IEnumerator InfernoArmorRoutine(Transform owner, Color color, float duration)
        {
            if (owner == null) yield break;
            var root = EffectRoot("InfernoArmorVfx");
            root.transform.SetParent(owner, false);
            var material = GetMaterial(Color.Lerp(color, Color.yellow, 0.28f));
            var flames = new Transform[14];
            for (int index = 0; index < flames.Length; index++)
            {
                var flame = CreatePrimitive(PrimitiveType.Sphere, string.Format("ArmorFlame_{0:00}", index), root.transform, material);
                flame.transform.localScale = new Vector3(0.16f, 0.42f, 0.16f);
                flames[index] = flame.transform;
            }
            var glow = root.AddComponent<Light>();
            glow.type = LightType.Point; glow.color = color; glow.range = 5.5f;
            glow.shadows = LightShadows.None;
            for (float elapsed = 0f; elapsed < duration && owner != null; elapsed += Time.deltaTime)
            {
                float fade = Mathf.Clamp01((duration - elapsed) / 0.35f);
                for (int index = 0; index < flames.Length; index++)
                {
                    float angle = elapsed * 3.4f + index * Mathf.PI * 2f / flames.Length;
                    // Repeat loops the height between 0.22 and 1.97 units. The 0.17 per-index
                    // offset staggers the flames so they do not rise in unison.
                    float height = 0.22f + Mathf.Repeat(elapsed * 1.35f + index * 0.17f, 1.75f);
                    float wraithRadius = 0.68f + Mathf.Sin(elapsed * 4f + index) * 0.1f;
                    flames[index].localPosition = new Vector3(Mathf.Cos(angle) * wraithRadius, height, Mathf.Sin(angle) * wraithRadius);
                    flames[index].localScale = new Vector3(0.16f, 0.42f, 0.16f) * fade;
                }
                glow.intensity = (3.8f + Mathf.Sin(elapsed * 12f) * 0.9f) * fade;
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Shows a pulsing ring of 28 warning markers and a brightening light at the target while
        /// an enlarged fire orb falls from above, then plays the generic impact and destroys
        /// everything. The orb is parented under this root, so it is removed with it.
        /// </summary>
        IEnumerator MeteorRoutine(Vector3 destination, Color color, float radius, float fallDuration)
        {
            var root = EffectRoot("MeteorVfx");
            var warningMaterial = GetMaterial(color);
            var markers = new Transform[28];
            for (int index = 0; index < markers.Length; index++)
            {
                float angle = index * Mathf.PI * 2f / markers.Length;
                var marker = CreatePrimitive(PrimitiveType.Sphere, string.Format("MeteorWarning_{0:00}", index), root.transform, warningMaterial);
                marker.transform.position = destination + new Vector3(Mathf.Cos(angle) * radius, 0.08f, Mathf.Sin(angle) * radius);
                marker.transform.localScale = new Vector3(0.22f, 0.05f, 0.22f);
                markers[index] = marker.transform;
            }
            var meteor = CreateFireOrb(Color.Lerp(color, Color.white, 0.12f));
            meteor.name = "FallingMeteor";
            // Passing true keeps the world pose when the orb is reparented. The 3.2 scale is
            // applied afterwards to whichever fire projectile CreateFireOrb returned.
            meteor.transform.SetParent(root.transform, true);
            meteor.transform.localScale = Vector3.one * 3.2f;
            // The fall starts 15 units up and offset (-2.2, 0, -1.4) from the target, so the
            // meteor comes in at a slant instead of straight down.
            var start = destination + Vector3.up * 15f + new Vector3(-2.2f, 0f, -1.4f);
            var micro = new GameObject("MeteorWarningGlow");
            micro.transform.SetParent(root.transform, false);
            micro.transform.position = destination + Vector3.up * 0.5f;
            var warningGlow = micro.AddComponent<Light>();
            warningGlow.type = LightType.Point; warningGlow.color = color;
            warningGlow.range = Mathf.Max(7f, radius * 1.8f); warningGlow.shadows = LightShadows.None;
            // With fallDuration zero or less the loop never runs, so the meteor never moves and
            // the impact fires on the first frame.
            for (float elapsed = 0f; elapsed < fallDuration; elapsed += Time.deltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / fallDuration);
                // Squaring the progress makes the fall accelerate: at half the time the meteor has
                // covered only 25% of the path.
                float ease = normalized * normalized;
                meteor.transform.position = Vector3.Lerp(start, destination + Vector3.up * 0.35f, ease);
                meteor.transform.Rotate(380f * Time.deltaTime, 610f * Time.deltaTime, 230f * Time.deltaTime, Space.World);
                float pulse = 0.65f + Mathf.Sin(elapsed * 18f) * 0.25f;
                for (int index = 0; index < markers.Length; index++)
                    markers[index].localScale = new Vector3(0.22f, 0.05f, 0.22f) * (pulse + normalized * 0.55f);
                // The warning light grows linearly from 2.5 to 9.5 as the meteor approaches.
                warningGlow.intensity = 2.5f + normalized * 7f;
                yield return null;
            }
            PlayImpact(destination, color, radius);
            Destroy(root);
        }

        /// <summary>
        /// Seven small crystals orbit the owner's upper body at radius 0.82 and height about 1.1,
        /// bobbing by ±0.12. Each one is turned so its facing follows its place on the circle.
        /// </summary>
        IEnumerator StatusAuraRoutine(Transform owner, Color color, float duration)
        {
            if (owner == null) yield break;
            var root = EffectRoot("FrostWeaknessAuraVfx");
            root.transform.SetParent(owner, false);
            var material = GetIceMaterial(color);
            var shards = new Transform[7];
            for (int index = 0; index < shards.Length; index++)
            {
                var shard = CreateIceCrystal("WeaknessRune_" + index, root.transform, material);
                shard.transform.localScale = new Vector3(0.11f, 0.18f, 0.11f);
                shards[index] = shard.transform;
            }

            for (float elapsed = 0f; elapsed < duration && owner != null; elapsed += Time.deltaTime)
            {
                for (int index = 0; index < shards.Length; index++)
                {
                    float angle = elapsed * 1.8f + index * Mathf.PI * 2f / shards.Length;
                    shards[index].localPosition = new Vector3(
                        Mathf.Cos(angle) * 0.82f,
                        1.1f + Mathf.Sin(elapsed * 4f + index) * 0.12f,
                        Mathf.Sin(angle) * 0.82f);
                    shards[index].localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 45f);
                }
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Builds a ring of 12 tall crystals around the owner at radius 0.72. The whole cage pops
        /// in over 0.18 s, slowly turns at 22° per second and shrinks away over the last 0.2 s,
        /// stopping early if the owner is destroyed.
        /// </summary>
        IEnumerator FreezeCageRoutine(Transform owner, Color color, float duration)
        {
            if (owner == null) yield break;
            var root = EffectRoot("FrozenTargetVfx");
            root.transform.SetParent(owner, false);
            var material = GetIceMaterial(Color.Lerp(color, Color.white, 0.22f));
            var shards = new Transform[12];

            for (int index = 0; index < shards.Length; index++)
            {
                float angle = index * Mathf.PI * 2f / shards.Length;
                var shard = CreateIceCrystal("FreezeCrystal_" + index, root.transform, material);
                shard.transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * 0.72f, 0.48f, Mathf.Sin(angle) * 0.72f);
                // The small alternating tilts and the (index mod 3) twist of -7°, 0° or +7° vary
                // the crystals so the cage does not look perfectly regular.
                shard.transform.localRotation = Quaternion.Euler(
                    index % 2 == 0 ? 8f : -9f, -angle * Mathf.Rad2Deg,
                    ((index % 3) - 1) * 7f);
                shard.transform.localScale = new Vector3(
                    0.34f + (index % 2) * 0.045f, 0.74f + (index % 3) * 0.16f,
                    0.34f + ((index + 1) % 2) * 0.04f);
                shards[index] = shard.transform;
            }

            var glow = root.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            glow.range = 4f;
            glow.intensity = 2.6f;
            glow.shadows = LightShadows.None;

            for (float elapsed = 0f; elapsed < duration && owner != null; elapsed += Time.deltaTime)
            {
                float enter = Mathf.Clamp01(elapsed / 0.18f);
                float exit = Mathf.Clamp01((duration - elapsed) / 0.20f);
                float presence = Mathf.Min(enter, exit);
                // Scaling the root scales all crystals uniformly around the owner. For duration 1,
                // presence is 0.5 at 0.09 s, 1 from 0.18 s to 0.8 s, and 0.5 again at 0.9 s.
                root.transform.localScale = Vector3.one * presence;
                root.transform.localRotation = Quaternion.Euler(0f, elapsed * 22f, 0f);
                glow.intensity = 2.2f + Mathf.Sin(elapsed * 10f) * 0.45f;
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Plants two rows of crystals along a flattened path: 9 steps from 0.7 units out to
        /// length, with a large and a small crystal on each side at every step, 36 crystals in all.
        /// The rows then grow up quickly and sink at the end by scaling the root on Y.
        /// </summary>
        IEnumerator CrystalPathRoutine(Vector3 origin, Vector3 direction, float length,
                                       float width, Color color, float duration)
        {
            // The path is flattened to the ground plane; a direction with no horizontal part falls
            // back to world forward.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            var root = EffectRoot("FrostCrystalPathVfx");
            var material = GetIceMaterial(color);

            for (int step = 0; step < 9; step++)
            {
                // Steps are spread evenly from 0.7 to length. With length 6.3, step 4 sits at
                // Lerp(0.7, 6.3, 0.5) = 3.5 units out.
                float progress = Mathf.Lerp(0.7f, length, step / 8f);
                for (int sideSign = -1; sideSign <= 1; sideSign += 2)
                {
                    // Odd steps sit farther out (0.42 × width) than even ones (0.24 × width),
                    // giving a zig-zag edge on both sides.
                    float sideDistance = sideSign * width * (0.24f + (step % 2) * 0.18f);
                    var position = origin + direction * progress + side * sideDistance;
                    var large = CreateIceCrystal(string.Format("PathCrystal_{0}_{1}", step, sideSign),
                        root.transform, material);
                    large.transform.position = position + Vector3.up * 0.34f;
                    large.transform.rotation = Quaternion.LookRotation(direction, Vector3.up)
                        * Quaternion.Euler((step % 2) * 5f, sideSign * (10f + step * 3f), sideSign * 6f);
                    large.transform.localScale = new Vector3(0.38f, 0.56f + (step % 3) * 0.14f, 0.38f);

                    var small = CreateIceCrystal(string.Format("PathCrystalSmall_{0}_{1}", step, sideSign),
                        root.transform, material);
                    // Each small crystal sits slightly ahead of its large partner and 0.15 units
                    // toward the path centre.
                    small.transform.position = position + direction * 0.12f - side * sideSign * 0.15f
                        + Vector3.up * 0.2f;
                    small.transform.rotation = Quaternion.LookRotation(direction, Vector3.up)
                        * Quaternion.Euler(-12f, sideSign * 24f, sideSign * -18f);
                    small.transform.localScale = new Vector3(0.24f, 0.34f + (step % 2) * 0.09f, 0.24f);
                }
            }

            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float appear = Mathf.Clamp01(elapsed / 0.22f);
                float fade = Mathf.Clamp01((duration - elapsed) / 0.35f);
                // Only Y is scaled, so the crystals grow up out of the ground over 0.22 s and
                // flatten over the last 0.35 s.
                root.transform.localScale = new Vector3(1f, Mathf.Min(appear, fade), 1f);
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Drops a frost orb from 10 units above the destination with a little sideways jitter,
        /// spinning it as it falls in a straight line. When it lands it plays the frost impact and
        /// hands the orb to RetireProjectile.
        /// </summary>
        IEnumerator FallingIceOrbRoutine(Vector3 destination, Color color, float fallDuration)
        {
            var orb = UsesMageR07 ? BradazaMageFxR07.Projectile(true, color) : null;
            if (orb == null) orb = CreateFrostOrb(color);
            // The orb is not made with EffectRoot, so it is registered by hand here; OnDestroy can
            // then clean it up if this component dies mid-fall.
            liveEffectRoots.Add(orb);
            var start = destination + Vector3.up * 10f + Random.insideUnitSphere * 0.8f;
            // The random sphere offset is only kept on X and Z. Y is reset, so every orb starts
            // exactly 10 units above the target.
            start.y = destination.y + 10f;
            orb.transform.position = start;

            for (float elapsed = 0f; elapsed < fallDuration; elapsed += Time.deltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / fallDuration);
                orb.transform.position = Vector3.Lerp(start, destination, normalized);
                orb.transform.Rotate(300f * Time.deltaTime, 520f * Time.deltaTime,
                    180f * Time.deltaTime, Space.World);
                yield return null;
            }

            PlayFrostImpact(destination, color, 0.72f);
            RetireProjectile(orb);
        }

        /// <summary>
        /// Moves a ring of 20 small spheres outward from 0.25 to maximumRadius while the spheres
        /// shrink from 0.28 to 0.04, then destroys the ring. The flattened scale set at creation is
        /// replaced by a uniform scale on the first frame.
        /// </summary>
        IEnumerator ShockwaveRoutine(Vector3 center, Color color, float maximumRadius, float duration)
        {
            var root = EffectRoot("ShockwaveVfx");
            root.transform.position = center;
            var material = GetMaterial(color);
            var markers = new Transform[20];
            for (int index = 0; index < markers.Length; index++)
            {
                var marker = CreatePrimitive(PrimitiveType.Sphere, string.Format("Ring_{0:00}", index), root.transform, material);
                marker.transform.localScale = new Vector3(0.24f, 0.06f, 0.24f);
                markers[index] = marker.transform;
            }

            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / duration);
                // Quadratic ease-out: the ring expands fast and then slows down. At half time,
                // eased = 0.75; with maximumRadius 4 that gives Lerp(0.25, 4, 0.75) ≈ 3.06.
                float eased = 1f - Mathf.Pow(1f - normalized, 2f);
                float currentRadius = Mathf.Lerp(0.25f, maximumRadius, eased);
                for (int index = 0; index < markers.Length; index++)
                {
                    float angle = index * Mathf.PI * 2f / markers.Length;
                    markers[index].localPosition = new Vector3(Mathf.Cos(angle) * currentRadius, 0f, Mathf.Sin(angle) * currentRadius);
                    markers[index].localScale = Vector3.one * Mathf.Lerp(0.28f, 0.04f, normalized);
                }
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Throws count cubes outward in an even fan with a small random angle, each with its own
        /// random outward and upward speed. Gravity then pulls them down until the duration ends,
        /// when they are destroyed wherever they are.
        /// </summary>
        IEnumerator DebrisRoutine(Vector3 center, Color color, int count, float duration)
        {
            var root = EffectRoot("ImpactDebrisVfx");
            root.transform.position = center;
            var material = GetMaterial(color);
            var pieces = new Transform[count];
            var velocities = new Vector3[count];
            for (int index = 0; index < count; index++)
            {
                // The base angles are evenly spaced, with up to ±0.15 rad of jitter, so the debris
                // covers the whole circle with no large gaps.
                float angle = index * Mathf.PI * 2f / count + Random.Range(-0.15f, 0.15f);
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var piece = CreatePrimitive(PrimitiveType.Cube, string.Format("Shard_{0:00}", index), root.transform, material);
                piece.transform.localPosition = direction * Random.Range(0.15f, 0.55f);
                piece.transform.localScale = Vector3.one * Random.Range(0.1f, 0.22f);
                pieces[index] = piece.transform;
                velocities[index] = direction * Random.Range(2.5f, 5.5f) + Vector3.up * Random.Range(2.8f, 5.2f);
            }

            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                for (int index = 0; index < pieces.Length; index++)
                {
                    // Velocity takes 11 units/s² of gravity before the position step
                    // (semi-implicit Euler). With an upward start of 2.8 to 5.2, pieces peak after
                    // roughly 0.25 to 0.47 s, inside the 0.62 s used by PlayImpact.
                    velocities[index] += Vector3.down * 11f * Time.deltaTime;
                    pieces[index].localPosition += velocities[index] * Time.deltaTime;
                    pieces[index].Rotate(new Vector3(170f, 230f, 110f) * Time.deltaTime, Space.World);
                }
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Draws a jagged bolt between two points: a thick coloured outer line and a thin
        /// near-white core that share one 14-point path, plus two short branches. The path is
        /// regenerated every frame so the bolt crackles, while the lights at both ends and the
        /// widths fade out over the duration.
        /// </summary>
        IEnumerator LightningShockRoutine(Vector3 origin, Vector3 destination, Color color, float duration)
        {
            duration = Mathf.Max(0.12f, duration);
            var root = EffectRoot("ElectricShockVfx");
            var glowMaterial = GetMaterial(color);
            var coreMaterial = GetMaterial(Color.Lerp(color, Color.white, 0.86f));
            var outer = CreateBolt(root.transform, glowMaterial, 0.24f);
            var core = CreateBolt(root.transform, coreMaterial, 0.075f);
            var branchA = CreateBolt(root.transform, glowMaterial, 0.07f);
            var branchB = CreateBolt(root.transform, glowMaterial, 0.055f);
            outer.positionCount = 14;
            core.positionCount = 14;
            branchA.positionCount = 6;
            branchB.positionCount = 5;
            // One buffer is reused every frame and handed to both the outer line and the core, so
            // they always follow the same jag.
            var path = new Vector3[14];

            var sourceFlashObject = new GameObject("StaffFlash", typeof(Light));
            sourceFlashObject.transform.SetParent(root.transform, false);
            sourceFlashObject.transform.position = origin;
            var originLight = sourceFlashObject.GetComponent<Light>();
            originLight.type = LightType.Point; originLight.color = Color.white;
            originLight.range = 5f; originLight.shadows = LightShadows.None;
            var impactFlashObject = new GameObject("ShockFlash", typeof(Light));
            impactFlashObject.transform.SetParent(root.transform, false);
            impactFlashObject.transform.position = destination;
            var impactLight = impactFlashObject.GetComponent<Light>();
            impactLight.type = LightType.Point; impactLight.color = color;
            impactLight.range = 7f; impactLight.shadows = LightShadows.None;

            Vector3 delta = destination - origin;
            // A near-zero span falls back to this object's forward so the side and rise axes stay
            // defined.
            Vector3 forward = delta.sqrMagnitude > 0.001f ? delta.normalized : transform.forward;
            Vector3 side = Vector3.Cross(forward, Vector3.up).normalized;
            // A vertical bolt makes the cross product with up collapse, so world right is used as
            // the side axis.
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            Vector3 rise = Vector3.Cross(side, forward).normalized;

            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / duration);
                float fade = 1f - normalized;
                for (int index = 0; index < 14; index++)
                {
                    float position = index / 13f;
                    var point = Vector3.Lerp(origin, destination, position);
                    // The endpoints are never jittered, so the bolt always starts on origin and
                    // ends on destination.
                    if (index != 0 && index != 13)
                    {
                        // The jitter is largest mid-span. For index 6, position ≈ 0.4615 and sin(π
                        // × 0.4615) ≈ 0.993, so the amplitude ≈ 0.457; next to the ends it drops
                        // toward 0.13.
                        float offset = Mathf.Sin(position * Mathf.PI);
                        float amplitude = Mathf.Lerp(0.13f, 0.46f, offset);
                        point += side * Random.Range(-amplitude, amplitude)
                            + rise * Random.Range(-amplitude, amplitude);
                    }
                    path[index] = point;
                }
                outer.SetPositions(path); core.SetPositions(path);
                // The branches start at points 7 and 9 of the freshly built path, so they stay
                // attached to the main bolt as it jumps around.
                BuildBranch(branchA, path[7], side * 1.15f + rise * 0.3f);
                BuildBranch(branchB, path[9], side * -0.82f + rise * -0.26f);
                // Random width noise gives flicker, while the Lerp factor narrows the outer line
                // to 35% by the end.
                outer.startWidth = 0.24f * (0.72f + Random.value * 0.35f) * Mathf.Lerp(1f, 0.35f, normalized);
                outer.endWidth = outer.startWidth * 0.25f;
                core.startWidth = 0.075f * (0.88f + Random.value * 0.25f) * Mathf.Lerp(1f, 0.45f, normalized);
                core.endWidth = core.startWidth * 0.25f;
                branchA.startWidth = 0.07f * fade; branchA.endWidth = branchA.startWidth * 0.25f;
                branchB.startWidth = 0.055f * fade; branchB.endWidth = branchB.startWidth * 0.25f;
                originLight.intensity = Random.Range(3.5f, 7f) * fade;
                impactLight.intensity = Random.Range(5f, 11f) * fade;
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// A fixed 0.32 s strike: a 13-point bolt from 11 units above the impact point down to it,
        /// with two branches and a flickering light. The whole bolt is rebuilt each frame.
        /// </summary>
        IEnumerator LightningRoutine(Vector3 impactPoint, Color color)
        {
            var root = EffectRoot("LightningVfx");
            var material = GetMaterial(color);
            var mainBolt = CreateBolt(root.transform, material, 0.19f);
            var branchA = CreateBolt(root.transform, material, 0.07f);
            var branchB = CreateBolt(root.transform, material, 0.06f);
            var flash = root.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = color;
            flash.range = 10f;
            flash.intensity = 8f;

            root.transform.position = impactPoint;
            mainBolt.positionCount = 13;
            branchA.positionCount = 6;
            branchB.positionCount = 5;

            for (float elapsed = 0f; elapsed < 0.32f; elapsed += Time.deltaTime)
            {
                // The top point is fixed for the strike. Only the interior points are redrawn
                // every frame.
                var top = impactPoint + Vector3.up * 11f;
                for (int index = 0; index < 13; index++)
                {
                    float normalized = index / 12f;
                    var position = Vector3.Lerp(top, impactPoint, normalized);
                    // The jag narrows from 0.65 at the top to 0.06 near the ground, so the bolt
                    // lands tightly on the impact point. The jitter is only horizontal (X and Z).
                    float zigzag = Mathf.Lerp(0.65f, 0.06f, normalized);
                    if (index != 0 && index != 12)
                        position += new Vector3(Random.Range(-zigzag, zigzag), 0f, Random.Range(-zigzag, zigzag));
                    mainBolt.SetPosition(index, position);
                }

                // Both branches start from the bolt's current positions. Their offsets are fixed
                // world vectors, so they always fork in the same general directions.
                BuildBranch(branchA, mainBolt.GetPosition(6), new Vector3(1.8f, -2.2f, 0.8f));
                BuildBranch(branchB, mainBolt.GetPosition(8), new Vector3(-1.4f, -1.7f, -0.9f));
                flash.intensity = Random.Range(4f, 10f) * (1f - elapsed / 0.32f);
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Ten glowing spheres circle the owner at radius 1.05, each climbing from 0.4 to 1.9 units
        /// and then snapping back to the bottom. A pulsing light goes with them until the duration
        /// ends or the owner is destroyed.
        /// </summary>
        IEnumerator AuraRoutine(Transform owner, Color color, float duration)
        {
            if (owner == null) yield break;
            var root = EffectRoot("BerserkerAuraVfx");
            root.transform.SetParent(owner, false);
            var material = GetMaterial(color);
            var orbs = new Transform[10];
            for (int index = 0; index < orbs.Length; index++)
            {
                var orb = CreatePrimitive(PrimitiveType.Sphere, string.Format("Rage_{0:00}", index), root.transform, material);
                orb.transform.localScale = Vector3.one * 0.16f;
                orbs[index] = orb.transform;
            }
            var glow = root.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            glow.range = 5f;

            for (float elapsed = 0f; elapsed < duration && owner != null; elapsed += Time.deltaTime)
            {
                float angleOffset = elapsed * 4.5f;
                for (int index = 0; index < orbs.Length; index++)
                {
                    float angle = angleOffset + index * Mathf.PI * 2f / orbs.Length;
                    // Repeat with period 1.5 wraps each height back to the start; the 0.18
                    // per-index offset staggers the climb around the ring.
                    float height = 0.4f + Mathf.Repeat(elapsed * 1.6f + index * 0.18f, 1.5f);
                    orbs[index].localPosition = new Vector3(Mathf.Cos(angle) * 1.05f, height, Mathf.Sin(angle) * 1.05f);
                }
                glow.intensity = 2.2f + Mathf.Sin(elapsed * 12f) * 0.8f;
                yield return null;
            }
            Destroy(root);
        }

        /// <summary>
        /// Creates a LineRenderer on a child object. It uses world-space positions, so the points
        /// set later are world coordinates, whatever the parent's transform.
        /// </summary>
        static LineRenderer CreateBolt(Transform parent, Material material, float width)
        {
            var child = new GameObject("Bolt");
            child.transform.SetParent(parent, false);
            var line = child.AddComponent<LineRenderer>();
            line.material = material;
            line.useWorldSpace = true;
            line.startWidth = width;
            line.endWidth = width * 0.25f;
            line.numCapVertices = 2;
            return line;
        }

        /// <summary>
        /// Spreads the branch's existing points along a straight segment from start to start +
        /// offset, adding up to 0.22 units of random jitter to every point except the two ends.
        /// positionCount must be set to at least 2 first; with 1 point the division by count minus
        /// one would produce NaN.
        /// </summary>
        static void BuildBranch(LineRenderer branch, Vector3 start, Vector3 offset)
        {
            int count = branch.positionCount;
            for (int index = 0; index < count; index++)
            {
                float normalized = index / (float)(count - 1);
                var position = Vector3.Lerp(start, start + offset, normalized);
                if (index != 0 && index != count - 1)
                    position += Random.insideUnitSphere * 0.22f;
                branch.SetPosition(index, position);
            }
        }

        /// <summary>
        /// Returns a cached unlit material for the colour, creating it on first use. It prefers the
        /// URP Unlit shader and falls back to the built-in Unlit/Color. The result is shared
        /// through sharedMaterial, so changing it would change every effect of that colour.
        /// </summary>
        Material GetMaterial(Color color)
        {
            var key = (Color32)color;
            if (materials.TryGetValue(key, out var material)) return material;
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            material = new Material(shader) { color = color };
            // URP shaders read _BaseColor rather than the legacy colour property, so the colour is
            // written to both when the shader has it.
            if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, color);
            materials.Add(key, material);
            return material;
        }

        Material GetIceMaterial(Color color)
        {
            var key = (Color32)color;
            if (iceMaterials.TryGetValue(key, out var material)) return material;

            // Prefer the generated ice lookdev material when present; otherwise
            // build a lit, smooth, slightly emissive material.
            material = Resources.Load<Material>("BradazaBalanceR11/IceMesh");
            if (material != null)
            {
                // The loaded asset is copied before tinting, so each colour gets its own instance
                // and the shared resource is never changed.
                var lookdev = new Material(material);
                lookdev.SetColor("_TintColor", Color.Lerp(color, Color.white, 0.48f));
                iceMaterials.Add(key, lookdev);
                return lookdev;
            }

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            // The fallback ice colour is lifted 52% toward white and made fully opaque. The
            // emission below uses the raw colour at 16% strength for a faint glow.
            var iceTint = Color.Lerp(color, Color.white, 0.52f);
            iceTint.a = 1f;
            material = new Material(shader) { color = iceTint };
            if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, iceTint);
            if (material.HasProperty(Metallic)) material.SetFloat(Metallic, 0.02f);
            if (material.HasProperty(Smoothness)) material.SetFloat(Smoothness, 0.84f);
            if (material.HasProperty(EmissionColor))
            {
                // Setting the emission colour alone has no visible effect unless the _EMISSION
                // shader keyword is also enabled on the material.
                material.EnableKeyword("_EMISSION");
                material.SetColor(EmissionColor, color * 0.16f);
            }
            iceMaterials.Add(key, material);
            return material;
        }

        /// <summary>
        /// Creates an object that renders the shared crystal mesh with the given material. Unlike
        /// CreatePrimitive, it casts and receives shadows, and it adds no collider.
        /// </summary>
        GameObject CreateIceCrystal(string objectName, Transform parent, Material material)
        {
            // Generate once and reuse.
            if (iceCrystalMesh == null)
                iceCrystalMesh = IceCrystalMeshFactory.CreateFacetedCrystalMesh(7);

            var root = new GameObject(objectName);
            root.transform.SetParent(parent, false);
            var filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = iceCrystalMesh;
            var renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return root;
        }

        /// <summary>
        /// Wraps GameObject.CreatePrimitive for visual-only use. The built-in collider is disabled
        /// so effect pieces never block or hit anything in physics, and shadows are turned off
        /// because the pieces are glowing, unlit decoration.
        /// </summary>
        static GameObject CreatePrimitive(PrimitiveType type, string objectName, Transform parent, Material material)
        {
            var piece = GameObject.CreatePrimitive(type);
            piece.name = objectName;
            piece.transform.SetParent(parent, false);
            var nativeCollider = piece.GetComponent<Collider>();
            if (nativeCollider != null) nativeCollider.enabled = false;
            var renderer = piece.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return piece;
        }

        /// <summary>
        /// Every coroutine effect gets its root here, so OnDestroy can find it. Pruning first keeps
        /// the list from growing as finished effects destroy their roots.
        /// </summary>
        GameObject EffectRoot(string objectName)
        {
            // Unity's overloaded == reports destroyed objects as null, so this removes roots whose
            // coroutine already finished and destroyed them.
            liveEffectRoots.RemoveAll(root => root == null);
            var effectRoot = new GameObject(objectName);
            liveEffectRoots.Add(effectRoot);
            return effectRoot;
        }

        /// <summary>
        /// Destroys the tracked effect roots first, then the cached materials and the shared mesh,
        /// because those were created at runtime and are not freed on their own. Projectiles
        /// returned by the Create* methods are not in the list unless they were added explicitly,
        /// so they stay in the scene.
        /// </summary>
        void OnDestroy()
        {
            foreach (var effectRoot in liveEffectRoots)
                if (effectRoot != null) Destroy(effectRoot);
            liveEffectRoots.Clear();
            foreach (var material in materials.Values)
                if (material != null) Destroy(material);
            materials.Clear();
            foreach (var material in iceMaterials.Values)
                if (material != null) Destroy(material);
            iceMaterials.Clear();
            if (iceCrystalMesh != null) Destroy(iceCrystalMesh);
        }
    }
}
