/*
 * Runs the server-side loot flow for a party run of one to four players. A match is created, then
 * encounters are begun, fed contribution events and defeated. Defeat rolls a chest for the members
 * who took part enough. Chests are opened for a timed need-or-pass vote, and each entry is
 * resolved into an inventory record. All state lives in the LootStateR36 passed to each call;
 * Advance settles expired chests, and Open and Choose run it before acting. LootCatalogR36 holds
 * the item table and the weighted rarity and item rolls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Bradaza.Loot.R36
{
    public sealed partial class LootAuthorityR36
    {
        public const int VoteSeconds = 30, ChestLifetimeSeconds = 600;
        private readonly Func<int, int> random;
        private readonly LootDropRatesR401 rates;
        private readonly LootDropProfilesR72 profiles;
        public LootAuthorityR36(Func<int, int> random) : this(random, null, null) { }
        /// <summary>
        /// A null random source falls back to SecureRandom; the rates are copied (defaults when
        /// null) and profiles are copied when given, so later edits by the caller do not change
        /// this instance.
        /// </summary>
        public LootAuthorityR36(Func<int, int> random, LootDropRatesR401 rates, LootDropProfilesR72 profiles = null)
        { this.random = random ?? SecureRandom; this.rates = (rates ?? new LootDropRatesR401()).Copy(); this.profiles = profiles?.Copy(); }
        /// <summary>
        /// Returns a uniform value in [0, exclusiveMax) by rejection sampling. For exclusiveMax
        /// 100, limit is 4294967295 - 95 = 4294967200, a multiple of 100; draws at or above it are
        /// retried so no remainder is favoured.
        /// </summary>
        public static int SecureRandom(int exclusiveMax)
        {
            if (exclusiveMax < 1) throw new ArgumentOutOfRangeException("exclusiveMax");
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)exclusiveMax), value; byte[] bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= limit);
            return (int)(value % (uint)exclusiveMax);
        }
        /// <summary>
        /// Accepts 1 to 96 characters, each a letter, digit, underscore, hyphen, dot or colon, and
        /// returns the input unchanged so it can be checked inline.
        /// </summary>
        public static string Id(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 96 || value.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.' && c != ':')) throw new LootRuleExceptionR36("Geçersiz kimlik.");
            return value;
        }
        public static string Label(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 96 || value.Any(char.IsControl)) throw new LootRuleExceptionR36("Geçersiz ad."); return value; }
        /// <summary>
        /// Rejects a record with the wrong schema, a missing collection, more than 1000 matches or
        /// 100000 inventory items, or duplicate match or instance ids; it throws rather than
        /// repairing anything.
        /// </summary>
        public static void ValidateState(LootStateR36 state)
        {
            if (state == null || state.schema != 36 || state.matches == null || state.inventory == null || state.equipment == null || state.tickets == null) throw new LootRuleExceptionR36("Ganimet kaydı okunamadı; otomatik sıfırlanmadı.");
            if (state.matches.Count > 1000 || state.inventory.Count > 100000 || state.matches.Select(m => m.id).Distinct().Count() != state.matches.Count || state.inventory.Select(i => i.instanceId).Distinct().Count() != state.inventory.Count) throw new LootRuleExceptionR36("Ganimet kaydı sınırları geçersiz.");
        }
        public static LootMatchR36 Match(LootStateR36 state, string id) { var value = state.matches.Find(m => m.id == id); if (value == null) throw new LootRuleExceptionR36("Sefer bulunamadı."); return value; }
        public static LootMemberR36 Member(LootMatchR36 match, string id) { var value = match.members.Find(m => m.playerId == id); if (value == null) throw new LootRuleExceptionR36("Bu sefere ait değilsin."); return value; }
        /// <summary>
        /// The caller's member list is stored as the match's member list itself. Members need
        /// distinct player and account ids, valid ids and a name, and one of the four roles.
        /// </summary>
        public LootMatchR36 CreateMatch(LootStateR36 state, string id, List<LootMemberR36> members, long now)
        {
            Id(id); if (state.matches.Any(m => m.id == id)) throw new LootRuleExceptionR36("Sefer zaten var.");
            if (members == null || members.Count < 1 || members.Count > 4 || members.Any(m => m == null) || members.Select(m => m.playerId).Distinct().Count() != members.Count || members.Select(m => m.accountId).Distinct().Count() != members.Count) throw new LootRuleExceptionR36("Sefer 1–4 farklı hesap içermeli.");
            foreach (var member in members) { Id(member.playerId); Id(member.accountId); Id(member.heroId); Label(member.displayName); if (!(new[] { "melee", "ranged", "caster", "dragon" }).Contains(member.role)) throw new LootRuleExceptionR36("Kahraman rolü geçersiz."); }
            if (state.matches.Count >= 1000) throw new LootRuleExceptionR36("Sefer kayıt sınırı; sunucu arşivlemesi gerekli.");
            var value = new LootMatchR36 { id = id, members = members, createdAt = now }; state.matches.Add(value); return value;
        }
        /// <summary>
        /// Closes every member's loadout before the value checks, so even a rejected call leaves
        /// loadouts closed. A repeated encounter id returns without changes after validation.
        /// </summary>
        public void Begin(LootStateR36 state, string matchId, string encounterId, string monster, double hp, bool boss, float x, float y, float z, long now, string monsterId = null)
        {
            var match = Match(state, matchId); Id(encounterId); Label(monster); if (!string.IsNullOrEmpty(monsterId)) Id(monsterId);
            foreach (var member in match.members) member.loadoutOpen = false;
            if (!Finite(hp) || hp <= 0 || hp > 100000000 || !Finite(x) || !Finite(y) || !Finite(z)) throw new LootRuleExceptionR36("Karşılaşma değerleri geçersiz.");
            // Makes Begin idempotent per encounter id, so a retried start does not reset health or
            // contributions.
            if (match.encounters.Any(e => e.id == encounterId)) return;
            if (match.encounters.Count >= 1000) throw new LootRuleExceptionR36("Sefer karşılaşma sınırına ulaştı.");
            match.encounters.Add(new LootEncounterR36 { id = encounterId, monsterName = monster, monsterId = monsterId, maxHealth = hp, boss = boss, x = x, y = y, z = z, createdAt = now });
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        private static LootEncounterR36 Encounter(LootMatchR36 match, string id) { var value = match.encounters.Find(e => e.id == id); if (value == null) throw new LootRuleExceptionR36("Karşılaşma bulunamadı."); return value; }
        /// <summary>
        /// Gets or lazily creates the contribution row for a player, so each player has at most one
        /// row per encounter.
        /// </summary>
        private static LootContributionR36 Contribution(LootEncounterR36 encounter, string playerId)
        {
            var value = encounter.contributions.Find(c => c.playerId == playerId);
            if (value == null) { value = new LootContributionR36 { playerId = playerId }; encounter.contributions.Add(value); }
            return value;
        }
        /// <summary>
        /// Adds one contribution event, deduplicated by eventId; events on a defeated encounter are
        /// ignored.
        /// </summary>
        public void Record(LootStateR36 state, string matchId, string encounterId, string eventId, string playerId, string kind, double effectiveAmount, string supportedPlayer, long now)
        {
            var match = Match(state, matchId); Member(match, playerId); var encounter = Encounter(match, encounterId); Id(eventId);
            if (encounter.defeated || encounter.eventIds.Contains(eventId)) return;
            if (!Finite(effectiveAmount) || effectiveAmount <= 0 || effectiveAmount > 100000000) throw new LootRuleExceptionR36("Etkili katkı miktarı geçersiz.");
            if (!(new[] { "damage", "heal", "protect", "revive", "control", "death" }).Contains(kind)) throw new LootRuleExceptionR36("Katkı türü geçersiz.");
            // Heal and revive count only when the supported player already has damage, protection
            // or control on this encounter. Otherwise the call returns before the event id is
            // stored, so the same id can count if resent later.
            if (kind == "heal" || kind == "revive")
            {
                Member(match, supportedPlayer);
                var target = encounter.contributions.Find(c => c.playerId == supportedPlayer);
                if (target == null || (target.damage <= 0 && target.protection <= 0 && target.controlSeconds <= 0)) return;
                // A revive needs another player who has a recorded death; clearing diedAt lets
                // that player die and be revived again.
                if (kind == "revive") { if (supportedPlayer == playerId || target.diedAt <= 0) return; target.diedAt = 0; }
            }
            if (encounter.eventIds.Count >= 20000) throw new LootRuleExceptionR36("Karşılaşma olay sınırı.");
            encounter.eventIds.Add(eventId);
            var value = Contribution(encounter, playerId);
            switch (kind)
            {
                case "damage": value.damage += effectiveAmount; break;
                case "heal": value.healing += effectiveAmount; break;
                case "protect": value.protection += effectiveAmount; break;
                // Each control event adds at most 10 seconds, so one event of 25 adds 10.
                case "control": value.controlSeconds += Math.Min(10, effectiveAmount); break;
                case "revive": value.revives++; break;
                // A death only stamps diedAt and returns, leaving lastAction unchanged.
                case "death": value.diedAt = now; return;
            }
            value.lastAction = now;
        }
        /// <summary>
        /// A player is out when idle for more than 45 seconds unless a death was stamped after
        /// their last action. Otherwise any one threshold is enough. The floor is 2% of max health
        /// with a minimum of 1: 1000 HP needs 20 damage, healing or protection, while 30 HP needs
        /// just 1. A revive or 2 control seconds also qualify.
        /// </summary>
        public static bool Eligible(LootContributionR36 c, double hp, long now)
        {
            if (c == null || (now - c.lastAction > 45 && c.diedAt < c.lastAction)) return false;
            double floor = Math.Max(1, hp * .02);
            return c.damage >= floor || c.healing >= floor || c.protection >= floor || c.revives > 0 || c.controlSeconds >= 2;
        }
        /// <summary>
        /// Repeat calls return the chest already made for the encounter, or null when none was
        /// made. The encounter is marked defeated before the rolls, so a null result is also final.
        /// </summary>
        public LootChestR36 Defeat(LootStateR36 state, string matchId, string encounterId, long now, float? x = null, float? y = null, float? z = null)
        {
            var match = Match(state, matchId); var encounter = Encounter(match, encounterId);
            if (encounter.defeated) return match.chests.Find(c => c.encounterId == encounterId);
            // The chest position is replaced only when all three coordinates are given and finite.
            if (x.HasValue && y.HasValue && z.HasValue) { if (!Finite(x.Value) || !Finite(y.Value) || !Finite(z.Value)) throw new LootRuleExceptionR36("Kutu konumu geçersiz."); encounter.x = x.Value; encounter.y = y.Value; encounter.z = z.Value; }
            encounter.defeated = true;
            var eligible = match.members.Where(m => Eligible(encounter.contributions.Find(c => c.playerId == m.playerId), encounter.maxHealth, now)).ToArray();
            if (eligible.Length == 0) return null;
            var items = LootCatalogR36.Roll(encounter.monsterId, encounter.boss, eligible, random, rates, profiles);
            if (items.Length == 0) return null;
            // Prefixing the match id length keeps ids unambiguous when ids contain colons: match
            // "m1" and encounter "e7" give "2:m1:e7", and entries "2:m1:e7:0" onward. Resolve
            // reuses an entry id as the inventory instance id.
            var chest = new LootChestR36{id=match.id.Length+":"+match.id+":"+encounter.id,encounterId=encounter.id,source=encounter.monsterName,createdAt=now,x=encounter.x,y=encounter.y,z=encounter.z};
            // Each entry's voters are the eligible members who can use the item, so an entry may
            // have no voters; it is then settled as a pass by Advance.
            for (int i=0;i<items.Length;i++) { var entry=new LootEntryR36{id=chest.id+":"+i,item=items[i]}; entry.eligible=eligible.Where(m=>LootCatalogR36.CanUse(entry.item,m)).Select(m=>m.playerId).ToList(); chest.entries.Add(entry); Log(match,now,"drop",LootCatalogR36.RarityName(entry.item.rarity)+" · "+entry.item.name+" düştü.",entry.id); }
            match.chests.Add(chest); return chest;
        }
        public void Open(LootStateR36 state, string matchId, string playerId, string chestId,long now)
        {
            // Advance runs first so an expired chest is settled before opening; a chest already
            // opened or fully resolved is left as is. Opening starts the 30-second vote.
            var match=Match(state,matchId);Member(match,playerId);Advance(state,now);var chest=match.chests.Find(c=>c.id==chestId);if(chest==null)throw new LootRuleExceptionR36("Kutu bulunamadı."); if(chest.entries.All(e=>e.resolved)||chest.openedAt>0)return; chest.openedAt=now;chest.deadline=now+VoteSeconds;Log(match,now,"open","Paylaşım başladı: "+chest.source+" · 30 saniye.",null);
        }
        public void Choose(LootStateR36 state,string matchId,string playerId,string lootId,string choice,long now)
        {
            // Resending the same choice returns quietly even after the vote closes. A changed
            // choice, a closed vote or a non-voter throws. The entry resolves as soon as every
            // voter has chosen.
            if(choice!="need"&&choice!="pass")throw new LootRuleExceptionR36("Geçersiz seçim.");var match=Match(state,matchId);Member(match,playerId);Advance(state,now);var chest=match.chests.FirstOrDefault(c=>c.entries.Any(e=>e.id==lootId));var entry=chest==null?null:chest.entries.Find(e=>e.id==lootId);if(entry==null)throw new LootRuleExceptionR36("Eşya bulunamadı.");var existing=entry.choices.Find(c=>c.playerId==playerId);if(existing!=null&&existing.choice==choice)return;if(entry.resolved||chest.openedAt==0||chest.deadline<=now)throw new LootRuleExceptionR36("Bu paylaşım açık değil.");if(!entry.eligible.Contains(playerId))throw new LootRuleExceptionR36("Bu eşyada paylaşım hakkın yok.");if(existing!=null)throw new LootRuleExceptionR36("Seçim zaten kaydedildi.");entry.choices.Add(new LootChoiceR36{playerId=playerId,choice=choice});if(entry.choices.Count==entry.eligible.Count)Resolve(state,match,entry,now);
        }
        /// <summary>
        /// Opened chests expire at their vote deadline, unopened ones 600 seconds after creation.
        /// Every unresolved entry of an expired chest is resolved, and the result reports whether
        /// any were.
        /// </summary>
        public bool Advance(LootStateR36 state,long now)
        {
            bool changed=false;foreach(var m in state.matches)foreach(var c in m.chests)if(c.openedAt>0?now>=c.deadline:now>=c.createdAt+ChestLifetimeSeconds)foreach(var e in c.entries.Where(e=>!e.resolved)){Resolve(state,m,e,now);changed=true;}return changed;
        }
        private void Resolve(LootStateR36 state,LootMatchR36 match,LootEntryR36 entry,long now)
        {
            // Voters who did not choose are recorded as passing, so the final choices list covers
            // every voter.
            if(entry.resolved)return;foreach(var id in entry.eligible)if(!entry.choices.Any(c=>c.playerId==id))entry.choices.Add(new LootChoiceR36{playerId=id,choice="pass"});var needs=entry.choices.Where(c=>c.choice=="need").ToArray();
            // Each need gets a roll from 1 to 100; when several share the top roll, one is drawn
            // by index and tieBreak is set. An inventory record already present for this entry is
            // kept when the winner's account owns it; another owner throws.
            if(needs.Length>0){foreach(var c in needs)c.roll=random(100)+1;int max=needs.Max(c=>c.roll);var tied=needs.Where(c=>c.roll==max).ToArray();entry.tieBreak=tied.Length>1;var winner=tied.Length==1?tied[0]:tied[random(tied.Length)];entry.winnerId=winner.playerId;var member=Member(match,winner.playerId);var owned=state.inventory.Find(i=>i.instanceId==entry.id);if(owned!=null&&owned.accountId!=member.accountId)throw new LootRuleExceptionR36("Ödül sahipliği çakıştı.");if(owned==null)state.inventory.Add(new LootOwnedR36{instanceId=entry.id,accountId=member.accountId,item=entry.item});Log(match,now,"award",entry.item.name+" — "+member.displayName+" kazandı ("+winner.roll+")"+(entry.tieBreak?" · eşitlik kurası":"")+".",entry.id);}
            else Log(match,now,"pass",entry.item.name+" için herkes pas geçti.",entry.id);entry.resolved=true;
        }
        /// <summary>
        /// Needs an open loadout and no action by the player within 15 seconds on an undefeated
        /// encounter. An empty instanceId clears the slot. Otherwise the item must be owned by this
        /// account, fit the slot and be usable by the role, and a skill must be in the skill
        /// catalog.
        /// </summary>
        public void Equip(LootStateR36 state,string matchId,string playerId,string instanceId,string slot,long now)
        {
            var match=Match(state,matchId);var member=Member(match,playerId);if(!member.loadoutOpen)throw new LootRuleExceptionR36("Ekipman ve yetenek yalnızca Kahramanlarım sahnesinde değiştirilebilir.");if(match.encounters.Any(e=>!e.defeated&&e.contributions.Any(c=>c.playerId==playerId&&now-c.lastAction<15)))throw new LootRuleExceptionR36("Savaş sırasında ekipman değiştirilemez.");if(!(new[]{"weapon","body","feet","skill"}).Contains(slot))throw new LootRuleExceptionR36("Ekipman yuvası geçersiz.");
            if(!string.IsNullOrEmpty(instanceId)){var owned=state.inventory.Find(i=>i.instanceId==instanceId&&i.accountId==member.accountId);if(owned==null||owned.item==null||owned.item.slot!=slot||(slot=="skill"&&LootSkillCatalogR39.Find(owned.item.id)==null)||!LootCatalogR36.CanUse(owned.item,member))throw new LootRuleExceptionR36("Bu eşya takılamıyor.");}
            // Each account, hero and slot keeps at most one equipped record, because the old one
            // is removed first.
            state.equipment.RemoveAll(e=>e.accountId==member.accountId&&e.heroId==member.heroId&&e.slot==slot);
            if(!string.IsNullOrEmpty(instanceId))state.equipment.Add(new LootEquippedR36{accountId=member.accountId,heroId=member.heroId,slot=slot,instanceId=instanceId});
        }
        public LootViewR36 View(LootStateR36 state,string matchId,string playerId,long now)
        {
            // Member data is cut down to public fields, and inventory and equipment are filtered
            // to the viewer's account and hero. The chests and log lists are new lists holding the
            // same elements.
            var match=Match(state,matchId);var member=Member(match,playerId);return new LootViewR36{matchId=matchId,selfId=playerId,serverTime=now,canChangeLoadout=member.loadoutOpen,members=match.members.Select(m=>new LootPublicMemberR36{playerId=m.playerId,displayName=m.displayName,heroId=m.heroId,role=m.role}).ToList(),chests=match.chests.ToList(),log=match.log.ToList(),inventory=state.inventory.Where(i=>i.accountId==member.accountId).ToList(),equipment=state.equipment.Where(e=>e.accountId==member.accountId&&e.heroId==member.heroId).ToList()};
        }
        /// <summary>
        /// Sequence numbers come from nextLog and keep rising, while only the newest 500 entries
        /// are kept.
        /// </summary>
        private static void Log(LootMatchR36 match,long now,string kind,string text,string lootId){match.log.Add(new LootLogR36{sequence=match.nextLog++,at=now,kind=kind,text=text,lootId=lootId});if(match.log.Count>500)match.log.RemoveRange(0,match.log.Count-500);}
    }
    public static class LootCatalogR36
    {
        /// <summary>
        /// Ten fixed gear items, followed by one item for each entry of the skill catalog.
        /// </summary>
        public static readonly LootItemR36[] Items = new[]{
            Item("iron_weapon","Demir Silah","weapon","common","any",3,0,0,0),Item("guard_armor","Muhafız Zırhı","body","common","any",0,3,0,0),Item("traveler_boots","Yolcu Çizmesi","feet","common","any",0,0,0,2),
            Item("veteran_weapon","Usta İşi Silah","weapon","rare","any",6,0,0,0),Item("steel_armor","Çelik Gövdelik","body","rare","any",0,5,20,0),Item("wind_boots","Rüzgâr Çizmesi","feet","rare","any",0,0,0,4),
            Item("frost_staff","Ayaz Asası","weapon","legendary","caster",9,0,0,0),
            Item("dawn_weapon","Şafak Silahı","weapon","legendary","any",9,0,0,0),Item("warden_armor","Kadim Muhafız Gövdeliği","body","legendary","any",0,8,30,0),Item("sky_boots","Gökyüzü Çizmesi","feet","legendary","any",0,0,0,6)
        }.Concat(LootSkillCatalogR39.Skills.Select(s => s.Item())).ToArray();
        /// <summary>
        /// Arguments are id, name, slot, rarity, required role, then attack, armor, health and
        /// speed percent.
        /// </summary>
        private static LootItemR36 Item(string id,string name,string slot,string rarity,string role,float attack,float armor,float health,float speed){return new LootItemR36{id=id,name=name,slot=slot,rarity=rarity,role=role,attack=attack,armor=armor,health=health,speedPercent=speed};}
        /// <summary>
        /// An item with role "any" fits every member; any other role must match the member's
        /// exactly.
        /// </summary>
        public static bool CanUse(LootItemR36 item,LootMemberR36 member){return item!=null&&member!=null&&(item.role=="any"||item.role==member.role);}
        public static LootItemR36[] Roll(bool boss,IEnumerable<LootMemberR36> members,Func<int,int> random)
        {
            return Roll(boss,members,random,new LootDropRatesR401());
        }
        public static LootItemR36[] Roll(bool boss,IEnumerable<LootMemberR36> members,Func<int,int> random,LootDropRatesR401 rates)
        {
            return Roll(null,boss,members,random,rates,null);
        }
        /// <summary>
        /// A monster profile, when found, replaces the boss or normal rates for chest chance, item
        /// count, rarity split and weights.
        /// </summary>
        public static LootItemR36[] Roll(string monsterId,bool boss,IEnumerable<LootMemberR36> members,Func<int,int> random,LootDropRatesR401 rates,LootDropProfilesR72 profiles)
        {
            if(random==null||members==null)throw new ArgumentNullException(random==null?"random":"members");rates=(rates??new LootDropRatesR401()).Copy();var profile=profiles?.Find(monsterId);
            int chance=profile!=null?profile.chestPercent:boss?rates.bossChestPercent:rates.normalChestPercent;
            // A chance of 0 never drops and 100 drops without drawing, so an injected random
            // source sees no draw in either case.
            if(chance==0||(chance<100&&random(100)>=chance))return new LootItemR36[0];
            var result=new List<LootItemR36>();var party=members.ToArray();int count=profile!=null?profile.itemCount:boss?rates.bossItemCount:rates.normalItemCount;
            // With legendary 5 and rare 20, draws 0–4 give legendary, 5–24 give rare and 25–99
            // give common.
            for(int i=0;i<count;i++){int roll=random(100);int legendary=profile!=null?profile.legendaryPercent:boss?rates.bossLegendaryPercent:rates.normalLegendaryPercent,rare=profile!=null?profile.rarePercent:boss?rates.bossRarePercent:rates.normalRarePercent;string rarity=roll<legendary?"legendary":roll<legendary+rare?"rare":"common";
                // Only items of the drawn rarity with positive weight that fit someone in the
                // party are candidates. With weights 100, 100 and 50 and a pick of 170, the
                // running subtraction gives 70, then -30, so the second item is taken. An empty
                // pool adds nothing, so a chest can hold fewer than count items.
                var pool=Items.Where(item=>item.rarity==rarity&&party.Any(member=>CanUse(item,member))&&(profile!=null?profile.WeightFor(item.id):rates.WeightFor(item.id))>0).ToArray();int total=pool.Sum(item=>profile!=null?profile.WeightFor(item.id):rates.WeightFor(item.id));if(total>0){int pick=random(total);foreach(var item in pool){pick-=profile!=null?profile.WeightFor(item.id):rates.WeightFor(item.id);if(pick<0){result.Add(item);break;}}}}
            return result.ToArray();
        }
        /// <summary>
        /// Any rarity other than legendary or rare gets the common label.
        /// </summary>
        public static string RarityName(string rarity){return rarity=="legendary"?"EFSANE":rarity=="rare"?"NADİR":"SIK";}
    }
    [Serializable]
    public sealed class LootItemWeightR401 { public string id; public int weight = 100; }
}
