/*
 * Hero room contracts for current hero lists, card creation by technical id and reading the room
 * profile.
 */
namespace Bradaza.HeroRoom.R40 {
public interface IBradazaHeroRoomCatalogR76230 {
    RoomHeroR40[] CurrentHeroes(RoomHeroR40[] legacyHeroes);
    bool TryCreateCard(string technicalId,out BradazaHeroRoomCardR40 currentCard);
}
public interface IBradazaRoomProfileR40 { Bradaza.Account.BradazaCloudProfileR33 ReadRoomProfileR40(); }
}
