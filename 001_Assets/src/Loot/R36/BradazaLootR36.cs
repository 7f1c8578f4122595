/*
 * Watches combat events for the local player and turns them into loot encounters that are reported
 * to the loot runtime, and draws simple slot icons for the loot UI. A fight starts when the
 * player's side damages an enemy or an enemy damages the player. The fight is keyed by the
 * monster's object key and death count. Damage, protection, healing, player deaths and monster
 * defeats are then recorded against it. LootHttpClientR36 sends JSON actions to the loot server
 * with a bearer ticket and hands back a parsed view only when every required collection is
 * present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Bradaza.Loot.R36
{
    // Passive observer only: it never changes damage, healing, defeat, or destruction rules.
    public sealed class BradazaLootCombatBridgeR36 : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize; until then every handler returns early because runtime is null.
        /// </summary>
        private BradazaLootRuntimeR36 runtime;
        private Combatant player;
        /// <summary>
        /// Keyed by BradazaObjectKeyR3845, so each monster has one entry at a time, and a new life
        /// replaces the old entry.
        /// </summary>
        private readonly Dictionary<int,Encounter>encounters=new Dictionary<int,Encounter>();
        /// <summary>
        /// life holds DeathSequenceR32 when the encounter began, and lastAction is in runtime Now
        /// units for the 15 and 45 windows below.
        /// </summary>
        private sealed class Encounter{public Combatant monster;public string id;public int life;public bool closed;public long lastAction;}
        public void Initialize(BradazaLootRuntimeR36 owner,Combatant localPlayer){runtime=owner;player=localPlayer;}
        /// <summary>
        /// The combat events are static, so a disabled bridge must unsubscribe in OnDisable or it
        /// keeps receiving them.
        /// </summary>
        private void OnEnable(){Combatant.EffectiveDamageR36+=Damage;Combatant.EffectiveHealingR36+=Healing;Combatant.DefeatedR32+=Defeated;}
        private void OnDisable(){Combatant.EffectiveDamageR36-=Damage;Combatant.EffectiveHealingR36-=Healing;Combatant.DefeatedR32-=Defeated;}
        /// <summary>
        /// Drops local bookkeeping only; the runtime is not told about the removed encounters.
        /// </summary>
        public void ResetEncounters(){encounters.Clear();}
        /// <summary>
        /// Source counts as the player's if its parent chain holds the player Combatant, or a
        /// summon marker whose Owner is the player; a null source or player gives false.
        /// </summary>
        private bool Owns(GameObject source){if(source==null||player==null)return false;if(source.GetComponentInParent<Combatant>()==player)return true;BradazaLootSummonOwnerR36 marker=source.GetComponentInParent<BradazaLootSummonOwnerR36>();return marker!=null&&marker.Owner==player;}
        private Encounter Begin(Combatant monster)
        {
            // An open encounter is reused only while the monster is on the same life; a closed one
            // or a new death count starts a fresh encounter.
            if(encounters.TryGetValue(monster.BradazaObjectKeyR3845(),out Encounter e)&&!e.closed&&e.life==monster.DeathSequenceR32)return e;
            // For key 42 on death count 3 the id is "mob_42_3", so each life of one monster gets
            // its own id.
            e=new Encounter{monster=monster,life=monster.DeathSequenceR32,id="mob_"+monster.BradazaObjectKeyR3845().ToString()+"_"+monster.DeathSequenceR32.ToString(),lastAction=BradazaLootRuntimeR36.Now};
            // Finds the character component by full type name through reflection and reads
            // CharacterId; a missing property or a non-string value leaves character null.
            BradazaLootDropSourceR36 marker=monster.GetComponent<BradazaLootDropSourceR36>();string character=null;foreach(MonoBehaviour m in monster.GetComponents<MonoBehaviour>()){if(m==null||m.GetType().FullName!="Bradaza.Characters.R27.BradazaCharacterNpcR27")continue;PropertyInfo p=m.GetType().GetProperty("CharacterId");character=p!=null?p.GetValue(m,null)as string:null;break;}
            // This id with this name prefix is treated as an ordinary monster: character is
            // cleared and boss is forced false.
            bool balasti=character=="K02"&&monster.name.StartsWith("R64_Kucuk_Orumcek_",StringComparison.Ordinal);if(balasti)character=null;
            bool boss=!balasti&&((marker!=null&&marker.Boss)||character=="K01"||character=="K02"||character=="K03"||character=="K04"||character=="K05"||character=="K06"||character=="K55");
            // Called once per new encounter; without Stats the display name falls back to the
            // literal string.
            runtime.BeginEncounter(e.id,monster.Stats!=null?monster.Stats.DisplayName:"Yaratık",monster.MaxHealth,boss,monster.transform.position,character);
            encounters[monster.BradazaObjectKeyR3845()]=e;return e;
        }
        private void Damage(Combatant target,GameObject source,float amount)
        {
            // Encounters are only tracked while the runtime is in local test mode and the damage
            // is positive.
            if(runtime==null||!runtime.IsLocalTest||target==null||amount<=0)return;
            // Local training dummies never create encounters.
            if(BradazaLocalPracticeR765.Contains(player)||BradazaLocalPracticeR765.Contains(target))return;
            try
            {
                // Player-side damage to an enemy is logged as "damage" on the target's encounter.
                if(Owns(source)&&Combatant.AreEnemiesR29(player,target))
                {
                    Encounter e=Begin(target);e.lastAction=BradazaLootRuntimeR36.Now;
                    runtime.Record(e.id,"damage",amount,null);
                }
                else if(target==player&&source!=null)
                {
                    // Damage taken by the player is credited as "protect" to the attacker's
                    // encounter, found by walking up from the source.
                    Combatant attacker=source.GetComponentInParent<Combatant>();
                    if(attacker!=null&&Combatant.AreEnemiesR29(player,attacker))
                    {Encounter e=Begin(attacker);e.lastAction=BradazaLootRuntimeR36.Now;runtime.Record(e.id,"protect",amount,null);}
                }
            }catch(Exception ex){runtime.SetError(ex.Message);}
        }
        private void Healing(Combatant target,GameObject source,float effective)
        {
            // Only healing of the player by the player's own side counts.
            if(runtime==null||!runtime.IsLocalTest||target!=player||!Owns(source)||effective<=0)return;
            if(BradazaLocalPracticeR765.Contains(player))return;
            // Credits the single most recently active open encounter within 15 units; with actions
            // at Now-3 and Now-20 only the first qualifies, and with none nothing is recorded.
            try{foreach(Encounter e in encounters.Values.Where(e=>!e.closed&&BradazaLootRuntimeR36.Now-e.lastAction<=15).OrderByDescending(e=>e.lastAction).Take(1))runtime.Record(e.id,"heal",effective,"local");}
            catch(Exception ex){runtime.SetError(ex.Message);}
        }
        private void Defeated(Combatant target,DamageInfo hit)
        {
            if(runtime==null||!runtime.IsLocalTest||target==null)return;
            if(BradazaLocalPracticeR765.Contains(player)||BradazaLocalPracticeR765.Contains(target))return;
            try{
            // A player death is logged once for every open encounter active within the last 45
            // units.
            if(target==player){foreach(Encounter e in encounters.Values.Where(e=>!e.closed&&BradazaLootRuntimeR36.Now-e.lastAction<=45))runtime.Record(e.id,"death",1f,null);return;}
            // Closes only when the death count moved exactly one past the recorded life, for
            // example 3 then 4; a stale entry at 5 is ignored. Closed entries stay in the map
            // until replaced or reset.
            if(encounters.TryGetValue(target.BradazaObjectKeyR3845(),out Encounter enc)&&!enc.closed&&target.DeathSequenceR32==enc.life+1){enc.closed=true;runtime.Defeat(enc.id,target.transform.position);}
            }catch(Exception ex){runtime.SetError(ex.Message);}
        }
    }
}
namespace Bradaza.Loot.R36
{
    /// <summary>
    /// One marker per object, matching the single GetComponent lookup in Begin.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaLootDropSourceR36 : MonoBehaviour
    {
        [Tooltip("Editor loot test: a boss produces two shared equipment items. Multiplayer uses trusted server configuration.")]
        public bool Boss;
    }
}
namespace Bradaza.Loot.R36
{
    // Every action carries the mission ticket.
    public sealed class LootHttpClientR36
    {
        /// <summary>
        /// activeRequest tracks the in-flight request so Clear can abort it.
        /// </summary>
        private readonly Uri endpoint;private string ticket;private UnityWebRequest activeRequest;
        public LootHttpClientR36(string baseUrl,string ticket)
        {
            endpoint=new Uri(baseUrl);bool localTest=Application.isEditor&&endpoint.IsLoopback&&endpoint.Scheme=="http";
            // Plain http is allowed only in the editor on loopback. The trailing slash matters
            // because Uri resolution of "client/"+action replaces the last path segment when the
            // base lacks one.
            if((endpoint.Scheme!="https"&&!localTest)||!string.IsNullOrEmpty(endpoint.UserInfo)||endpoint.Query.Length>0||endpoint.Fragment.Length>0||!baseUrl.EndsWith("/",StringComparison.Ordinal))throw new ArgumentException("Ganimet sunucusu HTTPS adresi / ile bitmeli.");
            // The ticket must be exactly 64 characters.
            if(string.IsNullOrEmpty(ticket)||ticket.Length!=64)throw new ArgumentException("Geçerli sefer bileti gerekli.");
            this.ticket=ticket;
        }
        public void Clear()
        {
            // Nulling the ticket makes every later Request fail at once with the session-closed
            // message.
            ticket=null;
            UnityWebRequest request=activeRequest;activeRequest=null;
            if(request==null)return;
            // Abort and Dispose may throw InvalidOperationException depending on request state;
            // that case is ignored.
            try{request.Abort();}catch(InvalidOperationException){}
            try{request.Dispose();}catch(InvalidOperationException){}
        }
        /// <summary>
        /// Coroutine that sends GET when body is null and POST with a JSON body otherwise. It calls
        /// completed once when it runs to the end.
        /// </summary>
        public IEnumerator Request(string action,object body,Action<LootViewR36,string>completed)
        {
            if(ticket==null){completed(null,"Sefer oturumu kapandı.");yield break;}
            string url=new Uri(endpoint,"client/"+action).AbsoluteUri;
            using(UnityWebRequest request=new UnityWebRequest(url,body==null?"GET":"POST"))
            {
                activeRequest=request;
                // The timeout is 12 seconds, and redirectLimit 0 makes a redirect response end as
                // a failure instead of being followed.
                request.downloadHandler=new DownloadHandlerBuffer();request.timeout=12;request.redirectLimit=0;
                request.SetRequestHeader("Authorization","Bearer "+ticket);request.SetRequestHeader("Accept","application/json");
                if(body!=null){request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));request.SetRequestHeader("Content-Type","application/json; charset=utf-8");}
                yield return request.SendWebRequest();
                string text=request.downloadHandler!=null?request.downloadHandler.text:"";LootViewR36 view=null;
                // Bodies over 4194304 characters are not parsed, and a parse error leaves view
                // null; both fall through to the error branch.
                if(text.Length<=4*1024*1024){try{view=JsonUtility.FromJson<LootViewR36>(text);}catch(ArgumentException){}}
                activeRequest=null;
                // Success needs a transport success, ok true, a non-empty selfId and all five
                // lists non-null; otherwise the server message is used when present.
                if(request.result==UnityWebRequest.Result.Success&&view!=null&&view.ok&&!string.IsNullOrEmpty(view.selfId)&&view.members!=null&&view.chests!=null&&view.log!=null&&view.inventory!=null&&view.equipment!=null)completed(view,null);
                else completed(null,view!=null&&!string.IsNullOrEmpty(view.message)?view.message:"Ganimet sunucusuna ulaşılamadı; seçim kaydedilmedi.");
            }
        }
    }
    /// <summary>
    /// JsonUtility serializes only Serializable types and public fields, which these request bodies
    /// follow.
    /// </summary>
    [Serializable]public sealed class LootOpenRequestR36{public string chestId;}
    [Serializable]public sealed class LootChoiceRequestR36{public string lootId;public string choice;}
    [Serializable]
    public sealed class LootEquipRequestR36
    {
        public string instanceId;
        public string slot;
    }
    public sealed class BradazaLootIconR36 : MaskableGraphic
    {
        public string Kind;
        /// <summary>
        /// Shapes are given as fractions of the rect, so on a 100-wide rect x .46 to .55 spans 46
        /// to 55 units from r.x.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();Rect r=rectTransform.rect;
            if(Kind=="weapon"){Quad(vh,r,.46f,.24f,.55f,.88f);Quad(vh,r,.25f,.23f,.76f,.32f);Quad(vh,r,.43f,.07f,.58f,.23f);return;}
            if(Kind=="feet"){Quad(vh,r,.30f,.29f,.58f,.88f);Quad(vh,r,.30f,.12f,.84f,.35f);return;}
            if(Kind=="chest"){Quad(vh,r,.12f,.20f,.88f,.72f);Quad(vh,r,.07f,.72f,.93f,.83f);return;}
            // Any other Kind, null included, draws a five-point shield fanned from vertex 0 into
            // three triangles.
            Vector2[]p={new Vector2(.18f,.85f),new Vector2(.82f,.85f),new Vector2(.75f,.32f),new Vector2(.50f,.10f),new Vector2(.25f,.32f)};
            foreach(var v in p)vh.AddVert(new Vector3(r.x+v.x*r.width,r.y+v.y*r.height),color,Vector2.zero);
            for(int i=1;i<p.Length-1;i++)vh.AddTriangle(0,i,i+1);
        }
        /// <summary>
        /// Uses currentVertCount as the base index so several quads in one mesh index their own
        /// four corners.
        /// </summary>
        private void Quad(VertexHelper vh,Rect r,float x1,float y1,float x2,float y2){int i=vh.currentVertCount;vh.AddVert(new Vector3(r.x+x1*r.width,r.y+y1*r.height),color,Vector2.zero);vh.AddVert(new Vector3(r.x+x1*r.width,r.y+y2*r.height),color,Vector2.zero);vh.AddVert(new Vector3(r.x+x2*r.width,r.y+y2*r.height),color,Vector2.zero);vh.AddVert(new Vector3(r.x+x2*r.width,r.y+y1*r.height),color,Vector2.zero);vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i,i+2,i+3);}
    }
}
