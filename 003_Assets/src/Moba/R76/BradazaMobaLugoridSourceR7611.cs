/*
 * Copies a Lugorid body (the visual root of a LungorthinNpc with its Combatant) into a new
 * inactive template object under a caller-supplied parent, scaled to a fixed height. Capture takes
 * the body from an assigned prefab, or else from the first LungorthinNpc found in loaded scenes
 * that copies successfully. TryCopy first checks that the source has animations, effects, a
 * character controller, skinned meshes and supported shaders. Only then does it build the copy and
 * let the animation and effect components transfer themselves onto it. On success the caller owns
 * the inactive template and the cleanup object. On failure every partial copy is destroyed and a
 * reason is returned.
 */
using System;
using Bradaza.Enemies;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    public static class BradazaMobaLugoridSourceR7611
    {
        /// <summary>
        /// Target height in world units for the copied body; TryCopy divides it by the source's
        /// scaled controller height to get the copy's scale factor.
        /// </summary>
        public const float BodyHeight = 5.4f;

        public static bool Capture(Transform parent, out GameObject template,
            out string sourceName, out string reason,
            out BradazaMobaModelCleanupR76191 cleanup)
        {
            // Passing a null prefab makes the overload below skip straight to the scene search.
            return Capture(parent, null, out template, out sourceName, out reason, out cleanup);
        }

        public static bool Capture(Transform parent, GameObject sourcePrefab,
            out GameObject template, out string sourceName,
            out string reason, out BradazaMobaModelCleanupR76191 cleanup)
        {
            template = null;
            sourceName = null;
            cleanup = null;

            // An assigned prefab is never replaced by a scene search: if it lacks the NPC, the
            // Combatant or a visual root, the call fails right away.
            if (sourcePrefab != null)
            {
                var assignedNpc = sourcePrefab.GetComponentInChildren<LungorthinNpc>(true);
                var assignedActor = assignedNpc != null
                    ? assignedNpc.GetComponent<Combat.Combatant>()
                    : null;
                if (assignedActor == null || assignedActor.VisualRoot == null)
                {
                    reason = "Bağlı Lugorid prefabında LungorthinNpc/Combatant görsel kökü eksik: "
                        + sourcePrefab.name;
                    return false;
                }

                sourceName = sourcePrefab.name;
                return TryCopy(assignedNpc, assignedActor, parent,
                    out template, out reason, out cleanup);
            }

            // Default reason, kept only when no candidate reaches TryCopy; a candidate that fails
            // there overwrites it, so the caller sees the last failure.
            reason = "Sahnede LungorthinNpc ve bağlı görsel kökü bulunamadı.";
            foreach (var npc in UnityEngine.Object.FindObjectsByType<LungorthinNpc>(
                FindObjectsInactive.Include))
            {
                // Skips destroyed entries and objects whose scene is not valid, and so only copies
                // NPCs that live in a real loaded scene.
                if (npc == null || !npc.gameObject.scene.IsValid()) continue;
                var actor = npc.GetComponent<Combat.Combatant>();
                if (actor == null || actor.VisualRoot == null) continue;
                if (!TryCopy(npc, actor, parent, out template, out reason, out cleanup))
                    continue;

                sourceName = npc.gameObject.name;
                return true;
            }
            return false;
        }

        private static bool TryCopy(LungorthinNpc source,
            Combat.Combatant actor, Transform parent,
            out GameObject template, out string reason,
            out BradazaMobaModelCleanupR76191 cleanup)
        {
            template = null;
            reason = null;
            cleanup = null;

            var animations = source.GetComponentInChildren<LungorthinAnimations>(true);
            var vfx = source.GetComponentInChildren<LungorthinVfx>(true);
            var controller = source.GetComponent<CharacterController>();
            // The visual root must be a separate child of the NPC; if it were the NPC object
            // itself, instantiating it would clone the whole NPC with its controller and logic.
            if (animations == null || vfx == null || controller == null
                || actor.VisualRoot == source.gameObject)
            {
                reason = "Lungorthin görsel/animasyon/efekt gövdesi ayrı ve hazır değil: "
                    + source.name;
                return false;
            }
            if (!animations.ValidateR7611(out reason))
                return false;

            var hasMesh = false;
            foreach (var renderer in actor.VisualRoot.GetComponentsInChildren<
                SkinnedMeshRenderer>(true))
            {
                // Meshes that are missing or have fewer than 3 vertices are ignored and don't
                // count toward hasMesh, but any mesh that is used needs every material to have a
                // supported shader.
                if (renderer.sharedMesh == null || renderer.sharedMesh.vertexCount < 3)
                    continue;
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null
                        || !material.shader.isSupported)
                    {
                        reason = "Lungorthin gövde materyali/shader'ı eksik: "
                            + renderer.name;
                        return false;
                    }
                }
                hasMesh = true;
            }
            if (!hasMesh)
            {
                reason = "Lungorthin iskeletli gövde mesh'i eksik.";
                return false;
            }

            // The root is deactivated before anything is instantiated or added under it, so
            // components on the copy don't run Awake or OnEnable until the caller activates the
            // template.
            var root = new GameObject("R7611_Lugorid_Kaynak");
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            try
            {
                var visual = GameObject.Instantiate(actor.VisualRoot, root.transform, false);
                visual.name = "Visual";

                // Example: a controller height of 2 on an NPC with lossy Y scale 1.5 gives a
                // source height of 3, so scale = 5.4 / 3 = 1.8. Both Max(0.1f, …) calls keep a
                // zero height or scale from dividing by zero.
                var sourceHeight = controller.height
                    * Mathf.Max(0.1f, Mathf.Abs(source.transform.lossyScale.y));
                var scale = BodyHeight / Mathf.Max(0.1f, sourceHeight);
                visual.transform.localScale = actor.VisualRoot.transform.lossyScale * scale;
                // The visual root's offset is taken in the NPC's local space and multiplied back
                // by the NPC's lossy scale to get a world-sized offset, then scaled by the same
                // factor as the body. Its rotation is kept relative to the NPC's rotation.
                visual.transform.localPosition = Vector3.Scale(
                    source.transform.InverseTransformPoint(
                        actor.VisualRoot.transform.position), source.transform.lossyScale)
                    * scale;
                visual.transform.localRotation = Quaternion.Inverse(source.transform.rotation)
                    * actor.VisualRoot.transform.rotation;

                var copiedAnimations = root.AddComponent<LungorthinAnimations>();
                var copiedVfx = root.AddComponent<LungorthinVfx>();
                if (!animations.CopyToR7611(copiedAnimations, actor.VisualRoot.transform,
                    visual.transform, out reason)
                    || !vfx.CopyToR7611(copiedVfx, actor.VisualRoot.transform,
                    visual.transform, out reason))
                {
                    // If either copy step fails, the half-built root is destroyed and the reason
                    // set by the failing step is returned.
                    UnityEngine.Object.Destroy(root);
                    return false;
                }
                cleanup = new BradazaMobaModelCleanupR76191(visual);
                // Throwing here routes a cleanup error to the catch below, which destroys the root
                // and prefixes the message.
                if (cleanup.Error != null)
                    throw new InvalidOperationException(cleanup.Error);

                foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Every copied particle system is stopped and cleared. Only leaf particle
                    // objects with no child and no mesh of their own are destroyed, so objects
                    // that still hold geometry or children remain.
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (particle.transform.childCount == 0
                        && particle.GetComponent<SkinnedMeshRenderer>() == null
                        && particle.GetComponent<MeshFilter>() == null)
                    {
                        UnityEngine.Object.Destroy(particle.gameObject);
                    }
                }
                // Only the LineRenderer components are removed; their GameObjects stay.
                foreach (var line in visual.GetComponentsInChildren<LineRenderer>(true))
                    UnityEngine.Object.Destroy(line);
                // The visual itself is set active, but it stays hidden until the inactive root is
                // activated.
                visual.SetActive(true);

                template = root;
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Object.Destroy(root);
                reason = "Lugorid kaynak kopyası: " + exception.Message;
                return false;
            }
        }
    }
}
