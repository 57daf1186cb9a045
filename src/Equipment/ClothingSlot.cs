/*
 * Clothing slots; None is the last member with value 12, so default(ClothingSlot) is Hair.
 */
namespace Peldelix.Equipment;

public enum ClothingSlot
{
    Hair,
    Beard,
    Moustache,
    Hat,
    Coat,
    Shirt,
    Gloves,
    Trousers,
    Boots,
    Mask,
    Suit,
    Accessories,
    None,
}
