/*
 * Inspector data for a spawn location: role, level range, group size, radius, respawn delay and an
 * on/off flag. [Min] only limits inspector edits, and nothing here checks that min ≤ max.
 */
using UnityEngine;

namespace Bradaza.World
{
    [DisallowMultipleComponent]
    public sealed class BradazaWorldSpawnPointR23 : MonoBehaviour
    {
        public string creatureRole = "Creature";
        [Min(1)] public int minimumLevel = 1;
        [Min(1)] public int maximumLevel = 3;
        [Min(1)] public int groupSize = 1;
        [Min(1f)] public float spawnRadius = 18f;
        [Min(1f)] public float respawnSeconds = 45f;
        public bool enabledForFutureSpawner = true;
    }
}
