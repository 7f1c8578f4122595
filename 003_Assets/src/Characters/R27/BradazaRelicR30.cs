using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// A relic, or the character carrying it, kept in a registry of active
    /// relics while enabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaRelicR30 : MonoBehaviour
    {
        [Tooltip("Takip edilecek dunyadaki emanet veya onu tasiyan karakter.")]
        public Bradaza.Combat.Combatant carrier;
        /// <summary>
        /// Follows the carrier when one is set, and otherwise uses this object's own position.
        /// </summary>
        public Vector3 Position =>
            carrier != null ? carrier.transform.position : transform.position;
        /// <summary>
        /// Static registry of enabled relics. It is cleared at SubsystemRegistration so that
        /// entries from an earlier play session do not linger.
        /// </summary>
        public static readonly HashSet<BradazaRelicR30> Active = new HashSet<BradazaRelicR30>();
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRegistry() { Active.Clear(); }
        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }
    }
}
