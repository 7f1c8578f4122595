/*
 * Data types for an online match protocol: the client's hello with room, ticket, hero and resume
 * token, the welcome reply, lobby state built from seats, player commands with their accept or
 * reject results, and per-tick snapshots of entities and events. Per-hero rule values are grouped
 * in one type. Lobby and snapshot offer linear lookups by player or entity id, and a single rule
 * checks that a float is a real number.
 */
using System;

namespace Bradaza.Online.R76226
{
    /// <summary>
    /// WireRevision defaults to 2, while Protocol stays 0 unless the sender sets it.
    /// </summary>
    public sealed class OnlineHelloR76226 { public int Protocol, WireRevision = 2; public bool CreateRoom; public string RoomCode, Ticket, HeroId, ResumeToken; }
    public sealed class OnlineTicketClaimsR76226 { public string AccountId, Username; public long ExpiresUnix; }
    /// <summary>
    /// Returns false for NaN and for positive or negative infinity, true for every other float.
    /// </summary>
    public static class OnlineRulesR76226 { public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); } }
    public sealed class OnlineWelcomeR76226 { public int PlayerId; public string RoomCode, MatchId, ResumeToken; }
    /// <summary>
    /// Status checks flags in a fixed order, so a bot seat reports "Bot" even when disconnected,
    /// and a connected seat that is both Loaded and Ready shows the loaded label.
    /// </summary>
    public sealed class OnlineLobbySeatR76226 { public int PlayerId, Team, Slot; public string Username, HeroId, HeroName, PortraitKey; public bool Ready, Connected, Bot, Loaded; public string Status { get { return Bot ? "Bot" : (!Connected ? "Koptu" : (Loaded ? "Yüklendi" : (Ready ? "Hazır" : "Bekliyor"))); } } }
    public sealed class OnlineLobbyR76226
    {
        public string RoomCode, MatchId, Notice;
        /// <summary>
        /// Starting with an empty array lets the counters and Find loop without a null check.
        /// </summary>
        public OnlineLobbySeatR76226[] Seats = new OnlineLobbySeatR76226[0];
        public OnlinePhaseR76226 Phase;
        public float StartsIn, LoadingSecondsLeft;
        public int ServerTick, BlueScore, RedScore;
        /// <summary>
        /// Counts human seats that are both connected and ready; bots are never counted.
        /// </summary>
        public int ReadyHumans { get { var c=0; foreach(var s in Seats) if(!s.Bot && s.Connected && s.Ready) c++; return c; } }
        public int ConnectedHumans { get { var c=0; foreach(var s in Seats) if(!s.Bot && s.Connected) c++; return c; } }
        /// <summary>
        /// Returns the first seat with a matching id, or null when none matches.
        /// </summary>
        public OnlineLobbySeatR76226 Find(int playerId) { foreach(var s in Seats) if(s.PlayerId==playerId) return s; return null; }
    }
    public sealed class OnlineCommandR76226 { public int Sequence, ClientEventId, TargetId, AbilitySlot; public OnlineActionR76226 Action; public float X,Y,Z,Yaw; public bool Flag; public string HeroId; }
    public sealed class OnlineResultR76226 { public int Sequence, ClientEventId; public bool Accepted; public string Message; }
    /// <summary>
    /// Five cooldown entries, one per ability slot, matching the five-element arrays in the hero
    /// rule.
    /// </summary>
    public sealed class OnlineEntityR76226 { public int Id,Team,Slot,Hp,MaxHp,Gold,Kills,Deaths; public string Username, HeroId; public float X,Y,Z,Yaw,RespawnWait; public bool Connected,Bot,Alive; public float[] Cooldowns=new float[5]; }
    public sealed class OnlineEventR76226 { public int Id,Tick,SourceId,TargetId,Value,AbilitySlot; public byte Kind; public float X,Y,Z; }
    /// <summary>
    /// Find tolerates a null Entities array and returns null when no entity has the id.
    /// </summary>
    public sealed class OnlineSnapshotR76226 { public int Tick,BlueScore,RedScore; public string MatchId; public OnlineEntityR76226[] Entities=new OnlineEntityR76226[0]; public OnlineEventR76226[] Events=new OnlineEventR76226[0]; public OnlineEntityR76226 Find(int id){ if(Entities!=null) for(int i=0;i<Entities.Length;i++) if(Entities[i].Id==id) return Entities[i]; return null; } }
    /// <summary>
    /// Ability arrays are indexed by slot 0 to 4; readonly fixes the arrays themselves, but their
    /// elements can still be changed.
    /// </summary>
    public sealed class OnlineHeroRuleR76226 { public string HeroId,HeroName,PortraitKey; public float MoveSpeed=7f; public int MaxHealth=1000; public float BasicRange=3.2f,BasicCooldown=1.15f; public int BasicDamage=80; public readonly float[] AbilityRange=new[]{8f,8f,0f,8f,10f}; public readonly float[] AbilityRadius=new[]{0f,2.5f,0f,3f,2.5f}; public readonly float[] AbilityCooldown=new[]{8f,12f,16f,20f,35f}; public readonly int[] AbilityDamage=new[]{120,140,0,180,200}; public readonly int[] AbilityHealing=new[]{0,0,0,0,0}; public readonly OnlineTargetModeR76226[] AbilityMode=new OnlineTargetModeR76226[5]; }
}
