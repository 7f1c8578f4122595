/*
 * Creature kind enum in which Tree is an alias of ForestGuardian.
 */
namespace Bradaza.Enemies {
public enum BradazaWorldCreatureKindR22 { CaveTroll, ForestGuardian, Tree = ForestGuardian }
}
