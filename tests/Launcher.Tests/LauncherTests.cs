// Launcher tests: AccountApi against the account stand-in (https://accounts.example, start it with stubs/AccountServer/start.sh),
// Updater against a manifest served here from HttpListener on 127.0.0.1, the window's sign-in (under Xvfb, see tests/run.sh) and a wire round trip.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dorrobex.LauncherBridge;
using Talmelix.DorrobexLauncher;
using Xunit;

/// <summary>
/// Runs against the account service; each test registers a new user so runs don't collide.
/// </summary>
public class AccountApiTests
{
    static readonly AccountApi Api = new AccountApi(new Uri("https://accounts.example/bradaza_api/"), new Net(false));
    /// <summary>
    /// "t_" plus the first 12 hex digits of a new GUID gives a 14-character name.
    /// </summary>
    static string NewUser() { return "t_" + Guid.NewGuid().ToString("N").Substring(0, 12); }

    /// <summary>
    /// A new account signs in with a 64-character token and no character; once a profile is saved
    /// with that token, the next sign-in reports a character.
    /// </summary>
    [Fact]
    public void SignsInWithAccountMadeByRegistration()
    {
        string user = NewUser();
        // true registers with email, name and password; false signs in by name with a null email.
        Api.Authenticate(true, user + "@example.com", user, "parola123", CancellationToken.None);
        AuthResult result = Api.Authenticate(false, user, null, "parola123", CancellationToken.None);
        Assert.Equal(64, result.Response.token.Length);
        Assert.Null(result.Response.account.character);
        int status;                                                                  // the game stores a profile: the account has a character
        new Net(false).Post(new Uri("https://accounts.example/bradaza_api/profile_save.php"), Encoding.UTF8.GetBytes("{\"profile\":{\"gold\":5,\"lastHeroId\":\"\",\"localProfileId\":\"\",\"heroes\":[]}}"), result.Response.token, CancellationToken.None, out status);
        Assert.Equal(200, status);
        Assert.NotNull(Api.Authenticate(false, user, null, "parola123", CancellationToken.None).Response.account.character);
    }

    [Fact]
    public void WrongPasswordShowsServerMessage()
    {
        string user = NewUser();
        Api.Authenticate(true, user + "@example.com", user, "parola123", CancellationToken.None);
        // A refused sign-in surfaces as an IOException whose message is the server's text.
        IOException refused = Assert.Throws<IOException>(() => Api.Authenticate(false, user, null, "yanlis123", CancellationToken.None));
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", refused.Message);
    }

    [Fact]
    public void RegistrationRefusedForTakenName()
    {
        string user = NewUser();
        Api.Authenticate(true, user + "@example.com", user, "parola123", CancellationToken.None);
        // A second registration with a new email but the same name must be refused.
        IOException refused = Assert.Throws<IOException>(() => Api.Authenticate(true, user + "2@example.com", user, "parola123", CancellationToken.None));
        Assert.Equal("Bu kullanıcı adı zaten alınmış.", refused.Message);
    }
}

public class LauncherFormTests
{
    /// <summary>
    /// Reads a private instance field of the form by name; a renamed field makes GetField return
    /// null and the cast or GetValue fail.
    /// </summary>
    static T Field<T>(LauncherForm form, string name) { return (T)typeof(LauncherForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form); }
    /// <summary>
    /// Runs the window's message loop every 10 ms for up to 20 s and returns true as soon as done
    /// holds.
    /// </summary>
    static bool Pump(Func<bool> done) { for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 20; Thread.Sleep(10)) { Application.DoEvents(); if (done()) return true; } return false; }

    [Fact]
    public void SignedInAccountCanRetryOrSignOutWhenTheUpdateHostIsDown()
    {
        string user = "t_" + Guid.NewGuid().ToString("N").Substring(0, 12); int status;     // an account with a character: sign-in goes on to the update check
        string token = new AccountApi(new Uri("https://accounts.example/bradaza_api/"), new Net(false)).Authenticate(true, user + "@example.com", user, "parola123", CancellationToken.None).Response.token;
        new Net(false).Post(new Uri("https://accounts.example/bradaza_api/profile_save.php"), Encoding.UTF8.GetBytes("{\"profile\":{\"gold\":5,\"lastHeroId\":\"\",\"localProfileId\":\"\",\"heroes\":[]}}"), token, CancellationToken.None, out status);
        // The manifest URL names port 1 on the local machine, where the test expects no update
        // host to answer.
        var config = new LauncherConfig { apiBaseUrl = "https://accounts.example/bradaza_api/", channel = "test", manifestUrl = "https://127.0.0.1:1/live/manifest.json", supportEmail = "destek@accounts.example", newsUrl = "https://accounts.example/news/" };
        using (var form = new LauncherForm(config, false, null, 0, null, false))
        {
            form.Show();
            Field<TextBox>(form, "identity").Text = user; Field<TextBox>(form, "password").Text = "parola123";
            Field<Button>(form, "submit").PerformClick();
            // The feedback label's text is shown if the retry button never appears.
            Assert.True(Pump(() => Field<Button>(form, "retry").Visible), Field<Label>(form, "feedback").Text);
            Assert.Equal("Güncelleme sunucusuna ulaşılamadı. İnternetini kontrol edip yeniden dene.", Field<Label>(form, "feedback").Text);
            Field<Button>(form, "retry").PerformClick();                                          // retrying fails the same way and is offered again
            // A retry must end in the same message with the retry button offered again.
            Assert.True(Pump(() => Field<UpdateProgress>(form, "update").Message == "Güncelleme sunucusuna ulaşılamadı. İnternetini kontrol edip yeniden dene." && Field<Button>(form, "retry").Visible));
            Field<Button>(form, "changeAccount").PerformClick();
            // Changing account must bring the form back to waiting for sign-in.
            Assert.True(Pump(() => Field<Label>(form, "serverLabel").Text == "●  Giriş bekleniyor"), Field<Label>(form, "feedback").Text);
        }
    }
}

public class UpdaterTests
{
    /// <summary>
    /// Two files: a short shell script and 300000 bytes counting 0 to 255 over and over.
    /// </summary>
    static readonly Dictionary<string, byte[]> Release = new Dictionary<string, byte[]> { { "UnityPlayer", Encoding.UTF8.GetBytes("#!/bin/sh\n") }, { "Data/Assembly-CSharp.dll", Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray() } };

    // Serves {manifest, files/<path>} for the release above; tamper replaces the bytes served for one file.
    static InstalledRelease Run(string root, string tamper, List<UpdateProgress> seen, List<string> requests)
    {
        // Binding a TcpListener to port 0 finds a free port, which is released again for
        // HttpListener to take.
        int port;
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // The manifest lists each file's path, byte size and lowercase hex SHA-256 of the exact
        // bytes in Release.
        string manifest = "{\"version\":\"1.2.3\",\"exe\":\"UnityPlayer\",\"args\":\"Data/Assembly-CSharp.dll\",\"files\":[" + string.Join(",", Release.Select(f => "{\"path\":\"" + f.Key + "\",\"size\":" + f.Value.Length + ",\"sha256\":\"" + string.Concat(SHA256.Create().ComputeHash(f.Value).Select(b => b.ToString("x2"))) + "\"}")) + "]}";
        Task serve = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once the listener is closed, which ends the serving task.
                try { c = listener.GetContext(); } catch (Exception) { return; }
                string path = c.Request.Url.AbsolutePath;
                lock (requests) requests.Add(path);
                // "/live/files/" is 12 characters; the rest is unescaped and looked up in Release,
                // and other paths get an empty body.
                byte[] body = path == "/live/manifest.json" ? Encoding.UTF8.GetBytes(manifest) : path.StartsWith("/live/files/") ? Release[Uri.UnescapeDataString(path.Substring(12))] : new byte[0];
                // The body is cloned so Release stays intact, then the lowest bit of the middle
                // byte is flipped: byte 150000 for the 300000-byte file.
                if (tamper != null && path == "/live/files/" + tamper) { body = (byte[])body.Clone(); body[body.Length / 2] ^= 1; }
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        // Each progress report is collected in seen; the listener is closed however Update ends.
        try { return new Updater(root, new Uri("http://127.0.0.1:" + port + "/live/manifest.json"), new Net(true)).Update(seen.Add, CancellationToken.None); }
        finally { listener.Close(); }
    }

    /// <summary>
    /// A fresh folder under the temp path for each test.
    /// </summary>
    static string Root() { return Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N")); }

    /// <summary>
    /// The first run installs both files; the second run fetches only the manifest and ends with
    /// the up-to-date message at 100 percent.
    /// </summary>
    [Fact]
    public void InstallsReleaseThenFindsItUpToDate()
    {
        string root = Root();
        List<string> requests = new List<string>();
        InstalledRelease installed = Run(root, null, new List<UpdateProgress>(), requests);
        Assert.Equal(Release["Data/Assembly-CSharp.dll"], File.ReadAllBytes(Path.Combine(root, "Data", "Assembly-CSharp.dll")));
        Assert.Equal(Path.Combine(root, "UnityPlayer"), installed.ExePath);
        Assert.Equal("1.2.3", installed.Version);
        requests.Clear();
        List<UpdateProgress> seen = new List<UpdateProgress>();
        Run(root, null, seen, requests);
        Assert.Equal(new[] { "/live/manifest.json" }, requests.ToArray());
        Assert.Equal("Oyun güncel", seen.Last().Message);
        Assert.Equal(100, seen.Last().Percent);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// A hash mismatch must throw InvalidDataException naming the file and leave neither the file
    /// nor its .part file on disk.
    /// </summary>
    [Fact]
    public void RefusesDownloadWhoseHashDoesNotMatch()
    {
        string root = Root();
        InvalidDataException refused = Assert.Throws<InvalidDataException>(() => Run(root, "Data/Assembly-CSharp.dll", new List<UpdateProgress>(), new List<string>()));
        Assert.Contains("Data/Assembly-CSharp.dll", refused.Message);
        Assert.False(File.Exists(Path.Combine(root, "Data", "Assembly-CSharp.dll")));
        Assert.False(File.Exists(Path.Combine(root, "Data", "Assembly-CSharp.dll.part")));
        Directory.Delete(root, true);
    }
}

public class WireTests
{
    [Fact]
    public void ServerAndClientRoundTrip()
    {
        // A newly made pipe name must pass the name check.
        string name = DorrobexLauncherWireR35.NewName();
        Assert.True(DorrobexLauncherWireR35.ValidName(name));
        using (NamedPipeServerStream server = DorrobexLauncherWireR35.Server(name))
        using (NamedPipeClientStream client = DorrobexLauncherWireR35.Client(name))
        {
            // Waiting for the connection starts before the client connects; Wait then blocks until
            // it completes.
            Task connected = server.WaitForConnectionAsync();
            client.Connect(5000);
            DorrobexLauncherWireR35.Wait(connected, CancellationToken.None);
            DorrobexLauncherWireR35.Write(client, "READY", CancellationToken.None);
            // Messages arrive in the order written, and the non-ASCII 'ş' survives the trip.
            DorrobexLauncherWireR35.Write(client, "oturum-ş", CancellationToken.None);
            Assert.Equal("READY", DorrobexLauncherWireR35.Read(server, CancellationToken.None));
            Assert.Equal("oturum-ş", DorrobexLauncherWireR35.Read(server, CancellationToken.None));
            // The server can answer the client over the same pipe.
            DorrobexLauncherWireR35.Write(server, "ERROR:Hesap doğrulanmadı.", CancellationToken.None);
            Assert.Equal("ERROR:Hesap doğrulanmadı.", DorrobexLauncherWireR35.Read(client, CancellationToken.None));
        }
    }
}
