/*
 * Coroutines run the dragon-form hero's skills: timed area damage, fire and ice breath, a
 * travelling snow wave, and the DragonAttack dispatcher. DragonAttack takes a fresh token, marks
 * the hero busy and casting, starts the cooldown, and then yields to one per-slot coroutine. The
 * breath coroutines check that token every frame through DragonCanCastR37 or IceDragonCanCastR754.
 * Their finally blocks release the effect when the token still passes and cancel it when it does
 * not. Spawned effects go to ownedFx or to an owning helper, and the finally in DragonAttack
 * clears casting only for the newest token.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Core;
using Bradaza.FX.R40;
using UnityEngine;
using Bradaza.Player;
using Bradaza.Art.R52;
using UnityEngine.Rendering.Universal;
using Bradaza.Characters.R27;
using Bradaza.Enemies;

namespace Bradaza.Heroes.R31 {
  public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37 {
    /// <summary>
    /// There are two paths. The native rain path fires one shot per tick, each dealing damage .35s
    /// after it lands. For example, ticks=4 and seconds=3 give a 1s spacing: .35s until the hit,
    /// then .65s until the next shot.
    /// </summary>
    IEnumerator DragonAreaOverTime(BradazaDamageKind kind, int ticks, float seconds, Vector3 point, float radius, BradazaSourceAttackR76212 sourceAttack, float factor, float slow, float leech) {
      BradazaStatusSourceR40.Info statusCause = BradazaStatusSourceR40.Current;
      string rainId="hero:"+Card.skills[4].id;
      bool native=sourcePresentationR316 && kind == BradazaDamageKind.Explosion && BradazaNativeFxR316.HasProjectile(rainId);
      if(native){
        float damage=Actor.AttackDamage;
        // Attack damage is read once here, so later stat changes do not alter the remaining ticks.
        System.Action<Combatant> damageTarget=delegate(Combatant a){ Deal(a, factor, kind, damage, false, sourceAttack); };
        // With ticks=1 the spacing is the whole duration, and with ticks<=0 the loop never runs.
        float projectileDuration=ticks>1?seconds/(ticks-1):seconds; int shot=0;
        while(shot<ticks){
          if(!Actor.IsAlive||!ActiveR31) yield break;
          GameObject rain=BradazaNativeFxR316.Rain(rainId, Actor, point, radius); if(rain!=null) ownedFx.Add(rain);
          yield return new WaitForSeconds(.35f);
          if(!Actor.IsAlive||!ActiveR31) yield break;
          FieldTargetsR52(point, radius, damageTarget);
          // There is no wait after the last shot. The .01 floor keeps the wait positive when the
          // spacing is shorter than the .35s impact delay.
          if(shot+1<ticks) yield return new WaitForSeconds(Mathf.Max(.01f, projectileDuration-.35f));
          shot++;
        }
        yield break;
      }
      // In the fallback path, the first tick is due at start. Three ticks, or four ticks over 4s,
      // force a 1s spacing. For example, 4 ticks over 4s would otherwise space them 1.33s apart,
      // but here they land at 0, 1, 2 and 3s.
      FxRing(point, radius, seconds); float start=Time.time, end=start+seconds, tickTime=start; int tick=0; float healed=0f; float snapshot=Actor.AttackDamage; float aiInterval=ticks>1?seconds/(ticks-1):seconds; if(ticks==3||(ticks==4&&seconds==4f)) aiInterval=1f;
      while(Time.time<=end&&ActiveR31&&Actor.IsAlive){
        if(slow > 0f){
          // The callback does nothing, and the pass runs inside the status cause captured when the
          // coroutine began.
          using(BradazaStatusSourceR40.Use(statusCause)) FieldTargetsR52(point,radius,delegate(Combatant enemy){});
        }
        // The inner loop catches up on every tick that has come due, so a long frame still
        // delivers each tick.
        while(tick<ticks&&Time.time>=tickTime){ tick++; tickTime=start+tick*aiInterval; FieldTargetsR52(point,radius,delegate(Combatant enemy){ Deal(enemy, factor, kind, snapshot, false, sourceAttack); }); }
        yield return new WaitForSeconds(.05f);
      }
      // Ticks not yet dealt when the time runs out or the skill goes inactive are dealt at once,
      // provided the actor is alive.
      while(tick<ticks&&Actor.IsAlive){ tick++; FieldTargetsR52(point,radius,delegate(Combatant enemy){ Deal(enemy, factor, kind, snapshot, false, sourceAttack); }); }
    }

    IEnumerator DragonBreathR33(HeroSkillR31 skill, Vector3 point, int token, BradazaSourceAttackR76212 sourceAttack) {
      DragonPlayR33("WUDROGOTH_SPCB", .08f);
      Vector3 aim=point+Vector3.up*.6f;
      BradazaNativeFxPlayerR316 fx=BradazaNativeFxR316.Begin("DRAGON_R37:BREATH", Actor, null, aim, 0f, skill.duration, 4.67f);
      if(fx!=null) ownedFx.Add(fx.gameObject);
      float start=Time.time; int pulses=0; float clip=DragonClipSecondsR37("WUDROGOTH_SPCB", 4.67f);
      try {
        while(Time.time-start<clip&&DragonCanCastR37(token)){
          Vector3 head=dragonHeadR33!=null?dragonHeadR33.position:Actor.AimPoint;
          Vector3 dir=aim-head;
          if(fx!=null) fx.AimDirectionR37(dir);
          float elapsed=Time.time-start;
          // The gap is a third of the larger of IceDragonSlowR754 and the skill duration. With a
          // 3s gap base, pulses land at 1.3, 2.3 and 3.3s, but only while the clip is still
          // running. Each pulse deals a third of the factor.
          if(pulses<3&&elapsed>=1.3f+pulses*(Mathf.Max(IceDragonSlowR754, skill.duration)/3f)){
            // Only the first pulse ignites ground fire, with a radius of at least 1.2 and a
            // duration of at least 3s.
            if(pulses==0) Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77.IgniteImpact(point, Mathf.Max(1.2f, skill.radius), Mathf.Max(3f, skill.duration+.8f), "Drakhor.FireBreath");
            pulses++;
            DragonAreaDamageR70(point, skill.radius, skill.factor/3f, false, sourceAttack);
          }
          yield return null;
        }
      } finally {
        // A cast that ends while its token is still valid releases the effect, while an
        // interrupted or superseded cast cancels it.
        if(fx!=null){ if(DragonCanCastR37(token)) fx.Release(true); else fx.Cancel(); }
      }
    }

    IEnumerator IceDragonBreathR754(HeroSkillR31 skill, Vector3 point, int token) {
      DragonPlayR33("WUDROGOTH_SPCB", .08f);
      Vector3 aim=point+Vector3.up*.6f;
      BradazaNativeFxPlayerR316 fx=BradazaNativeFxR316.Begin("DRAGON_R37:BREATH", Actor, null, aim, 0f, skill.duration, 4.67f);
      if(fx!=null){ IceDragonOwnR754(fx.gameObject); BradazaIceDragonFxR754.Native(fx); }
      float start=Time.time; int pulses=0; float clip=DragonClipSecondsR37("WUDROGOTH_SPCB", 4.67f);
      float pulseGap=Mathf.Max(IceDragonSlowR754, skill.duration)/3f;
      try {
        while(Time.time-start<clip&&IceDragonCanCastR754(token)){
          Vector3 head=dragonHeadR33!=null?dragonHeadR33.position:Actor.AimPoint;
          if(fx!=null) fx.AimDirectionR37(aim-head);
          float elapsed=Time.time-start;
          // Unlike the fire breath, a while loop here lets a slow frame fire several overdue
          // pulses.
          while(pulses<3&&elapsed>=1.3f+pulses*pulseGap&&IceDragonCanCastR754(token)){ pulses++; IceDragonAreaR754(point, skill.radius, skill.factor/3f, 1, token, false); }
          yield return null;
        }
        // After the clip ends, any pulses whose scheduled time fits inside the clip are still
        // delivered.
        while(pulses<3&&IceDragonCanCastR754(token)&&1.3f+pulses*pulseGap<=clip){ pulses++; IceDragonAreaR754(point, skill.radius, skill.factor/3f, 1, token, false); }
      } finally {
        if(fx!=null){ if(IceDragonCanCastR754(token)) fx.Release(true); else fx.Cancel(); }
      }
    }

    IEnumerator NativeSnowWaveR76206(Bradaza.Combat.Combatant target, Vector3 point, HeroSkillR31 skill, float snapshot, BradazaSourceAttackR76212 sourceAttack, int token) {
      bool airborne=target!=null&&target.GetComponent<BradazaAirBodyR37>()?.ActiveR37==true;
      Vector3 from=airborne?nativeDragonR7620.Mouth.position:transform.position+Vector3.up*.25f;
      Vector3 to=airborne?target.AimPoint:point+Vector3.up*.25f;
      // The wave travels at 13 units per second, taking at least .15s. For example, a distance of
      // 6.5 takes .5s.
      float travel=Mathf.Max(.15f, BradazaHeroWorldR31.Distance(from, to)/13f);
      float elapsed=0f;
      GameObject wave=BradazaDragonElementsFxR76206.SnowWave(from, to-from, skill.radius);
      NativeOwnR7620(wave);
      // Each enemy is hit at most once per wave.
      HashSet<Combatant> hit=new HashSet<Combatant>();
      Vector3 previous=from;
      try {
        while(elapsed<travel&&wave!=null&&DragonCanCastR37(token)){
          elapsed=Mathf.Min(travel, elapsed+Time.deltaTime);
          Vector3 current=Vector3.Lerp(from, to, elapsed/travel);
          wave.transform.position=current;
          Combatant[] actors=BradazaHeroWorldR31.Actors;
          for(int i=0;i<actors.Length;i++){
            Combatant enemy=actors[i];
            if(!BradazaHeroWorldR31.Enemy(Actor, enemy)||hit.Contains(enemy)) continue;
            ICombatBodyRadius bodyRadiusSource=enemy.GetComponent<ICombatBodyRadius>();
            float bodyRadius=bodyRadiusSource==null?0f:bodyRadiusSource.CombatBodyRadius;
            Vector3 p=enemy.transform.position;
            // Testing the segment from the previous to the current position on XZ means fast
            // movement cannot skip an enemy. Body radius widens the band.
            if(BradazaDragonElementRulesR76206.InWave(previous.x, previous.z, current.x, current.z, p.x, p.z, skill.radius+bodyRadius)){
              hit.Add(enemy);
              NativeHitR76206(enemy, skill, skill.factor, snapshot, .5f, 0f, true, previous, to-from, 2f, .55f, .55f, null, sourceAttack);
              NativeOwnR7620(BradazaDragonElementsFxR76206.Impact(enemy.AimPoint, true, 1f));
            }
          }
          previous=current;
          yield return null;
        }
      } finally {
        // The wave object is destroyed however the loop exits.
        if(wave!=null) Destroy(wave);
      }
    }

    IEnumerator DragonAttack(int slot, Bradaza.Combat.Combatant target, Vector3 point) {
      if (NativeDragonR7620) {
        yield return NativeCastR7620(slot,target,point);
        yield break;
      }
      // The non-native path has no slot 3 skill and needs the dragon visual.
      if(slot == 3 || dragonVisualR33 == null) yield break;
      HeroSkillR31 skill=Card.skills[slot];
      BradazaSourceAttackR76212 sourceAttack=SourceSkillAttackR76212(slot);
      // Incrementing the token invalidates any earlier cast still in flight.
      int token=++dragonAttackTokenR33; BreakStealth(); dragonBusyR33=casting=true;
      PlayerCombatController skillGuard=GetComponent<PlayerCombatController>();
      skillGuard?.CancelAttackOrderR3115();
      if (motor != null) motor.CancelDestination();
      if (target != null) Face(target.transform.position); else if (slot == 1 || (IsIceDragonR754 && slot == 4)) Face(point);
      // The cooldown is counted from the start of the cast.
      ready[slot]=Time.time+skill.cooldown; abilities?.NotifyR31();
      try {
        if (IsIceDragonR754) {
          yield return IceSourceTimelineR76212(IceDragonCastR754(slot,target,point,skill,token),sourceAttack);
        } else switch(slot) {
          case 0: yield return DragonFireballR33(target,skill,token,sourceAttack); break;
          case 1: yield return DragonBreathR33(skill,point,token,sourceAttack); break;
          case 2: yield return DragonWingBlastR33(skill,token,sourceAttack); break;
          case 4: yield return DragonFireflightR33(target,skill,token,sourceAttack); break;
        }
      } finally {
        // Only the newest cast clears casting and adds the .15s busy window, so an older cast
        // ending late cannot end a newer one.
        if(DragonValidR33(token)){ casting=false; busyUntil=Time.time+.15f; DragonRecoverImmediateR33(); abilities?.NotifyR31(); }
      }
    }
  }
}
