using UnityEngine;

namespace Bradaza.Moba.R76
{
    // R76.6 prepared lane-troop model: the source soldier's Animator with its four clips, played as the
    // controller states "Base Layer.Idle/Run/Attack/Death" (plus the giant's extra states) by BradazaMobaUnitR765.
    [DisallowMultipleComponent]
    public sealed class BradazaMobaTroopVisualR766 : MonoBehaviour
    {
        public Animator animator;
        public AnimationClip idle, move, attack, death;
        public string sourceLabel;
        public float sourceHeight = 1.8f;
        string current;
        static readonly string[] States = { "Idle", "Run", "Attack", "Death" };

        public bool Ready => isActiveAndEnabled && animator != null && animator.isActiveAndEnabled &&
            animator.gameObject.activeInHierarchy && animator.runtimeAnimatorController != null && animator.isInitialized;
        public float AttackSeconds => attack != null ? attack.length : 0f;

        public bool Prepare(out string reason)
        {
            // The default reason covers the Animator checks; each later failure overwrites it.
            reason = "Hazır asker Animator'ı eksik: " + name;
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            if (idle == null || move == null || attack == null || death == null) { reason = "Hazır asker klibi eksik (bekleme/koşu/saldırı/ölüm): " + name; return false; }
            animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Rebinding and a zero-length update initialise an Animator that hasn't run yet, so
            // the state checks below and the first crossfade work on the frame the model is
            // prepared.
            if (!animator.isInitialized) { animator.Rebind(); animator.Update(0f); }
            foreach (var state in States)
                if (!animator.HasState(0, Animator.StringToHash("Base Layer." + state))) { reason = "Hazır asker Animator durumu eksik: " + state; return false; }
            reason = null; return true;
        }
        public bool ValidateMotions(out string reason)
        {
            if (!Prepare(out reason)) return false;
            // Clips of 0.05 s or shorter count as empty.
            if (attack.length <= .05f || move.length <= .05f) { reason = "Hazır asker saldırı/koşu klibi boş: " + name; return false; }
            return true;
        }
        public void Idle() { Play("Idle", idle, 1f, false); }
        public void Run() { Play("Run", move, 1f, false); }
        // Stretches the attack clip over the attack's duration.
        public bool Attack(float duration) { return Play("Attack", attack, attack != null && duration > 0f ? attack.length / duration : 1f, true); }
        public void Death() { Play("Death", death, 1f, true); }
        public bool PlayExtraR7612(string state, AnimationClip clip) { return Play(state, clip, 1f, true); }

        bool Play(string state, AnimationClip clip, float speed, bool restart)
        {
            if (!Ready || clip == null || string.IsNullOrEmpty(state)) return false;
            // A non-restarting call for the state already playing does nothing, so Idle or Run can
            // be called every frame without restarting the crossfade.
            if (!restart && current == state) return true;
            int hash = Animator.StringToHash("Base Layer." + state);
            if (!animator.HasState(0, hash)) return false;
            // Speed applies to the whole Animator and is floored at 0.05. For example, a 1.2 s
            // attack clip over a 0.6 s attack gives speed 2.
            animator.speed = Mathf.Max(.05f, speed);
            animator.CrossFadeInFixedTime(hash, .08f, 0, 0f);
            current = state; return true;
        }
        /// <summary>
        /// Forgetting the state makes the first Idle or Run after re-enabling play again.
        /// </summary>
        void OnDisable() { current = null; }
    }
}
