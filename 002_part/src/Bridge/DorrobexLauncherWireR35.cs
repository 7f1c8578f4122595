// Named-pipe wire between DorrobexOnlineLauncher and the game's BradazaLauncherBridgeR35.
// One file, compiled into the launcher (net48) and linked into the game (net10.0).
// A message is a 4-byte little-endian length followed by that many UTF-8 bytes (byte-mode pipes: message mode does not exist on Unix).
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dorrobex.LauncherBridge
{
    public static class DorrobexLauncherWireR35
    {
        public const string RuntimeMarker = "DorrobexOnlineLauncher.runtime";
        public const int MaxMessage = 64 * 1024;
        const string Prefix = "DorrobexOnline.R35.";
        static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        public static string Argument(string[] args, string key)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == key) return i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] != null && args[i].StartsWith(key + "=", StringComparison.Ordinal)) return args[i].Substring(key.Length + 1);
            }
            return null;
        }

        public static bool ValidName(string name)
        {
            if (name == null || name.Length != Prefix.Length + 32 || !name.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            for (int i = Prefix.Length; i < name.Length; i++) if (!((name[i] >= '0' && name[i] <= '9') || (name[i] >= 'a' && name[i] <= 'f'))) return false;
            return true;
        }

        public static string NewName()
        {
            byte[] random = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            StringBuilder name = new StringBuilder(Prefix);
            foreach (byte b in random) name.Append(b.ToString("x2"));
            return name.ToString();
        }

        public static NamedPipeClientStream Client(string name)
        {
            if (!ValidName(name)) throw new ArgumentException("Geçersiz başlatıcı bağlantı adı.", nameof(name));
            return new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public static NamedPipeServerStream Server(string name)
        {
            if (!ValidName(name)) throw new ArgumentException("Geçersiz başlatıcı bağlantı adı.", nameof(name));
#if NETFRAMEWORK
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
#else
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
#endif
        }

        public static void Write(PipeStream pipe, string text, CancellationToken ct)
        {
            byte[] body = Strict.GetBytes(text ?? string.Empty);
            if (body.Length > MaxMessage) throw new IOException("Başlatıcı mesajı çok uzun.");
            byte[] frame = new byte[4 + body.Length];
            frame[0] = (byte)body.Length; frame[1] = (byte)(body.Length >> 8); frame[2] = (byte)(body.Length >> 16); frame[3] = (byte)(body.Length >> 24);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            Wait(pipe.WriteAsync(frame, 0, frame.Length, ct), ct);
            pipe.Flush();
        }

        public static string Read(PipeStream pipe, CancellationToken ct)
        {
            byte[] head = Fill(pipe, 4, ct);
            int length = head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24;
            if (length < 0 || length > MaxMessage) throw new InvalidDataException("Başlatıcı mesajı geçersiz.");
            return Utf8(Fill(pipe, length, ct));
        }

        static byte[] Fill(PipeStream pipe, int count, CancellationToken ct)
        {
            byte[] buffer = new byte[count];
            for (int at = 0; at < count;)
            {
                int read = Wait(pipe.ReadAsync(buffer, at, count - at, ct), ct);
                if (read <= 0) throw new EndOfStreamException("Başlatıcı bağlantısı kapandı.");
                at += read;
            }
            return buffer;
        }

        public static T Wait<T>(Task<T> task, CancellationToken ct)
        {
            try { task.Wait(ct); } catch (AggregateException) { }
            return task.GetAwaiter().GetResult();
        }

        public static void Wait(Task task, CancellationToken ct)
        {
            try { task.Wait(ct); } catch (AggregateException) { }
            task.GetAwaiter().GetResult();
        }

        public static string Utf8(byte[] bytes)
        {
            try { return Strict.GetString(bytes); }
            catch (DecoderFallbackException) { throw new InvalidDataException("Başlatıcı mesajı UTF-8 değil."); }
        }
    }
}
