using System;using System.Diagnostics;using System.IO;using System.Net.Security;using System.Net.Sockets;using System.Security.Authentication;using System.Security.Cryptography.X509Certificates;using System.Threading;
namespace Bradaza.Online.R76226{
/// <summary>Oda sunucusuna bağlanan istemci: Hello gönderir, sunucu çerçevelerini arka planda okur, lobide ve maçta komut yollar.</summary>
public sealed class OnlineClientR76226:IDisposable{
 /// <summary>
 /// Every frame goes out under sendLock, so Hello, pings and commands never interleave on the
 /// stream. Command sequence numbers are taken under the same lock, so they reach the wire in
 /// increasing order.
 /// </summary>
 readonly object sendLock=new object();readonly string host,thumbprint;readonly int port;readonly bool tls;readonly OnlineHelloR76226 hello;readonly Stopwatch clock=Stopwatch.StartNew();
 TcpClient socket;Stream stream;Timer pinger;int closed,sequence;volatile string status="Odaya bağlanılıyor...";volatile OnlineWelcomeR76226 welcome;volatile OnlineLobbyR76226 lobby;volatile OnlineResultR76226 lastResult;volatile OnlineSnapshotR76226 latest;long pingTicks=-1;
 public OnlineClientR76226(string host,int port,OnlineHelloR76226 hello,bool tls,string certificateThumbprint){if(string.IsNullOrWhiteSpace(host))throw new ArgumentException("Sunucu adresi gerekli.");if(port<1||port>65535)throw new ArgumentOutOfRangeException(nameof(port),"Port geçersiz.");this.host=host.Trim();this.port=port;this.hello=hello??throw new ArgumentNullException(nameof(hello));this.tls=tls;thumbprint=Normalize(certificateThumbprint);new Thread(Run){IsBackground=true,Name="BradazaOnline.Client"}.Start();}
 public OnlineWelcomeR76226 Welcome{get{return welcome;}}
 public OnlineLobbyR76226 Lobby{get{return lobby;}}
 public OnlineResultR76226 LastResult{get{return lastResult;}}
 public OnlineSnapshotR76226 Latest{get{return latest;}}
 public string Status{get{return status;}}
 public bool IsClosed{get{return Volatile.Read(ref closed)!=0;}}
 public bool Connected{get{return !IsClosed&&welcome!=null;}}
 public double PingMilliseconds{get{long ticks=Interlocked.Read(ref pingTicks);return ticks<0?-1d:ticks*1000d/Stopwatch.Frequency;}}
 public OnlineLobbySeatR76226 LocalSeat{get{var l=lobby;var w=welcome;return l!=null&&w!=null?l.Find(w.PlayerId):null;}}
 /// <summary>
 /// Bots cannot toggle Ready, and the server accepts Ready only in the Lobby phase.
 /// </summary>
 public bool CanSetReady{get{var l=lobby;var seat=LocalSeat;return Connected&&l!=null&&l.Phase==OnlinePhaseR76226.Lobby&&seat!=null&&!seat.Bot;}}
 public bool IsReady{get{var seat=LocalSeat;return seat!=null&&seat.Ready;}}
 /// <summary>
 /// LocalSeat stays null until both Welcome and a Lobby frame have arrived.
 /// </summary>
 public string ReadyLabel{get{return LocalSeat==null?"Eşitleniyor":IsReady?"Hazır":"Hazır ol";}}
 public int ToggleReady(){return CanSetReady?Send(new OnlineCommandR76226{Action=OnlineActionR76226.Ready,Flag=!IsReady}):0;}
 public int SelectHero(string heroId){return string.IsNullOrWhiteSpace(heroId)?0:Send(new OnlineCommandR76226{Action=OnlineActionR76226.SelectHero,HeroId=heroId.Trim()});}
 public int Loaded(){return Send(new OnlineCommandR76226{Action=OnlineActionR76226.Loaded});}
 public int Pose(float x,float y,float z,float yaw){return Send(new OnlineCommandR76226{Action=OnlineActionR76226.Pose,X=x,Y=y,Z=z,Yaw=yaw});}
 public int Basic(int targetId,int clientEventId){return Send(new OnlineCommandR76226{Action=OnlineActionR76226.BasicAttack,TargetId=targetId,ClientEventId=clientEventId});}
 public int Ability(int slot,int targetId,float x,float y,float z,int clientEventId){return Send(new OnlineCommandR76226{Action=OnlineActionR76226.Ability,AbilitySlot=slot,TargetId=targetId,X=x,Y=y,Z=z,ClientEventId=clientEventId});}
 /// <summary>
 /// Sequences start at 1 and a return of 0 means nothing was sent. The server rejects any sequence
 /// not above the last one it saw for this seat.
 /// </summary>
 int Send(OnlineCommandR76226 command){if(!Connected)return 0;lock(sendLock){command.Sequence=++sequence;return Write(OnlineWireR76226.Command(command))?command.Sequence:0;}}
 bool Write(byte[] frame){try{lock(sendLock){if(stream==null||IsClosed)return false;OnlineWireR76226.Write(stream,frame);return true;}}catch(Exception){Close("Sunucu bağlantısı kesildi.");return false;}}
 void Run(){
  try{
   socket=new TcpClient{NoDelay=true};socket.Connect(host,port);Stream raw=socket.GetStream();
   if(tls){var secure=new SslStream(raw,false,Check);secure.AuthenticateAsClient(host,null,SslProtocols.Tls12|SslProtocols.Tls13,true);raw=secure;}
   lock(sendLock){stream=raw;}
   if(!Write(OnlineWireR76226.Hello(hello)))return;
   // The pinger starts only after Hello is written, because the server rejects a first frame that
   // is not Hello. A ping every 2 s also keeps the server's 10 s receive timeout from firing.
   pinger=new Timer(_=>Write(OnlineWireR76226.Pack(OnlineKindR76226.Ping,w=>w.Write(clock.ElapsedTicks))),null,2000,2000);
   while(!IsClosed){
    OnlineKindR76226 kind;
    using(BinaryReader reader=OnlineWireR76226.Open(OnlineWireR76226.Read(raw),out kind)){
     switch(kind){
      case OnlineKindR76226.Welcome:welcome=OnlineWireR76226.Welcome(reader);status="Odaya bağlandı.";break;
      case OnlineKindR76226.Lobby:lobby=OnlineWireR76226.Lobby(reader);break;
      case OnlineKindR76226.Result:lastResult=OnlineWireR76226.Result(reader);break;
      case OnlineKindR76226.Snapshot:latest=OnlineWireR76226.Snapshot(reader);break;
      // The clamp keeps a negative round trip out of PingMilliseconds. A ping sent at tick 100
      // whose pong is read at tick 350 stores 250 ticks.
      case OnlineKindR76226.Pong:long stamp=reader.ReadInt64();OnlineWireR76226.End(reader);Interlocked.Exchange(ref pingTicks,Math.Max(0,clock.ElapsedTicks-stamp));break;
      case OnlineKindR76226.Reject:Close(OnlineWireR76226.Text(reader,1024));return;
      default:throw new InvalidDataException("Beklenmeyen sunucu mesajı.");}}}
  }catch(AuthenticationException){Close("Sunucu sertifikası doğrulanamadı.");}
  catch(SocketException){Close("Sunucuya bağlanılamadı.");}
  catch(Exception){Close("Sunucu bağlantısı kesildi.");}}
 /// <summary>
 /// With a pinned thumbprint only that certificate is accepted and chain errors are ignored.
 /// Without one the handshake needs zero policy errors.
 /// </summary>
 bool Check(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors){if(string.IsNullOrEmpty(thumbprint))return errors==SslPolicyErrors.None;return certificate!=null&&string.Equals(Normalize(new X509Certificate2(certificate).Thumbprint),thumbprint,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Spaces and colons are stripped so "AB:CD" and "AB CD" compare equal to "ABCD". Case is ignored
 /// by the comparison.
 /// </summary>
 static string Normalize(string value){return string.IsNullOrWhiteSpace(value)?string.Empty:value.Replace(" ",string.Empty).Replace(":",string.Empty).Trim();}
 /// <summary>
 /// Only the first call counts, so the first reason stays in Status. Closing the socket unblocks
 /// the reader thread.
 /// </summary>
 void Close(string reason){if(Interlocked.Exchange(ref closed,1)!=0)return;status=reason;pinger?.Dispose();try{socket?.Close();}catch(Exception){}}
 public void Dispose(){if(Connected)Write(OnlineWireR76226.Command(new OnlineCommandR76226{Sequence=Interlocked.Increment(ref sequence),Action=OnlineActionR76226.Disconnect}));Close("Bağlantı kapatıldı.");}
}
/// <summary>Ortam ayarlarından kurulan genel sunucu adresi; TLS ile ve sistem sertifika zinciriyle bağlanır.</summary>
public sealed class OnlineConnectionR76237{
 public string Host;public int Port=27726;
 public void Validate(){if(string.IsNullOrWhiteSpace(Host)||Uri.CheckHostName(Host.Trim())==UriHostNameType.Unknown)throw new InvalidOperationException("BRADAZA_ONLINE_PUBLIC_HOST geçerli bir sunucu adı olmalı.");if(Port<1||Port>65535)throw new InvalidOperationException("BRADAZA_ONLINE_PUBLIC_PORT geçerli bir TCP portu olmalı.");}
 /// <summary>
 /// Always TLS with no pinned thumbprint, so the system chain decides.
 /// </summary>
 public OnlineClientR76226 Connect(OnlineHelloR76226 hello){Validate();return new OnlineClientR76226(Host.Trim(),Port,hello,true,null);}
}}
