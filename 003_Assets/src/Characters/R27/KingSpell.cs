/*
 * Before the first scene loads, edits the shared effect bindings for the K51 skills and creates
 * one persistent scanner. Once a second, the scanner attaches the body component to the player
 * hero and to K51 NPCs. The edits strip ray events, turn the bindings into straight projectiles
 * launched from the sword bone with a trail and a flare, and append extra particle events. Appends
 * first check whether the same phase already has the event, so running the patch twice adds
 * nothing.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;
namespace Bradaza.Characters.R27 {
// Visual-only presentation for R29 K51. Skill resolution, cooldowns and damage stay with existing code.
internal static class BradazaCursedKingFxR415 {
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install(){
        PatchBindings();
        if(Object.FindAnyObjectByType<BradazaCursedKingScannerR415>()!=null) return;
        var g=new GameObject("Bradaza_K51_R415"); Object.DontDestroyOnLoad(g); g.AddComponent<BradazaCursedKingScannerR415>();
    }
    static void PatchBindings(){
        var slash=BradazaNativeFxR316.Find("hero:K51_1");
        if(slash!=null){ RemoveRays(slash); AddMissile(slash); AddEvent(slash,"WitchkingSchattenWave",2,1,.085f,.18f); AddEvent(slash,"MorgulStormFlashes",2,1,.025f,.1f); }
        var smash=BradazaNativeFxR316.Find("npc:K51_1");
        // Moves anchor-1 events from phase 1 to phase 2 and shrinks them. Events already changed
        // no longer match, so a second pass leaves them alone.
        if(smash!=null){ if(smash.events!=null) foreach(var e in smash.events) if(e!=null&&e.anchor==1&&e.phase==1){ e.phase=2; e.particleScale=.035f; e.emissionSeconds=.12f; } AddMissile(smash); }
        var aoe=BradazaNativeFxR316.Find("npc:K51_2");
        if(aoe!=null){ RemoveRays(aoe); AddEvent(aoe,"WitchkingSchattenWave",1,0,.11f,.25f); }
        var ult=BradazaNativeFxR316.Find("hero:K51_3"); if(ult!=null) AddEvent(ult,"MorgulStormFlashes",2,1,.022f,.1f);
    }
    static void RemoveRays(BradazaFxBindingR316 binding){ if(binding.events==null) return; var list=new List<BradazaFxEventR316>(binding.events.Length); foreach(var e in binding.events) if(e!=null&&!string.Equals(e.system,"witchkingLightRays",System.StringComparison.OrdinalIgnoreCase)) list.Add(e); binding.events=list.ToArray(); }
    static void AddMissile(BradazaFxBindingR316 binding){ binding.projectile=true; binding.projectileSpeed=24f; binding.projectileArc=0f; binding.launchBone="B_SWORD";
        if(!HasEvent(binding,"trail","morgulsorceryfx",3)) Append(binding,new BradazaFxEventR316{kind="trail",phase=3,texture="morgulsorceryfx",trailLength=19f,trailWidth=2.4f,tintColor=new float[]{.46f,.83f,.6f}});
        AddEvent(binding,"BlackRiderFlare",3,0,.022f,.7f); }
    /// <summary>
    /// Skipped when the named particle system is not found or the phase already has it. The bone is
    /// set only for anchor 0 in phase 1 and is empty otherwise.
    /// </summary>
    static void AddEvent(BradazaFxBindingR316 binding,string system,int phase,int anchor,float scale,float emission){ if(BradazaNativeFxR316.System(system)==null||HasEvent(binding,null,system,phase)) return; Append(binding,new BradazaFxEventR316{system=system,phase=phase,anchor=anchor,particleScale=scale,emissionSeconds=emission,bone=anchor==0&&phase==1?"BAT_NSPINE2":string.Empty}); }
    /// <summary>
    /// A null kind means the match is by system name. Otherwise both kind and texture must match.
    /// All comparisons ignore case.
    /// </summary>
    static bool HasEvent(BradazaFxBindingR316 binding,string kind,string source,int phase){ if(binding.events==null) return false; foreach(var e in binding.events) if(e!=null&&e.phase==phase&&(kind==null?string.Equals(e.system,source,System.StringComparison.OrdinalIgnoreCase):string.Equals(e.kind,kind,System.StringComparison.OrdinalIgnoreCase)&&string.Equals(e.texture,source,System.StringComparison.OrdinalIgnoreCase))) return true; return false; }
    /// <summary>
    /// Rebuilds the events array with the new event at the end; a null array becomes a one-element
    /// array.
    /// </summary>
    static void Append(BradazaFxBindingR316 binding,BradazaFxEventR316 effect){ var list=binding.events==null?new List<BradazaFxEventR316>():new List<BradazaFxEventR316>(binding.events); list.Add(effect); binding.events=list.ToArray(); binding.renderableLayers=System.Math.Max(1,binding.renderableLayers); }
}
public sealed class BradazaCursedKingScannerR415 : MonoBehaviour {
    float next;
    /// <summary>
    /// Polls once per second of unscaled time. Only the first hero found is checked, while every
    /// NPC with id K51 is. The body component itself decides each frame whether its object is
    /// currently K51.
    /// </summary>
    void Update(){ if(Time.unscaledTime<next) return; next=Time.unscaledTime+1f; var hero=Object.FindAnyObjectByType<Bradaza.Heroes.R31.BradazaHeroPlayerR31>(); if(hero!=null&&hero.GetComponent<BradazaCursedKingBodyR415>()==null) hero.gameObject.AddComponent<BradazaCursedKingBodyR415>(); foreach(var npc in Object.FindObjectsByType<BradazaCharacterNpcR27>()) if(npc!=null&&npc.CharacterId=="K51"&&npc.GetComponent<BradazaCursedKingBodyR415>()==null) npc.gameObject.AddComponent<BradazaCursedKingBodyR415>(); }
}
}
