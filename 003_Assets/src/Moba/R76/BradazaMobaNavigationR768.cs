/*
 * Builds a walkability grid over the match map in a coroutine and searches routes on it. Build
 * closes cells whose floor holds a blocking collider and blocks edges that a capsule cannot cross,
 * then keeps the open cells as a static layer. Once Ready is set, each Route reapplies
 * fortification blockers over that layer before searching.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;
namespace Bradaza.Moba.R76 {
public sealed class BradazaMobaNavigationR768 {
 const float CellSize=2f; readonly Collider[] overlaps=new Collider[48];readonly RaycastHit[] hits=new RaycastHit[48]; BradazaMobaMatchR765 match; BradazaMobaPathGridR768 grid; bool[] staticOpen; int defenceRevision=-1;
 public bool Ready{get;private set;} public float Progress{get;private set;} public string Failure{get;private set;}
 public IEnumerator Build(BradazaMobaMatchR765 owner){match=owner;Ready=false;Progress=0;Failure=null;if(match==null||match.Map==null){Failure="Yol bulma haritası yok.";yield break;}
  grid=new BradazaMobaPathGridR768(Mathf.CeilToInt(match.Map.mapSize.x/CellSize),Mathf.CeilToInt(match.Map.mapSize.y/CellSize),1.4f);Physics.SyncTransforms();int usable=0;
  // A cell is closed if any hit collider is not walkable and belongs either to no Combatant or to
  // a structure unit, or if the 48-slot buffer fills. Cells whose floor sample fails are left
  // untouched and are not counted as usable. Every 160 cells the loop yields and reports progress
  // up to 0.5.
  for(int i=0;i<grid.Open.Length;i++){if(match==null||match.Map==null)yield break;Vector3 raw=RawPoint(i);Vector3 floor;if(match.SampleFloor(raw,out floor)){grid.Elevation[i]=floor.y;int count=Physics.OverlapCapsuleNonAlloc(floor+Vector3.up*0.6f,floor+Vector3.up*1.55f,0.47f,overlaps,~0,QueryTriggerInteraction.Ignore);bool open=count<overlaps.Length;for(int j=0;j<count&&open;j++){Collider c=overlaps[j];if(c==null||match.IsWalkableColliderR768(c))continue;Combatant cb=c.GetComponentInParent<Combatant>();BradazaMobaUnitR765 u=cb!=null?cb.GetComponent<BradazaMobaUnitR765>():null;if(cb==null||(u!=null&&u.IsStructure))open=false;}grid.Open[i]=open;if(open)usable++;}if(i%160==159){Progress=(float)i/grid.Open.Length*0.5f;yield return null;}
  }
  // Only the right, up and both upward diagonal neighbours are tested, so each neighbouring pair
  // is checked once.
  int[] dx={1,0,1,-1},dz={0,1,1,1};
  for(int i=0;i<grid.Open.Length;i++){if(match==null||match.Map==null)yield break;if(grid.Open[i])for(int side=0;side<4;side++){int x=i%grid.Width+dx[side],z=i/grid.Width+dz[side];if(!grid.Inside(x,z))continue;int j=grid.Index(x,z);if(!grid.Open[j])continue;Vector3 a=Point(i),b=Point(j),d=b-a;int found=Physics.CapsuleCastNonAlloc(a+Vector3.up*0.6f,a+Vector3.up*1.55f,0.42f,d.normalized,hits,d.magnitude,~0,QueryTriggerInteraction.Ignore);bool wall=found>=hits.Length;for(int n=0;n<found&&!wall;n++){Collider c=hits[n].collider;if(c==null||match.IsWalkableColliderR768(c))continue;Combatant cb=c.GetComponentInParent<Combatant>();BradazaMobaUnitR765 u=cb!=null?cb.GetComponent<BradazaMobaUnitR765>():null;if(cb==null||(u!=null&&u.IsStructure))wall=true;}if(wall)grid.BlockEdge(i,j);}if(i%160==159){Progress=0.5f+(float)i/grid.Open.Length*0.5f;yield return null;}
  }
  // The build fails if fewer than an eighth of the cells are open, so a 100 by 100 grid needs at
  // least 1250. Resetting the revision makes the first Route apply fortifications.
  Progress=1;if(usable<grid.Open.Length/8)Failure="Yürünebilir harita alanı yetersiz.";else{staticOpen=(bool[])grid.Open.Clone();defenceRevision=-1;Ready=true;}
 }
 /// <summary>
 /// This is the cell centre in map-local space, centred on the map before the map transform, so
 /// column 0 sits at 1 minus half the map width.
 /// </summary>
 Vector3 RawPoint(int i){return match.Map.transform.TransformPoint(new Vector3((i%grid.Width+.5f)*CellSize-match.Map.mapSize.x*.5f,0,(i/grid.Width+.5f)*CellSize-match.Map.mapSize.y*.5f));}
 public Vector3 Point(int i){Vector3 p=RawPoint(i);p.y=grid.Elevation[i]+0.06f;return p;}
 int Cell(Vector3 world){Vector3 local=match.Map.transform.InverseTransformPoint(world);return grid.Nearest(Mathf.FloorToInt((local.x+match.Map.mapSize.x*.5f)/CellSize),Mathf.FloorToInt((local.z+match.Map.mapSize.y*.5f)/CellSize),4);} 
 /// <summary>
 /// The list is cleared first, so a false return leaves it empty.
 /// </summary>
 public bool Route(Vector3 from,Vector3 to,List<int> result){result.Clear();if(!Ready||match==null||match.Map==null)return false;RefreshDefenceObstacles();return grid.Find(Cell(from),Cell(to),result,12000);}
 /// <summary>
 /// Open is rebuilt from the static copy only when the fortification revision changes. Only the
 /// Open flags are rewritten, so edges blocked during Build are untouched.
 /// </summary>
 void RefreshDefenceObstacles(){BradazaMobaFortificationsR76217 f=match.GetComponent<BradazaMobaFortificationsR76217>();int revision=f!=null?f.NavigationRevision:0;if(defenceRevision==revision||staticOpen==null)return;defenceRevision=revision;for(int i=0;i<grid.Open.Length;i++)grid.Open[i]=staticOpen[i]&&(f==null||!f.BlocksNavigation(Point(i),1.05f));}
}}
