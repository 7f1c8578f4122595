/*
 * Runs a neutral camp boss as a frame-driven state machine. Initialize builds the movement
 * capsule, runtime stats, combatant, targeting and vision components, and Prepare must then
 * succeed (visuals valid, neutral team) before Update does anything. In Idle a throttled think
 * picks the nearest visible participant, then Update chooses breath, leap, whip or swipe by
 * distance and cooldown, or chases inside a leash around home. TickAction and TickLeap advance the
 * running action on a shared clock and call Hit at fixed moments. Losing targets for ResetDelay,
 * or being pushed past 22 units, starts a return that walks home, snaps into place and fully heals
 * unless someone is reacquired.
 */
using Bradaza.Audio.R76228;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Enemies;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>Lungorthin uzun kırbaç, gövde kılıcı, geniş ateş nefesi, saldırı menzili hedefleme ve itirazsız dönüşü.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaLugoridR7611 : MonoBehaviour, IBradazaCharacterFactionR29, IIncomingDamageModifier, ICombatBodyRadius, IShockwaveResistance
    {
        /// <summary>
        /// Idle is the only state that makes decisions; the leap has three phases, and Update
        /// ignores Dead outright while Stopped is skipped because StopFight clears Ready.
        /// </summary>
        private enum Action { Idle, Swipe, Whip, Breath, LeapWindup, LeapFlight, LeapLanding, Return, Dead, Stopped }
        /// <summary>
        /// Leash caps chasing and return-time reacquisition around home; Vision is the acquire
        /// range before engagement; ResetDelay serves both the lost-target timer and the walk-home
        /// timeout.
        /// </summary>
        private const float Leash = 18f, Vision = 18f, TargetLeash = 30f, ResetDelay = 6f;
        private const float WhipDamage = 380f, WhipRadius = 2.4f, WhipCooldown = 10f;
        /// <summary>
        /// A leap is only considered when the target body is between 8 and 16 units away.
        /// </summary>
        private const float LeapMinRange = 8f, LeapMaxRange = 16f, LeapCooldown = 30f;
        /// <summary>
        /// LeapPack is both the minimum flight time and the moment the flying clip takes over;
        /// LeapPreLanding is both the lead time of the landing clip and the height tolerance in the
        /// landing obstruction test.
        /// </summary>
        private const float LeapSpeed = 16f, LeapWindup = 1.733f, LeapPack = 1.16f, LeapLandingLock = 1.766f, LeapPreLanding = .3f;
        private const float LeapFirstHeight = 10.4f, LeapSecondHeight = 5.2f;
        /// <summary>
        /// Tried in order: offset 0 lands on the boss's own side of the victim, then it fans out
        /// until 180 puts it on the far side.
        /// </summary>
        private static readonly float[] LeapAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

        public BradazaMobaJungleR7611 Jungle {get;private set;}
        public Combatant Actor {get;private set;}
        public int Life {get;private set;}
        public int Team => Jungle!=null ? Jungle.NeutralTeam : 1003;
        public float CombatBodyRadius=>1.1f;
        public bool ResistsShockwave=>true;
        public bool Ready {get;private set;}
        public string Status {get;private set;}="Hazırlanıyor";
        public bool Returning => action==Action.Return;
        /// <summary>
        /// Gates ModifyIncomingDamage: while false, every incoming hit is reduced to zero.
        /// </summary>
        public bool Engageable => Ready && Actor!=null && Actor.IsAlive && Jungle!=null && Jungle.Live && action!=Action.Return && action!=Action.Dead && action!=Action.Stopped;
        public bool Engaged {get;private set;}
        /// <summary>
        /// Only hits that actually lowered health are counted here and summed into EffectiveDamage.
        /// </summary>
        public int CompletedHits {get;private set;}
        public int LeashResets {get;private set;}
        public float EffectiveDamage {get;private set;}

        private LungorthinAnimations animations;
        private LungorthinVfx effects;
        private CharacterController motor;
        private ActorStats stats;
        private Combatant target;
        private Action action;
        /// <summary>
        /// Built once when an action starts, so every hit of that action shares the same source
        /// record.
        /// </summary>
        private BradazaSourceAttackR76212 actionSourceR76212;
        private Vector3 home,lockedPoint,forward,leapStart,leapEnd,leapControl1,leapControl2;
        /// <summary>
        /// lostAt below zero means no lost-target timer is running.
        /// </summary>
        private float clock,duration,gravity,nextThink,nextAttack,whipAt,breathAt,leapAt,returnAt,lostAt=-1f;
        private float nextFootstepAudio;
        private float leapFlightDuration;
        private bool fired,enraged,countedDeath;
        private int breathTicks;
        private string leapClip;
        /// <summary>
        /// Shared buffer for the landing test; a completely filled buffer is treated as a blocked
        /// landing.
        /// </summary>
        private readonly Collider[] leapHits=new Collider[24];

        public void Initialize(BradazaMobaJungleR7611 jungle,int life,Vector3 point)
        {
            // Must run before Prepare; the spawn point becomes home, the centre of every leash and
            // distance check.
            Jungle=jungle;Life=life;home=point;transform.position=point;
            animations=GetComponent<LungorthinAnimations>();
            effects=GetComponent<LungorthinVfx>();
            motor=gameObject.AddComponent<CharacterController>();
            // Centre is half the height plus .05, so the capsule bottom sits just above the root.
            motor.height=5.4f;motor.radius=CombatBodyRadius;motor.center=Vector3.up*(motor.height*.5f+.05f);
            motor.skinWidth=.05f;motor.stepOffset=.35f;motor.slopeLimit=43f;
            // Hit divides by 260, so while AttackDamage equals this second value the authored
            // damage numbers apply unchanged.
            stats=ActorStats.CreateRuntime("Lugorid",12000,260,2.8f,4f,2.3f);
            // Aim child 3.8 units up is handed to Configure as the combatant's aim transform.
            var aim=new GameObject("Aim").transform;aim.SetParent(transform,false);aim.localPosition=Vector3.up*3.8f;
            Actor=gameObject.AddComponent<Combatant>();
            Actor.Configure(stats,aim,transform.Find("Visual").gameObject,new Collider[]{motor},-1f,7f);
            // Uses the local player's hero level, clamped to 1..10.
            Actor.SetHeroLevel("",Mathf.Clamp(jungle.Practice.Match.Player.HeroLevel,1,10));
            BradazaMobaSourceBalanceR76212.RegisterUnit(jungle.Practice.Match,Actor,"boss_lugorid","Lungorthin");
            gameObject.AddComponent<Targetable>();
            gameObject.AddComponent<BradazaLocalPracticeR765>();
            var vision=gameObject.AddComponent<BradazaMobaVisionSourceR762>();vision.owner=Actor;vision.radius=18f;
            // Unsubscribed in OnDestroy.
            Actor.Died+=Died;
        }

        /// <summary>Stages only Lungorthin-owned visuals; no rival boss asset can be substituted.</summary>
        public bool Prepare(out string reason)
        {
            // Default reason for the null checks; the Validate calls overwrite it through their
            // out parameter when they fail.
            reason="Lugorid görsel bileşenleri eksik.";
            if(animations==null||effects==null||Actor==null||!animations.ValidateR7611(out reason,true)||!effects.ValidateR7611(out reason))return false;
            // The combatant's team must equal Team and differ from both match teams, so the boss
            // stays neutral.
            if(Actor.CharacterTeamR29!=Team||Team==Jungle.Practice.Match.Team(0)||Team==Jungle.Practice.Match.Team(1)){reason="Lugorid tarafsız takım bağlantısı eşleşmiyor.";return false;}
            Actor.RestoreFullHealth();animations.Locomotion(false,1f);Ready=true;Status="Bekliyor";
            // Staggered opening timers: attack after 1 s, breath after 4 s, leap after 8 s; whipAt
            // remains zero, so the whip is ready at once.
            nextAttack=Time.time+1f;breathAt=Time.time+4f;leapAt=Time.time+8f;
            return true;
        }

        // ── Runtime AI ──────────────────────────────────────────────────

        private void Update()
        {
            if(!Ready||Actor==null||!Actor.IsAlive||action==Action.Dead)return;
            // Losing the jungle stops the fight for good, since StopFight clears Ready.
            if(Jungle==null||!Jungle.Live){StopFight();return;}
            if(action==Action.Return){TickReturn();return;}

            // Dash, knockback veya başka kuvvetle de açılan mesafe, ilk güvenlik perdesiyle aynıdır:
            // dönüşe başka bir karar bekletilmez.
            if(Flat(transform.position,home)>22f){ReturnHome();return;}
            // Under crowd control only gravity runs; TickAction is skipped, so a running action's
            // clock freezes and resumes afterwards.
            bool cc=!Actor.CanAct;
            animations.Pause(cc);effects.SetPaused(cc);
            if(cc){Gravity();return;}
            // Enrage at half health or below raises Hit damage by 20%; the effect is toggled only
            // when the state changes.
            bool ignite=Actor.HealthNormalized<=.5f;
            if(ignite!=enraged){enraged=ignite;effects.Ignite(ignite);}
            // A running action keeps its target and is never interrupted by retargeting or the
            // lost-target reset.
            if(action!=Action.Idle){TickAction();return;}
            // Engaged sight range is 48, far beyond Vision, so a current target is hard to shake.
            if(target!=null&&!CanSee(target,48f))target=null;
            if(Time.time>=nextThink)
            {
                // Acquisition and reset checks run at most every 0.2 s.
                nextThink=Time.time+.2f;
                if(target==null)target=Acquire();
                if(target!=null)lostAt=-1f;
                else if(Engaged)
                {
                    if(lostAt<0f)lostAt=Time.time;
                    else if(Time.time-lostAt>=ResetDelay
                        &&Time.time-Actor.LastDamagedAtR29>=ResetDelay)
                    {
                        ReturnHome();
                        return;
                    }
                }
            }
            if(target==null){Status="Bekliyor";animations.Locomotion(false,1f);Gravity();return;}
            // The threat cue plays only on the transition into engagement.
            if(!Engaged)BradazaAudioR76228.Creature(gameObject,"lugorid","threat",transform.position,.9f);
            Engaged=true;
            float d=BradazaCombatGeometry.FlatDistanceToBody(transform.position,target);
            if(Time.time>=nextAttack)
            {
                // Priority is breath (within 12), leap (8 to 16 with a valid landing), whip
                // (beyond 4 up to 22), swipe (within 4); at 10 units with breath cooling it tries
                // the leap, then the whip; if nothing is ready it chases.
                if(d<=12f&&Time.time>=breathAt){StartAction(Action.Breath);return;}
                if(d>=LeapMinRange&&d<=LeapMaxRange&&Time.time>=leapAt&&PrepareLeap(target))
                {StartLeap();return;}
                if(d>4f&&d<=22f&&Time.time>=whipAt){StartAction(Action.Whip);return;}
                if(d<=4f){StartAction(Action.Swipe);return;}
            }
            Status=enraged?"Öfkeli · Takip ediyor":"Takip ediyor";
            // Chasing stops at 3.6 units so the swipe range of 4 is kept.
            if(d>3.6f)Move(target.transform.position);
            else {Face(target.transform.position,false);animations.Locomotion(false,1f);Gravity();}
        }

        private Combatant Acquire()
        {
            // Nearest visible participant wins; the search range widens from 18 to 48 once
            // engaged, and ties keep the earlier candidate.
            var holder=Jungle.Practice.Match;Combatant best=null;float bestD=Engaged?48f:Vision;
            foreach(var c in holder.CandidatesR768)
            {
                if(!CanSee(c,Engaged?48f:Vision))continue;
                var d=Flat(transform.position,c.transform.position);if(d>=bestD)continue;
                bestD=d;best=c;
            }
            return best;
        }

        /// <summary>
        /// Candidates more than 30 units from home are never seen, so targets dragged away from the
        /// camp are dropped.
        /// </summary>
        private bool CanSee(Combatant other,float range)
            =>Jungle.IsParticipant(other)&&other.IsAlive&&!other.IsHiddenR29
            &&Flat(other.transform.position,home)<=30f
            &&Flat(transform.position,other.transform.position)<=range
            &&BradazaMobaMatchR765.LineOfSight(Actor,other);

        private void StartAction(Action next)
        {
            // Resets per-action counters so the fired and tick logic start fresh for this action.
            action=next;clock=0;fired=false;breathTicks=0;
            actionSourceR76212=SourceAttackR76212();
            // The aim point is locked now, so the whip lands where the target stood at wind-up
            // rather than following it.
            lockedPoint=target.AimPoint;Face(target.transform.position,true);
            // forward is frozen here and used for every arc test and breath direction of this
            // action.
            forward=transform.forward;effects.EndAction();
            string cue;
            if(next==Action.Swipe)
            {
                duration=2.3f;Status="Kılıç savurma";
                animations.Play("MUBALROG_ATKB",duration,true);
                effects.Telegraph(transform.position,forward,5f,110f);
            }
            else if(next==Action.Whip)
            {
                duration=2.6f;
                whipAt=Time.time+WhipCooldown;Status="Ateş kırbacı";
                animations.Play("MUBALROG_WIPA",duration,true);
                var telegraphPoint=lockedPoint;
                // The whip telegraph drops to the floor when sampling succeeds, otherwise it stays
                // at the aim height.
                if(Jungle.Practice.Match.SampleFloor(telegraphPoint,out var groundedWhipCentre))
                    telegraphPoint=groundedWhipCentre;
                effects.Telegraph(telegraphPoint,forward,WhipRadius,360f);
            }
            else
            {
                // Breath cooldown starts at cast, so it returns 14 s after the breath began, not
                // after it ended.
                duration=4.3f;breathAt=Time.time+14f;Status="Ateş nefesi";
                animations.Play("MUBALROG_FIRA",duration,true);
                effects.Telegraph(transform.position,forward,13f,80f);
            }
            cue=next==Action.Breath?"breath":next==Action.Whip?"whip":"sword";
            BradazaAudioR76228.Creature(gameObject,"lugorid",cue,transform.position,.9f);
        }

        private bool PrepareLeap(Combatant victim)
        {
            if(!CanSee(victim,17f))return false;
            // Direction from victim to boss; if the two overlap, the boss's backward direction is
            // used.
            var normal=transform.position-victim.transform.position;normal.y=0;
            if(normal.sqrMagnitude<.001f)normal=-transform.forward;normal.Normalize();
            foreach(var off in LeapAngles)
            {
                var lateral=Quaternion.Euler(0,off,0)*normal;
                // Landing spot is 3.3 units (body radius plus 2.2) from the victim's centre.
                var point=victim.transform.position+lateral*(CombatBodyRadius+2.2f);
                if(!Jungle.Practice.Match.SampleFloor(point,out var ground))continue;
                // Landings beyond 17 units from home are rejected so the leap cannot break the
                // leash.
                if(Flat(ground,home)>17f)continue;
                float radius=CombatBodyRadius;
                float height=motor.height*Mathf.Abs(transform.lossyScale.y);
                // The capsule runs from just above the ground to the scaled controller height and
                // is slightly narrower than the body.
                int landingHits=Physics.OverlapCapsuleNonAlloc(ground+Vector3.up*(radius+.1f),
                    ground+Vector3.up*Mathf.Max(radius+.1f,height-radius),
                    radius*.95f,leapHits,~0,QueryTriggerInteraction.Ignore);
                // A full buffer may hide further overlaps, so it counts as blocked.
                bool landingBlocked=landingHits==leapHits.Length;
                for(int i=0;i<landingHits&&!landingBlocked;i++)
                {
                    // Slots are cleared as they are read so the shared buffer holds no stale
                    // colliders.
                    var obstruction=leapHits[i];leapHits[i]=null;
                    if(obstruction==null||obstruction==motor||obstruction.transform.IsChildOf(transform))continue;
                    // Shoulder-only collision geometry may extend into the landing venue
                    // while leaving the model's feet exposed. Only occupied volume beneath
                    // that threshold proves the creature root cannot settle without penetration.
                    if(obstruction.bounds.max.y>ground.y+LeapPreLanding)landingBlocked=true;
                }
                // Fields below are only written for an accepted landing, so a failed search leaves
                // the previous leap untouched.
                if(landingBlocked)continue;
                leapStart=transform.position;
                leapEnd=ground+Vector3.up*.08f;
                // Seven interior samples raise the arc base to the highest terrain between start
                // and end.
                float baseY=Mathf.Max(leapStart.y,leapEnd.y);
                for(int i=1;i<8;i++)
                {
                    var sample=Vector3.Lerp(leapStart,leapEnd,i/8f);
                    if(Jungle.Practice.Match.SampleFloor(sample,out var terrain))
                        baseY=Mathf.Max(baseY,terrain.y);
                }
                // Control points at 20% and 70% of the path, 10.4 and 5.2 above the base, make a
                // cubic Bezier that climbs early and drops steeply.
                leapControl1=Vector3.Lerp(leapStart,leapEnd,.2f);leapControl1.y=baseY+LeapFirstHeight;
                leapControl2=Vector3.Lerp(leapStart,leapEnd,.7f);leapControl2.y=baseY+LeapSecondHeight;
                // Flat distance over 16, at least 1.16 s: 12 units gives 0.75, so 1.16; 20 units
                // gives 1.25.
                leapFlightDuration=Mathf.Max(LeapPack,Flat(leapStart,leapEnd)/LeapSpeed);
                return true;
            }
            return false;
        }

        private void StartLeap()
        {
            action=Action.LeapWindup;clock=0;fired=false;leapClip="GAME_JMP1";
            effects.EndAction();Face(leapEnd,true);
            // Leap cooldown is counted from the start of the windup.
            animations.Play("GAME_JMP1",LeapWindup,true);leapAt=Time.time+LeapCooldown;
            Status="Kanatlı sıçrayış";
            Debug.Log("[BRADAZA R76.20.30] Lugorid kanatlı sıçrayış başladı · hedef="+
                (target!=null?target.name:"yok")+" · varış="+leapEnd+
                " · bekleme="+LeapCooldown+" sn",this);
        }

        private void TickLeap()
        {
            if(action==Action.LeapWindup)
            {
                Gravity();
                if(clock<LeapWindup)return;
                // Vertical speed is cleared so fall speed from the windup does not carry into the
                // landing.
                action=Action.LeapFlight;clock=0;gravity=0;leapClip="GAME_JMP2";animations.Play("GAME_JMP2",LeapPack,true);return;
            }
            if(action==Action.LeapFlight)
            {
                var a=Mathf.Clamp01(clock/leapFlightDuration);
                var u=1-a;
                // Cubic Bezier position at fraction a; the controller moves by the difference, so
                // collisions can leave it short of the curve.
                var position=u*u*u*leapStart+3*u*u*a*leapControl1+3*u*a*a*leapControl2+a*a*a*leapEnd;
                motor.Move(position-transform.position);
                // The landing clip takes the final 0.3 s, the flying clip runs after LeapPack,
                // otherwise the jump clip holds.
                string animationState=leapFlightDuration-clock<=LeapPreLanding?"GAME_LND1":
                    clock>=LeapPack?"GAME_FLYA":"GAME_JMP2";
                // Plays only when the chosen clip changes so the clip is not restarted every
                // frame.
                if(animationState!=leapClip)
                {
                    leapClip=animationState;
                    animations.Play(animationState,animationState=="GAME_LND1"?LeapPreLanding:0f,true);
                }
                if(a>=1)
                {
                    action=Action.LeapLanding;clock=0;fired=false;leapClip="GAME_LND2";
                    animations.Play("GAME_LND2",LeapLandingLock,true);
                }
                return;
            }
            Gravity();
            if(!fired)
            {
                // Ground contact is accepted from the controller or within 0.2 above sampled
                // floor; the landing only bursts visually and deals no damage.
                if(motor.isGrounded||(Jungle.Practice.Match.SampleFloor(transform.position,out var ground)
                    &&transform.position.y-ground.y<.2f)){fired=true;effects.Burst(transform.position,3);}
            }
            // Ends after the landing lock once grounded, or 0.5 s later regardless, so the boss
            // cannot get stuck airborne.
            if(fired&&clock>=LeapLandingLock||clock>=LeapLandingLock+.5f)
            {
                effects.EndAction();action=Action.Idle;nextAttack=Time.time+.5f;animations.Locomotion(false,1f);
                Status=enraged?"Öfkeli · Takip ediyor":"Takip ediyor";
                Debug.Log("[BRADAZA R76.20.30] Lugorid kanatlı sıçrayış tamamlandı · konum="+transform.position,this);
            }
        }

        private void TickAction()
        {
            // The only place the action clock advances, for both ordinary actions and the leap.
            clock+=Time.deltaTime;
            if(action==Action.LeapWindup||action==Action.LeapFlight||action==Action.LeapLanding){TickLeap();return;}
            Gravity();
            // Swipe lands once at 0.85 s: radius 5, 110° arc, 260 base damage, ground targets
            // only.
            if(action==Action.Swipe&&!fired&&clock>=.85f)
            {
                fired=true;
                var swordCentre=transform.position+forward*2.5f;
                effects.Burst(swordCentre,2f);
                Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(swordCentre,2.2f,3.2f,"Lugorid.SwordSwipe");
                Hit(transform.position,5f,110f,260f,false);
            }
            if(action==Action.Whip)
            {
                // Whip visuals get the fraction of the action elapsed.
                effects.Whip(lockedPoint,clock/duration);
                // Whip lands once at 1.15 s on the locked point, full circle, and can hit airborne
                // targets.
                if(!fired&&clock>=1.15f)
                {
                    fired=true;effects.Burst(lockedPoint,WhipRadius);
                    Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(lockedPoint,WhipRadius,4f,"Lugorid.FireWhip");
                    Hit(lockedPoint,WhipRadius,360f,WhipDamage,true);
                }
            }
            if(action==Action.Breath&&clock>=1.4f)
            {
                var breathDirection=(forward+Vector3.down*.16f).normalized;
                effects.Breath(clock<=3.8f,breathDirection);
                // Ground fire is placed once, on the first breath frame, at 3.5, 7 and 10.5 units
                // ahead.
                if(breathTicks==0)
                    for(int i=1;i<=3;i++)
                        Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(transform.position+forward*(3.5f*i),2.3f,4.5f,"Lugorid.FireBreath");
                // Ticks due at 1.4, 1.8, …, 3.4 s: clock 2.25 gives 1+2=3; capped at 6 ticks of 70
                // base damage.
                int ready=Mathf.Clamp(1+Mathf.FloorToInt((clock-1.4f)/.4f),
                    0,6);
                // Later host frames owe every channel tick that has passed, without letting one
                // coarse frame consume the fixed hit budget ahead of its authored damage time.
                while(breathTicks<ready){breathTicks++;Hit(transform.position,13f,80f,
                    70f,true);}
            }
            // Every ordinary action returns to Idle with a 0.35 s pause before the next attack.
            if(clock>=duration){effects.EndAction();action=Action.Idle;nextAttack=Time.time+.35f;animations.Locomotion(false,1f);}
        }

        private void Hit(Vector3 center,float radius,float arc,float damage,bool air)
        {
            var source=actionSourceR76212;
            foreach(var c in Jungle.Practice.Match.CandidatesR768)
            {
                if(!Jungle.IsParticipant(c)||!c.IsAlive||!BradazaAirRulesR37.CanHit(Actor,c,air)
                    ||!BradazaMobaMatchR765.LineOfSight(Actor,c))continue;
                var to=c.transform.position-center;to.y=0;
                // Range is measured to the candidate's body, so large bodies are reached from
                // farther away.
                if(BradazaCombatGeometry.FlatDistanceToBody(center,c)>radius)continue;
                // The arc test is skipped for full circles and for candidates standing at the
                // centre.
                if(arc<359f&&to.sqrMagnitude>.001f&&Vector3.Angle(forward,to)>arc*.5f)continue;
                var before=c.CurrentHealth;
                // Scales with current attack damage and enrage: at 260 attack damage, enraged, 260
                // becomes 312.
                float normalized=damage*(Actor.AttackDamage/260f)*(enraged?1.2f:1f);
                c.ApplyDamage(new DamageInfo(gameObject,normalized,c.AimPoint,
                    BradazaDamageKind.Special,source));
                // Health lost is measured rather than assumed, so absorbed or blocked damage is
                // not counted.
                float healthLost=Mathf.Max(0f,before-c.CurrentHealth);
                if(healthLost>0f){EffectiveDamage+=healthLost;CompletedHits++;}
            }
        }

        /// <summary>
        /// Chosen from the current action, so it must be called after action has been set; any
        /// action other than breath or whip gets the swipe record.
        /// </summary>
        private BradazaSourceAttackR76212 SourceAttackR76212()
        {
            if(action==Action.Breath)return new BradazaSourceAttackR76212(
                BradazaSourceDamageKindR76212.StructureHazard,"MordorLungorthinBreath",Actor,
                BradazaSourceDamageKindR76212.FireChannelDamage,.5f);
            if(action==Action.Whip)return new BradazaSourceAttackR76212(
                BradazaSourceDamageKindR76212.StructureHazard,"MordorBalrogWhipDurin",Actor,
                BradazaSourceDamageKindR76212.FireImpactDamage,.6666667f);
            return new BradazaSourceAttackR76212(
                BradazaSourceDamageKindR76212.StructureHazard,"MordorBalrogSwordSwipeDurin",Actor,
                BradazaSourceDamageKindR76212.FireImpactDamage,.5483871f);
        }

        // ── Tanking, return ─────────────────────────────────────────────

        public float ModifyIncomingDamage(DamageInfo hit)
        {
            // Returning zero cancels the hit while the boss cannot be engaged or the attacker is
            // not a participant.
            if(!Engageable||hit.Source==null)return 0f;
            var source=hit.Source.GetComponentInParent<Combatant>();
            if(!Jungle.IsParticipant(source))return 0f;
            // Any valid hit engages at once, forces a think next frame and clears the lost-target
            // timer.
            Engaged=true;nextThink=0;lostAt=-1f;
            // The attacker replaces the target only when the current target can no longer be seen.
            if(!CanSee(target,48f)&&CanSee(source,48f))target=source;
            return hit.Amount;
        }

        private void ReturnHome()
        {
            action=Action.Return;target=null;returnAt=Time.time;effects.EndAction();
            effects.Ignite(false);effects.SetPaused(false);animations.Pause(false);
            // Enrage and runtime modifiers are cleared as soon as the return begins.
            enraged=false;Actor.ResetRuntimeModifiers();
            Status="Yuvaya dönüyor";
            Bradaza.Core.GameSignals.RaiseMessage("Lugorid çatışmadan çıktı; kamp boş kalırsa yuvasında canını yeniler.");
        }

        private void TickReturn()
        {
            var reacquired=Acquire();
            // During the return it may re-engage only while still inside the 18-unit leash.
            if(reacquired!=null&&Flat(transform.position,home)<=Leash)
            {
                action=Action.Idle;target=reacquired;Engaged=true;lostAt=-1f;nextAttack=Time.time+.5f;
                Status="Savaşa dönüyor";return;
            }
            // Walks home until within 0.5 units or 6 s have passed, then snaps; the controller is
            // disabled because it would otherwise override the direct position change.
            if(Flat(transform.position,home)>.5f&&Time.time-returnAt<ResetDelay){Move(home);return;}
            motor.enabled=false;transform.position=home;motor.enabled=true;
            // A final check after snapping lets a waiting player re-engage without triggering the
            // heal.
            reacquired=Acquire();
            if(reacquired!=null)
            {
                Status="Savaşa dönüyor";
                gravity=0;action=Action.Idle;target=reacquired;Engaged=true;lostAt=-1f;
                nextAttack=Time.time+.5f;return;
            }
            // Full reset: health, modifiers and engagement cleared, cooldowns staggered again,
            // with the whip available after 2 s here.
            gravity=0;
            Actor.ResetRuntimeModifiers();
            Actor.RestoreFullHealth();
            action=Action.Idle;Engaged=false;target=null;lostAt=-1f;
            LeashResets++;nextAttack=Time.time+1f;whipAt=Time.time+2f;breathAt=Time.time+4f;leapAt=Time.time+8f;
            animations.Locomotion(false,1f);Status="Bekliyor";
        }

        private void Move(Vector3 point)
        {
            if(!Returning)
            {
                // While not returning, destinations are pulled to 17.5 units from home, so the
                // boss waits at its leash edge.
                var fromCenter=Vector3.ProjectOnPlane(point-home,Vector3.up);
                if(fromCenter.magnitude>Leash-.5f)
                    point=home+fromCenter.normalized*(Leash-.5f);
            }
            var step=point-transform.position;step.y=0;
            // Stops within 0.2 units of the point.
            if(step.sqrMagnitude<.04f){animations.Locomotion(false,1f);Gravity();return;}
            // Returning uses a fixed 2.8 speed; the locomotion speed is scaled relative to that
            // value.
            float speed=Returning?2.8f:Actor.MoveSpeed;
            // deltaTime is capped at 0.1 so a slow frame cannot move the boss too far in one step.
            var move=step.normalized*Mathf.Min(step.magnitude,speed*Mathf.Min(Time.deltaTime,.1f));
            // Moves only onto sampled floor within 0.9 units of the current height, otherwise it
            // stands still.
            if(Jungle.Practice.Match.SampleFloor(transform.position+move,out var ground)
                &&Mathf.Abs(ground.y-transform.position.y)<.9f)
            {
                Face(point,false);animations.Locomotion(true,speed/2.8f);motor.Move(move);
                if(Time.time>=nextFootstepAudio)
                {
                    nextFootstepAudio=Time.time+.76f;
                    BradazaAudioR76228.Creature(gameObject,"lugorid","step",transform.position,.72f);
                }
            }
            else animations.Locomotion(false,1f);
            Gravity();
        }

        private void Gravity()
        {
            if(motor==null||!motor.enabled)return;
            // Grounded and falling resets to a small -2 to stay grounded; otherwise it accumulates
            // -25 per second.
            gravity=motor.isGrounded&&gravity<0?-2:gravity-25f*Time.deltaTime;
            motor.Move(Vector3.up*gravity*Time.deltaTime);
        }

        private void Face(Vector3 point,bool instant)
        {
            var to=point-transform.position;to.y=0;if(to.sqrMagnitude<=.001f)return;
            // instant snaps the facing; otherwise it turns partially each frame at rate 7.
            transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(to),instant?1f:7f*Time.deltaTime);
        }

        private void Died(Combatant victim,DamageInfo hit)
        {
            // Guards against a second death event replaying audio, the clip or the Defeated
            // report.
            if(countedDeath)return;countedDeath=true;
            action=Action.Dead;Status="Yenildi";target=null;
            BradazaAudioR76228.Creature(gameObject,"lugorid","death",transform.position,.9f);
            effects.StopAllEffects();animations.Pause(false);
            animations.Play("MUBALROG_DIEA",5.367f,true);
            Jungle?.Defeated(this,hit);
            // The object is removed 8 s later, leaving time for the death clip.
            Destroy(gameObject,8f);
        }

        public void StopFight()
        {
            // Clearing Ready makes Update return immediately from now on.
            Ready=false;action=Action.Stopped;target=null;
            effects?.StopAllEffects();animations?.Pause(true);
        }
        private void OnDisable(){effects?.StopAllEffects();}
        /// <summary>
        /// Runtime stats are destroyed with the boss because Initialize created them.
        /// </summary>
        private void OnDestroy(){if(Actor!=null)Actor.Died-=Died;if(stats!=null)Destroy(stats);}
        /// <summary>
        /// Distance on the horizontal plane, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a,Vector3 b){a.y=b.y=0;return Vector3.Distance(a,b);}
    }
}
