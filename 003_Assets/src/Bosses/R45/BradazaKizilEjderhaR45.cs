/*
 * Takes over a K03 character at Awake by disabling its existing NPC brain and automatic skills,
 * then each frame picks an enemy within range, turns toward it and runs at most one attack
 * coroutine at a time. LateUpdate lifts the visual root to a bobbing flight height, and
 * groundBlend scales that lift down to zero while the boss lands for a melee strike. Attacks
 * rotate by count: every third one is a landing ground strike, and the others alternate between a
 * homing fireball and a four-tick breath cone. Death, respawn and disable events stop the running
 * attack and reset the pose; disabling also hands control back to the old brain. A separate
 * persistent component scans every half second and attaches this controller to any K03 NPC that
 * lacks it.
 */
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Moba.R76;
using UnityEngine;

namespace Bradaza.Bosses.R45
{
    /// <summary>The actual Kızıl Ejderha boss (separate from the K03 parkour NPC): hovers in flight, turns toward a detected enemy and delivers fireball, breath and landing ground attacks.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    public sealed class BradazaKizilEjderhaR45 : MonoBehaviour
    {
        /// <summary>
        /// The attack check compares squared horizontal distance against AttackRange squared, so
        /// height differences never block an attack.
        /// </summary>
        const float FlightHeight = 3.4f;
        const float DetectionRange = 25f;
        const float AttackRange = 19f;
        const float GroundAttackRange = 5.2f;
        static readonly Color Fire = new Color(1, 0.33f, 0.055f);

        Combatant actor;
        BradazaCharacterNpcR27 oldBrain;
        BradazaCharacterSkillsR29 skills;
        BradazaCharacterAnimationsR27 animationDriver;
        ProceduralCombatVfx vfx;
        BradazaAirBodyR37 airBody;
        Transform visual, mouth, aim;
        Vector3 visualRest, aimRest;
        string flightClip;
        Combatant target;
        Coroutine attack;
        /// <summary>
        /// 1 means full flight height and 0 means the visual sits at its rest pose on the ground;
        /// GroundStrike ramps it between the two.
        /// </summary>
        float groundBlend = 1f;
        float nextTargetSearch;
        float nextAttack;
        /// <summary>
        /// Until this time passes, LateUpdate does not force the flight clip back, so attack and
        /// landing animations can finish.
        /// </summary>
        float attackAnimationUntil;
        int attackCount;
        /// <summary>
        /// ready becomes true only after Awake finds every required part; dying is set by OnDied
        /// and cleared by OnRespawned.
        /// </summary>
        bool ready, dying;
        bool originalAutomatic, originalBrainEnabled;

        void Awake()
        {
            actor = GetComponent<Combatant>();
            oldBrain = GetComponent<BradazaCharacterNpcR27>();
            skills = GetComponent<BradazaCharacterSkillsR29>();
            animationDriver = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            vfx = GetComponent<ProceduralCombatVfx>();
            // If a requirement is missing, the component disables itself with ready still false,
            // so Update, LateUpdate and the restore in OnDisable all do nothing.
            if (actor == null || oldBrain == null || skills == null || actor.VisualRoot == null || oldBrain.CharacterId != "K03")
            {
                Debug.LogWarning("[BRADAZA R45] K03 uçuşu bağlanmadı: NPC, profil veya görsel kök eksik.", this); enabled = false; return;
            }
            visual = actor.VisualRoot.transform; visualRest = visual.localPosition;
            // The jaw bone is preferred and the head is the fallback; if neither exists,
            // MouthPoint uses an offset from the visual root instead.
            mouth = FindBone(visual, "BAT_JAW"); if (mouth == null) mouth = FindBone(visual, "BAT_HEAD");
            flightClip = oldBrain.Definition != null ? oldBrain.Definition.walkClip : null;
            if (vfx == null) vfx = gameObject.AddComponent<ProceduralCombatVfx>();
            originalBrainEnabled = oldBrain.enabled; originalAutomatic = skills.Automatic;
            // The old K03 brain stays attached but no longer drives the flight.
            oldBrain.SetExternalControllerR45(true); oldBrain.enabled = false;
            skills.Automatic = false;
            // The air body is bound only when both the mouth bone and the AimPoint transform
            // exist; GroundStrike and OnRespawned check the same pair before rebinding.
            aim = FindBone(transform, "AimPoint"); if (aim != null) aimRest = aim.localPosition;
            if (mouth != null && aim != null)
            {
                airBody = GetComponent<BradazaAirBodyR37>();
                if (airBody == null) airBody = gameObject.AddComponent<BradazaAirBodyR37>();
                airBody.BindR37(mouth, aim, 8f);
            }
            var match = FindAnyObjectByType<BradazaMobaMatchR765>();
            // Only the registration depends on the match; ready and the first attack time are
            // always set, so the first attack comes no earlier than 1.8 s after Awake.
            if (match != null) BradazaMobaSourceBalanceR76212.RegisterWorldUnit(match, actor, "K03"); ready = true; nextAttack = Time.time + 1.8f;
        }

        void OnEnable()
        {
            if (actor != null) { actor.Died += OnDied; actor.Respawned += OnRespawned; }
        }

        void OnDisable()
        {
            if (actor != null) { actor.Died -= OnDied; actor.Respawned -= OnRespawned; }
            if (attack != null) { StopCoroutine(attack); attack = null; }
            if (airBody != null) airBody.ClearR37();
            groundBlend = 1f;
            if (aim != null) aim.localPosition = aimRest;
            // While dying, the old brain stays disabled and the visual keeps the pose OnDied set,
            // so a dead boss is not handed back to the NPC brain.
            if (ready && !dying)
            {
                if (oldBrain != null) { oldBrain.SetExternalControllerR45(false); oldBrain.enabled = originalBrainEnabled; }
                if (skills != null) skills.Automatic = originalAutomatic;
                if (visual != null) visual.localPosition = visualRest;
            }
        }

        void Update()
        {
            if (!ready || dying || actor == null || !actor.IsAlive) return;
            if (Time.time >= nextTargetSearch)
            {
                // The search is throttled to once every 0.35 s; between searches the cached target
                // is rechecked with IsAlive below.
                nextTargetSearch = Time.time + 0.35f;
                target = skills.FindEnemy(DetectionRange);
            }
            if (target != null && target.IsAlive)
            {
                // Zeroing y keeps the turn to yaw only, and the 0.01 check avoids LookRotation on
                // a near-zero vector when the target stands directly below.
                Vector3 face = target.transform.position - transform.position; face.y = 0;
                if (face.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face.normalized), 150 * Time.deltaTime);
                // Requiring attack to be null keeps one attack at a time; every attack path clears
                // the field when it ends.
                if (attack == null && actor.CanAct && Time.time >= nextAttack && face.sqrMagnitude <= AttackRange * AttackRange)
                    attack = StartCoroutine(FireAttack(target));
            }
        }

        void LateUpdate()
        {
            if (!ready || dying || visual == null || actor == null || !actor.IsAlive) return;
            // With groundBlend at 1 the offset swings between 3.27 and 3.53 units (3.4 ± 0.13)
            // about every 3.5 s; at 0 the visual sits exactly at rest.
            visual.localPosition = visualRest + Vector3.up * groundBlend * (FlightHeight
                + Mathf.Sin(Time.time * 1.8f) * 0.13f);
            if (Time.time >= attackAnimationUntil && animationDriver != null && animationDriver.ReadyR314
                && !string.IsNullOrEmpty(flightClip) && animationDriver.CurrentClip != flightClip)
                animationDriver.TryPlayR314(flightClip, 0f, false);
        }

        System.Collections.IEnumerator FireAttack(Combatant victim)
        {
            // The count cycles attacks as 1 fireball, 2 breath, 3 landing, 4 breath, 5 fireball, 6
            // landing, and so on.
            attackCount++;
            string groundClip = oldBrain.Definition != null ? oldBrain.Definition.attackClipA : null;
            if (attackCount % 3 == 0 && victim != null)
            {
                // The 8 s cooldown covers the approach; Mathf.Max afterwards keeps it unless the
                // strike ran past it, guaranteeing at least 2 s after landing ends.
                nextAttack = Time.time + 8f;
                yield return ApproachLanding(victim);
                yield return GroundStrike(victim, groundClip);
                nextAttack = Mathf.Max(nextAttack, Time.time + 2f);
                attack = null; yield break;
            }
            bool breath = (attackCount % 2 == 0);
            // Breath gets the longer cooldown (6.5 s against 4.5 s) and the longer animation
            // window (2.4 s against 1.1 s).
            nextAttack = Time.time + (breath ? 6.5f : 4.5f);
            PlaySourceAnimation(breath ? "npc:K03_3" : "npc:K03_2", breath ? 2.4f : 1.1f);
            if (breath) yield return Breath(victim);
            else yield return Fireball(victim);
            attack = null;
        }

        // The flying body moves to ground near the target for the melee strike and rises again afterwards.
        // This keeps the single combatant/model; it does not create a second enemy body.
        System.Collections.IEnumerator ApproachLanding(Combatant victim)
        {
            if (!CanAttack(victim)) yield break;
            Vector3 start = transform.position;
            // The boss faces the victim, so this point lies 6 units short of the victim on the
            // boss's side; if no ground is found there the boss lands where it is.
            Vector3 desired = victim.transform.position - transform.forward * 6f;
            if (!TryLandingGround(desired, victim, out Vector3 destination)) destination = start;
            // Example: a flat distance of 18 gives 2 s and 4.5 gives 0.5 s; the Lerp uses
            // smoothstep easing and moves y too, bringing the transform down to the ground.
            float duration = Mathf.Clamp(FlatDistance(start, destination) / 9f, .25f, 2f);
            // The extra 3.8 s keeps the flight clip from being forced back during the following
            // GroundStrike.
            attackAnimationUntil = Time.time + duration + 3.8f;
            for (float t = 0; t < duration && CanAttack(victim); t += Time.deltaTime)
            { float n = Mathf.Clamp01(t / duration); transform.position = Vector3.Lerp(start, destination, n * n * (3 - 2 * n)); yield return null; }
            // If the attack becomes invalid mid-path, the boss stays where the loop stopped
            // instead of snapping to the destination.
            if (CanAttack(victim)) transform.position = destination;
        }

        bool TryLandingGround(Vector3 candidate, Combatant victim, out Vector3 landing)
        {
            landing = Vector3.zero; float closest = float.PositiveInfinity;
            // The ray runs from 16 units above the candidate to 24 units below it and collects
            // every hit, not just the first.
            RaycastHit[] hits = Physics.RaycastAll(candidate + Vector3.up * 16f, Vector3.down, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // A normal.y below 0.65 rejects slopes steeper than about 49 degrees; colliders of
                // the boss itself are skipped.
                if (hit.collider == null || hit.normal.y < .65f || hit.collider.transform.IsChildOf(transform)) continue;
                if (victim != null && hit.collider.transform.IsChildOf(victim.transform)) continue;
                float height = Mathf.Abs(hit.point.y - victim.transform.position.y);
                // Choose the plausible ground near the melee target, not a distant cave floor
                // that happened to be below the flyer.
                if (height > 4f || height >= closest) continue;
                // The landing point is raised 0.25 units; the returned flag is false only when no
                // hit was within 4 units of the victim's height.
                closest = height; landing = hit.point + Vector3.up * .25f;
            }
            return !float.IsPositiveInfinity(closest);
        }

        System.Collections.IEnumerator GroundStrike(Combatant victim, string clip)
        {
            attackAnimationUntil = Mathf.Max(attackAnimationUntil, Time.time + 3.5f);
            // Over 0.7 s the visual descends from flight height onto the transform that
            // ApproachLanding already placed on the ground.
            for (float t = 0; t < .7f && CanAttack(victim); t += Time.deltaTime) { groundBlend = 1f - Mathf.Clamp01(t / .7f); yield return null; }
            groundBlend = 0f;
            if (airBody != null) airBody.ClearR37();
            if (aim != null) aim.localPosition = aimRest;
            if (CanAttack(victim))
            {
                // Damage below is dealt only when this native clip was played; the idle fallback
                // animates the strike without hurting anyone.
                bool nativeClip = animationDriver != null && animationDriver.ReadyR314
                    && !string.IsNullOrEmpty(clip) && animationDriver.HasClipR30(clip);
                if (nativeClip) animationDriver.TryPlayR314(clip, 1.2f, true);
                else
                {
                    // Without a ground attack clip, fall back to the idle clip,
                    // but never to the flight loop.
                    string grounded = oldBrain.Definition != null ? oldBrain.Definition.idleClip : null;
                    if (animationDriver != null && animationDriver.ReadyR314 && !string.IsNullOrEmpty(grounded)
                        && grounded != flightClip && animationDriver.HasClipR30(grounded))
                        animationDriver.TryPlayR314(grounded, 1.2f, true);
                }
                yield return new WaitForSeconds(.55f);
                if (nativeClip && CanAttack(victim))
                {
                    // After the 0.55 s wind-up, every living enemy within 5.2 flat units and 3.2
                    // vertical units takes 1.15× AttackDamage, e.g. 46 for an AttackDamage of 40.
                    Combatant[] all = FindObjectsByType<Combatant>();
                    foreach (Combatant other in all)
                        if (other != null && other.IsAlive && Combatant.AreEnemiesR29(actor, other)
                            && FlatDistance(other.transform.position, transform.position) <= GroundAttackRange
                            && Mathf.Abs(other.transform.position.y - transform.position.y) < 3.2f)
                            other.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage * 1.15f, other.AimPoint, BradazaDamageKind.Basic, SourceAttack(BradazaSourceDamageKindR76212.BasicAttack, "K03_1")));
                }
                yield return new WaitForSeconds(1.1f);
            }
            // The 0.85 s rise runs even if the victim was lost, stopping only if the boss itself
            // dies; clearing attackAnimationUntil lets LateUpdate restore the flight clip.
            for (float t = 0; t < .85f && actor != null && actor.IsAlive; t += Time.deltaTime) { groundBlend = Mathf.Clamp01(t / .85f); yield return null; }
            groundBlend = 1f;
            if (airBody != null && mouth != null && aim != null && actor != null && actor.IsAlive)
                airBody.BindR37(mouth, aim, 8f);
            attackAnimationUntil = 0f;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b) { return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)); }

        void PlaySourceAnimation(string key, float seconds)
        {
            // attackAnimationUntil moves only if the clip actually started; otherwise the flight
            // clip keeps playing through the attack.
            BradazaFxBindingR316 binding = BradazaNativeFxR316.Find(key);
            if (binding != null && animationDriver != null && animationDriver.ReadyR314
                && animationDriver.TryPlayR314(binding.animationId, seconds, true)) attackAnimationUntil = Time.time + seconds;
        }

        System.Collections.IEnumerator Fireball(Combatant victim)
        {
            yield return new WaitForSeconds(.45f);
            if (!CanAttack(victim)) yield break;
            Vector3 start = MouthPoint();
            // The native effect starts now; Release makes it play its impact, and Cancel is called
            // on every early exit.
            BradazaNativeFxPlayerR316 sourceFx = BradazaNativeFxR316.Begin("npc:K03_2", actor, victim, victim.AimPoint, 0, 1.1f, 1.1f);
            GameObject orb = BradazaNativeFxR316.Projectile("npc:K03_2", actor, victim, start);
            // vfx is guaranteed non-null by Awake, so the fallback orb is always available.
            if (orb == null) orb = vfx.CreateFireOrb(Fire);
            if (orb != null)
            {
                orb.name = "K03_Alev_Topu_R45"; orb.transform.position = start;
                // Example: 11 units to the target gives 0.5 s of travel; the Lerp end point is
                // re-read each frame, so the orb follows a moving target.
                float duration = Mathf.Clamp(Vector3.Distance(start, victim.AimPoint) / 22f, .25f, .9f);
                for (float t = 0; t < duration; t += Time.deltaTime)
                { if (!CanAttack(victim)) { Destroy(orb); if (sourceFx != null) sourceFx.Cancel(); yield break; } orb.transform.position = Vector3.Lerp(start, victim.AimPoint, Mathf.Clamp01(t / duration)); yield return null; }
                Destroy(orb);
            }
            // A target lost after the flight still gets no damage and no ignition.
            if (!CanAttack(victim))
            {
                if (sourceFx != null) sourceFx.Cancel();
                yield break;
            }
            if (sourceFx != null) sourceFx.Release(true);
            else vfx.PlayImpact(victim.AimPoint, Fire, 1.6f);
            Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(victim.transform.position, 1.6f, 3.5f, "KizilEjderha.Fireball");
            // The fireball deals 1× AttackDamage as fire, after igniting the ground at the
            // victim's feet.
            victim.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage, victim.AimPoint, BradazaDamageKind.Fire, SourceAttack(BradazaSourceDamageKindR76212.Skill, "K03_2")));
        }

        System.Collections.IEnumerator Breath(Combatant victim)
        {
            yield return new WaitForSeconds(.45f);
            if (!CanAttack(victim)) yield break;
            Vector3 origin = MouthPoint();
            // The direction is fixed once here, so the cone does not follow the target even though
            // Update keeps turning the boss.
            Vector3 direction = (victim.AimPoint - origin).normalized;
            BradazaNativeFxPlayerR316 native = BradazaNativeFxR316.Begin("npc:K03_3", actor, null, victim.AimPoint, 0, 1.9f, 2.4f);
            if (native != null) native.AimDirectionR37(direction);
            else vfx.PlayDragonBreath(origin, direction, AttackRange, 4.2f, Fire, 1.9f);
            // Four damage ticks along the fixed cone.
            for (int pulse = 0; pulse < 4; pulse++)
            {
                yield return new WaitForSeconds(.42f);
                // Only the boss's own state can interrupt the breath; losing the first victim does
                // not, because the cone hits every enemy inside it.
                if (actor == null || !actor.IsAlive || !actor.CanAct)
                {
                    // The breath was interrupted; cancel the matching native cone too.
                    if (native != null) native.Cancel();
                    yield break;
                }
                if (pulse == 0)
                {
                    // On the first tick the flattened direction places four ignition points 4, 8,
                    // 12 and 16 units ahead; a purely vertical breath falls back to the boss's
                    // forward.
                    Vector3 ignite = direction; ignite.y = 0;
                    if (ignite.sqrMagnitude > 0.001f) ignite.Normalize(); else ignite = transform.forward;
                    for (int i = 1; i <= 4; i++) Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(transform.position + ignite * (4f * i), 2.2f, 4.5f, "KizilEjderha.FireBreath");
                }
                Combatant[] all = FindObjectsByType<Combatant>();
                foreach (Combatant other in all)
                {
                    if (other == null || !other.IsAlive || !Combatant.AreEnemiesR29(actor, other)) continue;
                    // Enemies must be within 19 units of the mouth and within about 41 degrees of
                    // the cone axis (dot 0.75); each tick deals 0.36×, up to 1.44× AttackDamage
                    // over four ticks.
                    Vector3 delta = other.AimPoint - origin; if (delta.magnitude > AttackRange || delta.sqrMagnitude < .001f || Vector3.Dot(direction, delta.normalized) < .75f) continue;
                    other.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage * .36f, other.AimPoint, BradazaDamageKind.Fire, SourceAttack(BradazaSourceDamageKindR76212.Skill, "K03_3")));
                }
            }
            if (native != null) native.Release(true);
        }

        /// <summary>
        /// Both sides must be alive and still enemies, and the boss must be able to act; every
        /// attack phase rechecks this after each wait.
        /// </summary>
        bool CanAttack(Combatant other) { return actor != null && actor.IsAlive && actor.CanAct && other != null && other.IsAlive && Combatant.AreEnemiesR29(actor, other); }
        BradazaSourceAttackR76212 SourceAttack(BradazaSourceDamageKindR76212 kind, string key) { return new BradazaSourceAttackR76212(kind, key, actor); }
        /// <summary>
        /// Without a mouth bone, the point sits 2 units ahead of and 1 unit above the visual root.
        /// </summary>
        Vector3 MouthPoint() { return mouth != null ? mouth.position + transform.forward * .4f : visual.position + transform.forward * 2f + Vector3.up; }

        void OnDied(Combatant a, DamageInfo _)
        {
            // Setting dying stops Update and LateUpdate and makes OnDisable skip returning control
            // to the old brain.
            dying = true; groundBlend = 1f;
            if (attack != null) { StopCoroutine(attack); attack = null; }
            if (airBody != null) airBody.ClearR37();
            if (aim != null) aim.localPosition = aimRest;
            if (visual != null) visual.localPosition = visualRest;
            if (animationDriver != null) animationDriver.Death();
        }

        void OnRespawned(Combatant a)
        {
            // Resetting attackCount restarts the sequence at a fireball, and the first attack
            // again waits 1.8 s.
            dying = false; target = null; attack = null; attackCount = 0; groundBlend = 1f; attackAnimationUntil = 0;
            nextTargetSearch = Time.time + .2f; nextAttack = Time.time + 1.8f;
            // The takeover from Awake is applied again after respawn, in case anything re-enabled
            // the old brain while the boss was dead.
            if (oldBrain != null) { oldBrain.SetExternalControllerR45(true); oldBrain.enabled = false; }
            if (skills != null) skills.Automatic = false;
            if (visual != null) visual.localPosition = visualRest;
            if (aim != null) aim.localPosition = aimRest;
            if (airBody != null && mouth != null && aim != null) airBody.BindR37(mouth, aim, 8f);
            if (animationDriver != null && animationDriver.ReadyR314 && !string.IsNullOrEmpty(flightClip)) animationDriver.TryPlayR314(flightClip, 0, false);
        }

        static Transform FindBone(Transform root, string bone)
        { foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name == bone) return t; return null; }
    }

    /// <summary>Persistent installer that attaches the boss controller to every K03 NPC.</summary>
    public sealed class BradazaKizilEjderhaBootR45 : MonoBehaviour
    {
        /// <summary>
        /// Time of the next NPC scan; scans run at most every 0.5 s.
        /// </summary>
        float nextScan;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // The installer runs after the first scene loads and creates at most one persistent
            // object, which survives later scene changes.
            if (FindAnyObjectByType<BradazaKizilEjderhaBootR45>() != null) return;
            var g = new GameObject("Bradaza_K03_Ucus_R45"); DontDestroyOnLoad(g); g.AddComponent<BradazaKizilEjderhaBootR45>();
        }

        void Update()
        {
            if (Time.time < nextScan) return; nextScan = Time.time + .5f;
            var npcs = FindObjectsByType<BradazaCharacterNpcR27>();
            // A controller that disabled itself in Awake stays attached, so the GetComponent check
            // keeps this scan from adding a second one.
            foreach (BradazaCharacterNpcR27 n in npcs)
                if (n != null && n.CharacterId == "K03" && n.GetComponent<BradazaKizilEjderhaR45>() == null)
                    n.gameObject.AddComponent<BradazaKizilEjderhaR45>();
        }
    }
}
