/*
 * Swaps each material under a root for a copy built on a palette shader loaded from Resources, and
 * puts the originals back when the component is destroyed. Copies are cached per source material,
 * split by whether they read vertex colour, and a reverse map from each copy to its source also
 * marks materials that were already swapped. Attach rewrites renderer materials directly, while
 * Native also hands a resolver callback to a native FX player. Variant builds each copy from the
 * source's albedo texture, tint and blend, depth and cull state. A separate static roster class
 * passes five dragon hero cards from the hero catalog to every loaded HeroRosterController when a
 * scene loads and when a roster prepares its selection.
 */
using System.Collections.Generic;
using Bradaza.Characters.R27;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31
{
    [DisallowMultipleComponent]
    public sealed class BradazaIceDragonFxR754 : MonoBehaviour
    {
        private const string ShaderResource = "BradazaIceDragonR754/SourceFrost";
        private Shader paletteShader;
        /// <summary>
        /// Makes sure the missing-shader error is logged at most once per component.
        /// </summary>
        private bool reportedShader;
        private readonly Dictionary<Material, Material> vertexVariants = new Dictionary<Material, Material>();
        private readonly Dictionary<Material, Material> plainVariants = new Dictionary<Material, Material>();
        /// <summary>
        /// Keys are created copies and values are their sources; Materials and Variant skip any key
        /// so a copy is never copied again, and OnDestroy uses it to restore and destroy.
        /// </summary>
        private readonly Dictionary<Material, Material> originals = new Dictionary<Material, Material>();
        /// <summary>
        /// Only renderers whose material array was actually rewritten are kept, so OnDestroy
        /// touches no others.
        /// </summary>
        private readonly HashSet<Renderer> assignedRenderers = new HashSet<Renderer>();
        private readonly HashSet<BradazaNativeFxPlayerR316> nativePlayers = new HashSet<BradazaNativeFxPlayerR316>();

        /// <summary>
        /// A null root returns null. An existing component is reused and Materials runs on every
        /// call, so calling again also picks up renderers added since the last call.
        /// </summary>
        public static BradazaIceDragonFxR754 Attach(GameObject root)
        {
            if (root == null) return null;
            var fx = root.GetComponent<BradazaIceDragonFxR754>();
            if (fx == null) fx = root.AddComponent<BradazaIceDragonFxR754>();
            fx.Materials(root);
            return fx;
        }

        /// <summary>
        /// The player receives ResolveMaterial as its variant callback; OnDestroy sets that
        /// callback back to null.
        /// </summary>
        public static BradazaIceDragonFxR754 Native(BradazaNativeFxPlayerR316 player)
        {
            if (player == null) return null;
            var fx = Attach(player.gameObject);
            fx.nativePlayers.Add(player);
            player.SetMaterialVariantR755(fx.ResolveMaterial);
            return fx;
        }

        public void Materials(GameObject root)
        {
            if (root == null) return;
            // Inactive children are included. The array is edited in place and written back only
            // if some slot changed.
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    // Null slots and materials that are already copies are left as they are.
                    if (source == null || originals.ContainsKey(source)) continue;
                    var target = Variant(source, UsesVertexColor(renderer, source));
                    // Variant returns the source itself when no copy can be made, and that slot is
                    // then left unchanged.
                    if (target == source) continue;
                    materials[i] = target;
                    changed = true;
                }
                if (!changed) continue;
                renderer.sharedMaterials = materials;
                assignedRenderers.Add(renderer);
            }
        }

        public Material ResolveMaterial(Material source)
        {
            // Always asks for the vertex-colour copy, because no renderer is available here to
            // test.
            return Variant(source, true);
        }

        private Material Variant(Material source, bool vertexColor)
        {
            // Sources that are null, have no shader or are already copies pass through unchanged.
            if (source == null || source.shader == null || originals.ContainsKey(source)) return source;
            var store = vertexColor ? vertexVariants : plainVariants;
            // A cached copy that Unity reports as null (destroyed) is rebuilt and overwrites the
            // old entry.
            if (store.TryGetValue(source, out var existing) && existing != null) return existing;
            // The shader is loaded lazily and the load is tried again on every call while it is
            // still null.
            if (paletteShader == null) paletteShader = Resources.Load<Shader>(ShaderResource);
            if (paletteShader == null || !paletteShader.isSupported)
            {
                if (!reportedShader)
                {
                    reportedShader = true;
                    Debug.LogError("[BRADAZA R75.5] Buz yetenek renk shader'i eksik veya desteklenmiyor: " + ShaderResource
                        + ". R75.5 Assets klasorunu tam aktar. Kaynak efekt korunuyor.", this);
                }
                // On failure the source is returned, so the effect keeps its own look.
                return source;
            }
            var variant = new Material(paletteShader)
            {
                name = source.name + "_Ayazhor_R755",
                hideFlags = HideFlags.DontSave
            };
            var albedo = AlbedoProperty(source);
            if (albedo != null)
            {
                var texture = source.GetTexture(albedo);
                // The texture is set only when present, but scale and offset are copied whenever
                // an albedo property exists.
                if (texture != null) variant.SetTexture("_MainTex", texture);
                variant.SetTextureScale("_MainTex", source.GetTextureScale(albedo));
                variant.SetTextureOffset("_MainTex", source.GetTextureOffset(albedo));
            }
            variant.SetColor("_SourceTint", SourceTint(source));
            variant.SetFloat("_UseVertexColor", vertexColor ? 1f : 0f);
            CopyRenderState(source, variant);
            store[source] = variant;
            // Both maps are needed: the store answers later lookups by source, and originals lets
            // the copy be recognised and later restored.
            originals[variant] = source;
            return variant;
        }

        /// <summary>
        /// A matching shader name, or a particle, trail or line renderer, counts as vertex-coloured
        /// without a check. Otherwise the skinned or MeshFilter mesh must have a Color attribute,
        /// and a renderer with neither mesh gives false.
        /// </summary>
        private static bool UsesVertexColor(Renderer renderer, Material source)
        {
            var shaderName = source.shader != null ? source.shader.name : "";
            if (shaderName.IndexOf("Bradaza/SourceFX/", System.StringComparison.OrdinalIgnoreCase) >= 0
                || shaderName.IndexOf("Bradaza/R31/SpellAdditive", System.StringComparison.OrdinalIgnoreCase) >= 0
                || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
            {
                return true;
            }
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = skinned.sharedMesh;
            }
            else
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            return mesh != null && mesh.HasVertexAttribute(VertexAttribute.Color);
        }

        /// <summary>
        /// A texture property flagged MainTexture wins at once; otherwise _BaseMap is preferred
        /// over _MainTex. With neither, null is returned and Variant skips the texture copy.
        /// </summary>
        private static string AlbedoProperty(Material material)
        {
            if (material == null || material.shader == null) return null;
            var shader = material.shader;
            string fallback = null, legacy = null;
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != ShaderPropertyType.Texture) continue;
                var name = shader.GetPropertyName(i);
                if (!material.HasProperty(name)) continue;
                if ((shader.GetPropertyFlags(i) & ShaderPropertyFlags.MainTexture) != 0) return name;
                if (name == "_BaseMap") fallback = name;
                if (name == "_MainTex") legacy = name;
            }
            return fallback ?? legacy;
        }

        /// <summary>
        /// The order is a property flagged MainColor, then _BaseColor, _Color, _TintColor, else
        /// white. The shader is not null-checked here because Variant has already rejected a
        /// missing shader.
        /// </summary>
        private static Color SourceTint(Material material)
        {
            var shader = material.shader;
            string fallback = null, color = null, tint = null;
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                var name = shader.GetPropertyName(i);
                if (!material.HasProperty(name)) continue;
                if ((shader.GetPropertyFlags(i) & ShaderPropertyFlags.MainColor) != 0) return material.GetColor(name);
                if (name == "_BaseColor") fallback = name;
                if (name == "_Color") color = name;
                if (name == "_TintColor") tint = name;
            }
            var property = fallback ?? color ?? tint;
            return property == null ? Color.white : material.GetColor(property);
        }

        private static float Number(Material material, string property, float fallback)
        {
            return material.HasProperty(property) ? material.GetFloat(property) : fallback;
        }

        /// <summary>
        /// Example: a source whose shader name contains Additive and has no blend properties is
        /// transparent, so it gets SrcBlend SrcAlpha, DstBlend One, ZWrite 0 and Cull Off.
        /// </summary>
        private static void CopyRenderState(Material source, Material variant)
        {
            var sourceShader = source.shader.name;
            var renderType = source.GetTag("RenderType", false, "");
            var sourceEffect = sourceShader.IndexOf("Bradaza/SourceFX/", System.StringComparison.OrdinalIgnoreCase) >= 0;
            var additive = sourceShader.IndexOf("Additive", System.StringComparison.OrdinalIgnoreCase) >= 0;
            var cutout = renderType.Equals("TransparentCutout", System.StringComparison.OrdinalIgnoreCase)
                || source.IsKeywordEnabled("_ALPHATEST_ON") || Number(source, "_AlphaClip", 0f) > 0.5f;
            var queue = source.renderQueue;
            // A negative material queue means it is inherited from the shader.
            if (queue < 0) queue = source.shader.renderQueue;
            var transparent = sourceEffect || additive || queue >= 3000
                || renderType.Equals("Transparent", System.StringComparison.OrdinalIgnoreCase)
                || Number(source, "_Surface", 0f) > 0.5f;
            var src = Number(source, "_SrcBlend", transparent ? (float)BlendMode.SrcAlpha : (float)BlendMode.One);
            var dst = Number(source, "_DstBlend", additive ? (float)BlendMode.One : transparent ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.Zero);
            variant.SetFloat("_SrcBlend", src);
            variant.SetFloat("_DstBlend", dst);
            variant.SetFloat("_SrcBlendAlpha", Number(source, "_SrcBlendAlpha", src));
            variant.SetFloat("_DstBlendAlpha", Number(source, "_DstBlendAlpha", dst));
            variant.SetFloat("_BlendOp", Number(source, "_BlendOp", (float)BlendOp.Add));
            variant.SetFloat("_ZWrite", Number(source, "_ZWrite", transparent ? 0f : 1f));
            variant.SetFloat("_ZTest", Number(source, "_ZTest", (float)CompareFunction.LessEqual));
            // _Cull is preferred, then _CullMode; only when both are absent is Off chosen for
            // source effects and additive shaders, and Back for the rest.
            variant.SetFloat("_Cull", Number(source, "_Cull", Number(source, "_CullMode", sourceEffect || additive ? (float)CullMode.Off : (float)CullMode.Back)));
            variant.SetFloat("_AlphaClip", cutout ? 1f : 0f);
            variant.SetFloat("_Cutoff", Number(source, "_Cutoff", Number(source, "_AlphaCutoff", 0.5f)));
            var premultiplied = source.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON")
                || (transparent && Mathf.Approximately(src, (float)BlendMode.One) && Mathf.Approximately(dst, (float)BlendMode.OneMinusSrcAlpha));
            variant.SetFloat("_PremultiplyAlpha", premultiplied ? 1f : 0f);
            // A queue still negative after the shader fallback is replaced by 3000 for transparent
            // or 2000 for opaque.
            variant.renderQueue = queue >= 0 ? queue : transparent ? 3000 : 2000;
            variant.SetOverrideTag("RenderType", cutout ? "TransparentCutout" : transparent ? "Transparent" : "Opaque");
        }

        private void OnDestroy()
        {
            // Callbacks are detached first and renderers restored before any copy is destroyed, so
            // no renderer or player is left holding a destroyed material.
            foreach (var native in nativePlayers)
            {
                if (native != null) native.SetMaterialVariantR755(null);
            }
            foreach (var renderer in assignedRenderers)
            {
                if (renderer == null) continue;
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null && originals.TryGetValue(materials[i], out var original))
                    {
                        materials[i] = original;
                        changed = true;
                    }
                }
                if (changed) renderer.sharedMaterials = materials;
            }
            // Every created copy is a key here, including those handed only to native players.
            foreach (var material in originals.Keys)
            {
                if (material != null) Destroy(material);
            }
            originals.Clear();
            vertexVariants.Clear();
            plainVariants.Clear();
            assignedRenderers.Clear();
            nativePlayers.Clear();
        }
    }

    public static class BradazaIceDragonRosterR754
    {
        private static readonly string[] HeroIds =
        {
            "R31_DRAGON_LORD", "R31_ICE_DRAGON", "R31_NATIVE_FIRE_DRAGON", "R31_NATIVE_ICE_DRAGON", "R31_VENOM_DRAGON"
        };
        /// <summary>
        /// Hero ids that have already been warned about, so each warning appears once per session.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            reported.Clear();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            Bradaza.Player.HeroRosterController.PreparingSelectionR7617 -= RegisterRoster;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            // Removing before adding keeps exactly one subscription if this runs more than once.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            Bradaza.Player.HeroRosterController.PreparingSelectionR7617 -= RegisterRoster;
            Bradaza.Player.HeroRosterController.PreparingSelectionR7617 += RegisterRoster;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FirstScene() { RegisterLoadedRosters(); }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            RegisterLoadedRosters();
        }

        private static void RegisterLoadedRosters()
        {
            // Inactive rosters are found too; only those whose scene is valid and loaded are
            // registered.
            var rosters = UnityEngine.Object.FindObjectsByType<Bradaza.Player.HeroRosterController>(FindObjectsInactive.Include);
            foreach (var roster in rosters)
            {
                if (roster != null && roster.gameObject.scene.IsValid() && roster.gameObject.scene.isLoaded)
                    RegisterRoster(roster);
            }
        }

        private static void RegisterRoster(Bradaza.Player.HeroRosterController roster)
        {
            // Nothing happens without a roster or a catalog instance.
            if (roster == null) return;
            var catalog = BradazaHeroCatalogR31.Instance;
            if (catalog == null) return;
            foreach (var id in HeroIds)
            {
                var card = catalog.Find(id);
                // A card must exist, carry a hero whose HeroId matches the requested id, and have
                // a visual prefab; otherwise the id is warned about once and skipped while the
                // other ids continue.
                if (card?.hero == null || card.hero.HeroId != id || card.hero.VisualPrefab == null)
                {
                    if (reported.Add(id))
                        Debug.LogWarning("[BRADAZA R76.17] Ejderha seçim kaynağı eksik: " + id
                            + ". Resources/BradazaHeroesR31/HeroCatalog içindeki hero ve VisualPrefab bağlantısını kontrol et.");
                    continue;
                }
                roster.EnsureHeroR7617(card.hero);
            }
        }
    }
}
