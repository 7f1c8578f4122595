/*
 * Defers loading an animation bank until it is needed, then swaps it onto the character's
 * Animator. Player characters load at once from Resources. Other characters disable their NPC and
 * skill behaviours and join a load queue, which later calls Complete or Fail. A static count per
 * behaviour lets several loaders hold the same component disabled, and its original enabled state
 * comes back only when the last one releases it. On disable, the Animator goes back to the light
 * clips captured in Awake.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;
namespace Bradaza.Characters.R27 {
[DefaultExecutionOrder(-1000), DisallowMultipleComponent]
public sealed class BradazaDeferredAnimationsR387 : MonoBehaviour {
    sealed class Gate { public int count; public bool wasEnabled; }
    static readonly Dictionary<Behaviour, Gate> gates=new Dictionary<Behaviour,Gate>();
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetGates(){ gates.Clear(); }
    [SerializeField] Animator targetAnimator;
    [SerializeField] BradazaCharacterAnimationsR27 driver;
    [SerializeField] string bankPath;
    [SerializeField] BradazaCharacterSkillsR29 skills;
    AnimationClip[] lightClips;
    readonly List<Behaviour> held=new List<Behaviour>();
    BradazaAnimationBankR387 bank; bool failed;
    internal string BankPath => bankPath;
    /// <summary>
    /// Becomes false once Fail has run or a bank is loaded, so later OnEnable calls or queue
    /// callbacks do nothing.
    /// </summary>
    internal bool Needed => !failed&&bank==null&&isActiveAndEnabled&&!string.IsNullOrEmpty(bankPath);
    internal bool IsPlayer => GetComponentInParent<Bradaza.Player.PlayerMotor>()!=null;
    void Awake(){ if(driver==null) driver=GetComponent<BradazaCharacterAnimationsR27>(); if(targetAnimator==null&&driver!=null) targetAnimator=driver.Animator; lightClips=driver!=null?driver.Clips:null; if(IsPlayer) LoadSelectedPlayer(); }
    void OnEnable(){ if(!Needed) return; if(IsPlayer) LoadSelectedPlayer(); else { Hold(GetComponentInParent<BradazaCharacterNpcR27>()); Hold(GetComponentInParent<BradazaCharacterSkillsR29>()); BradazaAnimationQueueR387.Enqueue(this); } }
    void LoadSelectedPlayer(){
        if(!Needed) return;
        try { Complete(Resources.Load<BradazaAnimationBankR387>(bankPath)); }
        catch(Exception exception){ Fail(exception.Message); }
    }
    internal void Complete(BradazaAnimationBankR387 value){
        if(!Needed) return;
        if(value==null||value.controller==null||value.clips==null||value.clips.Length==0||driver==null||targetAnimator==null) { Fail("Animasyon paketi veya baglantisi eksik: "+bankPath); return; }
        bank=value;
        if(skills!=null&&value.profile!=null) skills.Configure(value.profile,skills.Team,skills.Automatic);
        // Rebind and Update(0) run only when the Animator is active. The character is then put
        // into Death if its Combatant is dead, otherwise into Idle. Held behaviours are released
        // in every case.
        targetAnimator.runtimeAnimatorController=value.controller; driver.Configure(targetAnimator,value.clips,driver.Definition); if(targetAnimator.isActiveAndEnabled){ targetAnimator.Rebind(); targetAnimator.Update(0f); var actor=GetComponentInParent<Combatant>(); if(actor!=null&&!actor.IsAlive) driver.Death(); else driver.Idle(); } Release();
    }
    internal void Fail(string reason){ failed=true; Debug.LogError("[BRADAZA R38.7] "+reason,this); }
    /// <summary>
    /// The first holder records the original enabled state. For example, two loaders on one enabled
    /// NPC give a count of 2, and the NPC is re-enabled only when the second loader releases it.
    /// </summary>
    void Hold(Behaviour component){ if(component==null||held.Contains(component)) return; if(!gates.TryGetValue(component,out var gate)){ gate=new Gate{wasEnabled=component.enabled}; gates.Add(component,gate); } gate.count++; held.Add(component); component.enabled=false; }
    void Release(){ foreach(var component in held) { if((object)component==null||!gates.TryGetValue(component,out var gate)) continue; if(--gate.count==0){ gates.Remove(component); if(component!=null) component.enabled=gate.wasEnabled; } } held.Clear(); }
    void OnDisable(){ BradazaAnimationQueueR387.Remove(this); Release(); if(bank==null||driver==null||targetAnimator==null) return; targetAnimator.runtimeAnimatorController=null; driver.Configure(targetAnimator,lightClips,driver.Definition); bank=null; BradazaAnimationQueueR387.NoteRelease(); }
    void OnDestroy(){ Release(); }
}
}
