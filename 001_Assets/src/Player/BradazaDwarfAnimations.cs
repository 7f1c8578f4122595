/*
 * Plays the dwarf's attack and skill clips through named Animator states, scaling playback so each
 * clip fits a requested duration, then cross-fades back to Locomotion from a coroutine. Only one
 * return coroutine runs at a time: each new action stops the previous one, and Cancel or SetDead
 * clear it together with the skill lock. While a skill lock is active or the dwarf is dead,
 * attacks are swallowed, so basic attacks cannot interrupt a skill.
 */
using System.Collections;
using UnityEngine;

namespace Bradaza.Player
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Animator))]
    public sealed class BradazaDwarfAnimations : MonoBehaviour
    {
        [SerializeField] private AnimationClip[] attackClips;
        [SerializeField] private AnimationClip[] skillClips;
        [SerializeField] private Transform throwPoint;

        private Animator animator;
        private Coroutine returnRoutine;
        private int attackIndex;
        private float skillLockUntil;
        private bool dead;
        private static readonly int ActionSpeed=Animator.StringToHash("ActionSpeed");

        public const float ThrowReleaseFraction=0.47777778f;
        public Vector3 ThrowPoint=>throwPoint!=null ? throwPoint.position : transform.position+Vector3.up;

        private void Awake()
        {
            animator=GetComponent<Animator>();
        }

        private void OnDisable()
        {
            Cancel();
            dead=false;
        }

        public bool PlayAttack(float duration)
        {
            // Reports success without playing anything.
            if(dead || Time.time<skillLockUntil)return true;
            if(attackClips==null || attackClips.Length==0)return false;
            // Attacks rotate through the clips: with three clips, successive calls use 0, 1, 2, 0.
            int usedIndex=attackIndex++%attackClips.Length;
            AnimationClip clip=attackClips[usedIndex];
            if(clip==null)return false;
            float cycle=Mathf.Max(0.35f,duration);
            return Play("Dwarf_Attack"+usedIndex,clip,cycle,cycle+0.08f);
        }

        public bool PlaySkill(int index,float duration)
        {
            if(dead || index<0 || skillClips==null || index>=skillClips.Length || skillClips[index]==null)return false;
            // Skill 3 always lasts 1.15 s and sets no lock. Skill 2 computes its speed over a
            // fifth of the cycle, so a 1.1 s clip in a 2.2 s cycle gets ActionSpeed 2.5 instead of
            // 0.5.
            float cycle=index==3 ? 1.15f : Mathf.Max(0.1f,duration);
            float speedCycle=index==2 ? cycle/5f : cycle;
            bool played=Play("Dwarf_Skill"+index,skillClips[index],speedCycle,cycle);
            if(played)skillLockUntil=index==3 ? 0f : Time.time+cycle;
            return played;
        }

        private bool Play(string state,AnimationClip clip,float cycleDuration,float returnAfter)
        {
            if(animator==null)animator=GetComponent<Animator>();
            if(clip==null || animator==null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController==null)return false;
            int hash=Animator.StringToHash("Base Layer."+state);
            if(!animator.HasState(0,hash))return false;
            // Stopping the old timer keeps it from cutting the new action short, and resetting the
            // triggers stops a pending one from firing a transition away from the new state.
            if(returnRoutine!=null)StopCoroutine(returnRoutine);
            animator.ResetTrigger("Attack");
            animator.ResetTrigger("Cast");
            animator.ResetTrigger("Jump");
            animator.SetFloat(ActionSpeed,clip.length/Mathf.Max(0.05f,cycleDuration));
            animator.CrossFadeInFixedTime("Base Layer."+state,0.045f,0,0f);
            returnRoutine=StartCoroutine(ReturnToLocomotion(returnAfter));
            return true;
        }

        private IEnumerator ReturnToLocomotion(float delay)
        {
            yield return new WaitForSeconds(delay);
            if(!dead && animator!=null && animator.isActiveAndEnabled)
                animator.CrossFadeInFixedTime("Locomotion",0.10f,0);
            // The lock is cleared even when the dwarf is dead, so a stale time cannot keep
            // blocking later attacks.
            skillLockUntil=0f;
            returnRoutine=null;
        }

        public void Cancel()
        {
            if(returnRoutine!=null)StopCoroutine(returnRoutine);
            returnRoutine=null;
            skillLockUntil=0f;
        }

        public void SetDead(bool value)
        {
            Cancel();
            dead=value;
            if(animator==null)animator=GetComponent<Animator>();
            if(animator!=null)animator.SetFloat(ActionSpeed,1f);
        }

        public void Configure(AnimationClip[] attacks,AnimationClip[] skills,Transform projectileOrigin)
        {
            attackClips=attacks;
            skillClips=skills;
            throwPoint=projectileOrigin;
        }
    }
}
