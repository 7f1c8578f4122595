/*
 * Unity component that stores one Combatant reference, limited to one per GameObject.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Loot.R36
{
    [DisallowMultipleComponent]
    public sealed class BradazaLootSummonOwnerR36 : MonoBehaviour
    {
        /// <summary>
        /// Public, so Unity serializes it and shows it in the Inspector.
        /// </summary>
        public Combatant Owner;
    }
}
