/*
 * Runs a team match server over TCP, with optional TLS. An accept thread admits connections, and
 * each connection gets a receive thread. That thread checks the hello message through the supplied
 * ticket verifier and joins or creates a room, then starts a send thread. Client commands go into
 * one shared bounded queue. A single world thread runs about 20 ticks per second and drains that
 * queue under stateLock. It advances every room through lobby, loading and playing phases, then
 * pushes lobby and snapshot messages to each room's peers outside the lock. Rooms, hero rules,
 * world bounds and bot heroes share stateLock. A failure on the accept or world thread is stored
 * in Fault and disposes the whole server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Bradaza.Online.R76226
{
    public sealed partial class OnlineServerR76226 : IDisposable
    {
        /// <summary>
        /// Called on a receive thread with the hello ticket. An
        /// OnlineTicketVerificationExceptionR76226 it throws reaches the client with its own
        /// message. Any other exception is replaced by a generic message, and a null result is
        /// refused.
        /// </summary>
        public delegate OnlineTicketClaimsR76226 VerifyTicket(string ticket);

        private readonly TcpListener listener;
        private readonly VerifyTicket verifier;
        private readonly X509Certificate2 certificate;
        /// <summary>
        /// Guards rooms, rules, world and botHeroes. Every Room method runs while this lock is
        /// held, and Monitor re-entry lets Room call Rule and HasHeroRule without deadlocking.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Live connections keyed by ConnectionId. The accept loop stops admitting new sockets once
        /// this holds 64 entries.
        /// </summary>
        private readonly ConcurrentDictionary<int, Peer> peers = new ConcurrentDictionary<int, Peer>();
        /// <summary>
        /// Commands from all receive threads wait here until the world thread applies them.
        /// pendingCount mirrors its size so Queue can enforce the 2048 cap without counting the
        /// queue.
        /// </summary>
        private readonly ConcurrentQueue<Pending> pending = new ConcurrentQueue<Pending>();
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OnlineHeroRuleR76226> rules = new Dictionary<string, OnlineHeroRuleR76226>(StringComparer.Ordinal);
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// An empty array means bots pick from every rule in the catalog (see BotHeroes).
        /// </summary>
        private string[] botHeroes = new string[0];
        private OnlineWorldR76226 world = OnlineWorldR76226.LegacyBounds();
        /// <summary>
        /// closed and started are 0/1 flags switched with Interlocked so Dispose and Start take
        /// effect only once.
        /// </summary>
        private int closed;
        private int started;
        /// <summary>
        /// Incremented before use, so the first ConnectionId is 1. Actor.Connection relies on 0
        /// meaning "no connection".
        /// </summary>
        private int nextConnection;
        private int pendingCount;
        /// <summary>
        /// Volatile so callers on other threads see the message written by a failing accept or
        /// world thread.
        /// </summary>
        private volatile string fault;

        /// <summary>
        /// With deferStart the listener stays idle until Start, which gives time to load rules and
        /// the world first. Those setters also work after Start while no room exists.
        /// </summary>
        public OnlineServerR76226(IPAddress address, int port, VerifyTicket verifier, X509Certificate2 certificate = null, bool deferStart = false)
        {
            this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
            this.certificate = certificate;
            listener = new TcpListener(address, port);
            Port = port;
            if (!deferStart)
                Start();
        }

        /// <summary>
        /// Holds the constructor value until Start replaces it with the bound port. For example,
        /// port 0 becomes the port the OS picked.
        /// </summary>
        public int Port { get; private set; }

        public string Fault
        {
            get { return fault; }
        }

        public bool UsesTls
        {
            get { return certificate != null; }
        }

        /// <summary>
        /// Returns the configured bot list or, if none was set, every catalog hero id in ordinal
        /// order, snapshotted under the lock.
        /// </summary>
        private string[] BotHeroes
        {
            get
            {
                lock (stateLock)
                {
                    return botHeroes.Length != 0 ? botHeroes : rules.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray();
                }
            }
        }

        /// <summary>
        /// Safe to call more than once: the Exchange on started lets only the first call bind the
        /// socket and start the two threads.
        /// </summary>
        public void Start()
        {
            if (Volatile.Read(ref closed) != 0)
                throw new ObjectDisposedException("OnlineServerR76226");
            if (Interlocked.Exchange(ref started, 1) != 0)
                return;
            // Allows a backlog of up to 64 pending connections.
            listener.Start(64);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Both threads are background threads, so they do not keep the process alive. Dispose
            // stops them through listener.Stop and the stop event.
            new Thread(Accept) { IsBackground = true, Name = "BradazaOnline.Accept" }.Start();
            new Thread(Run) { IsBackground = true, Name = "BradazaOnline.World" }.Start();
        }

        /// <summary>
        /// The rule is copied and validated before the lock is taken. An existing rule with the
        /// same HeroId is replaced.
        /// </summary>
        public void SetHeroRule(OnlineHeroRuleR76226 rule)
        {
            OnlineHeroRuleR76226 copy = OnlineCatalogValidationR76226.Copy(rule);
            lock (stateLock)
            {
                // Rooms read rules through Rule on every action and snapshot, so changing the
                // catalog mid-match would change live heroes. The change is refused until no room
                // remains.
                if (rooms.Count != 0)
                    throw new InvalidOperationException("Etkin odalar varken katalog değiştirilemez.");
                rules[copy.HeroId] = copy;
            }
        }

        public void ConfigureWorld(OnlineWorldR76226 value)
        {
            // Validates and copies outside the lock. Room code reads owner.world for spawns and
            // bounds on each use, so replacement is only allowed with no rooms.
            OnlineWorldR76226 copy = value.CopyValidated();
            lock (stateLock)
            {
                if (rooms.Count != 0)
                    throw new InvalidOperationException("Etkin odalar varken harita değiştirilemez.");
                world = copy;
            }
        }

        public void SetBotHeroes(IEnumerable<string> heroIds)
        {
            if (heroIds == null)
                return;
            // Blank ids are dropped, the rest are trimmed and deduplicated ordinally, and at most
            // 64 are kept. For example, " a", "a", "" becomes ["a"].
            string[] ids = heroIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).Take(64).ToArray();
            // Null input, or input with nothing usable, leaves the current bot list unchanged
            // instead of clearing it.
            if (ids.Length == 0)
                return;
            lock (stateLock)
            {
                // Every bot hero must exist in the catalog, because AddBot calls Rule on the
                // chosen id and would throw in the middle of a tick.
                if (rooms.Count != 0 || ids.Any(id => !rules.ContainsKey(id)))
                    throw new InvalidOperationException("Bot kataloğu geçersiz veya odalar etkin.");
                botHeroes = ids;
            }
        }

        /// <summary>
        /// Throws for a missing or empty id. Room code calls this only for heroes already checked
        /// with HasHeroRule.
        /// </summary>
        private OnlineHeroRuleR76226 Rule(string heroId)
        {
            lock (stateLock)
            {
                OnlineHeroRuleR76226 rule;
                if (string.IsNullOrEmpty(heroId) || !rules.TryGetValue(heroId, out rule))
                    throw new InvalidOperationException("Kahraman sunucu kataloğunda yok.");
                return rule;
            }
        }

        private bool HasHeroRule(string heroId)
        {
            lock (stateLock)
            {
                return !string.IsNullOrEmpty(heroId) && rules.ContainsKey(heroId);
            }
        }

        /// <summary>
        /// Blocks in AcceptTcpClient until a client arrives. listener.Stop in Dispose makes that
        /// call throw, which ends the loop.
        /// </summary>
        private void Accept()
        {
            try
            {
                while (Volatile.Read(ref closed) == 0)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Over-capacity clients are closed without any reject message.
                    if (peers.Count >= 64)
                    {
                        client.Close();
                        continue;
                    }
                    // The peer is registered before its thread starts, so its own Dispose can
                    // always remove it from peers.
                    Peer peer = new Peer(this, Interlocked.Increment(ref nextConnection), client);
                    peers.TryAdd(peer.ConnectionId, peer);
                    peer.Start();
                }
            }
            catch (Exception ex)
            {
                // An exception during shutdown is expected from listener.Stop. Only an unexpected
                // one is recorded and tears the server down.
                if (Volatile.Read(ref closed) == 0)
                {
                    fault = "Dinleyici durdu: " + ex.Message;
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Fixed-step loop: it wakes about every millisecond and runs one tick each time 0.05 s of
        /// clock time has been scheduled, giving 20 ticks per second.
        /// </summary>
        private void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double nextTick = 0d;
            try
            {
                // WaitOne returns true once Dispose sets stop, which ends the loop normally.
                while (!stop.WaitOne(1))
                {
                    if (clock.Elapsed.TotalSeconds < nextTick)
                        continue;
                    // The schedule advances by a fixed step instead of from now, so short delays
                    // are caught up with extra ticks.
                    nextTick += 0.05;
                    // If the loop falls more than 0.25 s behind, for example 0.4 s after a stall,
                    // it resyncs to now and skips the backlog instead of running a burst of ticks.
                    if (clock.Elapsed.TotalSeconds - nextTick > 0.25)
                        nextTick = clock.Elapsed.TotalSeconds;

                    // Messages are built under the lock but sent after it is released, so slow
                    // peer queues never hold stateLock.
                    List<Tuple<Room, byte[], byte[]>> outgoing = new List<Tuple<Room, byte[], byte[]>>();
                    lock (stateLock)
                    {
                        // At most 256 commands are applied per tick. Any remainder stays queued
                        // for the next tick.
                        int budget = 256;
                        Pending item;
                        while (budget-- > 0 && pending.TryDequeue(out item))
                        {
                            // The counter is decremented for every dequeued item, including
                            // skipped ones, to keep pendingCount equal to the queue length.
                            Interlocked.Decrement(ref pendingCount);
                            // The peer may have closed or been kicked since it queued the command.
                            // Such commands are dropped without a reply.
                            if (!item.Peer.Ready || item.Peer.Room == null)
                                continue;
                            OnlineResultR76226 result = item.Peer.Room.Apply(item.Peer, item.Command);
                            // Accepted pose updates get no reply, because their effect shows up in
                            // the next snapshot. Rejected poses and all other commands get a
                            // result message.
                            if (item.Command.Action == OnlineActionR76226.Pose && result.Accepted)
                                continue;
                            item.Peer.Control(OnlineWireR76226.Result(result));
                        }

                        // Keys are copied to an array first, because a Dictionary cannot be
                        // modified while it is being enumerated.
                        foreach (string code in rooms.Where(pair => pair.Value.Expired).Select(pair => pair.Key).ToArray())
                            rooms.Remove(code);

                        foreach (Room room in rooms.Values)
                        {
                            room.Advance();
                            byte[] lobby = null;
                            byte[] snapshot = null;
                            // ConsumeDirty comes first, so the dirty flag is cleared on every
                            // tick. The lobby message goes out on any change and at least every 10
                            // ticks (0.5 s).
                            if (room.ConsumeDirty() || room.Tick % 10 == 0)
                                lobby = OnlineWireR76226.Lobby(room.Lobby());
                            // Snapshots go out every second tick, about 10 per second, and only
                            // while playing.
                            if (room.Phase == OnlinePhaseR76226.Playing && room.Tick % 2 == 0)
                                snapshot = OnlineWireR76226.Snapshot(room.Snapshot());
                            if (lobby != null || snapshot != null)
                                outgoing.Add(Tuple.Create(room, lobby, snapshot));
                        }
                    }

                    // Every ready peer whose Room is this room gets the update. Control messages
                    // are queued in order, while state replaces any unsent snapshot.
                    foreach (Tuple<Room, byte[], byte[]> update in outgoing)
                    {
                        foreach (Peer peer in peers.Values)
                        {
                            // Lobby bytes are queued with peer.Control, the snapshot with
                            // peer.State.
                            if (!peer.Ready || peer.Room != update.Item1)
                                continue;
                            if (update.Item2 != null)
                                peer.Control(update.Item2);
                            if (update.Item3 != null)
                                peer.State(update.Item3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the tick ends the world loop for good, so the server records
                // the reason and shuts down.
                fault = "Dünya döngüsü durdu: " + ex.Message;
                Dispose();
            }
        }

        /// <summary>
        /// Runs on a peer's receive thread after ticket checks. The lock serializes it with the
        /// world tick. It returns after queuing the welcome and first lobby message.
        /// </summary>
        private Room Enter(Peer peer, OnlineHelloR76226 hello, OnlineTicketClaimsR76226 claims)
        {
            lock (stateLock)
            {
                if (rules.Count == 0)
                    throw new InvalidOperationException("Sunucunun kahraman kataloğu hazır değil.");
                string code = CleanCode(hello.RoomCode);
                // An account already connected in any room is refused. The one exception is a
                // resume into that same room, which Join then handles by taking the seat over from
                // the old connection.
                if (rooms.Values.Any(r => r.HasConnectedAccount(claims.AccountId) && (hello.CreateRoom || string.IsNullOrEmpty(hello.ResumeToken) || !string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidOperationException("Bu hesap zaten bir odaya bağlı.");
                if (hello.CreateRoom)
                {
                    // Create and resume cannot be combined: a resume token only refers to a seat
                    // in an existing room.
                    if (!string.IsNullOrEmpty(hello.ResumeToken))
                        throw new InvalidOperationException("Yeniden bağlantıda yeni oda kurulamaz.");
                    if (!HasHeroRule(hello.HeroId))
                        throw new InvalidOperationException("Kahraman güncel sunucu kataloğunda yok.");
                    if (rooms.Count >= 32)
                        throw new InvalidOperationException("Sunucu oda kapasitesi dolu.");
                    // An empty cleaned code means the server picks one. It retries random
                    // 6-character codes until an unused one is found.
                    if (string.IsNullOrEmpty(code))
                    {
                        do
                        {
                            code = Token(6).ToUpperInvariant();
                        }
                        while (rooms.ContainsKey(code));
                    }
                    // A client-chosen code that already exists is refused instead of joining that
                    // room.
                    if (rooms.ContainsKey(code))
                        throw new InvalidOperationException("Oda kodu kullanımda.");
                    rooms.Add(code, new Room(this, code));
                }

                Room room;
                if (string.IsNullOrEmpty(code) || !rooms.TryGetValue(code, out room))
                    throw new InvalidOperationException("Oda bulunamadı.");
                // Join can throw, for example on a full room. A newly created room is then left
                // empty, and Expired removes it after 1800 ticks.
                OnlineWelcomeR76226 welcome = room.Join(peer, claims, hello);
                peer.Control(OnlineWireR76226.Welcome(welcome));
                peer.Control(OnlineWireR76226.Lobby(room.Lobby()));
                return room;
            }
        }

        /// <summary>
        /// Id 0 means "no connection" (bots, disconnected seats) and is ignored. An unknown id is
        /// also a no-op.
        /// </summary>
        private void Kick(int connectionId, string reason)
        {
            Peer peer;
            if (connectionId != 0 && peers.TryGetValue(connectionId, out peer))
                peer.CloseWithReason(reason);
        }

        /// <summary>
        /// The counter is reserved before checking, so concurrent callers can never push it past
        /// 2048. The reservation is rolled back on refusal.
        /// </summary>
        private bool Queue(Peer peer, OnlineCommandR76226 command)
        {
            if (Interlocked.Increment(ref pendingCount) > 2048)
            {
                Interlocked.Decrement(ref pendingCount);
                return false;
            }
            pending.Enqueue(new Pending { Peer = peer, Command = command });
            return true;
        }

        /// <summary>
        /// Called from Peer.Dispose. The peer is removed from peers first, so it stops getting
        /// broadcasts, then its seat is released under the lock.
        /// </summary>
        private void Remove(Peer peer)
        {
            Peer removed;
            peers.TryRemove(peer.ConnectionId, out removed);
            lock (stateLock)
            {
                Room room = peer.Room;
                if (room != null)
                    room.Disconnect(peer);
            }
        }

        /// <summary>
        /// Only the first call does anything. Setting stop ends Run, and stopping the listener ends
        /// Accept.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0)
                return;
            stop.Set();
            try
            {
                listener.Stop();
            }
            catch
            {
            }
            // Each peer's Dispose closes its socket and calls Remove, so rooms see every seat
            // disconnect.
            foreach (Peer peer in peers.Values)
                peer.Dispose();
        }

        /// <summary>
        /// Chooses the reject text for a failing connection. Ticket verification messages pass
        /// unchanged, operation and data errors are cut to 512 characters, and any other exception
        /// gets a fixed generic message.
        /// </summary>
        private static string PublicFailure(Exception exception)
        {
            if (exception is OnlineTicketVerificationExceptionR76226)
                return exception.Message;
            if (exception is InvalidOperationException || exception is InvalidDataException)
                return Safe(exception.Message);
            return "Bağlantı güvenli biçimde kurulamadı veya kesildi.";
        }

        /// <summary>
        /// Removes control characters and angle brackets, keeps at most 48 characters, then trims.
        /// </summary>
        private static string CleanUsername(string value)
        {
            return new string((value ?? string.Empty).Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(48).ToArray()).Trim();
        }

        /// <summary>
        /// Cleaned to at most 12 characters, then spaces are removed and the rest upper-cased. For
        /// example, " ab c-1" becomes "ABC-1".
        /// </summary>
        private static string CleanCode(string value)
        {
            return Clean(value, 12).Replace(" ", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Keeps only letters, digits, space, underscore and hyphen. The cap applies before
        /// trimming, so the result can be shorter than maximum.
        /// </summary>
        private static string Clean(string value, int maximum)
        {
            return new string((value ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-').Take(maximum).ToArray()).Trim();
        }

        /// <summary>
        /// Draws random bytes from a cryptographic generator and maps each through a 32-symbol
        /// alphabet. The mask of 31 uses the low five bits, so every symbol is equally likely.
        /// </summary>
        private static string Token(int length)
        {
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            char[] chars = new char[length];
            for (int i = 0; i < length; i++)
                chars[i] = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[bytes[i] & 31];
            return new string(chars);
        }

        private static float Distance3(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx;
            float dy = ay - by;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Distance on the horizontal X/Z plane only. Bots use it for chasing, while attacks and
        /// movement checks use Distance3.
        /// </summary>
        private static float Distance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Maps any finite yaw into [0, 360). For example, -90 gives -90 % 360 = -90, then 270, and
        /// 725 gives 5.
        /// </summary>
        private static float NormalizeYaw(float yaw)
        {
            yaw %= 360f;
            return yaw < 0f ? yaw + 360f : yaw;
        }

        /// <summary>
        /// Blank text becomes a fixed rejection message. Longer text is cut to its first 512
        /// characters.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Bağlantı reddedildi.";
            return value.Length <= 512 ? value : value.Substring(0, 512);
        }

        private sealed class Pending
        {
            public Peer Peer;
            public OnlineCommandR76226 Command;
        }

        /// <summary>
        /// One seat in a room, human or bot. Tick-valued fields hold absolute room ticks, and 0
        /// means "no deadline" for ResumeUntil, LoadDeadline and Connection.
        /// </summary>
        private sealed class Actor
        {
            public int Id;
            public int Team;
            public int Slot;
            /// <summary>
            /// ConnectionId of the peer in this seat, or 0 when disconnected or a bot.
            /// </summary>
            public int Connection;
            /// <summary>
            /// Highest command sequence seen on the current connection. Join resets it to 0 so a
            /// new connection can start its numbering again.
            /// </summary>
            public int Sequence;
            public int Hp;
            public int Kills;
            public int Deaths;
            /// <summary>
            /// Tick at which a dead actor respawns, set to the death tick plus 160 (8 s).
            /// </summary>
            public int RespawnAt;
            /// <summary>
            /// Last tick a disconnected human can resume. It is set to disconnect tick plus 600 (30
            /// s) and reset to 0 on rejoin.
            /// </summary>
            public int ResumeUntil;
            public string AccountId;
            public string Username;
            public string HeroId;
            public string ResumeToken;
            public bool Ready;
            public bool Loaded;
            public bool Bot;
            public float X;
            public float Y;
            public float Z;
            public float Yaw;
            /// <summary>
            /// LastPoseTick and MoveCredit together limit how far each Pose may move (see Apply).
            /// </summary>
            public int LastPoseTick;
            /// <summary>
            /// Tick by which a reconnecting player in a running match must report Loaded, or the
            /// seat turns into a bot.
            /// </summary>
            public int LoadDeadline;
            public float MoveCredit;
            public int Gold = 300;
            /// <summary>
            /// Per-slot tick when the action becomes usable again. Indexes 0–4 are ability slots
            /// and index 5 is the basic attack.
            /// </summary>
            public readonly int[] ReadyAt = new int[6];

            public bool Connected
            {
                get { return Connection != 0; }
            }

            public bool Alive
            {
                get { return Hp > 0; }
            }
        }

        /// <summary>
        /// All members run under the owner's stateLock. Phase moves from Lobby to Loading to
        /// Playing and never back.
        /// </summary>
        private sealed class Room
        {
            private readonly OnlineServerR76226 owner;
            private readonly List<Actor> actors = new List<Actor>();
            private readonly Queue<OnlineEventR76226> events = new Queue<OnlineEventR76226>();
            private int nextEventId;
            /// <summary>
            /// 0 means no lobby countdown is running. Otherwise it holds the tick at which loading
            /// starts.
            /// </summary>
            private int countdownAt;
            private int loadingAt;
            /// <summary>
            /// Last tick on which any actor had a live connection. Expired measures idle time from
            /// it.
            /// </summary>
            private int lastHumanTick;
            private int nextPlayerId = 1;
            /// <summary>
            /// Starts true so the first tick broadcasts the lobby.
            /// </summary>
            private bool dirty = true;

            public readonly string Code;
            public readonly string MatchId = Guid.NewGuid().ToString("N");
            public OnlinePhaseR76226 Phase;
            public int Tick;
            public int BlueScore;
            public int RedScore;

            public Room(OnlineServerR76226 owner, string code)
            {
                this.owner = owner;
                Code = code;
            }

            /// <summary>
            /// True once no seat has a live connection and more than 1800 ticks (90 s at 20 Hz)
            /// have passed since one did. Bots do not keep a room alive.
            /// </summary>
            public bool Expired
            {
                get { return !actors.Any(item => item.Connected) && Tick - lastHumanTick > 1800; }
            }

            /// <summary>
            /// Only connected humans count here, so a disconnected seat awaiting resume does not
            /// block the account elsewhere.
            /// </summary>
            public bool HasConnectedAccount(string account)
            {
                return actors.Any(a => !a.Bot && a.Connected && a.AccountId == account);
            }

            /// <summary>
            /// Either resumes the seat matching the resume token or seats a new human. It then
            /// binds the seat to this peer.
            /// </summary>
            public OnlineWelcomeR76226 Join(Peer peer, OnlineTicketClaimsR76226 claims, OnlineHelloR76226 hello)
            {
                // After play starts, only reconnection to an existing seat is allowed.
                if (Phase >= OnlinePhaseR76226.Playing && string.IsNullOrEmpty(hello.ResumeToken))
                    throw new InvalidOperationException("Maç başladı; yalnız yeniden bağlanma kabul edilir.");

                Actor actor = null;
                // A resume needs the same token and account, plus either a still-connected seat
                // (takeover) or a disconnect window that has not expired.
                if (!string.IsNullOrEmpty(hello.ResumeToken))
                    actor = actors.FirstOrDefault(item => !item.Bot && item.ResumeToken == hello.ResumeToken && item.AccountId == claims.AccountId && (item.Connected || Tick < item.ResumeUntil));
                if (!string.IsNullOrEmpty(hello.ResumeToken) && actor == null)
                    throw new InvalidOperationException("Yeniden bağlanma koltuğu bulunamadı veya süresi doldu. Odaya yeniden katılın.");

                if (actor == null)
                {
                    // New seats are allowed only in the lobby, with at most 8 humans counting
                    // disconnected ones still holding a seat.
                    if (actors.Count(item => !item.Bot) >= 8 || Phase != OnlinePhaseR76226.Lobby)
                        throw new InvalidOperationException("Oda dolu veya maç yükleniyor.");
                    // A disconnected seat of this account still blocks a fresh join, so the client
                    // has to use its resume token instead.
                    if (actors.Any(item => !item.Bot && item.AccountId == claims.AccountId))
                        throw new InvalidOperationException("Bu hesap odada zaten bağlı.");
                    if (!owner.HasHeroRule(hello.HeroId))
                        throw new InvalidOperationException("Seçilen kahraman çevrimiçi katalogda bulunamadı.");
                    int blue = actors.Count(item => item.Team == 0);
                    int red = actors.Count(item => item.Team == 1);
                    // New players go to the smaller team, blue on ties. For example, 2 blue and 2
                    // red gives blue, and 3 blue and 2 red gives red.
                    int team = blue <= red ? 0 : 1;
                    // Lowest slot 0–3 not yet used on that team. The seat's spawn point is the
                    // world spawn at team*4+slot.
                    int slot = Enumerable.Range(0, 4).FirstOrDefault(index => actors.All(item => item.Team != team || item.Slot != index));
                    actor = new Actor
                    {
                        Id = nextPlayerId++,
                        Team = team,
                        Slot = slot,
                        AccountId = claims.AccountId,
                        Username = CleanUsername(claims.Username),
                        HeroId = hello.HeroId,
                        ResumeToken = Token(32)
                    };
                    // The hero is validated before this step, so Rule does not throw here.
                    actor.Hp = owner.Rule(actor.HeroId).MaxHealth;
                    Spawn(actor);
                    actors.Add(actor);
                }

                // On takeover the old connection is kicked. Its later Disconnect finds no seat,
                // because Connection is switched to the new peer below.
                if (actor.Connected)
                    owner.Kick(actor.Connection, "Oturum yeni bağlantıya devredildi.");
                // Lobby readiness always has to be confirmed again after any (re)join.
                if (Phase == OnlinePhaseR76226.Lobby)
                    actor.Ready = false;
                actor.Username = CleanUsername(claims.Username);
                actor.Connection = peer.ConnectionId;
                actor.ResumeUntil = 0;
                actor.Sequence = 0;
                // A reconnect mid-match gets 900 ticks (45 s) to load. The deadline is not pushed
                // back when a still-unloaded player reconnects again.
                if (Phase == OnlinePhaseR76226.Playing && (actor.Loaded || actor.LoadDeadline == 0))
                    actor.LoadDeadline = Tick + 900;
                // Outside the lobby the client must send Loaded again before its commands are
                // accepted.
                if (Phase != OnlinePhaseR76226.Lobby)
                    actor.Loaded = false;
                // Rejoining clears Ready in the lobby, which can drop the ready count below 4 and
                // cancel the countdown at once.
                InvalidateCountdownIfBelowMinimum();
                lastHumanTick = Tick;
                peer.Room = this;
                peer.PlayerId = actor.Id;
                dirty = true;
                return new OnlineWelcomeR76226 { PlayerId = actor.Id, RoomCode = Code, MatchId = MatchId, ResumeToken = actor.ResumeToken };
            }

            /// <summary>
            /// Keeps the seat but frees its connection. The player can resume for 600 ticks (30 s),
            /// after which Advance removes the seat in the lobby or hands it to a bot in play.
            /// </summary>
            public void Disconnect(Peer peer)
            {
                Actor actor = FindConnection(peer.ConnectionId);
                if (actor == null)
                    return;
                actor.Connection = 0;
                actor.ResumeUntil = Tick + 600;
                if (Phase == OnlinePhaseR76226.Lobby)
                    actor.Ready = false;
                InvalidateCountdownIfBelowMinimum();
                dirty = true;
            }

            /// <summary>
            /// Cancels the countdown as soon as fewer than 4 connected humans are ready, instead of
            /// waiting for the next Advance.
            /// </summary>
            private void InvalidateCountdownIfBelowMinimum()
            {
                if (Phase == OnlinePhaseR76226.Lobby && countdownAt != 0 && actors.Count(a => !a.Bot && a.Connected && a.Ready) < 4)
                {
                    countdownAt = 0;
                    dirty = true;
                }
            }

            /// <summary>
            /// Hands a human seat to the server. Clearing AccountId and ResumeToken makes any later
            /// resume attempt for this seat fail.
            /// </summary>
            private void ConvertToBot(Actor actor, string reason)
            {
                owner.Kick(actor.Connection, reason);
                actor.Connection = 0;
                actor.Bot = true;
                actor.Ready = true;
                actor.Loaded = true;
                actor.AccountId = null;
                actor.ResumeToken = string.Empty;
                actor.ResumeUntil = 0;
                actor.LoadDeadline = 0;
                actor.Username = "Bot " + (actor.Team == 0 ? "M" : "K") + (actor.Slot + 1).ToString();
                dirty = true;
            }

            /// <summary>
            /// Validates one queued command and applies it to this peer's seat. Failures return a
            /// result with Accepted false and a message; nothing is thrown.
            /// </summary>
            public OnlineResultR76226 Apply(Peer peer, OnlineCommandR76226 command)
            {
                OnlineResultR76226 result = new OnlineResultR76226 { Sequence = command.Sequence, ClientEventId = command.ClientEventId, Message = "Komut reddedildi." };
                Actor actor = FindConnection(peer.ConnectionId);
                if (actor == null)
                {
                    result.Message = "Oyuncu oturumu bulunamadı.";
                    return result;
                }
                // The sequence must strictly increase. Replayed or reordered commands are refused
                // before any other check.
                if (command.Sequence <= actor.Sequence)
                {
                    result.Message = "Eski veya yinelenen komut.";
                    return result;
                }
                // The sequence is recorded before the value checks, so a rejected command still
                // uses up its number.
                actor.Sequence = command.Sequence;
                if (!OnlineRulesR76226.Finite(command.X) || !OnlineRulesR76226.Finite(command.Y) || !OnlineRulesR76226.Finite(command.Z) || !OnlineRulesR76226.Finite(command.Yaw))
                {
                    result.Message = "Geçersiz sayı.";
                    return result;
                }

                if (command.Action == OnlineActionR76226.SelectHero)
                {
                    if (Phase != OnlinePhaseR76226.Lobby)
                    {
                        result.Message = "Kahraman yalnız lobide değişir.";
                        return result;
                    }
                    if (!owner.HasHeroRule(command.HeroId))
                    {
                        result.Message = "Kahraman güncel sunucu kataloğunda yok.";
                        return result;
                    }
                    actor.HeroId = command.HeroId;
                    actor.Hp = owner.Rule(actor.HeroId).MaxHealth;
                    actor.Ready = false;
                    InvalidateCountdownIfBelowMinimum();
                    dirty = true;
                    result.Accepted = true;
                    result.Message = "Kahraman değişti; yeniden hazır ol.";
                    return result;
                }
                if (command.Action == OnlineActionR76226.Disconnect)
                {
                    // The seat is released first, then the peer closes after sending the reason.
                    // It stays resumable for 600 ticks like any disconnect.
                    Disconnect(peer);
                    peer.CloseWithReason("Odadan ayrıldın.");
                    result.Accepted = true;
                    return result;
                }
                if (command.Action == OnlineActionR76226.Ready)
                {
                    if (Phase != OnlinePhaseR76226.Lobby)
                    {
                        result.Message = "Hazır durumu yalnız lobide değişir.";
                        return result;
                    }
                    // Clearing Ready through Flag can cancel a running countdown.
                    actor.Ready = command.Flag;
                    InvalidateCountdownIfBelowMinimum();
                    dirty = true;
                    result.Accepted = true;
                    result.Message = actor.Ready ? "Hazır." : "Hazır değil.";
                    return result;
                }
                if (command.Action == OnlineActionR76226.Loaded)
                {
                    if (Phase != OnlinePhaseR76226.Loading && Phase != OnlinePhaseR76226.Playing)
                    {
                        result.Message = "Yükleme bildirimi beklenmiyor.";
                        return result;
                    }
                    // Loading is reported only once per connection. It clears any reconnect
                    // deadline.
                    actor.Loaded = true;
                    actor.LoadDeadline = 0;
                    dirty = true;
                    result.Accepted = true;
                    result.Message = "Harita hazır.";
                    return result;
                }
                // Every remaining action (pose, attacks) needs a running match, a loaded client
                // and a living actor.
                if (Phase != OnlinePhaseR76226.Playing)
                {
                    result.Message = "Maç henüz başlamadı.";
                    return result;
                }
                if (!actor.Loaded)
                {
                    result.Message = "Önce harita yükleme bildirimi gerekiyor.";
                    return result;
                }
                if (!actor.Alive)
                {
                    result.Message = "Yeniden doğmayı bekle.";
                    return result;
                }
                // Movement is checked against a speed budget and the world bounds. The pose is
                // stored only when both pass.
                if (command.Action == OnlineActionR76226.Pose)
                {
                    float moved = Distance3(actor.X, actor.Y, actor.Z, command.X, command.Y, command.Z);
                    OnlineHeroRuleR76226 rule = owner.Rule(actor.HeroId);
                    // The budget is the unused credit plus MoveSpeed/20 per elapsed tick, capped
                    // at 2.25 + MoveSpeed*0.25. For example, with MoveSpeed 6 the cap is 3.75, and
                    // 5 ticks with no credit allow 1.5 units.
                    float allowed = Math.Min(2.25f + rule.MoveSpeed * 0.25f, actor.MoveCredit + Math.Max(0, Tick - actor.LastPoseTick) * rule.MoveSpeed / 20f);
                    if (moved > allowed + 0.001f)
                    {
                        result.Message = "Hareket hızı sunucu sınırını aştı.";
                        return result;
                    }
                    if (!owner.world.Contains(command.X, command.Y, command.Z))
                    {
                        result.Message = "Harita sınırı dışında.";
                        return result;
                    }
                    // Unused allowance carries over. In the example above, a move of 1.0 leaves
                    // 0.5 credit for the next pose.
                    actor.MoveCredit = allowed - moved;
                    actor.LastPoseTick = Tick;
                    actor.X = command.X;
                    actor.Y = command.Y;
                    actor.Z = command.Z;
                    actor.Yaw = NormalizeYaw(command.Yaw);
                    result.Accepted = true;
                    result.Message = "Konum kabul edildi.";
                    return result;
                }
                // The basic attack uses cooldown slot 5, which Attack always treats as a single
                // enemy target.
                if (command.Action == OnlineActionR76226.BasicAttack)
                    return Attack(actor, command, 5, owner.Rule(actor.HeroId).BasicRange, owner.Rule(actor.HeroId).BasicCooldown, owner.Rule(actor.HeroId).BasicDamage, result);
                if (command.Action == OnlineActionR76226.Ability)
                {
                    if (command.AbilitySlot < 0 || command.AbilitySlot >= 5)
                    {
                        result.Message = "Yetenek yuvası geçersiz.";
                        return result;
                    }
                    OnlineHeroRuleR76226 rule = owner.Rule(actor.HeroId);
                    return Attack(actor, command, command.AbilitySlot, rule.AbilityRange[command.AbilitySlot], rule.AbilityCooldown[command.AbilitySlot], rule.AbilityDamage[command.AbilitySlot], result);
                }
                result.Message = "Bilinmeyen komut.";
                return result;
            }

            /// <summary>
            /// Shared by the basic attack (cooldownSlot 5) and abilities (0–4). It checks cooldown,
            /// target mode, target and range, then applies damage or healing and emits events.
            /// </summary>
            private OnlineResultR76226 Attack(Actor source, OnlineCommandR76226 command, int cooldownSlot, float range, float cooldown, int damage, OnlineResultR76226 result)
            {
                if (Tick < source.ReadyAt[cooldownSlot])
                {
                    result.Message = "Bekleme süresi devam ediyor.";
                    return result;
                }
                OnlineHeroRuleR76226 rule = owner.Rule(source.HeroId);
                // Basic attacks are fixed to Enemy mode, so they never read the ability arrays
                // with index 5.
                OnlineTargetModeR76226 mode = cooldownSlot == 5 ? OnlineTargetModeR76226.Enemy : rule.AbilityMode[cooldownSlot];
                if (mode == OnlineTargetModeR76226.None || mode == OnlineTargetModeR76226.Passive)
                {
                    result.Message = "Bu yuva aktif sunucu yeteneği olarak tanımlı değil.";
                    return result;
                }
                bool area = mode == OnlineTargetModeR76226.EnemyArea || mode == OnlineTargetModeR76226.AllyArea;
                bool friendly = mode == OnlineTargetModeR76226.Ally || mode == OnlineTargetModeR76226.AllyArea || mode == OnlineTargetModeR76226.Self;
                // Single-target modes need a living actor with TargetId on the matching team. Self
                // always targets the caster.
                Actor target = mode == OnlineTargetModeR76226.Self
                    ? source
                    : actors.FirstOrDefault(item => item.Id == command.TargetId && item.Alive && (friendly ? item.Team == source.Team : item.Team != source.Team));
                // Area casts must send TargetId 0. Single-target casts must name a valid target.
                // Self accepts 0 or the caster's own id.
                if (area && command.TargetId != 0 || !area && target == null || mode == OnlineTargetModeR76226.Self && command.TargetId != 0 && command.TargetId != source.Id)
                {
                    result.Message = "Yetenek için hedef türü geçersiz.";
                    return result;
                }
                // Area casts are centered on the commanded point. Other casts are centered on the
                // target's current position.
                float centerX = area ? command.X : target.X;
                float centerY = area ? command.Y : target.Y;
                float centerZ = area ? command.Z : target.Z;
                if (!owner.world.Contains(centerX, centerY, centerZ) || Distance3(source.X, source.Y, source.Z, centerX, centerY, centerZ) > range)
                {
                    result.Message = "Hedef geçersiz veya menzil dışında.";
                    return result;
                }
                // Seconds become ticks rounded up, at least 1. For example, a cooldown of 1.23 s
                // gives ceil(24.6) = 25 ticks.
                source.ReadyAt[cooldownSlot] = Tick + Math.Max(1, (int)Math.Ceiling(cooldown * 20f));
                int healing = cooldownSlot == 5 ? 0 : rule.AbilityHealing[cooldownSlot];
                int abilitySlot = cooldownSlot == 5 ? -1 : cooldownSlot;
                // One cast event (kind 2 for area, 1 otherwise) is emitted before the per-target
                // damage or heal events.
                Emit(area ? (byte)2 : (byte)1, source, target, friendly ? healing : damage, abilitySlot, centerX, centerY, centerZ);
                // An area hits every living actor on the chosen side within AbilityRadius of the
                // center, which can be nobody. The cast still counts and starts the cooldown.
                Actor[] affected = area
                    ? actors.Where(item => item.Alive && (friendly ? item.Team == source.Team : item.Team != source.Team) && Distance3(centerX, centerY, centerZ, item.X, item.Y, item.Z) <= rule.AbilityRadius[cooldownSlot]).ToArray()
                    : new[] { target };
                foreach (Actor item in affected)
                {
                    if (friendly)
                    {
                        // Healing is capped at the missing health, so an actor at full health gets
                        // a heal event of 0.
                        int healed = Math.Min(healing, owner.Rule(item.HeroId).MaxHealth - item.Hp);
                        item.Hp += healed;
                        Emit(6, source, item, healed, cooldownSlot, item.X, item.Y, item.Z);
                    }
                    else
                    {
                        Damage(source, item, damage, abilitySlot);
                    }
                }
                result.Accepted = true;
                result.Message = "Sunucu komutu kabul etti.";
                return result;
            }

            /// <summary>
            /// Applies damage clamped between 0 and the target's remaining health. On a kill it
            /// records score and gold and emits a kill event.
            /// </summary>
            private void Damage(Actor source, Actor target, int amount, int abilitySlot)
            {
                int dealt = Math.Min(target.Hp, Math.Max(0, amount));
                target.Hp -= dealt;
                Emit(3, source, target, dealt, abilitySlot, target.X, target.Y, target.Z);
                if (target.Hp > 0)
                    return;
                target.Deaths++;
                // The death tick plus 160, which is 8 s at 20 ticks per second. Advance respawns
                // the actor after that.
                target.RespawnAt = Tick + 160;
                source.Kills++;
                source.Gold += 250;
                if (source.Team == 0)
                    BlueScore++;
                else
                    RedScore++;
                Emit(4, source, target, 250, abilitySlot, target.X, target.Y, target.Z);
                dirty = true;
            }

            /// <summary>
            /// Called once per world tick. It advances the clock, clears expired lobby seats, then
            /// runs the logic of the current phase.
            /// </summary>
            public void Advance()
            {
                Tick++;
                if (actors.Any(item => item.Connected))
                    lastHumanTick = Tick;
                // Iterates backwards so RemoveAt does not skip the next element.
                for (int i = actors.Count - 1; i >= 0; i--)
                {
                    Actor actor = actors[i];
                    if (!actor.Bot && !actor.Connected && actor.ResumeUntil > 0 && Tick >= actor.ResumeUntil && Phase == OnlinePhaseR76226.Lobby)
                    {
                        actors.RemoveAt(i);
                        dirty = true;
                    }
                }

                if (Phase == OnlinePhaseR76226.Lobby)
                {
                    // Bots never exist in the lobby, so these counts cover every seat that matters
                    // for starting.
                    int connected = actors.Count(item => !item.Bot && item.Connected);
                    int ready = actors.Count(item => !item.Bot && item.Connected && item.Ready);
                    // A full room with all 8 humans ready starts loading at once, with no
                    // countdown and no bots.
                    if (connected == 8 && ready == 8)
                    {
                        BeginLoading(false);
                        return;
                    }
                    // Four or more ready humans start a 600-tick (30 s) countdown. When it ends,
                    // loading begins with bots filling the empty seats.
                    if (ready >= 4)
                    {
                        if (countdownAt == 0)
                        {
                            countdownAt = Tick + 600;
                            dirty = true;
                        }
                        if (Tick >= countdownAt)
                            BeginLoading(true);
                    }
                    else if (countdownAt != 0)
                    {
                        countdownAt = 0;
                        dirty = true;
                    }
                }
                else if (Phase == OnlinePhaseR76226.Loading)
                {
                    // Loading ends when every human is connected and loaded, or after 900 ticks
                    // (45 s). Humans still not ready at that point become bots.
                    if (actors.Where(item => !item.Bot).All(item => item.Connected && item.Loaded) || Tick - loadingAt >= 900)
                    {
                        foreach (Actor actor in actors.Where(a => !a.Bot && (!a.Connected || !a.Loaded)).ToArray())
                            ConvertToBot(actor, "45 saniyelik harita yükleme süresi doldu. Maç koltuğu bota devredildi.");
                        Phase = OnlinePhaseR76226.Playing;
                        dirty = true;
                    }
                }
                else if (Phase == OnlinePhaseR76226.Playing)
                {
                    // In play, expired reconnect windows and missed load deadlines turn seats into
                    // bots. Dead actors respawn at their spawn once RespawnAt is reached.
                    foreach (Actor actor in actors)
                    {
                        if (!actor.Bot && !actor.Connected && actor.ResumeUntil > 0 && Tick >= actor.ResumeUntil)
                            ConvertToBot(actor, "Yeniden bağlanma süresi doldu. Koltuk bota devredildi.");
                        else if (!actor.Bot && !actor.Loaded && actor.LoadDeadline > 0 && Tick >= actor.LoadDeadline)
                            ConvertToBot(actor, "Yeniden bağlantıdan sonra 45 saniye içinde harita yüklenmedi. Koltuk bota devredildi.");
                        if (!actor.Alive && Tick >= actor.RespawnAt)
                        {
                            actor.Hp = owner.Rule(actor.HeroId).MaxHealth;
                            Spawn(actor);
                            Emit(5, null, actor, 0, -1, actor.X, actor.Y, actor.Z);
                        }
                    }
                    // Bots act after the human-seat checks, so seats converted this tick also act
                    // as bots right away.
                    TickBots();
                }
            }

            /// <summary>
            /// Removes humans who are disconnected or not ready. It then optionally fills the room
            /// to 8 with bots and moves to Loading only if exactly 8 seats remain.
            /// </summary>
            private void BeginLoading(bool fillBots)
            {
                // Removed players are kicked with an explanation and lose their seat for good,
                // including any resume window.
                foreach (Actor actor in actors.Where(a => !a.Bot && (!a.Connected || !a.Ready)).ToArray())
                {
                    owner.Kick(actor.Connection, "Maç yalnız hazır oyuncularla başladı. Bu maçın dışında kaldın; yeni oda kurabilir veya katılabilirsin.");
                    actors.Remove(actor);
                }
                if (fillBots)
                {
                    while (actors.Count < 8)
                        AddBot();
                }
                // Without bot filling, losing a player here leaves the room in the lobby.
                if (actors.Count != 8)
                    return;
                foreach (Actor actor in actors)
                {
                    // Bots count as loaded right away. Every seat is healed to full and placed at
                    // its spawn for the start.
                    actor.Loaded = actor.Bot;
                    actor.Hp = owner.Rule(actor.HeroId).MaxHealth;
                    Spawn(actor);
                }
                Phase = OnlinePhaseR76226.Loading;
                loadingAt = Tick;
                countdownAt = 0;
                dirty = true;
            }

            /// <summary>
            /// Seats a bot on the smaller team in its lowest free slot, as Join does for humans.
            /// </summary>
            private void AddBot()
            {
                int blue = actors.Count(item => item.Team == 0);
                int red = actors.Count(item => item.Team == 1);
                int team = blue <= red ? 0 : 1;
                int slot = Enumerable.Range(0, 4).First(index => actors.All(item => item.Team != team || item.Slot != index));
                string[] heroes = owner.BotHeroes;
                // Prefers the first bot hero not already on that team. If all are used, it picks
                // by seat position modulo the list length. For example, red slot 2 with 5 heroes
                // gives (4+2) % 5 = 1.
                string heroId = heroes.FirstOrDefault(id => actors.All(item => item.Team != team || item.HeroId != id)) ?? heroes[(team * 4 + slot) % heroes.Length];
                Actor bot = new Actor
                {
                    Id = nextPlayerId++,
                    Team = team,
                    Slot = slot,
                    Bot = true,
                    Ready = true,
                    Loaded = true,
                    Username = "Bot " + (team == 0 ? "M" : "K") + (slot + 1).ToString(),
                    HeroId = heroId,
                    ResumeToken = string.Empty
                };
                bot.Hp = owner.Rule(heroId).MaxHealth;
                Spawn(bot);
                actors.Add(bot);
                dirty = true;
            }

            /// <summary>
            /// Simple bot behavior: each living bot chases the nearest living enemy on the X/Z
            /// plane and uses its basic attack when within 90% of its range.
            /// </summary>
            private void TickBots()
            {
                foreach (Actor bot in actors.Where(item => item.Bot && item.Alive))
                {
                    // Distance ties keep list order, because OrderBy is a stable sort.
                    Actor target = actors.Where(item => item.Alive && item.Team != bot.Team).OrderBy(item => Distance(bot.X, bot.Z, item.X, item.Z)).FirstOrDefault();
                    if (target == null)
                        continue;
                    OnlineHeroRuleR76226 rule = owner.Rule(bot.HeroId);
                    float distance = Distance(bot.X, bot.Z, target.X, target.Z);
                    if (distance > rule.BasicRange * 0.9f)
                    {
                        float step = rule.MoveSpeed / 20f;
                        // Moves MoveSpeed/20 units per tick along the unit direction. The 0.01
                        // floor avoids dividing by zero when positions overlap.
                        bot.X += (target.X - bot.X) / Math.Max(0.01f, distance) * step;
                        bot.Z += (target.Z - bot.Z) / Math.Max(0.01f, distance) * step;
                    }
                    else if (Tick >= bot.ReadyAt[5])
                    {
                        // Bot cooldowns truncate to whole ticks instead of rounding up, with a
                        // minimum of 1.
                        bot.ReadyAt[5] = Tick + Math.Max(1, (int)(rule.BasicCooldown * 20f));
                        Damage(bot, target, rule.BasicDamage, -1);
                    }
                }
            }

            /// <summary>
            /// Builds the lobby view. Timers are converted from ticks to seconds by dividing by 20.
            /// For example, 300 ticks into loading leaves 45 - 15 = 30 s, and a countdown 200 ticks
            /// away shows 10 s.
            /// </summary>
            public OnlineLobbyR76226 Lobby()
            {
                string notice = Phase == OnlinePhaseR76226.Lobby
                    ? "Oyuncular bekleniyor."
                    : Phase == OnlinePhaseR76226.Loading ? "İstemcilerin harita yüklemesi bekleniyor." : "Maç başladı.";
                return new OnlineLobbyR76226
                {
                    RoomCode = Code,
                    MatchId = MatchId,
                    Phase = Phase,
                    Notice = notice,
                    ServerTick = Tick,
                    LoadingSecondsLeft = Phase == OnlinePhaseR76226.Loading ? Math.Max(0f, 45f - (Tick - loadingAt) / 20f) : 0f,
                    StartsIn = countdownAt > Tick ? (countdownAt - Tick) / 20f : 0f,
                    BlueScore = BlueScore,
                    RedScore = RedScore,
                    Seats = actors.OrderBy(item => item.Team).ThenBy(item => item.Slot).Select(item => new OnlineLobbySeatR76226
                    {
                        PlayerId = item.Id,
                        Team = item.Team,
                        Slot = item.Slot,
                        Username = item.Username,
                        HeroId = item.HeroId,
                        HeroName = owner.Rule(item.HeroId).HeroName,
                        PortraitKey = owner.Rule(item.HeroId).PortraitKey,
                        Ready = item.Ready,
                        Connected = item.Connected || item.Bot,
                        Bot = item.Bot,
                        Loaded = item.Loaded
                    }).ToArray()
                };
            }

            /// <summary>
            /// Builds the full state: every seat ordered by Id and up to the last 64 events. The
            /// same event can therefore appear in several snapshots, always with the same Id.
            /// </summary>
            public OnlineSnapshotR76226 Snapshot()
            {
                return new OnlineSnapshotR76226
                {
                    Tick = Tick,
                    MatchId = MatchId,
                    BlueScore = BlueScore,
                    RedScore = RedScore,
                    Events = events.ToArray(),
                    Entities = actors.OrderBy(item => item.Id).Select(item =>
                    {
                        OnlineEntityR76226 entity = new OnlineEntityR76226
                        {
                            Id = item.Id,
                            Team = item.Team,
                            Slot = item.Slot,
                            Username = item.Username,
                            HeroId = item.HeroId,
                            Hp = item.Hp,
                            MaxHp = owner.Rule(item.HeroId).MaxHealth,
                            Gold = item.Gold,
                            Kills = item.Kills,
                            Deaths = item.Deaths,
                            X = item.X,
                            Y = item.Y,
                            Z = item.Z,
                            Yaw = item.Yaw,
                            Connected = item.Connected || item.Bot,
                            Bot = item.Bot,
                            Alive = item.Alive,
                            RespawnWait = item.Alive ? 0f : Math.Max(0, item.RespawnAt - Tick) / 20f,
                            Cooldowns = new float[5]
                        };
                        // Only ability slots 0–4 are reported. The basic attack cooldown in
                        // ReadyAt[5] is left out.
                        for (int i = 0; i < 5; i++)
                            entity.Cooldowns[i] = Math.Max(0, item.ReadyAt[i] - Tick) / 20f;
                        return entity;
                    }).ToArray()
                };
            }

            /// <summary>
            /// Reads and clears the flag in one call, so each change causes exactly one forced
            /// lobby broadcast.
            /// </summary>
            public bool ConsumeDirty()
            {
                bool wasDirty = dirty;
                dirty = false;
                return wasDirty;
            }

            /// <summary>
            /// Callers pass a ConnectionId, which is never 0, so seats with no connection do not
            /// match.
            /// </summary>
            private Actor FindConnection(int connection)
            {
                return actors.FirstOrDefault(item => item.Connection == connection);
            }

            /// <summary>
            /// Moves the actor to the world spawn for its team and slot. Resetting LastPoseTick and
            /// MoveCredit keeps the next pose from claiming movement budget from before the spawn.
            /// </summary>
            private void Spawn(Actor actor)
            {
                OnlineSpawnR76226 spawn = owner.world.Spawns[actor.Team * 4 + actor.Slot];
                actor.X = spawn.X;
                actor.Y = spawn.Y;
                actor.Z = spawn.Z;
                actor.Yaw = spawn.Yaw;
                actor.LastPoseTick = Tick;
                actor.MoveCredit = 0f;
            }

            /// <summary>
            /// Event ids grow by one per room, so clients can tell newer events from older ones.
            /// </summary>
            private void Emit(byte kind, Actor source, Actor target, int value, int abilitySlot, float x, float y, float z)
            {
                events.Enqueue(new OnlineEventR76226
                {
                    Id = ++nextEventId,
                    Tick = Tick,
                    Kind = kind,
                    SourceId = source != null ? source.Id : 0,
                    TargetId = target != null ? target.Id : 0,
                    Value = value,
                    AbilitySlot = abilitySlot,
                    X = x,
                    Y = y,
                    Z = z
                });
                // Only the 64 most recent events are kept. Older ones are dropped oldest first.
                while (events.Count > 64)
                    events.Dequeue();
            }
        }

        /// <summary>
        /// One client connection. A receive thread handles the handshake and incoming messages, and
        /// a send thread started after a successful join drains outgoing messages. Dispose tears
        /// down both and releases the seat.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            private readonly OnlineServerR76226 owner;
            private readonly TcpClient socket;
            /// <summary>
            /// Control messages (results, lobby, welcome, pong, reject) are all delivered in order.
            /// controlsCount tracks their number to enforce a 128-message cap.
            /// </summary>
            private readonly ConcurrentQueue<byte[]> controls = new ConcurrentQueue<byte[]>();
            private readonly AutoResetEvent wake = new AutoResetEvent(false);
            private readonly object writeLock = new object();
            private Stream stream;
            /// <summary>
            /// Holds only the newest unsent snapshot. A newer one replaces it, so a slow client
            /// skips frames instead of building a backlog.
            /// </summary>
            private byte[] state;
            private int closed;
            private int ready;
            private int closing;
            private int controlsCount;

            public readonly int ConnectionId;
            public int PlayerId;
            public Room Room;

            public Peer(OnlineServerR76226 owner, int connectionId, TcpClient socket)
            {
                this.owner = owner;
                ConnectionId = connectionId;
                this.socket = socket;
                socket.NoDelay = true;
                // A receive that blocks longer than 10 s fails and ends the read loop, so a client
                // that sends nothing for that long is dropped.
                socket.ReceiveTimeout = 10000;
                socket.SendTimeout = 5000;
            }

            /// <summary>
            /// True only after a successful join and before any close or close request. The world
            /// thread sends only to peers in this state.
            /// </summary>
            public bool Ready
            {
                get { return Volatile.Read(ref closed) == 0 && Volatile.Read(ref closing) == 0 && Volatile.Read(ref ready) == 1; }
            }

            public void Start()
            {
                new Thread(Read) { IsBackground = true, Name = "BradazaOnline.Receive" }.Start();
            }

            /// <summary>
            /// Replaces any pending snapshot and wakes the send thread.
            /// </summary>
            public void State(byte[] bytes)
            {
                Interlocked.Exchange(ref state, bytes);
                wake.Set();
            }

            /// <summary>
            /// A client that lets more than 128 control messages pile up is disconnected, not
            /// buffered without limit.
            /// </summary>
            public void Control(byte[] bytes)
            {
                if (Interlocked.Increment(ref controlsCount) > 128)
                {
                    Interlocked.Decrement(ref controlsCount);
                    Dispose();
                    return;
                }
                controls.Enqueue(bytes);
                wake.Set();
            }

            /// <summary>
            /// Only the first call counts. It drops the pending snapshot and queues a reject
            /// message. The send thread delivers that message and then exits, which closes the
            /// connection.
            /// </summary>
            public void CloseWithReason(string reason)
            {
                if (Interlocked.Exchange(ref closing, 1) != 0)
                    return;
                Interlocked.Exchange(ref state, null);
                Control(OnlineWireR76226.Pack(OnlineKindR76226.Reject, writer => OnlineWireR76226.Text(writer, reason, 1024)));
            }

            /// <summary>
            /// Both the send thread and the receive thread's error path write to the stream, so
            /// frames are serialized here.
            /// </summary>
            private void Send(byte[] bytes)
            {
                lock (writeLock)
                {
                    OnlineWireR76226.Write(stream, bytes);
                }
            }

            /// <summary>
            /// Order matters: optional TLS, then one Hello frame, version checks, ticket
            /// verification and room entry. Only after that is the peer marked ready and its send
            /// thread started.
            /// </summary>
            private void Read()
            {
                try
                {
                    stream = socket.GetStream();
                    if (owner.certificate != null)
                    {
                        SslStream secure = new SslStream(stream, false);
                        // TLS 1.2 only, with no client certificate and no revocation check.
                        secure.AuthenticateAsServer(owner.certificate, false, SslProtocols.Tls12, false);
                        stream = secure;
                    }

                    OnlineKindR76226 kind;
                    // The first frame must be Hello. Anything else fails the connection before any
                    // ticket is checked.
                    using (BinaryReader reader = OnlineWireR76226.Open(OnlineWireR76226.Read(stream), out kind))
                    {
                        if (kind != OnlineKindR76226.Hello)
                            throw new InvalidDataException("İlk mesaj giriş olmalı.");
                        OnlineHelloR76226 hello = OnlineWireR76226.Hello(reader);
                        // Both the protocol number and the wire revision must match exactly. A
                        // mismatch is refused with an explanatory message.
                        if (hello.Protocol != 762026)
                            throw new InvalidOperationException("İstemci ve sunucu sürümleri farklı.");
                        if (hello.WireRevision != 2)
                            throw new InvalidOperationException("R76226 ağ şeması farklı. İstemciyi ve sunucuyu birlikte güncelleyin (rev 2).");
                        OnlineTicketClaimsR76226 claims;
                        // Verification rejections keep their own message. Any other verifier
                        // failure is reported as the account service being unreachable.
                        try
                        {
                            claims = owner.verifier(hello.Ticket);
                        }
                        catch (OnlineTicketVerificationExceptionR76226)
                        {
                            throw;
                        }
                        catch
                        {
                            throw new InvalidOperationException("Hesap doğrulama servisine ulaşılamadı.");
                        }
                        // Claims need an account, a username and an expiry still in the future in
                        // Unix seconds. An expiry equal to now already counts as expired.
                        if (claims == null || string.IsNullOrWhiteSpace(claims.AccountId) || string.IsNullOrWhiteSpace(claims.Username) || claims.ExpiresUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                            throw new InvalidOperationException("Maç bileti geçersiz veya süresi dolmuş.");
                        // Enter queues the welcome and lobby messages. They are sent as soon as
                        // the send thread starts.
                        owner.Enter(this, hello, claims);
                    }

                    // Ready is set before the send thread starts, so broadcasts from the world
                    // thread may queue up but are not lost.
                    Volatile.Write(ref ready, 1);
                    new Thread(Write) { IsBackground = true, Name = "BradazaOnline.Send" }.Start();

                    // Limits each client to 100 frames per window. The window restarts on the
                    // first frame that arrives after at least 1 s. The 101st frame inside a window
                    // disconnects the client.
                    Stopwatch rateWindow = Stopwatch.StartNew();
                    int count = 0;
                    while (Volatile.Read(ref closed) == 0)
                    {
                        byte[] message = OnlineWireR76226.Read(stream);
                        if (rateWindow.Elapsed.TotalSeconds >= 1d)
                        {
                            rateWindow.Restart();
                            count = 0;
                        }
                        if (++count > 100)
                            throw new InvalidDataException("Komut limiti.");
                        using (BinaryReader reader = OnlineWireR76226.Open(message, out kind))
                        {
                            // Pings are answered right away with the same timestamp through the
                            // control queue and never reach the world thread.
                            if (kind == OnlineKindR76226.Ping)
                            {
                                long stamp = reader.ReadInt64();
                                OnlineWireR76226.End(reader);
                                Control(OnlineWireR76226.Pack(OnlineKindR76226.Pong, writer => writer.Write(stamp)));
                                continue;
                            }
                            // Any other frame kind, or a full global command queue, ends the
                            // connection.
                            if (kind != OnlineKindR76226.Command || !owner.Queue(this, OnlineWireR76226.Command(reader)))
                                throw new InvalidDataException("Beklenmeyen mesaj veya dolu komut kuyruğu.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The failure reason is sent straight on the stream, because the send thread
                    // may not exist yet, for example during the handshake.
                    if (Volatile.Read(ref closed) == 0)
                    {
                        try
                        {
                            Send(OnlineWireR76226.Pack(OnlineKindR76226.Reject, writer => OnlineWireR76226.Text(writer, PublicFailure(exception), 1024)));
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    Dispose();
                }
            }

            /// <summary>
            /// Each pass waits up to 100 ms for a wake, drains all control messages, then sends the
            /// newest snapshot. Results and lobby updates therefore go out before the state of the
            /// same pass.
            /// </summary>
            private void Write()
            {
                try
                {
                    while (Volatile.Read(ref closed) == 0)
                    {
                        wake.WaitOne(100);
                        byte[] control;
                        while (controls.TryDequeue(out control))
                        {
                            Interlocked.Decrement(ref controlsCount);
                            Send(control);
                        }
                        // After CloseWithReason the queued reject has just been sent, so the loop
                        // stops without sending more state.
                        if (Volatile.Read(ref closing) != 0)
                            break;
                        // The slot is taken and cleared atomically, so a snapshot stored while
                        // this runs is sent on the next pass.
                        byte[] snapshot = Interlocked.Exchange(ref state, null);
                        if (snapshot != null)
                            Send(snapshot);
                    }
                }
                catch
                {
                }
                finally
                {
                    Dispose();
                }
            }

            /// <summary>
            /// Runs once, whichever thread calls it first. It clears ready, closes the socket,
            /// wakes the send thread and releases the seat.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref closed, 1) != 0)
                    return;
                Volatile.Write(ref ready, 0);
                try
                {
                    // Closing the socket unblocks a receive thread waiting in Read, which then
                    // runs its own cleanup and finds Dispose already done.
                    socket.Close();
                }
                catch
                {
                }
                wake.Set();
                // Removes the peer from the server and disconnects its seat, which starts the
                // resume window.
                owner.Remove(this);
            }
        }
    }
}
