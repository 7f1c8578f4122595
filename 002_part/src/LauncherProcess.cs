// Starts the installed game or the Unity Editor test and hands the session over the DorrobexLauncherWireR35 pipe (READY → session → READY | ERROR:<text>).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Dorrobex.LauncherBridge;

namespace Talmelix.DorrobexLauncher
{
    public static class LauncherProcess
    {
        /// <summary>
        /// Limit for the started game to connect to the pipe.
        /// </summary>
        static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Limit for the READY/session/reply exchange once connected; in SendToEditor it covers
        /// connecting as well.
        /// </summary>
        static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(4);
        const string HandOverFailed = "Oyuna oturum aktarılamadı: ";

        /// <summary>
        /// The launcher is the pipe server here. The game must send READY, then receives the
        /// session, then answers READY or "ERROR:&lt;text&gt;". A null or missing release fails
        /// before anything is started.
        /// </summary>
        public static void StartGame(InstalledRelease release, string session, CancellationToken ct)
        {
            if (release == null || !File.Exists(release.ExePath)) throw new IOException("Oyun dosyası bulunamadı. Güncellemeyi yeniden dene.");
            string name = DorrobexLauncherWireR35.NewName();
            // The server pipe exists before the game starts, so the name passed on the command
            // line is already listening when the game tries it.
            using (NamedPipeServerStream server = DorrobexLauncherWireR35.Server(name))
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                ProcessStartInfo info = new ProcessStartInfo(release.ExePath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = release.Folder,
                    Arguments = (release.Arguments + " --dorrobex-pipe " + name + " --dorrobex-launcher-pid " + Process.GetCurrentProcess().Id).Trim()
                };
                using (Process game = Process.Start(info))
                {
                    if (game == null) throw new IOException("Oyun başlatılamadı.");
                    // The timeout source is linked to ct, so either user cancellation or the
                    // 120-second limit cancels the connection wait.
                    timeout.CancelAfter(ConnectTimeout);
                    Task connect = server.WaitForConnectionAsync(timeout.Token);
                    try
                    {
                        // Polls every 250 ms so that user cancellation and a game that exits early
                        // are noticed before the timeout. The exit code is included in the
                        // message.
                        while (!connect.Wait(250))
                        {
                            ct.ThrowIfCancellationRequested();
                            if (game.HasExited) throw new IOException(HandOverFailed + "oyun başlatıcıya bağlanmadan kapandı (çıkış kodu " + game.ExitCode + ").");
                        }
                    }
                    catch (AggregateException)
                    {
                        // Wait reports a cancelled connect task as AggregateException. If the user
                        // cancelled, this turns it into OperationCanceledException and leaves the
                        // game running. Only the timeout path kills the game.
                        ct.ThrowIfCancellationRequested();
                        if (!game.HasExited) game.Kill();
                        throw new IOException(HandOverFailed + "oyun " + (int)ConnectTimeout.TotalSeconds + " saniye içinde başlatıcıya bağlanmadı.");
                    }
                    // CancelAfter restarts the timer, giving the exchange a fresh four minutes
                    // from this point.
                    timeout.CancelAfter(ReplyTimeout);
                    try
                    {
                        if (!string.Equals(DorrobexLauncherWireR35.Read(server, timeout.Token).Trim(), "READY", StringComparison.Ordinal)) throw new IOException(HandOverFailed + "oyun kimliği doğrulanamadı.");
                        DorrobexLauncherWireR35.Write(server, session, timeout.Token);
                        Reply(DorrobexLauncherWireR35.Read(server, timeout.Token));
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException(HandOverFailed + "oyun zamanında yanıt vermedi."); }
                    catch (EndOfStreamException) { throw new IOException(HandOverFailed + "oyun bağlantıyı kapattı."); }
                }
            }
        }

        /// <summary>
        /// Roles are reversed from StartGame: the Editor owns the server pipe and the launcher
        /// connects as client. The launcher sends READY itself before the session, then waits for
        /// the same READY/ERROR reply.
        /// </summary>
        public static void SendToEditor(string editorPipe, int editorPid, string session, CancellationToken ct)
        {
            if (!DorrobexLauncherWireR35.ValidName(editorPipe)) throw new IOException("Unity Editor bağlantı adı geçersiz.");
            // GetProcessById throws ArgumentException when no process has that id; the process
            // object is only used for this existence check and is disposed at once.
            try { using (Process editor = Process.GetProcessById(editorPid)) { } }
            catch (ArgumentException) { throw new IOException("Unity Editor kapalı. Play moduna yeniden gir."); }
            using (NamedPipeClientStream client = DorrobexLauncherWireR35.Client(editorPipe))
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(ReplyTimeout);
                try
                {
                    // ConnectAsync gives up after 30 seconds with TimeoutException, which is
                    // mapped below.
                    DorrobexLauncherWireR35.Wait(client.ConnectAsync(30000, timeout.Token), timeout.Token);
                    DorrobexLauncherWireR35.Write(client, "READY", timeout.Token);
                    DorrobexLauncherWireR35.Write(client, session, timeout.Token);
                    Reply(DorrobexLauncherWireR35.Read(client, timeout.Token));
                }
                catch (TimeoutException) { throw new IOException("Unity Editor bağlantısı kurulamadı."); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException("Unity Editor zamanında yanıt vermedi."); }
                catch (EndOfStreamException) { throw new IOException("Unity Editor bağlantıyı kapattı."); }
            }
        }

        /// <summary>
        /// A reply starting with "ERROR:" is shown to the user as the text after the prefix; for
        /// example "ERROR: bad token" gives "bad token". The prefix test is on the untrimmed reply,
        /// so leading whitespace before ERROR: falls through to the unexpected-reply case.
        /// </summary>
        static void Reply(string reply)
        {
            if (reply.StartsWith("ERROR:", StringComparison.Ordinal)) throw new IOException(reply.Substring(6).Trim());
            if (!string.Equals(reply.Trim(), "READY", StringComparison.Ordinal)) throw new IOException(HandOverFailed + "oyundan beklenmeyen yanıt geldi.");
        }
    }
}
