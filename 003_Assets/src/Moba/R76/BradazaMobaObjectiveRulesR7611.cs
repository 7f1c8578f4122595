/*
 * Pays a once-per-life objective reward to all four heroes of one side through the economy rules
 * and gives that side a timed damage bonus. Begin must run before TryPay, and each life id pays
 * out at most once until Reset.
 */
using System;
using System.Collections.Generic;
namespace Bradaza.Moba.R76 {
public sealed class BradazaMobaObjectiveRulesR7611 {
 public const int GoldPerHero=300,XpPerHero=180,PowerPerTeam=10;
 public const float FirstSpawnSeconds=90f,RespawnSeconds=180f,BuffSeconds=90f,TargetDamageBonus=0.03f,BossHealth=12000f;
 readonly int[] gold=new int[8]; readonly float[] buffEnds=new float[2]; readonly HashSet<int> rewardedLives=new HashSet<int>();
 public bool Running{get;private set;} public int Awards{get;private set;} public int LastWinner{get;private set;}=-1;
 public sealed class Receipt {
  public readonly int[] Gold=new int[4]; public readonly int[] Xp=new int[4];
 }
 public void Begin(){Reset();Running=true;}
 /// <summary>
 /// Counts experience across level-ups, so a hero at level 3 with 50 experience totals 50 plus the
 /// requirements of levels 1 and 2.
 /// </summary>
 static int TotalXp(BradazaMobaEconomyRulesR7617.Hero h){int total=h.Experience;for(int level=1;level<h.Level;level++)total+=BradazaMobaEconomyRulesR7617.RequiredExperience(level);return total;}
 public bool TryPay(int life,int side,float now,BradazaMobaEconomyRulesR7617 wallet,out Receipt result){
  result=null;if(!Running||wallet==null||!wallet.Running||life<=0||side<0||side>1||!Finite(now)||now<0||rewardedLives.Contains(life))return false;int offset=side*4;
  // All four heroes are checked before anything changes, so a missing hero neither pays out nor
  // uses up the life.
  for(int slot=0;slot<4;slot++)if(wallet.Get(offset+slot)==null)return false;
  result=new Receipt();rewardedLives.Add(life);
  // The receipt holds the actual change in gold and experience, and each hero's running gold total
  // saturates at int.MaxValue.
  for(int slot=0;slot<4;slot++){int index=offset+slot;var hero=wallet.Get(index);int beforeGold=hero.Gold,beforeXp=TotalXp(hero);wallet.Grant(index,GoldPerHero,XpPerHero);result.Gold[slot]=hero.Gold-beforeGold;result.Xp[slot]=TotalXp(hero)-beforeXp;gold[index]=(int)Math.Min(int.MaxValue,(long)gold[index]+result.Gold[slot]);}
  // The buff is replaced rather than extended: paying at 100 ends it at 190.
  buffEnds[side]=now+BuffSeconds;Awards++;LastWinner=side;return true;
 }
 public int Gold(int side,int slot){return side<0||side>1||slot<0||slot>=4?0:gold[side*4+slot];}
 public float Remaining(int side,float now){return !Running||side<0||side>1||!Finite(now)||now<0?0f:Math.Max(0f,buffEnds[side]-now);}
 public float DamageScale(int side,float now){return Remaining(side,now)>0f?1f+TargetDamageBonus:1f;}
 /// <summary>
 /// Finish keeps the gold totals and the paid lives, while Reset clears everything.
 /// </summary>
 public void Finish(){Running=false;Array.Clear(buffEnds,0,buffEnds.Length);}public void Reset(){Finish();Array.Clear(gold,0,gold.Length);rewardedLives.Clear();Awards=0;LastWinner=-1;}
 static bool Finite(float n){return !float.IsNaN(n)&&!float.IsInfinity(n);}
}}
