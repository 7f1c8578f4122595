/*
 * Sends environmental fire requests and flammable trees to one runtime manager, and darkens tree
 * renderers as they burn. The static facade resets the manager's static state at subsystem
 * registration and creates the manager after the first scene load; Ignite, EnsureTree and tree
 * registration all go through GetOrCreateR77, so during play the manager appears on demand. Each
 * BradazaFlammableTreeR77 registers itself on enable, unregisters on disable, caches its
 * renderers' colour properties once, and exposes an id built from its hierarchy and a radius taken
 * from its bounds. ApplyBurnVisualR77 maps a normalized burn progress to per-renderer colours, and
 * ResetBurnVisualR77 restores the original colours.
 */
using System;
using UnityEngine;

namespace Bradaza.EnvironmentFire.R77
{
    /// <summary>
    /// Small public facade for R77. It creates one runtime controller after the scene
    /// has loaded.
    /// </summary>
    public static class BradazaEnvironmentalFireR77
    {
        /// <summary>
        /// Runs before any scene loads, so the manager's static reset happens at the start of each
        /// play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetR77() { BradazaEnvironmentalFireManagerR77.ResetStaticR77(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BootstrapR77()
        {
            // Only in play mode, so edit-mode loads never create a runtime controller.
            if (Application.isPlaying) BradazaEnvironmentalFireManagerR77.GetOrCreateR77();
        }

        /// <summary>
        /// Differs from IgniteExistingField only in that showGroundVisual is true.
        /// </summary>
        public static void IgniteImpact(
            Vector3 point,
            float radius,
            float duration,
            string sourceId)
        {
            Ignite(new BradazaEnvironmentalFireRequestR77
            {
                point = point,
                radius = radius,
                duration = duration,
                sourceId = sourceId,
                showGroundVisual = true,
                igniteTrees = true
            });
        }

        public static void IgniteExistingField(
            Vector3 point,
            float radius,
            float duration,
            string sourceId)
        {
            Ignite(new BradazaEnvironmentalFireRequestR77
            {
                point = point,
                radius = radius,
                duration = duration,
                sourceId = sourceId,
                showGroundVisual = false,
                igniteTrees = true
            });
        }

        public static void Ignite(BradazaEnvironmentalFireRequestR77 request)
        {
            // Edit mode and a non-positive radius or duration are dropped here, before any manager
            // is created.
            if (!Application.isPlaying || request.radius <= 0f || request.duration <= 0f) return;
            var controller = BradazaEnvironmentalFireManagerR77.GetOrCreateR77();
            if (controller != null) controller.IgniteR77(request);
        }

        /// <summary>
        /// Reuses an existing component, so repeated calls on the same root never add a second one.
        /// </summary>
        public static BradazaFlammableTreeR77 EnsureTree(GameObject treeRoot)
        {
            if (treeRoot == null) return null;
            var tree = treeRoot.GetComponent<BradazaFlammableTreeR77>();
            if (tree == null) tree = treeRoot.AddComponent<BradazaFlammableTreeR77>();
            if (Application.isPlaying)
            {
                var controller = BradazaEnvironmentalFireManagerR77.GetOrCreateR77();
                if (controller != null) controller.RegisterTreeR77(tree);
            }
            return tree;
        }

        /// <summary>
        /// GetComponentsInChildren includes the root and inactive objects. Names are matched by
        /// ordinal, case-sensitive prefix, and the count includes trees that already had the
        /// component.
        /// </summary>
        public static int RegisterTreeHierarchy(GameObject hierarchyRoot)
        {
            if (hierarchyRoot == null) return 0;
            var transforms = hierarchyRoot.GetComponentsInChildren<Transform>(true);
            var count = 0;
            for (var r77Index = 0; r77Index < transforms.Length; r77Index++)
            {
                var value = transforms[r77Index];
                if (value == null || !value.name.StartsWith("R76_Tree_", StringComparison.Ordinal)) continue;
                EnsureTree(value.gameObject);
                count++;
            }
            return count;
        }

        internal static void RegisterTreeR77(BradazaFlammableTreeR77 tree)
        {
            if (!Application.isPlaying || tree == null) return;
            var controller = BradazaEnvironmentalFireManagerR77.GetOrCreateR77();
            if (controller != null) controller.RegisterTreeR77(tree);
        }

        internal static void UnregisterTreeR77(BradazaFlammableTreeR77 tree)
        {
            // Reads the existing instance instead of creating one, so unregistering during
            // teardown never spawns a manager.
            var controller = BradazaEnvironmentalFireManagerR77.InstanceR77;
            if (controller != null && tree != null) controller.UnregisterTreeR77(tree);
        }
    }

    /// <summary>
    /// Allowing only one component per object keeps EnsureTree's GetComponent lookup unambiguous.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaFlammableTreeR77 : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private Renderer[] renderers;
        /// <summary>
        /// These three arrays run parallel to renderers and share its index.
        /// </summary>
        private int[] colorProperties;
        private Color[] originalColors;
        private bool[] hadOriginalPropertyBlock;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Zero means the id has not been computed yet, and ComputeStableIdR77 never returns zero.
        /// </summary>
        private ulong stableId;
        /// <summary>
        /// Used as the radius when the tree has no renderers to measure.
        /// </summary>
        private float visualRadius = 0.65f;
        private bool visualApplied;

        public ulong StableIdR77
        {
            get
            {
                // Computed on first access and then cached, so later renames or moves do not
                // change the id.
                if (stableId == 0UL) stableId = ComputeStableIdR77(transform);
                return stableId;
            }
        }
        public Vector3 FirePointR77 { get { return transform.position; } }
        public float VisualRadiusR77 { get { return visualRadius; } }

        private void Awake() { CacheRenderersR77(); }

        private void OnEnable()
        {
            if (renderers == null) CacheRenderersR77();
            if (Application.isPlaying) BradazaEnvironmentalFireR77.RegisterTreeR77(this);
        }

        private void OnDisable()
        {
            if (Application.isPlaying) BradazaEnvironmentalFireR77.UnregisterTreeR77(this);
            // Restores the colours when the tree is disabled, so it does not keep a burned look.
            ResetBurnVisualR77();
        }

        private void CacheRenderersR77()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
            colorProperties = new int[renderers.Length];
            originalColors = new Color[renderers.Length];
            hadOriginalPropertyBlock = new bool[renderers.Length];
            block = new MaterialPropertyBlock();
            var hasBounds = false;
            var bounds = new Bounds();
            for (var r77Index = 0; r77Index < renderers.Length; r77Index++)
            {
                var renderer = renderers[r77Index];
                var sharedMaterial = renderer != null ? renderer.sharedMaterial : null;
                // Only the first shared material of each renderer is checked; _BaseColor wins over
                // _Color, and 0 marks a renderer that the burn methods skip.
                var color = sharedMaterial != null && sharedMaterial.HasProperty(BaseColorId)
                    ? BaseColorId
                    : sharedMaterial != null && sharedMaterial.HasProperty(ColorId) ? ColorId : 0;
                colorProperties[r77Index] = color;
                originalColors[r77Index] = color != 0 ? sharedMaterial.GetColor(color) : Color.white;
                // Records whether a property block existed before any burn, so a reset can remove
                // blocks this class added.
                hadOriginalPropertyBlock[r77Index] = renderer != null && renderer.HasPropertyBlock();
                if (renderer == null) continue;
                // The first renderer seeds the bounds, because a default Bounds would pull the
                // world origin into the union.
                if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // The larger horizontal extent is clamped to the range 0.45 to 1.8: extents of 2.3 by
            // 1.1 give 1.8, and 0.2 by 0.1 give 0.45.
            if (hasBounds)
                visualRadius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.45f, 1.8f);
        }

        internal void ApplyBurnVisualR77(float normalized)
        {
            if (renderers == null || block == null) CacheRenderersR77();
            // The visual fades in over normalized 0 to 0.12, holds, and fades out from 0.72 to 1.
            // For example, 0.06 gives appear = SmoothStep(0.5) = 0.5, and 0.86 gives vanish = 0.5.
            var appear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(normalized / 0.12f));
            var vanish = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1f, normalized));
            var strength = Mathf.Clamp01(Mathf.Min(appear, vanish));
            // The pulse ranges from 0 to 0.08, and its phase is offset by 0 to 31 radians taken
            // from the id's low five bits, so trees flicker out of step.
            var emberPulse = 0.04f * (1f + Mathf.Sin(Time.time * 12f + (StableIdR77 & 31UL)));
            for (var r77Index = 0; r77Index < renderers.Length; r77Index++)
            {
                var renderer = renderers[r77Index];
                var color = colorProperties[r77Index];
                if (renderer == null || color == 0) continue;
                var original = originalColors[r77Index];
                // The original colour is darkened, then moved toward an ember orange by 0.17 plus
                // the pulse (0.17 to 0.25) while normalized is below 0.58, and by 0.04 after that.
                var burned = Color.Lerp(new Color(original.r*.24f, original.g*.12f, original.b*.07f, original.a),
                    new Color(.78f, .18f, .025f, original.a), normalized < .58f ? .17f + emberPulse : .04f);
                // Clearing the block and then reading it back keeps the renderer's other block
                // values, so only the colour property changes.
                block.Clear();
                renderer.GetPropertyBlock(block);
                // At full strength the colour moves 88% of the way toward the burned colour.
                block.SetColor(color, Color.Lerp(original, burned, strength * .88f));
                renderer.SetPropertyBlock(block);
            }
            // At normalized 1 the strength is 0, so the original colour is written back and the
            // flag clears.
            visualApplied = strength > .001f;
        }

        internal void ResetBurnVisualR77()
        {
            // Returns early when no visible burn was applied, so repeated disables cost nothing.
            if (!visualApplied || renderers == null || block == null) return;
            for (var r77Index = 0; r77Index < renderers.Length; r77Index++)
            {
                var renderer = renderers[r77Index];
                var color = colorProperties[r77Index];
                if (renderer == null || color == 0) continue;
                // Renderers that had no block before get it removed, not replaced with one holding
                // the original colour.
                if (!hadOriginalPropertyBlock[r77Index]) { renderer.SetPropertyBlock(null); continue; }
                block.Clear();
                renderer.GetPropertyBlock(block);
                block.SetColor(color, originalColors[r77Index]);
                renderer.SetPropertyBlock(block);
            }
            visualApplied = false;
        }

        /// <summary>Stable across Play Mode while the hierarchy is unchanged; never based on object instance id.</summary>
        private static ulong ComputeStableIdR77(Transform value)
        {
            // Walks from this transform up to the root, mixing each name's characters and then its
            // sibling index into the hash with xor followed by multiply.
            var hash = 1469598103934665603UL;
            for (var current = value; current != null; current = current.parent)
            {
                var text = current.name;
                for (var characterIndex = 0; characterIndex < text.Length; characterIndex++)
                { hash ^= text[characterIndex]; hash *= 1099511628211UL; }
                hash ^= (uint)current.GetSiblingIndex(); hash *= 1099511628211UL;
            }
            var position = value.localPosition;
            // The local position is rounded to tenths of a unit, so tiny float drift does not
            // change the id.
            hash ^= (uint)Mathf.RoundToInt(position.x * 10f); hash *= 1099511628211UL;
            hash ^= (uint)Mathf.RoundToInt(position.y * 10f); hash *= 1099511628211UL;
            hash ^= (uint)Mathf.RoundToInt(position.z * 10f); hash *= 1099511628211UL;
            // Zero is mapped to 1 because StableIdR77 treats zero as "not computed".
            return hash != 0UL ? hash : 1UL;
        }
    }
}
