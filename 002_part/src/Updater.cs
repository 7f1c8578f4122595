// Installs the release listed in the channel manifest ({version, exe, args, files:[{path,size,sha256}]}) into the install folder, checking size and SHA-256.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;

namespace Talmelix.DorrobexLauncher
{
    public sealed class Updater
    {
        readonly string installRoot;
        readonly Uri manifestUrl;
        readonly Net net;
        /// <summary>
        /// Allows one Update at a time per Updater; a second caller waits, and that wait can be
        /// cancelled.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        public Updater(string installRoot, Uri manifestUrl, Net net)
        {
            this.installRoot = Path.GetFullPath(installRoot);
            this.manifestUrl = manifestUrl;
            this.net = net;
        }

        /// <summary>
        /// Order of work: fetch the manifest (at most 4 MiB), validate it, and hash every listed
        /// local file. Then download only files whose size or hash differ, verify each, and move it
        /// into place. Finally mark the executable runnable on Unix and return the release. Local
        /// files not named in the manifest are left alone.
        /// </summary>
        public InstalledRelease Update(Action<UpdateProgress> progress, CancellationToken ct)
        {
            gate.Wait(ct);
            try
            {
                progress(new UpdateProgress { Message = "Sürüm kontrol ediliyor…" });
                Manifest manifest = Check(Json.Read<Manifest>(net.Get(manifestUrl, 4 * 1024 * 1024, ct)));
                Directory.CreateDirectory(installRoot);
                // Each listed file is checked by size first and hashed only when the size matches.
                List<ManifestFile> missing = manifest.files.Where(file => !Matches(Local(file.path), file, ct)).ToList();
                // Byte totals over the files still to download drive the progress values.
                long total = missing.Sum(file => file.size), done = 0;
                foreach (ManifestFile file in missing)
                {
                    progress(new UpdateProgress { Message = "Güncelleme indiriliyor…", Completed = done, Total = total, Version = manifest.version });
                    // Downloading into "<target>.part" means a failed or partial download never
                    // replaces the installed file.
                    string target = Local(file.path), part = target + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    long fileDone = 0, lastReport = 0;
                    using (SHA256 sha = SHA256.Create())
                    try
                    {
                        using (FileStream output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                            net.Download(new Uri(manifestUrl, "files/" + string.Join("/", file.path.Split('/').Select(Uri.EscapeDataString))), file.size, (buffer, count) =>
                            {
                                output.Write(buffer, 0, count);
                                sha.TransformBlock(buffer, 0, count, null, 0);
                                fileDone += count;
                                // Progress is reported once per 256 KiB received rather than per
                                // chunk.
                                if (fileDone - lastReport >= 256 * 1024) { lastReport = fileDone; progress(new UpdateProgress { Message = "Güncelleme indiriliyor…", Completed = done + fileDone, Total = total, Version = manifest.version }); }
                            }, ct);
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Both the byte count and the SHA-256 must equal the manifest's. Hex gives
                        // lowercase, so the manifest hash is lowercased for the comparison.
                        if (fileDone != file.size || Hex(sha.Hash) != file.sha256.ToLowerInvariant())
                            throw new InvalidDataException("İndirilen dosya doğrulanamadı: " + file.path + ". Güncelleme durduruldu.");
                    }
                    catch { File.Delete(part); throw; }
                    // File.Move here does not overwrite, so an old target is deleted first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                    done += file.size;
                }
                string exe = Local(manifest.exe);
                // A '/' directory separator is used as the Unix test; chmod u+x makes the game
                // executable there.
                if (Path.DirectorySeparatorChar == '/') using (Process chmod = Process.Start(new ProcessStartInfo("chmod", "u+x \"" + exe + "\"") { UseShellExecute = false })) chmod.WaitForExit();
                // With nothing to download, 1 of 1 makes Percent report 100. Math.Max keeps Total
                // positive even when all missing files were empty.
                progress(missing.Count == 0
                    ? new UpdateProgress { Message = "Oyun güncel", Completed = 1, Total = 1, Version = manifest.version }
                    : new UpdateProgress { Message = "Güncelleme tamamlandı", Completed = total, Total = Math.Max(total, 1), Version = manifest.version });
                return new InstalledRelease { Folder = installRoot, ExePath = exe, Arguments = manifest.args ?? string.Empty, Version = manifest.version };
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Requirements: a version, at least one file, and an exe that is a valid path listed among
        /// the files. Every file needs a valid path, a size of 0 or more, and a 64-character hex
        /// SHA-256. Paths must be unique ignoring case, so "Game.exe" and "game.exe" together are
        /// rejected. Null entries are caught by the second test before the third dereferences them.
        /// </summary>
        Manifest Check(Manifest manifest)
        {
            if (manifest == null || string.IsNullOrEmpty(manifest.version) || manifest.files == null || manifest.files.Length == 0 || !SafePath(manifest.exe) || !manifest.files.Any(file => file != null && file.path == manifest.exe)
                || manifest.files.Any(file => file == null || !SafePath(file.path) || file.size < 0 || file.sha256 == null || file.sha256.Length != 64 || !file.sha256.All(Uri.IsHexDigit))
                || manifest.files.Select(file => file.path.ToLowerInvariant()).Distinct().Count() != manifest.files.Length)
                throw new InvalidDataException("Güncelleme listesi geçersiz.");
            return manifest;
        }

        /// <summary>
        /// A relative path of '/'-separated segments, at most 260 characters, with no empty, "." or
        /// ".." segment, colon, backslash or invalid file-name character. For example, "/x" (empty
        /// first segment), "../x" and "C:/x" all fail. Local therefore always resolves inside
        /// installRoot.
        /// </summary>
        static bool SafePath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Length <= 260 && path.Split('/').All(part => part.Length > 0 && part != "." && part != ".." && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && part.IndexOf(':') < 0 && part.IndexOf('\\') < 0);
        }

        string Local(string path) { return Path.Combine(installRoot, path.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Cancellation is checked once per file before the hash is computed.
        /// </summary>
        static bool Matches(string path, ManifestFile file, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(path) || new FileInfo(path).Length != file.size) return false;
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(path)) return Hex(sha.ComputeHash(input)) == file.sha256.ToLowerInvariant();
        }

        static string Hex(byte[] hash) { return string.Concat(hash.Select(b => b.ToString("x2"))); }

        [DataContract]
        sealed class Manifest
        {
            [DataMember] public string version;
            [DataMember] public string exe;
            [DataMember] public string args;
            [DataMember] public ManifestFile[] files;
        }

        [DataContract]
        sealed class ManifestFile
        {
            [DataMember] public string path;
            [DataMember] public long size;
            [DataMember] public string sha256;
        }
    }

    public sealed class UpdateProgress
    {
        public string Message;
        public long Completed;
        public long Total;
        public string Version;
        /// <summary>
        /// Clamped to 0–100 and 0 when Total is not positive; for example, Completed 3 and Total 8
        /// gives 300 / 8 = 37.
        /// </summary>
        public int Percent { get { return Total <= 0 ? 0 : (int)Math.Max(0, Math.Min(100, Completed * 100 / Total)); } }
    }

    /// <summary>
    /// What StartGame needs: the folder is the working directory, ExePath is launched, and
    /// Arguments is prefixed to the pipe arguments.
    /// </summary>
    public sealed class InstalledRelease
    {
        public string Folder;
        public string ExePath;
        public string Arguments;
        public string Version;
    }
}
