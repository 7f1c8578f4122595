namespace UnityEngine
{
    /// <summary>R38.45: nesne basina kararli tamsayi anahtar (ornek kimligi; null icin 0). Cagiranlar UnityEngine altinda adlandirir.</summary>
    public static class BradazaUnityObjectKeyR3845
    {
        /// <summary>
        /// ReferenceEquals skips Unity's null override, so only a true null gives 0.
        /// </summary>
        public static int BradazaObjectKeyR3845(this Object target) => ReferenceEquals(target, null) ? 0 : target.GetInstanceID();
    }
}
