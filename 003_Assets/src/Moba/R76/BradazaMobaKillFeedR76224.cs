/*
 * Keeps a short, client-side list of hero deaths from the live practice match and draws it as a
 * screen overlay near the top-right corner. A single component listens to the Combatant defeat
 * event. It is either created after scene load or adopted from a loaded scene. Each accepted death
 * becomes an entry at the front of a list capped at four and timed out by unscaled time. Update
 * rescans for the active practice session twice a second, drops expired entries, and redraws when
 * entries expire or the screen size changes; the canvas and its four reusable rows are built on
 * the first death.
 */
using System.Collections.Generic;
using System.Text;
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Moba.R76 {
/// <summary>
/// Bounded client-only history for player deaths. Every entry expires after a
/// fixed lifetime.
/// </summary>
[DisallowMultipleComponent]
public sealed class BradazaMobaKillFeedR76224 : MonoBehaviour {
    /// <summary>
    /// Sizes both the entry list and the row pool; a fifth death pushes the oldest entry out.
    /// </summary>
    const int Capacity = 4;
    /// <summary>
    /// Seconds of unscaled time, so a timeScale of zero does not stall expiry.
    /// </summary>
    const float Lifetime = 7f;
    static readonly Color Friendly = new Color(.32f,.77f,1f);
    static readonly Color Enemy = new Color(1f,.38f,.32f);
    static readonly Color Neutral = new Color(.84f,.84f,.80f);
    static BradazaMobaKillFeedR76224 instance;
    BradazaMobaPracticeR768 practice;
    readonly List<Entry> entries = new List<Entry>(Capacity);
    /// <summary>
    /// Last death sequence recorded per combatant, used to drop a repeated event for the same
    /// death; cleared whenever the tracked match changes or restarts.
    /// </summary>
    readonly Dictionary<Combatant,int> seenDeaths = new Dictionary<Combatant,int>();
    Canvas overlay;
    RectTransform panel;
    Row[] rows;
    Font font;
    /// <summary>
    /// Unscaled time of the next practice rescan; zero forces a scan on the next frame.
    /// </summary>
    float nextScan;
    /// <summary>
    /// Match elapsed time seen at the previous resolve, or -1 when no match is tracked.
    /// </summary>
    float lastMatchElapsed = -1f;
    /// <summary>
    /// Screen size at the last draw, compared in Update to detect a resize.
    /// </summary>
    int screenWidth,screenHeight;

    sealed class Entry { public string killerName,killerHero,victimName,victimHero; public Sprite killerPortrait,victimPortrait; public Color killerColor,victimColor; public float expires; }
    sealed class Row { public RectTransform root,edge; public Image background,killerPortrait,victimPortrait; public Text killerFallback,victimFallback,killerName,victimName,killerHero,victimHero,arrow; }
    /// <summary>
    /// Runs before scene load, so a static reference left from an earlier play session is not
    /// reused when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics(){ instance=null; }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot(){ EnsureInstalled(); }

    /// <summary>
    /// Adopts the first instance found in a loaded scene and removes the others, or creates a new
    /// one if none is found. It then forces the instance active, re-subscribed and due for an
    /// immediate rescan. FindObjectsOfTypeAll also returns assets and prefabs, which the scene
    /// validity check filters out.
    /// </summary>
    public static void EnsureInstalled() {
        if(!Application.isPlaying) return;
        if(instance==null) foreach(var found in Resources.FindObjectsOfTypeAll<BradazaMobaKillFeedR76224>())
            if(found!=null && found.gameObject.scene.IsValid()) {
                if(instance==null) instance=found;
                else { found.enabled=false; Destroy(found); }
            }
        if(instance==null) instance=new GameObject("BradazaMobaKillFeedR76224").AddComponent<BradazaMobaKillFeedR76224>();
        instance.gameObject.SetActive(true);
        instance.enabled=true;
        instance.Subscribe();
        instance.nextScan=0;
    }
    /// <summary>
    /// A second copy removes only its own component and leaves its GameObject in place.
    /// </summary>
    void Awake(){ if(instance!=null&&instance!=this){Destroy(this);return;} instance=this; DontDestroyOnLoad(gameObject); }
    void OnEnable(){ Subscribe(); }
    /// <summary>
    /// Removing before adding keeps a single handler even when EnsureInstalled and OnEnable both
    /// subscribe.
    /// </summary>
    void Subscribe(){ Combatant.DefeatedR32-=Defeated; Combatant.DefeatedR32+=Defeated; }
    void OnDisable(){ Combatant.DefeatedR32-=Defeated; if(overlay!=null) overlay.enabled=false; }

    /// <summary>
    /// While the tracked session stays live, elapsed time falling by more than 0.1 s (for example
    /// from 95 s to 2 s) counts as a restart and wipes the history. Otherwise the first live,
    /// enabled session in a loaded scene is chosen, and any change of session clears the history
    /// and hides the overlay.
    /// </summary>
    void ResolvePractice() {
        if(practice!=null && practice.isActiveAndEnabled && practice.Live) {
            var elapsed=practice.Match.Elapsed;
            if(lastMatchElapsed>=0 && elapsed+.1f<lastMatchElapsed) { entries.Clear(); seenDeaths.Clear(); }
            lastMatchElapsed=elapsed;
            return;
        }
        BradazaMobaPracticeR768 active=null;
        foreach(var candidate in Resources.FindObjectsOfTypeAll<BradazaMobaPracticeR768>())
            if(candidate!=null && candidate.gameObject.scene.IsValid() && candidate.isActiveAndEnabled && candidate.Live) { active=candidate; break; }
        if(practice==active) return;
        practice=active; lastMatchElapsed=active!=null?active.Match.Elapsed:-1; entries.Clear(); seenDeaths.Clear();
        if(overlay!=null) overlay.enabled=false;
    }

    /// <summary>
    /// Keeps deaths only for combatants the live match tracks as seats; an event repeating an
    /// already recorded death sequence is ignored.
    /// </summary>
    void Defeated(Combatant target, DamageInfo hit) {
        if(!isActiveAndEnabled || target==null) return;
        ResolvePractice();
        if(practice==null || !practice.Live || !practice.InMatch(target)) return;
        var victim=practice.Find(target);
        if(victim==null) return;
        int sequence;
        if(seenDeaths.TryGetValue(target,out sequence) && sequence==target.DeathSequenceR32) return;
        seenDeaths[target]=target.DeathSequenceR32;
        // A killer on the victim's own side is dropped, so the entry falls back to the damage
        // source's name or the environment label.
        var killer=practice.SourceSeatR7617(hit.Source); if(killer!=null && killer.side==victim.side) killer=null;
        // Colors are relative to the local player's side; side 0 is assumed when the player has no
        // seat.
        var me=practice.Find(practice.Match.Player); int mine=me!=null?me.side:0;
        var source=hit.Source!=null?hit.Source.GetComponentInParent<Combatant>():null;
        string sourceName=source!=null&&source.Stats!=null?source.Stats.DisplayName:"Çevre"; Color neutralColor=Neutral;
        // A non-hero source is colored by comparing its team with the team of the player's side
        // and of the other side (1 - mine).
        if(source!=null) neutralColor=source.CharacterTeamR29==practice.Match.Team(mine)?Friendly:source.CharacterTeamR29==practice.Match.Team(1-mine)?Enemy:Neutral;
        entries.Insert(0,new Entry{
            killerName=killer!=null?PlayerName(killer):CleanName(sourceName,"Birlik"),
            killerHero=killer!=null?CleanName(killer.title,"Kahraman"):"Kahraman skoru yok",
            killerPortrait=killer!=null?killer.portrait:null,victimName=PlayerName(victim),victimHero=CleanName(victim.title,"Kahraman"),
            victimPortrait=victim.portrait,killerColor=killer!=null?(killer.side==mine?Friendly:Enemy):neutralColor,
            victimColor=victim.side==mine?Friendly:Enemy,expires=Time.unscaledTime+Lifetime});
        // Each call adds one entry, so a single removal keeps the count at or below Capacity.
        if(entries.Count>Capacity) entries.RemoveAt(entries.Count-1);
        EnsureView(); DrawEntries();
    }

    /// <summary>
    /// The local player shows the account username when signed in. Bots get a side letter and a
    /// one-based slot, for example side 0 and slot 2 give "BOT M3". Other seats use their cleaned
    /// title.
    /// </summary>
    string PlayerName(BradazaMobaPracticeR768.Seat seat) {
        if(seat.actor==practice.Match.Player) {
            var account=Bradaza.Account.BradazaAccountRuntimeR33.Instance;
            return account!=null&&account.IsAuthenticated?CleanName(account.Username,"Oyuncu"):"Oyuncu";
        }
        return seat.bot!=null?"BOT "+(seat.side==0?"M":"K")+(seat.slot+1):CleanName(seat.title,"Oyuncu");
    }
    /// <summary>
    /// Drops control characters and angle brackets, stops after 23 kept characters with an ellipsis
    /// appended, then trims; null or blank input returns the fallback.
    /// </summary>
    static string CleanName(string value,string fallback) {
        if(string.IsNullOrWhiteSpace(value)) return fallback;
        var name=new StringBuilder(24); foreach(var c in value) { if(char.IsControl(c)||c=='<'||c=='>') continue; if(name.Length==23){name.Append('…');break;} name.Append(c); }
        return name.Length>0?name.ToString().Trim():fallback;
    }
    void Update() {
        if(Time.unscaledTime>=nextScan){nextScan=Time.unscaledTime+.5f;ResolvePractice();}
        bool expired=false;
        // Walking backwards keeps the remaining indices valid while removing.
        for(int i=entries.Count-1;i>=0;i--) if(entries[i].expires<=Time.unscaledTime){entries.RemoveAt(i);expired=true;}
        if(overlay==null) return;
        if(rows==null || panel==null){overlay.enabled=false;return;}
        if(expired||screenWidth!=Screen.width||screenHeight!=Screen.height) DrawEntries();
        // Re-evaluated every frame, so the feed hides when the match stops being live even if
        // entries remain.
        overlay.enabled=practice!=null&&practice.Live&&entries.Count>0;
    }
    /// <summary>
    /// Builds the overlay once, discarding any leftover child canvas of the same name first. Each
    /// row holds a background, an edge strip, two portraits with letter fallbacks, name labels,
    /// hero labels and an arrow, all with raycasts off.
    /// </summary>
    void EnsureView() {
        if(overlay!=null&&panel!=null&&rows!=null) return;
        var oldBadge=transform.Find("KillFeedCanvasR76224");
        if(oldBadge!=null){oldBadge.gameObject.SetActive(false);Destroy(oldBadge.gameObject);}
        var canvas=new GameObject("KillFeedCanvasR76224",typeof(RectTransform),typeof(Canvas)); canvas.transform.SetParent(transform,false);
        overlay=canvas.GetComponent<Canvas>(); overlay.renderMode=RenderMode.ScreenSpaceOverlay; overlay.sortingOrder=899;
        font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); panel=NewRect("KahramanSkorlari",canvas.transform); rows=new Row[Capacity];
        for(int i=0;i<Capacity;i++) { var row=new Row(); row.root=NewRect("Skor_"+i,panel); row.background=row.root.gameObject.AddComponent<Image>(); row.background.raycastTarget=false;
            row.edge=NewRect("TakimRengi",row.root); row.edge.gameObject.AddComponent<Image>().raycastTarget=false; row.killerPortrait=Portrait("OldurenPortre",row.root); row.victimPortrait=Portrait("OlenPortre",row.root);
            row.killerFallback=Label("OldurenEksikPortre",row.killerPortrait.transform,TextAnchor.MiddleCenter); row.victimFallback=Label("OlenEksikPortre",row.victimPortrait.transform,TextAnchor.MiddleCenter);
            row.killerName=Label("OldurenKullanici",row.root,TextAnchor.MiddleLeft); row.victimName=Label("OlenKullanici",row.root,TextAnchor.MiddleRight);
            row.killerHero=Label("OldurenKahraman",row.root,TextAnchor.MiddleLeft); row.victimHero=Label("OlenKahraman",row.root,TextAnchor.MiddleRight); row.arrow=Label("Oldurdu",row.root,TextAnchor.MiddleCenter); row.arrow.text="→"; rows[i]=row; }
    }
    static RectTransform NewRect(string name,Transform parent) { var rect=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent,false); rect.pivot=rect.anchorMax=rect.anchorMin=new Vector2(0,1); return rect; }
    Image Portrait(string name,Transform parent) { var image=NewRect(name,parent).gameObject.AddComponent<Image>(); image.raycastTarget=false; image.preserveAspect=true; return image; }
    Text Label(string name,Transform parent,TextAnchor anchor) { var label=NewRect(name,parent).gameObject.AddComponent<Text>(); label.font=font; label.alignment=anchor; label.supportRichText=false; label.raycastTarget=false; label.resizeTextForBestFit=true; label.resizeTextMinSize=10; label.resizeTextMaxSize=18; label.horizontalOverflow=HorizontalWrapMode.Wrap; label.verticalOverflow=VerticalWrapMode.Truncate; label.color=new Color(.84f,.88f,.91f); return label; }
    /// <summary>
    /// Worked at 1920x1080: scale 1 and rowScale 1.3 give a width of 356.2, a row height of 41.6, a
    /// gap of 2.6 and a top of 250. That leaves room for twelve rows, so every entry up to Capacity
    /// shows. The panel sits 12 px from the right edge.
    /// </summary>
    void DrawEntries() {
        screenWidth=Screen.width; screenHeight=Screen.height; float scale=Mathf.Sqrt(Mathf.Max(1,screenWidth)/1920f*Mathf.Max(1,screenHeight)/1080f);
        float rowScale=Mathf.Clamp(scale*1.3f,.94f,1.3f),width=Mathf.Min(274f*rowScale,Mathf.Max(1,screenWidth-16)),height=32f*rowScale,gap=2f*rowScale;
        float top=Mathf.Min(Mathf.Max(112f,250f*scale),Mathf.Max(0,screenHeight-height-8f));
        // At least one row shows even when the screen is too short for any.
        int visible=Mathf.Min(entries.Count,Mathf.Max(1,Mathf.FloorToInt((screenHeight*.76f-top)/(height+gap))));
        Place(panel,Mathf.Max(0,screenWidth-width-12f),top,width,visible*(height+gap));
        for(int i=0;i<rows.Length;i++) { var row=rows[i]; bool used=i<visible; row.root.gameObject.SetActive(used); if(!used) continue; var entry=entries[i];
            // At rowScale 1.3 the fixed parts total 106.6, so each name gets at most half of the
            // remaining 249.6, which is 124.8.
            float portrait=26f*rowScale,pad=4f*rowScale,gutter=3f*rowScale,arrow=10f*rowScale,total=pad*2+portrait*2+gutter*4+arrow;
            float safe=Mathf.Max(0,(width-total)*.5f);
            // Label preferred width ignores the RectTransform, so measure before
            // fitting. Long names are shortened to their share of the row instead
            // of overlapping the portraits or arrow.
            float killerWidth=FitName(row.killerName,entry.killerName,Mathf.Max(10,Mathf.RoundToInt(14f*rowScale)),safe);
            float victimWidth=FitName(row.victimName,entry.victimName,Mathf.Max(10,Mathf.RoundToInt(14f*rowScale)),safe);
            // Each row shrinks to its contents and is right-aligned in the panel.
            float local=Mathf.Min(width,total+killerWidth+victimWidth);Place(row.root,width-local,i*(height+gap),local,height);Place(row.edge,0,0,rowScale,height);
            // The background is the killer color at a tenth of its strength (blue at 0.14) and
            // nearly opaque.
            row.edge.GetComponent<Image>().color=entry.killerColor;row.background.color=new Color(entry.killerColor.r*.1f,entry.killerColor.g*.1f,entry.killerColor.b*.14f,.93f);
            float y=(height-portrait)*.5f; float x=pad; Place(row.killerPortrait.rectTransform,x,y,portrait,portrait); x+=portrait+gutter;
            Place(row.killerName.rectTransform,x,y,killerWidth,portrait); x+=killerWidth+gutter; Place(row.arrow.rectTransform,x,y,arrow,portrait); x+=arrow+gutter;
            Place(row.victimName.rectTransform,x,y,victimWidth,portrait); x+=victimWidth+gutter; Place(row.victimPortrait.rectTransform,x,y,portrait,portrait);
            FillPortrait(row.killerPortrait,row.killerFallback,entry.killerPortrait,entry.killerHero,entry.killerColor,portrait);
            FillPortrait(row.victimPortrait,row.victimFallback,entry.victimPortrait,entry.victimHero,entry.victimColor,portrait);
            // The hero labels are built but hidden; hero names appear only as the portrait
            // fallback letter.
            row.killerHero.gameObject.SetActive(false);
            row.victimHero.gameObject.SetActive(false);
            row.killerName.color=entry.killerColor;row.victimName.color=entry.victimColor;row.arrow.color=entry.killerColor;
            row.arrow.resizeTextForBestFit=false;row.arrow.fontSize=Mathf.Max(9,Mathf.RoundToInt(12f*rowScale));row.arrow.horizontalOverflow=HorizontalWrapMode.Overflow;
        }
        overlay.enabled=entries.Count>0;
    }
    /// <summary>
    /// Sets a fixed font size, then cuts characters from the end and adds an ellipsis until the
    /// preferred width plus one fits the limit. If even the bare ellipsis is too wide, the label is
    /// emptied. The returned width never exceeds the limit.
    /// </summary>
    static float FitName(Text label,string value,int size,float limit){
        label.resizeTextForBestFit=false;label.fontSize=size;label.alignment=TextAnchor.MiddleLeft;label.horizontalOverflow=HorizontalWrapMode.Overflow;label.text=value??"";
        var trimmed=label.text;int count=trimmed.Length;
        while(count>0 && label.preferredWidth+1f>limit) label.text=trimmed.Substring(0,--count).TrimEnd()+"…";
        if(label.preferredWidth+1f>limit) label.text="";
        return Mathf.Min(limit,label.preferredWidth+1f);
    }
    /// <summary>
    /// Without a sprite, the frame takes the team color at a quarter of its brightness and shows
    /// the first letter of the hero name, or "?" when the name is empty.
    /// </summary>
    static void FillPortrait(Image image,Text fallback,Sprite sprite,string name,Color color,float size) { image.sprite=sprite;image.color=sprite!=null?Color.white:new Color(color.r*.25f,color.g*.25f,color.b*.25f,1);fallback.gameObject.SetActive(sprite==null);fallback.text=!string.IsNullOrEmpty(name)?name.Substring(0,1).ToUpperInvariant():"?";fallback.color=color;Place(fallback.rectTransform,0,0,size,size); }
    /// <summary>
    /// With top-left pivots and anchors, y is a downward offset from the parent's top edge, hence
    /// the negation.
    /// </summary>
    static void Place(RectTransform rect,float x,float y,float width,float height){ rect.anchoredPosition=new Vector2(x,-y); rect.sizeDelta=new Vector2(width,height); }
    /// <summary>
    /// The static reference clears only if it points to this instance.
    /// </summary>
    void OnDestroy(){ Combatant.DefeatedR32-=Defeated; if(instance==this)instance=null; if(overlay!=null)Destroy(overlay.gameObject); }
}
}
