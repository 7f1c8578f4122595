// The game's account session: takes the launcher's session token (BradazaLauncherBridgeR35), binds the account's cloud profile, saves it and asks for online tickets.
using System;
using System.Collections;
using System.Text;
using Bradaza.GameUI.R54;
using Bradaza.HeroRoom.R40;
using Bradaza.HeroRoom.R53;
using Bradaza.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace Bradaza.Account {
/// <summary>
/// Reply from session_profile.php and profile_save.php, filled by JsonUtility from its public
/// fields; ok marks success, code is checked by Expired, and message is shown to the player when
/// present.
/// </summary>
[Serializable] public sealed class BradazaAccountReplyR33{ public bool ok; public string code; public string message; public string accountId; public string username; public BradazaCloudProfileR33 profile; }
/// <summary>
/// Reply from online_ticket.php; when the body cannot be parsed, RequestTicket builds one with ok
/// false instead.
/// </summary>
[Serializable] public sealed class BradazaOnlineTicketReplyR76226{ public bool ok; public string code; public string ticket; public string message; }
[Serializable] sealed class BradazaProfileSaveR33{ public BradazaCloudProfileR33 profile; }
[Serializable] sealed class BradazaTicketRequestR76226{ public string heroId; }
/// <summary>
/// Persistent singleton that holds the launcher session token, loads and checks the cloud profile,
/// applies it to the scene's profile, and handles saves and ticket requests through Post.
/// </summary>
[DisallowMultipleComponent]
public sealed class BradazaAccountRuntimeR33:MonoBehaviour,IBradazaRoomProfileR40,IBradazaMenuProfileR54,IBradazaRoomCredentialsR53{
    /// <summary>
    /// Endpoint names are appended directly, so the base must end with a slash.
    /// </summary>
    public const string ApiBase="https://accounts.example/bradaza_api/";
    public static BradazaAccountRuntimeR33 Instance{get;private set;}
    public bool IsAuthenticated{get;private set;}
    public string AccountId{get;private set;}
    public string Username{get;private set;}
    public bool IsSceneProfileReadyR37=>applied!=null;
    public string LauncherStatusR35{get;private set;}
    public string RoomTokenR53=>IsAuthenticated?session:null;
    /// <summary>
    /// generation goes up on every Clear, and coroutines compare it with the value captured at
    /// their start to drop stale results; tried is the last scene profile attempted, so a rejected
    /// apply is not retried every frame on the same object.
    /// </summary>
    string session; BradazaCloudProfileR33 cloud; BradazaProfileR32 tried,applied; int generation;
    /// <summary>
    /// Runs before the first scene loads and creates one runtime object that is kept across scene
    /// loads; Awake destroys any later duplicate.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Boot(){ if(Instance!=null)return; var go=new GameObject(nameof(BradazaAccountRuntimeR33)); DontDestroyOnLoad(go); go.AddComponent<BradazaAccountRuntimeR33>(); }
    void Awake(){ if(Instance!=null&&Instance!=this){Destroy(gameObject);return;} Instance=this; gameObject.AddComponent<BradazaLauncherBridgeR35>().Begin(this); }
    void OnDestroy(){ if(Instance==this)Instance=null; }
    public void SetLauncherStatusR35(string text){ LauncherStatusR35=text??string.Empty; Debug.Log("[BRADAZA R35] "+LauncherStatusR35); }
    public bool AcceptLauncherSessionR35(string token){
        token=token!=null?token.Trim():null;
        // Only exactly 64 lowercase hex characters pass; an uppercase token fails IsHex.
        if(token==null||token.Length!=64||!IsHex(token)){FailLauncherSessionR35("Oturum bilgisi geçersiz.");return false;}
        // Clear runs first so generation goes up; LoadProfile receives the new value, and any
        // earlier load is ignored when it finishes.
        Clear("Hesap profili yükleniyor…");session=token;StartCoroutine(LoadProfile(generation));return true;
    }
    public void FailLauncherSessionR35(string message){ Clear(message); }
    void Clear(string status){ generation++;IsAuthenticated=false;session=AccountId=Username=null;cloud=null;tried=applied=null;SetLauncherStatusR35(status); }
    IEnumerator LoadProfile(int expected){
        BradazaAccountReplyR33 reply=null;string error=null;
        yield return Post("session_profile.php","{}",session,(json,failure)=>{error=failure;reply=Parse<BradazaAccountReplyR33>(json);});
        // A Clear or a new token during the request makes this result stale, so it is dropped
        // without changing any state.
        if(expected!=generation)yield break;
        // The message uses the transport error first, then the server's message, then the default
        // text.
        if(reply==null||!reply.ok){FailLauncherSessionR35(error??(reply!=null&&!string.IsNullOrEmpty(reply.message)?reply.message:"Hesap profili yüklenemedi."));yield break;}
        if(string.IsNullOrEmpty(reply.accountId)||!BradazaCloudProfileRulesR33.IsValid(reply.profile)){FailLauncherSessionR35("Hesap profili geçersiz.");yield break;}
        AccountId=reply.accountId;Username=reply.username??string.Empty;cloud=reply.profile;IsAuthenticated=true;SetLauncherStatusR35("Hesap bağlandı: "+Username);
    }
    void Update(){
        // Polls until a scene profile accepts the snapshot; once applied is set, nothing more runs
        // here until Clear.
        if(!IsAuthenticated||IsSceneProfileReadyR37||cloud==null)return;
        // A different BradazaProfileR32 object, as after a scene load, gets a fresh attempt.
        var scene=FindAnyObjectByType<BradazaProfileR32>();if(scene==null||!scene.IsInitialized||scene==tried)return;tried=scene;
        if(scene.ApplyCloudSnapshotR33(cloud))applied=scene;else Debug.LogWarning("[BRADAZA R33] Hesap profili sahneye uygulanamadı.",scene);
    }
    public BradazaCloudProfileR33 ReadRoomProfileR40(){ return IsAuthenticated?cloud:null; }
    /// <summary>
    /// Needs an authenticated session whose cloud profile is already applied; test-mode profiles
    /// and snapshots that fail the cloud rules are refused before any request is sent.
    /// </summary>
    public IEnumerator SaveBeforeMenuR54(Action<bool,string> complete){
        var scene=FindAnyObjectByType<BradazaProfileR32>();
        if(!IsAuthenticated||!IsSceneProfileReadyR37||scene==null||!scene.IsInitialized){complete?.Invoke(false,"Hesap profili hazır değil. Başlatıcıdan yeniden giriş yap.");yield break;}
        if(scene.TestMode){complete?.Invoke(false,"Test profili buluta kaydedilmez. F9 ile normal profile dön.");yield break;}
        var snapshot=scene.ExportCloudSnapshotR33();
        if(!BradazaCloudProfileRulesR33.IsValid(snapshot)){complete?.Invoke(false,"Profil verisi geçersiz; kaydedilmedi.");yield break;}
        BradazaAccountReplyR33 reply=null;string error=null;int expected=generation;
        yield return Post("profile_save.php",JsonUtility.ToJson(new BradazaProfileSaveR33{profile=snapshot}),session,(json,failure)=>{error=failure;reply=Parse<BradazaAccountReplyR33>(json);});
        // On success complete reports true, but cloud is replaced only if no Clear happened during
        // the request.
        if(reply!=null&&reply.ok){if(expected==generation)cloud=snapshot;complete?.Invoke(true,null);yield break;}
        // The failure is reported first, and then Expired may end the session when the code marks
        // it invalid or expired.
        complete?.Invoke(false,error??(reply!=null&&!string.IsNullOrEmpty(reply.message)?reply.message:"İlerleme kaydedilemedi. Tekrar dene."));if(reply!=null)Expired(reply.code,reply.message);
    }
    public void RequestOnlineTicketR76226(string heroId,Action<BradazaOnlineTicketReplyR76226> done){
        if(!IsAuthenticated){done?.Invoke(new BradazaOnlineTicketReplyR76226{ok=false,message="Çevrimiçi oyun için hesap oturumu gerekli."});return;}
        StartCoroutine(RequestTicket(heroId,done));
    }
    IEnumerator RequestTicket(string heroId,Action<BradazaOnlineTicketReplyR76226> done){
        BradazaOnlineTicketReplyR76226 reply=null;string error=null;
        yield return Post("online_ticket.php",JsonUtility.ToJson(new BradazaTicketRequestR76226{heroId=heroId??string.Empty}),session,(json,failure)=>{error=failure;reply=Parse<BradazaOnlineTicketReplyR76226>(json);});
        // done is called exactly once, with the parsed reply or with a failure built from the
        // transport error.
        done?.Invoke(reply!=null?reply:new BradazaOnlineTicketReplyR76226{ok=false,message=error??"Maç bileti alınamadı."});
        if(reply!=null&&!reply.ok)Expired(reply.code,reply.message);
    }
    void Expired(string code,string message){ if(code=="invalid_session"||code=="session_expired")FailLauncherSessionR35(message); }
    static bool IsHex(string value){ foreach(var c in value)if(!(c>='0'&&c<='9'||c>='a'&&c<='f'))return false; return true; }
    static T Parse<T>(string json) where T:class{ if(string.IsNullOrEmpty(json))return null; try{return JsonUtility.FromJson<T>(json);}catch(Exception){return null;} }
    static IEnumerator Post(string endpoint,string json,string bearer,Action<string,string> completed){
        using(var request=new UnityWebRequest(ApiBase+endpoint,"POST")){
            request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));request.downloadHandler=new DownloadHandlerBuffer();request.timeout=20;
            request.SetRequestHeader("Content-Type","application/json; charset=utf-8");request.SetRequestHeader("Accept","application/json");request.SetRequestHeader("Authorization","Bearer "+bearer);
            yield return request.SendWebRequest();
            // Only connection and data-processing failures set error; an HTTP error status still
            // passes its body on, so a server JSON reply with ok false is read normally.
            var error=request.result==UnityWebRequest.Result.ConnectionError||request.result==UnityWebRequest.Result.DataProcessingError?"Hesap sunucusuna bağlanılamadı.":null;
            completed?.Invoke(request.downloadHandler!=null?request.downloadHandler.text:null,error);
        }
    }
}
}
