/*
 * Samples WASD movement, pointer position and scroll zoom once per frame at an early execution
 * order, while clicks come from BradazaPointerUtility. On focus change or pause it zeroes input,
 * suppresses clicks and latches movement off until the movement keys are released; on losing focus
 * or pausing it also cancels the motor destination and the combat attack order.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Bradaza.Combat;
using Bradaza.Core;

namespace Bradaza.Player
{
    /// <summary>
    /// Order -200 runs this before the combat controller at -60, so readers in the same frame see
    /// fresh values.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class PlayerInputReader : MonoBehaviour
    {
        public Vector2 Move { get; private set; }
        public Vector2 PointerPosition { get; private set; }
        public float ZoomDelta { get; private set; }
        public bool PrimaryPressed { get { return BradazaPointerUtility.PrimaryPressed; } }
        public bool SecondaryPressed { get { return BradazaPointerUtility.SecondaryPressed; } }
        private bool hasApplicationFocus = true;
        /// <summary>
        /// Latch set on focus or pause changes; while set, Move stays zero until no movement key is
        /// held.
        /// </summary>
        private bool waitForMovementRelease;

        public bool HasApplicationFocusR76229 { get { return hasApplicationFocus; } }
        public bool WaitingForMovementReleaseR76229 { get { return waitForMovementRelease; } }

        private void Update()
        {
            var keyboard = Keyboard.current;
            // Losing focus or a blocking UI zeroes movement and zoom but leaves PointerPosition at
            // its last value.
            if (!hasApplicationFocus || BradazaMatchUiR7617.BlocksGameplay)
            {
                Move = Vector2.zero;
                ZoomDelta = 0f;
                return;
            }

            var mouse = Mouse.current;
            if (waitForMovementRelease)
            {
                Move = Vector2.zero;
                ZoomDelta = 0f;
                // The latch clears only on a frame with no movement key held, and movement resumes
                // from the next frame.
                if (!BradazaGameplayInputGuardR76229.MovementHeld(keyboard)) waitForMovementRelease = false;
                return;
            }

            if (keyboard != null)
            {
                float x = (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f);
                float y = (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f);
                // Diagonals are clamped to length 1: W plus D gives (1, 1), which becomes about
                // (0.707, 0.707).
                Move = Vector2.ClampMagnitude(new Vector2(x, y), 1f);
            }
            else Move = Vector2.zero;

            var pointerPosition = Vector2.zero;
            BradazaPointerUtility.TryGetPointer(out pointerPosition);
            PointerPosition = pointerPosition;
            // Only the vertical scroll axis is used, and zoom is 0 without a mouse.
            ZoomDelta = mouse != null ? mouse.scroll.ReadValue().y : 0f;
        }

        private void OnApplicationFocus(bool focused)
        {
            hasApplicationFocus = focused;
            // Both gaining and losing focus set the latch, so keys held across the switch do not
            // move the player.
            Move = Vector2.zero; ZoomDelta = 0f; waitForMovementRelease = true;
            BradazaPointerUtility.SuppressClicks();
            if (!focused) CancelContinuousOrdersR76229("focus-lost");
            else Debug.Log("[BRADAZA R76.20.29 INPUT] Odak geri geldi; WASD tamamen bırakılana kadar hareket kilitli.", this);
        }

        private void OnApplicationPause(bool paused)
        {
            // Unity's application-level pause deliberately does not write Time.timeScale.
            if (!paused) return;
            Move = Vector2.zero; ZoomDelta = 0f; waitForMovementRelease = true;
            BradazaPointerUtility.SuppressClicks();
            CancelContinuousOrdersR76229("application-paused");
        }

        private void CancelContinuousOrdersR76229(string transition)
        {
            var motor = GetComponent<PlayerMotor>(); var combat = GetComponent<PlayerCombatController>();
            // The movement source is classified before anything is cancelled, so the log names
            // what was active.
            string source = BradazaGameplayInputGuardR76229.ClassifyMovementSource(Keyboard.current,
                motor != null && motor.HasDestination, combat != null && combat.HasAttackOrderR3115,
                GetComponentInChildren<Animator>());
            motor?.CancelDestination(); combat?.CancelAttackOrderR3115();
            Debug.Log($"[BRADAZA R76.20.29 INPUT] {transition}; temizlenen hareket kaynağı={source}", this);
        }
    }
}
