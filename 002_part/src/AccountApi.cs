// Client of the account backend (<apiBaseUrl>login.php, register.php, logout.php); refusals surface as IOException with the server's message.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace Talmelix.DorrobexLauncher
{
    public sealed class AccountApi
    {
        readonly Uri baseUri;
        readonly Net net;

        public AccountApi(Uri baseUri, Net net)
        {
            this.baseUri = baseUri;
            this.net = net;
        }

        /// <summary>
        /// Registration posts email, username and password to register.php, while login posts only
        /// identity and password to login.php. Failures from Call propagate unchanged. A reply that
        /// passes Call but has no token or no account is still rejected as InvalidDataException.
        /// </summary>
        public AuthResult Authenticate(bool register, string identity, string username, string password, CancellationToken ct)
        {
            byte[] body = register ? Json.Write(new RegisterRequest { email = identity, username = username, password = password }) : Json.Write(new LoginRequest { identity = identity, password = password });
            AuthResponse response = Call<AuthResponse>(register ? "register.php" : "login.php", body, null, ct);
            if (string.IsNullOrEmpty(response.token) || response.account == null) throw new InvalidDataException("Hesap sunucusu geçersiz yanıt verdi.");
            return new AuthResult { Response = response };
        }

        /// <summary>
        /// Sends an empty JSON object with the token as bearer. The reply content is discarded, so
        /// only the checks in Call matter.
        /// </summary>
        public void Logout(string token, CancellationToken ct) { Call<ApiReply>("logout.php", Json.Write(new EmptyRequest()), token, ct); }

        /// <summary>
        /// Net.Post also returns the body of HTTP error statuses, so every reply is parsed before
        /// its status is judged. An unparsable body on a 5xx status becomes a "try again later"
        /// IOException. On a lower status, the InvalidDataException from Json.Read passes through.
        /// </summary>
        T Call<T>(string endpoint, byte[] body, string bearer, CancellationToken ct) where T : ApiReply
        {
            int status;
            byte[] data = net.Post(new Uri(baseUri, endpoint), body, bearer, ct, out status);
            T reply;
            try { reply = Json.Read<T>(data); }
            catch (InvalidDataException) when (status >= 500) { throw new IOException("Hesap sunucusu şu an yanıt veremiyor. Biraz sonra yeniden dene."); }
            // A body that deserializes to null (for example the JSON literal null) is treated as a
            // malformed reply.
            if (reply == null) throw new InvalidDataException("Hesap sunucusu geçersiz yanıt verdi.");
            // The server's message wins; otherwise its code, otherwise the numeric status. For
            // example, a 403 with no message and no code reads "...reddetti (403)." A reply with
            // ok set but status 300 or more is also refused.
            if (!reply.ok || status >= 300) throw new IOException(string.IsNullOrEmpty(reply.message) ? "Hesap sunucusu isteği reddetti (" + (reply.code ?? status.ToString()) + ")." : reply.message);
            return reply;
        }
    }

    public sealed class AuthResult
    {
        public AuthResponse Response;
    }

    /// <summary>
    /// Common envelope of every account reply; AuthResponse and Net.Download's error parsing both
    /// rely on these three members.
    /// </summary>
    [DataContract]
    public class ApiReply
    {
        [DataMember] public bool ok;
        [DataMember] public string code;
        [DataMember] public string message;
    }

    [DataContract]
    public sealed class AuthResponse : ApiReply
    {
        [DataMember] public string token;
        [DataMember] public AccountInfo account;
    }

    [DataContract]
    public sealed class AccountInfo
    {
        [DataMember] public string username;
        [DataMember] public string email;
        [DataMember] public CharacterInfo character;
    }

    [DataContract]
    public sealed class CharacterInfo { }

    [DataContract]
    sealed class LoginRequest
    {
        [DataMember] public string identity;
        [DataMember] public string password;
    }

    [DataContract]
    sealed class RegisterRequest
    {
        [DataMember] public string email;
        [DataMember] public string username;
        [DataMember] public string password;
    }

    /// <summary>
    /// Serializes as an empty JSON object.
    /// </summary>
    [DataContract]
    sealed class EmptyRequest { }
}
