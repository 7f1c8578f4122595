/*
 * Runs the dragon forms' special abilities as coroutines: two ice-dragon sequences (a wing gust
 * and a homing flight shot) and the elemental casts of the native fire and ice dragons. Every cast
 * holds an integer token and re-checks it after each wait, so a newer cast or a cancel ends older
 * sequences at their next check. Damage reaches enemies through shared hit and burst helpers,
 * which apply slows, roots, freezes and knockbacks. Spawned missiles and effects are destroyed in
 * finally blocks, so a coroutine that is stopped early does not leave objects in the scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Bradaza.Core;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Characters.R27;
using Bradaza.EnvironmentFire.R77;
using Bradaza.Player;
namespace Bradaza.Heroes.R31
{
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31,IBradazaHeroPresentationR31,IBradazaAirAttackR37
    {
        /// <summary>
        /// Plays three clips in order and checks the token after every wait. The area hit uses slot
        /// 2 with push set, so only enemies in line of sight are struck.
        /// </summary>
        private IEnumerator IceDragonWingsR754(HeroSkillR31 skill, int token)
        {
            DragonPlayR33("WUDROGOTH_SPC1", 0.06f);
            // The wait is whatever DragonClipSecondsR37 returns for this clip, with 2f passed as
            // its second argument.
            yield return DragonWaitR33(DragonClipSecondsR37("WUDROGOTH_SPC1", 2f), token);
            if (!IceDragonCanCastR754(token)) yield break;
            DragonPlayR33("WUDROGOTH_SPC2", 0.06f);
            yield return DragonWaitR33(0.2f, token);
            if (!IceDragonCanCastR754(token)) yield break;
            IceDragonEffectR755("FX_WingsWind", transform.position + Vector3.up * 0.15f, 2f);
            IceDragonAreaR754(transform.position, skill.radius, skill.factor, 2, token, true);
            // Clamped to at least 0.1 s, so a zero or negative skill duration still gives a short
            // pause before the closing clip.
            yield return DragonWaitR33(Mathf.Max(0.1f, skill.duration), token);
            if (!IceDragonCanCastR754(token)) yield break;
            DragonPlayR33("WUDROGOTH_SPC3", 0.06f);
            yield return DragonWaitR33(DragonClipSecondsR37("WUDROGOTH_SPC3", 1.4f), token);
        }
        /// <summary>
        /// The closing wait subtracts the time already spent, so the sequence lasts about as long
        /// as the clip. For example, a 2.14 s clip with 1.6 s already gone leaves a 0.54 s wait.
        /// </summary>
        private IEnumerator IceDragonFlightR755(Combatant target, HeroSkillR31 skill, int token)
        {
            DragonPlayR33("WUDROGOTH_SPCF", 0.08f);
            float started = Time.time;
            yield return DragonWaitR33(1.1f, token);
            if (!IceDragonCanCastR754(token) || !DragonTargetReadyR33(target, skill.range, token)) yield break;
            IceDragonEffectR755("FX_DrogothFireFlight",dragonJawR33 != null ? dragonJawR33.position : Actor.AimPoint, 2f);
            // The hit callback reads the target's position when the missile arrives, not when it
            // is fired. Its slot-4 area is unpushed, so line of sight is not required.
            yield return IceDragonProjectileR755(dragonVisualR33.FireflightPrefab,"FIREFLIGHT_TRAIL",target,13f,token,()=>{Vector3 point=target.transform.position;IceDragonEffectR755("FX_DrogothFlamingProjectileExplosion",point,2f);IceDragonAreaR754(point,skill.radius,skill.factor,4,token,false);});
            yield return DragonWaitR33(Mathf.Max(0f,DragonClipSecondsR37("WUDROGOTH_SPCF",2.14f)-(Time.time-started)),token);
        }
        private IEnumerator IceDragonProjectileR755(GameObject prefab,string trail,Combatant target,float speed,int token,System.Action hit)
        {if(prefab==null){Debug.LogError("[BRADAZA R75.5] Ayazhor'un Drakhor ile ortak kaynak mermi prefabı eksik: "+trail,this);yield break;}
            // The missile starts at the jaw bone when one is assigned and at the actor's aim point
            // otherwise.
            Vector3 origin=dragonJawR33!=null?dragonJawR33.position:Actor.AimPoint; Vector3 dir=target.AimPoint-origin;
            // A near-zero direction cannot feed LookRotation, so the hero's own rotation is used
            // instead.
            Quaternion rotation=dir.sqrMagnitude>0.0001f?Quaternion.LookRotation(dir.normalized):transform.rotation;
            GameObject missile=Instantiate(prefab,origin,rotation); missile.name="Ayazhor_Source_"+trail; IceDragonOwnR754(missile);
            if(trail=="FIREBALL_TRAIL"){missile.AddComponent<BradazaDragonProjectileFacingR37>().ConfigureR37();}
            // All child colliders are turned off, so the missile never collides physically.
            // Obstacles are found by the raycast in the flight loop.
            foreach(Collider col in missile.GetComponentsInChildren<Collider>(true))col.enabled=false;
            BradazaIceDragonFxR754.Attach(missile);
            // The native trail effect is optional. Without a binding, the missile flies with only
            // the ice FX attached.
            BradazaFxBindingR316 binding=BradazaNativeFxR316.Find("DRAGON_R37:"+trail); BradazaNativeFxPlayerR316 visual=null;
            // The missile gives up after 8 s. The impacted flag tells the finally block whether
            // the missile has already been handed off or destroyed.
            if(binding!=null){visual=missile.AddComponent<BradazaNativeFxPlayerR316>(); visual.Configure(binding,Actor,target,target.AimPoint,0f,8f,1f,true); BradazaIceDragonFxR754.Native(visual);} float deadline=Time.time+8f; bool impacted=false;
            // Each frame the missile moves min(distance, speed·deltaTime) toward the target's
            // current aim point. At speed 13 and a 0.02 s frame, the step is 0.26, so it lands
            // once within 0.38. On landing it snaps to the target and runs the callback. If a
            // native visual exists, the visual is told to finish and the missile is left to it;
            // otherwise the missile is destroyed. A blocked path, timeout, cancel, or a target
            // that stops being an enemy ends the loop without a hit.
            try{while(missile!=null&&IceDragonCanCastR754(token)&&BradazaHeroWorldR31.Enemy(Actor,target)&&Time.time<deadline){Vector3 destination=target.AimPoint;Vector3 direction=destination-missile.transform.position;float distance=direction.magnitude;float step=Mathf.Min(distance,speed*Time.deltaTime);if(step>0f&&IceDragonBlockedR754(missile.transform.position,direction.normalized,step,target)) yield break;if(distance<=step+0.12f){missile.transform.position=destination;hit?.Invoke();if(!IceDragonCanCastR754(token)) yield break;impacted=true;if(visual!=null){visual.FinishProjectile();yield break;}Destroy(missile);yield break;}missile.transform.position+=direction.normalized*step;if(direction.sqrMagnitude>0.0001f)missile.transform.rotation=Quaternion.LookRotation(direction.normalized);yield return null;}}
            finally{if(!impacted&&missile!=null)Destroy(missile);}
        }
        /// <summary>
        /// Casts through every layer and ignores triggers and the hero's own hierarchy. Any other
        /// collider blocks unless it belongs to the caster or the intended target, including
        /// colliders with no Combatant at all, such as scenery.
        /// </summary>
        private bool IceDragonBlockedR754(Vector3 origin,Vector3 direction,float distance,Combatant intendedTarget)
        {foreach(RaycastHit hit in Physics.RaycastAll(origin,direction,distance,~0,QueryTriggerInteraction.Ignore)){if(hit.collider==null||hit.collider.transform.IsChildOf(transform))continue;Combatant c=hit.collider.GetComponentInParent<Combatant>();if(c!=Actor&&c!=intendedTarget)return true;}return false;}
        /// <summary>
        /// Stops partway through the actor list if the token becomes invalid. When push is set,
        /// each enemy must also be in line of sight.
        /// </summary>
        private void IceDragonAreaR754(Vector3 point,float radius,float factor,int slot,int token,bool push)
        {foreach(Combatant c in BradazaHeroWorldR31.Actors){if(!IceDragonCanCastR754(token)) return;if(BradazaHeroWorldR31.Enemy(Actor,c)&&BradazaHeroWorldR31.Distance(point,c.transform.position)<=radius&&(!push||BradazaHeroWorldR31.LineOfSight(Actor,c)))IceDragonHitR754(c,factor,slot,token,point);}}
        /// <summary>
        /// Damage is credited to the card skill in the given slot. Nothing else happens if no
        /// damage landed or the cast ended. Slots 0, 2 and 4 knock back: distance 3 for slot 2 and
        /// 2 otherwise, height 1.25 for slot 4. Only slot 0 pushes directly away from the hero.
        /// Slot 4 freezes non-boss enemies for 2 s; every other case slows for 2 s.
        /// </summary>
        private void IceDragonHitR754(Combatant target,float factor,int slot,int token,Vector3? impactCentreR76210=null)
        {if(!IceDragonCanCastR754(token)||!BradazaHeroWorldR31.Enemy(Actor,target))return;using(BradazaStatusSourceR40.Use(Card.skills[slot].icon,Card.skills[slot].title,Card.skills[slot].id)){float applied=Deal(target,Mathf.Max(0f,factor),BradazaDamageKind.Ice,-1f,false,default);if(applied<=0f||!IceDragonCanCastR754(token)||!BradazaHeroWorldR31.Enemy(Actor,target))return;if(slot==0||slot==2||slot==4)ImpactR76210(target,impactCentreR76210??target.transform.position,applied,slot==2?3f:2f,slot==4?1.25f:1f,0.65f,slot==0?target.transform.position-transform.position:Vector3.zero);if(slot==4&&!BradazaHeroWorldR31.Boss(target))target.ApplyFreeze(2f);else BradazaHeroWorldR31.Slow(target,IceDragonSlowR754,2f);}}
        /// <summary>
        /// True only in native dragon form with one of the two elemental card ids.
        /// </summary>
        private bool NativeElementalR76206 { get { return NativeDragonR7620 && Card != null && (Card.id == "NATIVE_FIRE_DRAGON" || Card.id == "NATIVE_ICE_DRAGON"); } }
        /// <summary>
        /// Returns the default spec, meaning no ground area, for passive skills, enemy-targeted
        /// skills and skills with no positive radius.
        /// </summary>
        private BradazaAreaSpecR40 NativeAreaSpecR76206(int slot)
        { HeroSkillR31 skill = Card.skills[slot]; if (skill.passive || skill.target == HeroTargetR31.Enemy || skill.radius <= 0f) return default; return new BradazaAreaSpecR40 { kind = BradazaAreaKindR40.Ground, radius = skill.radius, self = skill.target == HeroTargetR31.Self }; }
        /// <summary>
        /// Changes the outputs only when the pointer picks an enemy with an active air body. The
        /// target point is then moved down to the ground beneath it by a ray cast from 80 units
        /// above. Range is checked both by the targeting rules and by ground distance, with 0.02 of
        /// tolerance.
        /// </summary>
        private void NativeAirTargetR76206(Vector2 pointer,int slot,ref Combatant target,ref string reason)
        { Combatant candidate = BradazaHeroWorldR31.Pick(pointer, Actor); if (!BradazaHeroWorldR31.Enemy(Actor, candidate) || candidate.GetComponent<BradazaAirBodyR37>()?.ActiveR37 != true) return; target = candidate; targetPoint = candidate.transform.position; if (BradazaHeroWorldR31.Ground(new Ray(targetPoint + Vector3.up * 80f, Vector3.down), transform, out RaycastHit hit)) targetPoint = hit.point; hasSurface = true; targetValid = BradazaTargetingR3115.CanHit(Actor, candidate, SkillRange(slot), out reason) && BradazaHeroWorldR31.Distance(transform.position, targetPoint) <= SkillRange(slot) + 0.02f; }
        /// <summary>
        /// Only the x and z offsets reach InColumn, so height does not count. A body without a
        /// radius component counts as radius 0.
        /// </summary>
        private bool NativeInAreaR76206(Combatant enemy,Vector3 point,float radius)
        { if (!BradazaHeroWorldR31.Enemy(Actor, enemy)) return false; Vector3 offset = enemy.transform.position - point; float enemyRadius = enemy.GetComponent<ICombatBodyRadius>()?.CombatBodyRadius ?? 0f; return BradazaNativeDragonRulesR7620.InColumn(offset.x, offset.z, enemyRadius, radius); }
        /// <summary>
        /// Damage uses the snapshot taken at cast start.
        /// </summary>
        private void NativeHitR76206(Combatant enemy,HeroSkillR31 skill,float factor,float snapshot,float slow=0f,float root=0f,bool push=false,Vector3? impactOrigin=null,Vector3? pushDirection=null,float pushDistance=3f,float pushHeight=0.9f,float pushFlight=0.65f,HashSet<Combatant> impacted=null,BradazaSourceAttackR76212 sourceAttack=default)
        {
            if (Actor == null || !Actor.IsAlive || !BradazaHeroWorldR31.Enemy(Actor,enemy)) return;
            // Status effects are skipped once the hit has killed the enemy.
            float applied = Deal(enemy,factor,NativeKindR7620,snapshot,false,sourceAttack); if (!enemy.IsAlive) return;
            // When an impacted set is passed, each enemy is knocked back at most once. It is added
            // to the set only if ImpactR76210 reports success, so a failed knockback can still
            // happen on a later wave.
            using (BradazaStatusSourceR40.Use(skill.icon,skill.title,skill.id)) { if (slow>0f) BradazaHeroWorldR31.Slow(enemy,slow,3f); if (root>0f) BradazaHeroWorldR31.Root(enemy,root); if (push && (impacted==null || !impacted.Contains(enemy)) && ImpactR76210(enemy,impactOrigin??transform.position,applied,pushDistance,pushHeight,pushFlight,pushDirection??Vector3.zero) && impacted!=null) impacted.Add(enemy); }
        }
        /// <summary>
        /// The caster's death stops the loop partway through. With burn, every survivor in the area
        /// also gets the fire damage-over-time effect from the same skill.
        /// </summary>
        private void NativeBurstR76206(Vector3 point,HeroSkillR31 skill,float factor,float snapshot,float slow=0f,float root=0f,bool push=false,bool burn=false,float pushDistance=3f,float pushHeight=0.9f,float pushFlight=0.65f,HashSet<Combatant> impacted=null,BradazaSourceAttackR76212 sourceAttack=default)
        { foreach (Combatant enemy in BradazaHeroWorldR31.Actors) { if (Actor == null || !Actor.IsAlive) return; if (NativeInAreaR76206(enemy,point,skill.radius)) { NativeHitR76206(enemy,skill,factor,snapshot,slow,root,push,point,null,pushDistance,pushHeight,pushFlight,impacted,sourceAttack); if (burn && enemy.IsAlive) { using (BradazaStatusSourceR40.Use(skill.icon,skill.title,skill.id)) Dot(enemy,"varkhorEmberR76206",0.12f,3,BradazaDamageKind.Fire,sourceAttack); } } } }
        /// <summary>
        /// Accepts slots 0, 1, 2 and 4 only. Everything is validated before the token is taken, so
        /// a rejected cast leaves cooldown and state unchanged. Incrementing the token invalidates
        /// every running dragon coroutine. Attack damage is captured once, so buffs gained mid-cast
        /// do not change this cast's damage.
        /// </summary>
        private IEnumerator NativeElementCastR76206(int slot,Combatant target,Vector3 point)
        { if (slot < 0 || slot >= 5 || slot == 3 || !NativeElementalR76206) yield break; HeroSkillR31 skill = Card.skills[slot]; bool ice = nativeElementR7620 == "Blue"; BradazaSourceAttackR76212 sourceAttack = SourceSkillAttackR76212(slot); if (!BradazaDragonElementsFxR76206.Ready) { GetComponent<PlayerCombatController>()?.SetFeedbackR3115("Efekt kaynağı eksik: " + BradazaDragonElementsFxR76206.Missing, 5f); yield break; } if (skill.target == HeroTargetR31.Enemy && !ValidEnemy(target, SkillRange(slot))) yield break; if (skill.target == HeroTargetR31.Ground && BradazaHeroWorldR31.Distance(transform.position, point) > SkillRange(slot) + 0.02f) yield break; int token = ++dragonAttackTokenR33; float snapshot = Actor.AttackDamage; BreakStealth(); casting = dragonBusyR33 = true; GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115(); motor?.CancelDestination(); if (target != null) Face(target.transform.position); else if (skill.target != HeroTargetR31.Self) Face(point); ready[slot] = Time.time + skill.cooldown; abilities?.NotifyR31();
            // The ice dragon uses the generic pose for slots 1 and 2, while the fire dragon has
            // its own poses.
            string poseName = slot == 0 ? "Dragon_Cast8" : slot == 1 && !ice ? "Dragon_Fire" : slot == 2 && !ice ? "Dragon_Cast2" : slot == 4 ? "Dragon_Cast4" : "Dragon_Cast1";
            float poseSeconds = slot == 0 ? 0.85f : slot == 1 && !ice ? 1.5f : slot == 2 && !ice ? WizardIstariImpactR76211 : slot == 4 && ice ? 3.4f : 1.4f;
            float poseEndsAt = Time.time + poseSeconds;
            // Playback speed is clip length divided by pose time, so the pose fills its window. A
            // 2.8 s clip over 1.4 s plays at speed 2.
            nativeDragonR7620.Play(poseName, slot == 1 && !ice, 0.16f, nativeDragonR7620.Length(poseName) / poseSeconds);
            // Damage effects begin only after this windup, which is 0.65 s for the fire slot 2 and
            // 0.4 s for most casts.
            float windup = slot == 0 ? 0.28f : slot == 2 && !ice ? 0.65f : 0.4f;
            // Recovery runs only while this cast's token is still current, so a cast that replaced
            // it keeps its state.
            try
            {
                yield return NativeWaitR7620(windup, token, true); if (!DragonCanCastR37(token)) yield break;
                // The final branch can only be slot 4, because slot 3 is rejected earlier. Ice
                // slot 2 buffs the caster's incoming modifier to 0.75 and shows armour on the
                // chest, while fire slot 2 bursts around the hero with knockback.
                if (slot == 0) { yield return NativeElementProjectileR76206(target, skill, token, ice, snapshot, sourceAttack); yield return NativeWaitR7620(0.12f, token, true); }
                else if (slot == 1) { if (ice) yield return NativeSnowWaveR76206(target, point, skill, snapshot, sourceAttack, token); else yield return NativeFireBreathR76206(target, point, skill, token, snapshot, sourceAttack); }
                else if (slot == 2) { if (ice) { using (BradazaStatusSourceR40.Use(skill.icon, skill.title, skill.id)) Buff(Actor, "nivorArmourR76206", "nativeIceArmour", new BradazaSkillModifiersR29 { incoming = 0.75f }, skill.duration); NativeOwnR7620(BradazaDragonElementsFxR76206.Armour(nativeDragonR7620.Chest, skill.duration)); yield return NativeWaitR7620(0.55f, token, true); } else { NativeOwnR7620(BradazaDragonElementsFxR76206.Impact(Actor.AimPoint, false, skill.radius)); NativeBurstR76206(transform.position, skill, skill.factor, snapshot, push: true, pushDistance: 3f, pushHeight: 1.1f, pushFlight: 0.7f, impacted: null, sourceAttack: sourceAttack); yield return NativeWaitR7620(poseSeconds - windup, token, true); } }
                else { if (ice) yield return NativeCrystalSiegeR76206(point, skill, token, snapshot, sourceAttack); else yield return NativeVolcanicFallR76206(point, skill, token, snapshot, sourceAttack); }
                // Pads the remaining time so the pose reaches its planned end even when the effect
                // finished early.
                yield return NativeWaitR7620(Mathf.Max(0f, poseEndsAt - Time.time), token, true);
            }
            finally { if (DragonValidR33(token)) NativeRecoverR7620(); }
        }
        /// <summary>
        /// The shot moves at 32 units per second toward the target's current aim point and hits
        /// within 0.35, with a 2.8 s limit. On arrival it deals damage only if the target is still
        /// an enemy in line of sight. Ice strikes that single target with a slow, root and
        /// knockback; fire bursts in an area with burn and ignites the ground. The shot is always
        /// destroyed in the finally block.
        /// </summary>
        private IEnumerator NativeElementProjectileR76206(Combatant target,HeroSkillR31 skill,int token,bool ice,float snapshot,BradazaSourceAttackR76212 sourceAttack) { if (!ValidEnemy(target, skill.range)) yield break; GameObject shot=BradazaDragonElementsFxR76206.Projectile(nativeDragonR7620.Mouth.position,ice,ice?2.4f:1.1f,3f); NativeOwnR7620(shot); float deadline=Time.time+2.8f; try{while(shot!=null&&DragonCanCastR37(token)&&target!=null&&target.IsAlive&&Time.time<deadline){Vector3 aim=target.AimPoint;Vector3 direction=aim-shot.transform.position;if(direction.sqrMagnitude>0.001f)shot.transform.rotation=Quaternion.LookRotation(direction);shot.transform.position=Vector3.MoveTowards(shot.transform.position,aim,32f*Time.deltaTime);if(Vector3.Distance(shot.transform.position,aim)<=0.35f){if(BradazaHeroWorldR31.Enemy(Actor,target)&&BradazaTargetingR3115.LineOfSight(Actor,target)){NativeOwnR7620(BradazaDragonElementsFxR76206.Impact(aim,ice,ice?1.5f:skill.radius));if(ice)NativeHitR76206(target,skill,skill.factor,snapshot,0.25f,0.65f,true,target.transform.position,target.transform.position-transform.position,WizardLightningPreparationR76211,0.8f,0.65f,sourceAttack:sourceAttack);else{NativeBurstR76206(target.transform.position,skill,skill.factor,snapshot,push:true,burn:true,sourceAttack:sourceAttack);BradazaEnvironmentalFireR77.IgniteImpact(target.transform.position,Mathf.Max(1.25f,skill.radius),3.5f,"Varkhor.Fireball");}}yield break;}yield return null;}}finally{if(shot!=null)Destroy(shot);} }
        /// <summary>
        /// Damage comes in six pulses of factor/6, at 0.55 s plus 0.4 s per pulse (0.55, 0.95, up
        /// to 2.55 s). If the duration ends first, the pulses still owed fire at once after the
        /// loop, so an uncancelled breath always deals the full factor. Only the first pulse
        /// ignites the ground. The stream aims at the target while it is in the area and at the
        /// ground point otherwise.
        /// </summary>
        private IEnumerator NativeFireBreathR76206(Combatant target,Vector3 point,HeroSkillR31 skill,int token,float snapshot,BradazaSourceAttackR76212 sourceAttack)
        { GameObject stream=BradazaNativeDragonFxR7620.Stream(nativeDragonR7620.Mouth,point+Vector3.up*0.4f,"Red",skill.duration,skill.radius); GameObject field=BradazaDragonElementsFxR76206.Burn(point,skill.radius,skill.duration); NativeOwnR7620(stream);NativeOwnR7620(field); BradazaNativeDragonFxR7620 aim=stream!=null?stream.GetComponent<BradazaNativeDragonFxR7620>():null; float start=Time.time; int pulse=0; try{while(Time.time-start<skill.duration&&DragonCanCastR37(token)){if(aim!=null)aim.AimAtR76206(NativeInAreaR76206(target,point,skill.radius)?target.AimPoint:point+Vector3.up*0.4f);while(pulse<6&&Time.time-start>=0.55f+pulse*0.4f&&DragonCanCastR37(token)){if(pulse==0)BradazaEnvironmentalFireR77.IgniteExistingField(point,Mathf.Max(1.2f,skill.radius),Mathf.Max(2f,skill.duration),"Varkhor.FireBreath");NativeBurstR76206(point,skill,skill.factor/6f,snapshot,sourceAttack: sourceAttack);pulse++;}yield return null;}while(pulse<6&&DragonCanCastR37(token)){if(pulse==0)BradazaEnvironmentalFireR77.IgniteExistingField(point,Mathf.Max(1.2f,skill.radius),Mathf.Max(2f,skill.duration),"Varkhor.FireBreath");NativeBurstR76206(point,skill,skill.factor/6f,snapshot,sourceAttack: sourceAttack);pulse++;}}finally{if(stream!=null)Destroy(stream);if(field!=null)Destroy(field);}
        }
        /// <summary>
        /// Three waves, each dealing factor/3 after a 0.25 s bloom, with a slow on every wave and a
        /// 1 s root only on the last. The shared set lets each enemy be knocked back once across
        /// all three waves. Enemies in the area with an active air body get an extra impact effect.
        /// </summary>
        private IEnumerator NativeCrystalSiegeR76206(Vector3 point,HeroSkillR31 skill,int token,float snapshot,BradazaSourceAttackR76212 sourceAttack) { HashSet<Combatant> impacted=new HashSet<Combatant>(); for(int wave=0;wave<3;wave++){if(!DragonCanCastR37(token))yield break;GameObject bloom=BradazaDragonElementsFxR76206.Bloom(point,skill.radius,0.95f); NativeOwnR7620(bloom); yield return NativeWaitR7620(0.25f,token,true);if(!DragonCanCastR37(token)){if(bloom!=null)Destroy(bloom);yield break;}NativeBurstR76206(point,skill,skill.factor/3f,snapshot,0.35f,wave==2?1f:0f,true,pushDistance:WizardLightningPreparationR76211,pushHeight:1.1f,pushFlight:0.75f,impacted:impacted,sourceAttack:sourceAttack);foreach(Combatant enemy in BradazaHeroWorldR31.Actors)if(NativeInAreaR76206(enemy,point,skill.radius)&&enemy.GetComponent<BradazaAirBodyR37>()?.ActiveR37==true)NativeOwnR7620(BradazaDragonElementsFxR76206.Impact(enemy.AimPoint,true,1.5f));yield return NativeWaitR7620(0.75f,token,true);} }
    }
}
