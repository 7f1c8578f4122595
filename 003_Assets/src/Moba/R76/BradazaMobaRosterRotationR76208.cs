/*
 * Builds an eight-slot practice draft, with friendly heroes in slots 0–3 and rival heroes in 4–7,
 * and rotates heroes across matches. Draw filters the candidates and places the player. It then
 * fills the rival side, dragons first, then the friendly side, and checks the result with
 * Validate; it reads the rotation state but never changes it. Commit writes an accepted draft into
 * uses, lastMatch and lastSlots, which Pick reads to penalise recently or often played heroes.
 * Commit must therefore follow each accepted Draw for rotation to take effect.
 */
using System;
using System.Collections.Generic;

namespace Bradaza.Moba.R76
{
    public sealed class BradazaMobaRosterRotationR76208
    {
        public sealed class Candidate
        {
            public readonly string Id;
            public readonly bool Dragon;
            public Candidate(string id,bool dragon){Id=id;Dragon=dragon;}
        }

        /// <summary>
        /// Per hero, the number of committed drafts it appeared in; Commit counts a hero once per
        /// draft even if it sits on both teams.
        /// </summary>
        readonly Dictionary<string,int> uses=new Dictionary<string,int>(StringComparer.Ordinal);
        readonly HashSet<string> lastMatch=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Hero id per draft slot from the last committed draft, with the player's slot left null,
        /// so Pick can avoid repeating a hero in the same slot.
        /// </summary>
        readonly string[] lastSlots=new string[8];
        public int Matches{get;private set;}
        public static int PlayerSlot(int lane){return lane==1?1:lane==0?0:2;}
        /// <summary>
        /// Slots 2 and 3 both map to lane 2, so a player on lane 2 takes slot 2 and slot 3 is a
        /// second lane-2 slot.
        /// </summary>
        static int Lane(int slot){return slot==1?1:slot==0?0:2;}

        public string[] Draw(IList<Candidate> source,string playerId,int playerLane,int seed)
        {
            if(source==null)throw new ArgumentNullException("source");
            if(string.IsNullOrEmpty(playerId))throw new ArgumentException("Oyuncu kahramanı seçilmemiş.","playerId");
            if(playerLane<0||playerLane>2)throw new ArgumentOutOfRangeException("playerLane");
            List<Candidate> pool=new List<Candidate>();
            HashSet<string> ids=new HashSet<string>(StringComparer.Ordinal);
            // Null, empty and duplicate ids are dropped and the first entry is kept; the ordinal
            // sort below makes the draft depend only on seed and rotation state, not on source
            // order.
            foreach(Candidate c in source)if(c!=null&&!string.IsNullOrEmpty(c.Id)&&ids.Add(c.Id))pool.Add(c);
            pool.Sort((a,b)=>string.CompareOrdinal(a.Id,b.Id));
            if(pool.Count<4)throw new InvalidOperationException("Kadroyu kurmak için en az dört hazır kahraman gerekli.");
            System.Random rng=new System.Random(seed);
            string[] result=new string[8];
            int playerSlot=PlayerSlot(playerLane);result[playerSlot]=playerId;
            HashSet<string> team=new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> all=new HashSet<string>(StringComparer.Ordinal);
            // played collects every hero placed on either team; Pick gives it a heavy penalty, so
            // friendly picks prefer heroes the rivals are not using without forbidding them.
            HashSet<string> played=new HashSet<string>(StringComparer.Ordinal);
            if(!string.IsNullOrEmpty(playerId)){team.Add(playerId);played.Add(playerId);}
            int playerOwn=PlayerSlot(playerLane);
            List<int> ranges=new List<int>();
            // The second rival dragon faces a slot off the player's lane; for playerLane 1 the
            // choices are slots 0, 2 or 3.
            for(int i=0;i<4;i++)if(Lane(i)!=playerLane)ranges.Add(i);
            int playerOpposite=ranges[rng.Next(ranges.Count)];
            // Both rival slots ask only for dragons; if none is left, the slot stays empty and the
            // next loop fills it.
            foreach(int slot in new int[]{playerOwn,playerOpposite}){Candidate c=Pick(pool,all,played,4+slot,1,rng);if(c!=null)Assign(result,4+slot,c,all,played);}
            foreach(int lane in ShuffledSlots(rng))if(result[4+lane]==null)
            {
                // Rival slots prefer non-dragons and fall back to any hero; only rival ids are
                // excluded, so with at least four pool entries a pick is always found.
                Candidate c=Pick(pool,all,played,4+lane,2,rng)??Pick(pool,all,played,4+lane,0,rng);
                if(c==null)throw new InvalidOperationException("Rakip takım için farklı kahraman bulunamadı.");
                Assign(result,4+lane,c,all,played);
            }
            int dragonsTeam=0;
            foreach(int lane in ShuffledSlots(rng))if(lane!=playerSlot)
            {
                // After the first friendly dragon, further friendly picks prefer non-dragons; the
                // exclusion set holds the player and earlier friendly picks.
                Candidate c=Pick(pool,team,played,lane,dragonsTeam>0?2:0,rng)??Pick(pool,team,played,lane,0,rng);
                if(c==null)throw new InvalidOperationException("Dost takım için farklı kahraman bulunamadı.");
                Assign(result,lane,c,team,played); if(c.Dragon)dragonsTeam++;
            }
            Validate(result,pool,playerId,playerLane);
            return result;
        }

        /// <summary>
        /// Returns the lowest-scoring hero that is not in team and matches kind (1 dragons only, 2
        /// non-dragons only, 0 any), or null. Being in all adds 1,000,000,000, being in the last
        /// draft adds 10,000,000, and holding this slot last time adds 1,000,000, plus a capped use
        /// count. A hero used 3 times that was in the last draft scores 10,000,003 and loses to an
        /// unused hero at 0.
        /// </summary>
        Candidate Pick(List<Candidate> pool,HashSet<string> team,HashSet<string> all,int position,int kind,System.Random rng)
        {
            Candidate best=null;long bestScore=long.MaxValue;int ties=0;
            foreach(Candidate c in pool)
            {
                if(team.Contains(c.Id)||(kind==1&&!c.Dragon)||(kind==2&&c.Dragon))continue;
                int count;uses.TryGetValue(c.Id,out count);
                long score=(all.Contains(c.Id)?1000000000L:0)+(lastMatch.Contains(c.Id)?10000000L:0)+
                    (lastSlots[position]==c.Id?1000000L:0)+Math.Min(count,999999);
                if(score<bestScore){best=c;bestScore=score;ties=1;}
                else if(score==bestScore&&rng.Next(++ties)==0)best=c;
            }
            return best;
        }

        static int[] ShuffledSlots(System.Random rng)
        {
            int[] s={0,1,2,3};
            // Fisher–Yates shuffle, so each order of the four slots is equally likely.
            for(int i=s.Length-1;i>0;i--){int j=rng.Next(i+1);int t=s[i];s[i]=s[j];s[j]=t;}
            return s;
        }

        static void Assign(string[] result,int index,Candidate c,HashSet<string> team,HashSet<string> all)
        {result[index]=c.Id;team.Add(c.Id);all.Add(c.Id);}

        /// <summary>
        /// Throws unless the draft has eight slots and keeps the player's id in place. Each team
        /// needs four distinct non-empty ids, and every id outside the player's slot must be in the
        /// pool. The rival side needs at least min(2, pool dragons) dragons, with a dragon facing
        /// the player whenever the pool has one.
        /// </summary>
        public static void Validate(string[] draft,IList<Candidate> pool,string playerId,int playerLane)
        {
            if(playerLane<0||playerLane>2||pool==null)throw new ArgumentException("Koridor veya kahraman havuzu geçersiz.");
            if(draft==null||draft.Length!=8||draft[PlayerSlot(playerLane)]!=playerId)
                throw new InvalidOperationException("Oyuncu yuvası değişmiş veya kadro eksik.");
            Dictionary<string,bool> dragons=new Dictionary<string,bool>(StringComparer.Ordinal);
            foreach(Candidate c in pool)if(c!=null&&!string.IsNullOrEmpty(c.Id))dragons[c.Id]=c.Dragon;
            int rivalDragons=0,total=0;
            foreach(KeyValuePair<string,bool> p in dragons)if(p.Value)total++;
            for(int t=0;t<2;t++)
            {
                HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
                for(int lane=0;lane<4;lane++)
                {
                    string id=draft[t*4+lane];
                    if(string.IsNullOrEmpty(id)||!seen.Add(id))throw new InvalidOperationException("Takımda eksik/yinelenen kahraman var.");
                    if(t==0&&lane==PlayerSlot(playerLane))continue;
                    bool dragon;if(!dragons.TryGetValue(id,out dragon))throw new InvalidOperationException("Hazır olmayan kahraman seçildi: "+id);
                    if(t==1&&dragon)rivalDragons++;
                }
            }
            if(rivalDragons<Math.Min(2,total))throw new InvalidOperationException("Rakip ejderha yuvaları doldurulmadı.");
            if(total>0&&!dragons[draft[4+PlayerSlot(playerLane)]])throw new InvalidOperationException("Oyuncunun koridorunda rakip ejderha yok.");
        }

        /// <summary>
        /// Records a draft as the new rotation baseline without validating it; the player's slot is
        /// left out of every record.
        /// </summary>
        public void Commit(string[] draft,int playerLane)
        {
            if(playerLane<0||playerLane>2)throw new ArgumentOutOfRangeException("playerLane");
            if(draft==null||draft.Length!=8)throw new ArgumentException("Kadronun sekiz yuvası olmalı.");
            lastMatch.Clear();int playerSlot=PlayerSlot(playerLane);
            for(int i=0;i<draft.Length;i++)
            {
                lastSlots[i]=i==playerSlot?null:draft[i];
                if(i!=playerSlot&&!string.IsNullOrEmpty(draft[i])&&lastMatch.Add(draft[i])){int old;uses.TryGetValue(draft[i],out old);uses[draft[i]]=old+1;}
            }
            Matches++;
        }
    }
}
