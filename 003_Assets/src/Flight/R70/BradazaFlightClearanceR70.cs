/*
 * Lifts a dragon hero's flight height above nearby tree crowns. A persistent component, created
 * once after the first scene loads, finds the tagged player every 0.5 seconds and each frame moves
 * the hero's private rest position toward three units above the highest crown, clamped to 11
 * through 20. The static helper collects MeshRenderers whose object or near ancestors have names
 * containing listed substrings. It rebuilds that list on a scene change or every 20 seconds, and
 * caches each flyer's answer for 0.35 seconds.
 */
using System.Collections.Generic;
using System.Reflection;
using Bradaza.Heroes.R31;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.Flight.R70
{
    /// <summary>
    /// Order 3100 runs this LateUpdate after components with a lower order, including the altitude
    /// component at 3000.
    /// </summary>
    [DefaultExecutionOrder(3100)]
    public sealed class BradazaDragonTreeClearanceR70 : MonoBehaviour
    {
        static readonly FieldInfo Rest = typeof(BradazaHeroPlayerR31).GetField("dragonRestLocalR33", BindingFlags.Instance | BindingFlags.NonPublic);
        float nextLookup;
        BradazaHeroPlayerR31 hero;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (FindAnyObjectByType<BradazaDragonTreeClearanceR70>() != null) return;
            GameObject go = new("Bradaza R70 - Ejderha Agac Ustu Ucus");
            DontDestroyOnLoad(go);
            go.AddComponent<BradazaDragonTreeClearanceR70>();
        }

        void LateUpdate()
        {
            if (Rest == null) return;
            if (hero == null || Time.unscaledTime >= nextLookup)
            {
                nextLookup = Time.unscaledTime + .5f;
                var player = GameObject.FindGameObjectWithTag("Player");
                hero = player != null ? player.GetComponent<BradazaHeroPlayerR31>() : null;
            }
            if (hero == null || hero.Card == null || hero.OwnsDragonCruiseR76209 || (hero.Card.id != "DRAGON_LORD" && hero.Card.id != "ICE_DRAGON") || hero.Actor == null || !hero.Actor.IsAlive || hero.Actor.VisualRoot == null || hero.CastingR31) return;
            var visual = hero.Actor.VisualRoot.GetComponentInChildren<BradazaDragonLordVisualR33>(true);
            if (visual == null || visual.ModelRoot == null) return;
            float top = BradazaFlightClearanceR70.CanopyTop(hero.transform);
            // Example: a crown top at 25 with the hero at y 10 gives 18; a top at 40 clamps to 20,
            // and no crowns at all gives 11.
            float target = float.IsNegativeInfinity(top) ? 11f : Mathf.Clamp(top - hero.transform.position.y + 3f, 11f, 20f);
            Vector3 value = (Vector3)Rest.GetValue(hero);
            // Moves at 9 units per scaled second, so the change halts while paused; going from 11
            // to 18 takes about 0.8 s.
            value.y = Mathf.MoveTowards(value.y, target, 9f * Time.deltaTime);
            Rest.SetValue(hero, value);
            visual.ModelRoot.localPosition = value;
        }
    }

    public static class BradazaFlightClearanceR70
    {
        static readonly List<Renderer> Crowns = new();
        /// <summary>
        /// Last result per flyer transform, with its expiry and the query parameters it was made
        /// with.
        /// </summary>
        static readonly Dictionary<Transform, Sample> Samples = new();
        static float nextCrownScan;
        static Scene cachedScene;

        struct Sample
        {
            public float next;
            public float top;
            public float radius;
            public bool allDirections;
        }

        /// <summary>
        /// SubsystemRegistration runs before scene load on entering play mode, so the static caches
        /// are emptied even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Crowns.Clear();
            Samples.Clear();
            nextCrownScan = 0f;
            cachedScene = default;
        }

        /// <summary>
        /// Forces a rebuild on the next CanopyTop call while keeping the cached scene.
        /// </summary>
        public static void InvalidateR76209()
        {
            Crowns.Clear();
            Samples.Clear();
            nextCrownScan = 0f;
        }

        public static float CanopyTop(Transform flyer, float radius = 20f, bool allDirections = false)
        {
            if (flyer == null) return float.NegativeInfinity;
            var scene = SceneManager.GetActiveScene();
            if (scene != cachedScene || Time.unscaledTime >= nextCrownScan)
            {
                cachedScene = scene;
                nextCrownScan = Time.unscaledTime + 20f;
                Crowns.Clear();
                foreach (var renderer in Object.FindObjectsByType<MeshRenderer>()) {
                    if (renderer != null && IsTree(renderer.transform)) Crowns.Add(renderer);
                }
                Samples.Clear();
            }
            // A cached top is reused only within 0.35 s and only for the same radius and direction
            // mode.
            if (Samples.TryGetValue(flyer, out var snapshot) && Time.unscaledTime < snapshot.next && Mathf.Approximately(snapshot.radius, radius) && snapshot.allDirections == allDirections)
                return snapshot.top;
            Vector3 origin = flyer.position;
            float best = float.NegativeInfinity;
            float radiusSq = radius * radius;
            foreach (var crown in Crowns)
            {
                // Disabled or inactive crowns and any renderer inside the flyer's own hierarchy
                // are ignored.
                if (crown == null || !crown.enabled || !crown.gameObject.activeInHierarchy || crown.transform.IsChildOf(flyer)) continue;
                var b = crown.bounds;
                Vector3 d = b.center - origin;
                d.y = 0f;
                // Distance is horizontal only, from the bounds center; the default radius 20
                // compares against 400.
                if (d.sqrMagnitude > radiusSq) continue;
                // Unless allDirections is set, crowns more than 5 units behind along the forward
                // axis are dropped; example: a crown 8 units straight behind gives -8 and is
                // skipped.
                if (!allDirections && Vector3.Dot(flyer.forward, d) < -5f) continue;
                best = Mathf.Max(best, b.max.y);
            }
            // NegativeInfinity, meaning no crown in range, is cached like any other result.
            Samples[flyer] = new Sample { next = Time.unscaledTime + .35f, top = best, radius = radius, allDirections = allDirections };
            return best;
        }

        static bool IsTree(Transform item)
        {
            // The item and at most three ancestors are tested for any listed substring, ignoring
            // case.
            for (int depth = 0; depth < 4 && item != null; depth++, item = item.parent) {
                string name = item.name;
                if (name.IndexOf("pine", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("tree", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("agac", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ağaç", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("crown", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}
