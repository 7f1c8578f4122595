/*
 * Component that holds two public flags, boss and elite.
 */
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    public sealed class BradazaControlPolicyR31 : MonoBehaviour {
        public bool boss;
        public bool elite;
    }
}
