/*
 * Exposes FireDragon and IceDragon properties, and both return null.
 */
using UnityEngine;

namespace Bradaza.Enemies
{
    public sealed class DragonEncounterBootstrap : MonoBehaviour
    {
        public FlyingDragonNpc FireDragon => null;

        public FlyingDragonNpc IceDragon => null;
    }

}
