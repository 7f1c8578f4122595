/*
 * Gives a combat character a profile of skills. It casts active skills, either on request through
 * TryCast or on its own through TryAutoCast, runs passive skills every half second, and reacts to
 * damage it deals or takes. It also earns experience and levels, spawns summons and projectiles,
 * and hides its renderers while stealthed. TryCast checks every precondition, then sets the
 * cooldown and busy time and starts Cast; Cast runs CastBodyR3111, which waits for the impact
 * moment and then hands off by skill shape to Projectile, AffectArea, Apply or Deal. Each cast
 * captures an integer generation token, and CancelCast bumps it so every still-running coroutine
 * stops at its next CastValid check. All instances share a combatant cache that is rescanned at
 * most every half second, and a proc depth counter that keeps damage from passives from setting
 * off further passives.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// Combatant is required because Awake caches it as actor, and almost every path reads it
    /// without a further null check.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Combatant))]
    public sealed class BradazaCharacterSkillsR29 : MonoBehaviour, IBradazaCharacterFactionR29
    {
        [SerializeField] private BradazaCharacterSkillProfileR29 profile;
        [SerializeField] private bool automatic = true;
        /// <summary>
        /// When true, the unlockLevel checks in TryCast, ApplyPassives, OnHit and OnHurt are
        /// skipped, so every available skill works at any level.
        /// </summary>
        [SerializeField] private bool unlockAllForTesting = true;
        [SerializeField] private int team = 2;
        /// <summary>
        /// Kept in 1..10: GainExperience stops at 10, and RefreshSourceBalanceR76212 clamps it
        /// again before handing it on as a hero level.
        /// </summary>
        [SerializeField, Range(1, 10)] private int level = 1;
        private Combatant actor;
        private BradazaCharacterNpcR27 brain;
        private BradazaCharacterAnimationsR27 animationDriver;
        private BradazaCharacterEffectsR29 effects;
        private ProceduralCombatVfx vfx;
        /// <summary>
        /// All are absolute Time.time stamps. nextAuto throttles TryAutoCast, nextPassive gives
        /// ApplyPassives its 0.5 s tick, busyUntil backs IsBusy, dominatedUntil ends a temporary
        /// team, and nextPassiveFxR316 keeps OnHurt effects at least 0.35 s apart.
        /// </summary>
        private float nextAuto, nextPassive, busyUntil, dominatedUntil, nextPassiveFxR316;
        private int originalTeam;
        private int xp;
        /// <summary>
        /// Runs parallel to profile.skills and holds, for each skill, the time its cooldown ends.
        /// Awake and Configure resize it whenever the profile changes, so an index that is valid in
        /// profile.skills is valid here as well.
        /// </summary>
        private float[] ready = new float[0];
        /// <summary>
        /// These three lists track objects that do not sit under this transform, so that
        /// ClearTransient can destroy them when the caster dies or is disabled.
        /// </summary>
        private readonly List<GameObject> summons = new List<GameObject>();
        private readonly List<GameObject> projectiles = new List<GameObject>();
        private readonly List<BradazaCharacterDefinitionR27> summonDefinitions = new List<BradazaCharacterDefinitionR27>();
        /// <summary>
        /// TryCast bumps this and passes the new value to its coroutines as a token, and CancelCast
        /// bumps it too. A coroutine whose token no longer matches stops applying effects.
        /// </summary>
        private int generation;
        /// <summary>
        /// The Weapon shape flips ranged at run time. sourceGrowthR76212 records that the hero
        /// level was taken over, and previousCoreLevelR76212 holds the level to put back.
        /// </summary>
        private bool ranged, subscribed, sourceGrowthR76212;
        /// <summary>
        /// These are static and shared by every instance. procDepth is above zero while a proc
        /// handler or damage-over-time tick is running, and OnHit and OnHurt bail out in that case,
        /// so damage caused by a proc cannot set off another proc.
        /// </summary>
        private static Combatant[] actorCache = new Combatant[0];
        private static float nextActorScan;
        private static int procDepth;
        private int previousCoreLevelR76212;
        /// <summary>
        /// Each renderer and canvas has its starting state saved, so hiding can be layered on top
        /// of it and OnDisable can put it back exactly as it was.
        /// </summary>
        private Renderer[] renderers;
        private bool[] originalRenderingOff;
        private Canvas[] canvases;
        private bool[] originalCanvasEnabled;
        private BradazaCharacterFormsR30 forms;
        private float nextRelicPulse;

        /// <summary>
        /// Runs at SubsystemRegistration, so the static cache and counters start out empty each
        /// play session even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            actorCache = new Combatant[0];
            nextActorScan = 0f;
            procDepth = 0;
        }

        public event System.Action Changed;
        public BradazaCharacterSkillProfileR29 Profile => profile;
        public Combatant Actor => actor;
        /// <summary>
        /// While Time.time is below dominatedUntil, this reports the faction that SetTemporaryTeam
        /// stored in originalTeam; after that it goes back to the serialized team. For example,
        /// SetTemporaryTeam(1, 5) at t=10 makes Team 1 until t=15.
        /// </summary>
        public int Team => Time.time < dominatedUntil ? originalTeam : team;
        public int Level => level;
        public bool IsBusy => Time.time < busyUntil;
        public bool IsSummonedR30 { get; private set; }
        /// <summary>
        /// Gives 0 when no bounty component is attached.
        /// </summary>
        public int GoldR30 => GetComponent<BradazaBountyR30>()?.Gold ?? 0;

        /// <summary>
        /// Besides caching components, Awake staggers the first automatic cast by a random 1–3 s.
        /// It also resets the shared scan timer so the next Actors() call picks up this combatant.
        /// </summary>
        private void Awake()
        {
            actor = GetComponent<Combatant>();
            brain = GetComponent<BradazaCharacterNpcR27>();
            animationDriver = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            effects = BradazaCharacterEffectsR29.Ensure(actor);
            vfx = GetComponent<ProceduralCombatVfx>();
            if (vfx == null) vfx = gameObject.AddComponent<ProceduralCombatVfx>();
            ready = new float[profile != null ? profile.skills.Length : 0];
            ranged = profile != null && profile.rangedBasic;
            // The random offset keeps units that spawn in the same frame from making their first
            // automatic cast in the same frame.
            nextAuto = Time.time + Random.Range(1f, 3f);
            nextActorScan = 0f;
            renderers = GetComponentsInChildren<Renderer>(true);
            originalRenderingOff = new bool[renderers.Length];
            for (int i = 0; i < renderers.Length; i++) originalRenderingOff[i] = renderers[i].forceRenderingOff;
            canvases = GetComponentsInChildren<Canvas>(true);
            originalCanvasEnabled = new bool[canvases.Length];
            for (int i = 0; i < canvases.Length; i++) originalCanvasEnabled[i] = canvases[i].enabled;
        }

        /// <summary>
        /// The subscribed flag stops the handlers from being added twice across disable and enable
        /// cycles; OnDisable clears it when it unsubscribes.
        /// </summary>
        private void OnEnable()
        {
            if (actor == null) actor = GetComponent<Combatant>();
            if (subscribed || actor == null) return;
            actor.Damaged += OnHurt;
            actor.DamageDealtR29 += OnHit;
            actor.Died += OnDied;
            subscribed = true;
        }

        /// <summary>
        /// Growth is applied here rather than in Awake, and forms are set up only after the
        /// level-based balance is in place.
        /// </summary>
        private void Start()
        {
            ApplyGrowth();
            InitializeR30();
        }

        private void Update()
        {
            if (actor == null || !actor.IsAlive) return;
            // A cast in progress is dropped once the actor can no longer act, for example under a
            // stun, so the busy state does not outlast the interruption.
            if (IsBusy && !actor.CanAct) CancelCast();
            // Passives tick every 0.5 s. Aura durations in Apply are 0.8 s, so an aura stays up
            // between ticks and runs out soon after its source stops.
            if (Time.time >= nextPassive)
            {
                nextPassive = Time.time + .5f;
                ApplyPassives();
            }
        }

        private void LateUpdate()
        {
            // Player-controlled characters are never hidden from view. Everyone else is hidden
            // only while alive and while effects report Hidden.
            bool hide = actor != null && actor.IsAlive && effects != null && effects.Hidden && GetComponent<PlayerMotor>() == null;
            if (renderers == null) return;
            // Running every frame means visibility comes back on the first frame after Hidden
            // clears. A renderer that started out forced off stays off, and a canvas that started
            // out disabled stays disabled.
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].forceRenderingOff = hide || originalRenderingOff[i];
            for (int i = 0; i < canvases.Length; i++) if (canvases[i] != null) canvases[i].enabled = !hide && originalCanvasEnabled[i];
        }

        /// <summary>
        /// Gives the seconds left, never below 0, and 0 for an index out of range. For example,
        /// ready[2]=12.5 at Time.time=10 gives 2.5.
        /// </summary>
        public float Remaining(int index) => index >= 0 && index < ready.Length ? Mathf.Max(0f, ready[index] - Time.time) : 0f;
        public bool Automatic { get => automatic; set => automatic = value; }

        /// <summary>
        /// A ranged basic attack uses the profile's basicRange, or 12 with no profile. A melee one
        /// uses the NPC definition's attackRange, falling back to the Combatant's own AttackRange.
        /// </summary>
        public float BasicRange => ranged
            ? (profile != null ? profile.basicRange : 12f)
            : (brain != null && brain.Definition != null ? brain.Definition.attackRange : actor.AttackRange);

        /// <summary>
        /// Builds the source attack record for a basic attack. The kind comes from the actor's
        /// source profile when it has one. Without one, it is chosen from ranged or melee and from
        /// whether the profile is an ordinary unit (magic) or not (physical).
        /// </summary>
        public BradazaSourceAttackR76212 CaptureBasicSourceAttackR76212()
        {
            BradazaSourceCombatR76212.EnsureActor(actor);
            BradazaSourceProfileR76212 source = actor != null ? actor.SourceProfileR76212 : null;
            bool allied = profile != null && profile.ordinaryUnit;
            var kind = source != null ? source.defaultAttack
                : ranged
                    ? (allied ? BradazaSourceDamageKindR76212.RangedAttackMagic : BradazaSourceDamageKindR76212.RangedAttackPhysical)
                    : (allied ? BradazaSourceDamageKindR76212.MeleeAttackMagic : BradazaSourceDamageKindR76212.MeleeAttackPhysical);

            // Brings the kind in line with the current weapon mode, since ranged can flip at run
            // time. For example, a profile whose default is MeleeAttackPhysical turns into
            // RangedAttackPhysical while ranged, or RangedAttackMagic when ordinaryUnit is set.
            if (ranged && (kind == BradazaSourceDamageKindR76212.MeleeAttackPhysical
                || kind == BradazaSourceDamageKindR76212.MeleeAttackMagic
                || kind == BradazaSourceDamageKindR76212.STAtk2
                || kind == BradazaSourceDamageKindR76212.NPCtoNPCATTACK))
                kind = allied ? BradazaSourceDamageKindR76212.RangedAttackMagic : BradazaSourceDamageKindR76212.RangedAttackPhysical;
            else if (!ranged && (kind == BradazaSourceDamageKindR76212.RangedAttackPhysical ||
                                 kind == BradazaSourceDamageKindR76212.RangedAttackMagic))
                kind = allied ? BradazaSourceDamageKindR76212.MeleeAttackMagic : BradazaSourceDamageKindR76212.MeleeAttackPhysical;
            // The command string is built as "npc:<characterId>:basic:ranged" or ":basic:melee",
            // with "unknown" in place of the id when there is no profile.
            return new BradazaSourceAttackR76212(
                kind,
                "npc:" + (profile != null ? profile.characterId : "unknown") +
                (ranged ? ":basic:ranged" : ":basic:melee"),
                actor,
                BradazaSourceDamageKindR76212.StaticDamage,
                0f);
        }

        /// <summary>
        /// Skills with id "basic" share the basic attack's capture. Any other skill takes its kind
        /// from its own damageKind, resolved through PrimaryKind against the actor's source
        /// profile.
        /// </summary>
        private BradazaSourceAttackR76212 CaptureSourceAttackR76212(BradazaCharacterSkillR29 skill)
        {
            if (skill != null && skill.id == "basic")
                return CaptureBasicSourceAttackR76212();
            BradazaSourceCombatR76212.EnsureActor(actor);
            BradazaSourceDamageKindR76212 kind = BradazaSourceCombatR76212.PrimaryKind(
                default, skill != null ? skill.damageKind : BradazaDamageKind.Physical,
                actor != null ? actor.SourceProfileR76212 : null);
            // The command is the skill id, or the sourceCommand when the id is empty, or
            // "npc:effect" when both are empty or the skill is null.
            string command = skill != null && !string.IsNullOrEmpty(skill.id) ? skill.id :
                skill != null && !string.IsNullOrEmpty(skill.sourceCommand) ? skill.sourceCommand : "npc:effect";
            return new BradazaSourceAttackR76212(kind, command, actor, BradazaSourceDamageKindR76212.StaticDamage, 0f);
        }

        /// <summary>
        /// Registers both combatants, then routes the attack. Any route except NotAttackable counts
        /// as affectable, whatever the route out-parameter holds.
        /// </summary>
        private bool SourceCanAffectR76212(Combatant target, BradazaSourceAttackR76212 sourceAttack)
        {
            BradazaSourceCombatR76212.EnsureActor(actor);
            BradazaSourceCombatR76212.EnsureActor(target);
            return BradazaSourceCombatR76212.Route(target, actor, sourceAttack, out _)
                != BradazaSourceDamageRouteR76212.NotAttackable;
        }

        /// <summary>
        /// Routes the captured attack back at the caster itself. Deferred cast steps abort once
        /// this gives NotAttackable, which is how a captured attack gets treated as no longer
        /// current.
        /// </summary>
        private bool SourceCastCurrentR76212(BradazaSourceAttackR76212 sourceAttack)
            => actor != null && SourceCanAffectR76212(actor, sourceAttack);

        /// <summary>
        /// Cooldowns and weapon mode are reset only when the profile actually changes, so passing
        /// the same profile again keeps running cooldowns. Team and AI mode are always overwritten.
        /// </summary>
        public void Configure(BradazaCharacterSkillProfileR29 value, int faction = 2, bool useAi = true)
        {
            if (profile != value)
            {
                profile = value;
                ready = new float[value != null ? value.skills.Length : 0];
                ranged = value != null && value.rangedBasic;
            }
            team = faction;
            automatic = useAi;
        }

        /// <summary>
        /// A basic attack breaks disguise and, unless effects allow stealth to be kept, removes
        /// stealth. The profile's own attack clip is used when the driver has it; otherwise
        /// attackClipA or attackClipB is picked by the alternate flag.
        /// </summary>
        public void PlayBasicAnimation(bool alternate, float seconds)
        {
            BreakDisguiseR30();
            if (!effects.RetainStealth) effects.Remove("stealth");
            AnimationClip basicClip = profile != null ? (ranged ? profile.rangedAttack : profile.meleeAttack) : null;
            if (animationDriver == null) return;
            if (basicClip != null && animationDriver.HasClipR30(basicClip.name))
            {
                animationDriver.Play(basicClip.name, seconds, true);
                return;
            }
            animationDriver.Play(alternate ? animationDriver.Definition.attackClipB : animationDriver.Definition.attackClipA, seconds, true);
        }

        /// <summary>
        /// Both paths check the target's validity and whether the source can affect it first. A
        /// default-valued attack has OriginOwnerCaptured unset, so a fresh capture takes its place.
        /// </summary>
        public void BasicHit(Combatant target, BradazaSourceAttackR76212 sourceAttack = default)
        {
            if (!Valid(target, false)) return;
            if (!sourceAttack.OriginOwnerCaptured) sourceAttack = CaptureBasicSourceAttackR76212();
            if (!SourceCanAffectR76212(target, sourceAttack)) return;
            if (ranged)
            {
                // A skill spec made for this one shot lets the ranged basic attack reuse
                // Projectile. Its damageFactor of 1 means Apply deals exactly AttackDamage, and
                // its id "basic" is the key used to look up native effects.
                var arrow = new BradazaCharacterSkillR29
                {
                    label = "Ok", available = true, damageFactor = 1f, range = BasicRange, radius = 0f,
                    damageKind = BradazaDamageKind.Piercing, modifiers = new BradazaSkillModifiersR29(), duration = .01f,
                    id = "basic", color = new Color(1f, .8f, .4f)
                };
                // The current generation is passed in, so the projectile only reacts to
                // cancellation when a native binding with an authored timeline exists.
                StartCoroutine(Projectile(target, arrow, generation, null, sourceAttack));
                return;
            }
            target.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage, target.AimPoint, BradazaDamageKind.Physical, sourceAttack));
        }

        /// <summary>
        /// Returns true once the first castable skill in profile order has been cast. Any attempt
        /// that gets past the first gate pushes nextAuto by 0.6 s, so failing scans run at most
        /// about twice a second.
        /// </summary>
        public bool TryAutoCast(Combatant enemy)
        {
            if (!automatic || profile == null || enemy == null || Time.time < nextAuto || IsBusy) return false;
            nextAuto = Time.time + 0.6f;
            for (int i = 0; i < profile.skills.Length; i++)
            {
                var skill = profile.skills[i];
                // Heal and Stealth skills are held back until health drops to 65% or below.
                // Passive, unavailable and cooling-down skills are skipped.
                if (!skill.available || skill.passive != BradazaPassiveR29.Active || Remaining(i) > 0f || (skill.healFraction > 0f || skill.shape == BradazaSkillShapeR29.Stealth) && actor.HealthNormalized > 0.65f) continue;
                // Weapon is a toggle: it is skipped when (distance > 3) equals ranged. A melee
                // unit facing an enemy 5 units away gives true == false, so it casts and turns
                // ranged; a ranged unit switches back only once the enemy is within 3 units.
                if (skill.shape == BradazaSkillShapeR29.Weapon && (FlatDistance(transform.position, enemy.transform.position) > 3f) == ranged) continue;
                // Self-centred damaging skills with a radius wait until the enemy is inside that
                // radius.
                if (skill.shape == BradazaSkillShapeR29.Self && !skill.allies && skill.radius > 0f &&
                    FlatDistance(transform.position, enemy.transform.position) > skill.radius)
                    continue;
                Combatant target = skill.allies ? actor : enemy;
                Vector3 point = skill.allies ? transform.position : enemy.transform.position;
                if (!AutoTargetR30(skill, enemy, ref target, ref point)) continue;
                // After a successful cast the next automatic attempt waits at least 2.5 s, or
                // castSeconds + 1 if that is longer. For example, a 2 s cast waits 3 s.
                if (TryCast(i, target, point)) { nextAuto = Time.time + Mathf.Max(2.5f, skill.castSeconds + 1f); return true; }
            }
            return false;
        }

        /// <summary>
        /// Every check comes before any state changes, so a false return leaves cooldown, busy time
        /// and generation untouched.
        /// </summary>
        public bool TryCast(int index, Combatant target, Vector3 point)
        {
            if (profile == null || index < 0 || index >= profile.skills.Length || !isActiveAndEnabled || actor == null || !actor.CanAct
                || effects.Silenced || IsBusy || Remaining(index) > 0f) return false;
            var skill = profile.skills[index];
            if (!skill.available || skill.passive != BradazaPassiveR29.Active || !unlockAllForTesting && level < skill.unlockLevel) return false;
            if (!Finite(point)) return false;
            // These shapes need a live, valid target within range and in line of sight. Which team
            // counts as valid follows skill.allies.
            bool targeted = skill.shape == BradazaSkillShapeR29.Target || skill.shape == BradazaSkillShapeR29.Projectile
                || skill.shape == BradazaSkillShapeR29.Dominate || skill.shape == BradazaSkillShapeR29.Sacrifice;
            if (targeted && (!Valid(target, skill.allies) || FlatDistance(transform.position, target.transform.position) > skill.range || !Visible(target))) return false;
            // All shapes except Self, Weapon, Stealth and Form also need the aim point within
            // range.
            if (skill.shape != BradazaSkillShapeR29.Self && skill.shape != BradazaSkillShapeR29.Weapon && skill.shape != BradazaSkillShapeR29.Stealth
                && skill.shape != BradazaSkillShapeR29.Form && FlatDistance(transform.position, point) > skill.range) return false;
            // Placement shapes snap the point to walkable ground beneath it, and the cast fails
            // when no surface flatter than the Ground threshold is found.
            if (skill.shape == BradazaSkillShapeR29.Leap || skill.shape == BradazaSkillShapeR29.Teleport || skill.shape == BradazaSkillShapeR29.Summon
                || skill.shape == BradazaSkillShapeR29.Mine || skill.shape == BradazaSkillShapeR29.TreeField)
            {
                if (!Ground(point, out Vector3 ground)) return false;
                point = ground;
            }
            // Domination only works on non-player units that have this component, because the
            // effect is carried out through their SetTemporaryTeam.
            if (skill.shape == BradazaSkillShapeR29.Dominate && (target.GetComponent<PlayerMotor>() != null || target.GetComponent<BradazaCharacterSkillsR29>() == null)) return false;
            if (skill.shape == BradazaSkillShapeR29.Dominate && !CanDominateR30(target)) return false;
            if (skill.shape == BradazaSkillShapeR29.Sacrifice && !CanSacrificeR30(target)) return false;
            if (!PreflightR30(skill)) return false;
            BradazaFxBindingR316 binding = BradazaNativeFxR316.Find("npc:" + skill.id);
            if (!BradazaWizardMotionR3111.Ready(binding, animationDriver)) return false;
            if (!string.IsNullOrEmpty(skill.summonCharacterId) && skill.summonPrefab == null) return false;
            summons.RemoveAll(item => item == null);
            // The cap counts living summons plus the new ones. For example, 6 alive plus
            // summonCount 3 makes 9, which is over 8, so the cast is refused.
            if (!string.IsNullOrEmpty(skill.summonCharacterId) && summons.Count + skill.summonCount > 8) return false;
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(skill);
            if (!SourceCastCurrentR76212(sourceAttack) || targeted && !SourceCanAffectR76212(target, sourceAttack)) return false;

            // The cooldown starts at commit time and is never shorter than 0.5 s, so a skill with
            // cooldown 0.2 still waits 0.5 s.
            ready[index] = Time.time + Mathf.Max(.5f, skill.cooldown);
            int token = ++generation;
            // This busy time is provisional; it is replaced once the visual duration is known
            // further down.
            busyUntil = Time.time + Mathf.Max(.2f, skill.castSeconds);
            Face(target != null && !skill.allies ? target.transform.position : point);
            BreakDisguiseR30();
            float visualSeconds = PlayCastR30(skill);
            // From here, busy time follows the motion timeline worked out from the binding and the
            // clip length. A channelled binding can stretch it to impactSeconds plus the skill
            // duration.
            busyUntil = Time.time + BradazaWizardMotionR3111.Total(binding, visualSeconds);
            if (binding != null && binding.channelSeconds > 0f)
                busyUntil = Mathf.Max(busyUntil, Time.time + binding.impactSeconds + skill.duration);
            // Any active cast other than Stealth itself ends stealth.
            if (skill.passive == BradazaPassiveR29.Active && skill.shape != BradazaSkillShapeR29.Stealth) effects.Remove("stealth");
            StartCoroutine(Cast(index, skill, target, point, token, visualSeconds, sourceAttack));
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Wraps the cast body in the native effect player. For authored timelines it then holds
        /// the busy state while the channel lasts or the finishing motion plays.
        /// </summary>
        private IEnumerator Cast(int index, BradazaCharacterSkillR29 skill, Combatant target, Vector3 point, int token, float visualSeconds, BradazaSourceAttackR76212 sourceAttack)
        {
            float started = Time.time;
            BradazaFxBindingR316 binding = BradazaNativeFxR316.Find("npc:" + skill.id);
            // Only the skill "K04_3" on character "K04" has its radius cut to 55%, capped at 4.
            // For example, a radius of 10 becomes 4 and 6 becomes 3.3.
            float radius = brain != null && brain.CharacterId == "K04" && skill.id == "K04_3" ? Mathf.Min(skill.radius * .55f, 4f) : skill.radius;
            BradazaNativeFxPlayerR316 fx = BradazaNativeFxR316.Begin("npc:" + skill.id, actor, target, point, radius, skill.duration, visualSeconds);
            if (fx != null)
            {
                projectiles.RemoveAll(x => x == null);
                projectiles.Add(fx.gameObject);
            }
            yield return CastBodyR3111(index, skill, target, point, token, visualSeconds, started, binding, fx, sourceAttack);
            // Bindings without an authored timeline end here, and busy time is left at the value
            // TryCast set.
            if (binding == null || !binding.authoredTimeline) yield break;
            if (binding.channelSeconds > 0f)
            {
                float end = started + BradazaWizardMotionR3111.Total(binding, visualSeconds);
                // A channel is kept going until its planned end, and stops early when the token
                // goes stale, abilities are blocked, the target becomes invalid or invisible, or
                // the effect is cancelled.
                while (Time.time < end && CastValid(token, sourceAttack) && actor.CanUseAbilitiesR29 && target != null
                    && Valid(target, skill.allies) && Visible(target) && (fx == null || !fx.CancelledR3111))
                    yield return null;
            }
            else if (fx != null && fx.ReleasedR3111 && !fx.CancelledR3111)
            {
                yield return BradazaWizardMotionR3111.Finish(binding, animationDriver, started, visualSeconds,
                    () => CastValid(token, sourceAttack) && actor.CanUseAbilitiesR29
                        && (binding.channelSeconds <= 0f || target != null && Valid(target, skill.allies) && Visible(target)), fx);
            }
            // Clears busy time only if no newer cast or cancel has happened since, so a cast that
            // finishes late cannot free a caster who is busy with a newer cast.
            if (token == generation) busyUntil = Time.time;
        }

        /// <summary>
        /// Waits for the impact moment, then carries out the effect the skill's shape calls for.
        /// Every exit path that follows a stale token or a blocked actor cancels the native effect,
        /// so its visuals stop too.
        /// </summary>
        private IEnumerator CastBodyR3111(int index, BradazaCharacterSkillR29 skill, Combatant target, Vector3 point, int token, float visualSeconds,
            float started, BradazaFxBindingR316 nativeBinding, BradazaNativeFxPlayerR316 nativeFx, BradazaSourceAttackR76212 sourceAttack)
        {
            if (skill.shape == BradazaSkillShapeR29.Area || skill.shape == BradazaSkillShapeR29.Field || skill.shape == BradazaSkillShapeR29.Mine || skill.shape == BradazaSkillShapeR29.Leap)
                vfx.PlayWhirlwindPulse(point + Vector3.up * .06f, skill.color, Mathf.Max(.6f, skill.radius));
            bool native = nativeFx != null;
            bool authored = nativeBinding != null && nativeBinding.authoredTimeline;
            bool powerBurst = !native && animationDriver != null && animationDriver.CurrentClip == "GUGANDALFG_SPCK_1d7d274f";
            // The impact lands at 45% of the visual duration, or a fixed larger fraction for one
            // specific clip, and never earlier than 0.1 s. For example, a 2 s cast hits at 0.9 s.
            float impact = Mathf.Max(.1f, visualSeconds * (powerBurst ? .76331365f : .45f));
            if (nativeBinding != null && animationDriver != null && animationDriver.CurrentClip == nativeBinding.animationId)
                impact = BradazaNativeFxR316.Impact(nativeBinding, visualSeconds, impact);
            GameObject charge = null;
            if (powerBurst)
            {
                charge = BradazaSpellFxR314.Charge(transform, new Color(.45f, .8f, 1f), impact);
                projectiles.RemoveAll(x => x == null);
                projectiles.Add(charge);
            }
            // Authored timelines are polled every frame, so Target and Projectile casts can be
            // called off as soon as the target leaves range or sight. Other casts simply wait.
            if (authored)
            {
                float release = Time.time + impact;
                while (Time.time < release && CastValid(token, sourceAttack) && actor.CanUseAbilitiesR29)
                {
                    if ((skill.shape == BradazaSkillShapeR29.Target || skill.shape == BradazaSkillShapeR29.Projectile)
                        && (!Valid(target, skill.allies) || FlatDistance(transform.position, target.transform.position) > skill.range || !Visible(target)))
                    {
                        if (nativeFx != null) nativeFx.Cancel();
                        yield break;
                    }
                    yield return null;
                }
            }
            else yield return new WaitForSeconds(impact);
            if (charge != null) Destroy(charge);
            // At impact the cast must still be the current one. This is the last point where a
            // stun, death or newer cast stops the effect.
            if (!CastValid(token, sourceAttack) || authored && !actor.CanUseAbilitiesR29)
            {
                if (nativeFx != null) nativeFx.Cancel();
                yield break;
            }
            // Releases the native effect. Projectile shapes pass false here, since their flight is
            // driven by Projectile below.
            if (nativeFx != null) nativeFx.Release(skill.shape != BradazaSkillShapeR29.Projectile);
            if (nativeBinding != null && nativeBinding.channelSeconds > 0f)
                StartCoroutine(BradazaWizardMotionR3111.Finish(nativeBinding, animationDriver, started, visualSeconds,
                    () => CastValid(token, sourceAttack) && actor.CanUseAbilitiesR29 && target != null && Valid(target, skill.allies) && Visible(target), nativeFx));
            if (powerBurst)
            {
                projectiles.RemoveAll(x => x == null);
                projectiles.Add(BradazaSpellFxR314.Burst(transform.position, Mathf.Max(1f, skill.radius), new Color(.45f, .8f, 1f)));
            }
            // Form, Reveal and TreeField are fully handled in CastExtraR30. It also gives true
            // when the captured attack is no longer current, which ends the cast there.
            if (CastExtraR30(skill, point, sourceAttack)) yield break;
            // The self-heal runs for every shape that gets past this point, before the handling
            // for each shape.
            if (skill.selfHealFraction > 0f) actor.Heal(actor.MaxHealth * skill.selfHealFraction);
            if (skill.shape == BradazaSkillShapeR29.Weapon)
            {
                // Toggles weapon mode. Switching to melee applies a permanent (-1) "weapon"
                // modifier set, and switching back to ranged removes it.
                ranged = !ranged;
                if (ranged) effects.Remove("weapon");
                else effects.Apply("weapon", "weapon", skill.modifiers, -1f);
                Changed?.Invoke();
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Stealth)
            {
                effects.Apply("stealth", "stealth", skill.modifiers, skill.duration);
                // Any player whose selection is this actor has it cleared, and the NPC brain is
                // sent home.
                foreach (PlayerCombatController player in FindObjectsByType<PlayerCombatController>())
                    if (player.SelectedTarget != null && player.SelectedTarget.Combatant == actor) player.SelectTarget(null);
                brain?.ReturnHomeR29();
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Teleport || skill.shape == BradazaSkillShapeR29.Leap)
            {
                // The landing spot is searched around the chosen point. If none is free the cast
                // ends with no movement and no area effect.
                if (!SafeLanding(point, out Vector3 landing)) yield break;
                CharacterController controller = GetComponent<CharacterController>();
                Vector3 start = transform.position;
                if (skill.shape == BradazaSkillShapeR29.Teleport)
                {
                    if (!native) vfx.PlayImpact(start, skill.color, 1f);
                    // The controller is turned off only around the direct position write, and
                    // turned back on only if it was on before.
                    bool toggle = controller != null && controller.enabled;
                    if (toggle) controller.enabled = false;
                    transform.position = landing;
                    if (toggle) controller.enabled = true;
                }
                else
                {
                    bool smootherIceLeapR521 = brain != null && brain.CharacterId == "K04";
                    // The leap lasts half the cast time with a 0.35 s floor and arcs 2.4 units
                    // high; character "K04" uses three quarters of it with a 1 s floor and a 0.85
                    // arc. For example, castSeconds 1 gives a 0.5 s leap peaking at t=0.25 s.
                    float leapSeconds = smootherIceLeapR521 ? Mathf.Max(1f, skill.castSeconds * .75f) : Mathf.Max(.35f, skill.castSeconds * .5f);
                    busyUntil = Time.time + leapSeconds + .15f;
                    for (float time = 0f; time < leapSeconds; time += Time.deltaTime)
                    {
                        if (!CastValid(token, sourceAttack)) yield break;
                        float t = Mathf.Clamp01(time / leapSeconds);
                        Vector3 next = Vector3.Lerp(start, landing, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * (smootherIceLeapR521 ? .85f : 2.4f);
                        // Movement goes through controller.Move, so collisions can cut the arc
                        // short. Without an enabled controller the body does not travel.
                        if (controller != null && controller.enabled) controller.Move(next - transform.position);
                        yield return null;
                    }
                    if (!CastValid(token, sourceAttack)) yield break;
                    if (controller != null && controller.enabled) controller.Move(landing - transform.position);
                }
                // The area effect is centred on the position actually reached, not on the
                // requested point.
                point = transform.position;
                if (!native) vfx.PlayImpact(point, skill.color, Mathf.Max(1f, skill.radius));
                AffectArea(skill, point, sourceAttack);
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Summon)
            {
                SpawnSummons(skill, point);
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Dominate)
            {
                // Domination is checked again at impact, because the target may have changed state
                // during the wind-up.
                if (CanDominateR30(target) && SourceCanAffectR76212(target, sourceAttack))
                    target.GetComponent<BradazaCharacterSkillsR29>().SetTemporaryTeam(Team, skill.duration);
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Confuse)
            {
                foreach (Combatant value in Actors())
                {
                    if (!Valid(value, false) || !SourceCanAffectR76212(value, sourceAttack) || value.GetComponent<PlayerMotor>() != null
                        || FlatDistance(point, value.transform.position) > skill.radius || !Visible(value)) continue;
                    var confused = value.GetComponent<BradazaCharacterSkillsR29>();
                    // Each confused unit is given its own team, 10000 plus the absolute value of
                    // its object key. That puts it on no one else's team, so it treats every other
                    // combatant as an enemy for the duration.
                    if (confused != null) confused.SetTemporaryTeam(10000 + Mathf.Abs(BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(value)), skill.duration);
                }
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Sacrifice)
            {
                if (!CanSacrificeR30(target) || !SourceCanAffectR76212(target, sourceAttack)) yield break;
                // Damage of 100000 times max health, marked friendly and Pure, lets the kill get
                // past the enemy-only check in Deal.
                Deal(target, target.MaxHealth * 100000f, BradazaDamageKind.Pure, true, sourceAttack);
                // Experience is granted only when the kill actually happens, at least 50.
                if (!target.IsAlive) GainExperience(Mathf.Max(50, skill.experience));
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Projectile)
            {
                yield return Projectile(target, skill, token, nativeFx, sourceAttack);
                yield break;
            }
            if (skill.shape == BradazaSkillShapeR29.Mine)
            {
                // Mines go off 2 s after impact and are called off if the caster has died or been
                // disabled by then.
                yield return new WaitForSeconds(2f);
                if (!actor.IsAlive || !isActiveAndEnabled || !SourceCastCurrentR76212(sourceAttack)) yield break;
                if (!native) vfx.PlayFireImpact(point, skill.color, skill.radius);
                AffectArea(skill, point, sourceAttack);
                yield break;
            }
            // Every other shape falls through to a pulsed effect with at least one pulse. Self
            // skills with no radius affect only the caster, Target skills affect the target, and
            // everything else is an area around the point, or around the caster for Self and Cone.
            int pulses = Mathf.Max(1, skill.pulses);
            // The aura visual is shown only for self-buffs that change at least one of damage,
            // armor, attack rate or incoming magic.
            if (!native && skill.shape == BradazaSkillShapeR29.Self && skill.allies && skill.radius <= 0f
                && (skill.modifiers.damage != 1f || skill.modifiers.armor != 1f || skill.modifiers.attackRate != 1f || skill.modifiers.magicIncoming != 1f))
                vfx.PlayBerserkerAura(transform, skill.color, skill.duration);
            if (!native && skill.shape == BradazaSkillShapeR29.Cone && (skill.damageKind == BradazaDamageKind.Fire || skill.damageKind == BradazaDamageKind.Frost))
                vfx.PlayDragonBreath(actor.AimPoint, transform.forward, skill.radius, skill.radius * .75f, skill.color, Mathf.Max(.5f, skill.duration), skill.damageKind == BradazaDamageKind.Frost);
            for (int pulse = 0; pulse < pulses; pulse++)
            {
                if (actor == null || !actor.IsAlive || !isActiveAndEnabled || !SourceCastCurrentR76212(sourceAttack)) yield break;
                if (authored && (!CastValid(token, sourceAttack) || !actor.CanUseAbilitiesR29))
                {
                    if (nativeFx != null) nativeFx.Cancel();
                    yield break;
                }
                Vector3 center = skill.shape == BradazaSkillShapeR29.Self || skill.shape == BradazaSkillShapeR29.Cone ? transform.position : point;
                float delay = 0f;
                if (native)
                {
                    if (skill.visual == "arrows")
                    {
                        GameObject rain = BradazaNativeFxR316.Rain("npc:" + skill.id, actor, center, skill.radius);
                        if (rain != null) projectiles.Add(rain);
                    }
                }
                else if (skill.visual == "arrows") StartCoroutine(ArrowRainR30(center, skill.radius, skill.color));
                else if (skill.visual == "lightning") vfx.PlayLightning(target != null ? target.AimPoint : center, skill.color);
                else if (skill.visual == "ice") vfx.PlayFallingIceOrb(center, skill.color, .25f);
                else if (skill.visual == "meteor") vfx.PlayMeteor(center, skill.color, skill.radius, .4f);
                else vfx.PlayImpact(center, skill.color, Mathf.Max(.7f, skill.radius));
                // Falling visuals push the effect back until they land: ice 0.25 s, meteor 0.4 s,
                // arrows 0.35 s.
                if (skill.visual == "ice") delay = .25f;
                if (skill.visual == "meteor") delay = .4f;
                if (skill.visual == "arrows") delay = .35f;
                if (delay > 0f) yield return new WaitForSeconds(delay);
                if (actor == null || !actor.IsAlive || !SourceCastCurrentR76212(sourceAttack)) yield break;
                if (skill.shape == BradazaSkillShapeR29.Target)
                {
                    if (Valid(target, skill.allies) && Visible(target)) Apply(skill, target, sourceAttack);
                }
                else if (skill.shape == BradazaSkillShapeR29.Self && skill.radius <= 0f) Apply(skill, actor, sourceAttack);
                else AffectArea(skill, center, sourceAttack);
                // The gap between pulses evens out the duration minus the visual delay, with a
                // 0.25 s floor. For example, duration 3 with 3 ice pulses gives 3/3 − 0.25 = 0.75
                // s.
                if (pulse + 1 < pulses) yield return new WaitForSeconds(Mathf.Max(.25f, skill.duration / pulses - delay));
            }
            // A self-destruct runs only once all pulses finish, and only if the caster is still
            // alive.
            if (skill.selfDestruct && actor.IsAlive) Deal(actor, actor.MaxHealth * 100000f, BradazaDamageKind.Pure, true, sourceAttack);
        }

        /// <summary>
        /// Flies a missile to the target and applies the skill on arrival. The caller's captured
        /// attack is used when one is given; otherwise one is captured here.
        /// </summary>
        private IEnumerator Projectile(Combatant target, BradazaCharacterSkillR29 skill, int token, BradazaNativeFxPlayerR316 nativeFx = null, BradazaSourceAttackR76212? capturedSourceAttack = null)
        {
            BradazaSourceAttackR76212 sourceAttack = capturedSourceAttack ?? CaptureSourceAttackR76212(skill);
            if (!Valid(target, false) || !SourceCanAffectR76212(target, sourceAttack)) yield break;
            BradazaFxBindingR316 binding = BradazaNativeFxR316.Find("npc:" + skill.id);
            bool authored = binding != null && binding.authoredTimeline;
            Vector3 start = BradazaWizardMotionR3111.Launch(binding, actor);
            GameObject missile = BradazaNativeFxR316.Projectile("npc:" + skill.id, actor, target, start);
            // With no native projectile, the visual depends on the label and damage kind: an axe
            // for labels containing "balta", then piercing, frost, and a fire orb for everything
            // else.
            if (missile == null)
                missile = skill.label.IndexOf("balta", System.StringComparison.OrdinalIgnoreCase) >= 0 ? vfx.CreateFlyingAxe(skill.color)
                    : skill.damageKind == BradazaDamageKind.Piercing ? vfx.CreateAbilityProjectile("Ok", skill.color)
                    : skill.damageKind == BradazaDamageKind.Frost ? vfx.CreateFrostOrb(skill.color)
                    : vfx.CreateFireOrb(skill.color);
            projectiles.Add(missile);
            float speed = binding != null && binding.projectileSpeed > 0f ? binding.projectileSpeed : 18f;
            // Flight time is distance over speed, held between 0.18 and 0.8 s. At the default
            // speed of 18, 9 units takes 0.5 s and 30 units is capped at 0.8 s.
            float seconds = Mathf.Clamp(Vector3.Distance(start, target.AimPoint) / speed, .18f, .8f);
            for (float time = 0f; time < seconds; time += Time.deltaTime)
            {
                // In flight, the caster dying, the target dying or the route being blocked
                // destroys the missile straight away. Authored timelines also stop when the cast
                // token goes stale.
                if (actor == null || !actor.IsAlive || !isActiveAndEnabled || target == null || !target.IsAlive || !SourceCanAffectR76212(target, sourceAttack)
                    || authored && (!CastValid(token, sourceAttack) || !actor.CanUseAbilitiesR29))
                {
                    if (missile != null) Destroy(missile);
                    if (nativeFx != null) nativeFx.Cancel();
                    projectiles.Remove(missile);
                    yield break;
                }
                Vector3 previous = missile.transform.position;
                missile.transform.position = BradazaWizardMotionR3111.Flight(binding, start, target.AimPoint, time / seconds);
                Vector3 step = missile.transform.position - previous;
                // Rotation is updated only for steps longer than 0.01 units, which avoids a
                // LookRotation of a zero vector.
                if (step.sqrMagnitude > .0001f) missile.transform.rotation = Quaternion.LookRotation(step);
                yield return null;
            }
            // Line of sight and validity are checked again on arrival. A missile that misses is
            // destroyed with no effect.
            if (Valid(target, false) && Visible(target) && SourceCanAffectR76212(target, sourceAttack))
            {
                BradazaWizardMotionR3111.FinishMissile(missile, target.AimPoint);
                if (nativeFx != null) nativeFx.Hit(target, target.AimPoint);
                else vfx.PlayImpact(target.AimPoint, skill.color, Mathf.Max(.7f, skill.radius));
                if (skill.radius > 0f) AffectArea(skill, target.transform.position, sourceAttack);
                else Apply(skill, target, sourceAttack);
            }
            else
            {
                if (missile != null) Destroy(missile);
                if (nativeFx != null) nativeFx.Cancel();
            }
            projectiles.RemoveAll(x => x == null);
        }

        /// <summary>
        /// Applies a skill to every cached combatant inside the radius that passes the team filter
        /// of skill.allies.
        /// </summary>
        private void AffectArea(BradazaCharacterSkillR29 skill, Vector3 center, BradazaSourceAttackR76212? capturedSourceAttack = null)
        {
            BradazaSourceAttackR76212 sourceAttack = capturedSourceAttack ?? CaptureSourceAttackR76212(skill);
            if (!SourceCastCurrentR76212(sourceAttack)) return;
            foreach (Combatant value in Actors())
            {
                // The caster is left out unless selfIncluded is set.
                if (!Valid(value, skill.allies) || value == actor && !skill.selfIncluded || FlatDistance(center, value.transform.position) > skill.radius) continue;
                // A Cone takes in targets up to 55° either side of the caster's facing, a 110°
                // wedge measured from the caster rather than from the centre.
                if (skill.shape == BradazaSkillShapeR29.Cone && Vector3.Angle(transform.forward, value.transform.position - transform.position) > 55f) continue;
                // Line of sight is traced from one unit above the centre, so low ground clutter at
                // the centre does not block the effect.
                if (VisibleFrom(center + Vector3.up, value)) Apply(skill, value, sourceAttack);
            }
        }

        /// <summary>
        /// Carries out every effect field of a skill on one target, in a fixed order: damage,
        /// native knockback, then everything else only if the target survived.
        /// </summary>
        private void Apply(BradazaCharacterSkillR29 skill, Combatant target, BradazaSourceAttackR76212? capturedSourceAttack = null)
        {
            if (target == null || !target.IsAlive) return;
            BradazaSourceAttackR76212 sourceAttack = capturedSourceAttack ?? CaptureSourceAttackR76212(skill);
            if (!SourceCanAffectR76212(target, sourceAttack)) return;
            // Skills marked out-of-combat-only do nothing on a target that took damage in the last
            // 5 s.
            if (skill.outOfCombatOnly && Time.time - target.LastDamagedAtR29 < 5f) return;
            if (skill.damageFactor > 0f || skill.flatDamage > 0f)
                Deal(target, actor.AttackDamage * skill.damageFactor + skill.flatDamage, skill.damageKind, false, sourceAttack);
            // When a native effect exists for the skill, knockback uses the source kick. The push
            // at the end of this method is then skipped so the target is not moved twice.
            bool nativeKick = skill.knockback > 0f && BradazaNativeFxR316.Has("npc:" + skill.id) && !BradazaCharacterEffectsR29.Ensure(target).FearImmune;
            if (nativeKick) BradazaSourceKnockbackR316.Kick(target, transform.position, Mathf.Min(1.5f, skill.knockback));
            if (!target.IsAlive) return;
            BradazaCharacterEffectsR29 targetEffects = BradazaCharacterEffectsR29.Ensure(target);
            if (skill.modifiers.bounty > 0f && target.GetComponent<BradazaBountyR30>() == null) target.gameObject.AddComponent<BradazaBountyR30>();
            bool aura = skill.passive == BradazaPassiveR29.Self || skill.passive == BradazaPassiveR29.Allies || skill.passive == BradazaPassiveR29.Enemies;
            // The effect key joins the caster's object key with the skill id. Aura passives last
            // 0.8 s so that the 0.5 s passive tick keeps them going.
            targetEffects.Apply(BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(this).ToString() + ":" + skill.id, skill.modifierGroup, skill.modifiers, aura ? .8f : skill.duration);
            if (skill.healFraction > 0f) target.Heal(target.MaxHealth * skill.healFraction);
            if (skill.root > 0f)
            {
                target.ApplyRoot(skill.root);
                // Only the sourceCommand "Command_PallandoFrostbite" tries the ice-stun visual.
                // Every other root, and that one too when the visual returns false, uses the pin
                // visual.
                if (skill.sourceCommand != "Command_PallandoFrostbite" || !BradazaSourceIceStunR317.Show(target, skill.root))
                    BradazaCommanderPinFxR10.Show(target, skill.root);
            }
            if (skill.stun > 0f) target.ApplyStun(skill.stun);
            if (skill.fear > 0f) target.ApplyFear(transform.position, skill.fear);
            if (skill.slow > 0f) target.ApplySlow(skill.slow, skill.duration);
            if (skill.weakness > 0f) target.ApplyWeakness(skill.weakness, skill.duration);
            if (skill.damagePerSecond > 0f) StartCoroutine(DamageOverTime(target, skill, sourceAttack));
            if (skill.knockback > 0f && !targetEffects.FearImmune && !nativeKick)
            {
                CharacterController controller = target.GetComponent<CharacterController>();
                // The fallback push is horizontal, directly away from the caster, capped at 1.5
                // units, and only for targets with an enabled controller.
                Vector3 push = target.transform.position - transform.position; push.y = 0f;
                if (controller != null && controller.enabled) controller.Move(push.normalized * Mathf.Min(1.5f, skill.knockback));
            }
            BradazaCharacterSkillsR29 targetSkills = target.GetComponent<BradazaCharacterSkillsR29>();
            if (skill.experience > 0 && targetSkills != null) targetSkills.GainExperience(skill.experience);
            if (skill.refreshCooldowns)
            {
                if (targetSkills != null) targetSkills.RefreshCooldowns();
                else target.GetComponent<AbilityController>()?.RefreshCooldownsR29();
            }
            // Silence delays cooldowns by the skill duration, on this component or on an
            // AbilityController.
            if (skill.modifiers.silence)
            {
                if (targetSkills != null) targetSkills.DelayCooldowns(skill.duration);
                else target.GetComponent<AbilityController>()?.DelayCooldownsR29(skill.duration);
            }
        }

        /// <summary>
        /// Ticks once per second while both sides live and the route stays open. Each tick deals
        /// AttackDamage × damagePerSecond. A 4 s duration gives ticks at 1, 2, 3 and 4 s.
        /// </summary>
        private IEnumerator DamageOverTime(Combatant target, BradazaCharacterSkillR29 skill, BradazaSourceAttackR76212? capturedSourceAttack = null)
        {
            BradazaSourceAttackR76212 sourceAttack = capturedSourceAttack ?? CaptureSourceAttackR76212(skill);
            float end = Time.time + skill.duration;
            while (Time.time < end && actor != null && actor.IsAlive && target != null && target.IsAlive && SourceCanAffectR76212(target, sourceAttack))
            {
                yield return new WaitForSeconds(1f);
                if (target == null || !target.IsAlive || actor == null || !actor.IsAlive || !SourceCanAffectR76212(target, sourceAttack)) continue;
                // Raising procDepth around the tick stops the damage it deals from starting OnHit
                // procs.
                procDepth++;
                try { Deal(target, actor.AttackDamage * skill.damagePerSecond, skill.damageKind, false, sourceAttack); }
                finally { procDepth--; }
            }
        }

        /// <summary>
        /// Non-friendly damage only lands on enemies. Friendly damage skips the team check, is sent
        /// with no source object, and is turned into true damage.
        /// </summary>
        private void Deal(Combatant target, float amount, BradazaDamageKind kind, bool friendly = false, BradazaSourceAttackR76212? capturedSourceAttack = null)
        {
            if (target == null || !target.IsAlive || !friendly && !IsEnemy(actor, target)) return;
            BradazaSourceCombatR76212.EnsureActor(actor);
            BradazaSourceAttackR76212 sourceAttack = capturedSourceAttack ?? new BradazaSourceAttackR76212(
                BradazaSourceCombatR76212.PrimaryKind(default, kind, actor.SourceProfileR76212), "npc:effect", actor, BradazaSourceDamageKindR76212.StaticDamage, 0f);
            if (!SourceCanAffectR76212(target, sourceAttack)) return;
            // The friendly conversion comes after the route check, so the target must still be
            // reachable under the original kind.
            if (friendly) sourceAttack = sourceAttack.WithKinds(BradazaSourceDamageKindR76212.TrueDamage, BradazaSourceDamageKindR76212.StaticDamage, 0f, null);
            target.ApplyDamage(new DamageInfo(friendly ? null : gameObject, Mathf.Max(0f, amount), target.AimPoint, kind, sourceAttack));
        }

        /// <summary>
        /// For Self passives the caster is the target. Allies and Enemies passives affect an area
        /// around the caster, with the team filter set by the skill's allies flag.
        /// </summary>
        private void ApplyPassives()
        {
            if (profile == null) return;
            foreach (BradazaCharacterSkillR29 skill in profile.skills)
            {
                if (!skill.available || !unlockAllForTesting && level < skill.unlockLevel) continue;
                // Skills that need a partner only work while an allied unit with that characterId
                // is within the skill's radius.
                if (!string.IsNullOrEmpty(skill.requiredPartner) && !PartnerNearby(skill.requiredPartner, skill.radius)) continue;
                // Relic-sense skills are always handled by PassiveExtraR30 and never go down the
                // normal passive path.
                if (PassiveExtraR30(skill)) continue;
                if (skill.passive == BradazaPassiveR29.Self) Apply(skill, actor);
                else if (skill.passive == BradazaPassiveR29.Allies || skill.passive == BradazaPassiveR29.Enemies) AffectArea(skill, transform.position);
            }
        }

        /// <summary>
        /// Runs whenever the actor deals damage.
        /// </summary>
        private void OnHit(Combatant victim, DamageInfo damage)
        {
            // The 25 experience for a kill is given before the proc guard, so kills made by procs
            // still count.
            if (victim != null && !victim.IsAlive && profile != null) GainExperience(25);
            if (procDepth > 0 || profile == null || !actor.IsAlive) return;
            procDepth++;
            try
            {
                if (effects.LifeSteal > 0f) actor.Heal(damage.Amount * effects.LifeSteal);
                if (effects.Poison > 0f && victim != null && victim.IsAlive)
                    StartCoroutine(DamageOverTime(victim,
                        new BradazaCharacterSkillR29 { duration = 4f, damagePerSecond = effects.Poison, damageKind = BradazaDamageKind.Poison },
                        new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.Poison, "npc:passive:poison", actor, BradazaSourceDamageKindR76212.StaticDamage, 0f)));
                summons.RemoveAll(item => item == null);
                // A mirror summon happens only while fewer than 5 summons are alive, and only from
                // the first skill that has mirrorOnHit and a prefab.
                if (effects.MirrorOnHit && summons.Count < 5)
                    foreach (BradazaCharacterSkillR29 mirror in profile.skills)
                        if (mirror.available && mirror.modifiers.mirrorOnHit && mirror.summonPrefab != null) { SpawnSummons(mirror, transform.position); break; }
                foreach (BradazaCharacterSkillR29 skill in profile.skills)
                {
                    if (!skill.available || skill.passive != BradazaPassiveR29.OnHit || !unlockAllForTesting && level < skill.unlockLevel) continue;
                    // OnHit skills add their own life steal on top of the general LifeSteal
                    // effect, both based on the damage dealt.
                    if (skill.lifeSteal > 0f) actor.Heal(damage.Amount * skill.lifeSteal);
                    if (victim != null && victim.IsAlive) Apply(skill, victim);
                }
            }
            finally { procDepth--; }
        }

        /// <summary>
        /// Runs whenever the actor takes damage. Disguise breaks even during procs. OnHurt skills
        /// reflect damage, buff the caster, hit an area, or hit the attacker, in that order of
        /// precedence.
        /// </summary>
        private void OnHurt(Combatant self, DamageInfo damage)
        {
            BreakDisguiseR30();
            if (procDepth > 0 || profile == null || !actor.IsAlive || actor.CurrentHealth <= 0f) return;
            Combatant attacker = damage.Source != null ? damage.Source.GetComponentInParent<Combatant>() : null;
            procDepth++;
            try
            {
                foreach (BradazaCharacterSkillR29 skill in profile.skills)
                {
                    if (!skill.available || skill.passive != BradazaPassiveR29.OnHurt || !unlockAllForTesting && level < skill.unlockLevel) continue;
                    // The native effect timer is shared by every OnHurt skill, so at most one
                    // starts per 0.35 s.
                    if (Time.time >= nextPassiveFxR316 && BradazaNativeFxR316.Has("npc:" + skill.id))
                    {
                        BradazaNativeFxPlayerR316 fx = BradazaNativeFxR316.Begin("npc:" + skill.id, actor, attacker, transform.position, skill.radius, Mathf.Min(2f, skill.duration), 1f);
                        if (fx != null)
                        {
                            fx.Release(true);
                            projectiles.RemoveAll(x => x == null);
                            projectiles.Add(fx.gameObject);
                            nextPassiveFxR316 = Time.time + .35f;
                        }
                    }
                    if (skill.reflectFraction > 0f && attacker != null) Deal(attacker, damage.Amount * skill.reflectFraction, skill.damageKind, false, CaptureSourceAttackR76212(skill));
                    else if (skill.allies) Apply(skill, actor);
                    else if (skill.radius > 0f) AffectArea(skill, transform.position);
                    else if (attacker != null) Apply(skill, attacker);
                }
            }
            finally { procDepth--; }
        }

        /// <summary>
        /// Places up to eight units evenly around a 3.5-unit ring centred on the point. Slots
        /// without ground or with a blocked capsule are skipped and not retried, so fewer units may
        /// appear.
        /// </summary>
        private void SpawnSummons(BradazaCharacterSkillR29 skill, Vector3 center)
        {
            if (skill.summonPrefab == null) return;
            for (int i = 0; i < Mathf.Clamp(skill.summonCount, 1, 8); i++)
            {
                // Angles are spread by summonCount. For example, a count of 4 gives slots at 0°,
                // 90°, 180° and 270°.
                float angle = i * Mathf.PI * 2f / Mathf.Max(1, skill.summonCount);
                if (!Ground(center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 3.5f, out Vector3 ground)) continue;
                // Odd slots use the alternate prefab when there is one.
                GameObject prefab = i % 2 == 1 && skill.summonAlternatePrefab != null ? skill.summonAlternatePrefab : skill.summonPrefab;
                CharacterController controller = prefab.GetComponent<CharacterController>();
                float radius = controller != null ? controller.radius * skill.summonScale : .5f;
                float height = controller != null ? controller.height * skill.summonScale : 2f;
                // The clearance capsule uses the prefab's controller size scaled by summonScale,
                // or 0.5 by 2 units without one.
                if (Physics.CheckCapsule(ground + Vector3.up * (radius + .2f), ground + Vector3.up * Mathf.Max(radius + .2f, height - radius), radius, ~0, QueryTriggerInteraction.Ignore)) continue;
                GameObject unit = Instantiate(prefab, ground + Vector3.up * .05f, transform.rotation);
                unit.name = profile.displayName + " - Cagri";
                unit.transform.localScale *= skill.summonScale;
                BradazaCharacterSkillsR29 summoned = unit.GetComponent<BradazaCharacterSkillsR29>();
                if (summoned == null) summoned = unit.AddComponent<BradazaCharacterSkillsR29>();
                // A summon joins the caster's current team, including a temporary one, and never
                // casts on its own.
                summoned.team = Team;
                summoned.automatic = false;
                summoned.IsSummonedR30 = true;
                summoned.ranged = skill.summonRanged;
                BradazaCharacterNpcR27 npc = unit.GetComponent<BradazaCharacterNpcR27>();
                if (npc != null)
                {
                    // The definition is cloned, so the aggressive, vision and leash changes affect
                    // only this unit and not the shared asset. The clone is destroyed with the
                    // unit.
                    BradazaCharacterDefinitionR27 definition = Instantiate(npc.Definition);
                    definition.aggressive = true;
                    definition.visionRange = 16f;
                    definition.leashRange = 28f;
                    summonDefinitions.Add(definition);
                    npc.Configure(definition, unit.GetComponentInChildren<BradazaCharacterAnimationsR27>(true));
                    // Retiring needs an NPC brain. Summons without one stay until ClearTransient
                    // runs.
                    StartCoroutine(RetireSummon(unit, definition, Mathf.Max(5f, skill.duration)));
                }
                BradazaCharacterEffectsR29.Ensure(unit.GetComponent<Combatant>()).Apply("summon", "summon",
                    new BradazaSkillModifiersR29 { health = skill.summonHealth, damage = skill.summonDamage }, -1f);
                summons.Add(unit);
            }
            // Resetting the scan timer makes the next Actors() call include the new units.
            nextActorScan = 0f;
        }

        /// <summary>
        /// This coroutine is stopped by StopAllCoroutines in ClearTransient, which is why
        /// ClearTransient destroys summons and definitions directly.
        /// </summary>
        private IEnumerator RetireSummon(GameObject unit, BradazaCharacterDefinitionR27 definition, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (unit != null) Destroy(unit);
            if (definition != null) Destroy(definition);
            summonDefinitions.Remove(definition);
        }

        /// <summary>
        /// Has two modes. With a source profile, the character level becomes the hero level and the
        /// "base" modifiers are removed. Without one, any hero level taken over earlier is put back
        /// and level scaling comes from a permanent "base" effect.
        /// </summary>
        public void RefreshSourceBalanceR76212()
        {
            if (actor == null) actor = GetComponent<Combatant>();
            if (effects == null && actor != null) effects = BradazaCharacterEffectsR29.Ensure(actor);
            if (profile == null || actor == null) return;

            if (actor.SourceProfileR76212 != null)
            {
                // The hero level from before the takeover is recorded only once, on the first
                // switch, so later calls do not overwrite it with the taken-over level.
                if (!sourceGrowthR76212)
                {
                    previousCoreLevelR76212 = actor.HeroLevel;
                    sourceGrowthR76212 = true;
                }
                effects.Remove("base");
                actor.SetHeroLevel(actor.GrowthHeroIdR76212, Mathf.Clamp(level, 1, 10));
                return;
            }
            if (sourceGrowthR76212)
            {
                sourceGrowthR76212 = false;
                actor.SetHeroLevel(actor.GrowthHeroIdR76212, previousCoreLevelR76212);
            }
            // The multipliers add the per-level bonus relative to the base stat. For example,
            // level 3, healthPerLevel 50 and BaseMaxHealth 500 give 1 + 2 × 50 / 500 = 1.2.
            effects.Apply("base", "base", new BradazaSkillModifiersR29
            {
                armorFlat = profile.armor,
                health = 1f + (level - 1) * profile.healthPerLevel / Mathf.Max(1f, actor.BaseMaxHealth),
                damage = 1f + (level - 1) * profile.attackPerLevel / Mathf.Max(1f, actor.BaseAttackDamage)
            }, -1f);
        }

        /// <summary>
        /// Experience is scaled by the Experience multiplier from effects, then levels are taken
        /// while enough is stored. Each level costs level × 100, and the rest carries over.
        /// </summary>
        public void GainExperience(int amount)
        {
            if (profile == null || level >= 10 || amount <= 0) return;
            xp += Mathf.RoundToInt(amount * effects.Experience);
            // For example, at level 1 with 0 stored, gaining 250 reaches level 2 with 150 left;
            // 150 is under 200, so it stops. Nothing more is stored once level 10 is reached.
            while (level < 10 && xp >= level * 100) { xp -= level * 100; ++level; }
            ApplyGrowth();
            Changed?.Invoke();
        }

        private void ApplyGrowth()
        {
            RefreshSourceBalanceR76212();
        }

        public void RefreshCooldowns()
        {
            // Skills that refresh cooldowns themselves keep their own cooldown. With no profile,
            // every entry is cleared.
            for (int i = 0; i < ready.Length; i++) if (profile == null || !profile.skills[i].refreshCooldowns) ready[i] = Time.time;
            Changed?.Invoke();
        }

        public void DelayCooldowns(float seconds)
        {
            // Pushes each cooldown out to at least now plus seconds; cooldowns that already end
            // later stay as they are.
            for (int i = 0; i < ready.Length; i++) ready[i] = Mathf.Max(ready[i], Time.time + seconds);
            Changed?.Invoke();
        }

        /// <summary>
        /// A second call replaces both the faction and the end time; they do not stack.
        /// </summary>
        public void SetTemporaryTeam(int faction, float seconds)
        {
            originalTeam = faction;
            dominatedUntil = Time.time + seconds;
            brain?.ReturnHomeR29();
        }

        /// <summary>
        /// Finds the nearest visible, non-disguised enemy. Range shrinks to each new best distance,
        /// so later candidates must be strictly nearer to take over.
        /// </summary>
        public Combatant FindEnemy(float range)
        {
            Combatant best = null;
            foreach (Combatant value in Actors())
                if (Valid(value, false))
                {
                    var hidden = value.GetComponent<BradazaCharacterEffectsR29>();
                    if (hidden != null && hidden.Disguised) continue;
                    float d = FlatDistance(transform.position, value.transform.position);
                    if (d <= range && Visible(value)) { range = d; best = value; }
                }
            return best;
        }

        private bool PartnerNearby(string id, float range)
        {
            foreach (Combatant value in Actors())
                if (Valid(value, true))
                {
                    var s = value.GetComponent<BradazaCharacterSkillsR29>();
                    if (s != null && s.profile != null && s.profile.characterId == id && FlatDistance(transform.position, value.transform.position) <= range) return true;
                }
            return false;
        }

        /// <summary>
        /// Team comparison for every combatant uses CharacterTeamR29, with 0 for null.
        /// </summary>
        public static int TeamOf(Combatant value) => value == null ? 0 : value.CharacterTeamR29;
        public static bool IsEnemy(Combatant a, Combatant b) => a != null && b != null && a != b && TeamOf(a) != TeamOf(b);
        public static bool IsHidden(Combatant value) { var effects = value != null ? value.GetComponent<BradazaCharacterEffectsR29>() : null; return effects != null && effects.Hidden; }
        public static bool IsDisguisedR30(Combatant value) { var effects = value != null ? value.GetComponent<BradazaCharacterEffectsR29>() : null; return effects != null && effects.Disguised; }
        /// <summary>
        /// The ally test compares with this component's Team, which includes any temporary faction.
        /// The enemy test also excludes hidden units.
        /// </summary>
        private bool Valid(Combatant value, bool ally) => value != null && value.IsAlive && value.gameObject.activeInHierarchy && (ally ? TeamOf(value) == Team : IsEnemy(actor, value) && !IsHidden(value));

        /// <summary>
        /// Shared across all instances and refreshed at most every 0.5 s, or on every call while
        /// empty. Between scans it can hold destroyed combatants, so callers filter entries through
        /// Valid or null checks.
        /// </summary>
        private static Combatant[] Actors()
        {
            if (Time.time >= nextActorScan || actorCache.Length == 0)
            {
                actorCache = FindObjectsByType<Combatant>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                nextActorScan = Time.time + .5f;
            }
            return actorCache;
        }

        /// <summary>
        /// Line of sight runs from the caster's aim point to the target's aim point.
        /// </summary>
        private bool Visible(Combatant target) => VisibleFrom(actor.AimPoint, target);
        /// <summary>
        /// Any non-trigger collider on the line blocks the view except the caster and the target
        /// themselves. For character "K04", other combatants do not block either.
        /// </summary>
        private bool VisibleFrom(Vector3 start, Combatant target)
        {
            Vector3 direction = target.AimPoint - start;
            RaycastHit[] hits = Physics.RaycastAll(start, direction.normalized, direction.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Combatant blocker = hit.collider.GetComponentInParent<Combatant>();
                if (blocker == actor || blocker == target) continue;
                if (blocker != null && brain != null && brain.CharacterId == "K04") continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries eight points on a ring of controller radius + 1 around the desired spot, never the
        /// spot itself. It takes the first one with ground and a capsule free of other colliders.
        /// </summary>
        private bool SafeLanding(Vector3 desired, out Vector3 point)
        {
            point = desired;
            CharacterController controller = GetComponent<CharacterController>();
            float radius = controller != null ? controller.radius : .5f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 offset = new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0, Mathf.Sin(i * Mathf.PI / 4f)) * (radius + 1f);
                if (!Ground(desired + offset, out point)) continue;
                bool occupied = false;
                foreach (Collider collider in Physics.OverlapCapsule(point + Vector3.up * (radius + .2f), point + Vector3.up * Mathf.Max(radius + .2f, (controller != null ? controller.height : 2f) - radius), radius, ~0, QueryTriggerInteraction.Ignore))
                    if (!collider.transform.IsChildOf(transform) && !(collider is TerrainCollider)) { occupied = true; break; }
                // The landing is raised 0.04 units above the ground hit.
                if (!occupied) { point += Vector3.up * .04f; return true; }
            }
            return false;
        }

        /// <summary>
        /// Casts down from 100 units above across 250 units, so it finds surfaces up to 150 units
        /// below the point. It keeps the nearest hit, which is the highest surface, skipping
        /// combatants and slopes steeper than about 37° (normal.y ≤ 0.8).
        /// </summary>
        private static bool Ground(Vector3 point, out Vector3 ground)
        {
            ground = point;
            float best = float.PositiveInfinity;
            RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 100f, Vector3.down, 250f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
                if (hit.collider.GetComponentInParent<Combatant>() == null && hit.normal.y > .8f && hit.distance < best) { best = hit.distance; ground = hit.point; }
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// Rejects NaN and infinite coordinates, which would otherwise get into distance and ground
        /// checks.
        /// </summary>
        private static bool Finite(Vector3 point) => !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        /// <summary>
        /// Height is ignored, so range checks work on the horizontal plane.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
        private void Face(Vector3 point)
        {
            Vector3 delta = point - transform.position; delta.y = 0;
            // Very small offsets are ignored, since LookRotation needs a non-zero direction.
            if (delta.sqrMagnitude > .001f) transform.rotation = Quaternion.LookRotation(delta);
        }

        /// The cast routine is deferred, so every resumption must revalidate: a dead caster or
        /// an interrupted one must not fire the skill's effect afterwards.
        private bool CastValid(int token, BradazaSourceAttackR76212 sourceAttack) => token == generation
            && isActiveAndEnabled && actor != null && actor.CanAct && SourceCastCurrentR76212(sourceAttack);

        /// Called when an in-flight cast is cut short (stun, death, disable) so the caster
        /// does not stay busy with stale animation timing for a skill that never completed.
        private void CancelCast(bool returnToIdle = true)
        {
            // Every coroutine that holds an older token now fails CastValid and stops at its next
            // check.
            generation++;
            busyUntil = 0f;
            // Going back to idle is skipped for dead or disabled casters; OnDisable passes false.
            if (returnToIdle && actor != null && actor.IsAlive && isActiveAndEnabled) animationDriver?.Idle();
        }

        /// <summary>
        /// Death cancels the cast and destroys every summon, projectile and definition clone this
        /// caster spawned.
        /// </summary>
        private void OnDied(Combatant a, DamageInfo __)
        {
            CancelCast();
            ClearTransient();
        }

        /// Summoned units, cast projectiles and the per-unit definition instances would otherwise
        /// outlive their caster - summons are not parented to this object.
        private void ClearTransient()
        {
            // Stopping every coroutine also ends damage over time, reveal and tree fields, and
            // summon retirement timers, so the objects they would have destroyed are destroyed
            // below.
            StopAllCoroutines();
            foreach (GameObject unit in projectiles) if (unit != null) Destroy(unit);
            projectiles.Clear();
            foreach (GameObject unit in summons) if (unit != null) Destroy(unit);
            summons.Clear();
            foreach (BradazaCharacterDefinitionR27 definition in summonDefinitions) if (definition != null) Destroy(definition);
            summonDefinitions.Clear();
        }

        /// <summary>
        /// Undoes what OnEnable and LateUpdate set up: handlers are unsubscribed and every renderer
        /// and canvas goes back to its saved state.
        /// </summary>
        private void OnDisable()
        {
            CancelCast(returnToIdle: false);
            ClearTransient();
            if (subscribed && actor != null) { actor.Damaged -= OnHurt; actor.DamageDealtR29 -= OnHit; actor.Died -= OnDied; subscribed = false; }
            if (renderers != null) for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].forceRenderingOff = originalRenderingOff[i];
            if (canvases != null) for (int i = 0; i < canvases.Length; i++) if (canvases[i] != null) canvases[i].enabled = originalCanvasEnabled[i];
        }

        /// <summary>
        /// Makes sure a hit reaction component exists and, when the profile has a default form,
        /// switches to it.
        /// </summary>
        private void InitializeR30()
        {
            if (GetComponent<BradazaHitReactionR30>() == null) gameObject.AddComponent<BradazaHitReactionR30>();
            if (profile != null && profile.defaultFormPrefab != null)
            {
                EnsureFormsR30();
                forms.ReturnToDefault();
            }
        }

        private void EnsureFormsR30()
        {
            if (forms == null) forms = GetComponent<BradazaCharacterFormsR30>();
            if (forms == null) forms = gameObject.AddComponent<BradazaCharacterFormsR30>();
        }

        /// <summary>
        /// A new animation driver may come with a new model, so the old renderers are restored
        /// before the renderer list and its saved states are captured again. Canvases keep their
        /// earlier snapshot.
        /// </summary>
        public void SetAnimationsR30(BradazaCharacterAnimationsR27 value)
        {
            animationDriver = value;
            if (renderers != null) for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].forceRenderingOff = originalRenderingOff[i];
            renderers = GetComponentsInChildren<Renderer>(true);
            originalRenderingOff = new bool[renderers.Length];
            for (int i = 0; i < renderers.Length; i++) originalRenderingOff[i] = renderers[i].forceRenderingOff;
        }

        /// <summary>
        /// Switches to the required form when needed, picks a clip, plays it and gives back the
        /// visual cast duration. Without a driver it gives castSeconds with a 0.2 s floor.
        /// </summary>
        private float PlayCastR30(BradazaCharacterSkillR29 skill)
        {
            if (!string.IsNullOrEmpty(skill.requiredFormId) && skill.requiredFormPrefab != null)
            {
                EnsureFormsR30();
                if (forms.ActiveId != skill.requiredFormId) forms.Switch(skill.requiredFormId, skill.requiredFormPrefab, new BradazaSkillModifiersR29());
            }
            if (animationDriver == null) return Mathf.Max(.2f, skill.castSeconds);
            // The clip is looked up by the skill's asset name or animationId, then falls back to
            // attackClipA, and a native binding can replace it.
            string clipName = skill.animation != null ? skill.animation.name : skill.animationId;
            AnimationClip clip = animationDriver.FindClipR314(clipName);
            if (clip == null && animationDriver.Definition != null) clip = animationDriver.FindClipR314(animationDriver.Definition.attackClipA);
            BradazaFxBindingR316 binding = BradazaNativeFxR316.Find("npc:" + skill.id);
            clip = BradazaNativeFxR316.Clip(animationDriver, binding, clip);
            float seconds = BradazaCharacterAnimationsR27.CastDurationR314(clip, skill.castSeconds);
            seconds = BradazaNativeFxR316.Duration(binding, clip, seconds);
            if (clip != null) animationDriver.Play(clip.name, seconds, true);
            return seconds;
        }

        /// <summary>
        /// Form checks run before TryCast commits. Casting a Form skill while already in that form
        /// means going back, which needs CanReturnToDefault; otherwise the target form must be
        /// usable. TreeField needs its prefab.
        /// </summary>
        private bool PreflightR30(BradazaCharacterSkillR29 skill)
        {
            if (skill.shape == BradazaSkillShapeR29.Form || !string.IsNullOrEmpty(skill.requiredFormId))
            {
                EnsureFormsR30();
                if (skill.shape == BradazaSkillShapeR29.Form && forms.ActiveId == skill.formId) return forms.CanReturnToDefault();
                GameObject form = skill.shape == BradazaSkillShapeR29.Form ? skill.formPrefab : skill.requiredFormPrefab;
                if (!forms.CanUse(form)) return false;
            }
            if (skill.shape == BradazaSkillShapeR29.TreeField && skill.summonPrefab == null) return false;
            return true;
        }

        /// <summary>
        /// Returns true when it has handled the skill or when the captured attack is no longer
        /// current; either way the cast body stops.
        /// </summary>
        private bool CastExtraR30(BradazaCharacterSkillR29 skill, Vector3 point, BradazaSourceAttackR76212 sourceAttack)
        {
            if (!SourceCastCurrentR76212(sourceAttack)) return true;
            if (skill.shape == BradazaSkillShapeR29.Form)
            {
                EnsureFormsR30();
                // Casting a Form skill toggles it: leaving the form when it is active, entering it
                // with the skill's modifiers and duration otherwise.
                bool changed = forms.ActiveId == skill.formId ? forms.ReturnToDefault()
                    : forms.Switch(skill.formId, skill.formPrefab, skill.modifiers, skill.duration);
                if (changed) vfx.PlayImpact(actor.AimPoint, skill.color, 1f);
                // Forms that raise damage above 1.25× also show the aura.
                if (changed && forms.ActiveId == skill.formId && skill.modifiers.damage > 1.25f) vfx.PlayBerserkerAura(transform, skill.color, Mathf.Max(1f, skill.duration));
                Changed?.Invoke();
                return true;
            }
            if (skill.shape == BradazaSkillShapeR29.Reveal) { StartCoroutine(RevealR30(skill, point, sourceAttack)); return true; }
            if (skill.shape == BradazaSkillShapeR29.TreeField) { StartCoroutine(TreeFieldR30(skill, point, sourceAttack)); return true; }
            return false;
        }

        /// <summary>
        /// Every second, each enemy in the radius is given a 1.3 s reveal, so it overlaps the next
        /// tick and stays on for as long as the skill lasts.
        /// </summary>
        private IEnumerator RevealR30(BradazaCharacterSkillR29 skill, Vector3 point, BradazaSourceAttackR76212 sourceAttack)
        {
            float end = Time.time + skill.duration;
            while (Time.time < end && actor != null && actor.IsAlive && SourceCastCurrentR76212(sourceAttack))
            {
                vfx.PlayWhirlwindPulse(point + Vector3.up * .1f, skill.color, skill.radius);
                foreach (Combatant value in Actors()) if (value != null && value.IsAlive && IsEnemy(actor, value) && SourceCanAffectR76212(value, sourceAttack) && FlatDistance(point, value.transform.position) <= skill.radius)
                {
                    BradazaCharacterEffectsR29.Ensure(value).Apply("revealR30", "revealR30", new BradazaSkillModifiersR29 { revealed = true }, 1.3f);
                    BradazaCommanderPinFxR10.Show(value, 1.2f);
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Drops seven arrow visuals from 7 units above random points in the radius down to them
        /// over 0.35 s, then removes them. Damage is dealt separately by the pulse loop.
        /// </summary>
        private IEnumerator ArrowRainR30(Vector3 point, float radius, Color color)
        {
            const int wave = 7;
            const float duration = 0.35f;
            GameObject[] arrows = new GameObject[wave];
            Vector3[] ends = new Vector3[wave];
            for (int i = 0; i < wave; i++)
            {
                Vector2 circle = Random.insideUnitCircle * radius;
                ends[i] = point + new Vector3(circle.x, .15f, circle.y);
                arrows[i] = vfx.CreateAbilityProjectile("Ok", color);
                projectiles.Add(arrows[i]);
                arrows[i].transform.rotation = Quaternion.LookRotation(Vector3.down);
                arrows[i].transform.position = ends[i] + Vector3.up * 7f;
            }
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                for (int i = 0; i < wave; i++)
                    if (arrows[i] != null) arrows[i].transform.position = ends[i] + Vector3.up * Mathf.Lerp(7f, 0f, elapsed / duration);
                yield return null;
            }
            foreach (GameObject arrow in arrows) { if (arrow != null) Destroy(arrow); projectiles.Remove(arrow); }
        }

        /// <summary>
        /// Keeps a tree in place for the duration. Every second, enemies in the radius take
        /// flatDamage, and every other combatant there, the caster included, gets the skill
        /// modifiers for 1.2 s.
        /// </summary>
        private IEnumerator TreeFieldR30(BradazaCharacterSkillR29 skill, Vector3 point, BradazaSourceAttackR76212 sourceAttack)
        {
            if (!SourceCastCurrentR76212(sourceAttack)) yield break;
            GameObject tree = Instantiate(skill.summonPrefab, point, Quaternion.identity); tree.name = "Dikenli Agac"; projectiles.Add(tree);
            float end = Time.time + skill.duration;
            while (Time.time < end && actor != null && actor.IsAlive && tree != null && SourceCastCurrentR76212(sourceAttack))
            {
                foreach (Combatant value in Actors()) if (value != null && value.IsAlive && FlatDistance(point, value.transform.position) <= skill.radius)
                {
                    if (!SourceCanAffectR76212(value, sourceAttack)) continue;
                    if (IsEnemy(actor, value)) Deal(value, skill.flatDamage, skill.damageKind, false, sourceAttack);
                    else BradazaCharacterEffectsR29.Ensure(value).Apply("treeR30", "treeR30", skill.modifiers, 1.2f);
                }
                vfx.PlayWhirlwindPulse(point + Vector3.up * .1f, skill.color, skill.radius);
                yield return new WaitForSeconds(1f);
            }
            // The tree is removed when time runs out, the caster dies or the attack stops being
            // current; destroying the tree early also ends the loop.
            if (tree != null) Destroy(tree);
            projectiles.Remove(tree);
        }

        /// <summary>
        /// Returns true for relic-sense skills even on skipped ticks, so they never go down the
        /// normal passive path. It pulses every 2 s and reveals relic carriers in the radius for
        /// 2.2 s.
        /// </summary>
        private bool PassiveExtraR30(BradazaCharacterSkillR29 skill)
        {
            if (!skill.relicSense) return false;
            if (Time.time < nextRelicPulse) return true;
            BradazaSourceAttackR76212 sourceAttack = CaptureSourceAttackR76212(skill);
            if (!SourceCastCurrentR76212(sourceAttack)) return true;
            nextRelicPulse = Time.time + 2f;
            foreach (BradazaRelicR30 relic in BradazaRelicR30.Active) if (relic != null && FlatDistance(transform.position, relic.Position) <= skill.radius)
            {
                vfx.PlayWhirlwindPulse(relic.Position + Vector3.up * .12f, skill.color, 1.3f);
                if (relic.carrier != null && SourceCanAffectR76212(relic.carrier, sourceAttack))
                    BradazaCharacterEffectsR29.Ensure(relic.carrier).Apply("relicSenseR30", "revealR30", new BradazaSkillModifiersR29 { revealed = true }, 2.2f);
            }
            return true;
        }

        /// <summary>
        /// Only a visible ally other than the caster qualifies, and not a player. It must also have
        /// this component and be either a summon or an ordinary unit that is not a commander
        /// candidate.
        /// </summary>
        private bool CanSacrificeR30(Combatant target) => Valid(target, true) && target != actor && target.GetComponent<Bradaza.Player.PlayerMotor>() == null &&
            (target.GetComponent<BradazaCharacterSkillsR29>() is BradazaCharacterSkillsR29 sacrifice && (sacrifice.IsSummonedR30 ||
             (sacrifice.profile != null && sacrifice.profile.ordinaryUnit && !sacrifice.profile.commanderCandidate)));

        /// <summary>
        /// The enemy-side counterpart of the sacrifice test: no players, and only summons or
        /// ordinary units that are not commander candidates.
        /// </summary>
        private bool CanDominateR30(Combatant target) => Valid(target, false) && target.GetComponent<Bradaza.Player.PlayerMotor>() == null &&
            (target.GetComponent<BradazaCharacterSkillsR29>() is BradazaCharacterSkillsR29 controlled && (controlled.IsSummonedR30 ||
             (controlled.profile != null && controlled.profile.ordinaryUnit && !controlled.profile.commanderCandidate)));

        /// <summary>
        /// Fills in the target and point for skills that pick their own target, and returns false
        /// when there is nothing worth casting on. Actors() is unsorted, so the first match is
        /// whichever comes first in the cache.
        /// </summary>
        private bool AutoTargetR30(BradazaCharacterSkillR29 skill, Combatant enemy, ref Combatant target, ref Vector3 point)
        {
            if (skill.shape == BradazaSkillShapeR29.Form)
            {
                EnsureFormsR30();
                // A Form skill is skipped while that form is active or while any other non-default
                // form is active; an empty id counts as the default form.
                if (forms.ActiveId == skill.formId || (forms.ActiveId != "" && forms.ActiveId != profile.defaultFormId)) return false;
                point = transform.position;
            }
            if (skill.shape == BradazaSkillShapeR29.Sacrifice)
            {
                target = null;
                // Sacrifice picks an eligible ally at 35% health or less that is in range and
                // visible.
                foreach (Combatant value in Actors()) if (CanSacrificeR30(value) && value.HealthNormalized <= .35f && FlatDistance(transform.position, value.transform.position) <= skill.range && Visible(value)) { target = value; point = value.transform.position; break; }
                return target != null;
            }
            if (skill.shape == BradazaSkillShapeR29.Dominate || skill.shape == BradazaSkillShapeR29.Confuse)
            {
                target = null;
                foreach (Combatant value in Actors()) if (Valid(value, false) && value.GetComponent<Bradaza.Player.PlayerMotor>() == null && value.GetComponent<BradazaCharacterSkillsR29>() != null &&
                    (skill.shape != BradazaSkillShapeR29.Dominate || CanDominateR30(value)) && FlatDistance(transform.position, value.transform.position) <= skill.range && Visible(value)) { target = value; point = value.transform.position; break; }
                return target != null;
            }
            return true;
        }

        /// <summary>
        /// Ending a disguise removes the "formR30" effect and returns to the default form. It does
        /// nothing when no forms component has been cached yet.
        /// </summary>
        private void BreakDisguiseR30()
        {
            if (effects != null && effects.Disguised && forms != null) { effects.Remove("formR30"); forms.ReturnToDefault(); }
        }
    }
}
