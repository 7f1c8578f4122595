/*
 * Static hooks clear the scene-load subscription before any scene loads, then subscribe once after
 * the first load; each scene load creates a host object only if none exists. The host checks once
 * per unscaled second for a HeroRosterController, adds the eagle mount component to it if that is
 * missing, and then destroys itself.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.EagleMount.R57 {
    public sealed class BradazaEagleBootstrapR57:MonoBehaviour{
        static bool subscribed;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset(){SceneManager.sceneLoaded-=OnSceneLoaded;subscribed=false;}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartScanning(){if(!subscribed){SceneManager.sceneLoaded+=OnSceneLoaded;subscribed=true;}SpawnScanner();}
        static void OnSceneLoaded(Scene ignored,LoadSceneMode mode){SpawnScanner();}
        static void SpawnScanner(){if(FindAnyObjectByType<BradazaEagleBootstrapR57>()==null){var host=new GameObject("R57_EagleMount_Bootstrap");host.AddComponent<BradazaEagleBootstrapR57>();}}
        float nextScan;
        void Update(){
            if(Time.unscaledTime<nextScan)return;
            nextScan=Time.unscaledTime+1f;
            var roster=FindAnyObjectByType<Bradaza.Player.HeroRosterController>();if(roster==null)return;
            if(roster.GetComponent<BradazaEagleMountR57>()==null)roster.gameObject.AddComponent<BradazaEagleMountR57>();
            Destroy(gameObject);
        }
    }
}
