/*
 * Builds a screen-space loot interface entirely in code and keeps it in step with a
 * BradazaLootRuntimeR36. Initialize subscribes to the runtime's Changed event and creates the
 * canvas, the bottom shortcut strip, a top notice feed and a tabbed panel with a scrolling content
 * area. Changed shows or hides the canvas based on InWorldR40, pushes new log lines into the
 * notice feed, syncs world chest markers and calls Rebuild. Rebuild compares a signature string so
 * the content is rebuilt only when the view data it depends on changes. Update runs each frame to
 * handle keys, refresh live hero stats, tick countdowns and expire the feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bradaza.Loot.R36
{
	/// <summary>
	/// Nothing runs until Initialize supplies a runtime, because Update returns early while runtime
	/// is null. Tab indices are 0 chests, 1 bag, 2 history and 3 equipped.
	/// </summary>
	public sealed class BradazaLootUiR36 : MonoBehaviour
	{
		/// <summary>
		/// Palette: Back fills the panel, Card fills item cards, Ink is primary text and Muted is
		/// secondary text.
		/// </summary>
		static readonly Color Back = new Color(.045f, .065f, .085f, .97f), Card = new Color(.085f, .115f, .145f, .98f), Ink = new Color(.91f, .94f, .96f), Muted = new Color(.61f, .69f, .76f);
		BradazaLootRuntimeR36 runtime;
		/// <summary>
		/// world maps a chest id to its world marker. countdowns pairs each countdown label with
		/// its chest deadline so Update can rewrite the label every frame. liveStats exists only
		/// while the bag or equipped tab is built.
		/// </summary>
		Canvas canvas; RectTransform panel, content, feedPanel; Text status, feed, mode, liveStats, title; Button[] tabButtons = new Button[4]; readonly Dictionary<string, BradazaLootWorldChestR36> world = new Dictionary<string, BradazaLootWorldChestR36>(); readonly List<KeyValuePair<Text,long>> countdowns = new List<KeyValuePair<Text,long>>(); float nextStats; Font font;
		/// <summary>
		/// signature is the key of the last built content, and setting it to null forces the next
		/// Rebuild to redraw. seenLog is the highest log sequence already shown in the feed and is
		/// reset whenever seenMatch changes. feedExpires is an unscaled time.
		/// </summary>
		string signature; bool visible; int tab; long seenLog; string seenMatch; float feedExpires;
		/// <summary>
		/// The handler is subscribed first, and OnDestroy removes it.
		/// </summary>
		public void Initialize(BradazaLootRuntimeR36 owner) { runtime = owner; runtime.Changed += Changed; font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
			GameObject root = new GameObject("R36_Loot_UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); root.transform.SetParent(transform, false);
			// Sorting order 180 draws this overlay above canvases with a lower order. The scaler
			// scales from 1280x720 and weighs width and height equally.
			canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 180; var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1280,720); scaler.matchWidthOrHeight = .5f;
			// An EventSystem with the Input System UI module is created only when none exists, so
			// the buttons can receive clicks without adding a second event system.
			if (EventSystem.current == null) new GameObject("R36_EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
			// The frame is re-anchored to the bottom-left at (557,12). Its image ignores raycasts,
			// so only the shortcut buttons inside it catch pointer input.
			var rootRect = root.GetComponent<RectTransform>(); RectTransform quick=Box(rootRect,"ShortcutFrame",0,0,166,58,new Color(.63f,.46f,.19f,.91f)); Bottom(quick,557,12); quick.GetComponent<Image>().raycastTarget=false;
			// Buttons sit 54 px apart (x 5, 59, 113) and open tabs 1, 3 and 0, matching the I, K
			// and L keys handled in Update.
			RectTransform strip=Box(quick,"ShortcutStrip",2,2,162,54,new Color(.035f,.045f,.055f,.9f)); strip.GetComponent<Image>().raycastTarget=false; Shortcut(strip,"bag","I",5,()=>Toggle(1)); Shortcut(strip,"gear","K",59,()=>Toggle(3)); Shortcut(strip,"chest","L",113,()=>Toggle(0));
			mode=Label(rootRect,"",20,665,555,24,12,Muted); Bottom(mode.rectTransform,20,26);
			// The notice panel is anchored to the top centre and hangs 54 px below the screen's
			// top edge.
			feedPanel=Box(rootRect,"LootNotice",0,0,700,66,new Color(.04f,.07f,.10f,.86f)); feedPanel.anchorMin=feedPanel.anchorMax=new Vector2(.5f,1f); feedPanel.pivot=new Vector2(.5f,1f); feedPanel.anchoredPosition=new Vector2(0,-54);
			// Clicking the notice opens the panel on the history tab, and the cleared signature
			// forces the list to redraw.
			feedPanel.gameObject.AddComponent<Button>().onClick.AddListener(()=>{BradazaPointerUtility.SuppressClicks();visible=true;tab=2;signature=null;panel.gameObject.SetActive(true);Rebuild();});
			feed=Label(feedPanel,"",8,4,684,58,15,Ink); feed.alignment=TextAnchor.MiddleCenter; feed.raycastTarget=false; feedPanel.gameObject.SetActive(false);
			// Box first places the panel from the top-left, but the anchors, pivot and zero
			// position then centre it on screen.
			panel = Box(rootRect,"LootPanel",315,130,650,480,Back); panel.anchorMin=panel.anchorMax=panel.pivot=new Vector2(.5f,.5f); panel.anchoredPosition=Vector2.zero;
			title = Label(panel,"",22,16,500,28,21,Ink);
			Button(panel,"×",591,12,40,34,()=>{visible=false;panel.gameObject.SetActive(false);});
			// Buttons are laid out in the visual order 0, 1, 3, 2, so history (index 2) sits
			// rightmost.
			tabButtons[0]=Button(panel,"Kutular",22,60,145,34,()=>SelectTab(0)); tabButtons[1]=Button(panel,"Çanta",175,60,145,34,()=>SelectTab(1)); tabButtons[3]=Button(panel,"Üzerimde",328,60,145,34,()=>SelectTab(3)); tabButtons[2]=Button(panel,"Geçmiş",481,60,145,34,()=>SelectTab(2));
			status=Label(panel,"",22,433,606,36,12,Muted);
			// RectMask2D clips the content to the viewport and scrolling is vertical and clamped.
			// Rebuild sets the content's height.
			RectTransform scroll=Box(panel,"Scroll",22,106,606,316,new Color(0,0,0,0)); scroll.gameObject.AddComponent<RectMask2D>(); var sr=scroll.gameObject.AddComponent<ScrollRect>(); sr.horizontal=false;sr.scrollSensitivity=26;sr.movementType=ScrollRect.MovementType.Clamped; content=Rect(scroll,"Content",0,0,606,300); sr.content=content;sr.viewport=scroll;
			// Everything starts hidden, and Changed or Update activates the canvas once the game
			// is in the world.
			RefreshHeader(); panel.gameObject.SetActive(false); canvas.gameObject.SetActive(false);
		}
		/// <summary>
		/// Anchor and pivot are top-left and y counts downward, so y is negated. For example, y=60
		/// places the element 60 px below its parent's top.
		/// </summary>
		RectTransform Rect(Transform parent,string name,float x,float y,float w,float h){var o=new GameObject(name,typeof(RectTransform));o.transform.SetParent(parent,false);var r=o.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=new Vector2(0,1);r.pivot=new Vector2(0,1);r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(w,h);return r;}
		/// <summary>
		/// Re-anchors to the bottom-left so x and y are measured up and right from the parent's
		/// bottom-left corner.
		/// </summary>
		static void Bottom(RectTransform rect,float x,float y){rect.anchorMin=rect.anchorMax=rect.pivot=Vector2.zero;rect.anchoredPosition=new Vector2(x,y);}
		RectTransform Box(Transform parent,string name,float x,float y,float w,float h,Color color){var r=Rect(parent,name,x,y,w,h);r.gameObject.AddComponent<Image>().color=color;return r;}
		/// <summary>
		/// Rich text is off, so names are shown literally. Text wraps horizontally and is cut off
		/// vertically instead of overflowing.
		/// </summary>
		Text Label(Transform parent,string text,float x,float y,float w,float h,int size,Color color){var t=Rect(parent,"Text",x,y,w,h).gameObject.AddComponent<Text>();t.font=font;t.fontSize=size;t.color=color;t.text=text;t.supportRichText=false;t.raycastTarget=false;t.horizontalOverflow=HorizontalWrapMode.Wrap;t.verticalOverflow=VerticalWrapMode.Truncate;return t;}
		/// <summary>
		/// Every button calls BradazaPointerUtility.SuppressClicks before running its action. The
		/// label is inset 4 px horizontally and 2 px vertically.
		/// </summary>
		Button Button(Transform parent,string text,float x,float y,float w,float h,Action action){var box=Box(parent,"Button_"+text,x,y,w,h,new Color(.14f,.21f,.27f,1)); var b=box.gameObject.AddComponent<Button>();b.targetGraphic=box.GetComponent<Image>();var label=Label(box,text,4,2,w-8,h-4,14,Ink);label.alignment=TextAnchor.MiddleCenter;b.onClick.AddListener(()=>{BradazaPointerUtility.SuppressClicks();action();});return b;}
		/// <summary>
		/// Draws a transparent 44x50 button with an icon loaded from Resources. When the sprite is
		/// missing it logs a warning and shows only the key letter.
		/// </summary>
		void Shortcut(Transform root,string kind,string key,float x,Action action)
		{
			var button = Button(root, "", x, 2, 44, 50, action); button.GetComponent<Image>().color=Color.clear;
			var rect = button.GetComponent<RectTransform>();
			var art = Resources.Load<Sprite>("BradazaShortcutR403/"+kind);
			if (art != null) { var icon = Rect(rect,"Icon_"+kind,4,1,36,36).gameObject.AddComponent<Image>(); icon.sprite=art;icon.preserveAspect=true;icon.raycastTarget=false; }
			else Debug.LogWarning("[BRADAZA R40.4] Alt menü ikonu bulunamadı: "+kind);
			var keyLabel=Label(rect,key,0,34,44,14,11,Ink); keyLabel.alignment=TextAnchor.MiddleCenter;
		}
		/// <summary>
		/// Any rarity other than legendary or rare, including null, gets the grey colour.
		/// </summary>
		static Color Rarity(string rarity) { return rarity=="legendary"?new Color(1,.74f,.29f):rarity=="rare"?new Color(.32f,.68f,1):new Color(.76f,.82f,.86f); }
		/// <summary>
		/// Draws a 52x52 frame in the rarity colour with a 2 px border. It shows the art sprite
		/// when For returns one, otherwise a fallback glyph drawn from the item's slot.
		/// </summary>
		void Icon(Transform parent,LootItemR36 item,float y)
		{
			var frame = Box(parent,"ItemIcon",12,y,52,52,Rarity(item.rarity)); var back=Box(frame,"IconBack",2,2,48,48,new Color(.025f,.04f,.055f));
			var art=BradazaLootArtR39.For(item); if(art!=null){var image=Rect(back,"Art",1,1,46,46).gameObject.AddComponent<Image>();image.sprite=art;image.preserveAspect=true;image.raycastTarget=false;}
			else {var glyph=Rect(back,"Glyph",5,5,38,38).gameObject.AddComponent<BradazaLootIconR36>();glyph.Kind=item.slot;glyph.color=Rarity(item.rarity);glyph.raycastTarget=false;}
		}
		void Toggle(int selected){visible=!visible || tab!=selected;tab=selected;signature=null;panel.gameObject.SetActive(visible);Rebuild();}
		void SelectTab(int selected){visible=true;tab=selected;signature=null;panel.gameObject.SetActive(true);Rebuild();}
		/// <summary>
		/// Any tab index other than 1, 2 or 3 gets the chest title, and the selected tab's button
		/// is tinted amber.
		/// </summary>
		void RefreshHeader(){ if(title!=null)title.text=tab==1?"ÇANTAM":tab==3?"ÜZERİMDE":tab==2?"GANİMET GEÇMİŞİ":"ORTAK GANİMET · KUTULAR"; for(int i=0;i<tabButtons.Length;i++) if(tabButtons[i]!=null) tabButtons[i].GetComponent<Image>().color=i==tab?new Color(.45f,.31f,.13f,1):new Color(.14f,.21f,.27f,1);}
		public void ShowInventoryR39(){visible=true;tab=1;panel.gameObject.SetActive(true);signature=null;Rebuild();}
		public void ShowLoot(){ visible=true; tab=0; panel.gameObject.SetActive(true); signature=null; Rebuild(); }
		/// <summary>
		/// Outside the world the canvas is hidden and the handler returns before touching the feed,
		/// markers or panel.
		/// </summary>
		void Changed() { if(canvas==null)return; if(!BradazaLootRuntimeR36.InWorldR40){canvas.gameObject.SetActive(false);return;} canvas.gameObject.SetActive(true);
			// A new match id resets seenLog to 0, so the whole log counts as fresh. The last
			// entry's sequence decides freshness, and only the final three fresh lines are shown
			// (five fresh lines skip two). The notice stays up for 8 unscaled seconds.
			if(runtime.View!=null){ if(seenMatch!=runtime.View.matchId){seenMatch=runtime.View.matchId;seenLog=0;} var latest=runtime.View.log.LastOrDefault(); if(latest!=null&&latest.sequence>seenLog){ var fresh=runtime.View.log.Where(l=>l.sequence>seenLog).ToArray(); seenLog=latest.sequence; feed.text=string.Join("\n",fresh.Skip(Math.Max(0,fresh.Length-3)).Select(l=>l.text).ToArray()); feedExpires=Time.unscaledTime+8; feedPanel.gameObject.SetActive(true); } }
			SyncChests(); Rebuild();
		}
		void Update(){
			if(runtime==null)return;
			// Leaving the world hides the canvas every frame. On return, reactivating it calls
			// Changed to catch up on any updates missed while hidden.
			if(!BradazaLootRuntimeR36.InWorldR40){ if(canvas!=null)canvas.gameObject.SetActive(false); return; }
			if(canvas!=null&&!canvas.gameObject.activeSelf){canvas.gameObject.SetActive(true);Changed();}
			// Stats refresh at most every 0.2 s and only on the bag or equipped tab. Rebuild sets
			// nextStats to 0, so a freshly built label fills on the next frame.
			if(visible&&(tab==1||tab==3)&&liveStats!=null&&Time.unscaledTime>=nextStats){nextStats=Time.unscaledTime+.2f;var hero=runtime.PlayerR39;liveStats.text=hero!=null?"CANLI   ATK "+hero.AttackDamage.ToString("0.#")+"   Zırh "+hero.Armor.ToString("0.#")+"   Can "+hero.CurrentHealth.ToString("0")+"/"+hero.MaxHealth.ToString("0")+"   Hız "+hero.MoveSpeed.ToString("0.##"):"Kahraman bekleniyor…";}
			// Shortcut keys are ignored while pointer input is suppressed or the match UI blocks
			// gameplay. Escape closes the panel only when it is visible.
			var keyboard=UnityEngine.InputSystem.Keyboard.current; if(keyboard!=null&&!BradazaPointerUtility.InputSuppressed&&!BradazaMatchUiR7617.BlocksGameplay){ if(keyboard.lKey.wasPressedThisFrame)Toggle(0); if(keyboard.iKey.wasPressedThisFrame)Toggle(1); if(keyboard.kKey.wasPressedThisFrame)Toggle(3); if(visible&&keyboard.escapeKey.wasPressedThisFrame){visible=false;panel.gameObject.SetActive(false);BradazaPointerUtility.SuppressClicks();} }
			if(Time.unscaledTime>feedExpires){feed.text="";feedPanel.gameObject.SetActive(false);}
			// Remaining seconds are the deadline minus the runtime's display time, floored at 0.
			// For example, deadline 120 at display time 95 shows "25 sn".
			foreach(var pair in countdowns) if(pair.Key!=null)pair.Key.text=Math.Max(0,pair.Value-runtime.DisplayTime)+" sn";
			// Checked in priority order: local practice clears the line, then local test, busy,
			// connected and finally disconnected.
			if(mode!=null)mode.text=BradazaLocalPracticeR765.Contains(runtime.PlayerR39)?"":runtime.IsLocalTest?"YEREL DENEME · Gerçek hesaba eşya/altın yazılmaz":runtime.Busy?"Ganimet sunucusu yanıtı bekleniyor…":runtime.IsConnected?"Takım ganimeti":"Ganimet oturumu bağlı değil";
		}
		/// <summary>
		/// Falls back to the raw player id when the member is not in the view.
		/// </summary>
		string Name(string id){var member=runtime.View.members.Find(m=>m.playerId==id);return member==null?id:member.displayName;}
		void Rebuild() {
			// The status line updates even while hidden, but the content is built only when the
			// panel is visible.
			if(panel==null)return; RefreshHeader(); status.text=runtime.Error??"Her eşya tek oyuncuya gider. İstiyorum / Pas geç seçimi bir kez yapılır."; if(!visible)return; var view=runtime.View;
			// With no view, the content is cleared and the signature reset so the first real view
			// always redraws. A per-tab waiting message is shown instead.
			if(view==null){signature=null;foreach(Transform child in content)UnityEngine.Object.Destroy(child.gameObject);liveStats=null;countdowns.Clear();status.text=runtime.Error??"Canlı ganimet oturumu bağlı değil.";string waiting=tab==1?"Çantan henüz bu dünyaya bağlı değil. Eşyaların görünmesi için ganimet oturumu açılmalı.\n\nUnity Editor testi: Bradaza > R36 Ganimet > 1.":tab==3?"Kuşandığın eşyalar için ganimet oturumu gerekli.\n\nEşya takma ve çıkarma: Ana Menü > Kahramanlarım.":tab==2?"Bu oturumda ganimet geçmişi yok. Sandık ve ödül kayıtları oturum bağlanınca burada görünür.":"Şu anda açık ganimet kutusu yok. Canavar ganimeti için oturum bağlanınca kutular burada görünür.\n\nUnity Editor testi: Bradaza > R36 Ganimet > 1.";Label(content,waiting,10,14,580,180,15,Muted);content.sizeDelta=new Vector2(606,316);return;}
			// The key covers the tab, match, log count and last sequence, inventory count,
			// equipped instance ids and each chest entry's id, choice count and resolved flag.
			// Only these values decide whether the content is rebuilt.
			string next=tab+"|"+view.matchId+"|"+view.log.Count+"|"+(view.log.LastOrDefault()?.sequence??0)+"|"+view.inventory.Count+"|"+string.Join(",",view.equipment.Select(e=>e.instanceId).ToArray())+"|"+string.Join(",",view.chests.SelectMany(c=>c.entries).Select(e=>e.id+":"+e.choices.Count+":"+e.resolved).ToArray()); if(signature==next)return; signature=next;foreach(Transform child in content)UnityEngine.Object.Destroy(child.gameObject);countdowns.Clear(); liveStats=null; float y=0;
			if(tab==0){
				// Shows the newest chests first, capped at 30.
				foreach(var chest in view.chests.AsEnumerable().Reverse().Take(30)){
					bool allResolved=chest.entries.All(e=>e.resolved);
					Label(content,chest.source,0,y,300,28,16,Ink);
					// The demo claim button appears only in local test, for this exact chest
					// source, while entries remain unresolved.
					if(runtime.IsLocalTest&&chest.source=="R39 Yetenek ve Ekipman Denemesi"&&!allResolved)Button(content,"Test öğelerini al",300,y,145,28,()=>runtime.ClaimDemoR39(chest.id));
					// An unopened chest gets an open button, an opened unresolved chest gets a
					// countdown, and a fully resolved chest gets neither.
					if(chest.openedAt==0&&!allResolved)Button(content,"Kutuyu aç",450,y,150,28,()=>{runtime.Open(chest.id);});
					else if(!allResolved) {var countdown=Label(content,"",470,y,120,28,14,Muted);countdowns.Add(new KeyValuePair<Text, long>(countdown,chest.deadline));}
					y+=34;
					// Each entry card is 142 px tall, and the row advances 150 px below it.
					foreach(var entry in chest.entries){var card=Box(content,"Item",0,y,600,142,Card);var item=entry.item;Icon(card,item,12);Label(card,LootCatalogR36.RarityName(item.rarity)+" · "+item.name,72,9,510,24,16,Rarity(item.rarity));Label(card,item.Description(),72,35,500,54,12,Muted);
						var mine=entry.choices.Find(c=>c.playerId==view.selfId);
						// The first match wins: resolved shows the winner (or that everyone
						// passed) plus the need rolls, then unopened chest, then ineligible
						// player, then a recorded choice, and otherwise the two choice buttons.
						if(entry.resolved){string winner=string.IsNullOrEmpty(entry.winnerId)?"Herkes pas geçti.":"Kazanan: "+Name(entry.winnerId);string roll=string.Join("  ·  ",entry.choices.Where(c=>c.choice=="need").Select(c=>Name(c.playerId)+" "+c.roll).ToArray());Label(card,winner+(entry.tieBreak?" · eşitlik kurası":"")+"\n"+roll,72,96,510,43,12,Ink);} 
						else if(chest.openedAt==0)Label(card,"Kutu açıldığında takımın paylaşım süresi başlar.",72,102,500,28,12,Muted);
						else if(!entry.eligible.Contains(view.selfId))Label(card,"Katılım veya kullanım koşulunu karşılamıyorsun.",72,102,500,28,12,Muted);
						else if(mine!=null)Label(card,(mine.choice=="need"?"İstiyorum seçimin kaydedildi.":"Pas geçtin.")+"  "+entry.choices.Count+"/"+entry.eligible.Count+" yanıt",72,102,500,28,12,Muted);
						else{Button(card,"İstiyorum",72,102,150,32,()=>runtime.Choose(entry.id,true));Button(card,"Pas geç",230,102,130,32,()=>runtime.Choose(entry.id,false));}y+=150;
					}y+=12;
				}
				// y stays 0 only when no chest was drawn, so the empty hint appears.
				if(y==0){Label(content,"Henüz kutu yok. Savaşa katıldığın yaratıklardan ganimet düşebilir.",10,12,570,70,17,Muted);y=90;}
			}
			else if(tab==1){liveStats=Label(content,"",8,2,590,30,14,Ink);nextStats=0;Label(content,"Yetenek: 1. yuva · Silah / gövde / ayak: istatistik bonusu",8,33,590,25,12,Muted);y=66;foreach(var owned in view.inventory.AsEnumerable().Reverse()){bool equipped=view.equipment.Any(e=>e.instanceId==owned.instanceId);var card=Box(content,"InventoryItem",0,y,600,130,Card);Icon(card,owned.item,14);Label(card,owned.item.name+(equipped?" · TAKILI":""),72,12,510,24,16,Rarity(owned.item.rarity));Label(card,owned.item.Description(),72,39,510,51,12,Muted);Label(card,"Değiştirmek için: Kahramanlarım",72,96,510,28,12,Muted);y+=138;}if(view.inventory.Count==0){Label(content,"Kazandığın eşyalar burada görünür. Silah, gövde, ayak ve yetenek yuvalarına takabilirsin.",10,72,570,80,17,Muted);y=100;}}
			else if(tab==3){liveStats=Label(content,"",8,2,590,30,14,Ink);nextStats=0;Label(content,"Takma / çıkarma: Ana Menü > Kahramanlarım > Çanta / Ekipman",8,34,590,28,13,Muted);y=68;string[] slots={"weapon","body","feet","skill"};for(int i=0;i<slots.Length;i++){string slot=slots[i];var equipment=view.equipment.Find(e=>e.slot==slot);var item=equipment!=null?view.inventory.Find(v=>v.instanceId==equipment.instanceId)?.item:null;var card=Box(content,"Equipped_"+slot,0,y,600,82,Card);if(item!=null)Icon(card,item,15);Label(card,SlotName(slot)+(slot=="skill"?" (1. yuva)":""),item!=null?74:16,8,480,26,16,Ink);Label(card,item!=null?item.name+" · "+item.Description():"Boş",item!=null?74:16,37,510,40,13,Muted);y+=90;}}
			else{foreach(var log in view.log.AsEnumerable().Reverse().Take(100)){Label(content,log.text,8,y,580,52,15,log.kind=="award"?new Color(.55f,.85f,.64f):Ink);y+=58;}if(y==0){Label(content,"Takımın kutu ve kazanma sonuçları burada listelenir.",10,12,570,60,17,Muted);y=90;}}
			// Content is never shorter than the 316 px viewport.
			content.sizeDelta=new Vector2(606,Math.Max(316,y));
		}
		/// <summary>
		/// Any unknown slot is labelled as the skill slot.
		/// </summary>
		static string SlotName(string slot){return slot=="weapon"?"Silah":slot=="body"?"Zırh":slot=="feet"?"Ayak":"Yetenek";}
		/// <summary>
		/// Active chests are the first 32 with an unresolved entry. Markers for other ids are
		/// destroyed, and missing or destroyed markers are recreated. Clicking a marker opens its
		/// chest and shows the chest tab.
		/// </summary>
		void SyncChests(){if(!BradazaLootRuntimeR36.InWorldR40)return;var active=runtime.View!=null?runtime.View.chests.Where(c=>c.entries.Any(e=>!e.resolved)).Take(32).ToArray():new LootChestR36[0];var seen=new HashSet<string>(active.Select(c=>c.id));foreach(var id in world.Keys.Where(id=>!seen.Contains(id)).ToArray()){if(world[id]!=null)Destroy(world[id].gameObject);world.Remove(id);} foreach(var chest in active)if(!world.ContainsKey(chest.id)||world[chest.id]==null){var marker=new GameObject("R36_Shared_Chest");marker.transform.position=new Vector3(chest.x,chest.y,chest.z);var kind=marker.AddComponent<BradazaLootWorldChestR36>();world[chest.id]=kind;kind.Initialize(canvas.transform as RectTransform,font,()=>{runtime.Open(chest.id);ShowLoot();});}}
	/// <summary>
	/// Unsubscribes from the runtime and destroys every world marker this component created.
	/// </summary>
	void OnDestroy(){if(runtime!=null)runtime.Changed-=Changed;foreach(var marker in world.Values)if(marker!=null)Destroy(marker.gameObject);}}
}
