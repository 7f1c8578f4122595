/*
 * Holds one static owner of the match screen and an optional external modal, and answers whether
 * gameplay is blocked and whether a world label may be drawn at a screen point. Calls from any
 * object other than the bound owner are ignored, and an external modal is cleared only by the
 * object that opened it.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// Maçın önde kalan aktif ekranı dünya etiketlerinin ve oyun içi tıklamaların
    /// üstünden tek yerden çeker.
    /// </summary>
    public static class BradazaMatchUiR7617
    {
        static UnityEngine.Object owner;
        static UnityEngine.Object externalModalOwner;
        static Func<UnityEngine.Vector2, bool> worldLabel;
        static bool ownerModalOpen;
        public static bool ModalOpen => ownerModalOpen || externalModalOwner != null;
        public static bool BlocksGameplay => ModalOpen;
        public static void Bind(UnityEngine.Object value,
            Func<UnityEngine.Vector2, bool> visible)
        {
            owner = value; worldLabel = visible; ownerModalOpen = false;
        }
        public static void SetModal(UnityEngine.Object value, bool open)
        {
            if (owner == value) ownerModalOpen = open;
        }
        public static void SetExternalModal(UnityEngine.Object value, bool open)
        {
            if (open) externalModalOwner = value;
            else if (externalModalOwner == value) externalModalOwner = null;
        }
        public static bool CanDrawWorldLabel(UnityEngine.Vector2 screenPoint)
        {
            // With no owner, every label draws. Otherwise any open modal hides labels, and a null
            // predicate lets them through. Unity's == treats a destroyed owner as null.
            return owner == null
                || (!ModalOpen && (worldLabel == null || worldLabel(screenPoint)));
        }
        public static void Release(UnityEngine.Object value)
        {
            if (owner != value) return;
            owner = null; worldLabel = null; ownerModalOpen = false;
        }

        /// <summary>
        /// Clears the statics when play starts, so no owner or modal carries over when domain
        /// reload is off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            owner = null; externalModalOwner = null;
            worldLabel = null; ownerModalOpen = false;
        }
    }
}
