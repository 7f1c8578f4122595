/*
 * Keeps per-match economy state for eight hero seats: gold, lifetime earned gold, level,
 * experience and a six-slot inventory of indices into a static item catalog. Begin replaces all
 * heroes and starts the match. While Running, Tick pays passive gold for the whole seconds not yet
 * paid, and Grant, Buy, Sell and TrySpend change a seat's gold, experience and items. Gold
 * additions saturate at int.MaxValue. After Finish, every changing call is refused except
 * construction refunds.
 */
using System;
using System.Collections.Generic;

namespace Bradaza.Moba.R76
{
/// <summary>Maç içi deterministik altın, deneyim ve eşya ekonomisi.</summary>
public sealed class BradazaMobaEconomyRulesR7617
{
 public const int MaxLevel = 10, InventorySize = 6, StartingGold = 400, PassiveGoldPerSecond = 2, HeroGold = 200, AssistGold = 80;
 public const float ExperienceRadius = 36f;
 /// <summary>
 /// An item's array position is its numeric id: inventories, Buy, Sell and CapNote all use indices,
 /// so reordering or inserting entries changes what stored ids mean. Category.All is zero, so it
 /// makes the constructor derive the categories from the stats.
 /// </summary>
 public static readonly Item[] Catalog = new Item[]
  {
   new Item("blade", "Çelik Keskinlik", 350, "+12 saldırı", "weapon", attack:12, categories: Category.All),
   new Item("focus", "Büyü Odağı", 400, "+%15 büyü / ateş / buz hasarı", "skill", magic:.15f, categories: Category.All),
   new Item("gloves", "Çevik Eldiven", 400, "+%15 düz saldırı hızı", "weapon", rate:.15f, categories: Category.All),
   new Item("heart", "Yaşam Taşı", 400, "+250 azami can", "chest", health:250, categories: Category.All),
   new Item("mail", "Çelik Zırh", 450, "+20 zırh", "chest", armor:20, categories: Category.All),
   new Item("boots", "Yolcu Çizmesi", 350, "+%8 hareket hızı", "feet", speed:8, categories: Category.All),
   new Item("warblade", "Savaş Kılıcı", 850, "+24 saldırı · +%10 saldırı hızı", "weapon", attack:24, rate:.10f, categories: Category.All),
   new Item("talisman", "Bilgelik Tılsımı", 900, "+%20 büyü hasarı · +300 can", "skill", health:300, magic:.20f, categories: Category.All),
   new Item("waraxe", "Yarma Baltası", 950, "+22 saldırı · +200 can", "weapon", attack:22, health:200, categories: Category.Melee),
   new Item("duelist", "Düellocu Palası", 1000, "+24 saldırı · +15 zırh", "weapon", attack:24, armor:15, categories: Category.Melee),
   new Item("hunterbow", "Avcı Yayı", 900, "+18 saldırı · +%20 saldırı hızı", "weapon", attack:18, rate:.20f, categories: Category.Archer),
   new Item("windquiver", "Rüzgâr Sadağı", 750, "+%20 saldırı hızı · +%5 hareket", "weapon", speed:5, rate:.20f, categories: Category.Archer),
   new Item("vanguard", "Öncü Kalkanı", 1000, "+25 zırh · +350 can", "chest", armor:25, health:350, categories: Category.Melee | Category.Defense),
   new Item("ironamulet", "Demir Muska", 600, "+12 zırh · +250 can", "chest", armor:12, health:250, categories: Category.Defense),
   new Item("longbow", "Usta İşi Yay", 1050, "+36 saldırı", "weapon", attack:36, categories: Category.Archer),
   new Item("swiftboots", "Atılgan Çizme", 650, "+%12 hareket · +%10 saldırı hızı", "feet", speed:12, rate:.10f, categories: Category.Melee | Category.Archer),
   new Item("runestaff", "Kristal Asa", 1100, "+%25 büyü hasarı · +150 can", "skill", health:150, magic:.25f, categories: Category.Magic),
   new Item("runiccloak", "Rünlü Pelerin", 900, "+%15 büyü hasarı · +20 zırh", "chest", armor:20, magic:.15f, categories: Category.Magic | Category.Defense),
   new Item("bastion", "Hisar Zırhı", 1400, "+35 zırh · +600 can", "chest", armor:35, health:600, categories: Category.Melee | Category.Defense),
   new Item("hunterseal", "İzci Mührü", 800, "+16 saldırı · +%6 hareket", "weapon", attack:16, speed:6, categories: Category.Melee | Category.Archer)
  };
 public static int FindItem(string id)
 {
  // Ordinal match on Id; returns the index Buy expects, or -1 when nothing matches.
  for (int i = 0; i < Catalog.Length; i++) if (Catalog[i].Id == id) return i;
  return -1;
 }
 public static bool Matches(Item item, Category filter)
 {
  // An All filter accepts every item; any other filter needs at least one shared flag bit.
  return item != null && (filter == Category.All || (item.Categories & filter) != 0);
 }
 public static string CapNote(Hero hero, int candidate = -1)
 {
  if (hero == null) return "";
  float speed = 0f, rate = 0f, magic = 0f, armor = 0f, health = 0f, attack = 0f;
  // Runs one step past the inventory. The final step adds the candidate, skipped when it is -1,
  // outside the catalog or already owned, so it is not counted twice.
  for (int s = 0; s <= hero.ItemCount; s++)
  {
   int id = s < hero.ItemCount ? hero.ItemAt(s) : candidate;
   if (id < 0 || id >= Catalog.Length || (s == hero.ItemCount && hero.Owns(id))) continue;
   Item item = Catalog[id]; speed += item.Speed; rate += item.AttackRate; magic += item.Magic; armor += item.Armor; health += item.Health; attack += item.Attack;
  }
  List<string> names = new List<string>();
  // Epsilons keep a total that lands exactly on a cap from being reported. Example: talisman (.20)
  // plus runestaff (.25) with candidate runiccloak (.15) sums magic to .60, which is not reported.
  if (speed > 30.001f) names.Add("hareket %30");
  if (rate > .60001f) names.Add("saldırı hızı %60");
  if (magic > .60001f) names.Add("büyü %60");
  if (armor > 150.001f) names.Add("zırh 150");
  if (health > 3000.001f) names.Add("can 3000");
  if (attack > 300.001f) names.Add("saldırı 300");
  return names.Count == 0 ? "" : "Eşya bonusu sınırı: " + string.Join(", ", names) + ". Fazlası uygulanmaz.";
 }
 public bool Running { get; private set; }
 private int paidSeconds;
 /// <summary>
 /// Get returns null for seats outside 0..7, and every seat-based method then does nothing or
 /// fails.
 /// </summary>
 private readonly Hero[] heroes = new Hero[8];
 public BradazaMobaEconomyRulesR7617(){ for(int i=0;i<heroes.Length;i++) heroes[i]=new Hero(); }
 public Hero Get(int seat){ return seat<0 || seat>=heroes.Length ? null : heroes[seat]; }
 /// <summary>
 /// Creates new Hero objects, so references fetched before Begin keep the previous match's values.
 /// </summary>
 public void Begin(){ for(int i=0;i<heroes.Length;i++) heroes[i]=new Hero(); paidSeconds=0; Running=true; }
 public void Finish(){ Running=false; }
 /// <summary>
 /// Level 1 needs 180, then each level needs 80 more (level 3 needs 340); MaxLevel needs 0.
 /// </summary>
 public static int RequiredExperience(int level){ return level<MaxLevel ? 180 + AssistGold*System.Math.Max(0,level-1) : 0; }
 public static int SharedExperience(int pool, int recipients)
 {
  // More than one recipient adds a 40% bonus to the pool, and each share is at least 1. Example:
  // pool 200 for 2 gives 200*140/200 = 140 each; pool 1 for 4 gives 0, raised to 1. The long cast
  // keeps pool*140 from overflowing.
  return pool>0 && recipients>0 ? System.Math.Max(1,(int)((long)pool*(recipients>1?140:100)/(100*recipients))) : 0;
 }
 public void Tick(double elapsed)
 {
  if(!Running || double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed<0) return;
  int seconds=(int)Math.Min(86400,Math.Floor(elapsed));
  // elapsed is treated as cumulative time, so a repeated or smaller value pays nothing. Example:
  // paidSeconds 5 and elapsed 7.9 give seconds 7 and 4 gold per seat. The 86400 cap bounds the
  // multiplication.
  if(seconds<=paidSeconds) return;
  int amount=(seconds-paidSeconds)*PassiveGoldPerSecond;
  paidSeconds=seconds;
  for(int s=0;s<heroes.Length;s++) Grant(s, amount, 0);
 }
 public void Grant(int seat, int gold, int xp)
 {
  Hero h=Get(seat);
  if(!Running || h==null || gold<0 || xp<0) return;
  h.Gold=Add(h.Gold,gold); h.Earned=Add(h.Earned,gold);
  // Gold still accrues at MaxLevel, but experience does not.
  if(h.Level>=MaxLevel) return;
  h.Experience=Add(h.Experience,xp);
  // Loops so that one grant can cross several levels, carrying the remainder. Example: level 1
  // with 0 xp, granted 300, reaches level 2 with 120, below the 260 that level 2 needs.
  while(h.Level<MaxLevel && h.Experience>=RequiredExperience(h.Level)){ h.Experience-=RequiredExperience(h.Level); h.Level++; }
  // Leftover experience is dropped at MaxLevel.
  if(h.Level>=MaxLevel) h.Experience=0;
 }
 public bool Buy(int seat, int item, bool atShop, out string reason)
 {
  Hero h=Get(seat); reason=null;
  // The first failing check sets reason. On success reason stays null and the price is deducted
  // before the item is appended.
  if(!Running || h==null){ reason="Maç başlamadı veya bitti."; return false; }
  if(!atShop){ reason="Alışveriş için kendi üssüne dön ve çatışmadan çık."; return false; }
  if(item<0 || item>=Catalog.Length){ reason="Eşya bulunamadı."; return false; }
  if(h.Owns(item)){ reason="Bu eşyaya zaten sahipsin."; return false; }
  if(h.ItemCount>=InventorySize){ reason="6 eşya yuvan dolu. Önce bir eşya sat."; return false; }
  if(h.Gold<Catalog[item].Price){ reason="Yeterli maç altının yok."; return false; }
  h.Gold-=Catalog[item].Price; h.items.Add(item); return true;
 }
 public bool Sell(int seat,int slot,bool atShop,out string reason)
 {
  Hero h=Get(seat); reason=null;
  if(!Running || h==null || !atShop){ reason="Satış için kendi üssüne dön."; return false; }
  int id=h.ItemAt(slot); if(id<0){ reason="Bu yuva boş."; return false; }
  // Refund is 70% with integer division, so a price of 350 returns 245. Later items shift down one
  // slot.
  h.items.RemoveAt(slot); h.Gold=Add(h.Gold,Catalog[id].Price*70/100); return true;
 }
 public bool TrySpend(int seat, int amount)
 {
  Hero h=Get(seat);
  if(!Running || h==null || amount<=0 || h.Gold<amount) return false;
  h.Gold-=amount; return true;
 }
 /// <summary>
 /// Skips the Running check, so a refund still lands after Finish.
 /// </summary>
 internal void RefundConstruction(int seat, int amount){ Hero h=Get(seat); if(h!=null && amount>0) h.Gold=Add(h.Gold,amount); }
 private static int Add(int a,int b){ return (int)Math.Min((long)int.MaxValue,(long)a+b); }
 [Flags] public enum Category { All=0, Melee=1, Archer=2, Magic=4, Defense=8, Ranged=Archer, Tower=Defense }
 public sealed class Item
 {
  public readonly string Id, Name, Description, ArtSlot;
  public readonly int Price; public readonly Category Categories;
  public readonly float Attack, Armor, Health, Speed, AttackRate, Magic;
  public Item(string id,string name,int price,string description,string art,float attack=0,float armor=0,float health=0,float speed=0,float rate=0,float magic=0,Category categories=Category.All)
  { Id=id; Name=name; Price=price; Description=description; ArtSlot=art; Attack=attack; Armor=armor; Health=health; Speed=speed; AttackRate=rate; Magic=magic;
   // A zero category set is derived from the stats: magic gives Magic, else attack or rate gives
   // Melee|Archer, else speed gives all four flags, else Defense. So blade becomes Melee|Archer,
   // heart becomes Defense and boots becomes every class.
   Categories=categories!=0?categories:magic>0?Category.Magic:(attack>0||rate>0?Category.Melee|Category.Archer:(speed>0?Category.Melee|Category.Archer|Category.Magic|Category.Defense:Category.Defense)); }
 }
 public sealed class Hero
 {
  /// <summary>
  /// Catalog indices in purchase order, edited directly by the economy class, which keeps them
  /// distinct and at most InventorySize.
  /// </summary>
  internal readonly List<int> items = new List<int>(InventorySize);
  public int Gold { get; internal set; } = StartingGold;
  public int Earned { get; internal set; }
  public int Level { get; internal set; } = 1;
  public int Experience { get; internal set; }
  public int ItemCount { get { return items.Count; } }
  public int ItemAt(int slot) { return slot < 0 || slot >= items.Count ? -1 : items[slot]; }
  public bool Owns(int item) { return items.Contains(item); }
 }
}
}
