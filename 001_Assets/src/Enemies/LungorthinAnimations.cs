/*
 * Wraps an Animator and a clip list. Play finds a clip by name and sets animator speed so the clip
 * fills a requested duration, then crossfades to, or hard-restarts, the "Base Layer." state with
 * that name. Locomotion picks walk or idle and sets its own rate, and Pause freezes or restores
 * that rate. CopyToR7611 points another instance at the matching animator inside a copied visual
 * hierarchy, and ValidateR7611 checks that every required clip and state exists.
 */
using UnityEngine;

namespace Bradaza.Enemies
{
    public sealed class LungorthinAnimations : MonoBehaviour
    {
        [SerializeField] Animator animator;
        [SerializeField] AnimationClip[] clips;
        float playbackRate = 1f;
        string current;

        public void Configure(Animator value, AnimationClip[] source) { animator = value; clips = source; }

        public bool CopyToR7611(LungorthinAnimations destination, Transform originalVisual, Transform copiedVisual, out string reason)
        {
            reason = null;
            if (destination == null || animator == null || animator.runtimeAnimatorController == null || clips == null) { reason = "Lungorthin Animator/controller/klip bağlantısı eksik."; return false; }
            Transform copiedRoot = LungorthinRigMapR7611.Remap(animator.transform, originalVisual, copiedVisual);
            var copiedAnimator = copiedRoot != null ? copiedRoot.GetComponent<Animator>() : null;
            if (copiedAnimator == null) { reason = "Lungorthin Animator'ı görsel kökünün içinde bulunamadı."; return false; }
            // The clip array is cloned so the copy owns its own list, though the clip assets
            // themselves are shared; root motion is turned off and culling disabled so the copy
            // always animates.
            destination.Configure(copiedAnimator, (AnimationClip[])clips.Clone()); copiedAnimator.enabled = true; copiedAnimator.applyRootMotion = false;
            copiedAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return true;
        }

        public bool ValidateR7611(out string reason, bool requireLiveAnimator = false)
        {
            reason = null;
            if (animator == null || animator.runtimeAnimatorController == null || clips == null) { reason = "Lugorid Animator/controller bağlantısı eksik."; return false; }
            // One rebind-and-update attempt is made for an active animator that is not yet
            // initialized; a second check then fails if it still is not.
            if (requireLiveAnimator && !animator.isInitialized && animator.isActiveAndEnabled) { animator.Rebind(); animator.Update(0f); }
            if (requireLiveAnimator && !animator.isInitialized) { reason = "Lugorid Animator başlatılamadı; rig/avatar bağlantısını incele."; return false; }
            string[] names = { "MUBALROG_IDLA", "MUBALROG_WLKA", "MUBALROG_ATKB", "MUBALROG_WIPA", "MUBALROG_FIRA", "MUBALROG_DIEA", "GAME_JMP1", "GAME_JMP2", "GAME_FLYA", "GAME_LND1", "GAME_LND2" };
            foreach (string name in names)
            {
                if (System.Array.Find(clips, c => c != null && c.name == name && c.length > 0f) == null) { reason = "Lugorid klibi eksik: " + name; return false; }
                // States can only be checked on an initialized animator, so without one only clip
                // names and positive lengths are verified.
                if (animator.isInitialized && !animator.HasState(0, Animator.StringToHash("Base Layer." + name))) { reason = "Lugorid Animator durumu eksik: Base Layer." + name; return false; }
            }
            return true;
        }

        public void Play(string clipName, float duration = 0f, bool restart = true)
        {
            // With restart false, repeating the current clip does nothing, which lets Locomotion
            // be called every frame.
            if (animator == null || (!restart && current == clipName)) return;
            var clip = clips != null ? System.Array.Find(clips, x => x != null && x.name == clipName) : null;
            if (clip == null) { Debug.LogError("Lungorthin animation missing: " + clipName, this); return; }
            // Moving into or out of the WIPA state jumps straight to time 0 instead of blending
            // over 0.08 s.
            bool restartsCurrentState = current == "MUBALROG_WIPA" || clipName == "MUBALROG_WIPA";
            // A 2 s clip with duration 0.5 plays at speed 4; the 0.01 floor prevents division by a
            // near-zero duration.
            current = clipName; playbackRate = duration > 0f ? clip.length / Mathf.Max(.01f, duration) : 1f; animator.speed = playbackRate;
            if (restartsCurrentState) animator.Play("Base Layer." + clipName, 0, 0f); else animator.CrossFadeInFixedTime("Base Layer." + clipName, .08f, 0, 0f);
        }

        public void Pause(bool paused) { if (animator != null) animator.speed = paused ? 0f : playbackRate; }
        /// <summary>
        /// The rate is set after Play so the clamp wins: a multiplier of 3 walks at speed 2.
        /// </summary>
        public void Locomotion(bool moving, float speedMultiplier = 1f) { Play(moving ? "MUBALROG_WLKA" : "MUBALROG_IDLA", 0f, false); playbackRate = moving ? Mathf.Clamp(speedMultiplier, .05f, 2f) : 1f; if (animator != null) animator.speed = playbackRate; }
    }
}
