/*
 * Plays mage skill states by index, scaling each clip to a requested duration, starts a cast flash
 * at the staff tip, and cross-fades back to Locomotion after a coroutine delay. Skill 0 serves
 * both as a skill and as the basic attack: the basic path keeps the requested duration exactly and
 * waits an extra 0.08 s before returning. A new cast cancels the pending return, and SetDead or
 * disabling the component stops it as well.
 */
using System.Collections;
using UnityEngine;

namespace Bradaza.Player
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Animator))]
    public sealed class BradazaMageAnimations : MonoBehaviour
    {
        [SerializeField] private AnimationClip[] skillClips;
        [SerializeField] private Transform staffTip;
        [SerializeField] private bool fireVisual;

        private Animator animator;
        private Coroutine recovery;
        private bool dead;

        public Vector3 CastPoint=>staffTip!=null ? staffTip.position : transform.position+Vector3.up*1.4f;

        public bool PlaySkill(int index,float duration)
        {
            return Play(index,duration,false);
        }

        public bool PlayBasicR7617(float duration)
        {
            return Play(0,duration,true);
        }

        private bool Play(int index,float duration,bool matchBasic)
        {
            if(dead || !isActiveAndEnabled || skillClips==null || index<0 || index>=skillClips.Length || skillClips[index]==null)return false;
            if(animator==null)animator=GetComponent<Animator>();
            string state="Base Layer.Mage_Skill"+index;
            if(!animator.isActiveAndEnabled || animator.runtimeAnimatorController==null ||
                !animator.HasState(0,Animator.StringToHash(state)))return false;
            Cancel();
            duration=Mathf.Max(0.1f,duration);
            // As a skill, index 0 is never sped up: a 0.6 s clip asked to run in 0.4 s still takes
            // 0.6 s.
            if(index==0 && !matchBasic)duration=Mathf.Max(duration,skillClips[index].length);
            animator.ResetTrigger("Cast");
            animator.ResetTrigger("Attack");
            animator.ResetTrigger("Jump");
            animator.SetFloat("ActionSpeed",skillClips[index].length/duration);
            animator.Play(state,0,0f);
            // Evaluating once at zero applies the new state in this frame rather than on the next
            // Animator update.
            animator.Update(0f);
            float flashDelay=index==4 ? 0.28f : index==2 ? 0.22f : 0.14f;
            // Fire visuals skip the flash on skill 1; other visuals flash on every skill. The
            // delay is 0.28 s for skill 4, 0.22 s for skill 2 and 0.14 s otherwise.
            if(fireVisual && index!=1) Bradaza.Combat.BradazaFireFxR09.CastFlash(staffTip,flashDelay);
            else if(!fireVisual) Bradaza.Combat.BradazaMageFxR07.CastFlash(staffTip,flashDelay);
            recovery=StartCoroutine(ReturnToMovement(duration+(matchBasic ? 0.08f : 0f)));
            return true;
        }

        private IEnumerator ReturnToMovement(float duration)
        {
            yield return new WaitForSeconds(duration);
            if(!dead && animator!=null && animator.isActiveAndEnabled)
                animator.CrossFadeInFixedTime("Base Layer.Locomotion",0.1f,0);
            recovery=null;
        }

        private void Cancel()
        {
            if(recovery!=null)StopCoroutine(recovery);
            recovery=null;
        }

        public void SetDead(bool value)
        {
            Cancel();
            dead=value;
            if(animator==null)animator=GetComponent<Animator>();
            if(animator!=null)animator.SetFloat("ActionSpeed",1f);
        }

        private void OnDisable()
        {
            Cancel();
            dead=false;
        }

        public void Configure(AnimationClip[] clips,Transform tip,bool fire=false)
        {
            skillClips=clips;
            staffTip=tip;
            fireVisual=fire;
        }
    }
}
