/*
 * Static relay through which gameplay code reports an accepted move or attack order for a
 * GameObject, and audio code subscribes, without either side referencing the other.
 */
using System;
using UnityEngine;

namespace Bradaza.Audio.R76228
{
    public static class BradazaAudioBridgeR76228
    {
        public static event Action<GameObject> MoveOrderAccepted;
        public static event Action<GameObject> AttackOrderAccepted;

        public static void ReportMoveOrderAccepted(GameObject owner)
        {
            Notify(MoveOrderAccepted, owner);
        }

        public static void ReportAttackOrderAccepted(GameObject owner)
        {
            Notify(AttackOrderAccepted, owner);
        }

        private static void Notify(Action<GameObject> listeners, GameObject owner)
        {
            if (listeners == null)
            {
                return;
            }

            // A throwing subscriber is logged, not rethrown to the reporter, though it stops later
            // subscribers in the same invocation.
            try
            {
                listeners(owner);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
