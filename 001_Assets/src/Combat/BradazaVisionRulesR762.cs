/*
 * Holds one optional vision provider owned by a Unity object, plus the set of enabled combatants.
 * Register accepts a caller only when no provider is active or the same owner registers again.
 * Release acts only for the current owner and records the frame. The Can queries defer to the
 * provider while it is active and otherwise allow everything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Combat
{
    // Vision is opt-in: when no provider is registered, every actor and point
    // counts as visible.
    public static class BradazaVisionRulesR762
    {
        public const string ReadyResource = "BradazaMobaR762/VisionHooksReady";
        public const string ReadyVersion = "R762-vision-hooks-v1";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { provider = null; owner = null; releasedAtFrame = -10; actors.Clear(); }
        private static IBradazaVisionProviderR762 provider;
        private static Object owner;
        /// <summary>
        /// -10 keeps RefreshPresentation false at startup, because frameCount is never at or below
        /// -9.
        /// </summary>
        private static int releasedAtFrame = -10;
        private static readonly HashSet<Combatant> actors = new HashSet<Combatant>();
        /// <summary>
        /// Unity's overloaded null check on owner means a destroyed owner deactivates the provider
        /// even without Release.
        /// </summary>
        public static bool Active { get { return owner != null && provider != null; } }
        // Stays true for one frame after Release so presentation can refresh.
        public static bool RefreshPresentation { get { return Active || (Time.frameCount <= releasedAtFrame + 1); } }
        /// <summary>
        /// The HashSet ignores duplicate enables.
        /// </summary>
        public static void ActorEnabled(Combatant actor) { if (actor != null) actors.Add(actor); }
        public static void ActorDisabled(Combatant actor) { if (actor != null) actors.Remove(actor); }
        public static System.Collections.Generic.IEnumerable<Combatant> RegisteredActors { get { return actors; } }
        public static bool IntegrationReady
        {
            get
            {
                // Loads the resource on every read and requires its trimmed text to equal
                // ReadyVersion exactly.
                TextAsset marker = Resources.Load<TextAsset>(ReadyResource);
                return marker != null && marker.text.Trim() == ReadyVersion;
            }
        }
        public static bool Register(Object nextOwner, IBradazaVisionProviderR762 nextProvider)
        {
            if (nextOwner == null || nextProvider == null) return false;
            // A different owner cannot replace an active one, but the same owner may swap its
            // provider.
            if (Active && owner != nextOwner) return false;
            owner = nextOwner; provider = nextProvider; return true;
        }
        public static void Release(Object previousOwner)
        {
            if (owner != previousOwner) return;
            provider = null; owner = null; releasedAtFrame = Time.frameCount;
        }
        public static bool CanSeeActor(Combatant actor, Combatant viewer)
        {
            return !Active || provider.CanSeeActor(actor, viewer);
        }

        public static bool CanRenderActor(Combatant actor)
        {
            // Passes a null viewer, asking whether anyone at all may see the actor.
            return !Active || provider.CanSeeActor(actor, null);
        }

        public static bool CanRenderPoint(Vector3 point)
        {
            return !Active || provider.CanSeePoint(point);
        }
    }
}
