// R76.8 4v4 practice bot difficulty; the HUD indexes it 0..2 as "Kolay", "Normal", "Zor".
namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Keep this order, because inserting or reordering members shifts the HUD labels.
    /// </summary>
    public enum BradazaMobaDifficultyR768 { Easy, Normal, Hard }
}
