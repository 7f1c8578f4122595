/*
 * Talks to OnlineServerR76226 through raw WirePeer connections and checks the server's reply
 * frames directly. The tests cover room codes and joining, each refusal text, ready and hero
 * commands with their results, and the countdown that fills empty seats with bots and moves on to
 * play. The last test calls OnlineTicketHttpR76237.ParseReply without a server and checks how it
 * maps HTTP status and JSON bodies to claims or errors.
 */
using System;
using System.Linq;
using Bradaza.Online.R76226;
using Xunit;

namespace Bradaza.Tests.Online
{
    public class OnlineServerTests
    {
        [Fact]
        public void CreateRoomWelcomesWithCodeAndLobbyThenJoinByCode()
        {
            using (var server = OnlineRoom.Start())
            using (var host = new WirePeer(server.Port, OnlineRoom.Hello("ayla", true)))
            {
                var welcome = host.Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null);
                Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", welcome.RoomCode);
                // Right after creation the lobby has one seat, the creator's.
                Assert.Equal(welcome.PlayerId, host.NextLobby(l => true).Seats.Single().PlayerId);
                // The code is sent with surrounding spaces and in lower case; the next assert
                // requires the same room to accept it.
                using (var guest = new WirePeer(server.Port, OnlineRoom.Hello("baran", false, " " + welcome.RoomCode.ToLowerInvariant() + " ")))
                {
                    Assert.Equal(welcome.RoomCode, guest.Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null).RoomCode);
                    var lobby = host.NextLobby(l => l.Seats.Length == 2);
                    // The two players are put on different teams, 0 and 1, whichever seat comes
                    // first.
                    Assert.Equal(new[] { 0, 1 }, lobby.Seats.Select(s => s.Team).OrderBy(t => t));
                }
            }
        }

        [Fact]
        public void RefusesWrongVersionUnknownRoomBadTicketAndFullRoom()
        {
            using (var server = OnlineRoom.Start())
            {
                // Opens a peer, returns the first refusal text and disconnects.
                string Refusal(OnlineHelloR76226 hello) { using (var peer = new WirePeer(server.Port, hello)) return peer.NextReject(); }
                var old = OnlineRoom.Hello("a", true); old.Protocol = 1;
                Assert.Equal("İstemci ve sunucu sürümleri farklı.", Refusal(old));
                var revision = OnlineRoom.Hello("a", true); revision.WireRevision = 1;
                // Only the start is compared; the refusal text goes on past it.
                Assert.StartsWith("R76226 ağ şeması farklı.", Refusal(revision));
                Assert.Equal("Oda bulunamadı.", Refusal(OnlineRoom.Hello("a", false, "ZZZZZZ")));
                // The forged ticket lacks the "ticket-" prefix, so the test verifier returns null.
                var forged = OnlineRoom.Hello("a", true); forged.Ticket = "forged".PadRight(40, 'x');
                Assert.Equal("Maç bileti geçersiz veya süresi dolmuş.", Refusal(forged));

                var peers = new[] { new WirePeer(server.Port, OnlineRoom.Hello("p0", true)) }.ToList();
                try
                {
                    string code = peers[0].Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null).RoomCode;
                    // Each joiner's Welcome is awaited before the next joins, so the eight seats
                    // fill in order before the ninth is tried.
                    for (int i = 1; i < 8; i++) { var p = new WirePeer(server.Port, OnlineRoom.Hello("p" + i, false, code)); peers.Add(p); p.Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null); }
                    Assert.Equal("Oda dolu veya maç yükleniyor.", Refusal(OnlineRoom.Hello("ninth", false, code)));
                }
                finally { peers.ForEach(p => p.Dispose()); }
            }
        }

        [Fact]
        public void ReadyAndHeroSelectionAreAnsweredWithResults()
        {
            using (var server = OnlineRoom.Start())
            using (var peer = new WirePeer(server.Port, OnlineRoom.Hello("ayla", true)))
            {
                int id = peer.Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null).PlayerId;
                // Each command is answered with a Result carrying the same sequence, an Accepted
                // flag and a message.
                var ready = peer.ResultOf(peer.Command(new OnlineCommandR76226 { Action = OnlineActionR76226.Ready, Flag = true }));
                Assert.True(ready.Accepted); Assert.Equal("Hazır.", ready.Message);
                Assert.True(peer.NextLobby(l => l.Find(id).Ready).Find(id).Ready);
                // A hero outside the two rules registered in OnlineRoom.Start is refused.
                var unknown = peer.ResultOf(peer.Command(new OnlineCommandR76226 { Action = OnlineActionR76226.SelectHero, HeroId = "hero_x" }));
                Assert.False(unknown.Accepted); Assert.Equal("Kahraman güncel sunucu kataloğunda yok.", unknown.Message);
                var hero = peer.ResultOf(peer.Command(new OnlineCommandR76226 { Action = OnlineActionR76226.SelectHero, HeroId = "hero_b" }));
                Assert.True(hero.Accepted);
                // Changing hero clears the ready flag, and the seat takes its display name "B"
                // from the registered rule.
                var seat = peer.NextLobby(l => l.Find(id).HeroId == "hero_b").Find(id);
                Assert.False(seat.Ready);
                Assert.Equal("B", seat.HeroName);
            }
        }

        [Fact]
        public void FourReadyHumansStartCountdownBotsFillSeatsAndPlayReflectsCommands()
        {
            using (var server = OnlineRoom.Start())
            {
                var peers = new[] { new WirePeer(server.Port, OnlineRoom.Hello("p0", true)) }.ToList();
                try
                {
                    string code = peers[0].Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null).RoomCode;
                    for (int i = 1; i < 4; i++) peers.Add(new WirePeer(server.Port, OnlineRoom.Hello("p" + i, false, code)));
                    // The host's Welcome may already have been read; other peers still wait for
                    // theirs before sending Ready.
                    foreach (var p in peers) { if (p.Welcome == null) p.Next<OnlineWelcomeR76226>(OnlineKindR76226.Welcome, null); p.Command(new OnlineCommandR76226 { Action = OnlineActionR76226.Ready, Flag = true }); }
                    var counting = peers[0].NextLobby(l => l.StartsIn > 0f);
                    Assert.Equal(4, counting.ReadyHumans);
                    // With four humans ready, the countdown starts between 25 and 30 s.
                    Assert.InRange(counting.StartsIn, 25f, 30f);
                    // 40 s leaves room for the countdown to run out.
                    var loading = peers[0].NextLobby(l => l.Phase == OnlinePhaseR76226.Loading, 40);
                    Assert.Equal(8, loading.Seats.Length);
                    // The eight seats are filled with four bots beside the four humans.
                    Assert.Equal(4, loading.Seats.Count(s => s.Bot));
                    foreach (var p in peers) p.Command(new OnlineCommandR76226 { Action = OnlineActionR76226.Loaded });
                    peers[0].NextLobby(l => l.Phase == OnlinePhaseR76226.Playing);
                    int me = peers[0].Welcome.PlayerId;
                    var start = peers[0].NextSnapshot(s => s.Find(me) != null).Find(me);
                    System.Threading.Thread.Sleep(500);
                    // Reports a pose 1 m further in x turned to 45 degrees; the snapshot must echo
                    // both within 0.01 m.
                    peers[0].Command(new OnlineCommandR76226 { Action = OnlineActionR76226.Pose, X = start.X + 1f, Y = start.Y, Z = start.Z, Yaw = 45f });
                    var moved = peers[0].NextSnapshot(s => Math.Abs(s.Find(me).X - (start.X + 1f)) < 0.01f).Find(me);
                    Assert.Equal(45f, moved.Yaw);
                }
                finally { peers.ForEach(p => p.Dispose()); }
            }
        }

        /// <summary>
        /// ParseReply turns an HTTP status and body into claims or throws
        /// OnlineTicketVerificationExceptionR76226 with an error code and a retry flag.
        /// </summary>
        [Fact]
        public void TicketReplyRules()
        {
            // Expiry times 60 s ahead of and behind now.
            long future = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60, past = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60;
            var claims = OnlineTicketHttpR76237.ParseReply(200, "{\"ok\":true,\"data\":{\"accountId\":\"42\",\"username\":\"Ayla\",\"expiresAt\":" + future + "}}");
            Assert.Equal("42", claims.AccountId); Assert.Equal("Ayla", claims.Username); Assert.Equal(future, claims.ExpiresUnix);
            OnlineTicketVerificationExceptionR76226 Fail(int status, string json) { return Assert.Throws<OnlineTicketVerificationExceptionR76226>(() => OnlineTicketHttpR76237.ParseReply(status, json)); }
            // Fields given at the top level without the ok and data wrapper are still read, and a
            // past expiry gives expired_ticket, not retryable.
            var expired = Fail(200, "{\"accountId\":\"42\",\"username\":\"Ayla\",\"expiresAt\":" + past + "}");
            Assert.Equal("expired_ticket", expired.ErrorCode); Assert.False(expired.Retryable);
            var invalid = Fail(401, "{\"ok\":false,\"code\":\"invalid_ticket\",\"message\":\"x\"}");
            Assert.Equal("invalid_ticket", invalid.ErrorCode); Assert.False(invalid.Retryable);
            // An expiresAt given as a quoted string is invalid_response, as is a body with a
            // duplicated key.
            Assert.Equal("invalid_response", Fail(200, "{\"accountId\":\"42\",\"username\":\"Ayla\",\"expiresAt\":\"" + future + "\"}").ErrorCode);
            Assert.Equal("invalid_response", Fail(200, "{\"ok\":true,\"ok\":true}").ErrorCode);
            // An error field in an otherwise valid body gives verification_failed.
            Assert.Equal("verification_failed", Fail(200, "{\"error\":true,\"accountId\":\"42\",\"username\":\"Ayla\",\"expiresAt\":" + future + "}").ErrorCode);
            // A 503 with an empty body is verification_failed and retryable, unlike the expired
            // and invalid cases.
            var busy = Fail(503, "");
            Assert.True(busy.Retryable); Assert.Equal("verification_failed", busy.ErrorCode);
            Assert.EndsWith("Doğrulama servisinin adresi bulunamadı.", Fail(404, "").Message);
        }
    }
}
