using UnityEngine;

namespace Bradaza.World
{
    /// <summary>R23 acik dunyanin koku: transform dunya merkezi, arazi parcalari cocuklari; radar boyutlari buradan okur.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaLargeWorldR23 : MonoBehaviour
    {
        [Min(500f)] public float worldSize = 4000f;
        [Min(100f)] public float playableRadius = 1850f;
    }
}
