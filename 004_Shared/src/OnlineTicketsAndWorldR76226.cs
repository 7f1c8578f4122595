/*
 * Verifies a short-lived ticket by POSTing it as JSON to an HTTPS endpoint, and turns the reply
 * into account claims or a typed exception that carries a Turkish message for the user. Verify
 * serializes the ticket once and calls Attempt up to three times. Attempt sends the request, reads
 * a size-capped reply and hands the status and text to ParseReply, which can also be called
 * directly. Failure maps error codes and HTTP statuses to messages and decides whether a retry is
 * allowed. World bounds with their spawns, and hero rules, are range-checked and then deep-copied.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Bradaza.Online.R76226 {
    /// <summary>
    /// HttpStatus is 0 when no HTTP status was available, for example on a transport error or an
    /// oversized reply. Retryable is the only signal Verify uses to decide whether to try again.
    /// </summary>
    public sealed class OnlineTicketVerificationExceptionR76226 : Exception {
        public int HttpStatus { get; }
        public string ErrorCode { get; }
        public bool Retryable { get; }
        /// <summary>
        /// The status appears in the message only when it is positive, so status 503 gives "Hesap
        /// doğrulama (HTTP 503): " followed by safeMessage.
        /// </summary>
        internal OnlineTicketVerificationExceptionR76226(int status, string code, string safeMessage, bool retryable)
            : base((status > 0 ? "Hesap doğrulama (HTTP " + status + "): " : "Hesap doğrulama: ") + safeMessage) {
            HttpStatus = status; ErrorCode = code; Retryable = retryable;
        }
    }

    /// <summary>Kısa süreli bileti doğrulayan, geçici ağ arızalarında yeniden deneyen HTTP istemcisi.</summary>
    public sealed class OnlineTicketHttpR76237 {
        /// <summary>
        /// Caps the reply at 16384 bytes, both while the stream is read and again inside
        /// ParseReply.
        /// </summary>
        private const int MaxReplyBytes = 16 * 1024;
        /// <summary>
        /// One budget of 2500 ms per attempt, shared by Timeout, ReadWriteTimeout and the abort
        /// timer.
        /// </summary>
        private const int AttemptTimeoutMs = 2500;
        private readonly Uri endpoint;

        [DataContract]
        private sealed class TicketRequest {
            [DataMember(Name = "ticket")] public string Ticket;
        }

        /// <summary>
        /// Accepts only an absolute https URL with no user info, query or fragment; anything else
        /// throws ArgumentException.
        /// </summary>
        public OnlineTicketHttpR76237(string verifyUrl) {
            if (!Uri.TryCreate(verifyUrl, UriKind.Absolute, out endpoint) ||
                endpoint.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Fragment) || !string.IsNullOrEmpty(endpoint.Query)) {
                throw new ArgumentException("Doğrulama servisi için kimlik bilgisi içermeyen HTTPS adresi gerekli.");
            }
        }

        public OnlineTicketClaimsR76226 Verify(string ticket) {
            // A blank ticket, or one outside 32 to 8192 characters, fails before any network call
            // as invalid_ticket with status 401, which Failure never marks retryable.
            if (string.IsNullOrWhiteSpace(ticket) || ticket.Length < 32 || ticket.Length > 8192) throw Failure(401, "invalid_ticket");
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) {
                // The body is {"ticket":...} and is built once, so every attempt sends the same
                // bytes.
                new DataContractJsonSerializer(typeof(TicketRequest)).WriteObject(ms, new TicketRequest { Ticket = ticket });
                body = ms.ToArray();
            }
            // Attempts 0, 1 and 2 give at most three tries, with a 250 ms wait after the first and
            // 500 ms after the second. A non-retryable failure or the third failure is rethrown,
            // and exceptions of other types are not caught.
            for (int attempt = 0; ; attempt++) {
                try { return Attempt(body); }
                catch (OnlineTicketVerificationExceptionR76226 failure) {
                    if (!failure.Retryable || attempt >= 2) throw;
                    Thread.Sleep(attempt == 0 ? 250 : 500);
                }
            }
        }

        private OnlineTicketClaimsR76226 Attempt(byte[] body) {
            // A new HttpWebRequest is created for each attempt.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.ContentLength = body.Length;
            request.Timeout = AttemptTimeoutMs;
            request.ReadWriteTimeout = AttemptTimeoutMs;
            // With redirects off, a redirect status is passed to ParseReply like any other non-200
            // status and fails there.
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            // The timer aborts the request once AttemptTimeoutMs has passed, which bounds the
            // whole attempt, including the body write and the reply read. Exceptions from Abort
            // are swallowed inside the callback. Disposing the timer when the block ends stops it
            // for attempts that finish in time.
            using (Timer abort = new Timer(_ => { try { request.Abort(); } catch { } }, null, AttemptTimeoutMs, Timeout.Infinite)) {
                try {
                    using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        return ParseReply((int)response.StatusCode, ReadBounded(response.GetResponseStream()));
                    }
                } catch (WebException exception) {
                    // Error statuses arrive here with a response attached. Their body is parsed
                    // the same way, so a server error code still selects its message. A body that
                    // cannot be read becomes "", and the decision then rests on the status alone;
                    // for example, 503 gives verification_failed, which is retryable.
                    using (HttpWebResponse response = exception.Response as HttpWebResponse) {
                        if (response != null) {
                            string json = "";
                            try { json = ReadBounded(response.GetResponseStream()); } catch { }
                            return ParseReply((int)response.StatusCode, json);
                        }
                    }
                    // Only these transport states are retried. Others, such as a trust or
                    // name-resolution failure, get the non-retryable secure-connection message.
                    bool retryable = exception.Status == WebExceptionStatus.Timeout || exception.Status == WebExceptionStatus.ConnectFailure ||
                        exception.Status == WebExceptionStatus.ReceiveFailure || exception.Status == WebExceptionStatus.SendFailure ||
                        exception.Status == WebExceptionStatus.ConnectionClosed || exception.Status == WebExceptionStatus.RequestCanceled;
                    throw new OnlineTicketVerificationExceptionR76226(0, "transport_error",
                        retryable ? "Doğrulama servisine şu anda ulaşılamıyor. Biraz sonra yeniden dene." : "Güvenli doğrulama bağlantısı kurulamadı.",
                        retryable);
                } catch (IOException) {
                    // An I/O error while writing or reading counts as a retryable transport error
                    // with status 0.
                    throw new OnlineTicketVerificationExceptionR76226(0, "transport_error", "Doğrulama yanıtı alınamadı. Yeniden dene.", true);
                }
            }
        }

        /// <summary>
        /// Reads in 2048-byte chunks and throws invalid_response (status 0, not retryable) as soon
        /// as the total would pass 16384 bytes. A reply of exactly 16384 bytes is kept and 16385 is
        /// rejected. Decoding uses strict UTF-8 that throws on invalid bytes, and the source stream
        /// is disposed.
        /// </summary>
        private static string ReadBounded(Stream source) {
            if (source == null) return "";
            using (source) using (MemoryStream ms = new MemoryStream()) {
                byte[] buffer = new byte[2048];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) != 0) {
                    if (ms.Length + read > MaxReplyBytes) throw Failure(0, "invalid_response");
                    ms.Write(buffer, 0, read);
                }
                return new UTF8Encoding(false, true).GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// The JSON reader turns each value into an element whose type attribute is object, string,
        /// number, boolean, null or array, with nesting limited to depth 12. A parse failure is
        /// swallowed and leaves reply null. A non-200 status then fails on its status, while a 200
        /// with an unparseable body ends as invalid_response.
        /// </summary>
        public static OnlineTicketClaimsR76226 ParseReply(int status, string json) {
            XElement reply = null;
            try {
                byte[] replyBytes = Encoding.UTF8.GetBytes(json ?? "");
                // The size is checked again because callers can pass a string that did not come
                // through ReadBounded.
                if (replyBytes.Length > MaxReplyBytes) throw Failure(status, "invalid_response");
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
                quotas.MaxDepth = 12;
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(replyBytes, quotas)) {
                    reply = XDocument.Load(reader).Root;
                }
            } catch (OnlineTicketVerificationExceptionR76226) {
                throw;
            } catch {
            }
            // The top level must be an object without repeated keys, so that Element() never has
            // to choose among duplicates.
            if (reply != null && (!IsObject(reply) || HasDuplicateProperties(reply))) throw Failure(status, "invalid_response");
            // The top-level "code" or "errorCode" is used first; a nested "error" may replace it.
            string code = Value(reply, "code") ?? Value(reply, "errorCode");
            XElement error = reply?.Element("error");
            bool hasError = false;
            // An object error always counts, with its own code if it has one. A string error
            // counts when it is non-empty and becomes the code. A boolean counts unless false, a
            // null does not count, and any other type counts.
            if (error != null) {
                if (IsObject(error)) {
                    if (HasDuplicateProperties(error)) throw Failure(status, "invalid_response");
                    code = Value(error, "code") ?? code;
                    hasError = true;
                } else if (TypeOf(error) == "string") {
                    code = error.Value; hasError = !string.IsNullOrEmpty(code);
                } else if (TypeOf(error) == "boolean") hasError = error.Value != "false";
                else if (TypeOf(error) != "null") hasError = true;
            }
            // Success needs status 200, no error, an empty code, and neither ok nor success equal
            // to false. For example, status 200 with {"code":"session_expired"} throws a
            // non-retryable session_expired.
            if (status != 200 || hasError || (!string.IsNullOrEmpty(code)) ||
                Value(reply, "ok") == "false" || Value(reply, "success") == "false") throw Failure(status, code);
            // Claims come from a "data" member when one exists, otherwise from the top-level
            // object. If data is not an object, the reply fails as invalid_response.
            XElement accountData = reply == null ? null : (reply.Element("data") ?? reply);
            if (accountData == null || !IsObject(accountData) || HasDuplicateProperties(accountData)) throw Failure(status, "invalid_response");
            string id = StringValue(accountData, "accountId"), username = StringValue(accountData, "username");
            long expires;
            // accountId and username must be JSON strings of 1 to 128 characters that are not
            // blank. expiresAt must be a JSON number that parses with NumberStyles.None, so 12345
            // passes while -5 or 1.5 is rejected.
            if (reply == null || string.IsNullOrWhiteSpace(id) || id.Length > 128 || string.IsNullOrWhiteSpace(username) ||
                username.Length > 128 || TypeOf(accountData.Element("expiresAt")) != "number" ||
                !long.TryParse(Value(accountData, "expiresAt"), NumberStyles.None, CultureInfo.InvariantCulture, out expires)) {
                throw Failure(status, "invalid_response");
            }
            // An expiry equal to the current Unix second already counts as expired.
            if (expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw Failure(status, "expired_ticket");
            return new OnlineTicketClaimsR76226 { AccountId = id, Username = username, ExpiresUnix = expires };
        }
        /// <summary>
        /// Returns null for a missing element, so comparisons against a type name are simply false.
        /// </summary>
        private static string TypeOf(XElement element) { return (string)element?.Attribute("type"); }
        private static bool IsObject(XElement element) { return TypeOf(element) == "object"; }
        /// <summary>
        /// True when any child name occurs more than once.
        /// </summary>
        private static bool HasDuplicateProperties(XElement element) {
            return element.Elements().GroupBy(e => e.Name).Any(g => g.Count() != 1);
        }
        /// <summary>
        /// Accepts only values typed as JSON strings, so "accountId": 42 yields null and the claims
        /// are rejected.
        /// </summary>
        private static string StringValue(XElement parent, string name) {
            return TypeOf(parent?.Element(name)) == "string" ? parent.Element(name).Value : null;
        }
        /// <summary>
        /// Returns the text of a scalar child. A missing child, a JSON null, or an object or array
        /// that has children gives null, so a boolean false reads as the text "false".
        /// </summary>
        private static string Value(XElement parent, string name) {
            XElement node = parent?.Element(name);
            return node != null && !node.HasElements && TypeOf(node) != "null" ? node.Value : null;
        }
        /// <summary>
        /// Only the listed codes keep their own name; any other code, including null, becomes
        /// verification_failed, with a message picked by status. Codes marked pass are never
        /// retryable. Other codes are retryable only for 408, 429, 500, 502, 503 or 504: 503 with
        /// an unknown code is retried, 503 with session_expired is not, and status 0 with
        /// invalid_response is not.
        /// </summary>
        private static OnlineTicketVerificationExceptionR76226 Failure(int status, string code) {
            string safe, kind;
            bool pass = false;
            switch (code) {
                case "invalid_ticket": kind = code; safe = "Maç bileti geçersiz. Hesabına yeniden giriş yap."; pass = true; break;
                case "expired_ticket": kind = code; safe = "Maç biletinin süresi doldu. Yeniden bağlan."; pass = true; break;
                case "unauthorized": case "invalid_session": case "session_expired":
                    kind = code; safe = "Oturum doğrulanamadı. Hesabına yeniden giriş yap."; pass = true; break;
                case "online_unavailable": kind = code; safe = "Hesap doğrulama servisi hazır değil. Sunucu yöneticisi yapılandırmayı kontrol etmeli."; break;
                case "invalid_response": kind = code; safe = "Doğrulama servisi beklenen JSON yanıtını vermedi."; break;
                default: kind = "verification_failed"; safe = status == 404 ? "Doğrulama servisinin adresi bulunamadı." :
                    (status == 429 ? "Çok fazla doğrulama isteği var. Biraz sonra tekrar dene." :
                    (status == 401 || status == 403 ? "Bilet veya oturum doğrulanamadı. Yeniden giriş yap." : "Hesap doğrulama isteği tamamlanamadı.")); break;
            }
            bool retryable = !pass && (status == 408 || status == 429 || status == 500 || status == 502 || status == 503 || status == 504);
            return new OnlineTicketVerificationExceptionR76226(status, kind, safe, retryable);
        }
    }

    /// <summary>
    /// One spawn position with its facing angle in Yaw.
    /// </summary>
    public sealed class OnlineSpawnR76226 { public float X, Y, Z, Yaw; }

    public sealed class OnlineWorldR76226 {
        public string SceneId;
        public float MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public OnlineSpawnR76226[] Spawns;
        /// <summary>
        /// The bounds are inclusive on both ends, and each coordinate must also pass
        /// OnlineRulesR76226.Finite.
        /// </summary>
        public bool Contains(float x, float y, float z) { return OnlineRulesR76226.Finite(x) && OnlineRulesR76226.Finite(y) && OnlineRulesR76226.Finite(z) && x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ; }
        /// <summary>
        /// Needs every bound within ±1000000, each minimum strictly below its maximum, and exactly
        /// eight non-null spawns inside the bounds with Yaw passing Finite. The result is a deep
        /// copy, so later edits to the source spawns do not reach it. SceneId is copied without
        /// checks.
        /// </summary>
        public OnlineWorldR76226 CopyValidated() {
            if (new[] { MinX, MaxX, MinY, MaxY, MinZ, MaxZ }.Any(v => !OnlineRulesR76226.Finite(v) || Math.Abs(v) > 1000000) || MinX >= MaxX || MinY >= MaxY || MinZ >= MaxZ || Spawns == null || Spawns.Length != 8) throw new ArgumentException("Harita sınırları ve sekiz doğma noktası gerekli.");
            if (Spawns.Any(s => s == null || !Contains(s.X, s.Y, s.Z) || !OnlineRulesR76226.Finite(s.Yaw))) throw new ArgumentException("Doğma noktası harita sınırı dışında.");
            return new OnlineWorldR76226 { SceneId = SceneId, MinX = MinX, MaxX = MaxX, MinY = MinY, MaxY = MaxY, MinZ = MinZ, MaxZ = MaxZ, Spawns = Spawns.Select(s => new OnlineSpawnR76226 { X = s.X, Y = s.Y, Z = s.Z, Yaw = s.Yaw }).ToArray() };
        }
        internal static OnlineWorldR76226 LegacyBounds() {
            OnlineWorldR76226 world = new OnlineWorldR76226 { SceneId = "legacy-core", MinX = -650, MaxX = 650, MinY = -100, MaxY = 100, MinZ = -650, MaxZ = 650, Spawns = new OnlineSpawnR76226[8] };
            // Spawns 0 to 3 stand at X -22 facing 90, and 4 to 7 at X 22 facing 270. Z = (i % 4 -
            // 1.5) * 3.5 gives -5.25, -1.75, 1.75 and 5.25, with Y left at 0.
            for (int i = 0; i < 8; i++) world.Spawns[i] = new OnlineSpawnR76226 { X = i < 4 ? -22 : 22, Z = (i % 4 - 1.5f) * 3.5f, Yaw = i < 4 ? 90 : 270 };
            return world;
        }
    }

    internal static class OnlineCatalogValidationR76226 {
        /// <summary>
        /// Validates a hero rule and returns a fresh copy, throwing ArgumentException at the first
        /// value that breaks a rule.
        /// </summary>
        internal static OnlineHeroRuleR76226 Copy(OnlineHeroRuleR76226 source) {
            if (source == null || !ValidId(source.HeroId)) throw new ArgumentException("Kahraman teknik kimliği geçersiz.");
            // Inclusive ranges: MoveSpeed from 0.01 to 200, BasicRange from 0.01 to 500 and
            // BasicCooldown from 0.05 to 3600.
            Check(source.MoveSpeed, .01f, 200, "hız"); Check(source.BasicRange, .01f, 500, "menzil"); Check(source.BasicCooldown, .05f, 3600, "bekleme");
            if (source.MaxHealth < 1 || source.MaxHealth > 1000000 || source.BasicDamage < 0 || source.BasicDamage > 1000000) throw new ArgumentException("Kahraman can/hasar değeri geçersiz.");
            if (Encoding.UTF8.GetByteCount(source.HeroName ?? "") > 256 || Encoding.UTF8.GetByteCount(source.PortraitKey ?? "") > 256) throw new ArgumentException("Kahraman sunum alanı çok uzun.");
            // A blank HeroName falls back to HeroId, and a null PortraitKey becomes "".
            OnlineHeroRuleR76226 copy = new OnlineHeroRuleR76226 { HeroId = source.HeroId, HeroName = string.IsNullOrWhiteSpace(source.HeroName) ? source.HeroId : source.HeroName, PortraitKey = source.PortraitKey ?? "", MaxHealth = source.MaxHealth, MoveSpeed = source.MoveSpeed, BasicRange = source.BasicRange, BasicCooldown = source.BasicCooldown, BasicDamage = source.BasicDamage };
            // Ability data is read and written at indexes 0 to 4 on both source and copy.
            for (int i = 0; i < 5; i++) {
                Check(source.AbilityRange[i], 0, 500, "yetenek menzili"); Check(source.AbilityRadius[i], 0, 100, "yetenek alanı");
                int damage = source.AbilityDamage[i], healing = source.AbilityHealing[i]; var mode = source.AbilityMode[i];
                // Passive and None abilities may have a cooldown of 0; every other mode needs at
                // least 0.05.
                Check(source.AbilityCooldown[i], mode == OnlineTargetModeR76226.Passive || mode == OnlineTargetModeR76226.None ? 0 : .05f, 3600, "yetenek beklemesi");
                if (!Enum.IsDefined(typeof(OnlineTargetModeR76226), mode) || damage < 0 || healing < 0 || damage > 1000000 || healing > 1000000) throw new ArgumentException("Yetenek kuralı geçersiz.");
                bool enemy = mode == OnlineTargetModeR76226.Enemy || mode == OnlineTargetModeR76226.EnemyArea;
                bool support = mode == OnlineTargetModeR76226.Ally || mode == OnlineTargetModeR76226.AllyArea || mode == OnlineTargetModeR76226.Self;
                // Enemy modes need damage above 0 and no healing, and Ally, AllyArea and Self need
                // healing above 0 and no damage. An Ally ability with damage 10 is therefore
                // rejected. Other defined modes are not constrained here.
                if ((enemy && (damage == 0 || healing != 0)) || (support && (healing == 0 || damage != 0))) throw new ArgumentException("Yetenek hedefi ve hasar/iyileştirme türü uyuşmuyor.");
                // Area modes also need a radius above 0.
                if ((mode == OnlineTargetModeR76226.EnemyArea || mode == OnlineTargetModeR76226.AllyArea) && source.AbilityRadius[i] <= 0) throw new ArgumentException("Alan yeteneğinin yarıçapı gerekli.");
                copy.AbilityRange[i] = source.AbilityRange[i]; copy.AbilityRadius[i] = source.AbilityRadius[i]; copy.AbilityCooldown[i] = source.AbilityCooldown[i];
                copy.AbilityDamage[i] = damage; copy.AbilityHealing[i] = healing; copy.AbilityMode[i] = mode;
            }
            return copy;
        }
        /// <summary>
        /// An id must be 1 to 128 characters, each an ASCII letter, a digit, '_', '.' or '-'.
        /// </summary>
        private static bool ValidId(string id) { return !string.IsNullOrEmpty(id) && id.Length <= 128 && id.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-'); }
        /// <summary>
        /// The range is inclusive at both ends, and the value must also pass Finite.
        /// </summary>
        private static void Check(float value, float min, float max, string field) { if (!OnlineRulesR76226.Finite(value) || value < min || value > max) throw new ArgumentException("Geçersiz " + field + "."); }
    }
}
