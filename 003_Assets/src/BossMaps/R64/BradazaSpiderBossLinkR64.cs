/*
 * Unity component whose only state is a boss prefab reference, exposed in the Inspector.
 */
using UnityEngine;

namespace Bradaza.BossMaps.R64
{
    public sealed class BradazaSpiderBossLinkR64 : MonoBehaviour
    {
        public GameObject bossPrefab;
    }
}
