/*
 * Installs one persistent component that, about every 0.18 seconds of unscaled time, finds the
 * loot panel under the loot runtime and decorates it. It hides an older gold readout, shows a gold
 * wallet box while the panel header reads "ÇANTAM", and builds an equipment doll while it reads
 * "ÜZERİMDE". The doll is rebuilt only when a signature of hero, equipment and inventory, the hero
 * name or the portrait reference changes. All UI is built in code from top-left anchored
 * rectangles, and a MaskableGraphic subclass draws the wallet coin as a mesh.
 */
using System; using System.Text; using UnityEngine; using UnityEngine.UI;
using Bradaza.Heroes.R31; using Bradaza.Loot.R36; using Bradaza.Player; using Bradaza.Progression;

namespace Bradaza.BossMaps.R67
{
    [DefaultExecutionOrder(2200)]
    public sealed class BradazaInventoryPresentationR67:MonoBehaviour
    {
        static readonly Color Back=new Color(.045f,.06f,.07f,.99f); static readonly Color Card=new Color(.105f,.13f,.14f,1); static readonly Color Gold=new Color(.91f,.72f,.34f,1); static readonly Color Ink=new Color(.90f,.92f,.89f,1); static readonly Color Muted=new Color(.62f,.69f,.68f,1);
        /// <summary>
        /// Wallet, doll and their caches belong to the current panel instance and are cleared
        /// whenever that instance changes.
        /// </summary>
        RectTransform panel,doll,wallet; Text walletText; CanvasGroup oldGold; Font font; float nextScan; string dollSignature; Sprite dollPortrait;
        /// <summary>
        /// Runs after the first scene load and creates an instance only if none exists;
        /// DontDestroyOnLoad keeps it alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Install(){if(FindAnyObjectByType<BradazaInventoryPresentationR67>()!=null)return;var g=new GameObject("Bradaza R67 - Altin ve Ekipman Gorunumu");DontDestroyOnLoad(g);g.AddComponent<BradazaInventoryPresentationR67>();}
        /// <summary>
        /// Label reads this font, so it must be loaded before LateUpdate builds any text.
        /// </summary>
        void Awake(){font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");}
        void LateUpdate()
        {
            // Throttles the work, so a scan at 10.0 s skips until 10.18 s; unscaled time keeps
            // scans going while timeScale is zero.
            if(Time.unscaledTime<nextScan)return; nextScan=Time.unscaledTime+.18f;
            var runtime=BradazaLootRuntimeR36.Instance; var currentPanel=runtime!=null?runtime.transform.Find("R36_Loot_UI/LootPanel") as RectTransform:null;
            // A different or vanished panel drops references to children built under the old one,
            // so they are rebuilt under the new panel.
            if(currentPanel!=panel){panel=currentPanel;wallet=null;walletText=null;doll=null;dollSignature=null;dollPortrait=null;}
            // Only the panel's parent must be active here; whether the panel itself is visible is
            // checked separately as the viewport.
            bool active=runtime!=null&&BradazaLootRuntimeR36.InWorldR40&&panel!=null&&panel.parent!=null&&panel.parent.gameObject.activeInHierarchy;
            // Runs before the early return so the old gold readout becomes visible again whenever
            // the panel is not active.
            HideOldGold(active);
            if(!active)return;
            if(wallet==null)CreateWallet();
            string page=Header(); bool viewport=panel.gameObject.activeInHierarchy; bool own=viewport&&page=="ÇANTAM";
            // Gold is formatted with group separators, and a dash shows when no profile object
            // exists.
            if(wallet!=null){wallet.gameObject.SetActive(own);if(own&&walletText!=null){var profile=FindAnyObjectByType<BradazaProfileR32>();walletText.text="Altın  "+(profile!=null?profile.Gold.ToString("N0"):"—");}}
            // On any other page, or with the panel hidden, the doll is hidden and nothing more is
            // done.
            if(!(viewport&&page=="ÜZERİMDE")){if(doll!=null)doll.gameObject.SetActive(false);return;}
            // The hero comes from the roster's current hero, else from the loot view member
            // matching this player; the live skill-panel sprite is the portrait fallback.
            var roster=FindAnyObjectByType<HeroRosterController>(); string heroId=roster!=null&&roster.CurrentHero!=null?roster.CurrentHero.HeroId:ActiveHero(runtime.View); string name=roster!=null&&roster.CurrentHero!=null?roster.CurrentHero.DisplayName:heroId; Sprite portrait=string.IsNullOrEmpty(heroId)?null:BradazaHeroUiR31.Portrait(heroId); if(portrait==null)portrait=LivePortrait();
            string signature=Signature(runtime.View,heroId)+"|"+name;
            // ReferenceEquals compares the portrait sprite instance, so swapping sprites rebuilds
            // the doll even when the signature is unchanged.
            if(doll==null||doll.parent!=panel||dollSignature!=signature||!ReferenceEquals(dollPortrait,portrait))
            {
                // Destroy is deferred to the end of the frame, so deactivating first keeps the old
                // doll from showing beside the new one.
                if(doll!=null){doll.gameObject.SetActive(false);Destroy(doll.gameObject);}
                doll=DrawDoll(panel,runtime.View,heroId,name,portrait);
                dollSignature=signature;dollPortrait=portrait;
            }
            if(doll!=null)doll.gameObject.SetActive(true);
        }
        /// <summary>
        /// Looks for "R32_GoldValue" until it is found, then reuses the cached group; a CanvasGroup
        /// is added if missing and fading uses alpha so the object stays active.
        /// </summary>
        void HideOldGold(bool hide){if(oldGold==null){var old=GameObject.Find("R32_GoldValue");if(old!=null){oldGold=old.GetComponent<CanvasGroup>();if(oldGold==null)oldGold=old.AddComponent<CanvasGroup>();oldGold.blocksRaycasts=false;oldGold.interactable=false;}} if(oldGold!=null)oldGold.alpha=hide?0:1;}
        /// <summary>
        /// Returns the first direct child Text matching either page title, or an empty string when
        /// there is none.
        /// </summary>
        string Header(){if(panel==null)return string.Empty;foreach(Transform child in panel){var text=child.GetComponent<Text>();if(text!=null&&(text.text=="ÇANTAM"||text.text=="ÜZERİMDE"))return text.text;}return string.Empty;}
        /// <summary>
        /// The wallet sits at 392,13 on the panel; its label text is overwritten on every scan
        /// while the bag page is open.
        /// </summary>
        void CreateWallet(){wallet=Box(panel,"R67_Altin_Cuzdan",392,13,184,39,Card);wallet.GetComponent<Image>().raycastTarget=false;var icon=Rect(wallet,"Altin_Ikonu",5,4,31,31);var coin=(MaskableGraphic)icon.gameObject.AddComponent<BradazaGoldCoinGraphicR67>();coin.color=Gold;coin.raycastTarget=false;walletText=Label(wallet,"Altın",41,4,139,31,17,Gold);walletText.alignment=TextAnchor.MiddleLeft;}
        /// <summary>
        /// Follows a fixed child path in the skill panel and returns null if any step is missing.
        /// </summary>
        static Sprite LivePortrait(){var panel=GameObject.Find("R31 Oyuncu Yetenek Paneli");var portraitTransform=panel!=null?panel.transform.Find("Portre ve Yetenekler/PortraitMask/Portrait"):null;var image=portraitTransform!=null?portraitTransform.GetComponent<Image>():null;return image!=null?image.sprite:null;}
        /// <summary>
        /// Builds a 606x316 root holding a gold-framed portrait and five slots, and returns it so
        /// LateUpdate can track and later destroy it.
        /// </summary>
        RectTransform DrawDoll(Transform parent,LootViewR36 view,string heroId,string heroName,Sprite portrait)
        {var root=Box(parent,"R67_Karakter_Iskeleti",22,106,606,316,Back);root.GetComponent<Image>().raycastTarget=false;Label(root,"ÜZERİMDE  ·  "+(string.IsNullOrEmpty(heroName)?"Kahraman":heroName),13,9,575,27,16,Gold).fontStyle=FontStyle.Bold;
            var frame=Box(root,"Kahraman_Portre_Cercevesi",216,39,174,239,Gold);frame.GetComponent<Image>().raycastTarget=false;
            var holder=Box(frame,"Kahraman_Portre_ArkaPlan",3,3,168,233,Card);holder.GetComponent<Image>().raycastTarget=false;
            if(portrait!=null){var img=Rect(holder,"Mevcut_Kahraman_Portresi",1,11,166,208).gameObject.AddComponent<Image>();img.sprite=portrait;img.preserveAspect=true;img.raycastTarget=false;}
            else{Label(holder,"Kahraman portresi yüklenemedi",8,65,152,82,14,Muted).alignment=TextAnchor.MiddleCenter;}
            // Two slot columns at x 8 and 425 with rows at y 43, 123 and 203; the head slot always
            // gets null and shows its fixed placeholder.
            Slot(root,8,43,"Baş",null,"Miğfer yuvası henüz yok");Slot(root,8,123,"Silah",Item(view,heroId,"weapon"),"Boş");Slot(root,425,43,"Gövde",Item(view,heroId,"body"),"Boş");Slot(root,425,123,"Yetenek",Item(view,heroId,"skill"),"Boş");Slot(root,8,203,"Ayak",Item(view,heroId,"feet"),"Boş");
            Label(root,"Eşyaları değiştirmek için: Ana Menü > Kahramanlarım",425,207,170,61,12,Muted);
            Label(root,view==null?"Ganimet oturumu bağlı değil.":"Burada yalnızca takılı eşyalar görüntülenir.",18,284,565,26,13,Muted);return root;}
        /// <summary>
        /// Prefers a loot art sprite, else a vector icon whose kind maps "body" to "chest"; an
        /// empty slot shows a diamond glyph and the given empty text.
        /// </summary>
        void Slot(Transform root,float x,float y,string title,LootItemR36 item,string empty)
        {var slot=Box(root,"Yuva_"+title,x,y,173,72,Card);slot.GetComponent<Image>().raycastTarget=false;if(item!=null){var photo=BradazaLootArtR39.For(item);var icon=Rect(slot,"Esya_Ikonu",6,13,45,45);if(photo!=null){var image=icon.gameObject.AddComponent<Image>();image.sprite=photo;image.preserveAspect=true;image.raycastTarget=false;}else{var vector=icon.gameObject.AddComponent<BradazaLootIconR36>();vector.Kind=item.slot=="body"?"chest":item.slot;vector.color=Gold;vector.raycastTarget=false;}}else Label(slot,"◇",7,16,43,42,26,Muted).alignment=TextAnchor.MiddleCenter;
            Label(slot,title,53,7,115,24,14,Gold).fontStyle=FontStyle.Bold;Label(slot,item!=null?item.name:empty,53,31,112,36,12,item!=null?Ink:Muted).alignment=TextAnchor.MiddleLeft;}
        /// <summary>
        /// Returns the hero of the first member whose playerId equals selfId, or null.
        /// </summary>
        static string ActiveHero(LootViewR36 view){if(view==null||view.members==null)return null;foreach(var member in view.members)if(member!=null&&member.playerId==view.selfId)return member.heroId;return null;}
        /// <summary>
        /// An empty heroId matches any hero; an equipped entry whose instance is not in the
        /// inventory is skipped and the search continues.
        /// </summary>
        static LootItemR36 Item(LootViewR36 view,string heroId,string slot){if(view==null||view.equipment==null||view.inventory==null)return null;foreach(var equipped in view.equipment){if(equipped==null||equipped.slot!=slot||(!string.IsNullOrEmpty(heroId)&&equipped.heroId!=heroId))continue;foreach(var owned in view.inventory)if(owned!=null&&owned.instanceId==equipped.instanceId)return owned.item;}return null;}
        /// <summary>
        /// Order-sensitive: hero "h1" with weapon instance 7 named "Axe" gives
        /// "h1|h1:weapon:7|7:Axe"; a null view gives "empty".
        /// </summary>
        static string Signature(LootViewR36 view,string heroId){if(view==null)return "empty";var signature=new StringBuilder(heroId??"?");if(view.equipment!=null)foreach(var equipped in view.equipment)if(equipped!=null)signature.Append('|').Append(equipped.heroId).Append(':').Append(equipped.slot).Append(':').Append(equipped.instanceId);if(view.inventory!=null)foreach(var owned in view.inventory)if(owned!=null)signature.Append('|').Append(owned.instanceId).Append(':').Append(owned.item!=null?owned.item.name:"?");return signature.ToString();}
        /// <summary>
        /// Anchor and pivot sit at top-left and y is negated, so x 10, y 20 becomes
        /// anchoredPosition (10,-20), measured downward.
        /// </summary>
        static RectTransform Rect(Transform parent,string name,float x,float y,float width,float height){var g=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer));g.transform.SetParent(parent,false);var r=g.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=new Vector2(0,1);r.pivot=new Vector2(0,1);r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(width,height);return r;}
        static RectTransform Box(Transform parent,string name,float x,float y,float width,float height,Color color){var r=Rect(parent,name,x,y,width,height);var i=r.gameObject.AddComponent<Image>();i.color=color;return r;}
        /// <summary>
        /// Text wraps horizontally, is truncated vertically and ignores raycasts.
        /// </summary>
        Text Label(Transform parent,string content,float x,float y,float width,float height,int size,Color color){var r=Rect(parent,"Text",x,y,width,height);var t=r.gameObject.AddComponent<Text>();t.font=font;t.fontSize=size;t.color=color;t.text=content;t.raycastTarget=false;t.horizontalOverflow=HorizontalWrapMode.Wrap;t.verticalOverflow=VerticalWrapMode.Truncate;return t;}
        /// <summary>
        /// Restores the old gold readout's visibility when this component goes away.
        /// </summary>
        void OnDestroy(){if(oldGold!=null)oldGold.alpha=1;}
    }
    public sealed class BradazaGoldCoinGraphicR67:MaskableGraphic
    {
        /// <summary>
        /// Radius is 46% of the shorter side, about 14.26 for the 31x31 icon; three fixed-colour
        /// discs form rim, dark ring and face, and two bars form a plus, the vertical one longer.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh){vh.Clear();var r=rectTransform.rect;var c=r.center;float radius=Mathf.Min(r.width,r.height)*.46f;Disc(vh,c,radius,new Color(.96f,.73f,.25f));Disc(vh,c,radius*.78f,new Color(.42f,.25f,.08f));Disc(vh,c,radius*.61f,new Color(.80f,.54f,.16f));Line(vh,c+new Vector2(-radius*.22f,0),c+new Vector2(radius*.22f,0),radius*.12f,new Color(1f,.87f,.43f));Line(vh,c+new Vector2(0,-radius*.30f),c+new Vector2(0,radius*.30f),radius*.12f,new Color(1f,.87f,.43f));}
        /// <summary>
        /// Triangle fan with one centre vertex and 25 rim vertices, the last repeating angle zero,
        /// giving 24 triangles; offsets from currentVertCount let several shapes share one mesh.
        /// </summary>
        internal static void Disc(VertexHelper vh,Vector2 centre,float radius,Color tint){int start=vh.currentVertCount;Add(vh,centre,tint);for(int i=0;i<=24;i++){float a=i*Mathf.PI*2/24;Add(vh,centre+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,tint);}for(int i=1;i<=24;i++)vh.AddTriangle(start,start+i,start+i+1);}
        /// <summary>
        /// Builds a quad offset half the width along the perpendicular; near-zero-length lines add
        /// nothing.
        /// </summary>
        internal static void Line(VertexHelper vh,Vector2 start,Vector2 end,float width,Color tint){var direction=end-start;if(direction.sqrMagnitude<.0001f)return;var normal=new Vector2(-direction.y,direction.x).normalized*width*.5f;int first=vh.currentVertCount;Add(vh,start-normal,tint);Add(vh,start+normal,tint);Add(vh,end+normal,tint);Add(vh,end-normal,tint);vh.AddTriangle(first,first+1,first+2);vh.AddTriangle(first,first+2,first+3);}
        /// <summary>
        /// Starts from the default UI vertex and sets only colour and position.
        /// </summary>
        internal static void Add(VertexHelper vh,Vector2 position,Color tint){var v=UIVertex.simpleVert;v.color=tint;v.position=position;vh.AddVert(v);}
    }
}
