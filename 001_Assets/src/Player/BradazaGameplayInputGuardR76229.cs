/*
 * Answers small input questions for player controllers from the Input System keyboard: whether
 * WASD is held, whether R was pressed without a modifier, and a text label for what is currently
 * moving the character. When no keyboard exists, the key checks return false and the label skips
 * to the other sources.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Player
{
    // Shared predicates keep tactical R recall, destination clicks and keyboard
    // movement unambiguous across every main character controller and probe.
    public static class BradazaGameplayInputGuardR76229
    {
        public static bool MovementHeld(Keyboard keyboard)
        {
            return keyboard!=null && (keyboard.wKey.isPressed || keyboard.aKey.isPressed ||
                keyboard.sKey.isPressed || keyboard.dKey.isPressed);
        }

        public static bool PlainRecallPressed(Keyboard keyboard)
        {
            // The keyboard overload only gathers key states; the bool overload holds the rule and
            // can be called without a device.
            if(keyboard==null)return false;
            return PlainRecallPressed(
                keyboard.rKey.wasPressedThisFrame,
                keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed,
                keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed,
                keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed);
        }

        // Windows, Alt, Ctrl and Cmd chords are OS/editor shortcuts.
        public static bool PlainRecallPressed(bool rPressed,bool altHeld,bool controlHeld,bool systemHeld)
        {
            return rPressed && !altHeld && !controlHeld && !systemHeld;
        }

        public static string ClassifyMovementSource(Keyboard keyboard,bool hasDestination,
            bool hasAttackOrder,Animator animator)
        {
            if(keyboard!=null)
            {
                string keys=string.Empty;
                if(keyboard.wKey.isPressed)keys+="W";
                if(keyboard.aKey.isPressed)keys+="A";
                if(keyboard.sKey.isPressed)keys+="S";
                if(keyboard.dKey.isPressed)keys+="D";
                // The label lists held keys in W, A, S, D order, so holding D and W gives WASD:WD.
                if(keys.Length>0)return "WASD:"+keys;
            }
            // Keys outrank an attack order, which outranks a destination, which outranks root
            // motion.
            if(hasAttackOrder)return "attack-chase";
            if(hasDestination)return "right-click-destination";
            if(animator!=null && animator.applyRootMotion)return "animation-root-motion";
            return "none";
        }
    }
}
