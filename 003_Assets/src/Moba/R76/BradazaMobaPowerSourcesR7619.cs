/*
 * Builds one hidden template object per power, indexed like BradazaMobaPowerRulesR7619.Catalog,
 * from an existing character model and copies of its idle, move and attack clips. Capture finds
 * the model, checks its animator, clips and meshes, and copies it under a disabled root as
 * "Visual". It then scales the copy to the power's Height and attaches a
 * BradazaMobaPowerVisualR7619. Any exception in Capture becomes the entry's Problem and removes
 * the template. CompleteCapture must then run as a coroutine to finish the model cleanup, and only
 * after that can Ready be true. Dispose destroys the templates and clip copies made here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    public sealed class BradazaMobaPowerSourcesR7619
    {
        /// <summary>
        /// Result of one capture: either a template with a finished cleanup or a Problem message.
        /// Origin holds the source model's name.
        /// </summary>
        public sealed class Source
        {
            public GameObject Template;
            public string Problem;
            public string Origin;
            public BradazaMobaModelCleanupR76191 Cleanup;
            public bool Ready => Template != null && Problem == null && Cleanup != null && Cleanup.Succeeded;
        }

        /// <summary>
        /// One entry per catalog index. The constructor fills every slot, so Capture never finds a
        /// null entry.
        /// </summary>
        public readonly Source[] Entries = new Source[6];
        /// <summary>
        /// Clip copies made by Copy, kept so that Dispose can destroy them.
        /// </summary>
        readonly List<AnimationClip> ownedClips = new List<AnimationClip>();

        public BradazaMobaPowerSourcesR7619()
        {
            for (var i = 0; i < Entries.Length; i++) Entries[i] = new Source();
        }

        public void Capture(int index, BradazaMobaPracticeR768 practice, Transform parent)
        {
            // The same index selects both the entry and the catalog power, so it must lie within
            // both arrays.
            var entry = Entries[index];
            var power = BradazaMobaPowerRulesR7619.Catalog[index];
            try
            {
                // Lugorid's template comes from a separate capture helper that writes straight
                // into the entry's out fields. When it returns false, the entry keeps whatever the
                // helper wrote.
                if (power.Kind == BradazaMobaPowerRulesR7619.Kind.Lugorid)
                {
                    var lugoridJungle = practice != null ? practice.GetComponent<BradazaMobaJungleExpansionR76227>() : null;
                    var prefab = lugoridJungle != null ? lugoridJungle.lugoridPrefab : null;
                    if (!BradazaMobaLugoridSourceR7611.Capture(parent, prefab, out entry.Template,
                            out entry.Origin, out entry.Problem, out entry.Cleanup))
                        return;
                    var lugoridVisual = entry.Template.transform.Find("Visual");
                    // Lugorid is scaled against a height of 5.4. With Height 4.1 the factor is
                    // about 0.76, and it is applied to both the scale and the position of the
                    // Visual child so that the offset shrinks with the model.
                    var lugoridScale = power.Height / 5.4f;
                    lugoridVisual.localScale *= lugoridScale;
                    lugoridVisual.localPosition *= lugoridScale;
                    return;
                }
                var model = Resolve(power.Kind, practice);
                if (model == null)
                    throw new InvalidOperationException(Expected(power.Kind) + " model kaynağı bulunamadı.");
                entry.Origin = model.name;
                var animations = model.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
                var army = model.GetComponentInChildren<BradazaMobaTroopVisualR766>(true);
                // A hero model supplies its animator and definition through
                // BradazaCharacterAnimationsR27. A troop model supplies its own animator and clips
                // through BradazaMobaTroopVisualR766, which is why no definition is needed when
                // army is found.
                var animator = animations != null ? animations.Animator
                    : army != null ? army.animator : null;
                var definition = animations != null ? animations.Definition : null;
                if (animator == null || (definition == null && army == null))
                    throw new InvalidOperationException("Animator/tanım eksik: " + model.name);
                // Rig, model kökünün dışında ebeveynlere taşınmadan kopyalanır.
                if (animator.transform != model.transform && !animator.transform.IsChildOf(model.transform))
                    throw new InvalidOperationException("Animator model kökünün dışında: " + model.name);

                var clips = new List<AnimationClip>();
                // Add skips nulls and duplicates, so the pool holds each clip once, gathered in
                // order from the animation set, the controller and, for Tree, the jungle clips.
                Add(clips, animations != null ? animations.Clips : null);
                if (animator.runtimeAnimatorController != null) Add(clips, animator.runtimeAnimatorController.animationClips);
                var jungle = practice != null ? practice.GetComponent<BradazaMobaJungleExpansionR76227>() : null;
                if (power.Kind == BradazaMobaPowerRulesR7619.Kind.Tree && jungle != null)
                    Add(clips, new[] { jungle.entIdleClip, jungle.entMoveClip, jungle.entAttackClip });
                // A troop visual names its clips directly. Otherwise clips are matched by exact
                // name from the definition, and move falls back to the run clip when no walk clip
                // is named.
                var idle = army != null ? army.idle : Find(definition.idleClip, clips);
                var move = army != null ? army.move : Find(!string.IsNullOrEmpty(definition.walkClip) ? definition.walkClip : definition.runClip, clips);
                var attack = army != null ? army.attack : Find(definition.attackClipA, clips);
                // Tree replaces the choices above. It prefers the jungle clips; otherwise it takes
                // the first pooled clip whose name starts with the given prefix, ignoring case.
                if (power.Kind == BradazaMobaPowerRulesR7619.Kind.Tree)
                {
                    idle = jungle != null && jungle.entIdleClip != null
                        ? jungle.entIdleClip : Prefix("RUTREEBERD_IDLA_", clips);
                    move = jungle != null && jungle.entMoveClip != null
                        ? jungle.entMoveClip : Prefix("RUTREEBERD_WLKA_", clips);
                    attack = jungle != null && jungle.entAttackClip != null
                        ? jungle.entAttackClip : Prefix("RUTREEBERD_THRB_", clips);
                }
                // A Frost attack clip whose name contains "WIP", in any letter case, is also
                // replaced by a prefix match.
                if (power.Kind == BradazaMobaPowerRulesR7619.Kind.Frost &&
                    (attack == null || attack.name.IndexOf("WIP", StringComparison.OrdinalIgnoreCase) >= 0))
                    attack = Prefix("MUBALROG_ATKB", clips);
                // The message names every missing clip kind at once, for example both idle and
                // attack.
                if (idle == null || move == null || attack == null)
                    throw new InvalidOperationException(
                        Expected(power.Kind) + ": " +
                        (idle == null ? "bekleme " : "") +
                        (move == null ? "hareket " : "") +
                        (attack == null ? "saldırı " : "") + "animasyonu eksik.");
                // Dragon plays its move clip while idle as well.
                if (power.Kind == BradazaMobaPowerRulesR7619.Kind.Dragon) idle = move;
                ValidateMesh(model);

                var template = new GameObject("R7619_Kaynak_" + power.Kind);
                // The root is disabled before the model is copied under it. The copy therefore
                // stays inactive in the hierarchy even after visual.SetActive(true), and its
                // components do not start.
                template.SetActive(false);
                template.transform.SetParent(parent, false);
                entry.Template = template;
                var visual = UnityEngine.Object.Instantiate(model, template.transform, false);
                visual.name = "Visual";
                // The animator's path relative to the model root, for example "Armature/Rig". It
                // is empty when the animator sits on the root itself, and then the copy's root is
                // used.
                var relative = Path(animator.transform, model.transform);
                var copiedAnimator = (relative.Length == 0
                    ? visual.transform : visual.transform.Find(relative))?.GetComponent<Animator>();
                if (copiedAnimator == null)
                    throw new InvalidOperationException("Kopyalanan rig yolu bulunamadı: " + relative);
                entry.Cleanup = new BradazaMobaModelCleanupR76191(visual);
                if (entry.Cleanup.Error != null)
                    throw new InvalidOperationException(entry.Cleanup.Error);
                // Copied particle systems are stopped and cleared so the template holds no emitted
                // particles.
                foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Only the animator at the source rig's path stays enabled in the copy. Every
                // other copied animator is switched off.
                foreach (var behaviour in visual.GetComponentsInChildren<Animator>(true))
                    behaviour.enabled = behaviour == copiedAnimator;
                var sourceHeight = definition != null ? definition.controllerHeight : army.sourceHeight;
                // The source height is floored at 0.25 so a zero or tiny value cannot blow up the
                // scale. Height 4.0 over 2.0 gives 2, while a source height of 0 gives 4.0 / 0.25
                // = 16.
                var scale = power.Height / Mathf.Max(0.25f, sourceHeight);
                visual.transform.localScale = model.transform.localScale * scale;
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = model.transform.localRotation;
                visual.SetActive(true);

                var visualComponent = template.AddComponent<BradazaMobaPowerVisualR7619>();
                visualComponent.animator = copiedAnimator;
                visualComponent.idle = Copy(idle);
                visualComponent.move = Copy(move);
                visualComponent.attack = Copy(attack);
                // Tree uses 0.68. A definition's attackHitNormalized is clamped to the range 0.2
                // to 0.85. A troop model without a definition uses 0.45.
                visualComponent.HitFraction = power.Kind == BradazaMobaPowerRulesR7619.Kind.Tree
                    ? 0.68f
                    : definition != null ? Mathf.Clamp(definition.attackHitNormalized, 0.2f, 0.85f) : 0.45f;
            }
            catch (Exception exception)
            {
                // Every failure above ends here with its message as the Problem, including a
                // missing model, animator, clip, path or mesh, or a null practice. Unity defers
                // Destroy, so the template object disappears at the end of the frame.
                entry.Problem = exception.Message;
                if (entry.Template != null)
                {
                    UnityEngine.Object.Destroy(entry.Template);
                    entry.Template = null;
                }
            }
        }

        public IEnumerator CompleteCapture(int index)
        {
            var entry = Entries[index];
            // Returns at once for an entry that already failed or has no template, so it can be
            // started after any Capture result.
            if (entry.Problem != null || entry.Template == null)
                yield break;
            if (entry.Cleanup != null)
                yield return entry.Cleanup.Run();
            // A missing Cleanup also counts as a failure and gets the fallback message.
            if (entry.Cleanup == null || !entry.Cleanup.Succeeded)
            {
                entry.Problem = entry.Cleanup?.Error ?? "Model temizliği tamamlanamadı.";
                if (entry.Template != null)
                {
                    UnityEngine.Object.Destroy(entry.Template);
                    entry.Template = null;
                }
            }
        }

        AnimationClip Copy(AnimationClip clip)
        {
            // Unity's Instantiate adds a "(Clone)" suffix to the name, so the source name is
            // restored on the copy.
            var copy = UnityEngine.Object.Instantiate(clip);
            copy.name = clip.name;
            // Model prefab'ındaki hasar/attack eventleri yeni kopyaya taşınmaz.
            copy.events = Array.Empty<AnimationEvent>();
            ownedClips.Add(copy);
            return copy;
        }

        static void Add(List<AnimationClip> list, IEnumerable<AnimationClip> clips)
        {
            if (clips == null) return;
            foreach (var clip in clips) if (clip != null && !list.Contains(clip)) list.Add(clip);
        }

        static AnimationClip Find(string name, List<AnimationClip> clips)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The match is exact and case-sensitive, and the first clip in pool order wins.
            var found = clips.Find(c => c.name == name);
            return found;
        }

        static AnimationClip Prefix(string prefix, List<AnimationClip> clips)
        {
            // The first match in pool order is returned, so the order in which Add filled the pool
            // decides between clips that share a prefix.
            return clips.Find(c => c.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Chooses the source model for each kind. Army uses the match's prepared melee object.
        /// Tree and Dead use hero cards by identifier, falling back to the catalog. Frost and
        /// Dragon use a loot asset, then any loaded animation set. Null means nothing matched.
        /// </summary>
        static GameObject Resolve(BradazaMobaPowerRulesR7619.Kind kind, BradazaMobaPracticeR768 practice)
        {
            // 4v4 normalini K03 gibi sessiz fallback yapmak yanlis asker uretir.
            if (kind == BradazaMobaPowerRulesR7619.Kind.Army)
                return practice.Match.meleePrepared;
            if (kind == BradazaMobaPowerRulesR7619.Kind.Tree || kind == BradazaMobaPowerRulesR7619.Kind.Dead)
            {
                // K11/K37, seçili 4v4 rosterinin model kaynağı.
                var identifier = kind == BradazaMobaPowerRulesR7619.Kind.Tree ? "K11" : "K37";
                foreach (var candidate in practice.heroTemplates ?? Array.Empty<GameObject>())
                {
                    var card = candidate != null ? candidate.GetComponent<BradazaMobaHeroVisualR768>()?.card : null;
                    if (card != null && card.id == identifier && card.summonPrefab != null)
                        return card.summonPrefab;
                }
                return BradazaHeroCatalogR31.Instance?.Find(identifier)?.summonPrefab;
            }
            var identity = kind == BradazaMobaPowerRulesR7619.Kind.Frost ? "K04" : "K03";
            // The loot asset's modelPrefab field is read by reflection. The prefab is accepted
            // only when its character id equals the wanted identity.
            var loot = Resources.Load<ScriptableObject>("BradazaLootR55/skill_summon_" +
                (identity == "K04" ? "frost" : "red_dragon"));
            if (loot != null)
            {
                var field = loot.GetType().GetField("modelPrefab");
                if (field?.GetValue(loot) is GameObject prefab)
                {
                    var animations = prefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
                    if (animations?.Definition?.characterId == identity) return prefab;
                }
            }
            // Resources.FindObjectsOfTypeAll also returns loaded objects outside the scene, and
            // the first one with a matching id is used.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<BradazaCharacterAnimationsR27>())
            {
                if (candidate.Definition == null || candidate.Definition.characterId != identity)
                    continue;
                // Animator'ı alt zincirinde tutan ebeveyne kadar çıkar.
                var combatant = candidate.GetComponentInParent<Combatant>();
                var current = combatant != null && combatant.VisualRoot != null
                    ? combatant.VisualRoot.transform : candidate.transform;
                // Climbs until current contains the animator, and stops at the top of the
                // hierarchy or when there is no animator.
                while (current.parent != null && candidate.Animator != null &&
                    (candidate.Animator.transform != current &&
                    !candidate.Animator.transform.IsChildOf(current)))
                    current = current.parent;
                return current.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Readable name of the expected source, used only in error messages. Any kind other than
        /// Dragon, Frost, Dead and Tree gets the melee label.
        /// </summary>
        static string Expected(BradazaMobaPowerRulesR7619.Kind kind)
        {
            switch (kind)
            {
                case BradazaMobaPowerRulesR7619.Kind.Dragon: return "K03 Kızıl Ejderha";
                case BradazaMobaPowerRulesR7619.Kind.Frost: return "K04 Buz İblisi";
            }
            switch (kind)
            {
                case BradazaMobaPowerRulesR7619.Kind.Dead: return "K37.summonPrefab";
                case BradazaMobaPowerRulesR7619.Kind.Tree: return "K11.summonPrefab / RUTREEBERD_THRB";
            }
            return "4v4 meleePrepared";
        }

        static string Path(Transform child, Transform root)
        {
            var output = "";
            // Walks up from the child and prepends each name, so Rig under Armature under the root
            // gives "Armature/Rig".
            while (child != root && child != null)
            {
                output = child.name + (output.Length > 0 ? "/" + output : "");
                child = child.parent;
            }
            return output;
        }

        // Yalnız iskeletli ve tüm materyallerinin shader bağlantısı desteklenen modeller kaynak alınır.
        static void ValidateMesh(GameObject model)
        {
            bool validMesh = false;
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers with no mesh or fewer than 3 vertices are skipped entirely, including
                // their materials.
                if (renderer.sharedMesh == null || renderer.sharedMesh.vertexCount < 3)
                    continue;
                validMesh = true;
                // Every material on a counted renderer must exist and have a shader the platform
                // supports; otherwise the whole capture fails.
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null || !material.shader.isSupported)
                        throw new InvalidOperationException("Doku/materyal shader bağlantısı eksik: " + renderer.name);
                }
            }
            if (!validMesh)
                throw new InvalidOperationException("Gerçek iskeletli model bulunamadı: " + model.name);
        }

        public void Dispose()
        {
            // Only the templates and clip copies made by this object are destroyed. The source
            // models are left as they are.
            foreach (var entry in Entries)
                if (entry.Template != null) UnityEngine.Object.Destroy(entry.Template);
            foreach (var clip in ownedClips) if (clip != null) UnityEngine.Object.Destroy(clip);
            ownedClips.Clear();
        }
    }
}
