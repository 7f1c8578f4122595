/*
 * Temporarily takes over a combatant's Animator to scrub clips from a bank loaded through
 * Resources frame by frame, and spawns short-lived lightning, glow, ring, dust, ray and mote
 * effects around it. Begin records the animator's controller, root motion and culling mode, swaps
 * in the bank controller and registers the session in a static per-combatant map. Callers then
 * drive the session with PlayClip and the charge, bolt, Istari and word methods. Each LateUpdate
 * re-poses the animator from the current phase, emits timed charge effects, and moves, rebuilds or
 * expires every live effect. Complete restores the animator but lets effects finish first; Cancel,
 * also fired by the owner's death or an impact handoff, restores and destroys at once.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Characters.R27;
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    // R76.20.11. Revealed Altheron source presentation replacement - runtime owner.
    //
    // The live pose, meshes, sockets and textures all come from the source bank.
    [DefaultExecutionOrder(20000)]
    public sealed class BradazaWizardSourceFxR76211 : MonoBehaviour
    {
        /// <summary>
        /// Time an outward ring takes to grow from the centre to its full radius in DrawRing; after
        /// that it holds its radius and only fades.
        /// </summary>
        public const float WordWaveSeconds = 0.35714287f;
        /// <summary>
        /// Shared across all sessions and filled lazily by the Bank property; Reset clears it.
        /// </summary>
        static BradazaWizardSourceBankR76211 bank;
        Combatant owner;
        GameObject visualRoot;
        BradazaCharacterAnimationsR27 driver;
        Animator animator;
        RuntimeAnimatorController originalController;
        /// <summary>
        /// ownsPose is true from Begin until Restore. complete stops new periodic effects while
        /// existing ones drain. cancelling makes Complete, Cancel and LateUpdate ignore further
        /// calls.
        /// </summary>
        bool originalRootMotion, ownsPose, complete, cancelling;
        AnimatorCullingMode originalCulling;
        Transform sword, staff;
        BradazaWizardClipR76211 phase;
        /// <summary>
        /// All of these timers are absolute Time.time values; a charge or word phase is active
        /// while now is below its "until" value.
        /// </summary>
        float phaseStart, phaseSeconds, chargeUntil, nextChargeBolt;
        float nextSwordGlow, wordUntil, nextWordRing, nextMote, wordRadius;
        /// <summary>
        /// A negative value means no staff flare is pending; LateUpdate fires it once and resets it
        /// to -1.
        /// </summary>
        float istariFlareAt = -1f;
        /// <summary>
        /// Holds at most one session per combatant. Begin replaces an entry, and Restore removes an
        /// entry only when it still points at the same instance.
        /// </summary>
        static readonly Dictionary<Combatant, BradazaWizardSourceFxR76211> sessions =
            new Dictionary<Combatant, BradazaWizardSourceFxR76211>();
        /// <summary>
        /// Height grid sampled once when the word charge starts, then shared by the charge rings,
        /// motes and the later burst.
        /// </summary>
        TerrainPatch wordGround;
        /// <summary>
        /// Materials keyed by texture name plus blend mode, so effects with the same texture and
        /// mode share one instance; all of them are destroyed in OnDestroy.
        /// </summary>
        readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        readonly List<Effect> effects = new List<Effect>();
        Mesh quad;
        MaterialPropertyBlock properties;
        int tintProperty;
        /// <summary>
        /// BoltSegments is segments per bolt strand, RingSegments is steps around a ring, and
        /// RingRows is the number of radial rows. Once MaxEffects effects are live, Make returns
        /// null and no new effects appear.
        /// </summary>
        const int BoltSegments = 24, RingSegments = 96, RingRows = 5, MaxEffects = 100;
        void Awake() { EnsureRenderState(); }
        /// <summary>
        /// Idempotent: the null check on the property block means the shader ID lookup runs only
        /// once. Begin and Draw call it again so the block exists no matter which runs first.
        /// </summary>
        void EnsureRenderState()
        {
            if (properties != null) return;
            properties = new MaterialPropertyBlock();
            tintProperty = Shader.PropertyToID("_Color");
        }
        /// <summary>
        /// Clears static state when the runtime subsystems register, so a play session started
        /// without a domain reload does not keep a stale bank or sessions from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            bank = null;
            sessions.Clear();
        }
        /// <summary>
        /// Removing before adding keeps exactly one subscription even if this runs more than once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void InstallImpactHandoff()
        {
            BradazaImpactMotionR76210.PreparePresentationR76210 -= HandOffToImpact;
            BradazaImpactMotionR76210.PreparePresentationR76210 += HandOffToImpact;
        }
        /// <summary>
        /// When the impact system prepares its presentation for a victim, that victim's session is
        /// cancelled so the animator controller and pose are restored first.
        /// </summary>
        static void HandOffToImpact(Combatant victim)
        {
            if (victim != null && sessions.TryGetValue(victim, out var source) &&
                source != null) source.Cancel();
        }
        /// <summary>
        /// Loads lazily. If the asset is missing the field stays null, and the load is retried on
        /// the next access.
        /// </summary>
        static BradazaWizardSourceBankR76211 Bank
        {
            get { if (bank == null) bank = Resources.Load<BradazaWizardSourceBankR76211>(
                    "BradazaWizardR76211/SourceBank"); return bank; }
        }
        /// <summary>
        /// Checks run in order: actor and visual root, a ready animation driver, a loaded and valid
        /// bank, support for both effect shaders, and then every bank bone path under the animator.
        /// The first failure sets reason and returns false. On success reason stays null.
        /// </summary>
        public static bool Ready(Combatant actor, out string reason)
        {
            reason = null;
            if (actor == null || actor.VisualRoot == null) { reason = "Altheron modeli hazır değil."; return false; }
            var animations = actor.VisualRoot.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            if (animations == null || !animations.ReadyR314) { reason = "Altheron Animator'ı hazır değil."; return false; }
            var value = Bank;
            if (value == null || !value.Valid)
            {
                reason = "R76.20.11 Altheron kaynak kurulumu tamamlanmadı; Play kapalıyken Bradaza menüsündeki kaynak kurulumunu çalıştır.";
                return false;
            }
            if (!value.additiveShader.isSupported || !value.alphaShader.isSupported)
            {
                reason = "Altheron kaynak efekt shader'ı bu görüntüleyicide desteklenmiyor."; return false;
            }
            foreach (var path in value.bonePaths)
                if (animations.Animator.transform.Find(path) == null) { reason = "Altheron kaynak iskeleti eşleşmedi: " + path; return false; }
            return true;
        }
        /// <summary>
        /// Returns 0 when the bank or the clip is missing, so callers get a zero duration rather
        /// than an exception.
        /// </summary>
        public static float ClipSeconds(BradazaWizardClipR76211 value)
        {
            var clip = Bank != null ? Bank.Clip(value) : null;
            return clip != null ? clip.length : 0f;
        }
        /// <summary>
        /// Reports the phase only while the session still owns the pose; after Restore or with no
        /// session it returns null.
        /// </summary>
        public static string CurrentPhaseR76217(Combatant actor)
        {
            return actor != null && sessions.TryGetValue(actor, out var source) &&
                   source != null && source.ownsPose ? source.phase.ToString() : null;
        }
        /// <summary>
        /// Returns null when Ready fails. The original controller, root motion and culling are
        /// stored before they are changed, so Restore can put them back. Root motion is turned off
        /// and culling forced to AlwaysAnimate so the scrubbed pose is evaluated even off screen.
        /// Update(0) applies the new controller at once.
        /// </summary>
        public static BradazaWizardSourceFxR76211 Begin(Combatant actor)
        {
            if (!Ready(actor, out var reason)) return null;
            // Only one session per actor.
            if (sessions.TryGetValue(actor, out var previous) && previous != null) previous.Cancel();
            var go = new GameObject("Bradaza_Altheron_Source_R76211");
            var value = go.AddComponent<BradazaWizardSourceFxR76211>();
            value.EnsureRenderState();
            value.owner = actor;
            value.visualRoot = actor.VisualRoot;
            value.driver = actor.VisualRoot.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            value.animator = value.driver.Animator;
            value.originalController = value.animator.runtimeAnimatorController;
            value.originalRootMotion = value.animator.applyRootMotion;
            value.originalCulling = value.animator.cullingMode;
            value.sword = FindBone(actor.VisualRoot.transform, "B_SWORDBONE");
            // Uses the STAFF_LIGHT bone when present and otherwise falls back to STAFF; both may
            // be null, in which case Anchor uses the owner's aim point.
            value.staff = FindBone(actor.VisualRoot.transform, "STAFF_LIGHT") ?? FindBone(actor.VisualRoot.transform, "STAFF");
            value.animator.applyRootMotion = false;
            value.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            value.animator.runtimeAnimatorController = Bank.controller;
            value.animator.Update(0f);
            value.ownsPose = true;
            sessions[actor] = value;
            // Subscribed here and removed in Restore, so death cancels the session.
            actor.Died += value.Died;
            return value;
        }
        /// <summary>
        /// Returns 0 and changes nothing unless the session owns the pose and the bank has both the
        /// clip and an animator state named "Base Layer." plus the enum name. Otherwise it returns
        /// the phase duration it chose.
        /// </summary>
        public float PlayClip(BradazaWizardClipR76211 value, float seconds = 0f)
        {
            if (!ownsPose || animator == null || Bank == null) return 0f;
            var clip = Bank.Clip(value);
            int state = Animator.StringToHash("Base Layer." + value);
            if (clip == null || !animator.HasState(0, state)) return 0f;
            phase = value; phaseStart = Time.time;
            // LightningLoop always uses the clip length as its loop period. Other clips are
            // stretched to seconds when positive. For example, a 2 s clip with seconds 1 gives
            // phaseSeconds 1, and SamplePose then plays it at double speed.
            phaseSeconds = value == BradazaWizardClipR76211.LightningLoop || seconds <= 0f
                ? clip.length : seconds;
            // The flare lands one second into the source clip, scaled to playback speed. For a 2 s
            // clip played over 1 s, it fires 0.5 s from now, which is normalized time 0.5.
            istariFlareAt = value == BradazaWizardClipR76211.Istari
                ? Time.time + phaseSeconds * (1f / clip.length) : -1f;
            // Ending the lightning phase stops further charge bolts at once.
            if (value == BradazaWizardClipR76211.LightningEnd) chargeUntil = 0f;
            // Samples immediately so the new pose shows this frame instead of waiting for
            // LateUpdate.
            SamplePose();
            return phaseSeconds;
        }
        public void LightningCharge(float seconds)
        {
            if (owner == null) return;
            // The charge lasts at least 0.1 s.
            chargeUntil = Time.time + Mathf.Max(0.1f, seconds);
            // The first charge bolt is delayed in proportion to the charge length. A 2.4 s charge
            // waits 14/30 ≈ 0.467 s, and a 1.2 s charge waits about 0.233 s. The sword glow starts
            // at the same moment.
            nextChargeBolt = Time.time + 14f / 30f * seconds / 2.4f;
            nextSwordGlow = nextChargeBolt;
        }
        public void LightningBolt(Combatant target, float seconds = 20f / 30f)
        {
            if (target == null || owner == null) return;
            // Life is clamped to 0.15–1.2 s. Make returns null when the effect cap is reached, and
            // then no bolt, glow or flash is added.
            var value = Make(Kind.Bolt, Bank.lightning, false,
                Mathf.Clamp(seconds, 0.15f, 1.2f));
            if (value == null) return;
            value.anchor = sword; value.target = target; value.targetAnchor = TargetBone(target);
            value.origin = Anchor(sword); value.end = TargetPoint(value);
            // Channel values above 1 act as an HDR tint; Draw multiplies this tint by the
            // white-blue-black ramp.
            value.color = new Color(3f, 3f, 3f, 1f);
            // The seed offsets the jitter phase so bolts spawned together do not share a shape.
            value.seed = UnityEngine.Random.value * 20f;
            PrepareBolt(value, 5);
            Glow(Bank.charge, sword, Anchor(sword), 0.25f, 0.9f, 1.6f, new Color(0.30f, 1.5f, 3.0f, 1));
            Glow(Bank.flash, null, value.end, 0.35f, 0.5f, 2.3f, new Color(0.6f, 1.7f, 3f, 1));
        }
        /// <summary>
        /// Builds its Ray effect directly instead of going through Make, so it is added even when
        /// the effect cap is reached. The three shaft meshes and textures come from the bank by
        /// index, and Draw later scales the shared root to span from the staff to the target.
        /// </summary>
        public void Istari(Combatant target, float seconds = 0.8f)
        {
            if (owner == null || target == null) return;
            var effect = new Effect
            {
                kind = Kind.Ray, root = Child("Istari_EXLightShafts01"), born = Time.time,
                life = Mathf.Clamp(seconds, 0.3f, 2f), anchor = staff, target = target,
                targetAnchor = TargetBone(target),
                color = new Color(2.4f, 2.6f, 3.0f, 0.65f), renderers = new Renderer[3]
            };
            // The start point is not stored here; Draw reads it from the staff anchor each frame.
            effect.end = TargetPoint(effect);
            for (int i = 0; i < 3; i++)
            {
                var shaft = new GameObject("Native_Shaft_" + i);
                shaft.transform.SetParent(effect.root.transform, false);
                shaft.AddComponent<MeshFilter>().sharedMesh = Bank.istariMeshes[i];
                var renderer = shaft.AddComponent<MeshRenderer>();
                ConfigureRenderer(renderer, Material(Bank.istariTextures[i], false));
                effect.renderers[i] = renderer;
            }
            effects.Add(effect);
            Glow(Bank.staffFlare, staff, Anchor(staff), seconds, 1.1f, 2.3f, new Color(3.2f, 3.1f, 2.8f, 1));
            Glow(Bank.flash, null, effect.end, 0.55f, 1.2f, 3.2f, new Color(1.9f, 2.2f, 3f, 1));
        }
        /// <summary>
        /// Radius is clamped to 1–40. Motes start at once and the first inward ring follows 5/30 s
        /// later. The terrain is sampled once around the owner's position at this moment.
        /// </summary>
        public void WordCharge(float seconds, float radius = 30)
        {
            if (owner == null) return;
            wordRadius = Mathf.Clamp(radius, 1f, 40f);
            wordUntil = Time.time + Mathf.Max(0.1f, seconds);
            nextWordRing = Time.time + 5f / 30f;
            nextMote = Time.time;
            wordGround = new TerrainPatch(owner.transform.position, wordRadius);
        }
        public void WordBurst(Vector3 centre, float radius)
        {
            // Ends the charge so LateUpdate stops spawning inward rings and motes.
            wordUntil = 0f;
            radius = Mathf.Clamp(radius, 1f, 40f);
            // Reuses the charge grid when one exists. That grid is centred on the owner's position
            // at charge time, and Height clamps points beyond it to its edge values.
            var ground = wordGround ?? new TerrainPatch(centre, radius);
            for (int i = 0; i < 3; i++)
            {
                var ring = Ring(centre, radius, 40f / 30f, false, ground);
                if (ring != null)
                {
                    // Pushing born later gives each ring a negative age at first; LateUpdate keeps
                    // a ring's root hidden until its age reaches 0, so the three rings appear
                    // 0.035 s apart.
                    ring.born += i * 0.035f;
                    ring.color = new Color(0.53333336f, 0.6745098f, 1f, i == 0 ? 1 : 0.5f);
                }
            }
            // The flash end size is capped: a radius of 30 gives min(15, 16.5) = 15. Likewise the
            // vortex below gives min(12, 12) = 12.
            Glow(Bank.flash, null, centre + Vector3.up * 1.2f, 0.33333334f, 2f, Mathf.Min(15f, radius * 0.55f), new Color(0.34901962f, 0.65882355f, 1f, 1));
            Glow(Bank.vortex, null, centre + Vector3.up * 0.7f, 0.8f, 3f, Mathf.Min(12f, radius * 0.4f), new Color(0.53333336f, 0.6745098f, 1f, 0.8f));
            for (int i = 0; i < 32; i++)
            {
                var mote = Make(Kind.Dust, Bank.dust, true, UnityEngine.Random.Range(1.4f, 2f));
                // Stops spawning once Make hits the effect cap.
                if (mote == null) break;
                // Each of the 32 motes gets its own slice of the circle plus up to half a slice of
                // random jitter. For example, mote 8 lands between 90° and 95.6°.
                float angle = (i + UnityEngine.Random.value * 0.5f) / 32f * Mathf.PI * 2f;
                mote.origin = centre;
                mote.direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                mote.radius = radius * UnityEngine.Random.Range(0.65f, 1f);
                mote.size = UnityEngine.Random.Range(0.9f, 1.7f);
                mote.endSize = UnityEngine.Random.Range(3f, 5f);
                mote.ground = ground; mote.color = new Color(0.71f, 0.75f, 0.77f, 0.32f);
            }
        }
        /// <summary>
        /// Gives the animator back at once but lets live effects play out. LateUpdate destroys the
        /// object when the list empties. Calls made during a cancel are ignored.
        /// </summary>
        public void Complete()
        {
            if (cancelling) return;
            complete = true; chargeUntil = wordUntil = 0f; Restore();
            if (effects.Count == 0) Destroy(gameObject);
        }
        public void Cancel()
        {
            if (cancelling) return;
            // Deactivating hides all effect children this frame, because Destroy only takes effect
            // at the end of the frame. Deactivation also triggers OnDisable, whose Restore is then
            // a no-op.
            cancelling = true; chargeUntil = wordUntil = 0f; Restore(); gameObject.SetActive(false); Destroy(gameObject);
        }
        void Died(Combatant actor, DamageInfo hit) { Cancel(); }
        /// <summary>
        /// Safe to call more than once: session cleanup runs each time, but the animator is
        /// restored only while ownsPose is still set.
        /// </summary>
        void Restore()
        {
            // The plain reference check still reaches the dictionary cleanup when the owner has
            // already been destroyed, while the Unity null check guards the event unsubscribe.
            if ((object)owner != null) { if (owner != null) owner.Died -= Died;
                if (sessions.TryGetValue(owner, out var current) && current == this)
                    sessions.Remove(owner); }
            if (!ownsPose) return; ownsPose = false;
            bool alive = owner != null && visualRoot != null && owner.VisualRoot == visualRoot &&
                         visualRoot.activeInHierarchy;
            // Restores the controller only if the bank controller is still installed, so a
            // controller swapped in meanwhile by other code is left alone. Speed goes back to 1
            // because SamplePose froze it at 0.
            if (animator != null && animator.runtimeAnimatorController == Bank?.controller)
            {
                animator.runtimeAnimatorController = originalController;
                animator.applyRootMotion = originalRootMotion; animator.cullingMode = originalCulling;
                animator.speed = 1f;
                // Only an owner that is still present and active gets a follow-up pose. It plays
                // death if the owner is dead, or idle when no impact motion is running; it is
                // paused when the owner cannot act.
                if (alive && driver != null && animator.isActiveAndEnabled)
                {
                    animator.Update(0f);
                    if (!owner.IsAlive) driver.Death();
                    else if (!BradazaImpactMotionR76210.IsActive(owner) && driver.Definition != null)
                    {
                        driver.TryPlayR314(driver.Definition.idleClip, 0, true);
                        driver.Pause(!owner.CanAct);
                    }
                }
            }
        }
        /// <summary>
        /// Scrubs instead of playing: speed stays 0 and the state is replayed each frame at a
        /// normalized time derived from the elapsed time, then evaluated at once with Update(0).
        /// </summary>
        void SamplePose()
        {
            if (!ownsPose || animator == null || !animator.isActiveAndEnabled) return;
            float t = Mathf.Max(0f, Time.time - phaseStart) / Mathf.Max(0.01f, phaseSeconds);
            // The loop wraps, while other clips stop just short of 1 so they hold their last
            // frame. For example, with phaseSeconds 1.5 and 2.25 s elapsed, LightningLoop samples
            // 0.5 and other clips sample 0.99999.
            if (phase == BradazaWizardClipR76211.LightningLoop) t = Mathf.Repeat(t, 1f);
            else t = Mathf.Min(0.99999f, t);
            animator.speed = 0f;
            animator.Play(Animator.StringToHash("Base Layer." + phase), 0, t);
            animator.Update(0f);
        }
        /// <summary>
        /// The high execution order set on the class makes this run after default-order scripts, so
        /// the scrubbed pose overrides their animator changes. The session is cancelled whenever
        /// the owner is gone, dead, inactive, has a different visual root, or cannot act while the
        /// pose is held.
        /// </summary>
        void LateUpdate()
        {
            if (cancelling) return;
            if (owner == null || !owner.IsAlive || owner.VisualRoot != visualRoot ||
                !owner.gameObject.activeInHierarchy) { Cancel(); return; }
            if (ownsPose && (!owner.CanAct || animator == null || !animator.isActiveAndEnabled))
                { Cancel(); return; }
            SamplePose();
            float now = Time.time;
            if (!complete)
            {
                if (istariFlareAt >= 0f && now >= istariFlareAt)
                { istariFlareAt = -1f;
                  Glow(Bank.staffFlare, staff, Anchor(staff), 0.9f,
                      0.45f, 1.4f, new Color(2.8f, 2.65f, 2.2f, 1)); }
                // Sky bolts repeat every 0.6 s while the charge lasts, with three strands each.
                // Their end point is recomputed in DrawBolt from this offset, rotated by the
                // owner's facing.
                if (now < chargeUntil && now >= nextChargeBolt)
                {
                    nextChargeBolt = now + 0.6f;
                    var bolt = Make(Kind.Bolt, Bank.lightning, false, 20f / 30f);
                    if (bolt != null)
                    {
                        bolt.anchor = sword; bolt.origin = Anchor(sword); bolt.sky = true;
                        // Accumulation vector towards the sky - not the strike vector.
                        bolt.offset = new Vector3(UnityEngine.Random.Range(-2.5f,2.5f),30f,
                            UnityEngine.Random.Range(-2.5f,2.5f));
                        bolt.color = new Color(2.4f, 2.6f, 3f, 0.85f);
                        bolt.seed = UnityEngine.Random.value * 20f;
                        PrepareBolt(bolt, 3);
                    }
                }
                // The sword pulses every 0.18 s during a charge, and for as long as the loop phase
                // holds the pose.
                if (now < chargeUntil || (ownsPose && phase == BradazaWizardClipR76211.LightningLoop))
                {
                    if (now >= nextSwordGlow)
                    {
                        nextSwordGlow = now + 0.18f;
                        Glow(Bank.charge, sword, Anchor(sword), 0.3f,
                            0.5f, 1.4f, new Color(0.25f, 1.3f, 2.8f, 0.8f));
                    }
                }
                if (now < wordUntil)
                {
                    // The centre follows the owner's current position, while heights still come
                    // from the grid sampled when the charge began.
                    var centre = owner.transform.position;
                    // An inward ring and a centre glow repeat every 0.55 s.
                    if (now >= nextWordRing) { nextWordRing = now + 0.55f; Ring(centre, wordRadius, 0.9f, true, wordGround); 
                        Glow(Bank.centre, null, centre + Vector3.up, 0.7f, 0.8f, 3.2f, new Color(0.7f, 1.2f, 2.6f, 0.85f)); }
                    if (now >= nextMote)
                    {
                        // Three orbiting motes spawn every 0.08 s, each placed at 25–85% of the
                        // word radius.
                        nextMote = now + 0.08f;
                        for (int i = 0; i < 3; i++) { var m = Make(Kind.Mote, Bank.vortex, false, 1.3f);
                            if (m == null) break; m.origin = centre;
                            m.radius = UnityEngine.Random.Range(0.25f, 0.85f) * wordRadius;
                            m.seed = UnityEngine.Random.value * Mathf.PI * 2f; m.size = UnityEngine.Random.Range(0.35f, 0.8f);
                            m.color = new Color(0.55f, 1.2f, 2.5f, 0.75f); m.ground = wordGround; }
                    }
                }
            }
            // Without a main camera, effects still age and expire but are not drawn.
            var camera = Camera.main;
            // Iterates backwards so RemoveAt does not skip the element that follows.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                var effect = effects[i]; float age = now - effect.born;
                if (effect.root == null || age >= effect.life) { Remove(effect); effects.RemoveAt(i); }
                else { effect.root.SetActive(age >= 0); if (age >= 0 && camera != null) Draw(effect, age, camera); }
            }
            if (complete && effects.Count == 0) Destroy(gameObject);
        }
        /// <summary>
        /// Returns null at the cap or for a missing texture, and life is at least 0.05 s. Sprite
        /// kinds share the unit quad, while bolts and rings get their own dynamic mesh from
        /// PrepareBolt or Ring.
        /// </summary>
        Effect Make(Kind kind, Texture2D texture, bool alpha, float life)
        {
            if (effects.Count >= MaxEffects || texture == null) return null;
            var effect = new Effect
            {
                kind = kind, root = Child("Source_" + kind + "_" + texture.name),
                born = Time.time, life = Mathf.Max(0.05f, life), color = Color.white
            };
            var renderer = effect.root.AddComponent<MeshRenderer>();
            ConfigureRenderer(renderer, Material(texture, alpha));
            effect.renderers = new Renderer[] { renderer };
            effect.root.AddComponent<MeshFilter>();
            if (kind != Kind.Bolt && kind != Kind.Ring) effect.root.GetComponent<MeshFilter>().sharedMesh = Quad();
            effects.Add(effect); return effect;
        }
        GameObject Child(string name)
        { var go = new GameObject(name); go.transform.SetParent(transform,false); return go; }
        Material Material(Texture2D texture, bool alpha)
        {
            string key = texture.name + (alpha ? "_alpha" : "_add");
            // The shader is chosen by blend mode: alpha-blended or additive.
            if (!materials.TryGetValue(key, out var value)) { value = new Material(alpha ? Bank.alphaShader : Bank.additiveShader) { name = "R76211_" + key, mainTexture = texture }; materials.Add(key, value); }
            return value;
        }
        static void ConfigureRenderer(MeshRenderer renderer, Material material)
        { renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
        /// <summary>
        /// Built once, a unit square centred on the origin, and shared by every sprite effect;
        /// OnDestroy frees it.
        /// </summary>
        Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh { name = "R76211_Source_Sprite" };
            quad.vertices = new[] { new Vector3(-0.5f,-0.5f,0), new Vector3(0.5f,-0.5f,0), new Vector3(0.5f,0.5f,0), new Vector3(-0.5f,0.5f,0) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }; quad.colors = new[] { Color.white, Color.white, Color.white, Color.white }; quad.triangles = new[] { 0,1,2,0,2,3 }; quad.RecalculateBounds(); return quad;
        }
        /// <summary>
        /// Glows are camera-facing sprites that follow the anchor when one is given and otherwise
        /// stay at the given point.
        /// </summary>
        void Glow(Texture2D texture, Transform anchor, Vector3 at, float seconds, float size, float endSize, Color color)
        { var effect = Make(Kind.Glow,texture,false,seconds); if (effect==null) return; effect.anchor=anchor; effect.origin=at; effect.size=size; effect.endSize=endSize; effect.color=color; }
        /// <summary>
        /// The ring is a flat band of RingRows concentric rows with RingSegments + 1 vertices each.
        /// The last vertex repeats the first angle so the seam gets its own UVs. Vertices are
        /// filled each frame by DrawRing.
        /// </summary>
        Effect Ring(Vector3 centre, float radius, float seconds, bool inward, TerrainPatch ground)
        {
            var effect = Make(Kind.Ring, Bank.ring, false, seconds);
            if (effect == null) return null;
            effect.origin = centre; effect.radius = radius; effect.inward = inward; effect.ground = ground;
            effect.color = new Color(0.500f, 1f, 2.1f, inward ? 0.55f : 1f);
            // 6·97 − 97 = 5·97 = 485 vertices, and 4 row gaps × 96 segments × 6 indices = 2304
            // triangle indices.
            int vertices = (RingRows + 1) * (RingSegments + 1) - (RingSegments + 1); // 485
            effect.vertices=new Vector3[vertices];
            effect.uv=new Vector2[vertices]; effect.colors=new Color[vertices];
            effect.triangles=new int[(RingRows-1)*RingSegments*6]; int t=0;
            for (int row=0;row<RingRows-1;row++)
                for (int seg=0;seg<RingSegments;seg++)
                {
                    // Vertex a is in the current row and vertex b is directly outward in the next
                    // row; two triangles fill each cell.
                    int a=row*(RingSegments+1)+seg,b=a+RingSegments+1;
                    effect.triangles[t++]=a; effect.triangles[t++]=b; effect.triangles[t++]=a+1;
                    effect.triangles[t++]=a+1; effect.triangles[t++]=b; effect.triangles[t++]=b+1;
                }
            effect.mesh=new Mesh { name="R76211_Terrain_Source_Ring" };
            effect.mesh.MarkDynamic();
            effect.root.GetComponent<MeshFilter>().sharedMesh=effect.mesh;
            return effect;
        }
        /// <summary>
        /// Each strand is a ribbon of BoltSegments + 1 vertex pairs. Five strands give 5·25·2 = 250
        /// vertices and 5·24·6 = 720 indices. Vertices a and a+1 are the two edges at one step, and
        /// a+2 and a+3 are the next step.
        /// </summary>
        static void PrepareBolt(Effect effect, int strands)
        {
            int verts=strands*(BoltSegments+1)*2;
            effect.vertices=new Vector3[verts]; effect.uv=new Vector2[verts]; effect.colors=new Color[verts];
            effect.triangles=new int[strands*BoltSegments*6]; int t=0;
            for (int strand=0;strand<strands;strand++)
                for (int segment=0;segment<BoltSegments;segment++)
                {
                    int a=strand*(BoltSegments+1)*2+segment*2;
                    effect.triangles[t++]=a; effect.triangles[t++]=a+1; effect.triangles[t++]=a+2;
                    effect.triangles[t++]=a+1; effect.triangles[t++]=a+3; effect.triangles[t++]=a+2;
                }
            effect.mesh=new Mesh { name="R76211_EXLightningBolt04" };
            effect.mesh.MarkDynamic();
            effect.root.GetComponent<MeshFilter>().sharedMesh=effect.mesh;
        }
        /// <summary>
        /// Computes u, the life fraction from 0 to 1, places or rebuilds the effect for its kind,
        /// and derives the tint alpha. It then writes the tint through the shared property block to
        /// every renderer of the effect.
        /// </summary>
        void Draw(Effect effect, float age, Camera camera)
        {
            EnsureRenderState();
            float u = Mathf.Clamp01(age / effect.life); var color = effect.color;
            switch (effect.kind)
            {
                case Kind.Bolt:
                {
                    DrawBolt(effect, age, camera);
                    // White -> blue -> black over the bolt's life.
                    var sampled = u < 0.25f ? Color.Lerp(Color.white, new Color(0, 0.259f, 0.643f), u * 4f)
                        : Color.Lerp(new Color(0, 0.259f, 0.643f), Color.black, (u - 0.25f) / 0.75f);
                    color = new Color(effect.color.r*sampled.r, effect.color.g*sampled.g, effect.color.b*sampled.b, effect.color.a);
                    break;
                }
                // Inward charge rings fade in and then out along a sine curve; outward burst rings
                // fade linearly.
                case Kind.Ring: DrawRing(effect, age); color.a *= effect.inward ? Mathf.Sin(u*Mathf.PI) : 1f-u; break;
                case Kind.Ray:
                {
                    // Keeps tracking the target while it lives; after death the last end point is
                    // kept.
                    if (effect.target != null && effect.target.IsAlive) effect.end = TargetPoint(effect);
                    var start = effect.anchor != null ? effect.anchor.position : effect.origin;
                    var delta = effect.end - start; float length = Mathf.Max(0.05f, delta.magnitude);
                    effect.root.transform.position = start;
                    if (delta.sqrMagnitude>0.0001f) effect.root.transform.rotation = Quaternion.LookRotation(delta.normalized,Vector3.up);
                    // Shaft thickness follows length, clamped to 1–3: a 20-unit ray gets 2.4, and
                    // anything under about 8.3 units gets 1.
                    float shine = Mathf.Clamp(length*0.12f,1f,3f);
                    effect.root.transform.localScale = new Vector3(shine, shine, length);
                    // The alpha rises over the first 0.055 s and falls linearly to the end.
                    color.a *= Mathf.Min(1, age/0.055f)*(1-u); break;
                }
                case Kind.Dust:
                {
                    // Moves outward and reaches its full radius after 0.8 s, whatever its life.
                    var position = effect.origin + effect.direction * Mathf.Min(effect.radius,age*effect.radius/0.8f);
                    position.y=(effect.ground!=null?effect.ground.Height(position):effect.origin.y)+0.3f+u*1.4f;
                    // Alpha reaches its peak at a third of the life and is damped by (1 − u)
                    // throughout.
                    Sprite(effect,camera,position,Mathf.Lerp(effect.size,effect.endSize,u)); color.a*=Mathf.Sin(Mathf.Min(1,u*3)*Mathf.PI*.5f)*(1-u); break;
                }
                case Kind.Mote:
                {
                    // Spirals inward: the angle advances 3 radians over the life while the radius
                    // shrinks to 0. The height arcs up by 2.1 at mid-life.
                    float angle=effect.seed+u*3, radius=effect.radius*(1-u);
                    var position=effect.origin+new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);
                    position.y=(effect.ground!=null?effect.ground.Height(position):effect.origin.y)+0.6f+Mathf.Sin(u*Mathf.PI)*2.1f;
                    Sprite(effect,camera,position,effect.size*(1+u)); color.a*=Mathf.Sin(u*Mathf.PI); break;
                }
                default:
                    Sprite(effect,camera,effect.anchor!=null?effect.anchor.position:effect.origin,Mathf.Lerp(effect.size,effect.endSize,u));
                    color.a*=Mathf.Pow(1-u,1.2f); break;
            }
            properties.SetColor(tintProperty,color);
            foreach (var renderer in effect.renderers)
                if (renderer != null) renderer.SetPropertyBlock(properties);
        }
        /// <summary>
        /// Billboards by copying the camera rotation; scale never drops below 0.01.
        /// </summary>
        static void Sprite(Effect effect, Camera camera, Vector3 at, float size)
        { effect.root.transform.position=at; effect.root.transform.rotation=camera.transform.rotation; effect.root.transform.localScale=Vector3.one*Mathf.Max(.01f,size); }
        void DrawBolt(Effect effect, float age, Camera camera)
        {
            var start=effect.anchor!=null?effect.anchor.position:effect.origin;
            // Sky bolts point along the offset turned by the owner's rotation. Target bolts follow
            // a living target and otherwise keep their last end.
            if (effect.sky)
                effect.end=start+(owner!=null?owner.transform.rotation*effect.offset:effect.offset);
            else if (effect.target!=null && effect.target.IsAlive) effect.end=TargetPoint(effect);
            var delta=effect.end-start; float length=delta.magnitude;
            if (length<0.01f){ effect.root.SetActive(false); return; }
            // This axis is perpendicular to both the bolt and the view direction, so the ribbon
            // faces the camera. When the two are parallel the cross product is zero and the
            // camera's right vector is used instead.
            var axis=Vector3.Cross(delta.normalized,camera.transform.forward).normalized; if(axis.sqrMagnitude<.01f) axis=camera.transform.right;
            var depth=Vector3.Cross(delta.normalized,axis);
            int strands=effect.vertices.Length/((BoltSegments+1)*2);
            // Width is the largest of 0.4, 4.5% of the length, or 24 screen pixels at the
            // midpoint, then clamped to 0.4–1.6. A 20-unit bolt gets 0.9 unless 24 pixels is
            // wider.
            float radius=Mathf.Clamp(Mathf.Max(.4f,length*.045f,Pixels(camera,(start+effect.end)*.5f,24)),.4f,1.6f);
            // The jitter phase only changes in 1/30 s steps, so the bolt shape flickers in
            // discrete frames.
            float timelineFrame=Mathf.Floor(age*30f)/30f;
            for (int strand=0;strand<strands;strand++)
                for (int i=0;i<=BoltSegments;i++)
                {
                    // bell is 0 at both ends, which keeps the endpoints pinned to start and end.
                    float t=i/(float)BoltSegments, bell=Mathf.Sin(t*Mathf.PI);
                    // Sky bolts may wander further than strike bolts. Strand 0 is a
                    // narrower-spread core; the other strands are thinner ribbons at 0.42 alpha.
                    float spread=Mathf.Min(length*.08f,effect.sky?1.6f:.8f)*(strand==0?.35f:1);
                    float jitterPhase=effect.seed+strand*1.37f+timelineFrame*15f;
                    Vector3 center=Vector3.Lerp(start,effect.end,t)+axis*(Mathf.Sin(t*31+jitterPhase)*spread*bell)+
                                   depth*(Mathf.Sin(t*19+jitterPhase)*spread*.35f*bell);
                    int v=strand*(BoltSegments+1)*2+i*2;
                    float half=radius*(strand==0?1:.72f);
                    effect.vertices[v]=center-axis*half; effect.vertices[v+1]=center+axis*half;
                    effect.uv[v]=new Vector2(0,t); effect.uv[v+1]=new Vector2(1,t);
                    Color vertex=new Color(1,1,1,strand==0?1:.42f); effect.colors[v]=effect.colors[v+1]=vertex;
                }
            ApplyMesh(effect);
        }
        /// <summary>
        /// The fraction of the current radius used by each row; the outermost row reaches 8% beyond
        /// it.
        /// </summary>
        static readonly float[] RingRadii={0.45f,0.65f,0.85f,1f,1.08f};
        static void DrawRing(Effect effect, float age)
        {
            float u=Mathf.Clamp01(age/effect.life);
            // Inward rings shrink from the full radius towards 0, while outward rings grow
            // linearly and hold once age reaches WordWaveSeconds.
            float radius=effect.inward?effect.radius*Mathf.Pow(1-u,.85f):effect.radius*Mathf.Clamp01(age/WordWaveSeconds);
            radius=Mathf.Max(.1f,radius);
            for (int row=0;row<RingRows;row++)
                for (int seg=0;seg<=RingSegments;seg++)
                {
                    float nominal=RingRadii[row], angle=seg/(float)RingSegments*Mathf.PI*2;
                    var direction=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
                    var point=effect.origin+direction*(radius*nominal);
                    // Without a grid the ring sits 0.12 above the origin, matching the lift Height
                    // adds.
                    point.y=effect.ground!=null?effect.ground.Height(point):effect.origin.y+.12f;
                    int v=row*(RingSegments+1)+seg;
                    // With this scale the outermost row maps to 0.5 ± 0.38 in UV, which stays
                    // inside the texture.
                    effect.vertices[v]=point; effect.uv[v]=new Vector2(.5f+direction.x*nominal*.3515625f,.5f+direction.z*nominal*.3515625f);
                    // Inner and outer rows are transparent, so the band fades at both edges.
                    float alpha=row==0||row==RingRows-1?0:1;
                    effect.colors[v]=new Color(1,1,1,alpha);
                }
            ApplyMesh(effect);
        }
        /// <summary>
        /// Reassigns every array each frame; vertex counts never change after PrepareBolt or Ring
        /// sized them.
        /// </summary>
        static void ApplyMesh(Effect effect)
        { effect.mesh.vertices=effect.vertices; effect.mesh.uv=effect.uv; effect.mesh.colors=effect.colors; effect.mesh.triangles=effect.triangles; effect.mesh.RecalculateBounds(); }
        /// <summary>
        /// Converts a pixel count to world units at the point's depth. For example, a perspective
        /// camera with a 60° field of view, depth 10 and 1080 pixels of height sees 11.55 units, so
        /// 24 pixels is about 0.26 units. Depth never falls below 0.1.
        /// </summary>
        static float Pixels(Camera camera, Vector3 point, float pixels)
        {
            float worldHeight = camera.orthographic ? camera.orthographicSize*2 : Mathf.Max(.1f, Vector3.Dot(point-camera.transform.position,camera.transform.forward))*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad)*2;
            return worldHeight/Mathf.Max(1,camera.pixelHeight)*pixels;
        }
        /// <summary>
        /// Falls back to the owner's aim point, then to this object's position.
        /// </summary>
        Vector3 Anchor(Transform bone)
        { return bone != null ? bone.position : (owner != null ? owner.AimPoint : transform.position); }
        /// <summary>
        /// Case-insensitive search that includes inactive children and the root itself; it returns
        /// the first match in hierarchy order.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        { if (root==null) return null; foreach (var child in root.GetComponentsInChildren<Transform>(true)) if (string.Equals(child.name,name,StringComparison.OrdinalIgnoreCase)) return child; return null; }
        static Transform TargetBone(Combatant target)
        { return target!=null ? FindBone(target.VisualRoot != null ? target.VisualRoot.transform : target.transform, "BAT_PELVIS") : null; }
        /// <summary>
        /// Falls back from the pelvis bone to the target's aim point, then to the last stored end.
        /// </summary>
        static Vector3 TargetPoint(Effect effect)
        { return effect.targetAnchor!=null?effect.targetAnchor.position:(effect.target!=null?effect.target.AimPoint:effect.end); }
        /// <summary>
        /// Only the per-effect mesh and root are destroyed; materials and the quad are shared and
        /// freed in OnDestroy.
        /// </summary>
        void Remove(Effect effect) { if (effect.mesh!=null) Destroy(effect.mesh); if (effect.root!=null) Destroy(effect.root); }
        /// <summary>
        /// Gives the animator back whenever the component is disabled, including just before Cancel
        /// destroys it.
        /// </summary>
        void OnDisable() { Restore(); }
        void OnDestroy()
        {
            Restore();
            foreach (var effect in effects) if (effect.mesh!=null) Destroy(effect.mesh);
            foreach (var material in materials.Values) if (material!=null) Destroy(material);
            if (quad != null) Destroy(quad);
            effects.Clear(); materials.Clear();
        }
        /// <summary>
        /// A plain data holder whose fields are read differently per kind. For example, radius is a
        /// ring size for rings but a travel distance for dust and motes.
        /// </summary>
        sealed class Effect
        {
            public Kind kind; public GameObject root; public Mesh mesh; public Renderer[] renderers;
            public Transform anchor, targetAnchor; public Combatant target;
            public Vector3 origin, end, offset, direction;
            public float born, life, radius, size, endSize, seed;
            public bool sky, inward; public Color color; public TerrainPatch ground;
            public Vector3[] vertices; public Vector2[] uv; public Color[] colors;
            public int[] triangles;
        }
        /// <summary>
        /// A 17×17 grid of ground heights found by downward raycasts over a square around a point,
        /// read back with bilinear interpolation.
        /// </summary>
        sealed class TerrainPatch
        {
            const int Count=17;
            readonly Vector3 centre; readonly float extent;
            readonly float[,] heights=new float[Count,Count];
            readonly RaycastHit[] hits=new RaycastHit[40];
            public TerrainPatch(Vector3 at, float radius)
            {
                // The square covers at least 3 units and extends 15% past the radius. A radius of
                // 30 gives an extent of 34.5 and a grid spacing of 69/16 ≈ 4.31.
                centre=at; extent=Mathf.Max(3f,radius*1.15f);
                for (int iz=0;iz<Count;iz++)
                for (int ix=0;ix<Count;ix++)
                {
                    var sample=at+new Vector3(Mathf.Lerp(-extent,extent,ix/16f),0,
                        Mathf.Lerp(-extent,extent,iz/16f));
                    float best=float.PositiveInfinity;
                    float height=at.y;
                    // Each ray starts 20 above the sample and travels 45 down, covering heights
                    // from 20 above to 25 below it. It checks all layers and ignores triggers.
                    int count=Physics.RaycastNonAlloc(sample+Vector3.up*20f,Vector3.down,hits,45f,~0,QueryTriggerInteraction.Ignore);
                    for (int i=0;i<count;i++)
                    {
                        var hit=hits[i];
                        // Steep surfaces and colliders belonging to a combatant are skipped, and
                        // the nearest remaining hit wins. With no usable hit the sample keeps the
                        // centre's height.
                        if (hit.collider==null||hit.normal.y<.45f||hit.collider.GetComponentInParent<Combatant>()!=null) continue;
                        if (hit.distance<best){ best=hit.distance; height=hit.point.y; }
                    }
                    heights[ix,iz]=height;
                }
            }
            /// <summary>
            /// Maps the point into the range 0–16 of grid cells. The 15.999 clamp keeps ix + 1 and
            /// iz + 1 within the 17 entries, so points outside the square take edge heights. The
            /// result is lifted by 0.12.
            /// </summary>
            public float Height(Vector3 p)
            {
                float x=Mathf.Clamp((p.x-centre.x+extent)/(extent*2)*16,0,15.999f);
                float z=Mathf.Clamp((p.z-centre.z+extent)/(extent*2)*16,0,15.999f);
                int ix=Mathf.FloorToInt(x),iz=Mathf.FloorToInt(z);
                return Mathf.Lerp(Mathf.Lerp(heights[ix,iz],heights[ix+1,iz],x-ix),
                                  Mathf.Lerp(heights[ix,iz+1],heights[ix+1,iz+1],x-ix),z-iz)+0.12f;
            }
        }
        enum Kind { Bolt, Glow, Ring, Dust, Ray, Mote }
    }
}
