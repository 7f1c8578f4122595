/*
 * Keeps groups of NPCs ("camps") and boss encounters near the player while the player is in one
 * named scene. A single persistent instance checks every 0.75 s. On each check it finds the player
 * and adds health multipliers to matching NPCs. When the scene changes, it clears all encounters
 * and reloads the spawn index from Resources. Then it ticks the camps with at most 2 active and
 * the bosses with at most 1. Spawn loads each unit asynchronously into an inactive holder. The
 * holder is activated and moved into the player's scene only if the player is still near and the
 * generation is unchanged. When arena scope is active, the first camp is held back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Bradaza.Combat;
using Bradaza.Player;

namespace Bradaza.Characters.R27 {
public sealed class BradazaWorldTroopCampsR46 : MonoBehaviour {
 /// <summary>
 /// generation goes up on every scene change; Spawn compares it with the value it captured so that
 /// work from a former scene stops.
 /// </summary>
 BradazaSpawnIndexR388 index;PlayerMotor player;int generation;
 /// <summary>
 /// offset is an x/z shift from the arrival point. center is cached once placed is true. loading is
 /// set while Spawn runs. clearedAt of 0 means not yet cleared. Spawning waits until Time.time
 /// reaches retryAfter.
 /// </summary>
 sealed class Camp{public readonly string label;public readonly string[] units;public readonly Vector2 offset;public readonly float respawnSeconds;public Vector3 center;public bool placed,loading;public GameObject holder;public float clearedAt,retryAfter;public Camp(string title,Vector2 location,float respawn,params string[] characterIds){label=title;offset=location;units=characterIds;respawnSeconds=respawn;}}
 readonly Camp[] camps=new[]{new Camp("Goblin Baskini",new Vector2(66,32),90,"K59","K59","K63"),new Camp("Kizil Devriye",new Vector2(-84,45),90,"K60","K60","K64"),new Camp("Kara Nobet",new Vector2(30,-115),90,"K61","K61","K66")};
 readonly Camp[] bosses=new[]{new Camp("Kuzey Kurdu",new Vector2(174,-46),600,"K01"),new Camp("Dev Orumcek",new Vector2(-181,-77),600,"K02"),new Camp("Kizil Ejderha",new Vector2(62,194),600,"K03")};
 Vector3 arrival;float nextCheck;int worldHandle=-1;
 /// <summary>
 /// Runs after the first scene load, creates at most one instance, and keeps it across scene loads.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Boot(){if(FindAnyObjectByType<BradazaWorldTroopCampsR46>()!=null)return;var go=new GameObject("Bradaza_Asker_Kamplari_R46");DontDestroyOnLoad(go);go.AddComponent<BradazaWorldTroopCampsR46>();}
 /// <summary>
 /// The player is searched for again only when the player is lost, inactive or outside the expected
 /// scene.
 /// </summary>
 void Update(){if(Time.time<nextCheck)return;nextCheck=Time.time+0.75f;if(player==null||!player.gameObject.activeInHierarchy||player.gameObject.scene.name!="Bradaza_LargeWorld_R26_AcikDunya 1"){player=FindAnyObjectByType<PlayerMotor>();if(player==null||!player.gameObject.activeInHierarchy||player.gameObject.scene.name!="Bradaza_LargeWorld_R26_AcikDunya 1")return;}
  // A health multiplier component is added once to each live NPC whose factor is above 1.
  foreach(Combatant c in FindObjectsByType<Combatant>()){var npc=c!=null?c.GetComponent<BradazaCharacterNpcR27>():null;if(npc!=null&&c.IsAlive&&BradazaBossHealthR46.Factor(npc.CharacterId)>1f&&c.GetComponent<BradazaBossHealthR46>()==null)c.gameObject.AddComponent<BradazaBossHealthR46>();}
  // worldHandle is updated before the index is loaded, so a missing index logs its warning once
  // per scene rather than on every check.
  if(worldHandle!=player.gameObject.scene.GetHashCode()){ClearCamps();worldHandle=player.gameObject.scene.GetHashCode();generation++;arrival=BradazaArenaScopeR76213.WorldOrigin(player.gameObject.scene,player.transform.position);var text=Resources.Load<TextAsset>("BradazaSpawnsR388/Index");index=text!=null?JsonUtility.FromJson<BradazaSpawnIndexR388>(text.text):null;if(index==null||index.entries==null||index.entries.Length==0){Debug.LogWarning("[BRADAZA R46] R38.8 cagirma listesi bulunamadi; kamplar kapali.");return;}}
  if(index==null||index.entries==null||index.entries.Length==0)return;TickEncounters(camps,2);TickEncounters(bosses,1);}
 /// <summary>
 /// The first pass counts holders that still have living members and stamps the cleared time. The
 /// second pass places and spawns, and each spawn it starts also counts toward maximumActive.
 /// </summary>
 void TickEncounters(Camp[] encounters,int maximumActive){int active=0;
  // While arena scope is active, the first camp is skipped. Its holder is destroyed if it lies
  // inside the arena, and its placement is reset if its centre lies inside the arena, so that it
  // is searched for again afterwards.
  foreach(var camp in encounters){if(camp==camps[0]&&BradazaArenaScopeR76213.Active(player.gameObject.scene)){if(camp.holder!=null&&BradazaArenaScopeR76213.InArena(player.gameObject.scene,camp.holder.transform.position)){camp.holder.SetActive(false);Destroy(camp.holder);camp.holder=null;}if(camp.placed&&BradazaArenaScopeR76213.InArena(player.gameObject.scene,camp.center)){camp.placed=false;camp.clearedAt=0;camp.retryAfter=0;arrival=BradazaArenaScopeR76213.WorldOrigin(player.gameObject.scene,arrival);}continue;}
   // A camp with living members is despawned when the player is more than 115 away, with a retry 3
   // s later. clearedAt is stamped only once, when the last member dies.
   if(camp.holder==null)continue;if(Alive(camp.holder)>0){if(FlatDistance(player.transform.position,camp.center)>115){Destroy(camp.holder);camp.holder=null;camp.retryAfter=Time.time+3;}else active++;continue;}if(camp.clearedAt<=0)camp.clearedAt=Time.time;}
  foreach(var camp in encounters){if(camp==camps[0]&&BradazaArenaScopeR76213.Active(player.gameObject.scene))continue;if(!camp.placed){Vector3 desired=arrival+new Vector3(camp.offset.x,0,camp.offset.y);camp.placed=FindCampPosition(desired,out camp.center);if(!camp.placed)continue;}
   var distance=FlatDistance(player.transform.position,camp.center);
   // A cleared camp is removed only after respawnSeconds and with the player beyond 48. For
   // example, a camp cleared at t=100 with 90 s is removed after t=190, and a new group spawns
   // once the player comes within 43.
   if(camp.holder!=null&&camp.clearedAt>0&&Time.time-camp.clearedAt>=camp.respawnSeconds&&distance>48){Destroy(camp.holder);camp.holder=null;camp.clearedAt=0;}
   if(camp.holder==null&&!camp.loading&&Time.time>=camp.retryAfter&&distance<43&&active<maximumActive){active++;StartCoroutine(Spawn(camp));}}}
 /// <summary>
 /// The holder stays inactive while it fills, so units do not act before the group is committed;
 /// both epochs are captured here for checks after each await.
 /// </summary>
 IEnumerator Spawn(Camp camp){camp.loading=true;int epoch=generation;int liveEpoch=BradazaArenaScopeR76213.Epoch;var holder=new GameObject("R46_"+camp.label.Replace(' ','_'));holder.SetActive(false);holder.transform.position=camp.center;var owner=holder.AddComponent<BradazaCampOwnershipR46>();int spawned=0;
  // After every load the holder, generation and first-camp arena state are checked again, because
  // any of them may have changed while waiting.
  for(int i=0;i<camp.units.Length&&epoch==generation;i++){if(player==null||FlatDistance(player.transform.position,camp.center)>62f)break;var entry=System.Array.Find(index.entries,e=>e!=null&&e.id==camp.units[i]);if(entry==null)continue;var request=Resources.LoadAsync<BradazaSpawnAssetR388>(entry.resource);yield return request;if(holder==null||(camp==camps[0]&&(liveEpoch!=BradazaArenaScopeR76213.Epoch||player==null||BradazaArenaScopeR76213.Active(player.gameObject.scene)))||epoch!=generation)break;var asset=request.asset as BradazaSpawnAssetR388;if(asset==null||asset.prefab==null)continue;
   // Units spread along x at -3.5, 0 and +3.5, with odd indices shifted 2 along z. The ground
   // capsule uses the prefab's CharacterController, or defaults of radius .5 and height 2.
   var desired=camp.center+new Vector3((i-1)*3.5f,0,(i%2==0)?0f:2f);var character=asset.prefab.GetComponent<CharacterController>();float radius=character!=null?character.radius:.5f;float height=character!=null?character.height:2f;if(!FindGround(desired,radius,height,out var spawn))continue;
   // The definition is cloned so that forcing aggression and the minimum ranges does not change
   // the shared asset; the owner destroys the clone along with the holder.
   var unit=Object.Instantiate(asset.prefab,holder.transform,false);unit.transform.position=spawn;var npc=unit.GetComponent<BradazaCharacterNpcR27>();if(npc!=null&&asset.definition!=null){var definition=Object.Instantiate(asset.definition);definition.hideFlags=HideFlags.DontSave;definition.aggressive=true;definition.visionRange=Mathf.Max(14,definition.visionRange);definition.leashRange=Mathf.Max(28,definition.leashRange);owner.Own(definition);npc.Configure(definition,unit.GetComponentInChildren<BradazaCharacterAnimationsR27>(true));}
   spawned++;}
  // Otherwise the partial group is discarded and the retry waits 30 s, or 0 s when the first camp
  // was cut short by the arena.
  if(spawned>0&&holder!=null&&!(camp==camps[0]&&(liveEpoch!=BradazaArenaScopeR76213.Epoch||player==null||BradazaArenaScopeR76213.Active(player.gameObject.scene)))&&player!=null&&FlatDistance(player.transform.position,camp.center)<=62&&epoch==generation&&player.gameObject.scene.GetHashCode()==worldHandle){SceneManager.MoveGameObjectToScene(holder,player.gameObject.scene);camp.holder=holder;holder.SetActive(true);}else{if(holder!=null){holder.SetActive(false);Destroy(holder);}if(epoch==generation)camp.retryAfter=Time.time+((camp==camps[0]&&(liveEpoch!=BradazaArenaScopeR76213.Epoch||player==null||BradazaArenaScopeR76213.Active(player.gameObject.scene)))?0:30);}
  // A stale generation leaves loading untouched, because ClearCamps has already reset it.
  if(epoch==generation)camp.loading=false;}
 void ClearCamps(){foreach(var c in camps)Clear(c);foreach(var c in bosses)Clear(c);}
 static void Clear(Camp camp){if(camp.holder!=null)Destroy(camp.holder);camp.holder=null;camp.placed=camp.loading=false;camp.clearedAt=camp.retryAfter=0;}
 static int Alive(GameObject root){int n=0;foreach(Combatant c in root.GetComponentsInChildren<Combatant>(true))if(c!=null&&c.IsAlive)n++;return n;}
 static float FlatDistance(Vector3 a,Vector3 b){a.y=b.y=0;return Vector3.Distance(a,b);}
 /// <summary>
 /// Tries 17 points, each 135 degrees around from the last: k=0 at the desired spot, k=1..7 at
 /// radius 7, k=8..15 at 16 and k=16 at 25.
 /// </summary>
 static bool FindCampPosition(Vector3 desired,out Vector3 result){for(int k=0;k<17;k++){float angle=k*Mathf.PI*.75f;float radius=k==0?0:7+(k/8)*9;var candidate=desired+new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);if(FindGround(candidate,1f,2f,out result))return true;}result=Vector3.zero;return false;}
 static bool FindGround(Vector3 point,float radius,float height,out Vector3 result){
  result=Vector3.zero;
  // The ray starts 70 above and runs 150 down, covering from 70 above to 80 below the point.
  var hits=Physics.RaycastAll(point+Vector3.up*70f,Vector3.down,150f,~0,QueryTriggerInteraction.Ignore);
  // RaycastAll returns hits in no set order, so they are sorted nearest first to prefer the
  // highest surface.
  System.Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
  foreach(var hit in hits){
   // Steep surfaces (normal y below .8), combatants and hits more than 25 above or below the point
   // are skipped.
   if(hit.collider==null||hit.normal.y<.8f||hit.collider.GetComponentInParent<Combatant>()!=null||Mathf.Abs(hit.point.y-point.y)>25)continue;
   // The capsule runs from radius to height-radius above the surface, which is lifted .12; height
   // is never less than the diameter.
   var surface=hit.point+Vector3.up*.12f;radius=Mathf.Max(.3f,radius);height=Mathf.Max(radius*2,height);
   if(!Physics.CheckCapsule(surface+Vector3.up*radius,surface+Vector3.up*(height-radius),radius,~0,QueryTriggerInteraction.Ignore)){result=surface;return true;}
  }
  return false;
 }
}
public sealed class BradazaCampOwnershipR46 : MonoBehaviour{
 readonly List<BradazaCharacterDefinitionR27> definitions=new List<BradazaCharacterDefinitionR27>();
 public void Own(BradazaCharacterDefinitionR27 definition){if(definition!=null)definitions.Add(definition);}
 void OnDestroy(){foreach(var definition in definitions)if(definition!=null)Destroy(definition);}
}
[DisallowMultipleComponent] public sealed class BradazaBossHealthR46:MonoBehaviour{
 /// <summary>
 /// A factor of 1 means no change, and Update adds this component only for ids above 1.
 /// </summary>
 public static float Factor(string id){switch(id){case"K01":case"K02":return 3f;case"K03":case"K04":case"K05":case"K06":return 3f;case"K55":return 3.5f;default:return 1f;}}
 /// <summary>
 /// The factor is applied once when the component is added, and not at all to a dead combatant.
 /// </summary>
 void Awake(){var npc=GetComponent<BradazaCharacterNpcR27>();var combatant=GetComponent<Combatant>();if(npc==null||combatant==null||!combatant.IsAlive)return;combatant.SetRuntimeVitalModifiers(Factor(npc.CharacterId),1f);}
}
}
