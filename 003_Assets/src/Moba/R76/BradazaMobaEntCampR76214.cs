/*
 * Spawns one jungle guard at the camp and respawns it 75 seconds after its death, once the parent
 * practice match is live and its power sources are ready. On the first pass the camp checks that
 * each of exactly two doors has a navigation route to the camp, with both route ends within 2.5
 * units. Any setup failure sets a permanent flag and logs a warning. The guard reports its death
 * through Fell, and leaving live play or disabling the camp destroys it.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;
namespace Bradaza.Moba.R76{
/// <summary>İki koridor girişine bağlı orman kampında Ent muhafızını doğurur ve öldükten sonra yeniden doğurur.</summary>
[DisallowMultipleComponent]
public sealed class BradazaMobaEntCampR76214:MonoBehaviour{
 const float Respawn=75f;
 BradazaMobaPracticeR768 practice;
 BradazaMobaEntGuardR76214 guard;
 public Transform[] doors;
 float next; bool failed, checkedDoors;
 void Start(){practice=GetComponentInParent<BradazaMobaPracticeR768>();}
 void Update(){
  if(practice==null||!practice.Live){if(guard!=null)Clear();return;}
  if(failed||guard!=null||Time.time<next||practice.Powers==null||!practice.Powers.SourcesReady)return;
  if(!checkedDoors){
   if(practice.Navigation==null||!practice.Navigation.Ready)return;
   if(doors==null||doors.Length!=2){Fail("İki orman girişi eksik.");return;}
   var route=new List<int>();
   foreach(Transform door in doors){
    if(door==null||!practice.Navigation.Route(door.position,transform.position,route)||route.Count==0||
       Vector2.Distance(XZ(practice.Navigation.Point(route[0])),XZ(door.position))>2.5f||
       Vector2.Distance(XZ(practice.Navigation.Point(route[route.Count-1])),XZ(transform.position))>2.5f){
     Fail("Koridor geçidi kamp zeminine bağlanmadı: "+(door!=null?door.name:"?"));return;}
   }
   checkedDoors=true;
  }
  // Uses the position of the first Tree-kind catalog entry as the index into the source entries.
  int source=Array.FindIndex(BradazaMobaPowerRulesR7619.Catalog,p=>p.Kind==BradazaMobaPowerRulesR7619.Kind.Tree);
  if(source<0){Fail("Ağaç Lideri kaynağı tanımlı değil.");return;}
  BradazaMobaPowerSourcesR7619.Source s=practice.Powers.Sources.Entries[source];
  if(!s.Ready){Fail(s.Problem??"K11 Ent modeli veya yerli saldırı klibi hazır değil.");return;}
  Vector3 ground;
  if(!practice.Match.SampleFloor(transform.position,out ground)){Fail("Kampın altında 4v4 zemini yok.");return;}
  // A living combatant within 2 units horizontally of the spawn point delays the attempt by 1.5
  // seconds instead of failing.
  foreach(Combatant c in practice.Match.CandidatesR768) if(c!=null&&c.IsAlive&&(new Vector2(c.transform.position.x-ground.x,c.transform.position.z-ground.z)).sqrMagnitude<4f){next=Time.time+1.5f;return;}
  GameObject g = null;
  // An exception while cloning or initializing destroys the partial object and disables the camp.
  try{
   g=Instantiate(s.Template,((Component)practice).transform,false);g.name="Orman Muhafızı";
   guard=g.AddComponent<BradazaMobaEntGuardR76214>();
   guard.Initialize(this,practice,ground,s.Origin);g.SetActive(true);guard.Activate();
  }catch(Exception e){ if(g!=null){g.SetActive(false);Destroy(g);} guard=null; Fail(e.Message);}
 }
 /// <summary>
 /// A report from any guard other than the current one does not change the timer.
 /// </summary>
 internal void Fell(BradazaMobaEntGuardR76214 dead){if(dead!=guard)return;guard=null;next=Time.time+Respawn;}
 static Vector2 XZ(Vector3 p){return new Vector2(p.x,p.z);}
 /// <summary>
 /// Deactivates before Destroy because Destroy takes effect only at the end of the frame.
 /// </summary>
 void Clear(){if(guard!=null){guard.gameObject.SetActive(false);Destroy(guard.gameObject);}guard=null;}
 void Fail(string reason){failed=true;Debug.LogWarning("[BRADAZA R76.20.14] "+name+" açılamadı: "+reason,this);}
 void OnDisable(){Clear();}
}
}
