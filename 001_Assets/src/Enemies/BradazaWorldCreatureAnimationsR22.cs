/*
 * Maps a creature definition's clip names onto an Animator. Each action method picks a clip name
 * from the definition and passes it to Play. Play looks up the matching clip to read its length,
 * sets the Animator speed, and cross-fades to the state with that name. Configure or the
 * serialized fields must supply the animator, clips and definition before anything plays, and
 * Pause reuses the last speed that Play computed.
 */
using System;
using UnityEngine;

namespace Bradaza.Enemies
{
    /// <summary>
    /// Plays the Idle, Walk, Run, Attack, Hit and Death clips named by the creature definition.
    /// </summary>
    public sealed class BradazaWorldCreatureAnimationsR22 : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private AnimationClip[] clips;
        [SerializeField] private BradazaWorldCreatureDefinitionR22 definition;
        private string current;
        private float playbackRate = 1f;

        public string CurrentClip { get { return current; } }

        public void Configure(Animator sourceAnimator, AnimationClip[] sourceClips,
            BradazaWorldCreatureDefinitionR22 sourceDefinition)
        {
            animator = sourceAnimator;
            clips = sourceClips;
            definition = sourceDefinition;
        }

        /// <summary>
        /// Looping actions pass restart false, so calling Idle, Walk or Run every frame leaves an
        /// already playing clip alone; without a definition the empty name makes Play do nothing.
        /// </summary>
        public void Idle() { Play(definition != null ? definition.idleClip : string.Empty, 0f, false); }
        public void Walk() { Play(definition != null ? definition.walkClip : string.Empty, 0f, false); }
        public void Run()
        {
            // An empty runClip falls back to walkClip.
            Play(definition != null && !string.IsNullOrEmpty(definition.runClip)
                ? definition.runClip : (definition != null ? definition.walkClip : string.Empty), 0f, false);
        }
        public void Attack(bool alternate)
        {
            Play(alternate && definition != null ? definition.attackClipB :
                (definition != null ? definition.attackClipA : string.Empty),
                definition != null ? definition.attackAnimationSeconds : 0f);
        }
        public void Hit()
        {
            Play(definition != null ? definition.hitClip : string.Empty,
                definition != null ? definition.hitReactionSeconds : 0f);
        }
        public void Death()
        {
            Play(definition != null ? definition.deathClip : string.Empty);
        }

        public void Play(string clipName, float duration = 0f, bool restart = true)
        {
            // Attack, Hit and Death keep the default restart true, so they cross-fade again even
            // when their clip is already current.
            if (animator == null || string.IsNullOrEmpty(clipName) ||
                (!restart && current == clipName))
            {
                return;
            }

            // The clip array is searched only to confirm the name exists and to read its length;
            // what actually plays is the Animator state with the same name.
            AnimationClip selected = Array.Find(clips, item => item != null && item.name == clipName);
            if (selected == null)
            {
                Debug.LogWarning("[BRADAZA R22] Animation missing: " + clipName, this);
                return;
            }
            current = clipName;
            // Stretches the clip to fill the requested duration: a 3 s clip with duration 1.5
            // gives speed 2, while duration 0 keeps speed 1; the .01 floor caps the speed for tiny
            // durations.
            playbackRate = duration > 0f ? selected.length / Mathf.Max(.01f, duration) : 1f;
            animator.speed = playbackRate;
            // Needs a Base Layer state named exactly like the clip; the fade lasts 0.08 seconds on
            // layer 0 and starts the target at its beginning.
            animator.CrossFadeInFixedTime("Base Layer." + clipName, .08f, 0, 0f);
        }

        public void Pause(bool paused)
        {
            if (animator != null)
            {
                // Resuming restores playbackRate rather than 1, so a time-scaled attack keeps its
                // speed after a pause.
                animator.speed = paused ? 0f : playbackRate;
            }
        }
    }
}
