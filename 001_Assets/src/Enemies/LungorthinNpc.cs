/*
 * Runs a large enemy that picks a target, chooses among seven skills, plays each as a timed action
 * and deals area damage. Each Update does one of these: sinks the corpse, holds still while
 * frozen, advances the running action, or handles targeting, chasing, the home leash and healing.
 * TryUse starts an action by setting state, duration, a per-skill cooldown in readyAt and a new
 * source-attack record. TickAction and TickLeap then advance clock each frame, use fired so damage
 * lands once, and return to Idle through FinishAction. Outgoing damage flows Victims → HitArea →
 * Deal, and incoming damage is scaled by the armor methods, which also retarget the NPC.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Enemies;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Enemies
{
    /// <summary>
    /// Awake reads the Combatant and CharacterController without null checks, so these attributes
    /// are what keep it from failing; Unity adds the listed components when this script is
    /// attached.
    /// </summary>
    [RequireComponent(typeof(Combatant), typeof(CharacterController), typeof(Targetable))]
    public sealed class LungorthinNpc : MonoBehaviour, IIncomingDamageModifier, IBradazaSourceIncomingDamageR76212, IShockwaveResistance, ICombatBodyRadius
    {
        /// <summary>
        /// Each value's integer is used as an index into readyAt, so the order and count must stay
        /// in step with that seven-slot array.
        /// </summary>
        public enum Skill
        {
            Swipe,
            Whip,
            Wings,
            Scream,
            Ignite,
            Breath,
            Chop
        }

        /// <summary>
        /// Idle is the first value, so a new instance starts idle; every state other than Idle and
        /// Dead is a timed action ticked by TickAction.
        /// </summary>
        enum State
        {
            Idle,
            Swipe,
            Chop,
            Whip,
            Ignite,
            Scream,
            Breath,
            LeapWindup,
            LeapFlight,
            LeapLanding,
            Dead
        }

        [SerializeField] LungorthinDefinition definition;
        [SerializeField] LungorthinAnimations animations;
        [SerializeField] LungorthinVfx effects;
        /// <summary>
        /// When false, Update skips deciding, leashing and walking home, so actions only start from
        /// outside calls to TryUse.
        /// </summary>
        [SerializeField] bool autonomous = true;

        Combatant actor;
        Combatant target;
        CharacterController motor;
        State state;
        /// <summary>
        /// Spawn position captured in Awake; leash distances and the walk back are measured from
        /// it.
        /// </summary>
        Vector3 home;
        /// <summary>
        /// Target's aim point frozen at action start; Chop and Whip strike here even if the victim
        /// has moved since.
        /// </summary>
        Vector3 aim;
        /// <summary>
        /// Facing at action start; Victims measures cone angles against it, so turning during an
        /// action does not swing the hit cone.
        /// </summary>
        Vector3 attackForward;
        Vector3 leapStart;
        Vector3 leapEnd;
        /// <summary>
        /// Bezier control points for the leap arc, computed in PrepareLeap and read each frame of
        /// LeapFlight.
        /// </summary>
        Vector3 control1;
        Vector3 control2;
        /// <summary>
        /// Seconds since the current action or leap phase began; reset to zero on each phase
        /// change.
        /// </summary>
        float clock;
        float actionDuration;
        float flightDuration;
        float verticalSpeed;
        /// <summary>
        /// Time of the next AI check; decisions run every aiCheckInterval seconds instead of every
        /// frame.
        /// </summary>
        float nextDecision;
        /// <summary>
        /// Earliest time Decide may start another action, set to minimumActionGap after
        /// FinishAction.
        /// </summary>
        float actionReady;
        /// <summary>
        /// Starts far in the past so the out-of-combat healing delay has already passed when the
        /// NPC spawns.
        /// </summary>
        float lastCombatAt = -1000f;
        /// <summary>
        /// Zero means not ignited; Update resets the damage modifiers once when the time passes and
        /// sets this back to zero.
        /// </summary>
        float igniteEnds;
        float nextAura;
        float nextHeal;
        float deathAt;
        /// <summary>
        /// Local Y of the visual root at spawn; the corpse sinks relative to this value.
        /// </summary>
        float visualBaseY;
        /// <summary>
        /// Set once a timed action has applied its effect, so windup-based hits fire a single time
        /// per action.
        /// </summary>
        bool fired;
        /// <summary>
        /// True while walking back after breaking the leash; blocks acquiring and retargeting until
        /// within 0.5 units of home.
        /// </summary>
        bool returning;
        string flightClip;
        BradazaSourceAttackR76212 actionSourceR76212;
        /// <summary>
        /// Keeps the Ignite action's source record so aura pulses keep using it after later actions
        /// replace actionSourceR76212.
        /// </summary>
        BradazaSourceAttackR76212 auraSourceR76212;
        /// <summary>
        /// Absolute Time.time at which each skill is usable again, indexed by (int)Skill; zero
        /// means ready.
        /// </summary>
        readonly float[] readyAt = new float[7];
        /// <summary>
        /// Keys of combatants already burned by the current Breath, cleared when any action starts,
        /// so each victim takes breath damage once per cast.
        /// </summary>
        readonly HashSet<int> breathHits = new HashSet<int>();

        public LungorthinDefinition Definition
        {
            get { return definition; }
        }

        public string CurrentState { get; private set; } = "Bekliyor";
        public bool ResistsShockwave
        {
            get { return true; }
        }

        /// <summary>
        /// Horizontal capsule radius in world units: the controller radius times the larger of the
        /// X and Z scale magnitudes. For example, radius 1 with scale (2, 1, 3) gives 3. With no
        /// controller it falls back to 3.
        /// </summary>
        public float CombatBodyRadius
        {
            get
            {
                return motor != null
                    ? motor.radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x),
                        Mathf.Abs(transform.lossyScale.z))
                    : 3f;
            }
        }

        /// <summary>
        /// Requires a live actor and an unexpired ignite timer; a zero igniteEnds reads as not
        /// ignited because Time.time is never below zero.
        /// </summary>
        public bool IsIgnited
        {
            get
            {
                return actor != null && actor.IsAlive && Time.time < igniteEnds;
            }
        }

        /// <summary>
        /// Also true after death, because Dead is not Idle.
        /// </summary>
        public bool IsBusy
        {
            get { return state != State.Idle; }
        }

        /// <summary>
        /// Seconds left on a skill's cooldown, clamped at zero; for example, readyAt 12.5 at time
        /// 10 gives 2.5.
        /// </summary>
        public float Remaining(Skill skill)
        {
            return Mathf.Max(0f, readyAt[(int)skill] - Time.time);
        }

        /// <summary>
        /// Replaces definition, animations and effects. Awake reads none of them, and Update
        /// returns early while definition is null, so this can be called after the component is
        /// added.
        /// </summary>
        public void Configure(LungorthinDefinition data,
            LungorthinAnimations anim, LungorthinVfx fx)
        {
            definition = data;
            animations = anim;
            effects = fx;
        }
        
        /// <summary>
        /// Caches components and records the spawn point as home and the visual's base height for
        /// the death sink.
        /// </summary>
        void Awake()
        {
            actor = GetComponent<Combatant>();
            motor = GetComponent<CharacterController>();
            home = transform.position;
            if (actor.VisualRoot != null)
            {
                visualBaseY = actor.VisualRoot.transform.localPosition.y;
            }
        }

        void OnEnable()
        {
            if (actor != null)
            {
                actor.Died += OnDied;
            }
        }

        /// <summary>
        /// Unsubscribes from Died and clears runtime modifiers, so a disabled NPC does not keep the
        /// Ignite damage multiplier.
        /// </summary>
        void OnDisable()
        {
            if (actor != null)
            {
                actor.Died -= OnDied;
                actor.ResetRuntimeModifiers();
            }
            if (effects != null)
            {
                effects.StopAllEffects();
            }
        }
        
        void Update()
        {
            if (definition == null || actor == null)
            {
                return;
            }
            // A dead NPC only sinks its visual: after 3 seconds it drops 0.04 units per second. By
            // the 8-second destroy in OnDied it has sunk 0.2 units.
            if (state == State.Dead)
            {
                if (actor.VisualRoot != null && Time.time - deathAt > 3f)
                {
                    Vector3 pos = actor.VisualRoot.transform.localPosition;
                    pos.y = visualBaseY - (Time.time - deathAt - 3f) * 0.04f;
                    actor.VisualRoot.transform.localPosition = pos;
                }
                return;
            }
            if (!actor.IsAlive)
            {
                return;
            }

            // Animations and effects are paused or resumed every frame to match the frozen flag,
            // before the frozen early return.
            if (animations != null)
            {
                animations.Pause(actor.IsFrozen);
            }
            if (effects != null)
            {
                effects.SetPaused(actor.IsFrozen);
            }
            // While frozen, nothing else runs, including ignite expiry; an ignite that ran out
            // while frozen is cleared on the first unfrozen frame.
            if (actor.IsFrozen)
            {
                CurrentState = "Dondu";
                return;
            }

            // The igniteEnds > 0 guard makes the reset run once when ignite expires, not every
            // frame afterwards.
            if (igniteEnds > 0f && Time.time >= igniteEnds)
            {
                igniteEnds = 0f;
                actor.ResetRuntimeModifiers();
                if (effects != null)
                {
                    effects.Ignite(false);
                }
            }
            // While ignited, pulses magic damage around the NPC every auraInterval, using the
            // Ignite source record. nextAura is set to Time.time when ignite starts, so the first
            // pulse comes on the next frame.
            if (IsIgnited && Time.time >= nextAura)
            {
                nextAura = Time.time + definition.auraInterval;
                HitArea(transform.position, definition.auraRadius, 360f,
                    definition.auraDamage, BradazaDamageKind.Magic, 0f,
                    BradazaDamageKind.Default, 5f, false, auraSourceR76212);
            }

            // An active action owns the frame; targeting and movement are skipped until
            // FinishAction sets state back to Idle.
            if (state != State.Idle)
            {
                TickAction();
                return;
            }
            // Drops a dead or deactivated target so later checks never act on it.
            if (target != null && (!target.IsAlive
                || !target.gameObject.activeInHierarchy))
            {
                target = null;
            }

            if (autonomous && Time.time >= nextDecision)
            {
                nextDecision = Time.time + definition.aiCheckInterval;
                // Straying past leashRange from home starts a return and clears the target; the
                // second check ends the return within 0.5 units.
                if (FlatDistance(transform.position, home)
                    > definition.leashRange)
                {
                    returning = true;
                    target = null;
                }
                if (returning && FlatDistance(transform.position, home) < 0.5f)
                {
                    returning = false;
                }
                if (!returning && target == null)
                {
                    AcquirePlayer();
                }
                // The leash also applies to the target's position: a target farther than
                // leashRange from home is dropped even if the NPC itself is inside.
                if (target != null && FlatDistance(home, target.transform.position)
                    > definition.leashRange)
                {
                    target = null;
                    returning = true;
                }
                if (target != null && Time.time >= actionReady)
                {
                    Decide();
                }
            }
            // Decide may have started an action this frame; in that case movement is skipped so
            // the action's first tick happens next frame.
            if (state != State.Idle)
            {
                return;
            }
            if (target != null)
            {
                lastCombatAt = Time.time;
                // The chase stops at 95% of meleeRange so the NPC sits inside the range that
                // TryUse checks. For example, with meleeRange 6 it stops at 5.7.
                if (FlatDistance(transform.position, target.transform.position)
                    > definition.meleeRange * 0.95f)
                {
                    CurrentState = "Takip ediyor";
                    MoveTo(target.transform.position);
                }
                else
                {
                    CurrentState = "Saldiriya hazir";
                    Face(target.transform.position);
                    IdleGravity();
                }
                return;
            }
            // Only the no-target branch reaches healing below, because the target branch returns.
            if (autonomous && FlatDistance(transform.position, home) > 0.4f)
            {
                CurrentState = "Yuvasina donuyor";
                MoveTo(home);
            }
            else
            {
                CurrentState = "Bekliyor";
                IdleGravity();
            }
            // Heals healingAmount every healingInterval once healingCombatDelay seconds have
            // passed since the last combat activity; actions and incoming hits keep refreshing
            // lastCombatAt.
            if (Time.time - lastCombatAt >= definition.healingCombatDelay
                && Time.time >= nextHeal)
            {
                nextHeal = Time.time + definition.healingInterval;
                actor.Heal(definition.healingAmount);
            }
        }
        
        /// <summary>
        /// Only the object tagged "Player" is considered, and it must be alive, within vision range
        /// on the ground plane and in line of sight.
        /// </summary>
        void AcquirePlayer()
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player == null)
            {
                return;
            }
            Combatant candidate = player.GetComponent<Combatant>();
            if (candidate != null && candidate.IsAlive
                && FlatDistance(transform.position,
                    candidate.transform.position) <= definition.vision
                && HasLineOfSight(candidate))
            {
                target = candidate;
            }
        }

        /// <summary>
        /// Priority order when all abilities are unlocked: Ignite if not ignited, Breath, Whip when
        /// out of melee range or when air rules forbid melee, Scream, then Wings. Each TryUse can
        /// still refuse on cooldown or range, and the next one is tried. Melee is the last
        /// fallback.
        /// </summary>
        void Decide()
        {
            float distance = FlatDistance(transform.position, target.transform.position);
            if (definition.allNpcAbilitiesUnlocked)
            {
                if (!IsIgnited && distance <= definition.whipRange
                    && TryUse(Skill.Ignite, target))
                {
                    return;
                }
                if (distance <= definition.breathStartRange
                    && TryUse(Skill.Breath, target))
                {
                    return;
                }
                if ((distance > definition.meleeRange
                        || !BradazaAirRulesR37.CanHit(actor, target))
                    && distance <= definition.whipRange
                    && TryUse(Skill.Whip, target))
                {
                    return;
                }
                if (distance <= definition.screamRadius
                    && TryUse(Skill.Scream, target))
                {
                    return;
                }
                if (distance >= definition.leapMinRange
                    && TryUse(Skill.Wings, target))
                {
                    return;
                }
            }
            if (distance <= definition.meleeRange)
            {
                // A LungorthinTargetClass on the target with useChopWeapon set switches melee from
                // the swiped cone to the Chop impact circle.
                LungorthinTargetClass kind = target.GetComponent<LungorthinTargetClass>();
                bool useChop = kind != null && kind.useChopWeapon;
                TryUse(useChop ? Skill.Chop : Skill.Swipe, target);
            }
        }

        /// <summary>
        /// Returns false and changes nothing when any check fails, so callers can try another
        /// skill.
        /// </summary>
        public bool TryUse(Skill skill, Combatant victim)
        {
            // Swipe, Chop and Wings are gated by air rules first; the other skills check air rules
            // per victim when damage is dealt.
            if ((skill == Skill.Swipe || skill == Skill.Chop || skill == Skill.Wings)
                && !BradazaAirRulesR37.CanHit(actor, victim))
            {
                return false;
            }
            if (!Application.isPlaying || definition == null
                || actor == null || !actor.CanAct || state != State.Idle
                || Remaining(skill) > 0f || victim == null
                || !victim.IsAlive || victim == actor)
            {
                return false;
            }
            float distance = FlatDistance(transform.position,
                victim.transform.position);
            // Ignite uses vision as its range; Wings also needs at least leapMinRange and skips
            // the line-of-sight test, relying on PrepareLeap to validate the landing instead.
            float range = skill == Skill.Breath ? definition.breathStartRange
                : skill == Skill.Wings ? definition.leapRange
                : skill == Skill.Whip ? definition.whipRange
                : skill == Skill.Ignite ? definition.vision
                : skill == Skill.Scream ? definition.screamRadius
                : definition.meleeRange;
            if (distance > range || (skill == Skill.Wings
                && distance < definition.leapMinRange)
                || (skill != Skill.Wings && !HasLineOfSight(victim)))
            {
                return false;
            }
            // PrepareLeap runs before any state changes, so a blocked landing leaves the NPC idle
            // with no cooldown spent.
            if (skill == Skill.Wings && !PrepareLeap(victim))
            {
                return false;
            }

            // Each action gets a new source record labelled with the skill; HitArea and Deal fall
            // back to it when no other source is passed.
            actionSourceR76212 = new BradazaSourceAttackR76212(
                BradazaSourceDamageKindR76212.Unspecified,
                "Lungorthin:" + skill,
                actor,
                BradazaSourceDamageKindR76212.Unspecified);
            if (skill == Skill.Ignite)
            {
                auraSourceR76212 = actionSourceR76212;
            }
            target = victim;
            lastCombatAt = Time.time;
            clock = 0f;
            // Resetting fired and breathHits here is what lets the new action deal damage again.
            fired = false;
            breathHits.Clear();
            aim = victim.AimPoint;
            Face(victim.transform.position, true);
            // Captured after the instant turn, so the telegraph and hit cone face the victim.
            attackForward = transform.forward;
            if (effects != null)
            {
                effects.EndAction();
            }
            switch (skill)
            {
                case Skill.Swipe:
                    state = State.Swipe;
                    actionDuration = definition.swipeWindup
                        + definition.swipeRecovery;
                    // Cooldowns start when the action begins, not when it ends.
                    readyAt[(int)skill] = Time.time + definition.swipeShotDelay;
                    animations?.Play("MUBALROG_ATKB", actionDuration, true);
                    CurrentState = "Kilic savurma";
                    effects?.Telegraph(transform.position, attackForward,
                        definition.swipeRadius, definition.swipeArc);
                    break;
                case Skill.Chop:
                    state = State.Chop;
                    actionDuration = definition.chopWindup
                        + definition.chopRecovery;
                    readyAt[(int)skill] = Time.time + definition.chopShotDelay;
                    animations?.Play("MUBALROG_ATKA", actionDuration, true);
                    CurrentState = "Kilic darbesi";
                    break;
                case Skill.Whip:
                    state = State.Whip;
                    actionDuration = definition.whipWindup
                        + definition.whipRecovery;
                    readyAt[(int)skill] = Time.time + definition.whipCooldown;
                    animations?.Play("MUBALROG_WIPA", actionDuration, true);
                    CurrentState = "Ates kirbaci";
                    effects?.Telegraph(victim.transform.position,
                        attackForward, definition.whipRadius, 360f);
                    break;
                case Skill.Ignite:
                    state = State.Ignite;
                    actionDuration = definition.igniteUnpack
                        + definition.ignitePack;
                    readyAt[(int)skill] = Time.time + definition.igniteCooldown;
                    animations?.Play("MUBALROG_IGNTA",
                        definition.igniteUnpack, true);
                    CurrentState = "Alevlenme";
                    break;
                case Skill.Scream:
                    state = State.Scream;
                    actionDuration = definition.screamUnpack
                        + definition.screamPreparation + definition.screamPack;
                    readyAt[(int)skill] = Time.time + definition.screamCooldown;
                    animations?.Play("MUBALROG_RORB", actionDuration, true);
                    CurrentState = "Korku kukremesi";
                    effects?.Telegraph(transform.position, attackForward,
                        definition.screamRadius, 360f);
                    break;
                case Skill.Breath:
                    state = State.Breath;
                    actionDuration = definition.breathUnpack
                        + definition.breathPack;
                    readyAt[(int)skill] = Time.time + definition.breathCooldown;
                    animations?.Play("MUBALROG_FIRA", actionDuration, true);
                    CurrentState = "Ates nefesi";
                    effects?.Telegraph(transform.position, attackForward,
                        definition.breathRadius, definition.breathArc);
                    break;
                // Only Wings reaches the default case, since every other skill has its own case;
                // its telegraph marks leapEnd computed by PrepareLeap.
                default:
                    state = State.LeapWindup;
                    actionDuration = definition.leapUnpack;
                    readyAt[(int)skill] = Time.time + definition.wingsCooldown;
                    animations?.Play("GAME_JMP1", actionDuration, true);
                    CurrentState = "Kanatli atlayis";
                    effects?.Telegraph(leapEnd, attackForward,
                        definition.leapCrushRadius, 360f);
                    break;
            }
            return true;
        }

        void TickAction()
        {
            // Any running action counts as combat, which keeps healing off.
            clock += Time.deltaTime;
            lastCombatAt = Time.time;
            // Leap states move the NPC along the arc and handle their own gravity and finish, so
            // they leave before the shared code.
            if (state == State.LeapWindup || state == State.LeapFlight
                || state == State.LeapLanding)
            {
                TickLeap();
                return;
            }
            Gravity();
            // Swipe hits a cone of swipeArc around the NPC, facing attackForward, once clock
            // passes the windup; the burst is drawn 3 units ahead.
            if (state == State.Swipe && !fired && clock >= definition.swipeWindup)
            {
                fired = true;
                effects?.Burst(transform.position + attackForward * 3f, 3f);
                HitArea(transform.position, definition.swipeRadius,
                    definition.swipeArc, definition.swipeFlame,
                    BradazaDamageKind.Flame,
                    definition.swipeSiege, BradazaDamageKind.Siege, 14f, false);
            }
            else if (state == State.Chop && !fired
                && clock >= definition.chopWindup)
            {
                fired = true;
                // Chop lands at the frozen aim point, flattened to the NPC's own height, and hits
                // a full circle there.
                Vector3 impact = new Vector3(aim.x, transform.position.y, aim.z);
                effects?.Burst(impact, definition.chopRadius);
                HitArea(impact, definition.chopRadius, 360f,
                    definition.chopFlame, BradazaDamageKind.Flame,
                    definition.chopSiege, BradazaDamageKind.Siege, 5f, false);
            }
            else if (state == State.Whip)
            {
                // The whip effect gets the action's progress from 0 to 1 every frame; the hit
                // itself only lands if the frozen aim point is still within whipRange and pulls
                // victims toward the NPC.
                effects?.Whip(aim, clock / actionDuration);
                if (!fired && clock >= definition.whipWindup)
                {
                    fired = true;
                    if (FlatDistance(transform.position, aim) <= definition.whipRange)
                    {
                        effects?.Burst(aim, definition.whipRadius);
                        HitArea(aim, definition.whipRadius, 360f,
                            definition.whipFlame, BradazaDamageKind.Flame,
                            definition.whipSiege, BradazaDamageKind.Siege, 5f, true);
                    }
                }
            }
            else if (state == State.Ignite && !fired
                && clock >= definition.igniteUnpack)
            {
                fired = true;
                // Ignite takes effect after the unpack: it starts the timer, fires the first aura
                // pulse next frame and raises outgoing damage through runtime modifiers.
                igniteEnds = Time.time + definition.igniteDuration;
                nextAura = Time.time;
                actor.SetRuntimeModifiers(definition.igniteDamageMultiplier, 1f);
                effects?.Ignite(true);
                animations?.Play("MUBALROG_IGNTB",
                    definition.ignitePack, true);
            }
            else if (state == State.Scream && !fired
                && clock >= definition.screamUnpack + definition.screamPreparation)
            {
                fired = true;
                effects?.Burst(transform.position, definition.screamRadius);
                // Scream applies fear instead of damage, filtered only by source routing and not
                // by air rules.
                foreach (Combatant victim in Victims(transform.position,
                    definition.screamRadius, 360f, false))
                {
                    if (!SourceCanHitR76212(victim, actionSourceR76212))
                    {
                        continue;
                    }
                    BradazaShortFearR388.Apply(victim,
                        transform.position, definition.screamFearDuration);
                }
            }
            else if (state == State.Breath && clock >= definition.breathUnpack)
            {
                effects?.Breath(true, (attackForward + Vector3.down * 0.22f)
                    .normalized);
                // The breath front grows from the NPC after unpack plus delay. For example, with
                // unpack 1, delay 0.5 and speed 10, at clock 2 the front is at 5 units, capped at
                // breathRadius.
                float traveled = (clock - definition.breathUnpack
                    - definition.breathDamageDelay) * definition.breathDamageSpeed;
                if (traveled >= 0f)
                {
                    // Breath passes true for allies, so any living combatant other than a
                    // Lungorthin in the cone can be hit, not only the target or the player.
                    foreach (Combatant victim in Victims(transform.position,
                        Mathf.Min(traveled, definition.breathRadius),
                        definition.breathArc, true))
                    {
                        if (Mathf.Abs(victim.transform.position.y
                                - transform.position.y) > definition.breathMaxHeight)
                        {
                            continue;
                        }
                        if (breathHits.Add(victim.BradazaObjectKeyR3845()))
                        {
                            Deal(victim, definition.breathFlame,
                                BradazaDamageKind.Flame,
                                definition.breathMagic,
                                BradazaDamageKind.Magic);
                        }
                    }
                }
            }
            // The action ends in the same frame its duration runs out, even if that frame also
            // fired the hit.
            if (clock >= actionDuration)
            {
                FinishAction();
            }
        }

        /// <summary>
        /// Plans a landing on the victim's near side, offset toward the NPC by its body radius plus
        /// 0.6 units, and fails if no ground or headroom is found there. It also sets leapStart,
        /// leapEnd, the control points and flightDuration.
        /// </summary>
        bool PrepareLeap(Combatant victim)
        {
            Vector3 outward = transform.position - victim.transform.position;
            outward.y = 0f;
            // When standing on the victim, the direction falls back to behind the NPC so
            // normalizing never gets a zero vector.
            if (outward.sqrMagnitude < 0.001f)
            {
                outward = -transform.forward;
            }
            float radius = CombatBodyRadius;
            float height = motor.height * Mathf.Abs(transform.lossyScale.y);
            if (!Ground(victim.transform.position
                    + outward.normalized * (radius + 0.6f), out leapEnd))
            {
                return false;
            }
            // A capsule of 95% body radius at the landing spot; colliders of the NPC and the
            // victim are ignored, and any other collider rising more than 0.3 above the landing
            // height blocks the leap.
            Collider[] overlaps = Physics.OverlapCapsule(
                leapEnd + Vector3.up * (radius + 0.1f),
                leapEnd + Vector3.up * (height - radius), radius * 0.95f,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlaps.Length; i++)
            {
                Collider overlap = overlaps[i];
                if (overlap == motor || overlap.transform.IsChildOf(transform))
                {
                    continue;
                }
                Combatant other = overlap.GetComponentInParent<Combatant>();
                if (other == victim)
                {
                    continue;
                }
                if (overlap.bounds.max.y > leapEnd.y + 0.3f)
                {
                    return false;
                }
            }
            leapStart = transform.position;
            float highest = Mathf.Max(leapStart.y, leapEnd.y);
            // Samples seven ground points between start and end, at eighths of the way, so the
            // arc's control heights clear the highest terrain on the path.
            for (int i = 1; i < 8; i++)
            {
                Vector3 sampleStart = Vector3.Lerp(leapStart, leapEnd, i / 8f);
                if (Ground(sampleStart, out Vector3 ground))
                {
                    highest = Mathf.Max(highest, ground.y);
                }
            }
            control1 = Vector3.Lerp(leapStart, leapEnd,
                definition.leapFirstIndent);
            control1.y = highest + definition.leapFirstHeight;
            control2 = Vector3.Lerp(leapStart, leapEnd,
                definition.leapSecondIndent);
            control2.y = highest + definition.leapSecondHeight;
            // Flight lasts at least leapPack. For example, 20 units at leapSpeed 10 takes 2
            // seconds, which beats a leapPack of 1.5.
            flightDuration = Mathf.Max(definition.leapPack,
                FlatDistance(leapStart, leapEnd) / definition.leapSpeed);
            return true;
        }

        void TickLeap()
        {
            if (state == State.LeapWindup)
            {
                Gravity();
                if (clock >= definition.leapUnpack)
                {
                    state = State.LeapFlight;
                    clock = 0f;
                    verticalSpeed = 0f;
                    flightClip = "GAME_JMP2";
                    animations?.Play(flightClip, definition.leapPack, true);
                }
                return;
            }
            if (state == State.LeapFlight)
            {
                // A cubic Bezier from leapStart through control1 and control2 to leapEnd, with
                // progress from 0 to 1 over flightDuration.
                float progress = Mathf.Clamp01(clock / flightDuration);
                float inverse = 1f - progress;
                Vector3 desired = inverse * inverse * inverse * leapStart
                    + 3f * inverse * inverse * progress * control1
                    + 3f * inverse * progress * progress * control2
                    + progress * progress * progress * leapEnd;
                if (motor.enabled)
                {
                    // The controller moves toward the curve point rather than teleporting, so
                    // collisions can stop the NPC short of the path.
                    motor.Move(desired - transform.position);
                }
                // Clip choice: GAME_LND1 in the last preLandingTime seconds, GAME_FLYA once
                // leapPack has passed, otherwise GAME_JMP2; a clip is only replayed when the
                // choice changes.
                string nextClip = flightDuration - clock <= definition.preLandingTime
                    ? "GAME_LND1"
                    : clock >= definition.leapPack ? "GAME_FLYA" : "GAME_JMP2";
                if (nextClip != flightClip)
                {
                    flightClip = nextClip;
                    bool preLanding = nextClip == "GAME_LND1";
                    animations?.Play(nextClip,
                        preLanding ? definition.preLandingTime : 0f, true);
                }
                if (progress >= 1f)
                {
                    state = State.LeapLanding;
                    clock = 0f;
                    fired = false;
                    animations?.Play("GAME_LND2",
                        definition.leapLandingLock, true);
                }
                return;
            }
            Gravity();
            if (!fired)
            {
                // Grounded means either the controller reports ground or the ground raycast finds
                // a surface within 0.15 units below.
                bool grounded = motor.isGrounded || (Ground(transform.position,
                    out Vector3 ground) && transform.position.y - ground.y < 0.15f);
                if (grounded)
                {
                    fired = true;
                    effects?.Burst(transform.position, definition.leapCrushRadius);
                    // Two landing blasts: crush damage in leapCrushRadius with force 5, then
                    // Hero-kind damage in leapGroundRadius with force 7. Both push, because the
                    // state is not Swipe or Chop.
                    HitArea(transform.position, definition.leapCrushRadius,
                        360f, definition.leapCrushDamage, BradazaDamageKind.Crush,
                        0f, BradazaDamageKind.Default, 5f, false);
                    HitArea(transform.position, definition.leapGroundRadius,
                        360f, definition.leapGroundDamage,
                        BradazaDamageKind.Hero, 0f, BradazaDamageKind.Default,
                        7f, false);
                }
            }
            // Total leap time is estimated from leapUnpack, not the measured windup. The leap ends
            // only after landing damage, the landing lock and leapBusy have all passed.
            float landingElapsed = definition.leapUnpack + flightDuration + clock;
            if (fired && clock >= definition.leapLandingLock
                && landingElapsed >= definition.leapBusy)
            {
                FinishAction();
            }
        }

        void FinishAction()
        {
            if (effects != null)
            {
                effects.EndAction();
            }
            state = State.Idle;
            clock = 0f;
            // Outside autonomous mode the target is dropped after every action, so each externally
            // started skill must name its victim again.
            if (!autonomous)
            {
                target = null;
            }
            actionReady = Time.time + definition.minimumActionGap;
            animations?.Locomotion(false, 1f);
        }

        /// <summary>
        /// Scans every Combatant in the scene, skipping self, the dead and any Lungorthin. Unless
        /// allies is true, only the current target or objects with PlayerMotor pass. The range
        /// check is flat; an arc of 359 or more means a full circle, and a victim at the center
        /// always counts as in the arc.
        /// </summary>
        IEnumerable<Combatant> Victims(Vector3 center, float radius, float arc, bool allies)
        {
            foreach (Combatant other in FindObjectsByType<Combatant>())
            {
                if (other == actor || !other.IsAlive
                    || other.GetComponent<LungorthinNpc>() != null
                    || (!allies && other != target && other.GetComponent<PlayerMotor>() == null))
                {
                    continue;
                }
                Vector3 offset = other.transform.position - center;
                offset.y = 0f;
                if (offset.magnitude <= radius && (arc >= 359f
                    || offset.sqrMagnitude <= 0.001f
                    || Vector3.Angle(attackForward, offset) <= arc * 0.5f))
                {
                    yield return other;
                }
            }
        }

        void HitArea(Vector3 center, float radius, float arc,
            float first, BradazaDamageKind firstKind,
            float second, BradazaDamageKind secondKind, float force,
            bool pull, BradazaSourceAttackR76212? sourceAttack = null)
        {
            // Uses the passed source, such as the aura's, when there is one, otherwise the current
            // action's.
            BradazaSourceAttackR76212 captured = sourceAttack
                ?? actionSourceR76212;
            foreach (Combatant victim in Victims(center, radius, arc, false))
            {
                // Air rules get the pull flag only for the Whip, so its pull can reach victims
                // other attacks could not.
                if (!BradazaAirRulesR37.CanHit(actor, victim,
                    state == State.Whip && pull))
                {
                    continue;
                }
                if (!SourceCanHitR76212(victim, captured))
                {
                    continue;
                }
                // Health is read before the hit so Swipe and Chop can throw the victim in
                // proportion to the health actually lost.
                float before = victim.CurrentHealth;
                Deal(victim, first, firstKind, second, secondKind, captured);
                if (state == State.Swipe || state == State.Chop)
                {
                    BradazaImpactR40.Throw(victim, transform.position,
                        before - victim.CurrentHealth, 1.4f);
                }
                else if (force > 0f)
                {
                    // Other hits push the victim from the NPC with force and a second strength of
                    // 30% of it, pulling instead when pull is set.
                    BradazaDisplacement.Push(victim, transform.position, force,
                        force * 0.3f, pull);
                }
            }
        }

        bool SourceCanHitR76212(Combatant victim,
            BradazaSourceAttackR76212 captured)
        {
            // Both combatants are registered with the source combat system before routing; only a
            // Reject route blocks the hit.
            BradazaSourceCombatR76212.EnsureActor(actor);
            BradazaSourceCombatR76212.EnsureActor(victim);
            return BradazaSourceCombatR76212.Route(victim, actor, captured,
                out _) != BradazaSourceDamageRouteR76212.Reject;
        }

        void Deal(Combatant victim, float first, BradazaDamageKind firstKind,
            float second, BradazaDamageKind secondKind,
            BradazaSourceAttackR76212? sourceAttack = null)
        {
            if (!BradazaAirRulesR37.CanHit(actor, victim,
                state == State.Whip || state == State.Breath))
            {
                return;
            }
            BradazaSourceAttackR76212 captured = sourceAttack
                ?? actionSourceR76212;
            if (!SourceCanHitR76212(victim, captured))
            {
                return;
            }
            // All damage scales by the actor's AttackDamage over the swipe profile total. For
            // example, swipe 60 flame plus 40 siege with AttackDamage 150 gives a scale of 1.5 for
            // every skill.
            float profileTotal = definition.swipeFlame + definition.swipeSiege;
            float profileScale = profileTotal > 0f
                ? actor.AttackDamage / profileTotal : 1f;
            BradazaSourceDamageKindR76212 scaledFirst =
                BradazaSourceCombatR76212.PrimaryKind(
                    new BradazaSourceAttackR76212(), firstKind);
            BradazaSourceDamageKindR76212 scaledSecond =
                BradazaSourceCombatR76212.PrimaryKind(
                    new BradazaSourceAttackR76212(), secondKind);
            // With an origin owner the two parts merge into one hit carrying the second part's
            // share. For example, 30 flame plus 10 siege is one hit of 40 times the scale, with
            // share 0.25.
            if (captured.OriginOwner != null)
            {
                float originalFirst = Mathf.Max(0f, first);
                float originalSecond = Mathf.Max(0f, second);
                float originalTotal = originalFirst + originalSecond;
                if (originalTotal > 0f)
                {
                    victim.ApplyDamage(new DamageInfo(gameObject,
                        originalTotal * profileScale, victim.AimPoint, firstKind,
                        captured.WithKinds(scaledFirst, scaledSecond,
                            originalSecond / originalTotal)));
                }
                return;
            }
            if (first > 0f)
            {
                victim.ApplyDamage(new DamageInfo(gameObject,
                    first * profileScale, victim.AimPoint,
                    firstKind, captured.WithKinds(scaledFirst,
                        BradazaSourceDamageKindR76212.Unspecified)));
            }
            // Without an origin owner up to two hits land, and the second is skipped if the first
            // killed the victim.
            if (second > 0f && victim.IsAlive)
            {
                victim.ApplyDamage(new DamageInfo(gameObject,
                    second * profileScale, victim.AimPoint,
                    secondKind, captured.WithKinds(scaledSecond,
                        BradazaSourceDamageKindR76212.Unspecified)));
            }
        }

        /// <summary>
        /// Returns the damage after armor. Default-kind damage is reclassified by its source: frost
        /// mage to Ice, fire mage to Fire, a player to Hero, anything else to Structural.
        /// </summary>
        public float ModifyIncomingDamage(DamageInfo damage)
        {
            if (definition == null)
            {
                return damage.Amount;
            }
            RecordIncomingR76212(damage);
            BradazaDamageKind kind = damage.Kind;
            if (kind == BradazaDamageKind.Default)
            {
                AbilityController ability = damage.Source != null
                    ? damage.Source.GetComponent<AbilityController>() : null;
                kind = ability != null && ability.IsFrostMage
                    ? BradazaDamageKind.Ice
                    : ability != null && ability.IsFireMage
                        ? BradazaDamageKind.Fire
                        : damage.Source != null && damage.Source
                            .GetComponent<PlayerMotor>() != null
                            ? BradazaDamageKind.Hero
                            : BradazaDamageKind.Structural;
            }
            // Taken fractions: Hero 0.5, Magic 1 or 0.6 with the flame armor upgrade, Siege 0.25,
            // Structural 0.1; every other kind, Ice and Fire included, takes 0.01.
            float taken = 0.01f;
            if (kind == BradazaDamageKind.Hero)
            {
                taken = 0.5f;
            }
            else if (kind == BradazaDamageKind.Magic)
            {
                taken = definition.flameArmorUpgrade ? 0.6f : 1f;
            }
            else if (kind == BradazaDamageKind.Siege)
            {
                taken = 0.25f;
            }
            else if (kind == BradazaDamageKind.Structural)
            {
                taken = 0.1f;
            }
            // Ignite subtracts a flat bonus, floored at zero. For example, Siege 0.25 with bonus
            // 0.1 takes 0.15, so 200 damage becomes 30.
            if (IsIgnited)
            {
                taken = Mathf.Max(0f, taken - definition.igniteArmorBonus);
            }
            return damage.Amount * taken;
        }

        /// <summary>
        /// Only records the attacker; the amount passes through unchanged, with armor applied in
        /// SourceArmorTakenR76212.
        /// </summary>
        public float ModifySourceIncomingDamageR76212(DamageInfo damage)
        {
            if (definition != null)
            {
                RecordIncomingR76212(damage);
            }
            return damage.Amount;
        }

        public float SourceArmorTakenR76212(BradazaSourceDamageKindR76212 kind,
            float profileTaken)
        {
            if (definition == null)
            {
                return profileTaken;
            }
            // The upgrade cuts Magic and Ice to 60% of the profile value. For example, 0.5 becomes
            // 0.3, before the ignite bonus is subtracted.
            if (definition.flameArmorUpgrade
                && (kind == BradazaSourceDamageKindR76212.Magic
                    || kind == BradazaSourceDamageKindR76212.Ice))
            {
                profileTaken *= 0.6f;
            }
            return IsIgnited
                ? Mathf.Max(0f, profileTaken - definition.igniteArmorBonus)
                : profileTaken;
        }

        /// <summary>
        /// Any hit counts as combat and, unless the NPC is returning home, switches the target to
        /// the living attacker, even during an action.
        /// </summary>
        void RecordIncomingR76212(DamageInfo damage)
        {
            lastCombatAt = Time.time;
            if (damage.Source != null && damage.Source.TryGetComponent(out Combatant attacker))
            {
                if (attacker != actor && attacker.IsAlive && !returning)
                {
                    target = attacker;
                }
            }
        }
        
        /// <summary>
        /// Casts from this NPC's aim point to the other's. Any collider that does not belong to one
        /// of the two blocks the view, including terrain, which has no Combatant.
        /// </summary>
        bool HasLineOfSight(Combatant other)
        {
            Vector3 offset = other.AimPoint - actor.AimPoint;
            RaycastHit[] hits = Physics.RaycastAll(actor.AimPoint,
                offset.normalized, offset.magnitude, ~0,
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Combatant blocker = hit.collider.GetComponentInParent<Combatant>();
                if (blocker != actor && blocker != other)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Casts down from 50 units above the point for 150 units and keeps the nearest hit, the
        /// highest walkable surface. It ignores combatants and slopes whose normal Y is below 0.65,
        /// and lifts the result 0.06 units. With no hit, result stays at point and it returns
        /// false.
        /// </summary>
        bool Ground(Vector3 point, out Vector3 result)
        {
            result = point;
            float best = float.PositiveInfinity;
            bool found = false;
            RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 50f,
                Vector3.down, 150f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.GetComponentInParent<Combatant>() != null
                    || hit.normal.y < 0.65f || hit.distance >= best)
                {
                    continue;
                }
                best = hit.distance;
                result = hit.point + Vector3.up * 0.06f;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Moves only on the ground plane at the actor's MoveSpeed; if the offset is zero,
        /// normalized yields zero and the NPC stays put. Gravity is applied as a separate move.
        /// </summary>
        void MoveTo(Vector3 point)
        {
            Vector3 offset = point - transform.position;
            offset.y = 0f;
            Face(point);
            animations?.Locomotion(true, 1f);
            if (motor.enabled)
            {
                motor.Move(offset.normalized * actor.MoveSpeed * Time.deltaTime);
            }
            Gravity();
        }

        void IdleGravity()
        {
            animations?.Locomotion(false, 1f);
            Gravity();
        }

        void Gravity()
        {
            if (!motor.enabled)
            {
                return;
            }
            // Gravity is 28 units per second squared; once grounded and falling, speed is held at
            // -2 so the controller keeps touching the ground.
            verticalSpeed = motor.isGrounded && verticalSpeed < 0f
                ? -2f : verticalSpeed - 28f * Time.deltaTime;
            motor.Move(Vector3.up * verticalSpeed * Time.deltaTime);
        }

        void Face(Vector3 point, bool instant = false)
        {
            Vector3 offset = point - transform.position;
            offset.y = 0f;
            // Skips near-zero offsets, where LookRotation would have no direction. Otherwise it
            // turns with a Slerp factor of 8 times deltaTime, or snaps when instant.
            if (offset.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(offset),
                    instant ? 1f : 8f * Time.deltaTime);
            }
        }

        static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct, so zeroing Y here changes only the local copies, not the
            // caller's vectors.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Setting Dead makes Update only sink the corpse; ignite and the target are cleared, and
        /// the body snaps to ground before being destroyed 8 seconds later.
        /// </summary>
        void OnDied(Combatant actor, DamageInfo _)
        {
            state = State.Dead;
            CurrentState = "Oldu";
            deathAt = Time.time;
            igniteEnds = 0f;
            target = null;
            if (effects != null)
            {
                effects.StopAllEffects();
            }
            animations?.Pause(false);
            animations?.Play("MUBALROG_DIEA", 5.367f, true);
            if (Ground(transform.position, out Vector3 floor))
            {
                transform.position = floor;
            }
            Destroy(gameObject, 8f);
        }

        /// <summary>
        /// Turns off autonomous AI so the NPC only acts through TryUse, and FinishAction then
        /// clears the target after each action.
        /// </summary>
        public void SetPreviewMode()
        {
            autonomous = false;
            target = null;
        }


        /// <summary>
        /// Has no effect on an autonomous NPC; in preview mode it zeroes every cooldown so
        /// Remaining returns 0 for all skills.
        /// </summary>
        public void ResetCooldownsForPreview()
        {
            if (autonomous)
            {
                return;
            }
            for (int i = 0; i < readyAt.Length; i++)
            {
                readyAt[i] = 0f;
            }
        }
    }
}
