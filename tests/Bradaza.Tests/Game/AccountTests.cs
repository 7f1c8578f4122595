// The account runtime as the game creates it, against the account/game-server stand-in.
using System.Linq;
using Bradaza.Account;
using Bradaza.HeroRoom.R53;
using Bradaza.MainMenu;
using Bradaza.Online.R76226;
using Bradaza.Player;
using Bradaza.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Bradaza.Tests.Game
{
    public sealed partial class GameTests
    {
        /// <summary>
        /// The profile each SignIn stores for a fresh account before the runtime sees it: 321 gold,
        /// last hero Dorn, and one hero entry at level 3 with 10 experience. Later asserts expect
        /// these exact numbers back from the scene profile, the room profile and the saved cloud
        /// profile.
        /// </summary>
        static readonly object cloud = new { gold = 321, lastHeroId = "Dorn", localProfileId = "", heroes = new[] { new { heroId = "Dorn", level = 3, experience = 10 } } };

        // A new account holding the cloud profile above, signed in through the launcher session the runtime accepts.
        BradazaAccountRuntimeR33 SignIn(out string token, out string name)
        {
            // Register returns the bearer token of a newly named account, so each sign-in starts
            // from an account no earlier test has changed.
            token = GameHost.Register(out name);
            // The profile is saved before the runtime takes the token, so it is already there when
            // the runtime loads the account's profile during sign-in. The reply's ok flag must be
            // true or the helper fails here.
            Assert.True(GameHost.Post(GameHost.Api + "profile_save.php", new { profile = cloud }, token).GetProperty("ok").GetBoolean());
            var account = BradazaAccountRuntimeR33.Instance;
            // A true return only means the token was accepted for checking. Authentication
            // finishes later over the network, which is why frames are stepped next.
            Assert.True(account.AcceptLauncherSessionR35(token));
            // StepUntil gives up after 20 real seconds, so a server that never answers fails the
            // test instead of hanging it.
            Assert.True(game.StepUntil(() => account.IsAuthenticated));
            return account;
        }

        /// <summary>
        /// Step(20) places this after the menu tests, so the world scene entered in Step(11) is the
        /// active scene.
        /// </summary>
        [Fact, Step(20)]
        public void LauncherSessionSignsInAndAppliesTheCloudProfile()
        {
            // The profile component exists before sign-in so the runtime has a scene profile to
            // fill. In finally it is destroyed and one frame is stepped, so Destroy has taken
            // effect before the next test.
            var hero = new GameObject("GT_Hero"); var profile = hero.AddComponent<BradazaProfileR32>();
            try
            {
                var account = SignIn(out _, out string name);
                Assert.Equal(name, account.Username);
                // Being authenticated is not enough. Gold is read only once IsSceneProfileReadyR37
                // reports that the cloud profile has reached the scene.
                Assert.True(game.StepUntil(() => account.IsSceneProfileReadyR37));
                Assert.Equal(321, profile.Gold); Assert.Equal("Dorn", profile.SavedHeroId);
                Assert.Equal(321, account.ReadRoomProfileR40().gold);
            }
            finally { Object.Destroy(hero); PlayerLoopHost.Step(); }
        }

        [Fact, Step(21)]
        public void BadSessionsAreRefusedWithTheirMessage()
        {
            var account = BradazaAccountRuntimeR33.Instance;
            // A malformed token is refused at once. The call returns false, the runtime stays
            // signed out, and the status message is set without any frame being stepped.
            Assert.False(account.AcceptLauncherSessionR35("not-a-session-token"));
            Assert.False(account.IsAuthenticated); Assert.Equal("Oturum bilgisi geçersiz.", account.LauncherStatusR35);
            Assert.True(account.AcceptLauncherSessionR35(new string('a', 64)));                          // well formed, never issued
            // A 64-character token passes the format check and starts a server lookup. Waiting
            // until the status leaves the loading message waits for that lookup's answer.
            Assert.True(game.StepUntil(() => account.LauncherStatusR35 != "Hesap profili yükleniyor…"));
            Assert.False(account.IsAuthenticated); Assert.Equal("Oturum geçersiz. Lütfen yeniden giriş yap.", account.LauncherStatusR35);
            // The ticket request made while signed out is answered synchronously with ok false, so
            // reply is read without stepping any frames.
            BradazaOnlineTicketReplyR76226 reply = null; account.RequestOnlineTicketR76226("Dorn", r => reply = r);
            Assert.False(reply.ok); Assert.Equal("Çevrimiçi oyun için hesap oturumu gerekli.", reply.message);
        }

        [Fact, Step(22)]
        public void SaveAndReturnToMenuStoresTheProfile()
        {
            // This relies on Step(11) having entered the world scene.
            Assert.Equal("Bradaza_LargeWorld_R26_AcikDunya 1", SceneManager.GetActiveScene().name);
            var hero = new GameObject("GT_Hero", typeof(HeroProgression)); var profile = hero.AddComponent<BradazaProfileR32>();
            var account = SignIn(out string token, out _);
            Assert.True(game.StepUntil(() => account.IsSceneProfileReadyR37));
            // Switching the active hero to Azhar is what the save below must record as lastHeroId
            // and as a new hero entry.
            profile.ActivateHero("Azhar");
            var r54 = GameObject.Find("R54_Menu_Canvas").transform;
            // The 0.05 s of frames after opening the menu lets the panel come up before its
            // confirm button, found among inactive children too, is clicked.
            game.Click((RectTransform)r54.Find("MenuButton")); game.Frames(.05f);
            game.Click((RectTransform)r54.GetComponentsInChildren<RectTransform>(true).Single(t => t.name == "Onayla"));
            Assert.True(game.StepUntil(() => SceneManager.GetActiveScene().name == "Bradaza_MainMenu"));
            // Reads the profile the server now holds for this token, independently of the runtime.
            var stored = GameHost.Post(GameHost.Api + "session_profile.php", new { }, token).GetProperty("profile");
            Assert.Equal("Azhar", stored.GetProperty("lastHeroId").GetString()); Assert.Equal(321, stored.GetProperty("gold").GetInt32());
            // Heroes are compared in order as id:level:experience. Dorn keeps 3 and 10 from the
            // stored profile, and Azhar is appended at level 1 with 0 experience.
            Assert.Equal(new[] { "Dorn:3:10", "Azhar:1:0" }, stored.GetProperty("heroes").EnumerateArray().Select(h => h.GetProperty("heroId").GetString() + ":" + h.GetProperty("level") + ":" + h.GetProperty("experience")));

            var rows = Object.FindAnyObjectByType<BradazaMainMenuR34>().transform.Find("Authenticated_Menu_Content").GetComponentsInChildren<Button>();   // enter the world again
            game.Click((RectTransform)rows.Single(r => r.name == "Menu_DÜNYAYA_GİR").transform);
            Assert.True(game.StepUntil(() => SceneManager.GetActiveScene().name == "Bradaza_LargeWorld_R26_AcikDunya 1", 10));
            var again = new GameObject("GT_Hero", typeof(HeroProgression)).AddComponent<BradazaProfileR32>();
            // A newly created profile is not ready at first, so readiness is tracked per scene
            // profile and not just once per sign-in.
            Assert.False(account.IsSceneProfileReadyR37);                                                // the new scene's profile: not yet the cloud's
            Assert.True(game.StepUntil(() => account.IsSceneProfileReadyR37));
            // The reloaded scene profile takes its last hero and gold from what the earlier save
            // stored.
            Assert.Equal("Azhar", again.SavedHeroId); Assert.Equal(321, again.Gold);
        }

        [Fact, Step(23)]
        public void OnlineTicketIsIssuedAndVerified()
        {
            var account = SignIn(out _, out string name);
            BradazaOnlineTicketReplyR76226 reply = null; account.RequestOnlineTicketR76226("Dorn", r => reply = r);
            Assert.True(game.StepUntil(() => reply != null));
            // The ticket must be exactly 64 lowercase hex characters. If ok is false, the reply's
            // message appears in the failure output.
            Assert.True(reply.ok, reply.message); Assert.Matches("^[0-9a-f]{64}$", reply.ticket);
            // The ticket is checked through the account API's verify endpoint, outside the
            // runtime, and its claims must match the signed-in account.
            var verifier = new OnlineTicketHttpR76237(GameHost.Api + "online_verify.php");
            var claims = verifier.Verify(reply.ticket);
            Assert.Equal(account.AccountId, claims.AccountId); Assert.Equal(name, claims.Username);
            // A well-formed ticket that was never issued throws, carrying the error code
            // invalid_ticket.
            var refused = Assert.Throws<OnlineTicketVerificationExceptionR76226>(() => verifier.Verify(new string('b', 64)));
            Assert.Equal("invalid_ticket", refused.ErrorCode);
        }

        [Fact, Step(24)]
        public void HeroRoomStateLoadsAndEquippingAnswers()
        {
            var account = SignIn(out string token, out _); var room = BradazaRoomStateR53.Instance;
            Assert.True(game.StepUntil(() => room.Ready && !room.Busy));
            // Only heroes present in the loaded profile are selectable. Dorn is in the cloud
            // profile and Azhar is not.
            Assert.True(BradazaRoomStateR53.CanSelect("Dorn")); Assert.False(BradazaRoomStateR53.CanSelect("Azhar"));
            // Each accepted equip raises loadoutRevision by one, so the first equip should leave
            // it at revision + 1.
            long revision = room.State.loadoutRevision;
            // A true return means the request was sent. The result arrives later and is seen
            // through Busy and State.
            Assert.True(room.Equip("Dorn", "weapon", ""));
            Assert.True(game.StepUntil(() => !room.Busy && room.State.loadoutRevision == revision + 1)); Assert.Null(room.Error);

            // This server-side change is made with the correct revision, moving the server to
            // revision + 2 while the room still holds revision + 1.
            GameHost.Post(GameHost.GameServer + "room_equip.php", new { heroId = "Dorn", slot = "body", instanceId = "", expectedRevision = revision + 1 }, token);   // changed elsewhere
            Assert.True(room.Equip("Dorn", "weapon", ""));                                               // sent with the stale revision
            Assert.True(game.StepUntil(() => room.Error != null));
            Assert.Equal("Ekipman başka bir yerde değişti; yeniden yükleniyor.", room.Error);
            // After the conflict the room reloads its state, ending at the server's revision + 2.
            Assert.True(game.StepUntil(() => !room.Busy && room.State.loadoutRevision == revision + 2));   // revision_conflict reloads the state
        }
    }
}
