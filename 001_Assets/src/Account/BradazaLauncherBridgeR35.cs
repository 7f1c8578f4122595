/*
 * Passes a login session from the external launcher into the game over a named pipe, then confirms
 * it back to the launcher. Begin takes a single-instance lock on Windows builds and starts
 * ReceiveSession. ReceiveSession either joins the pipe named on the command line or, in the
 * editor, starts the launcher and serves the pipe itself. The session text goes to the account
 * runtime, and CompleteLoginR381 then replies READY or an ERROR line, closes the channel and
 * raises SessionReadyR38. Destroy and quit release the pipe, the editor launcher process and the
 * lock.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Dorrobex.LauncherBridge;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.Account {
[DisallowMultipleComponent]
public sealed class BradazaLauncherBridgeR35:MonoBehaviour{
    public const string MainMenuScene="Bradaza_MainMenu";
    /// <summary>
    /// account is set once by Begin, and cancellation and pipe exist only while the handshake runs.
    /// launcherPath is filled only after the launcher executable has been found. ownsGameMutex
    /// decides whether ReleaseGameLock must release the mutex.
    /// </summary>
    BradazaAccountRuntimeR33 account; CancellationTokenSource cancellation; PipeStream pipe; string launcherPath; bool returning; Mutex gameMutex; bool ownsGameMutex; Process editorLauncher;
    /// <summary>
    /// Raised only after READY has been sent and the pipe has been closed.
    /// </summary>
    public static event Action SessionReadyR38;
    public bool CanReturnToLauncher=>!string.IsNullOrEmpty(launcherPath)&&File.Exists(launcherPath);
    /// <summary>
    /// A second call is ignored. On a Windows build, if creating the mutex did not grant ownership,
    /// WaitOne(0) tries once without blocking, and an AbandonedMutexException still hands ownership
    /// to this process. Without ownership the game quits before any pipe work starts.
    /// </summary>
    public void Begin(BradazaAccountRuntimeR33 owner){
        if(account!=null) return;account=owner;
        if(Application.platform==RuntimePlatform.WindowsPlayer){try{gameMutex=new Mutex(true,@"Local\DorrobexOnline.Game.R35",out ownsGameMutex);if(!ownsGameMutex)ownsGameMutex=gameMutex.WaitOne(0);}catch(AbandonedMutexException){ownsGameMutex=true;}
            if(!ownsGameMutex){account.SetLauncherStatusR35("Oyun zaten açık.");Application.Quit();return;}}
        StartCoroutine(ReceiveSession());
    }
    /// <summary>
    /// Setup runs inside try so that early failures become a status line. Blocking pipe I/O runs in
    /// Task.Run and is polled once per frame.
    /// </summary>
    IEnumerator ReceiveSession(){
        account.SetLauncherStatusR35("Başlatıcı bağlantısı bekleniyor…");
        if(Application.platform!=RuntimePlatform.WindowsPlayer&&Application.platform!=RuntimePlatform.WindowsEditor){account.SetLauncherStatusR35("Bu başlatıcı bağlantısı Windows içindir.");yield break;}
        cancellation=new CancellationTokenSource();var receiveToken=cancellation.Token;Task<string> receive;
        try{
            var args=Environment.GetCommandLineArgs();var serverName=DorrobexLauncherWireR35.Argument(args,"--dorrobex-pipe");int parentPid;
            if(DorrobexLauncherWireR35.ValidName(serverName)&&int.TryParse(DorrobexLauncherWireR35.Argument(args,"--dorrobex-launcher-pid"),out parentPid)){
                // The token cancels background reads after four minutes, while Connect on its own
                // gives up after 120000 ms.
                cancellation.CancelAfter(TimeSpan.FromMinutes(4));var client=DorrobexLauncherWireR35.Client(serverName);pipe=client;
                // The connection is accepted only when there is exactly one server instance and
                // the parent PID runs DorrobexOnlineLauncher.exe with the runtime marker file
                // beside it. Only then is READY written and the next message read as the session.
                receive=Task.Run(()=>{client.Connect(120000);if(client.NumberOfServerInstances!=1)throw new IOException("Başlatıcı kimliği doğrulanamadı.");var supplied=Process.GetProcessById(parentPid);bool launcher=false;try{var path=supplied.MainModule.FileName;launcher=string.Equals(Path.GetFileName(path),"DorrobexOnlineLauncher.exe",StringComparison.OrdinalIgnoreCase)&&File.Exists(Path.Combine(Path.GetDirectoryName(path)??"",DorrobexLauncherWireR35.RuntimeMarker));if(launcher)launcherPath=path;}finally{supplied.Dispose();}if(!launcher)throw new IOException("Oyun yalnız DorrobexOnlineLauncher'dan açılabilir.");DorrobexLauncherWireR35.Write(client,"READY",receiveToken);return DorrobexLauncherWireR35.Read(client,receiveToken);});
            }else if(Application.isEditor){
                launcherPath=Path.GetFullPath(Path.Combine(Application.dataPath,"..","DorrobexLauncher","DorrobexOnlineLauncher.exe"));
                if(!File.Exists(launcherPath))throw new FileNotFoundException("DorrobexLauncher klasörünü projenin Assets klasörünün yanına kopyala.");
                var editorName=DorrobexLauncherWireR35.NewName();var server=DorrobexLauncherWireR35.Server(editorName);pipe=server;
                var info=new ProcessStartInfo(launcherPath){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(launcherPath),Arguments="--editor-pipe="+editorName+" --editor-pid="+Process.GetCurrentProcess().Id};
                editorLauncher=Process.Start(info);if(editorLauncher==null)throw new IOException("Başlatıcı açılamadı.");var childPid=editorLauncher.Id;
                // Roles reverse here: the launcher must first send READY, compared after trimming
                // and upper-casing, and its second message is the session. Any failure becomes one
                // IOException, which faults the task.
                receive=Task.Run(()=>{try{server.WaitForConnection();while(childPid>0&&!server.IsConnected)server.WaitForConnection();
                    if(childPid>0 && !string.Equals(DorrobexLauncherWireR35.Read(server,receiveToken).Trim().ToUpperInvariant(),"READY",StringComparison.Ordinal))throw new IOException("Başlatıcı kimliği geçersiz.");
                    return DorrobexLauncherWireR35.Read(server,receiveToken);}catch(Exception failure){throw new IOException("Editör başlatıcı bağlantısı doğrulanamadı; launcher process eksiktir.",failure);}});
            }else{
                account.SetLauncherStatusR35("Oyunu DorrobexOnlineLauncher.exe üzerinden açmalısın.");yield break;
            }
        }catch(Exception failure){
            account.SetLauncherStatusR35("Başlatıcı açılamadı: "+failure.Message);CloseChannel();yield break;
        }
        while(!receive.IsCompleted)yield return null;
        if(receive.IsCanceled||receive.IsFaulted){
            account.SetLauncherStatusR35("Başlatıcı bağlantısı tamamlanamadı. Başlatıcıyı yeniden aç.");
            CloseChannel();yield break;
        }
        // The launcher receives an ERROR line before the pipe closes, rather than only a
        // disconnect.
        if(!account.AcceptLauncherSessionR35(receive.Result)){TryReply("ERROR:Oturum bilgisi geçersiz.");CloseChannel();yield break;}
        // Uses the real-time clock, so a zero time scale cannot stall this 90 second wait.
        var deadline=Time.realtimeSinceStartup+90f;
        while(!account.IsAuthenticated && Time.realtimeSinceStartup<deadline)yield return null;
        if(!account.IsAuthenticated){account.FailLauncherSessionR35("Hesap profili bağlanamadı. Başlatıcıdan yeniden giriş yap.");TryReply("ERROR:Hesap profili bağlanamadı.");CloseChannel();yield break;}
        yield return CompleteLoginR381();
    }
    /// <summary>
    /// The intro scene counts as ready without loading the menu. After any load there is another 90
    /// second wait and one extra frame, and then the active scene name is checked again to decide
    /// READY.
    /// </summary>
    IEnumerator CompleteLoginR381(){
        if(!account.IsAuthenticated){TryReply("ERROR:Hesap doğrulanmadı.");CloseChannel();yield break;}
        var current=SceneManager.GetActiveScene().name;
        var haveIntro=string.Equals(current,"Bradaza_TormeTo_Intro_R76232",StringComparison.Ordinal);
        if(Bradaza.Core.BradazaSceneFlowR381.NeedsMainMenu(current)&&!haveIntro){
            if(!Application.CanStreamedLevelBeLoaded("Assets/_Game/Scenes/Bradaza_MainMenu.unity")){account.FailLauncherSessionR35("Bradaza_MainMenu sahnesini Build Profiles sahne listesine ekle.");TryReply("ERROR:Ana menü sahnesi build içinde yok.");CloseChannel();yield break;}
            AsyncOperation operation=null;string returned=null;
            try{operation=SceneManager.LoadSceneAsync("Assets/_Game/Scenes/Bradaza_MainMenu.unity",LoadSceneMode.Single);}catch(Exception failure){returned=failure.Message;}
            if(operation==null){account.FailLauncherSessionR35("Ana menü açılamadı: "+(returned??"yükleme başlatılamadı"));TryReply("ERROR:Ana menü açılamadı.");CloseChannel();yield break;}
            yield return operation;
        }
        var deadline=Time.realtimeSinceStartup+90f;
        while(!account.IsAuthenticated&&Time.realtimeSinceStartup<deadline)yield return null;yield return null;
        current=SceneManager.GetActiveScene().name;
        var ready=account.IsAuthenticated&&(!Bradaza.Core.BradazaSceneFlowR381.NeedsMainMenu(current)||string.Equals(current,"Bradaza_TormeTo_Intro_R76232",StringComparison.Ordinal));
        if(!ready)account.FailLauncherSessionR35("Ana menü hesabı bağlanamadı. Başlatıcıdan yeniden giriş yap.");
        TryReply(ready?"READY":"ERROR:Ana menü hesabı doğrulanamadı.");CloseChannel();
        if(ready)SessionReadyR38?.Invoke();
    }
    /// <summary>
    /// Reply errors are swallowed so that a disconnected launcher cannot break the login flow.
    /// </summary>
    void TryReply(string value){try{if(pipe!=null&&pipe.IsConnected)DorrobexLauncherWireR35.Write(pipe,value,CancellationToken.None);}catch(System.IO.IOException){}catch(System.ObjectDisposedException){}}
    /// <summary>
    /// Cancelling first stops pending reads, and nulling the fields makes repeat calls harmless.
    /// </summary>
    void CloseChannel(){if(cancellation!=null){cancellation.Cancel();cancellation.Dispose();cancellation=null;}if(pipe!=null){pipe.Dispose();pipe=null;}}
    public void ReturnToLauncher(){
        if(returning)return;
        if(Application.isEditor){account.SetLauncherStatusR35("Unity'de Play'i durdurup tekrar başlat; ayrı giriş penceresi açılacak.");return;}
        if(CanReturnToLauncher){
            var info=new ProcessStartInfo(launcherPath){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(launcherPath)};
            // returning is set only after Process.Start succeeds, so a failed start can be
            // retried.
            try{Process.Start(info);returning=true;Application.Quit();}
            catch(Exception){account.SetLauncherStatusR35("Başlatıcı açılamadı. Oyunu kapatıp DorrobexOnlineLauncher.exe dosyasını aç.");}
        }else{Application.Quit();}
    }
    void ReleaseGameLock(){
        if(gameMutex==null)return;
        // Only an owned mutex may be released, because releasing an unowned one throws.
        if(ownsGameMutex){gameMutex.ReleaseMutex();ownsGameMutex=false;}
        gameMutex.Dispose();gameMutex=null;
    }
    void CloseEditorLauncher(){
        if(editorLauncher==null)return;
        try{if(!editorLauncher.HasExited)editorLauncher.CloseMainWindow();}catch(InvalidOperationException){}
        finally{editorLauncher.Dispose();editorLauncher=null;}
    }
    /// <summary>
    /// Both hooks run the same cleanup, and each step nulls its field, so running it twice is
    /// harmless.
    /// </summary>
    void OnDestroy(){CloseChannel();CloseEditorLauncher();ReleaseGameLock();}
    void OnApplicationQuit(){CloseChannel();CloseEditorLauncher();ReleaseGameLock();}
}
}
