/*
 * Drives OnlineClientR76226 against a loopback OnlineServerR76226 from OnlineRoom. The client is
 * checked only through properties it updates as the server replies, so every step polls with Wait
 * until the expected value appears. The tests cover the path from room creation through ready,
 * loading and play to a landed basic attack, a refused room code, and a dropped guest getting its
 * seat back with its resume token.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Bradaza.Online.R76226;
using Xunit;

namespace Bradaza.Tests.Online
{
    public class OnlineClientTests
    {
        /// <summary>
        /// Calls read every 20 ms and returns the first value that passes done; after the given
        /// seconds (10 by default) it throws TimeoutException. Returning the value lets a test read
        /// the state it waited for.
        /// </summary>
        static T Wait<T>(Func<T> read, Func<T, bool> done, int seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (true) { T value = read(); if (done(value)) return value; if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException(); Thread.Sleep(20); }
        }

        /// <summary>
        /// Connects to the server's port on the loopback address; the remaining arguments are
        /// passed as they stand.
        /// </summary>
        static OnlineClientR76226 Client(OnlineServerR76226 server, OnlineHelloR76226 hello) { return new OnlineClientR76226("127.0.0.1", server.Port, hello, false, null); }

        [Fact]
        public void FourClientsReachPlayingAndABasicAttackInRangeLowersHp()
        {
            // A 2 m spawn gap instead of the default 44 m puts the two sides' spawns at x = -1 and
            // x = 1.
            using (var server = OnlineRoom.Start(spawnGap: 2f))
            {
                // The first client creates the room; the list lets three joiners be added once its
                // code is known.
                var clients = new[] { Client(server, OnlineRoom.Hello("p0", true)) }.ToList();
                try
                {
                    // Joiners need the room code, which only arrives in the host's Welcome.
                    string code = Wait(() => clients[0].Welcome, w => w != null).RoomCode;
                    for (int i = 1; i < 4; i++) clients.Add(Client(server, OnlineRoom.Hello("p" + i, false, code)));
                    // ToggleReady is called only after CanSetReady turns true, and must return a
                    // positive value.
                    foreach (var c in clients) { Wait(() => c.CanSetReady, r => r); Assert.True(c.ToggleReady() > 0); }
                    foreach (var c in clients) Wait(() => c.IsReady, r => r);
                    Assert.Equal("Hazır", clients[0].ReadyLabel);
                    // Loading gets 40 s because the ready countdown runs first; the server tests
                    // expect it to begin between 25 and 30 s.
                    Wait(() => clients[0].Lobby, l => l.Phase == OnlinePhaseR76226.Loading, 40);
                    foreach (var c in clients) Assert.True(c.Loaded() > 0);
                    var lobby = Wait(() => clients[0].Lobby, l => l.Phase == OnlinePhaseR76226.Playing);
                    // The attacker is found by seat, since the server decides the team and slot of
                    // each joiner.
                    var attacker = clients.Single(c => c.LocalSeat.Team == 0 && c.LocalSeat.Slot == 0);
                    int target = lobby.Seats.Single(s => s.Team == 1 && s.Slot == 0).PlayerId, me = attacker.Welcome.PlayerId;
                    // Attacking waits for the first snapshot.
                    Wait(() => attacker.Latest, s => s != null);
                    int sequence = attacker.Basic(target, 7);
                    // The result is matched by the sequence Basic returned, so an earlier result
                    // can't be mistaken for it.
                    Assert.True(Wait(() => attacker.LastResult, r => r != null && r.Sequence == sequence).Accepted);
                    // Waits for a snapshot event of kind 3 whose source is the attacker and whose
                    // target is the chosen enemy.
                    var hit = Wait(() => attacker.Latest, s => s.Events.Any(e => e.Kind == 3 && e.SourceId == me && e.TargetId == target));
                    Assert.True(hit.Find(target).Hp < hit.Find(target).MaxHp);
                    Assert.True(Wait(() => attacker.PingMilliseconds, p => p >= 0) >= 0);
                }
                finally { clients.ForEach(c => c.Dispose()); }
            }
        }

        /// <summary>
        /// A join with an unknown room code must end with a closed, disconnected client whose
        /// Status carries the server's refusal text.
        /// </summary>
        [Fact]
        public void AWrongRoomCodeIsRefusedWithTheServersText()
        {
            using (var server = OnlineRoom.Start())
            using (var client = Client(server, OnlineRoom.Hello("ayla", false, "NOPE42")))
            {
                Wait(() => client.IsClosed, c => c);
                Assert.Equal("Oda bulunamadı.", client.Status);
                Assert.False(client.Connected);
            }
        }

        /// <summary>
        /// A guest joins, disconnects and rejoins with the ResumeToken from its Welcome. It must
        /// get the same PlayerId, and the lobby must still hold just two seats.
        /// </summary>
        [Fact]
        public void ADroppedClientResumesItsSeat()
        {
            using (var server = OnlineRoom.Start())
            using (var host = Client(server, OnlineRoom.Hello("host", true)))
            {
                string code = Wait(() => host.Welcome, w => w != null).RoomCode;
                var first = Client(server, OnlineRoom.Hello("guest", false, code));
                var welcome = Wait(() => first.Welcome, w => w != null);
                first.Dispose();
                // The guest's seat must stay in the lobby, marked not connected, before the resume
                // is tried.
                Wait(() => host.Lobby, l => l.Find(welcome.PlayerId) != null && !l.Find(welcome.PlayerId).Connected);
                var resume = OnlineRoom.Hello("guest", false, code); resume.ResumeToken = welcome.ResumeToken;
                using (var again = Client(server, resume))
                {
                    Assert.Equal(welcome.PlayerId, Wait(() => again.Welcome, w => w != null).PlayerId);
                    // Waits until the host's lobby shows the seat connected again.
                    Assert.True(Wait(() => host.Lobby, l => l.Find(welcome.PlayerId).Connected).Seats.Length == 2);
                }
            }
        }
    }
}
