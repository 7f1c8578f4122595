/*
 * A neutral guard stands at a home point and defends that point only against jungle participants
 * that damage it. Initialize builds the character controller, runtime stats, combatant and vision
 * source; Activate must then confirm the team and animation before the guard becomes live. Update
 * runs a small state machine (Idle, Defend, Throw, Return) and paths toward its foe through the
 * match navigation. When the foe is lost, is too far away or outside motion takes control, the
 * guard goes home. A throw launches a rock at a point in the animation. The rock follows an arc
 * and deals damage only if the foe is still valid when it lands. On death the guard notifies its
 * camp, clears damage contributions and destroys itself after 1.3 s.
 */
using System;
using System.Collections.Generic;
using Bradaza.Audio.R76228;
using Bradaza.Character;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>R76.20.14 tarafsız Ent, kendi bölgesini savunan bekçi ve gerçekleşebilen animasyon kaynaklı kaya atışı.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaEntGuardR76214 : MonoBehaviour, IBradazaCharacterFactionR29, ICombatBodyRadius, IBradazaAirAttackR37,
        IIncomingDamageModifier
    {
        /// <summary>
        /// The team falls back to 1003 when no jungle is attached. Activate throws if the
        /// combatant's team does not match this value.
        /// </summary>
        public int Team => practice == null || practice.Jungle == null ? 1003 : practice.Jungle.NeutralTeam;
        public float CombatBodyRadius => 0.74f;
        public bool BasicCanHitAirR37 => true;
        private enum State { Idle, Defend, Throw, Return, Dead }
        /// <summary>
        /// Reach is the throw range, Leash limits chasing distance from home, MaxTarget is the
        /// farthest a target may stand from home and still count, and Swing is the throw duration
        /// in seconds.
        /// </summary>
        private const float Reach = 8.5f, Leash = 13f, MaxTarget = 17f, Swing = 1.9f;
        /// <summary>
        /// The route holds navigation node indices from Travel, and hop is the index of the next
        /// node to walk toward.
        /// </summary>
        private readonly List<int> route = new List<int>();
        /// <summary>
        /// Rocks in flight are tracked so OnDisable can destroy them.
        /// </summary>
        private readonly List<GameObject> rocks = new List<GameObject>(2);
        private BradazaMobaEntCampR76214 camp;
        private BradazaMobaPracticeR768 practice;
        private Combatant actor;
        private Combatant foe;
        private CharacterController motor;
        private BradazaMobaPowerVisualR7619 visual;
        private ActorStats stats;
        private Transform muzzle;
        private State state;
        private Vector3 home;
        private float age;
        private float nextShot;
        private float lostSight;
        private float pathAt;
        private float gravity;
        private float nextFootstepAudio;
        /// <summary>
        /// sent marks that the current swing has already decided whether to release its rock.
        /// wasDriven records that outside motion controlled the guard on the last frame.
        /// </summary>
        private bool sent, live, wasDriven;
        private int hop;

        /// <summary>
        /// This is true only while the guard is live and fighting that specific combatant.
        /// </summary>
        public bool RetaliatingAgainst(Combatant who) => live && who != null && foe == who && (state == State.Defend || state == State.Throw);
        internal void Initialize(BradazaMobaEntCampR76214 owner, BradazaMobaPracticeR768 match, Vector3 point, string origin)
        {
            // The home point is raised 0.07 above the given point, and the guard is placed on it
            // immediately.
            camp = owner; practice = match; home = point + Vector3.up * 0.07f; transform.position = home;
            Transform visualRoot = transform.Find("Visual");
            visual = GetComponent<BradazaMobaPowerVisualR7619>();
            // Initialization fails outright if the visual root, the visual component or its attack
            // animation is missing.
            if (visualRoot == null || visual == null || visual.attack == null)
                throw new InvalidOperationException("K11 görseli veya taş atma animasyonu eksik.");
            // The first descendant named ROCK, ignoring case, becomes the launch point. Without
            // one, ThrowRock starts from the aim point plus 0.6 forward.
            foreach (Transform child in visualRoot.GetComponentsInChildren<Transform>(true))
                if (child.name.Equals("ROCK", StringComparison.OrdinalIgnoreCase)) { muzzle = child; break; }
            // A centre of 2.14 with a height of 4.2 puts the capsule bottom at 0.04 above the
            // pivot.
            motor = gameObject.AddComponent<CharacterController>(); motor.height = 4.2f; motor.radius = CombatBodyRadius;
            motor.center = Vector3.up * 2.14f; motor.skinWidth = 0.05f; motor.stepOffset = 0.35f; motor.slopeLimit = 43f;
            Transform handle = new GameObject("Aim").transform; handle.SetParent(transform, false); handle.localPosition = Vector3.up * 2.75f;
            stats = ActorStats.CreateRuntime("Orman Muhafızı", 1600f, 95f, 3.4f, Reach, 2.7f);
            gameObject.AddComponent<BradazaLocalPracticeR765>();
            actor = gameObject.AddComponent<Combatant>();
            actor.Configure(stats, handle, visualRoot.gameObject, new Collider[]{motor});
            actor.SetHeroLevel("", 1);
            BradazaMobaSourceBalanceR76212.RegisterUnit(practice.Match, actor, "power_tree", origin);
            gameObject.AddComponent<Targetable>();
            BradazaMobaVisionSourceR762 vision = gameObject.AddComponent<BradazaMobaVisionSourceR762>();
            vision.owner = actor; vision.radius = 16f;
            // These handlers are removed in OnDestroy.
            actor.Damaged += OnDamage; actor.Died += OnDeath;
        }
        internal void Activate()
        {
            if (actor.CharacterTeamR29 != Team) throw new InvalidOperationException("Muhafızın tarafsız takımı bağlanamadı.");
            if (!visual.Prepare(out string issue)) throw new InvalidOperationException(issue ?? "Ent animasyonu hazırlanamadı.");
            state = State.Idle; live = true;
            actor.RestoreFullHealth(); BradazaVisionRulesR762.ActorEnabled(actor);
        }
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        /// <summary>
        /// The source is the combatant above the hit's source object when that combatant is a
        /// participant. Otherwise the attack's captured origin owner is used, or null.
        /// </summary>
        private Combatant Source(DamageInfo hit)
        {
            Combatant who = hit.Source != null ? hit.Source.GetComponentInParent<Combatant>() : null;
            return Participant(who) ? who : hit.SourceAttack.OriginOwnerCaptured ? hit.SourceAttack.Origin : null;
        }
        private bool Participant(Combatant who) => who != null && who != actor && practice != null && practice.Jungle != null
            && practice.Jungle.IsParticipant(who);
        /// <summary>
        /// A valid target must be a living, unhidden participant within 17 units of home on the
        /// ground plane. This also limits how long a chase can continue.
        /// </summary>
        private bool Valid(Combatant who) => Participant(who) && who.IsAlive && !who.IsHiddenR29
            && Flat(home, who.transform.position) <= MaxTarget;
        /// <summary>
        /// Damage is zeroed unless the guard is live, the match is live and the attacker is a
        /// participant, so the guard cannot be hurt before Activate or after death.
        /// </summary>
        public float ModifyIncomingDamage(DamageInfo hit)
            => live && practice.Live && Participant(Source(hit)) ? hit.Amount : 0f;
        private void OnDamage(Combatant self, DamageInfo hit)
        {
            Combatant who = Source(hit);
            // Hits are ignored while the guard stands more than 13.3 from home, slightly beyond
            // the 13 leash.
            if (!live || actor.CurrentHealth <= 0f || !Valid(who) || Flat(home, transform.position) > 13.3f) return;
            // An engaged guard keeps its current foe while that foe stays valid, so it does not
            // switch to each new attacker.
            if ((state == State.Defend || state == State.Throw) && Valid(foe)) return;
            if (state == State.Idle || state == State.Return)
                BradazaAudioR76228.Creature(gameObject, "ent", "threat", transform.position, 0.9f);
            foe = who; route.Clear(); pathAt = 0f; lostSight = 0f; state = State.Defend;
        }
        /// <summary>
        /// Resetting sent here means a later throw starts from a clean state.
        /// </summary>
        private void GoHome() { foe = null; route.Clear(); pathAt = 0f; lostSight = 0f; sent = false; state = State.Return; }
        /// <summary>
        /// The 0.02 tolerance keeps a foe standing right at Reach in range. Distance is measured to
        /// the foe's body edge, not its centre.
        /// </summary>
        private bool ShotClear() => Valid(foe) && BradazaCombatGeometry.FlatDistanceToBody(transform.position, foe) <= Reach + 0.02f && BradazaMobaMatchR765.LineOfSight(actor, foe);
        private void Update()
        {
            if (!live || actor == null || !actor.IsAlive || !practice.Live) return;
            // While outside motion controls the guard, it drops its foe once and zeroes gravity,
            // then heads home when released.
            if (BradazaEntFireMotionR76213.Controls(actor) || BradazaImpactMotionR76210.IsActive(actor))
            {
                if (!wasDriven) { GoHome(); wasDriven = true; }
                gravity = 0f;
                return;
            }
            if (wasDriven) { wasDriven = false; GoHome(); }
            float delta = Time.deltaTime; visual.Tick(delta, !actor.CanAct);
            // If the guard is stunned during a throw, the swing is cancelled with sent set, so no
            // rock is released. Step still runs so gravity applies.
            if (!actor.CanAct) { if (state == State.Throw) { state = State.Defend; sent = true; } Step(Vector3.zero, delta); return; }
            // The chase is dropped once the guard is 13.25 from home or the foe is no longer
            // valid.
            if ((state == State.Defend || state == State.Throw) && (!Valid(foe) || Flat(home, transform.position) > 13.25f)) GoHome();
            if (state == State.Return)
            {
                // Return ends within 0.65, but Idle walks back only beyond 1. This gap stops the
                // guard from jittering at home.
                if (Flat(home, transform.position) > 0.65f) { Travel(home, delta, false); return; }
                state = State.Idle; route.Clear();
            }
            if (state == State.Idle)
            {
                if (Flat(home, transform.position) > 1f) { GoHome(); return; }
                visual.Locomotion(false); Step(Vector3.zero, delta); return;
            }
            if (state == State.Throw)
            {
                age += delta; Face(foe.transform.position, delta); Step(Vector3.zero, delta);
                // The rock is released at Swing times HitFraction, clamped to 0.2–0.88. For
                // example, HitFraction 0.5 gives 0.95 s, and 0.1 is raised to 0.2, giving 0.38 s.
                // Range and line of sight are rechecked at that moment.
                if (!sent && age >= Swing * Mathf.Clamp(visual.HitFraction, 0.2f, 0.88f))
                { sent = true; if (ShotClear()) StartCoroutine(ThrowRock(foe)); }
                if (age >= Swing) { state = State.Defend; visual.Locomotion(false); }
                return;
            }
            // When no clear shot exists, lost sight time builds up. After 5.5 s the guard goes
            // home; until then it walks toward the foe.
            if (ShotClear())
            {
                lostSight = 0f; Face(foe.transform.position, delta); Step(Vector3.zero, delta); visual.Locomotion(false);
                // The cooldown is the larger of Swing and the attack interval; with an interval of
                // 1.2, the next throw comes 1.9 s later. If Attack returns false, the guard stays
                // in Defend.
                if (Time.time >= nextShot && visual.Attack(Swing))
                { sent = false; age = 0f; nextShot = Time.time + Mathf.Max(Swing, actor.AttackInterval); state = State.Throw; }
            }
            else { lostSight += delta; if (lostSight > 5.5f) GoHome(); else Travel(foe.transform.position, delta, true); }
        }
        private void Face(Vector3 p, float dt)
        {
            Vector3 d = p - transform.position; d.y = 0f;
            // The guard turns at up to 280° per second. Near-zero directions are skipped so
            // LookRotation never gets a zero vector.
            if (d.sqrMagnitude > 1e-3f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 280f * dt);
        }
        private void Travel(Vector3 point, float dt, bool leashed)
        {
            // The route is recomputed every 0.65 s. When it has more than one node, hop starts at
            // 1, passing over node 0. A failed route leaves the list empty.
            if (Time.time >= pathAt) { pathAt = Time.time + 0.65f; hop = 0;
                if (!practice.Navigation.Route(transform.position, point, route)) route.Clear(); else if (route.Count > 1) hop = 1; }
            while (hop < route.Count && Flat(transform.position, practice.Navigation.Point(route[hop])) < 0.72f) hop++;
            bool arrived = Flat(transform.position, point) < 1.4f;
            // With no nodes left and the guard still more than 1.4 from the target, it stands
            // still until the next repath.
            if (hop >= route.Count && !arrived) { visual.Locomotion(false); Step(Vector3.zero, dt); return; }
            Vector3 target = hop < route.Count ? practice.Navigation.Point(route[hop]) : point;
            Vector3 s = target - transform.position; s.y = 0f;
            Vector3 step = Vector3.ClampMagnitude(s, actor.MoveSpeed * dt);
            // During a chase, a step that would take the guard past the 13 leash sends it home
            // instead.
            if (leashed && Flat(home, transform.position + step) > Leash) { GoHome(); return; }
            Face(target, dt); visual.Locomotion(step.sqrMagnitude > 1e-6f); Step(step, dt);
        }
        private void Step(Vector3 step, float dt)
        {
            if (!motor.enabled) return;
            // Grounded, gravity holds at -2. Airborne, it falls at 22 per second squared down to a
            // limit of -24, so after 0.5 s in the air it reaches -13.
            gravity = motor.isGrounded ? -2f : Mathf.Max(gravity - 22f * dt, -24f);
            motor.Move(step + Vector3.up * (gravity * dt));
            // Footstep sounds play only while moving, at most once every 0.78 s.
            if (step.sqrMagnitude > 1e-6f && Time.time >= nextFootstepAudio)
            {
                nextFootstepAudio = Time.time + 0.78f;
                BradazaAudioR76228.Creature(gameObject, "ent", "step", transform.position, 0.68f);
            }
        }
        private System.Collections.IEnumerator ThrowRock(Combatant victim)
        {
            Vector3 start = muzzle != null ? muzzle.position : actor.AimPoint + transform.forward * 0.6f;
            GameObject rock = BradazaHeroRockR405.Create(start);
            if (rock == null) { Debug.LogWarning("[BRADAZA R76.20.14] Ent taşı kaynağı eksik.", this); yield break; }
            rocks.Add(rock); rock.transform.position = start;
            // Flight time is the distance divided by 17, clamped to 0.24–0.85 s. At 8.5 m the rock
            // flies for 0.5 s, and at 2 m it takes the 0.24 minimum.
            float time = Mathf.Clamp(Vector3.Distance(start, victim.AimPoint) / 17f, 0.24f, 0.85f);
            BradazaAudioR76228.Creature(gameObject, "ent", "rock_throw", start, 0.9f);
            // Damage is fixed at launch, so later stat changes do not affect a rock already in
            // flight.
            float damage = actor.AttackDamage;
            BradazaSourceAttackR76212 weapon = new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.Basic, "RohanTreeBeardRockFromThinAirWarhead", actor, BradazaSourceDamageKindR76212.Unknown);
            Renderer[] skins = rock.GetComponentsInChildren<Renderer>();
            float clock = 0f;
            // The flight stops early if the guard, the match or the victim stops being live, or if
            // the rock is destroyed.
            while (live && practice.Live && actor.IsAlive && victim != null && victim.IsAlive && rock != null && clock < time)
            {
                clock = Mathf.Min(time, clock + Time.deltaTime); float a = clock / time;
                // The rock tracks the victim's current aim point and arcs up to 1.3 at the
                // midpoint, where a is 0.5.
                rock.transform.position = Vector3.Lerp(start, victim.AimPoint, a) + Vector3.up * (Mathf.Sin(a * Mathf.PI) * 1.3f);
                bool hidden = !BradazaVisionRulesR762.CanRenderPoint(rock.transform.position);
                // Renderers are hidden wherever the vision rules do not allow the rock's point to
                // be drawn.
                foreach (Renderer skin in skins) if (skin != null) skin.forceRenderingOff = hidden;
                yield return null;
            }
            rocks.Remove(rock); if (rock != null) Destroy(rock);
            // Damage lands only after a full flight, with the victim still a live participant in
            // line of sight.
            if (clock >= time && live && practice.Live && actor.IsAlive && Participant(victim) && victim.IsAlive && BradazaMobaMatchR765.LineOfSight(actor, victim))
            {
                float before = victim.CurrentHealth;
                victim.ApplyDamage(new DamageInfo(gameObject, damage, victim.AimPoint, BradazaDamageKind.Attack, weapon));
                // The impact sound plays only if the hit actually lowered health.
                if (victim.CurrentHealth < before)
                    BradazaAudioR76228.Creature(gameObject, "ent", "rock_impact", victim.AimPoint, 0.9f);
            }
        }
        private void OnDeath(Combatant self, DamageInfo hit)
        {
            // The live flag makes death handling run once, even if Died is raised again.
            if (!live) return; live = false; state = State.Dead;
            BradazaAudioR76228.Creature(gameObject, "ent", "death", transform.position, 0.9f);
            camp.Fell(this);
            practice.ClearContributionsR768(actor);
            Destroy(gameObject, 1.3f);
        }
        /// <summary>
        /// Rocks still in flight are destroyed when the guard is disabled.
        /// </summary>
        private void OnDisable() { foreach (GameObject rock in rocks) if (rock != null) Destroy(rock); rocks.Clear(); }
        private void OnDestroy()
        { if (actor != null) { actor.Damaged -= OnDamage; actor.Died -= OnDeath; } if (stats != null) Destroy(stats); }
    }
}
