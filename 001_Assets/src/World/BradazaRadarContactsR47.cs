using UnityEngine;

namespace Bradaza.World
{
    /// <summary>R47 dunya radari temas katmani; 4v4 haritasina gecerken BradazaMobaTravelR76 bunu kapatir, donuste eski durumuna getirir.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaRadarContactsR47 : MonoBehaviour { }
}
