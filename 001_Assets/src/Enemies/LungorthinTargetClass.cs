/*
 * Holds a single public boolean flag, useChopWeapon, defaulting to true.
 */
using UnityEngine;

namespace Bradaza.Enemies
{
    public sealed class LungorthinTargetClass : MonoBehaviour
    {
        public bool useChopWeapon = true;
    }
}
