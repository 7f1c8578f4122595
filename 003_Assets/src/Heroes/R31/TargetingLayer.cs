namespace Bradaza.Heroes.R31
{
    /// <summary>BradazaTargetingR3115.Pick icin fizik katman maskeleri: dusman secimi "Ignore Raycast" (2) disindaki her katmani tarar.</summary>
    public static class TargetingLayer
    {
        /// <summary>
        /// Clears only bit 2 (Ignore Raycast); every other layer stays in the mask.
        /// </summary>
        public const int Enemy = ~(1 << 2);
    }
}
