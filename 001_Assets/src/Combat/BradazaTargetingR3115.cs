/*
 * Resolves which combatant a screen point selects and whether one combatant can attack another.
 * Pick walks a distance-sorted raycast and returns the nearest visible combatant found before any
 * solid collider that is not a camera occluder. Failing that, it tests expanded renderer bounds,
 * then a thin sphere cast, both limited to that blocking distance. Visibility always defers to the
 * vision rules first, then adds liveness, active-state and hidden-team checks. CanHit chains
 * visibility, enmity, body-edge range and line of sight, stopping at the first failure with a
 * player-facing reason.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat
{
    public static class BradazaTargetingR3115
    {
        /// <summary>
        /// An actor flagged by IsHiddenR29 still counts for a viewer on its own team, while a null
        /// viewer never sees a hidden actor.
        /// </summary>
        public static bool VisibleActor(Combatant actor, Combatant viewer) { if (!BradazaVisionRulesR762.CanSeeActor(actor, viewer)) return false; return actor != null && actor.IsAlive && actor.gameObject.activeInHierarchy && (!actor.IsHiddenR29 || viewer != null && actor.CharacterTeamR29 == viewer.CharacterTeamR29); }
        public static bool Enemy(Combatant viewer, Combatant actor) { return VisibleActor(actor, viewer) && Combatant.AreEnemiesR29(viewer, actor); }
        /// <summary>
        /// The default mask excludes only layer 2, Unity's Ignore Raycast layer. Returns null when
        /// there is no main camera or the point lies outside its pixel rect.
        /// </summary>
        public static Combatant Pick(Vector2 point, Combatant viewer, int layers = ~(1 << 2))
        {
            var c = Camera.main; if (c == null || !c.pixelRect.Contains(point)) return null;
            var ray = c.ScreenPointToRay(point); var occluder = c.GetComponent<IBradazaCameraOcclusionR3115>();
            // RaycastAll returns hits in no guaranteed order, so they are sorted here because the
            // loop below relies on nearest-first.
            var hits = Physics.RaycastAll(ray, 400f, layers, QueryTriggerInteraction.Collide); Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // 400 is both the ray length and the blocking distance used when nothing solid is hit.
            float wall = 400f;
            // Camera occluders are skipped; any other solid collider ends the ray.
            foreach (var h in hits) { if (h.collider == null) continue; var a = h.collider.GetComponentInParent<Combatant>(); if (a == viewer && viewer != null) continue; if (a != null) { if (VisibleActor(a, viewer)) return a; continue; } if (!h.collider.isTrigger && (occluder == null || !occluder.IsCameraOccluderR3115(h.collider))) { wall = h.distance; break; } }
            // Renderer bounds catch clicks on visible meshes whose colliders the ray missed, while
            // still stopping at the wall.
            var visual = PickVisualBodyR3118(ray, viewer, wall); if (visual != null) return visual;
            // The 0.22 radius sphere cast forgives near-misses, and any hit beyond the wall is
            // dropped again.
            var spheres = Physics.SphereCastAll(ray, 0.22f, wall, layers, QueryTriggerInteraction.Collide); Array.Sort(spheres, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in spheres) { if (h.collider == null || h.distance > wall) continue; var a = h.collider.GetComponentInParent<Combatant>(); if (a != viewer && VisibleActor(a, viewer)) return a; }
            return null;
        }

        /// <summary>
        /// Caches one actor's visual root and its renderers, so GetComponentsInChildren reruns only
        /// when the root changes.
        /// </summary>
        private sealed class VisualBody { public Combatant actor; public GameObject root; public Renderer[] renderers; }
        private static VisualBody[] visualBodies = Array.Empty<VisualBody>();
        private static float nextVisualScan;
        /// <summary>
        /// Clears the static cache at subsystem registration, so nothing carries over between play
        /// sessions when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetVisualPickR3118() { visualBodies = Array.Empty<VisualBody>(); nextVisualScan = 0f; }
        // İşareti visual renderer bounds'ta okuyalım.
        private static Combatant PickVisualBodyR3118(Ray ray, Combatant viewer, float blocker)
        {
            // Rescans every combatant at most once per 0.5 s of unscaled time. Rebuilding the
            // array drops the cached renderers, which are then fetched again on first use.
            if (Time.unscaledTime >= nextVisualScan) { nextVisualScan = Time.unscaledTime + .5f; var actors = UnityEngine.Object.FindObjectsByType<Combatant>(); visualBodies = new VisualBody[actors.Length]; for (int i = 0; i < actors.Length; i++) visualBodies[i] = new VisualBody { actor = actors[i] }; }
            // The 0.025 margin lets a body sitting just at the wall still win.
            Combatant best = null; float bestDistance = blocker + .025f;
            foreach (var item in visualBodies)
            {
                var actor = item.actor; if (actor == viewer || !VisibleActor(actor, viewer)) continue;
                var root = actor.VisualRoot != null ? actor.VisualRoot : actor.gameObject;
                if (item.root != root || item.renderers == null) { item.root = root; item.renderers = root.GetComponentsInChildren<Renderer>(true); }
                // Only mesh and skinned mesh renderers count, and objects carrying a TextMesh are
                // skipped. The nearest bounds entry across all actors wins: for example, entering
                // one actor's bounds at 5.1 beats another's at 6.0.
                foreach (var renderer in item.renderers) { if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue; if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer) || renderer.GetComponent<TextMesh>() != null) continue; var bounds = renderer.bounds; bounds.Expand(.12f); if (bounds.IntersectRay(ray, out float distance) && distance >= 0f && distance < bestDistance) { bestDistance = distance; best = actor; } }
            }
            return best;
        }
        /// <summary>
        /// Adds a Targetable when one is missing, so a non-null actor always gets a non-null
        /// result.
        /// </summary>
        public static Targetable Selectable(Combatant actor) { if (actor == null) return null; var result = actor.GetComponent<Targetable>(); if (result == null) result = actor.gameObject.AddComponent<Targetable>(); return result; }
        /// <summary>
        /// An ICombatBodyRadius component takes priority and is clamped at zero. Otherwise the
        /// CharacterController radius is scaled by the larger horizontal scale magnitude: radius
        /// 0.5 with scale (2,1,-3) gives 1.5. With neither component the result is 0.
        /// </summary>
        public static float BodyRadius(Combatant actor) { if (actor == null) return 0f; if (actor.GetComponent<ICombatBodyRadius>() is ICombatBodyRadius body) return Mathf.Max(0f, body.CombatBodyRadius); var cc = actor.GetComponent<CharacterController>(); if (cc == null) return 0f; var scale = actor.transform.lossyScale; return cc.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)); }
        /// <summary>
        /// Horizontal distance from origin to the body's edge, never negative: centers 4 apart with
        /// a radius of 1.5 give 2.5.
        /// </summary>
        public static float DistanceToBody(Vector3 origin, Combatant actor) { if (actor == null) return float.PositiveInfinity; var d = actor.transform.position - origin; d.y = 0f; return Mathf.Max(0f, d.magnitude - BodyRadius(actor)); }
        /// <summary>
        /// Combatants never block; any other non-trigger collider does. Aim points closer than 0.01
        /// apart count as in sight.
        /// </summary>
        public static bool LineOfSight(Combatant source, Combatant target) { if (source == null || target == null) return false; var delta = target.AimPoint - source.AimPoint; if (delta.sqrMagnitude < .0001f) return true; foreach (var hit in Physics.RaycastAll(source.AimPoint, delta.normalized, delta.magnitude, ~(1 << 2), QueryTriggerInteraction.Ignore)) { if (hit.collider == null) continue; if (hit.collider.GetComponentInParent<Combatant>() != null) continue; return false; } return true; }
        public static bool CanHit(Combatant source, Combatant target, float range, out string reason)
        {
            if (target == null) { reason = "İmleci düşmanın gövdesine getir ve sol tıkla."; return false; }
            if (!VisibleActor(target, source)) { reason = "Bu hedef artık seçilemiyor."; return false; }
            if (!Combatant.AreEnemiesR29(source, target)) { reason = "Bu karakter düşman değil."; return false; }
            // The 0.02 tolerance means a range of 3 still accepts an edge distance of 3.02.
            if (DistanceToBody(source.transform.position, target) > range + .02f) { reason = "Hedef menzil dışında."; return false; }
            if (!LineOfSight(source, target)) { reason = "Hedefle aranda engel var."; return false; }
            reason = string.Empty; return true;
        }
    }
}
