/*
 * Checks every frame whether this object is a living K51, either as the player hero's card or as
 * an NPC. When it is, the component binds the visual root's model child, turns off root motion on
 * its Animator and clears any active air-body state. NPC copies get a one-time tuning of skill
 * K51_1 and their stats. The binding is dropped when the character dies, stops matching, is
 * disabled or changes its visual root.
 */
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using UnityEngine;
namespace Bradaza.Characters.R27 {
[DefaultExecutionOrder(990), DisallowMultipleComponent]
public sealed class BradazaCursedKingBodyR415 : MonoBehaviour {
    Combatant actor; BradazaHeroPlayerR31 hero; BradazaCharacterNpcR27 npc; BradazaAirBodyR37 air;
    Transform visual, model; bool bound, npcTuned;
    void Awake(){ actor=GetComponent<Combatant>(); hero=GetComponent<BradazaHeroPlayerR31>(); npc=GetComponent<BradazaCharacterNpcR27>(); }
    void LateUpdate() {
        bool king=actor!=null&&actor.IsAlive&&((hero!=null&&hero.Card!=null&&hero.Card.id=="K51")||(npc!=null&&npc.CharacterId=="K51"));
        if(!king){ if(bound) Restore(); return; }
        if(npc!=null&&!npcTuned) TuneNpc();
        Transform root=actor.VisualRoot!=null?actor.VisualRoot.transform:null;
        if(bound&&(visual!=root||model==null)) Restore();
        if(!bound&&root!=null) Bind(root);
        if(air!=null&&air.ActiveR37) air.ClearR37();
    }
    void TuneNpc(){
        var skills=GetComponent<BradazaCharacterSkillsR29>(); var profile=skills!=null?skills.Profile:null;
        if(profile!=null&&profile.skills!=null) foreach(var skill in profile.skills) if(skill!=null&&skill.id=="K51_1") skill.shape=BradazaSkillShapeR29.Projectile;
        // Each multiplier is a fixed target divided by the current stat, floored at 1. For
        // example, MaxHealth 220 gives 330/220 = 1.5, while 400 gives 1. armorFlat is 30 minus
        // Armor, floored at 0.
        if(actor.Stats!=null) BradazaCharacterEffectsR29.Ensure(actor).Apply("R415_K51_NPC","R415_K51_NPC", new BradazaSkillModifiersR29{health=Mathf.Max(1f,330f/Mathf.Max(1f,actor.MaxHealth)),damage=Mathf.Max(1f,29f/Mathf.Max(1f,actor.AttackDamage)),armorFlat=Mathf.Max(0f,30f-actor.Armor)},-1f);
        npcTuned=true;
    }
    void Bind(Transform root) {
        var child=root.Find("Model")?? root.Find("K51_Model"); if(child==null) return;
        visual=root; model=child; var anim=model.GetComponentInChildren<Animator>(true); if(anim!=null) anim.applyRootMotion=false;
        air=GetComponent<BradazaAirBodyR37>(); if(air!=null&&air.ActiveR37) air.ClearR37();
        bound=true;
    }
    void Restore(){ bound=false; visual=model=null; }
    void OnDisable(){ if(bound) Restore(); }
}
}
