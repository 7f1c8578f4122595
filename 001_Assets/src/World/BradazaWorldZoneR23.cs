/*
 * Describes a circular world region with a level range, biome and editor color. Contains tests
 * horizontal distance only and ignores height: with radius 200, a point 150 m east and 120 m north
 * is 192 m away, so it is inside.
 */
using UnityEngine;

namespace Bradaza.World
{
    [DisallowMultipleComponent]
    public sealed class BradazaWorldZoneR23 : MonoBehaviour
    {
        public string displayName = "Yeni Bolge";
        [TextArea(2, 4)] public string description;
        [Min(1)] public int recommendedLevelMin = 1;
        [Min(1)] public int recommendedLevelMax = 3;
        [Min(1f)] public float radius = 200f;
        public BradazaWorldBiomeR23 biome;
        public Color editorColor = new Color(0.35f, 0.8f, 0.4f, 0.75f);

        public bool Contains(Vector3 worldPosition)
        {
            Vector2 flat = new Vector2(
                worldPosition.x - transform.position.x,
                worldPosition.z - transform.position.z);
            return flat.sqrMagnitude <= radius * radius;
        }
    }
}
