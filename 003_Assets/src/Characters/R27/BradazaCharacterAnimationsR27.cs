/*
 * Drives a character's Animator by clip name. Each named action (idle, walk, run, attack, hit,
 * death) takes a state name from the character definition and passes it to TryPlayR314.
 * TryPlayR314 checks readiness, finds the clip and a matching Base Layer state, sets the speed so
 * the clip fills the requested duration, and crossfades to it. Walk and run names are resolved
 * once and cached until Configure or OnEnable clears the cache. Pause freezes the model by zeroing
 * the speed but keeps the last rate for resuming, and a thrown-reaction window makes pause
 * requests have no effect until it ends.
 */
using System;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaCharacterAnimationsR27 : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private AnimationClip[] clips;
        [SerializeField] private BradazaCharacterDefinitionR27 definition;
        /// <summary>
        /// Name of the last state played, used to skip replays when restart is false; Configure,
        /// OnEnable and OnDisable clear it so the next play always goes through.
        /// </summary>
        private string current;
        /// <summary>
        /// Speed computed by the last successful play, reapplied when Pause(false) unfreezes the
        /// animator.
        /// </summary>
        private float rate = 1f;
        private bool paused;
        private string walkClipR314;
        private string runClipR314;
        private bool locomotionCached;
        /// <summary>
        /// Time.time until which Pause(true) is ignored; zero means no window is active.
        /// </summary>
        private float thrownReactionUntilR316;

        public AnimationClip[] Clips => clips;
        public string CurrentClip => current;
        /// <summary>
        /// Incremented on every successful play, including a forced restart of the same clip, so
        /// callers can detect a new play; Configure resets it to zero.
        /// </summary>
        private int playVersionR597;
        private string lastPlayedClipR597;
        public int PlayVersionR597 => playVersionR597;
        public string LastPlayedClipR597 => lastPlayedClipR597;
        public Animator Animator => animator;
        public BradazaCharacterDefinitionR27 Definition => definition;
        /// <summary>
        /// Every condition must hold; while false, TryPlayR314 refuses all clips and Pause only
        /// stores its flag.
        /// </summary>
        public bool ReadyR314 => isActiveAndEnabled && animator != null && animator.isActiveAndEnabled
            && animator.gameObject.activeInHierarchy && animator.runtimeAnimatorController != null
            && animator.isInitialized;

        public void Configure(Animator value, AnimationClip[] motions, BradazaCharacterDefinitionR27 config)
        {
            animator = value; clips = motions; definition = config; current = null; rate = 1f; paused = false;
            locomotionCached = false;
            playVersionR597 = 0;
            lastPlayedClipR597 = null;
        }
        private void OnEnable()
        {
            current = null; rate = 1f; paused = false; locomotionCached = false; thrownReactionUntilR316 = 0f;
        }
        private void OnDisable() => current = null;
        /// <summary>
        /// Idles only when nothing has been played since the component was enabled.
        /// </summary>
        private void Start() { if (string.IsNullOrEmpty(current)) Idle(); }
        public void Idle() { if (definition != null) Play(definition.idleClip, 0f, false); }
        public void Walk() { Play(ResolveLocomotionR314(false), 0f, false); }
        public void Run() { Play(ResolveLocomotionR314(true), 0f, false); }
        public void Attack(bool alternate)
        {
            if (definition != null) Play(alternate ? definition.attackClipB : definition.attackClipA,
                definition.attackAnimationSeconds, true);
        }
        public void Hit()
        {
            if (definition != null) Play(definition.hitClip, definition.hitReactionSeconds, true);
        }
        public void Death()
        {
            // Unpauses first so the death clip runs at its rate even on a frozen character.
            Pause(false);
            if (definition != null) Play(definition.deathClip, 0f, true);
        }

        /// <summary>
        /// Exact, case-sensitive name match; the first matching clip wins and null entries are
        /// skipped.
        /// </summary>
        public AnimationClip FindClipR314(string name) => string.IsNullOrEmpty(name) || clips == null ? null
            : Array.Find(clips, item => item != null && item.name == name);
        public bool HasClipR30(string name) => FindClipR314(name) != null;
        /// <summary>
        /// The cached pair ignores later changes to clips or definition until Configure or OnEnable
        /// resets locomotionCached.
        /// </summary>
        public string ResolveLocomotionR314(bool running)
        {
            if (!locomotionCached)
            {
                walkClipR314 = ResolveGaitR314(false);
                runClipR314 = ResolveGaitR314(true);
                locomotionCached = true;
            }
            return running ? runClipR314 : walkClipR314;
        }
        private string ResolveGaitR314(bool running)
        {
            // Prefer the character's sourced locomotion pair when present, then the
            // authored states, then any RUN/WLK state found among the clips.
            string preferred = definition != null ? BradazaSourceLocomotionR319.Run(definition.characterId) : null;
            string preferredWalk = definition != null ? BradazaSourceLocomotionR319.Walk(definition.characterId) : null;
            if (running && HasClipR30(preferred)) return preferred;
            if (!running && HasClipR30(preferredWalk)) return preferredWalk;

            string authored = definition == null ? null : running ? definition.runClip : definition.walkClip;
            string wanted = running ? "RUN" : "WLK";
            string other = running ? "WLK" : "RUN";
            if (HasClipR30(authored) && StateR314(authored).StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
                return authored;
            // Scans the wanted prefix first, then the other one, so a walk request can fall back
            // to a RUN clip. Within each prefix, the ordinally smallest matching clip name wins.
            foreach (string state in new[] { wanted, other })
            {
                // On the RUN pass, the sourced run clip wins before any scan, including when a
                // walk was requested.
                if (state == "RUN" && HasClipR30(preferred)) return preferred;
                AnimationClip found = null;
                if (clips != null)
                    foreach (AnimationClip clip in clips)
                        if (clip != null && StateR314(clip.name).StartsWith(state, StringComparison.OrdinalIgnoreCase)
                            && (found == null || string.CompareOrdinal(clip.name, found.name) < 0))
                            found = clip;
                if (found != null) return found.name;
            }
            // No RUN or WLK clip at all: the authored clip is used if present, otherwise the idle
            // state.
            return HasClipR30(authored) ? authored : definition == null ? null : definition.idleClip;
        }
        /// <summary>
        /// Returns the segment between the last two underscores. For "Char_RUN_01", end is 8 and
        /// start is 4, giving "RUN". For "RUN_01" there is no earlier underscore, so start is -1
        /// and the result is "RUN". A name without an underscore after its first character is
        /// returned whole.
        /// </summary>
        private static string StateR314(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            int end = name.LastIndexOf('_'); if (end <= 0) return name;
            int start = name.LastIndexOf('_', end - 1); return name.Substring(start + 1, end - start - 1);
        }
        /// <summary>
        /// Takes the largest of 0.2 s, the minimum, and the clip length divided by 1.35. A 2.7 s
        /// clip with minimum 1 gives 2.0 s.
        /// </summary>
        public static float CastDurationR314(AnimationClip clip, float minimum) =>
            Mathf.Max(0.2f, minimum, clip != null ? clip.length / 1.35f : 0f);

        public void Play(string clipName, float duration = 0f, bool restart = true)
        {
            TryPlayR314(clipName, duration, restart);
        }

        public bool TryPlayR314(string clipName, float duration = 0f, bool restart = true)
        {
            if (!ReadyR314 || string.IsNullOrEmpty(clipName))
                return false;
            // Already playing and no restart requested: reports success without touching speed,
            // crossfade or the play version.
            if (!restart && current == clipName)
                return true;
            AnimationClip found = FindClipR314(clipName);
            if (found == null)
                return false;
            // The controller state must be named exactly like the clip and sit on the Base Layer.
            int hash = Animator.StringToHash("Base Layer." + clipName);
            // Never play a state that is absent from the controller.
            if (!animator.HasState(0, hash))
                return false;
            // Stretches the clip to the requested duration. A 2.6 s clip with duration 1.3 gives
            // rate 2. Duration 0 or less keeps rate 1, and the 0.01 floor keeps the divisor from
            // reaching zero.
            rate = duration > 0f ? found.length / Mathf.Max(0.01f, duration) : 1f;
            // While paused, the new rate is stored but the animator stays frozen.
            animator.speed = paused ? 0f : rate;
            // 0.08 s fixed-time crossfade on layer 0, starting the state from its beginning.
            animator.CrossFadeInFixedTime(hash, 0.08f, 0, 0f);
            current = clipName;
            lastPlayedClipR597 = clipName;
            playVersionR597++;
            return true;
        }
        /// <summary>
        /// Freezes the character model by setting the animator speed to zero
        /// instead of disabling the animator, so the current frame stays visible.
        /// </summary>
        public void Pause(bool value)
        {
            // Protect the player's visible grabbed-NPC reaction for its short animation.
            paused = value && Time.time >= thrownReactionUntilR316;
            // When not ready, only the flag is kept; the next successful play applies it through
            // animator.speed.
            if (ReadyR314) animator.speed = paused ? 0f : rate;
        }

        public void ThrownReactionR316(float seconds)
        {
            // Zero or negative seconds clears the window at once.
            thrownReactionUntilR316 = seconds > 0f ? Time.time + seconds : 0f;
        }
    }
}
