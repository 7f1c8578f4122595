// Launcher settings read from launcher.json beside DorrobexOnlineLauncher.exe.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Talmelix.DorrobexLauncher
{
    [DataContract]
    public sealed class LauncherConfig
    {
        [DataMember] public string apiBaseUrl;
        [DataMember] public string channel;
        [DataMember] public string manifestUrl;
        [DataMember] public string supportEmail;
        [DataMember] public string newsUrl;

        /// <summary>
        /// File read, access and parse errors are rethrown as InvalidDataException naming the path,
        /// with the original as inner exception. Both URLs must be absolute https. apiBaseUrl must
        /// end in "/" because AccountApi resolves endpoints with new Uri(base, "login.php").
        /// Without the slash, ".../api" would become ".../login.php". channel must be 1–32
        /// characters of a–z, 0–9, '-' or '_'. supportEmail and newsUrl are not checked.
        /// </summary>
        public static LauncherConfig Load(string path)
        {
            LauncherConfig config;
            try { config = Json.Read<LauncherConfig>(File.ReadAllBytes(path)); }
            catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException || caught is InvalidDataException) { throw new InvalidDataException("Başlatıcı ayarları okunamadı: " + path, caught); }
            // The Https checks run first and return false for null, so EndsWith is never reached
            // with a null apiBaseUrl.
            if (config == null || !Https(config.apiBaseUrl) || !Https(config.manifestUrl) || !config.apiBaseUrl.EndsWith("/", StringComparison.Ordinal)
                || string.IsNullOrEmpty(config.channel) || config.channel.Length > 32 || !config.channel.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_'))
                throw new InvalidDataException("Başlatıcı ayarları geçersiz: " + path);
            return config;
        }

        static bool Https(string text) { Uri uri; return Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps; }
    }
}
