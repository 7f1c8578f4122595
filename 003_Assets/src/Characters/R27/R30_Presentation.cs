/*
 * Plays a short procedural flinch when the Combatant is damaged, tilting the visual root about X
 * by up to 6 degrees and back over 0.22 s, unless the character defines its own hit clip. Hits
 * within 0.35 s of the last one are ignored. The rest rotation is restored on disable.
 */
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Bradaza.Characters.R27 {
[DisallowMultipleComponent]
public sealed class BradazaHitReactionR30 : MonoBehaviour {
    Combatant actor; Transform visual; Quaternion rest; float start=-10f,last=-10f;
    void Awake(){actor=GetComponent<Combatant>();visual=actor.VisualRoot!=null?actor.VisualRoot.transform:null;if(visual!=null)rest=visual.localRotation;}
    void OnEnable(){if(actor==null)actor=GetComponent<Combatant>();actor.Damaged+=Hit;}
    void OnDisable(){if(actor!=null)actor.Damaged-=Hit;if(visual!=null)visual.localRotation=rest;}
    void Hit(Combatant a,DamageInfo __){ if(actor==null||!actor.IsAlive||Time.time-last<.35f)return; var clips=GetComponentInChildren<BradazaCharacterAnimationsR27>(); if(clips!=null&&clips.Definition!=null&&!string.IsNullOrEmpty(clips.Definition.hitClip))return; start=last=Time.time; }
    void LateUpdate(){ if(visual==null)return; float t=Mathf.Clamp01((Time.time-start)/.22f); visual.localRotation=rest*Quaternion.Euler(-Mathf.Sin(t*Mathf.PI)*6f,0f,0f); }
}
}
