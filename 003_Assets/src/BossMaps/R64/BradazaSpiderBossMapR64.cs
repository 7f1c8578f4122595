/*
 * Adds an optional timed spider-boss run to one open-world scene. A static scene hook creates one
 * instance when a boss prefab link is found, and Update then places an entry gate near the player.
 * Entering builds a generated arena far from the world at MapOrigin, moves the player there and
 * darkens the fog. Three corridor waves of shrunken copies of the boss prefab must be cleared, and
 * each cleared wave disables the next web barrier before the boss spawns in a round room.
 * Combatant Died, Damaged and Respawned events move the run between states, and Leave tears
 * everything down while the gate stays.
 */
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.CameraSystem;
using Bradaza.Core;
using Bradaza.Player;
using Bradaza.Loot.R36;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using System;

namespace Bradaza.BossMaps.R64
{
    /// <summary>12 dakikalık herkese açık Dev Örümcek alanı. Hesap/sunucu ödülü bilerek eklenmiyor.</summary>
    public sealed class BradazaSpiderBossMapR64 : MonoBehaviour
    {
        /// <summary>
        /// Run length in seconds: 12 × 60 = 720.
        /// </summary>
        const float RunSeconds = 12f*60f;
        /// <summary>
        /// Kills needed per corridor stage; the array length (3) is also the stage count, and
        /// corridorStage reaching 3 means the boss stage.
        /// </summary>
        static readonly int[] WaveTargets = {4,5,6};
        /// <summary>
        /// Local x of each stage's spawn nest; SpawnAtCurrentNest steps further along x from here
        /// as more spiders spawn.
        /// </summary>
        static readonly float[] WaveNests = {-54,-35,-14};
        /// <summary>
        /// Local x of the three web barriers; barrier g is switched off when stage g+1 begins.
        /// </summary>
        static readonly float[] BarrierPositions = {-43,-22,8};
        /// <summary>
        /// MapOrigin is the world position of the arena root; EntryLocal and BossLocal are local
        /// offsets that Ground lifts onto the generated terrain.
        /// </summary>
        static bool registered; static readonly Vector3 MapOrigin=new Vector3(1220,220,1210), EntryLocal=new Vector3(-70,0,0), BossLocal=new Vector3(38,0,0);
        /// <summary>
        /// corridorStage runs 0..3, nextStageAt is non-zero only while a stage change is pending,
        /// and waveSpawned/waveKills count within the current stage. transientAssets collects every
        /// generated mesh, material, texture and cloned definition so Leave can destroy them.
        /// gateAssets holds only the gate's assets, which outlive a run.
        /// </summary>
        GameObject bossPrefab; PlayerMotor player; Combatant playerActor,bossActor; BradazaCharacterNpcR27 bossBrain; BradazaCharacterSkillsR29 bossSkills; BradazaSpiderVenomR64 bossVenom; BradazaSpiderPulseR66 bossPulse; GameObject gate,arena; readonly List<Combatant> smallSpiders=new List<Combatant>(); readonly HashSet<Combatant> defeatedSpiders=new HashSet<Combatant>(); readonly GameObject[] webGates=new GameObject[3]; Vector3 returnPoint; long runStartedAtUtc; float endAt,completedAt,nextLookup; int deaths,smallSpidersSpawned,corridorStage,waveKills,waveSpawned; float nextSpiderWave,nextStageAt; bool bossAwake,enraged,exitAfterRespawn,running,completed,savedFog,fogWasEnabled; Color fogWasColor; FogMode fogWasMode; float fogWasStart,fogWasEnd; readonly List<UnityEngine.Object> transientAssets=new List<UnityEngine.Object>(),gateAssets=new List<UnityEngine.Object>();
        /// <summary>
        /// Created lazily inside OnGUI, because GUI.skin can only be read there.
        /// </summary>
        GUIStyle headline,small,timerStyle;

        /// <summary>
        /// Unsubscribing before subscribing keeps repeated calls from adding SceneLoaded twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Register(){SceneManager.sceneLoaded -= SceneLoaded;SceneManager.sceneLoaded+=SceneLoaded;registered=true;}
        /// <summary>
        /// Runs SceneLoaded directly for the scene that is already active; the duplicate check in
        /// SceneLoaded stops a second instance if the event also fired.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void CurrentScene(){if(!registered)Register();SceneLoaded(SceneManager.GetActiveScene(),LoadSceneMode.Single);}

        static void SceneLoaded(Scene scene,LoadSceneMode _)
        {
            // Acts only for one exact scene name and only when no instance exists yet, so at most
            // one component lives per scene.
            if(scene.name!="Bradaza_LargeWorld_R26_AcikDunya 1"||FindAnyObjectByType<BradazaSpiderBossMapR64>()!=null)return;
            // The prefab reaches this class through a component on a Resources asset; a missing
            // asset or component leaves link null.
            var reference=Resources.Load<GameObject>("BradazaBossMapR64/SpiderBossReference");var link=reference!=null?reference.GetComponent<BradazaSpiderBossLinkR64>():null;
            // Without a prefab nothing is created, so no gate ever appears in that scene.
            if(link==null||link.bossPrefab==null){Debug.LogWarning("[BRADAZA R64] K02 boss prefab baglantisi yok; orumcek kapisi acilmadi.");return;}
            // Only the prefab is assigned here; Update does the rest once a player exists.
            var go=new GameObject("R64_Orumcek_Ini");go.AddComponent<BradazaSpiderBossMapR64>().bossPrefab=link.bossPrefab;
        }

        void Update()
        {
            // While no player is known, it searches at most every 0.5 unscaled seconds and hooks
            // the player's death and respawn events when found.
            if(player==null && Time.unscaledTime>=nextLookup){nextLookup=Time.unscaledTime+.5f;player=FindAnyObjectByType<PlayerMotor>();if(player!=null){playerActor=player.GetComponent<Combatant>();if(playerActor!=null){playerActor.Died+=PlayerDied;playerActor.Respawned+=PlayerRespawned;}}}
            if(player==null||playerActor==null)return;
            // The gate is built once and is not destroyed by Leave, so this runs again only if the
            // gate object is gone.
            if(gate==null&&!running)BuildGate();
            if(!running){
                // F8 enters from anywhere, subject to the same liveness, pause, hero-screen and
                // input-suppression checks.
                if(playerActor.IsAlive && Time.timeScale>0 && HeroSelectionScreen.ActiveScreen==null && !BradazaPointerUtility.InputSuppressed && Keyboard.current!=null && Keyboard.current.f8Key.wasPressedThisFrame) { Enter(); return; }
                // Otherwise entry needs F within 6 horizontal units of the gate; while not
                // running, this line always ends the frame.
                if(gate!=null&&playerActor.IsAlive&&Time.timeScale>0&&FlatDistance(player.transform.position,gate.transform.position)<6&&PressedF())Enter();return;
            }
            // Deadline reached before the boss died: the run fails.
            if(!completed && Time.time>=endAt){Leave("Sure doldu. Orumcek Ini basarisiz.");return;}
            // After a win the player has 55 seconds to loot before being sent back.
            if(completed && Time.time-completedAt>55){Leave("Ganimet suresi bitti. Dunyaya donuldu.");return;}
            if(!completed && playerActor.IsAlive)
            {
                // Holds the player's offset from MapOrigin along world x, the axis the corridor
                // runs along.
                float z=player.transform.position.x-MapOrigin.x;
                // Before the boss stage, a pending nextStageAt advances the stage; otherwise the
                // 7.5-second top-up spawns more spiders. Once BeginWave(3) has spawned the boss,
                // it wakes when the player reaches local x 13, 25 units short of the boss at x 38.
                if(corridorStage<WaveTargets.Length){if(nextStageAt>0 && Time.time>=nextStageAt)BeginWave(corridorStage+1);else if(nextStageAt<=0 && Time.time>=nextSpiderWave)SpawnSpiderWave();}
                else if(!bossAwake&&z>=13)AwakenBoss();
            }
            // Leave can be reached inside the block above (SpawnBoss failing), so the remaining
            // checks are skipped once the run has ended.
            if(!running)return;
            // A fall more than 12 units below the arena origin puts the player back at the entry.
            if(playerActor.IsAlive&&player.transform.position.y<MapOrigin.y-12)Teleport(EntryPoint());
            // The terrain grid spans about x −84..88 and z −67..67, so straying past 85 horizontal
            // units resets the player to the entry.
            if(playerActor.IsAlive&&FlatDistance(player.transform.position,MapOrigin)>85)Teleport(EntryPoint());
            // Pressing F within 5 units of the entry leaves, whether the run is won or not.
            if(playerActor.IsAlive&&FlatDistance(player.transform.position,EntryPoint())<5&&PressedF())Leave(completed?"Orumcek Ini tamamlandi.":"Orumcek Ininden ayrildin.");
        }

        /// <summary>
        /// Edge-triggered, so holding F fires only on the frame it goes down.
        /// </summary>
        static bool PressedF() => Keyboard.current!=null && Keyboard.current.fKey.wasPressedThisFrame;
        /// <summary>
        /// Horizontal distance; height differences are ignored.
        /// </summary>
        static float FlatDistance(Vector3 a,Vector3 b){var d=new Vector2(a.x-b.x,a.z-b.z);return d.magnitude;}

        void BuildGate()
        {
            // Aims 15 units along +Z from the player at the player's height, then casts 110 units
            // down from 50 above. Mask ~4 excludes layer 2, the built-in Ignore Raycast layer.
            var anchor=player.transform.position+Vector3.forward*15f;anchor.y=player.transform.position.y;float bestRayDistance=float.PositiveInfinity;
            // Only colliders whose names contain Terrain or Ground with a normal y of at least
            // 0.75 (slope under about 41°) count. The hit closest in height to the player wins,
            // and with no match the player's height is kept.
            foreach(var hit in Physics.RaycastAll(anchor+Vector3.up*50,Vector3.down,110,~4,QueryTriggerInteraction.Ignore))
                if((hit.collider.name.Contains("Terrain")||hit.collider.name.Contains("Ground"))&&hit.normal.y>=.75f)
                {float d=Mathf.Abs(hit.point.y-player.transform.position.y);if(d<bestRayDistance){bestRayDistance=d;anchor.y=hit.point.y;}}
            // The gate lives at scene level, outside the arena, so it survives a run.
            gate=new GameObject("R64_Orumcek_Ini_Girisi");gate.transform.position=anchor;
            var stone=NewMaterial("R64_Kapi_Tasi",new Color(.16f,.18f,.16f));
            var light=NewMaterial("R64_Kapi_Isigi",new Color(.33f,.66f,.39f));
            Block(gate.transform,"Sol sutun",new Vector3(-2.4f,2,0),new Vector3(1.1f,4,1.2f),stone);
            Block(gate.transform,"Sag sutun",new Vector3(2.4f,2,0),new Vector3(1.1f,4,1.2f),stone);
            Block(gate.transform,"Ust kirik kemer",new Vector3(0,4.2f,0),new Vector3(5.8f,1,1.2f),stone);
            // Nine flat glowing stones on a 2.8-unit circle, 40° apart.
            for(int i=0;i<9;i++){float a=i*Mathf.PI*2/9;Rock(gate.transform,new Vector3(Mathf.Cos(a)*2.8f,.1f,Mathf.Sin(a)*2.8f),new Vector3(.6f,.16f,.6f),light,false);}
            Sphere(gate.transform,"Giris isigi",new Vector3(0,1.9f,0),new Vector3(.6f,2.2f,.5f),light,false);
            // Moves the gate's materials and meshes out of transientAssets so Leave does not
            // destroy what the gate still renders; OnDestroy frees them.
            gateAssets.AddRange(transientAssets);transientAssets.Clear();
        }

        void Enter()
        {
            // Ignores repeated calls, for example F and the GUI button on the same frame.
            if(running||player==null||playerActor==null||!playerActor.IsAlive)return;
            // Both the boss and the small spiders are instances of this prefab and need its
            // Combatant.
            if(bossPrefab==null || bossPrefab.GetComponent<Combatant>()==null){Debug.LogWarning("[BRADAZA R66] K02 prefabinda Combatant yok; Orumcek Inine giris iptal edildi.");return;}
            // Stores where to send the player back. runStartedAtUtc is in Unix seconds so loot
            // chests from this run can be told apart from older ones.
            returnPoint=player.transform.position;deaths=0;exitAfterRespawn=false;completed=false;runStartedAtUtc=DateTimeOffset.UtcNow.ToUnixTimeSeconds();endAt=Time.time+RunSeconds;
            // The arena and its mesh collider are built before the teleport so the player lands on
            // ground. running is set before BeginWave(0), which spawns into the arena and resets
            // the stage counters.
            arena=new GameObject("R64_Orumcek_Ini_Arazisi");arena.transform.position=MapOrigin;BuildArena(arena.transform);BuildWebGates(arena.transform);player.CancelDestination();playerActor.SetBossEncounterActiveR60(true);running=true;SaveAndSetFog();Teleport(EntryPoint());smallSpidersSpawned=0;bossAwake=false;enraged=false;BeginWave(0);GameSignals.RaiseMessage("Orumcek Ini: Uc yuvayi temizle, 12 dakikada bossu yen. Iki can hakkin var.");
        }

        void SpawnBoss()
        {
            // At most one boss per run; arena must exist as its parent.
            if(arena==null||bossPrefab==null||bossActor!=null)return;
            // Placed 0.3 above the boss point, turned to face −x toward the corridor, and parented
            // to the arena so destroying the arena removes it.
            var boss=Instantiate(bossPrefab,Ground(BossLocal)+Vector3.up*.3f,Quaternion.Euler(0,-90,0),arena.transform);boss.name="K02_Dev_Orumcek_Boss";
            // A prefab instance without Combatant aborts the whole run.
            bossActor=boss.GetComponent<Combatant>();if(bossActor==null){Destroy(boss);Leave("Boss olusturulamadi. Orumcek Ininden cikildi.");return;}
            // Health is scaled now and again one frame later. Venom is wired to the player but
            // disabled until AwakenBoss.
            TuneBoss(boss);StartCoroutine(EnsureBossHealth());bossVenom=boss.AddComponent<BradazaSpiderVenomR64>();bossVenom.Configure(bossActor,playerActor);
            bossVenom.enabled=false;
            // The pulse stays off until the boss drops to half health in BossDamaged.
            bossPulse=boss.AddComponent<BradazaSpiderPulseR66>();bossPulse.Configure(bossActor,playerActor);
            bossPulse.enabled=false;
            // AI and automatic skills stay off so the boss waits idle until woken.
            bossBrain=boss.GetComponent<BradazaCharacterNpcR27>();bossSkills=boss.GetComponent<BradazaCharacterSkillsR29>();if(bossBrain!=null)bossBrain.enabled=false;if(bossSkills!=null)bossSkills.Automatic=false;
            // An existing loot source is reused, otherwise one is added; either way it is flagged
            // as a boss drop.
            bossActor.Died+=BossDied;bossActor.Damaged+=BossDamaged;var drop=boss.GetComponent<Loot.R36.BradazaLootDropSourceR36>();if(drop==null)drop=boss.AddComponent<Loot.R36.BradazaLootDropSourceR36>();drop.Boss=true;
        }

        void BossDamaged(Combatant who,DamageInfo _)
        {
            // The handler may receive other combatants' damage; only the current boss counts.
            if(!running || completed || who!=bossActor)return;
            // Damage landing after the deadline restores the boss and fails the run, even if
            // Update has not yet checked the timer this frame.
            if(Time.time>=endAt){bossActor.RestoreFullHealth();Leave("Sure doldu. Orumcek Ini basarisiz.");return;}
            // Hitting the boss wakes it even if the player never crossed local x 13.
            if(!bossAwake)AwakenBoss();
            // Enrage fires once, at or below 50 % health.
            if(!enraged && bossActor != null && bossActor.IsAlive && bossActor.CurrentHealth>0 && bossActor.HealthNormalized<=.5f)
            {
                // Four extra spiders spawn around x 32 and 45 at z ±9. They are not counted by
                // SpiderDied, which ignores kills once corridorStage has reached 3.
                enraged=true;if(bossVenom!=null)bossVenom.SetEnraged(true);if(bossPulse!=null) bossPulse.enabled=true;SpawnSmallSpider(32,-9);SpawnSmallSpider(32,9);SpawnSmallSpider(45,-9);SpawnSmallSpider(45,9);
                GameSignals.RaiseMessage("Dev Orumcek ikinci evreye gecti: ag ve zehirden uzak dur!");
            }
        }

        void AwakenBoss()
        {
            // Idempotent, and does nothing if the boss is already dead or missing.
            if(bossAwake || bossActor==null || !bossActor.IsAlive)return;bossAwake=true;
            if(bossBrain!=null)bossBrain.enabled=true;if(bossSkills!=null)bossSkills.Automatic=true;
            // Reconfigured with the current player before enabling, in case it changed since
            // spawn.
            if(bossVenom!=null){bossVenom.Configure(bossActor,playerActor);bossVenom.enabled=true;}
            GameSignals.RaiseMessage("Dev Orumcek uyandi! Yerdeki isaretli saldirilardan kac.");
        }

        void BuildWebGates(Transform root)
        {
            // Unlit URP shader, falling back to Sprites/Default when URP is absent.
            var shader=Shader.Find("Universal Render Pipeline/Unlit"); if(shader==null)shader=Shader.Find("Sprites/Default");
            var material=new Material(shader){color=new Color(.45f,.94f,.69f)};transientAssets.Add(material);
            for(int g=0;g<webGates.Length;g++)
            {
                // The barrier's z follows the same sine centerline used by Height. Example x =
                // −43: sin(27 × 0.052) ≈ 0.986, so z ≈ 3.75.
                float x=BarrierPositions[g],z=3.8f*Mathf.Sin((x+70)*.052f);var container=new GameObject("R66_Ag_Kilidi_"+(g+1));container.transform.SetParent(root,false);container.transform.localPosition=new Vector3(x,Height(x,z),z);
                // A 1.4 × 22 × 26 box centred 11 up blocks the whole corridor, whose walking
                // surface is at most about 19 wide. Deactivating the object in BeginWave removes
                // the block.
                var col=container.AddComponent<BoxCollider>();col.center=new Vector3(0,11,0);col.size=new Vector3(1.4f,22,26);webGates[g]=container;
                // Nine slanted vertical strands 3 apart, from z −12 to 12.
                for(int i=0;i<9;i++)AddWebThread(container.transform,"Ag dikey",material,new Vector3(0,.2f,-12+i*3),new Vector3(0,12,-10.5f+i*3),.12f);
                // Three horizontal strands at heights 2.5, 6 and 9.5, each rising 0.4 across.
                for(int i=0;i<3;i++){float y=2.5f+i*3.5f;AddWebThread(container.transform,"Ag yatay",material,new Vector3(0,y,-12),new Vector3(0,y+.4f,12),.075f);}
            }
        }
        static void AddWebThread(Transform parent,string name,Material material,Vector3 from,Vector3 to,float width)
        {
            // Local-space points, so the strand moves and hides with its barrier container.
            var line=new GameObject(name).AddComponent<LineRenderer>();line.transform.SetParent(parent,false);line.useWorldSpace=false;line.positionCount=2;line.SetPosition(0,from);line.SetPosition(1,to);line.widthMultiplier=width;line.sharedMaterial=material;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        void BeginWave(int stage)
        {
            // Old spiders are destroyed and unsubscribed first; stage s opens barrier s−1, so
            // stage 0 opens none.
            ClearSmallSpiders();if(stage>0 && webGates[stage-1]!=null)webGates[stage-1].SetActive(false);
            corridorStage=stage;waveKills=0;waveSpawned=0;nextStageAt=0;
            // Stage 3 is the boss; the message is skipped if SpawnBoss failed and already called
            // Leave.
            if(stage>=WaveTargets.Length){SpawnBoss();if(running)GameSignals.RaiseMessage("Uc yuva temizlendi. Dev Orumcek odasi acildi!");return;}
            // Three spiders spawn at once, four for stage 2 whose target is 6; top-ups start 7.5
            // seconds later.
            int opening=stage==2?4:3;for(int i=0;i<opening;i++)SpawnAtCurrentNest();nextSpiderWave=Time.time+7.5f;
            GameSignals.RaiseMessage("Orumcek yuvasi "+(stage+1)+"/3: "+WaveTargets[stage]+" orumcegi yen ve ag kilidini ac.");
        }
        void SpawnAtCurrentNest()
        {
            // Never spawns more than the stage's target, counting successful spawns.
            if(corridorStage>=WaveTargets.Length||waveSpawned>=WaveTargets[corridorStage])return;
            // Integer division pairs spawns: they alternate z −5.5/+5.5 and move 1.6 along x every
            // second spawn. Stage 0 gives (−54,−5.5), (−54,5.5), (−52.4,−5.5), (−52.4,5.5), …
            float x=WaveNests[corridorStage]+waveSpawned/2*1.6f,z=waveSpawned%2==0?-5.5f:5.5f;
            // The count rises only when a spider was actually created.
            if(SpawnSmallSpider(x,z))waveSpawned++;
        }
        void SpawnSpiderWave()
        {
            nextSpiderWave=Time.time+7.5f;
            // Walks backwards so RemoveAt is safe, dropping null entries and destroying dead
            // bodies.
            for(int i=smallSpiders.Count-1;i>=0;i--){var spider=smallSpiders[i];if(spider==null||!spider.IsAlive){if(spider!=null)Destroy(spider.gameObject);smallSpiders.RemoveAt(i);}}
            // With none alive, all spawned and kills still short, spawning is reopened for the
            // missing kills. Example target 5, spawned 5, kills 3: waveSpawned becomes 3, so two
            // more can appear.
            if(smallSpiders.Count==0&&waveSpawned>=WaveTargets[corridorStage]&&waveKills<WaveTargets[corridorStage])waveSpawned=waveKills;
            // No more than 8 live spiders at once; each tick adds at most two.
            if(smallSpiders.Count>=8)return;
            SpawnAtCurrentNest();if(smallSpiders.Count<8)SpawnAtCurrentNest();
        }
        void SpiderDied(Combatant who,DamageInfo _)
        {
            // HashSet.Add returns false for a second Died from the same spider, so each spider
            // counts once; kills after the corridor stages are ignored.
            if(!running||completed||corridorStage>=WaveTargets.Length||who==null||!defeatedSpiders.Add(who))return;
            waveKills++;if(waveKills<WaveTargets[corridorStage])return;
            // The stage advances 1.5 seconds later in Update, and top-ups pause meanwhile. Extra
            // kills in that gap can push waveKills past the target, which OnGUI clamps.
            nextStageAt=Time.time+1.5f;GameSignals.RaiseMessage("Yuva temizlendi! Ag kilidi aciliyor.");
        }
        void ClearSmallSpiders()
        {
            // Handlers are removed before destruction so the queued deaths are not counted.
            foreach(var spider in smallSpiders)if(spider!=null){spider.Died-=SpiderDied;Destroy(spider.gameObject);}
            smallSpiders.Clear();defeatedSpiders.Clear();
        }
        bool SpawnSmallSpider(float x,float z)
        {
            if(arena==null||bossPrefab==null)return false;
            // Spawned 0.15 above the terrain, facing +x toward the boss room, inside the arena so
            // it is removed with it.
            var spider=Instantiate(bossPrefab,Ground(new Vector3(x,0,z))+Vector3.up*.15f,Quaternion.Euler(0,90,0),arena.transform);
            // The counter runs across the whole run, which keeps names unique; spiders are 55 % of
            // the boss size.
            spider.name="R64_Kucuk_Orumcek_"+(++smallSpidersSpawned);spider.transform.localScale=Vector3.one*.55f;
            var actor=spider.GetComponent<Combatant>();if(actor==null){Destroy(spider);return false;}smallSpiders.Add(actor);actor.Died+=SpiderDied;
            var brain=spider.GetComponent<BradazaCharacterNpcR27>();var anim=spider.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            // The definition is cloned before editing so the shared asset is untouched; the clone
            // is tracked for destruction on Leave.
            if(brain!=null&&brain.Definition!=null){var definition=UnityEngine.Object.Instantiate(brain.Definition);definition.hideFlags=HideFlags.DontSave;definition.displayName="In Orumcegi";definition.visionRange=28;definition.leashRange=44;definition.moveSpeed=3.15f;definition.hitReactionSeconds=.08f;brain.Configure(definition,anim);transientAssets.Add(definition);}
            // Prefab skills are turned off and a bite component takes over, given the current
            // stage index.
            var skills=spider.GetComponent<BradazaCharacterSkillsR29>();if(skills!=null)skills.Automatic=false;spider.AddComponent<BradazaSpiderMinionBiteR64>().Configure(actor,playerActor,corridorStage);
            StartCoroutine(EnsureSmallSpiderHealth(actor));
            return true;
        }
        System.Collections.IEnumerator EnsureSmallSpiderHealth(Combatant spider)
        {
            // Scaling waits one frame and stops if the spider died or was destroyed in between.
            yield return null;
            if(spider == null || !spider.IsAlive)yield break;
            var effects=spider.GetComponent<BradazaCharacterEffectsR29>();
            // The archetype health factor is floored at 0.1; without the effects component it is
            // 1.
            float archetypeMultiplier=effects!=null?Mathf.Max(.1f,effects.Health):1f;
            // Chooses a multiplier so base × archetype × multiplier = 220. Example base 400,
            // archetype 1.25: 220 / 500 = 0.44. Max(1, …) avoids division by zero.
            spider.SetRuntimeVitalModifiers(220f/Mathf.Max(1,spider.BaseMaxHealth*archetypeMultiplier),1);spider.RestoreFullHealth();
        }

        /// <summary>Hedef 6.000 normal 1v1 HP. R29 archetype carpaniyla birlikte tek bir nihai runtime carpana cevrilir.</summary>
        void TuneBoss(GameObject boss)
        {
            // Health is scaled here; EnsureBossHealth repeats this next frame.
            ScaleBossTo6000();
            var brain=boss.GetComponent<BradazaCharacterNpcR27>();var animations=boss.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            // The cloned definition keeps the prefab's move speed clamped into 2.2..3.0, so 3.5
            // becomes 3.0 and 1.8 becomes 2.2.
            if(brain!=null&&brain.Definition!=null){var definition=Instantiate(brain.Definition);definition.hideFlags=HideFlags.DontSave;definition.displayName="Dev Orumcek [BOSS]";definition.visionRange=45;definition.leashRange=75;definition.moveSpeed=Mathf.Min(3.0f,Mathf.Max(2.2f,definition.moveSpeed));brain.Configure(definition,animations);transientAssets.Add(definition);}
            // The skill profile is cloned and slots are tuned by id; slots with other ids keep
            // their values.
            var skills=boss.GetComponent<BradazaCharacterSkillsR29>();if(skills!=null&&skills.Profile!=null){var profile=Instantiate(skills.Profile);profile.hideFlags=HideFlags.DontSave;if(profile.skills!=null)foreach(var slot in profile.skills){if(slot==null)continue;if(slot.id=="K02_1"){slot.cooldown=45;slot.fear=2;}if(slot.id=="K02_2"){slot.range=23;slot.cooldown=18f;slot.damageFactor=1.20f;slot.damagePerSecond=.13f;}if(slot.id=="K02_3"){slot.range=22;slot.radius=4;slot.cooldown=24;}}skills.Configure(profile,2,true);transientAssets.Add(profile);}
        }
        System.Collections.IEnumerator EnsureBossHealth()
        {
            yield return null;
            // Repeats the scaling a frame later, then heals to the new maximum.
            if(bossActor != null && bossActor.IsAlive){ScaleBossTo6000();bossActor.RestoreFullHealth();}
        }
        void ScaleBossTo6000()
        {
            if(bossActor==null)return;
            var effects=bossActor.GetComponent<BradazaCharacterEffectsR29>();
            float archetypeMultiplier=effects!=null?Mathf.Max(.1f,effects.Health):1f;
            // Target 6000 total. Example base 1500 × archetype 1.25 = 1875, giving a multiplier of
            // 3.2.
            float finalMultiplier=6000f/Mathf.Max(1,bossActor.BaseMaxHealth*archetypeMultiplier);
            bossActor.SetRuntimeVitalModifiers(finalMultiplier,1);
        }

        void PlayerDied(Combatant who,DamageInfo _)
        {
            if(!running||who!=playerActor)return;
            // Dying after the win ends the run at once.
            if(completed){Leave("Orumcek Ininden ayrildin.",playerDead:true);return;}
            // The second death ends the run. After the first, the respawn handler moves the player
            // to the entry.
            deaths++;if(deaths>=2){Leave("Iki can hakkin bitti.",playerDead:true);return;}GameSignals.RaiseMessage("Bir can hakkin kaldi. Giriste yeniden dogacaksin.");
        }
        void PlayerRespawned(Combatant who)
        {
            // After a run ended with the player dead, the respawn is redirected to where the
            // player entered from.
            if(who!=playerActor)return;if(exitAfterRespawn){exitAfterRespawn=false;Teleport(returnPoint);return;}
            // Only the first death respawns inside the arena; deaths is reset on each Enter.
            if(running && deaths==1)Teleport(EntryPoint());
        }
        void BossDied(Combatant who,DamageInfo _)
        {
            if(!running || who!=bossActor || completed)return;
            // A kill after the deadline still counts as a failure.
            if(Time.time>=endAt){Leave("Sure doldu. Orumcek Ini basarisiz.");return;}
            // Setting completed freezes the timer and starts the 55-second loot window, and the
            // leftover spiders are removed.
            completed=true;completedAt=Time.time;playerActor.SetBossEncounterActiveR60(false);ClearSmallSpiders();
            var loot=BradazaLootRuntimeR36.Instance;GameSignals.RaiseMessage(loot!=null&&loot.IsLocalTest?"Dev Orumcek yenildi! R36 deneme sandigini topla, giriste F ile cik.":"Dev Orumcek yenildi! Giriste F ile dunyaya don. Canli sunucu odulu henuz bagli degil.");
            if(loot!=null&&loot.IsLocalTest)StartCoroutine(OpenLocalLootAfterVictory());
        }
        /// <summary>
        /// For up to 2 unscaled seconds it checks each frame for a non-empty chest created since
        /// the run started within 8 units (squared 64) horizontally of the boss point. It opens the
        /// loot UI once and stops, and stops early if the run ends or the loot runtime leaves local
        /// test mode.
        /// </summary>
        System.Collections.IEnumerator OpenLocalLootAfterVictory(){float until=Time.unscaledTime+2;var bossPoint=Ground(BossLocal);while(running&&completed&&Time.unscaledTime<until){var loot=BradazaLootRuntimeR36.Instance;if(loot==null||!loot.IsLocalTest)yield break;if(loot.View!=null&&loot.View.chests!=null)foreach(var chest in loot.View.chests)if(chest!=null&&chest.createdAt>=runStartedAtUtc&&chest.entries!=null&&chest.entries.Count>0){var d=new Vector2(chest.x-bossPoint.x,chest.z-bossPoint.z);if(d.sqrMagnitude<=64){var ui=loot.GetComponent<BradazaLootUiR36>();if(ui!=null)ui.ShowLoot();yield break;}}yield return null;}}

        void Leave(string message,bool playerDead=false)
        {
            // Idempotent: only the first call tears down.
            if(!running)return;running=false;playerActor.SetBossEncounterActiveR60(false);
            // Boss handlers are removed before the arena is destroyed. A dead player is not moved
            // now; exitAfterRespawn makes PlayerRespawned send them back.
            if(bossActor!=null){bossActor.Died-=BossDied;bossActor.Damaged-=BossDamaged;}bossActor=null;bossBrain=null;bossSkills=null;bossVenom=null;bossPulse=null;ClearSmallSpiders();RestoreFog();exitAfterRespawn=playerDead||!playerActor.IsAlive;
            // Destroying the arena also removes the boss, spiders, barriers and geometry parented
            // to it. gateAssets is left alone so the entry gate keeps rendering.
            if(player!=null&&!exitAfterRespawn)Teleport(returnPoint);if(arena!=null)Destroy(arena);arena=null;for(int i=0;i<webGates.Length;i++)webGates[i]=null;foreach(var asset in transientAssets)if(asset!=null)Destroy(asset);transientAssets.Clear();GameSignals.RaiseMessage(message);
        }
        void Teleport(Vector3 point)
        {
            // An enabled CharacterController can override a direct position change, so it is
            // switched off around the move.
            if(player==null)return;player.CancelDestination();var controller=player.GetComponent<CharacterController>();bool cc=controller!=null&&controller.enabled;if(cc)controller.enabled=false;
            // The camera is shifted by the same offset so it does not sweep across the map, then
            // rebound to the player.
            var previous=player.transform.position;player.transform.position=point;if(cc)controller.enabled=true;var cam=Camera.main;if(cam!=null){cam.transform.position+=point-previous;var cameraController=cam.GetComponent<IsometricCameraController>();if(cameraController!=null)cameraController.Bind(player.transform,player.GetComponent<PlayerInputReader>());}
        }
        /// <summary>
        /// Entry point is 1.2 above the terrain at local (−70, 0).
        /// </summary>
        Vector3 EntryPoint()=>Ground(EntryLocal)+Vector3.up*1.2f;
        /// <summary>
        /// Converts an arena-local x/z into a world point on the generated ground.
        /// </summary>
        static Vector3 Ground(Vector3 local)=>MapOrigin+new Vector3(local.x,Height(local.x,local.z),local.z);
        /// <summary>
        /// Smoothstep from a to b, clamped to 0..1; a and b must differ.
        /// </summary>
        static float Smooth(float a,float b,float v){float t=Mathf.Clamp01((v-a)/(b-a));return t*t*(3-2*t);}
        static float Height(float x,float z)
        {
            // Corridor centerline, shared by the barriers, arches, pillars and walking strip.
            float corridorCenter=3.8f*Mathf.Sin((x+70)*.052f);
            // 1 within 8 units of the centerline, 0 beyond 19, and faded out between x 58 and 72.
            float corridorInfluence=(1-Smooth(8,19,Mathf.Abs(z-corridorCenter)))*(1-Smooth(58,72,x));
            // 1 within 28 of the boss centre (38, 0), 0 beyond 39.
            float bossInfluence=1-Smooth(28,39,Vector2.Distance(new Vector2(x,z),new Vector2(38,0)));
            float arenaInfluence=Mathf.Max(corridorInfluence,bossInfluence);
            float coarseRock=Mathf.PerlinNoise((x+90)*.044f,(z+80)*.044f);
            float fineRock=Mathf.PerlinNoise((x+123)*.19f,(z+81)*.19f);
            // Bumps of up to 3.5 + 5.5 + 2.3 = 11.3 appear only outside the corridor and boss
            // room.
            float uneven=(1-arenaInfluence)*(3.5f+coarseRock*5.5f+fineRock*2.3f);
            // The ground rises 2.1 from x −18 to 26. Inside the arena only ±0.7 of noise is left:
            // at (38, 0) the height is 2.1 + (coarse − 0.5) × 1.4.
            return Smooth(-18,26,x)*2.1f+uneven+(coarseRock-.5f)*(arenaInfluence*.8f+.6f);
        }

        void BuildArena(Transform root)
        {
            var groundMaterial=NewMaterial("R64_Koyu_Kayalik",new Color(.27f,.29f,.30f));
            var pathMaterial=NewMaterial("R64_Tasli_Yol",new Color(.31f,.29f,.26f));
            var shadow=NewMaterial("R64_Yuzey_Tasi",new Color(.19f,.21f,.22f));
            var cracked=NewMaterial("R64_Catlak_Kaya",new Color(.27f,.29f,.28f));
            var web=NewMaterial("R64_Orumcek_Agi",new Color(.68f,.72f,.67f));
            var crystal=NewMaterial("R64_Soguk_Kristal",new Color(.18f,.6f,.49f));
            // Emission is set only if the shader exposes _EmissionColor.
            if(crystal.HasProperty("_EmissionColor")){crystal.EnableKeyword("_EMISSION");crystal.SetColor("_EmissionColor",new Color(.11f,.56f,.38f)*1.5f);}
            var stoneTexture=StoneTexture();
            // URP materials take the texture on _BaseMap; others use mainTexture.
            if(groundMaterial.HasProperty("_BaseMap"))groundMaterial.SetTexture("_BaseMap",stoneTexture);else groundMaterial.mainTexture=stoneTexture;
            if(pathMaterial.HasProperty("_BaseMap"))pathMaterial.SetTexture("_BaseMap",stoneTexture);else pathMaterial.mainTexture=stoneTexture;

            var ground=new GameObject("Yukseklikli_zemin_MeshCollider");ground.transform.SetParent(root,false);
            var mesh=new Mesh{name="R64_Orumcek_Ini_Yukseklik"};
            // An 82 × 106 cell grid, (83 × 107) vertices, with six triangle indices per cell.
            int rings=82,cols=106;var vertices=new Vector3[(rings+1)*(cols+1)];var uvs=new Vector2[vertices.Length];var triangles=new int[rings*cols*6];
            // Covers x −84..88 and z −67..67. Each non-edge vertex starts two triangles, indexed
            // by cell (r × cols + c) rather than by vertex.
            for(int r=0;r<=rings;r++)for(int c=0;c<=cols;c++){int i=r*(cols+1)+c;float x=Mathf.Lerp(-84,88,c/(float)cols),z=Mathf.Lerp(-67,67,r/(float)rings);vertices[i]=new Vector3(x,Height(x,z),z);uvs[i]=new Vector2(x*.09f,z*.09f);if(c!=cols&&r!=rings){int t=(r*cols+c)*6;triangles[t]=i;triangles[t+1]=i+cols+1;triangles[t+2]=i+1;triangles[t+3]=i+1;triangles[t+4]=i+cols+1;triangles[t+5]=i+cols+2;}}
            // The same mesh backs the MeshCollider, making it the surface the player walks on.
            mesh.vertices=vertices;mesh.uv=uvs;mesh.triangles=triangles;mesh.RecalculateNormals();mesh.RecalculateBounds();ground.AddComponent<MeshFilter>().sharedMesh=mesh;ground.AddComponent<MeshRenderer>().sharedMaterial=groundMaterial;ground.AddComponent<MeshCollider>().sharedMesh=mesh;transientAssets.Add(mesh);
            // The path and boss floor are laid slightly above as visuals only.
            BuildWalkingSurface(root,pathMaterial);

            // Fixed seed, so scattered rocks land in the same places every run.
            var random=new System.Random(6402);
            for(int i=0;i<115;i++)
            {
                float x=-79+ (float)random.NextDouble()*160,z=-60+ (float)random.NextDouble()*120;
                // Skips rocks within 11 of the centerline or 29 of the boss centre, keeping the
                // playable area clear.
                bool corridorBlocked=Mathf.Abs(z-3.8f*Mathf.Sin((x+70)*.052f))<11;bool bossBlocked=Vector2.Distance(new Vector2(x,z),new Vector2(38,0))<29;
                if(corridorBlocked||bossBlocked)continue;
                // Decorative rocks get no collider; every fourth one uses the cracked material.
                float size=1.1f+(float)random.NextDouble()*3.3f;Rock(root,new Vector3(x,Height(x,z)+.12f*size,z),new Vector3(size,size*(.45f+(float)random.NextDouble()*.5f),size*.8f),i%4==0?cracked:shadow,false);
            }

            for(int i=0;i<7;i++){float x=-12+i*3.7f;Block(root,"Kirik tas basamak",new Vector3(x,Height(x,-14)+.12f,-14),new Vector3(3.8f,.24f,2.2f),cracked);}
            // A ring of 14 solid rocks at radius 35 around the boss. Only the one at local (3, 0),
            // directly in front of the corridor, is skipped, which leaves the entrance open.
            for(int i=0;i<14;i++){float a=i*Mathf.PI*2/14,x=38+Mathf.Cos(a)*35,z=Mathf.Sin(a)*35;if(x<11&&Mathf.Abs(z)<12)continue;Rock(root,new Vector3(x,Height(x,z)+2.8f,z),new Vector3(4,5.6f,4.5f),shadow,true);}
            // Steps of 0.53 rad span about 5.8 rad, so the twelve webs do not close the full
            // circle.
            for(int i=0;i<12;i++){float a=i*.53f,x=38+Mathf.Cos(a)*26,z=Mathf.Sin(a)*26;Web(root,new Vector3(x,Height(x,z)+1.1f,z),a,web);}
            for(int i=0;i<4;i++){float x=-47+i*13,z=i%2==0?17:-17;Web(root,new Vector3(x,Height(x,z)+1.5f,z),i*1.4f,web);}
            // Nests sit 15 to the side of the three wave spawn x positions.
            EggNest(root,-55,-15,cracked,web);EggNest(root,-35,15,cracked,web);EggNest(root,-14,-15,cracked,web);

            StoneArch(root,-55,shadow,cracked);StoneArch(root,-8,shadow,cracked);
            // Seven pillars 11 apart alternate 15 units either side of the centerline; even ones
            // get crystals, and only i = 2 adds a light.
            for(int i=0;i<7;i++){float x=-66+i*11,center=3.8f*Mathf.Sin((x+70)*.052f),side=i%2==0?15:-15;BrokenPillar(root,x,center+side,i,shadow,cracked);if(i%2==0)CrystalCluster(root,x+2.2f,center+side*.82f,crystal,i==2);}

            for(int i=0;i<4;i++){float a=.7f+i*1.52f,x=38+Mathf.Cos(a)*21,z=Mathf.Sin(a)*21;EggNest(root,x,z,cracked,web);}
            CrystalCluster(root,23,-23,crystal,true);CrystalCluster(root,53,23,crystal,true);
            BossRune(root,crystal);
            var bossLight=new GameObject("Boss odasi ay isigi");bossLight.transform.SetParent(root,false);bossLight.transform.localPosition=new Vector3(38,15,0);var point=bossLight.AddComponent<Light>();point.type=LightType.Point;point.range=42;point.intensity=1.35f;point.color=new Color(.35f,.5f,.66f);
            // Marks the exit at the entry point; it has no collider, so it does not block the
            // player.
            var exitMaterial=NewMaterial("R64_Cikis_Tasi",new Color(.3f,.52f,.43f));Sphere(root,"Cikis_tasi_F",new Vector3(-70,Height(-70,0)+1,0),new Vector3(1.3f,2,1.3f),exitMaterial,false);
        }

        void BuildWalkingSurface(Transform root,Material material)
        {
            // A strip of 95 left/right vertex pairs along the corridor.
            const int rings=94;var v=new Vector3[(rings+1)*2];var u=new Vector2[v.Length];var t=new int[rings*6];
            // Runs from x −80 to 14, 0.075 above the terrain. Its half-width grows from 6.7 to 9.5
            // between x −18 and 12, plus a small sine wobble.
            for(int r=0;r<=rings;r++){float x=Mathf.Lerp(-80,14,r/(float)rings),center=3.8f*Mathf.Sin((x+70)*.052f),halfWidth=Mathf.Lerp(6.7f,9.5f,Smooth(-18,12,x))+Mathf.Sin(x*.81f)*.45f+Mathf.Sin(x*1.9f)*.17f;for(int side=0;side<2;side++){int i=r*2+side;float z=center+(side==0?-1:1)*halfWidth;v[i]=new Vector3(x,Height(x,z)+.075f,z);u[i]=new Vector2(x*.09f,z*.09f);}
             // Two triangles join each pair to the next; the last pair starts none.
             if(r==rings)continue;int b=r*6,a=r*2;t[b]=a;t[b+1]=a+1;t[b+2]=a+2;t[b+3]=a+1;t[b+4]=a+3;t[b+5]=a+2;}
            AddSurface(root,"Tasli giris patikasi",v,u,t,material);

            // A triangle fan of 64 segments, radius 26, around the boss centre.
            const int segments=64;var arena=new Vector3[segments+1];var arenaUv=new Vector2[arena.Length];var arenaTri=new int[segments*3];
            arena[0]=new Vector3(38,Height(38,0)+.09f,0);arenaUv[0]=new Vector2(3.8f,0);
            // (i+1) % segments wraps the last triangle back to the first rim vertex.
            for(int i=0;i<segments;i++){float a=i*Mathf.PI*2/segments;float x=38+Mathf.Cos(a)*26,z=Mathf.Sin(a)*26;arena[i+1]=new Vector3(x,Height(x,z)+.09f,z);arenaUv[i+1]=new Vector2(x*.1f,z*.1f);arenaTri[i*3]=0;arenaTri[i*3+1]=(i+1)%segments+1;arenaTri[i*3+2]=i+1;}
            AddSurface(root,"Boss odasi toprak zemini",arena,arenaUv,arenaTri,material);
        }
        void AddSurface(Transform root,string name,Vector3[] vertices,Vector2[] uv,int[] triangles,Material material)
        {
            // No collider is added; the grid mesh below handles walking.
            var mesh=new Mesh{name=name};mesh.vertices=vertices;mesh.uv=uv;mesh.triangles=triangles;mesh.RecalculateNormals();mesh.RecalculateBounds();transientAssets.Add(mesh);
            var go=new GameObject(name);go.transform.SetParent(root,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;
        }
        void StoneArch(Transform root,float x,Material stone,Material cracked)
        {
            float center=3.8f*Mathf.Sin((x+70)*.052f);
            // Legs stand 10.5 either side of the centerline, each topped by a rock.
            for(int side=-1;side<=1;side+=2){float z=center+side*10.5f;float y=Height(x,z);Block(root,"Gecit kemeri ayagi",new Vector3(x,y+2.6f,z),new Vector3(2.3f,5.2f,2.4f),stone);Rock(root,new Vector3(x,y+5.45f,z),new Vector3(2.8f,1.2f,2.8f),cracked,false);}
            // The top beam loses its collider and is purely visual.
            var arch=Block(root,"Kirik ust kemer",new Vector3(x,Height(x,center)+7.8f,center),new Vector3(2.8f,1.1f,22.7f),stone);UnityEngine.Object.Destroy(arch.GetComponent<Collider>());
        }
        void BrokenPillar(Transform root,float x,float z,int seed,Material stone,Material cracked)
        {
            float ground=Height(x,z);Block(root,"Sutun tabani",new Vector3(x,ground+.28f,z),new Vector3(2.9f,.55f,2.9f),cracked);
            // seed varies height (three sizes 0.55 apart), yaw and a ±5° tilt.
            var pillar=Block(root,"Kirik sutun",new Vector3(x,ground+1.9f,z),new Vector3(1.4f,2.7f+seed%3*.55f,1.4f),stone);pillar.transform.localRotation=Quaternion.Euler(0,seed*17,seed%2==0?5f:-5f);
            Rock(root,new Vector3(x+.15f,ground+3.5f+seed%3*.55f,z-.15f),new Vector3(1.4f,.55f,1.6f),cracked,false);
        }
        void CrystalCluster(Transform root,float x,float z,Material crystal,bool lightSource)
        {
            float ground=Height(x,z);for(int i=0;i<3;i++){float dx=(i-1)*.52f,dz=i%2==0?.35f:-.28f;Rock(root,new Vector3(x+dx,ground+.62f,z+dz),new Vector3(.42f,i==1?1.5f:.9f,.42f),crystal,false);}
            if(!lightSource)return;var go=new GameObject("Yesil kristal isigi");go.transform.SetParent(root,false);go.transform.localPosition=new Vector3(x,ground+1.8f,z);var light=go.AddComponent<Light>();light.type=LightType.Point;light.range=10;light.intensity=.7f;light.color=new Color(.17f,.65f,.46f);
        }
        void EggNest(Transform root,float x,float z,Material stone,Material web)
        {
            float ground=Height(x,z);Rock(root,new Vector3(x,ground+.3f,z),new Vector3(3.5f,.65f,3f),stone,false);
            for(int i=0;i<5;i++){float a=i*2.4f;Sphere(root,"Orumcek kozası",new Vector3(x+Mathf.Cos(a)*.8f,ground+.7f,z+Mathf.Sin(a)*.75f),new Vector3(.65f,1.15f+(i%2)*.3f,.65f),web,false);}
            Web(root,new Vector3(x,ground+1.4f,z),.3f,web);
        }
        void BossRune(Transform root,Material crystal)
        {
            int points=64;var lineRenderer=new GameObject("Orumcek boss alan izi").AddComponent<LineRenderer>();lineRenderer.transform.SetParent(root,false);lineRenderer.useWorldSpace=false;lineRenderer.loop=true;lineRenderer.widthMultiplier=.11f;lineRenderer.sharedMaterial=crystal;lineRenderer.positionCount=points;for(int i=0;i<points;i++){float a=i*Mathf.PI*2/points,x=38+Mathf.Cos(a)*12,z=Mathf.Sin(a)*12;lineRenderer.SetPosition(i,new Vector3(x,Height(x,z)+.14f,z));}
        }
        Texture2D StoneTexture()
        {
            // A 256 × 256 repeating texture built from three Perlin layers.
            var texture=new Texture2D(256,256,TextureFormat.RGB24,false){name="R64_Ozgün_Kaya_Dokusu"};texture.wrapMode=TextureWrapMode.Repeat;var colors=new Color[256*256];
            // Where the fracture noise falls between 0.49 and 0.535, brightness drops to 32 %,
            // drawing thin dark cracks.
            for(int y=0;y<256;y++)for(int x=0;x<256;x++){float noise=Mathf.PerlinNoise(x*.037f+13.5f,y*.037f+4.3f),grain=Mathf.PerlinNoise(x*.22f+41,y*.22f+18),fracture=Mathf.PerlinNoise(x*.077f+6,y*.081f+77),cut=fracture>.49f&&fracture<.535f?.32f:1,value=Mathf.Clamp01((.31f+noise*.52f+grain*.17f)*cut);colors[y*256+x]=new Color(value*.8f,value*.87f,value*.91f);}
            texture.SetPixels(colors);texture.Apply();transientAssets.Add(texture);return texture;
        }
        Material NewMaterial(string name,Color color)
        {
            // Falls back from URP Lit to Standard to Sprites/Default, depending on which shader is
            // available.
            var shader=Shader.Find("Universal Render Pipeline/Lit");if(shader==null)shader=Shader.Find("Standard");if(shader==null)shader=Shader.Find("Sprites/Default");
            // Smoothness and metallic are set only if the shader has them; every material is
            // tracked for destruction.
            var material=new Material(shader){name=name,color=color};if(material.HasProperty("_Smoothness"))material.SetFloat("_Smoothness",.06f);if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",0);transientAssets.Add(material);return material;
        }
        /// <summary>
        /// Cubes keep their default BoxCollider, so blocks are solid.
        /// </summary>
        static GameObject Block(Transform parent,string name,Vector3 localPosition,Vector3 scale,Material material){var go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name=name;go.transform.SetParent(parent,false);go.transform.localPosition=localPosition;go.transform.localScale=scale;go.GetComponent<Renderer>().sharedMaterial=material;return go;}
        static GameObject Sphere(Transform parent,string name,Vector3 localPosition,Vector3 scale,Material material,bool collider){var go=GameObject.CreatePrimitive(PrimitiveType.Sphere);go.name=name;go.transform.SetParent(parent,false);go.transform.localPosition=localPosition;go.transform.localScale=scale;go.GetComponent<Renderer>().sharedMaterial=material;if(!collider)UnityEngine.Object.Destroy(go.GetComponent<Collider>());return go;}
        void Rock(Transform parent,Vector3 position,Vector3 scale,Material material,bool collider)
        {
            // Yaw comes from the position, so a rock at the same spot always looks the same.
            var go=new GameObject("Koseli kaya");go.transform.SetParent(parent,false);go.transform.localPosition=position;go.transform.localRotation=Quaternion.Euler(0,(position.x*17+position.z*9)%360,0);go.transform.localScale=scale;
            // Nine sides with bottom, middle and top rings plus an apex; each side uses 15
            // indices, five triangles.
            int angles=9;var vertices=new Vector3[angles*3+1];var triangles=new int[angles*15];int seed=Mathf.Abs(Mathf.RoundToInt(position.x*53+position.z*97));
            // The per-side radius ranges over 0.83..1.198 (17 steps of 0.023), derived from the
            // position-based seed.
            for(int i=0;i<angles;i++){float a=i*Mathf.PI*2/angles,radius=.83f+((seed+i*37)%17)*.023f;vertices[i]=new Vector3(Mathf.Cos(a)*radius*.52f,-.48f,Mathf.Sin(a)*radius*.52f);vertices[angles+i]=new Vector3(Mathf.Cos(a)*radius,-.04f+(i%3)*.05f,Mathf.Sin(a)*radius);vertices[angles*2+i]=new Vector3(Mathf.Cos(a)*radius*.58f,.35f,Mathf.Sin(a)*radius*.58f);int n=(i+1)%angles,t=i*15;triangles[t]=i;triangles[t+1]=angles+n;triangles[t+2]=angles+i;triangles[t+3]=i;triangles[t+4]=n;triangles[t+5]=angles+n;triangles[t+6]=angles+i;triangles[t+7]=angles+n;triangles[t+8]=angles*2+i;triangles[t+9]=angles*2+i;triangles[t+10]=angles+n;triangles[t+11]=angles*2+n;triangles[t+12]=angles*2+i;triangles[t+13]=angles*2+n;triangles[t+14]=angles*3;}
            // After the apex is placed, every triangle's winding is flipped so the faces point
            // outward.
            vertices[angles*3]=new Vector3(0,.58f,0);for(int i=0;i<triangles.Length;i+=3){int swap=triangles[i+1];triangles[i+1]=triangles[i+2];triangles[i+2]=swap;}
            var mesh=new Mesh{name="R64_kose_tasi"};mesh.vertices=vertices;mesh.triangles=triangles;mesh.RecalculateNormals();mesh.RecalculateBounds();transientAssets.Add(mesh);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;if(collider)go.AddComponent<MeshCollider>().sharedMesh=mesh;
        }
        static void Web(Transform parent,Vector3 position,float angle,Material material)
        {
            var g=new GameObject("Ag dokusu");g.transform.SetParent(parent,false);g.transform.localPosition=position;
            // Six spokes 60° apart, each bending up to 0.8 at radius 1.3 and ending at 2.9.
            for(int i=0;i<6;i++){float a=angle+i*Mathf.PI/3;var go=new GameObject("Ag teli");go.transform.SetParent(g.transform,false);var line=go.AddComponent<LineRenderer>();line.useWorldSpace=false;line.sharedMaterial=material;line.widthMultiplier=.045f;line.positionCount=3;line.SetPosition(0,new Vector3(0,.1f,0));line.SetPosition(1,new Vector3(Mathf.Cos(a)*1.3f,.8f,Mathf.Sin(a)*1.3f));line.SetPosition(2,new Vector3(Mathf.Cos(a)*2.9f,.2f,Mathf.Sin(a)*2.9f));line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
            // Two connecting rings of twelve points at radius 1.12 and 2.24.
            for(int r=1;r<=2;r++){var ring=new GameObject("Ag halkasi").AddComponent<LineRenderer>();ring.transform.SetParent(g.transform,false);ring.useWorldSpace=false;ring.loop=true;ring.sharedMaterial=material;ring.widthMultiplier=.025f;int count=12;ring.positionCount=count;for(int i=0;i<count;i++){float a=angle+i*Mathf.PI*2/count,rr=r*1.12f;ring.SetPosition(i,new Vector3(Mathf.Cos(a)*rr,.22f+r*.11f,Mathf.Sin(a)*rr));}ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
        }
        void SaveAndSetFog(){
            // The current fog is saved before being overridden; savedFog lets RestoreFog run only
            // once per save.
            fogWasEnabled=RenderSettings.fog;fogWasColor=RenderSettings.fogColor;fogWasMode=RenderSettings.fogMode;fogWasStart=RenderSettings.fogStartDistance;fogWasEnd=RenderSettings.fogEndDistance;savedFog=true;
            RenderSettings.fog=true;RenderSettings.fogColor=new Color(.13f,.13f,.15f);RenderSettings.fogMode=FogMode.Linear;RenderSettings.fogStartDistance=35;RenderSettings.fogEndDistance=95;
        }
        void RestoreFog(){if(!savedFog)return;RenderSettings.fog=fogWasEnabled;RenderSettings.fogColor=fogWasColor;RenderSettings.fogMode=fogWasMode;RenderSettings.fogStartDistance=fogWasStart;RenderSettings.fogEndDistance=fogWasEnd;savedFog=false;}
        void OnGUI(){if(player==null||playerActor==null||!playerActor.IsAlive||HeroSelectionScreen.ActiveScreen!=null)return;
            if(headline==null){headline=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=18,fontStyle=FontStyle.Bold};small=new GUIStyle(headline){fontSize=14};headline.normal.textColor=small.normal.textColor=new Color(.89f,.92f,.83f);timerStyle=new GUIStyle(headline){fontSize=16};timerStyle.normal.textColor=new Color(.96f,.86f,.66f);}
            // The entry prompt shows within 10 units of the gate; its button enters exactly like
            // F.
            if(!running&&gate!=null&&FlatDistance(player.transform.position,gate.transform.position)<10){var r=new Rect(Screen.width*.5f-215,Screen.height-133,430,68);GUI.Box(r,GUIContent.none);GUI.Label(new Rect(r.x,r.y+5,r.width,28),"ORUMCEK INI  |  12 dakika  |  2 can",headline);if(GUI.Button(new Rect(r.x+110,r.y+37,210,27),"F - Boss haritasina gir"))Enter();}
            // After a win the timer freezes by measuring to completedAt. Example 125.3 s left:
            // ceil gives 126, shown as 02:06.
            if(!running)return;var timer=new Rect(148,14,88,31);GUI.Box(timer,GUIContent.none);int seconds=Mathf.Max(0,Mathf.CeilToInt(endAt-(completed?completedAt:Time.time)));GUI.Label(timer,$"{seconds/60:00}:{seconds%60:00}",timerStyle);
            // Wave progress appears within 13 units of the current barrier, with kills clamped to
            // the target.
            if(!completed && corridorStage<WaveTargets.Length && webGates[corridorStage]!=null && FlatDistance(player.transform.position,webGates[corridorStage].transform.position)<13){var objective=new Rect(Screen.width*.5f-112,Screen.height-73,224,28);GUI.Box(objective,GUIContent.none);GUI.Label(objective,"Yuva "+(corridorStage+1)+"/3  ·  "+Mathf.Min(waveKills,WaveTargets[corridorStage])+"/"+WaveTargets[corridorStage],small);}
            if(FlatDistance(player.transform.position,EntryPoint())<8)GUI.Label(new Rect(Screen.width*.5f-135,Screen.height-72,270,26),"F - Dunyaya don",small);
        }
        /// <summary>
        /// Full cleanup, including the gate's assets and the player's event hooks and encounter
        /// flag.
        /// </summary>
        void OnDestroy(){RestoreFog();if(playerActor!=null){playerActor.Died-=PlayerDied;playerActor.Respawned-=PlayerRespawned;playerActor.SetBossEncounterActiveR60(false);}if(bossActor!=null){bossActor.Died-=BossDied;bossActor.Damaged-=BossDamaged;}ClearSmallSpiders();foreach(var asset in transientAssets)if(asset!=null)Destroy(asset);foreach(var asset in gateAssets)if(asset!=null)Destroy(asset);}
    }
}
