/*
 * Adds this component to the object that holds the player profile, after the first scene loads and
 * again after every later scene load. The coroutine then waits until the profile is initialized, a
 * hero is selected and no hero selection screen is open, pauses one real-time second and, in the
 * editor only, puts the profile into test mode.
 */
using System.Collections;
using Bradaza.Player;
using Bradaza.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.Gameplay.R41
{
    /// <summary>Bağımsız editör test profili: seçili kahraman seviye 10.</summary>
    public sealed class BradazaHeroTestPaceR41 : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Removing the handler before adding it keeps a single subscription if Install runs
            // more than once.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            Attach();
        }
        static void SceneLoaded(Scene scene, LoadSceneMode mode) { Attach(); }
        static void Attach()
        {
            BradazaProfileR32 profile=Object.FindAnyObjectByType<BradazaProfileR32>();
            // Checking for an existing copy stops a second component being added on each scene
            // load.
            if(profile!=null && profile.GetComponent<BradazaHeroTestPaceR41>()==null)
            profile.gameObject.AddComponent<BradazaHeroTestPaceR41>();
        }

        IEnumerator Start()
        {
            BradazaProfileR32 profile=GetComponent<BradazaProfileR32>();
            HeroRosterController roster=GetComponent<HeroRosterController>();
            if(profile==null || roster==null) yield break;

            // Polls once per frame.
            while(!profile.IsInitialized || roster.CurrentHero==null ||
                  HeroSelectionScreen.ActiveScreen!=null)
                yield return null;
            // Real-time waiting still elapses when the time scale is zero.
            yield return new WaitForSecondsRealtime(1f);
            // The hero may have been cleared during the wait, so this is checked again.
            if(roster.CurrentHero==null) yield break;

            // Skipping when TestMode is already set keeps EnterTestMode from being called twice.
            if(Application.isEditor && !profile.TestMode)
            {
                profile.EnterTestMode();
                Debug.Log("[BRADAZA R41] Editör test profili: seçilen kahraman seviye 10. Normal hesap XP'si değişmedi.");
            }
        }
    }
}
