/*
 * Dragon element enum with two values, where Ignivar is another name for Fire.
 */
namespace Bradaza.Enemies {
public enum DragonElement { Fire, Ice, Ignivar = Fire }
}
