/*
 * Builds fire particle effects from code and controls how long they live, and supplies
 * attack-tempo and range numbers plus a shrinking ice visual for combatants. The static fire
 * helpers create a root GameObject, hang looping particle systems under it through one shared
 * builder, and leave cleanup to BradazaFxLifetime, BradazaFireOrbitR09, Object.Destroy or the
 * caller. The meteor component moves its body in Update, and its Impact must be called from
 * outside to spawn the hit effect. The tempo and tuning classes are pure functions over Combatant
 * values that floor every interval at 0.35 seconds.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Combat
{
    public static class BradazaFireFxR09
    {
        /// <summary>
        /// Start colour of the non-flame ember systems; flame systems use a pale fixed tint
        /// instead.
        /// </summary>
        static readonly Color Ember = new Color(1f, 0.36f, 0.045f);

        /// <summary>
        /// Returns null and creates nothing if the material lookup fails, so callers either ignore
        /// the result or null-check it. Lifetime is drawn from lifetime*0.65 to lifetime (0.65
        /// gives 0.4225 to 0.65 s) and size from size*0.5 to size.
        /// </summary>
        static ParticleSystem Particles(Transform parent, string label, string materialName, int maximum, float rate, float lifetime, float size, float radius, bool flames)
        {
            Material material = BradazaElementFx.GetMaterial(materialName);
            if (material == null) return null;
            GameObject child = new GameObject(label);
            // The child stays inactive until every module is set, and is activated only at the
            // end.
            child.SetActive(false);
            child.transform.SetParent(parent, false);
            ParticleSystem system = child.AddComponent<ParticleSystem>();
            var main = system.main;
            main.playOnAwake = false; main.loop = true; main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.65f, lifetime);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = flames ? new Color(1f, 0.86f, 0.65f, 0.8f) : Ember;
            // World simulation leaves particles already emitted where they spawned when the parent
            // moves, so moving effects leave a trail.
            main.maxParticles = maximum; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            var emission = system.emission; emission.rateOverTime = rate;
            var shape = system.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = radius;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            // Particles have no start speed and get all their motion here: flames rise at 0.7
            // units/s and embers at 1.2.
            velocity.y = new ParticleSystem.MinMaxCurve(flames ? 0.7f : 1.2f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
            var color = system.colorOverLifetime; color.enabled = true;
            Gradient gradient = new Gradient();
            // Colour keys are white, so the start colour is kept. Alpha fades in to full by 15% of
            // life and back to zero at death.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var sizeLifetime = system.sizeOverLifetime; sizeLifetime.enabled = true;
            // Each particle shrinks linearly to 15% of its start size over its life.
            sizeLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.15f));
            if (flames)
            {
                var sheet = system.textureSheetAnimation;
                // Flame particles run a 4x4 sheet, 16 frames, once across their lifetime.
                sheet.enabled = true; sheet.numTilesX = sheet.numTilesY = 4;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            }
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            child.SetActive(true);
            system.Play(false);
            return system;
        }

        /// <summary>
        /// Nothing here ever removes the looping effect. The caller owns the returned root, and it
        /// also goes when the target is destroyed.
        /// </summary>
        public static GameObject Burning(Transform target)
        {
            GameObject root = new GameObject("Burn_Status_R09");
            root.transform.SetParent(target, false);
            root.transform.localPosition = Vector3.up * 0.65f;
            Particles(root.transform, "Flames", "FireFlipbook", 16, 14f, 0.65f, 0.7f, 0.32f, true);
            Particles(root.transform, "Embers", "Glow", 10, 8f, 0.75f, 0.07f, 0.4f, false);
            return root;
        }

        /// <summary>
        /// Emission stops at duration, and the root is destroyed 0.35 s later so live flames can
        /// finish.
        /// </summary>
        public static void CastFlash(Transform staffTip, float duration)
        {
            if (staffTip == null) return;
            GameObject root = new GameObject("Fire_Staff_R09");
            root.transform.SetParent(staffTip, false);
            Particles(root.transform, "StaffFlames", "FireFlipbook", 9, 35f, 0.25f, 0.4f, 0.06f, true);
            root.AddComponent<BradazaFxLifetime>().Configure(duration, duration + 0.35f);
        }

        /// <summary>
        /// The root has no parent. Segments = ceil(distance) clamped to 2..12, so a 5.3-unit dash
        /// gives 6 systems at fractions i/5 along the line, raised 0.12. The minimum of 2 keeps
        /// segments-1 from being zero.
        /// </summary>
        public static void Dash(Vector3 start, Vector3 end, float duration)
        {
            GameObject root = new GameObject("Fire_Dash_R09");
            int segments = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(start, end)), 2, 12);
            for (int i = 0; i < segments; i++)
            {
                ParticleSystem system = Particles(root.transform, "Trail_" + i, "FireFlipbook", 12, 12f, 0.55f, 0.85f, 0.12f, true);
                if (system != null) system.transform.position = Vector3.Lerp(start, end, i / (float)(segments - 1)) + Vector3.up * 0.12f;
            }
            // Emission stops at duration, and everything is removed 0.8 s later.
            root.AddComponent<BradazaFxLifetime>().Configure(duration, duration + 0.8f);
        }

        /// <summary>
        /// Three orbit nodes each carry flames and embers. The orbit component circles them at 0.8
        /// of radius and stops emission at duration, and Destroy removes the root a second later,
        /// longer than any particle's 0.6 s lifetime.
        /// </summary>
        public static GameObject Vortex(Transform owner, float radius, float duration)
        {
            GameObject root = new GameObject("Fire_Vortex_R09");
            root.transform.SetParent(owner, false);
            Transform[] nodes = new Transform[3];
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject node = new GameObject("Orbit_" + i);
                node.transform.SetParent(root.transform, false); nodes[i] = node.transform;
                Particles(node.transform, "Flames", "FireFlipbook", 36, 48f, 0.6f, 1f, 0.18f, true);
                Particles(node.transform, "Embers", "Glow", 12, 16f, 0.5f, 0.09f, 0.2f, false);
            }
            root.AddComponent<BradazaFireOrbitR09>().Configure(nodes, radius * 0.8f, duration);
            Object.Destroy(root, duration + 1f);
            return root;
        }

        /// <summary>
        /// Flames and embers sit 0.8 above the owner. The lifetime component stops them at duration
        /// and removes the root 0.9 s later.
        /// </summary>
        public static GameObject Armor(Transform owner, float duration)
        {
            GameObject root = new GameObject("Fire_Armor_R09");
            root.transform.SetParent(owner, false); root.transform.localPosition = Vector3.up * 0.8f;
            Particles(root.transform, "ArmorFlames", "FireFlipbook", 24, 28f, 0.65f, 0.62f, 0.55f, true);
            Particles(root.transform, "ArmorEmbers", "Glow", 24, 20f, 0.8f, 0.09f, 0.65f, false);
            root.AddComponent<BradazaFxLifetime>().Configure(duration, duration + 0.9f);
            return root;
        }
    }

    /// <summary>
    /// Begin creates and returns the falling meteor, and Update moves it. Impact must be called by
    /// the caller; if it is not, the object is destroyed at fallDuration+2 seconds with no impact
    /// effect.
    /// </summary>
    public sealed class BradazaFireMeteorR09 : MonoBehaviour
    {
        GameObject meteor; LineRenderer ring; Material ringMaterial;
        Vector3 destination, start; float launchedAt, duration, radius;

        public static BradazaFireMeteorR09 Begin(Vector3 point, float effectRadius, float fallDuration)
        {
            GameObject root = new GameObject("Fire_Meteor_R09");
            BradazaFireMeteorR09 state = root.AddComponent<BradazaFireMeteorR09>();
            // Starts 15 units above the target and offset on x and z, so the fall comes in at a
            // slant.
            state.destination = point; state.radius = effectRadius; state.start = point + new Vector3(-2.2f, 15f, -1.4f);
            // Clamping to at least 0.1 keeps Update's division finite. The auto-destroy below uses
            // the unclamped fallDuration.
            state.duration = Mathf.Max(0.1f, fallDuration); state.launchedAt = Time.time;
            // If the prefab is missing, a generated projectile scaled 3.2 is used instead. With
            // the prefab, a smaller glowing core is nested inside it.
            GameObject prefab = Resources.Load<GameObject>("BradazaFireMageR09/Meteor");
            if (prefab != null)
            {
                state.meteor = Instantiate(prefab, root.transform);
                state.meteor.transform.localScale = Vector3.one * 3.5f;
                GameObject core = BradazaElementFx.CreateFireProjectile(new Color(1f, 0.45f, 0.05f));
                if (core != null) { core.transform.SetParent(state.meteor.transform, false); core.transform.localScale = Vector3.one * 0.65f; }
            }
            else
            {
                state.meteor = BradazaElementFx.CreateFireProjectile(new Color(1f, 0.45f, 0.05f));
                if (state.meteor != null) { state.meteor.transform.SetParent(root.transform, false); state.meteor.transform.localScale = Vector3.one * 3.2f; }
            }
            Material markerMaterial = Resources.Load<Material>("Targeting/LandingMarker");
            if (markerMaterial != null)
            {
                // The marker material is copied per meteor, and OnDestroy frees the copy. The ring
                // is 64 world-space points at effectRadius around the target, 0.08 above it, so it
                // stays put while the meteor moves.
                state.ringMaterial = new Material(markerMaterial); state.ring = root.AddComponent<LineRenderer>();
                state.ring.sharedMaterial = state.ringMaterial; state.ring.loop = true; state.ring.useWorldSpace = true;
                state.ring.positionCount = 64; state.ring.widthMultiplier = 0.08f;
                state.ring.shadowCastingMode = ShadowCastingMode.Off; state.ring.receiveShadows = false;
                state.ring.startColor = state.ring.endColor = new Color(1f, 0.45f, 0.08f, 0.9f);
                for (int i = 0; i < 64; i++)
                {
                    float angle = i * Mathf.PI * 2f / 64f;
                    state.ring.SetPosition(i, point + new Vector3(Mathf.Cos(angle) * effectRadius, 0.08f, Mathf.Sin(angle) * effectRadius));
                }
            }
            // Calling Update now puts the meteor at its start point before the first rendered
            // frame.
            state.Update();
            Destroy(root, fallDuration + 2f);
            return state;
        }

        void Update()
        {
            if (meteor == null) return;
            // Squaring progress makes the fall speed up: halfway through the time only 25% of the
            // path is covered. The meteor stops 0.25 above the destination.
            float progress = Mathf.Clamp01((Time.time - launchedAt) / duration);
            meteor.transform.position = Vector3.Lerp(start, destination + Vector3.up * 0.25f, progress * progress);
            // Spin grows with progress and reaches (200, 350, 70) degrees at landing.
            meteor.transform.rotation = Quaternion.Euler(200f * progress, 350f * progress, 70f * progress);
        }

        public void Impact()
        {
            // Uses the stored destination and radius. Destroying the root also removes the ring
            // and its copied material.
            BradazaElementFx.Impact(destination, new Color(1f, 0.45f, 0.05f), radius, false);
            Destroy(gameObject);
        }

        /// <summary>
        /// Frees only the per-instance copy, never the loaded asset.
        /// </summary>
        void OnDestroy() { if (ringMaterial != null) Destroy(ringMaterial); }
    }

    public sealed class BradazaFireOrbitR09 : MonoBehaviour
    {
        Transform[] nodes; float radius, endsAt; bool stopped;
        public void Configure(Transform[] points, float orbitRadius, float duration)
        {
            // Calling Update at once places the nodes before the first frame.
            nodes = points; radius = orbitRadius; endsAt = Time.time + duration; Update();
        }
        void Update()
        {
            if (nodes == null || stopped) return;
            // When time is up, emission stops on every child system once. The stopped flag skips
            // all later frames, so the nodes freeze in place while particles die out.
            if (Time.time >= endsAt)
            {
                foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
                    particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                stopped = true; return;
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                // Nodes turn at 7 rad/s and are spread evenly (120 degrees apart for three), with
                // heights stepped 0.5, 0.75, 1.0.
                float angle = Time.time * 7f + i * Mathf.PI * 2f / nodes.Length;
                nodes[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.5f + i * 0.25f, Mathf.Sin(angle) * radius);
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class BradazaFxLifetime : MonoBehaviour
    {
        /// <summary>
        /// The default of -1 disables stopping or removal, and a null target disables following.
        /// Without Configure the effect plays forever.
        /// </summary>
        public void Configure(float emitFor, float removeAfter, Transform target = null)
        {
            emissionDuration = emitFor; cleanupAfter = removeAfter;
            followTarget = target; follow = target != null;
        }
        float age, emissionDuration = -1f, cleanupAfter = -1f;
        bool started, stopped;
        Transform followTarget;
        bool follow;
        ParticleSystem[] systems;
        void LateUpdate()
        {
            if (follow)
            {
                // Once following is on, losing the target destroys the effect at once.
                if (followTarget == null) { Destroy(gameObject); return; }
                transform.position = followTarget.position;
            }
            if (!started)
            {
                // Systems are collected once, inactive ones included. Children added later are
                // neither played nor stopped.
                systems = GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem particles in systems) particles.Play(false);
                started = true;
            }
            // Age uses scaled deltaTime, so time scale stretches or pauses the countdown.
            age += Time.deltaTime;
            if (!stopped && emissionDuration >= 0f && age >= emissionDuration)
            {
                foreach (ParticleSystem particles in systems)
                    if (particles != null) particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                stopped = true;
            }
            // Removal does not wait for the stop step. If removeAfter is below emitFor, the object
            // goes while still emitting.
            if (cleanupAfter >= 0f && age >= cleanupAfter) Destroy(gameObject);
        }
    }

    public static class BradazaHeroBasicTempoR76215
    {
        public static bool TryBase(string id, bool ranged, out float seconds, out float contact)
        {
            // A "R31_" prefix is stripped by ordinal compare, so prefixed and bare ids share
            // entries. A null id matches no case and returns false.
            if (!string.IsNullOrEmpty(id) && id.StartsWith("R31_", System.StringComparison.Ordinal)) id = id.Substring(4);
            switch (id)
            {
                // Gorvakh only resolves when ranged. Otherwise break falls through to the failure
                // return.
                case "Gorvakh": if (ranged) { seconds = 1.9f; contact = 0.71929824f; return true; } break;
                case "Dorn": seconds = 1.033f; contact = 0.4191675f; return true;
                case "K09": case "K11": seconds = 1.533f; contact = 0.41291586f; return true;
                case "K10": case "K12": case "Eirwen": case "Azhar": seconds = 1.533f; contact = 0.25365853f; return true;
            }
            seconds = contact = 0f; return false;
        }

        public static bool TryResolve(Combatant actor, string id, bool ranged, out float interval, out float contactFraction)
        {
            float authored;
            if (!TryBase(id, ranged, out authored, out contactFraction)) { interval = 0f; return false; }
            // Ratio of current interval to stat cooldown; it falls back to 1 when stats are
            // missing or cooldown is at most 0.001. Example: 1.533 authored, interval 0.8,
            // cooldown 1.0, equipment 1.25 gives 1.533*0.8/1.25 ≈ 0.981. contactFraction passes
            // through unchanged.
            float actorRate = actor != null && actor.Stats != null && actor.Stats.AttackCooldown > 0.001f
                ? actor.AttackInterval / actor.Stats.AttackCooldown : 1f;
            float equipment = actor != null ? actor.MatchAttackRateR7617 : 1f;
            interval = Scale(authored, actorRate, equipment);
            return true;
        }

        public static float Scale(float authored, float modifier, float equipment)
        {
            // NaN, infinite, zero or negative factors count as 1. The result never drops below
            // 0.35: 1.033 with equipment 4 gives 0.258, raised to 0.35.
            if (float.IsNaN(modifier) || float.IsInfinity(modifier) || modifier <= 0f) modifier = 1f;
            if (float.IsNaN(equipment) || float.IsInfinity(equipment) || equipment <= 0f) equipment = 1f;
            return UnityEngine.Mathf.Max(0.35f, authored * modifier / equipment);
        }
    }

    public static class BradazaHeroCombatTuningR7616
    {
        public const float DwarfRate = 1.4f;
        public const float WeaponRate = 1.25f;
        public const float BasicRangeFactor = WeaponRate;
        public const float SkillRangeFactor = 1.3f;
        public const float ArcherRange = 28f;
        public const float MageRange = 24f;
        public const float HeroVision = 34f;

        /// <summary>
        /// Every method below returns its input unchanged when this gate is false.
        /// </summary>
        public static bool Active(Combatant actor)
        {
            return BradazaVisionRulesR762.Active && BradazaLocalPracticeR765.Contains(actor);
        }

        public static bool IsBow(string id)
        {
            // Exact string matches only; null returns false.
            return id == "K22" || id == "K23" || id == "K30";
        }

        public static float BasicInterval(Combatant actor, float seconds, bool ranged, bool bow, bool dwarf = false)
        {
            if (!Active(actor)) return seconds;
            // Dwarf wins even when ranged (1.4). Non-bow ranged gets 1, and melee or bow gets
            // 1.25. Example: bow, 1.533 s, rate 1 gives 1.2264, floored at 0.35.
            float factor = dwarf ? DwarfRate : ranged && !bow ? 1f : WeaponRate;
            return Mathf.Max(0.35f, seconds / (factor * actor.MatchAttackRateR7617));
        }

        public static float BasicRange(Combatant actor, float authored, bool ranged, bool bow)
        {
            if (!Active(actor) || !ranged || authored <= 0f) return authored;
            // Only positive ranged ranges change. They are scaled by 1.25 but never below 28 for
            // bows or 24 otherwise: 16 becomes 20, then 24.
            return Mathf.Max(authored * BasicRangeFactor, bow ? ArcherRange : MageRange);
        }

        public static float SkillRange(Combatant actor, float authored, bool extend, bool bow)
        {
            if (!Active(actor) || !extend || authored <= 0f) return authored;
            // Same pattern for skills: factor 1.3, with floors of 30 for bows and 26 otherwise.
            return Mathf.Max(authored * SkillRangeFactor, bow ? 30f : 26f);
        }

    }

    public sealed class BradazaIceFreezeVisualR07 : MonoBehaviour
    {
        Transform owner;
        Combatant target;
        float endTime, height;
        Vector3 size;

        public void Configure(Transform follow, float duration, float targetHeight)
        {
            // follow is dereferenced here, so it must be non-null. Base size is taken from the
            // current scale, so set the scale before Configure.
            owner = follow; target = follow.GetComponent<Combatant>();
            endTime = Time.time + duration; height = targetHeight; size = transform.localScale;
        }

        void LateUpdate()
        {
            // Removed when the owner is gone or inactive, its Combatant is dead, or time runs out.
            // Owners without a Combatant skip the alive check.
            if (owner == null || !owner.gameObject.activeInHierarchy ||
                (target != null && !target.IsAlive) || Time.time >= endTime)
            {
                Destroy(gameObject); return;
            }
            transform.position = owner.position + Vector3.up * height * 0.5f;
            transform.Rotate(Vector3.up, 55f * Time.deltaTime, Space.World);
            // Full size until the last 0.18 s, then shrinking to zero: with 0.09 s left the scale
            // is half.
            transform.localScale = size * Mathf.Clamp01((endTime - Time.time) / 0.18f);
        }
    }
}
