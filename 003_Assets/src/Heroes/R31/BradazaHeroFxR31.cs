/*
 * Static helpers Ring and Beam create line effects on new GameObjects, each with this component
 * attached. The component destroys its object once the lifetime runs out, where a negative life
 * means it never expires. For rings, it drapes the 64 points onto the ground under the object
 * whenever the transform moves. It also frees a fallback material it created itself.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    public sealed class BradazaHeroFxR31 : MonoBehaviour {
        /// <summary>
        /// A negative expires value means the effect never expires. The radius is used only by ring
        /// projection.
        /// </summary>
        private Material ownedMaterial; float expires = -1, radius;
        private LineRenderer ring;
        private void Update() {
            if (expires >= 0 && Time.time >= expires) { Destroy(gameObject); return; }
            // Projection runs only after the transform has moved. ProjectRing clears hasChanged so
            // the raycasts are not repeated each frame.
            if (ring != null && transform.hasChanged) ProjectRing();
        }
        private void ProjectRing() {
            // The 64 samples must match the positionCount set in Ring.
            for (int i = 0; i < 64; ++i) {
                float a = i * Mathf.PI * 2f / 64f; var p = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                var origin = transform.position + p; float best = float.PositiveInfinity;
                // Each point casts 24 units down from 12 above, on all layers, ignoring triggers.
                // The nearest hit not belonging to a Combatant sets the point's local height to
                // .07 above that ground. With no such hit, y stays 0.
                var hits = Physics.RaycastAll(new Ray(origin + Vector3.up * 12f, Vector3.down),
                                              24f, ~0, QueryTriggerInteraction.Ignore);
                foreach (var h in hits) {
                    // Colliders of combatants are skipped so the ring rests on terrain, not on
                    // units standing in it.
                    if (h.collider.GetComponentInParent<Combatant>() != null || h.distance >= best) continue;
                    best = h.distance; p.y = h.point.y + .07f - transform.position.y;
                }
                ring.SetPosition(i, p);
            }
            transform.hasChanged = false;
        }
        private void OnDestroy() { if (ownedMaterial != null) Destroy(ownedMaterial); }
        private static LineRenderer Line(GameObject go, Color color, float life) {
            // For example, life 1.5 created at time 10 is destroyed on the first Update at or
            // after 11.5.
            var fx = go.AddComponent<BradazaHeroFxR31>(); fx.expires = life < 0 ? -1 : Time.time + life;
            // Local space makes the positions offsets from the transform, so moving the object
            // moves the whole line.
            var line = go.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.widthMultiplier = .055f;
            var material = Resources.Load<Material>("BradazaHeroesR31/EffectMaterial");
            if (material != null) line.sharedMaterial = material;
            else {
                var shader = Shader.Find("Sprites/Default");
                // Only this fallback material is owned and destroyed in OnDestroy. The loaded
                // resource material is shared and left alone.
                if (shader != null) { fx.ownedMaterial = new Material(shader); line.sharedMaterial = fx.ownedMaterial; }
            }
            line.startColor = line.endColor = color; line.numCornerVertices = 2; line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }
        public static GameObject Ring(Vector3 center, float radius, Color color, float life = -1f) {
            var go = new GameObject("R31 Alan"){transform={position=center+Vector3.up*.07f}};
            var line = Line(go, color, life); line.loop = true; line.positionCount = 64;
            var fx = go.GetComponent<BradazaHeroFxR31>(); fx.radius = radius; fx.ring = line; fx.ProjectRing();
            return go;
        }
        public static void Beam(Vector3 a, Vector3 b, Color color, float life) {
            var line = Line(new GameObject("R31 Atış"){transform={position=a}}, color, life);
            // The line starts at the object's position a, so its end is stored as the local offset
            // b minus a.
            line.positionCount = 2; line.SetPosition(0, Vector3.zero); line.SetPosition(1, b - a);
        }
        /// <summary>
        /// Only a LineRenderer on fx itself is recolored. Nothing happens if there is none.
        /// </summary>
        public static void Colorize(GameObject fx, Color color) {
            var line = fx.GetComponent<LineRenderer>();
            if (line != null) line.startColor = line.endColor = color;
        }
    }
}
