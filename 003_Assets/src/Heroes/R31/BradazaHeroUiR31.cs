/*
 * Builds Unity UI pieces from code: generated circle and square sprites, portrait lookup with
 * cached fallbacks, and helpers that create and lay out images, text, buttons and canvases. Image
 * and Text both place their objects through Rect, Button is built from Image plus a Text label,
 * and PortraitCircle masks an Image with the Circle sprite. Cached sprites live in static fields
 * that Reset clears at subsystem registration, so each play session starts with an empty cache.
 * HudScale feeds ScaleHud, and EventSystem leaves exactly one enabled Input System UI module on
 * the current event system.
 */
using Bradaza.Core;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bradaza.Heroes.R31
{
    public static class BradazaHeroUiR31
    {
        /// <summary>
        /// Cache for the four legacy portraits cut from the atlas, indexed the same way as the name
        /// array in Portrait.
        /// </summary>
        static readonly Sprite[] legacy = new Sprite[4];
        static Sprite circle;
static Sprite square;
/// <summary>
/// Created once from the engine's white texture with a centre pivot; Unity's bool check treats a
/// destroyed sprite as false, so it is rebuilt in that case.
/// </summary>
public static Sprite Square => square ? square : square = Sprite.Create(Texture2D.whiteTexture,new Rect(0,0,Texture2D.whiteTexture.width,Texture2D.whiteTexture.height),new Vector2(.5f,.5f));
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
static void Reset(){circle=null;square=null;Array.Clear(legacy,0,4);}
public static Font Font => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
public static Sprite Circle
{
    get
    {
        if(circle)
            return circle;
        // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene saves.
        var t=new Texture2D(256,256,TextureFormat.RGBA32,false)
        {
            hideFlags=HideFlags.HideAndDontSave,
            wrapMode=TextureWrapMode.Clamp,
            filterMode=FilterMode.Bilinear
        };
        var pixels=new Color32[256 * 256];
        for(var y=0;y<256;y++)
        for(var x=0;x<256;x++)
        {
            var distance=Vector2.Distance(new Vector2(x+.5f,y+.5f),new Vector2(128,128));
            // Alpha falls from full to zero across a one-pixel band at radius 128, which
            // antialiases the edge: a pixel centre at distance 127.5 gets 0.5*255, truncated to
            // 127, anything at 127 or closer is opaque, and anything at 128 or beyond is
            // transparent.
            byte alpha=(byte)(Mathf.Clamp01(128 - distance)*255);
            pixels[y * 256 + x]=new Color32(255,255,255,alpha);
        }
        t.SetPixels32(pixels);
        t.Apply();
        return circle=Sprite.Create(t,new Rect(0,0,256,256),new Vector2(.5f,.5f),100);
    }
}
/// <summary>
/// Lookup order is curated portraits, then the hero catalog (skipped when it has no instance), then
/// four fixed names mapped to quadrants of a 2x2 atlas; returns null when none match or the atlas
/// fails to load.
/// </summary>
public static Sprite Portrait(string id)
{
    var curated=BradazaHeroPortraitsR76215.Find(id);
    if(curated)return curated;
    var hero=BradazaHeroCatalogR31.Instance?.Find(id);
    if(hero)
        return hero.portrait;
    var index=Array.IndexOf(new[]{"Dorn","Eirwen","Azhar","Gorvakh"},id);
    if(index<0)
        return null;
    if(legacy[index])
        return legacy[index];
    var atlas=Resources.Load<Texture2D>("BradazaHeroesR31/Art/Legacy");
    if(!atlas)
        return null;
    var cellWidth=atlas.width/2;
    var cellHeight=atlas.height/2;
    // Texture rects start at the bottom-left, so indices 0 and 1 take the top row and 2 and 3 the
    // bottom row: index 1 gives x=cellWidth, y=cellHeight, and index 2 gives x=0, y=0.
    legacy[index]=Sprite.Create(atlas,new Rect((index%2)*cellWidth,(1-index/2)*cellHeight,cellWidth,cellHeight),new Vector2(.5f,.5f),100);
    return legacy[index];
}
/// <summary>
/// The object must already carry a RectTransform; parenting with worldPositionStays false keeps
/// local values. Anchor min and max are the same point, so sizeDelta is the actual size rather than
/// a stretch.
/// </summary>
public static RectTransform Rect(GameObject go, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
{
    go.transform.SetParent(parent,false); var rect=go.GetComponent<RectTransform>(); rect.anchorMin=rect.anchorMax=anchor;
    rect.pivot=new Vector2(.5f,.5f);rect.anchoredPosition=pos;rect.sizeDelta=size;return rect;
}
/// <summary>
/// raycast defaults to false so decorative images do not swallow clicks meant for the UI beneath
/// them.
/// </summary>
public static Image Image(Transform parent,string name,Vector2 anchor,Vector2 pos,Vector2 size,Color color,Sprite sprite=null,bool raycast=false)
{
    var go=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));Rect(go,parent,anchor,pos,size);var img=go.GetComponent<Image>();
    img.color=color;img.sprite=sprite;img.raycastTarget=raycast;return img;
}
public static Text Text(Transform parent,string value,Vector2 pos,Vector2 size,int fontSize=18,TextAnchor alignment=TextAnchor.MiddleCenter)
{
    var go=new GameObject("Text",typeof(RectTransform),typeof(CanvasRenderer),typeof(Text));Rect(go,parent,new Vector2(.5f,.5f),pos,size);var text=go.GetComponent<Text>();
    text.font=Font;text.text=value;text.fontSize=fontSize;text.color=new Color(.90f,.92f,.95f);text.alignment=alignment;text.raycastTarget=false;
    text.horizontalOverflow=HorizontalWrapMode.Wrap;return text;
}
public static Button Button(Transform parent,string label,Vector2 pos,Vector2 size,Action click)
{
    var image=Image(parent,"Button",new Vector2(.5f,.5f),pos,size,new Color(.11f,.16f,.20f),null,true);
    // The lambda invokes click only on press, so a null click throws at that moment rather than
    // here; the label spans the whole button.
    var button=image.gameObject.AddComponent<Button>();button.targetGraphic=image;button.onClick.AddListener(()=>click());Text(image.transform,label,Vector2.zero,size,16);return button;
}
public static Canvas Canvas(GameObject go,int order)
{
    var canvas=go.AddComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=order;
    var scaler=go.AddComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.screenMatchMode=CanvasScaler.ScreenMatchMode.Expand;go.AddComponent<GraphicRaycaster>();return canvas;
}
/// <summary>
/// The screen's fit to 1920x1080 is floored at 0.52, then capped so an 820x610 layout still fits,
/// never dropping below 0.1. At 1280x720 the fit is 0.5625 and the caps are looser, so the scale is
/// 0.5625; at 400x300 the fit of 0.208 is raised to 0.52, then capped by 400/820 to 0.488.
/// </summary>
public static float HudScale=>Mathf.Max(.1f,Mathf.Min(Mathf.Max(.52f,Mathf.Min(Screen.width/1920f,Screen.height/1080f)),Screen.width/820f,Screen.height/610f));
public static void ScaleHud(Canvas canvas,bool tooltip=false)
{
    // Tooltips use at least 0.75 but are capped so that 500 reference units still fit within the
    // screen width.
    float scale=tooltip?Mathf.Min(Mathf.Max(.75f,HudScale),Screen.width/500f):HudScale;
    var scaler=canvas.GetComponent<CanvasScaler>();
    // ConstantPixelSize makes the canvas use scaleFactor directly, replacing the
    // ScaleWithScreenSize mode that Canvas set up.
    scaler.uiScaleMode=CanvasScaler.ScaleMode.ConstantPixelSize;
    scaler.scaleFactor=scale;
    canvas.scaleFactor=scale;
}
public static void EventSystem()
{
    // Reuses the current event system, then any existing one, and creates a new one only if
    // neither exists.
    var system=UnityEngine.EventSystems.EventSystem.current;
    if(!system)
        system=UnityEngine.Object.FindAnyObjectByType<EventSystem>();
    if(!system)
        system=new GameObject("EventSystem").AddComponent<EventSystem>();
    system.enabled=true;
    var module=system.GetComponent<InputSystemUIInputModule>();
    if(!module)
        module=system.gameObject.AddComponent<InputSystemUIInputModule>();
    // Disables every other input module so that only the Input System module processes pointer
    // events.
    foreach(var other in system.GetComponents<BaseInputModule>())
        if(other!=module)other.enabled=false;
    // Default actions are assigned only when point or click is missing, which leaves existing
    // bindings in place.
    if(!module.point||module.point.action==null||!module.leftClick||module.leftClick.action==null)
        module.AssignDefaultActions();
    module.enabled=true;
    UnityEngine.EventSystems.EventSystem.current=system;
}
public static Image PortraitCircle(Transform parent,Vector2 p,float size,Sprite portrait=null)
{
    // The mask hides its own circle graphic, and the portrait is drawn 12% larger and shifted down
    // by 6% of size, so the image overfills the circle and its edges are clipped.
    var mask=Image(parent,"PortraitMask",new Vector2(.5f,.5f),p,Vector2.one*size,Color.white,Circle);mask.gameObject.AddComponent<Mask>().showMaskGraphic=false;
    var image=Image(mask.transform,"Portrait",new Vector2(.5f,.5f),new Vector2(0,-size*.06f),Vector2.one*size*1.12f,Color.white,portrait);image.preserveAspect=true;return image;
}
    }
}
