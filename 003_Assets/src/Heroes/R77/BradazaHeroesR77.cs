/*
 * Builds and runs the Valenor hero's ground effects. The whirlwind component turns a native FX
 * model into meshes scaled to a world radius, starts a dust effect, then spins and grows/shrinks
 * itself each frame until its duration ends or its owner dies, freeing its meshes on destroy. The
 * static helpers check that a ground target lies on the active map, spawn that whirlwind, create a
 * short-lived vision source with a ring marker, and nudge small ground targets relative to a
 * center point through the knockback system.
 */
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Heroes.R31;
using Bradaza.Moba.R76;
using UnityEngine;

namespace Bradaza.Heroes.R77
{
    /// <summary>
    /// Valenor whirlwind: the source model is scaled to the world radius, spun and opened/closed
    /// over its duration, together with the native dust effect.
    /// </summary>
    public sealed class BradazaValenorWhirlwindR77 : MonoBehaviour
    {
        /// <summary>
        /// Radius of the source model in its own units; vertices are multiplied by worldRadius /
        /// 37, so a world radius of 4 gives a scale of about 0.108.
        /// </summary>
        private const float SourceRadius = 37f;
        private BradazaNativeFxPlayerR316 dust;
        private Combatant owner;
        private float born;
        private float duration;
        private Vector3 fullScale;
        private readonly List<Mesh> meshes = new List<Mesh>();

        public void Begin(Combatant caster, Vector3 point, float worldRadius, float seconds)
        {
            // Begin must run before the first Update, since Update destroys the object when owner
            // is still null.
            owner = caster;
            born = Time.time;
            // A floor of 0.5 seconds keeps the open and close ramps from collapsing on very short
            // casts.
            duration = Mathf.Max(0.5f, seconds);
            transform.position = point + Vector3.up * 0.05f;
            transform.rotation = Quaternion.identity;
            BuildSourceModel(Mathf.Max(1f, worldRadius));
            fullScale = Vector3.one;
            // Starts almost invisible; Update then grows the scale from this floor of 0.04.
            transform.localScale = Vector3.one * 0.04f;
            // The dust is kept in a field so OnDestroy can cancel it if the whirlwind ends early.
            dust = BradazaNativeFxR316.Begin("npc:K18_3", caster, null, point, worldRadius, duration, duration);
            dust?.Release(true);
        }

        private void BuildSourceModel(float worldRadius)
        {
            BradazaFxModelR316 model = BradazaNativeFxR316.Model("exwhirlwind");
            // With no model or parts, no meshes are built and only the dust and timing remain.
            if (model?.parts == null) return;
            float scale = worldRadius / SourceRadius;
            foreach (BradazaFxPartR316 part in model.parts)
            {
                // Parts missing vertex, UV or triangle data, or whose material cannot be made, are
                // skipped rather than failing the whole model.
                if (part?.vertices == null || part.uv == null || part.triangles == null) continue;
                Material material = BradazaNativeFxR316.Material(part.texture, part.mode);
                if (material == null) continue;
                // Vertices arrive as flat x,y,z triples and UVs as u,v pairs, so both are indexed
                // from the same vertex count.
                int count = part.vertices.Length / 3;
                Vector3[] vertices = new Vector3[count];
                Vector2[] uv = new Vector2[count];
                Color[] colors = new Color[count];
                for (int i = 0; i < count; i++)
                {
                    vertices[i] = new Vector3(part.vertices[i * 3], part.vertices[i * 3 + 1], part.vertices[i * 3 + 2]) * scale;
                    uv[i] = new Vector2(part.uv[i * 2], part.uv[i * 2 + 1]);
                    colors[i] = Color.white;
                }
                Mesh mesh = new Mesh { name = "R77_Source_ExWhirlwind" };
                mesh.vertices = vertices;
                mesh.uv = uv;
                mesh.colors = colors;
                mesh.triangles = part.triangles;
                // Bounds are recomputed after scaling so culling matches the resized mesh.
                mesh.RecalculateBounds();
                // Meshes are tracked so they can be destroyed along with the effect.
                meshes.Add(mesh);
                GameObject child = new GameObject("Kaynak Kasirga Govdesi");
                child.transform.SetParent(transform, false);
                MeshFilter filter = child.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                MeshRenderer rendererComponent = child.AddComponent<MeshRenderer>();
                rendererComponent.sharedMaterial = material;
                rendererComponent.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rendererComponent.receiveShadows = false;
            }
        }

        private void Update()
        {
            // The effect dies with its caster, whether the caster is destroyed, dead or
            // deactivated.
            if (owner == null || !owner.IsAlive || !owner.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }
            float age = Time.time - born;
            if (age >= duration)
            {
                Destroy(gameObject);
                return;
            }
            transform.Rotate(0f, 145f * Time.deltaTime, 0f, Space.World);
            // Opens over the first 0.35 s and closes over the last 0.45 s; with duration 4, age
            // 0.175 gives open 0.5, and age 3.775 gives close 0.5. Taking the smaller value,
            // floored at 0.04, lets whichever ramp is active win.
            float open = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.35f));
            float close = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((duration - age) / 0.45f));
            transform.localScale = fullScale * Mathf.Max(0.04f, Mathf.Min(open, close));
        }

        private void OnDestroy()
        {
            if (dust != null) dust.Cancel();
            // Meshes made at runtime are not freed with the GameObject, so each is destroyed here.
            foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
            meshes.Clear();
        }
    }

    public static class BradazaValenorSkillsR77
    {
        public const float WhirlwindRange = 14f;
        public const float WhirlwindRadius = 4f;
        public const float WhirlwindDuration = 4f;
        public const int WhirlwindPulses = 4;
        public const float WhirlwindPulseFactor = 0.35f;
        public const float FarsightRadius = 8f;
        public const float FarsightDuration = 6f;

        /// <summary>
        /// Only slot 2 of card K18 is treated as a global ground-targeted skill.
        /// </summary>
        public static bool IsGlobalGroundTarget(string cardId, int slot) => cardId == "K18" && slot == 2;

        public static bool ValidMapPoint(Transform caster, Vector3 point, out string reason)
        {
            BradazaMobaMapR76 map = Object.FindAnyObjectByType<BradazaMobaMapR76>();
            if (map == null) { reason = "Aktif 4v4 haritasi bulunamadi."; return false; }
            if (!map.Contains(point, -0.35f)) { reason = "Secilen alan harita sinirinin disinda."; return false; }
            // Casts down from 30 m above the point and requires the hit to land inside the map
            // too, so points over gaps or off-map geometry are rejected.
            if (caster == null || !BradazaHeroWorldR31.Ground(new Ray(point + Vector3.up * 30f, Vector3.down), caster, out RaycastHit hit) || !map.Contains(hit.point, -0.35f))
            {
                reason = "Secilen noktada gecerli harita zemini yok."; return false;
            }
            reason = null;
            return true;
        }

        public static GameObject PlayWhirlwind(Combatant owner, Vector3 point, float duration = WhirlwindDuration, float radius = WhirlwindRadius, string ownerLabel = "Valenor")
        {
            if (owner == null) return null;
            GameObject holder = new GameObject("R77 " + ownerLabel + " Kaynak Kasirgasi");
            BradazaValenorWhirlwindR77 controller = holder.AddComponent<BradazaValenorWhirlwindR77>();
            controller.Begin(owner, point, radius, duration);
            return holder;
        }

        public static GameObject CreateFarsight(Combatant owner, Vector3 point, float radius = FarsightRadius, float duration = FarsightDuration)
        {
            if (owner == null) return null;
            // Raised slightly above the point; the holder removes itself after the duration, never
            // sooner than 0.1 s.
            GameObject holder = new GameObject("R77 Valenor Uzagi Gorme") { transform = { position = point + Vector3.up * 0.08f } };
            BradazaMobaVisionSourceR762 vision = holder.AddComponent<BradazaMobaVisionSourceR762>();
            // With useActorTeam off, vision is granted to the team read from the owner when this
            // runs.
            vision.owner = owner; vision.useActorTeam = false; vision.team = owner.CharacterTeamR29;
            vision.radius = radius; vision.ignoresBlockers = true;
            BradazaHeroFxR31.Ring(point, radius, new Color(0.25f, 0.95f, 0.88f, 0.78f), duration);
            Object.Destroy(holder, Mathf.Max(0.1f, duration));
            return holder;
        }

        public static void Pull(Combatant target, Vector3 center, float metres)
        {
            if (!BradazaImpactR40.SmallGroundTarget(target)) return;
            Vector3 direction = target.transform.position - center; direction.y = 0f;
            // A target standing on the center has no usable horizontal direction, so its facing is
            // used instead.
            if (direction.sqrMagnitude < .01f) direction = target.transform.forward;
            // The kick origin is placed 2 m beyond the target on the side away from the center.
            Vector3 kickOrigin = target.transform.position + direction.normalized * 2f;
            // The strength is clamped to 0.3–1.2 metres whatever the caller asks for.
            BradazaSourceKnockbackR316.Kick(target, kickOrigin, Mathf.Clamp(metres, .3f, 1.2f));
        }
    }
}
