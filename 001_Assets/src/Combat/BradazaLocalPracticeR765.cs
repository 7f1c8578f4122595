using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// Marks an actor playing in local practice. Marked actors use the match
    /// ability unlock levels.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaLocalPracticeR765 : MonoBehaviour
    {
        public bool active=true;
        public static bool Contains(Combatant actor)
        {
            // A null actor, a missing marker or a marker with active cleared all count as not
            // practising.
            var marker=actor!=null?actor.GetComponent<BradazaLocalPracticeR765>():null;
            return marker!=null&&marker.active;
        }
    }
}
