using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>Holds a bone visibility weight between 0 and 1.</summary>
    public sealed class BradazaBoneVisibilityR27 : MonoBehaviour
    {
        [Range(0f, 1f)] public float visibility = 1f;
    }
}
