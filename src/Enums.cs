/*
 * Declares two internal enums with explicit values: Slot lists twelve categories and TintMode two
 * colour modes.
 */
namespace CosmeticsMenuPlus;

internal enum Slot
{
    Wearing = 0,
    Head = 1,
    Chest = 2,
    Hip = 3,
    RightArm = 4,
    LeftLeg = 5,
    RightLeg = 6,
    All = 7,
    Suits = 8,
    Favorites = 9,
    Outfits = 10,
    Hidden = 11,
}

internal enum TintMode
{
    HueShift = 0,
    Tint = 1,
}
