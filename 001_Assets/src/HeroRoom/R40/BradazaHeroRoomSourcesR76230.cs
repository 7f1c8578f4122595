/*
 * Asset that holds a list of hero definitions; the list is empty by default.
 */
namespace Bradaza.HeroRoom.R40
{
    public sealed class BradazaHeroRoomSourcesR76230:
        UnityEngine.ScriptableObject{ public Bradaza.Player.HeroDefinition[] heroes=new Bradaza.Player.HeroDefinition[0]; }
}
