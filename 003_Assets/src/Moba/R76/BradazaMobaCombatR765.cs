/*
 * Runs lane troops and defensive structures in a MOBA match, plus a grid that tracks which cells
 * can be seen. Two static factories build a unit, either on an existing marker or as a new troop
 * object, and subscribe its death handler. Each frame, Update walks a priority chain: death and
 * retirement, impact recovery, idling while the match is stopped, fear and disable, the giant's
 * own combat, resolving a scheduled hit, provocation, and target upkeep, then attack or movement.
 * Attacks happen in two phases: BeginAttack schedules a victim and a hit time, and a later Update
 * checks the victim again before applying damage.
 */
using System.Collections; using System.Collections.Generic; using Bradaza.Audio.R76228; using Bradaza.Combat; using Bradaza.Core;
using UnityEngine;
namespace Bradaza.Moba.R76 {
 [DisallowMultipleComponent] public sealed class BradazaMobaUnitR765:MonoBehaviour,IBradazaCharacterFactionR29,ICombatBodyRadius,IShockwaveResistance,IBradazaAirAttackR37,IBradazaOverheadHealthBarR767,IBradazaTargetDamageScaleR7611{
 /// <summary>
 /// pending, hitAt and pendingVictim hold the scheduled hit. attackingUntil locks the unit in place
 /// while it attacks. nextThink throttles target searches. vertical is the falling speed.
 /// nextLockedMessage limits locked-target messages to one every 3 seconds.
 /// </summary>
 BradazaMobaLaneR76 route; BradazaMobaTroopVisualR766 animationDriver; ActorStats stats; CharacterController controller; Combatant target,pendingVictim,provokedTarget; float provokedUntil; float nextThink,nextAttack,hitAt,attackingUntil,vertical,retireAt,lifeStarted,nextFootstepAudio; int waypoint; float nextLockedMessage;bool ranged,retired,pending,wasImpactedR76210;
 public BradazaMobaMatchR765 Match {get;private set;} public Combatant Actor {get;private set;} public int Side {get;private set;} public int Team=>Match!=null?Match.Team(Side):Side+1; public bool IsStructure {get;private set;} public bool IsCore {get;private set;} public bool Inner {get;private set;} public bool Probe {get;private set;} public bool IsGiant {get;private set;} public BradazaMobaGiantCombatR7612 GiantCombat {get;private set;} public string Lane {get;private set;} public string SourceIdentityR76212 {get;private set;}
 /// <summary>
 /// A structure's radius scales with its largest horizontal lossy scale; for example, a tower with
 /// scale x=2, z=-3 gets 1.8*3=5.4. Troops use fixed radii.
 /// </summary>
 public float CombatBodyRadius => IsStructure ? (IsCore?4f:1.8f)*Mathf.Max(Mathf.Abs(transform.lossyScale.x),Mathf.Abs(transform.lossyScale.z)) : IsGiant?0.72f:0.35f; public bool ResistsShockwave=>IsStructure; public bool BasicCanHitAirR37=>IsStructure||ranged||IsGiant; public bool AnimationReady=>animationDriver!=null&&animationDriver.Ready;
 public bool HasCustomOverheadHealthBar=>true;
 public bool RangedR7617=>ranged;
 /// <summary>
 /// Scale stays 1 for probes, for units without a match and while the match is not running.
 /// Otherwise it comes from a jungle component on the match object, if that component exists.
 /// </summary>
 public float DamageScaleR7611(GameObject source){if(Probe||Match==null||!Match.Running)return 1; var jungle=Match.GetComponent<BradazaMobaJungleR7611>();return jungle!=null?jungle.DamageScale(source):1f;}
 /// <summary>
 /// Only non-core structures can be provoked, and the provocation ends once Time.time reaches
 /// provokedUntil.
 /// </summary>
 public bool IsProvokedByR768(Combatant candidate)=>IsStructure&&!IsCore&&candidate!=null&&candidate==provokedTarget&&Time.time<provokedUntil;
 /// <summary>
 /// Negative durations are clamped to zero, so the provocation expires at once. nextThink=0 forces
 /// a target search on the next Update.
 /// </summary>
 public void ProvokeR768(Combatant attacker,float seconds){if(!IsStructure||IsCore)return;provokedTarget=attacker;provokedUntil=Time.time+Mathf.Max(0,seconds);nextThink=0;}
 /// <summary>
 /// Stats depend on the kind: 6500 for a core, 4500 for an inner tower and 3500 otherwise as the
 /// second argument. The lane comes from "_top_" or "_bottom_" in the marker name and defaults to
 /// "middle". The aim point sits 2 units up, and vision radius is 29 for a core and 22 for other
 /// structures.
 /// </summary>
 public static BradazaMobaUnitR765 Structure(BradazaMobaMatchR765 match,BradazaMobaMarkerR76 marker){var unit=marker.gameObject.AddComponent<BradazaMobaUnitR765>();unit.Match=match;unit.Side=marker.team;unit.IsStructure=true;unit.IsCore=marker.kind==BradazaMobaMarkerR76.Kind.Core;unit.Inner=marker.name.EndsWith("_inner",System.StringComparison.Ordinal);unit.SourceIdentityR76212=marker.name;unit.Lane=marker.name.Contains("_top_")?"top":marker.name.Contains("_bottom_")?"bottom":"middle";unit.stats=ActorStats.CreateRuntime(marker.displayName,unit.IsCore?6500:unit.Inner?4500:3500,unit.IsCore?0:240,.1f,19,1.4f);var aim=new GameObject("R765_Aim").transform;aim.SetParent(marker.transform,false);aim.localPosition=Vector3.up*2;unit.Actor=marker.gameObject.AddComponent<Combatant>();unit.Actor.Configure(unit.stats,aim,null,marker.GetComponentsInChildren<Collider>());BradazaMobaSourceBalanceR76212.RegisterUnit(match,unit.Actor,unit.IsCore?"core":unit.Inner?"inner_tower":"tower",unit.SourceIdentityR76212);unit.Actor.RestoreFullHealth();marker.gameObject.AddComponent<Targetable>();marker.gameObject.AddComponent<BradazaLocalPracticeR765>();var source=marker.gameObject.AddComponent<BradazaMobaVisionSourceR762>();source.owner=unit.Actor;source.radius=unit.IsCore?29:22;
 marker.gameObject.AddComponent<BradazaMobaBuildingGuardR765>().unit=unit;unit.Actor.Died+=unit.OnDied;return unit;}
 /// <summary>
 /// Builds a troop under the match object at the given point, cloning the source visual and scaling
 /// it to the controller height.
 /// </summary>
 public static BradazaMobaUnitR765 Troop(BradazaMobaMatchR765 match,GameObject source,BradazaMobaLaneR76 lane,bool archer,Vector3 point,bool probe,bool giant=false){
  // Returns null without creating anything when there is no troop visual, no lane, or when a giant
  // is requested but the source has no giant model.
  var driver=source!=null?source.GetComponent<BradazaMobaTroopVisualR766>():null; if(driver==null||lane==null||(giant&&source.GetComponent<BradazaMobaGiantModelR7612>()==null))return null;var go=new GameObject((lane.team==0?"Mavi ":"Kırmızı ")+(giant?"Dağ Devi":archer?"Okçu":"Piyade"));
  // If any step throws, the half-built object is disabled and destroyed, and then the exception is
  // rethrown.
  try{
   // Referans güvenli tüm bileşen ve RPG istatistikleri hazır olmadan Actor kendi Start
   // akışını başlatmaz; aksi hâlde depo içindeki düşman/lane bulma olayı tamamlanmamış
   // nesneler için çalışır. Başarılı kurulum aspects etkinleştirilir.
   go.SetActive(false);
   // lifeStarted starts the 240-second lifetime that Update enforces.
   go.transform.SetParent(match.transform,false);go.transform.position=point;var unit=go.AddComponent<BradazaMobaUnitR765>();unit.Match=match;unit.Side=lane.team;unit.Lane=lane.laneId;unit.route=lane;unit.ranged=archer;unit.Probe=probe;unit.IsGiant=giant;unit.SourceIdentityR76212=driver.sourceLabel;unit.lifeStarted=Time.time;
   // The center puts the capsule bottom 0.02 above the pivot; for example, height 1.8 gives center
   // y 0.92.
   var controller=go.AddComponent<CharacterController>();unit.controller=controller;controller.height=giant?4.2f:1.8f;controller.radius=giant?.72f:.35f;controller.center=Vector3.up*(controller.height*.5f+.02f);controller.skinWidth=.04f;controller.stepOffset=.3f;controller.slopeLimit=42;
   // Model scale is the controller height divided by the source height, with the source height
   // floored at 0.2; for example, 1.8/0.9 gives a scale of 2. The local position is scaled by the
   // same factor.
   var visual=Object.Instantiate(source,go.transform,false);visual.name="R765_KaynakAskerModeli";float modelScale=controller.height/Mathf.Max(.2f,driver.sourceHeight);visual.transform.localScale=driver.transform.localScale*modelScale;visual.transform.localPosition=driver.transform.localPosition*modelScale;unit.animationDriver=visual.GetComponent<BradazaMobaTroopVisualR766>();
   // The cloned model's colliders are turned off, so the controller is the only collider handed to
   // Configure.
   foreach(var c in visual.GetComponentsInChildren<Collider>(true))c.enabled=false;
   unit.stats=giant?ActorStats.CreateRuntime(go.name,2400,125,2.65f,3.1f,3.1f):ActorStats.CreateRuntime(go.name,archer?440:650,archer?48:62,3.4f,archer?12:1.55f,archer?1.9f:1.6f);var aim=new GameObject("Aim").transform;aim.SetParent(go.transform,false);aim.localPosition=Vector3.up*(giant?3.1f:1.3f);unit.Actor=go.AddComponent<Combatant>();
   // Dağ Devi leş görünümü, controller ve aktif combat bileşeni ölüm animasyonu bitmeden yok edilmez.
   unit.Actor.Configure(unit.stats,aim,visual,new Collider[]{controller},-1,giant&&driver.death!=null?driver.death.length+.3f:0); BradazaMobaSourceBalanceR76212.RegisterUnit(match,unit.Actor,giant?"giant":archer?"archer":"melee",unit.SourceIdentityR76212);if(giant){unit.GiantCombat=go.AddComponent<BradazaMobaGiantCombatR7612>();unit.GiantCombat.Initialize(unit,visual.GetComponent<BradazaMobaGiantModelR7612>());}go.AddComponent<Targetable>();go.AddComponent<BradazaLocalPracticeR765>();
   // The object is activated only after every component is in place. Health is restored after
   // activation. The result of Prepare is ignored here because Update retries preparation until
   // the animation is ready.
   var source_=go.AddComponent<BradazaMobaVisionSourceR762>();source_.owner=unit.Actor;source_.radius=probe?2:16;unit.Actor.Died+=unit.OnDied;go.SetActive(true);unit.Actor.RestoreFullHealth();string err;unit.animationDriver.Prepare(out err);return unit;
  }catch{go.SetActive(false);Destroy(go);throw;}
 }
 /// <summary>
 /// Builds the basic melee attack from the source profile. Utility and True defaults are turned
 /// into Physical, and a missing profile falls back to the id "lane:melee".
 /// </summary>
 BradazaSourceAttackR76212 MeleeSourceAttackR76212()
 {
  BradazaSourceCombatR76212.EnsureActor(Actor);
  var profile=Actor.SourceProfileR76212;
  var kind=profile!=null?profile.defaultAttack:BradazaSourceDamageKindR76212.Physical;
  if(kind==BradazaSourceDamageKindR76212.Utility||kind==BradazaSourceDamageKindR76212.True)kind=BradazaSourceDamageKindR76212.Physical;
  return new BradazaSourceAttackR76212(kind,profile!=null?profile.id+":basic":"lane:melee",Actor,BradazaSourceDamageKindR76212.Utility);
 }
 /// <summary>
 /// reason is preset so callers still get a message when no driver exists; otherwise the driver
 /// overwrites it.
 /// </summary>
 public bool PrepareAnimation(out string reason){reason="Hazır asker animasyonu eksik.";return animationDriver!=null&&animationDriver.Prepare(out reason);}
 public bool ValidateAttackClip(out string reason){reason="Hazır asker animasyonu eksik.";return animationDriver!=null&&animationDriver.ValidateMotions(out reason);}
 /// <summary>
 /// Valid only for a giant that has its combat component and a model that passes its own
 /// validation.
 /// </summary>
 public bool ValidateGiant(out string reason){reason="Dağ Devi bağlantısı eksik.";var model=animationDriver!=null?animationDriver.GetComponent<BradazaMobaGiantModelR7612>():null;return IsGiant&&GiantCombat!=null&&model!=null&&model.Validate(out reason);}
 /// <summary>
 /// Returns 0 for probes or units without a match. It also returns 0 while the match is not running
 /// and for structures that are still locked.
 /// </summary>
 public float ModifyIncomingDamage(DamageInfo hit){if(Match==null||Probe)return 0;
  // The hint is shown only for hits from the player, and only while the match is in the Locked
  // phase.
  if(!Match.Running){if(Match.State==BradazaMobaMatchR765.Phase.Locked&&Time.time>=nextLockedMessage&&hit.Source!=null&&hit.Source.GetComponentInParent<Combatant>()==Match.Player){nextLockedMessage=Time.time+3;GameSignals.RaiseMessage("Kule antrenmanı için üstteki ANTRENMANI BAŞLAT düğmesine bas.");}return 0;}
  // Match.Unlocked decides the order of destruction. The message differs between core and tower,
  // with the same 3-second limit.
  if(IsStructure&&!Match.Unlocked(this)){if(Time.time>=nextLockedMessage&&hit.Source!=null&&hit.Source.GetComponentInParent<Combatant>()==Match.Player){nextLockedMessage=Time.time+3;GameSignals.RaiseMessage(IsCore?"Ana üs korunuyor. Önce bir koridorun iç kulesini yık.":"İç kule korunuyor. Önce bu koridorun dış kulesini yık.");}return 0;}return hit.Amount;}
 /// <summary>
 /// Dead troops retire once the retireAt time set by OnDied has passed. Dead structures stay in the
 /// scene.
 /// </summary>
 void Update(){if(retired||Actor==null||Match==null)return;if(!Actor.IsAlive){if(!IsStructure&&Time.time>=retireAt)Retire();return;}
  // On the first frame of an impact, the scheduled hit and giant combat are cancelled once. After
  // that, the unit only holds still until the impact ends.
  if(BradazaImpactMotionR76210.IsActive(Actor)){if(!wasImpactedR76210){pending=false;pendingVictim=null;GiantCombat?.Cancel(true);wasImpactedR76210=true;}vertical=0;return;}
  // On recovery, the unit thinks again at once, is released from the attack lock and waits at
  // least 0.15 seconds before its next attack.
  if(wasImpactedR76210){wasImpactedR76210=false;vertical=0;nextThink=0;attackingUntil=Time.time;nextAttack=Mathf.Max(nextAttack,Time.time+.15f);}
  // Cores never act. A troop whose animation is not ready keeps retrying preparation and only
  // falls. Troops older than 240 seconds retire.
  if(Probe||!Match.Running){if(!IsStructure&&AnimationReady)animationDriver.Idle();return;}if(IsCore)return;if(!IsStructure&&!AnimationReady){string err;PrepareAnimation(out err);Gravity();return;}if(!IsStructure) { if(Time.time-lifeStarted>240){Retire();return;}
   // A frightened troop moves 3 units along its fear direction. The waypoint tolerance is max(2,
   // 0.6*width), so a width of 5 gives 3.
   if(Actor.IsFrightened){pending=false;GiantCombat?.Cancel();Move(transform.position+Actor.FearDirection*3);return;}if(!Actor.CanAct){pending=false;GiantCombat?.Cancel();animationDriver.Idle();Gravity();return;}if(route!=null)waypoint=BradazaMobaLaneProgressR7615.Resume(route.waypoints,waypoint,transform.position,Mathf.Max(2,route.width*.6f));}
  // When Tick returns true, giant combat owns this frame.
  if(IsGiant&&GiantCombat.Tick()){Gravity();return;}
  // Before the scheduled hit lands, the victim is checked again for targetability, range (with 0.5
  // of slack) and line of sight. Ranged units and structures fire a missile; melee units deal
  // damage directly. The victim is cleared in every case.
  if(pending&&Time.time>=hitAt){pending=false;if(Match.CanTarget(this,pendingVictim)&&Distance(pendingVictim)<=Actor.AttackRange+.5f&&BradazaMobaMatchR765.LineOfSight(Actor,pendingVictim)){if(ranged||IsStructure)BradazaMobaMissileR765.Launch(this,pendingVictim);else pendingVictim.ApplyDamage(new DamageInfo(gameObject,Actor.AttackDamage,pendingVictim.AimPoint,BradazaDamageKind.Normal,MeleeSourceAttackR76212()));}pendingVictim=null;}
  if(Time.time<attackingUntil){Gravity();return;}
  // Structure threats explicitly provoke defenders.
  if(IsProvokedByR768(provokedTarget)&&Match.CanTarget(this,provokedTarget)&&Distance(provokedTarget)<=19f&&BradazaMobaMatchR765.LineOfSight(Actor,provokedTarget))target=provokedTarget;
  // Targets are dropped beyond 19 for structures or 20 for troops. The troop limit is slightly
  // above the troop search range of 17.
  if(target!=null){if(!Match.CanTarget(this,target)||Distance(target)>(IsStructure?19:20))target=null;}
  // Targets are searched every 0.25 seconds. Structures search again on every think; troops search
  // only when they have no target.
  if(Time.time>=nextThink){nextThink=Time.time+.25f;if(target==null||IsStructure)target=Match.Acquire(this,IsStructure?19:17);}
  if(target!=null){Face(target.transform.position);
   // A giant first tries its special attack. It backs away from an active air target closer than
   // 4.5, holds its ground within 16, and otherwise closes to 3.1. Other units attack when the
   // target is in range and visible and the cooldown is over. Troops chase; troops without a
   // target follow the lane.
   if(IsGiant){if(GiantCombat.TryBegin(target)){Gravity();return;}var targetAir=target.GetComponent<BradazaAirBodyR37>();if(targetAir!=null&&targetAir.ActiveR37){float targetAirDistance=Distance(target);if(targetAirDistance<4.5f){var away=transform.position-target.transform.position;away.y=0;if(away.sqrMagnitude<.01f)away=-transform.forward;Move(transform.position+away.normalized*2);return;}if(targetAirDistance<=16f){animationDriver.Idle();Gravity();return;}}if(Distance(target)<=3.1f){animationDriver.Idle();Gravity();return;}Move(target.transform.position);return;}if(Distance(target)<=Actor.AttackRange&&BradazaMobaMatchR765.LineOfSight(Actor,target)){if(Time.time>=nextAttack)BeginAttack();else if(!IsStructure&&!ranged)animationDriver.Idle();Gravity();return;}if(!IsStructure){Move(target.transform.position);return;}}else if(!IsStructure)FollowLane(); }
 float Distance(Combatant victim)=>BradazaCombatGeometry.FlatDistanceToBody(transform.position,victim);
 /// <summary>
 /// A troop's duration is at least its animation length plus 0.1, and a failed animation start
 /// delays the retry by 1 second. For example, an interval of 1.6 for a melee troop lands the hit
 /// 0.608 seconds later.
 /// </summary>
 void BeginAttack(){float duration=Actor.AttackInterval;if(!IsStructure&&target!=null){var direction=target.transform.position-transform.position;direction.y=0;if(direction.sqrMagnitude>.001f)transform.rotation=Quaternion.LookRotation(direction);}if(!IsStructure){duration=Mathf.Max(duration,animationDriver.AttackSeconds+.1f);if(!animationDriver.Attack(duration)){nextAttack=Time.time+1;return;}}pendingVictim=target;pending=true;hitAt=Time.time+duration*(ranged?.48f:.38f);attackingUntil=Time.time+duration;nextAttack=attackingUntil;}
 /// <summary>
 /// A route without waypoints retires the troop. Waypoints within 1.1 are skipped. After the last
 /// waypoint, the troop walks toward the enemy core until it is within the core radius plus its
 /// attack range.
 /// </summary>
 void FollowLane(){if(route==null||route.waypoints==null||route.waypoints.Length==0){Retire();return;}while(waypoint<route.waypoints.Length&&Flat(transform.position,route.waypoints[waypoint].position)<1.1f)waypoint++;if(waypoint<route.waypoints.Length)Move(route.waypoints[waypoint].position);else{var core=Match.EnemyCore(Side);if(core!=null&&Flat(transform.position,core.transform.position)>CombatRadius(core)+Actor.AttackRange)Move(core.transform.position);else{animationDriver.Idle();Gravity();}}}
 /// <summary>
 /// Combatants without ICombatBodyRadius count as radius 0.
 /// </summary>
 static float CombatRadius(Combatant a)=>a.GetComponent<ICombatBodyRadius>()?.CombatBodyRadius??0;
 /// <summary>
 /// Move stops and idles when there is no enabled controller, the speed is about zero, or the
 /// destination is within about 0.22.
 /// </summary>
 static float Flat(Vector3 a,Vector3 b){a.y=b.y=0;return Vector3.Distance(a,b);}void Move(Vector3 destination){if(controller==null||!controller.enabled)return;if(Actor.MoveSpeed<=.01f){animationDriver.Idle();Gravity();return;}var direction=destination-transform.position;direction.y=0;if(direction.sqrMagnitude<.05f){animationDriver.Idle();Gravity();return;}Face(destination);animationDriver.Run();direction=direction.normalized;
   // Combatants no longer overlap each other's bodies. Combine the forward route with a collision-size lateral correction, preserving CharacterController safety.
   Vector3 avoidance=Vector3.zero;
   // Only living non-structure units push this unit sideways.
   foreach(var other in Match.Units)
   {
    if(other==null||other==this||other.IsStructure||other.Actor==null||!other.Actor.IsAlive)continue;
    Vector3 offset=transform.position-other.transform.position;offset.y=0;
    // Two ordinary troops use a fixed spacing of 1.1. With a giant involved, the spacing is the
    // sum of both radii plus 0.3; for example, 0.72+0.35+0.3=1.37. The push grows with the
    // overlap.
    float combinedRadius=(IsGiant||other.IsGiant)?CombatBodyRadius+other.CombatBodyRadius+.3f:1.1f;
    float distance=offset.magnitude;
    if(distance>.01f&&distance<combinedRadius)avoidance+=(offset/distance)*(combinedRadius-distance);
   }
   // The push is clamped to 0.55, so the sum always has length at least 0.45. Normalizing is
   // therefore defined, and the push bends the heading without reversing it.
   direction=(direction+Vector3.ClampMagnitude(avoidance,.55f)).normalized;
   // The frame time is capped at 0.1 seconds, so a frame hitch cannot cause a long jump.
   Vector3 next=transform.position+direction*Actor.MoveSpeed*Mathf.Min(Time.deltaTime,.1f);
   // The unit moves only if the next point is on the map, over a sampled floor and less than 0.75
   // higher or lower than the current position. Otherwise only gravity applies. Giant footsteps
   // play at most every 0.72 seconds.
   if(Match.Map.Contains(next)&&Match.SampleFloor(next,out Vector3 safeFloor)&&Mathf.Abs(safeFloor.y-transform.position.y)<.75f){
    controller.Move(direction*Actor.MoveSpeed*Mathf.Min(Time.deltaTime,.1f));
    if(IsGiant&&Time.time>=nextFootstepAudio){nextFootstepAudio=Time.time+.72f;BradazaAudioR76228.Creature(gameObject,"giant","step",transform.position,.72f);}
   }
   Gravity();}
 /// <summary>
 /// Turns at most 480 degrees per second. Structures never rotate.
 /// </summary>
 void Face(Vector3 point){if(IsStructure)return;var d=point-transform.position;d.y=0;if(d.sqrMagnitude>.01f)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(d),480*Time.deltaTime);}
 /// <summary>
 /// A grounded unit is held down at -2. In the air, vertical speed falls by 28 per second, down to
 /// a floor of -24.
 /// </summary>
 void Gravity(){if(controller==null||!controller.enabled)return;vertical=controller.isGrounded?-2:Mathf.Max(-24,vertical-28*Time.deltaTime);controller.Move(Vector3.up*vertical*Mathf.Min(Time.deltaTime,.1f));}
 /// <summary>
 /// Clears all attack state so no scheduled hit lands after death.
 /// </summary>
 void OnDied(Combatant a,DamageInfo __){pending=false;pendingVictim=target=null;GiantCombat?.Cancel();if(IsGiant)BradazaAudioR76228.Creature(gameObject,"giant","death",transform.position,.9f);
  // A giant's retire delay is its death clip length plus 0.5; other units wait 1.5. Destroyed
  // structures are greyed through property blocks, hide their beacon and play the collapse.
  retireAt=Time.time+(IsGiant&&animationDriver!=null&&animationDriver.death!=null?animationDriver.death.length+.5f:1.5f);if(!IsStructure&&animationDriver!=null)animationDriver.Death();if(IsStructure){foreach(var renderer in GetComponentsInChildren<Renderer>()){var block=new MaterialPropertyBlock();renderer.GetPropertyBlock(block);block.SetColor("_BaseColor",new Color(.2f,.21f,.22f));renderer.SetPropertyBlock(block);}var beacon=transform.Find("TeamBeacon");if(beacon!=null)beacon.gameObject.SetActive(false);var collapsed=transform.Find(IsCore?"TeamCore":"Warod_Tower");if(collapsed!=null)StartCoroutine(Collapse(collapsed));}
  Match.UnitDied(this);
 }
 /// <summary>
 /// Over 0.6 seconds, smooth-steps the visual to 18% of its height and 108% of its width. It stops
 /// early if the visual is destroyed.
 /// </summary>
 IEnumerator Collapse(Transform visual){
  Vector3 initial=visual.localScale,collapsed=new Vector3(initial.x*1.08f,initial.y*.18f,initial.z*1.08f);float t=0;
  while(visual!=null&&t<.6f){t+=Time.deltaTime;visual.localScale=Vector3.Lerp(initial,collapsed,Mathf.SmoothStep(0,1,t/.6f));yield return null;}
 }
 /// <summary>
 /// The retired flag makes repeated calls do nothing.
 /// </summary>
 public void Retire(){if(retired)return;retired=true;
  if(Match!=null){Match.GiantWaves?.Archive(this);Match.Units.Remove(this);}
  gameObject.SetActive(false);Destroy(gameObject);
 }
 /// <summary>
 /// Also unsubscribes from death, removes the unit from the match and destroys the runtime stats it
 /// owns.
 /// </summary>
 void OnDestroy(){if(Actor!=null)Actor.Died-=OnDied;if(Match!=null){Match.GiantWaves?.Archive(this);Match.Units.Remove(this);}if(stats!=null)Destroy(stats);}}
 /// <summary>
 /// Arrays are row-major at z*Size+x. Visible is cleared and rebuilt, while Explored accumulates.
 /// Blocked is the caller's array, kept as passed.
 /// </summary>
 public sealed class BradazaMobaVisibilityGridR762 { public readonly int Size; public readonly bool[] Visible,Explored,Blocked;
  public BradazaMobaVisibilityGridR762(int size,bool[]obstacles){Size=size;Visible=new bool[size*size];Explored=new bool[size*size];Blocked=obstacles;}
  public void Clear()=>System.Array.Clear(Visible,0,Visible.Length);
  public bool WasExplored(int x,int z)=>x>=0&&z>=0&&x<Size&&z<Size&&Explored[z*Size+x];
  public bool At(int x,int z)=>x>=0&&z>=0&&x<Size&&z<Size&&Visible[z*Size+x];
  /// <summary>
  /// Cells outside the grid count as solid.
  /// </summary>
  bool Solid(int x,int z)=>x<0||z<0||x>=Size||z>=Size||Blocked[z*Size+x];
  /// <summary>
  /// A center outside the grid reveals nothing. Cells are tested against a disc: with radius 2.5,
  /// the offset (2,1) has squared distance 5 and is shown, while (2,2) has 8 and is skipped.
  /// </summary>
  public void Reveal(int cx,int cz,float radius,bool ignoreBlockers=false){if(cx<0||cz<0||cx>=Size||cz>=Size)return;int r=Mathf.CeilToInt(radius);float sq=radius*radius;for(int z=Mathf.Max(0,cz-r);z<=Mathf.Min(Size-1,cz+r);z++)for(int x=Mathf.Max(0,cx-r);x<=Mathf.Min(Size-1,cx+r);x++){int dx=x-cx,dz=z-cz;if(dx*dx+dz*dz>sq)continue;if(ignoreBlockers||ClearLine(cx,cz,x,z)){Visible[z*Size+x]=true;Explored[z*Size+x]=true;}}}
  // A nearby unit or edge is not peeking around a wall/pit corner: require a clear shared grid edge.
  public bool ClearLine(int x,int z,int tx,int tz){int dx=Mathf.Abs(tx-x),dz=Mathf.Abs(tz-z),sx=x<tx?1:-1,sz=z<tz?1:-1,err=dx-dz;
   // Steps along a Bresenham line. A diagonal step fails when both side cells are solid, and any
   // solid cell passed on the way blocks the line. The start and target cells are never tested, so
   // a wall cell itself can be revealed.
   while(x!=tx||z!=tz){int e2=err*2,stepX=x,stepZ=z;if(e2>-dz){err-=dz;stepX+=sx;}if(e2<dx){err+=dx;stepZ+=sz;}if(stepX!=x&&stepZ!=z&&Solid(stepX,z)&&Solid(x,stepZ))return false;x=stepX;z=stepZ;if(x==tx&&z==tz)break;if(Solid(x,z))return false;}return true;}}
}
