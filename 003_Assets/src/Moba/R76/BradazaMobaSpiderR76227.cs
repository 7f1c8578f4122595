/*
 * Runs a neutral jungle spider boss as a state machine on one GameObject. Initialize must run
 * first: it places the spider at the camp floor, scales the model, builds the controller, stats,
 * Combatant and damage profile, and creates two effect lines. Prepare then checks the animations
 * and arms the attack timers, and Update does nothing until it succeeds. Taking damage engages the
 * spider. Update then chases the target and starts bite, venom, web or tunnel actions, while
 * TickAction and TickTunnel play them out on a shared clock. Straying past the leash or losing the
 * target sends it home to heal, and damage filters zero every hit while it is not engageable.
 */
using System.Collections.Generic;
using Bradaza.Audio.R76228;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Implements the faction, damage-filter, damage-scale, body-radius and shockwave interfaces so
    /// combat code can ask for its team, filter hits on it and treat it as a body of radius 1.4.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaSpiderR76227 :
        MonoBehaviour,
        IBradazaCharacterFactionR29,
        IIncomingDamageModifier,
        IBradazaSourceIncomingDamageR76212,
        IBradazaTargetDamageScaleR7611,
        ICombatBodyRadius,
        IShockwaveResistance
    {
        /// <summary>
        /// Leash radius around home, measured flat. The spider only chases targets inside it,
        /// tunnel exits must land at least 0.5 inside it, and standing more than 2 past it (20 in
        /// all) forces a return home.
        /// </summary>
        private const float Leash = 18f;
        /// <summary>
        /// An engaged spider gives up only after this many seconds with no valid target and no
        /// damage taken. At home it also waits this long without damage before healing.
        /// </summary>
        private const float ResetDelay = 6f;
        /// <summary>
        /// FitVisual scales the model so its widest horizontal side equals this many world units.
        /// </summary>
        private const float VisualSpan = 7.2f;
        private const float BodyHeight = 2.5f;
        /// <summary>
        /// Flat distance band to the target's body in which a tunnel may start.
        /// </summary>
        private const float TunnelMinRange = 6f;
        private const float TunnelMaxRange = 14f;
        /// <summary>
        /// Seconds before the next tunnel, counted only from a tunnel whose enter clip actually
        /// started.
        /// </summary>
        private const float TunnelCooldown = 90f;
        /// <summary>
        /// The teleport happens when the enter time runs out, and the exit clip then plays for its
        /// own second.
        /// </summary>
        private const float TunnelEnterSeconds = 1.0f;
        private const float TunnelExitSeconds = 1.0f;

        /// <summary>
        /// Idle covers both resting and chasing. Bite, Venom and Web are timed actions run by
        /// TickAction, the two tunnel states are run by TickTunnel, Return walks home, and Dead is
        /// final.
        /// </summary>
        private enum State { Idle, Bite, Venom, Web, TunnelEnter, TunnelExit, Return, Dead }
        /// <summary>
        /// Yaw offsets from the target-to-spider direction, tried in this order. 0 puts the exit on
        /// the spider's own side of the target, the list then fans out in pairs, and 180 ends on
        /// the far side.
        /// </summary>
        private static readonly float[] TunnelAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };
        private State state;
        private BradazaCharacterAnimationsR27 motions;
        private CharacterController motor;
        private ActorStats stats;
        /// <summary>
        /// target is refreshed by thinking and by hits. lockedTarget is fixed when an action
        /// starts, so the bite lands on whoever was targeted then.
        /// </summary>
        private Combatant target, lockedTarget;
        /// <summary>
        /// lockedPoint is the target's aim point at cast time and is where the venom bolt ends.
        /// markedGround is the centre of the area attacks.
        /// </summary>
        private Vector3 home, lockedPoint, markedGround, tunnelDestination;
        /// <summary>
        /// The …At fields are absolute Time.time deadlines. clock is the seconds spent in the
        /// current action, and gravity is the current vertical speed.
        /// </summary>
        private float clock, duration, thinkAt, attackAt, venomAt, webAt, tunnelAt, gravity, routeAt, nextFootstepAudio;
        /// <summary>
        /// fired makes each action deal its impact only once. engaged stays true from the first hit
        /// until the spider has healed at home.
        /// </summary>
        private bool ready, engaged, fired;
        private string biteClip, castClip, tunnelEnterClip, tunnelExitClip;
        private BradazaSourceAttackR76212 actionSource;
        private int waypoint;
        /// <summary>
        /// path holds the node indices of the chase route. tunnelRoute is scratch space used only
        /// to check that a tunnel exit can reach home.
        /// </summary>
        private readonly List<int> path = new List<int>();
        private readonly List<int> tunnelRoute = new List<int>();
        /// <summary>
        /// Fixed buffer of 24 for the overlap test. A full buffer is treated as blocked because
        /// more colliders may have gone uncounted.
        /// </summary>
        private readonly Collider[] tunnelHits = new Collider[24];
        private LineRenderer ring, projectile;
        private Material effectMaterial;
        private GUIStyle healthStyle;

        public BradazaMobaJungleExpansionR76227 Host { get; private set; }
        public Combatant Actor { get; private set; }
        public int Life { get; private set; }
        /// <summary>
        /// Falls back to team 1003 when there is no host.
        /// </summary>
        public int Team => Host != null ? Host.NeutralTeam : 1003;
        public float CombatBodyRadius => 1.4f;
        public bool ResistsShockwave => true;
        /// <summary>
        /// Gates both the response to damage and whether incoming damage counts at all, so hits do
        /// nothing while the spider returns home or is dead.
        /// </summary>
        public bool Engageable
        {
            get
            {
                return ready && Actor != null && Actor.IsAlive && Host != null && Host.Live
                    && state != State.Return && state != State.Dead;
            }
        }

        public void Initialize(BradazaMobaJungleExpansionR76227 host, int life, GameObject visual, BradazaCharacterAnimationsR27 driver)
        {
            Host = host;
            Life = life;
            motions = driver;
            home = host.camp.position;
            // Lifted 0.08 above the sampled floor so the controller does not start inside the
            // ground.
            if (host.Practice.Match.SampleFloor(home, out var floor))
                home = floor + Vector3.up * 0.08f;
            transform.position = home;
            FitVisual(visual);

            motor = gameObject.AddComponent<CharacterController>();
            motor.height = BodyHeight;
            motor.radius = CombatBodyRadius;
            // With height 2.5, a centre at 1.3 puts the capsule bottom at 1.3 - 1.25 = 0.05, which
            // matches the skin width.
            motor.center = Vector3.up * 1.3f;
            motor.stepOffset = 0.35f;
            motor.slopeLimit = 40f;
            motor.skinWidth = 0.05f;
            // The 8000 and 155 repeat the baseHealth and baseAttack of the profile built below.
            stats = ActorStats.CreateRuntime("Dev Örümcek", 8000f, 155f, 3.2f, 3.1f, 2.2f);
            Transform aim = new GameObject("Aim").transform;
            aim.SetParent(transform, false);
            aim.localPosition = Vector3.up * 1.8f;
            Actor = gameObject.AddComponent<Combatant>();
            Actor.Configure(stats, aim, visual, new Collider[] { motor }, -1f, 5f);
            Actor.SetHeroLevel("", 1);
            BradazaMobaSourceBalanceR76212.RegisterUnit(host.Practice.Match, Actor, "boss_lugorid", null);
            BradazaMobaSourceDatabaseR76212 sourceBalance = BradazaMobaSourceBalanceR76212.DatabaseR76212;
            BradazaWorldSourceBindingR76212 world = sourceBalance.World("K02");
            // Both the world binding and the match damage session are required, so Initialize
            // throws instead of leaving the spider with no armor profile.
            if (world == null || Actor.SourceBalanceOwnerR76212 == null)
                throw new System.InvalidOperationException("K02 kaynak zırh profili veya maç hasar oturumu eksik.");
            BradazaSourceProfileR76212 sourceBase = sourceBalance.Profile(world.profile);
            // Copies the armor, default attack and scalars of the world profile, but sets its own
            // health and attack with zero per-level growth.
            BradazaSourceProfileR76212 spider = new BradazaSourceProfileR76212
            {
                id = "R76227_JungleSpider",
                sourceObject = sourceBase.sourceObject,
                armorName = sourceBase.armorName,
                label = "Dev Örümcek",
                baseHealth = 8000f,
                baseAttack = 155f,
                healthPerLevel = 0f,
                attackPerLevel = 0f,
                defaultAttack = sourceBase.defaultAttack,
                armor = sourceBase.armor,
                attackScalars = sourceBase.attackScalars
            };
            Actor.SetSourceBalanceR76212(Actor.SourceBalanceOwnerR76212, spider);
            gameObject.AddComponent<Targetable>();
            gameObject.AddComponent<BradazaLocalPracticeR765>();
            // These handlers are removed again in OnDestroy.
            Actor.Died += Died;
            Actor.Damaged += Damaged;

            // Tries the URP unlit shader first and falls back to Sprites/Default. Initialize
            // throws when neither exists.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null) throw new System.InvalidOperationException("Örümcek alan işareti için Unlit shader bulunamadı.");
            effectMaterial = new Material(shader) { name = "R76227_WebVfx", color = new Color(.25f, 1f, .62f) };
            // With 49 points the ring has 48 segments. DrawRing spreads the angles over count - 1
            // steps, so the last point lands on 2π and closes the circle.
            ring = MakeLine("Örümcek alanı", 49, .08f);
            projectile = MakeLine("Zehir atışı", 2, .14f);
            ring.enabled = projectile.enabled = false;
        }

        /// <summary>
        /// On failure, Prepare fills problem and returns false without setting ready, so Update and
        /// OnGUI stay inert. On success, the first bite is allowed after 1 s, venom after 3 s, web
        /// after 7 s and a tunnel after 8 s.
        /// </summary>
        public bool Prepare(out string problem)
        {
            problem = null;
            Animator animator = motions ? motions.Animator : null;
            if (animator == null || motions.Definition == null || !animator.gameObject.activeInHierarchy)
            { problem = "Örümcek Animator etkin değil."; return false; }
            // Forces an uninitialized animator to bind, so the state lookups in Playable can see
            // its states.
            if (!animator.isInitialized) { animator.Rebind(); animator.Update(0f); }
            // Only the bite has a fallback, the definition's attackClipA. The cast and tunnel
            // clips resolve to null when missing, and Prepare then fails.
            biteClip = Resolve("MUSHELOB_ATKA_cef0fe53", motions.Definition.attackClipA);
            castClip = Resolve("MUSHELOB_SPCA_656ed1d9", null);
            tunnelEnterClip = Resolve("MUSHELOB_TUNA_8e93241c", null);
            tunnelExitClip = Resolve("MUSHELOB_TUNB_ba28bccd", null);
            if (!motions.ReadyR314 || biteClip == null || castClip == null || tunnelEnterClip == null || tunnelExitClip == null || !Playable(motions.Definition.idleClip) || !Playable(motions.ResolveLocomotionR314(false)) || !Playable(motions.Definition.deathClip))
            { problem = "K02 bekleme/yürüme/ısırma/SPCA/tünel giriş-çıkış/ölüm animasyonlarından biri hazır değil; sahte animasyon kullanılmadı."; return false; }
            if (Actor.CharacterTeamR29 != Team) { problem = "Örümcek tarafsız takım bağlantısı eşleşmiyor."; return false; }
            Actor.RestoreFullHealth();
            motions.Idle();
            // The animator keeps its state machine running off-screen but stops writing bone
            // transforms there.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            ready = true;
            Status = "Yuvasında";
            attackAt = Time.time + 1f; venomAt = Time.time + 3f; webAt = Time.time + 7f;
            tunnelAt = Time.time + 8f;
            return true;
        }

        /// <summary>
        /// A clip counts as playable only when the driver knows it and the base layer has a state
        /// with the same name.
        /// </summary>
        private bool Playable(string clip)
            => motions.HasClipR30(clip) && motions.Animator.HasState(0, Animator.StringToHash("Base Layer." + clip));
        private string Resolve(string exact, string fallback) => Playable(exact) ? exact : Playable(fallback) ? fallback : null;

        /// <summary>
        /// Collects the eight corners of each mesh renderer's local bounds into one box in the
        /// parent's space, so the visual must have a parent. The model is then scaled so the box's
        /// widest horizontal side becomes 7.2, and shifted so the box sits centred over the origin
        /// with its bottom at zero. Example: a box 3.6 wide gives a factor of 2.
        /// </summary>
        private static void FitVisual(GameObject visual)
        {
            Bounds local = default;
            bool has = false;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers count, so other renderers do not affect the
                // fit.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                Bounds box = renderer.localBounds;
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 point = visual.transform.parent.InverseTransformPoint(renderer.transform.TransformPoint(
                        box.center + Vector3.Scale(box.extents, new Vector3(x, y, z))));
                    if (!has) { local = new Bounds(point, Vector3.zero); has = true; } else local.Encapsulate(point);
                }
            }
            // Throws when no mesh was found or the model is under 0.1 wide, because the scale
            // factor would be meaningless.
            if (!has || Mathf.Max(local.size.x, local.size.z) < .1f)
                throw new System.InvalidOperationException("Örümcek model sınırları okunamadı.");
            float factor = VisualSpan / Mathf.Max(local.size.x, local.size.z);
            visual.transform.localScale *= factor;
            visual.transform.localPosition = new Vector3(-local.center.x, -local.min.y, -local.center.z) * factor;
        }

        /// <summary>
        /// Each line is a world-space child of the spider that shares effectMaterial and casts no
        /// shadows.
        /// </summary>
        private LineRenderer MakeLine(string title, int count, float width)
        {
            GameObject go = new GameObject(title);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = effectMaterial;
            line.useWorldSpace = true;
            line.positionCount = count;
            line.startWidth = line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// The checks run in a fixed priority: not ready or dead, host not live, returning home,
        /// unable to act, past the leash, mid-action. Only after all of them does the spider think
        /// and then attack or chase.
        /// </summary>
        private void Update()
        {
            if (!ready || Actor == null || !Actor.IsAlive || state == State.Dead) return;
            if (!Host.Live) { HideEffects(); return; }
            if (state == State.Return) { TickReturn(); return; }
            // While the spider cannot act, its animation is frozen and only gravity is applied.
            motions.Pause(!Actor.CanAct);
            if (!Actor.CanAct) { Gravity(); return; }
            if (Flat(transform.position, home) > Leash + 2f) { ReturnHome(); return; }
            if (state != State.Idle) { TickAction(); return; }
            // Thinking runs every 0.2 s. A new target is searched for only while engaged, so the
            // spider stays passive until it is damaged.
            if (Time.time >= thinkAt)
            {
                thinkAt = Time.time + .2f;
                if (!Valid(target)) target = null;
                if (engaged && target == null) target = Acquire();
                if (target != null) lostAt = -1f;
                else if (engaged)
                {
                    if (lostAt < 0f) lostAt = Time.time;
                    // Both timers must pass. Example: target lost at t=10 and last hit at t=12
                    // means the spider returns home at t=18.
                    if (Time.time - lostAt >= ResetDelay && Time.time - Actor.LastDamagedAtR29 >= ResetDelay) { ReturnHome(); return; }
                }
            }
            if (target == null) { motions.Idle(); Gravity(); return; }
            float distance = BradazaCombatGeometry.FlatDistanceToBody(transform.position, target);
            // Attack choice in priority order once attackAt has passed: tunnel, web within 6,
            // venom within 19, bite within 3.1. Example: at distance 5 with web cooling down and
            // venom ready, the spider casts venom.
            if (Time.time >= attackAt)
            {
                if (distance >= TunnelMinRange && distance <= TunnelMaxRange && Time.time >= tunnelAt
                    && TryTunnelDestination(target, out tunnelDestination))
                { BeginTunnel(); return; }
                if (distance <= 6f && Time.time >= webAt) { BeginAction(State.Web); return; }
                if (distance <= 19f && Time.time >= venomAt) { BeginAction(State.Venom); return; }
                if (distance <= 3.1f && BradazaAirRulesR37.CanHit(Actor, target, false)) { BeginAction(State.Bite); return; }
            }
            // The spider stops closing in at 2.8, inside the 3.1 bite range. It also will not walk
            // after a target standing outside the leash and instead turns to face it.
            if (distance > 2.8f && Flat(target.transform.position, home) <= Leash) MoveTo(target.transform.position);
            else { Face(target.transform.position); motions.Idle(); Gravity(); }
        }

        /// <summary>
        /// A valid target may stand up to 30 from home, so a target past the 18 leash can still be
        /// shot at while the spider stays put.
        /// </summary>
        private bool Valid(Combatant other) => Host.IsParticipant(other) && other.IsAlive && !other.IsHiddenR29
            && Flat(other.transform.position, home) <= Leash + 12f && Combatant.AreEnemiesR29(Actor, other) && BradazaMobaMatchR765.LineOfSight(Actor, other);
        /// <summary>
        /// Picks the nearest valid participant strictly within 35 flat of the spider, or returns
        /// null.
        /// </summary>
        private Combatant Acquire()
        {
            Combatant best = null; float bestDistance = Leash + 17f;
            foreach (Combatant actor in Host.Practice.Match.CandidatesR768) if (Valid(actor))
            {
                float distance = Flat(transform.position, actor.transform.position);
                if (distance < bestDistance) { bestDistance = distance; best = actor; }
            }
            return best;
        }
        /// <summary>
        /// Every hit while engageable retargets the spider to the attacker, even in the middle of a
        /// chase. The hiss plays only on the first hit of an engagement.
        /// </summary>
        private void Damaged(Combatant actor, DamageInfo hit)
        {
            if (!Engageable) return;
            if (!engaged) BradazaAudioR76228.Creature(gameObject, "spider", "hiss", transform.position, .9f);
            engaged = true;
            lostAt = -1f;
            // Prefers the attack's recorded origin, then the Combatant above the hitting object.
            Combatant source = hit.SourceAttack.Origin != null ? hit.SourceAttack.Origin :
                hit.Source != null ? hit.Source.GetComponentInParent<Combatant>() : null;
            if (Valid(source)) target = source;
        }

        /// <summary>
        /// Locks target and aim point, marks the ground (under the spider for web, under the target
        /// otherwise) and turns instantly. It then sets the duration, tags damage as physical for
        /// the bite and spell otherwise, and plays the clip. A failed clip drops back to Idle with
        /// a 0.5 s retry, and no cooldown is spent.
        /// </summary>
        private void BeginAction(State next)
        {
            state = next; clock = 0f; fired = false;
            lockedTarget = target; lockedPoint = target.AimPoint;
            markedGround = next == State.Web ? transform.position : target.transform.position;
            if (Host.Practice.Match.SampleFloor(markedGround, out var ground)) markedGround = ground;
            Vector3 direction = target.transform.position - transform.position; direction.y = 0f;
            if (direction.sqrMagnitude > .001f) transform.rotation = Quaternion.LookRotation(direction);
            HideEffects(); duration = next == State.Bite ? 2.2f : 2f;
            actionSource = new BradazaSourceAttackR76212(next == State.Bite ?
                BradazaSourceDamageKindR76212.Physical : BradazaSourceDamageKindR76212.Spell,
                "R76227_" + next, Actor);
            if (!motions.TryPlayR314(next == State.Bite ? biteClip : castClip, duration, true))
            { state = State.Idle; attackAt = Time.time + .5f; return; }
            BradazaAudioR76228.Creature(gameObject, "spider", next == State.Bite ? "bite" : next == State.Web ? "web" : "venom", transform.position, .78f);
            if (next == State.Venom)
            {
                venomAt = Time.time + 9f; Status = "Zehir alanı · Uzaklaş!";
                DrawRing(markedGround, 3.6f);
            }
            else if (next == State.Web)
            {
                // The next web is allowed 14 s later.
                webAt = Time.time + TunnelMaxRange; Status = "Ağ darbesi · Uzaklaş!";
                DrawRing(markedGround, 6f);
            }
            else Status = "Isırıyor";
        }

        /// <summary>
        /// Tries exits 3.6 from the target's centre (radius 1.4 + 2.2) at each angle in turn. An
        /// exit must sample floor, lie within 17.5 of home, be free of foreign colliders that rise
        /// above floor + 0.3, and be routable to home or within 1 of it. The first exit that passes
        /// wins.
        /// </summary>
        private bool TryTunnelDestination(Combatant victim, out Vector3 result)
        {
            result = default;
            if (!Valid(victim)) return false;
            Vector3 away = transform.position - victim.transform.position; away.y = 0f;
            // When the spider stands on the target, the direction behind the target is used
            // instead.
            if (away.sqrMagnitude < .001f) away = -victim.transform.forward;
            away.Normalize();
            float distance = CombatBodyRadius + 2.2f;
            foreach (float angle in TunnelAngles)
            {
                Vector3 direction = Quaternion.Euler(0f, angle, 0f) * away;
                Vector3 candidate = victim.transform.position + direction * distance;
                if (!Host.Practice.Match.SampleFloor(candidate, out Vector3 floor)) continue;
                if (Flat(floor, home) > Leash - .5f) continue;
                // top = max(1.5, 2.5 - 1.4 = 1.1) = 1.5, the same as the bottom point, so the test
                // is a sphere of radius 1.288 centred 1.5 above the floor.
                float top = Mathf.Max(CombatBodyRadius + .1f, BodyHeight - CombatBodyRadius);
                bool blocked = false;
                int hits = Physics.OverlapCapsuleNonAlloc(floor + Vector3.up * (CombatBodyRadius + .1f),
                    floor + Vector3.up * top, CombatBodyRadius * .92f, tunnelHits, ~0,
                    QueryTriggerInteraction.Ignore);
                if (hits == tunnelHits.Length) blocked = true;
                for (int i = 0; i < hits && !blocked; i++)
                {
                    // Each slot is cleared as it is read so the shared buffer holds no stale
                    // colliders.
                    Collider hit = tunnelHits[i]; tunnelHits[i] = null;
                    if (hit == null || hit == motor || hit.transform.IsChildOf(transform)) continue;
                    // Colliders whose top stays within 0.3 of the floor, such as the ground
                    // itself, do not block.
                    if (hit.bounds.max.y > floor.y + .3f) { blocked = true; break; }
                }
                if (blocked) continue;
                tunnelRoute.Clear();
                Host.Practice.Navigation.Route(floor, home, tunnelRoute);
                if (Flat(floor, home) <= 1f || tunnelRoute.Count > 0)
                { result = floor + Vector3.up * .08f; return true; }
            }
            return false;
        }

        /// <summary>
        /// The target is locked and the spider faces the exit point. The cooldown starts only after
        /// the enter clip begins, so a failed clip can be retried after 0.5 s.
        /// </summary>
        private void BeginTunnel()
        {
            state = State.TunnelEnter; clock = 0f; fired = false;
            lockedTarget = target; HideEffects();
            Face(tunnelDestination);
            if (!motions.TryPlayR314(tunnelEnterClip, TunnelEnterSeconds, true))
            { state = State.Idle; attackAt = Time.time + .5f; return; }
            tunnelAt = Time.time + TunnelCooldown;
            Status = "Tünele giriyor";
            Debug.Log("[BRADAZA R76.20.30] Dev Örümcek tünel başladı · hedef="
                + (lockedTarget != null ? lockedTarget.name : "yok")
                + " · varış=" + tunnelDestination + " · bekleme=" + TunnelCooldown + " sn", this);
        }

        /// <summary>
        /// Once the enter time is up, the controller is switched off for the jump because an
        /// enabled CharacterController overrides a direct position change. Fall speed is reset and
        /// the spider faces the target if it is still valid. After the exit time it goes back to
        /// Idle with a 0.5 s pause.
        /// </summary>
        private void TickTunnel()
        {
            Gravity();
            if (state == State.TunnelEnter)
            {
                if (clock < TunnelEnterSeconds) return;
                motor.enabled = false;
                transform.position = tunnelDestination;
                motor.enabled = true;
                gravity = 0f;
                if (Valid(lockedTarget)) Face(lockedTarget.transform.position);
                state = State.TunnelExit; clock = 0f;
                Status = "Tünelden çıkıyor";
                if (!motions.TryPlayR314(tunnelExitClip, TunnelExitSeconds, true))
                { state = State.Idle; attackAt = Time.time + .5f; motions.Idle(); }
                return;
            }
            if (clock < TunnelExitSeconds) return;
            state = State.Idle;
            Status = "Çatışıyor";
            attackAt = Time.time + .5f;
            motions.Idle();
            Debug.Log("[BRADAZA R76.20.30] Dev Örümcek tünel tamamlandı · konum=" + transform.position, this);
        }

        /// <summary>
        /// Advances the action clock and hands tunnel states to TickTunnel. The impact lands once,
        /// at 0.75 s for a bite and 1.3 s otherwise. The action ends after its duration (2.2 s for
        /// a bite, 2 s for the others) with 0.35 s before the next attack.
        /// </summary>
        private void TickAction()
        {
            clock += Time.deltaTime;
            if (state == State.TunnelEnter || state == State.TunnelExit) { TickTunnel(); return; }
            Gravity();
            if (state == State.Venom && clock >= .8f && clock < 1.3f)
            {
                projectile.enabled = true;
                // The bolt flies from 0.8 s to 1.3 s. At clock 1.05, t = 0.5 and the arc peaks 2.5
                // above the straight path.
                float t = Mathf.Clamp01((clock - .8f) / .5f);
                Vector3 bolt = Vector3.Lerp(Actor.AimPoint, lockedPoint, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * BodyHeight;
                // The tail sits 85 % of the way from the spider's aim point to the bolt head, so
                // it reads as a short streak.
                projectile.SetPosition(0, Vector3.Lerp(Actor.AimPoint, bolt, .85f));
                projectile.SetPosition(1, bolt);
            }
            float impact = state == State.Bite ? .75f : 1.3f;
            if (!fired && clock >= impact)
            {
                fired = true; HideEffects();
                if (state == State.Bite)
                {
                    // At impact the bite checks again, allowing up to 3.5, so a target that has
                    // stepped a little out of the 3.1 start range still gets hit.
                    if (Valid(lockedTarget) && BradazaCombatGeometry.FlatDistanceToBody(transform.position, lockedTarget) <= 3.5f
                        && BradazaAirRulesR37.CanHit(Actor, lockedTarget, false))
                        Hit(lockedTarget, 155f, false);
                }
                else foreach (Combatant actor in Host.Practice.Match.CandidatesR768)
                {
                    // Web hits every enemy participant within 6 of the spider's cast spot for 90
                    // and slows them. Venom hits within 3.6 of the target's old spot for 210. Both
                    // allow up to 24 of height difference.
                    float radius = state == State.Web ? 6f : 3.6f;
                    if (Host.IsParticipant(actor) && actor.IsAlive && Combatant.AreEnemiesR29(Actor, actor)
                        && Flat(actor.transform.position, markedGround) <= radius
                        && Mathf.Abs(actor.transform.position.y - markedGround.y) <= 24f)
                        Hit(actor, state == State.Web ? 90 : 210, state == State.Web);
                }
            }
            if (clock >= duration) { state = State.Idle; Status = "Çatışıyor"; attackAt = Time.time + .35f; motions.Idle(); }
        }

        /// <summary>
        /// Bites deal physical damage and other actions magical damage. Impact sound and the web
        /// slow apply only when health actually dropped, and the slow only to survivors.
        /// </summary>
        private void Hit(Combatant victim, float amount, bool web)
        {
            float before = victim.CurrentHealth;
            victim.ApplyDamage(new DamageInfo(gameObject, amount, victim.AimPoint, state == State.Bite ? BradazaDamageKind.Physical : BradazaDamageKind.Magical).WithSourceAttack(actionSource));
            if (victim.CurrentHealth < before)
                BradazaAudioR76228.Creature(gameObject, "spider",
                    state == State.Bite ? "bite_impact" : state == State.Web ? "web_impact" : "venom_impact",
                    victim.AimPoint, .72f);
            if (web && victim.IsAlive && victim.CurrentHealth < before) victim.ApplySlow(.35f, BodyHeight);
        }

        /// <summary>
        /// Each ring point is snapped to the floor where it can be sampled and lifted 0.12 so it
        /// stays visible.
        /// </summary>
        private void DrawRing(Vector3 center, float radius)
        {
            ring.enabled = true;
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / (ring.positionCount - 1);
                Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (Host.Practice.Match.SampleFloor(point, out Vector3 floor)) point = floor;
                ring.SetPosition(i, point + Vector3.up * .12f);
            }
        }

        /// <summary>
        /// Re-plans the route at most every 0.6 s and skips waypoints within 0.6. With an empty
        /// path, or when the route ends with the goal still over 2.8 away, the spider stands still.
        /// A step never overshoots the next point.
        /// </summary>
        private void MoveTo(Vector3 goal)
        {
            if (Time.time >= routeAt) { routeAt = Time.time + .6f; waypoint = 0; Host.Practice.Navigation.Route(transform.position, goal, path); }
            while (waypoint < path.Count && Flat(transform.position, Host.Practice.Navigation.Point(path[waypoint])) < .6f) waypoint++;
            if (path.Count == 0) { motions.Idle(); Gravity(); return; }
            Vector3 next = waypoint < path.Count ? Host.Practice.Navigation.Point(path[waypoint]) : goal;
            if (waypoint >= path.Count && Flat(transform.position, goal) > 2.8f) { motions.Idle(); Gravity(); return; }
            Vector3 step = next - transform.position; step.y = 0f;
            Face(next); motor.Move(step.normalized * Mathf.Min(Actor.MoveSpeed * Time.deltaTime, step.magnitude));
            if (Time.time >= nextFootstepAudio)
            { nextFootstepAudio = Time.time + .38f; BradazaAudioR76228.Creature(gameObject, "spider", "step", transform.position, .52f); }
            motions.Walk(); Gravity();
        }
        /// <summary>
        /// Turns at most 270 degrees per second and ignores height differences.
        /// </summary>
        private void Face(Vector3 point)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > .001f) transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(direction), 270.0f * Time.deltaTime);
        }
        /// <summary>
        /// While grounded, a small -2 keeps the controller pressed down. In the air, the spider
        /// accelerates 18 per second squared down to at most 25.
        /// </summary>
        private void Gravity() { gravity = motor.isGrounded ? -2f : Mathf.Max(-25f, gravity - 18f * Time.deltaTime); motor.Move(Vector3.up * gravity * Time.deltaTime); }
        /// <summary>
        /// Setting routeAt to 0 makes the first MoveTo toward home plan a route at once.
        /// </summary>
        private void ReturnHome()
        {
            state = State.Return; target = lockedTarget = null; Status = "Yuvasına dönüyor";
            HideEffects(); routeAt = 0f; motions.Pause(false);
        }
        /// <summary>
        /// Walks until within 0.8 of home, then waits until 6 s have passed without damage. Only
        /// then does it heal fully, disengage and allow attacks 1 s later.
        /// </summary>
        private void TickReturn()
        {
            if (Flat(transform.position, home) > .8f) { MoveTo(home); return; }
            if (Time.time - Actor.LastDamagedAtR29 < ResetDelay) { motions.Idle(); Gravity(); return; }
            Actor.RestoreFullHealth(); engaged = false; lostAt = -1f; state = State.Idle; Status = "Yuvasında"; motions.Idle(); attackAt = Time.time + 1f;
        }

        /// <summary>
        /// Damage counts in full only while the spider is engageable and the resolved source is a
        /// match participant. Otherwise it is reduced to zero.
        /// </summary>
        public float ModifyIncomingDamage(DamageInfo hit)
        {
            Combatant source = hit.SourceAttack.Origin != null ? hit.SourceAttack.Origin :
                hit.Source != null ? hit.Source.GetComponentInParent<Combatant>() : null;
            return !Engageable || !Host.IsParticipant(source) ? 0f : hit.Amount;
        }

        public float ModifySourceIncomingDamageR76212(DamageInfo hit)
        {
            return ModifyIncomingDamage(hit);
        }
        /// <summary>
        /// Armor adds nothing here, so the amount passes through unchanged.
        /// </summary>
        public float SourceArmorTakenR76212(BradazaSourceDamageKindR76212 kind, float taken)
        {
            return taken;
        }

        /// <summary>
        /// Defers to the jungle's scale only while the host is live. Otherwise it returns 1.
        /// </summary>
        public float DamageScaleR7611(GameObject source)
        {
            return Host != null && Host.Live && Host.Practice.Jungle != null
                ? Host.Practice.Jungle.DamageScale(source) : 1f;
        }

        /// <summary>
        /// A second death event is ignored. The host is told of the defeat, and the object stays
        /// for 5.5 s so the death animation can play.
        /// </summary>
        private void Died(Combatant actor, DamageInfo hit)
        {
            if (state == State.Dead) return;
            state = State.Dead; Status = "Yenildi"; HideEffects();
            BradazaAudioR76228.Creature(gameObject, "spider", "death", transform.position, .9f);
            if (motions != null && motions.ReadyR314) motions.Death();
            Host.Defeated(this, hit); Destroy(gameObject, 5.5f);
        }

        private void HideEffects()
        {
            if (ring != null) ring.enabled = false;
            if (projectile != null) projectile.enabled = false;
        }

        /// <summary>
        /// Stays at its initial text until Prepare succeeds and is then changed by every state
        /// switch.
        /// </summary>
        public string Status { get; private set; } = "Hazırlanıyor";
        /// <summary>
        /// -1 means no lost-target timer is running.
        /// </summary>
        private float lostAt = -1f;
        /// <summary>
        /// Measures distance in the horizontal plane by copying b's height into a.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }

        /// <summary>
        /// Draws a 112-pixel health bar 1.2 above the aim point, only when that point is in front
        /// of the camera and on screen. The y value is flipped because GUI coordinates grow
        /// downward.
        /// </summary>
        private void OnGUI()
        {
            if (!ready || Actor == null || !Actor.IsAlive || !Host.Live || !BradazaVisionRulesR762.CanRenderActor(Actor)) return;
            Camera camera = Camera.main;
            if (camera == null) return;
            Vector3 point = camera.WorldToScreenPoint(Actor.AimPoint + Vector3.up * 1.2f);
            if (point.z <= 0f || point.x < 0f || point.x > Screen.width || point.y < 0f || point.y > Screen.height) return;
            if (healthStyle == null) healthStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            float x = point.x - 56f, y = Screen.height - point.y;
            Color old = GUI.color;
            GUI.color = new Color(.04f, .06f, .05f, .9f); GUI.DrawTexture(new Rect(x - 1f, y - 1f, 114f, 8f), Texture2D.whiteTexture);
            GUI.color = new Color(.35f, .83f, .45f); GUI.DrawTexture(new Rect(x, y, 112f * Actor.HealthNormalized, 6f), Texture2D.whiteTexture);
            GUI.color = old;
            GUI.Label(new Rect(x - TunnelMaxRange, y - 19f, 140f, Leash), "Dev Örümcek", healthStyle);
        }

        private void OnDisable() => HideEffects();
        /// <summary>
        /// Removes the event handlers and destroys the runtime material and stats that Initialize
        /// created.
        /// </summary>
        private void OnDestroy()
        {
            if (Actor != null) { Actor.Died -= Died; Actor.Damaged -= Damaged; }
            if (effectMaterial != null) Destroy(effectMaterial);
            if (stats != null) Destroy(stats);
        }
    }
}
