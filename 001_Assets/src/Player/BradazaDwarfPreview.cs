/*
 * Draws an on-screen button panel that drives the dwarf's animations on their own: reset to idle,
 * run, basic attack, each of the five skills, and death, all through the sibling dwarf component
 * and its Animator.
 */
using UnityEngine;

namespace Bradaza.Player
{
    public sealed class BradazaDwarfPreview : MonoBehaviour
    {
        private readonly string[] labels={"1  Balta Atisi","2  Sicrama","3  Kasirga","4  Berserker","5  Yer Sarsintisi"};
        /// <summary>
        /// Durations pair by index with the labels and the skill indices, so both arrays must keep
        /// the same length.
        /// </summary>
        private readonly float[] durations={0.55f,0.70f,2.20f,1.15f,0.75f};
        private BradazaDwarfAnimations dwarf;
        private Animator animator;

        private void Awake()
        {
            dwarf=GetComponent<BradazaDwarfAnimations>();animator=GetComponent<Animator>();
        }

        private void OnGUI()
        {
            GUILayout.BeginArea(new Rect(20,20,235,390),GUI.skin.box);
            GUILayout.Label("BRADAZA - CUCE ANIMASYONLARI");
            GUILayout.Label("Bu sahne yalnizca hareket onizlemesidir.");
            // Rebind followed by Update(0) snaps the Animator back to its default state at once.
            if(GUILayout.Button("Bekle / Sifirla",GUILayout.Height(28f))){dwarf.SetDead(false);animator.Rebind();animator.Update(0f);animator.SetFloat("Speed",0f);}
            if(GUILayout.Button("Kosu",GUILayout.Height(28f))){dwarf.SetDead(false);animator.Play("Locomotion");animator.SetFloat("Speed",1f);}
            if(GUILayout.Button("Normal Balta Vurusu",GUILayout.Height(28f)))dwarf.PlayAttack(0.72f);
            for(int index=0;index<labels.Length;index++)
                if(GUILayout.Button(labels[index],GUILayout.Height(28f)))dwarf.PlaySkill(index,durations[index]);
            if(GUILayout.Button("Olum",GUILayout.Height(28f))){dwarf.SetDead(true);animator.SetTrigger("Death");}
            GUILayout.EndArea();
        }
    }
}
