/*
 * Drives a hero whose card maps to a native dragon visual. NativeBindR7620 attaches the visual,
 * flight body and ground marker, and NativeTickR7620 keeps the idle or fly loop playing. Basic
 * attacks and skill casts run as coroutines keyed by an incremented dragonAttackTokenR33, which
 * their waits and cleanup check before continuing or recovering. Shots, channel fields and area
 * pulses deal damage whose element-specific side effects come from nativeElementR7620. A separate
 * meteor path drops a projectile, bursts and leaves a burning field. Every spawned effect is
 * recorded in ownedFx.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Audio.R76228;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37
    {
        float dragonBasicRateR7617 = 1f;
        Renderer[] rangerArrows = System.Array.Empty<Renderer>();
        /// <summary>
        /// ready holds one absolute expiry time per skill slot 0 to 4; NativeCastR7620 writes
        /// Time.time plus the skill cooldown into it.
        /// </summary>
        readonly Dictionary<string,float[]> cooldowns = new Dictionary<string,float[]>(); float[] ready = new float[5];
        readonly Dictionary<string,Coroutine> dots = new Dictionary<string,Coroutine>();
        readonly Dictionary<BradazaCharacterEffectsR29,HashSet<string>> effects = new Dictionary<BradazaCharacterEffectsR29,HashSet<string>>();
        /// <summary>
        /// ownedFx keeps spawned effect objects; NativeOwnR7620 prunes destroyed entries on each
        /// add.
        /// </summary>
        readonly List<BradazaHeroSummonR31> summons = new List<BradazaHeroSummonR31>(); readonly List<GameObject> ownedFx = new List<GameObject>();
        int targetSlot = -1, blockedFrame = -1;
        readonly Dictionary<Renderer,bool> shelobTunnelRenderersR76231 = new Dictionary<Renderer,bool>();
        readonly Collider[] shelobTrampleHitsR76231 = new Collider[32];
        readonly HashSet<int> shelobTrampleSeenR76231 = new HashSet<int>();
        readonly Dictionary<string,SourceCooldownStateR76212> sourceCooldownsR76212 = new Dictionary<string,SourceCooldownStateR76212>();

        sealed class WizardCastStateR76211 { public BradazaHeroCardR31 card; public HeroSkillR31 skill; public BradazaWizardSourceFxR76211 fx; public int generation, slot; public float began, clipSeconds, radius, factor; public bool interrupted, completed; public bool sourceBalance; public BradazaSourceAttackR76212 sourceAttack; }
        sealed class SourceCooldownStateR76212 { public object owner; public float[] ready, original, applied; }

        /// <summary>
        /// Drops a meteor onto point, then applies impact, fire, a burst and a lingering scorch,
        /// provided the cast token is still valid when the meteor lands.
        /// </summary>
        IEnumerator NativeVolcanicFallR76206(Vector3 point,HeroSkillR31 skill,int token,float snapshot,BradazaSourceAttackR76212 sourceAttack)
        {
            // The meteor starts 30 units above the target and 5 units along the hero's facing, so
            // it falls at a slant toward point.
            Vector3 from=point+Vector3.up*30f+transform.forward*5f; var meteor=BradazaDragonElementsFxR76206.Projectile(from,false,3.2f,2f); NativeOwnR7620(meteor); float elapsed=0;
            // The fall always takes 0.95 s: elapsed is clamped so the final frame lands exactly at
            // point. The loop exits early if the meteor is destroyed or the token stops allowing
            // casts.
            try { while(elapsed<.95f && meteor && DragonCanCastR37(token)){elapsed=Mathf.Min(.95f,elapsed+Time.deltaTime);meteor.transform.position=Vector3.Lerp(from,point,elapsed/.95f);meteor.transform.Rotate(60f*Time.deltaTime,95f*Time.deltaTime,0f,Space.Self);yield return null;}
            // An aborted fall spawns no impact, burst or scorch; the finally block still destroys
            // the meteor.
            if(!DragonCanCastR37(token)||!meteor)yield break; NativeOwnR7620(BradazaDragonElementsFxR76206.Impact(point,false,skill.radius));
            Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteExistingField(point,Mathf.Max(1.5f,skill.radius),WizardWordImpactR76211,"Varkhor.VolcanicFall");
            // Airborne actors inside the radius get only an extra impact effect here. The scorch
            // that follows damages grounded actors only.
            NativeBurstR76206(point,skill,skill.factor,snapshot,0f,0f,true,false,3.5f,1.2f,.75f,null,sourceAttack); foreach(var c in BradazaHeroWorldR31.Actors) if(NativeInAreaR76206(c,point,skill.radius) && (c.GetComponent<BradazaAirBodyR37>()?.ActiveR37??false)) NativeOwnR7620(BradazaDragonElementsFxR76206.Impact(c.AimPoint,false,1.5f)); StartCoroutine(NativeScorchR76206(Card,point,skill,snapshot,sourceAttack));}
            finally{if(meteor)Destroy(meteor);}
        }
        /// <summary>
        /// Burns the area for 8 ticks spaced 0.5 s, so 4 s in all. Each tick hits grounded actors
        /// at 0.25 times the factor, which comes to 2.0 times over the full duration. It stops once
        /// the hero is inactive, its card differs from owner, or its actor is missing or dead.
        /// </summary>
        IEnumerator NativeScorchR76206(BradazaHeroCardR31 owner,Vector3 point,HeroSkillR31 skill,float snapshot,BradazaSourceAttackR76212 sourceAttack)
        {
            var field=BradazaDragonElementsFxR76206.Burn(point,skill.radius,WizardWordImpactR76211); NativeOwnR7620(field); try{for(int tick=0;tick<8;tick++){yield return new WaitForSeconds(.5f);if(!ActiveR31||Card!=owner||Actor==null||!Actor.IsAlive)yield break;foreach(var c in BradazaHeroWorldR31.Actors)if(NativeInAreaR76206(c,point,skill.radius)&&!(c.GetComponent<BradazaAirBodyR37>()?.ActiveR37??false))NativeHitR76206(c,skill,.25f,snapshot,0,0,false,null,null,3f,.9f,.65f,null,sourceAttack);}}
            finally{if(field)Destroy(field);}
        }

        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed visual component counts as not ready.
        /// </summary>
        bool NativeDragonR7620=>nativeDragonR7620&&nativeDragonR7620.Ready;
        /// <summary>
        /// Returns 0 when the dragon visual is not ready.
        /// </summary>
        public float NativeBasicIntervalR7620=>NativeDragonR7620?BradazaNativeDragonRulesR7620.BasicInterval(Actor.AttackInterval,Actor.MatchAttackRateR7617):0f;
        bool VenomDragonR7620=>Card!=null&&Card.id=="VENOM_DRAGON";
        /// <summary>
        /// Red maps to physical, Blue to ice, and every other element to magic.
        /// </summary>
        BradazaDamageKind NativeKindR7620=>nativeElementR7620=="Red"?BradazaDamageKind.PhysicalR7617:nativeElementR7620=="Blue"?BradazaDamageKind.IceR7617:BradazaDamageKind.Magic;
        bool NativeBindR7620()
        {
            // Returns false before touching any state when the card or actor is missing, the card
            // id yields no variant, or the visual root is not native.
            if(Card==null||Actor==null)return false; var variant=BradazaDragonAppearanceR7620.Variant(Card.id); if(variant==null||!BradazaDragonAppearanceR7620.IsNativeVisual(Actor.VisualRoot))return false;
            // Reuses an existing visual component and adds one only if none exists. The same
            // find-or-add pattern is used below for the air body and ground marker.
            nativeElementR7620=variant; nativeDragonR7620=Actor.VisualRoot.GetComponent<BradazaNativeDragonVisualR7620>(); if(!nativeDragonR7620)nativeDragonR7620=Actor.VisualRoot.AddComponent<BradazaNativeDragonVisualR7620>();
            if(!nativeDragonR7620.Bind(transform,nativeElementR7620,Actor))return false;
            // Jaw and head both point at the visual's mouth, and the rest offset is fixed at 11
            // units up.
            dragonModelR33=Actor.VisualRoot.transform;dragonJawR33=dragonHeadR33=nativeDragonR7620.Mouth;dragonChestR33=nativeDragonR7620.Chest;dragonRestLocalR33=Vector3.up*11f;
            dragonRequestedStateR38=null; dragonAirR37=GetComponent<BradazaAirBodyR37>(); if(!dragonAirR37)dragonAirR37=gameObject.AddComponent<BradazaAirBodyR37>(); var mouth=Actor.VisualRoot.transform.Find("AimPoint");
            nativeDragonR7620.BindFlightBody(dragonAirR37,mouth); dragonMarkerR38=GetComponent<BradazaDragonGroundMarkerR38>(); if(!dragonMarkerR38)dragonMarkerR38=gameObject.AddComponent<BradazaDragonGroundMarkerR38>(); dragonMarkerR38.BindR38(Actor); return true;
        }
        void NativeTickR7620()
        {
            // A dragon in an active impact motion still counts as controlled unless it is frozen
            // or stunned.
            bool controlled=Actor.CanAct||(BradazaImpactMotionR76210.IsActive(Actor)&&!Actor.IsFrozen&&!Actor.IsStunned);nativeDragonR7620.SetCanAct(controlled);
            // The looping fly or hover clip is requested only while no attack or cast has marked
            // the dragon busy.
            if(!dragonBusyR33&&Actor.CanAct)nativeDragonR7620.Play(MovingR768?"Dragon_NormalFly":"Dragon_Hover",true,.18f,1);
        }
        void NativeOwnR7620(GameObject fx){if(fx){ownedFx.RemoveAll(item=>item==null);ownedFx.Add(fx);}}
        /// <summary>
        /// Clears the casting and busy flags, resumes the movement loop if the dragon is alive, and
        /// lets the abilities UI refresh.
        /// </summary>
        void NativeRecoverR7620(){casting=dragonBusyR33=false;if(NativeDragonR7620&&Actor&&Actor.IsAlive)nativeDragonR7620.Play(MovingR768?"Dragon_NormalFly":"Dragon_Hover",true,.18f,1);abilities?.NotifyR31();}
        bool NativeBasicR7620(Combatant target)
        {
            // Returns false without side effects when paused, primary attacks are blocked, the
            // dragon is busy, the actor cannot act, the attack timer has not elapsed, or the
            // target is invalid, out of range or unhittable from the air.
            if(Paused||BlocksPrimaryR31||dragonBusyR33||!Actor.CanAct||Time.time<nextAttack||!ValidEnemy(target,BasicRangeR31)||!BradazaAirRulesR37.CanHit(Actor,target,true))return false;
            // nextAttack is set before the shot starts, so the cooldown holds even if the shot is
            // later cancelled.
            float interval=NativeBasicIntervalR7620;nextAttack=Time.time+interval;Actor.RegisterCombatActivityR60(target); BreakStealth();Face(target.transform.position);BradazaAudioR76228.HeroBasic(this);StartCoroutine(NativeBasicShotR7620(target,++dragonAttackTokenR33,interval));return true;
        }
        IEnumerator NativeBasicShotR7620(Combatant target,int token,float interval)
        {
            // Playback speed is clip length divided by interval, so the clip spans one attack. For
            // example, a 1.2 s clip with a 0.8 s interval plays at 1.5.
            var sourceAttack=SourceBasicAttackR76212();dragonBusyR33=true;motor?.CancelDestination();nativeDragonR7620.Play("Dragon_Cast8",false,.14f,nativeDragonR7620.Length("Dragon_Cast8")/interval);
            // The bolt launches 30% into the interval as its own coroutine, so it keeps flying
            // after this one ends. The remaining wait keeps the dragon busy until nextAttack.
            try{yield return NativeWaitR7620(interval*.3f,token,false);if(!DragonValidR33(token)||!Actor.CanAct||!ValidEnemy(target,BasicRangeR31))yield break;StartCoroutine(NativeProjectileR7620(target,1f,token,false,false,null,sourceAttack));float remaining=nextAttack-Time.time;if(remaining>0)yield return NativeWaitR7620(remaining,token,false);}
            finally{if(DragonValidR33(token))NativeRecoverR7620();}
        }
        /// <summary>
        /// Returns early when the token stops validating or the actor loses the required
        /// capability, so callers recheck state afterwards.
        /// </summary>
        IEnumerator NativeWaitR7620(float seconds,int token,bool ability=true)
        {float end=Time.time+seconds;while(Time.time<end&&DragonValidR33(token)&&(ability?Actor.CanUseAbilitiesR29:Actor.CanAct))yield return null;}
        IEnumerator NativeProjectileR7620(Combatant target,float factor,int token,bool poison,bool ability=true,System.Action<Combatant> onHit=null,BradazaSourceAttackR76212 sourceAttack=default)
        {
            if(!target)yield break; if(!target.IsAlive)yield break;var bolt=BradazaNativeDragonFxR7620.Bolt(nativeDragonR7620.Mouth.position,nativeElementR7620);NativeOwnR7620(bolt);BradazaAudioR76228.ProjectileLaunch(gameObject,"dragon",nativeDragonR7620.Mouth.position);
            // The bolt homes at 32 units/s for up to 2 s and resolves within 0.35 units. Basic
            // shots deal Normal damage; abilities use the element kind and, for Blue, a slow.
            // After the enemy and line-of-sight checks, poison and onHit apply only to a target
            // still alive. Arrival always ends the bolt, even when those checks fail and no damage
            // is dealt.
            float deadline=Time.time+2f; try{while(bolt&&(ability?DragonCanCastR37(token):NativeDragonR7620&&Actor.IsAlive)&&target&&target.IsAlive&&Time.time<deadline){Vector3 delta=target.AimPoint-bolt.transform.position;if(delta.sqrMagnitude>.001f)bolt.transform.rotation=Quaternion.LookRotation(delta);bolt.transform.position=Vector3.MoveTowards(bolt.transform.position,target.AimPoint,32f*Time.deltaTime);if(Vector3.Distance(bolt.transform.position,target.AimPoint)<=.35f){if(BradazaHeroWorldR31.Enemy(Actor,target)&&BradazaTargetingR3115.LineOfSight(Actor,target)){Deal(target,factor,ability?NativeKindR7620:BradazaDamageKind.Normal,-1f,false,sourceAttack);BradazaAudioR76228.ProjectileImpact(gameObject,"dragon",target.AimPoint);NativeOwnR7620(BradazaNativeDragonFxR7620.Impact(target.AimPoint,nativeElementR7620,1f));if(ability&&nativeElementR7620=="Blue")BradazaHeroWorldR31.Slow(target,.3f,2f);if(poison&&target.IsAlive)Dot(target,"venomR7620",.18f,4,BradazaDamageKind.Magic,sourceAttack);if(target.IsAlive)onHit?.Invoke(target);}yield break;}yield return null;}}
            finally{if(bolt)Destroy(bolt);}
        }
        IEnumerator NativeCastR7620(int slot,Combatant target,Vector3 point)
        {
            // Elemental dragons hand the whole cast to NativeElementCastR76206. Slot 3 does
            // nothing here.
            if(NativeElementalR76206){yield return NativeElementCastR76206(slot,target,point);yield break;} if(slot==3||!NativeDragonR7620)yield break;var skill=Card.skills[slot];int token=++dragonAttackTokenR33;var sourceAttack=SourceSkillAttackR76212(slot);
            // The cooldown starts when the cast begins, so a cast aborted during windup still
            // consumes it.
            BreakStealth();casting=dragonBusyR33=true;GetComponent<Bradaza.Player.PlayerCombatController>()?.CancelAttackOrderR3115();motor?.CancelDestination();if(target)Face(target.transform.position);else if(skill.target!=HeroTargetR31.Self)Face(point);ready[slot]=Time.time+skill.cooldown;abilities?.NotifyR31();GameObject channelField=null,channelStream=null;
            // Windup is a quarter of the clip, clamped to 0.25–0.65 s. For slot 4 the clip is
            // stretched over windup plus channel: a 2 s clip with a 0.5 s windup and a 1.5 s
            // channel plays at 1.0, and with Venom's 6 s channel at about 0.31.
            string state=slot==0?"Dragon_Cast8":slot==1?"Dragon_Fire":slot==2?"Dragon_Cast1":VenomDragonR7620?"Dragon_Cast2":"Dragon_Cast4";float full=nativeDragonR7620.Length(state);float windup=Mathf.Clamp(full*.25f,.25f,.65f);float playback=slot==4?full/(windup+(VenomDragonR7620?6f:1.5f)):1f;float animationEndsAt=Time.time+full/Mathf.Max(.05f,playback);nativeDragonR7620.Play(state,slot==1,.1f,playback);
            try{yield return NativeWaitR7620(windup,token);if(!DragonCanCastR37(token))yield break;
            // Slot 0 fires one bolt that poisons when the card is the venom dragon, then holds
            // until the animation ends.
            if(slot==0){if(!ValidEnemy(target,SkillRange(slot)))yield break;BradazaAudioR76228.SkillExecuted(this,slot);BradazaAudioR76228.HeroSkillCast(this,slot);yield return NativeProjectileR7620(target,skill.factor,token,VenomDragonR7620,true,null,sourceAttack);yield return NativeWaitR7620(Mathf.Max(0,animationEndsAt-Time.time),token);}
            else if(slot==2&&VenomDragonR7620){if(!ValidEnemy(target,SkillRange(slot)))yield break;BradazaAudioR76228.SkillExecuted(this,slot);BradazaAudioR76228.HeroSkillCast(this,slot);yield return NativeProjectileR7620(target,skill.factor,token,false,true,victim=>{using(BradazaStatusSourceR40.Use(skill.icon,skill.title,skill.id))victim.ApplyWeakness(.2f,4f);},sourceAttack);yield return NativeWaitR7620(Mathf.Max(0,animationEndsAt-Time.time),token);}
            else if(slot==2)
            {
                // The area is centred on the hero's position when the skill lands, not when it
                // started.
                var center=transform.position;
                BradazaAudioR76228.SkillExecuted(this,slot);BradazaAudioR76228.HeroSkillCast(this,slot);NativeOwnR7620(BradazaNativeDragonFxR7620.Impact(Actor.AimPoint,nativeElementR7620,skill.radius));NativeAreaR7620(center,skill.radius,skill.factor,slot,sourceAttack);yield return NativeWaitR7620(Mathf.Max(.3f,full-windup),token);
            }
            else
            {
                // Slots 1 and 4 channel at point, with 0.02 units of range tolerance. Slot 1
                // clamps duration to 0.8–5 s and adds a stream from the mouth. Pulses are spaced
                // evenly across the duration.
                if(BradazaHeroWorldR31.Distance(transform.position,point)>SkillRange(slot)+.02f)yield break; BradazaAudioR76228.SkillExecuted(this,slot);BradazaAudioR76228.HeroSkillCast(this,slot);float duration=slot==1?Mathf.Clamp(skill.duration,.8f,5f):(VenomDragonR7620?6f:1.5f);channelField=BradazaNativeDragonFxR7620.Field(point,nativeElementR7620,skill.radius,duration,slot==4);NativeOwnR7620(channelField);if(slot==1){channelStream=BradazaNativeDragonFxR7620.Stream(nativeDragonR7620.Mouth,point+Vector3.up*.4f,nativeElementR7620,duration,skill.radius);NativeOwnR7620(channelStream);}int ticks=BradazaNativeDragonRulesR7620.TickCount(duration);int pulse=0;float started=Time.time,interval=duration/ticks;
                // Pulse k fires once elapsed time reaches k times the interval, so the first lands
                // immediately. Frames that skip past several thresholds fire every missed pulse in
                // one frame.
                while(Time.time-started<duration&&DragonCanCastR37(token)){while(pulse<ticks&&Time.time-started>=pulse*interval&&DragonCanCastR37(token)){pulse++;NativeAreaR7620(point,skill.radius,BradazaNativeDragonRulesR7620.PerTick(skill.factor,ticks),slot,sourceAttack);}yield return null;}
                // Any pulses not yet fired run at once, so a cast that is still valid always
                // reaches the full tick count.
                while(pulse<ticks&&DragonCanCastR37(token)){pulse++;NativeAreaR7620(point,skill.radius,BradazaNativeDragonRulesR7620.PerTick(skill.factor,ticks),slot,sourceAttack);}
            }
            }
            finally{if(channelField)Destroy(channelField);if(channelStream)Destroy(channelStream);if(DragonValidR33(token))NativeRecoverR7620();}
        }
        void NativeAreaR7620(Vector3 center,float radius,float factor,int slot,BradazaSourceAttackR76212 sourceAttack)
        {
            // Stops the whole sweep if the hero dies mid-loop. Enemies count as inside using their
            // body radius. Blue slows and, on slot 2, roots; Black slows harder on slot 4; Red on
            // slot 2 pushes targets away from the center, scaled by damage dealt.
            foreach(var other in BradazaHeroWorldR31.Actors){if(Actor==null||!Actor.IsAlive)return;if(!BradazaHeroWorldR31.Enemy(Actor,other))continue;Vector3 offset=other.transform.position-center;float body=other.GetComponent<ICombatBodyRadius>()?.CombatBodyRadius??0;if(!BradazaNativeDragonRulesR7620.InColumn(offset.x,offset.z,body,radius))continue;float dealt=Deal(other,factor,NativeKindR7620,-1f,false,sourceAttack);if(nativeElementR7620=="Blue"){BradazaHeroWorldR31.Slow(other,.3f,2f);if(slot==2)BradazaHeroWorldR31.Root(other,1f);}if(nativeElementR7620=="Black")BradazaHeroWorldR31.Slow(other,slot==4?.3f:.2f,1f);if(nativeElementR7620=="Red"&&slot==2)ImpactR76210(other,center,dealt,3f,1.1f,.7f);}
        }
    }
}
