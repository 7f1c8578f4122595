/*
 * Builds a separate five-slot radial skill panel on its own canvas for the player's current hero,
 * and hides the ability bar found under any PrototypeHud while the panel lives. Start creates the
 * canvas and view, sends each button click to Activate, and hides the old slots. Update rescales
 * for the MOBA or normal layout, hides the panel during hero selection or when no hero is set, and
 * refreshes the portrait, health, tooltips and each slot's icon, lock, cooldown and label.
 * oldSlots and oldBackgrounds record each hidden object's earlier state, and OnDestroy uses them
 * to restore it.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Loot.R36;
using Bradaza.Moba.R76;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Graphic=UnityEngine.UI.Graphic;

namespace Bradaza.Heroes.R31 {
  [DefaultExecutionOrder(160), DisallowMultipleComponent]
  public sealed class BradazaPlayerPanelR31 : MonoBehaviour {
    GameObject ui; Canvas canvas; BradazaRadialPanelViewR31 view;
    Combatant actor; HeroRosterController roster; AbilityController abilities;
    /// <summary>
    /// Holds each hidden object's activeSelf from the first time it was hidden; later rescans skip
    /// known keys, so the saved value is never overwritten with false.
    /// </summary>
    readonly Dictionary<GameObject,bool> oldSlots = new();
    readonly Dictionary<Image,bool> oldBackgrounds = new();
    /// <summary>
    /// identity is the last hero id shown, clickedFrame is the frame of the last cast, and
    /// nextOldScan is the unscaled time of the next rescan.
    /// </summary>
    string identity; int clickedFrame=-1; float nextOldScan;

    void Awake(){ BradazaLegacySkillIconsR318.CaptureFromScene(GetComponent<HeroRosterController>()); }

    void Start(){
      actor=GetComponent<Combatant>(); roster=GetComponent<HeroRosterController>(); abilities=GetComponent<AbilityController>();
      BradazaLegacySkillIconsR318.CaptureFromScene(roster);
      ui=new GameObject("R31 Oyuncu Yetenek Paneli",typeof(RectTransform));
      canvas=BradazaHeroUiR31.Canvas(ui,order:125); BradazaHeroUiR31.ScaleHud(canvas);
      // The panel is anchored at the bottom-right corner (1,0) and offset 235 units left and 185
      // up from it.
      view=new BradazaRadialPanelViewR31(ui.transform,new Vector2(1f,0f),new Vector2(-235f,185f));
      // Tam 5 slot, bilgi kartı, durum göstergesi veya ileri/geri ok yuvası yok.
      view.Root.rectTransform.localScale=Vector3.one*.98f;
      view.Previous.gameObject.SetActive(false); view.Next.gameObject.SetActive(false); view.Stats.gameObject.SetActive(false);
      view.PageLabel.text="";
      // The index is copied into slot so each listener keeps its own value; capturing i would give
      // all five listeners 5.
      for(int i=0;i<5;i++){int slot=i; view.Buttons[i].onClick.AddListener(()=>Activate(slot));}
      RetireOldSlots();
    }

    void RetireOldSlots(){
      foreach(PrototypeHud hud in FindObjectsByType<PrototypeHud>(FindObjectsInactive.Include)){
        var found=new List<Transform>();
        foreach(Transform t in hud.GetComponentsInChildren<Transform>(true)){
          if(t.name=="AbilityBar") Retire(t.gameObject);
          // Matches Ability_1 through Ability_5, and break records a node at most once.
          for(int i=1;i<=5;i++) if(t.name=="Ability_"+i){Retire(t.gameObject);found.Add(t);break;}
        }
        if(found.Count==0)continue;
        // Climbs from the first slot's parent to the nearest ancestor holding every found slot;
        // with Ability_1 under RowA, Ability_4 under RowB and both rows under Bar, common becomes
        // Bar.
        Transform common=found[0].parent;
        while(common!=null && common!=hud.transform && !found.TrueForAll(t=>t.IsChildOf(common)))common=common.parent;
        // The PrototypeHud root itself is never stripped, only a container below it.
        if(common!=null && common!=hud.transform){
          Image bg=common.GetComponent<Image>(); if(bg!=null){if(!oldBackgrounds.ContainsKey(bg))oldBackgrounds.Add(bg,bg.enabled);bg.enabled=false;}
          foreach(Transform t in common) if(t.name=="Border"||t.name=="Inner"||t.name=="Background") Retire(t.gameObject);
        }
      }
    }

    void Retire(GameObject node){if(!oldSlots.ContainsKey(node))oldSlots.Add(node,node.activeSelf);node.SetActive(false);}

    void Activate(int slot){
      // A button click and the pointer poll in Update can both fire in one frame, and this check
      // lets only one cast through. Casting is also ignored while the selection screen is open.
      if(clickedFrame==Time.frameCount || HeroSelectionScreen.ActiveScreen!=null)return;
      clickedFrame=Time.frameCount; abilities.TryCastFromUi(slot);
    }

    void Update(){
      if(view==null)return;
      bool mobaHud=BradazaMobaHudLayoutR7614.Active;
      if(mobaHud)BradazaMobaHudLayoutR7614.ScaleCanvas(canvas);else BradazaHeroUiR31.ScaleHud(canvas);
      view.SetMobaLayoutR7614(mobaHud);
      bool visible=HeroSelectionScreen.ActiveScreen==null && roster.CurrentHero!=null;
      view.Root.gameObject.SetActive(visible); if(!visible)return;
      // Runs again once per second of unscaled time, so slots that appear under the HUD later are
      // hidden as well.
      if(Time.unscaledTime>=nextOldScan){nextOldScan=Time.unscaledTime+1f;RetireOldSlots();}

      HeroDefinition hero=roster.CurrentHero;
      BradazaHeroCardR31 card=BradazaHeroCatalogR31.Instance?.Find(hero.HeroId);
      var runtime=GetComponent<BradazaHeroPlayerR31>();
      // When source balance skills are active on the runtime player and its card has the same id,
      // the runtime card replaces the catalog card.
      if(card!=null && runtime!=null && runtime.SourceBalanceSkillsActiveR76212 && runtime.Card.id==card.id)card=runtime.Card;
      // The portrait is rebuilt only when the hero id changes.
      if(identity!=hero.HeroId){identity=hero.HeroId;view.SetPortrait(BradazaHeroUiR31.Portrait(identity),hero.DisplayName);}
      view.Title.text=hero.DisplayName; view.Level.text=actor.HeroLevel.ToString();
      view.HealthText.text=Mathf.CeilToInt(actor.CurrentHealth)+" / "+Mathf.CeilToInt(actor.MaxHealth);
      view.Health.fillAmount=actor.HealthNormalized; view.Health.color=BradazaStatRulesR11.HealthColor(actor.HealthNormalized);
      // Without a source profile the text shows flat armor, for example "Zırh: 12.5". With one, it
      // shows the projectile and magic damage factors instead.
      string sourceDefense=actor.SourceProfileR76212==null?"   Zırh: "+actor.Armor.ToString("0.#"):"\nKaynak zırh · Alınan hasar: Ok ×"+actor.SourceProfileR76212.Factor(BradazaSourceDamageKindR76212.Projectile).ToString("0.##")+" · Büyü ×"+actor.SourceProfileR76212.Factor(BradazaSourceDamageKindR76212.Magic).ToString("0.##");
      view.PortraitTip.Content=hero.DisplayName+" · Seviye "+actor.HeroLevel+"\nATK: "+actor.AttackDamage.ToString("0.#")+sourceDefense+"\nHız: "+actor.MoveSpeed.ToString("0.#")+"   Menzil: "+actor.AttackRange.ToString("0.#")+" m\n"+(actor.IsHiddenR29?"Gizlenme etkin":"C: karakter istatistikleri");
      if(mobaHud)view.PortraitTip.Content+="\nI: çanta · K: ekipman · L: kutular\nH: normal / saldırı / savunma modu";

      bool sourceSealed=BradazaAbilitySealR76220.IsActive(actor);
      for(int i=0;i<5;i++){
        // Slots past the end of the Abilities array, or any slot when the array is null, are
        // hidden.
        AbilityDefinition ability=abilities.Abilities!=null && i<abilities.Abilities.Length?abilities.Abilities[i]:null;
        view.SetVisible(i,ability!=null); if(ability==null)continue;
        Sprite icon=BradazaLegacySkillIconsR318.Resolve(identity,i,ability.Icon);
        HeroSkillR31 data=BradazaWizardHeroDataR3111.Presentation(card,i);
        // For card K09 a null presentation icon still replaces the resolved icon, which makes the
        // label fall back to the slot number.
        if(data!=null && (data.icon!=null || card.id=="K09"))icon=data.icon;
        // In the normal layout, slot 0 with an equipped loot skill uses the ability's own icon and
        // text.
        if(!mobaHud && i==0){var learned=abilities.GetComponent<IBradazaLootSkillR39>();if(learned!=null && learned.IsEquipped){data=null;icon=ability.Icon;}}
        view.Icons[i].sprite=icon; view.Icons[i].color=icon!=null?Color.white:new Color(.18f,.26f,.32f);
        bool passive=abilities.IsPassiveAbility(i); int requiredLevel=BradazaMatchAbilityProgressionR77.RequiredLevel(actor,ability,i);
        bool unlocked=actor.HeroLevel>=requiredLevel; float cooldown=abilities.GetRemainingCooldown(i);
        // The seal blocks only active skills; passives stay castable.
        bool castable=!sourceSealed || passive; view.SetSkillState(i,passive,unlocked,castable,cooldown,ability.Cooldown);
        view.SetDragonMotionR382(i,card!=null && card.id=="DRAGON_LORD",passive,unlocked && actor.IsAlive && cooldown<=.05f);
        // Label priority is: locked shows the level, passive shows nothing, sealed, remaining
        // cooldown rounded up (2.3 shows "3"), no icon shows the slot number, and otherwise empty.
        view.Labels[i].text=!unlocked?"SV "+requiredLevel:passive?"":sourceSealed?"MÜHÜR":cooldown>.05f?Mathf.CeilToInt(cooldown).ToString():icon==null?(i+1).ToString():"";
        string info=data!=null?data.description:ability.Description; bool learnedFlame=!mobaHud && i==0 && abilities.GetComponent<IBradazaLootSkillR39>()?.IsEquipped==true; float shownRange=0f;
        if(mobaHud && !passive && !learnedFlame && BradazaHeroCombatTuningR7616.Active(actor)){
          var player=GetComponent<BradazaHeroPlayerR31>(); shownRange=player!=null&&player.ActiveR31?player.CastRangeR7616(i):abilities.CastRangeR7616(i);
          if(abilities.IsFireMage && i==2)info="Seçilen zeminde "+ability.EffectRadius.ToString("0.#")+" m yarıçaplı alev girdabı. 5 darbe ve yanma uygular.";
        }
        if(card!=null && card.id=="DRAGON_LORD"){
          // A skill factor of 1.5 is shown as "%150".
          if(i==1)info="Menzil içinde seçtiğin alana 3 alev darbesi; alandaki her düşmana toplam %"+(card.skills[i].factor*100f).ToString("0")+" ATK hasarı.";
          if(i==4)info="Ateş Uçuşu: çarpma alanındaki her düşmana aynı %"+(card.skills[i].factor*100f).ToString("0")+" ATK hasarı.";
        }
        view.Tips[i].Content=(data!=null?data.title:ability.DisplayName)+"\n"+info+"\n"+(!unlocked?"Açılma seviyesi: "+requiredLevel:passive?"Pasif · Sürekli etkin":"Bekleme: "+ability.Cooldown.ToString("0.#")+" sn · Tuş "+(i+1));
        if(sourceSealed && !passive)view.Tips[i].Content+="\nYetenek Mührü: "+BradazaAbilitySealR76220.RemainingOn(actor).ToString("0.0")+" sn kilitli";
        if(shownRange>0f)view.Tips[i].Content+="\nMenzil: "+shownRange.ToString("0.#")+" m";
        // Polled every frame while the pointer is held over an unlocked active icon. Repeat casts
        // are left to Activate and the ability cooldown.
        if(unlocked && !passive && BradazaPointerUtility.PrimaryPressed && RectTransformUtility.RectangleContainsScreenPoint(view.Icons[i].rectTransform,BradazaPointerUtility.PrimaryPosition)){
          if(!mobaHud || BradazaMobaHudLayoutR7614.SkillPointerIsUncovered(view.Icons[i],BradazaPointerUtility.PrimaryPosition))Activate(i);
        }
      }
    }

    void OnDestroy(){
      if(ui!=null)Destroy(ui);
      // Restores every hidden legacy node and background that still exists to the state it had
      // before the first hide.
      foreach(var pair in oldSlots)if(pair.Key!=null)pair.Key.SetActive(pair.Value);
      foreach(var pair in oldBackgrounds)if(pair.Key!=null)pair.Key.enabled=pair.Value;
    }
  }
}
