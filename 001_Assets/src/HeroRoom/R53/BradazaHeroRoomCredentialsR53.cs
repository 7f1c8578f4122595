/*
 * Contract exposing a read-only room token string.
 */
namespace Bradaza.HeroRoom.R53 {
public interface IBradazaRoomCredentialsR53 { string RoomTokenR53 { get; } }
}
