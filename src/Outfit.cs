using System.Collections.Generic;

namespace CosmeticsMenuPlus;

// One named outfit: the set of cosmetics you were wearing together when you saved it.
internal class Outfit
{
    /// <summary>
    /// Taken as written when loading; saving swaps any '|' for '/' and drops line breaks, so a name
    /// survives one save and reload.
    /// </summary>
    public string Name;

    // The worn suit (MoreCompany cosmetic id) at the time. Null = the default suit.
    public string Suit;

    // Every cosmetic id that was worn, in the order it was worn.
    public readonly List<string> Items = new List<string>();

    // Colour per item, only for the ones that have one.
    public readonly Dictionary<string, Tint> Tints = new Dictionary<string, Tint>();
}
