/*
 * Supplies the build identity text shown in menus. Once per run, before the first scene loads, it
 * writes a JSON record to persistent data holding the release string, build GUID, debug flag,
 * executable and data paths, and UTC start time.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Bradaza.Core
{
    public static class BradazaBuildIdentityR76229 {
        public const string Release = "R76.20.37";
        public static string Configuration => UnityEngine.Debug.isDebugBuild ? "DEVELOPMENT" : "RELEASE";
        /// <summary>
        /// Shortens the build GUID to its first 8 characters; a null GUID gives an empty string.
        /// </summary>
        public static string ShortGuid { get { var guid = Application.buildGUID ?? string.Empty; return guid.Length <= 8 ? guid : guid.Substring(0, 8); } }
        public static string MenuLabel => $"SÜRÜM {Release} · {Configuration} · {ShortGuid}";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RecordRuntimeIdentity() {
            // Any exception while reading the executable path is logged as a warning, and an empty
            // path is recorded instead.
            var exe = string.Empty; try { using (var process = Process.GetCurrentProcess()) exe = process.MainModule != null ? process.MainModule.FileName : string.Empty; } catch (Exception exception) { UnityEngine.Debug.LogWarning("[BRADAZA R76.20.37 BUILD] Exe yolu okunamadı: " + exception.Message); }
            var record = new RuntimeBuildRecord { release = Release, applicationVersion = Application.version, buildGuid = Application.buildGUID, development = UnityEngine.Debug.isDebugBuild, executablePath = exe, dataPath = Application.dataPath, startedUtc = DateTime.UtcNow.ToString("O") };
            try {
                var path = Path.Combine(Application.persistentDataPath, "BradazaBuildIdentity.json");
                // Overwrites the same file on each launch. A write error is logged as a warning
                // and doesn't stop startup.
                File.WriteAllText(path, JsonUtility.ToJson(record, true));
                UnityEngine.Debug.Log("[BRADAZA R76.20.37 BUILD] " + MenuLabel + "; exe=" + exe + "; identity=" + path);
            } catch (Exception exception) { UnityEngine.Debug.LogWarning("[BRADAZA R76.20.37 BUILD] Kimlik dosyası yazılamadı: " + exception.Message); }
        }
        /// <summary>
        /// Public fields let JsonUtility serialise the record. The "O" format gives a round-trip
        /// ISO 8601 UTC timestamp.
        /// </summary>
        [Serializable] private sealed class RuntimeBuildRecord { public string release, applicationVersion, buildGuid; public bool development; public string executablePath, dataPath, startedUtc; }
    }
}
