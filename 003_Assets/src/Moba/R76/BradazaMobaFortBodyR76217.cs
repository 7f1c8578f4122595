/*
 * A wall section or corner tower for one of two sides builds its own visuals, scaffold, box
 * collider and combatant stats, and a tower can be fitted with an archer or catapult weapon.
 * Create wires a piece up with zero-attack wall stats. BeginWeapon attaches the weapon model,
 * FinishConstruction swaps in attack stats, and CancelWeapon restores the stored wall stats. Each
 * frame Update swings the arm, rescans for targets every 0.25 s and fires once the pivot is
 * aligned. A second component scatters seven stone fragments at an impact point for 0.65 s.
 */
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;

namespace Bradaza.Moba.R76
{
[DisallowMultipleComponent]
public sealed class BradazaMobaFortBodyR76217 : MonoBehaviour, IBradazaCharacterFactionR29,
  ICombatBodyRadius, IShockwaveResistance, IBradazaAirAttackR37, IBradazaOverheadHealthBarR767,
  IIncomingDamageModifier, IBradazaSourceIncomingDamageR76212, IBradazaTargetDamageScaleR7611
{
/// <summary>
/// stats is the active stat asset. wallStats is the zero-attack asset from Create, kept so
/// CancelWeapon can return to it. ReleaseStats destroys both.
/// </summary>
BradazaMobaFortArtR76217 art; GameObject visuals, scaffold, weapon; Transform aim, pivot, arm,muzzle;
BoxCollider body; ActorStats stats, wallStats; BradazaSourceProfileR76212 wallProfile;
/// <summary>
/// shotAt and lastDamageAt start at -100 so the arm starts at rest and the health bar stays hidden
/// until the first hit.
/// </summary>
Renderer[] renderers; Combatant target; float nextThink, nextShot, shotAt=-100, lastDamageAt=-100; bool retired;
/// <summary>
/// Side is Index/3, so indices 0-2 give side 0 and 3-5 give side 1.
/// </summary>
public BradazaMobaFortificationsR76217 Host{get;private set;} public Combatant Actor{get;private set;} public int Index{get;private set;} public int Side=>Index/3;
public int PieceIdR76218{get;private set;} public bool IsTowerR76218{get;private set;} public float WidthR76218{get;private set;} public float DepthR76218{get;private set;}
public BoxCollider BlockerR76218=>body; public float HeightR76218=>IsTowerR76218 ? 6f : 4.4f;
/// <summary>
/// Without a host match, Team falls back to Side+1.
/// </summary>
public int Team=>Host!=null && Host.Match!=null ? Host.Match.Team(Side) : Side+1;
public bool ResistsShockwave=>true; public float CombatBodyRadius=>IsTowerR76218 ? 1.9f : 0.85f;
public bool BasicCanHitAirR37=>Kind==BradazaMobaFortRulesR76217.Weapon.Archer; public bool HasCustomOverheadHealthBar=>true;
public BradazaMobaFortRulesR76217.Weapon Kind{get;private set;}
/// <summary>
/// The piece counts as ready only while the host is live, the actor is alive and its site exists
/// and is not still being built.
/// </summary>
public bool Ready=>Host!=null && Host.Live && Actor!=null && Actor.IsAlive && Host.Rules.Get(Index)!=null && Host.Rules.Get(Index).Exists && !Host.Rules.Get(Index).Constructing;
public static BradazaMobaFortBodyR76217 Create(BradazaMobaFortificationsR76217 host,int index,Vector3 position,
  Quaternion rotation,BradazaMobaFortArtR76217 art,int pieceId,bool tower,float width,float depth,float foundation)
{
 // The object starts inactive so the added components wait to activate until every field is set by
 // the SetActive(true) call.
 var go=new GameObject((index/3==0?"Mavi":"Kırmızı")+(tower?" Köşe Burcu":" Sur Bölümü"));go.SetActive(false);
 go.transform.SetParent(host.transform,false);go.transform.SetPositionAndRotation(position,rotation);
 // If any step throws, the catch releases the stats created so far, destroys the object and
 // rethrows.
 BradazaMobaFortBodyR76217 d=null; try{
 d=go.AddComponent<BradazaMobaFortBodyR76217>();d.Host=host;d.Index=index;d.art=art;d.PieceIdR76218=pieceId;
 d.IsTowerR76218=tower; d.WidthR76218=width; d.DepthR76218=depth;
 d.visuals=tower ? art.BastionR76218(go.transform,d.Side,width,depth,foundation) : art.RampartR76218(go.transform,width,depth,foundation);
 d.scaffold=art.Scaffold(go.transform);
 // The scaffold is scaled against a 7.6 x 3.4 x 3.8 base, so a 7.6-wide, 3.8-deep tower of height
 // 6 gets a scale of about (1, 1.76, 1).
 d.scaffold.transform.localScale=new Vector3(width/7.6f,d.HeightR76218/3.4f,depth/3.8f);
 // The collider reaches from -foundation up to HeightR76218. For example, height 4.4 with
 // foundation 1 gives center 1.7 and size 5.4, which spans -1 to 4.4.
 d.body=go.AddComponent<BoxCollider>();d.body.center=Vector3.up*((d.HeightR76218-foundation)*.5f);
 d.body.size=new Vector3(width,d.HeightR76218+foundation,depth);
 d.aim=new GameObject("SurHedef").transform;d.aim.SetParent(go.transform,false);d.aim.localPosition=Vector3.up*(d.HeightR76218*.6f);
 // At this point Kind is still Wall, so ConfigureStats(0) builds the zero-attack stats, which are
 // kept with the initial profile for later restores.
 d.Actor=go.AddComponent<Combatant>();d.ConfigureStats(0);d.wallStats=d.stats;d.wallProfile=d.Actor.SourceProfileR76212;
 go.AddComponent<Targetable>();go.AddComponent<BradazaLocalPracticeR765>();
 if(tower){var v=go.AddComponent<BradazaMobaVisionSourceR762>();v.owner=d.Actor;v.radius=18;}
 d.Actor.Died+=d.OnDied;d.Actor.Damaged+=d.OnDamaged;d.RefreshRenderers();go.SetActive(true);
 d.Actor.RestoreFullHealth();d.ApplyVisibility();return d;}
 catch{if(d!=null)d.ReleaseStats();go.SetActive(false);Object.Destroy(go);throw;}
}
void ConfigureStats(float attack)
{
 var old=stats; var owner=Actor.SourceBalanceOwnerR76212; var profile=Actor.SourceProfileR76212;
 // Health is 2200 for towers and 900 for walls. The next values are 0, 24 or 18 and 3.5 or 1.2,
 // which match the ranges and shot intervals used in Update.
 var next=ActorStats.CreateRuntime(name,IsTowerR76218?2200:900,attack,0,
   Kind==BradazaMobaFortRulesR76217.Weapon.Wall?0:Kind==BradazaMobaFortRulesR76217.Weapon.Catapult?24:18,
   Kind==BradazaMobaFortRulesR76217.Weapon.Catapult?3.5f:1.2f);
 try
 {
  Actor.Configure(next,aim,visuals,new Collider[]{body},-1,0);
  if(!BradazaMobaSourceBalanceR76212.RegisterDefenseR76217(Host.Match,Actor))
   throw new System.InvalidOperationException("Sur hasar oturumu bağlanamadı; inşa iptal edildi.");
  // The previous asset is destroyed only if it is not wallStats, because that one must survive for
  // CancelWeapon.
  stats=next; if(old!=null && old!=wallStats) Object.Destroy(old);
 }
 catch
 {
  // On failure the old stats and the source profile are reapplied, the unused new asset is always
  // destroyed, and the exception is rethrown.
  try
  {
   if(old!=null){Actor.Configure(old,aim,visuals,new Collider[]{body},-1,0);
    if(profile!=null && BradazaSourceCombatR76212.OwnerAlive(owner)) Actor.SetSourceBalanceR76212(owner,profile);}}
  finally{Object.Destroy(next);}
  throw;
 }
}
public void BeginWeapon(BradazaMobaFortRulesR76217.Weapon kind)
{
  // Only a tower with an empty weapon slot accepts a weapon, and Wall is not a weapon kind.
  if(!IsTowerR76218 || weapon!=null || kind==BradazaMobaFortRulesR76217.Weapon.Wall) throw new System.InvalidOperationException("Kule silah yuvası dolu.");
  GameObject created = null;
  try
  {
   created=art.Weapon(visuals.transform,kind,out pivot,out arm,out muzzle);
   created.transform.localPosition=Vector3.up*(HeightR76218+.12f);weapon=created;
   if(scaffold!=null)scaffold.SetActive(true);Kind=kind;RefreshRenderers();ApplyVisibility();
  }
  catch
  {
   // Rollback returns the piece to the plain wall state and refreshes renderers before rethrowing.
   if(created!=null){created.SetActive(false);Object.Destroy(created);} weapon=null;
   pivot=arm=muzzle=null;Kind=BradazaMobaFortRulesR76217.Weapon.Wall;
   if(scaffold!=null)scaffold.SetActive(false);RefreshRenderers();ApplyVisibility();throw;
  }
}
internal void CancelWeapon()
{
 if(weapon!=null){weapon.SetActive(false);Object.Destroy(weapon);} weapon=null;pivot=arm=muzzle=null;target=null;
 Kind=BradazaMobaFortRulesR76217.Weapon.Wall;name=(Side==0?"Mavi":"Kırmızı")+(IsTowerR76218?" Köşe Burcu":" Sur Bölümü");
 if(scaffold!=null)scaffold.SetActive(false);
 // The actor is reconfigured only when weapon stats had replaced wallStats. The weapon asset is
 // destroyed after the swap.
 if(Actor!=null&&wallStats!=null&&stats!=wallStats)
 {
  var old=stats;stats=wallStats;Actor.Configure(wallStats,aim,visuals,new Collider[]{body},-1,0);
  if(wallProfile!=null && BradazaSourceCombatR76212.OwnerAlive(Actor.SourceBalanceOwnerR76212))
   Actor.SetSourceBalanceR76212(Actor.SourceBalanceOwnerR76212,wallProfile);
  if(old!=null)Object.Destroy(old);
 }RefreshRenderers();ApplyVisibility();
}
public void FinishConstruction()
{
 // A dead or retired piece is left as it is. Plain walls only drop the scaffold.
 if(retired||Actor==null||!Actor.IsAlive)return;if(scaffold!=null)scaffold.SetActive(false);
 if(Kind!=BradazaMobaFortRulesR76217.Weapon.Wall)
 {name=(Side==0?"Mavi ":"Kırmızı ")+BradazaMobaFortRulesR76217.Name(Kind);
  // Archers get 45 attack and catapults 90.
  ConfigureStats(Kind==BradazaMobaFortRulesR76217.Weapon.Archer?45:90);}
 // The first shot is held back 0.5 s after construction ends.
 nextShot=Time.time+.5f;RefreshRenderers();
}
public float ModifyIncomingDamage(DamageInfo hit)
{
 // While the host is not live, hits deal nothing. Otherwise negative amounts are clamped to 0.
 if(Host==null || !Host.Live)return 0;
 return Mathf.Max(0,hit.Amount);
}
public float DamageScaleR7611(GameObject source)
{
 // If any link in the chain is null, the scale is 1.
 return Host?.Economy?.Practice?.Jungle?.DamageScale(source) ?? 1;
}
public float ModifySourceIncomingDamageR76212(DamageInfo hit){return ModifyIncomingDamage(hit);}
public float SourceArmorTakenR76212(BradazaSourceDamageKindR76212 kind,float profileTaken){return profileTaken;}
public bool CanTarget(Combatant candidate,bool ignoreVision=false)
{
 // A candidate must be alive, active, in the same scene, on the opposing team and inside the map.
 if(!Ready||candidate==null||!candidate.IsAlive||!candidate.gameObject.activeInHierarchy
   ||candidate.gameObject.scene!=gameObject.scene||candidate.CharacterTeamR29!=Host.Match.Team(1-Side)
   ||!Host.Match.Map.Contains(candidate.transform.position,0f))return false;
 if(candidate.GetComponent<BradazaMobaLugoridR7611>()!=null
   ||candidate.GetComponent<BradazaMobaEntGuardR76214>()!=null)return false;
 var unit=candidate.GetComponent<BradazaMobaUnitR765>();
 // Probe units are skipped, and so are structures the match has not unlocked.
 if(unit!=null && (unit.Probe || (unit.IsStructure && !Host.Match.Unlocked(unit))))return false;
 var air=candidate.GetComponent<BradazaAirBodyR37>();
 if(Kind==BradazaMobaFortRulesR76217.Weapon.Catapult && air!=null && air.ActiveR37)return false;
 // When ignoreVision is true, the hidden and line-of-sight checks are skipped.
 if(!ignoreVision && (candidate.IsHiddenR29 || !BradazaVisionRulesR762.CanSeeActor(candidate,Actor)))return false;return true;
}
void Update()
{
 if(retired||Host==null||Actor==null)return;ApplyVisibility();
 if(arm!=null)
 {
  float age=Time.time-shotAt;
  // The arm swings from -35 to 70 degrees in 0.18 s, then returns over 1.6 s. For example, age
  // 0.09 gives 17.5, and age 0.98 gives 17.5 on the way back.
  float pitch=age<.18f?Mathf.Lerp(-35,70,age/.18f):Mathf.Lerp(70,-35,Mathf.Clamp01((age-.18f)/1.6f));
  arm.localRotation=Quaternion.Euler(pitch,0,0);
 }
 if(!Ready || !Actor.CanAct || Kind==BradazaMobaFortRulesR76217.Weapon.Wall || pivot==null || muzzle==null)return;
 float range=Kind==BradazaMobaFortRulesR76217.Weapon.Archer?18:24;
 if(Time.time>=nextThink)
 {
  // The target is rebuilt at most every 0.25 s, and it is null when nothing qualifies.
  nextThink=Time.time+.25f;target=null;float best=float.PositiveInfinity;
  foreach(var c in Host.Match.CandidatesR768)
  {
    if(!CanTarget(c))continue;float distance=BradazaCombatGeometry.FlatDistanceToBody(transform.position,c);
    // Catapults ignore anything closer than 7.
    if(distance>range || (Kind==BradazaMobaFortRulesR76217.Weapon.Catapult && distance<7))continue;
    // Heroes get +12, so a unit at 15 is preferred over a hero at 5 (score 17).
    float score=distance+(Host.Economy.Practice.IsHero(c)?12:0);
    if(score<best && BradazaMobaFortProjectileR76217.HasShotPath(this,c,muzzle.position)) {best=score;target=c;}
  }
 }
 if(target==null||!CanTarget(target))return;Vector3 aimTo=target.AimPoint-pivot.position;aimTo.y=0;
 // The pivot turns only in the horizontal plane, at up to 180 degrees per second.
 if(aimTo.sqrMagnitude>.01f)pivot.rotation=Quaternion.RotateTowards(pivot.rotation,Quaternion.LookRotation(aimTo),180*Time.deltaTime);
 // A shot is taken only after the cooldown and once the pivot is within 12 degrees of the target.
 if(Time.time<nextShot || Vector3.Angle(pivot.forward,aimTo)>12f)return;
 float currentDistance=BradazaCombatGeometry.FlatDistanceToBody(transform.position,target);
 // Range and shot path are checked again at fire time, and the target is dropped if either fails.
 if(currentDistance>range || (Kind==BradazaMobaFortRulesR76217.Weapon.Catapult && currentDistance<7) ||
   !BradazaMobaFortProjectileR76217.HasShotPath(this,target,muzzle.position)) {target=null;return;}
 if(BradazaMobaFortProjectileR76217.Launch(this,target,muzzle.position,art))
 {nextShot=Time.time+(Kind==BradazaMobaFortRulesR76217.Weapon.Archer?1.2f:3.5f);shotAt=Time.time;}
 else nextShot=Time.time+1f;
}
void OnDamaged(Combatant actor,DamageInfo damage){lastDamageAt=Time.time;}
/// <summary>
/// The host is notified before Retire, and the retired flag keeps a second death event from doing
/// this again.
/// </summary>
void OnDied(Combatant actor,DamageInfo hit){if(retired)return;Host?.Destroyed(this,hit);Retire();}
public void Retire()
{
 // Retire disables the collider and deactivates the object at once, before the deferred Destroy.
 if(retired)return;retired=true;if(body!=null)body.enabled=false;gameObject.SetActive(false);Object.Destroy(gameObject);
}
void RefreshRenderers(){renderers=GetComponentsInChildren<Renderer>(true);}
void ApplyVisibility()
{
 bool visible=Actor!=null && BradazaVisionRulesR762.CanRenderActor(Actor);
 // Renderers are hidden rather than disabled, so the vision rules alone decide what is drawn.
 if(renderers!=null)foreach(var r in renderers)if(r!=null)r.forceRenderingOff=!visible;
}
void OnGUI()
{
 if(retired||Host==null||!Host.Live||Actor==null||!Actor.IsAlive||Camera.main==null||!BradazaVisionRulesR762.CanRenderActor(Actor))return;
 var site=Host.Rules.Get(Index);bool playerOwns=Host.Match.Player!=null&&Host.Match.Player.CharacterTeamR29==Team;
 // Towers show their bar when the player owns them, while under construction, or within 6 s of
 // damage.
 if((!IsTowerR76218 || !playerOwns) && !site.Constructing && Time.time-lastDamageAt>6f)return;
 // Walls show their bar only within 6 s of damage. Archer towers place the bar higher.
 if(!IsTowerR76218 && Time.time-lastDamageAt>6f)return;Vector3 top=transform.position+Vector3.up*(Kind==BradazaMobaFortRulesR76217.Weapon.Archer?HeightR76218+5.2f:HeightR76218+.6f);
 var screen=Camera.main.WorldToScreenPoint(top);if(screen.z<=0||!BradazaMobaHudLayoutR7614.WorldLabelVisibleR7617(screen))return;float y=Screen.height-screen.y;
 // The bar is 70 pixels wide: a black background first, then a side-colored fill scaled by
 // HealthNormalized.
 var base0=new Rect(screen.x-35,y,70,5);Color old=GUI.color;GUI.color=Color.black;GUI.DrawTexture(base0,Texture2D.whiteTexture);
 GUI.color=Side==0?new Color(.2f,.78f,.95f):new Color(1,.3f,.18f);base0.width*=Actor.HealthNormalized;GUI.DrawTexture(base0,Texture2D.whiteTexture);GUI.color=old;
 // The build countdown rounds up and never goes below 0.
 if(site.Constructing)GUI.Label(new Rect(screen.x-42,y-22,84,22),"İnşa "+Mathf.Max(0,Mathf.CeilToInt((float)(site.ReadyAt-Time.time)))+" sn");
}
/// <summary>
/// Unsubscribing here keeps events from reaching a destroyed component, and owned stat assets are
/// freed.
/// </summary>
void OnDestroy(){if(Actor!=null){Actor.Died-=OnDied;Actor.Damaged-=OnDamaged;}ReleaseStats();}
void ReleaseStats()
{
 if(stats!=null&&stats!=wallStats)Object.Destroy(stats);
 // wallProfile is only cleared, not destroyed.
 if(wallStats!=null)Object.Destroy(wallStats);stats=wallStats=null;wallProfile=null;
}
}
public sealed class BradazaMobaFortImpactR76217 : MonoBehaviour
{
BradazaMobaFortificationsR76217 host;float began;readonly Transform[] fragments=new Transform[7];readonly Renderer[] renderers=new Renderer[7];
public static void Emit(BradazaMobaFortificationsR76217 owner,Vector3 point,Material material)
{
 // Nothing is spawned unless the owner is live.
 if(owner==null||!owner.Live)return;
 var go=new GameObject("TasCarpmasi_R76217");go.transform.SetParent(owner.transform,false);go.transform.position=point;
 var effect=go.AddComponent<BradazaMobaFortImpactR76217>();effect.host=owner;effect.began=Time.time;
 for(int i=0;i<7;i++)
 {effect.fragments[i]=BradazaMobaFortArtR76217.Part(go.transform,"TasKirigi",
    PrimitiveType.Cube,Vector3.zero,new Vector3(.22f,.13f,.18f),material);
  effect.renderers[i]=effect.fragments[i].GetComponent<Renderer>();}
}
void Update()
{
 float age=Time.time-began;
 // The effect removes itself after 0.65 s or as soon as the host stops being live.
 if(host==null||!host.Live||age>.65f){Object.Destroy(gameObject);return;}
 bool visible=BradazaVisionRulesR762.CanRenderPoint(transform.position);
 float p=Mathf.Clamp01(age/.65f);
 for(int i=0;i<fragments.Length;i++)
 {
  // Fragments are spread evenly around a circle. Their outward distance grows from 1.3 for i=0 to
  // 2.02 for i=6 at the end.
  float angle=i*2*Mathf.PI/fragments.Length;float spread=(1.3f+i*.12f)*p;
  // 4p(1-p) peaks at p=0.5, so fragment 0 rises to 0.5 and fragment 6 to 0.92 before falling back.
  // Meanwhile the fragments shrink to 15% of their size.
  fragments[i].localPosition=new Vector3(Mathf.Cos(angle)*spread,4*p*(1-p)*(.5f+i*.07f),Mathf.Sin(angle)*spread);
  fragments[i].localScale=new Vector3(.22f,.13f,.18f)*(1-p*.85f);
  fragments[i].Rotate(new Vector3(90,140,30)*Time.deltaTime); renderers[i].forceRenderingOff=!visible;
 }
}
}
}
