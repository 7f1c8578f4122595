/*
 * Builds a screen-space uGUI overlay at runtime for a local 4v4 practice match, with a top bar, a
 * recall button, jungle status and receipt boxes, a lobby panel and a scoreboard. Initialize must
 * be called with the practice owner first, because Update and Refresh return early while the owner
 * or canvas is null. Update polls Tab to toggle the scoreboard and calls Refresh every 0.2 s.
 * Refresh reads everything from the practice object, its match, jungle and economy each time
 * rather than caching it. OnGUI separately draws immediate-mode health bars and names over living
 * bots and summons, and stacks the bot labels so they don't overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Player;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// One HUD per GameObject; all of its widgets hang under the single canvas made in Initialize.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaPracticeHudR768 : MonoBehaviour
    {
        /// <summary>
        /// Source of every displayed value; set once by Initialize.
        /// </summary>
        private BradazaMobaPracticeR768 practice;
        private GameObject canvasRoot;
        private GameObject lobby;
        private GameObject scores;
        private Font font;
        private Text top;
        /// <summary>
        /// The eight-slot arrays are indexed by seat: indices 0–3 fill the left (blue) column and
        /// 4–7 the right (red) column.
        /// </summary>
        private readonly Button[] lanes = new Button[3];
        private readonly Button[] difficulties = new Button[3];
        private readonly Text[] lobbyRows = new Text[8];
        private readonly Image[] lobbyPortraits = new Image[8];
        /// <summary>
        /// Buffer refilled by FillLobbyPreviewR7617 on each Refresh while the lobby is open; null
        /// entries are skipped.
        /// </summary>
        private readonly BradazaMobaPracticeR768.Seat[] lobbyPreview = new BradazaMobaPracticeR768.Seat[8];
        private Text lobbyStatus, lobbyDetail, scoreTitle, scoreInfo, deadText, recallText, jungleStatus, receiptText;
        private readonly Text[] rowText = new Text[8];
        private readonly Image[] portraits = new Image[8];
        private readonly Image[] rowBackgrounds = new Image[8];
        private Button begin, again, recall, topButton;
        /// <summary>
        /// Next unscaled time at which Update may call Refresh again.
        /// </summary>
        private float nextDraw;
        private GameObject receiptBox;
        private GUIStyle nameStyle;
        /// <summary>
        /// Screen rects already used by bot labels in the current repaint; cleared at the start of
        /// each OnGUI pass.
        /// </summary>
        private readonly List<Rect> overheadRectsR7630=new List<Rect>(8);
        /// <summary>
        /// True while either modal panel is showing; OnGUI uses it to hide the overhead labels.
        /// </summary>
        public bool PanelsOpenR7617=>(lobby!=null&&lobby.activeSelf)||(scores!=null&&scores.activeSelf);

        /// <summary>
        /// Each call creates a new canvas object under this transform and rebinds every widget
        /// field to it.
        /// </summary>
        public void Initialize(BradazaMobaPracticeR768 owner)
        {
            practice = owner;
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            canvasRoot = new GameObject("R768_4v4_Antrenman", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasRoot.transform.SetParent(transform, false);
            Canvas canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 320;
            CanvasScaler scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920,1080);
            // A 0.5 match weights width and height scaling equally against the 1920×1080
            // reference.
            scaler.matchWidthOrHeight = .5f;

            RectTransform mac = Panel(canvasRoot.transform, "Mac", new Vector2(.5f,1),new Vector2(0,-12),new Vector2(660,46));
            top = Label(mac, "4v4 ANTRENMAN", new Vector2(-65,0), new Vector2(510,42), 21);
            // Before bots are ready and while the match is unfinished, this opens the lobby;
            // otherwise it toggles the scoreboard.
            topButton = ButtonAt(mac, "Hazırlık", new Vector2(260,0), new Vector2(130,34), () => { if(!practice.BotsReady&&!practice.Finished){lobby.SetActive(true); scores.SetActive(false);} else ShowScores(!scores.activeSelf); });
            RectTransform recallPanel=Rect(canvasRoot.transform,"Donus",new Vector2(.5f,1),new Vector2(0,-65),new Vector2(180,36));
            recall = ButtonAt(recallPanel,"Üsse dön · R",Vector2.zero,new Vector2(180,34),()=>practice.Recall());recallText=recall.GetComponentInChildren<Text>();
            // Raycasts are switched off on this info panel so it never swallows clicks meant for
            // the world.
            RectTransform jungle=Panel(canvasRoot.transform,"Lugorid_ve_Mac_Altini",new Vector2(1,1),new Vector2(-18,-146),new Vector2(356,94));jungle.GetComponent<Image>().raycastTarget=false;
            jungleStatus=Label(jungle,"",Vector2.zero,new Vector2(330,86),19);jungleStatus.alignment=TextAnchor.MiddleLeft;
            RectTransform receipt=Panel(canvasRoot.transform,"Lugorid_Sonuc",new Vector2(.5f,1),new Vector2(0,-117),new Vector2(960,78));
            Image receiptImage=receipt.GetComponent<Image>();receiptImage.raycastTarget=false;
            receiptImage.color=new Color(.055f,.08f,.1f,.94f);receiptBox=receipt.gameObject;
            receiptText=Label(receipt,"",Vector2.zero,new Vector2(930,72),20);receiptText.raycastTarget=false;receiptText.resizeTextForBestFit=true;receiptText.resizeTextMinSize=15;receiptText.resizeTextMaxSize=20;
            // Hidden until Refresh finds a fresh jungle receipt.
            receiptBox.SetActive(false);
            // Anchored at 22% of screen height and offset 55 units upward, so it stays near the
            // lower middle at any resolution.
            deadText = Label(canvasRoot.transform, "", new Vector2(0,55), new Vector2(700,40), 23); deadText.rectTransform.anchorMin=deadText.rectTransform.anchorMax=new Vector2(.5f,.22f);

            RectTransform l = Panel(canvasRoot.transform, "Hazirlik", new Vector2(.5f,.5f), Vector2.zero, new Vector2(1060,680)); lobby=l.gameObject;
            Label(l, "4v4 LOBİ", new Vector2(0,297), new Vector2(710,40), 28);
            Label(l, "YEREL ANTRENMAN · 1 oyuncu + 7 bot", new Vector2(0,256), new Vector2(970,30), 20);
            Label(l, "MAVİ TAKIM", new Vector2(-256,216), new Vector2(450,26), 20).color=Blue; Label(l, "KIRMIZI TAKIM", new Vector2(256,216), new Vector2(450,26), 20).color=Red;
            // Row position: x is −256 for i<4 and 256 otherwise, and y is 175 − (i%4)·59, so i=5
            // lands at (256, 116).
            for(int i=0;i<8;i++){RectTransform row=Panel(l,"LobiYuvası"+i,new Vector2(.5f,.5f),new Vector2(i<4?-256:256,175-i%4*59),new Vector2(494,52));row.GetComponent<Image>().color=i<4?new Color(.06f,.2f,.26f):new Color(.24f,.1f,.1f);RectTransform portraitFrame=Rect(row,"Portre",new Vector2(.5f,.5f),new Vector2(-215,0),new Vector2(44,44));lobbyPortraits[i]=portraitFrame.gameObject.AddComponent<Image>();lobbyPortraits[i].preserveAspect=true;lobbyPortraits[i].raycastTarget=false; lobbyRows[i]=Label(row,"",new Vector2(28,0),new Vector2(415,46),19);lobbyRows[i].alignment=TextAnchor.MiddleLeft;}
            // choice copies i so each lambda captures its own index rather than the final loop
            // value. Picks are ignored while Preparing, but Refresh still runs to restore the
            // highlight.
            for(int i=0;i<3;i++){int choice=i; lanes[i]=ButtonAt(l,LaneNames[i],new Vector2((i-1)*300,-72),new Vector2(280,40),()=>{if(!practice.Preparing)practice.PlayerLane=choice;Refresh();}); difficulties[i]=ButtonAt(l,DifficultyNames[i],new Vector2((i-1)*300,-119),new Vector2(280,36),()=>{if(!practice.Preparing)practice.Difficulty=(BradazaMobaDifficultyR768)choice;Refresh();});}
            lobbyStatus=Label(l,"",new Vector2(0,-166),new Vector2(970,34),19); lobbyDetail=Label(l,"",new Vector2(0,-221),new Vector2(970,74),17);lobbyDetail.alignment=TextAnchor.UpperLeft;
            begin=ButtonAt(l,"BOTLARLA ANTRENMAN",new Vector2(-165,-296),new Vector2(330,45),()=>practice.Begin()); Label(l,"Çevrimiçi eşleştirme bağlantısı kurulmadı.",new Vector2(249,-296),new Vector2(450,45),17).color=new Color(.66f,.72f,.76f);
            ButtonAt(l,"Kapat",new Vector2(463,301),new Vector2(95,30),()=>lobby.SetActive(false));

            RectTransform s = Panel(canvasRoot.transform, "Skorlar", new Vector2(.5f,.5f), Vector2.zero, new Vector2(1000,590)); scores=s.gameObject;
            scoreTitle=Label(s,"SKOR TABLOSU",new Vector2(0,251),new Vector2(850,40),27);
            ButtonAt(s,"Kapat · Tab",new Vector2(408,255),new Vector2(165,32),()=>ShowScores(false));
            Label(s,"KAHRAMAN / KORİDOR",new Vector2(-260,204),new Vector2(315,28),17).alignment=TextAnchor.MiddleLeft;
            // These three arrays are parallel, one entry per column, and SetValue's column index
            // refers to the same order.
            string[] cols=ScoreColumnsR76207; float[] colX=ScoreX_R76207; float[] width=ScoreWidthR76207;
            for(int i=0;i<cols.Length;i++)Label(s,cols[i],new Vector2(colX[i],204),new Vector2(width[i],28),16);
            for(int i=0;i<8;i++)
            {
                // Red rows get an extra 12-unit gap below the blue block. For example, i=3 sits at
                // y=33, while i=4 sits at 162−172−12 = −22.
                RectTransform row=Panel(s,"Kahraman"+i,new Vector2(.5f,.5f),new Vector2(0,162-i*43-(i>=4?12:0)),new Vector2(950,39));
                rowBackgrounds[i]=row.GetComponent<Image>();rowBackgrounds[i].raycastTarget=false;
                RectTransform portraitFrame=Rect(row,"Portre",new Vector2(.5f,.5f),new Vector2(-449,0),new Vector2(34,34));
                portraits[i]=portraitFrame.gameObject.AddComponent<Image>();portraits[i].preserveAspect=true;portraits[i].raycastTarget=false;
                rowText[i]=Label(row,"—",new Vector2(20,0),new Vector2(880,36),18);rowText[i].alignment=TextAnchor.MiddleLeft;
                // Each cell is named "Value"+c so SetValue can look it up by name on the row
                // panel.
                for(int c=0;c<cols.Length;c++){Text value=Label(row,"",new Vector2(colX[c],0),new Vector2(width[c],35),18);value.name="Value"+c;}
                // The name label is first built wide and is then narrowed to 315 and moved to
                // x=−260, so it sits under the hero header, left of the value columns.
                rowText[i].fontSize=16;rowText[i].rectTransform.sizeDelta=new Vector2(315,36);rowText[i].rectTransform.anchoredPosition=new Vector2(-260,0);
            }
            scoreInfo=Label(s,"",new Vector2(0,-222),new Vector2(945,50),17);
            again=ButtonAt(s,"YENİDEN BAŞLAT",new Vector2(0,-267),new Vector2(260,40),()=>Bradaza.Moba.R76.BradazaMobaTravelR76.RestartPracticeR768());
            // The scoreboard starts hidden. The first Refresh then decides whether the lobby
            // should be shown.
            scores.SetActive(false);
            Refresh();
        }

        /// <summary>
        /// Update works on unscaled time, so polling continues while timeScale is 0.
        /// </summary>
        private void Update()
        {
            if(practice==null||canvasRoot==null)return;
            Keyboard keyboard=Keyboard.current;
            // Tab is ignored while match UI blocks gameplay, input is suppressed, a text field has
            // focus, or hero selection is open.
            if(keyboard!=null&&keyboard.tabKey.wasPressedThisFrame&&!BradazaMatchUiR7617.BlocksGameplay&&!BradazaPointerUtility.InputSuppressed&&!TextEntryFocused()&&HeroSelectionScreen.ActiveScreen==null)ShowScores(!scores.activeSelf);
            // Refreshes are throttled to five per second; direct calls from buttons and ShowScores
            // bypass this throttle.
            if(Time.unscaledTime>=nextDraw){nextDraw=Time.unscaledTime+.2f;Refresh();}
        }
        /// <summary>
        /// Opening the scoreboard always hides the lobby. The click suppression stops the same
        /// press from reaching gameplay. Nothing happens before Initialize has built the panels.
        /// </summary>
        public void ShowScores(bool show)
        {
            if(scores!=null){scores.SetActive(show);if(show)lobby.SetActive(false);BradazaPointerUtility.SuppressClicks();Refresh();}
        }
        /// <summary>
        /// Refresh updates the bar, jungle and lobby widgets first, then returns early when the
        /// scoreboard is hidden, so the per-seat score rows are only rebuilt while visible.
        /// </summary>
        private void Refresh()
        {
            if(practice==null||practice.Match==null||canvasRoot==null) return;
            BradazaMobaMatchR765 match=practice.Match;
            BradazaMobaJungleR7611 jungle=practice.Jungle;
            BradazaMobaPracticeR768.Seat player=practice.Find(match.Player);
            // Time left on the player's side buff, or 0 when there is no jungle or the player has
            // no seat.
            float buff=jungle!=null&&player!=null?jungle.BuffRemaining(player.side):0;
            int percent=Mathf.RoundToInt(3f);
            jungleStatus.text=(jungle!=null?jungle.HudStatus:"Lugorid hazırlanıyor")+"\n"
                +(buff>0?"Alev Mührü · %"+percent+" hasar · "+BradazaMobaPracticeRulesR768.Clock(buff):"Hedef: "+300+" altın + "+180+" XP / kişi\nAlev Mührü: %"+percent+" hasar · "+Mathf.RoundToInt(90f)+" sn");
            // The receipt shows only while its text is non-empty and unscaled time is before
            // ReceiptUntilR76213. Side 0 is tinted blue, side 1 red, and anything else white.
            bool receiptVisible=jungle!=null&&!string.IsNullOrEmpty(jungle.LastReceiptR76213)&&Time.unscaledTime<jungle.ReceiptUntilR76213;
            receiptBox.SetActive(receiptVisible);
            if(receiptVisible){receiptText.text=jungle.LastReceiptR76213;receiptText.color=jungle.ReceiptSideR76213==0?Blue:jungle.ReceiptSideR76213==1?Red:Color.white;}
            topButton.GetComponentInChildren<Text>().text=!practice.BotsReady&&!practice.Finished?"Hazırlık":"Skor · Tab";
            // Kills, clock and tower counts appear once the match is live or finished; before that
            // the bar shows a preparation message.
            top.text=practice.Live||practice.Finished?"MAVİ "+practice.Kills(0)+"  —  "+practice.Kills(1)+" KIRMIZI  ·  "+BradazaMobaPracticeRulesR768.Clock(match.Elapsed)+"  ·  Kule "+practice.Towers(0)+":"+practice.Towers(1):practice.Preparing?"4v4 hazırlanıyor…":"4v4 · Hazırlık / yerel deneme";
            // The recall countdown rounds up, so 2.1 s remaining shows as 3.
            recall.gameObject.SetActive(practice.Live);recall.interactable=match.Player!=null&&match.Player.IsAlive;recallText.text=practice.RecallRemaining>0?"Dönüş "+Mathf.CeilToInt(practice.RecallRemaining)+" sn · İptal":"Üsse dön · R";
            // The respawn countdown compares against scaled Time.time and is clamped at 0.
            deadText.text=match.Player!=null&&!match.Player.IsAlive?("Yeniden doğma: "+Mathf.CeilToInt(Mathf.Max(0,practice.PlayerRespawnAt-Time.time))+" sn"):"";
            // Once bots are ready or the match is over, the lobby is forced shut. Otherwise it is
            // forced open while preparing or when a problem is reported, unless the scoreboard is
            // showing.
            if(practice.BotsReady||practice.Finished)lobby.SetActive(false);
            else if(!scores.activeSelf&&(practice.Preparing||!string.IsNullOrEmpty(practice.Problem)))lobby.SetActive(true);
            if(lobby.activeSelf)
            {
                practice.FillLobbyPreviewR7617(lobbyPreview);
                for(int i=0;i<8;i++)
                {
                    BradazaMobaPracticeR768.Seat seat=lobbyPreview[i];
                    if(seat==null)continue;
                    lobbyPortraits[i].sprite=seat.portrait;
                    lobbyPortraits[i].enabled=seat.portrait!=null;
                    // The suffix depends on whether the seat has an actor. seat.lane must be 0–2
                    // to index LaneNames.
                    lobbyRows[i].text=seat.title+(seat.actor!=null?" · SEN":" · BOT")+"\n"+LaneNames[seat.lane];
                }
            }
            lobbyStatus.text=practice.Status;
            // Navigation progress 0.456 is shown as 46.
            if(practice.Preparing&&practice.Navigation!=null&&!practice.Navigation.Ready)lobbyStatus.text+=" · %"+Mathf.RoundToInt(practice.Navigation.Progress*100);
            // The normal detail text is replaced by the reported problem, truncated to 310
            // characters.
            lobbyDetail.text=string.IsNullOrEmpty(practice.Problem)?"Hazır kahraman havuzu: "+practice.AvailableHeroes+" · Üst 1 / orta 1 / alt 2\n"+practice.RosterSummaryR76208+"\nSeviye 1 · 400 altın · P: üs mağazası · Tab: skor.":Short(practice.Problem,310)+"\nAyrıntı: Console / R76.8 hazırlık raporu.";
            // Begin is available only when idle, with bots not yet ready and the player alive.
            begin.interactable=!practice.Preparing && !practice.BotsReady && match.Player!=null && match.Player.IsAlive;
            begin.GetComponentInChildren<Text>(true).text=practice.Preparing?"HAZIRLANIYOR…":match.Running?"BOTLARI YENİDEN DENE":"BOTLARLA ANTRENMAN";
            // Lane and difficulty buttons lock once preparation starts. The selected entry is
            // shown with the brighter fill.
            for(int i=0;i<3;i++){lanes[i].interactable=difficulties[i].interactable=!practice.Preparing&&!practice.BotsReady;lanes[i].targetGraphic.color=practice.PlayerLane==i?new Color(.1f,.43f,.52f):new Color(.13f,.2f,.24f);difficulties[i].targetGraphic.color=(int)practice.Difficulty==i?new Color(.1f,.43f,.52f):new Color(.13f,.2f,.24f);}
            if(!scores.activeSelf) return;
            scoreTitle.text=practice.Finished?practice.Status+" · "+BradazaMobaPracticeRulesR768.Clock(match.Elapsed):"4v4 SKOR TABLOSU";
            for(int i=0;i<8;i++)
            {
                // Rows beyond Seats.Count hide their whole row panel, which is the name label's
                // parent.
                bool active=i<practice.Seats.Count;rowText[i].transform.parent.gameObject.SetActive(active);if(!active)continue;
                BradazaMobaPracticeR768.Seat seat=practice.Seats[i];
                portraits[i].sprite=seat.portrait;portraits[i].enabled=seat.portrait!=null;
                rowBackgrounds[i].color=seat.side==0?new Color(.06f,.2f,.26f,.95f):new Color(.27f,.11f,.1f,.95f);
                string dead=seat.actor!=null&&!seat.actor.IsAlive?" · Ölü":"";
                string you=seat.bot==null?" (Sen)":"";
                rowText[i].text=Short(seat.title,19)+" · Sv "+(seat.actor!=null?seat.actor.HeroLevel.ToString():"—")+you+" · "+LaneNames[seat.lane]+dead;
                rowText[i].color=seat.side==0?Blue:Red;
                // "N0" rounds to whole numbers and groups thousands using the current culture.
                SetValue(i,0,seat.kills.ToString());SetValue(i,1,seat.assists.ToString());SetValue(i,2,seat.deaths.ToString());SetValue(i,3,seat.minions.ToString());SetValue(i,4,Mathf.RoundToInt(seat.damage).ToString("N0"));SetValue(i,5,Mathf.RoundToInt(seat.healing).ToString("N0"));
                // Economy entries are indexed side·4 + slot, so side 1, slot 2 reads entry 6. Gold
                // shows 0 when the economy or the entry is missing.
                int gold=practice.Economy!=null&&practice.Economy.Rules.Get(seat.side*4+seat.slot)!=null?practice.Economy.Rules.Get(seat.side*4+seat.slot).Gold:0;SetValue(i,6,gold.ToString());
            }
            scoreInfo.text=!string.IsNullOrEmpty(practice.Problem)?Short(practice.Problem,180):"Yerel antrenman · Maç altını yeni maçta sıfırlanır; kalıcı hesap altını, XP ve ganimet verilmez.\n"+(practice.Finished?"Yeni maçta kuleler ve takımlar sıfırlanır.":"KILL / ASİST / ÖLÜM · Son 10 saniyede hasar veren takım arkadaşı asist alır.");
            again.interactable=!practice.Preparing && match.Player!=null&&match.Player.IsAlive;
        }
        /// <summary>
        /// Finds the named cell under the row panel; an unknown column is silently skipped.
        /// </summary>
        private void SetValue(int row,int column,string value){Transform item=rowText[row].transform.parent.Find("Value"+column);if(item!=null)item.GetComponent<Text>().text=value;}
        /// <summary>
        /// OnGUI draws only on Repaint events and only during a live match. It stops when a panel,
        /// hero selection or blocking match UI is up.
        /// </summary>
        private void OnGUI()
        {
            if(practice==null||!practice.Live||Event.current.type!=EventType.Repaint||Camera.main==null||HeroSelectionScreen.ActiveScreen!=null||PanelsOpenR7617||BradazaMatchUiR7617.BlocksGameplay)return;
            // The style is created lazily because GUI.skin is only usable inside OnGUI.
            if(nameStyle==null)nameStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=12,fontStyle=FontStyle.Bold};
            Color old=GUI.color;
            overheadRectsR7630.Clear();
            foreach(BradazaMobaHeroBotR768 bot in practice.Bots)
            {
                if(bot==null||bot.Actor==null||!bot.Actor.IsAlive||!BradazaVisionRulesR762.CanRenderActor(bot.Actor))continue;
                Vector3 screen=Camera.main.WorldToScreenPoint(bot.OverheadAnchorR7630);
                // A non-positive z means the anchor is behind the camera.
                if(screen.z<=0)continue;
                if(!BradazaMatchUiR7617.CanDrawWorldLabel(screen))continue;
                // Screen points have their origin at the bottom-left while GUI rects start at the
                // top-left, so y is flipped.
                float x=screen.x,y=Screen.height-screen.y;
                Rect bar=new Rect(x-92,y-25,184,35);
                // An overlapping label is pushed up 30 px, up to seven times. If it still overlaps
                // after that, it is drawn at the last position. For example, two bots at the same
                // spot put the second label 30 px higher.
                for(int retry=0;retry<7;retry++)
                {
                    bool occupied=false;
                    foreach(Rect taken in overheadRectsR7630){if(bar.Overlaps(taken)){occupied=true;break;}}
                    if(!occupied)break;
                    y-=30;bar.y-=30;
                }
                overheadRectsR7630.Add(bar);
                // The dark 72×8 track is drawn first. The fill is inset by 2 px and scaled to
                // 68·health, so half health gives a width of 34.
                GUI.color=new Color(.02f,.03f,.04f,.94f);GUI.DrawTexture(new Rect(x-36,y,72,8),Texture2D.whiteTexture);
                GUI.color=bot.Side==0?Blue:Red;GUI.DrawTexture(new Rect(x-34,y+2,68*bot.Actor.HealthNormalized,4),Texture2D.whiteTexture);
                // The name takes the team colour via the style. GUI.color is then reset to white
                // so the text is not tinted twice.
                nameStyle.normal.textColor=GUI.color;GUI.color=Color.white;GUI.Label(new Rect(x-90,y-23,180,20),Short(bot.Card.title,22),nameStyle);
            }
            // Only living combatants carrying BradazaHeroSummonR31 get a small 36×5 bar, 0.45
            // units above their aim point, without overlap stacking.
            foreach(Combatant summon in practice.Match.CandidatesR768)
            {
                if(summon==null||!summon.IsAlive||summon.GetComponent<BradazaHeroSummonR31>()==null||!BradazaVisionRulesR762.CanRenderActor(summon))continue;
                Vector3 screen=Camera.main.WorldToScreenPoint(summon.AimPoint+Vector3.up*.45f);
                if(screen.z<=0||!BradazaMatchUiR7617.CanDrawWorldLabel(screen))continue;
                Rect bar=new Rect(screen.x-18,Screen.height-screen.y,36,5);
                GUI.color=new Color(.02f,.03f,.04f,.92f);GUI.DrawTexture(bar,Texture2D.whiteTexture);
                // The bar is blue when the summon's team equals the match's team 0, and red
                // otherwise.
                bar.width*=summon.HealthNormalized;GUI.color=summon.CharacterTeamR29==practice.Match.Team(0)?Blue:Red;GUI.DrawTexture(bar,Texture2D.whiteTexture);
            }
            // Restores the caller's GUI colour so later OnGUI drawing is not tinted.
            GUI.color=old;
        }
        /// <summary>
        /// The TMP component is looked up by type name, so this class needs no compile-time
        /// TextMeshPro reference.
        /// </summary>
        public static bool TextEntryFocused()
        {
            EventSystem currentEventSystem=EventSystem.current;GameObject selected=currentEventSystem!=null?currentEventSystem.currentSelectedGameObject:null;
            return selected!=null&&(selected.GetComponent<InputField>()!=null||selected.GetComponent("TMP_InputField")!=null);
        }
        /// <summary>
        /// Deactivates and destroys the canvas, then disables this component so Update and OnGUI
        /// stop running.
        /// </summary>
        public void Close(){if(canvasRoot!=null){canvasRoot.SetActive(false);Destroy(canvasRoot);}enabled=false;}
        /// <summary>
        /// Keeps max−1 characters plus an ellipsis, so a 25-character title with max 22 becomes 21
        /// characters and "…". Null or empty input gives an empty string; max must be at least 1.
        /// </summary>
        private static string Short(string text,int max){return string.IsNullOrEmpty(text)?"":(text.Length<=max?text:text.Substring(0,max-1)+"…");}
        /// <summary>
        /// Panel is a Rect with a near-opaque dark Image, which by default also catches raycasts.
        /// </summary>
        private RectTransform Panel(Transform parent,string name,Vector2 anchor,Vector2 point,Vector2 size){RectTransform panel=Rect(parent,name,anchor,point,size);panel.gameObject.AddComponent<Image>().color=new Color(.025f,.045f,.065f,.97f);return panel;}
        /// <summary>
        /// Anchors and pivot share one point, so anchoredPosition is a plain offset from that point
        /// of the parent.
        /// </summary>
        private static RectTransform Rect(Transform parent,string name,Vector2 anchor,Vector2 point,Vector2 size)
        {
            RectTransform rect=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent,false);rect.anchorMin=rect.anchorMax=rect.pivot=anchor;rect.anchoredPosition=point;rect.sizeDelta=size;return rect;
        }
        /// <summary>
        /// Text never catches raycasts. It wraps horizontally and truncates vertically, so long
        /// text is clipped at the rect's bottom.
        /// </summary>
        private Text Label(Transform parent,string value,Vector2 point,Vector2 size,int textSize)
        {
            Text text=Rect(parent,"Text",new Vector2(.5f,.5f),point,size).gameObject.AddComponent<Text>();
            text.font=font;text.text=value;text.fontSize=textSize;text.color=new Color(.91f,.94f,.96f);text.alignment=TextAnchor.MiddleCenter;text.raycastTarget=false;text.horizontalOverflow=HorizontalWrapMode.Wrap;text.verticalOverflow=VerticalWrapMode.Truncate;
            return text;
        }
        /// <summary>
        /// The button's label is inset 8×2 inside its rect.
        /// </summary>
        private Button ButtonAt(Transform parent,string title,Vector2 point,Vector2 size,UnityAction action)
        {
            RectTransform rect=Rect(parent,"Button_"+title,new Vector2(.5f,.5f),point,size);
            Image image=rect.gameObject.AddComponent<Image>();image.color=new Color(.13f,.3f,.36f);
            Button button=rect.gameObject.AddComponent<Button>();button.targetGraphic=image;
            // Clicks are suppressed before the action runs, so the same press cannot also act on
            // the game world.
            button.onClick.AddListener(()=>{BradazaPointerUtility.SuppressClicks();action();});
            Label(rect,title,Vector2.zero,size-new Vector2(8,2),18);return button;
        }
        private static readonly Color Blue=new Color(.22f,.78f,.95f);private static readonly Color Red=new Color(1,.40f,.31f);
        private static readonly string[] LaneNames={"Üst koridor","Orta koridor","Alt koridor"};
        private static readonly string[] DifficultyNames={"Kolay","Normal","Zor"};
        private static readonly string[] ScoreColumnsR76207={"KILL","ASİST","ÖLÜM","MİNYON","HASAR","ŞİFA","MAÇ ALTINI"};
        /// <summary>
        /// Column centres, in the same order as ScoreColumnsR76207.
        /// </summary>
        private static readonly float[] ScoreX_R76207={-64,-5,54,130,224,320,420};
        private static readonly float[] ScoreWidthR76207={56,56,56,86,96,88,100};
    }
}
