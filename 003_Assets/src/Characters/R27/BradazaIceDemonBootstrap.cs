/*
 * Creates one persistent host before the first scene loads. The host keeps polling the scene:
 * about every 0.75 s it attaches a whip component to each NPC with character id K04, and about
 * every 0.12 s it attaches a bridge component to each avalanche effect. The GetComponent checks
 * stop any object from getting a second copy.
 */
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bradaza.Characters.R27 {
    public sealed class BradazaIceDemonBootstrapR50 : MonoBehaviour {
        float nextNpcScan, nextSpellScan;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install() {
            if(Object.FindAnyObjectByType<BradazaIceDemonBootstrapR50>()!=null) return;
            var host=new GameObject("Bradaza_R50_Buz_Iblisi_Gorselleri");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<BradazaIceDemonBootstrapR50>();
        }

        void Update() {
            if(Time.unscaledTime>=nextNpcScan) {
                // Unscaled time keeps the scans running while the game is paused or slowed.
                nextNpcScan=Time.unscaledTime+.75f;
                foreach(var npc in Object.FindObjectsByType<BradazaCharacterNpcR27>())
                    if(npc!=null&&npc.CharacterId=="K04"&&npc.GetComponent<BradazaIceDemonWhipR50>()==null)
                        npc.gameObject.AddComponent<BradazaIceDemonWhipR50>();
            }
            if(Time.unscaledTime>=nextSpellScan) {
                nextSpellScan=Time.unscaledTime+.12f;
                foreach(var fx in Object.FindObjectsByType<BradazaAvalancheFxR08>())
                    if(fx!=null&&fx.GetComponent<BradazaFrostAvalancheBridgeR50>()==null)
                        fx.gameObject.AddComponent<BradazaFrostAvalancheBridgeR50>();
            }
        }
    }
}
