/*
 * Data asset holding fallback ability icons, five slots by default.
 */
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    public sealed class BradazaLegacyIconCatalogR318 : ScriptableObject
    {
        public Sprite[] dwarfIcons = new Sprite[5];
    }
}
