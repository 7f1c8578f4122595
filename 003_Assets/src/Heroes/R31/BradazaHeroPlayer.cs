/*
 * Drives a dragon-form hero inside the partial hero player class. It binds the dragon visual's
 * animator and named bones, and keeps the model at a smoothed cruise height above the ground. It
 * also runs the dragon's basic swoop, fireball and wing-blast sequences as coroutines. Each
 * coroutine carries a copy of dragonAttackTokenR33, and cleanup or a new basic attack increments
 * the field, so older sequences see a mismatched token, stop moving the model and skip their final
 * restore. When the hero uses a native dragon visual, the tick, basic-attack and death paths hand
 * off to the Native* methods instead.
 */
#pragma warning disable CS0618, CA1416, SYSLIB0011
using System.Collections;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using Bradaza.Characters.R27;
using Bradaza.Audio.R76228;
using Bradaza.EnvironmentFire.R77;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    [DefaultExecutionOrder(-90), RequireComponent(typeof(Combatant)), DisallowMultipleComponent]
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37 {
        /// <summary>
        /// The cruise-ready flag is set only after DragonConfigureCruiseR76209 passes every check.
        /// The diving flag stays true for the whole swoop so that the cruise update stops writing
        /// the model position.
        /// </summary>
        bool dragonCruiseReadyR76209,dragonDivingR76209;
        /// <summary>
        /// Height is the smoothed value actually applied. Target is the desired height, resampled
        /// at most every 0.2 s. SampleAt is the Time.time of the next resample.
        /// </summary>
        float dragonCruiseHeightR76209,dragonCruiseTargetR76209,dragonCruiseSampleAtR76209;
        Transform dragonCruiseAimR76209;
        /// <summary>
        /// Filled by FitReferenceSpan when the cruise is configured, and read again by
        /// DragonFlightObservationR76209 to measure the span.
        /// </summary>
        BradazaDragonFlightProfileR76209.ReferenceGeometry dragonReferenceGeometryR76209;
        const string DragonLordIdR33="DRAGON_LORD"; BradazaDragonLordVisualR33 dragonVisualR33; Animator dragonAnimatorR33; Transform dragonModelR33,dragonJawR33,dragonHeadR33,dragonChestR33,dragonLeftClawR37,dragonRightClawR37; BradazaAirBodyR37 dragonAirR37;
        /// <summary>
        /// Busy blocks new basics and locomotion state changes. Rest-local is the parent-space
        /// position the model returns to. The requested state remembers the last crossfade so the
        /// tick does not restart the same clip every frame.
        /// </summary>
        bool dragonBusyR33; Vector3 dragonRestLocalR33; int dragonAttackTokenR33; string dragonRequestedStateR38; BradazaDragonGroundMarkerR38 dragonMarkerR38;
        Bradaza.Combat.R40.BradazaAreaPreviewR40 areaR40; LineRenderer castRangeR61; Material castRangeFallbackMaterialR61; float nextCastRangeR61; const int CastRangeSegmentsR61=64;
        IBradazaHeroCommandSourceR768 commandSourceR768; BradazaSourceAttackR76212? iceSourceMoveNextR76212; BradazaSourceTimelineR76212 iceSourceTimelineOwnerR76212;
        HeroRosterController roster; AbilityController abilities; PlayerMotor motor; BradazaCharacterAnimationsR27 animationDriver; HumanoidAnimationDriver oldAnimation; bool oldAnimationEnabled;
        /// <summary>
        /// These fields are timestamps compared against Time.time, except the heat stacks declared
        /// on the next line.
        /// </summary>
        float channelUntil,bowPoseUntilR7615,basicPoseUntilR7616,busyUntil,nextAttack,nextAura,burnUntil,markUntil,ambushReady,heatUntil,healWindow,healedInWindow,solmirStealthUntilR77;
        int heatStacks; bool casting,sword,ambushArmed,targetValid,hasSurface,sourcePresentationR316;
        Combatant marked,dominated; GameObject targetRing,trapFx; Coroutine trapRoutine; Vector3 targetPoint;
        static System.Reflection.MethodInfo environmentalFireImpactR77; static bool environmentalFireResolvedR77;
        const string ShelobPoisonClipR76231="MUSHELOB_SPCA_656ed1d9",ShelobWebClipR76231="MUSHELOB_WEBA_caef21b2",ShelobWebRecoverClipR76231="MUSHELOB_WEBB_5255fb31",ShelobTunnelEnterClipR76231="MUSHELOB_TUNA_8e93241c",ShelobTunnelExitClipR76231="MUSHELOB_TUNB_ba28bccd",ShelobSummonClipR76231="MUSHELOB_ATKA_cef0fe53";
        BradazaShelobSourceR76231 shelobSourceR76231; Transform shelobScaledVisualR76231; Vector3 shelobOriginalScaleR76231; CharacterController shelobTunnelControllerR76231; bool shelobTunnelControllerWasEnabledR76231,shelobTunnelControllerCapturedR76231,shelobTunnelEffectAppliedR76231; Vector3 shelobTramplePositionR76231; float shelobTrampleSampleAtR76231;
        /// <summary>
        /// The lightning channel equals the beat count times the beat length: 11 × 0.5 s = 5.5 s.
        /// </summary>
        const float WizardLightningPreparationR76211=2.5f,WizardLightningBeatR76211=.5f; const int WizardLightningBeatsR76211=11; const float WizardLightningChannelR76211=5.5f,WizardIstariBeamR76211=2f,WizardIstariImpactR76211=2.2f,WizardWordImpactR76211=4.3f;
        WizardCastStateR76211 wizardCastStateR76211; int wizardCastGenerationR76211;
        object sourceSkillsOwnerR76212; BradazaHeroCardR31 sourceSkillsOriginalR76212,sourceSkillsRuntimeR76212; AbilityDefinition[] sourceSkillsOriginalDefinitionsR76212,sourceSkillsDefinitionsR76212; HeroDefinition sourceSkillsHeroR76212;
        /// <summary>
        /// Ice-dragon effects: a slow value of 0.3 lasting 2 s, and a freeze lasting 2 s.
        /// </summary>
        const float IceDragonSlowR754=.3f,IceDragonSlowSecondsR754=2f,IceDragonFreezeSecondsR755=2f;
        BradazaNativeDragonVisualR7620 nativeDragonR7620; string nativeElementR7620;
        /// <summary>
        /// True for a dragon hero when the native visual is in use or the non-native cruise
        /// finished configuring.
        /// </summary>
        public bool OwnsDragonCruiseR76209 => IsDragonLordR33 && (NativeDragonR7620 || dragonCruiseReadyR76209);
        /// <summary>
        /// Clears the ready flag first, so any missing piece leaves the cruise disabled. A missing
        /// chest bone or a failed mesh fit is logged and aborts the setup. The height and target
        /// are seeded with the same desired value so smoothing starts without a jump, and one
        /// cruise step runs immediately.
        /// </summary>
        void DragonConfigureCruiseR76209(){
            dragonCruiseReadyR76209=false;
            if(Actor==null||Actor.VisualRoot==null||dragonModelR33==null)return;
            if(dragonChestR33==null){Debug.LogError("[BRADAZA R76.20.9] Ejderha uçuş referansı eksik: "+Card.id+" / B_CHEST",this);return;}
            if(!BradazaDragonFlightProfileR76209.FitReferenceSpan(dragonModelR33,ref dragonReferenceGeometryR76209)){Debug.LogError("[BRADAZA R76.20.9] Ejderhanın kaynak mesh boyutu ölçülemedi: "+Card.id,this);return;}
            dragonCruiseAimR76209=Actor.VisualRoot.transform.Find("AimPoint");
            dragonCruiseHeightR76209=dragonCruiseTargetR76209=BradazaDragonFlightProfileR76209.DesiredChestHeight(transform);
            dragonCruiseSampleAtR76209=Time.time+0.2f;
            dragonCruiseReadyR76209=true;
            DragonLateCruiseR76209();
        }
        /// <summary>
        /// Does nothing for native dragons, dead actors or an unconfigured cruise, so it can be
        /// called unconditionally every frame.
        /// </summary>
        void DragonLateCruiseR76209(){
            if(!dragonCruiseReadyR76209||NativeDragonR7620||!IsDragonLordR33||Actor==null||!Actor.IsAlive||dragonModelR33==null)return;
            // Throttles the ground-height query to five samples per second, while the smoothing
            // below still runs every frame.
            if(Time.time>=dragonCruiseSampleAtR76209){
                dragonCruiseSampleAtR76209=Time.time+0.2f;
                dragonCruiseTargetR76209=BradazaDragonFlightProfileR76209.DesiredChestHeight(transform);
            }
            dragonCruiseHeightR76209=BradazaDragonFlightProfileR76209.SmoothHeight(dragonCruiseHeightR76209,dragonCruiseTargetR76209,Time.deltaTime);
            var root=BradazaDragonFlightProfileR76209.CruiseRoot(transform,dragonModelR33,dragonChestR33,dragonCruiseHeightR76209);
            // The rest position is recomputed in parent space every frame. As a result, the swoop
            // recovery and DragonRecoverImmediateR33 return the model to the current cruise
            // height, not the hover height set at bind time.
            dragonRestLocalR33=dragonModelR33.parent!=null?dragonModelR33.parent.InverseTransformPoint(root):root;
            // Preserve the one-shot lunge already in progress.
            if(!dragonDivingR76209)dragonModelR33.position=root;
            // Rebinds the air body each frame with the current cruise height, using the chest if
            // present and the model otherwise.
            if(dragonAirR37!=null && dragonCruiseAimR76209!=null) dragonAirR37.BindR37(dragonChestR33!=null?dragonChestR33:dragonModelR33,dragonCruiseAimR76209,dragonCruiseHeightR76209);
        }
        /// <summary>
        /// Returns null when the hero does not own a cruise. For native dragons, span and height
        /// come from the native visual rather than the measured geometry.
        /// </summary>
        public BradazaDragonFlightProfileR76209.Observation DragonFlightObservationR76209(){
            if (!OwnsDragonCruiseR76209||Actor==null||dragonModelR33==null) return null;
            return new BradazaDragonFlightProfileR76209.Observation {
                referenceSpanMetres=NativeDragonR7620?nativeDragonR7620.ReferenceSpanR76209:BradazaDragonFlightProfileR76209.MeasureReferenceSpan(dragonReferenceGeometryR76209),
                chestHeightMetres=(dragonChestR33!=null?dragonChestR33.position.y:Actor.AimPoint.y)-transform.position.y,
                cruiseHeightMetres=NativeDragonR7620?nativeDragonR7620.CruiseHeightR76209:dragonCruiseHeightR76209,
                diving=dragonDivingR76209
            };
        }
        /// <summary>
        /// A card counts as a dragon if its id matches either fixed id or has a dragon appearance
        /// variant.
        /// </summary>
        bool IsDragonLordR33=>Card!=null&&(Card.id==DragonLordIdR33 || Card.id=="ICE_DRAGON" || BradazaDragonAppearanceR7620.Variant(Card.id)!=null);
        /// <summary>
        /// Tries the native binding first. Otherwise it searches the visual hierarchy including
        /// inactive children and clears the requested state so the first play is not skipped.
        /// </summary>
        void DragonBindR33(){
            if(!IsDragonLordR33||Actor.VisualRoot==null)return;
            if(NativeBindR7620())return;
            dragonVisualR33=Actor.VisualRoot.GetComponentInChildren<BradazaDragonLordVisualR33>(true); if(dragonVisualR33==null)return;
            dragonAnimatorR33=dragonVisualR33.Animator;dragonModelR33=dragonVisualR33.ModelRoot;dragonVisualR33.ApplySizeR38();dragonRequestedStateR38=null;
            dragonJawR33=dragonVisualR33.FindBone("BAT_JAW");dragonHeadR33=dragonVisualR33.FindBone("BAT_HEAD");dragonChestR33=dragonVisualR33.FindBone("B_CHEST");dragonLeftClawR37=dragonVisualR33.FindBone("BAT_FLTOE");dragonRightClawR37=dragonVisualR33.FindBone("BAT_FRTOE");
            // Starts at the visual's hover height; DragonConfigureCruiseR76209 at the end of this
            // method replaces it once the cruise runs.
            dragonRestLocalR33=Vector3.up*dragonVisualR33.HoverHeight;dragonModelR33.localPosition=dragonRestLocalR33;dragonModelR33.localRotation=Quaternion.identity;
            // Root motion is disabled so clips cannot displace the model. AlwaysAnimate keeps the
            // animator updating when off-screen.
            if(dragonAnimatorR33!=null){dragonAnimatorR33.applyRootMotion=false;dragonAnimatorR33.cullingMode=AnimatorCullingMode.AlwaysAnimate;dragonAnimatorR33.speed=1;}
            // Reuses an existing air body component or adds one, then binds it to the chest or
            // model with the hover height.
            dragonAirR37=GetComponent<BradazaAirBodyR37>();if(dragonAirR37==null)dragonAirR37=gameObject.AddComponent<BradazaAirBodyR37>();dragonAirR37.BindR37(dragonChestR33!=null?dragonChestR33:dragonModelR33,Actor.VisualRoot.transform.Find("AimPoint"),dragonVisualR33.HoverHeight);
            dragonMarkerR38=GetComponent<BradazaDragonGroundMarkerR38>();if(dragonMarkerR38==null)dragonMarkerR38=gameObject.AddComponent<BradazaDragonGroundMarkerR38>();dragonMarkerR38.BindR38(Actor);
            // Cruise configuration runs last because it needs the model and chest bone found
            // above.
            DragonPlayR33("WUDROGOTH_FLYA",.05f);DragonConfigureCruiseR76209();
        }
        /// <summary>
        /// Incrementing the attack token invalidates any running swoop or skill coroutine. The
        /// model is put back at rest before its references are dropped.
        /// </summary>
        void DragonCleanupR33(){
            dragonCruiseReadyR76209=dragonDivingR76209=false;dragonCruiseAimR76209=null;
            if(nativeDragonR7620!=null)nativeDragonR7620.SetAirborne(false);
            nativeDragonR7620=null;dragonBasicRateR7617=1f;if(dragonAnimatorR33!=null)dragonAnimatorR33.speed=1f;dragonAttackTokenR33++;IceSourceCleanupR76212();dragonBusyR33=false;if(dragonAirR37!=null)dragonAirR37.ClearR37();if(dragonMarkerR38!=null)dragonMarkerR38.ClearR38();dragonRequestedStateR38=null;if(dragonModelR33!=null){dragonModelR33.localPosition=dragonRestLocalR33;dragonModelR33.localRotation=Quaternion.identity;}
            dragonVisualR33=null;dragonAnimatorR33=null;dragonModelR33=dragonJawR33=dragonHeadR33=dragonChestR33=null;dragonLeftClawR37=dragonRightClawR37=null;
        }
        /// <summary>
        /// The animator freezes (speed 0) when the actor cannot act, unless an impact motion is
        /// active and the actor is neither frozen nor stunned. During a swoop the speed follows
        /// dragonBasicRateR7617. Locomotion clips switch only when idle and only when the wanted
        /// state differs from the last request.
        /// </summary>
        void DragonTickR33() { if(NativeDragonR7620){NativeTickR7620();return;}if(!IsDragonLordR33||dragonAnimatorR33==null)return;bool active=Actor.CanAct||(BradazaImpactMotionR76210.IsActive(Actor)&&!Actor.IsFrozen&&!Actor.IsStunned);dragonAnimatorR33.speed=active?dragonBasicRateR7617:0;if(dragonBusyR33||!Actor.CanAct)return; string s=MovingR768?"WUDROGOTH_FLYB":"WUDROGOTH_FLYA";if(dragonRequestedStateR38!=s)DragonPlayR33(s,.16f);} 
        /// <summary>
        /// Native dragons run their own death. Otherwise the attack rate and busy flag are reset so
        /// the death clip plays at normal speed.
        /// </summary>
        void DragonDeathR33() { if(NativeDragonR7620){nativeDragonR7620.BeginDeath();return;}dragonBasicRateR7617=1f;dragonBusyR33=false;if(dragonAnimatorR33!=null)dragonAnimatorR33.speed=1f;DragonPlayR33("WUDROGOTH_DIEK",.06f); }
        void DragonRespawnR33() { DragonBindR33(); }
        void DragonHurtR33() { }
        /// <summary>
        /// Resolves a state name in three steps: first an exact state on layer 0, then the first
        /// clip whose name equals the state or starts with state plus "_" (case-insensitive), and
        /// finally the input unchanged.
        /// </summary>
        string DragonStateR33(string state){
            if(dragonAnimatorR33!=null && dragonAnimatorR33.HasState(0,Animator.StringToHash(state)))return state;
            var controller=dragonAnimatorR33!=null?dragonAnimatorR33.runtimeAnimatorController:null;
            if(controller!=null)foreach(var clip in controller.animationClips)if(clip!=null&&(clip.name.Equals(state,System.StringComparison.OrdinalIgnoreCase)||clip.name.StartsWith(state+"_",System.StringComparison.OrdinalIgnoreCase)))return clip.name;
            return state;
        }
        /// <summary>
        /// Uses the same name matching as DragonStateR33, but returns the clip length clamped to at
        /// least 0.1 s. The fallback is used when there is no controller or no match.
        /// </summary>
        float DragonClipSecondsR37(string state,float fallback){
            var controller=dragonAnimatorR33!=null?dragonAnimatorR33.runtimeAnimatorController:null;
            if(controller!=null)foreach(var clip in controller.animationClips)if(clip!=null&&(clip.name.Equals(state,System.StringComparison.OrdinalIgnoreCase)||clip.name.StartsWith(state+"_",System.StringComparison.OrdinalIgnoreCase)))return Mathf.Max(.1f,clip.length);
            return fallback;
        }
        /// <summary>
        /// Skips inactive animators entirely, so the requested state is recorded only when a
        /// crossfade is actually issued. Negative fades are clamped to 0.
        /// </summary>
        void DragonPlayR33(string state,float fade){if(dragonAnimatorR33!=null&&dragonAnimatorR33.isActiveAndEnabled&&dragonAnimatorR33.gameObject.activeInHierarchy){dragonRequestedStateR38=state;dragonAnimatorR33.CrossFadeInFixedTime(DragonStateR33(state),Mathf.Max(0,fade),0);}}
        /// <summary>
        /// A coroutine stays valid only while the hero is still a living dragon with a model and
        /// its token matches the current one.
        /// </summary>
        bool DragonValidR33(int token)=>IsDragonLordR33&&Actor!=null&&Actor.IsAlive&&dragonModelR33!=null&&token==dragonAttackTokenR33;
        bool DragonCanCastR37(int token)=>DragonValidR33(token)&&Actor.CanUseAbilitiesR29;
        /// <summary>
        /// Uses the midpoint of the two toe bones when both exist, otherwise the model origin.
        /// </summary>
        Vector3 DragonClawPointR37=>dragonLeftClawR37!=null&&dragonRightClawR37!=null?(dragonLeftClawR37.position+dragonRightClawR37.position)*.5f:dragonModelR33.position;
        /// <summary>
        /// The cooldown is max(AttackInterval, 1.15) divided by the attack rate. For example, an
        /// interval of 1.0 at rate 1.25 gives 1.15 / 1.25 = 0.92 s. The pre-increment of the token
        /// stops any earlier swoop still in flight.
        /// </summary>
        bool DragonTryBasicR33(Combatant target) {
            if(NativeDragonR7620)return NativeBasicR7620(target);
            if(!IsDragonLordR33||Paused||BlocksPrimaryR31||dragonBusyR33||!Actor.CanAct||dragonModelR33==null||Time.time<nextAttack||!ValidEnemy(target,BasicRangeR31))return false;
            float basicSeconds=Mathf.Max(Actor.AttackInterval,1.15f),rate=Actor.MatchAttackRateR7617;nextAttack=Time.time+basicSeconds/rate;
            Actor.RegisterCombatActivityR60(target);
            BreakStealth();Face(target.transform.position);BradazaAudioR76228.HeroBasic(this);
            StartCoroutine(DragonSwoopR33(target,++dragonAttackTokenR33));return true;
        }
        /// <summary>
        /// Runs in three phases: approach in 0.55 s/rate, a contact window that can deal one hit,
        /// and a 0.95 s/rate glide back to rest.
        /// </summary>
        IEnumerator DragonSwoopR33(Combatant target,int token){
            BradazaSourceAttackR76212 sourceAttack=SourceBasicAttackR76212();
            dragonDivingR76209=true;
            // Storing the rate in dragonBasicRateR7617 makes DragonTickR33 play the animator at
            // the same speed. The motor destination is cancelled so the hero does not walk during
            // the dive.
            dragonBusyR33=true;float attackRate=(dragonBasicRateR7617=Actor.MatchAttackRateR7617);if(motor!=null)motor.CancelDestination();
            try{
                Vector3 start=dragonModelR33.position;
                // Offsets the goal by the claw-to-model vector so the claws, not the model origin,
                // reach the target's aim point.
                Vector3 contact=target.AimPoint-(DragonClawPointR37-dragonModelR33.position);
                DragonPlayR33("WUDROGOTH_FLYA",.06f);yield return DragonMoveR33(start,contact,.55f/attackRate,token);if(!DragonValidR33(token))yield break;
                // length × rate gives back the unscaled clip length, so the window is 35% of it,
                // clamped to 0.25–0.5 s, then divided by rate. With a 1.2 s clip: 0.42 s at rate
                // 1, and 0.21 s at rate 2.
                DragonPlayR33("WUDROGOTH_ATKA",.04f);float length=DragonClipSecondsR37("WUDROGOTH_ATKA",1.2f)/attackRate,elapsed=0;float contactWindow=Mathf.Clamp(length*attackRate*.35f,.25f,.5f)/attackRate;
                while(elapsed<contactWindow&&DragonValidR33(token)&&Actor.CanAct){
                    elapsed+=Time.deltaTime;
                    // Abandons the chase if the target died, stopped being an enemy, or is more
                    // than 2 m beyond basic range.
                    if(target==null||!target.IsAlive||!BradazaHeroWorldR31.Enemy(Actor,target)||BradazaTargetingR3115.DistanceToBody(transform.position,target)>BasicRangeR31+2f)break;
                    Vector3 current=target.AimPoint-(DragonClawPointR37-dragonModelR33.position);
                    // Tracks the moving target at 9 m/s scaled by the attack rate.
                    dragonModelR33.position=Vector3.MoveTowards(dragonModelR33.position,current,9f*attackRate*Time.deltaTime);
                    // A hit may land only after 15% of the clip, with the claws within 1.5 m and
                    // line of sight. At most one hit is dealt, then the loop ends.
                    if(elapsed>=length*.15f&&Vector3.Distance(DragonClawPointR37,target.AimPoint)<=1.5f&&BradazaTargetingR3115.LineOfSight(Actor,target)){Deal(target,1,BradazaDamageKind.Melee,sourceAttack:sourceAttack);break;}
                    yield return null;
                }
                if(!DragonValidR33(token))yield break;
                // Eases back in local space with smoothstep. elapsed × rate / 0.95 equals elapsed
                // / recover, so t reaches 1 when the recovery ends.
                Vector3 from=dragonModelR33.localPosition;float recover=.95f/attackRate;elapsed=0;
                while(elapsed<recover&&DragonValidR33(token)){elapsed+=Time.deltaTime;float t=Mathf.Clamp01(elapsed*attackRate/.95f);t=t*t*(3-2*t);dragonModelR33.localPosition=Vector3.Lerp(from,dragonRestLocalR33,t);yield return null;}
            }finally{if(DragonValidR33(token)){DragonRecoverImmediateR33();nextAttack=Mathf.Max(nextAttack,Time.time+Mathf.Max(.9f,Actor.AttackInterval)/attackRate);}}
        }
        /// <summary>
        /// Smoothstep interpolation in world space. It stops early, leaving the model where it is,
        /// if the token goes stale or the actor cannot act.
        /// </summary>
        IEnumerator DragonMoveR33(Vector3 from,Vector3 to,float seconds,int token){float elapsed=0;while(elapsed<seconds&&DragonValidR33(token)&&Actor.CanAct){
                elapsed+=Time.deltaTime;float t=Mathf.Clamp01(elapsed/seconds);t=t*t*(3-2*t);dragonModelR33.position=Vector3.Lerp(from,to,t);yield return null;}}
        /// <summary>
        /// Resets the dive flag, rate, position and busy state, then resumes the locomotion clip
        /// that matches current movement.
        /// </summary>
        void DragonRecoverImmediateR33(){dragonDivingR76209=false;dragonBasicRateR7617=1f;if(dragonAnimatorR33!=null)dragonAnimatorR33.speed=1f;if(dragonModelR33!=null){dragonModelR33.localPosition=dragonRestLocalR33;dragonModelR33.localRotation=Quaternion.identity;}dragonBusyR33=false;if(Actor!=null&&Actor.IsAlive)DragonPlayR33(MovingR768?"WUDROGOTH_FLYB":"WUDROGOTH_FLYA",.12f);}
        /// <summary>
        /// May end early when casting becomes impossible, so callers recheck DragonCanCastR37
        /// afterward.
        /// </summary>
        IEnumerator DragonWaitR33(float seconds,int token){float end=Time.time+seconds;while(Time.time<end&&DragonCanCastR37(token))yield return null;}
        bool DragonTargetReadyR33(Combatant target,float range,int token)=>DragonCanCastR37(token)&&target!=null&&target.IsAlive&&ValidEnemy(target,range);
        /// <summary>
        /// Destroyed entries are pruned from ownedFx before the new effect is added, so the list
        /// does not keep growing with nulls.
        /// </summary>
        Bradaza.Characters.R27.BradazaNativeFxPlayerR316 DragonEffectR37(string name,Vector3 point,float duration=2f){Bradaza.Characters.R27.BradazaNativeFxPlayerR316 instance=Bradaza.Characters.R27.BradazaNativeFxR316.Begin("DRAGON_R37:"+name,Actor,null,point,0,duration,duration);if(instance!=null){ownedFx.RemoveAll(x=>x==null);ownedFx.Add(instance.gameObject);instance.Release(true);}return instance;}
        /// <summary>
        /// Launches 1.81 s into the cast clip. Afterward it waits only for the rest of the clip:
        /// with a 2.67 s clip and 2.3 s already elapsed, the final wait is 0.37 s.
        /// </summary>
        IEnumerator DragonFireballR33(Combatant target,HeroSkillR31 skill,int token,BradazaSourceAttackR76212 sourceAttack) {
            DragonPlayR33("WUDROGOTH_SPCA",.08f);float started=Time.time;
            yield return DragonWaitR33(1.81f,token);
            if(!DragonTargetReadyR33(target,skill.range,token))yield break;
            // The impact callback reads the target's position when the projectile lands, not at
            // launch. It deals area damage, plays the explosion at the target's body, and ignites
            // ground fire at the impact centre.
            yield return DragonProjectileR33(dragonVisualR33.FireballPrefab,"FIREBALL_TRAIL",target,15f,token,()=>{Vector3 impactCenter=target.transform.position;Vector3 impactBody=target.AimPoint;DealImpactR76210(target,skill.factor,impactCenter,2.5f,.9f,.65f,impactCenter-transform.position,BradazaDamageKind.Magic,sourceAttack:sourceAttack);DragonEffectR37("FX_DrogothFireballProjectileExplosion",impactBody,2f);BradazaEnvironmentalFireR77.IgniteImpact(impactCenter,1.5f,3.5f,"Drakhor.Fireball");});
            yield return DragonWaitR33(Mathf.Max(0,DragonClipSecondsR37("WUDROGOTH_SPCA",2.67f)-(Time.time-started)),token);
        }
        /// <summary>
        /// Each phase waits with the current token and aborts if casting stops, so a stunned or
        /// replaced dragon never reaches the damage or closing clip.
        /// </summary>
        IEnumerator DragonWingBlastR33(HeroSkillR31 skill, int token,BradazaSourceAttackR76212 sourceAttack) {
            // Wing blast: first open the wings, then deliver the pressure.
            DragonPlayR33("WUDROGOTH_SPC1",.06f);
            yield return DragonWaitR33(DragonClipSecondsR37("WUDROGOTH_SPC1",2f),token);
            if(!DragonCanCastR37(token))yield break;
            DragonPlayR33("WUDROGOTH_SPC2",.06f);
            yield return DragonWaitR33(.2f,token);
            if(!DragonCanCastR37(token))yield break;
            DragonEffectR37("FX_WingsWind",transform.position+Vector3.up*.15f,2f);
            // Damage is applied once, to every enemy within the skill radius around the hero at
            // that moment.
            Around(transform.position,skill.radius,false,enemy=>DealImpactR76210(enemy,skill.factor,transform.position,3,1.1f,.7f,default,BradazaDamageKind.Pure,sourceAttack:sourceAttack),false);
            // Holds the middle pose for the skill duration, at least 0.1 s.
            yield return DragonWaitR33(Mathf.Max(.1f,skill.duration),token);
            if(!DragonCanCastR37(token))yield break;
            DragonPlayR33("WUDROGOTH_SPC3",.06f);
            yield return DragonWaitR33(DragonClipSecondsR37("WUDROGOTH_SPC3",1.4f),token);
        }
    }
}
