/*
 * Holds one static arena scope that combat code queries. Enter records an owner, scene, anchor
 * point and two predicates, and Leave clears them only for that same owner. Epoch increments on
 * each Enter and Leave.
 */
using System;using UnityEngine;using UnityEngine.SceneManagement;using Object=UnityEngine.Object;
namespace Bradaza.Combat{
public static class BradazaArenaScopeR76213{
 static Object travel,boss;static Scene world;static Vector3 worldAnchor;static Func<Vector3,bool> inside;static Func<Combatant,bool> protectedBody;static Func<Combatant,GameObject,float> seal;
 public static int Epoch{get;private set;}
 /// <summary>
 /// A destroyed owner reads as false in Unity, so the scope deactivates even without Leave.
 /// </summary>
 public static bool Active(Scene scene)=>travel&&scene==world;
 public static bool InArena(Scene scene,Vector3 p)=>Active(scene)&&inside!=null&&inside(p);
 public static Vector3 WorldOrigin(Scene scene,Vector3 fallback)=>!Active(scene)?fallback:worldAnchor;
 public static bool ForeignWorldGoblin(Combatant actor,string id){
  // True only for the two listed ids, an active actor inside the arena, and a body the keep
  // predicate rejects.
  if((id=="K59"||id=="K63")&&actor&&actor.gameObject.activeInHierarchy&&protectedBody!=null&&InArena(actor.gameObject.scene,actor.transform.position)) return !protectedBody(actor);return false;
 }
 public static void Enter(Object owner,Scene scene,Vector3 point,Func<Vector3,bool> contains,Func<Combatant,bool> keep){travel=owner;world=scene;worldAnchor=point;inside=contains;protectedBody=keep;Epoch++;}
 /// <summary>
 /// Another owner's Leave is ignored.
 /// </summary>
 public static void Leave(Object owner){if(!ReferenceEquals(travel,owner))return;travel=null;inside=null;protectedBody=null;world=default;Epoch++;}
 public static void SetSeal(Object owner,Func<Combatant,GameObject,float> callback){boss=owner;seal=callback;}
 public static void ClearSeal(Object owner){if(ReferenceEquals(boss,owner)){boss=null;seal=null;}}
 /// <summary>
 /// With no live seal owner, no callback or no source, the scale is 1.
 /// </summary>
 public static float OtherTargetScale(Combatant target,GameObject source)=>boss&&seal!=null&&source?seal(target,source):1;
 /// <summary>
 /// Clears statics before each play session when domain reload is skipped.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void Reset(){boss=travel=null;inside=null;protectedBody=null;seal=null;world=default;Epoch=0;}
}}
