/*
 * Defines hero card data assets with base stats, per-level growth, a portrait and a list of
 * abilities, plus serializable index records and a static holder for a hero room catalog provider.
 * The flow class moves between the hero room scene and the main menu. Opening the room requires an
 * authenticated account except in the editor. A static flag drops any request made while a scene
 * change is already running. Once the room scene finishes loading, a room component is added to
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using StringComparison = System.StringComparison;
using UnityEngine.UI;
using Bradaza.Combat;
using Bradaza.Player;
using Bradaza.Systems;
using Bradaza.Campaign;
using Bradaza.Character;
using Bradaza.HeroRoom.R53;

namespace Bradaza.HeroRoom.R40
{
    /// <summary>
    /// Stats are plain floats, and the portrait and ability array start as non-null defaults on a
    /// new asset.
    /// </summary>
    public sealed class BradazaHeroRoomCardR40 : ScriptableObject
    {
        public string heroId,title,role;
        public float health,attack,armor,speed,range,healthPerLevel,attackPerLevel,armorPerLevel;
        public RoomIconR40 portrait=new RoomIconR40();
        public RoomSkillR40[] abilities=new RoomSkillR40[0];
    }
    [Serializable] public sealed class RoomIconR40
    {
        public Texture2D texture;
        /// <summary>
        /// The default rect (0,0,1,1) covers the whole texture.
        /// </summary>
        public Rect uv=new Rect(0,0,1,1);
    }
    [Serializable] public sealed class RoomSkillR40
    {
        public string title,description,sourceCommand,inputLabel,targetLabel;
        public float cooldown,radius,range,duration,damageMultiplier;
        public bool passive;
        public int unlockLevel=1;
        public RoomIconR40 icon=new RoomIconR40();
    }
    [Serializable] public sealed class RoomHeroR40 { public string id,title,resource; }
    [Serializable] public sealed class RoomIndexR40 { public RoomHeroR40[] heroes=new RoomHeroR40[0]; }
    /// <summary>
    /// The provider is null until something assigns it.
    /// </summary>
    public static class BradazaHeroRoomCatalogBridgeR76230{public static IBradazaHeroRoomCatalogR76230 Provider{get;set;}}
    public sealed class BradazaHeroRoomFlowR40 : MonoBehaviour
    {
        public const string Name="Bradaza_Heroes_R40",Path="Assets/_Game/Scenes/Bradaza_Heroes_R40.unity";
        /// <summary>
        /// Set by Load and cleared only after the async load finishes, so a double click cannot
        /// start two scene changes.
        /// </summary>
        private static bool changing;
        public static bool InRoom=>SceneManager.GetActiveScene().name==Name;
        /// <summary>
        /// Clearing at SubsystemRegistration stops a stale true value from surviving a play session
        /// when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void Reset(){changing=false;}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Boot()
        {
            // Removing the handler before adding it keeps a repeated Boot from subscribing twice.
            SceneManager.sceneLoaded-=Loaded; SceneManager.sceneLoaded+=Loaded;
        }
        private static void Loaded(Scene scene,LoadSceneMode mode)
        {
            if(scene.name!=Name)return;
            // The object is moved into the loaded scene, so it is destroyed when that scene
            // unloads.
            var go=new GameObject("Kahramanlarim_R40"); SceneManager.MoveGameObjectToScene(go,scene); go.AddComponent<BradazaHeroRoomR40>(); 
        }
        public static void Open()
        {
            var account=Account.BradazaAccountRuntimeR33.Instance;
            if(!Application.isEditor&&(account==null||!account.IsAuthenticated))return;
            Load(Path);
        }
        public static void Back()
        {
            Load("Assets/_Game/Scenes/Bradaza_MainMenu.unity");
        }
        private static void Load(string path)
        {
            if(changing)return;
            if(!Application.CanStreamedLevelBeLoaded(path)){Debug.LogError("[BRADAZA R40] Sahne kurulumu tamamlanmadi: "+path);return;}
            // The coroutine runs on a DontDestroyOnLoad helper because a Single-mode load unloads
            // the scene that called Load.
            changing=true; Bradaza.Core.BradazaPointerUtility.SuppressClicks(); var o=new GameObject("R40_SahneGecisi");DontDestroyOnLoad(o);o.AddComponent<BradazaHeroRoomFlowR40>().StartCoroutine(Change(path));
        }
        private static IEnumerator Change(string path)
        {
            Time.timeScale=1f; Cursor.visible=true; Cursor.lockState=CursorLockMode.None;
            yield return SceneManager.LoadSceneAsync(path,LoadSceneMode.Single);
            // The flag is cleared before the helper is looked up and destroyed, so the next Open
            // or Back is accepted.
            changing=false; var f=FindAnyObjectByType<BradazaHeroRoomFlowR40>(); if(f!=null)Destroy(f.gameObject);
        }
    }
}
