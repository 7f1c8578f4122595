/*
 * Draws a temporary ice-encasement effect on a rooted combatant from meshes and materials built
 * out of a JSON model resource. The first Show call runs Load, which checks the model, shader and
 * textures and fills static part caches; any failure logs one warning and leaves the cache empty,
 * so later calls return false without retrying. Show keeps one effect per combatant key in a
 * static dictionary, extending an existing one rather than stacking, and scales it to the victim's
 * height. Each effect follows its target in LateUpdate until a stop condition destroys it, and
 * OnDestroy drops its dictionary entry.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaSourceIceStunR317 : MonoBehaviour
    {
        public const string ResourceRoot = "BradazaSourceIceStunR317/";
        /// <summary>
        /// Shared mesh and material pairs, one per model part in model order; left empty when
        /// loading fails.
        /// </summary>
        static readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Live effects keyed by the victim's object key, so a repeated Show on the same victim
        /// finds and reuses the entry.
        /// </summary>
        static readonly Dictionary<int, BradazaSourceIceStunR317> active = new Dictionary<int, BradazaSourceIceStunR317>();
        /// <summary>
        /// loaded blocks any retry after the first Load attempt, whether it succeeded or not;
        /// warned limits Missing to a single log.
        /// </summary>
        static bool loaded, warned;
        /// <summary>
        /// Height of the authored model, used as the divisor when scaling the effect to a victim.
        /// </summary>
        static float sourceHeight;
        readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        MaterialPropertyBlock properties;
        int sourceTime;
        Combatant target;
        GameObject visual;
        /// <summary>
        /// Key under which this effect was registered, kept so OnDestroy can remove only its own
        /// entry.
        /// </summary>
        int identity;
        float endsAt, startedAt;

        void Awake() { InitializeProperties(); }

        /// <summary>
        /// Idempotent, so the extra call from Follow does not reallocate the block.
        /// </summary>
        void InitializeProperties()
        {
            if (properties != null) return;
            properties = new MaterialPropertyBlock();
            sourceTime = Shader.PropertyToID("_SourceTime");
        }
        /// <summary>
        /// Runs at play start, destroying leftover effects and cached meshes and materials and
        /// resetting the flags so the next Show loads afresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            // Loops over a copy of the values so the loop does not depend on when OnDestroy
            // removes entries.
            foreach (var effect in new List<BradazaSourceIceStunR317>(active.Values)) if (effect != null) Destroy(effect.gameObject);
            active.Clear();
            foreach (var part in parts)
            {
                if (part.mesh != null) Destroy(part.mesh);
                if (part.material != null) Destroy(part.material);
            }
            parts.Clear();
            loaded = warned = false;
            sourceHeight = 0f;
        }
        static bool Load()
        {
            // Later calls return the cached outcome: true only if parts were built.
            if (loaded) return parts.Count > 0;
            // Set before any check so a failed attempt is also remembered.
            loaded = true;
            TextAsset asset = Resources.Load<TextAsset>(ResourceRoot + "IceStunModel");
            Shader shader = Resources.Load<Shader>(ResourceRoot + "SourceIceStun");
            if (asset == null || shader == null || !shader.isSupported) return Missing();
            BradazaIceStunModelR317 model;
            try { model = JsonUtility.FromJson<BradazaIceStunModelR317>(asset.text); }
            catch (System.ArgumentException) { return Missing(); }
            // sourceHeight must be positive because Show divides by it.
            if (model == null || model.format != 317 || model.sourceHeight <= 0 || model.parts == null || model.parts.Length == 0) return Missing();
            var textures = new List<Texture2D>();
            foreach (BradazaIceStunPartR317 part in model.parts)
            {
                // Each part needs flat xyz floats, two uv floats per vertex, whole triangles, an
                // RGBA colour and two-value scale and speed; for example 12 vertex floats mean 4
                // vertices and need 8 uv floats. One bad part rejects the whole model before any
                // mesh exists.
                if (part.vertices == null || part.vertices.Length == 0 || part.vertices.Length % 3 != 0 ||
                    part.uv == null || part.uv.Length != part.vertices.Length / 3 * 2 ||
                    part.triangles == null || part.triangles.Length == 0 || part.triangles.Length % 3 != 0 ||
                    part.color == null || part.color.Length != 4 || part.uvScale == null || part.uvScale.Length != 2 || part.uvSpeed == null || part.uvSpeed.Length != 2)
                    return Missing();
                // Every triangle index must lie in the range from 0 to vertex count minus 1.
                foreach (int index in part.triangles)
                    if (index < 0 || index >= part.vertices.Length / 3) return Missing();
                // Textures are fetched in this checking pass so a missing one fails before
                // anything is allocated; the list indices match model.parts.
                Texture2D texture = Resources.Load<Texture2D>(ResourceRoot + "Textures/" + part.texture);
                if (texture == null) return Missing();
                textures.Add(texture);
            }
            // Stored only after every part has passed its checks.
            sourceHeight = model.sourceHeight;
            for (int index = 0; index < model.parts.Length; index++)
            {
                BradazaIceStunPartR317 item = model.parts[index];
                var vertices = new Vector3[item.vertices.Length / 3];
                var uv = new Vector2[vertices.Length];
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    vertices[vertex] = new Vector3(item.vertices[vertex * 3], item.vertices[vertex * 3 + 1], item.vertices[vertex * 3 + 2]);
                    uv[vertex] = new Vector2(item.uv[vertex * 2], item.uv[vertex * 2 + 1]);
                }
                // DontSave keeps these runtime meshes out of saved scenes; ResetCache destroys
                // them.
                var mesh = new Mesh { name = "EXIceStun_" + index, hideFlags = HideFlags.DontSave, vertices = vertices, uv = uv, triangles = item.triangles };
                mesh.RecalculateBounds();
                var material = new Material(shader) { name = "EXIceStun_" + item.texture, hideFlags = HideFlags.DontSave, mainTexture = textures[index] };
                material.SetColor("_Tint", new Color(item.color[0], item.color[1], item.color[2], item.color[3]));
                // Packs uv scale into xy and uv speed into zw of one vector.
                material.SetVector("_UvScaleSpeed", new Vector4(item.uvScale[0], item.uvScale[1], item.uvSpeed[0], item.uvSpeed[1]));
                parts.Add(new Part { mesh = mesh, material = material });
            }
            return true;
        }
        static bool Missing()
        {
            if (!warned) { warned = true; Debug.LogWarning("[BRADAZA R31.7] Kaynak buz efekti yüklenemedi. R31.7 Assets klasörünü tam kopyala; mevcut sabitleme işareti kullanılacak."); }
            return false;
        }
        /// <summary>
        /// Returns false without creating anything when the victim is missing, dead, inactive or
        /// not rooted, when seconds is not positive, or when resources failed to load.
        /// </summary>
        public static bool Show(Combatant victim, float seconds)
        {
            if (victim == null || !victim.IsAlive || !victim.gameObject.activeInHierarchy || !victim.IsRooted || seconds <= 0f || !Load()) return false;
            int key = victim.BradazaObjectKeyR3845();
            if (active.TryGetValue(key, out BradazaSourceIceStunR317 existing) && existing != null)
            {
                // With the same visual root the end time becomes the later of the two, so a
                // shorter reapplication never cuts the effect short. A changed visual destroys the
                // old effect and builds a new one.
                if (existing.visual == victim.VisualRoot) { existing.endsAt = Mathf.Max(existing.endsAt, Time.time + seconds); return true; }
                Destroy(existing.gameObject);
            }
            var root = new GameObject("Bradaza_Source_Ice_Stun_R317");
            var effect = root.AddComponent<BradazaSourceIceStunR317>();
            effect.target = victim; effect.visual = victim.VisualRoot; effect.identity = key; effect.startedAt = Time.time; effect.endsAt = Time.time + seconds;
            // Fallback used when there is no CharacterController and no enabled mesh or skinned
            // renderer.
            float height = 1.8f;
            CharacterController controller = victim.GetComponent<CharacterController>();
            // Controller height times absolute world y scale, for example 2 × 0.9 gives 1.8.
            if (controller != null) height = controller.height * Mathf.Abs(victim.transform.lossyScale.y);
            else if (victim.VisualRoot != null)
            {
                var renderers = victim.VisualRoot.GetComponentsInChildren<Renderer>();
                bool found = false; Bounds bounds = default;
                foreach (Renderer renderer in renderers)
                {
                    if (!renderer.enabled) continue;
                    if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
                    if (!found) { bounds = renderer.bounds; found = true; }
                    else bounds.Encapsulate(renderer.bounds);
                }
                if (found) height = bounds.size.y;
            }
            // Height is clamped to 0.4–12 and divided by the model height; a 3.6 victim with
            // sourceHeight 1.8 gets scale 2.
            root.transform.localScale = Vector3.one * (Mathf.Clamp(height, .4f, 12f) / sourceHeight);
            // Children share the cached mesh and material; per-effect time differences go through
            // the property block instead.
            foreach (Part part in parts)
            {
                var item = new GameObject(part.mesh.name);
                item.transform.SetParent(root.transform, false);
                item.AddComponent<MeshFilter>().sharedMesh = part.mesh;
                var renderer = item.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = part.material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                effect.renderers.Add(renderer);
            }
            // Registered and positioned before returning so the first rendered frame is already on
            // the target.
            active[key] = effect;
            effect.Follow();
            return true;
        }
        void LateUpdate()
        {
            // Repeats Show's conditions and also ends the effect when the visual root is replaced
            // or deactivated, or the time is up.
            if (target == null || !target.IsAlive || !target.gameObject.activeInHierarchy || !target.IsRooted ||
                (visual != null && !visual.activeInHierarchy) || target.VisualRoot != visual || Time.time >= endsAt)
            { Destroy(gameObject); return; }
            Follow();
        }
        void Follow()
        {
            InitializeProperties();
            // Lifted 0.02 above the target and turned by yaw only, so the effect stays upright.
            transform.position = target.transform.position + Vector3.up * .02f;
            transform.rotation = Quaternion.Euler(0f, target.transform.eulerAngles.y, 0f);
            // Seconds since start, never negative, written through one block to every part
            // renderer.
            properties.SetFloat(sourceTime, Mathf.Max(0f, Time.time - startedAt));
            foreach (MeshRenderer item in renderers) item.SetPropertyBlock(properties);
        }
        void OnDestroy()
        {
            // Removes the entry only if it still points here, so a replacement that Show
            // registered for the same key survives the old effect's destruction.
            if (active.TryGetValue(identity, out BradazaSourceIceStunR317 existing) && existing == this) active.Remove(identity);
        }
        sealed class Part { public Mesh mesh; public Material material; }
    }
}
