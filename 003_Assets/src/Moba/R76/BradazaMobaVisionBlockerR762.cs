/*
 * Two components feed a vision system: one gives a world-space sight-blocking footprint, the other
 * a team-tagged source with a radius. The blocker prefers its collider's bounds; the source takes
 * an owner combatant, found in Awake if unset, for its liveness and team.
 */
using Bradaza.Combat;
using UnityEngine;
#pragma warning disable CS0618, CS0618, CS0436

namespace Bradaza.Moba.R76
{
    // Sight blocker footprint: the source collider's bounds when present,
    // otherwise the authored local rectangle swept to world space.
    [DisallowMultipleComponent]
    public sealed class BradazaMobaVisionBlockerR762 : MonoBehaviour
    {
        public Collider sourceCollider;
        public Vector3 localCenter = Vector3.zero;
        public Vector2 localSize = new Vector2(4f, 4f);

        public Bounds WorldBounds
        {
            get
            {
                if (sourceCollider != null)
                {
                    return sourceCollider.bounds;
                }

                Vector3 extents = new Vector3(
                    Mathf.Abs(localSize.x) * 0.5f,
                    1.0f,
                    Mathf.Abs(localSize.y) * 0.5f);
                // Starting from a zero-size box at the centre and enclosing all four rotated,
                // scaled corners gives an axis-aligned box around the rectangle; a 4x4 rectangle
                // turned 45° spans about 5.66 on x and z.
                Bounds bounds = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
                for (int xSign = -1; xSign <= 1; xSign += 2)
                    for (int zSign = -1; zSign <= 1; zSign += 2)
                        bounds.Encapsulate(transform.TransformPoint(localCenter + new Vector3(extents.x * xSign, 0f, extents.z * zSign)));
                return bounds;
            }
        }
    }

    // Vision source; provides vision while enabled and its owner, if any, is alive.
    [DisallowMultipleComponent]
    public sealed class BradazaMobaVisionSourceR762 : MonoBehaviour
    {
        public Combatant owner;
        public bool useActorTeam = true;
        public int team = 1;
        [Range(2f, 60f)]
        public float radius = 24f;
        public bool ignoresBlockers;

        public bool ProvidesVision => isActiveAndEnabled && (owner == null || owner.IsAlive);

        /// <summary>
        /// The serialized team applies when actor teams are off or no owner exists.
        /// </summary>
        public int Team => useActorTeam && owner != null ? owner.CharacterTeamR29 : team;

        private void Awake()
        {
            // An owner assigned in the inspector is kept; otherwise this object and its parents
            // are searched.
            if (owner == null)
                owner = GetComponentInParent<Combatant>();
        }
    }
}
