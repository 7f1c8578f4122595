// Stand-in for the DORROBEX ONLINE account backend (https://accounts.example/bradaza_api/*.php and the launcher's update host
// https://accounts.example/launcher/<channel>/...) and the DORROBEX ONLINE game server (https://game-server.example/bradaza_api/room_*.php).
// One Kestrel process on the loopback serves both hosts over HTTPS with the certificate that setup-local.sh makes. It does the real
// work: accounts (PBKDF2 salted hashes), profiles and room state kept in <data>/store.json, random session tokens and match tickets
// with expiry, ticket verification answering from what it issued, and a manifest computed from the release folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bradaza.Stubs.AccountServer
{
    public sealed class Db { public List<Account> accounts = new(); public List<Session> sessions = new(); public List<Ticket> tickets = new(); }
    public sealed class Account { public string id, username, email, salt, hash; public long createdAt, profileSavedAt; public Profile profile = new(); public Room room = new(); }
    public sealed class Profile { public long gold; public string lastHeroId = "", localProfileId = ""; public List<Hero> heroes = new(); }
    public sealed class Hero { public string heroId; public int level; public int experience; }
    public sealed class Room { public List<Owned> inventory = new(); public List<Equipped> equipment = new(); public long loadoutRevision; }
    public sealed class Owned { public string instanceId, accountId; public Item item; }
    public sealed class Item { public string id, name, slot, rarity, role; public float attack, armor, health, speedPercent; }
    public sealed class Equipped { public string accountId, heroId, slot, instanceId; }
    public sealed class Session { public string hash, accountId; public long expiresAt; }
    public sealed class Ticket { public string hash, accountId, heroId, session; public long expiresAt; }
    sealed class Fail : Exception { public readonly int Status; public readonly string Code; public Fail(int status, string code, string message) : base(message) { Status = status; Code = code; } }

    public static class Program
    {
        const string Accounts = "accounts.example", GameServer = "game-server.example";
        static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly JsonSerializerOptions Reply = new() { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly object Gate = new();
        static readonly string[] Slots = { "weapon", "body", "feet", "skill" };
        static Db db; static string storePath, releaseDir, releaseVersion = "1.0.0", releaseExe = "UnityPlayer", releaseArgs = "Assembly-CSharp.dll";
        static long sessionTtl = 12 * 3600, ticketTtl = 120;
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static int Main(string[] args)
        {
            string data = "/var/lib/bradaza-standin/data", certDir = "/var/lib/bradaza-standin"; int port = 443;
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i], value = i + 1 < args.Length ? args[++i] : throw new ArgumentException("Değer eksik: " + key);
                switch (key)
                {
                    case "--data": data = value; break;
                    case "--port": port = int.Parse(value); break;
                    case "--cert-dir": certDir = value; break;
                    case "--release": releaseDir = Path.GetFullPath(value); break;
                    case "--release-version": releaseVersion = value; break;
                    case "--release-exe": releaseExe = value; break;
                    case "--release-args": releaseArgs = value; break;
                    case "--session-ttl": sessionTtl = long.Parse(value); break;
                    case "--ticket-ttl": ticketTtl = long.Parse(value); break;
                    default: Console.Error.WriteLine("usage: AccountServer [--data DIR] [--port N] [--cert-dir DIR] [--release DIR] [--release-version V] [--release-exe NAME] [--release-args ARGS] [--session-ttl S] [--ticket-ttl S]"); return 2;
                }
            }
            Directory.CreateDirectory(data); storePath = Path.Combine(data, "store.json");
            db = File.Exists(storePath) ? JsonSerializer.Deserialize<Db>(File.ReadAllText(storePath), Json) : new Db();
            var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key"));
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => { k.AddServerHeader = false; k.ListenLocalhost(port, l => l.UseHttps(cert)); });
            var app = builder.Build();
            Api(app, Accounts, "login.php", false, Login);
            Api(app, Accounts, "register.php", false, Register);
            Api(app, Accounts, "logout.php", true, (body, s, a) => { db.sessions.Remove(s); db.tickets.RemoveAll(t => t.session == s.hash); Save(); return new { ok = true }; });
            Api(app, Accounts, "session_profile.php", true, (body, s, a) => new { ok = true, accountId = a.id, username = a.username, profile = a.profile });
            Api(app, Accounts, "profile_save.php", true, SaveProfile);
            Api(app, Accounts, "online_ticket.php", true, IssueTicket);
            Api(app, Accounts, "online_verify.php", false, Verify);
            Api(app, GameServer, "room_state.php", true, (body, s, a) => State(a));
            Api(app, GameServer, "room_equip.php", true, Equip);
            app.MapGet("/launcher/{channel}/manifest.json", (HttpContext c, string channel) => Release(c, channel, () => Results.Json(new { version = releaseVersion, exe = releaseExe, args = releaseArgs,
                files = Directory.GetFiles(releaseDir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(releaseDir, f).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal)
                    .Select(p => new { path = p, size = new FileInfo(Path.Combine(releaseDir, p)).Length, sha256 = Sha256File(Path.Combine(releaseDir, p)) }).ToArray() }, Reply)));
            app.MapGet("/launcher/{channel}/files/{**path}", (HttpContext c, string channel, string path) => Release(c, channel, () =>
            {
                string full = Path.GetFullPath(Path.Combine(releaseDir, path ?? ""));
                return full.StartsWith(releaseDir.TrimEnd('/') + "/", StringComparison.Ordinal) && File.Exists(full) ? Results.File(full, "application/octet-stream") : Error(404, "not_found", "Dosya bulunamadı.");
            }));
            app.MapFallback("{**path}", () => Error(404, "not_found", "İstenen adres bulunamadı."));
            Console.WriteLine($"DORROBEX ONLINE account/game-server stand-in on https://127.0.0.1:{port} (data {storePath}, release {releaseDir ?? "-"})");
            app.Run();
            return 0;
        }

        static IResult Error(int status, string code, string message) => Results.Json(new { ok = false, code, message }, Reply, statusCode: status);

        static IResult Release(HttpContext c, string channel, Func<IResult> serve) =>
            !HostIs(c, Accounts) || channel != "live" ? Error(404, "not_found", "İstenen adres bulunamadı.") : releaseDir == null || !Directory.Exists(releaseDir) ? Error(404, "no_release", "Güncelleme paketi bulunamadı.") : serve();

        static bool HostIs(HttpContext c, string host) => string.Equals(c.Request.Host.Host, host, StringComparison.OrdinalIgnoreCase);

        // One backend endpoint: JSON body in, {ok, code, message, ...} out; with auth it resolves the Bearer session first.
        static void Api(WebApplication app, string host, string file, bool auth, Func<JsonElement, Session, Account, object> handle) =>
            app.MapPost("/bradaza_api/" + file, async (HttpContext c) =>
            {
                if (!HostIs(c, host)) return Error(404, "not_found", "İstenen adres bulunamadı.");
                string text; using (var reader = new StreamReader(c.Request.Body, new UTF8Encoding(false, true))) { var buffer = new char[65537]; int n = 0, r; while (n < buffer.Length && (r = await reader.ReadAsync(buffer, n, buffer.Length - n)) > 0) n += r; text = n > 65536 ? null : new string(buffer, 0, n); }
                try
                {
                    JsonElement body;
                    try { body = string.IsNullOrWhiteSpace(text) ? JsonDocument.Parse("{}").RootElement : JsonDocument.Parse(text ?? throw new JsonException()).RootElement; }
                    catch (Exception) { throw new Fail(400, "invalid_request", "İstek okunamadı."); }
                    if (body.ValueKind != JsonValueKind.Object) throw new Fail(400, "invalid_request", "İstek okunamadı.");
                    lock (Gate)
                    {
                        Session session = null; Account account = null;
                        if (auth)
                        {
                            string header = c.Request.Headers.Authorization.ToString(), token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
                            session = Regex.IsMatch(token, "^[0-9a-f]{64}$") ? db.sessions.FirstOrDefault(s => s.hash == Sha256(token)) : null;
                            account = session == null ? null : db.accounts.FirstOrDefault(a => a.id == session.accountId);
                            if (account == null) throw new Fail(401, "invalid_session", "Oturum geçersiz. Lütfen yeniden giriş yap.");
                            if (session.expiresAt <= Now) throw new Fail(401, "session_expired", "Oturumun süresi doldu. Lütfen yeniden giriş yap.");
                        }
                        return Results.Content(JsonSerializer.Serialize(handle(body, session, account), Reply), "application/json; charset=utf-8"); // serialized under the lock
                    }
                }
                catch (Fail f) { return Error(f.Status, f.Code, f.Message); }
            });

        static string Str(JsonElement body, string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static object Login(JsonElement body, Session _, Account __)
        {
            string identity = Str(body, "identity")?.Trim() ?? "", password = Str(body, "password") ?? "";
            var account = db.accounts.FirstOrDefault(a => string.Equals(identity.Contains('@') ? a.email : a.username, identity, StringComparison.OrdinalIgnoreCase));
            if (!PasswordMatches(account, password)) throw new Fail(401, "invalid_credentials", "Kullanıcı adı veya şifre hatalı.");
            return SignIn(account);
        }

        static object Register(JsonElement body, Session _, Account __)
        {
            string email = Str(body, "email")?.Trim() ?? "", username = Str(body, "username")?.Trim() ?? "", password = Str(body, "password") ?? "";
            if (!Regex.IsMatch(username, "^[A-Za-z0-9_]{3,24}$")) throw new Fail(400, "invalid_username", "Kullanıcı adı 3-24 karakter olmalı ve yalnız harf, rakam veya alt çizgi içermeli.");
            if (email.Length > 254 || email.IndexOf('@') < 1 || email.IndexOf('@') == email.Length - 1 || email.Any(char.IsWhiteSpace)) throw new Fail(400, "invalid_email", "Geçerli bir e-posta girin.");
            if (password.Length < 8 || password.Length > 72 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit)) throw new Fail(400, "weak_password", "Şifre 8-72 karakter olmalı, harf ve rakam içermeli.");
            if (db.accounts.Any(a => string.Equals(a.username, username, StringComparison.OrdinalIgnoreCase))) throw new Fail(409, "username_taken", "Bu kullanıcı adı zaten alınmış.");
            if (db.accounts.Any(a => string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase))) throw new Fail(409, "email_taken", "Bu e-posta zaten kayıtlı.");
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account { id = "acc_" + Hex(8), username = username, email = email, salt = Convert.ToHexStringLower(salt), hash = Convert.ToHexStringLower(Hash(password, salt)), createdAt = Now };
            db.accounts.Add(account);
            return SignIn(account);
        }

        static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);
        static bool PasswordMatches(Account account, string password)
        {
            byte[] actual = Hash(password, account != null ? Convert.FromHexString(account.salt) : new byte[16]);
            return account != null && CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(account.hash));
        }

        static object SignIn(Account account)
        {
            string token = Hex(32); long expires = Now + sessionTtl;
            db.sessions.Add(new Session { hash = Sha256(token), accountId = account.id, expiresAt = expires });
            Save();
            return new { ok = true, token, expiresAt = expires, account = new { account.id, account.username, account.email, character = account.profileSavedAt > 0 ? new { } : null } };
        }

        // Same rules as the game's BradazaProfileRulesR32.IsValid, applied to the cloud profile's fields.
        static object SaveProfile(JsonElement body, Session _, Account account)
        {
            Profile p = null;
            try { if (body.TryGetProperty("profile", out var v) && v.ValueKind == JsonValueKind.Object) p = v.Deserialize<Profile>(Json); } catch (Exception) { }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            bool valid = p != null && p.gold >= 0 && p.gold <= 1_000_000_000L && p.heroes != null && p.heroes.Count <= 256 && (p.localProfileId ?? "").Length <= 128 &&
                p.heroes.All(h => h != null && !string.IsNullOrWhiteSpace(h.heroId) && h.heroId.Length <= 128 && ids.Add(h.heroId) && h.level >= 1 && h.level <= 10 && h.experience >= 0 &&
                    (h.level == 10 ? h.experience == 0 : h.experience < 80 + (h.level - 1) * 45)) && (string.IsNullOrEmpty(p.lastHeroId) || ids.Contains(p.lastHeroId));
            if (!valid) throw new Fail(400, "invalid_profile", "Profil verisi geçersiz; kaydedilmedi.");
            p.lastHeroId ??= ""; p.localProfileId ??= "";
            account.profile = p; account.profileSavedAt = Now; Save();
            return new { ok = true };
        }

        static object IssueTicket(JsonElement body, Session session, Account account)
        {
            string heroId = Str(body, "heroId");
            if (string.IsNullOrWhiteSpace(heroId) || heroId.Length > 128) throw new Fail(400, "invalid_hero", "Geçerli bir kahraman seçin.");
            string ticket = Hex(32); long expires = Now + ticketTtl;
            db.tickets.Add(new Ticket { hash = Sha256(ticket), accountId = account.id, heroId = heroId, session = session.hash, expiresAt = expires });
            Save();
            return new { ok = true, ticket, expiresAt = expires, message = "" };
        }

        static object Verify(JsonElement body, Session _, Account __)
        {
            string ticket = Str(body, "ticket") ?? "";
            var issued = Regex.IsMatch(ticket, "^[0-9a-f]{64}$") ? db.tickets.FirstOrDefault(t => t.hash == Sha256(ticket)) : null;
            var account = issued == null ? null : db.accounts.FirstOrDefault(a => a.id == issued.accountId);
            if (account == null) throw new Fail(401, "invalid_ticket", "Maç bileti geçersiz.");
            if (issued.expiresAt <= Now) throw new Fail(401, "expired_ticket", "Maç biletinin süresi doldu.");
            return new { ok = true, data = new { accountId = account.id, username = account.username, expiresAt = issued.expiresAt } };
        }

        // Owned heroes are the heroes the account's stored profile holds (the game's pre-ownership rule, BradazaHeroRoomRulesR406.HasRecord).
        static string[] OwnedHeroes(Account a) => a.profile.heroes.Select(h => h.heroId).Append(a.profile.lastHeroId).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToArray();
        static object State(Account a) => new { ok = true, code = "", message = "", ownedHeroIds = OwnedHeroes(a), inventory = a.room.inventory, equipment = a.room.equipment, loadoutRevision = a.room.loadoutRevision };

        static object Equip(JsonElement body, Session _, Account a)
        {
            string heroId = Str(body, "heroId"), slot = Str(body, "slot"), instanceId = Str(body, "instanceId") ?? "";
            if (!Slots.Contains(slot)) throw new Fail(400, "invalid_slot", "Geçersiz ekipman yuvası.");
            if (heroId == null || !OwnedHeroes(a).Contains(heroId, StringComparer.Ordinal)) throw new Fail(403, "hero_not_owned", "Bu kahramana sahip değilsin.");
            if (!body.TryGetProperty("expectedRevision", out var rev) || !rev.TryGetInt64(out long expected) || expected != a.room.loadoutRevision) throw new Fail(409, "revision_conflict", "Ekipman başka bir yerde değişti; yeniden yükleniyor.");
            var owned = instanceId == "" ? null : a.room.inventory.FirstOrDefault(i => i.instanceId == instanceId) ?? throw new Fail(404, "item_not_found", "Eşya envanterinde bulunamadı.");
            if (owned != null && (owned.item == null || owned.item.slot != slot)) throw new Fail(400, "slot_mismatch", "Bu eşya bu yuvaya takılamaz.");
            a.room.equipment.RemoveAll(e => e.heroId == heroId && e.slot == slot || e.instanceId == instanceId);
            if (owned != null) a.room.equipment.Add(new Equipped { accountId = a.id, heroId = heroId, slot = slot, instanceId = instanceId });
            a.room.loadoutRevision++; Save();
            return State(a);
        }

        static void Save()
        {
            long now = Now; db.sessions.RemoveAll(s => s.expiresAt < now - 86400); db.tickets.RemoveAll(t => t.expiresAt < now - 86400);
            File.WriteAllText(storePath + ".tmp", JsonSerializer.Serialize(db, Json)); File.Move(storePath + ".tmp", storePath, true);
        }

        static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
        static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        static string Sha256File(string path) { using var s = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(s)); }
    }
}
