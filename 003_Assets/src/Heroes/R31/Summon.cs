/*
 * Spawns and runs a player's summoned fighter, either a melee soldier or a tree guardian that
 * throws rocks, and adds a component that tints a model. Create assembles the summon from another
 * character's visual and definition. Update then drives it each frame: expiry, pausing while
 * another motion system controls it, taunting nearby enemies, picking a target, moving, and timing
 * attacks so that damage lands partway through the animation. The guardian waits for its animation
 * driver to become ready, and only then resolves its clips and starts its lifetime. A static set
 * tracks live summons, and both Retire and OnDestroy remove from it.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Moba.R76;
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    public sealed class BradazaHeroSummonR31 : MonoBehaviour, IBradazaCharacterFactionR29, IBradazaOverheadHealthBarR767
    {
        /// <summary>
        /// Holds the live summons, read through Count; it is cleared on subsystem registration so
        /// that a new play session starts empty even when static state persists.
        /// </summary>
        static readonly HashSet<BradazaHeroSummonR31> live=new HashSet<BradazaHeroSummonR31>();
        BradazaHeroPlayerR31 owner; Combatant actor,target; CharacterController controller;
        /// <summary>
        /// expires, tauntEnd, nextAttack, hitAt, walkStarted and bankWaitUntil are absolute
        /// Time.time values; vertical is the controller's current vertical speed.
        /// </summary>
        BradazaCharacterAnimationsR27 animationDriver; ActorStats stats; float expires,nextAttack,hitAt,vertical,tauntEnd,walkStarted,guardianLife,bankWaitUntil; bool pending,guardian,retired,throwing,guardianClipsReady;
        AnimationClip farThrow,closeThrow,treeWalk; GameObject activeRock;
        /// <summary>
        /// Used only after a rock lands: the victim must still be within this distance of the
        /// summon for the hit to count, a little beyond the 12-unit throw reach.
        /// </summary>
        const float effectiveThrowRange=12.75f;
        public static int Count{get{return live.Count;}}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics(){live.Clear();}
        /// <summary>
        /// Without an owner the summon reports team 1.
        /// </summary>
        public int Team{get{return owner!=null?owner.Actor.CharacterTeamR29:1;}}
        public Combatant OwnerR768{get{return owner!=null?owner.Actor:null;}}
        /// <summary>
        /// Reports a custom health bar only while the owner is in the local practice set.
        /// </summary>
        public bool HasCustomOverheadHealthBar{get{return BradazaLocalPracticeR765.Contains(OwnerR768);}}
        public static BradazaHeroSummonR31 Create(BradazaHeroPlayerR31 source,GameObject npc,Vector3 p,float life,float hp,float damage,float interval,bool tree)
        {
            // The root is inactive while components are added, so their Awake and OnEnable run
            // only at SetActive(true) below, after owner, actor and the other fields are set. npc
            // must have a BradazaCharacterAnimationsR27 in its children, and a clone of that
            // object becomes this summon's visual.
            BradazaCharacterAnimationsR27 sourceDriver=npc.GetComponentInChildren<BradazaCharacterAnimationsR27>(true); GameObject root=new GameObject(tree ? "Orman Koruyucusu" : "Ruh Askeri"); root.SetActive(false); root.transform.position=p+Vector3.up*.06f;
            // bankWaitUntil gives the guardian at least 20 seconds, or its whole life if that is
            // longer, for its animation driver to become ready.
            CharacterController controller=root.AddComponent<CharacterController>(); Combatant actor=root.AddComponent<Combatant>(); BradazaHeroSummonR31 summon=root.AddComponent<BradazaHeroSummonR31>(); summon.owner=source; summon.actor=actor; summon.controller=controller; summon.guardian=tree; summon.guardianLife=life; summon.bankWaitUntil=Time.time+Mathf.Max(20f,life);
            GameObject visual=Instantiate(sourceDriver.gameObject,root.transform); visual.transform.localPosition=sourceDriver.transform.localPosition; summon.animationDriver=visual.GetComponent<BradazaCharacterAnimationsR27>();
            // The step offset is capped at 0.35 and at a fifth of the height, e.g. a height of 1.5
            // gives 0.3.
            BradazaCharacterDefinitionR27 definition=sourceDriver.Definition; controller.height=definition.controllerHeight; controller.radius=definition.controllerRadius; controller.center=Vector3.up*definition.controllerCenterY; controller.stepOffset=Mathf.Min(.35f,controller.height*.2f);
            Transform anchor=new GameObject("AimPoint").transform; anchor.SetParent(root.transform,false); anchor.localPosition=Vector3.up*definition.aimHeight;
            // The tree has a fixed range of 12; the soldier uses the definition's attack range,
            // but at least 2. A base speed of 4 gives the tree min(1.65, 2) = 1.65 and the soldier
            // 3.2.
            float range=tree ? 12f : Mathf.Max(2f,definition.attackRange); float moveSpeed=tree ? Mathf.Min(1.65f,source.Actor.BaseMoveSpeed/2f) : source.Actor.BaseMoveSpeed*.8f;
            // Summon speed follows the source player's base movement speed, halved for the tree.
            summon.stats=ActorStats.CreateRuntime(tree?"Orman Koruyucusu":"Ruh Askeri",hp,damage,moveSpeed,range,interval);
            // The summon's own CharacterController is its only collider.
            actor.Configure(summon.stats,anchor,visual,new Collider[]{controller},-1f,0f); BradazaMobaSourceBalanceR76212.RegisterSummon(source.Actor,actor,tree); if(BradazaLocalPracticeR765.Contains(source.Actor))root.AddComponent<BradazaLocalPracticeR765>();
            // tauntEnd starts two seconds out; for the guardian both expires and tauntEnd are
            // reset once its clips are resolved.
            summon.expires=Time.time+life; summon.tauntEnd=Time.time+2.0f; root.SetActive(true); live.Add(summon); return summon;
        }
        static AnimationClip SourceClip(BradazaCharacterAnimationsR27 driver,string prefix)
        {
            // Returns the first clip whose name starts with the prefix, ignoring case, or null
            // when the driver or its clip list is missing.
            return driver?.Clips==null?null:System.Array.Find(driver.Clips,c=>c!=null&&c.name.StartsWith(prefix,System.StringComparison.OrdinalIgnoreCase));
        }
        void Update()
        {
            // Death of the owner or of the summon itself retires the summon at once.
            if(retired)return; if(owner==null||!owner.Actor.IsAlive||!actor.IsAlive){Retire();return;}
            if (BradazaImpactMotionR76210.IsActive(actor))
            {
                // While an impact motion controls the actor, queued attacks are dropped but
                // lifetime still runs out: a guardian whose clips are not ready is checked against
                // bankWaitUntil, any other summon against expires.
                if (guardian && !guardianClipsReady ? Time.time >= bankWaitUntil : Time.time >= expires) { Retire(); return; }
                pending = false;
                throwing = false;
                vertical = 0f;
                return;
            }
            if(guardian&&!guardianClipsReady)
            {
                if(Time.time>=bankWaitUntil)
                {
                    // Retiring after bankWaitUntil keeps a guardian whose driver never becomes
                    // ready from standing idle.
                    Debug.LogWarning("[BRADAZA R40.5.1] K11 çağrısının animasyon bankası yüklenmedi; ağaç kaldırıldı.",this);
                    Retire();return;
                }
                // Until the driver is ready, the guardian only falls under gravity.
                if(animationDriver==null||!animationDriver.ReadyR314){Gravity();return;}
                farThrow=SourceClip(animationDriver,"RUTREEBERD_THRB_");
                closeThrow=SourceClip(animationDriver,"RUTREEBERD_THRC_");
                treeWalk=SourceClip(animationDriver,"RUTREEBERD_WLKA_");
                // Lifetime and the two-second taunt are counted from the moment the clips are
                // ready, not from creation.
                expires=Time.time+guardianLife; tauntEnd=Time.time+2f; guardianClipsReady=true;
            }
            if(Time.time>=expires){Retire();return;}
            if (BradazaEntFireMotionR76213.Controls(actor))
            {
                // Another system drives the actor here, so the summon drops its target and any
                // queued hit.
                pending=false;throwing=false;target=null;vertical=0f;return;
            }
            if(guardian&&Time.time<tauntEnd)
            {
                // Ordinary enemies within 5 units have their NPC controller, if any, given the
                // guardian as a forced target for the rest of the taunt, at least 0.1 seconds;
                // this repeats every frame of the taunt.
                foreach(Combatant c in BradazaHeroWorldR31.Actors)
                    if(BradazaHeroWorldR31.Ordinary(c)&&BradazaHeroWorldR31.Enemy(actor,c)&&BradazaHeroWorldR31.Distance(transform.position,c.transform.position)<=5f)
                    {
                        BradazaCharacterNpcR27 ai=c.GetComponent<BradazaCharacterNpcR27>();
                        ai?.ForceTargetR31(actor, Mathf.Max(.1f, tauntEnd - Time.time));
                    }
            }
            // A summon that cannot act cancels a queued hit but still falls.
            if(!actor.CanAct){pending=false;Gravity();return;}
            // The current target is kept unless it died, stopped being an enemy, became hidden or
            // unseen, or is more than 18 units from the owner, which leashes the summon to its
            // owner.
            if(target==null||!target.IsAlive||!BradazaHeroWorldR31.Enemy(actor,target)||target.IsHiddenR29||!BradazaVisionRulesR762.CanSeeActor(target, actor)||BradazaHeroWorldR31.Distance(owner.transform.position,target.transform.position)>18f)
            {
                target=null;
                // The new target is the nearest visible enemy within 12 units of the summon that
                // is in line of sight; if none is found, target stays null.
                float distance=12f;
                foreach(Combatant c in BradazaHeroWorldR31.Actors)
                {
                    if (!BradazaHeroWorldR31.Enemy(actor, c) || c.IsHiddenR29 || !BradazaVisionRulesR762.CanSeeActor(c, actor)) continue;
                    float d=BradazaHeroWorldR31.Distance(transform.position,c.transform.position); if(d<distance&&BradazaHeroWorldR31.LineOfSight(actor,c)){distance=d;target=c;}
                }
            }
            // A guardian with a far throw clip fights at 12 units; otherwise reach is capped at
            // 2.5, which is also where a guardian ends up after a failed throw clears farThrow.
            float attackRange=guardian && farThrow != null ? 12f : Mathf.Min(actor.AttackRange,2.5f);
            if(pending&&Time.time>=hitAt)
            {
                // The queued hit lands only if the target is still an enemy, within reach plus
                // 0.25 and in sight; otherwise the attack is wasted.
                pending=false;Combatant finalTarget=target; if(finalTarget!=null&&BradazaHeroWorldR31.Enemy(actor,finalTarget)&&BradazaHeroWorldR31.Distance(transform.position,finalTarget.transform.position)<=attackRange+.25f&&BradazaHeroWorldR31.LineOfSight(actor,finalTarget))
                {
                    // A throw launches a rock that deals damage on landing; a melee swing deals
                    // physical damage now.
                    if(throwing) StartCoroutine(RockFlight(finalTarget));
                    else Hit(finalTarget,BradazaDamageKind.Physical,SourceAttackR76212(false),actor.AttackDamage);
                }
                throwing=false;
            }
            // With no target the summon heads back to its owner and stops at 2.5 units.
            Vector3 direction=(target!=null?target.transform.position:owner.transform.position)-transform.position;float distanceToGoal=target!=null?attackRange:2.5f;direction.y=0f;
            if(direction.sqrMagnitude>.02f)transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(direction),Time.deltaTime*9f);
            // It does not move while a hit is queued, so the swing is not carried along.
            if(direction.magnitude>distanceToGoal&&!pending)
            {
                // The soldier moves only once its driver is ready, and the guardian only when
                // WalkTree can play its walk clip.
                bool moving=guardian ? WalkTree() : animationDriver.ReadyR314;
                if(!guardian&&moving)animationDriver.Run();
                if(moving)controller.Move(direction.normalized*actor.MoveSpeed*Time.deltaTime);
            }
            else if(target!=null&&Time.time>=nextAttack&&BradazaHeroWorldR31.LineOfSight(actor,target))
            {
                // The guardian throws when farther than 2.75, using the close throw under 4 units
                // when it has one: at 3.5 units it uses the close clip, at 6 the far one.
                float distance=BradazaHeroWorldR31.Distance(transform.position,target.transform.position);throwing=guardian&&farThrow!=null&&distance>2.75f;
                AnimationClip clip=throwing?(distance<4f&&closeThrow!=null?closeThrow:farThrow):null;
                bool started=throwing?animationDriver.TryPlayR314(clip.name,clip.length,true):animationDriver.TryPlayR314(animationDriver.Definition.attackClipA,actor.AttackInterval,true);
                // A failed throw clip clears farThrow, and it is never resolved again, so the
                // guardian stops throwing for the rest of its life.
                if(!started) { if(throwing)farThrow=null; throwing=false; }
                else
                {
                    // Damage is queued at 68% of a throw clip or at 35% of the attack interval,
                    // e.g. 0.525 s into a 1.5 s interval; a throw also waits its clip length plus
                    // 0.2 s before the next attack.
                    nextAttack=Time.time+Mathf.Max(actor.AttackInterval,throwing?clip.length+.2f:0f);hitAt=Time.time+(throwing?clip.length*.68f:actor.AttackInterval*.35f);pending=true;
                }
            }
            else if(!pending&&Time.time>=nextAttack)animationDriver.Idle();Gravity();
        }
        bool WalkTree()
        {
            // Returns false when there is no walk clip or the driver is not ready, which keeps the
            // guardian in place.
            if(treeWalk==null||!animationDriver.ReadyR314)return false;
            // Never interrupt a long clip every frame; replay only the declared short gait cycle when it ends.
            bool restart=animationDriver.CurrentClip!=treeWalk.name||(!treeWalk.isLooping&&Time.time-walkStarted>=Mathf.Max(.3f,treeWalk.length*.96f));
            // The walk restarts when another clip is playing or, for a non-looping walk, after 96%
            // of its length but at least 0.3 s, e.g. every 0.96 s for a one-second clip.
            if(!animationDriver.TryPlayR314(treeWalk.name,0f,restart))return false;
            if(restart)walkStarted=Time.time;return true;
        }
        BradazaSourceAttackR76212 SourceAttackR76212(bool rock)
        {
            // The damage kind and attack name depend on whether this is the guardian and, for the
            // guardian, whether the hit comes from a rock.
            return new BradazaSourceAttackR76212(guardian ? BradazaSourceDamageKindR76212.RuhCagriOrmanDovusu : BradazaSourceDamageKindR76212.KnightMelee, guardian?(rock?"RohanTreeBeardRockFromThinAirWarhead":"RohanTreeBeardPunch"):"OathbreakerSword", actor, BradazaSourceDamageKindR76212.None, 0f);
        }
        void Hit(Combatant victim,BradazaDamageKind kind,BradazaSourceAttackR76212 sourceAttack,float damage)
        {
            // Health is read before and after so that only the damage actually taken is credited;
            // e.g. 100 to 70 reports 30, and a rise never reports a negative amount.
            if(victim==null||!BradazaHeroWorldR31.Enemy(actor,victim))return;float before=victim.CurrentHealth;
            // Damage is attributed to the owner's object rather than to the summon.
            victim.ApplyDamage(new DamageInfo(owner.gameObject,damage,victim.AimPoint,kind,sourceAttack));
            owner.SummonHit(Mathf.Max(0f,before-victim.CurrentHealth));
        }
        IEnumerator RockFlight(Combatant victim)
        {
            // Damage is fixed when the rock leaves, so later stat changes do not affect it.
            BradazaSourceAttackR76212 sourceAttack=SourceAttackR76212(true); float damage=actor.AttackDamage;
            Transform skeleton=actor.VisualRoot!=null?actor.VisualRoot.transform:transform;
            // The launch point is the "Firepoint" bone, then "ROCK", else the actor's aim point.
            Transform start=FindBone(skeleton,"Firepoint"); if(start==null)start=FindBone(skeleton,"ROCK");
            Vector3 origin=start!=null?start.position:actor.AimPoint; activeRock=BradazaHeroRockR405.Create(origin); if(activeRock==null)yield break; GameObject missile=activeRock;
            // Flight time is the distance over 16, clamped to 0.3 to 1 s: 8 units take 0.5 s, 2
            // units 0.3 s and 20 units 1 s.
            float distance=Vector3.Distance(origin,victim.AimPoint),travel=Mathf.Clamp(distance/16f,.3f,1f),elapsed=0f;
            while(elapsed<travel)
            {
                // If the summon retires or either side dies mid-flight, the rock is removed and no
                // damage is dealt.
                if(retired||owner==null||!actor.IsAlive||victim==null||!victim.IsAlive){GameObject.Destroy(missile);activeRock=null;yield break;}
                float t=Mathf.Clamp01(elapsed/travel);
                // The rock follows the victim's current aim point on a sine arc that peaks
                // mid-flight at 0.14 times the distance, at most 1.4; a throw over 8 units peaks
                // at 1.12.
                Vector3 impact=victim.AimPoint;missile.transform.position=Vector3.Lerp(origin,impact,t)+Vector3.up*(Mathf.Sin(t*Mathf.PI)*Mathf.Min(1.4f,distance*.14f));
                missile.transform.Rotate(Vector3.right,Time.deltaTime*320f,Space.Self);
                elapsed+=Time.deltaTime;yield return null;
            }
            Destroy(missile);activeRock=null;
            // On landing the victim must still be an enemy, within effectiveThrowRange of the
            // summon and in sight; otherwise the rock just vanishes.
            if(retired||victim==null||!victim.IsAlive||!BradazaHeroWorldR31.Enemy(actor,victim)||BradazaHeroWorldR31.Distance(transform.position,victim.transform.position)>effectiveThrowRange||!BradazaHeroWorldR31.LineOfSight(actor,victim))yield break;
            BradazaHeroFxR31.Ring(victim.transform.position,.55f,new Color(.7f,.6f,.44f),.25f);
            Hit(victim,BradazaDamageKind.Magical,sourceAttack,damage);
        }
        static Transform FindBone(Transform root,string name)
        {
            // The search includes inactive children and the root itself; the first
            // case-insensitive name match in traversal order wins.
            foreach(Transform t in root.GetComponentsInChildren<Transform>(true))
                if(string.Equals(t.name,name,System.StringComparison.OrdinalIgnoreCase))return t;
            return null;
        }
        void Gravity()
        {
            if(!controller.enabled)return;
            // A grounded controller is pushed down at 2 units per second to stay grounded; in the
            // air the fall speed grows by 28 units per second squared.
            vertical=controller.isGrounded?-2f:vertical-28f*Time.deltaTime;controller.Move(Vector3.up*vertical*Time.deltaTime);
        }
        public void Retire()
        {
            // Repeat calls do nothing. The object is deactivated because Destroy takes effect only
            // at the end of the frame, so nothing else on it runs in between.
            if(retired)return;retired=true;live.Remove(this);if(activeRock!=null)Destroy(activeRock);gameObject.SetActive(false);Destroy(gameObject);
        }
        void OnDestroy()
        {
            // Repeats Retire's cleanup for destruction by other paths, and frees the runtime stats
            // made in Create.
            live.Remove(this); if(activeRock!=null)Destroy(activeRock); if(stats!=null)Destroy(stats);
        }
    }
    /// <summary>
    /// Multiplies the base color of every material slot under this object by tint, once at Start;
    /// later changes to tint are not applied.
    /// </summary>
    public sealed class BradazaHeroTintR31 : MonoBehaviour { public Color tint=Color.white;
        // Tints are applied per renderer through property blocks; model materials remain shared and untouched.
        void Start()
        {
            MaterialPropertyBlock block=new MaterialPropertyBlock();
            foreach(Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials=renderer.sharedMaterials;
                for(int i=0;i<materials.Length;i++)
                {
                    Material material=materials[i];if(material==null)continue;
                    // Materials with _BaseColor use it, otherwise _Color; slots with neither are
                    // skipped.
                    string property=material.HasProperty("_BaseColor")?"_BaseColor":(material.HasProperty("_Color")?"_Color":null);
                    if(property==null)continue;
                    // The block is cleared after each slot so that one slot's color does not carry
                    // into the next.
                    renderer.GetPropertyBlock(block,i);block.SetColor(property,material.GetColor(property)*tint);renderer.SetPropertyBlock(block,i);block.Clear();
                }
            }
        } }
}
