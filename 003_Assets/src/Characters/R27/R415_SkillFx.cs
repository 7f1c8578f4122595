/*
 * Tunes effect events by binding id. In the breath binding, events follow ability duration, the
 * fire system repeats bursts and the smoke drops to 0.3 opacity. In the two K09 bindings, two
 * named systems get smaller particles, a world size cap, low opacity and ability duration. Other
 * ids are left untouched.
 */
using Bradaza.Combat;
using UnityEngine;
namespace Bradaza.Characters.R27 {
public static class BradazaFxPresentationR383 {
    public static void Apply(BradazaFxBindingR316 binding) {
        if(binding==null||binding.events==null) return;
        if(binding.id=="DRAGON_R37:BREATH") foreach(var e in binding.events) if(e!=null){
            e.useAbilityDurationR383=true;
            if(e.system=="R37_Dragon_DrogothFireBreath") e.repeatBurstsR383=true;
            if(e.system=="R37_Dragon_balrogBreathSmoke") e.opacity=.3f;
        }
        if(binding.id!="hero:K09_3"&&binding.id!="npc:K09_1") return;
        foreach(var e in binding.events) if(e!=null){ switch(e.system){ case "GandalfCrystalSphere": e.particleScale=.06f; e.maxSizeWorldR383=3.2f; e.opacity=.35f; e.useAbilityDurationR383=true; break; case "GandalfBeamGlow2": e.particleScale=.04f; e.maxSizeWorldR383=2.6f; e.opacity=.2f; e.useAbilityDurationR383=true; break; } }
    }
}
}
