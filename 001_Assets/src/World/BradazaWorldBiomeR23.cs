/*
 * World biome enum with seven values, starting at StartingVillage = 0.
 */
namespace Bradaza.World {
public enum BradazaWorldBiomeR23 { StartingVillage, DarkForest, Highlands, Plains, Wetlands, Badlands, OuterWilds }
}
