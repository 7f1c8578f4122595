using Bradaza.HeroRoom.R40;

namespace Bradaza.Core
{
    /// <summary>
    /// R38.1 sahne akışı: oturum açmış oyuncuyu yalnız ana menü, açık dünya ve kahraman odası taşır.
    /// Intro, açılış ya da adsız sahneler oturumu ana menüye devreder.
    /// </summary>
    public static class BradazaSceneFlowR381
    {
        /// <summary>
        /// Names are compared exactly and are case-sensitive. Any other name, including null or
        /// empty, returns true.
        /// </summary>
        public static bool NeedsMainMenu(string sceneName)
        {
            return sceneName != "Bradaza_MainMenu" &&
                   sceneName != "Bradaza_LargeWorld_R26_AcikDunya 1" &&
                   sceneName != BradazaHeroRoomFlowR40.Name;
        }
    }
}
