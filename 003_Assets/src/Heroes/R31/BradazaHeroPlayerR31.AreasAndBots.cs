/*
 * Runs the dragon fireflight skill, area damage and a homing projectile. It also handles the
 * ground-targeting preview and cast-range ring, plus the checks and entry points that let an
 * external command source drive the hero as a bot. Skill coroutines take a token that
 * DragonWaitR33 and DragonValidR33 check, so they can stop partway through. A projectile's hit
 * callback is where area damage and fire are applied. BeginAreaR40, UpdateAreaR40 and ClearAreaR40
 * share targetSlot, targetValid and the preview objects. Bot casts go through the same range,
 * vision and teleport rules before the Cast coroutine starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Core;
using Bradaza.EnvironmentFire.R77;
using Bradaza.Player;
using Bradaza.Heroes.R77;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Heroes.R31 {
public sealed partial class BradazaHeroPlayerR31:MonoBehaviour,IBradazaHeroAbilitiesR31,Bradaza.Core.IBradazaHeroPresentationR31,IBradazaAirAttackR37 {
	/// <summary>
	/// Plays the clip, waits 1.1 s, rechecks the target, then flies a projectile at speed 13 whose
	/// arrival triggers the explosion, area damage with push and ground fire. The fire radius is
	/// never below 1.5.
	/// </summary>
	private IEnumerator DragonFireflightR33(Combatant target,HeroSkillR31 skill,int token,Bradaza.Combat.BradazaSourceAttackR76212 sourceAttack)
	{
		DragonPlayR33("WUDROGOTH_SPCF",0.08f);
		float started=Time.time;
		yield return DragonWaitR33(1.1f,token);
		// When the check fails, the skill ends before any effect, projectile or damage happens.
		if(!DragonTargetReadyR33(target,skill.range,token))yield break;
		DragonEffectR37("FX_DrogothFireFlight",dragonJawR33!=null?dragonJawR33.position:Actor.AimPoint,2);
		yield return DragonProjectileR33(dragonVisualR33.FireflightPrefab,"FIREFLIGHT_TRAIL",target,13,token,()=>{
			Vector3 c=target.transform.position;
			DragonEffectR37("FX_DrogothFlamingProjectileExplosion",c,2);
			DragonAreaDamageR70(c,skill.radius,skill.factor,true,sourceAttack);
			BradazaEnvironmentalFireR77.IgniteImpact(c,Mathf.Max(1.5f,skill.radius),4.5f,"Drakhor.Fireflight");
		});
		// Pads the skill out to the clip length. For example, a 2.14 s clip after 1.6 s elapsed
		// waits 0.54 s; if the flight took longer, Max clamps the wait to zero.
		yield return DragonWaitR33(Mathf.Max(0,DragonClipSecondsR37("WUDROGOTH_SPCF",2.14f)-(Time.time-started)),token);
	}
	/// <summary>
	/// Damages every enemy of Actor whose position is within radius of centre, boundary included.
	/// With impactPush, the amount Deal actually applied scales each push away from centre.
	/// </summary>
	private void DragonAreaDamageR70(Vector3 centre,float radius,float factor,bool impactPush=false,Bradaza.Combat.BradazaSourceAttackR76212 sourceAttack=default)
	{
		foreach(Combatant candidate in BradazaHeroWorldR31.Actors)
			if(BradazaHeroWorldR31.Enemy(Actor,candidate)&&BradazaHeroWorldR31.Distance(centre,candidate.transform.position)<=radius){
				float applied=Deal(candidate,factor,BradazaDamageKind.PlayerSpecial,sourceAttack:sourceAttack);
				if(impactPush)ImpactR76210(candidate,centre,applied,3f,1.1f,.7f);
			}
	}
	/// <summary>
	/// Moves a missile toward the target's current aim point each frame until it arrives, is
	/// blocked, times out, or the token or target becomes invalid. Only arrival runs the hit
	/// callback.
	/// </summary>
	private IEnumerator DragonProjectileR33(GameObject prefab,string effect,Combatant target,float speed,int token,Action hit)
	{
		// A missing prefab only logs; the callback never runs, so the skill deals no damage.
		if(prefab==null)
		{
			Debug.LogError("[BRADAZA R37] Ejderha kaynak mermi prefabı eksik: "+effect,this);
			yield break;
		}
		Vector3 start=dragonJawR33!=null?dragonJawR33.position:Actor.AimPoint;
		GameObject missile=UnityEngine.Object.Instantiate(prefab,start,Quaternion.LookRotation((target.AimPoint-start).normalized));
		if(effect=="FIREBALL_TRAIL")missile.AddComponent<BradazaDragonProjectileFacingR37>().ConfigureR37();
		missile.name="DragonLord_Source_"+effect;
		ownedFx.RemoveAll(x=>x==null);ownedFx.Add(missile);
		// Child colliders are switched off, so hits are decided only by the arrival distance check
		// below.
		foreach(Collider col in missile.GetComponentsInChildren<Collider>())col.enabled=false;
		BradazaFxBindingR316 binding=BradazaNativeFxR316.Find("DRAGON_R37:"+effect);
		BradazaNativeFxPlayerR316 fx=null;
		// With a native binding, the fx player ends the missile through FinishProjectile instead
		// of a plain Destroy.
		if(binding!=null){fx=missile.AddComponent<BradazaNativeFxPlayerR316>();fx.Configure(binding,Actor,target,target.AimPoint,0,8,1,true);}
		// Caps the flight at 8 seconds even if the target stays reachable.
		float deadline=Time.time+8;bool impacted=false;
		try{while(missile!=null&&DragonValidR33(token)&&target!=null&&target.IsAlive&&Time.time<deadline)
		{
			Vector3 delta=target.AimPoint-missile.transform.position;float step=speed*Time.deltaTime;
			// The 0.12 margin snaps the missile onto the target once it is within one step. At
			// speed 13 and 60 fps a step is about 0.217, so arrival triggers within about 0.337.
			if(delta.magnitude<=step+0.12f)
			{
				missile.transform.position=target.AimPoint;
				// Damage applies only if the target is still an enemy at arrival. impacted keeps
				// the finally block from destroying a missile that was handed to FinishProjectile
				// after a hit.
				if(BradazaHeroWorldR31.Enemy(Actor,target)){hit?.Invoke();impacted=true;}
				if(fx!=null)fx.FinishProjectile();else UnityEngine.Object.Destroy(missile);
				yield break;
			}
			// The projectile may cross a wall, live target, or teammate between frames. Leaving
			// the warning visual to continue for a few seconds would make its damage ownership lie.
			if(Physics.Linecast(missile.transform.position,missile.transform.position+delta.normalized*step,out RaycastHit viewBlocker,~0,QueryTriggerInteraction.Ignore))
			{
				Combatant c=viewBlocker.collider.GetComponentInParent<Combatant>();
				if(c!=Actor&&c!=target)yield break;
			}
			missile.transform.position+=delta.normalized*step;
			missile.transform.rotation=Quaternion.LookRotation(delta.normalized);
			yield return null;
		}}
		finally{if(!impacted&&missile!=null)UnityEngine.Object.Destroy(missile);}
	}
	/// <summary>
	/// Builds the area spec from the skill. Any target kind other than None, Enemy or Teleport
	/// counts as a cast area. DragonLordIdR33 replaces the card id for dragon lords that are not
	/// the venom variant.
	/// </summary>
	private BradazaAreaSpecR40 AreaR40(int slot){if(NativeElementalR76206)return NativeAreaSpecR76206(slot);HeroSkillR31 s=Card.skills[slot];
		bool cast=s.target!=HeroTargetR31.None&&s.target!=HeroTargetR31.Enemy&&s.target!=HeroTargetR31.Teleport;
		return BradazaAreaR40.Skill((IsDragonLordR33&&!VenomDragonR7620)?DragonLordIdR33:Card.id,slot,s.radius,s.range,cast);}
	/// <summary>
	/// Returns false when the slot has no area. Otherwise it enters targeting, cancels movement and
	/// attack orders, and sets blockedFrame one frame ahead, so BlocksPrimaryR31 stays true for the
	/// click that opened targeting.
	/// </summary>
	private bool BeginAreaR40(int slot){BradazaAreaSpecR40 spec=AreaR40(slot);if(!spec.Exists)return false;targetSlot=slot;areaR40=new GameObject("R40_YetenekAlani").AddComponent<BradazaAreaPreviewR40>();areaR40.Configure(spec,transform);motor.CancelDestination();GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
		// Three prompts: self-centred non-directional areas, directional areas, and ground points
		// chosen within range.
		string prompt=spec.self&&!spec.Directional?"alan karakterin çevresinde · Sol tık: kullan":spec.Directional?"imleçle yön seç · Sol tık: kullan":"menzil içindeki zemini seç · Sol tık: kullan";
		GetComponent<PlayerCombatController>()?.SetFeedbackR3115(Card.skills[slot].title+": "+prompt+" · Sağ tık/Esc: iptal",5);blockedFrame=Time.frameCount+1;return true;}
	/// <summary>
	/// For self-centred specs, validity is computed here: the pointer must be off UI, and
	/// directional ones also need a surface hit within length (lines) or radius plus 0.02. Other
	/// specs keep the targetValid set elsewhere.
	/// </summary>
	private void UpdateAreaR40(Vector2 pointer,Combatant target){if(areaR40==null)return;BradazaAreaSpecR40 spec=AreaR40(targetSlot);
		if(spec.self)targetValid=!BradazaPointerUtility.IsOverUi(pointer)&&(!spec.Directional||(hasSurface&&BradazaHeroWorldR31.Distance(transform.position,targetPoint)<=(spec.kind==BradazaAreaKindR40.Line?spec.length:spec.radius)+0.02f));
		// Self areas centre on the hero, others on the pointer point. Directional ones aim at the
		// pointer and the rest follow transform.forward.
		Vector3 center=spec.self?transform.position:targetPoint;Vector3 dir=spec.Directional?targetPoint-transform.position:transform.forward;areaR40.Show(center,dir,targetValid,spec.self||hasSurface);}
	private void ShowCastRangeR61(int slot)
	{
		if(Card==null||slot<0||slot>=Card.skills.Length){return;}
		BradazaAreaSpecR40 spec=AreaR40(slot);
		// A self area with a direction uses its line length or radius, a self area without one
		// gets 0, and anything else uses SkillRange. For example, a self line of length 6 draws a
		// ring of radius 6.
		float range=spec.Exists&&spec.self
			? (spec.Directional?(spec.kind==BradazaAreaKindR40.Line?spec.length:spec.radius):0f)
			: SkillRange(slot);
		// Ranges of 0.1 or less hide the ring instead of drawing a point-sized loop.
		if(range<=0.1f)
		{
			if(castRangeR61!=null)castRangeR61.gameObject.SetActive(false);
			return;
		}
		// The ring is created once and reused. A fallback material made here is owned by this
		// object and destroyed in ClearAreaR40.
		if(castRangeR61==null)
		{
			GameObject ring=new GameObject("R61_Yetenek_Menzili");
			castRangeR61=ring.AddComponent<LineRenderer>();
			castRangeR61.useWorldSpace=true;
			castRangeR61.loop=true;
			castRangeR61.positionCount=CastRangeSegmentsR61;
			castRangeR61.widthMultiplier=0.045f;
			Material material=Resources.Load<Material>("BradazaHeroRoomR40/AreaMaterial");
			if(material!=null)castRangeR61.sharedMaterial=material;
			else
			{
				Shader shader=Shader.Find("Sprites/Default");
				if(shader!=null)
				{
					castRangeFallbackMaterialR61=new Material(shader);
					castRangeR61.sharedMaterial=castRangeFallbackMaterialR61;
				}
			}
		}
		castRangeR61.gameObject.SetActive(true);
		Color color=Card.accent;color.a=0.7f;
		castRangeR61.startColor=castRangeR61.endColor=color;
		// Colour updates every call, but the points are rebuilt at most ten times a second.
		// Unscaled time keeps this throttle running while time scale is zero.
		if(Time.unscaledTime<nextCastRangeR61)return;
		nextCastRangeR61=Time.unscaledTime+0.1f;
		for(int i=0;i<CastRangeSegmentsR61;i++)
		{
			// Each point is projected onto the ground by a ray cast down from 80 units above, then
			// lifted 0.08 over the hit point.
			float angle=i*Mathf.PI*2f/64f;
			Vector3 point=transform.position
				+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*range;
			if(BradazaHeroWorldR31.Ground(new Ray(point+Vector3.up*80f,Vector3.down),transform,out RaycastHit hit))
			{
				point.y=hit.point.y;
			}
			castRangeR61.SetPosition(i,point+Vector3.up*0.08f);
		}
	}
	/// <summary>
	/// Destroys the preview, ring and fallback material. It resets the throttle so the next
	/// ShowCastRangeR61 rebuilds at once.
	/// </summary>
	private void ClearAreaR40(){if(areaR40!=null)Destroy(areaR40.gameObject);areaR40=null;
		if(castRangeR61!=null)Destroy(castRangeR61.gameObject);
		if(castRangeFallbackMaterialR61!=null)Destroy(castRangeFallbackMaterialR61);
		castRangeFallbackMaterialR61=null;castRangeR61=null;nextCastRangeR61=0f;
	}
	/// <summary>
	/// External control means a command source component was found by ConfigureBotR768. Movement
	/// and recovery then read from it instead of the motor.
	/// </summary>
	public bool ExternalControlR768=>commandSourceR768!=null;
	private bool MovingR768=>ExternalControlR768?commandSourceR768.IsMoving:motor!=null&&motor.IsMoving;
	public bool RecoveringR768=>CastingR31||Time.time<busyUntil;
	/// <summary>
	/// Fails with a reason unless a command source exists and the card has a hero and at least five
	/// skills. It binds the card if needed, then uses the dragon checks or requires the basic
	/// attack clip as a Base Layer state.
	/// </summary>
	public bool ConfigureBotR768(BradazaHeroCardR31 card,out string reason)
	{
		reason=null;
		commandSourceR768=GetComponent<Bradaza.Combat.IBradazaHeroCommandSourceR768>();
		if(commandSourceR768==null||card==null||card.hero==null||card.skills==null||card.skills.Length<5)
		{reason="Bot komutu veya kahraman kartı eksik.";return false;}
		if(Card!=card&&!SourceCardMatchesR76212(card))BindCardR768(card);
		if(IsDragonLordR33)return DragonBotReadyR76208(out reason);
		if(Card==null||animationDriver==null||!animationDriver.ReadyR314){reason=card.title+": hazır kahraman Animator bağlantısı yok.";return false;}
		AnimationClip basic=Card.ranged?Card.rangedAttack:Card.meleeAttack;
		if(basic==null||!animationDriver.HasClipR30(basic.name)||!animationDriver.Animator.HasState(0,Animator.StringToHash("Base Layer."+basic.name))){reason=card.title+": düz saldırı klibi eksik.";return false;}
		if(card.id=="SHELOB"&&!ShelobBotSourceReadyR76231(out reason))return false;
		return true;
	}
	/// <summary>
	/// Check order matters: Shelob's slot check runs before the passive early return. Wizard and
	/// dragon skills then use their own checks instead of the generic clip check below.
	/// </summary>
	public bool BotSkillReadyR768(int slot,out string reason)
	{
		reason=null;
		if(!ExternalControlR768||Card==null||slot<0||slot>=Card.skills.Length||Card.skills[slot]==null)
		{reason="Yetenek tanımı yok.";return false;}
		HeroSkillR31 skill=Card.skills[slot];
		if(Card.id=="SHELOB"&&!ShelobBotSkillReadyR76231(slot,out reason))return false;
		if(skill.passive)return true;
		if(WizardSourceSkillR76211(slot))return WizardReadyR76211(out reason);
		if(IsDragonLordR33)return DragonBotSkillReadyR76208(slot,out reason);
		AnimationClip clip=BradazaHeroAnimationR314.Resolve(animationDriver,Card,slot);
		BradazaFxBindingR316 presentation=BradazaNativeFxR316.Find("hero:"+skill.id);
		// Without an override id, the presentation binding may replace the resolved clip, and the
		// replacement must then exist in the Animator.
		if(string.IsNullOrEmpty(BradazaHeroAnimationR314.OverrideId(Card.id,slot)))clip=BradazaNativeFxR316.Clip(animationDriver,presentation,clip);
		if(clip==null||animationDriver==null||!animationDriver.ReadyR314||!animationDriver.Animator.HasState(0,Animator.StringToHash("Base Layer."+clip.name)))
		{reason=Card.title+" / "+skill.title+": animasyon klibi/controller eksik.";return false;}
		if(!BradazaWizardMotionR3111.Ready(presentation,animationDriver)){reason=Card.title+" / "+skill.title+": büyü hazırlık/kanal/bitiş klibi eksik.";return false;}
		if((Card.id=="K11"||Card.id=="K37")&&slot==4&&Card.summonPrefab==null){reason=Card.title+" / "+skill.title+": çağrı prefabı eksik.";return false;}
		return true;
	}
	/// <summary>
	/// Needs the loaded build source, a summon prefab and all six Shelob clips present both in the
	/// driver and as Base Layer states.
	/// </summary>
	private bool ShelobBotSourceReadyR76231(out string reason)
	{
		reason=null;
		BradazaShelobSourceR76231 source=BradazaShelobSourceR76231.Load();
		if(source==null){reason="Shelob: build kaynak tanımı eksik.";return false;}
		if(!source.Ready(out string sourceReason)){reason="Shelob: "+sourceReason;return false;}
		if(Card==null||Card.summonPrefab==null){reason="Shelob: örümcek yavrusu çağrı kaynağı eksik.";return false;}
		foreach(string clip in new[]{ShelobSummonClipR76231,ShelobPoisonClipR76231,ShelobWebClipR76231,ShelobWebRecoverClipR76231,ShelobTunnelEnterClipR76231,ShelobTunnelExitClipR76231})
		if(!ShelobBotClipReadyR76231(clip)){reason="Shelob: bot Animator durumunda gerçek klip eksik: "+clip;return false;}
		return true;
	}
	private bool ShelobBotSkillReadyR76231(int slot,out string reason)
	{
		reason=null;
		// Slot 3 needs no clip. Slot 4 needs the summon prefab and falls to the default case for
		// the summon clip.
		if(slot<0||slot>=5){reason="Shelob: yetenek yuvası geçersiz.";return false;}
		if(slot==3)return true;
		if(slot==4){if(Card==null||Card.summonPrefab==null){reason="Shelob / Örümcek Yavruları: çağrı kaynağı eksik.";return false;}}
		string[] clips;
		switch(slot)
		{
			case 0:clips=new[]{ShelobPoisonClipR76231};break;
			case 1:clips=new[]{ShelobWebClipR76231,ShelobWebRecoverClipR76231};break;
			case 2:clips=new[]{ShelobTunnelEnterClipR76231,ShelobTunnelExitClipR76231};break;
			default:clips=new[]{ShelobSummonClipR76231};break;
		}
		foreach(string clip in clips)
			if(!ShelobBotClipReadyR76231(clip)){reason="Shelob / "+Card.skills[slot].title+": gerçek klip/controller eksik: "+clip;return false;}
		return true;
	}
	private bool ShelobBotClipReadyR76231(string clip)
	=>animationDriver!=null&&animationDriver.Animator!=null&&animationDriver.ReadyR314&&animationDriver.HasClipR30(clip)&&animationDriver.Animator.HasState(0,Animator.StringToHash("Base Layer."+clip));
	/// <summary>
	/// Every rejection returns false before any facing, coroutine, cooldown or effect, so a bot can
	/// retry at once.
	/// </summary>
	public bool TryBotCastR768(int slot,Combatant target,Vector3 point)
	{
		if(!ExternalControlR768||!commandSourceR768.SimulationActive||Paused||!ActiveR31||Actor==null||!Actor.CanUseAbilitiesR29||RecoveringR768||slot<0||slot>=5||IsPassiveR31(slot)||RemainingR31(slot)>0||!BotSkillReadyR768(slot,out _))return false;
		// Rejects NaN or infinite points, which would poison the distance and map checks below.
		if(float.IsNaN(point.x)||float.IsNaN(point.y)||float.IsNaN(point.z)||float.IsInfinity(point.x)||float.IsInfinity(point.y)||float.IsInfinity(point.z))return false;
		HeroSkillR31 skill=Card.skills[slot];
		if(!SkillUnlockedR77(slot))return false;
		// Bot clients are accepted before any animation or persistent effect begins.  The
		// same range, line-of-sight, teleport navigability, and valid point rules as human
		// casting are enforced here; invalid commands receive no renderer, projectile,
		// cooldown, or health side effects and the bot may repath immediately.
		if(skill.target==HeroTargetR31.Enemy && (target==null||!CanTargetSkillR3120(slot,target,out _)))
			return false;
		BradazaAreaSpecR40 spec=AreaR40(slot);
		if(spec.Exists&&spec.self)
		{
			float maximum=spec.kind==BradazaAreaKindR40.Line?spec.length:spec.radius;
			// The 0.02 tolerance matches UpdateAreaR40. With radius 4, a point 4.02 away is
			// accepted and 4.03 is rejected.
			if(BradazaHeroWorldR31.Distance(transform.position,point)>maximum+0.02f)return false;
		}
		// Global ground skills skip the range limit and only need a valid map point; other
		// targeted, non-self skills must be within SkillRange plus 0.02.
		if(Bradaza.Heroes.R77.BradazaValenorSkillsR77.IsGlobalGroundTarget(Card.id,slot))
		{
			if(!Bradaza.Heroes.R77.BradazaValenorSkillsR77.ValidMapPoint(transform,point,out _))return false;
		}
		else if(skill.target!=HeroTargetR31.None&&!spec.self&&BradazaHeroWorldR31.Distance(transform.position,point)>SkillRange(slot)+0.02f)return false;
		if(skill.target==HeroTargetR31.Teleport&&!BradazaHeroWorldR31.SafeTeleport(Actor,point,skill.range))return false;
		if(target!=null&&!BradazaVisionRulesR762.CanSeeActor(target,Actor))return false;
		CancelTarget();if(target!=null)Face(target.transform.position);else Face(point);
		StartCoroutine(Cast(slot,target,point));
		// Cast may end at once. Success means it is still casting or the slot went on cooldown.
		return CastingR31||RemainingR31(slot)>0;
	}
	public void StopBotCombatR768()
	{
		if(!ExternalControlR768)return;
		BradazaHeroCardR31 card=Card;
		// BeforeSwitchR31 is followed by restoring Card, so the bot stays bound while combat state
		// is reset; the Animator is unpaused and idles only if alive.
		BeforeSwitchR31();
		Card=card;
		animationDriver?.Pause(false);
		if(Actor!=null&&Actor.IsAlive)animationDriver?.Idle();
	}
	public string BotDragonAnimationR76208=>NativeDragonR7620?nativeDragonR7620.CurrentClipR76208:dragonRequestedStateR38;
	/// <summary>
	/// Card variants need the native skeleton's mouth and chest and, when elemental, the element
	/// effects. Otherwise the model and animator must exist with all four listed states.
	/// </summary>
	private bool DragonBotReadyR76208(out string reason)
	{
		reason=null;
		if(BradazaDragonAppearanceR7620.Variant(Card.id)!=null)
		{
			if(!NativeDragonR7620||nativeDragonR7620.Mouth==null||nativeDragonR7620.Chest==null){reason=Card.title+": kaynak ejderha iskeleti/animasyon grafiği hazır değil.";return false;}
			if(NativeElementalR76206&&!BradazaDragonElementsFxR76206.Ready){reason=Card.title+": "+BradazaDragonElementsFxR76206.Missing;return false;}
		}
		else
		{
			if(dragonVisualR33==null||dragonModelR33==null||dragonAnimatorR33==null){reason=Card.title+": gerçek ejderha modeli/Animator bağlantısı eksik.";return false;}
			// Rebinds an uninitialised Animator before querying its states. On this path the hero
			// animation driver is also disabled as a side effect of the check.
			if(!dragonAnimatorR33.isInitialized){dragonAnimatorR33.Rebind();dragonAnimatorR33.Update(0);}
			foreach(string state in new[]{"WUDROGOTH_FLYA","WUDROGOTH_FLYB","WUDROGOTH_ATKA","WUDROGOTH_DIEK"})
				if(!DragonBotStateR76208(state)){reason=Card.title+": "+state+" animasyonu eksik.";return false;}
			if(animationDriver!=null)animationDriver.enabled=false;
		}
		// Both paths also need the air body active and an AimPoint child under the visual root.
		if(!OwnsDragonCruiseR76209||dragonAirR37==null||!dragonAirR37.ActiveR37||Actor.VisualRoot.transform.Find("AimPoint")==null){reason=Card.title+": hava gövdesi/hedef noktası bağlantısı eksik.";return false;}
		return true;
	}
	private bool DragonBotStateR76208(string state)
	{
		// Accepts the mapped state name with or without the Base Layer prefix.
		if(dragonAnimatorR33==null)return false;string hashState=DragonStateR33(state);
		return dragonAnimatorR33.HasState(0,Animator.StringToHash(hashState))||dragonAnimatorR33.HasState(0,Animator.StringToHash("Base Layer."+hashState));
	}
	private bool DragonBotSkillReadyR76208(int slot,out string reason)
	{
		if(!DragonBotReadyR76208(out reason))return false;
		if(NativeDragonR7620)
		{
			// Elemental dragons map slot 0 to Cast8, Red slot 1 to Fire, Red slot 2 to Cast2, slot
			// 4 to Cast4, and the rest to Cast1. For example, a non-Red slot 2 uses Dragon_Cast1.
			string clip=!NativeElementalR76206?
				(slot==4?"Dragon_Cast2":slot==1?"Dragon_Fire":slot==0?"Dragon_Cast8":"Dragon_Cast1"):
				(slot==0?"Dragon_Cast8":slot==1&&nativeElementR7620=="Red"?"Dragon_Fire":slot==2&&nativeElementR7620=="Red"?"Dragon_Cast2":slot==4?"Dragon_Cast4":"Dragon_Cast1");
			if(nativeDragonR7620.Length(clip)>0)return true;
			reason=Card.title+": "+clip+" eksik.";return false;
		}
		string[] source=slot==2?new[]{"WUDROGOTH_SPC1","WUDROGOTH_SPC2","WUDROGOTH_SPC3"}:slot==1?new[]{"WUDROGOTH_SPCB"}:slot==0?new[]{"WUDROGOTH_SPCA"}:new[]{"WUDROGOTH_SPCF"};
		foreach(string state in source)if(!DragonBotStateR76208(state)){reason=Card.title+" / "+Card.skills[slot].title+": "+state+" eksik.";return false;}
		// Slot 0 needs the fireball prefab and slot 4 the fireflight prefab that
		// DragonProjectileR33 instantiates.
		if((slot==0&&dragonVisualR33.FireballPrefab==null)||(slot==4&&dragonVisualR33.FireflightPrefab==null)){reason=Card.title+" / "+Card.skills[slot].title+": kaynak mermi prefabı eksik.";return false;}
		return true;
	}
/// <summary>
/// Disposes any previous owner first, so only one ice timeline holds iceSourceMoveNextR76212. The
/// returned owner is the enumerator the caller runs.
/// </summary>
private IEnumerator IceSourceTimelineR76212(IEnumerator timeline,Bradaza.Combat.BradazaSourceAttackR76212 attack)
{
	IceSourceCleanupR76212();
	var owner=new BradazaSourceTimelineR76212(timeline,attack,
		()=>iceSourceMoveNextR76212,value=>iceSourceMoveNextR76212=value);
	iceSourceTimelineOwnerR76212=owner;return owner;
}
private void IceSourceCleanupR76212()
{
	// The field is cleared before Dispose, and a throwing Dispose is logged rather than
	// propagated.
	var owner=iceSourceTimelineOwnerR76212;iceSourceTimelineOwnerR76212=null;
	if(owner==null)return;
	try{owner.Dispose();}
	catch(Exception exception){Debug.LogException(exception,this);}
}
/// <summary>
/// The stored ice move replaces the explicit attack only when all hold: the explicit attack has no
/// primary kind, the legacy kind is PlayerFrost, the card is ICE_DRAGON, and a move is stored.
/// </summary>
private Bradaza.Combat.BradazaSourceAttackR76212 ResolveIceSourceAttackR76212(
	Bradaza.Combat.BradazaSourceAttackR76212 explicitAttack,
	Bradaza.Combat.BradazaDamageKind legacyKind)
=>explicitAttack.Primary!=Bradaza.Combat.BradazaSourceDamageKindR76212.None
 ||legacyKind!=Bradaza.Combat.BradazaDamageKind.PlayerFrost
 ||Card==null||Card.id!="ICE_DRAGON"
 ||!iceSourceMoveNextR76212.HasValue
	?explicitAttack:iceSourceMoveNextR76212.Value;
	public BradazaHeroCardR31 Card{get;private set;} public Combatant Actor{get;private set;}
	private bool MobaBowR7615=>Bradaza.Combat.BradazaLocalPracticeR765.Contains(Actor)&&Bradaza.Combat.BradazaVisionRulesR762.Active&&(Card!=null)&&Card.ranged&&!sword&&(Card.id=="K22"||Card.id=="K23"||Card.id=="K30");
	/// <summary>
	/// The key comes from this component instance, so two heroes get different prefixes.
	/// </summary>
	private string Prefix=>"R31:"+UnityEngine.BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(this).ToString()+":";
	public bool ActiveR31=>Card!=null;
	public bool CastingR31=>casting||dragonBusyR33||Time.time<channelUntil;
	public bool TargetingR31=>targetSlot>=0;
	public bool ValidPointR31=>targetValid;
	public bool HasSurfaceR31=>hasSurface;
	public bool SingleMarkerR31=>true;
	/// <summary>
	/// Also true through the frame after blockedFrame was set by BeginAreaR40.
	/// </summary>
	public bool BlocksPrimaryR31=>TargetingR31||CastingR31||Time.frameCount<=blockedFrame;
	public bool BlocksMovementR31=>CastingR31;
	public float BasicRangeR31
	{
		get
		{
			if(Card==null)return 0f;
			// Card dragon variants are capped at 5: a basic range of 7 becomes 5. Dragon lords
			// keep the card value, and the rest go through combat tuning with sword forcing melee
			// range.
			if(BradazaDragonAppearanceR7620.Variant(Card.id)!=null)return Mathf.Min(Card.basicRange,5f);
			if(IsDragonLordR33)return Card.basicRange;
			return BradazaHeroCombatTuningR7616.BasicRange(Actor,Card.ranged&&!sword?Card.basicRange:Card.meleeRange,Card.ranged&&!sword,BradazaHeroCombatTuningR7616.IsBow(Card.id));
		}
	}
	public bool Sword=>sword;
	/// <summary>
	/// Dragon lords and non-sword ranged heroes can hit air targets with basic attacks.
	/// </summary>
	public bool BasicCanHitAirR37=>Card!=null&&(IsDragonLordR33||Card.ranged&&!sword);
}
}
