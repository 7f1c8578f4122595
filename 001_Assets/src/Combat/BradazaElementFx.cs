/*
 * Builds fire and frost particle effects at runtime from a fixed set of materials loaded from
 * Resources. Each material is cached by name, and a warning is logged once per missing name. Every
 * public effect method first asks Ready whether all its materials load, and does nothing (or
 * returns null or false) if not. Otherwise it creates a root object with a BradazaFxLifetime
 * component, then adds child particle systems built by Particles and reshaped by Sphere, Disc,
 * VerticalVelocity or Ground. RetireProjectile is the counterpart of the projectile builders: it
 * detaches their Trail_ children so the trails can fade after the projectile object is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Combat
{
    public static class BradazaElementFx
    {
        /// <summary>
        /// Prefix joined to a material name to form the Resources path passed to Resources.Load in
        /// GetMaterial.
        /// </summary>
        public const string ResourceRoot = "BradazaElementFx/Materials/";

        /// <summary>
        /// Covers every name that the effect methods below pass to Ready; nothing inside this class
        /// reads the array itself.
        /// </summary>
        public static readonly string[] RequiredMaterials =
        {
            "FireFlipbook", "Glow", "Mist", "Snow", "IceBurst",
            "IceShards", "FrozenGround", "FrostRing", "IceTrail"
        };

        /// <summary>
        /// Loaded materials by name; an entry whose Material has since been destroyed compares
        /// equal to null in Unity and is loaded again.
        /// </summary>
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// Names already warned about, so a missing material logs only once per name until
        /// ResetCache, even though the load itself is retried on every call.
        /// </summary>
        static readonly HashSet<string> ReportedMissing = new HashSet<string>();
        /// <summary>
        /// Shared tints: Frost colours the cold effects, and Warm colours fire embers, the
        /// projectile light and fire impact fragments.
        /// </summary>
        static readonly Color Frost = new Color(0.45f, 0.86f, 1f, 1f);
        static readonly Color Warm = new Color(1f, 0.46f, 0.12f, 1f);

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static caches and suppressed
        /// warnings from a previous play session are dropped even when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            Materials.Clear();
            ReportedMissing.Clear();
        }

        /// <summary>
        /// Returns null when the asset is absent, has no shader, or its shader is unsupported on
        /// the current platform; failures are not cached, so later calls try loading again.
        /// </summary>
        public static Material GetMaterial(string name)
        {
            if (Materials.TryGetValue(name, out Material cached) && cached != null) return cached;
            var loaded = Resources.Load<Material>(ResourceRoot + name);
            if (loaded == null || loaded.shader == null || !loaded.shader.isSupported)
            {
                if (ReportedMissing.Add(name))
                    Debug.LogWarning("[Bradaza Element FX] Missing or unsupported material: " + name +
                                     ". Import the complete R01 package, then use Bradaza > Effects > Validate Fire and Ice Assets.");
                return null;
            }
            Materials[name] = loaded;
            return loaded;
        }

        /// <summary>
        /// Stops at the first missing name, so later names are neither loaded nor warned about in
        /// that call; an empty list returns true.
        /// </summary>
        static bool Ready(params string[] names)
        {
            foreach (var name in names) if (GetMaterial(name) == null) return false;
            return true;
        }

        /// <summary>
        /// Creates a world-positioned empty object and hands emitFor, lifetime and the optional
        /// follow target to its lifetime component; projectiles and impacts pass -1 as emitFor,
        /// timed effects pass their duration.
        /// </summary>
        static GameObject Root(string name, Vector3 position, float emitFor, float lifetime,
                               Transform follow = null)
        {
            var go = new GameObject(name) { transform = { position = position } };
            go.AddComponent<BradazaFxLifetime>().Configure(emitFor, lifetime, follow);
            return go;
        }

        /// <summary>
        /// Keeps the colour constant while alpha goes 0 at birth, up to opacity by 8% of life, 70%
        /// of opacity at 55%, and 0 at death; with opacity .85 the mid value is .595.
        /// </summary>
        static Gradient Fade(Color color, float opacity)
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(opacity, 0.08f),
                    new GradientAlphaKey(opacity * 0.7f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            return gradient;
        }

        /// <summary>
        /// With burst 0 the system loops a 1 s cycle emitting rate particles per second; with burst
        /// above 0 it runs one 0.1 s cycle with a single burst at time 0 plus rate.
        /// </summary>
        static ParticleSystem Particles(Transform parent, string name, string material, float lifetime,
                                        float size, float speed, float rate, Color tint,
                                        bool world = true, int burst = 0,
                                        bool flipbook = false, int maximum = 96,
                                        float opacity = 0.85f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Configured while inactive and before play, so main-module values such as duration
            // are set on a system that is not playing.
            go.SetActive(false);
            var ps = go.AddComponent<ParticleSystem>();

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = burst == 0;
            main.duration = burst == 0 ? 1f : 0.1f;
            // Lifetime is randomised between 80% and 100% of the value, for example .4 to .5 s for
            // .5, and size between 72% and 100%.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.8f, lifetime);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.72f, size);
            main.startSpeed = speed;
            // White start colour means the visible colour comes entirely from the
            // colorOverLifetime gradient built by Fade.
            main.startColor = Color.white;
            main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.maxParticles = maximum;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // Hierarchy scaling lets the scale of the root and parents resize the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // AlwaysSimulate keeps the effect advancing while off screen, so it is not frozen
            // mid-way when the camera looks back.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission;
            emission.rateOverTime = rate;
            if (burst > 0)
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Default small sphere emitter; Sphere, Disc, Ground and CrystalPath change or disable
            // it afterwards.
            shape.radius = 0.08f;

            var color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(Fade(tint, opacity));

            var sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            // Size multiplier goes from .55 at birth to full at 25% of life, then down to .35 at
            // death.
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, .55f), new Keyframe(.25f, 1f), new Keyframe(1f, .35f)));

            // The flipbook treats the texture as a 4 by 4 grid and plays its 16 frames exactly
            // once across each particle's lifetime.
            if (flipbook)
            {
                var sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                sheet.mode = ParticleSystemAnimationMode.Grid;
                sheet.numTilesX = 4;
                sheet.numTilesY = 4;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 0f, 1f, 1f));
                sheet.cycleCount = 1;
            }

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // Callers have already passed Ready for this name, so the cached material is normally
            // returned here.
            renderer.sharedMaterial = GetMaterial(material);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Caps each particle's on-screen size at the full viewport.
            renderer.maxParticleSize = 1f;
            // Stopped and cleared before activation; with playOnAwake off, the system plays only
            // once something calls Play.
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            go.SetActive(true);
            return ps;
        }

        /// <summary>
        /// Changes only the radius and keeps the sphere shape set in Particles.
        /// </summary>
        static void Sphere(ParticleSystem ps, float radius)
        {
            var shape = ps.shape; shape.radius = radius;
        }

        /// <summary>
        /// Turns the emitter into a circle rotated 90 degrees about X so it lies flat on the ground
        /// plane.
        /// </summary>
        static void Disc(ParticleSystem ps, float radius)
        {
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.radius = radius;
        }

        /// <summary>
        /// Adds a constant world-space drift; negative y makes particles fall, positive makes them
        /// rise.
        /// </summary>
        static void VerticalVelocity(ParticleSystem ps, float y)
        {
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(y);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
        }

        /// <summary>
        /// Makes a flat decal from a single particle: one burst, maximum one, speed 0, local
        /// simulation and a horizontal billboard. With expand, it eases from 7% to full size over
        /// its life; otherwise it pops from 60% to full in the first 10%.
        /// </summary>
        static ParticleSystem Ground(Transform root, string material, Vector3 offset, float diameter,
                                     float duration, Color tint, float opacity = .65f,
                                     bool expand = false)
        {
            var ps = Particles(root, "Ground_" + material, material, duration, diameter, 0f, 0f,
                               tint, false, 1, false, 1, opacity);
            ps.transform.localPosition = offset;
            var shape = ps.shape; shape.enabled = false;
            var main = ps.main;
            // Replaces the random ranges from Particles with exact values, so the decal lasts
            // exactly duration and has exactly diameter.
            main.startLifetime = duration;
            main.startSize = diameter;
            main.startRotation = 0f;
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            var size = ps.sizeOverLifetime;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                expand ? AnimationCurve.EaseInOut(0f, .07f, 1f, 1f) :
                         new AnimationCurve(new Keyframe(0f, .6f), new Keyframe(.1f, 1f), new Keyframe(1f, 1f)));
            return ps;
        }

        /// <summary>
        /// Returns null when any material is missing. The core systems simulate locally and move
        /// with the root, while the Trail_ systems simulate in world space and so stay behind it as
        /// it moves.
        /// </summary>
        public static GameObject CreateFireProjectile(Color color)
        {
            if (!Ready("FireFlipbook", "Glow", "Mist")) return null;
            var root = Root("Bradaza_Fireball_R01", Vector3.zero, -1f, 30f);
            // Mostly white with a 15% pull toward color; pure red (1,0,0) gives (1,.85,.85).
            var tint = Color.Lerp(Color.white, color, .15f);
            Particles(root.transform, "FlameCore", "FireFlipbook", .5f, .95f, .04f, 28f, tint,
                      false, 0, true, 24, .85f);
            Particles(root.transform, "HotCore", "Glow", .22f, .68f, 0f, 12f,
                      new Color(1f, .75f, .3f), false, 0, false, 8, .65f);
            Particles(root.transform, "Trail_Fire", "FireFlipbook", .5f, .75f, .07f, 40f, tint,
                      true, 0, true, 28, .75f);
            Sphere(Particles(root.transform, "Trail_Embers", "Glow", .5f, .1f, .5f, 14f, Warm,
                             true, 0, false, 12, .85f), .2f);

            var light = root.AddComponent<Light>();
            light.color = Warm;
            light.intensity = 1.4f;
            light.range = 3f;
            light.shadows = LightShadows.None;
            return root;
        }

        /// <summary>
        /// Adds to an object the caller already owns instead of creating a root; returns false for
        /// a null root or any missing material.
        /// </summary>
        public static bool AttachFrostProjectile(GameObject root, Color color)
        {
            if (root == null || !Ready("Glow", "Mist", "Snow", "IceTrail")) return false;
            root.AddComponent<BradazaFxLifetime>().Configure(-1f, 30f);
            Particles(root.transform, "ColdCore", "Glow", .3f, .8f, 0f, 10f, Frost,
                      false, 0, false, 8, .5f);
            Particles(root.transform, "Trail_FrostMist", "Mist", .6f, .72f, .05f, 18f, Frost,
                      true, 0, false, 20, .3f);
            Sphere(Particles(root.transform, "Trail_Ice", "IceTrail", .45f, .25f, .2f, 22f,
                             Color.white, true, 0, false, 18, .85f), .16f);
            Particles(root.transform, "Trail_Snow", "Snow", .6f, .1f, .3f, 12f, Color.white,
                      true, 0, false, 16, .65f);
            return true;
        }

        /// <summary>
        /// Requires both fire and ice materials whichever variant is drawn. The radius is clamped
        /// to .4 to 10, so 20 becomes 10, which gives a burst speed of 14 and a flash size of 15.
        /// </summary>
        public static bool Impact(Vector3 point, Color color, float radius, bool frost)
        {
            if (!Ready("FireFlipbook", "IceBurst", "IceShards", "Glow", "Mist", "Snow"))
                return false;
            radius = Mathf.Clamp(radius, .4f, 10f);
            var root = Root(frost ? "Bradaza_IceImpact_R01" : "Bradaza_FireImpact_R01", point, -1f, 1.7f);
            Particles(root.transform, "Flash", "Glow", .28f, radius * 1.5f, 0f, 0f,
                      frost ? Frost : new Color(1f, .64f, .17f), false, 1, false, 2, .9f);
            Sphere(Particles(root.transform, "ImpactBurst", frost ? "IceBurst" : "FireFlipbook",
                             .7f, radius * .85f, radius * 1.4f, 0f, Color.white,
                             true, frost ? 9 : 15, !frost, 24, .85f), radius * .14f);
            var fragments = Particles(root.transform, "Fragments", frost ? "IceShards" : "Glow",
                                      1f, frost ? .22f : .1f, radius * 2.7f, 0f,
                                      frost ? Frost : Warm, true, 18, false, 20, .85f);
            var main = fragments.main;
            // Light gravity makes the fragments arc downward after the outward burst.
            main.gravityModifier = .25f;
            Particles(root.transform, "ImpactMist", "Mist", 1.15f, radius * 1.25f, .55f, 0f,
                      frost ? Frost : Warm, true, 5, false, 8, .25f);
            return true;
        }

        /// <summary>
        /// Follows owner; the lifetime exceeds the emit time by 1.2 s, which is longer than the
        /// mist's .85 s particle lifetime.
        /// </summary>
        public static void Weakness(Transform owner, Color color, float duration)
        {
            if (owner == null || !Ready("Mist", "Snow")) return;
            var root = Root("Bradaza_FrostWeakness_R01", owner.position, duration, duration + 1.2f, owner);
            var ps = Particles(root.transform, "ColdBreath", "Mist", .85f, .75f, 0f, 5f,
                               Frost, true, 0, false, 8, .25f);
            // Mist sits .8 above the owner's origin and drifts up at .3 per second.
            ps.transform.localPosition = Vector3.up * .8f;
            Sphere(ps, .45f);
            VerticalVelocity(ps, .3f);
        }

        public static void Freeze(Transform owner, Color color, float duration)
        {
            if (owner == null || !Ready("FrozenGround", "FrostRing", "IceBurst", "Snow")) return;
            var root = Root("Bradaza_DeepFreeze_R01", owner.position, duration, duration + 1f, owner);
            // Frozen ground lasts the full duration, while the ring sits 1 cm higher and expands
            // over only .65 s.
            Ground(root.transform, "FrozenGround", Vector3.up * .055f, 2.5f, duration, Frost, .8f, false);
            Ground(root.transform, "FrostRing", Vector3.up * .065f, 3.1f, .65f, Color.white, .8f, true);
            var burst = Particles(root.transform, "FreezeBurst", "IceBurst", .55f, 1.5f, .25f, 0f,
                                  Frost, true, 5, false, 8, .85f);
            burst.transform.localPosition = Vector3.up * .8f;
            var snow = Particles(root.transform, "OrbitSnow", "Snow", .85f, .12f, .05f, 16f,
                                 Color.white, true, 0, false, 20, .75f);
            snow.transform.localPosition = Vector3.up * 1.4f;
            Sphere(snow, .85f);
            VerticalVelocity(snow, -.6f);
        }

        /// <summary>
        /// Lays a row of frozen-ground decals along a flattened direction, plus a box of mist
        /// covering the whole path.
        /// </summary>
        public static void CrystalPath(Vector3 origin, Vector3 direction, float length, float width,
                                       Color color, float duration)
        {
            if (!Ready("FrozenGround", "Snow", "Mist")) return;
            direction.y = 0f;
            // A direction that is vertical or near zero after flattening falls back to world
            // forward.
            direction = direction.sqrMagnitude > .001f ? direction.normalized : Vector3.forward;
            var root = Root("Bradaza_FrozenPath_R01", origin, duration, duration + 1.2f);
            root.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            float tile = Mathf.Max(.8f, width * 2f);
            // Spacing is 65% of a tile, clamped to 2 to 12 decals. For length 6 and width 1, tile
            // is 2 and 6/1.3 rounds up to 5, placing decals at 0, 1.5, 3, 4.5 and 6. The minimum
            // of 2 keeps count - 1 from being zero.
            int count = Mathf.Clamp(Mathf.CeilToInt(length / (tile * .65f)), 2, 12);
            for (int i = 0; i < count; i++)
            {
                float distance = Mathf.Lerp(0f, length, i / (float)(count - 1));
                Ground(root.transform, "FrozenGround", new Vector3(0f, .045f, distance),
                       tile, duration, Frost, .6f, false);
            }
            var ps = Particles(root.transform, "GroundMist", "Mist", 1f, tile * .7f, .08f, 10f,
                               Frost, true, 0, false, 16, .23f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The mist box is tile wide and length long, centred halfway along the path.
            shape.scale = new Vector3(tile, .2f, length);
            shape.position = new Vector3(0f, .18f, length * .5f);
        }

        /// <summary>
        /// Snow and ice shards fall from flat discs 3.5 and 3.15 above the centre, over a
        /// frozen-ground decal and a low fog disc.
        /// </summary>
        public static void IceRain(Vector3 center, float radius, float duration, Color color)
        {
            if (!Ready("FrozenGround", "Snow", "Mist", "IceShards", "FrostRing")) return;
            var root = Root("Bradaza_IceRainField_R01", center, duration, duration + 1.5f);
            Ground(root.transform, "FrozenGround", Vector3.up * .04f, radius * 2f, duration, Frost, .5f, false);
            Ground(root.transform, "FrostRing", Vector3.up * .065f, radius * 2f, .7f, Color.white, .75f, true);
            var snow = Particles(root.transform, "FallingSnow", "Snow", 1.4f, .14f, 0f, 36f,
                                 Color.white, true, 0, false, 72, .8f);
            snow.transform.localPosition = Vector3.up * 3.5f;
            Disc(snow, radius);
            VerticalVelocity(snow, -2.8f);
            var shards = Particles(root.transform, "FallingIceShards", "IceShards", 1.05f, .46f, 0f, 18f,
                                   Color.Lerp(Color.white, Frost, .45f), true, 0, false, 42, .92f);
            shards.transform.localPosition = Vector3.up * 3.15f;
            // The shard disc never shrinks below radius .8, even for small fields.
            Disc(shards, Mathf.Max(.8f, radius * .88f));
            VerticalVelocity(shards, -3.4f);
            var fog = Particles(root.transform, "LowFog", "Mist", 1.1f, radius * .7f, .12f, 7f,
                                Frost, true, 0, false, 12, .2f);
            fog.transform.localPosition = Vector3.up * .3f;
            Disc(fog, radius * .8f);
        }

        /// <summary>
        /// One-shot effect: the ground decal lasts 3 s inside a 3.3 s root lifetime, and two bursts
        /// throw crystals and snow outward at speeds scaled by radius.
        /// </summary>
        public static bool AbsoluteZero(Vector3 center, float radius, Color color)
        {
            if (!Ready("FrozenGround", "FrostRing", "IceBurst", "Snow", "Mist")) return false;
            var root = Root("Bradaza_AbsoluteZero_R01", center, -1f, 3.3f);
            Ground(root.transform, "FrozenGround", Vector3.up * .05f, radius * 2f, 3f, Frost, .75f, false);
            Ground(root.transform, "FrostRing", Vector3.up * .08f, radius * 2f, .7f, Color.white, 1f, true);
            Disc(Particles(root.transform, "CrystalWave", "IceBurst", .8f, 1.4f, radius * 1.3f, 0f,
                           Frost, true, 22, false, 26, .8f), .25f);
            Sphere(Particles(root.transform, "SnowBurst", "Snow", 1.2f, .15f, radius * 1.6f, 0f,
                             Color.white, true, 45, false, 48, .85f), .5f);
            return true;
        }

        /// <summary>
        /// Trail_ children stop emitting, are unparented with their world position kept, and are
        /// destroyed 1.4 s later, which is longer than the .6 s maximum trail lifetime. All other
        /// children go with the projectile.
        /// </summary>
        public static void RetireProjectile(GameObject projectile)
        {
            if (projectile == null) return;
            foreach (var ps in projectile.GetComponentsInChildren<ParticleSystem>())
            {
                if (!ps.name.StartsWith("Trail_", System.StringComparison.Ordinal)) continue;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                ps.transform.SetParent(null, true);
                Object.Destroy(ps.gameObject, 1.4f);
            }
            Object.Destroy(projectile);
        }
    }
}
