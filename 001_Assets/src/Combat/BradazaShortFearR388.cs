/*
 * Tracks a short fear as a limited-movement window with a cooldown, and routes fear either to a
 * character's own handler or to the generic one, capped at 1.5 s.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>Karakter tarafından uygulanan bir Kısa Korku'nun hareket durumu.</summary>
    public struct BradazaShortFearStateR388
    {
        private Vector3 start; private float ends, immunity;
        private bool limited, stopped;
        public float Ends { get { return ends; } }

        public bool Begin(float now, Vector3 position, float duration)
        {
            // Rejects NaN or non-positive durations, and any start within 3.5 s of the previous
            // start. The window itself is capped at 1.5 s.
            if (float.IsNaN(duration) || duration <= 0f || now < immunity) return false;
            start = position; ends = now + Mathf.Min(1.5f, duration);
            immunity = now + 3.5f; limited = true; stopped = false; return true;
        }

        public bool ShouldStop(float now, Vector3 position)
        {
            if (!limited) return false;
            var s = position - start; s.y = 0f;
            // Stops at the deadline or after 3 units of horizontal travel (9 squared). Once
            // stopped, it stays stopped until Clear or the next Begin.
            if (now >= ends || s.sqrMagnitude >= 9f) stopped = true;
            return stopped;
        }

        public void Clear(bool clearImmunity)
        {
            limited = stopped = false;
            if (clearImmunity) immunity = 0f;
        }
    }

    public static class BradazaShortFearR388
    {
        /// <summary>
        /// Özel kaçma koduna sahip karakterler bunu kullanır; diğer Combatant'lar
        /// en fazla 1.5 saniyelik Fear alır.
        /// </summary>
        public static void Apply(Combatant target, Vector3 origin, float duration)
        {
            if (target == null) return;
            var special = target.GetComponent<IBradazaShortFearR388>();
            if (special != null) special.ApplyShortFearR388(origin, duration);
            else target.ApplyFear(origin, Mathf.Min(duration, 1.5f));
        }
    }
}
