/*
 * Keeps a persistent record of the account's server-side hero room state: owned hero ids,
 * inventory, equipped items and a loadout revision. Each hero card shows its lock state from this
 * record, and equip requests go through it. A Generation counter rises when the account or token
 * changes and after each successful load. Card views compare it to decide when to redraw, and
 * request callbacks compare it to drop late replies. A separate poller sums the stats of the
 * current hero's equipped gear and applies them to the active combatant, but only while the loot
 * runtime is not connected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bradaza.Loot.R36;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Bradaza.HeroRoom.R53
{
    /// <summary>
    /// Added to each hero card by Attach, which builds the label and draws once at once, so the
    /// card is correct before its first Update.
    /// </summary>
    public sealed class BradazaHeroCardLockR53 : MonoBehaviour
    {
        private string heroId;
        private Button button;
        private Image backdrop;
        private Text label;
        private int lastGeneration = -1;
        private string lastError;

        public static void Attach(GameObject card, string id)
        {
            var lockView = card.AddComponent<BradazaHeroCardLockR53>();
            lockView.heroId = id;
            lockView.button = card.GetComponent<Button>();
            lockView.backdrop = card.GetComponent<Image>();
            var text = new GameObject("OwnershipR53", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            text.transform.SetParent(card.transform, false);
            var rect = (RectTransform)text.transform;
            // Anchors the label to the card's bottom centre, 5 px up, in a 256×26 box.
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0f); rect.pivot = new Vector2(0.5f,0f);
            rect.anchoredPosition = new Vector2(0,5); rect.sizeDelta = new Vector2(256,26);
            // raycastTarget is off so the label does not block clicks meant for the card's button.
            lockView.label = text.GetComponent<Text>(); lockView.label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); lockView.label.alignment =TextAnchor.MiddleCenter; lockView.label.fontSize=14; lockView.label.fontStyle = FontStyle.Bold; lockView.label.raycastTarget=false;
            lockView.Refresh();
        }

        private void Update()
        {
            var room = BradazaRoomStateR53.Instance;
            // Error is checked as well as Generation because a failed load changes only Error and
            // leaves Generation as it was.
            if ((room != null ? room.Generation : -1) != lastGeneration || lastError != room?.Error) Refresh();
        }

        private void Refresh()
        {
            var room = BradazaRoomStateR53.Instance;
            lastGeneration = room != null ? room.Generation : -1;
            lastError = room?.Error;
            var ok = BradazaRoomStateR53.CanSelect(heroId);
            if (button != null) button.interactable = ok;
            if (backdrop != null) backdrop.color = ok ? new Color(0.04f,0.09f,0.12f) : new Color(0.055f,.055f,.065f);
            if (label != null)
            {
                // Text is chosen in order: owned, then locked once state is ready, then connection
                // error if an error is set, otherwise still loading.
                label.text = ok ? "✓ SAHİPSİN" : room != null && room.Ready ? "KİLİTLİ" : room != null && !string.IsNullOrEmpty(room.Error) ? "BAĞLANTI HATASI" : "HESAP YÜKLENİYOR";
                label.color = ok ? new Color(.46f,.9f,.67f) : new Color(.98f,.69f,.37f);
            }
        }
    }

    /// <summary>
    /// Both room_state and room_equip replies are parsed into this shape.
    /// </summary>
    [System.Serializable] public sealed class BradazaRoomStateResponseR53 { public bool ok; public string code,message; public string[] ownedHeroIds; public LootOwnedR36[] inventory; public LootEquippedR36[] equipment; public long loadoutRevision; }
    [System.Serializable] internal sealed class BradazaRoomEquipRequestR53 { public string heroId,slot,instanceId; public long expectedRevision; }
    /// <summary>
    /// The early execution order lets credential changes and state resets run before default-order
    /// scripts such as the card views read the state in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class BradazaRoomStateR53 : MonoBehaviour
    {
        public static BradazaRoomStateR53 Instance {get;private set;}
        public static bool SkillRuntimeReadyR53 {get;set;}
        public BradazaRoomStateResponseR53 State {get;private set;}
        public bool Ready => State != null && State.ok && State.ownedHeroIds != null;
        public bool Busy {get;private set;}
        public string Error {get;private set;}
        public int Generation {get;private set;}
        /// <summary>
        /// These are the credentials seen on the last Update. nextRetry is an unscaled time before
        /// which no automatic reload starts.
        /// </summary>
        private string accountId,token; private float nextRetry;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Boot(){ Ensure(); }
        /// <summary>
        /// AddComponent runs Awake, which sets Instance, so the new component is returned already
        /// registered.
        /// </summary>
        public static BradazaRoomStateR53 Ensure(){ if(Instance!=null)return Instance; var go=new GameObject(nameof(BradazaRoomStateR53)); DontDestroyOnLoad(go); return go.AddComponent<BradazaRoomStateR53>();}
        private void Awake(){ if(Instance!=null&&Instance!=this){Destroy(gameObject);return;} Instance=this;}
        private void OnDestroy(){ if(Instance==this)Instance=null;}

        private void Update()
        {
            var account = Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            string nextId = account != null && account.IsAuthenticated ? account.AccountId : null;
            // The token comes only from accounts that implement the room credential interface;
            // otherwise it stays null and no load starts.
            string nextToken = account != null && account.IsAuthenticated && account is IBradazaRoomCredentialsR53 credentials ? credentials.RoomTokenR53 : null;
            if (nextId != accountId || nextToken != token)
            { StopAllCoroutines(); Busy = false; accountId = nextId; token = nextToken; State = null; Error = null; Generation++; nextRetry = 0f; }
            // After a failed load, nextRetry is now plus 6 s, so automatic retries happen about
            // every 6 seconds until Ready.
            if(!string.IsNullOrEmpty(token) && !Ready && !Busy && Time.unscaledTime >= nextRetry) StartCoroutine(Load(accountId, token, Generation));
        }

        /// <summary>
        /// Unlike the automatic path, this reloads even when state is already Ready.
        /// </summary>
        public void Refresh() { if (string.IsNullOrEmpty(token) || Busy) return; StartCoroutine(Load(accountId, token, Generation)); }

        public static bool CanSelect(string heroId)
        { var room=Instance; return !string.IsNullOrEmpty(heroId) && room!=null && room.Ready && room.State.ownedHeroIds.Contains(heroId, System.StringComparer.Ordinal); }
        public bool HasEquipped(string heroId,string slot,string itemId)
        { if(!Ready||State.equipment==null||State.inventory==null||!CanSelect(heroId)) return false; return State.equipment.Any(e=>e!=null&&e.heroId==heroId&&e.slot==slot&&State.inventory.Any(i=>i!=null&&i.instanceId==e.instanceId&&i.item!=null&&i.item.id==itemId)); }
        private IEnumerator Load(string expectedId, string expectedToken, int generation)
        {
            Busy=true; yield return Post("room_state.php","{}", expectedToken,(json,error)=>{
                // The reply is ignored if the generation or credentials changed while the request
                // was in flight.
                if(generation!=Generation||expectedId!=accountId||expectedToken!=token)return; BradazaRoomStateResponseR53 parsed=null;
                // JsonUtility throws ArgumentException on malformed JSON, and that is turned into
                // a readable error here.
                if(error==null)try{parsed=JsonUtility.FromJson<BradazaRoomStateResponseR53>(json);}catch(System.ArgumentException){error="Sahiplik yanıtı okunamadı.";}
                // The error comes from the transport or parse error first, then the server
                // message, then a default. Any earlier State is kept.
                if(parsed==null||!parsed.ok||parsed.ownedHeroIds==null||parsed.inventory==null||parsed.equipment==null){Error=error??parsed?.message??"Kahraman sahipliği yüklenemedi.";nextRetry=Time.unscaledTime+6;return;}
                // A successful load bumps Generation, which tells the card views to redraw.
                State=parsed; Error=null; Generation++;});
            Busy=false;
        }

        public bool Equip(string heroId,string slot,string instanceId)
        {
            // The slot must be one of the four listed names, and a null instanceId is sent as an
            // empty string.
            if(!Ready||Busy||!CanSelect(heroId)||!new[]{"weapon","body","feet","skill"}.Contains(slot))return false;
            // The current loadoutRevision is sent as expectedRevision, so the server can detect a
            // loadout that changed underneath.
            StartCoroutine(SendEquip(heroId,slot,instanceId??"",State.loadoutRevision,accountId,token,Generation)); return true;
        }
        private IEnumerator SendEquip(string heroId,string slot,string instanceId,long revision,string expectedId,string expectedToken,int generation)
        {
            Busy=true; Error=null; var refresh=false;
            var request=new BradazaRoomEquipRequestR53{heroId=heroId,slot=slot,instanceId=instanceId,expectedRevision=revision};
            yield return Post("room_equip.php",JsonUtility.ToJson(request), expectedToken,(json,error)=>{
                if(generation!=Generation||expectedId!=accountId||expectedToken!=token)return; BradazaRoomStateResponseR53 parsed=null;
                if(error==null)try{parsed=JsonUtility.FromJson<BradazaRoomStateResponseR53>(json);}catch(System.ArgumentException){error="Ekipman yanıtı okunamadı.";}
                // On a revision_conflict reply, state is reloaded to pick up the newer revision.
                // Other failures only set Error.
                if(parsed==null||!parsed.ok){Error=error??parsed?.message??"Ekipman değiştirilemedi.";refresh=parsed!=null&&parsed.code=="revision_conflict";return;}
                // The equip reply is not stored; success triggers a full state reload instead.
                refresh=true;});
            // Busy is cleared first so Refresh's Busy check passes. The reload runs only if
            // credentials and generation are unchanged.
            Busy=false; if(refresh && generation==Generation && expectedId==accountId && expectedToken==token)Refresh();
        }

        private static IEnumerator Post(string endpoint,string json,string bearer,System.Action<string,string> completed)
        {
            using(var request=new UnityWebRequest("https://game-server.example/bradaza_api/"+endpoint,"POST"))
            {
                request.uploadHandler=new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                request.downloadHandler=new DownloadHandlerBuffer(); request.timeout=20; request.SetRequestHeader("Content-Type","application/json; charset=utf-8"); request.SetRequestHeader("Authorization","Bearer "+bearer);
                yield return request.SendWebRequest();
                // Only connection and data-processing failures count as errors here. HTTP error
                // statuses still pass their body on to be parsed for ok and message.
                var error=request.result==UnityWebRequest.Result.ConnectionError||request.result==UnityWebRequest.Result.DataProcessingError?"Sunucuya bağlanılamadı.":null;
                completed?.Invoke(request.downloadHandler?.text,error);
            }
        }
    }

    /// <summary>
    /// Polls every 0.35 s in unscaled time, so it keeps running while timeScale is 0.
    /// </summary>
    public sealed class BradazaServerGearR53 : MonoBehaviour
    {
        private Bradaza.Combat.Combatant bound;
        private string signature;
        private float nextCheck;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Boot()
        { if(FindAnyObjectByType<BradazaServerGearR53>()!=null)return; var go=new GameObject(nameof(BradazaServerGearR53)); DontDestroyOnLoad(go); go.AddComponent<BradazaServerGearR53>(); }
        private void Update()
        {
            if(Time.unscaledTime<nextCheck)return; nextCheck=Time.unscaledTime+.35f;
            var room=BradazaRoomStateR53.Instance; var loot=Bradaza.Loot.R36.BradazaLootRuntimeR36.Instance; var heroes=FindAnyObjectByType<Bradaza.Player.HeroRosterController>(); var target=heroes?heroes.GetComponent<Bradaza.Combat.Combatant>():null;
            // When the combatant changes, bonuses on the old one are zeroed unless the loot
            // runtime is connected. While it is connected, this component does nothing else.
            if(bound!=target){ if(bound!=null&&(loot==null||!loot.IsConnected))bound.SetEquipmentBonusesR36(0,0,0,0); bound=target;signature=null;} if(loot!=null&&loot.IsConnected){signature=null;return;}
            if(target==null)return; var id=heroes.CurrentHero!=null?heroes.CurrentHero.HeroId:null;
            if(room==null||!room.Ready||!BradazaRoomStateR53.CanSelect(id)){Clear();return;}
            var state=room.State; var equipped=state.equipment??System.Array.Empty<LootEquippedR36>(); var items=state.inventory??System.Array.Empty<LootOwnedR36>();
            // Only weapon, body and feet entries count. The item must exist in inventory, its own
            // slot must match the entry's, and the loot catalog must allow it for the hero and
            // role.
            var active=equipped.Where(e=>e!=null&&e.heroId==id&&(e.slot=="weapon"||e.slot=="body"||e.slot=="feet")).Select(e=>new{e.slot,owned=items.FirstOrDefault(i=>i!=null&&i.instanceId==e.instanceId)}).Where(e=>e.owned?.item!=null&&e.owned.item.slot==e.slot&&LootCatalogR36.CanUse(e.owned.item,new LootMemberR36{heroId=id,role=Bradaza.Loot.R36.BradazaLootRuntimeR36.Role(id)})).Select(e=>e.owned).ToArray();
            // The key joins the hero id, revision and each item's id and stats, for example
            // "h:7:a1:10:0:0:0". An unchanged key skips reapplying.
            var next=id+":"+state.loadoutRevision+":"+string.Join("|",active.Select(i=>i.instanceId+":"+i.item.attack+":"+i.item.armor+":"+i.item.health+":"+i.item.speedPercent));
            if(next==signature)return; signature=next;
            // Each stat is summed separately. For example, a weapon with attack 10 and a body item
            // with armor 5 apply (10,5,0,0).
            target.SetEquipmentBonusesR36(active.Sum(i=>i.item.attack),active.Sum(i=>i.item.armor),active.Sum(i=>i.item.health),active.Sum(i=>i.item.speedPercent));
        }
        /// <summary>
        /// Bonuses are zeroed only when this component has applied some, which is shown by a
        /// non-null signature.
        /// </summary>
        private void Clear(){ if(bound!=null&&signature!=null)bound.SetEquipmentBonusesR36(0,0,0,0); signature=null; }
        private void OnDestroy(){Clear();}
    }
}
