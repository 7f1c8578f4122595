/*
 * Builds test room servers and a raw protocol peer for the online tests. OnlineRoom.Start creates
 * a loopback server with two heroes, a bounded world with eight spawns and a ticket check that
 * accepts tickets made by Ticket. Hello assembles the join message. WirePeer sends that message
 * and keeps reading frames on a background thread into a queue. Next takes frames off that queue
 * and tracks the latest Welcome, Lobby and Reject.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Bradaza.Online.R76226;

namespace Bradaza.Tests.Online
{
    // A room server on 127.0.0.1 whose ticket check knows tickets of the form "ticket-<account>-..." (32+ chars).
    static class OnlineRoom
    {
        /// <summary>
        /// Sent in every Hello; a Hello with another value is refused.
        /// </summary>
        public const int Protocol = 762026;

        /// <summary>
        /// Port 0 lets the system choose a free port, read back through server.Port. The start is
        /// deferred so heroes and world are set before Start.
        /// </summary>
        public static OnlineServerR76226 Start(float spawnGap = 44f)
        {
            var server = new OnlineServerR76226(IPAddress.Loopback, 0, Verify, null, deferStart: true);
            server.SetHeroRule(new OnlineHeroRuleR76226 { HeroId = "hero_a", HeroName = "A", PortraitKey = "a" });
            server.SetHeroRule(new OnlineHeroRuleR76226 { HeroId = "hero_b", HeroName = "B", PortraitKey = "b" });
            // Room bounds run from -100 to 100 in x and z and from -10 to 10 in y.
            var world = new OnlineWorldR76226 { SceneId = "test", MinX = -100, MaxX = 100, MinY = -10, MaxY = 10, MinZ = -100, MaxZ = 100, Spawns = new OnlineSpawnR76226[8] };
            // Spawns 0 to 3 sit at x = -gap/2 and 4 to 7 at +gap/2, with z of 0, 10, 20 and 30;
            // the default 44 gives x = -22 and 22.
            for (int i = 0; i < 8; i++) world.Spawns[i] = new OnlineSpawnR76226 { X = i < 4 ? -spawnGap / 2 : spawnGap / 2, Z = (i % 4) * 10f };
            server.ConfigureWorld(world);
            server.Start();
            return server;
        }

        /// <summary>
        /// For account "p0" this is "ticket-p0-" padded with 'x' to 40 characters.
        /// </summary>
        public static string Ticket(string account) { return ("ticket-" + account + "-").PadRight(40, 'x'); }

        /// <summary>
        /// Null or a missing "ticket-" prefix yields null, which the server treats as a bad ticket.
        /// Otherwise the claims name the account and expire 600 s from now.
        /// </summary>
        static OnlineTicketClaimsR76226 Verify(string ticket)
        {
            if (ticket == null || !ticket.StartsWith("ticket-")) return null;
            // The account runs from index 7 to the next dash: in "ticket-p0-xxx" that dash is at
            // 9, giving "p0".
            string account = ticket.Substring(7, ticket.IndexOf('-', 7) - 7);
            return new OnlineTicketClaimsR76226 { AccountId = account, Username = account, ExpiresUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600 };
        }

        /// <summary>
        /// Joins by empty code unless given one, picks hero_a by default, and sends an empty resume
        /// token.
        /// </summary>
        public static OnlineHelloR76226 Hello(string account, bool create, string code = "", string hero = "hero_a")
        {
            return new OnlineHelloR76226 { Protocol = Protocol, CreateRoom = create, RoomCode = code, Ticket = Ticket(account), HeroId = hero, ResumeToken = string.Empty };
        }
    }

    // A bare wire peer: sends frames, collects what the server sends, pings so the server's 10 s receive time-out never trips.
    sealed class WirePeer : IDisposable
    {
        readonly TcpClient tcp;
        readonly Stream stream;
        /// <summary>
        /// Filled by the reader thread and emptied by Next; each item carries the frame's kind byte
        /// and the whole frame.
        /// </summary>
        readonly BlockingCollection<Tuple<OnlineKindR76226, byte[]>> frames = new BlockingCollection<Tuple<OnlineKindR76226, byte[]>>();
        readonly Timer ping;
        /// <summary>
        /// Raised atomically, so commands are numbered 1, 2, 3 and so on.
        /// </summary>
        int sequence;
        /// <summary>
        /// Welcome, Lobby and Reject are updated by Next as frames are taken, not by the reader
        /// thread.
        /// </summary>
        public OnlineWelcomeR76226 Welcome;
        public OnlineLobbyR76226 Lobby;
        public string Reject;

        /// <summary>
        /// Connects with Nagle's delay off, sends the Hello first, then starts the reader thread
        /// and a ping every 3 s after a first 3 s wait.
        /// </summary>
        public WirePeer(int port, OnlineHelloR76226 hello)
        {
            tcp = new TcpClient("127.0.0.1", port) { NoDelay = true };
            stream = tcp.GetStream();
            Send(OnlineWireR76226.Hello(hello));
            // The first byte of each frame is its kind. When a read fails, for example once the
            // socket closes, the queue is marked complete, so a waiting TryTake returns false
            // instead of waiting out its timeout.
            new Thread(() => { try { while (true) { byte[] frame = OnlineWireR76226.Read(stream); frames.Add(Tuple.Create((OnlineKindR76226)frame[0], frame)); } } catch { frames.CompleteAdding(); } }) { IsBackground = true }.Start();
            // The ping carries one long of 0; send errors are swallowed so a closed socket can't
            // break the timer callback.
            ping = new Timer(_ => { try { Send(OnlineWireR76226.Pack(OnlineKindR76226.Ping, w => w.Write(0L))); } catch { } }, null, 3000, 3000);
        }

        /// <summary>
        /// Locking the stream keeps the test thread's writes and the ping timer's writes from
        /// interleaving within a frame.
        /// </summary>
        void Send(byte[] bytes) { lock (stream) OnlineWireR76226.Write(stream, bytes); }

        public int Command(OnlineCommandR76226 command)
        {
            // The sequence is stamped before sending and returned, so the caller can match the
            // server's Result.
            command.Sequence = Interlocked.Increment(ref sequence);
            Send(OnlineWireR76226.Command(command));
            return command.Sequence;
        }

        // Reads frames until one of the wanted kind passes the test; keeps the newest Welcome/Lobby/Reject.
        public T Next<T>(OnlineKindR76226 kind, Func<BinaryReader, T> read, Func<T, bool> test = null, int seconds = 10) where T : class
        {
            // One deadline covers the whole call, so frames skipped on the way count against it.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Tuple<OnlineKindR76226, byte[]> frame;
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                // The last refusal text is put in the timeout message to show why the wanted frame
                // never came.
                if (left <= 0 || !frames.TryTake(out frame, left)) throw new TimeoutException("No " + kind + " frame; last reject: " + Reject);
                OnlineKindR76226 got;
                using (BinaryReader reader = OnlineWireR76226.Open(frame.Item2, out got))
                {
                    // Tracked state is updated for every frame, even one of an unwanted kind, so
                    // Welcome, Lobby and Reject stay current.
                    if (got == OnlineKindR76226.Reject) Reject = OnlineWireR76226.Text(reader, 1024);
                    else if (got == OnlineKindR76226.Welcome) Welcome = OnlineWireR76226.Welcome(reader);
                    else if (got == OnlineKindR76226.Lobby) Lobby = OnlineWireR76226.Lobby(reader);
                    // A frame of another kind is dropped from the queue; a later Next can't see
                    // it.
                    if (got != kind) continue;
                    // For Reject, Welcome and Lobby the value already parsed above is returned and
                    // read is never called, which is why those callers pass null.
                    T value = got == OnlineKindR76226.Reject ? Reject as T : got == OnlineKindR76226.Welcome ? Welcome as T : got == OnlineKindR76226.Lobby ? Lobby as T : read(reader);
                    // A frame that fails the test is dropped and the loop waits for the next one.
                    if (test == null || test(value)) return value;
                }
            }
        }

        public OnlineLobbyR76226 NextLobby(Func<OnlineLobbyR76226, bool> test, int seconds = 10) { return Next(OnlineKindR76226.Lobby, null, test, seconds); }
        public string NextReject(int seconds = 10) { return Next<string>(OnlineKindR76226.Reject, null, null, seconds); }
        /// <summary>
        /// Skips results until the one for this command's sequence arrives.
        /// </summary>
        public OnlineResultR76226 ResultOf(int sequence) { return Next(OnlineKindR76226.Result, OnlineWireR76226.Result, r => r.Sequence == sequence); }
        public OnlineSnapshotR76226 NextSnapshot(Func<OnlineSnapshotR76226, bool> test, int seconds = 10) { return Next(OnlineKindR76226.Snapshot, OnlineWireR76226.Snapshot, test, seconds); }

        /// <summary>
        /// Closing the socket makes the reader thread's next read fail, which ends that thread.
        /// </summary>
        public void Dispose() { ping.Dispose(); tcp.Close(); }
    }
}
