/*
 * Loads a dragon rig prefab from Resources under this object, gives it an Animator, finds or
 * creates mouth and aim sockets, and replaces each renderer material with a tinted runtime copy
 * that depends on the element. Build has to run first, because it fills the renderers, sockets,
 * wings and animator that the properties and trigger methods read. Bind then subscribes to a
 * combatant, so that its damage, death and respawn events drive the Hit, Death and Fly animator
 * states. Update bobs the visual while the combatant is alive or while none is bound, and
 * OnDestroy unsubscribes and destroys every material this class created.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Bradaza.Combat;

namespace Bradaza.Enemies
{
    public sealed class RiggedDragonVisual : DragonVisualBase
    {
        const string ModelResourcePath = "Dragons/Bradaza_FireDragon_Rig";
        const string ControllerResourcePath = "Dragons/Bradaza_Dragon";

        const float ModelScale = 6.5f;

        /// <summary>
        /// Property IDs are resolved once and shared by every instance; CreateUrpMaterial uses them
        /// to copy textures from the source material and to set the tint and emission.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
        static readonly int MetallicGlossMap = Shader.PropertyToID("_MetallicGlossMap");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        Transform modelRoot;
        Transform leftWing;
        Transform rightWing;
        Animator animator;
        Bradaza.Combat.Combatant boundCombatant;
        /// <summary>
        /// Holds one runtime material per distinct source material found by ApplyElementMaterials;
        /// only these are destroyed in OnDestroy, and the prefab's own materials are never
        /// destroyed.
        /// </summary>
        readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// The rest position at DefaultFlightAltitude; Update adds the bob to it and
        /// HandleRespawned snaps back to it.
        /// </summary>
        Vector3 baseLocalPosition;
        DragonElement element;
        /// <summary>
        /// Starts as an empty array so Renderers is never null before Build runs.
        /// </summary>
        Renderer[] renderers = Array.Empty<Renderer>();

        public override Transform Mouth { get; protected set; }
        public override Transform AimPoint { get; protected set; }
        public override Renderer[] Renderers => renderers;
        public override DragonElement Element => element;
        /// <summary>
        /// Reports 2 only when both wing bones were found; a rig with just one of them reports 0.
        /// </summary>
        public override int WingCount => leftWing != null && rightWing != null ? 2 : 0;
        public override float DeathPresentationDuration => 2.35f;

        /// <summary>
        /// Returns false without changing any state when the prefab is missing, and returns true
        /// only if the instantiated rig has at least one renderer.
        /// </summary>
        public bool Build(DragonElement dragonElement)
        {
            var prefab = Resources.Load<GameObject>(ModelResourcePath);
            if (prefab == null)
            {
                Debug.LogWarning("Bradaza dragon model could not be loaded from Resources/Dragons/Bradaza_FireDragon_Rig.");
                return false;
            }

            element = dragonElement;
            // Any element other than Ignivar gets the Skaldris name.
            name = dragonElement == DragonElement.Ignivar ? "Ignivar_RiggedDragonVisual" : "Skaldris_RiggedDragonVisual";
            baseLocalPosition = new Vector3(0f, DefaultFlightAltitude, 0f);
            transform.localPosition = baseLocalPosition;
            transform.localRotation = Quaternion.identity;

            var instance = Instantiate(prefab, transform, false);
            instance.name = "BradazaDragonRig";
            modelRoot = instance.transform;
            // The rig pivot sits at this transform's origin, so the flight altitude comes only
            // from baseLocalPosition.
            modelRoot.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            modelRoot.localScale = Vector3.one * ModelScale;

            animator = instance.GetComponent<Animator>();
            // After this line the animator is non-null, so later guards only need to check for a
            // controller.
            if (animator == null) animator = instance.AddComponent<Animator>();
            var controller = Resources.Load<RuntimeAnimatorController>(ControllerResourcePath);
            if (controller != null)
            {
                animator.runtimeAnimatorController = controller;
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The random normalized start time lets dragons that spawn together begin the Fly
                // loop at different phases.
                animator.Play("Fly", 0, UnityEngine.Random.Range(0f, 1f));
            }
            else
            {
                Debug.LogWarning("Bradaza dragon Animator Controller is not ready; the rig will still render.");
            }

            leftWing = FindDeepChild(modelRoot, "Wing_L_01");
            rightWing = FindDeepChild(modelRoot, "Wing_R_01");
            Mouth = FindDeepChild(modelRoot, "MouthPoint");
            AimPoint = FindDeepChild(modelRoot, "AimPoint");
            // Fallback sockets are parented to modelRoot, so their local offsets are scaled by
            // ModelScale: the mouth ends about 0.273 × 6.5 ≈ 1.77 units up and 0.292 × 6.5 ≈ 1.90
            // units forward of this transform.
            if (Mouth == null) Mouth = CreateSocket("MouthPoint_Runtime", new Vector3(0f, 0.273f, 0.292f));
            if (AimPoint == null) AimPoint = CreateSocket("AimPoint_Runtime", new Vector3(0f, 0.225f, 0.06f));
            // Passing true includes renderers on inactive children, so they also get replacement
            // materials.
            renderers = instance.GetComponentsInChildren<Renderer>(true);
            ApplyElementMaterials();
            return renderers.Length > 0;
        }

        /// <summary>
        /// The previous combatant is unsubscribed first, so rebinding or calling Bind(null) leaves
        /// no handlers on the old owner; OnDestroy depends on this.
        /// </summary>
        public override void Bind(Bradaza.Combat.Combatant owner)
        {
            if (boundCombatant != null)
            {
                boundCombatant.Damaged -= HandleDamaged;
                boundCombatant.Died -= HandleDied;
                boundCombatant.Respawned -= HandleRespawned;
            }
            boundCombatant = owner;
            if (boundCombatant == null) return;
            boundCombatant.Damaged += HandleDamaged;
            boundCombatant.Died += HandleDied;
            boundCombatant.Respawned += HandleRespawned;
        }

        /// <summary>
        /// Every ability index fires the same Attack trigger, and duration is not read.
        /// </summary>
        public override void TriggerAbility(int abilityIndex, float duration)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return;
            SetTriggerIfPresent("Attack");
        }

        public override void TriggerHit()
        {
            SetTriggerIfPresent("Hit");
        }

        public override void TriggerDeath()
        {
            SetTriggerIfPresent("Death");
        }

        /// <summary>
        /// The bob has an amplitude of 0.08 and a speed of 1.35 rad/s, which gives a period of
        /// about 2π / 1.35 ≈ 4.65 s. Once the combatant dies the position stays where it was last
        /// set.
        /// </summary>
        void Update()
        {
            if (boundCombatant == null || boundCombatant.IsAlive)
            {
                float bob = Mathf.Sin(Time.time * 1.35f) * 0.08f;
                transform.localPosition = baseLocalPosition + Vector3.up * bob;
            }
        }

        void HandleDamaged(Bradaza.Combat.Combatant _, DamageInfo __) => TriggerHit();
        void HandleDied(Bradaza.Combat.Combatant _, DamageInfo __) => TriggerDeath();

        /// <summary>
        /// Rebind resets the animator out of its Death state, and then Fly restarts from time 0
        /// instead of a random phase.
        /// </summary>
        void HandleRespawned(Bradaza.Combat.Combatant _)
        {
            transform.localPosition = baseLocalPosition;
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.Rebind();
                animator.Play("Fly", 0, 0f);
            }
        }

        Transform CreateSocket(string socketName, Vector3 localPosition)
        {
            var socket = new GameObject(socketName);
            socket.transform.SetParent(modelRoot, false);
            socket.transform.localPosition = localPosition;
            return socket.transform;
        }

        void ApplyElementMaterials()
        {
            // Source materials that several renderers share map to a single replacement, so three
            // renderers using one body material end up sharing one new material.
            var replacements = new Dictionary<Material, Material>();
            var tint = element == DragonElement.Ignivar
                ? new Color(1f, 0.74f, 0.58f, 1f)
                : new Color(0.43f, 0.76f, 1f, 1f);
            var emission = element == DragonElement.Ignivar
                ? new Color(1f, 0.075f, 0.008f, 1f)
                : new Color(0.03f, 0.46f, 1f, 1f);

            foreach (var renderer in renderers)
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    // Empty material slots stay empty.
                    if (source == null) continue;
                    if (!replacements.TryGetValue(source, out var replacement))
                    {
                        replacement = CreateUrpMaterial(source, tint, emission);
                        replacements[source] = replacement;
                        ownedMaterials.Add(replacement);
                    }
                    materials[i] = replacement;
                }
                // Assigning sharedMaterials means Unity makes no further per-renderer material
                // instances beyond the ones created here.
                renderer.sharedMaterials = materials;
            }
        }

        static Material CreateUrpMaterial(Material source, Color tint, Color emission)
        {
            // If the URP Lit shader cannot be found, the source material is copied with its own
            // shader, and each later property is set only where that shader has it.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var material = shader != null ? new Material(shader) : new Material(source);
            material.name = source.name + "_BradazaRuntime";

            // _BaseMap is preferred over _MainTex; if the source has neither, no texture is
            // copied.
            Texture texture = source.HasProperty(BaseMap) ? source.GetTexture(BaseMap) : source.HasProperty(MainTex) ? source.GetTexture(MainTex) : null;
            if (texture != null && material.HasProperty(BaseMap)) material.SetTexture(BaseMap, texture);
            if (source.HasProperty(BumpMap) && material.HasProperty(BumpMap))
            {
                material.SetTexture(BumpMap, source.GetTexture(BumpMap));
                material.EnableKeyword("_NORMALMAP");
            }
            if (source.HasProperty(MetallicGlossMap) && material.HasProperty(MetallicGlossMap))
            {
                material.SetTexture(MetallicGlossMap, source.GetTexture(MetallicGlossMap));
                material.EnableKeyword("_METALLICSPECGLOSSMAP");
            }
            if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, tint);
            if (material.HasProperty(EmissionColor))
            {
                // Emission is cut to 13%, so the Ignivar colour (1, 0.075, 0.008) becomes about
                // (0.13, 0.0098, 0.001).
                material.SetColor(EmissionColor, emission * 0.13f);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// The trigger is set only when the controller declares a Trigger parameter with exactly
        /// this name, so a controller without it gets no SetTrigger call.
        /// </summary>
        void SetTriggerIfPresent(string parameterName)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return;
            foreach (var parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == parameterName)
                {
                    animator.SetTrigger(parameterName);
                    return;
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order search that checks the parent itself first and returns the first
        /// exact, case-sensitive name match, or null if there is none.
        /// </summary>
        static Transform FindDeepChild(Transform parent, string exactName)
        {
            if (parent.name == exactName) return parent;
            for (var i = 0; i < parent.childCount; i++)
            {
                var found = FindDeepChild(parent.GetChild(i), exactName);
                if (found != null) return found;
            }
            return null;
        }

        void OnDestroy()
        {
            // Bind(null) removes the event handlers before the materials are released.
            Bind(null);
            foreach (var material in ownedMaterials) if (material != null) Destroy(material);
            ownedMaterials.Clear();
        }
    }
}
