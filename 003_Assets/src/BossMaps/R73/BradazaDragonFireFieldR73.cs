/*
 * Marks a ring on the ground where the boss's target stands, waits, then deals repeated area
 * damage to the boss's enemies inside it. Update starts a cast only when nothing else is casting,
 * Configure has supplied a live boss and target, the boss can act, the cooldown has passed and the
 * target is in range. The Cast coroutine draws the ring, waits through a warning delay, runs the
 * damage pulses and then removes the ring. SetEnraged shortens the cooldown and the delay, and
 * adds one pulse and more damage per pulse. OnDisable stops any cast and destroys its rings.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Bradaza.Combat;

namespace Bradaza.BossMaps.R73 {
[DisallowMultipleComponent]
public sealed class BradazaDragonFireFieldR73 : MonoBehaviour {
 const float Radius = 4.8f;
 readonly List<GameObject> marks = new List<GameObject>();
 Combatant boss, target;
 Material warningMaterial;
 float nextCast; bool enraged, casting;
 /// <summary>
 /// Until this is called, boss and target are null and Update does nothing; the first cast comes at
 /// least 4.5 s after this call.
 /// </summary>
 public void Configure(Combatant source, Combatant victim) { boss=source; target=victim; nextCast=Time.time+4.5f; }
 public void SetEnraged() { enraged=true; }

 void Update() {
  if(casting||boss==null||target==null||!boss.IsAlive||!target.IsAlive||!boss.CanAct||Time.time<nextCast)return;
  // The range test ignores height and compares squared lengths, so a target offset by (30, any,
  // 40) is 50 away and within the 52 limit.
  var local=target.transform.position-boss.transform.position; if(new Vector2(local.x,local.z).sqrMagnitude>52f*52f)return;
  // The cooldown is counted from the start of the cast, not from its end.
  nextCast=Time.time+(enraged?6.2f:8.5f);StartCoroutine(Cast(target.transform.position));
 }

 IEnumerator Cast(Vector3 aimedWorld) {
  casting=true;
  // The aim point is fixed when the cast starts, so a target that leaves the ring during the
  // warning is not hit.
  var center=BradazaRedDragonBossMapR73.WorldGround(aimedWorld);var mark=DrawMark(center);
  yield return new WaitForSeconds(enraged?1.05f:1.4f);
  // If the boss dies or cannot act during the warning, the ring is removed and no pulse is dealt.
  if(boss==null||!boss.IsAlive||!boss.CanAct){Remove(mark);casting=false;yield break;}
  int pulses=enraged?4:3;
  for(int pulse=0;pulse<pulses;pulse++){
   if(boss==null||!boss.IsAlive)break;
   // The ring width switches between .32 and .21 on alternate pulses, so each pulse shows visibly.
   if(mark!=null){var pulseLine=mark.GetComponent<LineRenderer>();if(pulseLine!=null)pulseLine.widthMultiplier=pulse%2==0?.32f:.21f;}
   foreach(var victim in Object.FindObjectsByType<Combatant>()){
    if(victim==null||!victim.IsAlive||!Combatant.AreEnemiesR29(boss,victim))continue;
    // A hit needs to be within 4.8 horizontally and within 18 vertically of the ring centre.
    var local=victim.transform.position-center;if(new Vector2(local.x,local.z).sqrMagnitude>4.8f*4.8f||Mathf.Abs(local.y)>18f)continue;
    victim.ApplyDamage(new DamageInfo(gameObject,enraged?145f:120f,victim.AimPoint,BradazaDamageKind.Element));
   }
   yield return new WaitForSeconds(.55f);
  }
  Remove(mark);casting=false;
 }

 GameObject DrawMark(Vector3 center) {
  // One material is built on first use and shared by all rings; Sprites/Default is used if the URP
  // unlit shader is missing.
  if(warningMaterial==null){var ringShader=Shader.Find("Universal Render Pipeline/Unlit");if(ringShader==null)ringShader=Shader.Find("Sprites/Default");warningMaterial=new Material(ringShader){name="R73_Ates_Uyari",color=new Color(1,.28f,.055f)};}
  // The ring is placed under this object's parent, keeping its world position, so it is not
  // attached to this object.
  var object_=new GameObject("R73_Ejderha_Ates_Uyarisi");object_.transform.SetParent(transform.parent,true);
  var line=object_.AddComponent<LineRenderer>();line.useWorldSpace=true;line.loop=true;line.widthMultiplier=.18f;line.positionCount=48;
  line.sharedMaterial=warningMaterial;line.startColor=line.endColor=new Color(1,.43f,.12f);line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
  // 48 points spaced 7.5 degrees apart, each snapped to the ground and raised 0.2 so the ring
  // follows the terrain.
  for(int index=0;index<line.positionCount;index++){float angle=index*Mathf.PI*2f/line.positionCount;var point=center+new Vector3(Mathf.Cos(angle)*Radius,0,Mathf.Sin(angle)*Radius);line.SetPosition(index,BradazaRedDragonBossMapR73.WorldGround(point)+Vector3.up*.2f);}
  marks.Add(object_);return object_;
 }
 void Remove(GameObject mark){marks.Remove(mark);if(mark!=null)Destroy(mark);}
 /// <summary>
 /// Stopping a coroutine partway would leave its ring behind, so every tracked ring is destroyed
 /// here and casting is reset so that a later enable can cast again.
 /// </summary>
 void OnDisable(){StopAllCoroutines();casting=false;foreach(var mark in marks)if(mark!=null)Destroy(mark);marks.Clear();}
 void OnDestroy(){if(warningMaterial!=null)Destroy(warningMaterial);}
}
}
