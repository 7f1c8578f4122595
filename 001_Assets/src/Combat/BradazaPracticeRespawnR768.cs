using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// Antrenmanda yeniden doğma bekleme süresini 1–60 saniye aralığında sağlar.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaPracticeRespawnR768 :
        MonoBehaviour, IBradazaPracticeRespawnR768
    {
        /// <summary>
        /// Out-of-range values are clamped on read, so 0 reads as 1.
        /// </summary>
        public float RespawnSeconds => Mathf.Clamp(seconds, 1f, 60f);
        public float seconds = 12f;
    }
}
