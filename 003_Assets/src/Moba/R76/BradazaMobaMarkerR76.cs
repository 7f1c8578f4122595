/*
 * Tags an object on the MOBA map with a kind, a display name, an optional minimap icon and a team
 * number. It holds data only.
 */
using UnityEngine;

namespace Bradaza.Moba.R76
{
    [DisallowMultipleComponent]
    public sealed class BradazaMobaMarkerR76 : MonoBehaviour
    {
        public enum Kind { Tower, Core, Camp, Objective, Spawn }
        public Kind kind;
        public string displayName;
        [Tooltip("Boşsa geometrik işaret kullanılır. Sabit kamp ikonları canlı boss durumunu temsil etmez.")] public Sprite minimapIcon;
        [Tooltip("-1: tarafsız, 0: mavi takım, 1: kırmızı takım")] public int team = -1;
    }
}
