// The intro hands over to the main menu, whose rows follow the account's sign-in state; the scene flow's NeedsMainMenu.
using System.Linq;
using Bradaza.Account;
using Bradaza.Core;
using Bradaza.HeroRoom.R40;
using Bradaza.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Bradaza.Tests.Game
{
    public sealed partial class GameTests
    {
        /// <summary>
        /// Step(10) runs first inside the game, after the out-of-process player test. Six seconds
        /// of frames let the intro finish and load the menu.
        /// </summary>
        [Fact, Step(10)]
        public void IntroHandsOverToTheMainMenu()
        {
            game.Frames(6f);
            Assert.Equal("Bradaza_MainMenu", SceneManager.GetActiveScene().name);
            // Exactly one menu instance is expected, so the handover must not create a duplicate.
            Assert.Single(Object.FindObjectsByType<BradazaMainMenuR34>(FindObjectsSortMode.None));
            // The intro's completion line is looked for among the messages captured by GameHost's
            // log handler.
            Assert.Contains(game.Log, l => l.Contains("TALMELIX Games introsu tamamlandı."));
        }

        [Fact, Step(11)]
        public void MenuRowsFollowSignInAndEnterWorldLoadsTheWorld()
        {
            var menu = Object.FindAnyObjectByType<BradazaMainMenuR34>().transform;
            var content = menu.Find("Authenticated_Menu_Content"); var rows = content.GetComponentsInChildren<Button>();
            var quit = menu.Find("Menu_ÇIKIŞ").GetComponent<Button>(); var status = menu.Find("Hesap_Durumu").GetComponent<Text>();
            // One frame lets the menu apply the current sign-in state before it is read.
            PlayerLoopHost.Step();
            Assert.True(rows.Length >= 4);                                                              // its four rows and the 4v4 row the R76.1 menu adds
            // While signed out, the content group and every row are not interactable, but the quit
            // button stays usable.
            Assert.False(content.GetComponent<CanvasGroup>().interactable); Assert.All(rows, r => Assert.False(r.IsInteractable()));
            Assert.True(quit.IsInteractable());
            Assert.Equal("Bu başlatıcı bağlantısı Windows içindir.", status.text);

            var account = BradazaAccountRuntimeR33.Instance;
            Assert.True(account.AcceptLauncherSessionR35(GameHost.Register(out string name)));
            // After authentication one more frame is stepped so the menu updates its rows and
            // status text.
            Assert.True(game.StepUntil(() => account.IsAuthenticated)); PlayerLoopHost.Step();
            Assert.True(content.GetComponent<CanvasGroup>().interactable); Assert.All(rows, r => Assert.True(r.IsInteractable()));
            Assert.Equal("Hesap bağlandı: " + name, status.text);

            // Entering the world loads the world scene within 10 seconds. Tests from Step(20)
            // onward start in that scene.
            game.Click((RectTransform)rows.Single(r => r.name == "Menu_DÜNYAYA_GİR").transform);
            Assert.True(game.StepUntil(() => SceneManager.GetActiveScene().name == "Bradaza_LargeWorld_R26_AcikDunya 1", 10));
        }

        [Fact, Step(12)]
        public void NeedsMainMenuOnlyOutsideMenuWorldAndHeroRoom()
        {
            foreach (var scene in new[] { "Bradaza_MainMenu", "Bradaza_LargeWorld_R26_AcikDunya 1", BradazaHeroRoomFlowR40.Name })
                Assert.False(BradazaSceneFlowR381.NeedsMainMenu(scene), scene);
            // Every other name needs the menu, including empty, null and a name that only begins
            // with the menu scene's name, so the check is an exact-name match.
            foreach (var scene in new[] { "Bradaza_TormeTo_Intro_R76232", "", null, "Bradaza_MainMenu_Eski" })
                Assert.True(BradazaSceneFlowR381.NeedsMainMenu(scene), scene ?? "null");
        }
    }
}
