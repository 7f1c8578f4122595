/*
 * Puts the DragonCitadel texture behind the main menu as a stretched, non-clickable image, after
 * the first scene load and after every later one. The menu's private background transform is read
 * by reflection. The image is added as its child only when the menu, the texture and that field
 * are all found, and only if no child with the backdrop name exists yet.
 */
using System.Reflection;
using Bradaza.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.Gameplay.R41
{
    /// <summary>
    /// Üretilmiş arka planı yalnızca ana menünün görsel katmanına uygular.
    /// Menü tıklamaları, oyun, envanter ve çoklu oyuncu akışına dokunmaz.
    /// </summary>
    internal static class BradazaMainMenuDragonR41
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            Apply();
        }
        static void SceneLoaded(Scene scene, LoadSceneMode mode) { Apply(); }

        static void Apply()
        {
            BradazaMainMenuR34 menu=Object.FindAnyObjectByType<BradazaMainMenuR34>();
            if(menu==null) return;
            Texture2D art=Resources.Load<Texture2D>("BradazaHeroRoomR406/DragonCitadel");
            if(art==null) { Debug.LogWarning("[BRADAZA R41] Ejderha resmi eksik: Assets/_Game/HeroRoomR40/Resources/BradazaHeroRoomR406/DragonCitadel.png"); return; }
            // The field is private, so reflection is used; if it is renamed or removed, f is null
            // and the warning below is logged.
            FieldInfo f=typeof(BradazaMainMenuR34).GetField("background",
                BindingFlags.Instance|BindingFlags.NonPublic);
            RectTransform bg=f!=null ? f.GetValue(menu) as RectTransform : null;
            if(bg==null) { Debug.LogWarning("[BRADAZA R41] Ana menünün arka plan bağlantısı bulunamadı; görsel değiştirilmedi."); return; }
            // The name check makes repeated calls do nothing once the backdrop exists.
            if(bg.Find("R41_Dragon_Backdrop")!=null) return;

            GameObject go=new GameObject("R41_Dragon_Backdrop",typeof(RectTransform),typeof(RawImage));
            RectTransform rt=go.GetComponent<RectTransform>();
            // Passing false keeps the new transform's local values, so the anchors set next are
            // relative to the background.
            rt.SetParent(bg,false);
            // Anchors from zero to one with zero offsets make the image fill the background
            // rectangle.
            rt.anchorMin=Vector2.zero; rt.anchorMax=Vector2.one;
            rt.offsetMin=rt.offsetMax=Vector2.zero;
            RawImage im=go.GetComponent<RawImage>();
            // Turning off raycasts lets clicks pass through the image to the menu controls.
            im.texture=art; im.raycastTarget=false;
            Debug.Log("[BRADAZA R41] Ejderhalı ana menü arka planı uygulandı.");
        }
    }
}
