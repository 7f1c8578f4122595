/*
 * Two cosmetic components for characters. The first searches the character's visual hierarchy for
 * a named coil bone, at most once per second, until it finds it. It then parents a cylinder handle
 * to that bone and builds two line renderers. LateUpdate redraws both lines from the bone as a
 * drooping curve that reaches further and swings harder while an attack clip plays, and it slows
 * the walk clip to match movement speed. The second component binds at Start to the nearest
 * casting frost-mage controller in range. When the avalanche cloud child appears, it plays a
 * ground-anchored copy of a native effect once and hides the avalanche particle systems.
 */
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// Attaches a procedural cyan ice whip and a handle to the whip coil bone and
    /// slows the walk clip to the character's current movement speed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaIceDemonWhipR50 : MonoBehaviour
    {
        private const string WalkClip = "MUBALROG_WLKA_11143a8d";
        /// <summary>
        /// This is the movement speed at which the walk clip runs at animator speed 1.
        /// </summary>
        private const float SourceWalkSpeed = 1.9f;
        /// <summary>
        /// Each line has this many points, and point i sits at t = i / 12 along the curve.
        /// </summary>
        private const int Points = 13;
        private Combatant actor;
        private BradazaCharacterAnimationsR27 animationDriver;
        private Transform hand;
        private GameObject visual;
        private GameObject handle;
        private LineRenderer core;
        private LineRenderer aura;
        private Material coreMaterial;
        private Material auraMaterial;
        private Material handleMaterial;
        /// <summary>
        /// This is the unscaled time before which TryAttach will not search again, so a missing
        /// bone costs one hierarchy walk per second even when time scale is zero.
        /// </summary>
        private float nextBoneSearch;

        private void Awake()
        {
            actor = GetComponent<Combatant>();
            animationDriver = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            TryAttach();
        }

        private void TryAttach()
        {
            if (hand != null || Time.unscaledTime < nextBoneSearch) return;
            nextBoneSearch = Time.unscaledTime + 1f;
            // The search covers inactive children too. It uses the combatant's visual root when
            // there is one and otherwise this object's own hierarchy.
            Transform root = actor != null && actor.VisualRoot != null ? actor.VisualRoot.transform : transform;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "ZZZWHIPCOIL") continue;
                hand = t;
                break;
            }
            if (hand == null) return;

            visual = new GameObject("R50_Buz_Kirbaci");
            visual.transform.SetParent(root, false);
            // If neither shader exists, everything built so far is undone and hand is cleared, so
            // LateUpdate retries after the one-second delay.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                Destroy(visual);
                visual = null;
                hand = null;
                return;
            }
            coreMaterial = new Material(shader) { name = "R50_Buz_Kirbaci_Cekirdek" };
            auraMaterial = new Material(shader) { name = "R50_Buz_Kirbaci_Parilti" };
            // The handle is optional. Without a lit shader, the whip lines are still built but no
            // handle is created.
            Shader solidShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (solidShader != null)
            {
                handleMaterial = new Material(solidShader) { name = "R50_Buz_Kirbaci_Sapi" };
                Color handleColor = new Color(0.24f, 0.64f, 0.77f, 1f);
                // The colour goes to whichever property the chosen shader exposes, checking
                // _BaseColor first and then _Color.
                if (handleMaterial.HasProperty("_BaseColor")) handleMaterial.SetColor("_BaseColor", handleColor);
                else if (handleMaterial.HasProperty("_Color")) handleMaterial.SetColor("_Color", handleColor);
                handle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                handle.name = "R50_Kirbac_Sapi";
                // Parenting to the bone makes the handle follow the animation with no per-frame
                // code.
                handle.transform.SetParent(hand, false);
                handle.transform.localPosition = new Vector3(0f, 0f, 0.16f);
                handle.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                handle.transform.localScale = new Vector3(0.11f, 0.25f, 0.11f);
                MeshRenderer r = handle.GetComponent<MeshRenderer>();
                if (r != null) r.sharedMaterial = handleMaterial;
                Collider col = handle.GetComponent<Collider>();
                // The primitive's default collider is removed, so the handle takes no part in
                // physics.
                if (col != null) Destroy(col);
            }
            core = MakeLine("Buzlu_Orgusu", visual.transform, coreMaterial, 0.105f,
                new Color(0.76f, 0.97f, 1f, 1f), new Color(0.38f, 0.84f, 1f, 0.94f));
            aura = MakeLine("Soguk_Isik", visual.transform, auraMaterial, 0.19f,
                new Color(0.2f, 0.73f, 1f, 0.3f), new Color(0.13f, 0.62f, 1f, 0.04f));
        }

        private static LineRenderer MakeLine(string label, Transform parent, Material material, float width, Color start, Color end)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            // Points are in world space, so LateUpdate's world positions are used directly and the
            // parent transform does not move them.
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.widthMultiplier = width;
            // The width tapers to 78% at t = 0.72 and 7% at the tip, scaled by 0.105 for the core
            // and 0.19 for the aura.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.72f, .78f), new Keyframe(1f, .07f));
            line.startColor = start;
            line.endColor = end;
            line.numCapVertices = 4;
            line.numCornerVertices = 3;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void LateUpdate()
        {
            // Until the bone is found, each frame only retries the throttled attach.
            if (hand == null)
            {
                TryAttach();
                return;
            }
            // The whip stays hidden while the actor is missing or dead or the bone is inactive,
            // and it is shown again once all three checks pass.
            if (actor == null || !actor.IsAlive || !hand.gameObject.activeInHierarchy)
            {
                if (visual != null) visual.SetActive(false);
                return;
            }
            if (visual != null && !visual.activeSelf) visual.SetActive(true);

            // Keep the walk phase, but slow it to the game's current
            // movement speed.
            if (animationDriver != null && animationDriver.CurrentClip == WalkClip && actor.CanAct)
            {
                Animator animator = animationDriver.Animator;
                if (animator != null && animator.isActiveAndEnabled)
                {
                    // For example, a MoveSpeed of 0.95 gives 0.5, a MoveSpeed of 3.8 clamps to 1,
                    // and a MoveSpeed of 0.5 clamps up to 0.35. Differences of 0.025 or less are
                    // left alone, so the speed is not rewritten every frame.
                    float scale = Mathf.Clamp(actor.MoveSpeed / SourceWalkSpeed, 0.35f, 1f);
                    if (Mathf.Abs(animator.speed - scale) > 0.025f) animator.speed = scale;
                }
            }

            // The lines exist only after a successful attach.
            if (core == null || aura == null) return;
            Vector3 origin = hand.position;
            Vector3 forward = base.transform.forward;
            Vector3 side = base.transform.right;
            // The current clip counts as an attack when its name contains _ATK or _WIP.
            bool attacking = animationDriver != null &&
                             !string.IsNullOrEmpty(animationDriver.CurrentClip) &&
                             (animationDriver.CurrentClip.Contains("_ATK") || animationDriver.CurrentClip.Contains("_WIP"));
            float flutter = Mathf.Sin(Time.time * (attacking ? 8f : 2f)) * (attacking ? 0.55f : 0.14f);
            float reach = attacking ? 2.35f : 0.9f;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // At t = 0 the point is the bone position. At the idle tip (t = 1) it is 0.9
                // forward and 1.8 down, offset sideways by a 0.13 ripple plus the flutter. The
                // forward term grows with t squared, so the whip hangs first and curls out toward
                // the end.
                Vector3 p = origin + forward * (reach * t * t) + Vector3.down * (1.8f * t) +
                            side * (Mathf.Sin(t * 9f + Time.time * 2f) * 0.13f * t + flutter * t * t);
                core.SetPosition(i, p);
                // Both lines share the same points and differ only in width and colour.
                aura.SetPosition(i, p);
            }
        }

        /// <summary>
        /// Materials made with new Material are not destroyed along with this object, so they are
        /// destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (visual != null) Destroy(visual);
            if (handle != null) Destroy(handle);
            if (coreMaterial != null) Destroy(coreMaterial);
            if (auraMaterial != null) Destroy(auraMaterial);
            if (handleMaterial != null) Destroy(handleMaterial);
        }
    }

    /// <summary>
    /// Once the Frost Avalanche cloud appears, plays the native npc:K04_3 effect
    /// anchored to the ground and hides the avalanche particle systems.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaFrostAvalancheBridgeR50 : MonoBehaviour
    {
        private AbilityController caster;
        private Bradaza.Combat.Combatant owner;
        private float radius;
        /// <summary>
        /// This is set before the effect lookup, so the attempt happens once even if the lookup
        /// fails.
        /// </summary>
        private bool fired;

        /// <summary>
        /// The closest qualifying controller wins. On equal distances the first one found is kept,
        /// because an equal distance is skipped.
        /// </summary>
        private void Start()
        {
            float best = float.MaxValue;
            Vector3 here = transform.position;
            foreach (AbilityController a in FindObjectsByType<AbilityController>())
            {
                if (a == null || !a.IsFrostMage || !a.IsCasting) continue;
                AbilityDefinition[] abilities = a.Abilities;
                // The fifth ability supplies both the range check and the effect radius, so
                // controllers with fewer than five abilities are ignored.
                if (abilities == null || abilities.Length <= 4 || abilities[4] == null) continue;
                float distance = Vector3.Distance(a.transform.position, here);
                // A controller counts as in range up to 2 units beyond that ability's cast range.
                if (distance > abilities[4].CastRange + 2f || distance >= best) continue;
                var owner = a.GetComponent<Bradaza.Combat.Combatant>();
                if (owner == null) continue;
                caster = a;
                this.owner = owner;
                radius = abilities[4].EffectRadius;
                best = distance;
            }
        }

        private void LateUpdate()
        {
            // Without an owner bound at Start, the component does nothing.
            if (fired || owner == null || caster == null) return;
            // The check runs each frame until a direct child named Avalanche_Cloud exists.
            if (transform.Find("Avalanche_Cloud") == null) return;

            fired = true;
            var fx = BradazaNativeFxR316.Find("npc:K04_3");
            if (fx == null || !fx.HasPresentation || fx.events == null) return;

            // The JSON round trip builds a new binding object, so the edits below do not touch the
            // instance that Find returned.
            var anchored = JsonUtility.FromJson<BradazaFxBindingR316>(JsonUtility.ToJson(fx));
            anchored.sourceRadius = 75f;
            foreach (var ev in anchored.events)
            {
                if (ev == null) continue;
                ev.anchor = 1;
                ev.groundAnchor = true;
                ev.follow = false;
            }
            var player = new GameObject("R50_Buz_Buyucusu_Cig_Efekti")
                            .AddComponent<BradazaNativeFxPlayerR316>();
            player.transform.position = transform.position;
            // The radius is at least 1, so an EffectRadius of 0 becomes 1.
            player.Configure(anchored, owner, null, transform.position,
                Mathf.Max(1f, radius), 0.30f, 1f, false);
            player.Release(true);

            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                // The root's own system and any system whose name does not start with Avalanche_
                // are left running. The matching ones are stopped, cleared and have their renderer
                // disabled.
                if (system.transform == transform || !system.name.StartsWith("Avalanche_")) continue;
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = false;
            }
        }
    }
}
